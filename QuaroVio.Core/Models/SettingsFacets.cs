using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Models;

/// <summary>Um aspecto da configuração de um arquivo ("cor": "preto e branco"). Quieto é o que está no
/// padrão e não precisa aparecer.</summary>
public sealed record Facet(string Key, string Text, bool Quiet = false);

/// <summary>A configuração de um arquivo em aspectos com chave, para a ordem de produção, o registro e o resumo.</summary>
public static class SettingsFacets
{
    /// <summary>Um aspecto por chave: impressora, bandeja, papel, cor, verso, copias, paginas, nup, escala,
    /// extras e driver.</summary>
    public static IEnumerable<Facet> Of(DocumentItem item)
    {
        var p = item.Settings;
        yield return new Facet("impressora", item.PrinterLabel);
        yield return string.IsNullOrWhiteSpace(p.PaperSource)
            ? new Facet("bandeja", "automática", true) : new Facet("bandeja", p.PaperSource);
        yield return string.IsNullOrWhiteSpace(p.PaperSize)
            ? new Facet("papel", "padrão da impressora", true) : new Facet("papel", p.PaperSize);
        yield return new Facet("cor", p.ColorMode == ColorMode.Grayscale ? "preto e branco" : "colorido");
        var livreto = p.Imposition == ImpositionMode.SaddleStitchBooklet;
        yield return new Facet("verso", DocumentItem.SideText(livreto ? p.BookletDuplex : p.Duplex));
        yield return new Facet("copias", p.Copies > 1 ? $"{p.Copies} cópias" : "1 cópia");

        var paginas = SheetPlanner.DescribeRange(p.PageRange) + p.Parity switch
        {
            PageParity.OddOnly => ", só as ímpares",
            PageParity.EvenOnly => ", só as pares",
            _ => "",
        };
        yield return new Facet("paginas", paginas, string.IsNullOrWhiteSpace(p.PageRange) && p.Parity == PageParity.All);
        yield return livreto ? new Facet("nup", "livreto")
            : new Facet("nup", $"{(int)p.NUp} por folha", p.NUp == NUpLayout.One);
        yield return new Facet("escala", p.ScaleMode switch
        {
            ScaleMode.ShrinkToFit => "reduzir se não couber",
            ScaleMode.ActualSize => "tamanho real",
            ScaleMode.Custom => $"{p.ZoomPercent}%",
            _ => "ajustar à folha",
        }, p.ScaleMode == ScaleMode.FitToPage);

        var extras = new List<string>();
        if (!string.IsNullOrWhiteSpace(p.WatermarkText)) extras.Add($"marca d'água \"{p.WatermarkText}\"");
        if (p.RotateDegrees != 0) extras.Add($"girado {p.RotateDegrees}°");
        if (p.ForcePortrait is { } retrato) extras.Add(retrato ? "retrato" : "paisagem");
        if (p.InsertSeparatorSheet) extras.Add("folha separadora");
        yield return new Facet("extras", extras.Count == 0 ? "nenhum" : string.Join(", ", extras), extras.Count == 0);

        yield return item.HasDriverSettings
            ? new Facet("driver", DriverText(item)) : new Facet("driver", "nenhum", true);
    }

    /// <summary>Os ajustes do driver do arquivo, em texto: o resumo lido do driver ou, sem ele, o aviso de que há
    /// ajustes guardados.</summary>
    public static string DriverText(DocumentItem item) =>
        string.IsNullOrWhiteSpace(item.DriverSummary) ? "ajustes guardados no driver" : item.DriverSummary.Trim();

    /// <summary>O comum do grupo: as chaves que todos os arquivos têm, cada uma com o texto que mais arquivos
    /// usam (no empate, o do primeiro). Quem difere dele aparece na própria linha.</summary>
    public static Dictionary<string, Facet> Common(IReadOnlyList<List<Facet>> porArquivo)
    {
        var comum = new Dictionary<string, Facet>();
        if (porArquivo.Count == 0) return comum;
        foreach (var chave in porArquivo[0].Select(f => f.Key))
        {
            var deTodos = porArquivo.Select(fs => fs.FirstOrDefault(f => f.Key == chave)).ToList();
            if (deTodos.Any(f => f is null)) continue;
            comum[chave] = deTodos.GroupBy(f => f!.Text).OrderByDescending(g => g.Count()).First().First()!;
        }
        return comum;
    }
}
