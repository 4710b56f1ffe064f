# Stand-in for the SMS gateway (another system, not to be had here) that Auto_SMS calls over HTTP:
# listens on loopback, shows each request it receives and appends it to a log file, one line a
# request ("METHOD path-and-query"), and answers with the message's number, as the gateway does.
# Usage: python3 stubs/SmsGateway.py PORT LOGFILE
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, log = int(sys.argv[1]), sys.argv[2]
count = [1000]


class Gateway(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        line = self.command + " " + self.path
        print(line, flush=True)
        with open(log, "a") as f:
            f.write(line + "\n")
        count[0] += 1
        body = ("%d message queued" % count[0]).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = answer


HTTPServer(("127.0.0.1", port), Gateway).serve_forever()
