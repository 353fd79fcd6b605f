using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using QuaroVio.Core.Licensing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Reporting;
using QuaroVio.Core.Users;

namespace QuaroVio.Core.Tests;

/// <summary>
/// Sobe o substituto do servidor de licenças (stubs/licenca) numa porta livre, aponta o programa
/// para ele e põe a pasta de dados do usuário numa pasta temporária.
/// </summary>
public sealed class ServidorDeLicencas : IDisposable
{
    private readonly Process _servidor;
    private readonly string _pasta = Directory.CreateTempSubdirectory("quarovio-licenca").FullName;

    public ServidorDeLicencas()
    {
        var raiz = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "QuaroVio.sln"))) raiz = Path.GetDirectoryName(raiz)!;
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        _servidor = Process.Start("python3", [Path.Combine(raiz, "stubs", "licenca", "server.py"), porta.ToString()]);
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", porta); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("QUAROVIO_SERVIDOR", "http://127.0.0.1:" + porta);
        Environment.SetEnvironmentVariable("HOME", _pasta);
        // Sem a pasta criada, ApplicationData sai vazio e os arquivos iriam para a pasta atual.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_pasta, ".config")).FullName);
    }

    public void Dispose()
    {
        _servidor.Kill();
        _servidor.WaitForExit();
        Directory.Delete(_pasta, true);
    }
}

/// <summary>As variáveis de ambiente valem para o processo todo: estes testes não correm junto com outros.</summary>
[CollectionDefinition(nameof(LicencaTests), DisableParallelization = true)]
public sealed class SemParalelo { }

[Collection(nameof(LicencaTests))]
public class LicencaTests : IClassFixture<ServidorDeLicencas>
{
    public LicencaTests(ServidorDeLicencas _) { }

    [Fact]
    public async Task Teste_recusado_deixa_a_maquina_sem_licenca()
    {
        var lm = new LicenseManager();
        lm.Load();

        await Assert.ThrowsAsync<LicenseApiException>(
            () => lm.StartTrialAsync("S", "Ana", "", "", "", "", "ana@grafica.example", "senha123"));

        Assert.False(lm.IsActivated);
        Assert.False(lm.CanPrint);
        Assert.Equal(LicenseStatus.SemLicenca, lm.Status);
    }

    [Fact]
    public async Task Conferencia_recusada_leva_a_mensagem_do_servidor()
    {
        var lm = new LicenseManager();
        lm.Load();

        // Falou com o servidor: devolve true e guarda a recusa; pedindo o erro, ele é atirado.
        Assert.True(await lm.CheckAsync());
        Assert.Equal("O servidor de licenças local recusa todo pedido (verificar).", lm.Message);
        await Assert.ThrowsAsync<LicenseApiException>(() => lm.CheckAsync(showError: true));
        Assert.False(lm.CanPrint);
    }

    [Fact]
    public void Licenca_com_assinatura_errada_nao_vale()
    {
        var lm = new LicenseManager();
        var dados = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload
        {
            Machine = lm.MachineCode, Company = "Gráfica", Status = "paga",
            PaidUntilDate = LicenseManager.Today.AddYears(1), MachineLimit = 3,
        });
        // Assinada por uma chave qualquer, que não é a do servidor.
        using var outra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var licenca = Base64Url.EncodeToString(dados) + "." +
            Base64Url.EncodeToString(outra.SignData(dados, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseManager.Arquivo)!);
        File.WriteAllText(LicenseManager.Arquivo, licenca);

        lm.Load();

        Assert.Null(lm.Payload);
        Assert.Equal(LicenseStatus.SemLicenca, lm.Status);
        Assert.False(lm.CanPrint);
        Assert.Throws<LicenseApiException>(() => lm.AtivarSemInternet(licenca));
        Assert.False(lm.IsActivated);
    }

    [Fact]
    public async Task Relatorio_e_predefinicoes_recusados_ficam_pendentes()
    {
        RelatorioDeImpressoes.Guardar([new RegistroDeImpressao { Arquivo = "a.pdf" }, new RegistroDeImpressao { Arquivo = "b.pdf" }]);

        Assert.Equal(0, await RelatorioDeImpressoes.EnviarAsync("ABCD-EFGH", "segredo"));
        Assert.Equal(2, RelatorioDeImpressoes.Pendentes);
        // Com a fila presa por outro, o que chega agora se perde, mas o que já estava nela fica.
        using (new FileStream(RelatorioDeImpressoes.Arquivo, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            RelatorioDeImpressoes.Guardar([new RegistroDeImpressao { Arquivo = "c.pdf" }]);
        Assert.Equal(2, RelatorioDeImpressoes.Pendentes);

        var s = AppSettings.CreateDefault();
        Assert.False(await PredefinicoesNaConta.EnviarAsync(s, "ABCD-EFGH", "segredo"));
        Assert.True(s.PredefinicoesPendentes);
        Assert.True(SettingsStore.Load().PredefinicoesPendentes);
        Assert.False(s.PredefinicoesNaConta);
    }

    [Fact]
    public void Direitos_do_usuario_filtram_impressoras_e_cores()
    {
        var ana = JsonSerializer.Deserialize<LocalUser>(
            """{"login":"ana","direitos":{"impressoras":["HP Color"],"cores":{"colorido":false,"cinza":true}}}""")!;
        var perfil = new PrintProfile { ColorMode = ColorMode.Color };

        ana.Rights.Ajustar(perfil);

        Assert.Equal(["hp color"], new[] { "hp color", "Xerox" }.Where(ana.Rights.AllowsPrinter));
        Assert.False(ana.Rights.AllowsColor(ColorMode.Color));
        Assert.Equal(ColorMode.Grayscale, perfil.ColorMode);
        // Sem login exigido pela conta, ninguém é barrado.
        Assert.True(new UserManager().Rights.AllowsPrinter("Xerox"));
    }
}
