#!/usr/bin/env python3
"""Local stand-in for the Desktop Pets website (zennevel.software).

It does the site's part for the program (PetLibrary.cs, SiteAccount.cs, AppUpdates.cs) from a data
folder: the pet catalog and its downloads, the account (sign-in, emailed codes, sign-out, who am I),
pets sent for review, and the app's releases and their downloads.

Run:   python3 site.py PORT DATA_FOLDER        (PORT 0 = any free port)
The first line printed is the port it listens on (127.0.0.1 only). Point the program at it with the
setting library_url = http://127.0.0.1:PORT/pets/library.json (the file library_url in the pet's
folder); every other call uses the origin of that URL.

Data folder:
  pets/*.petpkg      the catalog; id, name, version, author, description come from each package's
                     package.json (as the program reads them), sha1 and size from the file, the
                     preview from its preview.png. Two files with one id: the higher version wins.
  catalog.json       optional: {"<id>": {"category": "animals", "official": false}, ...}; "damaged": true
                     sends that pet's package with one byte changed, as a transfer gone wrong
  accounts.json      [{"id": 1, "name": "Ann", "email": "ann@example.com", "password": "pw",
                       "code": true}, ...]  ("code": true = sign-in asks for an emailed code)
  mailbox.txt        written here: one line "<email> <code>" per code that would have been mailed
  sessions.json      written here: the tokens handed out, token -> account id
  review/            written here: pets sent for review, <id>.petpkg (the latest one sent wins)
  releases.json      optional: [{"version": "1.5.0", "file": "Desktop Pets Setup 1.5.0.exe",
                       "notes": ["..."], "critical": false, "published_at": "2025-01-31",
                       "platform": "windows"}, ...]; the files sit in releases/, and their
                     sha256 and size are computed.
A pet sent for review whose id or pet files (all but package.json and preview.png) match a catalog
package answers 409 with code in_library. Errors answer {"detail": sentence, "code": word}.
"""
import hashlib, html, io, json, os, re, secrets, sys, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit, parse_qs

DATA = ""
LOCK = threading.Lock()
CHALLENGES = {}          # challenge -> {"email", "code", "tries", "until"}
MAX_UPLOAD = 25 * 1024 * 1024


def path(*parts):
    return os.path.join(DATA, *parts)


