#!/usr/bin/env python3
"""Stand-in for the QuaveRo network, for tests and tries, on 127.0.0.1.

Port 6574, the central lookup: "A<address>" is looked up, as the address and then as its
domain, in quavero_table.txt beside this script, and answered as Sophis.GetSophisIPFromLookup
reads it, closed by "+ETX"; "+OK MLVSIP1:DNS" when the table has neither.
Port 6573, the QuaveRo server: keys are its maker's to validate, so like any licence service
this one refuses every request with "-ERR 622".
"""
import os
import socketserver
import threading

TABLE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "quavero_table.txt")


def lookup(address):
    rows = {}
    with open(TABLE) as table:
        for line in table:
            fields = line.split()
            if fields and not fields[0].startswith("#"):
                rows[fields[0].lower()] = fields[1:]
    address = address.strip().lower()
    row = rows.get(address) or rows.get(address.partition("@")[2])
    if row is None:
        return ["+OK MLVSIP1:DNS"]
    if row[0] in ("360", "365"):
        return ["+OK " + " ".join(row)]
    answer = ["+OK MLVSIP1:" + row[0]]
    if len(row) > 2:
        answer.append("+OK MLVSIP2:" + row[1])
    return answer + ["+OK IsDomain:" + row[-1]]


class Lookup(socketserver.StreamRequestHandler):
    def handle(self):
        for raw in self.rfile:
            line = raw.decode("utf-8", "replace").strip()
            if line.upper() == "QUIT":
                return
            answer = lookup(line[1:]) if line.startswith("A") else ["-ERR unknown request"]
            self.wfile.write("".join(a + "\r\n" for a in answer + ["+ETX"]).encode())


class KeyServer(socketserver.StreamRequestHandler):
    def handle(self):
        self.rfile.readline()
        self.wfile.write(b"-ERR 622 The QuaveRo key could not be validated\r\n")


def main():
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    servers = [socketserver.ThreadingTCPServer(("127.0.0.1", 6574), Lookup),
               socketserver.ThreadingTCPServer(("127.0.0.1", 6573), KeyServer)]
    threads = [threading.Thread(target=s.serve_forever) for s in servers]
    for thread in threads:
        thread.start()
    for thread in threads:
        thread.join()


if __name__ == "__main__":
    main()
