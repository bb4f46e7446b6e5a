#!/usr/bin/env python3
"""Stand-in for the download server that hosts cloud containers (*.alvelor), for tests and
local runs only. Serves the files of one folder on 127.0.0.1 over plain HTTP with what
RemoteContainerIndex sends: GET with a single "Range: bytes=a-b", answered 206 with
Content-Range and an ETag; a stale If-Range gets the whole file (200).
Usage: python3 container_server.py <folder> [port]   (port 0 or none: a free port)
Prints "LISTENING <port>" once ready, then serves until killed."""
import hashlib, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.abspath(sys.argv[1])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        path = os.path.join(ROOT, os.path.basename(self.path.split("?")[0]))
        if not os.path.isfile(path):
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        with open(path, "rb") as f:
            data = f.read()
        etag = '"%s"' % hashlib.sha256(data).hexdigest()[:16]
        m = re.match(r"^bytes=(\d+)-(\d*)$", self.headers.get("Range", ""))
        if_range = self.headers.get("If-Range")
        if m and (if_range is None or if_range == etag) and int(m.group(1)) < len(data):
            start = int(m.group(1))
            end = min(int(m.group(2)) if m.group(2) else len(data) - 1, len(data) - 1)
            body = data[start:end + 1]
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, len(data)))
        else:
            body = data
            self.send_response(200)
        self.send_header("ETag", etag)
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print("LISTENING %d" % server.server_address[1], flush=True)
server.serve_forever()
