/*
 * Holds request and response message records and a growable array of them. A cBluetoothMessage
 * carries the request, its type, the response, and timing and retry fields. It can split its
 * response into 20-character parts prefixed by a short hash. cBluetoothIncomingQueue appends
 * messages one at a time by resizing its array, counts those waiting for a response, looks them up
 * by Id and finds the newest receipt time of a given request type.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace rendara
{
    public class cBluetoothMessage
    {
        public cCommon.eBluetoothBufferStatus Status; //  buffer status
        public DateTime Received;           // date/time message received
        public string Request;              // request message
        public cCommon.eFalconMessageTypeFromDevice RequestType;   // type of request message
        public string Response;             // response message
        public DateTime Processed = DateTime.MinValue;    // date/time message processed
        public DateTime Expiry = DateTime.MinValue;       // date/time until which this response is required
        public DateTime Acknowledged = DateTime.MinValue; // date/time until the response was acknowledged
        public int RetryCount;              // number of times that a response was resent
        public int Id;                      // ref to filename and therefore Event id, request[0]

        /// <summary>
        /// Id starts at -1, which LatestOfType treats as not yet set; Request and Response start
        /// empty.
        /// </summary>
        public cBluetoothMessage(cCommon.eBluetoothBufferStatus pStatus, DateTime pReceived)
        {
            Request = string.Empty;
            Response = string.Empty;
            Id = -1;
            RetryCount = 0;
            Status = pStatus;
            Received = pReceived;
        }

        /// <summary>
        /// Prefixes a non-empty Response with its MsgHashCode, then cuts the result into
        /// 20-character pieces, the last one possibly shorter. E.g. a 45-character prefixed string
        /// gives parts of 20, 20 and 5, and exactly 40 characters give two parts. An empty Response
        /// gives an empty array and no hash.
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
                    // When exactly 20 characters remain, the else branch takes Substring(20, 0),
                    // which is empty and ends the loop.
                    string lPart = lResponse.Substring(0, (lResponse.Length <= 20 ? lResponse.Length : 20)); 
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
        /// <summary>
        /// Keeps only the first byte of the 20-byte SHA-1 digest of the message's ASCII bytes,
        /// formatted by cCommon.ByteArrayToString.
        /// </summary>
        private string MsgHashCode(string pMessage)
        {
            SHA1Managed algorithm = new SHA1Managed();
            byte[] hashResult = algorithm.ComputeHash(Encoding.ASCII.GetBytes(pMessage));
            Array.Resize(ref hashResult, 1);
            return cCommon.ByteArrayToString(hashResult);
        }
    }

    /// <summary>
    /// Grows by one slot per AddMessage. Waiting, the indexer and LatestOfType read fields of every
    /// slot, so each slot must hold a message, including any slots pre-sized by the constructor.
    /// </summary>
    public class cBluetoothIncomingQueue
    {
        private int _queueSize;
        private cBluetoothMessage[] _queue;
        private bool _locked;

        public cBluetoothIncomingQueue(int pSize)
        {
            _queueSize = pSize;
            _queue = new cBluetoothMessage[pSize];
            _locked = false;
        }

        public int Size { get { return _queueSize; } }

        /// <summary>
        /// Only stored; nothing in this class reads it.
        /// </summary>
        public bool Locked { get { return _locked; } set { _locked = value; } }

        public cBluetoothMessage[] Queue { get { return _queue; } set { _queue = value; } }

        public int Waiting
        {
            get
            {
                int lElement = 0;
                int lWaiting = 0;

                for (; lElement < _queue.Length; lElement++)
                {
                    if (_queue[lElement].Status == cCommon.eBluetoothBufferStatus.waitingforresponse)
                    {
                        lWaiting++;
                    }
                }
                return lWaiting;
            }
        }

        public cBluetoothMessage this[string itemKey]
        {
            get
            {
                for (int lElement = 0; lElement < _queue.Length; lElement++)
                {
                    // Compares the Id as text, so the key "7" finds Id 7. The first match is
                    // returned, or null if there is none.
                    if (_queue[lElement].Id.ToString() == itemKey)
                        return _queue[lElement];
                }
                return null;
            }
        }

        /// <summary>
        /// Shrinks the array to zero length and sets Size to 0.
        /// </summary>
        public void Clear()
        {
            Resize(0);
        }

        private void Resize(int pNewSize)
        {
            Array.Resize(ref _queue, pNewSize);
            _queueSize = pNewSize;
        }

        public void AddMessage(cBluetoothMessage pMessage)
        {
            try
            {
                // Resize also updates _queueSize, so the new message goes into the last slot.
                // Failures are logged to the console and not rethrown.
                Resize(_queueSize + 1);
                _queue[_queueSize - 1] = pMessage;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERR: Add BT message failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Scans from the last slot backwards, so the most recently appended message of the type
        /// wins. Messages with Id -1 are skipped, and DateTime.MinValue means none was found.
        /// </summary>
        public DateTime LatestOfType(cCommon.eFalconMessageTypeFromDevice pType)
        {
            for (int i = _queue.Length - 1; i >= 0; i--)
            {
                if ((_queue[i].Id != -1) && (_queue[i].RequestType == pType))
                {
                    cLogicLayer.WriteDebugLog("BT: found message " + _queue[i].Id.ToString() + " of type " + pType.ToString() + " with timestamp " + _queue[i].Received.ToString(), cCommon.eDebugLevels.Bluetooth);
                    return _queue[i].Received;
                }
            }
            return DateTime.MinValue;
        }
    }
}
