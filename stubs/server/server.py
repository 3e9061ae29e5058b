#!/usr/bin/env python3
"""Stand-in for the EvtaNix game server: the HTTP API the launcher talks to.

Not the real server: a small one that answers every endpoint the launcher
calls (src/Api.cs, Updater, Crashes) from a data file, so
the launcher's own code can run here. It reads the data file again on every
request, so maintenance, the queue or gameOnline can be switched while the
launcher runs. Login tickets and tickets sent live in memory. Each
request's payload is printed, agreement answers and crash reports with them.

    python3 stubs/server/server.py --port 8765 [--data FILE] [--files DIR] [--launcher FILE]
"""
import argparse
import hashlib
import json
import os
import secrets
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
KINDS = {"3": "bug", "4": "suggestion", "5": "account support", "6": "ban appeal", "7": "payment support"}
DAY = 24 * 3600

args = None
lock = threading.Lock()
sessions = {}        # login ticket -> account email
tickets = []         # tickets sent, as MY TICKETS lists them, with the account's email
last_ticket = {}     # email -> when a banned account last sent a ticket
answered = {}        # ticket id -> when the server first saw its answer in the data file


def data():
    with open(args.data, encoding="utf-8") as f:
        return json.load(f)


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def account(d, email):
    return next((a for a in d["accounts"] if a["email"].lower() == (email or "").lower()), None)


def ticket_wait(acc):
    if not acc.get("banned"):
        return 0
    return max(0, int(last_ticket.get(acc["email"], 0) + DAY - time.time()))


def play_state(d, acc):
    """What login and info both say about the account's right to play."""
    st = d["status"]
    out = {"maintenance": st.get("maintenance", False), "maintenanceText": st.get("maintenanceText", ""),
           "canPlay": not st.get("maintenance", False),
           "ticketWait": ticket_wait(acc)}
    if acc.get("banned"):
        out["banned"] = acc["banned"]
    return out


