#!/usr/bin/env python3
"""Stand-in for Nibble's site and for the two release downloads on GitHub, served on 127.0.0.1.
Usage: site.py DIR. Copies site/ into DIR, zips runtime/ (with its .sha256) and electron/
to the paths of Cfg.RuntimeUrl and the Electron URL, prints the address, then serves DIR."""
import functools, hashlib, http.server, os, shutil, sys, zipfile

here = os.path.dirname(os.path.abspath(__file__))
root = sys.argv[1]
shutil.copytree(os.path.join(here, "site"), root, dirs_exist_ok=True)

def pack(folder, path):
    dest = os.path.join(root, path)
    os.makedirs(os.path.dirname(dest), exist_ok=True)
    src = os.path.join(here, folder)
    with zipfile.ZipFile(dest, "w") as z:
        for d, _, files in os.walk(src):
            for f in files:
                z.write(os.path.join(d, f), os.path.relpath(os.path.join(d, f), src))
    return dest

zip_path = pack("runtime", "example-dev/nibble/releases/download/win-runtime/nibble-runtime-win32-x64.zip")
with open(zip_path, "rb") as f, open(zip_path + ".sha256", "w") as out:
    out.write(hashlib.sha256(f.read()).hexdigest() + "\n")
pack("electron", "electron/electron/releases/download/v45.2.3/electron-v45.2.3-win32-x64.zip")

class Quiet(http.server.SimpleHTTPRequestHandler):
    def log_message(self, *args):
        pass

server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), functools.partial(Quiet, directory=root))
print("http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
