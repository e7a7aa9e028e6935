#!/usr/bin/env python3
"""Stand-in for the registration service, which can't be had here.

Its receipts are signed with a key nobody here holds, so this stand-in always refuses: it reads
each POST and answers 503 with a short JSON body, and it issues no receipt. It listens on the
host and port of RegistrationEndpoint in the App.config given as the first argument.

    python3 stubs/registration_service.py src/App.config
"""
import http.server
import json
import sys
import urllib.parse
import xml.etree.ElementTree


class RefusingHandler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"ok": False, "error": "Registration is not available here."}).encode()
        self.send_response(503)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    settings = xml.etree.ElementTree.parse(sys.argv[1]).getroot().find("appSettings")
    endpoint = next(entry.get("value") for entry in settings
                    if entry.get("key") == "RegistrationEndpoint")
    address = urllib.parse.urlsplit(endpoint)
    http.server.HTTPServer((address.hostname, address.port), RefusingHandler).serve_forever()


if __name__ == "__main__":
    main()
