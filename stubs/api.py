#!/usr/bin/env python3
"""Stand-in for the community web API (not the real service): `python3 stubs/api.py PORT`.

Serves on 127.0.0.1 only, state in memory, the routes the launcher calls:
GET /api/app/home?steamid=S, GET /avatar.png, POST /api/voice/login, GET /api/voice?uid=U and
POST /api/voice {"action", "uid", ...}."""
import json, os, random, re, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

USERS = {"76561198000000001": ("Alice", 120), "76561198000000002": ("Bob", 35)}
ADMINS = {"76561198000000009"}
MODES = [("man10", "满十开打", "10 人满十 · 正式比赛规则", "de_mirage", 10, "127.0.0.1:27015"),
         ("ze", "ZE 僵尸逃跑", "人类守点 · 僵尸推进", "ze_atix_panic", 64, "127.0.0.1:27016"),
         ("hextech", "海克斯大乱斗", "随机卡牌与英雄技能", "de_dust2", 20, "127.0.0.1:27017")]
SPEC_MAX = 6
AVATAR = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "avatar.png"), "rb").read()

lock = threading.Lock()
members = {}       # uid -> steamid, in order of joining
seats = [None] * 10
kicked = set()
room = {"host": None, "live": False, "issued": 0, "in_match": set()}


def name_of(steamid):
    return USERS.get(steamid, ("玩家" + steamid[-4:], 0))[0]


def seat_of(uid):
    return seats.index(uid) if uid in seats else None


def snapshot(uid):
    sid = members.get(uid, "")
    seat = seat_of(uid)
    host = room["host"]
    is_host, is_admin = uid == host, sid in ADMINS
    specs = [{"uid": u, "name": name_of(s), "steamid": s} for u, s in members.items() if u not in seats]
    return {"seats": [{"online": u is not None, "name": name_of(members[u]) if u else "", "uid": u or "",
                       "steamid": members[u] if u else ""} for u in seats],
            "spectators": specs, "spec_count": len(specs), "spec_max": SPEC_MAX,
            "host": {"uid": host or "", "name": name_of(members[host]) if host else ""},
            "match": {"live": room["live"], "issued": room["issued"]},
            "me": {"seat": seat, "in_match": uid in room["in_match"], "is_host": is_host,
                   "is_admin": is_admin, "can_manage": is_host or is_admin}}


def remove(uid):
    """Takes a member out of the room; the host passes to the next member."""
    members.pop(uid, None)
    if uid in seats:
        seats[seats.index(uid)] = None
    room["in_match"].discard(uid)
    if room["host"] == uid:
        room["host"] = next(iter(members), None)


def login(req):
    uid, code = str(req.get("uid", "")), str(req.get("code", ""))
    if not uid or not re.fullmatch(r"7656119\d{10}", code):
        return {"ok": False, "error": "SteamID 无效，请先登录 Steam"}
    for old, s in list(members.items()):
        if s == code and old != uid:
            # The same account from another client takes the earlier one's place.
            members[uid] = code
            if old in seats:
                seats[seats.index(old)] = uid
            if old in room["in_match"]:
                room["in_match"].add(uid)
            if room["host"] == old:
                room["host"] = uid
            remove(old)
            kicked.add(old)
    if uid not in members:
        if len([u for u in members if u not in seats]) >= SPEC_MAX:
            return {"ok": False, "error": "观战席已满"}
        members[uid] = code
        kicked.discard(uid)
    if room["host"] is None:
        room["host"] = uid
    return dict(ok=True, **snapshot(uid))


def action(req):
    uid, act = str(req.get("uid", "")), req.get("action")
    if uid not in members:
        return {"ok": False, "error": "未登录房间"}
    manage = uid == room["host"] or members[uid] in ADMINS
    seat = req.get("seat")
    seat = seat if isinstance(seat, int) and 0 <= seat < 10 else None
    err = None
    if act == "autoseat":
        if seat_of(uid) is None:
            if None in seats:
                seats[seats.index(None)] = uid
            else:
                err = "麦位已满"
    elif act == "seat":
        if seat is None or seats[seat] is not None:
            err = "该麦位已有人"
        else:
            if uid in seats:
                seats[seats.index(uid)] = None
            seats[seat] = uid
    elif act == "leave":
        if room["live"] and uid in room["in_match"]:
            err = "对局进行中，不能下麦"
        elif uid in seats:
            seats[seats.index(uid)] = None
    elif act == "logout":
        remove(uid)
    elif act in ("shuffle", "kick", "fill", "start", "stop") and not manage:
        err = "只有房主或管理员可以操作"
    elif act == "shuffle":
        random.shuffle(seats)
    elif act == "kick":
        target = seats[seat] if seat is not None else None
        if target is None:
            err = "该麦位没有玩家"
        else:
            seats[seat] = None
            if req.get("boot"):
                remove(target)
                kicked.add(target)
    elif act == "fill":
        target = str(req.get("target", ""))
        if seat is None or seats[seat] is not None:
            err = "该麦位已有人"
        elif target not in members or target in seats:
            err = "该玩家不在观战席"
        else:
            seats[seat] = target
    elif act == "start":
        if room["live"]:
            err = "比赛已在进行"
        else:
            room["in_match"] = {u for u in seats if u}
            room.update(live=True, issued=len(room["in_match"]))
    elif act == "stop":
        if not room["live"]:
            err = "比赛未开始"
        else:
            room.update(live=False, issued=0, in_match=set())
    else:
        err = "未知操作"
    return dict(ok=err is None, **({"error": err} if err else {}), **snapshot(uid))


def home(steamid):
    seated = len([u for u in seats if u])
    modes = [{"id": i, "label": label, "desc": desc, "online": True, "map": m,
              "players": seated if i == "man10" else 0, "max": mx, "address": addr}
             for i, label, desc, m, mx, addr in MODES]
    name, balance = USERS.get(steamid, (name_of(steamid), 0))
    return {"ok": True, "user": {"name": name, "balance": balance, "avatar": "/avatar.png"}, "modes": modes}


class Handler(BaseHTTPRequestHandler):
    def send(self, body, ctype="application/json; charset=utf-8", code=200):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        with lock:
            if u.path == "/api/app/home":
                return self.send(home(q.get("steamid", "")))
            if u.path == "/avatar.png":
                return self.send(AVATAR, "image/png")
            if u.path == "/api/voice":
                uid = q.get("uid", "")
                if uid in kicked:
                    kicked.discard(uid)
                    return self.send({"kicked": True})
                return self.send(dict(ok=uid in members, **snapshot(uid)))
        self.send({"ok": False, "error": "not found"}, code=404)

    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            return self.send({"ok": False, "error": "bad json"}, code=400)
        with lock:
            if self.path == "/api/voice/login":
                return self.send(login(req))
            if self.path == "/api/voice":
                return self.send(action(req))
        self.send({"ok": False, "error": "not found"}, code=404)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
