"""Stand-in for the ThingIoT cloud API, which can't be reached from here: answers
POST /edge-data/data/getTagsTreeByGateway on 127.0.0.1:8080 from api.json. The program reaches it
through http_proxy=http://127.0.0.1:8080, so the code's fixed addresses stay as they are."""
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'api.json')))


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get('Content-Length', 0))).decode())
        if urlsplit(self.path).path != '/edge-data/data/getTagsTreeByGateway':
            return self.send_error(404)
        if self.headers.get('token') != DATA['token']:
            answer = {'code': 401, 'message': 'token无效，请重新登录'}
        else:
            answer = {'code': 200, 'data': DATA['gateways'].get(form.get('gatewayId', [''])[0], [])}
        body = json.dumps(answer, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(('127.0.0.1', 8080), Handler).serve_forever()
