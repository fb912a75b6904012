// falcon_logic's rules: the config mappings (GetMapping… pairs) and the voltage checks, through cLogicLayer's own code
// (its private members by reflection). Messages queued here go to a queue of their own, put back afterwards.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using rendara;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own outgoing queue, and
/// Dispose restores the previous one afterwards.
/// </summary>
public class LogicRulesTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so this holds the queue that was in
    /// place before the constructor replaces it.
    /// </summary>
    readonly cFromMobileMessageQueue _outgoing = cLogicLayer.OutgoingQueue;

    /// <summary>
    /// Only non-public static methods are found here, so a public method name makes GetMethod
    /// return null.
    /// </summary>
    static object Call(string pName, params object[] pArgs)
    {
        return typeof(cLogicLayer).GetMethod(pName, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, pArgs);
    }

    /// <summary>
    /// LogPath points at the logs folder the constructor creates, so any log written during the
    /// test goes there; the changed copy is then written back through the setter.
    /// </summary>
    static void UseConfig(Action<cCommon.sConfig> pChange)
    {
        cCommon.sConfig c = cLogicLayer.Config;
        c.LogPath = Environment.CurrentDirectory + "/logs/";
        pChange(c);
        cLogicLayer.Config = c;
    }

    public LogicRulesTests()
    {
        Directory.CreateDirectory(cCommon.CONFIG_PATH);
        Directory.CreateDirectory(Environment.CurrentDirectory + "/logs");
        cLogicLayer.OutgoingQueue = new cFromMobileMessageQueue(0);
        // The other three queues are created only when they are null, so queues that earlier code
        // set up are kept.
        if (cLogicLayer.CompletedQueue == null) cLogicLayer.CompletedQueue = new cFromMobileMessageQueue(0);
        if (cLogicLayer.IncomingQueue == null) cLogicLayer.IncomingQueue = new cToMobileMessageQueue(0);
        if (cLogicLayer.ReceivedQueue == null) cLogicLayer.ReceivedQueue = new cToMobileMessageQueue(0);
    }

    public void Dispose()
    {
        cLogicLayer.OutgoingQueue = _outgoing;
    }

    [Fact]
    public void EachGetMappingPairRoundTripsThroughConfigToBytesAndProcessConfigUpdate()
    {
        UseConfig(c =>
        {
            c.TrackingIntervalStationary = 30; c.TrackingIntervalTaxi = 600; c.TrackingIntervalCritical = 15; c.TrackingIntervalCruise = 3600;
            c.BlockStartSpeed = 46; c.BlockEndSpeed = 28; c.TakeoffSpeed = 129; c.LandingSpeed = 101;
            c.CruiseMinimumSpeed = 203; c.CruiseMinimumAltitude = 9000; c.AltitudeChange = 609;
        });
        cCommon.sConfig sent = cLogicLayer.Config;
        byte[] bytes = (byte[])Call("ConfigToBytes");

        // The second set overwrites some of the encoded values, so any field the update failed to
        // carry would show a mismatch.
        UseConfig(c => { c.TrackingIntervalStationary = 180; c.BlockStartSpeed = 37; c.TakeoffSpeed = 120; c.CruiseMinimumAltitude = 15000; c.AltitudeChange = 304; });
        Call("ProcessConfigUpdate", bytes);

        cCommon.sConfig got = cLogicLayer.Config;
        // Object arrays compare element by element with Equals, so fields of different types can
        // be checked in one assertion.
        Assert.Equal(new object[] { sent.TrackingIntervalStationary, sent.TrackingIntervalTaxi, sent.TrackingIntervalCritical, sent.TrackingIntervalCruise,
                sent.BlockStartSpeed, sent.BlockEndSpeed, sent.TakeoffSpeed, sent.LandingSpeed, sent.CruiseMinimumSpeed, sent.CruiseMinimumAltitude, sent.AltitudeChange },
            new object[] { got.TrackingIntervalStationary, got.TrackingIntervalTaxi, got.TrackingIntervalCritical, got.TrackingIntervalCruise,
                got.BlockStartSpeed, got.BlockEndSpeed, got.TakeoffSpeed, got.LandingSpeed, got.CruiseMinimumSpeed, got.CruiseMinimumAltitude, got.AltitudeChange });
    }

    [Fact]
    public void VoltageReadingsCondenseAndALowVoltageIsDetected()
    {
        // 25 readings, most recent first, become one average per second; missing readings are left out
        double[] readings = Enumerable.Range(0, 25).Select(i => i == 1 ? double.MinValue : 10.0 + i / 5).ToArray();
        // Integer division makes i/5 step once every five readings: i 0 to 4 give 10, and so on up
        // to i 20 to 24, which give 14. Leaving out the MinValue at i=1 still averages to 10.
        Assert.Equal(new double[] { 10, 11, 12, 13, 14 }, (double[])Call("CondenseVoltages", readings));

        // started on 28 V (the stand-in's external voltage), the voltage falls to 15 V: under the configured 19 V, still external power
        UseConfig(c => { c.LowVoltage = 19.0; c.LowVoltageNotification = 'N'; c.EngineNotification = '.'; });
        // _startVoltage is zeroed, so no start value from an earlier test carries into this one.
        typeof(cLogicLayer).GetField("_startVoltage", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0.0);
        Directory.CreateDirectory("device");
        foreach (int mv in new[] { 28000, 15000 })
        {
            File.WriteAllText("device/external_mv", mv.ToString());
            // Twenty-five readings fill one full set, as in the example above, before CheckVoltage
            // judges it.
            for (int i = 0; i < 25; i++) cLogicLayer.GetVoltages();
            Call("CheckVoltage");
        }
        // The 15000 mV reading is expected as the text 15.0 in the queued LowVoltage message.
        Assert.Contains(cLogicLayer.OutgoingQueue.Queue, m => m.MessageType == cCommon.eFalconMessageTypeFromMobile.LowVoltage && m.Data == "15.0");
    }
}
