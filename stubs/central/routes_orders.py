"""Routes of part orders on the central stand-in.

Not the vendor's server: a small local replacement, every PC call signed like the
other /…/pc/ routes (X-Install-Id, X-Timestamp, X-Signature over timestamp + "\\n" + body).

- /x/pc/* — statements between two ledgers (TradeLink): a PC tells its business number in state/send/
  inbox; a statement sent to a number goes to the PCs that receive under that number. A new sender
  waits for the receiver's decision (mode "approve"; "allowlist" refuses it), an allowed one is queued
  for the receiver's inbox, a blocked one is undeliverable. Whether a shop is in the pilot is the
  vendor's decision: this stand-in enrolls no shop by itself; a test or a try enrolls one through
  POST /x/_test/enroll {"install_id": ...}.
- /pilot/pc/status, /pilot/pc/request, /pilot/pc/withdraw — the shop's requests for the pilots (PilotLink):
  a feature is "approved" when the vendor enrolled the shop (xdoc by /x/_test/enroll, relay by
  /r/_test/enroll; "legacy" when the shop had not asked), "requested" while it waits, else "none". A
  withdrawal takes the shop out of the pilot it asked for.
- /pt/biz/status, /pt/biz/validate — the business-status lookup (a public registry, a host this
  stand-in does not reach). Statuses come from STATE, set by POST /pt/biz/_test/set
  {"bizNo", "stateCode", "state", "closedDate", "openDate", "ceoName"}; any other number answers as
  not registered.
- /j/pc/* — customer order links (StoreOrderLink). The customer's side is /j/o/<link_id>: GET ?pin=
  shows the order sheet, POST {pin, delivery_date, lines: [{k, qty, hot_price?}], memo, kind?,
  revises?} places an order that /j/pc/orders hands to the PC until acknowledged; its hidden items,
  sheet groups, requests for statements and the statements the PC put in are under /j/o/<link_id>/
  (see _j_customer). The shop's phone makes a link with POST /j/m/link (a PC adopts it by its label).
- /d/pc/* — delivery staff phones (DeliveryLink). The phone's side is POST /d/m/done {pin, pid,
  store_label, day, items, memo, sign?: {png, name}} (a delivery record), /d/m/fix, /d/m/visit,
  /d/m/deal and /d/m/baldoc (see _d_phone).
- /g/pc/* — group buys between shops (GroupBuy): a campaign is kept with its items, invitees and
  quantities; an invitee that is another PC (by business number) sees it in /g/pc/invites; asked
  with mode "auto", a store that is no member is answered "not_member" and not invited; invited as
  a guest, it opens its link /g/o/<campaign>/<invitee> with the PIN and sends its quantities there.
- /a/pc/grant, /a/pc/revoke, /a/pc/grants — app permission links (AppGrants).
- /q/pc/sync — door signs (DoorQrLink): the PC sends its shop, items and layout and gets its door link,
  phone keys, the kept layout, and what the phones made: statements (after a cursor), customers' orders
  and receivers' signatures not yet in its done lists. The customer's side is /q/d/<door> (GET the shown
  items; POST {partner, deliver, lines, memo, order?} an order or its revision); a shop phone posts
  /q/m/slip {key, to, pay, lines, rid?} and a receiver's signature /q/m/sign {k | key+rid, name, img}.
- /o/pc/sales-* — purchase orders (routes_purchase's /o/pc/create) answered as sales by the supplier's
  ledger: an order whose vendor_biz is a PC's business number is that PC's invite; once it accepts (or
  connects with the order's PIN) it sees that buyer's open orders and the replies made on the order's
  link as sale drafts, and its sales-reply reaches the buyer's /o/pc/replies. A PC's business number is
  the vendor's knowledge: its registered licence serial's entry in DATA/customers.json.
- /o/pc/m/* — the phone purchase-order board: the PC puts up its board and stock areas and pulls the
  phone's changes. The phone's side is /o/m/<mid> (see _m_phone): edits, stock counts, sending an order.
"""
import hashlib
import json
import secrets
import time


def _installs():
    return STATE.setdefault("core", {"installs": {}, "published": {}})["installs"]


def signed(fn):
    def run(req):
        iid = signed_install(req)
        if iid is None:
            return 401, {"ok": False, "error": "bad_signature"}
        with LOCK:
            return fn(iid, req.json(), req)
    return run


def _base(req):
    return "http://" + (req.headers.get("Host") or "127.0.0.1")


def _digits(s):
    return "".join(c for c in str(s or "") if c.isdigit())


def _pin(n=4):
    return "".join(str(secrets.randbelow(10)) for _ in range(n))


# ---------------------------------------------------------------- /x/pc  statements between ledgers

def _x():
    return STATE.setdefault("x", {"pcs": {}, "decisions": {}, "docs": [], "enrolled": []})


def _peer(biz):
    return "p" + hashlib.sha1(("peer:" + biz).encode()).hexdigest()[:12]


def _pc(iid, body=None):
    pc = _x()["pcs"].setdefault(iid, {"biz": "", "name": "", "send": False, "receive": False,
                                      "mode": "approve", "recv_here": True})
    biz = _digits((body or {}).get("biz"))
    if len(biz) == 10:
        pc["biz"] = biz
    return pc


def _biz_of_peer(peer):
    for d in _x()["docs"]:
        if _peer(d["from_biz"]) == peer:
            return d["from_biz"]
    for other in [o for mine in _x()["decisions"].values() for o in mine]:
        if _peer(other) == peer:
            return other
    return ""


def _x_state(iid, body, req):
    pc = _pc(iid, body)
    x = _x()
    me = pc["biz"]
    others = dict(x["decisions"].get(me, {}))
    held = {}
    for d in x["docs"]:
        if d["to_biz"] == me and d["status"] == "pending":
            held[d["from_biz"]] = held.get(d["from_biz"], 0) + 1
            others.setdefault(d["from_biz"], "pending")
    links = [{"peer": _peer(b), "biz": b, "bizs": [b], "name": _name_of(b), "state": s, "held": held.get(b, 0)}
             for b, s in others.items()]
    return 200, {"allowed": iid in x["enrolled"], "links": links, "pending": sum(held.values()), "mode": pc["mode"]}


def _name_of(biz):
    for d in reversed(_x()["docs"]):
        if d["from_biz"] == biz and d["sender_name"]:
            return d["sender_name"]
    return ""


def _x_set(iid, body, req):
    pc = _pc(iid, body)
    if iid not in _x()["enrolled"]:
        return 403, {"ok": False, "error": "not_pilot", "message": "시범 매장이 아닙니다."}
    for key, field in (("send", "send"), ("receive", "receive"), ("recvHere", "recv_here")):
        if isinstance(body.get(key), bool):
            pc[field] = body[key]
    if body.get("mode") in ("approve", "allowlist"):
        pc["mode"] = body["mode"]
    return 200, {"ok": True}


def _x_withdraw(iid, body, req):
    pc = _pc(iid, body)
    pc["send"] = pc["receive"] = False
    _x()["docs"] = [d for d in _x()["docs"] if not (d["from_iid"] == iid and d["status"] in ("queued", "pending"))]
    return 200, {"ok": True}


def _x_decide(iid, body, req):
    pc = _pc(iid, body)
    other = _digits(body.get("biz")) or _biz_of_peer(body.get("peer") or "")
    action = body.get("action")
    if len(other) != 10 or action not in ("allow", "block"):
        return 400, {"ok": False, "error": "bad_request", "message": "상대를 찾지 못했습니다."}
    _x()["decisions"].setdefault(pc["biz"], {})[other] = "allowed" if action == "allow" else "blocked"
    for d in _x()["docs"]:
        if d["to_biz"] == pc["biz"] and d["from_biz"] == other and d["status"] == "pending":
            d["status"] = "queued" if action == "allow" else "undeliverable"
    return 200, {"ok": True}


def _x_send(iid, body, req):
    pc = _pc(iid, body)
    x = _x()
    if iid not in x["enrolled"] or not pc["send"]:
        return 403, {"ok": False, "error": "send_off", "message": "명세서 보내기가 꺼져 있습니다."}
    to = _digits(body.get("toBiz"))
    payload = body.get("payload") or {}
    receivers = [p for i, p in x["pcs"].items() if p["biz"] == to and p["receive"] and i in x["enrolled"]]
    decision = x["decisions"].get(to, {}).get(pc["biz"])
    if not receivers or decision == "blocked":
        status = "undeliverable"
    elif decision == "allowed":
        status = "queued"
    elif all(r["mode"] == "allowlist" for r in receivers):
        status = "undeliverable"
    else:
        status = "pending"
    name = ((payload.get("supplier") or {}).get("name") if isinstance(payload, dict) else "") or pc["name"]
    doc = next((d for d in x["docs"] if d["from_biz"] == pc["biz"] and d["doc_key"] == body.get("docKey")), None)
    if doc is None:
        doc = {"from_iid": iid, "from_biz": pc["biz"], "doc_key": body.get("docKey") or ""}
        x["docs"].append(doc)
    doc.update({"to_biz": to, "rev": int(body.get("rev") or 1), "kind": body.get("kind") or "statement",
                "payload": payload, "sender_name": name, "status": status})
    return 200, {"status": status}


