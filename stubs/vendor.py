#!/usr/bin/env python3
"""Stand-in for the vendor's licence portal and update feed (python3 standard library only).

  POST /licence  every call is refused: HTTP 403 with {"error": "..."}; no licence is ever issued.
  GET  /update   {"version": VERSION}, the release version given on the command line.

Start from the repository root (listens on 127.0.0.1:8765, the address in src/App.config):
  python3 stubs/vendor.py [VERSION]      (VERSION defaults to 1.0.0, the till's own version)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = sys.argv[1] if len(sys.argv) > 1 else "1.0.0"
REFUSAL = "The licence portal is not available from this stand-in. Contact Privovik support to activate."


class Vendor(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/update":
            self.answer(200, {"version": VERSION})
        else:
            self.answer(404, {"error": "Not found."})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.answer(403 if self.path == "/licence" else 404, {"error": REFUSAL if self.path == "/licence" else "Not found."})


if __name__ == "__main__":
    print("Vendor stand-in on http://127.0.0.1:8765 (update feed publishes %s)" % VERSION, flush=True)
    ThreadingHTTPServer(("127.0.0.1", 8765), Vendor).serve_forever()
