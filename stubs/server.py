# Stand-in for the SmProForword relay server: python3 stubs/server.py <port>
import socket, sys, threading
from contextlib import suppress

def start(target, *args):
    threading.Thread(target=target, args=args).start()

def pipe(a, b):
    with suppress(OSError):
        while data := a.recv(65536):
            b.sendall(data)
    with suppress(OSError):
        b.shutdown(socket.SHUT_WR)

def forword(control, remote_port, passby_port):
    remote, passby = (socket.create_server(('127.0.0.1', p)) for p in (remote_port, passby_port))
    while True:
        visitor = remote.accept()[0]
        control.sendall(b'%d\n' % passby_port)
        client = passby.accept()[0]
        start(pipe, visitor, client)
        start(pipe, client, visitor)

def serve(control):
    lines = control.makefile()
    print(lines.readline().strip(), flush=True)
    for line in lines:
        start(forword, control, *map(int, line.split()))

server = socket.create_server(('127.0.0.1', int(sys.argv[1])))
while True:
    start(serve, server.accept()[0])
