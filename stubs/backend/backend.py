# Stand-in for the helper's web backend (portRecord.json UpdateUrl): update info and packages, user actions,
# log upload, agent block list, MQTT settings and event replies. Python 3 standard library only, 127.0.0.1 only.
#   python3 backend.py --port 18080 --dir D
#   D/packages/<version>.zip  update packages (read at each request; the newest one newer than ?Version is offered)
#   D/blocklist.txt           tax ids (one a line) getAgentByNsrsbh answers 1 for
#   D/records.jsonl           every POST, one JSON line {"path":..,"body":..}; GET /records returns them as a list
import argparse, hashlib, json, os, re, time, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs, unquote

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=18080)
ap.add_argument("--dir", default="run/backend")
args = ap.parse_args()
D = os.path.abspath(args.dir)
PKG = os.path.join(D, "packages")
RECORDS = os.path.join(D, "records.jsonl")
os.makedirs(PKG, exist_ok=True)
lock = threading.Lock()


def parse_version(text):
    m = re.fullmatch(r"\d+(\.\d+)*", text or "")
    return tuple(int(p) for p in text.split(".")) if m else None


def newest_package(current):
    cur = parse_version(current) or (0,)
    best = None
    for name in os.listdir(PKG):
        v = parse_version(name[:-4]) if name.endswith(".zip") else None
        if v is not None and v > cur and (best is None or v > best[0]):
            best = (v, name)
    return best and best[1]


class Handler(BaseHTTPRequestHandler):
    def send(self, body, ctype="application/json; charset=utf-8", status=200):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def send_json(self, obj):
        self.send(json.dumps(obj, ensure_ascii=False))

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/api/dalvora/base/help/getjxplusHelperInfo":
            version = parse_qs(url.query).get("Version", [""])[0]
            name = newest_package(version)
            data = {}
            if name:
                path = os.path.join(PKG, name)
                with open(path, "rb") as f:
                    sha1 = hashlib.sha1(f.read()).hexdigest().upper()
                v = name[:-4]
                data = {"url": "http://127.0.0.1:%d/packages/%s" % (args.port, name), "version": v,
                        "targetVersion": v, "sha1": sha1, "upgradeType": "", "upgradeDescribe": "",
                        "createTime": time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(os.path.getmtime(path)))}
            self.send_json({"status": "200", "code": "0", "message": "", "data": data})
        elif url.path.startswith("/packages/"):
            path = os.path.join(PKG, os.path.basename(unquote(url.path)))
            if not os.path.isfile(path):
                return self.send("not found", "text/plain", 404)
            with open(path, "rb") as f:
                self.send(f.read(), "application/octet-stream")
        elif url.path == "/records":
            with lock:
                lines = open(RECORDS, encoding="utf-8").read().splitlines() if os.path.exists(RECORDS) else []
            self.send("[" + ",".join(lines) + "]")
        else:
            self.send("not found", "text/plain", 404)

    def do_POST(self):
        path = urlsplit(self.path).path
        text = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        with lock, open(RECORDS, "a", encoding="utf-8") as f:
            f.write(json.dumps({"path": path, "body": text}, ensure_ascii=False) + "\n")
        try:
            body = json.loads(text)
        except ValueError:
            body = {}
        body = body if isinstance(body, dict) else {}
        if path in ("/api/dalvora/base/help/userAction", "/api/dalvora/base/help/uploadLog",
                    "/api/dalvora/base/transport/eventReply"):
            self.send_json({"code": 0})
        elif path == "/api/dalvora/base/helper/getAgentByNsrsbh":
            listed = os.path.join(D, "blocklist.txt")
            ids = [l.strip() for l in open(listed, encoding="utf-8")] if os.path.exists(listed) else []
            self.send("1" if body.get("nsrsbh") in ids else "0", "text/plain; charset=utf-8")
        elif path == "/api/dalvora/base/transport/mqttConnect":
            self.send_json({"code": 0, "data": {"host": "127.0.0.1", "port": 1883, "rootTopic": "dalvora",
                                                "username": "dalvora", "password": "dalvora",
                                                "clientId": body.get("terminalId", "")}})
        else:
            self.send("not found", "text/plain", 404)

    def log_message(self, fmt, *a):
        print("%s %s" % (self.address_string(), fmt % a), flush=True)


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
