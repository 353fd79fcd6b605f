using System.Drawing.Printing;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Models;

/// <summary>
/// Como um arquivo imprime: impressora, cópias, cor, lados, papel, páginas, imposição, escala,
/// marca d'água, perfil de cor, folha separadora, divisões e montagem. Também é a forma de uma
/// predefinição (com <see cref="Name"/>).
/// </summary>
public sealed class PrintProfile
{
    /// <summary>Nome da predefinição.</summary>
    public string Name { get; set; } = "";
    /// <summary>Predefinição aplicada por último neste arquivo ("" = nenhuma ou mexido à mão).</summary>
    public string AppliedPreset { get; set; } = "";

    public string PrinterName { get; set; } = "";
    public int Copies { get; set; } = 1;
    public ColorMode ColorMode { get; set; }
    public Duplex Duplex { get; set; } = Duplex.Simplex;
    /// <summary>Lado do livreto (o livreto sempre sai em frente e verso).</summary>
    public Duplex BookletDuplex { get; set; } = Duplex.Horizontal;

    public string PaperSize { get; set; } = "";
    public string PaperSource { get; set; } = "";

    /// <summary>Páginas a imprimir ("" = todas).</summary>
    public string PageRange { get; set; } = "";
    public PageParity Parity { get; set; }

    public ImpositionMode Imposition { get; set; }
    public NUpLayout NUp { get; set; } = NUpLayout.One;
    /// <summary>Espaço entre as páginas de uma folha com várias páginas, em mm.</summary>
    public double NUpGapMm { get; set; }
    public bool NUpDrawBorder { get; set; }

    public ScaleMode ScaleMode { get; set; }
    public int ZoomPercent { get; set; } = 100;
    public int RotateDegrees { get; set; }
    /// <summary>true = retrato, false = paisagem, null = automático.</summary>
    public bool? ForcePortrait { get; set; }
    public int RenderDpi { get; set; } = 300;

    public string WatermarkText { get; set; } = "";

    /// <summary>Caminho do perfil ICC ("" = nenhum).</summary>
    public string IccProfile { get; set; } = "";
    public IccIntent IccIntent { get; set; } = IccIntent.Colorimetrica;

    public bool InsertSeparatorSheet { get; set; }
    /// <summary>Cópias agrupadas (1, 2, 3 - 1, 2, 3); desligado, cada folha sai todas as vezes seguidas.</summary>
    public bool Collate { get; set; } = true;
    /// <summary>A folha separadora guardada na predefinição.</summary>
    public SeparatorPlan? Separadora { get; set; }
    /// <summary>Os ajustes do driver da impressora principal guardados na predefinição, com a impressora
    /// de que são e o resumo deles.</summary>
    public byte[]? DriverSettings { get; set; }
    public string? DriverSettingsPrinter { get; set; }
    public string? DriverSummary { get; set; }

    /// <summary>Divisão das cópias entre impressoras (null = sem divisão).</summary>
    public List<CopyTarget>? CopyTargets { get; set; }
    /// <summary>Trechos de páginas em impressoras próprias (null = sem trechos).</summary>
    public List<PrintSegment>? Segments { get; set; }
    /// <summary>Passos da montagem com folhas já impressas (null = sem montagem).</summary>
    public List<PassoDaMontagem>? Montagem { get; set; }

    /// <summary>Cópia funda: listas e bytes próprios.</summary>
    public PrintProfile Clone()
    {
        var copia = (PrintProfile)MemberwiseClone();
        copia.CopyTargets = CopyTargets?.Select(t => t.Clone()).ToList();
        copia.Segments = Segments?.Select(s => s.Clone()).ToList();
        copia.Montagem = Montagem?.Select(p => p.Clone()).ToList();
        copia.Separadora = Separadora?.Copia();
        copia.DriverSettings = DriverSettings?.ToArray();
        return copia;
    }

    /// <summary>
    /// O perfil de um trabalho da fila: a mesma configuração, sem a divisão, os trechos e a
    /// montagem, que já viraram trabalhos.
    /// </summary>
    public PrintProfile CloneForJob()
    {
        var copia = Clone();
        copia.CopyTargets = null;
        copia.Segments = null;
        copia.Montagem = null;
        return copia;
    }

    /// <summary>Uma cor que não existe mais (de um trabalho salvo antigo) volta a ser colorido.</summary>
    public void EndireitarCor()
    {
        if (!Enum.IsDefined(ColorMode)) ColorMode = ColorMode.Color;
        foreach (var s in Segments ?? [])
            if (!Enum.IsDefined(s.ColorMode)) s.ColorMode = ColorMode.Color;
        foreach (var t in CopyTargets ?? [])
            if (t.ColorMode is { } c && !Enum.IsDefined(c)) t.ColorMode = ColorMode.Color;
    }
}
