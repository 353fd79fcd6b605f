/*
 * Lets the user split each PDF's pages into those the printer prints and those pulled, already
 * printed, from a tray. The user also picks printer, output face, color, side and copies, and sees
 * sheet counts, cost and, when a SheetPreviewService is passed, a rendered sheet. Each file's
 * split lives in a Reparticao cached per DocumentItem. The two fields and two tray boxes show only
 * the file at _naTela, and the arrows switch which one is being edited. Every edit goes through
 * Recalcular, which validates all files through Reclamacao and rebuilds totals, and usually
 * through DesenharAFolhaAsync, which renders one sheet off the UI thread and drops stale results.
 * The flags _pronto, _enchendo, _mudandoFace and _noDriver keep handlers quiet during
 * construction, while code writes to the controls, or while the driver dialog is open.
 */
using System.IO;
using System.Windows;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;
using DuplexMode = System.Drawing.Printing.Duplex;
using WpfButton = System.Windows.Controls.Button;
using WpfWindow = System.Windows.Window;
using WpfButtons = System.Windows.MessageBoxButton;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfCombo = System.Windows.Controls.ComboBox;
using WpfImage = System.Windows.Controls.Image;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace QuaroVio.App;

/// <summary>
/// Monta a apostila: diz quais páginas de cada arquivo saem da máquina e quais <b>já
/// chegam impressas</b>, puxadas de uma bandeja, na ordem do arquivo.
///
/// <para>O campo de baixo vem preenchido com o complemento do de cima.</para>
///
/// <para>A prévia mostra a <b>folha</b> que vai sair da impressora, mais de uma quando o
/// arquivo tem mais de uma. O desenhista percorre a pilha com a régua ou com as setas.</para>
/// </summary>
public sealed class OrganizadorWindow : WpfWindow
{
    /// <summary>
    /// Width of the form alone. When the preview column is shown its width is added, so with
    /// preview the window is 560 + 296 = 856 wide.
    /// </summary>
    private const double LarguraFechada = 560;
    private const double LarguraDaPrevia = 296;
    /// <summary>
    /// Display texts of the face combo. GuardarFace and AcertarFace compare the selected item
    /// against FaceParaCimaTexto, so both strings must stay exactly as the combo lists them.
    /// </summary>
    private const string FaceParaBaixo = "Face para baixo";
    private const string FaceParaCimaTexto = "Face para cima";

    private readonly IReadOnlyList<DocumentItem> _itens;
    private readonly CostTable? _tabela;
    private readonly bool _mostrarCusto;
    private readonly UserPermissions _direitos;
    /// <summary>
    /// One split per file, created lazily by ReparticaoDe and kept for the life of the window, so
    /// moving to another file and back does not lose what was typed.
    /// </summary>
    private readonly Dictionary<DocumentItem, Reparticao> _reparticoes = new();
    /// <summary>
    /// Index into _itens of the file on screen. It is read through ItemDaVez, which clamps it, and
    /// changed only by AndarDeArquivo.
    /// </summary>
    private int _naTela;

    private readonly WpfCombo _impressora;
    private readonly WpfCombo _face;
    /// <summary>
    /// Printer names whose output comes face up, compared ignoring case. GuardarFace edits it in
    /// place as the user changes the face, and the caller reads it back through FaceParaCima.
    /// </summary>
    private readonly HashSet<string> _faceParaCima;
    /// <summary>
    /// Set while AcertarFace writes to _face, so the SelectionChanged handler does not record a
    /// display change as the user's choice.
    /// </summary>
    private bool _mudandoFace;
    private readonly WpfCombo _cor;
    private readonly WpfCombo _lado;
    private readonly WpfTextBox _copias;
    private readonly WpfButton _botaoDoDriver;
    /// <summary>
    /// The ticket, its summary and the printer it belongs to are filled together by AbrirDriver and
    /// cleared together by LimparDriver whenever the printer changes.
    /// </summary>
    private byte[]? _driver;
    private string? _driverResumo;
    private string? _driverImpressora;
    private readonly WpfTextBox _campoImpressas;
    private readonly WpfTextBox _campoPuxadas;
    private readonly WpfCombo _bandejaImpressa;
    private readonly WpfCombo _bandejaPuxada;
    private readonly WpfTextBlock _nomeDoArquivo;
    private readonly WpfTextBlock _subDoArquivo;
    private readonly WpfTextBlock _contador;
    private readonly WpfButton _anterior;
    private readonly WpfButton _proximo;
    /// <summary>
    /// Set while code itself writes field texts or tray selections. The TextChanged and
    /// SelectionChanged handlers then skip, so they neither recurse nor overwrite the stored
    /// Reparticao with what is only being displayed.
    /// </summary>
    private bool _enchendo;
    private readonly WpfTextBlock _erro;
    private readonly WpfTextBlock _estado;
    private readonly WpfTextBlock _resumo;
    private readonly WpfButton _ok;
    private readonly WpfButton? _espalhar;
    /// <summary>
    /// False until the constructor has built every control. Recalcular, EncherBandejas and
    /// CampoMudou return early before that, because they touch controls such as _ok and _erro.
    /// </summary>
    private bool _pronto;
    /// <summary>
    /// True only while DevModeManager.ShowDialog runs. Confirmar, the remove link and AbrirDriver
    /// return at once while it is set.
    /// </summary>
    private bool _noDriver;

    /// <summary>Faces que esta máquina entrega viradas para cima, como gravadas nas preferências.</summary>
    public IReadOnlyCollection<string> FaceParaCima => _faceParaCima;

    /// <summary>Bilhete do driver (<c>DEVMODE</c>) escolhido na janela do driver. <c>null</c> quando
    /// não abriu.</summary>
    public byte[]? DriverSettings => _driver;

    /// <summary>O que os valores do driver querem dizer, em português, para a tela.</summary>
    public string? DriverSummary => _driverResumo;

    /// <summary>Impressora de que é <see cref="DriverSettings"/>, para quem conferir.</summary>
    public string? DriverPrinter => _driverImpressora;

    /// <summary>
    /// Liga quando o desenhista pediu para remover o organizador de impressão dos arquivos.
    /// Cancelar deixa tudo como estava.
    /// </summary>
    public bool Tirar { get; private set; }

    /// <summary>Páginas que vão para a máquina, já multiplicadas pelas cópias.</summary>
    public int PaginasPrevistas { get; private set; }

    /// <summary>Folhas da pilha montada, já multiplicadas pelas cópias.</summary>
    public int FolhasPrevistas { get; private set; }

    /// <summary>
    /// Quantas daquelas folhas já chegam impressas, puxadas da bandeja, já multiplicadas
    /// pelas cópias.
    /// </summary>
    public int FolhasPuxadas { get; private set; }

    /// <summary>Custo das impressões com a organização do papel.</summary>
    public decimal CustoPrevisto { get; private set; }

    /// <summary>Monta a pilha de um arquivo, na ordem em que a máquina passa o papel.</summary>
    public List<PassoDaMontagem> PassosDe(DocumentItem item)
    {
        // Uses the split currently held for the file, or the one ReparticaoDe builds from its
        // saved steps on first access. Escolhidos, BandejasUsadas and PerfilDe therefore all see
        // the text typed on this screen.
        var reparticao = ReparticaoDe(item);
        return OrganizadorDePaginas.Montar(
            reparticao.Impressas,
            reparticao.Puxadas,
            reparticao.BandejaImpressa,
            reparticao.BandejaPuxada,
            item.PageCount);
    }

    /// <summary>Arquivos que saem da máquina com o organizador de impressão ligado.</summary>
    public List<DocumentItem> Escolhidos() =>
        _itens.Where(i => i.PageCount > 0 && PassosDe(i).Count > 0).ToList();

    /// <summary>
    /// Bandejas de onde algum arquivo puxa ou imprime folha, sem repetir.
    /// </summary>
    public List<string> BandejasUsadas() => _itens
        .SelectMany(PassosDe)
        .Select(p => p.Bandeja)
        .Where(b => !string.IsNullOrWhiteSpace(b))
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>Impressora escolhida.</summary>
    public string Printer { get; private set; } = "";

    /// <summary>Cor escolhida, no formato que a impressão usa.</summary>
    public ColorMode Cor { get; private set; } = ColorMode.Color;

    /// <summary>Lado escolhido, no formato que a impressão usa.</summary>
    public DuplexMode Side { get; private set; } = DuplexMode.Simplex;

    /// <summary>Cópias escolhidas, já limpas.</summary>
    public int Copies { get; private set; } = 1;

