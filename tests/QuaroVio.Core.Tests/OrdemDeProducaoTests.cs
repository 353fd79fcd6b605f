/*
 * Tests production order receipts. ReceiptPlanner groups receipt items, either all items of one
 * order or one file at a time, into settings they share and the differences of each file. It also
 * derives materials and finishing from the catalog, using either notes or a hand-edited choice.
 * CoverPageBuilder draws the receipt with a barcode, and ReceiptFileWriter saves it as an image
 * inside the order folder. The drawing tests compare pixels to check where text and barcode land.
 */
using System.Drawing;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Production;

namespace QuaroVio.Core.Tests;

public class OrdemDeProducaoTests
{
    /// <summary>
    /// One shared group key puts every item built here into the same order.
    /// </summary>
    private static readonly OrderGroup Pedido = new("Pedido 512", "", null);

    /// <summary>
    /// Facets come from the settings of a real document item. The order number is padded with
    /// spaces and the notes mention spiral and lamination, which the catalog is expected to
    /// recognise.
    /// </summary>
    private static ReceiptItem ArquivoDaOrdem(string arquivo, ColorMode cor, int folhas, int copias, ProductionChoice? escolha = null)
    {
        var item = new DocumentItem(arquivo, new PrintProfile { PrinterName = "HP", PaperSize = "A4", ColorMode = cor, Copies = copias });
        return new ReceiptItem
        {
            FileName = item.FileName, Sheets = folhas, Copies = copias, PrinterName = "HP",
            Facets = SettingsFacets.Of(item).ToList(), OrderNumber = " 512 ", GroupKey = Pedido,
            Choice = escolha, Notes = ["Encadernar com espiral e plastificacao"],
        };
    }

    /// <summary>
    /// A 10-sheet grayscale body and a 1-sheet color cover, both with two copies, sharing the
    /// optional choice.
    /// </summary>
    private static List<ReceiptItem> DoisArquivos(ProductionChoice? escolha = null) =>
        [ArquivoDaOrdem("miolo.pdf", ColorMode.Grayscale, 10, 2, escolha), ArquivoDaOrdem("capa.pdf", ColorMode.Color, 1, 2, escolha)];

    [Fact]
    public void Pedido_junta_o_comum_e_cada_arquivo_mostra_o_que_difere()
    {
        // Both files fold into a single order; ocultos hides the tray facet from the common
        // settings.
        var ordem = Assert.Single(ReceiptPlanner.PorPedido(DoisArquivos(), ocultos: ["bandeja"]));

        // The padded number " 512 " comes back trimmed.
        Assert.Equal("512", ordem.OrderNumber);
        Assert.Equal(OrderReceiptMode.PorPedido, ordem.Mode);
        // Os quietos (páginas, escala...) e os ocultos saem; a cor comum é a do primeiro, no empate.
        Assert.Equal(["Impressora: HP", "Papel: A4", "Cor: Preto e branco", "Lado: Só frente", "Cópias: 2 cópias"],
            ordem.Config.Select(c => $"{c.Label}: {c.Value}"));
        // Only the cover's color differs from the common one, so the body's line is empty and the
        // cover's shows Colorido.
        Assert.Equal(["", "Colorido"], ordem.Lines.Select(l => l.Differences));
        Assert.Equal(1, ordem.Machines);

        // A per-file receipt of the cover alone puts its color in the common settings, so its only
        // line shows no differences.
        var soACapa = ReceiptPlanner.PorArquivo(DoisArquivos()[1]);
        Assert.Contains(soACapa.Config, c => c.Label == "Cor" && c.Value == "Colorido");
        Assert.Equal("", Assert.Single(soACapa.Lines).Differences);
    }

