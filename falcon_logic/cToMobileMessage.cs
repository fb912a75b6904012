/*
 * Holds one message received for the mobile unit. The constructor records status, forward name,
 * length and receive time, and DecodeMessage later fills in the type, raw bytes and text from a
 * comma-separated line and marks the message Read.
 */
using System;

namespace rendara
{
    public class cToMobileMessage
    {
        public cCommon.eReceiveStatus Status;
        public cCommon.eFalconMessageTypeToMobile MessageType;
        public string ForwardMessageName;
        public DateTime Received;
        public DateTime Read;
        public int Length;
        public byte[] RawData;
        public string ReceivedData;
        public string Message;
        public int SIN = cCommon.SIN;
        public int SatelliteLength;
        //Constructor for received
        public cToMobileMessage(cCommon.eReceiveStatus pStatus,  string pForwardMessageName, int pLength, DateTime pReceived)
        {
            Status = pStatus;
            ForwardMessageName = pForwardMessageName;
            Length = pLength;
            Received = pReceived;
        }
        /// <summary>
        /// True only for Configuration messages.
        /// </summary>
        public bool UserGenerated
        {
            get
            {
                if (MessageType == cCommon.eFalconMessageTypeToMobile.Configuration)
                {
                    return true;
                }
                else
                { return false; }
            }
        }

        public void DecodeMessage(string pRawData)
        {
            //2018-05-03 - Merged L and S
            string _message = string.Empty;
            if (pRawData != null && pRawData.Length >= 0 && pRawData.Contains(","))
            {
                string[] _data = pRawData.Split(',');
                // Decoding happens only when the line has at least eight fields and field 3 is
                // exactly "128". Otherwise Message stays empty and MessageType keeps its previous
                // value.
                if (_data.Length > 7 && _data[3] == "128")
                {
                    SatelliteLength = Convert.ToInt32(_data[5]);
                    string _rawString = _data[7];
                    RawData = cCommon.StringToByteArray(_rawString);
                    bool _compressed = false;
                    // Field 7 is hex text whose first byte packs the compression flag and the
                    // type: "0B" is 11, which means compressed with type 5.
                    int _messageType = int.Parse(_rawString.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    _compressed = ((_messageType & 1) == 1); //Least significant bit is the compression flag
                    _messageType >>= 1; //Shift off the compression flag;
                    _rawString = _rawString.Substring(2); // Cut off the message type.
                    // Each further pair of hex digits becomes one char. An odd digit count or a
                    // non-hex pair throws, and no handler here catches it.
                    for (int b = 0; b < _rawString.Length; b += 2)
                    {
                        _message += Convert.ToChar(int.Parse(_rawString.Substring(b, 2), System.Globalization.NumberStyles.HexNumber));
                    }
                    //2018-11-14
                    MessageType = (cCommon.eFalconMessageTypeToMobile)_messageType;
                    if (_compressed) 
                    { 
                        // Decompression runs on the text after the hex pairs have been converted
                        // to chars.
                        _message = cLogicLayer.Decompress(_message);
                    }
                }
            }
            // Runs whether or not decoding happened, so even an unparsed line is marked Read and
            // kept whole in ReceivedData.
            Status = cCommon.eReceiveStatus.Read;
            ReceivedData = pRawData;
            Message = _message;

            cLogicLayer.WriteDebugLog("Decoded Message " + MessageType.ToString() + " - " + Message, cCommon.eDebugLevels.mobilemessage);
        }
    }
}
