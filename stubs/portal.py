#!/usr/bin/env python3
# STAND-IN, not the CALVEBEX support portal, its upload storage or its WebDAV server. One small HTTP server on
# 127.0.0.1 answering what `garsania collect-logs` sends (SupportUpload.cs, SE.Support.Upload.cs):
#   the portal (GARSANIA_SUPPORT_API_URL=http://127.0.0.1:<port>), every call a POST with X-Garsania-Voucher:
#     /support/log-uploads/check               the voucher check: ticketKey, voucherExpiresAt, maxBytes, partBytes
#     /support/log-uploads                     init: {filename,size,contentType,source} -> id, one link or part links
#     /support/log-uploads/<id>/links          fresh links for {partNumbers:[...]}
#     /support/log-uploads/<id>/complete       joins the stored parts, checks every part's and the whole size;
#                                              409 error.missingParts names the parts to send again
#     /support/log-uploads/<id>/abort          drops the upload and its parts
#   the storage: PUT /storage/<id>/<part>?expires=&sig=  (signed links; an expired one answers 403)
#   WebDAV (WEBDAV_BASE_URL=http://127.0.0.1:<port>/webdav), Basic auth with ticket:e-mail:
#     PROPFIND /webdav/ (Depth 0), PUT /webdav/<file>, HEAD /webdav/<file>
# Data folder (given on the command line):
#   vouchers.json  {"GSV-XXXX-XXXX-XXXX": {"ticketKey": "GSSD-1234", "expiresAt": "2031-01-01T00:00:00Z",
#                   "status": "active"|"revoked", "maxBytes": n, "partBytes": n, "expiresIn": seconds}}
#   tickets.json   {"GSSD-1234": "someone@example.com"}   (the WebDAV accounts)
# What it keeps: uploads/<id>/ (upload.json and the parts while open), received/<ticketKey>/<file> (completed
# portal uploads), webdav/<ticket>/<file> (WebDAV uploads).
# Start: python3 stubs/portal.py --port 8082 --data DIR   (--port 0 picks a free port; the first line on stdout
# is "listening on http://127.0.0.1:<port>"). Python 3 standard library only.
import argparse, base64, datetime, hashlib, hmac, json, os, re, secrets, shutil, sys, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEFAULT_MAX = 5 * 1024 ** 3
DEFAULT_PART = 16 * 1024 ** 2


def load(path, default):
    if not os.path.isfile(path):
        return default
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f)


def save(path, obj):
    tmp = path + ".tmp"
    with open(tmp, "w") as f:
        json.dump(obj, f, indent=1)
    os.replace(tmp, path)


def iso_time(s):
    try:
        return datetime.datetime.strptime(s, "%Y-%m-%dT%H:%M:%SZ").replace(tzinfo=datetime.timezone.utc).timestamp()
    except (TypeError, ValueError):
        return None


