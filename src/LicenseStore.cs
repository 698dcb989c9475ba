/*
 * Stores and checks a signed license envelope on disk. Read loads the file within size caps and
 * hands it to Judge. Judge runs Parse, then checks the device fields, the expiry and the warning
 * window. Parse requires a three-part base64url envelope, looks up the header's key id in the
 * static Keys table, verifies an ES256 signature and reads a flat JSON payload under strict
 * limits. Keys is process-wide state that TrustQaKey can extend, so that call must come before the
 * envelopes it should cover are parsed. WriteAtomic writes only what Judge accepts, through a temp
 * file renamed over a fixed name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;

internal static class LicenseStore {
  /// <summary>
  /// Adds keys under ids "s1" and "k2", each only when ReleaseKeys.Point returns non-null, and
  /// overwrites any entry with the same id. Runs once while Keys is initialized.
  /// </summary>
  static Dictionary<string, byte[]> WithCeremonyKeys(Dictionary<string, byte[]> keys) {
    byte[] ceremony1 = ReleaseKeys.Point("7dae8fa05323eb69951adf197524cf6e44c32ef6897acc61670135e72309f406bc6637b2c128e23699495435fcf2d11060afae69ae82806def8f939bc8a7943b");
    byte[] ceremony2 = ReleaseKeys.Point("8d4d0ca152615c94b2a6b7025ac5f2f6cde6908aaf4dd9ced57ea3c525290bd6e76186764fca9043df8b4da354d8c51e3b654bd3de2d0ca8d57ab8002cfb781a");
    if (ceremony1 != null) keys["s1"] = ceremony1;
    if (ceremony2 != null) keys["k2"] = ceremony2;
    return keys;
  }
  /// <summary>
  /// Maps a key id to a 64-byte public key, X followed by Y. Parse picks the entry named by the
  /// header's "kid".
  /// </summary>
  static readonly Dictionary<string, byte[]> Keys = WithCeremonyKeys(new Dictionary<string, byte[]>() {
    // Combine release key
    { "k1", new byte[64] }
  });
  /// <summary>
  /// MaxEnvelope caps the trimmed text, MaxHeader and MaxPayload cap decoded bytes, and
  /// MaxKnownString caps each string read through Str.
  /// </summary>
  const int MaxEnvelope = 16384, MaxHeader = 256, MaxPayload = 8192, MaxKnownString = 128;
  const ulong Day = 86400;
  const uint MOVEFILE_REPLACE_EXISTING = 1, MOVEFILE_WRITE_THROUGH = 8;
  const int FileRenameInfoEx = 22;
  const uint FILE_RENAME_FLAG_REPLACE_IF_EXISTS = 1, FILE_RENAME_FLAG_POSIX_SEMANTICS = 2;
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool MoveFileExW(string existing, string replacement, uint flags);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, int infoClass, byte[] info, int size);
  /// <summary>
  /// Registers a "dev" key only when qaLaunch is set and xyHex is exactly 128 hex digits. Each pair
  /// becomes one byte, so "0a" gives 10. Any bad pair returns false and leaves Keys unchanged.
  /// </summary>
  internal static bool TrustQaKey(bool qaLaunch, string kid, string xyHex) {
    if (!qaLaunch || kid != "dev" || xyHex == null || xyHex.Length != 128) return false;
    byte[] xy = new byte[64];
    for (int i = 0; i < 64; i++) if (!byte.TryParse(xyHex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out xy[i])) return false;
    Keys["dev"] = xy; return true;
  }
  internal static bool Trusts(string kid) { return Keys.ContainsKey(kid ?? ""); }

  internal static string DefaultDirectory() {
    return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELTAVAN"), "License");
  }
  /// <summary>
  /// Truncates to whole seconds.
  /// </summary>
  internal static ulong NowUnix() { return (ulong)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; }

  // Read then judge; never throws, never writes, opens read-shared.
  internal static LicenseInfo Read(string path, string m, string b, byte[] x, ulong now) {
    string text;
    try {
      if (!File.Exists(path)) return new LicenseInfo { State = LicenseState.Missing };
      // Read access is shared with writers and deleters, so another process can replace the file
      // while it is read.
      using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
        // Allows 16 bytes over MaxEnvelope for trailing whitespace, which Parse trims before
        // applying its own cap.
        if (fs.Length > MaxEnvelope + 16) return new LicenseInfo { State = LicenseState.Corrupt };
        var data = new byte[fs.Length]; int off = 0;
        // A single Read may return fewer bytes than asked, hence the loop. If the file ends early,
        // only the bytes read are decoded.
        while (off < data.Length) { int got = fs.Read(data, off, data.Length - off); if (got <= 0) break; off += got; }
        text = Encoding.ASCII.GetString(data, 0, off);
      }
    } catch (Exception) { return new LicenseInfo { State = LicenseState.IoError }; }
    return Judge(text, m, b, x, now);
  }

  // Judge an in-memory envelope against this device and the SoundKey master public key x.
  internal static LicenseInfo Judge(string envelope, string m, string b, byte[] x, ulong now) {
    // Any state other than Active from Parse is returned unchanged.
    var info = Parse(envelope);
    if (info.State != LicenseState.Active) return info;
    if (string.IsNullOrEmpty(m)) { info.State = LicenseState.NoDevice; return info; }
    // Both fields must match exactly, so a license with b "none" matches only a caller passing
    // "none".
    if (info.M != m || info.B != b) { info.State = LicenseState.WrongDevice; return info; }
    now = Math.Max(now, info.Iat); // a clock set backwards can never extend a license
    // With iat 1000, exp 5000 and now 500, now becomes 1000 and 4000 seconds remain.
    if (now >= info.Exp) { info.State = LicenseState.Expired; return info; }
    info.SecondsLeft = (long)(info.Exp - now);
    // With the default 2 warning days the threshold is 172800 seconds: 100000 left gives Expiring,
    // 200000 gives Active.
    info.State = ((ulong)info.SecondsLeft <= info.WarnDays * Day) ? LicenseState.Expiring : LicenseState.Active;
    // Never decrypt anything before the license is validly signed for this exact device.
    info.SkCheck = SoundKey.Check(info.Sk, info.Lic, info.M, info.B, x);
    return info;
  }

  // Strict parse of untrusted bytes.
  internal static LicenseInfo Parse(string env) {
    // One object is filled in as parsing goes. Each early return reports Corrupt unless a more
    // specific state was set, and only the final step marks it Active.
    var bad = new LicenseInfo { State = LicenseState.Corrupt };
    if (env == null) return bad;
    env = env.TrimEnd('\n', '\r', ' ', '\t');
    if (env.Length == 0 || env.Length > MaxEnvelope) return bad;
    int s1 = env.IndexOf('.'), s2 = s1 < 0 ? -1 : env.IndexOf('.', s1 + 1);
    // Exactly two dots are required; a third one fails.
    if (s1 < 0 || s2 < 0 || env.IndexOf('.', s2 + 1) >= 0) return bad;
    byte[] header, payload, sig;
    // The character cap is twice the byte cap. A 64-byte signature takes 86 characters, and any
    // other decoded size is rejected.
    if (!B64Url(env.Substring(0, s1), MaxHeader, out header) || !B64Url(env.Substring(s1 + 1, s2 - s1 - 1), MaxPayload, out payload)
        || !B64Url(env.Substring(s2 + 1), 64, out sig) || sig.Length != 64) return bad;
    Dictionary<string, Field> fh; string val, alg, kid;
    if (!Flat(header, 8, out fh) || Str(fh, "typ", out val) != 1 || val != "uv-license+jws"
        || Str(fh, "alg", out alg) != 1 || alg != "ES256" || Str(fh, "kid", out kid) != 1) return bad;
    // Kid is set before the lookup, so an UnknownKey result still reports which key the header
    // named.
    bad.Kid = kid;
    byte[] xy;
    if (!Keys.TryGetValue(kid, out xy)) { bad.State = LicenseState.UnknownKey; return bad; }
    // The signature covers the header and payload text exactly as received, dot included.
    if (!Verify(xy, Encoding.ASCII.GetBytes(env.Substring(0, s2)), sig)) { bad.State = LicenseState.BadSignature; return bad; }
    Dictionary<string, Field> fp;
    if (!Flat(payload, 64, out fp)) return bad;
    ulong v; if (Num(fp, "v", out v) != 1 || v != 1) return bad;
    string product; if (Str(fp, "product", out product) != 1) return bad;
    if (product != "combine") { bad.State = LicenseState.WrongProduct; return bad; }
    // m must be 64 lowercase hex digits. b must have the same form or be the literal "none".
    if (Str(fp,"m",out bad.M)!=1 || !Hex64(bad.M)) return bad;
    if (Str(fp,"b",out bad.B)!=1 || (bad.B != "none" && !Hex64(bad.B))) return bad;
    // Needs a non-zero iat and an exp strictly later; Judge relies on this when it clamps now to
    // iat.
    if (Num(fp,"iat",out bad.Iat)!=1 || Num(fp,"exp",out bad.Exp)!=1 || bad.Iat==0 || bad.Exp<=bad.Iat) return bad;
    // These fields may be absent, leaving them empty, but a wrong type, an empty value or an
    // over-long value fails the parse.
    if (Str(fp,"lic",out bad.Lic)<0 || Str(fp,"acct",out bad.Acct)<0 || Str(fp,"email",out bad.Email)<0 || Str(fp,"kind",out bad.Kind)<0) return bad;
    if (Num(fp,"paid",out bad.Paid)<0) return bad;
    // Num writes 0 when the field is absent, so the default of 2 is restored. A value that is
    // present is capped at 30 on the next line.
    ulong warn = 2; if (Num(fp,"warn",out warn)<0) return bad; if (!fp.ContainsKey("warn")) warn = 2;
    bad.WarnDays = Math.Min(warn, 30);
    // A non-string sk, such as a number or null, becomes the empty string rather than failing.
    Field skf; if (fp.TryGetValue("sk", out skf)) bad.Sk = skf.Type == 's' ? skf.Value : "";
    bad.State = LicenseState.Active;
    return bad;
  }

  static bool Hex64(string s) { if (s == null || s.Length != 64) return false; foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; return true; }
  /// <summary>
  /// Returns -1 for anything outside the base64url alphabet, including '+', '/' and '=' padding.
  /// </summary>
  static int Digit(char c) {
    if (c >= 'A' && c <= 'Z') return c - 'A';
    if (c >= 'a' && c <= 'z') return c - 'a' + 26;
    if (c >= '0' && c <= '9') return c - '0' + 52;
    if (c == '-') return 62; if (c == '_') return 63;
    return -1;
  }
  static bool B64Url(string s, int limit, out byte[] result) {
    result = null;
    // A length of 1 mod 4 leaves one spare character that cannot form a whole byte.
    if (s.Length == 0 || s.Length % 4 == 1 || s.Length > limit * 2) return false;
    var output = new List<byte>();
    uint buffer = 0, bits = 0;
    foreach (char c in s) {
      int d = Digit(c); if (d < 0) return false;
      buffer = (buffer << 6) | (uint)d; bits += 6;
      // Outputs a byte once 8 bits are buffered and keeps only the leftover bits; more than limit
      // bytes fails.
      if (bits >= 8) { bits -= 8; output.Add((byte)((buffer >> (int)bits) & 0xff)); if (output.Count > limit) return false; }
      buffer &= (1u << (int)bits) - 1;
    }
    // Tracing "AQ": 'A' adds 0 and 'Q' adds 16, which gives 12 bits, outputs 0x01 and leaves 4
    // zero bits, so it passes. "AR" leaves a set bit and fails.
    if (buffer != 0) return false; // canonical encoding only
    result = output.ToArray();
    return true;
  }

  /// <summary>
  /// Type is 's' for string, 'n' for digits, 'b' for true or false, and 'z' for null.
  /// </summary>
  sealed class Field { public char Type; public string Value; }
  // Flat JSON object: string values without escapes, unsigned integers, true/false/null -- nesting and escapes are rejected.
  static bool Flat(byte[] bytes, int maxFields, out Dictionary<string, Field> fields) {
    fields = new Dictionary<string, Field>(StringComparer.Ordinal);
    string s = Encoding.ASCII.GetString(bytes);
    int i = 0;
    if (s.Length == 0 || s[i++] != '{') return false;
    if (i < s.Length && s[i] == '}') return i + 1 == s.Length;
    while (true) {
      // Keys are at most 40 characters. Whitespace is never allowed, so only compact JSON parses.
      string key; if (!ReadString(s, ref i, 40, out key) || key.Length == 0 || i >= s.Length || s[i++] != ':') return false;
      var f = new Field(); char c = i < s.Length ? s[i] : '\0';
      if (c == '"') { f.Type = 's'; if (!ReadString(s, ref i, MaxPayload, out f.Value)) return false; }
      else if (c >= '0' && c <= '9') {
        int st = i; while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
        f.Type = 'n'; f.Value = s.Substring(st, i - st);
        // At most 20 digits with no leading zero, so "0" passes and "07" fails. Num checks the
        // range later.
        if (f.Value.Length > 20 || (f.Value.Length > 1 && f.Value[0] == '0')) return false;
      } else if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { f.Type = 'b'; f.Value = "true"; i += 4; }
      else if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { f.Type = 'b'; f.Value = "false"; i += 5; }
      else if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { f.Type = 'z'; f.Value = ""; i += 4; }
      else return false;
      // A duplicate key fails the whole object.
      if (fields.ContainsKey(key)) return false;
      fields[key] = f;
      if (i < s.Length && s[i] == '}') return (i + 1) == s.Length;
      if (i >= s.Length || s[i++] != ',') return false;
      // Checked after each comma, so an object holds at most maxFields fields.
      if (fields.Count >= maxFields) return false;
    }
  }
  /// <summary>
  /// Leaves i just past the closing quote. Allows only printable ASCII without spaces or
  /// backslashes, and up to limit characters.
  /// </summary>
  static bool ReadString(string s, ref int i, int limit, out string value) {
    value = null;
    if (i >= s.Length || s[i] != '"') return false;
    i++;
    var sb = new StringBuilder();
    while (i < s.Length && s[i] != '"') {
      char c = s[i++];
      if (c < 0x21 || c > 0x7e || c == '\\' || sb.Length == limit) return false; // no escapes: tokens and hex only
      sb.Append(c);
    }
    if (i >= s.Length) return false;
    i++;
    value = sb.ToString();
    return true;
  }
  /// <summary>
  /// Returns 1 with the value, 0 when the key is absent, and -1 for a non-string, empty or
  /// over-long value.
  /// </summary>
  static int Str(Dictionary<string, Field> f, string key, out string value) {
    value = ""; Field ff; if (!f.TryGetValue(key, out ff)) return 0;
    if (ff.Type != 's' || ff.Value.Length == 0 || ff.Value.Length > MaxKnownString) return -1;
    value = ff.Value; return 1;
  }
  static int Num(Dictionary<string, Field> f, string key, out ulong value) {
    value = 0; Field ff; if (!f.TryGetValue(key, out ff)) return 0;
    if (ff.Type != 'n') return -1;
    // A 20-digit value above the ulong maximum fails here and returns -1.
    if (!ulong.TryParse(ff.Value, NumberStyles.None, CultureInfo.InvariantCulture, out value)) return -1;
    return 1;
  }

  // IEEE P1363 R||S -> BCRYPT_ECCKEY_BLOB -> verify over the signing input only (header '.' payload), SHA-256.
  static bool Verify(byte[] xy, byte[] data, byte[] signature) {
    byte[] blob = new byte[72];
    blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x53; blob[3] = 0x31; blob[4] = 0x20; // ECS1, cbKey 32
    // The blob is an 8-byte header followed by X and Y, 32 bytes each.
    Array.Copy(xy, 0, blob, 8, 64);
    try {
      using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
      using (var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 }) {
        // The signature is R followed by S, 64 bytes. Bad key material throws on import, which
        // counts as a failed check.
        return ecdsa.VerifyData(data, signature);
      }
    } catch (CryptographicException) { return false; }
  }

  static bool RenamePosix(FileStream source, string target) {
    byte[] name = Encoding.Unicode.GetBytes(target);
    // Flags go in bytes 0 to 3, the name length in bytes at offset 16, and the UTF-16 name from
    // offset 20, followed by two zero bytes.
    byte[] value = new byte[20 + name.Length + 2];
    BitConverter.GetBytes(FILE_RENAME_FLAG_REPLACE_IF_EXISTS | FILE_RENAME_FLAG_POSIX_SEMANTICS).CopyTo(value, 0);
    BitConverter.GetBytes(name.Length).CopyTo(value, 16); name.CopyTo(value, 20);
    // The rename goes through the open temp handle, so the file is never reopened by path.
    return SetFileInformationByHandle(source.SafeFileHandle, FileRenameInfoEx, value, value.Length);
  }

  // Atomically replace the fixed-name license + flush. The judge gate means a corrupt or wrongly-signed envelope can
  // never evict a valid license. Clears a read-only bit on the target, renames a delete-capable temp file
  // (POSIX semantics where available), retries transient sharing/access conflicts without ever deleting the target.
  internal static LicenseInfo WriteAtomic(string directory, string envelope, string m, string b, byte[] x, ulong now) {
    var judged = Judge(envelope, m, b, x, now);
    // Nothing touches the disk unless the envelope judges Active or Expiring.
    if (judged.State != LicenseState.Active && judged.State != LicenseState.Expiring) return judged;
    // Sets SkRefused and keeps the existing file when SoundKey.Fails reports on the check.
    if (SoundKey.Fails(judged.SkCheck)) { judged.SkRefused = true; return judged; }
    // No catch here: failures from here on propagate, and the finally only removes a leftover temp
    // file.
    Directory.CreateDirectory(directory);
    string target = Path.GetFullPath(Path.Combine(directory, "combine.uvlicense"));
    // The 12-hex-digit suffix matches the pattern CleanTemp sweeps.
    string temp = Path.Combine(directory, "combine.uvlicense." + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
    var data = Encoding.ASCII.GetBytes(envelope.TrimEnd('\n', '\r', ' ', '\t') + "\n");
    // A read-only target would block the replacement.
    ClearReadOnly(target);
    try {
      bool renamed;
      // CreateNew refuses an existing name. The rename by handle needs Delete access, and
      // WriteThrough with Flush(true) puts the bytes on disk before the rename.
      using (var fs = new FileStream(temp, FileMode.CreateNew, FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete, FileShare.None, 4096, FileOptions.WriteThrough)) {
        fs.Write(data, 0, data.Length); fs.Flush(true);
        renamed = RenamePosix(fs, target);
      }
      if (!renamed) {
        var delays = new[]{0, 1000, 5000, 15000};
        // Retries on error 32, 33 or 5 after waits of 0, 1, 5 and 15 seconds, about 21 seconds in
        // all. Any other error, or a fourth failure, throws.
        for (int i = 0; ; i++) { if (delays[i] > 0) System.Threading.Thread.Sleep(delays[i]); if (MoveFileExW(temp, target, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH)) break; int err = Marshal.GetLastWin32Error(); bool transient = err == 32 || err == 33 || err == 5; if (!transient || i == delays.Length - 1) throw new IOException("MoveFileEx failed: " + err); }
      }
    } finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) {} }
    return judged;
  }

  internal static bool Delete(string directory) {
    string target = Path.Combine(directory, "combine.uvlicense");
    // Returns true when the file is already absent, false on any error.
    try { if (File.Exists(target)) { ClearReadOnly(target); File.Delete(target); } return true; } catch (Exception) { return false; }
  }
  static void ClearReadOnly(string path) {
    try { if (!File.Exists(path)) return; var attr = File.GetAttributes(path);
      if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly); } catch (Exception) {}
  }
  // Remove abandoned temp files from a crashed run; safe because a temp is never named like a real license.
  internal static void CleanTemp(string directory) {
    try { if (!Directory.Exists(directory)) return;
      // Skips temps written in the last 24 hours, so a write in progress keeps its file. Any error
      // ends the sweep silently.
      foreach (var f in Directory.GetFiles(directory, "combine.uvlicense.*.tmp"))
        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalHours > 24) File.Delete(f); } catch (Exception) {}
  }
}