    [Fact]
    public void Materiais_do_catalogo_pelo_palpite_e_pela_escolha_tocada()
    {
        var catalogo = ProductionCatalog.Padrao();
        var pelaFicha = Assert.Single(ReceiptPlanner.PorPedido(DoisArquivos(), catalogo));
        // O papel soma as folhas; a espiral, achada nas observações, é uma por volume (2 + 2 cópias).
        Assert.Equal([new ProductionLine("A4", 11, "folhas"), new ProductionLine("Espiral", 4, "espirais")], pelaFicha.Materials);
        // Lamination, also found in the notes, is listed as finishing rather than as a material.
        Assert.Equal(["Plastificação"], pelaFicha.Finishing);
        // A janela da ordem abre marcada com o mesmo que a folha não tocada mostra.
        Assert.Equal(["Espiral", "Plastificação"], ReceiptPlanner.Itens(DoisArquivos(), catalogo));

        // A touched choice replaces the guesses from the notes: the acetate cover is picked, the
        // spiral is unchecked, and the notes are trimmed.
        var escolha = new ProductionChoice
        {
            Tocado = true, Notes = " capa dura ",
            Picks = [new() { Name = "Capa de acetato", Chosen = true, Quantity = 1 }, new() { Name = "espiral", Chosen = false }],
        };
        var tocada = Assert.Single(ReceiptPlanner.PorPedido(DoisArquivos(escolha), catalogo));
        // Paper still totals 11 sheets (10 + 1), while the acetate cover uses its given quantity
        // of one; lamination is gone because it was not picked.
        Assert.Equal([new ProductionLine("A4", 11, "folhas"), new ProductionLine("Capa de acetato", 1, "capa")], tocada.Materials);
        Assert.Empty(tocada.Finishing);
        Assert.Equal("capa dura", tocada.Notes);
    }

    [Fact]
    public void Pedido_longo_para_as_linhas_acima_do_codigo_de_barras()
    {
        // 45 lines are more than the page holds, so the drawing has to stop above the barcode.
        var linhas = Enumerable.Range(1, 45).Select(i => new ReceiptLine($"arquivo {i}.pdf", 1, 1, true, null, "")).ToList();
        using var folha = new Bitmap(1240, 1754);
        using (var g = Graphics.FromImage(folha))
        {
            g.Clear(Color.White);
            new CoverPageBuilder { ExibirCodigoDeBarras = true }.DrawReceipt(g, new RectangleF(0, 0, 1240, 1754),
                new ReceiptData("HP", "512", "Maria", linhas, OrderReceiptMode.PorPedido));
        }
        // Na faixa do código (de 1587 a 1692) cada coluna é toda barra ou toda papel: nenhuma letra por baixo.
        for (var x = 0; x < folha.Width; x++)
            Assert.Single(Enumerable.Range(1590, 100).Select(y => folha.GetPixel(x, y)).Distinct());
    }

    [Fact]
    public void Salvar_grava_a_ordem_na_pasta_com_o_numero_desenhado()
    {
        // A fresh temp folder per run, removed in finally even when an assertion fails.
        var pasta = Directory.CreateTempSubdirectory("ordem").FullName;
        try
        {
            var capa = new CoverPageBuilder { ExibirCodigoDeBarras = true };
            // Draws a one-line receipt with a fixed timestamp, so two receipts differ only in the
            // number.
            Bitmap Gravada(string numero)
            {
                var dados = new ReceiptData("HP", numero, "Maria", [new ReceiptLine("miolo.pdf", 10, 2, true, null, "")], OrderReceiptMode.PorPedido)
                {
                    When = new DateTime(2024, 5, 2, 14, 30, 0),
                };
                var caminho = ReceiptFileWriter.Salvar(capa, dados, Path.Combine(pasta, numero, "Ordem de produção.pdf"));
                // Asked to save under a .pdf name, the writer returns the same path with a .png
                // extension.
                Assert.Equal(Path.Combine(pasta, numero, "Ordem de produção.png"), caminho);
                return new Bitmap(caminho);
            }

            // Each order number gets its own folder before saving.
            Directory.CreateDirectory(Path.Combine(pasta, "512"));
            Directory.CreateDirectory(Path.Combine(pasta, "513"));
            using var a = Gravada("512");
            using var b = Gravada("513");
            // Só o número muda: as linhas da folha que diferem são a do número, no alto, e a do código de barras, no pé.
            var linhas = Enumerable.Range(0, a.Height)
                .Where(y => Enumerable.Range(0, a.Width).Any(x => a.GetPixel(x, y) != b.GetPixel(x, y))).ToList();
            // Rows that differ must fall in the top quarter (the number) or the bottom tenth (the
            // barcode), and never in between.
            Assert.Contains(linhas, y => y < a.Height / 4);
            Assert.Contains(linhas, y => y > a.Height * 9 / 10);
            Assert.DoesNotContain(linhas, y => y > a.Height / 4 && y < a.Height * 9 / 10);
        }
        finally
        {
            Directory.Delete(pasta, true);
        }
    }
}
