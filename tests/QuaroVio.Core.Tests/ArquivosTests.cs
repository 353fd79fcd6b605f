/*
 * Tests that turn hand-built PDF, TIFF and .docx files into prepared document items and check
 * their page and color counts, the preflight errors, the cost estimate, the sheet preview and
 * paper-name matching. Each test instance writes its files into its own temporary folder through
 * the Pdf, Tiff and Docx helpers, and Dispose deletes that folder. Ler is the one path into
 * preparation: it wraps a file in a DocumentItem with a profile on printer "HP" unless told
 * otherwise, runs DocumentPreparer on it with a cost table, and hands back the item for the
 * asserts.
 */
using ColorMode = QuaroVio.Core.Models.ColorMode;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Text;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Tests;

public class ArquivosTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder, and Dispose
    /// removes it recursively.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("quarovio-").FullName;
    private readonly DocumentRouter _router = new(null);

    public void Dispose() => Directory.Delete(_pasta, true);

    /// <summary>
    /// Prepare runs synchronously here, so status, pages, findings, message and cost fields are
    /// already filled when Ler returns.
    /// </summary>
    private DocumentItem Ler(string arquivo, PrintProfile? perfil = null, CostTable? tabela = null)
    {
        var item = new DocumentItem(arquivo, perfil ?? new PrintProfile { PrinterName = "HP" });
        new DocumentPreparer(_router, null) { CostTable = tabela ?? new CostTable() }.Prepare(item);
        return item;
    }

    [Fact]
    public void Cada_tipo_de_arquivo_da_as_paginas_e_as_coloridas()
    {
        var pdf = Ler(Pdf());
        var tiff = Ler(Tiff());
        var docx = Ler(Docx());

        // Each fixture has two pages with one of them in color: the PDF's red square is on page 1,
        // the TIFF's blue square on page 2, and the .docx's red shading on page 1.
        Assert.Equal((2, 1), (pdf.PageCount, pdf.ColorPageCount));
        Assert.Equal(PageColor.Color, pdf.Pages[0].Color);
        Assert.Equal((2, 1), (tiff.PageCount, tiff.ColorPageCount));
        Assert.Equal(PageColor.Color, tiff.Pages[1].Color);
        Assert.Equal((2, 1), (docx.PageCount, docx.ColorPageCount));
        Assert.All(new[] { pdf, tiff, docx }, i => Assert.Equal(ItemStatus.Ready, i.Status));
    }

    [Fact]
    public void Preflight_bloqueia_faixa_alem_do_fim_e_arquivo_que_nao_abre()
    {
        // Range "5-9" starts past the end of the two-page PDF, which must give a blocking
        // INTERVALO_INVALIDO finding and put the item in Error.
        var item = Ler(Pdf(), new PrintProfile { PrinterName = "HP", PageRange = "5-9" });
        var quebrado = Path.Combine(_pasta, "quebrado.pdf");
        // Plain text with a .pdf name fails to open, so the item ends in Error with 0 pages and a
        // message carrying the PDFium error code.
        File.WriteAllText(quebrado, "não é PDF");
        var ruim = Ler(quebrado);

        Assert.Equal(ItemStatus.Error, item.Status);
        Assert.Contains(item.Findings, f => f.Code == "INTERVALO_INVALIDO" && f.Severity == PreflightSeverity.Blocking);
        Assert.Equal((ItemStatus.Error, 0), (ruim.Status, ruim.PageCount));
        Assert.Contains("Código PDFium", ruim.Message);
    }

    [Fact]
    public void Pdf_sem_paginas_termina_com_o_aviso_do_preflight()
    {
        // A valid PDF whose page tree has no kids and /Count 0, which must end in Error with a
        // SEM_PAGINAS finding.
        const string objetos = "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\n";
        var vazio = Path.Combine(_pasta, "vazio.pdf");
        // The xref offsets are exact: object 1 starts at 9, right after the 9-byte "%PDF-1.4\n",
        // and object 2 at 58, because "1 0 obj\n" (8) plus the 33-character catalog and its
        // newline (34) plus "endobj\n" (7) come to 49; startxref is 9 plus the length of both
        // objects, where the xref table begins.
        File.WriteAllText(vazio, $"%PDF-1.4\n{objetos}xref\n0 3\n0000000000 65535 f \n0000000009 00000 n \n0000000058 00000 n \n" +
            $"trailer\n<< /Size 3 /Root 1 0 R >>\nstartxref\n{9 + objetos.Length}\n%%EOF\n");
        var item = Ler(vazio);

        Assert.Equal(ItemStatus.Error, item.Status);
        Assert.Contains(item.Findings, f => f.Code == "SEM_PAGINAS");
    }

    [Fact]
    public void Custo_sai_da_tabela_pelos_lados_com_cor_folhas_e_copias()
    {
        var tabela = new CostTable { ClickColor = 1m, ClickMono = 0.1m, SheetPaper = 0.05m, FinishingPerDocument = 0.5m, PagesPerMinute = 2 };
        // Two copies of the two-page PDF, both sides of one sheet per copy.
        var item = Ler(Pdf(), new PrintProfile { PrinterName = "HP", Copies = 2, Duplex = Duplex.Vertical }, tabela);

        var est = CostEstimator.Estimate(item, tabela);
        // 2 cópias de 1 folha: 2 lados coloridos, 2 em cinza, 2 folhas e 2 acabamentos.
        Assert.Equal((2, 2, 2), (est.ColorSides, est.MonoSides, est.PhysicalSheets));
        // The total works out as 2 color sides × 1 + 2 gray sides × 0.1 + 2 sheets × 0.05 + 2
        // finishings × 0.5 = 2 + 0.2 + 0.1 + 1 = 3.3.
        Assert.Equal(3.3m, est.Total);
        // Two minutes agrees with the 4 printed sides at 2 pages per minute.
        Assert.Equal(TimeSpan.FromMinutes(2), est.EstimatedTime);
        Assert.Equal((3.3m, 2), (item.CostEstimated, item.SheetsEstimated));

        // Em tons de cinza a página colorida paga clique de cinza.
        item.Settings.ColorMode = ColorMode.Grayscale;
        // EstimateWith takes the settings as an argument and EstimateBatch takes a list; under
        // grayscale both must count all 4 sides as gray.
        Assert.Equal((0, 4), (CostEstimator.EstimateWith(item, item.Settings, tabela).ColorSides,
                              CostEstimator.EstimateBatch([item], tabela).MonoSides));
    }

    [Fact]
    public void Previa_da_folha_em_frente_e_verso_e_duas_por_folha()
    {
        var previa = new SheetPreviewService(_router);
        var duplex = Ler(Pdf(), new PrintProfile { PrinterName = "HP", Duplex = Duplex.Vertical });
        var duasPorFolha = Ler(Tiff(), new PrintProfile { PrinterName = "HP", NUp = NUpLayout.Two });

        // Index 1 on the duplex item is the back of the only sheet; index 0 on the 2-up item is
        // its single sheet.
        var verso = previa.Render(duplex, 1);
        var folha = previa.Render(duasPorFolha, 0);

        Assert.NotNull(verso);
        // The PNG file signature starts with 0x89 followed by "PNG".
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], verso.Png.Take(4));
        Assert.Equal((2, 1, true), (previa.CountSides(duplex), verso.SheetCount, verso.IsBack));
        Assert.Equal("Folha 1 de 1 (verso)", verso.NavLabel);
        Assert.NotNull(folha);
        // The TIFF's two pages share one side, and that sheet is laid out in landscape.
        Assert.Equal((1, 1, true), (previa.CountSides(duasPorFolha), folha.SheetCount, folha.Landscape));
        Assert.Contains("2 por folha", folha.Caption);
    }

    [Fact]
    public void Papel_casa_pelo_nome_exato_e_depois_pelo_nome_sem_medidas()
    {
        // Two papers are called A4: the first only once its measurements are dropped, the second,
        // "a4", exactly apart from case.
        PaperInfo[] papeis = [new("A4 (210 x 297 mm)", 9, 827, 1169), new("a4", 99, 800, 1100), new("Carta 8,5 x 11 pol.", 1, 850, 1100)];

        // "A4" is expected to pick kind 99, so an exact name match, ignoring case, wins over a
        // name that matches only once its measurements are stripped.
        Assert.Equal(99, PaperMatch.Achar(papeis, "A4")!.RawKind);
        // Neither "Carta (8,5 x 11 pol.)" nor the listed "Carta 8,5 x 11 pol." match exactly; the
        // test expects kind 1 through the name with the measurements removed.
        Assert.Equal(1, PaperMatch.Achar(papeis, "Carta (8,5 x 11 pol.)")!.RawKind);
        Assert.Null(PaperMatch.Achar(papeis, "A3"));
        // A name that is nothing but measurements is expected to stay as it is.
        Assert.Equal("10x15", PaperMatch.NomeCurto("10x15"));
    }

    /// <summary>Um PDF escrito à mão: a 1ª página com um quadrado vermelho, a 2ª com um cinza.</summary>
    private string Pdf()
    {
        // Objects are numbered by their place in the list: 1 the catalog, 2 the page tree, 3 and 4
        // the pages, 5 and 6 their content streams, which is why page i points at 5 + i.
        var objetos = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>" };
        // In PDF content, "rg" sets an RGB fill (here red) and "g" a gray fill (here mid-gray);
        // "re f" then fills a 300 by 300 rectangle.
        string[] tintas = ["1 0 0 rg", "0.5 g"];
        for (int i = 0; i < 2; i++)
            objetos.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {5 + i} 0 R >>");
        foreach (var tinta in tintas)
        {
            var conteudo = tinta + " 100 100 300 300 re f";
            // /Length is the character count of the content, which equals its byte count because
            // the file is written as ASCII.
            objetos.Add($"<< /Length {conteudo.Length} >>\nstream\n{conteudo}\nendstream");
        }
        var sb = new StringBuilder("%PDF-1.4\n");
        var posicoes = new List<int>();
        for (int i = 0; i < objetos.Count; i++)
        {
            // The offset is taken before appending, so it points at the "N 0 obj" line, and with
            // ASCII characters equals the byte offset the xref table needs.
            posicoes.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objetos.Count + 1}\n0000000000 65535 f \n");
        // Each xref entry is a 10-digit offset followed by the generation and "n", matching the
        // fixed 20-byte entry format.
        foreach (var p in posicoes) sb.Append($"{p:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objetos.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var caminho = Path.Combine(_pasta, "duas.pdf");
        File.WriteAllText(caminho, sb.ToString(), Encoding.ASCII);
        return caminho;
    }

    /// <summary>Um TIFF RGB sem compressão, escrito à mão, de duas páginas: a 1ª em cinza, a 2ª azul.</summary>
    private string Tiff()
    {
        const int Largura = 60, Altura = 84;
        var caminho = Path.Combine(_pasta, "duas.tif");
        using var w = new BinaryWriter(File.Create(caminho));
        // "II" marks a little-endian TIFF, 42 ("*") is the magic number, and the next four bytes
        // put the first directory at offset 8.
        w.Write("II*\0"u8);
        w.Write(8u);
        foreach (var (r, g, b) in new[] { (128, 128, 128), (0, 0, 255) })
        {
            // Each page is laid out as a directory of 9 entries (2 + 9 × 12 bytes), the 4-byte
            // offset of the next directory, then 6 bytes of bits-per-sample, then the pixels; for
            // the first page inicio is 8, so dados is 128 and the bits-per-sample values sit at
            // 122.
            long inicio = w.BaseStream.Position, dados = inicio + 2 + 9 * 12 + 4 + 6;
            bool ultima = b == 255;
            w.Write((ushort)9);
            // Width, height, bits per sample, no compression, RGB photometric, strip offset, 3
            // samples per pixel, all rows in one strip, and a strip of 60 × 84 × 3 = 15120 bytes.
            foreach (var (tag, tipo, valor) in new (ushort, ushort, uint)[] { (256, 4, Largura), (257, 4, Altura), (258, 3, (uint)(dados - 6)), (259, 3, 1),
                     (262, 3, 2), (273, 4, (uint)dados), (277, 3, 3), (278, 4, Altura), (279, 4, Largura * Altura * 3) })
            {
                // Only bits-per-sample has 3 values, so it points at the 6 extra bytes; every
                // other value fits in the 4-byte field, and little-endian order puts a SHORT in
                // its first two bytes.
                w.Write(tag); w.Write(tipo); w.Write(tag == 258 ? 3u : 1u); w.Write(valor);
            }
            // The next directory starts right after this page's pixels (128 + 15120 = 15248 for
            // the second page); the blue page is last and ends the chain with 0.
            w.Write(ultima ? 0u : (uint)(dados + Largura * Altura * 3));
            w.Write(new byte[] { 8, 0, 8, 0, 8, 0 });
            for (int y = 0; y < Altura; y++)
                for (int x = 0; x < Largura; x++)
                    w.Write(x is > 10 and < 50 && y is > 10 and < 50 ? new[] { (byte)r, (byte)g, (byte)b } : new byte[] { 255, 255, 255 });
        }
        return caminho;
    }

    /// <summary>Um .docx mínimo de duas páginas: a 1ª com uma faixa vermelha, a 2ª só com texto.</summary>
    private string Docx()
    {
        var caminho = Path.Combine(_pasta, "duas.docx");
        using var zip = ZipFile.Open(caminho, ZipArchiveMode.Create);
        // In ZipArchiveMode.Create only one entry can be open at a time, so each writer is
        // disposed before the next part is created.
        void Parte(string nome, string xml)
        {
            using var w = new StreamWriter(zip.CreateEntry(nome).Open());
            w.Write(xml);
        }
        const string w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        Parte("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Parte("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // The first paragraph has a red background fill; the second begins with a page break,
        // which gives the document its second page.
        Parte("word/document.xml", $"<?xml version=\"1.0\"?><w:document xmlns:w=\"{w}\"><w:body>" +
            "<w:p><w:pPr><w:shd w:val=\"clear\" w:fill=\"FF0000\"/></w:pPr><w:r><w:t>Capa</w:t></w:r></w:p>" +
            "<w:p><w:r><w:br w:type=\"page\"/><w:t>Miolo</w:t></w:r></w:p></w:body></w:document>");
        return caminho;
    }
}
