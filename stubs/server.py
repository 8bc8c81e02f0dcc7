#!/usr/bin/env python3
"""Stand-in for the signing web service, on this machine: the calls the program posts to
/member/WebServices.aspx?r=<method> and the pages it opens, answered on port 80 of 127.0.0.1 and ::1.

Usage: server.py FOLDER [MINIMUM_CLIENT_VERSION]
Everything received is kept in FOLDER: clients/<id>/ (with a file 'present' once registered),
documents/<id>/ (the document's name, owner, content type, expected chunk count and chunks) and, once closed,
documents/<id>.<content type>, the decoded document.
"""
import base64, hashlib, html, os, socket, sys, threading, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

FOLDER = os.path.abspath(sys.argv[1])
MINIMUM_CLIENT_VERSION = sys.argv[2] if len(sys.argv) > 2 else '1.0.0.0'
CLIENTS = os.path.join(FOLDER, 'clients')
DOCUMENTS = os.path.join(FOLDER, 'documents')
lock = threading.Lock()


class ServiceError(Exception):
    def __init__(self, code, reason):
        super().__init__(reason)
        self.code, self.reason = code, reason


def read(path):
    with open(path, encoding='utf-8') as f:
        return f.read()


def write(path, text):
    with open(path, 'w', encoding='utf-8') as f:
        f.write(text)


def known_client(client_id):
    return bool(client_id) and os.path.isdir(os.path.join(CLIENTS, os.path.basename(client_id)))


def open_document(document_id):
    folder = os.path.join(DOCUMENTS, os.path.basename(document_id or ''))
    if not document_id or not os.path.isdir(folder):
        raise ServiceError('DocumentNotFound', 'Document %s was not found.' % document_id)
    if os.path.exists(os.path.join(folder, 'closed')):
        raise ServiceError('DocumentClosed', 'Document %s is already closed.' % document_id)
    return folder


def chunk_names(folder):
    return sorted(n for n in os.listdir(folder) if n.startswith('chunk'))


def ping(root):
    return {}


def get_minimum_client_version(root):
    return {'MinimumClientVersion': MINIMUM_CLIENT_VERSION}


def get_client_id(root):
    client_id = uuid.uuid4().hex
    os.makedirs(os.path.join(CLIENTS, client_id))
    return {'ClientId': client_id}


def add_document(root):
    if not known_client(root.get('ClientId')):
        raise ServiceError('UnknownClient', 'Client %s is not known.' % root.get('ClientId'))
    name = root.get('DocumentName')
    if not name:
        raise ServiceError('NoDocumentName', 'The document has no name.')
    document_id = uuid.uuid4().hex
    folder = os.path.join(DOCUMENTS, document_id)
    os.makedirs(folder)
    write(os.path.join(folder, 'name'), name)
    write(os.path.join(folder, 'client'), root.get('ClientId'))
    return {'DocumentId': document_id}


def add_pdf_chunk(root):
    folder = open_document(root.get('DocumentId'))
    if root.get('EncodeType') != 'BASE64':
        raise ServiceError('BadEncoding', 'Encoding %s is not supported.' % root.get('EncodeType'))
    contents = root.get('EncodedContents') or ''
    expected = len(chunk_names(folder)) + 1
    if root.get('ChunkNumber') != str(expected):
        raise ServiceError('ChunkOutOfOrder', 'Chunk %s came where chunk %d was expected.' % (root.get('ChunkNumber'), expected))
    if hashlib.md5(contents.encode('ascii')).hexdigest().upper() != root.get('ChunkHash'):
        raise ServiceError('BadChunkHash', 'Chunk %d does not match its hash.' % expected)
    write(os.path.join(folder, 'contenttype'), root.get('ContentType') or 'pdf')
    write(os.path.join(folder, 'expected'), root.get('ExpectedChunks') or '')
    write(os.path.join(folder, 'chunk%06d' % expected), contents)
    return {}


