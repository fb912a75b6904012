using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Thread = System.Threading.Thread;
using Timer = System.Timers.Timer;

namespace rendara
{
    /// <summary>
    /// This class is responsible for front facing final interfacing with the UI and the data layer to interface with the DAL to make the whole system work.
    /// The naming conventions are consciously loose to make calling the API with respect to the view / UI description of properties.
    /// Every attempt has been made to use the correct conventions.  Unless the nuance of information falls into low risk loss categories such as 
    /// proper rounding up or down of a variable for example.
    /// </summary>
    public static partial class cLogicLayer
    {
        #region VARIABLES

        private static bool _inBlock;
        private static bool _hasFlown;
        private static bool _inFlight;
        private static bool _inHover;
        private static cGeofences _geofences;
        private static cMarkers _markers;
        private static cHardwareAPI.sAccelerometer _currentG;
        private static cHardwareAPI.sAccelerometer _previousG;
        private static cHardwareAPI.sVoltage _previousVoltage;
        /// <summary>
        /// Together with _previousVoltage.External, zero here means no previous voltage is
        /// recorded.
        /// </summary>
        private static int _previousVoltageTimestamp;
        private static cHardwareAPI.sVoltage _currentVoltage;
        public static cModemQueue ModemQueue;
        public static cBluetoothIncomingQueue BluetoothQueue;
        public static Dictionary<string, cWifiIncomingQueue> WifiQueues;

        private static int _ambientLightLevel;
        private static bool _quietMode;

        public const int SUICIDE_TIMEOUT = 300000;
        private static Thread iridiumGPSListener;
        /// <summary>
        /// volatile so a read on another thread sees the latest write rather than a cached value.
        /// </summary>
        private static volatile bool _stopGPSListener;

        /// <summary>
        /// If the debug flag is one (1) - then there is debug logging output to a unique date named file in the logs folder.  
        /// If the debug flag is set to zero (0) - there as no debug logging output.
        /// </summary>

        /// <summary>
        /// Debug flag set true when the API is run from the command line.
        /// </summary>


        /// <summary>
        /// Array to hold values for power testing in honeycomb.
        /// </summary>

        /// <summary>
        /// Holds the results of the diagnostics at startup. 0 if no errors detected in order that they are listed in an enumerator.
        /// </summary>

        // hardware information

        // indicates whether an error has been found and should be transmitted with the next message to simple track

        // current satellite information

        // current position tracking information

        // persistent configuration


        // sensor information

        // message queues

        // emm device information

        // usb mounted

        // alert mode

        // external led handling
        // led 1

        // led 2

        // led 3

        // led 4

        // led 5

        // quiet mode

        // usb logging

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Returns last diagnostic result as a bool - true if completed without error.
        /// </summary>
        public static bool DiagnosticsOK { get { return (_diagResult & (int)cCommon.eDiagnostics.AnyDiagError) == 0 && (_diagResult & (int)cCommon.eDiagnostics.SignalError) == 0 && (_diagResult & (int)cCommon.eDiagnostics.ApiUnavailable) == 0; } }

        /// <summary>
        /// Passthru mode causes separate behaviour from the api hardware commands. IE basically the hardware just passes through 
        /// the serial ports and usb cable.  Designed for testing the modem & modem subsystem.
        /// </summary>
        public static bool PassthruMode { get { return _passthruMode; } set { _passthruMode = value; } }

        /// <summary>
        /// Called to determine if the API thinks that we're in shutdown mode.  
        /// </summary>
        public static bool ShutdownMode { get { return (_powerMode == cCommon.ePowerMode.Shutdown) ? false : true; } }

        /// <summary>
        /// Sets the debugging level - valid values for the debug variable are as follows:
        ///     0 (no debugging)
        ///     1 (general flow debugging)
        ///     2 (modem debugging)
        ///     4 (iridium modem debugging)
        ///    48 (power debugging)
        ///  4096 (serial debugging)
        /// 65536 (passthru debugging)
        /// </summary>
        public static int DebugLevels { get { return _debug; } set { _debug = value; cCommon.DebugLevels = _debug; } }

        public static string Status { get { return _powerMode + " " + _flightPhase + " DEBUG LEVEL (" + _debug + ")"; } }

        public static string BluetoothStatus { get { return (cHardwareAPI.BluetoothPaired) ? "Connected" : "Disconnected"; } }

        public static int AmbientLightLevel { get { return _ambientLightLevel; } }

        public static bool ExternalAntenna { get { return cLogicLayer.Config.ExternalAntenna; } }

        public static double InternalTemperature { get { return _temperature; } }

        public static string SatelliteStateSummary { get { return SatelliteState + " (Beam: " + _currentBeam + " Doppler: " + _currentDoppler + " Channel: " + _currentTrafficChannelId + ")"; } }

        public static string SatelliteState { get { return _satelliteState; } }

        public static bool InFlight { get { return _inFlight; } }

        public static bool InBlock { get { return _inBlock; } }

        public static string ModemSerial { get { return _modemSerial; } }

        public static cCommon.eModemTypes ModemType { get { return _modemType; } }

