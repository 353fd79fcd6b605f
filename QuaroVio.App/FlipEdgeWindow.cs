/*
 * A modal dialog lets the user choose which paper edge a two-sided sheet flips on, limited by the
 * permission flags passed in, and shows a rendered back side for one chosen file. The constructor
 * builds the layout and then calls Marcar and Desenhar once. Clicking a card goes through
 * Escolher, which updates Edge and repeats both calls. Desenhar renders on a worker thread and
 * shares _cts across calls, so only the newest request may change the preview image or message.
 * The caller reads Edge after one of the two buttons sets DialogResult.
 */
using Microsoft.Win32;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Users;
using System.IO;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace QuaroVio.App;

// Pergunta para qual lado a máquina vira uma folha impressa dos dois lados e mostra como o verso vai sair.
public sealed class FlipEdgeWindow : Window
{
    private static readonly SolidColorBrush Tinta = new(Color.FromRgb(31, 42, 68));
    private static readonly SolidColorBrush CinzaLinha = new(Color.FromRgb(200, 206, 218));
    private static readonly SolidColorBrush CinzaTexto = new(Color.FromRgb(180, 188, 203));
    private static readonly SolidColorBrush FundoFolha = new(Color.FromRgb(255, 255, 255));

    /// <summary>
    /// Vertical stands for the long-edge card and Horizontal for the short-edge card everywhere in
    /// the class; the constructor always assigns this before anything reads it.
    /// </summary>
    public Duplex Edge { get; private set; } = Duplex.Vertical;

    private readonly IReadOnlyList<DocumentItem> _itens;
    private readonly SheetPreviewService _servico;
    private readonly bool _podeMaior;
    private readonly bool _podeMenor;
    private readonly Border _cartaoMaior;
    private readonly Border _cartaoMenor;
    private readonly System.Windows.Controls.Image _imgPrevia;
    private readonly TextBlock _aviso;
    /// <summary>
    /// Null when there are zero or one items; Escolhido then falls back to index 0.
    /// </summary>
    private readonly ComboBox? _qualArquivo;
    private readonly Button _abrir;
    /// <summary>
    /// Token source of the newest Desenhar call, replaced on each call so that older renders can
    /// detect they are stale by comparing against it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Guards the ComboBox handler so Desenhar only runs after the constructor has created the
    /// preview controls it writes to.
    /// </summary>
    private bool _pronto;

    public FlipEdgeWindow(IReadOnlyList<DocumentItem> itens, Duplex atual, UserPermissions direitos, SheetPreviewService previa)
    {
        _itens = itens;
        _servico = previa;
        _podeMaior = direitos.Sides.LongEdge;
        _podeMenor = direitos.Sides.ShortEdge;
        // The requested edge is kept only when it is Horizontal and the short edge is allowed;
        // otherwise the long edge is used if allowed, else Horizontal. Example: atual Horizontal
        // with only LongEdge allowed gives Vertical, and with neither allowed it gives Horizontal.
        Edge = atual == Duplex.Horizontal && _podeMenor
            ? Duplex.Horizontal
            : _podeMaior ? Duplex.Vertical : Duplex.Horizontal;

        Lic.Janela(this, "Como a folha vira", 640);
        WindowStyle = WindowStyle.SingleBorderWindow;

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };

        raiz.Children.Add(Lic.Titulo("Como a folha vira"));
        raiz.Children.Add(Lic.Texto(TextoDeAbertura(), 13));

