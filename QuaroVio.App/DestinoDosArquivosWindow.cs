/*
 * A modal WPF dialog, built entirely in code, asks where incoming files should go: one of the
 * existing pastas, or a new pasta named in a text box. Montar builds one clickable row per pasta,
 * plus a final "new" row keyed by null, and records each in _linhas. Escolher is the single place
 * a choice is made. Clicks, focus or typing in the name box, and the constructor's initial pick
 * all route through it, and it keeps PastaEscolhida and CriarPastaNova in step and repaints every
 * row. After ShowDialog returns true, the caller reads PastaEscolhida, or NomeDaPastaNova when
 * CriarPastaNova is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaroVio.Core.Models;

namespace QuaroVio.App;

/// Para onde vai cada arquivo que acabou de chegar: uma pasta em aberto, ou
/// uma nova. A pessoa vê o nome do arquivo e escolhe.
public sealed class DestinoDosArquivosWindow : System.Windows.Window
{
    /// A pasta escolhida -- ou null, para criar uma pasta nova.
    public OrderGroup? PastaEscolhida { get; private set; }

    /// O nome digitado. So vale quando PastaEscolhida e null.
    public string NomeDaPastaNova => _nome.Text.Trim();

    /// <summary>
    /// Always the same as PastaEscolhida being null, since Escolher assigns both together.
    /// </summary>
    public bool CriarPastaNova { get; private set; }

    // Linhas da lista (pasta ou pasta nova) e a caixa dela -- para pintar a escolha.
    private readonly List<Linha> _linhas = new();
    /// <summary>
    /// Assigned in the constructor before the first Escolher call, which writes
    /// _caixaDoNome.Visibility, so both fields must exist by then.
    /// </summary>
    private readonly TextBox _nome;
    private readonly Border _caixaDoNome;

    private static readonly SolidColorBrush AzulFundo = new SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 241, 251));
    private static readonly SolidColorBrush AzulLinha = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 219, 245));

    /// Uma pasta da lista (pasta = null é "Criar uma pasta nova").
    private sealed record Linha(OrderGroup? Pasta, Border Caixa, Border Bolinha, Border Miolo);

    public DestinoDosArquivosWindow(
        IReadOnlyList<OrderGroup> pastas,
        Func<OrderGroup, int> contarArquivos,
        IReadOnlyList<string> chegando,
        string nomeSugerido)
    {
        Title = "QuaroVio";
        Width = 470;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Paint.Page;

        // With no pastas, no list or rows are built and _linhas stays empty. The dialog becomes a
        // plain name prompt, with the name box unindented and labelled.
        var semPastas = pastas.Count == 0;

        var conteudo = new StackPanel { Margin = new Thickness(22, 20, 22, 0) };
        conteudo.Children.Add(new TextBlock
        {
            Text = semPastas ? "Qual o nome deste pedido?"
                 : chegando.Count == 1 ? "Onde colocar este arquivo?"
                 : "Onde colocar estes arquivos?",
            FontSize = 16.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Paint.Ink,
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = Resumo(chegando),
            FontSize = 12.5,
            Foreground = Paint.Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 5, 0, 15),
        });

        // The list is capped at 260 px high and scrolls vertically. Rows come in the order given,
        // and the "new pasta" row is always last.
        if (!semPastas)
        {
            var lista = new StackPanel();
            foreach (var pasta in pastas)
                lista.Children.Add(Montar(pasta, contarArquivos(pasta)));
            lista.Children.Add(Montar(null, 0));

            conteudo.Children.Add(new ScrollViewer
            {
                Content = lista,
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                BorderThickness = new Thickness(0),
            });
        }

        // Text is set in the initializer, before the handlers below are attached, so the suggested
        // name fires no TextChanged during construction.
        _nome = new TextBox { Text = nomeSugerido, FontSize = 13.5, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 0) };
        // Both focusing and typing switch the choice to "new pasta", so editing the name can never
        // leave an existing pasta selected.
        _nome.GotKeyboardFocus += (_, _) => Escolher(null);     // digitar o nome é escolher "pasta nova"
        _nome.TextChanged += (_, _) => Escolher(null);

        var blocoDoNome = new StackPanel();
        if (semPastas)
            blocoDoNome.Children.Add(new TextBlock
            {
                Text = "Nome da pasta", FontSize = 12.5, Foreground = Paint.Muted,
                Margin = new Thickness(2, 0, 0, 6),
            });
        blocoDoNome.Children.Add(_nome);
        blocoDoNome.Children.Add(new TextBlock
        {
            Text = "Sugeri pelo nome do arquivo. Pode trocar.",
            FontSize = 11.5, Foreground = Paint.Muted, Margin = new Thickness(2, 6, 0, 0),
        });

        _caixaDoNome = new Border { Child = blocoDoNome, Margin = semPastas ? new Thickness(0, 0, 0, 2) : new Thickness(27, 7, 0, 0) };
        conteudo.Children.Add(_caixaDoNome);

        var raiz = new Grid();
        raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(conteudo, 0);
        raiz.Children.Add(conteudo);

        var rodape = Rodape(semPastas);
        Grid.SetRow(rodape, 1);
        raiz.Children.Add(rodape);

        Content = raiz;

        // Starts on the first pasta marked Ativa, otherwise the first pasta, or null (new pasta)
        // when there are none.
        var inicial = semPastas ? null : pastas.FirstOrDefault(p => p.Ativa) ?? pastas.FirstOrDefault();
        Escolher(inicial);

        Loaded += (_, _) =>
        {
            // Only when the starting choice is the new pasta is the suggested name selected and
            // focused, so typing replaces it at once.
            if (inicial is null)
            {
                _nome.SelectAll();
                _nome.Focus();
            }
        };
    }

    /// <summary>
    /// Shows file names without their folders. For example, ["C:\\in\\a.pdf", "b.pdf"] gives "a.pdf
    /// e b.pdf", five paths give "5 arquivos, a começar por a.pdf", and an empty list gives "".
    /// </summary>
    private static string Resumo(IReadOnlyList<string> chegando)
    {
        static string NomeDoArquivo(string caminho)
        {
            // Accepts both Windows and forward slashes. A path ending in a separator yields "".
            var sep = caminho.LastIndexOfAny(['\\', '/']);
            return sep < 0 ? caminho : caminho[(sep + 1)..];
        }

        return chegando.Count switch
        {
            0 => "",
            1 => NomeDoArquivo(chegando[0]),
            2 => $"{NomeDoArquivo(chegando[0])} e {NomeDoArquivo(chegando[1])}",
            _ => $"{chegando.Count} arquivos, a começar por {NomeDoArquivo(chegando[0])}",
        };
    }

    /// <summary>
    /// Builds the row and also registers it in _linhas as a side effect, so Escolher can repaint it
    /// later.
    /// </summary>
    private Border Montar(OrderGroup? pasta, int arquivos)
    {
        var linha = new Grid { Margin = new Thickness(13, 11, 13, 11) };
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // escolhido: uma bolinha cheia num anel
        var miolo = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = Paint.Blue, Visibility = Visibility.Hidden };
        var bolinha = new Border
        {
            Width = 15, Height = 15, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2), BorderBrush = Paint.Faint,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 11, 0),
            Child = miolo,
        };
        Grid.SetColumn(bolinha, 0);
        linha.Children.Add(bolinha);

        var texto = new TextBlock
        {
            Text = pasta?.Title ?? "Criar uma pasta nova",
            FontSize = 13.5, Foreground = Paint.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(texto, 1);
        linha.Children.Add(texto);

        if (pasta is not null)
        {
            // Count label: 0 gives "vazia", 1 gives "1 arquivo", 7 gives "7 arquivos". The
            // new-pasta row shows no count.
            var quanto = new TextBlock
            {
                Text = arquivos == 1 ? "1 arquivo" : arquivos == 0 ? "vazia" : $"{arquivos} arquivos",
                FontSize = 12, Foreground = Paint.Muted,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
            };
            Grid.SetColumn(quanto, 2);
            linha.Children.Add(quanto);
        }

        // A Transparent rather than null background makes the whole box, gaps included, receive
        // mouse clicks.
        var caixa = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = Paint.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 7),
            Cursor = Cursors.Hand,
            Child = linha,
        };
        _linhas.Add(new Linha(pasta, caixa, bolinha, miolo));

        caixa.MouseLeftButtonUp += (_, _) => Escolher(pasta);
        return caixa;
    }

    /// <summary>
    /// Repaints every row so exactly the one whose Pasta matches by reference looks selected. Null
    /// matches the new-pasta row, and the name box shows only for that choice.
    /// </summary>
    private void Escolher(OrderGroup? pasta)
    {
        CriarPastaNova = pasta is null;
        PastaEscolhida = pasta;

        foreach (var linha in _linhas)
        {
            // Compares by reference, so a distinct OrderGroup instance with equal contents would
            // not be highlighted.
            var escolhida = ReferenceEquals(linha.Pasta, pasta);
            linha.Caixa.Background = escolhida ? AzulFundo : System.Windows.Media.Brushes.Transparent;
            linha.Caixa.BorderBrush = escolhida ? Paint.Blue : Paint.Line;
            linha.Bolinha.BorderBrush = escolhida ? Paint.Blue : Paint.Faint;
            linha.Miolo.Visibility = escolhida ? Visibility.Visible : Visibility.Hidden;
        }

        // Collapsed rather than Hidden frees the name box's space, and SizeToContent shrinks the
        // window to match.
        _caixaDoNome.Visibility = CriarPastaNova ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// primeira is the no-pastas case, where the button reads "Criar e adicionar".
    /// </summary>
    private Border Rodape(bool primeira)
    {
        var botoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(22, 14, 22, 14),
        };

        var cancelar = new Button { Content = "Cancelar", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var adicionar = new Button { Content = primeira ? "Criar e adicionar" : "Adicionar", Padding = new Thickness(18, 6, 18, 6), IsDefault = true };
        adicionar.Click += (_, _) =>
        {
            // A new pasta needs a name after trimming. Spaces alone count as empty, and the dialog
            // stays open with focus back on the box.
            if (CriarPastaNova && NomeDaPastaNova.Length == 0)
            {
                Aviso.Show(this, "Dê um nome para a pasta nova.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                _nome.Focus();
                return;
            }
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            // Cancelar, as IsCancel, closes it without this.
            DialogResult = true;
        };

        botoes.Children.Add(cancelar);
        botoes.Children.Add(adicionar);

        return new Border
        {
            Background = Paint.Soft,
            BorderBrush = Paint.Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 18, 0, 0),
            Child = botoes,
        };
    }
}
