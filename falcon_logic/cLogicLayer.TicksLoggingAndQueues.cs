/*
 * Runs the unit's periodic work, its logging and its outbound queues. The tick handlers check the
 * passthru, upgrading, shutdown and power-mode flags, then call the GPS, voltage, Bluetooth and
 * satellite routines. Console, USB debug and data-log output all go through WriteDebugLog or
 * WriteLineToFile, which share the _logWriter lock. Modem AT commands go into ModemQueue.
 * QueueATCommand polls that queue for its own answer, and ProcessModemQueue drains it one command
 * at a time. Text and system messages are packed into headers by SplitTextMessage, and
 * QueueMessage adds them to OutgoingQueue and writes a data-log row for each.
 */
using System;
using System.Collections;
using System.Timers;
using System.Threading;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System.Text.RegularExpressions;

namespace rendara
{
    public static partial class cLogicLayer
    {
        #region Event handlers
        /// <summary>
        /// Does nothing in passthru mode. The hour check below sits outside the DiagnosticsOK test,
        /// so the message cycle keeps rolling over even when diagnostics have failed.
        /// </summary>
        public static void Handle1000msTick()
        {
            if (!_passthruMode)
            {
                // If the message cycle has changed then reset the session message number.
                if (_correctedTime && !_upgrading)
                {
                    // _messageCycle holds the hour of satellite time. When the hour changes, the
                    // session message number starts again at 1. At 13:59:59 the cycle is 13; at
                    // 14:00:00 the hour is 14, so the cycle becomes 14 and the number resets. The
                    // check waits for corrected time, so an unset clock does not cause resets.
                    if (SatelliteTime.Hour != _messageCycle)
                    {
                        _messageCycle = SatelliteTime.Hour;
                        _sessionMessageNumber = 1;
                    }
                }

                // Do nothing if we are in error.
                if (DiagnosticsOK && !_shutdownInProgress)
                {
                    WriteDebugLog("1s tick start", cCommon.eDebugLevels.satellite);
                    // Fetch time if required
                    if (!_correctedTime && !_upgrading)
                    {
                        // Called again on every tick for as long as _correctedTime stays false.
                        GetSatelliteTime();
                    }

                    // Check the voltages unless the power is falling.
                    if (_powerMode != cCommon.ePowerMode.falling)
                    {
                        CheckVoltage();
                    }
                }

                // Unlike the blocks before and after it, this also runs while a shutdown is in
                // progress, but not during an upgrade.
                if (DiagnosticsOK && !_upgrading)
                {
                    RefreshMessageStatuses();
                }

                if (DiagnosticsOK && !_shutdownInProgress)
                {
                    if (_powerMode == cCommon.ePowerMode.mains)
                    {
                        CheckBluetooth();
                    }


                    // Quiet mode is entered once, when satellite time passes _quietModeTrigger on
                    // mains power. After _quietMode is set, this branch is skipped, and the first
                    // blip is scheduled QUIET_MODE_BLIP seconds ahead.
                    if (!_quietMode && SatelliteTime > _quietModeTrigger && _powerMode == cCommon.ePowerMode.mains)
                    {
                        WriteDebugLog("Entering quiet mode...", cCommon.eDebugLevels.diags);
                        _quietMode = true;
                        _quietModeNextBlip = SatelliteTime.AddSeconds(cCommon.QUIET_MODE_BLIP);
                    }


                    // If a location needs to be sent do it now.
                    if (_powerMode != cCommon.ePowerMode.falling && !_passthruMode  && !_upgrading && MillisecondsSinceStart > _nextPositionTrigger)
                    {
                        // ActiveTrackingInterval is in seconds and is turned into milliseconds
                        // here. With 60 the interval is 60000. When it is zero or negative nothing
                        // is queued and _nextPositionTrigger stays put, so the same test passes
                        // again on every tick until tracking is switched on.
                        int interval = (int)ActiveTrackingInterval * 1000;
                        if (interval > 0)
                        {
                            // Stamping the fix with the current satellite time makes it no older
                            // than five seconds. QueueMessage therefore skips its GPS refresh for
                            // this report.
                            _currentPos.Time = SatelliteTime;
                            QueueMessage(cCommon.eFalconMessageTypeFromMobile.NA, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, null, null, cCommon.ePriority.normal);
                            // The next trigger is counted from now, not from the previous trigger.
                            // With uptime 125000 and interval 60000 the next position is due at
                            // 185000, and a late tick pushes the schedule back rather than
                            // catching up.
                            _nextPositionTrigger = (MillisecondsSinceStart) + interval;
                            WriteDebugLog("QUEUED POSITION - flight phase " + _flightPhase.ToString() +
                                        " (" + interval.ToString() + ") next position " +
                                         _nextPositionTrigger.ToString() + " (" + SatelliteTime.AddMilliseconds(interval).ToString("HH:mm:ss") + ")", cCommon.eDebugLevels.diags);
                        }
                    }
                    WriteDebugLog("1s tick end", cCommon.eDebugLevels.satellite);
                }
            }
        }

        /// <summary>
        /// Acts only while power is falling and no shutdown or upgrade is under way. The result of
        /// PowerDownRoutine becomes ShutdownComplete, which stops the work done by the 5 s and 1
        /// min handlers.
        /// </summary>
        public static void HandlePowerTick()
        {
            if (!_shutdownInProgress && !_upgrading)
            {
                if (_powerMode == cCommon.ePowerMode.falling)
                {
                    ShutdownComplete = PowerDownRoutine();
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Set ShutdownComplete "+ ShutdownComplete.ToString() + " from HandlePowerTick...");
                }
            }
        }

        /// <summary>
        /// Takes a GPS reading only outside passthru and upgrade modes, with diagnostics OK, no
        /// shutdown in progress and power not falling.
        /// </summary>
        public static void HandleGPSTick()
        {
            if (!_passthruMode && !_upgrading)
            {
                if (DiagnosticsOK && !_shutdownInProgress)
                {
                    WriteDebugLog("GPS tick start", cCommon.eDebugLevels.gps);
                    // Fetch the GPS location for the current fix time.
                    if (_powerMode != cCommon.ePowerMode.falling)
                    {
                        CheckGPS();
                    }
                    WriteDebugLog("GPS tick end", cCommon.eDebugLevels.gps);
                }
            }
        }

