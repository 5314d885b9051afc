#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which does not run here: a small TDS server for this project and its tests.

It listens on 127.0.0.1 and keeps each database as a SQLite file in a data folder; the current database's
tables are attached under the schema name Gnr. It serves PRELOGIN (no encryption), LOGIN7, SQL batches
(`use [name]` and single statements) and RPC sp_executesql, and answers rows of int, real, nvarchar and
varbinary. Only the T-SQL this project sends is bridged to SQLite.

    python3 stubs/SqlServer/tds_server.py PORT DATA_FOLDER
"""
import os
import re
import socketserver
import sqlite3
import struct
import sys

COLLATION = b'\x09\x04\xd0\x00\x34'
PLP_NULL = 0xFFFFFFFFFFFFFFFF
TYPES = {int: b'\x26\x04', float: b'\x6d\x04', str: b'\xe7\xff\xff' + COLLATION, bytes: b'\xa5\xff\xff'}


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, count=None):
    return struct.pack('<BHHQ', 0xFD, status | (0 if count is None else 0x10), 0, count or 0)


def error(message):
    text = message.encode('utf-16-le')
    body = struct.pack('<IBBH', 50000, 1, 16, len(message)) + text + b_varchar('stub') + b_varchar('')
    return token(0xAA, body + struct.pack('<I', 1)) + done(0x02)


def plp(data):
    return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + b'\0\0\0\0'


def encode(kind, value):
    if value is None:
        return b'\0' if kind in (int, float) else struct.pack('<Q', PLP_NULL)
    if kind is int:
        return b'\x04' + struct.pack('<i', value)
    if kind is float:
        return b'\x04' + struct.pack('<f', value)
    return plp(value.encode('utf-16-le') if kind is str else value)


def rows(description, values):
    kinds = []
    for i in range(len(description)):
        first = next((row[i] for row in values if row[i] is not None), '')
        kinds.append(type(first) if type(first) in TYPES else str)
    meta = struct.pack('<BH', 0x81, len(description))
    for column, kind in zip(description, kinds):
        meta += struct.pack('<IH', 0, 1) + TYPES[kind] + b_varchar(column[0])
    return meta + b''.join(b'\xd1' + b''.join(map(encode, kinds, row)) for row in values)


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.database = ''
        self.sql = sqlite3.connect(':memory:', isolation_level=None)
        self.sql.create_function('len', 1, lambda text: None if text is None else len(text))
        handlers = {0x12: self.prelogin, 0x10: self.login, 0x01: self.batch, 0x03: self.rpc}
        while True:
            kind, payload = self.receive()
            if kind is None:
                return
            reply = handlers[kind](payload)
            for start in range(0, len(reply), 4088):
                last = start + 4088 >= len(reply)
                part = reply[start:start + 4088]
                self.request.sendall(struct.pack('>BBHHBB', 4, int(last), len(part) + 8, 0, 1, 0) + part)

    def receive(self):
        kind, payload, status = None, b'', 0
        while not status & 1:
            header = self.read(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            payload += self.read(length - 8) or b''
        return kind, payload

    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def prelogin(self, payload):
        return b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + b'\x0f\x00\x00\x00\x00\x00' + b'\x02'

    def login(self, payload):
        offset, length = struct.unpack_from('<HH', payload, 68)
        env = self.use(payload[offset:offset + 2 * length].decode('utf-16-le') or 'master')
        env += token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
        ack = token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('stub') + b'\x0f\x00\x00\x00')
        return env + ack + done()

    def use(self, name):
        if self.database:
            self.sql.execute('DETACH DATABASE Gnr')
        self.sql.execute('ATTACH DATABASE ? AS Gnr', (os.path.join(DATA, name + '.db'),))
        old, self.database = self.database, name
        return token(0xE3, b'\x01' + b_varchar(name) + b_varchar(old))

    def batch(self, payload):
        text = payload[struct.unpack_from('<I', payload)[0]:].decode('utf-16-le')
        match = re.match(r'\s*use\s+\[?([^\]\s;]+)\]?\s*;?\s*$', text, re.I)
        return self.use(match.group(1)) + done() if match else self.run(text, {})

    def rpc(self, payload):
        pos = struct.unpack_from('<I', payload)[0]
        pos += 4 if payload[pos:pos + 2] == b'\xff\xff' else 2 + 2 * payload[pos]
        values = []
        pos += 2
        while pos < len(payload):
            name = payload[pos + 1:pos + 1 + 2 * payload[pos]].decode('utf-16-le')
            pos += 2 + 2 * payload[pos]
            kind = payload[pos]
            if kind == 0x26:
                size = payload[pos + 2]
                value = int.from_bytes(payload[pos + 3:pos + 3 + size], 'little', signed=True) if size else None
                pos += 3 + size
            else:
                maxlen = struct.unpack_from('<H', payload, pos + 1)[0]
                pos += 3 + (5 if kind == 0xE7 else 0)
                value, pos = (self.plp if maxlen == 0xFFFF else self.short)(payload, pos)
                if kind == 0xE7 and value is not None:
                    value = value.decode('utf-16-le')
            values.append((name.lstrip('@'), value))
        return self.run(values[0][1], dict(values[2:]))

    def short(self, payload, pos):
        size = struct.unpack_from('<H', payload, pos)[0]
        return (None, pos + 2) if size == 0xFFFF else (payload[pos + 2:pos + 2 + size], pos + 2 + size)

    def plp(self, payload, pos):
        if struct.unpack_from('<Q', payload, pos)[0] == PLP_NULL:
            return None, pos + 8
        data, pos = b'', pos + 8
        size = struct.unpack_from('<I', payload, pos)[0]
        while size:
            data += payload[pos + 4:pos + 4 + size]
            pos += 4 + size
            size = struct.unpack_from('<I', payload, pos)[0]
        return data, pos + 4

    def run(self, text, params):
        if re.search(r'^\s*create\s+schema\b', text, re.I | re.M):
            return done()
        text = re.sub(r'with\s*\(\s*nolock\s*\)|\(\s*max\s*\)', '', text, flags=re.I)
        try:
            cursor = self.sql.execute(text, params)
            values = cursor.fetchall()
        except sqlite3.Error as failure:
            return error(str(failure))
        if cursor.description is None:
            return done(count=cursor.rowcount if cursor.rowcount >= 0 else None)
        return rows(cursor.description, values) + done(count=len(values))


if __name__ == '__main__':
    DATA = sys.argv[2]
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Session).serve_forever()
