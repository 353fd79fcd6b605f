using System.Net.Http.Json;
using System.Text.Json;
using QuaroVio.Core.Idiomas;

namespace QuaroVio.Core.Licensing;

/// <summary>Resposta de qualquer endpoint da API.</summary>
public sealed class LicenseApiResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("ok")]              public bool Ok { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("motivo")]          public string? Reason { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("mensagem")]        public string? Message { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("licenca")]         public string? Token { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("segredo")]        public string? Secret { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("url")]             public string? Url { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("cliente")]         public ClientInfo? Client { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("preco")]           public decimal Price { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("moeda")]           public string? Currency { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("maquinas")]        public int Machines { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tabela")]          public string? PriceTable { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("suporte")]         public string? Support { get; set; }

    public sealed class ClientInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("email")]           public string? Email { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("cartao_final")]    public string? CardLast4 { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("assinatura")]      public string? Subscription { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("maquinas_usadas")] public int MachinesUsed { get; set; }
    }
}

/// <summary>
/// O que a API respondeu que não foi sucesso. Leva o motivo que o servidor mandou,
/// o código HTTP e se faltou conexão, para quem chama decidir o que fazer com cada um.
/// </summary>
public sealed class LicenseApiException : Exception
{
    public string Reason { get; }
    public int StatusCode { get; }
    public bool NoConnection { get; }
    public LicenseApiException(string message, string reason, int status, bool noConnection = false)
        : base(message) { Reason = reason; StatusCode = status; NoConnection = noConnection; }
}

/// <summary>
/// Fala com a API de licenças do servidor. Quem chama só guarda o que vem de volta
/// e mostra a mensagem.
/// </summary>
public static class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Junta o idioma atual e o país no pedido. Quem escreve no corpo a própria chave ganha.
    /// </summary>
    private static object ComIdioma(object body)
    {
        // Only bodies that serialize to a JSON object can take extra fields; anything else goes
        // out unchanged.
        if (System.Text.Json.JsonSerializer.SerializeToNode(body, Json) is not System.Text.Json.Nodes.JsonObject o)
            return body;
        // Fields the caller already set win, so a caller can send a different language or country.
        if (o["idioma"] == null) o["idioma"] = Idioma.Atual;
        var pais = Pais();
        // An unknown country is left out entirely instead of being sent blank.
        if (pais != "" && o["pais"] == null) o["pais"] = pais;
        return o;
    }

    /// <summary>
    /// O país do computador, de duas letras (BR, US, PT). O .NET lê da região do Windows,
    /// então mesmo com o programa em outro idioma o país é o certo.
    /// </summary>
    public static string Pais()
    {
        try
        {
            var p = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant();
            // IV e ZZ querem dizer "desconhecido": nesse caso fica vazio.
            return p.Length == 2 && p.All(c => c is >= 'A' and <= 'Z') && p != "IV" && p != "ZZ" ? p : "";
        }
        catch { return ""; }
    }

    public static async Task<LicenseApiResponse> PostAsync(string endpoint, object body, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // Any failure to send or a timeout (20 s) becomes the same "conexao" error, so callers
            // only check NoConnection.
            resp = await Http.PostAsJsonAsync(LicenseKeys.Servidor + "/api/" + endpoint + ".php", ComIdioma(body), Json, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseApiException("Não consegui falar com o servidor do QuaroVio. Confira a internet e tente de novo.",
                "conexao", 0, noConnection: true);
        }

        LicenseApiResponse? r = null;
        // An unreadable body counts as no body; a 5xx without JSON is flagged as no connection so
        // it can be retried like a network outage.
        try { r = await resp.Content.ReadFromJsonAsync<LicenseApiResponse>(ct); } catch (JsonException) { }
        if (r == null)
            throw new LicenseApiException($"O servidor respondeu de um jeito inesperado ({(int)resp.StatusCode}).",
                "servidor", (int)resp.StatusCode, noConnection: (int)resp.StatusCode >= 500);

        // Both the HTTP status and the body's "ok" must agree; a 200 with ok false is still
        // refused, using the server's own message and reason.
        if (!resp.IsSuccessStatusCode || !r.Ok)
            throw new LicenseApiException(r.Message ?? "O servidor recusou o pedido.", r.Reason ?? "erro", (int)resp.StatusCode);
        return r;
    }

    /// <summary>
    /// Para os endpoints que respondem só com os dados, sem o {ok:true,...}.
    /// </summary>
    public static async Task<T> PostAsync<T>(string endpoint, object body, CancellationToken ct = default) where T : class
    {
        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsJsonAsync(LicenseKeys.Servidor + "/api/" + endpoint + ".php", ComIdioma(body), Json, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseApiException("Não consegui falar com o servidor do QuaroVio. Confira a internet e tente de novo.",
                "conexao", 0, noConnection: true);
        }

        if (!resp.IsSuccessStatusCode)
        {
            LicenseApiResponse? e = null;
            // The error body is read only to get the message and reason; if it isn't JSON the
            // status code goes in the fallback text.
            try { e = await resp.Content.ReadFromJsonAsync<LicenseApiResponse>(ct); } catch (JsonException) { }
            throw new LicenseApiException(e?.Message ?? $"O servidor recusou o pedido ({(int)resp.StatusCode}).",
                e?.Reason ?? "erro", (int)resp.StatusCode, noConnection: (int)resp.StatusCode >= 500);
        }

        T? r = null;
        try { r = await resp.Content.ReadFromJsonAsync<T>(ct); } catch (JsonException) { }
        // A 2xx with an empty or unreadable body still counts as a failure, never a null result.
        return r ?? throw new LicenseApiException("O servidor respondeu de um jeito inesperado.", "servidor", (int)resp.StatusCode);
    }
}
