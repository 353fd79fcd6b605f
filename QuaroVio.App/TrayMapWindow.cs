using System.Collections.ObjectModel;
using System.Windows;
using QuaroVio.Core.Instructions;

namespace QuaroVio.App;

/// <summary>
/// O mapa de bandejas: em cada impressora, o papel (pela palavra do nome e pela gramatura) e a bandeja em que
/// ele fica. A lista editada volta em <see cref="Result"/>.
/// </summary>
public sealed class TrayMapWindow : Window
{
    public TrayMap Result { get; private set; } = new();

    public TrayMapWindow(TrayMap mapa)
    {
        var linhas = new ObservableCollection<TrayRule>(mapa.Rules.Select(r => new TrayRule
        {
            PrinterName = r.PrinterName, PaperKeyword = r.PaperKeyword, Weight = r.Weight, Tray = r.Tray,
        }));

        Cadastro.Montar(this, "Mapa de bandejas",
            "Para cada impressora, o papel e a bandeja onde ele está. Palavra em branco vale para qualquer papel; " +
            "gramatura 0 vale para qualquer gramatura.",
            linhas, () => new TrayRule(), () =>
            {
                Result = new TrayMap { Rules = linhas.ToList() };
                return true;
            },
            Cadastro.Escolha("Impressora", nameof(TrayRule.PrinterName), Cadastro.Impressoras(linhas.Select(r => r.PrinterName)), 1.5),
            Cadastro.Texto("Papel (palavra no nome)", nameof(TrayRule.PaperKeyword)),
            Cadastro.Texto("Gramatura (g)", nameof(TrayRule.Weight), 0.6),
            Cadastro.Texto("Bandeja", nameof(TrayRule.Tray)));
    }
}
