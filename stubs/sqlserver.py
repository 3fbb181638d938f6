#!/usr/bin/env python3
"""Stand-in for the POS's SQL Server: speaks TDS 7.4 on 127.0.0.1 over an in-memory SQLite.

Usage: sqlserver.py PORT FILE.sql...   (the .sql files are loaded into SQLite at start)

It accepts any login, runs SQL batches and sp_executesql RPCs (INSERTs included) after turning the
T-SQL the agent sends into SQLite (WITH (NOLOCK) dropped, TOP (n) turned into LIMIT n; @name
parameters are SQLite's own), and answers with rows, row counts or an ERROR token.
Python standard library only.
"""
import datetime
import re
import socketserver
import sqlite3
import struct
import sys
import threading

PACKET = 4096
EPOCH = datetime.datetime(1900, 1, 1)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS


def parse_datetime(raw):
    try:
        return datetime.datetime.fromisoformat(raw.decode())
    except ValueError:
        return raw.decode()


sqlite3.register_converter("DATETIME", parse_datetime)
DB = sqlite3.connect(":memory:", check_same_thread=False, detect_types=sqlite3.PARSE_DECLTYPES)
LOCK = threading.Lock()


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(text)]) + data


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token_envchange(kind, new, old=b""):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def token_done(kind=0xFD, status=0x00, count=0):
    return bytes([kind]) + struct.pack("<HHQ", status | (0x10 if count >= 0 else 0), 0xC1, max(count, 0))


def token_error(message, number=208):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("zsrest-stub") + b_varchar("") + struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def datetime_bytes(value):
    delta = value - EPOCH
    ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
    return struct.pack("<iI", delta.days, ticks)


def column_kind(values):
    kinds = {type(v) for v in values if v is not None}
    if kinds <= {int}:
        return "int" if kinds else "str"
    if kinds <= {int, float}:
        return "float"
    for kind in (datetime.datetime, bytes):
        if kinds == {kind}:
            return kind.__name__
    return "str"


def results(description, rows):
    """COLMETADATA and ROW tokens for one result set; each column typed from its values."""
    kinds = [column_kind([r[i] for r in rows]) for i in range(len(description))]
    plp = [k == "str" and any(v is not None and len(str(v)) > 4000 for v in (r[i] for r in rows)) for i, k in enumerate(kinds)]
    meta = b"\x81" + struct.pack("<H", len(description))
    for i, (col, kind) in enumerate(zip(description, kinds)):
        meta += struct.pack("<IH", 0, 0x0001)
        meta += {"int": b"\x26\x08", "float": b"\x6D\x08", "datetime": b"\x6F\x08", "bytes": b"\xA5\x40\x1F"}.get(
            kind, b"\xE7" + (b"\xFF\xFF" if plp[i] else struct.pack("<H", 8000)) + COLLATION)
        meta += b_varchar(col[0])
    out = [meta]
    for row in rows:
        out.append(b"\xD1")
        for i, (value, kind) in enumerate(zip(row, kinds)):
            if kind in ("int", "float", "datetime"):
                if value is None:
                    out.append(b"\x00")
                elif kind == "int":
                    out.append(b"\x08" + struct.pack("<q", value))
                elif kind == "float":
                    out.append(b"\x08" + struct.pack("<d", value))
                else:
                    out.append(b"\x08" + datetime_bytes(value))
            elif value is None:
                out.append(b"\xFF" * (8 if plp[i] else 2))
            else:
                data = value if kind == "bytes" else str(value).encode("utf-16-le")
                if plp[i]:
                    out.append(struct.pack("<QI", len(data), len(data)) + data + b"\x00\x00\x00\x00")
                else:
                    out.append(struct.pack("<H", len(data)) + data)
    return b"".join(out)


def split_statements(sql):
    parts, current, quoted = [], [], False
    for ch in sql:
        if ch == "'":
            quoted = not quoted
        if ch == ";" and not quoted:
            parts.append("".join(current))
            current = []
        else:
            current.append(ch)
    parts.append("".join(current))
    return [p for p in parts if p.strip()]


def translate(statement):
    statement = re.sub(r"\bWITH\s*\(\s*NOLOCK\s*\)", "", statement, flags=re.I)
    top = re.search(r"\bTOP\s*(?:\(\s*([^)]+?)\s*\)|(\d+))", statement, flags=re.I)
    if top:
        statement = statement[:top.start()] + statement[top.end():] + " LIMIT " + (top.group(1) or top.group(2))
    return statement


def execute(sql, params, rpc):
    """Runs a batch; returns the response tokens."""
    out = []
    statements = split_statements(sql)
    with LOCK:
        for n, statement in enumerate(statements):
            try:
                cursor = DB.execute(translate(statement), params)
                rows = cursor.fetchall() if cursor.description else []
                DB.commit()
            except (sqlite3.Error, ValueError) as error:
                return b"".join(out) + token_error(str(error)) + token_done(0xFD, 0x02, -1)
            if cursor.description:
                out.append(results(cursor.description, rows))
                count = len(rows)
            else:
                count = cursor.rowcount
            more = 0x01 if n < len(statements) - 1 else 0x00
            out.append(token_done(0xFF if rpc else 0xFD, more if not rpc else 0x01, count))
    if rpc:
        out.append(b"\x79" + struct.pack("<i", 0) + token_done(0xFE, 0x00, -1))
    elif not statements:
        out.append(token_done())
    return b"".join(out)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def text(self, chars):
        return self.take(chars * 2).decode("utf-16-le")


