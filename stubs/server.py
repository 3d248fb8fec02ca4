#!/usr/bin/env python3
"""Stand-ins for the two outside servers that the overlay calls, for tests and tries on this machine.

  server.py api    --port 18797 --key KEY --root DIR   the game maker's open data API
  server.py lookup --port 18796 --ttl 900 --root DIR   the program maker's lookup server

Both listen on 127.0.0.1 and answer from JSON files that the tester writes in DIR. A request's
file name is NAME.json, answered with 200, or NAME.CODE.json, answered with status CODE.
- api: GET /maplestory/v1/PATH?QUERY needs the header x-nxopen-api-key equal to KEY (else 401).
  NAME is PATH with '/' turned into '-', then each query value in order, joined by '-'
  (character/basic?ocid=abc is character-basic-abc); when no such file is there, PATH alone
  (character-list). A request with no file gets 400 and an OPENAPI error body, as the API does.
- lookup: POST /v1/hunt with {"name": ..., "refresh": ...}; NAME is the nickname. The reply
  carries the header X-Maple-TTL: TTL; a name with no file gets 404.
"""
import argparse, glob, json, os, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def answer(name):
    """(status, body) from the tester's file for NAME, or None."""
    base = os.path.join(args.root, name)
    if os.path.isfile(base + ".json"):
        return 200, open(base + ".json", "rb").read()
    for path in glob.glob(glob.escape(base) + ".[0-9][0-9][0-9].json"):
        return int(path[-8:-5]), open(path, "rb").read()
    return None


def error(name, message):
    return json.dumps({"error": {"name": name, "message": message}}).encode()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, headers=()):
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        for header in headers:
            self.send_header(*header)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url, prefix = urllib.parse.urlsplit(self.path), "/maplestory/v1/"
        if args.mode != "api" or not url.path.startswith(prefix):
            return self.reply(404, b"")
        if self.headers.get("x-nxopen-api-key") != args.key:
            return self.reply(401, error("OPENAPI00005", "Please input valid api key"))
        name = urllib.parse.unquote(url.path[len(prefix):]).replace("/", "-")
        values = [value for _, value in urllib.parse.parse_qsl(url.query)]
        found = answer("-".join([name] + values)) or answer(name)
        self.reply(*(found or (400, error("OPENAPI00004", "Please input valid parameter"))))

    def do_POST(self):
        if args.mode != "lookup" or self.path != "/v1/hunt":
            return self.reply(404, b"")
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        found = answer(str(request.get("name", "")))
        if found is None:
            return self.reply(404, error("NOT_FOUND", "unknown name"))
        self.reply(*found, headers=[("X-Maple-TTL", str(args.ttl))])


parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
parser.add_argument("mode", choices=["api", "lookup"])
parser.add_argument("--port", type=int)
parser.add_argument("--key", default="")
parser.add_argument("--ttl", default="900")
parser.add_argument("--root", required=True)
args = parser.parse_args()
port = args.port or (18797 if args.mode == "api" else 18796)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
