# Stand-in for the hospital's web services (another system, not to be had here) that HL7_JalvaNia
# and HL7_Metro post to on every tick (settings HL7WebService and BookingService): listens on
# loopback, shows each request it receives and appends it to a log file, one line a request
# ("METHOD path form-body"), and answers each with an empty JSON list.
# Usage: python3 stubs/HisHl7Services.py PORT LOGFILE
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, log = int(sys.argv[1]), sys.argv[2]


class Services(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("latin-1") if length else ""
        line = self.command + " " + self.path + " " + body
        print(line, flush=True)
        with open(log, "a") as f:
            f.write(line + "\n")
        reply = b"[]"
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    do_GET = do_POST = answer

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", port), Services).serve_forever()
