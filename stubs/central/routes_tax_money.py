"""Routes of part tax_money on the central stand-in: the tax-invoice service (Popbill) behind /pb/*,
and the receipt network (statements between a supplier and its buyers) behind /receipt/*.

Not Popbill and not the vendor's server: a small local replacement that issues and answers for real,
kept in STATE. Each install (header X-Install-Id) and business (body "corp", "" for the main business)
has its own link membership, consent, certificate and documents. /pb/issue checks the document
(buyer number, totals of the lines, the issue deadline with its late confirmation, a document number
used once), gives it an approval number and keeps it; /pb/states answers each document's state
(issued, sent to the tax office from the next day on, cancelled, or not received); /pb/cancel
cancels a document not yet sent.

Billing: the plan that allows electronic issuing answers unpaid ("allowed": false). Only a test's
own call to /pb/_test/plan may set it.
"""
import datetime
import json
import random

FREE_MONTHLY = 50
PRICE = 220


def _pb():
    return STATE.setdefault("pb", {"installs": {}, "plans": {}, "seq": 0})


def _install(req):
    return (req.headers.get("X-Install-Id") or "").strip()


def _corp(req, body):
    return str(body.get("corp") or "").strip()


def _account(req, body):
    inst = _pb()["installs"].setdefault(_install(req), {})
    return inst.setdefault(_corp(req, body), {
        "member": False, "consent": False, "withdrawn": False, "cert": False,
        "docs": {}, "used": {}, "points": 0, "corpName": str(body.get("corpName") or ""),
    })


def _today():
    return datetime.date.today()


def _month_key(d):
    return d.strftime("%Y-%m")


def _free_left(acc):
    return max(0, FREE_MONTHLY - acc["used"].get(_month_key(_today()), 0))


def _status(req):
    body = req.json()
    with LOCK:
        acc = _account(req, body)
        allowed = bool(_pb()["plans"].get(_install(req), False))
        free_left = _free_left(acc)
        return 200, {
            "allowed": allowed, "configured": True, "enabled": True,
            "corpReady": len(_install(req)) > 0,
            "member": acc["member"], "certOk": acc["cert"],
            "certIssuer": "시험용 인증기관" if acc["cert"] else "",
            "certExpire": (_today() + datetime.timedelta(days=365)).isoformat() if acc["cert"] else "",
            "freeLeft": free_left, "free": FREE_MONTHLY, "points": acc["points"], "price": PRICE,
            "creditsLeft": free_left + acc["points"] // PRICE,
            "consentRecorded": acc["consent"], "consentWithdrawn": acc["withdrawn"],
            "corpName": acc["corpName"], "test": True,
        }


def _join(req):
    body = req.json()
    with LOCK:
        acc = _account(req, body)
        already = acc["member"]
        acc["member"] = True
        acc["corpName"] = str(body.get("corpName") or acc["corpName"])
        if body.get("consent") is True:
            acc["consent"], acc["withdrawn"] = True, False
        return 200, {"ok": True, "already": already, "consentRecorded": acc["consent"]}


def _consent(req):
    body = req.json()
    with LOCK:
        acc = _account(req, body)
        if body.get("consent") is True:
            acc["consent"], acc["withdrawn"] = True, False
        return 200, {"ok": True, "consentRecorded": acc["consent"]}


def _consent_withdraw(req):
    body = req.json()
    with LOCK:
        acc = _account(req, body)
        acc["consent"], acc["withdrawn"] = False, True
        return 200, {"ok": True, "message": "팝빌 연동 가입을 위한 개인정보 제3자 제공 동의를 철회했습니다."}


def _cert_url(req):
    body = req.json()
    host = req.headers.get("Host") or "127.0.0.1"
    return 200, {"url": f"http://{host}/pb/cert-page?install={_install(req)}&corp={_corp(req, body)}"}


def _cert_page(req):
    """The page the certificate link opens: registering here marks the certificate as registered."""
    with LOCK:
        inst = _pb()["installs"].setdefault(req.query.get("install", ""), {})
        acc = inst.get(req.query.get("corp", ""))
        if acc is None:
            return 404, {"detail": "가입하지 않은 사업자입니다."}
        acc["cert"] = True
    html = "<!doctype html><meta charset='utf-8'><p>공동인증서를 등록했습니다(시험용 대체 서버).</p>"
    return 200, html.encode("utf-8"), "text/html; charset=utf-8"