        public static string ModemPhase
        {
            get
            {
                // A baud of 9600 is reported as the GPS phase and any other baud as SBD.
                return _modemType == cCommon.eModemTypes.IridiumModem ? (_modemBaudRate == cCommon.BAUD_9600 ? "GPS" : "SBD") + " at " + _modemBaudRate : "Not Applicable";
            }
            set
            {
                // Only the stored baud changes. Non-Iridium modems and values other than exactly
                // "GPS" or "SBD" are ignored.
                if (_modemType != cCommon.eModemTypes.IridiumModem) return;

                WriteDebugLog("Changing Quake Iridium phase to " + value + " with current baud " + _modemBaudRate, cCommon.eDebugLevels.MODEM);
                if (value == "GPS" && _modemBaudRate != cCommon.BAUD_9600)
                {
                    _modemBaudRate = cCommon.BAUD_9600;
                }
                else if (value == "SBD" && _modemBaudRate != 19200)
                {
                    _modemBaudRate = 19200;
                }
            }
        }

        public static string ModemFirmwareRevision { get { return _modemFirmwareRevision; } }

        public static string ModemHardwareRevision { get { return _modemHardwareRevision; } }

        public static string ModemDetails { get { return _modemDetails; } }

        public static uint CurrentInterval
        {
            get
            {
                // ActiveTracking is checked first, so its interval applies even under proximity
                // lock or alert mode.
                if (_powerMode == cCommon.ePowerMode.ActiveTracking)
                {
                    return _activeTrackingInterval;
                }

                // Proximity lock without alert mode returns 0 before any phase lookup.
                if (_proximityLock && !_alertMode) return 0;

                // Every case, including default, assigns, so this initial 30 is never returned.
                uint l_interval = 30;
                switch (_flightPhase)
                {
                    case cCommon.eFlightPhase.Stationary:
                    case cCommon.eFlightPhase.Frozen:
                        l_interval = Config.TrackingIntervalStationary;
                        break;

                    case cCommon.eFlightPhase.Ground:
                        l_interval = Config.TrackingIntervalTaxi;
                        break;

                    case cCommon.eFlightPhase.Takeoff:
                    case cCommon.eFlightPhase.Landing:
                    case cCommon.eFlightPhase.Descent:
                    case cCommon.eFlightPhase.Climb:
                        l_interval = Config.TrackingIntervalCritical;
                        break;

                    default:
                        l_interval = Config.TrackingIntervalCruise;
                        break;
                }

                // if we're in alert mode then the minimum position interval is overridden to 30 seconds
                return (_alertMode && l_interval > cCommon.ALERT_INTERVAL) ? cCommon.ALERT_INTERVAL : l_interval;
            }
        }

        public static cGPSDatum CurrentGPS
        {
            get
            {
                // Iridium modems report their own position record instead of _currentPos.
                return _modemType == cCommon.eModemTypes.IridiumModem ? _iridiumPos : _currentPos;
            }
        }

        public static string InternalVoltage { get { return _currentVoltage.Internal.ToString(); } }

        public static string InternalVoltageRaw { get { return _currentVoltage.InternalRaw.ToString(); } }

        public static string ExternalVoltage { get { return _currentVoltage.External.ToString(); } }

        public static string ExternalVoltageRaw { get { return _currentVoltage.ExternalRaw.ToString(); } }

