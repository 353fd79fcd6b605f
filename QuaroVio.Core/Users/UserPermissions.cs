using System.Drawing.Printing;
using System.Text.Json.Serialization;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Users;

/// <summary>O que o usuário logado pode fazer. Um conjunto novo libera tudo; a conta manda o que cada usuário não pode.</summary>
public sealed class UserPermissions
{
    /// <summary>As impressoras liberadas; vazia, todas.</summary>
    [JsonPropertyName("impressoras")] public List<string> Printers { get; set; } = new();
    /// <summary>As bandejas liberadas; vazia, todas.</summary>
    [JsonPropertyName("bandejas")] public List<string> Trays { get; set; } = new();
    [JsonPropertyName("lados")] public SidesAllowed Sides { get; set; } = new();
    [JsonPropertyName("cores")] public ColorsAllowed Colors { get; set; } = new();

    [JsonPropertyName("ver_custo")] public bool SeeCost { get; set; } = true;
    [JsonPropertyName("editar_custo")] public bool EditCost { get; set; } = true;
    [JsonPropertyName("configuracoes")] public bool Settings { get; set; } = true;
    [JsonPropertyName("padroes")] public bool Defaults { get; set; } = true;
    [JsonPropertyName("predefinicoes")] public bool Profiles { get; set; } = true;
    [JsonPropertyName("perfis")] public bool Keywords { get; set; } = true;
    [JsonPropertyName("mapa_de_bandejas")] public bool TrayMap { get; set; } = true;
    [JsonPropertyName("atualizar")] public bool Update { get; set; } = true;
    [JsonPropertyName("assinatura")] public bool Subscription { get; set; } = true;

    public sealed class SidesAllowed
    {
        [JsonPropertyName("simples")] public bool Simplex { get; set; } = true;
        [JsonPropertyName("borda_longa")] public bool LongEdge { get; set; } = true;
        [JsonPropertyName("borda_curta")] public bool ShortEdge { get; set; } = true;
    }

    public sealed class ColorsAllowed
    {
        [JsonPropertyName("colorido")] public bool Color { get; set; } = true;
        [JsonPropertyName("cinza")] public bool Gray { get; set; } = true;
    }

    public bool AllowsPrinter(string impressora) =>
        Printers.Count == 0 || Printers.Contains(impressora, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Bandeja em branco é a automática do driver, e essa sempre vale.</summary>
    public bool AllowsTray(string? bandeja) =>
        string.IsNullOrEmpty(bandeja) || Trays.Count == 0 || Trays.Contains(bandeja, StringComparer.CurrentCultureIgnoreCase);

    public bool AllowsColor(ColorMode cor) => cor == ColorMode.Grayscale ? Colors.Gray : Colors.Color;

    /// <summary>Vertical é virar pela borda longa; Horizontal, pela curta.</summary>
    public bool AllowsDuplex(Duplex lado) => lado switch
    {
        Duplex.Simplex => Sides.Simplex,
        Duplex.Vertical => Sides.LongEdge,
        Duplex.Horizontal => Sides.ShortEdge,
        _ => true,
    };

    /// <summary>Troca no perfil a cor, o lado e a bandeja que o usuário não pode pelo que ele pode.</summary>
    public void Ajustar(PrintProfile perfil)
    {
        if (!AllowsColor(perfil.ColorMode))
            perfil.ColorMode = perfil.ColorMode == ColorMode.Color ? ColorMode.Grayscale : ColorMode.Color;
        if (!AllowsDuplex(perfil.Duplex))
            perfil.Duplex = new[] { Duplex.Simplex, Duplex.Vertical, Duplex.Horizontal }.FirstOrDefault(AllowsDuplex, perfil.Duplex);
        if (!AllowsTray(perfil.PaperSource)) perfil.PaperSource = "";
    }
}
