#!/usr/bin/env python3
"""SQL Server stand-in for ralteNex: a small TDS 7.4 server, written for this project alone.

SQL Server can't be had on the machines this project is built on, so this answers the real
System.Data.SqlClient in SQL Server's own protocol and keeps the data for real in a SQLite file.
Every statement goes to SQLite; only the T-SQL that the service sends and SQLite lacks is translated
(TOP, OUTPUT inserted.x [INTO @t], DECLARE @t AS TABLE, batches without semicolons, and in the
schema nvarchar(max) and identity columns). It is not SQL Server and serves nothing more.

    python3 tds_server.py --db ralteNex.db --schema ../../src/Schema.sql [--port 1433]

A new database file is created from the schema file.
"""
import argparse
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, case-insensitive
CURCMD = {'select': 0xC1, 'insert': 0xC3, 'delete': 0xC4, 'update': 0xC5}
STARTS = ('select', 'insert', 'update', 'delete', 'declare')
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10

sqlite3.register_converter('bit', lambda b: int(b) != 0)


class SqlError(Exception):
    pass


def ucs2(text):
    return text.encode('utf-16-le')


def b_varchar(text):
    return bytes([len(text)]) + ucs2(text)


def split_batch(sql):
    """Splits a batch at semicolons and at statement keywords outside brackets and strings."""
    statements, start, depth = [], 0, 0
    for m in re.finditer(r"'(?:[^']|'')*'|\[[^\]]*\]|[();]|\b[A-Za-z_]+\b", sql):
        token = m.group(0)
        if token == '(':
            depth += 1
        elif token == ')':
            depth -= 1
        elif depth == 0 and (token == ';' or token.lower() in STARTS):
            statements.append(sql[start:m.start()])
            start = m.end() if token == ';' else m.start()
    statements.append(sql[start:])
    return [s.strip() for s in statements if s.strip()]


def translate_schema(sql):
    sql = re.sub(r'\(\s*max\s*\)', '', sql, flags=re.I)
    return re.sub(r'\b\w*int\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+primary\s+key)?',
                  'integer primary key autoincrement', sql, flags=re.I)


class Database:
    def __init__(self, path, schema):
        new = not os.path.exists(path)
        self.lock = threading.Lock()
        self.db = sqlite3.connect(path, check_same_thread=False, isolation_level=None,
                                  detect_types=sqlite3.PARSE_DECLTYPES)
        if new:
            with open(schema, encoding='utf-8') as f:
                self.db.executescript(translate_schema(f.read()))

    def run(self, sql, params):
        """Runs a batch; returns (kind, columns, rows, count) for each statement."""
        results, tables = [], {}
        with self.lock:
            try:
                for statement in split_batch(sql):
                    results.append(self.statement(statement, params, tables))
            except sqlite3.Error as e:
                raise SqlError(str(e))
            finally:
                for name in tables.values():
                    self.db.execute('drop table if exists temp.' + name)
        return results

    def statement(self, sql, params, tables):
        kind = sql.split(None, 1)[0].lower()
        declared = re.match(r'declare\s+@(\w+)\s+(?:as\s+)?table\s*(\(.*\))\s*$', sql, re.I | re.S)
        if declared:
            name = tables[declared.group(1).lower()] = 'tv_' + declared.group(1).lower()
            self.db.execute('create temp table %s %s' % (name, declared.group(2)))
            return kind, None, [], None
        for var, name in tables.items():
            sql = re.sub(r'@' + var + r'\b', name, sql, flags=re.I)
        top = re.match(r'(select\s+)top\s+(\d+)\s+(.*)$', sql, re.I | re.S)
        if top:
            sql = top.group(1) + top.group(3) + ' limit ' + top.group(2)
        target = None
        output = re.search(r'\boutput\s+((?:inserted\.\w+\s*,\s*)*inserted\.\w+)(?:\s+into\s+(\w+))?',
                           sql, re.I)
        if output:
            columns = re.sub(r'inserted\.', '', output.group(1), flags=re.I)
            sql = sql[:output.start()] + sql[output.end():] + ' returning ' + columns
            target = output.group(2)
        cursor = self.db.execute(sql, params)
        rows = cursor.fetchall()
        if target:
            marks = ','.join('?' * len(cursor.description))
            self.db.executemany('insert into %s values (%s)' % (target, marks), rows)
            return kind, None, [], len(rows)
        if cursor.description:
            return kind, [d[0] for d in cursor.description], rows, len(rows)
        return kind, None, [], cursor.rowcount


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        value = struct.unpack_from('<' + fmt, self.data, self.pos)[0]
        self.pos += struct.calcsize('<' + fmt)
        return value

    def text(self, chars):
        return self.take(chars * 2).decode('utf-16-le')

    def plp(self):
        if self.unpack('Q') == 0xFFFFFFFFFFFFFFFF:
            return None
        chunks = []
        while True:
            size = self.unpack('I')
            if size == 0:
                return b''.join(chunks).decode('utf-16-le')
            chunks.append(self.take(size))

    def parameter(self):
        name = self.text(self.unpack('B'))
        self.unpack('B')  # status flags
        kind = self.unpack('B')
        if kind == 0xE7:
            size = self.unpack('H')
            self.take(5)
            if size == 0xFFFF:
                return name, self.plp()
            length = self.unpack('H')
            return name, None if length == 0xFFFF else self.take(length).decode('utf-16-le')
        self.unpack('B')  # maximum length
        length = self.unpack('B')
        if length == 0:
            return name, None
        raw = self.take(length)
        if kind == 0x26:
            return name, int.from_bytes(raw, 'little', signed=True)
        if kind == 0x68:
            return name, raw[0] != 0
        if kind == 0x6F:
            days, ticks = struct.unpack('<iI', raw)
            moment = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)
            return name, moment.strftime('%Y-%m-%d %H:%M:%S.%f')[:-3]
        raise SqlError('parameter type 0x%02X is not served' % kind)


