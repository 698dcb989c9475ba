/*
 * Runs one windowless license refresh and manages the Windows scheduled task that launches it.
 * RefreshJob.Run takes a per-data-folder mutex, then RunLocked asks the server for a refresh,
 * hands the answer to LicenseKeeper to write or delete the license file, and records the outcome
 * in RefreshState, which also limits how often notices are shown. RefreshTask reads the on/off
 * setting and creates, keeps or deletes the scheduled task through schtasks.exe, or only writes an
 * XML file under qa. LicenseKeeper keeps a list of the file hashes it wrote itself, so any other
 * license file is copied to backup before it is replaced or deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// PELTAVAN License Refresh — фоновый запуск лаунчера без окна.
// Делает одно: раз в сутки или при входе в Windows ходит на сервер, обновляет
// файл лицензии плагина (combine.uvlicense) и показывает уведомление, только если
// пора. Ничего не открывает: ни окно лаунчера, ни страницу в браузере.
internal static class RefreshJob {
    /// <summary>
    /// Seconds in one day; used both as a notice window for RefreshState.MayNotify and as the
    /// clock-skew threshold.
    /// </summary>
    const long Day = 86400;

    /// <summary>
    /// Returns the option value when the key is present, otherwise the fallback, so a missing key
    /// and an explicit value stay distinct.
    /// </summary>
    static string Option(Dictionary<string, string> options, string key, string fallback) {
        string v;
        return options.TryGetValue(key, out v) ? v : fallback;
    }

    // Дата без года для текущего года и с годом для прошлых — так человек сразу видит давность.
    internal static string DateText(ulong unix) {
        // Zero means no date, so the caller's text gets an empty string instead of 1 January 1970.
        if (unix == 0) {
            return "";
        }
        // Converts Unix seconds to local time before formatting, so the year check below uses the
        // user's year.
        DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unix).ToLocalTime();
        return d.ToString(d.Year == DateTime.Now.Year ? "d MMMM" : "d MMMM yyyy", Ru);
    }

    static readonly CultureInfo Ru = new CultureInfo("ru-RU");

    /// <summary>
    /// Splits the absolute skew into whole hours. Example: skew 90000 gives 90000 / 86400 = 1 day =
    /// 24 h, plus 90000 % 86400 = 3600 s = 1 h, so 25 h, and a positive value (local clock ahead of
    /// the server) picks the "ahead" wording.
    /// </summary>
    internal static string ClockText(long skew) {
        long h = Math.Abs(skew) / Day * 24 + Math.Abs(skew) % Day / 3600;
        return "Часы компьютера " + (skew > 0 ? "спешат" : "отстают") + " на " + h +
            " ч. Поправь дату и время в настройках Windows, иначе лицензия может не работать.";
    }

    // Имя зависит от папки данных: боевой запуск и qa-копия не мешают друг другу.
    static string MutexName(LauncherEnvironment env) {
        using (SHA256 sha = SHA256.Create()) {
            // The full path is lowercased, so two spellings of the same folder that differ only in
            // case map to the same mutex.
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(env.DataDirectory).ToLowerInvariant()));
            // The Local\ prefix scopes the mutex to the current Windows session; only the first 16
            // characters of the hash string go into the name.
            return "Local\\PELTAVAN-Refresh-" + DeviceCode.Hex(h).Substring(0, 16);
        }
    }

    // Одновременно работает только один фоновый запуск: второй сразу выходит.
    internal static int Run(Dictionary<string, string> options, string profileRoot, string logRoot) {
        // Log writer that swallows every error, so a locked or missing log folder can never fail
        // the refresh itself; each line starts with a UTC ISO 8601 timestamp.
        Action<string> trace = delegate(string message) {
            try {
                Directory.CreateDirectory(logRoot);
                File.AppendAllText(Path.Combine(logRoot, "refresh-trace.log"),
                    DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            } catch (Exception) {
            }
        };
        LauncherEnvironment env = new LauncherEnvironment(options, profileRoot);
        // Exit code 2: the environment refused to start, and nothing is locked or contacted.
        if (env.RefusedReason != null) {
            trace("refresh refused: " + env.RefusedReason);
            return 2;
        }
        bool created;
        // Asks for initial ownership; created is true only when this process made the mutex and
        // therefore owns it.
        Mutex once = new Mutex(true, MutexName(env), out created);
        try {
            // Another process holds the mutex; this one never owned it, so it returns 0 without
            // calling ReleaseMutex.
            if (!created) {
                trace("refresh skipped: another refresh runs");
                return 0;
            }
            try {
                // Any exception from the refresh becomes exit code 1 and is logged, and the mutex
                // is still released in finally.
                return RunLocked(options, env, trace);
            } catch (Exception e) {
                trace("refresh failed " + e);
                return 1;
            } finally {
                once.ReleaseMutex();
            }
        } finally {
            if (once != null) {
                once.Dispose();
            }
        }
    }

    /// <summary>
    /// Exit codes: 0 when the refresh succeeded or there was nothing to do, 3 when this PC has no
    /// code, 1 when the server call failed.
    /// </summary>
    static int RunLocked(Dictionary<string, string> options, LauncherEnvironment env, Action<string> trace) {
        string m, b;
        byte[] x;
        SoundKey.ThisDevice(out m, out b, out x);

        // qa: лицензию для mock можно подложить из файла.
        string mockLicense = null;
        // The mock license is read only under qa, only from a path other than the bare value
        // "true", only if the file exists and is at most 16384 bytes; otherwise it stays null.
        if (env.Qa) {
            string lic = Option(options, "mock-license", null);
            if (lic != null && lic != "true") {
                FileInfo f = new FileInfo(lic);
                if (f.Exists && f.Length <= 16384) {
                    mockLicense = File.ReadAllText(f.FullName, Encoding.ASCII);
                }
            }
        }
        // Outside qa the API kind is always LauncherApi.NormalKind; under qa the "api" option
        // picks it, defaulting to "mock".
        ILauncherApi api = LauncherApi.Create(env.Qa ? Option(options, "api", "mock") : LauncherApi.NormalKind,
            env, null, mockLicense, m, delegate() { return null; });
        trace("refresh start api=" + api.Name + " qa=" + env.Qa);

        // Outside qa, a run without the real server stops here with 0, before any device or
        // license work.
        if (!env.Qa && !api.IsRealServer) {
            // Без настоящего сервера фоновому запуску нечего делать.
            trace("refresh skipped: the real server is not connected yet");
            return 0;
        }
        // m must be exactly 64 characters; anything else ends the run with code 3 before the
        // server is asked.
        if (m.Length != 64) {
            trace("refresh skipped: this PC has no code");
            return 3;
        }

        LicenseKeeper keeper = new LicenseKeeper(env, m, b, x, trace);
        // qa: привязка компьютера без окна.
        if (env.Qa && options.ContainsKey("qa-bind") && !api.HasDeviceKey) {
            ActivateRequest request = new ActivateRequest { M = m, B = b, X = SoundKey.XField(x),
                Name = Environment.MachineName ?? "", Launcher = LauncherApi.Version };
            ApiResult bound = api.Activate(request);
            trace("qa-bind " + (bound.Ok ? "ok write=" + keeper.Apply(Js.Str(bound.Data, "license"), api.IsRealServer) : "error=" + bound.Error));
        }
        // An unbound PC is not an error: the run ends with 0 and no state is written.
        if (!api.HasDeviceKey) {
            trace("refresh skipped: this PC is not bound in this launcher");
            return 0;
        }

        ApiResult result = api.Refresh(m, b, SoundKey.XField(x));
        long now = LauncherApi.Now();
        RefreshState state = RefreshState.Load(env);
        string status = null;
        string write = "none";
        string remove = "none";
        // State is loaded only after the server call; the license file is touched only when the
        // server answered, so a network failure never writes or deletes anything.
        if (result.Ok) {
            RefreshResponse r = RefreshResponse.From(result);
            status = r.Status;
            if (r.Status == "ok") {
                write = keeper.Apply(r.License, api.IsRealServer);
            } else if (r.Status == "revoked" || r.Status == "device_removed") {
                remove = keeper.DeleteIfSame(r.Lic, api.IsRealServer);
            }
            // The revoked notice is shown only when the file was actually deleted; its key
            // includes the lic, so each revoked license gets its own notice, passed a window of 0
            // seconds.
            if (r.Status == "revoked" && remove == "deleted") {
                if (state.MayNotify("revoked:" + r.Lic, now, 0)) {
                    LauncherNotice.Show(env, "revoked", "Лицензия отозвана",
                        "Подписка на COMBINE больше не действует. Если это ошибка, напиши в поддержку: support@example.com.", trace);
                    state.Notify("revoked:" + r.Lic, now);
                }
            }
            // The device_removed notice does not depend on the delete result and is passed a
            // window of one day.
            if (r.Status == "device_removed" && state.MayNotify("device_removed", now, Day)) {
                LauncherNotice.Show(env, "device_removed", "Компьютер отвязан",
                    "Этот компьютер отвязали от аккаунта. Открой лаунчер, чтобы привязать его снова.", trace);
                state.Notify("device_removed", now);
            }
        }
        // The attempt is recorded before the trace line, which then reads Failures and LastSkew
        // from the updated state.
        state.Note(result, status, "task", now);
        trace("refresh " + (result.Ok ? "status=" + status : "error=" + result.Error) +
            " write=" + write + " delete=" + remove + " failures=" + state.Failures + " skew=" + state.LastSkew);

        // A skew notice needs a server time and more than one day of difference in either
        // direction. Example: local clock 30 hours ahead gives now - ServerTime = 108000 > 86400,
        // and ClockText reports 30 h ahead.
        if (result.ServerTime > 0 && Math.Abs(now - result.ServerTime) > Day && state.MayNotify("clock", now, Day)) {
            LauncherNotice.Show(env, "clock", "Проверь дату и время", ClockText(now - result.ServerTime), trace);
            state.Notify("clock", now);
        }
        // The offline notice needs a failed call, two days without the server according to
        // RefreshState, and the one-day window to allow it.
        if (!result.Ok && state.TwoDaysWithoutServer(now) && state.MayNotify("offline", now, Day)) {
            // These two error codes mean the server no longer knows the device, so the text asks
            // to bind again instead of checking the network.
            bool deviceGone = result.Error == "device_unknown" || result.Error == "device_mismatch";
            LicenseInfo info = keeper.Read();
            // The expiry date is added only while the local license is still active or expiring.
            bool stillValid = info.State == LicenseState.Active || info.State == LicenseState.Expiring;
            string text = deviceGone
                ? "Сервер не узнаёт этот компьютер. Открой лаунчер и привяжи компьютер снова."
                : "Двое суток нет связи с сервером PELTAVAN. Проверь интернет." +
                    (stillValid ? " Плагин работает до " + DateText(info.Exp) + "." : "");
            LauncherNotice.Show(env, "offline", "Лицензия не продлевается", text, trace);
            state.Notify("offline", now);
        }
        // State is saved once at the end, after every Notify call, so notice times and the attempt
        // are stored together.
        state.Save(env);
        return result.Ok ? 0 : 1;
    }
}

// Запланированное задание лаунчера: раз в сутки в случайное время и при входе
// в Windows. Обычный пользователь, штатный schtasks.exe, никаких прав и служб.
// Выкл./Вкл. меняют только задание и свою настройку, файл лицензии не трогают.
internal static class RefreshTask {
    internal const string Name = "PELTAVAN License Refresh";
    internal const string SettingFile = "refresh-task.txt";
    internal const string QaXmlFile = "refresh-task.xml";
    internal const string RegisteredFile = "refresh-task.registered";
    const string Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// The task is wanted unless the setting file holds exactly "off" after trimming; a missing or
    /// unreadable file counts as on.
    /// </summary>
    internal static bool WantedOn(LauncherEnvironment env) {
        try {
            string file = Path.Combine(env.DataDirectory, SettingFile);
            return !File.Exists(file) || File.ReadAllText(file).Trim() != "off";
        } catch (Exception) {
            return true;
        }
    }

    /// <summary>
    /// Writes "on" or "off" with a newline as UTF-8 without a byte-order mark.
    /// </summary>
    static void SaveWanted(LauncherEnvironment env, bool on) {
        Directory.CreateDirectory(env.DataDirectory);
        File.WriteAllText(Path.Combine(env.DataDirectory, SettingFile), (on ? "on" : "off") + "\n",
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Escapes XML special characters for text placed in the task XML; null becomes an empty
    /// string.
    /// </summary>
    static string X(string s) {
        return System.Security.SecurityElement.Escape(s ?? "");
    }

    internal static string CurrentUser() {
        string d = Environment.UserDomainName;
        string u = Environment.UserName;
        return string.IsNullOrEmpty(d) ? u : d + "\\" + u;
    }

    // Обычные права, без «От имени администратора».
    internal static string Xml(string exePath, string user, DateTime localStart, bool withLogon) {
        // Builds Task Scheduler XML by hand; the declared UTF-16 encoding matches the
        // Encoding.Unicode used when the file is written.
        StringBuilder b = new StringBuilder();
        b.Append("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n");
        b.Append("<Task version=\"1.2\" xmlns=\"" + Ns + "\">\r\n");
        b.Append("  <RegistrationInfo>\r\n    <Author>PELTAVAN</Author>\r\n");
        b.Append("    <Description>Раз в сутки и при входе в Windows лаунчер PELTAVAN без окна продлевает лицензию плагина. Выключается в лаунчере: Настройки → Продление лицензии.</Description>\r\n");
        b.Append("    <URI>\\" + X(Name) + "</URI>\r\n  </RegistrationInfo>\r\n");
        b.Append("  <Triggers>\r\n");
        // StartBoundary has no time-zone offset, so the daily trigger fires at this local time,
        // plus the random delay of up to one hour.
        b.Append("    <CalendarTrigger>\r\n      <StartBoundary>" + localStart.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "</StartBoundary>\r\n");
        b.Append("      <Enabled>true</Enabled>\r\n      <RandomDelay>PT1H</RandomDelay>\r\n      <ScheduleByDay>\r\n        <DaysInterval>1</DaysInterval>\r\n      </ScheduleByDay>\r\n    </CalendarTrigger>\r\n");
        if (withLogon) {
            // The logon trigger is tied to this user and waits five minutes after logon.
            b.Append("    <LogonTrigger>\r\n      <Enabled>true</Enabled>\r\n      <UserId>" + X(user) + "</UserId>\r\n      <Delay>PT5M</Delay>\r\n    </LogonTrigger>\r\n");
        }
        b.Append("  </Triggers>\r\n");
        // InteractiveToken with LeastPrivilege runs the task only as the signed-in user with
        // ordinary rights.
        b.Append("  <Principals>\r\n    <Principal id=\"Author\">\r\n      <UserId>" + X(user) + "</UserId>\r\n      <LogonType>InteractiveToken</LogonType>\r\n      <RunLevel>LeastPrivilege</RunLevel>\r\n    </Principal>\r\n  </Principals>\r\n");
        // IgnoreNew skips a trigger while a previous run is still going, and the battery settings
        // let it run on a laptop without a charger.
        b.Append("  <Settings>\r\n    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n");
        b.Append("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n    <AllowHardTerminate>true</AllowHardTerminate>\r\n    <StartWhenAvailable>true</StartWhenAvailable>\r\n");
        b.Append("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n    <IdleSettings>\r\n      <StopOnIdleEnd>false</StopOnIdleEnd>\r\n      <RestartOnIdle>false</RestartOnIdle>\r\n    </IdleSettings>\r\n");
        b.Append("    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n    <Enabled>true</Enabled>\r\n    <Hidden>false</Hidden>\r\n    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n");
        // The run is limited to ten minutes; the action starts the launcher with --refresh-license
        // in the launcher's own folder.
        b.Append("    <WakeToRun>false</WakeToRun>\r\n    <ExecutionTimeLimit>PT10M</ExecutionTimeLimit>\r\n    <Priority>7</Priority>\r\n  </Settings>\r\n");
        b.Append("  <Actions Context=\"Author\">\r\n    <Exec>\r\n      <Command>\"" + X(exePath) + "\"</Command>\r\n      <Arguments>--refresh-license</Arguments>\r\n");
        b.Append("      <WorkingDirectory>" + X(Path.GetDirectoryName(exePath)) + "</WorkingDirectory>\r\n    </Exec>\r\n  </Actions>\r\n</Task>\r\n");
        return b.ToString();
    }

    // Время старта между 12:00 и 18:00, своё для каждого пользователя и компьютера.
    internal static DateTime StartTime() {
        int offset;
        using (SHA256 sha = SHA256.Create()) {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(CurrentUser().ToLowerInvariant() + "|" + Environment.MachineName));
            // Shift binds tighter than |, so the first two hash bytes form a number from 0 to
            // 65535, and % 360 gives 0 to 359 minutes. Example: bytes 0x01 and 0x2C give 300, so
            // the start is 17:00; the latest possible start is 17:59.
            offset = ((h[0] << 8 | h[1]) % (24 * 15));
        }
        return DateTime.Today.AddHours(12).AddMinutes(offset);
    }

    // Код выхода schtasks.exe; -1 при сбое запуска или по таймауту.
    static int Schtasks(string arguments, out string output) {
        output = "";
        try {
            // Uses the full path in the Windows system folder instead of a lookup by name.
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(exe, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(info)) {
                // Both streams are read asynchronously before waiting, so a full output pipe
                // cannot block schtasks while this process waits for it to exit.
                Task<string> o = p.StandardOutput.ReadToEndAsync();
                Task<string> e = p.StandardError.ReadToEndAsync();
                // Allows up to 30 seconds for exit and another 30 for the output; on timeout the
                // process is killed and -1 is returned.
                if (!p.WaitForExit(30000) || !Task.WaitAll(new Task[] { o, e }, 30000)) {
                    try {
                        p.Kill();
                    } catch (Exception) {
                    }
                    return -1;
                }
                // stdout and stderr are joined into one trimmed string, which callers put after
                // "failed:".
                output = (o.Result + " " + e.Result).Trim();
                return p.ExitCode;
            }
        } catch (Exception ex) {
            output = ex.Message;
            return -1;
        }
    }

    // Доводит задачу до нужного состояния. На qa ничего реального не трогает: пишет только qa-XML.
    internal static string Ensure(LauncherEnvironment env, string exePath, bool realServer) {
        // Returns a status word; callers and State only check whether it starts with "failed".
        bool want = WantedOn(env);
        // Under qa only the XML file in the profile folder is written or deleted; schtasks is
        // never run.
        if (env.Qa) {
            string xml = Path.Combine(env.ProfileRoot, QaXmlFile);
            try {
                if (!want) {
                    if (File.Exists(xml)) {
                        File.Delete(xml);
                    }
                    return "qa-removed";
                }
                Directory.CreateDirectory(env.ProfileRoot);
                File.WriteAllText(xml, Xml(exePath, CurrentUser(), StartTime(), true), Encoding.Unicode);
                return "qa-written";
            } catch (Exception e) {
                return "failed:" + e.Message;
            }
        }
        if (!realServer) {
            // Без настоящего сервера задачу не заводим и не трогаем.
            return "not-connected";
        }
        string output;
        string registered = Path.Combine(env.DataDirectory, RegisteredFile);
        // Any nonzero result counts as no task, including -1 from a timeout or a start failure.
        bool taskExists = Schtasks("/Query /TN \"" + Name + "\"", out output) == 0;
        if (!want) {
            try {
                // The owner record is removed even when the task is missing, so turning the
                // setting back on always re-creates the task.
                File.Delete(registered);
            } catch (Exception) {
            }
            if (!taskExists) {
                return "absent";
            }
            return Schtasks("/Delete /TN \"" + Name + "\" /F", out output) == 0 ? "removed" : "failed:" + output;
        }
        string owner = "";
        try {
            if (File.Exists(registered)) {
                owner = File.ReadAllText(registered, Encoding.UTF8).Trim();
            }
        } catch (Exception) {
        }
        // Задача уже есть и зарегистрирована этим же exe: переписывать незачем.
        if (taskExists && string.Equals(owner, Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase)) {
            return "present";
        }
        // Сначала с логон-триггером; если Windows его не примет — только ежедневная.
        foreach (bool withLogon in new bool[] { true, false }) {
            // Each attempt uses its own temporary file with a new GUID, deleted in finally whether
            // creation succeeded or not.
            string tmp = Path.Combine(Path.GetTempPath(), "peltavan-refresh-task-" + Guid.NewGuid().ToString("N") + ".xml");
            try {
                File.WriteAllText(tmp, Xml(exePath, CurrentUser(), StartTime(), withLogon), Encoding.Unicode);
                if (Schtasks("/Create /TN \"" + Name + "\" /XML \"" + tmp + "\" /F", out output) == 0) {
                    Directory.CreateDirectory(env.DataDirectory);
                    // The owner record is written only after schtasks reports success, so a failed
                    // create leaves no record.
                    File.WriteAllText(registered, Path.GetFullPath(exePath), new UTF8Encoding(false));
                    return withLogon ? "created" : "created-daily-only";
                }
            } catch (Exception e) {
                output = e.Message;
            } finally {
                try {
                    File.Delete(tmp);
                } catch (Exception) {
                }
            }
        }
        // Reached after both attempts failed; output holds the message from the last attempt.
        return "failed:" + output;
    }

    internal static Dictionary<string, object> State(LauncherEnvironment env, bool realServer, string ensureResult) {
        RefreshState state = RefreshState.Load(env);
        bool on = WantedOn(env);
        string task;
        string message = "";
        // Order matters: qa and the missing server take precedence over a failed ensure result.
        if (env.Qa) {
            task = on ? "qa" : "off";
        } else if (!realServer) {
            task = "not-connected";
        } else if (ensureResult != null && ensureResult.StartsWith("failed", StringComparison.Ordinal)) {
            task = "error";
            message = "Не удалось изменить задачу Windows.";
        } else {
            task = on ? "registered" : "off";
        }
        Dictionary<string, object> json = new Dictionary<string, object>();
        json["type"] = "refresh-task";
        json["enabled"] = on;
        json["task"] = task;
        json["message"] = message;
        json["last_success"] = state.LastSuccess;
        json["last_attempt"] = state.LastAttempt;
        json["last_status"] = state.LastStatus;
        json["failures"] = state.Failures;
        return json;
    }

    internal static string Set(LauncherEnvironment env, string exePath, bool realServer, bool on) {
        // The setting is saved first, because Ensure reads it back through WantedOn.
        SaveWanted(env, on);
        return Ensure(env, exePath, realServer);
    }

    // Снимает задачу и запись о пути лаунчера при удалении.
    // Задача удаляется, только если её регистрировал этот же exe или владелец неизвестен.
    internal static int Unregister(Dictionary<string, string> options, string profileRoot, string exePath) {
        LauncherEnvironment env = new LauncherEnvironment(options, profileRoot);
        if (env.RefusedReason != null) {
            return 2;
        }
        // Outside qa the registry-subkey option is refused with code 2 before anything is removed.
        if (!env.Qa && options.ContainsKey("registry-subkey")) {
            return 2;
        }
        string exe = Path.GetFullPath(exePath);
        string task;
        string registered = Path.Combine(env.DataDirectory, RegisteredFile);
        string owner = "";
        try {
            if (File.Exists(registered)) {
                owner = File.ReadAllText(registered, Encoding.UTF8).Trim();
            }
        } catch (Exception) {
        }
        // An empty or unreadable owner record counts as this exe, so the task is removed when its
        // owner cannot be determined.
        bool mine = owner.Length == 0 || string.Equals(owner, exe, StringComparison.OrdinalIgnoreCase);
        if (env.Qa) {
            string xml = Path.Combine(env.ProfileRoot, QaXmlFile);
            try {
                // Under qa only the XML file is handled; the result is "absent" when it did not
                // exist.
                task = File.Exists(xml) ? "qa-removed" : "absent";
                if (File.Exists(xml)) {
                    File.Delete(xml);
                }
            } catch (Exception e) {
                task = "failed:" + e.Message;
            }
        } else if (!mine) {
            task = "kept-other";
        } else {
            string output;
            if (Schtasks("/Query /TN \"" + Name + "\"", out output) != 0) {
                task = "absent";
            } else {
                task = Schtasks("/Delete /TN \"" + Name + "\" /F", out output) == 0 ? "removed" : "failed:" + output;
            }
        }
        // The owner record is kept when the task was left for another exe or its deletion failed,
        // so a later run can still find it.
        if (mine && !task.StartsWith("failed", StringComparison.Ordinal)) {
            try {
                File.Delete(registered);
            } catch (Exception) {
            }
        }
        // The launcher path is removed even when task removal failed; both results go into the
        // JSON printed to stdout.
        string registry = env.RemoveLauncherPath(exe);
        Dictionary<string, object> json = new Dictionary<string, object>();
        json["task"] = task;
        json["registry"] = registry;
        string body = Js.Serializer.Serialize(json);
        if (env.Qa) {
            try {
                Directory.CreateDirectory(env.ProfileRoot);
                File.WriteAllText(Path.Combine(env.ProfileRoot, "unregister.json"), body, new UTF8Encoding(false));
            } catch (Exception) {
            }
        }
        Console.WriteLine(body);
        // Exit code 1 if either the task or the registry step reports failure, otherwise 0.
        return task.StartsWith("failed", StringComparison.Ordinal) || registry.StartsWith("failed", StringComparison.Ordinal) ? 1 : 0;
    }

    internal static int RunCommand(Dictionary<string, string> options, string profileRoot, string exePath) {
        LauncherEnvironment env = new LauncherEnvironment(options, profileRoot);
        // Works only under qa; any other environment gets code 2 without any change.
        if (!env.Qa || env.RefusedReason != null) {
            return 2;
        }
        string on;
        options.TryGetValue("refresh-task", out on);
        // Only "on" or "off" changes the setting; any other value just re-applies the current one.
        // realServer is false here, but under qa Ensure returns before that flag is read.
        string result = on == "on" || on == "off" ? Set(env, exePath, false, on == "on") : Ensure(env, exePath, false);
        Dictionary<string, object> json = State(env, false, result);
        json["ensure"] = result;
        string body = Js.Serializer.Serialize(json);
        try {
            // The state file is best effort; the same JSON is still printed and the exit code
            // stays 0.
            File.WriteAllText(Path.Combine(env.ProfileRoot, "refresh-task-state.json"), body, new UTF8Encoding(false));
        } catch (Exception) {
        }
        Console.WriteLine(body);
        return 0;
    }
}

// Держит файл combine.uvlicense свежим; чужой файл перед заменой уходит в backup.
internal sealed class LicenseKeeper {
    const string WrittenRecord = "license-written.txt";

    readonly LauncherEnvironment env;
    readonly string m;
    readonly string b;
    readonly byte[] x;
    readonly Action<string> trace;

    internal LicenseKeeper(LauncherEnvironment env, string m, string b, byte[] x, Action<string> trace) {
        this.env = env;
        // Null values become empty strings and a null trace becomes a no-op, so later calls need
        // no null checks.
        this.m = m ?? "";
        this.b = b ?? "";
        this.x = x;
        this.trace = trace ?? delegate(string s) { };
    }

    internal string LicensePath() {
        return Path.Combine(env.LicenseDirectory, "combine.uvlicense");
    }

    internal LicenseInfo Read() {
        return LicenseStore.Read(LicensePath(), m, b, x, LicenseStore.NowUnix());
    }

    static string Sha(byte[] bytes) {
        using (SHA256 sha = SHA256.Create()) {
            byte[] h = sha.ComputeHash(bytes);
            return DeviceCode.Hex(h);
        }
    }

    // Список того, что записал сам лаунчер: файл вне него лежал не нами и уйдёт в backup.
    HashSet<string> Written() {
        // Collects only trimmed lines of exactly 64 characters; any read error gives an empty set,
        // so the current file then counts as foreign and is backed up.
        HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
        try {
            string file = Path.Combine(env.DataDirectory, WrittenRecord);
            if (File.Exists(file)) {
                foreach (string line in File.ReadAllLines(file)) {
                    if (line.Trim().Length == 64) {
                        set.Add(line.Trim());
                    }
                }
            }
        } catch (Exception) {
        }
        return set;
    }

    void RememberWritten(string sha) {
        // Moves the hash to the end and keeps the newest 20. Example: 20 stored plus one new hash
        // gives 21, and RemoveRange drops the oldest at index 0.
        List<string> list = new List<string>(Written());
        list.Remove(sha);
        list.Add(sha);
        if (list.Count > 20) {
            list.RemoveRange(0, list.Count - 20);
        }
        Directory.CreateDirectory(env.DataDirectory);
        File.WriteAllLines(Path.Combine(env.DataDirectory, WrittenRecord), list.ToArray());
    }

    void BackupIfForeign(string target) {
        if (!File.Exists(target)) {
            return;
        }
        // The whole file is hashed; a hash in the written list means this launcher wrote it, and
        // no copy is made.
        byte[] raw = File.ReadAllBytes(target);
        string sha = Sha(raw);
        if (Written().Contains(sha)) {
            return;
        }
        string backup = Path.Combine(env.LicenseDirectory, "backup");
        Directory.CreateDirectory(backup);
        // The backup name combines the UTC time to the second with the first 8 characters of the
        // hash; an existing file with that name is not overwritten.
        string name = "combine-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + sha.Substring(0, 8) + ".uvlicense";
        string file = Path.Combine(backup, name);
        if (!File.Exists(file)) {
            File.WriteAllBytes(file, raw);
        }
        trace("license backup " + file);
    }

    // Новый файл сперва проверяется: недействительный или с негодным sk не ложится.
    internal string Apply(string envelope, bool realServer) {
        // Checks run in this order: empty input, permission, identical text, license state, sk
        // check, sk usability, then backup and write.
        if (string.IsNullOrEmpty(envelope)) {
            return "none";
        }
        if (!env.LicenseWriteAllowed(realServer)) {
            return "not-allowed";
        }
        try {
            string target = LicensePath();
            string text = envelope.Trim();
            // Identical text after trimming returns "same" without a backup, a rewrite or a new
            // hash record.
            if (File.Exists(target) && File.ReadAllText(target, Encoding.ASCII).Trim() == text) {
                return "same";
            }
            LicenseInfo incoming = LicenseStore.Judge(text, m, b, x, LicenseStore.NowUnix());
            if (incoming.State != LicenseState.Active && incoming.State != LicenseState.Expiring) {
                return "rejected:" + LicenseInfo.Code(incoming.State);
            }
            if (SoundKey.Fails(incoming.SkCheck)) {
                trace("license refused: sk " + SoundKey.Code(incoming.SkCheck));
                return "rejected:sk-" + SoundKey.Code(incoming.SkCheck);
            }
            // A valid new file without a usable sk does not replace a current file whose sk is
            // usable.
            if (!incoming.SkUsable && Read().SkUsable) {
                trace("license kept: the new file has no usable sk (" + SoundKey.Code(incoming.SkCheck) + ")");
                return "kept:sk";
            }
            BackupIfForeign(target);
            // The result of the write is checked again, because the stored file can still be
            // refused after writing.
            LicenseInfo info = LicenseStore.WriteAtomic(env.LicenseDirectory, text, m, b, x, LicenseStore.NowUnix());
            if (info.SkRefused) {
                return "rejected:sk-" + SoundKey.Code(info.SkCheck);
            }
            if (info.State != LicenseState.Active && info.State != LicenseState.Expiring) {
                return "rejected:" + LicenseInfo.Code(info.State);
            }
            // The hash is taken from the file as it lies on disk, the same bytes BackupIfForeign
            // later hashes.
            RememberWritten(Sha(File.ReadAllBytes(target)));
            return "written";
        } catch (Exception e) {
            trace("license write failed " + e.Message);
            return "failed";
        }
    }

    // Удаляет лицензию только с тем же lic и только после backup.
    internal string DeleteIfSame(string lic, bool realServer) {
        if (!env.LicenseWriteAllowed(realServer)) {
            return "not-allowed";
        }
        string target = LicensePath();
        if (!File.Exists(target)) {
            return "absent";
        }
        LicenseInfo info = Read();
        // An empty lic or a different one never deletes anything.
        if (string.IsNullOrEmpty(lic) || info.Lic != lic) {
            return "different";
        }
        try {
            // If the backup fails, deletion is skipped and "failed" is returned, so a foreign file
            // is not lost without a copy.
            BackupIfForeign(target);
        } catch (Exception e) {
            trace("license backup failed " + e.Message);
            return "failed";
        }
        return LicenseStore.Delete(env.LicenseDirectory) ? "deleted" : "failed";
    }
}
