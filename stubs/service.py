#!/usr/bin/env python3
"""Stand-in for the update and account service, which is not part of this source (see README.md)."""
import argparse, hashlib, json, os, re, ssl
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import unquote

ap = argparse.ArgumentParser()
ap.add_argument("root")
ap.add_argument("--port", type=int, default=8080)
for name in ("--launcher", "--cert", "--key"):
    ap.add_argument(name)
opt = ap.parse_args()
accounts = set()  # lower-cased names


def entry(path, name):
    data = open(path, "rb").read()
    return {"Path": name, "Size": len(data), "Sha256": hashlib.sha256(data).hexdigest()}


def manifest():
    paths = sorted(os.path.relpath(os.path.join(d, n), opt.root) for d, _, names in os.walk(opt.root) for n in names)
    files = [entry(os.path.join(opt.root, p), p.replace(os.sep, "/")) for p in paths]
    return {"Version": hashlib.sha256(json.dumps(files).encode()).hexdigest()[:12], "Files": files,
            "Launcher": entry(opt.launcher, os.path.basename(opt.launcher)) if opt.launcher else None}


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = unquote(self.path)
        file = opt.launcher if path == "/launcher" else path.startswith("/files/") and os.path.join(opt.root, path[7:])
        if path == "/manifest":
            self.send(200, manifest())
        elif file and os.path.isfile(file):
            self.send(200, open(file, "rb").read())
        else:
            self.send(404, {"error": "Not found: " + path})

    def do_POST(self):
        if self.path != "/register":
            return self.send(404, {"error": "Not found: " + self.path})
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        name, password = body.get("username", ""), body.get("password", "")
        if not re.fullmatch(r"[A-Za-z0-9_]{3,15}", name):
            return self.send(400, {"error": "Invalid name."})
        if len(password) < 6:
            return self.send(400, {"error": "Password too short."})
        if name.lower() in accounts:
            return self.send(409, {"error": "The name " + name + " is taken."})
        accounts.add(name.lower())
        self.send(200, {"username": name})


server = HTTPServer(("127.0.0.1", opt.port), Handler)
if opt.cert:
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(opt.cert, opt.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
print("%s://127.0.0.1:%d/" % ("https" if opt.cert else "http", server.server_port), flush=True)
server.serve_forever()
