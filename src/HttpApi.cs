/*
 * Wraps every launcher-server endpoint in one helper, Call, which adds version, plugin and
 * credential headers, sends an optional JSON body, and passes any response, success or error
 * status, to Answer to be parsed into an ApiResult. Each endpoint method chooses which credential
 * goes along: none, the session token, the device token, or, for releases, whichever one exists.
 * Both tokens are read lazily from SecretFile blobs. They are saved when verify-code or activate
 * returns them, removed from the returned data, and cleared when the server rejects the session.
 * QA mode replaces the base URL with a checked loopback address and allows loopback HTTP links for
 * installers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// Launcher server client: JSON over HTTPS. The session and device tokens live in
// DPAPI-protected files and are stripped from answers before they reach the page.
internal sealed class HttpApi : ILauncherApi
{
    internal const string BaseUrl = "https://api.launcher-service.example/v1";
    internal const string SessionFile = "session.dpapi";
    internal const string DeviceFile = "device.dpapi";

    /// <summary>
    /// Used for both the connect/response timeout and the read/write timeout, so a stalled body
    /// read also ends after 15 s.
    /// </summary>
    private const int TimeoutMs = 15000;
    /// <summary>
    /// A response body over 1 MiB is dropped while it is being read. Answer then treats the request
    /// as if the body were unparsable.
    /// </summary>
    private const int MaxBody = 1048576;

    private readonly string baseUrl;
    private readonly bool qa;
    private readonly SecretFile session;
    private readonly SecretFile device;
    /// <summary>
    /// Set by Activate and sent as X-UV-Plugin on every later call from this instance. It stays
    /// empty until a header-safe plugin value arrives.
    /// </summary>
    private string plugin = "";

    internal HttpApi(LauncherEnvironment env)
    {
        // qa is false whenever env is null, so env.ApiBase is only read when env exists. In QA, a
        // base URL that fails LoopbackBase leaves baseUrl null, and every endpoint then answers
        // not_connected instead of falling back to production.
        qa = env != null && env.Qa;
        baseUrl = qa ? LoopbackBase(env.ApiBase) : BaseUrl;
        if (baseUrl != null) LauncherApi.UseModernTls();
        string dir = env == null ? null : env.DataDirectory;
        // Each file has its own entropy string, and DPAPI needs the same entropy to unprotect, so
        // a session blob cannot be read as a device key. A null data directory gives SecretFiles
        // that read as empty and refuse to save.
        session = new SecretFile(dir, SessionFile, "PELTAVAN-launcher-session-v1");
        device = new SecretFile(dir, DeviceFile, "PELTAVAN-launcher-device-v1");
    }

    internal bool Connected { get { return baseUrl != null; } }
    /// <summary>
    /// False when not connected, even if a device blob exists on disk.
    /// </summary>
    public bool HasDeviceKey { get { return baseUrl != null && device.Value.Length > 0; } }
    public string Name { get { return baseUrl == null ? "http (not connected)" : "http " + baseUrl; } }

    public bool IsRealServer { get { return true; } }
    public bool Demo { get { return false; } }

    // --- QA loopback ----------------------------------------------------------

    // In QA the launcher may be pointed at a local loopback server; the proxy is
    // bypassed for that target.
    internal static string LoopbackBase(string url)
    {
        Uri u;
        // Userinfo, query and fragment are rejected so that only scheme, host, port and path
        // survive.
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return null;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
        if (u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0) return null;
        if (!IsLoopback(u)) return null;
        return u.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    private static bool IsLoopback(Uri u)
    {
        string host = u.Host.ToLowerInvariant();
        IPAddress ip;
        // An IPv6 Host string keeps its brackets, as in [::1], so it would never match a plain
        // text comparison. DnsSafeHost is parsed instead and compared to ::1.
        bool v6 = u.HostNameType == UriHostNameType.IPv6 && IPAddress.TryParse(u.DnsSafeHost, out ip)
            && ip.Equals(IPAddress.IPv6Loopback);
        return host == "127.0.0.1" || host == "localhost" || v6;
    }

    // Where an installer may be fetched from. Production: HTTPS only. QA: HTTP or
    // HTTPS, loopback only.
    internal static bool DownloadUrlAllowed(string url, bool qaLaunch)
    {
        Uri u;
        // Unlike LoopbackBase, a query string is allowed here. Production accepts any HTTPS host.
        if (string.IsNullOrEmpty(url) || url.Length > 4096) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
        if (u.UserInfo.Length > 0 || u.Fragment.Length > 0) return false;
        if (qaLaunch) return (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && IsLoopback(u);
        return u.Scheme == Uri.UriSchemeHttps;
    }

    // --- endpoints ------------------------------------------------------------

    private static ApiResult NotConnected()
    {
        return ApiResult.Fail("not_connected", "Сервер пока не подключён.", 0);
    }

    private static ApiResult Offline()
    {
        return ApiResult.Fail("offline", "Нет связи с сервером. Проверь интернет и попробуй ещё раз.", 0);
    }

    private static Dictionary<string, object> Body(params object[] pairs)
    {
        var d = new Dictionary<string, object>();
        // Pairs are read as key, value. An odd trailing item is ignored, a repeated key keeps the
        // later value, and a non-string key throws InvalidCastException.
        for (int i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
        return d;
    }

    private static string HeaderSafe(string s)
    {
        // Only letters, digits, dot, hyphen and plus, up to 40 characters. For example,
        // 1.2.0-beta+7 passes, while "1.2 beta" becomes empty because of the space.
        if (string.IsNullOrEmpty(s) || s.Length > 40) return "";
        foreach (char c in s)
            if ((c < '0' || c > '9') && (c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && c != '.' && c != '-' && c != '+') return "";
        return s;
    }

    private ApiResult Call(string method, string path, Dictionary<string, object> body, bool withSession, bool withDevice)
    {
        if (baseUrl == null) return NotConnected();

        var req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
        req.Method = method;
        req.Timeout = TimeoutMs;
        req.ReadWriteTimeout = TimeoutMs;
        // Real endpoints must answer directly: any redirect (including the 302/307
        // a captive-Wi-Fi portal gives every HTTPS request until the user logs in)
        // is reported as network, never silently followed to portal HTML.
        req.AllowAutoRedirect = false;
        if (qa) req.Proxy = null; // loopback, never through a proxy
        req.Accept = "application/json";
        req.UserAgent = "PELTAVAN-Launcher/" + LauncherApi.Version;
        req.Headers["X-UV-Launcher"] = LauncherApi.Version;
        if (plugin.Length > 0) req.Headers["X-UV-Plugin"] = plugin;

        // Credentials go only when asked for and present. An empty token sends no header at all
        // rather than an empty one.
        if (withSession && session.Value.Length > 0)
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + session.Value;
        if (withDevice && device.Value.Length > 0)
            req.Headers["X-UV-Device"] = device.Value;

        try
        {
            if (body != null)
            {
                // All headers are set above, before GetRequestStream, because HttpWebRequest
                // rejects header changes once the request stream is open.
                byte[] b = Encoding.UTF8.GetBytes(Js.Serializer.Serialize(body));
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            // A POST without a length never ends for an HTTP/1.1 request, so send an
            // explicit empty body for the bodyless actions (deactivate).
            else if (method == "POST") req.ContentLength = 0;
            using (var resp = (HttpWebResponse)req.GetResponse()) return Answer(resp);
        }
        catch (WebException e)
        {
            // GetResponse throws for HTTP error statuses. Those come with a Response here and go
            // through the same Answer parsing, so the server's own error code and message are
            // kept.
            var failed = e.Response as HttpWebResponse;
            if (failed != null) using (failed) return Answer(failed);
            // Only failures with no HTTP response reach here. Trust and secure-channel failures
            // become tls, timeouts become timeout, and everything else becomes offline.
            if (e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure)
                return ApiResult.Fail("tls", "Не удалось установить защищённое соединение с сервером. Проверь дату и время на компьютере: при неверных часах проверка сертификата не проходит.", 0);
            if (e.Status == WebExceptionStatus.Timeout) return ApiResult.Fail("timeout", "Сервер не ответил. Попробуй ещё раз чуть позже.", 0);
            return Offline();
        }
        catch (IOException)
        {
            // Write or read failures on the request stream are reported the same way as having no
            // connection.
            return Offline();
        }
    }

    // A redirect status never looks like success. The captive-portal case is named
    // explicitly because 3xx is the single most common client-side failure here.
    private ApiResult Answer(HttpWebResponse response)
    {
        int http = (int)response.StatusCode;
        Dictionary<string, object> doc = null;
        try
        {
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // The body is read in 16 KB chunks and the size is checked after each one, so an
                // oversized body is cut off near 1 MiB rather than loaded in full.
                var chunk = new byte[16384];
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Write(chunk, 0, n);
                    if (buffer.Length > MaxBody) throw new InvalidDataException("body"); // captive portal HTML, flood
                }
                string bodyText = Encoding.UTF8.GetString(buffer.ToArray());
                // A whitespace-only body leaves doc null without trying to parse. Invalid JSON, or
                // JSON that is not an object, is caught just below and also leaves doc null.
                if (bodyText.Trim().Length > 0)
                    doc = Js.Serializer.Deserialize<Dictionary<string, object>>(bodyText);
            }
        }
        catch (Exception) { doc = null; }

        long serverTime = Js.Long(doc, "server_time");
        if (http >= 200 && http < 300)
        {
            // A 2xx status with an empty or unparsable body is still a failure, so callers can
            // rely on Data whenever Ok is true.
            if (doc == null) return ApiResult.Fail("server_error", "Сервер ответил непонятно. Попробуй позже.", serverTime);
            return ApiResult.Success(doc, serverTime);
        }

        string error = Js.Str(doc, "error");
        string message = Js.Str(doc, "message");

        // Redirects and captive portals: classify as network unless the server has
        // already named something more specific (407 likewise: a proxy hiding the request).
        bool redirect = http == 407 || (http >= 300 && http < 400);
        // The server's own error code wins. Otherwise the status picks one: 302 gives network, 404
        // gives not_connected, 503 gives server_error, and 400 gives invalid_request.
        if (error.Length == 0) error = http == 404 ? "not_connected"
            : http == 401 ? "unauthorized"
            : http == 429 ? "rate_limited"
            : redirect ? "network"
            : http >= 500 ? "server_error" : "invalid_request";
        // Fallback messages exist only for redirects, 407, 404 and 5xx. Other statuses keep
        // whatever message the server sent, which may be empty.
        if (message.Length == 0)
        {
            if (redirect) message = http == 407
                ? "Прокси-сервер сети не пропустил лаунчер. Проверь настройки прокси в Windows или подключись к другой сети."
                : "Сеть перенаправила запрос: возможно, сначала нужно войти в сеть Wi-Fi. Проверь интернет и попробуй ещё раз.";
            else if (http == 404) message = "Пока недоступно.";
            else if (http >= 500) message = "Ошибка сервера. Попробуй позже.";
        }

        var fail = ApiResult.Fail(error, message, serverTime);
        fail.RetryAfter = Js.Long(doc, "retry_after");
        // The body's retry_after takes priority. NumberStyles.None accepts only plain digits, so a
        // header of "Retry-After: 120" gives 120, while the HTTP-date form fails to parse and
        // leaves the value unchanged.
        if (fail.RetryAfter <= 0)
        {
            long s;
            if (long.TryParse(response.Headers["Retry-After"] ?? "", NumberStyles.None, CultureInfo.InvariantCulture, out s)) fail.RetryAfter = s;
        }
        if (doc != null)
        {
            // Every other field of the error body is passed on. For example, {"error":"x","max":3}
            // gives Extra {"max":3}. Extra stays null when there are no such fields.
            foreach (var pair in doc)
            {
                if (pair.Key == "error" || pair.Key == "message" || pair.Key == "retry_after" || pair.Key == "server_time" || pair.Key == "code") continue;
                if (fail.Extra == null) fail.Extra = new Dictionary<string, object>();
                fail.Extra[pair.Key] = pair.Value;
            }
        }
        return fail;
    }

    // A session the server no longer accepts is forgotten locally.
    private ApiResult Session(string method, string path, Dictionary<string, object> body, bool withDevice)
    {
        ApiResult result = Call(method, path, body, true, withDevice);
        // Only an unauthorized answer forgets the session. Offline, timeout and server errors keep
        // it, so a network problem does not log the user out.
        if (!result.Ok && result.Error == "unauthorized" && session.Value.Length > 0) session.Save("");
        return result;
    }

    public ApiResult RequestCode(string email)
    {
        // Sent without credentials.
        ApiResult result = Call("POST", "/auth/request-code", Body("email", (email ?? "").Trim()), false, false);
        if (result.Ok)
        {
            string devCode = Js.Str(result.Data, "development_code");
            // The development code is always removed from the answer and is shown to the page as
            // demo_code only in QA.
            result.Data.Remove("development_code");
            if (qa && devCode.Length > 0) result.Data["demo_code"] = devCode;
        }
        return result;
    }

    public ApiResult VerifyCode(string email, string code, string consentVersion = null)
    {
        var body = Body("email", (email ?? "").Trim(), "code", (code ?? "").Trim());
        // A consent version that does not match the pattern is left out of the body without any
        // error.
        if (ConsentVersion(consentVersion)) body["consent_version"] = consentVersion;
        ApiResult result = Call("POST", "/auth/verify-code", body, false, false);
        if (!result.Ok) return result;
        string token = Js.Str(result.Data, "session");
        // The session token is taken out of Data before the result is returned, so it is stored
        // only through SecretFile.
        result.Data.Remove("session");
        if (token.Length == 0)
            return ApiResult.Fail("server_error", "Сервер не выдал вход. Попробуй ещё раз.", result.ServerTime);
        // If the token cannot be saved, the sign-in is reported as failed even though the server
        // accepted the code.
        if (!session.Save(token))
            return ApiResult.Fail("server_error", "Не удалось сохранить вход на этом компьютере.", result.ServerTime);
        return result;
    }

    public ApiResult Logout()
    {
        // This early return keeps the local session when there is no server to call.
        if (baseUrl == null) return NotConnected();
        ApiResult result = Call("POST", "/auth/logout", null, true, false);
        // The local session is cleared whatever the server answered, including when it is offline.
        session.Save("");
        return result;
    }

    public ApiResult Me()
    {
        return Session("GET", "/me", null, false);
    }

    public ApiResult Entitlement()
    {
        return Session("GET", "/entitlement", null, false);
    }

    public ApiResult Orders()
    {
        return Session("GET", "/orders", null, false);
    }

    internal static string RefCode(string code)
    {
        code = (code ?? "").Trim().ToUpperInvariant();
        // Example: " ab-12 " becomes AB-12. A value starting with - or _, or longer than 32
        // characters, gives an empty string.
        if (!Regex.IsMatch(code, "^[A-Z0-9][A-Z0-9_-]{0,31}$")) return "";
        return code;
    }

    internal static bool ConsentVersion(string v)
    {
        return v != null && Regex.IsMatch(v, "^[A-Za-z0-9.-]{1,32}$");
    }

    internal static ApiResult NoConsent()
    {
        return ApiResult.Fail("autorenew_consent_required", "Отметь согласие на автопродление, чтобы продолжить.", 0);
    }

    public ApiResult Checkout(string plan, string code, string creatorRef, bool autorenew, string consentVersion, string firstChargeDay = null, string firstPriceShown = null)
    {
        string promo = RefCode(code);
        string reference = RefCode(creatorRef);
        // A promo code the user typed that fails the format check is rejected before any request.
        // A creator ref that fails the same check is simply left out.
        if ((code ?? "").Trim().Length > 0 && promo.Length == 0)
            return ApiResult.Fail("code_invalid", "Такого промокода нет или он больше не действует.", 0);
        if (autorenew && !ConsentVersion(consentVersion)) return NoConsent();

        var body = Body("plan", plan ?? "");
        if (promo.Length > 0) body["code"] = promo;
        if (reference.Length > 0) body["ref"] = reference;
        if (autorenew)
        {
            body["autorenew"] = true;
            var consent = new Dictionary<string, object> { { "autorenew", true }, { "text_version", consentVersion } };
            // Only the shape is checked: four, two and two digits for the day, and a price with
            // exactly two decimals. For example, 1299.00 is sent and 1299 is dropped.
            if (firstChargeDay != null && Regex.IsMatch(firstChargeDay, "^[0-9]{4}-[0-9]{2}-[0-9]{2}$"))
                consent["first_charge_day"] = firstChargeDay;
            if (firstPriceShown != null && Regex.IsMatch(firstPriceShown, "^[0-9]{1,7}\\.[0-9]{2}$"))
                consent["first_price_shown"] = firstPriceShown;
            body["consent"] = consent;
        }
        return Session("POST", "/billing/checkout", body, false);
    }

    public ApiResult Plans()
    {
        // The plan list is fetched without credentials.
        return Call("GET", "/billing/plans", null, false, false);
    }

    public ApiResult Quote(string plan, string code, bool asRef)
    {
        string promo = RefCode(code);
        // Example: plan "pro month" with code abc gives ?plan=pro%20month&code=ABC, or &ref=ABC
        // when asRef is set. A code that fails RefCode is left out of the query.
        string query = "?plan=" + Uri.EscapeDataString(plan ?? "")
            + (promo.Length > 0 ? (asRef ? "&ref=" : "&code=") + Uri.EscapeDataString(promo) : "");
        // The session is sent when present, but the call goes straight through Call, so an
        // unauthorized answer here does not clear the stored session.
        return Call("GET", "/billing/quote" + query, null, true, false);
    }

    public ApiResult Promo(string code)
    {
        // The code is trimmed only. Format checks are left to the server.
        return Session("POST", "/promo/redeem", Body("code", (code ?? "").Trim()), false);
    }

    public ApiResult Devices()
    {
        return Session("GET", "/devices", null, true);
    }

    public ApiResult Deactivate(string id)
    {
        // The id is escaped so that, for example, a/b becomes a%2Fb and stays a single path
        // segment. The null body makes Call send Content-Length 0.
        return Session("POST", "/devices/" + Uri.EscapeDataString(id ?? "") + "/deactivate", null, true);
    }

    public ApiResult Activate(ActivateRequest request)
    {
        if (request == null) return ApiResult.Fail("invalid_request", "Не удалось опознать этот компьютер.", 0);
        string safePlugin = HeaderSafe(request.Plugin);
        // The header uses only the sanitised value, while the raw request.Plugin still goes in the
        // body.
        if (safePlugin.Length > 0 && safePlugin != "none") plugin = safePlugin;

        var body = Body("m", request.M, "b", request.B, "name", request.Name, "plugin", request.Plugin, "launcher", request.Launcher);
        if (request.X != null) body["x"] = request.X;
        ApiResult result = Session("POST", "/devices/activate", body, false);
        if (!result.Ok) return result;
        string token = Js.Str(result.Data, "device_token");
        result.Data.Remove("device_token");
        // An answer without device_token counts as success and keeps any device key already
        // stored.
        if (token.Length > 0 && !device.Save(token))
            return ApiResult.Fail("server_error", "Не удалось сохранить ключ компьютера.", result.ServerTime);
        return result;
    }

    public ApiResult Refresh(string m, string b, string x)
    {
        var body = Body("m", m ?? "", "b", b ?? "none");
        if (x != null) body["x"] = x;
        // Sent with the device key only. An unauthorized answer clears nothing here.
        return Call("POST", "/license/refresh", body, false, true);
    }

    // Releases go with the device key when there is one, otherwise with the session.
    private ApiResult ReleaseCall(string method, string path, Dictionary<string, object> body, bool download)
    {
        if (baseUrl == null) return NotConnected();
        bool hasDevice = device.Value.Length > 0;
        // Exactly one credential is sent: the device key when stored, otherwise the session.
        ApiResult result = Call(method, path, body, !hasDevice, hasDevice);
        if (result.Ok) return result;
        // The session is forgotten only when it was the credential actually sent.
        if (!hasDevice && result.Error == "unauthorized" && session.Value.Length > 0) session.Save("");

        switch (result.Error)
        {
            case "unauthorized":
            case "device_unknown":
                result.Message = !hasDevice
                    ? "Войди в аккаунт и привяжи этот компьютер, чтобы скачать плагин."
                    : "Этот компьютер не привязан к аккаунту. Войди и привяжи его на странице «Лицензии», чтобы скачать плагин.";
                break;
            case "no_entitlement":
                result.Message = "Нет действующей подписки или бета-доступа, поэтому скачать плагин нельзя.";
                break;
            case "releases_unavailable":
                result.Message = "Загрузка плагина сейчас недоступна. Попробуй позже.";
                break;
            case "release_not_found":
                result.Message = "Этой версии больше нет на сервере. Открой «Плагины» заново и попробуй ещё раз.";
                break;
            case "rate_limited":
                // The daily download limit message applies only to DownloadLink. Releases keeps
                // the message produced by Answer.
                if (download) result.Message = "Слишком много загрузок за сутки. Попробуй завтра.";
                break;
        }
        return result;
    }

    public ApiResult Releases()
    {
        return ReleaseCall("GET", "/releases", null, false);
    }

    public ApiResult DownloadLink(string file)
    {
        if (baseUrl == null) return NotConnected();
        // The file name is checked before any request is made.
        if (!ReleaseManifest.SafeFile(file))
            return ApiResult.Fail("release_not_found", "Неверное имя файла установщика.", 0);
        ApiResult result = ReleaseCall("POST", "/releases/download", Body("file", file), true);
        // The URL returned by the server must pass the same production or QA rule that
        // DownloadUrlAllowed applies. A link that fails is reported as invalid_link, even though
        // the server call succeeded.
        if (result.Ok && !DownloadUrlAllowed(Js.Str(result.Data, "url"), qa))
            return ApiResult.Fail("invalid_link", "Сервер выдал ссылку на загрузку, которой лаунчер не доверяет. Установка отменена.", result.ServerTime);
        return result;
    }
}
