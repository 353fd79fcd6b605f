using System.Drawing.Printing;
using System.Text.Json.Serialization;

namespace QuaroVio.Core.Models;

/// <summary>
/// Um trecho de páginas de um arquivo mandado à sua própria impressora, com a sua cor, o seu lado,
/// as suas cópias e o seu papel (o par de <see cref="CopyTarget"/> para páginas).
/// </summary>
public sealed class PrintSegment
{
    public string Name { get; set; } = "";
    /// <summary>Páginas do trecho (ex.: "1", "2-fim").</summary>
    public string PageRange { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public ColorMode ColorMode { get; set; }
    public Duplex Duplex { get; set; } = Duplex.Simplex;
    /// <summary>Cópias do trecho (null = as do arquivo).</summary>
    public int? Copies { get; set; }
    public string? PaperSize { get; set; }
    public string? PaperSource { get; set; }
    public ScaleMode? Scale { get; set; }
    public int? ZoomPercent { get; set; }
    public string? IccProfile { get; set; }
    public IccIntent? IccIntent { get; set; }

    /// <summary>Configuração do driver capturada para este trecho.</summary>
    public byte[]? DriverSettings { get; set; }
    public string? DriverSummary { get; set; }
    /// <summary>Impressora em que a configuração do driver foi capturada.</summary>
    public string? DriverPrinter { get; set; }

    /// <summary>O trecho pega as páginas pela cor delas, não pela faixa.</summary>
    public SegmentAuto Auto { get; set; }
    /// <summary>Pode pegar página que um trecho anterior já pegou.</summary>
    public bool PodeRepetir { get; set; }

    /// <summary>A configuração do driver vale para esta impressora (captura feita nela).</summary>
    public bool DriverServePara(string? impressora) =>
        DriverSettings is { Length: > 0 } && !string.IsNullOrWhiteSpace(impressora) &&
        string.Equals(DriverPrinter, impressora, StringComparison.CurrentCultureIgnoreCase);

    public void LimparDriver()
    {
        DriverSettings = null;
        DriverSummary = null;
        DriverPrinter = null;
    }

    public PrintSegment Clone()
    {
        var copia = (PrintSegment)MemberwiseClone();
        copia.DriverSettings = DriverSettings?.ToArray();
        return copia;
    }
}
