# Test stand-in for the DaldaTor core server (not the real one): agent configs, user sync,
# CAS messages and binaries over HTTP :8000, agent websockets on :8888, /control/ routes for tests.
import argparse, asyncio, http, json, os, re, ssl, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
import websockets

ap = argparse.ArgumentParser()
ap.add_argument('--seed', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'seed.json'))
ap.add_argument('--cert', help='PEM certificate: serve https/wss instead of http/ws')
ap.add_argument('--key', help='PEM private key for --cert')
args = ap.parse_args()

with open(args.seed) as f:
    SEED = json.load(f)
for kind in ('identities', 'cas'):  # a string value names another token whose config it copies
    SEED[kind] = {t: SEED[kind][c] if isinstance(c, str) else c for t, c in SEED[kind].items()}
TOKENS = set(SEED['identities']) | set(SEED['cas'])

LOCK = threading.Lock()
users, syncs, messages, refuse = {}, {}, {}, set()  # per token
sockets, status, waiting = {}, {}, {}  # per token; used on the websocket loop only

ctx = None
if args.cert:
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.minimum_version = ssl.TLSVersion.TLSv1_2  # websocket-sharp/Mono speak TLS 1.2
    ctx.set_ciphers('DEFAULT')  # also the CBC suites older TLS 1.2 stacks offer
    ctx.load_cert_chain(args.cert, args.key)


# --- websockets (:8888) ---------------------------------------------------------------------
def ws_token(path):
    """Token of an agent socket: /ws/{token}/?status=..&ad=.. or /ws/?cas={token}&status=.."""
    u = urlsplit(path)
    m = re.fullmatch(r'/ws/([^/]+)/', u.path)
    t = m.group(1) if m else parse_qs(u.query).get('cas', [None])[0] if u.path == '/ws/' else None
    return t if t in TOKENS else None


async def check(path, headers):
    if not ws_token(path):
        return http.HTTPStatus.NOT_FOUND, [], b'unknown token\n'


async def agent(ws):
    token = ws_token(ws.path)
    old, sockets[token] = sockets.get(token), ws  # one connection per token
    status[token] = parse_qs(urlsplit(ws.path).query).get('status', [None])[0]
    print('ws connected', token, status[token], flush=True)
    if old:
        await old.close(1000, 'replaced')
    try:
        async for text in ws:
            fut = waiting.get(token)
            if fut and not fut.done():
                fut.set_result(text)
            else:
                print('ws', token, 'ignored:', text, flush=True)
    except websockets.ConnectionClosed:
        pass
    finally:
        if sockets.get(token) is ws:
            del sockets[token]
        print('ws closed', token, flush=True)


async def ask(token, text):
    """Send text to the agent and return its next text message (None: no socket, False: timeout)."""
    ws = sockets.get(token)
    if not ws:
        return None
    fut = waiting[token] = asyncio.get_running_loop().create_future()
    try:
        await ws.send(text)
        return await asyncio.wait_for(fut, 15)
    except (asyncio.TimeoutError, websockets.ConnectionClosed):
        return False
    finally:
        if waiting.get(token) is fut:
            del waiting[token]


async def ws_main():
    async with websockets.serve(agent, '0.0.0.0', 8888, ssl=ctx, process_request=check):
        await asyncio.Future()

LOOP = asyncio.new_event_loop()
threading.Thread(target=LOOP.run_until_complete, args=(ws_main(),), daemon=True).start()


