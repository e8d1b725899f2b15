#!/usr/bin/env python3
"""Stand-in for the maker's services, which can't be reached from here: the install count, reviews
and the update feed, plus the package tool an update is installed with. Loopback only.

The app and the tests reach it through BELSAREL_SERVICES=http://127.0.0.1:PORT/.

    POST /installs                  one day's install count: 204
    POST /reviews                   a review: 201 sent, 409 when the installation already sent one,
                                    422 {"field": ...} for a rating off 1-5, a name with a link, a
                                    text of under 20 or over 800 characters, or a language not listed
    GET  /updates/FEED/PACKAGE      {"version", "notes", "package"} for ?format=Deb|RpmFedora|...
    GET  /files/NAME                the package's bytes
    POST /install                   stands in for the system's package tool: 200 when the body is
                                    the package it served, else 400
    GET  /log                       every POST so far, as [{"path", "body"}], for the tests

Usage: services.py [--port 8089] [--latest 99.0.0]; --port 0 takes a free port. The first line on
stdout says the port it listens on."""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

args = dict(zip(sys.argv[1::2], sys.argv[2::2]))
PORT = int(args.get("--port", "8089"))
LATEST = args.get("--latest", "99.0.0")
LANGUAGES = {"en", "de", "fr", "es", "it", "pt-BR", "ja", "zh-Hans", "zh-Hant", "ko"}
EXTENSIONS = {"Deb": "deb", "RpmFedora": "fc.rpm", "RpmOpenSuse": "suse.rpm", "Arch": "pkg.tar.zst"}
log, reviewed = [], set()


def package(name):
    return ("stand-in package " + name + "\n").encode()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=b"", kind="application/json"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        parts = url.path.strip("/").split("/")
        if url.path == "/log":
            return self.answer(200, log)
        if len(parts) == 3 and parts[0] == "updates":
            form = parse_qs(url.query).get("format", [""])[0]
            name = f"{parts[2]}_{LATEST}.{EXTENSIONS[form]}" if form in EXTENSIONS else None
            return self.answer(200, {"version": LATEST, "notes": f"What's new in {LATEST}: the stand-in's notes.",
                                     "package": name and "/files/" + name})
        if len(parts) == 2 and parts[0] == "files":
            return self.answer(200, package(parts[1]), "application/octet-stream")
        self.answer(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        path = urlparse(self.path).path
        if path == "/install":
            name = self.headers.get("X-Package", "")
            log.append({"path": path, "body": name})
            return self.answer(200 if body == package(name) else 400)
        review = json.loads(body)
        log.append({"path": path, "body": review})
        if path == "/installs":
            return self.answer(204)
        if path != "/reviews":
            return self.answer(404)
        if review["installation"] in reviewed:
            return self.answer(409, {"error": "already reviewed"})
        for field, bad in (("rating", not 1 <= review["rating"] <= 5), ("name", "://" in review["name"]),
                           ("text", not 20 <= len(review["text"]) <= 800), ("language", review["language"] not in LANGUAGES)):
            if bad:
                return self.answer(422, {"field": field})
        reviewed.add(review["installation"])
        self.answer(201, {"status": "sent"})

    def log_message(self, *_):
        pass


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
print("listening on", server.server_address[1], flush=True)
server.serve_forever()
