/*
 * Tracks print progress for the main window. IniciarAndamento wires it up once: it copies the
 * saved printer addresses into a case-insensitive map, makes each job reported by _rastro be
 * recorded in _andamento, queues AndamentoComecou on the dispatcher, and creates a 5-second
 * refresh timer. Before a batch prints, PrepararAndamentoAsync starts a new batch and gives
 * printer preparation a short head start. MostrarAndamento draws a progress view into the status
 * strip and into the progress window, if one is open. AbrirAndamento keeps that window to a single
 * instance, and the remaining partial blocks hold state and Win32 imports used by other parts of
 * the window.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuaroVio.Core;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Updating;
using PrintWin = System.Drawing.Printing.PrinterSettings;
using Idi = QuaroVio.Core.Idiomas.Idioma;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// null until IniciarAndamento builds it. AndamentoComecou and AbrirAndamento start it only
    /// when it is stopped, so starting it again never stacks ticks.
    /// </summary>
    private DispatcherTimer? _timerAndamento;

    /// <summary>
    /// set on the first call so later calls to IniciarAndamento return early instead of attaching
    /// the Registrado handler and the timer a second time.
    /// </summary>
    private bool _andamentoLigado;

    private bool _atualizandoAndamento;

    /// <summary>
    /// read in AndamentoComecou as a UTC time. A refresh is forced there only when this value is
    /// more than 2 seconds behind DateTime.UtcNow.
    /// </summary>
    private DateTime _andamentoLidoEm;

    // guarda a janela de andamento enquanto estiver aberta.
    private AndamentoWindow? _janelaAndamento;

    private bool _montandoCopias;

    private List<string>? _impressorasDaDivisao;

    private bool _montandoDivisao;

    private QuaroVio.Core.Printing.ConferenciaDaFila? _conferencia;

    private DispatcherTimer? _timerConferencia;

    private bool _conferindo;

    private DispatcherTimer? _timerLicenca;
    private bool _mostrandoAtivacao;

    private const int DiasDeTeste = 7;

    /// <summary>
    /// value of GW_ENABLEDPOPUP for the GetWindow import, which asks for an enabled popup window
    /// owned by the given window.
    /// </summary>
    private const uint GwEnabledPopup = 6;

    /// <summary>
    /// value of MONITOR_DEFAULTTONULL, so MonitorFromRect returns a null handle when the rectangle
    /// touches no monitor.
    /// </summary>
    private const uint MonitorDefaultToNull = 0;

    private const uint SwpNoSize = 0x0001; // guarda SWP_NOSIZE.

    private const uint SwpNoZOrder = 0x0004; // guarda SWP_NOZORDER.

    private const uint SwpNoActivate = 0x0010; // guarda SWP_NOACTIVATE.

    /// <summary>
    /// safe to call repeatedly, because only the first call does any work.
    /// </summary>
    private void IniciarAndamento()
    {
        if (_andamentoLigado)
            return;
        _andamentoLigado = true;

        // a null saved map becomes an empty one. The current-culture ignore-case comparer makes
        // "HP" and "hp" find the same entry.
        _enderecosDasImpressoras = new Dictionary<string, string>(
            _settings.EnderecoDasImpressoras ?? new Dictionary<string, string>(),
            StringComparer.CurrentCultureIgnoreCase);
        // an entry that exists but holds an empty string counts as no address and yields null.
        _andamento.EnderecoInformado = nome =>
            _enderecosDasImpressoras.TryGetValue(nome, out var endereco) && endereco.Length > 0 ? endereco : null;
        _rastro.Registrado += (item, job) =>
        {
            // recording happens on the thread that raised the event. Only the UI follow-up is
            // queued, and BeginInvoke does not wait for it.
            _andamento.Registrar(item, job);
            Dispatcher.BeginInvoke(new Action(AndamentoComecou));
        };
        _timerAndamento = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // each tick awaits its own refresh through an async lambda, so an exception there is
        // raised on the dispatcher.
        _timerAndamento.Tick += async (_, _) => await AtualizarAndamentoAsync();
    }

    /// <summary>
    /// any exception from the setup steps is swallowed so that printing can go on without progress
    /// tracking.
    /// </summary>
    private async Task PrepararAndamentoAsync(List<DocumentItem> lote)
    {
        try
        {
            IniciarAndamento();
            _andamento.NovoLote();
            // a printer appears once per item that uses it, so names can repeat. The list is
            // passed on as is.
            var nomes = lote.SelectMany(i => CopyPlanner.PrintersOf(i)).ToList();
            // waits at most 800 ms. If Preparar runs longer it keeps going on the thread pool, and
            // a fault in it is not rethrown here because WhenAny does not observe it.
            await Task.WhenAny(Task.Run(() => _andamento.Preparar(nomes)), Task.Delay(800));
        }
        catch
        {
        }
    }

    /// <summary>
    /// forwards why the item was given up. Any tracker exception is swallowed so the caller's flow
    /// is not broken.
    /// </summary>
    private void AndamentoDesistiu(DocumentItem item, string motivo)
    {
        try
        {
            _andamento.Desistir(item, motivo);
        }
        catch
        {
        }
    }

    /// <summary>
    /// runs on the UI thread once for every registered job. When the setting is on, it opens the
    /// window without taking focus. The 2-second check keeps a burst of jobs from firing one
    /// refresh each.
    /// </summary>
    private void AndamentoComecou()
    {
        var timer = _timerAndamento;
        if (timer != null && !timer.IsEnabled)
            timer.Start();
        if (_settings.AndamentoAbreSozinho && _janelaAndamento == null)
            AbrirAndamento(false);
        if (DateTime.UtcNow - _andamentoLidoEm > TimeSpan.FromSeconds(2))
            _ = AtualizarAndamentoAsync();
    }

    /// <summary>
    /// the open window always receives the view, even when it is inactive and the strip is hidden.
    /// </summary>
    private void MostrarAndamento(VistaDoAndamento vista)
    {
        _janelaAndamento?.Mostrar(vista);
        if (!vista.Ativo)
        {
            Faixa_Andamento.Visibility = Visibility.Collapsed;
            return;
        }
        Faixa_Andamento.Visibility = Visibility.Visible;

        // a stopped printer takes priority over the remaining-copies text.
        var parada = vista.Parada;
        if (parada != null)
        {
            Bola_Andamento.Fill = BolaVermelha;
            string problema = Idi.T(parada.Problema);
            // the length check keeps an empty translation from indexing position 0. Otherwise the
            // first letter is lowered so the text reads mid-sentence, e.g. "Paper jam" becomes
            // "paper jam".
            string texto = problema.Length <= 0
                ? problema
                : char.ToLower(problema[0]) + problema.Substring(1);
            Lbl_Andamento.Text = Idi.F("Impressora parada: {0} ·", new object[] { texto });
            return;
        }

        Bola_Andamento.Fill = BolaVerde;
        int faltam = vista.CopiasFaltam;
        // zero or less shows no count, 1 uses the singular form, and 3 gives "faltam ~3 cópias".
        Lbl_Andamento.Text = faltam <= 0
            ? Idi.T("Imprimindo ·")
            : faltam == 1
                ? Idi.F("Imprimindo · falta ~{0} cópia ·", new object[] { faltam })
                : Idi.F("Imprimindo · faltam ~{0} cópias ·", new object[] { faltam });
    }

    private void Andamento_Click(object sender, RoutedEventArgs e)
    {
        AbrirAndamento(true);
    }

    /// <summary>
    /// a click on the strip behaves the same as the menu button and brings the window forward.
    /// </summary>
    private void FaixaAndamento_Click(object sender, MouseButtonEventArgs e)
    {
        AbrirAndamento(true);
    }

    /// <summary>
    /// with ativar false, an already open window is left as it is. Otherwise a minimized window is
    /// restored before being activated.
    /// </summary>
    private void AbrirAndamento(bool ativar)
    {
        IniciarAndamento();
        var aberta = _janelaAndamento;
        if (aberta != null)
        {
            if (ativar)
            {
                if (aberta.WindowState == WindowState.Minimized)
                    aberta.WindowState = WindowState.Normal;
                aberta.Activate();
            }
            return;
        }

        var janela = new AndamentoWindow(
            _settings.AndamentoAbreSozinho,
            _settings.AndamentoOcultaFinalizadas,
            abrir =>
            {
                _settings.AndamentoAbreSozinho = abrir;
                GuardarConfiguracaoDoAndamento();
            },
            esconder =>
            {
                _settings.AndamentoOcultaFinalizadas = esconder;
                GuardarConfiguracaoDoAndamento();
            },
            nome => _enderecosDasImpressoras.TryGetValue(nome, out var endereco) ? endereco : null,
            GuardarIpDaImpressora)
        {
            Owner = this,
            ShowActivated = ativar
        };
        // clearing the field lets the next call build a fresh window instead of activating one
        // that is closed.
        janela.Closed += (_, _) => _janelaAndamento = null;
        _janelaAndamento = janela;
        // the current view is pushed before Show, so the window does not appear empty while it
        // waits for the first refresh.
        janela.Mostrar(_andamento.Vista());
        janela.Show();

        var timer = _timerAndamento;
        if (timer != null && !timer.IsEnabled)
            timer.Start();
        _ = AtualizarAndamentoAsync();
    }

    /// <summary>
    /// works on a new dictionary and then swaps the reference, so a reader of the old map never
    /// sees it change mid-lookup. A blank ip removes the entry, and any other ip is stored trimmed.
    /// </summary>
    private void GuardarIpDaImpressora(string impressora, string ip)
    {
        var enderecos = new Dictionary<string, string>(_enderecosDasImpressoras, StringComparer.CurrentCultureIgnoreCase);
        if (string.IsNullOrWhiteSpace(ip))
            enderecos.Remove(impressora);
        else
            enderecos[impressora] = ip.Trim();
        _enderecosDasImpressoras = enderecos;
        // this copy uses the default case-sensitive comparer. Case-insensitivity comes back when
        // IniciarAndamento loads it again.
        _settings.EnderecoDasImpressoras = new Dictionary<string, string>(enderecos);
        GuardarConfiguracaoDoAndamento();
        // drops what the tracker knew about this printer so the next refresh uses the new address.
        _andamento.Esquecer(impressora);
        _ = AtualizarAndamentoAsync();
    }

    /// <summary>
    /// a failed save is swallowed, and the change stays only in memory for this session.
    /// </summary>
    private void GuardarConfiguracaoDoAndamento()
    {
        try
        {
            SettingsStore.Save(_settings);
        }
        catch
        {
        }
    }

    private bool Desistiu(DocumentItem item)
    {
        return _desistidos.ContainsKey(item);
    }

    /// <summary>
    /// clears both the given-up items and the job tracker, so Desistiu returns false for every item
    /// afterwards.
    /// </summary>
    private void LimparCancelamentos()
    {
        _desistidos.Clear();
        _rastro.Limpar();
    }

    /// <summary>
    /// stops only when the dialog returns true. Closing it or cancelling leaves the queue
    /// untouched.
    /// </summary>
    private void AbrirCancelamento()
    {
        var pedidos = PedidosQuePodemParar();
        if (pedidos.Count == 0)
        {
            Aviso.Show(this, "Não há nada na fila agora.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var janela = new CancelPrintWindow(pedidos) { Owner = this };
        if (janela.ShowDialog() != true)
            return;
        CancelarPedidos(janela.Escolhidos, janela.LimparSpooler);
    }
}

public partial class MainWindow
{
    private QuaroVio.Core.Models.OrderGroup? _pastaJaEscolhida;

    private bool _pastasPendentes;

    private QuaroVio.Core.Models.OrderGroup? _pastaArrastada;

    private Point _arrastoComecou;

    private bool _arrastandoPasta;

    private bool _remanejando;
    private (QuaroVio.Core.Models.OrderGroup alvo, bool depois)? _ultimoAlvo;

    private ScrollViewer? _rolo;

    private bool _consultandoConta;

    private bool _mexendoNaEscala;
    private int? _escalaDaFolha;
    private bool _mexendoNaBarra;
    private bool _arrastandoABarra;
    private int _ladosDaPrevia;

    private PreviaAmpliadaWindow? _ampliada;

    /// <summary>
    /// used as the caption of the message box in AbrirCancelamento.
    /// </summary>
    private const string TituloBase = "QuaroVio";
}

public partial class MainWindow
{
    private (DocumentItem item, DataGridColumn? coluna)? _abrirAoSoltar;

    private DateTime _caixinhaAbriuEm;

    private bool _soltarLigado;
    private QuaroVio.Core.Printing.SeparatorPlan? _ultimaSeparadora;
}

public partial class MainWindow
{
    /// <summary>
    /// file-dialog filter in "description|pattern" form that lists only .quarovio files.
    /// </summary>
    private const string FiltroSessao = "Trabalho do QuaroVio (*.quarovio)|*.quarovio";
}

public partial class MainWindow
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr janela, uint oQue);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr janela);

    /// <summary>
    /// fills Retangulo with the window's bounds in screen coordinates.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr janela, out Retangulo onde);

    // pede ao Windows qual monitor cobre o retângulo dado.
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref Retangulo onde, uint quandoNaoAcha);

    /// <summary>
    /// the Swp flags above, combined, move a window without resizing it, changing its z-order or
    /// activating it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr janela, IntPtr ordem, int x, int y, int cx, int cy, uint como);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr janela);
}

public partial class MainWindow
{
    /// <summary>
    /// with MONITOR_DEFAULTTONEAREST (2), a window that is off every screen still gets the closest
    /// monitor rather than null.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

    /// <summary>
    /// Win32 requires the structure's cbSize to be set before this call, or it fails.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    private const int MONITOR_DEFAULTTONEAREST = 2;
}

public partial class MainWindow
{
    private const double AlturaDoCompacto = 860;

    private bool _compacto;
}

public partial class MainWindow
{
    private bool _mandouImpressoras;

    private DateTime? _donoEntrouEm;
}

public partial class MainWindow : Window
{
    private const string PresetPlaceholder = "Selecione";

    private readonly QuaroVio.Core.Pdf.SheetPreviewService _preview;

    private readonly QuaroVio.Core.DocumentPreparer _preparer;

    private CollectionViewSource _view;

    private QuaroVio.Core.Models.OrderGroup _pastaAtiva;

    private CancellationTokenSource _cts;

    private CancellationTokenSource? _previewCts;

    private bool _loadingPanel;

    private bool _busy;

    private bool _bulkAdd;

    private DocumentItem? _previewItem;
    private int _previewSide;
}

public partial class MainWindow : Window
{
    private DispatcherTimer? _relogioDoPainel;
    private int _pularInicio;
    private int _pularFim;
    private bool _mostrandoPredefinicao;
    private object? _ultimoPacote;

    /// <summary>
    /// item count, page count and the duplex flag, kept together as one nullable result.
    /// </summary>
    private (int itens, int paginas, bool duplex)? _cargaResultado;

    private DispatcherTimer? _relogioDoVeu;

    private bool _veuAceso;

    private bool _escolhendoArquivos;
    private CancellationTokenSource? _analiseCts;
    private int _cancelamentos;
    private bool _esperandoAnalise;
}

public partial class MainWindow
{
    private Point _dragStart;
    private DocumentItem? _dragItem;
    private bool _reordenando;
}

public partial class MainWindow
{
    private List<DocumentItem>? _cellTargets;
    private DataGridColumn? _colunaArrastada;
    private double _larguraInicial;
    private double _mouseInicial;

    /// <summary>
    /// lower bound, in WPF device-independent units, for a column resized by dragging.
    /// </summary>
    private const double LarguraMinima = 40;
}

public partial class MainWindow
{
    private bool _cellLoading;

    private bool _cellCancelling;

    private bool _restoringSelection;

    private List<DocumentItem>? _editTargets;
}

public partial class MainWindow
{
    /// <summary>
    /// static, so its value is shared by every MainWindow instance.
    /// </summary>
    private static bool _wheelGuardOn;
    private ContextMenu? _rowMenu;
    private MenuItem? _rowMenuUnmark;
    private MenuItem? _rowMenuFlip;
    private MenuItem? _rowMenuSeparadora;
    private MenuItem? _rowMenuOrganizador;
    private MenuItem? _rowMenuOrdemPai;
    private MenuItem? _rowMenuDividir;
    private MenuItem? _rowMenuMultiplas;
    private MenuItem? _rowMenuImprimirOrdem;
    private MenuItem? _rowMenuMover;
    private MenuItem? _rowMenuSelectPart;
    private MenuItem? _rowMenuOrdem;
    private MenuItem? _rowMenuVerOrdem;

    private const string EtiquetaFicha = "ficha";

    private const string EtiquetaVerOrdem = "ver";

    private const string EtiquetaImprimirOrdem = "imprimirordem";

    private bool _naoAbrirParte;
}

public partial class MainWindow
{
    private bool _checandoVersao;
}
