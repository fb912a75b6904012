// falcon_control's own interfaces through falcon_logic's code (the phone over Bluetooth, LEDs, buttons, G-force):
// the device files of the hardware stand-in in device/ under the working folder; messages go to a queue of their own.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using rendara;
using Xunit;

public class DeviceInterfaceTests : IDisposable
{
	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
	/// <summary>
	/// Taken when xUnit builds the instance for each test, so Dispose can put the shared queues
	/// back.
	/// </summary>
	readonly cFromMobileMessageQueue _outgoing = cLogicLayer.OutgoingQueue;
	readonly cToMobileMessageQueue _received = cLogicLayer.ReceivedQueue;
	readonly cBluetoothIncomingQueue _bluetooth = cLogicLayer.BluetoothQueue;

	static object Call(string pName, params object[] pArgs) => typeof(cLogicLayer).GetMethod(pName, Any).Invoke(null, pArgs);
	static object Get(string pName) => typeof(cLogicLayer).GetField(pName, Any).GetValue(null);
	static void Set(string pName, object pValue) => typeof(cLogicLayer).GetField(pName, Any).SetValue(null, pValue);
	static void Device(string pName, string pText) => File.WriteAllText("device/" + pName, pText);
	/// <summary>
	/// Empty when the unit has written nothing yet.
	/// </summary>
	static string PhoneOut => File.Exists("device/phone_out") ? File.ReadAllText("device/phone_out") : string.Empty;

	// what the phone sends is read as the listener thread reads it, then the 5 s tick answers it
	static void Phone(params string[] pWrites)
	{
		// One CheckForBluetoothData per write, so each write arrives as its own read and a frame
		// can span two of them.
		foreach (string xWrite in pWrites)
		{
			File.AppendAllText("device/phone_in", xWrite);
			cLogicLayer.CheckForBluetoothData();
		}
		// Processed once, after all the writes.
		Call("ProcessBluetoothQueue");
	}

	public DeviceInterfaceTests()
	{
		Directory.CreateDirectory("device");
		Directory.CreateDirectory(Environment.CurrentDirectory + "/logs");
		cCommon.sConfig c = cLogicLayer.Config;
		c.LogPath = Environment.CurrentDirectory + "/logs/";
		// 'N' so readings past the excess-G limit queue their messages.
		c.ExcessGNotification = 'N';
		cLogicLayer.Config = c;
		cLogicLayer.OutgoingQueue = new cFromMobileMessageQueue(0);
		// Created only when missing; these two are not put back in Dispose.
		if (cLogicLayer.CompletedQueue == null) cLogicLayer.CompletedQueue = new cFromMobileMessageQueue(0);
		if (cLogicLayer.IncomingQueue == null) cLogicLayer.IncomingQueue = new cToMobileMessageQueue(0);
		cLogicLayer.ReceivedQueue = new cToMobileMessageQueue(0);
		cLogicLayer.BluetoothQueue = null;
		cLogicLayer.InitBluetooth();
		Device("bluetooth_paired", "1");
		// Emptied so each test sees only its own answers.
		Device("phone_out", string.Empty);
		Device("buttons", "0");
		// Statics outlive a test, so these are set to a known state before each one.
		Set("_powerMode", cCommon.ePowerMode.mains);
		Set("_alertMode", false);
		Set("_quietMode", false);
		Set("_passthruMode", false);
		Set("_geofenceViolation", false);
		Set("_shutdownInProgress", false);
		Set("_diagResult", 0);
	}

	public void Dispose()
	{
		cLogicLayer.OutgoingQueue = _outgoing;
		cLogicLayer.ReceivedQueue = _received;
		cLogicLayer.BluetoothQueue = _bluetooth;
		Set("_alertMode", false);
		Set("_quietMode", false);
	}

