namespace PELTAVAN.Launcher {
	using System;
	using System.IO;
	using System.Windows.Forms;
	using System.Reflection;
	using Microsoft.Win32;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;
	using System.Globalization;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Text.RegularExpressions;

#region App

internal sealed class LauncherEnvironment {
	internal const string RealRegistrySubkey = @"Software\PELTAVAN\Launcher";
	const string QaRegistryPrefix = @"Software\PELTAVAN\QA\";
	/// <summary>
	/// A file of this name next to the executable marks a QA copy.
	/// </summary>
	internal const string QaCopyMarker = "PELTAVAN-QA-COPY.txt";
	internal const string RefSeenFile = "ref-seen.txt";

	internal readonly bool Qa;
	internal readonly bool Muted;
	internal readonly string ProfileRoot;
	internal readonly string LicenseDirectory;
	internal readonly string DataDirectory;
	/// <summary>
	/// Real build: the real key.
	/// QA: a key under QA\ only, so a capture on a machine that has
	/// PELTAVAN installed for real never writes the real key.
	/// </summary>
	internal readonly string RegistrySubkey;
	internal readonly string ClipboardFile;
	internal readonly string AgentFile;
	internal readonly string MockScenario;
	internal readonly string OpenPage;
	internal readonly string RefusedReason;
	/// <summary>
	/// The plugin folder the panel reads.
	/// </summary>
	internal readonly string VstRoot;
	internal readonly string ApiBase;
	internal readonly bool DevKeyTrusted;
	internal readonly bool DevKcvTrusted;

	internal static readonly string[] QaFlags = new string[] { "profile", "review", "capture", "record-dir", "page", "mock" };
	internal static readonly string[] Pages = new string[] { "", "plugins", "licenses", "orders", "settings", "game" };

	static string LocalAppData() {
		return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	}

	internal static string RealLicenseDirectory() {
		return Path.Combine(Path.Combine(LocalAppData(), "PELTAVAN"), "License");
	}

	internal static string RealDataDirectory() {
		return Path.Combine(Path.Combine(LocalAppData(), "PELTAVAN"), "Launcher");
	}

	static string Full(string path) {
		try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
		catch (Exception) { return path; }
	}

	internal static bool SamePath(string a, string b) {
		return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
	}

	internal LauncherEnvironment(IDictionary<string, string> options, string profileRoot) {
		ProfileRoot = profileRoot;
		// Any one QA flag or the marker file makes the whole launch QA, and QA is always muted.
		bool qa = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, QaCopyMarker));
		foreach (string flag in QaFlags) if (options.ContainsKey(flag)) qa = true;
		Qa = qa;
		Muted = qa || options.ContainsKey("mute");
		string value;
		// A --mock whose value is "true", like no --mock at all, selects the demo scenario.
		MockScenario = options.TryGetValue("mock", out value) && value != "true" ? value : "demo";
		string open = null;
		if (!options.TryGetValue("open", out open)) open = null;
		if (open == "license") open = "licenses";
		OpenPage = open != null && IsPage(open) ? open : null;
		// The profile check below can overwrite this reason; the later one wins.
		if (options.ContainsKey("mock") && !options.ContainsKey("profile"))
			RefusedReason = "--mock работает только вместе с --profile <папка>: заглушка не должна видеть настоящую лицензию.";

