using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Lê o contador da impressora por SNMP, sem usar o driver.
///
/// Pergunta ao IP da impressora os OIDs logo abaixo (MIB de impressora e MIB do host).
/// Não usa nenhuma biblioteca externa: o pedido e a resposta são pouca coisa em
/// ASN.1/BER, escritos à mão.
/// </summary>
/// <remarks>
/// Só lê. Se a impressora não responder, responder com erro ou não entregar o contador,
/// devolve nulo e quem chama segue sem ele.
/// </remarks>
public static class ContadorSnmp
{
    /// <summary>Total de páginas impressas, o contador que o relatório usa.</summary>
    public const string OidContador = "1.3.6.1.2.1.43.10.2.1.4.1.1";
    /// <summary>Unidade do contador acima. 7 = impressões; 8 = folhas.</summary>
    public const string OidUnidade = "1.3.6.1.2.1.43.10.2.1.3.1.1";
    /// <summary>Situação atual da impressora (3 = ociosa, 4 = imprimindo).</summary>
    public const string OidSituacao = "1.3.6.1.2.1.25.3.5.1.1.1";
    /// <summary>Palavras de erro em bits (bit 0 = MSB do primeiro byte).</summary>
    public const string OidErros = "1.3.6.1.2.1.25.3.5.1.2.1";

