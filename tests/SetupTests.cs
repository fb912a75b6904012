// falcon_setup: its jobs through FalconSetup's own private methods, each in a temporary working folder.
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using rendara;
using Xunit;

// the tests here change the working folder, which the other tests read: none run side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests
{
	/// <summary>
	/// Reflection reaches FalconSetup's private static steps. A renamed step makes GetMethod return
	/// null, so Invoke then throws. Exceptions thrown by the step arrive wrapped in
	/// TargetInvocationException.
	/// </summary>
	static object Call(string pName, params object[] pArgs) =>
		typeof(FalconSetup).GetMethod(pName, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, pArgs);

	static void InFolder(Action<string> pBody)
	{
		// Each test gets its own folder under the temp path, named by a fresh Guid, so no earlier
		// test's leftovers are seen.
		string xOld = Environment.CurrentDirectory, xDir = Path.Combine(Path.GetTempPath(), "setup" + Guid.NewGuid().ToString("N"));
		// bin/ is made up front because the steps read and write it.
		Directory.CreateDirectory(xDir + "/bin");
		// The old working folder is put back before the delete, so the temporary folder is no
		// longer in use when it goes.
		try { Environment.CurrentDirectory = xDir; pBody(xDir); }
		finally { Environment.CurrentDirectory = xOld; Directory.Delete(xDir, true); }
	}

	// a script's lines: a command word, its parameter on the next line; unknown words are passed over
	[Fact]
	public void ScriptLinesRunCommandsAndPassthru()
	{
		InFolder(xDir =>
		{
			File.WriteAllText(xDir + "/falcon.cmd", "PASSTHRU\nCOMMAND\ntouch " + xDir + "/ran\nNO SUCH\n");
			FieldInfo xPassthru = typeof(FalconSetup).GetField("_passthruMode", BindingFlags.NonPublic | BindingFlags.Static);
			try
			{
				Assert.True((bool)Call("ProcessScripts", xDir));
				// _passthruMode is static. The finally puts it back to false for the tests after
				// this one.
				Assert.True((bool)xPassthru.GetValue(null));
				Assert.True(File.Exists(xDir + "/ran"));
			}
			finally { xPassthru.SetValue(null, false); }
		});
	}

	// factoryrestore.txt puts back the factory falcon_* programs (running and bin/) and falcon.def as falcon.cfg
	[Fact]
	public void FactoryRestorePutsBackFactoryCopies()
	{
		// These paths are static and shared. They are saved here and restored even if the step
		// throws.
		string xFactory = cCommon.FACTORY_DEFAULTS_PATH, xConfig = cCommon.CONFIG_PATH;
		InFolder(xDir =>
		{
			cCommon.FACTORY_DEFAULTS_PATH = xDir + "/factory"; cCommon.CONFIG_PATH = xDir + "/config";
			Directory.CreateDirectory(xDir + "/factory");
			File.WriteAllText(xDir + "/factory/falcon_logic.dll", "factory logic");
			File.WriteAllText(xDir + "/factory/falcon.def", "<config/>");
			// This file is not named falcon_*, so it must not be copied out of factory/.
			File.WriteAllText(xDir + "/factory/notes.txt", "");
			File.WriteAllText(xDir + "/factoryrestore.txt", "");
			try { Call("CheckFactoryRestore"); }
			finally { cCommon.FACTORY_DEFAULTS_PATH = xFactory; cCommon.CONFIG_PATH = xConfig; }
			Assert.Equal("factory logic", File.ReadAllText(xDir + "/falcon_logic.dll"));
			Assert.Equal("factory logic", File.ReadAllText(xDir + "/bin/falcon_logic.dll"));
			Assert.Equal("<config/>", File.ReadAllText(xDir + "/config/falcon.cfg"));
			Assert.False(File.Exists(xDir + "/factoryrestore.txt") || File.Exists(xDir + "/notes.txt"));
		});
	}

	// a file in bin/ replaces the running one only when its assembly version is newer
	[Fact]
	public void RunningVersionTakesOnlyNewerFiles()
	{
		InFolder(xDir =>
		{
			// Both assemblies are real files of different sizes. The test needs xunit's assembly
			// version to be higher than this program's.
			string xV1 = typeof(FalconSetup).Assembly.Location, xV2 = typeof(FactAttribute).Assembly.Location;
			File.Copy(xV1, xDir + "/falcon_a.dll"); File.Copy(xV2, xDir + "/bin/falcon_a.dll");
			File.Copy(xV2, xDir + "/falcon_b.dll"); File.Copy(xV1, xDir + "/bin/falcon_b.dll");
			File.Copy(xV1, xDir + "/bin/falcon_c.dll");	// new in the upgrade: none running yet
			Call("CheckRunningVersion");
			// The two sources differ in length, so the length shows which copy is in place.
			Assert.Equal(new FileInfo(xV2).Length, new FileInfo(xDir + "/falcon_a.dll").Length);
			Assert.Equal(new FileInfo(xV2).Length, new FileInfo(xDir + "/falcon_b.dll").Length);
			Assert.True(File.Exists(xDir + "/falcon_c.dll"));
		});
	}

	// an upgrade in uploads/ of a running assembly under its own name goes to bin/, then replaces the running copy
	[Fact]
	public void UploadedNewerVersionOfTheRunningAssemblyIsTaken()
	{
		InFolder(xDir =>
		{
			string xUploads = "/home/falcon/uploads";	// the step reads this folder (absolute): it must hold no upgrade
			Directory.CreateDirectory(xUploads);
			Assert.Empty(Directory.GetFiles(xUploads));
			Emit(xDir, "1.0.0"); Emit(xUploads, "1.0.1");
			FieldInfo xModem = typeof(FalconSetup).GetField("_modemType", BindingFlags.NonPublic | BindingFlags.Static);
			// The upgrade step reads _modemType. It is reset to NONE so other tests see the
			// default.
			xModem.SetValue(null, cCommon.eModemTypes.SKYWAVE_IDP);
			try { Assert.True((bool)Call("UpgradeFoundAndProcessed")); }
			finally { xModem.SetValue(null, cCommon.eModemTypes.NONE); }
			Call("CheckRunningVersion");
			// "1.0.1" has no revision part, and it reads back as 1.0.1.0.
			Assert.Equal(new Version(1, 0, 1, 0), AssemblyName.GetAssemblyName(xDir + "/falcon_upgrade.dll").Version);
		});
	}

	static void Emit(string pDir, string pVersion)
	{
		AssemblyName xName = new AssemblyName("falcon_upgrade") { Version = new Version(pVersion) };
		// Only the name and version are read back, so an empty module is enough. The falcon_
		// prefix makes the setup steps pick the file up.
		AssemblyBuilder xBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(xName, AssemblyBuilderAccess.Save, pDir);
		xBuilder.DefineDynamicModule(xName.Name, "falcon_upgrade.dll");
		xBuilder.Save("falcon_upgrade.dll");
	}

	// the third start of an upgrade that never ran puts the backed-up version back, running too
	[Fact]
	public void ThirdFailedUpgradeStartRollsBack()
	{
		InFolder(xDir =>
		{
			string xUploads = "/home/falcon/uploads";	// the step reads this folder (absolute): it must hold no upgrade
			bool xHadUploads = Directory.Exists(xUploads);
			Assert.False(xHadUploads && Directory.GetFiles(xUploads).Length > 0, xUploads + " holds files");
			string xV1 = typeof(FalconSetup).Assembly.Location, xV2 = typeof(FactAttribute).Assembly.Location;
			Directory.CreateDirectory(xDir + "/backup");
			File.Copy(xV1, xDir + "/backup/falcon_a.dll"); File.Copy(xV2, xDir + "/bin/falcon_a.dll"); File.Copy(xV2, xDir + "/falcon_a.dll");
			// This counts the starts of the upgrade so far; at 3 the backup is taken.
			File.WriteAllText(xDir + "/newversion.txt", "3");
			FieldInfo xModem = typeof(FalconSetup).GetField("_modemType", BindingFlags.NonPublic | BindingFlags.Static);
			xModem.SetValue(null, cCommon.eModemTypes.SKYWAVE_IDP);
			try { Assert.False((bool)Call("UpgradeFoundAndProcessed")); }
			finally { xModem.SetValue(null, cCommon.eModemTypes.NONE); if(!xHadUploads) Directory.Delete(xUploads); }
			Call("CheckRunningVersion");
			// The older backup wins here even though bin/ and the running copy hold a newer
			// version.
			Assert.Equal(new FileInfo(xV1).Length, new FileInfo(xDir + "/falcon_a.dll").Length);
			Assert.False(File.Exists(xDir + "/newversion.txt"));
		});
	}
}
