/*
 * Runs an interactive console menu for factory testing of the unit. Main reads optional mode words
 * from the command line and loads the configuration into the shared _config. It then sends single
 * key presses to routines that show system and modem details, edit the hardware version and serial
 * number, and exercise voltages, buttons, USB, Bluetooth, WiFi and a modem firmware upgrade. Modem
 * queries go through SendATCommand, which parses the raw serial text that HandleModemCommand
 * collects. Pressing Q saves the configuration, copies default files if that save succeeded, shuts
 * down the hardware libraries, runs an autostart program and reboots.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using Mono.Unix.Native;

namespace rendara
{
    partial class MainClass
    {
        #region  Declarations

        /// <summary>
        /// Colour and blink choices that CreateLEDControl turns into an sLEDControl. Each Solid
        /// value maps to a steady single colour, and each Flashing value maps to the same colour
        /// with 400 ms and 100 ms phase times.
        /// </summary>
        public enum eLEDColors
        {
            /// <summary>
            /// Off has no case of its own in CreateLEDControl, so it falls to the default branch:
            /// full intensity on all three channels with LED_SEQUENCE_ONE.
            /// </summary>
            Off,
            GreenSolid,
            AmberSolid,
            RedSolid,
            BlueSolid,
            WhiteSolid,
            GreenFlashing,
            AmberFlashing,
            RedFlashing,
            BlueFlashing,
            WhiteFlashing
        }

        /// <summary>
        /// Passed as the mountflags argument in both mount calls: the device probe in TestUSB and
        /// the remount in UpgradeModemFirmware.
        /// </summary>
        private const ulong MS_NOATIME = 0x0400;

        /// <summary>
        /// Shared between TestWiFi's waiting loop and the CheckWiFi thread. The thread clears it on
        /// X, on WiFi init failure or on an exception, and TestWiFi stops waiting once it reads
        /// false.
        /// </summary>
        private static bool _runWifi = true;

        /// <summary>
        /// Loaded once in Main by LoadFalconConfig. SetHardwareVersion and SetSerial change its
        /// fields and save it, and Main saves it again on quit before creating defaults.
        /// </summary>
        private static cCommon.sConfig _config;
        /// <summary>
        /// Holds the handle from init_power_manager and is set only when TestVoltages runs. Main
        /// passes it to shutdown_comm on quit, so if no voltage test ran it still holds the default
        /// 0.
        /// </summary>
        private static int _fdPower;

        /// <summary>
        /// Created by InitWifi on the first successful WiFi init and kept for later calls in the
        /// same session.
        /// </summary>
        private static Dictionary<string, cWifiIncomingQueue> WifiQueues;
        /// <summary>
        /// Created and opened by OpenDirectBluetoothPort, then reused by HandleBTATCommand,
        /// TestBluetoothDirect and ReadBTIncoming. Each call to OpenDirectBluetoothPort replaces
        /// the stored instance.
        /// </summary>
        private static SerialPort _bluetoothPort;

        /// <summary>
        /// Set from command-line arguments in Main. When several arguments match, the last one
        /// processed decides the value.
        /// </summary>
        private static string _mode = string.Empty;

        /// <summary>
        /// Binding to libc mount, which returns 0 on success and -1 with errno set on failure.
        /// SetLastError lets Stdlib.GetLastError read that errno afterwards.
        /// </summary>
        [DllImport("libc", SetLastError = true)] 
        private static extern int mount(string 	source, string target, string filesystemtype, System.UIntPtr mountflags, System.IntPtr data); 

        /// <summary>
        /// Binding to libc umount on a mount-point path. Every caller here ignores its return
        /// value.
        /// </summary>
        [DllImport ("libc", SetLastError = true)] 
        public static extern int umount(string strMountPoint);

        /// <summary>
        /// Fixed mount point shared by TestUSB and UpgradeModemFirmware. The mount call needs this
        /// directory to exist already.
        /// </summary>
        const string USB_MOUNT_PATH = "/mount/usb";

        #endregion

        #region Properties

        public static int ButtonStates
        {
            get
            {
                try
                {
                    return 0;
                }
                catch(Exception ex)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " BUTTONS failure: " + ex.ToString());
                    return 0;
                }
            }
        }

        #endregion



        /// <summary>
        /// Entry point. Arguments are matched by upper-cased substring, so a word such as ledtest
        /// selects LED. Help is recognised only by an exact /H, -H, H or ?, so /help does not
        /// select it.
        /// </summary>
        public static void Main(string[] args)
        {

            // commandline parameters override
            if (args.Length > 0)
            {
                // GetUpperBound(0) is Length - 1 for this zero-based array, so the inclusive test
                // visits every argument; three arguments give i = 0, 1, 2.
                for (int i = 0; i <= args.GetUpperBound(0); i++)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Received command line argument " + args[i].ToString());
                    // The checks run in this order on each argument, so when one argument contains
                    // two keywords the later check wins; BUTTONLED ends as LED.
                    if (args[i].ToString().ToUpper().Contains ("BUTTON") == true)   
                        _mode = "BUTTON";
                    if (args[i].ToString().ToUpper().Contains("LED") == true)                   
                        _mode = "LED";
                    if (args[i].ToString().ToUpper().Contains("BLUETOOTH") == true)             
                        _mode = "BLUETOOTH";
                    if (args[i].ToString().ToUpper().Contains("LIGHT") == true)             
                        _mode = "LIGHT";
                    if (args[i].ToString().ToUpper().Contains("VOLTAGE") == true)             
                        _mode = "VOLTAGE";
                    if (args[i].ToString().ToUpper() == "/H" || args[i].ToString().ToUpper() == "-H" || args[i].ToString().ToUpper() == "H" || args[i].ToString().ToUpper() == "?")
                        _mode = "HELP";
                }
            }

            // Later paths in ShowInfo, CreateDefaults and the file checks are built from
            // Environment.CurrentDirectory, so the directory is fixed before anything reads them.
            if (Environment.CurrentDirectory != "/home/falcon") 
            {
                Environment.CurrentDirectory = "/home/falcon";
            }

            #region Initialization

            // init system info
            LoadFalconConfig();
            // Pushes the stored hardware version into cHardwareAPI before any test runs, so
            // hardware calls see the configured value.
            cHardwareAPI.HardwareVersion = _config.HardwareVersion;

            #endregion

            // The menu is redrawn after every handled or rejected key. ReadKey takes one key
            // without Enter, and only Q leaves the loop.
            ShowMenu();
            // Counts unknown keys over the whole session, not in a row, because it is never reset.
            // The tenth unknown key throws.
            int invalidCount = 0;
            ConsoleKeyInfo keyPressed = Console.ReadKey();
            // The timestamped line after each key moves further output below the character that
            // ReadKey echoed.
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ");
            while (keyPressed.Key != ConsoleKey.Q)
            {
                switch (keyPressed.Key)
                {
                    case ConsoleKey.D1:
                        ShowInfo();
                        break;
                    case ConsoleKey.D2:
                        SetHardwareVersion();
                        break;
                    case ConsoleKey.D3:
                        SetSerial();
                        break;
                    case ConsoleKey.D4:
                        TestVoltages();
                        break;
                    case ConsoleKey.D5:
                        TestButtons();
                        break;
                    case ConsoleKey.D6:
                        TestLEDs();
                        break;
                    case ConsoleKey.D7:
                        TestAmbientLight();
                        break;
                    case ConsoleKey.D8:
                        TestUSB();
                        break;
                    case ConsoleKey.D9:
                        TestBluetooth();
                        break;
                    case ConsoleKey.F:
                        UpgradeModemFirmware();
                        break;
                    case ConsoleKey.W:
                        TestWiFi();
                        break;
                    default:
                        invalidCount ++;
                        if (invalidCount > 9)
                        {
                            // Nothing in Main catches this, so the program ends without the save,
                            // default copy and reboot steps that follow the loop.
                            throw new Exception("Too many iterations with unknown code...");
                        }
                        break;
                }
                ShowMenu();
                keyPressed = Console.ReadKey();
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ");
            }
            
            // Quit path. The config is saved first, and factory default copies are made only when
            // that save reports success.
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nCreating Factory Defaults...");
            if (SaveFalconConfig())
            {
                CreateDefaults();
            }
            // Bluetooth is disconnected and the comm library is shut down before the autostart
            // program runs and the reboot starts.
            cHardwareAPI.BluetoothDisconnect();

            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nShutting down libraries...");
            // _fdPower is whatever TestVoltages last stored, or 0 if no voltage test ran this
            // session.
            cHardwareAPI.shutdown_comm(_fdPower);

            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Reconfiguring autostart...");
            // Starts /./fstart without waiting on the process; the one-second sleep is the only
            // delay it gets before reboot is launched.
            Process.Start("/./fstart");
            Thread.Sleep(1000);

            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Restarting Falcon...");
            // reboot is started by name and Main returns right after starting it, without waiting
            // for it.
            Process rebooter = new Process();
            rebooter.StartInfo.FileName = "reboot";
            rebooter.Start();
        }

        #region Methods

        /// <summary>
        /// Prints the key menu that Main acts on. Every line carries the same UTC timestamp prefix
        /// in dd MMM yyyy HH:mm:ss.ffff form as the rest of the console output.
        /// </summary>
        private static void ShowMenu()
        {
			Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\n-------------------------------------------------------------------------------------------------");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Falcon Factory Test v " + cCommon.FACTORY_TEST_VERSION + "\r\nPlease choose from one of the following options:\r\n");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (1) Show system information");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (2) Set hardware version");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (3) Set serial number");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (4) Voltage Testing");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (5) Button Testing");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (6) LED Testing");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (7) Ambient light testing");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (8) USB testing");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (9) Bluetooth testing");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (D) DO-160G Test Mode");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (F) Upgrade Modem Firmware");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (W) Test WiFi");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " (Q) Quit");
        }

        /// <summary>
        /// Prints the configured hardware version and serial, the OS and build version strings, and
        /// file details for each program module. It then adds creation times of the native
        /// libraries, modem identity from one AT query, and Bluetooth details.
        /// </summary>
        private static void ShowInfo()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Falcon Hardware Version: " + _config.HardwareVersion);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Falcon Serial Number: " + _config.SerialNumber);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Falcon Kernel Version: " + Environment.OSVersion.VersionString);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Falcon Firmware Version: " + cCommon.FACTORY_TEST_VERSION);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Falcon Encoding Version: " + cCommon.ENCODING_VERSION);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nFile Versions:\r\n");
            Console.WriteLine(cCommon.GetFileInfo("falcon_setup.exe"));
            Console.WriteLine(cCommon.GetFileInfo("falcon_control.exe"));
            Console.WriteLine(cCommon.GetFileInfo("falcon_logic.dll"));
            Console.WriteLine(cCommon.GetFileInfo("falcon_hardware.dll"));
            // falcon_xmodem.dll is listed only when it exists in the working directory; the other
            // modules go to GetFileInfo unconditionally.
            if (File.Exists(Environment.CurrentDirectory + "/falcon_xmodem.dll"))
                Console.WriteLine(cCommon.GetFileInfo("falcon_xmodem.dll"));
            Console.WriteLine(cCommon.GetFileInfo("falcon_common.dll"));
            Console.WriteLine(cCommon.GetFileInfo("falcon_factory_test.exe"));
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ");
            // libbluetooth_hal.so is listed only when UseLEBluetoothLib reports false for the
            // stored hardware version.
            if (cCommon.UseLEBluetoothLib(_config.HardwareVersion) == false)
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " libbluetooth_hal.so: " + new FileInfo(Environment.CurrentDirectory + "/libbluetooth_hal.so").CreationTimeUtc.ToString());
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " libbutton.so: " + new FileInfo(Environment.CurrentDirectory + "/libbutton.so").CreationTimeUtc.ToString());
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " libledcontrol.so: " + new FileInfo(Environment.CurrentDirectory + "/libledcontrol.so").CreationTimeUtc.ToString());
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " libpowermanager.so: " + new FileInfo(Environment.CurrentDirectory + "/libpowermanager.so").CreationTimeUtc.ToString());
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ");
			Dictionary<string, string> results; 
			// Several queries and settings are sent as one command line, and all reply lines come
			// back together in one dictionary.
			string initCommand = "AT+GMM;+GSN;+GMR;S35=1;S50=0;S55=5;S31=250";
			results = SendATCommand(initCommand);
			// An empty map means nothing parsable arrived before the read timeout. In that case
			// all three revisions print as UNKNOWN.
			if (results.Count > 0)
			{
				foreach (KeyValuePair<string, string> kvp in results)
				{
					// A key equal to the command text itself is skipped, so only the reply lines
					// are reported.
					if (kvp.Key != initCommand)
					{
						switch (kvp.Key)
						{
							// Keys are the text before the colon in each reply line, compared
							// against cCommon's response constants. The OK key is recognised and
							// ignored.
							case cCommon.MODEM_AT_RESPONSE_SERIAL:
								Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem Serial: " + kvp.Value);
								break;
							case cCommon.MODEM_AT_RESPONSE_TYPE:
								Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem Type: " + kvp.Value);
								break;
							case cCommon.MODEM_AT_RESPONSE_VERSION :
								// The version value is split on commas into firmware, hardware and
								// protocol revisions; a value a,b,c gives revisions[0] a, [1] b
								// and [2] c.
								string[] revisions = kvp.Value.Split(',');
								Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem Firmware Revision: " + revisions[0]);
								// Stores the firmware revision in the shared
								// cCommon.ModemFirmwareVersion. TryParse leaves 0 there when the
								// text is not numeric.
								Double.TryParse(revisions[0], out cCommon.ModemFirmwareVersion);
								Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem Hardware Revision: " + revisions[1]);
								Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem AT protocol Revision: " + revisions[2]);
								break;
							case cCommon.MODEM_AT_RESPONSE_OKAY:
								break;
							default:
							    // Any other key is printed with its value rather than dropped.
							    Console.WriteLine (DateTime.UtcNow.ToString ("dd MMM yyyy HH:mm:ss.ffff") + " ERR: Received unknown key result " + kvp.Key + " with value " + kvp.Value + " in cLogicLayer.InitModem");
							    break;
						}
					}
				}
			}
			else
			{
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem Firmware Revision: UNKNOWN");
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem Hardware Revision: UNKNOWN");
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Modem AT protocol Revision: UNKNOWN");
            }
            // Bluetooth is initialised with false and its details printed. ShowInfo does not
            // disconnect it; Main does on quit.
            cHardwareAPI.BluetoothInit(false);
            Console.WriteLine(cHardwareAPI.BluetoothGetInfo());
        }

        /// <summary>
        /// Returns true when cHardwareAPI reports WiFi available, after initialising it with a
        /// fixed SSID and creating WifiQueues if needed. Otherwise it returns false and initialises
        /// nothing.
        /// </summary>
        private static bool InitWifi()
        {
            // init WiFi
            string ssid = "Falcon WiFi";
            if (cHardwareAPI.WiFiAvailable() == true)
            {
                cHardwareAPI.WifiInit(ssid);
                if (WifiQueues == null)
                    WifiQueues = new Dictionary<string, cWifiIncomingQueue>();
                return true;
            }
            else
                return false;
        } 

        /// <summary>
        /// Runs CheckWiFi on a background thread and polls _runWifi once a second from the caller,
        /// printing a checkpoint each time. When the thread clears the flag, the thread is aborted
        /// and the test returns.
        /// </summary>
        private static void TestWiFi()
        {
            Thread t = new Thread(new ThreadStart(CheckWiFi));
            t.IsBackground = true;
            Console.WriteLine("WIFI: created new listener thread...");

            Console.WriteLine("WIFI: AddWifiListener completed...");
            // The flag is set true before Start, so a false left from an earlier WiFi test cannot
            // end the wait loop at once.
            _runWifi = true;
            t.Start();

            while (_runWifi == true)
            {
                Thread.Sleep(1000);
                Console.WriteLine("WIFI: main process checkpoint.");
            }

            Console.WriteLine("WIFI: shutting down listener thread...");
            t.Abort();
            Console.WriteLine("WIFI: testing completed...");
        }


        /// <summary>
        /// Serves one TCP client at a time. While no client is pending it polls the console for X
        /// every 100 ms. It reads at most 256 bytes per Read, answers each chunk with ProcessData's
        /// reply, and moves to the next client when the peer closes. Every exit path clears
        /// _runWifi so TestWiFi stops waiting, and finally closes the last client and stops the
        /// listener.
        /// </summary>
        private static void CheckWiFi()
        {

            IPEndPoint ep = null;
            TcpListener server = null;
            TcpClient client = null;

            try
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Initializing wifi...");
                // InitWifi runs on this thread at the start of each test; if WiFi is unavailable
                // the else branch ends the test.
                if (InitWifi() == true)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WiFi initialized - starting listener...");
                    // Listens on TCP port 13000 on every local address.
                    ep = new IPEndPoint(IPAddress.Any, 13000);
                    server = new TcpListener(ep);
                    server.Start();
                    // One 256-byte buffer is reused for every read from every client.
                    Byte[] bytes = new Byte[256];
                    string data = null;

                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WiFi listener active - monitoring status...");
                    while(true)
                    {
                        Console.WriteLine("waiting for next wifi connection...");
                        // Pending is polled instead of blocking in Accept, so X can end the test
                        // while no client is connected.
                        while (server.Pending() == false)
                        {
                            if (Console.KeyAvailable == true && Console.ReadKey().Key == ConsoleKey.X)
                            {
                                _runWifi = false;
                                return;
                            }
                            Thread.Sleep(100);
                        }
                        // Called only after Pending reports a connection, so this accept returns
                        // without waiting.
                        client = server.AcceptTcpClient();
                        Console.WriteLine("connection received!");
                        data = null;
                        NetworkStream stream = client.GetStream();
                        int i;
                        // Read returns 0 only when the client closes its side, which ends this
                        // client's loop. Each chunk of up to 256 bytes is decoded and answered on
                        // its own.
                        while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                            Console.WriteLine("Received: {0}", data);
                            string reply = ProcessData(data);
                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " sending reply: " + reply);
                            // The reply is ASCII-encoded and written back on the same stream
                            // before the next read.
                            Byte[] outgoing = Encoding.ASCII.GetBytes(reply);
                            stream.Write(outgoing, 0, outgoing.Length);
                        }                        
                        client.Close();
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Completed wifi loop...");
                        // X is checked again only after a client disconnects, because during a
                        // connection the thread is blocked in Read.
                        if (Console.KeyAvailable == true)
                        {
                            if (Console.ReadKey().Key == ConsoleKey.X)
                            {
                                _runWifi = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Unable to initialize WiFi");
                    _runWifi = false;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WiFi exception:\r\n" + ex.ToString());
                _runWifi = false;
            }
            finally
            {
                if (client != null)
                    client.Close();
                if (server != null)
                {
                    // Stopping the listener releases port 13000, so a later WiFi test can listen
                    // on it again.
                    server.Stop();
                }
            }
        }

        /// <summary>
        /// Logs the incoming text and answers with cCommon.apiRESULTS.OK whatever the content.
        /// </summary>
        private static string ProcessData(string pIncoming)
        {
            string result = cCommon.apiRESULTS.OK;
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff")
                + "Processing incoming: " + pIncoming);
            return result;
        }

        /// <summary>
        /// Finds a USB partition through TestUSB, mounts it at USB_MOUNT_PATH and passes the five
        /// named firmware parts to cHardwareAPI.CheckIDPFirmware. An empty error string is the
        /// go-ahead for UpgradeIDPFirmware. The mount point is unmounted afterwards.
        /// </summary>
        private static void UpgradeModemFirmware()
        {
            string errors = string.Empty;
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Checking Modem Firmware Upgrade");

            // Returns the device path that mounted, or an empty string when no candidate from sda1
            // to sdd5 mounted; in that case nothing else happens here.
            string usbDevicePath = TestUSB();
            // Keys name the five expected firmware parts and values start empty. The same
            // dictionary goes to CheckIDPFirmware, is then printed as key=>value, and is handed to
            // UpgradeIDPFirmware.
            Dictionary<string, string> filePaths = new Dictionary<string, string>()
            {
                { "DSPApplRel", string.Empty },
                { "DSPBoot", string.Empty },
                { "RomDBRel", string.Empty },
                { "uCAppl", string.Empty },
                { "uCBoot", string.Empty }
            };

            if (usbDevicePath != string.Empty)
            {
                // Mounts the reported device as vfat at the shared mount point with the same flags
                // TestUSB used.
                int mountResult = mount(usbDevicePath, USB_MOUNT_PATH, "vfat", 
                    new System.UIntPtr(MS_NOATIME), System.IntPtr.Zero);

                if (mountResult == 0 || Stdlib.GetLastError() == Errno.EBUSY)   // TestUSB has just mounted it
                {
                    // There are three outcomes: the no-upgrade-needed marker string, any other
                    // non-empty text as an error, or empty as the go-ahead. The marker is compared
                    // first so it is not reported as a failure.
                    errors = cHardwareAPI.CheckIDPFirmware(filePaths);
                    if (errors == cCommon.MODEM_UPGRADE_UNNECESSARY_RESULT)
                    {
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " IDP Modem Firmware already up to date.");
                    }
                    else if (errors != string.Empty)
                    {
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " IDP Modem Firmware Upgrade failure: " + errors);
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> kvp in filePaths)
                        {
                            Console.WriteLine(kvp.Key + "=>" + kvp.Value);
                        }
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " All required Skywave IDP firmware files found");
                        // The upgrade call's returned text is printed as is, and the completion
                        // line follows whatever that text says.
                        Console.WriteLine(cHardwareAPI.UpgradeIDPFirmware(filePaths));
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Skywave IDP firmware update complete");
                    }
                    // Runs after each of the three outcomes, but only when the mount step was
                    // accepted. If mount failed with any other errno, nothing is unmounted here.
                    umount(USB_MOUNT_PATH);
                }
            }
        }

        /// <summary>
        /// Copies the program modules and the live config file into FACTORY_DEFAULT_PATH under the
        /// working directory, overwriting earlier copies. The path constants are joined by plain
        /// concatenation, so each must carry its own separators.
        /// </summary>
        private static void CreateDefaults()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Creating Falcon Factory Default files...");
            // The target directory is created first so that every File.Copy below has somewhere to
            // write.
            if (!new DirectoryInfo(Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH).Exists)
                Directory.CreateDirectory(Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH);
            File.Copy(Environment.CurrentDirectory + cCommon.COMMON_LIB_FILE_NAME, Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH + cCommon.COMMON_LIB_FILE_NAME, true);
            File.Copy(Environment.CurrentDirectory + cCommon.HARDWARE_LIB_FILE_NAME, Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH + cCommon.HARDWARE_LIB_FILE_NAME, true);
            File.Copy(Environment.CurrentDirectory + cCommon.LOGIC_LIB_FILE_NAME, Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH + cCommon.LOGIC_LIB_FILE_NAME, true);
            File.Copy(Environment.CurrentDirectory + cCommon.FALCON_CONTROL_FILE_NAME, Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH + cCommon.FALCON_CONTROL_FILE_NAME, true);
            File.Copy(Environment.CurrentDirectory + cCommon.FALCON_SETUP_FILE_NAME, Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH + cCommon.FALCON_SETUP_FILE_NAME, true);
            File.Copy(Environment.CurrentDirectory + cCommon.FALCON_FACTORY_TEST_FILE_NAME, Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH + cCommon.FALCON_FACTORY_TEST_FILE_NAME, true);
            // The source here is the config under CONFIG_PATH, not the working directory. The copy
            // is saved under FALCON_CONFIG_DEFAULT_FILE_NAME instead of its own name.
            File.Copy(cCommon.CONFIG_PATH + cCommon.FALCON_CONFIG_FILE_NAME, Environment.CurrentDirectory + cCommon.FACTORY_DEFAULT_PATH + cCommon.FALCON_CONFIG_DEFAULT_FILE_NAME, true);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Completed Falcon Factory Default file creation...");
        }

        /// <summary>
        /// Shows the current value and its decoded options, then asks until a valid value is typed.
        /// Only a Y confirmation updates _config, saves it and copies the value into
        /// cHardwareAPI.HardwareVersion. The in-memory and hardware values change even when
        /// SaveFalconConfig returns false.
        /// </summary>
        private static void SetHardwareVersion()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nCurrent Hardware Value for this unit: " + _config.HardwareVersion.ToString());          
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nHardware Options Set: ");
            Console.WriteLine(cCommon.DecodeHardwareVersion(_config.HardwareVersion));
            string input = string.Empty;
            int newValue = 0;
            bool validInput = false;
            while (validInput == false)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nPlease enter the new hardware value for this unit:");
                input = Console.ReadLine();
                newValue = 0;
                // The entry must be 1 to 3 characters, parse as an int and lie in 0..255. For
                // example, abcd fails the first test, 300 passes it but fails the range test, and
                // 42 is accepted.
                if ((input.Length == 0) || (input.Length > 3) || (int.TryParse(input, out newValue) == false))
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " This is an invalid hardware value - it must be in the format nnn");
                }
                else if ((newValue < 0) || (newValue > 255))
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " This is an invalid hardware value - it must be in the range 1 to 255");
                }
                else
                    validInput = true;
            }
            // Shows the options the new value would set before the confirmation, so the operator
            // can compare them with the list printed above.
            Console.WriteLine(cCommon.DecodeHardwareVersion(newValue));

            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Do you want to set the hardware value to " + newValue.ToString() + " ? (Y/N)");
            // Any key other than Y cancels and leaves _config and the hardware version unchanged.
            if (Console.ReadKey().Key == ConsoleKey.Y)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nHardware version set to: " + newValue.ToString());
                _config.HardwareVersion = newValue;
                SaveFalconConfig();
                cHardwareAPI.HardwareVersion = newValue;
            }
        }

        /// <summary>
        /// Reads one serial entry without retrying; invalid input just returns to the menu. On Y
        /// the padded serial is stored in _config and saved, and the Bluetooth name is set to
        /// BLUETOOTH_NAME_PREFIX followed by that serial.
        /// </summary>
        private static void SetSerial()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nCurrent Serial Number for this unit: " + _config.SerialNumber);
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nPlease enter the serial number for this unit:");
            string input = Console.ReadLine();
            int newValue = 0;
            // The entry must be 1 to 5 characters and parse as an int; 123456 fails on length and
            // ab fails on parsing.
            if ((input.Length == 0) || (input.Length > 5) || (int.TryParse(input, out newValue) == false))
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " This is an invalid serial number - it must be in the format nnnnn");
            }
            else
            {
                // Pads to five digits, so 7 and 00007 both become 00007 and 42 becomes 00042.
                input = newValue.ToString("00000");
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Do you want to set the serial number to " + input + " ? (Y/N)");
                if (Console.ReadKey().Key == ConsoleKey.Y)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " \r\nSerial number set to: " + input);
                    _config.SerialNumber = input;
                    SaveFalconConfig();
                    cHardwareAPI.BluetoothSetSerial(new StringBuilder(cCommon.BLUETOOTH_NAME_PREFIX + input));
                }
            }
        }

        /// <summary>
        /// Returns the whole file as text, disposing the reader before returning.
        /// </summary>
        public static string ReadFile(string pFilepath)
        {
            using (StreamReader sr = new StreamReader(pFilepath))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Passes the current _config to cCommon.ConfigLoad, keeps what it returns and marks it
        /// Loaded.
        /// </summary>
        private static void LoadFalconConfig()
        {
            _config = cCommon.ConfigLoad(_config);
            _config.Loaded = true;
        }

        /// <summary>
        /// Saves _config tagged FactoryTest. Any exception is logged and turned into false, so
        /// callers such as Main only see success or failure.
        /// </summary>
        private static bool SaveFalconConfig()
        {
            try
            {
                return cCommon.ConfigSave(_config, "FactoryTest");
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " EXCEPTION: Failure in SaveFalconConfig - " + ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Opens the power manager and keeps its handle in _fdPower for Main's shutdown. It then
        /// prints external and internal readings once a second. X ends the loop after the current
        /// reading.
        /// </summary>
        public static void TestVoltages()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Starting voltage calibration routine...");
            
            _fdPower = cHardwareAPI.init_power_manager();
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Taking voltage readings - press X to stop at any time...");
            int retVal = 0;
            double volts = 0;
            // 600 passes with a one-second sleep each run for roughly ten minutes if not stopped.
            for (int i = 0 ; i < 600; i++)
            {
                retVal = cHardwareAPI.get_external_voltage(_fdPower);
                // The raw value is divided by 1000 and rounded to one decimal; a raw 12340 gives
                // 12.34, printed as 12.3 next to the raw 12340.
                volts = Math.Round((retVal / 1000.0), 1);
                string consoleString = "Input Power: " + volts.ToString() + "Vdc. ADC reading: " + retVal.ToString();
                retVal = cHardwareAPI.get_internal_voltage(_fdPower);
                volts = Math.Round((retVal / 1000.0), 1);
                consoleString = consoleString + "   Battery: " + volts.ToString() + "Vdc. ADC reading: " + retVal.ToString();
                Console.WriteLine(consoleString);
                Thread.Sleep(1000);
                if (Console.KeyAvailable == true)
                {
                    // Setting i to 600 lets the loop's i++ take it past the limit, so the loop
                    // ends after this pass.
                    if (Console.ReadKey().Key == ConsoleKey.X)
                        i = 600;
                }
            }
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Voltage test: COMPLETE");
         }

        /// <summary>
        /// Calls init_led_control with a null argument and logs when it returns non-zero.
        /// </summary>
        public static unsafe void InitLEDs()
        {
            if (cHardwareAPI.init_led_control(null) != 0)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Error initializing LEDs...");
            }
        }

        /// <summary>
        /// Tries /dev/sda1 through /dev/sdd5 in order, letters a to d with partitions 1 to 5, each
        /// as vfat at USB_MOUNT_PATH. It returns the first path that mounts or fails with EBUSY,
        /// treating both as a pass. If none of the 20 candidates succeeds, it returns an empty
        /// string.
        /// </summary>
        public static string TestUSB()
        {
            string letter = "a";
            while (letter != "e")
            {
                // Only partition numbers 1 to 5 are tried; a whole-disk name with no number is
                // not.
                for(int i = 1; i < 6; i++)
                {
                    Console.Write("checking for USB device at /dev/sd" + letter + i.ToString());
                    try
                    {
                        int retVal = mount("/dev/sd" + letter + i.ToString(), USB_MOUNT_PATH, "vfat", new System.UIntPtr(MS_NOATIME), System.IntPtr.Zero);
                        if (retVal == 0)
                        {
                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " USB tested successfully at /dev/sd" + letter + i.ToString() + " (" + retVal.ToString() + ")");
                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " USB test: PASSED");
                            return "/dev/sd" + letter + i.ToString();
                        }
                        else  
                        {
                            // Reads the errno from the failed mount; SetLastError on the import
                            // makes it available here.
                            Errno err = Stdlib.GetLastError();
                            if (err == Errno.EBUSY)
                            {
                                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " USB tested successfully at /dev/sd" + letter + i.ToString() + " (" + retVal.ToString() + ")");
                                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " USB test: PASSED");
                                return "/dev/sd" + letter + i.ToString();
                            }
                            else
                            {
                                Console.WriteLine (": result = " + err.ToString());
                                // After any other error the mount point is unmounted before the
                                // next candidate, and its result is ignored.
                                umount(USB_MOUNT_PATH);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " USB failed to mount at /dev/sd" + letter + i.ToString() + "\r\n" + ex.ToString());
                    }
                }
                // Advances the letter a to b to c to d to e. Reaching e ends the outer loop, so
                // sdd is the last letter tried.
                switch (letter)
                {
                case "a":
                    letter = "b";
                    break;
                case "b":
                    letter = "c";
                    break;
                case "c":
                    letter = "d";
                    break;
                case "d":
                    letter = "e";
                    break;
                }
            }
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " USB failed to mount any device.");
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " USB test: FAILED");
            return string.Empty;
        }

        /// <summary>
        /// Initialises Bluetooth with false, prints its details and disconnects it, so each run
        /// leaves Bluetooth disconnected.
        /// </summary>
        private static void TestBluetooth()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Initiating Bluetooth...");

            cHardwareAPI.BluetoothInit(false);
            Console.WriteLine(cHardwareAPI.BluetoothGetInfo());
            cHardwareAPI.BluetoothDisconnect();
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Bluetooth test: COMPLETE");
        }
        
        /// <summary>
        /// Sends one AT command through HandleModemCommand and turns the reply into a dictionary.
        /// Lines with a colon split into a key before the first colon and a value after it; other
        /// lines map to themselves. Duplicate keys get a numeric suffix from one counter shared by
        /// all duplicates: two OK lines give OK and OK0, and the next duplicate of any key gets 1.
        /// </summary>
        private static Dictionary<string, string> SendATCommand(string pATCommand, bool pConsoleOut = false)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            string atResult = string.Empty;
            atResult = HandleModemCommand (true, pATCommand);

			// A reply beginning with ERR, such as the ERR: text HandleModemCommand builds after a
			// failed exchange, is stored whole under the error key without line parsing.
			if (atResult.IndexOf("ERR") == 0)
            {
                results.Add(cCommon.MODEM_AT_RESPONSE_ERROR, atResult);
            }
            else
            {
                // CR is dropped and LF becomes the separator. For example, AT+GSN, then +GSN: 123,
                // then OK, each ending in CR LF, becomes AT+GSN|+GSN: 123|OK| and splits into four
                // items, the last one empty.
                string[] responses = atResult.Replace("\r", string.Empty).Replace("\n", "|").Split ('|');
                int i = 0;
                foreach (string response in responses)
                {
					// An error line triggers an ATS80? query on a fresh port exchange. The entry
					// stores the full original reply with that answer in parentheses.
					if (response == cCommon.MODEM_AT_RESPONSE_ERROR)
                    {
                        string error = HandleModemCommand (true, "ATS80?");
                        if (results.ContainsKey(cCommon.MODEM_AT_RESPONSE_ERROR))
                            results.Add(cCommon.MODEM_AT_RESPONSE_ERROR + (i++).ToString(), atResult + " (" + error + ")");
                        else
                            results.Add(cCommon.MODEM_AT_RESPONSE_ERROR, atResult + " (" + error + ")");
                    }
                    else if (response != string.Empty && response != null)
                    {
                        // Empty items from trailing or doubled line breaks were skipped by the
                        // condition above; lines without a colon become key and value at once.
                        if (response.Contains(":") == false)
                        {
                            if (results.ContainsKey(response))
                                results.Add(response + (i++).ToString(), response);
                            else
                                results.Add(response, response);
                        }
                        else
                        {
                            // A line such as +GSN: 123 gives the key +GSN and the value 123 with
                            // its leading space kept.
                            if (results.ContainsKey(response.Substring(0, response.IndexOf(":"))))
                                results.Add(response.Substring(0, response.IndexOf(":")) + (i++).ToString(), response.Substring(response.IndexOf(":") + 1));
                            else
                                results.Add(response.Substring(0, response.IndexOf(":")), response.Substring(response.IndexOf(":") + 1));
                        }
                    }
                }
            }
            // When pConsoleOut is set, each pair is printed; ShowInfo uses the default false.
            if (pConsoleOut == true && results.Count > 0)
            {
                foreach (KeyValuePair<string, string> kvp in results)
                {
                    Console.WriteLine(kvp.Key + " : " + kvp.Value);
                }
            }
            return results;
        }

        /// <summary>
        /// Opens a new port on /dev/ttySAC1 for each call at cCommon.BAUD_9600 with 8 data bits, no
        /// parity and one stop bit. It sends either the AT text or a whole file, then collects
        /// bytes until one reads as 0xFF or a read times out after 500 ms. The port is flushed and
        /// closed if it opened, and disposed in every case.
        /// </summary>
        private static string HandleModemCommand(bool pIsATCommand,string pData)
        {
            string result = string.Empty;
            SerialPort port = new SerialPort();
            port.PortName = "/dev/ttySAC1";
            port.BaudRate = cCommon.BAUD_9600;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            // The 500 ms timeouts bound each byte read and write. A successful exchange normally
            // ends by a read timeout, so each call waits at least that long after the last byte.
            port.WriteTimeout = 500;
            port.ReadTimeout = 500;
            port.DtrEnable = true;
            port.RtsEnable = true;
            port.ReadBufferSize = 4096;
            port.WriteBufferSize = 4096;
            port.Handshake = Handshake.None;
            port.Encoding = Encoding.ASCII;

            lock (port)
            {
                try
                {
                    if (port.IsOpen == false)
                        port.Open();
                    if (pIsATCommand == true)
                    {
                        // Modem AT commands are terminated with a carriage return only.
                        port.Write(pData + "\r");
                    }
                    else
                    {
                        // In non-AT mode pData is a file path and the entire file is written in
                        // one call. The length is cast to int, so the file must fit in an int byte
                        // count.
                        using (FileStream fs = File.OpenRead(pData))
                        {
                            BinaryReader binReader = new BinaryReader(fs);
                            port.Write(binReader.ReadBytes((int)fs.Length), 0, (int)fs.Length);
                        }
                    }
                    // The int from ReadByte is cast to byte, so a -1 end-of-stream return also
                    // becomes 0xFF and stops the loop.
                    byte b = (byte)port.ReadByte();
                    while (b != 0xff)
                    {
                        // Null bytes are skipped; every other byte is appended as one char.
                        if (b != 0 ) result += (char)b;
                        b = (byte)port.ReadByte();
                    }
                }
                catch (Exception ex)
                {
                    // A timeout or temporarily unavailable error is the normal end of a reply and
                    // keeps the collected text. Any other exception replaces it with ERR: (partial
                    // text) and the details, which SendATCommand recognises by the ERR prefix.
                    if (ex is TimeoutException || (ex is SystemException && ex.Message.Contains("temporarily unavailable")))
                    {
                    }
                    else
                        result = "ERR: (" + result + ") " + ex.ToString();
                }
                finally
                {
                    if (port != null)
                        if (port.IsOpen == true)
                        {
                            port.DiscardInBuffer();
                            port.DiscardOutBuffer();
                            port.Close();
                        }
                    port.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the result of init_button_event; TestButtons treats a negative value as failure.
        /// </summary>
        private static int InitButtons()
        {
            return cHardwareAPI.init_button_event();
        }


        /// <summary>
        /// Samples cHardwareAPI.falcon_button every 50 ms for up to 600 samples and prints the
        /// names of the set bits. The bits are 1 ALERT, 2 SATELLITE, 4 WIFI, 8 BLUETOOTH and 16
        /// POWER, so a value of 5 prints ALERT WIFI. exit_falcon_button runs whether or not init
        /// succeeded.
        /// </summary>
        public static void TestButtons()
        {
            int buttonPress = 0;
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Button testing - press X to stop at any time...");
            int fdSockets = InitButtons();
            if(fdSockets < 0)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Init Buttons Fail");
            }
            else
            {
                int i = 0;
                string pressed = string.Empty;
                while(i < 600)
                {
                    // The button state is read as a bit mask on each pass; several bits can be set
                    // at once.
                    buttonPress = cHardwareAPI.falcon_button;
                    if ((buttonPress & 1) == 1)
                        pressed += "ALERT ";
                    if ((buttonPress & 2) == 2)
                        pressed += "SATELLITE ";
                    if ((buttonPress & 4) == 4)
                        pressed += "WIFI ";
                    if ((buttonPress & 8) == 8)
                        pressed += "BLUETOOTH ";
                    if ((buttonPress & 16) == 16)
                        pressed += "POWER ";
                    // A dash marks a sample with no bit set, so every printed line shows
                    // something.
                    if (pressed == string.Empty)
                        pressed = "-";
                    
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Button pressed: " + pressed);
                    // 600 samples at 50 ms each run for roughly 30 seconds plus print time if not
                    // stopped.
                    Thread.Sleep(50);
                    
                    if (Console.KeyAvailable == true)
                    {
                        if (Console.ReadKey().Key == ConsoleKey.X)
                            i = 600;
                    }
                    // After X sets i to 600, this increment makes it 601, which ends the while
                    // loop.
                    i = i+1;
                    // Cleared each pass so names do not build up across samples.
                    pressed = string.Empty;
                }
            }
            
            cHardwareAPI.exit_falcon_button();
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Button test: COMPLETE");
        }

        /// <summary>
        /// Builds an sLEDControl for one colour with the second colour set to zero on all channels.
        /// Solid colours use LED_SEQUENCE_ZERO with both times set to cCommon.OFF. Flashing colours
        /// use LED_SEQUENCE_TWO with FirstMilliseconds 400 and SecondMilliseconds 100.
        /// </summary>
        private static cHardwareAPI.sLEDControl CreateLEDControl(eLEDColors pLEDColor)
        {
            cHardwareAPI.sLEDControl ledControl = new cHardwareAPI.sLEDControl();
            ledControl.Second_Red = 0;
            ledControl.Second_Green = 0;
            ledControl.Second_Blue = 0;

            // This starting value is overwritten, because every branch, the default included, sets
            // its own Refresh.
            ledControl.Refresh = cCommon.LED_SEQUENCE_TWO;

            switch (pLEDColor)
            {
                // Amber is built from full red plus half green, both here and in AmberSolid.
                case eLEDColors.AmberFlashing:
                    ledControl.First_Red = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Green = cCommon.ON_HALF_INTENSITY;
                    ledControl.First_Blue = cCommon.OFF;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_TWO;
                    ledControl.FirstMilliseconds = 400;
                    ledControl.SecondMilliseconds = 100;
                    break;
                case eLEDColors.AmberSolid:
                    ledControl.First_Red = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Green = cCommon.ON_HALF_INTENSITY;
                    ledControl.First_Blue = cCommon.OFF;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_ZERO;
                    ledControl.FirstMilliseconds = cCommon.OFF;
                    ledControl.SecondMilliseconds = cCommon.OFF;
                  break;
                case eLEDColors.BlueFlashing:
                    ledControl.First_Red = cCommon.OFF;
                    ledControl.First_Green = cCommon.OFF;
                    ledControl.First_Blue = cCommon.ON_FULL_INTENSITY;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_TWO;
                    ledControl.FirstMilliseconds = 400;
                    ledControl.SecondMilliseconds = 100;
                    break;
                case eLEDColors.BlueSolid:
                    ledControl.First_Red = cCommon.OFF;
                    ledControl.First_Green = cCommon.OFF;
                    ledControl.First_Blue = cCommon.ON_FULL_INTENSITY;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_ZERO;
                    ledControl.FirstMilliseconds = cCommon.OFF;
                    ledControl.SecondMilliseconds = cCommon.OFF;
                    break;
                case eLEDColors.GreenFlashing:
                    ledControl.First_Red = cCommon.OFF;
                    ledControl.First_Green = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Blue = cCommon.OFF;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_TWO;
                    ledControl.FirstMilliseconds = 400;
                    ledControl.SecondMilliseconds = 100;
                    break;
                case eLEDColors.GreenSolid:
                    ledControl.First_Red = cCommon.OFF;
                    ledControl.First_Green = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Blue = cCommon.OFF;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_ZERO;
                    ledControl.FirstMilliseconds = cCommon.OFF;
                    ledControl.SecondMilliseconds = cCommon.OFF;
                     break;
                case eLEDColors.RedFlashing:
                    ledControl.First_Red = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Green = cCommon.OFF;
                    ledControl.First_Blue = cCommon.OFF;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_TWO;
                    ledControl.FirstMilliseconds = 400;
                    ledControl.SecondMilliseconds = 100;
                 break;
                case eLEDColors.RedSolid:
                    ledControl.First_Red = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Green = cCommon.OFF;
                    ledControl.First_Blue = cCommon.OFF;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_ZERO;
                    ledControl.FirstMilliseconds = cCommon.OFF;
                    ledControl.SecondMilliseconds = cCommon.OFF;
                  break;
                case eLEDColors.WhiteFlashing:
                    ledControl.First_Red = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Green = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Blue = cCommon.ON_FULL_INTENSITY;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_TWO;
                    ledControl.FirstMilliseconds = 400;
                    ledControl.SecondMilliseconds = 100;
                  break;
                case eLEDColors.WhiteSolid:
                    ledControl.First_Red = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Green = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Blue = cCommon.ON_FULL_INTENSITY;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_ZERO;
                    ledControl.FirstMilliseconds = cCommon.OFF;
                    ledControl.SecondMilliseconds = cCommon.OFF;
                  break;
                // Anything without its own case, Off included, gets white at full intensity with
                // LED_SEQUENCE_ONE and a 1000 ms second time.
                default:
                    ledControl.First_Red = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Green = cCommon.ON_FULL_INTENSITY;
                    ledControl.First_Blue = cCommon.ON_FULL_INTENSITY;
                    ledControl.Refresh = cCommon.LED_SEQUENCE_ONE;
                    ledControl.FirstMilliseconds = cCommon.OFF;
                    ledControl.SecondMilliseconds = 1000;
                 break;
            }
            return ledControl;
        }

        /// <summary>
        /// Opens /dev/ttySAC2 directly and sends five AT queries, printing each reply tagged 1 to
        /// 5. It then polls once a second, printing the number of waiting bytes and passing any to
        /// ReadBTIncoming, until X is pressed.
        /// </summary>
        private static void TestBluetoothDirect()
        {
            OpenDirectBluetoothPort();
            // The digits 1 to 5 in these lines only tag which query each reply belongs to.
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 1" + HandleBTATCommand(cCommon.BLUETOOTH_AT_COMMAND));

            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 2" + HandleBTATCommand(cCommon.BLE_AT_NAME_REQUEST));
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 3" + HandleBTATCommand(cCommon.BLE_AT_VERSION_REQUEST));
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 4" + HandleBTATCommand(cCommon.BLE_AT_VERR_REQUEST));
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 5" + HandleBTATCommand (cCommon.BLE_AT_SERVER_ROLE));

            while(true)
            {
                if (Console.KeyAvailable == true)
                {
                    if (Console.ReadKey().Key == ConsoleKey.X)
                        break;
                }
                // BytesToRead is printed every second, even when it is zero.
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " BT listening..." + _bluetoothPort.BytesToRead.ToString());
                if (_bluetoothPort.BytesToRead > 0)
                    ReadBTIncoming();
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Sends the command on the shared _bluetoothPort, opening it first if needed. Non-zero
        /// bytes are appended to the prefix AT Command followed by the command, until 0xFF or the
        /// 500 ms read timeout. Unlike HandleModemCommand, the port stays open after the call for
        /// later reads.
        /// </summary>
        private static string HandleBTATCommand(string pATCommand)
        {
            string result = "AT Command " + pATCommand + ": ";
            // Creates and opens the port on first use.
            if (_bluetoothPort == null)
                OpenDirectBluetoothPort();

            lock (_bluetoothPort)
            {
                try
                {
                    if (_bluetoothPort.IsOpen == false)
                        _bluetoothPort.Open();
                    // Bluetooth AT commands end with CR and LF, unlike the modem's CR only.
                    _bluetoothPort.Write(pATCommand + cCommon.ASCII_CARRIAGE_RETURN + cCommon.ASCII_LINE_FEED);
                    byte b = (byte)_bluetoothPort.ReadByte();
                    while (b != 0xff)
                    {
                        if (b != 0 ) result += (char)b;
                        b = (byte)_bluetoothPort.ReadByte();
                    }
                }
                catch (Exception ex)
                {
                    // A timeout or temporarily unavailable error keeps the partial text; any other
                    // exception replaces it with an ERR text that includes the partial reply.
                    if (ex is TimeoutException || (ex is SystemException && ex.Message.Contains("temporarily unavailable")))
                    {
                    }
                    else
                        result = "ERR: (" + result + ") " + ex.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a port on /dev/ttySAC2 with the same 8N1 settings and 500 ms timeouts as the
        /// modem port, opens it and stores it in _bluetoothPort. Open throws if the device cannot
        /// be opened.
        /// </summary>
        public static void OpenDirectBluetoothPort()
        {
            _bluetoothPort = new SerialPort("/dev/ttySAC2");
            _bluetoothPort.BaudRate = cCommon.BAUD_9600;
            _bluetoothPort.Parity = Parity.None;
            _bluetoothPort.StopBits = StopBits.One;
            _bluetoothPort.DataBits = 8;
            _bluetoothPort.WriteTimeout = 500;
            _bluetoothPort.ReadTimeout = 500;
            _bluetoothPort.DtrEnable = true;
            _bluetoothPort.RtsEnable = true; 
            _bluetoothPort.ReadBufferSize = 32768; // this is the max supported by UART
            _bluetoothPort.WriteBufferSize = 32768; // this is the max supported by UART
            _bluetoothPort.Handshake = Handshake.None;
            
            _bluetoothPort.Open();
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Bluetooth port OPENED...");
        }

        /// <summary>
        /// Reads whatever text is buffered and, when it contains rsvp, writes a reply; other text
        /// is only logged.
        /// </summary>
        private static void ReadBTIncoming()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " DataReceived triggered from Bluetooth...");
            string incomingString = _bluetoothPort.ReadExisting();
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Received data from Bluetooth..." + incomingString);
            // A plain case-sensitive substring test on this one read.
            if (incomingString.Contains("rsvp") == true)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 1 status request received");
                // WriteLine appends the port's NewLine, which is a line feed unless it has been
                // changed.
                _bluetoothPort.WriteLine("response!");
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 3 response sent");
            }
            else
            {
                Console.WriteLine("No status found...");
            }
        }

        #endregion
    }
}
