using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuaroVio.Core.Printing;

public sealed record LigacaoDaImpressora(
    TipoDeLigacao Tipo,
    string? Endereco,
    string Comunidade,
    string Porta,
    bool Wsd);

/// <summary>
/// De onde sai a ficha que alguém enroscou: pela rede, pelo cabo ou de uma fila que não fala nada.
///
/// O nome da máquina não basta. A porta da fila é o que diz:
///
///     Dnssnmp_IP_203.0.113.65   →  rede, e o endereço está no nome da porta
///     WSD-…                     →  rede, no protocolo WS-Discovery
///     USB001                    →  cabo, e atiçar é errar de máquina
///     FXPRINT:                  →  fila de fax, que não imprime nada
/// </summary>
public static class Ligacoes
{
    // -------------------------------------------------------------- fila encalhada

    // Estes bits do campo `Status` do PRINTER_INFO_2 são o que o próprio Windows sabe da fila.
    // O "pede atenção" é USER_INTERVENTION | ERROR.
    private const uint PAUSED            = 0x0000_0001;
    private const uint ERROR             = 0x0000_0002;
    private const uint PAPER_JAM         = 0x0000_0008;
    private const uint PAPER_OUT         = 0x0000_0010;
    private const uint PAPER_PROBLEM     = 0x0000_0040;
    private const uint OFFLINE           = 0x0000_0080;
    private const uint OUTPUT_BIN_FULL   = 0x0000_0800;
    private const uint NOT_AVAILABLE     = 0x0000_1000;
    private const uint NO_TONER          = 0x0004_0000;
    private const uint USER_INTERVENTION = 0x0010_0000;
    private const uint DOOR_OPEN         = 0x0040_0000;

    /// <summary>
    /// O que a impressora diz que tem de errado, pelo `Status` dela. Vazio quando ela acha que
    /// está tudo bem — e isso não prova nada: frisket aberto, rolo sujo e trabalho alheio na
    /// frente da fila todos passam por "Impressora pronta".
    /// </summary>
    public static string ProblemaNaFila(string impressora)
    {
        try
        {
            // A queue that cannot even be opened or read reports no problem, the same as a healthy
            // one.
            if (Consultar(impressora) is not var (_, status)) return "";
            // The first matching bit wins, so the specific causes (jam, door, paper, toner) are
            // tested before the generic USER_INTERVENTION | ERROR. A jam that also sets ERROR must
            // still read "Enroscou papel".
            if ((status & PAPER_JAM) != 0)                                  return "Enroscou papel";
            if ((status & DOOR_OPEN) != 0)                                  return "Porta aberta";
            if ((status & (PAPER_OUT | PAPER_PROBLEM)) != 0)                return "Sem papel";
            if ((status & NO_TONER) != 0)                                   return "Sem toner";
            if ((status & OUTPUT_BIN_FULL) != 0)                            return "Bandeja de saída cheia";
            if ((status & (OFFLINE | NOT_AVAILABLE)) != 0)                  return "Fora do ar";
            if ((status & PAUSED) != 0)                                     return "Fila pausada";
            if ((status & (USER_INTERVENTION | ERROR)) != 0)                return "Pede atenção";
            return "";
        }
        catch
        {
            // Any spooler or interop failure is reported as "no known problem", never as an
            // exception.
            return "";
        }
    }

