using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Decide como a impressao de um documento <i>separado pelo usuario</i> (<see cref="PrintProfile.Segments"/>)
/// vira passos da fila: cada segmento vira uma <see cref="SegmentJob"/> propria, na ordem da lista, com as
/// regras de impressora, cor, duplex, copias, papel, escala, bandeja e ICC do segmento.
/// </summary>
public static class SegmentPlanner
{
    /// <summary>Quem decide se um documento entra neste caminho (os demais seguem pra o caminho normal, intacto).</summary>
    public static bool IsSplit(PrintProfile p) => p.Segments is { Count: > 0 };

    /// <summary>
    /// Uma <see cref="SegmentJob"/> por segmento, na ordem da lista e ja com as paginas que cada um
    /// realmente pega dentro da faixa e da paridade do documento. Pagina ja usada por um segmento
    /// anterior so entra de novo se o segmento puder repetir. A folha separadora de operador
    /// (<see cref="PrintProfile.InsertSeparatorSheet"/>) fica so no primeiro segmento com paginas.
    /// </summary>
    public static List<SegmentJob> Expand(DocumentItem item)
    {
        var jobs = new List<SegmentJob>();
        var p = item.Settings;
        if (!IsSplit(p)) return jobs;

        // A negative page count is treated as zero pages.
        int total = Math.Max(0, item.PageCount);
        var permitidas = SheetPlanner
            .ApplyParity(SheetPlanner.ParsePageRange(p.PageRange, total), p.Parity)
            .ToHashSet();
        var comCor = item.Pages.Where(x => x.Color == PageColor.Color)
                                 .Select(x => x.Index)
                                 .ToHashSet();
        var usadas = new HashSet<int>();

        // O separador de operador entra so no primeiro segmento com paginas.
        bool separadorPendente = true;

        foreach (var seg in p.Segments)
        {
            // Colour and no-colour segments pick pages from the page colour analysis and ignore
            // the segment's own range; the document's range and parity still limit them through
            // permitidas.
            var faixa = seg.Auto switch
            {
                SegmentAuto.ComCor => Enumerable.Range(0, total).Where(comCor.Contains),
                SegmentAuto.SemCor => Enumerable.Range(0, total).Where(i => !comCor.Contains(i)),
                _                  => SheetPlanner.ParsePageRange(
                                      string.IsNullOrWhiteSpace(seg.PageRange) ? "0" : seg.PageRange, total),
            };

            // So paginas permitidas pelo documento; pagina ja usada so se o segmento puder repetir.
            var pedidas = faixa.Where(i => permitidas.Contains(i) && (seg.PodeRepetir || !usadas.Contains(i)))
                               .Distinct()
                               .OrderBy(i => i)
                               .ToList();
            // Marking happens after filtering, so pages a segment takes are blocked for every
            // later segment that cannot repeat, but never for earlier ones. Order in the segment
            // list therefore decides who gets a contested page.
            foreach (var i in pedidas) usadas.Add(i);

            // Perfil derivado: parte do perfil do documento e entram as regras do segmento; as paginas
            // a imprimir viram a faixa do passo e a paridade ja foi aplicada acima.
            var perfil = p.CloneForJob();
            // Parity is reset because pedidas already went through the document parity; applying
            // it again to the new range would drop pages a second time.
            perfil.Parity = PageParity.All;
            perfil.PageRange = ToRange(pedidas);
            if (!string.IsNullOrWhiteSpace(seg.PrinterName)) perfil.PrinterName = seg.PrinterName;
            perfil.ColorMode = seg.ColorMode;
            perfil.Duplex = seg.Duplex;
            // Copies below 1, or unset, keep the document count.
            if (seg.Copies is int c && c >= 1) perfil.Copies = c;
            if (!string.IsNullOrWhiteSpace(seg.PaperSize)) perfil.PaperSize = seg.PaperSize;
            if (seg.Scale is { } escala) perfil.ScaleMode = escala;
            if (seg.ZoomPercent is { } z && z > 0) perfil.ZoomPercent = z;
            if (!string.IsNullOrWhiteSpace(seg.PaperSource))
                perfil.PaperSource = seg.PaperSource;      // bandeja do segmento sobrepoe a do documento
            else if (!string.Equals(perfil.PrinterName, p.PrinterName, StringComparison.CurrentCultureIgnoreCase))
                perfil.PaperSource = "";   // herdada de OUTRA impressora (do documento) nao vale aqui: "auto" e a bandeja dela
            if (seg.IccProfile is not null)
            {
                perfil.IccProfile = seg.IccProfile;
                // An intent is only taken together with a segment profile; without one, the
                // document intent stays.
                if (seg.IccIntent is { } intencao) perfil.IccIntent = intencao;
            }
            else if (!string.Equals(perfil.PrinterName, p.PrinterName, StringComparison.CurrentCultureIgnoreCase))
                perfil.IccProfile = "";      // mesmo principio: ICC do documento nao atravessa pra outra maquina
            // O separador de operador entra no primeiro segmento que REALMENTE imprime paginas e morre
            // nos demais; um segmento sem pagina nenhuma nao leva separador.
            if (!separadorPendente || pedidas.Count == 0) perfil.InsertSeparatorSheet = false;
            if (pedidas.Count > 0) separadorPendente = false;
            // A job is added even when pedidas is empty, so the list always has one entry per
            // segment, in segment order.
            jobs.Add(new SegmentJob(seg, perfil, pedidas));
        }

        return jobs;
    }