def read_param(r):
    """One RPC parameter: name, then TYPE_INFO and value (the types SqlClient sends)."""
    name = r.text(r.unpack("B"))
    r.unpack("B")  # status flags
    kind = r.unpack("B")
    if kind in (0xE7, 0xA7, 0xA5, 0xAD, 0xEF):  # NVARCHAR, VARCHAR, VARBINARY, BINARY, NCHAR
        maxlen = r.unpack("H")
        if kind != 0xA5 and kind != 0xAD:
            r.take(5)
        if maxlen == 0xFFFF:
            total = r.unpack("Q")
            if total == 0xFFFFFFFFFFFFFFFF:
                return name, None
            data = b""
            while True:
                size = r.unpack("I")
                if size == 0:
                    break
                data += r.take(size)
        else:
            size = r.unpack("H")
            if size == 0xFFFF:
                return name, None
            data = r.take(size)
        if kind in (0xA5, 0xAD):
            return name, data
        return name, data.decode("utf-16-le" if kind in (0xE7, 0xEF) else "cp1252")
    if kind in (0x26, 0x6D, 0x6F, 0x68):  # INTN, FLTN, DATETIMN, BITN
        r.unpack("B")
        size = r.unpack("B")
        if size == 0:
            return name, None
        raw = r.take(size)
        if kind == 0x26:
            return name, int.from_bytes(raw, "little", signed=size > 1)
        if kind == 0x68:
            return name, raw[0]
        if kind == 0x6D:
            return name, struct.unpack("<f" if size == 4 else "<d", raw)[0]
        if size == 4:
            days, minutes = struct.unpack("<HH", raw)
            value = EPOCH + datetime.timedelta(days=days, minutes=minutes)
        else:
            days, ticks = struct.unpack("<iI", raw)
            value = EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
        return name, value.strftime("%Y-%m-%d %H:%M:%S.%f")[:-3]
    if kind in (0x6A, 0x6C):  # DECIMALN, NUMERICN
        r.unpack("B")
        r.unpack("B")
        scale = r.unpack("B")
        size = r.unpack("B")
        if size == 0:
            return name, None
        sign = r.unpack("B")
        value = int.from_bytes(r.take(size - 1), "little") / (10 ** scale)
        return name, value if sign else -value
    raise ValueError("tipo de parâmetro TDS não suportado: 0x%02X" % kind)


def rpc_request(payload):
    r = Reader(payload)
    r.take(r.unpack("I") - 4)  # ALL_HEADERS
    length = r.unpack("H")
    proc = r.unpack("H") if length == 0xFFFF else r.text(length)
    r.unpack("H")  # option flags
    values = []
    while r.pos < len(r.data):
        values.append(read_param(r))
    if proc not in (10, "sp_executesql"):
        raise ValueError("procedimento não suportado: %s" % proc)
    return values[0][1], {name.lstrip("@"): value for name, value in values[2:]}


class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        kind, payload = None, b""
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            payload += self.recv_exact(length - 8) or b""
            if status & 0x01:
                return kind, payload

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        size = PACKET - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for n, chunk in enumerate(chunks):
            last = n == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 0x01 if last else 0x00, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, payload = self.read_message()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: version, encryption not supported, instance, thread id, MARS off
                options = [(0x00, bytes([14, 0, 0x0C, 0x3A, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
                offset, head, body = 5 * len(options) + 1, b"", b""
                for token, data in options:
                    head += struct.pack(">BHH", token, offset + len(body), len(data))
                    body += data
                self.send(head + b"\xFF" + body)
            elif kind == 0x10:  # LOGIN7
                ack = bytes([1]) + bytes([0x74, 0, 0, 4]) + b_varchar("Microsoft SQL Server") + bytes([14, 0, 0x0C, 0x3A])
                self.send(token_envchange(1, b_varchar("zsrest"), b_varchar("master"))
                          + token_envchange(7, bytes([5]) + COLLATION, b"\x00")
                          + b"\xAD" + struct.pack("<H", len(ack)) + ack
                          + token_envchange(4, b_varchar(str(PACKET)), b_varchar(str(PACKET)))
                          + token_done())
            elif kind == 0x01:  # SQL batch
                r = Reader(payload)
                r.take(r.unpack("I") - 4)
                self.send(execute(r.data[r.pos:].decode("utf-16-le"), {}, False))
            elif kind == 0x03:  # RPC
                try:
                    sql, params = rpc_request(payload)
                except (ValueError, struct.error, IndexError) as error:
                    self.send(token_error(str(error)) + token_done(0xFD, 0x02, -1))
                    continue
                self.send(execute(sql, params, True))
            elif kind == 0x06:  # attention
                self.send(token_done(0xFD, 0x20, -1))
            else:
                self.send(token_error("pedido TDS não suportado: 0x%02X" % kind) + token_done(0xFD, 0x02, -1))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    for path in sys.argv[2:]:
        with open(path, encoding="utf-8") as f:
            DB.executescript(f.read())
    with Server(("127.0.0.1", int(sys.argv[1])), Handler) as server:
        print("sqlserver stand-in on 127.0.0.1:%s" % sys.argv[1], flush=True)
        server.serve_forever()
