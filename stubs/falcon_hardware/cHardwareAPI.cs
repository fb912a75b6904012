// STAND-IN for the unit's hardware library falcon_hardware.dll (not the unit's software): the device is plain text files in
// device/ under the working folder. Inputs a tester writes: buttons, external_mv, internal_mv, ambient, accelerometer,
// bluetooth_paired, wifi_available, wifi_paired, phone_in. Outputs it writes: leds, led_control, phone_out, antenna,
// modem_reset, quake_mode, shutdown, restart_quit, bluetooth_name, wifi_ssid, idp_firmware. A missing file reads as 0 / nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace rendara
{
	public static class cHardwareAPI
	{
		public struct sVoltage
		{
			public double External;     // volts
			public double Internal;     // volts
			public int ExternalRaw;     // ADC counts
			public int InternalRaw;     // ADC counts
			public int Ambient;         // light level
		}

		public struct sAccelerometer
		{
			public double X;
			public double Y;
			public double Z;
		}

		public struct sLEDControl
		{
			public int First_Red;
			public int First_Green;
			public int First_Blue;
			public int Second_Red;
			public int Second_Green;
			public int Second_Blue;
			public int FirstMilliseconds;
			public int SecondMilliseconds;
			public int Refresh;
		}

		// the ADC: 12 bits over 0..33 V, so raw = millivolts * 4095 / 33000
		private const int ADC_COUNTS = 4095;
		private const int ADC_FULL_SCALE_MV = 33000;

		private static bool _busyWriting = false;
		private static readonly object _deviceLock = new object();    // one thread at a time on a device file, as the unit's drivers take it

		public static int HardwareVersion { get; set; }

		public static string LogFilePath { get; set; } = string.Empty;

		#region device files

		private static string DevicePath(string pName)
		{
			return Path.Combine(Path.Combine(Environment.CurrentDirectory, "device"), pName);
		}

		private static string ReadText(string pName)
		{
			try
			{
				return File.Exists(DevicePath(pName)) ? File.ReadAllText(DevicePath(pName)).Trim() : string.Empty;
			}
			catch (IOException)
			{
				return string.Empty;
			}
		}

		private static int ReadInt(string pName)
		{
			int result = 0;
			int.TryParse(ReadText(pName), out result);
			return result;
		}

		private static void WriteText(string pName, string pText)
		{
			lock (_deviceLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(DevicePath(pName)));
				File.WriteAllText(DevicePath(pName), pText);
			}
		}

		private static void AppendText(string pName, string pText)
		{
			lock (_deviceLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(DevicePath(pName)));
				File.AppendAllText(DevicePath(pName), pText);
			}
		}

		private static int OpenDevice()
		{
			try
			{
				Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "device"));
				return 0;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		private static void Log(string pText)
		{
			if (LogFilePath != null && LogFilePath != string.Empty)
				File.AppendAllText(LogFilePath, DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " " + pText + "\r\n");
		}

		#endregion

		#region buttons - device/buttons: bit mask 1 alert, 2 satellite, 4 wifi, 8 bluetooth, 16 power

		public static void InitButtons(int pHardwareVersion)
		{
			OpenDevice();
		}

		public static int ButtonStates { get { return ReadInt("buttons"); } }

		public static int init_button_event()
		{
			return OpenDevice();
		}

		public static int falcon_button { get { return ReadInt("buttons"); } }

		public static void exit_falcon_button()
		{
			// nothing held open
		}

		#endregion

		#region power manager - device/external_mv, device/internal_mv, device/ambient, device/accelerometer

		public static int init_power_manager()
		{
			return OpenDevice();
		}

		public static int get_external_voltage(int pFd)
		{
			return ReadInt("external_mv");
		}

		public static int get_internal_voltage(int pFd)
		{
			return ReadInt("internal_mv");
		}

		public static void shutdown_comm(int pFd)
		{
			// nothing held open
		}

		public static sVoltage GetVoltages()
		{
			sVoltage result = new sVoltage();
			int externalMv = ReadInt("external_mv");
			int internalMv = ReadInt("internal_mv");
			result.External = externalMv / 1000.0;
			result.Internal = internalMv / 1000.0;
			result.ExternalRaw = (int)((long)externalMv * ADC_COUNTS / ADC_FULL_SCALE_MV);
			result.InternalRaw = (int)((long)internalMv * ADC_COUNTS / ADC_FULL_SCALE_MV);
			result.Ambient = ReadInt("ambient");
			return result;
		}

		public static sAccelerometer GetAccelerometer()
		{
			sAccelerometer result = new sAccelerometer();
			string[] axes = ReadText("accelerometer").Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (axes.Length == 3)
			{
				double.TryParse(axes[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result.X);
				double.TryParse(axes[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result.Y);
				double.TryParse(axes[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result.Z);
			}
			return result;
		}

		public static bool Shutdown(bool pShutdown)
		{
			WriteText("shutdown", pShutdown ? "1\n" : "0\n");
			return true;
		}

		public static void RestartQuit()
		{
			WriteText("restart_quit", "1\n");
		}

		#endregion

		#region LEDs - device/leds: "brightness led1 led2 led3 led4 led5"

		public static void SetLEDs(int pBrightness, cCommon.eLEDColors pLED1, cCommon.eLEDColors pLED2, cCommon.eLEDColors pLED3, cCommon.eLEDColors pLED4, cCommon.eLEDColors pLED5)
		{
			WriteText("leds", pBrightness.ToString() + " " + pLED1.ToString() + " " + pLED2.ToString() + " " + pLED3.ToString() + " " + pLED4.ToString() + " " + pLED5.ToString() + "\n");
		}

		public static void StopLEDs()
		{
			if (File.Exists(DevicePath("leds")))
				File.Delete(DevicePath("leds"));
		}

		public static int init_led_control(sLEDControl[] pLEDs)
		{
			if (OpenDevice() != 0)
				return -1;
			if (pLEDs != null)
			{
				StringBuilder sb = new StringBuilder();
				foreach (sLEDControl led in pLEDs)
				{
					sb.Append(led.First_Red + "," + led.First_Green + "," + led.First_Blue + " " + led.FirstMilliseconds + "ms " +
						led.Second_Red + "," + led.Second_Green + "," + led.Second_Blue + " " + led.SecondMilliseconds + "ms refresh " + led.Refresh + "\n");
				}
				WriteText("led_control", sb.ToString());
			}
			return 0;
		}

		#endregion

		#region Bluetooth - device/bluetooth_paired (0/1), device/phone_in, device/phone_out, device/bluetooth_name

		public static bool BluetoothBusyWriting { get { return _busyWriting; } }

		public static bool BluetoothPaired { get { return ReadInt("bluetooth_paired") == 1; } }

		public static void BluetoothInit(bool pReset)
		{
			OpenDevice();
		}

		public static string BluetoothGetInfo()
		{
			return "Bluetooth name: " + ReadText("bluetooth_name") + (BluetoothPaired ? " (PAIRED)" : " (NOT PAIRED)");
		}

		public static void BluetoothSetSerial(StringBuilder pName)
		{
			WriteText("bluetooth_name", pName.ToString() + "\n");
		}

		public static void BluetoothDisconnect()
		{
			WriteText("bluetooth_paired", "0\n");
		}

		public static string DiagnosticBluetooth()
		{
			return OpenDevice() == 0 ? string.Empty : "BLUETOOTH MODULE NOT FOUND";
		}

		// what the phone sent since the last read; it is consumed
		public static string BluetoothRx()
		{
			lock (_deviceLock)
			{
				if (!File.Exists(DevicePath("phone_in")))
					return string.Empty;
				using (FileStream fs = new FileStream(DevicePath("phone_in"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				{
					byte[] data = new byte[fs.Length];
					int read = fs.Read(data, 0, data.Length);
					fs.SetLength(0);
					return Encoding.UTF8.GetString(data, 0, read);
				}
			}
		}

		// empty when sent, else why not
		public static string BluetoothTx(string[] pParts, string pWhole)
		{
			if (!BluetoothPaired)
				return "NOT PAIRED";
			_busyWriting = true;
			try
			{
				if (pParts != null && pParts.Length > 0)
				{
					foreach (string part in pParts)
						AppendText("phone_out", part);
				}
				else
				{
					AppendText("phone_out", pWhole);
				}
				return string.Empty;
			}
			finally
			{
				_busyWriting = false;
			}
		}

		#endregion

		#region WiFi - device/wifi_available (0/1), device/wifi_paired (0/1), device/wifi_ssid

		public static bool WiFiAvailable()
		{
			return ReadInt("wifi_available") == 1;
		}

		public static void WifiInit(string pSSID)
		{
			WriteText("wifi_ssid", pSSID + "\n");
		}

		public static bool WifiPaired { get { return ReadInt("wifi_paired") == 1; } }

		#endregion

		#region modem - device/antenna, device/modem_reset, device/quake_mode, device/idp_firmware

		public static bool ExternalAntenna(bool pExternal)
		{
			try
			{
				WriteText("antenna", pExternal ? "external\n" : "internal\n");
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void InitModemResetLine()
		{
			AppendText("modem_reset", DateTime.UtcNow.ToString("o") + " init\n");
		}

		public static void ResetModem()
		{
			AppendText("modem_reset", DateTime.UtcNow.ToString("o") + " reset\n");
		}

		public static void SetQuakeMode(bool pQuakeMode)
		{
			WriteText("quake_mode", pQuakeMode ? "1\n" : "0\n");
		}

		// fills each part's file from the stick's skywave folder; empty when all are there, "Unnecessary" when they are the loaded ones
		public static string CheckIDPFirmware(Dictionary<string, string> pFiles)
		{
			string folder = Directory.Exists(cCommon.SKYWAVE_IDP_FIRMWARE) ? cCommon.SKYWAVE_IDP_FIRMWARE : cCommon.SKYWAVE_IDP_FIRMWARE_OLD;
			string missing = string.Empty;
			StringBuilder record = new StringBuilder();
			foreach (string part in new List<string>(pFiles.Keys))
			{
				string[] found = Directory.Exists(folder) ? Directory.GetFiles(folder, part + "*") : new string[0];
				if (found.Length == 0)
				{
					missing += (missing == string.Empty ? "missing " : ", ") + part;
				}
				else
				{
					pFiles[part] = found[0];
					record.Append(part + "=" + found[0] + "\n");
				}
			}
			Log("IDP firmware check in " + folder + ": " + (missing == string.Empty ? "all found" : missing));
			if (missing != string.Empty)
				return missing;
			if (ReadText("idp_firmware") == record.ToString().Trim())
				return "Unnecessary";
			return string.Empty;
		}

		public static string UpgradeIDPFirmware(Dictionary<string, string> pFiles)
		{
			StringBuilder record = new StringBuilder();
			foreach (KeyValuePair<string, string> kvp in pFiles)
				record.Append(kvp.Key + "=" + kvp.Value + "\n");
			WriteText("idp_firmware", record.ToString());
			Log("IDP firmware loaded: " + record.ToString().Replace("\n", " "));
			return "IDP firmware loaded: " + pFiles.Count.ToString() + " files";
		}

		#endregion
	}
}
