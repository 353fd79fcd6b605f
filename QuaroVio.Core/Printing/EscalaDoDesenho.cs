using System;
using System.Collections.Generic;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Escala do desenho dentro da célula de imposição, expressa como
/// porcentagem do tamanho natural do desenho.
/// </summary>
public static class EscalaDoDesenho
{
    /// <summary>Fator de escala do tamanho natural.</summary>
    public const double Natural = 1.3888888888888888;

    /// <summary>
    /// Fator de escala do conteúdo para o modo de escala e a geometria
    /// informados.
    /// </summary>
    /// <param name="modo">Modo de escala.</param>
    /// <param name="zoomPercent">Zoom personalizado; fora dele ignorado.</param>
    /// <param name="paginaW">Largura da página do desenho.</param>
    /// <param name="paginaH">Altura da página do desenho.</param>
    /// <param name="celulaW">Largura da célula disponível.</param>
    /// <param name="celulaH">Altura da célula disponível.</param>
    /// <returns>Fator de escala do conteúdo.</returns>
    public static double Fator(
        ScaleMode modo,
        double zoomPercent,
        double paginaW,
        double paginaH,
        double celulaW,
        double celulaH)
    {
        // A page with zero or negative width or height has no natural size to fit against, so the
        // natural factor is returned for every mode instead of dividing by zero.
        if (paginaW <= 0 || paginaH <= 0)
        {
            return Natural;
        }

        // The smaller ratio keeps the whole page inside the cell; a 200 x 100 page in a 100 x 100
        // cell gives min(0.5, 1.0) = 0.5.
        var cabeNa = Math.Min(celulaW / paginaW, celulaH / paginaH);

        // Any mode not listed falls back to fitting the cell.
        return modo switch
        {
            ScaleMode.FitToPage => cabeNa,
            ScaleMode.ShrinkToFit => Math.Min(Natural, cabeNa),
            ScaleMode.ActualSize => Natural,
            ScaleMode.Custom => Natural * (zoomPercent / 100d),
            _ => cabeNa,
        };
    }

    /// <summary>Converte o fator em porcentagem de 100 % como natural.</summary>
    public static int Porcentagem(double fator)
        => (int)Math.Round(fator / Natural * 100d);

    /// <summary>
    /// Porcentagem da folha quando todas as células têm a mesma porcentagem.
    /// Retorna <c>null</c> quando a mistura não cabe em um único rótulo.
    /// </summary>
    public static int? PorcentagemDaFolha(IEnumerable<double> fatores)
    {
        int? unica = null;
        foreach (var fator in fatores)
        {
            // Factors are compared after rounding to whole percentages, so factors that differ
            // only below half a percent count as equal.
            var pct = Porcentagem(fator);
            if (unica is null)
            {
                unica = pct;
            }
            else if (unica.Value != pct)
            {
                return null;
            }
        }

        // An empty sequence yields null, the same as a mixed sheet.
        return unica;
    }
}