def close_pdf_document(root):
    document_id = root.get('DocumentId')
    folder = open_document(document_id)
    chunks = chunk_names(folder)
    if not chunks:
        raise ServiceError('NoChunks', 'Document %s has no chunk.' % document_id)
    expected = read(os.path.join(folder, 'expected'))
    if expected != str(len(chunks)):
        raise ServiceError('MissingChunks', 'Document %s has %d of %s chunks.' % (document_id, len(chunks), expected))
    try:
        data = base64.b64decode(''.join(read(os.path.join(folder, n)) for n in chunks), validate=True)
    except ValueError:
        raise ServiceError('BadContents', 'Document %s is not valid base64.' % document_id)
    with open(os.path.join(DOCUMENTS, document_id + '.' + read(os.path.join(folder, 'contenttype'))), 'wb') as f:
        f.write(data)
    write(os.path.join(folder, 'closed'), '')
    return {}


METHODS = {'Ping': ping, 'GetMinimumClientVersion': get_minimum_client_version, 'GetClientId': get_client_id,
           'AddDocument': add_document, 'AddPDFChunk': add_pdf_chunk, 'ClosePDFDocument': close_pdf_document}


def client_documents(client_id):
    rows = []
    for document_id in sorted(os.listdir(DOCUMENTS)):
        folder = os.path.join(DOCUMENTS, document_id)
        if os.path.isdir(folder) and read(os.path.join(folder, 'client')) == client_id:
            state = 'closed' if os.path.exists(os.path.join(folder, 'closed')) else 'open'
            rows.append('<li>%s (%s, %s)</li>' % (html.escape(read(os.path.join(folder, 'name'))), document_id, state))
    return '<ul>%s</ul>' % ''.join(rows)


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type):
        data = body.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        url = urlsplit(self.path)
        method = parse_qs(url.query).get('r', [''])[0]
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        response = ET.Element('Response')
        try:
            if url.path != '/member/WebServices.aspx' or method not in METHODS:
                raise ServiceError('UnknownMethod', 'Method %s is not known.' % method)
            try:
                root = ET.fromstring(body)
            except ET.ParseError:
                raise ServiceError('BadRequest', 'The request is not well-formed XML.')
            with lock:
                values = METHODS[method](root)
            response.set('Status', 'Ok')
            for name, value in values.items():
                response.set(name, value)
        except ServiceError as e:
            response.set('Status', 'Error')
            response.set('ErrorCode', e.code)
            response.set('Reason', e.reason)
        self.answer(200, ET.tostring(response, encoding='unicode'), 'text/xml; charset=utf-8')

    def do_GET(self):
        url = urlsplit(self.path)
        client_id = parse_qs(url.query).get('d', [''])[0]
        page = url.path.rsplit('/', 1)[-1]
        with lock:
            if not url.path.startswith('/member/') or page not in (
                    'ClientRegisterAsPresent.aspx', 'MemberConsole.aspx', 'EnvelopeStart.aspx'):
                return self.answer(404, '<html><body>Page not found.</body></html>', 'text/html')
            if not known_client(client_id):
                return self.answer(404, '<html><body>Unknown client.</body></html>', 'text/html')
            if page == 'ClientRegisterAsPresent.aspx':
                write(os.path.join(CLIENTS, client_id, 'present'), '')
                text = 'Client %s is present.' % client_id
            else:
                text = 'Documents of client %s:%s' % (client_id, client_documents(client_id))
        self.answer(200, '<html><body>%s</body></html>' % text, 'text/html; charset=utf-8')


class Server6(ThreadingHTTPServer):
    address_family = socket.AF_INET6


if __name__ == '__main__':
    os.makedirs(CLIENTS, exist_ok=True)
    os.makedirs(DOCUMENTS, exist_ok=True)
    servers = [ThreadingHTTPServer(('127.0.0.1', 80), Handler), Server6(('::1', 80), Handler)]
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print('Web-service stand-in on port 80, keeping what it receives in', FOLDER, flush=True)
    servers[0].serve_forever()