def manifest(d):
    files = []
    root = args.files
    if root and os.path.isdir(root):
        for base, _, names in os.walk(root):
            for n in sorted(names):
                full = os.path.join(base, n)
                rel = os.path.relpath(full, root).replace(os.sep, "/")
                files.append({"path": rel, "size": os.path.getsize(full), "sha256": sha256(full)})
    m = {"version": d.get("gameVersion", ""), "exe": d.get("gameExe", "EvtaNix.exe"), "files": files,
         "launcherVersion": "", "launcherHash": ""}
    if args.launcher and os.path.isfile(args.launcher):
        m["launcherVersion"] = d.get("launcherVersion", "")
        m["launcherHash"] = sha256(args.launcher)
    return m


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *a):
        pass

    def send(self, obj, code=200):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        # This server closes every connection after its answer; saying so keeps
        # Mono's HttpClient from sending the next request down the closed one.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def send_file(self, path):
        if not path or not os.path.isfile(path):
            return self.send({"error": "no such file"}, 404)
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(path)))
        self.send_header("Connection", "close")
        self.end_headers()
        with open(path, "rb") as f:
            while True:
                block = f.read(64 << 10)
                if not block:
                    break
                self.wfile.write(block)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        print("GET", url.path, json.dumps(q), flush=True)
        d = data()
        with lock:
            email = sessions.get(q.get("ticket", ""))
            acc = account(d, email)
            if url.path == "/api/status":
                return self.send(d["status"])
            if url.path == "/api/news":
                return self.send({"updates": d.get("news", [])})
            if url.path == "/api/launcher/info":
                return self.send(self.info(d, acc))
            if url.path == "/api/launcher/nda":
                if acc is None:
                    return self.send({"ok": False, "error": "Log in again."})
                text = d["nda"]
                name = acc.get("character", {}).get("name") or acc["accountId"]
                return self.send({"ok": True, "text": text, "hash": hashlib.sha256(text.encode()).hexdigest(), "name": name})
            if url.path == "/api/launcher/tickets":
                if acc is None:
                    return self.send({"ok": False, "error": "Log in again."})
                return self.send({"ok": True, "tickets": self.tickets_of(d, acc)})
            if url.path == "/api/launcher/manifest":
                return self.send(manifest(d))
            if url.path.startswith("/api/launcher/files/"):
                rel = unquote(url.path[len("/api/launcher/files/"):])
                full = os.path.realpath(os.path.join(args.files or "", rel))
                inside = args.files and full.startswith(os.path.realpath(args.files) + os.sep)
                return self.send_file(full if inside else None)
            if url.path == "/api/launcher/download":
                return self.send_file(args.launcher)
        self.send({"error": "not found"}, 404)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        print("POST", self.path, json.dumps(body), flush=True)
        d = data()
        with lock:
            if self.path == "/api/login":
                return self.send(self.login(d, body))
            if self.path == "/api/email/resend":
                acc = account(d, body.get("email"))
                if acc is not None and acc.get("verified") is False:
                    return self.send({"message": "We sent a new confirm link to " + acc["email"] + "."})
                return self.send({"error": "There is no unconfirmed account with that email."})
            acc = account(d, sessions.get(body.get("ticket", "")))
            if self.path == "/api/launcher/nda":
                current = hashlib.sha256(d["nda"].encode()).hexdigest()
                if acc is None:
                    return self.send({"ok": False, "error": "Log in again."})
                if body.get("hash") != current:
                    return self.send({"ok": False, "error": "The agreement changed. Read it again."})
                return self.send({"ok": True})
            if self.path == "/api/launcher/ticket":
                if acc is None:
                    return self.send({"ok": False, "error": "Log in again."})
                wait = ticket_wait(acc)
                if wait > 0:
                    return self.send({"ok": False, "error": "You can send one ticket every 24 hours.", "wait": wait})
                tickets.append({"email": acc["email"], "id": 100 + len(tickets) + 1,
                                "kind": KINDS.get(str(body.get("kind")), "other"), "time": int(time.time()),
                                "status": "open", "message": body.get("message", ""), "crash": body.get("crash", "")})
                if acc.get("banned"):
                    last_ticket[acc["email"]] = time.time()
                return self.send({"ok": True, "wait": ticket_wait(acc)})
            if self.path == "/api/launcher/crash":
                return self.send({"ok": True})
        self.send({"error": "not found"}, 404)

    def login(self, d, body):
        acc = account(d, body.get("email"))
        if acc is None or acc["password"] != body.get("password"):
            return {"ok": False, "error": "Wrong email or password."}
        if acc.get("verified") is False:
            return {"ok": False, "unverified": True, "error": "Confirm your email first: open the link we sent you."}
        if acc.get("refused"):
            return {"ok": False, "banned": True, "error": "This account is banned.", "reason": acc["refused"]}
        ticket = secrets.token_hex(16)
        sessions[ticket] = acc["email"]
        out = {"ok": True, "accountId": acc["accountId"], "ticket": ticket, "gameServer": d["gameServer"]}
        if acc.get("character"):
            out["character"] = acc["character"]
        out.update(play_state(d, acc))
        return out

    def info(self, d, acc):
        st = d["status"]
        now = int(time.time())
        out = {"maintenance": st.get("maintenance", False), "maintenanceText": st.get("maintenanceText", ""),
               "maintenanceWaiting": st.get("maintenanceWaiting", False),
               "events": [{"time": now + e["in"], "what": e["what"]} for e in d.get("events", [])],
               "control": d.get("control")}
        if acc is not None:
            out["signedIn"] = True
            out.update(play_state(d, acc))
            if acc.get("character"):
                me = {"rank": 1, "aoe": 0, "certs": 0, "streak": 0, "boardKnown": False, "claimedToday": False,
                      "dayResetIn": DAY - now % DAY, "friends": 0, "friendsOnline": []}
                me.update(acc["character"])
                me.update(acc.get("me", {}))
                out["me"] = me
        return out

    def tickets_of(self, d, acc):
        now = int(time.time())
        answers = d.get("answers", {})
        mine = [dict(t) for t in d.get("tickets", []) + tickets if t["email"] == acc["email"]]
        for t in mine:
            text = answers.get(str(t["id"]))
            if text and not t.get("answer"):
                t["answer"] = text
                t["answerTime"] = answered.setdefault(t["id"], now)
                t["status"] = "answered"
            t.pop("email")
            t.pop("crash", None)
        return sorted(mine, key=lambda t: -t["id"])


def main():
    global args
    p = argparse.ArgumentParser(description="Stand-in for the EvtaNix game server.")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--data", default=os.path.join(HERE, "data.json"))
    p.add_argument("--files", default=os.path.join(HERE, "..", "game", "bin", "Debug", "net48"),
                   help="the game files to serve (default: the game stand-in's build output)")
    p.add_argument("--launcher", help="a launcher exe to offer as the self-update")
    args = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("EvtaNix server stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
