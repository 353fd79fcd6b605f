using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;

namespace QuaroVio.Core;

/// <summary>
/// Abre cada tipo que o programa aceita (<see cref="TiposDeArquivo"/>) como um documento de páginas:
/// o PDF pelo motor de PDF, as imagens desenhadas direto (o TIFF de várias páginas vira várias
/// páginas) e o Word, o Excel e o PowerPoint convertidos em PDF pelo LibreOffice.
/// </summary>
public sealed class DocumentRouter : IPdfRenderer
{
    private readonly IPdfRenderer _pdf;
    // O LibreOffice não converte dois arquivos ao mesmo tempo com o mesmo perfil.
    private readonly object _conversao = new();

    /// <summary>Pasta dos PDFs convertidos: um por arquivo e versão (caminho e data de gravação).</summary>
    private static readonly string PastaDeConversao = Path.Combine(Path.GetTempPath(), "QuaroVio", "office");

    public DocumentRouter(IPdfRenderer? pdf) => _pdf = pdf ?? new PdfiumRenderer();

    public IPdfDocument Open(string path, string? password = null)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Arquivo não encontrado.", path);
        return TiposDeArquivo.GrupoDe(Path.GetExtension(path))?.Chave switch
        {
            TiposDeArquivo.ChaveImagem => new DocumentoDeImagem(path),
            TiposDeArquivo.ChaveOffice => _pdf.Open(ConverterParaPdf(path), password),
            _ => _pdf.Open(path, password),
        };
    }

    /// <summary>O PDF do arquivo do Office, convertido uma vez por versão do arquivo.</summary>
    private string ConverterParaPdf(string path)
    {
        var chave = Path.GetFullPath(path) + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        var pasta = Path.Combine(PastaDeConversao, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(chave))));
        var pdf = Path.Combine(pasta, Path.GetFileNameWithoutExtension(path) + ".pdf");
        lock (_conversao)
        {
            if (File.Exists(pdf)) return pdf;
            var soffice = AcharLibreOffice()
                ?? throw new InvalidOperationException("O LibreOffice não está instalado nesta máquina: sem ele o programa não lê " + Path.GetFileName(path) + ".");
            Directory.CreateDirectory(pasta);
            var info = new ProcessStartInfo(soffice) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Um perfil próprio: com o LibreOffice aberto na máquina, a conversão não vai parar nele.
            info.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(PastaDeConversao, "perfil")).AbsoluteUri);
            foreach (var a in new[] { "--headless", "--convert-to", "pdf", "--outdir", pasta, path }) info.ArgumentList.Add(a);
            using var p = Process.Start(info)!;
            var erro = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (!File.Exists(pdf))
                throw new InvalidOperationException("O LibreOffice não conseguiu converter " + Path.GetFileName(path) + ". " + erro.Result.Trim());
            return pdf;
        }
    }

    /// <summary>O soffice no PATH ou na pasta de instalação do Windows; null sem LibreOffice.</summary>
    private static string? AcharLibreOffice()
    {
        var nome = OperatingSystem.IsWindows() ? "soffice.exe" : "soffice";
        var pastas = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var raiz in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            pastas.Add(Path.Combine(Environment.GetFolderPath(raiz), "LibreOffice", "program"));
        return pastas.Select(d => Path.Combine(d, nome)).FirstOrDefault(File.Exists);
    }

    public void Dispose() => _pdf.Dispose();

    /// <summary>Uma imagem como documento: cada quadro (página do TIFF) é uma página.</summary>
    private sealed class DocumentoDeImagem : IPdfDocument
    {
        private readonly Image _imagem;
        private readonly FrameDimension? _quadros;

        public DocumentoDeImagem(string path)
        {
            _imagem = Image.FromFile(path);
            // Só o TIFF tem páginas; o GIF animado tem quadros no tempo e fica com o primeiro.
            _quadros = _imagem.FrameDimensionsList.Contains(FrameDimension.Page.Guid) ? FrameDimension.Page : null;
            int total = _quadros is null ? 1 : _imagem.GetFrameCount(_quadros);
            var paginas = new List<PdfPageInfo>();
            for (int i = 0; i < total; i++)
            {
                Selecionar(i);
                paginas.Add(new PdfPageInfo
                {
                    Index = i,
                    WidthPt = _imagem.Width * 72.0 / Dpi(_imagem.HorizontalResolution),
                    HeightPt = _imagem.Height * 72.0 / Dpi(_imagem.VerticalResolution),
                });
            }
            Pages = paginas;
        }

        private static double Dpi(float resolucao) => resolucao > 1 ? resolucao : 96;

        private void Selecionar(int pagina)
        {
            if (_quadros is not null) _imagem.SelectActiveFrame(_quadros, pagina);
        }

        public int PageCount => Pages.Count;

        public IReadOnlyList<PdfPageInfo> Pages { get; }

        public Bitmap RenderPage(int pageIndex, int pixelWidth, int pixelHeight, int rotateQuarters = 0,
                                 bool grayscale = false, bool forPrinting = true)
        {
            var dst = new Bitmap(Math.Max(1, pixelWidth), Math.Max(1, pixelHeight), PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(dst))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // O giro é em volta do centro, em quartos de volta no sentido horário, como no PDF.
                g.TranslateTransform(dst.Width / 2f, dst.Height / 2f);
                g.RotateTransform(90 * (rotateQuarters & 3));
                bool deitada = (rotateQuarters & 1) == 1;
                float w = deitada ? dst.Height : dst.Width, h = deitada ? dst.Width : dst.Height;
                lock (_imagem)
                {
                    Selecionar(pageIndex);
                    g.DrawImage(_imagem, -w / 2, -h / 2, w, h);
                }
            }
            if (grayscale) ImageOps.ToGrayscaleInPlace(dst);
            return dst;
        }

        public void Dispose() => _imagem.Dispose();
    }
}
