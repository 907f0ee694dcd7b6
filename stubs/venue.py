#!/usr/bin/env python3
"""Stand-in for the LMAX trading venue, served to the LMAX API stand-in (stubs/LmaxApi).

Usage: python3 stubs/venue.py PORT [DATA]   (DATA: accounts and instruments, default stubs/venue.json)

Serves on 127.0.0.1:PORT and prints a line for each request. Every request is a form-encoded
POST, every answer plain text; a refusal is an HTTP error whose body is the message. The market
side sets an instrument's best bid and ask and sends the order book event to every session
subscribed to it (leave bid or ask empty for a one-sided book):

    curl -d 'symbol=EURUSD&bid=1.1012&ask=1.1014' http://127.0.0.1:PORT/quote
"""
import json
import os
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

DATA = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "venue.json")
with open(DATA) as f:
    data = json.load(f)
sessions = {}  # session id -> account id, subscriptions and its waiting events
changed = threading.Condition()


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def instrument(**match):
    for i in data["instruments"]:
        if all(str(i[k]) == str(v) for k, v in match.items()):
            return i
    raise Refused(400, "Unknown instrument")


def login(f):
    for a in data["accounts"]:
        if (a["user"], a["password"], a["product"]) == (f.get("user"), f.get("password"), f.get("product")):
            sid = uuid.uuid4().hex
            sessions[sid] = {"account": a["id"], "heartbeat": False, "books": set(), "events": []}
            return f"{sid} {a['id']}"
    raise Refused(403, "Invalid username, password or product")


def session(f):
    if f.get("session") not in sessions:
        raise Refused(404, "Unknown session")
    return sessions[f["session"]]


def subscribe(f):
    s = session(f)
    if "heartbeat" in f:
        s["heartbeat"] = True
    else:
        s["books"].add(instrument(id=f.get("instrument"))["id"])
    return ""


def search(f):
    session(f)
    query = f.get("query", "").upper()
    return "".join(f"{i['id']} {i['name']}\n" for i in data["instruments"] if query in i["name"].upper())


def heartbeat(f):
    s = session(f)
    if s["heartbeat"]:
        s["events"].append(f"heartbeat {f.get('token')}")
        changed.notify_all()
    return ""


def events(f):
    # Waits up to half a second for events, so that the stream's Stop takes effect promptly.
    changed.wait_for(lambda: session(f)["events"], 0.5)
    s = session(f)
    lines, s["events"] = s["events"], []
    return "".join(line + "\n" for line in lines)


def logout(f):
    session(f)
    del sessions[f["session"]]
    changed.notify_all()
    return ""


def quote(f):
    i = instrument(name=f.get("symbol"))
    event = f"book {i['id']} {f.get('bid') or '-'} {f.get('ask') or '-'}"
    reached = [s for s in sessions.values() if i["id"] in s["books"]]
    for s in reached:
        s["events"].append(event)
    changed.notify_all()
    return f"{len(reached)}\n"


ROUTES = {"/login": login, "/subscribe": subscribe, "/search": search, "/heartbeat": heartbeat,
          "/events": events, "/logout": logout, "/quote": quote}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        f = {k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}
        status, answer = 200, ""
        try:
            if self.path not in ROUTES:
                raise Refused(404, "Unknown request")
            with changed:
                answer = ROUTES[self.path](f)
        except Refused as e:
            status, answer = e.status, str(e)
        shown = " ".join(f"{k}={v}" for k, v in f.items() if k != "password")
        sys.stdout.write(f"{self.path} {shown} -> {status} {answer.strip()}\n")
        sys.stdout.flush()
        payload = answer.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer.daemon_threads = True
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
