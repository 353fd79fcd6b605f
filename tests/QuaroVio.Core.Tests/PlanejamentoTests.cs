/*
 * Tests print planning. CopyPlanner splits copies across printers into separate jobs.
 * SegmentPlanner splits a file's pages into per-printer jobs, by range or by page color.
 * SheetPlanner lays pages onto sheets for two-up and booklet printing, and MontagemPlanner plans
 * assembly with sheets pulled from another tray. TextoDeFaixa and DivisaoPorPaginas parse, check
 * and build page-range text, where "fim" means the last page, and NomeSugeridoDePasta proposes a
 * folder name.
 */
using System.Drawing.Printing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Tests;

public class PlanejamentoTests
{
    /// <summary>
    /// Builds a document of A4 pages (595 x 842 points), marking the given zero-based indexes as
    /// color.
    /// </summary>
    private static DocumentItem Arquivo(int paginas, PrintProfile perfil, params int[] coloridas)
        => new("pedido.pdf", perfil)
        {
            Pages = Enumerable.Range(0, paginas)
                .Select(i => new PdfPageInfo { Index = i, WidthPt = 595, HeightPt = 842, Color = coloridas.Contains(i) ? PageColor.Color : PageColor.Grayscale })
                .ToList()
        };

    [Fact]
    public void Copias_divididas_viram_um_trabalho_por_impressora_util()
    {
        var perfil = new PrintProfile
        {
            PrinterName = "HP", PaperSource = "Bandeja 2", InsertSeparatorSheet = true,
            CopyTargets =
            [
                new CopyTarget { PrinterName = "HP", Copies = 3 },
                new CopyTarget { PrinterName = "Xerox", Copies = 0 },
                new CopyTarget { PrinterName = "Ricoh", Copies = 2, ColorMode = ColorMode.Grayscale },
            ],
            Segments = [new PrintSegment()],
        };

        // Expand builds one job per target; Sync then folds the targets back into the profile
        // itself.
        var jobs = CopyPlanner.Expand(perfil);
        CopyPlanner.Sync(perfil);

        // The target with zero copies is dropped, leaving two jobs.
        Assert.Equal(["HP", "Ricoh"], jobs.Select(j => j.Profile.PrinterName));
        Assert.Equal([3, 2], jobs.Select(j => j.Profile.Copies));
        // Only the main printer's job keeps the separator sheet.
        Assert.Equal([true, false], jobs.Select(j => j.Profile.InsertSeparatorSheet));
        // A bandeja é da impressora principal; na outra ela some.
        Assert.Equal(["Bandeja 2", ""], jobs.Select(j => j.Profile.PaperSource));
        Assert.Equal(ColorMode.Grayscale, jobs[1].Profile.ColorMode);
        // The jobs carry no copy targets of their own, so they cannot be split again.
        Assert.Null(jobs[0].Profile.CopyTargets);
        // Sync sums the targets, 3 + 2 = 5, into Copies and clears the segments.
        Assert.Equal(5, perfil.Copies);
        Assert.Null(perfil.Segments);
    }

    [Fact]
    public void Trechos_pela_cor_separam_as_paginas_entre_impressoras()
    {
        // Pages 0 and 2 are color and pages 1 and 3 are grayscale.
        var item = Arquivo(4, new PrintProfile
        {
            PrinterName = "Xerox", IccProfile = "perfil.icc",
            Segments =
            [
                new PrintSegment { Name = "Coloridas", PrinterName = "HP Color", ColorMode = ColorMode.Color, Auto = SegmentAuto.ComCor },
                new PrintSegment { Name = "P/B", ColorMode = ColorMode.Grayscale, Auto = SegmentAuto.SemCor },
            ],
        }, coloridas: [0, 2]);

        var jobs = SegmentPlanner.Expand(item);

        // Color pages 0 and 2 go to the first segment and 1 and 3 to the second; the ranges are
        // written one-based as "1,3" and "2,4".
        Assert.Equal([[0, 2], [1, 3]], jobs.Select(j => j.Pages));
        Assert.Equal(["1,3", "2,4"], jobs.Select(j => j.Profile.PageRange));
        // The segment with no printer falls back to the file's printer.
        Assert.Equal(["HP Color", "Xerox"], jobs.Select(j => j.Profile.PrinterName));
        // O perfil de cor do arquivo não atravessa para outra impressora.
        Assert.Equal(["", "perfil.icc"], jobs.Select(j => j.Profile.IccProfile));
        // Orphans counts pages that no segment takes; here there are none.
        Assert.Equal(0, SegmentPlanner.Orphans(item));
    }

