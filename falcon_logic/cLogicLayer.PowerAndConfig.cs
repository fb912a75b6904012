namespace rendara
{
	public static partial class cLogicLayer
	{
		/// <summary>
		/// Conducts all necessary operations in powering up. Cannot be interrupted.
		/// </summary>
		private static bool PowerUpRoutine()
		{
			try
			{
				// A power up that arrives while a power down is under way cancels it. Later power
				// ups skip the first power up block and only reset the mode and timeout, check the
				// voltage, set the LEDs and send the power notification.
				if(_shutdownInProgress)
				{
					System.Console.WriteLine("Aborting shutdown process...");
					_shutdownInProgress = false;
					ShutdownComplete = false;
				}//if(_shutdownInProgress)

				// set modes to default
				_powerMode = cCommon.ePowerMode.Normal;

				// clear timeout to re-enable console
				_timeout = System.DateTime.MinValue;

				if(_firstPowerUp)
				{
					// record power up as a new line
					WriteDebugLog("\r\nBOR ------------------------------------------------------------------", cCommon.eDebugLevels.Detailed);

					// correct time flag
					_correctedTime = false;

					// Set the initial start time of this powerup cycle
					_startTime = System.DateTime.UtcNow;

					// Required for the lastseen property
					_satelliteTime = System.DateTime.UtcNow;

					// reset the battery check
					_startVoltage = 0;
					_warnedVoltage = false;
					_voltageStable = false;

					// reset engine run flag
					_engineRunning = false;
					_voltageDelta = cCommon.eVoltageDelta.Same;

					// engine times
					_engineStarted = new cGPSDatum();
					_engineStopped = new cGPSDatum();

					// set number of voltages to monitor for power source switching
					_voltageReadings = System.Convert.ToInt32(25.0);

					// create array of voltages
					_voltages = new double[_voltageReadings];

					// reset diagnostic result
					_diagResult = 0;

					// reset tracking mode and interval
					_activeTrackingInterval = 0;

					// flag we're not in a pre or post flight block
					_inBlock = false;
					_hasFlown = false;

					// flag we're not in flight
					_inFlight = false;
					_inHover = false;
					_flightPhase = cCommon.eFlightPhase.Unknown;

					// object to store start of a block
					if(_blockStart == null)
						_blockStart = new cGPSDatum();

					// object to store end of a block
					if(_blockEnd == null)
						_blockEnd = new cGPSDatum();

					// object to store start of a hover
					if(_hoverStart == null)
						_hoverStart = new cGPSDatum();

					// reset config before loading it
					_config = new cCommon.sConfig(false);
					_config = cCommon.LoadConfigDefaults(false);

					// set last pressed times to initial values
					_lastAlertPressed = System.DateTime.MinValue;
					_lastSatelliteSignalPressed = System.DateTime.MinValue;
					_lastWifiPressed = System.DateTime.MinValue;
					_lastBluetoothPressed = System.DateTime.MinValue;
					_lastPowerPressed = System.DateTime.MinValue;

					// reset positions
					_startPos = new cGPSDatum();
					_startPositionSent = false;

					_currentPos = new cGPSDatum();
					_previousPos = new cGPSDatum();

					// used in cruise mode to see have we moved enough
					_previousPosForCruise = new cGPSDatum();

					// store previous voltages in order to apply consistent power decisions
					_previousVoltageTimestamp = 0;
					_previousVoltage.External = 0;

					// reset accelerometer values
					cHardwareAPI.sAccelerometer zeroAccel = new cHardwareAPI.sAccelerometer();
					_currentG = zeroAccel;
					_previousG = zeroAccel;

					// reset temperature
					_temperature = double.MinValue;

					// reset flags
					_alertMode = false;
					_acknowledged = false;

					// get config from the modem
					try
					{
						LoadConfig();
					}
					catch(System.Exception ex)
					{
						System.Console.WriteLine(System.DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " CONFIG: Error loading initial config\r\n" + ex.ToString());
					}

					// enable the proximity lock if a distance is configured
					_proximityLock = Config.ProximityOverrideDistance > 0;
					
					// fill all voltages with nulls
					for(int i = 0; i <= _voltages.GetUpperBound(0); i++)
						_voltages[i] = double.MinValue;

					// fill all ambient sensor values with nulls
					for(int i = 0; i <= _ambient.GetUpperBound(0); i++)
						_ambient[i] = double.MinValue;

					// check we have the correct directories

					WriteDebugLog("Checking directories." + LED3Wifi.State, cCommon.eDebugLevels.Detailed);

					// This holds the name of the directory being handled, so the error message
					// says which one failed.
					string dirName = string.Empty;
					try
					{
						// device data
						dirName = "LogPath: " + Config.LogPath;
						if(System.IO.Directory.Exists(Config.LogPath) == false)
						{
							System.IO.Directory.CreateDirectory(Config.LogPath);
						}

						// archived device data
						dirName = "LogArchivePath: " + Config.LogArchivePath;
						if(System.IO.Directory.Exists(Config.LogArchivePath) == false)
						{
							System.IO.Directory.CreateDirectory(Config.LogArchivePath);
						}

					}
					catch(System.Exception ex)
					{
						System.Console.WriteLine(_satelliteTime.ToString() + ": ERROR: Trying to create directories (" + dirName + ")- " + ex.ToString());
					}

					// grab an initial power reading
					GetVoltages();

					// setup the hardware 
					cHardwareAPI.InitButtons(Config.HardwareVersion);

					// check if we're in passthru mode or not
					if(_passthruMode == true)
					{
						WriteDebugLog("Starting in Passthru mode...", cCommon.eDebugLevels.Detailed);

						// update all the LEDs
						cHardwareAPI.SetLEDs(_ledBrightnessLevel,
												_led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color,
												_led4Bluetooth.Color, _led5Power.Color);

						// start voltage check
						CheckVoltage();
					}
					else
					{
						WriteDebugLog("Starting power up routine." + LED3Wifi.State, cCommon.eDebugLevels.Detailed);
						WriteDebugLog("Starting External Voltage: " + _currentVoltage.External.ToString() + " Vdc [" + _currentVoltage.ExternalRaw.ToString() + "]", cCommon.eDebugLevels.Verbose);
						WriteDebugLog("Starting Battery Voltage: " + _currentVoltage.Internal.ToString() + " Vdc [" + _currentVoltage.InternalRaw.ToString() + "]", cCommon.eDebugLevels.Verbose);

						// this stops "Object reference not set to an instance of an object" exception when logging the first message
						System.Threading.Thread.Sleep(100);

						// set the initial log entry (must be before any message transmissions)
						StartDataLog();

						// because this didn't work in cCommon
						if(OutgoingQueue == null)
							OutgoingQueue = new cFromMobileMessageQueue(0);
						if(CompletedQueue == null)
							CompletedQueue = new cFromMobileMessageQueue(0);
						if(IncomingQueue == null)
							IncomingQueue = new cToMobileMessageQueue(0);
						if(ReceivedQueue == null)
							ReceivedQueue = new cToMobileMessageQueue(0);

						// re-flip the LEDs to get them going

						_led1Alert.Color = cCommon.eLEDColors.Yellow;
						_led2SatelliteSignal.Color = cCommon.eLEDColors.Off;
						_led3Wifi.Color = cCommon.eLEDColors.Off;
						_led4Bluetooth.Color = cCommon.eLEDColors.Off;
						_led5Power.Color = cCommon.eLEDColors.Off;

						cHardwareAPI.SetLEDs(_ledBrightnessLevel,
												_led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color,
												_led4Bluetooth.Color, _led5Power.Color);

						// make sure we're on internal antenna so we can find the modem
						cHardwareAPI.ExternalAntenna(false);
						// then switch over to the external antenna
						cHardwareAPI.ExternalAntenna(true);

						// now set the antenna to use based on config
						if(cHardwareAPI.ExternalAntenna(Config.ExternalAntenna) == false)
						{
							WriteDebugLog("Change of antenna failed.", cCommon.eDebugLevels.Detailed);
						}

						// find which modem we are using
						WriteDebugLog("Detecting modem...", cCommon.eDebugLevels.Detailed);
						_modemType = DetectModem();

						// does the config have the correct modem type
						if(_modemType != cCommon.eModemTypes.Unknown)
						{
							// Modem types not listed here leave the ModemType from the config as
							// it was.
							switch(_modemType)
							{
								case cCommon.eModemTypes.ISatDataProMT6225:
								case cCommon.eModemTypes.ISatDataProMT6228:
									_config.ModemType = "ISatDataPro";
									break;

								case cCommon.eModemTypes.Quake:
									_config.ModemType = "QuakeIridium";
									break;
							}
						}

						WriteDebugLog("Detected modem type: " + _modemType.ToString(), cCommon.eDebugLevels.Detailed);

						// make sure the modem is on, find the serial no
						if(_modemType != cCommon.eModemTypes.Unknown)
						{
							WriteDebugLog("MODEM: First initialisation from PowerUpRoutine...", cCommon.eDebugLevels.Modem);
							InitModem();

							// test everything
							_diagResult = RunDiagnostics();

							// as the modem reconnects it takes voltage readings that will wreck the power up sequence
							// so wait for it to reconnect
							System.DateTime diagRetry = SatelliteTime.AddSeconds(15);
							// Nothing but the serial number check ends this wait. Diagnostics are
							// rerun every 15 s of satellite time. The loop exits only when the
							// ModemSerialNo bit clears or external power is lost.
							while((_diagResult & (int)cCommon.eDiagnosticError.ModemSerialNo) == (int)cCommon.eDiagnosticError.ModemSerialNo)
							{
								// keep the voltage up to date so we break out on battery issues
								GetVoltages();
								// wait a bit for the modem to reconnect
								System.Threading.Thread.Sleep(1000);
								// after waiting a bit check if we've got the serial no now
								if(SatelliteTime > diagRetry)
								{
									WriteDebugLog("Diagnostic error: " + cCommon.eDiagnosticError.ModemSerialNo.ToString(), cCommon.eDebugLevels.Detailed);
									_diagResult = RunDiagnostics();
									diagRetry = SatelliteTime.AddSeconds(15);
								}

								// if the battery is removed or runs out of power then we have as well
								if(!ExternalPower)
								{
									// A false return here keeps _firstPowerUp set, so the full
									// initialisation runs again on the next power up.
									return false;
								}
							}//while(((_diagResult & (int)cCommon.eDiagnosticError.ModemSerialNo) == (int)cCommon.eDiagnosticError.ModemSerialNo)

							if(_diagResult != (int)cCommon.eDiagnosticError.AllOK)
							{
								string diagErrors = string.Empty;
								diagErrors += (_diagResult & (int)cCommon.eDiagnosticError.ModemSerialNo) == 0 ? string.Empty : "Modem ";
								diagErrors += (_diagResult & (int)cCommon.eDiagnosticError.InvalidModemSettings) == 0 ? string.Empty : "ModemConfig ";
								diagErrors += (_diagResult & (int)cCommon.eDiagnosticError.IncorrectAntenna) == 0 ? string.Empty : "Antenna ";
								diagErrors += (_diagResult & (int)cCommon.eDiagnosticError.BatteryChargeLow) == 0 ? string.Empty : "Battery ";
								diagErrors += (_diagResult & (int)cCommon.eDiagnosticError.BluetoothRange) == 0 ? string.Empty : "Bluetooth ";
								diagErrors += (_diagResult & (int)cCommon.eDiagnosticError.InternalStorageError) == 0 ? string.Empty : "InternalStorage ";

								// flash light combination
								WriteDebugLog("System Diagnostic Error (" + diagErrors.Trim() + ")", cCommon.eDebugLevels.Minimal);
								FlashDiagnosticCode();

								// message for mobile if only the antenna is wrong, but its not an actual error
								if((!DiagnosticsOK) && (_diagResult != (int)cCommon.eDiagnosticError.IncorrectAntenna))
								{
									WriteDebugLog("Fatal Diagnostic Errors (" + diagErrors.Trim() + ")", cCommon.eDebugLevels.Minimal);
									return false;
								}
								else
								{
									QueueMessage(cCommon.eFalconMessageTypeFromMobile.DiagnosticError, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, string.Empty, _diagResult.ToString(), cCommon.ePriority.Urgent);

									// Clearing the result here means later code treats the
									// diagnostics as passed once the error message is queued.
									_diagResult = (int)cCommon.eDiagnosticError.AllOK;

									// wait a bit, but not 7 seconds to send the error message and have it acknowledged
									System.Threading.Thread.Sleep(5000);
								}
							}
							// archive previous log file from last powerup (or crash)
							ArchiveLogFiles();
						}
						else
						{
							// without a modem the power up cannot complete
							return false;
						}


						// if we've failed to setup the modem at first initialisation, the try again (coz SDP's have been known to start up without the firmware)
						if(_modemSerial == string.Empty)
						{
							WriteDebugLog("MODEM: Re-initialising from PowerUpRoutine...", cCommon.eDebugLevels.Modem);
							InitModem();
						}

						// was firmware upgrade successful?
						if(System.IO.File.Exists(System.Environment.CurrentDirectory + "/newversion.txt") == true)
						{

							// delete the indicator
							System.IO.File.Delete(System.Environment.CurrentDirectory + "/newversion.txt");

							// log it
							WriteDebugLog("adding firmware upgrade message...", cCommon.eDebugLevels.Detailed);

							// report the upgrade
							AddFirmwareUpgradeMessage();
						}
					}// else _passThruMode
				}//if (_firstPowerUp)

				// read voltages to see if the unit is in cradle
				CheckVoltage();

				// update all the LEDs
					cHardwareAPI.SetLEDs(_ledBrightnessLevel,
											_led1Alert.Color, _led2SatelliteSignal.Color, _led3Wifi.Color,
											_led4Bluetooth.Color, _led5Power.Color);

				if(_firstPowerUp)
				{
					// setup the time for first position send
					_nextPositionTrigger = MillisecondsSinceStart;
					if(_nextPositionTrigger < 0)
						_nextPositionTrigger = ((int)ActiveTrackingInterval) * 1000;
				}

				// '.' means no power notification. 'N' queues a message to the mobile and logs it.
				// Any other value, such as 'L', only writes the data log entry.
				if(Config.PowerNotification != '.')
				{
					if(Config.PowerNotification == 'N')
					{
						QueueMessage(cCommon.eFalconMessageTypeFromMobile.Power, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, string.Empty, string.Empty, cCommon.ePriority.Normal);
					}
					// write the power up to the log file
					WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.Power), string.Empty, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
				}

				WriteDebugLog("POWER UP TRIGGERED (" + _currentPos.Time.ToString() + ")", cCommon.eDebugLevels.Detailed);

				// configure fields if we're powering up
				if(_firstPowerUp)
				{
					//capture system data
					AddSystemInfoMessage(string.Empty, true);

					// setup the time for first position send
					_nextPositionTrigger = MillisecondsSinceStart + (((int)ActiveTrackingInterval) * 1000);

					// create initial geofences
					GeofencesLoad();

					// create initial markers
					MarkersLoad();

					// The flag is cleared only here, at the very end. Every early return or
					// exception above leaves it set, so the next call repeats the whole first
					// power up initialisation.
					_firstPowerUp = false;
				}

				WriteDebugLog("Completed power up routine.", cCommon.eDebugLevels.Detailed);

				return true;
			}
			catch (System.Exception ex) 
			{ 
				WriteDebugLog("Error in PowerUpRoutine: " + ex.ToString(), cCommon.eDebugLevels.Minimal);
				return false;
			}//catch(System.Exception ex)
		}//private static bool PowerUpRoutine()

		/// <summary>
		/// Conducts the power down after the external power is lost: the power down messages are queued and given time to
		/// be sent, then the shutdown is complete (returns true). Called again each power tick until then.
		/// </summary>
		private static bool PowerDownRoutine()
		{
			try
			{
				// _powerMode guards the one-off part, so the power down messages are queued once
				// per power down. PowerUpRoutine sets the mode back to Normal.
				if(_powerMode != cCommon.ePowerMode.falling)
				{
					_powerMode = cCommon.ePowerMode.falling;

					// time allowed for the messages to be sent before shutting down
					_timeout = SatelliteTime.AddSeconds(30);

					WriteDebugLog("POWER DOWN TRIGGERED (" + _currentVoltage.External.ToString() + " Vdc)", cCommon.eDebugLevels.Detailed);

					if(!_passthruMode)
					{
						if(Config.PowerNotification != '.')
						{
							if(Config.PowerNotification == 'N')
							{
								QueueMessage(cCommon.eFalconMessageTypeFromMobile.PowerDown, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, string.Empty, string.Empty, cCommon.ePriority.Normal);
							}
							WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.PowerDown), string.Empty, IncomingQueueSize, ReceivedQueueSize, OutgoingQueueSize, CompletedQueueSize, WifiQueueStatus);
						}

						// losing the power in flight is abnormal
						if(Config.AbnormalPower && _inFlight)
						{
							QueueMessage(cCommon.eFalconMessageTypeFromMobile.AbnormalLossOfPower, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.Unknown, string.Empty, true, true, _currentPos, string.Empty, _currentVoltage.External.ToString(), cCommon.ePriority.High);
						}
					}
				}

				// wait for the queued messages to go
				if(OutgoingQueueSize > 0 && SatelliteTime < _timeout)
				{
					WriteDebugLog("POWER DOWN: waiting for " + OutgoingQueueSize.ToString() + " messages until " + _timeout.ToString(), cCommon.eDebugLevels.Detailed);
					return false;
				}

				// This flag stays set until a later PowerUpRoutine clears it.
				_shutdownInProgress = true;
				if(!_passthruMode)
					CloseDataLog();

				WriteDebugLog("Completed power down routine.", cCommon.eDebugLevels.Detailed);
				return true;
			}
			catch (System.Exception ex)
			{
				WriteDebugLog("Error in PowerDownRoutine: " + ex.ToString(), cCommon.eDebugLevels.Minimal);
				_shutdownInProgress = true;
				// An exception counts as a completed power down, so the shutdown is never held up
				// by an error.
				return true;
			}//catch(System.Exception ex)
		}//private static bool PowerDownRoutine()

		/// <summary>
		/// Shows the shutdown countdown on the LEDs: one LED less each second, the power LED last.
		/// </summary>
		public static void IndicateShutdown(int pCount)
		{
			WriteDebugLog("SHUTDOWN: " + pCount.ToString() + "...", cCommon.eDebugLevels.Detailed);

			// A count of 5 lights all five LEDs red. A count of 1 leaves only the power LED, the
			// last argument, lit. A count of 0 or less turns all of them off.
			cHardwareAPI.SetLEDs(_ledBrightnessLevel,
									pCount >= 5 ? cCommon.eLEDColors.Red : cCommon.eLEDColors.Off,
									pCount >= 4 ? cCommon.eLEDColors.Red : cCommon.eLEDColors.Off,
									pCount >= 3 ? cCommon.eLEDColors.Red : cCommon.eLEDColors.Off,
									pCount >= 2 ? cCommon.eLEDColors.Red : cCommon.eLEDColors.Off,
									pCount >= 1 ? cCommon.eLEDColors.Red : cCommon.eLEDColors.Off);
		}//public static void IndicateShutdown(int pCount)

		/// <summary>
		/// loads geofence definitions from /config/falcon.geo
		/// </summary>
		public static void GeofencesLoad()
		{
			try
			{
				string readFile = string.Empty;
				// A missing file gives an empty string to cGeofences. An exception leaves the
				// previous _geofences in place.
				if(System.IO.File.Exists(System.Environment.CurrentDirectory + "/config/falcon.geo") == true)
				{
					readFile = cCommon.ReadFile(System.Environment.CurrentDirectory + "/config/falcon.geo");
				}

				_geofences = new cGeofences(readFile);

			}
			catch (System.Exception ex) 
			{ 
				System.Console.WriteLine(_satelliteTime.ToString() + ": EXCEPTION: Failure in GeofencesLoad - " + ex.ToString());
			}//catch(System.Exception ex)
		}//public static void GeofencesLoad()

		/// <summary>
		/// loads markers definitions from /config/falcon.mrk
		/// </summary>
		public static void MarkersLoad()
		{
			try
			{
				string readFile = string.Empty;
				// A missing file gives an empty string to cMarkers. An exception leaves the
				// previous _markers in place.
				if(System.IO.File.Exists(System.Environment.CurrentDirectory + "/config/falcon.mrk") == true)
				{
					readFile = cCommon.ReadFile(System.Environment.CurrentDirectory + "/config/falcon.mrk");
				}

				_markers = new cMarkers(readFile);

			}
			catch (System.Exception ex) 
			{ 
				System.Console.WriteLine(_satelliteTime.ToString() + ": EXCEPTION: Failure in MarkersLoad - " + ex.ToString());
			}//catch(System.Exception ex)
		}//public static void MarkersLoad()

        /// <summary>
        /// Loads the config.
        /// </summary>
        public static void LoadConfig()
        {
            try
        	{

                WriteDebugLog("CONFIG: Loading the config from LoadConfig method (" + _config.Loaded.ToString() + ")", cCommon.eDebugLevels.Config);

                // The current _config is passed in, so ConfigLoad starts from the values already
                // held.
                _config = cCommon.ConfigLoad(_config);
                _activeTrackingInterval = CurrentInterval;

                // This step only ever turns the lock off, when the new distance is 0. Turning it
                // on happens in PowerUpRoutine.
                if (_proximityLock == true)
                    _proximityLock = (_config.ProximityOverrideDistance > 0);

                _config.Loaded = true;

                WriteDebugLog("CONFIG: Loaded the config from LoadConfig method (" + _config.Loaded.ToString() + ")", cCommon.eDebugLevels.Config);

                // update the modem config
                cHardwareAPI.HardwareVersion = _config.HardwareVersion;
                }
                catch (System.Exception ex)
                { System.Console.WriteLine("Err in LoadConfig " + ex.ToString()); }
        }//private static void LoadConfig()

		/// <summary>
		/// Updates the markers
		/// </summary>
		private static void ProcessMarkersList(string pMarkerList)
		{

			WriteDebugLog("MARKER: received " + pMarkerList, cCommon.eDebugLevels.WiFi);
            try
            {

                // At least 16 '|' separated fields are needed, and any extra fields are ignored.
                // With fewer fields, the exception is caught after _markers has been replaced, and
                // the file is not rewritten.
                string[] aMarkers = pMarkerList.Split('|');

                _markers = new cMarkers(string.Empty);
                _markers.Marker1 = aMarkers[0];
                _markers.Marker2 = aMarkers[1];
                _markers.Marker3 = aMarkers[2];
                _markers.Marker4 = aMarkers[3];
                _markers.Marker5 = aMarkers[4];
                _markers.Marker6 = aMarkers[5];
                _markers.Marker7 = aMarkers[6];
                _markers.Marker8 = aMarkers[7];
                _markers.Marker9 = aMarkers[8];
                _markers.Marker10 = aMarkers[9];
                _markers.Marker11 = aMarkers[10];
                _markers.Marker12 = aMarkers[11];
                _markers.Marker13 = aMarkers[12];
                _markers.Marker14 = aMarkers[13];
                _markers.Marker15 = aMarkers[14];
                _markers.Marker16 = aMarkers[15];

                System.IO.File.WriteAllText(System.Environment.CurrentDirectory + "/config/falcon.mrk", _markers.SaveToXML());

            }//try..catch
            catch (System.Exception ex) { WriteDebugLog("ERROR: ProcessMarkersList " + ex.ToString(), cCommon.eDebugLevels.Detailed); }
		}//private static void ProcessMarkersList(pKeyValuePair)

		/// <summary>
		/// Updates the geofences
		/// </summary>
		private static void ProcessGeofences(string pGeoXML)
		{

			WriteDebugLog("GEOFENCES: received " + pGeoXML, cCommon.eDebugLevels.WiFi);
            try
            {
                _geofences = new cGeofences(pGeoXML);
                // The file gets the XML produced by cGeofences, not the received text.
                System.IO.File.WriteAllText(System.Environment.CurrentDirectory + "/config/falcon.geo", _geofences.SaveToXML());
            }//try..catch
            catch (System.Exception ex) { WriteDebugLog("ERROR: ProcessGeofences " + ex.ToString(), cCommon.eDebugLevels.Detailed); }
		}//private static void ProcessGeofences(string pGeoXML)

		/// <summary>
		/// Processes new EMM data
		/// </summary>
		private static string ProcessEMMData(cWifiMessage pEMMData)
		{
			bool first = false;
			string serial = string.Empty;
			bool ok = false;
			cEMMDevice d = null;

			try
			{
				cEMMDataRecord r = new cEMMDataRecord(pEMMData.Request);

				string chk = r.CheckEMMData();

				if(chk != string.Empty)
				{
					// A failed check is answered with the check message and marked Sent, and the
					// record is neither logged nor stored.
					pEMMData.Response = "{\"s\":false,\"msg\":\"" + chk + "\"}<EOF>";
					pEMMData.Status = cCommon.eWifiBufferStatus.Sent;
					return pEMMData.Response;
				}

				// log the record
				r.LogEMMData();

				// create the EMM device array as soon as the first record is received
				if(EMMDevices == null)
					EMMDevices = new cEMMDeviceArray(0);

				// cache our serial number for processing in this method
				serial = r.SerialNumber;

				// is this a file we know about
				d = EMMDevices.FindDevice(r.SerialNumber);

				if(d == null)
				{
					// if we get this exception then something has gone horribly wrong with the EMM
					throw new System.Exception("Unable to find device " + r.SerialNumber);
				}//if(d == null)

				WriteDebugLog("WIFI: found device " + r.SerialNumber + " in array of " + EMMDevices.Size + " items...", cCommon.eDebugLevels.Wifi);

				// before adding, check whether this will be the first record (which mobile should be monitoring)
				first = (d.Records.Length == 0);

				// add to the array
				d.AddRecord(r);

				WriteDebugLog("WIFI: completed processing record for " + r.SerialNumber, cCommon.eDebugLevels.Wifi);

				ok = true;
			}//try
			catch(System.Exception ex)
			{
				// BAD_JSON error
				pEMMData.Response = "{\"s\":false,\"msg\":\"invalid JSON\"}<EOF>";
				pEMMData.Status = cCommon.eWifiBufferStatus.Sent;
				WriteDebugLog("ERROR: ProcessEMMData " + ex.ToString(), cCommon.eDebugLevels.Detailed);	
			}//catch(System.Exception ex)

			if(ok == true)
			{
				// normal response
				if(first == true)
				{
					// JSON inc. Alarm thresholds
					string response = "{\"sn\":\"" + serial + "\",\"ts\":\"" + SatelliteTime.ToString("dd/MM/yyyy HH:mm:ss") + "\",\"i\":" + d.ReportingInterval.ToString() + ",\"CS\":" + d.CO2STEL.ToString() + ",\"NS\":" + d.NH3STEL.ToString() + "}";
					pEMMData.Response = "{\"s\":true,\"msg\":" + response + "}<EOF>";
				}
				else
				{
					// JSON inc. Alarm thresholds
					string response = "{\"sn\":\"" + serial + "\",\"ts\":\"" + SatelliteTime.ToString("dd/MM/yyyy HH:mm:ss") + "\",\"i\":" + d.ReportingInterval.ToString() + ",\"CS\":" + d.CO2STEL.ToString() + ",\"CT\":" + d.CO2TWA.ToString() + ",\"NS\":" + d.NH3STEL.ToString() + "}";
					pEMMData.Response = "{\"s\":true,\"msg\":" + response + "}<EOF>";
				}
				pEMMData.Status = cCommon.eWifiBufferStatus.Sent;
			}

			return pEMMData.Response;
		}//private static string ProcessEMMData(cWifiMessage pEMMData)

        /// <summary>
        /// Validates the EMM serial number.
        /// </summary>
        public static bool CheckEMMSerial(string pSerialNumber)
        {
            // A null argument throws. The prefix is tested on the untrimmed string, so " EMM_1" is
            // rejected.
            if (pSerialNumber.Trim() == string.Empty || pSerialNumber.IndexOf("EMM_") != 0)
                return false;
            else
                return true;

        }//private static bool CheckEMMSerial()

        /// <summary>
        /// Updates registration details
        /// </summary>
        private static void ProcessRegistrationDetails(string pRegistrationDetails)
        {
            WriteDebugLog("REGISTRATION DETAILS: received " + pRegistrationDetails, cCommon.eDebugLevels.WiFi);

            // Fewer than 3 fields throws IndexOutOfRangeException, which is not caught in this
            // method.
            string[] aSplit = pRegistrationDetails.Split('|');
            cCommon.sConfig c = Config;
            c.Registration = aSplit[0];
            c.CallSign = aSplit[1];
            c.AircraftType = aSplit[2];
            // backward compatible version f the mobile app - for fuel readings status message
            if (aSplit.Length > 3)
            {
                int fuel = 0;
                // If the fourth field does not parse, TryParse leaves the fuel consumption at 0.
                int.TryParse(aSplit[3], out fuel);
                c.FuelConsumption = fuel;
            }

            // The changes to c take effect only through this assignment.
            Config = c;

            _config.Loaded = false;
        }//private static void ProcessRegistrationDetails(string pRegistrationDetails)

        /// <summary>
        /// Processes a config update
        /// </summary>
        private static void ProcessConfigUpdate(byte[] pConfig)
        {

            try
            {
                WriteDebugLog("CONFIG UPDATE: received config message " + cCommon.ByteArrayToString(pConfig), cCommon.eDebugLevels.Config);

                // c is written back to Config only at the end. If pConfig has fewer than 18 bytes,
                // the exception is caught and Config is left unchanged.
                cCommon.sConfig c = Config;

                // Byte 0 holds these bits: bit 0 is fixed wing, bit 3 is send text, bit 4 is send
                // attachments and bits 5-7 are the text limit index. ConfigToBytes puts the engine
                // count in bits 1-2.
                byte b = pConfig[0];
                c.FixedWing = ((b & 0x1) == 0x1);
                c.SendText = ((b & 0x8) == 0x8);
                c.SendAttachments = ((b & 0x10) == 0x10);
                c.TextLimit = GetMappingTextLimit(b >> 5);

                b = pConfig[1];
                c.TrackingIntervalStationary = GetMappingTrackingInterval(b & 0xF);
                c.TrackingIntervalTaxi = GetMappingTrackingInterval(b >> 4);

                b = pConfig[2];
                c.TrackingIntervalCritical = GetMappingTrackingInterval(b & 0xF);
                c.TrackingIntervalCruise = GetMappingTrackingInterval(b >> 4);

                b = pConfig[3];
                // Bits 0-6 give a proximity distance of 0-127. Bit 7 is bit 0 of the 4 bit block
                // start speed index, whose bits 1-3 come from byte 4.
                c.ProximityOverrideDistance = (b & 0x7F);
                c.BlockStartSpeed = (b >> 7);

                b = pConfig[4];
                c.BlockStartSpeed += ((b & 0x7) << 1);
                c.BlockStartSpeed = GetMappingBlockSpeed(c.BlockStartSpeed);
                // Bits 3-7 of byte 4 are bits 0-4 of the 6 bit takeoff speed index, and its bit 5
                // is in byte 5.
                c.TakeoffSpeed = (b >> 3);

                b = pConfig[5];
                c.TakeoffSpeed += ((b & 0x1) << 5);
                c.TakeoffSpeed = GetMappingTakeoffSpeed(c.TakeoffSpeed);
                // Byte 5 bits 1-6 give a hover interval of 0-63. Bit 7 starts the 6 bit landing
                // speed index.
                c.HoverInterval = ((b >> 1) & 0x3F);
                c.LandingSpeed = (b >> 7);

                b = pConfig[6];
                c.LandingSpeed += ((b & 0x1F) << 1);
                // Landing speed uses the takeoff speed table.
                c.LandingSpeed = GetMappingTakeoffSpeed(c.LandingSpeed);
                c.BlockEndSpeed = b >> 5;

                b = pConfig[7];
                c.BlockEndSpeed += ((b & 0x1) << 3);
                // The block end speed sits 4 below the block speed table. Index 0 gives 9 - 4 = 5.
                // ConfigToBytes adds the 4 back before searching.
                c.BlockEndSpeed = GetMappingBlockSpeed(c.BlockEndSpeed) - 4;
                c.LowVoltage = (b >> 1);

                b = pConfig[8];
                c.LowVoltage += ((b & 0x1) << 7);
                // The low voltage is sent as an 8 bit count of tenths, with 7 bits in byte 7 and
                // the top bit in byte 8. ConfigToBytes multiplies by 10.
                c.LowVoltage = c.LowVoltage / 10;
                int n = (b >> 1) & 0x3;
                // Each two bit notification code maps 0 to '.', 1 to 'L' and 2 to 'N'. A code of 3
                // matches no case and keeps the previous setting.
                switch (n)
                {
                    case 0:
                        c.PowerNotification = '.';
                        break;
                    case 1: 
                        c.PowerNotification = 'L';
                        break;
                    case 2: 
                        c.PowerNotification = 'N';
                        break;
                }//switch(n)

                int s = (b >> 3) & 0x3;
                switch (s)
                {
                    case 0:
                        c.BlockNotification = '.';
                        break;
                    case 1:
                        c.BlockNotification = 'L';
                        break;
                    case 2:
                        c.BlockNotification = 'N';
                        break;
                }//switch(s)

                int t = (b >> 5) & 0x3;
                switch (t)
                {
                    case 0:
                        c.FlightNotification = '.';
                        break;
                    case 1:
                        c.FlightNotification = 'L';
                        break;
                    case 2:
                        c.FlightNotification = 'N';
                        break;
                }//switch(t)

                // The hover code uses bit 7 of byte 8 as its low bit and bit 0 of byte 9 as its
                // high bit.
                int u = b >> 7;
                b = pConfig[9];
                u += ((b & 0x1) << 1);
                switch (u)
                {
                    case 0:
                        c.HoverNotification = '.';
                        break;
                    case 1:
                        c.HoverNotification = 'L';
                        break;
                    case 2:
                        c.HoverNotification = 'N';
                        break;
                }//switch(u)

                switch ((b >> 1) & 0x3)
                {
                    case 0:
                        c.LowVoltageNotification = '.';
                        break;
                    case 1:
                        c.LowVoltageNotification = 'L';
                        break;
                    case 2:
                        c.LowVoltageNotification = 'N';
                        break;
                }//switch(t)

                switch ((b >> 3) & 0x3)
                {
                    case 0:
                        c.EngineNotification = '.';
                        break;
                    case 1:
                        c.EngineNotification = 'L';
                        break;
                    case 2:
                        c.EngineNotification = 'N';
                        break;
                }//switch(t)

                switch ((b >> 5) & 0x3)
                {
                    case 0:
                        c.ExcessGNotification = '.';
                        break;
                    case 1:
                        c.ExcessGNotification = 'L';
                        break;
                    case 2:
                        c.ExcessGNotification = 'N';
                        break;
                }//switch(t)

                c.RateOfChangeAscent = b >> 7;

                b = pConfig[10];
                c.RateOfChangeAscent += (b << 1);

                b = pConfig[11];
                // The ascent rate is 11 bits, 0-2047. Bit 0 comes from byte 9, bits 1-8 from byte
                // 10 and bits 9-10 from byte 11.
                c.RateOfChangeAscent += ((b & 0x3) << 9);

                c.PilotConfig = ((b & 0x4) == 0x4);

                c.RateOfChangeDescent = (b >> 3);
                b = pConfig[12];
                // The descent rate is also 11 bits. Bits 0-4 come from byte 11 and bits 5-10 from
                // byte 12.
                c.RateOfChangeDescent += ((b & 0x3F) << 5);

                c.AbnormalPower = ((b & 0x40) == 0x40);

                // overwrite/update existing properties read from init (sent from app)
                u = (b >> 7);
                b = pConfig[13];
                u += ((b & 0x1) << 1);
                // The cruise notification code splits across bit 7 of byte 12 and bit 0 of byte
                // 13.
                switch (u)
                {
                    case 0:
                        c.CruiseNotification = '.';
                        break;
                    case 1:
                        c.CruiseNotification = 'L';
                        break;
                    case 2:
                        c.CruiseNotification = 'N';
                        break;
                }//switch(t)
                c.CruiseMinimumSpeed = GetMappingCruiseSpeed((b >> 1) & 0x1F);
                c.CruiseMinimumAltitude = (b >> 6);

                b = pConfig[14];
                c.CruiseMinimumAltitude += ((b & 0xF) << 2);
                // The altitude index is 6 bits: bits 6-7 of byte 13 and bits 0-3 of byte 14. It is
                // mapped in steps of 1000.
                c.CruiseMinimumAltitude = GetMappingAltitude(c.CruiseMinimumAltitude);
                c.CourseChange = (b >> 4);

                b = pConfig[15];
                // The course change is 8 bits, 0-255, with the low nibble in byte 14 and the high
                // nibble in byte 15.
                c.CourseChange += ((b & 0xF) << 4);
                c.ExcessGPositive = (b >> 4);

                b = pConfig[16];
                u += (b & 0x1);
                c.ExcessGPositive += ((b & 0x7) << 4);
                // Both G limits are 7 bit counts of tenths that span two bytes. They are divided
                // by 10 here and multiplied by 10 in ConfigToBytes.
                c.ExcessGPositive = c.ExcessGPositive / 10;
                c.ExcessGNegative = (b >> 3);

                b = pConfig[17];
                c.ExcessGNegative += ((b & 0x3) << 5);
                c.ExcessGNegative = c.ExcessGNegative / 10;
                c.SendEmail = ((b & 0x4) == 0x4);
                // If both bits are set, 'N' wins over 'L'.
                c.RateOfChangeNotification = ((b & 0x10) == 0x10) ? 'N' : ((b & 0x8) == 0x8) ? 'L' : '.';
                c.AltitudeChange = GetMappingAltitudeChange((b >> 5));

                Config = c;

                // flag to reload the CONFIG
                _config.Loaded = false;

                // reset next send time here, because if stationary interval has changed then 
                // below code will respond incorrectly when this command is a receipt acknowledgement 
                // from mobile app, rather than a command to change the settings
                _nextPositionTrigger = MillisecondsSinceStart;
                // For example, a 60 s interval makes this fallback 60000.
                if (_nextPositionTrigger < 0)
                    _nextPositionTrigger = ((int)ActiveTrackingInterval) * 1000;

                // send message to mobile to confirm config update
                QueueMessage(cCommon.eFalconMessageTypeFromMobile.ConfigConfirm, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.ConfigConfirmationAcknowledge, string.Empty, true, true, _currentPos, string.Empty, string.Empty, cCommon.ePriority.Low);
            }
            catch (System.Exception ex) { System.Console.WriteLine(_satelliteTime.ToString() + ": ProcessConfigUpdate error: " + ex.ToString()); }
        }//private static void ProcessConfigUpdate(byte[] pConfig)

		/// <summary>
		/// used to calculate the integer value to append to the transmit buffer
		/// </summary>
		/// <returns></returns>
		private static byte[] ConfigToBytes()
		{
			// bytes to send with the transmission
			byte[] b = new byte[18];

			// temp var
			int n = 0;

			//initial settings
			if(Config.FixedWing == true)
				n = n | 0x1;		// 00000001
			// The engine count must be 0-3 to stay in bits 1-2. The fields are added, not OR'ed,
			// so a larger value carries into the send text and attachment bits.
			n += (Config.NumberOfEngines << 1); // 00000010, 00000100 (FC: 00000110, 00001000, 00001010, 00001100, 00001110, 00010000, 00010010, 00010100

			// text and password
			if(Config.SendText == true)
				n = n | 0x8;		// 00001000
			if(Config.SendAttachments == true)
				n = n | 0x10;		// 00010000

			// text limit mapping
			n += GetMappingTextLimitReverse(Config.TextLimit) << 5;

			// Every byte must come to 255 or less. A field wider than its bit slot makes
			// Convert.ToByte throw OverflowException.
			b[0] = System.Convert.ToByte(n);

			// tracking intervals
			n = GetMappingTrackingIntervalReverse(Config.TrackingIntervalStationary);
			n += GetMappingTrackingIntervalReverse(Config.TrackingIntervalTaxi) << 4;
			b[1] = System.Convert.ToByte(n);

			n = GetMappingTrackingIntervalReverse(Config.TrackingIntervalCritical);
			n += GetMappingTrackingIntervalReverse(Config.TrackingIntervalCruise) << 4;
			b[2] = System.Convert.ToByte(n);

			// block settings
			n = Config.ProximityOverrideDistance & 0x7F;
			n += (GetMappingBlockSpeedReverse(Config.BlockStartSpeed) & 0x1) << 7;
			b[3] = System.Convert.ToByte(n);

			n = GetMappingBlockSpeedReverse(Config.BlockStartSpeed) >> 1;
			n += (GetMappingTakeoffSpeedReverse(Config.TakeoffSpeed) & 0x1F) << 3;
			b[4] = System.Convert.ToByte(n);

			n = GetMappingTakeoffSpeedReverse(Config.TakeoffSpeed) >> 5;
			// The hover interval must be 0-63 to fit bits 1-6.
			n += Config.HoverInterval << 1;
			n += (GetMappingTakeoffSpeedReverse(Config.LandingSpeed) & 0x1) << 7;
			b[5] = System.Convert.ToByte(n);

			n = GetMappingTakeoffSpeedReverse(Config.LandingSpeed) >> 1;
			// The 4 added here undoes the 4 that ProcessConfigUpdate subtracts from the block end
			// speed.
			n += (GetMappingBlockSpeedReverse(Config.BlockEndSpeed + 4) & 0x7) << 5;
			b[6] = System.Convert.ToByte(n);

			n = GetMappingBlockSpeedReverse(Config.BlockEndSpeed + 4) >> 3;
			// Convert.ToInt32 rounds the tenths to the nearest whole number. The 8 bit field
			// limits the low voltage to 25.5.
			n += (System.Convert.ToInt32(Config.LowVoltage * 10) & 0x7F) << 1;
			b[7] = System.Convert.ToByte(n);

			// Bit 0 carries the top bit of the low voltage tenths. The flags start at bit 1.
			n = System.Convert.ToInt32(Config.LowVoltage * 10) >> 7;
			// not shifted to enuserare that these settings don't overwrite basic low voltage
			// caution: these aren't mapped directly to enums, because the flag value matters more than the index (e.g. I=0, L=1, N=2)
			if(Config.PowerNotification == 'L') 
				n += 0x2; // 00000010
			else if(Config.PowerNotification == 'N') 
				n += 0x4; // 00000100
			if(Config.BlockNotification == 'L')	
				n += 0x8; // 00001000 
			else if(Config.BlockNotification == 'N') 
				n += 0x10; // 00010000
			if(Config.FlightNotification == 'L') 
				n += 0x20; // 00100000
			else if(Config.FlightNotification == 'N') 
				n += 0x40; // 01000000 
			// Hover 'L' takes bit 7 here. Hover 'N' goes to bit 0 of the next byte, which matches
			// the split code in ProcessConfigUpdate.
			if(Config.HoverNotification == 'L') 
				n += 0x80; // 10000000

			b[8] = System.Convert.ToByte(n);

			// and only one flag of these gets into this byte (rest move over to the next byte)
			n = 0;
			if(Config.HoverNotification == 'N') 
				n += 0x1; // 0000 0001
			if(Config.LowVoltageNotification == 'L') 
				n += 0x2; // 0000 0010
			else if(Config.LowVoltageNotification == 'N') 
				n += 0x4; // 0000 0100
			if(Config.EngineNotification == 'L') 
				n += 0x8; // 0000 1000
			else if(Config.EngineNotification == 'N') 
				n += 0x10; // 0001 0000
			if(Config.ExcessGNotification == 'L') 
				n += 0x20; // 0010 0000
			else if(Config.ExcessGNotification == 'N') 
				n += 0x40; // 0100 0000 

			// most significant rate of ascent bit
			n += ((Config.RateOfChangeAscent & 0x1) << 7); // 1000 0000
			b[9] = System.Convert.ToByte(n);

			// middle byte
			n = ((Config.RateOfChangeAscent >> 1) & 0xff);
			b[10] = System.Convert.ToByte(n);

			// and the 2 least significant bits
			n = (Config.RateOfChangeAscent >> 9) & 0x3;
			if(Config.PilotConfig == true)
				n += 0x4;
			// Bits 0-4 of the 11 bit descent rate take bits 3-7. The remaining bits go in the next
			// byte.
			n += ((Config.RateOfChangeDescent) & 0x1F) << 3;
			b[11] = System.Convert.ToByte(n);

			n = (Config.RateOfChangeDescent >> 5) & 0x3F;
			if(Config.AbnormalPower == true)
				n += 0x40; // 0100 0000
			if(Config.CruiseNotification == 'L') 
				n += 0x80; // 1000 0000
			b[12] = System.Convert.ToByte(n);

			n = 0;
			if(Config.CruiseNotification == 'N') 
				n += 0x01; // 0000 0001
			n += GetMappingCruiseSpeedReverse(Config.CruiseMinimumSpeed) << 1;
			// Only the low 2 bits of the altitude index go here. Bits 2-5 go in the next byte.
			n += ((GetMappingAltitudeReverse(Config.CruiseMinimumAltitude)) & 0x3) << 6;
			b[13] = System.Convert.ToByte(n);

			n = (GetMappingAltitudeReverse(Config.CruiseMinimumAltitude) & 0x3F) >> 2;
			n += (Config.CourseChange & 0xF) << 4;
			b[14] = System.Convert.ToByte(n);

			n = (Config.CourseChange & 0xFF) >> 4;
			n += (System.Convert.ToInt32(Config.ExcessGPositive * 10) & 0xF) << 4;
			b[15] = System.Convert.ToByte(n);

			n = (System.Convert.ToInt32(Config.ExcessGPositive * 10) & 0x7F) >> 4;
			n += (System.Convert.ToInt32(Config.ExcessGNegative * 10) & 0x1F) << 3;
			b[16] = System.Convert.ToByte(n);

			n = (System.Convert.ToInt32(Config.ExcessGNegative * 10) & 0x7F) >> 5;
			if(Config.SendEmail == true)
				n += 0x4; // 0000 0100
			if(Config.RateOfChangeNotification == 'L') 
				n += 0x8; // 0000 1000
			// Both tests are independent. The decoder only ever produces one of them, and 'N' wins
			// if both are set.
			if(Config.RateOfChangeNotification == 'N') 
				n += 0x10; // 0001 0000
			n += (GetMappingAltitudeChangeReverse(Config.AltitudeChange) & 0x7) << 5;
			b[17] = System.Convert.ToByte(n);

			return b;
		}//private static byte[] ConfigToBytes()

		/// <summary>
		/// Indicates the number of kilobytes Falcon is to return in text messages.
		/// </summary>
		private static uint GetMappingTextLimit(int pValue)
		{
			// The index is 3 bits. Unknown indexes return 0, which means no text.
			switch (pValue)
			{
				case 0: return 0;		// None
				case 1: return 100;		// 100kb
				case 2: return 250;		// 250kb
				case 3: return 500;		// 500kb
				case 4: return 750;		// 750kb
				case 5: return 1000;	// 1MB
				case 6: return 2500;	// 2.5MB
				case 7: return 5000;	// 5MB
				default: return 0;
			}//switch(pValue)
		}//private static uint GetMappingTextLimit(int pValue)

		/// <summary>
		/// Indicates the number of kilobytes Falcon is to return in text messages.
		/// </summary>
		private static int GetMappingTextLimitReverse(uint pValue)
		{
			// A limit that is not in the table encodes as index 0, so it comes back as no text.
			switch (pValue)
			{
				case 0:		return 0;		// None
				case 100:	return 1;		// 100kb
				case 250:	return 2;		// 250kb
				case 500:	return 3;		// 500kb
				case 750:	return 4;		// 750kb
				case 1000:	return 5;		// 1MB
				case 2500:	return 6;		// 2.5MB
				case 5000:	return 7;		// 5MB
				default:	return 0;
			}//switch(pValue)
		}//private static uint GetMappingTextLimit(int pValue)

		/// <summary>
		/// Indicates the number of seconds between position reports.
		/// </summary>
		private static uint GetMappingTrackingInterval(int pValue)
		{
			// The index is 4 bits, so 0-15. Index 0 turns tracking off.
			switch (pValue)
			{
				case 0: return 0;		// Off
				case 1: return 15;		// 15s
				case 2: return 30;		// 30s
				case 3: return 45;		// 45s
				case 4: return 60;		// 1min
				case 5: return 90;		// 1.5min
				case 6: return 120;		// 2min
				case 7: return 180;		// 3min
				case 8: return 240;		// 4min
				case 9: return 300;		// 5min
				case 10: return 360;	// 6min
				case 11: return 600;	// 10min
				case 12: return 900;	// 15min
				case 13: return 1200;	// 20min
				case 14: return 1800;	// 30min
				case 15: return 3600;	// 1hr
				default: return 0;
			}//switch(pValue)
		}//private static uint GetMappingTrackingInterval(int pValue)

		/// <summary>
		/// Indicates the number of seconds between position reports.
		/// </summary>
		private static int GetMappingTrackingIntervalReverse(uint pValue)
		{
			// This returns the first index that maps to the value. An interval not in the table
			// encodes as 0, which decodes as Off.
			for(int i = 0; i <= 0xF; i++)
				if(GetMappingTrackingInterval(i) == pValue)
					return i;
			return 0;
		}//private static int GetMappingTrackingIntervalReverse(uint pValue)

		/// <summary>
		/// Indicates the block start/end speed in km/h: 5 knots to 42.5 knots in 2.5 knot steps.
		/// </summary>
		private static int GetMappingBlockSpeed(int pValue)
		{
			// The knots are divided by 0.5396 and floored to whole km/h. For example, index 0
			// gives floor(5 / 0.5396) = 9 and index 15 gives floor(42.5 / 0.5396) = 78.
			return System.Convert.ToInt32(System.Math.Floor((5 + (pValue & 0xF) * 2.5) / 0.5396));
		}//private static int GetMappingBlockSpeed(int pValue)

		/// <summary>
		/// Indicates the block start/end speed in km/h: 5 knots to 42.5 knots in 2.5 knot steps.
		/// </summary>
		private static int GetMappingBlockSpeedReverse(int pValue)
		{
			// Only the exact km/h values from GetMappingBlockSpeed are found. Any other value
			// encodes as index 0.
			for(int i = 0; i <= 0xF; i++)
				if(GetMappingBlockSpeed(i) == pValue)
					return i;
			return 0;
		}//private static int GetMappingBlockSpeedReverse(int pValue)

		/// <summary>
		/// Indicates the takeoff/landing speed in km/h: 5 knots to 320 knots in 5 knot steps.
		/// </summary>
		private static int GetMappingTakeoffSpeed(int pValue)
		{
			// For example, index 0 gives floor(5 / 0.5396) = 9 and index 63 gives floor(320 /
			// 0.5396) = 593.
			return System.Convert.ToInt32(System.Math.Floor(((pValue & 0x3F) + 1) * 5 / 0.5396));
		}//private static int GetMappingTakeoffSpeed(int pValue)

		/// <summary>
		/// Indicates the takeoff/landing speed in km/h: 5 knots to 320 knots in 5 knot steps.
		/// </summary>
		private static int GetMappingTakeoffSpeedReverse(int pValue)
		{
			// A speed that is not in the table encodes as index 0, which is 9 km/h.
			for(int i = 0; i <= 0x3F; i++)
				if(GetMappingTakeoffSpeed(i) == pValue)
					return i;
			return 0;
		}//private static int GetMappingTakeoffSpeedReverse(int pValue)

		/// <summary>
		/// Indicates the minimum cruise speed in km/h: 10 knots to 320 knots in 10 knot steps.
		/// </summary>
		private static int GetMappingCruiseSpeed(int pValue)
		{
			// For example, index 0 gives floor(10 / 0.5396) = 18 and index 31 gives floor(320 /
			// 0.5396) = 593.
			return System.Convert.ToInt32(System.Math.Floor(((pValue & 0x1F) + 1) * 10 / 0.5396));
		}//private static int GetMappingCruiseSpeed(int pValue)

		/// <summary>
		/// Indicates the minimum cruise speed in km/h: 10 knots to 320 knots in 10 knot steps.
		/// </summary>
		private static int GetMappingCruiseSpeedReverse(int pValue)
		{
			// A speed that is not in the table encodes as index 0, which is 18 km/h.
			for(int i = 0; i <= 0x1F; i++)
				if(GetMappingCruiseSpeed(i) == pValue)
					return i;
			return 0;
		}//private static int GetMappingCruiseSpeedReverse(int pValue)

		/// <summary>
		/// Indicates the minimum cruise altitude: 0 to 63000 in steps of 1000.
		/// </summary>
		private static int GetMappingAltitude(int pValue)
		{
			return (pValue & 0x3F) * 1000;
		}//private static int GetMappingAltitude(int pValue)

		/// <summary>
		/// Indicates the minimum cruise altitude: 0 to 63000 in steps of 1000.
		/// </summary>
		private static int GetMappingAltitudeReverse(int pValue)
		{
			// An altitude that is not a multiple of 1000 between 0 and 63000 encodes as 0.
			for(int i = 0; i <= 0x3F; i++)
				if(GetMappingAltitude(i) == pValue)
					return i;
			return 0;
		}//private static int GetMappingAltitudeReverse(int pValue)

		/// <summary>
		/// Indicates the altitude change in metres.
		/// </summary>
		private static int GetMappingAltitudeChange(int pValue)
		{
			// The index is 3 bits. Out of range indexes fall back to 152, the same as index 0.
			switch (pValue)
			{
				case 0: return 152;		// 500ft
				case 1: return 304;		// 1000ft
				case 2: return 457;		// 1500ft
				case 3: return 609;		// 2000ft
				case 4: return 761;		// 2500ft
				case 5: return 914;		// 3000ft
				case 6: return 1219;	// 4000ft
				case 7: return 1523;	// 5000ft
				default: return 152;
			}//switch(pValue)
		}//private static int GetMappingAltitudeChange(int pValue)

		/// <summary>
		/// Indicates the altitude change in metres.
		/// </summary>
		private static int GetMappingAltitudeChangeReverse(int pValue)
		{
			// A value that is not in the table encodes as index 0, which is 152 metres.
			for(int i = 0; i <= 0x7; i++)
				if(GetMappingAltitudeChange(i) == pValue)
					return i;
			return 0;
		}//private static int GetMappingAltitudeChangeReverse(int pValue)
	}//public static class cLogicLayer
}//namespace rendara
