/*
 * Declares the shared static state of the cLogicLayer partial class, along with two helpers. The
 * state covers power-up and voltage sampling, modem and satellite status, flight-phase positions,
 * button and LED state, the four message queues, and logging names and locks. MessageTypeToString
 * turns an outbound message type into a display label, and RunCommandScript starts an external
 * process from a single command string without waiting for it. Every field is static, so all parts
 * of the partial class, and other classes for the public ones, read and write the same values.
 * Static initializers in this file run in textual order, which the voltage arrays depend on.
 */
using System;
using System.Timers;
using System.Net.Sockets;
using System.Diagnostics;
using System.Xml.Xsl;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace rendara
{
    public static partial class cLogicLayer
    {
        private static string _messageEvent = string.Empty;

        private static bool _firstPowerUp = true;
        private static int _debug = 0;
        public static bool RestartQuit = false;
        public static bool ShutdownOnExit = true;
        private static bool _consoleOut = false;
        private static bool _passthruMode = false;
        private static bool _upgrading = false;
        /// <summary>
        /// Public and not readonly, so other code can change the port base at run time.
        /// </summary>
        public static int WIFI_SOCKET_START_PORT = 13000;
        public static int WIFI_SOCKET_HTTPS = 443;
        public static int HighestActivePortNumber = 0;// Highest Wifi port number attached to an active connection

        private static cCommon.ePowerMode _powerMode = cCommon.ePowerMode.Unknown;
        private static bool _shutdownInProgress = false;
        public static bool ShutdownComplete = false;
        private static DateTime _timeout = DateTime.MinValue;
        //2016-09-09 comms changes
        private static DateTime _lastSignalCheck = DateTime.MinValue;
        private static bool _correctedTime = false;
        /// <summary>
        /// Both start as the UTC time at which the class is first initialized; RunCommandScript
        /// prints _satelliteTime as the timestamp of its error line.
        /// </summary>
        private static DateTime _startTime = DateTime.UtcNow;
        private static DateTime _satelliteTime = DateTime.UtcNow;
        private static DateTime _satelliteTimeBasemark = DateTime.MinValue;
        private static int _reInitModem = 0;
        private static int _reInitModemGPS = 0;
        //Power up;
        private static double _startVoltage = 0;
        private static bool _warnedVoltage = false;
        private static bool _voltageStable = false;
        private static bool _engineRunning = false;
        private static cCommon.eVoltageDelta _voltageDelta = cCommon.eVoltageDelta.NoChange;
        private static cGPSDatum _engineStarted = new cGPSDatum();
        private static cGPSDatum _engineStopped = new cGPSDatum();
        /// <summary>
        /// Convert.ToInt32 rounds 5.0 / 0.2 to 25, which covers five seconds of readings. This
        /// declaration must stay above _voltages and _ambient, because their sizes read it during
        /// initialization, and placed below them it would still be 0.
        /// </summary>
        private static int _voltageReadings = Convert.ToInt32(5.0 / 0.2); // Readings taken every 200 milliseconds
        private static double[] _voltages = new double[_voltageReadings];
        private static double[] _ambient = new double[_voltageReadings];
        //2016-08-09 wifi monitoring
        public static bool MonitorWifi = true;
        //2016-12-14 bluetooth monitoring
        public static bool MonitorBluetooth = true;
        //Diagnostics
        public static int _diagResult = 0;
        public static bool _diagRun = false;
        //Data comms
        private static string _modemSerial = string.Empty;
        private static cCommon.eModemTypes _modemType = cCommon.eModemTypes.None;
        private static int _modemBaudRate = cCommon.BAUD_9600;
        private static string _modemFirmwareRevision = string.Empty;
        private static string _modemHardwareRevision = string.Empty;
        private static string _modemDetails = string.Empty;
        /// <summary>
        /// A readonly lock object, so every lock on it guards modem access with the same instance
        /// for the life of the process.
        /// </summary>
        private static readonly object _lockModem = new object();
        private static bool _modemActive = false;
        private static int _iridiumMOMSN = 0;
        private static int _iridiumMTMSN = 0;
        private static int _iridiumMTLength = 0;
        private static int _iridiumMTQueued = 0;
        private static bool _wifiConnect = false;
        private static bool _wifiAvailable = false;
        private static bool _bluetoothPaired = false;
        private static bool _deviceHasExternalNetwork = false;
        private static bool _fullMessageSent = false;
        private static bool _transmitSystemError = false;
        private static int _registrationStarted = Int32.MaxValue;
        //2018-06-07
        private static double _satelliteSignal = 0;
        private static bool _satelliteLocked = false;
        private static int _currentTrafficChannelId = 0;
        private static int _currentDoppler = 0;
        private static int _currentBeam = 0;
        private static bool _modemReset = false;
        private static bool _hadSatelliteLock = false;
        /// <summary>
        /// Starts as the text "No Response" rather than an empty string.
        /// </summary>
        private static string _satelliteState = "No Response";
        private static string _satelliteTrace = string.Empty;
        private static cCommon.sAntennaStatus _antennaStatus = new cCommon.sAntennaStatus();
        private static uint _activeTrackingInterval = 0;
        private static int _nextPositionTrigger = Int32.MaxValue;
        private static cCommon.eFlightPhase _flightPhase = cCommon.eFlightPhase.Unknown;
        /// <summary>
        /// These three start as null, unlike the _reported datums below, which start as empty
        /// instances, so readers of these fields have to handle null.
        /// </summary>
        private static cGPSDatum _blockStart = null; //2019-01-04
        private static cGPSDatum _blockEnd = null;  //2019-01-04
        private static cGPSDatum _hoverStart = null;
        private static cCommon.sConfig _config = new cCommon.sConfig(false);
        private static int _artificialSpeed = -1;
        private static int _artificialAltitude = -1;
        private static bool _geofenceViolation = false;
        //Current messaging
        private static cGPSDatum _reportedBlockStart = new cGPSDatum();
        private static cGPSDatum _reportedTakeoff = new cGPSDatum();
        private static cGPSDatum _reportedLanding = new cGPSDatum();
        private static cGPSDatum _reportedBlockEnd = new cGPSDatum();
        //internal button clicks
        private static DateTime _lastAlertPressed = DateTime.MinValue;
        /// <summary>
        /// The buttons come in five sets of fields: alert, satellite signal, wifi, bluetooth and
        /// power, in the same order as the LED structs. Each set has a last-press time starting at
        /// DateTime.MinValue, a press count starting at 0 and a state starting at Normal.
        /// </summary>
        private static DateTime _lastSatelliteSignalPressed = DateTime.MinValue;
        private static DateTime _lastWifiPressed = DateTime.MinValue;
        private static DateTime _lastBluetoothPressed = DateTime.MinValue;
        private static DateTime _lastPowerPressed = DateTime.MinValue;
        private static int _pressCountAlert = 0;
        private static int _pressCountSatelliteSignal = 0;
        private static int _pressCountWifi = 0;
        private static int _pressCountBluetooth = 0;
        private static int _pressCountPower = 0;
        private static cCommon.eButtonState _buttonStateAlert = cCommon.eButtonState.Normal;
        private static cCommon.eButtonState _buttonStateSatelliteSignal = cCommon.eButtonState.Normal;
        private static cCommon.eButtonState _buttonStateWifi = cCommon.eButtonState.Normal;
        private static cCommon.eButtonState _buttonStateBluetooth = cCommon.eButtonState.Normal;
        private static cCommon.eButtonState _buttonStatePower = cCommon.eButtonState.Normal;

        //2018-12-04
        private static cGPSDatum _startPos = new cGPSDatum();
        private static bool _startPositionSent = false;
        private static cGPSDatum _iridiumPos = new cGPSDatum();
        //2020-05-28
        private static cGPSDatum _currentPos = new cGPSDatum();
        private static cGPSDatum _previousPos = new cGPSDatum();
        private static cGPSDatum _previousPosForCruise = new cGPSDatum();

        /// <summary>
        /// Starts at double.MinValue, a value that no real temperature reading takes.
        /// </summary>
        private static double _temperature = double.MinValue;
        private static bool _proximityLock = false;
        private static bool _isDaytime = true;

        //Incoming and outgoing queues
        public static cFromMobileMessageQueue OutgoingQueue = null; //Messages to device;
        /// <summary>
        /// All four queues, including OutgoingQueue above, are null until something assigns them,
        /// so they have to be created before any message is queued or read.
        /// </summary>
        public static cFromMobileMessageQueue CompletedQueue = null; // Messages sent;
        public static cToMobileMessageQueue IncomingQueue = null;  // Messages received from device;
        public static cToMobileMessageQueue ReceivedQueue = null; // Messages forwarded to router;

        //USB storage
        private static cEMMDeviceArray EMMDevices =  null;
        private static bool _usbMounted = false;

        //Alerting
        //Alert buttons confirmation
        private static bool _alertMode = false;
        public static bool EMMAlertMode = false;
        private static DateTime _lastAlertHoldEvent = DateTime.MinValue;
        private static bool _acknowledged = false;
        private static int _messageCycle = 0;
        /// <summary>
        /// Counting starts at 1, not 0.
        /// </summary>
        private static int _sessionMessageNumber = 1;

        //2016-09-15
        private static int _ledBrightnessLevel = cCommon.LED_LEVEL_BRIGHT;

        //New LED interface
        private static cCommon.sLED1Alert _led1Alert = new cCommon.sLED1Alert();
        private static cCommon.sLED2SatelliteSignal _led2SatelliteSignal = new cCommon.sLED2SatelliteSignal();
        private static cCommon.sLED3Wifi _led3Wifi = new cCommon.sLED3Wifi();
        private static cCommon.sLED4Bluetooth _led4Bluetooth = new cCommon.sLED4Bluetooth();
        private static cCommon.sLED5Power _led5Power = new cCommon.sLED5Power();
        /// <summary>
        /// Both start at DateTime.MaxValue, a time the clock never reaches.
        /// </summary>
        private static DateTime _quietModeTrigger = DateTime.MaxValue;
        private static DateTime _quietModeNextBlip = DateTime.MaxValue;

        public static bool AutoDebugModem = false;
        public static string _usbLogName = string.Empty;
        public static string _dataLogName = string.Empty;
        /// <summary>
        /// Public and readonly, so code in any class can lock this same object around log writes.
        /// </summary>
        public static readonly object _logWriter = new object();

        //2018-09-14 - Authority to suicide
        public static bool AllowSuicide = true;

        /// <summary>
        /// Sized 32 and 16 bytes, the lengths of a 256-bit key and a 128-bit IV.
        /// </summary>
        private static byte[] _rijnKey = new byte[32];
        private static byte[] _rijnIV = new byte[16];

        /// <summary>
        /// Maps each listed outbound type to a fixed upper-case label. Types without a case, such
        /// as SubTypedMessage, fall through to the default.
        /// </summary>
        public static string MessageTypeToString(cCommon.eFalconMessageTypeFromMobile pMessageType)
        {
            switch (pMessageType)
            {
                case cCommon.eFalconMessageTypeFromMobile.Position:
                    return "POSITION";
                case cCommon.eFalconMessageTypeFromMobile.FirmwareUpdated:
                    return "FIRMWARE UPDATED";
                case cCommon.eFalconMessageTypeFromMobile.Configuration:
                    return "CONFIGURATION";
                case cCommon.eFalconMessageTypeFromMobile.ConfigChanged:
                    return "CONFIG CHANGED";
                case cCommon.eFalconMessageTypeFromMobile.Alert:
                    return "ALERT";
                case cCommon.eFalconMessageTypeFromMobile.AlertCancel:
                    return "ALERT CANCEL";
                case cCommon.eFalconMessageTypeFromMobile.PowerUp:
                    return "POWER UP";
                case cCommon.eFalconMessageTypeFromMobile.EngineOn:
                    return "ENGINE ON";
                case cCommon.eFalconMessageTypeFromMobile.BlockStart:
                    return "BLOCK START";
                case cCommon.eFalconMessageTypeFromMobile.Takeoff:
                    return "TAKEOFF";
                case cCommon.eFalconMessageTypeFromMobile.CourseChange:
                    return "CHANGE OF COURSE";
                case cCommon.eFalconMessageTypeFromMobile.ROCAscent:
                    return "ROC ASCENT";
                case cCommon.eFalconMessageTypeFromMobile.ROCDescent:
                    return "ROC DESCENT";
                case cCommon.eFalconMessageTypeFromMobile.HoverStart:
                    return "HOVER START";
                case cCommon.eFalconMessageTypeFromMobile.HoverEnd:
                    return "HOVER END";
                case cCommon.eFalconMessageTypeFromMobile.Landing:
                    return "LANDING";
                case cCommon.eFalconMessageTypeFromMobile.BlockEnd:
                    return "BLOCK END";
                case cCommon.eFalconMessageTypeFromMobile.EngineOff:
                    return "ENGINE OFF";
                case cCommon.eFalconMessageTypeFromMobile.PowerDown:
                    return "POWER DOWN";
                case cCommon.eFalconMessageTypeFromMobile.Sysinfo:
                    return "SYSINFO";
                case cCommon.eFalconMessageTypeFromMobile.TXT:
                    return "TXT";
                case cCommon.eFalconMessageTypeFromMobile.TXTOnly:
                    return "TXT ONLY";
                case cCommon.eFalconMessageTypeFromMobile.ExcessG:
                    return "EXCESS G";
                case cCommon.eFalconMessageTypeFromMobile.ExcessGNegative:
                    return "EXCESS G NEGATIVE";
                case cCommon.eFalconMessageTypeFromMobile.LowVoltage:
                    return "LOW VOLTAGE";
                case cCommon.eFalconMessageTypeFromMobile.AbnormalPowerLoss:
                    return "ABNORMAL POWER LOSS";
                case cCommon.eFalconMessageTypeFromMobile.Marker:
                    return "MARKER";
                case cCommon.eFalconMessageTypeFromMobile.EctmData:
                    return "ECTM DATA";
                case cCommon.eFalconMessageTypeFromMobile.SystemDiagnosticError:
                    return "SYSTEM DIAGNOSTIC ERROR";
                case cCommon.eFalconMessageTypeFromMobile.GeofenceViolation:
                    return "GEOFENCE VIOLATION";
                default:
                    // The label carries the numeric value, so a value of 99 gives "UNKNOWN (99)".
                    return "UNKNOWN (" + Convert.ToInt32(pMessageType).ToString() + ")";
            };
        }
        /// <summary>
        /// Starts the process and returns straight away without waiting for it to exit. Any failure
        /// to start it, such as an executable that is not found, is written to the console and not
        /// rethrown.
        /// </summary>
        private static void RunCommandScript(string pCommand)
        {
            try
            {
                WriteDebugLog("Running command line instruction: " + pCommand, cCommon.eDebugLevels.normal);
                string _cmd = pCommand;
                string _args = string.Empty;
                // Splits at the first space only: "shutdown -h now" runs "shutdown" with arguments
                // "-h now", and a command path that contains a space would be split inside the
                // path.
                if (pCommand.Contains(" "))
                {
                    _cmd = pCommand.Substring(0, pCommand.IndexOf(" "));
                    _args = pCommand.Substring(pCommand.IndexOf(" ") + 1);
                }
                // Disposing releases only the Process handle, and the started program keeps
                // running. The null-conditional covers Process.Start returning null when no new
                // process is started.
                System.Diagnostics.Process.Start(_cmd, _args)?.Dispose();
            }
            catch (Exception eException)
            {
                // Uses _satelliteTime as the timestamp rather than the current clock.
                Console.WriteLine(cLogicLayer._satelliteTime.ToString() + ": ERROR: Exception in RunCommandScript - " + eException.ToString());
            }
        }
    }
}