    /// <summary>
    /// Field order and types must match the native PRINTER_INFO_2 exactly. Moving or dropping a
    /// field shifts `Status` and every pointer after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint   Attributes;
        public uint   Priority;
        public uint   DefaultPriority;
        public uint   StartTime;
        public uint   UntilTime;
        public uint   Status;
        public uint   cJobs;
        public uint   AveragePPM;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    /// <summary>Porta e estado da fila; nulo quando ela nem pôde ser consultada.</summary>
    private static (string Porta, uint Status)? Consultar(string impressora)
    {
        // The handle is closed in the outer finally only when OpenPrinter succeeded. Every early
        // return after this point still closes it.
        if (!OpenPrinter(impressora, out var hImp, IntPtr.Zero) || hImp == IntPtr.Zero)
            return null;
        try
        {
            // The first call passes no buffer and is expected to fail. It only reports in cbNeeded
            // how many bytes level 2 needs.
            GetPrinter(hImp, 2, IntPtr.Zero, 0, out var cbNeeded);
            if (cbNeeded <= 0) return null;

            // The buffer must hold the struct plus the strings it points to, which is why it is
            // sized by cbNeeded and not by the struct size.
            var buffer = Marshal.AllocHGlobal(cbNeeded);
            try
            {
                if (!GetPrinter(hImp, 2, buffer, cbNeeded, out _)) return null;
                // The string pointers point into `buffer`, so the port name must be copied out
                // here, before the finally frees it.
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer);
                return (Marshal.PtrToStringUni(info.pPortName) ?? "", info.Status);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(hImp); }
    }

    // ------------------------------------------------------------------ qual é a porta

    /// <summary>
    /// qual é a ligação desta fila.
    ///
    /// Se o operador digitou o endereço, vale o que ele digitou — e a ligação é por rede,
    /// porque digitar número é o jeito de dizer que é de rede.
    /// </summary>
    public static LigacaoDaImpressora Descobrir(string impressora, string informado)
    {
        var porta = "";
        try { porta = Consultar(impressora)?.Porta ?? ""; }
        catch { /* o Spooler não responde: caímos no palpite pelo nome */ }

        // A queue can be bound to several ports, as in "USB001, USB002"; only the first one, here
        // "USB001", decides the connection.
        var primeira = porta.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .FirstOrDefault() ?? "";
        var wsd = primeira.StartsWith("WSD", StringComparison.OrdinalIgnoreCase);

        // Se alguém digitou o endereço, vale o que ele digitou e a ligação é por rede.
        if (!string.IsNullOrWhiteSpace(informado))
        {
            // A typed address always wins. The SNMP community still comes from the port's registry
            // entry when it has one, otherwise "public".
            return new LigacaoDaImpressora(TipoDeLigacao.Rede, informado.Trim(),
                ComunidadeDaPorta(primeira) ?? "public", primeira, wsd);
        }

        // Se só existe a porta USB, o cabo está nela: atiçar é errar de máquina.
        if (primeira.StartsWith("USB",  StringComparison.OrdinalIgnoreCase) ||
            primeira.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase) ||
            primeira.StartsWith("LPT",  StringComparison.OrdinalIgnoreCase) ||
            primeira.StartsWith("COM",  StringComparison.OrdinalIgnoreCase))
            return new LigacaoDaImpressora(TipoDeLigacao.Usb, null, "public", primeira, false);

