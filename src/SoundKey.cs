/*
 * Checks an 83-character key string against a license and this machine. Check decodes the string
 * into a 62-byte blob, derives a wrapping key from the device key X plus the license and device
 * strings, and opens the blob with AES-GCM through Windows CNG (bcrypt). It then compares a check
 * value computed from the recovered key with the one stored in Kcvs for the blob's key version.
 * Kcvs is shared static state that TrustQaKcv can add to or overwrite, but only on a QA launch, so
 * those calls must come before Check for their entries to count. Each outcome is reported as an
 * SkState, which Code turns into a short text tag.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using WinBrush = System.Drawing.Brush;

internal static class SoundKey {
  // Key-version space 1..255; v1 = real KCV, other versions are test-key
  // slots. The version byte doubles as the AAD version byte so no KV can be
  // cross-aliased.
  internal const string RealKcv1 = "f78bec61ab4f04ea";
  /// <summary>
  /// Each character's index here is its 6-bit value in Decode, so the order of the 64 characters
  /// must not change.
  /// </summary>
  const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

  /// <summary>
  /// Maps a key version, taken from blob byte 1, to the 16-character lowercase hex check value
  /// expected for that version.
  /// </summary>
  static readonly Dictionary<int, string> Kcvs =
      new Dictionary<int, string>() { { 1, RealKcv1 } };

  // QA test keys are NOT real keys. They are honored ONLY for a QA launch.
  internal const string FirstPluginWithSk = "0.6.68";
  /// <summary>
  /// Rejects the value unless this is a QA launch, kv is 1..255 and the check value is exactly 16
  /// lowercase hex characters; an existing entry for that version, including version 1, is
  /// overwritten.
  /// </summary>
  internal static bool TrustQaKcv(bool qaLaunch, int kv, string kcvHex) {
    if (!qaLaunch || kv < 1 || kv > 255 || kcvHex == null || kcvHex.Length != 16 ||
        !LowerHex(kcvHex)) return false;
    Kcvs[kv] = kcvHex;
    return true;
  }

  /// <summary>
  /// Any state without its own case, including Cng, falls through to "cng".
  /// </summary>
  internal static string Code(SkState s) {
    switch (s) {
      case SkState.Good: return "good";
      case SkState.Absent: return "absent";
      case SkState.Bad: return "bad";
      case SkState.NoLic: return "nolic";
      case SkState.UnknownKv: return "kv";
      case SkState.NoDevice: return "nodevice";
      case SkState.Unwrap: return "unwrap";
      case SkState.Kcv: return "kcv";
      default: return "cng";
    }
  }

  static bool LowerHex(string s) {
    foreach (char c in s)
      if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f'))
        return false;
    return true;
  }

  static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }
  static byte[] Sha256(byte[] data) { using (var h = SHA256.Create()) return h.ComputeHash(data); }
  static byte[] Hmac(byte[] key, byte[] data) { using (var h = new HMACSHA256(key)) return h.ComputeHash(data); }

  // Device key X = SHA256("PELTAVAN-dev-v1|x|" + M + "|" + B): canonical exact
  // M/B strings (M normalized, B exact).
  internal static byte[] X(string nm, string nb) {
    if (string.IsNullOrEmpty(nm)) return null;
    return Sha256(Utf8("PELTAVAN-dev-v1|x|" + nm + "|" + (string.IsNullOrEmpty(nb) ? "none" : nb)));
  }
  internal static void ThisDevice(out string m, out string b, out byte[] x) {
    string gm = DeviceCode.ReadMachineGuid(), gb = DeviceCode.ReadSmbiosUuid();
    m = DeviceCode.M(gm); b = DeviceCode.B(gb);
    // X hashes the normalized raw values, while m and b are the derived strings that WrapKey and
    // Unwrap later bind into the key and the AAD.
    x = m.Length == 0 ? null : X(DeviceCode.Norm(gm), DeviceCode.Norm(gb));
  }
  internal static string XField(byte[] x) { return (x != null && x.Length == 32) ? DeviceCode.Hex(x) : null; }

  internal static byte[] Decode(string sk) {
    if (sk == null || sk.Length != 83) return null;
    byte[] b = new byte[62]; int n = 0, acc = 0, bits = 0;
    for (int i = 0; i < sk.Length; i++) {
      int v = Alphabet.IndexOf(sk[i]); if (v < 0) return null;
      acc = (acc << 6) | v; bits += 6;
      // Emits a byte whenever 8 bits are pending, leaving the extra bits in acc; after the mask
      // only those extra bits remain.
      if (bits >= 8) { bits -= 8; b[n++] = (byte)((acc >> bits) & 0xFF); }
      acc &= (1 << bits) - 1;
    }
    if (n != 62 || bits != 2 || acc != 0) return null;
    // Byte 0 is the format version, and only version 1 is accepted here.
    return b[0] == 1 ? b : null;
  }

  internal static byte[] WrapKey(byte[] x, string lic, string m, string b) {
    // Two HMAC steps: X is keyed with a fixed label, then that intermediate key signs the label,
    // license and device strings followed by a 0x01 byte, so the result depends on all four
    // inputs.
    byte[] ki = Hmac(Utf8("PELTAVAN-sk-v1"), x);
    byte[] ab = Utf8("PELTAVAN-sk-v1|" + lic + "|" + m + "|" + b);
    byte[] d = new byte[ab.Length + 1];
    Buffer.BlockCopy(ab, 0, d, 0, ab.Length); d[ab.Length] = 1;
    byte[] k = Hmac(ki, d);
    Array.Clear(ki, 0, ki.Length);
    return k;
  }
  internal static string Kcv(byte[] k, int kv) {
    // The check value is the first 8 bytes of HMAC(k, label|kv), written as 16 hex characters, so
    // the same key gives a different value for each key version.
    byte[] y = Hmac(k, Utf8("PELTAVAN-kcv-v1|" + kv.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    byte[] b = new byte[8]; Buffer.BlockCopy(y, 0, b, 0, 8); return DeviceCode.Hex(b);
  }

  internal static byte[] Unwrap(byte[] x, byte[] blob, string lic, string m, string b) {
    if (x == null || x.Length != 32 || blob == null || blob.Length != 62 || blob[0] != 1) return null;
    byte[] wrap = WrapKey(x, lic, m, b);
    try {
      // The AAD is the blob's own two header bytes followed by "|lic|m|b", so changing the version
      // bytes, the license or the device strings makes the tag check fail.
      byte[] ab = Utf8("|" + lic + "|" + m + "|" + b);
      byte[] aad = new byte[2 + ab.Length];
      aad[0] = blob[0]; aad[1] = blob[1];
      Buffer.BlockCopy(ab, 0, aad, 2, ab.Length);
      // Blob layout: byte 0 format, byte 1 key version, bytes 2..13 nonce, 14..45 ciphertext,
      // 46..61 tag; 1+1+12+32+16 is 62.
      byte[] nonce = new byte[12], ct = new byte[32], tag = new byte[16];
      Buffer.BlockCopy(blob, 2, nonce, 0, 12);
      Buffer.BlockCopy(blob, 14, ct, 0, 32);
      Buffer.BlockCopy(blob, 46, tag, 0, 16);
      return Gcm.Open(wrap, nonce, ct, aad, tag);   // null on tag mismatch
    } finally { Array.Clear(wrap, 0, wrap.Length); }
  }

  /// <summary>
  /// The order of the tests sets which state wins: a missing string comes first, then bad encoding,
  /// then the license check, the device key, decryption, and last the key version and check value.
  /// </summary>
  internal static SkState Check(string sk, string lic, string m, string b, byte[] x) {
    if (sk == null) return SkState.Absent;
    byte[] blob = Decode(sk); if (blob == null) return SkState.Bad;
    // The license is limited to 128 UTF-8 bytes, not 128 characters.
    if (string.IsNullOrEmpty(lic) || Utf8(lic).Length > 128) return SkState.NoLic;
    if (x == null || x.Length != 32) return SkState.NoDevice;
    // Unwrap only throws on CNG failures, which are reported separately as Cng; a null result
    // means authentication failed.
    byte[] k; try { k = Unwrap(x, blob, lic, m, b); } catch (Exception) { return SkState.Cng; }
    if (k == null) return SkState.Unwrap;
    string want;
    try {
      if (!Kcvs.TryGetValue(blob[1], out want)) return SkState.UnknownKv;
      return Kcv(k, blob[1]) == want ? SkState.Good : SkState.Kcv;
    } finally { Array.Clear(k, 0, k.Length); }
  }

  internal static bool Active { get { return Kcvs.Count > 0; } }
  internal static bool Fails(SkState s) {
    return s == SkState.Bad || s == SkState.NoLic || s == SkState.NoDevice ||
           s == SkState.Unwrap || s == SkState.Kcv;
  }
  internal static bool Usable(SkState s) {
    // Absent/NoDevice are never usable.
    return s == SkState.Good || (!Active && s == SkState.UnknownKv);
  }

  internal static bool TrustQaKcvOption(bool qaLaunch, string value) {
    if (!qaLaunch || string.IsNullOrEmpty(value)) return false;
    // With no colon the whole value is the check value for version 1; "7:" followed by 16 hex
    // characters targets version 7, and NumberStyles.None rejects signs and spaces in the number.
    int colon = value.IndexOf(':'), kv = 1;
    if (colon >= 0 && !int.TryParse(value.Substring(0, colon),
        System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out kv)) return false;
    return TrustQaKcv(qaLaunch, kv, colon >= 0 ? value.Substring(colon + 1) : value);
  }

  static class Gcm {
    const int AuthTagMismatch = unchecked((int)0xC000A002);

    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    static extern int BCryptOpenAlgorithmProvider(out IntPtr alg, string id, string implementation, int flags);
    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    static extern int BCryptSetProperty(IntPtr handle, string property, byte[] input, int size, int flags);
    [DllImport("bcrypt.dll")]
    static extern int BCryptGenerateSymmetricKey(IntPtr alg, out IntPtr key, IntPtr keyObject, int keyObjectSize, byte[] secret, int secretSize, int flags);
    [DllImport("bcrypt.dll")]
    static extern int BCryptDecrypt(IntPtr key, byte[] input, int inputSize, ref AuthInfo info, IntPtr iv, int ivSize, byte[] output, int outputSize, out int result, int flags);
    [DllImport("bcrypt.dll")]
    static extern int BCryptDestroyKey(IntPtr key);
    [DllImport("bcrypt.dll")]
    static extern int BCryptCloseAlgorithmProvider(IntPtr alg, int flags);

    [StructLayout(LayoutKind.Sequential)]
    struct AuthInfo {
      public int cbSize, dwInfoVersion;
      public IntPtr pbNonce; public int cbNonce;
      public IntPtr pbAuthData; public int cbAuthData;
      public IntPtr pbTag; public int cbTag;
      public IntPtr pbMacContext; public int cbMacContext;
      public int cbAAD; public long cbData; public int dwFlags;
    }

    internal static byte[] Open(byte[] key, byte[] nonce, byte[] ct, byte[] aad, byte[] tag) {
      IntPtr alg, handle = IntPtr.Zero;
      // Opens the AES provider and switches it to GCM before making a key handle from the raw key
      // bytes.
      int status = BCryptOpenAlgorithmProvider(out alg, "AES", null, 0);
      if (status != 0) throw new CryptographicException("BCryptOpenAlgorithmProvider " + status.ToString("x8"));
      byte[] plain = new byte[ct.Length];
      GCHandle pn = default(GCHandle), pa = default(GCHandle), pt = default(GCHandle);
      try {
        // The size passed includes the UTF-16 terminator, which the property value here carries.
        var chain = System.Text.Encoding.Unicode.GetBytes("ChainingModeGCM\0");
        if ((status = BCryptSetProperty(alg, "ChainingMode", chain, chain.Length, 0)) != 0)
          throw new CryptographicException("ChainingMode " + status.ToString("x8"));
        if ((status = BCryptGenerateSymmetricKey(alg, out handle, IntPtr.Zero, 0, key, key.Length, 0)) != 0) {
          handle = IntPtr.Zero; throw new CryptographicException("BCryptGenerateSymmetricKey " + status.ToString("x8")); }
        // AuthInfo holds raw pointers, so nonce, AAD and tag stay pinned until BCryptDecrypt
        // returns.
        pn = GCHandle.Alloc(nonce, GCHandleType.Pinned);
        pa = GCHandle.Alloc(aad, GCHandleType.Pinned);
        pt = GCHandle.Alloc(tag, GCHandleType.Pinned);
        AuthInfo ai = new AuthInfo {
          cbSize = Marshal.SizeOf(typeof(AuthInfo)), dwInfoVersion = 1,
          pbNonce = pn.AddrOfPinnedObject(), cbNonce = nonce.Length,
          pbAuthData = pa.AddrOfPinnedObject(), cbAuthData = aad.Length,
          pbTag = pt.AddrOfPinnedObject(), cbTag = tag.Length };
        int n;
        status = BCryptDecrypt(handle, ct, ct.Length, ref ai, IntPtr.Zero, 0, plain, plain.Length, out n, 0);
        // Setting plain to null hands the buffer to the caller; in every other path the finally
        // block zeroes it.
        if (status == 0 && n == ct.Length) { byte[] ok = plain; plain = null; return ok; }
        // A tag-mismatch status, or success with a short length, returns null, and any other
        // status throws.
        if (status == AuthTagMismatch || status == 0) return null;
        throw new CryptographicException("BCryptDecrypt " + status.ToString("x8"));
      } finally {
        if (plain != null) Array.Clear(plain, 0, plain.Length);
        if (pn.IsAllocated) pn.Free(); if (pa.IsAllocated) pa.Free(); if (pt.IsAllocated) pt.Free();
        // The key handle is destroyed before its provider is closed.
        if (handle != IntPtr.Zero) BCryptDestroyKey(handle);
        BCryptCloseAlgorithmProvider(alg, 0);
      }
    }
  }
}
