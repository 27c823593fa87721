"""Routes of part desk_extras on the central stand-in: the weather forecast (/pt/weather), the market
prices (/pt/market/news), the calendar's 24 seasonal days (/pt/holidays), the AI reading (/ai/scan) and
the voice command (/ai/voice/status, /ai/voice/command).

Not the vendor's server and not the outside services behind it (the weather service, the price
survey, the astronomy office, the speech model): a small local replacement. Requests must carry the
install's HMAC signature, as on the real server.
- /pt/weather works out a forecast for the grid cell from the monthly climate normals, the grid row
  (south is warmer) and the hour of day; sky and rain follow a fixed hash of cell and date, so the
  same cell and date always get the same forecast. Its source says it is a test forecast.
- /pt/market/news prices a short list of surveyed items from their base prices, moved by a fixed
  hash of item and date; the day, week, month and year changes compare with those earlier dates.
- /pt/holidays computes the 24 seasonal days (절기) from the sun's apparent longitude; it sends no
  public-holiday list (the program keeps its own table when none comes).
- /ai/scan refuses an install that has not agreed at /ai/consent (403 ai_consent_required), as the real
  server does; else it reads the request as the Gemini stand-in (stubs/gemini/server.py) reads one:
  pasted lines become items, a picture an empty receipt.
- /ai/voice/status reports the voice beta as on with its counts; /ai/voice/command cannot hear, so
  it answers the intent "unknown" (the program then asks to say it again).
"""
import datetime
import hashlib
import importlib.util
import json
import math
import pathlib

_spec = importlib.util.spec_from_file_location("gemini_stand_in", pathlib.Path(__file__).parent.parent / "gemini" / "server.py")
gemini = importlib.util.module_from_spec(_spec)
_spec.loader.exec_module(gemini)

KST = datetime.timezone(datetime.timedelta(hours=9))


def _verified(req):
    return signed_install(req) is not None


def signed(fn):
    def run(req):
        if not _verified(req):
            return 401, {"ok": False, "detail": "bad_signature"}
        return fn(req.json())
    return run


def _unit(*parts):
    """A number in [0, 1) fixed by the parts."""
    h = hashlib.sha256("|".join(str(p) for p in parts).encode()).digest()
    return int.from_bytes(h[:4], "big") / 2 ** 32


# ---- weather ----
NORMALS = [-2.0, 0.6, 6.1, 12.6, 18.2, 22.7, 25.3, 26.1, 21.6, 15.0, 7.5, 0.2]  # monthly means, Seoul


def _mean(day, ny):
    # Mid-month normals, interpolated by day; 0.06 °C warmer for each grid row south of Seoul (ny 127).
    m = day.month - 1
    frac = (day.day - 15) / 30.0
    other = (m + (1 if frac >= 0 else -1)) % 12
    base = NORMALS[m] + (NORMALS[other] - NORMALS[m]) * abs(frac)
    return base + (127 - ny) * 0.06


def _sky(nx, ny, day, half):
    u = _unit("sky", nx, ny, day.isoformat(), half)
    sky = 1 if u < 0.45 else 3 if u < 0.75 else 4
    rain = _unit("rain", nx, ny, day.isoformat(), half)
    pty = 0
    if sky == 4 and rain < 0.5:
        pty = 3 if _mean(day, ny) < 1 else 1
    pop = 0 if sky == 1 else 20 if sky == 3 else (70 if pty else 40)
    return sky, pty, pop


def weather(body):
    nx, ny = int(body.get("nx") or 60), int(body.get("ny") or 127)
    now = datetime.datetime.now(KST).replace(tzinfo=None)
    base = now.replace(minute=0, second=0, microsecond=0) - datetime.timedelta(hours=now.hour % 3)
    days = []
    for i in range(5):
        d = (now + datetime.timedelta(days=i)).date()
        mean = _mean(d, ny) + (_unit("t", nx, ny, d.isoformat()) - 0.5) * 4
        am, pm = _sky(nx, ny, d, "am"), _sky(nx, ny, d, "pm")
        days.append({"date": d.isoformat(), "min": round(mean - 4.5), "max": round(mean + 4.5),
                     "skyAm": am[0], "skyPm": pm[0], "ptyAm": am[1], "ptyPm": pm[1], "popAm": am[2], "popPm": pm[2],
                     "pcp": "1mm" if am[1] or pm[1] else "강수없음", "sno": "적설없음"})
    hourly = []
    for h in range(0, 48):
        t = base + datetime.timedelta(hours=h + 1)
        day = days[min(4, (t.date() - now.date()).days)]
        swing = -math.cos((t.hour - 3) / 24 * 2 * math.pi)  # coldest near 03:00, warmest near 15:00
        temp = (day["min"] + day["max"]) / 2 + swing * 4.5
        half = "Am" if t.hour < 12 else "Pm"
        hourly.append({"time": t.strftime("%Y-%m-%dT%H:%M"), "temp": round(temp, 1), "sky": day["sky" + half],
                       "pty": day["pty" + half], "pop": day["pop" + half]})
    first = hourly[0]
    return 200, {"base": base.strftime("%Y-%m-%d %H:%M"),
                 "now": {"at": now.strftime("%H:%M"), "temp": first["temp"], "pty": first["pty"], "rn1": "",
                         "reh": 40 + int(_unit("reh", nx, ny, now.date().isoformat()) * 50),
                         "wsd": round(1 + _unit("wsd", nx, ny, now.date().isoformat()) * 4, 1)},
                 "days": days, "hourly": hourly, "source": "기상청 단기예보(시험용 대역 예보)"}


