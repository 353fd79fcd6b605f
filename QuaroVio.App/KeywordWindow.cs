using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Windows;
using QuaroVio.Core.Models;
using QuaroVio.Core.Routing;

namespace QuaroVio.App;

/// <summary>
/// Os perfis de impressão: a palavra-chave do nome do arquivo ou da pasta, a impressora para onde ele vai e,
/// se o perfil definir, a cor e o lado. A lista editada volta em <see cref="Result"/>.
/// </summary>
public sealed class KeywordWindow : Window
{
    public KeywordMap Result { get; private set; } = new();

    public KeywordWindow(KeywordMap mapa)
    {
        // Cada linha é uma cópia com a configuração sempre presente, para a tabela poder editá-la;
        // o que foi dado só muda se o operador salvar.
        var linhas = new ObservableCollection<KeywordRule>(mapa.Rules.Select(r => new KeywordRule
        {
            Keyword = r.Keyword, Printer = r.Printer, Enabled = r.Enabled,
            Setup = new RouteSetup
            {
                ColorMode = r.Setup?.ColorMode, Duplex = r.Setup?.Duplex,
                DriverSettings = r.Setup?.DriverSettings, DriverSummary = r.Setup?.DriverSummary,
            },
        }));

        var cores = new List<ComboItem<ColorMode?>> { ComboItem.Of("Fica como está", (ColorMode?)null) };
        cores.AddRange(Cadastro.Cores(_ => true).Select(c => ComboItem.Of(c.Text, (ColorMode?)c.Value)));
        var lados = new List<ComboItem<Duplex?>> { ComboItem.Of("Fica como está", (Duplex?)null) };
        lados.AddRange(Cadastro.Lados(_ => true).Select(l => ComboItem.Of(l.Text, (Duplex?)l.Value)));

        Cadastro.Montar(this, "Perfis de impressão",
            "Quando a palavra aparece no nome do arquivo ou da pasta, o arquivo vai para a impressora do perfil, " +
            "com a cor e o lado que ele definir.",
            linhas, () => new KeywordRule { Setup = new RouteSetup() }, () =>
            {
                // Um perfil que não define nada guarda só a impressora.
                foreach (var r in linhas)
                    if (r.Setup?.DescribeSettings().Length == 0) r.Setup = null;
                Result = new KeywordMap { Rules = linhas.ToList() };
                return true;
            },
            Cadastro.Marca("Ligado", nameof(KeywordRule.Enabled)),
            Cadastro.Texto("Palavra-chave", nameof(KeywordRule.Keyword)),
            Cadastro.Escolha("Impressora", nameof(KeywordRule.Printer), Cadastro.Impressoras(linhas.Select(r => r.Printer)), 1.5),
            Cadastro.Escolha("Cor", "Setup.ColorMode", cores),
            Cadastro.Escolha("Lado", "Setup.Duplex", lados, 1.3));
    }
}
