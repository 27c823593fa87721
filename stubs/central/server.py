#!/usr/bin/env python3
"""Stand-in for the vendor's central server (the program's setting central.base_url points here).

Not the vendor's server: a small local replacement, listening on 127.0.0.1 only, so that the
program's calls to central.base_url run here. Each part of the program that talks to the central
server adds its routes in a file routes_<part>.py beside this one, as
    ROUTES = {("POST", "/path"): handler}
where handler(req) gets a Request and returns (status, json_value) or (status, bytes, content_type).
STATE is kept in --data's state.json: written after each request that changed it and read at start, so a
restart keeps the registered installs and what the routes hold (routes keep it JSON: dicts with string keys,
lists, str, numbers, bool, None). Routes that keep files keep them under --data too.
The licence endpoints always refuse.

Usage: python3 stubs/central/server.py [--port 8790] [--data DIR]
"""
import argparse, hashlib, hmac, importlib.util, json, os, pathlib, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = pathlib.Path(__file__).resolve().parent
ROUTES = {}
PREFIX_ROUTES = []  # (method, prefix, handler) for paths that carry an id
STATE = {}
LOCK = threading.Lock()
DATA = HERE / "data"
SAVED = ""  # state.json as last written


class Request:
    def __init__(self, handler, method, body):
        u = urlsplit(handler.path)
        self.method, self.path = method, u.path
        self.query = {k: v[-1] for k, v in parse_qs(u.query).items()}
        self.headers = handler.headers
        self.body = body

    def json(self):
        try:
            return json.loads(self.body.decode("utf-8")) if self.body else {}
        except ValueError:
            return {}


def signed_install(req):
    """The install id of a PC call signed with its secret (X-Install-Id, X-Timestamp at most ten
    minutes off, X-Signature over timestamp + "\\n" + body), else None. routes_core registers installs."""
    iid = (req.headers.get("X-Install-Id") or "").strip()
    install = STATE.setdefault("core", {"installs": {}, "published": {}})["installs"].get(iid)
    ts = req.headers.get("X-Timestamp") or ""
    sig = (req.headers.get("X-Signature") or "").strip().lower()
    if install is None or not ts.isdigit() or abs(time.time() - int(ts)) > 600:
        return None
    want = hmac.new(install["secret"].encode(), ts.encode() + b"\n" + req.body, hashlib.sha256).hexdigest()
    return iid if hmac.compare_digest(want, sig) else None


def save_state():
    """Writes STATE to DATA/state.json when it changed, through a temporary file (a stop mid-write keeps the last one).
    Functions that routes hand each other through STATE are no state."""
    global SAVED
    with LOCK:
        try:
            text = json.dumps({k: v for k, v in STATE.items() if not callable(v)}, ensure_ascii=False)
        except RuntimeError:  # a route changed it meanwhile without LOCK; the next request writes it
            return
        if text != SAVED:
            (DATA / "state.json.tmp").write_text(text, encoding="utf-8")
            os.replace(DATA / "state.json.tmp", DATA / "state.json")
            SAVED = text


def load_routes():
    for f in sorted(HERE.glob("routes_*.py")):
        spec = importlib.util.spec_from_file_location(f.stem, f)
        mod = importlib.util.module_from_spec(spec)
        mod.STATE, mod.LOCK, mod.DATA, mod.signed_install = STATE, LOCK, DATA, signed_install
        spec.loader.exec_module(mod)
        ROUTES.update(getattr(mod, "ROUTES", {}))
        PREFIX_ROUTES.extend(getattr(mod, "PREFIX_ROUTES", []))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def _serve(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        req = Request(self, method, self.rfile.read(length) if length else b"")
        fn = ROUTES.get((method, req.path))
        if fn is None:
            fn = next((h for m, p, h in PREFIX_ROUTES if m == method and req.path.startswith(p)), None)
        if fn is None:
            result = (404, {"ok": False, "error": "not_found"})
        else:
            try:
                result = fn(req)
                save_state()
            except Exception as e:  # a route's fault answers 500, as a real server would
                result = (500, {"ok": False, "error": str(e)})
        status, payload = result[0], result[1]
        if isinstance(payload, (bytes, bytearray)):
            body, ctype = bytes(payload), result[2] if len(result) > 2 else "application/octet-stream"
        else:
            body, ctype = json.dumps(payload, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self): self._serve("GET")
    def do_POST(self): self._serve("POST")
    def do_PUT(self): self._serve("PUT")
    def do_DELETE(self): self._serve("DELETE")

    def log_message(self, fmt, *args):
        if os.environ.get("CENTRAL_LOG"):
            sys.stderr.write("central: " + fmt % args + "\n")


def main():
    global DATA, SAVED
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8790)
    ap.add_argument("--data", default=str(HERE / "data"))
    a = ap.parse_args()
    DATA = pathlib.Path(a.data)
    DATA.mkdir(parents=True, exist_ok=True)
    if (DATA / "state.json").exists():
        SAVED = (DATA / "state.json").read_text(encoding="utf-8")
        STATE.update(json.loads(SAVED))
    load_routes()
    ThreadingHTTPServer(("127.0.0.1", a.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
