"""Routes of part system on the central stand-in: licence, remote backup, relay, phone and operator.

The licence endpoints always refuse: this stand-in issues no trial, key or signed state, so the
program's own offline grace and read-only states decide what the user may do. Cloud backup is a
licensed job, so its endpoints refuse as an inactive licence (license_inactive).
"""



def refuse_licence(req):
    """Every licence call (/lic/activate, /lic/heartbeat, /lic/sub-join, /lic/pair, /lic/pw-reset...)."""
    return 403, {"ok": False, "detail": "license_refused"}


def refuse_backup(req):
    """Every cloud-backup call (/bk/pc/* and the restore side /bk/r/*): a licensed job, and no licence is active."""
    return 403, {"ok": False, "detail": "license_inactive"}


ROUTES = {}
PREFIX_ROUTES = [("POST", "/lic/", refuse_licence), ("POST", "/bk/", refuse_backup)]


# ---- operator console and remote support ------------------------------------------------------
# Operators are designated in the management web, which this stand-in does not have: an install id
# listed in DATA/operators.json (["pc-..."]) counts as an operator PC. Customers come from
# DATA/customers.json (a list of customer objects as /op/customers returns them, each with
# optional "pcs", "payments" and "timeline" lists). Support agents come from DATA/agents.json
# ([{"id": "a1", "no": 1, "name": "..."}]). Remote-support sessions are kept in STATE.
import hmac as _hmac
import json as _json
import secrets as _secrets
import time as _time


def _verified(req):
    return signed_install(req) is not None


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


# ---- shared: the signed PC side ---------------------------------------------------------------
import datetime as _dt


def _iid(req):
    return (req.headers.get("X-Install-Id") or "").strip()


def _pc_only(fn):
    """A route for the PC's own signed calls (the install registered at /p/pc/register)."""
    def wrapped(req):
        if not _verified(req):
            return 401, {"ok": False, "detail": "unknown_or_revoked_install"}
        return fn(req)
    return wrapped


def _now_iso():
    return _dt.datetime.utcnow().replace(microsecond=0).isoformat() + "Z"


# ---- phone link (/m/*) ------------------------------------------------------------------------
# The PC side is the program's (PhoneLink, PhoneCatalog, PhoneHygieneRemote, RelayLink's phone list).
# The phone is a device this stand-in does not have; its side is three plain calls: POST /m/ph/join
# {code, device} with the code from the pairing address (/m/?pair=CODE, valid 10 minutes) gives a
# token; POST /m/ph/job {token, job} queues a job as the phone app would send it (kind, text, mode,
# pages, ...); POST /m/ph/notes {token} reads what the PC answered. Mail intake and shared agents
# (/m/pc/mail, /m/pc/agent) are not served: nothing in the program opens them yet.
import threading as _threading

_WAKE = _threading.Condition()


def _m(iid):
    return STATE.setdefault("m", {}).setdefault(iid, {"code": "", "code_at": 0, "phones": [], "jobs": [], "notes": {},
                                                      "results": {}, "catalog": None, "hygiene": None, "next": 1})


def _phone(token):
    for iid, m in STATE.get("m", {}).items():
        for p in m["phones"]:
            if token and _hmac.compare_digest(p["token"], token):
                return iid, m, p
    return None, None, None


def m_pair(req):
    m = _m(_iid(req))
    with LOCK:
        m["code"], m["code_at"] = _secrets.token_urlsafe(9), _time.time()
    return 200, {"url": "http://%s/m/?pair=%s" % (req.headers.get("Host") or "127.0.0.1", m["code"]),
                 "phones": len(m["phones"])}


def m_inbox(req):
    m = _m(_iid(req))
    most = max(1, int(req.json().get("max") or 1))
    return 200, {"jobs": m["jobs"][:most]}


