using System.Drawing.Printing;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Divisão de impressão: o mesmo documento em duas ou mais impressoras, cada uma com as
/// próprias cópias e as próprias opções (bandeja, cor, duplex e papel).
///
/// Cada linha útil da divisão vira um trabalho próprio, com o perfil do documento
/// sobreposto pelas opções da linha.
/// </summary>
public static class CopyPlanner
{
    /// <summary>Quantas linhas da divisão valem: impressora escolhida e pelo menos uma cópia.</summary>
    public static int UsefulTargets(PrintProfile p) =>
        p.CopyTargets?.Count(t => t.Copies > 0 && !string.IsNullOrWhiteSpace(t.PrinterName)) ?? 0;

    /// <summary>Vale divisão quando existe pelo menos uma linha útil.</summary>
    public static bool IsSplit(PrintProfile p) => UsefulTargets(p) > 0;

    /// <summary>
    /// Total de cópias que a divisão envia: a soma de todas as linhas úteis; o que não é
    /// útil não entra.
    /// </summary>
    public static int TotalCopies(PrintProfile p) =>
        p.CopyTargets?.Where(t => t.Copies > 0 && !string.IsNullOrWhiteSpace(t.PrinterName)).Sum(t => t.Copies) ?? 0;

    /// <summary>
    /// A divisão existe e está vazia (toda em zero, ou sem escolher impressora): assim o
    /// documento não imprime nada.
    /// </summary>
    public static bool IsEmpty(PrintProfile p) => p.CopyTargets?.Count > 0 && UsefulTargets(p) == 0;

    /// <summary>
    /// Deixa o perfil coerente: com divisão, os trechos saem e o número de cópias passa a
    /// ser a soma da divisão (pelo menos 1).
    /// </summary>
    public static void Sync(PrintProfile p)
    {
        if (!IsSplit(p)) return;
        // With a split, segments and split are mutually exclusive, and the copies total is kept at
        // least 1 even though each job takes its own row's count.
        p.Segments = null;
        p.Copies = Math.Max(1, TotalCopies(p));
    }

    /// <summary>
    /// Expande a divisão: um trabalho por linha útil, com as cópias da própria linha e o
    /// perfil do documento sobreposto pelas opções dela. A folha separadora vai só no
    /// primeiro.
    /// </summary>
    public static List<CopyJob> Expand(PrintProfile profile)
    {
        var lista = new List<CopyJob>();
        if (!IsSplit(profile)) return lista;
        bool primeiro = true;
        foreach (var alvo in profile.CopyTargets!)
        {
            // Rows with zero copies or no printer are skipped without resetting the flag, so the
            // separator sheet goes to the first useful row, not to row 0.
            if (!Util(alvo)) continue;
            lista.Add(new CopyJob(alvo, PerfilDo(profile, alvo, primeiro)));
            primeiro = false;
        }
        return lista;
    }

    /// <summary>Vale impressão: tem cópias e tem impressora escolhida.</summary>
    public static bool Util(CopyTarget alvo) => alvo.Copies > 0 && !string.IsNullOrWhiteSpace(alvo.PrinterName);

    /// <summary>
    /// Trabalho de uma linha isolada, com as cópias dadas (pelo menos 1): só a primeira
    /// linha útil leva a folha separadora, como em Expand.
    /// </summary>
    public static CopyJob? JobDoAlvo(PrintProfile profile, int indice, int copias)
    {
        if (!IsSplit(profile) || indice < 0 || indice >= profile.CopyTargets!.Count) return null;
        var alvo = profile.CopyTargets[indice];
        if (!Util(alvo)) return null;
        // The first useful index is recomputed over the whole list so that printing one row alone
        // gives the same separator decision as Expand.
        int primeiroUtil = profile.CopyTargets.FindIndex(Util);
        var perfil = PerfilDo(profile, alvo, indice == primeiroUtil);
        perfil.Copies = Math.Max(1, copias);
        return new CopyJob(alvo, perfil);
    }

    private static PrintProfile PerfilDo(PrintProfile profile, CopyTarget alvo, bool primeiro)
    {
        var perfil = profile.CloneForJob();
        perfil.PrinterName = alvo.PrinterName;
        perfil.Copies = alvo.Copies;
        // A tray name is kept only on the main printer. On another printer the tray is cleared
        // unless the row gives its own, because tray names belong to one printer.
        if (!string.IsNullOrWhiteSpace(alvo.PaperSource)) perfil.PaperSource = alvo.PaperSource;
        else if (!string.Equals(perfil.PrinterName, profile.PrinterName, StringComparison.CurrentCultureIgnoreCase))
            perfil.PaperSource = "";

        // O perfil de cor é da impressora principal: em outra impressora ele não vai.
        if (!string.Equals(perfil.PrinterName, profile.PrinterName, StringComparison.CurrentCultureIgnoreCase))
            perfil.IccProfile = "";

        if (alvo.Duplex is { } lado) perfil.Duplex = lado;
        if (alvo.ColorMode is { } cor) perfil.ColorMode = cor;
        if (!string.IsNullOrWhiteSpace(alvo.PaperSize)) perfil.PaperSize = alvo.PaperSize;
        // This only turns the separator off. On the first job it stays whatever the document
        // profile says.
        if (!primeiro) perfil.InsertSeparatorSheet = false;
        return perfil;
    }

