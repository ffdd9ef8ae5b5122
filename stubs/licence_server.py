"""Stand-in for the licence server that an extension's licence key is posted to: it refuses every
key, whatever it is sent. It makes no key and knows none. Loopback only.

    python3 stubs/licence_server.py [port]    prints "READY <port>" once it listens
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def read_body(handler):
    """The request's body, sent whole or in chunks."""
    if handler.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    body = b""
    while True:
        size = int(handler.rfile.readline().split(b";")[0].strip() or b"0", 16)
        if size == 0:
            handler.rfile.readline()
            return body
        body += handler.rfile.read(size)
        handler.rfile.readline()


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        read_body(self)
        data = json.dumps({"valid": False, "error": "This licence key is not valid."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refuse)
    print("READY", server.server_address[1], flush=True)
    server.serve_forever()
