#!/usr/bin/env python3
"""Stand-in for Google's API server (Google cannot be reached here), on 127.0.0.1.

It knows one account: one client id and secret and one refresh token. It serves the two
endpoints that GDUploadExec calls:
  POST /oauth2/v3/token           grant_type=refresh_token: a fresh access token, else 400 invalid_grant
  POST /upload/drive/v2/files     uploadType=resumable with the file's JSON metadata and a Bearer
                                  token it issued: opens an upload session and answers its Location
  PUT  <Location>                 a chunk with Content-Range: 308 with Range until the last byte,
                                  then 200 with the file's JSON; the file is written into the folder
                                  under its title.

Usage: google_server.py PORT CLIENT_ID CLIENT_SECRET REFRESH_TOKEN FOLDER
PORT 0 takes a free port. The first line printed is "listening on PORT".
"""
import gzip, json, os, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

port, client_id, client_secret, refresh_token, folder = sys.argv[1:6]
access_tokens = set()
sessions = {}
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body=None, headers=()):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        # The client library gzips the bodies of its JSON requests.
        return gzip.decompress(data) if self.headers.get("Content-Encoding") == "gzip" else data

    def do_POST(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        data = self.body()
        if url.path == "/oauth2/v3/token":
            form = {k: v[0] for k, v in parse_qs(data.decode()).items()}
            if form.get("grant_type") != "refresh_token":
                return self.reply(400, {"error": "unsupported_grant_type"})
            if (form.get("client_id"), form.get("client_secret")) != (client_id, client_secret):
                return self.reply(401, {"error": "invalid_client"})
            if form.get("refresh_token") != refresh_token:
                return self.reply(400, {"error": "invalid_grant", "error_description": "Bad Request"})
            token = secrets.token_urlsafe(24)
            with lock:
                access_tokens.add(token)
            return self.reply(200, {"access_token": token, "expires_in": 3600, "token_type": "Bearer"})
        if url.path == "/upload/drive/v2/files" and query.get("uploadType") == ["resumable"]:
            auth = self.headers.get("Authorization", "")
            if not auth.startswith("Bearer ") or auth[7:] not in access_tokens:
                return self.reply(401, {"error": {"code": 401, "message": "Invalid Credentials"}})
            title = json.loads(data or b"{}").get("title") or "Untitled"
            upload_id = secrets.token_hex(8)
            with lock:
                sessions[upload_id] = {"title": os.path.basename(title), "data": bytearray()}
            host = self.headers.get("Host", "127.0.0.1:" + port)
            location = "http://%s/upload/drive/v2/files?uploadType=resumable&upload_id=%s" % (host, upload_id)
            return self.reply(200, headers=[("Location", location)])
        return self.reply(404, {"error": {"code": 404, "message": "Not Found"}})

    def do_PUT(self):
        query = parse_qs(urlsplit(self.path).query)
        session = sessions.get((query.get("upload_id") or [""])[0])
        data = self.body()
        if session is None:
            return self.reply(404, {"error": {"code": 404, "message": "No such upload session"}})
        # "bytes FIRST-LAST/TOTAL", or "bytes */TOTAL" to ask how much has arrived.
        m = re.fullmatch(r"bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)", self.headers.get("Content-Range", ""))
        if m is None:
            return self.reply(400, {"error": {"code": 400, "message": "Bad Content-Range"}})
        first, last, total = m.groups()
        received = session["data"]
        if first is not None:
            if int(first) != len(received) or int(last) - int(first) + 1 != len(data):
                return self.reply(400, {"error": {"code": 400, "message": "Chunk out of order"}})
            received += data
        if total == "*" or len(received) < int(total):
            headers = [("Range", "bytes=0-%d" % (len(received) - 1))] if received else []
            return self.reply(308, headers=headers)
        with open(os.path.join(folder, session["title"]), "wb") as f:
            f.write(received)
        file_id = secrets.token_hex(8)
        return self.reply(200, {"kind": "drive#file", "id": file_id, "title": session["title"],
                                "fileSize": str(len(received))})

    def log_message(self, fmt, *args):
        sys.stderr.write("%s\n" % (fmt % args))


server = ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
print("listening on %d" % server.server_address[1], flush=True)
server.serve_forever()
