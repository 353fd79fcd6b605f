/*
 * Shows a checklist of the order's files, with one checkbox per entry in the order given. Each row
 * shows the file name, its sheet count and, when the file already has a positive Ordem, a badge
 * with that number. Each box starts from the file's Marcado flag. Contar keeps Continuar enabled
 * only while at least one box is checked. Confirmar gathers the checked positions into Escolhidos
 * and closes with true.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaroVio.App;

/// <summary>
/// Quais arquivos do pedido entram na ordem de produção. A posição de cada arquivo marcado na
/// lista recebida volta em <see cref="Escolhidos"/>.
/// </summary>
public sealed class OrderFilesWindow : Window
{
    /// <summary>
    /// Zero-based positions into the arquivos list, filled only by Confirmar, so it stays empty
    /// after Cancelar; with three files and the first and third checked, it holds 0 and 2.
    /// </summary>
    public List<int> Escolhidos { get; } = new();

    /// <summary>
    /// Filled in the same order as arquivos, which is what lets an index from Select map back to a
    /// file.
    /// </summary>
    private readonly List<CheckBox> _caixas = new();
    private readonly Button _ok;

    public OrderFilesWindow(string titulo, string? cliente, List<ArquivoParaOrdem> arquivos, int ordens)
    {
        Lic.Janela(this, "Ordem de produção", 560);

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo(titulo));
        if (!string.IsNullOrWhiteSpace(cliente)) raiz.Children.Add(Lic.Texto("Cliente: " + cliente, 13, Paint.Ink));
        raiz.Children.Add(Lic.Texto(ordens > 1
            ? $"Este pedido já sai em {ordens} ordens de produção. Marque os arquivos que vão ter a mesma ordem."
            : "Marque os arquivos que entram nesta ordem de produção. Os que ficarem de fora seguem a ficha do pedido."));

        var lista = new StackPanel();
        foreach (var arquivo in arquivos)
        {
            var linha = new DockPanel();
            // Only exactly 1 gets the singular; 0 reads "0 folhas".
            var folhas = new TextBlock { Text = arquivo.Folhas == 1 ? "1 folha" : $"{arquivo.Folhas} folhas", FontSize = 12, Foreground = Paint.Muted, Margin = new Thickness(10, 0, 0, 0) };
            DockPanel.SetDock(folhas, Dock.Right);
            linha.Children.Add(folhas);
            // An Ordem of 0 or less shows no badge.
            if (arquivo.Ordem > 0)
            {
                var selo = new TextBlock { Text = $"ORDEM {arquivo.Ordem}", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Lic.AzulEscuro, Background = Lic.FundoAzul, Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(selo, Dock.Right);
                linha.Children.Add(selo);
            }
            linha.Children.Add(new TextBlock { Text = arquivo.Nome, FontSize = 13, Foreground = Paint.Ink, TextTrimming = TextTrimming.CharacterEllipsis });
            // Stretch lets the inner DockPanel span the checkbox, so the count and badge sit at
            // the right edge and the name, added last, fills the rest and trims with an ellipsis.
            var caixa = new CheckBox { Content = linha, IsChecked = arquivo.Marcado, Margin = new Thickness(0, 5, 0, 5), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // Click fires on user toggles, so the button state is recounted after each one.
            caixa.Click += (_, _) => Contar();
            _caixas.Add(caixa);
            lista.Children.Add(caixa);
        }
        raiz.Children.Add(Lic.Cartao(new ScrollViewer { Content = lista, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));

        _ok = Lic.Botao("Continuar", "AccentButton", (_, _) => Confirmar());
        // Cancelar closes with false and leaves Escolhidos empty.
        raiz.Children.Add(Lic.Rodape(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false), _ok));
        Content = raiz;
        // Run once after building so Continuar reflects the initial Marcado values; with none
        // marked, it starts disabled.
        Contar();
    }

    /// <summary>
    /// IsChecked is bool?, so only an explicit true counts.
    /// </summary>
    private void Contar() => _ok.IsEnabled = _caixas.Any(c => c.IsChecked == true);

    private void Confirmar()
    {
        Escolhidos.Clear();
        Escolhidos.AddRange(_caixas.Select((c, i) => (c, i)).Where(p => p.c.IsChecked == true).Select(p => p.i));
        // With nothing checked the dialog stays open instead of returning an empty choice.
        if (Escolhidos.Count == 0) return;
        DialogResult = true;
    }
}
