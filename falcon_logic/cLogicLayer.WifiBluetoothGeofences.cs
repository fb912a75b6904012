using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using rendara;
using Common = rendara.cCommon;
using Newtonsoft.Json;

namespace rendara
{
    public static partial class cLogicLayer
    {
        #region WIFI METHODS
        public static string ProcessWifiData(string pClientIP, int pPortNumber, string pIncoming)
        {
            if (pIncoming.Trim() == string.Empty)
            {
                return string.Empty;
            }

            if (!WifiQueues.ContainsKey(pClientIP))
            {
                WifiQueues.Add(pClientIP, new cWifiIncomingQueue(0));
            }

            WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: Received Wifi data " + pIncoming + " from " + pClientIP, Common.eDebugLevels.diagWiFi);

            string result = string.Empty;
            while (pIncoming != string.Empty)
            {
                cWifiMessage message = null;
                cWifiIncomingQueue wifiQueue = WifiQueues[pClientIP];
                if (wifiQueue.Size > 0)
                {
                    if (wifiQueue.Queue[wifiQueue.Size - 1].Status == Common.eWifiBufferStatus.InProcess)
                    {
                        message = wifiQueue.Queue[wifiQueue.Size - 1];
                    }
                    else
                    {
                        message = new cWifiMessage(pClientIP, Common.eWifiBufferStatus.InProcess, DateTime.UtcNow);
                        WifiQueues[pClientIP].AddMessage(message);
                    }
                }
                else
                {
                    message = new cWifiMessage(pClientIP, Common.eWifiBufferStatus.InProcess, DateTime.UtcNow);
                    WifiQueues[pClientIP].AddMessage(message);
                }
                pIncoming = message.Request + pIncoming;
                WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: pCurrent=" + pIncoming, Common.eDebugLevels.diagWiFi);
                bool end = false;
                if (pIncoming.IndexOf("POST") == 0 || pIncoming.Contains("HTTP/1.1"))
                {
                    WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: " + pIncoming, Common.eDebugLevels.diagWiFi);
                    if (pIncoming.Contains("<EOF>"))
                    {
                        end = true;
                    }
                }
                else
                {
                    pIncoming = pIncoming.Contains("<fbti") ? pIncoming.Substring(pIncoming.IndexOf("<fbti")) : string.Empty;
                    WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: pIncoming(1) =" + pIncoming, Common.eDebugLevels.diagWiFi);
                    end = pIncoming.Contains("</fbti>");
                }

                if (end)
                {
                    if (pIncoming.Contains("</fbti>"))
                    {
                        message.Request = pIncoming.Substring(0, pIncoming.IndexOf("</fbti>") + "</fbti>".Length);
                        result = result + ProcessDeviceRequest(message);
                        message.Status = Common.eWifiBufferStatus.Processed;
                        pIncoming = pIncoming.Replace(message.Request, string.Empty);
                        WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: pIncoming(2)=" + pIncoming, Common.eDebugLevels.diagWiFi);
                    }
                    else
                    {
                        int jsonStart = pIncoming.IndexOf("{");
                        if (jsonStart < 0)
                        {
                            message.Request = string.Empty;
                            message.Status = Common.eWifiBufferStatus.Processed;
                            pIncoming = pIncoming.Substring(pIncoming.IndexOf("<EOF>") + "<EOF>".Length).Trim();
                            continue;
                        }

                        if (pIncoming.IndexOf("<EOF>", jsonStart) < 0)
                        {
                            message.Request = pIncoming;
                            break;
                        }

                        pIncoming = pIncoming.Substring(jsonStart);
                        message.Request = pIncoming.Substring(0, pIncoming.IndexOf("<EOF>") + "<EOF>".Length);
                        message.Request = message.Request.Replace("<EOF>", string.Empty).Trim();
                        WriteDebugLog("********************************** Have an EMM Message to process: " + message.Request, Common.eDebugLevels.diagWiFi);
                        message.Status = Common.eWifiBufferStatus.Complete;
                        result = result + ProcessEMMData(message);
                        message.Status = Common.eWifiBufferStatus.Processed;
                        pIncoming = pIncoming.Substring(pIncoming.IndexOf("<EOF>") + "<EOF>".Length).Trim();
                        WriteDebugLog("WIFI EMM RX: pIncoming(2)=" + pIncoming, Common.eDebugLevels.diagWiFi);
                    }
                }
                else
                {
                    if (pIncoming != string.Empty)
                    {
                        message.Request = pIncoming;
                    }
                    break;
                }
            }

            return result;
        }

