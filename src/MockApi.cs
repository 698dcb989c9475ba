/*
 * Simulates the launcher's HTTP API in memory for trial runs, answering each ILauncherApi call
 * with an ApiResult built from dictionaries instead of a network request. The constructor picks a
 * scenario, loads the sign-in and device-key state from MockSessionStore, and seeds the
 * subscription fields and the device list; later calls change that state, so a code must be
 * requested before it is verified, and a computer must be activated before Refresh succeeds. Me,
 * Entitlement, Orders, Checkout, Promo, Devices, Deactivate and Activate first pass through Auth,
 * which rejects a missing or expired session. Every success goes through Ok, which marks the
 * payload as demo, and every timestamp comes from Now, which applies the scenario's clock offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Пробная версия без сервера. Воспроизводит HTTP API COMBINE: почта, входы, подписка, раздачи, ошибки, старт после паузы связи.
// Вход любой почтой с демо-кодом из ответа. Привязка устройства и раздачи работают по-настоящему.
internal sealed class MockApi : ILauncherApi
{
    // Сценарии запуска: id демонстрационных учётных записей плюс режим пробной версии.
    internal static readonly string[] Scenarios =
        { "demo", "new-account", "active", "third-device", "revoked", "clock-ahead", "promo-ok", "promo-bad", "update-available", "unauthorized", "expired-sub" };

    // Те же ограничения, что на сервере: 5 попыток, выдача кода раз в 60 с, перепривязка 5 в 30 д.
    private const long Day = 86400;
    /// <summary>
    /// Maximum number of bound computers: Activate refuses a new fingerprint once the device list
    /// holds this many, and DevicesData reports it as "limit". With the third-device scenario the
    /// two seeded entries already reach it.
    /// </summary>
    private const int Limit = 2;

    /// <summary>
    /// One bound computer as the mock tracks it; the list of these replaces a server-side device
    /// table for the lifetime of this object and is not persisted.
    /// </summary>
    private sealed class Device
    {
        internal string Id;
        internal string Name;
        /// <summary>
        /// Fingerprint that Activate matches with FindByM and that DeviceData compares with thisM
        /// to set the "this" flag.
        /// </summary>
        internal string M;
        internal long CreatedAt;
        internal long LastSeenAt;
        /// <summary>
        /// Secondary value sent on activation; Refresh accepts a changed M only when this is
        /// non-empty and equal to the b it receives.
        /// </summary>
        internal string B = "";
        /// <summary>
        /// Device keys issued to this computer, oldest first; Activate keeps at most five, and
        /// Deactivate moves all of them into deadTokens.
        /// </summary>
        internal List<string> Tokens = new List<string>();
    }

    private readonly string scenario;
    private readonly string releasesFile;
    private readonly string mockLicense;
    private readonly string mockLic;
    private readonly string thisM;
    private readonly Func<string> installedPluginSha;
    private readonly MockSessionStore store;
    /// <summary>
    /// Seeded in the constructor by scenario and changed only by Activate and Deactivate, so it
    /// resets on every new instance.
    /// </summary>
    private readonly List<Device> devices = new List<Device>();
    /// <summary>
    /// Keys of deactivated computers; Refresh answers device_removed for any key found here, even
    /// though the store still holds it.
    /// </summary>
    private readonly HashSet<string> deadTokens = new HashSet<string>();
    private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

    private readonly long clockOffset;        // часы «ушли вперёд» после паузы связи
    private string pendingEmail = "";
    private string pendingCode = "";
    private long codeIssuedAt;
    private long lastSentAt;
    private int attempts;
    private string kind, status, plan;
    private long paidUntil, ordersEnd;
    private bool autorenew;
    /// <summary>
    /// Remaining unbindings of other computers; only Deactivate of a computer that is not this one
    /// decrements it.
    /// </summary>
    private int remoteLeft = 3;
    /// <summary>
    /// Remaining bind or unbind operations shared by Activate (for a new fingerprint) and
    /// Deactivate; at zero both return move_limit.
    /// </summary>
    private int changesLeft = 5;
    /// <summary>
    /// Records whether the last Activate or Refresh carried the optional X fingerprint, so a caller
    /// can inspect it after the call.
    /// </summary>
    internal bool LastXSent;

    public bool HasDeviceKey { get { return store.DeviceToken.Length > 0; } }
    public string Name { get { return "mock:" + scenario; } }
    public bool IsRealServer { get { return false; } }
    public bool Demo { get { return true; } }

    internal MockApi(string scenario, string dataDirectory, string releasesFile, string mockLicense,
        string thisM, Func<string> installedPluginSha)
    {
        // An unknown or null scenario falls back to "demo" rather than failing.
        this.scenario = Array.IndexOf(Scenarios, scenario) >= 0 ? scenario : "demo";
        this.releasesFile = releasesFile;
        // Empty input becomes null, so later code can test mockLicense == null instead of checking
        // for empty strings.
        this.mockLicense = string.IsNullOrEmpty(mockLicense) ? null : mockLicense.Trim();
        var info = this.mockLicense == null ? null : LicenseStore.Parse(this.mockLicense);
        // Uses the Lic field of the supplied license when it parses and is non-empty; otherwise
        // Refresh reports a fixed demo identifier.
        mockLic = info != null && info.Lic.Length > 0 ? info.Lic : "L-demo-0001";
        this.thisM = thisM ?? "";
        this.installedPluginSha = installedPluginSha;
        store = new MockSessionStore(dataDirectory);
        store.Load();

        // For clock-ahead, every timestamp this class produces is shifted back by 261000 seconds
        // relative to LauncherApi.Now; all other scenarios use no offset.
        clockOffset = this.scenario == "clock-ahead" ? -261000 : 0;
        long now = Now();

        // Сценарии задают подписку и список компьютеров.
        kind = "subscription"; status = "active"; plan = "m1"; autorenew = true;
        // Default subscription: active, renewing, paid for 23 more days; the next two lines
        // override it for new-account (nothing) and expired-sub (ended four days ago).
        paidUntil = now + 23 * Day;
        if (this.scenario == "new-account") { kind = "none"; status = "none"; plan = null; autorenew = false; paidUntil = 0; }
        if (this.scenario == "expired-sub") { status = "ended"; autorenew = false; paidUntil = now - 4 * Day; }
        // Orders uses this as the end of the latest period; with no paid date it falls back to
        // four days ago so the order history still has dates.
        ordersEnd = paidUntil > 0 ? paidUntil : now - 4 * Day;

        // A scenario that implies a signed-in account, or a stored device id from an earlier run,
        // counts as signed in and puts this computer in the list.
        bool signedIn = this.scenario == "active" || this.scenario == "revoked"
            || this.scenario == "expired-sub" || store.DeviceId.Length > 0;
        // The studio entry is seeded for demo, third-device, clock-ahead, the promo scenarios,
        // update-available and unauthorized. For example "demo" with a saved DeviceId ends with
        // studio plus this computer, which is exactly Limit.
        if (this.scenario != "new-account" && this.scenario != "active"
            && this.scenario != "revoked" && this.scenario != "expired-sub")
            devices.Add(new Device { Id = "D-demo-studio", Name = "STUDIO-PC (демо)",
                M = "demo-studio", CreatedAt = now - 40 * Day, LastSeenAt = now - 2 * Day });
        // Adds a second foreign computer so the list is already full; this computer is then
        // deliberately left out, and Activate hits device_limit.
        if (this.scenario == "third-device")
            devices.Add(new Device { Id = "D-demo-laptop", Name = "LAPTOP (демо)",
                M = "demo-laptop", CreatedAt = now - 12 * Day, LastSeenAt = now - 18000 });
        // This computer is listed only when its fingerprint has the full 64-character form, since
        // DeviceData uses the same length test to mark it as "this".
        if (signedIn && this.thisM.Length == 64 && this.scenario != "third-device")
            devices.Add(new Device { Id = ThisId(), Name = Environment.MachineName,
                M = this.thisM, CreatedAt = now - 9 * Day, LastSeenAt = now - Day });
    }

    // ---- основа --------------------------------------------------------------------------------

    private long Now() { return LauncherApi.Now() + clockOffset; }

    /// <summary>
    /// Builds the id from the first 8 characters of the fingerprint, so Activate and the
    /// constructor both produce the same id for the same computer.
    /// </summary>
    private string ThisId()
    {
        return "D-demo-" + (thisM.Length >= 8 ? thisM.Substring(0, 8) : "this");
    }

    /// <summary>
    /// Draws cryptographic random bytes and base64url-encodes them under a "demo." prefix; 24 bytes
    /// are used for sessions and 32 for device keys.
    /// </summary>
    private string Token(int bytes)
    {
        byte[] b = new byte[bytes];
        random.GetBytes(b);
        return "demo." + ReleaseManifest.ToB64Url(b);
    }

    // Демо-режим виден всегда: ни один отладочный экран не выдаётся за настоящий.
    private ApiResult Ok(Dictionary<string, object> data)
    {
        // Mutates the dictionary passed in, so callers must not reuse it as shared state.
        data["demo"] = true;
        return ApiResult.Success(data, Now());
    }

    private ApiResult Fail(string code, string message) { return ApiResult.Fail(code, message, Now()); }
    private ApiResult Fail(string code, string message, long retryAfter)
    {
        // Sets the seconds the client should wait before retrying, used for rate and change
        // limits.
        ApiResult r = Fail(code, message);
        r.RetryAfter = retryAfter;
        return r;
    }

    // Первый запрос пробной версии подхватывает сессию входа или приводит запуск к выходу из учётной записи.
    private ApiResult Auth()
    {
        // Returns null when the session is usable, so callers test for a non-null result and
        // return it. The unauthorized scenario always fails here.
        if (scenario == "unauthorized" || store.Session.Length == 0 || store.ExpiresAt <= Now())
        {
            // A stale session is wiped and saved, so the next start also sees the account as
            // signed out; a save error is ignored.
            if (store.Session.Length > 0) { store.Session = ""; store.ExpiresAt = 0; SaveQuietly(); }
            return Fail("unauthorized", "Вход истёк. Войди снова.");
        }
        return null;
    }

    /// <summary>
    /// Used where failing to persist should not change the answer, such as logout and clearing a
    /// stale session.
    /// </summary>
    private void SaveQuietly() { try { store.Save(); } catch (Exception) { } }

    private Dictionary<string, object> Account()
    {
        return new Dictionary<string, object> { { "id", store.AccountId }, { "email", store.Email } };
    }

    // Почта входа и привязки.
    private static bool EmailValid(string email)
    {
        // Rejects anything outside 3 to 254 characters, a missing, leading, trailing or repeated
        // '@', and any whitespace or control character.
        if (email.Length < 3 || email.Length > 254) return false;
        int at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || at == email.Length - 1) return false;
        foreach (char c in email) if (char.IsWhiteSpace(c) || char.IsControl(c)) return false;
        return email.IndexOf('.', at) > at + 1;
    }

    // ---- вход ----------------------------------------------------------------------------------

    public ApiResult RequestCode(string email)
    {
        email = (email ?? "").Trim();
        if (!EmailValid(email)) return Fail("email_invalid", "Проверь адрес почты.");
        long now = Now();
        // Enforces one code per 60 seconds. For example, sent at 100 and asked again at 130, the
        // result is rate_limited with RetryAfter 30.
        if (lastSentAt > 0 && now - lastSentAt < 60)
            return Fail("rate_limited", "Новый код можно запросить через минуту.", 60 - (now - lastSentAt));

        byte[] b = new byte[4];
        random.GetBytes(b);
        // Reduces a random 32-bit value to 0..999999 and zero-pads it to six digits, so 42 becomes
        // "000042".
        pendingCode = (BitConverter.ToUInt32(b, 0) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
        pendingEmail = email;
        codeIssuedAt = now;
        lastSentAt = now;
        // A new code resets the failure count, so each code gets its own five tries.
        attempts = 0;

        var data = new Dictionary<string, object>();
        data["sent"] = true;
        data["resend_after"] = 60;
        data["expires_in"] = 600;
        // В демо-режиме код возвращается, чтобы проверка шла без почты.
        data["demo_code"] = pendingCode;
        return Ok(data);
    }

    public ApiResult VerifyCode(string email, string code, string consentVersion = null)
    {
        email = (email ?? "").Trim();
        code = (code ?? "").Trim();
        // A missing pending code or a different address (compared case-insensitively) is reported
        // as expired, not as wrong, so no address is confirmed.
        if (pendingCode.Length == 0 || !string.Equals(email, pendingEmail, StringComparison.OrdinalIgnoreCase))
            return Fail("code_expired", "Код устарел. Запроси новый.");
        // Codes live 600 seconds from issue, matching expires_in in RequestCode; an expired code
        // is cleared so it cannot be retried.
        if (Now() - codeIssuedAt > 600)
        {
            pendingCode = "";
            return Fail("code_expired", "Код устарел. Запроси новый.");
        }
        if (code != pendingCode)
        {
            attempts++;
            // The fifth wrong code clears the pending one. After four wrong codes the message says
            // one attempt is left, and the next failure returns too_many_attempts.
            if (attempts >= 5)
            {
                pendingCode = "";
                return Fail("too_many_attempts", "Слишком много попыток. Запроси новый код.");
            }
            return Fail("bad_code", "Неверный код. Осталось попыток: " + (5 - attempts) + ".");
        }
        // The code is single-use: it is cleared before the session is created.
        pendingCode = "";
        store.Session = Token(24);
        // The session lasts 30 days; Auth compares ExpiresAt with the shifted clock from Now.
        store.ExpiresAt = Now() + 30 * Day;
        store.Email = email;
        // The account id is derived from the hash of the lowercased address, masked to a
        // non-negative value and written as eight hex digits, so different casings give the same
        // id within a process.
        store.AccountId = "A-demo-" + ((email.ToLowerInvariant().GetHashCode() & int.MaxValue).ToString("x8",
            CultureInfo.InvariantCulture));
        try { store.Save(); }
        catch (Exception) { return Fail("server_error", "Не удалось сохранить вход на этом компьютере."); }
        var data = new Dictionary<string, object>();
        data["account"] = Account();
        return Ok(data);
    }

    /// <summary>
    /// Clears only the sign-in fields; the device key and device id stay, so Refresh keeps working
    /// after logout.
    /// </summary>
    public ApiResult Logout()
    {
        store.Session = "";
        store.ExpiresAt = 0;
        store.AccountId = "";
        store.Email = "";
        SaveQuietly();
        return Ok(new Dictionary<string, object> { { "ok", true } });
    }

    public ApiResult Me()
    {
        ApiResult stale = Auth();
        if (stale != null) return stale;
        return Ok(new Dictionary<string, object> { { "account", Account() } });
    }

    private Dictionary<string, object> EntitlementData()
    {
        var subscription = new Dictionary<string, object>();
        subscription["product"] = "combine";
        subscription["kind"] = kind;
        subscription["status"] = status;
        // A zero paid date is sent as JSON null rather than 0, as for new-account.
        subscription["paid_until"] = paidUntil > 0 ? (object)paidUntil : null;
        subscription["autorenew"] = autorenew;
        subscription["plan"] = plan;
        subscription["checkout_url"] = null;     // оплата пробной версии недоступна
        subscription["free_month"] = null;
        return subscription;
    }

    public ApiResult Entitlement()
    {
        ApiResult stale = Auth();
        return stale ?? Ok(EntitlementData());
    }

    private Dictionary<string, object> Order(string number, bool renewal, long starts, long ends, string state)
    {
        var order = new Dictionary<string, object>();
        order["number"] = number;
        order["product"] = "combine";
        order["title"] = "COMBINE";
        order["plan"] = "m1";
        order["months"] = 1;
        order["kind"] = "subscription";
        order["renewal"] = renewal;
        order["status"] = state;
        order["amount"] = "390.00";
        order["currency"] = "RUB";
        order["paid_at"] = starts;
        order["period_starts"] = starts;
        order["period_ends"] = ends;
        order["test"] = false;
        order["receipt_url"] = null;   // чека в пробной версии нет
        order["receipt_by_email"] = true;
        return order;
    }

    public ApiResult Orders()
    {
        ApiResult stale = Auth();
        if (stale != null) return stale;
        var orders = new ArrayList();
        if (scenario != "new-account")
        {
            // Two consecutive 30-day periods ending at ordersEnd; the newer one is the renewal and
            // shows as refunded in the revoked scenario.
            orders.Add(Order("DEMO-0002", true, ordersEnd - 30 * Day, ordersEnd,
                scenario == "revoked" ? "refunded" : "paid"));
            orders.Add(Order("DEMO-0001", false, ordersEnd - 60 * Day, ordersEnd - 30 * Day, "paid"));
        }
        return Ok(new Dictionary<string, object> { { "orders", orders } });
    }

    public ApiResult Checkout(string plan, string code, string creatorRef, bool autorenew, string consentVersion,
        string firstChargeDay = null, string firstPriceShown = null)
    {
        ApiResult stale = Auth();
        if (stale != null) return stale;
        // Как на сервере: без согласия с условиями оплата невозможна, даже в пробной версии.
        if (autorenew && !HttpApi.ConsentVersion(consentVersion)) return HttpApi.NoConsent();
        return Fail("not_connected", "Оплата пока не подключена.");
    }

    public ApiResult Plans()
    {
        var m1 = new Dictionary<string, object>();
        m1["id"] = "m1";
        m1["months"] = 1;
        m1["price_rub"] = 590;
        m1["first_price_rub"] = 490;
        m1["autorenew_allowed"] = true;
        var plans = new ArrayList();
        plans.Add(m1);
        var data = new Dictionary<string, object>();
        data["plans"] = plans;
        data["demo"] = true;
        return Ok(data);
    }

    public ApiResult Quote(string plan, string code, bool asRef)
    {
        // Needs no sign-in and accepts four plan ids, although Plans lists only m1.
        if (plan != "m1" && plan != "m3" && plan != "m6" && plan != "m12")
            return Fail("plan_unknown", "Такого тарифа нет.");
        // The code is normalized by HttpApi.RefCode before matching; one exact code gives the
        // partner price, and two prefixes give a free month.
        string c = HttpApi.RefCode(code);
        bool partner = c == "NORDTONE";
        bool free = c.StartsWith("UV-", StringComparison.Ordinal) || c.StartsWith("VX86", StringComparison.Ordinal);
        var data = new Dictionary<string, object>();
        data["plan"] = plan;
        data["price"] = "590.00";
        data["first_price"] = "490.00";
        data["code_ok"] = partner || free;
        data["kind"] = partner ? "blogger" : free ? "free_month" : null;
        data["benefit"] = partner ? "first_price" : free ? "free_month" : null;
        data["code_price"] = partner ? "390.00" : null;
        // Reports 37 uses left for the partner code; other codes send null.
        data["code_uses_left"] = partner ? (object)(40 - 3) : null;
        data["first_only"] = partner;
        data["partner"] = partner ? "Норд Тон (демо)" : null;
        data["free_days"] = free ? (object)30 : null;
        data["personal"] = false;
        if (asRef) data["ref_applies"] = partner;
        data["demo"] = true;
        return Ok(data);
    }

    public ApiResult Promo(string code)
    {
        ApiResult stale = Auth();
        if (stale != null) return stale;
        // Codes are trimmed and uppercased, so the USED and OLD checks below match any letter
        // case.
        code = (code ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0 || code.Length > 64) return Fail("invalid_request", "Введи промокод.");
        if (scenario == "promo-ok")
        {
            long now = Now();
            // Extends from whichever is later, the paid date or now. An active 23-day subscription
            // becomes 53 days, repeated calls add 30 days each, and a lapsed date restarts from
            // now plus 30.
            paidUntil = Math.Max(paidUntil, now) + 30 * Day;
            // An account with no subscription receives a gift entitlement rather than a plan.
            if (kind == "none") { kind = "gift"; plan = null; }
            status = "active";
            var d = EntitlementData();
            d["promo"] = new Dictionary<string, object>();
            ((Dictionary<string, object>)d["promo"])["days"] = 30;
            return Ok(d);
        }
        // Only promo-bad separates used and expired codes; every other scenario and code ends in
        // promo_invalid.
        if (scenario == "promo-bad" && code.Contains("USED")) return Fail("promo_used", "Этот промокод уже использован.");
        if (scenario == "promo-bad" && code.Contains("OLD")) return Fail("promo_expired", "Срок этого промокода прошёл.");
        return Fail("promo_invalid", "Такого промокода нет. Проверь, как он написан.");
    }

    // ---- компьютеры ----------------------------------------------------------------------------

    private Dictionary<string, object> DeviceData(Device d)
    {
        var entry = new Dictionary<string, object>();
        entry["id"] = d.Id;
        entry["name"] = d.Name;
        entry["created_at"] = d.CreatedAt;
        entry["last_seen_at"] = d.LastSeenAt;
        // Only a full 64-character fingerprint can mark an entry as this computer, so an empty
        // thisM never matches.
        entry["this"] = thisM.Length == 64 && d.M == thisM;
        return entry;
    }

    private Dictionary<string, object> DevicesData()
    {
        var list = new List<object>();
        foreach (Device d in devices) list.Add(DeviceData(d));
        var data = new Dictionary<string, object>();
        data["limit"] = Limit;
        data["devices"] = list;
        data["remote_left"] = remoteLeft;
        data["changes_left"] = changesLeft;
        return data;
    }

    private Device Find(string id)
    {
        foreach (Device d in devices) if (d.Id == id) return d;
        return null;
    }

    private Device FindByM(string m)
    {
        foreach (Device d in devices) if (d.M == m) return d;
        return null;
    }

    public ApiResult Devices()
    {
        ApiResult stale = Auth();
        return stale ?? Ok(DevicesData());
    }

    public ApiResult Deactivate(string id)
    {
        ApiResult stale = Auth();
        if (stale != null) return stale;
        // A null id is searched as an empty string and ends in the not-found failure.
        Device d = Find(id ?? "");
        if (d == null) return Fail("invalid_request", "Такого компьютера нет в списке.");
        bool self = thisM.Length == 64 && d.M == thisM;
        // The shared change limit is checked before the remote limit, so with both exhausted the
        // answer is move_limit; both ask for a retry after 604800 seconds.
        if (changesLeft <= 0) return Fail("move_limit",
            "Привязывать и отвязывать компьютеры можно 5 раз за 30 дней. Лимит исчерпан.", 604800);
        if (!self && remoteLeft <= 0) return Fail("deactivate_limit",
            "Отвязать другой компьютер можно 3 раза за 30 дней. Лимит исчерпан.", 604800);

        devices.Remove(d);
        changesLeft--;
        if (!self) remoteLeft--;
        // Revokes every key issued to the removed computer. When it is this computer, the current
        // stored key is revoked too, so the next Refresh reports device_removed.
        foreach (string t in d.Tokens) deadTokens.Add(t);
        if (self && store.DeviceToken.Length > 0) deadTokens.Add(store.DeviceToken);
        var data = DevicesData();
        data["ok"] = true;
        return Ok(data);
    }

    // Дополнительный отпечаток компьютера: 64 шестнадцатеричных знака в нижнем регистре.
    private static bool XValid(string x)
    {
        // A null X is allowed; any present value must be exactly 64 lowercase hex characters, so
        // an uppercase digit fails.
        if (x == null) return true; // его может не быть
        if (x.Length != 64) return false;
        foreach (char c in x) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }

    public ApiResult Activate(ActivateRequest request)
    {
        ApiResult stale = Auth();
        if (stale != null) return stale;
        // The main fingerprint M must be exactly 64 characters; unlike X, its characters are not
        // checked.
        if (request == null || request.M.Length != 64) return Fail("invalid_request", "Не удалось опознать этот компьютер.");
        if (!XValid(request.X)) return Fail("invalid_request", "Не удалось опознать этот компьютер.");
        LastXSent = request.X != null;
        // Activation requires an entitlement: new-account, expired-sub, and anything Promo has not
        // revived fail here.
        if (kind == "none" || status == "ended" || status == "none")
            return Fail("no_entitlement", "Нет действующей подписки на COMBINE.");
        long now = Now();
        Device d = FindByM(request.M);
        // A known fingerprint is rebound in place without using a change; only a new one counts
        // against Limit and changesLeft, checked in that order.
        if (d == null)
        {
            if (devices.Count >= Limit)
            {
                ApiResult full = Fail("device_limit", "Уже привязаны два компьютера. Отвяжи один, чтобы привязать этот.");
                // Adds the current list to the failure so the client can offer which computer to
                // unbind.
                full.Extra = new Dictionary<string, object> { { "devices", DevicesData()["devices"] } };
                return full;
            }
            if (changesLeft <= 0) return Fail("move_limit",
                "Привязывать и отвязывать компьютеры можно 5 раз за 30 дней. Лимит исчерпан.", 604800);
            changesLeft--;
            d = new Device { Id = ThisId(), M = request.M, CreatedAt = now };
            devices.Add(d);
        }
        string name = (request.Name ?? "").Trim();
        // An empty name becomes a default label, and a long one is cut to 64 characters.
        d.Name = name.Length == 0 ? "Компьютер" : (name.Length > 64 ? name.Substring(0, 64) : name);
        d.B = request.B ?? "";
        d.LastSeenAt = now;

        // Each activation issues a fresh key and keeps it; older keys of the same device stay
        // valid until Deactivate.
        store.DeviceToken = Token(32);
        d.Tokens.Add(store.DeviceToken);
        // Keeps only the five newest keys, dropping the oldest first.
        if (d.Tokens.Count > 5) d.Tokens.RemoveAt(0);
        store.DeviceId = d.Id;
        try { store.Save(); }
        catch (Exception) { return Fail("server_error", "Не удалось сохранить ключ компьютера."); }

        var data = new Dictionary<string, object>();
        data["device"] = DeviceData(d);
        data["device_token"] = store.DeviceToken;
        data["license"] = mockLicense;
        data["server_time"] = now;
        return Ok(data);
    }

    public ApiResult Refresh(string m, string b, string x)
    {
        // Needs no session, only a stored device key, so a computer keeps refreshing after the
        // account signs out.
        if (store.DeviceToken.Length == 0)
            return Fail("device_unknown", "Этот компьютер не привязан. Войди и привяжи его.");
        if (!XValid(x)) return Fail("invalid_request", "Не удалось опознать этот компьютер.");
        LastXSent = x != null;
        long now = Now();
        var data = new Dictionary<string, object>();
        data["lic"] = mockLic;
        data["paid_until"] = paidUntil > 0 ? (object)paidUntil : null;
        data["server_time"] = now;
        LicenseInfo info = mockLicense == null ? null : LicenseStore.Parse(mockLicense);
        // Expiry prefers the Exp of the configured license and falls back to the paid date, or
        // null when neither is set.
        data["exp"] = info != null && info.Exp > 0 ? (object)(long)info.Exp : (paidUntil > 0 ? (object)paidUntil : null);
        data["license"] = null;

        Device current = Find(store.DeviceId);
        // A revoked key or a device id no longer in the list is answered as a successful response
        // with status device_removed, not as an error.
        if (deadTokens.Contains(store.DeviceToken) || current == null)
        {
            data["status"] = "device_removed";
            return Ok(data);
        }
        // A changed M is accepted only if B was recorded at activation and matches the b sent now;
        // otherwise the computer must be bound again.
        if (current.M != (m ?? ""))
        {
            if (current.B.Length == 0 || current.B != (b ?? ""))
                return Fail("device_mismatch", "Этот компьютер изменился. Войди и привяжи его заново.");
        }
        current.LastSeenAt = now;

        // Scenarios take precedence over subscription state; only the ok branch returns the
        // license text.
        if (scenario == "revoked")
            data["status"] = "revoked";
        else if (scenario == "expired-sub")
            data["status"] = "expired";
        else if (kind == "none")
            data["status"] = "no_entitlement";
        else
        {
            data["status"] = "ok";
            data["license"] = mockLicense;
        }
        return Ok(data);
    }

    // ---- раздачи -------------------------------------------------------------------------------

    public ApiResult Releases()
    {
        Dictionary<string, object> result = null;
        try
        {
            // Файл проверяемой раздачи: не больше мегабайта, чтобы случайный файл в этом месте не съел память.
            if (releasesFile != null && File.Exists(releasesFile) && new FileInfo(releasesFile).Length < 1048576)
                result = Js.Serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(releasesFile, Encoding.UTF8));
        }
        catch (Exception) { result = null; }
        if (result == null) result = new Dictionary<string, object> { { "releases", new ArrayList() } };
        result["demo"] = true;

        // Как на сервере: в пробной версии не показывается ничего новее поставленной.
        if (scenario != "update-available" && scenario != "demo" && installedPluginSha != null)
        {
            string sha = installedPluginSha();
            var releases = result.ContainsKey("releases") ? result["releases"] as ArrayList : null;
            string installedVersion = null;
            if (releases != null && sha != null)
                foreach (object item in releases)
                {
                    var entry = item as Dictionary<string, object>;
                    // The entry's hash is lowercased before comparison; the hash returned by the
                    // callback is used as given, and the last matching entry sets the version.
                    if (entry != null && Js.Str(entry, "plugin_sha256").ToLowerInvariant() == sha)
                        installedVersion = Js.Str(entry, "version");
                }
            if (installedVersion != null)
            {
                var visible = new ArrayList();
                foreach (object item in releases)
                {
                    var entry = item as Dictionary<string, object>;
                    // Keeps releases whose version compares at or below the installed one, so an
                    // update never appears in these scenarios.
                    if (entry != null && Versions.Compare(Js.Str(entry, "version"), installedVersion) <= 0) visible.Add(item);
                }
                result["releases"] = visible;
            }
        }

        // Packs the result as a compact JWS: base64url header, base64url JSON payload, and a third
        // segment of 64 zero bytes, the length of an ES256 signature.
        string header = ReleaseManifest.ToB64Url(Encoding.UTF8.GetBytes(
            "{\"typ\":\"uv-releases+jws\",\"alg\":\"ES256\",\"kid\":\"demo\"}"));
        string payload = ReleaseManifest.ToB64Url(Encoding.UTF8.GetBytes(Js.Serializer.Serialize(result)));
        string token = header + "." + payload + "." + ReleaseManifest.ToB64Url(new byte[64]);
        var data = new Dictionary<string, object>();
        data["manifest"] = token;
        data["server_time"] = Now();
        return Ok(data);
    }

    public ApiResult DownloadLink(string file)
    {
        // Always fails with not_connected, whatever file is requested, and needs no sign-in.
        return Fail("not_connected", "Загрузка с сервера пока не подключена.");
    }
}