def _x_inbox(iid, body, req):
    pc = _pc(iid, body)
    x = _x()
    if iid not in x["enrolled"] or not pc["receive"]:
        return 200, {"docs": [], "pending": 0}
    mine = [d for d in x["docs"] if d["to_biz"] == pc["biz"]]
    docs = [{"docKey": d["doc_key"], "peer": _peer(d["from_biz"]), "rev": d["rev"], "kind": d["kind"],
             "senderName": d["sender_name"], "senderBiz": d["from_biz"], "payload": d["payload"]}
            for d in mine if d["status"] == "queued"][: int(body.get("max") or 20)]
    return 200, {"docs": docs, "pending": sum(1 for d in mine if d["status"] == "pending")}


def _x_ack(iid, body, req):
    pc = _pc(iid, body)
    for a in body.get("docs") or []:
        for d in _x()["docs"]:
            if d["to_biz"] == pc["biz"] and _peer(d["from_biz"]) == a.get("peer") and d["doc_key"] == a.get("docKey") \
                    and d["rev"] == int(a.get("rev") or 1):
                d["status"] = "delivered"
    return 200, {"ok": True}


def _x_sent_status(iid, body, req):
    keys = set(body.get("docKeys") or [])
    return 200, {"docs": [{"docKey": d["doc_key"], "rev": d["rev"], "status": d["status"]}
                          for d in _x()["docs"] if d["from_iid"] == iid and d["doc_key"] in keys]}


def _x_enroll(req):
    iid = str(req.json().get("install_id") or "")
    with LOCK:
        if iid not in _x()["enrolled"]:
            _x()["enrolled"].append(iid)
    return 200, {"ok": True}


def _pilot(iid, body=None, req=None):
    asked = STATE.setdefault("pilot_requests", {}).setdefault(iid, [])
    features, legacy = {}, {}
    for f, enrolled in (("xdoc", _x()["enrolled"]), ("relay", STATE.setdefault("r_pilots", []))):
        features[f] = "approved" if iid in enrolled else "requested" if f in asked else "none"
        legacy[f] = iid in enrolled and f not in asked
    return 200, {"features": features, "legacy": legacy, "xdocOpen": False}


def _pilot_request(iid, body, req):
    asked = STATE.setdefault("pilot_requests", {}).setdefault(iid, [])
    for f in body.get("features") or []:
        if f in ("xdoc", "relay") and f not in asked:
            asked.append(f)
    return _pilot(iid)


def _pilot_withdraw(iid, body, req):
    f, asked = body.get("feature"), STATE.setdefault("pilot_requests", {}).setdefault(iid, [])
    if f in asked:  # a pilot the vendor gave unasked is not stopped from the PC
        asked.remove(f)
        enrolled = _x()["enrolled"] if f == "xdoc" else STATE.setdefault("r_pilots", [])
        if iid in enrolled:
            enrolled.remove(iid)
        if f == "xdoc":
            _x_withdraw(iid, {}, req)
    return _pilot(iid)


# ---------------------------------------------------------------- /pt/biz  business status

def _biz_table():
    return STATE.setdefault("biz_status", {})


def _biz_result(no):
    s = _biz_table().get(no)
    if s is None:
        return {"bizNo": no, "registered": False, "stateCode": "", "state": "국세청에 등록되지 않은 사업자등록번호입니다",
                "taxTypeCode": "", "taxType": "", "closedDate": "", "canTaxInvoice": False, "canInvoice": False,
                "note": "등록되지 않은 번호입니다."}
    code = s.get("stateCode", "01")
    return {"bizNo": no, "registered": True, "stateCode": code,
            "state": s.get("state") or {"01": "계속사업자", "02": "휴업자", "03": "폐업자"}.get(code, ""),
            "taxTypeCode": "01", "taxType": "부가가치세 일반과세자", "closedDate": s.get("closedDate", ""),
            "canTaxInvoice": code == "01", "canInvoice": code == "01",
            "note": {"02": "휴업 중인 사업자입니다.", "03": "폐업한 사업자입니다."}.get(code, "")}


def _biz_status(iid, body, req):
    return 200, {"results": [_biz_result(_digits(n)) for n in body.get("bizNos") or []]}


def _biz_validate(iid, body, req):
    no = _digits(body.get("bizNo"))
    s = _biz_table().get(no)
    valid = s is not None and s.get("openDate", "") == body.get("openDate") and s.get("ceoName", "") == (body.get("ceoName") or "").strip()
    return 200, {"valid": valid, "message": "확인되었습니다." if valid else "국세청 정보와 일치하지 않습니다.",
                 "status": _biz_result(no)}


def _biz_set(req):
    b = req.json()
    with LOCK:
        _biz_table()[_digits(b.get("bizNo"))] = b
    return 200, {"ok": True}


# ---------------------------------------------------------------- /j  customer order links

def _j(iid):
    return STATE.setdefault("j", {}).setdefault(iid, {"links": {}, "orders": [], "catalog": [], "hot": {},
                                                      "closed": {}, "settings": {}, "docs": {}, "hidden": {},
                                                      "requests": [], "doc_requests": [], "seq": 0, "consent": None})


def _j_link_by_id(link_id):
    for iid, j in STATE.setdefault("j", {}).items():
        for link in j["links"].values():
            if link["link_id"] == link_id:
                return iid, link
    return None, None


def _j_upsert(iid, body, req):
    j = _j(iid)
    ref = body.get("ref") or ""
    link = j["links"].get(ref)
    fresh = link is None
    if fresh:
        link = {"link_id": "L" + secrets.token_hex(5), "ref": ref, "pin": _pin()}
        link["link"] = _base(req) + "/j/o/" + link["link_id"]
        j["links"][ref] = link
    link.update({"label": body.get("label") or "", "note": body.get("note") or "", "items": body.get("items") or [],
                 "view": body.get("view") or "", "layout": body.get("layout")})
    return 200, {"link_id": link["link_id"], "link": link["link"] if fresh else "", "pin": link["pin"] if fresh else ""}


def _j_find(iid, link_id):
    return next((l for l in _j(iid)["links"].values() if l["link_id"] == link_id), None)


def _j_reissue(iid, body, req):
    link = _j_find(iid, body.get("link_id"))
    if link is None:
        return 404, {"ok": False, "error": "no_link", "message": "링크를 찾지 못했습니다."}
    link["pin"] = _pin()
    link["link"] = _base(req) + "/j/o/" + link["link_id"] + "?v=" + secrets.token_hex(3)
    return 200, {"link": link["link"], "pin": link["pin"]}


def _j_disable(iid, body, req):
    links = _j(iid)["links"]
    for ref in [r for r, l in links.items() if l["link_id"] == body.get("link_id")]:
        del links[ref]
    return 200, {"ok": True}


def _j_invite(iid, body, req):
    link = _j_find(iid, body.get("link_id"))
    if link is None:
        return 404, {"ok": False, "error": "no_link"}
    return 200, {"text": f"{link['label']} 주문 링크입니다.\n{link['link']}\n확인번호 {link['pin']}"}


def _j_links(iid, body, req):
    """Links made on the shop's phone that no PC has taken yet, and the consent given there."""
    j = _j(iid)
    return 200, {"links": [{"link_id": l["link_id"], "ref": "", "label": l["label"]} for l in j["links"].values() if not l["ref"]],
                 "phone_consent": j["consent"]}


def _j_adopt(iid, body, req):
    j = _j(iid)
    key = next((k for k, l in j["links"].items() if l["link_id"] == body.get("link_id")), None)
    if key is None or j["links"][key]["ref"]:
        return 409, {"ok": False, "error": "adopted", "message": "이미 다른 PC가 가져간 링크입니다."}
    link = j["links"].pop(key)
    link["ref"] = str(body.get("ref") or "")
    j["links"][link["ref"]] = link
    return 200, {"ok": True}


