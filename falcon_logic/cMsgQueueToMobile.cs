/*
 * Keeps outgoing messages in an array in arrival order; each AddMessage grows it by one and places
 * the message last. The string indexer and RemoveMessage find entries by ForwardMessageName.
 * RemoveAt shifts later entries down before shrinking the array by one. Locked is stored for
 * callers and not read here.
 */
using System;
using System.Collections.Generic;

namespace rendara
{
    public class cToMobileMessageQueue
    {
        private int _queueSize;
        private cToMobileMessage[] _queue;
        private bool _locked;

        public cToMobileMessageQueue(int pSize)
        {
            _queueSize = pSize;
            _queue = new cToMobileMessage[pSize];
            _locked = false;
        }

        public int Size { get { return _queueSize; } }

        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; }
        }

        public cToMobileMessage[] Queue { get { return _queue; } set { _queue = value; } }

        /// <summary>
        /// Returns the first entry whose ForwardMessageName matches, or null after scanning past
        /// the last slot.
        /// </summary>
        public cToMobileMessage this[string pForwardMessageName]
        {
            get
            {
                int lElement = 0;
                for (; lElement <= _queue.GetUpperBound(0); lElement++)
                {
                    if (_queue[lElement].ForwardMessageName.ToString() == pForwardMessageName)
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
        /// Shifts later entries down and then drops the last slot; e.g. removing index 0 from [A,
        /// B] gives [B, B] and then [B].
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
        /// No ordering is applied: the new message always takes the last slot. Failures are logged
        /// to the console and not rethrown.
        /// </summary>
        public void AddMessage(cToMobileMessage pMessage)
        {
            try
            {
                Resize(_queueSize + 1);
                _queue[_queueSize - 1] = pMessage;
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERR: Add message failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Removes only the first entry with the same ForwardMessageName; errors are written to the
        /// console and not rethrown.
        /// </summary>
        public void RemoveMessage(cToMobileMessage pMessage)
        {
            try
            {
                int lElement = 0;
                for (; lElement <= _queue.GetUpperBound(0); lElement++)
                {
                    if (_queue[lElement].ForwardMessageName == pMessage.ForwardMessageName)
                        break;
                }
                if (lElement <= _queue.GetUpperBound(0))
                {
                    RemoveAt(lElement);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERR: Remove message failed: " + ex.ToString());
            }
        }
    }
}