		if (qa) {
			LicenseDirectory = Path.Combine(profileRoot, "License");
			DataDirectory = Path.Combine(profileRoot, "Launcher");
			ClipboardFile = Path.Combine(profileRoot, "clipboard.txt");
			AgentFile = null;
			// Accepted only under the QA prefix and without "..". Otherwise it is null, and this
			// launch touches no registry key at all.
			RegistrySubkey = options.TryGetValue("registry-subkey", out value)
			                 && value.StartsWith(QaRegistryPrefix, StringComparison.OrdinalIgnoreCase)
			                 && value.IndexOf("..", StringComparison.Ordinal) < 0
			    ? value : null;
		} else {
			LicenseDirectory = RealLicenseDirectory();
			DataDirectory = RealDataDirectory();
			ClipboardFile = null;
			string roaming = Environment.GetEnvironmentVariable("APPDATA");
			AgentFile = string.IsNullOrEmpty(roaming) ? null
				: Path.Combine(Path.Combine(Path.Combine(roaming, "PELTAVAN"), "Settings"), "agent.txt");
			RegistrySubkey = RealRegistrySubkey;
		}
		// vst-root and api-base are honoured only in QA, and a value of "true" counts as absent.
		VstRoot = qa && options.TryGetValue("vst-root", out value) && value != "true" ? Full(value)
			: PluginUpdater.DefaultVstRoot();
		ApiBase = qa && options.TryGetValue("api-base", out value) && value != "true" ? value : null;
		DevKeyTrusted = options.TryGetValue("dev-key", out value) && LicenseStore.TrustQaKey(qa, "dev", value);
		DevKcvTrusted = options.TryGetValue("dev-kcv", out value) && SoundKey.TrustQaKcvOption(qa, value);
		// Both paths are compared fully resolved and case-folded, so a profile whose License
		// folder resolves to the real one is refused.
		if (qa && SamePath(LicenseDirectory, RealLicenseDirectory()))
			RefusedReason = "Папка профиля QA совпала с настоящей папкой лицензии.";
		string source;
		CreatorRef = FindCreatorRef(options, out source);
		CreatorRefSource = source;
	}

	/// <summary>
	/// A creator's ref, from the first place that has one: the launch
	/// argument, then ref.txt shipped beside the build, then the file name,
	/// then the download mark.
	/// </summary>
	static string FindCreatorRef(IDictionary<string, string> options, out string source) {
		source = null;
		string raw;
		// A source whose code comes out empty falls through to the next source.
		if (options.TryGetValue("ref", out raw) && HttpApi.RefCode(raw).Length > 0) {
			source = "argument";
			return HttpApi.RefCode(raw);
		}
		try {
			string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ref.txt");
			// A ref.txt of 256 bytes or more is ignored. A read error falls through to the file
			// name and the download mark.
			if (File.Exists(beside) && new FileInfo(beside).Length < 256) {
				string code = HttpApi.RefCode(File.ReadAllText(beside).Trim());
				if (code.Length > 0) { source = "ref.txt"; return code; }
			}
		} catch (Exception) { }
		try {
			Assembly entry = Assembly.GetEntryAssembly();
			string fromName = entry == null ? null : RefFromText(entry.Location);
			if (fromName != null) { source = "exe name"; return fromName; }
			// Downloaded from a ref page: NTFS keeps the page the file came
			// from, and the file name does not say which link was clicked.
			// Read the system's own record; never read from the data folder.
			string fromMark = entry == null ? null : RefFromZone(entry.Location);
			if (fromMark != null) { source = "download mark"; return fromMark; }
		} catch (Exception) { }
		return null;
	}

	internal readonly string CreatorRef;
	internal readonly string CreatorRefSource;

	internal string ActiveCreatorRef { get; private set; }

	/// <summary>
	/// Remember this ref so it is claimed only once: a ref already recorded
	/// in the data folder yields null.
	/// </summary>
	internal string ClaimCreatorRef(string exePath) {
		// Cleared first, so a failed or repeated claim leaves no active ref.
		ActiveCreatorRef = null;
		if (CreatorRef == null) return null;
		string code = CreatorRef;
		string file = Path.Combine(DataDirectory, RefSeenFile);
		// Any read or write failure returns null and leaves the ref unclaimed.
		try {
			if (File.Exists(file)) {
				// Each line is "code|lowercased full exe path". Only the code is compared,
				// ordinally, so the same ref from another exe is also refused.
				foreach (string line in File.ReadAllLines(file))
					if (string.Equals(line.Trim().Split('|')[0], code, StringComparison.Ordinal)) return null;
			}
			Directory.CreateDirectory(DataDirectory);
			File.AppendAllText(file, code + "|" + Full(exePath).ToLowerInvariant() + "\r\n", new UTF8Encoding(false));
		} catch (Exception) { return null; }
		ActiveCreatorRef = CreatorRef;
		return ActiveCreatorRef;
	}

	internal static string RefFromText(string text) {
		// Inputs over 2048 characters are ignored.
		if (string.IsNullOrEmpty(text) || text.Length > 2048) return null;
		text = text.Trim();
		// A URL counts only from our own site: its ref comes from the query
		// string, else from the file name in its path.
		Uri uri;
		if (Uri.TryCreate(text, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) {
			string host = uri.Host.ToLowerInvariant();
			// Only the exact host or a subdomain counts: "xpeltavan.com" fails because the suffix
			// needs the dot. Other sites yield null without trying the path.
			if (host != "peltavan.com" && !host.EndsWith(".peltavan.com", StringComparison.Ordinal)) return null;
			foreach (string pair in uri.Query.TrimStart('?').Split('&')) {
				int eq = pair.IndexOf('=');
				// The key must be exactly "ref". The first non-empty code wins; otherwise the URL
				// path is tried.
				if (eq > 0 && pair.Substring(0, eq) == "ref") {
					string value = HttpApi.RefCode(Uri.UnescapeDataString(pair.Substring(eq + 1)));
					if (value.Length > 0) return value;
				}
			}
			text = Uri.UnescapeDataString(uri.AbsolutePath);
		}
		int cut = Math.Max(text.LastIndexOf('\\'), text.LastIndexOf('/'));
		string leaf = cut >= 0 ? text.Substring(cut + 1) : text;
		// A separator must precede "ref-", and a duplicate-download suffix is allowed:
		// "Setup_ref-abc12 (2).exe" gives "abc12". The case-insensitive match also accepts "REF-".
		Match m = Regex.Match(leaf, @"[_\- .]ref-([A-Za-z0-9_]{2,32})(?: ?\(\d{1,3}\))?\.(zip|exe)$", RegexOptions.IgnoreCase);
		if (!m.Success) return null;
		string code = HttpApi.RefCode(m.Groups[1].Value);
		return code.Length > 0 ? code : null;
	}

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name,
			uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

	/// <summary>
	/// Reads an alternate data stream of a file, such as the one Windows
	/// writes to every downloaded file.
	/// </summary>
	internal static string ReadStream(string path, string stream) {
		try {
			// GENERIC_READ, FILE_SHARE_READ, OPEN_EXISTING: a file without the stream gives an
			// invalid handle, and so null.
			using (var handle = CreateFileW(path + ":" + stream, 0x80000000u, 1, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
				if (handle.IsInvalid) { handle.Dispose(); return null; }
				using (var stm = new FileStream(handle, FileAccess.Read))
				using (var reader = new StreamReader(stm)) {
					var chars = new char[8192];
					// At most 8192 characters are read; the rest of a longer stream is dropped.
					int n = reader.ReadBlock(chars, 0, chars.Length);
					return new string(chars, 0, n);
				}
			}
		} catch (Exception) { return null; }
	}

	/// <summary>
	/// A ref from the download mark of a file. First the file's own URL;
	/// then the page that linked to it, and once the zip this installer came
	/// out of, marked the same way on the same computer.
	/// </summary>
	internal static string RefFromZone(string file) {
		return RefFromZone(file, 0);
	}

	static string RefFromZone(string file, int depth) {
		string zone = ReadStream(file, "Zone.Identifier");
		if (zone == null) return null;
		string host = null, referrer = null;
		foreach (string line in zone.Split('\n')) {
			string t = line.Trim();
			// Lines are trimmed, so CRLF endings work. The last HostUrl or ReferrerUrl line wins.
			if (t.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) host = t.Substring(8);
			else if (t.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase)) referrer = t.Substring(12);
		}
		string code = RefFromText(host);
		// A download URL off our site still counts when our page linked to it and the URL carries
		// a ref query.
		if (code == null) code = OurSite(referrer) ? RefQuery(host) : null;
		if (code == null) code = RefFromText(referrer);
		// Only one hop: depth 1 never recurses, and only a rooted, existing .zip path is followed.
		if (code != null || depth > 0 || string.IsNullOrEmpty(referrer)) return code;
		// One more hop: an installer unpacked from a zip names that zip as
		// its referrer, and the zip carries the link it came from.
		try {
			string zip = referrer.Trim();
			return Path.IsPathRooted(zip) && zip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
				&& File.Exists(zip) ? RefFromZone(zip, depth + 1) : null;
		} catch (Exception) { return null; }
	}

	static bool OurSite(string url) {
		Uri uri;
		if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
				|| (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return false;
		string host = uri.Host.ToLowerInvariant();
		return host == "peltavan.com" || host.EndsWith(".peltavan.com", StringComparison.Ordinal);
	}

	static string RefQuery(string url) {
		Uri uri;
		if (string.IsNullOrEmpty(url) || url.Length > 2048 || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
				|| (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return null;
		foreach (string pair in uri.Query.TrimStart('?').Split('&')) {
			int eq = pair.IndexOf('=');
			if (eq > 0 && pair.Substring(0, eq) == "ref") {
				string value = HttpApi.RefCode(Uri.UnescapeDataString(pair.Substring(eq + 1)));
				if (value.Length > 0) return value;
			}
		}
		return null;
	}

	static bool IsPage(string v) {
		return v == "plugins" || v == "licenses" || v == "orders" || v == "settings" || v == "game";
	}

	/// <summary>
	/// Whether saving a license to disk is allowed, and whose disk. The real
	/// server answer belongs on the real build only; a QA launch writes its
	/// own license folder.
	/// </summary>
	internal bool LicenseWriteAllowed(bool answerFromRealServer) {
		// The real license folder is allowed only for a non-QA launch with a real server answer.
		// Any other folder is allowed only for QA.
		if (SamePath(LicenseDirectory, RealLicenseDirectory())) return answerFromRealServer && !Qa;
		return Qa;
	}

	internal string WriteLauncherPath(string exePath) {
		if (RegistrySubkey == null) return "skipped: no registry in this launch";
		string exe = Full(exePath);
		string temp = Full(Path.GetTempPath());
		// The separator is appended so that a folder whose name merely starts with the temp path
		// is not taken for it.
		if (exe.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			return "skipped: running from %TEMP%";
		if (exe.Length >= 2000 || !File.Exists(exe)) return "skipped: unusable path";
		try {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubkey)) {
				// Ordinal compare: a stored value differing only in case is rewritten.
				if (string.Equals(key.GetValue("Path") as string, exe, StringComparison.Ordinal))
					return "unchanged";
				key.SetValue("Path", exe, RegistryValueKind.String);
				return "written";
			}
		} catch (Exception e) { return "failed: " + e.Message; }
	}

	internal string RemoveLauncherPath(string exePath) {
		if (RegistrySubkey == null) return "skipped: no registry in this launch";
		try {
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistrySubkey, true)) {
				if (key == null) return "absent";
				string current = key.GetValue("Path") as string;
				if (current == null) return "absent";
				// Another launcher's registration is left in place.
				if (!SamePath(current, exePath)) return "kept-other";
				key.DeleteValue("Path", false);
				bool empty = key.ValueCount == 0 && key.SubKeyCount == 0;
				// The key is closed before its subkey is deleted. The subkey is removed only when
				// nothing else remains in it.
				key.Dispose();
				if (empty) Registry.CurrentUser.DeleteSubKey(RegistrySubkey, false);
				return "removed";
			}
		} catch (Exception e) { return "failed: " + e.Message; }
	}

	// ---- single instance ---------------------------------------------------

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern uint RegisterWindowMessage(string name);

	[DllImport("user32.dll")]
	static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);

	[DllImport("user32.dll")]
	static extern bool IsWindow(IntPtr hWnd);

	[DllImport("user32.dll")]
	static extern bool AllowSetForegroundWindow(int processId);

	[DllImport("user32.dll")]
	static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

	internal static readonly uint OpenMessage = RegisterWindowMessage("PELTAVAN-Launcher-Open");
	private Mutex instanceMutex;

	string InstanceKey() {
		using (SHA256 sha = SHA256.Create())
			return DeviceCode.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Full(Qa ? ProfileRoot : DataDirectory).ToLowerInvariant()))).Substring(0, 16);
	}

	string HandleFile() {
		return Path.Combine(DataDirectory, "instance.hwnd");
	}

	internal bool ClaimInstance() {
		bool created;
		// Local\ scopes the name to the session. The mutex is held in a field, so ownership lasts
		// as long as this object. Denied access counts as another instance running.
		try { instanceMutex = new Mutex(true, @"Local\PELTAVAN-Launcher-" + InstanceKey(), out created); }
		catch (UnauthorizedAccessException) { created = false; }
		if (created) return true;
		try {
			long raw;
			// The file holds the window handle as decimal, as PublishInstance writes it.
			IntPtr other = long.TryParse(File.ReadAllText(HandleFile()).Trim(), out raw) ? new IntPtr(raw) : IntPtr.Zero;
			uint otherPid;
			if (other != IntPtr.Zero && IsWindow(other) && GetWindowThreadProcessId(other, out otherPid) != 0) {
				// Lets the running instance bring its own window to the front.
				AllowSetForegroundWindow((int)otherPid);
				// The page goes as its index in Pages. No page, or an unknown one, sends index 0,
				// the empty page name.
				PostMessage(other, OpenMessage, new IntPtr(Math.Max(0, Array.IndexOf(Pages, OpenPage ?? ""))), IntPtr.Zero);
			}
		} catch (Exception) { }
		return false;
	}

	internal void PublishInstance(IntPtr hwnd) {
		try {
			Directory.CreateDirectory(DataDirectory);
			File.WriteAllText(HandleFile(), hwnd.ToInt64().ToString());
		} catch (Exception) { }
	}

	// ---- clipboard ---------------------------------------------------------

	internal bool CopyText(string text) {
		try {
			// QA writes the text to the profile's clipboard file instead of the system clipboard.
			if (ClipboardFile != null) {
				File.WriteAllText(ClipboardFile, text, new UTF8Encoding(false));
				return true;
			}
			Clipboard.SetText(text, TextDataFormat.UnicodeText);
			return true;
		} catch (Exception) { return false; }
	}
}
#endregion

