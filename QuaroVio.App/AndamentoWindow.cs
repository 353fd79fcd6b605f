/*
 * Shows, for each printer, the files being followed and how far each has got, rebuilt from the
 * snapshot that the main screen passes to Mostrar at every reading. The constructor builds the
 * parts that stay fixed: the summary, the two checkboxes, the footer with Close and a scrolling
 * list. Mostrar clears that list and refills it with one card per printer from Cartao. Each card
 * holds a row per file from Linha and an address row from Endereco. The address text boxes are
 * kept in _enderecos and moved into each new card, and a typed address leaves only through the
 * guardarEndereco callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

/// <summary>
/// O andamento das impressões: cada impressora com os seus arquivos, o que já saiu e o que falta.
/// A tela principal manda a leitura nova por <see cref="Mostrar"/>; as duas opções e o endereço
/// digitado de cada impressora voltam a ela pelas chamadas que ela entrega.
/// </summary>
public sealed class AndamentoWindow : Window
{
    /// <summary>
    /// Callback that gives the saved address for a printer name, or null. Endereco calls it only
    /// when it first creates that printer's text box, so later redraws do not read it again.
    /// </summary>
    private readonly Func<string, string?> _enderecoDe;
    /// <summary>
    /// Called by each card's Guardar button with the printer name and the text typed at that
    /// moment; the window keeps no address of its own.
    /// </summary>
    private readonly Action<string, string> _guardarEndereco;
    /// <summary>
    /// Kept as a field because Mostrar reads whether it is checked on every redraw, and its own
    /// click handler starts a redraw.
    /// </summary>
    private readonly CheckBox _esconder;
    private readonly TextBlock _resumo = Lic.Texto("", 13, Paint.Muted, 4);
    private readonly StackPanel _lista = new();
    // A caixa do endereço de cada impressora é a mesma entre uma leitura e outra, para a leitura
    // de 5 em 5 segundos não apagar o que o usuário está digitando.
    private readonly Dictionary<string, TextBox> _enderecos = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// The last snapshot passed to Mostrar, or null before the first call. The hide checkbox
    /// redraws from it without waiting for the next reading.
    /// </summary>
    private VistaDoAndamento? _vista;

    public AndamentoWindow(bool abreSozinho, bool ocultaFinalizadas, Action<bool> mudouAbrir, Action<bool> mudouEsconder,
        Func<string, string?> enderecoDe, Action<string, string> guardarEndereco)
    {
        _enderecoDe = enderecoDe;
        _guardarEndereco = guardarEndereco;
        Title = "Andamento das impressões";
        Width = 720;
        // The height is capped at 720 and at the work area minus 60, so a work area of 700 gives a
        // window of 640.
        Height = Math.Min(720, SystemParameters.WorkArea.Height - 60);
        MinWidth = 520;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Paint.Page;
        FontSize = 13;

        var abrir = new CheckBox { Content = "Abrir esta janela sozinha quando uma impressão começar", IsChecked = abreSozinho, Margin = new Thickness(0, 6, 0, 0) };
        // Only reports the choice through the callback; this window does not act on it.
        abrir.Click += (_, _) => mudouAbrir(abrir.IsChecked == true);
        _esconder = new CheckBox { Content = "Esconder os arquivos que já terminaram", IsChecked = ocultaFinalizadas, Margin = new Thickness(0, 6, 0, 0) };
        // Reports the new choice and redraws at once from the stored snapshot; if no snapshot has
        // arrived yet, nothing is redrawn.
        _esconder.Click += (_, _) =>
        {
            mudouEsconder(_esconder.IsChecked == true);
            if (_vista is not null) Mostrar(_vista);
        };

        var topo = new StackPanel { Margin = new Thickness(24, 18, 24, 8) };
        topo.Children.Add(Lic.Titulo("Andamento das impressões"));
        topo.Children.Add(_resumo);
        topo.Children.Add(abrir);
        topo.Children.Add(_esconder);

        var rodape = Lic.Rodape(Lic.Botao("Fechar", null, (_, _) => Close()));
        rodape.Margin = new Thickness(24, 8, 24, 16);

        var raiz = new DockPanel();
        DockPanel.SetDock(topo, Dock.Top);
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(topo);
        raiz.Children.Add(rodape);
        _lista.Margin = new Thickness(24, 0, 24, 0);
        // The ScrollViewer is added last, so the DockPanel gives it all the space left between the
        // top and the footer.
        raiz.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _lista });
        Content = raiz;
    }

    /// <summary>Redesenha a janela com a leitura dada.</summary>
    public void Mostrar(VistaDoAndamento vista)
    {
        // Stored before the focus check, so a snapshot that is skipped here is still the one the
        // checkbox redraws from later.
        _vista = vista;
        // Enquanto o usuário digita um endereço a tela fica como está; a leitura seguinte redesenha.
        if (_enderecos.Values.Any(c => c.IsKeyboardFocused)) return;
        var esconder = _esconder.IsChecked == true;

        // With zero files only the fixed sentence appears. Otherwise the copies and pages parts
        // are added only when they are above zero. For example, 3 of 5 out with 4 copies left
        // gives "3 de 5 arquivo(s) já saíram  ·  faltam ~4 cópia(s)  ·  lido às 14:05:09".
        _resumo.Text = vista.Arquivos == 0
            ? "Nenhuma impressão acompanhada ainda."
            : $"{vista.JaSairam} de {vista.Arquivos} arquivo(s) já saíram" +
              (vista.CopiasFaltam > 0 ? $"  ·  faltam ~{vista.CopiasFaltam} cópia(s)" : "") +
              (vista.PaginasFaltam > 0 ? $"  ·  ~{vista.PaginasFaltam} página(s)" : "") +
              $"  ·  lido às {vista.Lido:HH:mm:ss}";

        // The whole list is rebuilt each time. The address boxes survive only because Endereco
        // takes each one out of its old card before placing it in the new one.
        _lista.Children.Clear();
        foreach (var impressora in vista.Impressoras)
        {
            // When hiding is on, only files that are NaFila or Imprimindo stay; Saiu, NaoSaiu and
            // any other state are dropped. When hiding is off, every file passes.
            var arquivos = impressora.Arquivos.Where(a => !esconder || a.Estado is EstadoDoArquivo.NaFila or EstadoDoArquivo.Imprimindo).ToList();
            // Uma impressora sem nada para mostrar some junto com os arquivos escondidos.
            if (arquivos.Count == 0 && esconder) continue;
            // When hiding is off, a printer with no files still gets a card, so its address can
            // still be typed.
            _lista.Children.Add(Cartao(impressora, arquivos));
        }
        // The placeholder appears only when no card was added. With hiding on and files counted,
        // it says everything has finished; in every other case it says nothing is printing.
        if (_lista.Children.Count == 0)
            _lista.Children.Add(Lic.Cartao(Lic.Texto(esconder && vista.Arquivos > 0 ? "Tudo o que foi mandado já terminou." : "Nada sendo impresso agora.", 13, Paint.Muted, 0)));
    }

    /// <summary>
    /// Builds one printer card from top to bottom: the name, the connection line, a red banner when
    /// there is a problem, the file rows, then the address row. A problem also turns the card
    /// border red.
    /// </summary>
    private Border Cartao(VistaDaImpressora impressora, List<VistaDoArquivo> arquivos)
    {
        var pilha = new StackPanel();
        pilha.Children.Add(new TextBlock { Text = impressora.Nome, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Paint.Ink, TextTrimming = TextTrimming.CharacterEllipsis });

        // A network printer shows "Rede", then " · " and the address when one is known, then "
        // (WSD)" when Wsd is set. USB and any other type get a fixed text.
        var ligacao = impressora.Tipo switch
        {
            TipoDeLigacao.Rede => "Rede" + (string.IsNullOrWhiteSpace(impressora.Endereco) ? "" : " · " + impressora.Endereco) + (impressora.Wsd ? " (WSD)" : ""),
            TipoDeLigacao.Usb => "USB: conta só pela fila do Windows",
            _ => "Fila do Windows",
        };
        // The counter is added only when it has a value; EmFolhas picks whether its unit reads as
        // sheets or as sides.
        if (impressora.Contador is { } contador)
            ligacao += $"  ·  contador {contador} ({(impressora.EmFolhas ? "folhas" : "lados")})";
        pilha.Children.Add(Lic.Texto(ligacao, 12, Paint.Muted, 4));

        // An empty Problem means no banner and a normal border.
        if (impressora.Problema.Length > 0)
            pilha.Children.Add(new TextBlock
            {
                Text = "Impressora parada: " + impressora.Problema, Foreground = Lic.Vermelho, Background = Lic.FundoVermelho,
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 2, 0, 6)
            });

        foreach (var arquivo in arquivos)
            pilha.Children.Add(Linha(arquivo));

        pilha.Children.Add(Endereco(impressora.Nome));

        var cartao = Lic.Cartao(pilha);
        if (impressora.Problema.Length > 0) cartao.BorderBrush = Lic.Vermelho;
        return cartao;
    }

    /// <summary>
    /// Lays out one file row as a two-column grid. The name and the count text fill the first
    /// column, and the status badge sits at the right in a column sized to its text.
    /// </summary>
    private static Grid Linha(VistaDoArquivo arquivo)
    {
        // Any state other than the three named here shows "Na fila" in blue. Saiu adds the time
        // only when SaiuEm has a value.
        var (estado, cor) = arquivo.Estado switch
        {
            EstadoDoArquivo.Imprimindo => ("Imprimindo", Lic.Ambar),
            EstadoDoArquivo.Saiu => ("Saiu" + (arquivo.SaiuEm is { } em ? $" às {em:HH:mm}" : ""), Lic.Verde),
            EstadoDoArquivo.NaoSaiu => ("Não saiu", Lic.Vermelho),
            _ => ("Na fila", Paint.Blue),
        };
        // The current file that has not yet come out reads "Saindo agora" but keeps its state's
        // colour. For example, Atual with NaFila shows "Saindo agora" in blue.
        if (arquivo.Atual && arquivo.Estado != EstadoDoArquivo.Saiu) estado = "Saindo agora";

        var conta = $"{arquivo.CopiasFeitas} de {arquivo.Copias} cópia(s)";
        // Faltam 12 with Total 40 adds "faltam ~12 de 40"; a null or zero Faltam adds nothing.
        if (arquivo.Faltam is { } faltam && faltam > 0) conta += $"  ·  faltam ~{faltam} de {arquivo.Total}";
        if (arquivo.Motivo.Length > 0) conta += "  ·  " + arquivo.Motivo;

        var linha = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        linha.ColumnDefinitions.Add(new ColumnDefinition());
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texto = new StackPanel();
        texto.Children.Add(new TextBlock { Text = arquivo.Nome, FontSize = 13, Foreground = Paint.Ink, FontWeight = arquivo.Atual ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis });
        texto.Children.Add(new TextBlock { Text = conta, FontSize = 11.5, Foreground = Paint.Muted, TextWrapping = TextWrapping.Wrap });
        linha.Children.Add(texto);
        var selo = new TextBlock { Text = estado, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = cor, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(selo, 1);
        linha.Children.Add(selo);
        return linha;
    }

    /// <summary>O endereço de rede da impressora, quando a descoberta não acha sozinha.</summary>
    private Grid Endereco(string nome)
    {
        // The first time a printer appears, its box is created with the saved address, or empty if
        // there is none. On later redraws the same box is reused, and the else branch removes it
        // from the previous card's grid first. This is needed because a WPF element can have only
        // one parent panel.
        if (!_enderecos.TryGetValue(nome, out var caixa))
        {
            caixa = Lic.Caixa(_enderecoDe(nome) ?? "");
            caixa.ToolTip = "O IP da impressora na rede, para ler o contador dela. Vazio: o programa procura sozinho.";
            _enderecos[nome] = caixa;
        }
        else if (caixa.Parent is Panel antigo)
            antigo.Children.Remove(caixa);

        var linha = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linha.ColumnDefinitions.Add(new ColumnDefinition());
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rotulo = new TextBlock { Text = "Endereço IP", FontSize = 11.5, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // The lambda reads caixa.Text when the button is clicked, so it saves whatever is typed at
        // that moment into the reused box.
        var guardar = Lic.Botao("Guardar", null, (_, _) => _guardarEndereco(nome, caixa.Text));
        Grid.SetColumn(caixa, 1);
        Grid.SetColumn(guardar, 2);
        linha.Children.Add(rotulo);
        linha.Children.Add(caixa);
        linha.Children.Add(guardar);
        return linha;
    }
}
