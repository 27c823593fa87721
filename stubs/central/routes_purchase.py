"""Routes of part purchase on the central stand-in: purchase-order reply links and the goods-receiving
client.

Not the vendor's server: a small local replacement.
- /o/pc/create, /o/pc/reissue, /o/pc/close, /o/pc/replies, /o/pc/ack (PurchaseOrderLink, signed like
  every /…/pc/ call: X-Install-Id, X-Timestamp, X-Signature over timestamp + "\\n" + body). An order is
  kept per install and per ref (date|partner); sending the same ref again updates it and keeps its id
  (its items' version "ver" goes up when the items change). routes_orders' /o/pc/sales-* show it to a
  supplier PC of its vendor_biz and add that PC's replies.
- /o/r/<order_id> is the supplier's side of the link: GET ?pin= shows the order, POST {pin, items:
  [{k, qty, price, soldout}], memo} sends a reply, which /o/pc/replies then hands to the PC until it
  is acknowledged.
- /q/api/view (POST {k}) gives a shared slip by its view token, as /q/pc/view (signed {rid, slip})
  kept it; GET /s/<token>/data gives a published statement (routes_core keeps those) in the shape the
  buyer's slip import reads.
- /recv/<code> (GET) gives the receiving document a phone kept under a 6-digit code (put there by
  POST /recv/<code> with the document JSON); /recv/log records a use; /recv/hello is the receiving
  trial, and this stand-in grants none: it always answers that the trial has ended.
"""
import hmac
import secrets
import time


def _installs():
    return STATE.setdefault("core", {"installs": {}, "published": {}})["installs"]


def _orders():
    return STATE.setdefault("po_orders", {})


def _base(req):
    return "http://" + (req.headers.get("Host") or "127.0.0.1")


def _link(req, order_id):
    return _base(req) + "/o/r/" + order_id


def _signed(fn):
    def wrapped(req):
        iid = signed_install(req)
        if iid is None:
            return 401, {"ok": False, "detail": "bad_signature"}
        return fn(req, iid)
    return wrapped


@_signed
def _create(req, iid):
    body = req.json()
    ref = str(body.get("ref") or "")
    if not ref or not body.get("items"):
        return 400, {"ok": False, "detail": "empty_order"}
    with LOCK:
        same = next((o for o in _orders().values() if o["install"] == iid and o["ref"] == ref and not o["closed"]), None)
        if same is not None:
            if same["order"].get("items") != body.get("items"):
                same["ver"] = same.get("ver", 1) + 1
            same["order"] = body
            return 200, {"order_id": same["id"], "link": _link(req, same["id"]), "pin": same["pin"], "reused": True}
        oid = "po" + secrets.token_hex(6)
        _orders()[oid] = {"id": oid, "install": iid, "ref": ref, "order": body, "pin": "%04d" % secrets.randbelow(10000),
                          "closed": False, "replies": [], "acked": 0, "ver": 1}
    return 200, {"order_id": oid, "link": _link(req, oid), "pin": _orders()[oid]["pin"], "reused": False}


def _own(iid, body):
    o = _orders().get(str(body.get("order_id") or ""))
    return o if o is not None and o["install"] == iid else None


@_signed
def _reissue(req, iid):
    o = _own(iid, req.json())
    if o is None:
        return 404, {"ok": False, "detail": "unknown_order"}
    with LOCK:
        o["pin"] = "%04d" % secrets.randbelow(10000)
    return 200, {"ok": True, "link": _link(req, o["id"]), "pin": o["pin"]}


@_signed
def _close(req, iid):
    body = req.json()
    o = _own(iid, body)
    if o is None:
        return 404, {"ok": False, "detail": "unknown_order"}
    with LOCK:
        o["closed"] = bool(body.get("closed"))
    return 200, {"ok": True, "closed": o["closed"]}


@_signed
def _replies(req, iid):
    out = []
    for o in list(_orders().values()):
        if o["install"] != iid or not o["replies"] or o["replies"][-1]["rev"] <= o["acked"]:
            continue
        latest = o["replies"][-1]
        out.append(dict(latest, order_id=o["id"], order_date=o["order"].get("order_date", "")))
    return 200, {"ok": True, "replies": out}


@_signed
def _ack(req, iid):
    body = req.json()
    o = _own(iid, body)
    if o is None:
        return 404, {"ok": False, "detail": "unknown_order"}
    with LOCK:
        o["acked"] = max(o["acked"], int(body.get("rev") or 0))
    return 200, {"ok": True}