        _cartaoMaior = Cartao("Lado maior", "Vira como um livro, pela lateral.",
            "Apostila, contrato, prova, trabalho escolar.", bordaMaior: true);
        _cartaoMenor = Cartao("Lado menor", "Vira pela lateral curta.",
            "Calendário, receituário, bloco de anotação, espiral no lado curto.", bordaMaior: false);
        var cartoes = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        cartoes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cartoes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_cartaoMaior, 0);
        Grid.SetColumn(_cartaoMenor, 1);
        cartoes.Children.Add(_cartaoMaior);
        cartoes.Children.Add(_cartaoMenor);
        raiz.Children.Add(cartoes);
        // A disabled card receives no mouse clicks, and Escolher also rejects an edge that is not
        // permitted.
        if (!_podeMaior) Apagar(_cartaoMaior);
        if (!_podeMenor) Apagar(_cartaoMenor);

        raiz.Children.Add(Lic.Rotulo("O VERSO DESTE ARQUIVO, COMO VAI SAIR"));

        var barra = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
        // O verso depende de qual arquivo está escolhido, então escolher um aqui redesenha na hora; sem mudar a escolha da lista.
        if (_itens.Count > 1)
        {
            _qualArquivo = new ComboBox { Height = 30, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center,
                ItemsSource = _itens.Select(i => i.FileName).ToList(), SelectedIndex = 0 };
            _qualArquivo.SelectionChanged += (_, _) => { if (_pronto) Desenhar(); };
        }
        _abrir = Lic.Botao("Abrir o arquivo", null, (_, _) => AbrirNoLeitor());
        _abrir.Margin = new Thickness(8, 0, 0, 0);
        _abrir.MinHeight = 30;
        _abrir.Padding = new Thickness(12, 4, 12, 4);
        DockPanel.SetDock(_abrir, Dock.Right);
        barra.Children.Add(_abrir);
        // The ComboBox or label is added after the right-docked button, so LastChildFill gives it
        // the remaining width.
        if (_qualArquivo != null)
            barra.Children.Add(_qualArquivo);
        else
            barra.Children.Add(new TextBlock
            {
                Text = _itens.Count == 1 ? _itens[0].FileName : "nenhum arquivo selecionado",
                FontSize = 12.5, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        raiz.Children.Add(barra);

        // The image and the message share one Grid cell; SemPrevia and a successful render switch
        // which of them is visible.
        _imgPrevia = new System.Windows.Controls.Image { MaxHeight = 210, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        _aviso = new TextBlock { FontSize = 12, Foreground = Paint.Muted, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 26, 0, 26), Text = "montando a folha..." };
        var areaDaPrevia = new Grid { MinHeight = 120 };
        areaDaPrevia.Children.Add(_aviso);
        areaDaPrevia.Children.Add(_imgPrevia);
        raiz.Children.Add(Lic.Cartao(areaDaPrevia, false));

        var barraBotoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        barraBotoes.Children.Add(Lic.Botao("Cancelar", null, (_, _) => { DialogResult = false; Close(); }));
        barraBotoes.Children.Add(Lic.Botao("Usar este lado", "AccentButton", (_, _) => { DialogResult = true; Close(); }));
        raiz.Children.Add(barraBotoes);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760, Content = raiz };

        // Marcar and Desenhar need the cards and preview controls built above, so they run only at
        // the end.
        _pronto = true;
        Marcar();
        Desenhar();
        // Closing cancels any render still in flight, and its result is then discarded.
        Closed += (_, _) => _cts?.Cancel();
    }

    private string TextoDeAbertura() =>
        _itens.Count > 1
            ? $"Vale para os {_itens.Count} arquivos selecionados. É por qual lado do papel a máquina vira " +
              "a folha, e isso muda a posição do verso."
            : "É por qual lado do papel a máquina vira a folha, e isso muda a posição do verso.";

    /// <summary>
    /// Builds one clickable option card. bordaMaior selects the illustration orientation, the side
    /// margin that leaves a 6-unit gap between the two columns, and the Duplex value that the click
    /// passes to Escolher.
    /// </summary>
    private Border Cartao(string titulo, string comoVira, string exemplos, bool bordaMaior)
    {
        var conteudo = new StackPanel();
        conteudo.Children.Add(new TextBlock { Text = titulo, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Lic.AzulEscuro, Margin = new Thickness(0, 0, 0, 2) });
        conteudo.Children.Add(new TextBlock { Text = comoVira, FontSize = 12.5, Foreground = Tinta, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        conteudo.Children.Add(Ilustracao(bordaMaior));
        conteudo.Children.Add(new TextBlock { Text = exemplos, FontSize = 11.5, Foreground = Paint.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        var cartao = new Border
        {
            BorderBrush = Paint.Line, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10),
            Background = System.Windows.Media.Brushes.White, Padding = new Thickness(14), Child = conteudo,
            Margin = new Thickness(bordaMaior ? 0 : 6, 0, bordaMaior ? 6 : 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
        };
        var lado = bordaMaior ? Duplex.Vertical : Duplex.Horizontal;
        cartao.MouseLeftButtonUp += (_, _) => Escolher(lado);
        return cartao;
    }

    private void Escolher(Duplex lado)
    {
        // Permission checks come first; a click on the edge already chosen is then ignored so it
        // does not restart the render.
        if (lado == Duplex.Vertical && !_podeMaior) return;
        if (lado == Duplex.Horizontal && !_podeMenor) return;
        if (Edge == lado) return;
        Edge = lado;
        Marcar();
        Desenhar();
    }

    private void Marcar()
    {
        // Edge only ever holds Vertical or Horizontal here, so exactly one card is painted orange.
        Pintar(_cartaoMaior, Edge == Duplex.Vertical);
        Pintar(_cartaoMenor, Edge == Duplex.Horizontal);
    }

    private static void Pintar(Border cartao, bool escolhido)
    {
        cartao.BorderBrush = escolhido ? Lic.Laranja : Paint.Line;
        cartao.Background = escolhido ? Lic.FundoLaranja : System.Windows.Media.Brushes.White;
    }

    private static void Apagar(Border cartao)
    {
        cartao.IsEnabled = false;
        cartao.Opacity = 0.45;
        cartao.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    private static UIElement Ilustracao(bool bordaMaior)
    {
        var linha = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Height = 104 };
        linha.Children.Add(Folha("frente", bordaMaior));
        linha.Children.Add(Seta());
        linha.Children.Add(Folha("verso", bordaMaior));
        return linha;
    }

    private static UIElement Folha(string legenda, bool emPe)
    {
        // emPe true draws a portrait 58x80 sheet with four text lines, and false draws a landscape
        // 80x58 sheet with three.
        var largura = emPe ? 58 : 80;
        var altura = emPe ? 80 : 58;
        var folha = new StackPanel { Margin = new Thickness(8, 7, 8, 7) };
        folha.Children.Add(new Border { Height = 8, Background = Lic.AzulEscuro, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 0, 0, 7) });
        var linhas = emPe ? 4 : 3;
        for (var i = 0; i < linhas; i++)
            folha.Children.Add(new Border { Height = 3, Background = CinzaTexto, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 0, i == linhas - 1 ? 22 : 0, 5) });
        var papel = new Border { Width = largura, Height = altura, Background = FundoFolha, BorderBrush = CinzaLinha, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Child = folha };
        // A 3-wide orange strip is laid over the left edge of every sheet, in both orientations.
        var gancho = new Rectangle { Fill = Lic.Laranja, RadiusX = 1, RadiusY = 1, Width = 3, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(1) };
        var desenho = new Grid { Width = largura, Height = altura };
        desenho.Children.Add(papel);
        desenho.Children.Add(gancho);
        var coluna = new StackPanel { Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Top };
        coluna.Children.Add(desenho);
        coluna.Children.Add(new TextBlock { Text = legenda, FontSize = 10.5, Foreground = Paint.Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        return coluna;
    }

    private static UIElement Seta()
    {
        var traco = new System.Windows.Shapes.Path
        {
            Stroke = Lic.Laranja,
            StrokeThickness = 1.6,
            Data = Geometry.Parse("M 1,20 C 5,4 23,4 27,18 M 27,18 L 22,13 M 27,18 L 30,11"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(2, 18, 2, 0),
        };
        var coluna = new Grid { Width = 34 };
        coluna.Children.Add(traco);
        return coluna;
    }

    private DocumentItem? Escolhido()
    {
        if (_itens.Count == 0) return null;
        var indice = _qualArquivo?.SelectedIndex ?? 0;
        // Falls back to the first item when the ComboBox has no selection (index -1); the method
        // returns null only for an empty list.
        return indice >= 0 && indice < _itens.Count ? _itens[indice] : _itens[0];
    }

    private async void Desenhar()
    {
        // Cancels the previous render first, so a late result from it cannot overwrite this call's
        // message.
        _cts?.Cancel();
        var item = Escolhido();

        // The open button follows the chosen file and is disabled when that path does not exist on
        // disk.
        if (_abrir != null) _abrir.IsEnabled = item != null && File.Exists(item.FilePath);

        if (item is null)
        {
            SemPrevia("nenhum arquivo selecionado");
            return;
        }
        if (_servico is null)
        {
            SemPrevia("prévia indisponível");
            return;
        }
        // Files still awaiting or being processed are not rendered.
        if (item.Status is ItemStatus.Awaiting or ItemStatus.Processing)
        {
            SemPrevia("o arquivo ainda está sendo lido; o desenho acima já mostra a diferença");
            return;
        }

        // The chosen edge is written to the object returned by Settings.Clone() and passed on
        // through CloneForPreview, not to item.Settings. Saddle-stitch booklets take the edge in
        // BookletDuplex, and other layouts take it in Duplex.
        var configuracao = item.Settings.Clone();
        if (configuracao.Imposition == ImpositionMode.SaddleStitchBooklet)
            configuracao.BookletDuplex = Edge;
        else
            configuracao.Duplex = Edge;

        var copia = item.CloneForPreview(configuracao);
        // The local cts is captured by the lambda and compared with the field afterwards, which
        // tells whether a newer request has started.
        var cts = new CancellationTokenSource();
        _cts = cts;
        var servico = _servico;
        SemPrevia("montando a folha...");

        try
        {
            // Runs on a worker thread. When CountSides is below 2 the result is null; otherwise
            // Render is called with 1 and 520. Passing the token to Task.Run also skips the work
            // if it is cancelled before it starts.
            var previa = await Task.Run(() => servico.CountSides(copia) < 2
                ? null
                : servico.Render(copia, 1, 520, cts.Token), cts.Token);

            if (cts.Token.IsCancellationRequested || !ReferenceEquals(_cts, cts)) return;   // outra escolha já venceu este lado
            if (previa is null)
            {
                // A single-page file gets its own message, and any other null result gets the
                // generic one.
                SemPrevia(item.PageCount == 1
                    ? "este arquivo tem uma página só, então não há verso para mostrar"
                    : "sem prévia para este arquivo; o desenho acima já mostra a diferença");
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad makes EndInit read the whole PNG right away, so the MemoryStream is not
            // needed afterwards. Freeze makes the bitmap immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(previa.Png);
            bitmap.EndInit();
            bitmap.Freeze();
            _imgPrevia.Source = bitmap;
            _imgPrevia.Visibility = Visibility.Visible;
            _aviso.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) { /* outra escolha venceu */ }
        catch (Exception ex)
        {
            // A failure is dropped like a result once another request has taken over.
            if (!cts.Token.IsCancellationRequested && ReferenceEquals(_cts, cts))
                SemPrevia("falha na prévia: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the image and shows the message in its place; this covers every outcome without an
    /// image, including the in-progress state.
    /// </summary>
    private void SemPrevia(string texto)
    {
        _imgPrevia.Source = null;
        _imgPrevia.Visibility = Visibility.Collapsed;
        _aviso.Visibility = Visibility.Visible;
        _aviso.Text = texto;
    }

    /// <summary>
    /// Opens the chosen file, or the only item, with its default program; a failure is shown in a
    /// warning box instead of being thrown.
    /// </summary>
    private void AbrirNoLeitor()
    {
        var item = Escolhido();
        if (item is null) return;
        try
        {
            // UseShellExecute must be true to open a document path through its associated program,
            // because .NET Core defaults it to false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Aviso.Show(this, "Não consegui abrir o arquivo:\n\n" + ex.Message, "Abrir o arquivo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
