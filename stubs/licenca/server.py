#!/usr/bin/env python3
"""Substituto do servidor de licenças do QuaroVio, para os testes: um servidor HTTP em 127.0.0.1,
na porta dada no argumento, que lê cada POST /api/<endpoint>.php e sempre o recusa (HTTP 403, com
{"ok": false, "motivo": ..., "mensagem": ...}: o motivo e a mensagem dizem qual endpoint foi
recusado). Nunca ativa, nunca manda licença. O programa chega nele pela variável QUAROVIO_SERVIDOR.

    python3 stubs/licenca/server.py 8765
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Recusa(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        achado = re.fullmatch(r"/api/([a-z_]+)\.php", self.path.split("?")[0])
        try:
            pedido = json.loads(self.corpo() or b"{}")
        except ValueError:
            pedido = None
        if not achado:
            self.responder(404, "nao_encontrado", "Endereço desconhecido: " + self.path)
        elif not isinstance(pedido, dict):
            self.responder(400, "pedido_invalido", "O pedido não é um objeto JSON.")
        else:
            endpoint = achado.group(1)
            self.responder(403, endpoint + "_recusado",
                           f"O servidor de licenças local recusa todo pedido ({endpoint}).")

    def corpo(self):
        # HttpClient manda o JSON em pedaços (chunked) quando não diz o tamanho.
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        dados = b""
        while True:
            tamanho = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if tamanho == 0:
                while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                    pass
                return dados
            dados += self.rfile.read(tamanho)
            self.rfile.readline()

    def responder(self, codigo, motivo, mensagem):
        saida = json.dumps({"ok": False, "motivo": motivo, "mensagem": mensagem}).encode()
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(saida)))
        self.end_headers()
        self.wfile.write(saida)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Recusa).serve_forever()
