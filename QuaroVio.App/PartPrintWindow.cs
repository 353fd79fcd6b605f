/*
 * Prints only part of one or more documents: the cover, the interior, or pages the user types. It
 * never writes to any document's own settings. For typed pages, each document keeps a list of rows
 * in `_divisoes`, and each row sends one range to one printer with its own color, side and
 * optional driver blob. The cover and interior modes use the single printer, color and side combos
 * and the `_driver` fields instead. Almost every edit runs `Recalcular`, which validates input,
 * totals pages, sheets and cost, and turns the Print button on or off. Edits also run
 * `DesenharAFolhaAsync`, which renders the side preview on a worker thread. `Confirmar` copies the
 * final choices into the public properties and then sets `DialogResult`. The constructor builds
 * every control first and sets `_pronto` last, so handlers that fire during setup do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

/// <summary>
/// Imprime só uma parte dos arquivos (a capa, o miolo ou as páginas escolhidas) sem mexer na
/// configuração deles. Nas páginas escolhidas, cada arquivo pode ser dividido entre várias
/// impressoras, cada uma com a cor, o lado e o driver dela, e uma coluna ao lado mostra a prévia
/// da folha com os números da impressão.
/// </summary>
public sealed class PartPrintWindow : Window
{
    /// <summary>
    /// The documents the window works on. `ItemDaVez` indexes into this list with a clamped
    /// `_naTela`, and the constructor calls `_itens.Max`, which throws on an empty list, so the
    /// list must hold at least one item.
    /// </summary>
    private readonly IReadOnlyList<DocumentItem> _itens;
    private readonly ParteDoArquivo _parte;
    private readonly PrintProfile _padrao;
    private readonly CostTable _tabela;
    private readonly bool _mostrarCusto;
    private readonly UserPermissions _direitos;
    private readonly ComboBox _impressora;
    private readonly ComboBox _cor;
    private readonly ComboBox _lado;
    private readonly TextBox _copias;
    private readonly TextBlock _resumo;
    private readonly Button _ok;
    private readonly CheckBox? _contracapa;
    /// <summary>
    /// Index of the highlighted row in the on-screen document's division. Rows can be removed or a
    /// document swapped, so `LinhaDaVez` and `MontarTabela` clamp it again before each use.
    /// </summary>
    private int _linhaNaTela;
    private readonly StackPanel? _tabelaDaDivisao;
    private readonly TextBlock? _sobra;
    /// <summary>
    /// Index of the document shown on the card. `AndarDeArquivo` changes it with wraparound, and
    /// `ErroDasPaginas` compares it to leave the file name off errors for the on-screen document.
    /// </summary>
    private int _naTela;
    /// <summary>
    /// The first row's range box, reset on every table rebuild. The `Loaded` handler focuses it so
    /// the user can type pages at once.
    /// </summary>
    private TextBox? _focoInicial;
    /// <summary>
    /// Range box of the highlighted row in the latest table build. After `MarcarLinha` rebuilds the
    /// table, focus is moved to this new box, because the box that had focus is gone.
    /// </summary>
    private TextBox? _faixaAberta;
    private readonly TextBlock? _nomeDoArquivo;
    private readonly TextBlock? _subDoArquivo;
    private readonly TextBlock? _contador;
    private readonly Button? _anterior;
    private readonly Button? _proximo;
    private readonly TextBlock? _erroDoCampo;
    private readonly SheetPreviewService? _servicoDePrevia;
    private readonly FrameworkElement? _colunaDaPrevia;
    private readonly Image? _folha;
    private readonly TextBlock? _semFolha;
    private readonly TextBlock? _contaDaFolha;
    private readonly TextBlock? _obsDaFolha;
    private readonly Slider? _reguaDaFolha;
    private readonly Button? _verPrevia;
    private readonly StackPanel? _numerosDaPrevia;
    /// <summary>
    /// Index of the preview side on screen. It is reset to 0 when the document, row or division
    /// changes, and is set from the rendered result after each draw.
    /// </summary>
    private int _ladoNaTela;
    /// <summary>
    /// Token source of the newest preview render. Each draw cancels the previous one and keeps its
    /// own source, so a late result can be detected by reference and dropped.
    /// </summary>
    private CancellationTokenSource? _desenhando;

    private readonly StackPanel? _linhaDoDriver;
    private readonly CaixaDaFolha _caixaDaFolha;
    private readonly SeparatorPlan? _modeloDaFolha;
    /// <summary>
    /// Driver blob for the cover and interior modes, with its summary and the printer it was made
    /// for. In chosen-pages mode every row keeps its own copy instead.
    /// </summary>
    private byte[]? _driver;
    private string? _driverResumo;
    private string? _driverImpressora;
    /// <summary>
    /// Stays false until the end of the constructor. `Recalcular` and `DesenharDriver` return at
    /// once while it is false, because the controls they touch may not exist yet.
    /// </summary>
    private bool _pronto;
    /// <summary>
    /// True while a driver dialog is open. It blocks a second dialog and makes `Confirmar` return
    /// without closing the window.
    /// </summary>
    private bool _noDriver;

    /// <summary>
    /// Window width without the preview column. Opening the preview widens the window by
    /// `LarguraDaPrevia`, so the left column keeps its size.
    /// </summary>
    private const double LarguraFechada = 560;
    private const double LarguraDaPrevia = 296;

    /// <summary>
    /// Totals from the last `Recalcular` run that passed all of its checks. The preview footer and
    /// callers of the window read them.
    /// </summary>
    public int PaginasPrevistas { get; private set; }
    public int FolhasPrevistas { get; private set; }
    public decimal CustoPrevisto { get; private set; }
    public SeparatorPlan Folha { get; private set; }
    public int FolhasDeSeparacaoPrevistas { get; private set; }

    public string NomeDaParte => NomeDaParteDe(ItemDaVez);

    /// <summary>
    /// In chosen-pages mode this reports the highlighted row of the document on screen, not a
    /// window-wide value. The two properties below follow the same rule.
    /// </summary>
    public byte[]? DriverSettings => _parte != ParteDoArquivo.Escolhida ? _driver : LinhaDaVez().Driver;

    public string? DriverSummary => _parte != ParteDoArquivo.Escolhida ? _driverResumo : LinhaDaVez().DriverResumo;

    public string? DriverPrinter => _parte != ParteDoArquivo.Escolhida ? _driverImpressora : LinhaDaVez().DriverImpressora;

    /// <summary>
    /// Segments for the document on screen only. `TrechosDe` gives the segments for any other
    /// document.
    /// </summary>
    public List<PrintSegment> Trechos => TrechosDe(ItemDaVez);

    public string Printer { get; private set; } = "";
    public ColorMode Cor { get; private set; } = ColorMode.Color;
    public Duplex Side { get; private set; } = Duplex.Simplex;
    public int Copies { get; private set; } = 1;

    /// <summary>Faixa de páginas da parte, no arquivo que está na tela.</summary>
    public string Range { get; private set; } = "";

    /// <summary>Cada linha de cada arquivo escolhido.</summary>
    private readonly Dictionary<DocumentItem, List<LinhaDaDivisao>> _divisoes = new();

    /// <summary>Uma linha da divisão: uma faixa saindo em uma impressora, com a cor, o lado e os
    /// ajustes dessa impressora. Vale só para esta impressão: o arquivo guarda a divisão dele à parte.</summary>
    private sealed class LinhaDaDivisao
    {
        /// <summary>
        /// An empty range means the whole document: `TrechosDe`, `PaginasDaLinha` and
        /// `PerfilDaLinha` all swap in "1-fim". `DriverImpressora` records which printer the blob
        /// was made for, since the blob only applies to that machine.
        /// </summary>
        public string Faixa = "";
        public string Impressora = "";
        public ColorMode Cor = ColorMode.Color;
        public Duplex Lado = Duplex.Simplex;
        public byte[]? Driver;
        public string? DriverResumo;
        public string? DriverImpressora;
    }

    /// <summary>O arquivo que está aberto no cartão.</summary>
    private QuaroVio.Core.Models.DocumentItem ItemDaVez => _itens[System.Math.Clamp(_naTela, 0, _itens.Count - 1)];

    /// <summary>
    /// Moves to the previous or next document, with wraparound. `Count` is added before the modulo
    /// because C# `%` keeps the sign of the left operand. For example, with 3 documents at index 0
    /// and step -1: (0 - 1 + 3) % 3 = 2. The row and side reset, because they belong to the
    /// document being left.
    /// </summary>
    private void AndarDeArquivo(int passo)
    {
        if (_itens.Count < 2)
        {
            return;
        }
        _naTela = (_naTela + passo + _itens.Count) % _itens.Count;
        _linhaNaTela = 0;
        _ladoNaTela = 0;
        MostrarOArquivoDaVez();
        Recalcular();
        DesenharAFolhaAsync();
    }

    // ===== Várias impressoras na mesma página =====

    private List<LinhaDaDivisao> LinhasDe(DocumentItem item)
    {
        // Creates the division on first use and stores it, so any read also adds an entry.
        // `ErroDasPaginas` and `ImpressorasDaFolha` therefore give every document a default row.
        // The new row takes the printer currently selected in `_impressora`, and the color and
        // side from `CorInicial` and `LadoInicial`.
        if (_divisoes.TryGetValue(item, out var atual))
        {
            return atual;
        }
        var linhas = new List<LinhaDaDivisao>
        {
            new()
            {
                // `_impressora` must already exist when this runs. The constructor creates it
                // before the first table build, and `Recalcular` is blocked by `_pronto` until
                // then.
                Impressora = _impressora.SelectedItem as string ?? "",
                Cor = CorInicial(),
                Lado = LadoInicial(),
            },
        };
        _divisoes[item] = linhas;
        return linhas;
    }

    private List<LinhaDaDivisao> LinhasDaVez() => LinhasDe(ItemDaVez);

    private LinhaDaDivisao LinhaDaVez()
    {
        var linhas = LinhasDaVez();
        // Clamps and writes the index back, because a removal or a document switch can leave it
        // past the end. Every division keeps at least one row, so Count - 1 is never negative
        // here.
        _linhaNaTela = System.Math.Clamp(_linhaNaTela, 0, linhas.Count - 1);
        return linhas[_linhaNaTela];
    }

    /// <summary>Mostra no cartão o arquivo da vez e monta a tabela da divisão dele.</summary>
    private void MostrarOArquivoDaVez()
    {
        // The table exists only in chosen-pages mode, so in the other modes this method does
        // nothing.
        if (_tabelaDaDivisao is null)
        {
            return;
        }
        var item = ItemDaVez;
        if (_nomeDoArquivo is not null)
        {
            _nomeDoArquivo.Text = item.FileName;
        }
        if (_contador is not null)
        {
            _contador.Text = $"{_naTela + 1} / {_itens.Count}";
        }
        if (_subDoArquivo is not null)
        {
            // A page count of 0 or less means the document has not been read yet. In that state
            // the range boxes are disabled and the preview shows a waiting message.
            _subDoArquivo.Text = item.PageCount > 0
                ? $"{item.PageCount} páginas no arquivo"
                : "o programa ainda está lendo este arquivo";
        }
        MontarTabela();
    }

    private void MontarTabela()
    {
        if (_tabelaDaDivisao is null)
        {
            return;
        }
        // Rebuilds every row from scratch. Each row's handlers capture their index, so rebuilding
        // after every add, remove or printer change keeps those indices matched to the list.
        _tabelaDaDivisao.Children.Clear();
        _tabelaDaDivisao.Children.Add(CabecalhoDaTabela());

        var linhas = LinhasDaVez();
        // Clamped before the loop so exactly one valid row is drawn as open and becomes
        // `_faixaAberta`.
        _linhaNaTela = System.Math.Clamp(_linhaNaTela, 0, linhas.Count - 1);
        for (var i = 0; i < linhas.Count; i++)
        {
            _tabelaDaDivisao.Children.Add(LinhaDaTabela(linhas[i], i, linhas.Count));
        }
        AtualizarSobra();
    }

    /// <summary>As colunas fixas da tabela: páginas, impressora, botão do driver e botão ✕.</summary>
    private static Grid ColunasDaTabela()
    {
        // The header and every row use this same column layout, so headers line up with the boxes
        // below them. The columns are the star-sized range, the printer, the driver button and the
        // remove button.
        var tabela = new Grid();
        tabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });
        tabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        tabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        return tabela;
    }

    private UIElement CabecalhoDaTabela()
    {
        var tabela = ColunasDaTabela();
        tabela.Margin = new Thickness(11, 8, 10, 7);
        var titulos = new[] { "PÁGINAS", "IMPRESSORA", "", "" };
        for (var c = 0; c < titulos.Length; c++)
        {
            // The two button columns have no title. They are skipped, and the column indices still
            // line up with the row layout.
            if (titulos[c].Length == 0)
            {
                continue;
            }
            var titulo = new TextBlock
            {
                Text = titulos[c],
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Paint.Faint,
                Margin = new Thickness(c == 0 ? 0 : 8, 0, 0, 0),
            };
            Grid.SetColumn(titulo, c);
            tabela.Children.Add(titulo);
        }
        return new Border
        {
            Background = Paint.Soft,
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = tabela,
        };
    }

    private UIElement LinhaDaTabela(LinhaDaDivisao linha, int indice, int quantas)
    {
        // The open row gets the blue background, and its range box becomes `_faixaAberta`.
        var aberta = indice == _linhaNaTela;

        var colunas = ColunasDaTabela();
        colunas.Margin = new Thickness(11, 9, 10, 0);
        var faixa = Lic.Caixa(linha.Faixa);
        faixa.Height = 30;
        // Ranges can't be checked against an unknown page count, so the box stays disabled until
        // the document has been read.
        faixa.IsEnabled = ItemDaVez.PageCount > 0;
        faixa.TextChanged += (_, _) =>
        {
            // Stores the trimmed text on the row right away. The shortfall note, the totals and
            // the preview are then rebuilt from the rows, not from the text box.
            linha.Faixa = faixa.Text.Trim();
            AtualizarSobra();
            Recalcular();
            DesenharAFolhaAsync();
        };
        // Focusing a row's range box makes it the current row, so the preview and numbers follow
        // the row being typed in. Marking another row rebuilds the table, so the focus moves on to
        // that row's new box.
        faixa.GotKeyboardFocus += (_, _) =>
        {
            var antes = _faixaAberta;
            MarcarLinha(indice);
            // `MarcarLinha` rebuilds the table only when the row changes. In that case
            // `_faixaAberta` now points to a new box and focus follows it. When the row is already
            // open, nothing is rebuilt and focus stays where it is.
            if (!ReferenceEquals(_faixaAberta, antes)) _faixaAberta?.Focus();
        };
        if (aberta)
        {
            _faixaAberta = faixa;
        }
        Grid.SetColumn(faixa, 0);
        colunas.Children.Add(faixa);
        if (indice == 0)
        {
            _focoInicial = faixa;
        }

        // `SelectedItem` is null for a row with no printer. The row text is matched against the
        // allowed names, so a printer the user is no longer allowed to use shows as empty.
        var maquina = new ComboBox
        {
            Height = 30,
            ItemsSource = ImpressorasPermitidas(),
            SelectedItem = linha.Impressora.Length > 0 ? linha.Impressora : null,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // This handler is attached after the initializer sets `SelectedItem`, so building the row
        // neither clears its driver nor starts another rebuild. A real change rebuilds the table,
        // so the driver button's enabled state and tooltip follow the new printer.
        maquina.SelectionChanged += (_, _) =>
        {
            linha.Impressora = maquina.SelectedItem as string ?? "";
            // O driver escolhido antes era de outra impressora: sai junto.
            linha.Driver = null;
            linha.DriverResumo = null;
            linha.DriverImpressora = null;
            _linhaNaTela = indice;
            MontarTabela();
            Recalcular();
            DesenharAFolhaAsync();
        };
        Grid.SetColumn(maquina, 1);
        colunas.Children.Add(maquina);

        var driver = new Button
        {
            Content = "⚙",
            Height = 30,
            Width = 28,
            FontSize = 13,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            IsEnabled = linha.Impressora.Length > 0,
            ToolTip = linha.Impressora.Length == 0
                ? "Escolha a impressora primeiro"
                : $"Abrir a janela do driver de {linha.Impressora} (grampo, dobra, bandeja) só para esta impressão",
        };
        if (linha.Driver is { Length: > 0 })
        {
            driver.Foreground = Lic.Verde;
        }
        // Marks the row current without a rebuild. `AbrirDriverDaLinha` rebuilds the table itself
        // once the dialog is accepted.
        driver.Click += (_, _) =>
        {
            _linhaNaTela = indice;
            AbrirDriverDaLinha(linha);
        };
        Grid.SetColumn(driver, 2);
        colunas.Children.Add(driver);

        var tirar = new Button
        {
            Content = "✕",
            Height = 30,
            Width = 26,
            FontSize = 11,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand,
            IsEnabled = quantas > 1,
            ToolTip = quantas > 1 ? "Tirar esta impressora" : "É a única impressora da lista",
        };
        if (quantas > 1)
        {
            tirar.Foreground = Lic.Vermelho;
        }
        // The index captured here stays valid because every removal rebuilds the whole table.
        tirar.Click += (_, _) => TirarImpressora(indice);
        Grid.SetColumn(tirar, 3);
        colunas.Children.Add(tirar);

        var segunda = new Grid { Margin = new Thickness(11, 6, 10, 0) };
        segunda.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
        segunda.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var cor = new ComboBox { Height = 28, FontSize = 12, ItemsSource = CoresPermitidas() };
        // If the row's color is not allowed, `PrimeiroPermitido` falls back to the first allowed
        // option. The next line writes that choice back so the row matches the screen. Example: a
        // row set to `Color` for a user allowed only `Grayscale` shows "Preto e branco" and is
        // stored as `Grayscale`.
        cor.SelectedItem = PrimeiroPermitido(cor, linha.Cor);
        linha.Cor = (cor.SelectedItem as ComboItem<ColorMode>)?.Value ?? linha.Cor;
        // Attached after the initial selection, so it runs only on user changes. It does not
        // rebuild the table, which would close the open drop-down.
        cor.SelectionChanged += (_, _) =>
        {
            linha.Cor = (cor.SelectedItem as ComboItem<ColorMode>)?.Value ?? ColorMode.Color;
            _linhaNaTela = indice;
            Recalcular();
            DesenharAFolhaAsync();
        };
        Grid.SetColumn(cor, 0);
        segunda.Children.Add(cor);

        var lado = new ComboBox { Height = 28, FontSize = 12, ItemsSource = LadosPermitidos(), Margin = new Thickness(8, 0, 0, 0) };
        // Same fallback and write-back as for color. A side the user may not use is replaced by
        // the first allowed side.
        lado.SelectedItem = PrimeiroPermitido(lado, linha.Lado);
        linha.Lado = (lado.SelectedItem as ComboItem<Duplex>)?.Value ?? linha.Lado;
        lado.SelectionChanged += (_, _) =>
        {
            linha.Lado = (lado.SelectedItem as ComboItem<Duplex>)?.Value ?? Duplex.Simplex;
            _linhaNaTela = indice;
            Recalcular();
            DesenharAFolhaAsync();
        };
        Grid.SetColumn(lado, 1);
        segunda.Children.Add(lado);

        var pilha = new StackPanel();
        pilha.Children.Add(colunas);
        pilha.Children.Add(segunda);
        if (linha.Driver is { Length: > 0 })
        {
            pilha.Children.Add(new TextBlock
            {
                Text = "Driver: " + (string.IsNullOrWhiteSpace(linha.DriverResumo)
                    ? "ajustes guardados para esta impressão"
                    : linha.DriverResumo),
                FontSize = 11,
                Foreground = Lic.Verde,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(11, 6, 10, 0),
            });
        }
        pilha.Children.Add(new Border { Height = 10 });

        var caixa = new Border
        {
            Background = aberta ? Lic.FundoAzul : System.Windows.Media.Brushes.Transparent,
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(0, 0, 0, indice == quantas - 1 ? 0 : 1),
            Child = pilha,
        };
        // A click anywhere on the row block makes that row current. A click on the current row
        // does nothing.
        caixa.MouseLeftButtonUp += (_, _) => MarcarLinha(indice);
        return caixa;
    }

    private void MarcarLinha(int indice)
    {
        // Returning on the same row matters: a rebuild would replace the range box the user is
        // typing in.
        if (indice == _linhaNaTela)
        {
            return;
        }
        _linhaNaTela = indice;
        _ladoNaTela = 0;
        MontarTabela();
        Recalcular();
        DesenharAFolhaAsync();
    }

    /// <summary>
    /// Adds a row prefilled with the pages that `TextoDeFaixa.Sobra` reports as uncovered by the
    /// existing rows. It also picks a printer not yet used in this division and copies color and
    /// side from the last row. The new row becomes current and the preview goes back to side 0.
    /// </summary>
    private void AcrescentarImpressora()
    {
        var linhas = LinhasDaVez();
        var item = ItemDaVez;
        var juntas = linhas.Select(l => l.Faixa).ToList();
        var sobra = TextoDeFaixa.Sobra(juntas, item.PageCount);
        linhas.Add(new LinhaDaDivisao
        {
            Faixa = sobra,
            Impressora = OutraImpressora(linhas),
            Cor = linhas[^1].Cor,
            Lado = linhas[^1].Lado,
        });
        _linhaNaTela = linhas.Count - 1;
        _ladoNaTela = 0;
        MontarTabela();
        Recalcular();
        DesenharAFolhaAsync();
    }

    /// <summary>Dá a impressora que ainda não saiu nesta divisão. Se todas já estão, a primeira.</summary>
    private string OutraImpressora(List<LinhaDaDivisao> linhas)
    {
        // Names are compared by current culture, ignoring case. With every allowed printer already
        // used, the first allowed one is repeated. With none allowed, the row gets an empty name,
        // and `ErroDasPaginas` then asks for a printer.
        var usadas = linhas.Select(l => l.Impressora).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var disponiveis = ImpressorasPermitidas();
        var livre = disponiveis.FirstOrDefault(n => !usadas.Contains(n));
        return livre ?? (disponiveis.Count > 0 ? disponiveis[0] : "");
    }

    private void TirarImpressora(int indice)
    {
        var linhas = LinhasDaVez();
        // The last row can't be removed. `LinhaDaVez` and `MontarTabela` depend on each division
        // keeping at least one row.
        if (linhas.Count < 2)
        {
            return;
        }
        linhas.RemoveAt(indice);
        _linhaNaTela = System.Math.Clamp(_linhaNaTela, 0, linhas.Count - 1);
        _ladoNaTela = 0;
        MontarTabela();
        Recalcular();
        DesenharAFolhaAsync();
    }

    private void AtualizarSobra()
    {
        if (_sobra is null)
        {
            return;
        }
        var item = ItemDaVez;
        // The range can't be measured before the page count is known, so the note stays blank.
        if (item.PageCount <= 0)
        {
            _sobra.Text = "";
            return;
        }
        var juntas = LinhasDaVez().Select(l => l.Faixa).ToList();
        var sobra = TextoDeFaixa.Sobra(juntas, item.PageCount);
        // Overlaps are checked only when there are two or more rows, since one row can't overlap
        // another.
        var repetidas = juntas.Count > 1 ? TextoDeFaixa.Repetidas(juntas, item.PageCount) : "";
        var avisos = new List<string>();
        if (sobra.Length > 0)
        {
            avisos.Add($"Não saem: {sobra}");
        }
        if (repetidas.Length > 0)
        {
            avisos.Add($"Em duas linhas: {repetidas} (sai só na de cima)");
        }
        if (avisos.Count == 0)
        {
            _sobra.Text = $"As {item.PageCount} páginas têm impressora.";
            _sobra.Foreground = Lic.Verde;
            return;
        }
        _sobra.Text = string.Join("  ·  ", avisos);
        // Amber when any page is in two rows, muted when pages are only left over. The all-covered
        // case above shows green.
        _sobra.Foreground = repetidas.Length > 0 ? Lic.Ambar : Paint.Muted;
    }

    /// <summary>Copia a divisão da tela, com os ajustes de driver, para os outros arquivos.</summary>
    private void EspalharIntervalo()
    {
        var linhas = LinhasDaVez();
        foreach (var item in _itens)
        {
            if (ReferenceEquals(item, ItemDaVez))
            {
                continue;
            }
            // Each row is copied field by field, and `ToArray` gives every document its own driver
            // buffer. A later driver change on one document therefore does not reach the others.
            // The document on screen keeps its own list object.
            _divisoes[item] = linhas.Select(l => new LinhaDaDivisao
            {
                Faixa = l.Faixa,
                Impressora = l.Impressora,
                Cor = l.Cor,
                Lado = l.Lado,
                Driver = l.Driver?.ToArray(),
                DriverResumo = l.DriverResumo,
                DriverImpressora = l.DriverImpressora,
            }).ToList();
        }
        MontarTabela();
        Recalcular();
    }

    private void LimparIntervalos()
    {
        // Drops every division. `LinhasDe` then recreates one default row per document on demand,
        // seeded from the current `_impressora` selection.
        _divisoes.Clear();
        _linhaNaTela = 0;
        _ladoNaTela = 0;
        MostrarOArquivoDaVez();
        Recalcular();
        DesenharAFolhaAsync();
    }

    // ===== Prévia da folha =====

    /// <summary>A coluna que aparece do lado: a folha do arquivo que estiver aberto no cartão.</summary>
    private FrameworkElement MontarColunaDaPrevia()
    {
        // Dereferences the preview controls with `!`. The constructor must create `_semFolha`,
        // `_folha`, `_reguaDaFolha`, `_contaDaFolha`, `_obsDaFolha` and `_numerosDaPrevia` before
        // calling this.
        var pilha = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
        var titulo = new Grid();
        titulo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titulo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rotulo = Lic.Rotulo("PRÉVIA DA FOLHA");
        rotulo.Margin = new Thickness(0);
        var fechar = Lic.Botao("Ocultar", null, (_, _) => VirarAPrevia());
        fechar.Background = System.Windows.Media.Brushes.Transparent;
        fechar.BorderThickness = new Thickness(0);
        fechar.Foreground = Paint.Blue;
        fechar.Cursor = Cursors.Hand;
        fechar.FontSize = 11.5;
        fechar.Padding = new Thickness(0);
        Grid.SetColumn(rotulo, 0);
        Grid.SetColumn(fechar, 1);
        titulo.Children.Add(rotulo);
        titulo.Children.Add(fechar);
        pilha.Children.Add(titulo);

        // A folha: o máximo que cabe na janela, com a margem branca da página em volta do papel.
        var moldura = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 245, 248)),
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14),
            MinHeight = 196,
            Margin = new Thickness(0, 11, 0, 0),
            Child = new Grid
            {
                Children = { _semFolha!, _folha! },
            },
        };
        pilha.Children.Add(moldura);

        var setas = new Grid { Margin = new Thickness(0, 9, 0, 0) };
        setas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        setas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        setas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var anterior = SetaDaFolha("◀", -1);
        var proximo = SetaDaFolha("▶", 1);
        _reguaDaFolha!.Margin = new Thickness(8, 0, 8, 0);
        Grid.SetColumn(anterior, 0);
        Grid.SetColumn(_reguaDaFolha, 1);
        Grid.SetColumn(proximo, 2);
        setas.Children.Add(anterior);
        setas.Children.Add(_reguaDaFolha);
        setas.Children.Add(proximo);
        pilha.Children.Add(setas);

        pilha.Children.Add(_contaDaFolha!);
        pilha.Children.Add(_obsDaFolha!);
        pilha.Children.Add(_numerosDaPrevia!);

        return new Border
        {
            Width = LarguraDaPrevia,
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = pilha,
        };
    }

    private Button SetaDaFolha(string glifo, int passo)
    {
        var botao = new Button
        {
            Content = glifo,
            Width = 26,
            Height = 22,
            FontSize = 9,
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        // Moves the slider by one side within its range. The slider's `ValueChanged` handler does
        // the redraw. At side 0, "◀" clamps to 0, the value doesn't change, and nothing is drawn.
        botao.Click += (_, _) =>
        {
            if (_reguaDaFolha is null)
            {
                return;
            }
            var novo = System.Math.Clamp(_ladoNaTela + passo, _reguaDaFolha.Minimum, _reguaDaFolha.Maximum);
            _reguaDaFolha.Value = novo;
        };
        return botao;
    }

    /// <summary>Mostra ou esconde a prévia. A janela cresce para a direita, não empurra as caixas.</summary>
    private void VirarAPrevia()
    {
        if (_colunaDaPrevia is null || _verPrevia is null)
        {
            return;
        }
        // Toggles between the two widths, for example 560 closed and 560 + 296 = 856 open. The
        // "Ver prévia" link is shown only while the column is hidden.
        var aberta = _colunaDaPrevia.Visibility == Visibility.Visible;
        _colunaDaPrevia.Visibility = aberta ? Visibility.Collapsed : Visibility.Visible;
        _verPrevia.Visibility = aberta ? Visibility.Visible : Visibility.Collapsed;
        Width = aberta ? LarguraFechada : LarguraFechada + LarguraDaPrevia;
        // Draws are skipped while the column is hidden, so opening it must start a fresh draw.
        if (!aberta)
        {
            DesenharAFolhaAsync();
        }
    }

    /// <summary>
    /// Errors are handled inside, so the call sites fire it without awaiting. With `manterLado`
    /// true, the side on screen is kept, which is how slider moves draw. Every other trigger starts
    /// from side 0.
    /// </summary>
    private async System.Threading.Tasks.Task DesenharAFolhaAsync(bool manterLado = false)
    {
        if (_servicoDePrevia is null || _folha is null || _semFolha is null)
        {
            return;
        }
        // Hidden previews cost nothing. `VirarAPrevia` draws again when the column is shown.
        if (_colunaDaPrevia?.Visibility != Visibility.Visible)
        {
            return;
        }

        // Cancels the render in flight and becomes the newest one. Results are later accepted only
        // if `_desenhando` still points to this source.
        _desenhando?.Cancel();
        var meu = new CancellationTokenSource();
        _desenhando = meu;

        var item = ItemDaVez;
        // The numbers come from the boxes alone, so they update before the slower render starts.
        AtualizarNumerosDaPrevia(item);

        if (item.PageCount <= 0)
        {
            SemFolha("o programa ainda está lendo este arquivo");
            return;
        }
        if (TextoDeFaixa.Conferir(FaixaDaVez(), item.PageCount) is not null)
        {
            SemFolha("arrume as páginas para ver a folha");
            return;
        }

        // O rascunho leva a impressora, as páginas e o lado das caixas agora: a prévia responde ao
        // mexer, sem esperar gravar na ficha.
        var copias = System.Math.Max(1, CopiasEscolhidas());
        // The preview runs on a copy of the document built with the on-screen choices. The
        // document itself is left unchanged.
        var copia = item.CloneForPreview(PerfilDaImpressao(item, copias));
        var servico = _servicoDePrevia;
        var lado = manterLado ? _ladoNaTela : 0;
        SemFolha("montando a folha...");

        try
        {
            // `CountSides` and `Render` run on the thread pool. The requested side is clamped to
            // the count: asking for side 5 of 3 renders side 2. `ConfigureAwait(true)` resumes on
            // the UI thread so the controls can be set.
            var consulta = await System.Threading.Tasks.Task.Run(() =>
            {
                var lados = servico.CountSides(copia);
                return lados <= 0 ? (preview: (SheetPreview?)null, 0) : (servico.Render(copia, System.Math.Clamp(lado, 0, lados - 1), 520, meu.Token), lados);
            }, meu.Token).ConfigureAwait(true);

            // Either check catches a newer draw that started while this one ran. The older result
            // is then dropped.
            if (meu.Token.IsCancellationRequested || !ReferenceEquals(_desenhando, meu))
            {
                return;
            }
            var (folhaPronta, quantas) = consulta;
            if (folhaPronta is null)
            {
                SemFolha("sem prévia para este arquivo");
                return;
            }

            // `OnLoad` reads the whole stream during `EndInit`. `Freeze` then makes the bitmap
            // read-only, so it can be used after the stream goes out of scope.
            var imagem = new System.Windows.Media.Imaging.BitmapImage();
            imagem.BeginInit();
            imagem.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            imagem.StreamSource = new MemoryStream(folhaPronta.Png);
            imagem.EndInit();
            imagem.Freeze();

            _folha.Source = imagem;
            _folha.Visibility = Visibility.Visible;
            _semFolha.Visibility = Visibility.Collapsed;
            // `_ladoNaTela` is set before the slider value. The `ValueChanged` handler then sees
            // no change and does not start another draw.
            _ladoNaTela = folhaPronta.SideIndex;
            if (_reguaDaFolha is not null)
            {
                // Maximum is set before Value, so the new side is not coerced down to the old
                // maximum.
                _reguaDaFolha.Maximum = System.Math.Max(0, quantas - 1);
                _reguaDaFolha.Value = folhaPronta.SideIndex;
                _reguaDaFolha.IsEnabled = quantas > 1;
            }
            if (_contaDaFolha is not null)
            {
                _contaDaFolha.Text = folhaPronta.NavLabel;
            }
            if (_obsDaFolha is not null)
            {
                _obsDaFolha.Text = folhaPronta.Caption;
            }
        }
        catch (System.OperationCanceledException)
        {
            // Mudou de novo: quem respondeu antes não tem mais a ver com a tela.
        }
        catch (System.Exception exc)
        {
            // Shows the exception message in place of the sheet, so a failed render never leaves a
            // stale image.
            SemFolha("falha na prévia: " + exc.Message);
        }
    }

    private void SemFolha(string recado)
    {
        // Clears the image and every label under it, so no previous sheet or caption stays next to
        // the message.
        if (_folha is null || _semFolha is null)
        {
            return;
        }
        _folha.Source = null;
        _folha.Visibility = Visibility.Collapsed;
        _semFolha.Text = recado;
        _semFolha.Visibility = Visibility.Visible;
        if (_contaDaFolha is not null)
        {
            _contaDaFolha.Text = "";
        }
        if (_obsDaFolha is not null)
        {
            _obsDaFolha.Text = "";
        }
        if (_reguaDaFolha is not null)
        {
            // The side goes to 0 first, so the value the new maximum coerces to 0 is already on
            // screen for ValueChanged and no redraw starts over the requested side.
            _ladoNaTela = 0;
            _reguaDaFolha.Maximum = 0;
            _reguaDaFolha.IsEnabled = false;
        }
    }

    /// <summary>Os números na prévia. Mudam na mesma hora que as caixas.</summary>
    private void AtualizarNumerosDaPrevia(DocumentItem item)
    {
        if (_numerosDaPrevia is null)
        {
            return;
        }
        _numerosDaPrevia.Children.Clear();
        var copias = System.Math.Max(1, CopiasEscolhidas());
        // Calls `LinhasDe` on the given document, but the next line reads `LinhaDaVez`, which is
        // the on-screen document. All calls pass `ItemDaVez`, so both are the same document.
        var porLinha = _parte == ParteDoArquivo.Escolhida && LinhasDe(item).Count > 1;
        var pedidas = porLinha ? PaginasDaLinha(item, LinhaDaVez()) : PaginasDaParte(item);
        var custoDeste = 0m;
        if (pedidas > 0)
        {
            try
            {
                var parcial = CostEstimator.EstimateWith(item, PerfilDaImpressao(item, copias), _tabela);
                custoDeste = parcial.Total;
                _ = parcial.PhysicalSheets;
            }
            catch
            {
                // Sem custo não é motivo para esconder o que falta: só tira esta linha.
            }
        }

        // Adds one label/value line to the panel. Blue is used for the cost value.
        void Numero(string rotulo, string valor, bool azul)
        {
            var linha = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var texto = new TextBlock
            {
                Text = rotulo,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Paint.Faint,
            };
            var numero = new TextBlock
            {
                Text = valor,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = azul ? Paint.Blue : Paint.Ink,
            };
            Grid.SetColumn(texto, 0);
            Grid.SetColumn(numero, 1);
            linha.Children.Add(texto);
            linha.Children.Add(numero);
            _numerosDaPrevia.Children.Add(linha);
        }

        var porEssa = porLinha ? "DESTA LINHA" : "DESTE";
        // Pages times copies. Example: a row yielding 5 pages with 3 copies shows "PÁGINAS DESTA
        // LINHA 15".
        Numero("PÁGINAS " + porEssa, (pedidas * copias).ToString(), false);
        Numero("CÓPIAS", copias.ToString(), false);
        if (_mostrarCusto && custoDeste > decimal.Zero)
        {
            Numero("CUSTO " + porEssa, Moeda.Formatar(custoDeste), true);
        }
        // The footer appears only when there is more than one file or more than one row. It uses
        // the totals stored by the last complete `Recalcular` run, not values computed here.
        if ((_itens.Count > 1 || porLinha) && FolhasPrevistas > 0)
        {
            var tudo = _itens.Count > 1 ? $"Somando os {_itens.Count} arquivos" : "Somando todas as impressoras";
            var rodape = new TextBlock
            {
                FontSize = 11.5,
                Foreground = Paint.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                Text = Idioma.F("{0}: {1} página(s)", Idioma.T(tudo), PaginasPrevistas)
                    + (_mostrarCusto && CustoPrevisto > decimal.Zero ? "  ·  " + Moeda.Formatar(CustoPrevisto) : ""),
            };
            _numerosDaPrevia.Children.Add(rodape);
        }
    }

    private UIElement CartaoDosArquivos()
    {
        var conteudo = new StackPanel();
        // One document gets its name and page count. Several documents get a count and at most
        // three names. Example: 5 files show three names and "e mais 2".
        if (_itens.Count == 1)
        {
            conteudo.Children.Add(new TextBlock
            {
                Text = _itens[0].FileName,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            conteudo.Children.Add(new TextBlock
            {
                Text = $"{_itens[0].PageCount} página(s) no arquivo",
                FontSize = 12,
                Foreground = Paint.Muted,
                Margin = new Thickness(0, 2, 0, 0),
            });
            return conteudo;
        }

        conteudo.Children.Add(new TextBlock
        {
            Text = $"{_itens.Count} arquivos marcados",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = string.Join("   ·   ", _itens.Take(3).Select(i => i.FileName))
                + (_itens.Count > 3 ? $"   ·   e mais {_itens.Count - 3}" : ""),
            FontSize = 11.5,
            Foreground = Paint.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        });
        return conteudo;
    }

    private List<UIElement> AvisosDosArquivos()
    {
        var avisos = new List<UIElement>();
        var quem = _itens.Count == 1 ? "Este arquivo" : "Pelo menos um dos arquivos";

        // Each warning is added once if any document matches, and `quem` adjusts the wording for
        // one or many files. The third warning names this window's division, because the
        // document's own division is not used for this print.
        if (_itens.Any(i => i.Settings.Imposition == ImpositionMode.SaddleStitchBooklet))
        {
            avisos.Add(Aviso($"{quem} é livreto. Um pedaço impresso à parte vira um caderno novo, montado só com essas páginas: a dobra não vai casar com o que já saiu."));
        }
        if (_itens.Any(i => i.Settings.NUp != NUpLayout.One))
        {
            avisos.Add(Aviso($"{quem} sai com mais de uma página por folha. Começando no meio de uma folha, as páginas se reagrupam a partir da primeira que sair."));
        }
        if (_itens.Any(i => SegmentPlanner.IsSplit(i.Settings) || CopyPlanner.IsSplit(i.Settings)))
        {
            avisos.Add(Aviso($"{quem} está dividido entre impressoras. Nesta impressão vale a divisão {(_parte == ParteDoArquivo.Escolhida ? "desta janela" : "escolhida aqui")}; a divisão do arquivo continua guardada."));
        }

        return avisos;
    }

    private static System.Windows.Controls.Border Aviso(string texto) => new()
    {
        Background = Lic.FundoAmbar,
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(10, 8, 10, 8),
        Margin = new Thickness(0, 10, 0, 0),
        Child = new TextBlock
        {
            Text = texto,
            FontSize = 11.5,
            Foreground = Lic.Ambar,
            TextWrapping = TextWrapping.Wrap,
        },
    };

    /// <summary>Só as que o seu cadastro deixa usar.</summary>
    private List<string> ImpressorasPermitidas() =>
        PrinterCatalog.ListPrinterNames().Where(n => _direitos.AllowsPrinter(n)).ToList();

    /// <summary>
    /// Tries the remembered printer, then the profile's printer, matching by name without case. It
    /// returns the list's spelling so `SelectedItem` matches an item. With no allowed printer it
    /// returns null, which leaves the combo empty, and `Recalcular` then asks for a printer.
    /// </summary>
    private string? PrimeiraImpressora(PrintProfile padrao, string? lembrada)
    {
        var todas = ImpressorasPermitidas();
        if (todas.Count == 0)
        {
            return null;
        }
        foreach (var candidata in new[] { lembrada, padrao.PrinterName })
        {
            if (string.IsNullOrWhiteSpace(candidata))
            {
                continue;
            }
            var achada = todas.FirstOrDefault(n => string.Equals(n, candidata, System.StringComparison.CurrentCultureIgnoreCase));
            if (achada is not null)
            {
                return achada;
            }
        }
        return todas[0];
    }

    private List<ComboItem<ColorMode>> CoresPermitidas()
    {
        var todas = new[]
        {
            ComboItem.Of("Colorido", ColorMode.Color),
            ComboItem.Of("Preto e branco", ColorMode.Grayscale),
        };
        // When the permissions allow no option at all, every option is offered. The list is never
        // empty, and `CorInicial` relies on that when it reads index 0.
        var valem = todas.Where(o => _direitos.AllowsColor(o.Value)).ToList();
        return valem.Count > 0 ? valem.ToList() : todas.ToList();
    }

    private List<ComboItem<Duplex>> LadosPermitidos()
    {
        var todas = new[]
        {
            ComboItem.Of("Só frente", Duplex.Simplex),
            ComboItem.Of("Frente e verso (lado maior)", Duplex.Vertical),
            ComboItem.Of("Frente e verso (lado menor)", Duplex.Horizontal),
        };
        // Same fallback as for colors: an empty allowed list offers all three sides, so
        // `LadoInicial` can read index 0.
        var valem = todas.Where(o => _direitos.AllowsDuplex(o.Value)).ToList();
        return valem.Count > 0 ? valem.ToList() : todas.ToList();
    }

    private static Duplex LadoDoMiolo(PrintProfile padrao) =>
        padrao.Duplex == Duplex.Default ? Duplex.Vertical : padrao.Duplex;

    private static object? PrimeiroPermitido<T>(ComboBox combo, T preferido)
    {
        // Returns the option whose value equals the preferred one, or else the first option. It is
        // null only when the source is empty or not a list of `ComboItem<T>`.
        var opcoes = (combo.ItemsSource as IEnumerable<ComboItem<T>>)?.ToList() ?? new List<ComboItem<T>>();
        var valor = opcoes.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, preferido));
        return valor ?? opcoes.FirstOrDefault();
    }

    private void LimparDriver()
    {
        // Called when the window-level printer changes, because a driver blob is tied to the
        // printer it was made for.
        _driver = null;
        _driverResumo = null;
        _driverImpressora = null;
        DesenharDriver();
    }

    private void DesenharDriver()
    {
        if (!_pronto || _parte == ParteDoArquivo.Escolhida)
        {
            // As linhas da divisão têm o botão de driver em cada uma: esta caixa única segue só nas
            // janelas de uma parte.
            return;
        }
        // Rebuilds the link row. It shows "Configurações" or "Mudar" depending on whether a blob
        // is stored, adds "Descartar ajustes" only when one is stored, and adds the stored summary
        // under them.
        _linhaDoDriver!.Children.Clear();
        var guardado = _driver is { Length: > 0 };
        var quem = ImpressoraEscolhida();
        var linha = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var abrir = new Button
        {
            Content = guardado ? "Mudar configurações da impressora..." : "Configurações da impressora...",
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Paint.Blue,
            Cursor = Cursors.Hand,
            FontSize = 12,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = quem.Length > 0,
            ToolTip = quem.Length == 0
                ? "Escolha a impressora primeiro"
                : $"Abrir a janela do driver de {quem} (grampo, dobra, furação, qualidade) só para esta impressão",
        };
        abrir.Click += (_, _) => AbrirDriver();
        linha.Children.Add(abrir);
        if (guardado)
        {
            var tirar = new Button
            {
                Content = "Descartar ajustes",
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Paint.Muted,
                Cursor = Cursors.Hand,
                FontSize = 12,
                Padding = new Thickness(0),
                Margin = new Thickness(12, 0, 0, 0),
            };
            tirar.Click += (_, _) => LimparDriver();
            linha.Children.Add(tirar);
        }
        _linhaDoDriver!.Children.Add(linha);
        if (guardado)
        {
            _linhaDoDriver.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(_driverResumo)
                    ? "Ajustes do driver guardados para esta impressão."
                    : _driverResumo,
                FontSize = 11,
                Foreground = Lic.Verde,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
    }

    /// <summary>
    /// A caixa do driver para a impressora escolhida, com o DEVMODE que o usuário já acertou aqui.
    /// </summary>
    private void AbrirDriver()
    {
        // Opens only with a printer chosen and no dialog already open.
        var impressora = ImpressoraEscolhida();
        if (impressora.Length == 0)
        {
            return;
        }
        // Com a caixa do driver já aberta, não abre outra.
        if (_noDriver)
        {
            return;
        }
        // Monta a PRÓPRIA cópia, sem tocar no arquivo da ficha: desistir do driver deixa tudo como
        // estava.
        var copia = _itens[0].Settings.CloneForJob();
        copia.PrinterName = impressora;
        copia.ColorMode = CorEscolhida();
        copia.Duplex = LadoEscolhido();
        copia.PaperSource = ""; // bandeja fica com o driver até o usuário confirmar
        byte[]? ajustes = null;
        try
        {
            // Merges the stored blob with the copy's choices. If that throws, the dialog opens
            // with the previously stored blob, or the driver defaults if there is none.
            ajustes = DevModeManager.BuildJobDevMode(impressora, copia, _driver, false);
        }
        catch (System.Exception)
        {
            // Sem ajustes: o driver abre nos padrões, que ainda valem.
        }
        // The `finally` clears the flag even if the dialog call throws, so the window can't be
        // left refusing to print.
        _noDriver = true;
        DriverDialogResult resultado;
        try
        {
            resultado = DevModeManager.ShowDialog(new System.Windows.Interop.WindowInteropHelper(this).Handle, impressora, ajustes ?? _driver);
        }
        finally
        {
            _noDriver = false;
        }
        if (resultado.Error is not null)
        {
            QuaroVio.App.Aviso.Show(this, resultado.Error, "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Cancelling, or accepting without a blob, keeps whatever was stored before.
        if (!resultado.Accepted || resultado.DevMode is null)
        {
            return;
        }
        _driver = resultado.DevMode;
        _driverResumo = resultado.Summary;
        _driverImpressora = impressora;
        // O lado e a cor lidos do driver passam para as caixas.
        var ajuste = DevModeManager.ReadSettings(impressora, resultado.DevMode);
        // Side and color read from the driver are selected in the combos only when those options
        // exist. Their `SelectionChanged` handlers run `Recalcular` but keep the blob, since only
        // the printer combo clears it.
        if (ajuste.DuplexMode is { } lado)
        {
            Selecionar(_lado, lado);
        }
        if (ajuste.Color is { } emCor)
        {
            Selecionar(_cor, emCor ? ColorMode.Color : ColorMode.Grayscale);
        }
        DesenharDriver();
        Recalcular();
    }

    /// <summary>O driver de UMA linha da divisão: um driver só não serve para duas máquinas.
    /// A caixa nova já abre com as escolhas da linha; o que cabe nas caixas da linha acompanha.</summary>
    private void AbrirDriverDaLinha(LinhaDaDivisao linha)
    {
        // Works like `AbrirDriver`, but for one row. The base is the on-screen document's settings
        // with the row's printer, color and side.
        if (linha.Impressora.Length == 0 || _noDriver)
        {
            return;
        }
        var copia = ItemDaVez.Settings.CloneForJob();
        copia.PrinterName = linha.Impressora;
        copia.ColorMode = linha.Cor;
        copia.Duplex = linha.Lado;
        copia.PaperSource = ""; // bandeja fica com o driver até o usuário confirmar
        byte[]? ajustes = null;
        try
        {
            ajustes = DevModeManager.BuildJobDevMode(linha.Impressora, copia, linha.Driver, false);
        }
        catch (System.Exception)
        {
            // Sem ajustes: o driver abre nos padrões, que ainda valem.
        }
        _noDriver = true;
        DriverDialogResult resultado;
        try
        {
            resultado = DevModeManager.ShowDialog(new System.Windows.Interop.WindowInteropHelper(this).Handle, linha.Impressora, ajustes ?? linha.Driver);
        }
        finally
        {
            _noDriver = false;
        }
        if (resultado.Error is not null)
        {
            QuaroVio.App.Aviso.Show(this, resultado.Error, "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!resultado.Accepted || resultado.DevMode is null)
        {
            return;
        }
        linha.Driver = resultado.DevMode;
        linha.DriverResumo = resultado.Summary;
        linha.DriverImpressora = linha.Impressora;
        var ajuste = DevModeManager.ReadSettings(linha.Impressora, resultado.DevMode);
        // The driver's side and color are taken only when the user may use them. Otherwise the row
        // keeps its previous value.
        if (ajuste.DuplexMode is { } lado && LadosPermitidos().Any(o => o.Value == lado))
        {
            linha.Lado = lado;
        }
        if (ajuste.Color is { } emCor)
        {
            var cor = emCor ? ColorMode.Color : ColorMode.Grayscale;
            if (CoresPermitidas().Any(o => o.Value == cor))
            {
                linha.Cor = cor;
            }
        }
        // Rebuilds so the driver button turns green and the summary line appears under the row.
        MontarTabela();
        Recalcular();
        DesenharAFolhaAsync();
    }

    private static void Selecionar<T>(ComboBox combo, T valor)
    {
        // When the value is not among the options, the selection stays as it was.
        var candidato = (combo.ItemsSource as IEnumerable<ComboItem<T>>)?.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, valor));
        if (candidato is not null)
        {
            combo.SelectedItem = candidato;
        }
    }

    /// <summary>
    /// Fields that exist only in chosen-pages mode are assigned inside that branch and stay null in
    /// the cover and interior modes. `_pronto` is set last, so handlers fired while building do
    /// nothing.
    /// </summary>
    public PartPrintWindow(IReadOnlyList<DocumentItem> itens, ParteDoArquivo parte, PrintProfile padrao, CostTable tabela,
        bool mostrarCusto, UserPermissions direitos, string? impressoraLembrada, int copiasPadrao = 0,
        SheetPreviewService? previa = null, SeparatorPlan? modeloDaFolha = null)
    {
        _itens = itens;
        _modeloDaFolha = modeloDaFolha;
        _parte = parte;
        _padrao = padrao;
        _tabela = tabela;
        _mostrarCusto = mostrarCusto;
        _direitos = direitos;
        _servicoDePrevia = previa;

        var ehCapa = _parte == ParteDoArquivo.Capa;
        var ehEscolhida = _parte == ParteDoArquivo.Escolhida;
        var titulo = _parte switch
        {
            ParteDoArquivo.Capa => "Imprimir somente a capa",
            ParteDoArquivo.Miolo => "Imprimir somente o miolo",
            _ => "Imprimir páginas escolhidas",
        };
        // A prévia da folha nasce aberta só na janela de páginas escolhidas, quando há serviço de prévia.
        var comPrevia = ehEscolhida && previa is not null;
        // Three widths: chosen pages with preview is 560 + 296, chosen pages without preview is
        // 560, and cover or interior is 460.
        Lic.Janela(this, titulo, comPrevia ? LarguraFechada + LarguraDaPrevia : ehEscolhida ? LarguraFechada : 460);
        WindowStyle = WindowStyle.SingleBorderWindow;

        var pilha = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        pilha.Children.Add(Lic.Titulo(titulo));
        pilha.Children.Add(Lic.Texto(_parte switch
        {
            ParteDoArquivo.Capa => "Sai só a primeira página de cada arquivo, na máquina que você escolher aqui. A configuração do arquivo não muda.",
            ParteDoArquivo.Miolo => "Sai tudo menos a capa, na máquina que você escolher aqui. A configuração do arquivo não muda.",
            _ => "Saem só as páginas que você digitar, na máquina que você escolher aqui. A configuração do arquivo não muda.",
        }));

        // Onde cada página vai sair: uma linha por impressora, cada uma com as próprias páginas.
        if (ehEscolhida)
        {
            _nomeDoArquivo = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Paint.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _subDoArquivo = new TextBlock
            {
                FontSize = 11.5,
                Foreground = Paint.Muted,
                Margin = new Thickness(0, 2, 0, 0),
            };
            _contador = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = Paint.Blue,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
            };
            _anterior = SetaDoArquivo("◀", "Arquivo anterior", -1);
            _proximo = SetaDoArquivo("▶", "Próximo arquivo", 1);

            // O cartão do arquivo com as setinhas: percorrer os arquivos sem fechar esta janela
            // e sem tocar na configuração de nenhum deles.
            var cabecalhoDoArquivo = new Grid { Margin = new Thickness(11, 9, 11, 9) };
            cabecalhoDoArquivo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabecalhoDoArquivo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabecalhoDoArquivo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabecalhoDoArquivo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nomes = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            nomes.Children.Add(_nomeDoArquivo);
            nomes.Children.Add(_subDoArquivo);
            Grid.SetColumn(_anterior, 0);
            Grid.SetColumn(nomes, 1);
            Grid.SetColumn(_contador, 2);
            Grid.SetColumn(_proximo, 3);
            cabecalhoDoArquivo.Children.Add(_anterior);
            cabecalhoDoArquivo.Children.Add(nomes);
            cabecalhoDoArquivo.Children.Add(_contador);
            cabecalhoDoArquivo.Children.Add(_proximo);
            // With a single document there is nothing to step through, so the arrows and the
            // counter are hidden.
            if (_itens.Count < 2)
            {
                _anterior.Visibility = Visibility.Collapsed;
                _proximo.Visibility = Visibility.Collapsed;
                _contador.Visibility = Visibility.Collapsed;
                nomes.Margin = new Thickness(0);
            }
            pilha.Children.Add(Lic.Cartao(cabecalhoDoArquivo));

            pilha.Children.Add(Lic.Rotulo("ONDE CADA PÁGINA VAI SAIR"));
            _tabelaDaDivisao = new StackPanel();
            pilha.Children.Add(new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Paint.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = _tabelaDaDivisao,
            });
            var botoesDaDivisao = new Grid { Margin = new Thickness(1, 11, 1, 0) };
            botoesDaDivisao.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            botoesDaDivisao.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var acrescentar = Lic.Botao("+ Adicionar impressora", null, (_, _) => AcrescentarImpressora());
            acrescentar.Background = Lic.FundoAzul;
            acrescentar.BorderBrush = Lic.LinhaAzul;
            acrescentar.BorderThickness = new Thickness(1);
            acrescentar.Foreground = Paint.Blue;
            acrescentar.FontSize = 12.5;
            acrescentar.FontWeight = FontWeights.SemiBold;
            acrescentar.Padding = new Thickness(14, 7, 14, 7);
            acrescentar.Cursor = System.Windows.Input.Cursors.Hand;
            acrescentar.ToolTip = "Manda um pedaço do arquivo para outra máquina. A linha nova já vem com as páginas que sobraram.";
            _sobra = new TextBlock
            {
                FontSize = 11.5,
                Foreground = Paint.Muted,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0),
            };
            Grid.SetColumn(acrescentar, 0);
            Grid.SetColumn(_sobra, 1);
            botoesDaDivisao.Children.Add(acrescentar);
            botoesDaDivisao.Children.Add(_sobra);
            pilha.Children.Add(botoesDaDivisao);
            var exemplo = new TextBlock { FontSize = 11, Margin = new Thickness(1, 8, 0, 0) };
            exemplo.Inlines.Add(new System.Windows.Documents.Run("Ex.: ") { Foreground = Paint.Faint });
            exemplo.Inlines.Add(new System.Windows.Documents.Run("1-15") { Foreground = Paint.Blue, FontWeight = FontWeights.SemiBold });
            exemplo.Inlines.Add(new System.Windows.Documents.Run(" ou ") { Foreground = Paint.Faint });
            exemplo.Inlines.Add(new System.Windows.Documents.Run("1,15,20") { Foreground = Paint.Blue, FontWeight = FontWeights.SemiBold });
            pilha.Children.Add(exemplo);

            _erroDoCampo = new TextBlock
            {
                FontSize = 11.5,
                Foreground = Lic.Vermelho,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(1, 6, 0, 0),
            };
            pilha.Children.Add(_erroDoCampo);
        }
        else
        {
            pilha.Children.Add(Lic.Cartao(CartaoDosArquivos()));
        }

        // Created in every mode. In chosen-pages mode it is never shown, but its selection still
        // seeds the printer of each new default row in `LinhasDe`.
        _impressora = new ComboBox { Height = 30, ItemsSource = ImpressorasPermitidas() };
        _impressora.SelectedItem = PrimeiraImpressora(padrao, impressoraLembrada);
        _impressora.SelectionChanged += (_, _) => { LimparDriver(); Recalcular(); };

        _cor = new ComboBox { Height = 30, ItemsSource = CoresPermitidas() };
        // Each initial selection is set before its handler is attached, so setting it up does not
        // trigger `Recalcular` or `LimparDriver`.
        _cor.SelectedItem = PrimeiroPermitido(_cor, CorInicial());
        _cor.SelectionChanged += (_, _) => Recalcular();
        _lado = new ComboBox { Height = 30, ItemsSource = LadosPermitidos() };
        _lado.SelectedItem = PrimeiroPermitido(_lado, LadoInicial());
        _lado.SelectionChanged += (_, _) => Recalcular();

        if (!ehEscolhida)
        {
            pilha.Children.Add(Lic.Rotulo("IMPRESSORA"));
            pilha.Children.Add(_impressora);
            pilha.Children.Add(Lic.Par(Lic.Rotulo("COR"), _cor, Lic.Rotulo("LADO"), _lado));
        }

        // Uses `copiasPadrao` when positive, otherwise the largest `Copies` among the documents,
        // and never less than 1. Example: `copiasPadrao` 0 with documents set to 2 and 5 copies
        // gives "5".
        _copias = Lic.Caixa(System.Math.Max(1, copiasPadrao > 0 ? copiasPadrao : _itens.Max(i => i.Settings.Copies)).ToString());
        // Typed input must be digits. `CopiasEscolhidas` still parses the text and treats anything
        // below 1 as no answer.
        _copias.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        _copias.TextChanged += (_, _) => Recalcular();
        var linhaDosNumeros = new Grid();
        linhaDosNumeros.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        linhaDosNumeros.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var blocoCopias = new StackPanel();
        blocoCopias.Children.Add(Lic.Rotulo("CÓPIAS"));
        blocoCopias.Children.Add(_copias);
        Grid.SetColumn(blocoCopias, 0);
        linhaDosNumeros.Children.Add(blocoCopias);

        if (!ehEscolhida)
        {
            // Changes `IntervaloDe`. The cover becomes "1, fim" instead of "1", and the interior
            // becomes "2-penúltima" instead of "2-fim".
            _contracapa = new CheckBox
            {
                Content = "A última página também é capa",
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(14, 0, 0, 7),
                FontSize = 12.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = ehCapa
                    ? "A primeira e a última página saem juntas"
                    : "A última página fica de fora do miolo",
            };
            _contracapa.Checked += (_, _) => Recalcular();
            _contracapa.Unchecked += (_, _) => Recalcular();
            Grid.SetColumn(_contracapa, 1);
            linhaDosNumeros.Children.Add(_contracapa);
        }
        pilha.Children.Add(linhaDosNumeros);

        _linhaDoDriver = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        if (!ehEscolhida)
        {
            pilha.Children.Add(_linhaDoDriver);
        }
        _caixaDaFolha = new CaixaDaFolha("Folha de separação", ehEscolhida, direitos);
        // Any change in the separator box reruns `Recalcular`, which also feeds the box the
        // current printer list.
        _caixaDaFolha.Mudou += Recalcular;
        pilha.Children.Add(_caixaDaFolha.Elemento);

        foreach (var aviso in AvisosDosArquivos())
        {
            pilha.Children.Add(aviso);
        }

        _resumo = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        pilha.Children.Add(_resumo);

        var botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        botoes.Children.Add(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false));
        // `IsDefault` lets Enter run `Confirmar`, which repeats every check before closing.
        _ok = Lic.Botao("Imprimir", "PrimaryButton", (_, _) => Confirmar());
        _ok.IsDefault = true;
        botoes.Children.Add(_ok);

        if (ehEscolhida && _itens.Count > 1)
        {
            // Vários arquivos: a divisão da tela pode valer para todos, ou todas podem ser limpas.
            var atalhos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            atalhos.Children.Add(Atalho("Usar esta divisão em todos os arquivos", EspalharIntervalo));
            atalhos.Children.Add(Atalho("Limpar todas as divisões", LimparIntervalos));
            var rodape = new Grid { Margin = new Thickness(0, 18, 0, 0) };
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // In the two-column footer the buttons lose their own top margin and align to the
            // bottom next to the shortcuts.
            botoes.Margin = new Thickness(0);
            botoes.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(atalhos, 0);
            Grid.SetColumn(botoes, 1);
            rodape.Children.Add(atalhos);
            rodape.Children.Add(botoes);
            pilha.Children.Add(rodape);
        }
        else
        {
            pilha.Children.Add(botoes);
        }

        if (ehEscolhida && _servicoDePrevia is not null)
        {
            // Every preview control is created before `MontarColunaDaPrevia`, which dereferences
            // them.
            _folha = new Image { Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 210, Visibility = Visibility.Collapsed };
            _semFolha = new TextBlock
            {
                Text = "montando a folha...",
                FontSize = 11.5,
                Foreground = Paint.Faint,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            _contaDaFolha = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Paint.Ink,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
            };
            _obsDaFolha = new TextBlock
            {
                FontSize = 11,
                Foreground = Paint.Faint,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };
            _reguaDaFolha = new Slider
            {
                Minimum = 0,
                Maximum = 0,
                SmallChange = 1,
                LargeChange = 1,
                IsSnapToTickEnabled = true,
                TickFrequency = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Rounds the slider value to a side index and redraws only when it differs from
            // `_ladoNaTela`. Before moving the slider, `SemFolha` and the success path set
            // `_ladoNaTela`, so their own changes don't trigger a draw.
            _reguaDaFolha.ValueChanged += (_, e) =>
            {
                var lado = (int)System.Math.Round(e.NewValue);
                if (lado == _ladoNaTela)
                {
                    return;
                }
                _ladoNaTela = lado;
                _ = DesenharAFolhaAsync(manterLado: true);
            };
            _numerosDaPrevia = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            _colunaDaPrevia = MontarColunaDaPrevia();
            _verPrevia = Lic.Botao("Ver prévia", null, (_, _) => VirarAPrevia());
            _verPrevia.Background = System.Windows.Media.Brushes.Transparent;
            _verPrevia.BorderThickness = new Thickness(0);
            _verPrevia.Foreground = Paint.Blue;
            _verPrevia.Cursor = System.Windows.Input.Cursors.Hand;
            _verPrevia.FontSize = 12;
            _verPrevia.Padding = new Thickness(0);
            _verPrevia.HorizontalAlignment = HorizontalAlignment.Left;
            _verPrevia.Margin = new Thickness(1, 6, 0, 0);
            // A prévia nasce aberta: o botão de abrir só aparece depois de ocultá-la.
            _verPrevia.Visibility = Visibility.Collapsed;

            var corpo = new Grid();
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(pilha, 0);
            Grid.SetColumn(_colunaDaPrevia, 1);
            corpo.Children.Add(pilha);
            corpo.Children.Add(_colunaDaPrevia);
            Content = corpo;

            // O botão da prévia fica logo abaixo do resumo.
            var indiceDoResumo = pilha.Children.IndexOf(_resumo);
            pilha.Children.Insert(indiceDoResumo + 1, _verPrevia);
        }
        else
        {
            Content = pilha;
        }

        // From here on `Recalcular` and `DesenharDriver` run for real.
        _pronto = true;
        // Draws the driver box only once the flag is set. The call during construction
        // would have returned early.
        DesenharDriver();
        // The table is built once here, then totals are computed. The preview is drawn last
        // because its footer uses those totals.
        if (ehEscolhida)
        {
            MostrarOArquivoDaVez();
        }
        Recalcular();
        if (comPrevia)
        {
            _ = DesenharAFolhaAsync();
        }

        // O cursor entra na primeira caixa de páginas: digitar sem clicar nada na tela, como no resto.
        Loaded += (_, _) =>
        {
            // The cover and interior modes have no range box, so focus goes to the printer combo
            // instead.
            if (_focoInicial is not null)
            {
                _focoInicial.Focus();
                _focoInicial.SelectAll();
            }
            else
            {
                _impressora.Focus();
            }
        };
    }

    private static System.Windows.Controls.Button Atalho(string texto, Action clique)
    {
        // A plain link-style button. It wraps an `Action` so the shortcut methods can be passed
        // directly.
        var botao = Lic.Botao(texto, null, (_, _) => clique());
        botao.Background = System.Windows.Media.Brushes.Transparent;
        botao.BorderThickness = new Thickness(0);
        botao.Foreground = Paint.Blue;
        botao.Cursor = System.Windows.Input.Cursors.Hand;
        botao.FontSize = 12;
        botao.MinHeight = 0;
        botao.Padding = new Thickness(0);
        botao.Margin = new Thickness(0, 0, 0, 4);
        botao.HorizontalAlignment = HorizontalAlignment.Left;
        return botao;
    }

    /// <summary>Uma seta do cartão do arquivo: troca de arquivo sem fechar a janela.</summary>
    private System.Windows.Controls.Button SetaDoArquivo(string glifo, string dica, int passo)
    {
        var botao = new System.Windows.Controls.Button
        {
            Content = glifo,
            Width = 26,
            Height = 26,
            FontSize = 10,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = dica,
        };
        // Wraps through the documents with `AndarDeArquivo`. The arrows are hidden when there is
        // only one document.
        botao.Click += (_, _) => AndarDeArquivo(passo);
        return botao;
    }

    // ===== O que as caixas pedem =====

    private bool PorLinhas => _parte == ParteDoArquivo.Escolhida;

    /// <summary>
    /// In chosen-pages mode these read the highlighted row of the on-screen document. Otherwise
    /// they read the combos. A missing selection falls back to an empty name, `Color`, or
    /// `Simplex`.
    /// </summary>
    private string ImpressoraEscolhida() =>
        PorLinhas ? LinhaDaVez().Impressora : _impressora.SelectedItem as string ?? "";

    private ColorMode CorEscolhida() =>
        PorLinhas ? LinhaDaVez().Cor : (_cor.SelectedItem as ComboItem<ColorMode>)?.Value ?? ColorMode.Color;

    private Duplex LadoEscolhido() =>
        PorLinhas ? LinhaDaVez().Lado : (_lado.SelectedItem as ComboItem<Duplex>)?.Value ?? Duplex.Simplex;

    /// <summary>
    /// Returns 0 for anything that isn't a whole number of at least 1: "", "0", or a number too
    /// large for `int`. For example, " 3 " gives 3 after `Trim`.
    /// </summary>
    private int CopiasEscolhidas() =>
        int.TryParse(_copias.Text.Trim(), out var copias) && copias >= 1 ? copias : 0;

    /// <summary>
    /// Only chosen-pages mode has a typed range. Elsewhere this returns "", but the preview that
    /// reads it exists only in chosen-pages mode.
    /// </summary>
    private string FaixaDaVez() => PorLinhas ? LinhaDaVez().Faixa : "";

    private ColorMode CorInicial()
    {
        // Cover defaults to color, interior to black and white, and chosen pages to the profile's
        // color. A default the user may not use is replaced by the first allowed option.
        var querida = _parte switch
        {
            ParteDoArquivo.Capa => ColorMode.Color,
            ParteDoArquivo.Miolo => ColorMode.Grayscale,
            _ => _padrao.ColorMode,
        };
        var permitidas = CoresPermitidas();
        return permitidas.Any(o => o.Value == querida) ? querida : permitidas[0].Value;
    }

    private Duplex LadoInicial()
    {
        // The cover defaults to one side. Every other part uses the profile's duplex, with
        // `Default` read as long edge.
        var querido = _parte == ParteDoArquivo.Capa ? Duplex.Simplex : LadoDoMiolo(_padrao);
        var permitidos = LadosPermitidos();
        return permitidos.Any(o => o.Value == querido) ? querido : permitidos[0].Value;
    }

    public string IntervaloDaParte() => IntervaloDe(ItemDaVez);

    /// <summary>
    /// For chosen pages, the rows' ranges are joined into one range text for the document. For
    /// cover and interior it is a fixed range text, with "fim" and "penúltima" left for the range
    /// parser to resolve.
    /// </summary>
    public string IntervaloDe(DocumentItem item)
    {
        if (_parte == ParteDoArquivo.Escolhida)
        {
            return TextoDeFaixa.Juntar(LinhasDe(item).Select(l => l.Faixa), item.PageCount);
        }
        var contracapa = _contracapa?.IsChecked == true;
        if (_parte == ParteDoArquivo.Capa)
        {
            return contracapa ? "1, fim" : "1";
        }
        return contracapa ? "2-penúltima" : "2-fim";
    }

    public string NomeDaParteDe(DocumentItem item) => _parte switch
    {
        ParteDoArquivo.Capa => "Somente a capa",
        ParteDoArquivo.Miolo => "Somente o miolo",
        _ => "Páginas " + IntervaloDe(item),
    };

    /// <summary>
    /// Cover and interior give one segment with the window-level printer and driver. Chosen pages
    /// give one segment per row, with an empty range read as "1-fim". When the page count is known,
    /// rows whose range yields no pages are left out.
    /// </summary>
    public List<PrintSegment> TrechosDe(DocumentItem item)
    {
        if (_parte != ParteDoArquivo.Escolhida)
        {
            return new List<PrintSegment>
            {
                new()
                {
                    Name = NomeDaParteDe(item),
                    PageRange = IntervaloDe(item),
                    PrinterName = ImpressoraEscolhida(),
                    ColorMode = CorEscolhida(),
                    Duplex = LadoEscolhido(),
                    PaperSource = "",
                    DriverSettings = _driver,
                    DriverSummary = _driverResumo,
                    DriverPrinter = _driverImpressora,
                },
            };
        }
        var linhas = LinhasDe(item);
        var trechos = new List<PrintSegment>();
        foreach (var linha in linhas)
        {
            var faixa = linha.Faixa.Length == 0 ? "1-fim" : linha.Faixa;
            if (item.PageCount > 0 && TextoDeFaixa.Paginas(faixa, item.PageCount).Count == 0)
            {
                continue;
            }
            trechos.Add(new PrintSegment
            {
                Name = linhas.Count > 1 ? "Páginas " + faixa : NomeDaParteDe(item),
                PageRange = faixa,
                PrinterName = linha.Impressora,
                ColorMode = linha.Cor,
                Duplex = linha.Lado,
                PaperSource = "",
                DriverSettings = linha.Driver,
                DriverSummary = linha.DriverResumo,
                DriverPrinter = linha.DriverImpressora,
            });
        }
        return trechos;
    }

    /// <summary>
    /// Returns the first problem over all documents in list order, checking each row's range before
    /// its printer. Documents not read yet are skipped. Example: row 2 of a document that is not on
    /// screen gives "nome: 2ª impressora: " followed by the message. This call also creates default
    /// rows for documents that had none.
    /// </summary>
    private string? ErroDasPaginas()
    {
        if (_parte != ParteDoArquivo.Escolhida)
        {
            return null;
        }
        for (var i = 0; i < _itens.Count; i++)
        {
            var item = _itens[i];
            if (item.PageCount <= 0)
            {
                continue;
            }
            var linhas = LinhasDe(item);
            for (var j = 0; j < linhas.Count; j++)
            {
                var onde = i == _naTela ? "" : item.FileName + ": ";
                if (linhas.Count > 1)
                {
                    onde += $"{j + 1}ª impressora: ";
                }
                var erro = TextoDeFaixa.Conferir(linhas[j].Faixa, item.PageCount);
                if (erro is not null)
                {
                    return onde + erro;
                }
                if (linhas[j].Impressora.Length == 0)
                {
                    return onde + "escolha a impressora.";
                }
            }
        }
        return null;
    }

    private int PaginasDaParte(DocumentItem item) =>
        item.PageCount > 0 ? SheetPlanner.ParsePageRange(IntervaloDe(item), item.PageCount).Count : 0;

    private int PaginasDaLinha(DocumentItem item, LinhaDaDivisao linha) =>
        item.PageCount > 0
            ? TextoDeFaixa.Paginas(linha.Faixa.Length == 0 ? "1-fim" : linha.Faixa, item.PageCount).Count
            : 0;

    private void Recalcular()
    {
        if (!_pronto)
        {
            return;
        }
        _resumo.Foreground = Paint.Muted;
        if (_erroDoCampo is not null)
        {
            _erroDoCampo.Visibility = Visibility.Collapsed;
        }
        // In chosen-pages mode the printer check is done per row inside `ErroDasPaginas`.
        if (!PorLinhas && ImpressoraEscolhida().Length == 0)
        {
            Avisar("Escolha a impressora que vai imprimir.");
            return;
        }
        var erro = ErroDasPaginas();
        if (erro is not null)
        {
            // Chosen-pages mode shows the error under the table and blanks the summary. The other
            // modes show it in red in the summary.
            if (_erroDoCampo is not null)
            {
                _erroDoCampo.Text = erro;
                _erroDoCampo.Visibility = Visibility.Visible;
                _resumo.Text = "";
                _ok.IsEnabled = false;
                return;
            }
            Avisar(erro);
            return;
        }
        var copias = CopiasEscolhidas();
        if (copias < 1)
        {
            Avisar("Quantas cópias?");
            return;
        }
        // The separator box gets the current printer set before checking what it lacks, so its
        // check matches the rows as they are now.
        _caixaDaFolha.DefinirImpressoras(ImpressorasDaFolha());
        var falta = _caixaDaFolha.Falta();
        if (falta is not null)
        {
            Avisar(falta);
            return;
        }
        var valem = Escolhidos();
        if (valem.Count == 0)
        {
            Avisar(_parte switch
            {
                ParteDoArquivo.Capa => "Nenhum dos arquivos tem capa para imprimir.",
                ParteDoArquivo.Miolo => "Nenhum dos arquivos tem miolo: eles só têm capa.",
                _ => _itens.Count == 1
                    ? $"Este arquivo tem {_itens[0].PageCount} página(s): essas não existem nele."
                    : "Nenhum dos arquivos tem essas páginas.",
            });
            return;
        }
        _ok.IsEnabled = true;

        var paginas = 0;
        var folhas = 0;
        var custo = 0m;
        foreach (var item in valem)
        {
            // Pages come from the whole joined range times copies. Sheets and cost are summed per
            // row profile. Example: a range yielding 4 pages with 2 copies adds 8. A profile whose
            // cost estimate throws adds no sheets or cost.
            paginas += PaginasDaParte(item) * copias;
            foreach (var perfil in PerfisDe(item, copias))
            {
                try
                {
                    var parcial = CostEstimator.EstimateWith(item, perfil, _tabela);
                    folhas += parcial.PhysicalSheets;
                    custo += parcial.Total;
                }
                catch
                {
                    // Sem custo para esta parte: os outros números seguem.
                }
            }
        }
        PaginasPrevistas = paginas;
        FolhasPrevistas = folhas;
        CustoPrevisto = custo;
        FolhasDeSeparacaoPrevistas = FolhasDeSeparacao(valem, copias);

        string texto;
        if (_parte == ParteDoArquivo.Escolhida)
        {
            // The printer count in the summary is the on-screen document's row count, not a total
            // across documents.
            var impressoras = LinhasDaVez().Count;
            texto = _itens.Count == 1
                ? $"1 arquivo selecionado, total de {paginas} páginas."
                : $"{_itens.Count} arquivos selecionados, total de {paginas} páginas.";
            if (impressoras > 1)
            {
                texto += $" Saem em {impressoras} impressoras.";
            }
        }
        else
        {
            var partes = new List<string> { $"{paginas} página(s)" };
            if (_mostrarCusto && custo > decimal.Zero)
            {
                partes.Add(Moeda.Formatar(custo));
            }
            texto = "Vai sair " + string.Join("  ·  ", partes) + " em " + ImpressoraEscolhida() + ".";
        }
        if (FolhasDeSeparacaoPrevistas > 0)
        {
            texto += "\n" + Idioma.F("Folhas de separação: {0}.", FolhasDeSeparacaoPrevistas);
        }
        // Documents with no pages in the requested part are counted here and named as left out of
        // the print.
        var deFora = _itens.Count - valem.Count;
        if (deFora > 0)
        {
            texto += _parte == ParteDoArquivo.Escolhida
                ? $"\n{deFora} arquivo(s) ficam de fora: as páginas pedidas não existem neles."
                : $"\n{deFora} arquivo(s) ficam de fora: não têm essa parte.";
        }
        _resumo.Text = texto;

        // Keeps the preview numbers in step with the new totals without starting a render.
        if (_colunaDaPrevia?.Visibility == Visibility.Visible)
        {
            AtualizarNumerosDaPrevia(ItemDaVez);
        }
    }

    private void Avisar(string texto)
    {
        // Red summary and a disabled Print button. `Recalcular` turns the color back to muted on
        // its next pass.
        _resumo.Text = texto;
        _resumo.Foreground = Lic.Vermelho;
        _ok.IsEnabled = false;
    }

    private PrintProfile PerfilDaImpressao(DocumentItem item, int copias) =>
        PorLinhas
            ? PerfilDaLinha(item, LinhaDaVez(), copias)
            : PerfilDoArquivo(item, copias, IntervaloDe(item), ImpressoraEscolhida(), CorEscolhida(), LadoEscolhido());

    private PrintProfile PerfilDaLinha(DocumentItem item, LinhaDaDivisao linha, int copias) =>
        PerfilDoArquivo(item, copias, linha.Faixa.Length == 0 ? "1-fim" : linha.Faixa, linha.Impressora, linha.Cor, linha.Lado);

    private static PrintProfile PerfilDoArquivo(DocumentItem item, int copias, string faixa, string impressora, ColorMode cor, Duplex lado)
    {
        // Works on a job copy, so the document's own settings stay untouched. Parity is forced to
        // all pages and the paper source cleared, so only the window's choices shape the job.
        var perfil = item.Settings.CloneForJob();
        perfil.PrinterName = impressora;
        perfil.ColorMode = cor;
        perfil.Duplex = lado;
        perfil.Copies = copias;
        perfil.PageRange = faixa;
        perfil.Parity = PageParity.All;
        perfil.PaperSource = "";
        return perfil;
    }

    private List<PrintProfile> PerfisDe(DocumentItem item, int copias)
    {
        // With rows, only rows that yield pages get a profile, so empty rows add no sheets or
        // cost.
        if (!PorLinhas)
        {
            return new List<PrintProfile> { PerfilDaImpressao(item, copias) };
        }
        return LinhasDe(item)
            .Where(l => PaginasDaLinha(item, l) > 0)
            .Select(l => PerfilDaLinha(item, l, copias))
            .ToList();
    }

    private List<string> ImpressorasDaFolha()
    {
        // Returns every distinct non-empty printer named in any row of any document, compared
        // without case. In the other modes it returns the single chosen printer.
        if (!PorLinhas)
        {
            return new List<string> { ImpressoraEscolhida() };
        }
        return _itens
            .SelectMany(i => LinhasDe(i))
            .Select(l => l.Impressora)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private int FolhasDeSeparacao(List<DocumentItem> valem, int copias)
    {
        // Returns 0 when the separator box is off. Otherwise a printer counts once per file, and
        // only if it is both marked in the box and used by a row with pages.
        if (!_caixaDaFolha.Ligada)
        {
            return 0;
        }
        var marcadas = _caixaDaFolha.Marcadas().ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        // Once per printer per file, or once per copy with BetweenCopies. Two marked printers in one
        // file with 3 copies gives 2 × 3 = 6 sheets for that file.
        var porVez = _caixaDaFolha.Quando == SeparatorWhen.BetweenCopies ? copias : 1;
        var total = 0;
        foreach (var item in valem)
        {
            IEnumerable<string> impressoras = PorLinhas
                ? LinhasDe(item).Where(l => PaginasDaLinha(item, l) > 0).Select(l => l.Impressora)
                : new[] { ImpressoraEscolhida() };
            total += impressoras.Distinct(StringComparer.CurrentCultureIgnoreCase).Count(marcadas.Contains) * porVez;
        }
        return total;
    }

    /// <summary>
    /// A document takes part only when its requested part yields at least one page. The same filter
    /// drives the "left out" count and the empty-selection warning.
    /// </summary>
    public List<DocumentItem> Escolhidos() => _itens.Where(i => PaginasDaParte(i) > 0).ToList();

    private void Confirmar()
    {
        // Repeats the checks of `Recalcular` without messages, so the window closes with `true`
        // only when each one passes right now.
        if (_noDriver)
        {
            // A caixa do driver ainda está aberta.
            return;
        }
        if (!PorLinhas && ImpressoraEscolhida().Length == 0)
        {
            return;
        }
        if (ErroDasPaginas() is not null)
        {
            return;
        }
        var copias = CopiasEscolhidas();
        if (copias < 1)
        {
            return;
        }
        if (Escolhidos().Count == 0)
        {
            return;
        }
        // Folha de separação ligada sem o que ela precisa: não imprime.
        if (_caixaDaFolha.Falta() is not null)
        {
            return;
        }
        // The separator plan combines the given template, the current printer set and the box
        // settings. `Range` holds only the on-screen document's range. Setting `DialogResult`
        // closes the dialog.
        Folha = CaixaDaFolha.MontarPlano(_modeloDaFolha, ImpressorasDaFolha(), new[] { _caixaDaFolha });
        Printer = ImpressoraEscolhida();
        Cor = CorEscolhida();
        Side = LadoEscolhido();
        Copies = copias;
        Range = IntervaloDaParte();
        DialogResult = true;
    }
}