def _j_phone_link(req):
    """The shop's phone (paired through /m/ph/join) makes a link for a customer: POST /j/m/link
    {token, label, consent?: version}; the PC takes it over by the label (/j/pc/links, /j/pc/adopt)."""
    body = req.json()
    with LOCK:
        iid, phone = next(((i, p) for i, m in STATE.get("m", {}).items() for p in m.get("phones") or []
                           if body.get("token") and p.get("token") == body.get("token")), (None, None))
        label = str(body.get("label") or "").strip()
        if iid is None or not label:
            return 403 if iid is None else 400, {"ok": False, "error": "bad_token" if iid is None else "no_label"}
        j = _j(iid)
        if body.get("consent"):
            j["consent"] = {"ver": str(body["consent"]), "by": phone.get("device") or ""}
        link = {"link_id": "L" + secrets.token_hex(5), "ref": "", "pin": _pin(), "label": label, "note": "", "items": [],
                "view": "", "layout": None}
        link["link"] = _base(req) + "/j/o/" + link["link_id"]
        j["links"]["phone|" + link["link_id"]] = link
        return 200, {"link_id": link["link_id"], "link": link["link"], "pin": link["pin"]}


def _j_ok(iid, body, req):
    return 200, {"ok": True}


def _j_catalog(iid, body, req):
    _j(iid)["catalog"] = body.get("items") or []
    return 200, {"ok": True}


def _j_settings(iid, body, req):
    _j(iid)["settings"].update(body)
    return 200, {"ok": True}


def _j_orders(iid, body, req):
    return 200, {"orders": [o for o in _j(iid)["orders"] if not o.get("acked")]}


def _j_ack(iid, body, req):
    for o in _j(iid)["orders"]:
        if o["order_id"] == body.get("order_id") and o["rev"] == int(body.get("rev") or 1):
            o["acked"] = True
    return 200, {"ok": True}


def _j_find_order(iid, body, req):
    o = next((o for o in _j(iid)["orders"] if o["order_id"].startswith(body.get("no") or "-")), None)
    return (200, {"order": o}) if o else (404, {"ok": False, "error": "not_found"})


def _j_day_orders(iid, body, req):
    day = body.get("delivery_date") or ""
    return 200, {"orders": [o for o in _j(iid)["orders"] if o["delivery_date"] == day]}


def _j_hot(iid, body, req):
    _j(iid)["hot"] = body
    return 200, {"ok": True}


def _j_hot_status(iid, body, req):
    sold = {}
    for o in _j(iid)["orders"]:
        for l in o["lines"]:
            if l.get("hot_price") is not None:
                sold[str(l.get("k"))] = sold.get(str(l.get("k")), 0) + float(l.get("qty") or 0)
    items = []
    for it in (_j(iid)["hot"].get("items") or []):
        k = str(it.get("k"))
        limit = it.get("limit")
        left = None if limit is None else max(0, float(limit) - sold.get(k, 0))
        items.append({"k": k, "sold": sold.get(k, 0), "left": left, "soldout": left == 0})
    return 200, {"items": items}


def _j_close(iid, body, req):
    _j(iid)["closed"][body.get("delivery_date") or ""] = bool(body.get("closed"))
    return 200, {"ok": True}


def _j_close_status(iid, body, req):
    return 200, {"closed": _j(iid)["closed"].get(body.get("delivery_date") or "", False)}


def _j_guest_hidden(iid, body, req):
    return 200, {"refs": {ref: list(items.values()) for ref, items in _j(iid)["hidden"].items() if items}}


def _j_requests(field):
    """The customers' requests (sheet groups, statements again): listed until the PC says they are done."""
    def run(iid, body, req):
        j = _j(iid)
        if "done" in body:
            done = set(body.get("done") or [])
            j[field] = [r for r in j[field] if r["id"] not in done]
            return 200, {"ok": True}
        return 200, {"requests": [r for r in j[field] if body.get("cat") or r.get("k") != "#cat"]}
    return run


def _j_docs(iid, body, req):
    """The PC's statements for each link's customer (a deleted one goes)."""
    j = _j(iid)
    for doc in body.get("docs") or []:
        if _j_find(iid, doc.get("link_id")) is None:
            continue
        mine = j["docs"].setdefault(doc["link_id"], {})
        if doc.get("deleted"):
            mine.pop(str(doc.get("doc_id")), None)
        else:
            mine[str(doc.get("doc_id"))] = {k: v for k, v in doc.items() if k != "resend"}
    return 200, {"ok": True}


def _j_customer(req):
    """The customer's side: GET ?pin= the sheet, POST an order; under /j/o/<id>/: GET docs?pin= the
    statements, POST hide {pin, k, hide} an item on the sheet, group {pin, k, group} (k "#cat": the cat
    cells, group "1"/"") and doc-request {pin, from, to} statements again."""
    link_id, _, action = req.path[len("/j/o/"):].partition("/")
    with LOCK:
        iid, link = _j_link_by_id(link_id)
        body = req.json() if req.method == "POST" else {}
        pin = body.get("pin") if req.method == "POST" else req.query.get("pin")
        if link is None:
            return 404, {"ok": False, "error": "no_link"}
        if pin != link["pin"]:
            return 403, {"ok": False, "error": "bad_pin", "message": "확인번호가 맞지 않습니다."}
        j = _j(iid)
        hidden = j["hidden"].setdefault(link["ref"], {})
        if req.method == "GET":
            if action == "docs":
                return 200, {"docs": sorted(j["docs"].get(link_id, {}).values(), key=lambda d: (d.get("date") or "", d["doc_id"]))}
            return 200, {"label": link["label"], "items": [i for i in link["items"] if not i.get("hidden")],
                         "guest_hidden": list(hidden), "hot": j["hot"].get("items") or []}
        if action:
            item = next((i for i in link["items"] if str(i.get("k")) == str(body.get("k"))), None)
            if action == "hide" and item is not None:
                if body.get("hide", True):
                    hidden[item["k"]] = {"k": item["k"], "name": item.get("name") or ""}
                else:
                    hidden.pop(item["k"], None)
            elif action == "group" and (item is not None or body.get("k") == "#cat"):
                j["seq"] += 1
                j["requests"].append({"id": j["seq"], "ref": link["ref"], "k": str(body.get("k")), "group": str(body.get("group") or "")})
            elif action == "doc-request" and body.get("from") and body.get("to"):
                j["seq"] += 1
                j["doc_requests"].append({"id": j["seq"], "link_id": link_id, "from": body["from"], "to": body["to"]})
            else:
                return 400, {"ok": False, "error": "bad_request"}
            return 200, {"ok": True}
        day = body.get("delivery_date") or time.strftime("%Y-%m-%d")
        if j["closed"].get(day):
            return 409, {"ok": False, "error": "closed", "message": "그 날 주문은 마감되었습니다."}
        order = {"order_id": "C" + secrets.token_hex(6), "ref": link["ref"], "rev": 1, "label": link["label"],
                 "delivery_date": day, "kind": body.get("kind") or "", "revises": body.get("revises") or "",
                 "lines": body.get("lines") or [], "memo": body.get("memo") or ""}
        j["orders"].append(order)
        return 200, {"ok": True, "order_id": order["order_id"]}


# ---------------------------------------------------------------- /d  delivery staff phones

def _d(iid):
    return STATE.setdefault("d", {}).setdefault(iid, {"staff": {}, "records": [], "seq": 0, "board": None,
                                                      "fixes": [], "signs": {}, "photos": {}, "receipts": {},
                                                      "visits": [], "deals": [], "baldocs": []})


def _d_staff(iid, body, req):
    d = _d(iid)
    s = d["staff"].setdefault(body.get("sid") or "", {"pin": _pin(6)})
    s.update({"name": body.get("name") or "", "link": _base(req) + "/d/m/" + (body.get("sid") or "")})
    return 200, {"link": s["link"], "pin": s["pin"]}


def _d_staff_off(iid, body, req):
    _d(iid)["staff"].pop(body.get("sid") or "", None)
    return 200, {"ok": True}


def _d_keep(field):
    def run(iid, body, req):
        _d(iid)[field] = body
        return 200, {"ok": True}
    return run


def _d_pull(iid, body, req):
    after = int(body.get("after") or 0)
    recs = [r for r in _d(iid)["records"] if r["seq"] > after][:500]
    return 200, {"deliveries": recs, "cursor": recs[-1]["seq"] if recs else after}


def _d_after(field, answer, most):
    """What the phones made since the PC's cursor (discount promises, balance confirmations)."""
    def run(iid, body, req):
        after = int(body.get("after") or 0)
        got = [x for x in _d(iid)[field] if x["seq"] > after][:most]
        return 200, {answer: got, "cursor": got[-1]["seq"] if got else after}
    return run


def _d_fixes(iid, body, req):
    return 200, {"fixes": [f for f in _d(iid)["fixes"] if not f.get("decided")]}


def _d_fix_decide(iid, body, req):
    d = _d(iid)
    for f in d["fixes"]:
        if f["id"] == body.get("id"):
            f["decided"] = True
            if body.get("ok"):
                rec = next((r for r in d["records"] if r["id"] == f["did"]), None)
                if rec is not None:
                    d["seq"] += 1
                    rec.update({"items": f["items"], "memo": f.get("memo") or rec["memo"], "rev": rec["rev"] + 1, "seq": d["seq"]})
    return 200, {"ok": True}