    [Fact]
    public void Trechos_que_podem_repetir_imprimem_a_pagina_repetida_nos_dois()
    {
        var item = Arquivo(10, new PrintProfile
        {
            Segments =
            [
                new PrintSegment { PrinterName = "HP", PageRange = "1-6", PodeRepetir = true },
                new PrintSegment { PrinterName = "Xerox", PageRange = "5-10", PodeRepetir = true },
            ],
        });

        // Overlapping ranges allowed to repeat keep their text as written, so pages 5 and 6 print
        // in both jobs.
        Assert.Equal(["1-6", "5-10"], SegmentPlanner.Expand(item).Select(j => j.Profile.PageRange));
    }

    [Fact]
    public void Montagem_com_trechos_bloqueia_e_nao_vai_para_cada_impressora()
    {
        // Assembly for 10 pages: print 2-fim and pull page 1 from Gaveta.
        var item = Arquivo(10, new PrintProfile
        {
            PrinterName = "HP",
            Montagem = OrganizadorDePaginas.Montar("2-fim", "1", "", "Gaveta", 10),
            Segments =
            [
                new PrintSegment { PrinterName = "HP", PageRange = "1-5" },
                new PrintSegment { PrinterName = "Xerox", PageRange = "6-10" },
            ],
        });

        // Cada trabalho leva só as páginas do seu trecho.
        Assert.Equal([5, 5], SegmentPlanner.Expand(item).Select(j => SheetPlanner.PlanProfile(j.Profile, 10, duplex: false)!.Count));
        // Preflight marks the item as an error, using the same message MontagemPlanner.Conferir
        // produces for these settings.
        Preflight.PreflightChecker.Check(item, new Preflight.PreflightOptions());
        Assert.Equal(ItemStatus.Error, item.Status);
        Assert.Equal(MontagemPlanner.Conferir(item.Settings, 10), item.Message);
    }

    [Fact]
    public void Folhas_com_duas_paginas_e_livreto()
    {
        // Five pages two-up give three landscape sheets of two columns; the last sheet holds page
        // 4 and an empty slot (-1).
        var nup = SheetPlanner.Plan([0, 1, 2, 3, 4], new PrintProfile { NUp = NUpLayout.Two }, includeSeparator: false, duplex: false);
        Assert.Equal(3, nup.Count);
        Assert.All(nup, f => Assert.True(f.Landscape && f.Columns == 2));
        Assert.Equal([4, -1], nup[2].Slots.Select(s => s.PageIndex));

        var livreto = SheetPlanner.Plan([0, 1, 2, 3, 4, 5],
            new PrintProfile { Imposition = ImpositionMode.SaddleStitchBooklet }, includeSeparator: true, duplex: true);
        // 6 páginas viram 8 (duas em branco), 4 faces, e a separadora entra em folha nova.
        Assert.Equal(6, livreto.Count);
        // Padded to 8 pages, the outer face pairs the last page with the first (blank, 0) and its
        // back pairs 1 with 6 (a blank); the next face pairs 5 with 2.
        Assert.Equal([-1, 0], livreto[0].Slots.Select(s => s.PageIndex));
        Assert.Equal([1, -1], livreto[1].Slots.Select(s => s.PageIndex));
        Assert.Equal([5, 2], livreto[2].Slots.Select(s => s.PageIndex));
        // The last two entries are blank sheets.
        Assert.All(livreto.Skip(4), f => Assert.Equal(SheetKind.Blank, f.Kind));
    }

