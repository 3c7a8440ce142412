#!/usr/bin/env python3
"""Stand-in for the back office's SQL Anywhere server: forwards the PostgreSQL wire protocol
between 127.0.0.1:2638 and Debian's PostgreSQL both ways, and rewrites, in simple-query (Q) and
Parse (P) messages only, the two SQL Anywhere constructs of the program's SQL. It checks no
authentication option; the connection keeps it as a setting."""
import re
import socket
import struct
import sys
import threading

LISTEN = ('127.0.0.1', 2638)
SERVER = ('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 5432)

REWRITES = [
    (re.compile(r'SET\s+TEMPORARY\s+OPTION\s+(\w+)\s*=', re.I), r'SET sqlanywhere.\1 ='),
    (re.compile(r'CONVERT\s*\(\s*CHAR\s*\(\s*19\s*\)\s*,\s*(.+?)\s*,\s*120\s*\)', re.I),
     r"to_char(\1, 'YYYY-MM-DD HH24:MI:SS')"),
]


def rewrite(sql):
    for pattern, replacement in REWRITES:
        sql = pattern.sub(replacement, sql)
    return sql


def read(sock, count):
    data = b''
    while len(data) < count:
        chunk = sock.recv(count - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def client_to_server(client, server):
    # The startup message (and an SSL or GSS request before it) has no type byte; every later
    # message has one.
    code = 80877103
    while code in (80877103, 80877104):
        length = read(client, 4)
        body = read(client, struct.unpack('!I', length)[0] - 4)
        code = struct.unpack('!I', body[:4])[0]
        server.sendall(length + body)
    while True:
        kind = read(client, 1)
        body = read(client, struct.unpack('!I', read(client, 4))[0] - 4)
        if kind == b'Q':
            body = rewrite(body[:-1].decode()).encode() + b'\0'
        elif kind == b'P':
            name, rest = body.split(b'\0', 1)
            query, rest = rest.split(b'\0', 1)
            body = name + b'\0' + rewrite(query.decode()).encode() + b'\0' + rest
        server.sendall(kind + struct.pack('!I', len(body) + 4) + body)


def server_to_client(server, client):
    while True:
        data = server.recv(65536)
        if not data:
            raise EOFError
        client.sendall(data)


def pump(direction, source, target):
    try:
        direction(source, target)
    except (EOFError, OSError):
        pass
    finally:
        for sock in (source, target):
            try:
                sock.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass


def main():
    listener = socket.create_server(LISTEN, reuse_port=False)
    while True:
        client, _ = listener.accept()
        server = socket.create_connection(SERVER)
        threading.Thread(target=pump, args=(client_to_server, client, server), daemon=True).start()
        threading.Thread(target=pump, args=(server_to_client, server, client), daemon=True).start()


if __name__ == '__main__':
    main()
