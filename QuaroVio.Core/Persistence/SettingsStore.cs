using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroVio.Core.Persistence;

/// <summary>Lê e grava as configurações em <c>%APPDATA%\QuaroVio\configuracoes.json</c>.</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroVio", "configuracoes.json");

    /// <summary>As configurações gravadas; sem arquivo, ou com um que não se lê, as de fábrica.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return Ler<AppSettings>(File.ReadAllText(FilePath)) ?? AppSettings.CreateDefault();
        }
        catch { }
        return AppSettings.CreateDefault();
    }

    public static void Save(AppSettings s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Gravado num .tmp e movido por cima: uma gravação interrompida deixa o arquivo antigo inteiro.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, Serializar(s));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>O objeto lido do JSON; null quando o texto não se lê.</summary>
    public static T? Ler<T>(string json)
    {
        try { return JsonSerializer.Deserialize<T>(json, Opcoes); }
        catch (JsonException) { return default; }
    }

    /// <summary>O JSON do objeto, com as mesmas opções do arquivo.</summary>
    public static string Serializar<T>(T valor) => JsonSerializer.Serialize(valor, Opcoes);
}
