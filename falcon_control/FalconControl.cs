/*
 * Runs the device's control process. Main fixes the working directory and config files, may reboot
 * into setup, and turns command-line arguments into debug flags. It then starts the modem, power,
 * Bluetooth and WiFi machinery, idles in a one-second loop until cLogicLayer reports shutdown
 * complete, counts down five seconds and powers off. Power changes are picked up by the power
 * timer, which calls PowerSwitched and Check1000msTimer. The 1000 ms timer, once diagnostics are
 * OK, starts and stops the 200 ms, 500 ms, 5000 ms, one-minute, log, GPS and modem timers. All
 * timer callbacks forward to cLogicLayer tick handlers on thread-pool threads and share the static
 * *Active and _passthruBlock flags with Main.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Text;
using rendara;
using System.Xml;

/// <summary>
/// All state is static. Main is the entry point, and every timer callback and worker thread reads
/// and writes these same fields, often from different threads.
/// </summary>
public class FalconControl
{

    /// <summary>
    /// Each timer is built with a due time of 0, so its callback runs at once and then repeats at
    /// the period given where it is created: 200 ms, 500 ms, 1000 ms, cCommon.QUEUE_MS, 60000 ms,
    /// 1000 ms for log and power, 2000 ms for GPS, and 1000 or 500 ms for the modem.
    /// </summary>
    private static System.Threading.Timer tm200ms;
    private static System.Threading.Timer tm500ms;
    private static System.Threading.Timer tm1000ms;
    private static System.Threading.Timer tm5000ms;
    private static System.Threading.Timer tm1min;
    private static System.Threading.Timer tmLog;
    private static System.Threading.Timer tmPower;
    private static System.Threading.Timer tmGPS;
    private static System.Threading.Timer tmModem;

    /// <summary>
    /// Each flag is set when its timer is created and cleared when it is disposed, and it is tested
    /// before a timer is built so a later tick does not create a second one. tm1000msActive
    /// differs: it becomes true only inside the 1000 ms callback itself, not when the timer is
    /// constructed.
    /// </summary>
    private static bool tm200msActive = false;
    private static bool tm500msActive = false;
    private static bool tm1000msActive = false;
    private static bool tm5000msActive = false;
    private static bool tm1minActive = false;
    private static bool tmLogActive = false;
    private static bool tmPowerActive = false;
    private static bool tmGPSActive = false;
    private static bool tmModemActive = false;

    /// <summary>
    /// Holds the satellite time at which Check1000msTimer last built the 1000 ms timer, or MinValue
    /// when no start is pending. It covers the gap before the first callback sets tm1000msActive,
    /// so power ticks inside that gap do not build more timers.
    /// </summary>
    private static DateTime tm1000msStarted = DateTime.MinValue;
    /// <summary>
    /// These delegates are built once and reused every time a timer is recreated, so restarting a
    /// timer allocates only the Timer object.
    /// </summary>
    private static TimerCallback _200msCallBack = new TimerCallback(tm200msCallback);
    private static TimerCallback _500msCallBack = new TimerCallback(tm500msCallback);
    private static TimerCallback _1000msCallBack = new TimerCallback(tm1000msCallback);
    private static TimerCallback _5000msCallBack = new TimerCallback(tm5000msCallback);
    private static TimerCallback _1minCallBack = new TimerCallback(tm1minCallback);
    private static TimerCallback _logCallBack = new TimerCallback(tmLogCallback);
    private static TimerCallback _powerCallBack = new TimerCallback(tmPowerCallback);
    private static TimerCallback _gpsCallBack = new TimerCallback(tmGPSCallback);
    private static TimerCallback _modemCallBack = new TimerCallback(tmModemCallBack);

    /// <summary>
    /// Holds the last external-power state seen by the power callback. Each power tick compares the
    /// fresh reading against it to detect a switch. The 1000 ms callback also reads it to decide
    /// whether the 500 ms timer, and in passthru the 200 ms timer, may run.
    /// </summary>
    private static bool _externalPower = false;

    /// <summary>
    /// Each callback has its own lock. A tick that overruns its period makes the next tick of the
    /// same timer wait instead of running alongside it, while different timers use different locks
    /// and can still run at the same time. The modem callback has no lock.
    /// </summary>
    private static readonly object locker200 = new object();
    private static readonly object locker500 = new object();
    private static readonly object locker1000 = new object();
    private static readonly object locker5000 = new object();
    private static readonly object locker1min = new object();
    private static readonly object lockerLog = new object();
    private static readonly object lockerPower = new object();
    private static readonly object lockerGPS = new object();

    /// <summary>
    /// When a flag is true, the matching timer callback returns at once. For the 1000 ms timer and
    /// for Bluetooth and WiFi, the flag instead prevents the timer or thread from being started.
    /// Main clears every one of them when passthru mode is off.
    /// </summary>
    private static bool _passthruBlock200ms = false;
    private static bool _passthruBlock500ms = false;
    private static bool _passthruBlock1000ms = false;
    private static bool _passthruBlock5000ms = false;
    private static bool _passthruBlock1min = false;
    private static bool _passthruBlockLog = false;
    private static bool _passthruBlockGPS = false;
    private static bool _passthruBlockBluetooth = false;
    private static bool _passthruBlockWifi = false;
    private static bool _passthruBlockLEDs = false;
    private static bool _passthruBlockPower = false;
    private static bool _passthruBlockButtons = false;

    // We need a unique but known port for each to which each can listen
    private static int _currentWifiPort = cLogicLayer.WIFI_SOCKET_START_PORT;

    // A list of the threads we will use to listen to all of our incoming sockets
    private static Thread[] wifiThreads = new Thread[0];

    /// <summary>
    /// Receives the command-line arguments joined with ", ", including a trailing separator, for
    /// the debug log. For example, arguments GPS and BT give "GPS, BT, ".
    /// </summary>
    private static string _arguments = string.Empty;

    /// <summary>
    /// Main leaves only through its finally block. That block either runs poweroff, returns quietly
    /// when a reboot or restart is under way, or throws so the exception ends the process.
    /// </summary>
    static void Main(string[] args)
    {
        // Target of the config-recovery jump in the catch block. Jumping here runs the finally
        // block first, then re-declares powerOff, restart and stage with their starting values.
        // Startup then repeats from the top, including CheckRestart.
        restart:

        bool powerOff = true;
        // powerOff starts true, so any exit that does not clear it, including an ordinary failure
        // caught below, ends with poweroff in the finally block. restart marks exits where a
        // reboot has been started or Main is about to jump back to the restart label; in those
        // cases the finally block must neither power off nor throw.
        bool restart = false;
        // Names the phase reached so far. The catch block prints it next to the exception to show
        // where the failure happened.
        string stage = string.Empty;

        try
        {
            // falcon_setup.exe, restart.chk and falcon_control.exe are all located through
            // Environment.CurrentDirectory, so the directory is fixed before any of them is
            // touched.
            if (Environment.CurrentDirectory != "/home/falcon")
            {
                Environment.CurrentDirectory = "/home/falcon";
            }

            // ensure we have a \cfg dir and \cfg\config dir
            if (!new DirectoryInfo(cCommon.EMM_PATH).Exists)
            {
                Directory.CreateDirectory(cCommon.EMM_PATH);
            }

            // check for restart on new version - if found, run setup and restart
            if (CheckRestart())
            {
                // CheckRestart has already launched a reboot. Clearing powerOff and setting
                // restart make the finally block return quietly instead of powering off or
                // throwing.
                restart = true;
                powerOff = false;
                return;
            }

            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " KERNEL VERSION: " + cCommon.KernelVersion);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Started Falcon_Control main process (version " + cCommon.FirmwareVersion + ") with " + args.Length.ToString() + " arguments in " + Environment.CurrentDirectory);

            // make sure we have a valid factory default file if we don't currently have one
            FileInfo fiFactoryDefaultConfigFile = new FileInfo(cCommon.FACTORY_DEFAULTS_PATH + "/falcon.def");

            // The defaults file is regenerated when it is missing or zero bytes long. If
            // serialisation yields only whitespace, nothing is written, so the next start tries
            // again.
            if (!fiFactoryDefaultConfigFile.Exists || fiFactoryDefaultConfigFile.Length == 0)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Generating factory default config file...");
                cCommon.sConfig cfgDataFactDefaults = new cCommon.sConfig(true);
                string sData = cCommon.ConfigToXML(cfgDataFactDefaults, true);

                if (sData.Trim() != string.Empty)
                {
                    cCommon.WriteFile("Startup", cCommon.FACTORY_DEFAULTS_PATH + "/falcon.def", sData);
                }
            }

            // set all debug levels to off
            cLogicLayer.DebugLevels = 0;

            // check for console debug command-line arguments
            if (args.Length > 0)
            {
                // switch on console out
                cLogicLayer.ConsoleOut = true;

                // switch on some default debug levels to ganerate a normal log file
                cLogicLayer.DebugLevels++;

                // arguments can be used to turn on debug flags, i.e. GPS, MODEM, VOLT, BT
                for (int i = 0; i <= args.GetUpperBound(0); i++)
                {
                    // Any argument at all, even an unrecognised one, has already switched on
                    // ConsoleOut and added 1 to DebugLevels by this point. Each recognised word
                    // then adds its own flag on top.
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Received command line argument " + args[i]);
                    // Collects every argument, valid or not, for the debug-log line written after
                    // the USB check.
                    _arguments += args[i] + ", ";
                    // Matching ignores case because the argument is upper-cased first. Each flag
                    // is added only while its bit is clear, so repeats never double-add. For
                    // example, with ALL followed by GPS, the GPS test finds the bit already set
                    // and leaves DebugLevels unchanged.
                    switch (args[i].ToUpper())
                    {
                        // Sets the twelve flags from gps through stream. It does not change
                        // AutoDebugModem, ShutdownOnExit, PassthruMode or AllowSuicide.
                        case "ALL":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.gps) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.gps;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.modem) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.modem;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.power) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.power;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.bluetooth) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.bluetooth;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.wifi) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.wifi;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.file) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.file;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.cfg) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.cfg;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.leds) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.leds;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.buttons) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.buttons;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.ops) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.ops;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.timer) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.timer;
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.stream) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.stream;
                            break;
                        case "GPS":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.gps) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.gps;
                            break;
                        case "MODEM":
                            // AutoDebugModem is true only when the modem bit was still clear, so
                            // MODEM alone sets it true while MODEM after ALL leaves it false. The
                            // assignment must come before the bit is added; in the other order it
                            // would always be false.
                            cLogicLayer.AutoDebugModem = ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.modem) == 0);
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.modem) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.modem;
                            break;
                        case "VOLT":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.power) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.power;
                            break;
                        case "BT":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.bluetooth) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.bluetooth;
                            break;
                        case "WIFI":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.wifi) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.wifi;
                            break;
                        case "FILE":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.file) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.file;
                            break;
                        case "CFG":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.cfg) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.cfg;
                            break;
                        case "LED":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.leds) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.leds;
                            break;
                        case "BTN":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.buttons) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.buttons;
                            break;
                        case "OPS":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.ops) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.ops;
                            break;
                        case "TIMER":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.timer) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.timer;
                            break;
                        case "STREAM":
                            if ((cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.stream) == 0) cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.stream;
                            break;
                        case "NOSHUTDOWN":
                            // NOSHUTDOWN, PASSTHRU and NORESET only set cLogicLayer switches and
                            // add no debug flag.
                            cLogicLayer.ShutdownOnExit = false;
                            break;
                        case "PASSTHRU":
                            cLogicLayer.PassthruMode = true;
                            break;
                        case "NORESET":
                            cLogicLayer.AllowSuicide = false;
                            break;
                        default:
                            // continue moves straight to the next argument. An unknown word
                            // therefore changes nothing beyond the ConsoleOut switch and the extra
                            // 1 already applied above.
                            Console.WriteLine("INVALID command line argument.");
                            continue;
                    }
                }

                // sort out the blocks
                if (!cLogicLayer.PassthruMode)
                {
                    // Outside passthru mode every block flag is cleared, so every timer callback
                    // does its work and the Bluetooth, WiFi and 1000 ms starts are not held back.
                    _passthruBlock200ms = false;
                    _passthruBlock500ms = false;
                    _passthruBlock1000ms = false;
                    _passthruBlock5000ms = false;
                    _passthruBlock1min = false;
                    _passthruBlockLog = false;
                    _passthruBlockGPS = false;
                    _passthruBlockBluetooth = false;
                    _passthruBlockWifi = false;
                    _passthruBlockLEDs = false;
                    _passthruBlockPower = false;
                    _passthruBlockButtons = false;
                }
            }

            // if there is a usb stick in the microsd slot then switch on eventstream logging for rapid development
            try
            {
                // The probe is wrapped so that any exception from checking the stick or logging is
                // swallowed and startup continues. The stream flag is added only when a stick is
                // mounted and the bit is not already set, so a STREAM argument plus a stick adds
                // it once.
                CheckForUSB();
                if (cLogicLayer.USBMounted && (cLogicLayer.DebugLevels & (int)cCommon.eDebugLevels.stream) == 0)
                {
                    cLogicLayer.WriteDebugLog("Found USB - switching on eventstream...", cCommon.eDebugLevels.normal);
                    cLogicLayer.DebugLevels += (int)cCommon.eDebugLevels.stream;
                }
                else
                {
                    cLogicLayer.WriteDebugLog("No USB found...", cCommon.eDebugLevels.normal);
                }
            }
            catch { }

            // Repeats the console banner and arguments into the debug log now that the debug flags
            // and USB state are settled.
            cLogicLayer.WriteDebugLog("KERNEL VERSION: " + cCommon.KernelVersion, cCommon.eDebugLevels.api);
            cLogicLayer.WriteDebugLog("Received command line arguments: " + _arguments, cCommon.eDebugLevels.api);
            cLogicLayer.WriteDebugLog("Started Falcon_Control main process (version " + cCommon.FirmwareVersion + ") with " + args.Length.ToString() + " arguments in " + Environment.CurrentDirectory, cCommon.eDebugLevels.api);

            // initialize bluetooth, if available
            cLogicLayer.MonitorBluetooth = !_passthruBlockBluetooth;

            // initialize wifi, if available (only #741 kernels have wifi)
            cLogicLayer.MonitorWifi = (cCommon.KernelVersion.Contains("#741") && !_passthruBlockWifi && cHardwareAPI.WiFiAvailable());

            // MonitorBluetooth and MonitorWifi, set just above, also serve as the stop signals for
            // the Bluetooth reader and WiFi listener loops. WiFi needs all three conditions: a
            // kernel version containing #741, no WiFi passthru block, and
            // cHardwareAPI.WiFiAvailable() returning true.
            if (cLogicLayer.PassthruMode) cLogicLayer.WriteDebugLog("STARTING IN PASSTHRU MODE", cCommon.eDebugLevels.normal);

            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Debug level: " + cLogicLayer.DebugLevels.ToString() + " AutoDebugModem=" + cLogicLayer.AutoDebugModem.ToString());
            // start the modem timer
            tmModemActive = true;
            // The modem queue is serviced every second from here on, before the config loads.
            // tmModemActive is cleared a few lines below while this timer keeps running. So the
            // first 1000 ms tick with diagnostics OK disposes this timer and replaces it with a
            // 500 ms one.
            tmModem = new System.Threading.Timer(_modemCallBack, null, 0, 1000);
            cLogicLayer.WriteDebugLog("Started modem timer...", cCommon.eDebugLevels.normal);

            // start the control process
            cLogicLayer.WriteDebugLog("Started control process...", cCommon.eDebugLevels.normal);

            cLogicLayer.LoadConfig();

            // Logs the version of falcon_control.exe, loaded from the working directory set at the
            // start.
            cLogicLayer.WriteDebugLog("Application version " + System.Reflection.Assembly.LoadFile(Environment.CurrentDirectory + "/falcon_control.exe").GetName().Version.ToString(), cCommon.eDebugLevels.api);

            // set all tm timer flags to false
            tm200msActive = false;
            // Clears the running flags before the monitor loop, so the 1000 ms callback treats
            // every managed timer as stopped and builds it. tmPowerActive is left alone, so
            // PowerSwitched can decide whether the power timer needs creating.
            tm500msActive = false;
            tm1000msActive = false;
            tm5000msActive = false;
            tm1minActive = false;
            tmLogActive = false;
            tmGPSActive = false;
            tmModemActive = false;

        // Reached once on the normal path and again from the shutdown countdown when external
        // power returns. On re-entry the LED, power, Bluetooth and WiFi setup runs again, and new
        // reader and listener threads are created.
        monitorLoop:

            cLogicLayer.WiFiSetState(cLogicLayer.MonitorWifi ? cCommon.eLED3State.Off : cCommon.eLED3State.Red);
            // LED3 is set to Off when WiFi is monitored and to Red when it is not. The log line
            // reports the resulting LED state.
            cLogicLayer.WriteDebugLog(cLogicLayer.MonitorWifi ? "WIFI is available on this device. " + cLogicLayer.LED3Wifi.State.ToString() : "WIFI is NOT available on this device.", cCommon.eDebugLevels.api);

            // switch on power management timer
            PowerSwitched(true);
            // PowerSwitched(true) does not read _externalPower. Setting it to true afterwards
            // makes the first power tick compare the measured state against on, so if power is
            // really absent that tick calls PowerSwitched(false).
            _externalPower = true;

            // start checking bluetooth
            if (cLogicLayer.MonitorBluetooth) cLogicLayer.InitBluetooth();

            // start checking wifi
            if (cLogicLayer.MonitorWifi) cLogicLayer.InitWifi();

            // The Bluetooth thread is always created so the shutdown code can test it, but it is
            // started only when Bluetooth is monitored. An unstarted thread reports IsAlive false,
            // so Join is skipped. Background threads do not keep the process alive.
            Thread bluetoothThread = new Thread(BluetoothRead);
            bluetoothThread.IsBackground = true;

            cLogicLayer.WriteDebugLog("Verifying diagnostics...", cCommon.eDebugLevels.normal);
            // Stays null when WiFi is not monitored, which makes the abort after the loop skip
            // WiFi entirely.
            Thread wifiThread = null;

            if (cLogicLayer.MonitorWifi)
            {
                cLogicLayer.WriteDebugLog("WIFI: Starting WiFi listeners...", cCommon.eDebugLevels.wifi);
                wifiThread = new Thread(LaunchWiFiListener);
                wifiThread.IsBackground = true;
                cLogicLayer.WriteDebugLog("WIFI: created new listener thread...", cCommon.eDebugLevels.wifi);
                wifiThread.Start();
            }

            if (cLogicLayer.MonitorBluetooth)
            {
                cLogicLayer.WriteDebugLog("BT: Starting main listener thread...", cCommon.eDebugLevels.bluetooth);
                bluetoothThread.Start();
            }

            // The GPS listener runs only for the SignalGenerics modem type and is stopped in the
            // shutdown section with the same test.
            if (cLogicLayer.ModemType == cCommon.eModemTypes.SignalGenerics) cLogicLayer.StartGPSListener();

            cLogicLayer.WriteDebugLog("HEARTBEAT: starting monitoring loop...**************************************************************************************", cCommon.eDebugLevels.normal);
            stage = "monitoring loop start";
            // The loop effectively runs while ShutdownComplete is false. The passthru term in the
            // condition is cancelled by the break below once ShutdownComplete is true. Example:
            // with PassthruMode true and ShutdownComplete false the loop continues; once both are
            // true it breaks, the same as normal mode.
            while (!cLogicLayer.ShutdownComplete || cLogicLayer.PassthruMode)
            {
                // while the control process is running, hang about
                if (cLogicLayer.ShutdownComplete && cLogicLayer.PassthruMode) break;

                // Disposes the timers, then throws so control passes through the catch block
                // (failure report and display) and the finally block. powerOff takes the value of
                // ShutdownMode. If that is true, the finally block powers off; if false, restart
                // is still false, so the finally block throws again and the exception leaves Main.
                if (cLogicLayer.RestartQuit)
                {
                    cLogicLayer.WriteDebugLog("Restart quit triggered...", cCommon.eDebugLevels.normal);
                    if (tm200ms != null) tm200ms.Dispose();
                    if (tm500ms != null) tm500ms.Dispose();
                    if (tm5000ms != null) tm5000ms.Dispose();
                    if (tm1min != null) tm1min.Dispose();
                    if (tmLog != null) tmLog.Dispose();
                    tmPower.Dispose();
                    if (tmGPS != null) tmGPS.Dispose();
                    tmModem.Dispose();
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Timers disposed...");

                    powerOff = cLogicLayer.ShutdownMode;
                    throw new Exception("Commit suicide after " + 300.ToString() + " seconds...");
                }
                // Everything else happens on timers and worker threads, so the main thread only
                // polls the shutdown and restart flags once a second.
                System.Threading.Thread.Sleep(1000);
            }

            // wifi will still be active at this point...
            if (wifiThread != null)
            {
                cLogicLayer.WriteDebugLog("WIFI: shutting down listener thread...", cCommon.eDebugLevels.wifi);
                // Abort ends the listener even while it is blocked in AcceptTcpClient, and the
                // listener's finally block then stops the TcpListener. DisconnectWifi is called
                // for the same port the listener bound.
                wifiThread.Abort();
                cLogicLayer.DisconnectWifi(cLogicLayer.WIFI_SOCKET_START_PORT);
                cLogicLayer.WriteDebugLog("WIFI: testing completed...", cCommon.eDebugLevels.wifi);
            }

            stage = "monitoring loop exit";
            cLogicLayer.WriteDebugLog("MAIN LOOP STOPPED: " + cLogicLayer.ShutdownComplete.ToString(), cCommon.eDebugLevels.normal);

            // shut down the 1000ms system timer
            cLogicLayer.WriteDebugLog("Stopping 1000ms timer...", cCommon.eDebugLevels.timer);
            tm1000msActive = false;
            // The 1000 ms timer is stopped before the countdown so no further timers are started.
            // If the countdown jumps back, PowerSwitched calls Check1000msTimer, which can build
            // it again.
            if (tm1000ms != null) tm1000ms.Dispose();

            // start the shutdown countdown
            stage = "countdown";
            Console.WriteLine(cLogicLayer.ShutdownMode.ToString() + " - shutting down in...");
            // Runs five one-second steps, calling IndicateShutdown with 5 down to 1. ExternalPower
            // is read after each sleep, so power restored within roughly five seconds resumes
            // normal running instead of powering off.
            for (int i = 5; i > 0; i--)
            {
                Console.WriteLine(i.ToString() + "...");
                cLogicLayer.IndicateShutdown(i);
                Thread.Sleep(1000);

                if (cLogicLayer.ExternalPower)
                {
                    cLogicLayer.WriteDebugLog("Power reinstated - restarting the routine...", cCommon.eDebugLevels.timer);
                    // The power timer is still running here, and the old WiFi listener was aborted
                    // above, so the monitor-loop setup can start a fresh listener.
                    goto monitorLoop;
                }
            }

            // complete the shutdown procedure - switch off the power management timer
            stage = "shutdown";
            // The power timer is stopped first, so a late power tick cannot call PowerSwitched
            // while threads are being torn down.
            tmPowerActive = false;
            if (tmPower != null) tmPower.Dispose();

            // force the message checking threads to finish looping
            cLogicLayer.MonitorBluetooth = false;
            // Clearing these makes BluetoothRead leave its loop within one 500 ms sleep, which
            // lets the Join below return. The WiFi listener was already aborted above.
            cLogicLayer.MonitorWifi = false;

            // shut down GPS checking
            if (cLogicLayer.ModemType == cCommon.eModemTypes.SignalGenerics) cLogicLayer.StopGPSListener();

            // wait for message checking threads to finish
            if (bluetoothThread != null && bluetoothThread.IsAlive)
            {
                cLogicLayer.WriteDebugLog("Stopping bluetooth read thread...", cCommon.eDebugLevels.normal);
                // Join has no timeout, so shutdown waits for the reader's current
                // CheckForBluetoothData call to return.
                bluetoothThread.Join();
            }

            // delete the modem timer
            cLogicLayer.WriteDebugLog("Stopping modem timer...", cCommon.eDebugLevels.normal);
            stage = "disposal";
            tmModemActive = false;
            // tmModem is assigned at startup and never set back to null, so on this path the test
            // passes and cLogicLayer.Shutdown runs after the modem timer is disposed.
            if (tmModem != null)
            {
                tmModem.Dispose();

                // start the hardware shutdown
                stage = "end";
                cLogicLayer.Shutdown();
            }
        }
        catch (Exception e)
        {
            // Every failure lands here, including the deliberate exception from the RestartQuit
            // branch. The stage text shows how far Main got.
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Error in Main: [" + stage + "]" + e.ToString());

            // intercept startup failures if they are due to a corrupt config file - restore from the filesystem backup if it is valid
            if (e.ToString().Contains("System.Xml.XmlException: Document element did not appear") &&
                File.Exists(cCommon.CONFIG_PATH + "/falcon.bak"))
            {
                // Recovery needs the specific empty-document XML error, an existing falcon.cfg of
                // zero bytes, and a non-empty falcon.bak. Example: the backup is copied over, the
                // finally block runs with powerOff false and restart true, and Main starts again
                // from the top. If the copied backup then fails the same way, falcon.cfg is no
                // longer empty, so the failure is reported instead of looping.
                FileInfo bakInfo = new FileInfo(cCommon.CONFIG_PATH + "/falcon.bak");
                FileInfo cfgInfo = new FileInfo(cCommon.CONFIG_PATH + "/falcon.cfg");
                if (bakInfo.Exists && cfgInfo.Exists && cfgInfo.Length == 0 && bakInfo.Length > 0)
                {
                    File.Copy(cCommon.CONFIG_PATH + "/falcon.bak", cCommon.CONFIG_PATH + "/falcon.cfg", true);
                    restart = true;
                    powerOff = false;
                    // Leaving the catch with goto still runs the finally block before control
                    // reaches the restart label.
                    goto restart;
                }
            }

            // The report goes to a USB stick when one is present; ShowFailure then hands the text
            // to cLogicLayer. Afterwards powerOff is normally still true, so the device powers
            // off.
            ReportStartupFailure(e.ToString());
            cLogicLayer.ShowFailure(e.ToString());
        }
        finally
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Falcon Control process complete.");

            // switch off the power management timer in case all else has failed
            tmPowerActive = false;
            // Disposes the power timer again in case an earlier path skipped it. Calling Dispose
            // on a Timer that is already disposed has no effect.
            if (tmPower != null) tmPower.Dispose();

            // ensure the USB is unmounted
            try
            {
                // Unmount errors are ignored so they cannot stop the poweroff or exit decision
                // below.
                if (cLogicLayer.USBMounted) DisconnectUSB();
            }
            catch { }

            // Normal shutdown leaves powerOff true and runs poweroff. A CheckRestart reboot or
            // config recovery sets restart and falls through quietly. A RestartQuit with
            // ShutdownMode false reaches the throw, which ends the process with an unhandled
            // exception.
            if (powerOff)
            {
                Process.Start("poweroff");
            }
            else if (!restart)
            {
                // wait before exiting to ensure the diagnostic log is able to write to the filesystem/usb
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Exiting application");
                throw new Exception("Commit suicide after " + 300.ToString() + " seconds");
            }
        }
    }

    /// <summary>
    /// Returns true only after it has started a reboot. It uses restart.chk in the working
    /// directory to remember the setup version across reboots.
    /// </summary>
    private static bool CheckRestart()
    {
        string setupVersion = string.Empty;

        // get the setup version
        try
        {
            // A missing or unloadable falcon_setup.exe leaves setupVersion empty, which skips the
            // whole check and lets startup continue.
            setupVersion = System.Reflection.Assembly.LoadFile(Environment.CurrentDirectory + "/falcon_setup.exe").GetName().Version.ToString();
        }
        catch { }
        if (setupVersion == string.Empty)
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Unable to check existing files....");
            return false;
        }

        // if there is no restart.chk file - this is a normal startup - write the setupversion into the restart.chk file
        if (!File.Exists(Environment.CurrentDirectory + "/restart.chk"))
        {
            // With no restart.chk present, the file is written with the current setup version and
            // a reboot is launched. On the next start the file exists, so the comparison branch
            // runs instead.
            File.WriteAllText(Environment.CurrentDirectory + "/restart.chk", setupVersion);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " New restart triggered...");
            Process.Start("reboot");
            return true;
        }

        // read the requested restart version
        string restartVersion = System.IO.File.ReadAllText(Environment.CurrentDirectory + "/restart.chk");
        // The text read from restart.chk is used as it stands; no trimming is applied before the
        // comparison.
        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Comparing files for restart (" + setupVersion + " (running) vs " + restartVersion + " (required)...");
        // check the setupversion against the file and if different, reboot yet againwith setup
        if (cCommon.Compare(setupVersion, restartVersion))
        {
            // restart with setup again
            System.IO.File.Delete(Environment.CurrentDirectory + "/restart.chk");
            // The file is rewritten with the running setup version before rebooting, so the next
            // start compares against this value. The reboot happens only when cCommon.Compare
            // returns true for the running and recorded versions.
            System.IO.File.WriteAllText(Environment.CurrentDirectory + "/restart.chk", setupVersion);
            Process.Start("reboot");
            return true;
        }

        // Startup continues normally, and restart.chk is left in place.
        return false;
    }

    /// <summary>
    /// Callers read cLogicLayer.USBMounted immediately after this call to decide whether a stick is
    /// available.
    /// </summary>
    private static void CheckForUSB()
    {
        cLogicLayer.CheckForUSB();
    }

    /// <summary>
    /// Unmounts the fixed /mount/usb path. USBMounted is cleared only when umount succeeds; on an
    /// exception the error goes to the console and the flag stays true.
    /// </summary>
    private static void DisconnectUSB()
    {
        if (cLogicLayer.USBMounted)
        {
            try
            {
                cCommon.umount("/mount/usb");
                cLogicLayer.USBMounted = false;
                cLogicLayer.WriteDebugLog("USB unmounted successfully.", cCommon.eDebugLevels.file);
            }
            catch (Exception e)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: falcon_control DisconnectUSB exception: " + e.ToString());
            }
        }
        else
        {
            cLogicLayer.WriteDebugLog("No USB found", cCommon.eDebugLevels.file);
        }
    }

    /// <summary>
    /// A failure text is kept only when a stick can be mounted; without one, only the console
    /// output from Main remains. The stick is unmounted again straight after writing.
    /// </summary>
    private static void ReportStartupFailure(string pFailureMessage)
    {
        CheckForUSB();
        if (cLogicLayer.USBMounted)
        {
            cCommon.WriteFile("ReportStartupFailure", "/mount/usb/startupfail.log", pFailureMessage);
            DisconnectUSB();
        }
    }

    /// <summary>
    /// Builds the 1000 ms timer when it is not yet running. A pending start suppresses new ones for
    /// 5 seconds. Example: a timer started at 12:00:00 checked at 12:00:03 gives 3 s, so nothing
    /// happens; at 12:00:07 it gives 7 s, so the stamp is cleared and, with diagnostics OK and
    /// shutdown not complete, a new timer is built. A negative gap also clears it.
    /// </summary>
    private static void Check1000msTimer()
    {
        if (tm1000msActive) return;

        if (tm1000msStarted != DateTime.MinValue)
        {
            TimeSpan ts = cLogicLayer.SatelliteTime - tm1000msStarted;
            if (ts.TotalSeconds < 0 || ts.TotalSeconds > 5) tm1000msStarted = DateTime.MinValue;
        }

        if (!_passthruBlock1000ms && cLogicLayer.DiagnosticsOK && !cLogicLayer.ShutdownComplete && tm1000msStarted == DateTime.MinValue)
        {
            tm1000msStarted = cLogicLayer.SatelliteTime;
            tm1000ms = new System.Threading.Timer(_1000msCallBack, null, 0, 1000);
            cLogicLayer.WriteDebugLog("Started 1000ms timer...", cCommon.eDebugLevels.normal);
        }
    }

    /// <summary>
    /// Passes the new power state to cLogicLayer first. On power-on it then makes sure the 1000 ms
    /// and power timers exist; on power-off it only stops WiFi monitoring. The power callback calls
    /// this with tmPowerActive cleared, which forces the power timer to be rebuilt.
    /// </summary>
    private static void PowerSwitched(bool pExternalPower)
    {
        cLogicLayer.WriteDebugLog("External power switched: " + (pExternalPower ? "*** ON ***" : "*** OFF ***") + cLogicLayer.LED3Wifi.State.ToString(), cCommon.eDebugLevels.normal);
        cLogicLayer.ExternalPowerHandler(pExternalPower);
        cLogicLayer.WriteDebugLog("POWER SWITCHED " + cLogicLayer.LED3Wifi.State.ToString(), cCommon.eDebugLevels.normal);
        if (pExternalPower)
        {
            Check1000msTimer();

            if (!tmPowerActive)
            {
                cLogicLayer.WriteDebugLog("POWER: Starting power management timer...", cCommon.eDebugLevels.power);
                if (tmPower != null) tmPower.Dispose();
                // Any previous power timer is disposed before its replacement is built, so only
                // one power timer is referenced at a time.
                tmPower = new System.Threading.Timer(_powerCallBack, null, 0, 1000);
                tmPowerActive = true;
            }
        }
        else
        {
            // Ends the WiFi listener loop, but only once the listener next checks the flag, which
            // happens after the current client finishes or a new one connects.
            cLogicLayer.MonitorWifi = false;
        }
    }

    /// <summary>
    /// Starts the listener on a background thread, then blocks the caller, checking MonitorWifi
    /// once a second. When the flag drops, it aborts the listener and disconnects the port.
    /// </summary>
    private static void StartWifiListeners()
    {
        Thread wifiThread = new Thread(LaunchWiFiListener);
        wifiThread.IsBackground = true;
        cLogicLayer.WriteDebugLog("WIFI: created new listener thread...", cCommon.eDebugLevels.wifi);

        cLogicLayer.WriteDebugLog("WIFI: AddWifiListener completed...", cCommon.eDebugLevels.wifi);

        wifiThread.Start();

        while (cLogicLayer.MonitorWifi)
        {
            Thread.Sleep(1000);
            cLogicLayer.WriteDebugLog("WIFI: main process checkpoint.", cCommon.eDebugLevels.wifi);
        }
        cLogicLayer.WriteDebugLog("WIFI: shutting down listener thread...", cCommon.eDebugLevels.wifi);

        wifiThread.Abort();
        cLogicLayer.DisconnectWifi(cLogicLayer.WIFI_SOCKET_START_PORT);
        cLogicLayer.WriteDebugLog("WIFI: testing completed...", cCommon.eDebugLevels.wifi);
    }

    /// <summary>
    /// Serves one TCP client at a time on WIFI_SOCKET_START_PORT on all interfaces. Each chunk read
    /// is handed to ProcessWifiData, and its reply is written straight back. It runs until
    /// MonitorWifi is false, an exception escapes, or the thread is aborted.
    /// </summary>
    private static void LaunchWiFiListener()
    {
        IPEndPoint endpoint = null;
        TcpListener server = null;

        try
        {
            cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Initializing wifi...", cCommon.eDebugLevels.wifi);

            if (cLogicLayer.MonitorWifi)
            {
                cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WiFi initialized - starting listener...", cCommon.eDebugLevels.wifi);
                // Every client connects to the same fixed start port.
                endpoint = new IPEndPoint(IPAddress.Any, cLogicLayer.WIFI_SOCKET_START_PORT);

                // listen for incoming data
                server = new TcpListener(endpoint);
                server.Start();

                // The buffer is reused for every read and every client.
                Byte[] bytes = new Byte[256];
                String dataString = null;
                cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WiFi listener active - monitoring status...", cCommon.eDebugLevels.wifi);

                while (cLogicLayer.MonitorWifi)
                {
                    // wait for a connection
                    cLogicLayer.WriteDebugLog("waiting for next wifi connection...", cCommon.eDebugLevels.wifi);
                    // Blocks until a client connects, so MonitorWifi is rechecked only between
                    // clients, not while waiting.
                    TcpClient client = server.AcceptTcpClient();

                    // get the data
                    cLogicLayer.WriteDebugLog("connection received!", cCommon.eDebugLevels.wifi);
                    dataString = null;
                    NetworkStream stream = client.GetStream();
                    IPAddress clientIpAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                    int len;
                    try
                    {
                        // Loops until the client closes, when Read returns 0. Each chunk is
                        // decoded and processed on its own, so a 300-byte message sent at once can
                        // arrive as 256 + 44 bytes and be processed as two pieces with two
                        // replies.
                        while ((len = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            dataString = System.Text.Encoding.ASCII.GetString(bytes, 0, len);

                            // log the response
                            cLogicLayer.WriteDebugLog("Received: " + dataString, cCommon.eDebugLevels.wifi);

                            // The client's IP address and the listener port go along with the
                            // text, and the returned string is the reply sent back.
                            string sResponse = cLogicLayer.ProcessWifiData(clientIpAddress.ToString(), cLogicLayer.WIFI_SOCKET_START_PORT, dataString);

                            // log the response
                            cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " sending reply: " + sResponse, cCommon.eDebugLevels.wifi);
                            var data = System.Text.Encoding.ASCII.GetBytes(sResponse);
                            stream.Write(data, 0, data.Length);
                        }
                    }
                    catch (IOException e)
                    {
                        // An I/O error drops only this client. The loop closes it and waits for
                        // the next connection.
                        cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WiFi client dropped: " + e.Message, cCommon.eDebugLevels.wifi);
                    }
                    client.Close();
                    cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Completed wifi loop...", cCommon.eDebugLevels.wifi);
                }
            }
            else
            {
                cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Unable to initialize WiFi", cCommon.eDebugLevels.wifi);
            }
        }
        catch (Exception e)
        {
            // Any other exception ends the listener for good. After it is logged, the finally
            // block stops the server, and nothing here restarts it.
            cLogicLayer.WriteDebugLog(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WiFi exception:\r\n" + e.ToString(), cCommon.eDebugLevels.api);
        }
        finally
        {
            // Releases the port on every exit, including a thread abort.
            if (server != null) server.Stop();
        }
    }

    /// <summary>
    /// Polls cLogicLayer for Bluetooth data every 500 ms while MonitorBluetooth is true. Shutdown
    /// clears the flag and then joins this thread.
    /// </summary>
    public static void BluetoothRead()
    {
        while (cLogicLayer.MonitorBluetooth)
        {
            // if we don't get a full string back from the BT then don't send any response
            cLogicLayer.CheckForBluetoothData();

            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Runs every second. It reads the external-power state and either switches power handling,
    /// stops itself after shutdown, or nudges the 1000 ms timer, then always runs HandlePowerTick.
    /// Exceptions are printed and swallowed, so the timer keeps ticking.
    /// </summary>
    private static void tmPowerCallback(Object state)
    {
        try
        {
            if (_passthruBlockPower)
            {
                cLogicLayer.WriteDebugLog("Skipping tmPowerCallback due to passthru...", cCommon.eDebugLevels.power);
                return;
            }

            // The whole tick runs under lockerPower, so a slow tick delays the next one instead of
            // overlapping it.
            lock (lockerPower)
            {
                // if there are no current voltages, get them 
                if (!cLogicLayer.DiagnosticsOK) cLogicLayer.GetVoltages();

                // checking power switching
                cLogicLayer.WriteDebugLog("Checking external power from tmPowerCallback...", cCommon.eDebugLevels.power);
                // The comparison below uses this one reading, and the same value is stored at the
                // end of the tick.
                bool externalPowerNow = cLogicLayer.ExternalPower;
                cLogicLayer.WriteDebugLog("Power state checked... " + externalPowerNow.ToString() + " vs " + _externalPower.ToString(), cCommon.eDebugLevels.power);

                // if the power is not switched but we are in the shutdown state then run the power switch anyway to enable shutdown
                if (!cLogicLayer.ShutdownComplete && externalPowerNow != _externalPower)
                {
                    // PowerSwitched(true) sees tmPowerActive false, so it disposes tmPower, the
                    // timer running this callback, and builds a fresh one that fires at once.
                    // Setting the flag back to true afterwards leaves one live timer. For
                    // PowerSwitched(false) no timer is touched, and the flag simply returns to
                    // true.
                    tmPowerActive = false;
                    PowerSwitched(externalPowerNow);
                    tmPowerActive = true;
                }
                else if (cLogicLayer.ShutdownComplete)
                {
                    // After shutdown completes, the power timer stops itself. The state is still
                    // stored and HandlePowerTick still runs once more for this final tick.
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " tmPowerCallback ShutdownComplete: tmPowerActive = false");
                    tmPowerActive = false;
                    tmPower.Dispose();
                }
                else
                {
                    // With no power change, every tick retries the 1000 ms start. This is how that
                    // timer appears once diagnostics become OK.
                    Check1000msTimer();
                }

                // store the saved power state
                _externalPower = externalPowerNow;

                // run power tick stuff
                cLogicLayer.HandlePowerTick();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " tmPower_Tick exception: " + e.ToString());
        }
    }

    /// <summary>
    /// Forwards to Handle200msTick under its own lock unless blocked by passthru.
    /// </summary>
    private static void tm200msCallback(Object state)
    {
        if (_passthruBlock200ms) return;

        lock (locker200)
        {
            cLogicLayer.Handle200msTick();
        }
    }

    /// <summary>
    /// Logs each tick at timer level, then runs Handle500msTick under locker500.
    /// </summary>
    private static void tm500msCallback(Object state)
    {
        if (_passthruBlock500ms)
        {
            cLogicLayer.WriteDebugLog("500mscallback passthru.", cCommon.eDebugLevels.timer);
            return;
        }
        else
        {
            cLogicLayer.WriteDebugLog("500mscallback...", cCommon.eDebugLevels.timer);
        }

        lock (locker500)
        {
            cLogicLayer.Handle500msTick();
        }
    }

    /// <summary>
    /// Writes a status snapshot every second, then manages the other timers. In passthru only the
    /// 200 and 500 ms timers run. Otherwise, once diagnostics are OK, the full set starts and stops
    /// according to power and shutdown state. Finally the timer stops itself after shutdown. Errors
    /// are logged under locker1000 and never escape.
    /// </summary>
    private static void tm1000msCallback(Object state)
    {
        if (_passthruBlock1000ms)
        {
            cLogicLayer.WriteDebugLog("1000mscallback passthru.", cCommon.eDebugLevels.timer);
            return;
        }
        else
        {
            cLogicLayer.WriteDebugLog("1000mscallback...", cCommon.eDebugLevels.timer);
        }

        lock (locker1000)
        {
            // Set on every tick inside the lock, so Check1000msTimer returns early while this
            // timer is alive.
            tm1000msActive = true;
            try
            {
                // write to the log regardless of status
                try
                {
                    // Failures building or writing this snapshot are logged, and the rest of the
                    // tick still runs. A temperature of double.MinValue is shown as "-"; otherwise
                    // it is rounded to two places.
                    cLogicLayer.WriteDebugLog("STATUS" + "\r\n" +
                        "Unit: " + cLogicLayer.ModemSerial + "\r\n" +
                        "\t\tTime Since Start: " + cLogicLayer.MillisecondsSinceStart.ToString() + " ms" + "\r\n" +
                        "\t\tModem Phase: " + cLogicLayer.ModemPhase + "\r\n" +
                        "\t\tAntenna: " + (cLogicLayer.ExternalAntenna ? "External" : "Internal") + "\r\n" +
                        "\t\tStatus: " + cLogicLayer.Status + "\r\n" +
                        "\t\tBluetooth Status: " + cLogicLayer.BluetoothStatus + "\r\n" +
                        "\t\tFilesystem Space: " + cLogicLayer.RemainingSpace(false).ToString() + "\r\n" +
                        "\t\tLog Space: " + cLogicLayer.RemainingSpace(true).ToString() + "\r\n" +
                        "\t\tLEDs: " + cLogicLayer.LEDState + "\r\n" +
                        "\t\tAmbient Light Level: " + cLogicLayer.AmbientLightLevel.ToString() + "\r\n" +
                        "\t\tInterval: " + cLogicLayer.ActiveTrackingInterval.ToString() + "\r\n" +
                        "\t\tNext Report: " + cLogicLayer.NextReport.ToString() + "\r\n" +
                        "\t\tTime: " + cLogicLayer.SatelliteTime.ToString() + "\r\n" +
                        "\t\tSatellite State: " + cLogicLayer.SatelliteStateSummary + "\r\n" +
                        "\t\tNetwork Available: " + cLogicLayer.SatelliteLocked.ToString() + "\r\n" +
                        "\t\tSignal: " + cLogicLayer.SatelliteSignalPercent.ToString() + "% (" + cLogicLayer.SatelliteSignal.ToString() + "dB)" + "\r\n" +
                        "\t\tAlert: " + (cLogicLayer.AlertMode ? "ACTIVE" : "OFF") + "\r\n" +
                        "\t\tPos: " + cLogicLayer.CurrentGPS.Time.ToString() + "\r\n" +
                        "\t\tLat: " + cLogicLayer.CurrentGPS.Latitude.ToString() + "\r\n" +
                        "\t\tLng: " + cLogicLayer.CurrentGPS.Longitude.ToString() + "\r\n" +
                        "\t\tSpd: " + cLogicLayer.CurrentGPS.Speed.ToString() + "\r\n" +
                        "\t\tAlt: " + cLogicLayer.CurrentGPS.Altitude.ToString() + "\r\n" +
                        "\t\tTrk: " + cLogicLayer.CurrentGPS.Track.ToString() + "\r\n" +
                        "\t\tVolts: " + cLogicLayer.ExternalVoltage + " Vdc [" + cLogicLayer.ExternalVoltageRaw + "]" + "\r\n" +
                        "\t\tBattery: " + cLogicLayer.InternalVoltage + " Vdc [" + cLogicLayer.InternalVoltageRaw + "]" + "\r\n" +
                        "\t\tTemp: " + (cLogicLayer.InternalTemperature == double.MinValue ? "-" : Math.Round(cLogicLayer.InternalTemperature, 2).ToString() + " C") + "\r\n" +
                        "\t\tIN FLIGHT: " + cLogicLayer.InFlight.ToString() + "\r\n" +
                        "\t\tIN BLOCK: " + cLogicLayer.InBlock.ToString() + "\r\n" +
                        "\t\tOUTGOING Q: " + cLogicLayer.OutgoingQueueSize.ToString() + ": " + cLogicLayer.OutgoingQueueStatus + "\r\n" +
                        "\t\tCOMPLETED Q: " + cLogicLayer.CompletedQueueSize.ToString() + ": " + cLogicLayer.CompletedQueueStatus + "\r\n" +
                        "\t\tINCOMING Q: " + cLogicLayer.IncomingQueueSize.ToString() + ": " + cLogicLayer.IncomingQueueStatus + "\r\n" +
                        "\t\tRECEIVED Q: " + cLogicLayer.ReceivedQueueSize.ToString() + ": " + cLogicLayer.ReceivedQueueStatus + "\r\n" +
                        "\t\tWIFI Q: " + (cLogicLayer.MonitorWifi && cLogicLayer.WifiQueues != null ? cLogicLayer.WifiQueueStatus : "n/a") + "\r\n" +
                        "\t\tMODEM Q: " + cLogicLayer.ModemQueueSize.ToString() + ": " + cLogicLayer.ModemQueueStatus + "\r\n" +
                        "\t\tEMM Q: " + cLogicLayer.EMMDeviceCount.ToString() + ": " + cLogicLayer.EMMDeviceStatus
                        , cCommon.eDebugLevels.normal);
                }
                catch (Exception e)
                {
                    cLogicLayer.WriteDebugLog("ERROR: writing status: " + e.ToString(), cCommon.eDebugLevels.api);
                }

                if (cLogicLayer.PassthruMode)
                {
                    // manage 200ms timer
                    if (!_passthruBlock200ms && !tm200msActive && _externalPower && !cLogicLayer.ShutdownMode)
                    {
                        // In passthru the 200 ms timer starts only with external power on and
                        // ShutdownMode off, and stops on the first tick where either fails.
                        // Example: power lost while it runs gives _externalPower false and
                        // tm200msActive true, so it is disposed.
                        tm200msActive = true;
                        tm200ms = new System.Threading.Timer(_200msCallBack, null, 0, 200);
                        cLogicLayer.WriteDebugLog("Starting 200ms passthru timer...", cCommon.eDebugLevels.timer);
                    }
                    else if (tm200msActive)
                    {
                        if (!_externalPower || cLogicLayer.ShutdownMode)
                        {
                            tm200msActive = false;
                            tm200ms.Dispose();
                            cLogicLayer.WriteDebugLog("Stopping 200ms passthru timer...", cCommon.eDebugLevels.timer);
                        }
                    }

                    // manage 500ms timer
                    if (!_passthruBlock500ms && !tm500msActive && _externalPower && !cLogicLayer.ShutdownMode)
                    {
                        // Same start and stop rules as the passthru 200 ms timer, applied to the
                        // 500 ms timer.
                        tm500msActive = true;
                        tm500ms = new System.Threading.Timer(_500msCallBack, null, 0, 500);
                        cLogicLayer.WriteDebugLog("Starting 500ms passthru timer...", cCommon.eDebugLevels.timer);
                    }
                    else if (tm500msActive)
                    {
                        if (!_externalPower || cLogicLayer.ShutdownMode)
                        {
                            tm500msActive = false;
                            tm500ms.Dispose();
                            cLogicLayer.WriteDebugLog("Stopping 500ms passthru timer...", cCommon.eDebugLevels.timer);
                        }
                    }

                    // shut down other timers
                    if (tm5000ms != null) tm5000ms.Dispose();
                    // Every passthru tick disposes these timers again, including the modem timer
                    // from Main, and leaves their Active flags unchanged. Repeated Dispose calls
                    // have no effect. In passthru the modem queue is therefore no longer serviced
                    // by a timer after the first tick.
                    if (tm1min != null) tm1min.Dispose();
                    if (tmLog != null) tmLog.Dispose();
                    if (tmGPS != null) tmGPS.Dispose();
                    if (tmModem != null) tmModem.Dispose();
                }
                else
                {
                    // check the system is not shut down and is in a state to resume processing
                    if (cLogicLayer.DiagnosticsOK)
                    {
                        // Timers are started or stopped only while diagnostics are OK. Until then
                        // nothing beyond the 1000 ms tick itself runs.
                        cLogicLayer.WriteDebugLog("Diagnostics are OK", cCommon.eDebugLevels.timer);

                        // manage 200ms timer
                        if (!tm200msActive)
                        {
                            // Outside passthru the 200 ms timer needs only OK diagnostics. No
                            // power or shutdown condition is checked, and this block never stops
                            // it.
                            tm200ms = new System.Threading.Timer(_200msCallBack, null, 0, 200);
                            tm200msActive = true;
                            cLogicLayer.WriteDebugLog("Starting 200ms timer...", cCommon.eDebugLevels.timer);
                        }

                        // manage 500ms timer
                        if (!tm500msActive && _externalPower && !cLogicLayer.ShutdownMode)
                        {
                            // The 500 ms timer needs external power and ShutdownMode off, and it
                            // is stopped on the first tick where either is lost.
                            tm500ms = new System.Threading.Timer(_500msCallBack, null, 0, 500);
                            tm500msActive = true;
                            cLogicLayer.WriteDebugLog("Starting 500ms timer...", cCommon.eDebugLevels.timer);
                        }
                        else if (tm500msActive)
                        {
                            if (!_externalPower || cLogicLayer.ShutdownMode)
                            {
                                tm500ms.Dispose();
                                tm500msActive = false;
                                cLogicLayer.WriteDebugLog("Stopping 500ms timer...", cCommon.eDebugLevels.timer);
                            }
                        }

                        // manage 5000 timer
                        cLogicLayer.WriteDebugLog("Checking 5000ms timer: " + tm5000msActive.ToString() + " vs " + cLogicLayer.ShutdownComplete.ToString(), cCommon.eDebugLevels.timer);
                        if (!tm5000msActive && !cLogicLayer.ShutdownComplete)
                        {
                            // Runs at cCommon.QUEUE_MS rather than a literal 5000, and stops once
                            // shutdown completes.
                            tm5000ms = new System.Threading.Timer(_5000msCallBack, null, 0, cCommon.QUEUE_MS);
                            tm5000msActive = true;
                            cLogicLayer.WriteDebugLog("Starting 5000ms timer...", cCommon.eDebugLevels.timer);
                        }
                        else if (tm5000msActive && cLogicLayer.ShutdownComplete)
                        {
                            tm5000ms.Dispose();
                            tm5000msActive = false;
                            cLogicLayer.WriteDebugLog("Stopping 5000ms timer...", cCommon.eDebugLevels.timer);
                        }

                        // manage 1min timer
                        if (!tm1minActive && !cLogicLayer.ShutdownComplete)
                        {
                            // The one-minute, log and GPS timers follow one rule: start while
                            // shutdown is not complete, and stop once it is.
                            tm1min = new System.Threading.Timer(_1minCallBack, null, 0, 60000);
                            tm1minActive = true;
                            cLogicLayer.WriteDebugLog("Starting 1min timer...", cCommon.eDebugLevels.timer);
                        }
                        else if (tm1minActive && cLogicLayer.ShutdownComplete)
                        {
                            tm1min.Dispose();
                            tm1minActive = false;
                            cLogicLayer.WriteDebugLog("Stopping 1min timer...", cCommon.eDebugLevels.timer);
                        }

                        // manage Log timer
                        if (!tmLogActive && !cLogicLayer.ShutdownComplete)
                        {
                            tmLog = new System.Threading.Timer(_logCallBack, null, 0, 1000);
                            tmLogActive = true;
                            cLogicLayer.WriteDebugLog("Starting Log timer...", cCommon.eDebugLevels.timer);
                        }
                        else if (tmLogActive && cLogicLayer.ShutdownComplete)
                        {
                            tmLog.Dispose();
                            tmLogActive = false;
                            cLogicLayer.WriteDebugLog("Stopping Log timer...", cCommon.eDebugLevels.timer);
                        }

                        // manage GPS timer
                        if (!tmGPSActive && !cLogicLayer.ShutdownComplete)
                        {
                            tmGPS = new System.Threading.Timer(_gpsCallBack, null, 0, 2000);
                            tmGPSActive = true;
                            cLogicLayer.WriteDebugLog("Starting GPS timer...", cCommon.eDebugLevels.timer);
                        }
                        else if (tmGPSActive && cLogicLayer.ShutdownComplete)
                        {
                            tmGPS.Dispose();
                            tmGPSActive = false;
                            cLogicLayer.WriteDebugLog("Stopping GPS timer...", cCommon.eDebugLevels.timer);
                        }

                        // manage modem timer
                        if (!tmModemActive && !cLogicLayer.ShutdownComplete)
                        {
                            // Because Main cleared tmModemActive, the first tick with OK
                            // diagnostics comes here. It disposes the 1000 ms modem timer built in
                            // Main and replaces it with a 500 ms one.
                            if (tmModem != null) tmModem.Dispose();
                            tmModem = new System.Threading.Timer(_modemCallBack, null, 0, 500);
                            tmModemActive = true;
                            cLogicLayer.WriteDebugLog("Starting modem timer...", cCommon.eDebugLevels.timer);
                        }
                        else if (tmModemActive && cLogicLayer.ShutdownComplete)
                        {
                            tmModem.Dispose();
                            tmModemActive = false;
                            cLogicLayer.WriteDebugLog("Stopping modem timer...", cCommon.eDebugLevels.timer);
                        }
                    }
                    else
                    {
                        // None of the managed timers change here, but Handle1000msTick still runs
                        // on every non-passthru tick, whatever the diagnostics state.
                        cLogicLayer.WriteDebugLog("Diagnostics still not OK..." + cLogicLayer.DiagnosticsOK, cCommon.eDebugLevels.timer);
                    }

                    // run 1000ms stuff
                    cLogicLayer.Handle1000msTick();
                }

                // check to see if the 1000ms timer should be discontinued
                if (cLogicLayer.ShutdownComplete && tm1000msActive)
                {
                    // The timer stops itself once shutdown completes. Main also disposes it after
                    // the monitor loop, and the second Dispose has no effect.
                    cLogicLayer.WriteDebugLog("tm1000msCallback ShutdownComplete: stopping timer - tm1000msActive = false", cCommon.eDebugLevels.timer);
                    tm1000msActive = false;
                    tm1000ms.Dispose();
                }
            }
            catch (Exception e)
            {
                // Any exception inside the locked section is logged here, so it never escapes to
                // the thread pool and the timer keeps running.
                cLogicLayer.WriteDebugLog("ERROR: tm1000msCallback exception: " + e.ToString(), cCommon.eDebugLevels.api);
            }
        }
        cLogicLayer.WriteDebugLog("1000mscallback completed...", cCommon.eDebugLevels.timer);
    }

    private static void tm5000msCallback(Object state)
    {
        // Each of the remaining callbacks follows the same pattern: return at once when its
        // passthru block is set, otherwise run its cLogicLayer tick handler under its own lock.
        if (_passthruBlock5000ms) return;

        lock (locker5000)
        {
            cLogicLayer.Handle5000msTick();
        }
    }

    private static void tm1minCallback(Object state)
    {
        if (_passthruBlock1min) return;

        lock (locker1min)
        {
            cLogicLayer.Handle1minTick();
        }
    }

    private static void tmLogCallback(Object state)
    {
        if (_passthruBlockLog) return;

        lock (lockerLog)
        {
            cLogicLayer.HandleLogTick();
        }
    }

    private static void tmGPSCallback(Object state)
    {
        if (_passthruBlockGPS) return;

        lock (lockerGPS)
        {
            cLogicLayer.HandleGPSTick();
        }
    }

    /// <summary>
    /// Unlike the other callbacks, it takes no lock and has no passthru check. Ticks are not
    /// serialised here, and in passthru the timer that calls it is disposed by the 1000 ms
    /// callback.
    /// </summary>
    private static void tmModemCallBack(Object state)
    {
        cLogicLayer.ProcessModemQueue();
    }
}
