#!/usr/bin/env python3
# Stand-in for the program's licence and web site server: a small local web server (python3 http.server).
# Licence requests are always refused; the update feed describes the newest file in DIR/updates and serves it;
# support reports are recorded in DIR/support; "/" and "/buy" are plain pages.
# Under /hub/ a model-hub-like API answers from the GGUF files in DIR/hub/OWNER/NAME/ (search, file tree, downloads with Range);
# /catalog lists those repositories (and DIR/tools) as the model shop's catalog, never licensed;
# /releases.json lists a zip of stubs/llama (served at /pkg/llama-stub-linux-x64.zip).
# Start: site.py [--port N] [--dir DIR] [--support ADDRESS]   (port 0 picks a free one; the first line printed names the address)
# Extend by adding a handler to ROUTES.
import argparse, hashlib, html, io, json, os, re, subprocess, sys, time, urllib.parse, zipfile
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


SUMS, GOT, EXPIRE, PKG = {}, {}, set(), {}


def sha256(p):
    st = os.stat(p)
    k = (p, st.st_size, st.st_mtime)
    if k not in SUMS:
        h = hashlib.sha256()
        with open(p, "rb") as fh:
            for b in iter(lambda: fh.read(1 << 20), b""):
                h.update(b)
        SUMS[k] = h.hexdigest()
    return SUMS[k]


def hubdir():
    d = os.path.join(A.dir, "hub")
    os.makedirs(d, exist_ok=True)
    return d


def repos():
    d = hubdir()
    return sorted(o + "/" + n for o in os.listdir(d) if os.path.isdir(os.path.join(d, o))
                  for n in os.listdir(os.path.join(d, o)) if os.path.isdir(os.path.join(d, o, n)))


def files(repo):
    root = os.path.join(hubdir(), repo)
    return sorted(os.path.relpath(os.path.join(r, f), root).replace(os.sep, "/") for r, _, fs in os.walk(root) for f in fs)


def when(t):
    return time.strftime("%Y-%m-%dT%H:%M:%S.000Z", time.gmtime(t))


def search(q):
    out = []
    for r in repos():
        if q.get("search", "").lower() not in r.lower():
            continue
        fs = [os.path.join(hubdir(), r, f) for f in files(r)]
        out.append({"id": r, "modelId": r, "downloads": GOT.get(r, 0), "likes": 0, "tags": ["gguf"] if any(f.endswith(".gguf") for f in fs) else [],
                    "lastModified": when(max([os.path.getmtime(f) for f in fs] or [os.path.getmtime(os.path.join(hubdir(), r))]))})
    out.sort(key=lambda x: -x["downloads"])
    return out[:int(q.get("limit") or 50)]


def hub(h, q, body):
    # /hub/api/models?search=Q · /hub/api/models/OWNER/NAME/tree/REV[/PATH] · /hub/OWNER/NAME/resolve/REV/PATH · /hub/expire-once?file=OWNER/NAME/PATH
    p = urllib.parse.unquote(h.path.split("?")[0][len("/hub/"):]).split("/")
    if p == ["api", "models"]:
        return 200, "application/json", json.dumps(search(q))
    if p == ["expire-once"]:
        EXPIRE.add(q.get("file", ""))
        return 200, "text/plain", "the next download of %s answers 410 Gone" % q.get("file", "")
    tree = p[:2] == ["api", "models"] and len(p) >= 6 and p[4] == "tree"
    res = not tree and len(p) >= 5 and p[2] == "resolve"
    if not tree and not res:
        return 404, "application/json", json.dumps({"error": "no such page on the hub stand-in"})
    repo = "/".join(p[2:4] if tree else p[0:2])
    if ".." in p or repo not in repos():
        return 404, "application/json", json.dumps({"error": "Repository not found"})
    if tree:
        sub = "/".join(p[6:])
        fs = [f for f in files(repo) if f.startswith(sub)]
        return 200, "application/json", json.dumps([{"type": "file", "path": f, "size": os.path.getsize(os.path.join(hubdir(), repo, f)),
                                                     "lfs": {"oid": sha256(os.path.join(hubdir(), repo, f)), "size": os.path.getsize(os.path.join(hubdir(), repo, f)), "pointerSize": 134}} for f in fs])
    name = "/".join(p[4:])
    f = os.path.join(hubdir(), repo, name)
    if not os.path.isfile(f):
        return 404, "application/json", json.dumps({"error": "Entry not found"})
    if repo + "/" + name in EXPIRE:
        EXPIRE.discard(repo + "/" + name)
        return 410, "text/plain", "link expired"
    size, rg = os.path.getsize(f), re.match(r"bytes=(\d+)-(\d*)$", h.headers.get("Range", ""))
    a, b = (int(rg.group(1)), min(size - 1, int(rg.group(2) or size - 1))) if rg else (0, size - 1)
    if rg and a >= size:
        return 416, "text/plain", "range not satisfiable", {"Content-Range": "bytes */%d" % size}
    with open(f, "rb") as fh:
        fh.seek(a)
        data = fh.read(b - a + 1)
    if a == 0:
        GOT[repo] = GOT.get(repo, 0) + 1
    hd = {"Accept-Ranges": "bytes"}
    if rg:
        hd["Content-Range"] = "bytes %d-%d/%d" % (a, b, size)
    return (206 if rg else 200), "application/octet-stream", data, hd


