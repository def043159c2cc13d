#!/usr/bin/env python3
"""Sends rendaVio a cloud-proxy event: writes an EventMessage in protobuf (fields encoded by hand) whose content is
the JSON of an HTTP request {url, method, headers, body}, and publishes it with mosquitto_pub on
<rootTopic>/<TerminalId>/<event>. The terminal id defaults to the device id stored in setting.json.
Example: python3 tools/send_event.py --id e1 --url http://127.0.0.1:8000/ --gzip"""
import argparse, gzip, json, os, subprocess, time

p = argparse.ArgumentParser()
p.add_argument("--id", required=True)
p.add_argument("--url", required=True)
p.add_argument("--method", default="GET")
p.add_argument("--header", action="append", default=[], help="Name: value (repeatable)")
p.add_argument("--body")
p.add_argument("--gzip", action="store_true", help="gzip the content (contentType GzipJson)")
p.add_argument("--timeout", type=int, default=30000, help="ms")
p.add_argument("--strategy", choices=["stopreturn", "retry", "never"], default="stopreturn")
p.add_argument("--retry", type=int, default=0, help="retries after a timeout (strategy retry)")
p.add_argument("--retry-interval", type=int, default=1000, help="ms")
p.add_argument("--retry-strategy", choices=["decay", "fixed"], default="decay")
p.add_argument("--terminal", help="TerminalId (default: DeviceId in setting.json)")
p.add_argument("--root-topic", default="dalvora")
p.add_argument("--event", default="proxyRequest")
p.add_argument("--host", default="127.0.0.1")
p.add_argument("--port", default="1883")
p.add_argument("--user", default="dalvora")
p.add_argument("--password", default="dalvora")
a = p.parse_args()


def varint(n):
    out = b""
    while True:
        b, n = n & 0x7F, n >> 7
        out += bytes([b | (0x80 if n else 0)])
        if not n:
            return out


def field(no, value):
    if isinstance(value, int):
        return varint(no << 3) + varint(value)
    data = value.encode() if isinstance(value, str) else value
    return varint(no << 3 | 2) + varint(len(data)) + data


request = {"url": a.url, "method": a.method, "body": a.body,
           "headers": dict((k.strip(), v.strip()) for k, v in (h.split(":", 1) for h in a.header))}
content = json.dumps(request).encode()
if a.gzip:
    content = gzip.compress(content)
message = (field(1, a.id) + field(3, content) + field(4, 1 if a.gzip else 0) + field(5, int(time.time() * 1000))
           + field(8, a.timeout) + field(9, ["stopreturn", "retry", "never"].index(a.strategy))
           + field(10, a.retry) + field(11, a.retry_interval) + field(12, ["decay", "fixed"].index(a.retry_strategy)))

terminal = a.terminal
if not terminal:
    with open("/usr/share/DalvoRaHelper/setting.json", encoding="utf-8-sig") as f:
        terminal = json.load(f)["DeviceId"]
topic = "%s/%s/%s" % (a.root_topic, terminal, a.event)
subprocess.run(["mosquitto_pub", "-h", a.host, "-p", a.port, "-u", a.user, "-P", a.password, "-t", topic, "-s"],
               input=message, check=True)
print("published %s (%d bytes) on %s" % (a.id, len(message), topic))