def _d_sign(iid, body, req):
    s = _d(iid)["signs"].get(body.get("id") or "")
    return 200, s or {"png": ""}


def _d_photo(iid, body, req):
    return 200, {"jpeg": _d(iid)["photos"].get(body.get("id") or "", "")}


def _d_receipt(iid, body, req):
    for r in body.get("receipts") or []:
        _d(iid)["receipts"][r.get("did")] = r
    return 200, {"ok": True}


def _d_store_link(iid, body, req):
    return 200, {"link": _base(req) + "/d/s/" + str(body.get("pid") or "")}


def _d_visits(iid, body, req):
    return 200, {"visits": [{k: v for k, v in x.items() if k != "state"} for x in _d(iid)["visits"] if x["state"] == "open"]}


def _d_visit_confirm(iid, body, req):
    """A visit confirmed on the PC becomes a planned delivery record (id "visit-…") on its day."""
    d = _d(iid)
    v = next((x for x in d["visits"] if x["id"] == body.get("id") and x["state"] != "discarded"), None)
    if v is None:
        return 404, {"ok": False, "error": "no_visit", "message": "방문 예정을 찾지 못했습니다."}
    did = "visit-" + v["id"]
    if v["state"] == "open":
        v["state"] = "confirmed"
        d["seq"] += 1
        d["records"].append({"id": did, "sid": v["sid"], "staff_name": v["staff"], "day": body.get("day") or v["plan_day"],
                             "pid": v["pid"], "store_label": v["store"], "items": v["items"], "memo": v["memo"], "photo": False,
                             "done_at": time.time(), "rev": 1, "cancelled": False, "planned": True, "seq": d["seq"]})
    return 200, {"did": did}


def _d_visit_discard(iid, body, req):
    for v in _d(iid)["visits"]:
        if v["id"] == body.get("id") and v["state"] == "open":
            v["state"] = "discarded"
    return 200, {"ok": True}


def _d_phone(req):
    """The staff phone's side, known by its pin: POST /d/m/done (a delivery; with the id of a kept one,
    its next version), /d/m/fix (a change asked after it), /d/m/visit {pin, pid, store_label, plan_day,
    items: [{k, name, qty (< 0 a return), why?, exp?}], memo} (what a store orders and returns, written
    the day before), /d/m/deal {pin, id?, name, from, to, how: pct|amt|price, value, off?, pids?, ks?,
    memo?} (a discount promise, from a boss's phone only) and /d/m/baldoc {pin, pid, store, asof, bal,
    role, name, doc: PNG in base64} (a balance confirmation signed at the store)."""
    body = req.json()
    with LOCK:
        for iid, d in STATE.setdefault("d", {}).items():
            sid = next((sid for sid, s in d["staff"].items() if s["pin"] == body.get("pin")), None)
            if sid is None:
                continue
            now = time.time()
            staff = d["staff"][sid]["name"]
            if req.path == "/d/m/visit":
                if not str(body.get("plan_day") or "") or not body.get("items"):
                    return 400, {"ok": False, "error": "bad_request"}
                v = {"id": secrets.token_hex(6), "sid": sid, "staff": staff, "pid": str(body.get("pid") or ""),
                     "store": body.get("store_label") or "", "plan_day": body["plan_day"], "items": body["items"],
                     "memo": body.get("memo") or "", "at": now, "state": "open"}
                d["visits"].append(v)
                return 200, {"ok": True, "id": v["id"]}
            if req.path == "/d/m/deal":
                if not any(s.get("sid") == sid and s.get("boss") for s in (d["board"] or {}).get("staff") or []):
                    return 403, {"ok": False, "error": "not_boss", "message": "관리자 폰에서만 할인 약속을 적을 수 있습니다."}
                d["seq"] += 1
                deal = {k: body.get(k) for k in ("name", "from", "to", "how", "value", "off", "pids", "ks", "memo")}
                deal.update(id=body.get("id") or "dl-" + secrets.token_hex(5), by=staff, seq=d["seq"])
                d["deals"] = [x for x in d["deals"] if x["id"] != deal["id"]] + [deal]
                return 200, {"ok": True, "id": deal["id"]}
            if req.path == "/d/m/baldoc":
                if not body.get("doc"):
                    return 400, {"ok": False, "error": "no_doc"}
                d["seq"] += 1
                doc = {k: body.get(k) for k in ("pid", "store", "asof", "bal", "role", "name", "doc")}
                doc.update(id="b" + secrets.token_hex(6), staff=staff, at=now, seq=d["seq"])
                d["baldocs"].append(doc)
                return 200, {"ok": True, "id": doc["id"]}
            if req.path == "/d/m/fix":
                rec = next((r for r in d["records"] if r["id"] == body.get("did")), None)
                if rec is None:
                    return 404, {"ok": False, "error": "no_record"}
                d["fixes"].append({"id": "f" + secrets.token_hex(4), "did": rec["id"], "staff": rec["staff_name"],
                                   "store": rec["store_label"], "day": rec["day"], "reason": body.get("reason") or "",
                                   "old_memo": rec["memo"], "memo": body.get("memo") or rec["memo"],
                                   "old_items": rec["items"], "items": body.get("items") or [], "created": now})
                return 200, {"ok": True}
            d["seq"] += 1
            rid = body.get("id") or "d" + secrets.token_hex(6)
            old = next((r for r in d["records"] if r["id"] == rid), None)
            if old is not None:
                d["records"].remove(old)
            rec = {"id": rid, "sid": sid, "staff_name": staff, "day": body.get("day") or time.strftime("%Y-%m-%d"),
                   "pid": str(body.get("pid") or ""), "store_label": body.get("store_label") or "", "items": body.get("items") or [],
                   "memo": body.get("memo") or "", "photo": bool(body.get("jpeg")), "done_at": now, "rev": old["rev"] + 1 if old else 1,
                   "cancelled": bool(body.get("cancelled")), "seq": d["seq"]}
            if body.get("sign"):
                rec["sign_at"] = now
                d["signs"][rid] = {"png": body["sign"].get("png", ""), "name": body["sign"].get("name", ""), "at": now}
            if body.get("jpeg"):
                d["photos"][rid] = body["jpeg"]
            d["records"].append(rec)
            return 200, {"ok": True, "id": rid}
    return 403, {"ok": False, "error": "bad_pin"}


# ---------------------------------------------------------------- /g/pc  group buys

def _g():
    return STATE.setdefault("g", {"campaigns": {}})


def _g_find(body):
    return _g()["campaigns"].get(body.get("campaign_id") or "")


def _g_items(items):
    return [dict(i, item_no=n + 1) for n, i in enumerate(items or [])]


def _g_create(iid, body, req):
    cid = "G" + secrets.token_hex(5)
    _g()["campaigns"][cid] = {"id": cid, "owner": iid, "organizer": _installs().get(iid, {}).get("pc_name") or "주최 매장",
                              "title": body.get("title") or "", "note": body.get("note") or "",
                              "delivery_date": body.get("delivery_date") or "", "deadline_ts": body.get("deadline_ts") or 0,
                              "state": "open", "price_mode": body.get("price_mode") or "base", "ver": 1,
                              "items": _g_items(body.get("items")), "invitees": []}
    return 200, {"id": cid}


def _g_update(iid, body, req):
    c = _g_find(body)
    if c is None or c["owner"] != iid:
        return 404, {"ok": False, "error": "no_campaign"}
    if int(body.get("ver") or 0) != c["ver"]:
        return 409, {"ok": False, "error": "stale", "message": "다른 곳에서 먼저 고쳤습니다. 다시 열어 주세요."}
    c.update({k: body.get(k) for k in ("title", "note", "delivery_date", "deadline_ts", "price_mode")})
    c["items"] = _g_items(body.get("items"))
    c["ver"] += 1
    for p in body.get("prices") or []:
        inv = next((i for i in c["invitees"] if i["id"] == p.get("invitee_id")), None)
        if inv is not None:
            inv["prices"][str(p.get("item_no"))] = p.get("price")
    return 200, {"ok": True}


def _g_invite(iid, body, req):
    c = _g_find(body)
    if c is None or c["owner"] != iid:
        return 404, {"ok": False, "error": "no_campaign"}
    biz = _digits(body.get("biz"))
    member = body.get("mode") != "guest" and any(p["biz"] == biz for p in _x()["pcs"].values()) and len(biz) == 10
    if not member and body.get("mode") != "guest":
        # A store that is no member is only answered; the program asks again with mode "guest".
        return 200, {"result": "not_member", "invitee_id": "", "link": "", "pin": ""}
    inv = {"id": "i" + secrets.token_hex(4), "kind": "member" if member else "guest", "label": body.get("label") or "",
           "member_biz": biz if member else "", "revoked": False, "locked": False, "hard_locked": False,
           "prices": {str(p.get("item_no")): p.get("price") for p in body.get("prices") or []}, "qty": {}, "actor": "",
           "pin": _pin()}
    c["invitees"].append(inv)
    link = "" if member else _base(req) + "/g/o/" + c["id"] + "/" + inv["id"]
    return 200, {"result": inv["kind"], "invitee_id": inv["id"], "link": link, "pin": "" if member else inv["pin"]}


