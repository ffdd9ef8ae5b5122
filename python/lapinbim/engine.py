"""A script's way to the engine: one WebSocket to the engine that started the kernel
(ZENSAREN_PORT), proven with the kernel's token (ZENSAREN_SCRIPT_TOKEN), and call(), which sends
one request and returns its result. Python's standard library only."""

import base64
import json
import os
import socket
import struct
import threading


class EngineError(Exception):
    """The engine refused a request: its message is the reply's error."""


class _Socket:
    """A WebSocket client, as little as the engine needs: masked text frames out, whole messages in."""

    def __init__(self, port):
        self.sock = socket.create_connection(("127.0.0.1", port))
        self.sending = threading.Lock()  # the reader answers pings while a call sends
        key = base64.b64encode(os.urandom(16)).decode()
        self.sock.sendall((
            "GET / HTTP/1.1\r\n"
            f"Host: 127.0.0.1:{port}\r\n"
            "Upgrade: websocket\r\nConnection: Upgrade\r\n"
            f"Sec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n\r\n").encode())
        self.file = self.sock.makefile("rb", 1 << 20)  # a large read takes in all that waits at once
        status = self.file.readline()
        while self.file.readline() not in (b"\r\n", b""):
            pass
        if b" 101 " not in status:
            raise EngineError("The engine refused the connection: " + status.decode(errors="replace").strip())

    def _read(self, n):
        data = self.file.read(n)
        if len(data) < n:
            raise EngineError("The engine closed the connection.")
        return data

    def _frame(self, opcode, payload):
        mask = os.urandom(4)
        n = len(payload)
        head = bytes([0x80 | opcode])
        if n < 126:
            head += bytes([0x80 | n])
        elif n < 65536:
            head += bytes([0x80 | 126]) + struct.pack(">H", n)
        else:
            head += bytes([0x80 | 127]) + struct.pack(">Q", n)
        with self.sending:
            self.sock.sendall(head + mask + bytes(b ^ mask[i % 4] for i, b in enumerate(payload)))

    def send(self, text):
        self._frame(0x1, text.encode())

    def receive(self):
        """The next whole message: (is_text, bytes)."""
        parts, kind = [], None
        while True:
            b0, b1 = self._read(2)
            opcode, n = b0 & 0x0F, b1 & 0x7F
            if n == 126:
                n = struct.unpack(">H", self._read(2))[0]
            elif n == 127:
                n = struct.unpack(">Q", self._read(8))[0]
            mask = self._read(4) if b1 & 0x80 else None
            payload = self._read(n)
            if mask:
                payload = bytes(b ^ mask[i % 4] for i, b in enumerate(payload))
            if opcode == 0x8:
                raise EngineError("The engine closed the connection.")
            if opcode == 0x9:
                self._frame(0xA, payload)
                continue
            if opcode in (0x1, 0x2):
                kind = opcode
            if opcode in (0x0, 0x1, 0x2):
                parts.append(payload)
                if b0 & 0x80:
                    return kind == 0x1, b"".join(parts)


_lock = threading.Lock()
_socket = None
_next = 0
_arrived = threading.Condition()
_replies = {}


def _listen(sock):
    """Reads the engine's messages as they come, so its changes and events never wait unread (the
    engine lets a client go that falls behind); keeps the replies for the call that waits."""
    try:
        while True:
            text, data = sock.receive()
            if text:
                continue  # an event
            n = struct.unpack("<i", data[:4])[0]
            header = json.loads(data[4:4 + n])
            if isinstance(header.get("result"), dict) and isinstance(header["result"].get("payload"), int):
                header["result"]["payload"] = data[4 + n:]  # the file's bytes, as the engine's result holds them
            with _arrived:
                if header.get("id") in _replies:
                    _replies[header["id"]] = header
                    _arrived.notify_all()
    except (OSError, ValueError, EngineError):
        pass
    with _arrived:
        sock.lost = True
        _arrived.notify_all()


def _connect():
    global _socket
    port = int(os.environ.get("ZENSAREN_PORT") or 0)
    if not port:
        raise EngineError("The engine's port is not known to this Python (ZENSAREN_PORT).")
    try:
        _socket = _Socket(port)
    except OSError as e:
        raise EngineError(f"The engine cannot be reached: {e}") from None
    _socket.lost = False
    threading.Thread(target=_listen, args=(_socket,), daemon=True).start()
    # The kernel proves itself, so the script's changes come in as the script's.
    _request("script.kernel", {"token": os.environ.get("ZENSAREN_SCRIPT_TOKEN", "")})


def _request(method, params):
    global _next, _socket
    _next += 1
    me, sock = _next, _socket
    with _arrived:
        _replies[me] = None
    try:
        sock.send(json.dumps({"id": me, "method": method, "params": params}))
        with _arrived:
            while _replies[me] is None and not sock.lost:
                _arrived.wait()
            header = _replies[me]
    except OSError:
        header = None
    finally:
        with _arrived:
            _replies.pop(me, None)
    if header is None:
        # The next call connects again.
        _socket = None
        raise EngineError("The connection to the engine was lost.")
    if header.get("error") is not None:
        raise EngineError(header["error"])
    return header.get("result")


def call(method, **params):
    """Sends one request to the engine and returns its result; a refusal, or a lost engine, raises EngineError."""
    with _lock:
        # A connection the engine let go between calls is made again.
        if _socket is None or _socket.lost:
            _connect()
        return _request(method, params)
