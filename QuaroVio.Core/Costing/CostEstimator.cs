using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Costing;

/// <summary>O que um arquivo (ou um lote) gasta: dinheiro, folhas de papel, lados com e sem cor e tempo.</summary>
public sealed record CostEstimate(decimal Total, int PhysicalSheets, int ColorSides, int MonoSides, TimeSpan EstimatedTime)
{
    public static readonly CostEstimate Zero = new(0m, 0, 0, 0, TimeSpan.Zero);

    public CostEstimate Mais(CostEstimate outra) => new(Total + outra.Total, PhysicalSheets + outra.PhysicalSheets,
        ColorSides + outra.ColorSides, MonoSides + outra.MonoSides, EstimatedTime + outra.EstimatedTime);
}

/// <summary>
/// Estima pelas mesmas folhas que a impressão planeja: cada lado impresso paga um clique (colorido
/// quando o perfil é colorido e alguma página do lado tem cor), cada folha paga o papel e cada
/// cópia paga o acabamento. Folhas em branco e folhas já impressas (puxadas da bandeja) não pagam
/// clique.
/// </summary>
public static class CostEstimator
{
    /// <summary>O arquivo como ele sai: cópias divididas e trechos somam cada trabalho.</summary>
    public static CostEstimate Estimate(DocumentItem item, CostTable table)
    {
        var p = item.Settings;
        if (CopyPlanner.IsSplit(p))
            return Somar(CopyPlanner.Expand(p).Select(j => EstimateWith(item, j.Profile, table)));
        if (SegmentPlanner.IsSplit(p))
            return Somar(SegmentPlanner.Expand(item).Where(j => j.Pages.Count > 0).Select(j => EstimateWith(item, j.Profile, table)));
        return EstimateWith(item, p, table);
    }

    public static CostEstimate EstimateBatch(IEnumerable<DocumentItem> items, CostTable table) =>
        Somar(items.Select(i => Estimate(i, table)));

    /// <summary>As páginas do arquivo com outro perfil (um trabalho da divisão, um trecho).</summary>
    public static CostEstimate EstimateWith(DocumentItem item, PrintProfile profile, CostTable table)
    {
        if (item.PageCount == 0) return CostEstimate.Zero;
        bool duplex = PrintEngine.IsDuplexActive(profile);
        // Sem página nenhuma na faixa nada sai, nem a folha separadora.
        var folhas = SheetPlanner.PlanProfile(profile, item.PageCount, duplex) ?? [];

        int cor = 0, pb = 0;
        foreach (var f in folhas)
        {
            if (f.Kind is SheetKind.Blank or SheetKind.Inserida) continue;
            bool temCor = f.Slots.Any(s => s.PageIndex >= 0 && s.PageIndex < item.PageCount && item.Pages[s.PageIndex].Color == PageColor.Color);
            if (temCor && profile.ColorMode == ColorMode.Color) cor++; else pb++;
        }

        int copias = Math.Max(1, profile.Copies);
        // Em frente e verso, dois lados são uma folha; o último verso vazio ainda é papel.
        int porCopia = duplex ? (folhas.Count + 1) / 2 : folhas.Count;
        int papel = porCopia * copias;
        cor *= copias;
        pb *= copias;
        var total = cor * table.ClickColor + pb * table.ClickMono + papel * table.SheetPaper + copias * table.FinishingPerDocument;
        // O ritmo da máquina é em lados por minuto.
        var tempo = TimeSpan.FromMinutes((double)(cor + pb) / Math.Max(1, table.PagesPerMinute));
        return new CostEstimate(total, papel, cor, pb, tempo);
    }

    private static CostEstimate Somar(IEnumerable<CostEstimate> partes) => partes.Aggregate(CostEstimate.Zero, (a, b) => a.Mais(b));
}