    /// <summary>Pergunta contador, unidade, situação e erros (SNMP v2c); se o contador não
    /// vier, pergunta de novo só por ele em SNMP v1. Devolve nulo quando não dá.</summary>
    public static LeituraDaImpressora? Ler(string endereco, string? comunidade = null, int esperaMs = 1500)
    {
        if (string.IsNullOrWhiteSpace(endereco)) return null;
        comunidade = string.IsNullOrWhiteSpace(comunidade) ? "public" : comunidade.Trim();

        IPAddress? ip;
        try
        {
            // Name lookup keeps only IPv4 addresses because the socket below is created for
            // InterNetwork.
            if (!IPAddress.TryParse(endereco.Trim(), out ip))
                ip = Dns.GetHostAddresses(endereco.Trim()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch { return null; }
        if (ip == null) return null;

        var valores = Perguntar(ip, comunidade, 1,
            new[] { OidContador, OidUnidade, OidSituacao, OidErros }, esperaMs);

        // Sem contador na primeira volta: tenta só ele, em SNMP v1.
        if (valores == null || !valores.ContainsKey(OidContador))
        {
            // Some printers drop or ignore a v2c request, so version 1 (value 0 here) is tried
            // with the counter alone. Asking for one OID also avoids losing it when a neighbouring
            // OID makes the whole v2c reply fail.
            var soContador = Perguntar(ip, comunidade, 0, new[] { OidContador }, esperaMs);
            if (soContador != null && soContador.ContainsKey(OidContador))
            {
                // If the first attempt gave nothing at all, the result holds only the counter, and
                // unit, status and errors take their defaults in Interpretar.
                valores ??= new();
                valores[OidContador] = soContador[OidContador];
            }
        }
        return Interpretar(valores);
    }

    /// <summary>Monta a leitura a partir do que veio da impressora. Nulo sem contador válido
    /// ou com unidade que não seja impressões (7) nem folhas (8).</summary>
    public static LeituraDaImpressora? Interpretar(Dictionary<string, object?>? valores)
    {
        if (valores == null || !valores.TryGetValue(OidContador, out var bruto) || bruto is not long contador || contador < 0)
            return null;

        // A missing or non-numeric unit counts as impressions (7), so a printer that only reports
        // the counter still gives a reading.
        long unidade = valores.TryGetValue(OidUnidade, out var u) && u is long lu ? lu : 7;
        if (unidade != 7 && unidade != 8) return null;

        // A missing status becomes 0, so both the printing and the idle flags come out false.
        long situacao = valores.TryGetValue(OidSituacao, out var s) && s is long ls ? ls : 0;
        var erros = valores.TryGetValue(OidErros, out var e) && e is byte[] be ? be : Array.Empty<byte>();

        return new LeituraDaImpressora(contador, unidade == 8, Problema(erros), situacao == 4, situacao == 3);
    }

    /// <summary>Texto do problema mais grave nas palavras de erro; vazio se não houver.</summary>
    public static string Problema(byte[] bits)
    {
        // Missing bytes count as zero, so a short or empty error string reports no problem.
        int primeiro = bits.Length == 0 ? 0 : bits[0];
        int segundo = bits.Length <= 1 ? 0 : bits[1];
        // The order of the checks sets priority. A jam hides every other bit, and "offline" is
        // reported only when nothing more specific is set.
        if ((primeiro & 0x04) != 0) return "Enroscou papel";
        if ((primeiro & 0x08) != 0) return "Porta aberta";
        if ((primeiro & 0x40) != 0) return "Sem papel";
        if ((primeiro & 0x10) != 0) return "Sem toner";
        if ((segundo & 0x20) != 0) return "Sem toner";
        if ((segundo & 0x08) != 0) return "Bandeja de saída cheia";
        if ((primeiro & 0x02) != 0) return "Fora do ar";
        return "";
    }

    /// <summary>
    /// Manda um GET à porta 161 e espera a resposta com a mesma identificação do pedido.
    /// Nulo quando não há resposta dentro do tempo.
    /// </summary>
    private static Dictionary<string, object?>? Perguntar(IPAddress ip, string comunidade, int versao,
        string[] oids, int esperaMs)
    {
        try
        {
            // Masking with 0x7fffffff keeps the request id non-negative, so it never equals the -1
            // that LerResposta reports when a reply cannot be read.
            int idPedido = System.Threading.Interlocked.Increment(ref _pedido) & 0x7fffffff;
            var data = MontarGet(versao, comunidade, idPedido, oids);

            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // The socket timeout and the deadline below use the same value, so one slow reply ends
            // the wait instead of the loop spinning past the deadline.
            udp.Client.ReceiveTimeout = esperaMs;
            // Connecting the UDP socket means only datagrams from this printer's address reach
            // Receive.
            udp.Connect(ip, 161);
            udp.Send(data, data.Length);

            var ate = DateTime.UtcNow.AddMilliseconds(esperaMs);
            while (DateTime.UtcNow < ate)
            {
                IPEndPoint? remoto = null;
                byte[] volta;
                try { volta = udp.Receive(ref remoto); }
                catch (SocketException) { return null; } // tempo esgotado ou recusa: sem resposta

                var leitura = LerResposta(volta, out var idResposta);
                // Replies with another id are skipped, for example late answers to an earlier
                // request, and the loop keeps waiting until the deadline.
                if (leitura != null && idResposta == idPedido) return leitura;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Monta um GetRequest SNMP com os OIDs pedidos.</summary>
    public static byte[] MontarGet(int versao, string comunidade, int id, IEnumerable<string> oids)
    {
        var lista = new List<byte>();
        foreach (var oid in oids)
            lista.AddRange(Tlv(0x30, Concat(Tlv(0x06, CodificarOid(oid)), new byte[] { 5, 0 })));

        // The PDU is tag 0xA0 (GetRequest) with id, error status 0 and error index 0, then the
        // variable bindings, each holding an OID and a NULL value (5, 0).
        var pdu = Tlv(0xA0, Concat(Inteiro(id), Inteiro(0), Inteiro(0), Tlv(0x30, lista.ToArray())));
        return Tlv(0x30, Concat(Inteiro(versao), Tlv(0x04, Encoding.ASCII.GetBytes(comunidade)), pdu));
    }

    /// <summary>Lê um GetResponse SNMP: devolve os valores por OID (números como long, OCTET
    /// STRING como bytes), ou nulo se a resposta não servir ou vier com erro.</summary>
    /// <param name="id">Devolve a identificação que veio na resposta, ou -1.</param>
    public static Dictionary<string, object?>? LerResposta(byte[] dados, out int id)
    {
        id = -1;
        try
        {
            int p = 0;
            // Each step moves p forward. A tag or length that does not match rejects the whole
            // reply, and any read past the end is caught below and gives null.
            if (!Entrar(dados, ref p, 0x30, out _)) return null;         // mensagem
            if (!LerInteiro(dados, ref p, out _)) return null;          // versão
            if (!Pular(dados, ref p, 0x04)) return null;                 // comunidade
            if (!Entrar(dados, ref p, 0xA2, out _)) return null;        // GetResponse

            if (!LerInteiro(dados, ref p, out var idLido)) return null;  // identificação
            id = (int)idLido;
            if (!LerInteiro(dados, ref p, out var erro)) return null;   // status
            if (!LerInteiro(dados, ref p, out _)) return null;          // índice do erro

            // Any non-zero error status drops the whole reply, even the bindings that came back
            // fine. That is why Ler asks again for the counter alone.
            if (erro != 0) return null;

            if (!Entrar(dados, ref p, 0x30, out var fimLista)) return null;
            var valores = new Dictionary<string, object?>();
            while (p < fimLista)
            {
                // The loop stops at the first binding that is not a SEQUENCE holding an OID, and
                // returns what was read up to that point.
                if (!Entrar(dados, ref p, 0x30, out var fimUma) || dados[p] != 0x06) break;
                p++;
                var tamOid = Tamanho(dados, ref p);
                var oid = DecodificarOid(dados, p, tamOid); p += tamOid;
                var tipo = dados[p++];
                var tam = Tamanho(dados, ref p);

                switch (tipo)
                {
                    case 0x02: // INTEGER
                    case 0x41: // Counter32
                    case 0x42: // Gauge32
                    case 0x43: // TimeTicks
                    case 0x46: // Counter64
                        // Only INTEGER is sign-extended. The unsigned SNMP types keep a leading
                        // 0x80 byte as magnitude, for example 0x80 0x00 gives 32768.
                        valores[oid] = Numero(dados, p, tam, tipo == 0x02);
                        break;
                    case 0x04: // OCTET STRING, guardado cru
                        valores[oid] = dados.AsSpan(p, tam).ToArray();
                        break;
                    default:
                        break; // tipo que não interessa aqui
                }

                // p jumps to the end of the binding, whatever its type, so unknown types and
                // unread bytes are skipped.
                p = fimUma;
            }

            return valores;
        }
        catch
        {
            return null;
        }
    }

    // --- codificação BER ---

    private static byte[] Concat(params byte[][] partes)
    {
        var saida = new byte[partes.Sum(x => x.Length)];
        int p = 0;
        foreach (var parte in partes) { Buffer.BlockCopy(parte, 0, saida, p, parte.Length); p += parte.Length; }
        return saida;
    }

    private static byte[] Tlv(byte tipo, byte[] valor)
    {
        // The short form covers lengths up to 127, and 0x81/0x82 cover up to 65535. Anything
        // longer would lose its high bits.
        byte[] tam = valor.Length < 128 ? new[] { (byte)valor.Length }
                   : valor.Length <= 255 ? new byte[] { 0x81, (byte)valor.Length }
                   : new byte[] { 0x82, (byte)(valor.Length >> 8), (byte)valor.Length };
        return Concat(new byte[] { tipo }, tam, valor);
    }

    private static byte[] Inteiro(long v)
    {
        var saida = new List<byte>();
        // Bytes are emitted from least significant first until only sign bits are left. For
        // example, 200 gives C8, and the line below adds a 00 in front so it is not read as
        // negative.
        do { saida.Insert(0, (byte)(v & 0xFF)); v >>= 8; } while (v != 0 && v != -1);
        if ((saida[0] & 0x80) != 0 && v == 0) saida.Insert(0, 0); // mantém o sinal positivo
        return Tlv(0x02, saida.ToArray());
    }

    /// <summary>Codifica um OID em texto ("1.3.6...") no formato BER.</summary>
    public static byte[] CodificarOid(string oid)
    {
        var arcos = oid.Split('.').Select(uint.Parse).ToArray();
        // BER packs the first two arcs into one byte, 40*X+Y, so "1.3" becomes 43 (0x2B).
        var saida = new List<byte> { (byte)(arcos[0] * 40 + arcos[1]) };
        for (int i = 2; i < arcos.Length; i++)
        {
            uint v = arcos[i];
            var grupo = new List<byte> { (byte)(v & 0x7F) };
            v >>= 7;
            // Each later arc is base-128, with the high bit set on every byte except the last. For
            // example, 300 becomes 0x82 0x2C.
            while (v > 0) { grupo.Insert(0, (byte)(0x80 | (v & 0x7F))); v >>= 7; }
            saida.AddRange(grupo);
        }
        return saida.ToArray();
    }

    /// <summary>Decodifica um OID em BER para o texto ("1.3.6...").</summary>
    private static string DecodificarOid(byte[] d, int p, int len)
    {
        var sb = new StringBuilder();
        int fim = p + len;
        var b = d[p++];
        // This reverses the 40*X+Y packing. It is right for first arcs 0 and 1, which covers every
        // OID this class uses.
        sb.Append(b / 40).Append('.').Append(b % 40);
        ulong valor = 0;
        while (p < fim)
        {
            b = d[p++];
            valor = (valor << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) == 0) { sb.Append('.').Append(valor); valor = 0; }
        }
        return sb.ToString();
    }

    private static int Tamanho(byte[] d, ref int p)
    {
        var b = d[p++];
        if (b < 128) return b;
        int n = b & 0x7F, valor = 0;
        // Long-form length: the low 7 bits of the first byte give how many length bytes follow,
        // big-endian.
        for (int i = 0; i < n; i++) valor = (valor << 8) | d[p++];
        return valor;
    }

    /// <summary>Entra num TLV do tipo dado: avança até o valor e devolve onde ele acaba.</summary>
    private static bool Entrar(byte[] d, ref int p, byte tipo, out int fim)
    {
        fim = 0;
        if (p >= d.Length || d[p] != tipo) return false;
        p++;
        var tam = Tamanho(d, ref p);
        fim = p + tam;
        // A length that runs past the buffer is rejected, so fim can safely bound the loops that
        // follow.
        return fim <= d.Length;
    }

    private static bool Pular(byte[] d, ref int p, byte tipo)
    {
        if (!Entrar(d, ref p, tipo, out var fim)) return false;
        p = fim;
        return true;
    }

    private static bool LerInteiro(byte[] d, ref int p, out long v)
    {
        v = 0;
        if (p >= d.Length || d[p] != 0x02) return false;
        p++;
        var tam = Tamanho(d, ref p);
        v = Numero(d, p, tam, comSinal: true);
        p += tam;
        return true;
    }

    private static long Numero(byte[] d, int p, int len, bool comSinal)
    {
        long n = comSinal && len > 0 && (d[p] & 0x80) != 0 ? -1 : 0; // expande o sinal
        for (int i = 0; i < len; i++) n = (n << 8) | d[p + i];
        return n;
    }

    // Identificação dos pedidos, para casar cada resposta com o seu pedido.
    private static int _pedido = Environment.TickCount & 0x7fff;
}