        /// <summary>
        /// Reading this property also updates the stored previous voltage and its timestamp, so
        /// every read advances the debounce below. Reading it only for display changes when a power
        /// loss is finally reported.
        /// </summary>
        public static bool ExternalPower
        {
            get
            {
                // Outside Honeycomb mode a drop to or below SHUTDOWN_EXTERNAL_VOLTAGE is reported
                // as false only once it has lasted more than 5000 ms of MillisecondsSinceStart.
                // For example, previous high and current low at 10000 returns true and empties the
                // buffer. A read at 10200 refills it with the low value and 10200 and returns
                // true. A read at 15300 is 5100 ms later, so it returns false.
                if (_powerMode != cCommon.ePowerMode.Honeycomb)
                {
                    // iridium is 14.8v under load 
                    // external power is 12.5v 

                    // set the time
                    int l_now = MillisecondsSinceStart;

                    // see if we don't have anything in the buffer
                    if (_previousVoltage.External == 0 && _previousVoltageTimestamp == 0)
                    {
                        // if we don't have anything in the buffer
                        WriteDebugLog("POWER: no previous voltage recorded - setting to " + _currentVoltage.External + " at " + l_now, cCommon.eDebugLevels.POWER);

                        // A zero voltage with a zero timestamp is the empty-buffer marker. Filling
                        // it here means the same call then falls into either the both-high or the
                        // both-low branch.
                        _previousVoltage = _currentVoltage;
                        _previousVoltageTimestamp = l_now;
                    }
                    // if we had external power before and still have it
                    if (_previousVoltage.External > cCommon.SHUTDOWN_EXTERNAL_VOLTAGE && _currentVoltage.External > cCommon.SHUTDOWN_EXTERNAL_VOLTAGE)
                    {
                        // Refreshing the timestamp on every powered read keeps the 5 s window
                        // measured from the last good reading.
                        _previousVoltageTimestamp = l_now;
                        _previousVoltage = _currentVoltage;
                        WriteDebugLog("POWER: previous voltage set to " + _currentVoltage.External + " at " + l_now, cCommon.eDebugLevels.POWER);
                        return true;
                    }
                    // if we had external power before 
                    else if (_previousVoltage.External > cCommon.SHUTDOWN_EXTERNAL_VOLTAGE && _currentVoltage.External <= cCommon.SHUTDOWN_EXTERNAL_VOLTAGE)
                    {
                        // we've lost power , so reset the recorded power
                        WriteDebugLog("POWER: Possible loss of power resetting previous: " + _currentVoltage.External + " " + _previousVoltage.External, cCommon.eDebugLevels.POWER);
                        // Zeroing both fields marks the buffer as empty. The 5 s window then
                        // starts from the next read rather than from this one, and this read still
                        // reports power.
                        _previousVoltageTimestamp = 0;
                        _previousVoltage.External = 0;
                        return true;
                    }
                    // if we don't have power and the recorded voltage has no power either
                    else if (_previousVoltage.External <= cCommon.SHUTDOWN_EXTERNAL_VOLTAGE && _currentVoltage.External <= cCommon.SHUTDOWN_EXTERNAL_VOLTAGE)
                    {
                        // we might have had a temporary power loss
                        // wait 5 seconds
                        // check
                        if (l_now - _previousVoltageTimestamp > 5000)
                        {
                            WriteDebugLog("POWER: Power dipped to " + _currentVoltage.External + " from " + _previousVoltage.External + " current time " + l_now + " vs " + _previousVoltageTimestamp + " for longer than 5 seconds", cCommon.eDebugLevels.POWER);
                            // Only the voltage is copied and the timestamp stays old, so later
                            // reads that remain low keep returning false until the voltage rises.
                            _previousVoltage = _currentVoltage;
                            return false;
                        }
                        else
                        {
                            // Inside the window a dip is still reported as external power.
                            WriteDebugLog("POWER: Possible loss of power: inside 5s - " + (l_now - _previousVoltageTimestamp) + " current time " + l_now + " vs " + _previousVoltageTimestamp, cCommon.eDebugLevels.POWER);

                            return true;
                        }
                    }
                    else
                    {
                        // Reached when the previous voltage is low and the current one is high.
                        // This counts as power restored, and the buffer restarts from now.
                        WriteDebugLog("POWER: Fall through event!! Current=" + _currentVoltage.External + " Previous=" + _previousVoltage.External + " current time " + l_now + " vs " + _previousVoltageTimestamp, cCommon.eDebugLevels.POWER);
                        _previousVoltageTimestamp = l_now;
                        _previousVoltage = _currentVoltage;
                        //lets assume there is power
                        return true;
                    }
                }
                else
                {
                    // we're charging so need to use the collected voltage values
                    double l_voltage = 0;
                    // Honeycomb mode averages the three collected samples instead of the single
                    // current reading.
                    double l_items = 0;

                    // A sample at or below -10 counts as no reading and is left out of the
                    // average. For example, 12.1, 11.9 and -20 average to 12.0.
                    if (_voltages[0] > -10)
                    {
                        l_voltage = l_voltage + _voltages[0];
                        l_items++;
                    }
                    if (_voltages[1] > -10)
                    {
                        l_voltage = l_voltage + _voltages[1];
                        l_items++;
                    }
                    if (_voltages[2] > -10)
                    {
                        l_voltage = l_voltage + _voltages[2];
                        l_items++;
                    }

                    // With no usable sample, power is assumed present.
                    if (l_items == 0) return true;

                    // average the voltage
                    l_voltage = l_voltage / l_items;

                    WriteDebugLog("EXTERNAL POWER: " + _currentVoltage.External + " " + _voltages[0] + " " + _voltages[1] + " " + _voltages[2] + " AVG: " + l_voltage.ToString("00.0") + " INTERNAL VOLTAGE: " + _currentVoltage.Internal.ToString("00.0"), cCommon.eDebugLevels.POWER);

                    // we have power if the voltage is greater than 9 volts - no discrimination around network voltages
                    return l_voltage > cCommon.SHUTDOWN_EXTERNAL_VOLTAGE;
                }
            }
        }

        public static double InternalPower { get { return _currentVoltage.Internal; } }

        public static int OutgoingQueueSize { get { return (OutgoingQueue != null) ? OutgoingQueue.Size : 0; } }

        public static string OutgoingQueueStatus
        {
            get
            {
                string l_str = string.Empty;

                if (OutgoingQueue != null)
                {
                    foreach (cFromMobileMessage l_message in OutgoingQueue.Queue)
                    {
                        // Every entry, including the last, ends with ", ". An empty string means a
                        // null or empty queue. The sub-type suffix appears only when it is not
                        // Undefined.
                        l_str = l_str + l_message.MessageID + " " + l_message.MessageType + (l_message.SubMessageType != cCommon.eFalconSubMessageTypeFromMobile.Undefined ? "." + l_message.SubMessageType : string.Empty) + " (" + l_message.Status + " " + (l_message.Position != null ? l_message.Position.Time + " " : string.Empty) + "[" + l_message.SecondsSinceStart + "]), ";
                    }
                }

                return l_str;
            }
        }

        public static int CompletedQueueSize { get { return (CompletedQueue != null) ? CompletedQueue.Size : 0; } }

