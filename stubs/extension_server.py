"""Stand-in for the site that serves shared extensions (the engine's ExtensionFetch reads from
it): it serves the files of one folder by name, over plain http on loopback.

    python3 stubs/extension_server.py FOLDER [port]    prints "READY <port>" once it listens
"""
import os
import sys

from stub_http import Handler, serve

folder = os.path.abspath(sys.argv[1])


class Files(Handler):
    def do_GET(self):
        path = os.path.join(folder, os.path.basename(self.path.split("?", 1)[0]))
        if not os.path.isfile(path):
            return self.answer(404, b"", "text/plain")
        with open(path, "rb") as f:
            self.answer(200, f.read(), "application/octet-stream")


if __name__ == "__main__":
    serve(Files, int(sys.argv[2]) if len(sys.argv) > 2 else 0)
