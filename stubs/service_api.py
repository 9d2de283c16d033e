#!/usr/bin/env python3
"""Stand-in for the service API (setting ApiUrl): sign-in and coupons.

Form fields email, password, method and key; answers {"code": 1, "result": "..."}, code 0 for a
refusal. try.login remembers a non-empty email and password; every other method needs the same
pair. The coupon balance starts at 0 (unpaid); only stub.grant, which a test sends, sets it.
Usage: service_api.py PORT. Listens on 127.0.0.1 only."""
import http.server
import json
import sys
import urllib.parse

state = {"email": "", "password": "", "balance": 0, "consumed": set()}


def answer(form):
    email, password, method, key = (form.get(name, [""])[0] for name in ("email", "password", "method", "key"))
    if method == "try.login":
        if not email or not password:
            return 0, "Email and password are required"
        state["email"], state["password"] = email, password
        return 1, "Signed in as " + email
    if not state["email"] or (email, password) != (state["email"], state["password"]):
        return 0, "Not signed in"
    if method == "coupon.count":
        return 1, str(state["balance"])
    if method == "coupon.identify":
        if key in state["consumed"]:
            return 1, "3"
        return 1, "2" if state["balance"] > 0 else "-1"
    if method == "coupon.consume":
        if state["balance"] <= 0:
            return 0, "No coupon available"
        state["balance"] -= 1
        state["consumed"].add(key)
        return 1, str(state["balance"])
    if method == "stub.grant":
        state["balance"] = int(form.get("count", ["0"])[0])
        return 1, str(state["balance"])
    return 0, "Unknown method " + method


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"))
        code, result = answer(form)
        body = json.dumps({"code": code, "result": result, "method": form.get("method", [""])[0]}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
