"""Stand-in for quavonix's companion, the local Python service that the tray starts as `-m companion` and calls
(src/Companion.cs). Standard library only. It serves on 127.0.0.1 at QUAVONIX_PORT (47820 when unset or empty):

GET  /v1/version       {"version", "lastPage": the Origin of the last call that had one, "update": the newest
                       quavonix-<version>-setup.exe in QUAVONIX_UPDATES (else `updates` in the data folder)}
GET  /v1/write/status  {"writing": false} or {"writing": true, "done": n, "total": m}
POST /v1/write?folder=F&files=N  writes N small files into F, one a second (202; 409 while one runs)
POST /v1/update        looks for an update again (202)
POST /v1/quit          202, then the process ends with 0

Every call needs `Authorization: Bearer <token>`, the token it writes at start to `token` in the data folder."""
import json
import os
import re
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

VERSION = "1.0.0"
INSTALLER = re.compile(r"quavonix-(\d+(?:\.\d+)*)-setup\.exe")


def data_folder():
    base = os.environ.get("LOCALAPPDATA") if os.name == "nt" else (
        os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"))
    folder = os.path.join(base, "quavonix")
    os.makedirs(folder, exist_ok=True)
    return folder


DATA = data_folder()
UPDATES = os.environ.get("QUAVONIX_UPDATES") or os.path.join(DATA, "updates")
TOKEN = secrets.token_hex(16)
lock = threading.Lock()
state = {"lastPage": None, "update": None, "write": None}


def newest_update():
    try:
        names = os.listdir(UPDATES)
    except OSError:
        return None
    found = [(tuple(int(p) for p in m.group(1).split(".")), m.group(1), name)
             for name in names for m in [INSTALLER.fullmatch(name)] if m]
    if not found:
        return None
    _, version, name = max(found)
    return {"version": version, "path": os.path.join(UPDATES, name)}


def write(folder, files):
    try:
        os.makedirs(folder, exist_ok=True)
        for n in range(1, files + 1):
            time.sleep(1)
            with open(os.path.join(folder, "quavonix-%d.txt" % n), "w") as f:
                f.write("file %d of %d\n" % (n, files))
            with lock:
                state["write"]["done"] = n
    except OSError as e:
        print("companion: the write failed: %s" % e, flush=True)
    with lock:
        state["write"] = None


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        self.wfile.flush()

    def allowed(self):
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            self.reply(401)
            return False
        if self.headers.get("Origin"):
            with lock:
                state["lastPage"] = self.headers["Origin"]
        return True

    def do_GET(self):
        if not self.allowed():
            return
        path = urlsplit(self.path).path
        with lock:
            if path == "/v1/version":
                body = {"version": VERSION, "lastPage": state["lastPage"], "update": state["update"]}
            elif path == "/v1/write/status":
                body = dict(state["write"], writing=True) if state["write"] else {"writing": False}
            else:
                body = None
        self.reply(404) if body is None else self.reply(200, body)

    def do_POST(self):
        if not self.allowed():
            return
        url = urlsplit(self.path)
        if url.path == "/v1/update":
            update = newest_update()
            with lock:
                state["update"] = update
            self.reply(202)
        elif url.path == "/v1/write":
            query = parse_qs(url.query)
            try:
                folder, files = query["folder"][0], int(query["files"][0])
            except (KeyError, ValueError):
                return self.reply(400)
            with lock:
                if state["write"]:
                    return self.reply(409)
                state["write"] = {"done": 0, "total": files}
            threading.Thread(target=write, args=(folder, files), daemon=True).start()
            self.reply(202)
        elif url.path == "/v1/quit":
            print("companion: asked to quit", flush=True)
            self.reply(202)
            os._exit(0)
        else:
            self.reply(404)

    def log_request(self, code="-", size="-"):
        pass    # every poll would be a line in the tray's log


def main():
    port = int(os.environ.get("QUAVONIX_PORT") or 47820)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    state["update"] = newest_update()
    token = os.path.join(DATA, "token")
    with open(token + ".new", "w") as f:
        f.write(TOKEN)
    os.replace(token + ".new", token)
    print("companion %s listening on 127.0.0.1:%d" % (VERSION, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
