// Import core namespace
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.IO;

namespace rendara
{
	/// <summary>
	/// Boot-time setup sequence for the unit, built from static methods. Main does the following in
	/// order: parses debug arguments, reads the buttons, mounts a USB stick, applies a factory
	/// restore, runs scripts from the stick, detects the modem over serial, optionally flashes
	/// modem firmware, and stages application upgrades through the bin and backup directories. It
	/// finishes with an exit code, a reboot or a power-off. The methods share the static flags
	/// below, and relative paths hang off the working directory Main pins at start.
	/// </summary>
	public class FalconSetup
	{
		/// <summary>
		/// Bitmask of enabled debug levels, built from the command line in Main and tested in
		/// WriteDebug. A message reaches the console only when all of its level bits are set here.
		/// </summary>
		static int _debug = 0;
		
		/// <summary>
		/// When true at the check in Main, setup does no work at all: it shows orange on every
		/// position for five seconds, unmounts and powers the unit off.
		/// </summary>
		static bool _fail = false;
		/// <summary>
		/// Set by a PASSTHRU script line. It makes Main exit with the PASSTHRU code instead of
		/// NORMAL.
		/// </summary>
		static bool _passthruMode = false;
		/// <summary>
		/// True from the moment a USB device node is seen until DisconnectUSB runs. WriteDebug
		/// needs this and _writeToLogFile together before it appends to the USB log.
		/// </summary>
		static bool _usbMounted = false;
		/// <summary>
		/// Set only after a first-partition mount succeeds and the log file has been restarted. A
		/// whole-disk mount therefore logs to the console only.
		/// </summary>
		static bool _writeToLogFile = false;
		/// <summary>
		/// When true, RunCommandScript ignores a script command that is exactly "reboot".
		/// </summary>
		static bool _autoRestartChecked = false;
		/// <summary>
		/// Set once a "reboot" script command has run. ProcessScripts then stops reading lines, and
		/// Main goes straight to its reboot branch without calling UpgradeFoundAndProcessed.
		/// </summary>
		static bool _restarting = false;
		
		/// <summary>
		/// Filled by DetectModem. Only SKYWAVE_IDP enables the modem firmware check and the
		/// application upgrade handling in UpgradeFoundAndProcessed; any other value makes that
		/// method return false at once.
		/// </summary>
		static cCommon.eModemTypes _modemType = cCommon.eModemTypes.NONE;
		/// <summary>
		/// Setup log on the mounted stick. When the first partition is mounted, the previous copy
		/// is kept as setup.bak and this file is restarted.
		/// </summary>
		static string _logfilePath = "/mount/usb/setup.log";
		
		static void Main(string[] args)
		{
			try
			{
				// The bin, backup, logs and uploads handling, the marker files and the assembly
				// loads are all built from the working directory, so it is pinned before anything
				// else runs.
				if(Environment.CurrentDirectory != "/home/falcon"){
					Environment.CurrentDirectory = "/home/falcon";
				}
				
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " KERNEL VERSION: " + rendara.cCommon.KernelVersion);
				// Log Startup
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Started Falcon_Setup main process (version " + cCommon.FirmwareVersion + ") with " + args.Length.ToString() + " arguments...");
				// Any argument at all also adds 1 to the mask, whether or not it names a known
				// level.
				if(args.Length > 0)
				{
					_debug++;		// Always enable level 1 debug messages if a command line parameter is present
					for (int xLoop = 0; xLoop <= args.GetUpperBound(0); xLoop ++)
					{
						Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Received command line argument " + args[xLoop].ToString());
						// Matching ignores case. Each bit is added only when it is not already
						// set, because adding a set bit again with += would carry into a
						// neighbouring bit. For example, "GPS gps" sets the GPS bit once.
						switch(args[xLoop].ToUpper())
						{
							// ALL turns on every named group handled below. Bits already set by
							// earlier arguments are left as they are, so "GPS ALL" gives the same
							// mask as "ALL".
							case "ALL":
								if((_debug & (int)cCommon.eDebugLevels.GPS) == 0){
									_debug += (int)cCommon.eDebugLevels.GPS;
								}
								if((_debug & (int)cCommon.eDebugLevels.MODEM) == 0){
									_debug += (int)cCommon.eDebugLevels.MODEM;
								}
								if((_debug & (int)cCommon.eDebugLevels.VOLT) == 0){
									_debug += (int)cCommon.eDebugLevels.VOLT;
								}
								if((_debug & (int)cCommon.eDebugLevels.BT) == 0){
									_debug += (int)cCommon.eDebugLevels.BT;
								}
								if((_debug & (int)cCommon.eDebugLevels.WIFI) == 0){
									_debug += (int)cCommon.eDebugLevels.WIFI;
								}
								if((_debug & (int)cCommon.eDebugLevels.FILE) == 0){
									_debug += (int)cCommon.eDebugLevels.FILE;
								}
								if((_debug & (int)cCommon.eDebugLevels.CFG) == 0){
									_debug += (int)cCommon.eDebugLevels.CFG;
								}
								if((_debug & (int)cCommon.eDebugLevels.LED) == 0){
									_debug += (int)cCommon.eDebugLevels.LED;
								}
								if((_debug & (int)cCommon.eDebugLevels.BTN) == 0){
									_debug += (int)cCommon.eDebugLevels.BTN;
								}
								if((_debug & (int)cCommon.eDebugLevels.OPS) == 0){
									_debug += (int)cCommon.eDebugLevels.OPS;
								}
								if((_debug & (int)cCommon.eDebugLevels.TIMER) == 0){
									_debug += (int)cCommon.eDebugLevels.TIMER;
								}
								break;	
							case "GPS":
								if((_debug & (int)cCommon.eDebugLevels.GPS) == 0){
									_debug += (int)cCommon.eDebugLevels.GPS;
								}
								break;
							case "MODEM":
								if((_debug & (int)cCommon.eDebugLevels.MODEM) == 0){
									_debug += (int)cCommon.eDebugLevels.MODEM;
								}
								break;
							case "VOLT":
								if((_debug & (int)cCommon.eDebugLevels.VOLT) == 0){
									_debug += (int)cCommon.eDebugLevels.VOLT;
								}
								break;
							case "BT":
								if((_debug & (int)cCommon.eDebugLevels.BT) == 0){
									_debug += (int)cCommon.eDebugLevels.BT;
								}
								break;
							case "WIFI":
								if((_debug & (int)cCommon.eDebugLevels.WIFI) == 0){
									_debug += (int)cCommon.eDebugLevels.WIFI;
								}
								break;
							case "FILE":
								if((_debug & (int)cCommon.eDebugLevels.FILE) == 0){
									_debug += (int)cCommon.eDebugLevels.FILE;
								}
								break;
							case "CFG":
								if((_debug & (int)cCommon.eDebugLevels.CFG) == 0){
									_debug += (int)cCommon.eDebugLevels.CFG;
								}
								break;
							case "LED":
								if((_debug & (int)cCommon.eDebugLevels.LED) == 0){
									_debug += (int)cCommon.eDebugLevels.LED;
								}
								break;
							case "BTN":
								if((_debug & (int)cCommon.eDebugLevels.BTN) == 0){
									_debug += (int)cCommon.eDebugLevels.BTN;
								}
								break;
							case "OPS":
								if((_debug & (int)cCommon.eDebugLevels.OPS) == 0){
									_debug += (int)cCommon.eDebugLevels.OPS;
								}
								break;
							case "TIMER":
								if((_debug & (int)cCommon.eDebugLevels.TIMER) == 0){
									_debug += (int)cCommon.eDebugLevels.TIMER;
								}
								break;
							// Unknown words are reported and skipped, and parsing carries on with
							// the next argument.
							default:
								Console.WriteLine("INVALID setup command line argument.");
								break;
						}
					}
				}
				// Log Startup
				WriteDebug("Started setup process...", cCommon.eDebugLevels.ALL);

				// Prints the setup program's own assembly version, loaded from the pinned working
				// directory.
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Application version " + Assembly.LoadFile(Environment.CurrentDirectory + "/falcon_setup.exe").GetName().Version.ToString());

        // Handed to the shared library only after every argument is parsed, so all later library
        // calls see the final mask.
        rendara.cCommon.DebugLevels = _debug;

				// This first reading is replaced below, once the buttons have been initialised and
				// given time to settle.
				int xButtonState = rendara.cHardwareAPI.ButtonStates;
				
				if(_fail)
				{
					// Turn LEDs orange if a catastrophic failure occurred
					rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_ORANGE, cCommon.eLEDColors.COLOR_ORANGE, cCommon.eLEDColors.COLOR_ORANGE, cCommon.eLEDColors.COLOR_ORANGE, cCommon.eLEDColors.COLOR_ORANGE);
					System.Threading.Thread.Sleep(5000);       // Keep system at startup state
					rendara.cHardwareAPI.StopLEDs();
					// Clean up
					DisconnectUSB();
					
                    System.Diagnostics.Process.Start("poweroff");
				}else
				{
					// Turn the status LED white to indicate setup is running
					rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);

