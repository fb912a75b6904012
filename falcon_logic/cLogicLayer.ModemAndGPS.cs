using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

#if !__MonoCS__
using Microsoft.Win32;
#endif


namespace rendara
{
    public static partial class cLogicLayer
    {
        #region public functions

        private static bool InitModem()
        {
            // Reset the modem (sets the DTR and timing to suit)
            if (_modemType == cCommon.eModemTypes.Skywave)
                cHardwareAPI.InitModemResetLine();

            // First time through - discover modem type and firmware
            Dictionary<string, string> modemResult;
            bool validResult = false;
            if (_modemSerial == string.Empty || _modemFirmwareRevision == string.Empty)
            {
                string attentionRequest = "AT";
                if (_modemType == cCommon.eModemTypes.Skywave)
                    attentionRequest += "+GSN;+GMR;S35=27;S50=0;S55=5;S31=250";
                else if (_modemType == cCommon.eModemTypes.QUAKE)
                    attentionRequest += "+GSN;+GMR;Q0;E1;V1;S35=27;S50=0;S55=5;S31=250";
                else
                    attentionRequest += "+GSN;+GMR;";

                modemResult = SendATCommand(attentionRequest, true, false, 10);

                bool modemNoResult = modemResult.Count == 0;

                _modemDetails = string.Empty;
                if (_modemType == cCommon.eModemTypes.Iridium)
                {
                    foreach (KeyValuePair<string, string> aResponse in modemResult)
                    {
                        if (aResponse.Key != attentionRequest)
                        {
                            if (aResponse.Key == aResponse.Value)
                            {
                                validResult = true;
                                _modemSerial = aResponse.Value.Trim();
                            }
                            else
                            {
                                switch (aResponse.Key)
                                {
                                    case "Hardware Version":
                                        validResult = true;
                                        _modemHardwareRevision = aResponse.Value.Trim();
                                        break;
                                    case "Modem DSP Version":
                                        validResult = true;
                                        _modemFirmwareRevision = aResponse.Value.Trim();
                                        break;
                                    case "Call Processor Version":
                                    case "DBB Version":
                                    case "RFA Version":
                                    case "NVM Version":
                                    case "BOOT Version":
                                        validResult = true;
                                        _modemDetails += "\r\n" + aResponse.Key + ": " + aResponse.Value.Trim();
                                        break;
                                    case "OK":
                                        validResult = true;
                                        break;
                                    case "NO AT RESULT":
                                        validResult = false;
                                        modemNoResult = true;
                                        break;
                                    default:
                                        WriteDebugLog("ERR: Received Iridium unknown key result " + aResponse.Key + " with value " + aResponse.Value + " in cLogicLayer.InitModem", cCommon.eDebugLevels.Basic);
                                        break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, string> aResponse in modemResult)
                    {
                        if (aResponse.Key != attentionRequest)
                        {
                            switch (aResponse.Key)
                            {
                                case "+GSN":
                                    validResult = true;
                                    _modemSerial = aResponse.Value.Trim();
                                    break;
                                case "+GMR":
                                    validResult = true;
                                    string[] revs = aResponse.Value.Split(',');
                                    _modemFirmwareRevision = revs[0];
                                    _modemHardwareRevision = revs[1];
                                    _modemDetails = revs[2];
                                    break;
                                case "OK":
                                    validResult = true;
                                    break;
                                case "NO AT RESULT":
                                    validResult = false;
                                    modemNoResult = true;
                                    break;
                                default:
                                    WriteDebugLog("ERR: Received unknown key result " + aResponse.Key + " with value " + aResponse.Value + " in cLogicLayer.InitModem", cCommon.eDebugLevels.Basic);
                                    break;
                            }
                        }
                    }
                }

                if (!validResult && modemNoResult != false)
                {
                    WriteDebugLog("MODEM: Unable to initialize modem - no response.", cCommon.eDebugLevels.Basic);
                }
                else if (!validResult)
                {
                    WriteDebugLog("MODEM: Unable to initialize modem - invalid response." + modemResult, cCommon.eDebugLevels.Basic);
                }
                else
                {
                    WriteDebugLog("MODEM: Successfully initialized modem " + _modemSerial, cCommon.eDebugLevels.Basic);
                }
            }

            // Now set the tracking tx mode
            if (_modemType != cCommon.eModemTypes.Iridium)
            {
                modemResult = SendATCommand("AT%TRK=1,1", true, true, 30);
                System.Threading.Thread.Sleep(2000);
                modemResult = SendATCommand("AT%MGRS C", true, true, 30);
            }

            // Once the recheck time has passed without a connection, switch to the other antenna
            if (_reInitModem != 0 && MillisecondsSinceStart > _reInitModem)
            {
                if (cCommon.HasInternalAntenna(Config.HardwareVersion) ||
                    (!cCommon.HasInternalAntenna(Config.HardwareVersion) && !Config.ExternalAntenna))
                {
                    // external only build type (no internal modem), so always use external - otherwise, check the setting
                    WriteDebugLog("Changing antenna as no connection available.", cCommon.eDebugLevels.Basic);
                    cCommon.sConfig config = Config;
                    config.ExternalAntenna = !Config.ExternalAntenna;
                    Config = config;
                    WriteDebugLog("Antenna now set to " + (!Config.ExternalAntenna ? "INTERNAL" : "EXTERNAL"), cCommon.eDebugLevels.Basic);
                    if (!cHardwareAPI.ExternalAntenna(Config.ExternalAntenna)) WriteDebugLog("Change of antenna failed.", cCommon.eDebugLevels.Basic);
                }
            }

            // if we don't have the time yet then read it again
            if (!_correctedTime)
                GetSatelliteTime();

            WriteDebugLog("Initialising " + ModemType + " modem (recheck at " + _reInitModem + " milliseconds)", cCommon.eDebugLevels.Basic);

            return validResult;
        }

        private static cCommon.eModemTypes DetectModem()
        {
            string modemType = QueueATCommand("AT+GMM", false, true, 10);
            WriteDebugLog("Received response [" + modemType + "]", cCommon.eDebugLevels.Basic);

            if (modemType == string.Empty || modemType.Contains("$GLGSV"))
            {
                WriteDebugLog("No result at 9600", cCommon.eDebugLevels.Basic);
                _modemType = cCommon.eModemTypes.Iridium;
                ModemPhase = "SBD";
                modemType = QueueATCommand("AT+GMM", false, true, 10);
                WriteDebugLog("Received response [" + modemType + "]", cCommon.eDebugLevels.Basic);
            }

            if (modemType.Contains("OGi"))
            {
                WriteDebugLog("OGi Modem confirmed.", cCommon.eDebugLevels.Critical);
                return cCommon.eModemTypes.QUAKE;
            }
            if (modemType.Contains("IsatData Pro") || modemType.Contains("AT+GMM"))
            {
                WriteDebugLog("Skywave IDP Modem confirmed.", cCommon.eDebugLevels.Basic);
                return cCommon.eModemTypes.Skywave;
            }

            return cCommon.eModemTypes.Iridium;
        }

        public static void StartGPSListener()
        {
            WriteDebugLog("QUAKE Iridium Modem confirmed - starting GPS listener thread...", cCommon.eDebugLevels.Basic);

            _stopGPSListener = false;
            iridiumGPSListener = new Thread(IridiumGPSListener);
            iridiumGPSListener.IsBackground = true;
            iridiumGPSListener.Start();
        }
        public static void StopGPSListener()
        {
            if (iridiumGPSListener != null && iridiumGPSListener.IsAlive)
            {
                WriteDebugLog("QUAKE Iridium Modem confirmed - stopping GPS listener thread...", cCommon.eDebugLevels.Basic);
                _stopGPSListener = true;
                iridiumGPSListener.Join();
            }
        }

        private static void IridiumGPSListener()
        {
            try
            {
                while (!_stopGPSListener)
                {
                    try
                    {
                        if (_satelliteLocked && ModemPhase.Contains("GPS"))
                        {
                            // this will wait here for a response, ensuring only one string is listened for at a time
                            string result = cModemSingleton.Instance.GetIridiumGPSData(cCommon.eModemTypes.Iridium, cCommon.BAUD_9600);
                            cGPSDatum gps = DecodeGPSString(result);
                            if (gps.Valid && gps.Time > _iridiumPos.Time)
                            {
                                // a new datum each time, so a reader never copies one half written
                                cGPSDatum merged = new cGPSDatum();
                                merged.CopyFrom(_iridiumPos);
                                merged.CopyFrom(gps);
                                _iridiumPos = merged;
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        WriteDebugLog("GPS ERROR in IridiumGPSListener: " + e, cCommon.eDebugLevels.GPS);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadAbortException)) // thread was killed because app has closed - no problemo!
                { return; }
                WriteDebugLog("GPS: Exception in IridiumGPSListener...\r\n" + ex, cCommon.eDebugLevels.GPS);
            }
        }

        private static void ResetModem(string pSource)
        {
            WriteDebugLog("MODEM: Resetting modem (" + pSource + ")...", cCommon.eDebugLevels.Basic);
            cModemSingleton.Instance.ResetModem();
            cHardwareAPI.ResetModem();
            _reInitModemGPS = MillisecondsSinceStart + 30000; // wait 30 seconds between modem GPS and AT comms - was 2 minutes, but cut down to make mifi better!
            _satelliteSignal = 0;
            _satelliteLocked = false;
            _modemReset = true;
            _satelliteState = "Reset";

            ModemQueue.Purge();

            WriteDebugLog("****************** SATELLITE SIGNAL LOST ******************", cCommon.eDebugLevels.Basic);

            // Need to reset the modem
            Thread.Sleep(2000);
            InitModem();
            QueueMessage(cCommon.eFalconMessageTypeFromMobile.Configuration,
                cCommon.eFalconSubMessageTypeFromMobile.RequestedConfiguration, 
                cCommon.eFalconMessageTypeFromDevice.Unknown, 
                string.Empty, false, false, null, string.Empty, pSource, cCommon.ePriority.Low);
        }
        
        public static void ShowFailure(string pEx)
        {
            cHardwareAPI.SetLEDs(_ledBrightnessLevel, cCommon.eLEDColors.Red, cCommon.eLEDColors.Red, cCommon.eLEDColors.Red, cCommon.eLEDColors.Red, cCommon.eLEDColors.Red);
            WriteDebugLog("FAILURE AT STARTUP: " + pEx, cCommon.eDebugLevels.Critical);
        }
        private static void ShowBluetoothQueue()
        {
            if (BluetoothQueue == null || BluetoothQueue.Queue.Length == 0)
                WriteDebugLog("RX: No items in the Bluetooth queue...", cCommon.eDebugLevels.Bluetooth);
            else
            {
                foreach (cBluetoothMessage msg in BluetoothQueue.Queue)
                {
                    if (msg.Status != cCommon.eBluetoothBufferStatus.Empty)
                        WriteDebugLog("RX: Message ID " + msg.Id + " req [" + msg.Request + "] resp [" + msg.Response + "] status " + msg.Status, cCommon.eDebugLevels.Bluetooth);
                }
            }
        }

        private static void ChangeAlertStatus(string pDeviceMsgID)
        {
            // this checks to see if we just sent an alertModeOff or alertModeOn message so that a rapidly flashing button doesn't turn the
            //  device on or off multiple times
            if (_alertMode && _lastAlertHoldEvent != DateTime.MinValue)
            {
                if ((DateTime.UtcNow - _lastAlertHoldEvent).TotalMilliseconds <= cCommon.ALERT_DEBOUNCE)
                    return;
            }
            
            if (_alertMode)
                _lastAlertHoldEvent = DateTime.UtcNow;
            else
                _lastAlertHoldEvent = DateTime.MinValue;

            _alertMode = !_alertMode;

            _quietModeNextBlip = DateTime.MaxValue;
            _quietMode = false;
            _quietModeTrigger = SatelliteTime.AddSeconds(cCommon.QUIET_MODE_COUNTDOWN);
            cHardwareAPI.SetLEDs(_ledBrightnessLevel, LED1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color, _led4Bluetooth.Color, _led5Power.Color);

            if (_alertMode)
            {
                QueueMessage(cCommon.eFalconMessageTypeFromMobile.AlertModeOn,
                    cCommon.eFalconSubMessageTypeFromMobile.None,
                    cCommon.eFalconMessageTypeFromDevice.Ok,
                    pDeviceMsgID, true, true, _currentPos, null, null, cCommon.ePriority.High);
            }
            else
            {
                QueueMessage(cCommon.eFalconMessageTypeFromMobile.AlertModeOff,
                    cCommon.eFalconSubMessageTypeFromMobile.None,
                    cCommon.eFalconMessageTypeFromDevice.Ok,
                    pDeviceMsgID, true, true, _currentPos, null, null, cCommon.ePriority.High);
            }

            _activeTrackingInterval = CurrentInterval;
            _nextPositionTrigger = MillisecondsSinceStart + ((int)_activeTrackingInterval * 1000);
            
        }
        #endregion

        #region private functions
        private static cGPSDatum RefreshGPS()
        {
            // Iridium doesn't support GPS requests
            if (_modemType == cCommon.eModemTypes.Iridium || _modemType == cCommon.eModemTypes.Unknown)
            {
                WriteDebugLog("GPS: Returning Iridium pos from RefreshGPS (" + _iridiumPos.Latitude + ";" + _iridiumPos.Longitude + ")", cCommon.eDebugLevels.GPS);
                return _iridiumPos;
            }

            cGPSDatum res = new cGPSDatum();
            cGPSDatum best = new cGPSDatum();
            WriteDebugLog("GPS: Refreshing GPS position data...", cCommon.eDebugLevels.GPS);

            string request = "AT%GPS=60,1,\"GGA\";%GPS=60,1,\"RMC\"";

            if (ModemType == cCommon.eModemTypes.QUAKE)
                request = "AT%GPS=60,2,\"GGA\",\"RMC\"";

            Dictionary<string, string> response = SendATCommand(request, true, true, 10);

            WriteDebugLog("GPS: got result from modem (" + ((response != null) ? (response.Count + " items") : "NULL") + ")", cCommon.eDebugLevels.GPS);

            if (response.Count > 0)
            {
                foreach (KeyValuePair<string, string> aResponse in response)
                {
                    if (aResponse.Key == "ERROR")
                    {
                        WriteDebugLog("GPS: No GPS position available " + aResponse.Key + aResponse.Value, cCommon.eDebugLevels.GPS);
                    }
                    else if (aResponse.Key != request)
                    {
                        res = DecodeGPSString(aResponse.Value);
                        if (res.Time.Year > 2015 && res.Time.Year < 2100 && res.Time >= best.Time && (res.FixType == null || (int)res.FixType != 0x2F))
                        {
                            WriteDebugLog("RefreshGPS before " + best.Speed + " and " + res.Speed, cCommon.eDebugLevels.GPS);
                            best.CopyFrom(res);
                            WriteDebugLog("RefreshGPS after " + best.Speed + " and " + res.Speed, cCommon.eDebugLevels.GPS);
                        }
                    }
                }
            }
            else
            {
                WriteDebugLog("No GPS position available (" + ((response != null) ? (response.Count + " items") : "NULL") + ")", cCommon.eDebugLevels.GPS);
            }

            WriteDebugLog("GPS: Decoded position data : " + best.Time + " " + best.Latitude + " " + best.Longitude + " " + best.Speed + "km/h", cCommon.eDebugLevels.GPS);

            return best;
        }
        private static void CheckGPS()
        {
            try
            {
                // take a new fix and check it for flight events and geofences
                cGPSDatum fix = RefreshGPS();
                if (fix.Valid && fix.Time > _currentPos.Time)
                {
                    _previousPos.CopyFrom(_currentPos);
                    _currentPos.CopyFrom(fix);
                    WriteDebugLog("GPS: new fix " + _currentPos.Time + " " + _currentPos.Latitude + ";" + _currentPos.Longitude + " " + _currentPos.Speed + "km/h " + _currentPos.Altitude + "m", cCommon.eDebugLevels.GPS);

                    CheckNotifications();
                    CheckGeofenceViolations();
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog("GPS: Exception in CheckGPS...\r\n" + ex, cCommon.eDebugLevels.GPS);
            }
        }
        private static cGPSDatum DecodeGPSString(string pGPSLine)
        {
            string gpsString = string.Empty;
            try
            {
                DateTime gpsDT = DateTime.MinValue;
                double latitude = 0;
                double longitude = 0;
                double? speed = null;
                double? altitude = null;
                double? course = null;
                double? dilution = null;
                char? fixType = null;
                int? satellites = null;

                bool noFix = false;

                string[] sections = pGPSLine.Split(',');
                
                if (sections.Length > 0)
                {
                    gpsString = pGPSLine;
                    switch (sections[0].Trim())
                    {
                        case "$GPGGA":
                        case "$GNGGA":
                            // GGA,224244.471,               ,N,               ,E,1,6,1.37,23.101,F,0,,,,*41
                            if (sections[1] != string.Empty)
                            {
                                WriteDebugLog("GPS: Have a valid GGA sentence: " + pGPSLine, cCommon.eDebugLevels.GPS);
                                gpsDT = new DateTime(SatelliteTime.Year, SatelliteTime.Month, SatelliteTime.Day).AddHours(Convert.ToInt32(sections[1].Substring(0, 2))).AddMinutes(Convert.ToInt32(sections[1].Substring(2, 2))).AddSeconds(Convert.ToInt32(sections[1].Substring(4, 2)));
                                if (gpsDT.Year > 2013 && gpsDT.Year < 2100)
                                {
                                    if (Math.Abs((SatelliteTime - gpsDT).TotalMinutes) > 2) CorrectTime(gpsDT, "GGA");
                                }
                                else
                                    gpsDT = DateTime.MinValue;

                                if (sections[2] != string.Empty)
                                {
                                    if (!double.TryParse(sections[2], out latitude))
                                        WriteDebugLog("ERROR: Parsing latitude " + sections[2], cCommon.eDebugLevels.GPS);
                                    else
                                    {
                                        latitude = Math.Floor(latitude / 100) + (latitude % 100) / 60;
                                    }
                                    if (sections[3] == "S") latitude *= -1;

                                    if (!double.TryParse(sections[4], out longitude))
                                        WriteDebugLog("ERROR: Parsing longitude " + sections[4], cCommon.eDebugLevels.GPS);
                                    else
                                    {
                                        longitude = Math.Floor(longitude / 100) + (longitude % 100) / 60;
                                    }
                                    if (sections[5] == "W") longitude *= -1;

                                    fixType = (sections[6] == "0") ? (char?)0x2F : (char?)0x33;

                                    int intSats;
                                    if (!int.TryParse(sections[7], out intSats))
                                    {
                                        WriteDebugLog("ERROR: Parsing number of satellites " + sections[7], cCommon.eDebugLevels.GPS);
                                        satellites = null;
                                    }
                                    else
                                        satellites = intSats;

                                    double dblHDOP;
                                    if (!double.TryParse(sections[8], out dblHDOP))
                                    {
                                        WriteDebugLog("ERROR: Parsing DOP " + sections[8], cCommon.eDebugLevels.GPS);
                                        dilution = null;
                                    }
                                    else
                                        dilution = dblHDOP;

                                    double
                                        dblAltitude;
                                    if (!double.TryParse(sections[9], out dblAltitude))
                                    {
                                        WriteDebugLog("ERROR: Parsing altitude " + sections[9], cCommon.eDebugLevels.GPS);
                                        altitude = null;
                                    }
                                    else
                                        altitude = Math.Floor(dblAltitude);

                                    if (sections[10] == "F" && altitude != null) altitude /= 3.281;

                                    double altCorrection = 0;
                                    if (!double.TryParse(sections[11], out altCorrection))
                                        WriteDebugLog("ERROR: Parsing correction " + sections[11], cCommon.eDebugLevels.GPS);
                                    else if (altitude != null)
                                    {
                                        if (sections[12] == "F") altitude += (altCorrection / 3.281);
                                        else altitude += (altCorrection);
                                    }



                                    if (gpsDT != DateTime.MinValue)
                                    {
                                        bool isSouth = (gpsDT.Month > 9 || gpsDT.Month < 4);
                                        if (latitude < 0) isSouth = !isSouth;

                                        int hourAdjust = (SatelliteTime.Hour + 24 + ((longitude > 0) ? 1 : -1) * Convert.ToInt32(Math.Floor(Math.Abs(longitude) / 15))) % 24;
                                        if (isSouth)
                                            _isDaytime = (hourAdjust >= 8 && hourAdjust < 16);
                                        else
                                            _isDaytime = (hourAdjust >= 6 && hourAdjust < 18);
                                    }

                                    if (fixType != null && (int)fixType == 0x2F) noFix = true;
                                }
                            }
                            break;
                        case "$GPRMC":
                        case "$GNRMC":
                            // GPRMC,005035.722,A,               ,E,               ,N,0.23,145.97,240914,,,A*6A
                            if (sections[2] == "A")
                            {
                                WriteDebugLog("GPS: Have a valid RMC sentence: " + pGPSLine, cCommon.eDebugLevels.GPS);
                                gpsDT = new DateTime(SatelliteTime.Year, SatelliteTime.Month, SatelliteTime.Day).AddHours(Convert.ToInt32(sections[1].Substring(0, 2))).AddMinutes(Convert.ToInt32(sections[1].Substring(2, 2))).AddSeconds(Convert.ToInt32(sections[1].Substring(4, 2)));
                                if (sections[3] != string.Empty)
                                {
                                    if (!double.TryParse(sections[3], out latitude))
                                        WriteDebugLog("ERROR: Parsing latitude " + sections[3], cCommon.eDebugLevels.GPS);
                                    else
                                    {
                                        latitude = Math.Floor(latitude / 100) + (latitude % 100) / 60;
                                    }
                                    if (sections[4] == "S") latitude *= -1;
                                }
                                if (sections[5] != string.Empty)
                                {
                                    if (!double.TryParse(sections[5], out longitude))
                                        WriteDebugLog("ERROR: Parsing longitude " + sections[5], cCommon.eDebugLevels.GPS);
                                    else
                                    {
                                        longitude = Math.Floor(longitude / 100) + (longitude % 100) / 60;
                                    }
                                    if (sections[6] == "W") longitude *= -1;
                                }

                                fixType = (latitude == 0 || longitude == 0) ? (char?)0x2F : (char?)0x33;

                                double knots;
                                if (!double.TryParse(sections[7], out knots))
                                {
                                    WriteDebugLog("ERROR: Parsing speed " + sections[7], cCommon.eDebugLevels.GPS);
                                    speed = null;
                                }
                                else
                                {
                                    speed = Math.Floor(knots / 0.5396); // km/h
                                    WriteDebugLog("Got speed " + speed + " from " + sections[7], cCommon.eDebugLevels.GPS);
                                }

                                if (sections[8] == string.Empty || !double.TryParse(sections[8], out knots))
                                {
                                    WriteDebugLog("ERROR: Parsing track " + sections[8], cCommon.eDebugLevels.GPS);
                                    course = null;
                                }
                                else
                                {
                                    course = Math.Floor(knots);
                                    WriteDebugLog("Got track " + course + " from " + sections[8], cCommon.eDebugLevels.GPS);
                                }

                                if (speed != null && speed > 0)
                                    if (speed != null && speed > 0) WriteDebugLog("Got a GPS speed: " + speed + " " + sections[7], cCommon.eDebugLevels.GPS);

                                if (gpsDT.Year < 2014 || gpsDT.Year > 2100)
                                {
                                    WriteDebugLog("GPS: No valid date as yet: " + gpsDT, cCommon.eDebugLevels.GPS);

                                    gpsDT = new DateTime(2000 + Convert.ToInt32(sections[9].Substring(4, 2)), Convert.ToInt32(sections[9].Substring(2, 2)), Convert.ToInt32(sections[9].Substring(0, 2)), gpsDT.Hour, gpsDT.Minute, gpsDT.Second);
                                    if (gpsDT.Hour != 0 && gpsDT.Minute != 0 && gpsDT.Second != 0)
                                    {
                                        if (gpsDT.Year > 2014 || Math.Abs((SatelliteTime - gpsDT).TotalMinutes) > 2)
                                        {
                                            if (_modemType == cCommon.eModemTypes.Skywave || _modemType == cCommon.eModemTypes.Iridium)
                                                CorrectTime(gpsDT, "RMC");
                                        }
                                    }
                                }
                            }
                            break;
                        case "$GNGSA":
                        case "$GPGSV":
                        case "$GLGSV":
                            break;
                        case "$GNGLL":
                        case "$GNTXT":
                        case "$GNVTG":
                        case "OK":
                            break;
                        default:
                            WriteDebugLog("GPS: Unknown GPS type " + sections[0], cCommon.eDebugLevels.GPS);
                            break;
                    }
                }
                else WriteDebugLog("GPS ERROR: Unknown GPS response: " + pGPSLine, cCommon.eDebugLevels.GPS);
                // Handy if we ever want to test max speeds on Mars...
                if (_artificialSpeed >= 0)
                    speed = _artificialSpeed;
                if (_artificialAltitude >= 0)
                    altitude = _artificialAltitude;

                // for Skywave and QUAKE, reset the modem if GPS has gone too long without a fix
                if (_modemType == cCommon.eModemTypes.Skywave || _modemType == cCommon.eModemTypes.QUAKE)
                {
                    if (!noFix)
                    {
                        if (_reInitModemGPS > 0)
                            WriteDebugLog("MODEM: GPS acquired...", cCommon.eDebugLevels.GPS);
                        _reInitModemGPS = 0;
                    }
                    else if (noFix && MillisecondsSinceStart > 120000)
                    {
                        if (_reInitModemGPS == 0)
                        {
                            _reInitModemGPS = MillisecondsSinceStart + SUICIDE_TIMEOUT;
                            WriteDebugLog("MODEM: GPS Reinitialization timer started - will trigger at " + _reInitModemGPS, cCommon.eDebugLevels.GPS);
                        }
                        else if (MillisecondsSinceStart > _reInitModemGPS)
                        {
                            _reInitModemGPS += SUICIDE_TIMEOUT; // Try again in five minutes if we fall over
                            ResetModem("GPS");
                        }
                    }
                }

                WriteDebugLog("DecodeGPS complete " + gpsDT + "," + latitude + "," + longitude + "," + speed + "," + altitude + "," + course + "," + dilution + "," + fixType + "," + satellites, cCommon.eDebugLevels.GPS);

                return new cGPSDatum(gpsDT, latitude, longitude, speed, altitude, course, dilution, fixType, satellites);
            }
            catch (Exception ex)
            {
                throw new Exception("Error in DecodeGPSString in part " + gpsString, ex);
            }
        }
        #endregion 
    }
}
