/*
 * Starts a local SNMP agent script for each test, since xUnit builds a new instance per test. Its
 * page counter starts at 1000, rises by 3 on every read, and it can report an error code taken
 * from a temp file. Two tests use it to check that the printing progress tracker turns counter
 * movement into finished copies and surfaces a paper jam. The other two need no agent: one checks
 * that the print queue hands out batches in order, and the other builds a raw DEVMODE buffer and
 * checks which fields the settings reader accepts.
 */
using System.Diagnostics;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Tests;

/// <summary>O contador da impressora contra o substituto dela (stubs/snmp), a fila da máquina e o DEVMODE.</summary>
public sealed class ImpressaoTests : IDisposable
{
    /// <summary>
    /// This temp file's path is passed to the agent with --erros; a test writes an error code into
    /// it before the first update.
    /// </summary>
    private readonly string _erros = Path.GetTempFileName();
    private readonly Process _impressora;

    public ImpressaoTests()
    {
        // A impressora anda 3 páginas a cada leitura do contador, a partir de 1000.
        var agente = Path.Combine(Raiz(AppContext.BaseDirectory), "stubs", "snmp", "agent.py");
        _impressora = Process.Start(new ProcessStartInfo("python3", [agente, "--contador", "1000", "--passo", "3", "--erros", _erros])
        { RedirectStandardOutput = true })!;
        // Blocks until the agent prints its ready line, so the tracker never polls before the
        // agent is listening.
        Assert.Equal("pronto", _impressora.StandardOutput.ReadLine());
    }

    /// <summary>
    /// Walks up parent folders from the test output folder until the solution file is found, which
    /// locates the stubs folder.
    /// </summary>
    private static string Raiz(string d) => File.Exists(Path.Combine(d, "QuaroVio.sln")) ? d : Raiz(Path.GetDirectoryName(d)!);

    public void Dispose()
    {
        // The agent is killed and awaited before the error file is deleted.
        _impressora.Kill();
        _impressora.WaitForExit();
        File.Delete(_erros);
    }

    /// <summary>O andamento de uma impressora de rede cujo endereço foi digitado (EnderecoDasImpressoras).</summary>
    private static (AndamentoDasImpressoes, object) UmArquivoNaXerox()
    {
        // Every printer name resolves to the loopback address, so the tracker polls the local
        // agent.
        var andamento = new AndamentoDasImpressoes { EnderecoInformado = _ => "127.0.0.1" };
        andamento.Preparar(["Xerox"]);
        var dono = new object();
        // Two copies of three sides each; with the counter rising 3 per read, the tests expect one
        // more copy finished per update.
        andamento.Registrar(dono, new SpoolJob { Printer = "Xerox", Arquivo = "livro.pdf", Copias = 2, LadosPorCopia = 3, FolhasPorCopia = 3 });
        return (andamento, dono);
    }

    [Fact]
    public void Copias_saem_conforme_o_contador_anda()
    {
        var (andamento, _) = UmArquivoNaXerox();

        // First update: one copy is done and one is left.
        var arquivo = andamento.Atualizar().Impressoras.Single().Arquivos.Single();
        Assert.Equal((EstadoDoArquivo.Imprimindo, 1, 1), (arquivo.Estado, arquivo.CopiasFeitas, arquivo.CopiasFaltam));

        var vista = andamento.Atualizar();
        arquivo = vista.Impressoras.Single().Arquivos.Single();
        Assert.Equal((EstadoDoArquivo.Saiu, 2), (arquivo.Estado, arquivo.CopiasFeitas));
        Assert.False(vista.Ativo);
    }

    [Fact]
    public void Papel_enroscado_para_a_impressora_e_o_arquivo_espera()
    {
        // With this code present from the first read, the tracker reports a paper jam and the file
        // stays queued instead of printing.
        File.WriteAllText(_erros, "04");
        var (andamento, _) = UmArquivoNaXerox();

        var vista = andamento.Atualizar();
        Assert.Equal("Enroscou papel", vista.Parada?.Problema);
        Assert.Equal(EstadoDoArquivo.NaFila, vista.Impressoras.Single().Arquivos.Single().Estado);
    }

    [Fact]
    public void Fila_despacha_os_lotes_na_ordem_e_solta_os_itens_ao_concluir()
    {
        var fila = new PrintQueue();
        // Item a is queued twice: alone in the first batch, then again next to b.
        DocumentItem a = new("a.pdf", new PrintProfile()), b = new("b.pdf", new PrintProfile());
        fila.Enfileirar([a]);
        fila.Enfileirar([b, a]);

        var primeiro = fila.Proximo()!;
        // The dispatched batch keeps its items in the queue until Concluir releases them.
        Assert.Equal([a], primeiro);
        Assert.True(fila.Contains(a));
        fila.Concluir(primeiro);
        var segundo = fila.Proximo()!;
        // The second batch holds only b; the repeated a does not come back.
        Assert.Equal([b], segundo);
        // With every batch dispatched, Proximo returns null; Vazia turns true only after the last
        // batch is concluded.
        Assert.Null(fila.Proximo());
        fila.Concluir(segundo);
        Assert.True(fila.Vazia);
    }

    [Fact]
    public void Lado_cor_e_bandeja_saem_do_devmode()
    {
        // Builds a 220-byte DEVMODE buffer with dmSize set to 220 and the wanted values at their
        // offsets.
        var dm = new byte[220];
        DevMode.WriteShort(dm, DevMode.OffSize, 220);
        DevMode.WriteShort(dm, DevMode.OffDuplex, DevMode.DUPLEX_VERTICAL);
        DevMode.WriteShort(dm, DevMode.OffColor, DevMode.COLOR_MONOCHROME);
        DevMode.WriteShort(dm, DevMode.OffDefaultSource, 4);
        // O papel está escrito, mas dmFields não o marca: o driver não diz papel nenhum.
        DevMode.WriteShort(dm, DevMode.OffPaperSize, 9);
        // dmFields marks only duplex, color and default source, so the reader must ignore the
        // paper size written above.
        DevMode.SetField(dm, DevMode.DM_DUPLEX | DevMode.DM_COLOR | DevMode.DM_DEFAULTSOURCE);

        var lido = DevModeManager.ReadSettings("Xerox", dm);
        // Source 4 is read as Manual, paper is empty, duplex is vertical, and the monochrome value
        // gives color false.
        Assert.Equal(new DevModeManager.DevModeSettings("Manual", "", System.Drawing.Printing.Duplex.Vertical, false), lido);
    }
}
