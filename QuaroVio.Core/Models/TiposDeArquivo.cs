using QuaroVio.Core.Idiomas;

namespace QuaroVio.Core.Models;

/// <summary>
/// Os tipos de arquivo que o QuaroVio sabe imprimir. Um lugar para dizer quais,
/// para o filtro da caixa de abrir do Windows deixar escolher só esses arquivos.
/// Se um tipo novo for preciso, entra aqui.
/// </summary>
public static class TiposDeArquivo
{
    public const string ChavePdf = "pdf";
    public const string ChaveImagem = "imagem";
    public const string ChaveOffice = "office";

    /// <summary>
    /// Cada grupo do que o QuaroVio sabe ler. O campo <c>Conversor</c> diz se a
    /// extensão passa por um programa a mais antes de virar papel: as imagens e o PDF
    /// são lidos direto, o Word, o Excel e o PowerPoint passam pelo LibreOffice.
    /// </summary>
    public static readonly IReadOnlyList<GrupoDeArquivos> Grupos = new[]
    {
        new GrupoDeArquivos(ChavePdf, "PDF",
            "O que o programa sempre leu. Lê as páginas direto do arquivo, sem depender de nada instalado.",
            new[] { ".pdf" },
            false, true),

        new GrupoDeArquivos(ChaveImagem, "Imagens",
            "Desenha a imagem na folha sem conversor nenhum. O TIFF de várias páginas vira várias páginas. A prévia, a contagem de folhas, a detecção de cor e o custo funcionam igual ao PDF.",
            new[] { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif" },
            false, false),

        new GrupoDeArquivos(ChaveOffice, "Word, Excel e PowerPoint",
            "O programa não sabe desenhar estes formatos. Ele pede ao LibreOffice que vire PDF e imprime o PDF. Sem o LibreOffice instalado nesta máquina, estes arquivos não entram na lista.",
            new[] { ".doc", ".docx", ".odt", ".rtf", ".xls", ".xlsx", ".ods", ".ppt", ".pptx", ".odp" },
            true, false),
    };

    /// <summary>Todas as extensões que o QuaroVio sabe ler, ligadas e desligadas.</summary>
    public static IEnumerable<string> Todas => Grupos.SelectMany(g => g.Extensoes);

    /// <summary>As extensões dos grupos que ficam sempre ligados.</summary>
    public static IEnumerable<string> Obrigatorias => Grupos.Where(g => g.SempreLigado).SelectMany(g => g.Extensoes);

    /// <summary>O grupo a que uma extensão pertence, ou null se for uma extensão que o programa não conhece.</summary>
    public static GrupoDeArquivos? GrupoDe(string extensao)
    {
        // Normalizing first lets "PDF", " pdf" and ".Pdf" all match, since the group lists hold
        // lowercase extensions with the dot.
        var e = Normalizar(extensao);
        return Grupos.FirstOrDefault(g => g.Extensoes.Contains(e));
    }

    /// <summary>Quais extensões estão ligadas hoje, em letras minúsculas e com o ponto.</summary>
    public static IReadOnlyCollection<string> Ligadas => _ligadas;

    /// <summary>Os que já vêm ligados de fábrica: os grupos que não precisam de conversor.</summary>
    public static HashSet<string> Padrao() =>
        new(Grupos.Where(g => !g.Conversor)
                  .SelectMany(g => g.Extensoes), StringComparer.OrdinalIgnoreCase);

    /// <summary>Liga exatamente o que veio aqui, o resto desliga. Gravar e avisar a tela é de quem me chama.</summary>
    public static void Definir(IEnumerable<string> extensoes)
    {
        // Case-insensitive so duplicates that differ only in case collapse to one entry; unknown
        // or empty extensions are dropped, so a null or all-unknown list leaves only the mandatory
        // ones on.
        var pedidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in extensoes ?? Enumerable.Empty<string>())
        {
            var n = Normalizar(e);
            if (n.Length > 0 && Todas.Contains(n, StringComparer.OrdinalIgnoreCase))
                pedidas.Add(n);
        }
        // O que é obrigatório fica sempre ligado, mesmo que não tenha vindo na lista.
        foreach (var o in Obrigatorias)
            pedidas.Add(o);

        // A new set is built and swapped in whole, so readers never see a half-filled set.
        _ligadas = pedidas;
    }

