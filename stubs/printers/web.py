# Printer stand-in: a printer's web pages, served from a folder for GET and POST (python3 web.py ADDRESS PORT FOLDER)
import functools, http.server, sys

class Pages(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.do_GET()

http.server.ThreadingHTTPServer((sys.argv[1], int(sys.argv[2])), functools.partial(Pages, directory=sys.argv[3])).serve_forever()