	// a frame split across two reads is put together, answered in 20-character parts led by its hash
	[Fact]
	public void FrameSplitAcrossReadsIsAnsweredInParts()
	{
		Phone("<fbti id=\"7\"><comm", "and type=\"1\"></command></fbti>");
		cBluetoothMessage xMsg = cLogicLayer.BluetoothQueue["7"];
		Assert.StartsWith("<fbto id='7' type='" + (int)cCommon.eFalconMessageTypeToMobile.Config + "'><c>", xMsg.Response);
		Assert.All(xMsg.ResponseParts, p => Assert.True(p.Length <= 20));
		// Two lowercase hex characters of the hash, then the frame; the next assertion shows the
		// rest is the response unchanged.
		Assert.Matches("^[0-9a-f]{2}<fbto id='7'", PhoneOut);
		Assert.Equal(PhoneOut.Substring(2), xMsg.Response);
	}

	// an unacknowledged response is resent 3 times and then failed; an acknowledged one is not resent
	[Fact]
	public void UnacknowledgedResponseIsResentThreeTimesThenFailed()
	{
		Phone("<fbti id=\"5\"><command type=\"3\"></command></fbti><fbti id=\"6\"><command type=\"21\"></command></fbti>",
			"<fbti id=\"8\"><command type=\"25\">6</command></fbti>");
		for (int i = 0; i < 4; i++)
		{
			// An expiry in the past makes each pass treat 5 and 6 as due; id 8's type 25
			// acknowledges 6, so 6 keeps its one send.
			cLogicLayer.BluetoothQueue["5"].Expiry = cLogicLayer.BluetoothQueue["6"].Expiry = DateTime.MinValue;
			Call("ProcessBluetoothQueue");
		}
		// The first send plus three resends; the fourth pass fails 5 instead of sending it.
		Assert.Equal(4, Regex.Matches(PhoneOut, "<fbto id='5'").Count);
		Assert.Equal(1, Regex.Matches(PhoneOut, "<fbto id='6'").Count);
		Assert.Equal(cCommon.eBluetoothBufferStatus.TransmissionFailed, cLogicLayer.BluetoothQueue["5"].Status);
		Assert.Equal(cCommon.eBluetoothBufferStatus.eACKNOWLEDGED, cLogicLayer.BluetoothQueue["6"].Status);
	}

	// an unknown type and a frame without an id are not answered; id 0 clears the queue and is answered
	[Fact]
	public void UnknownTypeAndMissingIdAreNotAnsweredAndIdZeroClearsTheQueue()
	{
		Phone("<fbti id=\"9\"><command type=\"99\"></command></fbti><fbti><command type=\"3\"></command></fbti>");
		Assert.Equal(string.Empty, PhoneOut);
		Phone("<fbti id=\"0\"><command type=\"3\"></command></fbti>");
		// The one entry left is id 0 itself.
		Assert.Equal(1, cLogicLayer.BluetoothQueue.Size);
		Assert.Contains("<fbto id='0'", PhoneOut);
	}

	// the flight-times request gives the time of each event the flight has recorded, empty until it has happened
	[Fact]
	public void FlightTimesGiveTheTakeoffTimeAndNothingForEventsNotYetHappened()
	{
		cCommon.sConfig c = cLogicLayer.Config;
		c.FlightNotification = 'N';
		cLogicLayer.Config = c;
		foreach (string xEvent in new[] { "_reportedBlockStart", "_reportedTakeoff", "_reportedLanding", "_reportedBlockEnd", "_blockStart", "_blockEnd", "_hoverStart", "_previousPosForCruise" })
			Set(xEvent, new cGPSDatum()); // as the power up leaves them
		DateTime xTakeoff = new DateTime(2026, 12, 11, 2, 0, 0);
		Set("_inBlock", true); Set("_inFlight", false);
		// Speed 40 then 150 and altitude 20 then 500 across 5 s while in block: CheckNotifications
		// takes the later fix as the takeoff.
		Set("_previousPos", new cGPSDatum(xTakeoff.AddSeconds(-5), -27.4, 153.0, 40, 20, 90, 1.2, '3', 8));
		Set("_currentPos", new cGPSDatum(xTakeoff, -27.4, 153.0, 150, 500, 90, 1.2, '3', 8));
		Call("CheckNotifications");
		Phone("<fbti id=\"4\"><command type=\"21\"></command></fbti>");
		// The takeoff time as DateTime formats it; block start, landing and block end stay empty.
		Assert.Contains("<fts><bs></bs><to>" + xTakeoff + "</to><ld></ld><be></be></fts>", PhoneOut);
	}

