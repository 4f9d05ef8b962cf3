#!/usr/bin/env python3
"""Stand-in for the apps-access server that BraroNix asks (Form1.ConnectServerAsync), on 127.0.0.1 only.

python3 stubs/appsaccess.py PORT [--launcher VERSION FOLDER [MD5]] [--app CODE NAME EXE VERSION FOLDER]...
GET <ServerUrl prefix><appcode>?vid=&aid=&did= answers {"msg": ..., "data": {...}}; the zips it names are
made from the given folders' files and served from /zip/<name>.zip. MD5, if given, is sent in place of
the launcher zip's own. Each request's path is printed to standard output."""
import argparse, hashlib, io, json, os, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

parser = argparse.ArgumentParser()
parser.add_argument('port', type=int)
parser.add_argument('--launcher', nargs='+', metavar='VERSION FOLDER [MD5]')
parser.add_argument('--app', nargs=5, action='append', default=[], metavar=('CODE', 'NAME', 'EXE', 'VERSION', 'FOLDER'))
args = parser.parse_args()
apps = {app[0]: app for app in args.app}
zips = {}


def make_zip(name, folder):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for file in files:
                path = os.path.join(root, file)
                archive.write(path, os.path.relpath(path, folder))
    zips[name] = buffer.getvalue()
    return 'http://127.0.0.1:%d/zip/%s.zip' % (args.port, name), zips[name]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        print(self.path, flush=True)
        url = urlparse(self.path)
        if url.path.startswith('/zip/'):
            body = zips.get(url.path[5:-4])
            return self.reply(body, 'application/zip') if body else self.send_error(404)
        vid = int(parse_qs(url.query).get('vid', ['0'])[0])
        data = {'BraroNixIsUpdate': bool(args.launcher) and vid < int(args.launcher[0])}
        if data['BraroNixIsUpdate']:
            link, body = make_zip('BraroNix', args.launcher[1])
            md5 = args.launcher[2] if len(args.launcher) > 2 else hashlib.md5(body).hexdigest()
            data.update(BraroNixFileURL=link, BraroNixFileMD5=md5, BraroNixFileSize=len(body))
        appcode = url.path.rsplit('/', 1)[-1]
        app = apps.get(appcode)
        if app:
            link, body = make_zip(app[0], app[4])
            data.update(AppName=app[1], FileUrl=link, FileSize=len(body), Version=int(app[3]), MainExeName=app[2])
        msg = 'success' if app else '应用不存在：' + appcode
        self.reply(json.dumps({'msg': msg, 'data': data}, ensure_ascii=False).encode(), 'application/json; charset=utf-8')

    def reply(self, body, kind):
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *_):
        pass


ThreadingHTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
