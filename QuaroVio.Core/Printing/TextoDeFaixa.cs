using System.Text.RegularExpressions;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Escreve o intervalo de páginas do jeito que quem imprime pensa: <c>1-5, 9, 20 ao fim</c>.
///
/// <para>
/// O juízo sobre a faixa já vive no <c>SheetPlanner</c>; este aqui confere o texto pedaço
/// a pedaço, conta as páginas que ele escolhe e escreve listas de páginas de volta como texto.
/// </para>
/// </summary>
public static class TextoDeFaixa
{
    // Um pedaço só: começo e, se tiver, o fim depois de um traço.
    private static readonly Regex Pedaco = new(
        @"^\s*(?<a>[^\-–—]*?)\s*(?:[-–—]\s*(?<b>.*?)\s*)?$",
        RegexOptions.Compiled);

    private static readonly Regex SoNumero = new(@"^\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Confere o texto de páginas contra o arquivo: null quando está certo (ou vazio),
    /// senão a mensagem do que não deu para entender.
    /// </summary>
    public static string? Conferir(string? texto, int totalPaginas)
    {
        // Empty text means the whole file, so there is nothing to complain about.
        if (string.IsNullOrWhiteSpace(texto)) return null;

        // O arquivo ainda sem páginas: não é o texto que está errado.
        if (totalPaginas <= 0)
            return "O programa ainda não terminou de ler este arquivo.";

        // Separa em vírgula e em ponto e vírgula; cada pedaço é um número ou um intervalo.
        foreach (var pedaco in texto.Split(new[] { ',', ';' }))
        {
            var p = pedaco.Trim();
            // Stray commas such as "1,,3" or a trailing ";" leave empty pieces, which are skipped
            // rather than reported.
            if (p.Length == 0) continue;

            var m = Pedaco.Match(p);
            if (!m.Success)
                return NaoEntendi(p);

            var ladoA = m.Groups["a"].Value.Trim();
            string? ladoB = m.Groups["b"].Success ? m.Groups["b"].Value.Trim() : null;

            // "-25", "25-" e "-" falham aqui: falta um dos lados.
            if (ladoA.Length == 0 || (m.Groups["b"].Success && (ladoB == null || ladoB.Length == 0)))
                return "Falta o outro lado de \"" + p + "\". Escreva 9-25, ou só 9.";

            // With no dash, only the start is checked; with a dash, both sides are checked, so
            // "3-fim" sends "fim" to the planner on its own.
            foreach (var lado in ladoB == null ? [ladoA] : new[] { ladoA, ladoB })
            {
                // 0 é o número mais fácil de errar e tem mensagem própria.
                if (SoNumero.Match(lado).Success)
                {
                    // SoNumero only admits digits, so no sign reaches here; BigInteger holds a run
                    // of digits of any length, so a huge number gets the message below.
                    var n = System.Numerics.BigInteger.Parse(lado);
                    if (n < 1)
                        return "Não existe página 0.";
                    if (n > totalPaginas)
                        return $"Este arquivo tem {totalPaginas} página(s): a {n} não existe nele.";
                    continue;
                }

                // Words like "fim" are not plain digits; the planner decides whether they mean
                // something for this file.
                if (!SheetPlanner.TryParsePageRange(lado, totalPaginas, out _))
                    return NaoEntendi(lado);
            }
        }

        // Pedaço a pedaço tudo certo, mas o conjunto não deixa página nenhuma.
        if (!SheetPlanner.TryParsePageRange(texto, totalPaginas, out var paginas) || paginas.Count == 0)
            return "Nenhuma página deste arquivo entra em \"" + texto.Trim() + "\".";

        return null;
    }

    private static string NaoEntendi(string pedaco) =>
        "Não entendi \"" + pedaco + "\". Escreva 9-25 para um intervalo, 9,25 para páginas soltas, " +
        "ou 48-fim para ir até a última.";

    /// <summary>As páginas que o texto escolhe, do 1 em diante, em ordem.</summary>
    public static List<int> Paginas(string? texto, int totalPaginas)
    {
        if (totalPaginas <= 0) return [];

        // A mesma conta do SheetPlanner, mas mostrando 1..n.
        SheetPlanner.TryParsePageRange(texto, totalPaginas, out var pegas);
        // TryParsePageRange hands back zero-based indexes; adding 1 turns them into the page
        // numbers the operator typed, so 0 becomes page 1.
        return pegas.Select(i => i + 1).OrderBy(n => n).ToList();
    }

    /// <summary>O resumo da escolha: "18 de 31 páginas".</summary>
    public static string Resumo(string? texto, int totalPaginas)
    {
        if (totalPaginas <= 0) return "ainda lendo o arquivo";

        var n = Paginas(texto, totalPaginas).Count;
        // Empty text is reported as the whole file even though Paginas counts it through the
        // planner.
        return string.IsNullOrWhiteSpace(texto)
            ? $"as {totalPaginas} páginas"           // vazio = tudo
            : $"{n} de {totalPaginas} páginas";
    }

    /// <summary>
    /// O nome curto para esta escolha: "tudo" quando vazia,
    /// o próprio texto digitado caso contrário.
    /// </summary>
    public static string Etiqueta(string? texto)
        => string.IsNullOrWhiteSpace(texto) ? "tudo" : texto.Trim();

    /// <summary>
    /// Escreve uma lista de páginas (1..n) como texto: três ou mais números
    /// seguidos viram intervalo, o resto fica separado por vírgula -
    /// <c>3,4,5,6,7,12</c> vira <c>3-7, 12</c>. "" quando não sobra página nenhuma.
    /// </summary>
    public static string Compactar(IEnumerable<int> paginas)
    {
        // Null input, zero, negatives and duplicates are dropped first, so the runs below only
        // ever see strictly increasing numbers.
        var ordem = (paginas ?? Enumerable.Empty<int>()).Where(n => n >= 1).Distinct().OrderBy(n => n).ToList();
        if (ordem.Count == 0) return "";

        var pedacos = new List<string>();
        int inicio = ordem[0], anterior = ordem[0];
        void Fecha()
        {
            // Dois seguidos escreve o par inteiro, não "3-4": o texto que o usuário
            // digita é "3, 4".
            if (anterior - inicio >= 2) pedacos.Add($"{inicio}-{anterior}");
            else for (int n = inicio; n <= anterior; n++) pedacos.Add(n.ToString());
        }
        for (int i = 1; i < ordem.Count; i++)
        {
            // A run goes on only when the next number is exactly one more than the last.
            if (ordem[i] == anterior + 1) { anterior = ordem[i]; continue; }
            Fecha();
            inicio = anterior = ordem[i];
        }
        // The last run is still open after the loop and has to be closed here, or it would be
        // lost.
        Fecha();

        return string.Join(", ", pedacos);
    }

    /// <summary>
    /// As páginas que nenhum dos textos dados pegou, escritas como em <see cref="Compactar"/>.
    /// "" quando pegaram tudo.
    /// </summary>
    public static string Sobra(IEnumerable<string> jaUsados, int totalPaginas)
    {
        if (totalPaginas <= 0) return "";

        var pegas = new HashSet<int>();
        foreach (var texto in jaUsados ?? Enumerable.Empty<string>())
            foreach (var n in Paginas(texto, totalPaginas)) pegas.Add(n);

        // Pages count from 1; for 10 pages with "1-4" and "7" already taken, this gives "5, 6,
        // 8-10".
        return Compactar(Enumerable.Range(1, totalPaginas).Where(n => !pegas.Contains(n)));
    }

    /// <summary>
    /// Junta textos de faixa num só. Vazio conta como o todo (1-fim); sem páginas
    /// lidas ainda, os textos só são emendados com vírgula.
    /// </summary>
    public static string Juntar(IEnumerable<string> faixas, int totalPaginas)
    {
        var lista = (faixas ?? Enumerable.Empty<string>()).ToList();
        if (lista.Count == 0) return "1-fim";
        if (lista.Count == 1)
            return string.IsNullOrWhiteSpace(lista[0]) ? "1-fim" : lista[0].Trim();

        // With no page count yet, nothing can be expanded, so the texts are only joined together
        // and empty ones become "1-fim".
        if (totalPaginas <= 0)
            return string.Join(", ", lista.Select(t => string.IsNullOrWhiteSpace(t) ? "1-fim" : t.Trim()));

        var todas = new List<int>();
        foreach (var faixa in lista)
            todas.AddRange(Paginas(string.IsNullOrWhiteSpace(faixa) ? "1-fim" : faixa, totalPaginas));

        var junto = Compactar(todas);
        // If nothing was picked, the result falls back to the whole file rather than an empty
        // range.
        return junto.Length == 0 ? "1-fim" : junto;
    }

    /// <summary>
    /// As páginas que mais de um dos textos pega, escritas como em <see cref="Compactar"/>.
    /// </summary>
    public static string Repetidas(IEnumerable<string> textos, int totalPaginas)
    {
        if (totalPaginas <= 0) return "";

        var vistas = new HashSet<int>();
        var repetidas = new HashSet<int>();
        foreach (var texto in textos ?? Enumerable.Empty<string>())
            foreach (var n in Paginas(texto, totalPaginas))
                if (!vistas.Add(n)) repetidas.Add(n);

        return Compactar(repetidas);
    }
}
