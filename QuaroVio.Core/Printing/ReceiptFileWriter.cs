using System.Drawing;
using System.Drawing.Imaging;

using QuaroVio.Core.Cover;

namespace QuaroVio.Core.Printing;

/// <summary>
/// A ordem de produção gravada em arquivo PDF, pela impressora de PDF da Microsoft.
///
/// Quando a máquina não tem essa impressora, ou a gravação falha, grava PNG no mesmo
/// lugar – nunca um trabalho sem registro.
/// </summary>
public static class ReceiptFileWriter
{
    private static readonly string[] NomesConhecidos =
    {
        "Microsoft Print to PDF",
        "Microsoft Imprimir em PDF",
        "Imprimir em PDF da Microsoft"
    };
    public static string? ImpressoraDePdf()
    {
        var candidatas = PrinterCatalog.ListPrinterNames();
        foreach (var conhecida in NomesConhecidos)
        {
            // Exact names first, in priority order, then any printer whose name contains both
            // "microsoft" and "pdf".
            var achada = candidatas.FirstOrDefault(n =>
                string.Equals(n, conhecida, StringComparison.CurrentCultureIgnoreCase));
            if (achada is not null)
            {
                return achada;
            }
        }

        return candidatas.FirstOrDefault(n =>
            n.Contains("microsoft", StringComparison.CurrentCultureIgnoreCase) &&
            n.Contains("pdf", StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Grava na medida da área de impressão da impressora de PDF.</summary>
    /// <returns>Onde o recibo foi parar – o PDF ou, na falta dele, o PNG da mesma arte.</returns>
    public static string Salvar(CoverPageBuilder builder, ReceiptData data, string caminhoPdf)
    {
        var maquina = ImpressoraDePdf();
        if (maquina is null)
        {
            // Without a PDF printer the PNG takes the PDF's name with only the extension changed.
            return SalvarPng(builder, data, TrocarExtensao(caminhoPdf, ".png"));
        }

        try
        {
            SalvarPdf(builder, data, maquina, caminhoPdf);
            return caminhoPdf;
        }
        catch
        {
            // Any failure, including a PDF left half written, falls back to PNG, so the caller
            // always gets a file.
            return SalvarPng(builder, data, TrocarExtensao(caminhoPdf, ".png"));
        }
    }

    /// <summary>
    /// Uma página, a área de impressão da própria impressora de PDF como canvas: o mesmo
    /// DrawReceipt da impressão real.
    /// </summary>
    private static void SalvarPdf(CoverPageBuilder builder, ReceiptData data, string maquina, string caminho)
    {
        // Um arquivo anterior com o mesmo nome é apagado antes da gravação.
        if (File.Exists(caminho))
        {
            // An existing file is deleted first so that a PDF left over from an earlier run is
            // never taken for this one.
            File.Delete(caminho);
        }

        // Sem DEVMODE: a impressora de PDF abre com o seu padrão, e o driver grava o
        // resultado direto no arquivo dado.
        using var device = PrintJobDevice.Create(maquina, devMode: null);
        device.StartDocument("Ordem de produção", arquivoDeSaida: caminho);
        try
        {
            var g = device.BeginPage();
            try
            {
                builder.DrawReceipt(g, device.Canvas, data);
            }
            finally
            {
                device.FinishPage(g);
            }

            device.EndDocument();
        }
        catch
        {
            // interrompe o trabalho no spooler antes de repassar a falha
            device.Abort();
            throw;
        }
    }

    private static string SalvarPng(CoverPageBuilder builder, ReceiptData data, string caminho)
    {
        // 1240×1754 px is A4 (210×297 mm) at 150 dpi; the canvas here is in pixels, not hundredths
        // of an inch.
        using var bitmap = new Bitmap(1240, 1754);     // A4 a 150 dpi
        using (var g = Graphics.FromImage(bitmap))
        {
            // The bitmap starts transparent; a white fill makes the PNG look like paper.
            g.Clear(Color.White);
            builder.DrawReceipt(g, new RectangleF(0, 0, 1240, 1754), data);
        }

        bitmap.Save(caminho, ImageFormat.Png);
        return caminho;
    }

    /// <summary>
    /// "a/b.pdf" becomes "a/b.png"; with no folder the path becomes just the file name.
    /// </summary>
    private static string TrocarExtensao(string caminho, string extensao) =>
        Path.Combine(Path.GetDirectoryName(caminho) ?? "", Path.GetFileNameWithoutExtension(caminho) + extensao);
}
