/*
 * Keeps messages in an array ordered by priority, highest first, and by queue time within one
 * priority. AddMessage grows the array by one and shifts later entries to insert in order.
 * RemoveMessage finds an entry by MessageID, and RemoveAt closes the gap and shrinks the array.
 * The string indexer finds an entry by MessageID text, and Locked is stored for callers but not
 * read here.
 */
using System;
using System.Collections.Generic;

namespace rendara
{
    public class cFromMobileMessageQueue
    {
        private int _queueSize;
        private cFromMobileMessage[] _queue;
        private bool _locked;

        public cFromMobileMessageQueue(int pSize)
        {
            _queueSize = pSize;
            _queue = new cFromMobileMessage[pSize];
            _locked = false;
        }

        public int Size { get { return _queueSize; } }

        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; }
        }

        public cFromMobileMessage[] Queue
        {
            get { return _queue; }
            set { _queue = value; }
        }

        /// <summary>
        /// GetUpperBound(0) is Length - 1, so a miss leaves lElement at Length and returns null.
        /// </summary>
        public cFromMobileMessage this[string pMsgID]
        {
            get
            {
                int lElement = 0;
                for (; lElement <= _queue.GetUpperBound(0); lElement++)
                {
                    if (_queue[lElement].MessageID.ToString() == pMsgID)
                        break;
                }
                if (lElement <= _queue.GetUpperBound(0))
                    return _queue[lElement];
                else
                    return null;
            }
        }

        public void Resize(int pNewSize)
        {
            Array.Resize(ref _queue, pNewSize);
            _queueSize = pNewSize;
        }

        /// <summary>
        /// Shifts every later entry down one slot and then drops the last slot; e.g. [A, B, C] with
        /// index 1 becomes [A, C, C] and then [A, C].
        /// </summary>
        public void RemoveAt(int pIndex)
        {
            if (pIndex > _queue.GetUpperBound(0) + 1)
                return;

            for (; pIndex < _queue.GetUpperBound(0); pIndex++)
            {
                _queue[pIndex] = _queue[pIndex + 1];
            }
            Resize(_queue.GetUpperBound(0));
        }

        /// <summary>
        /// Scans to the first slot holding a lower priority, or the same priority with a later
        /// Queued time, then shifts every entry from there up by one. E.g. priorities [3, 1] plus a
        /// 2: the array becomes [3, 1, null], the scan stops at index 1, the 1 moves to index 2 and
        /// the new message lands at 1, giving [3, 2, 1]. Equal Queued times go after existing
        /// entries.
        /// </summary>
        public void AddMessage(cFromMobileMessage pMessage)
        {
            try
            {
                Resize(_queueSize + 1);
                int lElement = 0;
                // The new last slot is null after Resize, so the scan stops there at the latest,
                // which appends the message.
                for (; _queue[lElement] != null; lElement++)
                {
                    if (_queue[lElement].Priority < pMessage.Priority)
                        break;
                    else if ((_queue[lElement].Priority == pMessage.Priority) && (_queue[lElement].Queued > pMessage.Queued))
                        break;
                }

                if (lElement < _queueSize - 1)
                {
                    for (int i = _queueSize - 2; i >= lElement; i--)
                    {
                        _queue[i + 1] = _queue[i];
                    }
                }
                _queue[lElement] = pMessage;
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERR: Add message failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Only the first entry with the same MessageID is removed; no match leaves the array as it
        /// is.
        /// </summary>
        public void RemoveMessage(cFromMobileMessage pMessage)
        {
            int lElement = 0;
            for (; lElement <= _queue.GetUpperBound(0); lElement++)
            {
                if (_queue[lElement].MessageID == pMessage.MessageID)
                    break;
            }
            if (lElement <= _queue.GetUpperBound(0))
            {
                RemoveAt(lElement);
            }
        }
    }
}
