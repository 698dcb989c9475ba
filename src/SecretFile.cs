using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Blobs: a small text value protected with DPAPI bound to the current Windows user.
//
// Reading never reports an error. A file that is missing, locked by another
// process, cut off, or protected by a different account is the same thing to the
// user as no value at all.
//
// Writing goes through a neighbouring file and then atomically replaces the
// target. Two launcher instances saving at the same moment therefore leave one
// complete value behind — never a mixture of the two — and a crash in the middle
// leaves the previous value intact.
internal sealed class SecretFile
{
    private readonly string path;
    /// <summary>
    /// The UTF-8 entropy text is part of the protection, so a value saved with one entropy text
    /// cannot be read back with another.
    /// </summary>
    private readonly byte[] entropy;
    private string value;

    internal SecretFile(string directory, string name, string entropyText)
    {
        path = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, name);
        entropy = Encoding.UTF8.GetBytes(entropyText);
    }

    /// <summary>
    /// The value is read from disk only once. Later changes by another process are not seen, and
    /// only a successful Save updates the cached copy.
    /// </summary>
    internal string Value { get { if (value == null) value = Load(); return value; } }

    private string Load()
    {
        try
        {
            if (path == null || !File.Exists(path)) return "";
            var info = new FileInfo(path);
            // Files over 16 KiB are read as no value, without being decrypted.
            if (info.Length > 16384) return "";
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception) { return ""; }
    }

    // An empty value removes the file rather than protecting an empty string: "no
    // value" and "absent" must stay the same thing, or callers would see one and
    // read the other.
    internal bool Save(string v)
    {
        v = v ?? "";
        // When no directory was given there is nowhere to store the value: Save reports false and
        // Load always returns empty.
        if (path == null) return false;
        try
        {
            if (v.Length == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                value = "";
                return true;
            }
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(v), entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The random suffix gives each writer its own temporary file, so concurrent saves
            // never write into the same one.
            string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                // The finally block removes a temporary file left by a failed write or replace.
                // After a successful move there is nothing left for it to remove.
                File.WriteAllBytes(tmp, protectedBytes);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally { File.Delete(tmp); }
            value = v;
            return true;
        }
        catch (Exception) { return false; }
    }
}