	// the message list gives the earliest message; a later one from the server, not given, stays unread
	[Fact]
	public void MessageListMarksReadOnlyTheMessageItGives()
	{
		cLogicLayer.AddTextMessage("3", cCommon.eFalconMessageTypeFromDevice.SendText, "On my way", false);
		// Marked Read and a minute later than the text, so it comes after it.
		cToMobileMessage xLater = new cToMobileMessage(cCommon.eReceiveStatus.Read, "FM01.01", 5, cLogicLayer.SatelliteTime.AddMinutes(1))
			{ MessageType = cCommon.eFalconMessageTypeToMobile.Configuration, Message = "Fuel at YBBN", RawData = new byte[5] };
		cLogicLayer.ReceivedQueue.AddMessage(xLater);
		Phone("<fbti id=\"2\"><command type=\"8\">N</command></fbti>");
		Assert.DoesNotContain("Fuel at YBBN", PhoneOut);
		// Read stays MinValue: only the message given is marked.
		Assert.Equal(DateTime.MinValue, xLater.Read);
	}

	// the phone's status and the post-upgrade report give the running firmware's version
	[Fact]
	public void StatusAndUpgradeReportGiveTheRunningFirmwareVersion()
	{
		object xSerial = Get("_modemSerial");
		Set("_fullMessageSent", false);
		Set("_modemSerial", "01234567SKYFAB0"); // the modem known, as the power up leaves it
		Phone("<fbti id=\"2\"><command type=\"0\"></command></fbti>");
		// Put back at once so later tests see their own serial.
		Set("_modemSerial", xSerial);
		Assert.Contains("<fv>" + cCommon.FirmwareVersion + "</fv>", PhoneOut);
		cLogicLayer.AddFirmwareUpgradeMessage();
		// The single queued message's data opens with the version and a '|'.
		Assert.StartsWith(cCommon.FirmwareVersion + "|", Assert.Single(cLogicLayer.OutgoingQueue.Queue).Data);
	}

	// once an upgrade is prepared, the 5 s tick still answers the phone's files for it
	[Fact]
	public void UpgradeFileIsAnsweredAfterThePrepare()
	{
		try
		{
			Phone("<fbti id=\"3\"><command type=\"13\" dest=\"upgrade\"></command></fbti>");
			File.AppendAllText("device/phone_in", "<fbti id=\"4\"><command type=\"14\" dest=\"upgrade\" fileName=\"notes.txt\" rights=\"\">48690a</command></fbti>");
			// Read but not passed to ProcessBluetoothQueue, so only the 5 s tick can answer it.
			cLogicLayer.CheckForBluetoothData();
			cLogicLayer.Handle5000msTick();
			Assert.Contains("<fbto id='4' type='15' fileName='notes.txt'>OK</fbto>", PhoneOut);
			Assert.Equal("Hi\n", File.ReadAllText("upgrade/notes.txt"));
		}
		finally { Set("_upgrading", false); }
	}

	// the 500 ms tick writes the colours of the unit's state, at the brightness of the ambient light
	[Fact]
	public void LedsFollowTheStateAndTheAmbientLight()
	{
		Device("external_mv", "13800");
		Device("ambient", "500");
		// 25 reads fill the voltage readings with 13800 mV.
		for (int i = 0; i < 25; i++) cLogicLayer.GetVoltages();
		Set("_isDaytime", true);
		Call("RefreshBrightness");
		Set("_alertMode", true);
		cLogicLayer.ReceivedQueue.AddMessage(new cToMobileMessage(cCommon.eReceiveStatus.Available, "FM01.01", 5, DateTime.UtcNow));
		cLogicLayer.Handle500msTick();
		string[] xLeds = File.ReadAllText("device/leds").Split(' ').Select(s => s.Trim()).ToArray();
		// First the brightness, then the first LED's colour; the entries from the fifth on give
		// the last LEDs.
		Assert.Equal(new[] { "100", cCommon.eLEDColors.Orange.ToString() }, xLeds.Take(2));
		Assert.Equal(new[] { cCommon.eLEDColors.Violet.ToString(), cCommon.eLEDColors.Magenta.ToString() }, xLeds.Skip(4));
		Device("bluetooth_paired", "0");
		// Read with no tick after the pairing file changed.
		Assert.Equal(cCommon.eLEDColors.Yellow, cLogicLayer.LED4Bluetooth.Color);
	}

