using System.Text.Json.Serialization;

namespace QuaroVio.Core.Updating;

/// <summary>
/// O arquivo <c>versao.json</c> do feed de atualização: a versão publicada, o instalador, se a
/// atualização é obrigatória, a versão mínima, as notas e o <c>sha256</c>/<c>tamanho</c> do instalador.
/// </summary>
public sealed class UpdateFeed
{
    /// <summary>
    /// Missing fields in the feed become empty strings, never null.
    /// </summary>
    [JsonPropertyName("versao")] public string Versao { get; set; } = "";
    [JsonPropertyName("instalador")] public string Instalador { get; set; } = "";
    [JsonPropertyName("obrigatoria")] public bool Obrigatoria { get; set; }
    /// <summary>
    /// Minimum version, kept as text; null when the feed gives none.
    /// </summary>
    [JsonPropertyName("minima")] public string? Minima { get; set; }
    [JsonPropertyName("notas")] public string? Notas { get; set; }
    [JsonPropertyName("notas_en")] public string? NotasEn { get; set; }
    [JsonPropertyName("notas_es")] public string? NotasEs { get; set; }

    /// <summary>As notas na lingua da maquina (ver <see cref="Idiomas.Idioma.NaLingua"/>).</summary>
    [JsonIgnore]
    public string? NotasNaLingua => Idiomas.Idioma.NaLingua(Notas, NotasEn, NotasEs);

    /// <summary>
    /// Hex hash of the installer; null when the feed does not publish one.
    /// </summary>
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    /// <summary>
    /// Installer size in bytes; null when the feed omits it.
    /// </summary>
    [JsonPropertyName("tamanho")] public long? Tamanho { get; set; }
}
