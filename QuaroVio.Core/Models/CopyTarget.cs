using System.Drawing.Printing;
using System.Text.Json.Serialization;

namespace QuaroVio.Core.Models;

/// <summary>
/// Uma impressão do mesmo documento: impressora + bandeja + cópias + ajustes próprios. Cada destino vira um
/// trabalho de impressão independente, cada qual na sua impressora/bandeja/duplex.
/// </summary>
public sealed class CopyTarget
{
    public string PrinterName { get; set; } = "";
    public string PaperSource { get; set; } = "";
    public int Copies { get; set; } = 1;

    /// <summary>Ajustes por destino (null = usa o do pedido/catálogo).</summary>
    public System.Drawing.Printing.Duplex? Duplex { get; set; }
    public ColorMode? ColorMode { get; set; }
    /// <summary>PaperSize textual ("A4") — resolvido no catálogo da impressora escolhida.</summary>
    public string? PaperSize { get; set; }

    /// <summary>
    /// Configuração do driver capturada para este destino.
    /// </summary>
    public byte[]? DriverSettings { get; set; }
    public string? DriverSummary { get; set; }
    /// <summary>Impressora em que a configuração do driver foi capturada. Só vale se for a impressora do destino (comparação sem distinção de maiúsculas).</summary>
    public string? DriverPrinter { get; set; }

    /// <summary>Pronto para aplicar a configuração do driver: captura feita na impressora deste destino.</summary>
    [JsonIgnore]
    public bool HasDriver =>
        DriverSettings is { Length: > 0 } && !string.IsNullOrWhiteSpace(PrinterName) &&
        DriverPrinter is not null && string.Equals(DriverPrinter, PrinterName, StringComparison.CurrentCultureIgnoreCase);

    public CopyTarget Clone()
    {
        var copy = (CopyTarget)MemberwiseClone();
        // The memberwise copy would share the driver byte array, so it is copied to keep edits on
        // one target from changing another.
        copy.DriverSettings = DriverSettings?.ToArray();
        return copy;
    }
}
