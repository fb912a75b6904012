/*
 * Handles the device's WiFi and Bluetooth links and its geofence checks. Text arriving over WiFi
 * or Bluetooth is split into framed requests: <fbti ...>...</fbti> blocks, or, for WiFi HTTP
 * traffic, a JSON body ended by <EOF>. A fragment that is not yet complete is stored as the
 * Request of the newest InProcess message in the sender's queue, and the next chunk is appended to
 * it. WiFi requests are handled at once and their responses returned. Bluetooth requests are only
 * marked Complete; ProcessBluetoothQueue later handles, sends and retries them. InitWifi and
 * InitBluetooth create the shared queues when they are still null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using rendara;
using Newtonsoft.Json;

namespace rendara
{
    public static partial class cLogicLayer
    {
        #region WIFI METHODS
        /// <summary>
        /// Reassembles and dispatches WiFi data from one client and returns the concatenated
        /// responses of every request completed in this chunk, or an empty string if none
        /// completed.
        /// </summary>
        public static string ProcessWifiData(string pClientIP, int pPortNumber, string pIncoming)
        {
            if (pIncoming.Trim() == string.Empty)
            {
                return string.Empty;
            }

            // Queues are keyed by client IP, so fragments from different senders are reassembled
            // separately; the port number only appears in log text.
            if (!WifiQueues.ContainsKey(pClientIP))
            {
                WifiQueues.Add(pClientIP, new cWifiIncomingQueue(0));
            }

            WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: Received Wifi data " + pIncoming + " from " + pClientIP, cCommon.eDebugLevels.diagWiFi);

            string result = string.Empty;
            while (pIncoming != string.Empty)
            {
                cWifiMessage message = null;
                cWifiIncomingQueue wifiQueue = WifiQueues[pClientIP];
                // The last message is reused while it is still InProcess, so this chunk continues
                // the fragment left by the previous call; otherwise a new message is started.
                if (wifiQueue.Size > 0)
                {
                    if (wifiQueue.Queue[wifiQueue.Size - 1].Status == cCommon.eWifiBufferStatus.InProcess)
                    {
                        message = wifiQueue.Queue[wifiQueue.Size - 1];
                    }
                    else
                    {
                        message = new cWifiMessage(pClientIP, cCommon.eWifiBufferStatus.InProcess, DateTime.UtcNow);
                        WifiQueues[pClientIP].AddMessage(message);
                    }
                }
                else
                {
                    message = new cWifiMessage(pClientIP, cCommon.eWifiBufferStatus.InProcess, DateTime.UtcNow);
                    WifiQueues[pClientIP].AddMessage(message);
                }
                // For example, if a previous call left "<fbti b" pending and this chunk is
                // "/></fbti>", the text examined here is "<fbti b/></fbti>".
                pIncoming = message.Request + pIncoming;
                WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: pCurrent=" + pIncoming, cCommon.eDebugLevels.diagWiFi);
                bool end = false;
                // HTTP traffic counts as complete only once <EOF> is present. Other text is cut to
                // start at its first <fbti and is complete once a closing </fbti> has arrived;
                // text with no <fbti at all becomes empty and is discarded.
                if (pIncoming.IndexOf("POST") == 0 || pIncoming.Contains("HTTP/1.1"))
                {
                    WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: " + pIncoming, cCommon.eDebugLevels.diagWiFi);
                    if (pIncoming.Contains("<EOF>"))
                    {
                        end = true;
                    }
                }
                else
                {
                    pIncoming = pIncoming.Contains("<fbti") ? pIncoming.Substring(pIncoming.IndexOf("<fbti")) : string.Empty;
                    WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: pIncoming(1) =" + pIncoming, cCommon.eDebugLevels.diagWiFi);
                    end = pIncoming.Contains("</fbti>");
                }

                if (end)
                {
                    if (pIncoming.Contains("</fbti>"))
                    {
                        // Only the first block up to </fbti> is taken. Replace then removes every
                        // identical copy of it from the remaining text, and the loop continues on
                        // what is left, so a chunk holding several blocks yields several responses
                        // in result.
                        message.Request = pIncoming.Substring(0, pIncoming.IndexOf("</fbti>") + "</fbti>".Length);
                        result = result + ProcessDeviceRequest(message);
                        message.Status = cCommon.eWifiBufferStatus.Processed;
                        pIncoming = pIncoming.Replace(message.Request, string.Empty);
                        WriteDebugLog("WIFI (" + pPortNumber.ToString() + ") RX: pIncoming(2)=" + pIncoming, cCommon.eDebugLevels.diagWiFi);
                    }
                    else
                    {
                        int jsonStart = pIncoming.IndexOf("{");
                        // An <EOF>-terminated message with no '{' has no body. It is consumed up
                        // to its first <EOF>, and the loop continues with whatever follows.
                        if (jsonStart < 0)
                        {
                            message.Request = string.Empty;
                            message.Status = cCommon.eWifiBufferStatus.Processed;
                            pIncoming = pIncoming.Substring(pIncoming.IndexOf("<EOF>") + "<EOF>".Length).Trim();
                            continue;
                        }

                        // A '{' exists, but every <EOF> lies before it, so the body has not ended.
                        // The whole text is kept as the pending Request for the next call.
                        if (pIncoming.IndexOf("<EOF>", jsonStart) < 0)
                        {
                            message.Request = pIncoming;
                            break;
                        }

                        // Everything before '{' is dropped. The body runs to the first <EOF>, and
                        // that marker is stripped before ProcessEMMData receives it.
                        pIncoming = pIncoming.Substring(jsonStart);
                        message.Request = pIncoming.Substring(0, pIncoming.IndexOf("<EOF>") + "<EOF>".Length);
                        message.Request = message.Request.Replace("<EOF>", string.Empty).Trim();
                        WriteDebugLog("********************************** Have an EMM Message to process: " + message.Request, cCommon.eDebugLevels.diagWiFi);
                        message.Status = cCommon.eWifiBufferStatus.Complete;
                        result = result + ProcessEMMData(message);
                        message.Status = cCommon.eWifiBufferStatus.Processed;
                        pIncoming = pIncoming.Substring(pIncoming.IndexOf("<EOF>") + "<EOF>".Length).Trim();
                        WriteDebugLog("WIFI EMM RX: pIncoming(2)=" + pIncoming, cCommon.eDebugLevels.diagWiFi);
                    }
                }
                else
                {
                    // The request is incomplete, so the text is kept for the next chunk. If the
                    // text was cut to empty, the message keeps whatever Request it already had.
                    if (pIncoming != string.Empty)
                    {
                        message.Request = pIncoming;
                    }
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the per-client queue dictionary only if it does not exist yet, so queues that
        /// are already held survive a repeated call. It then starts the hardware access point and
        /// sets the connected flag.
        /// </summary>
        public static void InitWifi()
        {
            WriteDebugLog("WIFI: initialising the access point...", cCommon.eDebugLevels.diagWiFi);
            if (WifiQueues == null)
            {
                WifiQueues = new Dictionary<string, cWifiIncomingQueue>();
            }
            cHardwareAPI.WifiInit("Falcon WiFi");
            _wifiConnect = true;
        }

        /// <summary>
        /// Clearing the queues discards every client's pending fragments, so data that arrives
        /// after a reconnect starts fresh messages.
        /// </summary>
        public static void DisconnectWifi(int pPortNumber)
        {
            WriteDebugLog("WIFI (" + pPortNumber.ToString() + "): disconnecting...", cCommon.eDebugLevels.diagWiFi);
            _wifiConnect = false;
            if (WifiQueues != null)
            {
                WifiQueues.Clear();
            }
            WiFiSetState(cCommon.eLED3State.Off);
        }

        /// <summary>
        /// Logs the old and new LED state before changing it.
        /// </summary>
        public static void WiFiSetState(cCommon.eLED3State pState)
        {
            WriteDebugLog("WIFI: LED state " + _led3Wifi.State.ToString() + " -> " + pState.ToString(), cCommon.eDebugLevels.diagWiFi);
            _led3Wifi.State = pState;
        }
        #endregion
        #region BLUETOOTH METHODS

        /// <summary>
        /// Creates the single Bluetooth queue only if it is still null, then starts the Bluetooth
        /// hardware.
        /// </summary>
        public static void InitBluetooth()
        {
            WriteDebugLog("BT: initialising bluetooth...", cCommon.eDebugLevels.diagSerialPort);
            if (BluetoothQueue == null)
            {
                BluetoothQueue = new cBluetoothIncomingQueue(0);
            }
            cHardwareAPI.BluetoothInit(false);
        }

        public static void CheckForBluetoothData()
        {
            // No read is made while the hardware reports it is busy writing.
            if (!cHardwareAPI.BluetoothBusyWriting)
            {
                WriteDebugLog("RX: Checking for bluetooth data" + (!cHardwareAPI.BluetoothPaired ? " (NOT PAIRED)" : " (PAIRED)"), cCommon.eDebugLevels.diagSerialPort);

                string input = cHardwareAPI.BluetoothRx();

                // If data is found in the port, process it
                if (input != string.Empty)
                {
                    ProcessBluetoothData(input);
                }
            }
        }

        /// <summary>
        /// Splits incoming Bluetooth text into &lt;fbti ...&gt;...&lt;/fbti&gt; blocks and marks
        /// each one Complete in the queue. Unlike the WiFi path, no request is processed here.
        /// </summary>
        private static void ProcessBluetoothData(string pIncoming)
        {
            if (pIncoming.Trim() == string.Empty)
            {
                return;
            }

            WriteDebugLog("RX: Received data " + pIncoming, cCommon.eDebugLevels.diagSerialPort);

            string lCurrent = pIncoming;
            cBluetoothMessage lProcessing = null;
            if (BluetoothQueue.Size > 0)
            {
                if (BluetoothQueue.Queue[BluetoothQueue.Size - 1].Status == cCommon.eBluetoothBufferStatus.InProcess)
                {
                    lProcessing = BluetoothQueue.Queue[BluetoothQueue.Size - 1];
                }
                else
                {
                    lProcessing = new cBluetoothMessage(cCommon.eBluetoothBufferStatus.InProcess, DateTime.UtcNow);
                    BluetoothQueue.AddMessage(lProcessing);
                }
            }
            else
            {
                lProcessing = new cBluetoothMessage(cCommon.eBluetoothBufferStatus.InProcess, DateTime.UtcNow);
                BluetoothQueue.AddMessage(lProcessing);
            }

            // Any partial text already held by an InProcess tail message is prepended, so a block
            // split across reads is rejoined.
            lCurrent = lProcessing.Request + lCurrent;
            while (true)
            {
                WriteDebugLog("RX: pCurrent=" + lCurrent, cCommon.eDebugLevels.diagSerialPort);

                // Text before the first <fbti is discarded on each pass. Without any <fbti the
                // text becomes empty and the loop ends.
                lCurrent = lCurrent.Contains("<fbti") ? lCurrent.Substring(lCurrent.IndexOf("<fbti")) : string.Empty;
                if (lCurrent.Contains("</fbti>"))
                {
                    lProcessing.Request = lCurrent.Substring(0, lCurrent.IndexOf("</fbti>") + "</fbti>".Length);

                    // Complete is the status that ProcessBluetoothQueue looks for before calling
                    // ProcessDeviceRequest.
                    lProcessing.Status = cCommon.eBluetoothBufferStatus.Complete;
                    lCurrent = lCurrent.Replace(lProcessing.Request, string.Empty);
                    // A new InProcess message is opened only if text remains. If that remainder
                    // has no <fbti, the next pass empties it, and the new message stays in the
                    // queue with no Request until the next call reuses it.
                    if (lCurrent != string.Empty)
                    {
                        lProcessing = new cBluetoothMessage(cCommon.eBluetoothBufferStatus.InProcess, DateTime.UtcNow);
                        BluetoothQueue.AddMessage(lProcessing);
                    }
                }
                else
                {
                    break;
                }
            }

            // Whatever is left is an unterminated block; it is stored on the current InProcess
            // message to be completed by later reads.
            if (lCurrent != string.Empty)
            {
                lProcessing.Request = lCurrent;
            }

            WriteDebugLog("RX: Completed processing incoming bluetooth", cCommon.eDebugLevels.diagSerialPort);

            ShowBluetoothQueue();
        }

        /// <summary>
        /// Runs one pass over the Bluetooth queue under a lock on the queue object. For each
        /// message it first handles an unacknowledged response whose expiry has passed, then
        /// processes the message if it is Complete, then sends it if it is ReadyToTransmit.
        /// </summary>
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
                            // This applies only to a response that was sent and never
                            // acknowledged, and whose expiry is earlier than SatelliteTime.
                            if (message.Status == cCommon.eBluetoothBufferStatus.Transmitted &&
                                message.Acknowledged == DateTime.MinValue &&
                                message.Expiry < SatelliteTime)
                            {
                                bool exists = false;
                                // Looks for a different GetConfiguration request received after
                                // this message; finding one sets exists.
                                foreach (cBluetoothMessage m in BluetoothQueue.Queue)
                                {
                                    if (m.Id != message.Id &&
                                        m.RequestType == cCommon.eFalconMessageTypeFromDevice.GetConfiguration &&
                                        m.Received > message.Received)
                                    {
                                        WriteDebugLog("BT: Skipping retransmission of bluetooth response " + message.Id.ToString() +
                                        " until " + m.Id.ToString() + " is processed...", cCommon.eDebugLevels.diagSerialPort);
                                        exists = true;
                                        break;
                                    }
                                }

                                // A retry happens only when no such later GetConfiguration exists
                                // and this message was received no earlier than the time
                                // LatestOfType returns for its request type. Any other expired
                                // response falls through to the else branch and is marked
                                // TransmissionFailed.
                                if (!exists && message.Received >= BluetoothQueue.LatestOfType(message.RequestType))
                                {
                                    WriteDebugLog("BT: Reattempting the transmission of bluetooth response " + message.Id.ToString() +
                                    " after " + (SatelliteTime - message.Expiry).TotalSeconds.ToString() + " seconds", cCommon.eDebugLevels.diagSerialPort);

                                    // With RetryCount starting at 0, the response is resent when
                                    // the count becomes 1, 2 and 3. At the next expiry the count
                                    // is 3, so the message is marked TransmissionFailed. Each
                                    // retry sets a new expiry of BLUETOOTH_ACKNOWLEDGE_TIMEOUT
                                    // seconds.
                                    if (message.RetryCount < 3)
                                    {
                                        message.RetryCount = message.RetryCount + 1;
                                        message.Status = cCommon.eBluetoothBufferStatus.ReadyToTransmit;
                                        message.Expiry = SatelliteTime.AddSeconds(cCommon.BLUETOOTH_ACKNOWLEDGE_TIMEOUT);
                                    }
                                    else
                                    {
                                        message.Status = cCommon.eBluetoothBufferStatus.TransmissionFailed;
                                    }
                                }
                                else
                                {
                                    ShowBluetoothQueue();

                                    WriteDebugLog("BT: Marking bluetooth response " + message.Id.ToString() +
                                    " as failed due to later request of type  " + message.RequestType.ToString(), cCommon.eDebugLevels.diagSerialPort);
                                    message.Status = cCommon.eBluetoothBufferStatus.TransmissionFailed;
                                }
                            }

                            if (message.Status == cCommon.eBluetoothBufferStatus.Complete)
                            {
                                ProcessDeviceRequest(message);
                            }

                            // The status is read again here, so a response set to ReadyToTransmit
                            // earlier in this pass is sent in the same pass.
                            if (message.Status == cCommon.eBluetoothBufferStatus.ReadyToTransmit)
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

        /// <summary>
        /// Updates _geofenceViolation from all geofences. Each fence is re-evaluated at most once
        /// per 60 seconds of position time, and an excursion is reported once until the fence is
        /// next found clear.
        /// </summary>
        private static void CheckGeofenceViolations()
        {
            // When there are no fences or the position is invalid, the flag is cleared and no
            // fence state changes.
            if (_geofences.Length == 0 || !_currentPos.Valid)
            {
                _geofenceViolation = false;
                WriteDebugLog("No geofences to check...", cCommon.eDebugLevels.diagGeofence);
                return;
            }

            var anyViolation = false;

            for (var x = 0; x < _geofences.Length; x++)
            {
                var geofence = _geofences.Items[x];

                // The test is strictly greater than 60 seconds. If a fence was checked at position
                // time 0, it is skipped at 45 and at 60 and checked again at 61.
                if ((_currentPos.Time - geofence.PositionTimeChecked).TotalSeconds > 60)
                {
                    WriteDebugLog("Checking geofence : " + geofence.Name + " (" + x.ToString() + " of " + _geofences.Length.ToString() + ") against position " + _currentPos.Time.ToString(), cCommon.eDebugLevels.diagGeofence);
                    // Altitude is cast to int, so any fractional part is dropped before the test.
                    if (geofence.Violation(_currentPos.Latitude, _currentPos.Longitude, (int)_currentPos.Altitude))
                    {
                        // A violation is only reported if it has not been reported since the fence
                        // last tested clear.
                        if (geofence.ViolationReported == DateTime.MinValue)
                        {
                            // A '.' setting suppresses both logs and the message. Only 'N' queues
                            // the high-priority GeofenceExcursion message; any other value only
                            // writes the logs.
                            if (Config.GeofenceNotification != '.')
                            {
                                if (Config.GeofenceNotification == 'N')
                                {
                                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.GeofenceExcursion, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, string.Empty, true, true, _currentPos, string.Empty, geofence.Name, cCommon.ePriority.High);
                                }

                                WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.GeofenceExcursion), geofence.Name, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                WriteDebugLog("GEOFENCE VIOLATION TRIGGERED (" + _currentPos.Time.ToString() + ") " + geofence.Name + " at " + _currentPos.Latitude.ToString() + ";" + _currentPos.Longitude.ToString() + ";" + _currentPos.Altitude.ToString(), cCommon.eDebugLevels.diagGeofence);
                            }

                            // This is set even when notification is suppressed, so the same
                            // excursion is not reported on later checks.
                            geofence.ViolationReported = SatelliteTime;
                        }

                        anyViolation = true;
                    }
                    else
                    {
                        // A clear result resets the report marker, so the next violation is
                        // reported again.
                        geofence.ViolationReported = DateTime.MinValue;
                    }

                    geofence.PositionTimeChecked = _currentPos.Time;
                }

                // A fence skipped by the 60-second rule still counts through its stored report
                // marker. This keeps the overall flag set between checks.
                anyViolation |= (geofence.ViolationReported != DateTime.MinValue);
            }

            _geofenceViolation = anyViolation;
        }

        #endregion
    }
}
