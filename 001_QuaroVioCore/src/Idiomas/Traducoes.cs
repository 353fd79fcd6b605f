namespace QuaroVio.Core.Idiomas;

/// <summary>
/// As tabelas de tradução: cada texto em português que o programa passa a <see cref="Idioma.T"/> e
/// <see cref="Idioma.F"/> (com os moldes <c>{0}</c>), em inglês e em espanhol.
/// </summary>
public static class Traducoes
{
    public static readonly IReadOnlyDictionary<string, string> Ingles = new Dictionary<string, string>
    {
    };

    public static readonly IReadOnlyDictionary<string, string> Espanhol = new Dictionary<string, string>
    {
    };
}