        /// <summary>
        /// Writes one data-log row with empty event fields. The queue sizes are read without taking
        /// the queue locks. This still runs when diagnostics have failed.
        /// </summary>
        public static void HandleLogTick()
        {
            if (!_passthruMode && !_upgrading && _powerMode != cCommon.ePowerMode.falling)
            {
                // If diagnostics are not OK we still want to try and write to the log file as-is.
                WriteDataLog(string.Empty, string.Empty, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
            }
        }

        /// <summary>
        /// Outgoing satellite messages are processed in every power mode. Brightness, incoming
        /// satellite traffic and the Bluetooth queue are handled only on mains. During an upgrade
        /// on mains, only the Bluetooth queue is processed. Any exception is caught and written to
        /// the console, so it does not leave the handler.
        /// </summary>
        public static void Handle5000msTick()
        {
            try
            {
                if (!ShutdownComplete && !_upgrading && !_passthruMode)
                {
                    WriteDebugLog("Handling the 5000ms tick.", cCommon.eDebugLevels.diags);
                    ProcessOutgoingMessagesSatellite();
                    if (_powerMode == cCommon.ePowerMode.mains)
                    {
                        RefreshBrightness();
                        CheckForIncomingSatellite();
                        ProcessIncomingMessagesSatellite();
                        ProcessBluetoothQueue();
                    }
                }
                else if (_upgrading && _powerMode == cCommon.ePowerMode.mains)
                    ProcessBluetoothQueue(); // the upgrade's files and its completion come from the phone
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " 5000ms error: " + ex.ToString());
            }
        }

        /// <summary>
        /// On mains it refreshes the temperature. In any power mode it logs the modem event stream,
        /// which itself happens only when the evstr debug bit is set.
        /// </summary>
        public static void Handle1minTick()
        {
            if (!ShutdownComplete && !_passthruMode && !_upgrading)
            {
                WriteDebugLog("Handling the 1min tick.", cCommon.eDebugLevels.diags);
                if (_powerMode == cCommon.ePowerMode.mains)
                {
                    RefreshTemperature();
                }
                WriteEventStream();
            }
        }

        /// <summary>
        /// Tries the primary device path first and then the backup path, and mounts whichever
        /// exists at the one mount point. If no device exists, it only logs.
        /// </summary>
        public static void CheckForUSB()
        {
            WriteDebugLog("Waiting for USB to mount...", cCommon.eDebugLevels.usb);
            if (System.IO.File.Exists(cCommon.USB_DEVICE_PATH))
            {
                WriteDebugLog("CheckForUSB: USB found", cCommon.eDebugLevels.usb);
                try
                {
                    // Mounts as vfat with the MS_NOATIME flag and no extra data. A failure sets
                    // USBMounted to false and is rethrown to the caller.
                    cCommon.mount(cCommon.USB_DEVICE_PATH, cCommon.USB_MOUNT_PATH, "vfat", (UIntPtr)cCommon.MS_NOATIME, IntPtr.Zero);
                    USBMounted = true;

                    WriteDebugLog("USB mounted successfully.", cCommon.eDebugLevels.usb);
                    // The USB log name is fetched only while it is empty, so a later remount keeps
                    // writing to the same debug log.
                    if (_usbLogName.Equals(string.Empty))
                    {
                        GetUSBLogName();
                    }
                }
                catch (Exception ex)
                {
                    WriteDebugLog("ERROR: falcon_control CheckForUSB exception: " + ex.ToString(), cCommon.eDebugLevels.usb);
                    USBMounted = false;
                    throw ex;
                }
            }
            else if ((System.IO.File.Exists(cCommon.USB_DEVICE_BACKUP_PATH)))
            {
                // Pendrives formatted RAW (no partition table).
                WriteDebugLog("CheckForUSB: USB found", cCommon.eDebugLevels.usb);
                try
                {
                    cCommon.mount(cCommon.USB_DEVICE_BACKUP_PATH, cCommon.USB_MOUNT_PATH, "vfat", (UIntPtr)cCommon.MS_NOATIME, IntPtr.Zero);
                    USBMounted = true;

                    WriteDebugLog("USB mounted successfully.", cCommon.eDebugLevels.usb);
                    if (_usbLogName.Equals(string.Empty))
                    {
                        GetUSBLogName();
                    }
                }
                catch (Exception ex)
                {
                    WriteDebugLog("ERROR: falcon_control CheckForUSB exception: " + ex.ToString(), cCommon.eDebugLevels.usb);
                    USBMounted = false;
                    throw ex;
                }
            }
            else // USB never mounted.
            {
                WriteDebugLog("CheckForUSB: No USB found.", cCommon.eDebugLevels.usb);
            }
        }

