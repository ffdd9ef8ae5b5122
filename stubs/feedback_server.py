"""Stand-in for the feedback server that the engine's Support posts to (reached through
ZENSAREN_FEEDBACK_URL): it numbers the reports it takes, and answers a messages request with a
message for each of those reports it holds. Loopback only.

    python3 stubs/feedback_server.py [port]    prints "READY <port>" once it listens
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

reports = {}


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


class Feedback(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            body = json.loads(read_body(self) or b"{}")
        except ValueError:
            return self.answer(400, {"error": "The request is not JSON."})
        if self.path.rstrip("/") == "/api/feedback":
            if not str(body.get("text") or "").strip():
                return self.answer(422, {"error": "The report is empty."})
            number = len(reports) + 1
            reports[number] = body
            return self.answer(200, {"number": number})
        if self.path.rstrip("/") == "/api/feedback/messages":
            asked = [n for n in body.get("reports", []) if n in reports]
            return self.answer(200, {"messages": [
                {"report": n, "from": "support", "text": f"Report {n} ({reports[n].get('kind')}) was received."} for n in asked]})
        return self.answer(404, {"error": "No such address."})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Feedback)
    print("READY", server.server_address[1], flush=True)
    server.serve_forever()
