using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using QuaroVio.Core.Licensing;

namespace QuaroVio.Core.Updating;

/// <summary>
/// Confere no site se há versão nova, baixa o instalador (conferindo o tamanho e o
/// <c>sha256</c>) e abre o instalador.
/// </summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>O feed de atualização, no site do programa.</summary>
    public static string FeedUrl => LicenseKeys.Servidor + "/versao.json";

    /// <summary>
    /// A versão nova, ou null quando a do site não passa da que está rodando. Falha de conexão
    /// ou feed ilegível sobem como exceção: quem chama decide se avisa.
    /// </summary>
    public static async Task<UpdateInfo?> VerificarAsync(Version instalada, CancellationToken ct = default)
    {
        var feed = (await Http.GetFromJsonAsync<UpdateFeed>(FeedUrl, ct))!;
        var versao = Version.Parse(feed.Versao);
        if (versao <= instalada) return null;
        // Quem está abaixo da versão mínima também não pode adiar a atualização.
        bool obrigatoria = feed.Obrigatoria
            || (Version.TryParse(feed.Minima, out var minima) && instalada < minima);
        return new UpdateInfo(versao, obrigatoria, feed.NotasNaLingua,
            new Uri(new Uri(FeedUrl), feed.Instalador), feed.Sha256, feed.Tamanho);
    }

    /// <summary>
    /// Baixa o instalador para a pasta temporária, contando o progresso de 0 a 100, e devolve o
    /// caminho. Um arquivo de tamanho ou <c>sha256</c> diferente do feed é apagado e recusado.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        var pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "QuaroVio")).FullName;
        var arquivo = Path.Combine(pasta, Path.GetFileName(info.Instalador.LocalPath));

        using (var resp = await Http.GetAsync(info.Instalador, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            long? total = info.Tamanho ?? resp.Content.Headers.ContentLength;
            await using var origem = await resp.Content.ReadAsStreamAsync(ct);
            await using var destino = File.Create(arquivo);
            var buffer = new byte[81920];
            long lidos = 0;
            int n;
            while ((n = await origem.ReadAsync(buffer, ct)) > 0)
            {
                await destino.WriteAsync(buffer.AsMemory(0, n), ct);
                lidos += n;
                if (total > 0) progress?.Report(Math.Min(100.0, lidos * 100.0 / total.Value));
            }
        }

        string? erro = null;
        if (info.Tamanho is { } tamanho && new FileInfo(arquivo).Length != tamanho)
            erro = "O instalador baixado não tem o tamanho esperado.";
        else if (!string.IsNullOrEmpty(info.Sha256))
        {
            await using var lido = File.OpenRead(arquivo);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(lido, ct));
            if (!hash.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                erro = "O instalador baixado não confere (sha256).";
        }
        if (erro != null)
        {
            File.Delete(arquivo);
            throw new InvalidDataException(erro);
        }
        return arquivo;
    }

    /// <summary>Abre o instalador baixado.</summary>
    public static void RunInstaller(string arquivo) =>
        Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true });
}
