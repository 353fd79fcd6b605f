using System.Text.Json;
using QuaroVio.Core.Licensing;

namespace QuaroVio.Core.Help;

/// <summary>A lista de tutoriais, se veio do site agora e quando foi buscada.</summary>
public sealed record ListaDeTutoriais(List<TutorialItem> Items, bool DoSite, DateTime? Quando);

/// <summary>
/// Busca a lista de tutoriais no site e guarda uma cópia neste computador, que é mostrada
/// quando o site não responde.
/// </summary>
public static class TutorialFeed
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Sem <c>forcar</c>, uma cópia mais nova que isto serve sem ir ao site.</summary>
    public static readonly TimeSpan Validade = TimeSpan.FromDays(1);

    /// <summary>A lista no site, para a versão do programa.</summary>
    public static string Endereco(string versao) =>
        LicenseKeys.Servidor + "/tutoriais.json?versao=" + Uri.EscapeDataString(versao);

    /// <summary>A cópia guardada da última lista que veio do site.</summary>
    public static string Copia => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroVio", "tutoriais.json");

    /// <summary>
    /// A lista do site (guardando a cópia) ou, sem site, a cópia guardada; sem as duas, uma
    /// lista vazia. Nunca lança.
    /// </summary>
    public static async Task<ListaDeTutoriais> ObterAsync(string versao, bool forcar)
    {
        if (!forcar && File.Exists(Copia) && DateTime.UtcNow - File.GetLastWriteTimeUtc(Copia) < Validade)
            return Guardada();
        try
        {
            var json = await Http.GetStringAsync(Endereco(versao));
            var itens = JsonSerializer.Deserialize<List<TutorialItem>>(json) ?? new();
            Directory.CreateDirectory(Path.GetDirectoryName(Copia)!);
            await File.WriteAllTextAsync(Copia, json);
            return new ListaDeTutoriais(itens, true, DateTime.UtcNow);
        }
        catch
        {
            return Guardada();
        }
    }

    private static ListaDeTutoriais Guardada()
    {
        try
        {
            var itens = JsonSerializer.Deserialize<List<TutorialItem>>(File.ReadAllText(Copia)) ?? new();
            return new ListaDeTutoriais(itens, false, File.GetLastWriteTimeUtc(Copia));
        }
        catch
        {
            return new ListaDeTutoriais(new(), false, null);
        }
    }
}