        public static string CompletedQueueStatus
        {
            get
            {
                string l_str = string.Empty;

                if (CompletedQueue != null)
                {
                    foreach (cFromMobileMessage l_message in CompletedQueue.Queue)
                    {
                        l_str = l_str + l_message.MessageID + " " + l_message.MessageType + (l_message.SubMessageType != cCommon.eFalconSubMessageTypeFromMobile.Undefined ? "." + l_message.SubMessageType : string.Empty) + " (" + l_message.Status + " " + (l_message.Position != null ? l_message.Position.Time + " " : string.Empty) + "[" + l_message.SecondsSinceStart + "]), ";
                    }
                }

                return l_str;
            }
        }

        public static int IncomingQueueSize { get { return (IncomingQueue != null) ? IncomingQueue.Size : 0; } }

        public static string IncomingQueueStatus
        {
            get
            {
                string l_str = string.Empty;

                if (IncomingQueue != null)
                {
                    foreach (cToMobileMessage l_message in IncomingQueue.Queue)
                    {
                        l_str = l_str + l_message.ForwardMessageName + " (" + l_message.Status + "), ";
                    }
                }

                return l_str;
            }
        }

        public static int ReceivedQueueSize { get { return (ReceivedQueue != null) ? ReceivedQueue.Size : 0; } }

        public static string ReceivedQueueStatus
        {
            get
            {
                string l_str = string.Empty;

                if (ReceivedQueue != null)
                {
                    foreach (cToMobileMessage l_message in ReceivedQueue.Queue)
                    {
                        l_str = l_str + l_message.ForwardMessageName + " (" + l_message.Status + " - " + l_message.Message + ")[" + cCommon.ByteArrayToString(l_message.RawData) + "], ";
                    }
                }

                return l_str;
            }
        }

        public static string WifiQueueStatus
        {
            get
            {
                string l_str = string.Empty;

                if (WifiQueues != null)
                {
                    foreach (var l_pair in WifiQueues)
                    {
                        l_str = l_str + "[" + l_pair.Key + "] ";

                        int l_items = 0;
                        int l_unread = 0;

                        if (l_pair.Value.Queue != null)
                        {
                            foreach (cWifiMessage l_message in l_pair.Value.Queue)
                            {
                                l_items++;
                                if (l_message.Status == cCommon.eWifiBufferStatus.Unread) l_unread++;
                            }
                        }

                        // Each key gets "[key]  (unread/total) ". For example, one unread out of
                        // three reads "(1/3)".
                        l_str = l_str + " (" + l_unread + "/" + l_items + ") ";
                    }
                }

                return l_str;
            }
        }

        public static int EMMDeviceCount { get { return (EMMDevices != null) ? EMMDevices.Size : 0; } }

        public static string EMMDeviceStatus
        {
            get
            {
                string l_str = string.Empty;

                if (EMMDevices != null)
                {
                    l_str = EMMDevices.Status;
                }

                return l_str;
            }
        }

        public static int ModemQueueSize { get { return (ModemQueue != null) ? ModemQueue.Size : 0; } }

        public static string ModemQueueStatus
        {
            get
            {
                string l_str = string.Empty;

                if (ModemQueue != null)
                {
                    l_str = ModemQueue.Status;
                }

                return l_str;
            }
        }

        public static bool SatelliteLocked
        {
            get
            {
                // get the latest
                cLogicLayer.RefreshSatelliteSignal();

                // return the result
                return _satelliteLocked;
            }
        }

        public static int SatelliteSignalPercent
        {
            get
            {
                // maps the signal strength onto a value from 0 to 100
                return (_modemType == cCommon.eModemTypes.IridiumModem) ? SatelliteSignal : Convert.ToInt32(100d * (SatelliteSignal - 30d) / 12d);
            }
        }

        public static int SatelliteSignal
        {
            get
            {
                // get the latest
                if (!_shutdownInProgress) cLogicLayer.RefreshSatelliteSignal();

                // returns the value as it is for an Iridium modem
                if (_modemType == cCommon.eModemTypes.IridiumModem)
                {
                    return Convert.ToInt32(_satelliteSignal);
                }
                    // return the adjusted value for the isat
                else
                {
                    // NB we're /100 these for the isat
                    if (ModemType == cCommon.eModemTypes.Isat)
                    {
                        WriteDebugLog("MODEM: Satellite signal raw (" + _satelliteSignal + ")", cCommon.eDebugLevels.MODEM);

                        // Non-Iridium raw values are divided by 100. For example, raw 3650 gives
                        // 36, which SatelliteSignalPercent turns into 50.
                        return Convert.ToInt32(_satelliteSignal / 100);
                    }

                    return Convert.ToInt32(_satelliteSignal / 100);
                }
            }
        }

        public static DateTime SatelliteTime
        {
            get
            {
                // Extrapolates from the last satellite time using the wall-clock time elapsed
                // since it was set. For example, a value set to 12:00:00 reads 12:01:30 ninety
                // seconds later. Before the first set the stored time is returned unchanged.
                return (_satelliteTimeBasemark != DateTime.MinValue) ? _satelliteTime.AddMilliseconds((DateTime.UtcNow - _satelliteTimeBasemark).TotalMilliseconds) : _satelliteTime;
            }
            set
            {
                // MinValue is ignored, so an empty time never replaces the last good one or resets
                // the basemark.
                if (value != DateTime.MinValue)
                {
                    _satelliteTime = value;
                    _satelliteTimeBasemark = DateTime.UtcNow;
                }
            }
        }

