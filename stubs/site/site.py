#!/usr/bin/env python3
# Stand-in for the program's licence and web site server: a small local web server (python3 http.server).
# Licence requests are always refused; the update feed describes the newest file in DIR/updates and serves it;
# support reports are recorded in DIR/support; "/" and "/buy" are plain pages.
# Start: site.py [--port N] [--dir DIR] [--support ADDRESS]   (port 0 picks a free one; the first line printed names the address)
# Extend by adding a handler to ROUTES.
import argparse, hashlib, html, json, os, re, sys, time, urllib.parse
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

A = None


def base(h):
    return "http://" + (h.headers.get("Host") or "%s:%d" % h.server.server_address[:2])


def updates():
    d = os.path.join(A.dir, "updates")
    os.makedirs(d, exist_ok=True)
    return d


def index(h, q, body):
    rows = "".join("<li>%s %s</li>" % (m, html.escape(p)) for (m, p) in ROUTES)
    return 200, "text/html", "<h1>Local site stand-in</h1><p>No licence is sold here.</p><ul>%s</ul>" % rows


def buy(h, q, body):
    return 200, "text/html", "<h1>Buy a licence</h1><p>No licence is sold here: this is a local stand-in, every key is refused.</p>"


def licence(h, q, body):
    try:
        r = json.loads(body or b"{}")
    except ValueError:
        r = {}
    key, action = str(r.get("key", "")), str(r.get("action", ""))
    what = ("key " + key) if key else "an empty key"
    msg = "No licence is sold here (local stand-in): %s refused for %s on %s." % (what, action or "no action", r.get("name") or "an unnamed machine")
    return 200, "application/json", json.dumps({"ok": False, "definite": True, "token": "", "message": msg,
                                                "notice": "", "warning": "", "buy": base(h) + "/buy"})


def newest():
    d = updates()
    fs = [f for f in os.listdir(d) if not f.endswith(".txt") and os.path.isfile(os.path.join(d, f))]
    return max(fs, key=lambda f: os.path.getmtime(os.path.join(d, f))) if fs else None


def update(h, q, body):
    f = newest()
    if not f:
        return 404, "application/json", json.dumps({"error": "no program file in " + updates()})
    p = os.path.join(updates(), f)
    m = re.search(r"(\d+(?:\.\d+)+)", f)
    notes = os.path.splitext(p)[0] + ".txt"
    with open(p, "rb") as fh:
        sha = hashlib.sha256(fh.read()).hexdigest()
    return 200, "application/json", json.dumps({
        "version": m.group(1) if m else "0", "size": os.path.getsize(p), "sha256": sha,
        "url": base(h) + "/updates/" + urllib.parse.quote(f),
        "notes": open(notes, encoding="utf-8").read() if os.path.exists(notes) else "",
        "support": A.support})


def download(h, q, body):
    p = os.path.join(updates(), os.path.basename(urllib.parse.unquote(h.path.split("?")[0][len("/updates/"):])))
    if not os.path.isfile(p):
        return 404, "text/plain", "no such file"
    with open(p, "rb") as fh:
        return 200, "application/octet-stream", fh.read()


def support(h, q, body):
    f = dict(q)
    ct = h.headers.get("Content-Type", "")
    if body and "json" in ct:
        f.update(json.loads(body))
    elif body:
        f.update({k: v[0] for k, v in urllib.parse.parse_qs(body.decode("utf-8", "replace")).items()})
    subj, text = str(f.get("subject", "")).strip(), str(f.get("body", "")).strip()
    if not subj and not text:
        return 400, "application/json", json.dumps({"ok": False, "error": "empty report"})
    d = os.path.join(A.dir, "support")
    os.makedirs(d, exist_ok=True)
    n = len(os.listdir(d)) + 1
    p = os.path.join(d, "%s-%03d.txt" % (time.strftime("%Y%m%d-%H%M%S"), n))
    with open(p, "w", encoding="utf-8") as fh:
        fh.write("Subject: %s\n\n%s\n" % (subj, text))
    return 200, "application/json", json.dumps({"ok": True, "id": n, "message": "report %d recorded" % n})


# (method, path or path prefix ending in "/") -> handler(request, query, body) -> (status, type, content)
ROUTES = {
    ("GET", "/"): index,
    ("GET", "/buy"): buy,
    ("POST", "/licence"): licence,
    ("GET", "/update"): update,
    ("GET", "/updates/"): download,
    ("GET", "/support"): support,
    ("POST", "/support"): support,
}


class H(BaseHTTPRequestHandler):
    def go(self, method):
        path, _, query = self.path.partition("?")
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n) if n else b""
        fn = ROUTES.get((method, path)) or next((f for (m, p), f in ROUTES.items() if m == method and p.endswith("/") and p != "/" and path.startswith(p)), None)
        if fn:
            code, ct, out = fn(self, {k: v[0] for k, v in urllib.parse.parse_qs(query).items()}, body)
        else:
            code, ct, out = 404, "text/html", "<h1>Not found</h1><p>%s: no such page on the local stand-in.</p>" % html.escape(path)
        out = out.encode("utf-8") if isinstance(out, str) else out
        self.send_response(code)
        self.send_header("Content-Type", ct + ("; charset=utf-8" if ct.startswith("text") or "json" in ct else ""))
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def do_GET(self):
        self.go("GET")

    def do_POST(self):
        self.go("POST")

    def log_message(self, fmt, *args):
        sys.stderr.write("site: " + fmt % args + "\n")


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--dir", default=os.path.join(os.path.expanduser("~"), ".cache", "modelhost-site"))
    ap.add_argument("--support", default="support@localhost")
    A = ap.parse_args()
    os.makedirs(A.dir, exist_ok=True)
    s = ThreadingHTTPServer(("127.0.0.1", A.port), H)
    print("http://127.0.0.1:%d" % s.server_address[1], flush=True)
    s.serve_forever()
