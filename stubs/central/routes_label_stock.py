"""Routes of part label_stock on the central stand-in: the tablet warehouse board (/t/pc/...). The stock-area
sync with the phone order board (/o/pc/m/stock) is in routes_orders, beside the board.

Not the vendor's server. State is kept per install id (header X-Install-Id). The tablet side
of the board is the tablet's own web page, which this stand-in does not serve; POST /t/tab/record
with {"link", "pin", "kind", "pid", "partner", "lines": [{"k", "qty"}], "day"} stands in for a tablet
writing one record, so the PC's pull has something to fetch.
"""
import secrets as _secrets
import time as _time


def _board(req):
    pc = (req.headers.get("X-Install-Id") or "").strip() or "anonymous"
    boards = STATE.setdefault("fresh_boards", {})
    b = boards.setdefault(pc, {"on": False, "link": "", "pin": "", "code": "", "master": {"partners": [], "items": []},
                               "rev": 0, "warehouses": [], "stock": {}, "prices": None, "events": [], "seq": 0})
    return boards[b] if isinstance(b, str) else b  # a paired PC keeps the install id of the board it joined


def _master_out(b):
    return {"master": b["master"], "master_rev": str(b["rev"])}


def setup(req):
    with LOCK:
        b = _board(req)
        b.update(on=True, link="http://127.0.0.1/t/" + _secrets.token_hex(6), pin="%06d" % _secrets.randbelow(1000000),
                 code=_secrets.token_hex(3).upper())
        return 200, {"ok": True, "link": b["link"], "pin": b["pin"], "code": b["code"], **_master_out(b)}


def pair(req):
    code = str(req.json().get("code") or "").upper()
    with LOCK:
        for owner, b in STATE.setdefault("fresh_boards", {}).items():
            if isinstance(b, dict) and b["on"] and b["code"] == code:
                mine = _board(req)
                if mine is not b:
                    STATE["fresh_boards"][(req.headers.get("X-Install-Id") or "").strip() or "anonymous"] = owner
                return 200, {"ok": True, "link": b["link"], "pin": b["pin"], **_master_out(b)}
    return 404, {"ok": False, "detail": "태블릿 글자를 찾지 못했습니다."}


def off(req):
    with LOCK:
        b = _board(req)
        b.update(on=False, link="", pin="", code="")
        return 200, {"ok": True}


def master(req):
    body = req.json()
    with LOCK:
        b = _board(req)
        if body.get("replace") and str(body.get("rev") or "") not in ("", str(b["rev"])):
            return 409, {"ok": False, "detail": "명단이 그 사이 바뀌었습니다. 다시 열어 주세요."}
        b["master"] = {"partners": list(body.get("partners") or []), "items": list(body.get("items") or [])}
        b["rev"] += 1
        return 200, {"ok": True, **_master_out(b)}


def warehouses(req):
    body = req.json()
    with LOCK:
        b = _board(req)
        if body.get("save"):
            b["warehouses"] = [{"wid": str(w.get("wid")), "name": str(w.get("name"))} for w in body.get("warehouses") or []]
            b["rev"] += 1
        out = [{"wid": w["wid"], "name": w["name"], "stock": sum(b["stock"].get(w["wid"], {}).values())} for w in b["warehouses"]]
        return 200, {"ok": True, "warehouses": out, **_master_out(b)}


def stock(req):
    body = req.json()
    with LOCK:
        b = _board(req)
        if body.get("save"):
            for w in body.get("counts") or []:
                sheet = b["stock"].setdefault(str(w.get("wid")), {})
                for line in w.get("lines") or []:
                    sheet[str(line.get("k"))] = float(line.get("qty") or 0)
        return 200, {"ok": True, "items": b["master"]["items"], "warehouses": b["warehouses"], "stock": b["stock"]}


def prices(req):
    with LOCK:
        _board(req)["prices"] = req.json()
        return 200, {"ok": True}


def pull(req):
    cursor = int(req.json().get("cursor") or 0)
    with LOCK:
        b = _board(req)
        events = [e for e in b["events"] if e["seq"] > cursor][:500]
        return 200, {"ok": True, "events": events, "cursor": events[-1]["seq"] if events else cursor, **_master_out(b)}


def tablet_record(req):
    body = req.json()
    with LOCK:
        for b in STATE.setdefault("fresh_boards", {}).values():
            if isinstance(b, dict) and b["on"] and body.get("link") == b["link"] and str(body.get("pin")) == b["pin"]:
                b["seq"] += 1
                names = {i.get("k"): i for i in b["master"]["items"]}
                lines = [{"k": l.get("k"), "name": names.get(l.get("k"), {}).get("name", ""), "unit": names.get(l.get("k"), {}).get("unit", ""),
                          "qty": l.get("qty")} for l in body.get("lines") or []]
                event = {"id": _secrets.token_hex(8), "seq": b["seq"], "day": body.get("day") or _time.strftime("%Y-%m-%d"),
                         "kind": body.get("kind") or "take", "pid": body.get("pid") or "", "partner": body.get("partner") or "",
                         "ret_mode": body.get("ret_mode") or "", "lines": lines, "cancelled": False, "at": int(_time.time())}
                b["events"].append(event)
                return 200, {"ok": True, "seq": b["seq"]}
    return 403, {"ok": False, "detail": "링크나 PIN이 맞지 않습니다."}


ROUTES = {
    ("POST", "/t/pc/setup"): setup,
    ("POST", "/t/pc/pair"): pair,
    ("POST", "/t/pc/off"): off,
    ("POST", "/t/pc/master"): master,
    ("POST", "/t/pc/warehouses"): warehouses,
    ("POST", "/t/pc/stock"): stock,
    ("POST", "/t/pc/prices"): prices,
    ("POST", "/t/pc/pull"): pull,
    ("POST", "/t/tab/record"): tablet_record,
}