        public static int MillisecondsSinceStart
        {
            get
            {
                // Convert.ToInt32 throws once the elapsed milliseconds pass int.MaxValue, about
                // 24.8 days. The start time is then rebased to now and the value restarts near
                // zero. Values taken before a rebase cannot be compared with values taken after
                // it.
                int l_retries = 0;
                int l_ms = 0;

                while (true)
                {
                    try
                    {
                        TimeSpan l_timeSpan = DateTime.UtcNow - _startTime;
                        l_ms = Convert.ToInt32(l_timeSpan.TotalMilliseconds);
                        break;
                    }
                    catch (Exception l_e)
                    {
                        // probably an overflow so reset startTime and try again
                        if (l_e.ToString().Contains("Number overflow") && l_retries < 5)
                        {
                            _startTime = DateTime.UtcNow;
                            WriteDebugLog("ERROR: calculating MillisecondsSinceStart - startTime now " + DateTime.UtcNow, cCommon.eDebugLevels.ALL);
                            l_retries++;
                        }
                        else
                        {
                            l_ms = 0;
                            break;
                        }
                    }
                }

                return l_ms;
            }
        }

        public static bool USBMounted { get { return _usbMounted; } set { _usbMounted = value; } }

        public static bool AlertMode { get { return _alertMode; } }

        public static int MessageWaitingCount
        {
            get
            {
                int l_count = 0;

                // ReceivedQueue must be non-null. Every status other than Read counts as waiting.
                foreach (cToMobileMessage l_message in ReceivedQueue.Queue)
                {
                    if (l_message.Status != cCommon.eReceiveStatus.Read)
                    {
                        l_count++;
                    }
                }

                return l_count;
            }
        }

        public static string USBLogName { get { return _usbLogName; } set { _usbLogName = value; } }

        /// <summary>
        /// Switches debug output to the console (DOS terminal) on or off as set in the boolean method parameter.
        /// </summary>
        public static bool ConsoleOut
        {
            set
            {
                if (value)
                {
                    // Printed only when switching on, using the stored satellite time without
                    // extrapolation.
                    Console.WriteLine(_satelliteTime + ": Console output switched on...");
                }

                _consoleOut = value;
            }
        }

        /// <summary>
        /// The XML config get / set methods - effectively it lassoes a config file load if it isn't loaded  - the XML config class is serialised directly into a config object
        /// so all config is available as a public instance by referring to cLogicLayer.config.object.variable and all variables can be saved by the set method that serialises 
        /// the class back into the XML file config is loaded when required on instantiation once.
        /// </summary>
        public static cCommon.sConfig Config
        {
            get
            {
                try
                {
                    // The config loads lazily on the first read while not Loaded. Load errors are
                    // rethrown wrapped, with the original as the inner exception.
                    if (!_config.Loaded)
                    {
                        WriteDebugLog("CONFIG: Loading the config from get method (" + _config.Loaded + ")", cCommon.eDebugLevels.CONFIG);
                        LoadConfig();
                        WriteDebugLog("CONFIG: Loaded the config from get method (" + _config.Loaded + ")", cCommon.eDebugLevels.CONFIG);
                    }
                }
                catch (Exception l_e)
                {
                    throw new Exception("Error in cLogicLayer.get_Config", l_e);
                }

                return _config;
            }
            set
            {
                // The in-memory config takes the new value before saving, so it holds that value
                // even when every save fails.
                _config = value;

                // ensure that the value is best-efforted into the file up to 3 times
                int l_i = 0;
                WriteDebugLog("CONFIG: Saving the configuration from set method.", cCommon.eDebugLevels.CONFIG);
                // The loop stops at the first save that returns true. l_i reaches 3 only when all
                // three attempts fail.
                while (l_i < 3 && !cCommon.ConfigSave(_config, "Config_set method")) { l_i++; }

                // if the file save failed on the 3rd attempt... restore the config from the backup if its available
                if (l_i == 3 && System.IO.File.Exists(cCommon.CONFIG_PATH + @"/falcon.bak"))
                {
                    // Overwrites falcon.cfg with the backup. _config is not reloaded, so memory
                    // keeps the new values while the file holds the backup.
                    System.IO.File.Copy(cCommon.CONFIG_PATH + @"/falcon.bak", cCommon.CONFIG_PATH + "/falcon.cfg", true);
                }
            }
        }

        // configurable timers
        public static uint ActiveTrackingInterval { get { return _activeTrackingInterval; } }

        public static int NextReport { get { return _nextPositionTrigger; } }

        public static uint HeartBeatInterval { get { return cCommon.HEARTBEAT_MS; } }

        public static uint QueueInterval { get { return cCommon.QUEUE_MS; } }

        public static uint RefreshInterval { get { return cCommon.REFRESH_MS; } }

        public static uint GForceInterval { get { return cCommon.GFORCE_MS; } }

        #endregion

        #region LEDS