def _g_totals(c):
    totals = []
    for it in c["items"]:
        qtys = [float(i["qty"].get(str(it["item_no"]), 0)) for i in c["invitees"] if not i["revoked"]]
        totals.append({"item_no": it["item_no"], "name": it.get("name"), "unit": it.get("unit"), "icon": it.get("icon"),
                       "qty": sum(qtys), "stores": sum(1 for q in qtys if q > 0)})
    return totals


def _g_public(c):
    return {k: c[k] for k in ("id", "title", "note", "delivery_date", "deadline_ts", "state", "price_mode", "ver")}


def _g_sheet(iid, body, req):
    c = _g_find(body)
    if c is None:
        return 404, {"ok": False, "error": "no_campaign"}
    return 200, {"campaign": _g_public(c), "items": c["items"], "invitees": c["invitees"], "totals": _g_totals(c),
                 "stores": sum(1 for i in c["invitees"] if not i["revoked"] and any(float(q) > 0 for q in i["qty"].values()))}


def _g_calendar(iid, body, req):
    month = body.get("month") or ""
    out = []
    for c in _g()["campaigns"].values():
        if c["owner"] == iid and (c["delivery_date"] or "").startswith(month):
            out.append(dict(_g_public(c), icon=(c["items"][0].get("icon") if c["items"] else ""), totals=_g_totals(c),
                            stores=sum(1 for t in _g_totals(c) if t["qty"] > 0)))
    return 200, {"campaigns": out}


def _g_my_invite(iid, c):
    biz = _x()["pcs"].get(iid, {}).get("biz", "")
    return next((i for i in c["invitees"] if i["kind"] == "member" and i["member_biz"] == biz and biz and not i["revoked"]), None)


def _g_invites(iid, body, req):
    out = []
    for c in _g()["campaigns"].values():
        if _g_my_invite(iid, c) is not None:
            out.append({"campaign_id": c["id"], "title": c["title"], "organizer": c["organizer"], "verified": True,
                        "deadline_ts": c["deadline_ts"], "delivery_date": c["delivery_date"]})
    return 200, {"invites": out}


def _g_view(iid, body, req):
    c = _g_find(body)
    inv = _g_my_invite(iid, c) if c else None
    if inv is None:
        return 404, {"ok": False, "error": "not_invited", "message": "초대받지 않은 공동구매입니다."}
    return 200, _g_own_sheet(c, inv)


def _g_own_sheet(c, inv):
    items = [dict(it, price=inv["prices"].get(str(it["item_no"]), it.get("base_price", 0)),
                  qty=inv["qty"].get(str(it["item_no"]), 0)) for it in c["items"]]
    return {"campaign": dict(_g_public(c), organizer=c["organizer"]), "items": items}


def _g_entry(iid, body, req):
    c = _g_find(body)
    inv = _g_my_invite(iid, c) if c else None
    if inv is None:
        return 404, {"ok": False, "error": "not_invited"}
    return _g_send(c, inv, body)


def _g_send(c, inv, body):
    if c["state"] != "open" or time.time() > float(c["deadline_ts"] or 0) or inv["locked"]:
        return 409, {"ok": False, "error": "closed", "message": "마감된 공동구매입니다."}
    for e in body.get("entries") or []:
        inv["qty"][str(e.get("item_no"))] = e.get("qty")
    inv["actor"] = inv["kind"]
    return 200, {"ok": True}


def _g_guest(req):
    """A store invited by link (no member): GET /g/o/<campaign>/<invitee>?pin= its sheet (prices and the
    quantities sent), POST {pin, entries: [{item_no, qty}]} sends its quantities until the deadline."""
    cid, _, inv_id = req.path[len("/g/o/"):].partition("/")
    with LOCK:
        c = _g()["campaigns"].get(cid)
        inv = next((i for i in c["invitees"] if i["id"] == inv_id and i["kind"] == "guest" and not i["revoked"]), None) if c else None
        body = req.json() if req.method == "POST" else {}
        if inv is None:
            return 404, {"ok": False, "error": "not_invited", "message": "초대받지 않은 공동구매입니다."}
        if (body.get("pin") if req.method == "POST" else req.query.get("pin")) != inv["pin"]:
            return 403, {"ok": False, "error": "bad_pin", "message": "확인번호가 맞지 않습니다."}
        return (200, _g_own_sheet(c, inv)) if req.method == "GET" else _g_send(c, inv, body)


def _g_simple(iid, body, req):
    c = _g_find(body)
    if c is None or c["owner"] != iid:
        return 404, {"ok": False, "error": "no_campaign"}
    action = req.path[len("/g/pc/"):]
    inv = next((i for i in c["invitees"] if i["id"] == body.get("invitee_id")), None)
    if action == "adjust" and inv is not None:
        inv["qty"][str(body.get("item_no"))] = body.get("qty")
        inv["actor"] = "organizer"
    elif action == "extend":
        c["deadline_ts"] = body.get("deadline_ts")
        c["state"] = "open"
    elif action == "reissue-pin" and inv is not None:
        inv["pin"] = _pin()
        return 200, {"pin": inv["pin"], "link": _base(req) + "/g/o/" + c["id"] + "/" + inv["id"] if body.get("relink") else ""}
    elif action in ("close", "cancel", "reopen"):
        c["state"] = {"close": "closed", "cancel": "cancelled", "reopen": "open"}[action]
    elif action == "revoke" and inv is not None:
        inv["revoked"] = True
    elif action == "unlock" and inv is not None:
        inv["locked"] = inv["hard_locked"] = False
    return 200, {"ok": True}


# ---------------------------------------------------------------- /a/pc  app permission links

def _a(iid):
    return STATE.setdefault("a", {}).setdefault(iid, {})


def _a_grant(iid, body, req):
    gid = body.get("gid") or ""
    _a(iid)[gid] = {"name": body.get("name") or "", "perms": body.get("perms") or [], "pin": _pin(6), "ot": secrets.token_hex(6),
                    "devices": 0, "last_used": 0}
    g = _a(iid)[gid]
    return 200, {"link": _base(req) + "/a/?g=" + gid, "pin": g["pin"], "ot": g["ot"]}


def _a_revoke(iid, body, req):
    _a(iid).pop(body.get("gid") or "", None)
    return 200, {"ok": True}


def _a_grants(iid, body, req):
    return 200, {"grants": [{"gid": gid, "devices": g["devices"], "last_used": g["last_used"], "kind": "app", "ot": g["ot"]}
                            for gid, g in _a(iid).items()]}


# ---------------------------------------------------------------- /q  door signs (매장 QR)

def _q(iid):
    return STATE.setdefault("q", {}).setdefault(iid, {"door": "d" + secrets.token_hex(6), "staff": "", "clerk": "",
                                                      "shop": {}, "items": [], "tiers": {}, "layout": None,
                                                      "slips": [], "orders": {}, "signs": [], "seq": 0.0})


def _q_by(field, value):
    return next(((iid, q) for iid, q in STATE.setdefault("q", {}).items() if value and q[field] == value), (None, None))


def _num(v):
    return v if isinstance(v, (int, float)) and not isinstance(v, bool) else None


def _q_sync(iid, body, req):
    """The PC's sync: it sends its shop, items and layout, and gets its links and what the phones made."""
    q = _q(iid)
    if not q["staff"] or body.get("new_staff"):
        q["staff"] = secrets.token_urlsafe(12)
    if not q["clerk"] or body.get("new_clerk"):
        q["clerk"] = secrets.token_urlsafe(12)
    q["shop"] = {k: str(body.get(k) or "") for k in ("store", "kind", "tel", "say")}
    q["items"] = body.get("items") or []
    q["tiers"] = body.get("partner_tiers") or {}
    # The PC's layout is kept when it changed it (or none is kept yet); else the kept one is answered.
    if body.get("layout_dirty") or q["layout"] is None:
        q["layout"] = {"order": [i["id"] for i in q["items"]], "show": [i["id"] for i in q["items"] if i.get("show")]}
    after = _num(body.get("after")) or 0
    fresh = sorted((s for s in q["slips"] if s["seq"] > after), key=lambda s: s["seq"])[:200]
    orders_done, signs_done = set(body.get("orders_done") or []), set(body.get("signs_done") or [])
    today = [s for s in q["slips"] if s["at"].startswith(time.strftime("%Y-%m-%d"))]
    return 200, {"door": _base(req) + "/q/d/" + q["door"], "staff": q["staff"], "clerk": q["clerk"],
                 "layout": q["layout"], "slips": [{k: v for k, v in s.items() if k != "seq"} for s in fresh],
                 "cursor": fresh[-1]["seq"] if fresh else after,
                 "orders": [o for o in q["orders"].values() if "%s:%d" % (o["id"], o["rev"]) not in orders_done],
                 "signs": [s for s in q["signs"] if s["rid"] + ":" + s["at"] not in signs_done],
                 "today_summary": {"slip_count": len(today), "unassigned_count": sum(1 for s in today if s["unassigned"]),
                                   "bid_count": 0, "bid_total": 0}}


