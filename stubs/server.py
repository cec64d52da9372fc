#!/usr/bin/env python3
"""Stand-in for the three https origins that ClassicStart talks to and that cannot be had here.
game-portal.example is the sign-in service: a plain stand-in with the accounts of cuentas.txt.
launcher.example serves the stand-in patch parche-v2.zip (blank placeholders of the maker's data).
client-mirror.example serves the file that EVROTOR_STUB_CLIENT names, with Range support.
stubs/start runs it on 127.0.0.1:443 with the certificate and key given as arguments."""
import json, os, re, secrets, shutil, ssl, string, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "cuentas.txt"), encoding="utf-8") as accounts:
    ACCOUNTS = dict(line.strip().split(":", 1) for line in accounts if ":" in line)
TOKENS = {}
FILES = {("launcher.example", "/downloads/L2-Evrotor-Classic-Parche-v2.zip"): os.path.join(HERE, "parche-v2.zip"),
         ("client-mirror.example", "/files/Rivalis-Client-20261121.zip"): os.environ.get("EVROTOR_STUB_CLIENT", "")}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None, headers=()):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        if body is not None: self.send_header("Content-Type", "application/json")
        for header in headers: self.send_header(*header)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def host(self):
        return (self.headers.get("Host") or "").split(":")[0]

    def do_POST(self):
        data = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.host() != "game-portal.example": return self.reply(404)
        if self.path == "/api/cuentas/launcher/remember":
            name = data.get("username")
            if name not in ACCOUNTS or ACCOUNTS[name] != data.get("password"): return self.reply(401)
            token = secrets.token_hex(32)
            TOKENS[token] = name
            return self.reply(200, {"username": name, "deviceToken": token})
        if self.path == "/api/cuentas/launcher/forget":
            TOKENS.pop(data.get("deviceToken"), None)
            return self.reply(204)
        if self.path == "/api/cuentas/launcher/play":
            name = TOKENS.get(data.get("deviceToken"))
            if name is None: return self.reply(401)
            ticket = "~" + "".join(secrets.choice(string.ascii_letters + string.digits + "_-") for _ in range(15))
            return self.reply(200, {"username": name, "ticket": ticket, "expiresAt": int(time.time() * 1000) + 300000})
        self.reply(404)

    def do_GET(self):
        path = FILES.get((self.host(), self.path))
        if not path or not os.path.isfile(path): return self.reply(404)
        size = os.path.getsize(path)
        match = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        start = int(match.group(1)) if match else None
        if start is not None and start >= size: return self.reply(416, headers=[("Content-Range", "bytes */%d" % size)])
        self.send_response(200 if start is None else 206)
        if start is not None: self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        self.send_header("Content-Length", str(size - (start or 0)))
        self.end_headers()
        with open(path, "rb") as source:
            source.seek(start or 0)
            shutil.copyfileobj(source, self.wfile)


server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
