/*
 * Turns a print profile and a page count into an ordered list of sheet plans. Page-range text is
 * first parsed into zero-based page indexes and filtered by parity. The pages are then grouped
 * into N-up grid sheets or saddle-stitch booklet sheets, optionally followed by blank separator
 * sheets. Orientation helpers choose portrait or landscape per sheet from the profile overrides,
 * the sheet layout and the PDF page sizes, and ParaFaceParaCima reverses the final order for
 * face-up output. Skip-range helpers write, read and describe the "N-fim-M" form that the range
 * parser also accepts.
 */
using System.Text.RegularExpressions;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

public sealed class SheetPlan
{
    public SheetKind Kind { get; init; }

    /// <summary>
    /// Layout hint read by WantsLandscape; Plan sets it for 2-up and 6-up grids and PlanBooklet
    /// sets it on every booklet sheet.
    /// </summary>
    public bool Landscape { get; init; }
    /// <summary>
    /// A slot whose page index is -1 is an empty cell used as padding.
    /// </summary>
    public List<Slot> Slots { get; init; } = new();
    public int Columns { get; init; } = 1;
    public int Rows { get; init; } = 1;

    public string Bandeja { get; init; } = "";
}

public static class SheetPlanner
{
    /// <summary>
    /// Reverses sheet order in blocks of one (simplex) or two (duplex), so each front/back pair
    /// stays together. Example: 5 duplex sheets are padded with a blank to 6, giving order
    /// 4,5,2,3,0,1. With fewer than two sheets the same list instance is returned.
    /// </summary>
    public static List<SheetPlan> ParaFaceParaCima(List<SheetPlan> sheets, bool duplex)
    {
        if (sheets.Count < 2) return sheets;

        int passo = duplex ? 2 : 1;

        // Works on a copy so the blank padding never changes the caller's list.
        var lista = new List<SheetPlan>(sheets);
        if (duplex && lista.Count % 2 == 1)
            lista.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });

        var ordem = new List<SheetPlan>(lista.Count);
        // Starts at the first index of the last block and steps back one block at a time.
        int i = lista.Count - passo;
        while (i >= 0)
        {
            for (int k = 0; k < passo; k++)
                ordem.Add(lista[i + k]);
            i -= passo;
        }

        return ordem;
    }

    /// <summary>
    /// A position is a number, "N last", an end keyword optionally minus N, or "penultima"; input
    /// is lowercased and accent-stripped first, so "Última" also matches.
    /// </summary>
    private const string Token = @"(?:\d+\s*last|\d+|(?:fim|ultima|last|end)(?:\s*-\s*\d+)?|penultima)";

    /// <summary>
    /// A part is a single position or two positions joined by a dash.
    /// </summary>
    private static readonly Regex ParteRegex = new(
        $"^(?<a>{Token})(?:\\s*-\\s*(?<b>{Token}))?$",
        RegexOptions.CultureInvariant);

    public static List<int> ParsePageRange(string range, int pageCount)
    {
        TryParsePageRange(range, pageCount, out var pages);
        return pages;
    }

    /// <summary>
    /// Example with 10 pages: "1-3; fim" gives indexes 0,1,2,9. Blank input selects every page and
    /// returns true even when pageCount is 0. Parts that do not match are skipped silently, and the
    /// result is false only when nothing is left.
    /// </summary>
    public static bool TryParsePageRange(string range, int pageCount, out List<int> pages)
    {
        if (string.IsNullOrWhiteSpace(range))
        {
            pages = Enumerable.Range(0, pageCount).ToList();
            return true;
        }

        var result = new List<int>();
        foreach (var part in SemAcento(range).ToLowerInvariant().Split([',', ';']))
        {
            var p = part.Trim();
            if (p.Length == 0) continue;

            var match = ParteRegex.Match(p);
            if (!match.Success) continue;

            if (!Posicao(match.Groups["a"].Value, pageCount, out int inicio, out bool relativa)) continue;

            if (!match.Groups["b"].Success)
            {

                // A single page outside 1..pageCount is dropped rather than clamped.
                if (inicio >= 1 && inicio <= pageCount)
                    result.Add(inicio - 1);
                continue;
            }

            if (!Posicao(match.Groups["b"].Value, pageCount, out int fim, out bool relativaFim))
                continue;


            // An absolute reversed range such as "5-2" is swapped to 2..5. If either end is
            // relative, the part is dropped instead: with 10 pages, "8-fim-5" resolves to 8 > 5
            // and yields nothing.
            if (inicio > fim)
            {
                if (relativa || relativaFim) continue;
                (inicio, fim) = (fim, inicio);
            }

            // Ends are clamped to 1..pageCount, so "0-99" on 10 pages selects all ten.
            for (int pagina = Math.Max(1, inicio); pagina <= Math.Min(pageCount, fim); pagina++)
                result.Add(pagina - 1);
        }

        // Distinct keeps the first occurrence, so the order of the parts is preserved.
        pages = result.Distinct().ToList();
        return pages.Count > 0;
    }

    /// <summary>
    /// Resolves a token to a 1-based page and flags end-relative forms. With 10 pages: "fim-2"
    /// gives 8, "3last" gives 7 and "penultima" gives 9. Results can fall outside the document; the
    /// caller clamps or drops them.
    /// </summary>
    private static bool Posicao(string token, int pageCount, out int pagina, out bool relativa)
    {
        // Removes spaces so that "fim - 2" fits the anchored patterns below.
        token = token.Replace(" ", "");
        relativa = true;
        pagina = 0;

        if (token == "penultima")
        {
            pagina = pageCount - 1;
            return true;
        }

        var fim = Regex.Match(token, @"^(?:fim|ultima|last|end)(?:-(\d+))?$");
        if (fim.Success)
        {
            int recuo = fim.Groups[1].Success && int.TryParse(fim.Groups[1].Value, out var r) ? r : 0;
            pagina = pageCount - recuo;
            return true;
        }

        var antesDoFim = Regex.Match(token, @"^(\d+)last$");
        if (antesDoFim.Success && int.TryParse(antesDoFim.Groups[1].Value, out var recuoNumerico))
        {
            pagina = pageCount - recuoNumerico;
            return true;
        }

        relativa = false;
        return int.TryParse(token, out pagina);
    }

    /// <summary>
    /// Decomposes to FormD and drops nonspacing marks, so "página" becomes "pagina".
    /// </summary>
    private static string SemAcento(string texto)
    {
        var sb = new System.Text.StringBuilder(texto.Length);
        foreach (var c in texto.Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Negative counts become 0. Examples: (2,1) gives "3-fim-1" and (0,3) gives "1-fim-3"; (0,0)
    /// gives "", which the parser reads as all pages.
    /// </summary>
    public static string BuildSkipRange(int pularInicio, int pularFim)
    {
        pularInicio = Math.Max(0, pularInicio);
        pularFim = Math.Max(0, pularFim);
        if (pularInicio == 0 && pularFim == 0) return "";

        var inicio = pularInicio + 1;
        return $"{inicio}-fim" + (pularFim > 0 ? $"-{pularFim}" : "");
    }

    /// <summary>
    /// Inverse of BuildSkipRange. It also accepts "penultima" as an end (skip 1) and "Nlast" (skip
    /// N); "3-fim-1" reads back as (2,1). Blank input succeeds with both counts at 0, and a start
    /// below 1 fails.
    /// </summary>
    public static bool TryReadSkipRange(string range, out int pularInicio, out int pularFim)
    {
        pularInicio = 0;
        pularFim = 0;
        if (string.IsNullOrWhiteSpace(range)) return true;

        var t = SemAcento(range).ToLowerInvariant().Replace(" ", "");
        var m = Regex.Match(t, @"^(\d+)-(?:(?:fim|ultima|last|end)(?:-(\d+))?|penultima|(\d+)last)$");
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var inicio) || inicio < 1)
            return false;

        pularInicio = inicio - 1;
        if (t.EndsWith("penultima")) pularFim = 1;
        else if (m.Groups[2].Success && !int.TryParse(m.Groups[2].Value, out pularFim)) return false;
        else if (m.Groups[3].Success && !int.TryParse(m.Groups[3].Value, out pularFim)) return false;
        return true;
    }

    /// <summary>
    /// Produces Portuguese display text. Example: "2-fim-1" gives the first-and-last wording and
    /// "4-fim" gives "pulando 3 do começo". Text that is not a skip range is echoed after
    /// "páginas".
    /// </summary>
    public static string DescribeRange(string range)
    {
        if (string.IsNullOrWhiteSpace(range)) return "todas as páginas";
        if (!TryReadSkipRange(range, out var pularInicio, out var pularFim))
            return "páginas " + range.Trim();

        if (pularInicio == 1 && pularFim == 0) return "sem a primeira página";
        if (pularInicio == 0 && pularFim == 1) return "sem a última página";
        if (pularInicio == 1 && pularFim == 1) return "sem a primeira e a última página";

        var partes = new List<string>();
        if (pularInicio > 0) partes.Add($"{pularInicio} do começo");
        if (pularFim > 0) partes.Add($"{pularFim} do fim");
        return "pulando " + string.Join(" e ", partes);
    }

    /// <summary>
    /// A set ForcePortrait always wins, with true meaning portrait. Otherwise the sheet's own hint
    /// applies, and failing that a 1-up content sheet printed duplex horizontal with fit or shrink
    /// scaling goes landscape.
    /// </summary>
    public static bool WantsLandscape(SheetPlan plan, PrintProfile profile)
    {
        if (profile.ForcePortrait is { } forca) return !forca;
        if (plan.Landscape) return true;
        return plan.Kind == SheetKind.Content
            && profile.Imposition != ImpositionMode.SaddleStitchBooklet
            && profile.NUp == NUpLayout.One
            && profile.Duplex == System.Drawing.Printing.Duplex.Horizontal
            && profile.ScaleMode is ScaleMode.FitToPage or ScaleMode.ShrinkToFit;
    }

    /// <summary>
    /// Returns one flag per sheet. In duplex, each odd index copies the front before it, so both
    /// sides of a physical sheet share one orientation. Text and doc block sheets after the first
    /// inherit the previous flag unless the profile forces an orientation.
    /// </summary>
    public static bool[] Orientacoes(
        IReadOnlyList<SheetPlan> folhas,
        PrintProfile profile,
        IReadOnlyList<PdfPageInfo>? paginas,
        bool duplex)
    {
        var orientacoes = new bool[folhas.Count];
        for (int i = 0; i < folhas.Count; i++)
        {
            if (duplex && i % 2 == 1) { orientacoes[i] = orientacoes[i - 1]; continue; }
            var folha = folhas[i];
            if (i > 0 && !profile.ForcePortrait.HasValue
                && folha.Kind is SheetKind.TextBlock or SheetKind.DocBlock)
            { orientacoes[i] = orientacoes[i - 1]; continue; }
            orientacoes[i] = WantsLandscape(folha, profile, paginas);
        }
        return orientacoes;
    }

    /// <summary>
    /// The checks run in a fixed order: the forced orientation, then the grid answer from page
    /// shapes, then the layout rule, then the first page's shape.
    /// </summary>
    public static bool WantsLandscape(SheetPlan plan, PrintProfile profile, IReadOnlyList<PdfPageInfo>? paginas)
    {
        if (profile.ForcePortrait is { } forca) return !forca;
        if (FolhaDasPaginasDeitadas(plan, profile, paginas) is { } deitada) return deitada;
        if (WantsLandscape(plan, profile)) return true;
        return PaginaDeitada(plan, profile, paginas);
    }

    /// <summary>
    /// Gives an answer only for multi-cell content sheets outside booklet mode, and only when every
    /// in-range page is landscape after rotation; otherwise it returns null, meaning no opinion.
    /// Landscape pages on a 2x2 grid give landscape, while on a 2x1 grid (cols &gt; rows) they give
    /// portrait.
    /// </summary>
    public static bool? FolhaDasPaginasDeitadas(SheetPlan plan, PrintProfile profile, IReadOnlyList<PdfPageInfo>? paginas)
    {
        if (paginas == null || paginas.Count == 0) return null;
        if (plan.Kind != SheetKind.Content) return null;
        if (profile.Imposition == ImpositionMode.SaddleStitchBooklet) return null;
        if (plan.Columns * plan.Rows <= 1) return null;

        bool algumaDeitada = false;
        foreach (var slot in plan.Slots)
        {
            if (slot.PageIndex < 0 || slot.PageIndex >= paginas.Count) continue;
            var pagina = paginas[slot.PageIndex];

            double w = pagina.WidthPt, h = pagina.HeightPt;
            // Profile degrees become quarter turns and are added to the slot's turns, then masked
            // to 0..3 (masking also maps -1 to 3). An odd result is a 90° or 270° turn, so width
            // and height swap. Example: 90° plus one slot turn gives 2, so there is no swap.
            if (((profile.RotateDegrees / 90 + slot.RotateQuarters) & 3) % 2 == 1)
                (w, h) = (h, w);

            // A page no more than 2% wider than tall counts as upright and ends the check with
            // null.
            if (w <= h * 1.02) return null;
            algumaDeitada = true;
        }
        if (!algumaDeitada) return null;

        return plan.Columns <= plan.Rows;
    }

    /// <summary>
    /// Only 1-up content sheets are checked, and the first slot with a valid index decides.
    /// Example: 842×595 pt is wider than 595×1.02, so the result is true.
    /// </summary>
    public static bool PaginaDeitada(SheetPlan plan, PrintProfile profile, IReadOnlyList<PdfPageInfo>? paginas)
    {
        if (paginas == null || paginas.Count == 0) return false;
        if (plan.Kind != SheetKind.Content) return false;
        if (profile.Imposition == ImpositionMode.SaddleStitchBooklet) return false;
        if (profile.NUp != NUpLayout.One) return false;

        foreach (var slot in plan.Slots)
        {
            if (slot.PageIndex < 0 || slot.PageIndex >= paginas.Count) continue;
            var pagina = paginas[slot.PageIndex];

            double w = pagina.WidthPt, h = pagina.HeightPt;
            if (((profile.RotateDegrees / 90 + slot.RotateQuarters) & 3) % 2 == 1)
                (w, h) = (h, w);

            return w > h * 1.02;
        }
        return false;
    }

    /// <summary>
    /// Indexes are zero-based, so OddOnly keeps 0,2,4, which are pages 1,3,5.
    /// </summary>
    public static List<int> ApplyParity(List<int> pages, PageParity parity) => parity switch
    {
        PageParity.OddOnly => pages.Where(p => ((p + 1) % 2) == 1).ToList(),
        PageParity.EvenOnly => pages.Where(p => ((p + 1) % 2) == 0).ToList(),
        _ => pages
    };

    /// <summary>
    /// As faces que um perfil imprime, pelo mesmo caminho na prévia, no custo e na impressão: a
    /// montagem, quando há; senão as páginas da faixa e da paridade (null quando não sobra nenhuma).
    /// </summary>
    public static List<SheetPlan>? PlanProfile(PrintProfile profile, int pageCount, bool duplex)
    {
        if (MontagemPlanner.Ligada(profile)) return MontagemPlanner.Plan(profile, pageCount, duplex);
        var pages = ApplyParity(ParsePageRange(profile.PageRange, pageCount), profile.Parity);
        return pages.Count == 0 ? null : Plan(pages, profile, profile.InsertSeparatorSheet, duplex);
    }

    /// <summary>
    /// Example: 5 pages at 4-up give two sheets, and the second has slots 4,-1,-1,-1. Separators
    /// are appended on both the booklet and the grid path.
    /// </summary>
    public static List<SheetPlan> Plan(List<int> pages, PrintProfile profile, bool includeSeparator, bool duplex)
    {
        var sheets = new List<SheetPlan>();

        if (profile.Imposition == ImpositionMode.SaddleStitchBooklet)
        {
            sheets.AddRange(PlanBooklet(pages));
            AppendSeparator(sheets, includeSeparator, duplex);
            return sheets;
        }

        // The NUp enum value is used as the cell count, with anything below 1 raised to 1.
        int perSheet = Math.Max(1, (int)profile.NUp);
        var (cols, rows) = GridFor(perSheet);

        for (int i = 0; i < pages.Count; i += perSheet)
        {
            var slots = new List<Slot>();
            for (int k = 0; k < perSheet; k++)
            {
                int index = i + k;
                slots.Add(new Slot(index < pages.Count ? pages[index] : -1, 0));
            }

            sheets.Add(new SheetPlan
            {
                Kind = SheetKind.Content,
                Slots = slots,
                Columns = cols,
                Rows = rows,
                Landscape = perSheet is 2 or 6
            });
        }

        AppendSeparator(sheets, includeSeparator, duplex);
        return sheets;
    }

    /// <summary>
    /// In duplex, the list is first padded to an even count so the separator starts on a new
    /// physical sheet. Two blanks are then added, one for each side. Example: 3 sheets become 3+1+2
    /// = 6.
    /// </summary>
    public static void AppendSeparator(List<SheetPlan> sheets, bool include, bool duplex)
    {
        if (!include) return;

        if (duplex)
        {
            if (sheets.Count % 2 != 0)
                sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
            sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
            sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
            return;
        }

        sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
    }

    /// <summary>
    /// Pads the list with -1 to a multiple of four, then emits two sides per folded sheet: outer
    /// (last, first) and inner (second, second to last). With 8 entries e0..e7 the sides are
    /// [e7,e0], [e1,e6], [e5,e2], [e3,e4].
    /// </summary>
    private static List<SheetPlan> PlanBooklet(List<int> pages)
    {
        var list = new List<int>(pages);
        while (list.Count % 4 != 0) list.Add(-1);

        int n = list.Count;
        var sheets = new List<SheetPlan>();
        for (int s = 0; s < n / 4; s++)
        {
            sheets.Add(new SheetPlan
            {
                Kind = SheetKind.Content,
                Columns = 2,
                Rows = 1,
                Landscape = true,
                Slots = [new Slot(list[n - 1 - 2 * s], 0), new Slot(list[2 * s], 0)]
            });
            sheets.Add(new SheetPlan
            {
                Kind = SheetKind.Content,
                Columns = 2,
                Rows = 1,
                Landscape = true,
                Slots = [new Slot(list[2 * s + 1], 0), new Slot(list[n - 2 - 2 * s], 0)]
            });
        }
        return sheets;
    }

    /// <summary>
    /// Unlisted counts fall back to a 1x1 grid.
    /// </summary>
    private static (int cols, int rows) GridFor(int perSheet) => perSheet switch
    {
        1 => (1, 1),
        2 => (2, 1),
        4 => (2, 2),
        6 => (3, 2),
        9 => (3, 3),
        _ => (1, 1)
    };
}
