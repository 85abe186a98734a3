#!/usr/bin/env python3
# STAND-IN, not the CALVEBEX update catalog nor Docker Hub. One small HTTP server on 127.0.0.1 that answers
# what Garsania's update and self-update ask of both (UpdateCatalog.cs, UpdateTags.cs, SelfUpdateEngine.cs),
# from the data files in the folder given on the command line, read afresh on every request:
#   GET /images/<name>                  <data>/images/<name>.json          (the image's channel bounds)
#   GET /agent/<name>/version           <data>/agent/<name>.json           (an app's version entry, the
#                                                                           self-update catalog too)
#   GET /offline-artifacts              <data>/offline-artifacts.json      (the list of releases)
#   while <data>/maintenance.json exists, those three answer 503 {"code":"MAINTENANCE_MODE","message":...}
#   GET /v2/repositories/<ns>/<repo>/tags/<tag>                 one tag of <data>/hub/<ns>/<repo>.json
#   GET /v2/repositories/<ns>/<repo>/tags?page_size=&page=&name= the paged tag list, with absolute next links
# A hub file is a JSON list of tag objects ({"name": ..., "full_size": ..., "last_updated": ...}), newest
# first, or an object with such a list in "results". A missing file answers 404.
# Start: python3 stubs/catalog.py --port 8081 --data DIR   (--port 0 picks a free port; the first line on
# stdout is "listening on http://127.0.0.1:<port>"). Python 3 standard library only.
import argparse, json, os, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def load(path):
    if not os.path.isfile(path):
        return None
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f)


def hub_tags(data):
    rows = data.get("results", []) if isinstance(data, dict) else data
    return [r for r in rows if isinstance(r, dict)]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "catalog-stand-in/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))

    def reply(self, status, body):
        raw = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(raw)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        data = self.server.data
        url = urllib.parse.urlsplit(self.path)
        parts = [urllib.parse.unquote(p) for p in url.path.split("/") if p]
        if any(p in (".", "..") or "/" in p or "\\" in p for p in parts):
            return self.reply(400, {"message": "bad path"})
        query = urllib.parse.parse_qs(url.query)
        if parts[:2] == ["v2", "repositories"] and len(parts) >= 5 and parts[4] == "tags":
            return self.hub(parts[2], parts[3], parts[5] if len(parts) == 6 else None, query, len(parts))
        catalog = None
        if len(parts) == 2 and parts[0] == "images":
            catalog = os.path.join(data, "images", parts[1] + ".json")
        elif len(parts) == 3 and parts[0] == "agent" and parts[2] == "version":
            catalog = os.path.join(data, "agent", parts[1] + ".json")
        elif parts == ["offline-artifacts"]:
            catalog = os.path.join(data, "offline-artifacts.json")
        if catalog is None:
            return self.reply(404, {"message": "Not Found"})
        maintenance = load(os.path.join(data, "maintenance.json"))
        if maintenance is not None:
            return self.reply(503, {"code": "MAINTENANCE_MODE", "message": (maintenance or {}).get("message", "")})
        body = load(catalog)
        if body is None:
            return self.reply(404, {"message": "Not Found", "path": url.path})
        return self.reply(200, body)

    def hub(self, ns, repo, tag, query, n):
        if n > 6:
            return self.reply(404, {"message": "Not Found"})
        data = load(os.path.join(self.server.data, "hub", ns, repo + ".json"))
        if data is None:
            return self.reply(404, {"message": "object not found", "errinfo": {}})
        tags = hub_tags(data)
        if tag is not None:
            hit = [t for t in tags if t.get("name") == tag]
            if not hit:
                return self.reply(404, {"message": "httperror 404: tag '%s' not found" % tag, "errinfo": {"namespace": ns, "repository": repo, "tag": tag}})
            return self.reply(200, hit[0])
        name = (query.get("name") or [""])[0]
        if name:
            tags = [t for t in tags if name in (t.get("name") or "")]
        try:
            size = max(1, min(100, int((query.get("page_size") or ["10"])[0])))
            page = max(1, int((query.get("page") or ["1"])[0]))
        except ValueError:
            return self.reply(400, {"message": "invalid page"})
        start = (page - 1) * size
        if start >= len(tags) and page > 1:
            return self.reply(404, {"message": "httperror 404: page not found", "errinfo": {}})

        def link(p):
            q = {"page_size": size, "page": p}
            if name:
                q["name"] = name
            return "http://%s/v2/repositories/%s/%s/tags?%s" % (self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port,
                                                               urllib.parse.quote(ns), urllib.parse.quote(repo), urllib.parse.urlencode(q))

        return self.reply(200, {"count": len(tags), "next": link(page + 1) if start + size < len(tags) else None,
                                "previous": link(page - 1) if page > 1 else None, "results": tags[start:start + size]})


def main():
    ap = argparse.ArgumentParser(description="Update catalog and Docker Hub stand-in")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--data", required=True)
    a = ap.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.daemon_threads = True
    srv.data = os.path.abspath(a.data)
    print("listening on http://127.0.0.1:%d" % srv.server_port, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
