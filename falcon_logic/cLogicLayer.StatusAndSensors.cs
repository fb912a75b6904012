using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;



using rendara;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace rendara {
	public static partial class cLogicLayer {

		/// <summary>
		/// Checks for modem startup failure.
		/// </summary>
		private static void RefreshSatelliteSignal()
		{
			// do not run until diagnostics have been run
			if (!_diagRun || _diagResult != 0)
				return;

			// Throttling applies only when the last check holds a plausible year.
			// DateTime.MinValue, which CorrectTime sets for Iridium, or a stamp from an unset
			// clock lets this call query the modem at once.
			if (_lastSignalCheck != DateTime.MinValue && _lastSignalCheck.Year > 2018 && _lastSignalCheck.Year < 2100)
			{
				// check more often when we aren't locked - and to keep on top of position
				WriteDebugLog("MODEM: Checking last signal check (" + _satelliteState + ") " + SatelliteTime.ToString() + " vs " + _lastSignalCheck.ToString() + " = " + (SatelliteTime - _lastSignalCheck).TotalSeconds.ToString(), cCommon.eDebugLevels.SATELLITE);

				// for non-iridium modems ... check a lot more often -- for GPS informatiion (iridium is checked in the location loop)
				if (_modemType != cCommon.eModemTypes.Iridium)
				{
					// For non-Iridium modems, the wait is 5 seconds while unlocked and 60 while
					// locked. For example, a check 30 seconds after the last runs only if the lock
					// is down.
					if ((SatelliteTime - _lastSignalCheck).TotalSeconds < ( (!_satelliteLocked) ? 5 : 60))
					{
						WriteDebugLog("MODEM: Skywave Skipping signal check  " + SatelliteTime.ToString() + " vs " + _lastSignalCheck.ToString(), cCommon.eDebugLevels.SATELLITE);
						return;
					}
				}
						
				// For Iridium, the wait is 1 minute while unlocked and 5 minutes while locked.
				if (_modemType == cCommon.eModemTypes.Iridium)
				{
					// if they are not the same - check to update before allowing option to send
					if ((SatelliteTime - _lastSignalCheck).TotalMinutes < ((!_satelliteLocked) ? 1 : 5))
					{
						WriteDebugLog("MODEM: Iridium Skipping signal check  " + SatelliteTime.ToString() + " vs " + _lastSignalCheck.ToString(), cCommon.eDebugLevels.SATELLITE);
						return;
					}
				}
			}
			// The check is stamped before the passthru and unknown-modem exits and before any
			// modem call. Those early returns and failed queries therefore still hold off the next
			// attempt for the full interval.
			_lastSignalCheck = SatelliteTime;

			if (_passthruMode)
			{
				// passthru mode - no modem calls
				WriteDebugLog("ERROR: Call to RefreshSatelliteSignal in passthru mode...", cCommon.eDebugLevels.SATELLITE);
				return;
			}

			if (_modemType == cCommon.eModemTypes.Unknown)
			{
				WriteDebugLog("Unidentified modem - unable to determine signal strength...", cCommon.eDebugLevels.STATUS);
			}
			else if (_modemType == cCommon.eModemTypes.Iridium)
			{
				Dictionary<string, string> responses = SendATCommand("AT+CSQ", true, true, retryCountMax: 0);
				foreach (KeyValuePair<string, string> pair in responses)
				{
					if (pair.Key == "+CSQ")
					{
						// 0 means not locked to satellite
						// 1,2,3,4,5 - different lock levels

						bool locked = _satelliteLocked;

						// Only the exact value "0" means no service. Any other value counts as
						// "Active".
						if (pair.Value == "0")
							_satelliteState = "No Service";
						else
							_satelliteState = "Active";

						WriteDebugLog("MODEM: Iridium Satellite state = " + _satelliteState, cCommon.eDebugLevels.SATELLITE);

						// this will trigger the update of the satellite state
						_satelliteLocked = (_satelliteState == "Active");

						// show class state
						// pickup reacquired
						if ((!locked) && (_satelliteLocked))
						{
							WriteDebugLog("****************** Iridium SATELLITE SIGNAL ACQUIRED ******************", cCommon.eDebugLevels.SATELLITE);
						}
						// signal lost
						if (locked && !_satelliteLocked)
						{
							WriteDebugLog("****************** Iridium SATELLITE SIGNAL LOST ******************", cCommon.eDebugLevels.SATELLITE);
						}

						if (AutoDebugModem)
						{
							if (_satelliteLocked && ((_debug & (int)cCommon.eDebugLevels.SATELLITE) == 0))
							{
								WriteDebugLog("Iridium satellite acquired - switching off auto-modem debug information...", cCommon.eDebugLevels.STATUS);
								AutoDebugModem = false;
							}
						}

						// turn on debugging when we aren't connected to satellite
						if (!_satelliteLocked && ((_debug & (int)cCommon.eDebugLevels.SATELLITE) == 0))
						{
							WriteDebugLog("Iridium satellite disconnected - switching on modem debug information...", cCommon.eDebugLevels.STATUS);
							DebugLevels += (int)(cCommon.eDebugLevels.SATELLITE);
						}

						_hadSatelliteLock |= _satelliteLocked;
						// CSQ reports 0-5, and multiplying by 20 gives a 0-100 index. For example,
						// 3 becomes 60.
						_satelliteSignal = Convert.ToDouble(pair.Value) * 20; // convert 0-5 to 0-100 signal index
					}
				}
				// The stamp is taken again with the time after the command, but only when a
				// positive signal was read.
				if (_satelliteSignal > 0)
				{
					_lastSignalCheck = SatelliteTime;
				}
			}
			else
			{
				// AT%EVNT=3,1 returns: Ogi Signal Strength information.  The fields are as follows:
			    //     %EVNT:<EventLen>,3,<ReportType>[,<DI_01>,<DI_02>,<DI_03>,<DI_04>,…,<DI_27>]\r
				// Event:         3 (Specify Event Message type)
				// ReportType:    1 (Signal Strength)
				// DataIndex 1:   Satellite service provider: 0=BGAN, 1=RBGAN, 2=FleetBroadband/SwiftBroadband, 3=GSPS MSS Usage (FleetBroadband, SwiftBroadband, RBGAN)
				// DataIndex 2:   Packet Data State (related to Mobile Originated Streaming activation)
				// DataIndex 3:   Reserved
				// DataIndex 4:   Physical Channel State (Physical channel between Satellite and Terminal)
				// DataIndex 5:   Physical Channel Errors
				// DataIndex 6:   Hard Handoff Counter (BGAN Only)
				// DataIndex 8:   Tx Queue Size
				// DataIndex 9:   Tx Queue Bytes
				// DataIndex 10:  Rx Queue Size
				// DataIndex 11:  Rx Queue Bytes
				// DataIndex 12:  Priority Queue Depth [0]   *
				// DataIndex 13:  Priority Queue Depth [1]   *
				// DataIndex 14:  Priority Queue Depth [2]   *
				// DataIndex 15:  Priority Queue Depth [3]
				// DataIndex 16:  Last Return Message Channel (IP address or ASP)
				// DataIndex 17:  Last Return Message Channel Parameters (0 represents no return messages received)
				// DataIndex 18:  Uploaded ID of Spot Beam to satellite controller
				// DataIndex 19:  Reserved
				// DataIndex 20:  Service Type support with this modem
				// DataIndex 21:  C/No ratio if the current uplink (100 times the value in dBHz)
				// DataIndex 22:  Satellite Information Flags (bit positions)
				// DataIndex 23:  Satellite Control State
				// DataIndex 24:  Beam Search State. Beam Search state is set back to “Stopped” (0) only when the Satellite Control state is changed to “Stopped” (0). The BeamSearch state contains the most current state description of the beam identified by the AT%SPOT command.
				// DataIndex 26:  If the indicator value is 0, the terminal is fully registered with the active beam. During registration, this indicator is non-zero. Hot beam handover affects service availability in the Downlink.

				// E.G. %EVNT=15,3,1,1,0,0,5,0,208000,0,,,,,,,0,0,0,,,7520,0,,,0,1,10,0,11

				Dictionary<string, string> responses = SendATCommand("AT%EVNT=3,1", true, true, retryCountMax: 10);
				foreach (KeyValuePair<string, string> pair in responses)
				{
					if (ModemType == cCommon.eModemTypes.OgiImmersatV16)
					{
						WriteDebugLog("MODEM: Full OGi Response to AT%EVNT=3,1 (" + pair.Key + "=" + pair.Value + ")", cCommon.eDebugLevels.GPS);
						if (pair.Key == "%EVNT")
						{
							string[] responseFields = pair.Value.Split(',');
							WriteDebugLog("MODEM: Detailed response to AT%EVNT=3,1 (" + pair.Value + ") = " + responseFields.GetUpperBound(0), cCommon.eDebugLevels.SATELLITE);
							// expect 3,1 with 31 fields = 30 max index
							if (responseFields.GetUpperBound(0) == 30)
							{
								bool wasLocked = _satelliteLocked;

								// The state comes from index 29. The exact count of 31 fields also
								// guarantees index 30, which the beam-search log below reads.
								_satelliteState = SignalState(responseFields[29]);
								WriteDebugLog("MODEM: Inmarsat Satellite state (DataIndex 23 Satellite Control State) = " + _satelliteState, cCommon.eDebugLevels.SATELLITE);

								// this will trigger the update of the satellite state
								_satelliteLocked = (_satelliteState == "Active");
								_hadSatelliteLock |= _satelliteLocked;

								// show class state
								// pickup reacquired
								if ((!wasLocked) && (_satelliteLocked))
								{
									WriteDebugLog("****************** OGi SATELLITE SIGNAL ACQUIRED ******************", cCommon.eDebugLevels.SATELLITE);
								}
								// signal lost
								if (wasLocked && !_satelliteLocked)
								{
									WriteDebugLog("****************** OGi SATELLITE SIGNAL LOST ******************", cCommon.eDebugLevels.SATELLITE);
								}

								WriteDebugLog("MODEM: Satellite signal state: " + _satelliteState + " (DataIndex 24 Beam Search State =" + responseFields[30] + ")", cCommon.eDebugLevels.SATELLITE);
								WriteDebugLog("MODEM: Satellite signal strength: " + _satelliteState + " (DataIndex 17 C/Nx100 =" + responseFields[23] + ")", cCommon.eDebugLevels.SATELLITE);

								if (AutoDebugModem)
								{
									if (_satelliteLocked && ((_debug & (int)cCommon.eDebugLevels.SATELLITE) == 0))
									{
										WriteDebugLog("Satellite acquired - switching off auto-modem debug information...", cCommon.eDebugLevels.STATUS);
										AutoDebugModem = false;
									}
								}

								// turn on debugging when we aren't connected to satellite
								if (!_satelliteLocked && ((_debug & (int)cCommon.eDebugLevels.SATELLITE) == 0))
								{
									WriteDebugLog("Satellite disconnected - switching on modem debug information...", cCommon.eDebugLevels.STATUS);
									DebugLevels += (int)(cCommon.eDebugLevels.SATELLITE);
								}
							}
						}
					}
					else
					{
						WriteDebugLog("MODEM: Full response to AT%EVNT=3,1 (" + pair.Key + "=" + pair.Value + ")", cCommon.eDebugLevels.SATELLITE);
						if (pair.Key != "AT%EVNT=3,1" && pair.Key != "ERROR" && pair.Key != "OK")
					    {
							string[] responseFields = pair.Value.Split(',');
							WriteDebugLog("MODEM: Response to AT%EVNT=3,1 (" + pair.Value + ") = " + responseFields.GetUpperBound(0), cCommon.eDebugLevels.SATELLITE);
							// expect 3,1 with 31 fields = 30 max index
							if (responseFields.GetUpperBound(0) > 29)
							{
								bool wasLocked = _satelliteLocked;

								// The "> 29" test guarantees at least 31 fields, so both index 29
								// and index 30 exist. Longer replies are accepted here, unlike the
								// exact count on the V16 path.
								_satelliteState = SignalState(responseFields[29]);
								WriteDebugLog("MODEM: Inmarsat Satellite state = " + _satelliteState, cCommon.eDebugLevels.SATELLITE);

								// stuck in this state - some kind of weird feature where the satellite search gets stuck
								// reboot the modem
								if (_satelliteState == "Registration In Progress")
								{
									// Int32.MaxValue marks "no registration wait started". The
									// first pass that sees the state records the start time, and
									// later passes compare against it.
									if (_registrationStarted == Int32.MaxValue)
									{
										WriteDebugLog("Registration In Progress started...", cCommon.eDebugLevels.STATUS);
										_registrationStarted = MillisecondsSinceStart;
									}
									else
									{
										WriteDebugLog("Checking registration timing " + MillisecondsSinceStart.ToString() + " " + _registrationStarted.ToString() + " = " + (MillisecondsSinceStart - _registrationStarted).ToString(), cCommon.eDebugLevels.STATUS);

										// A stuck registration ends the session once it lasts
										// longer than SUICIDE_TIMEOUT. This happens only when
										// AllowSuicide is set.
										if (AllowSuicide && ((MillisecondsSinceStart - _registrationStarted) > SUICIDE_TIMEOUT))
										{
											WriteDebugLog("Aborting this session due to Registration In Progress issue", cCommon.eDebugLevels.STATUS);
											cHardwareAPI.RestartQuit();
											RestartQuit = true;
										}
									}
								}

								// this will trigger the update of the satellite state
								_satelliteLocked = (_satelliteState == "Active");
								_hadSatelliteLock |= _satelliteLocked;

								// show class state
								// pickup reacquired
								if ((!wasLocked) && (_satelliteLocked))
								{
									WriteDebugLog("****************** SATELLITE SIGNAL ACQUIRED ******************", cCommon.eDebugLevels.SATELLITE);
								}
								// signal lost
								if (wasLocked && !_satelliteLocked)
								{
									WriteDebugLog("****************** SATELLITE SIGNAL LOST ******************", cCommon.eDebugLevels.SATELLITE);
								}

								WriteDebugLog("MODEM: Satellite signal state: " + _satelliteState + " (Beam Search State=" + responseFields[30] + ")", cCommon.eDebugLevels.SATELLITE);

								if (AutoDebugModem)
								{
									if (_satelliteLocked && ((_debug & (int)cCommon.eDebugLevels.SATELLITE) == 0))
									{
										WriteDebugLog("Satellite acquired - switching off auto-modem debug information...", cCommon.eDebugLevels.STATUS);
										AutoDebugModem = false;
									}
								}

								// turn on debugging when we aren't connected to satellite
								if (!_satelliteLocked && ((_debug & (int)cCommon.eDebugLevels.SATELLITE) == 0))
								{
									WriteDebugLog("Satellite disconnected - switching on modem debug information...", cCommon.eDebugLevels.STATUS);
									DebugLevels += (int)(cCommon.eDebugLevels.SATELLITE);
								}

							}
						}
					}
				}

				// AT%EVNT=3,16 returns: Ogi Terminal Status information.  The fields are as follows:
			    // %EVNT:<EventLen>,3,<ReportType>[,<Terminal_Status_Field0>,…,<Terminal_Status_Field13>]\r
				// Event:         3 (Specify Event Message type)
				// ReportType:    12 (Terminal Status)
				// DataIndex 1:   Current Log-on EIRP (dBW)
				// DataIndex 2:   Selected Spot Beam for request to controller
				// DataIndex 3:   Current Spot Beam assignment from controller
				// DataIndex 4:   Satellite service provider: 0=BGAN, 1=RBGAN, 2=FleetBroadband/SwiftBroadband, 3=GSPS MSS Usage (FleetBroadband, SwiftBroadband, RBGAN)
				// DataIndex 5:   Percentage of subscribed service allotment used / %VOL report status (open sub service only)
				// DataIndex 6:   Percentage of pay-as-you-go service amount used / %VOL report status (limited-use sub service only)
				// DataIndex 7:   Outbound Power Control – Transmit EIRP (dBW)
				// DataIndex 8:   Environmental Sensor Outputs (packed 8-bit)
				// DataIndex 9:   Type of User Link(RBGAN):   0=none, 1-4=GMR-1, 5-8=AMR-WB.
				// DataIndex 10: Frequency band:  1=L-band (EMEA/APAC), 2=L-Americas, 3=S-band.
				// DataIndex 11: Actual satellite signal strength measure (times 100)
				// DataIndex 12: Desired satellite signal strength measure (times 100)
				// DataIndex 13: Doppler frequency offset (Hertz)
				// DataIndex 14: Hard Handoff Counter
				// DataIndex 15: Voice and Fax Traffic Channel ID
				// DataIndex 16: Allowed Uploaded Beam ID (from Satellite controller)
				// DataIndex 17: Current frequency known TRUE or FALSE (1 TRUE, 0 FALSE)
				// DataIndex 18: Max frame rate of the FDMA burst assigned to the GSPS MSS Header Channel
				// DataIndex 19: Max frame rate of the FDMA burst assigned to the MCH Channel
				// DataIndex 20: Forward only TDM channel assigned to the terminal
				// DataIndex 21: Current GPS Accuracy: 0=Unaided, 1=Unaided, 2=Aided, or 3=Augmented

				// Note: As of VSAT 1.16, these values are identical to the %SPOT report (AT%EVNT=3,16), with the exception of DataIndex 1.

				responses = SendATCommand("AT%EVNT=3,16", true, true, retryCountMax: 10);
				foreach (KeyValuePair<string, string> pair in responses)
				{
					if (ModemType == cCommon.eModemTypes.OgiImmersatV16)
					{
						if (pair.Key == "%EVNT")
						{
							string[] responseFields = pair.Value.Split(',');
							WriteDebugLog("MODEM: Detailed response to AT%EVNT=3,16 (" + pair.Value + ") = " + responseFields.GetUpperBound(0), cCommon.eDebugLevels.SATELLITE);
							// The V16 reply must have exactly 29 fields, and only the signal at
							// index 18 is read. Beam, Doppler and traffic channel are left
							// unchanged on this path.
							if (responseFields.GetUpperBound(0) == 28)
							{
								WriteDebugLog("MODEM: Satellite signal strength (DataIndex 11 C/Nx100): " + responseFields[18], cCommon.eDebugLevels.SATELLITE);
								// When TryParse fails, it writes 0 into _satelliteSignal. An
								// unparsable field therefore clears the previous signal instead of
								// keeping it.
								if (!Double.TryParse(responseFields[18], out _satelliteSignal))
									WriteDebugLog("ERROR: Parsing satellite signal (AT%EVNT=3,16): " + responseFields[18], cCommon.eDebugLevels.SATELLITE);
							}
						}
					}
					else
					{
						WriteDebugLog("MODEM: Full Response to AT%EVNT=3,16 (" + pair.Key + "=" + pair.Value + ")", cCommon.eDebugLevels.SATELLITE);
						if (pair.Key != "AT%EVNT=3,16" && pair.Key != "ERROR" && pair.Key != "OK")
						{
							string[] responseFields = pair.Value.Split(',');
							WriteDebugLog("MODEM: Response to AT%EVNT=3,16 (" + pair.Value + ") = " + responseFields.GetUpperBound(0), cCommon.eDebugLevels.SATELLITE);
							// More than 13 fields guarantees indices 4 and 13. Indices 16 and 20
							// may be missing and are read through ElementAtOrDefault.
							if (responseFields.GetUpperBound(0) > 13)
							{
								WriteDebugLog("MODEM: Satellite signal strength: " + responseFields[13], cCommon.eDebugLevels.SATELLITE);
								if (!Double.TryParse(responseFields[13], out _satelliteSignal))
									WriteDebugLog("ERROR: Parsing satellite signal (AT%EVNT=3,16): " + responseFields[13], cCommon.eDebugLevels.SATELLITE);

								// This runs after _satelliteLocked was set from AT%EVNT=3,1. A
								// state downgraded here to "Blocked" therefore leaves
								// _satelliteLocked true for this pass. The trace queries and the
								// reinit timer below go by the state string.
								if (_satelliteSignal <= 0 && _satelliteState == "Active")
								{
										// this will not be active when we have active service but no signal strength?
										_satelliteState = "Blocked";
								}

								WriteDebugLog("MODEM: Satellite current beam: " + responseFields[4], cCommon.eDebugLevels.SATELLITE);
								if (!Int32.TryParse(responseFields[4], out _currentBeam))
									WriteDebugLog("ERROR: Parsing satellite current beam: (AT%EVNT=3,16): " + responseFields[4], cCommon.eDebugLevels.SATELLITE);

								WriteDebugLog("MODEM: Satellite Doppler frequency: " + responseFields.ElementAtOrDefault(16), cCommon.eDebugLevels.SATELLITE);
								// ElementAtOrDefault returns null when the reply is shorter than
								// the index. TryParse then fails and leaves 0 with an error log.
								if (!Int32.TryParse(responseFields.ElementAtOrDefault(16), out _currentDoppler))
									WriteDebugLog("ERROR: Parsing satellite current beam: (AT%EVNT=3,16): " + responseFields.ElementAtOrDefault(16), cCommon.eDebugLevels.SATELLITE);

								WriteDebugLog("MODEM: Satellite traffic channel ID: " + responseFields.ElementAtOrDefault(20), cCommon.eDebugLevels.SATELLITE);
								if (!Int32.TryParse(responseFields.ElementAtOrDefault(20), out _currentTrafficChannelId))
									WriteDebugLog("ERROR: Parsing satellite traffic channel ID: (AT%EVNT=3,16): " + responseFields.ElementAtOrDefault(20), cCommon.eDebugLevels.SATELLITE);
							}
						}
					}
				}

				// The trace is cleared on every pass, so it holds text only from a pass that ran
				// the lost-signal queries below.
				_satelliteTrace = "";
				// The extra queries run only after a lock has been seen at least once. During the
				// first acquisition after start they are skipped.
				if (_satelliteState != "Active" && _hadSatelliteLock)
				{
					responses = SendATCommand("AT%EVNT=3,4", true, true);
					foreach (KeyValuePair<string, string> pair in responses)
					{
						if (pair.Key != "AT%EVNT=3,4" && pair.Key != "ERROR" && pair.Key != "OK")
						{
							WriteDebugLog(pair.Key + " - " + pair.Value, cCommon.eDebugLevels.SATELLITE);
							// This assigns instead of appending. Of several AT%EVNT=3,4 lines only
							// the last is kept, and the two queries below append to it.
							_satelliteTrace = pair.Key + "[" + pair.Value + "]";
						}
					}

					responses = SendATCommand("AT%EVNT=3,5", true, true);
					foreach (KeyValuePair<string, string> pair in responses)
					{
						if (pair.Key != "AT%EVNT=3,5" && pair.Key != "ERROR" && pair.Key != "OK")
						{
							WriteDebugLog(pair.Key + " - " + pair.Value, cCommon.eDebugLevels.SATELLITE);
							_satelliteTrace = _satelliteTrace + pair.Key + "[" + pair.Value + "]";
						}
					}

					responses = SendATCommand("AT%EVNT=3,6", true, true);
					foreach (KeyValuePair<string, string> pair in responses)
					{
						if (pair.Key != "AT%EVNT=3,6" && pair.Key != "ERROR" && pair.Key != "OK")
						{
							WriteDebugLog(pair.Key + " - " + pair.Value, cCommon.eDebugLevels.SATELLITE);
							_satelliteTrace = _satelliteTrace + pair.Key + "[" + pair.Value + "]";
						}
					}

					RefreshAntennaStatus();
				}

				// pickup reacquired
				if (_satelliteState == "Active")
				{
                    // The log appears only when a reinit timer was armed, so it marks recovery
                    // after an outage.
                    if (_reInitModem > 0)
                    {
                        WriteDebugLog("MODEM: signal acquired...", cCommon.eDebugLevels.SATELLITE);
                    }

					// reset the reinit clock
					_reInitModem = 0;
					_modemReset = false;
				}
				// waiting too long: trigger reboot
				else
				{
                    // force a reboot after a timeout with no satellite signal
					if (AllowSuicide && MillisecondsSinceStart > SUICIDE_TIMEOUT)
					{
						// start the reinitialization timer
						if (_reInitModem == 0)
						{
							// Arming happens on the first failing pass after uptime passes
							// SUICIDE_TIMEOUT, and the deadline is set one more timeout ahead. The
							// first reset or quit therefore comes no earlier than twice
							// SUICIDE_TIMEOUT after start. 0 means "not armed".
							_reInitModem = MillisecondsSinceStart + SUICIDE_TIMEOUT;
							WriteDebugLog("MODEM: Reinitialization timer started - will trigger at " + _reInitModem.ToString(), cCommon.eDebugLevels.SATELLITE);
						}
						// once we are past the timer - execute
						else if (MillisecondsSinceStart > _reInitModem)
						{
							// stuck in this state - some kind of weird feature where the satellite search gets stuck
							// reboot the modem
							if (_satelliteState == "Registration In Progress")
							{
								WriteDebugLog("Aborting this session due to Registration In Progress issue", cCommon.eDebugLevels.STATUS);
								cHardwareAPI.RestartQuit();
								RestartQuit = true;
							}
							// if we already tried this - give up
							else if (_modemReset)
							{
								// A reset was already tried and the signal is still not active, so
								// the session quits instead of resetting the modem again.
								WriteDebugLog("Aborting this session due to no reaction to modem reset.", cCommon.eDebugLevels.STATUS);
								cHardwareAPI.RestartQuit();
								RestartQuit = true;
							}
							else
							{
								// delay for another 2 minutes
								_reInitModem = MillisecondsSinceStart + 120000;
								WriteDebugLog("Resetting modem due to signal: " + _satelliteState, cCommon.eDebugLevels.STATUS);

								// The quit branch above relies on _modemReset being true by the
								// next expiry. This method itself only clears it, when the state
								// returns to "Active".
								ResetModem("SIGNAL");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Converts Signal State String From numbers to text
		/// </summary>
		/// <param name="pState">string number from modem</param>
		/// <returns>string for better diagnostics</returns>
		private static string SignalState(string pState)
		{
			// Only these exact strings map. Whitespace or any other number, such as "15", gives
			// "Unknown 15". A null argument gives "Unknown " with nothing after it. The lock logic
			// treats only "10" (Active) as locked.
			if (pState != null)
			{
				switch (pState)
				{
					case ("0"):
						return "Stopped";
					case ("1"):
						return "Waiting for GPS";
					case ("2"):
						return "Starting Search";
					case ("3"):
						return "Beam Search";
					case ("4"):
						return "Beam Found";
					case ("5"):
						return "Beam Acquired";
					case ("6"):
						return "Beam Switch In Progress";
					case ("7"):
						return "Registration In Progress";
					case ("8"):
						return "Received Only";
					case ("9"):
						return "Receive Global Bulletin Board";
					case ("10"):
						return "Active";
					case ("11"):
						return "Blocked";
					case ("12"):
						return "Confirm Previously Registered Beam";
					case ("13"):
						return "Confirm Requested Beam";
					case ("14"):
						return "Connect To Confirmed Beam";
				}
			}

			return "Unknown " + pState;
		}

		/// <summary>
		/// Get the current satellite time (the time that OGI has)
		/// </summary>
		/// <returns>The time the satellite has</returns>
		public static DateTime GetSatelliteTime()
		{
			// iridium returns a time constantly, and we get it via the GPS position query
			if (_modemType == cCommon.eModemTypes.Iridium)
				return _iridiumPos.Time;
			// other modems have to request it specifically
			else
			{
				// DateTime.MinValue is returned when no reply line parses.
				DateTime lResult = DateTime.MinValue;
				Dictionary<string, string> responses = SendATCommand("AT%UTC", true, true);
				foreach (KeyValuePair<string, string> pair in responses)
				{
					if (pair.Key != "AT%UTC" && pair.Key != "ERROR" && pair.Key != "OK")
					{
						// The value comes from the last reply line. A later line that fails to
						// parse resets lResult to DateTime.MinValue, even after an earlier line
						// parsed.
						if (!DateTime.TryParse(pair.Value, out lResult))
							WriteDebugLog("ERROR: Parsing satellite time " + pair.Value, cCommon.eDebugLevels.SATELLITE);
					}
				}

				// for first AT satellite check - correct everything when we get it
				if (lResult != DateTime.MinValue && lResult.Year > 2014 && lResult.Year < 2100 && (!_correctedTime))
					CorrectTime(lResult, "AT%UTC");

				return lResult;
			}
		}

		/// <summary>
		///     Correct the system time with the actual satellite time from the modem.
		/// </summary>
		/// <param name="pCorrectTime">Time to set the machine to.</param>
		/// <param name="pOrigin">Source of the correction (for debugging).</param>
		private static void CorrectTime(DateTime pCorrectTime, string pOrigin)
		{
            // don't correct to an empty time
            if (pCorrectTime.Hour == 0 && pCorrectTime.Minute == 0 && pCorrectTime.Second == 0)
                return;

            // Reaching here needs a time that is not exactly 00:00:00. A true midnight reading, or
            // DateTime.MinValue, is never applied.
            WriteDebugLog("Correcting time to " + pCorrectTime.ToString() + " from " + pOrigin, cCommon.eDebugLevels.GPS);
			var wasCorrectedBefore = _correctedTime;

            // have to use this in case its WAY off
            if (pCorrectTime != DateTime.MinValue)
            {
                _correctedTime = true;

                // 1) fix anything already queued up, if it had no time setup due to clock error
                //    to do that we compute queued = saveTime - secondsSinceStart -> correctTime - secondsSinceStart = correctQueue
                if (OutgoingQueue != null && OutgoingQueue.Size > 0)
                {
                    for (int i = 0; i < OutgoingQueue.Size; i++)
                    {
                        // Each queued message is shifted by the seconds recorded in
                        // msg.SecondsSinceStart. For example, a correct time of 12:00:00 and 90
                        // seconds gives 11:58:30. Messages with fix type 47 keep their position
                        // time.
                        cFromMobileMessage msg = OutgoingQueue.Queue[i];

						// use the fallback time if it is not set
						if (msg.Queued.Year < 2015 || msg.Queued.Year > 2100)
							msg.Queued = pCorrectTime.AddSeconds(-msg.SecondsSinceStart);

						// fix times in invalid messages unless they have fixtype 47
						if (!msg.ValidMessage && msg.Position.FixType != 47)
							msg.Position.Time = pCorrectTime.AddSeconds(-msg.SecondsSinceStart);
                    }
                }

				// This logs the old SatelliteTime, so it must stay before the assignment below.
				WriteDebugLog("Corrected the system time to " + pCorrectTime.ToString() + " from " + SatelliteTime.ToString() + " (" + pOrigin + ")", cCommon.eDebugLevels.SATELLITE);
				// Moving SatelliteTime shifts the clock that RefreshSatelliteSignal throttles
				// against. For Iridium, the check stamp is cleared next so the jump forces an
				// immediate check.
				SatelliteTime = pCorrectTime;

				// the last signal check needs to be invalidated now, so we can
				// force it to update right now since the clock was corrected
				if (_modemType == cCommon.eModemTypes.Iridium)
					_lastSignalCheck = DateTime.MinValue;

                // if we didn't know the time from the GPS chip
                // we used a log file with a unique time suffix and Renamed the file now
                // that we know what the time truly is
                if (!wasCorrectedBefore)
                    RenameUSBLogfiles();

                //set up the postion sending to quite mode after 120 seconds
                _quietModeTrigger = SatelliteTime.AddSeconds(cCommon.QUIET_MODE_COUNTDOWN);
				WriteDebugLog("Set quiet mode trigger to " + _quietModeTrigger.ToString("yyyy MMM dd HH:mm:ss"), cCommon.eDebugLevels.SATELLITE);
			}

		}

		/// <summary>
		///     Get the current temperature from the unit
		/// </summary>
		private static void RefreshTemperature()
		{
			// temperature not supported
			if (_modemType == cCommon.eModemTypes.Iridium || _modemType == cCommon.eModemTypes.Unknown)
			{
				// Double.MinValue marks "no temperature" for modems without ATS85.
				_temperature = Double.MinValue;
				return;
			}

			// use the ATS85 internal temperature
			Dictionary<string, string> responses = SendATCommand("ATS85?", true, true);
			// With replies but no numeric value, _temperature keeps its previous value.
			if (responses.Count > 0)
			{
				foreach (KeyValuePair<string, string> pair in responses)
				{
					// check that the returned value is a number
					double lResult = double.MinValue;
					if (double.TryParse(pair.Value, out lResult))
					{
						WriteDebugLog("TEMP: received value " + pair.Value, cCommon.eDebugLevels.GPS);
						// ATS85 reports tenths of a degree, so 235 becomes 23.5. The first numeric
						// line wins, whatever its key.
						_temperature = lResult / 10;
						break;
					}
				}
			}
			else
			{
				WriteDebugLog("TEMP: no response to ATS85?", cCommon.eDebugLevels.GPS);
			}
		}

		/// <summary>
		///     Update the LED's for this unit
		/// </summary>
		private static void RefreshBrightness()
		{
			// #AMBIENT0-4,AVG: 281,227,223,253,178,112
			// from 1 to 5000 based on light levels
			// we average the condensed measures and adjust the brightness based on the result...
			try
			{
				double[] tAmbient = new double[0];
				lock (_ambient)
				{
					// Only the condensing is done under the lock, and the averaging below works on
					// the returned copy.
					tAmbient = CondenseVoltages(_ambient);
				}

				// This needs at least five condensed seconds, so _ambient must hold 25 or more
				// readings. Otherwise the index throws and the brightness stays unchanged. For
				// example, 281,227,223,253,178 averages 232.4, which becomes 232. That sets BRIGHT
				// in daytime. Levels 1-100 give NORMAL, and night or 0 gives DIM.
				_ambientLightLevel = Convert.ToInt32((tAmbient[0] + tAmbient[1] + tAmbient[2] + tAmbient[3] + tAmbient[4]) / 5);

				// daytime in bright daylight - brightness is 100%
				// daytime - brightness is 50%
				// night - minimal brightness
				_ledBrightnessLevel = _isDaytime && _ambientLightLevel > 0 ? (_ambientLightLevel <= 100 ? cCommon.LED_LEVEL_NORMAL : cCommon.LED_LEVEL_BRIGHT) : cCommon.LED_LEVEL_DIM;

				WriteDebugLog("AMBIENT: " + _ambientLightLevel.ToString() + " (DAYTIME " + _isDaytime.ToString() + ":) BRIGHTNESS SET: " + _ledBrightnessLevel.ToString(), cCommon.eDebugLevels.BRIGHTNESS);
			}
			catch (Exception e)
			{
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in RefreshBrightness - " + e.ToString());
			}
		}

		// a bitmap of results is returned - 0 none - 1 modem failure - 2 modem exception - 4 internal battery failure - 8 sdcard failure
		// 16 bluetooth failure - 32 antenna failure
		private static int RunDiagnostics()
		{
			// Every later check runs only while the result is still 0. At most one failure bit is
			// ever set, so adding it gives the same value as OR.
			int diagResult = 0;
			WriteDebugLog("Checking Falcon diagnostics....", cCommon.eDebugLevels.GPS);

            //set LED1 to RED initially -- indicating error
            _led1Alert.Color = cCommon.eLEDColors.Red;

            // The LEDs turn red one by one as each stage starts. The writes are skipped in Sleep
            // mode, and the pauses after a stage happen only when that stage ran.
            if (_powerMode != cCommon.ePowerMode.Sleep)
				cHardwareAPI.SetLEDs(_ledBrightnessLevel, _led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color, _led4Bluetooth.Color, _led5Power.Color);

			// check that the modem responds
			Dictionary<string, string> responses = SendATCommand("AT", true, true);
			if (responses.Count >= 1)
			{
				foreach (KeyValuePair<string, string> pair in responses)
				{
					if (pair.Key != "OK" && pair.Key != "AT")
					{
						WriteDebugLog("MODEM FAILURE: " + pair.Key + " " + pair.Value, cCommon.eDebugLevels.GPS);
						// Any reply line other than the echo or OK fails the modem. Text
						// containing "Exception" gives 2, and anything else gives 1.
						diagResult = (pair.Value.Contains("Exception") ? 2 : 1);
						break;
					}
				}
			}
			else
			{
				WriteDebugLog("MODEM FAILURE: no response.", cCommon.eDebugLevels.STATUS);
				// No reply at all is reported through eDiagnosticError.Modem.
				diagResult = (int)cCommon.eDiagnosticError.Modem;
			}

			Thread.Sleep(1000);

            //set LED2 back to RED before Sat-calls
            _led2SatelliteSignal.Color = cCommon.eLEDColors.Red;


			if (_powerMode != cCommon.ePowerMode.Sleep)
				cHardwareAPI.SetLEDs(_ledBrightnessLevel, _led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color, _led4Bluetooth.Color, _led5Power.Color);

			// only bother with other diagnostics if we could talk to the modem
			if (diagResult == 0)
			{
				// check for internal battery failure
				var results = DiagnosticBattery();
				if (results != String.Empty)
				{
					WriteDebugLog("Battery diagnostic failure: " + results, cCommon.eDebugLevels.STATUS);
					diagResult = diagResult + (int)cCommon.eDiagnosticError.Battery;
				}
				Thread.Sleep(1000);
			}

            //set LED3 back to RED before WIFI-tests
            _led3Wifi.Color = cCommon.eLEDColors.Red;

			if (_powerMode != cCommon.ePowerMode.Sleep)
				cHardwareAPI.SetLEDs(_ledBrightnessLevel, _led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color, _led4Bluetooth.Color, _led5Power.Color);

			if (diagResult == 0)
			{
				var results = DiagnosticInternalStorage();
				if (results != String.Empty)
				{
					WriteDebugLog("Internal storage diagnostic failure: " + results, cCommon.eDebugLevels.STATUS);
					diagResult = diagResult + (int)cCommon.eDiagnosticError.InternalStorage;
				}
				Thread.Sleep(1000);
			}

            //set LED4 back to RED before Bluetooth-tests
            _led4Bluetooth.Color = cCommon.eLEDColors.Red;

			if (_powerMode != cCommon.ePowerMode.Sleep)
				cHardwareAPI.SetLEDs(_ledBrightnessLevel, _led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color, _led4Bluetooth.Color, _led5Power.Color);

			if (diagResult == 0)
			{
				var results = cHardwareAPI.DiagnosticBluetooth();
				if (results != String.Empty)
				{
					WriteDebugLog("Bluetooth diagnostic failure: " + results, cCommon.eDebugLevels.STATUS);
					diagResult = diagResult + (int)cCommon.eDiagnosticError.Bluetooth;
				}
				Thread.Sleep(1000);
			}

			//set LED5 back to RED before Power-tests
			_led5Power.Color = cCommon.eLEDColors.Red;

			if (_powerMode != cCommon.ePowerMode.Sleep)
				cHardwareAPI.SetLEDs(_ledBrightnessLevel, _led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color, _led4Bluetooth.Color, _led5Power.Color);

			if (diagResult == 0)
			{
				var results = DiagnosticAntenna();
				if (results != String.Empty)
				{
					WriteDebugLog("Antenna diagnostic failure: " + results, cCommon.eDebugLevels.STATUS);
					diagResult = diagResult + (int)cCommon.eDiagnosticError.Antenna;
				}
				Thread.Sleep(1000);
			}

			WriteDebugLog("Falcon diagnostics check complete: " + diagResult.ToString() + " " + LED3Wifi.State.ToString(), cCommon.eDebugLevels.GPS);

			// The flag is set whatever the result. RefreshSatelliteSignal also requires
			// _diagResult to be 0, and this method does not set _diagResult.
			_diagRun = true;
			// This final write has no Sleep-mode check, unlike the writes above.
			cHardwareAPI.SetLEDs(_ledBrightnessLevel, LED1Alert.Color, LED2SatelliteSignal.Color, LED3Wifi.Color, LED4Bluetooth.Color, LED5Power.Color);
			return diagResult;
		}

		private static cCommon.sAntennaStatus RefreshAntennaStatus()
		{
			// Both branches start from Ok, not jammed and not cut, and that result stands when no
			// reply line is an integer.
			cCommon.sAntennaStatus antennaStatus = new cCommon.sAntennaStatus();
			// iridium or no modem does not support this check
			if (_modemType == cCommon.eModemTypes.Iridium || _modemType == cCommon.eModemTypes.Unknown)
			{
				antennaStatus.JammingStatus = cCommon.eAntennaStatus.Ok;
				antennaStatus.Jammed = false;
				antennaStatus.Cut = false;
			}
			else
			{
				antennaStatus.JammingStatus = cCommon.eAntennaStatus.Ok;
				antennaStatus.Jammed = false;
				antennaStatus.Cut = false;

				Dictionary<string, string> responses = SendATCommand("ATS56?", true, true);
				foreach (KeyValuePair<string, string> pair in responses)
				{
					// check that the returned value is an integer
					int antennaInfo = 0;
					if (Int32.TryParse(pair.Value, out antennaInfo))
					{
						WriteDebugLog("Checking antenna status: " + pair.Key + " : " + pair.Value, cCommon.eDebugLevels.STATUS);
						//    1-3=DLP (jamming status):
						//    0=Normal
						//    1=Close to 1dB
						//    2=1-3dB
						//    3=>3dB
						//    4=CW (continuous wave) detection bit [1=Detected, 0=Not Detected]
						//    128=Open-Circuit detection (for preamp powered antenna installations)

						// note cut is the wrong terminology - a broken antenna means NO SIGNAL
						antennaStatus.JammingStatus = (cCommon.eAntennaStatus)(antennaInfo & 3);
						// Bits 0-1 give the jamming level, bit 2 (4) marks a continuous wave and
						// bit 7 (128) an open circuit. For example, 134 gives level 2, jammed and
						// cut. Only the first integer line is decoded.
						antennaStatus.Jammed = ((antennaInfo & 4) == 4);
						antennaStatus.Cut = ((antennaInfo & 128) == 128);
						break;
					}
				}
			}

			// When the antenna is cut, only "CUT" is logged, without the jamming level.
			WriteDebugLog("Antenna status: " + (antennaStatus.Cut ? "CUT" : (antennaStatus.Jammed ? "JAMMED (" : "OK (") + antennaStatus.JammingStatus.ToString() + ")" ), cCommon.eDebugLevels.GPS);
			return antennaStatus;
		}

		public static string DiagnosticBattery()
		{
			try
			{
				// An internal voltage below 3.0 fails the check.
				if (_currentVoltage.Internal < 3.0)
					return "INTERNAL BATTERY FAILURE";
				else
					return String.Empty;
			}
			catch (Exception e)
			{
				return "Failed: " + e.Message;
			}
		}

		public static string DiagnosticInternalStorage()
		{
			// Without /mount/sdcard, the check fails only when /home/falcon exists. Other boards
			// pass.
			try
			{
				// don't check in raspberri pi - only the falcon board has this sdcard
				if (!Directory.Exists("/mount/sdcard"))
					return Directory.Exists("/home/falcon") ? "NO SD CARD PATH" : String.Empty;

				var d = new DriveInfo("/mount/sdcard");
				if (!d.IsReady)
					return "SD CARD NOT READY";

				// A file is written and then removed to prove the card is writable.
				File.CreateText("/mount/sdcard/test.tmp").Dispose();
				if (File.Exists("/mount/sdcard/test.tmp"))
					File.Delete("/mount/sdcard/test.tmp");

				return String.Empty;
			}
			catch (Exception e)
			{
				// This is an exact type test, so subclasses such as ArgumentNullException fall
				// through to the generic failure text.
				if (e.GetType() == typeof(ArgumentException))
					return "SD CARD NOT MOUNTED " + e.ToString();

				return "Failed: " + e.ToString();
			}
		}

		private static string DiagnosticAntenna()
		{
			// This also stores the status in _antennaStatus. The checks are in priority order:
			// cut, then jammed, then blocked.
			_antennaStatus = RefreshAntennaStatus();
			if (_antennaStatus.Cut)
				return "CUT ANTENNA";
			if (_antennaStatus.Jammed)
				return "ANTENNA JAMMED";
			if (_antennaStatus.JammingStatus == cCommon.eAntennaStatus.Blocked)
				return "ANTENNA BLOCKED";

			return string.Empty;
		}

        public static void Handle200msTick()
        {
            // The readings are taken first, so index 0 in the logs below is this tick's value.
            GetVoltages();

            var volts = string.Empty;

            // The logs print the first 25 entries, so both buffers must hold at least 25. Slots
            // not yet filled print as "x".
            for (var i = 0; i < 25; i++)
            {
                if (_voltages[i] == double.MinValue)
                    volts += "x,";
                else
                    volts += _voltages[i].ToString() + ",";
            }
            WriteDebugLog("VOLTS: " + volts, cCommon.eDebugLevels.Voltage);

            volts = string.Empty;

            for (var i = 0; i < 25; i++)
            {
                if (_ambient[i] == double.MinValue)
                    volts += "x,";
                else
                    volts += _ambient[i].ToString() + ",";
            }
            WriteDebugLog("AMBIENT: " + volts, cCommon.eDebugLevels.BRIGHTNESS);

            // check for G shock - in all modes except USB
            if (!_passthruMode && !_upgrading && _powerMode == cCommon.ePowerMode.Active)
                CheckG();

            // check for buttons
            if (_powerMode == cCommon.ePowerMode.Active)
                CheckButtons();
            
        }

        public static void Handle500msTick()
        {
            WriteDebugLog("500ms tick", cCommon.eDebugLevels.MODEMTRACE);
            if (_powerMode != cCommon.ePowerMode.Sleep)
                cHardwareAPI.SetLEDs(_ledBrightnessLevel, LED1Alert.Color, LED2SatelliteSignal.Color, LED3Wifi.Color, LED4Bluetooth.Color, LED5Power.Color);
        }

        /// <summary>
        ///     Take a reading of the external and internal voltages and the ambient light - the last 5 seconds of them are kept, most recent first
        /// </summary>
        public static void GetVoltages()
        {
            try
            {
                // When the hardware call throws, neither buffer moves. A missed reading shortens
                // the time the buffers cover instead of leaving a gap.
                _currentVoltage = cHardwareAPI.GetVoltages();

                lock (_voltages)
                {
                    // Array.Copy handles the overlapping shift. Every entry moves one place older,
                    // the oldest drops off, and the new reading goes to index 0.
                    Array.Copy(_voltages, 0, _voltages, 1, _voltages.Length - 1);
                    _voltages[0] = _currentVoltage.External;
                }

                lock (_ambient)
                {
                    Array.Copy(_ambient, 0, _ambient, 1, _ambient.Length - 1);
                    _ambient[0] = _currentVoltage.Ambient;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: Exception in GetVoltages - " + e.ToString());
            }
        }

        /// <summary>
        ///     Condense the readings (taken every 200 milliseconds, most recent first) into one average per second - readings not yet taken (double.MinValue) are left out
        /// </summary>
        private static double[] CondenseVoltages(double[] pReadings)
        {
            // Five readings of 200 milliseconds make one second.
            int perSecond = Convert.ToInt32(1.0 / 0.2);
            // Readings left over after whole seconds are dropped, so 25 readings give 5 seconds
            // with index 0 the newest.
            double[] condensed = new double[pReadings.Length / perSecond];

            for (int i = 0; i < condensed.Length; i++)
            {
                double total = 0;
                int count = 0;
                for (int j = i * perSecond; j < (i + 1) * perSecond; j++)
                {
                    if (pReadings[j] != double.MinValue)
                    {
                        total += pReadings[j];
                        count++;
                    }
                }
                // Unfilled slots are left out of the average, and a second with no readings at all
                // gives 0. For example, 12.1, 12.3, unfilled, 12.2 and 12.2 give 48.8 / 4 = 12.2.
                condensed[i] = (count > 0) ? total / count : 0;
            }

            return condensed;
        }

        /// <summary>
        ///     Check the voltages of the last 5 seconds: engine on/off from a rise or fall of the voltage, and low voltage
        /// </summary>
        private static void CheckVoltage()
        {
            double[] volts;
            // Stability is decided under the same lock as the condensing, so both see the same
            // buffer.
            lock (_voltages)
            {
                // wait for 5 seconds of readings before deciding anything
                _voltageStable = !_voltages.Contains(double.MinValue);
                volts = CondenseVoltages(_voltages);
            }

            if (!_voltageStable)
            {
                WriteDebugLog("VOLTAGE: waiting for 5 seconds of readings...", cCommon.eDebugLevels.POWER);
                return;
            }

            double average = volts.Average();

            // the first stable voltage is the one the unit was started on
            if (_startVoltage == 0)
            {
                // 0 means "not yet latched". The first stable average becomes the start voltage
                // that the low-voltage rule compares against.
                _startVoltage = average;
                WriteDebugLog("VOLTAGE: start voltage " + _startVoltage.ToString("0.0") + " Vdc", cCommon.eDebugLevels.POWER);
            }

            // an engine's alternator raises the voltage by more than a volt, and it falls back when the engine stops
            double change = volts[0] - volts[volts.Length - 1];
            // The change is measured from the oldest second to the newest. For example, 12.4
            // rising to 13.8 is +1.4, which is Rising. Changes within one volt count as Static.
            _voltageDelta = (change > 1.0) ? cCommon.eVoltageDelta.Rising : ((change < -1.0) ? cCommon.eVoltageDelta.Falling : cCommon.eVoltageDelta.Static);

            WriteDebugLog("VOLTAGE: " + string.Join(",", volts.Select(v => v.ToString("0.0"))) + " AVG: " + average.ToString("0.0") + " " + _voltageDelta.ToString() + " (start " + _startVoltage.ToString("0.0") + ", low " + Config.LowVoltage.ToString() + ")", cCommon.eDebugLevels.POWER);

            // the engine starts when the voltage rises while it is off, and stops when it falls while it runs
            if (_voltageDelta == (_engineRunning ? cCommon.eVoltageDelta.Falling : cCommon.eVoltageDelta.Rising))
            {
                // A rise toggles only while the engine is off, and a fall only while it runs. A
                // rise seen on several calls in a row therefore starts the engine once.
                _engineRunning = !_engineRunning;
                (_engineRunning ? _engineStarted : _engineStopped).CopyFrom(_currentPos);
                cCommon.eFalconMessageTypeFromMobile engine = _engineRunning ? cCommon.eFalconMessageTypeFromMobile.EngineOn : cCommon.eFalconMessageTypeFromMobile.EngineOff;
                WriteDebugLog("ENGINE " + (_engineRunning ? "ON" : "OFF") + " TRIGGERED (" + average.ToString("0.0") + " Vdc)", cCommon.eDebugLevels.POWER);

                // '.' turns the notification off. 'N' also queues a message, and any other value
                // writes only the data log.
                if (Config.EngineNotification != '.')
                {
                    if (Config.EngineNotification == 'N')
                        QueueMessage(engine, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, string.Empty, average.ToString("0.0"), cCommon.ePriority.Normal);
                    WriteDataLog(MessageTypeToString(engine), average.ToString("0.0"), IncomingQueueSize, ReceivedQueueSize, OutgoingQueueSize, CompletedQueueSize, WifiQueueStatus);
                }
            }

            // low voltage: the voltage fell below the configured limit from a start above it, while there is still external power (over 9 volts)
            if (!_warnedVoltage && _startVoltage > Config.LowVoltage && average < Config.LowVoltage && average > cCommon.SHUTDOWN_EXTERNAL_VOLTAGE)
            {
                // A unit started at or below the limit never warns. The warning fires once until
                // the average is back at or above the limit.
                _warnedVoltage = true;
                WriteDebugLog("LOW VOLTAGE TRIGGERED (" + average.ToString("0.0") + " Vdc < " + Config.LowVoltage.ToString() + ")", cCommon.eDebugLevels.POWER);

                if (Config.LowVoltageNotification != '.')
                {
                    if (Config.LowVoltageNotification == 'N')
                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.LowVoltage, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, string.Empty, average.ToString("0.0"), cCommon.ePriority.High);
                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.LowVoltage), average.ToString("0.0"), IncomingQueueSize, ReceivedQueueSize, OutgoingQueueSize, CompletedQueueSize, WifiQueueStatus);
                }
            }
            else if (_warnedVoltage && average >= Config.LowVoltage)
            {
                // the voltage has recovered - warn again the next time it falls
                _warnedVoltage = false;
                WriteDebugLog("VOLTAGE: recovered to " + average.ToString("0.0") + " Vdc", cCommon.eDebugLevels.POWER);
            }
        }

        /// <summary>
        ///     Check the accelerometer for excess G - reported once each time the configured positive or negative limit is passed
        /// </summary>
        private static void CheckG()
        {
            // Only Z is tested. X and Y appear only in the logged text.
            _previousG = _currentG;
            _currentG = cHardwareAPI.GetAccelerometer();

            cCommon.eFalconMessageTypeFromMobile excess;
            // The warning fires only on crossing a limit, so staying past it does not repeat. The
            // negative limit is held as a magnitude. For example, 2.5 triggers when Z drops below
            // -2.5.
            if (_currentG.Z > Config.ExcessGPositive && _previousG.Z <= Config.ExcessGPositive)
                excess = cCommon.eFalconMessageTypeFromMobile.ExcessGPositive;
            else if (_currentG.Z < -Config.ExcessGNegative && _previousG.Z >= -Config.ExcessGNegative)
                excess = cCommon.eFalconMessageTypeFromMobile.ExcessGNegative;
            else
                return;

            string g = _currentG.X.ToString("0.0") + ";" + _currentG.Y.ToString("0.0") + ";" + _currentG.Z.ToString("0.0");
            WriteDebugLog("EXCESS G TRIGGERED (" + g + ")", cCommon.eDebugLevels.notification);

            if (Config.ExcessGNotification != '.')
            {
                if (Config.ExcessGNotification == 'N')
                    QueueMessage(excess, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, string.Empty, _currentG.Z.ToString("0.0"), cCommon.ePriority.High);
                WriteDataLog(MessageTypeToString(excess), g, IncomingQueueSize, ReceivedQueueSize, OutgoingQueueSize, CompletedQueueSize, WifiQueueStatus);
            }
        }

        /// <summary>
        ///     Check the buttons (every 200 milliseconds): holding the alert button for 3 seconds switches alert mode on or off; any press wakes the LEDs from quiet mode
        /// </summary>
        private static void CheckButtons()
        {
            int buttons = cHardwareAPI.ButtonStates;

            // Only a held alert button acts. The other buttons are followed only for quiet-mode
            // wake and press counts.
            if (CheckButton("ALERT", (buttons & (int)cCommon.eButtonStates.AlertPressed) != 0, ref _lastAlertPressed, ref _pressCountAlert, ref _buttonStateAlert) == cCommon.eButtonState.Held)
                ChangeAlertStatus(string.Empty);
            CheckButton("SATELLITE", (buttons & (int)cCommon.eButtonStates.SatelliteSignalPressed) != 0, ref _lastSatelliteSignalPressed, ref _pressCountSatelliteSignal, ref _buttonStateSatelliteSignal);
            CheckButton("WIFI", (buttons & (int)cCommon.eButtonStates.WifiPressed) != 0, ref _lastWifiPressed, ref _pressCountWifi, ref _buttonStateWifi);
            CheckButton("BLUETOOTH", (buttons & (int)cCommon.eButtonStates.BluetoothPressed) != 0, ref _lastBluetoothPressed, ref _pressCountBluetooth, ref _buttonStateBluetooth);
            CheckButton("POWER", (buttons & (int)cCommon.eButtonStates.PowerPressed) != 0, ref _lastPowerPressed, ref _pressCountPower, ref _buttonStatePower);
        }

        /// <summary>
        ///     Follows one button: returns Pressed when it is released before 3 seconds, Held once when it has been down for 3 seconds, else Normal
        /// </summary>
        private static cCommon.eButtonState CheckButton(string pName, bool pDown, ref DateTime pLastPressed, ref int pPressCount, ref cCommon.eButtonState pState)
        {
            cCommon.eButtonState result = cCommon.eButtonState.Normal;

            // A press starting within 2 seconds of the previous press start adds to the count, and
            // otherwise the count restarts at 1. Durations use SatelliteTime, so a clock
            // correction during a press changes the measured hold.
            if (pDown && pState == cCommon.eButtonState.Normal)
            {
                // a new press - wake the LEDs from quiet mode
                pPressCount = ((SatelliteTime - pLastPressed).TotalSeconds < 2) ? pPressCount + 1 : 1;
                pLastPressed = SatelliteTime;
                pState = cCommon.eButtonState.Pressed;
                _quietModeNextBlip = DateTime.MaxValue;
                _quietMode = false;
                _quietModeTrigger = SatelliteTime.AddSeconds(cCommon.QUIET_MODE_COUNTDOWN);
            }
            else if (pDown && pState == cCommon.eButtonState.Pressed && (SatelliteTime - pLastPressed).TotalSeconds >= 3)
            {
                // Moving to Held stops this branch from matching again, so Held is returned once
                // per press.
                pState = cCommon.eButtonState.Held;
                result = cCommon.eButtonState.Held;
                WriteDebugLog("BUTTON: " + pName + " held", cCommon.eDebugLevels.normal);
            }
            else if (!pDown && pState != cCommon.eButtonState.Normal)
            {
                // A release after Held returns Normal, so a long press never also reports Pressed.
                if (pState == cCommon.eButtonState.Pressed)
                {
                    result = cCommon.eButtonState.Pressed;
                    WriteDebugLog("BUTTON: " + pName + " pressed (" + pPressCount.ToString() + ")", cCommon.eDebugLevels.normal);
                }
                pState = cCommon.eButtonState.Normal;
            }

            return result;
        }
    }
}