        // Fila sem máquina nenhuma do outro lado: fax, arquivo, imagem do driver… Sem porta, uma
        // fila "\\servidor\fila" ainda cai no palpite pelo nome, no fim.
        if ((primeira.Length == 0 && !impressora.StartsWith("\\\\")) || primeira.EndsWith(":") ||
            primeira.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase) ||
            primeira.Contains("PDF", StringComparison.OrdinalIgnoreCase) ||
            primeira.Contains("XPS", StringComparison.OrdinalIgnoreCase) ||
            primeira.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ||
            primeira.StartsWith("ONENOTE", StringComparison.OrdinalIgnoreCase))
            return new LigacaoDaImpressora(TipoDeLigacao.Outra, null, "public", primeira, false);

        // Endereço no nome da porta.
        var tcp = PortaTcp(primeira);
        // Looks the port up under the Standard TCP/IP Port monitor. A name that is not registered
        // there falls through to the WSD and regex checks.
        if (tcp is var (host, comunidade))
            return new LigacaoDaImpressora(TipoDeLigacao.Rede, host, comunidade, primeira, false);

        // Porta WSD, sem IP no nome: o endereço vem do provider WSD.
        if (wsd)
            return new LigacaoDaImpressora(TipoDeLigacao.Rede, EnderecoWsd(impressora), "public", primeira, true);

        // Último recurso: um IPv4 qualquer no nome da porta.
        var ip = Ipv4.Match(primeira);
        if (ip.Success)
            return new LigacaoDaImpressora(TipoDeLigacao.Rede, ip.Groups[1].Value, "public", primeira, false);

        // Rede/protocolo que não somos capaz de interpretar: sem o destino a gente não sabe o que é isso.
        // ligação por fila de rede não conhecido é tudo o que sobrou
        return new LigacaoDaImpressora(impressora.StartsWith("\\\\") ? TipoDeLigacao.Rede : TipoDeLigacao.Outra,
                                       null, "public", primeira, false);
    }

    /// <summary>
    /// Ends in a backslash because the port name is appended directly to form the subkey path.
    /// </summary>
    private const string ChaveTcp =
        @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";

    /// <summary>Nome ou endereço e comunidade SNMP de uma porta do Standard TCP/IP Port.</summary>
    private static (string Host, string Comunidade)? PortaTcp(string porta)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ChaveTcp + porta);
            if (key is null) return null;

            // Missing or non-string values become "" so the length checks below can handle them.
            var nome       = (key.GetValue("HostName") as string ?? "").Trim();
            var endereco   = (key.GetValue("IPAddress") as string ?? "").Trim();
            var comunidade = (key.GetValue("SNMP Community") as string ?? "").Trim();

            // Vale o "HostName"; sem ele, o "IPAddress".
            return (nome.Length > 0 ? nome : endereco) is var host && host.Length > 0
                ? (host, comunidade.Length > 0 ? comunidade : "public")
                : null;
        }
        catch { return null; }
    }

    private static string? ComunidadeDaPorta(string porta)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ChaveTcp + porta);
            // An empty community counts as none, so the caller falls back to "public".
            return key?.GetValue("SNMP Community") is string c && c.Length > 0 ? c : null;
        }
        catch { return null; }
    }

    private static readonly Regex Ipv4 = new(@"(?<!\d)(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// Endereço de uma impressora pura-WSD, lido do WSD Provider que o driver mantém.
    ///
    /// A porta do Spooler não dá: o nome dela é um identificador opaco, não IP. Só o registro do
    /// provider carrega o endereço e o nome que o driver anuncia — por exemplo,
    /// "http://203.0.113.62:5358/geo" em "LocationInformation".
    /// </summary>
    private static string? EnderecoWsd(string impressora)
    {
        const string chave = @"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider";
        try
        {
            using var prov = Registry.LocalMachine.OpenSubKey(chave);
            if (prov is null) return null;

            // Uma entrada por impressora descoberta; a mesma máquina pode aparecer mais de uma vez,
            // com o mesmo nome e o mesmo LocationInformation.
            string? parecida = null;
            // Subkeys are scanned in registry order. An exact FriendlyName match returns
            // immediately, while a partial match only counts if no exact one turns up.
            foreach (var nomeSub in prov.GetSubKeyNames())
            {
                using var sub = prov.OpenSubKey(nomeSub);
                var nome = (sub?.GetValue("FriendlyName") as string ?? "").Trim();
                var loc  = sub?.GetValue("LocationInformation") as string ?? "";
                var ip   = Ipv4.Match(loc);
                // Entries with no name or no IPv4 in LocationInformation are skipped; they cannot
                // answer the lookup.
                if (nome.Length == 0 || !ip.Success) continue;

                if (string.Equals(nome, impressora, StringComparison.CurrentCultureIgnoreCase))
                    return ip.Groups[1].Value;

                // Sem o nome exato por causa de um " (2)" que o Windows acrescenta a nomes repetidos:
                // o que interessa é o endereço, que é o mesmo.
                parecida ??= impressora.Contains(nome, StringComparison.CurrentCultureIgnoreCase) ||
                             nome.Contains(impressora, StringComparison.CurrentCultureIgnoreCase)
                    ? ip.Groups[1].Value : null;
            }
            // Null when no entry matched, not even partially; the connection then stays Rede with
            // no address.
            return parecida;
        }
        catch { return null; }
    }
}
