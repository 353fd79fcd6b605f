using System.Drawing.Printing;
using System.Text.Json.Serialization;
using QuaroVio.Core.Instructions;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Routing;

/// <summary>Os perfis de impressão: uma palavra-chave achada no nome do arquivo ou da sua pasta manda o arquivo
/// para uma impressora, com a configuração do perfil.</summary>
public sealed class KeywordMap
{
    public List<KeywordRule> Rules { get; set; } = new();

    public int EnabledCount => Rules.Count(r => r.Enabled);

    /// <summary>O primeiro perfil ligado cuja palavra está no nome ou na pasta do arquivo (sem diferença de
    /// maiúsculas nem de acento); null se nenhum.</summary>
    public KeywordRule? Find(string filePath)
    {
        var onde = InstructionParser.Norm(filePath);
        return Rules.FirstOrDefault(r => r.Enabled && !string.IsNullOrWhiteSpace(r.Keyword)
                                         && !string.IsNullOrWhiteSpace(r.Printer)
                                         && onde.Contains(InstructionParser.Norm(r.Keyword)));
    }
}

/// <summary>Um perfil de impressão: a palavra-chave, a impressora e a configuração (null = só a impressora).</summary>
public sealed class KeywordRule
{
    public string Keyword { get; set; } = "";
    public string Printer { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public RouteSetup? Setup { get; set; }
}

/// <summary>A configuração de um perfil: só o que ele define (null = o arquivo fica como está).</summary>
public sealed class RouteSetup
{
    public ColorMode? ColorMode { get; set; }
    public Duplex? Duplex { get; set; }
    /// <summary>Ajustes do driver capturados na impressora do perfil, e o resumo deles.</summary>
    public byte[]? DriverSettings { get; set; }
    public string? DriverSummary { get; set; }

    [JsonIgnore]
    public bool HasDriver => DriverSettings is { Length: > 0 };

    /// <summary>O que o perfil define, em texto ("" = nada).</summary>
    public string DescribeSettings()
    {
        var partes = new List<string>();
        if (ColorMode is { } cor) partes.Add(cor == Models.ColorMode.Grayscale ? "preto e branco" : "colorido");
        if (Duplex is { } lado) partes.Add(DocumentItem.SideText(lado));
        if (HasDriver) partes.Add(string.IsNullOrWhiteSpace(DriverSummary) ? "ajustes guardados no driver" : DriverSummary.Trim());
        return string.Join(", ", partes);
    }
}
