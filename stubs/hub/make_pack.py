#!/usr/bin/env python3
"""Publisher of the stand-in content hub (see hub.py), for local runs and tests.

Makes and signs one content revision in a hub folder:
  cas/<sha[0:2]>/<sha>              the content store (one blob per distinct file)
  content/sets/<name>-<sha8>.json   the set: {"files":[{"p","s","n"}]}
  content/latest.json (+ .sig)      the revision pointer, signed (ECDSA P-256, SHA-256, DER)
                                    with hub-signing-key.pem; content/stable/ for --channel stable
  content/news.json, get/api.json   hub news and the launcher's self-update metadata

    python3 make_pack.py HUBDIR [--src DIR] [--revision N] [--channel test|stable]
                                [--remove ROOT ...]

--src DIR: every file under DIR, by its path relative to DIR (game-relative, e.g.
Mods/zz_Overhaul/ModInfo.xml). Without it, a two-file pack Mods/zz_Overhaul is written.
The revision defaults to the current pointer's plus one.
"""
import argparse
import hashlib
import json
import os
import shutil
from datetime import datetime, timezone

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec

HERE = os.path.dirname(os.path.abspath(__file__))
LAUNCHER_VERSION = "1.5.10"  # what the hub offers; the launcher offers an update only above its own


def default_files(rev):
    return {
        "Mods/zz_Overhaul/ModInfo.xml":
            '<?xml version="1.0" encoding="UTF-8"?>\n<xml>\n  <Name value="zz_Overhaul" />\n'
            '  <DisplayName value="BTO Overhaul" />\n  <Version value="1.0.%d" />\n</xml>\n' % rev,
        "Mods/zz_Overhaul/Config/items.xml":
            '<configs>\n  <append xpath="/items">\n    <item name="btoBandage%d">\n'
            '      <property name="Stacknumber" value="10" />\n    </item>\n  </append>\n</configs>\n' % rev,
    }


def dump(path, obj):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    data = (json.dumps(obj, ensure_ascii=False, indent=2) + "\n").encode("utf-8")
    with open(path, "wb") as f:
        f.write(data)
    return data


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("hub")
    ap.add_argument("--src")
    ap.add_argument("--revision", type=int)
    ap.add_argument("--channel", choices=["test", "stable"], default="test")
    ap.add_argument("--remove", action="append", default=[])
    a = ap.parse_args()

    content = os.path.join(a.hub, "content", "stable" if a.channel == "stable" else "")
    pointer = os.path.join(content, "latest.json")
    rev = a.revision
    if rev is None:
        try:
            with open(pointer, encoding="utf-8") as f:
                rev = json.load(f)["revision"] + 1
        except (OSError, ValueError, KeyError):
            rev = 1

    files = {}
    if a.src:
        for d, _, names in os.walk(a.src):
            for n in names:
                full = os.path.join(d, n)
                with open(full, "rb") as f:
                    files[os.path.relpath(full, a.src).replace(os.sep, "/")] = f.read()
    else:
        files = {p: t.encode("utf-8") for p, t in default_files(rev).items()}

    entries, owned = [], set()
    for p in sorted(files):
        data = files[p]
        sha = hashlib.sha256(data).hexdigest()
        blob = os.path.join(a.hub, "cas", sha[:2], sha)
        os.makedirs(os.path.dirname(blob), exist_ok=True)
        with open(blob, "wb") as f:
            f.write(data)
        entries.append({"p": p, "s": sha, "n": len(data)})
        parts = p.split("/")
        if len(parts) > 2 and parts[0] == "Mods":
            owned.add("Mods/" + parts[1])

    total = sum(e["n"] for e in entries)
    set_bytes = (json.dumps({"files": entries}, indent=1) + "\n").encode("utf-8")
    set_sha = hashlib.sha256(set_bytes).hexdigest()
    set_url = "/content/sets/core-%s.json" % set_sha[:8]
    os.makedirs(os.path.join(a.hub, "content", "sets"), exist_ok=True)
    with open(os.path.join(a.hub, set_url.lstrip("/")), "wb") as f:
        f.write(set_bytes)

    now = datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    latest = dump(pointer, {
        "revision": rev, "createdUtc": now, "note": "stand-in revision %d" % rev, "casBase": "/cas",
        "files": len(entries), "bytes": total, "remove": a.remove, "protect": [],
        "ownedRoots": sorted(owned), "linuxBannedRoots": [],
        "sets": [{"name": "core", "hash": set_sha, "url": set_url, "files": len(entries), "bytes": total}],
    })
    with open(os.path.join(HERE, "hub-signing-key.pem"), "rb") as f:
        key = serialization.load_pem_private_key(f.read(), None)
    with open(pointer + ".sig", "wb") as f:
        f.write(key.sign(latest, ec.ECDSA(hashes.SHA256())))

    dump(os.path.join(a.hub, "content", "news.json"), {"items": [
        {"id": rev, "utc": now, "severity": "info",
         "ru": "Ревизия %d опубликована (%d файл.)" % (rev, len(entries)),
         "en": "Revision %d published (%d files)" % (rev, len(entries))}]})
    dump(os.path.join(a.hub, "get", "api.json"), {"version": LAUNCHER_VERSION})
    print("revision %d: %d files, %d bytes, set %s" % (rev, len(entries), total, set_url))


if __name__ == "__main__":
    main()
