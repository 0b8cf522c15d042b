#!/usr/bin/env python3
# Stand-in for the artwork server, for local runs and tests. It serves what GameArtwork.DownloadMissing
# reads: artwork.json (each file's name, size and SHA-256) and blank placeholder PNGs under the names
# the launcher looks for (file1/file2, NTSC-U: cover, back, spine, disc). No real artwork.
# Run: python3 stubs/artwork/server.py --port 8765, then start the launcher with
# REO_ARTWORK_SERVER=http://127.0.0.1:8765/
import argparse, hashlib, http.server, json, struct, zlib

def png(width, height, rgba):
    row = b"\x00" + bytes(rgba) * width
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * height)) + chunk(b"IEND", b""))

SIZES = {"cover": (256, 360), "back": (256, 360), "spine": (36, 360), "disc": (256, 256)}
FILES = {f"file{edition}-ntsc-u-{part}.png": png(w, h, (48, 46, 42, 255))
         for edition in (1, 2) for part, (w, h) in SIZES.items()}
FILES["artwork.json"] = json.dumps({"files": [
    {"name": name, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()} for name, data in FILES.items()]}).encode()

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        data = FILES.get(self.path.lstrip("/"))
        self.send_response(200 if data is not None else 404)
        self.send_header("Content-Length", str(len(data or b"")))
        self.end_headers()
        self.wfile.write(data or b"")

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=0)
server = http.server.ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler)
print(f"http://127.0.0.1:{server.server_address[1]}/", flush=True)
server.serve_forever()
