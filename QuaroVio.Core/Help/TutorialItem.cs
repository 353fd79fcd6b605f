using System.Text.Json.Serialization;

namespace QuaroVio.Core.Help;

/// <summary>Um tutorial da lista do site: título, resumo, categoria, endereço e capa do vídeo.</summary>
public sealed class TutorialItem
{
    [JsonPropertyName("titulo")] public string Title { get; set; } = "";
    [JsonPropertyName("resumo")] public string Summary { get; set; } = "";
    [JsonPropertyName("categoria")] public string Category { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("video")] public bool HasVideo { get; set; }
    [JsonPropertyName("capa")] public string Cover { get; set; } = "";
    [JsonPropertyName("duracao")] public string Duration { get; set; } = "";

    /// <summary>A categoria; sem categoria, o tutorial fica em «Outros».</summary>
    [JsonIgnore]
    public string CategoryOrOther => string.IsNullOrWhiteSpace(Category) ? "Outros" : Category;
}
