#!/usr/bin/env python3
"""Stands in for the tax certificate service that DeviceHelper and ClientCodeHelper call: https on
127.0.0.1:28000 with a self-signed certificate made at start (openssl), running as a process named
CHINATAX (it re-starts itself under a link to the interpreter with that name, since that is the name
Process.GetProcessesByName sees). The certificate on the plugged-in key is the file named by
DALVORA_CERTINFO (--file), "number=value" lines, read at each request: 71 tax id, 27 company name,
70 disk number. No file means no key: readCertInfo and clientHello answer HTTP 402.
  POST /api/getVersion   -> {"code":"0","msg":"","version":"1.4"}
  POST /api/readCertInfo {"certInfoNo":"71",..} -> {"code":"0","msg":"","certInfo":"<value>"}
  POST /api/clientHello  -> {"code":"0","msg":"","clientHello":"<random, base64>"}
Usage: certservice.py [--port 28000] [--dir run/certservice] [--file certinfo.txt]"""
import argparse, base64, json, os, shutil, ssl, subprocess, sys
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=28000)
ap.add_argument("--dir", default="run/certservice")
ap.add_argument("--file", default=os.environ.get("DALVORA_CERTINFO", ""))
args = ap.parse_args()
os.makedirs(args.dir, exist_ok=True)

exe = os.path.join(os.path.abspath(args.dir), "CHINATAX")
if os.path.basename(sys.executable) != "CHINATAX":
    real = os.path.realpath(sys.executable)
    if not os.path.exists(exe):
        try:
            os.link(real, exe)
        except OSError:
            shutil.copy(real, exe)
    os.execv(exe, [exe, os.path.abspath(__file__)] + sys.argv[1:])

cert, key = os.path.join(args.dir, "cert.pem"), os.path.join(args.dir, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=127.0.0.1",
                "-keyout", key, "-out", cert], check=True, capture_output=True)


def cert_info():
    try:
        with open(args.file, encoding="utf-8") as f:
            return dict(l.rstrip("\r\n").split("=", 1) for l in f if "=" in l and not l.startswith("#"))
    except OSError:
        return None


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            req = json.loads(body or b"{}")
        except ValueError:
            req = {}
        info = cert_info()
        if self.path == "/api/getVersion":
            out = {"code": "0", "msg": "", "version": "1.4"}
        elif self.path == "/api/readCertInfo" and info is not None:
            out = {"code": "0", "msg": "", "certInfo": info.get(str(req.get("certInfoNo")), "")}
        elif self.path == "/api/clientHello" and info is not None:
            out = {"code": "0", "msg": "", "clientHello": base64.b64encode(os.urandom(32)).decode()}
        else:
            self.send_response(402 if info is None else 404)
            self.send_header("Content-Length", "0")
            self.send_header("Connection", "close")
            self.end_headers()
            return
        data = json.dumps(out, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *a):
        sys.stderr.write("%s\n" % (fmt % a))


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(cert, key)
server.socket = ctx.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
print("certificate service on https://127.0.0.1:%d" % args.port, flush=True)
server.serve_forever()
