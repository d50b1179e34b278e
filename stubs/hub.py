#!/usr/bin/env python3
"""Stand-in for the HTTPS hub that token links name, for running MitaTia off its real hub.

Serves HTTPS on 127.0.0.1 at the port given on the command line. At first start it makes a
self-signed certificate for localhost with openssl (hub-cert.pem and hub-key.pem beside this file).
Sessions come from a JSON file of token -> {host, port, username, password, label}
(hub-sessions.json beside this file unless another is named). A POST with {"token": "..."} is
answered with that token's session, 404 for an unknown token, 400 for a body without a token.

    python3 stubs/hub.py PORT [SESSIONS_FILE]
"""
import json
import os
import ssl
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CERT = os.path.join(HERE, "hub-cert.pem")
KEY = os.path.join(HERE, "hub-key.pem")


def make_certificate():
    subprocess.run(
        ["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
         "-keyout", KEY, "-out", CERT, "-subj", "/CN=localhost",
         "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1"],
        check=True, capture_output=True)


class Handler(BaseHTTPRequestHandler):
    sessions_file = ""

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            token = json.loads(self.rfile.read(length)).get("token")
        except (ValueError, AttributeError):
            token = None
        if not isinstance(token, str):
            return self.answer(400, {"error": "the body has no token"})
        with open(self.sessions_file, encoding="utf-8") as sessions:
            session = json.load(sessions).get(token)
        if session is None:
            return self.answer(404, {"error": "unknown token"})
        return self.answer(200, session)

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    if len(sys.argv) not in (2, 3):
        sys.exit(__doc__)
    Handler.sessions_file = sys.argv[2] if len(sys.argv) == 3 else os.path.join(HERE, "hub-sessions.json")
    if not os.path.exists(CERT):
        make_certificate()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"hub: https://localhost:{sys.argv[1]}/ with certificate {CERT}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
