using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Quantas folhas de um plano de montagem são impressas e quantas são puxadas já prontas.
/// Frente e verso contam juntas: o que interessa é quantas vêm da bandeja, não o lado.
/// </summary>
public readonly record struct ContaDaMontagem(int Impressas, int Puxadas)
{
    /// <summary>
    /// In duplex this counts physical sheets, not sides, because Contar reads only every other
    /// entry.
    /// </summary>
    public int Total => Impressas + Puxadas;
}

/// <summary>
/// Junta, na ordem da descrição, as páginas que o usuário pediu e as que já estavam impressas.
///
/// O arquivo é lido por inteiro, como sempre: quem diz o que sai é a descrição, e o que ela não
/// menciona em nenhum passo simplesmente não sai.
/// </summary>
public static class MontagemPlanner
{
    /// <summary>Há ao menos um passo de montagem com algo a dizer.</summary>
    public static bool Ligada(PrintProfile profile) =>
        profile?.Montagem is { Count: > 0 };

    /// <summary>
    /// A profile with no Montagem list behaves as an empty plan.
    /// </summary>
    private static List<PassoDaMontagem> Passos(PrintProfile profile) =>
        profile.Montagem ?? new List<PassoDaMontagem>();

    /// <summary>
    /// As folhas do que sai, na ordem: cada passo vira folhas próprias, e duas folhas nunca dividem a
    /// mesma — se um passo termina no meio da folha, o passo seguinte começa na próxima.
    /// Em duplex, fechar a folha significa par: o que sobrar fica em branco.
    /// </summary>
    public static List<SheetPlan> Plan(PrintProfile profile, int totalPaginas, bool duplex)
    {
        var folhas = new List<SheetPlan>();
        if (!Ligada(profile)) return folhas;

        foreach (var passo in Passos(profile))
        {
            // Closing before every step makes each step start on a fresh sheet. In duplex this
            // pads an odd count with a blank back.
            Fechar(folhas, duplex);

            if (passo.Tipo == TipoDoPasso.PuxarFolha)
            {
                // The range is resolved for pull steps too. When Paginas is set but nothing
                // survives parity, neither branch runs and the step adds no sheets.
                var paginas = SheetPlanner.ApplyParity(
                    SheetPlanner.ParsePageRange(passo.Paginas, totalPaginas), profile.Parity);

                // Um passo com páginas planeja as folhas dessas páginas, e cada uma vem da pilha do passo.
                if (!string.IsNullOrWhiteSpace(passo.Paginas) && paginas.Count > 0)
                {
                    foreach (var folha in SheetPlanner.Plan(paginas, profile, includeSeparator: false, duplex: duplex))
                        folhas.Add(ComoPuxada(folha, passo.Bandeja));
                }
                else if (string.IsNullOrWhiteSpace(passo.Paginas))
                {
                    // Sem páginas que a contem: <Folhas> vezes, com o verso em branco embutido do mesmo jeito.
                    for (var i = 0; i < Math.Max(1, passo.Folhas); i++)
                    {
                        folhas.Add(Puxada(passo.Bandeja));
                        if (duplex) folhas.Add(Puxada(passo.Bandeja));
                    }
                }
            }
            else
            {
                var paginas = SheetPlanner.ApplyParity(
                    SheetPlanner.ParsePageRange(passo.Paginas, totalPaginas), profile.Parity);
                // A print step whose range yields no pages adds nothing, but the Fechar above has
                // already run.
                if (paginas.Count == 0) continue;

                foreach (var folha in SheetPlanner.Plan(paginas, profile, includeSeparator: false, duplex: duplex))
                    folhas.Add(ComBandeja(folha, passo.Bandeja));
            }
        }

        // The last step is closed before the separator, so the separator never lands on the back
        // of a content sheet.
        Fechar(folhas, duplex);
        SheetPlanner.AppendSeparator(folhas, profile.InsertSeparatorSheet, duplex);
        return folhas;
    }

    /// <summary>Uma folha que vem da pilha, dita com a bandeja do passo.</summary>
    private static SheetPlan Puxada(string bandeja) => new()
    { Kind = SheetKind.Inserida, Columns = 1, Rows = 1, Bandeja = bandeja ?? "" };

    private static SheetPlan ComoPuxada(SheetPlan folha, string bandeja) => new()
    {
        Kind = SheetKind.Inserida,
        Slots = folha.Slots, Columns = folha.Columns, Rows = folha.Rows,
        Landscape = folha.Landscape,
        Bandeja = bandeja ?? ""
    };

    /// <summary>Bandeja do passo; sem ela, a folha fica como veio.</summary>
    private static SheetPlan ComBandeja(SheetPlan folha, string bandeja) =>
        string.IsNullOrWhiteSpace(bandeja) ? folha : new SheetPlan
        {
            Kind = folha.Kind, Slots = folha.Slots, Columns = folha.Columns, Rows = folha.Rows,
            Landscape = folha.Landscape, Bandeja = bandeja
        };