    // --- repartição proporcional em inteiros ---

    /// <summary>
    /// Reparte um total entre as posições pelo peso de cada uma, em números inteiros e com
    /// a soma certa: o que sobra vai para os maiores restos (no empate, para a de menor
    /// índice). Pesos zero ou negativos ficam com zero.
    /// </summary>
    public static List<int> Repartir(int total, IReadOnlyList<int> pesos)
    {
        var partes = new int[pesos.Count];
        int pesoTotal = pesos.Where(x => x > 0).Sum();
        if (total <= 0 || pesoTotal <= 0) return partes.ToList();

        var restos = new List<(int Indice, double Resto)>();
        int distribuido = 0;
        for (int i = 0; i < pesos.Count; i++)
        {
            if (pesos[i] <= 0) continue;
            // Example: total 10 with weights 1, 1, 1 gives 3.33 each, so the floors are 3, 3, 3
            // and the one copy left over goes to index 0, giving 4, 3, 3.
            double exato = (double)total * pesos[i] / pesoTotal;
            partes[i] = (int)Math.Floor(exato);
            distribuido += partes[i];
            restos.Add((i, exato - partes[i]));
        }
        // total minus distribuido is always smaller than the number of positive weights, because
        // each floor loses less than 1, so Take never runs short.
        foreach (var r in restos.OrderByDescending(x => x.Resto).ThenBy(x => x.Indice).Take(total - distribuido))
            partes[r.Indice]++;
        return partes.ToList();
    }

    /// <summary>
    /// Cópia das linhas do modelo com as cópias repartidas pelo peso de cada uma na
    /// tiragem (pelo menos 1): as linhas que não valem dão zero, e a soma é a tiragem.
    /// </summary>
    public static List<CopyTarget> Proporcional(IReadOnlyList<CopyTarget> modelo, int tiragem)
    {
        // Rows that do not count get weight 0 and end up with 0 copies, but they stay in the
        // output so the indices line up with the template.
        var pesos = modelo.Select(t => Util(t) ? t.Copies : 0).ToList();
        // A print run of 0 or less is raised to 1, so at least one copy is always placed when some
        // row counts.
        var partes = Repartir(Math.Max(1, tiragem), pesos);
        var saida = new List<CopyTarget>();
        for (int i = 0; i < modelo.Count; i++)
        {
            var t = modelo[i].Clone();
            t.Copies = partes[i];
            saida.Add(t);
        }
        return saida;
    }

    // --- exibição ---

    /// <summary>Ex.: "345 Xerox Preto e Branco  ·  199 HP Color".</summary>
    public static string Resumo(PrintProfile p)
    {
        return string.Join("  ·  ", Expand(p).Select(j =>
            $"{j.Profile.Copies} {j.Profile.PrinterName}"));
    }

    /// <summary>Ex.: "2 impressoras", quando a divisão usa mais de uma; senão vazio.</summary>
    public static string Badge(PrintProfile p)
    {
        // Printer names are compared without case, as elsewhere in this class, so "HP" and "hp"
        // count as one printer.
        int n = Expand(p).Select(j => j.Profile.PrinterName).Distinct(StringComparer.CurrentCultureIgnoreCase).Count();
        return n > 1 ? $"{n} impressoras" : "";
    }

    /// <summary>
    /// As impressoras em que um item chega, sem repetir e na ordem: as da divisão, as dos
    /// trechos, ou a impressora do perfil. Uma divisão vazia não dá nenhuma.
    /// </summary>
    public static List<string> PrintersOf(DocumentItem item)
    {
        var nomes = new List<string>();
        if (IsSplit(item.Settings))
        {
            nomes.AddRange(Expand(item.Settings).Select(j => j.Profile.PrinterName));
        }
        else if (!IsEmpty(item.Settings))
        {
            if (SegmentPlanner.IsSplit(item.Settings))
                nomes.AddRange(SegmentPlanner.Expand(item).Select(j => j.Profile.PrinterName));
            else
                nomes.Add(item.Settings.PrinterName);
        }
        return nomes.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Problemas da divisão, em texto para mostrar: impressora repetida, linha sem
    /// impressora, divisão vazia ou com uma impressora só.
    /// </summary>
    public static List<string> Problems(PrintProfile p)
    {
        var problemas = new List<string>();
        var linhas = p.CopyTargets ?? new List<CopyTarget>();

        // Only rows with copies are checked for repeats, so a zero-copy row naming the same
        // printer is not reported.
        var repetidas = linhas.Where(t => t.Copies > 0 && !string.IsNullOrWhiteSpace(t.PrinterName))
            .Select(t => t.PrinterName).GroupBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        foreach (var nome in repetidas)
            problemas.Add($"{nome} aparece em duas linhas: junte as cópias numa linha só.");

        int semImpressora = linhas.Count(t => t.Copies > 0 && string.IsNullOrWhiteSpace(t.PrinterName));
        if (semImpressora > 0)
            problemas.Add($"{semImpressora} linha(s) sem impressora escolhida.");

        if (IsEmpty(p))
            problemas.Add("Nenhuma impressora ficou com cópias: o arquivo não vai imprimir assim.");
        else if (UsefulTargets(p) == 1 && linhas.Count == 1)
            problemas.Add("Com uma impressora só não há divisão: adicione outra, ou desligue a divisão.");

        return problemas;
    }
}
