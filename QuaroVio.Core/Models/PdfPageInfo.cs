namespace QuaroVio.Core.Models;

/// <summary>Informação sobre uma página de um PDF (uma linha do mapa do print).</summary>
public sealed class PdfPageInfo
{
    /// <summary>
    /// Zero-based, unlike the one-based pages in the typed ranges.
    /// </summary>
    public required int Index { get; init; }          // 0-based
    public required double WidthPt { get; init; }     // pontos PDF
    public required double HeightPt { get; init; }    // pontos PDF
    /// <summary>
    /// Square pages count as portrait.
    /// </summary>
    public bool IsLandscape => WidthPt > HeightPt;
    public PageColor Color { get; set; }
    /// <summary>% da página coberta por pixels "coloridos".</summary>
    public double ColorCoveragePercent { get; set; }

    /// <summary>
    /// A PDF point is 1/72 inch, so 595 pt is about 209.9 mm.
    /// </summary>
    public double WidthMm => WidthPt * 25.4 / 72.0;
    public double HeightMm => HeightPt * 25.4 / 72.0;
}
