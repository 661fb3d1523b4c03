#!/usr/bin/env python3
"""Stand-in for the management server that SAC.exe reports to. The real server commands other
machines and is not rebuilt: this one only answers SAC's calls so that they can be tried here.

Usage: python3 server.py PORT DATADIR
It listens on 127.0.0.1:PORT and keeps every request it receives in DATADIR as NNNN.json
(method, path, body), and every uploaded file as DATADIR/uploads/NNNN/NAME. The security keys are
a licence: they are never granted."""
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

PORT, DATA = int(sys.argv[1]), sys.argv[2]
KEPT = ("/api/scanner/job", "/api/scanner/status", "/api/scanner/eventlog", "/api/scanner/resetlog")
lock = threading.Lock()
count = 0


class Handler(BaseHTTPRequestHandler):
    def keep(self, body):
        global count
        with lock:
            count += 1
            number = count
        with open(os.path.join(DATA, "%04d.json" % number), "w", encoding="utf-8") as f:
            json.dump({"method": self.command, "path": self.path, "body": body}, f, indent=1)
        return number

    def answer(self, code, obj=None):
        data = b"" if obj is None else json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_HEAD(self):
        self.keep("")
        self.answer(200)

    def do_GET(self):
        self.keep("")
        self.answer(404, {"Status": "Error", "Message": "no such resource: " + self.path})

    def do_POST(self):
        text = self.body().decode("utf-8-sig", "replace")
        number = self.keep(text)
        try:
            request = json.loads(text)
        except ValueError:
            return self.answer(400, {"Status": "Error", "Message": "request %d is no JSON" % number})
        if self.path == "/api/sys/hello":
            return self.answer(200, {"Status": "OK", "Message": "Hello %s, request %d" % (request.get("HostName", ""), number)})
        if self.path == "/api/security/keys":
            return self.answer(403, {"Status": "Refused", "Message": "no licence for security keys"})
        if self.path == "/api/scanner/ocredjob":
            return self.answer(200, {"Security": {"FileUrl": "/upload/%04d" % number}})
        if self.path in KEPT:
            return self.answer(200, {"Status": "OK", "Message": "request %d kept" % number})
        self.answer(404, {"Status": "Error", "Message": "no such API: " + self.path})

    def do_PUT(self):
        data = self.body()
        number = self.keep("%d bytes" % len(data))
        parts = [p for p in self.path.split("/") if p]
        if len(parts) != 3 or parts[0] != "upload":
            return self.answer(404, {"Status": "Error", "Message": "no such upload: " + self.path})
        folder = os.path.join(DATA, "uploads", os.path.basename(parts[1]))
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, os.path.basename(unquote(parts[2]))), "wb") as f:
            f.write(data)
        self.answer(200, {"Status": "OK", "Message": "request %d kept %d bytes" % (number, len(data))})


if __name__ == "__main__":
    os.makedirs(DATA, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
