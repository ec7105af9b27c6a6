#!/usr/bin/env python3
# Stand-in for SQL Server Express (instance localhost\sqlexpress): answers the SQL Server Browser on
# UDP 127.0.0.1:1434 and speaks the TDS that System.Data.SqlClient sends on 127.0.0.1:1433, handing
# the SQL to SQLite: one in-memory database per SQL Server database. Windows sign-in is not checked.
import re, socket, socketserver, sqlite3, struct, threading

PORT = 1433
COLLATION = b'\x09\x04\xd0\x00\x34'
lock = threading.Lock()
NAME = r'\[((?:[^\]]|\]\])+)\]'
databases = {}
TRANSLATE = [(r'\bsys\.tables\b', 'sys_tables'), (r'\bINFORMATION_SCHEMA\.TABLES\b', 'information_schema_tables'),
		(r'\[?INT\]?\s+IDENTITY\s*\(1,\s*1\)\s+PRIMARY KEY CLUSTERED', 'INTEGER PRIMARY KEY')]


def create_database(name):
	db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
	db.execute("CREATE VIEW sys_tables AS SELECT name FROM sqlite_master WHERE type = 'table'")
	db.execute("CREATE VIEW information_schema_tables AS SELECT '%s' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, "
			"name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table'" % name.replace("'", "''"))
	databases[name.lower()] = db


def us(text):
	return struct.pack('<H', len(text)) + text.encode('utf-16le')


def b_us(text):
	return bytes([len(text)]) + text.encode('utf-16le')


def token(kind, body):
	return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(kind, status, count=0):
	return bytes([kind]) + struct.pack('<HHQ', status, 0, count)


def error(message, number=50000):
	return token(0xAA, struct.pack('<iBB', number, 1, 16) + us(message) + b_us('SQLEXPRESS') + b_us('') + struct.pack('<i', 1))


def column(info, table, name):
	# (type info, value encoder, flags, key) for a result column, from the table's declaration when it has one
	_, _, decl, notnull, _, pk = info.get(name, (0, name, 'NVARCHAR', 0, None, 0))
	decl = decl.upper()
	if 'INT' in decl and (pk or notnull):
		return b'\x38', lambda v: struct.pack('<i', v), 0x10 if pk else 0x08, pk
	if 'INT' in decl:
		return b'\x26\x04', lambda v: b'\x00' if v is None else b'\x04' + struct.pack('<i', v), 0x09, pk
	if 'TEXT' in decl:
		def text(v):
			if v is None:
				return b'\x00'
			data = str(v).encode('cp1252', 'replace')
			return b'\x10' + bytes(24) + struct.pack('<i', len(data)) + data
		return b'\x23' + struct.pack('<i', 0x7FFFFFFF) + COLLATION + b'\x01' + us(table), text, 0x09, pk
	return b'\xe7' + struct.pack('<H', 8000) + COLLATION, lambda v: b'\xff\xff' if v is None else struct.pack('<H', 2 * len(str(v))) + str(v).encode('utf-16le'), 0x01, pk