        // Renames the log file on the USB so that it can be used even if the unit is restarted.
        private static void RenameUSBLogfiles()
        {
            // Does nothing unless USB is marked mounted.
            if (_usbMounted)
            {
                // Takes the same lock as WriteLineToFile, so no debug line can be appended while
                // the file is being copied and deleted.
                lock (_logWriter)
                {
                    try
                    {
                        // Runs only while the current name does not yet hold the satellite date
                        // stamp in yyyyMMdd form. After one rename the name contains it, so later
                        // calls on the same day change nothing.
                        if (!_usbLogName.Contains(SatelliteTime.ToString("yyyyMMdd")))
                        {
                            // Set the new file name.
                            string logText;
                            string newname = _usbLogName + "." + SatelliteTime.ToString("yyyyMMdd");

                            logText = System.IO.File.ReadAllText("/mount/usb/logs/db_" + _usbLogName + ".log");
                            // Every <NODATE> placeholder in the copied text is replaced with the
                            // satellite date in dd MMM yyyy form.
                            logText = System.Text.RegularExpressions.Regex.Replace(logText, "<NODATE>", SatelliteTime.ToString("dd MMM yyyy"));
                            System.IO.File.WriteAllText("/mount/usb/logs/db_" + newname + ".log", logText);
                            // The creation time is set to satellite time minus uptime, which is
                            // the program's start by the satellite clock. At 12:00:00 with 3600000
                            // ms of uptime it becomes 11:00:00.
                            System.IO.File.SetCreationTimeUtc("/mount/usb/logs/db_" + newname + ".log", SatelliteTime.AddMilliseconds(-MillisecondsSinceStart));
                            System.IO.File.Delete("/mount/usb/logs/db_" + _usbLogName + ".log");

                            // Reached only if the old file still exists after the delete. It then
                            // tries a move to the new name and sets the same creation time.
                            if (System.IO.File.Exists("/mount/usb/logs/db_" + _usbLogName + ".log"))
                            {
                                System.IO.File.Move("/mount/usb/logs/db_" + _usbLogName + ".log", "/mount/usb/logs/db_" + newname + ".log");
                                System.IO.File.SetCreationTimeUtc("/mount/usb/logs/db_" + newname + ".log", SatelliteTime.AddMilliseconds(-MillisecondsSinceStart));
                            }

                            // From here on, WriteDebugLog appends to the dated file.
                            _usbLogName = newname;
                        }
                    }

                    catch (Exception ex)
                    {
                        // Any failure marks USB as unmounted, which stops later USB debug writes.
                        // It then tries to record the exception in a separate ex_ file on the
                        // stick, and falls back to the console if that fails too.
                        _usbMounted = false;
                        try
                        {
                            using (StreamWriter createdFile = new StreamWriter("/mount/usb/logs/ex_" + _usbLogName + ".log", true))
                            {
                                createdFile.WriteLine("Renaming log files: " + ex.ToString());
                            }
                        }
                        catch (Exception ex2)
                        {
                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: RenameUSBLogFiles: " + ex2.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints to the console when every bit of pLevel is set in _debug, or when the level is 0.
        /// With _debug 5, level 4 gives 5&amp;4=4 and is printed, while level 2 gives 0 and is not.
        /// The USB copy is written whatever the level.
        /// </summary>
        public static void WriteDebugLog(string pLogData, cCommon.eDebugLevels pLevel)
        {
            if ((_debug & (int)pLevel) == (int)pLevel || pLevel == 0)
            {
                System.Console.WriteLine(SatelliteTime.ToString("dd MMM yyyy HH:mm:ss.ffff") + " [" + MillisecondsSinceStart.ToString() + "-" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + pLogData);
            }
            if (_usbMounted && !_usbLogName.Equals(string.Empty))
            {
                try
                {
                    WriteLineToFile("/mount/usb/logs/db_" + _usbLogName + ".log", SatelliteTime.ToString("dd MMM yyyy HH:mm:ss.ffff") + " " + Thread.CurrentThread.ManagedThreadId.ToString() + " " + pLogData);
                }
                catch
                {
                    // A failed USB write marks USB as unmounted, so later calls skip the USB file
                    // until something sets _usbMounted again.
                    _usbMounted = false;
                }
            }
        }

        /// <summary>
        /// Appends one line to a log file (created when missing).
        /// </summary>
        public static void WriteLineToFile(string pFileName, string pLine)
        {
            // The lock serialises appends from all threads. The writer opens in append mode,
            // creating the file when missing, and is disposed after every line, so the file is
            // closed between writes.
            lock (_logWriter)
            {
                using (StreamWriter lFile = new StreamWriter(pFileName, true))
                {
                    lFile.WriteLine(pLine);
                }
            }
        }

        public static void WriteEventStream()
        {
            // Needs the evstr bit in _debug and an iridium or inmarsat modem. It is reached from
            // Handle1minTick only outside passthru mode, where SendATCommand returns a dictionary.
            if ((_debug & (int)cCommon.eDebugLevels.evstr) == (int)cCommon.eDebugLevels.evstr)
            {
                if (ModemType == cCommon.eModemTypes.iridium || ModemType == cCommon.eModemTypes.inmarsat)
                {
                    WriteDebugLog("MODEM: fetching AT%EVSTR", cCommon.eDebugLevels.modem);
                    // Sent as discardable, with older duplicates removed and a 15 second timeout.
                    // Each parsed key and value is then logged as its own line.
                    Dictionary<string, string> result = SendATCommand("AT%EVSTR", true, true, 15);
                    foreach (KeyValuePair<string, string> item in result)
                    {
                        WriteDebugLog(item.Key + " : " + item.Value, cCommon.eDebugLevels.evstr);
                    }
                }
            }
        }

        #endregion
        #region Logging functions
        /// <summary>
        /// Chooses the data-log file name, then writes a block of configuration lines followed by a
        /// tab-separated column header. The order of those column names must match the fields
        /// WriteDataLog writes.
        /// </summary>
        private static void StartDataLog()
        {
            GetDataLogName();
            // A notification set to '.' is printed without the parameters in brackets. The BLOCK
            // line is empty for helicopters, and HOVER shows n/a for fixed wing.
            string logString = "--------------------- START OF LOG CYCLE ---------------------------\r\n" +
                                "HARDWARE VERSION: " + Config.HardwareVersion + "\r\n" +
                                "FIRMWARE VERSION: " + cCommon.FirmwareVersion + "\r\n" +
                                "MODEM: " + _modemSerial + "\r\n" +
                                "MODEM TYPE: " + _modemType + "\r\n" +
                                "REGISTRATION: " + Config.Registration + "\r\n" +
                                "AIRCRAFT TYPE: " + Config.AircraftType + "\r\n" +
                                "FLIGHT LOGIC: " + (!Config.FixedWing ? "HELICOPTER" : "FIXED WING") + "\r\n" +
                                "DEBUG: " + _debug.ToString() + "\r\n" +
                                "TRACKING: " + (CurrentInterval <= 0 ? "OFF" : "ON " + CurrentInterval.ToString() + "sec") + "\r\n" +
                                "PROXIMITY TRIGGER: " + Config.ProximityOverrideDistance.ToString() + (!_proximityLock ? string.Empty : " (LOCKED)") + "\r\n" +
                                "LOW VOLTAGE : " + Config.LowVoltageNotification + (Config.LowVoltageNotification != '.' ? " (" + Config.LowVoltage.ToString() + ")" : string.Empty) + "\r\n" +
                                "POWER : " + Config.PowerNotification + "\r\n" +
                                (!Config.FixedWing ? string.Empty : "BLOCK : " + Config.BlockNotification + (Config.BlockNotification != '.' ? " (" + Config.BlockStartSpeed.ToString() + "/" + Config.BlockEndSpeed.ToString() + ")" : string.Empty)) + "\r\n" +
                                "ENGINE : " + Config.EngineNotification + "\r\n" +
                                "FLIGHT : " + Config.FlightNotification + (!Config.FixedWing || Config.FlightNotification != '.' ? " (" + Config.TakeoffSpeed.ToString() + "/" + Config.LandingSpeed.ToString() + ")" : string.Empty) + "\r\n" +
                                "HOVER : " + (Config.FixedWing ? "n/a" : Config.HoverNotification + (Config.HoverNotification != '.' ? " (" + Config.HoverInterval.ToString() + ")" : string.Empty)) + "\r\n" +
                                "CRUISE SPEED : " + Config.CruiseMinimumSpeed.ToString() + "\r\n" +
                                "CRUISE ALTITUDE : " + Config.CruiseMinimumAltitude.ToString() + "\r\n" +
                                "COURSE CHANGE : " + Config.CruiseNotification + (Config.CruiseNotification != '.' ? " (" + Config.CourseChange.ToString() + ")" : string.Empty) + "\r\n" +
                                "RATE OF CHANGE : " + Config.CruiseNotification + (Config.CruiseNotification != '.' ? " (" + Config.RateOfChangeAscent.ToString() + "/" + Config.RateOfChangeDescent.ToString() + ")" : string.Empty) + "\r\n" +
                                "EXCESS G : " + Config.ExcessGNotification + (Config.ExcessGNotification != '.' ? " (" + Config.ExcessGPositive.ToString() + "/" + Config.ExcessGNegative.ToString() + ")" : string.Empty) + "\r\n" +
                                "System Time\tIDP State\tIDP Locked\tIDP Signal\t" +                                        // 1
                                "Flight Phase\tPosition Age\tPosition Time\tLatitude\tLongitude\t" +                     // 2
                                "Speed\tAltitude\tBearing\tDOP\tFix Type\tGPS Satellites\tInternal Temp\t" +              // 3
                                "X-Axis\tY-Axis\tZ-Axis\t" +                                                              // 4
                                "Battery Volts\tAircraft Volts\tAmbient Light\t" +                                        // 5
                                "Bluetooth\tExternal Antenna\tQueue Incoming\t" +                                         // 6
                                "Queue Received\tQueue Outgoing\tQueue Sent\tWifi Status\t" +                             // 7
                                "Event\tEvent Data\t" +                                                                   // 8
                                "Comms\tTrace Log";                                                                       // 9

            WriteLineToFile(Config.LogPath + "fd_" + _dataLogName + ".log", logString);
        }

        /// <summary>
        /// Builds one tab-separated row in the same column order as the header from StartDataLog.
        /// Any exception goes to the console rather than to the caller.
        /// </summary>
        private static void WriteDataLog(string pTriggeredEvent, string pTriggeredEventData, int pIncomingQueue, int pReceivedQueue, int pOutgoingQueue, int pCompletedQueue, string pWiFiQueueSummary)
        {
            try
            {
                // Position age is satellite time minus fix time in whole milliseconds, with
                // 12:00:01.500 against 12:00:00.250 giving 1250. It shows "-" when the fix time is
                // not after the fixed cutoff date. A fix type of '\0' shows "/", and a temperature
                // of double.MinValue shows "-".
                string
                logString = SatelliteTime.ToString("dd MMM yyyy HH:mm:ss.ffff") + "\t" +               // 1 - the current system time.
                              _satelliteState.ToString() + "\t" + _satelliteLocked.ToString() + "\t" + _satelliteSignal.ToString() + "\t" +           // 1 - Satellite signal information.
                             _flightPhase.ToString() + "\t" + (_currentPos.Time > new DateTime(2014, 01, 01) ? Math.Floor((SatelliteTime - _currentPos.Time).TotalMilliseconds).ToString() : "-") + "\t" + _currentPos.Time.ToString("HH:mm:ss.ffff") + "\t" +  // 2 - the flight phase, the age, current system time and datum time of the coordinates.
                             _currentPos.Latitude.ToString() + "\t" + _currentPos.Longitude.ToString() + "\t" +                                         // 2 - the coordinates, speed, altitude and bearing.
                              _currentPos.Speed.ToString() + "\t" + _currentPos.Altitude.ToString() + "\t" + _currentPos.Track.ToString() + "\t" +
                             _currentPos.DOP.ToString() + "\t" + (_currentPos.FixType == '\0' ? "/" : _currentPos.FixType.ToString()) + "\t" +
                             _currentPos.NumberOfSatellites.ToString() + "\t" + (_temperature != double.MinValue ? _temperature.ToString() : "-") + "\t" +  // 3 - DOP, fix type, number of satellites, internal temperature.
                             _currentG.X.ToString() + "\t" + _currentG.Y.ToString() + "\t" + _currentG.Z.ToString() + "\t" +            // 4 - the current accelerometer readings.
                             _currentVoltage.Internal.ToString() + "\t" + _currentVoltage.External.ToString() + "\t" +                        // 5 - the battery, power and ambienlight light levels.
                               _currentVoltage.Ambient.ToString() + "\t" + cHardwareAPI.BluetoothPaired.ToString() + "\t" + Config.ExternalAntenna.ToString() + "\t" + // 6 - the bluetooth and antenna status.
                             pIncomingQueue.ToString() + "\t" + pReceivedQueue.ToString() + "\t" +
                             pOutgoingQueue.ToString() + "\t" + pCompletedQueue.ToString() + "\t" + pWiFiQueueSummary + "\t" +       // 7 - queue lengths and wifi queue status.
                             pTriggeredEvent + "\t" + pTriggeredEventData + "\t" +                                       // 8 - the event that triggered the log output if there was one and the related data.
                             _messageEvent + "\t" +                                                                        // 9 - communications
                              _satelliteTrace;                                                                                 // 10- the communications details and trace logging.
                // The file is fd_ plus _dataLogName plus .log under Config.LogPath, the same file
                // StartDataLog and CloseDataLog write.
                WriteLineToFile(Config.LogPath + "fd_" + _dataLogName + ".log", logString);

                // Wipe the message event if it was used.
                if (_messageEvent != string.Empty)
                {
                    // Clearing after the write means each comms event appears in exactly one row.
                    // If the write throws, the event is kept and appears in the next row.
                    _messageEvent = string.Empty;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("EXCEPTION in WriteLogData: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes the satellite date and the closing banner of the current log cycle to the same
        /// data-log file.
        /// </summary>
        private static void CloseDataLog()
        {
            string logString = "CYCLE END DATE: " + SatelliteTime.ToString("dd MMM yyyy") +
                                "\r\n--------------------- END OF LOG CYCLE ---------------------------";
            WriteLineToFile(Config.LogPath + "fd_" + _dataLogName + ".log", logString);
        }
        #endregion
        #region AT command processing
        /// <summary>
        /// Returns null in passthru mode, and an empty dictionary when the command was skipped or
        /// timed out. Otherwise it returns the modem reply parsed into keys and values. Callers
        /// must handle all three.
        /// </summary>
        private static Dictionary<string, string> SendATCommand(string pATCommand, bool pCanDiscard, bool pRemoveOlderDuplicates, int pTimeout = 10, int retryCountMax = 0)
        {
            if (_passthruMode)
            {
                return null;
            }
            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            string commandResult = string.Empty;

            // A nal modem in a GPS phase is switched to SBD before the command. It is switched
            // back to GPS after the command only when the satellite is locked.
            if (_modemType == cCommon.eModemTypes.nal && ModemPhase.Contains("GPS"))
            {
                ModemPhase = "SBD";
            }


            commandResult = QueueATCommand(pATCommand, pCanDiscard, pRemoveOlderDuplicates, pTimeout);

            if (commandResult == "skipped")
            {
                WriteDebugLog("MODEM: skipped [" + pATCommand + "] as it is already in the queue", cCommon.eDebugLevels.modem);
                return returnValue;
            }
            if (commandResult == "timeout")
            {
                WriteDebugLog("MODEM: timeout [" + pATCommand + "] ignored", cCommon.eDebugLevels.modem);
                return returnValue;
            }

            // CR is dropped and each LF becomes '|' before splitting. "\r\n+CSQ:5\r\n\r\nOK\r\n"
            // becomes ["", "+CSQ:5", "", "OK", ""]. The empty entries are skipped, giving
            // {"+CSQ":"5", "OK":"OK"}.
            string[] splitResults = commandResult.Replace("\r", string.Empty).Replace("\n", "|").Split('|');

            if (splitResults.Length > 0)
            {
                // One counter serves every kind of duplicate key. Two OK lines give OK and OK0,
                // and a later repeated ERROR line then gets ERROR1.
                int duplicate = 0;
                foreach (string result in splitResults)
                {
                    if (result == "ERROR")
                    {
                        // An ERROR line triggers an ATS80? query through the same queue, not
                        // discardable and with a 10 second timeout. The stored value is the whole
                        // raw reply with that query's answer in brackets.
                        string errorNumber = QueueATCommand("ATS80?", false, false, 10);
                        if (returnValue.ContainsKey("ERROR"))
                        {
                            returnValue.Add("ERROR" + duplicate++.ToString(), commandResult + " (" + errorNumber + ")");
                        }
                        else
                        {
                            returnValue.Add("ERROR", commandResult + " (" + errorNumber + ")");
                        }
                    }
                    else
                        if (result != string.Empty)
                        {
                            if (result.Contains(":"))
                            {
                                if (returnValue.ContainsKey(result.Substring(0, result.IndexOf(":"))))
                                {
                                    // The key is the text before the first colon and the value is
                                    // everything after it, so any spaces after the colon are kept
                                    // in the value.
                                    returnValue.Add(result.Substring(0, result.IndexOf(":")) + duplicate++.ToString(), result.Substring(result.IndexOf(":") + 1)); // This accomodates the possibility of multiple result lines containing ":"
                                }
                                else
                                {
                                    returnValue.Add(result.Substring(0, result.IndexOf(":")), result.Substring(result.IndexOf(":") + 1));
                                }
                            }
                            else
                            {
                                // If we have a string on its own such as "OK" multiple times so we need a unique key.
                                if (returnValue.ContainsKey(result))
                                {
                                    returnValue.Add(result + duplicate++.ToString(), result);
                                }
                                else
                                {
                                    returnValue.Add(result, result);
                                }
                            }
                        }
                }
            }
            else
            {
                // Stores the raw reply under NO AT RESULT.
                returnValue.Add("NO AT RESULT", commandResult);

            }

            if (_satelliteLocked && _modemType == cCommon.eModemTypes.nal && ModemPhase.Contains("SBD"))
            {
                // Restores the GPS phase for a nal modem only when the satellite is locked.
                // Otherwise the modem stays in SBD.
                ModemPhase = "GPS";
            }

            WriteDebugLog("modem unlocked", cCommon.eDebugLevels.modem);
            return returnValue;
        }

        /// <summary>
        /// Incremented with Interlocked, so every queued command gets a unique, increasing ID
        /// whichever thread adds it.
        /// </summary>
        private static int _modemQID = 0;
        /// <summary>
        /// Guards every read and write of ModemQueue. The separate process locker below lets only
        /// one thread drain the queue at a time.
        /// </summary>
        private static readonly object _modemQueueLocker = new object();
        private static readonly object _modemProcessLocker = new object();

        /// <summary>
        /// Adds an AT command to the modem queue and waits for ProcessModemQueue (run here or by the modem timer) to hand back the modem's response.
        /// Returns "skipped" when a newer duplicate replaced the command in the queue, "timeout" when it was not answered within pTimeout seconds.
        /// </summary>
        private static string QueueATCommand(string pATCommand, bool pCanDiscard, bool pRemoveOlderDuplicates, int pTimeout)
        {
            // The ID is taken before the queue lock, so IDs are unique but can reach the queue
            // slightly out of order between threads.
            int lQID = Interlocked.Increment(ref _modemQID);
            lock (_modemQueueLocker)
            {
                // The queue is created lazily by the first caller.
                if (ModemQueue == null)
                    ModemQueue = new cModemQueue(10);
                ModemQueue.Add(lQID, pATCommand, pCanDiscard, pRemoveOlderDuplicates, pTimeout);
            }
            WriteDebugLog("MODEM: queued [" + pATCommand + "] (QID " + lQID.ToString() + ")", cCommon.eDebugLevels.modem);

            // The deadline uses UtcNow, not satellite time, so a time correction does not stretch
            // or shorten it.
            DateTime lLimit = DateTime.UtcNow.AddSeconds(pTimeout);
            while (true)
            {
                lock (_modemQueueLocker)
                {
                    // A "not found" answer means the entry is gone from the queue, and this caller
                    // reports the command as skipped.
                    string lResponse = ModemQueue.GetModemResponse(lQID);
                    if (lResponse == "not found")
                        return "skipped";
                    if (lResponse != string.Empty)
                    {
                        ModemQueue.RemoveMessage(lQID);
                        return lResponse;
                    }
                    // A command the modem is still working on is never timed out here. Its caller
                    // keeps waiting past the limit, so the entry is not removed under
                    // ProcessModemQueue.
                    if (DateTime.UtcNow > lLimit && !ModemQueue.GetProcessing(lQID))
                    {
                        ModemQueue.RemoveMessage(lQID);
                        return "timeout";
                    }
                }
                // Called with the queue lock released. If another thread is already draining the
                // queue, TryEnter fails and this returns at once, and the caller polls again after
                // 100 ms.
                ProcessModemQueue(); // works the queue when no modem timer does (Shutdown's AT%OFF comes after it is stopped)
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends the queued AT commands to the modem in turn (modem timer, every second) and stores each response for its waiting caller.
        /// </summary>
        public static void ProcessModemQueue()
        {
            // The non-blocking TryEnter makes concurrent callers skip rather than queue up behind
            // each other.
            if (ModemQueue == null || !Monitor.TryEnter(_modemProcessLocker))
                return;
            try
            {
                while (true)
                {
                    int lQID;
                    string lATCommand;
                    int lTimeout;
                    lock (_modemQueueLocker)
                    {
                        lQID = ModemQueue.NextToProcess();
                        if (lQID == 0)
                            break;
                        // The entry is marked as processing while still under the lock, so a
                        // waiting caller's timeout check cannot remove it once it has been handed
                        // to the modem.
                        ModemQueue.SetProcessing(lQID);
                        lATCommand = ModemQueue.GetATCommand(lQID);
                        lTimeout = ModemQueue.GetTimeout(lQID);
                    }
                    // The modem call runs outside the queue lock, so callers can keep polling and
                    // adding commands during a slow reply.
                    string lResponse = cModemSingleton.Instance.ProcessATCommand(_modemType, lATCommand, _modemBaudRate, lTimeout);
                    lock (_modemQueueLocker)
                    {
                        ModemQueue.UpdateResponse(lQID, lResponse);
                    }
                    // no answer from the modem: try again on the next tick
                    if (lResponse == string.Empty)
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ProcessModemQueue error: " + ex.ToString());
            }
            finally
            {
                // Reached only after TryEnter succeeded, because the early return comes before the
                // try.
                Monitor.Exit(_modemProcessLocker);
            }
        }
        #endregion
        #region Add to queue functions
        /// <summary>
        /// Pipe-separated firmware, hardware and modem details, followed by name and free bytes for
        /// each drive whose name appears in the current directory. With current directory /opt/app
        /// and drives / and /opt, both are appended with no separator between them.
        /// </summary>
        public static void AddFirmwareUpgradeMessage()
        {
            StringBuilder returnValue = new StringBuilder();
            returnValue.Append(cCommon.FirmwareVersion + "|");
            returnValue.Append(Config.HardwareVersion + "|");
            returnValue.Append(_modemFirmwareRevision + "|");
            returnValue.Append(_modemHardwareRevision + "|");
            returnValue.Append(_modemDetails + "|");
            foreach (DriveInfo info in DriveInfo.GetDrives())
            {
                if (Environment.CurrentDirectory.Contains(info.Name))
                {
                    returnValue.Append(info.Name + " " + info.AvailableFreeSpace.ToString());
                }
            }
            // The same summary is passed as both message and data, with no position attached.
            QueueMessage(cCommon.eFalconMessageTypeFromMobile.PostFirmwareUpgrade, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, false, false, null, returnValue.ToString(), returnValue.ToString(), cCommon.ePriority.normal);
        }

        /// <summary>
        /// Free bytes on the filesystem holding the firmware (false) or the log archive on the SD card (true).
        /// </summary>
        public static long RemainingSpace(bool pLogSpace)
        {
            // Chooses the longest drive name that prefixes the path, which is the most specific
            // mount. For /mnt/sd/logs with drives / and /mnt/sd, it picks /mnt/sd. It returns 0
            // when no drive matches or the drive is not ready.
            string lPath = pLogSpace ? Config.LogArchivePath : Environment.CurrentDirectory;
            DriveInfo lDrive = null;
            foreach (DriveInfo info in DriveInfo.GetDrives())
            {
                if (lPath.StartsWith(info.Name) && (lDrive == null || info.Name.Length > lDrive.Name.Length))
                {
                    lDrive = info;
                }
            }
            return lDrive != null && lDrive.IsReady ? lDrive.AvailableFreeSpace : 0;
        }

        /// <summary>
        /// Builds key:value fields separated by '|' and queues them as an acknowledgement of a
        /// registration message, with the current position. Any exception is written to the console
        /// instead of being raised.
        /// </summary>
        private static void AddSystemInfoMessage(string pDeviceMsgID = "", bool pRegistering = false)
        {
            try
            {
                StringBuilder returnValue = new StringBuilder();
                returnValue.Append("R:" + pRegistering.ToString() + "|");
                returnValue.Append("FW:" + cCommon.FirmwareVersion + "|");
                returnValue.Append("OS:" + Environment.OSVersion.VersionString + "|");
                returnValue.Append("HW:" + Config.HardwareVersion + "|");
                returnValue.Append("MDM:" + _modemType.ToString() + "|");
                returnValue.Append("MFW:" + _modemFirmwareRevision + "|");
                returnValue.Append("MHW:" + _modemHardwareRevision + "|");
                returnValue.Append("MPR:" + _modemDetails + "|");
                returnValue.Append("RI:" + Config.TrackingIntervalCruise + "|");
                returnValue.Append("FS:" + RemainingSpace(false) + "|");
                returnValue.Append("SDC:" + RemainingSpace(true));
                QueueMessage(cCommon.eFalconMessageTypeFromMobile.Acknowledge, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Registrations, pDeviceMsgID, true, true, _currentPos, returnValue.ToString(), returnValue.ToString(), cCommon.ePriority.normal);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_satelliteTime.ToString() + ": AddSystemInfoMessage error: " + ex.ToString());
            }
        }

        public static void AddTextMessage(string pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice pOriginalMessageType, string pMessage, bool pInclPosition)
        {
            // Plain text is always sent uncompressed.
            SplitTextMessage(pDeviceMsgID, pOriginalMessageType, pMessage, pInclPosition, false);
        }

        private static void SplitTextMessage(string pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice pOriginalMessageType, string pMessage, bool pInclPosition, bool pCompressed)
        {
            // Split a message up into it's chunks of 6300.
            StringBuilder returnValue = new StringBuilder();
            // Parts is the message length divided by MAX_MESSAGE_PART_SIZE, rounded up. A length
            // of two full parts plus one character gives 3. An empty message gives 0 and takes the
            // single-part branch, with 0 in its part count.
            int messageParts = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(pMessage.Length) / Convert.ToDouble(cCommon.MAX_MESSAGE_PART_SIZE)));
            if (messageParts > 1)
            {
                WriteDebugLog("TX: Queueing text message in " + messageParts.ToString() + "parts.", cCommon.eDebugLevels.evstr);
                for (int i = 1; i <= messageParts; i++)
                {
                    if (pInclPosition)
                    {
                        // First header byte: the part count in the low 7 bits, with the top bit
                        // set for compressed text.
                        int value = messageParts & 0x7F;
                        value = value + (pCompressed ? 0x80 : 0x00);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));


                        // Second byte: the low 5 bits of _messageCycle, plus the low 3 bits of the
                        // session number in bits 5 to 7. Cycle 14 with session 3 gives 14+96=110.
                        value = _messageCycle & 0x1F;   // Top 5 bits of cycle
                        value = value + ((_sessionMessageNumber & 0x07) << 5);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));

                        // Third byte: bit 3 of the session number in bit 0, and the part index
                        // shifted left by one. Session 9, part 2 gives 1+4=5. Part indexes of 128
                        // or more do not fit, and Convert.ToByte throws.
                        value = (_sessionMessageNumber & 0x08) >> 3;  // Bottom 3 bits of message number
                        value = value + (i << 1);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));
                    }
                    else
                    {
                        // Without position, the header starts with the fix time. Hour low 5 bits,
                        // then minute low 3 bits in bits 5 to 7: 13:45:30 gives 13+(5<<5)=173.
                        int value = _currentPos.Time.Hour & 0x1F;       // Top 5 bits of time.

                        value = value + ((_currentPos.Time.Minute & 0x07) << 5);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));

                        // Minute bits 3 to 5 fill the low 3 bits, and seconds' low 5 bits fill the
                        // rest. For 13:45:30: (45&0x38)>>3=5 and 30<<3=240, giving 245.
                        value = (_currentPos.Time.Minute & 0x38) >> 3;  // Midsection (bits 5 to 9) and bottom two bits of minutes.
                        value = value + ((_currentPos.Time.Second & 0x1F) << 3);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));

                        // Bit 5 of the seconds goes in bit 0, the part count's low 6 bits in bits
                        // 1 to 6, and the compressed flag in the top bit. 30 seconds with 2 parts
                        // gives 0+4=4.
                        value = (_currentPos.Time.Second & 0x3F) >> 5;  // Seconds bits 3 to 6 
                        value = value + ((messageParts & 0x3F) << 1);
                        value = value + (pCompressed ? 0x80 : 0x00);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));

                        // The last two header bytes are the same cycle and session bytes as in the
                        // with-position branch.
                        value = _messageCycle & 0x1F;   // Top 5 bits of cycle
                        value = value + ((_sessionMessageNumber & 0x07) << 5);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));