def m_ack(req):
    m = _m(_iid(req))
    body = req.json()
    ids = set(body.get("ids") or [])
    with LOCK:
        m["jobs"] = [j for j in m["jobs"] if j["id"] not in ids]
        m["notes"].update(body.get("notes") or {})
        m["results"].update(body.get("results") or {})
    return 200, {"ok": True}


def m_catalog(req):
    _m(_iid(req))["catalog"] = req.json()
    return 200, {"ok": True}


def m_hygiene_form(req):
    m = _m(_iid(req))
    m["hygiene"] = req.json().get("form")
    return 200, {"phones": len(m["phones"])}


def m_phones(req):
    m = _m(_iid(req))
    return 200, {"phones": [{"id": p["id"], "device": p["device"], "created": p["created"], "lastSeen": p["lastSeen"],
                             "byThisPc": True} for p in m["phones"]],
                 "relay": _relay_status(_iid(req))}


def m_phones_revoke(req):
    m = _m(_iid(req))
    pid = req.json().get("id")
    with LOCK:
        before = len(m["phones"])
        m["phones"] = [p for p in m["phones"] if p["id"] != pid]
    return 200, {"ok": len(m["phones"]) < before}


def m_ph_join(req):
    body = req.json()
    code = str(body.get("code") or "")
    for iid, m in STATE.get("m", {}).items():
        if code and m["code"] == code and _time.time() - m["code_at"] < 600:
            with LOCK:
                m["code"] = ""
                pid = m["next"]
                m["next"] += 1
                p = {"id": pid, "device": str(body.get("device") or "폰"), "created": _now_iso(), "lastSeen": _now_iso(),
                     "token": _secrets.token_urlsafe(24)}
                m["phones"].append(p)
            return 200, {"token": p["token"], "phone_id": pid}
    return 404, {"ok": False, "detail": "연결 번호가 맞지 않거나 시간이 지났습니다."}


def m_ph_job(req):
    body = req.json()
    iid, m, p = _phone(str(body.get("token") or ""))
    if p is None or not isinstance(body.get("job"), dict):
        return 401, {"ok": False, "detail": "unknown_phone"}
    with LOCK:
        job = dict(body["job"])
        job["id"] = "j%d" % m["next"]
        m["next"] += 1
        job.setdefault("created", _time.time())
        job["phone"] = p["id"]
        p["lastSeen"] = _now_iso()
        m["jobs"].append(job)
    return 200, {"id": job["id"]}


def m_ph_notes(req):
    iid, m, p = _phone(str(req.json().get("token") or ""))
    if p is None:
        return 401, {"ok": False, "detail": "unknown_phone"}
    return 200, {"notes": m["notes"], "results": m["results"], "waiting": [j["id"] for j in m["jobs"]]}


ROUTES.update({
    ("POST", "/m/pc/pair"): _pc_only(m_pair),
    ("POST", "/m/pc/inbox"): _pc_only(m_inbox),
    ("POST", "/m/pc/ack"): _pc_only(m_ack),
    ("POST", "/m/pc/catalog"): _pc_only(m_catalog),
    ("POST", "/m/pc/hygiene-form"): _pc_only(m_hygiene_form),
    ("POST", "/m/pc/phones"): _pc_only(m_phones),
    ("POST", "/m/pc/phones/revoke"): _pc_only(m_phones_revoke),
    ("POST", "/m/ph/join"): m_ph_join,
    ("POST", "/m/ph/job"): m_ph_job,
    ("POST", "/m/ph/notes"): m_ph_notes,
})


# ---- relay: the ledger seen from outside (/r/*) ------------------------------------------------
# A paired phone asks through POST /r/ph/ask {token, req} (req as the phone app builds it: kind
# login/read/..., nonce, proof, session, ep, args); the stand-in adds the phone's id, hands it to the
# PC's next /r/pc/pull and answers with what the PC pushed (or 504 after 25 s). Which shop is in the
# pilot is the vendor's decision: this stand-in enrolls none by itself; a test or a try enrolls one
# through POST /r/_test/enroll {"install_id": ...}.
def _r(iid):
    return STATE.setdefault("r", {}).setdefault(iid, {"on": False, "queue": [], "answers": {}, "asked": 0, "pulled": 0,
                                                      "next": 1})


