#!/usr/bin/env python3
"""Stand-in for the archive's SQL Server: a small TDS server on 127.0.0.1 that keeps its data in a
SQLite file, made from db/schema.sql when new. It answers what SqlClient sends for the program's
calls: PRELOGIN (no encryption), LOGIN7, SQL batches and RPC sp_executesql with NVARCHAR
parameters. Each statement runs on SQLite; errors go back as TDS ERROR tokens.

    python3 stubs/sqlserver.py [--port 1433] [--db db/archive.sqlite]
"""
import argparse
import os
import re
import socketserver
import sqlite3
import struct

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..')
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET_SIZE = 4096
NVARCHAR, INTN, FLTN = 0xE7, 0x26, 0x6D
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x02, 0x10, 0x20


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(kind, status, count=0):
    return struct.pack('<BHHQ', kind, status, 0, count)


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('stand-in') + b_varchar('')
    return token(0xAA, body + struct.pack('<i', 1))


def column_type(values):
    """INTN or FLTN when every value in the column is one, else NVARCHAR."""
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, int) for v in present):
        return INTN
    if present and all(isinstance(v, float) for v in present):
        return FLTN
    return NVARCHAR


def result_set(names, rows):
    types = [column_type([row[i] for row in rows]) for i in range(len(names))]
    out = b'\x81' + struct.pack('<H', len(names))
    for name, kind in zip(names, types):
        info = struct.pack('<BH', kind, 8000) + COLLATION if kind == NVARCHAR else bytes([kind, 8])
        out += struct.pack('<IH', 0, 1) + info + b_varchar(name)
    for row in rows:
        out += b'\xd1'
        for value, kind in zip(row, types):
            if value is None:
                out += b'\xff\xff' if kind == NVARCHAR else b'\x00'
            elif kind == INTN:
                out += b'\x08' + struct.pack('<q', value)
            elif kind == FLTN:
                out += b'\x08' + struct.pack('<d', value)
            else:
                data = str(value).encode('utf-16-le')
                out += struct.pack('<H', len(data)) + data
    return out


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, size):
        self.pos += size
        return self.data[self.pos - size:self.pos]

    def unpack(self, form):
        return struct.unpack(form, self.take(struct.calcsize(form)))[0]

    def text(self, chars):
        return self.take(chars * 2).decode('utf-16-le')


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(self.server.db_path, isolation_level=None, timeout=30)
        while True:
            message = self.receive()
            if message is None:
                break
            kind, payload = message
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                self.send(self.login())
            elif kind == 0x01:
                sql = payload[struct.unpack('<I', payload[:4])[0]:].decode('utf-16-le')
                self.send(self.execute(sql, {}, DONE))
            elif kind == 0x03:
                self.send(self.rpc(payload))
            elif kind == 0x06:
                self.send(done(DONE, DONE_ATTN))
            else:
                self.send(error('Unsupported request type %d' % kind) + done(DONE, DONE_ERROR))
        self.db.close()

    def receive(self):
        kind, payload = None, b''
        while True:
            header = self.read(8)
            if header is None:
                return None
            kind, status, length = struct.unpack('>BBH', header[:4])
            body = self.read(length - 8)
            if body is None:
                return None
            payload += body
            if status & 0x01:
                return kind, payload

    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, data):
        chunk = PACKET_SIZE - 8
        parts = [data[i:i + chunk] for i in range(0, len(data), chunk)] or [b'']
        for number, part in enumerate(parts, 1):
            status = 0x01 if number == len(parts) else 0x00
            self.request.sendall(struct.pack('>BBHHBB', 0x04, status, len(part) + 8, 0, number % 256, 0) + part)

    def prelogin(self):
        options = [(0, bytes([11, 0, 0, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for option, value in options:
            head += struct.pack('>BHH', option, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self):
        database = b_varchar('Archive') + b_varchar('')
        return (token(0xE3, b'\x01' + database)
                + token(0xE3, b'\x07' + bytes([len(COLLATION)]) + COLLATION + b'\x00')
                + token(0xE3, b'\x04' + b_varchar(str(PACKET_SIZE)) + b_varchar(''))
                + token(0xAD, b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('stand-in') + bytes([11, 0, 0, 0]))
                + done(DONE, 0))

    def rpc(self, payload):
        data = Reader(payload)
        data.take(data.unpack('<I') - 4)
        length = data.unpack('<H')
        procedure = data.unpack('<H') if length == 0xFFFF else data.text(length)
        data.take(2)
        values = []
        while data.pos < len(data.data):
            name = data.text(data.unpack('<B'))
            data.take(1)
            kind = data.unpack('<B')
            if kind != NVARCHAR:
                return error('Unsupported parameter type 0x%02X' % kind) + done(DONEPROC, DONE_ERROR)
            data.take(7)
            size = data.unpack('<H')
            values.append((name, None if size == 0xFFFF else data.take(size).decode('utf-16-le')))
        if procedure not in (10, 'sp_executesql') or not values:
            return error('Unsupported procedure %s' % procedure) + done(DONEPROC, DONE_ERROR)
        parameters = {name.lstrip('@'): value for name, value in values[2:]}
        return self.execute(values[0][1], parameters, DONEINPROC) + b'\x79' + struct.pack('<i', 0) + done(DONEPROC, 0)

    def execute(self, sql, parameters, kind):
        """Runs one statement; T-SQL's IsNull(a, b) is SQLite's ifnull."""
        try:
            cursor = self.db.execute(re.sub(r'\bIsNull\s*\(', 'ifnull(', sql, flags=re.I), parameters)
            if cursor.description is None:
                return done(kind, DONE_COUNT, max(cursor.rowcount, 0))
            rows = cursor.fetchall()
            return result_set([column[0] for column in cursor.description], rows) + done(kind, DONE_COUNT, len(rows))
        except sqlite3.Error as ex:
            return error(str(ex)) + done(kind, DONE_ERROR)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description='SQL Server stand-in on SQLite')
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('--db', default=os.path.join(ROOT, 'db', 'archive.sqlite'))
    args = parser.parse_args()
    if not os.path.exists(args.db):
        with sqlite3.connect(args.db) as db, open(os.path.join(ROOT, 'db', 'schema.sql')) as schema:
            db.executescript(schema.read())
    server = Server(('127.0.0.1', args.port), Connection)
    server.db_path = args.db
    server.serve_forever()


if __name__ == '__main__':
    main()
