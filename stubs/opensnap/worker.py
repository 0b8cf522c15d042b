#!/usr/bin/env python3
"""Stand-in for the openSNAP co-op server worker, for local runs and tests (openSNAP is a game server and is not rebuilt).

HostedServer starts it as it starts the real worker on Linux, through platform-services.json next to the program
({"server": {"executable": ".../stubs/opensnap/worker.py", "source": ".../stubs/opensnap"}}):
    worker.py --server-worker SOURCE app capcom | web --web-plugin PLUGIN | game | bootstrap
with the OPENSNAP_* environment. Each role binds the host and port it is given (app and web: TCP, game and bootstrap:
UDP). The web role answers the sign-up endpoint POST /reweb/signup/create_id.html (form: username, password) with real
accounts kept in OPENSNAP_SQLITE_PATH: a new name is created (200), the same name and password sign in again (200),
a name held under another password is refused (409). Python standard library only.
"""
import hashlib, hmac, http.server, os, secrets, socketserver, sqlite3, sys, urllib.parse

env = os.environ.get


def log(role, text):
    print(f"[opensnap-stand-in {role}] {text}", file=sys.stderr, flush=True)


def accounts():
    db = sqlite3.connect(env("OPENSNAP_SQLITE_PATH", "opensnap.db"), timeout=10)
    db.execute("CREATE TABLE IF NOT EXISTS accounts (plugin TEXT, name TEXT, salt BLOB, hash BLOB, PRIMARY KEY (plugin, name))")
    return db


def digest(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode(), salt, 100_000)


def sign_up(plugin, name, password):
    """Returns the HTTP status of a sign-up: 200 created or signed in, 409 taken, 400 invalid."""
    if not name or not password or len(name) > 32 or len(password) > 64:
        return 400, "username and password are required"
    with accounts() as db:
        salt = secrets.token_bytes(16)
        created = db.execute("INSERT OR IGNORE INTO accounts VALUES (?, ?, ?, ?)",
                             (plugin, name, salt, digest(password, salt))).rowcount == 1
        if created:
            return 200, "created"
        salt, stored = db.execute("SELECT salt, hash FROM accounts WHERE plugin = ? AND name = ?", (plugin, name)).fetchone()
    return (200, "signed in") if hmac.compare_digest(stored, digest(password, salt)) else (409, "name taken")


class Signup(http.server.BaseHTTPRequestHandler):
    plugin = ""

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/reweb/signup/create_id.html":
            return self.answer(404, "not found")
        length = int(self.headers.get("Content-Length") or 0)
        form = urllib.parse.parse_qs(self.rfile.read(min(length, 4096)).decode("utf-8", "replace"))
        field = lambda key: (form.get(key) or [""])[0]
        self.answer(*sign_up(self.plugin, field("username"), field("password")))

    def answer(self, status, text):
        body = (text + "\n").encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        log("web", format % args)


class Drain(socketserver.BaseRequestHandler):
    """Accepts what arrives; the stand-in plays no game traffic."""

    def handle(self):
        if isinstance(self.request, tuple):
            return
        while self.request.recv(4096):
            pass


def main(argv):
    if len(argv) < 3 or argv[0] != "--server-worker":
        sys.exit("usage: worker.py --server-worker SOURCE ROLE [ARGS]")
    role, rest = argv[2], argv[3:]
    if role == "web":
        Signup.plugin = rest[rest.index("--web-plugin") + 1] if "--web-plugin" in rest else env("OPENSNAP_WEB_GAME_PLUGIN", "")
        accounts().close()
        server = http.server.ThreadingHTTPServer((env("OPENSNAP_WEB_HOST", "127.0.0.1"), int(env("OPENSNAP_WEB_PORT", "10128"))), Signup)
    elif role in ("app", "game", "bootstrap"):
        prefix = {"app": "OPENSNAP_CAPCOM_APP", "game": "OPENSNAP_GAME", "bootstrap": "OPENSNAP_BOOTSTRAP"}[role]
        kind = socketserver.ThreadingTCPServer if role == "app" else socketserver.UDPServer
        server = kind((env(prefix + "_HOST", "127.0.0.1"), int(env(prefix + "_PORT"))), Drain)
    else:
        sys.exit(f"unknown role {role}")
    log(role, "listening on %s:%d" % server.server_address[:2])
    server.serve_forever()


if __name__ == "__main__":
    main(sys.argv[1:])