                        value = (_sessionMessageNumber & 0x08) >> 3;  // Bottom 3 bits of message number
                        value = value + (i << 1);

                        returnValue.Append(Convert.ToChar(Convert.ToByte(value)));
                    }

                    if (i < messageParts)
                    {
                        // Every part but the last takes exactly MAX_MESSAGE_PART_SIZE characters,
                        // and the last takes whatever remains.
                        returnValue.Append(pMessage.Substring((i - 1) * cCommon.MAX_MESSAGE_PART_SIZE, cCommon.MAX_MESSAGE_PART_SIZE));
                    }
                    else
                    {
                        returnValue.Append(pMessage.Substring((i - 1) * cCommon.MAX_MESSAGE_PART_SIZE));
                    }
                    WriteDebugLog("TX: Queueing text message part " + i.ToString() + " " + (!pInclPosition ? string.Empty : "(with position)") + " data: " + returnValue.ToString(), cCommon.eDebugLevels.evstr);

                    // Only the first part carries a position and is sent as
                    // SuccessfullPollWithData. Later parts go without position. Every part passes
                    // the whole text as its message and its own header plus slice as its data.
                    if (pInclPosition && i == 1)
                    {
                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.SuccessfullPollWithData, cCommon.eFalconSubMessageTypeFromMobile.None, pOriginalMessageType, pDeviceMsgID, true, true, _currentPos, pMessage, returnValue.ToString(), cCommon.ePriority.normal);
                    }
                    else
                    {
                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.SuccessfullPollWithNoData, cCommon.eFalconSubMessageTypeFromMobile.None, pOriginalMessageType, pDeviceMsgID, false, false, null, pMessage, returnValue.ToString(), cCommon.ePriority.normal);
                    }
                    // Emptied so the next part starts a fresh header.
                    returnValue.Clear();
                }
                // Only multipart messages use up a session number. It goes back to 1 when
                // Handle1000msTick sees the hour change.
                _sessionMessageNumber++;
            }
            else
            {
                // A single part with position gets a one-byte header holding the part count and
                // compressed flag. Without position it gets the three fix-time bytes. Neither has
                // the cycle and session bytes.
                if (pInclPosition)
                {
                    int value = messageParts & 0x7F;   // Bits one to seven.
                    value = value + (pCompressed ? 0x80 : 0x00);

                    returnValue.Append(Convert.ToChar(Convert.ToByte(value)));
                }
                else
                {
                    int value = _currentPos.Time.Hour & 0x1F;       // Bits 1 to 5

                    value = value + ((_currentPos.Time.Minute & 0x07) << 5);

                    returnValue.Append(Convert.ToChar(Convert.ToByte(value)));


                    value = (_currentPos.Time.Minute & 0x38) >> 3;  // Bits 6 to 13
                    value = value + ((_currentPos.Time.Second & 0x1F) << 3);

                    returnValue.Append(Convert.ToChar(Convert.ToByte(value)));

                    value = (_currentPos.Time.Second & 0x3F) >> 5;  // Bits 14 onwards
                    value = value + ((messageParts & 0x3F) << 1);
                    value = value + (pCompressed ? 0x80 : 0x00);

                    returnValue.Append(Convert.ToChar(Convert.ToByte(value)));
                }

                returnValue.Append(pMessage);
                WriteDebugLog("TX: Queueing single text message " + (!pInclPosition ? string.Empty : "(with position)") + " data: " + returnValue.ToString(), cCommon.eDebugLevels.evstr);
                if (pInclPosition)
                {
                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.SuccessfullPollWithData, cCommon.eFalconSubMessageTypeFromMobile.None, pOriginalMessageType, pDeviceMsgID, true, true, _currentPos, pMessage, returnValue.ToString(), cCommon.ePriority.normal);
                }
                else
                {
                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.SuccessfullPollWithNoData, cCommon.eFalconSubMessageTypeFromMobile.None, pOriginalMessageType, pDeviceMsgID, false, false, null, pMessage, returnValue.ToString(), cCommon.ePriority.normal);
                }
            }
            return;
        }

        public static void QueueMessage(cCommon.eFalconMessageTypeFromMobile pMessageType, cCommon.eFalconSubMessageTypeFromMobile pSubMessageType, cCommon.eFalconMessageTypeFromDevice pOriginalMessageType, string pDeviceMsgID, bool pNeedsPosition, bool pIsCurrentPosition, cGPSDatum pPosition, string pMessage, string pData, cCommon.ePriority pPriority = cCommon.ePriority.normal)
        {
            // The datum is refreshed only when a position is needed, it is the current position,
            // and it is more than 5 seconds older than satellite time. At 12:00:10 a fix from
            // 12:00:04 is refreshed. pPosition must not be null in that case.
            if (pNeedsPosition && pIsCurrentPosition && pPosition.Time < SatelliteTime.AddSeconds(-5))
            {
                // Refresh the GPS datum for the current fix time.
                cGPSDatum currentLocation = RefreshGPS();
                // The refreshed fix is copied into the datum passed in only when its year lies
                // strictly between the two bounds. Otherwise the older fix is kept.
                if (currentLocation.Time.Year > 2017 && currentLocation.Time.Year < 2100)
                {
                    // Only use the refreshed fix if its date is plausible.
                    pPosition.CopyFrom(currentLocation);
                }
            }

            WriteDebugLog(pMessageType.ToString() + " @ " + (pPosition != null ? pPosition.Time.ToString() : "?"), cCommon.eDebugLevels.evstr);
            // The position is flagged as usable only when it is non-null, its time is set and it
            // is valid. Uptime is stored in whole seconds. The flight phase, alert mode and
            // acknowledged state are captured at the time of queueing.
            cFromMobileMessage qMessage = new cFromMobileMessage(cCommon.eTransmitStatus.NotQueued, pPriority, pMessageType, pSubMessageType, pOriginalMessageType, pDeviceMsgID, SatelliteTime, DateTime.MinValue, pNeedsPosition, (pPosition != null && pPosition.Time != DateTime.MinValue && pPosition.Valid), pPosition, Math.Floor(MillisecondsSinceStart / 1000.0), pMessage, pData, _flightPhase, _alertMode, _acknowledged);
            // The data-log row is written inside the queue lock, so its outgoing count includes
            // this message. Its event column holds the message type name and its event data holds
            // pData.
            lock (OutgoingQueue)
            {
                OutgoingQueue.AddMessage(qMessage);
                WriteDataLog(MessageTypeToString(pMessageType), pData, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
            }
        }
        #endregion
    }
}
