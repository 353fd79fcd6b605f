using System.Drawing;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Pdf;

/// <summary>
/// Abstração sobre o motor de PDF.
/// </summary>
public interface IPdfDocument : IDisposable
{
    int PageCount { get; }

    IReadOnlyList<PdfPageInfo> Pages { get; }

    /// <summary>
    /// Returns a new bitmap owned by the caller, who must dispose it.
    /// </summary>
    Bitmap RenderPage(int pageIndex, int pixelWidth, int pixelHeight,
                      int rotateQuarters = 0, bool grayscale = false,
                      bool forPrinting = true);

    /// <summary>
    /// Desenha uma página DIRETO no HDC, no trecho [x, x+largura] x
    /// [y, y+altura] — sem bitmap intermediário. Devolve false se o motor não
    /// oferecer esse caminho (o chamador cai no render em bitmap).
    /// <paramref name="grayscale"/> pede a conversão p/b INTERNA do motor.
    /// </summary>
    bool DesenharDireto(IntPtr hdc, int pageIndex, int x, int y,
                        int largura, int altura, int rotateQuarters,
                        bool grayscale)
        => false;
}
