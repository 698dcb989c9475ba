using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// The stand-in server of stubs/server, started on a free loopback port for the HttpApi jobs.
public sealed class StandInServer : IDisposable
{
    internal readonly string Base;
    private readonly Process process;

    public StandInServer()
    {
        int port = Launcher.FreePort();
        Base = "http://127.0.0.1:" + port;
        // The script path is quoted so a path with spaces stays one argument.
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Launcher.Stubs, "server", "server.py") + "\" --port " + port) { UseShellExecute = false });
        // Polls for up to 10 seconds until the port accepts a TCP connection; after 100 failed
        // attempts the loop simply ends.
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Kills the server once all of the class's tests are done.
    /// </summary>
    public void Dispose() { process.Kill(); process.Dispose(); }
}

// Jobs 1 and 5-8 against the stand-in server through HttpApi, then HttpApi's own rules.
public class HttpTests : IClassFixture<StandInServer>
{
    private readonly StandInServer server;
    public HttpTests(StandInServer server) { this.server = server; }

    private Launcher.Window SignedIn(string email)
    {
        var w = new Launcher.Window(null, "--profile", Launcher.Temp(), "--api", "http", "--api-base", server.Base);
        var code = Js.Str(Launcher.Data(w.Api("request-code", Launcher.Args("email", email))), "demo_code");
        Assert.Equal(6, code.Length);
        Assert.Equal(email, Js.Str(Js.Dict(Launcher.Data(w.Api("verify-code", Launcher.Args("email", email, "code", code))), "account"), "email"));
        return w;
    }

    [Fact]
    public void SignInAgainstTheServer()
    {
        using (var w = SignedIn("sign@example.com"))
        {
            Assert.Equal("sign@example.com", Js.Str(Js.Dict(Launcher.Data(w.Api("me")), "account"), "email"));
            // After logout, the same window's me call is unauthorized.
            Assert.True(Js.Bool(w.Api("logout"), "ok"));
            Assert.Equal("unauthorized", Launcher.Error(w.Api("me")));
        }
    }

    [Fact]
    public void SubscriptionStaysUnpaid()
    {
        using (var w = SignedIn("pay@example.com"))
        {
            Assert.Equal("none", Js.Str(Launcher.Data(w.Api("entitlement")), "kind"));
            Assert.Equal(2, ((ArrayList)Launcher.Data(w.Api("plans"))["plans"]).Count);
            // Checkout for plan m1 comes back unpaid, and the entitlement status stays none
            // afterwards.
            Assert.Equal("unpaid", Js.Str(Launcher.Data(w.Api("checkout", Launcher.Args("plan", "m1"))), "status"));
            Assert.Equal("none", Js.Str(Launcher.Data(w.Api("entitlement")), "status"));
        }
    }

    [Fact]
    public void ActivationIsRefused()
    {
        using (var w = SignedIn("bind@example.com"))
            Assert.Equal("no_entitlement", Launcher.Error(w.Api("activate")));
    }