def _deadline(write_date):
    """The 10th of the month after the write date, moved past a weekend."""
    first = (write_date.replace(day=1) + datetime.timedelta(days=32)).replace(day=10)
    while first.weekday() >= 5:
        first += datetime.timedelta(days=1)
    return first


def _issue(req):
    body = req.json()
    mgt = str(body.get("mgtKey") or "")
    inv = body.get("invoice") or {}
    with LOCK:
        acc = _account(req, body)
        if not _pb()["plans"].get(_install(req), False):
            return 403, {"detail": "지금 요금제에서는 전자발행을 쓸 수 없습니다."}
        if not acc["member"]:
            return 403, {"detail": "팝빌 연동 가입이 필요합니다."}
        if not acc["cert"]:
            return 412, {"detail": "cert_required: 공동인증서가 팝빌에 등록되지 않았습니다."}
        if not mgt:
            return 400, {"detail": "문서번호가 없습니다."}
        if mgt in acc["docs"]:
            return 400, {"detail": f"이미 사용한 문서번호입니다({mgt})."}
        buyer = inv.get("buyer") or {}
        corp_num = "".join(c for c in str(buyer.get("corpNum") or "") if c.isdigit())
        if len(corp_num) != 10:
            return 400, {"detail": "공급받는자 사업자번호가 올바르지 않습니다."}
        if not str((inv.get("invoicer") or {}).get("corpName") or "").strip():
            return 400, {"detail": "공급자 상호가 비어 있습니다."}
        items = inv.get("items") or []
        try:
            supply, tax, total = int(inv.get("supply")), int(inv.get("tax")), int(inv.get("total"))
            write = datetime.datetime.strptime(str(inv.get("writeDate")), "%Y%m%d").date()
        except (TypeError, ValueError):
            return 400, {"detail": "작성일자·금액을 읽지 못했습니다."}
        if supply + tax != total or sum(int(i.get("supply") or 0) for i in items) != supply \
                or sum(int(i.get("tax") or 0) for i in items) != tax:
            return 400, {"detail": "품목 합계와 공급가액·세액이 맞지 않습니다."}
        if write > _today():
            return 400, {"detail": "작성일자가 오늘보다 뒤입니다."}
        late = body.get("late") or {}
        if _today() > _deadline(write) and late.get("ack") is not True:
            return 409, {"detail": f"late_confirm_required: 발급기한({_deadline(write).isoformat()})이 지났습니다. 지연 발행을 확인하고 사유를 골라 다시 보내 주세요."}
        month = _month_key(_today())
        if _free_left(acc) > 0:
            acc["used"][month] = acc["used"].get(month, 0) + 1
        elif acc["points"] >= PRICE:
            acc["points"] -= PRICE
        else:
            return 402, {"detail": "포인트가 부족합니다."}
        _pb()["seq"] += 1
        nts = f"{write:%Y%m%d}-4100{_pb()['seq']:04d}-{random.randint(0, 99999999):08d}"
        acc["docs"][mgt] = {"nts": nts, "state": 300, "issued": _today().isoformat(), "invoice": inv,
                            "modify": body.get("modify"), "emailSubject": body.get("emailSubject", "")}
        return 200, {"ok": True, "ntsConfirmNum": nts, "stateCode": 300}


def _state_of(doc):
    if doc["state"] == 600:
        return 600, "발행취소"
    if datetime.date.fromisoformat(doc["issued"]) < _today():
        return 304, "전송완료"
    return 300, "발행완료"


def _states(req):
    body = req.json()
    keys = body.get("mgtKeys") or []
    missing = body.get("checkMissing") or {}
    out = {}
    with LOCK:
        acc = _account(req, body)
        for k in keys:
            doc = acc["docs"].get(k)
            if doc is None:
                if k in missing:
                    out[k] = {"stateCode": 0, "text": "미접수", "issueStatus": "notReceived"}
                continue
            code, text = _state_of(doc)
            out[k] = {"stateCode": code, "text": text, "canCancel": code == 300, "canModify": code == 304,
                      "ntsConfirmNum": doc["nts"], "issueStatus": "accepted"}
    return 200, {"states": out}


