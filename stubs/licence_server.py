"""Stand-in for the licence server that an extension's licence key is posted to: it refuses every
key, whatever it is sent. It makes no key and knows none. Loopback only.

    python3 stubs/licence_server.py [port]    prints "READY <port>" once it listens
"""
import sys

from stub_http import Handler, serve


class Refuse(Handler):
    def do_POST(self):
        self.body()
        self.answer(403, {"valid": False, "error": "This licence key is not valid."})


if __name__ == "__main__":
    serve(Refuse, int(sys.argv[1]) if len(sys.argv) > 1 else 0)