        public static void InitWifi()
        {
            WriteDebugLog("WIFI: initialising the access point...", Common.eDebugLevels.diagWiFi);
            if (WifiQueues == null)
            {
                WifiQueues = new Dictionary<string, cWifiIncomingQueue>();
            }
            cHardwareAPI.WifiInit("Falcon WiFi");
            _wifiConnect = true;
        }

        public static void DisconnectWifi(int pPortNumber)
        {
            WriteDebugLog("WIFI (" + pPortNumber.ToString() + "): disconnecting...", Common.eDebugLevels.diagWiFi);
            _wifiConnect = false;
            if (WifiQueues != null)
            {
                WifiQueues.Clear();
            }
            WiFiSetState(Common.eLED3State.Off);
        }

        public static void WiFiSetState(Common.eLED3State pState)
        {
            WriteDebugLog("WIFI: LED state " + _led3Wifi.State.ToString() + " -> " + pState.ToString(), Common.eDebugLevels.diagWiFi);
            _led3Wifi.State = pState;
        }
        #endregion
        #region BLUETOOTH METHODS

        public static void InitBluetooth()
        {
            WriteDebugLog("BT: initialising bluetooth...", Common.eDebugLevels.diagSerialPort);
            if (BluetoothQueue == null)
            {
                BluetoothQueue = new cBluetoothIncomingQueue(0);
            }
            cHardwareAPI.BluetoothInit(false);
        }

        public static void CheckForBluetoothData()
        {
            if (!cHardwareAPI.BluetoothBusyWriting)
            {
                WriteDebugLog("RX: Checking for bluetooth data" + (!cHardwareAPI.BluetoothPaired ? " (NOT PAIRED)" : " (PAIRED)"), Common.eDebugLevels.diagSerialPort);

                string input = cHardwareAPI.BluetoothRx();

                // If data is found in the port, process it
                if (input != string.Empty)
                {
                    ProcessBluetoothData(input);
                }
            }
        }

        private static void ProcessBluetoothData(string pIncoming)
        {
            if (pIncoming.Trim() == string.Empty)
            {
                return;
            }

            WriteDebugLog("RX: Received data " + pIncoming, Common.eDebugLevels.diagSerialPort);

            string lCurrent = pIncoming;
            cBluetoothMessage lProcessing = null;
            if (BluetoothQueue.Size > 0)
            {
                if (BluetoothQueue.Queue[BluetoothQueue.Size - 1].Status == Common.eBluetoothBufferStatus.InProcess)
                {
                    lProcessing = BluetoothQueue.Queue[BluetoothQueue.Size - 1];
                }
                else
                {
                    lProcessing = new cBluetoothMessage(Common.eBluetoothBufferStatus.InProcess, DateTime.UtcNow);
                    BluetoothQueue.AddMessage(lProcessing);
                }
            }
            else
            {
                lProcessing = new cBluetoothMessage(Common.eBluetoothBufferStatus.InProcess, DateTime.UtcNow);
                BluetoothQueue.AddMessage(lProcessing);
            }

            lCurrent = lProcessing.Request + lCurrent;
            while (true)
            {
                WriteDebugLog("RX: pCurrent=" + lCurrent, Common.eDebugLevels.diagSerialPort);

                lCurrent = lCurrent.Contains("<fbti") ? lCurrent.Substring(lCurrent.IndexOf("<fbti")) : string.Empty;
                if (lCurrent.Contains("</fbti>"))
                {
                    lProcessing.Request = lCurrent.Substring(0, lCurrent.IndexOf("</fbti>") + "</fbti>".Length);

                    lProcessing.Status = Common.eBluetoothBufferStatus.Complete;
                    lCurrent = lCurrent.Replace(lProcessing.Request, string.Empty);
                    if (lCurrent != string.Empty)
                    {
                        lProcessing = new cBluetoothMessage(Common.eBluetoothBufferStatus.InProcess, DateTime.UtcNow);
                        BluetoothQueue.AddMessage(lProcessing);
                    }
                }
                else
                {
                    break;
                }
            }

            if (lCurrent != string.Empty)
            {
                lProcessing.Request = lCurrent;
            }

            WriteDebugLog("RX: Completed processing incoming bluetooth", Common.eDebugLevels.diagSerialPort);

            ShowBluetoothQueue();
        }