    public static string ToRange(List<int> paginas)
    {
        // An empty list becomes "0", the same value Expand passes to ParsePageRange for a segment
        // with no range of its own.
        if (paginas.Count == 0) return "0";
        var partes = new List<string>();
        // Walks the sorted pages and emits 1-based runs. Example: [0,1,2,5,7,8] gives "1-3,6,8-9".
        // The list must be sorted ascending and free of duplicates, as Expand builds it, or runs
        // split or repeat.
        int ini = paginas[0], fim = paginas[0];
        // int.MinValue is appended as a sentinel that can never equal fim + 1, so the last open
        // run is flushed inside the loop without a separate step after it.
        foreach (var i in paginas.Skip(1).Append(int.MinValue))
        {
            if (i == fim + 1) { fim = i; continue; }
            partes.Add(ini == fim ? $"{ini + 1}" : $"{ini + 1}-{fim + 1}");
            ini = fim = i;
        }
        return string.Join(",", partes);
    }

    /// <summary>Paginas da faixa que nao cabem no que foi enviado (diagnostico, mostrado ao usuario).</summary>
    public static int Orphans(DocumentItem item)
    {
        // A document that is not split, or has no pages, never reports orphans.
        if (!IsSplit(item.Settings) || item.PageCount <= 0) return 0;
        var pedidas = SheetPlanner.ApplyParity(
            SheetPlanner.ParsePageRange(item.Settings.PageRange, item.PageCount),
            item.Settings.Parity);
        // Counts distinct pages across all segments, so a page printed by several repeating
        // segments is counted once. Pages are only ever taken from the allowed set, so the
        // difference is never negative; Math.Max only guards the result.
        int enviadas = Expand(item).SelectMany(j => j.Pages).Distinct().Count();
        return Math.Max(0, pedidas.Count - enviadas);
    }
}

