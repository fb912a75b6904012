/*
 * Xunit tests for cCommon's config save and recovery, its hardware version, version comparison and
 * hex helpers, message decoding, and cLogicLayer's private modem queue. The config tests share the
 * static cCommon.CONFIG_PATH folder, and each one wipes it first through FreshConfigFolder. One
 * test temporarily points that folder elsewhere and restores it in a finally block. The modem test
 * reaches private members by reflection and needs an external modem process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using rendara;
using Xunit;

public class CommonAndLogicTests
{
    // cCommon's paths start from the current directory, which holds falcon_logic.dll as on the unit.
    static string Cfg => cCommon.CONFIG_PATH + "/falcon.cfg";
    /// <summary>
    /// The tests below expect ConfigSave to leave the previous copy in this backup file, and they
    /// empty, truncate or delete the main file and the backup to force each recovery path.
    /// </summary>
    static string Bak => cCommon.CONFIG_PATH + "/falcon.bak";

    /// <summary>
    /// The recursive delete removes both falcon.cfg and falcon.bak, so no test sees a backup left
    /// by another test.
    /// </summary>
    static void FreshConfigFolder()
    {
        if (Directory.Exists(cCommon.CONFIG_PATH)) Directory.Delete(cCommon.CONFIG_PATH, true);
        Directory.CreateDirectory(cCommon.CONFIG_PATH);
    }

    /// <summary>
    /// Starts from the factory defaults that ConfigLoad falls back to, and changes only the serial
    /// so the saved copies can be told apart.
    /// </summary>
    static cCommon.sConfig Config(string pSerial)
    {
        cCommon.sConfig c = new cCommon.sConfig(true);
        c.SerialNumber = pSerial;
        return c;
    }

    [Fact]
    public void ConfigSaveThenLoadGivesTheSameConfig()
    {
        FreshConfigFolder();
        cCommon.sConfig saved = Config("12345");
        Assert.True(cCommon.ConfigSave(saved, "test"));
        // Comparing the XML of both configs checks every field that ConfigToXML writes, not just
        // the serial.
        Assert.Equal(cCommon.ConfigToXML(saved, true), cCommon.ConfigToXML(cCommon.ConfigLoad(null), true));
    }

    [Fact]
    public void EmptyConfigComesBackFromBackupElseFromFactoryDefaults()
    {
        FreshConfigFolder();
        cCommon.ConfigSave(Config("11111"), "test");
        cCommon.ConfigSave(Config("22222"), "test"); // the previous copy becomes falcon.bak
        File.WriteAllText(Cfg, "");
        Assert.Equal("11111", cCommon.ConfigLoad(null).SerialNumber);

        // With no backup left, an empty config must give the defaults, and the asserts below
        // require them to be written back to falcon.cfg as UTF-16 text.
        File.Delete(Bak);
        File.WriteAllText(Cfg, "");
        Assert.Equal(cCommon.ConfigToXML(new cCommon.sConfig(true), true), cCommon.ConfigToXML(cCommon.ConfigLoad(null), true));
        Assert.Contains("00000", File.ReadAllText(Cfg, Encoding.Unicode));
    }

    [Fact]
    public void CorruptConfigComesBackFromBackupWhichStays()
    {
        FreshConfigFolder();
        cCommon.ConfigSave(Config("11111"), "test");
        cCommon.ConfigSave(Config("22222"), "test");
        File.WriteAllText(Cfg, "<config><serialNumber>22222</serialNumber>"); // cut short
        Assert.Equal("11111", cCommon.ConfigLoad(new cCommon.sConfig(false)).SerialNumber); // as cLogicLayer loads it
        // Recovering from the backup must not overwrite it with the corrupt main file.
        Assert.Contains("11111", File.ReadAllText(Bak, Encoding.Unicode));
    }

    [Fact]
    public void ConfigLoadEndsWhenNoConfigCanBeWritten()
    {
        string folder = cCommon.CONFIG_PATH;
        // The subfolder does not exist, so no config can be written there. The load runs on a task
        // with a 20 second wait, so a load that never returns fails the test instead of hanging
        // it. The finally block restores the shared path for the other tests.
        cCommon.CONFIG_PATH = folder + "/missing";
        try
        {
            Task<cCommon.sConfig> load = Task.Run(() => cCommon.ConfigLoad(null));
            Assert.True(load.Wait(20000), "ConfigLoad did not return");
            Assert.Equal("00000", load.Result.SerialNumber);
        }
        finally { cCommon.CONFIG_PATH = folder; }
    }

    [Fact]
    public void HardwareVersionConvertsAndDecodes()
    {
        int v06 = cCommon.ConvertHardwareVersion("06");
        Assert.Equal(15, v06);
        Assert.Equal(21, cCommon.ConvertHardwareVersion("x21"));
        Assert.Contains("Modem Reset Enabled", cCommon.DecodeHardwareVersion(v06));
        Assert.Contains("Foam Buttons", cCommon.DecodeHardwareVersion(cCommon.ConvertHardwareVersion("01")));
    }

    [Fact]
    public void CompareAsksForRestartOnlyForANewerVersion()
    {
        // The check is numeric, so 10 counts as newer than 9. Equal versions give false, and so
        // does a version with fewer parts, as the last assert requires.
        Assert.True(cCommon.Compare("1.2.10", "1.2.9"));
        Assert.False(cCommon.Compare("1.2.9", "1.2.10"));
        Assert.False(cCommon.Compare("1.2.9", "1.2.9"));
        Assert.False(cCommon.Compare("1.3", "1.2.9"));
    }

    [Fact]
    public void HexBytesRoundTripAndChecksumIsAppended()
    {
        byte[] bytes = cCommon.HexStringToByteArray("0102ff");
        Assert.Equal("0102ff", cCommon.ByteArrayToString(bytes));
        // 0x01 + 0x02 + 0xff = 258 = 0x0102, and this sum is appended as the two bytes 01 02, high
        // byte first.
        Assert.Equal("0102ff0102", cCommon.ByteArrayToString(cCommon.AddChecksum(bytes))); // 1+2+255 = 0x0102
    }

    [Fact]
    public void CompressedForwardMessageIsDecompressed()
    {
        MemoryStream packed = new MemoryStream();
        using (GZipStream zip = new GZipStream(packed, CompressionMode.Compress))
        {
            byte[] text = Encoding.ASCII.GetBytes("SPEED120");
            zip.Write(text, 0, text.Length);
        }
        // payload: message type 5 shifted left, least significant bit = compressed
        string hex = "0b" + cCommon.ByteArrayToString(packed.ToArray());
        cToMobileMessage message = new cToMobileMessage(cCommon.eReceiveStatus.eRETRIEVE, "\"FM01.01\"", hex.Length / 2, DateTime.UtcNow);
        message.DecodeMessage(" \"FM01.01\",1.01,0,128,2," + (hex.Length / 2) + ",2," + hex);
        Assert.Equal(5, (int)message.MessageType);
        Assert.Equal("SPEED120", message.Message);
    }

    [Fact]
    public void ModemQueueHandsCommandsToTheModemWithDuplicatesRemovedAndATimeout()
    {
        // needs the modem stand-in and the serial-line preload that the README's test command (bash stubs/test) sets up
        string exe = Environment.GetEnvironmentVariable("FALCON_MODEM_EXE");
        Assert.True(exe != null, "FALCON_MODEM_EXE unset: run the tests with bash stubs/test");
        string dir = Path.Combine(Path.GetTempPath(), "falcon_modem_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Process modem = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --state " + dir) { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            FreshConfigFolder();
            cCommon.sConfig config = new cCommon.sConfig(true);
            config.ModemPort = modem.StandardOutput.ReadLine();
            cLogicLayer.Config = config;
            // The singleton opens its port only once, so it is reset here to pick up the new
            // ModemPort.
            cModemSingleton.Instance.ResetModem(); // the port is opened once: this stand-in's terminal now
            MethodInfo queue = typeof(cLogicLayer).GetMethod("QueueATCommand", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, bool, int, Task<string>> send = (command, removeDuplicates, timeout) =>
                Task.Run(() => (string)queue.Invoke(null, new object[] { command, false, removeDuplicates, timeout }));

            // while another caller works the queue: the older duplicate is skipped, the newer one times out
            object busy = typeof(cLogicLayer).GetField("_modemProcessLocker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Holding the queue's lock makes both calls wait as if another caller were busy. The
            // older call gets "skipped" because a newer copy of the same command is queued behind
            // it, and the newer one runs out its timeout of 1 while still waiting.
            System.Threading.Monitor.Enter(busy);
            try
            {
                Task<string> older = send("AT%UTC", true, 1);
                System.Threading.Thread.Sleep(300);
                Task<string> newer = send("AT%UTC", true, 1);
                Assert.Equal("skipped", older.Result);
                Assert.Equal("timeout", newer.Result);
            }
            finally { System.Threading.Monitor.Exit(busy); }

            // with no modem timer (stopped before Shutdown sends AT%OFF) the caller hands its command to the modem and gets the answer
            Assert.Contains("+GMM: IsatData Pro", send("AT+GMM", false, 10).Result);
        }
        finally
        {
            modem.Kill();
            Directory.Delete(dir, true);
        }
    }
}
