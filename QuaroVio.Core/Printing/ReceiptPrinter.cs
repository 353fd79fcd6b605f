using QuaroVio.Core.Cover;
using QuaroVio.Core.Idiomas;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Imprime a ordem de produção na impressora do arquivo, antes do lote: a impressora é
/// aberta e a página é desenhada por GDI com o mesmo DrawReceipt da gravação em arquivo.
/// </summary>
public sealed class ReceiptPrinter
{
    private readonly CoverPageBuilder _builder;

    public ReceiptPrinter(CoverPageBuilder builder) => _builder = builder;

    /// <returns>Mensagem de erro quando a ordem não sai, ou <c>null</c> no caso normal.</returns>
    public string? Print(ReceiptData data)
    {
        // Checked before opening anything, so a missing printer gives a message rather than an
        // exception.
        if (string.IsNullOrWhiteSpace(data.PrinterName))
        {
            return Idioma.T("a ordem de produção não saiu: o arquivo não tem impressora.");
        }

        try
        {
            // null: o formulário, o tamanho de papel e a bandeja ficam no padrão da impressora.
            using var device = PrintJobDevice.Create(data.PrinterName!, devMode: null);
            var titulo = string.IsNullOrWhiteSpace(data.OrderNumber)
                ? Idioma.T("QuaroVio - ordem de produção")
                : Idioma.F("QuaroVio - pedido {0}", data.OrderNumber!);
            device.StartDocument(titulo);

            try
            {
                var g = device.BeginPage();
                try
                {
                    _builder.DrawReceipt(g, device.Canvas, data);
                }
                finally
                {
                    device.FinishPage(g);
                }

                device.EndDocument();
            }
            catch
            {
                // Abort cancels the job in the spooler so no half-finished order is printed; the
                // error then becomes the message below.
                device.Abort();
                throw;
            }

            return null;
        }
        catch (Exception erro)
        {
            return Idioma.F("a ordem de produção não saiu em {0}: {1}", data.PrinterName!, erro.Message);
        }
    }
}