class Session(socketserver.BaseRequestHandler):
	def handle(self):
		self.db = None
		self.settings = {}
		while True:
			kind, data = self.receive()
			if kind is None:
				return
			if kind == 0x12:
				self.send(b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes([10, 50, 6, 64, 0, 0]) + b'\x02')
			elif kind == 0x10:
				self.login(data)
			elif kind == 0x01:
				self.send(self.batch(data[struct.unpack_from('<I', data)[0]:].decode('utf-16le'), {}, 0xFD))
			elif kind == 0x03:
				self.send(self.rpc(data))

	def receive(self):
		data, kind = b'', None
		while True:
			header = self.read(8)
			if header is None:
				return None, None
			kind, status, length = struct.unpack('>BBH', header[:4])
			data += self.read(length - 8) or b''
			if status & 1:
				return kind, data

	def read(self, size):
		data = b''
		while len(data) < size:
			part = self.request.recv(size - len(data))
			if not part:
				return None
			data += part
		return data

	def send(self, data):
		chunks = [data[i:i + 7992] for i in range(0, len(data), 7992)] or [b'']
		for number, chunk in enumerate(chunks):
			last = 1 if number == len(chunks) - 1 else 0
			self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

	def login(self, data):
		offset, length = struct.unpack_from('<HH', data, 68)
		name = data[offset:offset + 2 * length].decode('utf-16le') or 'master'
		if name.lower() not in databases:
			return self.send(error("Cannot open database \"%s\" requested by the login. The login failed." % name, 4060) + done(0xFD, 2))
		self.db = databases[name.lower()]
		self.send(token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
				+ token(0xAD, b'\x01\x74\x00\x00\x04' + b_us('Microsoft SQL Server') + bytes([10, 50, 6, 64]))
				+ done(0xFD, 0))

	def rpc(self, data):
		position = struct.unpack_from('<I', data)[0] + 6
		values = []
		while position < len(data):
			name = data[position + 1:position + 1 + 2 * data[position]].decode('utf-16le')
			position += 2 + 2 * data[position]
			kind = data[position]
			if kind == 0x26:
				size = data[position + 2]
				value = int.from_bytes(data[position + 3:position + 3 + size], 'little', signed=True) if size else None
				position += 3 + size
			elif kind == 0xE7:
				size = struct.unpack_from('<H', data, position + 8)[0]
				value = None if size == 0xFFFF else data[position + 10:position + 10 + size].decode('utf-16le')
				position += 10 + (0 if size == 0xFFFF else size)
			elif kind == 0x23:
				size = struct.unpack_from('<i', data, position + 10)[0]
				value = None if size < 0 else data[position + 14:position + 14 + size].decode('cp1252')
				position += 14 + max(size, 0)
			else:
				return error('Parameter type 0x%02X is not supported.' % kind) + done(0xFE, 2)
			values.append((name.lstrip('@'), value))
		return self.batch(values[0][1], dict(values[2:]), 0xFE)

	def batch(self, text, parameters, end):
		out = b''
		with lock:
			for statement in re.split(r'(SET\s+\w+\s+(?:ON|OFF))\s*;?', text, flags=re.I):
				statement = statement.strip().rstrip(';').strip()
				setting = re.match(r'SET\s+(\w+)\s+(ON|OFF)$', statement, re.I)
				if setting:
					self.settings[setting.group(1).upper()] = setting.group(2).upper() == 'ON'
				elif statement:
					try:
						out += self.execute(statement, parameters, 0xFF if end == 0xFE else 0xFD)
					except sqlite3.Error as failure:
						return out + error(str(failure)) + done(end, 2)
		return out + done(end, 0)

	def execute(self, statement, parameters, kind):
		created = re.match(r'CREATE DATABASE ' + NAME, statement, re.I)
		if created:
			name = created.group(1).replace(']]', ']')
			if name.lower() in databases:
				raise sqlite3.OperationalError("Database '%s' already exists. Choose a different database name." % name)
			create_database(name)
			return done(kind, 1)
		for pattern, replacement in TRANSLATE:
			statement = re.sub(pattern, replacement, statement, flags=re.I)
		condition = re.match(r'IF NOT EXISTS\s*\((.*?)\)\s*(.*)$', statement, re.I | re.S)
		if condition:
			if self.db.execute(condition.group(1)).fetchone():
				return done(kind, 1)
			statement = condition.group(2)
		cursor = self.db.execute(statement, parameters)
		if cursor.description is None:
			return done(kind, 0x11 if cursor.rowcount >= 0 else 1, max(cursor.rowcount, 0))
		source = re.search(r'FROM\s+' + NAME, statement, re.I)
		table = source.group(1).replace(']]', ']') if source else ''
		info = {row[1]: row for row in self.db.execute('PRAGMA table_info([%s])' % table.replace(']', ']]'))} if table else {}
		columns = [column(info, table, description[0]) for description in cursor.description]
		out = bytes([0x81]) + struct.pack('<H', len(columns)) + b''.join(
				struct.pack('<IH', 0, flags) + kind_info + b_us(description[0])
				for (kind_info, _, flags, _), description in zip(columns, cursor.description))
		if self.settings.get('NO_BROWSETABLE') and table:
			out += token(0xA4, b'\x01' + us(table))
			out += token(0xA5, b''.join(bytes([number + 1, 1, 0x08 if key else 0]) for number, (_, _, _, key) in enumerate(columns)))
		rows = [] if self.settings.get('FMTONLY') else cursor.fetchall()
		for row in rows:
			out += b'\xd1' + b''.join(encode(value) for (_, encode, _, _), value in zip(columns, row))
		return out + done(kind, 0x11, len(rows))


class Server(socketserver.ThreadingTCPServer):
	allow_reuse_address = daemon_threads = True


def browser():
	udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
	udp.bind(('127.0.0.1', 1434))
	while True:
		request, address = udp.recvfrom(1024)
		if request[:1] == b'\x04' and request[1:].rstrip(b'\x00').decode('ascii', 'replace').upper() == 'SQLEXPRESS':
			reply = ('ServerName;localhost;InstanceName;SQLEXPRESS;IsClustered;No;Version;10.50.1600.1;tcp;%d;;' % PORT).encode('ascii')
			udp.sendto(b'\x05' + struct.pack('<H', len(reply)) + reply, address)


if __name__ == '__main__':
	create_database('master')
	threading.Thread(target=browser, daemon=True).start()
	Server(('127.0.0.1', PORT), Session).serve_forever()
