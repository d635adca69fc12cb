#!/usr/bin/env python3
"""Stand-in for the speech services that the library calls: Baidu's token service
(aip.baidubce.com/oauth/2.0/token) and text2audio (tsn.baidu.com/text2audio), and XunFei's TTS web
API (api.xfyun.cn/v1/service/v1/tts). They can't be reached here, so this is an HTTP proxy on
127.0.0.1 that answers for those three hosts itself and speaks the text with espeak-ng.

Usage: speech_server.py PORT. Point http_proxy at it; Mono sends https through it with CONNECT, which
is answered with TLS under a certificate signed by a local CA. The CA is made once with openssl in
STUB_CA_DIR (default ~/.cache/rennetec-stub-ca) and trusted for Mono with cert-sync --user.

Registered credentials, from the environment: BAIDU_CLIENT_ID and BAIDU_CLIENT_SECRET (default
YOUR_API_KEY and YOUR_SECRET_KEY, as in BaiduAI.cs), XUNFEI_APPID and XUNFEI_APIKEY (default
stubappid and stubapikey).
"""
import base64, hashlib, json, os, secrets, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

BAIDU_CLIENT_ID = os.environ.get('BAIDU_CLIENT_ID', 'YOUR_API_KEY')
BAIDU_CLIENT_SECRET = os.environ.get('BAIDU_CLIENT_SECRET', 'YOUR_SECRET_KEY')
XUNFEI_APPS = {os.environ.get('XUNFEI_APPID', 'stubappid'): os.environ.get('XUNFEI_APIKEY', 'stubapikey')}
CA_DIR = os.environ.get('STUB_CA_DIR', os.path.join(os.path.expanduser('~'), '.cache', 'rennetec-stub-ca'))

tokens = set()
cert_lock = threading.Lock()
contexts = {}


def openssl(*args):
    subprocess.run(['openssl', *args], check=True, capture_output=True)


def ensure_ca():
    ca = os.path.join(CA_DIR, 'ca.crt')
    if not os.path.exists(ca):
        os.makedirs(CA_DIR, exist_ok=True)
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=rennetec speech stand-in CA',
                '-keyout', os.path.join(CA_DIR, 'ca.key'), '-out', ca)
        subprocess.run(['cert-sync', '--user', ca], check=True, capture_output=True)


def tls_context(host):
    """A server context whose certificate for host is signed by the local CA, made on first use."""
    with cert_lock:
        if host not in contexts:
            crt, key = (os.path.join(CA_DIR, host + ext) for ext in ('.crt', '.key'))
            if not os.path.exists(crt):
                openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '825', '-subj', '/CN=' + host,
                        '-addext', 'subjectAltName=DNS:' + host, '-addext', 'basicConstraints=critical,CA:FALSE',
                        '-CA', os.path.join(CA_DIR, 'ca.crt'), '-CAkey', os.path.join(CA_DIR, 'ca.key'),
                        '-keyout', key, '-out', crt)
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(crt, key)
            contexts[host] = context
        return contexts[host]


def speak(text, lan, speed, pitch, amplitude, out_format, rate):
    """Speaks text with espeak-ng, then returns it as mp3 (lame) or as 16-bit PCM at rate (sox)."""
    with tempfile.TemporaryDirectory() as folder:
        wav, out = os.path.join(folder, 'speech.wav'), os.path.join(folder, 'speech.out')
        subprocess.run(['espeak-ng', '-v', 'cmn' if lan == 'zh' else 'en', '-s', str(speed), '-p', str(pitch),
                        '-a', str(amplitude), '-w', wav, text], check=True, capture_output=True)
        if out_format == 'mp3':
            subprocess.run(['lame', '--quiet', '--resample', str(rate / 1000), wav, out], check=True, capture_output=True)
        else:
            subprocess.run(['sox', wav, '-r', str(rate), '-c', '1', '-b', '16', '-e', 'signed-integer', '-t', 'raw', out],
                           check=True, capture_output=True)
        with open(out, 'rb') as f:
            return f.read()


