"""Stand-in for the MES's SQL Server, not the real one: a small TDS 7.4 server on
127.0.0.1:1433 that answers SqlClient's PRELOGIN, LOGIN7 and RPC requests and hands
the SQL to SQLite (data: mes_db.sql). It does the work of the MES's two stored procedures."""
import os, re, socketserver, sqlite3, struct, threading

db = sqlite3.connect(':memory:', check_same_thread=False)
db.executescript(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'mes_db.sql')).read())
lock = threading.Lock()
COLLATION = bytes.fromhex('0904d00034')
NVARCHAR = b'\xe7' + struct.pack('<H', 8000) + COLLATION


def b_varchar(s):
    s = s.encode('utf-16-le')
    return bytes([len(s) // 2]) + s


def nvarchar(v):
    if v is None:
        return b'\xff\xff'
    v = str(v).encode('utf-16-le')
    return struct.pack('<H', len(v)) + v


def token(tok, body):
    return bytes([tok]) + struct.pack('<H', len(body)) + body


def done(tok, status, count=0):
    return struct.pack('<BHHQ', tok, status, 0, count)


PRELOGIN = bytes.fromhex('00000b0006 0100110001 ff 0f00 07d0 0000 02')
LOGIN = (token(0xE3, b'\x01' + b_varchar('mes_db') + b_varchar('master'))
         + token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
         + token(0xAD, b'\x01' + bytes.fromhex('74000004') + b_varchar('MES stand-in') + bytes([15, 0, 0, 0]))
         + done(0xFD, 0))


def sp_G_SendSMTSN(p):
    sns = [r[0] for r in db.execute(
        "SELECT SERIAL_NUMBER FROM G_SN_STATUS WHERE WORK_ORDER=? AND LOTPIECEFLAG='BYPIECE'"
        " AND StationTag IS NULL AND SMTSendTime IS NULL ORDER BY SERIAL_NUMBER LIMIT ?", (p['WO'], p['iCount']))]
    db.executemany("UPDATE G_SN_STATUS SET SMTSendTime=datetime('now') WHERE SERIAL_NUMBER=?", [(s,) for s in sns])
    return ';'.join(sns) or '0'


def sp_UpLoadSMTPrintSN(p):
    sns = tuple(set(p['sSNList2'].split(',')))
    where = ' SERIAL_NUMBER IN (%s)' % ','.join('?' * len(sns))
    sent = db.execute('SELECT count(*) FROM G_SN_STATUS WHERE SMTSendTime IS NOT NULL AND StationTag IS NULL AND'
                      + where, sns).fetchone()[0]
    if sent < len(sns):
        return 'NG'
    db.execute('UPDATE G_SN_STATUS SET StationTag=? WHERE' + where, (p['PinNO'],) + sns)
    return 'OK'


PROCEDURES = {'sp_g_sendsmtsn': sp_G_SendSMTSN, 'sp_uploadsmtprintsn': sp_UpLoadSMTPrintSN}


def query(sql, params):
    sql = re.sub(r'(?i)\bISNULL\(', 'IFNULL(', sql)
    top = re.search(r'(?i)\btop\s+(\d+)\s', sql)
    if top:
        sql = sql[:top.start()] + sql[top.end():] + ' LIMIT ' + top.group(1)
    cur = db.execute(sql, params)
    rows = cur.fetchall()
    out = b'\x81' + struct.pack('<H', len(cur.description))
    out += b''.join(struct.pack('<IH', 0, 1) + NVARCHAR + b_varchar(d[0]) for d in cur.description)
    out += b''.join(b'\xd1' + b''.join(nvarchar(v) for v in row) for row in rows)
    return out + done(0xFD, 0x10, len(rows))


def parameters(b, i):
    """RPC parameters as (name, status, value): B_VARCHAR name, status byte, TYPE_INFO and value."""
    found = []
    while i < len(b):
        name = b[i + 1:i + 1 + 2 * b[i]].decode('utf-16-le')
        i += 1 + 2 * b[i]
        status, kind = b[i], b[i + 1]
        if kind == 0x26:  # INTN
            size = b[i + 3]
            value = int.from_bytes(b[i + 4:i + 4 + size], 'little', signed=True) if size else None
            i += 4 + size
        elif b[i + 2:i + 4] != b'\xff\xff':  # NVARCHAR 0xE7 or VARCHAR 0xA7: max length, collation, length
            size, = struct.unpack_from('<H', b, i + 9)
            value = None if size == 0xFFFF else b[i + 11:i + 11 + size].decode('utf-16-le' if kind == 0xE7 else 'cp1252')
            i += 11 + (0 if value is None else size)
        else:  # (N)VARCHAR(MAX): collation, total length, then chunks up to an empty one
            value, i = (None if b[i + 9:i + 17] == b'\xff' * 8 else b''), i + 17
            while value is not None:
                size, = struct.unpack_from('<I', b, i)
                value, i = value + b[i + 4:i + 4 + size], i + 4 + size
                if not size:
                    value = value.decode('utf-16-le' if kind == 0xE7 else 'cp1252')
                    break
        found.append((name, status, value))
    return found


def rpc(b):
    i, = struct.unpack_from('<I', b)  # ALL_HEADERS
    size, = struct.unpack_from('<H', b, i)
    proc = None if size == 0xFFFF else b[i + 2:i + 2 + 2 * size].decode('utf-16-le')
    params = parameters(b, i + 6 if proc is None else i + 4 + 2 * size)
    try:
        with lock:
            if proc is None:  # sp_executesql: statement, declarations, then the named values
                return query(params[0][2], {n[1:]: v for n, s, v in params[2:]})
            result = PROCEDURES[proc.lower()]({n[1:]: v for n, s, v in params})
        out = struct.pack('<Bi', 0x79, 0)
        for ordinal, (name, status, value) in enumerate(params):
            if status & 1:
                out += b'\xac' + struct.pack('<H', ordinal) + b_varchar(name) + b'\x01' + struct.pack('<IH', 0, 1) + NVARCHAR + nvarchar(result)
        return out + done(0xFE, 0)
    except Exception as e:
        text = str(e).encode('utf-16-le')
        error = struct.pack('<iBBH', 50000, 1, 16, len(text) // 2) + text + b_varchar('mes_db') + b_varchar(proc or '') + struct.pack('<i', 1)
        return token(0xAA, error) + done(0xFD, 2)


class Connection(socketserver.BaseRequestHandler):
    def receive(self, n):
        data = b''
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def handle(self):
        try:
            while True:
                message, status = b'', 0
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH', self.receive(8)[:4])
                    message += self.receive(length - 8)
                out = {0x12: lambda m: PRELOGIN, 0x10: lambda m: LOGIN, 0x03: rpc}.get(kind, lambda m: done(0xFD, 0x20))(message)
                for at in range(0, len(out), 4088):
                    part = out[at:at + 4088]
                    last = at + 4088 >= len(out)
                    self.request.sendall(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, 1, 0) + part)
        except (EOFError, ConnectionError):
            pass


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Connection).serve_forever()
