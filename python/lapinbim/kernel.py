"""The Script panel's Python kernel. The engine starts it and speaks JSON Lines with it: on standard
input {"op": "run", "id", "code", "name", "console", "tool", "source"} and {"op": "interrupt"}; on
standard output what a run prints ({"type": "out", "id", "text"}, a line each), its error
({"type": "err", "id", "text"}), and {"type": "done", "id", "ok"} when it ends."""

import _thread
import io
import json
import queue
import signal
import sys
import threading
import traceback

from . import engine

_out = sys.__stdout__
_out_lock = threading.Lock()
_running = None


def emit(message):
    with _out_lock:
        _out.write(json.dumps(message) + "\n")
        _out.flush()


class _Lines(io.TextIOBase):
    """What a script prints, sent a whole line at a time."""

    def __init__(self, run, kind):
        self.run, self.kind, self.pending = run, kind, ""

    def writable(self):
        return True

    def write(self, text):
        self.pending += text
        while "\n" in self.pending:
            line, self.pending = self.pending.split("\n", 1)
            emit({"type": self.kind, "id": self.run, "text": line + "\n"})
        return len(text)

    def flush(self):
        if self.pending:
            emit({"type": self.kind, "id": self.run, "text": self.pending})
            self.pending = ""


def _run(message):
    global _running
    run = message.get("id")
    out, err = _Lines(run, "out"), _Lines(run, "err")
    scope = {"__name__": "__main__", "call": engine.call, "EngineError": engine.EngineError,
             "ask": lambda **question: engine.call("script.ask", **question)}
    ok, error = True, None
    old = sys.stdout, sys.stderr
    sys.stdout, sys.stderr = out, err
    _running = run
    try:
        code = compile(message.get("code") or "", message.get("name") or "Script", "exec")
        exec(code, scope)
        tool = message.get("tool") or {}
        if tool.get("call"):
            scope[tool["call"]](**(tool.get("values") or {}))
    except KeyboardInterrupt:
        ok, error = False, "The script was stopped."
    except BaseException as e:  # the script's own error, SystemExit too
        ok, error = False, f"{type(e).__name__}: {e}"
        err.write(traceback.format_exc())
    finally:
        _running = None
        out.flush()
        err.flush()
        sys.stdout, sys.stderr = old
    done = {"type": "done", "id": run, "ok": ok}
    if error:
        done["error"] = error
    emit(done)


def main():
    """Reads the engine's messages on a thread of their own, so an interrupt reaches a running script."""
    # A start that ignores SIGINT (a shell's background job) hands that on; interrupt_main needs the default.
    signal.signal(signal.SIGINT, signal.default_int_handler)
    work = queue.Queue()

    def read():
        for line in sys.stdin:
            try:
                message = json.loads(line)
            except ValueError:
                continue
            if message.get("op") == "interrupt":
                if _running is not None:
                    _thread.interrupt_main()
            else:
                work.put(message)
        work.put(None)

    threading.Thread(target=read, daemon=True).start()
    while True:
        try:
            message = work.get()
            if message is None:
                return
            if message.get("op") == "run":
                _run(message)
        except KeyboardInterrupt:
            continue  # an interrupt that came between runs
