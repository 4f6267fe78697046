#!/usr/bin/env python3
"""Stand-in for the public DNS resolvers asked for the cloud bootstrap PTR record (CloudAndIptvManager.ResolvePtrBootstrapAsync).

Answers every PTR question over UDP with one record in the dotted host notation that ParsePtrRecord reads,
pointing the cloud API (and, when given, a server code) at stand-ins on this machine; other types get no answer.

  python3 stubs/dns_ptr_stub.py --port 8753 --api 127.0.0.1:8790 [--server-code DEMO=127.0.0.1:8791]
"""
import argparse, socket, struct


def host_labels(hostport):
    host, _, port = hostport.partition(":")
    return host + ("--p" + port if port else "")


def record(api, server_code):
    rec = "api." + host_labels(api) + ".WEB." + host_labels(api)
    if server_code:
        code, _, hp = server_code.partition("=")
        rec += ".SC." + code + "." + host_labels(hp)
    return rec


def encode_name(name):
    out = b""
    for label in name.split("."):
        out += bytes([len(label)]) + label.encode("ascii")
    return out + b"\0"


def answer(query, rec):
    if len(query) < 12:
        return None
    pos = 12
    while pos < len(query) and query[pos]:
        pos += 1 + query[pos]
    qend = pos + 5
    qtype = struct.unpack(">H", query[pos + 1:pos + 3])[0] if qend <= len(query) else 0
    question = query[12:qend]
    header = query[:2] + b"\x81\x80" + struct.pack(">HHHH", 1, 1 if qtype == 12 else 0, 0, 0)
    if qtype != 12:
        return header + question
    rdata = encode_name(rec)
    return header + question + b"\xc0\x0c" + struct.pack(">HHIH", 12, 1, 60, len(rdata)) + rdata


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8753)
    ap.add_argument("--api", default="127.0.0.1:8790")
    ap.add_argument("--server-code", default="")
    a = ap.parse_args()
    rec = record(a.api, a.server_code)
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", a.port))
    print("dns ptr stub on 127.0.0.1:%d -> %s" % (a.port, rec), flush=True)
    while True:
        data, peer = sock.recvfrom(512)
        reply = answer(data, rec)
        if reply:
            sock.sendto(reply, peer)


if __name__ == "__main__":
    main()
