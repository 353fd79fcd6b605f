/*
 * Shows one sheet at large size in a separate window, with the name and caption on top, navigation
 * at the bottom and a white sheet area filling the rest. The window never loads pages itself. The
 * buttons and the arrow keys only call the two callbacks given to the constructor, and the caller
 * answers by calling Mostrar with the new image, texts and which directions are allowed. Mostrar's
 * enable flags are the only state the buttons and the key handler share.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaroVio.App;

/// <summary>
/// A prévia da folha em tamanho grande, numa janela à parte que fica aberta ao lado da principal.
/// As setas pedem o lado anterior e o próximo à tela principal, que devolve a nova imagem por
/// <see cref="Mostrar"/>.
/// </summary>
public sealed class PreviaAmpliadaWindow : Window
{
    /// <summary>
    /// Uniform keeps the sheet's proportions inside whatever space the window gives it.
    /// </summary>
    private readonly Image _imagem = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// Sits in the same grid cell as the image, and Mostrar makes exactly one of the two visible.
    /// </summary>
    private readonly TextBlock _dica = Lic.Texto("", 14, Paint.Muted, 0);
    private readonly TextBlock _nome = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Paint.Ink, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _pagina = new() { FontSize = 13, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _legenda = new() { FontSize = 12, Foreground = Paint.Muted, TextWrapping = TextWrapping.Wrap };
    private readonly Button _anterior;
    private readonly Button _proximo;

    public PreviaAmpliadaWindow(Action anterior, Action proximo)
    {
        Title = "Prévia ampliada";
        Width = 760;
        // Nearly the full work-area height, never under 500: a 1040 work area gives 960, and a 520
        // one gives 500.
        Height = Math.Max(500, SystemParameters.WorkArea.Height - 80);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Paint.Page;
        FontSize = 13;

        // The buttons only forward to the callbacks; the image changes only when the caller calls
        // Mostrar back.
        _anterior = Lic.Botao("◀  Anterior", null, (_, _) => anterior());
        _proximo = Lic.Botao("Próxima  ▶", null, (_, _) => proximo());

        var raiz = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };

        var topo = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        topo.Children.Add(_nome);
        topo.Children.Add(_legenda);
        DockPanel.SetDock(topo, Dock.Top);
        raiz.Children.Add(topo);

        var baixo = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(_anterior, Dock.Left);
        DockPanel.SetDock(_proximo, Dock.Right);
        _anterior.Margin = new Thickness(0);
        baixo.Children.Add(_anterior);
        baixo.Children.Add(_proximo);
        _pagina.HorizontalAlignment = HorizontalAlignment.Center;
        // Added after the two docked buttons, so it becomes the last child and fills the space
        // between them, centred.
        baixo.Children.Add(_pagina);
        DockPanel.SetDock(baixo, Dock.Bottom);
        raiz.Children.Add(baixo);

        _dica.HorizontalAlignment = HorizontalAlignment.Center;
        _dica.VerticalAlignment = VerticalAlignment.Center;
        var folha = new Grid { Background = Brushes.White };
        folha.Children.Add(_imagem);
        folha.Children.Add(_dica);
        // Added last, so it takes all the space left between the top and bottom panels.
        raiz.Children.Add(new Border { BorderBrush = Paint.Line, BorderThickness = new Thickness(1), Padding = new Thickness(8), Background = Brushes.White, Child = folha });

        Content = raiz;

        // As setas do teclado fazem o mesmo que os botões, e Esc fecha.
        PreviewKeyDown += (_, e) =>
        {
            // Checking IsEnabled makes the keys respect the same limits as the buttons, and
            // Handled stops the focused control from also reacting to the arrow.
            if (e.Key == Key.Left && _anterior.IsEnabled) { anterior(); e.Handled = true; }
            else if (e.Key == Key.Right && _proximo.IsEnabled) { proximo(); e.Handled = true; }
            else if (e.Key == Key.Escape) Close();
        };
    }

    /// <summary>Troca o que está na tela: sem imagem, aparece a dica no lugar da folha.</summary>
    public void Mostrar(ImageSource? imagem, string dica, string nome, string pagina, string legenda, string escala,
        bool podeAnterior, bool podeProximo)
    {
        _imagem.Source = imagem;
        // With no image, the hint takes the sheet's place.
        _imagem.Visibility = imagem is null ? Visibility.Collapsed : Visibility.Visible;
        _dica.Text = dica;
        _dica.Visibility = imagem is null ? Visibility.Visible : Visibility.Collapsed;
        _nome.Text = nome;
        _pagina.Text = pagina;
        // Empty parts are dropped before joining: a caption with no scale shows just the caption,
        // and both present become "caption  ·  scale".
        _legenda.Text = string.Join("  ·  ", new[] { legenda, escala }.Where(t => t.Length > 0));
        _anterior.IsEnabled = podeAnterior;
        _proximo.IsEnabled = podeProximo;
    }
}