def _cancel(req):
    body = req.json()
    with LOCK:
        acc = _account(req, body)
        doc = acc["docs"].get(str(body.get("mgtKey") or ""))
        if doc is None:
            return 404, {"detail": "팝빌에 없는 문서번호입니다."}
        code, _ = _state_of(doc)
        if code == 304:
            return 409, {"detail": "국세청에 전송한 문서는 발행취소할 수 없습니다 — 수정세금계산서를 발행해 주세요."}
        doc["state"] = 600
        return 200, {"ok": True}


def _test_plan(req):
    """Test-only: the paid plan for this install (the stand-in answers unpaid until a test sets it)."""
    body = req.json()
    with LOCK:
        _pb()["plans"][_install(req) or str(body.get("install") or "")] = bool(body.get("allowed"))
        if "points" in body:
            for acc in _pb()["installs"].get(_install(req), {}).values():
                acc["points"] = int(body["points"])
    return 200, {"ok": True}


ROUTES = {
    ("POST", "/pb/status"): _status,
    ("POST", "/pb/join"): _join,
    ("POST", "/pb/consent"): _consent,
    ("POST", "/pb/consent-withdraw"): _consent_withdraw,
    ("POST", "/pb/cert-url"): _cert_url,
    ("GET", "/pb/cert-page"): _cert_page,
    ("POST", "/pb/issue"): _issue,
    ("POST", "/pb/states"): _states,
    ("POST", "/pb/cancel"): _cancel,
    ("POST", "/pb/_test/plan"): _test_plan,
}


# ---- The receipt network (거래 연결) behind /receipt/*: a supplier's PC (/receipt/pc, by install)
# invites buyers, sends statements and sees their inspection; a buyer's receiving box (/receipt/join
# gives it a token, then /receipt/receiver with X-Receipt-Token) lists what was sent to it, proposes
# the received quantities and reports the purchase as applied.

import secrets
import time


def _rn():
    return STATE.setdefault("receipt", {"connections": {}, "documents": {}, "notices": [], "tokens": {}, "seq": 0})


def _rn_id(prefix):
    _rn()["seq"] += 1
    return f"{prefix}{_rn()['seq']}"


def _rn_list(conns, docs, notices):
    return 200, {"connections": conns, "documents": docs, "notices": notices, "more": False, "cursor": None}


def _receipt_pc(req):
    body = req.json()
    action = body.get("action")
    me = _install(req)
    with LOCK:
        rn = _rn()
        mine = {k: c for k, c in rn["connections"].items() if c["supplier"] == me}
        if action == "list":
            docs = [d for d in rn["documents"].values() if d["connection_id"] in mine]
            return _rn_list(list(mine.values()), docs, [n for n in rn["notices"] if n["supplier"] == me])
        if action == "invite":
            cid = _rn_id("c")
            conn = {"id": cid, "supplier": me, "name": str(body.get("name") or ""), "biz": str(body.get("biz") or ""),
                    "display_name": str(body.get("name") or ""), "state": "invited", "code": secrets.token_hex(4),
                    "notices": False, "promotions": False}
            rn["connections"][cid] = conn
            return 200, {"ok": True, "connection": conn, "code": conn["code"]}
        conn = mine.get(str(body.get("id") or body.get("connection") or ""))
        if action in ("connect", "disconnect"):
            if conn is None:
                return 404, {"detail": "연결을 찾지 못했습니다."}
            conn["state"] = "active" if action == "connect" else "blocked"
            return 200, {"ok": True, "connection": conn}
        if action == "send":
            if conn is None or conn["state"] != "active":
                return 409, {"detail": "연결된 거래처에만 보낼 수 있습니다."}
            source = str(body.get("source") or "")
            for d in rn["documents"].values():
                if d["connection_id"] == conn["id"] and d["source_key"] == source and d["state"] not in ("complete", "superseded"):
                    d["state"] = "superseded"
            did = _rn_id("d")
            payload = body.get("payload") or {}
            rn["documents"][did] = {"id": did, "connection_id": conn["id"], "source_key": source,
                                   "revision": body.get("revision"), "state": "sent", "payload": payload,
                                   "buyer_name": conn["name"], "buyer_biz": conn["biz"], "updated": int(time.time())}
            return 200, {"ok": True, "id": did}
        doc = rn["documents"].get(str(body.get("id") or ""))
        if action == "decide":
            if doc is None or doc["connection_id"] not in mine or doc["state"] != "proposed":
                return 409, {"detail": "승인할 검수 요청이 없습니다."}
            doc["state"] = "approved" if body.get("decision") == "approve" else "rejected"
            doc["decision"] = {"approver": body.get("approver"), "note": body.get("note")}
            doc["updated"] = int(time.time())
            return 200, {"ok": True}
        if action == "applied":
            if doc is None or doc["connection_id"] not in mine or doc["state"] != "approved":
                return 409, {"detail": "매출에 반영할 승인 명세서가 없습니다."}
            doc["state"] = "sender_applied"
            doc["updated"] = int(time.time())
            return 200, {"ok": True}
        if action == "notify":
            ids = [i for i in body.get("connections") or [] if i in mine]
            rn["notices"].append({"id": _rn_id("n"), "supplier": me, "connections": ids, "kind": body.get("kind"),
                                  "title": body.get("title"), "body": body.get("body"), "sent": int(time.time())})
            return 200, {"ok": True, "sent": len(ids)}
    return 400, {"detail": "알 수 없는 요청입니다."}


