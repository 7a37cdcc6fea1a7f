#!/usr/bin/env python3
# Stand-in for SQL Server, for tests and the example. It is NOT SQL Server: it speaks just
# enough TDS 7.x (PRELOGIN without TLS, LOGIN7 with SQL authentication, SQL_BATCH, RPC
# sp_executesql, BULK_LOAD for SqlBulkCopy) for System.Data.SqlClient (Mono / .NET), and it
# runs the T-SQL this project sends by rewriting it for SQLite. Each database is one SQLite
# file, FOLDER/<name>.db, so what the code wrote can be read back with python's sqlite3.
# Python 3 standard library only.
#
#   python3 stubs/sqlserver_stub.py --port PORT --data FOLDER [--user U --password P] [-v]
import argparse, datetime, decimal, os, re, socketserver, sqlite3, struct, sys, threading, traceback, uuid

ARGS = None
DB_LOCK = threading.Lock()
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])      # SQL_Latin1_General_CP1_CI_AS
COLLATION_NAME = 'SQL_Latin1_General_CP1_CI_AS'
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10
CMD_SELECT, CMD_INSERT, CMD_DELETE, CMD_UPDATE = 0xC1, 0xC3, 0xC4, 0xC5

class SqlError(Exception):
    def __init__(self, number, msg, cls=16):
        Exception.__init__(self, msg)
        self.number, self.msg, self.cls = number, msg, cls

def log(*a):
    if ARGS and ARGS.verbose:
        print('[sqlstub]', ' '.join(map(str, a))[:3000], file=sys.stderr, flush=True)

# ---------------------------------------------------------------- values read from SQLite
class I4(int): pass
class I8(int): pass
class Bit(int): pass

DT_FORMATS = ('%Y-%m-%d %H:%M:%S.%f', '%Y-%m-%d %H:%M:%S', '%Y-%m-%dT%H:%M:%S.%f', '%Y-%m-%dT%H:%M:%S',
              '%Y-%m-%d %H:%M', '%Y-%m-%d', '%Y%m%d', '%m/%d/%Y %I:%M:%S %p', '%m/%d/%Y %H:%M:%S',
              '%m/%d/%Y', '%d-%m-%Y %H:%M:%S')

def parse_dt(s):
    s = s.strip()
    if s == '':
        return datetime.datetime(1900, 1, 1)
    for f in DT_FORMATS:
        try:
            return datetime.datetime.strptime(s[:26] if '%f' in f else s, f)
        except ValueError:
            pass
    return None

