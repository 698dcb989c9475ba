/*
 * Exercises MockApi, the offline demo back end, and PluginUpdater inside the test process rather
 * than through the launcher executable. Each MockApi test first signs in through Signed, which
 * requests a code and feeds the returned demo_code back to VerifyCode. It then checks how a named
 * scenario shapes the error codes for codes, devices, entitlements and promos. The updater tests
 * build a release manifest by hand and serve installer bytes from a private HttpListener to check
 * resuming and the size and checksum refusals. They also run a shell-script installer to check
 * that installing confirms the plugin hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// The rules under the window's jobs: the offline demo back end and the plugin updater.
public class BackendTests
{
    /// <summary>
    /// The computer identifier shared by This and the Refresh calls, so activation and refresh
    /// always refer to the same computer; 64 characters, the width of a SHA-256 hex digest.
    /// </summary>
    private static readonly string M = new string('c', 64);

    /// <summary>
    /// Returns a MockApi for the scenario that is already signed in, because the demo back end
    /// hands the code back in demo_code. Each call gets a fresh temporary folder, so scenarios
    /// share no state.
    /// </summary>
    private static MockApi Signed(string scenario)
    {
        var api = new MockApi(scenario, Launcher.Temp(), null, null, M, null);
        api.VerifyCode("qa@example.com", Js.Str(api.RequestCode("qa@example.com").Data, "demo_code"));
        return api;
    }

    /// <summary>
    /// A new activation request for computer M on every call.
    /// </summary>
    private static ActivateRequest This() { return new ActivateRequest { M = M, Name = "QA" }; }

    [Fact]
    public void MockCodesAreRateLimitedAndGuessesCounted()
    {
        var api = new MockApi("demo", Launcher.Temp(), null, null, M, null);
        // An address with nothing after the @ is refused before any code is issued.
        Assert.Equal("email_invalid", api.RequestCode("qa@").Error);
        string code = Js.Str(api.RequestCode("qa@example.com").Data, "demo_code");
        // A second request right after the first is throttled, and the reply says how long to
        // wait.
        var again = api.RequestCode("qa@example.com");
        Assert.Equal("rate_limited", again.Error);
        Assert.True(again.RetryAfter > 0);
        // Four wrong guesses are only counted; the fifth crosses the limit, and after that even
        // the correct code saved earlier is answered code_expired.
        for (int i = 0; i < 4; i++) Assert.Equal("bad_code", api.VerifyCode("qa@example.com", "x").Error);
        Assert.Equal("too_many_attempts", api.VerifyCode("qa@example.com", "x").Error);
        Assert.Equal("code_expired", api.VerifyCode("qa@example.com", code).Error);
    }

    [Fact]
    public void MockDevicesKeepTheirLimits()
    {
        // In this scenario the account already holds two devices, so the activation is refused and
        // Extra carries the list of those two.
        var full = Signed("third-device").Activate(This());
        Assert.Equal("device_limit", full.Error);
        Assert.Equal(2, ((List<object>)full.Extra["devices"]).Count);

        var api = Signed("demo");
        // A refresh for a computer that was never activated is unknown to the mock.
        Assert.Equal("device_unknown", api.Refresh(M, "none", null).Error);
        // Removing the studio device reports two remote devices left; a second removal of the same
        // id is rejected as invalid_request.
        Assert.Equal(2, Js.Long(api.Deactivate("D-demo-studio").Data, "remote_left"));
        Assert.Equal("invalid_request", api.Deactivate("D-demo-studio").Error);
        // After two activate-and-remove cycles for M, a refresh reports device_removed and a third
        // activation hits move_limit.
        string id = null;
        for (int i = 0; i < 2; i++)
        {
            id = Js.Str(Js.Dict(api.Activate(This()).Data, "device"), "id");
            Assert.True(api.Deactivate(id).Ok);
        }
        Assert.Equal("device_removed", Js.Str(api.Refresh(M, "none", null).Data, "status"));
        Assert.Equal("move_limit", api.Activate(This()).Error);
    }

    [Fact]
    public void MockScenariosShapeTheAccount()
    {
        var revoked = Signed("revoked");
        Assert.True(revoked.Activate(This()).Ok);
        // A 64-character value in the third argument is accepted and recorded as sent (LastXSent),
        // and this scenario answers with status revoked.
        Assert.Equal("revoked", Js.Str(revoked.Refresh(M, "none", new string('d', 64)).Data, "status"));
        Assert.True(revoked.LastXSent);
        // A short value such as XYZ in that slot makes the request invalid.
        Assert.Equal("invalid_request", revoked.Refresh(M, "none", "XYZ").Error);

        // Accounts without an entitlement, lapsed or new, cannot activate; a new account also
        // shows kind none and an empty order list.
        Assert.Equal("no_entitlement", Signed("expired-sub").Activate(This()).Error);
        var fresh = Signed("new-account");
        Assert.Equal("none", Js.Str(fresh.Entitlement().Data, "kind"));
        Assert.Empty((ArrayList)fresh.Orders().Data["orders"]);
        Assert.Equal("no_entitlement", fresh.Activate(This()).Error);

        // A valid promo grants 30 days.
        var gift = Signed("promo-ok").Promo("gift");
        Assert.Equal(30, Js.Long(Js.Dict(gift.Data, "promo"), "days"));
        var bad = Signed("promo-bad");
        Assert.Equal("promo_used", bad.Promo("USED-1").Error);
        Assert.Equal("promo_expired", bad.Promo("OLD-1").Error);
        Assert.Equal("promo_invalid", bad.Promo("NEW-1").Error);
        // A blank code gives invalid_request rather than promo_invalid.
        Assert.Equal("invalid_request", bad.Promo(" ").Error);
    }

    /// <summary>
    /// SHA-256 of the bytes as hex through DeviceCode.Hex, the form the manifest and ReleaseInfo
    /// hashes take in these tests.
    /// </summary>
    private static string Sha(byte[] data) { using (var s = SHA256.Create()) return DeviceCode.Hex(s.ComputeHash(data)); }

    /// <summary>
    /// Builds a compact JWS (header.payload.signature, each part base64url) listing 0.6.9 with the
    /// given plugin hash and 0.6.10 with a hash of all f's. The signature part, 64 zero bytes, is
    /// never checked here: Verified is set directly, so each test chooses the outcome.
    /// </summary>
    private static ReleaseManifest Releases(string pluginSha, bool verified)
    {
        // V and S are replaced below for each release; the installer hash and size are fixed and
        // belong to no file.
        string release = "{\"version\":\"V\",\"plugin_sha256\":\"S\",\"installer\":{\"file\":\"setup.exe\",\"sha256\":\"" + new string('e', 64) + "\",\"size\":5}}";
        string payload = "{\"releases\":[" + release.Replace("V", "0.6.9").Replace("S", pluginSha) + "," + release.Replace("V", "0.6.10").Replace("S", new string('f', 64)) + "]}";
        var m = ReleaseManifest.Parse(ReleaseManifest.ToB64Url(Encoding.UTF8.GetBytes("{\"typ\":\"uv-releases+jws\",\"alg\":\"ES256\",\"kid\":\"demo\"}"))
            + "." + ReleaseManifest.ToB64Url(Encoding.UTF8.GetBytes(payload)) + "." + ReleaseManifest.ToB64Url(new byte[64]));
        m.Verified = verified;
        return m;
    }

    [Fact]
    public void PluginStateOffersOnlyWhatCanBeChecked()
    {
        var updater = new PluginUpdater(Launcher.Temp(), null);
        byte[] dll = Encoding.ASCII.GetBytes("plugin 0.6.9");
        var manifest = Releases(Sha(dll), false);
        // With no plugin installed, install is offered only when both flags are true; either flag
        // false gives none.
        Assert.Equal("none", updater.State(manifest, true, false)["action"]);
        Assert.Equal("install", updater.State(manifest, true, true)["action"]);
        Assert.Equal("none", updater.State(manifest, false, true)["action"]);
        // Once a DLL whose hash matches 0.6.9 lies at DllPath, a verified manifest reports version
        // 0.6.9 and offers update even with the first flag false.
        Directory.CreateDirectory(Path.GetDirectoryName(updater.DllPath));
        File.WriteAllBytes(updater.DllPath, dll);
        var state = updater.State(Releases(Sha(dll), true), false, true);
        Assert.Equal("0.6.9", state["version"]);
        Assert.Equal("update", state["action"]);
    }

    // A loopback server of the test's own: the first answer breaks half way, the next honours Range.
    private static string Serve(byte[] body, bool breakFirst, long announced)
    {
        int port = Launcher.FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(delegate {
            for (int n = 0; listener.IsListening; n++)
            {
                var ctx = listener.GetContext();
                string range = ctx.Request.Headers["Range"];
                // Range arrives as bytes=N-: Substring(6) drops "bytes=" and TrimEnd drops the
                // dash, so "bytes=150000-" gives 150000.
                long from = range == null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
                if (from > 0)
                {
                    ctx.Response.StatusCode = 206;
                    ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                }
                // Content-Length is the announced size minus the offset, so passing body.Length -
                // 1 announces one byte fewer than is written.
                ctx.Response.ContentLength64 = announced - from;
                // A breaking first answer writes only half the body, 150000 of 300000 bytes; later
                // answers write from the requested offset to the end.
                int count = breakFirst && n == 0 ? body.Length / 2 : body.Length - (int)from;
                try
                {
                    ctx.Response.OutputStream.Write(body, (int)from, count);
                    // Abort drops the connection without finishing the response, so the client
                    // sees a truncated body and has to resume with Range.
                    if (breakFirst && n == 0) { ctx.Response.Abort(); continue; }
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        });
        return "http://127.0.0.1:" + port + "/setup.exe";
    }

    /// <summary>
    /// Runs the updater's download with a link callback that always returns the given URL, saving
    /// under DownloadDirectory with the installer's file name. The result is null on success,
    /// otherwise an error message; progress messages are collected and not checked.
    /// </summary>
    private static string Download(PluginUpdater updater, ReleaseInfo release, string url)
    {
        var messages = new List<string>();
        return updater.Download(release, f => ApiResult.Success(new Dictionary<string, object> { { "url", url } }, 0),
            Path.Combine(updater.DownloadDirectory, release.InstallerFile), (p, f, m) => messages.Add(m)).Result;
    }

    [Fact]
    public void DownloadResumesAndRefusesAWrongInstaller()
    {
        // Short retry delays keep resuming quick; the setting is static, so it stays in force for
        // later tests in the process.
        PluginUpdater.ResumeDelaysMs = new[] { 10, 10, 10 };
        string profile = Launcher.Temp();
        var updater = new PluginUpdater(Launcher.Temp(), profile) { DownloadDirectory = Path.Combine(profile, "Downloads") };
        var body = new byte[300000];
        // Seed 3 gives the same 300000 bytes on every run.
        new Random(3).NextBytes(body);
        var release = new ReleaseInfo { Version = "0.6.9", InstallerFile = "setup.exe", InstallerSize = body.Length, InstallerSha256 = Sha(body) };

        // The first connection breaks at 150000 bytes, yet the result is null and the saved file
        // equals the body, so the updater resumed where it stopped.
        Assert.Null(Download(updater, release, Serve(body, true, body.Length)));
        Assert.Equal(body, File.ReadAllBytes(Path.Combine(profile, "Downloads", "setup.exe")));
        // A Content-Length one byte short of InstallerSize must end in the size error.
        Assert.Contains("(размер)", Download(updater, release, Serve(body, false, body.Length - 1)));
        release.InstallerSha256 = new string('0', 64);
        // Correct bytes against a wrong expected hash give the checksum error.
        Assert.Contains("(контрольная сумма)", Download(updater, release, Serve(body, false, body.Length)));
        // A link to a non-loopback host is refused with the message about the link the server
        // gave.
        Assert.StartsWith("Сервер выдал ссылку", Download(updater, release, "http://example.com/setup.exe"));
    }

    [Fact]
    public void InstallRunsAVerifiedInstallerAndConfirmsThePlugin()
    {
        string profile = Launcher.Temp(), vst = Launcher.Temp();
        var updater = new PluginUpdater(vst, profile);
        string installer = Path.Combine(profile, "setup.exe");
        string dll = Path.Combine(vst, "PELTAVAN COMBINE.vst3", "Contents", "x86_64-win", "PELTAVAN COMBINE.vst3");
        // The installer is a shell script: called with --verify-payload it exits 0 at once;
        // otherwise it creates the VST3 bundle folder and writes the text plugin as the DLL.
        File.WriteAllText(installer, "#!/bin/sh\n[ \"$1\" = --verify-payload ] && exit 0\nmkdir -p \"" + Path.GetDirectoryName(dll) + "\"\nprintf plugin > \"" + dll + "\"\n");
        // Made executable so the updater can start the script directly.
        System.Diagnostics.Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
        // Size and hash come from the script's own bytes so the installer checks pass;
        // PluginSha256 is the hash of the word the script writes, which InstalledSha must match
        // afterwards.
        byte[] script = File.ReadAllBytes(installer);
        var release = new ReleaseInfo { Version = "0.6.9", InstallerPath = installer, InstallerSize = script.Length,
            InstallerSha256 = Sha(script), PluginSha256 = Sha(Encoding.ASCII.GetBytes("plugin")) };
        var phases = new List<string>();
        Action<string, double, string> progress = (p, f, m) => phases.Add(p + ": " + m);

        // A null release and an unsigned list both end in error, and the last progress phase
        // carries the reason.
        Assert.Equal("error", updater.Install(null, true, progress, null).Result);
        Assert.Equal("error", updater.Install(release, false, progress, null).Result);
        Assert.Equal("error: Список версий не подписан. Установка отменена.", phases[phases.Count - 1]);
        // An updater with a different profile refuses the same installer because it lies outside
        // that profile.
        Assert.Equal("error", new PluginUpdater(vst, Launcher.Temp()).Install(release, true, progress, null).Result);
        Assert.Equal("error: В проверочном запуске установщик берётся только из папки профиля.", phases[phases.Count - 1]);

        // With a signed list and the installer inside the profile, Install runs it and the plugin
        // hash then matches.
        Assert.Equal("done", updater.Install(release, true, progress, null).Result);
        Assert.Equal(release.PluginSha256, updater.InstalledSha(true));
    }
}
