/*
 * Shows a window that fetches a tutorial list through TutorialFeed and lays it out as a category
 * column on the left and a filtered list of cards on the right. CarregarAsync runs when the window
 * loads and again when the refresh button is clicked; it replaces _todos, rebuilds the categories
 * and then the cards, and updates the footer. The cards are rebuilt by Repintar on every keystroke
 * in the search box and on every category click. That filter reads only _todos,
 * _categoriaEscolhida and the search text, so those three fields are the whole view state.
 * Clicking a card or its button opens the tutorial's web address in the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaroVio.Core.Help;

namespace QuaroVio.App;

/// <summary>
/// Os tutoriais, mostrados em cartões separados por categoria, com uma busca.
///
/// Só o texto e a capa são mostrados aqui. O vídeo não é baixado nem embutido, só
/// abre no navegador.
///
/// Se não conseguir buscar a lista, mostra a última que ficou guardada no PC. Se
/// nunca houve lista guardada, explica o que fazer.
/// </summary>
public sealed class TutorialsWindow : Window
{
    private static readonly SolidColorBrush Cabecalho = Paint.Blue;
    /// <summary>
    /// Light blue used for the subtitle under the header. It is static, so every window instance
    /// shares the same brush.
    /// </summary>
    private static readonly SolidColorBrush SobreAzul = new(Color.FromRgb(168, 196, 236));
    private static readonly SolidColorBrush LadoFundo = new(Color.FromRgb(248, 250, 252));

    private readonly string _versao;
    private readonly StackPanel _categorias = new();
    private readonly StackPanel _lista = new();
    private readonly System.Windows.Controls.TextBox _busca;
    private readonly TextBlock _rodape;
    private readonly System.Windows.Controls.Button _atualizar;
    /// <summary>
    /// Replaced as a whole by each load and never edited in place. The category column and the card
    /// filter both read from it.
    /// </summary>
    private List<TutorialItem> _todos = new();
    private string _categoriaEscolhida = "";

    public TutorialsWindow(string versaoDoPrograma)
    {
        // A null version becomes an empty string before it is passed to TutorialFeed.ObterAsync.
        _versao = versaoDoPrograma ?? "";

        Title = "Tutoriais do QuaroVio";
        Width = 1000;
        Height = 650;
        MinWidth = 720;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Paint.Page;

        var casca = new DockPanel();

        // Cabecalho azul.
        var topo = new StackPanel { Margin = new Thickness(20, 14, 20, 15) };
        topo.Children.Add(new TextBlock { Text = "Tutoriais", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        topo.Children.Add(new TextBlock
        {
            Text = "Clique em um tutorial para assistir ao vídeo e ler o passo a passo no navegador.",
            FontSize = 12.5,
            Foreground = SobreAzul,
            Margin = new Thickness(0, 4, 0, 0)
        });
        var cabecalho = new Border { Background = Cabecalho, Child = topo };
        DockPanel.SetDock(cabecalho, Dock.Top);
        casca.Children.Add(cabecalho);

        // Rodape com os botoes e a data da lista.
        _rodape = new TextBlock { FontSize = 12, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _atualizar = new System.Windows.Controls.Button { Content = "Atualizar a lista", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(10, 0, 8, 0) };
        // A forced load. CarregarAsync disables this button while it waits, so it cannot start a
        // second load from here.
        _atualizar.Click += async (_, _) => await CarregarAsync(forcar: true);
        // IsCancel ties this button to the Esc key.
        var fechar = new System.Windows.Controls.Button { Content = "Fechar", Padding = new Thickness(20, 6, 20, 6), IsCancel = true };

        var baixo = new DockPanel { Margin = new Thickness(18, 10, 18, 11) };
        var botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        botoes.Children.Add(_atualizar);
        botoes.Children.Add(fechar);
        DockPanel.SetDock(botoes, Dock.Right);
        baixo.Children.Add(botoes);
        // Added after the buttons so it takes the space left in the DockPanel, which by default
        // fills its last child.
        baixo.Children.Add(_rodape);
        var rodape = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(245, 247, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(223, 228, 235)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = baixo
        };
        DockPanel.SetDock(rodape, Dock.Bottom);
        casca.Children.Add(rodape);

        // Lado esquerdo: as categorias.
        var coluna = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _categorias };
        var ladoEsquerdo = new Border
        {
            Width = 210,
            Background = LadoFundo,
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(0, 12, 0, 12),
            Child = coluna
        };
        DockPanel.SetDock(ladoEsquerdo, Dock.Left);
        casca.Children.Add(ladoEsquerdo);

        // Parte de cima da direita: a pesquisa. Busca o que o cliente descreve.
        _busca = new System.Windows.Controls.TextBox
        {
            Height = 32,
            FontSize = 13,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 211, 221))
        };
        // Each change in the text, including every single keystroke, clears and rebuilds the whole
        // card list.
        _busca.TextChanged += (_, _) => Repintar();

        // Texto guia dentro da caixa, enquanto ela esta vazia.
        var dica = new TextBlock
        {
            Text = "O que você quer fazer? Ex: frente e verso",
            FontSize = 13,
            Foreground = Paint.Faint,
            Margin = new Thickness(10, 0, 0, 12),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        _busca.TextChanged += (_, _) => dica.Visibility = _busca.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The box and the hint sit in the same Grid cell, so the hint is drawn over the box.
        // Because the hint has IsHitTestVisible off, clicks pass through it to the box.
        var areaBusca = new Grid();
        areaBusca.Children.Add(_busca);
        areaBusca.Children.Add(dica);

        var ladoDireito = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };
        DockPanel.SetDock(areaBusca, Dock.Top);
        ladoDireito.Children.Add(areaBusca);

        var listaRolavel = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _lista };
        ladoDireito.Children.Add(listaRolavel);

        // Added last, so the right side fills what the header, footer and left column leave.
        casca.Children.Add(ladoDireito);

        Content = casca;
        // The first load is not forced. The refresh button passes true instead.
        Loaded += async (_, _) => await CarregarAsync(false);
    }

    // ---------------------------------------------------------------------
    // Carregar
    // ---------------------------------------------------------------------

    private async Task CarregarAsync(bool forcar)
    {
        _atualizar.IsEnabled = false;
        _rodape.Text = "Buscando os tutoriais...";
        // Puts a placeholder message in the list while the fetch is awaited.
        _lista.Children.Clear();
        _lista.Children.Add(Recado("Buscando os tutoriais..."));

        // The await resumes on the window's thread through WPF's synchronization context, so the
        // UI can be updated after it.
        var resultado = await TutorialFeed.ObterAsync(_versao, forcar);
        _todos = resultado.Items;

        // Categories are rebuilt because a new list may bring new ones. The chosen category is
        // kept even if the new list lacks it; Repintar then shows "Nenhum tutorial nesta
        // categoria".
        MontarCategorias();
        Repintar();

        // Footer text depends on the result. With no items it gives the connection advice. With
        // DoSite true it reports a fresh list. Otherwise it gives the saved time if Quando has
        // one, converted to local time with the short "g" format, or a generic cached message.
        _rodape.Text = resultado.Items.Count == 0
            ? "Não consegui buscar a lista e ainda não há nenhuma guardada. Confira a internet e clique em Atualizar."
            : resultado.DoSite
                ? "Lista atualizada agora."
                : resultado.Quando is { } quando
                    ? $"Mostrando a lista guardada em {quando.ToLocalTime():g}."
                    : "Mostrando a lista guardada neste computador.";

        _atualizar.IsEnabled = true;
    }

    private void MontarCategorias()
    {
        _categorias.Children.Clear();
        _categorias.Children.Add(new TextBlock
        {
            Text = "CATEGORIAS",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = Paint.Faint,
            Margin = new Thickness(18, 4, 18, 8)
        });
        _categorias.Children.Add(ItemDeCategoria("Todos", ""));

        var nomes = new List<string>();
        foreach (var t in _todos)
        {
            var n = t.CategoryOrOther;
            if (!nomes.Contains(n)) nomes.Add(n);
        }
        foreach (var n in nomes)
            _categorias.Children.Add(ItemDeCategoria(n, n));
    }

    private UIElement ItemDeCategoria(string rotulo, string valor)
    {
        // An entry is drawn highlighted, with a blue left bar, white background and semibold text,
        // when its value equals the current choice.
        bool marcada = _categoriaEscolhida == valor;
        var texto = new TextBlock
        {
            Text = rotulo,
            FontSize = 13,
            Foreground = marcada ? Paint.Blue : Paint.Ink,
            FontWeight = marcada ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(15, 9, 14, 9)
        };
        var caixa = new Border
        {
            Background = marcada ? Brushes.White : Brushes.Transparent,
            BorderBrush = marcada ? Paint.Blue : Brushes.Transparent,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Cursor = Cursors.Hand,
            Child = texto
        };
        // The click stores the choice and then rebuilds the whole column, so the highlight moves
        // to this entry. After that it rebuilds the cards for the new filter.
        caixa.MouseLeftButtonUp += (_, _) =>
        {
            _categoriaEscolhida = valor;
            MontarCategorias();
            Repintar();
        };
        return caixa;
    }

    // ---------------------------------------------------------------------
    // Os cartoes
    // ---------------------------------------------------------------------

    private void Repintar()
    {
        _lista.Children.Clear();
        // The search text is trimmed and lowercased. It is matched as one substring, so "frente
        // verso" does not match a title containing "frente e verso".
        var procura = _busca.Text.Trim().ToLowerInvariant();

        // The category test and the text test must both pass. The text test checks Title and
        // Summary only, using lowercase invariant comparison on both sides.
        var visiveis = _todos.Where(t =>
            (_categoriaEscolhida.Length == 0 || t.CategoryOrOther == _categoriaEscolhida) &&
            (procura.Length == 0
             || t.Title.ToLowerInvariant().Contains(procura)
             || t.Summary.ToLowerInvariant().Contains(procura))).ToList();

        // Checked before the filtered count so that an empty list gets its own message instead of
        // the no-results one.
        if (_todos.Count == 0)
        {
            _lista.Children.Add(Recado("Nenhum tutorial por enquanto. Clique em \"Atualizar a lista\" quando estiver com internet."));
            return;
        }
        if (visiveis.Count == 0)
        {
            // When a search is typed the message blames the words, even if the category also
            // excludes everything.
            _lista.Children.Add(Recado(procura.Length > 0
                ? "Nenhum tutorial com essas palavras."
                : "Nenhum tutorial nesta categoria."));
            return;
        }
        foreach (var t in visiveis)
            _lista.Children.Add(Cartao(t));
    }

    private UIElement Cartao(TutorialItem t)
    {
        var linha = new Grid { Margin = new Thickness(11) };
        // Three columns: the cover at its natural size, the text taking the remaining width, and
        // the button at its natural size.
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var capa = Capa(t);
        Grid.SetColumn(capa, 0);
        linha.Children.Add(capa);

        var textos = new StackPanel { Margin = new Thickness(13, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(new TextBlock
        {
            Text = t.Title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // The summary line is left out when empty, so title-only cards have no blank gap.
        if (t.Summary.Length > 0)
            textos.Children.Add(new TextBlock
            {
                Text = t.Summary,
                FontSize = 12,
                Foreground = Paint.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
        Grid.SetColumn(textos, 1);
        linha.Children.Add(textos);

        var abrir = new System.Windows.Controls.Button
        {
            Content = t.HasVideo ? "Assistir" : "Ler",
            Padding = new Thickness(16, 6, 16, 6),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = t.HasVideo ? FontWeights.SemiBold : FontWeights.Normal
        };
        // So o tutorial com video fica em azul. Assim o cliente ve de cara quais tem video.
        if (t.HasVideo) abrir.Style = (Style)TryFindResource("PrimaryButton");
        // Both the button and the whole card route to Abrir with the same item.
        abrir.Click += (_, _) => Abrir(t);
        Grid.SetColumn(abrir, 2);
        linha.Children.Add(abrir);

        var cartao = new Border
        {
            Background = Brushes.White,
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 0, 9),
            Cursor = Cursors.Hand,
            Child = linha
        };
        // O cartao inteiro abre o tutorial.
        cartao.MouseLeftButtonUp += (_, _) => Abrir(t);
        return cartao;
    }

    private UIElement Capa(TutorialItem t)
    {
        // The frame is fixed at 118 by 66. ClipToBounds crops the UniformToFill image to the
        // rounded frame.
        var moldura = new Border
        {
            Width = 118,
            Height = 66,
            CornerRadius = new CornerRadius(5),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(35, 45, 58)),
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(1)
        };

        if (!t.HasVideo)
        {
            // Tutorial so de texto. Nao tem capa, entao mostra um bloco em vez de imagem quebrada.
            moldura.Background = new SolidColorBrush(Color.FromRgb(238, 242, 247));
            moldura.Child = new TextBlock
            {
                Text = "só texto",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Paint.Faint,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return moldura;
        }

        var pilha = new Grid();
        // Only a non-empty absolute address is loaded. Relative or malformed values skip the image
        // and keep the dark background.
        if (t.Cover.Length > 0 && Uri.TryCreate(t.Cover, UriKind.Absolute, out var endereco))
        {
            try
            {
                var imagem = new BitmapImage();
                imagem.BeginInit();
                imagem.UriSource = endereco;
                // OnLoad together with IgnoreImageCache makes the bitmap take its data when
                // loading and skip WPF's shared image cache.
                imagem.CacheOption = BitmapCacheOption.OnLoad;
                imagem.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Reduz na hora de abrir, pra nao guardar a imagem em tamanho grande a toa.
                imagem.DecodePixelWidth = 236;
                // The try covers errors raised while setting up the bitmap. When that fails, no
                // Image element is added.
                imagem.EndInit();
                pilha.Children.Add(new System.Windows.Controls.Image
                {
                    Source = imagem,
                    Stretch = Stretch.UniformToFill
                });
            }
            catch { /* Sem capa, segue o fundo escuro. O cartao continua usavel. */ }
        }

        // Se ainda nao carregou, fica o fundo escuro com a setinha. Assim parece capa de video e nunca quebra.
        pilha.Children.Add(new TextBlock
        {
            Text = "▶",
            FontSize = 20,
            Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.75,
                Color = Colors.Black
            }
        });

        // The duration badge appears only when Duration has text, which is shown exactly as
        // received, in the bottom-right corner.
        if (t.Duration.Length > 0)
        {
            pilha.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 1, 4, 1),
                Margin = new Thickness(0, 0, 4, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = new TextBlock
                {
                    Text = t.Duration,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            });
        }

        moldura.Child = pilha;
        return moldura;
    }

    /// <summary>
    /// Builds the muted, wrapping message used for loading, empty and no-results states in the card
    /// list.
    /// </summary>
    private UIElement Recado(string texto)
    {
        return new TextBlock
        {
            Text = texto,
            FontSize = 13,
            Foreground = Paint.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 22, 2, 0)
        };
    }

    private void Abrir(TutorialItem t)
    {
        // Items with no address, a non-absolute address or a scheme other than http or https are
        // ignored without any message. For example, a file: or mailto: address does nothing.
        if (t.Url.Length == 0) return;
        if (!Uri.TryCreate(t.Url, UriKind.Absolute, out var endereco)
            || (endereco.Scheme != Uri.UriSchemeHttp && endereco.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            // UseShellExecute makes the operating system open the address with its default handler
            // instead of treating it as a program to run.
            Process.Start(new ProcessStartInfo(endereco.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure to start the browser is shown as a warning with the exception message.
            // The window stays open.
            Aviso.Show("Não consegui abrir o navegador:\n\n" + ex.Message, "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
