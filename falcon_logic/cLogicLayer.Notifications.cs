/*
 * Turns successive position fixes into flight event notifications, and tracks whether Bluetooth is
 * paired, within the shared static cLogicLayer. CheckNotifications compares the fix pair held in
 * _previousPos and _currentPos. Between calls it keeps state in static fields: the block, flight
 * and hover flags, the pending block and hover fixes, the _reported* fixes and a slower-moving
 * baseline _previousPosForCruise. Each detected event is queued through QueueMessage when its
 * Config notification type is Send and is written to the data log unless that type is None.
 * Fixed-wing and rotary aircraft take separate branches chosen by Config.FixedWing, while the
 * flight phase and the cruise checks for climb, descent and course change are shared.
 * CheckBluetooth watches for pairing changes and sets the Bluetooth LED to match.
 */
using System;
using System.Xml.Serialization;

namespace rendara
{
    public static partial class cLogicLayer
    {
        //************************************************************************
        private static void CheckNotifications()
        {
            // Nothing below runs until both fixes are valid. This debug line records every flag
            // the decisions depend on, so a missed or repeated event can be traced from the log.
            WriteDebugLog("Checking notifications: Status: " + _previousPos.Valid.ToString() + " " + _currentPos.Valid.ToString() + " Prev Speed: " + _previousPos.Speed + " Current Speed: " + _currentPos.Speed +
                " InBlock: " + _inBlock.ToString() + " HasFlown: " + _hasFlown.ToString() + " InFlight: " + _inFlight.ToString() + " BlockStartTime: " + _blockStart.Time.ToString() + " BlockEnd: " + _blockEnd.Time.ToString()
                + " HoverStartTime: " + _hoverStart.Time.ToString() + " InHover: " + _inHover.ToString(), cCommon.eDebugLevels.notification);

            // To ensure thatwe have every piece of data available to do further work
            if (_previousPos.Valid && _currentPos.Valid)
            {
                // If this is our first time around this logic, let's establish a reading that we can compare all future changes in speed, track and altitude
                if (_previousPosForCruise.Time == DateTime.MinValue)
                    _previousPosForCruise.CopyFrom(_currentPos);

                // Example: at a speed above CruiseMinimumSpeed the baseline is compared over 30 s;
                // at or below it, or on the ground, over 5 s.
                int _intervalsForCruise;  // How many seconds do we want between comparisons. Idea is to move fast so its not in the sampling rate, and slow so its not noise
                // A null speed fails the null test before the comparison, so it counts as slow and
                // gets the 5 s interval.
                if ((_currentPos.Speed != null) && (_currentPos.Speed > Config.CruiseMinimumSpeed))
                    _intervalsForCruise = 30;
                else
                    _intervalsForCruise = 5;

                // If we have passed the required interval we set a new baseline (once the cruise is checked against the old one)
                bool _newBaseline = (_currentPos.Time - _previousPosForCruise.Time).TotalSeconds >= _intervalsForCruise;
                // The phase is reclassified only when a baseline interval has elapsed, so between
                // baselines _flightPhase keeps its last value. The cruise checks further down use
                // the same span and the same condition.
                if (_newBaseline)
                {
                    // A missing speed is treated as stationary, and a speed below
                    // FLIGHT_PHASE_STATIONARY wins over every in-flight state.
                    if ((_currentPos.Speed == null) || ((_currentPos.Speed != null) && (_currentPos.Speed < cCommon.FLIGHT_PHASE_STATIONARY)))
                        _flightPhase = cCommon.eFlightPhase.Stationary; // We will only trigger on niteresting phases: cruise, climb and descent.
                    else
                    {
                        // _inFlight here still holds its value from before this call's takeoff and
                        // landing checks, so the fix that triggers a takeoff is classed
                        // FlightStarting.
                        if (_inFlight == false)
                            _flightPhase = cCommon.eFlightPhase.FlightStarting;
                        else
                        {
                            // Cruise needs both speed and altitude above their Config minimums.
                            // Otherwise altitude against the old baseline decides: baseline 1200,
                            // current 1250 gives Ascent, while an equal altitude or a missing one
                            // on either fix falls through to Decent.
                            if ((_currentPos.Speed != null) && (_currentPos.Speed > Config.CruiseMinimumSpeed) && (_currentPos.Altitude != null) && (_currentPos.Altitude > Config.CruiseMinimumAltitude))
                                _flightPhase = cCommon.eFlightPhase.Cruise;
                            else if (((_currentPos.Altitude != null) && (_previousPosForCruise.Altitude != null) && (_currentPos.Altitude > _previousPosForCruise.Altitude)))
                                _flightPhase = cCommon.eFlightPhase.Ascent;
                            else
                                _flightPhase = cCommon.eFlightPhase.Decent;
                        }
                    }
                }
                


                // Fixed wing aircraft checking: Block Start/Block End, Takeoff and Landing
                if (Config.FixedWing == true)
                {
                    // Every fixed-wing check below sits behind a change in speed, so a fix
                    // repeating the previous speed skips block, takeoff and landing handling
                    // entirely.
                    if (_currentPos.Speed != _previousPos.Speed)
                    {
                        // With block notifications set to None, _inBlock, _blockStart and
                        // _blockEnd are not touched by this branch.
                        if (Config.BlockNotification != cCommon.eNotificationType.None)
                        {
                            //handle the block start items
                            if ((_previousPos.Speed != null) && (_previousPos.Speed <= Config.BlockStartSpeed) && (_currentPos.Speed != null) && (_currentPos.Speed > Config.BlockStartSpeed) && ((_previousPos.Speed != _currentPos.Speed)))
                            {
                                // Once a block is open, a later rise through BlockStartSpeed only
                                // moves _blockStart to this fix without reporting it. For example,
                                // taxiing, stopping and taxiing again keeps only the second start;
                                // the stored fix is reported at a later takeoff.
                                if (_inBlock == true)
                                {
                                    //we have started to move so record from that point
                                    _blockStart.CopyFrom(_currentPos);
                                }
                                else
                                {
                                    // Only Send queues a message; any other type that is not None
                                    // still logs, which is why the data log call sits outside this
                                    // test.
                                    if (Config.BlockNotification == cCommon.eNotificationType.Send)
                                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.BlockStart, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, null, null, cCommon.ePriority.Normal);

                                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.BlockStart), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);

                                    // The first block start resets the takeoff, landing and block
                                    // end records so the _reported* fixes describe only this
                                    // block. _inBlock is then set, and no line in this method
                                    // clears it again, so later starts take the branch above.
                                    _reportedBlockStart.CopyFrom(_currentPos);
                                    _reportedTakeoff = new cGPSDatum();
                                    _reportedLanding = new cGPSDatum();
                                    _reportedBlockEnd = new cGPSDatum();

                                    WriteDebugLog("BLOCK START TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);
                                    _inBlock = true;
                                }
                            }
                            else
                            {
                                // While a block is open, each drop through BlockEndSpeed
                                // overwrites _blockEnd, so the stored end is the last time the
                                // aircraft slowed below it; nothing is sent here.
                                if (_inBlock == true)
                                {
                                    //update the block end time until we finish.
                                    //handle the block end items
                                    if ((_previousPos.Speed != null) && (_previousPos.Speed >= Config.BlockEndSpeed) && (_currentPos.Speed != null) && (_currentPos.Speed < Config.BlockEndSpeed) && ((_previousPos.Speed != _currentPos.Speed)))
                                        _blockEnd.CopyFrom(_currentPos);
                                }
                            }
                        }

                        // Takeoff is a rise through TakeoffSpeed while not in flight. Setting
                        // _inFlight afterwards stops this check from firing again until a landing
                        // clears it.
                        if (_inFlight == false)
                        {
                            //handle takeoff
                            if ((_previousPos.Speed != null) && (_previousPos.Speed <= Config.TakeoffSpeed) && (_currentPos.Speed != null) && (_currentPos.Speed > Config.TakeoffSpeed) && ((_previousPos.Speed != _currentPos.Speed)))
                            {
                                //if we are landing we have already flown so we need to send any pending BlockStart/Blockend start times before the takeoff.
                                if (_hasFlown == true)
                                {
                                    // On a second or later takeoff, a block with both start and
                                    // end recorded is reported now, end first and then start,
                                    // using the stored fixes rather than the current one. These
                                    // calls pass false as the fifth QueueMessage argument, where
                                    // the live events pass true.
                                    if ((_blockStart.Time != default(DateTime)) && (_blockEnd.Time != default(DateTime)))
                                    {
                                        if (Config.BlockNotification != cCommon.eNotificationType.None)
                                        {
                                            if (Config.BlockNotification == cCommon.eNotificationType.Send)
                                                QueueMessage(cCommon.eFalconMessageTypeFromMobile.BlockEnd, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, false, _blockEnd, null, null, cCommon.ePriority.Normal);

                                            WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.BlockEnd), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                        }

                                        // Unlike the data log entry, this record is updated
                                        // whatever the block notification type.
                                        _reportedBlockEnd.CopyFrom(_blockEnd);

                                        WriteDebugLog("BLOCK END TRIGGERED (" + _blockEnd.Time + ")", cCommon.eDebugLevels.notification);

                                        if (Config.BlockNotification != cCommon.eNotificationType.None)
                                        {
                                            if (Config.BlockNotification == cCommon.eNotificationType.Send)
                                                QueueMessage(cCommon.eFalconMessageTypeFromMobile.BlockStart, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, false, _blockStart, null, null, cCommon.ePriority.Normal);

                                            WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.BlockStart), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                        }

                                        // The reset leaves _reportedBlockStart holding the re-sent
                                        // start and clears the other three records for the new
                                        // cycle.
                                        _reportedBlockStart.CopyFrom(_blockStart);
                                        _reportedTakeoff = new cGPSDatum();
                                        _reportedLanding = new cGPSDatum();
                                        _reportedBlockEnd = new cGPSDatum();

                                        WriteDebugLog("BLOCK START TRIGGERED (" + _blockStart.Time + ")", cCommon.eDebugLevels.notification);
                                    }
                                }

                                // With FlightNotification None the takeoff is neither logged nor
                                // stored in _reportedTakeoff, but the flags below are still set.
                                if (Config.FlightNotification != cCommon.eNotificationType.None)
                                {
                                    if (Config.FlightNotification == cCommon.eNotificationType.Send)
                                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.TakeOff, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, null, null, cCommon.ePriority.Normal);
                                    
                                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.TakeOff), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);

