// Stand-in for the unit's Skywave IsatData Pro satellite modem (not the unit's software). It opens a pseudo-terminal and
// answers there the AT commands falcon sends, computed from the files a tester writes in the state folder:
//   modem_position    "lat lon [alt_m [speed_kmh [course [satellites [hdop]]]]]" (decimal degrees); missing: no GPS fix
//   modem_signal      "control_state [c/n x100]" (10 Active, 7 Registration In Progress, 11 Blocked...);
//                     missing: 10 and 4500 with a GPS fix, 1 (Waiting for GPS) and 0 without
//   modem_antenna     ATS56 value (bits 0-1 jamming level, 4 CW detected, 128 open circuit); missing: 0
//   modem_temperature degrees C; missing: 25
//   modem_inbox       messages for the unit, one a line, appended: "sin type form payload" (form: text, deflate, gzip
//                     = payload text sent as is or compressed, compressed flag set; hex = payload bytes in hex)
//   modem_fail        a number: every AT%MGRT answers ERROR and ATS80? gives that number; "fail": sent messages end failed (7)
//   modem_identity    optional "key=value" lines: model, serial, firmware, hardware, at
// and writes: modem_record (every command received and OK/ERROR), modem_outbox (the messages sent with AT%MGRT, their state).
// Usage: mono falcon_modem.exe [--state DIR (default device/)] [--pty-file FILE]; prints the pseudo-terminal's path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace falconstubs
{
	/// <summary>
	/// Program opens a pseudo-terminal, keeps its own end open in raw mode, and hands each line
	/// ending in a carriage return to Modem.Handle, writing the whole answer back. Empty lines get
	/// no answer, and line feeds and nul bytes are dropped. Modem splits a line on semicolons
	/// outside quotes and answers the parts in turn, stopping at the first that fails. It rereads
	/// the tester's state files on every command, so an edit counts from the next command on. Sent
	/// messages are kept only in memory and copied to the outbox file after each change. Inbox
	/// messages are named FM01.01 onward in the order of the inbox file's usable lines, and their
	/// retrieved or deleted states are kept in memory under those names.
	/// </summary>
	class ReturnMessage
	{
		public string Name; public int Number, Priority, Sin, State = 4, Length, Acknowledged; public string Hex;
		public override string ToString() { return "\"" + Name + "\"," + Number + "," + Priority + "," + Sin + "," + State + "," + Length + "," + Acknowledged; }
	}

	class Modem
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		readonly string _dir;
		bool _echo = true;
		int _lastError;
		int _nextNumber = 1;
		string _tracking = "0,0";
		readonly Dictionary<int, int> _registers = new Dictionary<int, int>();
		readonly List<ReturnMessage> _returns = new List<ReturnMessage>();
		readonly Dictionary<string, int> _forwardStates = new Dictionary<string, int>();

		public Modem(string pDir) { _dir = pDir; }

		string[] Words(string pFile)
		{
			string path = Path.Combine(_dir, pFile);
			if (!File.Exists(path)) return null;
			foreach (string line in File.ReadAllLines(path))
				if (line.Trim() != string.Empty && !line.TrimStart().StartsWith("#"))
					return line.Trim().Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
			return null;
		}

		string Identity(string pKey, string pDefault)
		{
			string path = Path.Combine(_dir, "modem_identity");
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path))
					if (line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == pKey)
						return line.Substring(line.IndexOf('=') + 1).Trim();
			return pDefault;
		}

		double[] Position()
		{
			string[] w = Words("modem_position");
			if (w == null || w.Length < 2) return null;
			double[] p = { 0, 0, 0, 0, 0, 8, 0.9 };
			for (int i = 0; i < w.Length && i < p.Length; i++) p[i] = double.Parse(w[i], Inv);
			return p;
		}

		int[] Signal()
		{
			string[] w = Words("modem_signal");
			bool fix = Position() != null;
			int state = w != null ? int.Parse(w[0]) : (fix ? 10 : 1);
			int cn = w != null && w.Length > 1 ? int.Parse(w[1]) : (state == 10 ? 4500 : 0);
			return new[] { state, cn };
		}

		static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

		// one command line (without its CR) in, the whole answer out
		public string Handle(string pLine)
		{
			bool echo = _echo;
			StringBuilder info = new StringBuilder();
			bool ok;
			try { ok = Execute(pLine.Trim(), info); }
			catch (Exception) { ok = false; _lastError = 102; }
			if (!ok && _lastError == 0) _lastError = 101;
			string result = ok ? "OK" : "ERROR";
			Directory.CreateDirectory(_dir);
			File.AppendAllText(Path.Combine(_dir, "modem_record"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " " + pLine + " => " + result + "\n");
			return (echo ? pLine + "\r" : string.Empty) + info + "\r\n" + result + "\r\n";
		}

		bool Fail(int pCode) { _lastError = pCode; return false; }

		bool Execute(string pLine, StringBuilder pInfo)
		{
			if (!pLine.ToUpperInvariant().StartsWith("AT")) return Fail(101);
			foreach (string part in SplitOutsideQuotes(pLine.Substring(2), ';'))
				if (!Part(part.Trim(), pInfo)) return false;
			return true;
		}

		static List<string> SplitOutsideQuotes(string pText, char pSeparator)
		{
			List<string> parts = new List<string>();
			StringBuilder current = new StringBuilder();
			bool quoted = false;
			foreach (char c in pText)
			{
				if (c == '"') quoted = !quoted;
				if (c == pSeparator && !quoted) { parts.Add(current.ToString()); current.Clear(); }
				else current.Append(c);
			}
			parts.Add(current.ToString());
			return parts;
		}

		static void Info(StringBuilder pInfo, string pLine) { pInfo.Append("\r\n" + pLine + "\r\n"); }

		bool Part(string pPart, StringBuilder pInfo)
		{
			string upper = pPart.ToUpperInvariant();
			string args = pPart.Contains("=") ? pPart.Substring(pPart.IndexOf('=') + 1).Trim() : null;
			if (upper == string.Empty) return true;
			if (upper == "E0" || upper == "E1" || upper == "E") { _echo = upper == "E1"; return true; }
			if (upper == "E?") { Info(pInfo, _echo ? "1" : "0"); return true; }
			if (upper == "Q0" || upper == "Q1" || upper == "V0" || upper == "V1") return true;
			if (upper.StartsWith("S") && upper.Length > 1 && char.IsDigit(upper[1]))
			{
				int number = int.Parse(new string(upper.Substring(1).TakeWhile(char.IsDigit).ToArray()));
				if (upper.EndsWith("?")) { Info(pInfo, Register(number).ToString(Inv)); return true; }
				if (args == null) return Fail(102);
				_registers[number] = int.Parse(args);
				return true;
			}
			switch (upper.Split('=', ' ', '?')[0])
			{
				case "+GMM": Info(pInfo, "+GMM: " + Identity("model", "IsatData Pro")); return true;
				case "+GSN": Info(pInfo, "+GSN: " + Identity("serial", "01234567SKYFAB0")); return true;
				case "+GMR": Info(pInfo, "+GMR: " + Identity("firmware", "3.003") + "," + Identity("hardware", "3.1") + "," + Identity("at", "8")); return true;
				case "%TRK":
					if (args != null) _tracking = args; else Info(pInfo, "%TRK: " + _tracking);
					return true;
				case "%UTC": Info(pInfo, "%UTC: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", Inv)); return true;
				case "%GPS": return Gps(args, pInfo);
				case "%EVNT": return Event(args, pInfo);
				case "%MGRT": return Transmit(args);
				case "%MGRS": return Status(args, pInfo);
				case "%MGRC":
					{
						int removed = _returns.RemoveAll(m => m.Name == Unquote(args));
						WriteOutbox();
						return removed > 0 ? true : Fail(102);
					}
				case "%MGFN": return ForwardList(pInfo);
				case "%MGFG": return ForwardGet(args, pInfo);
				case "%MGFM":
					{
						string name = Unquote(SplitOutsideQuotes(args ?? string.Empty, ',')[0]);
						if (!Inbox().Any(f => f.Item1 == name)) return Fail(102);
						_forwardStates[name] = -1;
						return true;
					}
				case "%EVSTR":
					{
						int[] signal = Signal();
						Info(pInfo, "%EVSTR: " + UnixNow() + "," + signal[0] + "," + signal[1] + "," + _returns.Count(m => m.State == 4 || m.State == 5) + "," + Inbox().Count(f => ForwardState(f.Item1) == 2));
						return true;
					}
				case "%OFF": return true;
			}
			return Fail(101);
		}

		int Register(int pNumber)
		{
			if (pNumber == 80) return _lastError;
			if (pNumber == 56) { string[] w = Words("modem_antenna"); return w == null ? 0 : int.Parse(w[0]); }
			if (pNumber == 85) { string[] w = Words("modem_temperature"); return (int)Math.Round((w == null ? 25 : double.Parse(w[0], Inv)) * 10); }
			int value;
			return _registers.TryGetValue(pNumber, out value) ? value : 0;
		}

		static string Unquote(string pText) { return (pText ?? string.Empty).Trim().Trim('"'); }

		// NMEA sentences from the position file, stamped now
		bool Gps(string pArgs, StringBuilder pInfo)
		{
			double[] p = Position();
			if (p == null) return Fail(108);
			DateTime now = DateTime.UtcNow;
			string time = now.ToString("HHmmss", Inv) + ".000";
			string lat = Nmea(Math.Abs(p[0]), "00") + "," + (p[0] < 0 ? "S" : "N");
			string lon = Nmea(Math.Abs(p[1]), "000") + "," + (p[1] < 0 ? "W" : "E");
			List<string> sentences = SplitOutsideQuotes(pArgs ?? string.Empty, ',').Skip(2).Select(Unquote).ToList();
			if (sentences.Count == 0) return Fail(102);
			foreach (string sentence in sentences)
			{
				string body;
				if (sentence == "GGA")
					body = "GPGGA," + time + "," + lat + "," + lon + ",1," + ((int)p[5]).ToString("00") + "," + p[6].ToString("0.0", Inv) + "," + p[2].ToString("0.0", Inv) + ",M,0.0,M,,";
				else if (sentence == "RMC")
					body = "GPRMC," + time + ",A," + lat + "," + lon + "," + (Math.Ceiling(p[3] * 0.5396 * 1000) / 1000).ToString("0.000", Inv) + "," + p[4].ToString("0.00", Inv) + "," + now.ToString("ddMMyy", Inv) + ",,,A";
				else return Fail(102);
				int sum = 0;
				foreach (char c in body) sum ^= c;
				Info(pInfo, "%GPS: $" + body + "*" + sum.ToString("X2"));
			}
			return true;
		}

		static string Nmea(double pDegrees, string pFormat)
		{
			double whole = Math.Floor(pDegrees);
			return whole.ToString(pFormat, Inv) + ((pDegrees - whole) * 60).ToString("00.0000", Inv);
		}

		// %EVNT: class,subclass,priority,time,data... with the fields falcon reads at their places
		bool Event(string pArgs, StringBuilder pInfo)
		{
			string[] a = (pArgs ?? string.Empty).Split(',');
			if (a.Length < 2 || a[0].Trim() != "3") return Fail(102);
			int sub = int.Parse(a[1]);
			int[] signal = Signal();
			double[] p = Position();
			int beam = p == null ? 0 : (int)Math.Floor((p[1] + 180) / 10) + 1;
			long[] f;
			switch (sub)
			{
				case 1: f = new long[31]; f[23] = signal[1]; f[29] = signal[0]; f[30] = signal[0] == 10 ? 0 : 1; break;
				case 16:
					f = new long[29]; f[4] = beam; f[13] = signal[1]; f[18] = signal[1];
					f[16] = p == null ? 0 : (long)Math.Round(p[3] / 3.6 * 5.3 * Math.Cos(p[4] * Math.PI / 180));
					break;
				case 4: case 5: case 6:
					f = new long[8]; f[4] = signal[0]; f[5] = signal[1]; f[6] = beam; f[7] = p == null ? 0 : 1; break;
				default: return Fail(102);
			}
			f[0] = 3; f[1] = sub; f[2] = 2; f[3] = UnixNow();
			Info(pInfo, "%EVNT: " + string.Join(",", f));
			return true;
		}

		// AT%MGRT="name",priority,sin[.min],format,data
		bool Transmit(string pArgs)
		{
			List<string> a = SplitOutsideQuotes(pArgs ?? string.Empty, ',');
			if (a.Count < 5) return Fail(102);
			string[] fail = Words("modem_fail");
			int code;
			if (fail != null && int.TryParse(fail[0], out code)) return Fail(code);
			byte[] data;
			string payload = string.Join(",", a.Skip(4));
			switch (a[3].Trim())
			{
				case "1": data = Encoding.ASCII.GetBytes(Unquote(payload)); break;
				case "2": data = Enumerable.Range(0, payload.Trim().Length / 2).Select(i => Convert.ToByte(payload.Trim().Substring(i * 2, 2), 16)).ToArray(); break;
				case "3": data = Convert.FromBase64String(payload.Trim()); break;
				default: return Fail(102);
			}
			ReturnMessage m = new ReturnMessage
			{
				Name = Unquote(a[0]), Number = _nextNumber++, Priority = int.Parse(a[1]), Sin = int.Parse(a[2].Split('.')[0]),
				Length = data.Length + (a[2].Contains(".") ? 2 : 1), Hex = BitConverter.ToString(data).Replace("-", string.Empty)
			};
			_returns.RemoveAll(r => r.Name == m.Name);
			_returns.Add(m);
			WriteOutbox();
			return true;
		}

		// each status query moves a message on while the satellite is active: 4 ready, 5 sending, 6 complete (7 failed)
		bool Status(string pArgs, StringBuilder pInfo)
		{
			List<ReturnMessage> shown = pArgs == null ? _returns.ToList() : _returns.Where(m => m.Name == Unquote(pArgs)).ToList();
			if (pArgs != null && shown.Count == 0) return Fail(102);
			bool active = Signal()[0] == 10 && Signal()[1] > 0;
			string[] fail = Words("modem_fail");
			foreach (ReturnMessage m in shown)
			{
				if (active && m.State == 5) { m.State = fail != null && fail[0] == "fail" ? 7 : 6; m.Acknowledged = m.State == 6 ? m.Length : m.Acknowledged; }
				else if (active && m.State == 4) { m.State = 5; m.Acknowledged = m.Length / 2; }
			}
			for (int i = 0; i < shown.Count; i++)
				pInfo.Append((i == 0 ? "\r\n%MGRS: " : string.Empty) + shown[i] + "\r\n");
			WriteOutbox();
			return true;
		}

		void WriteOutbox()
		{
			File.WriteAllLines(Path.Combine(_dir, "modem_outbox"), _returns.Select(m => m.ToString().Replace(",", " ") + " " + m.Hex));
		}

		// the inbox file's messages: name, sin, bytes (MIN first)
		List<Tuple<string, int, byte[]>> Inbox()
		{
			List<Tuple<string, int, byte[]>> messages = new List<Tuple<string, int, byte[]>>();
			string path = Path.Combine(_dir, "modem_inbox");
			if (!File.Exists(path)) return messages;
			foreach (string line in File.ReadAllLines(path))
			{
				string[] w = line.Trim().Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
				if (w.Length < 3 || w[0].StartsWith("#")) continue;
				string payload = w.Length > 3 ? w[3] : string.Empty;
				byte[] body = Encoding.UTF8.GetBytes(payload);
				if (w[2] == "hex") body = Enumerable.Range(0, payload.Length / 2).Select(i => Convert.ToByte(payload.Substring(i * 2, 2), 16)).ToArray();
				if (w[2] == "deflate" || w[2] == "gzip")
				{
					MemoryStream packed = new MemoryStream();
					using (Stream z = w[2] == "gzip" ? (Stream)new GZipStream(packed, CompressionMode.Compress) : new DeflateStream(packed, CompressionMode.Compress))
						z.Write(body, 0, body.Length);
					body = packed.ToArray();
				}
				byte min = (byte)((int.Parse(w[1]) << 1) | (w[2] == "deflate" || w[2] == "gzip" ? 1 : 0));
				messages.Add(Tuple.Create("FM" + (messages.Count + 1).ToString("00") + ".01", int.Parse(w[0]), new[] { min }.Concat(body).ToArray()));
			}
			return messages;
		}

		int ForwardState(string pName) { int s; return _forwardStates.TryGetValue(pName, out s) ? s : 2; }

		string ForwardLine(Tuple<string, int, byte[]> pMessage, int pIndex)
		{
			return "\"" + pMessage.Item1 + "\"," + pIndex + ",0," + pMessage.Item2 + "," + ForwardState(pMessage.Item1) + "," + (pMessage.Item3.Length + 1) + "," + (pMessage.Item3.Length + 1);
		}

		// lists the messages not yet deleted (2 complete, 3 retrieved)
		bool ForwardList(StringBuilder pInfo)
		{
			List<Tuple<string, int, byte[]>> inbox = Inbox();
			int shown = 0;
			for (int i = 0; i < inbox.Count; i++)
				if (ForwardState(inbox[i].Item1) >= 0)
					pInfo.Append((shown++ == 0 ? "\r\n%MGFN: " : string.Empty) + ForwardLine(inbox[i], i + 1) + "\r\n");
			return true;
		}

		// AT%MGFG="name",format: %MGFG: "name",number,priority,sin,state,length,format,data (MIN first)
		bool ForwardGet(string pArgs, StringBuilder pInfo)
		{
			List<string> a = SplitOutsideQuotes(pArgs ?? string.Empty, ',');
			List<Tuple<string, int, byte[]>> inbox = Inbox();
			int index = inbox.FindIndex(m => m.Item1 == Unquote(a[0]));
			if (index < 0 || ForwardState(inbox[index].Item1) < 0 || a.Count < 2) return Fail(102);
			byte[] data = inbox[index].Item3;
			string format = a[1].Trim();
			string text = format == "2" ? BitConverter.ToString(data).Replace("-", string.Empty) : format == "3" ? Convert.ToBase64String(data) : null;
			if (text == null) return Fail(102);
			Info(pInfo, "%MGFG: " + ForwardLine(inbox[index], index + 1).Substring(0, ForwardLine(inbox[index], index + 1).LastIndexOf(',')) + "," + format + "," + text);
			_forwardStates[inbox[index].Item1] = 3;
			return true;
		}
	}

	static class Program
	{
		[DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
		[DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
		[DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")] static extern void cfmakeraw(byte[] termios);
		[DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);

		const int O_RDWR = 2, O_NOCTTY = 0x100;

		static int Main(string[] args)
		{
			string state = "device", ptyFile = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--state") state = args[i + 1];
				else if (args[i] == "--pty-file") ptyFile = args[i + 1];
			}
			Directory.CreateDirectory(state);
			int master = posix_openpt(O_RDWR | O_NOCTTY);
			if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
			{
				Console.Error.WriteLine("falcon_modem: no pseudo-terminal (errno " + Marshal.GetLastWin32Error() + ")");
				return 1;
			}
			string pty = Marshal.PtrToStringAnsi(ptsname(master));
			// hold the terminal's own end open and raw, so it neither hangs up nor echoes between falcon's opens
			int slave = open(pty, O_RDWR | O_NOCTTY);
			byte[] termios = new byte[256];
			tcgetattr(slave, termios);
			cfmakeraw(termios);
			tcsetattr(slave, 0, termios);
			Console.WriteLine(pty);
			if (ptyFile != null) File.WriteAllText(ptyFile, pty + "\n");

			Modem modem = new Modem(state);
			StringBuilder line = new StringBuilder();
			byte[] buffer = new byte[1024];
			while (true)
			{
				int n = (int)read(master, buffer, (IntPtr)buffer.Length);
				if (n <= 0) { Thread.Sleep(100); continue; }
				for (int i = 0; i < n; i++)
				{
					char c = (char)buffer[i];
					if (c == '\r')
					{
						if (line.ToString().Trim() != string.Empty)
						{
							byte[] answer = Encoding.ASCII.GetBytes(modem.Handle(line.ToString()));
							for (int done = 0; done < answer.Length; )
							{
								int w = (int)write(master, answer.Skip(done).ToArray(), (IntPtr)(answer.Length - done));
								if (w <= 0) break;
								done += w;
							}
						}
						line.Clear();
					}
					else if (c != '\n' && c != '\0')
						line.Append(c);
				}
			}
		}
	}
}
