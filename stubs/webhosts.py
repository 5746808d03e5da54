#!/usr/bin/env python3
"""Stand-in for the three web hosts the plugin calls: Universalis (universalis.app), XIVAPI
(xivapi.com) and the datamining Item.csv (raw.githubusercontent.com).

An HTTPS proxy on 127.0.0.1: it answers CONNECT for those three hosts only, opens TLS inside the
tunnel with a certificate signed by a CA made here at start with openssl, and computes its answers
from the files in stubs/data. Usage: webhosts.py DIR; it writes DIR/ca.pem, then DIR/port once it
listens."""
import http.server, json, os, ssl, subprocess, sys, urllib.parse

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
HOSTS = ["universalis.app", "xivapi.com", "raw.githubusercontent.com"]
ITEM_CSV_PATH = "/xivapi/ffxiv-datamining/master/csv/Item.csv"

with open(os.path.join(DATA, "universalis.json")) as f:
    UNIVERSALIS = json.load(f)
with open(os.path.join(DATA, "xivapi_names.json")) as f:
    NAMES = json.load(f)


def make_certificate(folder):
    """CA y certificado para los tres nombres, firmado por ella."""
    def run(*args):
        subprocess.run(["openssl", *args], cwd=folder, check=True, capture_output=True)
    run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=Stand-in CA",
        "-keyout", "ca.key", "-out", "ca.pem")
    run("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + HOSTS[0], "-keyout", "host.key", "-out", "host.csr")
    with open(os.path.join(folder, "host.ext"), "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\nextendedKeyUsage=serverAuth\n")
    run("x509", "-req", "-in", "host.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial",
        "-days", "2", "-extfile", "host.ext", "-out", "host.pem")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(folder, "host.pem"), os.path.join(folder, "host.key"))
    return context


def worlds_of(name):
    """Los mundos de un datacenter, o el mundo con ese nombre; None si no existe."""
    if name in UNIVERSALIS["datacenters"]:
        return UNIVERSALIS["datacenters"][name]
    return [w for worlds in UNIVERSALIS["datacenters"].values() for w in worlds if w["name"] == name] or None


def market(worlds, item_id, listings, entries):
    rows = [(w, UNIVERSALIS["markets"][w["name"]][item_id]) for w in worlds
            if item_id in UNIVERSALIS["markets"].get(w["name"], {})]
    if not rows:
        return None
    offers = []
    for w, m in rows:
        for listing in m["listings"]:
            total = listing["pricePerUnit"] * listing["quantity"]
            offers.append({**listing, "total": total, "tax": total * 5 // 100, "worldName": w["name"]})
    offers.sort(key=lambda l: l["pricePerUnit"])
    sales = sorted((s for _, m in rows for s in m["sales"]), key=lambda s: s["timestamp"], reverse=True)
    return {"itemID": int(item_id), "lastUploadTime": max(m["lastUploadTime"] for _, m in rows),
            "listings": offers[:listings], "recentHistory": sales[:entries]}


def universalis(path, query):
    number = lambda key: int(query[key]) if key in query else None
    rest = path.strip("/").split("/")[2:] if path.startswith("/api/v2/") else []
    if rest == ["marketable"]:
        return 200, sorted({int(i) for m in UNIVERSALIS["markets"].values() for i in m})
    if rest[:2] == ["extra", "stats"] and rest[2:] in (["most-recently-updated"], ["least-recently-updated"]):
        worlds = worlds_of(query.get("dcName", ""))
        if worlds is None:
            return 404, {"message": "Unknown dcName"}
        items = [{"itemID": int(i), "worldID": w["id"], "worldName": w["name"], "lastUploadTime": m["lastUploadTime"]}
                 for w in worlds for i, m in UNIVERSALIS["markets"].get(w["name"], {}).items()]
        items.sort(key=lambda i: i["lastUploadTime"], reverse=rest[2] == "most-recently-updated")
        return 200, {"items": items[:number("entries")]}
    worlds = worlds_of(rest[0]) if len(rest) == 2 else None
    if worlds is not None:
        ids = rest[1].split(",")
        found = {i: market(worlds, i, number("listings"), number("entries")) for i in ids}
        if len(ids) == 1:
            return (200, found[ids[0]]) if found[ids[0]] else (404, {"message": "Unknown item"})
        return 200, {"itemIDs": [int(i) for i in ids if i.isdigit()],
                     "items": {i: data for i, data in found.items() if data},
                     "unresolvedItems": [i for i, data in found.items() if not data]}
    return 404, {"message": "Not found"}


class Site(http.server.BaseHTTPRequestHandler):
    """Las peticiones dentro del túnel TLS hacia uno de los tres hosts."""
    protocol_version = "HTTP/1.1"

    def __init__(self, request, client_address, server, host):
        self.host = host
        super().__init__(request, client_address, server)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        if self.host == "universalis.app":
            status, body = universalis(url.path, query)
        elif self.host == "xivapi.com":
            item_id = url.path.removeprefix("/item/")
            status, body = (200, {"ID": int(item_id), "Name": NAMES[item_id]}) if item_id in NAMES else (404, {"Error": True})
        elif url.path == ITEM_CSV_PATH:
            with open(os.path.join(DATA, "Item.csv"), "rb") as f:
                return self.send(200, f.read(), "text/csv")
        else:
            status, body = 404, {"message": "Not found"}
        self.send(status, json.dumps(body).encode(), "application/json")

    def send(self, status, payload, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, *args):
        pass


class Proxy(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.close_connection = True
        if host not in HOSTS:
            self.send_error(403, "Host not served by the stand-in")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            tunnel = self.server.context.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            return
        try:
            Site(tunnel, self.client_address, self.server, host)
        finally:
            tunnel.close()

    def log_message(self, *args):
        pass


def main():
    folder = sys.argv[1]
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
    server.daemon_threads = True
    server.context = make_certificate(folder)
    with open(os.path.join(folder, "port.tmp"), "w") as f:
        f.write(str(server.server_address[1]))
    os.rename(os.path.join(folder, "port.tmp"), os.path.join(folder, "port"))
    server.serve_forever()


if __name__ == "__main__":
    main()
