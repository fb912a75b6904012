/*
 * Builds one outbound message from the mobile unit and packs it into bytes for transmission. The
 * constructor stores every field, assigns a random eight-letter MessageID and then calls
 * EncodeMessage. EncodeMessage writes a header byte, then an optional 16-byte packed position from
 * EncodePosition, then a payload from EncodeVoltage, EncodeGForce, EncodeMarker or
 * cCommon.StringToByteArray, depending on the type. Only the Position and Data setters re-encode,
 * so assigning public fields such as MessageType, FlightPhase or AlertMode after construction
 * leaves EncodedMessage as it was. ValidMessage then judges the result from its length and the
 * position flags.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace rendara
{
    public class cFromMobileMessage
    {
        /// <summary>
        /// Shared by all instances; GenerateMessageID locks on it because System.Random is not
        /// thread-safe.
        /// </summary>
        private static readonly System.Random _rand = new System.Random();

        public cCommon.eTransmitStatus Status;
        public cCommon.ePriority Priority;
        public cCommon.eFalconMessageTypeFromMobile MessageType;
        public cCommon.eFalconSubMessageTypeFromMobile SubMessageType;
        public cCommon.eFalconMessageTypeFromDevice OriginalMessageType;
        public string MessageID = string.Empty;
        public string BTID;
        public string SystemID;
        public DateTime Queued;
        public DateTime Completed;
        public bool NeedsPosition;
        public bool HasPosition;
        /// <summary>
        /// Starts as an empty datum so the constructor can call CopyFrom on it; a null pPosition
        /// leaves it empty.
        /// </summary>
        private cGPSDatum _position = new cGPSDatum();
        public double SecondsSinceStart;
        public int TxAttempts;
        public string Message;
        private string _data;
        private byte[] _encodedMessage;
        /// <summary>
        /// Read from cCommon.SIN once, when the instance is created.
        /// </summary>
        public int SIN = cCommon.SIN;
        public cCommon.eFlightPhase FlightPhase;
        public bool AlertMode;
        public bool Acknowledged;
        //2017-05-29 - Satellite messaging
        public int SatelliteLength;
        public int AcknowledgedBytes;

        public cFromMobileMessage(cCommon.eTransmitStatus pStatus, cCommon.ePriority pPriority,
            cCommon.eFalconMessageTypeFromMobile pMessageType, cCommon.eFalconSubMessageTypeFromMobile pSubMessageType, cCommon.eFalconMessageTypeFromDevice pOriginalMessageType,
            string pDeviceMsgID, DateTime pQueued, DateTime pCompleted, bool pNeedsPosition, bool pHasPosition,
            cGPSDatum pPosition, double pSecondsSinceStart, string pMessage, string pData,
            cCommon.eFlightPhase pFlightPhase, bool pAlertMode, bool pAcknowledged)
        {
            Status = pStatus;
            Priority = pPriority;
            MessageType = pMessageType;
            SubMessageType = pSubMessageType;
            // GenerateMessageID assigns MessageID itself as well as returning it, so calling it
            // again later gives the message a new ID.
            MessageID = GenerateMessageID();
            OriginalMessageType = pOriginalMessageType;
            SystemID = string.Empty;
            BTID = pDeviceMsgID;
            Queued = pQueued;
            Completed = pCompleted;
            NeedsPosition = pNeedsPosition;
            HasPosition = pHasPosition;
            // Fills the message's own datum instead of keeping the caller's instance; the Position
            // setter, by contrast, stores the given reference.
            if (pPosition != null) { _position.CopyFrom(pPosition); }
            SecondsSinceStart = pSecondsSinceStart;
            TxAttempts = 0;
            Message = pMessage;
            _data = pData;
            //2018-01-16
            FlightPhase = pFlightPhase;
            AlertMode = pAlertMode;
            Acknowledged = pAcknowledged;

            SatelliteLength = 0;
            AcknowledgedBytes = 0;

            // Encoding has to come after every assignment above, because EncodeMessage reads
            // MessageType, Data, the position, FlightPhase, AlertMode and Acknowledged.
            cLogicLayer.WriteDebugLog("Encoding message from constructor.", cCommon.eDebugLevels.mobilemessage);
            // Convert message to an array for sending
            _encodedMessage = EncodeMessage();
        }
        /// <summary>
        /// True only for alert, alert cancel, the two text types, marker and EctmData; every other
        /// type counts as not user generated.
        /// </summary>
        public bool UserGenerated
        {
            get
            {
                if (MessageType == cCommon.eFalconMessageTypeFromMobile.Alert ||
                    MessageType == cCommon.eFalconMessageTypeFromMobile.AlertCancel ||
                    //2018-03-18
                    MessageType == cCommon.eFalconMessageTypeFromMobile.TXT ||
                    MessageType == cCommon.eFalconMessageTypeFromMobile.TXTOnly ||
                    MessageType == cCommon.eFalconMessageTypeFromMobile.Marker ||
                    MessageType == cCommon.eFalconMessageTypeFromMobile.EctmData)
                {
                    return true;
                }
                else
                { return false; }
            }
        }
        public byte[] EncodedMessage { get { return _encodedMessage; } set { _encodedMessage = value; } }
        public cGPSDatum Position
        {
            get { return _position; }
            set
            {
                // Assigning null makes EncodeMessage skip the position block, and it makes
                // PositionAge throw a NullReferenceException.
                _position = value;
                cLogicLayer.WriteDebugLog("Encoding message from position change.", cCommon.eDebugLevels.mobilemessage);
                EncodedMessage = EncodeMessage();
            }
        }
        /// <summary>
        /// Seconds from the fix time to Queued, rounded by Convert.ToInt32: a fix taken 90.4 s
        /// before queuing gives 90. A fix time later than Queued gives a negative age.
        /// </summary>
        public int PositionAge
        { get { return Convert.ToInt32((Queued - _position.Time).TotalSeconds); } }
        public string Data
        {
            get { return _data; }
            set
            {
                // Clear out message when any portion of it changes;
                _data = value;
                cLogicLayer.WriteDebugLog("Encoding message from data change.", cCommon.eDebugLevels.mobilemessage);
                EncodedMessage = EncodeMessage();
            }
        }
        public bool ValidMessage
        { get
            {
                // HasPosition is a separate flag and is not derived from Position.Valid, so this
                // passes whenever both flags are true, whether or not the position block was
                // encoded. A successful encode always has at least the header byte, so a length of
                // zero means EncodeMessage threw.
                bool _encodedOK = (EncodedMessage.Length > 0 && ((NeedsPosition && HasPosition) || (!NeedsPosition) ));
                if (!_encodedOK)
                { cLogicLayer.WriteDebugLog("Message " + MessageID.ToString() + " is not valid. [" + NeedsPosition.ToString() + ";" + HasPosition.ToString() + "]", cCommon.eDebugLevels.normal); }
                return _encodedOK;
            }
        }
        
        /// <summary>
        /// Produces eight letters from 'a' (code 97) to 'z', since Next(0, 26) returns 0 to 25.
        /// That gives 26^8, about 2.1 x 10^11, possible IDs, and no check is made against the IDs
        /// of other messages.
        /// </summary>
        public string GenerateMessageID()
        {
            string _messageID = string.Empty;
            lock (_rand)
            {
                for (int r = 0; r < 8; r++)
                {
                    int _charIndex = _rand.Next(0, 26);
                    _messageID += (char)(97 + _charIndex);
                }
            }
            MessageID = _messageID;
            return _messageID;
        }
        /// <summary>
        /// Any exception in here, such as a payload string that is not a number or a value that
        /// overflows Convert.ToByte, is written to the console and becomes an empty array, which
        /// ValidMessage rejects.
        /// </summary>
        private byte[] EncodeMessage()
        {
            byte[] _message = new byte[1];
            try
            {
                int _tempMessageType = 0;
                // Only the low five bits of the type are kept, in bits 3-7: type 5 gives 5 << 3 =
                // 40, and type 37 would encode the same as 5.
                _tempMessageType += (Convert.ToInt32(MessageType) & 31) << 3;
                _message[0] = System.Convert.ToByte(_tempMessageType);
                int _length = 0;
                // A position that is missing or not Valid is left out even when NeedsPosition is
                // true.
                if (NeedsPosition && Position != null  && Position.Valid)
                {
                    byte[] _positionBytes = EncodePosition();
                    // EncodePosition always returns 16 bytes, even after an exception, so reaching
                    // this test means the block is appended at index 1.
                    if (_positionBytes.GetUpperBound(0) >= 0)
                    {
                        _length = _message.GetUpperBound(0) + 1;
                        Array.Resize(ref _message, _length + _positionBytes.GetUpperBound(0) + 1);
                        _positionBytes.CopyTo(_message, _length);
                    }
                }
                byte[] _messageBytes;
                //Check for specific message types
                //2018 - Pass TXT in as is
                  switch(MessageType)
                    {
                    case cCommon.eFalconMessageTypeFromMobile.LowVoltage:
                           _messageBytes = EncodeVoltage(Data);
                           break;
                       case cCommon.eFalconMessageTypeFromMobile.ExcessG:
                       case cCommon.eFalconMessageTypeFromMobile.ExcessGNegative:
                           _messageBytes = EncodeGForce(Data);
                           break;
                    //2018-04-04
                    case cCommon.eFalconMessageTypeFromMobile.Marker:
                        _messageBytes = EncodeMarker(Data);
                        break;
                    //2018-05-04
                    case cCommon.eFalconMessageTypeFromMobile.SubTypedMessage:
                        // The subtype is written as at least two decimal digits in front of Data:
                        // subtype 7 with "ABC" becomes "07ABC", and subtype 100 gives three
                        // digits.
                        _messageBytes = cCommon.StringToByteArray(((int)this.SubMessageType).ToString("00") + Data);
                        break;
                    default:
                           _messageBytes = cCommon.StringToByteArray(Data);
                           break;
                   }

                //Message 2 is written after position - check if there is any data 
                if (_messageBytes.Length > 0)
                {
                    // A 3-byte payload goes at indexes 1-3 without a position block and at 17-19
                    // with one; an empty payload leaves a 1- or 17-byte message.
                    _length = _message.GetUpperBound(0) + 1;
                    Array.Resize(ref _message, _length + _messageBytes.GetUpperBound(0) + 1);
                    _messageBytes.CopyTo(_message, _length);
                }
                cLogicLayer.WriteDebugLog("MSG: Encoded message " + MessageID.ToString() + "\r\nType: " + MessageType + "\r\n" +
                    ((Position == null) ? "No position" :
                        ("Time: " + Position.Time.ToString() + "\r\nLat: " + Position.Latitude.ToString() + "\r\nLng: " + Position.Longitude.ToString() +
                        "\r\nSpd: " + Position.Speed.ToString() + "\r\nAlt: " + Position.Altitude.ToString() + "\r\nTrk: " + Position.Track.ToString() +
                        "\r\nDOP: " + Position.DOP.ToString() + "\r\n#Sat: " + Position.NumberOfSatellites.ToString() + "\r\nFix: " +
                        ((Position.FixType != 0) ? Position.FixType.ToString() : string.Empty))) +
                    "\r\nStat: " + FlightPhase + "\r\nData: " + Data + "\r\nNeedPos: " + NeedsPosition.ToString() + "\r\nHasPos: " + 
                    HasPosition.ToString() + "\r\nRAW: " + cCommon.ByteArrayToString(_message), cCommon.eDebugLevels.mobilemessage);
                return _message;
            }
            catch(Exception eException)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " cFromMobileMessage.EncodeMessage error: " + eException.ToString());
                return new byte[0];
            }
        }
        /// <summary>
        /// Packs the position into 16 bytes of bit fields that cross byte boundaries. The time
        /// comes first as hour, minute and second. Latitude and longitude follow, each as degrees,
        /// minutes, seconds and hundredths of a second plus a sign flag. Then come altitude, speed,
        /// track, DOP in tenths, the Valid flag, the satellite count, the flight phase, AlertMode
        /// and Acknowledged. _byteNumberDebug names the last finished byte in the error line, and
        /// the partly filled array is still returned.
        /// </summary>
        private byte[] EncodePosition()
        {
            byte[] _position = new byte[16];
            int _byteNumberDebug = -1;
            try
            {
                int _fieldValue = 0;
                //byte 0
                _fieldValue = Position.Time.Hour & 31; //First byte contains hours and first three bits of minutes
                _fieldValue += (Position.Time.Minute & 7) << 5;
                _position[0] = System.Convert.ToByte(_fieldValue);
                _byteNumberDebug = 0;
                //byte 1 - last three bits of Minute, all 6 bits of seconds
                _fieldValue = (Position.Time.Minute >> 3) & 7;
                _fieldValue += (Position.Time.Second & 31) << 3;
                _position[1] = System.Convert.ToByte(_fieldValue);
                _byteNumberDebug = 1;
                //Encode Latitude
                //First encode to Degrees, Minutes, .01 minutes
                int _intLatDegrees = System.Convert.ToInt32(System.Math.Abs(System.Math.Truncate(Position.Latitude)));
                double _dblDegrees = System.Math.Abs(Position.Latitude - System.Math.Truncate(Position.Latitude));
                double _dblMinutes = _dblDegrees * 60;
                _dblDegrees = System.Math.Truncate(_dblDegrees * 60);
                _dblMinutes -= _dblDegrees;
                double _dblTenthOfMinutes = _dblMinutes * 60;
                _dblMinutes = System.Math.Truncate(_dblMinutes * 60);
                _dblTenthOfMinutes -= _dblMinutes;
                _dblTenthOfMinutes = System.Math.Floor(_dblTenthOfMinutes * 100);
                // Byte 2 holds second bit 5 in bit 0 and the hundredths (0-99, which fits 7 bits)
                // in bits 1-7.
                _fieldValue = (Position.Time.Second & 63) >> 5; //Position seconds in previous block, now shifted 5 to grab last bit of 6-bit number
                _fieldValue += (System.Convert.ToInt32(_dblTenthOfMinutes) & 127) << 1;
                _position[2] = System.Convert.ToByte(_fieldValue); //4
                //3 more bytes
                _byteNumberDebug = 2;
                // Byte 3 holds the seconds in bits 0-5 and minute bits 0-1 in bits 6-7; byte 4
                // then takes minute bits 2-5 and degree bits 0-3.
                _fieldValue = System.Convert.ToInt32(_dblMinutes) & 63;
                _fieldValue += (System.Convert.ToInt32(_dblDegrees) & 3) << 6;
                _position[3] = System.Convert.ToByte(_fieldValue);   //5
                _byteNumberDebug = 3;
                _fieldValue = (System.Convert.ToInt32(_dblDegrees) & 63) >> 2;
                _fieldValue += (_intLatDegrees & 15) << 4;
                _position[4] = System.Convert.ToByte(_fieldValue);   //6
                _byteNumberDebug = 4;
                // Byte 5 takes degree bits 4-6 in bits 0-2 and a flag in bit 3 for latitude at or
                // below zero, so exactly 0 also sets it. Its bits 4-7 receive longitude hundredths
                // bits 0-3 below.
                _fieldValue = (_intLatDegrees & 127) >> 4;
                if (Position.Latitude <= 0) { _fieldValue += 8; }
                //Longitude - first encode to Degrees, Minutes, .01 minutes
                int _intLongDegrees = System.Convert.ToInt32(System.Math.Abs(System.Math.Truncate(Position.Longitude)));
                _dblDegrees = System.Math.Abs(Position.Longitude - System.Math.Truncate(Position.Longitude));
                _dblMinutes = _dblDegrees * 60;
                _dblDegrees = System.Math.Truncate(_dblDegrees * 60);
                _dblMinutes -= _dblDegrees;
                _dblTenthOfMinutes = _dblMinutes * 60;
                _dblMinutes = System.Math.Truncate(_dblMinutes * 60);
                _dblTenthOfMinutes -= _dblMinutes;
                _dblTenthOfMinutes = System.Math.Floor(_dblTenthOfMinutes * 100);
                _fieldValue += (System.Convert.ToInt32(_dblTenthOfMinutes) & 15) << 4;
                _position[5] = System.Convert.ToByte(_fieldValue);   //7
                _byteNumberDebug = 5;
                // Byte 6 holds hundredths bits 4-6 and seconds bits 0-4. Byte 7 holds seconds bit
                // 5, the minutes in bits 1-6 and degree bit 0. Byte 8 holds degree bits 1-7,
                // enough for 180, plus a flag in bit 7 for longitude at or below zero.
                _fieldValue = (System.Convert.ToInt32(_dblTenthOfMinutes) & 127) >> 4;
                _fieldValue += (System.Convert.ToInt32(_dblMinutes) & 31) << 3;
                _position[6] = System.Convert.ToByte(_fieldValue);   //8
                _byteNumberDebug = 6;
                _fieldValue = (System.Convert.ToInt32(_dblMinutes) & 63) >> 5;
                _fieldValue += (System.Convert.ToInt32(_dblDegrees) & 63) << 1;
                _fieldValue += (_intLongDegrees & 1) << 7;
                _position[7] = System.Convert.ToByte(_fieldValue);   //9
                _byteNumberDebug = 7;
                _fieldValue = (_intLongDegrees & 255) >> 1;
                if (Position.Longitude <= 0) { _fieldValue += 128; }
                _position[8] = System.Convert.ToByte(_fieldValue);   //A
                _byteNumberDebug = 8;
                //altitude
                _fieldValue = System.Convert.ToInt32(Position.Altitude ?? 0) & 255;
                _position[9] = System.Convert.ToByte(_fieldValue);
                _byteNumberDebug = 9;
                _fieldValue = (System.Convert.ToInt32(Position.Altitude ?? 0) & 65535) >> 8;
                _position[10] = System.Convert.ToByte(_fieldValue);
                _byteNumberDebug = 10;
                //speed
                _fieldValue = (System.Convert.ToInt32(Position.Speed ?? 0) & 255);
                _position[11] = System.Convert.ToByte(_fieldValue);   //D
                _byteNumberDebug = 11;
                _fieldValue = (System.Convert.ToInt32(Position.Speed ?? 0) & 2047) >> 8;
                _fieldValue += (System.Convert.ToInt32(Position.Track ?? 0) & 31) << 3;
                _position[12] = System.Convert.ToByte(_fieldValue);    //E
                _byteNumberDebug = 12;
                _fieldValue = (System.Convert.ToInt32(Position.Track ?? 0) & 511) >> 5;
                // DOP is multiplied by 10 and floored, so 1.27 becomes 12. Its bits 0-3 fill the
                // top of byte 13 and bit 4 goes to bit 0 of byte 14.
                _fieldValue += (System.Convert.ToInt32(System.Math.Floor((Position.DOP ?? 0) * 10)) & 31 & 15) << 4;
                _position[13] = System.Convert.ToByte(_fieldValue);    //F
                _byteNumberDebug = 13;
                _fieldValue = (System.Convert.ToInt32(System.Math.Floor((Position.DOP ?? 0) * 10)) & 31) >> 4;
                // Byte 14 also holds Valid in bit 1, the satellite count masked to 5 bits in bits
                // 2-6 and flight phase bit 0 in bit 7. Byte 15 holds flight phase bits 1-4,
                // AlertMode in bit 4 and Acknowledged in bit 5.
                if (Position.Valid) { _fieldValue += 2; }
                _fieldValue += (System.Convert.ToInt32(Position.NumberOfSatellites ?? 0) & 31) << 2;
                _fieldValue += (System.Convert.ToInt32(FlightPhase) & 1) << 7;
                _position[14] = System.Convert.ToByte(_fieldValue);    //10
                _byteNumberDebug = 14;
                _fieldValue = (System.Convert.ToInt32(FlightPhase) & 31) >> 1;
                if (AlertMode) { _fieldValue += 16; }
                if (Acknowledged) { _fieldValue += 32; }
                _position[15] = System.Convert.ToByte(_fieldValue);    //11
                _byteNumberDebug = 15;
                cLogicLayer.WriteDebugLog("MSG: Encoded position " + cCommon.ByteArrayToString(_position), cCommon.eDebugLevels.mobilemessage);

                return _position;
            }
            catch(Exception eException)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " cFromMobileMessage.EncodePosition [" + _byteNumberDebug.ToString() + "] error: " + eException.ToString());
                return _position;
            }
        }
        //2018-04-10
        private byte[] EncodeVoltage(string pVoltage)
        {
            byte[] _voltage = new byte[1];
            // Voltage is stored in floored tenths, so "12.5" gives 125. A value of 25.6 or more, a
            // negative value or non-numeric text throws, and EncodeMessage turns that into an
            // empty message.
            _voltage[0] = Convert.ToByte(Math.Floor(System.Convert.ToDouble(pVoltage) * 10));
            return _voltage;
        }
        /// <summary>
        /// The sign goes in bit 0 and the magnitude in floored tenths in bits 1-7, so "-2.5" gives
        /// 1 + (25 &lt;&lt; 1) = 51. Tenths above 127 overflow Convert.ToByte.
        /// </summary>
        private byte[] EncodeGForce(string pGForce)
        {
            byte[] _gforce = new byte[1];
            int _fieldValue = 0;
            if (System.Convert.ToDouble(pGForce) < 0)
            { _fieldValue += 1; }
            _fieldValue += (Convert.ToInt32(Math.Floor(Math.Abs(Convert.ToDouble(pGForce) * 10)))) << 1;
            _gforce[0] = Convert.ToByte(_fieldValue);
            return _gforce;
        }
        //2018-04-03
        private byte[] EncodeMarker(string pMarkerNumber)
        {
            // The marker text must parse as an integer from 0 to 255, or the conversion throws.
            byte[] _marker = new byte[1];
            _marker[0] = Convert.ToByte(Convert.ToInt32(pMarkerNumber));
            return _marker;
        }
    }
}