    /// <summary>
    /// With previa the window gets a preview column on the right. faceParaCima seeds the face set.
    /// copiasPadrao of 0 or less means the copies come from the files' own settings.
    /// </summary>
    public OrganizadorWindow(
        IReadOnlyList<DocumentItem> itens,
        PrintProfile padrao,
        CostTable? tabela,
        bool mostrarCusto,
        UserPermissions direitos,
        string? impressoraLembrada,
        int copiasPadrao = 0,
        SheetPreviewService? previa = null,
        IEnumerable<string>? faceParaCima = null)
    {
        // The names are copied into a new case-insensitive set, so GuardarFace never edits the
        // caller's sequence. A null sequence starts the set empty.
        _faceParaCima = new HashSet<string>(faceParaCima ?? [], StringComparer.CurrentCultureIgnoreCase);
        _itens = itens;
        _tabela = tabela;
        _mostrarCusto = mostrarCusto;
        _direitos = direitos;
        _servicoDePrevia = previa;
        bool comPrevia = previa is not null;
        // The width is fixed up front. With a preview service both widths are summed, because the
        // preview column starts visible.
        Lic.Janela(this, "Organizador de Impressão", comPrevia ? LarguraFechada + LarguraDaPrevia : LarguraFechada);
        WindowStyle = WindowStyle.SingleBorderWindow;

        var raiz = new WpfStackPanel { Margin = new System.Windows.Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo("Organizador de Impressão"));
        raiz.Children.Add(Lic.Texto("Diga quais páginas a máquina imprime e quais ela só puxa da bandeja, já impressas de antes. A pilha sai montada, na ordem do arquivo.", 13));

        // Qual arquivo da lista entra na montagem. O desenhista vira e vê a pilha de cada um
        // sem perder o que digitou. Com um arquivo só não mostra os botões.
        _nomeDoArquivo = new WpfTextBlock { FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Paint.Ink, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
        _subDoArquivo = new WpfTextBlock { FontSize = 11.5, Foreground = Paint.Muted, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        _contador = new WpfTextBlock
        {
            FontSize = 11.5,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = Paint.Blue,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(10, 0, 10, 0),
        };
        _anterior = SetaDoArquivo("◀", "Arquivo anterior", -1);
        _proximo = SetaDoArquivo("▶", "Próximo arquivo", 1);
        var faixaDoArquivo = new System.Windows.Controls.Grid
        {
            Margin = new System.Windows.Thickness(11, 9, 11, 9),
        };
        faixaDoArquivo.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        faixaDoArquivo.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        faixaDoArquivo.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        faixaDoArquivo.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var nomeEsub = new WpfStackPanel { Margin = new System.Windows.Thickness(10, 0, 0, 0) };
        nomeEsub.Children.Add(_nomeDoArquivo);
        nomeEsub.Children.Add(_subDoArquivo);
        System.Windows.Controls.Grid.SetColumn(_anterior, 0);
        System.Windows.Controls.Grid.SetColumn(nomeEsub, 1);
        System.Windows.Controls.Grid.SetColumn(_contador, 2);
        System.Windows.Controls.Grid.SetColumn(_proximo, 3);
        faixaDoArquivo.Children.Add(_anterior);
        faixaDoArquivo.Children.Add(nomeEsub);
        faixaDoArquivo.Children.Add(_contador);
        faixaDoArquivo.Children.Add(_proximo);
        // With fewer than two files the arrows and counter are hidden and the name loses its left
        // margin. AndarDeArquivo does nothing in that case anyway.
        if (_itens.Count < 2)
        {
            _anterior.Visibility = System.Windows.Visibility.Collapsed;
            _proximo.Visibility = System.Windows.Visibility.Collapsed;
            _contador.Visibility = System.Windows.Visibility.Collapsed;
            nomeEsub.Margin = new System.Windows.Thickness(0);
        }
        raiz.Children.Add(Lic.Cartao(faixaDoArquivo));

        // Impressora, com o atalho para a janela de propriedades dela ao lado.
        _impressora = new WpfCombo { Height = 30 };
        // Only printers the permissions allow are listed. The initial selection is made before the
        // handler below is attached, so it fires none of that handler's steps.
        _impressora.ItemsSource = ImpressorasPermitidas();
        _impressora.SelectedItem = PrimeiraImpressora(padrao, impressoraLembrada);
        // Order matters on a printer change. First the face combo shows the new printer's saved
        // face. Then the previous printer's driver ticket is dropped and the tray lists are
        // rebuilt for the new printer. Only then are totals and preview recomputed against those
        // trays.
        _impressora.SelectionChanged += (_, _) => { AcertarFace(); LimparDriver(); EncherBandejas(); Recalcular(); _ = DesenharAFolhaAsync(); };
        _botaoDoDriver = new WpfButton
        {
            Content = "⚙",
            Height = 30,
            Width = 30,
            FontSize = 13,
            Padding = new System.Windows.Thickness(0),
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Abrir a janela do driver (grampo, dobra, qualidade) só para esta impressão",
        };
        _botaoDoDriver.Click += (_, _) => AbrirDriver();
        var linhaDaImpressora = new System.Windows.Controls.Grid();
        linhaDaImpressora.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        linhaDaImpressora.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        System.Windows.Controls.Grid.SetColumn(_impressora, 0);
        System.Windows.Controls.Grid.SetColumn(_botaoDoDriver, 1);
        linhaDaImpressora.Children.Add(_impressora);
        linhaDaImpressora.Children.Add(_botaoDoDriver);
        raiz.Children.Add(Lic.Rotulo("IMPRESSORA"));
        raiz.Children.Add(linhaDaImpressora);

        // Face da impressão desta máquina, guardada por impressora.
        _face = new WpfCombo
        {
            Height = 28,
            FontSize = 12,
            Width = 170,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ItemsSource = new[] { FaceParaBaixo, FaceParaCimaTexto },
            ToolTip = "Como esta impressora entrega o papel. Face para cima: a primeira folha fica embaixo da pilha, virada para cima, e o QuaroVio manda as folhas de trás para frente para a apostila terminar com a página 1 em cima. Vale para tudo o que for impresso nesta impressora.",
        };
        // Records the user's choice for the selected printer. Writes made by AcertarFace are
        // filtered out inside GuardarFace through _mudandoFace.
        _face.SelectionChanged += (_, _) => GuardarFace(_face.SelectedItem as string == FaceParaCimaTexto);
        var linhaDaFace = new WpfStackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
        };
        linhaDaFace.Children.Add(new WpfTextBlock
        {
            Text = "Configurar face de impressão:",
            FontSize = 12,
            Foreground = Paint.Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        });
        linhaDaFace.Children.Add(_face);
        raiz.Children.Add(linhaDaFace);
        // Shows the saved face for the initial printer. It is called here because the printer
        // handler was attached after that first selection and never ran for it.
        AcertarFace();

        // Both fields start empty. Their real text is put in by MostrarOArquivoDaVez at the end of
        // the constructor.
        _campoImpressas = Lic.Caixa("");
        _bandejaImpressa = new WpfCombo { Height = 32, FontSize = 12.5 };
        raiz.Children.Add(Bloco("PÁGINAS QUE A IMPRESSORA IMPRIME", Paint.Blue,
            Paint.Blue, WpfBrushes.White, Paint.Line, _campoImpressas, _bandejaImpressa,
            "Ex.: 2-50, 52-77  ·  9,25  ·  48-fim",
            Paint.Faint));

        _campoPuxadas = Lic.Caixa("");
        _bandejaPuxada = new WpfCombo { Height = 32, FontSize = 12.5 };
        raiz.Children.Add(Bloco("PÁGINAS JÁ IMPRESSAS", LaranjaEscrito,
            Lic.Laranja, Lic.FundoLaranja, Lic.Laranja, _campoPuxadas, _bandejaPuxada,
            "Preenchido sozinho com o que sobrou do campo de cima. Dá para editar.",
            LaranjaEscrito));

        // Cada campo recalcula o outro: as duas listas têm que sempre somar o arquivo.
        _campoImpressas.TextChanged += (_, _) => CampoMudou(deCima: true);
        // Both handlers are attached once the fields exist. CampoMudou still returns at once until
        // _pronto is set.
        _campoPuxadas.TextChanged += (_, _) => CampoMudou(deCima: false);
        // A tray the user picks goes straight into the current file's split. The _enchendo check
        // skips selections made by Marcar while trays are refilled or files switched. Only the
        // pulled tray redraws the preview, because its name is written on the overlay over pulled
        // sheets.
        _bandejaImpressa.SelectionChanged += (_, _) => { if (!_enchendo) { Repartida.BandejaImpressa = Escolhida(_bandejaImpressa); Recalcular(); } };
        _bandejaPuxada.SelectionChanged += (_, _) => { if (!_enchendo) { Repartida.BandejaPuxada = Escolhida(_bandejaPuxada); Recalcular(); _ = DesenharAFolhaAsync(); } };

        var atalhos = new System.Windows.Controls.WrapPanel
        {
            Margin = new System.Windows.Thickness(1, 12, 0, 0),
        };
        atalhos.Children.Add(new WpfTextBlock
        {
            Text = "Não imprimir apenas:",
            FontSize = 11.5,
            Foreground = Paint.Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        });
        // The label is also the key of the switch in Atalho, so these texts and its cases must
        // match. Any other label falls through to Limpar.
        atalhos.Children.Add(Atalho("Somente a capa", true, "A primeira página é puxada da gaveta, já impressa. O resto sai da máquina."));
        atalhos.Children.Add(Atalho("Capa e contracapa", true, "A primeira e a última são puxadas da gaveta, já impressas."));
        atalhos.Children.Add(Atalho("Limpar", false, "A máquina volta a imprimir o arquivo inteiro."));
        raiz.Children.Add(atalhos);

        _cor = new WpfCombo { Height = 30, FontSize = 12.5, ItemsSource = CoresPermitidas() };
        // Preselects the profile's color if the permissions offer it, otherwise the first offered
        // option.
        _cor.SelectedItem = PrimeiroPermitido(_cor, padrao.ColorMode);
        _cor.SelectionChanged += (_, _) => { Recalcular(); _ = DesenharAFolhaAsync(); };

        _lado = new WpfCombo { Height = 30, FontSize = 12.5, ItemsSource = LadosPermitidos() };
        // A profile side of Default is mapped to one-sided before matching, since Default is not
        // among the combo's options.
        _lado.SelectedItem = PrimeiroPermitido(_lado, padrao.Duplex == DuplexMode.Default ? DuplexMode.Simplex : padrao.Duplex);
        _lado.SelectionChanged += (_, _) => { Recalcular(); _ = DesenharAFolhaAsync(); };

        // Copies start at copiasPadrao when it is positive, else at the largest Copies among the
        // files, and never below 1. Example: copiasPadrao 0 with files at 2 and 5 copies gives
        // "5".
        _copias = Lic.Caixa(Math.Max(1, copiasPadrao > 0 ? copiasPadrao : _itens.Max(i => i.Settings.Copies)).ToString());
        _copias.Height = 30;
        // Typed characters that are not digits are rejected. Text that still does not parse makes
        // CopiasEscolhidas return 0, which Reclamacao reports as "Quantas cópias?".
        _copias.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        // A change of copies updates totals and, through Recalcular, the preview numbers. This
        // handler does not redraw the sheet image.
        _copias.TextChanged += (_, _) => Recalcular();

        // Cor, lado e cópias ficam lado a lado numa linha só.
        var linhaDasEscolhas = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        linhaDasEscolhas.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        linhaDasEscolhas.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        linhaDasEscolhas.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(100) });
        var coluna0 = new WpfStackPanel { Margin = new System.Windows.Thickness(0, 0, 10, 0) };
        coluna0.Children.Add(Lic.Rotulo("COR"));
        coluna0.Children.Add(_cor);
        var coluna1 = new WpfStackPanel { Margin = new System.Windows.Thickness(0, 0, 10, 0) };
        coluna1.Children.Add(Lic.Rotulo("LADO"));
        coluna1.Children.Add(_lado);
        var coluna2 = new WpfStackPanel();
        coluna2.Children.Add(Lic.Rotulo("CÓPIAS"));
        coluna2.Children.Add(_copias);
        System.Windows.Controls.Grid.SetColumn(coluna0, 0);
        System.Windows.Controls.Grid.SetColumn(coluna1, 1);
        System.Windows.Controls.Grid.SetColumn(coluna2, 2);
        linhaDasEscolhas.Children.Add(coluna0);
        linhaDasEscolhas.Children.Add(coluna1);
        linhaDasEscolhas.Children.Add(coluna2);
        raiz.Children.Add(linhaDasEscolhas);

