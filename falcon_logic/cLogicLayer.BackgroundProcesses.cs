/*
 * Runs the background work between the satellite modem, the Bluetooth and WiFi links and the
 * shared message queues. CheckForIncomingSatellite lists forward messages the modem has fully
 * received and adds new ones to IncomingQueue as eRETRIEVE entries.
 * ProcessIncomingMessagesSatellite then fetches those through ReceiveMessage and, on a later pass,
 * acts on each fetched message by its type. ProcessOutgoingMessagesSatellite moves each
 * OutgoingQueue entry through send, retry and completion. ProcessDeviceRequest parses an XML
 * request from a paired app, dispatches it to a builder such as ProcessDeviceDataStatusResponse,
 * and stores the reply on the message for ProcessBluetoothResponse to send.
 */
using rendara;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO.Compression;
using System.Linq;

namespace rendara
{
    public static partial class cLogicLayer
    {
        /// <summary>
        /// This method fetches the list of forward messages waiting in the satellite modem (AT%MGFN) and queues each new one for retrieval (AT%MGFG in ReceiveMessage)
        /// </summary>
        private static void CheckForIncomingSatellite()
        {
            // Any failure, such as a malformed modem line or a non-numeric length field, is caught
            // and written to the console. The rest of that poll is dropped, and the next poll
            // starts again from the modem's list.
            try
            {
                // Polling needs a satellite lock and a non-Iridium modem. Otherwise the method
                // returns before the modem is queried.
                if (SatelliteLocked == false || _modemType == cCommon.eModemTypes.Iridium)
                {
                    return;
                }

                // The result maps each response line to its text, so the loop below sees one entry
                // per listed message. The three trailing arguments are passed unchanged to
                // SendATCommand, and the 10 is its wait value.
                Dictionary<string, string> result = SendATCommand("AT%MGFN", true, true, 10);
                foreach (KeyValuePair<string, string> entry in result)
                {
                    // %MGFN: <name>,<msgNum>,<priority>,<sin>,<state>,<length>,<bytesReceived> (further messages on lines of their own) - state 2 is completely received by the modem
                    string[] data = entry.Value.Split(',');
                    // A line is kept only if it looks like a listing line, has at least the seven
                    // comma fields, and has a state field of exactly "2". Messages still arriving
                    // in the modem are skipped and get picked up on a later poll, once their state
                    // reaches 2.
                    if (!(entry.Key.Contains("%MGFN") || entry.Key.Contains(",")) || data.Length < 7 || data[4].Trim() != "2")
                    {
                        continue;
                    }
                    // The message name is the key used to find duplicates in both queues. Trimming
                    // it keeps padded and unpadded listings of the same message from being treated
                    // as two different messages.
                    string name = data[0].Trim();
                    // The lock makes the duplicate check and the add below one step.
                    // ProcessIncomingMessagesSatellite holds the same lock while it walks the
                    // queue, so both cannot touch it at once.
                    lock (IncomingQueue)
                    {
                        // The modem goes on listing a message until it is removed there. A name
                        // already in IncomingQueue or already moved to ReceivedQueue is therefore
                        // ignored, so each forward message is fetched only once.
                        if (IncomingQueue[name] == null && ReceivedQueue[name] == null)
                        {
                            // The sixth field is the message length, and SatelliteTime is recorded
                            // as the time the message was queued. The eRETRIEVE status is what
                            // tells ProcessIncomingMessagesSatellite to fetch the body.
                            IncomingQueue.AddMessage(new cToMobileMessage(cCommon.eReceiveStatus.eRETRIEVE, name, Convert.ToInt32(data[5].Trim()), SatelliteTime));
                            WriteDebugLog("RX: Forward message " + name + " waiting in the modem", cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CheckForIncomingSatellite error: " + er.ToString());
            }
        }

        /// <summary>
        /// Decompresses a message for the unit flagged compressed (one character per byte, GZip).
        /// </summary>
        public static string Decompress(string pMessage)
        {
            // ISO-8859-1 maps each of the 256 byte values to exactly one character and back. For
            // example, the character U+00FF becomes byte 0xFF. This lets compressed bytes carried
            // in a string survive the round trip both ways.
            Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
            // The three nested usings dispose the output, the GZip stream and the input in reverse
            // order when the method returns. Input that is not valid GZip data throws here, and
            // the caller has to handle that.
            using (System.IO.MemoryStream input = new System.IO.MemoryStream(latin1.GetBytes(pMessage)))
            using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
            using (System.IO.MemoryStream output = new System.IO.MemoryStream())
            {
                // The whole decompressed payload is buffered in memory before it is turned back
                // into a string, one character per byte.
                zip.CopyTo(output);
                return latin1.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// This method process all messages waiting for processing from the satellite modem
        /// </summary>
        private static void ProcessIncomingMessagesSatellite()
        {
            // Exceptions are logged with the satellite clock. Any queue entry that was not reached
            // in this pass stays where it is and is tried again on the next call.
            try
            {
                // With no satellite lock, the messages are neither fetched nor acted on. They stay
                // in IncomingQueue until a lock is regained.
                if (SatelliteLocked == false)
                {
                    return;
                }

                WriteDebugLog("RX: Trying to process incoming message queue.", cCommon.eDebugLevels.QUEUE_IN_PROCESSES);

                // The lock on IncomingQueue is held for the whole pass, including modem fetches
                // and outgoing queueing. CheckForIncomingSatellite cannot add entries until the
                // pass ends.
                lock (IncomingQueue)
                {
                    WriteDebugLog("RX: Processing incoming message queue - " + IncomingQueue.Size, cCommon.eDebugLevels.QUEUE_IN_PROCESSES);

                    // Size is read again on every iteration, so the loop bound follows any change
                    // that MoveMessageToReceived makes to the queue.
                    for (int i = 0; i < IncomingQueue.Size; i++)
                    {
                        WriteDebugLog("RX: Checking message " + IncomingQueue.Queue[i].ForwardMessageName + " current status " + IncomingQueue.Queue[i].Status, cCommon.eDebugLevels.QUEUE_IN_PROCESSES);

                        // A message is handled in two stages across separate passes. First its
                        // body is fetched and its status changes. Only on a later pass does the
                        // else branch act on it by type.
                        if (IncomingQueue.Queue[i].Status == cCommon.eReceiveStatus.eRETRIEVE)  // retrieve any messages
                        {
                            WriteDebugLog("RX: Starting receiving process " + IncomingQueue.Queue[i].ForwardMessageName + " = " + IncomingQueue.Queue[i].Status, cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                            // The entry is passed by ref, so ReceiveMessage can update the stored
                            // queue item in place, including its status, message type and data.
                            ReceiveMessage(ref IncomingQueue.Queue[i]);
                            WriteDebugLog("RX: Received data for msg " + IncomingQueue.Queue[i].ForwardMessageName + " = " + IncomingQueue.Queue[i].Status, cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                        }
                        else
                        {
                            // Any status other than eRETRIEVE is treated as fetched. The raw bytes
                            // are logged in hex next to the decoded Message text.
                            WriteDebugLog("RX: Processing received message "+ IncomingQueue.Queue[i].ForwardMessageName + " = " + IncomingQueue.Queue[i].Status + " message type " + IncomingQueue.Queue[i].MessageType.ToString()+" RAW DATA: "+cCommon.ByteArrayToString(IncomingQueue.Queue[i].RawData) + " MESSAGE: " + IncomingQueue.Queue[i].Message,cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                            // A MessageType with no case here is not moved. It stays in
                            // IncomingQueue and is logged again on every pass.
                            switch (IncomingQueue.Queue[i].MessageType)
                            {
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataStatusResponse:
                                    // A status poll from the ground is answered by queueing a
                                    // position report built from CurrentGPS, tagged "POLL
                                    // RESPONSE". ProcessOutgoingMessagesSatellite then sends it
                                    // with the rest of the outgoing queue.
                                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.eDeviceDataStatusInfo, cCommon.eFalconSubMessageTypeFromMobile.NONE, cCommon.eFalconMessageTypeFromDevice.NONE, string.Empty, true, true, CurrentGPS, "POLL RESPONSE", "0");
                                    WriteDebugLog("QUEUED POSITION - flight phase "+_flightPhase+" (POLL REQUEST)", cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                                    MoveMessageToReceived(IncomingQueue.Queue[i], true);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataConfigUpdateResponse:
                                    // The config update arrives as a hex string, and it is turned
                                    // into bytes before it is applied.
                                    ProcessConfigUpdate(cCommon.HexStringToByteArray(IncomingQueue.Queue[i].Message));
                                    MoveMessageToReceived(IncomingQueue.Queue[i], true);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataFirmwareUpdateResponse:
                                    // A firmware update response is answered only by queueing a
                                    // fresh system-info message. No firmware is handled here.
                                    AddSystemInfoMessage();
                                    MoveMessageToReceived(IncomingQueue.Queue[i],true);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataTextFromUserResponse:
                                    WriteDebugLog("CUSTOM TEXT: received text message " + cCommon.ByteArrayToString(IncomingQueue.Queue[i].RawData), cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                                    // A text command must start at position 0 to match. The checks
                                    // below are independent ifs, so one text is tested against
                                    // every command form.
                                    if (IncomingQueue.Queue[i].Message.IndexOf("SPEED") == 0)
                                    {
                                        WriteDebugLog("CUSTOM TEXT: received artificial speed: [" + IncomingQueue.Queue[i].Message+"]["+IncomingQueue.Queue[i].Message.Substring(5)+"]", cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                                        // "SPEED*" clears the override by setting it to -1.
                                        // "SPEED120" sets it to 120, because Substring(5) drops
                                        // the five letters of "SPEED". A text like "SPEEDX" fails
                                        // TryParse, which sets the out value to 0.
                                        if (IncomingQueue.Queue[i].Message == "SPEED*")
                                        {
                                            _artificialSpeed = -1;
                                        }
                                        else
                                        {
                                            int.TryParse(IncomingQueue.Queue[i].Message.Substring(5), out _artificialSpeed);
                                        }
                                    }

                                    if (IncomingQueue.Queue[i].Message.IndexOf("ALT") == 0)
                                    {
                                        // The ALT command works the same way with a three-letter
                                        // prefix. "ALT*" sets the altitude override to -1,
                                        // "ALT3500" sets it to 3500, and a value that does not
                                        // parse sets it to 0.
                                        if (IncomingQueue.Queue[i].Message == "ALT*")
                                        {
                                            _artificialAltitude = -1;
                                        }
                                        else
                                        {
                                            int.TryParse(IncomingQueue.Queue[i].Message.Substring(3), out _artificialAltitude);
                                        }
                                    }

                                    // "RESET*" only moves the power mode from eRESET to eRUNNING.
                                    // In any other power mode it has no effect.
                                    if (IncomingQueue.Queue[i].Message == "RESET*")
                                    {
                                        if (_powerMode == cCommon.ePowerMode.eRESET)
                                        {
                                            _powerMode = cCommon.ePowerMode.eRUNNING;
                                        }
                                    }
                                    // For a text such as "HWV" followed by a version, everything
                                    // after the three letters goes to ConvertHardwareVersion. The
                                    // result is set on a newly built sConfig, and that new struct
                                    // is assigned to Config.
                                    if (IncomingQueue.Queue[i].Message.IndexOf("HWV") == 0)
                                    {
                                        cCommon.sConfig tmpConfig = new cCommon.sConfig(false);
                                        tmpConfig.HardwareVersion = cCommon.ConvertHardwareVersion(IncomingQueue.Queue[i].Message.Substring(3));
                                        Config = tmpConfig;
                                    }

                                    // Text commands are the only type moved with false as the
                                    // second argument. Every other type handled here passes true.
                                    MoveMessageToReceived(IncomingQueue.Queue[i], false);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataMobileDetailsResponse:
                                    ProcessRegistrationDetails(IncomingQueue.Queue[i].Message);
                                    MoveMessageToReceived(IncomingQueue.Queue[i], true);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataRequestPendingResponse:   // device wants our pending message requests
                                    // The current configuration is serialised and sent as a hex
                                    // payload. It is queued with _currentPos rather than
                                    // CurrentGPS as its position.
                                    string configHex = cCommon.ByteArrayToString(ConfigToBytes());
                                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.eSerialisedMobileConfig, cCommon.eFalconSubMessageTypeFromMobile.NONE, cCommon.eFalconMessageTypeFromDevice.NONE, string.Empty, true, true, _currentPos, string.Empty, configHex);
                                    MoveMessageToReceived(IncomingQueue.Queue[i], true);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataMapMarkersResponse:
                                    ProcessMarkersList(IncomingQueue.Queue[i].Message);
                                    MoveMessageToReceived(IncomingQueue.Queue[i], true);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataGeofencesResponse:
                                    ProcessGeofences(IncomingQueue.Queue[i].Message);
                                    MoveMessageToReceived(IncomingQueue.Queue[i], true);
                                    break;
                                case cCommon.eFalconMessageTypeToMobile.eDeviceDataPaymentRequestResponse:
                                    // A payment response is forwarded only while a Bluetooth
                                    // device is paired. Without one it is dropped, but it is still
                                    // moved out of the incoming queue below.
                                    if (cHardwareAPI.BluetoothPaired)
                                    {
                                        WriteDebugLog("BTTX: Sending payment request response - " + IncomingQueue.Queue[i].Message, cCommon.eDebugLevels.QUEUE_IN_PROCESSES);
                                        ProcessDeviceDataPaymentRequestResponse("99", IncomingQueue.Queue[i].Message);
                                    }

                                    MoveMessageToReceived(IncomingQueue.Queue[i], true);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                // A failure is logged, and the rest of the pass is abandoned.
                Console.WriteLine(_satelliteTime.ToString() + ": ProcessIncomingMessagesSatellite error: " + er.ToString());
            }
        }


        /// <summary>
        /// This method process all messages waiting for processing from the satellite modem
        /// </summary>
        private static void ProcessOutgoingMessagesSatellite()
        {
            // Only the non-Iridium branch needs a satellite lock. Iridium messages are handed to
            // TransmitMessage whatever the lock state.
            if (_modemType == cCommon.eModemTypes.IRIDIUM)
            {


                WriteDebugLog("TX: Trying to process outgoing message queue for Irididum.", cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);

                lock (OutgoingQueue)
                {
                    // Locked is set for the length of the pass and cleared at the end. The monitor
                    // lock also keeps other threads that lock OutgoingQueue out during the pass.
                    OutgoingQueue.Locked = true;
                    WriteDebugLog("TX: Processing Iridium outgoing message queue - " + OutgoingQueue.Size, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);


                    // processed in reverse order so can remove message from queue without impact
                    for (int i = OutgoingQueue.Size - 1; i >= 0; i--)
                    {
                        WriteDebugLog("TX: Checking Iridium message " + OutgoingQueue.Queue[i].MessageID + " current status " + OutgoingQueue.Queue[i].Status, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);

                        // Entries whose ValidMessage is false are not examined. They stay in the
                        // queue unchanged.
                        if (OutgoingQueue.Queue[i].ValidMessage == true)
                        {
                            switch (OutgoingQueue.Queue[i].Status)
                            {
                                case cCommon.eTransmitStatus.eWAITSEND:
                                case cCommon.eTransmitStatus.eWAITSENDRESEND:   // new message
                                    WriteDebugLog("TX: Starting Iridium queueing process " + OutgoingQueue.Queue[i].MessageID + " = " + OutgoingQueue.Queue[i].Status, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                                    // On the Iridium path the status is set to eQUEUED before
                                    // TransmitMessage runs. If TransmitMessage leaves it alone,
                                    // the next pass only waits on the entry instead of sending it
                                    // again.
                                    OutgoingQueue.Queue[i].Status = cCommon.eTransmitStatus.eQUEUED;
                                    // The entry is passed by ref, so TransmitMessage can update
                                    // the stored queue item's status in place. The next pass acts
                                    // on that status.
                                    TransmitMessage(ref OutgoingQueue.Queue[i]);
                                    WriteDebugLog("TX: Iridium Queued status for msg " + OutgoingQueue.Queue[i].MessageID + " = " + OutgoingQueue.Queue[i].Status, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                                    break;
                                case cCommon.eTransmitStatus.eQUEUED:
                                case cCommon.eTransmitStatus.eTRANSMITTING:
                                case cCommon.eTransmitStatus.eRECEIVING:
                                    // These in-flight states are only logged. The entry stays
                                    // until something else moves it to eACKNOWLEDGED, eSENTNOACK
                                    // or eERROR.
                                    WriteDebugLog("TX: Iridium Waiting for transmission of message " + OutgoingQueue.Queue[i].MessageID, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                                    break;
                                // A failed message is resent while TxAttempts is 0, 1 or 2, so it
                                // gets up to three resends. Once TxAttempts reaches 3, it is moved
                                // to the processed list.
                                case cCommon.eTransmitStatus.eERROR:
                                    // resend
                                    if (OutgoingQueue.Queue[i].TxAttempts < 3)
                                    {
                                        OutgoingQueue.Queue[i].TxAttempts++;

                                        // Each resend gets a fresh message ID. Then
                                        // eWAITSENDRESEND sends it on the next pass through the
                                        // first case.
                                        OutgoingQueue.Queue[i].GenerateMessageID();
                                        OutgoingQueue.Queue[i].Status = cCommon.eTransmitStatus.eWAITSENDRESEND;
                                    }
                                    else
                                    {
                                        MoveMessageToProcessed(OutgoingQueue.Queue[i]);
                                    }
                                    break;
                                case cCommon.eTransmitStatus.eACKNOWLEDGED:
                                case cCommon.eTransmitStatus.eSENTNOACK:
                                    // Both a confirmed send and a send without acknowledgement end
                                    // the message's life in the outgoing queue.
                                    MoveMessageToProcessed(OutgoingQueue.Queue[i]);
                                    break;
                            }
                        }
                    }

                    OutgoingQueue.Locked = false;
                    WriteDebugLog("TX: released queue lock", cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                }
            }
            else // Legacy
            {
                // The legacy modem path does nothing without a satellite lock. Its messages wait
                // in OutgoingQueue until a lock is regained.
                if (SatelliteLocked == false)
                {
                    return;
                }

                WriteDebugLog("TX: Trying to process outgoing message queue.", cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);

                lock (OutgoingQueue)
                {
                    OutgoingQueue.Locked = true;
                    WriteDebugLog("TX: Processing outgoing message queue - " + OutgoingQueue.Size, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);


                    // processed in reverse order so can remove message from queue without impact
                    for (int i = OutgoingQueue.Size - 1; i >= 0; i--)
                    {
                        WriteDebugLog("TX: Checking message " + OutgoingQueue.Queue[i].MessageID + " current status " + OutgoingQueue.Queue[i].Status, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);

                        if (OutgoingQueue.Queue[i].ValidMessage == true)
                        {
                            switch (OutgoingQueue.Queue[i].Status)
                            {
                                case cCommon.eTransmitStatus.eWAITSEND:
                                case cCommon.eTransmitStatus.eWAITSENDRESEND:   // new message
                                    WriteDebugLog("TX: Starting queueing process " + OutgoingQueue.Queue[i].MessageID + " = " + OutgoingQueue.Queue[i].Status, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                                    // Unlike the Iridium branch, the status is not set to eQUEUED
                                    // first, so TransmitMessage alone decides the entry's next
                                    // status.
                                    TransmitMessage(ref OutgoingQueue.Queue[i]);
                                    WriteDebugLog("TX: Queued status for msg " + OutgoingQueue.Queue[i].MessageID + " = " + OutgoingQueue.Queue[i].Status, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                                    break;
                                case cCommon.eTransmitStatus.eQUEUED:
                                case cCommon.eTransmitStatus.eTRANSMITTING:
                                case cCommon.eTransmitStatus.eRECEIVING:
                                    WriteDebugLog("TX: Waiting for transmission of message " + OutgoingQueue.Queue[i].MessageID, cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                                    break;
                                case cCommon.eTransmitStatus.eERROR:
                                    // resend
                                    if (OutgoingQueue.Queue[i].TxAttempts < 3)
                                    {
                                        OutgoingQueue.Queue[i].TxAttempts++;

                                        OutgoingQueue.Queue[i].GenerateMessageID();
                                        OutgoingQueue.Queue[i].Status = cCommon.eTransmitStatus.eWAITSENDRESEND;
                                    }
                                    else
                                    {
                                        MoveMessageToProcessed(OutgoingQueue.Queue[i]);
                                    }
                                    break;
                                case cCommon.eTransmitStatus.eACKNOWLEDGED:
                                case cCommon.eTransmitStatus.eSENTNOACK:
                                    MoveMessageToProcessed(OutgoingQueue.Queue[i]);
                                    break;
                            }
                        }
                    }

                    OutgoingQueue.Locked = false;
                    WriteDebugLog("TX: released queue lock", cCommon.eDebugLevels.SATELLITE_SEND_QUEUES);
                }
            }
        }



        /// <summary>
        /// This method processes a device request from the WIFI, Bluetooth or Satellite modem
        /// It returns a response string that will be sent back from whence it came
        /// </summary>
        private static string ProcessDeviceRequest(object pMsg)
        {
            // deviceMsgID starts as "?" so that a request without a usable id still has a value.
            // output stays empty unless a handler produces a reply.
            string output = string.Empty, deviceMsgID = "?", request = string.Empty;

            // The exact runtime type, not inheritance, decides whether the message is treated as
            // Bluetooth or WiFi. Any other type leaves request empty, so LoadXml fails and the
            // exception is logged.
            if (pMsg.GetType() == typeof(cBluetoothMessage))
            {
                request = ((cBluetoothMessage)pMsg).Request;
                WriteDebugLog("RX: processing device message " + request, cCommon.eDebugLevels.BLUETOOTH_TX_RX);
            }
            else if (pMsg.GetType() == typeof(cWifiMessage))
            {
                request = ((cWifiMessage)pMsg).Request;
                WriteDebugLog("RX: processing device message " + request, cCommon.eDebugLevels.WIFI);
            }

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Setting XmlResolver to null stops LoadXml from fetching external DTDs or
                // entities named in the request.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(request);
                // The root element must be the document's first node, because FirstChild is read
                // here. A leading XML declaration or comment would take its place, and the id
                // lookup would then fail.
                XmlNode xmlNode = xmlDoc.FirstChild;
                if (xmlNode.Attributes["id"] == null)
                {
                    throw new Exception("No id attribute");
                }
                deviceMsgID = xmlNode.Attributes["id"].Value;

                int i = 0;

                // The id must parse as an int. The parsed value is kept in i, used for the id-zero
                // check below and stored on Bluetooth messages.
                if (int.TryParse(deviceMsgID, out i) == false)
                {
                    throw new Exception("Invalid id attribute: " + deviceMsgID);
                }

                // Id 0 marks a new app session. That transport's queue is emptied, the current
                // request is kept as its only entry, and _fullMessageSent is cleared so the next
                // status reply includes the full field set.
                if (i == 0)
                {
                    if (pMsg.GetType() == typeof(cBluetoothMessage))
                    {
                        int oldCount = BluetoothQueue.Size;
                        BluetoothQueue.Clear();
                        BluetoothQueue.AddMessage((cBluetoothMessage)pMsg);
                        _fullMessageSent = false;
                        _config.StateChanged = true;      // so the app registration thread starts
                        WriteDebugLog("BT: Clearing previous " + oldCount + " messages - queue now has " + BluetoothQueue.Size + " items.", cCommon.eDebugLevels.BLUETOOTH_TX_RX);
                    }

                    if (pMsg.GetType() == typeof(cWifiMessage))
                    {
                        // A WiFi client whose address has no queue in WifiQueues gets no reset.
                        // Processing continues normally.
                        if (WifiQueues.ContainsKey(((cWifiMessage)pMsg).ClientAddress) == true)
                        {
                            var wifiIncomingQueue = WifiQueues[((cWifiMessage)pMsg).ClientAddress];
                            int oldCount = wifiIncomingQueue.Size;
                            wifiIncomingQueue.Clear();
                            wifiIncomingQueue.AddMessage((cWifiMessage)pMsg);
                            _fullMessageSent = false;
                            _config.StateChanged = true;      // so the app registration thread starts
                            WriteDebugLog("WIFI: Clearing previous " + oldCount + " messages - queue now has " + wifiIncomingQueue.Size + " items.", cCommon.eDebugLevels.WIFI);
                        }
                    }
                }

                // The command is expected as the root's first child, named "command", with a
                // numeric type attribute. Anything else throws "Invalid XML".
                xmlNode = xmlNode.FirstChild;

                if (xmlNode.Name != "command" || xmlNode.Attributes["type"] == null)
                {
                    throw new Exception("Invalid XML");
                }

                // Convert.ToInt32 throws on a non-numeric type. The exception is caught below, and
                // the reply stays empty.
                cCommon.eFalconMessageTypeFromDevice requestType = (cCommon.eFalconMessageTypeFromDevice)Convert.ToInt32(xmlNode.Attributes["type"].Value);

                if (pMsg.GetType() == typeof(cBluetoothMessage))
                {
                    ((cBluetoothMessage)pMsg).RequestType = requestType;
                    ((cBluetoothMessage)pMsg).Id = i;
                }

                if (pMsg.GetType() == typeof(cWifiMessage))
                {
                    ((cWifiMessage)pMsg).RequestType = requestType;
                }

                // The type attribute is compared as the decimal text of each enum value. A
                // zero-padded value such as "05" would match none of the handlers.
                if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eBTAcknowledged).ToString())
                {
                    // For an acknowledgement, the command body is the id of the message being
                    // acknowledged. No reply is built, so output stays empty and nothing is stored
                    // in Response.
                    ProcessBluetoothAcknowledged(xmlNode.InnerXml);
                    ((cBluetoothMessage)pMsg).Acknowledged = SatelliteTime;
                    ((cBluetoothMessage)pMsg).Status = cCommon.eBluetoothBufferStatus.eACKNOWLEDGED;
                }
                else
                {
                    // The handler checks are separate ifs rather than else-ifs. If two matched,
                    // the later one's reply would overwrite output.
                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataStatus).ToString())
                    {
                        output = ProcessDeviceDataStatusResponse(deviceMsgID, pMsg);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceGetConfig).ToString())
                    {
                        output = ProcessDeviceDataCurrentConfigResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataConfigUpdate).ToString())
                    {
                        output = ProcessDeviceDataReconfigureResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataResetToFactory).ToString())
                    {
                        output = ProcessDeviceDataResetToFactoryResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceReportNow).ToString())
                    {
                        output = ProcessDeviceDataSendPositionResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataSendText).ToString())
                    {
                        output = ProcessDeviceDataSendTextResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataSendMarker).ToString())
                    {
                        output = ProcessDeviceDataSendMarkerResponse(deviceMsgID, xmlNode.InnerText);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceSendECTM).ToString())
                    {
                        output = ProcessDeviceDataSendECTMResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataMessageList).ToString())
                    {
                        output = ProcessDeviceDataMessageListResponse(deviceMsgID, xmlNode.InnerText);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataMessageStatusInfo).ToString())
                    {
                        output = ProcessDeviceDataMessageStatusResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataAlert).ToString())
                    {
                        output = ProcessDeviceDataAlertResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataFlightTimesInfo).ToString())
                    {
                        output = ProcessDeviceDataFlightTimesInfoResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataDepartureInfo).ToString())
                    {
                        output = ProcessDeviceDataDepartureInfoResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataCompleteFolioInfo).ToString())
                    {
                        output = ProcessDeviceDataCompleteFolioInfoResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataArrivalInfo).ToString())
                    {
                        output = ProcessDeviceDataArrivalInfoResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataWBInfo).ToString())
                    {
                        output = ProcessDeviceDataWBInfoResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataPrepareUpgrade).ToString())
                    {
                        // Upgrade commands read extra attributes from the command element. A
                        // missing attribute throws a NullReferenceException, which is caught and
                        // logged like any other failure.
                        output = ProcessDeviceDataPrepareUpgradeResponse(deviceMsgID, xmlNode.Attributes["dest"].Value);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataReceiveFile).ToString())
                    {
                        output = ProcessDeviceDataReceiveFileResponse(deviceMsgID, xmlNode.Attributes["fileName"].Value, xmlNode.Attributes["dest"].Value, xmlNode.Attributes["rights"].Value, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataCompleteUpgrade).ToString())
                    {
                        output = ProcessDeviceDataCompleteUpgradeResponse(deviceMsgID, xmlNode.Attributes["dest"].Value, Convert.ToInt32(xmlNode.Attributes["bytes"].Value));
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataCurrentGeofences).ToString())
                    {
                        output = ProcessDeviceDataCurrentGeofencesResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataReloadGeofences).ToString())
                    {
                        output = ProcessDeviceDataReloadGeofencesResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataMedicalInfo).ToString())
                    {
                        output = ProcessDeviceDataMedicalInfoResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataGetMarkerList).ToString())
                    {
                        output = ProcessDeviceDataMarkerListResponse(deviceMsgID);
                    }

                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataSendStatusInfo).ToString())
                    {
                        output = ProcessDeviceDataSendStatusInfoResponse(deviceMsgID);
                    }
                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataReinitialize).ToString())
                    {
                        output = ProcessDeviceDataReinitializeResponse(deviceMsgID);
                    }
                    if (xmlNode.Attributes["type"].Value == ((int)cCommon.eFalconMessageTypeFromDevice.eDeviceDataResendMessageFrame).ToString())
                    {
                        output = ProcessDeviceDataResendMessageFrameResponse(deviceMsgID, xmlNode.InnerXml);
                    }

                    // An empty reply is treated as an unknown type. Its exception goes to the same
                    // log as the parse errors.
                    if (output == string.Empty)
                    {
                        throw new Exception("Unknown request type: " + xmlNode.Attributes["type"].Value);
                    }
                }
            }
            catch (Exception er)
            {
                Console.WriteLine(_satelliteTime.ToString() + ": TX: EXCEPTION in ProcessDeviceRequest:\r\n" + request + " from " + (pMsg.GetType() == typeof(cWifiMessage) ? "WIFI" : "Bluetooth") + "\r\n" + er.ToString());
            }

            // A reply is stored only when one was built. After a failure the message keeps
            // whatever Response it already had.
            if (output != string.Empty)
            {
                if (pMsg.GetType() == typeof(cBluetoothMessage))
                {
                    ((cBluetoothMessage)pMsg).Response = output;
                }

                if (pMsg.GetType() == typeof(cWifiMessage))
                {
                    ((cWifiMessage)pMsg).Response = output;
                }
            }

            // Both transports end in eQUEUED whether or not processing succeeded. For an
            // acknowledgement, this replaces the eACKNOWLEDGED status set above.
            if (pMsg.GetType() == typeof(cBluetoothMessage))
            {
                ((cBluetoothMessage)pMsg).Status = cCommon.eBluetoothBufferStatus.eQUEUED;
            }

            if (pMsg.GetType() == typeof(cWifiMessage))
            {
                ((cWifiMessage)pMsg).Status = cCommon.eWifiBufferStatus.eQUEUED;
            }

            return output;
        }

        /// <summary>
        /// This method sends Bluetooth response messages if they have been received.
        /// </summary>
        private static void ProcessBluetoothResponse(cBluetoothMessage pMsg)
        {
            WriteDebugLog("TX: Sending Bluetooth response " + pMsg.Response, cCommon.eDebugLevels.BLUETOOTH_TX_RX);

            // BluetoothTx is given the response text and its parts. It returns an empty string on
            // success and error text otherwise.
            string result = cHardwareAPI.BluetoothTx(pMsg.ResponseParts,pMsg.Response);

            if (result == string.Empty)
            {  // ack sent
                WriteDebugLog("TX: Bluetooth data transmitted successfully...", cCommon.eDebugLevels.BLUETOOTH_TX_RX);
                // A message that was itself an acknowledgement needs none back, so it is marked
                // eACKNOWLEDGED at once. Every other reply becomes eSENT and waits for the app's
                // acknowledgement.
                pMsg.Status = pMsg.RequestType == cCommon.eFalconMessageTypeFromDevice.eBTAcknowledged ? cCommon.eBluetoothBufferStatus.eACKNOWLEDGED : cCommon.eBluetoothBufferStatus.eSENT;
                pMsg.Processed = SatelliteTime;

                // Expiry gives the app BLUETOOTH_ACKNOWLEDGE_TIMEOUT seconds after sending to
                // acknowledge the reply.
                pMsg.Expiry = pMsg.Processed.AddSeconds(cCommon.BLUETOOTH_ACKNOWLEDGE_TIMEOUT);
                WriteDebugLog("TX: Bluetooth msg " + pMsg.Id + " expiry " + pMsg.Expiry, cCommon.eDebugLevels.BLUETOOTH_TX_RX);
            }
            else
            {
                // After a failed send, the status is left as it was so a later pass can try again.
                // RetryCount climbs from 0 to 3, and the failure after that sets eERROR.
                if (pMsg.RetryCount < 3)
                {
                    pMsg.RetryCount = pMsg.RetryCount + 1;
                    WriteDebugLog("TX: Bluetooth data transmission failed: retry attempt " + pMsg.RetryCount + "..." + result, cCommon.eDebugLevels.BLUETOOTH_TX_RX);
                }
                else
                {
                    WriteDebugLog("TX: Bluetooth data transmission failed..." + result, cCommon.eDebugLevels.BLUETOOTH_TX_RX);
                    pMsg.Status = cCommon.eBluetoothBufferStatus.eERROR;
                }
            }
        }

        /// <summary>
        /// This method is called when an acknowledgment has been received
        /// </summary>
        private static void ProcessBluetoothAcknowledged(string pOriginalBTID)
        {
            // find the outgoing message in the buffer list and mark it acknowledged
            cBluetoothMessage msg = BluetoothQueue[pOriginalBTID];
            // An acknowledgement for an id no longer in BluetoothQueue, for example one cleared by
            // an id-0 reset, is only logged.
            if (msg == null)
            {
                WriteDebugLog("BT: ProcessBluetoothAcknowledged could not locate message " + pOriginalBTID, cCommon.eDebugLevels.BLUETOOTH_TX_RX);
            }
            else
            {
                msg.Acknowledged = SatelliteTime;
                msg.Status = cCommon.eBluetoothBufferStatus.eACKNOWLEDGED;
                WriteDebugLog("BT: ProcessBluetoothAcknowledged received for message " + pOriginalBTID, cCommon.eDebugLevels.BLUETOOTH_TX_RX);
            }
        }

        /// <summary>
        /// Clears or changes the alert state for this request, then always replies "OK". With id 7,
        /// for example, the reply is "&lt;fbto id='7' type='…'&gt;OK&lt;/fbto&gt;", where the type
        /// is AlertResponse's numeric value.
        /// </summary>
        private static string ProcessDeviceDataAlertResponse(string pDeviceMsgID)
        {
            ChangeAlertStatus(pDeviceMsgID);
            StringBuilder sb = new StringBuilder();
            sb.Append("<fbto id='" + pDeviceMsgID + "' type='" + ((int)cCommon.eFalconMessageTypeToDevice.AlertResponse).ToString() + "'>");
            sb.Append("OK");
            sb.Append("</fbto>");
            return sb.ToString();
        }
        /// <summary>
        /// Builds the status XML sent to the app. Static fields such as serial numbers and versions
        /// are included only until one full reply has gone out. After that, only the changing
        /// values are sent.
        /// </summary>
        private static string ProcessDeviceDataStatusResponse(string pDeviceMsgID, object pMsg)
        {
            // An empty modem serial means the modem has not been queried yet. InitModem runs first
            // so the reply can carry it.
            if (_modemSerial == string.Empty)
            {
                InitModem();
            }
            StringBuilder sb = new StringBuilder();

            sb.Append("<fbto id='" + pDeviceMsgID + "' type='" + ((int)cCommon.eFalconMessageTypeToDevice.StatusResponse).ToString() + "'>");
            // The satellite clock is sent as day, short month name and 24-hour time, for example
            // "05 Mar 2021 14:07:09".
            sb.Append(string.Format("<st>{0}</st>", SatelliteTime.ToString("dd MMM yyyy HH:mm:ss")));
            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<sn>{0}</sn>", Config.SerialNumber));
            }

            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<mn>{0}</mn>", _modemSerial));
            }
            sb.Append(string.Format("<as>{0}</as>", _alertMode.ToString()));
            sb.Append(string.Format("<gv>{0}</gv>", _geofenceViolation.ToString()));
            sb.Append(string.Format("<sl>{0}</sl>", _satelliteLocked.ToString()));
            sb.Append(string.Format("<ss>{0}</ss>", _satelliteState.ToString()));
            sb.Append(string.Format("<sg>{0}</sg>", SatelliteSignalPercent.ToString()));
            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<ea>{0}</ea>", Config.ExternalAntenna.ToString()));
            }

            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<kl>{0}</kl>", cCommon.KernelVersion));
            }

            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<hv>{0}</hv>", Config.HardwareVersion));
            }

            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<fv>{0}</fv>", cCommon.FirmwareVersion));
            }

            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<lv>{0}</lv>", cCommon.LIBRARY_VERSION));
            }

            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<av>{0}</av>", cCommon.MINIMUM_APP_VERSION));
            }

            if (_fullMessageSent == false)
            {
                sb.Append(string.Format("<mv>{0}</mv>", _modemFirmwareRevision));
            }
            sb.Append(string.Format("<fs>{0}</fs>", RemainingSpace(false).ToString()));
            sb.Append(string.Format("<ls>{0}</ls>", RemainingSpace(true).ToString()));
            sb.Append(string.Format("<iv>{0}</iv>", _currentVoltage.Internal.ToString()));
            sb.Append(string.Format("<ev>{0}</ev>", _currentVoltage.External.ToString()));
            sb.Append(string.Format("<ll>{0}</ll>", _currentVoltage.Ambient.ToString()));
            // The tag "t" appears twice: first for temperature and later for track. A reader has
            // to tell them apart by order. The temperature is left empty while it still holds the
            // double.MinValue "no reading" value.
            sb.Append(string.Format("<t>{0}</t>", _temperature != double.MinValue ? _temperature.ToString() : string.Empty));
            sb.Append(string.Format("<mw>{0}</mw>", MessageWaitingCount.ToString()));
            sb.Append(string.Format("<lt>{0}</lt>", _currentPos.Latitude.ToString()));
            sb.Append(string.Format("<ln>{0}</ln>", _currentPos.Longitude.ToString()));
            sb.Append(string.Format("<s>{0}</s>", _currentPos.Speed.ToString()));
            sb.Append(string.Format("<a>{0}</a>", _currentPos.Altitude.ToString()));
            sb.Append(string.Format("<t>{0}</t>", _currentPos.Track.ToString()));
            sb.Append(string.Format("<d>{0}</d>", _currentPos.DOP.ToString()));
            sb.Append(string.Format("<ft>{0}</ft>", _currentPos.FixType.ToString()));
            sb.Append(string.Format("<ns>{0}</ns>", _currentPos.NumberOfSatellites.ToString()));
            sb.Append(string.Format("<fp>{0}</fp>", _flightPhase.ToString()));
            // mx carries the highest outgoing message ID, computed by MaxOutgoingMessageID.
            sb.Append(string.Format("<mx>{0}</mx>", MaxOutgoingMessageID().ToString()));
            sb.Append(string.Format("<xt>{0}</xt>", _config.UseExternalNetworkWhenAvailable.ToString()));
            sb.Append(string.Format("<pm>{0}</pm>", _config.Permissions.ToString()));

            sb.Append("</fbto>");

            // Only a call with a real message marks the full set as sent. A call with null pMsg
            // leaves the flag clear, so the next reply to the app is still the full one.
            if (_fullMessageSent == false)
            {
                if (pMsg != null)
                {
                    _fullMessageSent = true;
                }
            }
            return sb.ToString();
        }
 
    }
}