        private static void ProcessBluetoothQueue()
        {
            if (BluetoothQueue != null)
            {
                if (BluetoothQueue.Size > 0)
                {
                    lock (BluetoothQueue)
                    {
                        foreach (cBluetoothMessage message in BluetoothQueue.Queue)
                        {
                            if (message.Status == Common.eBluetoothBufferStatus.Transmitted &&
                                message.Acknowledged == DateTime.MinValue &&
                                message.Expiry < SatelliteTime)
                            {
                                bool exists = false;
                                foreach (cBluetoothMessage m in BluetoothQueue.Queue)
                                {
                                    if (m.Id != message.Id &&
                                        m.RequestType == Common.eFalconMessageTypeFromDevice.GetConfiguration &&
                                        m.Received > message.Received)
                                    {
                                        WriteDebugLog("BT: Skipping retransmission of bluetooth response " + message.Id.ToString() +
                                        " until " + m.Id.ToString() + " is processed...", Common.eDebugLevels.diagSerialPort);
                                        exists = true;
                                        break;
                                    }
                                }

                                if (!exists && message.Received >= BluetoothQueue.LatestOfType(message.RequestType))
                                {
                                    WriteDebugLog("BT: Reattempting the transmission of bluetooth response " + message.Id.ToString() +
                                    " after " + (SatelliteTime - message.Expiry).TotalSeconds.ToString() + " seconds", Common.eDebugLevels.diagSerialPort);

                                    if (message.RetryCount < 3)
                                    {
                                        message.RetryCount = message.RetryCount + 1;
                                        message.Status = Common.eBluetoothBufferStatus.ReadyToTransmit;
                                        message.Expiry = SatelliteTime.AddSeconds(15d);
                                    }
                                    else
                                    {
                                        message.Status = Common.eBluetoothBufferStatus.TransmissionFailed;
                                    }
                                }
                                else
                                {
                                    ShowBluetoothQueue();

                                    WriteDebugLog("BT: Marking bluetooth response " + message.Id.ToString() +
                                    " as failed due to later request of type  " + message.RequestType.ToString(), Common.eDebugLevels.diagSerialPort);
                                    message.Status = Common.eBluetoothBufferStatus.TransmissionFailed;
                                }
                            }

                            if (message.Status == Common.eBluetoothBufferStatus.Complete)
                            {
                                ProcessDeviceRequest(message);
                            }

                            if (message.Status == Common.eBluetoothBufferStatus.ReadyToTransmit)
                            {
                                ProcessBluetoothResponse(message);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region GEOFENCE METHODS

        private static void CheckGeofenceViolations()
        {
            if (_geofences.Length == 0 || !_currentPos.Valid)
            {
                _geofenceViolation = false;
                WriteDebugLog("No geofences to check...", Common.eDebugLevels.diagGeofence);
                return;
            }

            var anyViolation = false;

            for (var x = 0; x < _geofences.Length; x++)
            {
                var geofence = _geofences.Items[x];

                if ((_currentPos.Time - geofence.PositionTimeChecked).TotalSeconds > 60)
                {
                    WriteDebugLog("Checking geofence : " + geofence.Name + " (" + x.ToString() + " of " + _geofences.Length.ToString() + ") against position " + _currentPos.Time.ToString(), Common.eDebugLevels.diagGeofence);
                    if (geofence.Violation(_currentPos.Latitude, _currentPos.Longitude, (int)_currentPos.Altitude))
                    {
                        if (geofence.ViolationReported == DateTime.MinValue)
                        {
                            if (Config.GeofenceNotification != '.')
                            {
                                if (Config.GeofenceNotification == 'N')
                                {
                                    QueueMessage(Common.eFalconMessageTypeFromMobile.GeofenceExcursion, Common.eFalconSubMessageTypeFromMobile.None, Common.eFalconMessageTypeFromDevice.None, string.Empty, true, true, _currentPos, string.Empty, geofence.Name, Common.ePriority.High);
                                }

                                WriteDataLog(MessageTypeToString(Common.eFalconMessageTypeFromMobile.GeofenceExcursion), geofence.Name, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                WriteDebugLog("GEOFENCE VIOLATION TRIGGERED (" + _currentPos.Time.ToString() + ") " + geofence.Name + " at " + _currentPos.Latitude.ToString() + ";" + _currentPos.Longitude.ToString() + ";" + _currentPos.Altitude.ToString(), Common.eDebugLevels.diagGeofence);
                            }

                            geofence.ViolationReported = SatelliteTime;
                        }

                        anyViolation = true;
                    }
                    else
                    {
                        geofence.ViolationReported = DateTime.MinValue;
                    }

                    geofence.PositionTimeChecked = _currentPos.Time;
                }

                anyViolation |= (geofence.ViolationReported != DateTime.MinValue);
            }

            _geofenceViolation = anyViolation;
        }

        #endregion
    }
}
