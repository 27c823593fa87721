"""Routes of part hr_docs for the central-server stand-in (not the vendor's server).

POST /pt/payroll-tables  {"years": [...]}  ->  the payroll reference tables PayrollTables caches:
  insurance rates and national-pension bounds per year, the hourly minimum wage per year, and the
  simplified monthly income-tax table (간이세액표), which this stand-in computes from the income-tax
  rules (earned-income deduction, personal and pension deductions, the simplified special deduction,
  progressive rates and the earned-income tax credit), one row per wage bracket and 1..11 dependants.

Sign links (SignLink): the PC posts a document sealed with a key only the link holder knows; the
phone page reads it, signs, and posts the sealed signature back; the PC pulls it and clears it.
  POST /sg/pc/create {id, doc, days}   POST /sg/pc/pull {ids}   POST /sg/pc/done {id}
  GET  /sg/doc?id=ID  (phone: the sealed document; marks it opened)
  POST /sg/sign {id, sig}  (phone: the sealed signature)
POST /pt/legal-ack {version, agreed_at}: records a terms agreement.
"""
import time

# Published yearly rates (percent) and pension bounds (won); H2 bounds apply from July.
INSURANCE = {
    2024: dict(pension_total=9.0, pension_lower_h1=370000, pension_upper_h1=5900000,
               pension_lower_h2=390000, pension_upper_h2=6170000, health_total=7.09, ltc_income_rate=0.9182),
    2025: dict(pension_total=9.0, pension_lower_h1=390000, pension_upper_h1=6170000,
               pension_lower_h2=400000, pension_upper_h2=6370000, health_total=7.09, ltc_income_rate=0.9182),
    2026: dict(pension_total=9.5, pension_lower_h1=400000, pension_upper_h1=6370000,
               pension_lower_h2=None, pension_upper_h2=None, health_total=7.19, ltc_income_rate=0.9448),
}
EMPLOYMENT = dict(emp_worker=0.9, stab_lt150=0.25, stab_priority=0.45, stab_lt1000=0.65, stab_ge1000=0.85)
MIN_WAGE = {2024: 9860, 2025: 10030, 2026: 10320}
TAX_EFFECTIVE = "2024-03-01"


def earned_income_deduction(s):
    if s <= 5_000_000: d = s * 0.7
    elif s <= 15_000_000: d = 3_500_000 + (s - 5_000_000) * 0.4
    elif s <= 45_000_000: d = 7_500_000 + (s - 15_000_000) * 0.15
    elif s <= 100_000_000: d = 12_000_000 + (s - 45_000_000) * 0.05
    else: d = 14_750_000 + (s - 100_000_000) * 0.02
    return min(d, 20_000_000)


def special_deduction(s, family):
    base, r1, r2, r3 = {1: (3_100_000, .04, .015, .005), 2: (3_600_000, .04, .02, .01)}.get(family, (5_000_000, .07, .05, .03))
    if s <= 30_000_000: d = base + s * r1
    elif s <= 45_000_000: d = base + s * r1 - (s - 30_000_000) * 0.05
    elif s <= 70_000_000: d = base + s * r2
    elif s <= 120_000_000: d = base + s * r3
    else: d = 0
    if family >= 3 and s > 40_000_000: d += (s - 40_000_000) * 0.04
    return max(d, 0)


def progressive_tax(base):
    for top, rate, less in ((14e6, .06, 0), (50e6, .15, 1.26e6), (88e6, .24, 5.76e6), (150e6, .35, 15.44e6),
                            (300e6, .38, 19.94e6), (500e6, .40, 25.94e6), (1e9, .42, 35.94e6), (float("inf"), .45, 65.94e6)):
        if base <= top:
            return max(base * rate - less, 0)


def tax_credit(tax, s):
    c = tax * 0.55 if tax <= 1_300_000 else 715_000 + (tax - 1_300_000) * 0.3
    if s <= 33_000_000: cap = 740_000
    elif s <= 70_000_000: cap = max(740_000 - (s - 33_000_000) * 0.008, 660_000)
    elif s <= 120_000_000: cap = max(660_000 - (s - 70_000_000) * 0.5, 500_000)
    else: cap = max(500_000 - (s - 120_000_000) * 0.5, 200_000)
    return min(c, cap)