def load(name, default):
    try:
        with open(path(name), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def slug(text):
    s = re.sub(r"[^a-z0-9_-]+", "-", (text or "").lower()).strip("-_")
    return s or "pet"


def version_key(v):
    return [int(p) if p.isdigit() else 0 for p in str(v or "0").split(".")]


def pet_files(zf):
    """The pet's entries (name -> ZipInfo) the way the program finds them: at the root, or inside
    one folder that holds pet.json; hidden and __MACOSX entries are left out."""
    files = [i for i in zf.infolist() if i.filename and not i.filename.endswith("/")
             and not i.filename.startswith("/") and ":" not in i.filename
             and not any(p == "" or p == ".." or p.startswith(".") for p in i.filename.split("/"))
             and i.filename.split("/")[0] != "__MACOSX"]
    names = [i.filename for i in files]
    if "pet.json" in names:
        prefix = ""
    else:
        roots = {n.split("/")[0] for n in names}
        if len(roots) != 1 or roots.copy().pop() + "/pet.json" not in names:
            raise ValueError("not a pet package (no pet.json inside)")
        prefix = roots.pop() + "/"
    return {i.filename[len(prefix):].lower(): i for i in files if i.filename.startswith(prefix)}


def read_package(data, file_name):
    """id, name, version, author, description and the pet's contents, from package bytes."""
    with zipfile.ZipFile(io.BytesIO(data)) as zf:
        entries = pet_files(zf)
        pet = json.loads(zf.read(entries["pet.json"]).decode("utf-8-sig"))
        meta = {}
        if "package.json" in entries:
            meta = json.loads(zf.read(entries["package.json"]).decode("utf-8-sig"))
        if not isinstance(pet, dict) or not isinstance(meta, dict):
            raise ValueError("pet.json is not a JSON object")
        pid = slug(meta.get("id") or os.path.splitext(file_name)[0])
        info = {"id": pid, "name": meta.get("name") or pet.get("name") or pet.get("displayName") or pid,
                "version": meta.get("version") or "1.0"}
        for key in ("author", "description"):
            if meta.get(key):
                info[key] = meta[key]
        preview = zf.read(entries["preview.png"]) if "preview.png" in entries else None
        # What the pet is made of, apart from the two files a packager writes fresh.
        content = sorted((n, hashlib.sha1(zf.read(i)).hexdigest()) for n, i in entries.items()
                         if n not in ("package.json", "preview.png"))
    return info, preview, content


def catalog():
    """The catalog entries, each with its file name, preview bytes and contents alongside."""
    extra = load("catalog.json", {})
    found = {}
    folder = path("pets")
    for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        if not name.lower().endswith(".petpkg"):
            continue
        with open(os.path.join(folder, name), "rb") as f:
            data = f.read()
        try:
            info, preview, content = read_package(data, name)
        except (ValueError, KeyError, zipfile.BadZipFile, UnicodeDecodeError):
            continue                      # not a pet package: not in the catalog
        old = found.get(info["id"])
        if old and version_key(old[0]["version"]) >= version_key(info["version"]):
            continue
        info.update(sha1=hashlib.sha1(data).hexdigest(), size=len(data), package="packages/" + quote(name))
        if preview is not None:
            info["preview"] = "previews/" + quote(info["id"]) + ".png"
        more = extra.get(info["id"]) or {}
        for key in ("category", "official"):
            if key in more:
                info[key] = more[key]
        found[info["id"]] = (info, name, preview, content)
    return list(found.values())


def releases(platform):
    """Releases for the platform, newest first, with each file's sha256 and size."""
    out = []
    for r in load("releases.json", []):
        if r.get("platform", "windows") != platform:
            continue
        item = {"version": r["version"], "notes": r.get("notes", []), "critical": bool(r.get("critical"))}
        file = path("releases", r.get("file") or "")
        if r.get("file") and os.path.isfile(file):
            with open(file, "rb") as f:
                data = f.read()
            item.update(url="downloads/" + quote(r["file"]), sha256=hashlib.sha256(data).hexdigest(), size=len(data))
        item["published_at"] = r.get("published_at") or (
            time.strftime("%Y-%m-%d", time.gmtime(os.path.getmtime(file))) if os.path.isfile(file) else None)
        out.append(item)
    return sorted(out, key=lambda r: version_key(r["version"]), reverse=True)


def account(key, value):
    for a in load("accounts.json", []):
        if str(a.get(key, "")).lower() == str(value).lower():
            return a
    return None


def public(a):
    return {"id": a["id"], "name": a.get("name") or a["email"].split("@")[0], "email": a["email"]}


def mail_code(email):
    code = "%06d" % secrets.randbelow(1000000)
    with open(path("mailbox.txt"), "a", encoding="utf-8") as f:
        f.write("%s %s\n" % (email, code))
    return code


def new_session(a):
    token = secrets.token_urlsafe(32)
    with LOCK:
        sessions = load("sessions.json", {})
        sessions[token] = a["id"]
        with open(path("sessions.json"), "w", encoding="utf-8") as f:
            json.dump(sessions, f)
    return {"token": token, "user": public(a)}


class Site(BaseHTTPRequestHandler):
    server_version = "DesktopPetsStandIn/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))

    def send(self, status, body, kind="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
            kind = "application/json; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def fail(self, status, code, detail):
        self.send(status, {"detail": detail, "code": code})

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def json_body(self):
        try:
            data = json.loads(self.body().decode("utf-8") or "{}")
            return data if isinstance(data, dict) else {}
        except ValueError:
            return {}

    def user(self):
        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("Bearer "):
            return None, None
        token = auth[7:].strip()
        uid = load("sessions.json", {}).get(token)
        return (account("id", uid) if uid is not None else None), token

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        url = urlsplit(self.path)
        route, query = unquote(url.path), parse_qs(url.query)
        platform = (query.get("platform") or ["windows"])[0]
        if route == "/pets/library.json":
            return self.send(200, {"pets": [c[0] for c in catalog()]})
        if route in ("/pets", "/pets/"):
            rows = "".join("<li>%s %s</li>" % (html.escape(c[0]["name"]), html.escape(c[0]["version"]))
                           for c in catalog())
            return self.send(200, ("<h1>Pets library</h1><ul>%s</ul>" % rows).encode(), "text/html; charset=utf-8")
        if route.startswith("/pets/packages/"):
            name = os.path.basename(route)
            damaged = any(c[1] == name and (load("catalog.json", {}).get(c[0]["id"]) or {}).get("damaged")
                          for c in catalog())
            return self.file(path("pets", name), "application/octet-stream", damaged)
        if route.startswith("/pets/previews/") and route.endswith(".png"):
            pid = os.path.basename(route)[:-4]
            for info, name, preview, content in catalog():
                if info["id"] == pid and preview is not None:
                    return self.send(200, preview, "image/png")
            return self.fail(404, "not_found", "No such preview.")
        if route.startswith("/downloads/"):
            return self.file(path("releases", os.path.basename(route)), "application/octet-stream")
        if route == "/api/app/latest":
            found = releases(platform)
            return self.send(200, found[0] if found else {"version": None})
        if route == "/api/app/releases":
            return self.send(200, {"releases": releases(platform)})
        if route in ("/account/", "/account/register/", "/account/forgot/"):   # the browser pages the app links to
            page = {"/account/": "Your account", "/account/register/": "Create an account",
                    "/account/forgot/": "Forgot your password"}[route]
            return self.send(200, ("<h1>%s</h1><p>Accounts live in accounts.json here.</p>" % page).encode(),
                             "text/html; charset=utf-8")
        if route == "/api/auth/me":
            a, _ = self.user()
            return self.send(200, {"user": public(a) if a else None})   # no user: the app forgets it
        self.fail(404, "not_found", "Not found.")

    def file(self, name, kind, damaged=False):
        if not os.path.isfile(name):
            return self.fail(404, "not_found", "No such file.")
        with open(name, "rb") as f:
            data = bytearray(f.read())
        if damaged and data:
            data[len(data) // 2] ^= 0xFF
        self.send(200, bytes(data), kind)

    def do_DELETE(self):
        if urlsplit(self.path).path == "/api/auth/token":
            _, token = self.user()
            with LOCK:
                sessions = load("sessions.json", {})
                if sessions.pop(token, None) is not None:
                    with open(path("sessions.json"), "w", encoding="utf-8") as f:
                        json.dump(sessions, f)
            return self.send(200, {})
        self.fail(404, "not_found", "Not found.")

    def do_POST(self):
        route = urlsplit(self.path).path
        if route == "/api/auth/token":
            req = self.json_body()
            a = account("email", (req.get("email") or "").strip())
            if not a or not secrets.compare_digest(str(a.get("password", "")), str(req.get("password", ""))):
                return self.fail(401, "bad_credentials", "That email and password don't match an account.")
            if not a.get("code"):
                return self.send(200, new_session(a))
            if not req.get("can_enter_code"):
                return self.fail(403, "code_required", "This account needs a code: sign in on the website.")
            challenge = secrets.token_urlsafe(16)
            with LOCK:
                CHALLENGES[challenge] = {"email": a["email"], "code": mail_code(a["email"]), "tries": 0,
                                         "until": time.time() + 900}
            return self.send(200, {"code_required": True, "challenge": challenge, "sent_to": a["email"]})
        if route in ("/api/auth/code", "/api/auth/code/resend"):
            req = self.json_body()
            with LOCK:
                waiting = CHALLENGES.get(req.get("challenge") or "")
                if not waiting or waiting["until"] < time.time() or waiting["tries"] >= 5:
                    CHALLENGES.pop(req.get("challenge") or "", None)
                    return self.fail(400, "challenge_expired", "This sign-in has expired. Please sign in again.")
                if route.endswith("/resend"):
                    waiting.update(code=mail_code(waiting["email"]), tries=0, until=time.time() + 900)
                    return self.send(200, {"sent_to": waiting["email"]})
                if str(req.get("code") or "").replace(" ", "") != waiting["code"]:
                    waiting["tries"] += 1
                    return self.fail(400, "wrong_code", "That code isn't right. Check the email and try again.")
                del CHALLENGES[req["challenge"]]
            return self.send(200, new_session(account("email", waiting["email"])))
        if route == "/api/me/pets":
            return self.review()
        self.fail(404, "not_found", "Not found.")

    def review(self):
        form = self.body()                # read first, so a refusal reaches the app, not a reset
        a, _ = self.user()
        if not a:
            return self.fail(401, "not_signed_in", "Please sign in again.")
        if len(form) > MAX_UPLOAD + 4096:
            return self.fail(413, "too_large", "The pet is too large to share (25 MB at most).")
        m = re.search(r'boundary="?([^";]+)"?', self.headers.get("Content-Type") or "")
        data, name = None, "pet.petpkg"
        for part in form.split(b"--" + m.group(1).encode()) if m else []:
            head, _, rest = part.partition(b"\r\n\r\n")
            if re.search(rb'name="file"', head):
                data = rest[:-2] if rest.endswith(b"\r\n") else rest
                found = re.search(rb'filename="([^"]+)"', head)
                name = found.group(1).decode("utf-8", "replace") if found else name
        if data is None:
            return self.fail(400, "no_file", "No pet package was sent.")
        try:
            info, _, content = read_package(data, name)
        except (ValueError, KeyError, zipfile.BadZipFile, UnicodeDecodeError):
            return self.fail(400, "not_a_pet", "That file is not a pet package.")
        for known, _, _, known_content in catalog():
            if known["id"] == info["id"] or known_content == content:
                return self.fail(409, "in_library", "%s is already in the library." % known["name"])
        os.makedirs(path("review"), exist_ok=True)
        with open(path("review", info["id"] + ".petpkg"), "wb") as f:
            f.write(data)
        self.send(200, {"id": info["id"], "name": info["name"], "status": "in_review"})


def main():
    global DATA
    if len(sys.argv) != 3:
        sys.exit("usage: site.py PORT DATA_FOLDER")
    DATA = os.path.abspath(sys.argv[2])
    os.makedirs(DATA, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Site)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
