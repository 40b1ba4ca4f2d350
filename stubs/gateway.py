#!/usr/bin/env python3
"""Stand-in for the relay gateway: the /relay/* calls that ClaudeRelaySetup.exe makes.

Usage: gateway.py PORT ACCOUNTS.json
Listens on 127.0.0.1:PORT. Accounts live in ACCOUNTS.json (read afresh on each request, so a
balance edited there shows at the next refresh). A sent code is "mailed" by printing it.
"""
import hashlib, json, os, re, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

START_POINTS = 500
ACCOUNTS = sys.argv[2]
codes = {}


def load():
    if not os.path.exists(ACCOUNTS):
        return {}
    with open(ACCOUNTS, encoding='utf-8') as f:
        return json.load(f)


def save(accounts):
    with open(ACCOUNTS + '.tmp', 'w', encoding='utf-8') as f:
        json.dump(accounts, f, indent=1)
    os.replace(ACCOUNTS + '.tmp', ACCOUNTS)


def digest(password):
    return hashlib.sha256(password.encode('utf-8')).hexdigest()


def fail(message):
    return {'success': False, 'message': message}


def send_code(body):
    email = str(body.get('email', ''))
    if not re.fullmatch(r'[^@\s]+@[^@\s]+\.[^@\s]+', email):
        return fail('邮箱格式不正确')
    codes[email] = '%06d' % secrets.randbelow(1000000)
    print('code for %s: %s' % (email, codes[email]), flush=True)
    return {'success': True, 'message': ''}


def register(body):
    email, password = str(body.get('email', '')), str(body.get('password', ''))
    accounts = load()
    if not codes.get(email) or codes[email] != body.get('code'):
        return fail('验证码不正确或已过期')
    if email in accounts:
        return fail('该邮箱已注册，请直接登录')
    if len(password) < 8:
        return fail('密码至少 8 位')
    accounts[email] = {'password': digest(password), 'token': 'sk-' + secrets.token_hex(24), 'points': START_POINTS}
    save(accounts)
    del codes[email]
    return {'success': True, 'app_token': accounts[email]['token'], 'points_left': START_POINTS}


def login(body):
    account = load().get(str(body.get('email', '')))
    if account is None:
        return fail('该邮箱尚未注册')
    if account['password'] != digest(str(body.get('password', ''))):
        return fail('邮箱或密码不正确')
    return {'success': True, 'app_token': account['token'], 'points_left': account['points']}


def me(token):
    for account in load().values():
        if token and account['token'] == token:
            return {'success': True, 'points_left': account['points']}
    return fail('令牌无效')


class Handler(BaseHTTPRequestHandler):
    def answer(self, result):
        data = json.dumps(result, ensure_ascii=False).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        routes = {'/relay/send-code': send_code, '/relay/register': register, '/relay/login': login}
        length = int(self.headers.get('Content-Length') or 0)
        try:
            body = json.loads(self.rfile.read(length) or b'{}')
        except ValueError:
            body = None
        if self.path not in routes:
            self.send_error(404)
        else:
            self.answer(routes[self.path](body) if isinstance(body, dict) else fail('请求格式不正确'))

    def do_GET(self):
        if self.path != '/relay/me':
            return self.send_error(404)
        auth = self.headers.get('Authorization', '')
        self.answer(me(auth[7:] if auth.startswith('Bearer ') else ''))

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
