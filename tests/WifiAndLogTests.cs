// falcon_control's WiFi EMM devices and the logs through falcon_logic's own code: ProcessWifiData as the listener
// calls it (its 256-byte reads), the EMM records, the data log names and the archive, in temporary folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using rendara;
using Xunit;

public class WifiAndLogTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// xunit builds a new instance for each test, so this captures the shared queue before every
    /// test, and Dispose puts it back.
    /// </summary>
    readonly cFromMobileMessageQueue _outgoing = cLogicLayer.OutgoingQueue;

    static object Call(string pName, params object[] pArgs) => typeof(cLogicLayer).GetMethod(pName, Any).Invoke(null, pArgs);

    /// <summary>
    /// The serial is pasted into the JSON as it is, so it must hold no quote. A CO2 warning level
    /// of 2 yields the carbonMonoxide2 alert.
    /// </summary>
    static string Emm(string pSerial, int pCO2Level) =>
        "POST /emm HTTP/1.1\r\nHost: 192.168.1.10\r\n\r\n{\"serialNumber\":\"" + pSerial + "\",\"firmware\":\"1.2\",\"timestamp\":\"2026-01-18T22:53:31Z\"," +
        "\"battery\":3.9,\"temperature\":21.5,\"humidity\":40,\"CO2ppm\":1200,\"NH3ppm\":3,\"STELActive\":\"YES\"," +
        "\"CO2WarningLevel\":" + pCO2Level + ",\"NH3WarningLevel\":0,\"WiFiConnected\":true}<EOF>";

    public WifiAndLogTests()
    {
        // EMM_PATH is the real folder, not a temporary one. The tests delete the files they check
        // before writing them.
        Directory.CreateDirectory(cCommon.EMM_PATH);
        // New per-client queues keep a partial frame from an earlier test from joining this one.
        cLogicLayer.WifiQueues = new Dictionary<string, cWifiIncomingQueue>();
        cLogicLayer.OutgoingQueue = new cFromMobileMessageQueue(0);
        // These queues are only created when missing, and existing ones stay as they are.
        if (cLogicLayer.CompletedQueue == null) cLogicLayer.CompletedQueue = new cFromMobileMessageQueue(0);
        if (cLogicLayer.IncomingQueue == null) cLogicLayer.IncomingQueue = new cToMobileMessageQueue(0);
        if (cLogicLayer.ReceivedQueue == null) cLogicLayer.ReceivedQueue = new cToMobileMessageQueue(0);
        cLogicLayer.EMMAlertMode = false;
    }

    public void Dispose()
    {
        cLogicLayer.OutgoingQueue = _outgoing;
        cLogicLayer.EMMAlertMode = false;
    }

    // an EMM record arriving in two reads is answered, kept in emm_logs/ and its warning level queues the EMM alert;
    // a device request frame from another client is answered too
    [Fact]
    public void EmmRecordIsAnsweredKeptAndRaisesTheAlertAndADeviceRequestIsAnswered()
    {
        // The file name is the serial plus the record's date: 2026-01-18 becomes 18-Jan-2026.
        string xRecord = Emm("EMM_07001", 2), xFile = cCommon.EMM_PATH + "/EMM_07001_18-Jan-2026.emm";
        File.Delete(xFile);
        // The first 100 characters hold no <EOF>, so nothing is answered and the text waits in
        // this client's queue.
        Assert.Equal(string.Empty, cLogicLayer.ProcessWifiData("10.0.0.5", 13000, xRecord.Substring(0, 100)));
        string xReply = cLogicLayer.ProcessWifiData("10.0.0.5", 13000, xRecord.Substring(100));
        Assert.StartsWith("{\"s\":true,\"msg\":{\"sn\":\"EMM_07001\"", xReply);
        Assert.EndsWith("}<EOF>", xReply);
        // Only the time is kept on the line; the date lives in the file name.
        Assert.Equal("EMM_07001\t1.2\t22:53:31\t3.9\t21.5\t40\t1200\t3\t2\t0\t1", File.ReadAllText(xFile).Trim());
        Assert.True(cLogicLayer.EMMAlertMode);
        // Queue[0] is this alert because the constructor gave OutgoingQueue a fresh, empty queue.
        Assert.Equal(cCommon.eFalconSubMessageTypeFromMobile.carbonMonoxide2, cLogicLayer.OutgoingQueue.Queue[0].SubMessageType);

        Assert.StartsWith("<fbto id='7'", cLogicLayer.ProcessWifiData("10.0.0.6", 13000, "<fbti id=\"7\"><command type=\"1\"></command></fbti>"));
    }

    // two EMM records in one read, the first with a line break before its end marker: each is answered once
    [Fact]
    public void TwoEmmRecordsInOneReadAreEachAnsweredOnce()
    {
        // The work runs on a task with a 10-second limit, so a loop that never ends fails the test
        // instead of hanging the run.
        string xRecords = Emm("EMM_07002", 0).Replace("}<EOF>", "}\r\n<EOF>") + Emm("EMM_07003", 0);
        Task<string> xReply = Task.Run(() => cLogicLayer.ProcessWifiData("10.0.0.7", 13000, xRecords));
        Assert.True(xReply.Wait(10000));
        // Two <EOF> markers mean exactly one answer per record.
        Assert.Equal(2, Regex.Matches(xReply.Result, "<EOF>").Count);
    }

    // EMM record rules: a serial not starting EMM_ is refused before anything is kept; "YES" reads as true
    [Fact]
    public void EmmRecordWithAForeignSerialIsRefused()
    {
        cEMMDataRecord xRecord = new cEMMDataRecord("{\"serialNumber\":\"ABC_1\",\"STELActive\":\"YES\",\"timestamp\":\"2026-01-18T22:53:31Z\"}");
        Assert.True(xRecord.STELActive);
        Assert.Equal("invalid serial number", xRecord.CheckEMMData());
        Assert.Equal("{\"s\":false,\"msg\":\"invalid serial number\"}<EOF>", cLogicLayer.ProcessWifiData("10.0.0.5", 13000, Emm("ABC_1", 0)));
        Assert.False(File.Exists(cCommon.EMM_PATH + "/ABC_1_18-Jan-2026.emm"));
    }

    // per-client queues: the part of a frame one client sent waits in its own queue while another client is answered
    [Fact]
    public void PartOfAFrameWaitsInItsClientsOwnQueue()
    {
        string xFrame = "<fbti id=\"9\"><command type=\"1\"></command></fbti>";
        Assert.Equal(string.Empty, cLogicLayer.ProcessWifiData("10.0.0.5", 13000, xFrame.Substring(0, 20)));
        // The frame holds a single '9', so this only changes the id.
        Assert.StartsWith("<fbto id='3'", cLogicLayer.ProcessWifiData("10.0.0.6", 13000, xFrame.Replace("9", "3")));
        // The held part is stored exactly as received.
        Assert.Equal(xFrame.Substring(0, 20), cLogicLayer.WifiQueues["10.0.0.5"].Queue[0].Request);
        Assert.StartsWith("<fbto id='9'", cLogicLayer.ProcessWifiData("10.0.0.5", 13000, xFrame.Substring(20)));
    }

    // the data log takes the next number after the highest fd_ log, and the power-up archive moves the others
    [Fact]
    public void DataLogTakesTheNextNumberAndTheOthersAreArchived()
    {
        string xDir = Path.Combine(Path.GetTempPath(), "logs" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(xDir + "/logs");
        // Log names use eight digits. After the highest, fd_00000007, the next log is fd_00000008.
        File.WriteAllText(xDir + "/logs/fd_00000007.log", "old");
        cCommon.sConfig xConfig = cLogicLayer.Config;
        string xLogPath = xConfig.LogPath, xArchivePath = xConfig.LogArchivePath;
        xConfig.LogPath = xDir + "/logs";
        xConfig.LogArchivePath = xDir + "/archive";
        try
        {
            Call("StartDataLog");
            Assert.Contains("START OF LOG CYCLE", File.ReadAllText(xDir + "/logs/fd_00000008.log"));
            Call("ArchiveLogFiles");
            // Archiving leaves only the log now being written.
            Assert.Equal(new[] { xDir + "/logs/fd_00000008.log" }, Directory.GetFiles(xDir + "/logs"));
            Assert.Equal("old", File.ReadAllText(xDir + "/archive/fd_00000007.log"));
        }
        finally
        {
            xConfig.LogPath = xLogPath;
            xConfig.LogArchivePath = xArchivePath;
            Directory.Delete(xDir, true);
        }
    }
}