					WriteDebug("Checking button states...", cCommon.eDebugLevels.ALL);
					// The buttons are set up and then left for two seconds before the reading that
					// decides debug mode, version display and factory reset.
					rendara.cHardwareAPI.InitButtons(31);
					System.Threading.Thread.Sleep(2000);
					xButtonState = rendara.cHardwareAPI.ButtonStates;

          WriteDebug("Got button state " + xButtonState.ToString(), cCommon.eDebugLevels.ALL);
					// Any debug.opt left from an earlier boot is removed first. Debug options
					// therefore last only for a boot on which Alert and Power were held again.
					if(System.IO.File.Exists(Environment.CurrentDirectory + "/debug.opt")){
						System.IO.File.Delete(Environment.CurrentDirectory + "/debug.opt");
					}
					WriteDebug("Clearing debug options...", cCommon.eDebugLevels.ALL);
					
					// Each button is tested by masking its own bit, so other held buttons don't
					// matter. Alert plus Power writes debug.opt and shows blue for three seconds.
					// Power alone blinks the falcon_control version. The else keeps these two
					// outcomes apart.
					if((xButtonState & (int)cCommon.eButtonStates.AlertPressed) == (int)cCommon.eButtonStates.AlertPressed && (xButtonState & (int)cCommon.eButtonStates.PowerPressed) == (int)cCommon.eButtonStates.PowerPressed)
					{
						WriteDebug("Setting debug mode options...", cCommon.eDebugLevels.ALL);
						System.IO.File.WriteAllText(Environment.CurrentDirectory + "/debug.opt", "ALL STREAM\r\n");
						rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_BLUE, cCommon.eLEDColors.COLOR_BLUE, cCommon.eLEDColors.COLOR_BLUE, cCommon.eLEDColors.COLOR_BLUE, cCommon.eLEDColors.COLOR_BLUE);
						System.Threading.Thread.Sleep(3000);
						rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);
					}else if((xButtonState & (int)cCommon.eButtonStates.PowerPressed) == (int)cCommon.eButtonStates.PowerPressed)
					{
						WriteDebug("Displaying version number...", cCommon.eDebugLevels.ALL);
						DisplayVersionNumber();
					}
					
					// This test is independent of the ones above. Satellite plus Bluetooth only
					// drops the factoryrestore.txt marker. The reset itself happens in
					// CheckFactoryRestore a few steps later, after the stick is mounted, so the
					// reset is also written to the USB log.
					if((xButtonState & (int)cCommon.eButtonStates.SatelliteSignalPressed) == (int)cCommon.eButtonStates.SatelliteSignalPressed && (xButtonState & (int)cCommon.eButtonStates.BluetoothPressed) == (int)cCommon.eButtonStates.BluetoothPressed)
					{
						WriteDebug("Triggering factory reset from buttons...", cCommon.eDebugLevels.BTN);
						File.CreateText(Environment.CurrentDirectory + "/factoryrestore.txt").Close();
					}
								
					// check for the pre-loaded USB device
					CheckForUSB();
				
					// check for a factory restore file
					CheckFactoryRestore();
					
					// check for pre-upgrade scripts
					bool xChangesMade = CheckPreUpgradeScripts();
					
					// detect modem type
					_modemType = DetectModem();
					// The steps above run in a set order: the stick is mounted and its upgrade
					// files copied to uploads before the factory restore, the pre-upgrade scripts
					// and the modem steps, which read from the stick or from uploads. This flag
					// stays false unless an IDP firmware upgrade actually ran, and it then
					// suppresses the red flash below.
					bool xIDPUpgrade = false;
					// The firmware check runs only for the modem type DetectModem identified.
					// UNKNOWN and NONE skip it.
					if(_modemType == cCommon.eModemTypes.SKYWAVE_IDP)
					{
						// check for modem firmware upgrade
						xIDPUpgrade = CheckSkywaveIDPFirmwareUpgrade();
					}
					
					// check if a customer upgrade has occurred
					if((!_restarting) && (!UpgradeFoundAndProcessed()))
					{
						// check for custom scripts
						xChangesMade |= CheckPostUpgradeScripts();
						
						// check running files against upgrade file versions
						CheckRunningVersion();
					
						// Reached only when no reboot script ran and no newer application assembly
						// was staged. Because of short-circuiting, UpgradeFoundAndProcessed is not
						// called at all once _restarting is set.
						WriteDebug("Completed setup process...", cCommon.eDebugLevels.ALL);
				
						// Red on every position means at least one script line was processed. It
						// is skipped after an IDP firmware upgrade.
						if(xChangesMade && !xIDPUpgrade)
						{
							// Flash red on the statuses to indicate success
							rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_RED);
							System.Threading.Thread.Sleep(500);
						}
	
						// Clean up
						try
						{
							// A failure to stop the LEDs is ignored, so the stick is still
							// unmounted and the exit code still returned.
							rendara.cHardwareAPI.StopLEDs();
						}catch
						{
						}
						WriteDebug("Stopped LEDs...", cCommon.eDebugLevels.LED);
						// From here WriteDebug reaches the console only, because DisconnectUSB
						// turns file logging off.
						DisconnectUSB();
						WriteDebug("Disconnected USB...", cCommon.eDebugLevels.FILE);
						// Return with special code if we should attempt alarm process
						WriteDebug("Returning code " + (!_passthruMode ? cCommon.eExitCodes.NORMAL : cCommon.eExitCodes.PASSTHRU).ToString(), cCommon.eDebugLevels.ALL);
						// The calling process receives PASSTHRU when any processed script
						// contained PASSTHRU, otherwise NORMAL.
						Environment.Exit((int)(!_passthruMode ? cCommon.eExitCodes.NORMAL : cCommon.eExitCodes.PASSTHRU));
					}else
					{
						// Update was found and performed - red with purple status
						rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_RED, cCommon.eLEDColors.COLOR_PURPLE);
						// Reached after a reboot script command or when newer assemblies were
						// staged into bin. On the following boot the uploads directory is empty,
						// so the normal branch runs and CheckRunningVersion copies the staged
						// assemblies into the working directory.
						System.Threading.Thread.Sleep(2000);
						
						// Clean up
						rendara.cHardwareAPI.StopLEDs();
						DisconnectUSB();

						// Update progress - firmware installation complete		Don't return, just reboot...
						WriteDebug("Returning code " + cCommon.eExitCodes.RESTART.ToString(), cCommon.eDebugLevels.ALL);
						// Unlike the other branch, there is no Environment.Exit here. Main simply
						// returns after starting the reboot.
						System.Diagnostics.Process.Start("reboot");
					}
				}
			}catch(Exception ex)
			{
				// Any exception from the steps above ends here. The stick is unmounted first, so
				// the two messages after it go to the console only, and the process exits with
				// ERROR.
				DisconnectUSB();
				rendara.cHardwareAPI.StopLEDs();
				WriteDebug("Error in FalconSetup startup: " + ex.ToString(), cCommon.eDebugLevels.ALL);
				WriteDebug("Returning code " + cCommon.eExitCodes.ERROR.ToString(), cCommon.eDebugLevels.ALL);
				Environment.Exit((int)cCommon.eExitCodes.ERROR);
			}
		}
		
		/// <summary>
		/// Shows the falcon_control assembly version on the first three LED positions as counts of
		/// purple blinks: major, minor and build.
		/// </summary>
		private static void DisplayVersionNumber()
		{
			// Read version from falcon_control
			Version xVersion = Assembly.LoadFile(Environment.CurrentDirectory + "/falcon_control.exe").GetName().Version;											
			int xVersionMajor = xVersion.Major;
			int xVersionMinor = xVersion.Minor;
			int xVersionBuild = xVersion.Build;
			// Each one-second cycle lights every part that still has a count left, then decrements
			// it. For example, 2.5.1 gives five cycles: positions one to three, then one and two,
			// then only two three times. The revision number is not shown, and an unset build of
			// -1 counts as zero.
			while(xVersionMajor > 0 || xVersionMinor > 0 || xVersionBuild > 0)
			{
				rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, (xVersionMajor > 0 ? cCommon.eLEDColors.COLOR_PURPLE : cCommon.eLEDColors.COLOR_NONE), (xVersionMinor > 0 ? cCommon.eLEDColors.COLOR_PURPLE : cCommon.eLEDColors.COLOR_NONE), (xVersionBuild > 0 ? cCommon.eLEDColors.COLOR_PURPLE : cCommon.eLEDColors.COLOR_NONE), cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE);
				if(xVersionMajor > 0){
					xVersionMajor--;
				}
				if(xVersionMinor > 0){
					xVersionMinor--;
				}
				if(xVersionBuild > 0){
					xVersionBuild--;
				}
				System.Threading.Thread.Sleep(500);
				rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE);
				System.Threading.Thread.Sleep(500);
			}
		}
		
		/// <summary>
		/// Handler for the RESET FACTORY script command. It uses the same reset as the
		/// button-triggered restore.
		/// </summary>
		private static void RunFactoryResetScript()
		{
			ResetToFactory();
		}
		
		/// <summary>
		/// Copies the contents of cCommon.FACTORY_DEFAULTS_PATH over the application. FALCON_
		/// assemblies go into bin and the working directory, and FALCON.DEF replaces the active
		/// falcon.cfg. Nothing happens when the defaults directory is missing.
		/// </summary>
		private static void ResetToFactory()
		{
			DirectoryInfo xDir = new DirectoryInfo(cCommon.FACTORY_DEFAULTS_PATH);
			if(xDir.Exists)
			{
				WriteDebug("Resetting the Falcon to factory settings.", cCommon.eDebugLevels.ALL);
				FileInfo[] xFiles = xDir.GetFiles();
				WriteDebug("found " + xFiles.GetUpperBound(0).ToString() + " factory version files...", cCommon.eDebugLevels.ALL);
				// bin and the config directory are created up front so that the copies below can't
				// fail on a missing target directory.
				if(!new DirectoryInfo(Environment.CurrentDirectory + "/bin").Exists){
					Directory.CreateDirectory(Environment.CurrentDirectory + "/bin");
				}
				if(!new DirectoryInfo(cCommon.CONFIG_PATH).Exists){
					Directory.CreateDirectory(cCommon.CONFIG_PATH);
				}
				
				if(xFiles.Length > 0)
				{
					// Display status to indicate update in progress (flashing cyan)
					rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_CYAN, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);
				}
				foreach(FileInfo xFile in xFiles)
				{
					// The prefix test ignores case, but the ".exe"/".dll" test below does not.
					// Files that pass the prefix test but fail the extension test are skipped, as
					// are all other names except FALCON.DEF.
					if(xFile.Name.ToUpper().IndexOf("FALCON_") == 0)
					{
						if(xFile.Name.Contains(".exe") || xFile.Name.Contains(".dll"))
						{
							WriteDebug("copying " + xFile.FullName, cCommon.eDebugLevels.ALL);
							// The same file also goes to bin, so bin holds the factory set.
							// CheckRunningVersion later finds nothing newer there than what is
							// running.
							File.Copy(xFile.FullName, Environment.CurrentDirectory + "/bin/" + xFile.Name, true);
							File.Delete(Environment.CurrentDirectory + "/" + xFile.Name);	// a new file: Mono maps a loaded assembly, overwriting it in place crashes the process
							File.Copy(xFile.FullName, Environment.CurrentDirectory + "/" + xFile.Name, true);
						}
					}else if(xFile.Name.ToUpper() == "FALCON.DEF")
					{
						WriteDebug("copying factory default configuration file.", cCommon.eDebugLevels.ALL);
						// The factory definition file overwrites the live configuration, wiping
						// any snippet or CONFIG changes.
						File.Copy(xFile.FullName, cCommon.CONFIG_PATH + "/falcon.cfg", true);
					}
				}
			}
		}

		/// <summary>
		/// Mounts the stick, starts the USB log when it is a first partition, and copies every file
		/// in /mount/usb/upgrade into /home/falcon/uploads, where UpgradeFoundAndProcessed looks
		/// for them.
		/// </summary>
		private static void CheckForUSB()
		{
			// Look for USB storage device on first partition
			WriteDebug("Waiting for USB to mount...", cCommon.eDebugLevels.ALL);
			// Gives the kernel two seconds to create the device node before it is tested.
			System.Threading.Thread.Sleep(2000);
			// A first partition is preferred over the whole disk. Only this branch rotates and
			// starts the USB log.
			if(File.Exists("/dev/sda1"))
			{
				WriteDebug("USB found", cCommon.eDebugLevels.ALL);
				// Set before the mount is tried, so DisconnectUSB still attempts an unmount even
				// when the mount below throws.
				_usbMounted = true;
				// Mount USB Storage device
				try
				{
					if(!new DirectoryInfo("/home/falcon/uploads").Exists){
						Directory.CreateDirectory("/home/falcon/uploads");
					}
					
					cCommon.mount ("/dev/sda1", "/mount/usb", "vfat", (UIntPtr)cCommon.MS_NOATIME, IntPtr.Zero);
					// The old backup is removed first because File.Copy without overwrite throws
					// when the target exists.
					if(File.Exists("/mount/usb/setup.bak")){
						File.Delete("/mount/usb/setup.bak");
					}
					if(File.Exists(_logfilePath)){
						// The previous boot's log becomes setup.bak before the log below is
						// restarted.
						File.Copy(_logfilePath, "/mount/usb/setup.bak");
            System.Threading.Thread.Sleep(100);
          }
          // From here every WriteDebug message, whatever its level, is also appended to setup.log.
          // The shared hardware library is pointed at the same file.
          _writeToLogFile = true;
					rendara.cHardwareAPI.LogFilePath = _logfilePath;
					// Overwrites the previous log; its contents were saved as setup.bak just
					// above.
					File.WriteAllText(_logfilePath, "START OF LOG FILE");
					WriteDebug("USB mounted successfully.", cCommon.eDebugLevels.ALL);
					
					// Check for upgrade directory/files
					if(Directory.Exists("/mount/usb/upgrade")){
						// Only top-level files are taken. Names already in uploads are
						// overwritten, and files from an earlier copy that are not on the stick
						// stay there.
						FileInfo[] xFiles = new DirectoryInfo("/mount/usb/upgrade").GetFiles();
						foreach(FileInfo xFile in xFiles)
						{
							File.Copy(xFile.FullName, "/home/falcon/uploads/" + xFile.Name, true);
							WriteDebug("Upgrade file " + xFile.FullName + " copied to /home/falcon/uploads/" + xFile.Name, cCommon.eDebugLevels.ALL);
						}
					}
				}catch(Exception ex)
				{
					Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: falcon_setup CheckForUSB exception: " + ex.ToString());
					// Rethrown so that Main's handler unmounts and exits with ERROR.
					throw ex;
				}
			}else if(File.Exists("/dev/sda"))
			{
				WriteDebug("USB found", cCommon.eDebugLevels.ALL);
				_usbMounted = true;
				// Mount USB Storage device
				try
				{
					if(!new DirectoryInfo("/home/falcon/uploads").Exists){
						Directory.CreateDirectory("/home/falcon/uploads");
					}

					cCommon.mount ("/dev/sda", "/mount/usb", "vfat", (UIntPtr)cCommon.MS_NOATIME, IntPtr.Zero);
					WriteDebug("USB mounted successfully.", cCommon.eDebugLevels.ALL);
					
					// Check for upgrade directory/files
					if(Directory.Exists("/mount/usb/upgrade")){
						FileInfo[] xFiles = new DirectoryInfo("/mount/usb/upgrade").GetFiles();
						foreach(FileInfo xFile in xFiles)
						{
							File.Copy(xFile.FullName, "/home/falcon/uploads/" + xFile.Name, true);
							WriteDebug("Upgrade file " + xFile.FullName + " copied to /home/falcon/uploads/" + xFile.Name, cCommon.eDebugLevels.ALL);
						}
					}
				}catch(Exception ex)
				{
					Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: falcon_setup CheckForUSB exception: " + ex.ToString());
					throw ex;
				}
			}else
			{
				WriteDebug("No USB found", cCommon.eDebugLevels.ALL);
			}
		}
		
		/// <summary>
		/// Undoes CheckForUSB. It is called on every exit path of Main, including the error handler
		/// and the power-off branch.
		/// </summary>
		private static void DisconnectUSB()
		{
			// Unmount USB Storage device
			if(_usbMounted)
			{
				try
				{
					// An unmount failure is only printed. The flag is still cleared below, so a
					// second call does not retry.
					cCommon.umount ("/mount/usb");
					WriteDebug("USB unmounted successfully.", cCommon.eDebugLevels.ALL);
				}catch(Exception ex)
				{
					Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: falcon_setup CheckForUSB exception: " + ex.ToString());
				}
				_usbMounted = false;
			}else
			{
				WriteDebug("No USB found", cCommon.eDebugLevels.ALL);
			}
			
			// File logging is turned off in every case, for this class and for the hardware
			// library.
			_writeToLogFile = false;
			rendara.cHardwareAPI.LogFilePath = string.Empty;
		}

		/// <summary>
		/// Promotes staged FALCON_ assemblies from bin into the working directory, taking only
		/// those whose assembly version is strictly newer than the copy now there.
		/// </summary>
		private static void CheckRunningVersion()
		{
			// check for any upgrade files
			try{
				WriteDebug("Checking running version...", cCommon.eDebugLevels.ALL);
				if(!new DirectoryInfo(Environment.CurrentDirectory + "/bin").Exists){
					Directory.CreateDirectory(Environment.CurrentDirectory + "/bin");
				}
				
				FileInfo[] xFiles = new DirectoryInfo(Environment.CurrentDirectory + "/bin").GetFiles();
				WriteDebug("found " + xFiles.GetUpperBound(0).ToString() + " running version files...", cCommon.eDebugLevels.ALL);
					
				// The light-blue second position is shown only when bin has files. The final
				// white-status call runs either way.
				if(xFiles.Length > 0)
				{
					// Display status to indicate update in progress (flashing light blue)
					rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_LIGHTBLUE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);
				}
				foreach(FileInfo xFile in xFiles)
				{
					if(xFile.Name.ToUpper().IndexOf("FALCON_") == 0)
					{
						if(xFile.Name.Contains(".exe") || xFile.Name.Contains(".dll"))
						{
							// Version file must have a newer version
							Version xOldVersion = File.Exists(Environment.CurrentDirectory + "/" + xFile.Name) ? AssemblyName.GetAssemblyName(Environment.CurrentDirectory + "/" + xFile.Name).Version : new Version(0, 0);	// a new file: none running yet
							Version xVersion = AssemblyName.GetAssemblyName(xFile.FullName).Version;
							WriteDebug("Checking file " + xFile.Name + " version: " + xOldVersion.ToString() + " vs " + xVersion.ToString(), cCommon.eDebugLevels.ALL);
							if(xVersion > xOldVersion)
							{
								WriteDebug("copying " + xFile.FullName + " to " + Environment.CurrentDirectory + "/" + xFile.Name, cCommon.eDebugLevels.ALL);
								File.Delete(Environment.CurrentDirectory + "/" + xFile.Name);	// a new file: Mono maps a loaded assembly, overwriting it in place crashes the process
								File.Copy(xFile.FullName, Environment.CurrentDirectory + "/" + xFile.Name, true);
							}
						}
					}
				}
				// Back to the plain white status once every bin file has been compared.
				rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Error in CheckRunningVersion: " + ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Acts on factoryrestore.txt, created by the Satellite+Bluetooth buttons or left in the
		/// working directory. The marker is deleted only after ResetToFactory returns, so a reset
		/// that throws leaves it in place for the next boot.
		/// </summary>
		private static void CheckFactoryRestore()
		{
			try{
				WriteDebug("Checking for factory restore...", cCommon.eDebugLevels.ALL);
				if(File.Exists(Environment.CurrentDirectory + "/factoryrestore.txt"))
				{
					// restore the defaults
					ResetToFactory();
					File.Delete(Environment.CurrentDirectory + "/factoryrestore.txt");
					rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);
				}
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Error in CheckFactoryRestore: " + ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Sends AT+GMM and classifies the modem from the +GMM reply. For example, the response
		/// "AT+GMM", "+GMM: IsatData Pro", "OK" parses to three keys: the echo is skipped, and +GMM
		/// yields SKYWAVE_IDP.
		/// </summary>
		private static cCommon.eModemTypes DetectModem()
		{
			string xCommand = "AT+GMM";
			Dictionary<string, string> xResults = SendATCommand(xCommand);
			// An empty dictionary means the serial read produced no usable lines, for example a
			// timeout with no bytes received. This gives UNKNOWN.
			if(xResults.Count > 0)
			{
				foreach(KeyValuePair<string, string> xResult in xResults)
				{
					// The modem's echo of the command has no colon, so it is stored under the
					// command text itself and skipped here.
					if(xResult.Key != xCommand)
					{
						switch(xResult.Key)
						{
							case "+GMM":
								WriteDebug("Modem Type: " + xResult.Value, cCommon.eDebugLevels.MODEM);
								// A +GMM value holding either "IsatData Pro" or the command text
								// counts as IDP. The first +GMM entry decides the result, and any
								// later ones are never examined.
								if(xResult.Value.Contains("IsatData Pro") || xResult.Value.Contains("AT+GMM"))
								{
									WriteDebug("Skywave IDP Modem confirmed.", cCommon.eDebugLevels.MODEM);
									return cCommon.eModemTypes.SKYWAVE_IDP;
								}
								if(xResult.Value.Contains("OGi"))
								{
									WriteDebug("OGi Modem confirmed.", cCommon.eDebugLevels.MODEM);
									return cCommon.eModemTypes.OGI;
								}
								// A +GMM reply that matches neither known model gives UNKNOWN.
								return cCommon.eModemTypes.UNKNOWN;
							case "OK":
								break;
							default:
								WriteDebug("ERR: Received unknown key result " + xResult.Key + " with value " + xResult.Value + " in cLogicLayer.InitModem", cCommon.eDebugLevels.NONE);
								break;
						}
					}
				}
			}else
			{
				WriteDebug("Unable to determine modem type...", cCommon.eDebugLevels.MODEM);
				return cCommon.eModemTypes.UNKNOWN;
			}
			// Reached when entries came back but none was +GMM, for example only OK or only an
			// ERROR entry.
			return cCommon.eModemTypes.NONE;
		}
		
		/// <summary>
		/// Looks for modem firmware on the stick and, when cHardwareAPI.CheckIDPFirmware reports
		/// nothing wrong, runs the upgrade. It returns true only when UpgradeIDPFirmware was
		/// called.
		/// </summary>
		private static bool CheckSkywaveIDPFirmwareUpgrade()
		{
			bool xUpgrade = false;
			try{
				WriteDebug("Start of Skywave IDP firmware check...", cCommon.eDebugLevels.ALL);
				
				// Two directory names are accepted, with skywave tried first. When neither exists,
				// the method returns false without touching the modem.
				string xSkywaveFiles = "/mount/usb/skywave";
				if(!Directory.Exists(xSkywaveFiles)){
					xSkywaveFiles = "/mount/usb/skywave_firmware";
				}
				if(!Directory.Exists(xSkywaveFiles))
				{
					WriteDebug("no skywave firmware directory found: /mount/usb/skywave", cCommon.eDebugLevels.ALL);
				}else
				{
					// The five firmware component names start with empty values. The same
					// dictionary instance is passed to CheckIDPFirmware and then to
					// UpgradeIDPFirmware, and its contents are printed in between.
					Dictionary<string, string> xIDPVersions = new Dictionary<string, string>()
					{
						{ "DSPApplRel", string.Empty},
						{ "DSPBoot", string.Empty},
						{ "RomDBRel", string.Empty},
						{ "uCAppl", string.Empty},
						{ "uCBoot", string.Empty}
					};

					// Check modem firmware versions
					GetCurrentModemFirmwareVersion();
					string xResult = rendara.cHardwareAPI.CheckIDPFirmware(xIDPVersions);
					// Result mapping: "Unnecessary" means up to date; any other non-empty text is
					// a failure message and no upgrade is done. Only an empty string leads to the
					// upgrade.
					if(xResult == "Unnecessary")
					{
						Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " IDP Modem Firmware already up to date.");
					}else if(xResult != string.Empty)
					{
						Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " IDP Modem Firmware Upgrade failure: " + xResult);
					}else
					{
						// All required files found
						foreach(var xVersion in xIDPVersions)
						{
							Console.WriteLine(xVersion.Key + "=>" + xVersion.Value);
						}
						Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " All required Skywave IDP firmware files found");
						Console.WriteLine(rendara.cHardwareAPI.UpgradeIDPFirmware(xIDPVersions));
						Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Skywave IDP firmware update complete");
						
						// Indicate success
						xUpgrade = true;
					}
				}
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in CheckSkywaveIDPFirmwareUpgrade - " + ex.ToString());
				throw ex;
			}	
			return xUpgrade;
		}

		/// <summary>
		/// Queries model, serial number and revision in one command line, logs them under the MODEM
		/// debug level, and stores the firmware revision in cCommon.ModemFirmwareVersion.
		/// </summary>
		private static void GetCurrentModemFirmwareVersion()
		{
			string xCommand = "AT+GMM;+GSN;+GMR;S35=1;S50=0;S55=5;S31=250";
			Dictionary<string, string> xResults = SendATCommand(xCommand);
			if(xResults.Count > 0)
			{
				foreach(KeyValuePair<string, string> xResult in xResults)
				{
					if(xResult.Key != xCommand)
					{
						switch(xResult.Key)
						{
							case "+GSN":
								WriteDebug("Modem Serial: " + xResult.Value, cCommon.eDebugLevels.MODEM);
								break;
							case "+GMM":
								WriteDebug("Modem Type: " + xResult.Value, cCommon.eDebugLevels.MODEM);
								break;
							case "+GMR":
								// The +GMR value is expected to carry at least three
								// comma-separated fields: firmware, hardware and protocol
								// revision.
								string[] xRevisions = xResult.Value.Split(',');
								WriteDebug("Modem Firmware Revision: " + xRevisions[0], cCommon.eDebugLevels.MODEM);
								// TryParse writes straight into the shared field and leaves 0
								// there when the first field is not a number. Leading spaces after
								// the colon are accepted.
								double.TryParse(xRevisions[0], out cCommon.ModemFirmwareVersion);
								WriteDebug("Modem Hardware Revision: " + xRevisions[1], cCommon.eDebugLevels.MODEM);
								WriteDebug("Modem AT protocol Revision: " + xRevisions[2], cCommon.eDebugLevels.MODEM);
								break;
							case "OK":
								break;
							default:
								WriteDebug("ERR: Received unknown key result " + xResult.Key + " with value " + xResult.Value + " in cLogicLayer.InitModem", cCommon.eDebugLevels.NONE);
								break;
						}
					}
				}
			}else
			{
				WriteDebug("Modem Firmware Revision: UNKNOWN", cCommon.eDebugLevels.MODEM);
				WriteDebug("Modem Hardware Revision: UNKNOWN", cCommon.eDebugLevels.MODEM);
				WriteDebug("Modem AT protocol Revision: UNKNOWN", cCommon.eDebugLevels.MODEM);
			}
		}

		/// <summary>
		/// Opens the modem serial port for one command, collects everything it sends until the read
		/// times out, and parses the lines into a key/value dictionary.
		/// </summary>
		private static Dictionary<string, string> SendATCommand(string pATCommand)
		{
			Dictionary<string, string> xResults = new Dictionary<string, string>();
			string xResponse = string.Empty;
			// A fresh port object is built and opened for each call, 8 data bits, no parity, one
			// stop bit, with 500 ms read and write timeouts, then closed and disposed in the
			// finally block.
			SerialPort xPort = new SerialPort();
			xPort.PortName = "/dev/ttySAC1";
			xPort.BaudRate = cCommon.BAUD_9600;
			xPort.Parity = Parity.None;
			xPort.DataBits = 8;
			xPort.StopBits = StopBits.One;
			xPort.WriteTimeout = 500;
			xPort.ReadTimeout = 500;
			xPort.DtrEnable = true;
			xPort.RtsEnable = true;
			xPort.ReadBufferSize = 4096;
			xPort.WriteBufferSize = 4096;
			xPort.Handshake = Handshake.None;
			xPort.Encoding = System.Text.Encoding.ASCII;
			lock(xPort)
			{
				try
				{
					if(!xPort.IsOpen){
						xPort.Open();
					}
					// AT commands are terminated with a carriage return only.
					xPort.Write(pATCommand + "\r");
					// ReadByte returns -1 at end of stream, which the byte cast turns into 255 and
					// stops the loop. A received 0xFF byte also stops it, and zero bytes are
					// dropped. Usually the loop ends when no byte arrives within 500 ms.
					byte xByte = (byte)xPort.ReadByte();
					while(xByte != 255)
					{
						if(xByte != 0){
							xResponse += (char)xByte;
						}
						xByte = (byte)xPort.ReadByte();
					}
				}catch(Exception ex)
				{
					// read timeouts mark the end of the modem response
					if(!(ex is TimeoutException || (ex is SystemException && ex.Message.Contains("temporarily unavailable"))))
					{
						// Any other exception replaces the response with "ERR: (partial text)
						// exception". The parsing below then reports it as a single ERROR entry.
						xResponse = "ERR: (" + xResponse + ") " + ex.ToString();
					}
				}finally
				{
					// Buffers are discarded before closing, so leftover bytes can't reach the next
					// call.
					if(xPort != null && xPort.IsOpen)
					{
						xPort.DiscardInBuffer();
						xPort.DiscardOutBuffer();
						xPort.Close();
					}
					xPort.Dispose();
				}
			}
			
			// An error built in the handler above becomes one ERROR entry holding the whole text,
			// and line splitting is skipped.
			if(xResponse.IndexOf("ERR") == 0)
			{
				xResults.Add("ERROR", xResponse);
			}else
			{
				// split the response into key/value pairs (one per line)
				string[] xLines = xResponse.Replace("\r", string.Empty).Replace("\n", "|").Split('|');
				int xIndex = 0;
				foreach(string xLine in xLines)
				{
					// A bare ERROR line is stored with the whole raw response as its value.
					if(xLine == "ERROR")
					{
						xResults.Add("ERROR", xResponse);
					}else if(xLine != string.Empty)
					{
						// Lines without a colon are stored with the line as both key and value.
						// For example, OK becomes OK=>OK.
						if(!xLine.Contains(":"))
						{
							if(xResults.ContainsKey(xLine)){
								xResults.Add(xLine + (xIndex++).ToString(), xLine);
							}else{
								xResults.Add(xLine, xLine);
							}
						}else if(xResults.ContainsKey(xLine.Substring(0, xLine.IndexOf(":"))))
						{
							// Repeated keys get a suffix from one counter shared by all keys. A
							// second OK is stored as OK0, and the next repeat of any key gets
							// suffix 1.
							xResults.Add(xLine.Substring(0, xLine.IndexOf(":")) + (xIndex++).ToString(), xLine.Substring(xLine.IndexOf(":") + 1));
						}else
						{
							// The value is everything after the first colon, including any leading
							// space. For example, "+GSN: 123" gives " 123".
							xResults.Add(xLine.Substring(0, xLine.IndexOf(":")), xLine.Substring(xLine.IndexOf(":") + 1));
						}
					}
				}
			}
			return xResults;
		}

		/// <summary>
		/// Runs scripts from /mount/usb/preupgrade before modem detection and upgrade handling. It
		/// returns ProcessScripts' result, or false when the directory or both command files are
		/// missing.
		/// </summary>
		private static bool CheckPreUpgradeScripts()
		{
			// Default if nothing done.
			bool xConfigChanges = false;
			try{
				WriteDebug("Start of pre-upgrade routine check...", cCommon.eDebugLevels.ALL);
				// Check most popular additional overaloads (set at crash (temperature warnings), pre-upgrade - allow config changes via firmware as well...
				if(Directory.Exists("/mount/usb/preupgrade")){
					if(File.Exists("/mount/usb/preupgrade/falcon.cmd") || File.Exists("/mount/usb/preupgrade/falcon.complete")){
						WriteDebug("found pre-upgrade script command file...", cCommon.eDebugLevels.ALL);
						xConfigChanges = ProcessScripts("/mount/usb/preupgrade");
					}else
					{
						WriteDebug("no pre-upgrade script command file found: /mount/usb/preupgrade/falcon.cmd", cCommon.eDebugLevels.ALL);
					}
				}else
				{
					WriteDebug("no pre-upgrade script directory found: /mount/usb/preupgrade", cCommon.eDebugLevels.ALL);
				}
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in CheckPreUpgradeScripts - " + ex.ToString());
				throw ex;
			}
			return xConfigChanges;
		}
		
		/// <summary>
		/// Stages application files from /home/falcon/uploads into bin, backing up bin first. It
		/// returns true when at least one newer assembly was staged, and Main then reboots. With no
		/// uploads, it counts boots after an install and rolls back from backup once the count
		/// reaches 3.
		/// </summary>
		private static bool UpgradeFoundAndProcessed()
		{
			try{
				
				#region compare USB and running versions
				
				//Preliminary Update Logic Step 1: Compare USB and running version files.
				//    a. If USB file is the same as a running file, delete from the USB 
				//            stack.
				//    b. If USB file is newer than a running file, replace the running 
				//            version.
				
				if(_modemType != cCommon.eModemTypes.SKYWAVE_IDP)
				{
					// Only the IDP modem type takes part in upgrades. For any other type the
					// uploads stay where they are and Main takes the normal branch.
					return false;
				}
				
          // Check for system update
          WriteDebug("Checking for upgrade in /home/falcon/uploads", cCommon.eDebugLevels.ALL);
				// Get all files in the upgrade directory
				if(!new DirectoryInfo("/home/falcon/uploads").Exists){
					Directory.CreateDirectory("/home/falcon/uploads");
				}
				
          FileInfo[] xFiles = new DirectoryInfo("/home/falcon/uploads").GetFiles();
          if(xFiles.Length > 0)
          {
            WriteDebug("found upgrade files...", cCommon.eDebugLevels.ALL);
            // Found an upgrade or still attempting to verify upgrade...
            // Check if an update is in process (upgrading.txt)
            bool xUpgradeRequired = false;
            // A leftover marker means an earlier pass stopped part-way. bin is emptied and
            // restaged, and the backup from that earlier pass is kept rather than overwritten with
            // the partial bin.
            if(File.Exists(Environment.CurrentDirectory + "/upgrading.txt"))
            {
              WriteDebug("removing previous upgrade attempt...", cCommon.eDebugLevels.ALL);
              FileInfo[] xDeleteFiles = new DirectoryInfo(Environment.CurrentDirectory + "/bin").GetFiles();
              foreach(FileInfo xFile in xDeleteFiles)
              {
                File.Delete(xFile.FullName);
              }
            }else{
              // Create upgrading.txt file
              WriteDebug("writing marker file...", cCommon.eDebugLevels.ALL);
              // The marker is written before bin is touched, so a power loss at any point from
              // here is detected on the next boot.
              StreamWriter xUpgradingFile = new StreamWriter(Environment.CurrentDirectory + "/upgrading.txt", false);
              xUpgradingFile.WriteLine("UPGRADE FOUND - " + xFiles.Length.ToString() + " FILES");
              xUpgradingFile.Close();
              xUpgradingFile.Dispose();

              // Backup current version into /backup
              WriteDebug("copying current version to backup...", cCommon.eDebugLevels.ALL);
              // The backup holds bin's files as they were before this upgrade. The rollback below
              // copies them back.
              FileInfo[] xOldFiles = new DirectoryInfo(Environment.CurrentDirectory + "/bin").GetFiles();
              WriteDebug("found " + xOldFiles.GetUpperBound(0).ToString() + " old files...", cCommon.eDebugLevels.ALL);
              if(!new DirectoryInfo(Environment.CurrentDirectory + "/backup").Exists){
                Directory.CreateDirectory(Environment.CurrentDirectory + "/backup");
              }
              foreach(FileInfo xOldFile in xOldFiles)
              {
                WriteDebug("copying " + xOldFile.FullName + " to " + Environment.CurrentDirectory + "/backup/" + xOldFile.Name, cCommon.eDebugLevels.ALL);
                File.Copy(xOldFile.FullName, Environment.CurrentDirectory + "/backup/" + xOldFile.Name, true);
              }
            }
            // Compare and copy versions into running directory
            WriteDebug("copying new version into running directory...", cCommon.eDebugLevels.ALL);
            foreach(FileInfo xFile in xFiles)
            {
              // Check for EXE or DLL and determine if an upgrade required
              if(xFile.Name.ToUpper().Contains(".EXE") || xFile.Name.ToUpper().Contains(".DLL"))
              {
                // Version file must have a newer version
                Version xVersion = AssemblyName.GetAssemblyName(xFile.FullName).Version;
                // Compared against the running copy in the working directory, not against bin. A
                // missing running file counts as 0.0, so a brand-new assembly is always staged.
                Version xOldVersion = File.Exists(Environment.CurrentDirectory + "/" + xFile.Name) ? AssemblyName.GetAssemblyName(Environment.CurrentDirectory + "/" + xFile.Name).Version : new Version(0, 0);	// a new file: none running yet
                if(xVersion > xOldVersion)
                {
                  WriteDebug("copying " + xFile.FullName + " to " + Environment.CurrentDirectory + "/bin/" + xFile.Name, cCommon.eDebugLevels.ALL);
                  File.Copy(xFile.FullName, Environment.CurrentDirectory + "/bin/" + xFile.Name, true);
                  // Only a newer assembly makes the method return true. An older or equal one is
                  // left out of bin but is still deleted from uploads below.
                  xUpgradeRequired = true;
                }
              }else{
                // Non-assembly files are always staged, but they don't count as an upgrade on
                // their own.
                WriteDebug("copying " + xFile.FullName + " to " + Environment.CurrentDirectory + "/bin/" + xFile.Name, cCommon.eDebugLevels.ALL);
                File.Copy(xFile.FullName, Environment.CurrentDirectory + "/bin/" + xFile.Name, true);
              }
            }

            // Remove update files
            WriteDebug("removing upgrade files...", cCommon.eDebugLevels.ALL);
            foreach(FileInfo xFile in xFiles)
            {
              WriteDebug("removing " + xFile.FullName, cCommon.eDebugLevels.ALL);
              // Uploads are removed only after everything is staged. An interruption before this
              // point leaves them for the next boot, which finds the marker and restages.
              File.Delete(xFile.FullName);
            }

            // Remove upgrading.txt file	
            WriteDebug("removing marker file...", cCommon.eDebugLevels.ALL);
            File.Delete(Environment.CurrentDirectory + "/upgrading.txt");			
            
            // Create newversion.txt file for next step in updating (attempt #1)		
            WriteDebug("writing new version file...", cCommon.eDebugLevels.ALL);
            // The attempt counter starts at 1 and is advanced by each later boot that finds no
            // uploads.
            StreamWriter xVersionFile = new StreamWriter(Environment.CurrentDirectory + "/newversion.txt", false);
            xVersionFile.WriteLine("1");
            xVersionFile.Close();
            xVersionFile.Dispose();
            
            // When only non-assembly files or older assemblies were found, this returns false and
            // Main continues on its normal branch, even though newversion.txt was just written.
            return xUpgradeRequired;
          }else{
            WriteDebug("no upgrade files found...", cCommon.eDebugLevels.ALL);
            // No upgrade files, is this a screwed up/partial upgrade?
            if(File.Exists(Environment.CurrentDirectory + "/newversion.txt"))
            {
              WriteDebug("previous version attempt found...", cCommon.eDebugLevels.ALL);
              // Found a previous update attempt...
              // Check the attempt number
              StreamReader xVersionFile = new StreamReader(Environment.CurrentDirectory + "/newversion.txt");
              string xLine = xVersionFile.ReadLine();
              WriteDebug("found attempt number " + xLine, cCommon.eDebugLevels.ALL);
              xVersionFile.Close();
              xVersionFile.Dispose();
              int xAttempts = 1;
              // TryParse overwrites the initial 1 and gives 0 for text it can't parse. That 0 is
              // then raised to 1 below.
              int.TryParse(xLine, out xAttempts);
              WriteDebug("parsed attempt number " + xAttempts.ToString(), cCommon.eDebugLevels.ALL);
              // Trace: a file reading 1 becomes 2 and then 3 on the next two boots. The boot after
              // that finds 3 and rolls back. Values of 3 or more also roll back.
              if(xAttempts < 3)
              {
                xAttempts++;
                WriteDebug("incrementing attempt number to " + xAttempts.ToString(), cCommon.eDebugLevels.ALL);
                StreamWriter xVerFile = new StreamWriter(Environment.CurrentDirectory + "/newversion.txt", false);
                xVerFile.WriteLine(xAttempts.ToString());
                xVerFile.Close();
                xVerFile.Dispose();
              }else{
                // Copy the backup files and return to the old version
                WriteDebug("rolling back the previous version...", cCommon.eDebugLevels.ALL);
                if(!new DirectoryInfo(Environment.CurrentDirectory + "/backup").Exists){
                  Directory.CreateDirectory(Environment.CurrentDirectory + "/backup");
                }
                FileInfo[] xBackupFiles = new DirectoryInfo(Environment.CurrentDirectory + "/backup").GetFiles();
                foreach(FileInfo xFile in xBackupFiles)
                {
                  File.Copy(xFile.FullName, Environment.CurrentDirectory + "/bin/" + xFile.Name, true);
                  if(xFile.Name.ToUpper().IndexOf("FALCON_") == 0 && (xFile.Name.Contains(".exe") || xFile.Name.Contains(".dll")))
                  {
                    // and the running copy: CheckRunningVersion takes only newer files from bin
                    File.Delete(Environment.CurrentDirectory + "/" + xFile.Name);	// a new file: Mono maps a loaded assembly, overwriting it in place crashes the process
                    File.Copy(xFile.FullName, Environment.CurrentDirectory + "/" + xFile.Name, true);
                  }
                }
                //	Remove newversion.txt file
                WriteDebug("removing new version file...", cCommon.eDebugLevels.ALL);
                // Removing the counter makes the rollback happen once. Later boots with no uploads
                // and no counter do nothing here.
                File.Delete(Environment.CurrentDirectory + "/newversion.txt");
              }
            }
          }
				
				#endregion
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Error in CheckForUpgrade: " + ex.ToString());
				throw ex;
			}
			// Every path that doesn't stage an upgrade ends here with false, including both
			// counter and rollback paths.
			return false;
		}
		
		/// <summary>
		/// Like CheckPreUpgradeScripts but for /mount/usb/postupgrade. Main runs it only on the
		/// branch where no reboot is pending.
		/// </summary>
		private static bool CheckPostUpgradeScripts()
		{
			// Default if nothing done.
			bool xConfigChanges = false;
			try{
				WriteDebug("Start of post-upgrade routine check...", cCommon.eDebugLevels.ALL);
				// Check most popular additional overaloads (set at crash (temperature warnings), post-upgrade - allow config changes via firmware as well...
				if(Directory.Exists("/mount/usb/postupgrade")){
					if(File.Exists("/mount/usb/postupgrade/falcon.cmd") || File.Exists("/mount/usb/postupgrade/falcon.complete")){
						WriteDebug("found post-upgrade script command file...", cCommon.eDebugLevels.ALL);
						xConfigChanges = ProcessScripts("/mount/usb/postupgrade");
					}else
					{
						WriteDebug("no post-upgrade script command file found: /mount/usb/postupgrade/falcon.cmd", cCommon.eDebugLevels.ALL);
					}
				}else
				{
					WriteDebug("no post-upgrade script directory found: /mount/usb/postupgrade", cCommon.eDebugLevels.ALL);
				}
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in CheckPreUpgradeScripts - " + ex.ToString());
				throw ex;
			}
			return xConfigChanges;
		}
		
		/// <summary>
		/// Executes a script file and returns true when it held at least one line.
		/// </summary>
		private static bool ProcessScripts(string pScriptPath)
		{
			// Default if nothing done.
			bool xConfigChanges = false;
			
			// Scripts are comma or LF delimited strings to allow factory testing to push post upgrade scripts for analysis flight testing
			// Format:		~<command>~<parameter 1>~<parameter 2>~<etc>~....~<lf>~<command>~<parameter 1>~<parameter 2>~<etc>~....~<lf>~<command>~<parameter 1>~<parameter 2>~<etc>~...~
			
			// List of available commands:
			//		CONFIG~<filename>
			//		SKYWAVE SCRIPT~<filename>
			//		FACTORY TEST~<filename>
			//		DOWNLOAD LOG~<firstday yyyymmdd or blank>~<lastday yyyymmdd or blank>~<delete file after download 0/1 or blank for no deletion>
			//		DOWNLOAD DEBUG~<firstday yyyymmdd or blank>~<lastday yyyymmdd or blank>~<delete file after download 0/1 or blank for no deletion>
			//		RESET FACTORY
			//		COMMAND~<command to run>
			//		SNIPPET~<parameter>~<value>|<parameter>~<value>...	// pipe-seperated parameter/value pairs
			
			StreamReader xCommands = null;
			try{
        // Yellow on the second position while the script runs, then back to the white status once
        // it finishes.
        cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_YELLOW, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);

				// search for command file
				if(File.Exists(pScriptPath + "/falcon.cmd")){
					xCommands = new StreamReader(pScriptPath + "/falcon.cmd");
				}else{
					xCommands = new StreamReader(pScriptPath + "/falcon.complete");
				}
				string xCommand = string.Empty;
				// The code reads one command per line. Every handler except PASSTHRU and RESET
				// FACTORY consumes the next line as its parameter, so a stray line after those two
				// would be treated as a command.
				while(xCommands.Peek() > -1)
				{
					xCommand = xCommands.ReadLine();
          WriteDebug("Process scripts read command [" + xCommand + "]", cCommon.eDebugLevels.ALL);
					switch(xCommand.ToUpper())
					{
						case "PASSTHRU":
							// Special command to prevent Falcon Alarm from starting and potentially scrambling modem (make passthrough available)
							_passthruMode = true;
							break;
						case "CONFIG":
							RunConfigScript(pScriptPath, xCommands.ReadLine());
							break;
						case "SKYWAVE SCRIPT":
							RunSkywaveScript(xCommands.ReadLine());
							break;
						case "FACTORY TEST":
							RunFactoryTestScript(xCommands.ReadLine());
							break;
						case "DOWNLOAD LOG":
							RunDownloadScript(xCommands.ReadLine(), true);
							break;
						case "DOWNLOAD DEBUG":
							RunDownloadScript(xCommands.ReadLine(), false);
							break;
						case "RESET FACTORY":
							RunFactoryResetScript();
							break;
						case "COMMAND":
							RunCommandScript(xCommands.ReadLine());
							break;
						case "SNIPPET":
							RunSnippetScript(xCommands.ReadLine());
							break;
						default:
							WriteDebug("No script handler for this command.", cCommon.eDebugLevels.ALL);
							break;
					}
					// Set after every line read, including unknown or blank ones. Any non-empty
					// script therefore counts as a change and triggers the red flash in Main.
					xConfigChanges = true;
					// After a reboot command has run, the remaining lines are left unread.
					if(_restarting){
						break;
					}
				}

				rendara.cHardwareAPI.SetLEDs(cCommon.LED_LEVEL_BRIGHT, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_NONE, cCommon.eLEDColors.COLOR_WHITE);

				// The reader is closed so the file no longer holds the stick open at unmount time.
				xCommands.Close();
				xCommands.Dispose();
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in ProcessScripts - " + ex.ToString());
				if(xCommands != null){
					xCommands.Dispose();	// else the stick stays busy and cannot be unmounted
				}
				throw ex;
			}
			return xConfigChanges;
		}
		
		/// <summary>
		/// Copies the named file from the script directory into /home/falcon/config, overwriting a
		/// file of the same name. A missing file is skipped without any further message.
		/// </summary>
		private static void RunConfigScript(string vScriptPath, string pScriptFile)
		{
			// run editor to update a configuration file (even new ones)
			
			WriteDebug("Found config script to upgrade: " + pScriptFile, cCommon.eDebugLevels.ALL);
			if(File.Exists(vScriptPath + "/" + pScriptFile))
			{
				File.Copy(vScriptPath + "/" + pScriptFile, "/home/falcon/config/" + pScriptFile, true);
				WriteDebug("Copied new script file...", cCommon.eDebugLevels.ALL);
			}
		}

    /// <summary>
    /// Edits falcon.cfg in place from a parameter of the form "name|value|name|value…". Errors are
    /// printed and not rethrown, so the script carries on with its next command.
    /// </summary>
    private static void RunSnippetScript(string pConfigSnippet)
    {
      // run editor to update a configuration file (even new ones)
      try
      {
        string[] xNameValuePairs = pConfigSnippet.Split('|');
        // An odd field count is rejected before the config is loaded. "A|1|B|2" gives two pairs,
        // while "A|1|B" and an empty parameter (one field) are refused.
        if(xNameValuePairs.Length % 2 != 0)
        {
          WriteDebug("Invalid number of snippets found in command: " + pConfigSnippet, cCommon.eDebugLevels.ALL);
        }else
        {
          WriteDebug("Found config snippet to upgrade: " + xNameValuePairs[0] + "=" + xNameValuePairs[1], cCommon.eDebugLevels.ALL);
          
          // load the config from the file
          string xConfigXML = cCommon.ConfigLoadXMLFromFile();
          System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
          // A null resolver stops the XML loader from fetching any external resource the config
          // might reference.
          xDoc.XmlResolver = null;
          try
          {
            xDoc.LoadXml(xConfigXML);
          }catch(Exception ex)
          {
            throw new Exception("Failure loading config XML", ex);
          }
            
          // itterate through finding and replacing all configuration pairs
          for(int i = 0; i < xNameValuePairs.Length; i+=2)
          {
            // Every element with that tag, at any depth, gets the new value. When there is none, a
            // new element is appended under the document's first child node.
            System.Xml.XmlNodeList xNodes = xDoc.GetElementsByTagName(xNameValuePairs[i]);
            if(xNodes.Count == 0)
            {
              // pair not found, add node to XML
              System.Xml.XmlElement xElement = xDoc.CreateElement(xNameValuePairs[i]);
              // InnerXml parses the value as markup, so it may contain nested elements, and text
              // with a bare "<" throws into the catch below.
              xElement.InnerXml = xNameValuePairs[i + 1];
              xDoc.FirstChild.AppendChild(xElement);
            }else
            {
              // pair found, replace value
              foreach(System.Xml.XmlNode xNode in xNodes)
              {
                xNode.InnerXml = xNameValuePairs[i + 1];
              }
            }  
          }
          
          // write the config file
          WriteDebug("New config XML: " + xDoc.InnerXml, cCommon.eDebugLevels.ALL);
          // The whole edited document is written back after all pairs are applied. A failure on
          // any pair means nothing is written.
          cCommon.WriteFile("SnippetScript", cCommon.CONFIG_PATH + "/falcon.cfg", xDoc.InnerXml);
          WriteDebug("Completed SnippetScript processing...", cCommon.eDebugLevels.ALL);
        }
      }catch(Exception ex)
      {
        System.Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Error in RunSnippetScript: " + ex.ToString());
      }
    }
    
		private static void RunSkywaveScript(string pScriptFile)
		{
			System.Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " RunSkywaveScript not implemented yet...");
		}

		private static void RunFactoryTestScript(string pScriptFile)
		{
			System.Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " RunFactoryTestScript not implemented yet...");
		}

		/// <summary>
		/// Copies log files (pLogs true) or debug files into /mount/usb/downloads, filtered by an
		/// inclusive yyyymmdd range and optionally deleted after copying. startupfail.log is always
		/// added.
		/// </summary>
		private static void RunDownloadScript(string pDateParameters, bool pLogs)
		{
			try
			{
        WriteDebug("Downloading " + (!pLogs ? "debug files" : "logfiles") + " with parameters: " + pDateParameters, cCommon.eDebugLevels.ALL);
				int xStart = 0;
				int xFinish = int.MaxValue;
				bool xDelete = false;
				if(pDateParameters != string.Empty)
				{
					// The parameter needs exactly three pipe-separated fields: start, end and
					// delete flag. "||1" keeps the full range and deletes the copied files. Any
					// other field count keeps the defaults of full range and no deletion.
					string[] xParameters = pDateParameters.Split('|');
					if(xParameters.Length == 3)
					{
						try{
							xStart = xParameters[0] != string.Empty ? Convert.ToInt32(xParameters[0]) : 0;
							xFinish = xParameters[1] != string.Empty ? Convert.ToInt32(xParameters[1]) : int.MaxValue;
							xDelete = xParameters[2] == "1" || xParameters[2].ToLower() == "true";	// 0/1, blank for no deletion
						}catch(Exception ex){
							// Fields parsed before the failing one keep their values. A bad end
							// field leaves a valid start in force.
							Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Encountered error in processing download parameters from [" + pDateParameters + "]\r\n" + ex.ToString());
						}
					}
				}
				WriteDebug("Downloading files between " + xStart.ToString() + " and " + xFinish.ToString(), cCommon.eDebugLevels.ALL);
				if(!new DirectoryInfo("/mount/usb/downloads").Exists){
					Directory.CreateDirectory("/mount/usb/downloads");
				}
        if(pLogs)
        {
				  // Move all fd_*.log files into usb/download directory
          foreach(string xFile in Directory.GetFiles(Environment.CurrentDirectory + "/logs/", "fd_*.log"))
          {
            string xFileName = xFile.Replace(Environment.CurrentDirectory + "/logs/", string.Empty);
            WriteDebug("Found local file for download: " + xFileName + " " + xFileName.Length.ToString(), cCommon.eDebugLevels.ALL);
            // For names longer than 15 characters, the eight characters after the first '.' are
            // read as the date and compared with the range. A non-numeric date part throws, which
            // ends this run and, through the rethrows, the whole setup with ERROR.
            if(xFileName.Length > 15)
            {
              // File name contains yyyymmdd in it
              if(Convert.ToInt32(xFileName.Substring(xFileName.IndexOf(".") + 1, 8)) >= xStart && Convert.ToInt32(xFileName.Substring(xFileName.IndexOf(".") + 1, 8)) <= xFinish)
              {
                // within range
                File.Copy(xFile, "/mount/usb/downloads/" + xFileName, true);
                if(xDelete){				
                  File.Delete(xFile);
                }
              }
            }else
            {
              // Copy all archived info files
              File.Copy(xFile, "/mount/usb/downloads/" + xFileName, true);
              if(xDelete){			
                File.Delete(xFile);
              }
              
            }
          }
					// Move all /mount/sdcard/logs/fd_*.log files into usb/download directory
          foreach(string xFile in Directory.GetFiles("/mount/sdcard/logs/", "fd_*.log"))
          {
            string xFileName = xFile.Replace("/mount/sdcard/logs/", string.Empty);
            WriteDebug("Found SD card file for download: " + xFileName + " " + xFileName.Length.ToString(), cCommon.eDebugLevels.ALL);
            if(xFileName.Length > 15)
            {
              // File name contains yyyymmdd in it
              if(Convert.ToInt32(xFileName.Substring(xFileName.IndexOf(".") + 1, 8)) >= xStart && Convert.ToInt32(xFileName.Substring(xFileName.IndexOf(".") + 1, 8)) <= xFinish)
              {
                // within range
                File.Copy(xFile, "/mount/usb/downloads/" + xFileName, true);
                if(xDelete){				
                  File.Delete(xFile);
                }
              }
            }else
            {
              // Copy all archived info files
              File.Copy(xFile, "/mount/usb/downloads/" + xFileName, true);
              if(xDelete){					
                File.Delete(xFile);
              }
            }
          }
        }else
        {
					// Move all log files that fit into /mount/usb/downloads directory
          foreach(string xFile in Directory.GetFiles("/mount/sdcard/debug/", "db_*.log"))
          {
            string xFileName = xFile.Replace("/mount/sdcard/debug/", string.Empty);
            WriteDebug("Found debug file for download: " + xFileName + " " + xFileName.Length.ToString(), cCommon.eDebugLevels.ALL);
            // A debug file's date is its name without "db_" and ".log". Names that don't parse as
            // a number are skipped rather than copied.
            string xDate = xFileName.Replace("db_", string.Empty).Replace(".log", string.Empty);
            int iDate = 0;
            if(int.TryParse(xDate, out iDate))
            {
              if(iDate >= xStart && iDate <= xFinish)
              {
                // within range
                File.Copy(xFile, "/mount/usb/downloads/" + xFileName, true);
                if(xDelete){
                  File.Delete(xFile);
                }
              }
            }
          }
        }
				// Copy the startupfail.log to the usb directory for easy download (specific command)
				if(File.Exists(Environment.CurrentDirectory + "/logs/startupfail.log"))
				{
          File.Copy(Environment.CurrentDirectory + "/logs/startupfail.log", "/mount/usb/downloads/startupfail.log", true);
				}
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in RunDownloadScript - " + ex.ToString());
				throw ex;
			}
		}
		
		/// <summary>
		/// Runs a program from a script line and waits up to 10 seconds for it. Failures are
		/// printed and not rethrown.
		/// </summary>
		private static void RunCommandScript(string pCommand)
		{
			try{
				WriteDebug("Running command line instruction: " + pCommand, cCommon.eDebugLevels.ALL);
				// Split the instruct into command file and command line (first space in instruction)
				string xCmd = pCommand;
				string xCmdLine = string.Empty;
				// Splits at the first space into program and arguments, e.g. "ls -l /tmp" runs ls
				// with "-l /tmp". A line starting with "[" is passed whole as the program name.
				if(pCommand.Contains(" ") && pCommand.IndexOf("[") != 0)
				{
					xCmd = pCommand.Substring(0, pCommand.IndexOf(" "));
          xCmdLine = pCommand.Substring(pCommand.IndexOf(" ") + 1);
				}
				if(_autoRestartChecked && pCommand == "reboot")
				{
					return;
				}
				Process xProcess = System.Diagnostics.Process.Start(xCmd, xCmdLine);
				// WaitForExit returns after 10 seconds even when the program is still running, and
				// the next script command then starts alongside it.
				xProcess.WaitForExit(10000);	// Otherwise, the file access gets crushed by factory testing which is dead wrong.  Processes are run one at a time!
				// Only an exact, lower-case "reboot" sets the flag. "reboot now" runs but does not
				// stop further script commands.
				if(pCommand == "reboot")
				{
					// prevent firmware from executing any other commands...
					_restarting = true;
				}
			}catch(Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in RunCommandScript - " + ex.ToString());
			}
		}
		
		/// <summary>
		/// Console output needs every bit of pLevel set in _debug, so a level value of 0 always
		/// prints. File output ignores the level and depends only on the two USB flags. Append
		/// failures are swallowed so logging can't abort setup.
		/// </summary>
		private static void WriteDebug(string pDebugInfo, cCommon.eDebugLevels pLevel)
		{
			if((_debug & (int)pLevel) == (int)pLevel){
				Console.WriteLine(pDebugInfo);
			}
			if(_writeToLogFile && _usbMounted)
      {
				// logging to USB Log System...
        try{
				  File.AppendAllText(_logfilePath, pDebugInfo + "\r\n");
        } catch{
        }
			}
		}

	}
}