# --- HTTP (:8000) ---------------------------------------------------------------------------
class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'  # answers "Expect: 100-continue", keeps connections alive

    def reply(self, code, obj=None, raw=None, ctype='application/json'):
        body = raw if raw is not None else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        if 'chunked' in self.headers.get('Transfer-Encoding', '').lower():
            data = b''
            while n := int(self.rfile.readline().split(b';')[0], 16):
                data += self.rfile.read(n)
                self.rfile.readline()
            while self.rfile.readline().strip():  # trailers
                pass
            return data.decode()
        return self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()

    def route(self):
        method, path, text = self.command.upper(), urlsplit(self.path).path, self.read_body()
        try:
            body = json.loads(text) if text else None
        except ValueError:
            body = None
        if body is None and text and not re.fullmatch(r'/api/v1/cas/[^/]+/messages/', path):
            return self.reply(400, {'error': 'body is not JSON'})
        m = re.fullmatch(r'/(?:api/v1/(?:identities|cas)|control)/([^/]+)/.*', path)
        if m and m.group(1) not in TOKENS:
            return self.reply(404, {'error': 'unknown token'})
        if method == 'POST' and m and path == f'/control/{m.group(1)}/':
            got = asyncio.run_coroutine_threadsafe(ask(m.group(1), text), LOOP).result(20)
            if got is None:
                return self.reply(404, {'error': 'agent not connected'})
            if got is False:
                return self.reply(504, {'error': 'no reply from agent within 15 s'})
            return self.reply(200, raw=got.encode() if isinstance(got, str) else got)
        with LOCK:
            self.dispatch(method, path, body, text)

    def dispatch(self, method, path, body, text):
        def is_(meth, pattern):
            nonlocal m
            m = re.fullmatch(pattern, path) if method == meth else None
            return m
        m = None
        if is_('GET', r'/api/v1/identities/([^/]+)/') and m[1] in SEED['identities']:
            return self.reply(200, SEED['identities'][m[1]])
        if is_('POST', r'/api/v1/identities/([^/]+)/users/sync/') and m[1] in SEED['identities']:
            syncs.setdefault(m[1], []).append(body)
            held = users.setdefault(m[1], {})
            if isinstance(body, dict) and isinstance(body.get('keep'), list):
                for key in set(held) - set(body['keep']):
                    del held[key]
                return self.reply(200, {'status': True})
            if isinstance(body, dict) and isinstance(body.get('update'), dict):
                held.update(body['update'])
                return self.reply(200, {'status': True, 'updated': list(body['update'])})
            return self.reply(400, {'error': 'expected {"keep": [..]} or {"update": {..}}'})
        if is_('GET', r'/api/v1/identities/([^/]+)/users/') and m[1] in SEED['identities']:
            return self.reply(200, users.get(m[1], {}))
        if is_('GET', r'/api/v1/cas/([^/]+)/') and m[1] in SEED['cas']:
            return self.reply(200, SEED['cas'][m[1]])
        if is_('POST', r'/api/v1/cas/([^/]+)/messages/') and m[1] in SEED['cas']:
            if m[1] in refuse:
                return self.reply(503, {'error': 'refusing messages (test control)'})
            messages.setdefault(m[1], []).append(text if body is None else body)
            return self.reply(200, {'status': True})
        if is_('GET', r'/api/v1/cas/([^/]+)/messages/') and m[1] in SEED['cas']:
            return self.reply(200, messages.get(m[1], []))
        if is_('GET', r'/binary/([^/]+)/(PelviVan\.exe)?') and m[1] in SEED['binary']:
            version = SEED['binary'][m[1]]
            if m[2]:
                exe = f'PelviVan {m[1]} build {version}\n'.encode()
                return self.reply(200, raw=exe, ctype='application/octet-stream')
            url = f"{'https' if ctx else 'http'}://{self.headers['Host']}/binary/{m[1]}/PelviVan.exe"
            return self.reply(200, {'version': version, 'url': url})
        if is_('GET', r'/control/([^/]+)/syncs/'):
            return self.reply(200, syncs.get(m[1], []))
        if is_('POST', r'/control/([^/]+)/refuse/'):
            (refuse.add if isinstance(body, dict) and body.get('refuse') else refuse.discard)(m[1])
            return self.reply(200, {'refuse': m[1] in refuse})
        if is_('DELETE', r'/control/([^/]+)/'):
            for held in (users, syncs, messages):
                held.pop(m[1], None)
            refuse.discard(m[1])
            return self.reply(200, {'status': True})
        if is_('GET', r'/control/([^/]+)/'):
            try:
                st = json.loads(status[m[1]])
            except (KeyError, TypeError, ValueError):
                st = status.get(m[1])
            return self.reply(200, {'connected': m[1] in sockets, 'status': st})
        self.reply(404, {'error': f'no route for {method} {path}'})


for verb in ('GET', 'POST', 'PUT', 'PATCH', 'DELETE'):  # the client may send "post"
    setattr(Handler, 'do_' + verb, Handler.route)
    setattr(Handler, 'do_' + verb.lower(), Handler.route)

class Server(ThreadingHTTPServer):
    def finish_request(self, request, address):  # TLS handshake in the connection's own thread
        if not ctx:
            return super().finish_request(request, address)
        try:
            tls = ctx.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:  # e.g. a bare port probe, or TLS < 1.2
            return print('TLS handshake failed:', address, e, flush=True)
        with tls:
            super().finish_request(tls, address)


server = Server(('0.0.0.0', 8000), Handler)
print('core stand-in on', 'https/wss' if ctx else 'http/ws', ':8000 / :8888', flush=True)
server.serve_forever()