# ---- market prices ----
ITEMS = [  # category, code, item, item code, variety, unit size, unit, wholesale base price
    ("채소류", "200", "배추", "211", "봄", "10", "kg", 9800),
    ("채소류", "200", "무", "231", "월동", "20", "kg", 14500),
    ("채소류", "200", "양파", "245", "양파", "15", "kg", 16800),
    ("채소류", "200", "대파", "246", "대파(일반)", "1", "kg", 2300),
    ("채소류", "200", "애호박", "223", "애호박", "20", "개", 19000),
    ("채소류", "200", "깐마늘(국산)", "258", "깐마늘(국산)", "1", "kg", 9000),
    ("채소류", "200", "풋고추", "242", "청양고추", "10", "kg", 52000),
    ("과일류", "400", "사과", "411", "후지", "10", "kg", 48000),
    ("과일류", "400", "배", "412", "신고", "15", "kg", 52000),
    ("과일류", "400", "감귤", "415", "노지", "10", "kg", 23000),
    ("식량작물", "100", "쌀", "111", "20kg", "20", "kg", 52000),
]


def _price(base, item, day):
    return round(base * (0.85 + 0.3 * _unit("price", item, day.isoformat())) / 10) * 10


def _change(now_price, before):
    return round((now_price - before) / before * 100, 1) if before else None


def market(body):
    today = datetime.datetime.now(KST).date()
    rows = []
    for ctgry, ctgry_cd, item, item_cd, vrty, size, unit, base in ITEMS:
        for se, se_cd, factor in (("도매", "02", 1.0), ("소매", "01", 1.35)):
            p = lambda d: _price(base * factor, item + se_cd, d)
            now_price = p(today)
            rows.append({"se": se, "seCd": se_cd, "ctgry": ctgry, "ctgryCd": ctgry_cd, "item": item, "itemCd": item_cd,
                         "vrty": vrty, "vrtyCd": "00", "grd": "상품", "grdCd": "04", "unit": unit, "unitSz": size,
                         "price": now_price, "unitPrice": round(now_price / max(1, float(size))),
                         "d1": _change(now_price, p(today - datetime.timedelta(days=1))),
                         "w1": _change(now_price, p(today - datetime.timedelta(days=7))),
                         "m1": _change(now_price, p(today - datetime.timedelta(days=30))),
                         "y1": _change(now_price, p(today - datetime.timedelta(days=365)))})
    return 200, {"date": today.isoformat(), "source": "KAMIS(시험용 대역 시세)", "rows": rows}


# ---- seasonal days ----
TERMS = {0: "춘분", 15: "청명", 30: "곡우", 45: "입하", 60: "소만", 75: "망종", 90: "하지", 105: "소서",
         120: "대서", 135: "입추", 150: "처서", 165: "백로", 180: "추분", 195: "한로", 210: "상강", 225: "입동",
         240: "소설", 255: "대설", 270: "동지", 285: "소한", 300: "대한", 315: "입춘", 330: "우수", 345: "경칩"}


def _sun_longitude(moment):
    # Apparent ecliptic longitude of the sun (low-precision formulas, about 0.01° accurate).
    jd = moment.timestamp() / 86400.0 + 2440587.5
    t = (jd - 2451545.0) / 36525.0
    l0 = 280.46646 + 36000.76983 * t + 0.0003032 * t * t
    m = math.radians(357.52911 + 35999.05029 * t - 0.0001537 * t * t)
    c = (1.914602 - 0.004817 * t) * math.sin(m) + 0.019993 * math.sin(2 * m) + 0.000289 * math.sin(3 * m)
    omega = math.radians(125.04 - 1934.136 * t)
    return (l0 + c - 0.00569 - 0.00478 * math.sin(omega)) % 360


def _seasons(year):
    days = []
    start = datetime.datetime(year, 1, 1, tzinfo=KST)
    for i in range(366 if year % 4 == 0 else 365):
        a = start + datetime.timedelta(days=i)
        b = a + datetime.timedelta(days=1)
        la, lb = _sun_longitude(a), _sun_longitude(b)
        for deg in TERMS:
            # The term falls in [a, b) when the longitude passes deg during the day.
            if (deg - la) % 360 < (lb - la) % 360:
                days.append({"date": a.date().isoformat(), "name": TERMS[deg]})
    return {"days": days}


def holidays(body):
    years = [int(y) for y in body.get("years") or [] if str(y).isdigit()]
    seasons = {str(y): _seasons(y) for y in years} if body.get("seasons") else {}
    return 200, {"seasons": seasons}


# ---- AI reading ----
def ai_scan(req):
    if not _verified(req):
        return 401, {"ok": False, "detail": "bad_signature"}
    consent = STATE.get("ai_consent", {}).get((req.headers.get("X-Install-Id") or "").strip())
    if not (consent and consent["agree"]):
        return 403, {"detail": "ai_consent_required"}
    body = req.json()
    parts = [{"text": body.get("prompt") or ""}] + ([{"inline_data": {}}] if body.get("image_b64") else [])
    return 200, {"text": json.dumps(gemini.answer({"contents": [{"parts": parts}]}), ensure_ascii=False)}


# ---- voice ----
def _voice_state():
    return {"enabled": True, "today": 0, "dayLimit": 20, "month": 0, "monthLimit": 500, "note": "시험용 대역"}


def voice_status(body):
    return 200, _voice_state()


def voice_command(body):
    return 200, {"voice": _voice_state(),
                 "intent": {"heard": "", "intent": "unknown", "page": "", "period": "", "partner": "", "item": "",
                            "confidence": 0}}


ROUTES = {
    ("POST", "/pt/weather"): signed(weather),
    ("POST", "/pt/market/news"): signed(market),
    ("POST", "/pt/holidays"): signed(holidays),
    ("POST", "/ai/scan"): ai_scan,
    ("POST", "/ai/voice/status"): signed(voice_status),
    ("POST", "/ai/voice/command"): signed(voice_command),
}
