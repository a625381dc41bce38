#!/usr/bin/env python3
"""Stand-in for the vendor's update server, Python standard library only.

Zips stubs/package/ at start and serves /update/manifest.json and the zip over http on 127.0.0.1.
sha256 is the zip's checksum and deps the checksum of requirements.txt, both computed here.

    python3 stubs/update_server.py PORT [VERSION] [NOTES]
"""
import hashlib
import http.server
import io
import json
import os
import sys
import zipfile

PACKAGE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "package")
port = int(sys.argv[1])
version = sys.argv[2] if len(sys.argv) > 2 else "1.0.0"
notes = sys.argv[3] if len(sys.argv) > 3 else ""

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, names in os.walk(PACKAGE):
        for name in sorted(names):
            path = os.path.join(folder, name)
            archive.write(path, os.path.relpath(path, PACKAGE))
package = buffer.getvalue()
with open(os.path.join(PACKAGE, "requirements.txt"), "rb") as f:
    deps = hashlib.sha256(f.read()).hexdigest()
zip_name = "LingDa-" + version + ".zip"
manifest = json.dumps({"version": version, "url": zip_name, "sha256": hashlib.sha256(package).hexdigest(),
                       "deps": deps, "notes": notes}, ensure_ascii=False).encode("utf-8")
files = {"/update/manifest.json": (manifest, "application/json; charset=utf-8"),
         "/update/" + zip_name: (package, "application/zip")}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path not in files:
            self.send_error(404)
            return
        body, kind = files[self.path]
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


print("update server: http://127.0.0.1:%d/update/ (version %s)" % (port, version), flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