    [Fact]
    public void Montagem_puxa_a_capa_ja_impressa_e_imprime_o_resto()
    {
        // SomenteACapa supplies the printed and pulled range texts for a cover-only assembly.
        var atalho = OrganizadorDePaginas.SomenteACapa();
        // Four pages, printing from Bandeja 1 and pulling from Gaveta.
        var passos = OrganizadorDePaginas.Montar(atalho.Impressas, atalho.Puxadas, "Bandeja 1", "Gaveta", 4);
        var perfil = new PrintProfile { Montagem = passos };

        Assert.Equal([TipoDoPasso.PuxarFolha, TipoDoPasso.Imprimir], passos.Select(p => p.Tipo));
        // Page 1 is pulled first, then pages 2-4 are printed.
        Assert.Equal(["1", "2-4"], passos.Select(p => p.Paginas));
        var folhas = MontagemPlanner.Plan(perfil, 4, duplex: false);
        Assert.Equal(SheetKind.Inserida, folhas[0].Kind);
        Assert.Equal("Gaveta", folhas[0].Bandeja);
        // Three sheets printed and one pulled; OrganizadorDePaginas gets the same count straight
        // from the range texts.
        Assert.Equal(new ContaDaMontagem(3, 1), MontagemPlanner.Contar(perfil, 4, duplex: false));
        // A null result from Conferir means the assembly is accepted.
        Assert.Null(MontagemPlanner.Conferir(perfil, 4));
        Assert.Equal(new ContaDaMontagem(3, 1),
            OrganizadorDePaginas.Contar(new PrintProfile(), atalho.Impressas, atalho.Puxadas, "Bandeja 1", "Gaveta", 4, duplex: false));

        perfil.CopyTargets = [new CopyTarget { PrinterName = "HP", Copies = 1 }];
        // Adding a copy target makes Conferir return a message, so assembly does not combine with
        // copy splitting.
        Assert.NotNull(MontagemPlanner.Conferir(perfil, 4));
    }

    [Fact]
    public void Texto_de_faixa_confere_conta_e_compacta()
    {
        // "fim" stands for the last page; page 0 and the open-ended "9-" are rejected.
        Assert.Null(TextoDeFaixa.Conferir("1-3, 9-fim", 10));
        Assert.NotNull(TextoDeFaixa.Conferir("0", 10));
        Assert.NotNull(TextoDeFaixa.Conferir("9-", 10));
        // The result is in ascending order, whatever order the ranges were written in.
        Assert.Equal([1, 2, 3, 9, 10], TextoDeFaixa.Paginas("9-fim, 1-3", 10));
        // Pages are sorted and deduplicated; the run 1-3 collapses into a range, while the pair 5,
        // 6 stays listed.
        Assert.Equal("1-3, 5, 6", TextoDeFaixa.Compactar([6, 1, 2, 3, 5, 2]));
        // Pages that no range covers: 4-8.
        Assert.Equal("4-8", TextoDeFaixa.Sobra(["1-3", "9-fim"], 10));
        // Pages that more than one range covers: 3.
        Assert.Equal("3", TextoDeFaixa.Repetidas(["1-3", "3-5"], 10));
    }

    [Fact]
    public void Divisao_por_paginas_parte_e_confere()
    {
        // Ten pages in three parts give 4, 3 and 3 pages, with the last part open-ended.
        Assert.Equal(["1-4", "5-7", "8-fim"], DivisaoPorPaginas.PartesIguais(10, 3).Select(DivisaoPorPaginas.Texto));
        // Em frente e verso o corte cai em página par.
        Assert.Equal(["1-4", "5-8", "9-fim"], DivisaoPorPaginas.PartesIguais(10, 3, duplex: true).Select(DivisaoPorPaginas.Texto));
        // Spaces and case are ignored, and "FIM" becomes a null end.
        Assert.Equal(new DivisaoPorPaginas.Faixa(12, null), DivisaoPorPaginas.Ler(" 12 - FIM "));
        // A range whose end comes before its start gives null.
        Assert.Null(DivisaoPorPaginas.Ler("15-12"));

        // Ranges 1-5 and 4-7 over 10 duplex pages, the second with no printer.
        var avisos = DivisaoPorPaginas.Conferir(
            [("HP", new DivisaoPorPaginas.Faixa(1, 5)), ("", new DivisaoPorPaginas.Faixa(4, 7))], 10, duplex: true);
        // Four warning codes come back in this order.
        Assert.Equal(["VAZIA", "SOBRA", "REPETIDA", "IMPAR"], avisos.Select(a => a.Codigo));
        // The uncovered stretch runs from page 8 to 10.
        Assert.Equal((8, 10), (avisos[1].De, avisos[1].Ate));
    }

    [Fact]
    public void Nome_sugerido_de_pasta_limpa_e_nao_repete()
    {
        // scan.pdf gives no name; the other file loses its leading number, underscores and the
        // word capa, and since "livro do joao" is already taken regardless of case, the name ends
        // in 2.
        Assert.Equal("Livro do Joao 2",
            NomeSugeridoDePasta.Sugerir([@"C:\pedidos\scan.pdf", @"C:\pedidos\01 - Livro_do_Joao capa (2).pdf"], ["livro do joao"]));
        // A name of digits only falls back to Pedido, and 2 is the next number free after Pedido
        // 1.
        Assert.Equal("Pedido 2", NomeSugeridoDePasta.Sugerir(["123.pdf"], ["Pedido 1"]));
    }
}
