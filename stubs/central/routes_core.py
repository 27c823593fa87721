"""Routes of part core on the central stand-in: install registration (the PC's publish key), the
public share of statements and tables (CentralPublisher in src/CentralPublisher.cs) and the record of
the AI consent (AiConsent, /ai/consent).

Not the vendor's server: a small local replacement. /p/pc/register gives an install id and a secret
(kept with the serial it was bound to); /p/pc/publish and /p/pc/pdf check the request's
HMAC signature (X-Install-Id, X-Timestamp, X-Signature over timestamp + "\\n" + body) and keep the
table and its PDF; GET /s/<token> shows the kept table as a page and /s/<token>.pdf its PDF.
The public address is this server's own address (not reachable from outside), so the program treats
it as a link that only works on this machine.
"""
import base64
import datetime
import html
import secrets
import time


def _core():
    return STATE.setdefault("core", {"installs": {}, "published": {}})


def _register(req):
    body = req.json()
    installs = _core()["installs"]
    install_id = str(body.get("install_id") or "").strip()
    if not install_id or install_id not in installs:
        install_id = "pc-" + secrets.token_hex(8)
    secret = secrets.token_hex(24)
    with LOCK:
        installs[install_id] = {"secret": secret, "serial": str(body.get("serial") or ""),
                                "pc_name": str(body.get("pc_name") or "")}
    return 200, {"install_id": install_id, "secret": secret}


def _verified(req):
    return signed_install(req) is not None


def _consent(req):
    if not _verified(req):
        return 401, {"ok": False, "error": "bad_signature"}
    body = req.json()
    with LOCK:
        STATE.setdefault("ai_consent", {})[req.headers.get("X-Install-Id")] = {
            "agree": bool(body.get("agree")), "version": str(body.get("version") or ""), "at": time.time()}
    return 200, {"ok": True}


def _base(req):
    host = req.headers.get("Host") or "127.0.0.1"
    return "http://" + host


def _publish(req):
    if not _verified(req):
        return 401, {"ok": False, "error": "bad_signature"}
    body = req.json()
    token = secrets.token_urlsafe(12)
    expires = (datetime.datetime.utcnow() + datetime.timedelta(days=30)).replace(microsecond=0).isoformat() + "Z"
    proof = "%06d" % secrets.randbelow(1000000)
    with LOCK:
        _core()["published"][token] = {"table": body, "pdf": None, "proof": proof, "expires": expires,
                                       "install": req.headers.get("X-Install-Id")}
    return 200, {"url": _base(req) + "/s/" + token, "token": token, "proof_code": proof, "expires_at": expires}


def _pdf(req):
    if not _verified(req):
        return 401, {"ok": False, "error": "bad_signature"}
    item = _core()["published"].get(req.query.get("token", ""))
    if item is None or item["install"] != req.headers.get("X-Install-Id"):
        return 404, {"ok": False, "error": "unknown_token"}
    if not req.body.startswith(b"%PDF"):
        return 400, {"ok": False, "error": "not_pdf"}
    with LOCK:
        item["pdf"] = base64.b64encode(req.body).decode("ascii")
    return 200, {"ok": True}


def _show(req):
    token = req.path[len("/s/"):]
    if token.endswith("/data") and token[:-5] in _core()["published"] and "slip_data" in STATE: return STATE["slip_data"](_core()["published"][token[:-5]])
    want_pdf = token.endswith(".pdf")
    item = _core()["published"].get(token[:-4] if want_pdf else token)
    if item is None:
        return 404, {"ok": False, "error": "not_found"}
    if want_pdf:
        return (200, base64.b64decode(item["pdf"]), "application/pdf") if item["pdf"] else (404, {"ok": False, "error": "no_pdf"})
    t = item["table"]
    meta = t.get("meta") or {}
    e = lambda v: html.escape(str(v if v is not None else ""))
    rows = "".join(
        "<tr>" + "".join("<td>%s</td>" % e(r.get(k)) for k in
                         ("specification", "name", "unit", "quantity", "unit_price", "amount", "remark")) + "</tr>"
        for r in t.get("rows") or [])
    page = ("<!doctype html><meta charset='utf-8'><title>%s</title><h1>%s</h1><p>%s · %s · 확인번호 %s</p>"
            "<table border=1><tr><th>규격</th><th>품명</th><th>단위</th><th>수량</th><th>단가</th><th>금액</th><th>비고</th></tr>%s</table>"
            "<p>합계 %s</p>") % (e(meta.get("title") or "거래명세표"), e(meta.get("title") or "거래명세표"),
                                e(t.get("partner")), e(t.get("date")), e(item["proof"]), rows, e(t.get("total")))
    return 200, page.encode("utf-8"), "text/html; charset=utf-8"


ROUTES = {
    ("POST", "/p/pc/register"): _register,
    ("POST", "/p/pc/publish"): _publish,
    ("POST", "/p/pc/pdf"): _pdf,
    ("POST", "/ai/consent"): _consent,
}
PREFIX_ROUTES = [("GET", "/s/", _show)]
