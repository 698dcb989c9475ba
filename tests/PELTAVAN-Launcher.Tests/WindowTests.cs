/*
 * Drives the launcher window end to end in a mock scenario. Open starts Launcher.Window with a
 * profile and a scenario, waits for the first window-state message, and hands the window to the
 * test. Tests use Send for one-way actions, Api for calls whose answer Launcher.Data and
 * Launcher.Error unpack, and Next to wait for a named message. After the window is disposed, the
 * tests read what the run left in the profile: opened URLs, clipboard text, refresh state, the ref
 * record and the shell trace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

// Jobs 4-11 and 13: the window with the WebView2 stand-in, driven by the page's messages on its standard input.
public class WindowTests
{
    /// <summary>
    /// Profile and mock come before any extra options. Waiting for window-state means callers start
    /// only after the window has reported its state.
    /// </summary>
    private static Launcher.Window Open(string profile, string scenario = "demo", params string[] more)
    {
        var args = new List<string> { "--profile", profile, "--mock", scenario };
        args.AddRange(more);
        var w = new Launcher.Window(null, args.ToArray());
        w.Next("window-state");
        return w;
    }

    /// <summary>
    /// Signs in with the code that request-code returns in the demo scenario, then checks that
    /// verify-code answers ok.
    /// </summary>
    private static void SignIn(Launcher.Window w)
    {
        var code = Js.Str(Launcher.Data(w.Api("request-code", Launcher.Args("email", "qa@example.com"))), "demo_code");
        Assert.True(Js.Bool(w.Api("verify-code", Launcher.Args("email", "qa@example.com", "code", code)), "ok"));
    }

    [Fact]
    public void WindowOpensThePageClaimsTheRefAndWatchesTheLicence()
    {
        // The registry subkey is unique for each profile and sits under the QA branch, so it
        // passes the QA check and runs do not share a key.
        string profile = Launcher.Temp(), subkey = @"Software\PELTAVAN\QA\" + Path.GetFileName(profile);
        using (var w = Open(profile, "clock-ahead", "--open", "licenses", "--ref", "nord", "--registry-subkey", subkey))
        {
            // --open licenses makes the window announce that page, and the --ref value is claimed
            // and reported back uppercased.
            Assert.Equal("licenses", Js.Str(w.Next("open"), "page"));
            Assert.Equal("NORD", Js.Str(Launcher.Data(w.Api("ref")), "code"));
            w.Api("plans");
            // With clock-ahead, a clock notice is expected after the plans call.
            Assert.Equal("clock", Js.Str(w.Next("notice"), "kind"));
            Directory.CreateDirectory(Path.Combine(profile, "License"));
            // Junk written to the licence file while the window is open produces a license message
            // with state corrupt.
            File.WriteAllText(Path.Combine(profile, "License", "combine.uvlicense"), "junk");
            Assert.Equal("corrupt", Js.Str(w.Next("license"), "state"));
            w.Send("drag");
            Assert.Equal(0, w.Close());
        }
        // After disposal, ref-seen.txt starts with NORD| and the shell trace shows the registry
        // write. A separate --unregister run with the same profile and subkey reports the key
        // removed.
        Assert.StartsWith("NORD|", File.ReadAllText(Path.Combine(profile, "Launcher", "ref-seen.txt")));
        Assert.Contains("registry written", File.ReadAllText(Path.Combine(profile, "shell-trace.log")));
        Assert.Contains("\"registry\":\"removed\"", Launcher.Run("--unregister", "--profile", profile, "--registry-subkey", subkey).Out);
    }

    [Fact]
    public void MockWithoutAProfileIsRefused()
    {
        // Without a profile the mock run is refused, so no window-state arrives and Next throws
        // TimeoutException after the 8000 passed as its last argument.
        using (var w = new Launcher.Window(null, "--mock", "demo"))
            Assert.Throws<TimeoutException>(() => w.Next("window-state", null, 8000));
    }

    [Fact]
    public void SignInWithTheDemoCode()
    {
        using (var w = Open(Launcher.Temp()))
        {
            // Verifying before any request gives code_expired, and a wrong code after a request
            // gives bad_code. The right code returns the account, which me reports until logout
            // turns it into unauthorized. An unknown call name gives invalid_request.
            Assert.Equal("code_expired", Launcher.Error(w.Api("verify-code", Launcher.Args("email", "qa@example.com", "code", "123456"))));
            var code = Js.Str(Launcher.Data(w.Api("request-code", Launcher.Args("email", "qa@example.com"))), "demo_code");
            Assert.Equal(6, code.Length);
            Assert.Equal("bad_code", Launcher.Error(w.Api("verify-code", Launcher.Args("email", "qa@example.com", "code", "x"))));
            var account = Js.Dict(Launcher.Data(w.Api("verify-code", Launcher.Args("email", "qa@example.com", "code", code))), "account");
            Assert.Equal("qa@example.com", Js.Str(account, "email"));
            Assert.Equal("qa@example.com", Js.Str(Js.Dict(Launcher.Data(w.Api("me")), "account"), "email"));
            Assert.True(Js.Bool(w.Api("logout"), "ok"));
            Assert.Equal("unauthorized", Launcher.Error(w.Api("me")));
            Assert.Equal("invalid_request", Launcher.Error(w.Api("no-such-call")));
        }
    }

    [Fact]
    public void SubscriptionAnswersFromTheDemoAccount()
    {
        using (var w = Open(Launcher.Temp()))
        {
            // entitlement needs a session. After sign-in the demo account shows an active status
            // and exactly one plan.
            Assert.Equal("unauthorized", Launcher.Error(w.Api("entitlement")));
            SignIn(w);
            Assert.Equal("active", Js.Str(Launcher.Data(w.Api("entitlement")), "status"));
            Assert.Single((ArrayList)Launcher.Data(w.Api("plans"))["plans"]);
            Assert.True(Js.Bool(Launcher.Data(w.Api("quote", Launcher.Args("plan", "m1", "code", "nordtone"))), "code_ok"));
            // Checkout with autorenew is refused without a consent object. With consent, the demo
            // scenario answers not_connected.
            Assert.Equal("autorenew_consent_required", Launcher.Error(w.Api("checkout", Launcher.Args("plan", "m1", "autorenew", true))));
            var consent = Launcher.Args("autorenew", true, "text_version", "2026-01");
            Assert.Equal("not_connected", Launcher.Error(w.Api("checkout", Launcher.Args("plan", "m1", "autorenew", true, "consent", consent))));
            Assert.Equal("promo_invalid", Launcher.Error(w.Api("promo", Launcher.Args("code", "SPRING"))));
            // No ref option was given, so ref returns a null code.
            Assert.Null(Launcher.Data(w.Api("ref"))["code"]);
        }
    }

    [Fact]
    public void OrdersAndSiteDocuments()
    {
        string profile = Launcher.Temp();
        using (var w = Open(profile))
        {
            SignIn(w);
            var orders = (ArrayList)Launcher.Data(w.Api("orders"))["orders"];
            // The demo orders list has DEMO-0002 at index 0.
            Assert.Equal("DEMO-0002", Js.Str((Dictionary<string, object>)orders[0], "number"));
            // Of the three open requests, only the offer document adds a line to opened-urls.txt.
            // The receipt and the outside address add none.
            w.Send(Launcher.Args("action", "open-receipt", "number", "DEMO-0002"));
            w.Send(Launcher.Args("action", "open-doc", "doc", "offer"));
            w.Send(Launcher.Args("action", "open-doc", "doc", "https://elsewhere.example/"));
            w.Api("ref");
        }
        Assert.Equal("doc-offer vendor.example\r\n", File.ReadAllText(Path.Combine(profile, "opened-urls.txt")));
    }

    [Fact]
    public void DevicesBindAndUnbind()
    {
        using (var w = Open(Launcher.Temp()))
        {
            SignIn(w);
            // The demo account starts with one device. activate binds this one, writes no licence
            // and emits state missing, leaving two devices. Deactivating D-demo-studio brings the
            // count back to one, and deactivating it again gives invalid_request.
            Assert.Single((ArrayList)Launcher.Data(w.Api("devices"))["devices"]);
            var bound = Launcher.Data(w.Api("activate"));
            Assert.True(Js.Bool(Js.Dict(bound, "device"), "this"));
            Assert.Equal("none", Js.Str(bound, "write"));
            Assert.Equal("missing", Js.Str(w.Next("license"), "state"));
            Assert.Equal(2, ((ArrayList)Launcher.Data(w.Api("devices"))["devices"]).Count);
            Assert.Single((ArrayList)Launcher.Data(w.Api("deactivate", Launcher.Args("id", "D-demo-studio")))["devices"]);
            Assert.Equal("invalid_request", Launcher.Error(w.Api("deactivate", Launcher.Args("id", "D-demo-studio"))));
        }
    }

    [Fact]
    public void LicenceRefreshAndDeviceCopy()
    {
        string profile = Launcher.Temp();
        using (var w = Open(profile))
        {
            w.Send("license-get");
            var license = w.Next("license");
            Assert.Equal("missing", Js.Str(license, "state"));
            // The license message carries the device hash m, 64 characters long like DeviceCode.M.
            string m = Js.Str(Js.Dict(license, "device"), "m");
            Assert.Equal(64, m.Length);
            // refresh before the device is bound fails with device_unknown and reports no device
            // key. After sign-in and activate it returns ok, and that status ends up in
            // refresh-state.json.
            var refused = w.Api("refresh");
            Assert.Equal("device_unknown", Launcher.Error(refused));
            Assert.False(Js.Bool(Js.Dict(refused, "error"), "has_device_key"));
            SignIn(w);
            w.Api("activate");
            Assert.Equal("ok", Js.Str(Launcher.Data(w.Api("refresh")), "status"));
            // device-copy writes a first line of m= plus the hash and CRLF to clipboard.txt in the
            // profile.
            w.Send("device-copy");
            Assert.True(Js.Bool(w.Next("device-copied"), "ok"));
            Assert.StartsWith("m=" + m + "\r\n", File.ReadAllText(Path.Combine(profile, "clipboard.txt")));
        }
        Assert.Contains("\"last_status\":\"ok\"", File.ReadAllText(Path.Combine(profile, "Launcher", "refresh-state.json")));
    }

    [Fact]
    public void PluginInstallNeedsALicence()
    {
        using (var w = Open(Launcher.Temp()))
        {
            // Without a licence, plugin-get reports license_required and action none but still
            // lists latest 0.6.68. releases lists two entries, unverified.
            w.Send("plugin-get");
            var plugin = w.Next("plugin");
            Assert.True(Js.Bool(plugin, "license_required"));
            Assert.Equal("none", Js.Str(plugin, "action"));
            Assert.Equal("0.6.68", Js.Str(Js.Dict(plugin, "latest"), "version"));
            var releases = Launcher.Data(w.Api("releases"));
            Assert.Equal(2, ((ArrayList)releases["releases"]).Count);
            Assert.False(Js.Bool(releases, "verified"));
            // The install request fails with a Russian progress message saying a subscription or
            // beta access is needed, then a plugin message with result error.
            w.Send(Launcher.Args("action", "plugin-install", "version", "0.6.68"));
            Assert.Equal("Для установки нужна подписка или бета-доступ.", Js.Str(w.Next("plugin-progress"), "message"));
            Assert.Equal("error", Js.Str(w.Next("plugin"), "result"));
            w.Send("plugin-cancel");
        }
    }

    [Fact]
    public void SettingsAgentAndRefreshTask()
    {
        string profile = Launcher.Temp();
        using (var w = Open(profile))
        {
            w.Send("agent-get");
            w.Send("refresh-task-get");
            // The demo defaults are agent carine and refresh task qa.
            Assert.Equal("carine", Js.Str(w.Next("agent"), "agent"));
            Assert.Equal("qa", Js.Str(w.Next("refresh-task"), "task"));
            // Setting agent eric is reflected at once with saved false. Disabling the refresh task
            // reports task off, and no refresh-task.xml is left in the profile.
            w.Send(Launcher.Args("action", "agent-set", "agent", "eric"));
            var agent = w.Next("agent");
            Assert.Equal("eric", Js.Str(agent, "agent"));
            Assert.False(Js.Bool(agent, "saved"));
            w.Send(Launcher.Args("action", "refresh-task-set", "enabled", false));
            var task = w.Next("refresh-task");
            Assert.False(Js.Bool(task, "enabled"));
            Assert.Equal("off", Js.Str(task, "task"));
            // The exported sound profile, saved through SaveAs, is expected as compact JSON in
            // sounds.json.
            var sounds = Launcher.Args("schema", "peltavan-launcher-sound-profile", "volume", 0.5);
            w.Send(Launcher.Args("action", "export-sound-profile", "profile", sounds));
            SaveAs(Path.Combine(profile, "sounds.json"));
            w.Send("agent-get");
            w.Next("agent");
        }
        Assert.False(File.Exists(Path.Combine(profile, "refresh-task.xml")));
        Assert.Equal("{\"schema\":\"peltavan-launcher-sound-profile\",\"volume\":0.5}", File.ReadAllText(Path.Combine(profile, "sounds.json")));
    }

    // Types the file name into the save dialog and presses Enter, as a user does.
    private static void SaveAs(string file)
    {
        // Waits for a window named like the default export file, takes the highest numeric window
        // id, clicks at 5,5, selects the name field and types the target path, then presses
        // Return. The whole step must end within 30 seconds.
        string script = "w=$(xdotool search --sync --name '^PELTAVAN-launcher-sound-profile.json$' | sort -n | tail -1) && sleep 1 && "
            + "xdotool mousemove --window $w 5 5 click 1 sleep 0.5 key ctrl+a type '" + file + "' && xdotool key Return";
        using (var p = System.Diagnostics.Process.Start("sh", "-c \"" + script + "\"")) Assert.True(p.WaitForExit(30000));
    }

    [Fact]
    public void CaptureWritesAPicture()
    {
        string profile = Launcher.Temp(), png = Path.Combine(profile, "shots", "window.png");
        // A capture-only run with the demo mock must exit 0 and leave a file that starts with the
        // PNG signature, 0x89 followed by PNG.
        Assert.Equal(0, Launcher.Run("--profile", profile, "--mock", "demo", "--capture", png, "--capture-only").Code);
        var head = new byte[4];
        using (var f = File.OpenRead(png)) f.Read(head, 0, 4);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
    }
}
