# A stand-in for WeChat's jscode2session server (GET /sns/jscode2session), for local runs and tests.
# openid and session_key are derived from the code sent, so the same code always gives the same session.
import base64
import hashlib
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

CODE_PATTERN = re.compile(r"[A-Za-z0-9_-]{1,128}")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/sns/jscode2session":
            self.answer(404, {"errcode": 404, "errmsg": "not found"})
            return
        code = parse_qs(url.query).get("js_code", [""])[0]
        if not CODE_PATTERN.fullmatch(code):
            self.answer(200, {"errcode": 40029, "errmsg": "invalid code"})
            return
        digest = hashlib.sha256(code.encode()).digest()
        self.answer(200, {
            "openid": "o" + hashlib.sha256(b"openid:" + code.encode()).hexdigest()[:27],
            "session_key": base64.b64encode(digest[:16]).decode(),
        })

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5055
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
