/*
 * Models the outcome of server calls and reads a signed release manifest into release records.
 * ApiResult carries either data or an error; RefreshResponse and the Js readers turn its loosely
 * typed JSON dictionaries into fixed fields with "", 0, false or null defaults.
 * ReleaseManifest.Parse splits a three-part envelope, checks the header, verifies an ES256
 * signature when the static key table holds the header's kid, and then collects release entries.
 * The key table starts with "r1" when ReleaseKeys yields a point, and TrustQaKey can add a "dev"
 * key, which must happen before Parse for such a manifest to verify. Latest, ByPluginSha and
 * ByVersion then query the parsed releases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Peltavan
{
    internal sealed class ApiResult
    {
        internal bool Ok;
        internal string Error = "";
        internal string Message = "";
        internal Dictionary<string, object> Data;
        internal long RetryAfter;
        internal long ServerTime;
        internal Dictionary<string, object> Extra;

        internal static ApiResult Success(Dictionary<string, object> data, long serverTime)
        {
            return new ApiResult { Ok = true, Data = data, ServerTime = serverTime };
        }

        internal static ApiResult Fail(string error, string message, long serverTime)
        {
            return new ApiResult { Ok = false, Error = error, Message = message, ServerTime = serverTime };
        }

        /// <summary>
        /// Builds the error object: code and message are always present, while retry_after and
        /// server_time appear only when positive. Extra entries are copied last, so an Extra key
        /// named "code" or "message" replaces the value set above.
        /// </summary>
        internal Dictionary<string, object> ErrorToBridge()
        {
            var err = new Dictionary<string, object>();
            err["code"] = Error;
            err["message"] = Message;
            if (RetryAfter > 0) err["retry_after"] = RetryAfter;
            if (ServerTime > 0) err["server_time"] = ServerTime;
            if (Extra != null) foreach (var kv in Extra) err[kv.Key] = kv.Value;
            return err;
        }
    }

    /// <summary>
    /// Every string except X starts non-null, so unset fields are sent as "" or "none" rather than
    /// null.
    /// </summary>
    internal sealed class ActivateRequest
    {
        internal string X;
        internal string M = "";
        internal string B = "none";
        internal string Name = "";
        internal string Plugin = "none";
        internal string Launcher = "";
    }

    internal sealed class RefreshResponse
    {
        internal string Status = "";
        internal string License;   // null when the server sent none
        internal string Lic = "";
        internal long Exp;
        internal long PaidUntil;
        internal long ServerTime;

        /// <summary>
        /// A null or incomplete Data is tolerated because each Js reader falls back to "" or 0. An
        /// empty license string becomes null, so callers cannot tell an absent license from an
        /// empty one.
        /// </summary>
        internal static RefreshResponse From(ApiResult r)
        {
            var d = r.Data;
            return new RefreshResponse
            {
                Status = Js.Str(d, "status"),
                License = NullIfEmpty(Js.Str(d, "license")),
                Lic = Js.Str(d, "lic"),
                Exp = Js.Long(d, "exp"),
                PaidUntil = Js.Long(d, "paid_until"),
                ServerTime = r.ServerTime
            };
        }

        private static string NullIfEmpty(string s)
        {
            return s.Length == 0 ? null : s;
        }
    }

    // Dictionary field readers.
    internal static class Js
    {
        internal static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Never returns null: a null dictionary, a missing key or a non-string value all give "".
        /// </summary>
        internal static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is string ? (string)v : "";
        }

        /// <summary>
        /// Strings and booleans give 0 rather than being parsed, so "5" reads as 0. Other numbers
        /// go through Convert.ToInt64, which rounds fractions to even (2.5 gives 2, 3.5 gives 4). A
        /// value outside the long range throws there and is caught as 0.
        /// </summary>
        internal static long Long(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null || v is string || v is bool) return 0;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// True only for a real boolean true; the string "true" or the number 1 gives false.
        /// </summary>
        internal static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        internal static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Shallow copy: nested dictionaries and lists are shared with the source, and a null
        /// source gives an empty dictionary.
        /// </summary>
        internal static Dictionary<string, object> Copy(Dictionary<string, object> d)
        {
            return d != null ? new Dictionary<string, object>(d) : new Dictionary<string, object>();
        }
    }

    // Numeric dotted comparison; a "-suffix" marks a pre-release that sorts below its release.
    internal static class Versions
    {
        /// <summary>
        /// A null sorts below any string. Only the part before the first '-' is split on dots;
        /// parts that are missing or not plain digits count as 0. For example, "1.10.0" against
        /// "1.9.5" stops at 10 &gt; 9 and returns 1. When the numbers tie, the string with a '-' is
        /// lower, so "2.0.0-beta" against "2.0.0" gives -1. Otherwise an ordinal comparison of the
        /// whole strings decides, so "1.2" sorts below "1.2.0".
        /// </summary>
        internal static int Compare(string a, string b)
        {
            if (a == null || b == null) return a != null ? 1 : (b != null ? -1 : 0);
            string[] pa = a.Split('-')[0].Split('.');
            string[] pb = b.Split('-')[0].Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x = 0, y = 0;
                if (i < pa.Length) long.TryParse(pa[i], NumberStyles.None, CultureInfo.InvariantCulture, out x);
                if (i < pb.Length) long.TryParse(pb[i], NumberStyles.None, CultureInfo.InvariantCulture, out y);
                if (x != y) return x > y ? 1 : -1;
            }
            bool preA = a.IndexOf('-') >= 0;
            bool preB = b.IndexOf('-') >= 0;
            if (preA != preB) return preA ? -1 : 1;
            return string.CompareOrdinal(a, b);
        }
    }

    internal sealed class ReleaseInfo
    {
        internal string Version = "", Channel = "", Notes = "";
        internal string PluginSha256;                      // null: unknown to the signed file
        internal string InstallerFile;
        internal string InstallerPath;
        internal string InstallerSha256 = "";              // "" = unknown
        internal long InstallerSize;                       // 0 = unknown
        internal long PublishedAt;

        /// <summary>
        /// Exposes only display fields and the size, plus whether a plugin hash is known; the
        /// hashes, installer file and path are not included.
        /// </summary>
        internal Dictionary<string, object> ToBridge()
        {
            var d = new Dictionary<string, object>();
            d["version"] = Version;
            d["channel"] = Channel;
            d["published_at"] = PublishedAt;
            d["notes"] = Notes;
            d["size"] = InstallerSize;
            d["known_plugin"] = PluginSha256 != null;
            return d;
        }
    }

    internal sealed class ReleaseManifest
    {
        /// <summary>
        /// Parsed and Verified are independent: a manifest whose kid has no key can be Parsed with
        /// Verified false. Verified is set only after a signature check succeeds.
        /// </summary>
        internal bool Parsed;
        internal string MinPluginVersion;
        internal readonly List<ReleaseInfo> Releases = new List<ReleaseInfo>();
        internal bool Verified;
        internal string Reason = "";
        internal string Kid = "";
        internal Dictionary<string, object> Launcher;      // the signed launcher block; null when absent
        internal Dictionary<string, object> FetchError;

        /// <summary>
        /// The table is static and shared by every manifest; TrustQaKey writes into it.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Keys = R1Keys();

        private static Dictionary<string, byte[]> R1Keys()
        {
            var d = new Dictionary<string, byte[]>();
            byte[] p = ReleaseKeys.Point(ReleaseKeys.R1);
            if (p != null) d["r1"] = p;
            return d;
        }

        /// <summary>
        /// A null kid is looked up as "".
        /// </summary>
        internal static bool Trusts(string kid)
        {
            return Keys.ContainsKey(kid ?? "");
        }

        // QA-only: trusts a "dev" key given as 128 hex characters.
        internal static bool TrustQaKey(bool qaLaunch, string kid, string xyHex)
        {
            // Needs qaLaunch, a kid of exactly "dev" and 128 hex characters, which decode two at a
            // time into 64 bytes of X followed by Y. Any non-hex pair returns false before the
            // table is touched. A second successful call replaces the earlier dev key.
            if (!qaLaunch || kid != "dev" || xyHex == null || xyHex.Length != 128) return false;
            var xy = new byte[64];
            for (int i = 0; i < 64; i++)
                if (!byte.TryParse(xyHex.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out xy[i])) return false;
            Keys["dev"] = xy;
            return true;
        }

        // Safe installer file name: letters, digits, '.', '-', '_', ending in ".exe".
        internal static bool SafeFile(string name)
        {
            // Names of 5 to 100 characters are accepted. "a.exe" passes, while ".exe" fails on
            // length and "..exe" fails on its leading dot.
            if (name == null || name.Length <= 4 || name.Length > 100
                    || name[0] == '.' || name.Contains("..")) return false;
            foreach (char c in name)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                        || c == '.' || c == '-' || c == '_')) return false;
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] B64Url(string s)
        {
            // Rejects input that is empty, has a length leaving remainder 1 mod 4, or contains any
            // character outside the URL alphabet, including '='. Padding is then restored: a
            // 6-character input gets (4 − 2) % 4 = 2 '=' signs, and an 8-character input gets
            // none.
            if (s.Length == 0 || s.Length % 4 == 1) throw new FormatException("b64url");
            foreach (char c in s)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                        || c == '-' || c == '_')) throw new FormatException("b64url");
            string t = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(t + new string('=', (4 - t.Length % 4) % 4));
        }

        // No padding, URL alphabet.
        internal static string ToB64Url(byte[] bytes)
        {
            // Two bytes encode to "xxx=", which is trimmed to three characters.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Never throws: every failure is reported through Reason, such as "empty", "format",
        /// "header", "signature" or "format: &lt;exception type&gt;". Input over 1048576 characters
        /// counts as empty.
        /// </summary>
        internal static ReleaseManifest Parse(string envelope)
        {
            var m = new ReleaseManifest();
            try
            {
                if (string.IsNullOrEmpty(envelope) || envelope.Length > 1048576) { m.Reason = "empty"; return m; }
                // Outer whitespace is trimmed before splitting into header, payload and signature.
                string[] seg = envelope.Trim().Split('.');
                if (seg.Length != 3) { m.Reason = "format"; return m; }
                var header = Js.Serializer.Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(B64Url(seg[0])));
                if (Js.Str(header, "typ") != "uv-releases+jws" || Js.Str(header, "alg") != "ES256")
                { m.Reason = "header"; return m; }
                m.Kid = Js.Str(header, "kid");
                byte[] sig = B64Url(seg[2]);
                // A kid without a known key leaves the manifest unverified; a known key that fails rejects it.
                byte[] xy;
                // An unknown kid does not stop parsing; the releases are still read, with Verified
                // left false.
                if (!Keys.TryGetValue(m.Kid, out xy))
                { m.Reason = "unverified: no public key for kid '" + m.Kid + "' yet"; }
                else
                {
                    // The signature must be 64 raw bytes. The signed bytes are the ASCII of the
                    // first two segments exactly as received, joined by '.'.
                    if (sig.Length != 64 || !Verify(xy, Encoding.ASCII.GetBytes(seg[0] + "." + seg[1]), sig))
                    { m.Reason = "signature"; return m; }
                    m.Verified = true;
                }
                // The payload is read only after a known key's check passes, so a failed signature
                // leaves Releases empty.
                var payload = Js.Serializer.Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(B64Url(seg[1])));
                string mpv = Js.Str(payload, "min_plugin_version");
                // An empty min_plugin_version is stored as null.
                m.MinPluginVersion = mpv.Length > 0 ? mpv : null;
                m.Launcher = Js.Dict(payload, "launcher");
                object rel;
                // Releases must be a JSON array. Entries that are not objects or have no version
                // are skipped, and the rest keep their manifest order.
                if (payload != null && payload.TryGetValue("releases", out rel) && rel is ArrayList)
                    foreach (object o in (ArrayList)rel)
                    {
                        var e = o as Dictionary<string, object>;
                        if (e == null) continue;
                        string version = Js.Str(e, "version");
                        if (version.Length == 0) continue;
                        var inst = Js.Dict(e, "installer");
                        var info = new ReleaseInfo
                        {
                            Version = version,
                            Channel = Js.Str(e, "channel"),
                            Notes = Js.Str(e, "notes"),
                            PublishedAt = Js.Long(e, "published_at")
                        };
                        // The hash is lowercased before the 64-hex check; a failing value becomes
                        // null, which Latest and ByPluginSha then skip.
                        string ps = Js.Str(e, "plugin_sha256").ToLowerInvariant();
                        info.PluginSha256 = IsSha(ps) ? ps : null;
                        if (inst != null)
                        {
                            string file = Js.Str(inst, "file");
                            string path = Js.Str(inst, "path");
                            string ish = Js.Str(inst, "sha256").ToLowerInvariant();
                            // An unacceptable file name becomes null and an invalid hash becomes
                            // "". The size is read with Js.Long, so a size given as a string reads
                            // as 0.
                            info.InstallerFile = SafeFile(file) ? file : null;
                            info.InstallerPath = path.Length > 0 ? path : null;
                            info.InstallerSha256 = IsSha(ish) ? ish : "";
                            info.InstallerSize = Js.Long(inst, "size");
                        }
                        m.Releases.Add(info);
                    }
                m.Parsed = true;
            }
            catch (Exception ex) { m.Reason = "format: " + ex.GetType().Name; m.Parsed = false; m.Releases.Clear(); }
            return m;
        }

        /// <summary>
        /// Only lowercase hex passes, which is why callers lowercase first.
        /// </summary>
        internal static bool IsSha(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        // P-256 public blob: "ECS1", cbKey = 32, then X and Y; verified with SHA-256.
        private static bool Verify(byte[] xy, byte[] data, byte[] signature)
        {
            var blob = new byte[8 + 64];
            blob[0] = (byte)'E'; blob[1] = (byte)'C'; blob[2] = (byte)'S'; blob[3] = (byte)'1';
            blob[4] = 32;   // key length, little endian; the rest of the header stays zero
            Array.Copy(xy, 0, blob, 8, 64);
            try
            {
                // VerifyData hashes the data with SHA-256 and checks a 64-byte r‖s signature. An
                // import or verify failure of type CryptographicException is returned as false.
                using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (var dsa = new ECDsaCng(key))
                {
                    dsa.HashAlgorithm = CngAlgorithm.Sha256;
                    return dsa.VerifyData(data, signature);
                }
            }
            catch (CryptographicException) { return false; }
        }

        // The newest release with a known plugin hash and a complete installer description.
        internal ReleaseInfo Latest()
        {
            ReleaseInfo best = null;
            foreach (ReleaseInfo r in Releases)
            {
                // Skips releases without a plugin hash, without a 64-character installer hash, or
                // without a positive size. Because the comparison must be strictly greater, the
                // first of two equal versions wins; for example, "1.10.0" beats "1.2.0".
                if (r.PluginSha256 == null || r.InstallerSha256.Length != 64 || r.InstallerSize <= 0) continue;
                if (best == null || Versions.Compare(r.Version, best.Version) > 0) best = r;
            }
            return best;
        }

        // The release whose signed plugin_sha256 equals the given hash.
        internal ReleaseInfo ByPluginSha(string sha)
        {
            // Uses exact string equality against the stored lowercase hash, so an uppercase
            // argument never matches. The first match in manifest order is returned.
            if (sha == null) return null;
            foreach (ReleaseInfo r in Releases)
                if (r.PluginSha256 == sha) return r;
            return null;
        }

        internal ReleaseInfo ByVersion(string version)
        {
            // Uses exact string equality, so "1.2" does not find "1.2.0" even though
            // Versions.Compare ranks them equal numerically.
            foreach (ReleaseInfo r in Releases)
                if (r.Version == version) return r;
            return null;
        }
    }
}
