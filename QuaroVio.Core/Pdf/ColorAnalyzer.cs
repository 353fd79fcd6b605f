using System.Collections.Generic;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Pdf
{
    /// <summary>Renderiza cada página em baixa resolução (36 dpi) e mede a área colorida
    /// via canais R/G/B.</summary>
    public sealed class ColorAnalyzer
    {
        public int SampleDpi { get; init; } = 36;
        /// <summary>Limite de cobertura para tratar a página como colorida. Ruído
        /// de antialiasing em tinta preta fica abaixo disso — só figura com cor real
        /// passa do limiar.</summary>
        public double MinColorCoveragePercent { get; init; } = 0.15;
        /// <summary>Diferença mínima entre R/G/B para contar como cor.</summary>
        public int ChromaThreshold { get; init; } = 16;

        public void Analyze(IPdfDocument doc, IList<QuaroVio.Core.Models.PdfPageInfo> pages, System.Threading.CancellationToken ct = default)
        {
            Analyze(doc, pages, 0, pages.Count, ct);
        }

        /// <summary>Só o pedaço de páginas pedido.</summary>
        public void Analyze(IPdfDocument doc, IList<QuaroVio.Core.Models.PdfPageInfo> pages, int inicio, int quantidade, System.Threading.CancellationToken ct = default)
        {
            // The range is clamped to the list: a negative count does nothing and a range past the
            // end stops at the last page.
            int fim = System.Math.Min(pages.Count, inicio + System.Math.Max(0, quantidade));
            for (int i = System.Math.Max(0, inicio); i < fim; i++)
            {
                ct.ThrowIfCancellationRequested();
                var page = pages[i];
                // Points are 1/72 inch, so an A4 page of 595×842 pt at 36 dpi is rendered at
                // 298×421 pixels; never below 1×1.
                int w = System.Math.Max(1, (int)System.Math.Round(page.WidthPt / 72.0 * SampleDpi));
                int h = System.Math.Max(1, (int)System.Math.Round(page.HeightPt / 72.0 * SampleDpi));
                using var bitmap = doc.RenderPage(i, w, h);
                double coverage = ImageOps.MeasureColorCoverage(bitmap, ChromaThreshold);
                page.ColorCoveragePercent = coverage;
                // The coverage value is compared as the percentage the measure returns, so the
                // default 0.15 means 0.15 % of the page's pixels.
                page.Color = coverage >= MinColorCoveragePercent ? PageColor.Color : PageColor.Grayscale;
            }
        }
    }
}
