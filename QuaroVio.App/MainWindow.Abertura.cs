/*
 * Manages the print side for the document list: single-sided versus double-sided, and the edge on
 * which the sheet flips. It also sets up the main window: its state fields, its constructor, its
 * load and close handlers and the contents of its combo boxes. Items already in the print queue
 * `_fila` are left out of every edit, so the panel and buttons only act on the rest of the
 * selection. Code that sets combos itself sets `_loadingPanel`, `_loading` or
 * `_mostrandoPredefinicao` first and restores the old value afterwards, so the change handlers
 * ignore those updates. A selection change enables the panel and then restarts an 80 ms timer, and
 * the panel reloads once the timer fires.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using QuaroVio.Core;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Instructions;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;
using Duplex = System.Drawing.Printing.Duplex;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Queued items are dropped first, and only double-sided targets receive the new edge. The
    /// first double-sided item's current edge is offered as the default in the question. Cancelling
    /// the question, or choosing the edge every target already has, writes nothing.
    /// </summary>
    private void AbrirVirada(List<DocumentItem> alvos)
    {
        alvos = alvos.Where(i => !EmImpressao(i)).ToList();
        if (alvos.Count == 0) return;

        var frenteEVerso = alvos.Where(ViraFolha).ToList();
        if (frenteEVerso.Count == 0)
        {
            Aviso.Show(this,
                alvos.Count == 1
                    ? "Este arquivo está em só frente, então não há lado de virada.\n\nMude a coluna LADO para Frente e Verso: a tela da virada abre em seguida."
                    : "Estes arquivos estão em só frente, então não há lado de virada.\n\nMude a coluna LADO para Frente e Verso: a tela da virada abre em seguida.",
                "Como a folha vira", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (PerguntarBorda(frenteEVerso, LadoDe(frenteEVerso[0])) is not { } borda) return;
        // Items flagged FaltaLado are still written even when their edge already matches, so
        // choosing an edge also clears a missing side.
        if (frenteEVerso.All(i => LadoDe(i) == borda && !i.FaltaLado)) return;

        AplicarNosAlvos(frenteEVerso, frenteEVerso[0], i => GravarLado(i, borda), false, 0);
        AtualizarBotaoVirada();
    }

    /// <summary>
    /// Runs when the duplex combo changes. The `_loadingPanel` check keeps it from reacting to
    /// values the code itself puts into the combo.
    /// </summary>
    private void LadoDoPainelMudou()
    {
        if (_loadingPanel) return;
        var alvos = EditaveisDaSelecao();
        if (alvos.Count == 0) return;

        if (!ValueOr(Cmb_DocDuplex, false))
        {
            // A saddle-stitch booklet cannot be single-sided. The combo is cleared instead of
            // writing Simplex, and the pending marks are refreshed.
            if (alvos.Any(i => i.Settings.Imposition == ImpositionMode.SaddleStitchBooklet))
            {
                Aviso.Show(this, Idioma.T("O livreto sai sempre em frente e verso. Escolha Frente e Verso e depois por qual lado a folha vira."),
                    TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
                // The old flag value is restored rather than reset to false, so a load already in
                // progress stays guarded when this returns.
                bool carregandoAntes = _loadingPanel;
                _loadingPanel = true;
                try
                {
                    // Index -1 leaves the combo with no selection, so the panel does not show
                    // Simplex for items that were not changed.
                    Cmb_DocDuplex.SelectedIndex = -1;
                    MarcarPendentesNoPainel(SelectedItems());
                }
                finally
                {
                    _loadingPanel = carregandoAntes;
                }
                return;
            }
            ApplyToSelected(i => GravarLado(i, Duplex.Simplex), false);
            AtualizarBotaoVirada();
            return;
        }

        // The reference is the first target that already flips, or else the first target. For
        // example, with one single-sided item and one long-edge item selected, the long-edge
        // setting is offered as the default.
        var referencia = alvos.FirstOrDefault(ViraFolha) ?? alvos[0];
        if (PerguntarBorda(alvos, LadoDe(referencia)) is { } borda)
        {
            ApplyToSelected(i => GravarLado(i, borda), false);
            AtualizarBotaoVirada();
            return;
        }

        // The edge question was cancelled, so the combo goes back to whether the reference item
        // flips; otherwise it would show a choice that was never saved.
        bool carregando = _loadingPanel;
        _loadingPanel = true;
        try
        {
            SelectByValue(Cmb_DocDuplex, ViraFolha(referencia));
            MarcarPendentesNoPainel(SelectedItems());
        }
        finally
        {
            _loadingPanel = carregando;
        }
    }

    /// <summary>
    /// Items flagged FaltaLado are not counted. The button shows only when at least one counted
    /// item flips, which also guarantees that `bordas[0]` exists. Horizontal reads as the short
    /// edge ("menor") and any other flipping edge reads as the long edge ("maior"). Two or more
    /// distinct edges read as mixed.
    /// </summary>
    private void AtualizarBotaoVirada()
    {
        if (Btn_FlipEdge is null) return;
        var comLado = SelectedItems().Where(i => !i.FaltaLado).ToList();
        bool algumVira = comLado.Any(ViraFolha);
        Btn_FlipEdge.Visibility = algumVira ? Visibility.Visible : Visibility.Collapsed;
        if (!algumVira) return;

        var bordas = comLado.Where(ViraFolha).Select(LadoDe).Distinct().ToList();
        Btn_FlipEdge.Content = bordas.Count > 1
            ? "Lado da virada: misturado"
            : "Lado da virada: " + (bordas[0] == Duplex.Horizontal ? "menor" : "maior");
    }

    /// <summary>
    /// Returns the last folder name: the group folder if it has one, otherwise the file's own
    /// parent folder. Trailing separators are trimmed first because Path.GetFileName returns an
    /// empty string for a path ending in a separator; for example, `C:\Pedidos\1234\` gives `1234`.
    /// The result may be null when no folder name can be taken from the path.
    /// </summary>
    private static string? PastaDoPedido(DocumentItem item)
    {
        string? pasta = item.Group?.FolderPath;
        if (string.IsNullOrEmpty(pasta))
            return Path.GetFileName(Path.GetDirectoryName(item.FilePath));
        return Path.GetFileName(pasta.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    /// <summary>
    /// Infers the side from the folder or file name only when neither the order sheet nor the part
    /// sheet sets one, so an explicit sheet value always wins. Either sheet may be null. Returns
    /// true only when the item's side actually changed. In that case the change is logged in
    /// SheetChanges and settings-changed is raised.
    /// </summary>
    private static bool AplicarLadoDoNome(DocumentItem item, string pastaDoPedido, OrderSheet doPedido, OrderSheet daParte)
    {
        if (doPedido?.Duplex is not null || daParte?.Duplex is not null) return false;

        string pasta = !string.IsNullOrEmpty(pastaDoPedido)
            ? pastaDoPedido
            : Path.GetFileName(Path.GetDirectoryName(item.FilePath));
        if (InstructionParser.SideFromName(pasta, item.FileName) is not { } lado) return false;
        if (LadoDe(item) == lado) return false;

        GravarLado(item, lado);
        // Horizontal is labelled as the short edge, and every value other than Simplex and
        // Horizontal as the long edge, matching the flip-button wording.
        string descricao = lado switch
        {
            Duplex.Simplex => "Só Frente",
            Duplex.Horizontal => "Frente e Verso - Lado Menor",
            _ => "Frente e Verso - Lado Maior",
        };
        item.SheetChanges.Add("Lado da impressão: " + descricao + "   (pelo nome do arquivo ou da pasta)");
        item.RaiseSettingsChanged();
        return true;
    }

    /// <summary>
    /// An item counts as printing for as long as it is in the queue; while it is there, it cannot
    /// be edited or queued again.
    /// </summary>
    private bool EmImpressao(DocumentItem item) => _fila.Contains(item);

    /// <summary>
    /// Leaves out items already queued, so sending a selection twice does not enqueue an item
    /// twice.
    /// </summary>
    private List<DocumentItem> ProntosParaFila(IEnumerable<DocumentItem> itens)
        => itens.Where(i => i.CanPrint && !EmImpressao(i)).ToList();

    private List<DocumentItem> EditaveisDaSelecao()
        => SelectedItems().Where(i => !EmImpressao(i)).ToList();

    /// <summary>
    /// Copying to the selection needs at least two editable items, one source and one target.
    /// Saving a preset counts every selected item, including queued ones.
    /// </summary>
    private void AtualizarPainelHabilitado()
    {
        var editaveis = EditaveisDaSelecao();
        Panel_Doc.IsEnabled = editaveis.Count > 0;
        Btn_CopyToSelected.IsEnabled = editaveis.Count > 1;
        Btn_SavePreset.IsEnabled = SelectedItems().Count > 0;
        AtualizarBotaoSelecionados();
    }

    private void AtualizarBotaoSelecionados()
    {
        int quantidade = SelectedItems().Count;
        Btn_PrintSelected.Visibility = quantidade > 0 ? Visibility.Visible : Visibility.Collapsed;
        Btn_PrintSelected.Content = quantidade == 1 ? "Imprimir selecionado" : $"Imprimir selecionados ({quantidade})";
        // The print button stays visible while analysis is pending, but it is disabled until
        // `_esperandoAnalise` clears.
        Btn_PrintSelected.IsEnabled = !_esperandoAnalise;
    }

    private readonly AndamentoDasImpressoes _andamento = new();
    private Dictionary<string, string> _enderecosDasImpressoras = new();
    private readonly SpoolTracker _rastro = new();
    /// <summary>
    /// Concurrent dictionaries keyed by item let background work add and remove entries without
    /// locking.
    /// </summary>
    private readonly ConcurrentDictionary<DocumentItem, byte> _desistidos = new();
    private readonly ConcurrentDictionary<DocumentItem, List<SpoolJob>> _trabalhosEnviados = new();
    private readonly QuaroVio.Core.Licensing.LicenseManager _licenca = new();
    private readonly Dictionary<DocumentItem, ConfiguracaoGuardada> _avulsoDeAntes = new();
    private readonly Dictionary<DocumentItem, SeparatorPlan> _folhaAvulsa = new();
    private readonly Dictionary<DocumentItem, string> _avulsoImpresso = new();
    private readonly List<PedidoDeParte> _partesEsperando = new();
    private readonly List<OrderGroup> _pastasCriadas = new();
    private readonly ObservableCollection<OrderGroup> _pastasVazias = new();
    /// <summary>
    /// MinValue means the account has not been queried yet.
    /// </summary>
    private DateTime _ultimaConsultaDaConta = DateTime.MinValue;
    private readonly UserManager _usuarios = new();
    private readonly Dictionary<MenuItem, string> _dicaOriginal = new();
    private readonly ObservableCollection<DocumentItem> _items = new();
    private readonly DocumentRouter _renderer = new(null);
    /// <summary>
    /// Settings are loaded during field initialization, before the constructor body runs, so the
    /// constructor can read them.
    /// </summary>
    private AppSettings _settings = SettingsStore.Load();
    /// <summary>
    /// Starts true, so handlers fired during construction and the first fill treat changes as
    /// loading. OnLoaded sets it to false once the combos are filled.
    /// </summary>
    private bool _loading = true;
    private readonly PrintQueue _fila = new();
    private readonly HashSet<string> _misturados = new();
    private readonly HashSet<string> _pendentesNoPainel = new();
    private readonly Dictionary<Control, (object, object, object)> _visualOriginal = new();
    private DateTime _ultimoArrasto = DateTime.MinValue;
    private bool _veuServe = true;
    private int _veuPastas = -1;
    private int _veuArquivos = -1;
    private Task _analise = Task.CompletedTask;
    private readonly ConcurrentDictionary<DocumentItem, byte> _fora = new();
    private readonly HashSet<DocumentItem> _mexidosNaAnalise = new();

    public ObservableCollection<ColumnChip> ColumnStrip { get; } = new();

    private readonly Dictionary<DataGridColumn, DataGridLength> _larguraFabrica = new();
    private bool _nomeOcupaSobra = true;

    public MainWindow()
    {
        // InitializeComponent must run first, because every later step touches named controls.
        InitializeComponent();
        CaberNaTelaAoAbrir();
        // The settings list and SeparatorWindow.Memoria end up as the same list instance, so tray
        // changes made in that window are saved with the settings.
        _settings.BandejasDaSeparadora ??= new List<BandejasDaSeparadora>();
        SeparatorWindow.Memoria = _settings.BandejasDaSeparadora;
        AplicarTiposDeArquivo();

        _preview = new SheetPreviewService(_renderer, BuildCoverBuilder());
        _preparer = new DocumentPreparer(_renderer, null)
        {
            CostTable = _settings.CostTable,
            PreflightOptions = _settings.Preflight,
            AnalyzeColor = _settings.AnalyzeColorOnImport,
        };

        // Rows are grouped by Group, then Part, then Subfolder, nested in that order.
        _view = new CollectionViewSource { Source = _items };
        _view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        _view.GroupDescriptions.Add(new PropertyGroupDescription("Part"));
        _view.GroupDescriptions.Add(new PropertyGroupDescription("Subfolder"));
        Grid_Documents.ItemsSource = _view.View;
        Grid_Documents.ContextMenu = MontarMenuDaLista();

        _items.CollectionChanged += (_, _) =>
        {
            // While `_remanejando` is set, the per-change refreshes are skipped, so bulk
            // rearranging does not recompute totals on every single change.
            if (_remanejando) return;
            UpdateEmptyState();
            UpdateTotals();
            UpdatePreviewColumn();
            UpdateFilePosition();
            AtualizarColunaDeOrdem();
        };
        Grid_Documents.SizeChanged += (_, _) => FitNameColumn();

        // RegisterClassHandler affects every ComboBox in the application. The flag keeps the
        // handler from being registered a second time once it is set.
        if (!_wheelGuardOn)
        {
            EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(Combo_Wheel));
            _wheelGuardOn = true;
        }

        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private void AplicarTiposDeArquivo()
    {
        // An empty file-type list in the settings falls back to the default types.
        IEnumerable<string> tipos = _settings.FileTypes.Count > 0 ? _settings.FileTypes : TiposDeArquivo.Padrao();
        TiposDeArquivo.Definir(tipos);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The combos are filled under `_loading`, so the selection events raised while filling
        // them are ignored.
        _loading = true;
        FillDocCombos();
        FillPresetCombo();
        RefreshOrderColumn();
        _loading = false;

        RestoreColumnWidths();
        // Widths are captured after the saved widths have been restored, so they hold the restored
        // values.
        foreach (var coluna in Grid_Documents.Columns)
            _larguraFabrica[coluna] = coluna.Width;
        // The name column takes the leftover width only when no saved column is wider than
        // LarguraMinima.
        _nomeOcupaSobra = !_settings.GridColumns.Any(p => p.Width > LarguraMinima);
        ApplyColumnPrefs();
        WatchColumnWidths();

        UpdatePreviewColumn();
        UpdateEmptyState();
        UpdateTotals();
        UpdateFilePosition();
        ShowPreview(null, 0);
        FitNameColumn();

        Lbl_Version.Text = "Versão v" + AppVersion.ToString(3);
        MostrarIdioma();
        if (_settings.CheckUpdateOnStart)
            CheckUpdatesAsync(false);
        IniciarLicenca();
        AbrirTrabalhoDaTrocaAsync();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing during a print is cancelled unless the user confirms.
        if (_busy && Aviso.Show("Há uma impressão em andamento. Fechar mesmo assim?", TituloBase,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // Running print, analysis and preview work is cancelled before the column layout and
        // settings are saved.
        _cts?.Cancel();
        CancelarAnalise();
        _previewCts?.Cancel();
        RememberColumnWidths();
        RememberColumnPrefs();
        // A failure to save is ignored so that it can never block closing the window.
        try
        {
            SettingsStore.Save(_settings);
        }
        catch
        {
        }
    }

    private void FillDocCombos()
    {
        UserPermissions permissoes = _usuarios.Rights;
        // The status cache is cleared before listing, so the printer list is current each time the
        // combos are filled.
        PrinterCatalog.InvalidateStatusCache();
        var permitidas = PrinterCatalog.ListPrinterNames().Where(permissoes.AllowsPrinter);
        // The first entry is a placeholder with an empty value; the rest are only the printers the
        // current user is allowed to use.
        var impressoras = new List<ComboItem<string>> { ComboItem.Of("Selecionar impressora", "") };
        impressoras.AddRange(permitidas.Select(p => ComboItem.Of(p, p)));
        Cmb_DocPrinter.ItemsSource = impressoras;

        var cores = new List<ComboItem<ColorMode>>();
        if (permissoes.Colors.Gray) cores.Add(ComboItem.Of("Tons de cinza", ColorMode.Grayscale));
        if (permissoes.Colors.Color) cores.Add(ComboItem.Of("Colorido", ColorMode.Color));
        Cmb_DocColor.ItemsSource = cores;

        var lados = new List<ComboItem<bool>>();
        // A single "true" entry covers double-sided printing when either edge is allowed. The edge
        // itself is chosen afterwards through the edge question.
        if (permissoes.Sides.LongEdge || permissoes.Sides.ShortEdge) lados.Add(ComboItem.Of("", true));
        if (permissoes.Sides.Simplex) lados.Add(ComboItem.Of("", false));
        Cmb_DocDuplex.ItemsSource = lados;

        Cmb_DocBooklet.ItemsSource = new ComboItem<bool>[] { ComboItem.Of("", false), ComboItem.Of("", true) };
        Cmb_DocNUp.ItemsSource = new ComboItem<NUpLayout>[]
        {
            ComboItem.Of("1 página", NUpLayout.One),
            ComboItem.Of("2 páginas", NUpLayout.Two),
            ComboItem.Of("4 páginas", NUpLayout.Four),
            ComboItem.Of("6 páginas", NUpLayout.Six),
            ComboItem.Of("9 páginas", NUpLayout.Nine),
        };
        Cmb_DocScale.ItemsSource = new ComboItem<ScaleMode>[]
        {
            ComboItem.Of("Ajustar à folha", ScaleMode.FitToPage),
            ComboItem.Of("Reduzir se não couber", ScaleMode.ShrinkToFit),
            ComboItem.Of("Tamanho real", ScaleMode.ActualSize),
            ComboItem.Of("Personalizada (%)", ScaleMode.Custom),
        };
        Cmb_DocDpi.ItemsSource = new ComboItem<int>[]
        {
            ComboItem.Of("", 150), ComboItem.Of("", 200), ComboItem.Of("", 300), ComboItem.Of("", 600),
        };
    }

    private void FillPresetCombo()
    {
        var nomes = new List<string> { PresetPlaceholder };
        nomes.AddRange(_settings.Profiles.Select(p => p.Name));
        // `_mostrandoPredefinicao` is raised while the list is replaced, so moving to the
        // placeholder at index 0 is not applied as a preset choice.
        bool mostrandoAntes = _mostrandoPredefinicao;
        _mostrandoPredefinicao = true;
        try
        {
            Cmb_Preset.ItemsSource = nomes;
            Cmb_Preset.SelectedIndex = 0;
        }
        finally
        {
            _mostrandoPredefinicao = mostrandoAntes;
        }
        // After loading has finished, the preset combo is set again to match the current
        // selection.
        if (!_loading)
            MostrarPredefinicaoDoArquivo(SelectedItems());
    }

    private void RefreshOrderColumn()
    {
        AtualizarColunaDeOrdem();
    }

    /// <summary>
    /// Starts from a copy of the defaults, so editing a new document never changes the stored
    /// defaults. The printer is cleared if it is not installed (compared case-insensitively) or if
    /// the user may not use it. When users are enabled, the user's permissions then adjust the
    /// profile.
    /// </summary>
    private PrintProfile NewDocumentSettings()
    {
        PrintProfile perfil = _settings.Defaults.Clone();
        var impressoras = PrinterCatalog.ListPrinterNames();
        if (string.IsNullOrWhiteSpace(perfil.PrinterName)
            || !impressoras.Contains(perfil.PrinterName, StringComparer.CurrentCultureIgnoreCase))
            perfil.PrinterName = "";

        if (_usuarios.Enabled)
        {
            UserPermissions permissoes = _usuarios.Rights;
            if (!string.IsNullOrWhiteSpace(perfil.PrinterName) && !permissoes.AllowsPrinter(perfil.PrinterName))
                perfil.PrinterName = "";
            permissoes.Ajustar(perfil);
        }
        return perfil;
    }

    private List<DocumentItem> SelectedItems()
        => Grid_Documents.SelectedItems.OfType<DocumentItem>().ToList();

    private void Grid_Documents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged from combo boxes inside grid cells bubbles up to this handler; it is
        // ignored, as are changes made while `_restoringSelection` is set.
        if (e.OriginalSource is ComboBox) return;
        if (_restoringSelection) return;

        var selecionados = SelectedItems();
        // A single selection expands its part so the row can be seen, unless `_naoAbrirParte`
        // blocks this.
        if (selecionados.Count == 1 && !_naoAbrirParte)
        {
            foreach (var item in selecionados)
            {
                if (item.Part.IsReal && !item.Part.IsExpanded)
                    item.Part.IsExpanded = true;
            }
        }

        AtualizarPainelHabilitado();
        UpdateFilePosition();
        PedirRecargaDoPainel();
    }

    /// <summary>
    /// Each call restarts the timer, so a burst of selection changes reloads the panel only once,
    /// 80 ms after the last change. The timer is created on first use.
    /// </summary>
    private void PedirRecargaDoPainel()
    {
        _relogioDoPainel ??= NovoRelogioDoPainel();
        _relogioDoPainel.Stop();
        _relogioDoPainel.Start();
    }

    private DispatcherTimer NovoRelogioDoPainel()
    {
        var relogio = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        relogio.Tick += (_, _) =>
        {
            // The tick stops the timer before reloading, so each restart produces exactly one
            // reload.
            relogio.Stop();
            RecarregarPainel();
        };
        return relogio;
    }
}
