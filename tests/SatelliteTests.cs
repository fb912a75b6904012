// falcon_control's satellite side through cLogicLayer's own code (private members by reflection), on
// the modem stand-in (FALCON_MODEM_EXE, from bash stubs/test) in a state folder of its own; the queues are put back after.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using rendara;
using Xunit;

public class SatelliteTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    static object Call(string pName, params object[] pArgs) => typeof(cLogicLayer).GetMethod(pName, Any).Invoke(null, pArgs);
    static void Set(string pName, object pValue) => typeof(cLogicLayer).GetField(pName, Any).SetValue(null, pValue);
    static cFromMobileMessageQueue Outgoing => cLogicLayer.OutgoingQueue;
    /// <summary>
    /// A new state folder for each test, deleted in Dispose.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "falcon_sat_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Taken before the constructor replaces them, and put back in Dispose.
    /// </summary>
    readonly object[] _queues = { cLogicLayer.OutgoingQueue, cLogicLayer.CompletedQueue, cLogicLayer.IncomingQueue, cLogicLayer.ReceivedQueue };
    readonly Process _modem;
    readonly Timer _modemTimer;
    string ModemRecord => File.ReadAllText(_dir + "/modem_record");

    static void ClosePort()
    {
        // Reset only when a port was opened.
        if (typeof(cModemSingleton).GetField("_modemPort", Any).GetValue(null) != null) cModemSingleton.Instance.ResetModem();
    }

    public SatelliteTests()
    {
        string exe = Environment.GetEnvironmentVariable("FALCON_MODEM_EXE");
        // Failing in the constructor fails every test here with this message.
        Assert.True(exe != null, "FALCON_MODEM_EXE unset: run the tests with bash stubs/test");
        Directory.CreateDirectory(_dir);
        File.WriteAllText(_dir + "/modem_position", "-27.4698 153.0251 20 0 90 8 1.2");
        // The modem process prints its port as its first output line, read below.
        _modem = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --state " + _dir) { UseShellExecute = false, RedirectStandardOutput = true });
        foreach (string folder in new[] { cCommon.CONFIG_PATH, "logs", "device" }) Directory.CreateDirectory(folder);
        cCommon.sConfig c = new cCommon.sConfig(true);
        c.ModemPort = _modem.StandardOutput.ReadLine();
        c.LogPath = c.MessagesPath = Environment.CurrentDirectory + "/logs/";
        cLogicLayer.Config = c;
        ClosePort(); // opened once: this stand-in's terminal now
        Set("_modemType", cCommon.eModemTypes.Skywave);
        Set("_diagRun", true); Set("_diagResult", 0); Set("_lastSignalCheck", DateTime.MinValue); // the signal is asked for
        Set("_currentPos", new cGPSDatum()); Set("_previousPos", new cGPSDatum());
        cLogicLayer.SatelliteTime = DateTime.UtcNow; // as the power-up leaves it (AT%UTC)
        cLogicLayer.PassthruMode = false;
        cLogicLayer.OutgoingQueue = new cFromMobileMessageQueue(0);
        cLogicLayer.CompletedQueue = new cFromMobileMessageQueue(0);
        cLogicLayer.IncomingQueue = new cToMobileMessageQueue(0);
        cLogicLayer.ReceivedQueue = new cToMobileMessageQueue(0);
        // Due at once, then every 100 ms for the whole test, so the modem queue keeps running
        // behind each call.
        _modemTimer = new Timer(_ => cLogicLayer.ProcessModemQueue(), null, 0, 100);
    }

    public void Dispose()
    {
        // The timer stops first, so nothing reaches the modem after it is killed; the folder goes
        // last.
        _modemTimer.Dispose();
        _modem.Kill();
        ClosePort();
        cLogicLayer.OutgoingQueue = (cFromMobileMessageQueue)_queues[0];
        cLogicLayer.CompletedQueue = (cFromMobileMessageQueue)_queues[1];
        cLogicLayer.IncomingQueue = (cToMobileMessageQueue)_queues[2];
        cLogicLayer.ReceivedQueue = (cToMobileMessageQueue)_queues[3];
        Directory.Delete(_dir, true);
    }

    static void UseConfig(Action<cCommon.sConfig> pChange)
    {
        cCommon.sConfig c = cLogicLayer.Config;
        pChange(c);
        cLogicLayer.Config = c;
    }

    // the 1 s tick queues a position, with the time it was queued, at the config's interval; sent (AT%MGRT) once, followed (AT%MGRS) until complete,
    // moved to the completed queue; the data log records both
    [Fact]
    public void PositionReportIsQueuedAtTheIntervalSentFollowedAndCompleted()
    {
        // All four intervals at 30 s, whatever mode the fixes put the unit in.
        UseConfig(c => c.TrackingIntervalStationary = c.TrackingIntervalTaxi = c.TrackingIntervalCritical = c.TrackingIntervalCruise = 30);
        cLogicLayer.LoadConfig();
        Call("CheckGPS");
        // A zero trigger makes this first tick queue a position.
        Set("_nextPositionTrigger", 0); Set("_correctedTime", true); Set("_shutdownInProgress", false); Set("_powerMode", cCommon.ePowerMode.Sleep);
        Set("_satelliteTime", DateTime.UtcNow.AddMinutes(-1)); Set("_satelliteTimeBasemark", DateTime.UtcNow.AddMinutes(-1)); // clock corrected a minute ago
        cLogicLayer.Handle1000msTick();
        cFromMobileMessage position = Outgoing.Queue.Single();
        Assert.Equal(cCommon.eFalconMessageTypeFromMobile.NA, position.MessageType);
        Assert.All(new[] { position.Position.Time, position.Queued }, t => Assert.InRange((DateTime.UtcNow - t).TotalSeconds, 0, 5)); // the time it was queued
        // The next report 30 s on, less the time already passed.
        Assert.InRange(cLogicLayer.NextReport - cLogicLayer.MillisecondsSinceStart, 25000, 30000);

        Call("ProcessOutgoingMessagesSatellite");
        // Sent once, and Queued until the modem reports it complete.
        Assert.Equal(cCommon.eTransmitStatus.Queued, position.Status);
        position.Queued = position.Queued.AddMinutes(-1); // followed once older than 30 s
        // Up to four status checks, stopping once Completed.
        for (int i = 0; i < 4 && position.Status != cCommon.eTransmitStatus.Completed; i++) Call("RefreshMessageStatuses");
        Call("ProcessOutgoingMessagesSatellite");
        Assert.Same(position, cLogicLayer.CompletedQueue.Queue.Single());
        // The send shows once in the record; only the status check repeats.
        Assert.Single(ModemRecord.Split('\n'), l => l.Contains("AT%MGRT=\"" + position.MessageID + "\""));
        Assert.Contains("AT%MGRS=\"" + position.MessageID + "\"", ModemRecord);
        cLogicLayer.HandleLogTick();
        string log = File.ReadAllText("logs/fd_" + cLogicLayer._dataLogName + ".log");
        Assert.Contains("\t" + cLogicLayer.MessageTypeToString(position.MessageType) + "\t", log);
        Assert.Contains("(O) " + position.MessageType, log);
    }

    // refused by the modem (AT%MGRT ERROR, system error 105): sent again under a new name; past the attempts, moved to completed as failed
    [Fact]
    public void RefusedMessageIsResentUnderANewNameThenGivenUp()
    {
        // The modem answers each send with error 105 while this file holds it.
        File.WriteAllText(_dir + "/modem_fail", "105");
        cLogicLayer.AddTextMessage("7", cCommon.eFalconMessageTypeFromDevice.None, "refused", false);
        cFromMobileMessage message = Outgoing.Queue.Single();
        for (int i = 0; i < 3; i++) Call("ProcessOutgoingMessagesSatellite");
        // Three passes; the first field of the send lines gives two distinct names.
        Assert.Equal(2, ModemRecord.Split('\n').Where(l => l.Contains("AT%MGRT=")).Select(l => l.Split(',')[0]).Distinct().Count());
        Assert.Equal(new object[] { cCommon.eTransmitStatus.eERROR, 1 }, new object[] { message.Status, message.TxAttempts });
        FieldInfo systemError = typeof(cLogicLayer).GetField("_transmitSystemError", Any);
        Assert.True((bool)systemError.GetValue(null)); // error 105: the satellite LED goes red
        systemError.SetValue(null, false);
        // At three attempts the next pass gives up and moves it to completed.
        message.TxAttempts = 3;
        Call("ProcessOutgoingMessagesSatellite");
        Assert.Same(message, cLogicLayer.CompletedQueue.Queue.Single());
    }

    // a text longer than 6300 characters goes in parts, each headed with the number of parts and its own number
    [Fact]
    public void LongTextIsSplitIntoNumberedParts()
    {
        cLogicLayer.AddTextMessage("8", cCommon.eFalconMessageTypeFromDevice.None, new string('a', 6300) + "bc", false);
        // 6300 + 2 characters split into 6300 and 2, each with a 5-character header: 6305 and 7.
        Assert.Equal(new[] { 6305, 7 }, Outgoing.Queue.Select(m => m.Data.Length));
        // Bits 1 to 6 of the third character hold the number of parts.
        Assert.All(Outgoing.Queue, m => Assert.Equal(2, (m.Data[2] >> 1) & 0x3F));
        // The fifth character shifted right by one is the part's own number.
        Assert.Equal(new[] { 1, 2 }, Outgoing.Queue.Select(m => m.Data[4] >> 1));
    }

    void Fix(string pPosition)
    {
        File.WriteAllText(_dir + "/modem_position", pPosition + " 8 1.2");
        Thread.Sleep(1100); // fixes are stamped to the second
        Call("CheckGPS");
    }

    // the modem's fixes make a flight; an event is queued when its notification is 'N' (block), not when '.' (flight),
    // at the config's speeds; leaving the geofence loaded from config/falcon.geo is reported once; the landing ends the flight
    [Fact]
    public void FlightEventsFollowTheConfigAndLeavingTheGeofenceIsReportedOnce()
    {
        UseConfig(c => { c.FixedWing = true; c.BlockNotification = 'N'; c.FlightNotification = '.'; c.GeofenceNotification = 'N'; c.BlockStartSpeed = 46; });
        // A square from -27.4 to -27.6 and 152.9 to 153.1, 'I' so the unit is to stay inside it.
        File.WriteAllText(cCommon.CONFIG_PATH + "/falcon.geo", "<geofence><fences><fence type='poly'><name>YBBN</name><permission>I</permission><vertices>" +
            "<v><lat>-27.4</lat><lng>152.9</lng></v><v><lat>-27.4</lat><lng>153.1</lng></v><v><lat>-27.6</lat><lng>153.1</lng></v><v><lat>-27.6</lat><lng>152.9</lng></v>" +
            "</vertices></fence></fences></geofence>");
        Set("_inBlock", false); Set("_inFlight", false); Set("_hasFlown", false); // as the power up leaves them
        foreach (string field in new[] { "_blockStart", "_blockEnd", "_hoverStart", "_previousPosForCruise" }) Set(field, new cGPSDatum());
        Func<cCommon.eFalconMessageTypeFromMobile, int> queued = t => Outgoing.Queue.Count(m => m.MessageType == t);

        Fix("-27.4698 153.0251 20 0 90");
        Fix("-27.4690 153.0260 20 40 90"); // under the block start speed
        Assert.Equal(0, queued(cCommon.eFalconMessageTypeFromMobile.BlockStart));
        // 60 is over the block start speed of 46.
        Fix("-27.4690 153.0265 20 60 90");
        Assert.Equal(1, queued(cCommon.eFalconMessageTypeFromMobile.BlockStart));
        cLogicLayer.GeofencesLoad();
        Fix("-27.3000 153.0600 500 150 90"); // takeoff, out of the fence
        Assert.True((bool)typeof(cLogicLayer).GetField("_inFlight", Any).GetValue(null));
        // FlightNotification '.' so the takeoff is not queued.
        Assert.Equal(0, queued(cCommon.eFalconMessageTypeFromMobile.TakeOff));
        ((cGeofences)typeof(cLogicLayer).GetField("_geofences", Any).GetValue(null)).Items[0].PositionTimeChecked = DateTime.MinValue;
        Fix("-27.2000 153.1000 900 250 90"); // still out, checked again
        // Two fixes outside, one excursion.
        Assert.Equal(1, queued(cCommon.eFalconMessageTypeFromMobile.GeofenceExcursion));
        Fix("-27.2100 153.1100 300 80 90"); // under the landing speed
        Assert.False((bool)typeof(cLogicLayer).GetField("_inFlight", Any).GetValue(null));
    }

    // in cruise the climb is checked once each 30 s against the fix 30 s before; a baseline without a track gives no
    // course change, nor does a turn of 10 degrees across north (355 to 5)
    [Fact]
    public void CruiseClimbIsReportedOnceEachIntervalAndNoTrackIsNoCourseChange()
    {
        UseConfig(c => { c.FixedWing = true; c.CruiseNotification = 'N'; c.CruiseMinimumSpeed = 185; c.CruiseMinimumAltitude = 1000; c.RateOfChangeAscent = 100; c.CourseChange = 20; });
        Set("_inFlight", true);
        foreach (string field in new[] { "_blockStart", "_blockEnd", "_hoverStart", "_previousPosForCruise" }) Set(field, new cGPSDatum()); // as the power up leaves them
        DateTime start = cLogicLayer.SatelliteTime;
        // 62 fixes; 10 m a second is 600 a minute, over 100, and 60 s of climb gives two 30 s
        // checks.
        for (int i = -1; i <= 60; i++) // a fix a second at 400 km/h, climbing 600 m/min; the first ones without a track
        {
            // The last fix becomes the previous one before each new fix.
            Set("_previousPos", typeof(cLogicLayer).GetField("_currentPos", Any).GetValue(null));
            // Track null through i = 0, 355 up to i = 30, then 5.
            Set("_currentPos", new cGPSDatum(start.AddSeconds(i), -27.4, 153.0, 400, 2000 + 10 * i, i <= 0 ? (double?)null : i <= 30 ? 355 : 5, 1.2, '3', 8));
            Call("CheckNotifications");
        }
        Assert.Equal(2, Outgoing.Queue.Count(m => m.MessageType == cCommon.eFalconMessageTypeFromMobile.RateOfAscent));
        // 10 degrees across north is under the course change of 20.
        Assert.DoesNotContain(Outgoing.Queue, m => m.MessageType == cCommon.eFalconMessageTypeFromMobile.ChangeOfCourse);
    }

    // a fence to stay inside is broken outside it and above its ceiling; one to stay out of, inside it
    [Fact]
    public void GeofencePermissionDecidesWhichSideIsAViolation()
    {
        // A unit square from 0 to 1 in latitude and longitude, ceiling 3000.
        cGeofence fence = new cGeofence { GeoType = "poly", MaxAltitude = 3000, Latitudes = new[] { 0.0, 0, 1, 1 }, Longitudes = new[] { 0.0, 1, 1, 0 } };
        fence.Permission = cCommon.eGeofencePermission.Inside;
        // Inside, outside, and inside above the ceiling.
        Assert.Equal(new[] { false, true, true }, new[] { fence.Violation(0.5, 0.5, 100), fence.Violation(1.5, 0.5, 100), fence.Violation(0.5, 0.5, 4000) });
        fence.Permission = cCommon.eGeofencePermission.Outside;
        Assert.Equal(new[] { true, false }, new[] { fence.Violation(0.5, 0.5, 100), fence.Violation(1.5, 0.5, 100) });
    }

    // geofences from the satellite are kept in falcon.geo and loaded back as they came: the polygon's vertices, each
    // permission, and an ellipse long in latitude (a point 0.3 deg south of its centre is inside the fence to stay out of)
    [Fact]
    public void GeofencesFromTheSatelliteAreSavedAndLoadedBack()
    {
        Call("ProcessGeofences", "<geofence><fences><fence type='poly'><name>YBBN</name><permission>I</permission><vertices>" +
            "<v><lat>-27.4</lat><lng>152.9</lng></v><v><lat>-27.4</lat><lng>153.1</lng></v><v><lat>-27.6</lat><lng>153.1</lng></v><v><lat>-27.6</lat><lng>152.9</lng></v></vertices></fence>" +
            "<fence type='ellipse'><name>North</name><permission>O</permission><lat>-26.0</lat><lng>153.0</lng><radX>0.1</radX><radY>0.5</radY><angle>0</angle></fence></fences></geofence>");
        cLogicLayer.GeofencesLoad();
        cGeofence[] fences = ((cGeofences)typeof(cLogicLayer).GetField("_geofences", Any).GetValue(null)).Items;
        Assert.Equal(2, fences.Length);
        Assert.Equal(new[] { -27.4, -27.4, -27.6, -27.6 }, fences[0].Latitudes);
        Assert.Equal(new[] { cCommon.eGeofencePermission.Inside, cCommon.eGeofencePermission.Outside }, fences.Select(f => f.Permission).ToArray());
        Assert.True(fences[1].Violation(-26.3, 153.0, 100));
    }

    // the marker list from the satellite is kept in falcon.mrk and loaded back, an ampersand and all
    [Fact]
    public void MarkersFromTheSatelliteAreSavedAndLoadedBack()
    {
        // Sixteen names, with an ampersand and angle brackets the file has to keep.
        Call("ProcessMarkersList", "Fuel & Oil|Gate <3>|c|d|e|f|g|h|i|j|k|l|m|n|o|p");
        cLogicLayer.MarkersLoad();
        cMarkers markers = (cMarkers)typeof(cLogicLayer).GetField("_markers", Any).GetValue(null);
        Assert.Equal(new[] { "Fuel & Oil", "Gate <3>", "p" }, new[] { markers.Marker1, markers.Marker2, markers.Marker16 });
    }

    // two forward messages, the second compressed, are fetched, decoded and kept until the phone lists them over Bluetooth
    [Fact]
    public void ForwardMessagesAreFetchedDecodedAndListedToThePhone()
    {
        File.WriteAllText("device/bluetooth_paired", "1");
        File.Delete("device/phone_out");
        // A fresh queue so only these requests are answered.
        cLogicLayer.BluetoothQueue = new cBluetoothIncomingQueue(0);
        string[] texts = { "Hello crew", "Fuel stop at YBBN approved" };
        string from = string.Empty;
        for (int i = 0; i < 2; i++)
        {
            Thread.Sleep(i * 1100); // a second later
            // The first as plain text, the second compressed.
            File.AppendAllText(_dir + "/modem_inbox", "128 3 " + (i == 0 ? "text " : "gzip ") + texts[i] + "\n");
            Call("CheckForIncomingSatellite");
            Call("ProcessIncomingMessagesSatellite"); // AT%MGFG, decoded
            Call("ProcessIncomingMessagesSatellite"); // kept for the phone
            Assert.Equal(texts[i], cLogicLayer.ReceivedQueue.Queue[i].Message);
            cLogicLayer.BluetoothQueue.AddMessage(new cBluetoothMessage(cCommon.eBluetoothBufferStatus.Complete, DateTime.UtcNow)
                { Request = "<fbti id=\"" + (i + 1) + "\"><command type=\"8\">N" + from + "</command></fbti>" });
            Call("ProcessBluetoothQueue");
            string sent = File.ReadAllText("device/phone_out");
            Assert.EndsWith(">" + texts[i] + "</m></fbto>", sent);
            from = sent.Substring(sent.LastIndexOf("e='") + 3, 20); // the phone asks for what came after
        }
    }

    // the server asks for the configuration (ConfigToBytes goes back), then its update changes falcon.cfg
    [Fact]
    public void ConfigFromTheSatelliteIsSentBackAndAnUpdateChangesFalconCfg()
    {
        UseConfig(c => c.CourseChange = 20);
        byte[] current = (byte[])Call("ConfigToBytes");
        byte[] update = (byte[])current.Clone();
        update[1] = update[2] = 0x44; // the four tracking intervals to mapping 4, 60 s
        update[17] |= 0x10; // the rate of change notification to N
        // A configuration request, then the update as a string of bytes.
        File.WriteAllText(_dir + "/modem_inbox", "128 5 text ?\n128 1 text " + cCommon.ByteArrayToString(update) + "\n");
        Call("CheckForIncomingSatellite");
        // Two messages, each taking one pass to fetch and one to handle.
        for (int i = 0; i < 4; i++) Call("ProcessIncomingMessagesSatellite");
        Assert.Contains(Outgoing.Queue, m => m.MessageType == cCommon.eFalconMessageTypeFromMobile.eSerialisedMobileConfig && m.Data == cCommon.ByteArrayToString(current));
        // falcon.cfg is read as UTF-16 (Encoding.Unicode).
        string cfg = File.ReadAllText(cCommon.CONFIG_PATH + "/falcon.cfg", Encoding.Unicode);
        foreach (string name in new[] { "Stationary", "Taxi", "Critical", "Cruise" })
            Assert.Contains("<trackingInterval" + name + ">60</trackingInterval" + name + ">", cfg);
        // The config now gives back exactly the update's bytes.
        Assert.Equal(cCommon.ByteArrayToString(update), cCommon.ByteArrayToString((byte[])Call("ConfigToBytes")));
    }

    // the GPS listener of a SignalGenerics modem stops when the power down asks it to
    [Fact]
    public void GpsListenerStopsWhenAsked()
    {
        Set("_satelliteLocked", false);
        cLogicLayer.StartGPSListener();
        // On a task, so a listener that never stops fails the test after 5 s instead of hanging
        // it.
        Assert.True(Task.Run(() => cLogicLayer.StopGPSListener()).Wait(5000));
    }
}
