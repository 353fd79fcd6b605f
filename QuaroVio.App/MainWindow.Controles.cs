/*
 * Holds every control of the main window as a field that is created when the window object is
 * constructed, and wires those controls to the window's handler methods in ConnectLayout. Field
 * initializers run before any constructor body, so each control exists, never null, by the time
 * ConnectLayout subscribes to it. Several controls share one handler, so handlers that serve more
 * than one source get the specific control only through the sender argument. ConnectLayout should
 * run once per window, because each += adds another subscription and a second call would make
 * every handler fire twice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// These and the other internal fields are visible to the whole assembly and are not readonly,
    /// so a new instance could be assigned to one; that new instance would carry none of the
    /// handlers ConnectLayout attached to the old one.
    /// </summary>
    internal MenuItem Mn_TrocarUsuario = new();
    internal MenuItem Mn_Deslogar = new();
    internal MenuItem Mn_Config = new();
    internal MenuItem Mn_Padroes = new();
    internal MenuItem Mn_Predefinicoes = new();
    internal MenuItem Mn_Perfis = new();
    internal MenuItem Mn_Bandejas = new();
    internal MenuItem Mn_Producao = new();
    internal MenuItem Mn_Custo = new();
    internal MenuItem Mn_Atualizar = new();
    internal MenuItem Mn_Sistema = new();
    internal MenuItem Mn_Andamento = new();
    internal MenuItem Mn_Assinatura = new();

    internal Border Faixa_Licenca = new();
    internal StackPanel Faixa_Botoes = new();
    internal TextBlock Ic_Licenca = new();
    internal TextBlock Lbl_LicencaTitulo = new();
    internal TextBlock Lbl_Licenca = new();
    internal ProgressBar Pb_Licenca = new();
    internal Border Faixa_Cabecalho = new();
    internal Viewbox Vb_Simbolo = new();
    internal Viewbox Vb_Nome = new();
    internal TextBlock Lbl_Version = new();
    internal Border Box_Usuario = new();
    internal TextBlock Lbl_UsuarioTitulo = new();
    internal TextBlock Lbl_Usuario = new();
    internal Border Box_Idioma = new();
    internal TextBlock Lbl_IdiomaTitulo = new();
    internal TextBlock Lbl_IdiomaAtual = new();
    internal Border Faixa_Ferramentas = new();
    internal Button Btn_TogglePreview = new();
    internal ComboBox Cmb_Preset = new();

    internal Grid Grade_Corpo = new();
    internal ColumnDefinition Col_List = new();
    internal ColumnDefinition Col_PreviewGap = new();
    internal ColumnDefinition Col_Preview = new();
    internal ColumnDefinition Col_Panel = new();
    internal ItemsControl Lista_PastasVazias = new();
    internal DataGrid Grid_Documents = new();
    internal DataGridTemplateColumn Col_Arquivo = new();
    internal DataGridTemplateColumn Col_Ordem = new();
    internal DataGridTemplateColumn Col_Impressora = new();
    internal DataGridTemplateColumn Col_Papel = new();
    internal DataGridTemplateColumn Col_Bandeja = new();
    internal DataGridTemplateColumn Col_Lado = new();
    internal DataGridTemplateColumn Col_Copias = new();
    internal DataGridTemplateColumn Col_Cor = new();
    internal Border EmptyState = new();
    internal TextBlock Lbl_VazioTitulo = new();
    internal TextBlock Lbl_VazioLinha = new();
    internal GridSplitter Split_Preview = new();
    internal GridSplitter Split_Panel = new();

    internal Grid Panel_Preview = new();
    internal RadioButton Rb_EscAjustar = new();
    internal RadioButton Rb_EscReduzir = new();
    internal RadioButton Rb_EscReal = new();
    internal RadioButton Rb_EscPersonalizada = new();
    internal Grid Box_Zoom = new();
    internal TextBox Txt_DocZoom = new();
    internal TextBlock Lbl_EscalaAtual = new();
    internal Image Img_Preview = new();
    internal TextBlock Lbl_PreviewHint = new();
    internal Button Btn_PrevPage = new();
    internal Slider Sld_Pagina = new();
    internal Button Btn_NextPage = new();
    internal TextBlock Lbl_PageNav = new();
    internal TextBlock Lbl_PreviewCaption = new();
    internal Border Box_FatosDoArquivo = new();
    internal TextBlock Lbl_Pages = new();
    internal TextBlock Lbl_Coloridas = new();
    internal Grid Box_Folhas = new();
    internal TextBlock Lbl_Sheets = new();
    internal Grid Box_Cost = new();
    internal TextBlock Lbl_Cost = new();
    internal Run Run_SizeOriginal = new();
    internal Grid Box_SizeFitted = new();
    internal Run Run_FittedLabel = new();
    internal Run Run_FittedValue = new();
    internal Border Box_Finding = new();
    internal TextBlock Lbl_Finding = new();
    internal Border Box_Pronto = new();

    internal Grid Panel_Doc = new();
    internal StackPanel Box_TopoDoPainel = new();
    internal TextBlock Lbl_PanelFile = new();
    internal Border Box_Multi = new();
    internal TextBlock Lbl_MultiTitle = new();
    internal TextBlock Lbl_MultiHint = new();
    internal Border Box_Sheet = new();
    internal TextBlock Lbl_SheetChanges = new();
    internal TextBlock Lbl_SheetNotes = new();
    internal TabControl Tabs_Doc = new();
    internal ComboBox Cmb_DocPrinter = new();
    internal Button Btn_Driver = new();
    internal StackPanel Box_DriverSaved = new();
    internal TextBlock Lbl_DriverSummary = new();
    internal ComboBox Cmb_DocPaper = new();
    internal ComboBox Cmb_DocTray = new();
    internal ComboBox Cmb_DocDuplex = new();
    internal Button Btn_FlipEdge = new();
    internal TextBox Txt_DocCopies = new();
    internal ComboBox Cmb_DocColor = new();
    internal ComboBox Cmb_DocIcc = new();
    internal StackPanel Box_DocIcc = new();
    internal ComboBox Cmb_DocIccIntent = new();
    internal TextBlock Lbl_DocIccAviso = new();
    internal StackPanel Box_EscalaNaAba = new();
    internal ComboBox Cmb_DocScale = new();
    internal WrapPanel Wrap_PageChips = new();
    internal TextBlock Lbl_SkipStart = new();
    internal TextBlock Lbl_SkipEnd = new();
    internal TextBlock Lbl_RangeSentence = new();
    internal TextBlock Lbl_RangeFiles = new();
    internal Expander Exp_RangeAdvanced = new();
    internal TextBox Txt_DocRange = new();
    internal ComboBox Cmb_DocNUp = new();
    internal ComboBox Cmb_DocBooklet = new();

    internal TabItem Tab_Dividir = new();
    internal Border Selo_Split = new();
    internal TextBlock Lbl_SplitTabCount = new();
    internal RadioButton Rdo_SplitOff = new();
    internal RadioButton Rdo_SplitPages = new();
    internal RadioButton Rdo_SplitCopies = new();
    internal Border Box_Split = new();
    internal StackPanel Pnl_SplitCopies = new();
    internal Grid Grid_CopyStrip = new();
    internal TextBlock Lbl_CopySummary = new();
    internal TextBlock Lbl_CopyWarn = new();
    internal StackPanel Pnl_SplitPages = new();
    internal WrapPanel Wrap_SplitChips = new();
    internal UniformGrid Grid_SplitStrip = new();
    internal TextBlock Lbl_SplitLast = new();
    internal StackPanel Host_Segments = new();
    internal Button Btn_AddSegment = new();
    internal TextBlock Lbl_SplitSummary = new();
    internal TextBlock Lbl_SplitWarn = new();
    internal ComboBox Cmb_DocDpi = new();
    internal TextBox Txt_DocWatermark = new();
    internal CheckBox Chk_DocCollate = new();
    internal Button Btn_CopyToSelected = new();
    internal Button Btn_SavePreset = new();

    internal Border Faixa_Rodape = new();
    internal Button Btn_PrevFile = new();
    internal Button Btn_NextFile = new();
    internal TextBlock Lbl_FilePosition = new();
    internal TextBlock Lbl_SelectedName = new();
    internal Border Faixa_Andamento = new();
    internal Ellipse Bola_Andamento = new();
    internal TextBlock Lbl_Andamento = new();
    internal TextBlock Lbl_Progress = new();
    internal ProgressBar Bar_Progress = new();
    internal TextBlock Lbl_SkipWarning = new();
    internal Button Btn_Cancel = new();
    internal Button Btn_PrintSelected = new();
    internal Button Btn_Print = new();

    internal Border DropOverlay = new();
    internal Border DropCard = new();
    internal ScaleTransform DropCardScale = new();
    internal Rectangle DropDashes = new();
    internal TranslateTransform DropArrow = new();
    internal Canvas DropArrowInk = new();
    internal TextBlock DropTitle = new();
    internal TextBlock DropSubtitle = new();

    /// <summary>
    /// Readonly fields can only be assigned here or in a constructor, so the instances
    /// ConnectLayout subscribes to are the ones these fields keep for the window's life.
    /// </summary>
    readonly MenuItem Mn_SaveSession = new();
    readonly MenuItem Mn_OpenSession = new();
    readonly MenuItem Mn_Exit = new();
    readonly MenuItem Mn_NovaPasta = new();
    readonly MenuItem Mn_OrganizarPastas = new();
    readonly MenuItem Mn_Columns = new();
    readonly MenuItem Mn_Tutorials = new();
    readonly MenuItem Mn_About = new();
    readonly MenuItem Mn_Site = new();
    readonly Button Btn_AddFiles = new();
    readonly Button Btn_AddFolder = new();
    readonly Button Btn_Remove = new();
    readonly Button Btn_Clear = new();
    readonly Button Btn_OrganizarPastas = new();
    readonly Button Btn_EmptyAddFiles = new();
    readonly Button Btn_EmptyAddFolder = new();
    readonly Button Btn_AmpliarPrevia = new();
    readonly Button Btn_DiscardDriver = new();
    readonly RepeatButton Btn_CopiasMais = new();
    readonly RepeatButton Btn_CopiasMenos = new();
    readonly Hyperlink Lnk_CadastrarIcc = new();
    /// <summary>
    /// Btn_PageChips and Btn_PageSteps have a fixed length of four and Btn_SplitPresets a fixed
    /// length of five, and ConnectLayout subscribes whatever instances sit in the slots when it
    /// runs; replacing an element afterwards would leave the replacement without a handler.
    /// </summary>
    readonly Button[] Btn_PageChips = { new(), new(), new(), new() };
    readonly Button[] Btn_PageSteps = { new(), new(), new(), new() };
    readonly Button Btn_AbrirMultiplas = new();
    readonly Button[] Btn_SplitPresets = { new(), new(), new(), new(), new() };
    readonly Button Btn_DividirImpressoes = new();

    /// <summary>
    /// Subscribes every event the window reacts to; nothing before this call reaches a handler, so
    /// any IsChecked, SelectedItem or Text values set on these controls beforehand raise no handler
    /// calls.
    /// </summary>
    void ConnectLayout()
    {
        // Drop and DragOver are bubbling routed events, so a drop on Grid_Documents reaches
        // Grid_Drop first and then Window_Drop unless the grid handler marks it handled.
        Drop += Window_Drop;
        DragOver += Window_DragOver;
        // DragEnter and DragOver share Window_DragOver, so the same drag-effect logic runs when a
        // drag first enters and on every move while it stays over the window.
        DragEnter += Window_DragOver;
        // Deactivated is raised when the window stops being the active foreground window.
        Deactivated += Window_Deactivated;

        Mn_SaveSession.Click += SaveSession_Click;
        Mn_OpenSession.Click += OpenSession_Click;
        // The menu item and the user chip on Box_Usuario go to two different handlers,
        // SwitchUser_Click and SwitchUserChip_Click.
        Mn_TrocarUsuario.Click += SwitchUser_Click;
        Mn_Deslogar.Click += Logout_Click;
        Mn_Exit.Click += Exit_Click;
        Mn_NovaPasta.Click += NovaPasta_Click;
        // OrganizarPastas_Click is shared with Btn_OrganizarPastas below, so the menu item and the
        // toolbar button run the same code.
        Mn_OrganizarPastas.Click += OrganizarPastas_Click;
        Mn_Config.Click += Settings_Click;
        Mn_Padroes.Click += Defaults_Click;
        Mn_Predefinicoes.Click += Presets_Click;
        Mn_Perfis.Click += Keywords_Click;
        Mn_Columns.Click += Columns_Click;
        Mn_Bandejas.Click += TrayMap_Click;
        Mn_Producao.Click += Production_Click;
        Mn_Custo.Click += CostTable_Click;
        Mn_Atualizar.Click += CheckUpdate_Click;
        Mn_Sistema.Click += Sistema_Click;
        Mn_Andamento.Click += Andamento_Click;
        Mn_Assinatura.Click += Account_Click;
        Mn_Tutorials.Click += Tutorials_Click;
        Mn_About.Click += About_Click;
        Mn_Site.Click += Site_Click;

        // TextBlock and Border have no Click event, so mouse-button release stands in for it; it
        // fires on release over the element even when the press began elsewhere.
        Lbl_Version.MouseLeftButtonUp += Version_Click;
        Box_Usuario.MouseLeftButtonUp += SwitchUserChip_Click;
        Box_Idioma.MouseLeftButtonUp += Idioma_Click;

        Btn_AddFiles.Click += AddFiles_Click;
        Btn_AddFolder.Click += AddFolder_Click;
        Btn_Remove.Click += Remove_Click;
        Btn_Clear.Click += Clear_Click;
        Btn_OrganizarPastas.Click += OrganizarPastas_Click;
        Btn_TogglePreview.Click += TogglePreview_Click;
        Cmb_Preset.SelectionChanged += Preset_Changed;
        // DropDownOpened runs before the list is shown, which lets the preset items be prepared on
        // each opening; SelectionChanged then reports the user's choice.
        Cmb_Preset.DropDownOpened += Preset_DropDownOpened;

        Grid_Documents.BeginningEdit += Grid_BeginningEdit;
        // PreviewKeyDown tunnels, so Grid_KeyDown sees a key before the DataGrid's own handling of
        // keys such as Enter or Delete and can stop it by setting Handled.
        Grid_Documents.PreviewKeyDown += Grid_KeyDown;
        Grid_Documents.SelectionChanged += Grid_Documents_SelectionChanged;
        // Both preview mouse events arrive before the DataGrid changes its selection, so the press
        // position and later movement are seen even on rows the grid is about to select.
        Grid_Documents.PreviewMouseLeftButtonDown += Grid_PreviewMouseLeftButtonDown;
        Grid_Documents.PreviewMouseMove += Grid_PreviewMouseMove;
        Grid_Documents.Drop += Grid_Drop;
        Grid_Documents.DragOver += Grid_DragOver;
        // LoadingRow is raised each time a row container is prepared, which with row
        // virtualization includes containers reused for other items while scrolling.
        Grid_Documents.LoadingRow += Grid_Documents_LoadingRow;
        Grid_Documents.MouseDoubleClick += Grid_Documents_DoubleClick;

        // The empty-state buttons reuse the toolbar handlers, so adding files or a folder from the
        // empty list follows the same path as Btn_AddFiles and Btn_AddFolder.
        Btn_EmptyAddFiles.Click += AddFiles_Click;
        Btn_EmptyAddFolder.Click += AddFolder_Click;

        Btn_AmpliarPrevia.Click += AmpliarPrevia_Click;
        // Only Checked is handled for the four scale chips, so one call happens per switch; the
        // Unchecked event of the chip being left is not subscribed.
        Rb_EscAjustar.Checked += ChipEscala_Checked;
        Rb_EscReduzir.Checked += ChipEscala_Checked;
        Rb_EscReal.Checked += ChipEscala_Checked;
        Rb_EscPersonalizada.Checked += ChipEscala_Checked;
        // DigitsOnly filters typed text before it enters the box, while DocText_Changed on
        // LostFocus and DocText_KeyDown handle committing the value, so the value is taken when
        // focus leaves or from the key handler rather than per keystroke.
        Txt_DocZoom.PreviewTextInput += DigitsOnly;
        Txt_DocZoom.LostFocus += DocText_Changed;
        Txt_DocZoom.KeyDown += DocText_KeyDown;
        Btn_PrevPage.Click += PrevPage_Click;
        // ValueChanged fires for every value the slider passes while its thumb is dragged as well
        // as for changes set in code; the drag start and completion events subscribed next bracket
        // such a drag.
        Sld_Pagina.ValueChanged += Pagina_ValueChanged;
        // Slider exposes no CLR drag events, so the Thumb inside its template raises DragStarted
        // and DragCompleted as bubbling routed events, and AddHandler catches them on the slider.
        Sld_Pagina.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(Pagina_DragStarted));
        Sld_Pagina.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Pagina_DragCompleted));
        Btn_NextPage.Click += NextPage_Click;

        Cmb_DocPrinter.SelectionChanged += DocPrinter_Changed;
        Btn_Driver.Click += Driver_Click;
        Btn_DiscardDriver.Click += DiscardDriver_Click;
        // DocSetting_Changed is shared by paper, tray, duplex, colour, scale, N-up, booklet and
        // DPI selectors, so it serves several unrelated combo boxes and gets the specific one only
        // as sender.
        Cmb_DocPaper.SelectionChanged += DocSetting_Changed;
        Cmb_DocTray.SelectionChanged += DocSetting_Changed;
        Cmb_DocDuplex.SelectionChanged += DocSetting_Changed;
        Btn_FlipEdge.Click += Btn_FlipEdge_Click;
        // The copies box gets the same digit filter and commit handlers as the zoom box; the range
        // and watermark boxes below get the commit handlers without the digit filter, so their
        // text may contain any characters.
        Txt_DocCopies.PreviewTextInput += DigitsOnly;
        Txt_DocCopies.LostFocus += DocText_Changed;
        Txt_DocCopies.KeyDown += DocText_KeyDown;
        Btn_CopiasMais.Click += CopiasMais_Click;
        Btn_CopiasMenos.Click += CopiasMenos_Click;
        Cmb_DocColor.SelectionChanged += DocSetting_Changed;
        // The ICC profile selector and the rendering-intent selector both go to DocIcc_Changed,
        // separate from DocSetting_Changed.
        Cmb_DocIcc.SelectionChanged += DocIcc_Changed;
        Lnk_CadastrarIcc.Click += CadastrarIcc_Click;
        Cmb_DocIccIntent.SelectionChanged += DocIcc_Changed;
        Cmb_DocScale.SelectionChanged += DocSetting_Changed;
        // All four page chips share PageChip_Click and all four step buttons share PageStep_Click.
        foreach (Button chip in Btn_PageChips)
            chip.Click += PageChip_Click;
        foreach (Button step in Btn_PageSteps)
            step.Click += PageStep_Click;
        Txt_DocRange.LostFocus += DocText_Changed;
        Txt_DocRange.KeyDown += DocText_KeyDown;
        Cmb_DocNUp.SelectionChanged += DocSetting_Changed;
        Cmb_DocBooklet.SelectionChanged += DocSetting_Changed;

        // As with the scale chips, only Checked is handled, so switching between off, pages and
        // copies raises SplitMode_Changed once for the newly chosen mode.
        Rdo_SplitOff.Checked += SplitMode_Changed;
        Rdo_SplitPages.Checked += SplitMode_Changed;
        Rdo_SplitCopies.Checked += SplitMode_Changed;
        Btn_AbrirMultiplas.Click += AbrirMultiplasDoPainel_Click;
        // The five split preset buttons all go to SplitPreset_Click.
        foreach (Button preset in Btn_SplitPresets)
            preset.Click += SplitPreset_Click;
        Btn_DividirImpressoes.Click += DividirImpressoes_Click;
        Btn_AddSegment.Click += AddSegment_Click;
        Cmb_DocDpi.SelectionChanged += DocSetting_Changed;
        Txt_DocWatermark.LostFocus += DocText_Changed;
        Txt_DocWatermark.KeyDown += DocText_KeyDown;
        // Click is raised by user toggles but not when IsChecked is set in code, so setting the
        // collate box programmatically does not call DocCheck_Changed.
        Chk_DocCollate.Click += DocCheck_Changed;
        Btn_CopyToSelected.Click += CopyToSelected_Click;
        Btn_SavePreset.Click += SavePreset_Click;

        Btn_PrevFile.Click += PrevFile_Click;
        Btn_NextFile.Click += NextFile_Click;
        // Faixa_Andamento is a Border, so like the header labels it reacts to mouse-button release
        // instead of a Click event.
        Faixa_Andamento.MouseLeftButtonUp += FaixaAndamento_Click;
        Btn_Cancel.Click += Cancel_Click;
        // Btn_PrintSelected and Btn_Print have separate handlers, PrintSelected_Click and
        // Print_Click.
        Btn_PrintSelected.Click += PrintSelected_Click;
        Btn_Print.Click += Print_Click;
    }
}
