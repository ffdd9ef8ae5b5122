"""Stand-in for the feedback server that the engine's Support posts to (reached through
ZENSAREN_FEEDBACK_URL): it numbers the reports it takes, and answers a messages request with a
message for each of those reports it holds. Loopback only.

    python3 stubs/feedback_server.py [port]    prints "READY <port>" once it listens
"""
import json
import sys

from stub_http import Handler, serve

reports = {}


class Feedback(Handler):
    def do_POST(self):
        try:
            body = json.loads(self.body() or b"{}")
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


if __name__ == "__main__":
    serve(Feedback, int(sys.argv[1]) if len(sys.argv) > 1 else 0)
