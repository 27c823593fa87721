#!/usr/bin/env python3
"""Stand-in for the Gemini API (the program's setting gemini.base_url points here).

Not Google's model: a plain local replacement, listening on 127.0.0.1 only, that answers
POST /v1beta/models/<model>:generateContent in the API's reply shape, so that the program's AI
reading runs and reaches its parsing. It reads no pictures: a picture gives an empty receipt.
Pasted text is split into lines, and a line with a name and numbers becomes an item
(name, quantity, unit price); a text that mentions 입금 or 이체 is a deposit, any other an order.
A request without ?key= answers 400, as the real API does.

Usage: python3 stubs/gemini/server.py [--port 8791]
"""
import argparse, json, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

MARK = "입력 텍스트:\n"
NUMBER = re.compile(r"\d[\d,]*(?:\.\d+)?")


def read_text(text):
    items = []
    for line in text.splitlines():
        line = line.strip().rstrip(";").strip()
        numbers = NUMBER.findall(line)
        name = NUMBER.split(line)[0].strip() if numbers else ""
        if not name or not numbers:
            continue
        values = [float(n.replace(",", "")) for n in numbers]
        qty = values[0]
        price = values[1] if len(values) > 1 else 0
        items.append({"name": name, "quantity": qty, "unitPrice": price, "amount": qty * price,
                      "unit": "", "spec": "", "origin": "", "memo": "", "confidence": 0.5})
    scene = "deposit" if ("입금" in text or "이체" in text) else "order"
    return {"sceneType": scene, "partnerName": "", "date": "", "items": items if scene != "deposit" else [],
            "totalAmount": sum(i["amount"] for i in items)}


def answer(body):
    parts = [p for c in body.get("contents", []) for p in c.get("parts", [])]
    if any("inline_data" in p for p in parts):
        return {"sceneType": "receipt", "partnerName": "", "date": "", "items": []}
    text = "\n".join(p.get("text", "") for p in parts)
    return read_text(text.split(MARK, 1)[1] if MARK in text else "")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        u = urlsplit(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if not re.fullmatch(r"/v1beta/models/[^/:]+:generateContent", u.path):
            status, reply = 404, {"error": {"code": 404, "message": "not found"}}
        elif not parse_qs(u.query).get("key"):
            status, reply = 400, {"error": {"code": 400, "message": "API key not valid"}}
        else:
            try:
                result = answer(json.loads(raw.decode("utf-8") or "{}"))
                status = 200
                reply = {"candidates": [{"content": {"parts": [{"text": json.dumps(result, ensure_ascii=False)}]},
                                         "finishReason": "STOP"}]}
            except ValueError:
                status, reply = 400, {"error": {"code": 400, "message": "invalid json"}}
        data = json.dumps(reply, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8791)
    args = ap.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
