# Test stand-in for the CAS messaging server (not the real one): bind, domain subscribe, device
# lookup and message/workflow updates over HTTP :9000, event websocket on :9001, /control/ routes.
import argparse, asyncio, http, json, os, re, secrets, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit
import websockets

ap = argparse.ArgumentParser()
ap.add_argument('--seed', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'seed.json'))
ap.add_argument('--port', type=int, default=9000, help='HTTP port; the event websocket is on port+1')
args = ap.parse_args()
with open(args.seed) as f:
    SEED = json.load(f)
DEVICES = SEED['devices']
MAILBOXES = {d['Address'].split(' ')[-1] for d in DEVICES.values()}

LOCK = threading.Lock()
tokens, subscriptions, requests = set(), set(), []
subscribers = set()  # open event sockets; used on the websocket loop only


# --- event websocket (port+1) ---------------------------------------------------------------
async def check(path, headers):
    if path.split('?')[0].removeprefix('/events/') not in subscriptions:
        return http.HTTPStatus.NOT_FOUND, [], b'unknown subscription\n'


async def subscriber(ws):
    subscribers.add(ws)
    try:
        await ws.wait_closed()
    finally:
        subscribers.discard(ws)


async def push(text):
    sent = 0
    for ws in list(subscribers):
        try:
            await ws.send(text)
            sent += 1
        except websockets.ConnectionClosed:
            pass
    return sent


async def ws_main():
    async with websockets.serve(subscriber, '0.0.0.0', args.port + 1, process_request=check):
        await asyncio.Future()

LOOP = asyncio.new_event_loop()
threading.Thread(target=LOOP.run_until_complete, args=(ws_main(),), daemon=True).start()


# --- HTTP -----------------------------------------------------------------------------------
class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'  # answers "Expect: 100-continue", keeps connections alive

    def reply(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        method, url = self.command.upper(), urlsplit(self.path)
        text = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
        if url.path == '/control/events' and method == 'POST':
            return self.reply(200, {'sent': asyncio.run_coroutine_threadsafe(push(text), LOOP).result(10)})
        try:
            body = json.loads(text) if text else None
        except ValueError:
            return self.reply(400, {'error': 'body is not JSON'})
        with LOCK:
            self.dispatch(method, url.path, {k: v[0] for k, v in parse_qs(url.query).items()}, body)

    def dispatch(self, method, path, query, body):
        def is_(meth, pattern):  # paths match case-insensitively, like the real (IIS) server
            nonlocal m
            m = re.fullmatch(pattern, path, re.I) if method == meth else None
            return m
        m = None
        if is_('GET', '/control/requests'):
            return self.reply(200, requests)
        if is_('DELETE', '/control/requests'):
            requests.clear()
            return self.reply(200, {'status': True})
        if is_('POST', '/api/auth/bind'):
            creds = {k.lower(): v for k, v in body.items()} if isinstance(body, dict) else {}
            if (creds.get('username'), creds.get('password')) != (SEED['username'], SEED['password']):
                return self.reply(401, {'error': 'bad username or password'})
            tokens.add(token := secrets.token_hex(16))
            return self.reply(200, {'Token': token})
        if path.lower().startswith('/api/'):
            auth = self.headers.get('Authorization', '')
            if not (auth.startswith('Bearer ') and auth[7:] in tokens):
                return self.reply(401, {'error': 'missing or unknown bearer token'})
        if is_('POST', '/api/Messaging/Domains/Subscribe'):
            if not isinstance(body, list):
                return self.reply(400, {'error': 'expected a JSON list of domains'})
            subscriptions.add(sub := secrets.token_hex(8))
            return self.reply(200, {'Url': f'ws://cas-events.internal:{args.port + 1}/events/{sub}'})
        if is_('GET', '/api/core/staff/device/([^/]+)/([^/]+)'):
            device = DEVICES.get(unquote(m[1]))
            return self.reply(200, device) if device else self.reply(404, {'error': 'unknown device'})
        if is_('PATCH', '/api/Messaging/Domains/([^/]+)/Devices/([^/]+)/Messages/([^/]+)'):
            if unquote(m[2]) not in DEVICES:
                return self.reply(404, {'error': 'unknown device'})
        elif is_('PATCH', '/api/Messaging/Folders/inbox/Messages/([^/]+)'):
            if query.get('mailbox') not in MAILBOXES:
                return self.reply(404, {'error': 'unknown mailbox'})
        elif not is_('POST', r'/API/Workflows/Instances/([^/]+)/(\$|%24)Respond'):
            return self.reply(404, {'error': f'no route for {method} {path}'})
        requests.append({'method': method, 'path': unquote(path), 'query': query, 'body': body})
        self.reply(200, {'status': True})


for verb in ('GET', 'POST', 'PUT', 'PATCH', 'DELETE'):  # the client may send "post"
    setattr(Handler, 'do_' + verb, Handler.route)
    setattr(Handler, 'do_' + verb.lower(), Handler.route)

print(f'CAS stand-in on http :{args.port}, events ws :{args.port + 1}', flush=True)
ThreadingHTTPServer(('0.0.0.0', args.port), Handler).serve_forever()
