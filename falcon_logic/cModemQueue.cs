/*
 * Keeps a list of pending modem AT commands, each tagged with a caller-chosen QID, and tracks for
 * each item whether it is being processed and what the modem answered. A worker can ask
 * NextToProcess for the first unanswered, idle item, mark it with SetProcessing, read its command
 * and timeout, and store the answer with UpdateResponse, which also clears the processing flag.
 * Callers then read the answer with GetModemResponse and drop the item with RemoveMessage. Add can
 * first remove older items carrying the same command text, and Purge drops every item marked
 * discardable. Every list access except Size goes through one static lock shared by all queue
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rendara
{
    public sealed class cModemQueue
    {
        /// <summary>
        /// Items are kept in insertion order, and Add appends at the end, so NextToProcess serves
        /// the oldest qualifying item first.
        /// </summary>
        List<cModemQueueItem> _queue;
        /// <summary>
        /// Static, so one lock serialises access across every cModemQueue instance, not just this
        /// one.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// pSize only sets the initial capacity; the list starts empty and grows past it as needed.
        /// </summary>
        public cModemQueue(int pSize)
        {
            _queue = new List<cModemQueueItem>(pSize);
        }

        public int Size { get { return _queue.Count; } }

        /// <summary>
        /// Lists each item as its command, its QID in parentheses and its processing flag in
        /// brackets, each followed by a comma and space, e.g. "ATI (3) [False], ". The result is
        /// empty when the queue is empty. Null entries met on the way are removed from the list, so
        /// reading this property can change Size.
        /// </summary>
        public string Status
        {
            get
            {
                string lStatus = string.Empty;
                lock (locker)
                {
                    if (_queue != null)
                    {
                        // The index advances only when an item is kept, because RemoveAt shifts
                        // the next item into slot i.
                        for (int i = 0; i < _queue.Count; )
                        {
                            cModemQueueItem lItem = _queue[i];
                            if (lItem == null)
                                _queue.RemoveAt(i);
                            else
                            {
                                lStatus += lItem.ATCommand + " (" + lItem.QID.ToString() + ") [" + lItem.Processing.ToString() + "], ";
                                i++;
                            }
                        }
                    }
                }
                return lStatus;
            }
        }

        /// <summary>
        /// Returns the QID of the first item, in list order, that has no response yet and is not
        /// marked processing, or 0 when no item qualifies. An item whose response was set back to
        /// empty by UpdateResponse becomes eligible again.
        /// </summary>
        public int NextToProcess ()
        {
            int lQID = 0;
            lock (locker)
            foreach (cModemQueueItem lQItem in _queue)
            {
                if ((lQItem != null) && (lQItem.ModemResponse == string.Empty) && (lQItem.Processing == false))
                {
                    return lQItem.QID;
                }
            }
            return lQID;
        }

        /// <summary>
        /// Returns the response of the first item with this QID, the empty string if it has not
        /// been answered yet, or the literal "not found" when no item has the QID.
        /// </summary>
        public string GetModemResponse(int pQID)
        {
            string lResponse = "not found";
            lock (locker)
            foreach (cModemQueueItem lQItem in _queue)
            {
                if ((lQItem != null) && (lQItem.QID == pQID))
                {
                    lResponse = lQItem.ModemResponse;
                    break;
                }
            }
            return lResponse;
        }

        /// <summary>
        /// Returns the empty string when no item has the QID.
        /// </summary>
        public string GetATCommand(int pQID)
        {
            string lATCommand = string.Empty;
            lock (locker)
            foreach (cModemQueueItem lQItem in _queue)
            {
                if ((lQItem != null) && (lQItem.QID == pQID))
                {
                    lATCommand = lQItem.ATCommand;
                    break;
                }
            }
            return lATCommand;
        }

        /// <summary>
        /// Gives false both for an idle item and for an unknown QID.
        /// </summary>
        public bool GetProcessing(int pQID)
        {
            lock (locker)
            foreach (cModemQueueItem lQItem in _queue)
            {
                if ((lQItem != null) && (lQItem.QID == pQID))
                {
                    return lQItem.Processing;
                }
            }
            return false;
        }

        /// <summary>
        /// There is no break, so every item carrying this QID is flagged, unlike the lookups that
        /// stop at the first match. Unknown QIDs are ignored.
        /// </summary>
        public void SetProcessing(int pQID)
        {
            lock (locker)
            foreach (cModemQueueItem lQItem in _queue)
            {
                if ((lQItem != null) && (lQItem.QID == pQID))
                {
                    lQItem.Processing = true;
                }
            }
        }

        /// <summary>
        /// Negative stored timeouts are reported as 0, and an unknown QID or an empty queue also
        /// gives 0; e.g. an item added with -5 yields 0, and one added with 30 yields 30.
        /// </summary>
        public int GetTimeout(int pQID)
        {
            int lTimeout = 0;
            lock (locker)
            if ((_queue != null) && (_queue.Count > 0))
            {
                foreach (cModemQueueItem lQItem in _queue)
                {
                    if ((lQItem != null) && (lQItem.QID == pQID))
                    {
                        lTimeout = (lQItem.Timeout >= 0 ? lQItem.Timeout : 0);
                        break;
                    }
                }
            }
            return lTimeout;
        }

        /// <summary>
        /// Stores the answer on the first item with this QID and clears its processing flag, so the
        /// item leaves the NextToProcess candidates unless pResponse is empty.
        /// </summary>
        public void UpdateResponse(int pQID, string pResponse)
        {
            lock (locker)
            {
                foreach (cModemQueueItem lQItem in _queue)
                {
                    if ((lQItem != null) && (lQItem.QID == pQID))
                    {
                        lQItem.ModemResponse = pResponse;
                        lQItem.Processing = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Any exception inside is written to the console and not rethrown, so callers get no
        /// signal of a failed Add. The new item is appended after any duplicate removal.
        /// </summary>
        public void Add(int pQID, string pATCommand, bool pCanDiscard, bool pRemoveOlderDuplicates, int pTimeout)
        {
            try
            {
                lock (locker)
                {
                    if ((pRemoveOlderDuplicates == true) && (_queue.Count > 0))
                    {
                        int lElement = 0;
                        // A removal keeps lElement in place, since the following item moves into
                        // that slot; e.g. commands [X, Y, X] with pATCommand X remove index 0,
                        // then check Y at 0, advance, and remove the X now at index 1.
                        do
                        {
                            cModemQueueItem lQItem = _queue[lElement];
                            if (lQItem.ATCommand == pATCommand)
                            {
                                cLogicLayer.WriteDebugLog("MODEM: removing older duplicate AT command " + lQItem.ATCommand + " (QID " + lQItem.QID.ToString() + ")", cCommon.eDebugLevels.detail);
                                _queue.RemoveAt(lElement);
                            }
                            else
                                lElement++;
                        } while (lElement < _queue.Count);
                    }

                    // New items start with an empty response and are not processing, which is
                    // exactly what NextToProcess looks for.
                    cModemQueueItem lModemItem = new cModemQueueItem(pQID, pATCommand, pCanDiscard, string.Empty, pTimeout);
                    _queue.Add(lModemItem);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERR: Add queue item failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Removes only the first item with this QID; a missing QID leaves the queue unchanged.
        /// </summary>
        public void RemoveMessage(int pQID)
        {
            lock (locker)
            {
                int lElement = 0;
                while (lElement < _queue.Count)
                {
                    if (_queue[lElement].QID == pQID)
                        break;
                    else
                        lElement++;
                }

                if (lElement < _queue.Count)
                {
                    _queue.RemoveAt(lElement);
                }
            }
        }

        /// <summary>
        /// Drops every item whose CanDiscard is true, logging each one, and keeps the rest in
        /// order.
        /// </summary>
        public void Purge()
        {
            lock (locker)
            {
                for (int i = 0; i < _queue.Count; )
                {
                    if (_queue[i].CanDiscard == true)
                    {
                        cLogicLayer.WriteDebugLog("MODEM: Purging queue item: " + _queue[i].ATCommand, cCommon.eDebugLevels.detail);
                        _queue.RemoveAt(i);
                    }
                    else
                        i++;
                }
            }
        }
    }

    /// <summary>
    /// Holds one queued command. The setters take a static lock shared by every item, while the
    /// getters read the fields without it.
    /// </summary>
    public class cModemQueueItem
    {
        private int _qid;
        private string _atCommand = string.Empty;
        private bool _processing = false;
        private string _modemResponse = string.Empty;
        private bool _canDiscard = true;
        private int _timeout;
        private static readonly object locker = new object();

        /// <summary>
        /// pModemResponse is stored as given; Add passes the empty string, so new items count as
        /// unanswered.
        /// </summary>
        public cModemQueueItem(int pQID, string pATCommand, bool pCanDiscard, string pModemResponse, int pTimeout)
        {
            lock (locker)
            {
                _qid = pQID;
                _atCommand = pATCommand;
                _canDiscard = pCanDiscard;
                _modemResponse = pModemResponse;
                _timeout = pTimeout;
                _processing = false;
            }
        }

        public int QID
        {
            get { return _qid; }
            set { lock (locker) { _qid = value; } }
        }

        public string ATCommand
        {
            get { return _atCommand; }
            set { lock (locker) { _atCommand = value; } }
        }

        public bool CanDiscard
        {
            get { return _canDiscard; }
            set { lock (locker) { _canDiscard = value; } }
        }

        public bool Processing
        {
            get { return _processing; }
            set { lock (locker) { _processing = value; } }
        }

        public string ModemResponse
        {
            get { return _modemResponse; }
            set { lock (locker) { _modemResponse = value; } }
        }

        public int Timeout
        {
            get { return _timeout; }
            set { lock (locker) { _timeout = value; } }
        }
    }
}