        /// <summary>
        /// Handles the setting of LED1 determined by API state
        /// </summary>
        public static cCommon.sLED1Alert LED1Alert
        {
            get
            {
                if (_passthruMode)
                {
                    // Passthru forces the colour only and leaves State as last set.
                    _led1Alert.Color = cCommon.eLEDColors.Any;
                }
                else
                {
                    if (_powerMode == cCommon.ePowerMode.Shutdown)
                    {
                        // Alert mode outranks EMM alert mode. Geofence pink shows only in the
                        // default state.
                        if (_alertMode)
                        {
                            _led1Alert.State = cCommon.eLED1State.Disbatch;
                        }
                        else if (EMMAlertMode)
                        {
                            _led1Alert.State = cCommon.eLED1State.MobileContacts;
                        }
                        else
                        {
                            _led1Alert.State = cCommon.eLED1State.Simpletrax;
                        }

                        switch (_led1Alert.State)
                        {
                            case cCommon.eLED1State.Disbatch:
                                _led1Alert.Color = cCommon.eLEDColors.Orange;
                                break;

                            case cCommon.eLED1State.MobileContacts:
                                _led1Alert.Color = cCommon.eLEDColors.Purple;
                                break;

                            default:
                                _led1Alert.Color = (_geofenceViolation) ? cCommon.eLEDColors.Pink : cCommon.eLEDColors.Off;
                                break;
                        }
                    }
                    else
                    {
                        // Outside Shutdown power mode only a geofence violation lights this LED.
                        _led1Alert.Color = (_geofenceViolation) ? cCommon.eLEDColors.Pink : cCommon.eLEDColors.Off;
                    }
                }

                return _led1Alert;
            }
        }

        /// <summary>
        /// Handles the setting of LED2 determined by API state
        /// </summary>
        public static cCommon.sLED2SatelliteSignal LED2SatelliteSignal
        {
            get
            {
                // In passthru mode the bar state is left as last computed and only the colour is
                // forced off below.
                if (!_passthruMode)
                {
                    // get the signal percentage
                    int l_percent = SatelliteSignalPercent;

                    // set the state of the signal LED bars depending on the modem type
                    if (_modemType == cCommon.eModemTypes.IridiumModem)
                    {
                        _led2SatelliteSignal.State = cCommon.eLED2State.SignalFour;

                        if (l_percent < 60) _led2SatelliteSignal.State = cCommon.eLED2State.SignalThree;
                        if (l_percent == 20) _led2SatelliteSignal.State = cCommon.eLED2State.SignalTwo;
                        if (l_percent == 0) _led2SatelliteSignal.State = cCommon.eLED2State.SignalOne;
                    }
                    else
                    {
                        _led2SatelliteSignal.State = cCommon.eLED2State.SignalFour;

                        // Later, lower thresholds override earlier ones. For example, 10% unlocked
                        // gives SignalOne, while 10% locked stays SignalTwo.
                        if (l_percent < 75) _led2SatelliteSignal.State = cCommon.eLED2State.SignalThree;
                        if (l_percent < 25) _led2SatelliteSignal.State = cCommon.eLED2State.SignalTwo;
                        if (l_percent < 15 && !_satelliteLocked) _led2SatelliteSignal.State = cCommon.eLED2State.SignalOne;
                    }
                }

                if (!_passthruMode && _powerMode == cCommon.ePowerMode.Shutdown)
                {
                    // Colour priority is system error red, then geofence pink, then quiet mode
                    // with lock (off), then the colour for the bar state.
                    if (_transmitSystemError)
                    {
                        // error detectec flash the LED red
                        _led2SatelliteSignal.Color = cCommon.eLEDColors.Red;
                    }
                    else if (_geofenceViolation)
                    {
                        // a violation is taking place
                        _led2SatelliteSignal.Color = cCommon.eLEDColors.Pink;
                    }
                    else if (_quietMode && SatelliteLocked)
                    {
                        _led2SatelliteSignal.Color = cCommon.eLEDColors.Off;
                    }
                    else
                    {
                        // using the state set the color of the LED - locked flashes and unlocked is consistent
                        // set 'valid' to true is we have a gps signal that is 2 minutes or less old
                        bool l_valid = _currentPos.Valid && (SatelliteTime - _currentPos.Time).TotalMinutes < 2.0;
                        switch (_led2SatelliteSignal.State)
                        {
                            case cCommon.eLED2State.SignalOne:
                                _led2SatelliteSignal.Color = l_valid ? cCommon.eLEDColors.Teal : cCommon.eLEDColors.Orange;
                                break;

                            case cCommon.eLED2State.SignalTwo:
                                _led2SatelliteSignal.Color = SatelliteLocked ? cCommon.eLEDColors.Amber : l_valid ? cCommon.eLEDColors.Teal : cCommon.eLEDColors.Orange;
                                break;

                            case cCommon.eLED2State.SignalThree:
                                _led2SatelliteSignal.Color = SatelliteLocked ? cCommon.eLEDColors.Green : l_valid ? cCommon.eLEDColors.Any : cCommon.eLEDColors.Red;
                                break;

                            default:
                                _led2SatelliteSignal.Color = SatelliteLocked ? cCommon.eLEDColors.Cyan : l_valid ? cCommon.eLEDColors.White : cCommon.eLEDColors.Grey;
                                break;
                        }
                    }
                }
                else
                {
                    // turn off the LED
                    _led2SatelliteSignal.Color = cCommon.eLEDColors.Off;
                }

                return _led2SatelliteSignal;
            }
        }

