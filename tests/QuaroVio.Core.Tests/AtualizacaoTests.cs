/*
 * Tests of the update check, the installer download and the tutorial feed against a local Python
 * server started from stubs/feed. The constructor points HOME and XDG_CONFIG_HOME at a temporary
 * folder, finds a free loopback port, starts server.py on it, sets QUAROVIO_SERVIDOR to that
 * address and waits until the port accepts connections. Dispose stops the server and deletes the
 * folder. The "Ambiente" collection is shared with ConfiguracaoTests; xUnit does not run tests of
 * one collection in parallel, which matters because these environment variables are process-wide.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using QuaroVio.Core.Help;
using QuaroVio.Core.Updating;

namespace QuaroVio.Core.Tests;

/// <summary>Atualizações e tutoriais contra o substituto do site (stubs/feed).</summary>
[Collection("Ambiente")]
public sealed class AtualizacaoTests : IDisposable
{
    /// <summary>
    /// Raiz climbs from the test output folder to the one holding QuaroVio.sln, where the stubs
    /// folder lives.
    /// </summary>
    private static readonly string Feed = Path.Combine(Raiz(AppContext.BaseDirectory), "stubs", "feed");
    private readonly string _casa = Directory.CreateTempSubdirectory("quarovio-").FullName;
    private readonly Process _site;

    public AtualizacaoTests()
    {
        // A cópia dos tutoriais vai para a pasta de dados do usuário: aqui, uma pasta temporária.
        Environment.SetEnvironmentVariable("HOME", _casa);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_casa, ".config")).FullName);
        // Port 0 lets the system pick a free port; the listener is stopped right away so the
        // Python server can bind that port.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        _site = Process.Start("python3", [Path.Combine(Feed, "server.py"), porta.ToString()]);
        // The core builds the feed address from this server setting, so the tests talk to the
        // local server.
        Environment.SetEnvironmentVariable("QUAROVIO_SERVIDOR", $"http://127.0.0.1:{porta}");
        // Up to 100 tries 50 ms apart, about 5 seconds; the first connection that succeeds ends
        // the wait.
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", porta); break; }
            catch (SocketException) { Thread.Sleep(50); }
        }
    }

    private static string Raiz(string d) => File.Exists(Path.Combine(d, "QuaroVio.sln")) ? d : Raiz(Path.GetDirectoryName(d)!);

    private void Parar()
    {
        // Also called in the middle of a test to take the site down, so Dispose only kills a
        // server that is still running.
        if (!_site.HasExited) { _site.Kill(); _site.WaitForExit(); }
    }

    public void Dispose()
    {
        Parar();
        Directory.Delete(_casa, true);
    }

    /// <summary>
    /// Collects every progress value in order, so the test can read the last one.
    /// </summary>
    private sealed class Anotar(List<double> lista) : IProgress<double>
    {
        public void Report(double valor) => lista.Add(valor);
    }

    [Fact]
    public async Task Versao_nova_e_achada_e_a_mesma_nao()
    {
        var info = await UpdateChecker.VerificarAsync(new Version(1, 4, 2));
        Assert.NotNull(info);
        Assert.Equal(new Version(1, 5, 0), info.Versao);
        Assert.False(info.Obrigatoria);
        Assert.Equal("Prévia da folha mais rápida.", info.Notas);
        // A versão do assembly tem quatro partes: 1.5.0.0 é a mesma 1.5.0 do feed.
        Assert.Null(await UpdateChecker.VerificarAsync(new Version(1, 5, 0, 0)));
        // Abaixo da versão mínima do feed, a atualização é obrigatória.
        Assert.True((await UpdateChecker.VerificarAsync(new Version(0, 9)))!.Obrigatoria);
    }

    [Fact]
    public async Task Instalador_baixado_confere_o_sha256_e_o_errado_e_recusado()
    {
        var info = (await UpdateChecker.VerificarAsync(new Version(1, 4, 2)))!;
        var progresso = new List<double>();
        var arquivo = await UpdateChecker.DownloadAsync(info, new Anotar(progresso), CancellationToken.None);
        // The download must be byte for byte the installer served from stubs/feed, and its last
        // progress report must be 100.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Feed, "QuaroVioSetup-1.5.0.exe")), File.ReadAllBytes(arquivo));
        Assert.Equal(100, progresso[^1]);

        // A 64-zero hash still passes the size check but fails the hash check; the download lands
        // on the same temporary path, so its deletion also removes the first file.
        var errado = info with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.DownloadAsync(errado, null, CancellationToken.None));
        Assert.False(File.Exists(arquivo));
    }

    [Fact]
    public async Task Tutoriais_vem_do_site_e_depois_da_copia_com_o_site_fora()
    {
        // The tutorials are expected to come from the site, with their categories, and to be
        // copied under the temporary home.
        var site = await TutorialFeed.ObterAsync("1.4.2", forcar: true);
        Assert.True(site.DoSite);
        Assert.Equal(["Impressão", "Outros"], site.Items.Select(t => t.CategoryOrOther));
        Assert.StartsWith(_casa, TutorialFeed.Copia);

        Parar();
        // With the server stopped, the same list must come from the local copy, marked as not from
        // the site and with a time.
        var copia = await TutorialFeed.ObterAsync("1.4.2", forcar: true);
        Assert.False(copia.DoSite);
        Assert.NotNull(copia.Quando);
        Assert.Equal(site.Items.Select(t => t.Title), copia.Items.Select(t => t.Title));
    }
}
