#!/usr/bin/env python3
"""Stand-in for the launcher's server (sign-in, billing and licences), written from HttpApi's calls.

Sign-in works for real: a six-digit code for each address, returned as development_code since there is no
mail, then a session token. Billing answers unpaid: nothing is ever charged, the entitlement stays "none".
As a licence server it always refuses.

  server.py --port N                        HTTP on 127.0.0.1:N
  server.py --preview-pipe --data-dir DIR   one JSON request a line on stdin, {"status", "body"} back
"""
import argparse, json, os, secrets, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PLANS = [{"id": "m1", "months": 1, "price_rub": 590, "autorenew_allowed": True},
         {"id": "m12", "months": 12, "price_rub": 5900, "autorenew_allowed": True}]


class Accounts:
    def __init__(self, data_dir=None):
        self.file = os.path.join(data_dir, "accounts.json") if data_dir else None
        self.codes, self.sessions, self.accounts = {}, {}, {}
        if self.file and os.path.exists(self.file):
            with open(self.file, encoding="utf-8") as f:
                self.accounts = json.load(f)

    def account(self, email):
        if email not in self.accounts:
            self.accounts[email] = {"id": "A-" + secrets.token_hex(4), "email": email}
            if self.file:
                os.makedirs(os.path.dirname(self.file), exist_ok=True)
                with open(self.file, "w", encoding="utf-8") as f:
                    json.dump(self.accounts, f)
        return self.accounts[email]


def fail(status, error, message, **extra):
    return status, dict(error=error, message=message, **extra)


def handle(state, method, target, body, headers):
    """One request through the server's rules: (status, body)."""
    url = urlsplit(target)
    path = url.path.rstrip("/").removeprefix("/v1")
    body = body if isinstance(body, dict) else {}
    token = (headers.get("Authorization") or "").removeprefix("Bearer ").strip()
    email = state.sessions.get(token)
    now = int(time.time())

    if (method, path) == ("POST", "/auth/request-code"):
        address = str(body.get("email", "")).strip().lower()
        if "@" not in address or "." not in address.split("@")[-1]:
            return fail(400, "email_invalid", "Проверь адрес почты.")
        sent = state.codes.get(address)
        if sent and now - sent[1] < 60:
            return fail(429, "rate_limited", "Новый код можно запросить через минуту.", retry_after=60 - (now - sent[1]))
        code = "%06d" % secrets.randbelow(1000000)
        state.codes[address] = (code, now)
        return 200, {"sent": True, "resend_after": 60, "expires_in": 600, "development_code": code}
    if (method, path) == ("POST", "/auth/verify-code"):
        address = str(body.get("email", "")).strip().lower()
        sent = state.codes.get(address)
        if not sent or now - sent[1] > 600:
            return fail(400, "code_expired", "Код устарел. Запроси новый.")
        if str(body.get("code", "")).strip() != sent[0]:
            return fail(400, "bad_code", "Неверный код.")
        del state.codes[address]
        session = secrets.token_urlsafe(24)
        state.sessions[session] = address
        return 200, {"session": session, "account": state.account(address)}
    if (method, path) == ("GET", "/billing/plans"):
        return 200, {"plans": PLANS}
    if (method, path) == ("GET", "/billing/quote"):
        plan = next((p for p in PLANS if p["id"] == parse_qs(url.query).get("plan", [""])[0]), None)
        if plan is None:
            return fail(400, "plan_unknown", "Такого тарифа нет.")
        return 200, {"plan": plan["id"], "price": "%d.00" % plan["price_rub"], "code_ok": False}
    if path == "/license/refresh":
        return fail(403, "device_unknown", "Этот компьютер не привязан.")
    if path in ("/releases", "/releases/download"):
        return fail(403, "no_entitlement", "Нет действующей подписки.")

    if not email:
        return fail(401, "unauthorized", "Вход истёк. Войди снова.")
    if (method, path) == ("POST", "/auth/logout"):
        state.sessions.pop(token, None)
        return 200, {"ok": True}
    if (method, path) == ("GET", "/me"):
        return 200, {"account": state.account(email)}
    if (method, path) == ("GET", "/entitlement"):
        return 200, {"product": "combine", "kind": "none", "status": "none", "paid_until": None, "autorenew": False, "plan": None}
    if (method, path) == ("GET", "/orders"):
        return 200, {"orders": []}
    if (method, path) == ("POST", "/billing/checkout"):
        if not any(p["id"] == body.get("plan") for p in PLANS):
            return fail(400, "plan_unknown", "Такого тарифа нет.")
        return 200, {"status": "unpaid", "paid": False, "url": None}
    if (method, path) == ("POST", "/promo/redeem"):
        return fail(400, "promo_invalid", "Такого промокода нет.")
    if (method, path) == ("GET", "/devices"):
        return 200, {"limit": 2, "devices": [], "remote_left": 3, "changes_left": 5}
    if method == "POST" and path.startswith("/devices/") and path.endswith("/deactivate"):
        return fail(400, "invalid_request", "Такого компьютера нет в списке.")
    if (method, path) == ("POST", "/devices/activate"):
        return fail(403, "no_entitlement", "Нет действующей подписки на COMBINE.")
    return fail(404, "not_found", "Пока недоступно.")


def answer(state, method, target, body, headers):
    status, doc = handle(state, method, target, body, headers)
    doc["server_time"] = int(time.time())
    return status, doc


class Handler(BaseHTTPRequestHandler):
    def do(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"null")
        except ValueError:
            body = None
        status, doc = answer(self.server.state, self.command, self.path, body, self.headers)
        data = json.dumps(doc, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int)
    parser.add_argument("--preview-pipe", action="store_true")
    parser.add_argument("--data-dir")
    args = parser.parse_args()
    state = Accounts(args.data_dir)
    if args.preview_pipe:
        for line in sys.stdin:
            try:
                request = json.loads(line)
                status, doc = answer(state, str(request.get("method", "GET")).upper(), str(request.get("path", "/")),
                                     request.get("body"), request.get("headers") or {})
            except (ValueError, AttributeError):
                status, doc = 400, {"error": "invalid_request", "message": "Неверный запрос."}
            print(json.dumps({"status": status, "body": doc}, ensure_ascii=False), flush=True)
        return
    server = ThreadingHTTPServer(("127.0.0.1", args.port or 8765), Handler)
    server.state = state
    server.serve_forever()


if __name__ == "__main__":
    main()
