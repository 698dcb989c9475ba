/*
 * Runs the built launcher as a separate process through Launcher.Run with window-less switches and
 * checks exit codes, JSON printed to standard output and files left in the profile. With
 * --profile, the scheduled task is written as refresh-task.xml inside the profile and reported as
 * qa-written or qa-removed rather than registered. The last test drops --profile and puts a
 * schtasks stub first on PATH, so that registration and removal go through that stub, one of them
 * behind a script that floods stderr.
 */
using System.Collections.Generic;
using System.IO;

// Jobs 1-3: the window-less commands, run as the Task Scheduler and the uninstaller run them.
public class CommandTests
{
    [Fact]
    public void RefreshLicenseBindsRefreshesAndRecordsTheClockNotice()
    {
        string profile = Launcher.Temp();
        var session = new MockSessionStore(Path.Combine(profile, "Launcher"));
        // A saved session valid for an hour gives the refresh an account to work with.
        session.Session = "demo.session"; session.Email = "qa@example.com"; session.ExpiresAt = LauncherApi.Now() + 3600;
        session.Save();

        // The clock-ahead scenario with --qa-bind: the trace shows the binding wrote nothing
        // (write=none) in this run.
        var run = Launcher.Run("--refresh-license", "--profile", profile, "--mock", "clock-ahead", "--qa-bind");

        Assert.Equal(0, run.Code);
        string trace = File.ReadAllText(Path.Combine(profile, "refresh-trace.log"));
        Assert.Contains("qa-bind ok write=none", trace);
        Assert.Contains("refresh status=ok", trace);
        var state = Js.Serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(profile, "Launcher", "refresh-state.json")));
        Assert.Equal("ok", state["last_status"]);
        // The recorded skew is above a day (86400 seconds), and a clock notice is appended to
        // notices.ndjson.
        Assert.True(Js.Long(state, "last_skew") > 86400);
        Assert.Contains("\"kind\":\"clock\"", File.ReadAllText(Path.Combine(profile, "notices.ndjson")));
    }

    [Fact]
    public void RefreshLicenseWithoutABoundComputerDoesNothing()
    {
        string profile = Launcher.Temp();
        Assert.Equal(0, Launcher.Run("--refresh-license", "--profile", profile, "--mock", "demo").Code);
        // With no bound computer the command still exits 0 but writes no refresh state.
        Assert.False(File.Exists(Path.Combine(profile, "Launcher", "refresh-state.json")));
        // Without --profile the same command exits 2.
        Assert.Equal(2, Launcher.Run("--refresh-license", "--mock", "demo").Code);
    }

    [Fact]
    public void RefreshTaskOnWritesTheTaskAndOffRemovesIt()
    {
        string profile = Launcher.Temp();
        var on = Launcher.Run("--refresh-task", "on", "--profile", profile);
        Assert.Equal(0, on.Code);
        Assert.Contains("\"ensure\":\"qa-written\"", on.Out);
        Assert.Contains("--refresh-license", File.ReadAllText(Path.Combine(profile, "refresh-task.xml")));

        var off = Launcher.Run("--refresh-task", "off", "--profile", profile);
        Assert.Contains("\"enabled\":false", off.Out);
        Assert.Contains("\"ensure\":\"qa-removed\"", off.Out);
        Assert.False(File.Exists(Path.Combine(profile, "refresh-task.xml")));
        // Without --profile, turning the task on also exits 2.
        Assert.Equal(2, Launcher.Run("--refresh-task", "on").Code);
    }

    [Fact]
    public void UnregisterRemovesTheTaskAndReportsJson()
    {
        string profile = Launcher.Temp();
        Launcher.Run("--refresh-task", "on", "--profile", profile);
        var run = Launcher.Run("--unregister", "--profile", profile);
        Assert.Equal(0, run.Code);
        // The registry step is skipped in this run, so only the task is reported, as qa-removed.
        Assert.Equal("{\"task\":\"qa-removed\",\"registry\":\"skipped: no registry in this launch\"}", run.Lines[0]);
        Assert.False(File.Exists(Path.Combine(profile, "refresh-task.xml")));
        // A second unregister finds no task and answers absent instead of failing.
        Assert.Contains("\"task\":\"absent\"", Launcher.Run("--unregister", "--profile", profile).Out);
    }

    [Fact]
    public void OutsideQaTheWindowRegistersTheTaskAndUnregisterRemovesIt()
    {
        string home = Launcher.Temp();
        // HOME and XDG_DATA_HOME point into a temporary folder and the schtasks stub comes first
        // on PATH; the task file is expected under data/schtasks.
        var env = new Dictionary<string, string> { { "HOME", home }, { "XDG_DATA_HOME", Path.Combine(home, "data") },
            { "PATH", Path.Combine(Launcher.Stubs, "schtasks") + ":" + System.Environment.GetEnvironmentVariable("PATH") } };
        string task = Path.Combine(home, "data", "schtasks", RefreshTask.Name + ".xml");
        using (var w = new Launcher.Window(env))
        {
            w.Next("window-state");
            // Opening the window registers the task without the test asking; wait up to 10 seconds
            // (100 × 100 ms) for the file to appear.
            for (int i = 0; i < 100 && !File.Exists(task); i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(0, w.Close());
        }
        // The task file is read as UTF-16 (Encoding.Unicode).
        Assert.Contains("<Arguments>--refresh-license</Arguments>", File.ReadAllText(task, System.Text.Encoding.Unicode));
        // A schtasks that fills its error stream before it answers.
        string noisy = Path.Combine(Launcher.Temp(), "schtasks.exe");
        // Writes 100000 bytes to stderr before handing over to the real stub, so unregister passes
        // only if the launcher keeps reading stderr while it waits for schtasks.
        File.WriteAllText(noisy, "#!/bin/sh\nhead -c 100000 /dev/zero >&2\nexec \"" + Path.Combine(Launcher.Stubs, "schtasks", "schtasks.exe") + "\" \"$@\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + noisy + "\"").WaitForExit();
        env["PATH"] = Path.GetDirectoryName(noisy) + ":" + env["PATH"];
        var run = Launcher.Run(env, "--unregister");
        Assert.Equal(0, run.Code);
        // Outside QA both the task and the registry entry are reported removed.
        Assert.Equal("{\"task\":\"removed\",\"registry\":\"removed\"}", run.Lines[0]);
        Assert.False(File.Exists(task));
    }
}