    private static void Fechar(List<SheetPlan> folhas, bool duplex)
    {
        if (!duplex || folhas.Count % 2 == 0) return;
        // The padding blank takes the tray of the sheet it backs, so both sides are fed from the
        // same tray.
        folhas.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1, Bandeja = folhas[^1].Bandeja });
    }

    /// <summary>Quantas folhas são de cada origem — frente e verso contam juntas.</summary>
    public static ContaDaMontagem Contar(PrintProfile profile, int totalPaginas, bool duplex)
    {
        var folhas = Plan(profile, totalPaginas, duplex);
        var impressas = 0; var puxadas = 0;
        // In duplex only even indexes are read, one per physical sheet. This relies on Plan
        // leaving the list with an even length: 6 entries give 3 sheets.
        for (var i = 0; i < folhas.Count; i += duplex ? 2 : 1)
        {
            if (folhas[i].Kind == SheetKind.Inserida) puxadas++;
            else impressas++;
        }
        return new ContaDaMontagem(impressas, puxadas);
    }

    /// <summary>
    /// O que falta para a montagem poder andar: null tudo em ordem.
    ///
    /// Cada passo é conferido no mesmo critério do restante do app.
    /// </summary>
    public static string? Conferir(PrintProfile profile, int totalPaginas)
    {
        if (!Ligada(profile)) return null;
        // Assembly requires a single printer from first to last sheet, so splitting the job across
        // printers or copies is refused.
        if (profile.Segments is { Count: > 0 } || profile.CopyTargets is { Count: > 0 })
            return "A montagem com folhas já impressas não combina com a divisão entre impressoras: a pilha só sai montada quando é a mesma máquina do começo ao fim.";
        if (profile.Imposition == ImpositionMode.SaddleStitchBooklet)
            return "A montagem com folhas já impressas não funciona em livreto: ali as páginas se reagrupam para a dobra, e a folha pronta não tem posição fixa.";

        var passos = Passos(profile);
        for (var i = 0; i < passos.Count; i++)
        {
            var p = passos[i];
            var n = i + 1;

            if (p.Tipo == TipoDoPasso.PuxarFolha)
            {
                // A pull step must always name a tray. Without pages it also needs a positive
                // sheet count.
                if (string.IsNullOrWhiteSpace(p.Bandeja))
                    return Idioma.F("{0}º passo: diga de qual bandeja a folha já impressa vai ser puxada.", n);
                if (string.IsNullOrWhiteSpace(p.Paginas) && p.Folhas < 1)
                    return Idioma.F("{0}º passo: quantas folhas puxar?", n);
            }

            // Ranges are checked only once the page count is known; with 0 pages this check is
            // skipped.
            if (totalPaginas > 0 && TextoDeFaixa.Conferir(p.Paginas, totalPaginas) is { } erro)
                return Idioma.F("{0}º passo:", n) + " " + Idioma.T(erro);
        }

        // At least one print step must produce a page of this file, otherwise only pre-printed
        // sheets would come out.
        if (totalPaginas > 0 && PaginasQueSaem(profile, totalPaginas).Count == 0)
            return "Nenhum passo da montagem imprime página nenhuma deste arquivo.";

        return null;
    }

    /// <summary>As páginas que a montagem pede, já sem repetição e em ordem crescente.</summary>
    public static List<int> PaginasQueSaem(PrintProfile profile, int totalPaginas)
    {
        // SortedSet removes duplicates across steps and returns the pages in ascending order,
        // whatever the step order was.
        var set = new SortedSet<int>();
        foreach (var p in Passos(profile))
            if (p.Tipo == TipoDoPasso.Imprimir)
                foreach (var n in TextoDeFaixa.Paginas(p.Paginas, totalPaginas)) set.Add(n);
        return set.ToList();
    }

    /// <summary>
    /// As páginas do arquivo que os passos não mencionam, no mesmo formato das faixas: elas não vão
    /// para lugar nenhum, e o app tem que avisar.
    /// </summary>
    public static string PaginasDeFora(PrintProfile profile, int totalPaginas)
    {
        if (totalPaginas <= 0) return "";
        var faixas = Passos(profile)
            .Where(p => p.Tipo == TipoDoPasso.Imprimir)
            .Select(p => p.Paginas)
            .ToList();
        // With no print steps nothing counts as left out, and the method returns "".
        return faixas.Count == 0 ? "" : TextoDeFaixa.Sobra(faixas, totalPaginas);
    }

    /// <summary>
    /// As páginas que mais de um passo pede, no mesmo formato das faixas.
    /// A montagem não as agrupa: pede mesmo,
    /// então o app tem que falar.
    /// </summary>
    public static string PaginasRepetidas(PrintProfile profile, int totalPaginas)
    {
        if (totalPaginas <= 0) return "";
        var faixas = Passos(profile)
            .Where(p => p.Tipo == TipoDoPasso.Imprimir)
            .Select(p => p.Paginas)
            .ToList();
        // Fewer than two print ranges cannot overlap, so the shared-pages check is skipped.
        return faixas.Count < 2 ? "" : TextoDeFaixa.Repetidas(faixas, totalPaginas);
    }

    /// <summary>Bandejas que os passos pedem, na ordem em que aparecem (sem repetir).</summary>
    public static List<string> BandejasUsadas(PrintProfile profile) =>
        Passos(profile).Select(p => p.Bandeja)
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
