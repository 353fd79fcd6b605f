using System.Runtime.InteropServices;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Acompanha na fila do Windows os trabalhos enviados de cada pedido e, quando todos saem,
/// algum é apagado ou o limite de tempo passa, devolve o resultado do pedido.
///
/// A lista em acompanhamento fica gravada num arquivo, para continuar valendo depois que o
/// programa fecha, e o arquivo é apagado quando a lista fica vazia.
/// </summary>
public sealed class ConferenciaDaFila
{
    /// <summary>Quanto tempo um pedido fica esperando na fila antes de cair em «sem retorno».</summary>
    public static readonly TimeSpan Limite = TimeSpan.FromHours(24);

    /// <summary>Arquivo onde a lista em acompanhamento fica gravada.</summary>
    public static string Arquivo => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroVio", "fila-em-conferencia.json");

    private readonly object _trava = new();
    private List<Acompanhado> _lista;

    public ConferenciaDaFila()
    {
        // A missing or unreadable file gives an empty list, so the constructor does not throw on
        // bad saved data.
        _lista = Ler();
    }

    /// <summary>Quantos pedidos estão sendo acompanhados.</summary>
    public int Acompanhando
    {
        get
        {
            lock (_trava)
            {
                return _lista.Count;
            }
        }
    }

    /// <summary>Um trabalho no spool. Guarda o nome do documento para conferir depois que o
    /// número não foi reaproveitado por outro trabalho.</summary>
    private sealed class Trabalho
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public int Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("impressora")]
        public string Impressora { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("documento")]
        public string Documento { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("apagando")]
        public bool Apagando { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("feito")]
        public bool Feito { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("problema")]
        public string Problema { get; set; } = "";
    }

    private sealed class Acompanhado
    {
        [System.Text.Json.Serialization.JsonPropertyName("uid")]
        public string Uid { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("enviado")]
        public DateTime Enviado { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("trabalhos")]
        public List<Trabalho> Trabalhos { get; set; } = new();
    }

    /// <summary>Passa a acompanhar os trabalhos com número válido de um pedido.</summary>
    public void Acompanhar(string uid, IEnumerable<SpoolJob> trabalhos)
    {
        // Jobs without a positive number cannot be asked about later, so they are dropped; an
        // order left with none is not tracked at all.
        var novos = trabalhos
            .Where(t => t.JobId > 0)
            .Select(t => new Trabalho { Impressora = t.Printer, Id = t.JobId, Documento = t.DocumentName })
            .ToList();
        if (novos.Count == 0)
        {
            return;
        }

        lock (_trava)
        {
            // Local time is stored and later compared with DateTime.Now, so the 24 hour limit is
            // measured against the clock of this machine.
            _lista.Add(new Acompanhado { Uid = uid, Enviado = DateTime.Now, Trabalhos = novos });
            Gravar();
        }
    }

    /// <summary>
    /// Confere todos os pedidos acompanhados e devolve os que terminaram nesta vez. Esses
    /// saem da lista; os outros são conferidos de novo na próxima vez.
    /// </summary>
    public List<ResultadoDaFila> Conferir()
    {
        List<Acompanhado> copia;
        lock (_trava)
        {
            // The checks run on a copy outside the lock, so slow spooler calls do not block
            // Acompanhar; the Trabalho objects themselves are shared and get changed in place.
            copia = _lista.ToList();
        }
        if (copia.Count == 0)
        {
            return new List<ResultadoDaFila>();
        }

        var resultado = new List<ResultadoDaFila>();
        foreach (var a in copia)
        {
            foreach (var t in a.Trabalhos.Where(t => !t.Feito))
            {
                try
                {
                    // One failing job must not stop the others from being checked; an error just
                    // leaves the job open for the next pass.
                    Olhar(t);
                }
                catch
                {
                }
            }

            var todosFeitos = a.Trabalhos.All(t => t.Feito);
            // With the limit at 24 hours, an order sent at 09:00 becomes "sem_retorno" on the
            // first check after 09:00 the next day, if any job is still open.
            var estourou = DateTime.Now - a.Enviado > Limite;
            if (!todosFeitos && !estourou)
            {
                continue;
            }

            // The first job that has a problem gives the reason; jobs with no problem are skipped.
            var problema = a.Trabalhos.Select(t => t.Problema).FirstOrDefault(p => p.Length > 0) ?? "";
            // Deletion outweighs everything else: one deleted job marks the whole order as failed,
            // even if the other jobs printed.
            if (a.Trabalhos.Any(t => t.Feito && t.Apagando))
            {
                resultado.Add(new ResultadoDaFila(a.Uid, "falhou", DateTime.Now,
                    problema.Length > 0 ? $"apagado da fila ({problema})" : "apagado da fila do Windows antes de sair"));
            }
            else if (todosFeitos)
            {
                resultado.Add(new ResultadoDaFila(a.Uid, "concluido", DateTime.Now, ""));
            }
            else
            {
                resultado.Add(new ResultadoDaFila(a.Uid, "sem_retorno", DateTime.Now,
                    problema.Length > 0 ? $"ainda na fila depois de um dia ({problema})" : "ainda na fila depois de um dia"));
            }
        }

        lock (_trava)
        {
            // Removal goes by uid, so an order added to the list while this pass ran stays; two
            // entries sharing a uid would both go.
            var saem = resultado.Select(p => p.Uid).ToHashSet();
            _lista.RemoveAll(a => saem.Contains(a.Uid));
            Gravar();
        }
        return resultado;
    }

    private static void Olhar(Trabalho t)
    {
        if (!OpenPrinter(t.Impressora, out var hPrinter, IntPtr.Zero) || hPrinter == IntPtr.Zero)
        {
            return;
        }

        try
        {
            if (!GetJob(hPrinter, (uint)t.Id, 1, IntPtr.Zero, 0, out var cbNeeded))
            {
                var erroSizing = Marshal.GetLastWin32Error();
                if (erroSizing == 87 || erroSizing == 1168)
                {
                    // Gone from the spooler counts as done but not deleted, so an order that
                    // vanished this way ends as "concluido".
                    t.Feito = true; // o Windows já tirou esse trabalho da fila
                    return;
                }
                if (erroSizing != 122 || cbNeeded == 0)
                {
                    return;
                }
            }

            var pBuffer = Marshal.AllocHGlobal((int)cbNeeded);
            try
            {
                if (!GetJob(hPrinter, (uint)t.Id, 1, pBuffer, cbNeeded, out _))
                {
                    var erroFetch = Marshal.GetLastWin32Error();
                    if (erroFetch == 87 || erroFetch == 1168)
                    {
                        t.Feito = true;
                    }
                    return;
                }

                var info = Marshal.PtrToStructure<JOB_INFO_1>(pBuffer);
                var nomeNoSpool = Marshal.PtrToStringUni(info.pDocument) ?? "";
                // Mesma conta do FilaDoWindows: outro nome no mesmo número quer dizer que o
                // trabalho original já saiu e o número foi reaproveitado.
                if (t.Documento.Length > 0 && nomeNoSpool.Length > 0 && !string.Equals(nomeNoSpool, t.Documento, StringComparison.Ordinal))
                {
                    // Finishing this way sets no deletion flag, so the order can only end as
                    // completed or timed out.
                    t.Feito = true;
                    return;
                }

                var status = info.Status;
                // The spooler also deletes a job it has just printed, so the deleting bits only
                // mark a deletion when the printed and complete bits are clear.
                if ((status & (JOB_STATUS_DELETED | JOB_STATUS_DELETING)) != 0 &&
                    (status & (JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE)) == 0)
                {
                    // Apagando is set but the job is not marked done here; it only counts once
                    // Feito turns true on a later check, when the job has left the spooler.
                    t.Apagando = true;
                }
                // A job seen being deleted before it printed never counts as printed, even when the
                // printed or complete bits turn up later.
                if ((status & (JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE)) != 0 && !t.Apagando)
                {
                    t.Feito = true;
                    return;
                }

                // Checked in order: paper out, offline, intervention, then error or blocked; with
                // no such bit the last problem seen is kept.
                t.Problema = (status & JOB_STATUS_PAPEROUT) != 0 ? "sem papel"
                    : (status & JOB_STATUS_OFFLINE) != 0 ? "impressora fora do ar"
                    : (status & JOB_STATUS_USER_INTERVENTION) != 0 ? "a impressora pediu alguém"
                    : (status & (JOB_STATUS_ERROR | JOB_STATUS_BLOCKED_DEVQ)) != 0 ? "erro na impressora"
                    : t.Problema;
            }
            finally
            {
                Marshal.FreeHGlobal(pBuffer);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }

    private void Gravar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            // An empty list removes the file instead of writing an empty array, so the next start
            // finds no file.
            if (_lista.Count == 0)
            {
                if (File.Exists(Arquivo))
                {
                    File.Delete(Arquivo);
                }
                return;
            }
            // Writing to a temp file and moving it over keeps the old file whole if the write
            // breaks halfway.
            var tmp = Arquivo + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_lista));
            File.Move(tmp, Arquivo, true);
        }
        catch
        {
        }
    }

    private static List<Acompanhado> Ler()
    {
        try
        {
            if (!File.Exists(Arquivo))
            {
                return new List<Acompanhado>();
            }
            return System.Text.Json.JsonSerializer.Deserialize<List<Acompanhado>>(File.ReadAllText(Arquivo)) ?? new List<Acompanhado>();
        }
        catch
        {
            return new List<Acompanhado>();
        }
    }

    private const uint JOB_STATUS_ERROR = 0x00000002;
    private const uint JOB_STATUS_DELETING = 0x00000004;
    private const uint JOB_STATUS_OFFLINE = 0x00000020;
    private const uint JOB_STATUS_PAPEROUT = 0x00000040;
    private const uint JOB_STATUS_PRINTED = 0x00000080;
    private const uint JOB_STATUS_DELETED = 0x00000100;
    private const uint JOB_STATUS_BLOCKED_DEVQ = 0x00000200;
    private const uint JOB_STATUS_USER_INTERVENTION = 0x00000400;
    private const uint JOB_STATUS_COMPLETE = 0x00001000;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "GetJob", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJob(IntPtr hPrinter, uint jobId, uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public IntPtr pPrinterName;
        public IntPtr pMachineName;
        public IntPtr pUserName;
        public IntPtr pDocument;
        public IntPtr pDatatype;
        public IntPtr pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    private struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }
}
