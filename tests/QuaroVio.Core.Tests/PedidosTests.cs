/*
 * Tests reading order folders and order sheets. FolderScanner turns each order folder of a day
 * folder into an order with parts, files, expected files that are missing, present files that are
 * unlisted, and sheets it could not read. InstructionParser reads a sheet's header, print
 * settings, file list, notes and leftover lines, and also reads a print side from folder and file
 * names. InstructionApplier writes a parsed sheet onto a document's settings, reporting what
 * changed and what stays pending. TrayMap picks a tray from printer, weight and paper name.
 */
using System.Drawing.Printing;
using System.Text;
using QuaroVio.Core.Instructions;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Tests;

public sealed class PedidosTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own day folder, deleted by Dispose.
    /// </summary>
    private readonly string _dia = Directory.CreateTempSubdirectory("quarovio-pedidos-").FullName;

    public void Dispose() => Directory.Delete(_dia, true);

    /// <summary>
    /// Header fields, print settings, a file list with page counts written two ways and one without
    /// a count, a note, Cópias repeated with another value, and a trailing line no key matches.
    /// </summary>
    private const string Ficha = """
        Pedido: #0457
        Cliente: Maria Souza
        Loja: Centro
        Serviço: Apostila
        Data do pedido: 12/03/2025
        Cópias: 2
        Cor: preto e branco
        Frente e verso: sim
        Espiral: lado menor
        Papel: A4 Couché 150g
        Arquivos:
        - capa.pdf (2 páginas)
        - Miolo.pdf - 48 págs
        - anexo.pdf
        Obs: entregar até sexta
        Cópias: 3

        Nada a ver aqui
        """;

    /// <summary>
    /// Creates the file and its folders under the day folder, in UTF-8 unless another encoding is
    /// given, and returns the full path.
    /// </summary>
    private string Criar(string relativo, string texto = "", Encoding? codificacao = null)
    {
        var caminho = Path.Combine(_dia, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllText(caminho, texto, codificacao ?? Encoding.UTF8);
        return caminho;
    }

    [Fact]
    public void Pasta_do_dia_vira_pedidos_com_partes_faltando_e_sobrando()
    {
        Criar("0457 Maria/ficha.txt", Ficha);
        Criar("0457 Maria/sobra.pdf");
        // This part's sheet is written in Latin-1, so reading it checks that non-UTF-8 sheets are
        // accepted.
        Criar("0457 Maria/Parte 1/ficha.txt", "Cópias: 1\nCor: colorido", Encoding.Latin1);
        Criar("0457 Maria/Parte 1/capa.pdf");
        Criar("0457 Maria/Parte 2/ficha.txt", "Lado: só frente\nPapel: A3");
        // The body sits one folder deeper, in impressos, and must still be found and tied to Parte
        // 2.
        Criar("0457 Maria/Parte 2/impressos/miolo.pdf");
        Criar("0458 João/ficha.txt", "Pedido: 0458");
        Criar("0458 João/cartao.pdf");
        // Uma ficha que não abre, numa subpasta, fica registrada como ilegível.
        using var presa = new FileStream(Criar("0457 Maria/Parte 2/presa.txt", "Cópias: 9"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var pedidos = FolderScanner.Scan(_dia);

        // Orders are listed in number order, each number taken from its own sheet.
        Assert.Equal(["0457", "0458"], pedidos.Select(p => p.Sheet!.OrderNumber));
        var maria = pedidos[0];
        // The order's root folder counts as the first part, followed by its subfolders.
        Assert.Equal(["0457 Maria", "Parte 1", "Parte 2"], maria.Parts.Select(p => p.Name));
        Assert.Equal(["sobra.pdf", "capa.pdf", "miolo.pdf"], maria.Files.Select(f => f.Name));
        // Each file points back to the part it was found in.
        Assert.Equal([maria.Parts[0], maria.Parts[1], maria.Parts[2]], maria.Files.Select(f => f.Part));
        Assert.Equal("impressos", maria.Files[2].Subfolder);
        Assert.Equal(1, maria.Parts[1].Sheet!.Copies);   // ficha gravada em ANSI
        // anexo.pdf is listed but absent, while Miolo.pdf matches miolo.pdf regardless of case;
        // sobra.pdf is present but unlisted.
        Assert.Equal(["anexo.pdf"], maria.Missing);
        Assert.Equal(["sobra.pdf"], maria.Unlisted);
        // The locked file is reported by name instead of making the scan fail.
        Assert.Equal(["presa.txt"], maria.UnreadSheets);
        // Um pedido só com a ficha dele: sem partes, nada faltando.
        Assert.Empty(pedidos[1].Parts);
        Assert.Empty(pedidos[1].Missing);
    }

    [Fact]
    public void Ficha_le_cabecalho_configuracao_arquivos_e_o_que_sobrou()
    {
        var ficha = InstructionParser.ParseFile(Criar("ficha.txt", Ficha));

        // The title keeps the order number as written plus the client; the subtitle joins service,
        // store and date.
        Assert.Equal("Pedido #0457 - Maria Souza", ficha.HeaderTitle());
        Assert.Equal("Apostila · loja Centro · 12/03/2025", ficha.HeaderSubtitle());
        Assert.Equal(2, ficha.Copies);
        // The later Cópias: 3 does not override the first value; the key is recorded as a conflict
        // instead.
        Assert.Equal(["Cópias"], ficha.Conflicts);
        Assert.Equal(ColorMode.Grayscale, ficha.Color);
        // Frente e verso sem borda: vale o lado do espiral.
        Assert.Equal(Duplex.Horizontal, ficha.Duplex);
        // EdgeFromBinding records that the edge was taken from the spiral line.
        Assert.True(ficha.EdgeFromBinding);
        Assert.Equal(("A4", "Couché", 150), (ficha.PaperSize, ficha.PaperName, ficha.PaperWeight));
        // Counts are read from "(2 páginas)" and "- 48 págs"; a bare name gets null.
        Assert.Equal([new("capa.pdf", 2), new("Miolo.pdf", 48), new ExpectedFile("anexo.pdf", null)], ficha.ExpectedFiles);
        // The spiral line is kept as a note too, ahead of the Obs text.
        Assert.Equal(["Espiral: lado menor", "entregar até sexta"], ficha.Notes);
        // The line after the blank one matches no key and lands in Unknown.
        Assert.Equal(["Nada a ver aqui"], ficha.Unknown);
        // The file name is matched against the list regardless of case.
        Assert.Equal(48, FolderScanner.ExpectedPages(ficha, "miolo.PDF"));

        // A "lado menor" hint gives short-edge duplex, a so-frente file name overrides the
        // folder's FV, and no hint at all gives null.
        Assert.Equal(Duplex.Horizontal, InstructionParser.SideFromName("0457 FV lado menor", "capa.pdf"));
        Assert.Equal(Duplex.Simplex, InstructionParser.SideFromName("0457 FV", "miolo_so-frente.pdf"));
        Assert.Null(InstructionParser.SideFromName("0457", "miolo.pdf"));
    }

    [Fact]
    public void Ficha_aplicada_muda_o_arquivo_e_deixa_pendente_o_que_nao_da()
    {
        var ficha = new OrderSheet { Copies = 3, Booklet = true, Duplex = Duplex.Vertical, PaperWeight = 150, PaperName = "Couché Brilho" };
        ficha.Conflicts.Add("Cor");
        // The keyword "couche" is expected to match the sheet's "Couché Brilho", despite the
        // accent and case.
        var bandejas = new TrayMap { Rules = [new TrayRule { PrinterName = "HP", PaperKeyword = "couche", Tray = "Bandeja 3" }] };
        var item = new DocumentItem("a.pdf", new PrintProfile { PrinterName = "HP" });

        var r = InstructionApplier.Apply(item, ficha, bandejas);

        var s = item.Settings;
        // Turning the booklet on sets saddle-stitch imposition and copies the sheet's duplex into
        // BookletDuplex; the tray comes from the rule.
        Assert.Equal((3, ImpositionMode.SaddleStitchBooklet, Duplex.Vertical, Duplex.Vertical, "Bandeja 3"),
            (s.Copies, s.Imposition, s.Duplex, s.BookletDuplex, s.PaperSource));
        Assert.Equal(["Cópias: 3", "Livreto: Sim", "Lado da impressão: Frente e Verso - Lado Maior", "Bandeja: Bandeja 3   (Couché Brilho)"], r.Changed);
        // The same change list is stored on the item.
        Assert.Equal(r.Changed, item.SheetChanges);
        // The conflicted color is not applied; it is reported as pending instead.
        Assert.Equal(["Cor: a ficha diz duas coisas diferentes"], r.Pending);

        // Sem impressora não há bandeja; com outra impressora, não há regra.
        var semImpressora = InstructionApplier.Apply(new DocumentItem("b.pdf", new PrintProfile()), ficha, bandejas);
        // Without a printer no tray rule can be looked up, so the paper name goes to pending.
        Assert.Contains("Escolha a impressora para achar a bandeja de Couché Brilho", semImpressora.Pending);
        var outra = InstructionApplier.Apply(new DocumentItem("c.pdf", new PrintProfile { PrinterName = "Xerox" }), ficha, bandejas);
        // A printer with no rule for this paper gets its own pending message.
        Assert.Contains("Sem bandeja cadastrada para Couché Brilho", outra.Pending);
        // O livreto que a ficha liga leva o lado pedido, mesmo com o duplex do arquivo já nele.
        var jaNoLado = new DocumentItem("d.pdf", new PrintProfile { PrinterName = "HP", Duplex = Duplex.Vertical });
        InstructionApplier.Apply(jaNoLado, ficha, bandejas);
        // BookletDuplex is still set even though the file's duplex already equals the sheet's.
        Assert.Equal(Duplex.Vertical, jaNoLado.Settings.BookletDuplex);
    }

    [Fact]
    public void Bandeja_vem_da_regra_mais_especifica()
    {
        var mapa = new TrayMap
        {
            Rules =
            [
                new TrayRule { PrinterName = "HP", PaperKeyword = "couche", Tray = "só tipo" },
                new TrayRule { PrinterName = "HP", Weight = 150, Tray = "só peso" },
                new TrayRule { PrinterName = "HP", PaperKeyword = "couche", Weight = 150, Tray = "peso e tipo" },
                new TrayRule { PrinterName = "Xerox", PaperKeyword = "couche", Weight = 90, Tray = "outra" },
            ]
        };

        // The printer name matches regardless of case, and the rule with both weight and keyword
        // beats the rules with one criterion.
        Assert.Equal("peso e tipo", mapa.Find("hp", 150, "Couché Brilho"));
        // A paper name that matches no keyword falls back to the weight-only rule.
        Assert.Equal("só peso", mapa.Find("HP", 150, "Offset"));
        // A weight that matches no rule falls back to the keyword-only rule.
        Assert.Equal("só tipo", mapa.Find("HP", 90, "Couche fosco"));
        // No rule for this printer fits both values, so null; the other printer's couche rule is
        // never considered.
        Assert.Null(mapa.Find("HP", 90, "Offset"));
    }
}