                                    _reportedTakeoff.CopyFrom(_currentPos);

                                    WriteDebugLog("TAKEOFF TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);
                                }

                                // _hasFlown stays true from the first takeoff on, which lets the
                                // pending-block report run on every later takeoff.
                                _hasFlown = true;
                                _inFlight = true;
                            }
                        }

                        // Landing is a drop through LandingSpeed while in flight. When flight
                        // notifications are None, the else branch clears _inFlight on the same
                        // drop without logging; there a null speed makes the lifted comparisons
                        // false, so nothing changes.
                        if (Config.FlightNotification != cCommon.eNotificationType.None)
                        {
                            //handle land
                            if ((_previousPos.Speed != null) && (_previousPos.Speed >= Config.LandingSpeed) && (_currentPos.Speed != null) && (_currentPos.Speed < Config.LandingSpeed) && (_inFlight == true))
                            {
                                if ((_previousPos.Speed != _currentPos.Speed))
                                {
                                    if (Config.FlightNotification == cCommon.eNotificationType.Send)
                                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.Landing, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, null, null, cCommon.ePriority.Normal);

                                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.Landing), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);

                                    // _reportedLanding keeps this fix until the next block start
                                    // resets it.
                                    _reportedLanding.CopyFrom(_currentPos);

                                    WriteDebugLog("LANDING TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);

                                    // Clearing _inFlight re-arms the takeoff check and makes the
                                    // next moving baseline in the phase logic FlightStarting.
                                    _inFlight = false;
                                }
                            }
                        }
                        else if ((_previousPos.Speed >= Config.LandingSpeed) && (_currentPos.Speed < Config.LandingSpeed))
                            _inFlight = false; // landed, with flight notifications off
                    }
                }

                //Rotary wing aircraft checking: Block Start/Block End, Hover and Land
                if (Config.FixedWing == false)
                {
                    //handle hover start
                    if (_inFlight == true && _inHover == false && _currentPos.Valid && _currentPos.Speed != null && _currentPos.Speed <= cCommon.HELICOPTER_HOVER_SPEED_MINIMUM)
                    {
                        // A hover starts on the first in-flight fix at or below
                        // HELICOPTER_HOVER_SPEED_MINIMUM. _hoverStart keeps that fix, and _inHover
                        // stops later slow fixes from moving it.
                        _hoverStart.CopyFrom(_currentPos);
                        _inHover = true;
                    }
                    else
                    {
                        //handle hover end
                        if (_inFlight == true && _inHover == true && _currentPos.Valid && _currentPos.Speed != null && _currentPos.Speed > cCommon.HELICOPTER_HOVER_SPEED_MINIMUM)
                        {
                            // A hover is reported only once speed rises again, and only if it
                            // lasted longer than HoverInterval seconds. Example: slow at 10:00:00
                            // and faster at 10:01:30 with HoverInterval 60 gives 90 s, so both
                            // messages go out together.
                            if ((_currentPos.Time - _hoverStart.Time).TotalSeconds > Config.HoverInterval)
                            {
                                if (Config.HoverNotification != cCommon.eNotificationType.None)
                                {
                                    if (Config.HoverNotification == cCommon.eNotificationType.Send)
                                    {
                                        // HoverStart carries the stored start fix with false as
                                        // the fifth argument; HoverEnd carries the current fix
                                        // with true.
                                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.HoverStart, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, false, _hoverStart, null, null, cCommon.ePriority.Normal);
                                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.HoverEnd, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, null, null, cCommon.ePriority.Normal);
                                    }

                                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.HoverStart), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.HoverEnd), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                }

                                // The debug lines are written whatever the hover notification
                                // type, once the duration test passes.
                                WriteDebugLog("HOVER START TRIGGERED (" + _hoverStart.Time + ")", cCommon.eDebugLevels.notification);
                                WriteDebugLog("HOVER END TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);
                            }
                            // Cleared whether or not the hover lasted long enough, so a short
                            // hover is dropped and the next slow fix starts a new one.
                            _inHover = false;
                        }
                    }

                    // Rotary block tracking follows the fixed-wing rules but runs only while not
                    // in flight. An open block is only re-timed here; it is reported at a later
                    // takeoff.
                    if (_inFlight == false)
                    {
                        //handle the block start items
                        if (_currentPos.Speed != _previousPos.Speed)
                        {
                            if (Config.BlockNotification != cCommon.eNotificationType.None)
                            {
                                if ((_previousPos.Speed != null) && (_previousPos.Speed <= Config.BlockStartSpeed) && (_currentPos.Speed != null) && (_currentPos.Speed > Config.BlockStartSpeed) && ((_previousPos.Speed != _currentPos.Speed)))
                                {
                                    // As in the fixed-wing branch, an already open block only
                                    // moves _blockStart to this fix.
                                    if (_inBlock == true)
                                        _blockStart.CopyFrom(_currentPos);
                                    else
                                    {
                                        if (Config.BlockNotification == cCommon.eNotificationType.Send)
                                            QueueMessage(cCommon.eFalconMessageTypeFromMobile.BlockStart, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, null, null, cCommon.ePriority.Normal);

                                        WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.BlockStart), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);

                                        _reportedBlockStart.CopyFrom(_currentPos);
                                        _reportedTakeoff = new cGPSDatum();
                                        _reportedLanding = new cGPSDatum();
                                        _reportedBlockEnd = new cGPSDatum();

                                        WriteDebugLog("BLOCK START TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);
                                        _inBlock = true;
                                    }
                                }
                                else
                                {
                                    // Each drop through BlockEndSpeed while the block is open
                                    // overwrites _blockEnd with the latest slowdown.
                                    if (_inBlock == true)
                                    {
                                        //handle the block end items
                                        if ((_previousPos.Speed != null) && (_previousPos.Speed >= Config.BlockEndSpeed) && (_currentPos.Speed != null) && (_currentPos.Speed < Config.BlockEndSpeed) && ((_previousPos.Speed != _currentPos.Speed)))
                                            _blockEnd.CopyFrom(_currentPos);
                                    }
                                }
                            }
                        }
                    }

                    // Heli Takeoff
                    if (_inFlight == false && _currentPos.Valid && _previousPos.Valid &&
                        ((_currentPos.Altitude != 0 || _currentPos.Altitude == null) &&
                        (_previousPos.Altitude != 0 || _previousPos.Altitude == null) &&
                        (_currentPos.Altitude - _previousPos.Altitude) > cCommon.HELICOPTER_TAKEOFF_ALTITUDE_CHANGE ||
                        (_previousPos.Speed <= Config.TakeoffSpeed && _currentPos.Speed > Config.TakeoffSpeed)))
                    {
                        //if we are landing we have already flown so we need to send any pending BlockStart/Blockend start times before the takeoff.
                        if (_hasFlown == true)
                        {
                            // The takeoff test above fires when not in flight and either the
                            // altitude rose by more than HELICOPTER_TAKEOFF_ALTITUDE_CHANGE
                            // between the two fixes, or the speed rose through TakeoffSpeed. An
                            // altitude of 0 on either fix fails the altitude path, and so does a
                            // null one, because the lifted difference is null and its comparison
                            // yields false.
                            if ((_blockStart.Time != default(DateTime)) && (_blockEnd.Time != default(DateTime)))
                            {
                                // Here the _reported* block records are stored only when block
                                // notifications are not None, and the messages again use the
                                // stored fixes.
                                if (Config.BlockNotification != cCommon.eNotificationType.None)
                                {
                                    if (Config.BlockNotification == cCommon.eNotificationType.Send)
                                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.BlockEnd, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, false, _blockEnd, null, null, cCommon.ePriority.Normal);

                                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.BlockEnd), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                    _reportedBlockEnd.CopyFrom(_blockEnd);
                                }

                                WriteDebugLog("BLOCK END TRIGGERED (" + _blockEnd.Time + ")", cCommon.eDebugLevels.notification);

                                if (Config.BlockNotification != cCommon.eNotificationType.None)
                                {
                                    if (Config.BlockNotification == cCommon.eNotificationType.Send)
                                        QueueMessage(cCommon.eFalconMessageTypeFromMobile.BlockStart, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, false, _blockStart, null, null, cCommon.ePriority.Normal);

                                    WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.BlockStart), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                                    _reportedBlockStart.CopyFrom(_blockStart);
                                }

                                // These three records start the new cycle empty, so this takeoff's
                                // fix is the only one held in _reportedTakeoff afterwards.
                                _reportedTakeoff = new cGPSDatum();
                                _reportedLanding = new cGPSDatum();
                                _reportedBlockEnd = new cGPSDatum();

                                WriteDebugLog("BLOCK START TRIGGERED (" + _blockStart.Time + ")", cCommon.eDebugLevels.notification);
                            }
                        }

                        if (Config.FlightNotification != cCommon.eNotificationType.None)
                        {
                            if (Config.FlightNotification == cCommon.eNotificationType.Send)
                                QueueMessage(cCommon.eFalconMessageTypeFromMobile.TakeOff, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, null, null, cCommon.ePriority.Normal);

                            WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.TakeOff), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                            _reportedTakeoff.CopyFrom(_currentPos);
                        }

                        // This debug line and the flag updates below run whatever the flight
                        // notification type.
                        WriteDebugLog("HELICOPTER TAKEOFF TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);

                        _hasFlown = true;
                        _inFlight = true;
                        // A new flight starts with no hover in progress, so a hover fix stored
                        // before takeoff cannot be paired with a later hover end.
                        _hoverStart = new cGPSDatum();
                        _inHover = false;
                    }
                }

                // The cruise checks compare the current fix with the old baseline, which is why
                // _previousPosForCruise is replaced only at the end of the method.
                if (Config.CruiseNotification != cCommon.eNotificationType.None)
                {
                    // Climb, descent and course change are tested only on a new baseline while the
                    // phase is Cruise, so each span is judged once.
                    if (_newBaseline && _flightPhase == cCommon.eFlightPhase.Cruise)
                    {
                        // The rate is the altitude change per minute over the baseline span, and a
                        // missing altitude gives NaN, which fails every comparison below. Example:
                        // 3000 to 3150 over 30 s gives 150 / 0.5 = 300.
                        double _rateOfAscent = ((_currentPos.Altitude - _previousPosForCruise.Altitude) ?? double.NaN) / (_currentPos.Time - _previousPosForCruise.Time).TotalMinutes;

                        // The rounded text goes into both the queued message and the data log
                        // entry.
                        string _rateOfChange = Math.Round(_rateOfAscent, 2) + " m/min";

                        WriteDebugLog("Rate of change: " + _rateOfChange + "\r\nCurrent Alt: " + _currentPos.Altitude + "\r\nPrev Alt: " + _previousPosForCruise.Altitude + "\r\nTimeDelta: " + (_currentPos.Time - _previousPosForCruise.Time).TotalMinutes + "\r\nCurrent Time: " + _currentPos.Time + "\r\nPrev Time: " + _previousPosForCruise.Time, cCommon.eDebugLevels.notification);

                        // A threshold of 0 turns the check off; otherwise the rate must exceed it.
                        // Example: threshold 200 and rate 300 triggers.
                        if (Config.RateOfChangeAscent != 0 && _rateOfAscent > Config.RateOfChangeAscent)
                        {
                            if (Config.CruiseNotification != cCommon.eNotificationType.None)
                            {
                                if (Config.CruiseNotification == cCommon.eNotificationType.Send)
                                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.RateOfAscent, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, _rateOfChange, _rateOfChange, cCommon.ePriority.Normal);

                                WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.RateOfAscent), _rateOfChange, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                            }

                            WriteDebugLog("RATE OF ASCENT TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);
                        }

                        // Descent thresholds are positive, so the rate is compared with the
                        // negated value: threshold 200 triggers at -250 but not at -150.
                        if (Config.RateOfChangeDescent != 0 && _rateOfAscent < -Config.RateOfChangeDescent)
                        {
                            if (Config.CruiseNotification != cCommon.eNotificationType.None)
                            {
                                if (Config.CruiseNotification == cCommon.eNotificationType.Send)
                                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.RateOfDescent, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, _rateOfChange, _rateOfChange, cCommon.ePriority.Normal);

                                WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.RateOfDescent), _rateOfChange, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                            }

                            WriteDebugLog("RATE OF DESCENT TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);
                        }

                        // The expression folds the track difference into 0 to 180 degrees.
                        // Example: tracks 350 and 10 give a difference of 340, then 180 - |180 -
                        // 340| = 20, so a threshold of 20 triggers.
                        if (Config.CourseChange != 0 && _previousPosForCruise.Track != null && _currentPos.Track != null && 180 - Math.Abs(180 - Math.Abs(_previousPosForCruise.Track.Value - _currentPos.Track.Value)) >= Config.CourseChange) // the turn's angle, across north too
                        {
                            if (Config.CruiseNotification != cCommon.eNotificationType.None)
                            {
                                if (Config.CruiseNotification == cCommon.eNotificationType.Send)
                                    QueueMessage(cCommon.eFalconMessageTypeFromMobile.ChangeOfCourse, cCommon.eFalconSubMessageTypeFromMobile.None, cCommon.eFalconMessageTypeFromDevice.None, "", true, true, _currentPos, null, null, cCommon.ePriority.Normal);

                                WriteDataLog(MessageTypeToString(cCommon.eFalconMessageTypeFromMobile.ChangeOfCourse), "", IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                            }
                            WriteDebugLog("CHANGE OF COURSE TRIGGERED (" + _currentPos.Time + ")", cCommon.eDebugLevels.notification);
                        }
                    }
                }

                // Between baselines this fix stays put, so slow changes in altitude and track
                // build up over the whole interval before being judged.
                if (_newBaseline)
                    _previousPosForCruise.CopyFrom(_currentPos);
            }
        }

        //************************************************************************
        private static void CheckBluetooth()
        {
            // The polled pairing state is compared with the one stored on the previous call, so
            // the log entries are written only on a change.
            bool _paired = cHardwareAPI.BluetoothPaired;

            // The XOR is true only when the state differs from the previous call's reading.
            if (_bluetoothPaired ^ _paired)
            {
                if (_paired == true)
                {
                    WriteDataLog("BLUETOOTH PAIRED", String.Empty, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                    _led4Bluetooth.State = cCommon.eLED4State.IDLE_ON;

                    // On pairing the LED shows pending data instead of idle when the Bluetooth
                    // queue already has waiting items.
                    if (BluetoothQueue.Waiting > 0)
                        _led4Bluetooth.State = cCommon.eLED4State.DATA_TO_SEND;
                }
                else
                {
                    WriteDataLog("BLUETOOTH DISCONNECTED", String.Empty, IncomingQueue.Size, ReceivedQueue.Size, OutgoingQueue.Size, CompletedQueue.Size, WifiQueueStatus);
                    _led4Bluetooth.State = cCommon.eLED4State.IDLE_OFF;
                    // A disconnect also clears _upgrading.
                    _upgrading = false;
                }
            }
            else
            {
                // While still unpaired the LED is forced back to IDLE_OFF on every call,
                // overriding any other state set on it. While paired it is left as it is.
                if (_paired == false)
                {
                    _led4Bluetooth.State = cCommon.eLED4State.IDLE_OFF;
                }
            }

            // Stored last, so the next call compares against this reading.
            _bluetoothPaired = _paired;
        }
        //************************************************************************
    }
}
