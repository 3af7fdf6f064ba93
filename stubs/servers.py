#!/usr/bin/env python3
"""Stand-in for the servers the downloader reaches and that can't be had here: the connection probe
(http://www.google.com) and the clip storage servers (http://media.vbox7.com/s/, http://media04.vbox7.com/s/).
An HTTP proxy on 127.0.0.1: GET http://HOST/PATH answers with the file DIR/HOST/PATH (or, for a folder,
an empty page), 404 where there is none. Point the program at it with http_proxy=http://127.0.0.1:PORT.
Usage: servers.py DIR PORT"""
import http.server, os, shutil, sys, urllib.parse

root = os.path.abspath(sys.argv[1])

class Proxy(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = os.path.join(root, url.hostname or '', url.path.lstrip('/'))
        if not os.path.exists(path):
            self.send_error(404)
            return
        size = os.path.getsize(path) if os.path.isfile(path) else 0
        self.send_response(200)
        self.send_header('Content-Length', str(size))
        self.end_headers()
        if size:
            with open(path, 'rb') as clip:
                shutil.copyfileobj(clip, self.wfile)

http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Proxy).serve_forever()
