/*
 * A dialog that shows one card per queued order, each with a checkbox, and lets the user mark the
 * orders that must not print. Separately, the user chooses whether jobs already sent to the
 * Windows print queue are deleted too. Which orders are marked is read from each order's
 * `Marcado`. The checkbox handlers write that value and call `Atualizar`, which recolors every
 * card border, rewrites the summary line and enables or disables the confirm button. Confirming
 * opens a Yes/No warning. Only after Yes are the marked orders copied into `Escolhidos` and the
 * window closed with a true result.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using QuaroVio.Core;

namespace QuaroVio.App;

/// <summary>Cancelar impressão.
///
/// O usuário marca, de um em um, os pedidos da fila que não devem sair, e escolhe se o que já foi enviado à fila do Windows também é apagado.
///
/// A lista é montada na entrada; o que for marcado volta em `Escolhidos` quando o usuário confirma.</summary>
public sealed class CancelPrintWindow : Window
{
    /// <summary>
    /// Filled only inside `Confirmar` after the user answers Yes, so it stays empty when the window
    /// is closed with "Fechar" or the prompt is declined.
    /// </summary>
    public List<PedidoNaFila> Escolhidos { get; } = new();
    /// <summary>
    /// Meant to be read after the window closes. When no order has spooler jobs, the box starts
    /// unchecked and is disabled, so this is false.
    /// </summary>
    public bool LimparSpooler => _spooler.IsChecked == true;

    /// <summary>
    /// `Atualizar` and `Confirmar` decide what is marked by reading `Marcado` from these items, not
    /// from the checkboxes.
    /// </summary>
    private readonly List<PedidoNaFila> _pedidos;
    /// <summary>
    /// Kept in card order so `MarcarTodos` can set every box at once.
    /// </summary>
    private readonly List<CheckBox> _caixas = new();
    /// <summary>
    /// One action per card that repaints that card's border from its `Marcado`. Every call to
    /// `Atualizar` runs them all.
    /// </summary>
    private readonly List<Action> _refresh = new();
    private readonly CheckBox _spooler;
    private readonly Button _ok;
    private readonly TextBlock _resumo = new();
    /// <summary>
    /// True only while `MarcarTodos` runs, so each per-box change skips the full refresh and a
    /// single `Atualizar` runs at the end.
    /// </summary>
    private bool _emBloco;

    public CancelPrintWindow(List<PedidoNaFila> pedidos)
    {
        _pedidos = pedidos;
        Lic.Janela(this, "Cancelar impressão", 680);
        WindowStyle = WindowStyle.SingleBorderWindow;
        // Clamped between 400 and 820. A 1040-tall work area gives 980, which becomes 820; a
        // 400-tall one gives 340, which becomes 400.
        MaxHeight = Math.Max(400, Math.Min(820, SystemParameters.WorkArea.Height - 60));
        ResizeMode = ResizeMode.CanResize;

        var box = new StackPanel { Margin = new(24, 20, 24, 18) };
        box.Children.Add(Lic.Titulo("Cancelar impressão"));
        box.Children.Add(Lic.Texto("Marque os pedidos que não devem sair. O que não for marcado continua na fila normalmente.", 13));

        foreach (var p in _pedidos)
            box.Children.Add(Cartao(p));

        if (_pedidos.Count == 0)
            box.Children.Add(Lic.Cartao(new TextBlock { Text = "Não há nada na fila agora.", FontSize = 13, Foreground = Paint.Muted }));

        if (_pedidos.Count > 1)
        {
            var todos = new Button
            {
                Content = "Marcar todos os pedidos",
                Padding = new(12, 5, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new(0, 10, 0, 0),
                FontSize = 12
            };
            // Acts as a toggle. With 3 orders and 2 marked, 2 < 3, so all get marked; with all 3
            // marked, all get unmarked.
            todos.Click += (_, _) => MarcarTodos(_pedidos.Count(p => p.Marcado) < _pedidos.Count);
            box.Children.Add(todos);
        }

        // O spooler é uma opção à parte de PROPÓSITO: apagar o que já foi enviado à fila do Windows o usuário escolhe na hora.
        var temSpooler = _pedidos.Any(p => p.NoSpooler > 0);
        // Checked and enabled only when at least one order already has jobs in the Windows queue.
        _spooler = new CheckBox
        {
            IsChecked = temSpooler,
            IsEnabled = temSpooler,
            Margin = new(0, 14, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new TextBlock
            {
                Text = temSpooler
                    ? "Apagar também da fila do Windows o que já foi enviado"
                    : "Nada deste pedido chegou à fila do Windows ainda",
                FontSize = 13,
                Foreground = temSpooler ? Paint.Ink : Paint.Faint,
                TextWrapping = TextWrapping.Wrap
            }
        };
        box.Children.Add(_spooler);
        if (temSpooler)
            box.Children.Add(new TextBlock
            {
                Text = "O que a impressora já puxou para a memória dela sai de qualquer jeito. Numa máquina de rede isso pode ser algumas folhas.",
                FontSize = 11.5,
                Foreground = Paint.Faint,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(23, 3, 0, 0)
            });

        _resumo.FontSize = 12.5;
        _resumo.TextWrapping = TextWrapping.Wrap;
        _resumo.Margin = new(0, 14, 0, 0);
        box.Children.Add(_resumo);

        var acoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 16, 0, 0)
        };
        acoes.Children.Add(Lic.Botao("Fechar", null, (_, _) => DialogResult = false));
        // `_ok` has to exist before the `Atualizar` call below, which sets its `IsEnabled`.
        _ok = Lic.Botao("Cancelar os marcados", "DangerButton", (_, _) => Confirmar());
        acoes.Children.Add(_ok);
        box.Children.Add(acoes);

        // O conteúdo rola dentro da janela, para a tela pequena não cortar os botões do fim.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = box };
        // Makes the first summary, button state and borders match the `Marcado` values the orders
        // arrived with.
        Atualizar();
        // After the first layout, the window stops sizing itself to its content, so a changing
        // summary text does not resize it.
        Loaded += (_, _) => SizeToContent = SizeToContent.Manual;
    }

    /// <summary>
    /// Builds one card: a checkbox column and a text column holding the title with a status badge,
    /// the detail and the count of spooler jobs. It also registers the card's checkbox and its
    /// border refresh.
    /// </summary>
    private UIElement Cartao(PedidoNaFila p)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // `IsChecked` is set before the handlers are attached, so this initial value does not call
        // `Marcar`.
        var caixa = new CheckBox { IsChecked = p.Marcado, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 10, 0) };
        caixa.Checked += (_, _) => Marcar(p, true);
        caixa.Unchecked += (_, _) => Marcar(p, false);
        _caixas.Add(caixa);
        grid.Children.Add(caixa);

        var texto = new StackPanel();
        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        linha.Children.Add(new TextBlock
        {
            Text = p.Titulo,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Paint.Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        linha.Children.Add(Selo(p.Imprimindo ? "SAINDO AGORA" : "ESPERANDO A VEZ",
            p.Imprimindo ? Lic.FundoAmbar : new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xF8)),
            p.Imprimindo ? Lic.Ambar : Paint.Blue));
        texto.Children.Add(linha);

        texto.Children.Add(new TextBlock
        {
            Text = p.Detalhe,
            FontSize = 12,
            Foreground = Paint.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 3, 0, 0)
        });
        if (p.NoSpooler > 0)
            texto.Children.Add(new TextBlock
            {
                Text = p.NoSpooler == 1
                    ? "1 trabalho já está na fila do Windows"
                    : $"{p.NoSpooler} trabalhos já estão na fila do Windows",
                FontSize = 11.5,
                Foreground = Lic.Ambar,
                Margin = new(0, 3, 0, 0)
            });

        Grid.SetColumn(texto, 1);
        grid.Children.Add(texto);

        var cartao = Lic.Cartao(grid);
        cartao.Margin = new(0, 8, 0, 0);
        cartao.Cursor = System.Windows.Input.Cursors.Hand;
        // Clicar no cartão também marca a caixa.
        cartao.MouseLeftButtonUp += (_, e) =>
        {
            // A click that lands on the checkbox has already toggled it, so the card does not
            // toggle it a second time.
            if (e.OriginalSource is CheckBox) return;
            // An undetermined (null) state counts as unchecked. The resulting Checked/Unchecked
            // event goes through `Marcar`, as a direct click would.
            caixa.IsChecked = !caixa.IsChecked.GetValueOrDefault();
        };
        // Marked cards get a red border; the others use the normal line color.
        _refresh.Add(() => cartao.BorderBrush = p.Marcado ? Lic.Vermelho : Paint.Line);
        return cartao;
    }

    /// <summary>
    /// The spaces around the text widen the colored badge background beyond the padding.
    /// </summary>
    private static TextBlock Selo(string texto, Brush fundo, Brush cor) => new()
    {
        Text = " " + texto + " ",
        FontSize = 9.5,
        FontWeight = FontWeights.Bold,
        Background = fundo,
        Foreground = cor,
        Padding = new(5, 2, 5, 2),
        Margin = new(9, 1, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    private void Marcar(PedidoNaFila p, bool valor)
    {
        p.Marcado = valor;
        // During a bulk change the refresh is postponed to the single call at the end of
        // `MarcarTodos`.
        if (!_emBloco) Atualizar();
    }

    private void MarcarTodos(bool marcar)
    {
        _emBloco = true;
        // A box already at the target value raises no event, so only the boxes that change call
        // `Marcar`.
        foreach (var c in _caixas) c.IsChecked = marcar;
        _emBloco = false;
        Atualizar();
    }

    private void Atualizar()
    {
        foreach (var r in _refresh) r();
        var marcados = _pedidos.Where(p => p.Marcado).ToList();
        // Counts files, not orders. Two marked orders with 3 and 1 items give "Vão parar 2
        // pedidos, com 4 arquivo(s)."
        var arquivos = marcados.Sum(p => p.Itens.Count);
        // Confirming is impossible with nothing marked. `Confirmar` repeats this check on its own.
        _ok.IsEnabled = marcados.Count > 0;

        if (marcados.Count == 0)
        {
            _resumo.Foreground = Paint.Faint;
            _resumo.Text = "Nenhum pedido marcado.";
            return;
        }
        _resumo.Foreground = Lic.Vermelho;
        _resumo.Text = marcados.Count == 1
            ? $"Vai parar 1 pedido, com {arquivos} arquivo(s)."
            : $"Vão parar {marcados.Count} pedidos, com {arquivos} arquivo(s).";
        if (marcados.Any(p => p.Imprimindo))
            _resumo.Text += "  Um deles está saindo na impressora agora.";
    }

    private void Confirmar()
    {
        var marcados = _pedidos.Where(p => p.Marcado).ToList();
        if (marcados.Count == 0) return;

        // Confirmação antes, com a lista nomeada — cancelar a tiragem de um cliente não tem meia volta.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(marcados.Count == 1 ? "Cancelar este pedido?" : $"Cancelar estes {marcados.Count} pedidos?");
        sb.AppendLine();
        // Lists at most ten titles. With 13 marked, ten lines are followed by "... e mais 3".
        foreach (var p in marcados.Take(10))
            sb.AppendLine("  •  " + p.Titulo + (p.Imprimindo ? "   (saindo agora)" : ""));
        if (marcados.Count > 10) sb.AppendLine($"  ... e mais {marcados.Count - 10}");
        sb.AppendLine();
        // Uses the spooler option as it stands at the moment of confirming, so the message matches
        // what `LimparSpooler` will report.
        sb.AppendLine(LimparSpooler ? "O que ainda não foi enviado não sai, e o que já está na fila do Windows é apagado."
                                    : "O que ainda não foi enviado não sai. O que já está na fila do Windows continua imprimindo.");
        if (marcados.Any(p => p.Imprimindo))
            sb.AppendLine("O que a impressora já puxou para a memória dela sai de qualquer jeito.");

        // The default button is No. Any answer other than Yes returns and leaves the window open
        // with its marks intact.
        if (Aviso.Show(this, sb.ToString().TrimEnd(), "Cancelar impressão",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // Cleared first so `Escolhidos` holds exactly the orders confirmed this time.
        Escolhidos.Clear();
        Escolhidos.AddRange(marcados);
        // Setting a true result closes the modal window, and the caller then reads `Escolhidos`
        // and `LimparSpooler`.
        DialogResult = true;
    }
}