def _q_shown(q):
    items = {i["id"]: i for i in q["items"]}
    show = set(q["layout"]["show"]) if q["layout"] else set()
    return [items[k] for k in (q["layout"] or {}).get("order", []) if k in items and k in show]


def _q_door(req):
    """The customer's side of the door sign: GET shows the shown items (prices only on specials);
    POST {partner, deliver, lines: [{id, qty} | {name, unit, qty}], memo, order?, deleted?} places an
    order, or with order: its id, revises it."""
    door = req.path[len("/q/d/"):].split("/")[0]
    with LOCK:
        iid, q = _q_by("door", door)
        if q is None:
            return 404, {"ok": False, "error": "no_door"}
        shown = {i["id"]: i for i in _q_shown(q)}
        if req.method == "GET":
            return 200, dict(q["shop"], items=[{"id": i["id"], "name": i["name"], "spec": i.get("spec") or "",
                                                "unit": i.get("unit") or "", "price": i.get("price") if i.get("hot") else None}
                                               for i in shown.values()])
        body = req.json()
        partner = str(body.get("partner") or "").strip()
        if not partner:
            return 400, {"ok": False, "error": "no_partner", "message": "가게 이름을 적어 주세요."}
        lines = []
        for ln in body.get("lines") or []:
            qty, i = _num(ln.get("qty")), shown.get(ln.get("id"))
            if not qty:
                continue
            if i is not None:
                lines.append({"id": i["id"], "name": i["name"], "spec": i.get("spec") or "", "unit": i.get("unit") or "", "qty": qty})
            elif str(ln.get("name") or "").strip():
                lines.append({"name": str(ln["name"]).strip(), "unit": str(ln.get("unit") or ""), "qty": qty})
        deleted = bool(body.get("deleted"))
        if not lines and not deleted:
            return 400, {"ok": False, "error": "no_lines", "message": "수량을 적은 품목이 없습니다."}
        old = q["orders"].get(str(body.get("order") or ""))
        oid = old["id"] if old else "q" + secrets.token_hex(6)
        tomorrow = time.strftime("%Y-%m-%d", time.localtime(time.time() + 86400))
        q["orders"][oid] = {"id": oid, "rev": old["rev"] + 1 if old else 1, "partner": partner,
                            "deliver": str(body.get("deliver") or tomorrow), "by": "손님", "memo": str(body.get("memo") or ""),
                            "lines": lines, "deleted": deleted}
        return 200, {"ok": True, "order": oid, "rev": q["orders"][oid]["rev"]}


def _q_staff(key):
    iid, q = _q_by("staff", key)
    if q is not None:
        return q, "관리자"
    iid, q = _q_by("clerk", key)
    return q, "직원"


def _q_slip(req):
    """A shop phone's statement: POST {key, to, pay, lines: [{id, qty, price?} | {name, unit, qty, price}], rid?}.
    The manager's phone (staff key) may set prices; a clerk's phone gets the shop's price for listed items.
    With rid it revises that statement."""
    body = req.json()
    with LOCK:
        q, by = _q_staff(str(body.get("key") or ""))
        if q is None:
            return 403, {"ok": False, "error": "bad_key"}
        items = {i["id"]: i for i in q["items"]}
        to = str(body.get("to") or "").strip()
        tier = q["tiers"].get(to)
        lines = []
        for ln in body.get("lines") or []:
            qty, i = _num(ln.get("qty")), items.get(ln.get("id"))
            if not qty:
                continue
            if i is not None:
                shop_price = (i.get("t%d" % tier) if tier else None) or i.get("price") or 0
                price = _num(ln.get("price")) if by == "관리자" and _num(ln.get("price")) is not None else shop_price
                lines.append({"id": i["id"], "name": i["name"], "spec": i.get("spec") or "", "unit": i.get("unit") or "",
                              "qty": qty, "price": price})
            elif str(ln.get("name") or "").strip():
                lines.append({"name": str(ln["name"]).strip(), "unit": str(ln.get("unit") or ""), "qty": qty,
                              "price": _num(ln.get("price")) or 0, "free": True})
        if not lines:
            return 400, {"ok": False, "error": "no_lines"}
        old = next((s for s in q["slips"] if s["rid"] == body.get("rid")), None)
        day = time.strftime("%Y-%m-%d")
        slip = old or {"rid": secrets.token_hex(8), "rev": 0, "at": time.strftime("%Y-%m-%d %H:%M"),
                       "no": time.strftime("%y%m%d") + "-%d" % (1 + sum(1 for s in q["slips"] if s["at"].startswith(day)))}
        q["seq"] = max(time.time(), q["seq"] + 0.001)
        pay = body.get("pay") if body.get("pay") in ("cash", "card", "credit") else "credit"
        slip.update(rev=slip["rev"] + 1, seq=q["seq"], to=to, unassigned=not to, pay=pay, by=by, lines=lines)
        if old is None:
            q["slips"].append(slip)
        return 200, {"ok": True, "rid": slip["rid"], "no": slip["no"], "rev": slip["rev"]}


def _q_sign(req):
    """The receiver's signature: POST {k, name, img} on a statement view (/q/pc/view), or {key, rid, name, img}
    on a shop phone's statement. img is a data:image/png;base64 address."""
    body = req.json()
    img = str(body.get("img") or "")
    if not img.startswith("data:image/png;base64,"):
        return 400, {"ok": False, "error": "no_png"}
    with LOCK:
        view = STATE.setdefault("q_views", {}).get(str(body.get("k") or ""))
        if view is not None:
            q, rid = _q(view["install"]), view["rid"]
        else:
            q, _ = _q_staff(str(body.get("key") or ""))
            rid = str(body.get("rid") or "")
            if q is None or not any(s["rid"] == rid for s in q["slips"]):
                return 404, {"ok": False, "error": "not_found"}
        now = time.strftime("%Y-%m-%d %H:%M:%S")
        q["signs"].append({"rid": rid, "at": now, "when": now, "img": img, "name": str(body.get("name") or "").strip()})
    return 200, {"ok": True}


# ---------------------------------------------------------------- /o/pc  answered purchase orders, phone board

def _o_shop(iid):
    """(business number, store name) of an install as the vendor knows it: the licence serial it registered
    with, looked up in DATA/customers.json ({"serial", "bizNo", "store"}); else ("", "")."""
    serial = (_installs().get(iid, {}).get("serial") or "").strip().upper()
    try:
        customers = json.loads((DATA / "customers.json").read_text(encoding="utf-8"))
    except (OSError, ValueError):
        customers = []
    c = next((c for c in customers if serial and str(c.get("serial") or "").strip().upper() == serial), {})
    return _digits(c.get("bizNo")), str(c.get("store") or "")


def _o_links(iid):
    """The buyers' business numbers this supplier PC has linked."""
    return STATE.setdefault("o_sales", {}).setdefault(iid, [])


def _o_orders(iid, order_id=None):
    """Purchase orders (routes_purchase's po_orders) sent to this PC's business number: (order, buyer_biz, buyer_name)."""
    me = _o_shop(iid)[0]
    out = []
    for o in STATE.get("po_orders", {}).values():
        buyer, name = _o_shop(o["install"])
        if me and _digits(o["order"].get("vendor_biz")) == me and len(buyer) == 10 and buyer != me \
                and order_id in (None, o["id"]):
            out.append((o, buyer, name))
    return out


def _o_mine(iid, body):
    """Orders from the buyers this PC linked, of those whose number's SHA-256 it asks for."""
    want = {str(h).lower() for h in body.get("customer_hashes") or []}
    return [(o, b, n) for o, b, n in _o_orders(iid) if b in _o_links(iid) and hashlib.sha256(b.encode()).hexdigest() in want]


