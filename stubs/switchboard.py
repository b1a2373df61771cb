#!/usr/bin/env python3
"""Stand-in for the hotel switchboard (a device this machine lacks), for trying the CDR service.

Usage: python3 stubs/switchboard.py PORT < lines.txt
Listens on 127.0.0.1:PORT, accepts the service's telnet connection, prints each line the service
sends (its login), sends each line read from standard input followed by CR LF, and keeps the link
open until the service closes it or this stand-in is stopped (Ctrl+C).
"""
import socket
import sys
import threading


def print_received(conn):
    for line in conn.makefile('r', encoding='ascii', errors='replace', newline=None):
        print('<', line.rstrip('\r\n'), flush=True)


def main():
    port = int(sys.argv[1])
    with socket.create_server(('127.0.0.1', port)) as server:
        print(f'switchboard stand-in listening on 127.0.0.1:{port}', flush=True)
        conn, peer = server.accept()
        print(f'connected: {peer[0]}:{peer[1]}', flush=True)
        reader = threading.Thread(target=print_received, args=(conn,), daemon=True)
        reader.start()
        with conn:
            for line in sys.stdin:
                conn.sendall(line.rstrip('\r\n').encode('ascii', 'replace') + b'\r\n')
            reader.join()
        print('the service closed the link', flush=True)


if __name__ == '__main__':
    try:
        main()
    except KeyboardInterrupt:
        pass