/// <summary>
/// Tudo que as folhas de separador do documento levam num so pacote: quando aparecem
/// (<see cref="SeparatorWhen"/>), o que cada uma escreve, a bandeja e o driver POR IMPRESSORA,
/// quais arquivos carregam bandeja em cada impressora (<see cref="BandejasDosArquivos"/>) e quais
/// impressoras nao aceitam a folha (<see cref="SemFolha"/>).
/// </summary>
public sealed class SeparatorPlan
{
    public SeparatorWhen Quando { get; init; }
    public SeparatorGrouping Agrupamento { get; init; }
    /// <summary>Impressora → bandeja da folha dela ("" = qualquer / nao diz). Impressora ausente = bandeja "auto".</summary>
    public Dictionary<string, string> Bandejas { get; init; } = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>Impressora → driver das folhas que vao pra ela. Ausente = sem driver definido.</summary>
    public Dictionary<string, byte[]> Drivers { get; init; } = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>Escreve o <i>nome</i> na folha.</summary>
    public bool EscreverNome { get; init; }
    /// <summary>Escreve o <i>arquivo</i> na folha.</summary>
    public bool EscreverArquivo { get; init; }
    /// <summary>Texto acrescentado na folha pelo usuario.</summary>
    public string TextoPersonalizado { get; init; } = "";
    /// <summary>Por IMPRESSORA, quais arquivos do documento carregam bandeja indicada naquele
    /// dispositivo, na ordem.</summary>
    public Dictionary<string, List<string>> BandejasDosArquivos { get; init; } = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>Impressoras que <b>nao aceitam folha separadora</b>; ausente = <b>aceita</b>.</summary>
    public HashSet<string> SemFolha { get; init; } = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// A blank printer name always accepts the sheet, since it cannot be listed in SemFolha.
    /// </summary>
    public bool TemFolha(string impressora) =>
        string.IsNullOrWhiteSpace(impressora) || !SemFolha.Contains(impressora);
    /// <summary>Bandeja da folha na impressora dada ("" se nao foi definida — a folha sai na bandeja "auto" dela).</summary>
    public string BandejaDe(string impressora) =>
        impressora is not null && Bandejas.TryGetValue(impressora, out var v) ? v : "";
    /// <summary>Arquivos com bandeja indicada naquela impressora, na ordem, sem os vazios.</summary>
    public IReadOnlyList<string> BandejasDosArquivosDe(string impressora)
    {
        return impressora is not null && BandejasDosArquivos.TryGetValue(impressora, out var arquivos) && arquivos is not null
            ? arquivos.Where(b => !string.IsNullOrWhiteSpace(b)).ToList() : Array.Empty<string>();
    }
    /// <summary>Driver das folhas que vao pra esta impressora, ou null se nao foi definido (<see cref="Drivers"/>).</summary>
    public byte[]? DriverDe(string impressora) =>
        impressora is not null && Drivers.TryGetValue(impressora, out var v) ? v : null;

    /// <summary>Cópia profunda (listas e dicionários próprios). <c>with</c> é raso: trocar arquivo
    /// nunca pode mexer na seleção da impressão original.</summary>
    public SeparatorPlan Copia() => new()
    {
        Quando = Quando,
        Agrupamento = Agrupamento,
        Bandejas = new Dictionary<string, string>(Bandejas ?? [], StringComparer.CurrentCultureIgnoreCase),
        Drivers = (Drivers ?? []).ToDictionary(p => p.Key, p => p.Value.ToArray(), StringComparer.CurrentCultureIgnoreCase),
        EscreverNome = EscreverNome,
        EscreverArquivo = EscreverArquivo,
        TextoPersonalizado = TextoPersonalizado ?? "",
        BandejasDosArquivos = (BandejasDosArquivos ?? []).ToDictionary(
            p => p.Key,
            p => (p.Value ?? []).ToList(),
            StringComparer.CurrentCultureIgnoreCase),
        SemFolha = new HashSet<string>(SemFolha ?? [], StringComparer.CurrentCultureIgnoreCase),
    };
}

/// <summary>
/// Uma tarefa da fila: ou imprimir um documento (<see cref="Item"/> preenchido) ou soltar uma folha
/// separadora (<see cref="EhFolha"/>).
/// </summary>
public sealed record PrintStep(DocumentItem? Item, int Copias, string Impressora, string Titulo)
{
    /// <summary>
    /// A step with no document is always a separator sheet.
    /// </summary>
    public bool EhFolha => Item is null;
    /// <summary>O plano de separador desta tarefa.</summary>
    public SeparatorPlan? Plano { get; init; }
    /// <summary>Alvo: <c>-1</c> = qualquer um, 0..n = obrigatoriamente aquele.</summary>
    public int Alvo { get; init; } = -1;
    /// <summary>Cópia desta tarefa; <c>-1</c> = nao definida.</summary>
    public int Copia { get; init; } = -1;

    /// <summary>
    /// Material steps leave the printer and title empty; only separator sheets carry them.
    /// </summary>
    public static PrintStep Material(DocumentItem item, int copias = 0)
        => new(item, copias, "", "");

    public static PrintStep MaterialDaMaquina(DocumentItem item, int alvo, int copias)
        => new(item, copias, "", ""){ Alvo = alvo };

    public static PrintStep Folha(string impressora, string titulo)
        => new(null, 0, impressora, titulo);
}
