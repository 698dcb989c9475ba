using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Persistent ledger of refresh outcomes. Kept in the data root and
// deliberately INDEPENDENT of the license format: it records only facts the launcher observed,
// so it never becomes a second license and a lost or reset file costs nothing but grace state.
internal sealed class RefreshState {
  /// <summary>
  /// The ledger's file name inside the data directory; Save writes a sibling with ".tmp" appended
  /// before swapping it in.
  /// </summary>
  internal const string FileName = "refresh-state.json";
  internal long LastAttempt;       // last time any refresh was tried (unix s)
  internal long LastContact;       // last time the server was actually reached
  internal long LastSuccess;       // last time the server answered "ok"
  internal long FirstFailure;      // start of the current unbroken failure run; 0 when healthy
  internal long LastSkew;          // device clock minus server wall clock (seconds), 0 = unmeasured
  internal int Failures;
  internal string LastStatus = "";
  internal string LastSource = "";
  /// <summary>
  /// Notification key to the unix time it was last shown. Notify trims it to the 32 most recent
  /// entries.
  /// </summary>
  internal Dictionary<string,object> Notified = new Dictionary<string,object>();

  static string PathOf(LauncherEnvironment env) { return Path.Combine(env.DataDirectory, FileName); }

  internal static RefreshState Load(LauncherEnvironment env) {
    var s = new RefreshState();
    try {
      var path = PathOf(env);
      // A missing file, or one over 64 KiB, yields a fresh ledger with every time at 0 and no
      // failures, so nothing oversized is parsed.
      if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return s;
      var t = Js.Serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(path, Encoding.UTF8));
      if (t == null) return s;
      s.LastAttempt = Js.Long(t, "last_attempt"); s.LastContact = Js.Long(t, "last_contact");
      s.LastSuccess = Js.Long(t, "last_success"); s.FirstFailure = Js.Long(t, "first_failure");
      // The stored count is clamped to 0..100000 before the narrowing cast, so a negative or huge
      // value from the file cannot wrap the int.
      s.LastSkew = Js.Long(t, "last_skew"); s.Failures = (int)Math.Max(0L, Math.Min(100000L, Js.Long(t, "failures")));
      s.LastStatus = Js.Str(t, "last_status"); s.LastSource = Js.Str(t, "last_source");
      // The notification map is kept only when the file holds one; otherwise the empty map from
      // the field initialiser stays.
      var n = Js.Dict(t, "notified"); if (n != null) s.Notified = n;
    } catch (Exception) { /* a damaged ledger is simply replaced on the next save */ }
    return s;
  }

  internal void Save(LauncherEnvironment env) {
    try {
      var t = new Dictionary<string,object>();
      t["last_attempt"] = LastAttempt; t["last_contact"] = LastContact; t["last_success"] = LastSuccess;
      t["first_failure"] = FirstFailure; t["last_skew"] = LastSkew; t["failures"] = Failures;
      t["last_status"] = LastStatus; t["last_source"] = LastSource; t["notified"] = Notified;
      Directory.CreateDirectory(env.DataDirectory);
      var path = PathOf(env); var tmp = path + ".tmp";
      // The whole document goes to the temporary file first, so the real ledger only ever changes
      // by a complete replace or move.
      File.WriteAllText(tmp, Js.Serializer.Serialize(t), new UTF8Encoding(false));
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    } catch (Exception) { /* an unsaved refresh attempt only costs re-asking the server */ }
  }

  internal void Note(ApiResult r, string status, string source, long now) {
    LastAttempt = now; LastSource = source ?? "";
    // The skew is only updated when the server reported a time. Example: device clock 10000 and
    // server 9400 store 600; a server time of 0 keeps the previous skew.
    if (r.ServerTime > 0) LastSkew = now - r.ServerTime;
    if (r.Ok) {
      LastContact = now; Failures = 0; FirstFailure = 0; LastStatus = status ?? "";
      // Any successful answer counts as contact and ends the failure run. Only the status "ok"
      // moves LastSuccess, so other answers such as "device_removed" do not.
      if (status == "ok") LastSuccess = now;
    } else { Failures++; if (FirstFailure == 0) FirstFailure = now; LastStatus = r.Error ?? ""; }
  }

  // True after at least two failures when the server has not been reached for two days.
  // The measured skew is not used to decide this.
  internal bool TwoDaysWithoutServer(long now) {
    // The two days count from the last contact, or from the first failure if the server was never
    // reached. Example: LastContact 1000 gives true from now = 173800 onward.
    var run = LastContact > 0 ? LastContact : FirstFailure;
    return Failures >= 2 && run > 0 && now - run >= 2L * 86400;
  }

  // Notification throttle: at most once per key per cooldown, and enough memory to stay bounded.
  internal bool MayNotify(string key, long now, long every) {
    var last = Js.Long(Notified, key);
    // A key never shown is always allowed. A zero or negative cooldown allows a key only once.
    // Example: every 3600 and last 1000 allows it again from now = 4600.
    return last <= 0 || every > 0 && now - last >= every;
  }
  internal void Notify(string key, long now) {
    Notified[key] = now;
    // Past 32 keys, the entries are sorted oldest first and the surplus is dropped. Normally the
    // key just set has the newest time, so it survives.
    if (Notified.Count > 32) {
      var pairs = new List<KeyValuePair<string,object>>(Notified);
      // Convert.ToInt64 accepts whichever numeric type each value is boxed as, whether it was set
      // here or read back from JSON.
      pairs.Sort(delegate(KeyValuePair<string,object> x, KeyValuePair<string,object> y) { return Convert.ToInt64(x.Value).CompareTo(Convert.ToInt64(y.Value)); });
      for (int i = 0; i < pairs.Count - 32; i++) Notified.Remove(pairs[i].Key);
    }
  }

}
