#!/usr/bin/env python3
"""Stand-in for the public-address lookup service (HostNetworking.PublicAddress), for local runs and tests.

Answers every GET with the caller's address as this server sees it, in plain text, as such a service does.
Start: server.py [PORT] (binds 127.0.0.1; port 0 or none picks a free one and prints it), then point the launcher at it:
    NORRADOR_PUBLIC_ADDRESS_URL=http://127.0.0.1:PORT/
Python standard library only.
"""
import http.server, sys


class Lookup(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.client_address[0].encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Lookup)
print(f"NORRADOR_PUBLIC_ADDRESS_URL=http://127.0.0.1:{server.server_address[1]}/", flush=True)
server.serve_forever()
