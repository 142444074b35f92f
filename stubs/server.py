#!/usr/bin/env python3
"""Stand-in for the game's servers: the patch server, the launcher server and the account API.

    python3 stubs/server.py ROOT PORT      (listens on 127.0.0.1 only)

GET serves the files under ROOT (the query string is ignored) and honours 'Range: bytes=a-b'.
POST answers the account API the way the launcher reads it:
  /fatz_api/api_Login.aspx              username, password      -> WO_0 <cid> <sid> <status> <minutes> <iplock>
  /fatz_api/php/api_SelrozoRegister.php email, password         -> OK / ERR_EMAIL / ERR_PASSWORD / ERR_EXISTS
  /fatz_api/php/api_SelrozoBanInfo.php  cust, sid               -> OK <banId> / NONE
ROOT/accounts.txt holds 'email|password|customerID|status|minutesLeft|ipLock' lines and
ROOT/device_bans.txt 'customerID|banId' lines.
"""
import os
import random
import re
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ROOT = os.path.realpath(sys.argv[1] if len(sys.argv) > 1 else '.')
LOCK = threading.Lock()
# the same rules as Api.ValidateRegister
EMAIL = re.compile(r'^[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$')
PASSWORD = re.compile(r'^[!#-~]{6,64}$')


def rows(name):
    try:
        with open(os.path.join(ROOT, name), encoding='utf-8') as f:
            return [ln.strip().split('|') for ln in f if ln.strip()]
    except FileNotFoundError:
        return []


def login(form):
    email, pwd = form.get('username', '').lower(), form.get('password', '')
    for a in rows('accounts.txt'):
        if len(a) == 6 and a[0].lower() == email and a[1] == pwd:
            return 'WO_0 %s %d %s %s %s' % (a[2], random.randint(1, 2 ** 31 - 1), a[3], a[4], a[5])
    return 'WO_0 0 0 0'


def register(form):
    email, pwd = form.get('email', ''), form.get('password', '')
    if len(email) > 128 or not EMAIL.match(email):
        return 'ERR_EMAIL'
    if not PASSWORD.match(pwd):
        return 'ERR_PASSWORD'
    with LOCK:
        accounts = rows('accounts.txt')
        if any(a[0].lower() == email.lower() for a in accounts):
            return 'ERR_EXISTS'
        cid = max([int(a[2]) for a in accounts if len(a) > 2 and a[2].isdigit()] + [1000]) + 1
        with open(os.path.join(ROOT, 'accounts.txt'), 'a', encoding='utf-8') as f:
            f.write('%s|%s|%d|100|0|0\n' % (email, pwd, cid))
    return 'OK'


def ban_info(form):
    for b in rows('device_bans.txt'):
        if len(b) == 2 and b[0] == form.get('cust'):
            return 'OK ' + b[1]
    return 'NONE'


API = {'/fatz_api/api_Login.aspx': login,
       '/fatz_api/php/api_SelrozoRegister.php': register,
       '/fatz_api/php/api_SelrozoBanInfo.php': ban_info}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, headers=()):
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.realpath(os.path.join(ROOT, unquote(urlsplit(self.path).path).lstrip('/')))
        if not path.startswith(ROOT + os.sep) or not os.path.isfile(path):
            return self.reply(404, b'')
        size = os.path.getsize(path)
        start, end = 0, size - 1
        m = re.match(r'bytes=(\d+)-(\d*)$', self.headers.get('Range', ''))
        if m:
            start = int(m.group(1))
            end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
            if start > end:
                return self.reply(416, b'', [('Content-Range', 'bytes */%d' % size)])
        self.send_response(206 if m else 200)
        if m:
            self.send_header('Content-Range', 'bytes %d-%d/%d' % (start, end, size))
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Content-Length', str(end - start + 1))
        self.end_headers()
        with open(path, 'rb') as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                block = f.read(min(left, 1 << 18))
                if not block:
                    break
                self.wfile.write(block)
                left -= len(block)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8')
        form = {k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}
        api = API.get(urlsplit(self.path).path)
        if api is None:
            return self.reply(404, b'')
        self.reply(200, api(form).encode('utf-8'), [('Content-Type', 'text/plain; charset=utf-8')])

    def log_message(self, fmt, *args):
        sys.stderr.write('%s %s\n' % (self.address_string(), fmt % args))


if __name__ == '__main__':
    ThreadingHTTPServer.daemon_threads = True
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Handler).serve_forever()
