namespace QuaroVio.Core.Models;

/// <summary>
/// Conta do "dividir por páginas": ler o que o usuário digitou como uma faixa de páginas,
/// partir um arquivo em pedaços iguais, e desenhar esses corte de volta no texto certo.
/// </summary>
/// <remarks>
/// Não sabe nada de PDF, impressora, fila nem banco: só recebe o que já se conhece (o número
/// de páginas) e devolve contas.
/// </remarks>
public static class DivisaoPorPaginas
{
    /// <summary>Uma faixa de páginas: <see cref="Ate"/> nulo quer dizer "até o fim do arquivo",
    /// que só se resolve com o número de páginas na mão.</summary>
    public readonly record struct Faixa(int De, int? Ate)
    {
        /// <summary>
        /// With no end, the range stops at the file's page count, so "5-fim" in a 12-page file ends
        /// at 12.
        /// </summary>
        public int Fim(int total) => Ate ?? total;

        /// <summary>Quantas páginas ela cobre, com o total do arquivo na mão (<c>5-fim</c> num
        /// arquivo de 12 páginas cobre 8).</summary>
        public int Quantas(int total) => Math.Max(0, Fim(total) - De + 1);
    }

    /// <summary>A faixa de volta ao texto que o usuário digitou.</summary>
    public static string Texto(Faixa f) => f.Ate is { } ate ? $"{f.De}-{ate}" : $"{f.De}-fim";

    /// <summary>
    /// Entende o que o usuário digitou como UMA faixa, ou <c>null</c> quando não é uma faixa só.
    /// Aceita <c>12</c> (uma página), <c>12-15</c>, <c>12-fim</c>, com espaço e maiúscula à vontade.
    /// </summary>
    /// <remarks>
    /// Lista (<c>1,3,5</c>) e intervalo invertido (<c>15-12</c>) não entram: devolvem <c>null</c>.
    /// </remarks>
    public static Faixa? Ler(string? pageRange)
    {
        if (string.IsNullOrWhiteSpace(pageRange)) return null;
        // Spaces are removed even inside the text, so "12 - 15" reads the same as "12-15", and
        // casing never matters for the end word.
        var bruto = pageRange.Trim().ToLowerInvariant().Replace(" ", "");
        // A list names several ranges, but this reads a single one, so it gives null rather than
        // only its first part.
        if (bruto.Contains(',') || bruto.Contains(';')) return null;

        var hifen = bruto.IndexOf('-');
        // A hyphen at position 0 means a leading minus, so "-3" falls here and fails the positive
        // check instead of being read as a range.
        if (hifen <= 0)
        {
            return int.TryParse(bruto, out var unica) && unica > 0
                ? new Faixa(unica, unica)
                : null;
        }

        if (!int.TryParse(bruto[..hifen], out var de) || de < 1) return null;
        var depois = bruto[(hifen + 1)..];
        // An open end is kept as null so it keeps meaning "to the end" if the page count is
        // learned or changes later.
        if (depois is "fim" or "ultima" or "last" or "end") return new Faixa(de, null);
        return int.TryParse(depois, out var ate) && ate >= de ? new Faixa(de, ate) : null;
    }

    /// <summary>O que aparece no quadrinho: do jeito que um adolescente lê.</summary>
    public static string Resumo(Faixa f)
        => f.Ate is { } ate ? $"imprimir da página {f.De} a {ate}" : $"imprimir da página {f.De} até o fim";

