/*
 * Builds the XML replies, each an fbto element, that the logic layer returns for requests from the
 * connected app, and carries out any side effects a request needs. Each handler opens an fbto
 * element with the app's message id and a numeric reply type, appends its content, and closes the
 * element. The message list, message status and ID helpers read the four shared static queues:
 * IncomingQueue and ReceivedQueue hold cToMobileMessage items, while OutgoingQueue and
 * CompletedQueue hold cFromMobileMessage items. Reconfigure writes the shared Config. Reconfigure,
 * position and geofence requests pass work on through QueueMessage at Force priority. Text,
 * departure and folio requests go to AddTextMessage.
 */
using System;
using System.Text;
using System.Xml;

namespace rendara
{
    #region logiclayer

    // ReSharper disable once CheckNamespace
    public static partial class cLogicLayer
    {
        #region Process any instructions from the app

        /// <summary>
        /// The first character of pInnerXML is a flag and the rest is a date. The payload must be
        /// at least one character long, because Substring(1) throws on an empty string. With a
        /// leading Y, the filter keeps messages whose UserGenerated is false. With any other first
        /// character, it keeps only those whose UserGenerated is true.
        /// </summary>
        private static string ProcessDeviceDataMessageListResponse(string pDeviceMsgID, string pInnerXML)
        {
            // If the date text does not parse, TryParse leaves this at DateTime.MinValue. Then
            // every message more than a second after MinValue passes the date filter, which in
            // practice means all of them.
            DateTime dfrom = DateTime.MinValue;
            bool userGeneratedOnly =
                pInnerXML.StartsWith("Y"); // Limit list to system generated (Y), or user generated (N) messages.
            DateTime.TryParse(pInnerXML.Substring(1), out dfrom); // Only return new messages since this date.
            var objDevice = new StringBuilder();
            // The caller's message id is placed into the id attribute exactly as given. The type
            // attribute is the integer value of the MessageList reply type.
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.MessageList).ToString() + "'>");
            // When MonitorBluetooth is set, the reply holds at most one message: the earliest
            // qualifying one across all four queues. Otherwise, every qualifying message is
            // listed.
            if (MonitorBluetooth)
            {
                // MaxValue marks "no candidate yet" for each queue. A queue's candidate is
                // replaced only by a strictly earlier message. So among equal timestamps, the one
                // met first in queue order is kept.
                DateTime oxReceived = DateTime.MaxValue, ormReceived = DateTime.MaxValue;
                DateTime oxQueued = DateTime.MaxValue, ocmQueued = DateTime.MaxValue;
                var oxMessage = new StringBuilder();
                var ormMessage = new StringBuilder();
                var oxqMessage = new StringBuilder();
                var ocmMessage = new StringBuilder();
                // Holds the received message that produced ormMessage. It is marked as read only
                // if that message wins the final comparison below.
                cToMobileMessage ormSent = null;
                // Add messages from incoming, rcvd and queues
                foreach (cToMobileMessage mx in IncomingQueue.Queue)
                {
                    // The test is strictly more than one second after dfrom. For example, with
                    // dfrom at 10:00:00, a message received at 10:00:01.000 gives 1.0 and is left
                    // out, while one at 10:00:01.500 gives 1.5 and is included.
                    if ((mx.Received - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mx.UserGenerated) ||
                            (!userGeneratedOnly && mx.UserGenerated))
                        {
                            if (mx.Received < oxReceived)
                            {
                                // A fresh builder replaces the previous candidate's XML, so only
                                // the earliest message so far is kept rather than a concatenation.
                                oxMessage = new StringBuilder();
                                // d='I' marks the two incoming-side queues, and o is the fixed -1.
                                // For these messages c is true only when Status is NotDelivered,
                                // whereas the outgoing-side entries below put the status name in
                                // c.
                                oxMessage.Append(string.Format("<m t='{0}' d='I' ", 
                                    ((int) mx.MessageType).ToString()));
                                oxMessage.Append(string.Format("o='-1' "));
                                oxMessage.Append(string.Format("c='{0}' ",
                                    (mx.Status == cCommon.eReceiveStatus.NotDelivered).ToString()));
                                // MMM is formatted with the current culture's abbreviated month
                                // names. The trailing Z is not a .NET custom format specifier, so
                                // it is copied into the text as a literal character.
                                oxMessage.Append(string.Format("e='{0}' ",
                                    mx.Received.ToString("dd MMM yyyy HH:mm:ssZ")));
                                oxMessage.Append("a='N' ");
                                oxMessage.Append(string.Format("y='{0}' ", (!mx.UserGenerated).ToString()));
                                oxMessage.Append(string.Format("k='{0}' ", true.ToString()));
                                // s is the RawData length plus one. For example, a 20-element
                                // RawData gives s='21'.
                                oxMessage.Append(string.Format("s='{0}' >",
                                    (mx.RawData.Length + 1).ToString()));
                                // The message text goes through MakeXMLSafe before it is placed as
                                // element content.
                                oxMessage.Append(MakeXMLSafe(mx.Message, true));
                                oxMessage.Append("</m>");
                                // Recording this timestamp makes later entries in the same queue
                                // win only if they are strictly earlier.
                                oxReceived = mx.Received;
                            }
                        }
                    }
                }
                foreach (cToMobileMessage mr in ReceivedQueue.Queue)
                {
                    if ((mr.Received - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mr.UserGenerated) ||
                            (!userGeneratedOnly && mr.UserGenerated))
                        {
                            if (mr.Received < ormReceived)
                            {
                                ormMessage = new StringBuilder();
                                ormMessage.Append(string.Format("<m t='{0}' d='I' ", 
                                    ((int) mr.MessageType).ToString()));
                                ormMessage.Append(string.Format("o='-1' "));
                                ormMessage.Append(string.Format("c='{0}' ",
                                    (mr.Status == cCommon.eReceiveStatus.NotDelivered).ToString()));
                                ormMessage.Append(string.Format("e='{0}' ",
                                    mr.Received.ToString("dd MMM yyyy HH:mm:ssZ")));
                                ormMessage.Append("a='N' ");
                                ormMessage.Append(string.Format("y='{0}' ", (!mr.UserGenerated).ToString()));
                                ormMessage.Append(string.Format("k='{0}' ", true.ToString()));
                                ormMessage.Append(string.Format("s='{0}' >",
                                    (mr.RawData.Length + 1).ToString()));
                                ormMessage.Append(MakeXMLSafe(mr.Message, true));
                                ormMessage.Append("</m>");
                                // The message object is kept alongside its XML, so the read
                                // marking further down updates the same message that was sent.
                                ormSent = mr;
                                ormReceived = mr.Received;
                            }
                        }
                    }
                }
                // Outgoing-side queues are filtered and compared on Queued rather than Received.
                // They add i with the BTID, and their c holds the Status name.
                foreach (cFromMobileMessage mxq in OutgoingQueue.Queue)
                {
                    if ((mxq.Queued - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mxq.UserGenerated) ||
                            (!userGeneratedOnly && mxq.UserGenerated))
                        {
                            if (mxq.Queued < oxQueued)
                            {
                                oxqMessage = new StringBuilder();
                                oxqMessage.Append(string.Format("<m t='{0}' d='O' ", 
                                    ((int) mxq.MessageType).ToString()));
                                oxqMessage.Append(string.Format("o='{0}' ", 
                                    ((int) mxq.OriginalMessageType).ToString()));
                                oxqMessage.Append(string.Format("i='{0}' ", mxq.BTID));
                                oxqMessage.Append(string.Format("c='{0}' ", mxq.Status.ToString()));
                                oxqMessage.Append(string.Format("e='{0}' ", mxq.Queued.ToString("dd MMM yyyy HH:mm:ssZ")));
                                // The a attribute is the literal "??" for both outgoing-side
                                // queues, while incoming-side entries use 'N'.
                                oxqMessage.Append(string.Format("a='{0}' ", "??"));
                                oxqMessage.Append(string.Format("y='{0}' ", (!mxq.UserGenerated).ToString()));
                                // k is always False for messages still in the outgoing queue. The
                                // completed queue below reports its Acknowledged value instead.
                                oxqMessage.Append(string.Format("k='{0}' ", false.ToString()));
                                oxqMessage.Append(string.Format("s='{0}' >",
                                    (mxq.EncodedMessage.Length + 1).ToString()));
                                oxqMessage.Append(MakeXMLSafe(mxq.Message, true));
                                oxqMessage.Append("</m>");
                                oxQueued = mxq.Queued;
                            }
                        }
                    }
                }
                foreach (cFromMobileMessage mc in CompletedQueue.Queue)
                {
                    if ((mc.Queued - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mc.UserGenerated) ||
                            (!userGeneratedOnly && mc.UserGenerated))
                        {
                            if (mc.Queued < ocmQueued)
                            {
                                ocmMessage = new StringBuilder();
                                ocmMessage.Append(string.Format("<m t='{0}' d='O' ", 
                                    ((int) mc.MessageType).ToString()));
                                ocmMessage.Append(string.Format("o='{0}' ", 
                                    ((int) mc.OriginalMessageType).ToString()));
                                ocmMessage.Append(string.Format("i='{0}' ", mc.BTID));
                                ocmMessage.Append(string.Format("c='{0}' ", mc.Status.ToString()));
                                ocmMessage.Append(string.Format("e='{0}' ", mc.Queued.ToString("dd MMM yyyy HH:mm:ssZ")));
                                ocmMessage.Append(string.Format("a='{0}' ", "??"));
                                ocmMessage.Append(string.Format("y='{0}' ", (!mc.UserGenerated).ToString()));
                                ocmMessage.Append(string.Format("k='{0}' ", mc.Acknowledged.ToString()));
                                ocmMessage.Append(string.Format("s='{0}' >",
                                    (mc.EncodedMessage.Length + 1).ToString()));
                                ocmMessage.Append(MakeXMLSafe(mc.Message, true));
                                ocmMessage.Append("</m>");
                                ocmQueued = mc.Queued;
                            }
                        }
                    }
                }

                // Now take the earliest of the 4 and add it.
                long minTick = long.MaxValue;
                if (minTick > oxReceived.Ticks) minTick = oxReceived.Ticks;
                if (minTick > ormReceived.Ticks) minTick = ormReceived.Ticks;
                if (minTick > oxQueued.Ticks) minTick = oxQueued.Ticks;
                if (minTick > ocmQueued.Ticks) minTick = ocmQueued.Ticks;
                // The branch order sets the tie priority: incoming, then received, then outgoing,
                // then completed. When nothing qualified, this first branch appends the
                // still-empty oxMessage, so the fbto element is left empty.
                if (minTick == oxReceived.Ticks)
                {
                    objDevice.Append(oxMessage.ToString());
                }
                else if (minTick == ormReceived.Ticks)
                {
                    // This branch is reached only when ormReceived is below MaxValue. That happens
                    // only after a candidate was chosen, so ormSent is set here.
                    objDevice.Append(ormMessage.ToString());
                    // A message already carrying a Read time keeps it. Only a first send stamps
                    // it.
                    if (ormSent.Read == DateTime.MinValue)
                        // Mark the message as read as we sent it to the app here
                    {
                        // SatelliteTime becomes the read time.
                        ormSent.Read = SatelliteTime;
                        ormSent.Status = cCommon.eReceiveStatus.Verified;
                        // "Read" is new terminology as of 1.0.12.30654 removing need for "Verified" and "Read". For backward compatibility set Verified also.
                    }
                }
                else if (minTick == oxQueued.Ticks)
                {
                    objDevice.Append(oxqMessage.ToString());
                }
                else if (minTick == ocmQueued.Ticks)
                {
                    objDevice.Append(ocmMessage.ToString());
                }
            }
            else
            {
                // Without MonitorBluetooth, qualifying messages are appended directly, in queue
                // order. Incoming comes first, then received, outgoing and completed, with the
                // same filters as above.
                foreach (cToMobileMessage mx in IncomingQueue.Queue)
                {
                    if ((mx.Received - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mx.UserGenerated) ||
                            (!userGeneratedOnly && mx.UserGenerated))
                        {
                            objDevice.Append(string.Format("<m t='{0}' d='I' ", 
                                ((int) mx.MessageType).ToString()));
                            objDevice.Append(string.Format("o='-1' "));
                            objDevice.Append(string.Format("c='{0}' ",
                                (mx.Status == cCommon.eReceiveStatus.NotDelivered).ToString()));
                            objDevice.Append(string.Format("e='{0}' ",
                                mx.Received.ToString("dd MMM yyyy HH:mm:ssZ")));
                            objDevice.Append("a='N' ");
                            objDevice.Append(string.Format("y='{0}' ", (!mx.UserGenerated).ToString()));
                            objDevice.Append(string.Format("k='{0}' ", true.ToString()));
                            objDevice.Append(string.Format("s='{0}' >", 
                                (mx.RawData.Length + 1).ToString()));
                            objDevice.Append(MakeXMLSafe(mx.Message, true));
                            objDevice.Append("</m>");
                        }
                    }
                }
                foreach (cToMobileMessage mr in ReceivedQueue.Queue)
                {
                    if ((mr.Received - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mr.UserGenerated) ||
                            (!userGeneratedOnly && mr.UserGenerated))
                        {
                            objDevice.Append(string.Format("<m t='{0}' d='I' ", 
                                ((int) mr.MessageType).ToString()));
                            objDevice.Append(string.Format("o='-1' "));
                            objDevice.Append(string.Format("c='{0}' ",
                                (mr.Status == cCommon.eReceiveStatus.NotDelivered).ToString()));
                            objDevice.Append(string.Format("e='{0}' ",
                                mr.Received.ToString("dd MMM yyyy HH:mm:ssZ")));
                            objDevice.Append("a='N' ");
                            objDevice.Append(string.Format("y='{0}' ", (!mr.UserGenerated).ToString()));
                            objDevice.Append(string.Format("k='{0}' ", true.ToString()));
                            objDevice.Append(string.Format("s='{0}' >",
                                (mr.RawData.Length + 1).ToString()));
                            objDevice.Append(MakeXMLSafe(mr.Message, true));
                            objDevice.Append("</m>");
                            // Every received message listed here that has no Read time is stamped,
                            // so one list request can mark many messages read at once. This
                            // changes the message objects, not the queue itself, while the queue
                            // is being enumerated.
                            if (mr.Read == DateTime.MinValue) // Mark the message as read as we sent it to the app here
                            {
                                mr.Read = SatelliteTime;
                                mr.Status = cCommon.eReceiveStatus.Verified;
                                    // "Read" is new terminology as of 1.0.12.30654 removing need for "Verified" and "Read". For backward compatibility set Verified also.
                            }
                        }
                    }
                }
                foreach (cFromMobileMessage mxq in OutgoingQueue.Queue)
                {
                    if ((mxq.Queued - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mxq.UserGenerated) ||
                            (!userGeneratedOnly && mxq.UserGenerated))
                        {
                            objDevice.Append(string.Format("<m t='{0}' d='O' ", 
                                ((int) mxq.MessageType).ToString()));
                            objDevice.Append(string.Format("o='{0}' ", ((int) mxq.OriginalMessageType).ToString()));
                            objDevice.Append(string.Format("i='{0}' ", mxq.BTID));
                            objDevice.Append(string.Format("c='{0}' ", mxq.Status.ToString()));
                            objDevice.Append(string.Format("e='{0}' ", mxq.Queued.ToString("dd MMM yyyy HH:mm:ssZ")));
                            objDevice.Append(string.Format("a='{0}' ", "??"));
                            objDevice.Append(string.Format("y='{0}' ", (!mxq.UserGenerated).ToString()));
                            objDevice.Append(string.Format("k='{0}' ", false.ToString()));
                            objDevice.Append(string.Format("s='{0}' >", 
                                (mxq.EncodedMessage.Length + 1).ToString()));
                            objDevice.Append(MakeXMLSafe(mxq.Message, true));
                            objDevice.Append("</m>");
                        }
                    }
                }
                foreach (cFromMobileMessage mc in CompletedQueue.Queue)
                {
                    if ((mc.Queued - dfrom).TotalSeconds > 1)
                    {
                        if ((userGeneratedOnly && !mc.UserGenerated) ||
                            (!userGeneratedOnly && mc.UserGenerated))
                        {
                            objDevice.Append(string.Format("<m t='{0}' d='O' ", 
                                ((int) mc.MessageType).ToString()));
                            objDevice.Append(string.Format("o='{0}' ", ((int) mc.OriginalMessageType).ToString()));
                            objDevice.Append(string.Format("i='{0}' ", mc.BTID));
                            objDevice.Append(string.Format("c='{0}' ", mc.Status.ToString()));
                            objDevice.Append(string.Format("e='{0}' ", mc.Queued.ToString("dd MMM yyyy HH:mm:ssZ")));
                            objDevice.Append(string.Format("a='{0}' ", "??"));
                            objDevice.Append(string.Format("y='{0}' ", (!mc.UserGenerated).ToString()));
                            objDevice.Append(string.Format("k='{0}' ", mc.Acknowledged.ToString()));
                            objDevice.Append(string.Format("s='{0}' >", 
                                (mc.EncodedMessage.Length + 1).ToString()));
                            objDevice.Append(MakeXMLSafe(mc.Message, true));
                            objDevice.Append("</m>");
                        }
                    }
                }
            }
            // The closing tag is appended on both paths, so the reply is well-formed even when no
            // message qualified.
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        /// <summary>
        /// Returns the highest numeric MessageID found in the outgoing and completed queues. IDs
        /// that do not parse as int are skipped. The result starts at 0, so empty queues or only
        /// non-positive IDs give 0. For example, IDs "7", "abc" and "12" give 12.
        /// </summary>
        private static int MaxOutgoingMessageID()
        {
            int ret = 0;
            foreach (cFromMobileMessage m in OutgoingQueue.Queue)
            {
                int t = 0;
                if (int.TryParse(m.MessageID, out t))
                {
                    if (t > ret) ret = t;
                }
            }
            foreach (cFromMobileMessage m in CompletedQueue.Queue)
            {
                int t = 0;
                if (int.TryParse(m.MessageID, out t))
                {
                    if (t > ret) ret = t;
                }
            }
            return ret;
        }

        /// <summary>
        /// Applies the settings in pXML to Config, forces the config to be re-read, and brings
        /// forward the next position trigger. It then queues a Config message and returns an empty
        /// Reconfigure reply.
        /// </summary>
        private static string ProcessDeviceDataReconfigureResponse(string pDeviceMsgID, string pXML)
        {
            var oDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities while parsing.
            oDoc.XmlResolver = null;
            oDoc.LoadXml(pXML);
            // Changes are collected in c and written back through Config at the end. Any
            // conversion that throws leaves the method before that write-back, before the Config
            // message is queued, and before a reply is built.
            cCommon.sConfig c = Config;
            // Only the children of the document's first node are read, so the settings element
            // must be that first node. Element names that match no case are ignored, and a
            // repeated name is applied again, so the last value wins.
            foreach (XmlNode nSetting in oDoc.FirstChild.ChildNodes)
            {
                switch (nSetting.Name)
                {
                    case "registration":
                        c.Registration = nSetting.InnerText.Trim();
                        break;
                    case "callSign":
                        c.CallSign = nSetting.InnerText.Trim();
                        break;
                    case "aircraftType":
                        c.AircraftType = nSetting.InnerText.Trim();
                        break;
                    case "fixedWing":
                        // Convert.ToBoolean accepts only "True" or "False", ignoring case. Any
                        // other text throws FormatException.
                        c.FixedWing = Convert.ToBoolean(nSetting.InnerText.Trim());
                        break;

                    case "numberOfEngines":
                        c.NumberOfEngines = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "fuelConsumption": // LPH
                        // This is the only numeric setting where empty text is allowed; it becomes
                        // 0. For the other Convert.ToInt32 settings, empty text throws
                        // FormatException.
                        c.FuelConsumption =
                            (nSetting.InnerText.Trim() == string.Empty)
                                ? 0
                                : Convert.ToInt32(nSetting.InnerText.Trim());
                        break;

                    case "trackingIntervalStationary":
                        // Convert.ToUInt32 throws OverflowException for negative values, so
                        // tracking intervals must be zero or more.
                        c.TrackingIntervalStationary = Convert.ToUInt32(nSetting.InnerText.Trim());
                        break;
                    case "trackingIntervalTaxi":
                        c.TrackingIntervalTaxi = Convert.ToUInt32(nSetting.InnerText.Trim());
                        break;
                    case "trackingIntervalCritical":
                        c.TrackingIntervalCritical = Convert.ToUInt32(nSetting.InnerText.Trim());
                        break;
                    case "trackingIntervalCruise":
                        c.TrackingIntervalCruise = Convert.ToUInt32(nSetting.InnerText.Trim());
                        break;

                    case "proximityOverrideDistance":
                        c.ProximityOverrideDistance = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;

                    case "blockStartSpeed":
                        c.BlockStartSpeed = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "takeoffSpeed":
                        c.TakeoffSpeed = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "hoverInterval":
                        c.HoverInterval = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "landingSpeed":
                        c.LandingSpeed = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "blockEndSpeed":
                        c.BlockEndSpeed = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;

                    case "lowVoltage":
                        c.LowVoltage = Convert.ToDouble(nSetting.InnerText.Trim());
                        break;

                    case "powerNotification":
                        // Convert.ToChar on a string needs exactly one character after trimming.
                        // Empty or longer text throws FormatException. The same holds for every
                        // notification setting below.
                        c.PowerNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "blockNotification":
                        c.BlockNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "flightNotification":
                        c.FlightNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "hoverNotification":
                        c.HoverNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "lowVoltageNotification":
                        c.LowVoltageNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "engineNotification":
                        c.EngineNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;

                    case "cruiseNotification":
                        c.CruiseNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "cruiseMinimumSpeed":
                        c.CruiseMinimumSpeed = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "cruiseMinimumAltitude":
                        c.CruiseMinimumAltitude = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "courseChange":
                        c.CourseChange = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "altitudeChange":
                        c.AltitudeChange = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "rateOfChangeNotification":
                        c.RateOfChangeNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "rateOfChangeAscent":
                        c.RateOfChangeAscent = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "rateOfChangeDescent":
                        c.RateOfChangeDescent = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "excessGNotification":
                        c.ExcessGNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;
                    case "excessGPositive":
                        c.ExcessGPositive = Convert.ToDouble(nSetting.InnerText.Trim());
                        break;
                    case "excessGNegative":
                        c.ExcessGNegative = Convert.ToDouble(nSetting.InnerText.Trim());
                        break;
                    case "geofenceNotification":
                        c.GeofenceNotification = Convert.ToChar(nSetting.InnerText.Trim());
                        break;

                    case "abnormalPowerCheck":
                        c.AbnormalPower = Convert.ToBoolean(nSetting.InnerText.Trim());
                        break;
                    case "preferredBrightness":
                        c.PreferredBrightness = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                    case "useExternalNetwork":
                        c.UseExternalNetworkWhenAvailable = Convert.ToBoolean(nSetting.InnerText.Trim());
                        break;

                    case "permissions":
                        c.Permissions = Convert.ToInt32(nSetting.InnerText.Trim());
                        break;
                }
            }
            // The collected settings are stored only after every element has been converted.
            Config = c;
            _config.Loaded = false; // force a re-read of the config file
            // The next position trigger is set to the current elapsed time, so it is already due.
            // If MillisecondsSinceStart is negative, the active tracking interval in milliseconds
            // is used instead. For example, an interval of 60 gives 60000.
            _nextPositionTrigger = MillisecondsSinceStart;
            if (_nextPositionTrigger < 0) _nextPositionTrigger = (int) ActiveTrackingInterval*1000;
                // It was busy with something so instruct it to send a position the next time round
            QueueMessage(cCommon.eFalconMessageTypeFromMobile.Config, cCommon.eFalconSubMessageTypeFromMobile.NA,
                cCommon.eFalconMessageTypeFromDevice.Unknown, pDeviceMsgID, true, true, _currentPos, string.Empty,
                cCommon.ByteArrayToString(ConfigToBytes()), cCommon.ePriority.Force);
            // The reply is an empty Reconfigure element. The work is done by the Config update
            // above and by the Config message queued just before. That message carries the new
            // settings as ConfigToBytes output converted by ByteArrayToString, plus _currentPos,
            // at Force priority.
            var objDevice = new StringBuilder();
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.Reconfigure).ToString() + "'>");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        /// <summary>
        /// Finds one message by BTID or by queued time and reports its status fields. The outgoing
        /// queue is searched before the completed queue. If nothing matches, the literal text
        /// UNKNOWN is returned inside the fbto element.
        /// </summary>
        private static string ProcessDeviceDataMessageStatusResponse(string pDeviceMsgID, string pXML)
        {
            // The same text is logged under both the Bluetooth and the Wifi debug levels.
            WriteDebugLog("Processing message status response: " + pXML, cCommon.eDebugLevels.Bluetooth);
            WriteDebugLog("Processing message status response: " + pXML, cCommon.eDebugLevels.Wifi);
            var oDoc = new XmlDocument();
            oDoc.XmlResolver = null;
            oDoc.LoadXml(pXML);
            string BTID = string.Empty;
            DateTime trackTimestamp = DateTime.MinValue;
            // An id element supplies the BTID to match, and a p element supplies a timestamp.
            // Convert.ToDateTime throws on p text it cannot parse.
            foreach (XmlNode nSetting in oDoc.FirstChild.ChildNodes)
            {
                switch (nSetting.Name)
                {
                    case "id":
                        BTID = nSetting.InnerText.Trim();
                        break;
                    case "p":
                        trackTimestamp = Convert.ToDateTime(nSetting.InnerText.Trim());
                        break;
                }
            }

            var objDevice = new StringBuilder();
            var statusText = "UNKNOWN";
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.MessageStatus).ToString() + "'>");
            foreach (cFromMobileMessage m in OutgoingQueue.Queue)
            {
                // With no timestamp supplied, ms stays far above 1000, so only a BTID match can
                // succeed.
                double ms = double.MaxValue;
                if (trackTimestamp != DateTime.MinValue)
                {
                    TimeSpan ts = trackTimestamp - m.Queued;
                    ms = Math.Abs(ts.TotalMilliseconds);
                }
                // A message matches on an equal BTID, but only when an id was given, or on a
                // queued time within one second of p. For example, with p at 12:00:00.400 and
                // Queued at 12:00:00.000, ms is 400 and the message matches. The first match ends
                // the search.
                if ((BTID != string.Empty && m.BTID == BTID) ||
                    ms < 1000 /* Allow for fractional differences in DateTime caused by conversions*/)
                {
                    // The status is returned as child elements: s for Status, a for Acknowledged,
                    // m for BTID, q for Queued and c for Completed. The dates use the default
                    // DateTime.ToString, which depends on the current culture.
                    statusText = "<s>" + m.Status.ToString() + "</s><a>" + m.Acknowledged.ToString() + "</a><m>" +
                                 m.BTID.ToString() + "</m><q>" + m.Queued.ToString() + "</q><c>" + m.Completed.ToString() +
                                 "</c>";
                    break;
                }
            }
            // The completed queue is searched only when no outgoing message matched, so an
            // outgoing match always takes precedence.
            if (statusText == "UNKNOWN")
            {
                foreach (cFromMobileMessage m in CompletedQueue.Queue)
                {
                    // int.MaxValue is also far above the 1000 ms window, so without a timestamp
                    // only a BTID match can succeed here too.
                    double ms = int.MaxValue;
                    if (trackTimestamp != DateTime.MinValue)
                    {
                        TimeSpan ts = trackTimestamp - m.Queued;
                        ms = Math.Abs(ts.TotalMilliseconds);
                    }
                    if ((BTID != string.Empty && m.BTID == BTID) ||
                        ms < 1000 /* Allow for fractional differences in DateTime caused by conversions*/)
                    {
                        statusText = "<s>" + m.Status.ToString() + "</s><a>" + m.Acknowledged.ToString() + "</a><m>" +
                                     m.BTID.ToString() + "</m><q>" + m.Queued.ToString() + "</q><c>" +
                                     m.Completed.ToString() + "</c>";
                        break;
                    }
                }

            }
            objDevice.Append(statusText);
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        // Syncs the configured settings from the Falcon with the app.
        private static string ProcessDeviceDataCurrentConfigResponse(string pDeviceMsgID)
        {
            // The reply wraps the XML from cCommon.ConfigToXML for the current Config.
            var objDevice = new StringBuilder();
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.Config).ToString() + "'>");
            objDevice.Append(cCommon.ConfigToXML(Config, false)); // For internal comms use extended settings keywords
            objDevice.Append("</fbto>");
            // Every call clears StateChanged, and only after the XML has been built from the
            // current Config.
            Config.StateChanged = false;
            return objDevice.ToString();
        }

        /// <summary>
        /// Reports the four reported flight times as bs, to, ld and be inside an fts element. A
        /// time still at DateTime.MinValue gives an empty element. Other times use the default
        /// DateTime.ToString, which depends on the current culture.
        /// </summary>
        private static string ProcessDeviceDataFlightTimesInfoResponse(string pDeviceMsgID)
        {
            var objDevice = new StringBuilder();
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.FlightTimesInfo).ToString() + "'>");
            objDevice.Append("<fts>");
            objDevice.Append("<bs>" +
                             ((_reportedBlockStart.Time != DateTime.MinValue) ? _reportedBlockStart.Time.ToString() : string.Empty) +
                             "</bs>");
                // This differs from falcon.cs ftsBS where for this initial startup of the Falcon they would not be seen.
            objDevice.Append("<to>" +
                             ((_reportedTakeoff.Time != DateTime.MinValue) ? _reportedTakeoff.Time.ToString() : string.Empty) +
                             "</to>");
            objDevice.Append("<ld>" + ((_reportedLanding.Time != DateTime.MinValue) ? _reportedLanding.Time.ToString() : string.Empty) +
                             "</ld>");
            objDevice.Append("<be>" +
                             ((_reportedBlockEnd.Time != DateTime.MinValue) ? _reportedBlockEnd.Time.ToString() : string.Empty) +
                             "</be>");
            objDevice.Append("</fts>");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        // Called by the app for it to save offline. Not always in sync with the device.
        private static string ProcessDeviceDataCurrentGeofencesResponse(string pDeviceMsgID)
        {
            // The current in-memory geofences are serialized by SaveToXML and returned as they
            // are, without contacting the device.
            var objDevice = new StringBuilder();
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.GeofenceList).ToString() + "'>");
            objDevice.Append(_geofences.SaveToXML());
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        /// <summary>
        /// Queues a RequestGeofences message at Force priority, with no position and no payload. It
        /// expects a GeofenceList back, tagged with the app's message id.
        /// </summary>
        private static string ProcessDeviceDataReloadGeofencesResponse(string pDeviceMsgID)
        {
            string err = string.Empty;
            var objDevice = new StringBuilder();
            try
            {
                QueueMessage(cCommon.eFalconMessageTypeFromMobile.RequestGeofences,
                    cCommon.eFalconSubMessageTypeFromMobile.NA,
                    cCommon.eFalconMessageTypeFromDevice.GeofenceList, pDeviceMsgID, false, false, null, string.Empty,
                    string.Empty, cCommon.ePriority.Force);
                    // Force to the front of the queue so the app can get a timely response
                objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                                 ((int) cCommon.eFalconMessageTypeToMobile.UploadGeofences).ToString() + "'>");
            }
            catch (Exception exc)
            {
                // Exception.ToString includes the type, message and stack trace, and all of it is
                // placed in the error element.
                err = "ERR: " + exc;
            }
            if (err != string.Empty) objDevice.Append("<error>" + err + "</error>");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        private static string ProcessDeviceDataSendPositionResponse(string pDeviceMsgID)
        {
            // A Position message carrying CurrentGPS is queued at Force priority. It is tied to
            // the app's message id and expects SendPosition as its reply type. The reply built
            // here is empty.
            QueueMessage(cCommon.eFalconMessageTypeFromMobile.Position, cCommon.eFalconSubMessageTypeFromMobile.NA,
                cCommon.eFalconMessageTypeFromDevice.SendPosition, pDeviceMsgID, true, true, CurrentGPS, string.Empty,
                string.Empty, cCommon.ePriority.Force); // Force to front of queue so app can get a timely response
            var objDevice = new StringBuilder();
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.SendPosition).ToString() + "'>");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        private static string ProcessDeviceDataResetToFactoryResponse(string pDeviceMsgID) // not implemented
        {
            // Only an empty ResetToFactory reply is built; nothing else changes.
            var objDevice = new StringBuilder();
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.ResetToFactory).ToString() + "'>");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        /// <summary>
        /// Reads the usePosition flag, which must be exactly True or true. It then passes only the
        /// text after the closing usePosition tag on to AddTextMessage. For example,
        /// "&lt;usePosition&gt;true&lt;/usePosition&gt;&lt;t&gt;Hi&lt;/t&gt;" sets inclPosition and
        /// passes "&lt;t&gt;Hi&lt;/t&gt;".
        /// </summary>
        private static string ProcessDeviceDataSendTextResponse(string pDeviceMsgID, string pTextXML)
        {
            var objDevice = new StringBuilder();
            WriteDebugLog("TX: Received Bluetooth message to send: " + pTextXML, cCommon.eDebugLevels.Bluetooth);
            WriteDebugLog("TX: Received Wifi message to send: " + pTextXML, cCommon.eDebugLevels.Wifi);
            bool inclPosition = pTextXML.Contains("<usePosition>True</usePosition>") ||
                                pTextXML.Contains("<usePosition>true</usePosition>");
            // The payload must contain the closing usePosition tag. Everything up to and including
            // that tag is removed before the text is handed on.
            pTextXML = pTextXML.Substring(pTextXML.IndexOf("</usePosition>") + "</usePosition>".Length);
            AddTextMessage(pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice.SendText, pTextXML, inclPosition);
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.SendText).ToString() + "'>");
                // It now appears that the response is not needed but leave it here in case.
            objDevice.Append("OK");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        private static string ProcessDeviceDataDepartureInfoResponse(string pDeviceMsgID, string pTextXML)
        {
            var objDevice = new StringBuilder();
            WriteDebugLog("TX: Received Bluetooth departure info to send: " + pTextXML, cCommon.eDebugLevels.Bluetooth);
            WriteDebugLog("TX: Received Wifi departure info to send: " + pTextXML, cCommon.eDebugLevels.Wifi);
            // Unlike SendText, the whole payload is passed on unchanged. A position is requested
            // whenever an opening inclPos tag appears anywhere in it, whatever its content.
            AddTextMessage(pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice.SendDepartureInfo, pTextXML,
                pTextXML.Contains("<inclPos>"));
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.SendDepartureInfo).ToString() + "'>");
                // It now appears that the response is not needed but leave it here in case.
            objDevice.Append("OK");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        private static string ProcessDeviceDataCompleteFolioInfoResponse(string pDeviceMsgID, string pTextXML)
        {
            var objDevice = new StringBuilder();
            WriteDebugLog("TX: Received Bluetooth complete folio info to send: " + pTextXML,
                cCommon.eDebugLevels.Bluetooth);
            WriteDebugLog("TX: Received Wifi complete folio info to send: " + pTextXML, cCommon.eDebugLevels.Wifi);
            // This works like departure info but with the SendCFI type for both the queued text
            // and the reply. Again, any opening inclPos tag in the payload requests a position.
            AddTextMessage(pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice.SendCFI, pTextXML,
                pTextXML.Contains("<inclPos>"));
            objDevice.Append("<fbto id='" + pDeviceMsgID + "' type='" +
                             ((int) cCommon.eFalconMessageTypeToMobile.SendCFI).ToString() + "'>");
                // It now appears that the response is not needed but leave it here in case.
            objDevice.Append("OK");
            objDevice.Append("</fbto>");
            return objDevice.ToString();
        }

        #endregion
    }

    #endregion
}
