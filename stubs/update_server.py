#!/usr/bin/env python3
"""Stand-in for the update server (setting UpdateUrl).

POST /version answers the MyVersion JSON kept in the file `version` of the folder it serves;
GET of any other name serves that file from the folder (the installer).
Usage: update_server.py PORT FOLDER. Listens on 127.0.0.1 only."""
import functools
import http.server
import os
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.strip("/") != "version":
            self.send_error(404)
            return
        with open(os.path.join(self.directory, "version"), "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    handler = functools.partial(Handler, directory=sys.argv[2])
    http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()
