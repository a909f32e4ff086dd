#!/usr/bin/env python3
"""Stand-in for the reporting site's server (update server, cloud file storage, result URLs and
the cryptocontroller API), which can't be had here.

A plain HTTP server on 127.0.0.1: GET answers the file under --root at the request's path
(404 when there is none); POST and PUT store the request body under the same path, so a run can
read what the program uploaded. A path that is a folder (because deeper paths live under it)
stands for the folder's "index" file.

    python3 backend.py --root DIR [--port 8090]
"""
import argparse
import os
import posixpath
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit


class Handler(BaseHTTPRequestHandler):
    root = "."

    def local_path(self):
        path = posixpath.normpath(unquote(urlsplit(self.path).path)).lstrip("/")
        if path.startswith(".."):
            return None
        path = os.path.join(self.root, path)
        return os.path.join(path, "index") if os.path.isdir(path) else path

    def do_GET(self):
        path = self.local_path()
        if not path or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        path = self.local_path()
        if not path:
            self.send_error(400)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(body)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_PUT = do_POST

    def log_message(self, fmt, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--root", required=True)
    parser.add_argument("--port", type=int, default=8090)
    args = parser.parse_args()
    Handler.root = os.path.abspath(args.root)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
