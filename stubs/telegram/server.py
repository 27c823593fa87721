#!/usr/bin/env python3
"""Stand-in for the Telegram Bot API (TelegramService calls https://api.telegram.org/bot<token>/...).

Not Telegram: a plain local replacement on 127.0.0.1 only. The program's address stays as it is;
Mono's HttpClient reaches this server as its proxy for https (https_proxy=http://127.0.0.1:PORT,
see run.sh). A CONNECT to api.telegram.org:443 is answered here: the TLS is ended with a certificate
for that name, signed by a throwaway CA that run.sh makes and Mono is told to trust, and the bot
calls are then served from memory. Any other host is refused.

Bot calls for the token it was started with: getMe, getUpdates (offset confirms and drops earlier
updates, timeout waits for a new one), sendMessage, answerCallbackQuery, getFile and the file
download (/file/bot<token>/<file_path>). Another token gets 401 Unauthorized.
Test routes, called directly (not through the proxy):
  POST /_test/send  {"chat_id", "from", "text" | "photo"/"document" (base64), "file_name",
                     "mime_type", "caption"}  -> queues a message from that user as an update
  GET  /_test/sent?chat_id=N  -> the messages the bot sent to that chat

Usage: python3 stubs/telegram/server.py --port PORT --token TOKEN --cert CERT --key KEY
"""
import argparse, base64, hashlib, json, ssl, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HOST = "api.telegram.org"
lock = threading.Condition()
updates, sent, files = [], [], {}
state = {"update_id": 100, "message_id": 1}


def message(chat_id, sender, body):
    """A message from the user `sender` in the private chat chat_id."""
    state["message_id"] += 1
    msg = {"message_id": state["message_id"], "date": int(time.time()),
           "from": {"id": chat_id, "is_bot": False, "first_name": sender, "username": sender},
           "chat": {"id": chat_id, "type": "private", "first_name": sender}}
    data = body.get("photo") or body.get("document")
    if data:
        raw = base64.b64decode(data)
        unique = hashlib.sha1(raw).hexdigest()[:16]
        file_id = "F" + unique + str(state["message_id"])
        ext = (body.get("file_name") or ".jpg").rsplit(".", 1)[-1]
        files[file_id] = (f"{'photos' if 'photo' in body else 'documents'}/file_{len(files)}.{ext}", raw)
        info = {"file_id": file_id, "file_unique_id": unique, "file_size": len(raw)}
        if "photo" in body:
            msg["photo"] = [dict(info, width=800, height=600)]
        else:
            msg["document"] = dict(info, file_name=body.get("file_name", "file"),
                                   mime_type=body.get("mime_type", "application/octet-stream"))
        if body.get("caption"):
            msg["caption"] = body["caption"]
    else:
        msg["text"] = body.get("text", "")
    return msg


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, code, obj=None, raw=None, ctype="application/json"):
        data = raw if raw is not None else json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        if self.path != HOST + ":443":
            self.reply(403, {"error": "this stand-in serves only " + HOST})
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        # From here the same connection carries the TLS of api.telegram.org, ended here.
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def params(self):
        url = urlsplit(self.path)
        args = {k: v[0] for k, v in parse_qs(url.query).items()}
        size = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(size) if size else b""
        if body:
            if "json" in (self.headers.get("Content-Type") or ""):
                args.update(json.loads(body))
            else:
                args.update({k: v[0] for k, v in parse_qs(body.decode()).items()})
        return url.path, args

    def do_GET(self):
        self.handle_call()

    def do_POST(self):
        self.handle_call()

    def handle_call(self):
        path, args = self.params()
        if path == "/_test/send":
            with lock:
                state["update_id"] += 1
                updates.append({"update_id": state["update_id"],
                                "message": message(int(args["chat_id"]), args.get("from", "tester"), args)})
                lock.notify_all()
            return self.reply(200, {"ok": True, "update_id": state["update_id"]})
        if path == "/_test/sent":
            with lock:
                return self.reply(200, [m for m in sent if str(m["chat"]["id"]) == args.get("chat_id")])
        parts = path.strip("/").split("/")
        if parts[0] == "file" and len(parts) > 2 and parts[1] == "bot" + self.server.token:
            wanted = "/".join(parts[2:])
            found = [raw for p, raw in files.values() if p == wanted]
            return self.reply(200, raw=found[0], ctype="application/octet-stream") if found \
                else self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})
        if len(parts) != 2 or parts[0] != "bot" + self.server.token:
            return self.reply(401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
        method = parts[1]
        if method == "getMe":
            return self.ok({"id": int(self.server.token.split(":")[0]), "is_bot": True,
                            "first_name": self.server.name, "username": self.server.username})
        if method == "getUpdates":
            offset = int(args.get("offset", 0))
            deadline = time.time() + min(float(args.get("timeout", 0)), 50)
            with lock:
                if offset:
                    updates[:] = [u for u in updates if u["update_id"] >= offset]
                while not any(u["update_id"] >= offset for u in updates) and time.time() < deadline:
                    lock.wait(deadline - time.time())
                return self.ok([u for u in updates if u["update_id"] >= offset])
        if method == "sendMessage":
            if not args.get("chat_id") or not args.get("text"):
                return self.reply(400, {"ok": False, "error_code": 400, "description": "Bad Request: message text is empty"})
            with lock:
                state["message_id"] += 1
                msg = {"message_id": state["message_id"], "date": int(time.time()), "text": args["text"],
                       "chat": {"id": int(args["chat_id"]), "type": "private"},
                       "from": {"id": int(self.server.token.split(":")[0]), "is_bot": True,
                                "first_name": self.server.name, "username": self.server.username}}
                if "reply_markup" in args:
                    msg["reply_markup"] = args["reply_markup"]
                sent.append(msg)
            return self.ok(msg)
        if method == "answerCallbackQuery":
            return self.ok(True)
        if method == "getFile":
            entry = files.get(args.get("file_id", ""))
            if entry is None:
                return self.reply(400, {"ok": False, "error_code": 400, "description": "Bad Request: invalid file_id"})
            return self.ok({"file_id": args["file_id"], "file_size": len(entry[1]), "file_path": entry[0]})
        return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})

    def ok(self, result):
        self.reply(200, {"ok": True, "result": result})


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--token", required=True)
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    ap.add_argument("--username", default="barojangbu_test_bot")
    a = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    server.token, server.username, server.name = a.token, a.username, "바로장부 시험 봇"
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(a.cert, a.key)
    server.serve_forever()


if __name__ == "__main__":
    main()