def _receipt_join(req):
    body = req.json()
    with LOCK:
        rn = _rn()
        conn = next((c for c in rn["connections"].values() if c["code"] == str(body.get("code") or "")), None)
        if conn is None:
            return 404, {"detail": "초대 코드를 찾지 못했습니다."}
        token = secrets.token_hex(16)
        rn["tokens"][token] = conn["id"]
        conn["state"] = "pending"
        conn["display_name"] = str(body.get("name") or conn["display_name"])
        return 200, {"ok": True, "token": token, "connection": conn}


def _receipt_receiver(req):
    body = req.json()
    with LOCK:
        rn = _rn()
        cid = rn["tokens"].get(req.headers.get("X-Receipt-Token") or "")
        if cid is None:
            return 401, {"detail": "수신함을 먼저 등록해 주세요."}
        conn = rn["connections"][cid]
        docs = [d for d in rn["documents"].values() if d["connection_id"] == cid]
        action = body.get("action")
        if action == "list":
            notices = [n for n in rn["notices"] if cid in n["connections"]
                       and conn.get("promotions" if n["kind"] == "promotion" else "notices")]
            return _rn_list([conn], docs, notices)
        if action == "preferences":
            conn["notices"], conn["promotions"] = bool(body.get("notices")), bool(body.get("promotions"))
            return 200, {"ok": True}
        doc = rn["documents"].get(str(body.get("id") or ""))
        if doc is None or doc["connection_id"] != cid:
            return 404, {"detail": "명세서를 찾지 못했습니다."}
        if action == "propose" and doc["state"] in ("sent", "rejected"):
            lines = (doc["payload"] or {}).get("lines") or []
            qty = body.get("quantities") or []
            doc["proposal"] = {"lines": [dict(l, qty=q, amount=round(float(q) * float(l.get("price") or 0)))
                                         for l, q in zip(lines, qty)],
                               "date": (doc["payload"] or {}).get("date"), "supplier": (doc["payload"] or {}).get("supplier"),
                               "checker": body.get("checker"), "reason": body.get("reason")}
            doc["state"] = "proposed"
            doc["updated"] = int(time.time())
            return 200, {"ok": True}
        if action == "applied" and doc["state"] == "sender_applied":
            doc["state"] = "complete"
            doc["updated"] = int(time.time())
            return 200, {"ok": True}
    return 409, {"detail": "지금 할 수 없는 요청입니다."}


ROUTES.update({
    ("POST", "/receipt/pc"): _receipt_pc,
    ("POST", "/receipt/join"): _receipt_join,
    ("POST", "/receipt/receiver"): _receipt_receiver,
})