    /// <summary>O arquivo tem uma extensão que está ligada? Só confere o nome, não vê o conteúdo.</summary>
    public static bool Aceita(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return false;
        // The set ignores case, so "FOTO.JPG" is accepted when ".jpg" is on; a path with no
        // extension gives "" and is refused.
        try { return _ligadas.Contains(Path.GetExtension(caminho)); }
        catch { return false; }
    }

    /// <summary>Algum tipo do grupo está ligado?</summary>
    public static bool AlgumLigado(GrupoDeArquivos g) => g.Extensoes.Any(_ligadas.Contains);

    /// <summary>Todos os tipos do grupo estão ligados?</summary>
    public static bool TodosLigados(GrupoDeArquivos g) => g.Extensoes.All(_ligadas.Contains);

    /// <summary>As extensões ligadas como curingas ("*.pdf").</summary>
    public static string[] Curingas => _ligadas.Select(e => "*" + e).ToArray();

    /// <summary>
    /// As extensões que o QuaroVio abre, no formato que a caixa de abrir do Windows
    /// entende. Assim o arquivo errado fica cinza na caixa e não dá p.ex pra escolher
    /// um .zip por engano.
    /// </summary>
    public static string FiltroDoWindows()
    {
        // Only groups with at least one extension on appear, and each keeps only its enabled
        // extensions, so the filter never offers a type Aceita would refuse.
        var grupos = Grupos.Where(g => AlgumLigado(g)).ToList();
        var todas = grupos.SelectMany(g => g.Extensoes.Where(_ligadas.Contains)).ToList();
        var todasFiltro = string.Join(";", todas.Select(e => "*" + e));

        // A primeira linha junta tudo o que está ligado; é nela que a caixa abre.
        var linhas = new List<string> { Idioma.T("Arquivos que o QuaroVio imprime") + "|" + todasFiltro };

        // Com mais de um grupo ligado, cada grupo ganha também a sua própria linha.
        if (grupos.Count > 1)
        {
            // Each extra line reads like "Imagens (*.png, *.jpg)|*.png;*.jpg": the label shows
            // commas, the pattern uses semicolons.
            foreach (var g in grupos)
            {
                var filtro = g.Extensoes.Where(_ligadas.Contains).Select(e => "*" + e).ToList();
                linhas.Add($"{Idioma.T(g.Nome)} ({string.Join(", ", filtro)})|{string.Join(";", filtro)}");
            }
        }

        // The catch-all line goes last so the first line stays the default the dialog opens on.
        linhas.Add(Idioma.T("Todos os arquivos") + "|*.*");
        // The dialog wants label|pattern pairs all joined by "|", so lines and their halves share
        // the same separator.
        return string.Join("|", linhas);
    }

    /// <summary>Os grupos ligados numa frase só, como "PDF, imagens e arquivos do Office".</summary>
    public static string Resumo()
    {
        // Images and office get lowercase phrases that fit mid-sentence; other groups use their
        // own name.
        var nomes = Grupos.Where(g => AlgumLigado(g))
            .Select(g => g.Chave == ChaveImagem ? "imagens"
                       : g.Chave == ChaveOffice ? "arquivos do Office"
                       : g.Nome)
            .Select(Idioma.T)
            .ToList();
        // With one group there is no "e" to add; with three it reads "PDF, imagens e arquivos do
        // Office". PDF is always on, so the list is never empty.
        if (nomes.Count == 1) return nomes[0];
        return string.Join(", ", nomes.Take(nomes.Count - 1)) + " " + Idioma.T("e") + " " + nomes[^1];
    }

    /// <summary>
    /// Lowercase with a leading dot: "PDF" becomes ".pdf".
    /// </summary>
    private static string Normalizar(string extensao)
    {
        // Null and blank become "", which callers treat as no extension.
        var e = (extensao ?? "").Trim().ToLowerInvariant();
        if (e.Length == 0) return "";
        if (e[0] != '.') e = "." + e;
        return e;
    }

    // De fábrica, só os grupos que não precisam de conversor.
    private static HashSet<string> _ligadas = Padrao();
}
