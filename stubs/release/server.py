#!/usr/bin/env python3
"""Stand-in for the Outbreak launcher's release server, for local runs and tests (Python 3.11 standard library).

Serves the releases in a folder, one subfolder per release tag holding that release's package zip
(a launcher folder with distribution.json and package-manifest.json at its top):
    RELEASES/v1.0.21/Outbreak-Launcher-v1.0.21.zip
The launcher's Updates.Check / ReoUpdater.CheckAndInstall speak this protocol:
    GET /releases?from=TAG   -> [{"tag", "prerelease", "requiresRebuild", "package": {"path", "bytes", "sha256"}}]
    GET /releases/TAG/NAME   -> the package zip
A release is a prerelease when its tag has a suffix (v1.0.21-rc1). It requires a rebuild of the game when the
build kits its distribution.json names (kitSha256, file2KitSha256) differ from those of the release FROM, or
FROM is not served here.

    python3 server.py serve RELEASES [--port N]     prints "listening PORT" once ready (port 0: any free port)
    python3 server.py pack FOLDER RELEASES TAG      writes FOLDER's package-manifest.json and RELEASES/TAG/<name>.zip
Point the launcher at it with REO_RELEASE_SERVER=http://127.0.0.1:PORT/
"""
import hashlib
import http.server
import json
import os
import re
import sys
import urllib.parse
import zipfile

TAG = re.compile(r"^v?\d+\.\d+(\.\d+)?(-[0-9A-Za-z.]+)?$")


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as stream:
        for block in iter(lambda: stream.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def releases(folder):
    found = {}
    for tag in sorted(os.listdir(folder)):
        directory = os.path.join(folder, tag)
        packages = [name for name in os.listdir(directory) if name.endswith(".zip")] if os.path.isdir(directory) else []
        if TAG.match(tag) and len(packages) == 1:
            found[tag] = os.path.join(directory, packages[0])
    return found


def kits(package):
    with zipfile.ZipFile(package) as archive:
        distribution = json.loads(archive.read("distribution.json"))
    return (distribution.get("kitSha256"), distribution.get("file2KitSha256"))


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, status, body, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        parts = [urllib.parse.unquote(part) for part in url.path.strip("/").split("/")]
        served = releases(self.server.folder)
        if parts == ["releases"]:
            since = urllib.parse.parse_qs(url.query).get("from", [""])[0]
            before = kits(served[since]) if since in served else None
            listing = [{"tag": tag, "prerelease": "-" in tag, "requiresRebuild": kits(package) != before,
                        "package": {"path": os.path.basename(package), "bytes": os.path.getsize(package), "sha256": sha256(package)}}
                       for tag, package in served.items()]
            return self.send(200, json.dumps(listing).encode())
        if len(parts) == 3 and parts[0] == "releases" and parts[1] in served and parts[2] == os.path.basename(served[parts[1]]):
            with open(served[parts[1]], "rb") as stream:
                return self.send(200, stream.read(), "application/zip")
        self.send(404, b'{"error":"not found"}')

    def log_message(self, format, *args):
        sys.stderr.write("release-server: " + format % args + "\n")


def pack(folder, target, tag):
    files = []
    for directory, _, names in os.walk(folder):
        for name in sorted(names):
            path = os.path.join(directory, name)
            relative = os.path.relpath(path, folder).replace(os.sep, "/")
            if relative != "package-manifest.json":
                files.append({"path": relative, "bytes": os.path.getsize(path), "sha256": sha256(path)})
    with open(os.path.join(folder, "package-manifest.json"), "w") as stream:
        json.dump(files, stream, indent=2)
    os.makedirs(os.path.join(target, tag), exist_ok=True)
    package = os.path.join(target, tag, "Outbreak-Launcher-" + tag + ".zip")
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        for entry in files + [{"path": "package-manifest.json"}]:
            archive.write(os.path.join(folder, entry["path"]), entry["path"])
    print(package)


def main(argv):
    if len(argv) == 4 and argv[0] == "pack":
        return pack(*argv[1:])
    if len(argv) in (2, 4) and argv[0] == "serve" and (len(argv) == 2 or argv[2] == "--port"):
        server = http.server.ThreadingHTTPServer(("127.0.0.1", int(argv[3]) if len(argv) == 4 else 0), Handler)
        server.folder = argv[1]
        print("listening", server.server_address[1], flush=True)
        return server.serve_forever()
    sys.exit(__doc__)


if __name__ == "__main__":
    main(sys.argv[1:])