def _relay_status(iid):
    if iid not in STATE.setdefault("r_pilots", []):
        return {"pilot": False}
    r = _r(iid)
    here = r["on"] and _time.time() - r["pulled"] < 60
    active = _time.time() - r["asked"] < 600
    return {"pilot": True, "on": r["on"], "here": here, "phoneActive": active, "awake": r["on"] and active}


def r_register(req):
    iid = _iid(req)
    if iid not in STATE.setdefault("r_pilots", []):
        return 403, {"ok": False, "code": "not_pilot"}
    _r(iid)["on"] = bool(req.json().get("on"))
    return 200, _relay_status(iid)


def r_pull(req):
    iid = _iid(req)
    if iid not in STATE.setdefault("r_pilots", []):
        return 403, {"ok": False, "code": "not_pilot"}
    r = _r(iid)
    if not r["on"]:
        return 200, {"reqs": [], "stop": "off"}
    r["pulled"] = _time.time()
    wait = min(25, max(0, int(req.json().get("wait") or 0)))
    with _WAKE:
        _WAKE.wait_for(lambda: r["queue"], timeout=wait)
        reqs, r["queue"] = r["queue"], []
    return 200, {"reqs": reqs, "active": _time.time() - r["asked"] < 600}


def r_push(req):
    r = _r(_iid(req))
    body = req.json()
    with _WAKE:
        r["answers"][str(body.get("id") or "")] = body.get("body")
        _WAKE.notify_all()
    return 200, {"ok": True}


def r_ph_ask(req):
    body = req.json()
    iid, m, p = _phone(str(body.get("token") or ""))
    if p is None or not isinstance(body.get("req"), dict):
        return 401, {"ok": False, "detail": "unknown_phone"}
    r = _r(iid)
    if not r["on"] or _time.time() - r["pulled"] > 60:
        return 503, {"ok": False, "detail": "pc_offline"}
    with _WAKE:
        rid = "q%d" % r["next"]
        r["next"] += 1
        r["asked"] = _time.time()
        r["queue"].append(dict(body["req"], id=rid, phone=p["id"]))
        _WAKE.notify_all()
        if not _WAKE.wait_for(lambda: rid in r["answers"], timeout=25):
            r["queue"] = [q for q in r["queue"] if q["id"] != rid]
            return 504, {"ok": False, "detail": "pc_timeout"}
        return 200, r["answers"].pop(rid)


def r_test_enroll(req):
    pilots, iid = STATE.setdefault("r_pilots", []), str(req.json().get("install_id") or "")
    if iid not in pilots:
        pilots.append(iid)
    return 200, {"ok": True}


ROUTES.update({
    ("POST", "/r/pc/register"): _pc_only(r_register),
    ("POST", "/r/pc/pull"): _pc_only(r_pull),
    ("POST", "/r/pc/push"): _pc_only(r_push),
    ("POST", "/r/ph/ask"): r_ph_ask,
    ("POST", "/r/_test/enroll"): r_test_enroll,
})


# ---- sibling PCs: head office and workshop (/y/*) ---------------------------------------------
# PCs of one licence serial form one group (a PC registered without a serial is a group of its own).
# A PC that issues a connection code is the head office; a PC joins through the licence server's
# /lic/pair, which this stand-in always refuses, so a group only forms from PCs registered with the
# same serial. Each push appends numbered entries; a pull hands a PC the other PCs' entries after
# the number it last saw.
def _y():
    return STATE.setdefault("y", {"log": [], "rev": 0, "role": {}, "label": {}, "seen": {}, "pulled": {}, "rev_of": {}})


def _group(iid):
    serial = (STATE["core"]["installs"].get(iid, {}).get("serial") or "").strip().upper()
    return serial or iid