def _supplier(req):
    """The supplier's page of a link: GET shows the order, POST sends the reply (both need the PIN)."""
    o = _orders().get(req.path[len("/o/r/"):].strip("/"))
    body = req.json() if req.method == "POST" else {}
    pin = str(body.get("pin") or req.query.get("pin") or "")
    if o is None:
        return 404, {"ok": False, "detail": "unknown_order"}
    if not hmac.compare_digest(pin, o["pin"]):
        return 403, {"ok": False, "detail": "wrong_pin"}
    if req.method == "GET":
        return 200, {"ok": True, "order": o["order"], "closed": o["closed"], "replies": len(o["replies"])}
    if o["closed"]:
        return 409, {"ok": False, "detail": "closed"}
    asked = {str(i.get("k")): i for i in o["order"].get("items") or []}
    items = []
    for line in body.get("items") or []:
        k = str(line.get("k") or "")
        src = asked.get(k, {})
        items.append({"k": k, "name": line.get("name") or src.get("name", ""), "spec": line.get("spec") or src.get("spec", ""),
                      "unit": line.get("unit") or src.get("unit", ""), "qty": line.get("qty"), "price": line.get("price"),
                      "soldout": bool(line.get("soldout")), "memo": line.get("memo") or ""})
    with LOCK:
        reply = {"rev": len(o["replies"]) + 1, "items": items, "memo": str(body.get("memo") or ""), "at": time.time(),
                 "ver": o.get("ver", 1)}
        o["replies"].append(reply)
    return 200, {"ok": True, "rev": reply["rev"]}


def _views():
    return STATE.setdefault("q_views", {})


@_signed
def _view_put(req, iid):
    """Keeps a sale slip under a view token: 16 hex of the rid, then 12 URL-safe characters."""
    body = req.json()
    rid = str(body.get("rid") or "")
    if len(rid) != 16 or any(c not in "0123456789abcdef" for c in rid):
        rid = secrets.token_hex(8)
    k = rid + secrets.token_urlsafe(9)[:12]
    with LOCK:
        for old in [key for key, v in _views().items() if v["rid"] == rid]:
            del _views()[old]
        _views()[k] = {"rid": rid, "slip": body.get("slip") or {}, "install": iid}
    return 200, {"ok": True, "rid": rid, "view": "https://slipbook.example/q/v#" + k}


def _view_get(req):
    v = _views().get(str(req.json().get("k") or ""))
    if v is None:
        return 404, {"ok": False, "detail": "not_found"}
    slip = v["slip"]
    store = _installs().get(v["install"], {}).get("pc_name", "")
    return 200, {"store": store, "no": slip.get("no", ""), "at": slip.get("at", ""), "total": slip.get("total", 0),
                 "lines": slip.get("lines") or [], "to": slip.get("to", "")}


def _slip_data(item):
    """A statement kept by routes_core (/p/pc/publish), in the shape SlipImport reads for /s/ links."""
    t = item["table"]
    meta = t.get("meta") or {}
    return 200, {"meta": meta, "store_name": meta.get("supplier", ""), "proof_code": item["proof"],
                 "sale_date": t.get("date", ""), "total": t.get("total", 0), "items": t.get("rows") or []}


STATE["slip_data"] = _slip_data


def _recv(req):
    code = req.path[len("/recv/"):].strip("/")
    docs = STATE.setdefault("recv_docs", {})
    if req.method == "POST":
        if not (code.isdigit() and len(code) == 6):
            return 400, {"ok": False, "detail": "code"}
        with LOCK:
            docs[code] = req.body.decode("utf-8")
        return 200, {"ok": True}
    doc = docs.get(code)
    return (200, doc.encode("utf-8"), "application/json; charset=utf-8") if doc is not None else (404, {"ok": False, "detail": "unknown_code"})


def _hello(req):
    body = req.json()
    first = STATE.setdefault("recv_first_seen", {}).setdefault(str(body.get("install_id") or ""), time.strftime("%Y-%m-%d"))
    return 200, {"days_left": 0, "expired": True, "first_seen": first}


def _log(req):
    with LOCK:
        STATE.setdefault("recv_log", []).append(req.json())
    return 200, {"ok": True}


ROUTES = {
    ("POST", "/o/pc/create"): _create,
    ("POST", "/o/pc/reissue"): _reissue,
    ("POST", "/o/pc/close"): _close,
    ("POST", "/o/pc/replies"): _replies,
    ("POST", "/o/pc/ack"): _ack,
    ("POST", "/recv/hello"): _hello,
    ("POST", "/recv/log"): _log,
    ("POST", "/q/api/view"): _view_get,
}
PREFIX_ROUTES = [
    ("POST", "/q/pc/view", _view_put),
    ("GET", "/o/r/", _supplier),
    ("POST", "/o/r/", _supplier),
    ("GET", "/recv/", _recv),
    ("POST", "/recv/", _recv),
]
