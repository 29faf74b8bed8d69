#!/usr/bin/env python3
"""Stands in for the game's relay server (TCP 15999 on the game server's host).

One request line per connection, answered the way the launcher's parsers read it:
AUTH, USERINFO, PING, PRESENCE, LIST_PRESENCE2, FRIENDS, FRIEND_REQ, FRIEND_RESP,
FRIEND_REMOVE, SUBMIT_REPORT, LIST_REPORTS, CHAT_SEND and CHAT_POLL. Accounts come from a
file of id|password|character|level|silk lines; everything else is kept in memory.

    python3 relay_stub.py --accounts accounts.txt [--host 127.0.0.1] [--port 15999]
"""
import argparse, hashlib, socketserver, threading, time

lock = threading.Lock()
accounts = {}    # id.lower() -> (id, md5, char, lv, silk)
presence = {}    # id.lower() -> (id, status, activity, seen)
friends = set()  # frozenset({a, b}) of lower ids
requests = set() # (from.lower(), to.lower())
reports = []     # (id, reporter, suspect, category, status, time, details)
chat = []        # (id, from, to, time, text)


def name(uid):
    a = accounts.get(uid.lower())
    return a[0] if a else uid


def profile(a):
    return "AUTH_OK|char=%s|lv=%s|silk=%s|online=%d" % (a[2], a[3], a[4], int(a[0].lower() in presence))


def answer(line):
    p = line.split("|")
    cmd, me = p[0], (p[1] if len(p) > 1 else "")
    lo = me.lower()
    if cmd == "AUTH" and len(p) >= 3:
        a = accounts.get(lo)
        return profile(a) if a and a[1] == p[2].lower() else "AUTH_ERR|bad_credentials"
    if cmd == "USERINFO":
        a = accounts.get(lo)
        return profile(a) if a else "AUTH_ERR|no_user"
    if cmd == "PING":
        return "PONG"
    if cmd == "PRESENCE" and len(p) >= 4:
        presence[lo] = (name(me), p[2], p[3], time.time())
        return "OK"
    if cmd == "LIST_PRESENCE2":
        now = time.time()
        return ["USER|%s|%s|%s" % r[:3] for r in presence.values() if now - r[3] < 30] + ["END"]
    if cmd == "FRIENDS":
        rows = []
        for f in friends:
            if lo in f:
                other = next(iter(f - {lo}), lo)
                r = presence.get(other)
                rows.append("USER|%s|%s|%s" % (name(other), r[1] if r else "Çevrimdışı", r[2] if r else ""))
        rows += ["REQ_IN|" + name(a) for a, b in requests if b == lo]
        rows += ["REQ_OUT|" + name(b) for a, b in requests if a == lo]
        return rows + ["END"]
    if cmd == "FRIEND_REQ" and len(p) >= 3:
        other = p[2].lower()
        if frozenset({lo, other}) in friends:
            return "FRIEND_ALREADY"
        if (other, lo) in requests:  # a crossing request makes them friends
            requests.discard((other, lo))
            friends.add(frozenset({lo, other}))
            return "FRIEND_OK"
        requests.add((lo, other))
        return "FRIEND_REQ_OK"
    if cmd == "FRIEND_RESP" and len(p) >= 4:
        other = p[2].lower()
        requests.discard((other, lo))
        if p[3] == "accept":
            friends.add(frozenset({lo, other}))
        return "FRIEND_RESP_OK"
    if cmd == "FRIEND_REMOVE" and len(p) >= 3:
        friends.discard(frozenset({lo, p[2].lower()}))
        return "OK"
    if cmd == "SUBMIT_REPORT" and len(p) >= 5:
        rid = len(reports) + 1
        reports.append((str(rid), me, p[2], p[3], "Açık", time.strftime("%Y-%m-%d %H:%M"), "|".join(p[4:])))
        return "REPORT_OK|id=%d" % rid
    if cmd == "LIST_REPORTS":
        return ["REPORT|#%s|%s|%s|%s|%s|%s" % (r[0], r[2], r[3], r[4], r[5], r[6]) for r in reports if r[1].lower() == lo] + ["END"]
    if cmd == "CHAT_SEND" and len(p) >= 4:
        cid = len(chat) + 1
        chat.append((cid, me, p[2], time.strftime("%H:%M"), "|".join(p[3:])))
        return "CHAT_OK|id=%d" % cid
    if cmd == "CHAT_POLL" and len(p) >= 3:
        after = int(p[2]) if p[2].isdigit() else 0
        seen = lambda c: c[2] == "*" or c[2].startswith("#") or lo in (c[1].lower(), c[2].lower())
        return ["MSG|%d|%s|%s|%s|%s" % c for c in chat if c[0] > after and seen(c)] + ["END"]
    return "ERR|unknown"


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        line = self.rfile.readline().decode("utf-8", "replace").strip()
        with lock:
            out = answer(line)
        for l in (out if isinstance(out, list) else [out]):
            self.wfile.write((l + "\r\n").encode("utf-8"))


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--accounts", required=True)
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=15999)
    a = ap.parse_args()
    for l in open(a.accounts, encoding="utf-8"):
        f = l.strip().split("|")
        if len(f) >= 5 and not l.startswith("#"):
            accounts[f[0].lower()] = (f[0], hashlib.md5(f[1].encode("utf-8")).hexdigest(), f[2], f[3], f[4])
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer((a.host, a.port), Handler) as srv:
        print("relay stub on %s:%d" % (a.host, a.port), flush=True)
        srv.serve_forever()


if __name__ == "__main__":
    main()
