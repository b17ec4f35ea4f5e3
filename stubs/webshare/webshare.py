#!/usr/bin/env python3
"""Stand-in for the storage server's web app (login + web-share API), written from
src/WebShareService.cs's calls only. It replaces the server's web app for local runs and tests.

  python3 stubs/webshare/webshare.py --port 0 --user NAME --password PASS

Prints its address (http://127.0.0.1:PORT) on the first line; point WebShareService at that address.
Shares live in memory. A line "drop" on stdin ends every session (answered with "dropped").
"""
import argparse, datetime, html, json, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

lock = threading.Lock()
sessions = {}   # sid -> {"user": name or None, "csrf": token}
shares = {}     # token -> share record


def login_page(csrf, failed):
    note = '<p class="error">Wrong user name or password.</p>' if failed else ""
    return (f'<html><body>{note}<form method="post">'
            f'<input type="hidden" name="csrf_token" value="{html.escape(csrf)}">'
            '<input name="username"><input type="password" name="password">'
            '<button type="submit" name="login_submit" value="1">Log in</button></form></body></html>')


def app_page(csrf, user):
    return (f'<html><body><p>{html.escape(user)}</p>'
            f'<input type="hidden" name="csrf_token" value="{html.escape(csrf)}"></body></html>')


def parse_expiry(text, today):
    """'' is no expiry; otherwise yyyy-mm-dd, not before today. Returns (value, error)."""
    if not text:
        return "", None
    try:
        day = datetime.date.fromisoformat(text)
    except ValueError:
        return None, "Invalid expiry date."
    if day < today:
        return None, "The expiry date is in the past."
    return day.isoformat(), None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send(self, code, body, ctype, sid=None):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        if sid:
            self.send_header("Set-Cookie", f"sid={sid}; Path=/; HttpOnly")
        self.end_headers()
        self.wfile.write(data)

    def session(self):
        """The caller's session, or a new anonymous one (second value: the sid to set)."""
        for part in self.headers.get("Cookie", "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "sid" and value in sessions:
                return value, None
        sid = secrets.token_urlsafe(16)
        sessions[sid] = {"user": None, "csrf": secrets.token_urlsafe(16)}
        return sid, sid

    def do_GET(self):
        with lock:
            sid, new = self.session()
            s = sessions[sid]
            page = app_page(s["csrf"], s["user"]) if s["user"] else login_page(s["csrf"], False)
        self.send(200, page, "text/html", new)

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode(),
                        keep_blank_values=True)
        field = lambda name: form.get(name, [""])[0]
        with lock:
            sid, new = self.session()
            s = sessions[sid]
            token_ok = bool(field("csrf_token")) and secrets.compare_digest(field("csrf_token"), s["csrf"])
            if "login_submit" in form:
                if token_ok and field("username") == ARGS.user and field("password") == ARGS.password:
                    del sessions[sid]   # a new session id after login
                    sid = new = secrets.token_urlsafe(16)
                    sessions[sid] = s = {"user": ARGS.user, "csrf": secrets.token_urlsafe(16)}
                    return self.send(200, app_page(s["csrf"], s["user"]), "text/html", new)
                s["csrf"] = secrets.token_urlsafe(16)
                return self.send(200, login_page(s["csrf"], True), "text/html", new)
            if not s["user"] or not token_ok:
                return self.send(403, json.dumps({"status": "error", "message": "Session expired."}),
                                 "application/json", new)
            answer = self.api(field("action"), form, field, s["user"])
        self.send(200, json.dumps(answer), "application/json", new)

    def api(self, action, form, field, user):
        today = datetime.date.today()
        error = lambda message: {"status": "error", "message": message}
        if action == "get_webshares":
            mine = [dict(x, expired=bool(x["expires_date"]) and x["expires_date"] < today.isoformat())
                    for x in shares.values() if x["owner"] == user]
            return {"status": "success", "today": today.isoformat(),
                    "shares": [{k: v for k, v in x.items() if k != "owner"} for x in mine]}
        if action == "create_webshare":
            expires, problem = parse_expiry(field("expires_date"), today)
            if problem:
                return error(problem)
            names = [n for n in form.get("items[]", []) if n]
            if not names:
                return error("No items to share.")
            links = []
            for name in names:
                token = secrets.token_urlsafe(12)
                shares[token] = {"token": token, "name": name, "owner": user,
                                 "created_at": datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S"),
                                 "expires_date": expires, "url": f"{BASE}/s/{token}"}
                links.append({k: shares[token][k] for k in ("name", "expires_date", "url")})
            return {"status": "success", "links": links}
        share = shares.get(field("token"))
        if action in ("update_webshare_expiry", "delete_webshare") and (not share or share["owner"] != user):
            return error("Share not found.")
        if action == "update_webshare_expiry":
            expires, problem = parse_expiry(field("expires_date"), today)
            if problem:
                return error(problem)
            share["expires_date"] = expires
            return {"status": "success"}
        if action == "delete_webshare":
            del shares[share["token"]]
            return {"status": "success"}
        return error("Unknown action.")


def read_commands():
    for line in sys.stdin:
        if line.strip() == "drop":
            with lock:
                sessions.clear()
            print("dropped", flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    ARGS = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    BASE = f"http://127.0.0.1:{server.server_address[1]}"
    print(BASE, flush=True)
    threading.Thread(target=read_commands, daemon=True).start()
    server.serve_forever()
