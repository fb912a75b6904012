/*
 * Tests reach the factory-test program's static MainClass by reflection, since the code calls its
 * methods by name and never references it directly. Call invokes any static method by name, and
 * Config reads and writes the private _config field. Menu feeds typed answers to a menu method and
 * captures what it prints. The WiFi tests leave the device/wifi_available flag file and port 13000
 * in a known state.
 */
extern alias factorytest;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using rendara;
using Xunit;

// falcon_factory_test: the menu's jobs that run without the console, through MainClass's own methods
public class FactoryTestTests
{
    /// <summary>
    /// The extern alias picks out the factory-test assembly through one of its types, and MainClass
    /// is then found in that assembly by its full name.
    /// </summary>
    static readonly Type Program = typeof(factorytest::rendara.cWifiMessage).Assembly.GetType("rendara.MainClass");
    static readonly FieldInfo Config = Program.GetField("_config", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Invoke returns null for a void method, and it wraps any exception the method throws in a
    /// TargetInvocationException.
    /// </summary>
    static object Call(string pName, params object[] pArgs) =>
        Program.GetMethod(pName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, pArgs);

    // console input for ReadLine; ReadKey answers no key here (not a terminal), so nothing is confirmed
    static string Menu(string pName, string pInput)
    {
        TextReader inBefore = Console.In;
        TextWriter outBefore = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetIn(new StringReader(pInput));
        Console.SetOut(output);
        // The config is loaded before the menu method runs, so the method works on saved values;
        // the finally block restores both console streams even if the call throws.
        try { Call("LoadFalconConfig"); Call(pName); }
        finally { Console.SetIn(inBefore); Console.SetOut(outBefore); }
        return output.ToString();
    }

    [Fact]
    public void HardwareVersionInputIsCheckedForFormatAndRange()
    {
        // Each answer is read in turn: "12a4" fails the nnn format, 256 fails the 1 to 255 range,
        // and 7 passes and is offered for confirmation.
        string output = Menu("SetHardwareVersion", "12a4\n256\n7\n");
        Assert.Contains("it must be in the format nnn", output);
        Assert.Contains("it must be in the range 1 to 255", output);
        Assert.Contains("set the hardware value to 7 ?", output);
    }

    [Fact]
    public void SerialNumberInputIsCheckedThenPadded()
    {
        Assert.Contains("it must be in the format nnnnn", Menu("SetSerial", "12a45\n"));
        // The value 42 passes the five-digit check and is zero-padded to 00042 before the
        // confirmation prompt.
        Assert.Contains("set the serial number to 00042 ?", Menu("SetSerial", "42\n"));
    }

    [Fact]
    public void SavedHardwareVersionAndSerialAreLoadedBackThenWrittenAsFactoryDefaults()
    {
        Call("LoadFalconConfig");
        // The edited copy is written back with SetValue, so the field holds the changes whether
        // sConfig is a value type or a reference type.
        cCommon.sConfig config = (cCommon.sConfig)Config.GetValue(null);
        config.HardwareVersion = 5;
        config.SerialNumber = "00042";
        Config.SetValue(null, config);
        Assert.True((bool)Call("SaveFalconConfig"));
        // Loading again after the save shows that the values come back from the saved file, not
        // from memory.
        Call("LoadFalconConfig");
        config = (cCommon.sConfig)Config.GetValue(null);
        Assert.Equal(5, config.HardwareVersion);
        Assert.Equal("00042", config.SerialNumber);

        string factory = Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH;
        // The test records whether a factory default file already existed, so that it deletes only
        // a file this run created.
        bool had = File.Exists(factory + cCommon.FALCON_CONFIG_DEFAULT_FILE_NAME);
        Call("CreateDefaults");
        // CreateDefaults must produce a factory default file whose text equals the working config
        // file.
        Assert.Equal(File.ReadAllText(cCommon.CONFIG_PATH + cCommon.FALCON_CONFIG_FILE_NAME), File.ReadAllText(factory + cCommon.FALCON_CONFIG_DEFAULT_FILE_NAME));
        Assert.True(File.Exists(factory + cCommon.FALCON_FACTORY_TEST_FILE_NAME));
        if (!had) File.Delete(factory + cCommon.FALCON_CONFIG_DEFAULT_FILE_NAME);
    }

    // W on a unit without WiFi says so and comes back to the menu
    [Fact]
    public void WifiTestWithoutWifiComesBack()
    {
        Directory.CreateDirectory("device");
        File.WriteAllText("device/wifi_available", "0");
        // Wait returns false after 10 seconds, so a TestWiFi that never returns fails the test
        // instead of stalling the run.
        Assert.True(System.Threading.Tasks.Task.Run(() => Call("TestWiFi")).Wait(10000));
    }

    // W with the listener's port already taken says so and comes back to the menu
    [Fact]
    public void WifiTestWithThePortTakenComesBack()
    {
        Directory.CreateDirectory("device");
        File.WriteAllText("device/wifi_available", "1");
        // Holding port 13000 on every address first means TestWiFi cannot bind its listener.
        TcpListener taken = new TcpListener(IPAddress.Any, 13000);
        taken.Start();
        // The finally block sets wifi_available back to 0, so later tests find no WiFi.
        try { Assert.True(System.Threading.Tasks.Task.Run(() => Call("TestWiFi")).Wait(10000)); }
        finally { taken.Stop(); File.WriteAllText("device/wifi_available", "0"); }
    }

    [Fact]
    public void LedControlForAmberFlashing()
    {
        // The enum is nested inside MainClass and is reached only through reflection, so its value
        // is parsed by name.
        object amberFlashing = Enum.Parse(Program.GetNestedType("eLEDColors"), "AmberFlashing");
        cHardwareAPI.sLEDControl led = (cHardwareAPI.sLEDControl)Call("CreateLEDControl", amberFlashing);
        // Amber is red at full, green at half and blue off; the LED shows 400 ms on and 100 ms
        // off, with the second sequence as the refresh.
        Assert.Equal(new[] { cCommon.ON_FULL_INTENSITY, cCommon.ON_HALF_INTENSITY, cCommon.OFF, 400, 100, cCommon.LED_SEQUENCE_TWO },
            new[] { led.First_Red, led.First_Green, led.First_Blue, led.FirstMilliseconds, led.SecondMilliseconds, led.Refresh });
    }
}
