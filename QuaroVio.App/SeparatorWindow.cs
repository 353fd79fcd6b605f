using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

/// <summary>
/// A folha de separação de um conjunto de arquivos: em que impressoras ela sai, de que bandeja e
/// quando. O que o usuário escolhe volta em <see cref="Plano"/>; "tirar a folha" volta em
/// <see cref="Tirar"/>. A bandeja de cada impressora fica lembrada para a próxima vez.
/// </summary>
public sealed class SeparatorWindow : Window
{
    /// <summary>As bandejas lembradas de cada impressora: a lista das configurações, que a tela principal grava.</summary>
    public static List<BandejasDaSeparadora> Memoria { get; set; } = new();

    /// <summary>A bandeja em que a folha saiu da última vez nesta impressora, ou null.</summary>
    public static string? BandejaLembrada(string impressora) =>
        Memoria.FirstOrDefault(m => string.Equals(m.Impressora, impressora, StringComparison.CurrentCultureIgnoreCase))?.Separacao;

    public static void LembrarBandeja(string impressora, string bandeja)
    {
        var lembrada = Memoria.FirstOrDefault(m => string.Equals(m.Impressora, impressora, StringComparison.CurrentCultureIgnoreCase));
        if (lembrada is null) Memoria.Add(new BandejasDaSeparadora { Impressora = impressora, Separacao = bandeja });
        else lembrada.Separacao = bandeja;
    }

    /// <summary>O usuário tirou a folha destes arquivos.</summary>
    public bool Tirar { get; private set; }

    /// <summary>O plano escolhido; null quando a folha ficou desligada.</summary>
    public SeparatorPlan? Plano { get; private set; }

    private readonly SeparatorPlan? _modelo;
    private readonly List<string> _impressoras;
    private readonly CaixaDaFolha _caixa;
    private readonly TextBlock _resumo = Lic.Texto("", 12.5, Paint.Muted, 0);
    private readonly Button _ok;

    /// <param name="plano">O plano de onde a janela parte: o dos arquivos ou o último usado.</param>
    /// <param name="carregar">O plano é dos arquivos: a janela abre com ele ligado. Sem isso ele só serve de modelo.</param>
    /// <param name="podeTirar">Mostra o botão de tirar a folha.</param>
    public SeparatorWindow(IReadOnlyList<DocumentItem> itens, SeparatorPlan? plano, bool carregar, bool podeTirar)
    {
        _modelo = plano;
        _impressoras = itens.SelectMany(CopyPlanner.PrintersOf).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        Lic.Janela(this, "Folha de separação", 560);

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo("Folha de separação"));
        raiz.Children.Add(Lic.Texto(itens.Count == 1
            ? "Uma folha de papel colorido sai junto com " + itens[0].FileName + ", para separar na bancada."
            : $"Uma folha de papel colorido sai junto com cada um dos {itens.Count} arquivos, para separar na bancada."));

        // Os direitos do usuário logado limitam as bandejas (sem usuários, tudo vale).
        _caixa = new CaixaDaFolha("Folha de separação", _impressoras.Count > 1, DocumentItem.Rights ?? new UserPermissions());
        raiz.Children.Add(_caixa.Elemento);
        _caixa.DefinirImpressoras(_impressoras);
        if (carregar && plano is not null) _caixa.Carregar(plano, _impressoras);
        _caixa.Mudou += Recalcular;

        _resumo.Margin = new Thickness(0, 14, 0, 0);
        raiz.Children.Add(_resumo);

        _ok = Lic.Botao("Salvar", "AccentButton", (_, _) => Salvar());
        var botoes = new List<Button>();
        if (podeTirar) botoes.Add(Lic.Botao("Tirar a folha", "DangerButton", (_, _) => { Tirar = true; DialogResult = true; }));
        botoes.Add(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false));
        botoes.Add(_ok);
        raiz.Children.Add(Lic.Rodape(botoes.ToArray()));

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = raiz, MaxHeight = SystemParameters.WorkArea.Height - 60 };
        Recalcular();
    }

    private void Recalcular()
    {
        var falta = _caixa.Falta();
        _ok.IsEnabled = falta is null;
        _resumo.Foreground = Paint.Muted;
        if (falta is not null) { _resumo.Text = falta; return; }
        if (!_caixa.Ligada) { _resumo.Text = "Sem folha de separação: os arquivos saem um atrás do outro."; return; }
        var marcadas = _caixa.Marcadas();
        _resumo.Foreground = Paint.Ink;
        _resumo.Text = (_caixa.Quando == SeparatorWhen.BetweenCopies ? "Uma folha entre uma cópia e outra" : "Uma folha depois de cada trabalho")
            + " em " + string.Join(", ", marcadas) + ".";
    }

    private void Salvar()
    {
        if (_caixa.Falta() is not null) return;
        Plano = CaixaDaFolha.MontarPlano(_modelo, _impressoras, _caixa);
        // Salvar com a folha desligada é o mesmo que tirá-la.
        Tirar = Plano is null;
        DialogResult = true;
    }
}