def catalog(h, q, body):
    try:
        r = dict(q, **json.loads(body or b"{}"))
    except ValueError:
        r = dict(q)
    hb = base(h) + "/hub"
    if r.get("what") == "tools":
        d = os.path.join(A.dir, "tools")
        os.makedirs(d, exist_ok=True)
        ms = [{"id": i + 1, "name": os.path.splitext(f)[0], "summary": "", "size": os.path.getsize(os.path.join(d, f)),
               "files": [{"name": f, "url": base(h) + "/tools/" + urllib.parse.quote(f), "sha256": sha256(os.path.join(d, f)), "size": os.path.getsize(os.path.join(d, f))}]}
              for i, f in enumerate(sorted(os.listdir(d))) if os.path.isfile(os.path.join(d, f))]
    else:
        ms = []
        for i, rp in enumerate(repos()):
            fs = [f for f in files(rp) if f.endswith(".gguf")]
            full = [os.path.join(hubdir(), rp, f) for f in fs]
            ms.append({"id": i + 1, "name": rp.split("/")[1], "summary": "%d GGUF files on the model hub" % len(fs), "hf_url": hb + "/" + rp,
                       "size": sum(os.path.getsize(x) for x in full),
                       "files": [{"name": f, "url": hb + "/" + rp + "/resolve/main/" + urllib.parse.quote(f), "sha256": sha256(x), "size": os.path.getsize(x)} for f, x in zip(fs, full)]})
    msg = ("key %s: no licence is sold here (local stand-in); " % r["key"] if r.get("key") else "") + "the models come from the model hub."
    return 200, "application/json", json.dumps({"ok": True, "licensed": False, "message": msg, "hf_browse": hb, "models": ms})


def tool(h, q, body):
    p = os.path.join(A.dir, "tools", os.path.basename(urllib.parse.unquote(h.path.split("?")[0][len("/tools/"):])))
    if not os.path.isfile(p):
        return 404, "text/plain", "no such file"
    with open(p, "rb") as fh:
        return 200, "application/octet-stream", fh.read()


def package():
    d = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "llama")
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for f in sorted(os.listdir(d)):
            if os.path.isfile(os.path.join(d, f)):
                zi = zipfile.ZipInfo("llama-stub/" + f, time.gmtime(os.path.getmtime(os.path.join(d, f)))[:6])
                zi.external_attr, zi.compress_type = (os.stat(os.path.join(d, f)).st_mode & 0xFFFF) << 16, zipfile.ZIP_DEFLATED
                z.writestr(zi, open(os.path.join(d, f), "rb").read())
    try:
        v = re.search(r"version: (\d+)", subprocess.run(["sh", os.path.join(d, "llama-server"), "--version"], capture_output=True, text=True, timeout=10).stderr).group(1)
    except Exception:
        v = "0"
    PKG["zip"] = buf.getvalue()
    PKG["list"] = {"name": "llama-stub-linux-x64", "use": "server", "backend": "cpu", "os": "linux", "arch": "x64", "version": "b" + v,
                   "url": "pkg/llama-stub-linux-x64.zip", "size": len(PKG["zip"]), "sha256": hashlib.sha256(PKG["zip"]).hexdigest()}


def releases(h, q, body):
    return 200, "application/json", json.dumps({"packages": [PKG["list"]]})


def pkg(h, q, body):
    if h.path.split("?")[0] != "/pkg/llama-stub-linux-x64.zip":
        return 404, "text/plain", "no such package"
    return 200, "application/zip", PKG["zip"]


# (method, path or path prefix ending in "/") -> handler(request, query, body) -> (status, type, content)
ROUTES = {
    ("GET", "/"): index,
    ("GET", "/buy"): buy,
    ("POST", "/licence"): licence,
    ("GET", "/update"): update,
    ("GET", "/updates/"): download,
    ("GET", "/support"): support,
    ("POST", "/support"): support,
    ("GET", "/hub/"): hub,
    ("GET", "/catalog"): catalog,
    ("POST", "/catalog"): catalog,
    ("GET", "/tools/"): tool,
    ("GET", "/releases.json"): releases,
    ("GET", "/pkg/"): pkg,
}


class H(BaseHTTPRequestHandler):
    def go(self, method):
        path, _, query = self.path.partition("?")
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n) if n else b""
        fn = ROUTES.get((method, path)) or next((f for (m, p), f in ROUTES.items() if m == method and p.endswith("/") and p != "/" and path.startswith(p)), None)
        if fn:
            code, ct, out, *hd = fn(self, {k: v[0] for k, v in urllib.parse.parse_qs(query).items()}, body)
        else:
            code, ct, out, hd = 404, "text/html", "<h1>Not found</h1><p>%s: no such page on the local stand-in.</p>" % html.escape(path), []
        out = out.encode("utf-8") if isinstance(out, str) else out
        self.send_response(code)
        self.send_header("Content-Type", ct + ("; charset=utf-8" if ct.startswith("text") or "json" in ct else ""))
        self.send_header("Content-Length", str(len(out)))
        for k, v in (hd[0] if hd else {}).items():
            self.send_header(k, v)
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
    package()
    s = ThreadingHTTPServer(("127.0.0.1", A.port), H)
    print("http://127.0.0.1:%d" % s.server_address[1], flush=True)
    s.serve_forever()
