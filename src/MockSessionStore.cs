/*
 * Keeps a demo account's session token, account id, email, expiry and device binding as one JSON
 * document protected by DPAPI for the current Windows user. Callers run Load to fill the fields,
 * change them, then run Save, which writes every field back at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// mock-session.dpapi: DPAPI CurrentUser blob wrapping UTF-8 JSON
//   { "demo":true, "session", "account_id", "email", "expires_at",
//     "device_token", "device_id" }
// An unreadable or unparsable file leaves the session and device empty.
internal sealed class MockSessionStore
{
    internal const string FileName = "mock-session.dpapi";

    /// <summary>
    /// The same entropy is needed to unprotect, so changing it makes existing files fail to load
    /// and come back empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PELTAVAN-launcher-mock-session-v1");

    private readonly string path;

    internal long ExpiresAt;
    internal string Session = "";
    internal string AccountId = "";
    internal string Email = "";
    internal string DeviceToken = "";
    internal string DeviceId = "";

    internal MockSessionStore(string dataDirectory)
    {
        // Path.Combine throws when dataDirectory is null.
        path = Path.Combine(dataDirectory, FileName);
    }

    internal void Load()
    {
        try
        {
            if (!File.Exists(path)) return;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            var doc = Js.Serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
            Session = Js.Str(doc, "session");
            AccountId = Js.Str(doc, "account_id");
            Email = Js.Str(doc, "email");
            DeviceToken = Js.Str(doc, "device_token");
            DeviceId = Js.Str(doc, "device_id");
            ExpiresAt = Js.Long(doc, "expires_at");
        }
        catch (Exception)
        {
            // AccountId, Email and ExpiresAt keep whatever values they held before the failed
            // load.
            Session = ""; DeviceToken = ""; DeviceId = "";
        }
    }

    internal void Save()
    {
        var doc = new Dictionary<string, object>();
        // The demo flag is written but never read back by Load.
        doc["demo"] = true;
        doc["session"] = Session;
        doc["account_id"] = AccountId;
        doc["email"] = Email;
        doc["expires_at"] = ExpiresAt;
        doc["device_token"] = DeviceToken;
        doc["device_id"] = DeviceId;
        byte[] plain = Encoding.UTF8.GetBytes(Js.Serializer.Serialize(doc));
        byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Atomic: a concurrent launcher instance never reads a half-written blob.
        string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, protectedBytes);
            // On success the temporary file has already been moved, so the delete in finally only
            // removes a leftover after a failed write. Unlike Load, errors here propagate to the
            // caller.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally { File.Delete(tmp); }
    }
}