def y_status(req):
    iid, y = _iid(req), _y()
    y["seen"][iid] = _now_iso()
    group = _group(iid)
    siblings = [{"name": inst.get("pc_name", ""), "role": y["role"].get(other, ""), "last_seen": y["seen"].get(other, ""),
                 "last_pull": y["pulled"].get(other, ""), "last_rev": y["rev_of"].get(other, 0)}
                for other, inst in STATE["core"]["installs"].items() if other != iid and _group(other) == group]
    return 200, {"me": {"role": y["role"].get(iid, ""), "label": y["label"].get(iid, "")}, "siblings": siblings,
                 "rev": max([e["rev"] for e in y["log"] if e["group"] == group] or [0])}


def y_pin_issue(req):
    iid, y, body = _iid(req), _y(), req.json()
    with LOCK:
        y["role"][iid] = "hq"
        y["label"][iid] = str(body.get("label") or "")
    expires = (_dt.datetime.now() + _dt.timedelta(hours=24)).strftime("%Y-%m-%d %H:%M")
    return 200, {"pin": "%06d" % _secrets.randbelow(1000000), "expires_at": expires, "mode": str(body.get("mode") or "")}


def y_push(req):
    iid, y, body = _iid(req), _y(), req.json()
    group = _group(iid)
    items = [i for i in body.get("items") or [] if isinstance(i, dict)]
    changed = 0
    with LOCK:
        latest = {}
        for e in y["log"]:
            if e["from"] == iid:
                latest[(e["item"].get("kind"), e["item"].get("key"))] = e
        sent = {(i.get("kind"), i.get("key")) for i in items}
        for kind in body.get("replace") or []:
            for (k, key), e in list(latest.items()):
                if k == kind and (k, key) not in sent and not e["item"].get("deleted"):
                    items.append({"kind": k, "key": key, "deleted": True})
        for item in items:
            old = latest.get((item.get("kind"), item.get("key")))
            if old is not None and old["item"] == item:
                continue
            y["rev"] += 1
            y["log"].append({"rev": y["rev"], "from": iid, "group": group, "item": item})
            changed += 1
    return 200, {"changed": changed, "rev": y["rev"]}


def y_pull(req):
    iid, y, body = _iid(req), _y(), req.json()
    group = _group(iid)
    after = int(body.get("after") or 0)
    limit = max(1, min(1000, int(body.get("limit") or 500)))
    mine = [e for e in y["log"] if e["group"] == group and e["from"] != iid and e["rev"] > after]
    page = mine[:limit]
    rev = page[-1]["rev"] if len(mine) > limit else max([e["rev"] for e in y["log"] if e["group"] == group] or [after])
    y["pulled"][iid] = _now_iso()
    y["rev_of"][iid] = rev
    return 200, {"items": [dict(e["item"], rev=e["rev"]) for e in page], "rev": rev, "more": len(mine) > limit}


ROUTES.update({
    ("POST", "/y/pc/status"): _pc_only(y_status),
    ("POST", "/y/pc/pin-issue"): _pc_only(y_pin_issue),
    ("POST", "/y/pc/push"): _pc_only(y_push),
    ("POST", "/y/pc/pull"): _pc_only(y_pull),
})


# ---- setup kits on the operator console (/op/setup/*) ------------------------------------------
# A kit is signed with the vendor's setup key, which this stand-in does not hold: it answers as a
# server without the key would. Setup records are kept in STATE.
def op_setup_sign(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    return 503, {"ok": False, "detail": "setup_key_missing"}


def op_setup_record(req):
    refused = _operator_gate(req)
    if refused:
        return refused
    body = req.json()
    STATE.setdefault("setup_records", {})[str(body.get("kitId") or "")] = body.get("record")
    return 200, {"ok": True}


ROUTES.update({
    ("POST", "/op/setup/sign"): op_setup_sign,
    ("POST", "/op/setup/record"): op_setup_record,
})