def safe_name(name):
    name = os.path.basename((name or "").replace("\\", "/"))
    return re.sub(r"[\x00-\x1f]", "", name)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "portal-stand-in/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s -> %s\n" % (self.command, self.path, args[1] if len(args) > 1 else ""))

    # ---- plumbing
    def send(self, status, body=None, headers=None, ctype="application/json; charset=utf-8", length=None):
        raw = b"" if body is None else body if isinstance(body, bytes) else json.dumps(body).encode("utf-8")
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if body is not None:
            self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(raw) if length is None else length))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(raw)

    def error(self, status, code, message, **extra):
        e = {"code": code, "message": message}
        e.update(extra)
        self.send(status, {"error": e})

    def body_to(self, fh):
        """Reads the request body (Content-Length or chunked) into fh; returns the byte count."""
        if "chunked" not in (self.headers.get("Transfer-Encoding") or "").lower():
            return self.copy_to(fh, int(self.headers.get("Content-Length") or 0))
        n = 0
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                    pass
                return n
            n += self.copy_to(fh, size)
            self.rfile.readline()

    def copy_to(self, fh, size):
        """Copies exactly size bytes of the request body into fh."""
        left = size
        while left:
            chunk = self.rfile.read(min(left, 1 << 16))
            if not chunk:
                raise IOError("body cut short")
            fh.write(chunk)
            left -= len(chunk)
        return size

    def json_body(self):
        import io
        buf = io.BytesIO()
        self.body_to(buf)
        try:
            v = json.loads(buf.getvalue().decode("utf-8") or "{}")
            return v if isinstance(v, dict) else None
        except ValueError:
            return None

    @property
    def data(self):
        return self.server.data

    # ---- routing
    def parts(self):
        u = urllib.parse.urlsplit(self.path)
        return [urllib.parse.unquote(p) for p in u.path.split("/") if p], urllib.parse.parse_qs(u.query)

    def do_POST(self):
        p, _ = self.parts()
        if p[:2] != ["support", "log-uploads"]:
            return self.error(404, "NOT_FOUND", "Not Found")
        body = self.json_body()
        if body is None:
            return self.error(400, "BAD_REQUEST", "The body is not a JSON object.")
        with self.server.lock:
            v = self.voucher()
            if v is None:
                return
            if p == ["support", "log-uploads", "check"]:
                return self.send(200, {"ticketKey": v["ticketKey"], "voucherExpiresAt": v.get("expiresAt", ""),
                                       "maxBytes": v.get("maxBytes", DEFAULT_MAX), "partBytes": v.get("partBytes", DEFAULT_PART)})
            if len(p) == 2:
                return self.init(v, body)
            if len(p) == 4 and p[3] in ("links", "complete", "abort"):
                up = self.upload(p[2], v)
                if up is None:
                    return
                return getattr(self, p[3])(up, body)
        return self.error(404, "NOT_FOUND", "Not Found")

    def voucher(self):
        key = (self.headers.get("X-Garsania-Voucher") or "").strip().upper()
        vouchers = {k.upper(): x for k, x in load(os.path.join(self.data, "vouchers.json"), {}).items()}
        v = vouchers.get(key)
        if not key or v is None or v.get("status") == "revoked":
            self.error(401, "VOUCHER_INVALID", "Unknown or revoked voucher.")
            return None
        exp = iso_time(v.get("expiresAt"))
        if v.get("status") == "expired" or (exp is not None and exp < time.time()):
            self.error(410, "VOUCHER_EXPIRED", "The voucher has expired.")
            return None
        v = dict(v)
        v["key"] = key
        return v

    def dir_of(self, uid):
        return os.path.join(self.data, "uploads", uid)

    def upload(self, uid, v):
        meta = load(os.path.join(self.dir_of(uid), "upload.json"), None) if re.match(r"^[0-9a-f]{32}$", uid) else None
        if meta is None or meta["voucher"] != v["key"]:
            self.error(404, "UPLOAD_NOT_FOUND", "No such upload.")
            return None
        if meta["state"] != "open":
            self.error(409, "UPLOAD_" + meta["state"].upper(), "The upload is " + meta["state"] + ".")
            return None
        return meta

    def link(self, meta, part):
        exp = int(time.time()) + meta["expiresIn"]
        sig = hmac.new(self.server.secret, ("%s/%d/%d" % (meta["id"], part, exp)).encode(), hashlib.sha256).hexdigest()
        return "http://%s/storage/%s/%d?expires=%d&sig=%s" % (self.headers.get("Host"), meta["id"], part, exp, sig)

    def links_body(self, meta, parts):
        if meta["single"]:
            return {"single": {"url": self.link(meta, 1), "headers": {"Content-Type": "application/zip"}}}
        return {"headers": {}, "parts": [{"partNumber": n, "url": self.link(meta, n)} for n in parts]}

    def init(self, v, body):
        name, size = safe_name(body.get("filename")), body.get("size")
        errors = {}
        if not name:
            errors["filename"] = "required"
        if not isinstance(size, int) or size <= 0:
            errors["size"] = "must be a positive number of bytes"
        if errors:
            return self.error(400, "VALIDATION_FAILED", "Invalid request.", fieldErrors=errors)
        max_bytes = v.get("maxBytes", DEFAULT_MAX)
        if size > max_bytes:
            return self.error(413, "TOO_LARGE", "The file is too large.", maxBytes=max_bytes)
        part = v.get("partBytes", DEFAULT_PART)
        meta = {"id": secrets.token_hex(16), "voucher": v["key"], "ticketKey": v["ticketKey"], "filename": name, "size": size,
                "partSize": part, "parts": (size + part - 1) // part, "single": size <= part, "state": "open",
                "expiresIn": int(v.get("expiresIn", 3600)), "source": body.get("source") or {}}
        os.makedirs(self.dir_of(meta["id"]))
        save(os.path.join(self.dir_of(meta["id"]), "upload.json"), meta)
        reply = {"id": meta["id"], "ticketKey": meta["ticketKey"], "expiresIn": meta["expiresIn"]}
        if meta["single"]:
            reply.update(self.links_body(meta, [1]))
        else:
            m = self.links_body(meta, range(1, meta["parts"] + 1))
            m["partSize"] = part
            reply["multipart"] = m
        return self.send(201, reply)

    def links(self, meta, body):
        wanted = body.get("partNumbers") or [1]
        if not all(isinstance(n, int) and 1 <= n <= meta["parts"] for n in wanted):
            return self.error(400, "VALIDATION_FAILED", "Invalid part numbers.", fieldErrors={"partNumbers": "out of range"})
        reply = self.links_body(meta, wanted)
        reply["expiresIn"] = meta["expiresIn"]
        return self.send(200, reply)

    def expected(self, meta, n):
        return meta["size"] if meta["single"] else min(meta["partSize"], meta["size"] - (n - 1) * meta["partSize"])

    def complete(self, meta, body):
        d = self.dir_of(meta["id"])
        missing = [n for n in range(1, meta["parts"] + 1)
                   if not os.path.isfile(os.path.join(d, "part-%d" % n)) or os.path.getsize(os.path.join(d, "part-%d" % n)) != self.expected(meta, n)]
        if missing:
            return self.error(409, "PARTS_MISSING", "Some parts are missing or incomplete.", missingParts=missing)
        target_dir = os.path.join(self.data, "received", meta["ticketKey"])
        os.makedirs(target_dir, exist_ok=True)
        target = os.path.join(target_dir, meta["filename"])
        with open(target, "wb") as w:
            for n in range(1, meta["parts"] + 1):
                with open(os.path.join(d, "part-%d" % n), "rb") as r:
                    shutil.copyfileobj(r, w)
        assembled = os.path.getsize(target)
        meta["state"] = "complete"
        for n in range(1, meta["parts"] + 1):
            os.remove(os.path.join(d, "part-%d" % n))
        save(os.path.join(d, "upload.json"), meta)
        return self.send(200, {"id": meta["id"], "ticketKey": meta["ticketKey"], "size": assembled, "verified": assembled == meta["size"]})

    def abort(self, meta, body):
        d = self.dir_of(meta["id"])
        for f in os.listdir(d):
            if f.startswith("part-"):
                os.remove(os.path.join(d, f))
        meta["state"] = "aborted"
        save(os.path.join(d, "upload.json"), meta)
        return self.send(200, {"id": meta["id"], "aborted": True})

    # ---- storage and WebDAV
    def do_PUT(self):
        p, q = self.parts()
        if len(p) == 3 and p[0] == "storage":
            return self.storage(p[1], p[2], q)
        if p[:1] == ["webdav"] and len(p) == 2:
            account = self.dav_account()
            if account is None:
                return
            folder = os.path.join(self.data, "webdav", account)
            os.makedirs(folder, exist_ok=True)
            target = os.path.join(folder, safe_name(p[1]))
            existed = os.path.exists(target)
            with open(target + ".part", "wb") as fh:
                self.body_to(fh)
            os.replace(target + ".part", target)
            return self.send(204 if existed else 201)
        self.drain()
        return self.error(404, "NOT_FOUND", "Not Found")

    def drain(self):
        import io
        try:
            self.body_to(io.BytesIO())
        except (IOError, ValueError):
            pass

    def storage(self, uid, part, q):
        try:
            n, exp = int(part), int((q.get("expires") or ["0"])[0])
        except ValueError:
            self.drain()
            return self.send(400, b"bad link", ctype="text/plain")
        sig = hmac.new(self.server.secret, ("%s/%d/%d" % (uid, n, exp)).encode(), hashlib.sha256).hexdigest()
        if not hmac.compare_digest(sig, (q.get("sig") or [""])[0]) or exp < time.time():
            self.drain()
            return self.send(403, b"<Error><Code>AccessDenied</Code><Message>Request has expired or the signature does not match</Message></Error>",
                             ctype="application/xml")
        with self.server.lock:
            meta = load(os.path.join(self.dir_of(uid), "upload.json"), None) if re.match(r"^[0-9a-f]{32}$", uid) else None
        if meta is None or meta["state"] != "open" or not 1 <= n <= meta["parts"]:
            self.drain()
            return self.send(404, b"<Error><Code>NoSuchUpload</Code></Error>", ctype="application/xml")
        path = os.path.join(self.dir_of(uid), "part-%d" % n)
        with open(path + ".tmp", "wb") as fh:
            got = self.body_to(fh)
        os.replace(path + ".tmp", path)
        return self.send(200, headers={"ETag": '"%s"' % hashlib.md5(open(path, "rb").read()).hexdigest(), "X-Received-Bytes": str(got)})

    def dav_account(self):
        auth = self.headers.get("Authorization") or ""
        ticket = email = ""
        if auth.startswith("Basic "):
            try:
                ticket, _, email = base64.b64decode(auth[6:]).decode("utf-8").partition(":")
            except ValueError:
                pass
        accounts = {k.upper(): (x or "").lower() for k, x in load(os.path.join(self.data, "tickets.json"), {}).items()}
        if not ticket or accounts.get(ticket.upper()) != email.lower():
            self.drain()
            self.send(401, b"Unauthorized", headers={"WWW-Authenticate": 'Basic realm="support upload"'}, ctype="text/plain")
            return None
        return ticket.upper()

    def do_PROPFIND(self):
        p, _ = self.parts()
        account = self.dav_account()
        if account is None:
            return
        self.drain()
        if p != ["webdav"]:
            return self.send(404, b"Not Found", ctype="text/plain")
        xml = ('<?xml version="1.0" encoding="utf-8"?><d:multistatus xmlns:d="DAV:"><d:response><d:href>/webdav/</d:href>'
               '<d:propstat><d:prop><d:resourcetype><d:collection/></d:resourcetype></d:prop><d:status>HTTP/1.1 200 OK</d:status>'
               '</d:propstat></d:response></d:multistatus>').encode()
        return self.send(207, xml, ctype='application/xml; charset="utf-8"')

    def do_HEAD(self):
        p, _ = self.parts()
        if p[:1] != ["webdav"] or len(p) != 2:
            return self.send(404)
        account = self.dav_account()
        if account is None:
            return
        path = os.path.join(self.data, "webdav", account, safe_name(p[1]))
        if not os.path.isfile(path):
            return self.send(404)
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(os.path.getsize(path)))
        self.end_headers()

    def do_GET(self):
        return self.error(405, "METHOD_NOT_ALLOWED", "Method not allowed.")


def main():
    ap = argparse.ArgumentParser(description="Support portal and WebDAV stand-in")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--data", required=True)
    a = ap.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.daemon_threads = True
    srv.data = os.path.abspath(a.data)
    srv.secret = secrets.token_bytes(32)
    srv.lock = threading.Lock()
    os.makedirs(srv.data, exist_ok=True)
    print("listening on http://127.0.0.1:%d" % srv.server_port, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