        _erro = new WpfTextBlock { FontSize = 11.5, Foreground = Lic.Vermelho, TextWrapping = System.Windows.TextWrapping.Wrap, Visibility = System.Windows.Visibility.Collapsed, Margin = new System.Windows.Thickness(1, 11, 0, 0) };
        raiz.Children.Add(_erro);

        _estado = new WpfTextBlock { FontSize = 12.5, Foreground = Paint.Muted, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 13, 0, 0) };
        raiz.Children.Add(_estado);

        _resumo = new WpfTextBlock { FontSize = 12.5, Foreground = Paint.Muted, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        raiz.Children.Add(_resumo);

        // Para este arquivo, para todos
        if (_itens.Count > 1)
        {
            // The spread link exists only with two or more files. Otherwise _espalhar stays null
            // and the bottom bar leaves it out.
            _espalhar = Lic.Botao($"Usar esta configuração nos {_itens.Count} arquivos", onClick: (_, _) => Espalhar());
            _espalhar.Background = WpfBrushes.Transparent;
            _espalhar.BorderThickness = new System.Windows.Thickness(0);
            _espalhar.Foreground = Paint.Blue;
            _espalhar.Cursor = System.Windows.Input.Cursors.Hand;
            _espalhar.FontSize = 12;
            _espalhar.Padding = new System.Windows.Thickness(0);
            _espalhar.Margin = new System.Windows.Thickness(0);
            _espalhar.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _espalhar.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _espalhar.ToolTip = "Os dois campos e as duas bandejas deste arquivo vão para todos os outros. Serve quando o pedido inteiro leva a mesma capa pronta.";
        }

        // Imprimir
        var acoes = new WpfStackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // Cancel sets DialogResult to false without writing Printer, Cor, Side or Copies, which
        // only Confirmar sets. _faceParaCima, however, was already edited live, so FaceParaCima
        // reflects face changes even after a cancel.
        acoes.Children.Add(Lic.Botao("Cancelar", onClick: (_, _) => DialogResult = false));
        // IsDefault lets Enter reach Confirmar, which validates again through Reclamacao before
        // closing.
        _ok = Lic.Botao("Salvar", "PrimaryButton", (_, _) => Confirmar());
        _ok.IsDefault = true;
        acoes.Children.Add(_ok);

        var fundoDaJanela = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 16, 0, 0) };
        fundoDaJanela.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        fundoDaJanela.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var aEsquerda = new WpfStackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        if (_espalhar is not null)
            aEsquerda.Children.Add(_espalhar);

        // Quando algum arquivo já traz uma montagem, dá para tirar o organizador dele.
        if (_itens.Any(i => i.Settings.Montagem is { Count: > 0 }))
        {
            // The remove link appears only when at least one file already carries saved steps. Its
            // top margin separates it from the spread link when both are present.
            var tirar = new WpfButton
            {
                Content = "Remover organizador de impressão",
                Background = WpfBrushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                Foreground = Lic.Vermelho,
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 12,
                Padding = new System.Windows.Thickness(0),
                Margin = new System.Windows.Thickness(0, _espalhar is null ? 0 : 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                ToolTip = "O arquivo volta a imprimir todas as páginas, sem puxar folha de outra bandeja",
            };
            // Removing closes with DialogResult true and Tirar set, without going through
            // Confirmar. Printer, Cor, Side and Copies keep their initial values and Reclamacao is
            // not consulted. The click is ignored while the driver dialog is open.
            tirar.Click += (_, _) =>
            {
                if (_noDriver) return;
                Tirar = true;
                DialogResult = true;
            };
            aEsquerda.Children.Add(tirar);
        }

        System.Windows.Controls.Grid.SetColumn(aEsquerda, 0);
        fundoDaJanela.Children.Add(aEsquerda);
        System.Windows.Controls.Grid.SetColumn(acoes, 1);
        fundoDaJanela.Children.Add(acoes);
        raiz.Children.Add(fundoDaJanela);

        // The preview controls are created before MontarColunaDaPrevia runs, because that method
        // only places them and accesses them with null-forgiving operators.
        if (comPrevia)
        {
            // The image stays collapsed until the first render succeeds. Until then _semFolha
            // shows a message in its place.
            _folha = new WpfImage { Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 232, Visibility = System.Windows.Visibility.Collapsed };
            _semFolha = new WpfTextBlock { Text = "montando a folha...", FontSize = 11.5, Foreground = Paint.Faint, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap };
            _tarja = new System.Windows.Controls.Border
            {
                Background = Lic.Laranja,
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new System.Windows.Thickness(8, 5, 8, 5),
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Visibility = System.Windows.Visibility.Collapsed,
                Child = new WpfTextBlock
                {
                    FontSize = 10.5,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = WpfBrushes.White,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                },
            };
            _contaDaFolha = new WpfTextBlock { FontSize = 12.5, Foreground = Paint.Ink, TextAlignment = System.Windows.TextAlignment.Center, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            _obsDaFolha = new WpfTextBlock { FontSize = 11, Foreground = Paint.Faint, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            _reguaDaFolha = new System.Windows.Controls.Slider
            {
                Minimum = 0,
                Maximum = 0,
                SmallChange = 1,
                LargeChange = 1,
                IsSnapToTickEnabled = true,
                TickFrequency = 1,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // Moving the slider redraws the chosen side. The equality check ignores values that
            // code set to match _ladoNaTela, so a render that updates the slider does not start
            // another render.
            _reguaDaFolha.ValueChanged += (_, e) =>
            {
                var novo = (int)Math.Round(e.NewValue);
                if (novo == _ladoNaTela) return;
                _ladoNaTela = novo;
                // manterLado makes the renderer aim at _ladoNaTela instead of restarting at side
                // 0.
                _ = DesenharAFolhaAsync(manterLado: true);
            };
            _numerosDaPrevia = new WpfStackPanel { Margin = new System.Windows.Thickness(0, 14, 0, 0) };
            _colunaDaPrevia = MontarColunaDaPrevia();

            // Botão para reabrir a prévia depois de ocultada; começa escondido.
            _verPrevia = Lic.Botao("Ver prévia", onClick: (_, _) => VirarAPrevia());
            _verPrevia.Background = WpfBrushes.Transparent;
            _verPrevia.BorderThickness = new System.Windows.Thickness(0);
            _verPrevia.Foreground = Paint.Blue;
            _verPrevia.Cursor = System.Windows.Input.Cursors.Hand;
            _verPrevia.FontSize = 12;
            _verPrevia.Padding = new System.Windows.Thickness(0);
            _verPrevia.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _verPrevia.Margin = new System.Windows.Thickness(1, 8, 0, 0);
            _verPrevia.Visibility = System.Windows.Visibility.Collapsed;
            // The reopen link goes right below the summary line, where it appears once the preview
            // is hidden.
            int posicaoDaPrevia = raiz.Children.IndexOf(_resumo);
            raiz.Children.Insert(posicaoDaPrevia + 1, _verPrevia);

            // With a preview, the form and the preview column share a two-column grid. The column
            // keeps its fixed width and the form takes the rest.
            var corpoEPrevia = new System.Windows.Controls.Grid();
            corpoEPrevia.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            corpoEPrevia.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid.SetColumn(raiz, 0);
            System.Windows.Controls.Grid.SetColumn(_colunaDaPrevia, 1);
            corpoEPrevia.Children.Add(raiz);
            corpoEPrevia.Children.Add(_colunaDaPrevia);
            Content = corpoEPrevia;
        }
        else
        {
            Content = raiz;
        }

        // From here on, handlers and Recalcular may run. Trays are filled before
        // MostrarOArquivoDaVez because Marcar selects nothing while a combo has no items. The
        // fields are then filled, totals computed and the first sheet drawn.
        _pronto = true;
        EncherBandejas();
        MostrarOArquivoDaVez();
        Recalcular();
        if (comPrevia)
            _ = DesenharAFolhaAsync();

        // O campo das já impressas abre selecionado, para o desenhista digitar por cima.
        Loaded += (_, _) =>
        {
            // Focus and selection wait for Loaded, when the field is part of the shown window and
            // can take keyboard focus.
            _campoPuxadas.Focus();
            _campoPuxadas.SelectAll();
        };
    }

    /// <summary>Arquivo da lista cuja montagem está na tela.</summary>
    private DocumentItem ItemDaVez => _itens[Math.Clamp(_naTela, 0, _itens.Count - 1)];

    /// <summary>
    /// Split of the file on screen. It is created on first access, so it is never null.
    /// </summary>
    private Reparticao Repartida => ReparticaoDe(ItemDaVez);

    /// <summary>
    /// Returns the cached split, or builds one from the file's saved steps. The Paginas of all
    /// print steps, joined with ", ", become the printed list, and those of pull steps the pulled
    /// list. Each tray is the first non-blank tray among steps of its kind. With no saved steps,
    /// Reparticao's defaults stand. Example: saved steps Imprimir "2-9" on tray A and PuxarFolha
    /// "1" on tray B give Impressas "2-9", Puxadas "1", trays A and B.
    /// </summary>
    private Reparticao ReparticaoDe(DocumentItem item)
    {
        if (_reparticoes.TryGetValue(item, out var ja))
            return ja;

        var nova = new Reparticao();
        var montagem = item.Settings.Montagem;
        if (montagem is not null && montagem.Count > 0)
        {
            var impressas = montagem.Where(x => x.Tipo == TipoDoPasso.Imprimir).ToList();
            var puxadas = montagem.Where(x => x.Tipo == TipoDoPasso.PuxarFolha).ToList();
            nova.Impressas = string.Join(", ", impressas.Select(x => x.Paginas));
            nova.Puxadas = string.Join(", ", puxadas.Select(x => x.Paginas));
            nova.BandejaImpressa = impressas.Select(x => x.Bandeja)
                .FirstOrDefault(b => !string.IsNullOrWhiteSpace(b)) ?? "";
            nova.BandejaPuxada = puxadas.Select(x => x.Bandeja)
                .FirstOrDefault(b => !string.IsNullOrWhiteSpace(b)) ?? "";
        }
        // The new split is cached even when it holds only defaults, so later edits through
        // Repartida change this same object.
        _reparticoes[item] = nova;
        return nova;
    }

    /// <summary>
    /// Os dois campos partem a mesma conta: digitar um valida e completa o outro.
    /// </summary>
    private void CampoMudou(bool deCima)
    {
        // Skips while code is writing the fields and during construction.
        if (_enchendo || !_pronto) return;
        var reparticao = Repartida;
        int total = ItemDaVez.PageCount;
        var digitado = (deCima ? _campoImpressas : _campoPuxadas).Text.Trim();
        // The typed text is stored first, even when invalid, so coming back to this file shows it
        // again and Reclamacao can report it.
        if (deCima) reparticao.Impressas = digitado;
        else reparticao.Puxadas = digitado;

        // The other field is rewritten only when the page count is known and Conferir accepts the
        // text by returning null. Otherwise the other field keeps its old text and Recalcular
        // shows Conferir's message. Example: on a 12-page file, a valid list typed above replaces
        // the lower field and Puxadas with Avesso's text for 12 pages.
        if (total > 0 && OrganizadorDePaginas.Conferir(digitado, total) is null)
        {
            var completa = OrganizadorDePaginas.Avesso(digitado, total);
            // _enchendo keeps the other field's TextChanged from calling CampoMudou back and
            // rewriting the field just typed. The finally block clears it even if setting the text
            // throws.
            _enchendo = true;
            try
            {
                if (deCima)
                {
                    reparticao.Puxadas = completa;
                    _campoPuxadas.Text = completa;
                }
                else
                {
                    reparticao.Impressas = completa;
                    _campoImpressas.Text = completa;
                }
            }
            finally { _enchendo = false; }
        }
        Recalcular();
        _ = DesenharAFolhaAsync();
    }

    /// <summary>Põe a repartição de um atalho no arquivo da vez.</summary>
    private void AplicarAtalho(DuasListas duas)
    {
        // Shortcut lists go straight into the split and both fields without Conferir or Avesso.
        // The trays stay as they were, so a pulled list still needs its tray picked.
        var reparticao = Repartida;
        reparticao.Impressas = duas.Impressas;
        reparticao.Puxadas = duas.Puxadas;
        _enchendo = true;
        try
        {
            _campoImpressas.Text = reparticao.Impressas;
            _campoPuxadas.Text = reparticao.Puxadas;
        }
        finally { _enchendo = false; }
        Recalcular();
        _ = DesenharAFolhaAsync();
    }

    private WpfButton Atalho(string texto, bool destaque, string dica)
    {
        var b = Lic.Botao(texto, onClick: (_, _) =>
        {
            // Dispatches on the visible label. The two cover shortcuts map to their builders, and
            // every other label maps to Limpar.
            var duas = texto switch
            {
                "Somente a capa" => OrganizadorDePaginas.SomenteACapa(),
                "Capa e contracapa" => OrganizadorDePaginas.CapaEContracapa(),
                _ => OrganizadorDePaginas.Limpar(),
            };
            AplicarAtalho(duas);
        });
        b.Background = WpfBrushes.White;
        b.BorderBrush = Paint.Line;
        b.BorderThickness = new System.Windows.Thickness(1);
        b.Foreground = destaque ? Paint.Blue : Paint.Muted;
        b.FontSize = 12;
        b.FontWeight = destaque ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        b.Padding = new System.Windows.Thickness(14, 6, 14, 6);
        b.Margin = new System.Windows.Thickness(0, 0, 7, 0);
        b.MinHeight = 0;
        b.Cursor = System.Windows.Input.Cursors.Hand;
        b.ToolTip = dica;
        return b;
    }

    /// <summary>
    /// Aplica a distribuição do arquivo da tela aos outros da lista. Serve quando o pedido
    /// inteiro leva a mesma capa pronta: digita no primeiro e espalha.
    /// </summary>
    private void Espalhar()
    {
        // Takes the current file's split and writes an independent copy over every other file's
        // entry, replacing whatever had been typed for those files.
        var reparticao = Repartida;
        foreach (var item in _itens)
        {
            // Reference comparison, so only the very item on screen is skipped.
            if (ReferenceEquals(item, ItemDaVez))
                continue;
            // Cópia nova, para cada arquivo guardar a sua.
            _reparticoes[item] = new Reparticao
            {
                Impressas = reparticao.Impressas,
                Puxadas = reparticao.Puxadas,
                BandejaImpressa = reparticao.BandejaImpressa,
                BandejaPuxada = reparticao.BandejaPuxada,
            };
        }
        // The fields on screen do not change, so only totals are refreshed. A range too large for
        // a shorter file then shows up in Reclamacao with that file's name in front.
        Recalcular();
    }

    private WpfButton SetaDoArquivo(string glifo, string dica, int passo)
    {
        var b = new WpfButton
        {
            Content = glifo,
            Width = 26,
            Height = 26,
            FontSize = 10,
            Padding = new System.Windows.Thickness(0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = dica,
        };
        b.Click += (_, _) => AndarDeArquivo(passo);
        return b;
    }

    /// <summary>Vai para o arquivo vizinho, em volta, e repõe a montagem dele na tela.</summary>
    private void AndarDeArquivo(int passo)
    {
        if (_itens.Count < 2)
            return;
        // Wraps around at both ends. Adding Count keeps the left side non-negative, since % keeps
        // the sign of its left operand. Example with 3 files: from 0, passo -1 gives (0 - 1 + 3) %
        // 3 = 2. From 2, passo 1 gives 6 % 3 = 0.
        _naTela = (_naTela + passo + _itens.Count) % _itens.Count;
        // Another file has its own stack, so the preview restarts at side 0.
        _ladoNaTela = 0;
        MostrarOArquivoDaVez();
        Recalcular();
        _ = DesenharAFolhaAsync();
    }

    /// <summary>Põe na tela os campos e as bandejas do <see cref="ItemDaVez"/>.</summary>
    private void MostrarOArquivoDaVez()
    {
        var item = ItemDaVez;
        var reparticao = Repartida;
        _nomeDoArquivo.Text = item.FileName;
        // The counter is 1-based for display: _naTela 0 with 4 files shows "1 / 4".
        _contador.Text = $"{_naTela + 1} / {_itens.Count}";
        _subDoArquivo.Text = item.PageCount > 0
            ? $"{item.PageCount} páginas no arquivo"
            : "o programa ainda está lendo este arquivo";

        // The stored split is only displayed here. _enchendo keeps CampoMudou from recomputing the
        // other field and keeps the tray handlers from writing back.
        _enchendo = true;
        try
        {
            _campoImpressas.Text = reparticao.Impressas;
            _campoPuxadas.Text = reparticao.Puxadas;
            Marcar(_bandejaImpressa, reparticao.BandejaImpressa);
            Marcar(_bandejaPuxada, reparticao.BandejaPuxada);
        }
        finally { _enchendo = false; }

        // Both fields are locked while the page count is unknown, because CampoMudou completes the
        // other field only with a known count.
        _campoImpressas.IsEnabled = _campoPuxadas.IsEnabled = item.PageCount > 0;
    }

    /// <summary>As duas bandejas seguem a impressora escolhida.</summary>
    private void EncherBandejas()
    {
        if (!_pronto) return;
        var bandejas = new List<ComboItem<string>>();
        // With no printer selected there are no trays. Otherwise only the trays the permissions
        // allow are offered.
        var detalhes = ImpressoraEscolhida().Length == 0
            ? null : PrinterCatalog.Describe(ImpressoraEscolhida());
        if (detalhes is not null)
            bandejas.AddRange(detalhes.Trays.Where(t => _direitos.AllowsTray(t.Name))
                .Select(t => ComboItem.Of(t.Name, t.Name)));

        // Each combo gets its own list, both led by a placeholder with an empty value. Escolhida
        // reads that empty value as no tray, which Reclamacao rejects when pages are pulled.
        var daMaquina = new List<ComboItem<string>> { ComboItem.Of("Selecione a bandeja", "") };
        daMaquina.AddRange(bandejas);
        var daGaveta = new List<ComboItem<string>> { ComboItem.Of("Selecione a bandeja", "") };
        daGaveta.AddRange(bandejas);

        _enchendo = true;
        try
        {
            _bandejaImpressa.ItemsSource = daMaquina;
            _bandejaPuxada.ItemsSource = daGaveta;
            // Reselects the stored trays on the new lists. When the new printer lacks a stored
            // name, Marcar shows the placeholder. Because _enchendo is set, that display does not
            // overwrite the name kept in the split.
            Marcar(_bandejaImpressa, Repartida.BandejaImpressa);
            Marcar(_bandejaPuxada, Repartida.BandejaPuxada);
        }
        finally { _enchendo = false; }
    }

    private static void Marcar(WpfCombo combo, string valor)
    {
        // Matches on Value ignoring case, and falls back to the first item, the placeholder, when
        // nothing matches. A combo without ComboItem<string> items is left untouched.
        var itens = combo.ItemsSource as IEnumerable<ComboItem<string>> is { } src
            ? src.ToList() : null;
        if (itens is null || itens.Count == 0) return;
        combo.SelectedItem = itens.FirstOrDefault(o =>
            string.Equals(o.Value, valor, StringComparison.CurrentCultureIgnoreCase)) ?? itens[0];
    }

    /// <summary>
    /// Empty when nothing is selected or the selection is not a ComboItem&lt;string&gt;.
    /// </summary>
    private static string Escolhida(WpfCombo combo) =>
        (combo.SelectedItem as ComboItem<string>)?.Value ?? "";

    /// <summary>Impressora marcada na caixa, ou vazia.</summary>
    private string ImpressoraEscolhida() => _impressora.SelectedItem as string ?? "";

    /// <summary>Mostra a face guardada para a impressora escolhida, sem gravar de volta.</summary>
    private void AcertarFace()
    {
        // The printer handler is attached before _face is assigned, so this check covers any call
        // made before the face combo exists.
        if (_face is null) return;
        _mudandoFace = true;
        try
        {
            var impressora = ImpressoraEscolhida();
            // Without a printer the combo is disabled and shows face down.
            _face.IsEnabled = impressora.Length > 0;
            _face.SelectedItem = impressora.Length > 0 && _faceParaCima.Contains(impressora)
                ? FaceParaCimaTexto : FaceParaBaixo;
        }
        finally { _mudandoFace = false; }
    }

    /// <summary>Guarda a face escolhida para a impressora da tela.</summary>
    private void GuardarFace(bool paraCima)
    {
        if (_mudandoFace) return;
        var impressora = ImpressoraEscolhida();
        // Nothing is stored without a printer name to key it on.
        if (impressora.Length == 0) return;
        if (paraCima)
            _faceParaCima.Add(impressora);
        else
            _faceParaCima.Remove(impressora);
    }

    /// <summary>
    /// Cor escolhida; colorido quando nada está marcado.
    /// </summary>
    private QuaroVio.Core.Models.ColorMode CorEscolhida() =>
        _cor.SelectedItem is ComboItem<QuaroVio.Core.Models.ColorMode> o
            ? o.Value : QuaroVio.Core.Models.ColorMode.Color;

    /// <summary>Valor já no formato que a impressão usa.</summary>
    private DuplexMode LadoEscolhido() =>
        _lado.SelectedItem is ComboItem<DuplexMode> o ? o.Value : DuplexMode.Simplex;

    /// <summary>Número de cópias do campo. Retorna 0 se não for um inteiro positivo.</summary>
    private int CopiasEscolhidas() =>
        int.TryParse(_copias.Text.Trim(), out var c) && c >= 1 ? c : 0;

    /// <summary>Se o lado escolhido é frente e verso.</summary>
    private bool EhDuplex()
    {
        var lado = LadoEscolhido();
        // Only the two duplex modes count. Simplex and any other value mean one-sided.
        return lado == DuplexMode.Vertical || lado == DuplexMode.Horizontal;
    }

    /// <summary>
    /// O que <b>este</b> arquivo pediria com a montagem na mão: o perfil próprio dele, com a
    /// impressora, a cor, o lado e as cópias da tela, mais o que o desenhista digitou aqui.
    ///
    /// <para>A pilha de cada arquivo sai do <em>seu</em> PDF, então a conta não pode ser a
    /// de um arquivo aplicada a todos.</para>
    /// </summary>
    private PrintProfile PerfilDe(DocumentItem item, int copias)
    {
        // Starts from a job clone of the file's own settings and overrides what the screen
        // controls. Page range, parity, paper source, segments and copy targets are cleared, so
        // only the Montagem built from the current split chooses pages and trays. Cost and counts
        // for each file therefore come from its own page count.
        var perfil = item.Settings.CloneForJob();
        perfil.PrinterName = ImpressoraEscolhida();
        perfil.ColorMode = CorEscolhida();
        perfil.Duplex = LadoEscolhido();
        perfil.Copies = copias;
        perfil.PageRange = "";
        perfil.Parity = PageParity.All;
        perfil.PaperSource = "";
        perfil.Segments = null;
        perfil.CopyTargets = null;
        perfil.Montagem = PassosDe(item);
        return perfil;
    }

    /// <summary>
    /// Primeira coisa errada na montagem. O que habilita o botão e o que a tela escreve saem
    /// daqui os dois. Traz o nome do arquivo à frente quando a pilha que falhou não é a da vez,
    /// para o desenhista caçar no lugar certo.
    /// </summary>
    private string? Reclamacao()
    {
        // The first failure wins, in a fixed order: printer; then, for each file with a known page
        // count, the printed list, the pulled list and the tray for pulled pages; then copies; and
        // last whether any file yields steps.
        if (ImpressoraEscolhida().Length == 0)
            return "Escolha a impressora que vai imprimir.";
        for (int i = 0; i < _itens.Count; i++)
        {
            var item = _itens[i];
            // Files still being read are skipped, so they neither block Salvar nor add to the
            // totals.
            if (item.PageCount <= 0)
                continue;
            var reparticao = ReparticaoDe(item);
            // Example: with _naTela 0 and a bad list in the second file "b.pdf", the message reads
            // "b.pdf: " followed by Conferir's text.
            var prefixo = i == _naTela ? "" : item.FileName + ": ";
            var erroDasImpressas = OrganizadorDePaginas.Conferir(reparticao.Impressas, item.PageCount);
            if (erroDasImpressas is not null)
                return prefixo + erroDasImpressas;
            var erroDasPuxadas = OrganizadorDePaginas.Conferir(reparticao.Puxadas, item.PageCount);
            if (erroDasPuxadas is not null)
                return prefixo + erroDasPuxadas;
            // A non-blank pulled list needs a tray. No tray is required for the printed pages
            // here.
            if (!string.IsNullOrWhiteSpace(reparticao.Puxadas)
                && string.IsNullOrWhiteSpace(reparticao.BandejaPuxada))
            {
                return prefixo + "escolha a bandeja de onde as folhas já impressas vão ser puxadas.";
            }
        }
        if (CopiasEscolhidas() < 1)
            return "Quantas cópias?";
        // Valid lists can still leave every file without steps, which is reported last.
        if (Escolhidos().Count == 0)
            return "Nenhum dos arquivos tem página para sair.";
        return null;
    }

    /// <summary>
    /// Refaz os totais e os textos do rodapé a cada mudança na tela.
    /// </summary>
    private void Recalcular()
    {
        if (!_pronto) return;
        // The error line is hidden first and shown again only if Reclamacao finds something.
        _erro.Visibility = System.Windows.Visibility.Collapsed;

        // O que ainda falta (ou o que está errado) vai para o rodapé, que o desenhista já olha.
        var reclamacao = Reclamacao();
        // On any problem Salvar is disabled and the status and summary are blanked. The public
        // totals keep the values from the last successful pass.
        if (reclamacao is not null)
        {
            _erro.Text = reclamacao;
            _erro.Visibility = System.Windows.Visibility.Visible;
            _estado.Inlines.Clear();
            _resumo.Text = "";
            _ok.IsEnabled = false;
            return;
        }

        _ok.IsEnabled = true;
        // Reaching here means Reclamacao passed, so copias is at least 1.
        int copias = CopiasEscolhidas();
        bool duplex = EhDuplex();

        // Os totais somam o que <b>cada</b> arquivo da lista vai mandar para a máquina, não o
        // que um manda multiplicado pelos outros.
        int paginas = 0;
        // All totals sum each chosen file's own figures times the copies.
        int folhas = 0;
        int puxadas = 0;
        decimal custo = 0m;
        var escolhidos = Escolhidos();
        // Example: files of 10 and 20 pages with 3 copies give paginas = 10*3 + 20*3 = 90. folhas
        // and puxadas add each file's Total and Puxadas from MontagemPlanner.Contar, each times 3.
        foreach (var item in escolhidos)
        {
            var perfil = PerfilDe(item, copias);
            var conta = MontagemPlanner.Contar(perfil, item.PageCount, duplex);
            paginas += item.PageCount * copias;
            folhas += conta.Total * copias;
            puxadas += conta.Puxadas * copias;
            try
            {
                // Any exception from the estimate, including one raised with no cost table, is
                // swallowed, and that file adds nothing to custo.
                custo += CostEstimator.EstimateWith(item, perfil, _tabela!).Total;
            }
            catch
            {
                // Custo é só informação: uma falha na conta não pode travar a impressão.
            }
        }
        // The public totals are written only here, after validation has passed.
        PaginasPrevistas = paginas;
        FolhasPrevistas = folhas;
        FolhasPuxadas = puxadas;
        CustoPrevisto = custo;

        var itemDaVez = ItemDaVez;
        var reparticaoDaVez = Repartida;
        _estado.Inlines.Clear();
        if (itemDaVez.PageCount > 0)
        {
            // Quantas counts the pages in each list of the file on screen. A pulled count of 0
            // selects the wording for a file printed in full.
            var daMaquina = OrganizadorDePaginas.Quantas(
                reparticaoDaVez.Impressas, itemDaVez.PageCount);
            var daGaveta = OrganizadorDePaginas.Quantas(
                reparticaoDaVez.Puxadas, itemDaVez.PageCount);
            // The tray clause is added only when a pulled tray is set, for example ", puxadas da
            // Tray 2".
            var bandejaDaGaveta = string.IsNullOrWhiteSpace(reparticaoDaVez.BandejaPuxada)
                ? "" : $", puxadas da {reparticaoDaVez.BandejaPuxada}";
            _estado.Inlines.Add(new System.Windows.Documents.Run(
                daGaveta != 0
                    ? $"As {itemDaVez.PageCount} páginas estão distribuídas: "
                    : $"As {itemDaVez.PageCount} páginas saem impressas. ")
            {
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Paint.Ink,
            });
            _estado.Inlines.Add(new System.Windows.Documents.Run(
                daGaveta != 0
                    ? $"{daMaquina} impressas e {daGaveta} já prontas{bandejaDaGaveta}."
                    : "Nenhuma folha é puxada pronta."));
        }

        // Cada cópia sai com isto; folhas e custo já levam as cópias. Quando o pedido inteiro
        // é de um arquivo só e uma cópia só, o total repetiria o de cima e não entra na linha.
        var contaDaVez = MontagemPlanner.Contar(PerfilDe(itemDaVez, copias), itemDaVez.PageCount, duplex);
        // Per-copy sheet count of the file on screen. The combined part is added only with several
        // files or several copies. Example: one file with 2 copies adds "No total: N folha(s)"
        // with N already times 2.
        var linha = $"Cada cópia sai com {contaDaVez.Total} folha(s).";
        if (_itens.Count > 1 || copias > 1)
        {
            linha += "  " + (_itens.Count > 1 ? $"Os {_itens.Count} arquivos juntos" : "No total") + $": {folhas} folha(s)";
            // Cost appears only when _mostrarCusto allows it and the sum is above zero, which also
            // hides it when every estimate failed.
            if (_mostrarCusto && custo > 0)
                linha += $"  ·  {Moeda.Formatar(custo)}";
        }
        _resumo.Text = linha;

        // Preview numbers are rebuilt only while the column is visible. When it is shown again,
        // VirarAPrevia's redraw rebuilds them.
        if (_colunaDaPrevia is { Visibility: System.Windows.Visibility.Visible })
            AtualizarNumerosDaPrevia();
    }

    private void Confirmar()
    {
        if (_noDriver)
            return;
        // Validation runs again, so the results are taken only from a state Reclamacao accepts.
        if (Reclamacao() is not null)
            return;
        // The results are copied from the controls only now, just before DialogResult closes the
        // window.
        Printer = ImpressoraEscolhida();
        Cor = CorEscolhida();
        Side = LadoEscolhido();
        Copies = CopiasEscolhidas();
        DialogResult = true;
    }

    /// <summary>
    /// Um dos dois campos, com o título e o quadrado da cor dele, a bandeja ao lado e a dica
    /// embaixo.
    /// </summary>
    private System.Windows.UIElement Bloco(string titulo, WpfBrush corDoTitulo, WpfBrush corDoQuadrado,
        WpfBrush fundo, WpfBrush borda, WpfTextBox campo, WpfCombo bandeja, string dica, WpfBrush corDaDica)
    {
        // Builds a bordered card: a colored square and the title, then the field stretching beside
        // the tray combo, then the hint. The combo's left gap is set here. Both controls are
        // parented inside this card, so each can be passed to Bloco only once.
        var conteudo = new WpfStackPanel();
        var cabecalho = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        cabecalho.Children.Add(new System.Windows.Controls.Border
        {
            Width = 13,
            Height = 13,
            CornerRadius = new System.Windows.CornerRadius(3),
            Background = corDoQuadrado,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 7, 0),
        });
        cabecalho.Children.Add(new WpfTextBlock
        {
            Text = titulo,
            FontSize = 11,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = corDoTitulo,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        conteudo.Children.Add(cabecalho);

        // O campo é o que cresce; a bandeja tem sempre a mesma largura.
        var linha = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 7, 0, 0) };
        linha.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        linha.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(188) });
        bandeja.Margin = new System.Windows.Thickness(10, 0, 0, 0);
        System.Windows.Controls.Grid.SetColumn(campo, 0);
        System.Windows.Controls.Grid.SetColumn(bandeja, 1);
        linha.Children.Add(campo);
        linha.Children.Add(bandeja);
        conteudo.Children.Add(linha);

        conteudo.Children.Add(new WpfTextBlock
        {
            Text = dica,
            FontSize = 10.5,
            Foreground = corDaDica,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
        });

        return new System.Windows.Controls.Border
        {
            Background = fundo,
            BorderBrush = borda,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(12, 11, 12, 12),
            Margin = new System.Windows.Thickness(0, 11, 0, 0),
            Child = conteudo,
        };
    }

    /// <summary>
    /// As impressoras que a política deixa aparecer.
    /// </summary>
    private List<string> ImpressorasPermitidas() =>
        PrinterCatalog.ListPrinterNames().Where(_direitos.AllowsPrinter).ToList();

    /// <summary>A impressora lembrada, se ainda for permitida; senão a do padrão; senão a primeira.</summary>
    private string? PrimeiraImpressora(PrintProfile padrao, string? lembrada)
    {
        // The printer list is queried again, but a name from it still selects the combo entry,
        // because strings compare by value. Candidates are the remembered name, then the profile's
        // printer, each matched ignoring case. With none allowed the result is null, which leaves
        // the combo empty and Reclamacao asking for a printer.
        var permitidas = ImpressorasPermitidas();
        if (permitidas.Count == 0)
            return null;
        foreach (var candidata in new[] { lembrada, padrao.PrinterName })
        {
            if (string.IsNullOrWhiteSpace(candidata))
                continue;
            var encontrada = permitidas.FirstOrDefault(n =>
                string.Equals(n, candidata, StringComparison.CurrentCultureIgnoreCase));
            if (encontrada is not null)
                return encontrada;
        }
        return permitidas[0];
    }

    /// <summary>
    /// Cores que o desenhista pode escolher, na ordem em que aparecem. Só as permitidas.
    /// Se todas forem bloqueadas inclui tudo, para a caixa não ficar vazia.
    /// </summary>
    private List<ComboItem<ColorMode>> CoresPermitidas()
    {
        // The order here is the display order, and the first permitted entry is what
        // PrimeiroPermitido falls back to.
        var todas = new[]
        {
            ComboItem.Of("Colorido", ColorMode.Color),
            ComboItem.Of("Preto e branco", ColorMode.Grayscale),
        };
        var permitidas = todas.Where(o => _direitos.AllowsColor(o.Value)).ToList();
        return permitidas.Count > 0 ? permitidas : todas.ToList();
    }

    /// <summary>
    /// Lados que o desenhista pode escolher. Só os permitidos.
    /// Se todos forem bloqueados inclui tudo, para a caixa não ficar vazia.
    /// </summary>
    private List<ComboItem<DuplexMode>> LadosPermitidos()
    {
        var todos = new[]
        {
            ComboItem.Of("Só frente", DuplexMode.Simplex),
            ComboItem.Of("Frente e verso (lado maior)", DuplexMode.Vertical),
            ComboItem.Of("Frente e verso (lado menor)", DuplexMode.Horizontal),
        };
        // Same fallback as colors. The first permitted entry becomes the default when the
        // profile's side is not offered.
        var permitidos = todos.Where(o => _direitos.AllowsDuplex(o.Value)).ToList();
        return permitidos.Count > 0 ? permitidos : todos.ToList();
    }

    /// <summary>Primeiro item da caixa cuja chave bate com <paramref name="preferido"/>; senão o primeiro.</summary>
    private static object? PrimeiroPermitido<T>(WpfCombo combo, T preferido)
    {
        // Uses T's default equality. Returns null when the combo holds no ComboItem<T>, which
        // leaves nothing selected.
        var itens = combo.ItemsSource as IEnumerable<ComboItem<T>> is { } src
            ? src.ToList()
            : new List<ComboItem<T>>();
        return itens.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, preferido))
            ?? itens.FirstOrDefault();
    }

    /// <summary>
    /// Solta o bilhete do driver, que era da impressora anterior, e devolve ao botão a cor
    /// de sempre.
    /// </summary>
    private void LimparDriver()
    {
        _driver = null;
        _driverResumo = null;
        _driverImpressora = null;
        // The green mark set by AbrirDriver goes back to the normal ink.
        if (_pronto)
            _botaoDoDriver.Foreground = Paint.Ink;
    }

    /// <summary>
    /// Abre a janela do driver para a impressora da tela: o desenhista mexe nos grampeadores,
    /// bandejas e qualidade sem perder o QuaroVio de vista. De volta, o bilhete fica em
    /// <see cref="DriverSettings"/>.
    /// </summary>
    private void AbrirDriver()
    {
        var impressora = ImpressoraEscolhida();
        // Nothing happens without a printer or while a driver dialog is already open. The base
        // profile is the first file's, whichever file is on screen, with the screen's printer,
        // color and side written over it.
        if (impressora.Length == 0 || _noDriver)
            return;

        // Base: o que o desenhista já ajustou, com os seletores da tela por cima.
        var perfil = _itens[0].Settings.CloneForJob();
        perfil.PrinterName = impressora;
        perfil.ColorMode = CorEscolhida();
        perfil.Duplex = LadoEscolhido();
        // A bandeja não é da janela: a que o organizador entrega (Impressas/Puxadas) continua
        // valendo.
        perfil.PaperSource = "";

        byte[]? basePadrao = null;
        try
        {
            // Builds a starting ticket from the profile on top of any ticket already chosen. If
            // the driver throws, the dialog opens with the previous ticket, or with none.
            basePadrao = DevModeManager.BuildJobDevMode(impressora, perfil, _driver);
        }
        catch
        {
            // Driver recusando a consulta só significa janela sem valor nenhum de partida.
        }

        // The flag is raised before the dialog and lowered in finally, so a failing call cannot
        // leave Salvar and the remove link blocked.
        _noDriver = true;
        DriverDialogResult resultado;
        try
        {
            resultado = DevModeManager.ShowDialog(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                impressora,
                basePadrao ?? _driver);
        }
        finally
        {
            _noDriver = false;
        }

        // A driver error is shown as a warning and leaves any earlier ticket in place.
        if (resultado.Error is not null)
        {
            Aviso.Show(this, resultado.Error, "QuaroVio", WpfButtons.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }
        // Cancelling, or getting no ticket back, also keeps the earlier ticket.
        if (!resultado.Accepted || resultado.DevMode is null)
            return;

        // The ticket is tied to this printer name, so a later printer change lets LimparDriver
        // drop it.
        _driver = resultado.DevMode;
        _driverResumo = resultado.Summary;
        _driverImpressora = impressora;
        _botaoDoDriver.Foreground = Lic.Verde;

        // Os valores do <c>DEVMODE</c> vencem: a tela passa a mostrar o lado e a cor do driver.
        var ajustes = DevModeManager.ReadSettings(impressora, resultado.DevMode);
        // Side and color from the ticket reach the combos only when the combo offers them. A real
        // selection change already recalculates and redraws, and the calls below cover the case
        // where nothing changed.
        if (ajustes.DuplexMode is { } lado)
            Selecionar(_lado, lado);
        if (ajustes.Color is { } colorido)
            Selecionar(_cor, colorido ? ColorMode.Color : ColorMode.Grayscale);
        Recalcular();
        _ = DesenharAFolhaAsync();
    }

    /// <summary>Põe <paramref name="valor"/> na combo, se ele for uma das opções dela.</summary>
    private static void Selecionar<T>(WpfCombo combo, T valor)
    {
        // A value outside the combo's options is ignored, so a side or color the permissions left
        // out cannot be selected this way.
        var opcoes = combo.ItemsSource as IEnumerable<ComboItem<T>>;
        var escolhida = opcoes?.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, valor));
        if (escolhida is not null)
            combo.SelectedItem = escolhida;
    }

    /// <summary>
    /// Null when no preview was requested. Every preview method then returns early.
    /// </summary>
    private readonly SheetPreviewService? _servicoDePrevia;

    /// <summary>Desenho da folha em andamento, cancelado quando outro começa.</summary>
    private System.Threading.CancellationTokenSource? _desenhando;

    /// <summary>
    /// 0-based index of the side shown in the preview. The slider handler compares against it to
    /// tell the user's moves from code updates.
    /// </summary>
    private int _ladoNaTela;

    /// <summary>Coluna de prévia do lado direito; <c>null</c> sem serviço de prévia.</summary>
    private readonly System.Windows.FrameworkElement? _colunaDaPrevia;
    private readonly WpfImage? _folha;
    private readonly WpfTextBlock? _semFolha;

    /// <summary>Tarja sobre a folha que não é impressa, só puxada da bandeja.</summary>
    private readonly System.Windows.Controls.Border? _tarja;

    /// <summary>Rótulo de navegação da folha na tela.</summary>
    private readonly WpfTextBlock? _contaDaFolha;

    /// <summary>Observação sobre a folha na tela.</summary>
    private readonly WpfTextBlock? _obsDaFolha;

    /// <summary>
    /// Its range is reset to 0..sides-1 after each render, and its Value drives redraws through
    /// ValueChanged.
    /// </summary>
    private readonly System.Windows.Controls.Slider? _reguaDaFolha;
    private readonly WpfStackPanel? _numerosDaPrevia;

    private readonly WpfButton? _verPrevia;

    private async Task DesenharAFolhaAsync(bool manterLado = false)
    {
        // Returns early without a service or while the preview column is hidden. A hidden preview
        // is drawn again by VirarAPrevia when shown.
        if (_servicoDePrevia is null || _folha is null || _semFolha is null
            || _colunaDaPrevia?.Visibility != System.Windows.Visibility.Visible)
            return;

        // Any render still running is cancelled, and this call's source becomes the current one.
        // Only the newest call may touch the controls after its await.
        _desenhando?.Cancel();
        var meu = new System.Threading.CancellationTokenSource();
        _desenhando = meu;

        var item = ItemDaVez;
        // The numbers are refreshed even when no sheet can be drawn below.
        AtualizarNumerosDaPrevia();

        if (item.PageCount <= 0)
        {
            SemFolha("o programa ainda está lendo este arquivo");
            return;
        }
        var reclamacao = Reclamacao();
        if (reclamacao is not null)
        {
            SemFolha("arrume os campos para ver a folha");
            return;
        }

        // Copies are at least 1 for the preview profile.
        int copias = Math.Max(1, CopiasEscolhidas());
        // The profile is built here on the UI thread, because PerfilDe reads the combos. The
        // background task only uses copia, servico, ladoPedido and meu.
        var copia = item.CloneForPreview(PerfilDe(item, copias));
        var servico = _servicoDePrevia;
        // Without manterLado the stack starts again at its first side.
        var ladoPedido = manterLado ? _ladoNaTela : 0;
        SemFolha("montando a folha...");
        try
        {
            // Counting sides and rendering run on a pool thread. The requested side is clamped to
            // the count, so side 5 of a 4-sided stack renders side 3. A count of 0 yields no
            // sheet.
            var (folha, lados) = await System.Threading.Tasks.Task.Run(
                () =>
                {
                    var quantosLados = servico.CountSides(copia);
                    return quantosLados <= 0
                        ? (null, 0)
                        : (servico.Render(copia, Math.Clamp(ladoPedido, 0, quantosLados - 1), 520, meu.Token), quantosLados);
                },
                meu.Token);
            // After the await, the continuation runs on the UI thread. Results of a cancelled or
            // superseded call are dropped, so a slower older render cannot replace a newer sheet.
            if (meu.Token.IsCancellationRequested || !ReferenceEquals(_desenhando, meu))
                return;
            if (folha is null)
            {
                SemFolha("sem prévia para este arquivo");
                return;
            }

            // OnLoad reads the whole PNG stream during EndInit, and Freeze makes the finished
            // bitmap read-only.
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(folha.Png);
            bitmap.EndInit();
            bitmap.Freeze();
            _folha.Source = bitmap;
            _folha.Visibility = System.Windows.Visibility.Visible;
            _semFolha.Visibility = System.Windows.Visibility.Collapsed;
            // The overlay appears only for sheets whose kind marks them as inserted from the tray,
            // and names the current pulled tray.
            MostrarTarja(folha.Kind == SheetKind.Inserida, Repartida.BandejaPuxada);
            // _ladoNaTela takes the side actually rendered before the slider moves. The slider's
            // ValueChanged then sees no difference and starts no new render.
            _ladoNaTela = folha.SideIndex;
            if (_reguaDaFolha is not null)
            {
                // Maximum is set before Value, so the new value is not coerced down by the old
                // range.
                _reguaDaFolha.Maximum = Math.Max(0, lados - 1);
                _reguaDaFolha.Value = folha.SideIndex;
                // The slider can be used only when the stack has more than one side.
                _reguaDaFolha.IsEnabled = lados > 1;
            }
            if (_contaDaFolha is not null)
                _contaDaFolha.Text = folha.NavLabel;
            if (_obsDaFolha is not null)
            {
                _obsDaFolha.Text = folha.Caption;
                _obsDaFolha.Foreground = folha.Kind == SheetKind.Inserida
                    ? Lic.Laranja : Paint.Faint;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation stays silent. Any other failure is shown with its message in place of
            // the sheet.
            SemFolha("falha na prévia: " + ex.Message);
        }
    }

    private void MostrarTarja(bool puxada, string bandeja)
    {
        // For printed sheets the overlay is hidden. For pulled sheets the text names the tray in
        // upper case, or, with no tray set, only says the sheet is already done.
        if (_tarja is null) return;
        _tarja.Visibility = puxada ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (!puxada) return;
        if (_tarja.Child is WpfTextBlock t)
            t.Text = string.IsNullOrWhiteSpace(bandeja)
                ? "NÃO IMPRIME · FOLHA JÁ PRONTA"
                : "NÃO IMPRIME · PUXA DA " + bandeja.ToUpperInvariant();
    }

    private void SemFolha(string recado)
    {
        // Clears the image, overlay and captions and shows the message where the sheet would be.
        if (_folha is null || _semFolha is null) return;
        _folha.Source = null;
        _folha.Visibility = System.Windows.Visibility.Collapsed;
        _semFolha.Text = recado;
        _semFolha.Visibility = System.Windows.Visibility.Visible;
        MostrarTarja(false, "");
        if (_contaDaFolha is not null) _contaDaFolha.Text = "";
        if (_obsDaFolha is not null) _obsDaFolha.Text = "";
        if (_reguaDaFolha is not null)
        {
            // The slider collapses to a single position and is disabled until a real sheet
            // arrives. The side goes to 0 first, so the value the new maximum coerces to 0 is
            // already on screen for `ValueChanged` and no redraw starts over the requested side.
            _ladoNaTela = 0;
            _reguaDaFolha.Maximum = 0;
            _reguaDaFolha.IsEnabled = false;
        }
    }

    private void AtualizarNumerosDaPrevia()
    {
        if (_numerosDaPrevia is null) return;
        // The panel is rebuilt from scratch on each call. A file with an unknown page count leaves
        // it empty.
        _numerosDaPrevia.Children.Clear();

        var item = ItemDaVez;
        if (item.PageCount <= 0) return;

        int copias = Math.Max(1, CopiasEscolhidas());
        // Figures for this file use at least one copy, so numbers still show while the copies
        // field is invalid.
        var conta = MontagemPlanner.Contar(PerfilDe(item, copias), item.PageCount, EhDuplex());
        decimal custoDeste = 0m;
        try
        {
            // Cost failures are swallowed and leave custoDeste at 0, which hides the cost row.
            custoDeste = CostEstimator.EstimateWith(item, PerfilDe(item, copias), _tabela!).Total;
        }
        catch { }

        void Numero(string rotulo, string valor, bool azul)
        {
            var linha = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            linha.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            var rot = new WpfTextBlock { Text = rotulo, FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Paint.Faint };
            var num = new WpfTextBlock { Text = valor, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = azul ? Paint.Blue : Paint.Ink };
            System.Windows.Controls.Grid.SetColumn(rot, 0);
            System.Windows.Controls.Grid.SetColumn(num, 1);
            linha.Children.Add(rot);
            linha.Children.Add(num);
            _numerosDaPrevia.Children.Add(linha);
        }

        // Example: a stack of 9 printed sheets and 1 pulled sheet with 3 copies shows 27 and 3.
        Numero("FOLHAS IMPRESSAS", (conta.Impressas * copias).ToString(), azul: false);
        Numero("FOLHAS JÁ PRONTAS", (conta.Puxadas * copias).ToString(), azul: false);
        Numero("CÓPIAS", copias.ToString(), azul: false);
        if (_mostrarCusto && custoDeste > 0)
            Numero("CUSTO DESTE", Moeda.Formatar(custoDeste), azul: true);
        // The combined line uses FolhasPrevistas and CustoPrevisto from the last successful
        // Recalcular. It is skipped while the sheet total is 0.
        if (_itens.Count > 1 && FolhasPrevistas > 0)
        {
            _numerosDaPrevia.Children.Add(new WpfTextBlock
            {
                FontSize = 11.5, Foreground = Paint.Muted, TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 12, 0, 0),
                Text = $"Somando os {_itens.Count} arquivos: {FolhasPrevistas} folha(s)"
                    + (_mostrarCusto && CustoPrevisto > 0 ? "  ·  " + Moeda.Formatar(CustoPrevisto) : ""),
            });
        }
    }

    private System.Windows.FrameworkElement MontarColunaDaPrevia()
    {
        // All preview controls must already exist; this method only arranges them in the column.
        var painel = new WpfStackPanel { Margin = new System.Windows.Thickness(18, 16, 18, 16) };

        var cabecalho = new System.Windows.Controls.Grid();
        cabecalho.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        cabecalho.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var titulo = Lic.Rotulo("PRÉVIA DA FOLHA");
        titulo.Margin = new System.Windows.Thickness(0);
        var ocultar = Lic.Botao("Ocultar", onClick: (_, _) => VirarAPrevia());
        ocultar.Background = System.Windows.Media.Brushes.Transparent;
        ocultar.BorderThickness = new System.Windows.Thickness(0);
        ocultar.Foreground = Paint.Blue;
        ocultar.Cursor = System.Windows.Input.Cursors.Hand;
        ocultar.FontSize = 11.5;
        ocultar.Padding = new System.Windows.Thickness(0);
        System.Windows.Controls.Grid.SetColumn(titulo, 0);
        System.Windows.Controls.Grid.SetColumn(ocultar, 1);
        cabecalho.Children.Add(titulo);
        cabecalho.Children.Add(ocultar);
        painel.Children.Add(cabecalho);

        // _semFolha, _folha and _tarja share one grid cell, and later children draw on top. The
        // overlay, aligned to the bottom, covers the foot of the sheet.
        painel.Children.Add(new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0xF5, 0xF8)),
            BorderBrush = Paint.Line,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(4),
            Padding = new System.Windows.Thickness(14),
            MinHeight = 210,
            Margin = new System.Windows.Thickness(0, 11, 0, 0),
            Child = new System.Windows.Controls.Grid
            {
                Children = { _semFolha! }
            },
        });
        ((System.Windows.Controls.Grid)((System.Windows.Controls.Border)painel.Children[1]).Child!)
            .Children.Add(_folha!);
        ((System.Windows.Controls.Grid)((System.Windows.Controls.Border)painel.Children[1]).Child!)
            .Children.Add(_tarja!);

        // A régua percorre as folhas da pilha; a contagem e a observação ficam cada uma na
        // sua linha, embaixo.
        var navegacao = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 9, 0, 0) };
        navegacao.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        navegacao.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        navegacao.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        // The arrows only change the slider value. Redrawing is left to the slider's handler.
        var voltar = SetaDaFolha("◀", -1);
        var avancar = SetaDaFolha("▶", +1);
        _reguaDaFolha!.Margin = new System.Windows.Thickness(8, 0, 8, 0);
        System.Windows.Controls.Grid.SetColumn(voltar, 0);
        System.Windows.Controls.Grid.SetColumn(_reguaDaFolha, 1);
        System.Windows.Controls.Grid.SetColumn(avancar, 2);
        navegacao.Children.Add(voltar);
        navegacao.Children.Add(_reguaDaFolha);
        navegacao.Children.Add(avancar);
        painel.Children.Add(navegacao);
        painel.Children.Add(_contaDaFolha!);
        painel.Children.Add(_obsDaFolha!);

        // Os números do arquivo da vez: folhas impressas, já prontas, cópias e custo.
        painel.Children.Add(_numerosDaPrevia!);

        // Only a left border, which separates the column from the form.
        return new System.Windows.Controls.Border
        {
            Width = LarguraDaPrevia,
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = Paint.Line,
            BorderThickness = new System.Windows.Thickness(1, 0, 0, 0),
            Child = painel,
        };
    }

    private WpfButton SetaDaFolha(string glifo, int passo)
    {
        // Setas pequenas, coladas na régua.
        var b = new WpfButton
        {
            Content = glifo,
            Width = 26,
            Height = 22,
            FontSize = 9,
            Padding = new System.Windows.Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        b.Click += (_, _) =>
        {
            if (_reguaDaFolha is null)
                return;
            // Clamped to the slider's range. At either end the value does not change and no redraw
            // starts.
            _reguaDaFolha.Value = Math.Clamp(
                _ladoNaTela + passo,
                _reguaDaFolha.Minimum, _reguaDaFolha.Maximum);
        };
        return b;
    }

    /// <summary>
    /// Mostra ou esconde a prévia à direita, e alarga ou estreita a janela para ela.
    /// </summary>
    private void VirarAPrevia()
    {
        if (_colunaDaPrevia is null || _verPrevia is null) return;
        // Toggles the column, swaps in the reopen link, and resizes the window to match. When the
        // column is shown it redraws, because draws are skipped while hidden.
        bool visivel = _colunaDaPrevia.Visibility != System.Windows.Visibility.Visible;
        _colunaDaPrevia.Visibility = visivel
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        _verPrevia.Visibility = visivel
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        Width = visivel ? LarguraFechada + LarguraDaPrevia : LarguraFechada;
        if (visivel)
            _ = DesenharAFolhaAsync();
    }

    /// <summary>Laranja escuro para os textos do bloco das páginas já impressas.</summary>
    private static readonly System.Windows.Media.SolidColorBrush LaranjaEscrito =
        new(System.Windows.Media.Color.FromRgb(0xC2, 0x51, 0x00));

    /// <summary>Como o desenhista repartiu um arquivo: o que sai da máquina e o que já volta pronto.</summary>
    private sealed class Reparticao
    {
        /// <summary>
        /// A new split prints every page ("1-fim") and pulls none. An empty tray string means no
        /// tray picked.
        /// </summary>
        public string Impressas = "1-fim";
        public string Puxadas = "";
        public string BandejaImpressa = "";
        public string BandejaPuxada = "";
    }
}