    /// <summary>
    /// Parte o arquivo em pedaços o mais iguais que dê.
    /// </summary>
    /// <param name="total">Páginas do arquivo.</param>
    /// <param name="quantas">Em quantas impressoras.</param>
    /// <param name="duplex">Se o usuário marcou frente e verso: aí o corte tem que cair na página
    /// PAR, pra nenhuma impressora fechar uma folha com o verso em branco (cair em página ímpar).</param>
    /// <remarks>
    /// Sobra de página vai pros primeiros pedaços (3 em 10 → 4, 3, 3). Em duplex, cada corte que
    /// não é o último vai pro número PAR mais perto.
    /// </remarks>
    public static List<Faixa> PartesIguais(int total, int quantas, bool duplex = false)
    {
        var faixas = new List<Faixa>();
        if (total < 1 || quantas < 1) return faixas;
        // More printers than pages would leave empty parts, so each printer gets at least one
        // page.
        quantas = Math.Min(quantas, total);

        var (cada, sobra) = Math.DivRem(total, quantas);
        var de = 1;
        for (var i = 0; i < quantas; i++)
        {
            // Leftover pages go to the first parts: 10 pages on 3 printers gives 4, 3, 3.
            var tamanho = cada + (i < sobra ? 1 : 0);
            var ate = de + tamanho - 1;
            // The last part is never moved, since it always runs to the end of the file.
            if (duplex && i < quantas - 1) ate = ParaPar(ate, total);

            // Moving a cut to an even page can reach the last page early, so the loop stops and
            // fewer parts come back than were asked for.
            if (ate >= total)
            {
                faixas.Add(new Faixa(de, null)); // a última vai até o fim do arquivo.
                break;
            }
            faixas.Add(i == quantas - 1 ? new Faixa(de, null) : new Faixa(de, ate));
            // Each part starts right after the previous cut, so parts never overlap and leave no
            // gap.
            de = ate + 1;
        }
        return faixas;
    }

    /// <summary>O número PAR mais perto de <paramref name="ate"/>, sem passar de <paramref name="total"/>.</summary>
    /// <remarks>
    /// Sempre resulta em página par (exceto no fim do arquivo, onde a última impressora leva o
    /// que sobrar).
    /// </remarks>
    public static int ParaPar(int ate, int total)
        => ate % 2 == 0 ? ate : Math.Min(total, ate + 1);

    /// <summary>
    /// A faixa de cada impressora DEPOIS de o usuário mudar uma delas.
    /// </summary>
    /// <remarks>
    /// O fim de um pedaço é o começo do outro. Se o usuário mexeu no começo, o fim da linha de
    /// cima acompanha; e cada linha depois da editada passa a começar logo após a anterior.
    /// </remarks>
    public static List<Faixa?> Encostar(IReadOnlyList<Faixa?> faixas, int total, int editada, bool mexeuNoComeco)
    {
        var atual = faixas.ToList();
        // A bad index or an empty row leaves the list as it was.
        if (editada < 0 || editada >= atual.Count || atual[editada] is not { } mexida) return atual;

        if (mexeuNoComeco && editada > 0 && atual[editada - 1] is { } antes)
        {
            // The row above never ends before its own start, even if the new start moves up past
            // it.
            var fim = Math.Max(antes.De, mexida.De - 1);
            atual[editada - 1] = new Faixa(antes.De, fim);
        }

        for (var i = editada + 1; i < atual.Count; i++)
        {
            // Moving stops at the first empty row, and the rows after it are left as they are.
            if (atual[i - 1] is not { } anterior || atual[i] is not { } linha) break;
            // The start is capped at the page count, so rows after one that reaches the end start
            // on the last page.
            var inicio = Math.Min(total, anterior.Fim(total) + 1);
            // A fixed end that now falls before the new start is raised to the start, so the range
            // always covers at least one page.
            atual[i] = new Faixa(inicio, linha.Ate is { } ate ? Math.Max(ate, inicio) : null);
        }
        return atual;
    }

