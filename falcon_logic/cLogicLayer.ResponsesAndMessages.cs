namespace rendara
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Collections;
	using System.Diagnostics;
	using System.IO;
	using System.IO.Ports;
	using System.Xml;
	using System.Threading;
	using rendara;

	#endregion

	/// <summary>
	/// Encapsulates the complete logic layer for the device.
	/// </summary>
	public static partial class cLogicLayer
	{
		#region Private Members

		#region Response Formatting

		/// <summary>
		/// Process information from a device to the server.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <param name="pTextXML">Information to pass to the server.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataArrivalInfoResponse(string pDeviceMsgID, string pTextXML)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();
			WriteDebugLog("TX: Received Bluetooth arrival info to send: " + pTextXML, cCommon.eDebugLevels.BT);
			WriteDebugLog("TX: Received Wifi arrival info to send: " + pTextXML, cCommon.eDebugLevels.WIFI);
			// The inclPos flag is a plain substring test on the raw text, so it matches the tag
			// anywhere in the payload. The message is queued before the reply is built, and if
			// queuing throws no reply is returned.
			AddTextMessage(pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice.ArrivalInfotoServer, pTextXML, pTextXML.Contains("<inclPos>"));

			// The reply has the form <fbto id='ID' type='N'>OK</fbto>, where N is the to-device
			// value named like the type just queued.
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.ArrivalInfotoServer).ToString() + "'>");
			_sb.Append("OK");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Process send ECTM data from a device to the server.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <param name="pTextXML">Information to pass to the server.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataSendECTMResponse(string pDeviceMsgID, string pTextXML)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();
			WriteDebugLog("TX: Received Bluetooth ECTM info to send: " + pTextXML, cCommon.eDebugLevels.BT);
			WriteDebugLog("TX: Received Wifi ECTM info to send: " + pTextXML, cCommon.eDebugLevels.WIFI);
			// As with arrival info, inclPos is a substring test and the message is queued before
			// the reply.
			AddTextMessage(pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice.ECTMtoServer, pTextXML, pTextXML.Contains("<inclPos>"));

			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.ECTMtoServer).ToString() + "'>");
			_sb.Append("OK");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Process W&B data from a device to the server.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <param name="pTextXML">Information to pass to the server.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataWBInfoResponse(string pDeviceMsgID, string pTextXML)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();
			WriteDebugLog("TX: Received Bluetooth W&B info info to send: " + pTextXML, cCommon.eDebugLevels.BT);
			WriteDebugLog("TX: Received Wifi W&B info info to send: " + pTextXML, cCommon.eDebugLevels.WIFI);
			AddTextMessage(pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice.WBInfotoServer, pTextXML, pTextXML.Contains("<inclPos>"));

			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.WBInfotoServer).ToString() + "'>");
			_sb.Append("OK");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Refuses an upgrade path that leads out of the working folder.
		/// </summary>
		/// <param name="pPath">The path under the working folder.</param>
		private static void CheckUpgradePath(string pPath)
		{
			// GetFullPath collapses "." and ".." segments, so a path such as "a/../../x" resolves
			// above the working folder and fails the prefix test. The "/" appended to both sides
			// stops a sibling folder whose name merely starts with the working folder's name from
			// passing.
			if (!Path.GetFullPath(Environment.CurrentDirectory + "/" + pPath).StartsWith(Environment.CurrentDirectory + "/"))
				throw new Exception("Upgrade path outside " + Environment.CurrentDirectory + ": " + pPath);
		}

		/// <summary>
		/// Process preparing for an upgrade.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <param name="pPath">The path to prepare for the upgrade.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataPrepareUpgradeResponse(string pDeviceMsgID, string pPath)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();

			// The path is checked before _upgrading is set and before anything is deleted, so a
			// rejected path throws with no flag or file changed.
			CheckUpgradePath(pPath);
			_upgrading = true;

			// Delete any existing files in the upgrade path
			if (Directory.Exists(Environment.CurrentDirectory + "/" + pPath))
			{
				WriteDebugLog(Environment.CurrentDirectory + "/" + pPath + " exists...", cCommon.eDebugLevels.INIT);
				foreach (FileInfo file in new DirectoryInfo(Environment.CurrentDirectory + "/" + pPath).GetFiles())
				{
					file.Delete();
				}
			}
			else
			{
				Directory.CreateDirectory(Environment.CurrentDirectory + "/" + pPath);
			}

			// Send a confirmation back
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.UpgradePreparedtoServer).ToString() + "'>");
			_sb.Append("OK");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		private static string ProcessDeviceDataReceiveFileResponse(string pDeviceMsgID, string pFilename, string pPath, string pRights, string pFileContents)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();

			try
			{
				// The filename is checked together with the folder, so a name holding ".." is held
				// to the same rule.
				CheckUpgradePath(pPath + "/" + pFilename);
				byte[] _bytes = cCommon.HexStringToByteArray(pFileContents);
				// WriteAllBytes replaces any file already at that name.
				File.WriteAllBytes(Environment.CurrentDirectory + "/" + pPath + "/" + pFilename, _bytes);

				// Set the rights (filename will have %20 where space exists).
				if (pRights != string.Empty)
				{
					// This runs only when rights were supplied. Process.Start returns without
					// waiting for chmod, so the OK reply can go out before the mode changes.
					Process.Start("chmod", "-- '" + pRights.Replace("'", "'\\''") + "' '" + (Environment.CurrentDirectory + "/" + pPath + "/" + pFilename).Replace("'", "'\\''") + "'");
				}

				// Send a confirmation back
				_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
						   ((int)cCommon.eFalconMessageTypeToDevice.UpgradeFiletoServer).ToString() + "' fileName='" + pFilename + "'>");
				_sb.Append("OK");
				_sb.Append("</fbto>");
			}
			catch (Exception ex)
			{
				Console.WriteLine(_satelliteTime.ToString() + ": EXCEPTION: " + ex.ToString());
				// The failure is logged and rethrown wrapped, so no OK reply is returned for this
				// file.
				throw new Exception("Failure in ProcessDeviceDataReceiveFile", ex);
			}

			return _sb.ToString();
		}

		private static string ProcessDeviceDataCompleteUpgradeResponse(string pDeviceMsgID, string pPath, int pByteCount)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();

			CheckUpgradePath(pPath);
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.UpgradeCompletedtoServer).ToString() + "'>");

			if (Directory.Exists(Environment.CurrentDirectory + "/" + pPath))
			{
				// Check all bytes have arrived in the upgrade folder
				long _byteSize = 0;
				foreach (FileInfo file in new DirectoryInfo(Environment.CurrentDirectory + "/" + pPath).GetFiles())
				{
					_byteSize += file.Length;
				}
				// Only top-level files are summed, and the total must match exactly. For example,
				// files of 1000, 2000 and 500 bytes pass for 3500 only.
				if (_byteSize == pByteCount)
				{
					// Delete any existing files in the uploads path
					foreach (FileInfo file in new DirectoryInfo(Environment.CurrentDirectory + "/uploads").GetFiles())
					{
						// Uploads is emptied first because FileInfo.MoveTo throws when the target
						// file already exists.
						file.Delete();
					}

					// In preparation.
					foreach (FileInfo file in new DirectoryInfo(Environment.CurrentDirectory + "/" + pPath).GetFiles())
					{
						// Files are moved, not copied, which leaves the upgrade folder empty.
						file.MoveTo(Environment.CurrentDirectory + "/uploads/" + file.Name);
					}

					// Send a confirmation back
					_sb.Append("OK");

					// Perform the upgrade restart
					WriteDebugLog("Upgrade files prepared - restarting system.", cCommon.eDebugLevels.UPGRADE);
					// Process.Start does not wait, so the reply is still built and _upgrading
					// cleared while the reboot runs.
					Process.Start("reboot");
				}
				else
				{
					// On a mismatch nothing is moved or restarted, and the reply carries both
					// totals, e.g. FAIL (3400 vs 3500).
					_sb.Append("FAIL (" + _byteSize + " vs " + pByteCount + ")");
				}
			}
			else
			{
				// Send a confirmation back
				_sb.Append("OK");
			}
			_sb.Append("</fbto>");

			// This is reached on both the matching and mismatching paths.
			_upgrading = false;
			return _sb.ToString();
		}
		
		/// <summary>
		/// Process a send marker instruction.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <param name="pMarker">Marker to send.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataSendMarkerResponse(string pDeviceMsgID, string pMarker)
		{
			// Inject a library marker message (ie. one of the pre-configured ones).
			QueueMessage(cCommon.eFalconMessageTypeFromMobile.SpecialMarker,
						cCommon.eFalconSubMessageTypeFromMobile.NotApplicable,
						cCommon.eFalconMessageTypeFromDevice.SendMarker,
						pDeviceMsgID, true, true, CurrentGPS, "Marker " + pMarker, Convert.ToInt32(pMarker).ToString("X"),
						cCommon.ePriority.Emergency);

			// The marker is queued before the reply is built. A non-numeric pMarker makes
			// Convert.ToInt32 throw, so no reply is returned. The number is sent as uppercase hex,
			// e.g. "26" becomes "1A". The reply body is empty.
			StringBuilder _sb = new StringBuilder();
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.SendMarker).ToString() + "'>");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Process a send medical info command.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <param name="pTextXML">Information to pass to the server.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataMedicalInfoResponse(string pDeviceMsgID, string pTextXML)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();
			WriteDebugLog("TX: Received Bluetooth Medical info info to send: " + pTextXML, cCommon.eDebugLevels.BT);
			WriteDebugLog("TX: Received Wifi Medical info info to send: " + pTextXML, cCommon.eDebugLevels.WIFI);
			AddTextMessage(pDeviceMsgID, cCommon.eFalconMessageTypeFromDevice.MedicalInfotoServer, pTextXML, pTextXML.Contains("<inclPos>"));

			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.MedicalInfotoServer).ToString() + "'>");
			_sb.Append("OK");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Process get marker list command.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataMarkerListResponse(string pDeviceMsgID)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();
			WriteDebugLog("TX: starting ProcessDeviceDataMarkerListResponse..." + _markers.ToString(), cCommon.eDebugLevels.UPGRADE);
			// SaveToXML output goes into the body unchanged, so it must be well-formed for the
			// reply to parse.
			string _xml = _markers.SaveToXML();
			WriteDebugLog("TX: got markers..." + _xml, cCommon.eDebugLevels.UPGRADE);
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.MarkerlisttoServer).ToString() + "'>");
			_sb.Append(_xml);
			_sb.Append("</fbto>");

			return _sb.ToString();
		}

		/// <summary>
		/// Process send status info command.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataSendStatusInfoResponse(string pDeviceMsgID)
		{
			// Add our message now - immediately
			AddSystemInfoMessage(pDeviceMsgID, false);

			// Add info to the message response
			StringBuilder _sb = new StringBuilder();
			// The system info message is added before this reply, which has an empty body.
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.InfotoServer).ToString() + "'>");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Process reinitialize command.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataReinitializeResponse(string pDeviceMsgID)
		{
			// The modem is reset only while _reInitModemGPS is 0. The empty reply is sent either
			// way.
			if (_reInitModemGPS == 0)
			{
				ResetModem("APP");
			}

			// Add info to the message response
			StringBuilder _sb = new StringBuilder();
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.Reinitializehardware).ToString() + "'>");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Process payment request command.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataPaymentRequestResponse(string pDeviceMsgID, string pResponse)
		{
			if (_reInitModemGPS == 0)
			{
				ResetModem("APP");
			}

			// Add info to the message response
			StringBuilder _sb = new StringBuilder();
			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.SentPaymentRequestResult).ToString() + "'>");
			_sb.Append("</fbto>");
			return _sb.ToString();
		}

		/// <summary>
		/// Process resend message frame command.
		/// </summary>
		/// <param name="pDeviceMsgID">Device message ID.</param>
		/// <param name="pXML">Information to pass to the server.</param>
		/// <returns>The XML response.</returns>
		private static string ProcessDeviceDataResendMessageFrameResponse(string pDeviceMsgID, string pXML)
		{
			// Encode and queue the message
			StringBuilder _sb = new StringBuilder();
			WriteDebugLog("TX: Received resend frame info to send: " + pXML, cCommon.eDebugLevels.BT);

			// Deserialize the XML.
			XmlDocument _xmlDocument = new XmlDocument();
			// LoadXml throws XmlException on malformed text, before any reply is built.
			_xmlDocument.LoadXml(pXML);

			// FirstChild is the first node of the document, so the text must start with the
			// message element. Otherwise the children of whatever node comes first are searched.
			XmlNode _nodeMessage = _xmlDocument.FirstChild;

			string _id = string.Empty;
			string _frame = string.Empty;

			// Unknown children are ignored. A repeated id or f keeps the last value, and a missing
			// one stays empty.
			foreach (XmlNode _n in _nodeMessage.ChildNodes)
			{
				switch (_n.Name)
				{
					case "id":
						_id = _n.InnerText.Trim();
						break;
					case "f":
						_frame = _n.InnerText.Trim();
						break;
				}
			}

			_sb.Append("<fbto id='" + pDeviceMsgID + "' type='" +
					   ((int)cCommon.eFalconMessageTypeToDevice.ResendtoServer).ToString() + "'>");

			cBluetoothMessage _msg = BluetoothQueue[_id];
			// The id and frame are echoed even when the body is ERROR.
			_sb.Append("<id>" + _id + "</id><f>" + _frame + "</f><m>");

			int _frameNumber = -1;
			// ERROR covers an unknown id (the indexer gives null), a frame that isn't an integer,
			// and frame -1. Frames are zero-based: f 0 returns ResponseParts[0].
			if (_msg == null ||
				!(Int32.TryParse(_frame, out _frameNumber)) ||
				_frameNumber == -1)
			{
				_sb.Append("ERROR");
			}
			else
			{
				WriteDebugLog("BTTX: finding frame " + _frameNumber + " out of " +
							  _msg.ResponseParts.Length + " parts...", cCommon.eDebugLevels.BT);
				_sb.Append(_msg.ResponseParts[_frameNumber]);
			}
			_sb.Append("</m></fbto>");

			WriteDebugLog("BTTX: Resending message " + _id + " frame " + _frame + ": " + _sb, cCommon.eDebugLevels.BT);
			return _sb.ToString();
		}

		#endregion

		#region Server & Device

		/// <summary>
		/// Move a message to the processed queue.
		/// </summary>
		/// <param name="pMsg">Message to move.</param>
		private static void MoveMessageToProcessed(cFromMobileMessage pMsg)
		{
			// Move to the complete queue
			pMsg.Completed = SatelliteTime;

			// The message is added to CompletedQueue before it is removed from OutgoingQueue, so
			// it is in at least one queue at every step here.
			CompletedQueue.AddMessage(pMsg);
			OutgoingQueue.RemoveMessage(pMsg);

			// Add the message to the history if a user generated message
			if (pMsg.UserGenerated)
			{
				// Only user-generated messages reach the history. The event text is updated for
				// all.
				AddToMessageHistory(pMsg.MessageType.ToString(), pMsg.Data, "O", pMsg.Completed);
			}
			_messageEvent = "(O) " + pMsg.MessageType;
		}

		/// <summary>
		/// Move a message to the received queue.
		/// </summary>
		/// <param name="pMsg">Message to move.</param>
		/// <param name="pMarkAsRead">Also mark the message as read.</param>
		private static void MoveMessageToReceived(cToMobileMessage pMsg, bool pMarkAsRead)
		{
			try
			{
				// Move to the complete queue
				pMsg.Received = SatelliteTime;
				// Read time and status are stamped only when asked. Received is always set.
				if (pMarkAsRead)
				{
					pMsg.Read = SatelliteTime;
					pMsg.Status = cCommon.eReceiveStatus.Read;
				}

				ReceivedQueue.AddMessage(pMsg);
				IncomingQueue.RemoveMessage(pMsg);

				// Store the event
				_messageEvent = "(I) " + pMsg.Message;

				// Add the message to the history
				AddToMessageHistory(pMsg.MessageType.ToString(), pMsg.Message, "I", pMsg.Received);
			}
			catch (Exception ex)
			{
				// Errors go to the console and are not rethrown, so the caller cannot tell whether
				// the move happened.
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MoveMessageToReceived error: " + ex.ToString());
			}
		}

		/// <summary>
		/// Add a message to the history.
		/// </summary>
		/// <param name="pMessageType">The type of message to define the RX/TX - ie. O - outgoing, I - incoming.</param>
		/// <param name="pMessageText">The message text to write out.</param>
		/// <param name="pDirection">Direction of comms.</param>
		/// <param name="pDate">The message date.</param>
		private static void AddToMessageHistory(string pMessageType, string pMessageText, string pDirection, DateTime pDate)
		{
			try
			{
				// Always output to the main log directory
				if (!Directory.Exists(Config.MessagesPath))
				{
					Directory.CreateDirectory(Config.MessagesPath);
				}

				string _toWrite = "<message date='" + pDate.ToString("dd MMM yyyy HH:mm:ss") +
					"' type='" + pMessageType + "' direction='" + pDirection + "'>" + pMessageText + "</message>";

				WriteDebugLog("Writing to the message history log: " + _toWrite, cCommon.eDebugLevels.UPGRADE);
				// The file name is appended directly, so MessagesPath must end with a separator.
				WriteLineToFile(Config.MessagesPath + "commsHistory.txt", _toWrite);
			}
			catch (Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Error in writing to message history...\r\n" + ex.ToString());
			}
		}
		#endregion

		#region Modem

		/// <summary>
		/// Cancel all messages in the outgoing modem queue.
		/// </summary>
		private static void CancelAllMessages()
		{
			// Ignore if we aren't on an adequate modem
			if (_modemType == cCommon.eModemTypes.Iridium || _modemType == cCommon.eModemTypes.Unknown)
			{
				// Iridium and unknown modems get no queue commands, so nothing is sent.
				return;
			}

			WriteDebugLog("TX: Cancelling outgoing queue items...", cCommon.eDebugLevels.MODEM);

			// Get a list of messages from the modem and cancel them
			Dictionary<string, string> _result = SendATCommand("AT%MGRS C", false, false, 10);
			// Entries whose key holds %MGRS or a comma are queue lines, and the first comma field
			// with quotes removed is the id. For example, a value "12",1,... sends AT%MGRC="12".
			foreach (KeyValuePair<string, string> entry in _result)
			{
				if ((entry.Key.Contains("%MGRS") || entry.Key.Contains(",")))
				{
					// Command passed and we have some data returned
					WriteDebugLog("TX: Received modem queue info - " + entry.Key + " " + entry.Value,
								  cCommon.eDebugLevels.MODEM);

					// Handle the result
					if (entry.Value != string.Empty && entry.Value.Contains(","))
					{
						string[] _splits = entry.Value.Split(',');
						if (_splits.GetUpperBound(0) >= 0)
						{
							// Cancel the message
							string _id = _splits[0].Trim().Replace("\"", string.Empty);
							SendATCommand("AT%MGRC=\"" + _id + "\"", false, false, 10);
						}
					}
				}
				else if (entry.Key != "OK")
				{
					// OK lines are expected and ignored. Anything else is only logged.
					WriteDebugLog("TX: unknown element (" + entry.Key + " | " + entry.Value + ")",
								  cCommon.eDebugLevels.MODEM);
				}
			}
			WriteDebugLog("TX: Finished cancelling messages.", cCommon.eDebugLevels.MODEM);
		}

		/// <summary>
		/// Make a user entered string XML safe (escape invalid characters).
		/// </summary>
		/// <param name="pUnsafe">The string to make safe.</param>
		/// <param name="pOutgoing">Is the entry create to write out - or into the software.</param>
		/// <returns>The safe text.</returns>

		private static string MakeXMLSafe(string pUnsafe, bool pOutgoing)
		{
			// Null and empty input both return an empty string without logging.
			if (pUnsafe == null || pUnsafe == string.Empty)
			{
				return string.Empty;
			}

			string _readySafe = pUnsafe;

			WriteDebugLog("Starting MakeXMLSafe [" + pUnsafe + (pOutgoing ? "] outgoing" : "] incoming"),
						  cCommon.eDebugLevels.UPGRADE);

			// Outgoing, "%" is escaped before the rest so the "%" each later code adds is not
			// escaped again. "a+b" becomes "a%2Bb", whereas escaping "%" last would give
			// "a%252Bb".
			if (pOutgoing)
			{
				// The main escape character must go first
				_readySafe = _readySafe.Replace("%", "%25");

				// Translate into safe characteris
				_readySafe = _readySafe.Replace("+", "%2B").Replace("&", "%26").Replace("/", "%2F").Replace("=", "%3D")
					.Replace("\"", "%22").Replace("<", "%3C").Replace(">", "%3E");
			}
			else
			{
				// Translate into unsafe characteris
				_readySafe = _readySafe.Replace("%25", "%").Replace("%2B", "+").Replace("%26", "&").Replace("%2F", "/").
					Replace("%3D", "=").Replace("%22", "\"").Replace("%3C", "<").Replace("%3E", ">");
			}
			return _readySafe;
		}

		/// <summary>
		/// Refresh the status of all outgoing messages.
		/// </summary>
		private static void RefreshMessageStatuses()
		{
			// Ignore if we aren't on an adequate modem
			if (_modemType == cCommon.eModemTypes.Iridium || _modemType == cCommon.eModemTypes.Unknown)
			{
				return;
			}

			// Only update status if we are locked to the satellite and have at least one message
			if (SatelliteLocked == false || OutgoingQueue.Size == 0)
			{
				// Nothing is polled without a satellite lock or with an empty queue.
				return;
			}

			foreach (cFromMobileMessage _outgoingMessage in OutgoingQueue.Queue)
			{
				// Only Queued, Transmitting and Completed messages queued more than 30 seconds ago
				// by satellite time are polled.
				if (_outgoingMessage.Status == cCommon.eTransmitStatus.Queued ||
					_outgoingMessage.Status == cCommon.eTransmitStatus.Transmitting ||
					_outgoingMessage.Status == cCommon.eTransmitStatus.Completed)
				{
					// Only interested in checking messages older than 30 seconds
					if (_outgoingMessage.Queued < SatelliteTime.AddSeconds(-30))
					{
						// Each poll holds the queue lock and sets Locked for the length of the AT
						// exchange.
						lock (OutgoingQueue)
						{
							// Lock the queue
							OutgoingQueue.Locked = true;

							WriteDebugLog("TX: Refreshing outgoing queue item status - " +
										  _outgoingMessage.MessageID, cCommon.eDebugLevels.MODEM);
							Dictionary<string, string> _result = SendATCommand("AT%MGRS=\"" +
								_outgoingMessage.MessageID + "\"", true, false, 20);

							// If no data, then the message isn't there anymore
							if (_result.Count == 0)
							{
								// An empty reply means the modem no longer holds the message, so
								// its status becomes Unknown.
								WriteDebugLog("TX: outgoing message" + _outgoingMessage.MessageID +
											  " is no longer in the modem queue.", cCommon.eDebugLevels.MODEM);
								_outgoingMessage.Status = cCommon.eTransmitStatus.Unknown;
							}
							else
							{
								foreach (KeyValuePair<string, string> _entry in _result)
								{
									if ((_entry.Key.Contains("%MGRS") ||
										(_entry.Key.Contains(","))))
									{
										// Command passed and we have some data returned
										WriteDebugLog("TX: Received status info - " + _entry.Key + " " + _entry.Value,
													  cCommon.eDebugLevels.MODEM);

										// Handle the result
										if (_entry.Value != string.Empty && _entry.Value.Contains(","))
										{
											// A status line is used only with exactly seven comma
											// fields: id, system id, two fields not read here,
											// status, satellite length and acknowledged bytes. For
											// example "12",S1,a,b,3,120,60 gives message 12
											// SystemID S1, status 3, length 120 and acknowledged
											// bytes 60.
											string[] _splits = _entry.Value.Split(',');
											if (_splits.GetUpperBound(0) >= 0)
											{
												// Get and update the message
												if (_splits.Length == 7)
												{
													// Find the message
													string _id = _splits[0].Trim().Replace("\"", string.Empty);
													// The entry updated is the one whose MessageID
													// matches the id in the reply, found by a linear
													// search, and it need not be _outgoingMessage. An id
													// with no match updates nothing.
													int _index = 0;
													while (_index < OutgoingQueue.Size &&
														   OutgoingQueue.Queue[_index].MessageID.ToString() != _id)
													{
														_index++;
													}
													if (_index < OutgoingQueue.Size)
													{
														WriteDebugLog("TX: Found message to update " +
														              OutgoingQueue.Queue[_index].MessageID + " from {" + _id + "}",
														              cCommon.eDebugLevels.MODEM);
														// Update
														OutgoingQueue.Queue[_index].SystemID = _splits[1];
														int _parseTest;
														if
															(Int32.TryParse
															 (_splits[4],
															  out _parseTest))
														{
															OutgoingQueue.Queue[_index].Status =
																(cCommon.eTransmitStatus)_parseTest;
														}
														else
														{
															WriteDebugLog(
																"ERROR: Parsing message status " +
																_splits[4],
																cCommon.
																	eDebugLevels.
																	MODEM);
														}
														
														// Int32.TryParse writes 0 to its out argument when
														// parsing fails, so a bad length field sets
														// SatelliteLength to 0 rather than keeping the
														// previous value. The error is only logged.
														if
															(!Int32.TryParse
															 (_splits[5],
															  out
																  OutgoingQueue.
																  Queue[
																	  _index].
																  SatelliteLength))
														{
															WriteDebugLog(
																"ERROR: Parsing message length " +
																_splits[5],
																cCommon.
																	eDebugLevels.
																	MODEM);
														}
														// As with the length, a field that fails to parse
														// sets AcknowledgedBytes to 0.
														if
															(
																!Int32.TryParse(
																	_splits[6],
																	out
																	 OutgoingQueue
																		.Queue[
																			 _index]
																		.AcknowledgedBytes))
														{
															WriteDebugLog(
																"ERROR: Parsing message acknowledged bytes " +
																_splits[6],
																cCommon.
																	eDebugLevels.
																	MODEM);
														}
													}
												}
												else
												{
													WriteDebugLog("ERROR: Parsing message - missing fields " +
														_splits.Length + "/7",
																  cCommon.eDebugLevels.MODEM);
												}
											}
										}
									}
									else if (_entry.Key == "ERROR" &&
											_entry.Value.Contains("ATS80?") &&
											_entry.Value.Contains("102"))
								   {
									   // An ERROR whose text holds both ATS80? and 102 marks the
									   // message Completed.
									   WriteDebugLog(
										   "TX: message is no longer in the modem queue.",
										   cCommon.eDebugLevels.MODEM);
									   _outgoingMessage.Status =
										   cCommon.eTransmitStatus.Completed;
								   }
									else if (_entry.Key != "OK")
									{
										WriteDebugLog("TX: unknown element (" + _entry.Key + " | " + _entry.Value + ")",
													  cCommon.eDebugLevels.MODEM);
									}
								}
							}
							OutgoingQueue.Locked = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Finish a transmit message processing.
		/// </summary>
		/// <param name="pMsg">The message to process.</param>
		private static void TransmitMessage(ref cFromMobileMessage pMsg)
		{
			// Without a lock the message keeps its status.
			if (!SatelliteLocked)
			{
				WriteDebugLog("TX: Satellite not locked.", cCommon.eDebugLevels.MODEM);
				return;
			}

			// Where we are using the Iridium Modem
			if (_modemType == cCommon.eModemTypes.Iridium || _modemType == cCommon.eModemTypes.Unknown)
			{
				_modemActive = true;
				ModemPhase = "SBD";
				// Transmit the message using SBD
				pMsg.Status = cCommon.eTransmitStatus.Transmitting;
				// The ref fields come back from this call and are read below even when sending
				// failed.
				if (cModemSingleton.Instance.SendIridiumData(pMsg.EncodedMessage, 19200, ref _iridiumMOMSN, ref _iridiumMTMSN, ref _iridiumMTLength, ref _iridiumMTQueued))
				{
					pMsg.Status = cCommon.eTransmitStatus.Completed;
				}
				else
				{
					pMsg.Status = cCommon.eTransmitStatus.Failed;
				}

				// Create an incoming message if required for the result of this message.
				if (_iridiumMTLength > 0)
				{
					// Trigger a message received
					cToMobileMessage _incomingMessage =
						IncomingQueue[_iridiumMTMSN.ToString()];
					// A pending incoming entry is created only when none exists for that MTMSN, so
					// a repeated MTMSN is not added twice.
					if (_incomingMessage == null)
					{
						_incomingMessage = new cToMobileMessage
							(cCommon.eReceiveStatus.Pending, _iridiumMTMSN.ToString(), _iridiumMTLength,
							SatelliteTime);
						IncomingQueue.AddMessage(_incomingMessage);
					}
				}
				_modemActive = false;
			}
			else
			{
				_modemActive = true;

				pMsg.Status = cCommon.eTransmitStatus.Pending;
				StringBuilder _transmitString = new StringBuilder();
				// The command has the form AT%MGRT="id",priority,SIN,2,data. For example, id 12,
				// priority 1 and SIN 128 give AT%MGRT="12",1,128,2, followed by the encoded bytes.
				_transmitString.Append("AT%MGRT=\"" + pMsg.MessageID + "\",");
				_transmitString.Append(Convert.ToInt32(pMsg.Priority) + ",");
				_transmitString.Append(pMsg.SIN.ToString());
				_transmitString.Append(",2,");
				_transmitString.Append(cCommon.ByteArrayToString(pMsg.EncodedMessage));
				WriteDebugLog("TX: Transmitting message with command " + _transmitString,
							  cCommon.eDebugLevels.MODEM);
				Dictionary<string, string> _result = SendATCommand(_transmitString.ToString(), false, false, 60);
				foreach (KeyValuePair<string, string> entry in _result)
				{
					WriteDebugLog("TX: Received result " + entry.Key + " " + entry.Value, cCommon.eDebugLevels.MODEM);
					// The echoed command and empty keys carry no result and are skipped.
					if (!entry.Key.Contains("AT%MGRT") && entry.Key != string.Empty)
					{
						switch (entry.Key)
						{
							case "OK":
								// Queued, awaiting transmission - NOTE this indicates not much as the
								// message is effectively queued internally by the modem - may be way
								// after being accepted... so need to have this in mind in the shared periodic tasks.
								pMsg.Status = cCommon.eTransmitStatus.Queued;
								WriteDebugLog(
									"TX: Success in queuing message " + pMsg.MessageID,
									cCommon.eDebugLevels.MODEM);
								// An OK clears the system error flag that a 105 error sets.
								_transmitSystemError = false;
								break;
							case "ERROR":
								// Mark as failed for now
								string _detailedError = QueueATCommand("ATS80?", false, false, 10).Replace("\r", string.Empty).Replace("\n", string.Empty); // the echo and the number on one line: ATS80?105
								pMsg.Status = cCommon.eTransmitStatus.Failed;
								WriteDebugLog(
									"TX: Failed to transmit message " + pMsg.MessageID + " " + entry.Key + ": " +
									_detailedError, cCommon.eDebugLevels.MODEM);
								if (_detailedError.Contains("ATS80?105"))
								{
									_transmitSystemError = true;
								}
								else if (_detailedError.Contains("ATS80?106"))
								{
									// Queue full so clear the queue
									WriteDebugLog(
										"TX: ERROR 106 detected - clearing the message queue...", cCommon.eDebugLevels.MODEM);
									QueueATCommand("AT%MGRS", false, false, 10);
								}
								else if (_detailedError.Contains("ATS80?107"))
								{
									// Rapid transmission failure so stagger sending of message
									pMsg.TxAttempts = 1;
								}
								break;
							default:
								// Unknown state - leave it in outgoing for next time
								pMsg.Status = cCommon.eTransmitStatus.Unknown;
								WriteDebugLog(
									"TX: Undetermined response for message " + pMsg.MessageID + " " + entry.Key,
									cCommon.eDebugLevels.MODEM);
								break;
						}

						// Stop once the modem has accepted the message
						if (pMsg.Status == cCommon.eTransmitStatus.Queued)
						{
							// The loop stops only on Queued, so a later entry can still change a
							// Failed or Unknown status.
							break;
						}
					}
				}
				_modemActive = false;
			}
		}

		/// <summary>
		/// Receive a message from the modem.
		/// </summary>
		/// <param name="pMessage">Message to receive into.</param>
		private static void ReceiveMessage(ref cToMobileMessage pMessage)
		{
			_modemActive = true;
			if (_modemType == cCommon.eModemTypes.Iridium)
			{
				string _result = string.Empty;
				WriteDebugLog("RX: Starting to receive Iridium MTMSN " + pMessage.ForwardMessageName,
							  cCommon.eDebugLevels.MODEM);

				pMessage.RawData = cModemSingleton.Instance.ReceiveIridiumData(19200);
				pMessage.SatelliteLength = pMessage.RawData.Length;

				// The code reads _hex as two characters per byte and needs at least one byte. With
				// empty RawData the Substring below throws.
				string _hex = cCommon.ByteArrayToString(pMessage.RawData);

				bool _compressed = false;

				// Parse the payload data (1st byte is payload)
				int _messageType = Int32.Parse(_hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);

				// Is the payload compressed
				_compressed = (_messageType & 1) == 1;
				// The first payload byte holds the compression flag in bit 0 and the message type
				// in the upper seven bits. For example 0x0B means compressed, type 5.
				_messageType = _messageType >> 1;

				// Parse the remaining payload
				_hex = _hex.Substring(2);
				// Each remaining byte becomes one char with that code, 0 to 255, so the text is
				// rebuilt byte for byte. For example, bytes 48 69 give "Hi".
				for (int _i = 0; _i < _hex.Length; _i += 2)
				{
					_result += Convert.ToChar(Int32.Parse(_hex.Substring(_i, 2),
													  System.Globalization.NumberStyles.HexNumber));
				}


				// The type comes from the raw first byte and is set before any decompression,
				// which only changes the text.
				pMessage.MessageType = (cCommon.eFalconMessageTypeToMobile)_messageType;
				// Decompress the message (if compressed)
				if (_compressed)
				{
					_result = Decompress(_result);
				}
				pMessage.Status = cCommon.eReceiveStatus.Successful;
				// ReceivedData holds the hex without the leading type byte.
				pMessage.ReceivedData = _hex;
				pMessage.Message = _result;

				WriteDebugLog("Decoded Message " + pMessage.MessageType + " - " + _result, cCommon.eDebugLevels.UPGRADE);
			}
			else
			{
				WriteDebugLog("RX: Starting to receive " + pMessage.ForwardMessageName, cCommon.eDebugLevels.MODEM);

				// Every other modem type, Unknown included, fetches by forward message name with
				// AT%MGFG=name,2.
				string _receivingCommand = "AT%MGFG=" + pMessage.ForwardMessageName + ",2";
				Dictionary<string, string> _result = SendATCommand(_receivingCommand, false, false, 60);
				foreach (KeyValuePair<string, string> entry in _result)
				{
					WriteDebugLog("Received result " + entry.Key + " " + entry.Value, cCommon.eDebugLevels.MODEM);
					// Echo lines, empty keys and bare OK values are skipped. Every other entry is
					// passed to DecodeMessage in turn.
					if (!entry.Key.Contains("AT%MGFG") && entry.Key != string.Empty && entry.Value != "OK")
					{
						pMessage.DecodeMessage(entry.Value);
					}
				}
			}
			_modemActive = false;
		}
		#endregion
		#region Devices
		/// <summary>
		/// Flash the former diagnostic code.
		/// </summary>
		private static void FlashDiagnosticCode()
		{
			WriteDebugLog("Flashing diagnostic code...", cCommon.eDebugLevels.UPGRADE);
			// Clear the LEDs
			_led1Alert.Color = cCommon.eLEDColors.Off;
			_led2SatelliteSignal.Color = cCommon.eLEDColors.Off;
			_led3Wifi.Color = cCommon.eLEDColors.Off;
			_led4Bluetooth.Color = cCommon.eLEDColors.Off;
			_led5Power.Color = cCommon.eLEDColors.Off;
			// Signal internal problems
			if ((_diagResult & 0x1) == 0x1)
			{
				// Alert indicator - flashing red
				_led1Alert.Color = cCommon.eLEDColors.Red;
				_led1Alert.State = cCommon.eLED1State.Flash1s;
			}
			// Signal door status
			if ((_diagResult & 0x2) == 0x2)
			{
				// Alert indicator - flashing red
				_led1Alert.Color = cCommon.eLEDColors.Red;
				_led1Alert.State = cCommon.eLED1State.Flash1s;
			}
			// Signal satellite
			if ((_diagResult & 0x20) == 0x20)
			{
				// Satellite indicator - flashing red
				_led2SatelliteSignal.Color = cCommon.eLEDColors.Red;
				_led2SatelliteSignal.State = cCommon.eLED2State.FlashFull;
			}
			// Signal WiFi
			if ((_diagResult & 0x8) == 0x8)
			{
				// Wireless indicator - flashing red
				_led3Wifi.Color = cCommon.eLEDColors.Red;
				_led3Wifi.State = cCommon.eLED3State.FlashFull;
			}
			// Signal Bluetooth
			if ((_diagResult & 0x10) == 0x10)
			{
				// Wireless indicator - flashing red
				_led4Bluetooth.Color = cCommon.eLEDColors.Red;
				_led4Bluetooth.State = cCommon.eLED4State.FlashFull;
			}
			// Signal power
			if ((_diagResult & 0x4) == 0x4)
			{
				// Power indicator - flashing red
				_led5Power.Color = cCommon.eLEDColors.Red;
				_led5Power.State = cCommon.eLED5State.FlashFull;
			}
			// Sit here for 5 seconds if running on battery
			if (_powerMode != cCommon.ePowerMode.Locked)
			{
				// Only outside Locked power mode are the colours pushed to the hardware and the
				// caller held for 5000 ms. Otherwise only the LED fields change.
				cHardwareAPI.SetLEDs(_ledBrightnessLevel, _led1Alert.Color, _led2SatelliteSignal.Color,
									_led3Wifi.Color, _led4Bluetooth.Color, _led5Power.Color);
				Thread.Sleep(5000);
			}
		}
		#endregion
		#endregion

		#region File Information
		/// <summary>
		/// Archive log files that aren't for the current session.
		/// </summary>
		private static void ArchiveLogFiles()
		{
			try
			{
				// Always output to the log archive directory
				if (!Directory.Exists(Config.LogArchivePath))
				{
					Directory.CreateDirectory(Config.LogArchivePath);
				}
				FileInfo[] _files = new DirectoryInfo(Config.LogPath).GetFiles("fd*.log");
				foreach (FileInfo file in _files)
				{
					// Every fd*.log except the current session's file is moved, so _dataLogName
					// must already be set.
					if (file.Name != "fd_" + _dataLogName + ".log")
					{
						// Move the file to the archive directory

						File.Copy(file.FullName, Config.LogArchivePath + file.Name, true);
						// Copy with overwrite replaces an archived file of the same name before
						// the source is deleted. LogArchivePath must end with a separator.
						File.Delete(file.FullName);
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") +
				                  " Error in moving existing log files...\r\n" + ex.ToString());
			}
		}

		/// <summary>
		/// Get a USB log name for this run.
		/// </summary>
		private static void GetUSBLogName()
		{
			string _status = "start";
			// Calculate the highest log name value at present
			WriteDebugLog("Generating a USB log name...", cCommon.eDebugLevels.INIT);
			try
			{
				FileInfo[] _files;
				int _highest = 0;
				int _value = 0;
				if (!Directory.Exists("/mount/usb/logs"))
				{
					Directory.CreateDirectory("/mount/usb/logs");
				}
				_files = new DirectoryInfo("/mount/usb/logs").GetFiles("db*.log");
				WriteDebugLog("checking + " + _files.Length + " existing files...", cCommon.eDebugLevels.INIT);
				foreach (FileInfo file in _files)
				{
					_status = "checking logs";
					// Names are read as three leading characters then eight digits, so
					// db_00000041.log gives 41. Names of 11 characters or fewer, or whose eight
					// characters don't parse, are skipped.
					if (file.Name.Length > 11)
					{
						WriteDebugLog("Parsing file name " + file.Name + " checking " +
							file.Name.Substring(3, 8), cCommon.eDebugLevels.INIT);
						if (Int32.TryParse(file.Name.Substring(3, 8),
										   out _value))
						{
							WriteDebugLog("Found file number " + _value, cCommon.eDebugLevels.INIT);
							if (_value > _highest)
							{
								_highest = _value;
							}
						}
					}
				}

				_status = "calculating max";
				_highest++;
				// The next name is one past the highest: 41 gives 00000042, and an empty folder
				// gives 00000001. The format pads to at least eight digits, so 99999999 is
				// followed by a nine-digit name.
				_usbLogName = _highest.ToString("00000000");
				WriteDebugLog("Resolved USB log file name " + _usbLogName, cCommon.eDebugLevels.INIT);
			}
			catch (Exception ex)
			{
				// The error is rethrown with the stage reached, so the caller sees where it
				// failed.
				throw new Exception("Failure in cLogicLayer.GetUSBLogName (" + _status + "): " + ex.ToString());
			}
		}

		/// <summary>
		/// Get a data log name for this run.
		/// </summary>
		private static void GetDataLogName()
		{
			string _status = "start";
			// Calculate the highest log name value at present
			WriteDebugLog("Generating a data log name...", cCommon.eDebugLevels.INIT);
			try
			{
				FileInfo[] _files;
				int _highest = 0;
				int _value = 0;
				if (Config == null)
				{
					_status = "config empty";
				}
				if (!Directory.Exists(Config.LogPath))
				{
					Directory.CreateDirectory(Config.LogPath);
				}
				_files = new DirectoryInfo(Config.LogPath).GetFiles("fd*.log");
				WriteDebugLog("checking + " + _files.Length + " existing files...", cCommon.eDebugLevels.INIT);
				foreach (FileInfo file in _files)
				{
					_status = "checking logs";
					if (file.Name.Length > 11)
					{
						WriteDebugLog("Parsing file name " + file.Name + " checking " +
							file.Name.Substring(3, 8), cCommon.eDebugLevels.INIT);
						// This uses the same parse as the USB names: fd_00000007.log gives 7, and
						// the next name is 00000008.
						if (Int32.TryParse(file.Name.Substring(3, 8),
										   out _value))
						{
							WriteDebugLog("Found file number " + _value, cCommon.eDebugLevels.INIT);
							if (_value > _highest)
							{
								_highest = _value;
							}
						}
					}
				}

				_status = "calculating max";
				_highest++;
				_dataLogName = _highest.ToString("00000000");
				WriteDebugLog("Resolved data log file name " + _dataLogName, cCommon.eDebugLevels.INIT);
			}
			catch (Exception ex)
			{
				throw new Exception("Failure in cLogicLayer.GetDataLogName (" + _status + "): " + ex.ToString());
			}
		}
		#endregion
	}
}
