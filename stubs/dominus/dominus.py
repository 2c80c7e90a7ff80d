#!/usr/bin/env python3
"""Stand-in for the Dominus station server (a server that can't be had here).

Serves the csvapi the hub's Dominus integration calls: GET {Url}/gasstation/csvapi/index/?q=...
(plain or Base64). Users, chips, clients, products, receipt formats and pending tasks come from
data.json beside this file; the sales, closes and notices it receives are kept in store.json.
Usage: dominus.py [port], 8080 by default, on 127.0.0.1.
"""
import base64
import binascii
import hashlib
import json
import os
import sys
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = json.load(open(os.path.join(HERE, "data.json"), encoding="utf-8"))
STORE_PATH = os.path.join(HERE, "store.json")
STORE = json.load(open(STORE_PATH)) if os.path.exists(STORE_PATH) else {"sales": {}, "closes": [], "notices": []}


def save():
    with open(STORE_PATH, "w") as f:
        json.dump(STORE, f, indent=1)


def login(user, md5):
    record = DATA["users"].get(user)
    return record if record and hashlib.md5(record["password"].encode()).hexdigest() == md5 else None


def sale(p):
    pcc, receipt = p[0], p[3] if len(p) > 3 else ""
    if len(p) < 24:
        return "%s;NACK;%s;01" % (pcc, receipt)
    if receipt in STORE["sales"]:
        return "%s;NACK;%s;02" % (pcc, receipt)
    STORE["sales"][receipt] = ";".join(p)
    save()
    return "%s;ACK0;%s" % (pcc, receipt) + (";" if p[1] == "TV" else "")


def printable_sale(p):
    if len(p) < 5 or not login(p[2], p[3]):
        return "PCC000;NACK;01"
    if p[4] not in STORE["sales"]:
        return "PCC000;NACK;02"
    s = STORE["sales"][p[4]].split(";")
    client = DATA["clients"].get(s[10], [""] * 3)
    date = s[2] if len(s[2]) >= 14 else "00000000000000"
    fields = [s[0], "IV", "ACK", s[3], s[9], s[8], s[7], s[5], s[4], s[11], s[12],
              DATA["products"].get(s[6], s[6]), "%s:%s:%s" % (date[8:10], date[10:12], date[12:14]),
              "%s-%s-%s" % (date[0:4], date[4:6], date[6:8]), client[0], s[10], s[3],
              DATA["formats"]["R"].replace(";", ","), DATA["station"]["printer"], s[20], s[16], s[17], client[1], client[2]]
    return ";".join(fields)


def answer(q):
    p = q.split(";")
    pcc, kind = p[0], p[1] if len(p) > 1 else ""
    if kind in ("VE", "TV"):
        return sale(p)
    if kind == "CI":
        if q in STORE["closes"]:
            return "%s;CI;NACK;02" % pcc
        STORE["closes"].append(q)
        save()
        return "%s;CI;ACK;%d" % (pcc, len(STORE["closes"]))
    if kind in ("VA", "VI"):
        chip = p[2] if len(p) > 2 else ""
        return ";".join([pcc, kind, chip] + DATA["chips"].get(chip, [""] * 11))
    if kind == "VB":
        client = DATA["clients"].get(p[2] if len(p) > 2 else "")
        return "%s;VB;1E1;%s;%s" % (pcc, client[0], p[2]) if client else "%s;VB;1E0;;" % pcc
    if kind == "TA":
        document = p[2] if len(p) > 2 else ""
        return ";".join([pcc, "TA", document] + DATA["clients"].get(document, [""] * 7))
    if kind == "FR":
        if len(p) < 5 or not login(p[3], p[4]):
            return "%s;NACK;Usuario o clave invalidos" % pcc
        return "%s;ACK;%s" % (pcc, DATA["formats"].get(p[2], "").replace(";", ","))
    if kind == "IV":
        return printable_sale(p)
    if kind == "AU":
        tags = {t[:2]: t[2:] for t in p[2:] if len(t) >= 2}
        user = login(tags.get("3B", ""), tags.get("3C", ""))
        if not user:
            return "01NACK;07Usuario o clave invalidos"
        return "01ACK;3B%s;3D%s;3E%s" % (tags["3B"], user["role_id"], user["role_alias"])
    if kind == "TT":
        return time.strftime("%Y%m%d%H%M%S")
    if kind == "TK":
        return "\n".join(DATA["tasks"][x] for x in p[2:] if x in DATA["tasks"])
    STORE["notices"].append(q)
    save()
    return "%s;%s;ACK" % (pcc, kind)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = urllib.parse.urlparse(self.path).query
        q = urllib.parse.unquote(query[2:]) if query.startswith("q=") else ""
        if q and ";" not in q:
            try:
                q = base64.b64decode(q).decode("utf-8")
            except (binascii.Error, UnicodeDecodeError):
                pass
        body = answer(q).encode("utf-8")
        print("%s -> %s" % (q, body.decode("utf-8")), flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    print("Dominus en http://127.0.0.1:%d/web" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