    /// <summary>
    /// Os problemas que sobram de um jogo de faixas, numa conferência só.
    /// </summary>
    /// <param name="linhas">Cada linha da tela, na ordem em que o corte passa: nome da impressora
    /// (vazio = não escolhida) e a faixa que ela imprime.</param>
    /// <param name="total">Páginas do arquivo, que é o que decide onde uma página aberta para.</param>
    /// <param name="duplex">Se frente e verso foi marcado: aí onde uma impressora PARA de cortar
    /// tem que ser numa página para, pra nenhuma folha sair com o verso em branco.</param>
    /// <remarks>
    /// Os avisos saem nesta ordem: linha sem impressora (VAZIA), faixa fora do arquivo (INVALIDA),
    /// página que não sai (SOBRA), página que sai duas vezes (REPETIDA) e, em duplex, corte em
    /// página ímpar (IMPAR).
    /// </remarks>
    public static List<AvisoDaDivisao> Conferir(
        IReadOnlyList<(string Impressora, Faixa Faixa)> linhas, int total, bool duplex)
    {
        var avisos = new List<AvisoDaDivisao>();
        // Without a page count there is nothing to check against, so no warnings come back.
        if (total < 1) return avisos;

        var semEscolha = linhas.Count(l => string.IsNullOrWhiteSpace(l.Impressora));
        if (semEscolha > 0)
        {
            avisos.Add(new AvisoDaDivisao("VAZIA",
                semEscolha == 1
                    ? "Uma das linhas está sem impressora escolhida."
                    : $"{semEscolha} linhas estão sem impressora escolhida.", 0, 0));
        }

        foreach (var (_, faixa) in linhas)
        {
            // Only the first invalid range is reported.
            if (faixa.De < 1 || faixa.De > total || faixa.Fim(total) < faixa.De)
            {
                avisos.Add(new AvisoDaDivisao("INVALIDA",
                    $"A faixa {Texto(faixa)} não existe neste arquivo, que tem {total} páginas.", 0, 0));
                break;
            }
        }

        // Quantas impressoras pegam cada página — conta de verdade, sem chute.
        var donos = new int[total + 1];
        foreach (var (_, faixa) in linhas)
        {
            // The loop is clamped to 1..total, so a range that goes past the file still counts
            // only the pages that exist.
            for (var p = Math.Max(1, faixa.De); p <= Math.Min(total, faixa.Fim(total)); p++)
                donos[p]++;
        }

        avisos.AddRange(Blocos(donos, total, q => q == 0,
            (de, ate) => new AvisoDaDivisao("SOBRA",
                de == ate
                    ? $"A página {de} não está em nenhuma impressora, e não vai sair."
                    : $"As páginas {de} a {ate} não estão em nenhuma impressora, e não vão sair.", de, ate)));

        avisos.AddRange(Blocos(donos, total, q => q > 1,
            (de, ate) => new AvisoDaDivisao("REPETIDA",
                de == ate
                    ? $"A página {de} está em mais de uma impressora: ela vai sair duas vezes."
                    : $"As páginas {de} a {ate} estão em mais de uma impressora: elas vão sair duas vezes.", de, ate)));

        if (duplex)
        {
            foreach (var (_, faixa) in linhas)
            {
                var fim = faixa.Fim(total);
                // A range that reaches the last page may end on an odd page, because nothing comes
                // after it.
                if (fim < total && fim % 2 != 0)
                {
                    avisos.Add(new AvisoDaDivisao("IMPAR",
                        $"Em frente e verso, o corte na página {fim} deixa a última folha deste bloco " +
                        $"com o verso em branco. O corte precisa cair em página par.", fim, fim));
                    // Only the first odd cut is reported.
                    break;
                }
            }
        }

        return avisos;
    }

    /// <summary>
    /// Junta, numa lista só de faixas de página, os TRECHOS que um problema atinge em sequência —
    /// cada uma desses trechos vira um aviso só na conferência: <c>4-7</c> e <c>8-12</c> sem dono
    /// saem como <c>SOBRA 4-12</c>.
    /// </summary>
    private static IEnumerable<AvisoDaDivisao> Blocos(
        int[] donos, int total, Func<int, bool> problema, Func<int, int, AvisoDaDivisao> montar)
    {
        var inicio = 0;
        // Going one step past the end closes a run that reaches the last page.
        for (var p = 1; p <= total + 1; p++)
        {
            var doProblema = p <= total && problema(donos[p]);
            // Because inicio is 0 when no run is open, pages are always counted from 1.
            if (doProblema && inicio == 0) inicio = p;
            else if (!doProblema && inicio > 0)
            {
                yield return montar(inicio, p - 1);
                inicio = 0;
            }
        }
    }
}
