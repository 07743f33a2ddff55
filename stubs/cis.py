#!/usr/bin/env python3
"""Stand-in for the CIS token service, which the telemetry service's TokenStore asks (through CisClient)
to exchange an upload grant for an upload token.

A small loopback HTTP server: POST /uploadtoken with {"uploadGrantToken": "..."} answers {"uploadToken": "<fresh>"}
for a grant listed in its data file (cis.json beside it), and 403 for any other.

    python3 stubs/cis.py [--port 8091] [--data stubs/cis.json]
"""
import argparse
import json
import os
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def make_handler(grants):
    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            try:
                request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            except ValueError:
                request = {}
            if self.path.rstrip("/") != "/uploadtoken":
                self.answer(404, {"error": "no such service"})
            elif request.get("uploadGrantToken") in grants:
                self.answer(200, {"uploadToken": "UT-" + secrets.token_hex(16)})
            else:
                self.answer(403, {"error": "unknown upload grant"})

        def answer(self, status, body):
            payload = json.dumps(body).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(payload)))
            self.end_headers()
            self.wfile.write(payload)

    return Handler


def main():
    parser = argparse.ArgumentParser(description="CIS token service stand-in")
    parser.add_argument("--port", type=int, default=8091)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "cis.json"))
    args = parser.parse_args()
    with open(args.data) as data_file:
        grants = set(json.load(data_file)["grants"])
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(grants))
    print("CIS token service stand-in on 127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
