namespace QuaroVio.Core.Licensing;

/// <summary>
/// Chave pública que confere a licença e os pedidos assinados, e os endereços do servidor.
/// A chave privada nunca fica no programa.
/// </summary>
public static class LicenseKeys
{
    // Chave pública do servidor (pareia com a privada que só existe lá no servidor).
    public const string PublicKeyPem = "\n-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4VG1y3gAHOBhlC9K8quhIV54K8b9\nDHydlz1/3cmXbXG4Q/G8jPwoDaQkRwA3wOKlW1Er9X+1xiA4BRDFge0VOA==\n-----END PUBLIC KEY-----\n";

    /// <summary>
    /// The default server; every API call is built as Servidor + "/api/" + endpoint + ".php".
    /// </summary>
    public const string ServerUrl = "https://gestao-impressao.example";
    /// <summary>
    /// O servidor em uso: <see cref="ServerUrl"/>, ou o endereço que a variável de ambiente
    /// QUAROVIO_SERVIDOR aponta (os testes a apontam para esta máquina).
    /// </summary>
    public static string Servidor =>
        Environment.GetEnvironmentVariable("QUAROVIO_SERVIDOR") is { Length: > 0 } s ? s.TrimEnd('/') : ServerUrl;

    public const string ManageSubscriptionUrl = "https://www.mercadopago.com.br/subscriptions";

    /// <summary>
    /// O site para os links da tela, no idioma da pessoa: em português é o mesmo
    /// endereço que o programa usa (ServerUrl).
    /// </summary>
    public static string SiteUrl => Idiomas.Idioma.Atual switch
    {
        "en" => "https://gestao-impressao-intl.example",
        "es" => "https://gestao-impressao-intl.example/es",
        _ => Servidor,
    };

    /// <summary>O mesmo endereço sem https://, do jeito que está escrito pra ler.</summary>
    public static string SiteEscrito => SiteUrl.Replace("https://", "");

    /// <summary>
    /// True quando o programa tem o que precisa para confirmar licença de verdade.
    /// </summary>
    public static bool HasPublicKey => PublicKeyPem.Contains("BEGIN PUBLIC KEY");
}
