#!/usr/bin/env python3
"""Licence-server stand-in for Daltarel.Core's LicenseClient.

The maker's licence and update server is not part of this repository. This stand-in answers the
routes LicenseClient calls, in the shapes it parses, and ALWAYS refuses: it holds no key and can
never hand out a token.

    python3 stubs/licence-server/server.py PORT      (binds 127.0.0.1:PORT)

  POST api/activate      403 {"error": "unknown_code"}
  POST api/deactivate    403 {"error": "not_found"}
  POST api/demo/start    403 {"error": "refused"}
  GET  api/check         200 {"license": {"status": "unknown"}}
  GET  api/latest        200 {}   (no update)
  anything else          404 {"error": "not_found"}; a POST body that is not a JSON object: 400
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

REFUSALS = {
    "/api/activate": {"error": "unknown_code"},
    "/api/deactivate": {"error": "not_found"},
    "/api/demo/start": {"error": "refused"},
}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/api/check" and "id" in query and "machine" in query:
            self.answer(200, {"license": {"status": "unknown"}})
        elif url.path == "/api/latest":
            self.answer(200, {})
        else:
            self.answer(404, {"error": "not_found"})

    def do_POST(self):
        path = urlsplit(self.path).path
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw or b"null")
        except ValueError:
            body = None
        if not isinstance(body, dict):
            self.answer(400, {"error": "bad_request"})
        elif path in REFUSALS:
            self.answer(403, REFUSALS[path])
        else:
            self.answer(404, {"error": "not_found"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("listening", flush=True)
    server.serve_forever()
