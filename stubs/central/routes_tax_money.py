"""Routes of part tax_money on the central stand-in: the tax-invoice service (Popbill) behind /pb/*.

Not Popbill and not the vendor's server: a small local replacement that issues and answers for real,
in memory. Each install (header X-Install-Id) and business (body "corp", "" for the main business)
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