def scaled(value, default, factor, offset, top):
    """Baidu's 0-15 scale onto espeak's: offset + factor * value, at most top."""
    try:
        number = int(value)
    except (TypeError, ValueError):
        number = default
    return min(top, offset + factor * max(0, number))


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    tunnel_host = None

    def log_message(self, format, *args):
        if os.environ.get('STUB_LOG'):
            super().log_message(format, *args)

    def do_CONNECT(self):
        host = self.path.rsplit(':', 1)[0]
        self.send_response(200, 'Connection Established')
        self.end_headers()
        self.connection = tls_context(host).wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')
        self.tunnel_host = host
        self.close_connection = False
        while not self.close_connection:
            self.handle_one_request()

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def reply(self, status, content_type, body):
        if isinstance(body, str):
            body = body.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        url = urlsplit(self.path)
        host = self.tunnel_host or url.hostname
        length = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(length).decode('utf-8') if length else ''
        params = {k: v[0] for k, v in parse_qs(url.query).items()}
        if self.command == 'POST' and 'x-www-form-urlencoded' in self.headers.get('Content-Type', ''):
            params.update({k: v[0] for k, v in parse_qs(body).items()})
        if host == 'aip.baidubce.com' and url.path == '/oauth/2.0/token':
            self.token(params)
        elif host == 'tsn.baidu.com' and url.path == '/text2audio':
            self.text2audio(params)
        elif host == 'api.xfyun.cn' and url.path == '/v1/service/v1/tts' and self.command == 'POST':
            self.xunfei(params)
        else:
            self.reply(404, 'text/plain', 'not found')

    def token(self, params):
        if (params.get('grant_type') != 'client_credentials' or params.get('client_id') != BAIDU_CLIENT_ID
                or params.get('client_secret') != BAIDU_CLIENT_SECRET):
            self.reply(401, 'application/json', json.dumps(
                {'error': 'invalid_client', 'error_description': 'unknown client id or secret'}))
            return
        token = secrets.token_hex(16)
        tokens.add(token)
        self.reply(200, 'application/json', json.dumps(
            {'access_token': token, 'expires_in': 2592000, 'scope': 'public audio_tts_post brain_all_scope'}))

    def text2audio(self, params):
        if params.get('tok') not in tokens:
            self.reply(200, 'application/json', json.dumps({'err_no': 502, 'err_msg': 'access token invalid'}))
        elif not params.get('tex', '').strip():
            self.reply(200, 'application/json', json.dumps({'err_no': 501, 'err_msg': 'tex is empty'}))
        else:
            audio = speak(params['tex'], params.get('lan'), scaled(params.get('spd'), 5, 15, 100, 450),
                          scaled(params.get('pit'), 5, 10, 0, 99), scaled(params.get('vol'), 5, 20, 0, 200), 'mp3', 16000)
            self.reply(200, 'audio/mp3', audio)

    def xunfei(self, params):
        appid, cur_time = self.headers.get('X-Appid', ''), self.headers.get('X-CurTime', '')
        x_param, check_sum = self.headers.get('X-Param', ''), self.headers.get('X-CheckSum', '')
        try:
            setting = json.loads(base64.b64decode(x_param).decode('utf-8'))
            rate = int(setting.get('auf', '').split('rate=')[1])
        except (ValueError, IndexError):
            setting, rate = None, 0
        if appid not in XUNFEI_APPS:
            error = ('10105', 'illegal access|illegal X-Appid')
        elif not cur_time.isdigit() or abs(time.time() - int(cur_time)) > 300:
            error = ('10105', 'illegal access|X-CurTime is expired')
        elif check_sum != hashlib.md5((XUNFEI_APPS[appid] + cur_time + x_param).encode('utf-8')).hexdigest():
            error = ('10105', 'illegal access|illegal X-CheckSum')
        elif setting is None or setting.get('aue') not in ('lame', 'raw') or rate <= 0:
            error = ('10106', 'invalid parameter|X-Param')
        elif not params.get('text', '').strip():
            error = ('10106', 'invalid parameter|text is empty')
        else:
            audio = speak(params['text'], 'zh', 175, 50, 100, 'mp3' if setting['aue'] == 'lame' else 'raw', rate)
            self.reply(200, 'audio/mpeg', audio)
            return
        self.reply(200, 'text/plain', json.dumps({'code': error[0], 'desc': error[1], 'data': '', 'sid': secrets.token_hex(8)}))


if __name__ == '__main__':
    ensure_ca()
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.daemon_threads = True
    server.serve_forever()