def dt_text(v):
    """How a datetime is stored: ODBC canonical text, milliseconds only when non-zero."""
    if isinstance(v, datetime.datetime):
        s = v.strftime('%Y-%m-%d %H:%M:%S')
        return s + ('.%03d' % (v.microsecond // 1000) if v.microsecond else '')
    return v.isoformat()

def _conv(kind):
    """SQLite converter for a declared column type: tags values so the TDS column type follows the DDL."""
    def f(b):
        s = b.decode('utf-8', 'replace')
        try:
            if kind == 'dt':
                return parse_dt(s) or s
            v = float(s) if kind == 'float' else int(s)
            return v if kind == 'float' else Bit(v != 0) if kind == 'bit' else I4(v) if kind == 'int' and -2**31 <= v < 2**31 else I8(v)
        except ValueError:
            return s
    return f

for _kind, _names in (('int', 'INT INTEGER SMALLINT TINYINT'), ('big', 'BIGINT'), ('bit', 'BIT'),
                      ('float', 'FLOAT REAL DECIMAL NUMERIC MONEY SMALLMONEY'), ('dt', 'DATETIME DATETIME2 SMALLDATETIME DATE')):
    for _n in _names.split():
        sqlite3.register_converter(_n, _conv(_kind))

def to_sqlite(v):
    if isinstance(v, bool):
        return int(v)
    if isinstance(v, (datetime.datetime, datetime.date, datetime.time)):
        return dt_text(v)
    if isinstance(v, decimal.Decimal):
        return int(v) if v == v.to_integral_value() else float(v)
    if isinstance(v, uuid.UUID):
        return str(v).upper()
    return v

# ---------------------------------------------------------------- TDS encoding helpers
def bvar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')

def usvar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')

def tok_env(typ, new, old=b''):
    body = bytes([typ]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body

def tok_done(status, curcmd=0, count=0, token=0xFD):
    return struct.pack('<BHHQ', token, status, curcmd, count)

def tok_error(number, msg, cls=16, token=0xAA):
    body = struct.pack('<iBB', number, 1, cls) + usvar(msg[:4000]) + bvar('SQLSTUB') + bvar('') + struct.pack('<i', 1)
    return bytes([token]) + struct.pack('<H', len(body)) + body

def infer(vals):
    """Column type of a result column, from its values (converters tag declared types)."""
    nn = [v for v in vals if v is not None]
    if not nn:
        return ('str', False)
    if all(isinstance(v, Bit) for v in nn):
        return ('bit',)
    if all(isinstance(v, int) for v in nn):
        if any(not -2**63 <= v < 2**63 for v in nn):
            return ('str', False)
        big = any(isinstance(v, I8) or not -2**31 <= v < 2**31 for v in nn)
        return ('int', 8 if big else 4)
    if all(isinstance(v, (int, float)) for v in nn):
        return ('float',)
    if all(isinstance(v, datetime.datetime) for v in nn):
        return ('dt',)
    if all(isinstance(v, bytes) for v in nn):
        return ('bin', any(len(v) > 8000 for v in nn))
    return ('str', any(len(str(v)) > 4000 for v in nn))

DECL_KIND = {'INT': ('int', 4), 'INTEGER': ('int', 4), 'SMALLINT': ('int', 4), 'TINYINT': ('int', 4),
             'BIGINT': ('int', 8), 'BIT': ('bit',), 'DATETIME': ('dt',), 'DATETIME2': ('dt',), 'SMALLDATETIME': ('dt',),
             'DATE': ('dt',), 'FLOAT': ('float',), 'REAL': ('float',), 'DECIMAL': ('float',), 'NUMERIC': ('float',),
             'MONEY': ('float',), 'SMALLMONEY': ('float',)}

def meta_from_decl(decl):
    """Column type from a declared SQLite column type (as create_table writes them): ('str', is_max, size)..."""
    m = re.match(r'\s*(\w+)\s*(?:\(\s*(-?\d+))?', decl or '')
    name, n = (m.group(1).upper(), m.group(2)) if m else ('', None)
    if name in DECL_KIND:
        return DECL_KIND[name]
    if name in ('VARBINARY', 'BINARY', 'IMAGE', 'BLOB'):
        return ('bin', n is None or int(n) < 0, int(n or 8000))
    size = int(n) if n else 4000
    return ('str', name in ('NTEXT', 'TEXT', 'XML') or size < 0 or size > 4000, size)

def typeinfo(meta):
    k = meta[0]
    if k == 'int':
        return bytes([0x26, meta[1]])
    if k in ('bit', 'float', 'dt'):
        return {'bit': b'\x68\x01', 'float': b'\x6d\x08', 'dt': b'\x6f\x08'}[k]
    size = 0xFFFF if meta[1] else (meta[2] if len(meta) > 2 else 4000) * (1 if k == 'bin' else 2)
    return (b'\xa5' + struct.pack('<H', size)) if k == 'bin' else (b'\xe7' + struct.pack('<H', size) + COLLATION)

def encode_value(meta, v):
    k = meta[0]
    if k in ('int', 'bit', 'float', 'dt') and v is None:
        return b'\x00'
    if k == 'int':
        return bytes([meta[1]]) + struct.pack('<i' if meta[1] == 4 else '<q', int(v))
    if k == 'bit':
        return b'\x01' + bytes([1 if v else 0])
    if k == 'float':
        return b'\x08' + struct.pack('<d', float(v))
    if k == 'dt':
        days = (v.date() - datetime.date(1900, 1, 1)).days
        ticks = round((v.hour * 3600 + v.minute * 60 + v.second + v.microsecond / 1e6) * 300)
        if ticks >= 300 * 86400:
            days, ticks = days + 1, 0
        return b'\x08' + struct.pack('<iI', days, ticks)
    if v is None:
        return b'\xff' * (8 if meta[1] else 2)
    data = v if k == 'bin' else (dt_text(v) if isinstance(v, datetime.datetime) else str(v)).encode('utf-16-le')
    if meta[1]:                                   # PLP (max types)
        return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + b'\0\0\0\0'
    return struct.pack('<H', len(data)) + data

def result_set(names, rows, metas=None, flags=None):
    if metas is None:
        metas = [infer([r[i] for r in rows]) for i in range(len(names))]
    out = [b'\x81', struct.pack('<H', len(names))]
    for i, (name, meta) in enumerate(zip(names, metas)):
        out += [struct.pack('<IH', 0, flags[i] if flags else 0x09), typeinfo(meta), bvar(name or '')]
    for r in rows:
        out.append(b'\xd1')
        out += [encode_value(m, v) for m, v in zip(metas, r)]
    return b''.join(out)

# ---------------------------------------------------------------- TDS decoding helpers
class Reader:
    def __init__(self, data, pos=0):
        self.d, self.p = data, pos

    def take(self, n):
        if self.p + n > len(self.d):
            raise SqlError(4014, 'Malformed TDS request (truncated).', 20)
        self.p += n
        return self.d[self.p - n:self.p]

    def u8(self): return self.take(1)[0]
    def u16(self): return struct.unpack('<H', self.take(2))[0]
    def u32(self): return struct.unpack('<I', self.take(4))[0]
    def bvar(self): return self.take(2 * self.u8()).decode('utf-16-le')
    def usvar(self): return self.take(2 * self.u16()).decode('utf-16-le')

# TDS type codes: fixed-size, 1-byte length, 2-byte length (+collation for text), 4-byte length (TEXT...)
FIXED = {0x1F: 0, 0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3A: 4, 0x3B: 4, 0x3C: 8, 0x3D: 8, 0x3E: 8, 0x7A: 4, 0x7F: 8}
BYTELEN = (0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24, 0x6A, 0x6C, 0x28, 0x29, 0x2A, 0x2B)
SHORTLEN = (0xA5, 0xAD, 0xA7, 0xAF, 0xE7, 0xEF)
LONG = (0x22, 0x23, 0x63)
CHARS = (0xA7, 0xAF, 0xE7, 0xEF, 0x23, 0x63)

def read_typeinfo(r):
    t = r.u8()
    ti = {'t': t, 'plp': False, 'scale': 0}
    if t in (0x6A, 0x6C):                          # DECIMALN/NUMERICN: size, precision, scale
        r.take(2); ti['scale'] = r.u8()
    elif t in (0x29, 0x2A, 0x2B):                  # TIME/DATETIME2/DATETIMEOFFSET: scale
        ti['scale'] = r.u8()
    elif t in BYTELEN and t != 0x28:
        r.u8()
    elif t in SHORTLEN:
        ti['plp'] = r.u16() == 0xFFFF
    elif t in LONG:
        r.u32()
    elif t not in FIXED and t != 0x28:
        raise SqlError(8009, 'The stub does not support TDS data type 0x%02X.' % t)
    if t in CHARS:
        r.take(5)                                  # collation
    return ti

def read_value(r, ti, in_row=False):
    t = ti['t']
    if ti['plp']:                                  # PLP: 8-byte total, chunks, 0 terminator
        if struct.unpack('<Q', r.take(8))[0] == 0xFFFFFFFFFFFFFFFF:
            return None
        parts = []
        while True:
            n = r.u32()
            if n == 0:
                break
            parts.append(r.take(n))
        b = b''.join(parts)
    elif t in FIXED:
        b = r.take(FIXED[t]) if t != 0x1F else None
    elif t in BYTELEN:
        n = r.u8()
        b = r.take(n) if n else None
    elif t in LONG:
        if in_row:                                 # text pointer (0 = NULL), timestamp, then the data
            ptr = r.u8()
            if ptr == 0:
                return None
            r.take(ptr + 8)
        n = r.u32()
        b = None if n == 0xFFFFFFFF else r.take(n)
    else:
        n = r.u16()
        b = None if n == 0xFFFF else r.take(n)
    return None if b is None else decode_scalar(t, b, ti['scale'])

def decode_scalar(t, b, scale):
    if t in (0xE7, 0xEF, 0x63):
        return b.decode('utf-16-le')
    if t in (0xA7, 0xAF, 0x23):
        return b.decode('cp1252', 'replace')
    if t in (0xA5, 0xAD, 0x22):
        return bytes(b)
    if t in (0x32, 0x68):
        return bool(b[0])
    if t in (0x30, 0x34, 0x38, 0x7F, 0x26):
        return int.from_bytes(b, 'little', signed=len(b) > 1)
    if t in (0x3B, 0x3E, 0x6D):
        return struct.unpack('<f' if len(b) == 4 else '<d', b)[0]
    if t in (0x3C, 0x7A, 0x6E):                    # MONEY: 4 or 8 bytes (high int32 first) / 10000
        v = struct.unpack('<i', b)[0] if len(b) == 4 else (struct.unpack('<i', b[:4])[0] << 32) | struct.unpack('<I', b[4:])[0]
        return decimal.Decimal(v) / 10000
    if t in (0x3A, 0x3D, 0x6F):                    # DATETIME: days since 1900 + 1/300 s (or smalldatetime)
        d, x = struct.unpack('<HH' if len(b) == 4 else '<iI', b)
        ms = x * 60000 if len(b) == 4 else round(x * 10 / 3)
        return datetime.datetime(1900, 1, 1) + datetime.timedelta(days=d, milliseconds=ms)
    if t in (0x6A, 0x6C):
        v = decimal.Decimal(int.from_bytes(b[1:], 'little')).scaleb(-scale)
        return v if b[0] else -v
    if t == 0x24:
        return uuid.UUID(bytes_le=bytes(b))
    if t in (0x28, 0x29, 0x2A, 0x2B):              # DATE (3 bytes), TIME, DATETIME2, DATETIMEOFFSET
        tlen = 0 if t == 0x28 else (3 if scale < 3 else 4 if scale < 5 else 5)
        secs = datetime.timedelta(seconds=int.from_bytes(b[:tlen], 'little') / 10 ** scale)
        days = datetime.timedelta(days=int.from_bytes(b[tlen:tlen + 3], 'little'))
        return (datetime.datetime(1900, 1, 1) + secs).time() if t == 0x29 else datetime.datetime(1, 1, 1) + days + secs
    raise SqlError(8009, 'The stub cannot decode TDS type 0x%02X.' % t)

# ---------------------------------------------------------------- T-SQL tokens and parsing
TOKEN_RE = re.compile(r"""(?P<ws>\s+|--[^\n]*|/\*.*?\*/)|(?P<str>[Nn]?'(?:[^']|'')*')|(?P<br>\[(?:[^\]]|\]\])*\])
 |(?P<dq>"(?:[^"]|"")*")|(?P<var>@@?[\w#$@]+)|(?P<num>0[xX][0-9a-fA-F]*|\d+\.?\d*(?:[eE][-+]?\d+)?|\.\d+)
 |(?P<word>[^\W\d][\w$#]*|\#[\w$#]+)|(?P<op><>|!=|<=|>=|\|\||.)""", re.S | re.X)
STARTERS = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'ALTER', 'IF', 'BEGIN', 'END', 'ELSE',
            'DECLARE', 'SET', 'EXEC', 'EXECUTE', 'USE', 'PRINT', 'TRUNCATE', 'RETURN', 'COMMIT', 'ROLLBACK',
            'WHILE', 'RAISERROR', 'MERGE', 'GO'}
STRFUNCS = {'QUOTENAME', 'LTRIM', 'RTRIM', 'UPPER', 'LOWER', 'REPLACE', 'SUBSTRING', 'LEFT', 'RIGHT', 'DB_NAME',
            'NCHAR', 'CHAR', 'STR', 'CONCAT', 'NEWID', 'ERROR_MESSAGE', 'TRIM'}

def tokenize(sql):
    toks, pos = [], 0
    while pos < len(sql):
        m = TOKEN_RE.match(sql, pos)
        if m.lastgroup == 'str' and not m.group().endswith("'") or m.group() == "'":
            raise SqlError(105, 'Unclosed quotation mark after the character string \'%s\'.' % sql[pos:pos + 40])
        if m.lastgroup != 'ws':
            toks.append((m.lastgroup, m.group()))
        pos = m.end()
    return toks

def kw(tok):
    return tok[1].upper() if tok and tok[0] == 'word' else None

def ident(tok):
    k, v = tok
    if k == 'br':
        return v[1:-1].replace(']]', ']')
    if k == 'dq':
        return v[1:-1].replace('""', '"')
    return v

def quote(name):
    return '"%s"' % name.replace('"', '""')

def syntax(tok):
    if tok is None:
        return SqlError(102, 'Incorrect syntax near the end of the batch.')
    if tok[0] == 'word' and tok[1].upper() in STARTERS | {'TRY', 'CATCH'}:
        return SqlError(156, "Incorrect syntax near the keyword '%s'." % tok[1])
    return SqlError(102, "Incorrect syntax near '%s'." % tok[1])

def stmt_end(toks, i, cond=False):
    """Index just past the simple statement (or IF condition) that starts at toks[i]."""
    first = None if cond else kw(toks[i])
    depth = case = 0
    seen_set = False
    j = i if cond else i + 1
    while j < len(toks):
        v, K = toks[j][1], kw(toks[j])
        if v == '(':
            depth += 1
        elif v == ')':
            depth -= 1
            if depth < 0:
                raise syntax(toks[j])
        elif K == 'CASE':
            case += 1
        elif K == 'END' and case:
            case -= 1
        elif depth == 0 and case == 0:
            if v == ';':
                break
            if K in STARTERS:
                prev = kw(toks[j - 1]) if j > i else None
                cont = (K == 'SELECT' and (first in ('INSERT', 'CREATE', 'ALTER', 'WITH')
                                           or prev in ('UNION', 'ALL', 'EXCEPT', 'INTERSECT'))) \
                    or (K == 'SET' and first == 'UPDATE' and not seen_set) \
                    or (K in ('DELETE', 'UPDATE') and prev == 'ON') \
                    or (K in ('EXEC', 'EXECUTE') and first == 'INSERT') \
                    or (first == 'WITH' and K in ('INSERT', 'UPDATE', 'DELETE'))
                seen_set = seen_set or K == 'SET'
                if not cont:
                    break
        j += 1
    return j

def skip_semis(toks, i):
    while i < len(toks) and toks[i][1] == ';':
        i += 1
    return i

def parse_stmt(toks, i):
    n = len(toks)
    K = kw(toks[i])
    K2 = kw(toks[i + 1]) if i + 1 < n else None
    if K == 'IF':
        c = j = stmt_end(toks, i + 1, cond=True)
        if j == i + 1 or j >= n:
            raise syntax(toks[j] if j < n else None)
        then, j = parse_stmt(toks, j)
        j = skip_semis(toks, j)
        els = None
        if j < n and kw(toks[j]) == 'ELSE':
            if j + 1 >= n:
                raise syntax(None)
            els, j = parse_stmt(toks, j + 1)
        return ('if', toks[i + 1:c], then, els), j
    if K == 'BEGIN' and K2 == 'TRY':
        body, j = parse_block(toks, i + 2, 'TRY')
        if not (j + 1 < n and kw(toks[j]) == 'BEGIN' and kw(toks[j + 1]) == 'CATCH'):
            raise syntax(toks[j] if j < n else None)
        catch, j = parse_block(toks, j + 2, 'CATCH')
        return ('try', body, catch), j
    if K == 'BEGIN' and K2 not in ('TRAN', 'TRANSACTION', 'DISTRIBUTED'):
        body, j = parse_block(toks, i + 1, None)
        return ('block', body), j
    if K in ('END', 'ELSE', 'WHILE') or toks[i][1] in (')', ','):
        raise syntax(toks[i])
    j = stmt_end(toks, i)
    return ('sql', toks[i:j]), j

def parse_block(toks, i, closer):
    body = []
    while True:
        i = skip_semis(toks, i)
        if i >= len(toks):
            raise syntax(None)
        if kw(toks[i]) == 'END':
            if closer is None:
                return body, i + 1
            if i + 1 < len(toks) and kw(toks[i + 1]) == closer:
                return body, i + 2
            raise syntax(toks[i])
        node, i = parse_stmt(toks, i)
        body.append(node)

def parse_batch(toks):
    body, i = [], skip_semis(toks, 0)
    while i < len(toks):
        node, i = parse_stmt(toks, i)
        body.append(node)
        i = skip_semis(toks, i)
    return body

def read_name(toks, i):
    """Multi-part name a.b.c / a..c / [x].[y] starting at i -> (parts, next index)."""
    parts = []
    while True:
        if i < len(toks) and toks[i][0] in ('word', 'br', 'dq'):
            parts.append(ident(toks[i]))
            i += 1
        else:
            parts.append('')
        if i < len(toks) and toks[i][1] == '.':
            i += 1
            continue
        return parts, i

def group_end(toks, i):
    """toks[i] is '(' -> index just past its matching ')'."""
    depth = 0
    for j in range(i, len(toks)):
        depth += toks[j][1] == '('
        depth -= toks[j][1] == ')'
        if depth == 0:
            return j + 1
    raise syntax(None)

def split_commas(toks):
    parts, depth, cur = [], 0, []
    for t in toks:
        if t[1] == ',' and depth == 0:
            parts.append(cur)
            cur = []
            continue
        depth += (t[1] == '(') - (t[1] == ')')
        cur.append(t)
    parts.append(cur)
    return parts

SYS_VIEWS = {'databases': 'sys_databases', 'tables': 'sys_tables', 'objects': 'sys_objects'}
TEXT_TYPES = {'NVARCHAR', 'VARCHAR', 'NCHAR', 'CHAR', 'NTEXT', 'TEXT', 'SYSNAME', 'XML', 'UNIQUEIDENTIFIER'}

def sqlite_type(name, args):
    """T-SQL type -> (declared SQLite type, is_text)."""
    n = name.upper()
    a = [x.upper() for x in args]
    if n in ('NVARCHAR', 'VARCHAR', 'NCHAR', 'CHAR', 'VARBINARY', 'BINARY'):
        return '%s(%s)' % (n, -1 if not a or a[0] == 'MAX' else a[0]), n in TEXT_TYPES
    if n == 'SYSNAME':
        return 'NVARCHAR(128)', True
    if n in ('DECIMAL', 'NUMERIC') and a:
        return '%s(%s)' % (n, ','.join(a)), False
    return n, n in TEXT_TYPES

def cast_type(toks):
    """Type tokens of CAST/CONVERT -> SQLite CAST type, or None for date/time types."""
    n = kw(toks[0]) or ident(toks[0]).upper()
    if n in ('DATETIME', 'DATETIME2', 'SMALLDATETIME', 'DATE'):
        return None
    if n in TEXT_TYPES:
        return 'TEXT'
    if 'INT' in n or n == 'BIT':
        return 'INTEGER'
    if n in ('FLOAT', 'REAL', 'DECIMAL', 'NUMERIC', 'MONEY'):
        return 'REAL'
    return 'BLOB' if 'BINARY' in n else 'TEXT'

# ---------------------------------------------------------------- one client session
class Session:
    def __init__(self, login_db, spid):
        self.spid, self.login_db = spid, login_db
        self.db = self.dbname = None
        self.nocount = self.fmtonly = False
        self.bulk = None
        self.last_error = ''
        self.use(login_db)

    # --- databases
    @staticmethod
    def db_files():
        names = {'master': os.path.join(ARGS.data, 'master.db')}
        for f in os.listdir(ARGS.data):
            if f.endswith('.db'):
                names.setdefault(f[:-3], os.path.join(ARGS.data, f))
        return names

    @classmethod
    def find_db(cls, name):
        for k, path in cls.db_files().items():
            if k.lower() == name.lower():
                return k, path
        return None, None

    def use(self, name):
        real, path = self.find_db(name)
        if real is None:
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name)
        if self.db is not None:
            self.db.close()
        db = sqlite3.connect(path, timeout=30, isolation_level=None, check_same_thread=False,
                             detect_types=sqlite3.PARSE_DECLTYPES)
        db.execute('PRAGMA journal_mode=WAL')
        db.create_function('quotename', 1, lambda s: None if s is None else '[' + str(s).replace(']', ']]') + ']')
        db.create_function('quotename', 2, lambda s, q: None if s is None else q + str(s) + (']' if q == '[' else q))
        db.create_function('getdate', 0, lambda: dt_text(datetime.datetime.now()))
        db.create_function('getutcdate', 0, lambda: dt_text(datetime.datetime.utcnow()))
        db.create_function('newid', 0, lambda: str(uuid.uuid4()).upper())
        db.create_function('db_name', 0, lambda: self.dbname)
        db.create_function('error_message', 0, lambda: self.last_error)
        db.create_function('tsql_datetime', 1, lambda s: s if s is None else dt_text(parse_dt(str(s)) or str(s)))
        db.executescript("""
          CREATE TEMP TABLE IF NOT EXISTS sys_databases(name TEXT COLLATE NOCASE, database_id INTEGER,
            state INTEGER DEFAULT 0, state_desc TEXT DEFAULT 'ONLINE', collation_name TEXT DEFAULT '%s');
          CREATE TEMP VIEW IF NOT EXISTS sys_objects AS SELECT rowid AS object_id, rowid AS id,
            name COLLATE NOCASE AS name, 1 AS schema_id, 1 AS uid, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type,
            CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, 0 AS parent_obj
            FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%%' ESCAPE '!';
          CREATE TEMP VIEW IF NOT EXISTS sys_tables AS SELECT * FROM sys_objects WHERE type = 'U';
        """ % COLLATION_NAME)
        self.db, self.dbname = db, real

    def refresh_databases(self):
        self.db.execute('DELETE FROM temp.sys_databases')
        for i, name in enumerate(sorted(self.db_files()), 1):
            self.db.execute('INSERT INTO temp.sys_databases(name, database_id) VALUES (?, ?)', (name, i))

    def create_database(self, name):
        if not name or re.search(r'[/\\\x00]', name) or name in ('.', '..'):
            raise SqlError(102, "Incorrect syntax near '%s'." % name)
        with DB_LOCK:
            if self.find_db(name)[0]:
                raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
            sqlite3.connect(os.path.join(ARGS.data, name + '.db')).close()

    # --- request entry points; each returns the response token stream
    def batch(self, sql, params=None, proc=False):
        self.vars = dict(params or {})
        self.out, self.proc = [], proc
        error = False
        try:
            for node in parse_batch(tokenize(sql)):
                self.run_node(node)
        except SqlError as e:
            self.out.append(tok_error(e.number, e.msg, e.cls))
            error = True
        if proc:
            self.out += [b'\x79' + struct.pack('<i', -6 if error else 0),
                         tok_done(DONE_ERROR if error else 0, 0, 0, 0xFE)]
        else:
            self.out.append(tok_done(DONE_ERROR if error else 0))
        return b''.join(self.out)

    def done(self, cmd, count=None):
        status = DONE_MORE | (DONE_COUNT if count is not None and not self.nocount else 0)
        self.out.append(tok_done(status, cmd, count or 0, 0xFF if self.proc else 0xFD))

    # --- interpreter
    def run_node(self, node):
        if node[0] == 'sql':
            self.run_stmt(node[1])
        elif node[0] == 'block':
            for x in node[1]:
                self.run_node(x)
        elif node[0] == 'if':
            if self.scalar(node[1], cond=True):
                self.run_node(node[2])
            elif node[3]:
                self.run_node(node[3])
        elif node[0] == 'try':
            try:
                for x in node[1]:
                    self.run_node(x)
            except SqlError as e:
                self.last_error = e.msg
                for x in node[2]:
                    self.run_node(x)

    def execute(self, sql, refs_dbs=False):
        log('  sqlite:', sql)
        try:
            if refs_dbs:
                self.refresh_databases()
            return self.db.execute(sql, self.vars)
        except SqlError:
            raise
        except (sqlite3.Error, OverflowError, ValueError) as e:
            raise sqlite_error(e, sql)

    def scalar(self, toks, cond=False):
        sql = self.translate(toks)
        sql = ('SELECT CASE WHEN %s THEN 1 ELSE 0 END' if cond else 'SELECT %s') % sql
        return self.execute(sql, self.refs_dbs(toks)).fetchone()[0]

    @staticmethod
    def refs_dbs(toks):
        return any(v.lower() == 'databases' for _, v in toks)

    def run_stmt(self, toks):
        K, K2 = kw(toks[0]), (kw(toks[1]) if len(toks) > 1 else None)
        rest = toks[1:]
        if K == 'DECLARE':
            for part in split_commas(rest):
                if not part or part[0][0] != 'var':
                    raise syntax(part[0] if part else None)
                eq = [i for i, t in enumerate(part) if t[1] == '=']
                self.vars[part[0][1][1:].lower()] = to_sqlite(self.scalar(part[eq[0] + 1:])) if eq else None
        elif K == 'SET':
            if rest and rest[0][0] == 'var':
                if len(rest) < 3 or rest[1][1] != '=':
                    raise syntax(rest[1] if len(rest) > 1 else None)
                self.vars[rest[0][1][1:].lower()] = to_sqlite(self.scalar(rest[2:]))
            elif K2 in ('NOCOUNT', 'FMTONLY'):
                setattr(self, K2.lower(), kw(toks[2]) == 'ON')
        elif K == 'USE':
            self.use(read_name(toks, 1)[0][-1])
            self.out.append(tok_env(1, bvar(self.dbname), bvar(self.dbname)))
        elif K in ('EXEC', 'EXECUTE'):
            self.run_exec(rest)
        elif K == 'CREATE' and K2 == 'DATABASE':
            self.create_database(read_name(toks, 2)[0][-1])
        elif K in ('PRINT', 'RETURN', 'RAISERROR', 'GO'):
            pass
        elif K == 'INSERT' and K2 == 'BULK':
            parts, i = read_name(toks, 2)
            self.bulk = parts[-1]
            self.execute('SELECT * FROM %s LIMIT 0' % quote(self.bulk))
        elif K in ('BEGIN', 'COMMIT', 'ROLLBACK', 'SAVE'):      # the project uses no transactions
            raise SqlError(40000, 'The stub does not support transactions (%s).' % ' '.join(t[1] for t in toks))
        elif self.fmtonly and K == 'SELECT':
            self.fmtonly_select(toks)
        elif self.fmtonly:
            pass
        else:
            sql = self.create_table(toks) if K == 'CREATE' and K2 == 'TABLE' else self.translate(toks)
            cur = self.execute(sql, self.refs_dbs(toks))
            if cur.description:
                rows, names = cur.fetchall(), [d[0] for d in cur.description]
                metas = [infer([r[i] for r in rows]) for i in range(len(names))]
                if any(all(r[i] is None for r in rows) for i in range(len(names))):
                    decl = self.declared_types(toks)      # all-NULL column: declared type of a same-named column
                    metas = [decl.get(n.lower(), m) if all(r[i] is None for r in rows) else m
                             for i, (n, m) in enumerate(zip(names, metas))]
                self.out.append(result_set(names, rows, metas))
                self.done(CMD_SELECT, len(rows))
            elif K in ('INSERT', 'UPDATE', 'DELETE', 'WITH'):
                self.done({'INSERT': CMD_INSERT, 'UPDATE': CMD_UPDATE}.get(K, CMD_DELETE), max(cur.rowcount, 0))

    def fmtonly_select(self, toks):
        """SET FMTONLY ON: column metadata, no rows. SELECT * FROM one table uses its declared types."""
        parts, i = read_name(toks, 3) if len(toks) > 3 and toks[1][1] == '*' and kw(toks[2]) == 'FROM' else ([], 0)
        if parts and i == len(toks):
            names, metas, flags = self.table_meta(parts[-1])
            self.out.append(result_set(names, [], metas, flags))
        else:
            cur = self.execute(self.translate(toks) + ' LIMIT 0')
            self.out.append(result_set([d[0] for d in cur.description], []))
        self.done(CMD_SELECT, 0)

    def declared_types(self, toks):
        decl = {}
        for i in range(1, len(toks)):
            if kw(toks[i - 1]) in ('FROM', 'JOIN', 'UPDATE', 'INTO') and toks[i][0] in ('word', 'br', 'dq'):
                for row in self.db.execute('PRAGMA table_info(%s)' % quote(read_name(toks, i)[0][-1])):
                    decl.setdefault(row[1].lower(), meta_from_decl(row[2]))
        return decl

    def table_meta(self, table):
        info = self.execute('PRAGMA table_info(%s)' % quote(table)).fetchall()
        if not info:
            raise SqlError(208, "Invalid object name '%s'." % table)
        ddl = (self.db.execute("SELECT sql FROM sqlite_master WHERE name = ? COLLATE NOCASE", (table,)).fetchone() or [''])[0]
        auto = 'AUTOINCREMENT' in (ddl or '').upper()
        names, metas, flags = [], [], []
        for cid, name, decl, notnull, dflt, pk in info:
            identity = auto and pk == 1 and decl.upper() == 'INTEGER'
            names.append(name)
            metas.append(meta_from_decl(decl))
            flags.append((0 if notnull or identity else 1) | (0x10 if identity else 0x08))
        return names, metas, flags

    def run_exec(self, rest):
        if rest and rest[0][1] == '(':                        # EXEC (@sql) / EXEC ('...' + ...)
            end = group_end(rest, 0)
            text = self.scalar(rest[1:end - 1])
            saved = self.vars
            try:
                for node in parse_batch(tokenize(str(text or ''))):
                    self.vars = {}
                    self.run_node(node)
            finally:
                self.vars = saved
            return
        parts, i = read_name(rest, 0)
        proc = parts[-1].lower()
        args = [t for t in rest[i:] if t[1] != ',']
        if proc in ('sp_tablecollations_100', 'sp_tablecollations_90', 'sp_tablecollations'):
            table = read_name(tokenize(ident(args[0]) if args[0][0] != 'str' else
                                       args[0][1].lstrip('Nn')[1:-1].replace("''", "'")), 0)[0][-1]
            names, metas, flags = self.table_meta(table)
            rows = [(I4(i + 1), n, COLLATION if m[0] == 'str' else None, COLLATION_NAME if m[0] == 'str' else None)
                    for i, (n, m) in enumerate(zip(names, metas))]
            self.out.append(result_set(['colid', 'name', 'tds_collation', 'collation'], rows,
                                       [('int', 4), ('str', False, 128), ('bin', False, 5), ('str', False, 128)]))
            self.done(CMD_SELECT, len(rows))
        else:
            raise SqlError(2812, "Could not find stored procedure '%s'." % parts[-1])

    # --- T-SQL -> SQLite
    def stringy(self, toks, j):
        if not 0 <= j < len(toks):
            return False
        k, v = toks[j]
        if k == 'str' or (k == 'var' and isinstance(self.vars.get(v[1:].lower()), str)) or kw(toks[j]) in STRFUNCS:
            return True
        if v == ')':                                      # the call before a '+' returns text?
            depth = 0
            for b in range(j, -1, -1):
                depth += (toks[b][1] == ')') - (toks[b][1] == '(')
                if depth == 0:
                    return b > 0 and kw(toks[b - 1]) in STRFUNCS
        return False

    def translate(self, toks):
        out, limits, depth, i, n = [], {}, 0, 0, len(toks)
        while i < n:
            k, v = toks[i]
            K = kw(toks[i])
            nxt = toks[i + 1][1] if i + 1 < n else ''
            NK = kw(toks[i + 1]) if i + 1 < n else None
            if k == 'str':
                out.append(v[1:] if v[0] in 'Nn' else v)
            elif k == 'var' and v.startswith('@@'):
                out.append({'@@TRANCOUNT': str(int(self.db.in_transaction)), '@@IDENTITY': 'last_insert_rowid()',
                            '@@ROWCOUNT': 'changes()', '@@SPID': str(self.spid), '@@ERROR': '0',
                            '@@VERSION': "'Microsoft SQL Server stand-in (sqlite %s)'" % sqlite3.sqlite_version,
                            '@@SERVERNAME': "'SQLSTUB'"}.get(v.upper(), 'NULL'))
            elif k == 'var':
                if v[1:].lower() not in self.vars:
                    raise SqlError(137, 'Must declare the scalar variable "%s".' % v)
                out.append('@' + v[1:].lower())
            elif v == '(':
                depth += 1
                out.append(v)
            elif v == ')':
                if depth in limits:
                    out.append('LIMIT ' + limits.pop(depth))
                depth -= 1
                out.append(v)
            elif v == '+':
                out.append('||' if self.stringy(toks, i - 1) or self.stringy(toks, i + 1) else '+')
            elif K == 'TOP':
                if nxt == '(':
                    e = group_end(toks, i + 1)
                    limits[depth] = self.translate(toks[i + 2:e - 1])
                    i = e
                else:
                    limits[depth] = toks[i + 1][1]
                    i += 2
                continue
            elif K in ('CONVERT', 'CAST') and nxt == '(':
                e = group_end(toks, i + 1)
                inner = toks[i + 2:e - 1]
                if K == 'CONVERT':
                    args = split_commas(inner)
                    typ, expr = args[0], args[1]
                else:
                    a = max(j for j, t in enumerate(inner) if kw(t) == 'AS')
                    typ, expr = inner[a + 1:], inner[:a]
                target = cast_type(typ)
                x = self.translate(expr)
                out.append('tsql_datetime(%s)' % x if target is None else 'CAST(%s AS %s)' % (x, target))
                i = e
                continue
            elif K in ('ISNULL', 'LEN', 'GETDATE', 'GETUTCDATE', 'SYSDATETIME') and nxt == '(':
                out.append({'ISNULL': 'IFNULL', 'LEN': 'LENGTH'}.get(K, K.lower()))
            elif K in ('CLUSTERED', 'NONCLUSTERED', 'ROWGUIDCOL'):
                pass
            elif K in ('WITH', 'INCLUDE') and nxt == '(':
                i = group_end(toks, i + 1)
                continue
            elif K == 'ON' and (NK == 'PRIMARY' or (i + 1 < n and toks[i + 1][0] == 'br' and nxt.upper() == '[PRIMARY]')):
                i += 2
                continue
            elif K == 'DELETE' and NK != 'FROM' and i == 0:
                out.append('DELETE FROM')
            elif K == 'INSERT' and NK != 'INTO' and i == 0:
                out.append('INSERT INTO')
            elif k in ('br', 'dq') or (k == 'word' and (nxt == '.' or K == 'SYSOBJECTS')):
                parts, e = read_name(toks, i)
                low = [p.lower() for p in parts]
                if len(parts) >= 2 and low[-2] == 'sys' and low[-1] in SYS_VIEWS:
                    out.append(SYS_VIEWS[low[-1]])
                elif low[-1] == 'sysobjects' and (len(parts) == 1 or low[-2] in ('dbo', '')):
                    out.append('sys_objects')
                else:
                    keep = parts
                    for j, p in enumerate(low[:-1]):
                        if p in ('dbo', ''):
                            keep = parts[j + 1:]
                    out.append('.'.join(quote(p) if p else '' for p in keep))
                i = e
                continue
            else:
                out.append(v)
            i += 1
        if 0 in limits:
            out.append('LIMIT ' + limits.pop(0))
        return ' '.join(out)

    def create_table(self, toks):
        parts, i = read_name(toks, 2)
        if i >= len(toks) or toks[i][1] != '(':
            raise syntax(toks[i] if i < len(toks) else None)
        elems = split_commas(toks[i + 1:group_end(toks, i) - 1])
        cols, cons, identity = [], [], None
        for el in elems:
            if not el:
                raise syntax(None)
            if kw(el[0]) in ('CONSTRAINT', 'PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK'):
                cons.append(el)
                continue
            name = ident(el[0])
            j = 2
            targs = []
            if len(el) > 2 and el[2][1] == '(':
                e = group_end(el, 2)
                targs = [t[1] for t in el[3:e - 1] if t[1] != ',']
                j = e
            decl, is_text = sqlite_type(ident(el[1]), targs)
            mods = []
            while j < len(el):
                K = kw(el[j])
                if K == 'IDENTITY':
                    identity = name
                    decl, mods = 'INTEGER', ['PRIMARY KEY AUTOINCREMENT'] + mods
                    j = group_end(el, j + 1) if j + 1 < len(el) and el[j + 1][1] == '(' else j + 1
                    continue
                if K == 'NOT':
                    mods.append('NOT NULL')
                    j += 2
                elif K == 'CONSTRAINT':
                    j += 2
                elif K == 'DEFAULT':
                    e = group_end(el, j + 1) if el[j + 1][1] == '(' else j + 2
                    if e < len(el) and el[e][1] == '(':
                        e = group_end(el, e)
                    mods.append('DEFAULT (%s)' % self.translate(el[j + 1:e]).replace(
                        'getdate ( )', "strftime('%Y-%m-%d %H:%M:%f','now','localtime')"))
                    j = e
                elif K in ('PRIMARY', 'UNIQUE'):
                    if K == 'PRIMARY' and identity != name:
                        mods.append('PRIMARY KEY')
                    elif K == 'UNIQUE':
                        mods.append('UNIQUE')
                    j += 2 if K == 'PRIMARY' else 1
                elif K == 'COLLATE':
                    j += 2
                elif K in ('CHECK', 'REFERENCES'):
                    mods.append(self.translate(el[j:]))
                    break
                else:
                    j += 1
            size = re.search(r'\((\d+)\)', decl) if is_text else None     # SQL Server refuses longer strings
            mods += ['CHECK (length(%s) <= %s)' % (quote(name), size.group(1))] if size else []
            cols.append(' '.join([quote(name), decl] + (['COLLATE NOCASE'] if is_text else []) + mods))
        for el in cons:
            j = 2 if kw(el[0]) == 'CONSTRAINT' else 0
            K = kw(el[j])
            if K in ('PRIMARY', 'UNIQUE'):
                p = next(x for x in range(j, len(el)) if el[x][1] == '(')
                names = [ident(c[0]) for c in split_commas(el[p + 1:group_end(el, p) - 1])]
                if K == 'PRIMARY' and identity and [x.lower() for x in names] == [identity.lower()]:
                    continue
                kind = 'PRIMARY KEY' if K == 'PRIMARY' and not identity else 'UNIQUE'
                cols.append('%s (%s)' % (kind, ', '.join(quote(x) for x in names)))
            else:
                cols.append(self.translate(el[j:]))
        return 'CREATE TABLE %s (%s)' % (quote(parts[-1]), ', '.join(cols))

    # --- bulk load
    def bulk_load(self, data):
        r = Reader(data)
        if self.bulk is None or r.u8() != 0x81:
            raise SqlError(4804, 'BULK_LOAD without a preceding INSERT BULK.')
        tis, names = [], []
        for _ in range(r.u16()):
            r.u32(); r.u16()
            ti = read_typeinfo(r)
            if ti['t'] in LONG:
                for _ in range(r.u8()):
                    r.usvar()
            tis.append(ti)
            names.append(r.bvar())
        rows = []
        while True:
            t = r.u8()
            if t == 0xD1:
                rows.append([to_sqlite(read_value(r, ti, in_row=True)) for ti in tis])
            elif t == 0xFD:
                break
            else:
                raise SqlError(4804, 'Unexpected token 0x%02X in BULK_LOAD.' % t)
        sql = 'INSERT INTO %s (%s) VALUES (%s)' % (quote(self.bulk), ', '.join(map(quote, names)),
                                                   ', '.join('?' * len(names)))
        log('  bulk:', sql, len(rows), 'rows')
        try:
            self.db.executemany(sql, rows)
        except sqlite3.Error as e:
            raise sqlite_error(e, sql)
        finally:
            self.bulk = None
        return tok_done(DONE_COUNT, 0xF0, len(rows))

def sqlite_error(e, sql):
    m = str(e)
    g = lambda pat: (re.search(pat, m) or re.search('(.*)', m)).group(1)
    if 'no such table' in m:
        return SqlError(208, "Invalid object name '%s'." % g(r'no such table: (?:main\.)?(.*)'))
    if 'no such column' in m:
        return SqlError(207, "Invalid column name '%s'." % g(r'no such column: (.*)').split('.')[-1])
    if 'UNIQUE constraint failed' in m:
        t = g(r'failed: ([^.]*)')
        return SqlError(2627, "Violation of PRIMARY KEY constraint 'PK_%s'. Cannot insert duplicate key in object "
                              "'dbo.%s'. (%s)" % (t, t, m))
    if 'CHECK constraint failed' in m:
        return SqlError(8152, 'String or binary data would be truncated. (%s)' % m)
    if 'NOT NULL constraint failed' in m:
        c = g(r'failed: (.*)').split('.')
        return SqlError(515, "Cannot insert the value NULL into column '%s', table '%s'; column does not allow "
                             "nulls. INSERT fails." % (c[-1], c[0]))
    if 'already exists' in m:
        return SqlError(2714, "There is already an object named '%s' in the database." % g(r'(?:table|index) "?(\S+?)"? already'))
    if 'syntax error' in m or 'incomplete input' in m:
        return SqlError(102, "Incorrect syntax near '%s'. (%s)" % (g(r'near "(.*)"'), m))
    if 'no such function' in m:
        return SqlError(195, "'%s' is not a recognized built-in function name." % g(r'no such function: (.*)'))
    if 'supply a value' in m or 'binding parameter' in m:
        return SqlError(137, 'Must declare the scalar variable. (%s)' % m)
    if 'locked' in m or 'busy' in m:
        return SqlError(1222, 'Lock request time out period exceeded. (%s)' % m)
    return SqlError(50000, 'SQLite: %s [%s]' % (m, sql[:200]))

# ---------------------------------------------------------------- connection handler
class Handler(socketserver.BaseRequestHandler):
    spid_lock, next_spid = threading.Lock(), 51

    def recv_exact(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def read_message(self):
        data, first = b'', None
        while True:
            hdr = self.recv_exact(8)
            typ, status, length = hdr[0], hdr[1], struct.unpack('>H', hdr[2:4])[0]
            data += self.recv_exact(length - 8)
            first = first or (typ, status)
            if status & 0x01:
                return first[0], first[1], data

    def send(self, payload, typ=4):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        self.request.sendall(b''.join(struct.pack('>BBHHBB', typ, int(k == len(chunks) - 1), len(c) + 8, self.spid,
                                                  (k + 1) & 0xFF, 0) + c for k, c in enumerate(chunks)))

    def handle(self):
        with Handler.spid_lock:
            self.spid = Handler.next_spid
            Handler.next_spid += 1
        self.packet_size, self.session = 4096, None
        try:
            while True:
                typ, status, data = self.read_message()
                try:
                    self.dispatch(typ, status, data)
                except SqlError as e:
                    self.send(tok_error(e.number, e.msg, e.cls) + tok_done(DONE_ERROR))
                except (EOFError, ConnectionError):
                    raise
                except Exception as e:                       # a stub bug: report it, keep the connection
                    traceback.print_exc()
                    self.send(tok_error(50000, 'sqlserver_stub internal error: %r' % e) + tok_done(DONE_ERROR))
        except (EOFError, ConnectionError, OSError):
            pass
        finally:
            if self.session and self.session.db:
                self.session.db.close()

    def dispatch(self, typ, status, data):
        s = self.session
        if typ == 0x12:                                    # PRELOGIN
            opts = [(0, bytes([16, 0, 0x07, 0xD0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
            head, body, off = b'', b'', 5 * len(opts) + 1
            for tok, val in opts:
                head += struct.pack('>BHH', tok, off + len(body), len(val))
                body += val
            self.send(head + b'\xff' + body)
            return
        if typ == 0x10:                                    # LOGIN7
            self.login(data)
            return
        if s is None:
            raise SqlError(18456, 'Login failed: no LOGIN7 received.', 14)
        reset = b''
        if status & 0x18:                                  # RESETCONNECTION(SKIPTRAN): sp_reset_connection
            if s.db.in_transaction:
                s.db.execute('ROLLBACK')
            if s.dbname != s.login_db:
                s.use(s.login_db)
            s.nocount = s.fmtonly = False
            reset = tok_env(18, b'\0', b'\0')
        if typ == 0x01:                                    # SQL_BATCH
            sql = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le')
            log('batch:', sql)
            self.send(reset + s.batch(sql))
        elif typ == 0x03:                                  # RPC
            self.send(reset + self.rpc(data))
        elif typ == 0x07:                                  # BULK_LOAD
            try:
                self.send(reset + s.bulk_load(data))
            except SqlError as e:
                self.send(reset + tok_error(e.number, e.msg, e.cls) + tok_done(DONE_ERROR))
        elif typ == 0x06:                                  # ATTENTION
            self.send(tok_done(0x20))
        elif typ == 0x0E:                                  # transaction manager
            raise SqlError(40000, 'The stub does not support transaction manager requests (BeginTransaction).')
        else:
            raise SqlError(40000, 'Unsupported TDS packet type 0x%02X.' % typ)

    def login(self, d):
        fields = {}
        for name, off in (('host', 36), ('user', 40), ('password', 44), ('app', 48), ('server', 52),
                          ('database', 68)):
            o, n = struct.unpack('<HH', d[off:off + 4])
            fields[name] = d[o:o + 2 * n]
        tds = struct.unpack('<I', d[4:8])[0]
        self.packet_size = min(max(struct.unpack('<I', d[8:12])[0], 512), 32767)
        user = fields['user'].decode('utf-16-le')
        pw = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in fields['password']).decode('utf-16-le')
        db = fields['database'].decode('utf-16-le') or 'master'
        log('login: user=%r db=%r app=%r tds=%08x packet=%d' % (user, db, fields['app'].decode('utf-16-le'),
                                                                tds, self.packet_size))
        if d[25] & 0x80 or not user:
            return self.send(tok_error(18452, 'Login failed. The login is from an untrusted domain and cannot be '
                                              'used with Integrated authentication.', 14) + tok_done(DONE_ERROR))
        if ARGS.user is not None and (user.lower() != ARGS.user.lower() or pw != (ARGS.password or '')):
            return self.send(tok_error(18456, "Login failed for user '%s'." % user, 14) + tok_done(DONE_ERROR))
        try:
            self.session = Session(db, self.spid)
        except SqlError:
            return self.send(tok_error(4060, 'Cannot open database "%s" requested by the login. The login failed.'
                                       % db, 11) + tok_error(18456, "Login failed for user '%s'." % user, 14)
                             + tok_done(DONE_ERROR))
        if tds not in (0x72090002, 0x730A0003, 0x730B0003, 0x74000004):
            tds = 0x74000004
        ack = b'\x01' + struct.pack('>I', tds) + bvar('Microsoft SQL Server') + bytes([16, 0, 0x07, 0xD0])
        out = [tok_env(1, bvar(self.session.dbname), bvar('master')),
               tok_env(7, b'\x05' + COLLATION, b'\x00'),
               tok_env(2, bvar('us_english'), b'\x00'),
               b'\xad' + struct.pack('<H', len(ack)) + ack,
               tok_env(4, bvar(str(self.packet_size)), bvar('4096'))]
        if d[27] & 0x10:                                   # fExtension: acknowledge no features
            out.append(b'\xae\xff')
        self.send(b''.join(out) + tok_done(0))

    def rpc(self, data):
        r = Reader(data, struct.unpack('<I', data[:4])[0])
        out = []
        while r.p < len(r.d):
            n = r.u16()
            name = {10: 'sp_executesql'}.get(r.u16(), '?') if n == 0xFFFF else r.take(2 * n).decode('utf-16-le')
            r.u16()
            params = []
            while r.p < len(r.d) and r.d[r.p] not in (0x80, 0xFE, 0xFF):
                pname = r.bvar()
                r.u8()
                ti = read_typeinfo(r)
                params.append((pname, read_value(r, ti)))
            if r.p < len(r.d):
                r.p += 1
            log('rpc:', name, params)
            if name.lower().split('.')[-1] == 'sp_executesql' and params:
                bind = {p[0][1:].lower(): to_sqlite(p[1]) for p in params[2:]}
                out.append(self.session.batch(params[0][1] or '', bind, proc=True))
            elif name.lower().split('.')[-1] == 'sp_reset_connection':
                out.append(b'\x79\0\0\0\0' + tok_done(0, 0, 0, 0xFE))
            else:
                out.append(tok_error(2812, "Could not find stored procedure '%s'." % name)
                           + b'\x79\xfa\xff\xff\xff' + tok_done(DONE_ERROR, 0, 0, 0xFE))
        return b''.join(out)

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

def main():
    global ARGS
    ap = argparse.ArgumentParser(description='SQL Server stand-in (TDS over TCP, SQLite storage) for tests.')
    ap.add_argument('--port', type=int, required=True)
    ap.add_argument('--data', required=True, help='folder that holds one SQLite file per database')
    ap.add_argument('--host', default='127.0.0.1')
    ap.add_argument('--user')
    ap.add_argument('--password')
    ap.add_argument('-v', '--verbose', action='store_true', help='log requests and SQLite statements to stderr')
    ARGS = ap.parse_args()
    os.makedirs(ARGS.data, exist_ok=True)
    sqlite3.connect(os.path.join(ARGS.data, 'master.db')).close()
    srv = Server((ARGS.host, ARGS.port), Handler)
    print('sqlserver_stub listening on %s:%d, data in %s' % (ARGS.host, srv.server_address[1], ARGS.data), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass

if __name__ == '__main__':
    main()