def column_type(values):
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, bool) for v in present):
        return 'bit'
    if present and all(isinstance(v, int) and not isinstance(v, bool) for v in present):
        return 'int'
    return 'text'


def result_set(columns, rows):
    types = [column_type([row[i] for row in rows]) for i in range(len(columns))]
    out = bytearray(struct.pack('<BH', 0x81, len(columns)))
    for name, kind in zip(columns, types):
        out += struct.pack('<IH', 0, 0x0001)
        if kind == 'int':
            out += bytes([0x26, 4])
        elif kind == 'bit':
            out += bytes([0x68, 1])
        else:
            out += struct.pack('<BH', 0xE7, 0xFFFF) + COLLATION
        out += b_varchar(name)
    for row in rows:
        out.append(0xD1)
        for value, kind in zip(row, types):
            if kind == 'int':
                out += b'\x00' if value is None else struct.pack('<Bi', 4, value)
            elif kind == 'bit':
                out += b'\x00' if value is None else bytes([1, int(value)])
            elif value is None:
                out += struct.pack('<Q', 0xFFFFFFFFFFFFFFFF)
            else:
                data = ucs2(str(value))
                out += struct.pack('<Q', len(data))
                out += (struct.pack('<I', len(data)) + data if data else b'') + struct.pack('<I', 0)
    return bytes(out)


def done(token, status, curcmd=0, count=0):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def error(message):
    text = ucs2(message)
    body = struct.pack('<iBBH', 50000, 1, 16, len(message)) + text + b_varchar('') + b_varchar('') + struct.pack('<i', 0)
    return struct.pack('<BH', 0xAA, len(body)) + body


class Connection(socketserver.BaseRequestHandler):
    packet_size = 4096

    def receive(self):
        kind, payload = None, bytearray()
        while True:
            header = self.exactly(8)
            if header is None:
                return None, None
            kind = header[0]
            payload += self.exactly(struct.unpack('>H', header[2:4])[0] - 8)
            if header[1] & 0x01:
                return kind, bytes(payload)

    def exactly(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            last = number == len(chunks)
            header = struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(chunk) + 8, 0, number % 256, 0)
            self.request.sendall(header + chunk)

    def handle(self):
        while True:
            kind, payload = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                self.send(self.login(payload))
            elif kind == 0x01:
                reader = Reader(payload, struct.unpack_from('<I', payload)[0])
                self.send(self.execute(reader.text((len(payload) - reader.pos) // 2), {}, rpc=False))
            elif kind == 0x03:
                self.send(self.rpc(payload))

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'),
                   (0x03, b''), (0x04, b'\x00')]
        offset, head, body = len(options) * 5 + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, payload):
        requested = struct.unpack_from('<I', payload, 8)[0]
        offset, chars = struct.unpack_from('<HH', payload, 68)
        database = Reader(payload, offset).text(chars) or 'master'
        old_size, self.packet_size = self.packet_size, max(512, min(requested or 4096, 32767))

        def envchange(kind, new, old):
            body = bytes([kind]) + new + old
            return struct.pack('<BH', 0xE3, len(body)) + body

        ack = b'\x01' + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar('SQL Server stand-in') + bytes([15, 0, 0x07, 0xD0])
        return (envchange(1, b_varchar(database), b_varchar('master'))
                + envchange(7, bytes([5]) + COLLATION, b'\x00')
                + struct.pack('<BH', 0xAD, len(ack)) + ack
                + envchange(4, b_varchar(str(self.packet_size)), b_varchar(str(old_size)))
                + done(0xFD, 0))

    def rpc(self, payload):
        reader = Reader(payload, struct.unpack_from('<I', payload)[0])
        try:
            if reader.unpack('H') != 0xFFFF or reader.unpack('H') != 10:
                raise SqlError('only sp_executesql is served')
            reader.unpack('H')  # option flags
            values = []
            while reader.pos < len(payload):
                values.append(reader.parameter())
        except SqlError as e:
            return error(str(e)) + done(0xFE, DONE_ERROR)
        params = {name.lstrip('@'): value for name, value in values[2:]}
        return self.execute(values[0][1], params, rpc=True)

    def execute(self, sql, params, rpc):
        final = 0xFE if rpc else 0xFD
        try:
            results = self.server.database.run(sql, params)
        except SqlError as e:
            return error(str(e)) + done(final, DONE_ERROR)
        out = b''
        for number, (kind, columns, rows, count) in enumerate(results, 1):
            if columns is not None:
                out += result_set(columns, rows)
            status = (DONE_COUNT if count is not None else 0) | (DONE_MORE if rpc or number < len(results) else 0)
            out += done(0xFF if rpc else 0xFD, status, CURCMD.get(kind, 0), count or 0)
        return out + done(0xFE, 0) if rpc else out or done(0xFD, 0)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description='SQL Server stand-in for ralteNex')
    parser.add_argument('--db', required=True, help='SQLite file; a new one is created from --schema')
    parser.add_argument('--schema', required=True, help='T-SQL schema file')
    parser.add_argument('--host', default='127.0.0.1')
    parser.add_argument('--port', type=int, default=1433)
    args = parser.parse_args()
    server = Server((args.host, args.port), Connection)
    server.database = Database(args.db, args.schema)
    print('SQL Server stand-in listening on %s:%d' % (args.host, args.port), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
