// falcon_control with falcon_logic: the power handling through their own code, the device files in a temporary working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using rendara;
using Xunit;

public class ControlTests
{
	/// <summary>
	/// Static only: every member these helpers reach is static, and a name not found gives a null
	/// FieldInfo or MethodInfo, then a NullReferenceException.
	/// </summary>
	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
	static object Get(Type pType, string pName) => pType.GetField(pName, Any).GetValue(null);
	static void Set(Type pType, string pName, object pValue) => pType.GetField(pName, Any).SetValue(null, pValue);
	static object Call(Type pType, string pName, params object[] pArgs) => pType.GetMethod(pName, Any).Invoke(null, pArgs);

	/// <summary>
	/// Written and read back at once, so the logic layer's voltage holds the new millivolts before
	/// the next call.
	/// </summary>
	static void Power(string pDir, int pMillivolts)
	{
		File.WriteAllText(pDir + "/device/external_mv", pMillivolts.ToString());
		cLogicLayer.GetVoltages();
	}

	// falcon_control's power tick decides on the external power over 5 seconds, then runs the power down;
	// the power back (as the countdown sees it) runs the power up again, and the power tick that sees it switched
	// replaces its timer
	[Fact]
	public void PowerLostForFiveSecondsPowersDownAndPowerBackPowersUp()
	{
		Type xControl = typeof(FalconControl), xLogic = typeof(cLogicLayer);
		// A new folder for each run, so device files left by another run never decide the power.
		string xOld = Environment.CurrentDirectory, xDir = Path.Combine(Path.GetTempPath(), "control" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(xDir + "/device");
		// cCommon starts in the working folder that holds falcon_logic.dll
		cCommon.sConfig xConfig = new cCommon.sConfig(true);
		xConfig.LogPath = xDir + "/";
		cLogicLayer.Config = xConfig;
		// Never fires; it becomes the control's power timer, so the end of the test can see it
		// disposed once the tick replaces it.
		Timer xPowerTimer = new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
		// Kept to be put back in finally, as the control's statics outlive this test.
		object xPowerCallBack = Get(xControl, "_powerCallBack");
		try
		{
			Environment.CurrentDirectory = xDir;
			// Cleared so no voltage history from an earlier test takes part in the decision.
			Set(xLogic, "_firstPowerUp", false);
			Set(xLogic, "_previousVoltageTimestamp", 0);
			Set(xLogic, "_previousVoltage", new cHardwareAPI.sVoltage());
			// no timers started by the test (the power timer a power switch starts does nothing)
			Set(xControl, "tm1000msActive", true);
			Set(xControl, "tmPowerActive", true);
			Set(xControl, "tmPower", xPowerTimer);
			Set(xControl, "_powerCallBack", new TimerCallback(_ => { }));

			Power(xDir, 12500);
			Call(xControl, "PowerSwitched", true);
			Set(xControl, "_externalPower", true);
			Call(xControl, "tmPowerCallback", (object)null);
			Assert.Equal(cCommon.ePowerMode.mains, Get(xLogic, "_powerMode"));
			Assert.False(cLogicLayer.ShutdownMode);

			// the loss is noticed, but within 5 seconds nothing is switched
			Power(xDir, 0);
			Call(xControl, "tmPowerCallback", (object)null);
			Call(xControl, "tmPowerCallback", (object)null);
			Assert.False(cLogicLayer.ShutdownComplete);

			// 5 seconds later the power down runs to its end
			Set(xLogic, "_previousVoltageTimestamp", cLogicLayer.MillisecondsSinceStart - 6000);
			Call(xControl, "tmPowerCallback", (object)null);
			Assert.True(cLogicLayer.ShutdownComplete);
			Assert.Equal(cCommon.ePowerMode.falling, Get(xLogic, "_powerMode"));
			Assert.True(cLogicLayer.ShutdownMode);

			Power(xDir, 12500);
			Assert.True(cLogicLayer.ExternalPower);
			Call(xControl, "PowerSwitched", true);
			Assert.False(cLogicLayer.ShutdownComplete);
			Assert.Equal(cCommon.ePowerMode.Active, Get(xLogic, "_powerMode"));

			Call(xControl, "tmPowerCallback", (object)null);
			// Change on a disposed Timer throws ObjectDisposedException, which shows the old timer
			// was disposed, not only dropped.
			Assert.Throws<ObjectDisposedException>(() => xPowerTimer.Change(0, 1000));
		}
		finally
		{
			((Timer)Get(xControl, "tmPower")).Dispose();
			Set(xControl, "_powerCallBack", xPowerCallBack);
			Environment.CurrentDirectory = xOld;
			// Deleted only after the working directory has moved back out of it.
			Directory.Delete(xDir, true);
		}
	}

	// a client that drops its connection (a reset) leaves the WiFi listener answering the next one
	[Fact]
	public void WifiListenerAnswersTheNextClientAfterOneDrops()
	{
		// Created only when missing, as another test may already hold one.
		if (cLogicLayer.WifiQueues == null) cLogicLayer.WifiQueues = new Dictionary<string, cWifiIncomingQueue>();
		cLogicLayer.MonitorWifi = true;
		Thread xListener = new Thread(() => Call(typeof(FalconControl), "LaunchWiFiListener"));
		xListener.Start();
		try
		{
			for (int i = 0; i < 2; i++)
				using (TcpClient xClient = Connect())
				{
					byte[] xRecord = Encoding.ASCII.GetBytes("POST /emm HTTP/1.1\r\n\r\n{\"serialNumber\":\"ABC_1\"}<EOF>"), xReply = new byte[256];
					xClient.GetStream().Write(xRecord, 0, xRecord.Length);
					Assert.StartsWith("{\"s\":false", Encoding.ASCII.GetString(xReply, 0, xClient.GetStream().Read(xReply, 0, xReply.Length)));
					// Linger on with a zero timeout makes Close send a reset instead of a normal
					// close.
					xClient.LingerState = new LingerOption(true, 0);
					xClient.Client.Close();
				}
		}
		finally
		{
			// The listener waits in an accept, so one more connection lets it see the flag; a
			// refused one means it has already stopped.
			cLogicLayer.MonitorWifi = false;
			try { Connect().Close(); } catch (SocketException) { }
			// Joined so port 13000 is free for the next test.
			xListener.Join();
			cLogicLayer.MonitorWifi = true;
		}
	}

	static TcpClient Connect()
	{
		// Up to 50 retries 100 ms apart (about 5 s) while the listener starts; the 51st failure is
		// thrown, as the filter no longer holds.
		for (int i = 0; ; i++)
			try { return new TcpClient("127.0.0.1", 13000); }
			catch (SocketException) when (i < 50) { Thread.Sleep(100); }
	}

	// a modem port that can't be opened fails the diagnostics (the power up stops there)
	[Fact]
	public void UnreachableModemFailsTheDiagnostics()
	{
		cLogicLayer.PassthruMode = false;
		if (cLogicLayer.ReceivedQueue == null) cLogicLayer.ReceivedQueue = new cToMobileMessageQueue(0);
		cCommon.sConfig xConfig = cLogicLayer.Config;
		// A port path that does not exist, so opening it fails.
		xConfig.ModemPort = "/dev/falcon_no_modem";
		cLogicLayer.Config = xConfig;
		// Reset so the next open uses the new port.
		cModemSingleton.Instance.ResetModem();
		int xResult = (int)Call(typeof(cLogicLayer), "RunDiagnostics");
		Assert.Equal((int)cCommon.eDiagnosticError.ModemConfig, xResult);
		FieldInfo xDiag = typeof(cLogicLayer).GetField("_diagResult", Any);
		try
		{
			xDiag.SetValue(null, xResult);
			Assert.False(cLogicLayer.DiagnosticsOK);
			xDiag.SetValue(null, (int)cCommon.eDiagnosticError.AllOK);
			Assert.True(cLogicLayer.DiagnosticsOK);
		}
		finally { xDiag.SetValue(null, 0); cModemSingleton.Instance.ResetModem(); }
	}
}
