using System.Text.RegularExpressions;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Casa nomes de papel entre drivers: "A4", "A4 (210 x 297 mm)" e "a4 210x297mm" são o mesmo
/// papel. O nome curto é o nome sem as medidas.
/// </summary>
public static class PaperMatch
{
    // As medidas entre parênteses ou no fim do nome: "(8,5 x 11 pol.)", "210 x 297 mm".
    private static readonly Regex Medidas = new(
        @"\s*(\([^)]*\)|\d+([.,]\d+)?\s*[x×]\s*\d+([.,]\d+)?\s*(mm|cm|in|pol\.?|"")?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>O nome sem as medidas ("A4 (210 x 297 mm)" vira "A4").</summary>
    public static string NomeCurto(string? nome)
    {
        var n = (nome ?? "").Trim();
        var curto = Medidas.Replace(n, "").Trim();
        // Um nome que é só medida fica como veio.
        return curto.Length > 0 ? curto : n;
    }

    public static bool MesmoNome(string? a, string? b) =>
        string.Equals(NomeCurto(a), NomeCurto(b), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>O papel do catálogo com este nome: o nome exato primeiro, senão o mesmo nome curto.</summary>
    public static PaperInfo? Achar(IEnumerable<PaperInfo>? papeis, string? nome)
    {
        if (papeis is null || string.IsNullOrWhiteSpace(nome)) return null;
        var lista = papeis.ToList();
        return lista.FirstOrDefault(p => string.Equals(p.Name, nome.Trim(), StringComparison.CurrentCultureIgnoreCase))
            ?? lista.FirstOrDefault(p => MesmoNome(p.Name, nome));
    }
}
