#!/usr/bin/env python3
"""Stand-in for Firebase, for running and testing the program on this machine only.

It is not Firebase. It answers, on 127.0.0.1, the parts of two Firebase REST APIs that the
program calls:
- Firebase Authentication (a plain stand-in for a sign-in service): signInWithPassword,
  sendOobCode (PASSWORD_RESET; the mail is printed, not sent) and the secure-token refresh,
  for the accounts of a JSON file and its one API key.
- Firebase Realtime Database (a small working replacement): GET, PUT, PATCH (multi-path) and
  DELETE of /<path>.json?auth=<id token> on a JSON tree kept in memory, loaded from --data
  and written back to it after each change.

  python3 stubs/firebase.py --port N --accounts FILE [--data FILE] [--tokens FILE]

--port 0 picks a free port; the first line printed is "port N". --tokens keeps the refresh
tokens it issued in a file, so that a remembered session outlives a restart of the stand-in.
POST /stub/revoke {"email": ...} revokes that account's refresh tokens, so that a stored
session fails at its next refresh.
"""
import argparse
import json
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

AUTH = "/identitytoolkit.googleapis.com/v1/"
TOKEN = "/securetoken.googleapis.com/v1/token"
HET_HAN = 3600


def load(path, default):
    """The JSON in path; default when no path is given or the file does not exist yet."""
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (TypeError, FileNotFoundError):
        return default


class Kho:
    def __init__(self, accounts_file, data_file, tokens_file):
        with open(accounts_file, encoding="utf-8") as f:
            cfg = json.load(f)
        self.api_key = cfg["apiKey"]
        self.accounts = {a["email"].lower(): a for a in cfg["accounts"]}
        self.data_file = data_file
        self.tree = load(data_file, None)
        self.id_tokens = {}                             # id token -> email
        self.refresh_tokens = load(tokens_file, {})     # refresh token -> email
        self.tokens_file = tokens_file
        self.lock = threading.Lock()

    def cap_token(self, email):
        id_token, refresh = secrets.token_urlsafe(24), secrets.token_urlsafe(24)
        self.id_tokens[id_token] = email
        self.refresh_tokens[refresh] = email
        self.save_tokens()
        return id_token, refresh

    def revoke(self, email):
        for t in [t for t, e in self.refresh_tokens.items() if e == email]:
            del self.refresh_tokens[t]
        self.save_tokens()

    def save_tokens(self):
        if self.tokens_file:
            with open(self.tokens_file, "w", encoding="utf-8") as f:
                json.dump(self.refresh_tokens, f)

    # ---- JSON tree ----
    def get(self, parts):
        node = self.tree
        for p in parts:
            if not isinstance(node, dict) or p not in node:
                return None
            node = node[p]
        return node

    def set(self, parts, value):
        if not parts:
            self.tree = value if value not in ({}, []) else None
            return
        if not isinstance(self.tree, dict):
            self.tree = {}
        chain = [self.tree]
        for p in parts[:-1]:
            child = chain[-1].get(p)
            if not isinstance(child, dict):
                child = chain[-1][p] = {}
            chain.append(child)
        if value is None or value == {}:
            chain[-1].pop(parts[-1], None)
        else:
            chain[-1][parts[-1]] = value
        # Firebase keeps no empty nodes: prune the parents that the change left empty.
        for i in range(len(chain) - 1, 0, -1):
            if not chain[i]:
                chain[i - 1].pop(parts[i - 1], None)
        if not self.tree:
            self.tree = None

    def save(self):
        if self.data_file:
            with open(self.data_file, "w", encoding="utf-8") as f:
                json.dump(self.tree, f, ensure_ascii=False, indent=2)