def _o_invites(iid, body, req):
    since = time.strftime("%Y-%m-%d", time.localtime(time.time() - 14 * 86400))
    latest = {}
    for o, buyer, name in _o_orders(iid):
        if buyer not in _o_links(iid) and not o["closed"] and o["order"].get("order_date", "") >= since:
            latest[buyer] = {"order_id": o["id"], "order_date": o["order"].get("order_date", ""), "buyer_biz": buyer, "buyer_name": name}
    return 200, {"invites": list(latest.values())}


def _o_link(iid, got):
    if not got:
        return 404, {"ok": False, "error": "unknown_order", "message": "우리 사업자번호로 온 발주가 아닙니다."}
    o, buyer, name = got[0]
    if buyer not in _o_links(iid):
        _o_links(iid).append(buyer)
    return 200, {"ok": True, "buyer_biz": buyer, "buyer_name": name, "catalog": o["order"].get("catalog") or []}


def _o_accept(iid, body, req):
    return _o_link(iid, _o_orders(iid, str(body.get("order_id") or "")))


def _o_connect(iid, body, req):
    """The supplier pasted a reply link's token (the order id) and its PIN."""
    got = _o_orders(iid, str(body.get("token") or ""))
    if got and str(body.get("pin") or "") != got[0][0]["pin"]:
        return 403, {"ok": False, "error": "bad_pin", "message": "확인번호가 맞지 않습니다."}
    return _o_link(iid, got)


def _o_disconnect(iid, body, req):
    biz = _digits(body.get("buyer_biz"))
    if biz in _o_links(iid):
        _o_links(iid).remove(biz)
    return 200, {"ok": True}


def _o_open(iid, body, req):
    out = []
    for o, buyer, name in _o_mine(iid, body):
        ver = o.get("ver", 1)
        if not o["closed"]:
            out.append({"order_id": o["id"], "order_date": o["order"].get("order_date", ""), "buyer_biz": buyer,
                        "store_name": name, "items_ver": ver, "replied": any(r.get("ver", 1) == ver for r in o["replies"]),
                        "items": o["order"].get("items") or []})
    return 200, {"orders": out}


def _o_drafts(iid, body, req):
    """Replies made on the order's link (the supplier's phone), for the supplier PC to turn into sale drafts."""
    known = body.get("known") or {}
    out = []
    for o, buyer, name in _o_mine(iid, body):
        by_link = [r for r in o["replies"] if r.get("by") != "pc"]
        if by_link and by_link[-1]["rev"] > int(known.get(o["id"]) or 0):
            r = by_link[-1]
            out.append({"order_id": o["id"], "rev": r["rev"], "order_date": o["order"].get("order_date", ""),
                        "buyer_biz": buyer, "vendor_biz": _digits(o["order"].get("vendor_biz")),
                        "items": o["order"].get("items") or [], "reply": {"lines": r["items"], "extra": []}})
    return 200, {"drafts": out}


def _o_reply(iid, body, req):
    """The supplier PC's sale slip as the reply: the buyer's /o/pc/replies hands it on like a link's reply."""
    got = [g for g in _o_orders(iid, str(body.get("order_id") or "")) if g[1] in _o_links(iid)]
    if not got:
        return 404, {"ok": False, "error": "unknown_order", "message": "연결한 거래처의 발주가 아닙니다."}
    o = got[0][0]
    if o["closed"]:
        return 409, {"ok": False, "error": "closed", "message": "닫힌 발주입니다."}
    asked = {str(i.get("k")): i for i in o["order"].get("items") or []}
    items = []
    for ln in body.get("lines") or []:
        src = asked.get(str(ln.get("k") or ""), {})
        items.append({"k": str(ln.get("k") or ""), "name": src.get("name", ""), "spec": src.get("spec", ""), "unit": src.get("unit", ""),
                      "qty": ln.get("qty"), "price": ln.get("price"), "soldout": bool(ln.get("soldout")), "memo": ""})
    for x in body.get("extra") or []:
        items.append({"k": "", "name": str(x.get("name") or ""), "spec": str(x.get("spec") or ""), "unit": str(x.get("unit") or ""),
                      "qty": x.get("qty"), "price": x.get("price"), "soldout": False, "memo": "추가 품목"})
    reply = {"rev": len(o["replies"]) + 1, "items": items, "memo": str(body.get("memo") or ""), "at": time.time(),
             "ver": int(body.get("items_ver") or o.get("ver", 1)), "by": "pc"}
    o["replies"].append(reply)
    return 200, {"ok": True, "rev": reply["rev"]}


def _m(iid):
    return STATE.setdefault("po_m", {}).setdefault(iid, {"on": False, "pin": "", "mid": "", "board": None, "changes": [],
                                                         "seq": 0, "areas": [], "counts": {}})


def _m_setup(iid, body, req):
    m = _m(iid)
    m.update({"on": True, "pin": _pin(6), "mid": secrets.token_urlsafe(9)})
    return 200, {"link": _base(req) + "/o/m/" + m["mid"], "pin": m["pin"]}


def _m_off(iid, body, req):
    _m(iid)["on"] = False
    return 200, {"ok": True}


def _m_board(iid, body, req):
    _m(iid)["board"] = body
    return 200, {"ok": True}


def _m_pull(iid, body, req):
    """The phone's changes after the PC's cursor; those at or before it are applied and dropped."""
    m = _m(iid)
    after = int(body.get("after") or 0)
    m["changes"] = [c for c in m["changes"] if c["seq"] > after]
    return 200, {"enabled": m["on"], "lines": [c for c in m["changes"] if "k" in c],
                 "sent": [c for c in m["changes"] if "order_id" in c], "cursor": m["changes"][-1]["seq"] if m["changes"] else after}


def _m_stock(iid, body, req):
    """Stock-area sync: keeps the PC's areas, takes a PC edit made on the count it last saw (else the phone's count
    stays and the PC sees the conflict), and answers every count with the areas' hash."""
    m = _m(iid)
    m["areas"] = body.get("areas") or []
    for e in body.get("edits") or []:
        key = "%s|%s" % (e.get("area"), e.get("k"))
        now = m["counts"].get(key)
        if now is None or now["rev"] in (str(e.get("base_rev") or ""), str(e.get("rev") or "")):
            m["counts"][key] = {"area": str(e.get("area")), "k": str(e.get("k")), "qty": e.get("qty"),
                                "rev": str(e.get("rev") or ""), "updated": time.strftime("%Y-%m-%d %H:%M:%S")}
    digest = hashlib.sha256(json.dumps(m["areas"], sort_keys=True, ensure_ascii=False).encode()).hexdigest()[:16]
    return 200, {"ok": True, "counts": list(m["counts"].values()), "hash": digest}


def _m_send(iid, m, date, pid, req):
    """Sends one vendor's order of the board as a reply link (routes_purchase's order), with the phone's edits."""
    board = next((b for b in (m["board"] or {}).get("boards") or [] if b.get("date") == date), {})
    v = next((v for v in board.get("vendors") or [] if v.get("pid") == pid), None)
    if v is None:
        return 404, {"ok": False, "error": "no_vendor"}
    rows = {r["k"]: dict(r) for r in v.get("rows") or []}
    note = v.get("note") or ""
    for c in m["changes"]:
        if c.get("date") == date and c.get("pid") == pid and c.get("k") == "#note":
            note = c["memo"]
        elif c.get("date") == date and c.get("pid") == pid and c.get("k") in rows:
            rows[c["k"]].update(qty=c["qty"], memo=c["memo"])
    items = [{"k": r["k"], "name": r.get("name", ""), "spec": r.get("spec", ""), "unit": r.get("unit", ""), "qty": r["qty"],
              "slot": r.get("slot", ""), "memo": r.get("memo", ""), "barcodes": r.get("barcodes") or [], "ret": None}
             for r in rows.values() if r.get("qty")]
    items += [{"k": r["k"], "name": r.get("name", ""), "spec": r.get("spec", ""), "unit": r.get("unit", ""), "qty": -(r.get("qty") or 0),
               "slot": "", "memo": r.get("memo", ""), "barcodes": [], "ret": {"from": r.get("from"), "price": r.get("price")}}
              for r in v.get("returns") or []]
    if not items:
        return 400, {"ok": False, "error": "empty_order"}
    order = {"catalog": v.get("catalog"), "ref": date + "|" + pid, "order_date": date, "vendor_label": v.get("name", ""),
             "vendor_biz": v.get("vendor_biz", ""), "balance": v.get("balance") if v.get("include_balance") else None,
             "note": "입고일 " + date + (" · " + note.strip() if note.strip() else ""), "items": items}
    orders = STATE.setdefault("po_orders", {})
    o = next((o for o in orders.values() if o["install"] == iid and o["ref"] == order["ref"] and not o["closed"]), None)
    if o is None:
        o = {"id": "po" + secrets.token_hex(6), "install": iid, "ref": order["ref"], "order": order, "pin": _pin(),
             "closed": False, "replies": [], "acked": 0, "ver": 1}
        orders[o["id"]] = o
    elif o["order"].get("items") != items:
        o.update(order=order, ver=o.get("ver", 1) + 1)
    m["seq"] += 1
    sent = {"date": date, "pid": pid, "order_id": o["id"], "link": _base(req) + "/o/r/" + o["id"], "pin": o["pin"], "seq": m["seq"]}
    m["changes"].append(sent)
    return 200, {"ok": True, "order_id": o["id"], "link": sent["link"], "pin": o["pin"]}


