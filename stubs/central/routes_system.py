"""Routes of part system on the central stand-in: licence, remote backup, relay, phone and operator.

The licence endpoints always refuse: this stand-in issues no trial, key or signed state, so the
program's own offline grace and read-only states decide what the user may do.
"""



def refuse_licence(req):
    """Every licence call (/lic/activate, /lic/heartbeat, /lic/sub-join, /lic/pair, /lic/pw-reset...)."""
    return 403, {"ok": False, "detail": "license_refused"}


ROUTES = {}
PREFIX_ROUTES = [("POST", "/lic/", refuse_licence)]


# ---- operator console and remote support ------------------------------------------------------
# Operators are designated in the management web, which this stand-in does not have: an install id
# listed in DATA/operators.json (["pc-..."]) counts as an operator PC. Customers come from
# DATA/customers.json (a list of customer objects as /op/customers returns them, each with
# optional "pcs", "payments" and "timeline" lists). Support agents come from DATA/agents.json
# ([{"id": "a1", "no": 1, "name": "..."}]). Remote-support sessions live in memory.
import hashlib as _hashlib
import hmac as _hmac
import json as _json
import secrets as _secrets
import time as _time


def _verified(req):
    install = STATE.setdefault("core", {"installs": {}, "published": {}})["installs"].get(
        (req.headers.get("X-Install-Id") or "").strip())
    ts = req.headers.get("X-Timestamp") or ""
    sig = (req.headers.get("X-Signature") or "").strip().lower()
    if install is None or not ts.isdigit() or abs(_time.time() - int(ts)) > 600:
        return False
    want = _hmac.new(install["secret"].encode(), ts.encode() + b"\n" + req.body, _hashlib.sha256).hexdigest()
    return _hmac.compare_digest(want, sig)


def _load(name, default):
    path = DATA / name
    try:
        return _json.loads(path.read_text(encoding="utf-8")) if path.exists() else default
    except ValueError:
        return default


def _operator_gate(req):
    if not _verified(req):
        return 401, {"ok": False, "detail": "install_auth_required"}
    if (req.headers.get("X-Install-Id") or "").strip() not in _load("operators.json", []):
        return 404, {"ok": False, "detail": "not_operator"}
    return None


def _sessions():
    return STATE.setdefault("rs_sessions", {})


def op_whoami(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    install = STATE["core"]["installs"][req.headers.get("X-Install-Id").strip()]
    return 200, {"operator": True, "pcName": install.get("pc_name", ""), "store": "",
                 "features": ["customers", "remote"], "plans": _load("plans.json", [])}


def op_customers(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    body = req.json()
    q = str(body.get("q") or "").strip().lower()
    flt = str(body.get("filter") or "all")
    rows = []
    for c in _load("customers.json", []):
        text = " ".join(str(c.get(k, "")) for k in ("store", "bizNo", "phone", "owner")).lower()
        if q and q not in text:
            continue
        days = c.get("daysLeft")
        if flt == "soon" and not (isinstance(days, int) and 0 <= days <= 14):
            continue
        if flt == "expired" and not (isinstance(days, int) and days < 0):
            continue
        if flt in ("trial", "suspended") and c.get("status") != flt:
            continue
        rows.append({k: v for k, v in c.items() if k not in ("pcs", "payments", "timeline")})
    return 200, {"customers": rows[:200], "total": len(rows)}


def op_customer(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    cid = str(req.json().get("cid") or "")
    for c in _load("customers.json", []):
        if str(c.get("cid")) == cid:
            return 200, c
    return 404, {"ok": False, "detail": "customer_not_found"}


def op_rs_list(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    active, recent = [], []
    for s in _sessions().values():
        row = {"id": s["id"], "store": s["store"], "pcName": s["pcName"], "version": "", "agent": s["agent"],
               "requested": s["requested"], "state": s["state"], "stateKo": ""}
        if s["state"] in ("waiting", "connected"):
            row["minutesLeft"] = max(0, 30 - int((_time.time() - s["at"]) // 60))
            active.append(row)
        else:
            row.update({"reason": s.get("reason", ""), "minutes": int((_time.time() - s["at"]) // 60)})
            recent.append(row)
    return 200, {"active": active, "recent": recent[-20:]}


def op_rs_connect(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    s = _sessions().get(str(req.json().get("id") or ""))
    if s is None or s["state"] not in ("waiting", "connected"):
        return 404, {"ok": False, "detail": "customer_not_found"}
    s["state"] = "connected"
    return 200, {"rustdeskId": s["rustdeskId"]}


def op_rs_end(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    s = _sessions().get(str(req.json().get("id") or ""))
    if s is not None:
        s.update(state="ended", reason="상담원이 끝냄")
    return 200, {"ok": True}


def rs_agents(req):
    if not _verified(req):
        return 401, {"detail": "unknown_or_revoked_install"}
    busy = {s["agent"] for s in _sessions().values() if s["state"] in ("waiting", "connected")}
    return 200, {"agents": [dict(a, busy=a.get("name") in busy) for a in _load("agents.json", [])]}


def rs_request(req):
    if not _verified(req):
        return 401, {"detail": "unknown_or_revoked_install"}
    body = req.json()
    agent = next((a for a in _load("agents.json", []) if str(a.get("id")) == str(body.get("agent"))), None)
    rid = str(body.get("rustdeskId") or "")
    if agent is None or not rid.isdigit():
        return 400, {"detail": "잘못된 원격지원 요청입니다."}
    install = STATE["core"]["installs"][req.headers.get("X-Install-Id").strip()]
    sid = "rs-" + _secrets.token_hex(6)
    with LOCK:
        _sessions()[sid] = {"id": sid, "store": install.get("serial", ""), "pcName": install.get("pc_name", ""),
                            "agent": agent.get("name", ""), "rustdeskId": rid, "state": "waiting",
                            "requested": _time.strftime("%Y-%m-%d %H:%M"), "at": _time.time()}
    return 200, {"id": sid}


def rs_state(req):
    if not _verified(req):
        return 401, {"detail": "unknown_or_revoked_install"}
    s = _sessions().get(str(req.json().get("id") or ""))
    if s is not None and s["state"] in ("waiting", "connected") and _time.time() - s["at"] > 1800:
        s.update(state="expired", reason="시간 초과")
    return 200, {"state": s["state"] if s else "lost"}


def rs_end(req):
    if not _verified(req):
        return 401, {"detail": "unknown_or_revoked_install"}
    s = _sessions().get(str(req.json().get("id") or ""))
    if s is not None and s["state"] in ("waiting", "connected"):
        s.update(state="cancelled", reason=str(req.json().get("reason") or ""))
    return 200, {"ok": True}


ROUTES.update({
    ("POST", "/op/whoami"): op_whoami,
    ("POST", "/op/customers"): op_customers,
    ("POST", "/op/customer"): op_customer,
    ("POST", "/op/rs/list"): op_rs_list,
    ("POST", "/op/rs/connect"): op_rs_connect,
    ("POST", "/op/rs/end"): op_rs_end,
    ("POST", "/rs/agents"): rs_agents,
    ("POST", "/rs/request"): rs_request,
    ("POST", "/rs/state"): rs_state,
    ("POST", "/rs/end"): rs_end,
})
