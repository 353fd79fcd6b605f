/*
 * Tests that settings survive a save and load, that a missing or unreadable settings file yields
 * the factory settings, that a saved session reopens with its files and their settings, and that
 * the keyword map picks a printer from a file's name or folder. The constructor points HOME and
 * XDG_CONFIG_HOME at a temporary folder, so SettingsStore.FilePath lands inside it and each test
 * starts with no settings file. Fabrica, the serialized factory settings, is the baseline for
 * comparisons.
 */
using System.Drawing.Printing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Routing;

namespace QuaroVio.Core.Tests;

[Collection("Ambiente")]
public sealed class ConfiguracaoTests : IDisposable
{
    private readonly string _casa = Directory.CreateTempSubdirectory("quarovio-").FullName;

    public ConfiguracaoTests()
    {
        // As configurações vão para a pasta de dados do usuário: aqui, uma pasta temporária.
        Environment.SetEnvironmentVariable("HOME", _casa);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_casa, ".config")).FullName);
    }

    public void Dispose() => Directory.Delete(_casa, true);

    /// <summary>
    /// Comparing serialized text checks every stored field at once, not only the ones a test sets.
    /// </summary>
    private static string Fabrica => SettingsStore.Serializar(AppSettings.CreateDefault());

    [Fact]
    public void Configuracao_gravada_volta_com_a_mudanca()
    {
        // No file exists yet, so this loads the factory settings that the test then changes.
        var s = SettingsStore.Load();
        s.SplitMonoPrinter = "Laser do balcão";
        s.Defaults.Duplex = Duplex.Vertical;
        s.Profiles.Add(new PrintProfile { Name = "Grampeado", PrinterName = "HP", DriverSettings = [1, 2, 3], DriverSettingsPrinter = "HP" });
        SettingsStore.Save(s);

        var lida = SettingsStore.Load();
        Assert.Equal("Laser do balcão", lida.SplitMonoPrinter);
        Assert.Equal(Duplex.Vertical, lida.Defaults.Duplex);
        // A predefinição guarda os ajustes do driver da impressora dela, e a cópia aplicada os leva.
        var grampeado = lida.Profiles.Single(p => p.Name == "Grampeado").Clone();
        Assert.Equal([1, 2, 3], grampeado.DriverSettings!);
        Assert.Equal("HP", grampeado.DriverSettingsPrinter);
        // The whole serialized settings must match, so any field lost on the way shows up here.
        Assert.Equal(SettingsStore.Serializar(s), SettingsStore.Serializar(lida));
    }

    [Fact]
    public void Sem_arquivo_ou_com_arquivo_ilegivel_vem_a_de_fabrica()
    {
        Assert.Equal(Fabrica, SettingsStore.Serializar(SettingsStore.Load()));

        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.FilePath)!);
        // A truncated JSON array must not throw; loading falls back to the factory settings.
        File.WriteAllText(SettingsStore.FilePath, "{ \"Profiles\": [ ");
        Assert.Equal(Fabrica, SettingsStore.Serializar(SettingsStore.Load()));
    }

    [Fact]
    public void Trabalho_salvo_abre_com_os_arquivos_e_a_configuracao()
    {
        var caminho = Path.Combine(_casa, "pedido" + SessionFile.Extension);
        var pedido = new SessionOrder { Titulo = "Pedido 123", Pasta = Path.Combine(_casa, "123") };
        pedido.Partes.Add(new SessionPart { Numero = 1, Titulo = "Parte 1", Aberta = true });
        // The cover belongs to part 1 and carries driver bytes for printer "Cor"; the second file
        // has no part.
        pedido.Arquivos.Add(new SessionItem
        {
            Caminho = "capa.pdf", Parte = 1,
            Configuracao = new PrintProfile { PrinterName = "Cor", Copies = 3, Duplex = Duplex.Vertical },
            Driver = [1, 2, 3], DriverImpressora = "Cor",
        });
        // Uma cor que não existe mais volta como colorido.
        pedido.Arquivos.Add(new SessionItem { Caminho = "miolo.pdf", Configuracao = new PrintProfile { ColorMode = (ColorMode)7 } });
        // Saved and loaded through the session file extension, with one order holding both files.
        new SessionFile { Pedidos = { pedido } }.Save(caminho);

        var lido = Assert.Single(SessionFile.Load(caminho).Pedidos);
        Assert.Equal("Pedido 123", lido.Titulo);
        Assert.Equal("Parte 1", Assert.Single(lido.Partes).Titulo);
        Assert.Equal(["capa.pdf", "miolo.pdf"], lido.Arquivos.Select(a => a.Caminho));
        var capa = lido.Arquivos[0];
        Assert.Equal((1, "Cor", 3, Duplex.Vertical), (capa.Parte, capa.Configuracao.PrinterName, capa.Configuracao.Copies, capa.Configuracao.Duplex));
        Assert.Equal([1, 2, 3], capa.Driver!);
        // The undefined color value 7 is expected to come back as Color.
        Assert.Equal(ColorMode.Color, lido.Arquivos[1].Configuracao.ColorMode);
    }

    [Fact]
    public void Perfil_de_impressao_manda_o_arquivo_pela_palavra_do_nome_ou_da_pasta()
    {
        // Three keyword rules; the Banner rule is disabled.
        var perfis = new KeywordMap
        {
            Rules =
            {
                new KeywordRule { Keyword = "Banner", Printer = "Plotter", Enabled = false },
                new KeywordRule { Keyword = "Cartão", Printer = "Cor", Setup = new RouteSetup { Duplex = Duplex.Vertical } },
                new KeywordRule { Keyword = "apostila", Printer = "Laser" },
            },
        };

        // "CARTAO" is expected to match the rule "Cartão", so matching ignores case and the
        // accent.
        Assert.Equal("Cor", perfis.Find("/pedidos/123/CARTAO de visita.pdf")?.Printer);
        // The file name contains "banner" but that rule is disabled; the folder "Apostilas turma
        // B" contains "apostila", so the folder name also counts.
        Assert.Equal("Laser", perfis.Find("/pedidos/Apostilas turma B/banner.pdf")?.Printer);
        // A path with none of the keywords gets no rule.
        Assert.Null(perfis.Find("/pedidos/123/folder.pdf"));
    }
}
