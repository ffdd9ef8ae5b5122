"""Stand-in for the site that serves shared extensions (the engine's ExtensionFetch reads from
it): it serves the files of one folder by name, over plain http on loopback. Loopback only.

    python3 stubs/extension_server.py FOLDER [port]    prints "READY <port>" once it listens
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

folder = os.path.abspath(sys.argv[1])


class Files(BaseHTTPRequestHandler):
    def do_GET(self):
        name = os.path.basename(self.path.split("?", 1)[0])
        path = os.path.join(folder, name)
        if not name or not os.path.isfile(path):
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Files)
    print("READY", server.server_address[1], flush=True)
    server.serve_forever()
