#!/usr/bin/env python3
"""Stand-in for belsarel.com's update, install-count and review service, which cannot be had.

It serves what the Direct library (004) talks to, on 127.0.0.1:8089 (or the port given as the
first argument):
    GET  /api/v1/update?product=remote&...  the update manifest, for UpdateChecker
    GET  /files/<installer>.exe             the installer it describes, for UpdateDownloader
    POST /api/v1/installs                   one install count, as InstallCounter sends it
    GET  /api/v1/installs?install=<id>      the days counted for that install
    POST /api/v1/reviews                    one review, as ReviewSender sends it
Any request with busy=1 in its query is answered 503, as the real service does when it is busy.

The installer is made at start: bytes for the release below, signed with update-key.pem, the
private half of the update key whose public half is UpdateSignature.PublicKey. Install counts and
reviews are kept in memory for as long as the stand-in runs.
"""
import base64
import hashlib
import json
import re
import sys
import threading
import unicodedata
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlsplit

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec

HOST = "127.0.0.1"
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
PRODUCT = "remote"

# The release this service offers.
RELEASE = {
    "version": "7.0.0",
    "download": "https://belsarel.com/connect/download#7.0.0",
    "notes": "https://belsarel.com/connect/whats-new#7.0.0",
    "critical": True,
}
INSTALLER_NAME = f"BelsaRel-Connect-Setup-{RELEASE['version']}.exe"

KEY = serialization.load_pem_private_key(
    (Path(__file__).parent / "update-key.pem").read_bytes(), password=None)


def make_installer(version: str) -> bytes:
    """An installer-sized file of its own for a version: a header, then bytes derived from it."""
    seed = hashlib.sha256(f"installer {version}".encode()).digest()
    body = b"".join(hashlib.sha256(seed + i.to_bytes(4, "big")).digest() for i in range(4096))
    return b"MZ" + f"BelsaRel Connect {version} setup\0".encode() + body


INSTALLER = make_installer(RELEASE["version"])
# DER-encoded ECDSA P-256 over the bytes with SHA-256, as UpdateSignature verifies.
SIGNATURE = KEY.sign(INSTALLER, ec.ECDSA(hashes.SHA256()))

UUID4 = re.compile(r"^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")
THREE_PARTS = re.compile(r"^\d+\.\d+\.\d+$")

lock = threading.Lock()
installs = {}   # install id -> list of days counted
reviews = {}    # (install id, product) -> review


def printable(name: str) -> bool:
    """Letters of any alphabet and plain spaces; no other separator, control, format,
    private-use, surrogate or unassigned characters."""
    return all(c == " " or unicodedata.category(c) not in ("Cc", "Cf", "Cs", "Co", "Cn", "Zs", "Zl", "Zp")
               for c in name)


def review_problem(review: dict):
    """The first field of a review that is wrong, or None."""
    rating, name, text = review.get("rating"), review.get("name"), review.get("text")
    if not isinstance(rating, int) or isinstance(rating, bool) or not 1 <= rating <= 5:
        return "rating"
    if not isinstance(name, str) or not 2 <= len(name) <= 60 or name != " ".join(name.split()) or not printable(name):
        return "name"
    if not isinstance(text, str) or not 20 <= len(text.strip()) <= 800:
        return "text"
    return None


class Handler(BaseHTTPRequestHandler):
    server_version = "direct-service-stand-in"
    protocol_version = "HTTP/1.1"

    def answer(self, status: int, body=None, content_type="application/json", headers=()):
        data = b"" if body is None else body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if data:
            self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        """The path, query and JSON body of a request, or Nones once it is answered busy. The body
        is read first either way, so the connection stays usable for the next request."""
        url = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if query.get("busy") == "1":
            self.answer(503, {"error": "busy"}, headers=[("Retry-After", "60")])
            return None, None, None
        try:
            body = json.loads(data.decode("utf-8")) if data else None
        except (UnicodeDecodeError, ValueError):
            body = None
        return url.path, query, body if isinstance(body, dict) else None

    def do_GET(self):
        path, query, _ = self.route()
        if path == "/api/v1/update":
            if query.get("product") != PRODUCT:
                self.answer(404, {"error": "unknown product"})
                return
            host = self.headers.get("Host") or f"{HOST}:{PORT}"
            self.answer(200, dict(RELEASE,
                                  file=f"http://{host}/files/{INSTALLER_NAME}",
                                  length=len(INSTALLER),
                                  sha256=hashlib.sha256(INSTALLER).hexdigest(),
                                  signature=base64.b64encode(SIGNATURE).decode()))
        elif path == f"/files/{INSTALLER_NAME}":
            self.answer(200, INSTALLER, "application/octet-stream")
        elif path == "/api/v1/installs":
            with lock:
                self.answer(200, {"days": installs.get(query.get("install"), [])})
        elif path is not None:
            self.answer(404, {"error": "not found"})

    def do_POST(self):
        path, _, body = self.route()
        if path is None:
            return
        if path == "/api/v1/installs":
            # The five fields and nothing else, as InstallCounter.Body makes them.
            if (body is None or set(body) != {"install", "product", "platform", "version", "os"}
                    or not UUID4.match(str(body["install"])) or body["product"] != PRODUCT
                    or body["platform"] != "windows"
                    or not THREE_PARTS.match(str(body["version"])) or not THREE_PARTS.match(str(body["os"]))):
                self.answer(400, {"error": "invalid"})
                return
            with lock:
                installs.setdefault(body["install"], []).append(datetime.now(timezone.utc).strftime("%Y-%m-%d"))
            self.answer(204)
        elif path == "/api/v1/reviews":
            if body is None or not UUID4.match(str(body.get("install"))) or body.get("product") != PRODUCT:
                self.answer(400, {"error": "invalid", "field": "install"})
                return
            if field := review_problem(body):
                self.answer(422, {"error": "invalid", "field": field})
                return
            with lock:
                key = (body["install"], body["product"])
                if key in reviews:
                    self.answer(409, {"error": "already sent"})
                    return
                reviews[key] = body
            self.answer(201, {"status": "sent"})
        else:
            self.answer(404, {"error": "not found"})


if __name__ == "__main__":
    ThreadingHTTPServer((HOST, PORT), Handler).serve_forever()