	// once past its trigger the 1 s tick enters quiet mode (the LEDs go out); a button press wakes them
	[Fact]
	public void QuietModeAfterItsTriggerAndAButtonPressWakes()
	{
		DateTime xNow = DateTime.UtcNow;
		// Satellite time 200 s back and the trigger 100 s back, so the trigger is already past on
		// this tick.
		Set("_satelliteTime", xNow.AddSeconds(-200));
		Set("_satelliteTimeBasemark", xNow.AddSeconds(-200));
		Set("_quietModeTrigger", xNow.AddSeconds(-100));
		Set("_upgrading", true);
		try { cLogicLayer.Handle1000msTick(); } finally { Set("_upgrading", false); }
		Assert.True((bool)Get("_quietMode"));
		Assert.Equal(cCommon.eLEDColors.Off, cLogicLayer.LED4Bluetooth.Color);
		// A press (8) and then a release; the wake shows after the release.
		Device("buttons", "8");
		Call("CheckButtons");
		Device("buttons", "0");
		Call("CheckButtons");
		Assert.False((bool)Get("_quietMode"));
	}

	// the alert button held 3 s turns alert mode on with its message, held again off; a short press changes nothing
	[Fact]
	public void AlertHeldTogglesAlertModeAndAShortPressDoesNot()
	{
		// Press, backdate the press 4 s so it counts as held past 3 s, release; true when exactly
		// one message of the type is queued.
		Func<cCommon.eFalconMessageTypeFromMobile, bool> xHold = pType =>
		{
			Device("buttons", "1");
			Call("CheckButtons");
			Set("_lastAlertPressed", cLogicLayer.SatelliteTime.AddSeconds(-4));
			Call("CheckButtons");
			Device("buttons", "0");
			Call("CheckButtons");
			return cLogicLayer.OutgoingQueue.Queue.Count(m => m.MessageType == pType) == 1;
		};
		// A press released at once, never held.
		Device("buttons", "1");
		Call("CheckButtons");
		Device("buttons", "0");
		Call("CheckButtons");
		Assert.False((bool)Get("_alertMode"));
		Assert.True(xHold(cCommon.eFalconMessageTypeFromMobile.AlertModeOn));
		Assert.True((bool)Get("_alertMode"));
		Assert.True(xHold(cCommon.eFalconMessageTypeFromMobile.AlertModeOff));
		Assert.False((bool)Get("_alertMode"));
	}

	// a reading above the configured excess-G limit queues the excess-G message with its G value; below it nothing;
	// a value past what its byte holds leaves the message unencoded, never sent without it
	[Fact]
	public void ExcessGAboveTheLimitOnly()
	{
		// Of the five readings only 9.5 and 13.0 queue a message; 8.5 stays below the limit.
		foreach (string xReading in new[] { "0.0 0.0 1.0", "0.0 0.0 8.5", "0.1 0.2 9.5", "0.0 0.0 1.0", "0.0 0.0 13.0" })
		{
			Device("accelerometer", xReading);
			Call("CheckG");
		}
		Assert.Equal(2, cLogicLayer.OutgoingQueue.Size);
		cFromMobileMessage xMsg = cLogicLayer.OutgoingQueue.Queue[0];
		Assert.Equal(cCommon.eFalconMessageTypeFromMobile.ExcessGPositive, xMsg.MessageType);
		// The G value goes with one decimal.
		Assert.Equal("9.5", xMsg.Data);
		Assert.Empty(cLogicLayer.OutgoingQueue.Queue[1].EncodedMessage); // 13 G is more than its byte holds: no message without its value
	}
}