def _m_phone(req):
    """The phone's side of the board link /o/m/<mid>: GET ?pin= shows the PC's board and stock areas with their counts;
    POST {pin, lines: [{date, pid, k, qty, slot, memo, price?}]} edits the board (k "#note" is the vendor's note, a
    return key its return), {pin, counts: [{area, k, qty}]} counts stock, {pin, send: {date, pid}} sends that
    vendor's order as a reply link."""
    mid = req.path[len("/o/m/"):].strip("/")
    body = req.json() if req.method == "POST" else {}
    with LOCK:
        iid, m = next(((i, m) for i, m in STATE.get("po_m", {}).items() if m["on"] and m["mid"] == mid), (None, None))
        if m is None:
            return 404, {"ok": False, "error": "unknown_link"}
        if str(body.get("pin") or req.query.get("pin") or "") != m["pin"]:
            return 403, {"ok": False, "error": "bad_pin"}
        if req.method == "GET":
            return 200, {"ok": True, "board": m["board"], "areas": m["areas"], "counts": list(m["counts"].values())}
        for ln in body.get("lines") or []:
            m["seq"] += 1
            change = {f: str(ln.get(f) or "") for f in ("date", "pid", "k", "slot", "memo")}
            change.update({"qty": ln.get("qty"), "seq": m["seq"]}, **({"price": ln["price"]} if "price" in ln else {}))
            m["changes"].append(change)
        for c in body.get("counts") or []:
            m["counts"]["%s|%s" % (c.get("area"), c.get("k"))] = {"area": str(c.get("area")), "k": str(c.get("k")), "qty": c.get("qty"),
                                                                 "rev": secrets.token_hex(8), "updated": time.strftime("%Y-%m-%d %H:%M:%S")}
        if body.get("send"):
            return _m_send(iid, m, str(body["send"].get("date") or ""), str(body["send"].get("pid") or ""), req)
        return 200, {"ok": True, "seq": m["seq"]}


ROUTES = {
    ("POST", "/x/pc/state"): signed(_x_state),
    ("POST", "/x/pc/set"): signed(_x_set),
    ("POST", "/x/pc/withdraw"): signed(_x_withdraw),
    ("POST", "/x/pc/decide"): signed(_x_decide),
    ("POST", "/x/pc/send"): signed(_x_send),
    ("POST", "/x/pc/inbox"): signed(_x_inbox),
    ("POST", "/x/pc/ack"): signed(_x_ack),
    ("POST", "/x/pc/sent-status"): signed(_x_sent_status),
    ("POST", "/x/_test/enroll"): _x_enroll,
    ("POST", "/pilot/pc/status"): signed(_pilot),
    ("POST", "/pilot/pc/request"): signed(_pilot_request),
    ("POST", "/pilot/pc/withdraw"): signed(_pilot_withdraw),
    ("POST", "/pt/biz/status"): signed(_biz_status),
    ("POST", "/pt/biz/validate"): signed(_biz_validate),
    ("POST", "/pt/biz/_test/set"): _biz_set,
    ("POST", "/j/pc/upsert"): signed(_j_upsert),
    ("POST", "/j/pc/reissue"): signed(_j_reissue),
    ("POST", "/j/pc/disable"): signed(_j_disable),
    ("POST", "/j/pc/invite"): signed(_j_invite),
    ("POST", "/j/pc/links"): signed(_j_links),
    ("POST", "/j/pc/adopt"): signed(_j_adopt),
    ("POST", "/j/pc/catalog"): signed(_j_catalog),
    ("POST", "/j/pc/settings"): signed(_j_settings),
    ("POST", "/j/pc/orders"): signed(_j_orders),
    ("POST", "/j/pc/ack"): signed(_j_ack),
    ("POST", "/j/pc/find"): signed(_j_find_order),
    ("POST", "/j/pc/day-orders"): signed(_j_day_orders),
    ("POST", "/j/pc/hot"): signed(_j_hot),
    ("POST", "/j/pc/hot-status"): signed(_j_hot_status),
    ("POST", "/j/pc/close"): signed(_j_close),
    ("POST", "/j/pc/close-status"): signed(_j_close_status),
    ("POST", "/j/pc/guest-hidden"): signed(_j_guest_hidden),
    ("POST", "/j/pc/group-requests"): signed(_j_requests("requests")),
    ("POST", "/j/pc/doc-requests"): signed(_j_requests("doc_requests")),
    ("POST", "/j/pc/docs"): signed(_j_docs),
    ("POST", "/j/m/link"): _j_phone_link,
    ("POST", "/d/pc/staff"): signed(_d_staff),
    ("POST", "/d/pc/staff-off"): signed(_d_staff_off),
    ("POST", "/d/pc/board"): signed(_d_keep("board")),
    ("POST", "/d/pc/ledgers"): signed(_d_keep("ledgers")),
    ("POST", "/d/pc/pull"): signed(_d_pull),
    ("POST", "/d/pc/deals"): signed(_d_after("deals", "deals", 300)),
    ("POST", "/d/pc/baldocs"): signed(_d_after("baldocs", "docs", 20)),
    ("POST", "/d/pc/fixes"): signed(_d_fixes),
    ("POST", "/d/pc/fix-decide"): signed(_d_fix_decide),
    ("POST", "/d/pc/sign"): signed(_d_sign),
    ("POST", "/d/pc/photo"): signed(_d_photo),
    ("POST", "/d/pc/receipt"): signed(_d_receipt),
    ("POST", "/d/pc/store-link"): signed(_d_store_link),
    ("POST", "/d/pc/visits"): signed(_d_visits),
    ("POST", "/d/pc/visit-confirm"): signed(_d_visit_confirm),
    ("POST", "/d/pc/visit-discard"): signed(_d_visit_discard),
    ("POST", "/d/m/done"): _d_phone,
    ("POST", "/d/m/fix"): _d_phone,
    ("POST", "/d/m/visit"): _d_phone,
    ("POST", "/d/m/deal"): _d_phone,
    ("POST", "/d/m/baldoc"): _d_phone,
    ("POST", "/g/pc/create"): signed(_g_create),
    ("POST", "/g/pc/update"): signed(_g_update),
    ("POST", "/g/pc/invite"): signed(_g_invite),
    ("POST", "/g/pc/sheet"): signed(_g_sheet),
    ("POST", "/g/pc/calendar"): signed(_g_calendar),
    ("POST", "/g/pc/invites"): signed(_g_invites),
    ("POST", "/g/pc/view"): signed(_g_view),
    ("POST", "/g/pc/entry"): signed(_g_entry),
    ("POST", "/a/pc/grant"): signed(_a_grant),
    ("POST", "/a/pc/revoke"): signed(_a_revoke),
    ("POST", "/a/pc/grants"): signed(_a_grants),
    ("POST", "/o/pc/sales-invites"): signed(_o_invites),
    ("POST", "/o/pc/sales-drafts"): signed(_o_drafts),
    ("POST", "/o/pc/sales-open"): signed(_o_open),
    ("POST", "/o/pc/sales-accept"): signed(_o_accept),
    ("POST", "/o/pc/sales-connect"): signed(_o_connect),
    ("POST", "/o/pc/sales-disconnect"): signed(_o_disconnect),
    ("POST", "/o/pc/sales-reply"): signed(_o_reply),
    ("POST", "/o/pc/m/setup"): signed(_m_setup),
    ("POST", "/o/pc/m/off"): signed(_m_off),
    ("POST", "/o/pc/m/board"): signed(_m_board),
    ("POST", "/o/pc/m/pull"): signed(_m_pull),
    ("POST", "/o/pc/m/stock"): signed(_m_stock),
    ("POST", "/q/pc/sync"): signed(_q_sync),
    ("POST", "/q/m/slip"): _q_slip,
    ("POST", "/q/m/sign"): _q_sign,
}

PREFIX_ROUTES = [
    ("GET", "/j/o/", _j_customer),
    ("POST", "/j/o/", _j_customer),
    ("POST", "/g/pc/", signed(_g_simple)),
    ("GET", "/g/o/", _g_guest),
    ("POST", "/g/o/", _g_guest),
    ("GET", "/q/d/", _q_door),
    ("POST", "/q/d/", _q_door),
    ("GET", "/o/m/", _m_phone),
    ("POST", "/o/m/", _m_phone),
]