        /// <summary>
        /// Handles the setting of LED3 determined by API state
        /// </summary>
        public static cCommon.sLED3Wifi LED3Wifi
        {
            get
            {
                if (!_passthruMode)
                {
                    // The state is rewritten only when not in passthru and wifi is connected.
                    // Otherwise the previous state is kept. ReceivedQueue must be non-null here.
                    if (_wifiConnect)
                    {
                        // set the wifi default led state on
                        _led3Wifi.State = cCommon.eLED3State.DefaultOn;

                        // check each message to overwrite the led state as we go.
                        foreach (cToMobileMessage l_message in ReceivedQueue.Queue)
                        {
                            // Any message not yet Read sets data transfer. The first one found is
                            // enough.
                            if (l_message.Status != cCommon.eReceiveStatus.Read)
                            {
                                // overwrite the led for data transfer regardless of the state of the wifi received queue - we can skip any further checking
                                _led3Wifi.State = cCommon.eLED3State.DefaultDataTransfer;
                                break;
                            }
                        }
                    }
                }

                // set the colour of the LED state
                if (_powerMode == cCommon.ePowerMode.Shutdown)
                {
                    if (_geofenceViolation)
                    {
                        _led3Wifi.Color = cCommon.eLEDColors.Pink;
                    }
                    else if (_quietMode && _led3Wifi.State != cCommon.eLED3State.DefaultDataTransfer)
                    {
                        _led3Wifi.Color = cCommon.eLEDColors.Off;
                    }
                    else
                    {
                        switch (_led3Wifi.State)
                        {
                            case cCommon.eLED3State.Off:
                                _led3Wifi.Color = cCommon.eLEDColors.Off;
                                break;

                            case cCommon.eLED3State.DefaultEmailNotification:
                                _led3Wifi.Color = cCommon.eLEDColors.Red;
                                break;

                            case cCommon.eLED3State.DefaultOff:
                                _led3Wifi.Color = cCommon.eLEDColors.Off;
                                break;

                            case cCommon.eLED3State.DefaultOn:
                                _led3Wifi.Color = cCommon.eLEDColors.Cyan;
                                break;

                            case cCommon.eLED3State.DefaultDataTransfer:
                                _led3Wifi.Color = (cHardwareAPI.WifiPaired) ? cCommon.eLEDColors.Lime : cCommon.eLEDColors.Yellow;
                                break;

                            default:
                                _led3Wifi.Color = cCommon.eLEDColors.Off;
                                break;
                        }
                    }
                }
                else
                {
                    // turn off the LED
                    _led3Wifi.Color = cCommon.eLEDColors.Off;
                }

                return _led3Wifi;
            }
        }

        /// <summary>
        /// Handles the setting of LED4 determined by API state
        /// </summary>
        public static cCommon.sLED4Bluetooth LED4Bluetooth
        {
            get
            {
                if (!_passthruMode)
                {
                    // set the connected state
                    _led4Bluetooth.State = (cHardwareAPI.BluetoothPaired) ? cCommon.eLED4State.ConnectedOn : cCommon.eLED4State.Off;

                    // overwrite the led for data transfer at whatever state
                    foreach (cToMobileMessage l_message in ReceivedQueue.Queue)
                    {
                        if (l_message.Status != cCommon.eReceiveStatus.Read)
                        {
                            _led4Bluetooth.State = cCommon.eLED4State.DataTransfer;
                            break;
                        }
                    }
                }

                if (_powerMode == cCommon.ePowerMode.Shutdown)
                {
                    if (_geofenceViolation)
                    {
                        _led4Bluetooth.Color = cCommon.eLEDColors.Pink;
                    }
                    else if (_quietMode && _led4Bluetooth.State != cCommon.eLED4State.DataTransfer)
                    {
                        _led4Bluetooth.Color = cCommon.eLEDColors.Off;
                    }
                    else
                    {
                        switch (_led4Bluetooth.State)
                        {
                            case cCommon.eLED4State.DataTransfer:
                                _led4Bluetooth.Color = (cHardwareAPI.BluetoothPaired) ? cCommon.eLEDColors.Violet : cCommon.eLEDColors.Yellow;
                                break;

                            case cCommon.eLED4State.ConnectedOn:
                                _led4Bluetooth.Color = cCommon.eLEDColors.Blue;
                                break;

                            default:
                                _led4Bluetooth.Color = cCommon.eLEDColors.Off;
                                break;
                        }
                    }
                }
                else
                {
                    // turn off the LED
                    _led4Bluetooth.Color = cCommon.eLEDColors.Off;
                }

                return _led4Bluetooth;
            }
        }