#region Registration
/// <summary>
/// The device code, from two hardware identifiers: the Windows installation
/// (MachineGuid) and the motherboard (SMBIOS UUID), each hashed by M and B
/// below.
/// </summary>
internal static class DeviceCode {
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[] buffer, uint size);

	internal static string Hex(byte[] d) {
		var sb = new StringBuilder(d.Length * 2);
		for (int i = 0; i < d.Length; i++) sb.Append(d[i].ToString("x2", CultureInfo.InvariantCulture));
		return sb.ToString();
	}

	static string Sha256Hex(string s) {
		using (SHA256 sha = SHA256.Create())
			return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
	}

	/// <summary>
	/// Fold case, drop separators, and treat an all-zero or all-ones
	/// identifier as absent: non-serialized boards report exactly those.
	/// An empty result means "no usable identifier", never a key.
	/// </summary>
	internal static string Norm(string raw) {
		if (raw == null) return "";
		var sb = new StringBuilder();
		foreach (char c in raw) {
			// E.g. "{AB-cd}" becomes "abcd". Any other non-hex character makes the whole
			// identifier absent.
			if (c == '-' || c == '{' || c == '}' || c == ' ') continue;
			bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
			if (!hex) return "";
			sb.Append(char.ToLowerInvariant(c));
		}
		string d = sb.ToString();
		return d.Length != 0 && d.Trim('0').Length != 0 && d.Trim('f').Length != 0 ? d : "";
	}

	internal static string M(string rawGuid) {
		string g = Norm(rawGuid);
		// The two prefixes keep the m and b hashes different for one identifier. No identifier
		// gives "" here but "none" from B.
		return g.Length == 0 ? "" : Sha256Hex("PELTAVAN-dev-v1|m|" + g);
	}

	internal static string B(string rawUuid) {
		string u = Norm(rawUuid);
		return u.Length == 0 ? "none" : Sha256Hex("PELTAVAN-dev-v1|b|" + u);
	}

	internal static string ReadMachineGuid() {
		try {
			// The 64-bit view reads the same value from a 32-bit process.
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (RegistryKey sub = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
				return sub == null ? "" : (sub.GetValue("MachineGuid") as string ?? "");
		} catch (Exception) { return ""; }
	}

	internal static string ReadSmbiosUuid() {
		const uint provider = 0x52534D42;
		try {
			// The first call, with no buffer, returns the size needed.
			uint need = GetSystemFirmwareTable(provider, 0, null, 0);
			if (need < 8 || need > 1024 * 1024) return "";
			var buf = new byte[need];
			if (GetSystemFirmwareTable(provider, 0, buf, need) != need) return "";
			// The table data length sits at bytes 4 to 7, little endian, after an 8-byte header.
			uint len = (uint)(buf[4] | buf[5] << 8 | buf[6] << 16 | buf[7] << 24);
			if (len > need - 8) return "";
			long end = 8 + len, p = 8;
			while (p + 4 <= end) {
				int type = buf[p], blen = buf[p + 1];
				if (blen < 4 || p + blen > end) break;
				// The UUID is the 16 bytes at offset 8 of the structure; blen >= 24 keeps them
				// inside it. Hex keeps the raw byte order.
				if (type == 1 && blen >= 24) {        // System Information, since 2.1
					var u = new byte[16];
					Array.Copy(buf, (int)p + 8, u, 0, 16);
					return Hex(u);
				}
				// Each structure is blen formatted bytes followed by strings that end in two zero
				// bytes.
				long q = p + blen;
				while (q + 1 < end && (buf[q] != 0 || buf[q + 1] != 0)) q++;   // skip the string set
				// A string set without its terminator ends the walk.
				if (q + 1 >= end) break;
				p = q + 2;
			}
		} catch (Exception) { }
		return "";
	}

	/// <summary>
	/// Two labelled lines, m and b, to copy.
	/// </summary>
	internal static string ClipboardText(string m, string b) {
		return "m=" + m + "\r\nb=" + b + "\r\n";
	}
}
#endregion

