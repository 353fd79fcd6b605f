#!/usr/bin/env python3
# Substituto do site do QuaroVio para o feed de atualização e a lista de tutoriais: um servidor
# HTTP só em 127.0.0.1 (porta no primeiro argumento) que serve os arquivos desta pasta —
# versao.json, o instalador que ele aponta e tutoriais.json. A consulta (?versao=...) é ignorada.
# Uso: python3 server.py 8080   (e QUAROVIO_SERVIDOR=http://127.0.0.1:8080)
import functools
import http.server
import os
import sys

pasta = os.path.dirname(os.path.abspath(__file__))
servir = functools.partial(http.server.SimpleHTTPRequestHandler, directory=pasta)
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), servir).serve_forever()
