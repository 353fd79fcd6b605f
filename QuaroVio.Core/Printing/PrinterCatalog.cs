using System.Collections.Concurrent;
using System.Drawing.Printing;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>Uma bandeja (origem do papel) da impressora, com o número que o driver dá a ela.</summary>
public sealed record TrayInfo(string Name, int RawKind);

/// <summary>O que o driver diz da impressora: bandejas e papéis.</summary>
public sealed record PrinterDetails(string Name, IReadOnlyList<TrayInfo> Trays, IReadOnlyList<PaperInfo> PaperSizes);

/// <summary>Se a fila está pronta para imprimir e, senão, o que ela diz.</summary>
public sealed record PrinterStatus(bool Online, string State);

/// <summary>
/// As impressoras instaladas no Windows: nomes, bandejas e papéis pelo System.Drawing.Printing; o
/// estado da fila pelo spooler (<see cref="Ligacoes.ProblemaNaFila"/>). Fora do Windows não há
/// impressoras.
/// </summary>
public static class PrinterCatalog
{
    private static readonly TimeSpan ValidadeDoEstado = TimeSpan.FromSeconds(30);
    private static readonly ConcurrentDictionary<string, (PrinterStatus Estado, DateTime Lido)> Estados = new(StringComparer.CurrentCultureIgnoreCase);
    private static readonly ConcurrentDictionary<string, PrinterDetails?> Detalhes = new(StringComparer.CurrentCultureIgnoreCase);

    public static List<string> ListPrinterNames()
    {
        if (!OperatingSystem.IsWindows()) return [];
        return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
    }

    /// <summary>Bandejas e papéis da impressora; null quando ela não existe ou não responde.</summary>
    public static PrinterDetails? Describe(string printerName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(printerName)) return null;
        return Detalhes.GetOrAdd(printerName, nome =>
        {
            try
            {
                var ps = new PrinterSettings { PrinterName = nome };
                if (!ps.IsValid) return null;
                return new PrinterDetails(nome,
                    ps.PaperSources.Cast<PaperSource>().Select(s => new TrayInfo(s.SourceName, s.RawKind)).ToList(),
                    ps.PaperSizes.Cast<PaperSize>().Select(p => new PaperInfo(p.PaperName, p.RawKind, p.Width, p.Height)).ToList());
            }
            catch { return null; }
        });
    }

    /// <summary>O estado da fila, lido do spooler e guardado por alguns segundos.</summary>
    public static PrinterStatus GetStatus(string printerName)
    {
        var nome = printerName ?? "";
        if (Estados.TryGetValue(nome, out var guardado) && DateTime.UtcNow - guardado.Lido < ValidadeDoEstado)
            return guardado.Estado;
        var problema = Ligacoes.ProblemaNaFila(nome);
        var estado = new PrinterStatus(problema.Length == 0, problema.Length == 0 ? "Pronta" : problema);
        Estados[nome] = (estado, DateTime.UtcNow);
        return estado;
    }

    /// <summary>Esquece o que foi lido das impressoras: a próxima consulta pergunta de novo.</summary>
    public static void InvalidateStatusCache()
    {
        Estados.Clear();
        Detalhes.Clear();
    }

    /// <summary>As impressoras desta máquina com o estado de cada uma ("HP - Pronta"), para a conta.</summary>
    public static List<string> Report() =>
        ListPrinterNames().Select(n => n + " - " + GetStatus(n).State).ToList();
}
