/*
 * Receives EMM sensor traffic over a Wi-Fi TCP socket and models it as queued messages, devices
 * and data records. AsynchronousSocketListener accepts connections, gathers ASCII text until an
 * "<EOF>" marker appears, passes the text to cLogicLayer.ProcessWifiData, sends back the reply and
 * closes the connection. cEMMDataRecord turns one JSON reading into typed fields, can validate and
 * log itself, and starts or stops satellite sending through the shared cLogicLayer.EMMAlertMode
 * flag. cEMMDevice keeps its records per serial number inside cEMMDeviceArray. cWifiIncomingQueue
 * and cEMMDeviceArray are arrays that grow or shrink by one element at a time; their Size follows
 * the array length, and their Locked flag is only stored here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
namespace rendara
{
    /// <summary>
    /// Holds received Wi-Fi messages in a plain array that grows by one on each add and shrinks by
    /// one on each remove, so the array length is also the message count.
    /// </summary>
    public class cWifiIncomingQueue
    {
        #region Properties
        /// <summary>
        /// Updated only by Resize; AddMessage depends on it matching _queue.Length to find the new
        /// last slot. The Queue setter replaces the array without changing it.
        /// </summary>
        private int _queueSize;
        public int Size
        {
            get { return _queueSize; }
        }

        private cWifiMessage[] _queue;
        public cWifiMessage[] Queue
        {
            set { _queue = value; }
            get { return _queue; }
        }

        private bool _locked;
        public bool Locked
        {
            set { _locked = value; }
            get { return _locked; }
        }

        /// <summary>
        /// Counts entries with Waiting status by scanning every slot, so the cost grows with the
        /// queue length on each read.
        /// </summary>
        public int Waiting
        {
            get
            {
                int k = 0;
                int lWaiting = 0;

                for (k = 0; k < _queue.Length; k++)
                {
                    if (_queue[k].Status == cCommon.eWifiBufferStatus.eWifiBufferStatusWaiting)
                    {
                        lWaiting++;
                    }
                }

                return lWaiting;
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// The array starts with pSize empty (null) slots; AddMessage appends after them rather
        /// than filling them.
        /// </summary>
        public cWifiIncomingQueue(int pSize)
        {
            _queueSize = pSize;
            _queue = new cWifiMessage[pSize];
            _locked = false;
        }

        /// <summary>
        /// Matches the key against the text form of each Id and returns the first hit in array
        /// order, or null when none match.
        /// </summary>
        public cWifiMessage this[string itemKey]
        {
            get
            {
                for (int X = 0; X < _queue.Length; X++)
                {
                    if (_queue[X].Id.ToString() == itemKey)
                    {
                        return _queue[X];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Shrinks to zero length instead of nulling slots, so Size and Waiting both drop to 0.
        /// </summary>
        public void Clear()
        {
            Resize(0);
        }

        /// <summary>
        /// Array.Resize copies the kept elements into a new array; growing adds null slots at the
        /// end and shrinking drops the tail.
        /// </summary>
        private void Resize(int pNewSize)
        {
            Array.Resize(ref _queue, pNewSize);
            _queueSize = pNewSize;
        }

        /// <summary>
        /// Out-of-range indexes are silently ignored. Otherwise each later element moves down one
        /// place and the now-duplicated last slot is cut off. Example: with length 3 and index 0,
        /// [1] is copied to [0], [2] is copied to [1], then the array is resized to 2.
        /// </summary>
        public void RemoveAt(int pIndex)
        {
            if (pIndex < 0 || pIndex > _queue.GetUpperBound(0))
            {
                return;
            }

            // Runs to one below the upper bound because each step reads X + 1.
            for (int X = pIndex; X < _queue.GetUpperBound(0); X++)
            {
                _queue[X] = _queue[X + 1];
            }

            // The upper bound is length minus one, so this removes exactly one slot.
            Resize(_queue.GetUpperBound(0));
        }

        /// <summary>
        /// Appends by growing the array by one and writing into the new last slot. Any exception is
        /// only written to the console, so the caller cannot tell that the add failed.
        /// </summary>
        public void AddMessage(cWifiMessage pMessage)
        {
            // this operation MUST be synchronous 
            try
            {
                Resize(_queueSize + 1);
                _queue[_queueSize - 1] = pMessage;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERR: Add Wifi message failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Scans from the end because later entries were appended later, so the first match is the
        /// most recent message of that type. Entries with Id -1 are skipped.
        /// </summary>
        public DateTime LatestOfType(cCommon.eFalconMessageTypeFromDevice pType)
        {
            // find the last posn in queue that has this type, return the Received timestamp
            for (int X = _queue.Length - 1; X >= 0; X--)
            {
                if ((_queue[X].Id != -1) && (_queue[X].RequestType == pType))
                {
                    // found one 
                    cLogicLayer.WriteDebugLog("WIFI: found message " + _queue[X].Id.ToString() + " of type " + pType.ToString() + " with timestamp " + _queue[X].Received.ToString(), cCommon.eDebugLevels.enhanced);
                    return _queue[X].Received;
                }
            }
            // if we get here then we didn't find any with this type
            return DateTime.MinValue;
        }

        #endregion
    }

    /// <summary>
    /// Holds one cEMMDevice per serial number. Lookup is a linear scan, and new devices are
    /// appended by growing the array by one.
    /// </summary>
    public class cEMMDeviceArray
    {
        #region Properties
        private int _arraySize;
        public int Size
        {
            get { return _arraySize; }
        }

        private cEMMDevice[] _devices;
        public cEMMDevice[] Devices
        {
            set { _devices = value; }
            get { return _devices; }
        }

        /// <summary>
        /// Compares each device's serial number with the key and returns the first match, or null
        /// if there is none.
        /// </summary>
        public cEMMDevice this[string itemKey]
        {
            get
            {
                for (int X = 0; X < _devices.Length; X++)
                {
                    if (_devices[X].SerialNumber.ToString() == itemKey)
                    {
                        return _devices[X];
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Builds a readable summary such as "SN1 (3 records), &lt;empty&gt;, " with a separator
        /// after every entry, including the last. A null array gives an empty string.
        /// </summary>
        public string Status
        {
            get
            {
                string r = string.Empty;
                if (_devices != null)
                {
                    foreach (cEMMDevice e in _devices)
                    {
                        if (e == null)
                        {
                            r += "<empty>, ";
                        }
                        else
                        {
                            r += e.SerialNumber + " (" + e.Records.Length.ToString() + " records), ";
                        }
                    }
                }
                return r;
            }
        }



        private bool _locked;
        public bool Locked
        {
            set { _locked = value; }
            get { return _locked; }
        }

        #endregion

        #region Functions

        /// <summary>
        /// The array starts with pSize null slots, and FindDevice appends after them.
        /// </summary>
        public cEMMDeviceArray(int pSize)
        {
            _arraySize = pSize;
            _devices = new cEMMDevice[pSize];
            _locked = false;
        }
        /// <summary>
        /// Resizes to zero, so every device and its records are dropped from this array.
        /// </summary>
        public void Clear()
        {
            Resize(0);
        }

        private void Resize(int pNewSize)
        {
            Array.Resize(ref _devices, pNewSize);
            _arraySize = pNewSize;
        }
        /// <summary>
        /// Same shift-down-and-truncate removal as the message queue; indexes outside the array do
        /// nothing.
        /// </summary>
        public void RemoveAt(int pIndex)
        {
            if (pIndex < 0 || pIndex > _devices.GetUpperBound(0))
            {
                return;
            }

            for (int X = pIndex; X < _devices.GetUpperBound(0); X++)
            {
                _devices[X] = _devices[X + 1];
            }

            Resize(_devices.GetUpperBound(0));
        }

        /// <summary>
        /// Find-or-create: an unknown serial gets a new device with default settings, appended at
        /// the end and returned. After an exception r may be null, or may be a device that was not
        /// stored, so callers should check the result.
        /// </summary>
        public cEMMDevice FindDevice(string pSerialNumber)
        {
            // find a device in the array; create a new one if not found
            cEMMDevice r = null;
            try
            {
                r = this[pSerialNumber];
                if (r==null)
                {
                    // Built before the resize, so a failure while growing leaves the array
                    // unchanged but still returns the new device.
                    r = new cEMMDevice(pSerialNumber);
                    Resize(_arraySize + 1);
                    _devices[_arraySize - 1] = r;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ERR: Add EMM device failed: " + e.ToString());
            }
            return r;
        }


        #endregion
    }

    /// <summary>
    /// Class to hold copies of the EMM device parameters
    /// </summary>
    public class cEMMDevice
    {
        /// <summary>
        /// The settings fields start from cCommon defaults in the constructor and are not changed
        /// anywhere in this class.
        /// </summary>
        public string SerialNumber;
        public int ReportingInterval;
        public float CO2STEL;
        public float NH3STEL;
        public float CO2TWA;
        public float NH3TWA;
        /// <summary>
        /// Grows by one element per AddRecord, so its length is the number of readings received for
        /// this device.
        /// </summary>
        public cEMMDataRecord[] Records;

        public cEMMDevice(string pSerialNumber)
        {
            SerialNumber = pSerialNumber;
            ReportingInterval = cCommon.EMM_INTERVAL;
            CO2STEL = cCommon.CO2STEL;
            NH3STEL = cCommon.NH3STEL;
            CO2TWA = cCommon.CO2TWA;
            NH3TWA = cCommon.NH3TWA;
            Records = new cEMMDataRecord[0];
        }

        /// <summary>
        /// Copies the whole array on every add, so the cost grows with the number of stored
        /// records. Console lines before and after show the size change.
        /// </summary>
        public void AddRecord(cEMMDataRecord pRecord)
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Adding record to array of size " + Records.Length.ToString());
            Array.Resize(ref Records, Records.Length + 1);
            Records[Records.Length - 1] = pRecord;
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Device " + SerialNumber + " now has " + Records.Length.ToString() + " records... ");

        }
    }


    /// <summary>
    /// Class to hold EMM device data fields received from EMM device
    /// </summary>
    public class cEMMDataRecord
    {
        /// <summary>
        /// Each numeric field starts at a sentinel that CheckEMMData treats as "not received".
        /// CO2ppm and NH3ppm use int.MinValue converted to double, and CheckEMMData compares them
        /// against the same value.
        /// </summary>
        public string SerialNumber = "*";
        public string FirmwareVersion = string.Empty;
        public DateTime Timestamp;
        public double Battery = double.MinValue;
        public double Temperature = double.MinValue;
        public double Humidity = double.MinValue;
        public double CO2ppm = int.MinValue;
        public double NH3ppm = int.MinValue;
        public bool STELActive;
        public int CO2WarningLevel;
        public int NH3WarningLevel;

        public bool WiFiConnected;

        /// <summary>
        /// Reads the JSON as a flat token stream. Each property name, upper-cased so matching
        /// ignores case, is remembered, and the next token with a non-null value is stored
        /// according to that name and the token's type. Tokens whose type does not fit the field
        /// are ignored, and the sentinel defaults are kept for missing fields.
        /// </summary>
        public cEMMDataRecord(string pJSON)
        {
            var reader = new JsonTextReader(new StringReader(pJSON));
            string currentField=string.Empty;

            while(reader.Read()) {
                // Start and end tokens for objects and arrays have a null Value and are skipped,
                // so nested structures are flattened into this same name-then-value matching.
                if (reader.Value!=null) {
                    if (reader.TokenType== JsonToken.PropertyName)
                    {
                        // get value into upper case
                        currentField = reader.Value.ToString().ToUpper();
                    }

                    // The property-name token itself also goes through the switch; it matches no
                    // type check in the known cases, and in the default case it is logged along
                    // with its value.
                    if (currentField != null)
                    {
                        switch (currentField)
                        {
                            case "SERIALNUMBER":
                                if (reader.TokenType == JsonToken.String)
                                {
                                    SerialNumber = reader.Value.ToString();
                                };
                                break;
                            case "FIRMWARE":
                                if (reader.TokenType == JsonToken.String)
                                {
                                    FirmwareVersion = reader.Value.ToString();
                                }
                                break;
                            case "TIMESTAMP":
                                // ISO format yyyy-MM-ddTHH:mm:ssZ (eg 2020-01-18T22:53:31Z)
                                if (reader.TokenType== JsonToken.String)
                                {
                                    System.Globalization.CultureInfo p = new System.Globalization.CultureInfo("en-AU");
                                    // If parsing fails, the out parameter is set to
                                    // DateTime.MinValue, which CheckEMMData then reports as an
                                    // invalid timestamp.
                                    DateTime.TryParseExact(reader.Value.ToString(), "yyyy-MM-ddTHH:mm:ssZ", p, System.Globalization.DateTimeStyles.None, out Timestamp);
                                }
                                // Newtonsoft's JsonTextReader turns date-like strings into Date
                                // tokens by default, so this branch handles most timestamps by
                                // converting the DateTime to text in the current culture and
                                // parsing it back.
                                if (reader.TokenType == JsonToken.Date)
                                {
                                    DateTime.TryParse(reader.Value.ToString(), out Timestamp);
                                }
                                break;
                            case "BATTERY":
                                // Integer tokens are accepted as well as floats, so a whole-number
                                // reading such as 21 still fills the double field.
                                if (reader.TokenType == JsonToken.Float | reader.TokenType== JsonToken.Integer)
                                {
                                    double.TryParse(reader.Value.ToString(), out Battery);
                                }
                                break;
                            case "TEMPERATURE":
                                if (reader.TokenType==JsonToken.Float | reader.TokenType == JsonToken.Integer)
                                {
                                    double.TryParse(reader.Value.ToString(), out Temperature);
                                }
                                break;
                            case "HUMIDITY":
                                if (reader.TokenType == JsonToken.Float | reader.TokenType == JsonToken.Integer)
                                {
                                    double.TryParse(reader.Value.ToString(), out Humidity);
                                }
                                break;
                            case "CO2PPM":
                                if (reader.TokenType == JsonToken.Float | reader.TokenType == JsonToken.Integer)
                                {
                                    double.TryParse(reader.Value.ToString(), out CO2ppm);
                                }
                                break;
                            case "NH3PPM":
                                if (reader.TokenType == JsonToken.Float | reader.TokenType == JsonToken.Integer)
                                {
                                    double.TryParse(reader.Value.ToString(), out NH3ppm);
                                }
                                break;
                            case "STELACTIVE":
                                // may be passed as string or boolean
                                // also old firmware may pass YES/NO, new firmware will pass true/false
                                if (reader.TokenType == JsonToken.String)
                                {
                                    // "YES" in any case or "1" sets true, and "NO" or "0" sets
                                    // false; any other string leaves the value unchanged.
                                    if (reader.Value.ToString().ToUpper() == "YES" || reader.Value.ToString() == "1")
                                    {
                                        STELActive = true;
                                    }
                                    else if (reader.Value.ToString().ToUpper() == "NO" || reader.Value.ToString() == "0")
                                    {
                                        STELActive = false;
                                    }
                                }
                                if (reader.TokenType == JsonToken.Boolean)
                                {
                                    // A Boolean token's Value prints as "True" or "False", which
                                    // Boolean.TryParse accepts.
                                    Boolean.TryParse(reader.Value.ToString(), out STELActive);
                                }
                                break;
                            case "CO2WARNINGLEVEL":
                                // Only Integer tokens are read here; a level sent as a string or
                                // float keeps its default of 0.
                                if (reader.TokenType == JsonToken.Integer)
                                {
                                    int.TryParse(reader.Value.ToString(), out CO2WarningLevel);
                                }
                                break;
                            case "NH3WARNINGLEVEL":
                                if (reader.TokenType == JsonToken.Integer)
                                {
                                    int.TryParse(reader.Value.ToString(), out NH3WarningLevel);
                                }
                                break;
                            case "WIFICONNECTED":
                                if (reader.TokenType == JsonToken.String)
                                {
                                    if (reader.Value.ToString().ToUpper() == "YES" || reader.Value.ToString() == "1")
                                    {
                                        WiFiConnected = true;
                                    }
                                    else if (reader.Value.ToString().ToUpper() == "NO" || reader.Value.ToString() == "0")
                                    {
                                        WiFiConnected = false;
                                    }
                                }
                                if (reader.TokenType == JsonToken.Boolean)
                                {
                                    Boolean.TryParse(reader.Value.ToString(), out WiFiConnected);
                                }

                                break;
                            default:
                                // Unrecognised field names are only logged, so unknown keys in the
                                // payload do no harm.
                                cLogicLayer.WriteDebugLog("WIFI: Unable to parse EMM data field " + currentField, cCommon.eDebugLevels.enhanced);
                                break;
                        }
                    }
                }



            }




            // message body passed on to iridium is serial|date time|CO2|NH3|temp|RH
            // task is to send the next message while we have an EMM alert state
            // because these are sent one at a time, we want to check the state then

            bool alert = (CO2WarningLevel > 0) || (NH3WarningLevel > 0);
            // Only a change in state queues a message: entering alert asks for satellite sending
            // to start (carbonMonoxide2), and leaving alert asks for it to stop (carbonMonoxide3).
            // Example: levels 0 and 2 while the mode is off queue a start request and turn the
            // mode on; a later reading with 0 and 0 queues a stop request.
            if (alert == true && cLogicLayer.EMMAlertMode == false)
            {
                // send a message-to-device asking to become a satellite sender (type 31, subtype 2)
                cLogicLayer.QueueMessage(
                    cCommon.eFalconMessageTypeFromMobile.satellite,             // message type from mobile
                    cCommon.eFalconSubMessageTypeFromMobile.carbonMonoxide2,    // submessage type from mobile
                    cCommon.eFalconMessageTypeFromDevice.unknown,               // message type from device      
                    string.Empty,                                               // lat
                    true,                                                       // priority
                    true,                                                       // wifi available
                    cLogicLayer.CurrentGPS,                                     // the phone's GPS co-ordinates if this is an EMM alert
                    null,
                    SatelliteData,
                    cCommon.ePriority.eEMMAlert);
            }
            else if (alert == false && cLogicLayer.EMMAlertMode == true)
            {
                // send a message-to-device asking to stop being a satellite sender
                cLogicLayer.QueueMessage(
                    cCommon.eFalconMessageTypeFromMobile.satellite,             // message type from mobile
                    cCommon.eFalconSubMessageTypeFromMobile.carbonMonoxide3,    // submessage type from mobile
                    cCommon.eFalconMessageTypeFromDevice.unknown,               // message type from device      
                    string.Empty,                                               // lat
                    true,                                                       // priority
                    true,                                                       // wifi available
                    cLogicLayer.CurrentGPS,                                     // the phone's GPS co-ordinates if this is an EMM alert
                    null,
                    SatelliteData,
                    cCommon.ePriority.eEMMAlert);
            }

            // EMMAlertMode is one flag on cLogicLayer, not one per device, so any record, from
            // whichever device, decides the current alert state.
            cLogicLayer.EMMAlertMode = alert;
        }

        /// <summary>
        /// Pipe-separated text in the order serial, timestamp (dd MMM yyyy HH:mm:ss), CO2, NH3,
        /// temperature and humidity. Numbers use their default ToString form.
        /// </summary>
        public string SatelliteData
        {
            get { return SerialNumber + "|" + Timestamp.ToString("dd MMM yyyy HH:mm:ss") + "|" + CO2ppm.ToString() + "|" + NH3ppm.ToString() + "|" + Temperature.ToString() + "|" + Humidity.ToString(); }
        }

        /// <summary>
        /// Returns the reason for the first failed check in the order shown, or an empty string
        /// when every field is present. Warning levels, firmware and Wi-Fi state are not checked.
        /// </summary>
        public string CheckEMMData()
        {
            if (!cLogicLayer.CheckEMMSerial(SerialNumber))
            {
                return "invalid serial number";
            }

            if (Timestamp == DateTime.MinValue)
            {
                return "invalid timestamp";
            }
            if (Battery == double.MinValue)
            {
                return "invalid battery value";
            }
            if (Temperature == double.MinValue)
            {
                return "invalid temperature value";
            }
            if (Humidity==double.MinValue)
            {
                return "invalid humidity value";
            }
            if (CO2ppm==int.MinValue)
            {
                return "invalid CO2ppm value";
            }
            if (NH3ppm== int.MinValue)
            {
                return "invalid NH3ppm value";
            }
            return string.Empty;
        }
        public void LogEMMData()
        {
            // tab-separated logging of records received from EMM

            cLogicLayer.WriteDebugLog("WIFI: EMM data logging for " + SerialNumber + " date " + Timestamp.ToString("dd-MMM-yyyy"),cCommon.eDebugLevels.basic);

            // One file per device per day, because the name combines the serial number and the
            // reading's date, under cCommon.EMM_PATH.
            string fileName = cCommon.EMM_PATH + "/" + SerialNumber + "_" + Timestamp.ToString("dd-MMM-yyyy") + ".emm";
            // Eleven tab-separated columns; the date is left out because it is already in the file
            // name, and WiFiConnected is written as 0 or 1.
            string line = SerialNumber + "\t" +
                        FirmwareVersion + "\t" +
                        Timestamp.ToString("HH:mm:ss") + "\t" +
                        Battery.ToString() + "\t" +
                        Temperature.ToString() + "\t" +
                        Humidity.ToString() + "\t" +
                        CO2ppm.ToString() + "\t" +
                        NH3ppm.ToString() + "\t" +
                        CO2WarningLevel.ToString() + "\t" +
                        NH3WarningLevel.ToString() + "\t" +
                        (WiFiConnected == false ? "0" : "1");

            cLogicLayer.WriteLineToFile(fileName, line);


        }
    }

    /// <summary>
    /// State for one connection during asynchronous reads: the socket, a 1024-byte receive buffer
    /// that is reused, and the text gathered so far.
    /// </summary>
    public class StateObject
    {
        public Socket workSocket;
        public const int BufferSize = 1024;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
    }

    /// <summary>
    /// Uses the Begin/End socket pattern: one thread loops posting accepts, and reads and replies
    /// run on callback threads.
    /// </summary>
    public class AsynchronousSocketListener
    {

        // Thread signal.
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        public AsynchronousSocketListener()
        {
        }

        /// <summary>
        /// Blocks the calling thread forever, because the loop exits only through an exception,
        /// such as the bind failing. Each pass posts one accept and waits on allDone until
        /// AcceptCallback signals it.
        /// </summary>
        public static void StartListening()
        {
            Console.WriteLine("WIFI: StartListening on 192.168.1.10 port " + cLogicLayer.WIFI_SOCKET_HTTPS.ToString());
            // Establish the local endpoint for the socket.
            IPAddress ipAddress = IPAddress.Parse("192.168.1.10");
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, cLogicLayer.WIFI_SOCKET_HTTPS);

            // Create a TCP/IP socket.
            Socket listener = new Socket(ipAddress.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);

            // Bind the socket to the local endpoint and listen for incoming connections.
            try
            {
                listener.Bind(localEndPoint);
                // Allows up to 100 pending connections to queue while the loop is between accepts.
                listener.Listen(100);

                while (true)
                {
                    // Set the event to nonsignaled state.
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    Console.WriteLine("Waiting for a connection...");
                    // The listener socket is passed as the async state so that AcceptCallback can
                    // call EndAccept on it.
                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    // Wait until a connection is made before continuing.
                    allDone.WaitOne();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("WIFI exception: " + e.ToString());
            }

            return;
        }

        public static void AcceptCallback(IAsyncResult ar)
        {

            // Signalled first, so the loop can post the next accept while this connection is still
            // being set up and read.
            allDone.Set();  // this breaks the waitone point in the above 
            Console.WriteLine("WIFI: connection accepted...");
            // Get the socket that handles the client request.
            Socket listener = (Socket)ar.AsyncState;
            try
            {
                // A failure here is only logged; no receive is started, so nothing more happens
                // for that client.
                Socket handler = listener.EndAccept(ar);

                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = handler;
                // Reads up to 1024 bytes at a time; ReadCallback chains further receives until the
                // end marker arrives.
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None,
                     new AsyncCallback(ReadCallback), state);
            }
            catch (Exception ex)
            {
                cLogicLayer.WriteDebugLog("WIFI: Failure in AcceptCallback:\r\n" + ex.ToString(), cCommon.eDebugLevels.enhanced);
            }
        }

        /// <summary>
        /// Appends each chunk as ASCII and checks the whole text gathered so far for "&lt;EOF&gt;",
        /// so the marker is still found when it is split across chunks. The full text, marker
        /// included, goes to ProcessWifiData.
        /// </summary>
        public static void ReadCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the handler socket
                // from the asynchronous state object.
                String content = String.Empty;
                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;

                // Read data from the client socket. 
                int bytesRead = handler.EndReceive(ar);

                // A read of zero bytes means the client closed its side, so the socket is closed
                // without any processing.
                if (bytesRead > 0)
                {
                    // There  might be more data, so store the data received so far.
                    state.sb.Append(Encoding.ASCII.GetString(
                        state.buffer, 0, bytesRead));

                    // Check for end-of-file tag. If it is not there, read 
                    // more data.
                    content = state.sb.ToString();
                    Console.WriteLine("WIFI: Read {0} bytes from socket. \n Data : {1}",
                        content.Length, content);
                    // process if all data read in
                    if (content.Contains("<EOF>"))
                    {

                        // determine IP address of the sender
                        IPAddress clientAddress = ((IPEndPoint)handler.RemoteEndPoint).Address;

                        // currently just calls back to logic once full message has been received 
                        string response = cLogicLayer.ProcessWifiData(clientAddress.ToString(), cLogicLayer.WIFI_SOCKET_HTTPS, content);

                        // send back a response if needed (e.g. ACK or NACK for device pairing)
                        cLogicLayer.WriteDebugLog("WIFI: Sending response:\r\n" + response, cCommon.eDebugLevels.enhanced);
                        // Runs synchronously on this callback thread, including Send's two-second
                        // pause, before the log line after it is written.
                        Send(handler, response, true); // true = close connection after send
                        cLogicLayer.WriteDebugLog("WIFI (" + ((IPEndPoint)handler.LocalEndPoint).Port.ToString() + "):  Response sent.", cCommon.eDebugLevels.enhanced);
                    }
                    else
                    {
                        // Not all data received. Get more.
                        handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None,
                        new AsyncCallback(ReadCallback), state);
                    }
                }
                else
                    handler.Close(); // the client went before its end tag
            }
            catch (Exception ex)
            {
                // Any failure, including one inside ProcessWifiData or Send, closes the client
                // socket after logging it.
                cLogicLayer.WriteDebugLog("WIFI: Failure in ReadCallback:\r\n" + ex.ToString(), cCommon.eDebugLevels.enhanced);
                ((StateObject)ar.AsyncState).workSocket.Close();
            }
        }

        /// <summary>
        /// Sends the whole reply with one blocking call and then waits two seconds before shutting
        /// down, when close is true. The logged length counts characters, which for ASCII is the
        /// same as the byte count.
        /// </summary>
        static void Send(Socket handler, String data, bool close)
        {
            byte[] byteData = Encoding.ASCII.GetBytes(data);

            cLogicLayer.WriteDebugLog(string.Format("WIFI: Socket sending {0} bytes [{1}] to client.", data.Length, data), cCommon.eDebugLevels.enhanced);

            int bytesSent = handler.Send(byteData);
            cLogicLayer.WriteDebugLog(string.Format("WIFI: Socket sent {0} bytes.", bytesSent), cCommon.eDebugLevels.enhanced);
            // Holds the socket open after sending, before Shutdown runs below.
            Thread.Sleep(2000);

            if (close)
            {
                cLogicLayer.WriteDebugLog("WIFI: Closing Socket.", cCommon.eDebugLevels.enhanced);
                try
                {
                    // Shutdown then Close; a failure is only logged, so the caller is never told
                    // of it.
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();
                    cLogicLayer.WriteDebugLog("WIFI: Socket closed.", cCommon.eDebugLevels.enhanced);
                }
                catch (Exception e)
                {
                    cLogicLayer.WriteDebugLog("WIFI: Error closing Socket.\r\n" + e.ToString(), cCommon.eDebugLevels.enhanced);
                }
            }
        }

        /// <summary>
        /// Non-blocking version: the send finishes in SendCallback, which also closes the socket.
        /// No pause is made between sending and closing.
        /// </summary>
        private static void SendAsync(Socket handler, String data)
        {
            // Convert the string data to byte data using ASCII encoding.
            byte[] byteData = Encoding.ASCII.GetBytes(data);

            Console.WriteLine("WIFI: Socket async sending {0} bytes [{1}] to client.", data.Length, data);

            // Begin sending the data to the remote device.
            handler.BeginSend(byteData, 0, byteData.Length, 0,
                new AsyncCallback(SendCallback), handler);
        }

        /// <summary>
        /// Finishes the send, then shuts down and closes the socket; an exception is only printed
        /// to the console.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = handler.EndSend(ar);

                Console.WriteLine("WIFI: Sent {0} bytes to client.", bytesSent);
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
    }
}