        /// <summary>
        /// Handles the setting of LED5 determined by API state
        /// </summary>
        public static cCommon.sLED5Power LED5Power
        {
            get
            {
                // The charging state applies only in Shutdown power mode with external voltage
                // above the shutdown threshold. In every other case the state comes from the
                // internal battery level.
                if (_powerMode == cCommon.ePowerMode.Shutdown && _currentVoltage.External > cCommon.SHUTDOWN_EXTERNAL_VOLTAGE)
                {
                    _led5Power.State = cCommon.eLED5State.ChargingPile;
                }
                else
                {
                    // determine the state of battery power left by comparison with a 7.4v battery
                    double l_percentage = (100 * _currentVoltage.Internal) / 7.4;

                    // set the normal case as 75% of charge left
                    _led5Power.State = cCommon.eLED5State.Charge75;

                    // override with cases as they pass
                    if (l_percentage < 65) _led5Power.State = cCommon.eLED5State.Charge50;
                    if (l_percentage < 45) _led5Power.State = cCommon.eLED5State.Charge25;
                    if (l_percentage < 35) _led5Power.State = cCommon.eLED5State.AlmostDead;
                }

                // Priority is quiet-mode blip, then ActiveTracking (always off), then geofence
                // pink, then the colour for the charge state.
                if (!_passthruMode && _quietMode && _powerMode == cCommon.ePowerMode.Shutdown)
                {
                    if (_geofenceViolation)
                    {
                        _led5Power.Color = cCommon.eLEDColors.Pink;
                    }
                        // if the datetime is beyond the blink period then set it on...
                    else if (SatelliteTime > _quietModeNextBlip)
                    {
                        // show the blip if there aren't any other LEDs on.
                        if (_led1Alert.Color == cCommon.eLEDColors.Off && _led2SatelliteSignal.Color == cCommon.eLEDColors.Off && _led3Wifi.Color == cCommon.eLEDColors.Off && _led4Bluetooth.Color == cCommon.eLEDColors.Off && _led5Power.Color == cCommon.eLEDColors.Off)
                        {
                            _led5Power.Color = cCommon.eLEDColors.Yellow; // yellow meaning green and red on simultaneously
                        }
                        else
                        {
                            // On the read after a blip this LED's own colour is Yellow, so this
                            // branch turns it off and moves the next blip on by QUIET_MODE_BLIP
                            // seconds. A blip therefore lasts one read.
                            _led5Power.Color = cCommon.eLEDColors.Off;

                            // advance the next blip on by 15 seconds
                            _quietModeNextBlip = _quietModeNextBlip.AddSeconds(cCommon.QUIET_MODE_BLIP);
                        }
                    }
                    else
                    {
                        _led5Power.Color = cCommon.eLEDColors.Off;
                    }
                }
                else if (_powerMode == cCommon.ePowerMode.ActiveTracking)
                {
                    // turn off the LED
                    _led5Power.Color = cCommon.eLEDColors.Off;
                }
                else if (_geofenceViolation)
                {
                    _led5Power.Color = cCommon.eLEDColors.Pink;
                }
                else
                {
                    switch (_led5Power.State)
                    {
                        case cCommon.eLED5State.AlmostDead:
                            _led5Power.Color = cCommon.eLEDColors.Orange;
                            break;

                        case cCommon.eLED5State.Charge25:
                            _led5Power.Color = cCommon.eLEDColors.Amber;
                            break;

                        case cCommon.eLED5State.Charge50:
                            _led5Power.Color = cCommon.eLEDColors.Green;
                            break;

                        case cCommon.eLED5State.Charge75:
                            _led5Power.Color = cCommon.eLEDColors.Cyan;
                            break;

                        case cCommon.eLED5State.ChargingPile:
                            _led5Power.Color = cCommon.eLEDColors.Magenta;
                            break;

                        default:
                            _led5Power.Color = cCommon.eLEDColors.Off;
                            break;
                    }
                }

                return _led5Power;
            }
        }

        /// <summary>
        /// Reports the states last stored by the LED getters and does not recompute them.
        /// </summary>
        public static string LEDState { get { return _led1Alert.State + " | " + _led2SatelliteSignal.State + " | " + _led3Wifi.State + " | " + _led4Bluetooth.State + " | " + _led5Power.State; } }

        #endregion

        /// <summary>
        /// Returns the result of the shutdown process
        /// </summary>
        public static bool ExternalPowerHandler(bool pHaveExternalPower)
        {
            if (pHaveExternalPower)
            {
                return PowerUpRoutine();
            }
            else
            {
                // The power-down result is stored in ShutdownComplete as well as returned. The
                // power-up path leaves it unchanged.
                ShutdownComplete = PowerDownRoutine();
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Set ShutdownComplete " + ShutdownComplete + " from ExternalPowerHandler...");
                return ShutdownComplete;
            }
        }

        /// <summary>
        /// does what it says on the tin...
        /// </summary>
        public static bool Shutdown()
        {
            try
            {
                // In passthru mode no modem command is sent and only the hardware shutdown runs.
                if (!_passthruMode)
                {
                    // power down the modem
                    if (_modemType == cCommon.eModemTypes.IridiumModem)
                    {
                        WriteDebugLog("MODEM: Shutting down the Iridium modem.", cCommon.eDebugLevels.MODEM);

                        // sends an actual command rather than GPIO reset for the Iridium modem - but basically does the same thing
                        SendATCommand("AT*F", true, false, 10);

                        WriteDebugLog("MODEM: Iridium modem shut down.", cCommon.eDebugLevels.MODEM);
                    }
                    else
                    {
                        SendATCommand("AT%OFF", true, false, 10);
                    }

                    // give the modem a second to think about changing power.
                    WriteDebugLog("SHUTDOWN: modem shutdown.", cCommon.eDebugLevels.MODEM);
                    // Gives the modem a second after the power-off command before the hardware is
                    // shut down.
                    Thread.Sleep(1000);
                }

                // set the hardware into shutdown mode or not, dependent on the success of the power down routine.
                return cHardwareAPI.Shutdown(ShutdownOnExit);
            }
            catch (Exception l_e)
            {
                throw new Exception("Error in cLogicLayer.Shutdown", l_e);
            }
        }
    }
}
