#!/usr/bin/env python3
# Substituto da impressora de rede para o ContadorSnmp: um agente SNMP v1/v2c em UDP (127.0.0.1,
# porta 161) que responde aos GET do contador de páginas e da sua unidade (MIB de impressora), da
# situação da impressora e das palavras de erro (MIB do host), com o seu próprio BER.
# O contador anda sozinho: cada leitura dele devolve o valor e soma --passo. As palavras de erro vêm
# do arquivo --erros (bytes em hexadecimal, ex.: "04" = papel enroscado), lido a cada pedido: com
# erro, a impressora fica parada (o contador não anda). Escreve "pronto" quando já escuta.
# Uso: python3 agent.py --contador 1000 --passo 3 --erros /tmp/erros
import argparse
import os
import socket
import sys

CONTADOR = "1.3.6.1.2.1.43.10.2.1.4.1.1"
UNIDADE = "1.3.6.1.2.1.43.10.2.1.3.1.1"
SITUACAO = "1.3.6.1.2.1.25.3.5.1.1.1"
ERROS = "1.3.6.1.2.1.25.3.5.1.2.1"


def tlv(tipo, valor):
    n = len(valor)
    tam = bytes([n]) if n < 128 else bytes([0x81, n]) if n < 256 else bytes([0x82, n >> 8, n & 0xFF])
    return bytes([tipo]) + tam + valor


def inteiro(v, tipo=0x02):
    return tlv(tipo, v.to_bytes(max(1, (v.bit_length() + 8) // 8), "big", signed=True))


def ler(dados, p):
    """Um TLV a partir de p: (tipo, valor, onde acaba)."""
    tipo, n = dados[p], dados[p + 1]
    p += 2
    if n & 0x80:
        k = n & 0x7F
        n = int.from_bytes(dados[p:p + k], "big")
        p += k
    return tipo, dados[p:p + n], p + n


def lista(dados):
    p, itens = 0, []
    while p < len(dados):
        tipo, valor, p = ler(dados, p)
        itens.append((tipo, valor))
    return itens


def oid(valor):
    arcos, v = [valor[0] // 40, valor[0] % 40], 0
    for b in valor[1:]:
        v = (v << 7) | (b & 0x7F)
        if not b & 0x80:
            arcos.append(v)
            v = 0
    return ".".join(map(str, arcos))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--endereco", default="127.0.0.1")
    parser.add_argument("--porta", type=int, default=161)
    parser.add_argument("--comunidade", default="public")
    parser.add_argument("--contador", type=int, default=1000)
    parser.add_argument("--passo", type=int, default=1)
    parser.add_argument("--unidade", type=int, default=7)
    parser.add_argument("--erros", default="")
    args = parser.parse_args()
    contador = args.contador

    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.bind((args.endereco, args.porta))
    print("pronto", flush=True)
    while True:
        pedido, de = s.recvfrom(4096)
        try:
            _, msg, _ = ler(pedido, 0)
            (_, versao), (_, comunidade), (tipo, pdu) = lista(msg)
            if tipo != 0xA0 or comunidade.decode() != args.comunidade:
                continue
            (_, ident), _, _, (_, ligacoes) = lista(pdu)
            oids = [lista(v)[0][1] for _, v in lista(ligacoes)]
        except (IndexError, ValueError, UnicodeDecodeError):
            continue

        erros = b""
        if args.erros and os.path.exists(args.erros):
            erros = bytes.fromhex(open(args.erros).read().strip())
        parada = any(erros)
        erros = (erros + b"\0\0")[:max(2, len(erros))]
        respostas, status, indice = [], 0, 0
        for i, bruto in enumerate(oids):
            o = oid(bruto)
            if o == CONTADOR:
                valor = inteiro(contador, 0x41)
                if not parada:
                    contador += args.passo
            elif o == UNIDADE:
                valor = inteiro(args.unidade)
            elif o == SITUACAO:
                valor = inteiro(1 if parada else 4 if args.passo else 3)   # outra, imprimindo, ociosa
            elif o == ERROS:
                valor = tlv(0x04, erros)
            elif versao[-1] == 0:
                status, indice, valor = 2, i + 1, tlv(0x05, b"")        # v1: noSuchName
            else:
                valor = tlv(0x80, b"")                                  # v2c: noSuchObject
            respostas.append(tlv(0x30, tlv(0x06, bruto) + valor))
        corpo = inteiro(int.from_bytes(ident, "big", signed=True)) + inteiro(status) + inteiro(indice) + tlv(0x30, b"".join(respostas))
        s.sendto(tlv(0x30, tlv(0x02, versao) + tlv(0x04, comunidade) + tlv(0xA2, corpo)), de)


if __name__ == "__main__":
    sys.exit(main())
