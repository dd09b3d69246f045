#!/usr/bin/env python3
"""Small stand-in for Facebook on this machine: the sign-in dialog and pages of www.facebook.com,
and the Graph API calls the plug-in makes at graph.facebook.com. State lives in memory, so a
restart forgets every token, as an expired sign-in would.

Usage: server.py CERT KEY"""
import email
import email.policy
import http.server
import json
import secrets
import ssl
import sys
import urllib.parse

tokens = {}  # token -> user id
albums = {}  # album id -> {"id", "name", "link", "count", "from"}
ids = iter(range(100001, 10**9))


def albums_of(uid):
    return [a for a in albums.values() if a["from"]["id"] == uid]


def make_album(uid, name):
    aid = str(next(ids))
    albums[aid] = {"id": aid, "name": name, "count": 0, "from": {"id": uid, "name": "User " + uid},
                   "link": "https://www.facebook.com/media/set/?set=a.%s.%s&type=1" % (aid, uid)}
    print("album %s made: %s" % (name, albums[aid]["link"]), flush=True)
    return albums[aid]


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body=b"", ctype="application/json", location=None):
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def graph(self, status, value):
        self.reply(status, json.dumps(value).encode())

    def error(self, kind, message):
        self.graph(400, {"error": {"type": kind, "message": message}})

    def do_GET(self):
        self.handle_any({})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        ctype = self.headers.get("Content-Type", "")
        if ctype.startswith("multipart/"):
            msg = email.message_from_bytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + body,
                                           policy=email.policy.HTTP)
            form = {p.get_param("name", header="content-disposition"): p for p in msg.iter_parts()}
            fields = {k: (p if p.get_filename() else p.get_content().strip()) for k, p in form.items()}
        else:
            fields = {k: v[0] for k, v in urllib.parse.parse_qs(body.decode()).items()}
        self.handle_any(fields)

    def handle_any(self, fields):
        url = urllib.parse.urlsplit(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        host = self.headers.get("Host", "").split(":")[0]
        if host != "graph.facebook.com":
            if url.path == "/dialog/oauth":
                uid, token = str(next(ids)), secrets.token_hex(16)
                tokens[token] = uid
                return self.reply(302, location=query["redirect_uri"] + "#access_token=%s&expires_in=0" % token)
            return self.reply(200, b"<html><body>Facebook</body></html>", "text/html")
        uid = tokens.get(fields.get("access_token", query.get("access_token")))
        if uid is None:
            return self.error("OAuthException", "Invalid OAuth access token.")
        path = url.path.strip("/").split("/")
        if path == ["me"]:
            return self.graph(200, {"id": uid, "name": "User " + uid})
        if path == ["me", "albums"] and self.command == "GET":
            return self.graph(200, {"data": albums_of(uid)})
        if path == ["me", "albums"]:
            album = make_album(uid, fields.get("name", ""))
            return self.graph(200, {"id": album["id"], "link": album["link"]})
        if len(path) == 2 and path[1] == "photos" and self.command == "POST":
            mine = albums_of(uid)
            if path[0] == "me":
                album = mine[0] if mine else make_album(uid, "Photos")
            else:
                album = albums.get(path[0])
            if album not in mine:
                return self.error("GraphMethodException", "Unsupported post request.")
            image = next((p for p in fields.values() if not isinstance(p, str)), None)
            if image is None:
                return self.error("OAuthException", "(#324) Requires upload file")
            data = image.get_payload(decode=True)
            album["count"] += 1
            print("photo in album %s: %s, %d bytes" % (album["id"], image.get_filename(), len(data)), flush=True)
            return self.graph(200, {"id": str(next(ids))})
        self.error("GraphMethodException", "Unknown path components: " + url.path)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
# The handshake waits for the request's own thread, so one slow client does not hold the rest.
server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
server.serve_forever()