    [Fact]
    public void RefreshLicenseIsRefusedByTheServer()
    {
        string profile = Launcher.Temp();
        // Stores a device id the server does not know, using the file name and purpose string that
        // HttpApi reads.
        new SecretFile(Path.Combine(profile, "Launcher"), HttpApi.DeviceFile, "PELTAVAN-launcher-device-v1").Save("stale-device");
        // The refresh then exits 1 and records device_unknown with one failure.
        Assert.Equal(1, Launcher.Run("--refresh-license", "--profile", profile, "--api", "http", "--api-base", server.Base).Code);
        var state = Js.Serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(profile, "Launcher", "refresh-state.json")));
        Assert.Equal("device_unknown", state["last_status"]);
        Assert.Equal(1, Js.Long(state, "failures"));
    }

    [Fact]
    public void AccountActionIsAnsweredThroughThePipe()
    {
        // Mock mode, but the account action passes a raw method and path; each answer returns as
        // an account message carrying the same id.
        using (var w = new Launcher.Window(null, "--profile", Launcher.Temp(), "--mock", "demo"))
        {
            w.Send(Launcher.Args("action", "account", "id", 1, "method", "GET", "path", "/me", "body", null));
            // /me without a session answers HTTP 401.
            Assert.Equal(401, Js.Long(Js.Dict(w.Next("account", 1), "value"), "status"));
            w.Send(Launcher.Args("action", "account", "id", 2, "method", "POST", "path", "/auth/request-code", "body", Launcher.Args("email", "pipe@example.com")));
            var value = Js.Dict(w.Next("account", 2), "value");
            Assert.Equal(200, Js.Long(value, "status"));
            // The raw body carries the code under development_code.
            Assert.Equal(6, Js.Str(Js.Dict(value, "body"), "development_code").Length);
        }
    }

    // A loopback server of the test's own for the answers the stand-in never gives: /STATUS/… answers STATUS.
    private static string Answers(List<string> seen)
    {
        int port = Launcher.FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(delegate {
            while (listener.IsListening)
            {
                var ctx = listener.GetContext();
                // Records path and Authorization header so the test can check which token was sent
                // and that some paths were never requested.
                lock (seen) seen.Add(ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["Authorization"]);
                // The first path segment chooses the answer: a status number, html or link;
                // /429/plans, for example, gives 429 with Retry-After 7.
                string kind = ctx.Request.Url.AbsolutePath.Split('/')[1];
                string body = "{\"error\":\"custom\",\"message\":\"m\",\"detail\":1}";
                ctx.Response.StatusCode = kind == "html" || kind == "link" ? 200 : int.Parse(kind);
                if (kind == "302") ctx.Response.RedirectLocation = "http://portal.example/";
                if (kind == "429") ctx.Response.AddHeader("Retry-After", "7");
                if (kind == "html") body = "<html>portal</html>";
                if (kind == "link") body = "{\"url\":\"http://downloads.example/setup.exe\"}";
                // Only 500 keeps the JSON error body, and html and link keep their own; every
                // other status answers with an empty body.
                if (kind != "500") body = kind == "html" || kind == "link" ? body : "";
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        return "http://127.0.0.1:" + port;
    }

    /// <summary>
    /// An HttpApi whose environment holds only the profile and, when given, api-base.
    /// </summary>
    private static HttpApi Client(string profile, string apiBase)
    {
        var options = new Dictionary<string, string> { { "profile", profile } };
        if (apiBase != null) options["api-base"] = apiBase;
        return new HttpApi(new LauncherEnvironment(options, profile));
    }

    [Fact]
    public void AnswersAreMappedToErrorsThePageKnows()
    {
        var seen = new List<string>();
        string root = Answers(seen), profile = Launcher.Temp();
        // The status segment is part of the base URL, so every call on this client goes to
        // /302/....
        var redirect = Client(profile, root + "/302").Me();
        // A redirect is reported as a network problem whose message mentions Wi-Fi.
        Assert.Equal("network", redirect.Error);
        Assert.Contains("Wi-Fi", redirect.Message);
        var missing = Client(profile, root + "/404").Me();
        Assert.Equal("not_connected", missing.Error);
        Assert.Equal("Пока недоступно.", missing.Message);
        var busy = Client(profile, root + "/429").Plans();
        Assert.Equal("rate_limited", busy.Error);
        Assert.Equal(7, busy.RetryAfter);
        // A 200 answer with an HTML body counts as a server error.
        Assert.Equal("server_error", Client(profile, root + "/html").Plans().Error);
        var custom = Client(profile, root + "/500").Plans();
        Assert.Equal("custom", custom.Error);
        // Error-body fields beyond error and message are kept in Extra.
        Assert.Equal(1, custom.Extra["detail"]);

        string data = Path.Combine(profile, "Launcher");
        // A stored session is sent as a Bearer token, and the 401 answer deletes the session file.
        new SecretFile(data, HttpApi.SessionFile, "PELTAVAN-launcher-session-v1").Save("old-session");
        Assert.Equal("unauthorized", Client(profile, root + "/401").Me().Error);
        Assert.Contains("/401/me Bearer old-session", seen);
        Assert.False(File.Exists(Path.Combine(data, HttpApi.SessionFile)));

        var api = Client(profile, root + "/link");
        // A bad referral code or consent version is refused without reaching /link/billing, as the
        // check on seen below confirms.
        Assert.Equal("code_invalid", api.Checkout("m1", "!!", null, false, null).Error);
        Assert.Equal("autorenew_consent_required", api.Checkout("m1", "", null, true, "bad version").Error);
        // A file name with a path part answers release_not_found; the plain name gets the http
        // link, which is refused as invalid_link.
        Assert.Equal("release_not_found", api.DownloadLink("../setup.exe").Error);
        Assert.Equal("invalid_link", api.DownloadLink("setup.exe").Error);
        Assert.DoesNotContain(seen, s => s.StartsWith("/link/billing"));
        // With no api-base at all, the client reports not_connected.
        Assert.Equal("not_connected", Client(profile, null).Me().Error);
    }

    [Fact]
    public void AddressRulesKeepQaOnLoopback()
    {
        Assert.Equal("http://127.0.0.1:9/v1", HttpApi.LoopbackBase("http://127.0.0.1:9/v1/"));
        Assert.Equal("http://localhost:9", HttpApi.LoopbackBase(" http://localhost:9 "));
        Assert.NotNull(HttpApi.LoopbackBase("http://[::1]:9"));
        Assert.Null(HttpApi.LoopbackBase("http://api.example:9"));
        Assert.Null(HttpApi.LoopbackBase("http://user@127.0.0.1:9"));
        Assert.Null(HttpApi.LoopbackBase("http://127.0.0.1:9/?x=1"));
        Assert.Null(HttpApi.LoopbackBase("ftp://127.0.0.1:9"));
        // With the second argument true only loopback links pass; with false only https links
        // without a fragment pass.
        Assert.True(HttpApi.DownloadUrlAllowed("http://127.0.0.1:9/a.exe", true));
        Assert.False(HttpApi.DownloadUrlAllowed("https://cdn.example/a.exe", true));
        Assert.True(HttpApi.DownloadUrlAllowed("https://cdn.example/a.exe", false));
        Assert.False(HttpApi.DownloadUrlAllowed("http://cdn.example/a.exe", false));
        Assert.False(HttpApi.DownloadUrlAllowed("https://cdn.example/a.exe#x", false));
        // RefCode trims and upper-cases; a leading dash or 33 characters gives an empty string.
        Assert.Equal("NORD_1", HttpApi.RefCode(" nord_1 "));
        Assert.Equal("", HttpApi.RefCode("-nord"));
        Assert.Equal("", HttpApi.RefCode(new string('A', 33)));
        // ConsentVersion rejects an empty value and one containing a space.
        Assert.True(HttpApi.ConsentVersion("2026-01"));
        Assert.False(HttpApi.ConsentVersion(""));
        Assert.False(HttpApi.ConsentVersion("a b"));
    }
}
