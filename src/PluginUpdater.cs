using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;

/// <summary>
/// Plugin install/update machinery: download the published installer, verify its SHA-256 against the
/// release manifest, run it, confirm the installed VST3 matches.
/// </summary>
internal sealed class PluginUpdater
{
    /// <summary>
    /// Order matters: DllPath takes the first bundle that exists and falls back to the first name
    /// when none does.
    /// </summary>
    internal static readonly string[] BundleNames = new[] { "PELTAVAN COMBINE.vst3", "PELTAVAN UI Prototype.vst3" };
    internal static string DefaultVstRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3");
    }

    private readonly string vstRoot;
    private readonly string qaProfileRoot;

    // Hashing the installed DLL takes a few seconds, so the result is cached and re-used while the
    // file (path, size, timestamp) is unchanged. Read paths run this far off the UI thread, so two
    // refreshes could hash at once — hence the lock.
    private string cachedSha;
    private string cachedPath;
    private DateTime cachedWrite;
    private long cachedLength = -1;
    private readonly object hashLock = new object();
    private volatile bool busy;
    private volatile bool cancelRequested;
    private volatile string runningImage;
    internal string RecordFile;        // sha256 -> version, written after a successful install
    private volatile HttpWebRequest currentRequest;
    internal string DownloadDirectory; // installers are fetched here

    /// <summary>
    /// Space a download needs on top of the installer itself: this margin, or the installer's size
    /// again when that is larger. A full disk shows up as a clear message before the download starts.
    /// </summary>
    private const long SpaceMargin = 268435456; // 256 MiB

    internal PluginUpdater(string vstRoot, string qaProfileRoot)
    {
        this.vstRoot = vstRoot;
        this.qaProfileRoot = qaProfileRoot;
    }

    internal bool Busy { get { return busy; } }

    internal string DllIn(string bundle)
    {
        // Layout is <root>\<bundle>\Contents\x86_64-win\<bundle>, so the binary carries the
        // bundle's own name.
        return Path.Combine(Path.Combine(Path.Combine(Path.Combine(vstRoot, bundle),
            "Contents"), "x86_64-win"), bundle);
    }

    internal string DllPath
    {
        get
        {
            foreach (string name in BundleNames)
            {
                string candidate = DllIn(name);
                if (File.Exists(candidate)) return candidate;
            }
            return DllIn(BundleNames[0]);
        }
    }

    private static string Full(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
    internal static bool Within(string parent, string path)
    {
        string root = Full(parent);
        string child = Full(path);
        // The appended separator keeps "C:\Foo" from matching "C:\FooBar". The parent itself never
        // counts as within.
        return child.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True while a plugin installer is still running.</summary>
    internal bool InstallerRunning()
    {
        string image = runningImage;
        if (image == null) return false;
        Process[] found = Process.GetProcessesByName(image);
        foreach (Process process in found) process.Dispose();
        return found.Length > 0;
    }

    /// <summary>SHA-256 of a file as hex; progress gets the fraction read every eighth buffer.</summary>
    private static string HashFile(string path, Action<double> progress)
    {
        // Sharing write and delete lets an installer replace the file while it is being read,
        // which then surfaces as the IOException InstalledSha catches.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan))
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] buffer = new byte[1024 * 1024];
            // Max(1, …) avoids dividing by zero on an empty file. With 1 MiB reads, progress fires
            // every 8 MiB: a 40 MiB file reports 0.2, 0.4 … 1.0.
            long total = Math.Max(1, stream.Length);
            long done = 0;
            int read;
            int tick = 0;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha256.TransformBlock(buffer, 0, read, null, 0);
                done += read;
                if (progress != null && ++tick % 8 == 0) progress((double)done / total);
            }
            sha256.TransformFinalBlock(buffer, 0, 0);
            return DeviceCode.Hex(sha256.Hash);
        }
    }

    /// <summary>
    /// SHA-256 of the installed DLL, or null when it is absent. Cached by (path, size, timestamp).
    /// </summary>
    internal string InstalledSha(bool force)
    {
        lock (hashLock)
        {
            if (InstallerRunning()) return cachedSha; // mid-install: the DLL is being replaced
            FileInfo info = new FileInfo(DllPath);
            if (!info.Exists)
            {
                // Clearing the sha and length guarantees a miss once the DLL reappears, even with
                // the same size and timestamp.
                cachedSha = null; cachedPath = null; cachedLength = -1;
                return null;
            }
            // force bypasses the cache. Install uses it before and after running the installer so
            // the comparison is never against a stale hash.
            if (!force && cachedSha != null && info.FullName == cachedPath
                && info.Length == cachedLength && info.LastWriteTimeUtc == cachedWrite)
                return cachedSha;
            try
            {
                string hash = HashFile(info.FullName, null);
                cachedSha = hash; cachedPath = info.FullName; cachedLength = info.Length; cachedWrite = info.LastWriteTimeUtc;
                return hash;
            }
            catch (IOException) { return cachedSha; }            // replaced while it was being hashed
            catch (UnauthorizedAccessException) { return cachedSha; }
        }
    }

    internal string CachedSha { get { return cachedSha; } }

    /// <summary>major.minor.build read from the DLL's own version resource, or null.</summary>
    internal static string DllVersion(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            // Prefer the numeric version fields when they are set.
            if (info.FileMajorPart != 0 || info.FileMinorPart != 0 || info.FileBuildPart != 0)
                return info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart;
            if (!string.IsNullOrEmpty(info.FileVersion))
            {
                var m = Regex.Match(info.FileVersion, @"^\s*(\d+)[.,](\d+)[.,](\d+)");
                if (m.Success) return m.Groups[1].Value + "." + m.Groups[2].Value + "." + m.Groups[3].Value;
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>Version recorded for this DLL hash after one of our own installs.</summary>
    private string RecordedVersion(string sha)
    {
        try
        {
            if (sha == null || RecordFile == null || !File.Exists(RecordFile)) return null;
            foreach (string line in File.ReadAllLines(RecordFile))
            {
                // Record lines are "<sha> <version>" with a single space. Any other shape is
                // skipped.
                var parts = line.Split(' ');
                if (parts.Length == 2 && parts[0] == sha) return parts[1];
            }
        }
        catch (Exception) { }
        return null;
    }

    internal void Remember(string sha, string version)
    {
        try
        {
            if (RecordFile == null || sha == null || version == null) return;
            var lines = new List<string>();
            if (File.Exists(RecordFile))
                foreach (string line in File.ReadAllLines(RecordFile))
                    if (!line.StartsWith(sha + " ")) lines.Add(line);
            lines.Add(sha + " " + version);
            if (lines.Count > 40) lines.RemoveRange(0, lines.Count - 40); // keep the file small
            Directory.CreateDirectory(Path.GetDirectoryName(RecordFile));
            File.WriteAllLines(RecordFile, lines.ToArray());
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Resolves the installed version: the DLL's own version resource first, then the release whose
    /// hash it has (read back from the manifest), then the record of a previous own install.
    /// </summary>
    internal string InstalledVersion(ReleaseManifest manifest, out bool installed)
    {
        bool installerRunning = InstallerRunning();
        string sha = InstalledSha(false);
        // while the installer is still running, the DLL is mid-replacement: do not touch it
        installed = sha != null || (installerRunning && File.Exists(DllPath));
        if (!installed) return null;
        // Fallback order: version resource (skipped mid-install), then the manifest entry with
        // this hash, then our own record.
        string version = installerRunning ? null : DllVersion(DllPath);
        if (version == null)
        {
            ReleaseInfo release = manifest.ByPluginSha(sha);
            if (release != null) version = release.Version;
        }
        if (version == null) version = RecordedVersion(sha);
        return version;
    }

    /// <summary>
    /// Snapshot for the UI. action: none | install | update, and it only becomes install/update when
    /// the plugin actually can be touched — a licensed account, a verified release list (or the demo),
    /// not mid-way through an install of our own, and not while the installer is running.
    /// </summary>
    internal Dictionary<string, object> State(ReleaseManifest manifest, bool demo, bool licensed)
    {
        bool installerRunning = InstallerRunning();
        bool installed;
        string installedVersion = InstalledVersion(manifest, out installed);

        ReleaseInfo latest = manifest.Latest();
        string action = "none";
        if (!busy && !installerRunning && latest != null && licensed &&
            (manifest.Verified || demo))
        {
            // Installed with an unknown version never offers an update, and neither does an equal
            // or newer installed version.
            if (!installed) action = "install";
            else if (installedVersion != null && Versions.Compare(latest.Version, installedVersion) > 0) action = "update";
        }

        var result = new Dictionary<string, object>();
        result["type"] = "plugin";
        result["installed"] = installed;
        result["version"] = installedVersion;
        result["known"] = installedVersion != null;
        result["license_required"] = !licensed;
        // true when the installed DLL is not among the published releases: do NOT offer an install
        // then (it would downgrade, which is not an update)
        result["newer_than_list"] = installedVersion != null && latest != null &&
            Versions.Compare(installedVersion, latest.Version) > 0;
        result["latest"] = latest == null ? null : new Dictionary<string, object> {
            { "version", latest.Version }, { "size", latest.InstallerSize }, { "notes", latest.Notes }
        };
        result["action"] = action;
        result["busy"] = busy;
        result["installer_running"] = installerRunning;
        result["demo"] = demo;
        result["verified"] = manifest.Verified;
        result["releases_error"] = manifest.FetchError;
        return result;
    }

    internal void Cancel()
    {
        // Ignored when idle, so a stray Cancel cannot abort the next Install before it starts.
        if (!busy) return;
        cancelRequested = true;
        var request = currentRequest;
        // Aborting unblocks a GetResponse or Read waiting in Fetch. The resulting WebException is
        // read as "cancelled" there.
        if (request != null) { try { request.Abort(); } catch (Exception) { } }
    }

    /// <summary>
    /// Example: 1572864 bytes gives "1.5".
    /// </summary>
    private static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }

    /// <summary>
    /// Milliseconds the launcher waits between resume attempts once the download is broken. Deliberately
    /// stretched: a user who walked away overnight must not come back to a failed message over a
    /// two-second blip — only after a genuinely long outage.
    /// </summary>
    internal static int[] ResumeDelaysMs = { 2000, 5000, 10000, 20000, 30000, 30000 };
    private const int LinkMarginSeconds = 20;
    /// <summary>
    /// The six delays total 97 s. resumeIndex resets on any progress, so a slow but moving download
    /// is limited only by these 30 resumes in all.
    /// </summary>
    internal const int MaxResumes = 30;
    /// <summary>
    /// Counts every link request, failed ones included, and is never reset within one download.
    /// </summary>
    internal static int MaxLinks = 6;
    /// <summary>
    /// The leading control character keeps these sentinels from ever equalling a message meant for
    /// the user.
    /// </summary>
    private const string LinkExpired = "\u0001link-expired";
    private const string Broken = "\u0001broken";
    /// <summary>
    /// These link errors are retried only after the download has already broken once.
    /// </summary>
    private static readonly string[] WaitableLinkErrors = { "offline", "timeout", "server_error" };

    /// <summary>The partial file and its running SHA-256, kept together so a resume continues the same hash.</summary>
    private sealed class PartFile : IDisposable
    {
        internal readonly FileStream Stream;
        internal long Done;
        internal SHA256 Hash = SHA256.Create();
        /// <summary>
        /// CreateNew fails if a .part file is left over, which is why Download deletes it first.
        /// </summary>
        internal PartFile(string path) { Stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024); }
        /// <summary>
        /// Truncates and restarts the hash, so a full-body 200 answer is not appended to bytes
        /// already kept.
        /// </summary>
        internal void Restart() { Stream.SetLength(0); Stream.Position = 0; Hash.Dispose(); Hash = SHA256.Create(); Done = 0; }
        public void Dispose() { Stream.Dispose(); Hash.Dispose(); }
    }
    
    /// <summary>Deletes the file if it exists; true once it is gone.</summary>
    private static bool TryDelete(string path)
    {
        // Also true when the file was never there.
        try { if (File.Exists(path)) File.Delete(path); return !File.Exists(path); }
        catch (Exception) { return false; }
    }

    private void DeleteDownload(string path)
    {
        TryDelete(path + ".part");
        if (TryDelete(path)) return;
        // The installer may stay locked for a while after it exits.
        Task.Run(async delegate {
            // 10800 tries × 2 s = 21600 s, roughly 6 h. Nothing awaits this task.
            for (int attempt = 0; attempt < 10800; attempt++)   // up to ~6 h
            {
                await Task.Delay(2000);
                if (TryDelete(path)) break;
            }
        });
    }

    /// <summary>
    /// Removes everything left in the download folder from any previous run — installers, orphaned
    /// .part files and leftover folders. They are up to a gigabyte each and mean nothing once the
    /// install is finished.
    /// </summary>
    internal int CleanDownloads()
    {
        int removed = 0;
        try
        {
            if (DownloadDirectory == null || !Directory.Exists(DownloadDirectory)) return 0;
            foreach (string path in Directory.GetFiles(DownloadDirectory))
                if (TryDelete(path)) removed++;
            foreach (string dir in Directory.GetDirectories(DownloadDirectory))
            {
                try { Directory.Delete(dir, true); removed++; } catch (Exception) { }
            }
        }
        catch (Exception) { }
        return removed;
    }

    private static long FreeSpace(string directory)
    {
        // -1 means unknown. The caller then skips the space check rather than refusing.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))).AvailableFreeSpace; }
        catch (Exception) { return -1; }
    }

    private static bool SameHost(Uri a, Uri b)
    {
        return a.Scheme == b.Scheme && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;
    }

    /// <summary>
    /// GETs the installer into <paramref name="target"/>, resuming from the partial file after a break
    /// (the range must start exactly at its end). Returns null when the file is complete and matches
    /// the release, "cancelled", or a message for the user.
    /// </summary>
    internal async Task<string> Download(ReleaseInfo release, Func<string, ApiResult> link, string target, Action<string,double,string> progress)
    {
        progress("download", 0, "Готовлю загрузку…");
        // Rejects an installer file name that would climb out of the download folder.
        if (!Within(DownloadDirectory, target)) return "Неверное имя файла установщика.";
        Directory.CreateDirectory(DownloadDirectory);
        // Both must be gone: the part file is opened with CreateNew, and the final Move needs a
        // free target.
        if (!TryDelete(target + ".part") || !TryDelete(target))
            return "Прежний установщик ещё открыт. Закрой его окно и попробуй снова.";

        // Space first, as its own step: says how much is needed, where and what to do.
        long required = release.InstallerSize + Math.Max(SpaceMargin, release.InstallerSize);
        long free = FreeSpace(DownloadDirectory);
        // Example: a 700 MiB installer needs 1400 MiB free, and a 100 MiB one needs 100 + 256 =
        // 356 MiB.
        if (free >= 0 && free < required)
        {
            string drive = (Path.GetPathRoot(Path.GetFullPath(DownloadDirectory)) ?? "").TrimEnd('\\');
            return "Мало места на диске " + drive + " для загрузки и установки: нужно " + Mb(required) +
                " МБ, свободно " + Mb(free) + " МБ. Освободи место и попробуй снова.";
        }
        string partPath = target + ".part";
        string totalMb = Mb(release.InstallerSize);
        PartFile file = null;
        int resumes = 0;
        int resumeIndex = 0;
        int links = 0;
        int secondLinks = 0;     // LINK_EXPIRED repeats to a second link only
        string url = null;
        DateTime linkValid = DateTime.MinValue;
        try
        {
            while (true)
            {
                if (cancelRequested) return "cancelled";
                // A presigned link is reused only while it is still valid; otherwise a new one is fetched.
                string outcome = null;
                // Reuse the current link while linkValid lies ahead. MinValue never does, so such
                // a link is never reused.
                if (url != null && DateTime.UtcNow < linkValid) { }
                else
                {
                    url = null;
                    if (links >= MaxLinks)
                        return "Загрузка оборвалась (" + Mb(file == null ? 0 : file.Done) + " из " + totalMb + " МБ). Проверь интернет и попробуй ещё раз.";
                    links++;
                    ApiResult got = await Task.Run(() => link(release.InstallerFile));
                    if (cancelRequested) return "cancelled";
                    if (!got.Ok)
                    {
                        bool retryLink = resumes > 0 && Array.IndexOf(WaitableLinkErrors, got.Error) >= 0;
                        if (!retryLink) return got.Message.Length > 0 ? got.Message : "Не удалось получить ссылку на загрузку. Попробуй позже.";
                        outcome = Broken;
                    }
                    else
                    {
                        // The remaining lifetime is measured on the server's clock and then
                        // applied to the local clock, so skew between the two does not matter.
                        // Example: expires_at − server_time = 300 s means reuse for 280 s.
                        long expiresAt = Js.Long(got.Data, "expires_at");
                        // A link already past expiry by the server's own clock is as useless as one
                        // reported expired.
                        if (expiresAt > 0 && got.ServerTime > 0 && expiresAt <= got.ServerTime) outcome = LinkExpired;
                        else
                        {
                            url = Js.Str(got.Data, "url");
                            linkValid = expiresAt <= 0 || got.ServerTime <= 0 ? DateTime.MinValue
                                : DateTime.UtcNow.AddSeconds(expiresAt - got.ServerTime - LinkMarginSeconds);
                        }
                    }
                }
                if (outcome == null)
                {
                    PartFile f = file;
                    // Created once, on the first usable link, and kept across resumes so the hash
                    // runs on unbroken over all bytes.
                    if (f == null) f = new PartFile(partPath);
                    long landmark = f.Done;
                    bool resumeNow = resumes > 0;
                    file = f;
                    string withUrl = url;
                    // a link of unknown lifetime is used for one attempt only
                    if (linkValid == DateTime.MinValue) url = null;
                    outcome = await Task.Run(() => Fetch(withUrl, release, f, resumeNow, progress));
                    if (cancelRequested) return "cancelled";
                    // News is any response that advanced the file, even one that then broke.
                    if (file.Done > landmark) { resumeIndex = 0; secondLinks = 0; }
                    if (outcome == LinkExpired) url = null;
                }
                if (outcome == null)
                {
                    file.Dispose(); file = null;
                    // The part is disposed first because it is held without sharing. Only a file
                    // whose size and SHA-256 Fetch confirmed is ever renamed to the target.
                    File.Move(partPath, target);
                    progress("download", 1.0, totalMb + " из " + totalMb + " МБ");
                    return null;
                }
                if (outcome == LinkExpired)
                {
                    // One expired link is tolerated. A second one with no bytes gained in between
                    // ends the download.
                    if (++secondLinks > 1) return "Ссылка на загрузку устарела или не подошла. Попробуй ещё раз.";
                    progress("download", file == null ? 0.0 : (double)file.Done / release.InstallerSize, "Ссылка устарела, прошу новую…");
                    continue;
                }
                // Anything else from Fetch is already a message for the user.
                if (outcome != Broken) return outcome;   // a real error (size/checksum/disk)
                long have = file == null ? 0 : file.Done;
                // resumeIndex reaching 6 means six breaks in a row without any progress.
                if (resumeIndex >= ResumeDelaysMs.Length || resumes >= MaxResumes)
                    return "Загрузка оборвалась (" + Mb(have) + " из " + totalMb + " МБ). Проверь интернет и попробуй ещё раз.";
                int waitMs = ResumeDelaysMs[resumeIndex];
                resumeIndex++;
                resumes++;
                // A minute-long blank wait for a two-second network blip is not a quiet retry, it is a
                // hang — count it down in place instead.
                double waitFraction = (double)have / release.InstallerSize;
                // InstallerSize is positive here, as checked in Install.
                int lastShown = -1;
                for (int left = waitMs; left > 0; left -= 250)
                {
                    if (cancelRequested) return "cancelled";
                    // Rounds up: 4750 ms left shows 5 s. The message changes only when the second
                    // changes, about once per four 250 ms slices.
                    int secsLeft = (left + 999) / 1000;
                    if (secsLeft != lastShown)
                    {
                        lastShown = secsLeft;
                        progress("download", waitFraction, "Связь прервалась. Продолжу через " + secsLeft + " с…");
                    }
                    await Task.Delay(Math.Min(250, left));
                }
                if (cancelRequested) return "cancelled";
                progress("download", waitFraction, "Продолжаю с " + Mb(have) + " МБ…");
            }
        }
        catch (IOException e) { return "Не удалось сохранить установщик: " + e.Message; }
        catch (UnauthorizedAccessException) { return "Нет доступа к папке загрузок лаунчера."; }
        finally { if (file != null) file.Dispose(); }
    }

    private string Fetch(string url, ReleaseInfo release, PartFile file, bool resuming, Action<string,double,string> progress)
    {
        bool isQa = qaProfileRoot != null;
        long expected = release.InstallerSize;
        string totalMb = Mb(expected);
        // Checked again for every redirect hop below.
        if (!HttpApi.DownloadUrlAllowed(url, isQa)) return "Сервер выдал ссылку на загрузку, которой лаунчер не доверяет. Установка отменена.";
        Uri baseUri = new Uri(url);
        if (!isQa) LauncherApi.UseModernTls();

        HttpWebResponse response = null;
        try
        {
            int status;
            int redirects = 0;
            while (true)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // Redirects are followed by hand so each hop passes the same-host and
                // allowed-address checks.
                request.AllowAutoRedirect = false;
                if (isQa) request.Proxy = null;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "PELTAVAN-Launcher/" + LauncherApi.Version;
                // Asks for bytes=Done- so the response continues exactly at the end of the part
                // file.
                if (file.Done > 0) request.AddRange(file.Done);
                // Published so Cancel can abort this request from another thread.
                currentRequest = request;
                if (cancelRequested) return "cancelled";
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e)
                {
                    if (cancelRequested) return "cancelled";
                    // HTTP error statuses arrive as a WebException carrying the response and are
                    // handled by status below.
                    response = e.Response as HttpWebResponse;
                    if (response == null)
                    {
                        // Without a response, a failure after any received bytes becomes a
                        // retryable break, while a first attempt reports to the user.
                        if (resuming || file.Done > 0) return Broken;
                        return e.Status == WebExceptionStatus.Timeout
                            ? "Сервер загрузки не ответил. Попробуй ещё раз чуть позже."
                            : "Нет связи с сервером загрузки. Проверь интернет и попробуй ещё раз.";
                    }
                }
                status = (int)response.StatusCode;
                if (status >= 300 && status < 400)
                {
                    // At most three redirects, only on the same host and only to allowed addresses.
                    string location = response.Headers["Location"];
                    response.Close(); response = null;
                    Uri target;
                    // Location is resolved against the current URL, so relative redirects work.
                    // The host check compares with the original link, not the previous hop.
                    if (redirects >= 3 || string.IsNullOrEmpty(location) || !Uri.TryCreate(new Uri(url), location, out target) ||
                        !SameHost(baseUri, target) || !HttpApi.DownloadUrlAllowed(target.AbsoluteUri, isQa))
                        return "Сервер загрузки отправил на другой адрес. Установка отменена.";
                    url = target.AbsoluteUri;
                    redirects++;
                    continue;
                }
                if (status == 403) return LinkExpired; // the presigned download link lapsed mid-transfer
                // A 206 is accepted only when a range was actually requested.
                if ((status == 206 && file.Done > 0) || status == 200) break;
                return "Сервер загрузки ответил ошибкой (код " + status + "). Попробуй позже.";
            }
            // The attempt may be answered from scratch: 200 instead of the asked-for range means the
            // server ignored Range, 206 with an unexpected range means nothing can be trusted.
            if (status == 206)
            {
                // Example: Done = 1000 and expected = 5000 require exactly "bytes 1000-4999/5000".
                string cr = response.Headers["Content-Range"] ?? "";
                string exact = "bytes " + file.Done.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "-" + (expected - 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    expected.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!string.Equals(cr.Trim(), exact, StringComparison.OrdinalIgnoreCase))
                    return "Установщик не совпал с выпуском (размер). Установка отменена.";
            }
            else if (file.Done > 0)
            {
                // The whole file again: start the bytes and the hash over instead of appending twice.
                file.Restart();
                progress("download", 0, "Сервер начал загрузку заново…");
            }
            // Skipped when the length is unknown (-1). After Restart, Done is 0, so the body must
            // be the whole installer.
            if (response.ContentLength >= 0 && response.ContentLength != expected - file.Done)
                return "Установщик не совпал с выпуском (размер). Установка отменена.";

            long reported = file.Done;
            // About one update per percent, never more often than every 256 KiB. A 700 MiB
            // installer reports roughly every 7 MiB.
            long step = Math.Max(256 * 1024, expected / 100);
            using (Stream source = response.GetResponseStream())
            {
                byte[] buffer = new byte[65536];
                int read;
                while (true)
                {
                    // Read failures become -1 and count as a break, unless every byte is already
                    // in.
                    try { read = source.Read(buffer, 0, buffer.Length); }
                    catch (IOException) { read = -1; }
                    catch (WebException) { read = -1; }
                    if (cancelRequested) return "cancelled";
                    if (read < 0)
                    {
                        if (file.Done == expected) break; // exactly the announced length — done
                        return Broken;
                    }
                    if (read == 0) break;
                    // Checked before writing, so an overlong stream never reaches the part file or
                    // the hash.
                    if (file.Done + read > expected)
                        return "Установщик не совпал с выпуском (размер). Установка отменена.";
                    file.Stream.Write(buffer, 0, read);
                    file.Hash.TransformBlock(buffer, 0, read, null, 0);
                    file.Done += read;
                    if (file.Done - reported >= step)
                    {
                        // The 100% update is left to Download, after the rename.
                        if (file.Done < expected)
                        {
                            reported = file.Done;
                            progress("download", (double)file.Done / expected, Mb(file.Done) + " из " + totalMb + " МБ");
                        }
                    }
                }
            }
            if (cancelRequested) return "cancelled";
            if (file.Done < expected) return Broken; // the stream ended before the whole file arrived
            file.Stream.Flush();
            file.Hash.TransformFinalBlock(new byte[0], 0, 0);
            string got = DeviceCode.Hex(file.Hash.Hash);
            // Exact string comparison: the manifest hash must be in the same letter case as
            // DeviceCode.Hex produces.
            if (got != release.InstallerSha256) return "Установщик не совпал с выпуском (контрольная сумма). Установка отменена.";
            return null;
        }
        catch (WebException) { return cancelRequested ? "cancelled" : Broken; }
        finally { currentRequest = null; if (response != null) response.Close(); }
    }

    /// <summary>
    /// Downloads, verifies and runs the installer. Calls back with ("download"|"verify"|"launch"|"waiting"|"checking",
    /// fraction 0..1, message) while running and ("done"|"cancelled"|"error", fraction, message) at the end.
    /// </summary>
    internal async Task<string> Install(ReleaseInfo release, bool manifestTrusted, Action<string,double,string> progress, Func<string, ApiResult> link)
    {
        if (busy) { progress("error", 0, "Установка уже идёт."); return "error"; }
        busy = true; cancelRequested = false;
        string downloaded = null;
        try
        {
            // PluginSha256 is required for the post-install check, and 64 characters is the hex
            // length of a SHA-256.
            if (release == null || release.PluginSha256 == null || release.InstallerSha256.Length != 64 || release.InstallerSize <= 0)
                return Error(progress, "Эту версию лаунчер не может проверить после установки.");
            if (!manifestTrusted) return Error(progress, "Список версий не подписан. Установка отменена.");

            // A given InstallerPath skips the download. downloaded stays null, so that file is not
            // deleted afterwards.
            var installer = release.InstallerPath;
            if (installer == null)
            {
                if (release.InstallerFile == null || link == null || DownloadDirectory == null)
                    return Error(progress, "Загрузка с сервера пока не подключена.");
                downloaded = Path.Combine(DownloadDirectory, release.InstallerFile);
                string downloadOutcome = await Download(release, link, downloaded, progress);
                if (downloadOutcome == "cancelled")
                {
                    progress("cancelled", 0, "Загрузка остановлена. Плагин не изменился.");
                    return "cancelled";
                }
                if (downloadOutcome != null) return Error(progress, downloadOutcome);
                installer = downloaded;
            }
            if (!Path.IsPathRooted(installer) || !installer.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return Error(progress, "Неверный путь к установщику.");
            // A profile run only ever launches an installer from inside its own profile folder.
            if (qaProfileRoot != null && !Within(qaProfileRoot, installer))
                return Error(progress, "В проверочном запуске установщик берётся только из папки профиля.");

            // 1. Verify the installer the user is about to run.
            progress("verify", 0, "Проверяю установщик…");
            // The size is compared first because it is cheap. The hash follows only for a file of
            // the right length.
            FileInfo fi = new FileInfo(installer);
            if (!fi.Exists) return Error(progress, "Файл установщика не найден.");
            if (fi.Length != release.InstallerSize)
                return Error(progress, "Установщик не совпал с выпуском (размер). Установка отменена.");
            string installerSha = await Task.Run(delegate { return HashFile(installer,
                delegate (double p) { progress("verify", p * 0.9, "Проверяю установщик…"); }); });
            if (installerSha != release.InstallerSha256)
                return Error(progress, "Установщик не совпал с выпуском (контрольная сумма). Установка отменена.");

            // 2. Let the installer check its own payload before it is run for real.
            int proven = await Task.Run(delegate {
                // Exit code 0 passes. After 180 s the probe is killed and reported as -1.
                ProcessStartInfo probeStart = new ProcessStartInfo(installer, "--verify-payload");
                probeStart.UseShellExecute = false;
                probeStart.CreateNoWindow = true;
                probeStart.WorkingDirectory = Path.GetDirectoryName(installer);
                using (Process probe = Process.Start(probeStart))
                {
                    if (!probe.WaitForExit(180000)) { try { probe.Kill(); } catch (Exception) { } return -1; }
                    return probe.ExitCode;
                }
            });
            if (proven != 0)
                return Error(progress, "Установщик не прошёл свою проверку (код " + proven + ").");
            progress("verify", 1, "Установщик в порядке.");
            // A forced hash of the current DLL. Matching it afterwards tells a declined install
            // from a failed one.
            string before = await Task.Run(delegate { return InstalledSha(true); });

            // 3. Run it. Interactive on purpose: it shows what it installs and asks for elevation.
            progress("launch", 0, "Открываю окно установщика…");
            string image = Path.GetFileNameWithoutExtension(installer);
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(installer);
                start.UseShellExecute = true;
                start.WorkingDirectory = Path.GetDirectoryName(installer);
                // Set before starting, so InstallerRunning and InstalledSha see the install at
                // once.
                runningImage = image;
                // The handle is released immediately. Completion is tracked by image name from
                // here on.
                using (Process.Start(start)) { }
            }
            catch (Win32Exception e)
            {
                runningImage = null;
                return Error(progress, "Не удалось открыть установщик: " + e.Message);
            }
            progress("waiting", 0, "Заверши установку в окне установщика.");

            // 4. Wait for it to finish, without a deadline: the user decides when they are done.
            //    Only an image missing three checks in a row ends the wait, so a second copy that came
            //    up while the first was starting keeps it going instead of ending it early.
            int missed = 0;
            // Three misses 500 ms apart means about 1.5 s with no process of that name.
            while (missed < 3)
            {
                if (cancelRequested)
                {
                    progress("cancelled", 0,
                        "Ожидание снято. Окно установщика не трогаю: когда закончишь, открой «Плагины» снова.");
                    return "cancelled";
                }
                await Task.Delay(500);
                Process[] found = Process.GetProcessesByName(image);
                foreach (Process process in found) process.Dispose();
                missed = found.Length == 0 ? missed + 1 : 0;
            }
            runningImage = null;

            // 5. Confirm what is actually installed now.
            progress("checking", 0, "Проверяю результат…");
            string after = await Task.Run(delegate { return InstalledSha(true); });
            if (after == release.PluginSha256)
            {
                progress("done", 1, "Готово: установлена версия " + release.Version + ".");
                return "done";
            }
            // An unchanged hash means nothing was installed, which is reported as cancelled rather
            // than as an error.
            if (after == before)
            {
                progress("cancelled", 0, "Установка не выполнена: плагин не изменился.");
                return "cancelled";
            }
            return Error(progress, after == null
                ? "После установки плагин не найден."
                : "Установленный плагин не совпал с версией " + release.Version + ".");
        }
        catch (Exception e) { return Error(progress, "Ошибка установки: " + e.Message); }
        finally {
            // Runs on every outcome. A locked installer is retried in the background.
            if (downloaded != null) DeleteDownload(downloaded);
            busy = false;
            // Reset so a Cancel aimed at this install cannot affect the next one.
            cancelRequested = false;
        }
    }

    private static string Error(Action<string,double,string> progress, string message)
    {
        progress("error", 0, message);
        return "error";
    }
}
