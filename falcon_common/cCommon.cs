/*
 * Holds the constants, enums and static helpers shared across the program, and keeps the device
 * settings (sConfig) on disk as XML. Loading goes ConfigLoad → ConfigLoadXMLFromFile →
 * ConfigLoadFromXML. ConfigLoadXMLFromFile reads falcon.cfg under CONFIG_PATH and repairs an empty
 * file from falcon.bak or from factory defaults; a parse failure in ConfigLoad falls back to the
 * backup. Saving goes ConfigSave → ConfigToXML → WriteFile, and ConfigSave copies the current
 * falcon.cfg to falcon.bak first. Public static fields carry the shared state: DebugLevels gates
 * console logging, ConfigRebuild selects how LoadConfigDefaults rebuilds, and CONFIG_PATH and its
 * siblings are fixed from the working directory when the class is first used. The remaining
 * helpers decode hardware-option bit masks, compare dotted version strings, read assembly versions
 * and convert between bytes and hex text.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;

namespace rendara
{
    public static class cCommon
    {

        /// <summary>
        /// Direct binding to the C library's mount(2), which returns 0 on success and -1 on
        /// failure; SetLastError lets a caller read errno afterwards through
        /// Marshal.GetLastWin32Error. Flags such as MS_NOATIME are passed in mountflags as a
        /// UIntPtr, and data may be IntPtr.Zero when the filesystem needs no option string.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        public unsafe static extern int mount(
  string source,
  string target,
  string filesystemtype,
  UIntPtr mountflags,
  IntPtr data);

        /// <summary>
        /// Binding to umount(2), taking only the mount point path; like mount it returns -1 on
        /// failure and leaves errno readable through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        public unsafe static extern int umount(string strMountPoint);

        #region STATIC CONSTANTS
        /// <summary>
        /// Dotted three-part versions; Compare only orders version strings that split into the same
        /// number of '.' segments.
        /// </summary>
        public const string MINIMUM_APP_VERSION = "1.0.9";
        /// <summary>
        /// FirmwareVersion falls back to this when the control executable's assembly version cannot
        /// be read. FACTORY_TEST_VERSION takes this value at compile time.
        /// </summary>
        public const string FIRMWARE_VERSION = "1.0.13";
        public const Int32 ENCODING_VERSION = 0;

        public const string SD_CARD_PATH = "/mount/sdcard";  // used as the base for config, messages, logs, etc...
        
        /// <summary>
        /// LED_LEVEL_BRIGHT is the default PreferredBrightness and also the value ConfigLoadFromXML
        /// uses for an empty &lt;preferredBrightness&gt;; ON_FULL_INTENSITY and ON_HALF_INTENSITY
        /// below are aliases of these two levels.
        /// </summary>
        public const int LED_LEVEL_BRIGHT = 100;
        public const int LED_LEVEL_NORMAL = 50;
        public const int LED_LEVEL_DIM = 1;        

        /// <summary>
        /// Base of the default LogPath (ROOT_PATH + "/logs") and of LOCAL_UPGRADE_PATH.
        /// </summary>
        public const string ROOT_PATH = "/home/falcon";
        /// <summary>
        /// USB_DEVICE_PATH is the first partition node of the disk; USB_DEVICE_BACKUP_PATH is the
        /// whole-disk node of the same device.
        /// </summary>
        public const string USB_DEVICE_PATH = "/dev/sda1";
        public const string USB_DEVICE_BACKUP_PATH = "/dev/sda";
        /// <summary>
        /// All six upgrade-related paths below are built on this mount point by compile-time
        /// concatenation, so UPGRADE_PATH is "/mount/usb/upgrade". Changing this one value moves
        /// all six of them.
        /// </summary>
        public const string USB_MOUNT_PATH = "/mount/usb";
        public const string UPGRADE_PATH = USB_MOUNT_PATH + "/upgrade";
        public const string PRE_UPGRADE_SCRIPTS = USB_MOUNT_PATH + "/preupgrade";
        public const string POST_UPGRADE_SCRIPTS = USB_MOUNT_PATH + "/postupgrade";
        public const string SKYWAVE_IDP_FIRMWARE = USB_MOUNT_PATH + "/skywave";
        public const string SKYWAVE_IDP_FIRMWARE_OLD = USB_MOUNT_PATH + "/skywave_firmware";
        /// <summary>
        /// Built on ROOT_PATH rather than the USB mount point: "/home/falcon/uploads".
        /// </summary>
        public const string LOCAL_UPGRADE_PATH = ROOT_PATH + "/uploads";
        public const string DOWNLOADS_PATH = USB_MOUNT_PATH + "/downloads";
        /// <summary>
        /// Mount flag bit 10, i.e. 1024. It is typed ulong, so it has to be wrapped in a UIntPtr
        /// before it is passed as mount's mountflags.
        /// </summary>
        public const ulong MS_NOATIME = 1u << 10;

        // file names as loaded at run time (appended to the working directory)
        public const string FACTORY_DEFAULT_PATH = "/factory";
        /// <summary>
        /// Each name carries its own leading '/', so callers join it to a directory by plain
        /// concatenation and add no separator of their own.
        /// </summary>
        public const string COMMON_LIB_FILE_NAME = "/falcon_common.dll";
        public const string HARDWARE_LIB_FILE_NAME = "/falcon_hardware.dll";
        public const string LOGIC_LIB_FILE_NAME = "/falcon_logic.dll";
        public const string FALCON_CONTROL_FILE_NAME = "/falcon_control.exe";
        public const string FALCON_SETUP_FILE_NAME = "/falcon_setup.exe";
        public const string FALCON_FACTORY_TEST_FILE_NAME = "/falcon_factory_test.exe";
        /// <summary>
        /// These match the names the config routines below spell out literally (CONFIG_PATH +
        /// "/falcon.cfg", FACTORY_DEFAULTS_PATH + "/falcon.def"). Those routines do not read these
        /// constants, so renaming a constant here does not move the files they use.
        /// </summary>
        public const string FALCON_CONFIG_FILE_NAME = "/falcon.cfg";
        public const string FALCON_CONFIG_DEFAULT_FILE_NAME = "/falcon.def";
        /// <summary>
        /// Bound to FIRMWARE_VERSION at compile time. A const is inlined into every assembly that
        /// references it, so other assemblies keep the value they were built with until they are
        /// rebuilt.
        /// </summary>
        public const string FACTORY_TEST_VERSION = FIRMWARE_VERSION;

        // modem AT response keys (the text before the ':' of a reply line)
        public const string MODEM_AT_RESPONSE_OKAY = "OK";
        public const string MODEM_AT_RESPONSE_ERROR = "ERROR";
        /// <summary>
        /// These keys keep the leading '+' of the command name, so a reply prefix must be matched
        /// with the '+' included.
        /// </summary>
        public const string MODEM_AT_RESPONSE_SERIAL = "+GSN";
        public const string MODEM_AT_RESPONSE_TYPE = "+GMM";
        public const string MODEM_AT_RESPONSE_VERSION = "+GMR";
        public const string MODEM_UPGRADE_UNNECESSARY_RESULT = "Unnecessary";

        // LED intensities and sequences (sLEDControl)
        public const int OFF = 0;
        /// <summary>
        /// Aliases of the LED levels, so ON_HALF_INTENSITY is 50 and ON_FULL_INTENSITY is 100.
        /// Changing LED_LEVEL_NORMAL or LED_LEVEL_BRIGHT changes these too, while OFF stays 0.
        /// </summary>
        public const int ON_HALF_INTENSITY = LED_LEVEL_NORMAL;
        public const int ON_FULL_INTENSITY = LED_LEVEL_BRIGHT;
        /// <summary>
        /// Plain sequence indices 0 to 2 with no bit meaning, unlike the flag enums further down.
        /// </summary>
        public const int LED_SEQUENCE_ZERO = 0;
        public const int LED_SEQUENCE_ONE = 1;
        public const int LED_SEQUENCE_TWO = 2;

        // Bluetooth module serial commands
        public const int BAUD_9600 = 9600;
        /// <summary>
        /// The command strings below hold no line terminator; these two constants supply CR and LF
        /// separately.
        /// </summary>
        public const string ASCII_CARRIAGE_RETURN = "\r";
        public const string ASCII_LINE_FEED = "\n";
        public const string BLUETOOTH_AT_COMMAND = "AT";
        /// <summary>
        /// The requests ending in '?' are queries; BLE_AT_SERVER_ROLE carries no '?' and is named
        /// as a role setting.
        /// </summary>
        public const string BLE_AT_NAME_REQUEST = "AT+NAME?";
        public const string BLE_AT_VERSION_REQUEST = "AT+VERS?";
        public const string BLE_AT_VERR_REQUEST = "AT+VERR?";
        public const string BLE_AT_SERVER_ROLE = "AT+ROLE0";
        public const string BLUETOOTH_NAME_PREFIX = "Falcon";

        /// <summary>
        /// Nested static class used only as a namespace for result strings. Its OK has the same
        /// text as MODEM_AT_RESPONSE_OKAY but is a separate constant.
        /// </summary>
        public static class apiRESULTS
        {
            public const string OK = "OK";
        }

        #region STATIC PATHS

        /// <summary>
        /// Static field initialisers run once, when cCommon is first used, so these three paths
        /// keep whatever the working directory was at that moment; a later change of
        /// Environment.CurrentDirectory does not move them. Unlike the consts they are writable
        /// fields, so assigning CONFIG_PATH redirects every config read, write and backup in this
        /// class.
        /// </summary>
        public static string CONFIG_PATH = System.Environment.CurrentDirectory + "/config";
        public static string EMM_PATH = System.Environment.CurrentDirectory + "/emm_logs";
        /// <summary>
        /// Same folder name as FACTORY_DEFAULT_PATH, but resolved against the working directory;
        /// LoadConfigDefaults looks for falcon.def here.
        /// </summary>
        public static string FACTORY_DEFAULTS_PATH = System.Environment.CurrentDirectory + "/factory";
        #endregion

        #region SHARED DLL VERSIONS
        /// <summary>
        /// Evaluated on every read: it loads falcon_logic.dll from the working directory as it is
        /// at that moment, not from the base fixed in CONFIG_PATH, and formats the assembly
        /// version. There is no catch, so a missing or unloadable file makes the getter throw.
        /// </summary>
        public static string LIBRARY_VERSION => System.Reflection.Assembly.LoadFile(System.Environment.CurrentDirectory + "/falcon_logic.dll").GetName().Version.ToString();
        #endregion
        #endregion

        #region CACHED VALUES
        /// <summary>
        /// An empty string marks "not fetched yet" for KernelVersion.
        /// </summary>
        static string _kernelVersion = string.Empty;   // cached for quick retrieval
        /// <summary>
        /// Runs uname once and keeps its text, so later reads skip the process launch.
        /// GetKernelVersion returns an error message instead of throwing, so a failure is cached as
        /// well and never retried. If uname prints nothing, the cache stays empty and the next read
        /// launches it again.
        /// </summary>
        public static string KernelVersion
        {
            get
            {
                if (_kernelVersion == string.Empty)
                {
                    // The first read pays for the process start; every later read returns the
                    // stored string.
                    _kernelVersion = GetKernelVersion();
                }
                return _kernelVersion;
            }
        }
        #endregion

        #region HARDWARE VERSIONS
        /// <summary>
        /// Bit flags combined with | into the int HardwareVersion of sConfig; each helper below
        /// tests one bit with (value &amp; bit) == bit. The enum has no [Flags] attribute, so
        /// ToString on a combined value such as 7 prints the number, not the names. Example: SDBoot
        /// | FlexButton | BluetoothLE = 1 + 2 + 4 = 7, the fallback mask used by
        /// ConvertHardwareVersion and ConfigLoadFromXML.
        /// </summary>
        public enum eHardwareOptions
        {
            SDBoot = 1,
            FlexButton = 2,
            BluetoothLE = 4,
            ModemReset = 8,
            /// <summary>
            /// Bit 16: when it is set, DecodeHardwareVersion reports "Single Power Control". None
            /// of the legacy codes in ConvertHardwareVersion sets it; only the "x" form there can.
            /// </summary>
            ModemPowerCtlRemoved = 16
        }
        #endregion

        #region FIRMWARE VERSIONS
        /// <summary>
        /// Shared writable value; it stays 0.0 until other code assigns it, since nothing in this
        /// class writes it.
        /// </summary>
        public static Double ModemFirmwareVersion = 0.0;
        #endregion

        #region DEBUG LEVELS
        /// <summary>
        /// Callers test a category with (DebugLevels &amp; (int)level) == (int)level. Example:
        /// DebugLevels = 64 | 128 = 192 enables File and Config, so WriteFile and the config
        /// routines print their console lines.
        /// </summary>
        public static int DebugLevels = 0; // stored as int to allow use of bitwise logic... base debug is always on.
        /// <summary>
        /// Each base member is a distinct bit from 1 to 4096. Always is 0, and since (x &amp; 0) ==
        /// 0 for every x, a test against Always always passes whatever DebugLevels holds. The other
        /// names are aliases sharing one bit, so Enum.Parse on any alias yields that bit, while
        /// ToString on a value with several names may return any one of them.
        /// </summary>
        public enum eDebugLevels
        {
            Always = 0, // this should be a bit position of zero is is always to be used
            General = 1,
            GPS = 2,
            Modem = 4,
            Voltage = 8,
            Bluetooth = 16,
            Wifi = 32,
            File = 64,
            Config = 128,
            LEDs = 256,
            Buttons = 512,
            Operations = 1024,
            Timers = 2048,
            EventStream = 4096,
            // names used by the parts
            ALL = Always, NONE = Always, Critical = Always,
            normal = General, api = General, Basic = General, basic = General, Minimal = General, STATUS = General,
            gps = GPS, diagGeofence = GPS,
            /// <summary>
            /// Ten names across this line and the next fold into the single Modem bit 4, so a level
            /// such as detail or SATELLITE_SEND_QUEUES cannot be enabled without the others.
            /// </summary>
            modem = Modem, MODEM = Modem, SATELLITE = Modem, satellite = Modem, SATELLITE_SEND_QUEUES = Modem, QUEUE_IN_PROCESSES = Modem,
            MODEMTRACE = Modem, diagSerialPort = Modem, mobilemessage = Modem, detail = Modem,
            power = Voltage, POWER = Voltage, VOLT = Voltage,
            bluetooth = Bluetooth, BT = Bluetooth, BLUETOOTH_TX_RX = Bluetooth,
            wifi = Wifi, WIFI = Wifi, WiFi = Wifi, diagWiFi = Wifi, enhanced = Wifi,
            file = File, FILE = File, usb = File, INIT = File,
            cfg = Config, CFG = Config, CONFIG = Config,
            leds = LEDs, LED = LEDs, BRIGHTNESS = LEDs,
            buttons = Buttons, BTN = Buttons,
            /// <summary>
            /// The eight names on this line and the next all share bit 1024; Verbose, Debug and
            /// Detailed are not a higher tier than ops or UPGRADE.
            /// </summary>
            ops = Operations, OPS = Operations, notification = Operations, UPGRADE = Operations, diags = Operations,
            Detailed = Operations, Verbose = Operations, Debug = Operations,
            timer = Timers, TIMER = Timers,
            stream = EventStream, evstr = EventStream
        }


        #endregion

        #region CONFIG REBUILD ESCALATION
        /// <summary>
        /// Process-wide switch read by LoadConfigDefaults. There only BuildFromDefaults changes the
        /// behaviour; every other value, None included, makes it build from the constructor
        /// defaults. BuildFromBackup and BuildFromConstants are not tested anywhere in this class.
        /// </summary>
        public static eConfigRebuildEscalation ConfigRebuild = eConfigRebuildEscalation.None;
        public enum eConfigRebuildEscalation
        {
            None,
            BuildFromBackup,
            BuildFromDefaults,
            BuildFromConstants
        }
        #endregion

        #region ENUMS
        /// <summary>
        /// Several names share a value: Normal, Shutdown, Active, mains and eRUNNING are all 0, and
        /// ShutdownAbnormalPowerLoss and falling are both 1, so a value cannot tell Shutdown from
        /// Normal. Unknown begins the explicit numbers at 2, right where the implicit ones stopped,
        /// and the run ends at eRESET = 7.
        /// </summary>
        public enum ePowerMode
        {
            Normal,
            Shutdown = Normal, // read as the running state (ShutdownMode, LED getters)
            ShutdownAbnormalPowerLoss,
            Active = Normal, mains = Normal, eRUNNING = Normal,
            falling = ShutdownAbnormalPowerLoss,
            Unknown = 2,
            Sleep = 3,
            Locked = 4,
            Honeycomb = 5,
            ActiveTracking = 6,
            eRESET = 7
        }

        /// <summary>
        /// Implicitly numbered 0 to 2 in declaration order, so inserting a member shifts every
        /// value after it.
        /// </summary>
        public enum eEventType
        {
            GPS,
            Bluetooth,
            Modem
        }

        /// <summary>
        /// None, Inside and Outside are aliases equal to 0, 1 and 2; default(eGeofencePermission)
        /// is Ignore.
        /// </summary>
        public enum eGeofencePermission
        {
            Ignore,
            MustStayInside,
            MustStayOutside,
            None = Ignore, Inside = MustStayInside, Outside = MustStayOutside
        }

        /// <summary>
        /// Values start at 1, so a zero-initialised field holds 0, which names no status. The eight
        /// base values run NotQueued 1 to Undetermined 8, and every alias maps onto one of them.
        /// For example, eACKNOWLEDGED is Completed (6) and Unknown is Undetermined (8).
        /// </summary>
        public enum eTransmitStatus
        {
            NotQueued=1, // default state when queued in memory
            Requeued=2, // requeued for error or overflow
            Queueing=3, //being prepared
            Ready=4, // queued to disk and ready to send
            Sending = 5, // sending
            Completed=6,  // completed modem transmission - not a valid number - tells the process_queue to setfilepath to the sent directory
            Failed = 7, // no retries left in modem message object
            Undetermined = 8, //step left the message_id undetermined
            eWAITSEND = NotQueued,
            eWAITSENDRESEND = Requeued,
            eRECEIVING = Queueing, Pending = Queueing,
            eQUEUED = Ready, Queued = Ready,
            eTRANSMITTING = Sending, Transmitting = Sending,
            eACKNOWLEDGED = Completed,
            eERROR = Failed,
            eSENTNOACK = Undetermined, Unknown = Undetermined
        }
        /// <summary>
        /// Also starts at 1, leaving 0 unnamed. Successful and NotDelivered are both Retrieved (2),
        /// so those two names cannot be told apart by value.
        /// </summary>
        public enum eReceiveStatus
        {
            Available=1,
            Retrieved=2,  // retrieved from device buffer
            Read=3,  // read from queue
            eRETRIEVE = Available, Pending = Available,
            Successful = Retrieved, NotDelivered = Retrieved,
            Verified = Read
        }

        /// <summary>
        /// Unlike the transmit and Wi-Fi enums, this one names 0 as Empty, so a zero-initialised
        /// value reads as Empty. Processed (3) carries three aliases: eQUEUED, ReadyToTransmit and
        /// waitingforresponse.
        /// </summary>
        public enum eBluetoothBufferStatus
        {
            Buffering=1,
            Ready=2,
            Processed=3,
            Sent=4,
            Acknowledged=5,
            Failed=6,
            Empty = 0,
            InProcess = Buffering,
            Complete = Ready,
            eQUEUED = Processed, ReadyToTransmit = Processed, waitingforresponse = Processed,
            eSENT = Sent, Transmitted = Sent,
            eACKNOWLEDGED = Acknowledged,
            eERROR = Failed, TransmissionFailed = Failed
        }

        /// <summary>
        /// Same numbers 1 to 6 as eBluetoothBufferStatus but with no name for 0. Unread is an alias
        /// of Buffering (1), not of Ready.
        /// </summary>
        public enum eWifiBufferStatus
        {
            Buffering=1,
            Ready=2,
            Processed=3,
            Sent=4,
            Acknowledged=5,
            Failed=6,
            InProcess = Buffering, Unread = Buffering,
            Complete = Ready,
            eQUEUED = Processed, eWifiBufferStatusWaiting = Processed
        }
        /// <summary>
        /// Mutable settings record, serialised by ConfigToXML and parsed by ConfigLoadFromXML.
        /// Every setter except StateChanged's ORs _stateChanged with "old value differs", so the
        /// flag latches true on the first real change and stays true until a caller writes
        /// StateChanged = false. Assigning the value already held never sets it. ConfigToXML's
        /// short form writes settings only while this flag is set.
        /// </summary>
        public class sConfig
        {
            #region ATTRIBUTES
            /// <summary>
            /// Dirty flag shared by all setters; it can only be cleared through the StateChanged
            /// property.
            /// </summary>
            bool _stateChanged;
            /// <summary>
            /// Holds an eHardwareOptions bit mask, not a sequential version number.
            /// </summary>
            int _hardwareVersion;
            string _serialNumber;
            string _bluetoothPort;
            string _modemPort;
            string _modemType;
            string _factoryPort;
            string _messagesPath;
            string _logPath;
            string _logArchivePath;
            bool _loaded;
            /// <summary>
            /// ConfigToXML does not write these and ConfigLoadFromXML does not read them, so after
            /// a load both are 0. Only the constructor defaults (3831 and 3970) give them other
            /// values.
            /// </summary>
            int _calibration14V;
            int _calibration28V;
            UInt32 _trackingIntervalTaxi;
            string _registration;
            string _callSign;
            string _aircraftType;
            bool _pilotConfig;
            bool _fixedWing;
            bool _externalAntenna;
            bool _sendText;
            bool _sendEmail;
            bool _sendAttachments;
            UInt32 _textLimit;
            UInt32 _trackingIntervalStationary;
            UInt32 _trackingIntervalCritical;
            UInt32 _trackingIntervalCruise;
            int _proximityOverrideDistance;
            int _blockStartSpeed;
            int _takeoffSpeed;
            int _hoverInterval;
            int _landingSpeed;
            int _blockEndSpeed;
            Double _lowVoltage;
            /// <summary>
            /// The only field with an initialiser, so even sConfig(false) starts with '.', while
            /// the other notification chars start as '\0'. A config parsed from XML without
            /// &lt;geofenceNotification&gt; therefore keeps '.'.
            /// </summary>
            char _geofenceNotification = '.';
            char _powerNotification;
            char _blockNotification;
            char _flightNotification;
            char _hoverNotification;
            char _lowVoltageNotification;
            char _engineNotification;
            int _numberOfEngines;
            char _cruiseNotification;
            int _cruiseMinimumSpeed;
            int _cruiseMinimumAltitude;
            int _courseChange;
            int _altitudeChange;
            char _rateOfChangeNotification;
            int _rateOfChangeAscent;
            int _rateOfChangeDescent;
            char _excessGNotification;
            Double _excessGPositive;
            Double _excessGNegative;
            int _fuelConsumption;
            bool _abnormalPower;
            int _preferredBrightness;
            bool _useExternalNetworkWhenAvailable;
            int _permissions;
            #endregion

            #region CONSTRUCTOR(s)
            /// <summary>
            /// With true, every property is set through its setter; several of the values differ
            /// from the zero-initialised fields, so StateChanged ends up true. With false, fields
            /// keep their zero values (null strings, 0, false, '\0') and StateChanged stays false.
            /// ConfigLoadFromXML and LoadConfigDefaults start from that blank state.
            /// </summary>
            public sConfig(bool pPopulateWithDefaults)
            {
                if (pPopulateWithDefaults)
                {
                    this.ModemType = "ISatDataPro";
                    // Uses the "x" form, so ConvertHardwareVersion returns 7 (SDBoot | FlexButton
                    // | BluetoothLE).
                    this.HardwareVersion = cCommon.ConvertHardwareVersion("x7");
                    this.SerialNumber = "00000";
                    this.ModemPort = "/dev/ttySAC1";
                    this.BluetoothPort = "/dev/ttyUSB0";
                    this.FactoryPort = "/dev/ttyUSB1";
                    // These default paths have no trailing '/'; the LogPath and LogArchivePath
                    // getters add one when read.
                    this.MessagesPath = cCommon.SD_CARD_PATH + "/messages";
                    this.LogPath = cCommon.ROOT_PATH + "/logs";
                    this.LogArchivePath = cCommon.SD_CARD_PATH + "/logs";
                    this.Calibration14V = 3831;
                    this.Calibration28V = 3970;
                    this.Registration = "------";
                    this.CallSign = String.Empty;
                    this.AircraftType = "UNKNOWN";
                    this.FuelConsumption = 0;
                    this.PilotConfig = false;
                    this.FixedWing = true;
                    this.ExternalAntenna = true;
                    this.SendText = true;
                    this.SendEmail = false;
                    this.SendAttachments = false;
                    this.TextLimit = 6000;
                    // All four intervals default to 180 here, whereas ConfigLoadFromXML
                    // substitutes 360 for an element that is present but empty.
                    this.TrackingIntervalStationary = 180;
                    this.TrackingIntervalTaxi = 180;
                    this.TrackingIntervalCritical = 180;
                    this.TrackingIntervalCruise = 180;
                    this.ProximityOverrideDistance = 0;
                    this.BlockStartSpeed = 37;
                    this.TakeoffSpeed = 120;
                    this.HoverInterval = 10;
                    this.LandingSpeed = 92;
                    this.BlockEndSpeed = 19;
                    this.LowVoltage = 19.0;
                    this.PowerNotification = '.';
                    this.BlockNotification = '.';
                    // Flight events default to 'N' (eNotificationType.Send); every other
                    // notification defaults to '.' (eNotificationType.None).
                    this.FlightNotification = 'N';
                    this.HoverNotification = '.';
                    this.LowVoltageNotification = '.';
                    this.EngineNotification = '.';
                    this.NumberOfEngines = 1;
                    this.CruiseNotification = '.';
                    this.CruiseMinimumSpeed = 185;
                    this.CruiseMinimumAltitude = 15000;
                    this.CourseChange = 10;
                    this.AltitudeChange = 304;
                    this.RateOfChangeNotification = '.';
                    this.RateOfChangeAscent = 1000;
                    this.RateOfChangeDescent = 1000;
                    this.ExcessGNotification = '.';
                    this.ExcessGPositive = 9.0;
                    this.ExcessGNegative = 9.0;
                    this.GeofenceNotification = '.';
                    this.AbnormalPower = true;
                    this.PreferredBrightness = LED_LEVEL_BRIGHT;
                    // The constructor default is false, but an empty <useExternalNetwork> element
                    // loads as true.
                    this.UseExternalNetworkWhenAvailable = false;
                    this.Permissions = 0;
                }
            }
            #endregion

            #region PROPERTIES

            /// <summary>
            /// Plain get and set with no comparison. It is the only way to clear the dirty flag,
            /// and writing true forces it on.
            /// </summary>
            public bool StateChanged
            {
                get
                {
                    return _stateChanged;
                }
                set
                {
                    _stateChanged = value;
                }
            }

            public int HardwareVersion
            {
                get
                {
                    return _hardwareVersion;
                }
                set
                {
                    // The flag has to be computed against the old value, so it comes before the
                    // store; swapping these two lines would never mark a change. Every setter
                    // below follows the same order.
                    _stateChanged |= _hardwareVersion != value;
                    _hardwareVersion = value;
                }
            }

            public string SerialNumber
            {
                get
                {
                    return _serialNumber;
                }
                set
                {
                    _stateChanged |= _serialNumber != value;
                    _serialNumber = value;
                }
            }

            public string BluetoothPort
            {
                get
                {
                    return _bluetoothPort;
                }
                set
                {
                    _stateChanged |= _bluetoothPort != value;
                    _bluetoothPort = value;
                }
            }

            public string ModemType
            {
                get
                {
                    return _modemType;
                }
                set
                {
                    _stateChanged |= _modemType != value;
                    _modemType = value;
                }
            }

            public string ModemPort
            {
                get
                {
                    return _modemPort;
                }
                set
                {
                    _stateChanged |= _modemPort != value;
                    _modemPort = value;
                }
            }

            public string FactoryPort
            {
                get
                {
                    return _factoryPort;
                }
                set
                {
                    _stateChanged |= _factoryPort != value;
                    _factoryPort = value;
                }
            }

            public string MessagesPath
            {
                get
                {
                    return _messagesPath;
                }
                set
                {
                    _stateChanged |= _messagesPath != value;
                    _messagesPath = value;
                }
            }

            /// <summary>
            /// Adds a trailing '/' on read: "/home/falcon/logs" reads back as "/home/falcon/logs/",
            /// a value already ending in '/' comes back unchanged, and null or empty comes back as
            /// stored. The setter stores the raw string, so the dirty check compares raw values,
            /// and assigning "x/" after "x" counts as a change.
            /// </summary>
            public string LogPath
            {
                get
                {
                    if (!String.IsNullOrEmpty(_logPath) && _logPath.Substring(_logPath.Length - 1) != "/")
                    {
                        return _logPath + "/";
                    }
                    else
                    {
                        return _logPath;
                    }
                }
                set
                {
                    _stateChanged |= _logPath != value;
                    _logPath = value;
                }
            }

            /// <summary>
            /// Same trailing-'/' rule as LogPath. ConfigToXML reads through this getter, so a saved
            /// file holds the slashed form of any non-empty path.
            /// </summary>
            public string LogArchivePath
            {
                get
                {
                    if (!String.IsNullOrEmpty(_logArchivePath) && _logArchivePath.Substring(_logArchivePath.Length - 1) != "/")
                    {
                        return _logArchivePath + "/";
                    }
                    else
                    {
                        return _logArchivePath;
                    }
                }
                set
                {
                    _stateChanged |= _logArchivePath != value;
                    _logArchivePath = value;
                }
            }

            /// <summary>
            /// Setting Loaded also goes through the dirty check, so ConfigLoad's final Loaded =
            /// true marks a config as changed when Loaded was false.
            /// </summary>
            public bool Loaded
            {
                get
                {
                    return _loaded;
                }
                set
                {
                    _stateChanged |= _loaded != value;
                    _loaded = value;
                }
            }

            public int Calibration14V
            {
                get
                {
                    return _calibration14V;
                }
                set
                {
                    _stateChanged |= _calibration14V != value;
                    this._calibration14V = value;
                }
            }

            public int Calibration28V
            {
                get
                {
                    return _calibration28V;
                }
                set
                {
                    _stateChanged |= _calibration28V != value;
                    this._calibration28V = value;
                }
            }

            public string Registration
            {
                get
                {
                    return _registration;
                }
                set
                {
                    _stateChanged |= _registration != value;
                    _registration = value;
                }
            }

            public string CallSign
            {
                get
                {
                    return _callSign;
                }
                set
                {
                    _stateChanged |= _callSign != value;
                    _callSign = value;
                }
            }

            public string AircraftType
            {
                get
                {
                    return _aircraftType;
                }
                set
                {
                    _stateChanged |= _aircraftType != value;
                    _aircraftType = value;
                }
            }

            public int FuelConsumption
            {
                get
                {
                    return _fuelConsumption;
                }
                set
                {
                    _stateChanged |= _fuelConsumption != value;
                    _fuelConsumption = value;
                }
            }

            public int Permissions
            {
                get
                {
                    return _permissions;
                }
                set
                {
                    _stateChanged |= _permissions != value;
                    _permissions = value;
                }
            }

            public bool PilotConfig
            {
                get
                {
                    return _pilotConfig;
                }
                set
                {
                    _stateChanged |= _pilotConfig != value;
                    _pilotConfig = value;
                }
            }

            public bool FixedWing
            {
                get
                {
                    return _fixedWing;
                }
                set
                {
                    _stateChanged |= _fixedWing != value;
                    _fixedWing = value;
                }
            }

            public int NumberOfEngines
            {
                get
                {
                    return _numberOfEngines;
                }
                set
                {
                    _stateChanged |= _numberOfEngines != value;
                    _numberOfEngines = value;
                }
            }

            public bool ExternalAntenna
            {
                get
                {
                    return _externalAntenna;
                }
                set
                {
                    _stateChanged |= _externalAntenna != value;
                    _externalAntenna = value;
                }
            }

            public bool SendText
            {
                get
                {
                    return _sendText;
                }
                set
                {
                    _stateChanged |= _sendText != value;
                    _sendText = value;
                }
            }

            public bool SendEmail
            {
                get
                {
                    return _sendEmail;
                }
                set
                {
                    _stateChanged |= _sendEmail != value;
                    _sendEmail = value;
                }
            }

            public bool SendAttachments
            {
                get
                {
                    return _sendAttachments;
                }
                set
                {
                    _stateChanged |= _sendAttachments != value;
                    _sendAttachments = value;
                }
            }

            public UInt32 TextLimit
            {
                get
                {
                    return _textLimit;
                }
                set
                {
                    _stateChanged |= _textLimit != value;
                    _textLimit = value;
                }
            }

            public UInt32 TrackingIntervalStationary
            {
                get
                {
                    return _trackingIntervalStationary;
                }
                set
                {
                    _stateChanged |= _trackingIntervalStationary != value;
                    _trackingIntervalStationary = value;
                }
            }

            public UInt32 TrackingIntervalTaxi
            {
                get
                {
                    return _trackingIntervalTaxi;
                }
                set
                {
                    _stateChanged |= _trackingIntervalTaxi != value;
                    _trackingIntervalTaxi = value;
                }
            }

            public UInt32 TrackingIntervalCritical
            {
                get
                {
                    return _trackingIntervalCritical;
                }
                set
                {
                    _stateChanged |= _trackingIntervalCritical != value;
                    _trackingIntervalCritical = value;
                }
            }

            public UInt32 TrackingIntervalCruise
            {
                get
                {
                    return _trackingIntervalCruise;
                }
                set
                {
                    _stateChanged |= _trackingIntervalCruise != value;
                    _trackingIntervalCruise = value;
                }
            }

            public int ProximityOverrideDistance
            {
                get
                {
                    return _proximityOverrideDistance;
                }
                set
                {
                    _stateChanged |= _proximityOverrideDistance != value;
                    _proximityOverrideDistance = value;
                }
            }

            public int BlockStartSpeed
            {
                get
                {
                    return _blockStartSpeed;
                }
                set
                {
                    _stateChanged |= _blockStartSpeed != value;
                    _blockStartSpeed = value;
                }
            }

            public int TakeoffSpeed
            {
                get
                {
                    return _takeoffSpeed;
                }
                set
                {
                    _stateChanged |= _takeoffSpeed != value;
                    _takeoffSpeed = value;
                }
            }

            public int HoverInterval
            {
                get
                {
                    return _hoverInterval;
                }
                set
                {
                    _stateChanged |= _hoverInterval != value;
                    _hoverInterval = value;
                }
            }

            public int LandingSpeed
            {
                get
                {
                    return _landingSpeed;
                }
                set
                {
                    _stateChanged |= _landingSpeed != value;
                    _landingSpeed = value;
                }
            }

            public int BlockEndSpeed
            {
                get
                {
                    return _blockEndSpeed;
                }
                set
                {
                    _stateChanged |= _blockEndSpeed != value;
                    _blockEndSpeed = value;
                }
            }

            /// <summary>
            /// Compared with != in the setter, so any difference in the double's value, however
            /// small, counts as a change.
            /// </summary>
            public Double LowVoltage
            {
                get
                {
                    return _lowVoltage;
                }
                set
                {
                    _stateChanged |= _lowVoltage != value;
                    _lowVoltage = value;
                }
            }

            /// <summary>
            /// The notification settings are single characters compared against eNotificationType
            /// ('.' none, 'N' send). ConfigLoadFromXML fills them with Convert.ToChar, which needs
            /// exactly one character.
            /// </summary>
            public char PowerNotification
            {
                get
                {
                    return _powerNotification;
                }
                set
                {
                    _stateChanged |= _powerNotification != value;
                    _powerNotification = value;
                }
            }

            public char BlockNotification
            {
                get
                {
                    return _blockNotification;
                }
                set
                {
                    _stateChanged |= _blockNotification != value;
                    _blockNotification = value;
                }
            }

            public char FlightNotification
            {
                get
                {
                    return _flightNotification;
                }
                set
                {
                    _stateChanged |= _flightNotification != value;
                    _flightNotification = value;
                }
            }

            public char HoverNotification
            {
                get
                {
                    return _hoverNotification;
                }
                set
                {
                    _stateChanged |= _hoverNotification != value;
                    _hoverNotification = value;
                }
            }

            public char LowVoltageNotification
            {
                get
                {
                    return _lowVoltageNotification;
                }
                set
                {
                    _stateChanged |= _lowVoltageNotification != value;
                    _lowVoltageNotification = value;
                }
            }

            public char EngineNotification
            {
                get
                {
                    return _engineNotification;
                }
                set
                {
                    _stateChanged |= _engineNotification != value;
                    _engineNotification = value;
                }
            }

            public char CruiseNotification
            {
                get
                {
                    return _cruiseNotification;
                }
                set
                {
                    _stateChanged |= _cruiseNotification != value;
                    _cruiseNotification = value;
                }
            }

            public int CruiseMinimumSpeed
            {
                get
                {
                    return _cruiseMinimumSpeed;
                }
                set
                {
                    _stateChanged |= _cruiseMinimumSpeed != value;
                    _cruiseMinimumSpeed = value;
                }
            }

            public int CruiseMinimumAltitude
            {
                get
                {
                    return _cruiseMinimumAltitude;
                }
                set
                {
                    _stateChanged |= _cruiseMinimumAltitude != value;
                    _cruiseMinimumAltitude = value;
                }
            }
            
            public int CourseChange
            {
                get
                {
                    return _courseChange;
                }
                set
                {
                    _stateChanged |= _courseChange != value;
                    _courseChange = value;
                }
            }

            public int AltitudeChange
            {
                get
                {
                    return _altitudeChange;
                }
                set
                {
                    _stateChanged |= _altitudeChange != value;
                    _altitudeChange = value;
                }
            }

            /// <summary>
            /// Stored in the XML under &lt;rateOfChangeAction&gt;, not under a notification-named
            /// tag; ConfigToXML and ConfigLoadFromXML must change together if that tag is renamed.
            /// </summary>
            public char RateOfChangeNotification
            {
                get
                {
                    return _rateOfChangeNotification;
                }
                set
                {
                    _stateChanged |= _rateOfChangeNotification != value;
                    _rateOfChangeNotification = value;
                }
            }

            public int RateOfChangeAscent
            {
                get
                {
                    return _rateOfChangeAscent;
                }
                set
                {
                    _stateChanged |= _rateOfChangeAscent != value;
                    _rateOfChangeAscent = value;
                }
            }

            public int RateOfChangeDescent
            {
                get
                {
                    return _rateOfChangeDescent;
                }
                set
                {
                    _stateChanged |= _rateOfChangeDescent != value;
                    _rateOfChangeDescent = value;
                }
            }

            public char ExcessGNotification
            {
                get
                {
                    return _excessGNotification;
                }
                set
                {
                    _stateChanged |= _excessGNotification != value;
                    _excessGNotification = value;
                }
            }

            public Double ExcessGPositive
            {
                get
                {
                    return _excessGPositive;
                }
                set
                {
                    _stateChanged |= _excessGPositive != value;
                    _excessGPositive = value;
                }
            }

            public Double ExcessGNegative
            {
                get
                {
                    return _excessGNegative;
                }
                set
                {
                    _stateChanged |= _excessGNegative != value;
                    _excessGNegative = value;
                }
            }

            public char GeofenceNotification
            {
                get
                {
                    return _geofenceNotification;
                }
                set
                {
                    _stateChanged |= _geofenceNotification != value;
                    _geofenceNotification = value;
                }
            }

            public bool AbnormalPower
            {
                get
                {
                    return _abnormalPower;
                }
                set
                {
                    _stateChanged |= _abnormalPower != value;
                    _abnormalPower = value;
                }
            }

            

            public int PreferredBrightness
            {
                get
                {
                    return _preferredBrightness;
                }
                set
                {
                    _stateChanged |= _preferredBrightness != value;
                    _preferredBrightness = value;
                }
            }

            /// <summary>
            /// Stored under the shorter tag &lt;useExternalNetwork&gt;. Renaming the property
            /// leaves the file format alone, but renaming the tag means changing both ConfigToXML
            /// and ConfigLoadFromXML.
            /// </summary>
            public bool UseExternalNetworkWhenAvailable
            {
                get
                {
                    return _useExternalNetworkWhenAvailable;
                }
                set
                {
                    _stateChanged |= _useExternalNetworkWhenAvailable != value;
                    _useExternalNetworkWhenAvailable = value;
                }
            }
            #endregion
        }
        #endregion
            
        #region MODEM TYPES
        /// <summary>
        /// Unknown through QuakeIridium are numbered 0 to 3, and ISatDataProMT6228 is pinned at 4.
        /// Names that differ only in letter case can hold different values: QUAKE is OGi (2) while
        /// Quake is QuakeIridium (3), so any lookup by name has to stay case-sensitive.
        /// ISatDataProMT6225 is an alias of SkywaveIDP (1).
        /// </summary>
        public enum eModemTypes
        {
            Unknown,
            SkywaveIDP,
            OGi,
            QuakeIridium,
            None = Unknown, NONE = Unknown, UNKNOWN = Unknown,
            Skywave = SkywaveIDP, SKYWAVE_IDP = SkywaveIDP, Isat = SkywaveIDP, inmarsat = SkywaveIDP, ISatDataProMT6225 = SkywaveIDP,
            ISatDataProMT6228 = 4,
            OGI = OGi, OgiImmersatV16 = OGi, QUAKE = OGi,
            Quake = QuakeIridium, quake = QuakeIridium, Iridium = QuakeIridium, iridium = QuakeIridium, IRIDIUM = QuakeIridium,
            IridiumModem = QuakeIridium, nal = QuakeIridium, SignalGenerics = QuakeIridium
        }
        #endregion

        #region STRUCTS
        /// <summary>
        /// A class, not a struct, so every reference to an instance sees the same
        /// ConnectedDeviceType. A new instance holds eConnectedDeviceType.Unknown (0).
        /// </summary>
        public class sConnectedDevice
        {
            eConnectedDeviceType _connectedDeviceType;
            public eConnectedDeviceType ConnectedDeviceType{
                get
                {
                    return _connectedDeviceType;
                }
                set
                {
                    _connectedDeviceType = value;
                }
            }
        }
        #endregion

        #region COMMON FUNCTIONS

        /// <summary>
        /// Runs /bin/uname -a without a shell, with standard output redirected, and returns the
        /// whole output including its trailing newline. Any exception, such as a missing
        /// /bin/uname, is turned into a returned text beginning "Exception in GetKernelVersion:",
        /// so callers always receive a string and KernelVersion caches it.
        /// </summary>
        static string GetKernelVersion()
        {
            try
            {                
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo("/bin/uname", "-a");
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.Start();
                // The output is read to the end before WaitForExit. Waiting first could block if
                // uname filled the pipe buffer while nobody was reading it.
                string kernelVersion = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                proc.Dispose();
                return kernelVersion;
            }
            catch (System.Exception ex)
            {
                return "Exception in GetKernelVersion: " + ex.ToString();
            }
        }

        /// <summary>
        /// Reads the assembly version of falcon_control.exe in the working directory on every
        /// access, loading that file each time. If the file is missing or is not a loadable
        /// assembly, the empty catch keeps FIRMWARE_VERSION as the result.
        /// </summary>
        public static string FirmwareVersion
        {
            get
            {
                String version = FIRMWARE_VERSION;
                try
                {
                    
                    version = Assembly.LoadFile(System.Environment.CurrentDirectory + "/falcon_control.exe").GetName().Version.ToString();
                }
                catch
                {
                    
                }
                return version;
            }
        }

        /// <summary>
        /// Loads pFilename from the working directory and returns "name: version build date X",
        /// where X is the trimmed first line of an embedded resource whose name contains ".build",
        /// or "unknown" when there is none. Example: a resource whose first line is " 42 " gives
        /// "...build date 42". Failures to load the assembly are not caught here and reach the
        /// caller.
        /// </summary>
        public static string GetFileInfo(string pFilename)
        {
            Assembly assembly = Assembly.LoadFile(System.Environment.CurrentDirectory + "/" + pFilename);
            string returnString = pFilename + ": " + assembly.GetName().Version.ToString() + " build date ";
            string[] resourceNames = assembly.GetManifestResourceNames();
            string resourceFilename = String.Empty;
            // The scan does not stop at the first hit, so when several resource names contain
            // ".build" the last one in manifest order wins.
            foreach (string resourceName in resourceNames)
            {
                if (resourceName.Contains(".build"))
                {
                    resourceFilename = resourceName;
                }
            }
            if (resourceFilename != String.Empty)
            {
                Stream str = assembly.GetManifestResourceStream(resourceFilename);
                StreamReader sr = new StreamReader(str);
                // Only the first line of the resource is used; any later lines are ignored.
                returnString += sr.ReadLine().Trim();
                sr.Dispose();
                str.Dispose();
            }
            else
            {
                returnString += "unknown";
            }
            return returnString;
        }

        /// <summary>
        /// Returns five lines, each ending in CRLF, one per option bit, in the order buttons, boot,
        /// Bluetooth, modem reset, power control, which is not bit order. Each bit is read on its
        /// own, and unknown higher bits are ignored. Example: 7 gives Flex Buttons, SD Card Boot,
        /// Bluetooth 4.0 LE, Modem Reset Disabled and the dual-power line, since bits 8 and 16 are
        /// clear.
        /// </summary>
        public static string DecodeHardwareVersion(int pHardwareVersion)
        {
            string result = String.Empty;
            result += ((pHardwareVersion & (int)cCommon.eHardwareOptions.FlexButton) == (int)cCommon.eHardwareOptions.FlexButton ? "Flex Buttons" : "Foam Buttons") + "\r\n";
            result += ((pHardwareVersion & (int)cCommon.eHardwareOptions.SDBoot) == (int)cCommon.eHardwareOptions.SDBoot ? "SD Card Boot" : "NAND Boot") + "\r\n";
            result += ((pHardwareVersion & (int)cCommon.eHardwareOptions.BluetoothLE) == (int)cCommon.eHardwareOptions.BluetoothLE ? "Bluetooth 4.0 LE" : "Bluetooth 2.0")+ "\r\n";
            result += ((pHardwareVersion & (int)cCommon.eHardwareOptions.ModemReset) == (int)cCommon.eHardwareOptions.ModemReset ? "Modem Reset Enabled" : "Modem Reset Disabled") + "\r\n";
            result += ((pHardwareVersion & (int)cCommon.eHardwareOptions.ModemPowerCtlRemoved) == (int)cCommon.eHardwareOptions.ModemPowerCtlRemoved ? "Single Power Control" : "Dual Power Control (BAD!)") + "\r\n";

            return result;
        }


        /// <summary>
        /// Returns true only when pCurrent is strictly newer than pRequired, decided at the first
        /// segment that differs; equal versions give false. Both strings must have the same number
        /// of '.' segments. Examples: "1.0.13" vs "1.0.9" → 1=1, 0=0, 13&gt;9 → true; "1.0.9" vs
        /// "1.0.9" → false; "1.0" vs "1.0.0" → false at the count check. Segments compare as
        /// integers, so 13 beats 9 even though "13" sorts before "9" as text.
        /// </summary>
        public static Boolean Compare(String pCurrent, String pRequired)
        {
            String[] currentSegments = pCurrent.Split(new char[] { '.' });
            String[] requiredSegments = pRequired.Split(new char[] { '.' });
            if (currentSegments.Length != requiredSegments.Length)
            {
                Console.WriteLine("Cannot compare file versions with different formats.");
                return false;
            }
            int current, required;
            for (int i = 0; i < currentSegments.Length; i++)
            {
                // Segments after the first difference are never parsed: "1.2.x" against "1.1.0"
                // returns true at the second segment before 'x' is reached. A non-numeric segment
                // reached while earlier ones are equal yields false.
                if (Int32.TryParse(currentSegments[i], out current))
                {
                    if (Int32.TryParse(requiredSegments[i], out required))
                    {
                        if (current > required)
                        {
                            Console.WriteLine(pCurrent + " vs " + pRequired + " requires restart...");
                            return true;
                        }
                        else if (current < required)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            Console.WriteLine(pCurrent + " vs " + pRequired + " does not require restart...");
            return false;
        }

        /// <summary>
        /// Maps the legacy two-digit codes "01" to "06" to option masks, and also accepts "x"
        /// followed by a decimal mask, the form ConfigToXML writes. Anything else falls to the
        /// default 7: another code, an "x" with no number after it, or an empty string. Examples:
        /// "02" → 1, "03" and "04" → 3, "05" → 7, "06" → 15, "x24" → 24, "xyz" → 7.
        /// </summary>
        public static int ConvertHardwareVersion(string pOldVersionFormat)
        {
            // "01" maps to 0, meaning no options. ConfigLoadFromXML then replaces a mask of 0 with
            // 7, so a file holding "01" loads as 7.
            if (pOldVersionFormat == "01")
            {
                return 0;
            }
            else if (pOldVersionFormat == "02")
            {
                return (int)eHardwareOptions.SDBoot;
            }
            else if (pOldVersionFormat == "03")
            {
                return (int)eHardwareOptions.SDBoot | (int)eHardwareOptions.FlexButton;
            }
            else if (pOldVersionFormat == "04")
            {
                return (int)eHardwareOptions.SDBoot | (int)eHardwareOptions.FlexButton;
            }
            else if (pOldVersionFormat == "05")
            {
                return (int)eHardwareOptions.FlexButton | (int)eHardwareOptions.BluetoothLE | (int)eHardwareOptions.SDBoot;
            }
            else if (pOldVersionFormat == "06")
            {
                return (int)eHardwareOptions.FlexButton | (int)eHardwareOptions.BluetoothLE | (int)eHardwareOptions.SDBoot | (int)eHardwareOptions.ModemReset;
            }
            else if (pOldVersionFormat.IndexOf("x") == 0)
            {
                int returnValue = 0;
                // int.TryParse allows a sign and surrounding spaces, so "x 12" gives 12 and "x-3"
                // gives -3; text that does not parse drops to the default below.
                if (int.TryParse(pOldVersionFormat.Substring(1), out returnValue))
                {
                    return returnValue;
                }
            }
            return (int)eHardwareOptions.FlexButton | (int)eHardwareOptions.BluetoothLE | (int)eHardwareOptions.SDBoot;
        }

        /// <summary>
        /// Returns false for every input. The check in ConfigLoad therefore reduces to
        /// !ExternalAntenna, and any loaded config with ExternalAntenna false is switched to true
        /// and saved again.
        /// </summary>
        public static bool HasInternalAntenna(int pHardwareVersion)
        {
            return false;
        }

        /// <summary>
        /// True when the FlexButton bit (2) is clear: 1 → true, 3 → false, 7 → false. This is the
        /// inverse of the "Flex Buttons" line of DecodeHardwareVersion.
        /// </summary>
        public static bool UseFoamLib(int pHardwareVersion)
        {
            return (pHardwareVersion & (int)eHardwareOptions.FlexButton) !=  (int)eHardwareOptions.FlexButton;
        }

        /// <summary>
        /// True only when bit 4 is set: 7 → true, 3 → false.
        /// </summary>
        public static bool UseLEBluetoothLib(int pHardwareVersion)
        {
            return ((pHardwareVersion & (int)eHardwareOptions.BluetoothLE) == (int)eHardwareOptions.BluetoothLE);
        }

        /// <summary>
        /// True only when bit 8 is set: legacy "06" (15) → true, "05" (7) → false.
        /// </summary>
        public static bool AllowModemReset(int pHardwareVersion)
        {
            return ((pHardwareVersion & (int)eHardwareOptions.ModemReset) == (int)eHardwareOptions.ModemReset);
        }

        /// <summary>
        /// Reads the whole file as one string. StreamReader detects a byte-order mark, so files
        /// that WriteFile wrote as UTF-16 come back as text, and without a mark it reads UTF-8. A
        /// missing file throws to the caller.
        /// </summary>
        public static string ReadFile(string pFilepath)
        {
            using (StreamReader s = new StreamReader(pFilepath))
            {
                return s.ReadToEnd();
            }
        }

        /// <summary>
        /// Replaces pFilepath with pContents encoded as UTF-16 little-endian with a byte-order
        /// mark, and returns true on success. An exception whose text contains "Sharing violation"
        /// is retried up to five times, each after a HEARTBEAT_MS (500 ms) pause and an attempt to
        /// delete the file, so one call can make six tries over about 2.5 s. Any other exception,
        /// or a sixth sharing violation, is logged and returns false. pSource only labels the log
        /// lines.
        /// </summary>
        public static bool WriteFile(string pSource, string pFilepath, string pContents)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    // FileMode.Create truncates an existing file. FileShare.ReadWrite lets other
                    // handles keep the file open for reading or writing while this one writes.
                    using (FileStream fileStream = new FileStream(pFilepath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Unicode))
                        {
                            streamWriter.Write(pContents);
                        }
                    }
                    System.Threading.Thread.Sleep(100); // force the file system to finish writing the file
                    if ((cCommon.DebugLevels & (int)cCommon.eDebugLevels.File) == (int)cCommon.eDebugLevels.File)
                    {
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Completed writing to file " + pFilepath);
                    }
                }
                catch (Exception e)
                {
                    // The branch is chosen by the text of e.ToString(), so any exception whose
                    // type, message or stack text contains "Sharing violation" takes it.
                    if (e.ToString().Contains("Sharing violation") && retries < 5)
                    {
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Sharing violation on file " + pFilepath + " from " + pSource + "\r\n" + e.ToString());
                        System.Threading.Thread.Sleep(HEARTBEAT_MS);
                        try
                        {
                            // The file is deleted first, so the retry recreates it from nothing.
                            // If the delete itself fails, that is only logged and the loop still
                            // retries.
                            File.Delete(pFilepath);
                        }
                        catch (Exception e2)
                        {
                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Failure in deleting file " + pFilepath + "\r\n" + e2.ToString());
                        }
                        retries++;
                        continue;
                    }
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Failure in writing to file " + pFilepath + " from " + pSource + "\r\n" + e.ToString());
                    return false;
                }
                // Reached only after a successful write; each catch path either continues the loop
                // or returns false.
                break;
            }
            return true;
        }

        /// <summary>
        /// The result depends on ConfigRebuild. With BuildFromDefaults and a non-empty falcon.def
        /// in FACTORY_DEFAULTS_PATH, it overwrites falcon.cfg with that file and returns the blank
        /// sConfig(false), so the defaults reach callers only when the file is reloaded. Otherwise
        /// it returns sConfig(true) built from the constants and, if pSave is set, writes it
        /// through ConfigSave. Exceptions, such as a missing config folder, are logged, and the
        /// object built so far is returned.
        /// </summary>
        public static sConfig LoadConfigDefaults(bool pSave)
        {
            sConfig result = new sConfig(false);
            try
            {
                FileInfo defaultsFile = new FileInfo(FACTORY_DEFAULTS_PATH + "/falcon.def");
                if (ConfigRebuild == eConfigRebuildEscalation.BuildFromDefaults && defaultsFile.Exists && defaultsFile.Length > 0)
                {
                    // will rebuild from the copy, but we still need to check the copy...
                    if ((DebugLevels & (int)eDebugLevels.Config) == (int)eDebugLevels.Config)
                    {
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Recreating Falcon config file from factory defaults.");
                    }
                    // The copy overwrites any existing falcon.cfg directly, without going through
                    // ConfigSave, so falcon.bak is not refreshed.
                    File.Copy(FACTORY_DEFAULTS_PATH + "/falcon.def", CONFIG_PATH + "/falcon.cfg", true);
                }
                else
                {
                    // Replaces the blank object, so callers of this branch get the full
                    // constructor defaults even when pSave is false.
                    result = new sConfig(true);
                    if (pSave)
                    {
                        cCommon.ConfigSave(result, "LoadConfigDefaults");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in LoadConfigDefaults " + ex.ToString());
            }
            return result;
        }
        
        /// <summary>
        /// Builds the running config. It reads falcon.cfg (with the repair loop in
        /// ConfigLoadXMLFromFile) and parses it. On any parse or conversion failure it tries
        /// falcon.bak, and if that fails too it uses pCurrentConfig, or constructor defaults when
        /// that is null. It then forces ExternalAntenna on, saving if it had to, and marks the
        /// result Loaded. The returned object is either a newly parsed sConfig or the caller's own
        /// instance, which is then modified in place.
        /// </summary>
        public static sConfig ConfigLoad(sConfig pCurrentConfig)
        {
            string configXML = String.Empty;
            if (pCurrentConfig == null)
            {
                pCurrentConfig = new sConfig(true);
            }
            sConfig result = pCurrentConfig;
            // Called outside the try, so an I/O exception while reading or repairing the file
            // propagates to ConfigLoad's caller instead of reaching the backup fallback.
            configXML = ConfigLoadXMLFromFile();
            try
            {
                // ConfigLoadFromXML throws on empty text, on malformed XML, and on any value
                // Convert cannot parse (such as "abc" for a number or two characters for a
                // notification); all of these land in the catch below.
                result = ConfigLoadFromXML(configXML);
            }
            catch (Exception e)
            {
                if ((cCommon.DebugLevels & (int)cCommon.eDebugLevels.Config) == (int)cCommon.eDebugLevels.Config)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " FAILURE: Loading the configuration from the XML file.\r\n" + e.ToString());
                }
                // Reset first, so that when the backup also fails the result is the caller's
                // config (or the defaults) and not a partly built object.
                result = pCurrentConfig;
                try
                {   // the last good configuration is the backup: load it and put it back, so no save copies the corrupt file over it
                    result = ConfigLoadFromXML(ReadFile(CONFIG_PATH + "/falcon.bak"));
                    File.Copy(CONFIG_PATH + "/falcon.bak", CONFIG_PATH + "/falcon.cfg", true);
                }
                catch (Exception)
                {
                }
                // ConfigLoadFromXML wraps XML parse errors, and e.ToString() includes the inner
                // exception's type and message, which is why "System.Xml.XmlException" can be
                // found in it. In the matching cases the chosen result is written back through
                // ConfigSave: the backup if it parsed, otherwise the fallback config. Empty-text
                // and conversion failures skip this save.
                if (e.ToString().Contains("unexpected end of file") || (e.ToString().Contains("System.Xml.XmlException") && e.ToString().Contains("is expected")))
                {
                    // save the corrupted config anyway....
                    if ((DebugLevels & (int)eDebugLevels.Config) == (int)eDebugLevels.Config)
                    {
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: RESTORING CORRUPTED XML FILE...");
                    }
                     cCommon.ConfigSave(result, "ConfigLoad");
                }
            }

            if ((DebugLevels & (int)eDebugLevels.Config) == (int)eDebugLevels.Config)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Loaded the configuration from the XML file.");
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Modem type: " + result.ModemType);
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Modem port: " + result.ModemPort);
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Serial number: " + result.SerialNumber);
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Hardware version: " + result.HardwareVersion);
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Using external network: " + result.UseExternalNetworkWhenAvailable);
            }
            // HasInternalAntenna is false for every hardware version, so this runs whenever
            // ExternalAntenna is false. That includes a file with no <externalAntenna> element,
            // where the field keeps its blank value of false.
            if (!HasInternalAntenna(result.HardwareVersion) && !result.ExternalAntenna)
            {
                // for some reason this is false, set it true....
                result.ExternalAntenna = true;
                int attempts = 0;
                if ((cCommon.DebugLevels & (int)cCommon.eDebugLevels.Config) == (int)cCommon.eDebugLevels.Config)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Saving the configuration because of Internal Antenna settings.");
                }
                // ConfigSave is called at most four times. The loop stops at the first success, or
                // after three failures once attempts reaches 3, the condition's fourth call
                // included. attempts ends at 3 exactly when the first three calls failed.
                while (!cCommon.ConfigSave(result, "ConfigLoad (antenna)") && attempts < 3)
                {
                    attempts++;
                }
                // The non-empty backup is then copied over falcon.cfg. The in-memory result keeps
                // ExternalAntenna = true either way.
                if (attempts == 3)
                {
                    // restore the backup because we couldn't complete this save.
                    FileInfo backupFile = new FileInfo(CONFIG_PATH + "/falcon.bak");
                    if (backupFile.Exists && backupFile.Length > 0)
                    {
                        File.Copy(CONFIG_PATH + "/falcon.bak", CONFIG_PATH + "/falcon.cfg", true);
                    }
                }
            }
            // Set on every path, including the fallback to the caller's config, so Loaded = true
            // does not on its own mean the file parsed.
            result.Loaded = true;
            return result;
        }

        /// <summary>
        /// Returns the text of falcon.cfg, repairing an absent, empty or whitespace-only file
        /// first. Each empty read, up to three, either copies a non-empty falcon.bak over
        /// falcon.cfg or calls LoadConfigDefaults(true) to produce a new one, then reads again. A
        /// fourth empty read ends the loop and returns that text, which ConfigLoadFromXML rejects.
        /// Example: with no cfg and no bak, the defaults are saved and the second read succeeds.
        /// </summary>
        public static string ConfigLoadXMLFromFile()
        {
            string result;
            int restores = 0;   // a config that cannot be put back (e.g. its folder missing) ends the loop empty
            while (true)
            {
                result = String.Empty;
                if (File.Exists(CONFIG_PATH + "/falcon.cfg"))
                {
                    result = ReadFile(CONFIG_PATH + "/falcon.cfg");
                }
                // restores++ is postfix, so the comparison uses the count before it is
                // incremented: repairs run while it is 0, 1 and 2.
                if (result.Trim() == String.Empty && restores++ < 3)
                {
                    FileInfo backupFile = new FileInfo(CONFIG_PATH + "/falcon.bak");
                    if (backupFile.Exists && backupFile.Length > 0)
                    {
                        // we will load from backup into the main config path, then load again...
                        File.Copy(CONFIG_PATH + "/falcon.bak", CONFIG_PATH + "/falcon.cfg", true);
                    }
                    else
                    {
                        // fall back to our factory defaults.
                        Console.WriteLine("CONFIG: Falling back to factory defaults...");
                        // Whether this writes the constant defaults or copies falcon.def depends
                        // on ConfigRebuild (see LoadConfigDefaults). Its returned object is
                        // discarded because the loop rereads the file.
                        LoadConfigDefaults(true);
                    }
                }
                else {
                    break;
                } // didn't need to (or cannot) restore from backup, so stop the loop.

            }

            return result;
        }

        /// <summary>
        /// Parses the &lt;config&gt; document that ConfigToXML writes into a new sConfig(false).
        /// Recognised elements go through the setters, and each one has its own default for empty
        /// text. Unknown elements only log a warning, and elements missing from the file leave
        /// their field blank. After the loop, hard-coded fallbacks fill missing strings and a zero
        /// hardware mask.
        /// </summary>
        private static sConfig ConfigLoadFromXML(string pConfigXML)
        {
            sConfig result = new sConfig(false);
            if (pConfigXML.Trim() == String.Empty)
            {
                // An empty input throws a plain Exception whose text lacks
                // "System.Xml.XmlException", so ConfigLoad does not save in this case.
                throw new Exception("INVALID config XML ");
            }
            XmlDocument xml = new XmlDocument();
            try
            {
                xml.LoadXml(pConfigXML);
            }
            catch (Exception ex)
            {
                throw new Exception("Failure loading config XML", ex);
            }
            // Only the children of the document's first node are visited, so the root element must
            // come first. A leading XML declaration or comment would be that first node, and since
            // it has no children no element would be read.
            for (XmlNode node = xml.FirstChild.FirstChild; node != null; node = node.NextSibling)
            {
                // Comments and text nodes are skipped by the NodeType test, and a nested element
                // named config is skipped as well.
                if (node.NodeType == XmlNodeType.Element && node.Name != "config")
                {
                    switch (node.Name)
                    {
                        // The stored modem type is not read, so ModemType stays null here and the
                        // fallback after the loop always sets "ISatDataPro".
                        case "modemType":
                            break;
                        case "hardwareVersion":
                            result.HardwareVersion = ConvertHardwareVersion(node.InnerText);
                            break;
                        case "serialNumber":
                            result.SerialNumber = node.InnerText;
                            break;
                        case "bluetoothPort":
                            result.BluetoothPort = node.InnerText;
                            break;
                        case "modemPort":
                            result.ModemPort = node.InnerText;
                            break;
                        case "factoryPort":
                            result.FactoryPort = node.InnerText;
                            break;
                        case "messagesPath":
                            result.MessagesPath = node.InnerText;
                            break;
                        case "logPath":
                            result.LogPath = node.InnerText;
                            break;
                        // The debug path elements are accepted and dropped so that they do not
                        // raise the unknown-element warning.
                        case "debugPath":
                            break;
                        case "logArchivePath":
                            result.LogArchivePath = node.InnerText;
                            break;
                        case "debugArchivePath":
                            break;
                        // Calibration elements are dropped the same way, which leaves both
                        // calibration fields at 0 after a load.
                        case "calibration14V":
                            break;
                        case "calibration28V":
                            break;
                        case "registration":
                            result.Registration = node.InnerText;
                            break;
                        case "callSign":
                            result.CallSign = node.InnerText;
                            break;
                        case "aircraftType":
                            result.AircraftType = node.InnerText;
                            break;
                        case "fuelConsumption":
                            // Empty text takes the default in the conditional; any other text goes
                            // to Convert. Convert throws on non-numeric input, which aborts the
                            // whole parse and sends ConfigLoad to its backup path. Number parsing
                            // uses the current culture.
                            result.FuelConsumption = (node.InnerText == String.Empty ? 0 : Convert.ToInt32(node.InnerText));
                            break;
                        case "pilotConfig":
                            // Convert.ToBoolean accepts "True" or "False" in any letter case,
                            // which matches the bool.ToString output ConfigToXML writes; "1" or
                            // "yes" throws and fails the whole load.
                            result.PilotConfig = (node.InnerText == String.Empty ? false : Convert.ToBoolean(node.InnerText));
                            break;
                        case "fixedWing":
                            result.FixedWing = (node.InnerText == String.Empty ? true : Convert.ToBoolean(node.InnerText));
                            break;
                        case "numberOfEngines":
                            result.NumberOfEngines = (node.InnerText == String.Empty ? 1 : Convert.ToInt32(node.InnerText));
                            break;
                        case "externalAntenna":
                            result.ExternalAntenna = (node.InnerText == String.Empty ? true : Convert.ToBoolean(node.InnerText));
                            break;
                        case "sendText":
                            result.SendText = (node.InnerText == String.Empty ? true : Convert.ToBoolean(node.InnerText));
                            break;
                        case "sendEmail":
                            result.SendEmail = (node.InnerText == String.Empty ? false : Convert.ToBoolean(node.InnerText));
                            break;
                        case "sendAttachments":
                            result.SendAttachments = (node.InnerText == String.Empty ? false : Convert.ToBoolean(node.InnerText));
                            break;
                        case "textLimit":
                            // Convert.ToUInt32 throws an OverflowException on a negative number
                            // such as "-1", and that fails the load like any other conversion
                            // error.
                            result.TextLimit = (node.InnerText == String.Empty ? (uint)6000 : Convert.ToUInt32(node.InnerText));
                            break;
                        case "trackingIntervalStationary":
                            // An empty interval becomes 360 here; the constructor's default is
                            // 180.
                            result.TrackingIntervalStationary = (node.InnerText == String.Empty ? (uint)360 : Convert.ToUInt32(node.InnerText));
                            break;
                        case "trackingIntervalTaxi":
                            result.TrackingIntervalTaxi = (node.InnerText == String.Empty ? (uint)360 : Convert.ToUInt32(node.InnerText));
                            break;
                        case "trackingIntervalCritical":
                            result.TrackingIntervalCritical = (node.InnerText == String.Empty ? (uint)360 : Convert.ToUInt32(node.InnerText));
                            break;
                        case "trackingIntervalCruise":
                            result.TrackingIntervalCruise = (node.InnerText == String.Empty ? (uint)360 : Convert.ToUInt32(node.InnerText));
                            break;
                        case "proximityOverrideDistance":
                            result.ProximityOverrideDistance = (node.InnerText == String.Empty ? 0 : Convert.ToInt32(node.InnerText));
                            break;
                        case "blockStartSpeed":
                            result.BlockStartSpeed = (node.InnerText == String.Empty ? 37 : Convert.ToInt32(node.InnerText));
                            break;
                        case "takeoffSpeed":
                            result.TakeoffSpeed = (node.InnerText == String.Empty ? 120 : Convert.ToInt32(node.InnerText));
                            break;
                        case "hoverInterval":
                            result.HoverInterval = (node.InnerText == String.Empty ? 10 : Convert.ToInt32(node.InnerText));
                            break;
                        case "landingSpeed":
                            result.LandingSpeed = (node.InnerText == String.Empty ? 92 : Convert.ToInt32(node.InnerText));
                            break;
                        case "blockEndSpeed":
                            result.BlockEndSpeed = (node.InnerText == String.Empty ? 19 : Convert.ToInt32(node.InnerText));
                            break;
                        case "lowVoltage":
                            result.LowVoltage = (node.InnerText == String.Empty ? 19.0 : Convert.ToDouble(node.InnerText));
                            break;
                        case "powerNotification":
                            // Convert.ToChar needs exactly one character: "N" works, while "NN" or
                            // text with surrounding spaces throws and fails the whole load.
                            result.PowerNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "blockNotification":
                            result.BlockNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "flightNotification":
                            // Matches the constructor default 'N' for flight events; the other
                            // notifications fall back to '.'.
                            result.FlightNotification = (node.InnerText == String.Empty ? 'N' : Convert.ToChar(node.InnerText));
                            break;
                        case "hoverNotification":
                            result.HoverNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "lowVoltageNotification":
                            result.LowVoltageNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "engineNotification":
                            result.EngineNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "cruiseNotification":
                            result.CruiseNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "cruiseMinimumSpeed":
                            result.CruiseMinimumSpeed = (node.InnerText == String.Empty ? 185 : Convert.ToInt32(node.InnerText));
                            break;
                        case "cruiseMinimumAltitude":
                            result.CruiseMinimumAltitude = (node.InnerText == String.Empty ? 15000 : Convert.ToInt32(node.InnerText));
                            break;
                        case "courseChange":
                            result.CourseChange = (node.InnerText == String.Empty ? 10 : Convert.ToInt32(node.InnerText));
                            break;
                        case "altitudeChange":
                            result.AltitudeChange = (node.InnerText == String.Empty ? 304 : Convert.ToInt32(node.InnerText));
                            break;
                        // The tag is rateOfChangeAction, but the value goes into
                        // RateOfChangeNotification.
                        case "rateOfChangeAction":
                            result.RateOfChangeNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "rateOfChangeAscent":
                            result.RateOfChangeAscent = (node.InnerText == String.Empty ? 1000 : Convert.ToInt32(node.InnerText));
                            break;
                        case "rateOfChangeDescent":
                            result.RateOfChangeDescent = (node.InnerText == String.Empty ? 1000 : Convert.ToInt32(node.InnerText));
                            break;
                        case "excessGNotification":
                            result.ExcessGNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "excessGPositive":
                            result.ExcessGPositive = (node.InnerText == String.Empty ? 9.0 : Convert.ToDouble(node.InnerText));
                            break;
                        case "excessGNegative":
                            result.ExcessGNegative = (node.InnerText == String.Empty ? 9.0 : Convert.ToDouble(node.InnerText));
                            break;
                        case "geofenceNotification":
                            result.GeofenceNotification = (node.InnerText == String.Empty ? '.' : Convert.ToChar(node.InnerText));
                            break;
                        case "abnormalPower":
                            result.AbnormalPower = (node.InnerText == String.Empty ? true : Convert.ToBoolean(node.InnerText));
                            break;
                        case "preferredBrightness":
                            result.PreferredBrightness = (node.InnerText == String.Empty ? LED_LEVEL_BRIGHT : Convert.ToInt32(node.InnerText));
                            break;
                        case "useExternalNetwork":
                            // An empty value gives true here, while the constructor default is
                            // false.
                            result.UseExternalNetworkWhenAvailable = (node.InnerText == String.Empty ? true : Convert.ToBoolean(node.InnerText));
                            break;
                        case "permissions":
                            result.Permissions = (node.InnerText == String.Empty ? 0 : Convert.ToInt32(node.InnerText));
                            break;
                        default:
                            // Unknown tags, such as the short-form tags of ConfigToXML(…, false),
                            // are logged and skipped rather than rejected, so a file with extra
                            // settings still loads.
                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WARNING: Unknown element in config xml: <" + node.Name + ">");
                            break;
                    }
                }
            }
            // These run after the loop, so they catch elements that were absent (still null) as
            // well as present but empty. SerialNumber, FactoryPort, Registration, CallSign and
            // AircraftType have no fallback and stay null when absent.
            if (result.ModemType == String.Empty || result.ModemType == null)
            {
                result.ModemType = "ISatDataPro";
            }
            // A mask of 0, whether from "01", "x0" or a missing element, becomes 7, so a loaded
            // config never has a zero mask.
            if (result.HardwareVersion == 0)
            {
                result.HardwareVersion = (int)eHardwareOptions.FlexButton | (int)eHardwareOptions.BluetoothLE | (int)eHardwareOptions.SDBoot;
            }
            if (result.ModemPort == String.Empty || result.ModemPort == null)
            {
                result.ModemPort = "/dev/ttySAC1";
            }
            if (result.BluetoothPort == String.Empty || result.BluetoothPort==null)
            {
                result.BluetoothPort = "/dev/ttyUSB0";
            }
            if (result.MessagesPath == String.Empty || result.MessagesPath == null)
            {
                // This fallback ends in '/', where the constructor default does not.
                result.MessagesPath = "/mount/sdcard/messages/";
            }
            if (result.LogPath == String.Empty || result.LogPath == null)
            {
                result.LogPath = cCommon.ROOT_PATH + "/logs/";
            }
            if (result.LogArchivePath == String.Empty || result.LogArchivePath == null)
            {
                result.LogArchivePath = "/mount/sdcard/logs/";
            }
            return result;
        }

        /// <summary>
        /// With pFullXML it writes every persisted setting under &lt;config&gt; using the tags
        /// ConfigLoadFromXML reads back. Without it, it writes a compact &lt;c&gt; form with short
        /// tags, and only while StateChanged is set; otherwise the result is just
        /// "&lt;c&gt;&lt;/c&gt;". The calibration values are written in neither form. Building the
        /// text does not clear StateChanged.
        /// </summary>
        public static string ConfigToXML(sConfig _config, bool pFullXML)
        {
            StringBuilder sb = new StringBuilder();
            if (pFullXML)
            {
                sb.Append("<config>");
                sb.Append(String.Format("<modemType>{0}</modemType>", _config.ModemType));
                // Written as "x" plus the mask (7 → "x7"), the form ConvertHardwareVersion parses
                // on load.
                sb.Append(String.Format("<hardwareVersion>x{0}</hardwareVersion>", _config.HardwareVersion));
                sb.Append(String.Format("<serialNumber>{0}</serialNumber>", _config.SerialNumber));
                sb.Append(String.Format("<modemPort>{0}</modemPort>", _config.ModemPort));
                sb.Append(String.Format("<bluetoothPort>{0}</bluetoothPort>", _config.BluetoothPort));
                sb.Append(String.Format("<factoryPort>{0}</factoryPort>", _config.FactoryPort));
                sb.Append(String.Format("<messagesPath>{0}</messagesPath>", _config.MessagesPath));
                sb.Append(String.Format("<logPath>{0}</logPath>", _config.LogPath));
                sb.Append(String.Format("<logArchivePath>{0}</logArchivePath>", _config.LogArchivePath));
                // Only Registration, CallSign and AircraftType go through SecurityElement.Escape,
                // so an '&' or '<' in them becomes an entity; ports and paths are inserted as they
                // are.
                sb.Append(String.Format("<registration>{0}</registration>", System.Security.SecurityElement.Escape(_config.Registration)));
                sb.Append(String.Format("<callSign>{0}</callSign>", System.Security.SecurityElement.Escape(_config.CallSign)));
                sb.Append(String.Format("<aircraftType>{0}</aircraftType>", System.Security.SecurityElement.Escape(_config.AircraftType)));
                sb.Append(String.Format("<fuelConsumption>{0}</fuelConsumption>", _config.FuelConsumption.ToString()));
                sb.Append(String.Format("<pilotConfig>{0}</pilotConfig>", _config.PilotConfig.ToString()));
                sb.Append(String.Format("<fixedWing>{0}</fixedWing>", _config.FixedWing.ToString()));
                sb.Append(String.Format("<numberOfEngines>{0}</numberOfEngines>", _config.NumberOfEngines.ToString()));
                sb.Append(String.Format("<externalAntenna>{0}</externalAntenna>", _config.ExternalAntenna.ToString()));
                sb.Append(String.Format("<trackingIntervalStationary>{0}</trackingIntervalStationary>", _config.TrackingIntervalStationary.ToString()));
                sb.Append(String.Format("<trackingIntervalTaxi>{0}</trackingIntervalTaxi>", _config.TrackingIntervalTaxi.ToString()));
                sb.Append(String.Format("<trackingIntervalCritical>{0}</trackingIntervalCritical>", _config.TrackingIntervalCritical.ToString()));
                sb.Append(String.Format("<trackingIntervalCruise>{0}</trackingIntervalCruise>", _config.TrackingIntervalCruise.ToString()));
                sb.Append(String.Format("<proximityOverrideDistance>{0}</proximityOverrideDistance>", _config.ProximityOverrideDistance.ToString()));
                sb.Append(String.Format("<takeoffSpeed>{0}</takeoffSpeed>", _config.TakeoffSpeed.ToString()));
                sb.Append(String.Format("<hoverInterval>{0}</hoverInterval>", _config.HoverInterval.ToString()));
                sb.Append(String.Format("<landingSpeed>{0}</landingSpeed>", _config.LandingSpeed.ToString()));
                sb.Append(String.Format("<blockStartSpeed>{0}</blockStartSpeed>", _config.BlockStartSpeed.ToString()));
                sb.Append(String.Format("<blockEndSpeed>{0}</blockEndSpeed>", _config.BlockEndSpeed.ToString()));

                sb.Append(String.Format("<lowVoltage>{0}</lowVoltage>", _config.LowVoltage.ToString()));
                sb.Append(String.Format("<cruiseNotification>{0}</cruiseNotification>", _config.CruiseNotification.ToString()));
                sb.Append(String.Format("<cruiseMinimumSpeed>{0}</cruiseMinimumSpeed>", _config.CruiseMinimumSpeed.ToString()));
                sb.Append(String.Format("<cruiseMinimumAltitude>{0}</cruiseMinimumAltitude>", _config.CruiseMinimumAltitude.ToString()));
                sb.Append(String.Format("<courseChange>{0}</courseChange>", _config.CourseChange.ToString()));
                sb.Append(String.Format("<altitudeChange>{0}</altitudeChange>", _config.AltitudeChange.ToString()));
                sb.Append(String.Format("<rateOfChangeAction>{0}</rateOfChangeAction>", _config.RateOfChangeNotification));
                sb.Append(String.Format("<rateOfChangeAscent>{0}</rateOfChangeAscent>", _config.RateOfChangeAscent.ToString()));
                sb.Append(String.Format("<rateOfChangeDescent>{0}</rateOfChangeDescent>", _config.RateOfChangeDescent.ToString()));
                sb.Append(String.Format("<powerNotification>{0}</powerNotification>", _config.PowerNotification));
                sb.Append(String.Format("<engineNotification>{0}</engineNotification>", _config.EngineNotification));
                sb.Append(String.Format("<blockNotification>{0}</blockNotification>", _config.BlockNotification));
                sb.Append(String.Format("<flightNotification>{0}</flightNotification>", _config.FlightNotification));
                sb.Append(String.Format("<hoverNotification>{0}</hoverNotification>", _config.HoverNotification));
                sb.Append(String.Format("<lowVoltageNotification>{0}</lowVoltageNotification>", _config.LowVoltageNotification));
                sb.Append(String.Format("<excessGNotification>{0}</excessGNotification>", _config.ExcessGNotification.ToString()));
                sb.Append(String.Format("<excessGPositive>{0}</excessGPositive>", _config.ExcessGPositive.ToString()));
                sb.Append(String.Format("<excessGNegative>{0}</excessGNegative>", _config.ExcessGNegative.ToString()));
                sb.Append(String.Format("<sendText>{0}</sendText>", _config.SendText.ToString()));
                sb.Append(String.Format("<sendEmail>{0}</sendEmail>", _config.SendEmail.ToString()));
                sb.Append(String.Format("<sendAttachments>{0}</sendAttachments>", _config.SendAttachments.ToString()));
                sb.Append(String.Format("<textLimit>{0}</textLimit>", _config.TextLimit.ToString()));
                sb.Append(String.Format("<geofenceNotification>{0}</geofenceNotification>", _config.GeofenceNotification));
                sb.Append(String.Format("<abnormalPower>{0}</abnormalPower>", _config.AbnormalPower.ToString()));
                sb.Append(String.Format("<preferredBrightness>{0}</preferredBrightness>", _config.PreferredBrightness.ToString()));
                sb.Append(String.Format("<useExternalNetwork>{0}</useExternalNetwork>", _config.UseExternalNetworkWhenAvailable.ToString()));
                sb.Append(String.Format("<permissions>{0}</permissions>", _config.Permissions.ToString()));
                sb.Append("</config>");
            }
            else
            {
                // Nothing in this class reads these short tags back.
                sb.Append("<c>");
                if (_config.StateChanged)
                {
                    sb.Append(String.Format("<mt>{0}</mt>", _config.ModemType));
                    sb.Append(String.Format("<hv>x{0}</hv>", _config.HardwareVersion));
                    sb.Append(String.Format("<sn>{0}</sn>", _config.SerialNumber));
                    sb.Append(String.Format("<mp>{0}</mp>", _config.ModemPort));
                    sb.Append(String.Format("<bp>{0}</bp>", _config.BluetoothPort));
                    sb.Append(String.Format("<fp>{0}</fp>", _config.FactoryPort));
                    sb.Append(String.Format("<pt>{0}</pt>", _config.MessagesPath));
                    sb.Append(String.Format("<lp>{0}</lp>", _config.LogPath));
                    // dp and dap are always written empty.
                    sb.Append(String.Format("<dp>{0}</dp>", String.Empty));
                    sb.Append(String.Format("<lap>{0}</lap>", _config.LogArchivePath));
                    sb.Append(String.Format("<dap>{0}</dap>", String.Empty));
                    sb.Append(String.Format("<r>{0}</r>", System.Security.SecurityElement.Escape(_config.Registration)));
                    sb.Append(String.Format("<cs>{0}</cs>", System.Security.SecurityElement.Escape(_config.CallSign)));
                    sb.Append(String.Format("<at>{0}</at>", System.Security.SecurityElement.Escape(_config.AircraftType)));
                    sb.Append(String.Format("<fc>{0}</fc>", _config.FuelConsumption.ToString()));
                    sb.Append(String.Format("<pc>{0}</pc>", _config.PilotConfig.ToString()));
                    sb.Append(String.Format("<fw>{0}</fw>", _config.FixedWing.ToString()));
                    sb.Append(String.Format("<ne>{0}</ne>", _config.NumberOfEngines.ToString()));
                    sb.Append(String.Format("<ea>{0}</ea>", _config.ExternalAntenna.ToString()));
                    sb.Append(String.Format("<tis>{0}</tis>", _config.TrackingIntervalStationary.ToString()));
                    sb.Append(String.Format("<tit>{0}</tit>", _config.TrackingIntervalTaxi.ToString()));
                    sb.Append(String.Format("<tic>{0}</tic>", _config.TrackingIntervalCritical.ToString()));
                    sb.Append(String.Format("<tir>{0}</tir>", _config.TrackingIntervalCruise.ToString()));
                    sb.Append(String.Format("<pd>{0}</pd>", _config.ProximityOverrideDistance.ToString()));
                    sb.Append(String.Format("<to>{0}</to>", _config.TakeoffSpeed.ToString()));
                    sb.Append(String.Format("<hi>{0}</hi>", _config.HoverInterval.ToString()));
                    sb.Append(String.Format("<ls>{0}</ls>", _config.LandingSpeed.ToString()));
                    sb.Append(String.Format("<bs>{0}</bs>", _config.BlockStartSpeed.ToString()));
                    sb.Append(String.Format("<be>{0}</be>", _config.BlockEndSpeed.ToString()));
                    
                    sb.Append(String.Format("<lv>{0}</lv>", _config.LowVoltage.ToString()));
                    sb.Append(String.Format("<cn>{0}</cn>", _config.CruiseNotification.ToString()));
                    sb.Append(String.Format("<cms>{0}</cms>", _config.CruiseMinimumSpeed.ToString()));
                    sb.Append(String.Format("<cma>{0}</cma>", _config.CruiseMinimumAltitude.ToString()));
                    sb.Append(String.Format("<cc>{0}</cc>", _config.CourseChange.ToString()));
                    sb.Append(String.Format("<ac>{0}</ac>", _config.AltitudeChange.ToString()));
                    sb.Append(String.Format("<rn>{0}</rn>", _config.RateOfChangeNotification));
                    sb.Append(String.Format("<ra>{0}</ra>", _config.RateOfChangeAscent.ToString()));
                    sb.Append(String.Format("<rd>{0}</rd>", _config.RateOfChangeDescent.ToString()));
                    sb.Append(String.Format("<pn>{0}</pn>", _config.PowerNotification));
                    sb.Append(String.Format("<en>{0}</en>", _config.EngineNotification));
                    sb.Append(String.Format("<bn>{0}</bn>", _config.BlockNotification));
                    sb.Append(String.Format("<fn>{0}</fn>", _config.FlightNotification));
                    sb.Append(String.Format("<hn>{0}</hn>", _config.HoverNotification));
                    sb.Append(String.Format("<vn>{0}</vn>", _config.LowVoltageNotification));
                    sb.Append(String.Format("<gn>{0}</gn>", _config.ExcessGNotification.ToString()));
                    sb.Append(String.Format("<gp>{0}</gp>", _config.ExcessGPositive.ToString()));
                    sb.Append(String.Format("<gv>{0}</gv>", _config.ExcessGNegative.ToString()));
                    sb.Append(String.Format("<st>{0}</st>", _config.SendText.ToString()));
                    sb.Append(String.Format("<se>{0}</se>", _config.SendEmail.ToString()));
                    sb.Append(String.Format("<sa>{0}</sa>", _config.SendAttachments.ToString()));
                    sb.Append(String.Format("<tl>{0}</tl>", _config.TextLimit.ToString()));
                    sb.Append(String.Format("<on>{0}</on>", _config.GeofenceNotification));
                    sb.Append(String.Format("<ap>{0}</ap>", _config.AbnormalPower.ToString()));
                    sb.Append(String.Format("<pb>{0}</pb>", _config.PreferredBrightness.ToString()));
                    sb.Append(String.Format("<xt>{0}</xt>", _config.UseExternalNetworkWhenAvailable.ToString()));
                    sb.Append(String.Format("<pm>{0}</pm>", _config.Permissions.ToString()));
                }
                sb.Append("</c>");
            }

            return sb.ToString();
        }


        /// <summary>
        /// if all is well, return true. if there's a save error, return false.
        /// </summary>
        public static bool ConfigSave(sConfig pConfig, string pSource)
        {
            // Order matters: falcon.cfg is copied to falcon.bak before it is overwritten, so a
            // write that fails partway leaves the previous version in falcon.bak. If the copy
            // throws, the catch returns false and falcon.cfg is not touched. The non-empty test
            // always passes for ConfigToXML(…, true), which yields at least "<config>…</config>".
            try
            {
                if ((DebugLevels & (int)eDebugLevels.Config) == (int)eDebugLevels.Config)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Saving config file from " + pSource);
                }
                String configAsXML = ConfigToXML(pConfig, true);
                if ((DebugLevels & (int)eDebugLevels.Config) == (int)eDebugLevels.Config)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Saving config file..." + configAsXML);
                }
                if (configAsXML.Trim() != String.Empty && File.Exists(CONFIG_PATH + "/falcon.cfg"))
                {   // if there's a config file, create a backup copy...
                    File.Copy(CONFIG_PATH + "/falcon.cfg", CONFIG_PATH + "/falcon.bak", true);
                }

                // The result is WriteFile's, so a sharing violation that persists through its
                // retries comes back here as false.
                return WriteFile("ConfigSave", CONFIG_PATH + "/falcon.cfg", configAsXML);
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " EXCEPTION: Failure in ConfigSave - " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Appends a two-byte checksum: the sum of all bytes as an int, put in big-endian order and
        /// cut to its low 16 bits. Example: {1, 2, 3} sums to 6 → 00 00 00 06 → appends 00 06 → {1,
        /// 2, 3, 0, 6}; a sum of 300 appends 01 2C. It writes every byte and the total to the
        /// console regardless of DebugLevels.
        /// </summary>
        public static byte[] AddChecksum(byte[] pSource)
        {
            Console.WriteLine("have got " + pSource.Length + " bytes");
            int checksum = 0;
            for (int i = 0; i < pSource.Length; i++)
            {
                Console.WriteLine("adding byte " + i + " [" + pSource[i] + "]");
                checksum += Convert.ToInt32(pSource[i]);
            }
            Console.WriteLine("have total checksum " + checksum);
            byte[] valueBytes = BitConverter.GetBytes(checksum);
            // GetBytes follows the machine's byte order. Reversing on little-endian hosts puts the
            // most significant byte first, so the last two bytes are the low 16 bits on any host.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(valueBytes);
            }
            Console.WriteLine("checksum bytes " + cCommon.ByteArrayToString(valueBytes));
            // Array.Resize allocates a new, longer array, so the caller must use the returned
            // array; the array passed in is left unchanged.
            Array.Resize(ref pSource, pSource.Length + 2);
            Console.WriteLine("resized to " + pSource.Length + " bytes");
            pSource[pSource.Length - 2] = valueBytes[valueBytes.Length - 2];
            pSource[pSource.Length - 1] = valueBytes[valueBytes.Length - 1];
            return pSource;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte with no separator: {0x0A, 0xFF} → "0aff". Null
        /// or empty input gives an empty string. HexStringToByteArray is the inverse.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            if (ba == null || ba.Length == 0)
            {
                return string.Empty;
            }
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }

        /// <summary>
        /// Encodes with Encoding.Default, which depends on the runtime and platform, not with the
        /// UTF-16 that WriteFile uses; null or empty gives an empty array. This is not the inverse
        /// of ByteArrayToString: "0a" becomes the two character codes, not one byte.
        /// </summary>
        public static byte[] StringToByteArray(string pString)
        {
            if (pString == null || pString == String.Empty)
            {
                return new byte[0];
            }
            return System.Text.Encoding.Default.GetBytes(pString);
        }

        /// <summary>
        /// Reads two hex digits per byte, in either case: "0aFF" → {10, 255}. The length must be
        /// even; with an odd length the last Substring runs past the end and throws
        /// ArgumentOutOfRangeException. A pair that is not hex throws FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(string pHexString)
        {
            if (pHexString == null || pHexString == String.Empty)
            {
                return new byte[0];
            }
            int NumberChars = pHexString.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(pHexString.Substring(i, 2), 16);
            }
            return bytes;
        }
        #endregion

        #region NON-SERIALIZED CONFIG ITEMS

        /// <summary>
        /// Ok is an alias of OK (1) and Blocked of Critical (3); Unknown (0) is the zero value.
        /// </summary>
        public enum eAntennaStatus
        {
            Unknown,
            OK,
            Warning,
            Critical,
            Ok = OK, Blocked = Critical
        }

        /// <summary>
        /// A value type, so assignment copies all three fields and changing a copy leaves the
        /// original alone. Jammed and Cut are separate flags next to the graded JammingStatus.
        /// </summary>
        public struct sAntennaStatus
        {
            public cCommon.eAntennaStatus JammingStatus;
            public bool Jammed;
            public bool Cut;
        }

        #endregion // NON-SERIALIZED CONFIG ITEMS

        #region LED STRUCTURES

        /// <summary>
        /// LED numbers start at 1 to match the LED1 to LED5 structs below; 0 names no LED.
        /// </summary>
        public enum eLED
        {
            Alert = 1,
            SatelliteSignal = 2,
            Wifi = 3,
            Bluetooth = 4,
            Power = 5
        }

        /// <summary>
        /// Off through GreenWhiteFlashing are numbered 0 to 19 implicitly, and the named colours
        /// continue explicitly from Yellow = 20 to COLOR_LIGHTBLUE = 31, so the two runs do not
        /// collide. Red, Green, Blue, White, Amber and the COLOR_ names are aliases of existing
        /// values; for example, COLOR_RED is RedSolid (3). Inserting a member before
        /// GreenWhiteFlashing would push the implicit numbers into the explicit range.
        /// </summary>
        public enum eLEDColors
        {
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
            WhiteFlashing,
            BlueWhiteFlashing,
            RedAmberFlashing,
            RedGreenFlashing,
            AmberGreenFlashing,
            GreenBlueFlashing,
            RedBlueFlashing,
            AmberBlueFlashing,
            QuietMode,
            GreenWhiteFlashing,
            Red = RedSolid, Green = GreenSolid, Blue = BlueSolid, White = WhiteSolid, Amber = AmberSolid,
            Yellow = 20,
            Cyan = 21,
            Orange = 22,
            Purple = 23,
            Pink = 24,
            Magenta = 25,
            Violet = 26,
            Teal = 27,
            Lime = 28,
            Grey = 29,
            Any = 30,
            COLOR_LIGHTBLUE = 31,
            COLOR_NONE = Off, COLOR_RED = Red, COLOR_BLUE = Blue, COLOR_WHITE = White, COLOR_YELLOW = Yellow,
            COLOR_CYAN = Cyan, COLOR_ORANGE = Orange, COLOR_PURPLE = Purple
        }

        #region LED1 - ALERT
        /// <summary>
        /// Each sLEDn struct pairs a state from its own enum with a colour. A default instance
        /// holds state 0, which is Error in all five state enums, and the colour Off.
        /// </summary>
        public struct sLED1Alert
        {
            public cCommon.eLED1State State;
            public cCommon.eLEDColors Color;
        }
        public enum eLED1State
        {
            Error,
            Off,
            NormalMode,
            AlertMode,
            EMMAlertMode,
            Flash1s = Error, Simpletrax = NormalMode, Disbatch = AlertMode, MobileContacts = EMMAlertMode
        }
        #endregion        

        #region LED2 - SATELLITE SIGNAL
        public struct sLED2SatelliteSignal
        {
            public cCommon.eLED2State State;
            public cCommon.eLEDColors Color;
        }

        /// <summary>
        /// Error is 0 and Off is 1, then the signal grades run from ZeroSignal 2 to GoodSignal 5.
        /// The SignalOne to SignalFour aliases are offset by one, so SignalOne is ZeroSignal.
        /// </summary>
        public enum eLED2State
        {
            Error,
            Off,
            ZeroSignal,
            LowSignal,
            MediumSignal,
            GoodSignal,
            FlashFull = Error, SignalOne = ZeroSignal, SignalTwo = LowSignal, SignalThree = MediumSignal, SignalFour = GoodSignal
        }
        #endregion        

        #region LED3 - WIFI
        public struct sLED3Wifi
        {
            public cCommon.eLED3State State;
            public cCommon.eLEDColors Color;
        }
        /// <summary>
        /// Off is an alias of NotReady (2) rather than a separate value, and Red is an alias of
        /// Unavailable (1).
        /// </summary>
        public enum eLED3State
        {
            Error,
            Unavailable,
            NotReady,
            Ready,
            Connected,
            MessageWaiting,
            FlashFull = Error, Red = Unavailable, DefaultEmailNotification = Unavailable, Off = NotReady, DefaultOff = Ready,
            DefaultOn = Connected, DefaultDataTransfer = MessageWaiting
        }
        #endregion                        

        #region LED4 - BLUETOOTH
        public struct sLED4Bluetooth
        {
            public cCommon.eLED4State State;
            public cCommon.eLEDColors Color;
        }
        /// <summary>
        /// Off and IDLE_OFF both mean NotPaired (1); ConnectedOn and IDLE_ON both mean Paired (2).
        /// </summary>
        public enum eLED4State
        {
            Error,
            NotPaired,
            Paired,
            MessageWaiting,
            FlashFull = Error, Off = NotPaired, IDLE_OFF = NotPaired, ConnectedOn = Paired, IDLE_ON = Paired,
            DataTransfer = MessageWaiting, DATA_TO_SEND = MessageWaiting
        }
        #endregion

        #region LED5 - POWER
        public struct sLED5Power
        {
            public cCommon.eLED5State State;
            public cCommon.eLEDColors Color;
        }
        /// <summary>
        /// ExternalPower (2) is followed by four internal levels numbered 3 to 6, from Good down to
        /// Shutdown. The Charge aliases map 75, 50 and 25 onto them in that order.
        /// </summary>
        public enum eLED5State
        {
            Error,
            Off,
            ExternalPower,
            InternalPowerGood,
            InternalPowerMedium,
            InternalPowerLow,
            InternalPowerShutdown,
            FlashFull = Error, ChargingPile = ExternalPower, Charge75 = InternalPowerGood, Charge50 = InternalPowerMedium,
            Charge25 = InternalPowerLow, AlmostDead = InternalPowerShutdown

        }
        #endregion

        #endregion

        #region FALCON-CREW MESSAGES
        /// <summary>
        /// Explicit numbers 0 to 31 with one base name each, followed by aliases. Because every
        /// base number is explicit, reordering the members changes no value. ExcessG is
        /// ExcessGPositive (22), and satellite is Submessage (31).
        /// </summary>
        public enum eFalconMessageTypeFromMobile
        {
            Position=0,
            FirmwareUpdated=1,
            Configuration=2,
            ConfigChanged=3,
            Alert=4,
            AlertCancelled=5,
            PowerUp=6,
            EngineOn=7,
            BlockStart=8,
            Takeoff=9,
            ChangeOfCourse=10,
            RateOfChangeAscent=11,
            RateOfChangeDescent=12,
            HoverStart=13,
            HoverEnd=14,
            Landing=15,
            BlockEnd=16,
            EngineOff=17,
            PowerDown=18,
            SystemInfo=19,
            UserText=20,
            UserTextNoPosition=21,
            ExcessGPositive=22,
            ExcessGNegative=23,
            LowVoltage=24,
            AbnormalLossOfPower=25,
            Marker=26,
            ECTMData=27,
            GeofenceViolation=28,
            DiagnosticError=29,
            LoadGeofences = 30,
            Submessage = 31,
            NA = Position, eDeviceDataStatusInfo = Position,
            PostFirmwareUpgrade = FirmwareUpdated,
            eSerialisedMobileConfig = Configuration,
            Config = ConfigChanged, ConfigConfirm = ConfigChanged,
            AlertModeOn = Alert,
            AlertCancel = AlertCancelled, AlertModeOff = AlertCancelled,
            Power = PowerUp,
            TakeOff = Takeoff,
            CourseChange = ChangeOfCourse,
            ROCAscent = RateOfChangeAscent, RateOfAscent = RateOfChangeAscent,
            ROCDescent = RateOfChangeDescent, RateOfDescent = RateOfChangeDescent,
            Sysinfo = SystemInfo, Acknowledge = SystemInfo,
            TXT = UserText, SuccessfullPollWithData = UserText,
            TXTOnly = UserTextNoPosition, SuccessfullPollWithNoData = UserTextNoPosition,
            ExcessG = ExcessGPositive,
            AbnormalPowerLoss = AbnormalLossOfPower,
            SpecialMarker = Marker,
            EctmData = ECTMData,
            GeofenceExcursion = GeofenceViolation,
            SystemDiagnosticError = DiagnosticError,
            RequestGeofences = LoadGeofences,
            SubTypedMessage = Submessage, satellite = Submessage
        }
        
        /// <summary>
        /// Unknown is -1, so a zero value is StatusRequest, not "none", and a zero-initialised
        /// field reads as a status request. Ok is an alias of AlertRequest (9).
        /// </summary>
        public enum eFalconMessageTypeFromDevice
        {
            Unknown=-1,
            StatusRequest=0,
            CurrentConfig=1,
            Reconfigure=2,
            ResetToFactory=3,
            PositionRequest=4,
            SendText=5,
            SendMarker=6,
            SendECTM=7,
            MessageList=8,
            AlertRequest=9,
            DepartureInfo=10,
            ArrivalInfo=11,
            WBInfo=12,
            PrepareUpgrade=13,
            ReceiveFile=14,
            CompleteUpgrade=15,
            CurrentGeofences=16,
            ReloadGeofences=17,
            MedicalInfo=18,
            MessageStatus=19,
            MarkerList=20,
            FlightTimesInfo=21,
            CompleteFolioInfo=22,
            SendStatusInfo=23,
            Reinitialize=24,
            BluetoothResponseAcknowledged=25,
            ResendMessageFrame=26,
            PaymentRequest=27,
            // request types (the type attribute of a <command>) and original types of queued messages
            None = Unknown, NONE = Unknown, unknown = Unknown,
            eDeviceDataStatus = StatusRequest,
            eDeviceGetConfig = CurrentConfig, GetConfiguration = CurrentConfig,
            eDeviceDataConfigUpdate = Reconfigure, ConfigConfirmationAcknowledge = Reconfigure,
            eDeviceDataResetToFactory = ResetToFactory,
            eDeviceReportNow = PositionRequest, SendPosition = PositionRequest,
            eDeviceDataSendText = SendText,
            eDeviceDataSendMarker = SendMarker,
            eDeviceSendECTM = SendECTM, ECTMtoServer = SendECTM,
            eDeviceDataMessageList = MessageList,
            eDeviceDataAlert = AlertRequest, Ok = AlertRequest,
            eDeviceDataDepartureInfo = DepartureInfo, SendDepartureInfo = DepartureInfo,
            eDeviceDataArrivalInfo = ArrivalInfo, ArrivalInfotoServer = ArrivalInfo,
            eDeviceDataWBInfo = WBInfo, WBInfotoServer = WBInfo,
            eDeviceDataPrepareUpgrade = PrepareUpgrade,
            eDeviceDataReceiveFile = ReceiveFile,
            eDeviceDataCompleteUpgrade = CompleteUpgrade,
            eDeviceDataCurrentGeofences = CurrentGeofences,
            eDeviceDataReloadGeofences = ReloadGeofences, GeofenceList = ReloadGeofences,
            eDeviceDataMedicalInfo = MedicalInfo, MedicalInfotoServer = MedicalInfo,
            eDeviceDataMessageStatusInfo = MessageStatus,
            eDeviceDataGetMarkerList = MarkerList,
            eDeviceDataFlightTimesInfo = FlightTimesInfo,
            eDeviceDataCompleteFolioInfo = CompleteFolioInfo, SendCFI = CompleteFolioInfo,
            eDeviceDataSendStatusInfo = SendStatusInfo, Registrations = SendStatusInfo,
            eDeviceDataReinitialize = Reinitialize,
            eBTAcknowledged = BluetoothResponseAcknowledged,
            eDeviceDataResendMessageFrame = ResendMessageFrame
        }

        /// <summary>
        /// The second block takes its values from eFalconMessageTypeToDevice through int casts, and
        /// those overlap this enum's own values. Reconfigure is 3 like CustomText, ResetToFactory 4
        /// like Registration, SendPosition 5 like CurrentConfig, and SendText 6 like Markers. A
        /// value of 3 therefore cannot show which meaning was meant, and ToString may return either
        /// name.
        /// </summary>
        public enum eFalconMessageTypeToMobile
        {
            Unknown=-1,
            Poll=0,
            Config=1,
            SystemInfoRequest=2,
            CustomText=3,
            Registration = 4,
            CurrentConfig=5,
            Markers=6,
            Geofences=7,
            PaymentRequestResponse=8,
            // satellite message types
            eDeviceDataStatusResponse = Poll,
            eDeviceDataConfigUpdateResponse = Config,
            eDeviceDataFirmwareUpdateResponse = SystemInfoRequest,
            eDeviceDataTextFromUserResponse = CustomText, Configuration = CustomText,
            eDeviceDataMobileDetailsResponse = Registration,
            eDeviceDataRequestPendingResponse = CurrentConfig,
            eDeviceDataMapMarkersResponse = Markers,
            eDeviceDataGeofencesResponse = Geofences,
            eDeviceDataPaymentRequestResponse = PaymentRequestResponse,
            // response types of an <fbto> to the device (values of eFalconMessageTypeToDevice)
            Reconfigure = (int)eFalconMessageTypeToDevice.ReconfigureResponse,
            ResetToFactory = (int)eFalconMessageTypeToDevice.ResetResponse,
            SendPosition = (int)eFalconMessageTypeToDevice.PositionResponse,
            SendText = (int)eFalconMessageTypeToDevice.SendTextResponse,
            MessageList = (int)eFalconMessageTypeToDevice.MessageListResponse,
            SendDepartureInfo = (int)eFalconMessageTypeToDevice.DepartureInfoResponse,
            GeofenceList = (int)eFalconMessageTypeToDevice.CurrentGeofencesResponse,
            UploadGeofences = (int)eFalconMessageTypeToDevice.ReloadGeofencesResponse,
            MessageStatus = (int)eFalconMessageTypeToDevice.MessageStatusResponse,
            FlightTimesInfo = (int)eFalconMessageTypeToDevice.FlightTimesInfoResponse,
            SendCFI = (int)eFalconMessageTypeToDevice.CompleteFolioInfoResponse
        }

        /// <summary>
        /// From StatusResponse through ReinitializeResponse, each value is one above its request in
        /// eFalconMessageTypeFromDevice; for example, PositionRequest 4 → PositionResponse 5.
        /// ResendMessageFrameResponse and PaymentRequestResponse share their requests' numbers, 26
        /// and 27, and ErrorResponse takes 0.
        /// </summary>
        public enum eFalconMessageTypeToDevice
        {
            ErrorResponse=0,
            StatusResponse=1,
            CurrentConfigResponse=2,
            ReconfigureResponse=3,
            ResetResponse=4,
            PositionResponse=5,
            SendTextResponse=6,
            SendMarkerReponse=7,
            SendECTMResponse=8,
            MessageListResponse=9,
            AlertResponse=10,
            DepartureInfoResponse=11,
            ArrivalInfoResponse=12,
            WBInfoResponse=13,
            PrepareUpgradeResponse=14,
            ReceivedFileResponse=15,
            CompleteUpgradeResponse=16,
            CurrentGeofencesResponse=17,
            ReloadGeofencesResponse=18,
            MedicalInfoResponse=19,
            MessageStatusResponse=20,
            MarkerListResponse=21,
            FlightTimesInfoResponse=22,
            CompleteFolioInfoResponse=23,
            SendStatusInfoResponse=24,
            ReinitializeResponse=25,
            ResendMessageFrameResponse=26,
            PaymentRequestResponse=27,
            SendMarker = SendMarkerReponse,
            ECTMtoServer = SendECTMResponse,
            ArrivalInfotoServer = ArrivalInfoResponse,
            WBInfotoServer = WBInfoResponse,
            UpgradePreparedtoServer = PrepareUpgradeResponse,
            UpgradeFiletoServer = ReceivedFileResponse,
            UpgradeCompletedtoServer = CompleteUpgradeResponse,
            MedicalInfotoServer = MedicalInfoResponse,
            MarkerlisttoServer = MarkerListResponse,
            InfotoServer = SendStatusInfoResponse,
            Reinitializehardware = ReinitializeResponse,
            ResendtoServer = ResendMessageFrameResponse,
            SentPaymentRequestResult = PaymentRequestResponse
        }

        /// <summary>
        /// Values 0 to 3 with None as the zero value. RequestedConfiguration shares 1 with
        /// ModemReset.
        /// </summary>
        public enum eFalconSubMessageTypeFromMobile
        {
            None = 0,
            ModemReset = 1,
            EMMAlertActive = 2,
            EMMAlertReset = 3,
            NA = None, NONE = None, NotApplicable = None, Undefined = None,
            RequestedConfiguration = ModemReset,
            carbonMonoxide2 = EMMAlertActive, carbonMonoxide3 = EMMAlertReset
        }


        #endregion // FALCON-CREW MESSAGES

        #region FLIGHT AND VOLTAGE STATUS
        /// <summary>
        /// Starts at 1, so 0 is unnamed. Critical is 1 and Low is 4, and Emergency, Force and
        /// eEMMAlert all share Critical's value.
        /// </summary>
        public enum ePriority
        {
            Critical = 1, 
            High = 2, 
            Normal = 3,
            Low = 4,
            Emergency = Critical, Force = Critical, eEMMAlert = Critical,
            Urgent = High,
            normal = Normal
        }
        #endregion

        #region VOLTAGE STUFF AND FLIGHT PHASES... AND UGLY FLIGHT STATUS GATHERING
        public const int FLIGHT_PHASE_STATIONARY = 5;  // ft, used to indicate 'stationary' - below this limit for I4A support

        /// <summary>
        /// Falling is 0, Static 1 and Rising 2; NoChange and Same are aliases of Static.
        /// </summary>
        public enum eVoltageDelta
        {
            Falling,
            Static,
            Rising,
            NoChange = Static, Same = Static
        }

        /// <summary>
        /// NotConfigured is -1, so the implicit numbering starts Stationary at 0 and runs to Hover
        /// at 7, matching the numbers in the member comments. Frozen is fixed at 8, and the
        /// trailing aliases change no numbering.
        /// </summary>
        public enum eFlightPhase
        {
            NotConfigured = -1,
            Stationary, //0 indicates engines off and fuel transfer back to tank
            Taxi, //1 indicates rotor or prop on ground (may be moving or still) or jet moving at speed below takeoff condition on ground
            Takeoff,//2, indicates rotor or prop in the air, jet above ground or transitioning to forward flight
            Climb,//3, helo climb or fwing climb
            Cruise,//4, rotor or prop or jet in forward flight
            Descent,//5, reducing altitude approaching landing
            Landing,//6 rotor or prop or jet rotating above ground or slowing to taxi
            Hover, //7 helo rotor in the air move less than 40 ft and less than 5kts...
            Frozen = 8,
            Unknown = NotConfigured,
            Ground = Taxi,
            FlightStarting = Takeoff,
            Ascent = Climb,
            Decent = Descent
        }

        #endregion // VOLTAGE STUFF AND FLIGHT PHASES


        #region EXIT CODES
        /// <summary>
        /// Numbered 0 to 4 in declaration order. ERROR is an alias of Failure (2), and Shutdown has
        /// no alias.
        /// </summary>
        public enum eExitCodes
        {
            Normal, // no action required
            Restart, // just restart
            Failure, // restart with wait
            Shutdown,
            Passthru,
            NORMAL = Normal, RESTART = Restart, ERROR = Failure, PASSTHRU = Passthru
        }

        #endregion // EXIT CODES

        #region DIAGNOSTICS

        #region BUTTONS AND LEDS + CURRENT & VOLTAGE STATES
        #region BUTTONS
        /// <summary>
        /// Normal is an alias of None (0).
        /// </summary>
        public enum eButtonState
        {
            None,
            Pressed,
            Held,
            Normal = None
        }

        /// <summary>
        /// One bit per button, so buttons pressed together combine: AlertPressed | PowerPressed = 1
        /// + 16 = 17. Each bit is 1 &lt;&lt; (eLED number − 1); for example, the Wi-Fi LED 3 gives
        /// bit 4.
        /// </summary>
        public enum eButtonStates
        {
            AlertPressed = 1,
            SatelliteSignalPressed = 2,
            WifiPressed = 4,
            BluetoothPressed = 8,
            PowerPressed = 16
        }
        #endregion


        #endregion // BUTTONS AND LEDS + CURRENT & VOLTAGE STATES

        #region SHUTDOWN AND POLL TIMES
        public const int QUEUE_SHUTDOWN_TIMEOUT = 15; //  seconds
        #endregion

        /// <summary>
        /// Bit flags 1 to 32 that can be ORed into a single error word. None and AllOK are 0, so a
        /// word of 0 has no error bits set.
        /// </summary>
        public enum eDiagnosticError
        {
            None = 0,
            Modem = 1,
            ModemConfig = 2,
            Battery = 4,
            InternalStorage = 8,
            Bluetooth = 16,
            Antenna = 32,
            AllOK = None,
            ModemSerialNo = Modem,
            InvalidModemSettings = ModemConfig,
            BatteryChargeLow = Battery,
            InternalStorageError = InternalStorage,
            BluetoothRange = Bluetooth,
            IncorrectAntenna = Antenna
        }

        // masks over the eDiagnosticError bits (DiagnosticsOK)
        public enum eDiagnostics
        {
            /// <summary>
            /// AnyDiagError ORs all six error bits, 1+2+4+8+16+32 = 63, so (word &amp; 63) != 0
            /// detects any of them. SignalError and ApiUnavailable are the single bits 1 and 2.
            /// </summary>
            SignalError = eDiagnosticError.Modem,
            ApiUnavailable = eDiagnosticError.ModemConfig,
            AnyDiagError = eDiagnosticError.Modem | eDiagnosticError.ModemConfig | eDiagnosticError.Battery | eDiagnosticError.InternalStorage | eDiagnosticError.Bluetooth | eDiagnosticError.Antenna
        }

        // notification settings of sConfig ('.' none, 'L' log only, 'N' send)
        public static class eNotificationType
        {
            /// <summary>
            /// Plain char constants in a static class rather than an enum, so they compare directly
            /// with sConfig's char notification settings.
            /// </summary>
            public const char None = '.';
            public const char Send = 'N';
        }

        /// <summary>
        /// Unknown (0) is what a new sConnectedDevice holds.
        /// </summary>
        public enum eConnectedDeviceType
        {
            Unknown,
            FalconCrew,
            PaymentPortal
        }

     
        #endregion

        #region ALERT LEVELS
        /// <summary>
        /// Ordered from None (0) to Alert (3), so alert levels compare by value.
        /// </summary>
        public enum eEMMAlertLevel
        {
            None,
            WarningLevel1,
            WarningLevel2,
            Alert
        }

        public const int EMM_INTERVAL = 300;
        public const int CO2STEL = 30000;
        public const int CO2TWA = 15000;
        public const int NH3STEL = 25;
        public const int NH3TWA = 15;

        public const uint ALERT_INTERVAL=30; // seconds
        /// <summary>
        /// The default TextLimit of 6000 stays below this 6300-byte part size.
        /// </summary>
        public const int MAX_MESSAGE_PART_SIZE = 6300; // bytes
        #endregion

        #region VOLTAGE AND POLLING TIMES

        public const int VOLTAGE_AVERAGE_SECONDS = 5; // number of seconds to average voltage
        /// <summary>
        /// Also the pause between WriteFile's sharing-violation retries.
        /// </summary>
        public const int HEARTBEAT_MS = 500;
        public const int QUEUE_MS = 5000; // how frequently to check the transmit and receive queues
        public const int REFRESH_MS = 1000; // how frequently to refresh the timestamp crew and check proximity alert states
        public const int GFORCE_MS = 200;  // sampler for GPS updates

        public const int HELICOPTER_TAKEOFF_ALTITUDE_CHANGE = 50; // ft
        public const int HELICOPTER_HOVER_SPEED_MINIMUM = 5; // kts

        public const int FIXEDWING_SPEED_MINIMUM = 20; // kts

        // time for how long a button to be held to register a toggle by the device
        public const Double BUTTON_HOLD_ALERT = 2.0;
        /// <summary>
        /// Every button uses the same 2.0 hold time, but each has its own constant so one can be
        /// changed without affecting the others.
        /// </summary>
        public const Double BUTTON_HOLD_ANTENNA = 2.0;
        public const Double BUTTON_HOLD_SATELLITE = 2.0;
        public const Double BUTTON_HOLD_BLUETOOTH = 2.0;
        public const Double BUTTON_HOLD_POWER = 2.0;
        public const int ALERT_DEBOUNCE = 5000; // ms

        public const char SIN = (char)128;
        public const byte END_OF_MESSAGE = 3;

        #endregion

        #region SHUTDOWN VALUES
        public const Double SHUTDOWN_EXTERNAL_VOLTAGE = 9.0; // V, if there is a falcon logic board use this value.
        public const Double SHUTDOWN_INTERNAL_VOLTAGE = 3.0; // V, if there is a falcon logic 2 board use this value.

        #endregion // SHUTDOWN VALUES

        #region QUIET MODE

        public const int QUIET_MODE_COUNTDOWN = 120; //seconds
        public const int QUIET_MODE_BLIP = 15; // seconds

        /// <summary>
        /// Wi-Fi waits ten times as long as Bluetooth: 1200 s against 120 s.
        /// </summary>
        public const int BLUETOOTH_TIMEOUT = 120; // seconds
        public const int WIFI_TIMEOUT = 1200; // seconds

        public const int BLUETOOTH_ACKNOWLEDGE_TIMEOUT = 15; // seconds

        #endregion

    }
}
