#!/usr/bin/env python3
"""Stand-in for the CALNOMEX cloud gateway (the edge-sync API) on 127.0.0.1.

Usage: gateway.py PORT stores.json [DATA_DIR]

stores.json is re-read on each request: [{activationKey, storeId, storeName, securityPin, allowedDocs,
syncDays, syncStartDate, revoked}]. /api/edge-sync/activate pairs a known code with a fresh token;
ingest, agent-logs and agent-error take a known token. A revoked store is answered 403. Every accepted
body is appended to DATA_DIR/<endpoint>.jsonl (default: gateway-data beside stores.json), tokens are
kept in DATA_DIR/tokens.json, and one line per request is printed. Python standard library only.
"""
import json
import os
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STORES = sys.argv[2] if len(sys.argv) > 2 else "stores.json"
DATA = sys.argv[3] if len(sys.argv) > 3 else os.path.join(os.path.dirname(os.path.abspath(STORES)), "gateway-data")
TOKENS = os.path.join(DATA, "tokens.json")
LOCK = threading.Lock()
PREFIX = "/api/edge-sync/"


def load(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


class Gateway(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        print("%s %s" % (self.command, fmt % args), flush=True)

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        except ValueError:
            return self.answer(400, {"error": "invalid json"})
        endpoint = self.path[len(PREFIX):] if self.path.startswith(PREFIX) else None
        if endpoint not in ("activate", "ingest", "agent-logs", "agent-error"):
            return self.answer(404, {"error": "unknown path"})
        stores = load(STORES, [])
        with LOCK:
            tokens = load(TOKENS, {})
            if endpoint == "activate":
                code = str(body.get("activationKey", "")).strip().upper()
                store = next((s for s in stores if str(s.get("activationKey", "")).upper() == code), None)
                if store is None:
                    return self.answer(404, {"error": "unknown activation code"})
                if store.get("revoked"):
                    return self.answer(403, {"error": "store revoked"})
                token = secrets.token_hex(16)
                tokens[token] = store["storeId"]
                os.makedirs(DATA, exist_ok=True)
                with open(TOKENS, "w", encoding="utf-8") as f:
                    json.dump(tokens, f)
                answer = {k: store.get(k) for k in ("storeId", "storeName", "securityPin", "allowedDocs", "syncDays", "syncStartDate")}
                answer["agentToken"] = token
            else:
                auth = self.headers.get("Authorization", "")
                store_id = tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
                store = next((s for s in stores if s.get("storeId") == store_id), None)
                if store is None:
                    return self.answer(401, {"error": "unknown token"})
                if store.get("revoked"):
                    return self.answer(403, {"error": "store revoked"})
                answer = {"received": len(body.get("rows", body.get("logs", [])))} if endpoint != "agent-error" else {"ok": True}
            os.makedirs(DATA, exist_ok=True)
            with open(os.path.join(DATA, endpoint + ".jsonl"), "a", encoding="utf-8") as f:
                f.write(json.dumps(body, ensure_ascii=False) + "\n")
        self.answer(200, answer)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Gateway)
    print("gateway stand-in on 127.0.0.1:%s (stores: %s, data: %s)" % (sys.argv[1], STORES, DATA), flush=True)
    server.serve_forever()
