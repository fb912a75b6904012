using System;
using System.Security.Cryptography;
using System.Text;

namespace rendara
{
    public class cWifiMessage
    {
        public string ClientAddress;  
        public cCommon.eWifiBufferStatus Status; //  buffer status
        public DateTime Received;           // date/time message received
        public string Request;              // request message
        public cCommon.eFalconMessageTypeFromDevice RequestType;   // type of request message
        public string Response;             // response message
        public string[] HighSpeedResponse;  // array of response messages for LHS file transfer
        /// <summary>
        /// MinValue means this time has not been set yet.
        /// </summary>
        public DateTime Processed = DateTime.MinValue;    // date/time message processed
        public DateTime Expiry = DateTime.MinValue;       // date/time until which this response is required
        public DateTime Acknowledged = DateTime.MinValue; // date/time until the response was acknowledged
        public int RetryCount;              // number of times that a response was resent
        public int Id;                      // ref to filename and therefore Event id, request[0]

        public cWifiMessage(string pClientAddress, cCommon.eWifiBufferStatus pStatus, DateTime pReceived)
        {
            ClientAddress = pClientAddress;
            Request = string.Empty;
            Response = string.Empty;
            HighSpeedResponse = new string[0];
            // -1 means no Id has been assigned.
            Id = -1;
            RetryCount = 0;
            Status = pStatus;
            Received = pReceived;
        }

        /// <summary>
        /// Prefixes the response with its hash and cuts it into 20-character parts; the last part
        /// may be shorter. E.g. a 45-character prefixed string gives parts of 20, 20 and 5. An
        /// empty Response gives no parts.
        /// </summary>
        public string[] ResponseParts
        {
            get
            {
                string lResponse = Response;
                if (lResponse != string.Empty)
                {
                    lResponse = MsgHashCode(Response) + Response;
                }
                string[] lParts = new string[0];
                int lCount = 0;
                while (lResponse != string.Empty)
                {
                    string lPart = lResponse.Substring(0, (lResponse.Length <= 20 ? lResponse.Length : 20));
                    // A remainder of exactly 20 is taken whole, so no empty trailing part is
                    // produced.
                    if (lResponse.Length < 20)
                    {
                        lResponse = string.Empty;
                    }
                    else
                    {
                        lResponse = lResponse.Substring(20, lResponse.Length - 20);
                    }
                    lCount++;
                    Array.Resize(ref lParts, lCount);
                    lParts[lCount - 1] = lPart;
                }
                return lParts;
            }
        }
        private string MsgHashCode(string pMessage)
        {
            SHA1Managed algorithm = new SHA1Managed();
            // Characters outside ASCII are encoded as '?' before hashing.
            byte[] hashResult = algorithm.ComputeHash(Encoding.ASCII.GetBytes(pMessage));
            // Only the first hash byte is kept, so many different messages share the same prefix.
            Array.Resize(ref hashResult, 1);
            return cCommon.ByteArrayToString(hashResult);
        }
    }
}
