#!/usr/bin/env python3
"""Stand-in for the QC service of another system (setting QCPuchDataURL), on loopback.

It takes the control readings that Mac_Observation posts (a JSON array of rows LabNo, Machine_Id,
Machine_ParamID, Reading, EntryDate) and answers each with a row in the shape that
Mac_Observation.QC_update reads: machine_id, Machine_ParamID, LockMachine and ResponseMessage.
A reading outside the control's limits locks the parameter (LockMachine 1), one inside unlocks it
(LockMachine 0), and a parameter with no limits is answered "Data Not Found".

    python3 stubs/qc_service.py PORT [Machine_ParamID=LOW:HIGH ...]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

LIMITS = {}


def check(row):
    param = row.get("Machine_ParamID", "")
    reply = {"machine_id": row.get("Machine_Id", ""), "Machine_ParamID": param,
             "LabNo": row.get("LabNo", ""), "Reading": row.get("Reading", "")}
    if param not in LIMITS:
        reply.update(LockMachine="0", ResponseMessage="Data Not Found")
        return reply
    low, high = LIMITS[param]
    try:
        inside = low <= float(row.get("Reading", "")) <= high
    except ValueError:
        inside = False
    reply.update(LockMachine="0" if inside else "1",
                 ResponseMessage="QC passed" if inside else "QC failed: %s outside %g-%g" % (row.get("Reading"), low, high))
    return reply


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        rows = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"[]")
        body = json.dumps([check(r) for r in rows]).encode()
        print("POST", self.path, json.dumps(rows), flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    for arg in sys.argv[2:]:
        name, rng = arg.split("=", 1)
        LIMITS[name] = tuple(float(v) for v in rng.split(":"))
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
