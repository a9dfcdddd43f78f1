#!/usr/bin/env python3
"""Stand-in for the support site's sign-in and its download server, on 127.0.0.1 port 80.

Usage: support_site.py USER PASSWORD FOLDER [PORT]
- GET of the sign-in path redirects to a login page whose query is site2pstoretoken=TOKEN, with a
  fresh token; the login page answers 200.
- POST /sso/auth with ssousername, password and site2pstoretoken sets a session cookie when the pair
  is USER and PASSWORD and the token was issued here; else it sets none.
- GET of any other path serves the file of that name from FOLDER, only to a request that carries a
  session cookie issued here; else 403.
"""
import http.cookies
import http.server
import os
import secrets
import sys
import urllib.parse

SIGN_IN_PATH = "/Orion/Services/download"
USER, PASSWORD, FOLDER = sys.argv[1], sys.argv[2], sys.argv[3]
PORT = int(sys.argv[4]) if len(sys.argv) > 4 else 80
tokens, sessions = set(), set()


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urllib.parse.urlparse(self.path).path
        if path == SIGN_IN_PATH:
            token = secrets.token_hex(16)
            tokens.add(token)
            host = self.headers.get("Host", "127.0.0.1")
            self.answer(302, headers=[("Location", "http://%s/login?site2pstoretoken=%s" % (host, token))])
        elif path == "/login":
            self.answer(200, b"<html><body>Sign in</body></html>")
        else:
            cookie = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
            file = os.path.join(FOLDER, os.path.basename(path))
            if "session" not in cookie or cookie["session"].value not in sessions:
                self.answer(403)
            elif not os.path.isfile(file):
                self.answer(404)
            else:
                with open(file, "rb") as f:
                    self.answer(200, f.read(), [("Content-Type", "application/octet-stream")])

    def do_POST(self):
        length = int(self.headers.get("Content-Length", "0"))
        form = urllib.parse.parse_qs(self.rfile.read(length).decode())
        field = lambda name: form.get(name, [""])[0]
        headers = []
        if urllib.parse.urlparse(self.path).path == "/sso/auth" and field("ssousername") == USER \
                and field("password") == PASSWORD and field("site2pstoretoken") in tokens:
            session = secrets.token_hex(16)
            sessions.add(session)
            headers.append(("Set-Cookie", "session=%s; Path=/" % session))
        self.answer(200, b"<html><body>Done</body></html>", headers)


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
