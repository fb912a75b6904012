// falcon_control (002) with falcon_logic: the power jobs through their own code, the device files in a temporary working folder.
using System;
using System.IO;
using System.Reflection;
using rendara;
using Xunit;

public class ControlTests
{
	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
	static object Get(Type pType, string pName) => pType.GetField(pName, Any).GetValue(null);
	static void Set(Type pType, string pName, object pValue) => pType.GetField(pName, Any).SetValue(null, pValue);
	static object Call(Type pType, string pName, params object[] pArgs) => pType.GetMethod(pName, Any).Invoke(null, pArgs);

	static void Power(string pDir, int pMillivolts)
	{
		File.WriteAllText(pDir + "/device/external_mv", pMillivolts.ToString());
		cLogicLayer.GetVoltages();
	}

	// C13: falcon_control's power tick decides on the external power over 5 seconds, then runs the power down;
	// the power back (as the countdown sees it) runs the power up again
	[Fact]
	public void PowerLostForFiveSecondsPowersDownAndPowerBackPowersUp()
	{
		Type xControl = typeof(FalconControl), xLogic = typeof(cLogicLayer);
		string xOld = Environment.CurrentDirectory, xDir = Path.Combine(Path.GetTempPath(), "control" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(xDir + "/device");
		// cCommon starts in the working folder that holds falcon_logic.dll
		cCommon.sConfig xConfig = new cCommon.sConfig(true);
		xConfig.LogPath = xDir + "/";
		cLogicLayer.Config = xConfig;
		try
		{
			Environment.CurrentDirectory = xDir;
			Set(xLogic, "_firstPowerUp", false);
			Set(xLogic, "_previousVoltageTimestamp", 0);
			Set(xLogic, "_previousVoltage", new cHardwareAPI.sVoltage());
			// no timers started by the test
			Set(xControl, "tm1000msActive", true);
			Set(xControl, "tmPowerActive", true);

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
		}
		finally
		{
			Environment.CurrentDirectory = xOld;
			Directory.Delete(xDir, true);
		}
	}

	// C3: a modem that does not answer fails the diagnostics (the power up stops there)
	[Fact]
	public void SilentModemFailsTheDiagnostics()
	{
		cLogicLayer.PassthruMode = false;
		if (cLogicLayer.ReceivedQueue == null) cLogicLayer.ReceivedQueue = new cToMobileMessageQueue(0);
		int xResult = (int)Call(typeof(cLogicLayer), "RunDiagnostics");
		Assert.Equal((int)cCommon.eDiagnosticError.ModemSerialNo, xResult);
		FieldInfo xDiag = typeof(cLogicLayer).GetField("_diagResult", Any);
		try
		{
			xDiag.SetValue(null, xResult);
			Assert.False(cLogicLayer.DiagnosticsOK);
			xDiag.SetValue(null, (int)cCommon.eDiagnosticError.AllOK);
			Assert.True(cLogicLayer.DiagnosticsOK);
		}
		finally { xDiag.SetValue(null, 0); }
	}
}