def split_path(path):
    return [p for p in path.split("/") if p]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    kho: Kho = None

    def log_message(self, fmt, *args):
        sys.stderr.write("firebase stub: " + fmt % args + "\n")

    def send_json(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False, sort_keys=True).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, code, status=400):
        self.send_json(status, {"error": {"code": status, "message": code}})

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n).decode("utf-8") if n else ""

    def url(self):
        u = urlsplit(self.path)
        return u.path, {k: v[0] for k, v in parse_qs(u.query).items()}

    # ---- Authentication ----
    def do_POST(self):
        path, q = self.url()
        kho = self.kho
        text = self.body()  # read first, so that an early answer leaves no unread request behind
        if path == "/stub/revoke":
            with kho.lock:
                kho.revoke(json.loads(text)["email"].lower())
            return self.send_json(200, {})
        if not (path.startswith(AUTH) or path == TOKEN):
            return self.error("Not found", 404)
        if q.get("key") != kho.api_key:
            return self.error("API key not valid. Please pass a valid API key.")
        with kho.lock:
            if path == TOKEN:
                return self.refresh(parse_qs(text))
            try:
                req = json.loads(text or "{}")
            except ValueError:
                return self.error("INVALID_JSON")
            email = (req.get("email") or "").strip()
            if path == AUTH + "accounts:signInWithPassword":
                return self.sign_in(email, req.get("password") or "")
            if path == AUTH + "accounts:sendOobCode" and req.get("requestType") == "PASSWORD_RESET":
                return self.reset(email)
        return self.error("Not found", 404)

    def sign_in(self, email, password):
        if not email:
            return self.error("MISSING_EMAIL")
        if "@" not in email:
            return self.error("INVALID_EMAIL")
        if not password:
            return self.error("MISSING_PASSWORD")
        acc = self.kho.accounts.get(email.lower())
        if acc is None or acc["password"] != password:
            return self.error("INVALID_LOGIN_CREDENTIALS")
        if acc.get("disabled"):
            return self.error("USER_DISABLED")
        id_token, refresh = self.kho.cap_token(acc["email"].lower())
        self.send_json(200, {"kind": "identitytoolkit#VerifyPasswordResponse", "localId": acc["uid"],
                             "email": acc["email"], "idToken": id_token, "refreshToken": refresh,
                             "expiresIn": str(HET_HAN), "registered": True})

    def reset(self, email):
        if not email:
            return self.error("MISSING_EMAIL")
        acc = self.kho.accounts.get(email.lower())
        if acc is None:
            return self.error("EMAIL_NOT_FOUND")
        print(f"mail: to {acc['email']}: reset your password", flush=True)
        self.send_json(200, {"kind": "identitytoolkit#GetOobConfirmationCodeResponse", "email": acc["email"]})

    def refresh(self, form):
        if form.get("grant_type", [""])[0] != "refresh_token":
            return self.error("INVALID_GRANT_TYPE")
        token = form.get("refresh_token", [""])[0]
        if not token:
            return self.error("MISSING_REFRESH_TOKEN")
        email = self.kho.refresh_tokens.get(token)
        if email is None:
            return self.error("INVALID_REFRESH_TOKEN")
        acc = self.kho.accounts[email]
        if acc.get("disabled"):
            return self.error("USER_DISABLED")
        del self.kho.refresh_tokens[token]
        id_token, refresh = self.kho.cap_token(email)
        self.send_json(200, {"id_token": id_token, "refresh_token": refresh, "expires_in": str(HET_HAN),
                             "token_type": "Bearer", "user_id": acc["uid"], "project_id": "stub"})

    # ---- Realtime Database ----
    def database(self, method):
        path, q = self.url()
        kho = self.kho
        text = self.body()
        if not path.endswith(".json"):
            return self.error("Not found", 404)
        email = kho.id_tokens.get(q.get("auth", ""))
        if email is None or not kho.accounts[email].get("duocCapQuyen"):
            return self.send_json(401, {"error": "Permission denied"})
        parts = split_path(path[:-len(".json")])
        with kho.lock:
            try:
                value = json.loads(text) if text else None
            except ValueError:
                return self.send_json(400, {"error": "Invalid data; couldn't parse JSON object."})
            if method == "GET":
                return self.send_json(200, kho.get(parts))
            if method == "PUT":
                kho.set(parts, value)
            elif method == "PATCH":
                if not isinstance(value, dict):
                    return self.send_json(400, {"error": "Invalid data; couldn't parse JSON object."})
                for key, child in value.items():
                    kho.set(parts + split_path(key), child)
            elif method == "DELETE":
                kho.set(parts, None)
            kho.save()
            self.send_json(200, value)

    def do_GET(self):
        self.database("GET")

    def do_PUT(self):
        self.database("PUT")

    def do_PATCH(self):
        self.database("PATCH")

    def do_DELETE(self):
        self.database("DELETE")


def main():
    ap = argparse.ArgumentParser(description="Stand-in for Firebase Authentication and Realtime Database")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--accounts", required=True)
    ap.add_argument("--data")
    ap.add_argument("--tokens")
    a = ap.parse_args()
    Handler.kho = Kho(a.accounts, a.data, a.tokens)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print(f"port {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
