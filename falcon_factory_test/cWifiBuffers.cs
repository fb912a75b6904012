using System;

namespace rendara
{
	/// <summary>
	/// Holds one Wi-Fi exchange: the client's request, the reply built for it, and the times
	/// marking its delivery. Date fields still at DateTime.MinValue mean that step has not happened
	/// yet.
	/// </summary>
	public class cWifiMessage
	{
	    public string ClientAddress;
        public cCommon.eWifiBufferStatus Status;
        public DateTime Received;
        public string Request; // The original request
		public cCommon.eFalconMessageTypeFromDevice RequestType; // The request type
        public string Response;     // The GCS response
        public string[] HighSpeedResponse;
        public DateTime Processed = DateTime.MinValue;  // When the vehicle interface processed it
        public DateTime Expiry = DateTime.MinValue;     // Because GCS locks the queue for sending :s
        public DateTime Acknowledged = DateTime.MinValue;   // Had the ack back from the client - stop sending it!!
        public int RetryCount = 0;
        public int Id = -1;        // Initialised to an invalid message id

        public cWifiMessage(string pClientAddress, cCommon.eWifiBufferStatus pStatus, DateTime pReceived)
	    {
	        ClientAddress = pClientAddress; 
            Request = string.Empty;
            Response = string.Empty;
            HighSpeedResponse = new string[0];

	        // An Id of -1 marks a message that has no id yet; LatestOfType skips such entries.
	        Id = -1;
	        RetryCount = 0;
	        Status = pStatus;
	        Received = pReceived;
	    }

        /// <summary>
        /// Splits the response into chunks of at most 20 characters, with a short hash put in front
        /// first. An empty Response gives an empty array and no hash. For example, 45 characters
        /// after prefixing give parts of 20, 20 and 5.
        /// </summary>
        public string[] ResponseParts
        {
            get
            {
                string lMessage = Response;

                if (lMessage != string.Empty)
                {
                    // Prefix a hash of the response to prevent FC caching: (#13305)
                    lMessage = MsgHashCode(Response) + Response;
                }

                string[] lRetVal = new string[0];
                int lResize = 0;

                while (lMessage != string.Empty)
                {
                    string lPart = lMessage.Substring(0, (lMessage.Length > 20) ? 20 : lMessage.Length);

                    // A remainder of exactly 20 characters takes the else branch, where
                    // Substring(20, 0) is empty and the loop ends.
                    if (lMessage.Length < 20)
                    {
                        lMessage = string.Empty;
                    }
                    else
                    {
                        lMessage = lMessage.Substring(20, (lMessage.Length - 20));
                    }

                    lResize++;
                    // The array grows by one per chunk, so it is copied once per part.
                    Array.Resize(ref lRetVal, lResize);
                    lRetVal[lResize - 1] = lPart;
                }

                return lRetVal;
            }
        }


        /// <summary>
        /// Calculates a hash code for given string
        /// </summary>
        /// <param name="pMessage"></param>
        /// <returns></returns>
        private string MsgHashCode(string pMessage)
        {
            var lSha1 = new System.Security.Cryptography.SHA1Managed();
            var lHash = lSha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(pMessage));
            // Keeps only the first byte of the 20-byte SHA-1 digest, so the prefix changes with
            // the content but stays short.
            Array.Resize(ref lHash, 1);

            return cCommon.ByteArrayToString(lHash);
        }
    }

    /// <summary>
    /// Messages are appended at the end, so later entries are newer. The constructor's pSize slots
    /// start null and added messages go after them, so every scan skips null entries.
    /// </summary>
    public class cWifiIncomingQueue
    {
        private int _queueSize;
        private cWifiMessage[] _queue;
        private bool _locked;

        /// <summary>
        /// Constructor for Wifi Incoming Queue
        /// </summary>
        /// <param name="pSize">Queue size</param>
        public cWifiIncomingQueue(int pSize)
        {
            _queueSize = pSize;
            _queue = new cWifiMessage[pSize];
            _locked = false;
        }

        //--- Properties -----------------------------------------
        public int Size
        {
            get { return _queueSize; }
        }

        /// <summary>
        /// This class never reads the flag. It only has an effect where callers check it.
        /// </summary>
        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; }
        }

        public cWifiMessage[] Queue
        {
            get { return _queue; }
            set { _queue = value; }
        }

        public int Waiting
        {
            get
            {
                int lWaiting = 0;

                for (int i = 0; i < _queue.Length; i++)
                {
                    // Counts only messages in the Processed state.
                    if (_queue[i] != null && _queue[i].Status == cCommon.eWifiBufferStatus.Processed)
                    {
                        lWaiting++;
                    }
                }

                return lWaiting;
            }
        }

        //--- String-indexed property -----------------------------------------
        public cWifiMessage this[string itemKey]
        {
            get
            {
                for (int i = 0; i < _queue.Length; i++)
                {
                    // Matches on the decimal text of Id and the first match wins. A key of "-1"
                    // returns the first message that has no id.
                    if (_queue[i] != null && _queue[i].Id.ToString() == itemKey)
                    {
                        return _queue[i];
                    }
                }

                // Return null if key not found
                return null;
            }
        }

        /// <summary>
        /// Clears the _queue
        /// </summary>
        public void Clear()
        {
            Resize(0);
        }

        /// <summary>
        /// Resizes the _queue to the new size
        /// </summary>
        /// <param name="pNewSize">New size</param>
        private void Resize(int pNewSize)
        {
            Array.Resize(ref _queue, pNewSize);
            // Keeps _queueSize equal to the array length. Array.Resize keeps existing entries and
            // pads new slots with null.
            _queueSize = pNewSize;
        }

        /// <summary>
        /// Remove element from indicated position
        /// </summary>
        /// <param name="pIndex">Position</param>
        public void RemoveAt(int pIndex)
        {
            // An out-of-range index is ignored. GetUpperBound(0) is Length - 1, so on an empty
            // queue it is -1 and every index is rejected.
            if (pIndex < 0 || pIndex > _queue.GetUpperBound(0))
            {
                return;
            }

            // Shifts later entries down one place, then drops the duplicated last slot. Removing
            // index 1 from [a,b,c] gives [a,c].
            for (int i = pIndex; i < _queue.GetUpperBound(0); i++)
            {
                _queue[i] = _queue[i + 1];
            }

            Resize(_queue.GetUpperBound(0));
        }

        /// <summary>
        /// Add new message to the queue
        /// </summary>
        /// <param name="pMessage">New message</param>
        public void AddMessage(cWifiMessage pMessage)
        {
            try
            {
                Resize(_queueSize + 1);
                // Resize has already raised _queueSize, so this index is the new last slot. A
                // failure is only logged, so the caller is not told.
                _queue[_queueSize - 1] = pMessage;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERR: Add Wifi message failed: " + e);
            }
        }

        /// <summary>
        /// Return the timestamp of the most recently received message of the given type
        /// </summary>
        /// <param name="pType"></param>
        public DateTime LatestOfType(cCommon.eFalconMessageTypeFromDevice pType)
        {
            // Scans from the end so the most recently appended message of the type wins.
            // DateTime.MinValue means none was found.
            for (int lLoop = _queue.Length - 1; lLoop >= 0; lLoop--)
            {
                if (_queue[lLoop] != null && _queue[lLoop].Id != -1 && _queue[lLoop].RequestType == pType)
                {
                    Console.WriteLine("WIFI: found message " + _queue[lLoop].Id + " of type " + pType + " with timestamp " + _queue[lLoop].Received);
                    return _queue[lLoop].Received;
                }
            }
            return DateTime.MinValue;
        }
    }
}
