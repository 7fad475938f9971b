#!/usr/bin/env python3
"""Stand-in for the SendGrid mail API.

Accepts POST /v3/mail/send with a bearer key, as SendGridClient sends it, answers 202, and keeps
each mail in a folder of its own under OUTBOX: mail.json as received, and every attachment decoded
under its file name, so that a person can open them.

    python3 mail_server.py PORT OUTBOX        e.g. mail_server.py 5025 out/mail
"""
import base64, json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OUTBOX = sys.argv[2] if len(sys.argv) > 2 else "mail"


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/v3/mail/send":
            return self.reply(404, {"errors": [{"message": "not found"}]})
        if not self.headers.get("Authorization", "").startswith("Bearer "):
            return self.reply(401, {"errors": [{"message": "authorization required"}]})
        mail = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        folder = os.path.join(OUTBOX, time.strftime("%Y%m%d-%H%M%S-") + str(time.time_ns() % 1_000_000))
        os.makedirs(folder)
        with open(os.path.join(folder, "mail.json"), "w") as f:
            json.dump(mail, f, indent=2)
        for attachment in mail.get("attachments", []):
            name = os.path.basename(attachment.get("filename", "attachment"))
            with open(os.path.join(folder, name), "wb") as f:
                f.write(base64.b64decode(attachment["content"]))
        print(f"mail kept in {folder}", flush=True)
        self.reply(202, None)

    def reply(self, status, body):
        self.send_response(status)
        data = json.dumps(body).encode() if body is not None else b""
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    os.makedirs(OUTBOX, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
