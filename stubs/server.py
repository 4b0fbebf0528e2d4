#!/usr/bin/env python3
# Stand-in for the launcher's servers (not the real ones): an HTTPS server on this machine that
# answers for brarero.example (launcher-feed.php and /updates/launcher/) and updates.example
# (/updates/client/). The feed is built at each request from stubs/data; update files are served
# from the folder the publisher writes (stubs/run/www). Every other path is a 404. While the file
# stubs/run/feed-down exists, launcher-feed.php answers 503 so the launcher's RETRY can be tried.
# Usage: server.py CERT KEY [PORT]   (stubs/start runs it)
import base64, calendar, datetime, http.server, json, os, ssl, sys

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, 'data')
RUN = os.path.join(HERE, 'run')
BRT = datetime.timezone(datetime.timedelta(hours=-3))
STATIC = {('brarero.example', '/updates/launcher/'): 'launcher', ('updates.example', '/updates/client/'): 'client'}


def load(name):
    with open(os.path.join(DATA, name), encoding='utf-8') as f:
        return json.load(f)


def sprite(name):
    with open(os.path.join(DATA, 'sprites', name), 'rb') as f:
        return base64.b64encode(f.read()).decode()


def unix(moment):
    return int(moment.timestamp())


def feed(now):
    """The feed in the launcher's schema 1, with this month's events and the next daily reset."""
    local = now.astimezone(BRT)
    events = []
    for i, e in enumerate(load('events.json')):
        last = calendar.monthrange(local.year, local.month)[1]
        first = datetime.datetime(local.year, local.month, min(e['day'], last), tzinfo=BRT)
        begin = first.replace(hour=int(e['start'][:2]), minute=int(e['start'][3:]))
        end = (first + datetime.timedelta(days=e['days'] - 1)).replace(hour=int(e['end'][:2]), minute=int(e['end'][3:]))
        if end <= begin:
            end += datetime.timedelta(days=1)
        events.append({'id': 'stand-in-%d' % (i + 1), 'name': e['name'], 'description': e['description'], 'category': e['category'],
                       'start': unix(begin), 'end': unix(end), 'startDate': begin.strftime('%Y-%m-%d'), 'endDate': end.strftime('%Y-%m-%d'),
                       'startText': begin.strftime('%d/%m %H:%M'), 'endText': end.strftime('%d/%m %H:%M'), 'instant': False})
    boosted = load('boosted.json')
    reset = local.replace(hour=int(boosted['reset'][:2]), minute=int(boosted['reset'][3:]), second=0, microsecond=0)
    if reset <= local:
        reset += datetime.timedelta(days=1)
    boosts = {}
    for kind in ('creature', 'boss'):
        b = boosted[kind]
        frames = [sprite(name) for name in b['frames']]
        boosts[kind] = {'id': b['id'], 'name': b['name'], 'image': frames[0], 'frames': frames, 'resetAt': unix(reset)}
    with open(os.path.join(DATA, 'online.txt')) as f:
        online = int(f.read().strip())
    return {'schema': 1, 'generated': unix(now), 'online': online, 'news': load('news.json'), 'events': events, 'boosted': boosts}


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, status, body, kind):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        host = (self.headers.get('Host') or '').split(':')[0]
        path = self.path.split('?')[0]
        if host == 'brarero.example' and path == '/launcher-feed.php':
            if os.path.exists(os.path.join(RUN, 'feed-down')):
                return self.send(503, b'unavailable', 'text/plain')
            body = json.dumps(feed(datetime.datetime.now(datetime.timezone.utc)), ensure_ascii=False).encode()
            return self.send(200, body, 'application/json; charset=utf-8')
        for (name, prefix), folder in STATIC.items():
            if host == name and path.startswith(prefix):
                root = os.path.realpath(os.path.join(RUN, 'www', folder))
                file = os.path.realpath(os.path.join(root, path[len(prefix):]))
                if file.startswith(root + os.sep) and os.path.isfile(file):
                    with open(file, 'rb') as f:
                        return self.send(200, f.read(), 'application/octet-stream')
        self.send(404, b'not found', 'text/plain')


if __name__ == '__main__':
    port = int(sys.argv[3]) if len(sys.argv) > 3 else 443
    server = http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('stand-in servers on https://127.0.0.1:%d' % port, flush=True)
    server.serve_forever()