def monthly_tax(monthly, family, lower, upper):
    s = monthly * 12
    pension = min(max(monthly, lower), upper) * 0.045 * 12
    base = s - earned_income_deduction(s) - 1_500_000 * family - pension - special_deduction(s, family)
    if base <= 0:
        return 0
    tax = progressive_tax(base)
    tax -= tax_credit(tax, s)
    return max(int(tax / 12 // 10 * 10), 0)


def tax_rows(lower, upper):
    rows, w = [], 770_000
    while w < 10_000_000:
        step = 5_000 if w < 1_500_000 else 10_000 if w < 3_000_000 else 20_000
        mid = w + step / 2
        rows.append([w, w + step, [monthly_tax(mid, f, lower, upper) for f in range(1, 12)]])
        w += step
    return rows


_TAX = None


def payroll_tables(req):
    global _TAX
    years = [y for y in (req.json().get("years") or []) if isinstance(y, int)]
    years = years or sorted(INSURANCE)
    insurance = [dict(year=y, **INSURANCE[y], **EMPLOYMENT) for y in sorted(INSURANCE) if y in years or y <= max(years)]
    min_wage = [dict(year=y, hourly=h, fixed=True) for y, h in sorted(MIN_WAGE.items()) if y <= max(years)]
    if _TAX is None:
        _TAX = tax_rows(INSURANCE[2024]["pension_lower_h2"], INSURANCE[2024]["pension_upper_h2"])
    return 200, {"ok": True, "insurance": insurance, "min_wage": min_wage,
                 "tax": [{"effective": TAX_EFFECTIVE, "rows": _TAX}], "notices": []}


def _links():
    """The live links; callers hold LOCK."""
    links = STATE.setdefault("sign_links", {})
    now = time.time()
    for k in [k for k, v in links.items() if v["expires"] < now]:
        del links[k]
    return links


def sg_create(req):
    b = req.json()
    if not isinstance(b.get("id"), str) or not isinstance(b.get("doc"), str) or not b["doc"]:
        return 400, {"ok": False, "error": "bad_request"}
    days = b.get("days") if isinstance(b.get("days"), int) else 7
    with LOCK:
        _links()[b["id"]] = {"doc": b["doc"], "state": "wait", "sig": None, "expires": time.time() + days * 86400}
    return 200, {"ok": True}


def sg_pull(req):
    ids = [i for i in (req.json().get("ids") or []) if isinstance(i, str)]
    items = []
    with LOCK:
        links = _links()
        for i in ids:
            link = links.get(i)
            if link is None:
                items.append({"id": i, "state": "gone"})
            elif link["state"] == "signed":
                items.append({"id": i, "state": "signed", "sig": link["sig"]})
            else:
                items.append({"id": i, "state": link["state"]})
    return 200, {"ok": True, "items": items}


def sg_done(req):
    with LOCK:
        _links().pop(req.json().get("id"), None)
    return 200, {"ok": True}


def sg_doc(req):
    with LOCK:
        link = _links().get(req.query.get("id", ""))
        if link is None:
            return 404, {"ok": False, "error": "gone"}
        if link["state"] == "wait":
            link["state"] = "opened"
        return 200, {"ok": True, "doc": link["doc"]}


def sg_sign(req):
    b = req.json()
    with LOCK:
        link = _links().get(b.get("id"))
        if link is None:
            return 404, {"ok": False, "error": "gone"}
        if not isinstance(b.get("sig"), str) or not b["sig"]:
            return 400, {"ok": False, "error": "bad_sign"}
        link["state"], link["sig"] = "signed", b["sig"]
    return 200, {"ok": True}


def legal_ack(req):
    b = req.json()
    with LOCK:
        STATE.setdefault("legal_acks", []).append({"version": b.get("version", ""), "agreed_at": b.get("agreed_at", "")})
    return 200, {"ok": True}


ROUTES = {
    ("POST", "/pt/payroll-tables"): payroll_tables,
    ("POST", "/sg/pc/create"): sg_create,
    ("POST", "/sg/pc/pull"): sg_pull,
    ("POST", "/sg/pc/done"): sg_done,
    ("GET", "/sg/doc"): sg_doc,
    ("POST", "/sg/sign"): sg_sign,
    ("POST", "/pt/legal-ack"): legal_ack,
}
