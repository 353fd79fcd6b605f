namespace QuaroVio.Core.Costing;

/// <summary>Os valores de custo por clique, por folha de papel e por acabamento, e o ritmo da máquina.</summary>
public sealed class CostTable
{
    /// <summary>
    /// Default rates; every one can be set, and FinishingPerDocument starts at zero.
    /// </summary>
    public decimal ClickMono { get; set; } = 0.06m;

    public decimal ClickColor { get; set; } = 0.42m;

    public decimal SheetPaper { get; set; } = 0.045m;

    public decimal FinishingPerDocument { get; set; }

    public int PagesPerMinute { get; set; } = 30;
}
