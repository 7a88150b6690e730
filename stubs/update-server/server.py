# Stand-in for the update server: serves a folder on 127.0.0.1 and also takes
# proxy-form requests (absolute URLs), so that http_proxy=http://127.0.0.1:PORT
# brings the updater's fixed URL here. Usage: server.py PORT FOLDER
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


handler = functools.partial(Handler, directory=sys.argv[2])
http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()