#region License state
internal sealed class LicenseInfo {
	internal LicenseState State;
	internal string Kid = "";
	internal string Lic = "";
	internal string Acct = "";
	internal string Email = "";
	internal string Kind = "";
	internal ulong Iat;
	internal ulong Paid;
	internal ulong Exp;
	internal long SecondsLeft;
	internal string M = "";
	internal string B = "";
	internal ulong WarnDays = 2;
	internal SkState SkCheck = SkState.Absent;
	internal string Sk;
	internal bool SkRefused;

	/// <summary>
	/// True when sound keys are in use and an active or expiring license
	/// has no good sound key.
	/// </summary>
	internal bool NeedsUpdate {
		get {
			return SoundKey.Active && (State == LicenseState.Active || State == LicenseState.Expiring)
			    && SkCheck != SkState.Good;
		}
	}

	/// <summary>
	/// Whether the license is current and its sound key usable.
	/// </summary>
	internal bool SkUsable {
		get { return (State == LicenseState.Active || State == LicenseState.Expiring) && SoundKey.Usable(SkCheck); }
	}

	internal static string Code(LicenseState s) {
		switch (s) {
		case LicenseState.Missing: return "missing";
		case LicenseState.NoDevice: return "nodevice";
		case LicenseState.IoError: return "io";
		case LicenseState.Corrupt: return "corrupt";
		case LicenseState.UnknownKey: return "key";
		case LicenseState.BadSignature: return "signature";
		case LicenseState.WrongProduct: return "product";
		case LicenseState.WrongDevice: return "device";
		case LicenseState.Expired: return "expired";
		case LicenseState.Expiring: return "expiring";
		// Any state not listed above, Active included, maps to "active".
		default: return "active";
		}
	}

	internal Dictionary<string, object> ToBridge() {
		var d = new Dictionary<string, object>();
		d["state"] = Code(State);
		d["kind"] = Kind;
		d["email"] = Email;
		d["lic"] = Lic;
		// Sent as doubles for JavaScript; values stay exact up to 2^53.
		d["exp"] = (double)Exp;
		d["paid"] = (double)Paid;
		d["iat"] = (double)Iat;
		d["warnDays"] = (double)WarnDays;
		d["secondsLeft"] = (double)SecondsLeft;
		d["sk"] = SoundKey.Code(SkCheck);
		d["update"] = NeedsUpdate;
		return d;
	}
}
#endregion
}
