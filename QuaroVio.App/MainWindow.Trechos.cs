/*
 * Manages the page-range segments of the split anchor file. For each segment it builds a card with
 * controls for page range, printer, color and duplex, plus a driver-settings row. Every edit
 * follows the same path. SegmentosDaAncora supplies a cloned list, one entry is changed by index,
 * and AplicarSegmentos writes clones of that list to every selected file. AplicarSegmentos then
 * either rebuilds the panel or only refreshes the summary. The _montandoDivisao flag is raised
 * while MontarDivisaoUI builds the panel, and Mudar drops changes seen while it is set.
 * Printer-driver settings chosen in the driver dialog are stored per segment and copied back onto
 * the card's tray, duplex and color.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using ColorMode = QuaroVio.Core.Models.ColorMode;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = System.Windows.Controls.TextBox;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>Grava os trechos em todos os arquivos selecionados (cada um com a sua cópia).</summary>
    private void AplicarSegmentos(List<PrintSegment> segs, bool remontar)
    {
        // Works on clones, so the caller's list stays untouched, and clears PodeRepetir on every
        // segment that gets stored.
        List<PrintSegment> copia = segs.Select(s => s.Clone()).ToList();
        foreach (PrintSegment trecho in copia)
            trecho.PodeRepetir = false;

        // Each selected file receives its own Clone of every segment, so no two files share
        // segment objects. CopyTargets is nulled because MontarDivisaoUI treats any non-empty
        // CopyTargets as copy mode, which would hide the page cards.
        ApplyToSelected(i =>
        {
            i.Settings.CopyTargets = null;
            i.Settings.Segments = copia.Select(s => s.Clone()).ToList();
            i.Settings.AppliedPreset = "";
        }, false);

        // A rebuild is needed when the set of cards or their colors change, as after an add, a
        // remove or a printer change. Otherwise only the summary refreshes and the card being
        // edited is not replaced.
        if (remontar)
        {
            MontarDivisaoUI();
            return;
        }
        AtualizarResumoDivisao();
    }

    /// <summary>Cópia dos trechos do arquivo âncora (lista vazia quando não há).</summary>
    private List<PrintSegment> SegmentosDaAncora()
    {
        DocumentItem? ancora = AncoraDaDivisao();
        // Callers get clones, so their edits persist only through AplicarSegmentos. A missing
        // anchor or a null Segments list gives an empty list.
        return ancora?.Settings.Segments?.Select(s => s.Clone()).ToList() ?? new List<PrintSegment>();
    }

    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
        // The list is read before the anchor check; with no anchor it is empty and nothing is
        // applied.
        List<PrintSegment> segs = SegmentosDaAncora();
        DocumentItem? ancora = AncoraDaDivisao();
        if (ancora is null) return;

        // With two existing segments the new one is named "Trecho 3". The printer falls back to
        // the anchor's when SplitMonoPrinter fails Existe. A Default duplex becomes Vertical, and
        // any other value is kept.
        segs.Add(new PrintSegment
        {
            Name = $"Trecho {segs.Count + 1}",
            PageRange = "",
            PrinterName = Existe(_settings.SplitMonoPrinter) ? _settings.SplitMonoPrinter : ancora.Settings.PrinterName,
            ColorMode = ColorMode.Grayscale,
            Duplex = ancora.Settings.Duplex == Duplex.Default ? Duplex.Vertical : ancora.Settings.Duplex,
        });
        AplicarSegmentos(segs, true);
    }

    private void MontarDivisaoUI()
    {
        // The try/finally lowers the flag even if building throws, for example when FindResource
        // fails; otherwise later edits would be ignored for good.
        _montandoDivisao = true;
        try
        {
            DocumentItem? ancora = AncoraDaDivisao();
            List<PrintSegment>? segs = ancora?.Settings.Segments;
            List<CopyTarget>? copias = ancora?.Settings.CopyTargets;
            // Copies take precedence. If both CopyTargets and Segments are non-empty, only the
            // copy panel is shown and Rdo_SplitPages stays unchecked.
            bool porCopias = copias != null && copias.Count > 0;
            bool porPaginas = segs != null && segs.Count > 0;
            bool dividido = porCopias | porPaginas;

            Box_Split.Visibility = dividido ? Visibility.Visible : Visibility.Collapsed;
            Rdo_SplitOff.IsChecked = !dividido;
            Rdo_SplitCopies.IsChecked = porCopias;
            Rdo_SplitPages.IsChecked = dividido && !porCopias;
            Pnl_SplitCopies.Visibility = porCopias ? Visibility.Visible : Visibility.Collapsed;
            // The pages panel is set visible even when nothing is split; Box_Split around it is
            // collapsed in that case.
            Pnl_SplitPages.Visibility = porCopias ? Visibility.Collapsed : Visibility.Visible;
            AtualizarTravaDasCopias();
            // Old cards are cleared before the early returns, so none remain when the split is off
            // or in copy mode.
            Host_Segments.Children.Clear();
            AtualizarSeloDaAba();

            if (!dividido || ancora is null) return;
            if (porCopias)
            {
                MontarCopiasUI();
                return;
            }

            // The chip whose Tag equals the string QualAtalho returns for these segments gets the
            // "on" style; every other chip gets the plain style.
            string atalho = QualAtalho(segs!);
            Style ligado = (Style)FindResource("PageChipOn");
            Style desligado = (Style)FindResource("PageChip");
            foreach (Button chip in Wrap_SplitChips.Children.OfType<Button>())
                chip.Style = chip.Tag as string == atalho ? ligado : desligado;

            // Colors are computed once for the whole list, so every card of the same printer gets
            // the same border.
            Dictionary<string, Brush> cores = CoresPorImpressora(ancora);
            for (int i = 0; i < segs!.Count; i++)
                Host_Segments.Children.Add(CartaoDoTrecho(ancora, segs, i, cores));
            AtualizarResumoDivisao();
        }
        finally
        {
            _montandoDivisao = false;
        }
    }

    /// <summary>Uma cor por impressora, na ordem em que aparecem nos trechos.</summary>
    private Dictionary<string, Brush> CoresPorImpressora(DocumentItem anchor)
    {
        // Names compare case-insensitively, so "HP" and "hp" share a color. The palette index is
        // the number of distinct printers seen so far. For printers A, B, A the colors are entries
        // 0, 1, 0; with a three-entry palette a fourth printer wraps back to entry 0.
        var cores = new Dictionary<string, Brush>(StringComparer.CurrentCultureIgnoreCase);
        foreach (PrintSegment seg in anchor.Settings.Segments ?? new List<PrintSegment>())
        {
            // A segment with a blank printer is counted under the anchor's printer.
            string impressora = ImpressoraDo(seg, anchor);
            if (!cores.ContainsKey(impressora))
                cores[impressora] = (Brush)new BrushConverter().ConvertFromString(CoresDaDivisao[cores.Count % CoresDaDivisao.Length])!;
        }
        return cores;
    }

    private void AtualizarSeloDaAba()
    {
        DocumentItem? ancora = AncoraDaDivisao();
        // The tab badge appears when either planner reports a split.
        bool dividido = ancora is not null &&
            (CopyPlanner.IsSplit(ancora.Settings) || SegmentPlanner.IsSplit(ancora.Settings));
        Selo_Split.Visibility = dividido ? Visibility.Visible : Visibility.Collapsed;
        if (!dividido) return;

        int impressoras = CopyPlanner.PrintersOf(ancora!).Count;
        // Shows the printer count only when there are at least two; otherwise it shows a bullet.
        Lbl_SplitTabCount.Text = impressoras > 1 ? impressoras.ToString() : "•";
        // Reads whatever visibility the two warning labels have when this runs, so the badge color
        // follows their last update.
        bool aviso = Lbl_SplitWarn.Visibility == Visibility.Visible || Lbl_CopyWarn.Visibility == Visibility.Visible;
        Selo_Split.Background = aviso ? PinturaDoAviso : PinturaDaDivisao;
        Lbl_SplitTabCount.Foreground = aviso ? TintaDoAviso : TintaDaDivisao;
    }

    /// <summary>
    /// A blank or whitespace segment printer means the segment inherits the anchor's printer.
    /// </summary>
    private static string ImpressoraDo(PrintSegment s, DocumentItem item) =>
        !string.IsNullOrWhiteSpace(s.PrinterName) ? s.PrinterName : item.Settings.PrinterName;

    private UIElement CartaoDoTrecho(DocumentItem anchor, List<PrintSegment> segs, int indice, Dictionary<string, Brush> cores)
    {
        // The handlers below capture indice rather than seg. At event time they reload a fresh
        // list and skip the change if indice is no longer in range.
        PrintSegment seg = segs[indice];
        // A printer missing from the map leaves cor null, and the border falls back to LightGray.
        cores.TryGetValue(ImpressoraDo(seg, anchor), out Brush? cor);

        var cartao = new Border
        {
            BorderBrush = cor ?? Brushes.LightGray,
            BorderThickness = new Thickness(5, 1, 1, 1),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.White,
            Padding = new Thickness(9, 7, 9, 9),
            Margin = new Thickness(0, 6, 0, 0),
        };
        var pilha = new StackPanel();
        cartao.Child = pilha;

        var topo = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The remove button appears only when there are at least two segments, so the last one
        // cannot be removed from its card.
        if (segs.Count > 1)
        {
            var tirar = new Button
            {
                Content = "✕",
                Padding = new Thickness(6, 0, 6, 1),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brushes.Gray,
                ToolTip = "Tirar este trecho",
            };
            tirar.Click += (_, _) =>
            {
                List<PrintSegment> lista = SegmentosDaAncora();
                if (indice >= lista.Count) return;
                lista.RemoveAt(indice);
                // Passes true to rebuild, since every later card's index shifts after a removal.
                AplicarSegmentos(lista, true);
            };
            DockPanel.SetDock(tirar, Dock.Right);
            topo.Children.Add(tirar);
        }
        topo.Children.Add(new TextBlock { Text = seg.Name, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        pilha.Children.Add(topo);

        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        grade.RowDefinitions.Add(new RowDefinition());
        grade.RowDefinitions.Add(new RowDefinition());
        pilha.Children.Add(grade);

        void Celula(string rotulo, FrameworkElement controle, int linha, int coluna)
        {
            var celula = new StackPanel();
            celula.Children.Add(new TextBlock { Text = rotulo });
            celula.Children.Add(controle);
            Grid.SetRow(celula, linha);
            Grid.SetColumn(celula, coluna);
            grade.Children.Add(celula);
        }

        void Mudar(Action<PrintSegment> mudanca, bool remontar)
        {
            // Changes raised while the panel is being built are dropped, so filling the controls
            // never writes back.
            if (_montandoDivisao) return;
            List<PrintSegment> lista = SegmentosDaAncora();
            if (indice >= lista.Count) return;
            mudanca(lista[indice]);
            AplicarSegmentos(lista, remontar);
        }

        // Auto segments show a placeholder and are disabled. GravarPaginas also skips them, so the
        // placeholder is never saved as a range.
        var paginas = new TextBox
        {
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = seg.Auto == SegmentAuto.None ? seg.PageRange : "automático (pela cor)",
            IsEnabled = seg.Auto == SegmentAuto.None,
            ToolTip = "Ex.: 1   ·   2-fim   ·   1, fim   ·   2-penúltima",
        };
        void GravarPaginas()
        {
            if (seg.Auto != SegmentAuto.None) return;
            string texto = paginas.Text.Trim();
            // Both LostFocus and Enter call this, so the unchanged check keeps one edit from being
            // saved twice. The card's copy takes each saved value, since the card is not rebuilt.
            if (texto == (seg.PageRange ?? "")) return;
            Mudar(s => s.PageRange = seg.PageRange = texto, false);
        }
        paginas.LostFocus += (_, _) => GravarPaginas();
        paginas.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) GravarPaginas();
        };
        Celula("Páginas", paginas, 0, 0);

        // SelectedItem is the effective printer. If that name is not in ImpressorasDaDivisao, the
        // combo shows no selection.
        var impressora = new ComboBox
        {
            Height = 28,
            ItemsSource = ImpressorasDaDivisao,
            SelectedItem = ImpressoraDo(seg, anchor),
        };
        impressora.SelectionChanged += (_, _) =>
        {
            if (impressora.SelectedItem is string nome)
                Mudar(s => s.PrinterName = nome, true);
        };
        Celula("Impressora", impressora, 0, 2);

        ComboItem<ColorMode>[] opcoesDeCor =
        {
            ComboItem.Of("Colorido", ColorMode.Color),
            ComboItem.Of("Preto e branco", ColorMode.Grayscale),
        };
        // Any mode other than Grayscale is shown as "Colorido".
        ColorMode corDoTrecho = seg.ColorMode == ColorMode.Grayscale ? ColorMode.Grayscale : ColorMode.Color;
        // SelectedItem is set before the handler is attached, so the initial selection does not
        // write back.
        var corCombo = new ComboBox
        {
            Height = 28,
            ItemsSource = opcoesDeCor,
            SelectedItem = opcoesDeCor.FirstOrDefault(c => c.Value == corDoTrecho),
        };
        corCombo.SelectionChanged += (_, _) =>
        {
            if (corCombo.SelectedItem is ComboItem<ColorMode> escolhida)
                Mudar(s => s.ColorMode = escolhida.Value, false);
        };
        Celula("Cor", corCombo, 1, 0);

        ComboItem<Duplex>[] opcoesDeLado =
        {
            ComboItem.Of("Só frente", Duplex.Simplex),
            ComboItem.Of("Frente e verso (maior)", Duplex.Vertical),
            ComboItem.Of("Frente e verso (menor)", Duplex.Horizontal),
        };
        // A Duplex value not in the list, such as Default, shows "Só frente". It is written only
        // if the user picks an option.
        var ladoCombo = new ComboBox
        {
            Height = 28,
            ItemsSource = opcoesDeLado,
            SelectedItem = opcoesDeLado.FirstOrDefault(d => d.Value == seg.Duplex) ?? opcoesDeLado[0],
        };
        ladoCombo.SelectionChanged += (_, _) =>
        {
            if (ladoCombo.SelectedItem is ComboItem<Duplex> escolhido)
                Mudar(s => s.Duplex = escolhido.Value, false);
        };
        Celula("Lado", ladoCombo, 1, 2);

        pilha.Children.Add(LinhaDoDriverDoTrecho(anchor, seg, indice));
        return cartao;
    }

    private UIElement LinhaDoDriverDoTrecho(DocumentItem anchor, PrintSegment seg, int indice)
    {
        // DriverServePara decides whether the segment's stored driver data applies to its
        // effective printer. The result sets the button text, the discard button and the status
        // line.
        string impressora = ImpressoraDo(seg, anchor);
        bool temDriver = seg.DriverServePara(impressora);

        var linha = new StackPanel { Margin = new Thickness(0, 7, 0, 0) };
        var botoes = new StackPanel { Orientation = Orientation.Horizontal };

        // Disabled while the segment has no effective printer, since the driver dialog needs one.
        var abrir = new Button
        {
            Content = temDriver ? "Mudar configurações da impressora..." : "Configurações da impressora...",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Paint.Blue,
            Cursor = Cursors.Hand,
            FontSize = 11,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = !string.IsNullOrWhiteSpace(impressora),
            ToolTip = string.IsNullOrWhiteSpace(impressora)
                ? "Escolha a impressora deste trecho primeiro"
                : "Abrir as configurações do driver de " + impressora + " só para este trecho",
        };
        // Only the index is passed; AbrirDriverDoTrecho reloads the current list itself.
        abrir.Click += (_, _) => AbrirDriverDoTrecho(indice);
        botoes.Children.Add(abrir);

        if (temDriver)
        {
            var descartar = new Button
            {
                Content = "Descartar ajustes",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Paint.Muted,
                Cursor = Cursors.Hand,
                FontSize = 11,
                Padding = new Thickness(0),
                Margin = new Thickness(10, 0, 0, 0),
                ToolTip = "Voltar este trecho para os ajustes normais do painel",
            };
            descartar.Click += (_, _) => DescartarDriverDoTrecho(indice);
            botoes.Children.Add(descartar);
        }
        linha.Children.Add(botoes);

        if (temDriver)
        {
            linha.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(seg.DriverSummary) ? "Ajustes do driver guardados para este trecho." : seg.DriverSummary,
                FontSize = 10.5,
                Foreground = VerdeDoDriver,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0),
            });
        }
        else if (anchor.HasDriverSettings &&
                 string.Equals(anchor.DriverSettingsPrinter, impressora, StringComparison.CurrentCultureIgnoreCase))
        {
            linha.Children.Add(new TextBlock
            {
                Text = "Usando as configurações do driver que já estão no arquivo.",
                FontSize = 10.5,
                Foreground = Paint.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0),
            });
        }
        return linha;
    }

    private void AbrirDriverDoTrecho(int indice)
    {
        DocumentItem? ancora = AncoraDaDivisao();
        if (ancora is null) return;
        // Driver settings are left unchanged while this file is printing; the reason shows in the
        // progress label.
        if (EmImpressao(ancora))
        {
            Lbl_Progress.Text = "Este arquivo já está imprimindo: os ajustes do driver não mudam agora.";
            return;
        }
        List<PrintSegment> segs = SegmentosDaAncora();
        if (indice >= segs.Count) return;
        // The dialog edits the cloned segment. Only when it is accepted is the list applied and
        // the panel rebuilt to show the new summary and buttons.
        if (!AbrirDriverDoSegmento(ancora, segs[indice], out string recado)) return;
        AplicarSegmentos(segs, true);
        Lbl_Progress.Text = recado;
    }

    private bool AbrirDriverDoSegmento(DocumentItem anchor, PrintSegment seg, out string recado)
    {
        recado = "";
        string impressora = ImpressoraDo(seg, anchor);
        if (string.IsNullOrWhiteSpace(impressora))
        {
            Aviso.Show("Escolha a impressora deste trecho antes de abrir as configurações do driver.", TituloBase,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The dialog is parented to the active window, or to this window when none is active.
        Window janela = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
        IntPtr dono = new WindowInteropHelper(janela).Handle;

        // The starting settings come from the segment's own driver data if it serves this printer.
        // Otherwise they come from the anchor file's data when recorded for the same printer, and
        // failing both, from none.
        byte[]? guardado = seg.DriverServePara(impressora)
            ? seg.DriverSettings
            : anchor.HasDriverSettings &&
              string.Equals(anchor.DriverSettingsPrinter, impressora, StringComparison.CurrentCultureIgnoreCase)
                ? anchor.DriverSettings
                : null;

        // The anchor profile is cloned and overridden with the segment's printer, color, duplex
        // and tray, when one is set. The dialog then opens matching the card.
        PrintProfile perfil = anchor.Settings.CloneForJob();
        perfil.PrinterName = impressora;
        perfil.ColorMode = seg.ColorMode;
        perfil.Duplex = seg.Duplex;
        if (!string.IsNullOrWhiteSpace(seg.PaperSource))
            perfil.PaperSource = seg.PaperSource;

        byte[]? montado = null;
        try
        {
            // If building throws, montado stays null and the dialog falls back to guardado, which
            // may itself be null.
            montado = DevModeManager.BuildJobDevMode(impressora, perfil, guardado, false);
        }
        catch (Exception)
        {
            // sem DEVMODE montado, o diálogo abre com o que estava guardado
        }

        DriverDialogResult resultado = DevModeManager.ShowDialog(dono, impressora, montado ?? guardado);
        // On error a warning is shown and false is returned, so nothing is stored.
        if (resultado.Error != null)
        {
            Aviso.Show(resultado.Error, TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Cancel, or acceptance without DEVMODE data, leaves the segment untouched.
        if (!resultado.Accepted || resultado.DevMode == null) return false;

        seg.DriverSettings = resultado.DevMode;
        seg.DriverSummary = resultado.Summary;
        // The printer is recorded along with the data, so later DriverServePara checks can match
        // it.
        seg.DriverPrinter = impressora;

        // o cartão acompanha o que foi escolhido no driver
        DevModeManager.DevModeSettings lido = DevModeManager.ReadSettings(impressora, resultado.DevMode);
        var mudou = new List<string>();
        // Only values the driver reports are copied back; a null tray, duplex or color leaves the
        // card alone. If the driver returns Horizontal while the card says Vertical, seg.Duplex
        // becomes Horizontal and "lado da impressão" is listed.
        if (!string.IsNullOrWhiteSpace(lido.PaperSource) &&
            !string.Equals(lido.PaperSource, seg.PaperSource, StringComparison.CurrentCultureIgnoreCase))
        {
            seg.PaperSource = lido.PaperSource;
            mudou.Add("bandeja");
        }
        if (lido.DuplexMode is Duplex lado && lado != seg.Duplex)
        {
            seg.Duplex = lado;
            mudou.Add("lado da impressão");
        }
        if (lido.Color is bool colorido)
        {
            // Only flips between Grayscale and Color. A color driver leaves any non-grayscale mode
            // as it is.
            if (!colorido && seg.ColorMode != ColorMode.Grayscale)
            {
                seg.ColorMode = ColorMode.Grayscale;
                mudou.Add("cor");
            }
            else if (colorido && seg.ColorMode == ColorMode.Grayscale)
            {
                seg.ColorMode = ColorMode.Color;
                mudou.Add("cor");
            }
        }

        // With tray and color changed, the message ends with "O cartão acompanhou: bandeja, cor."
        recado = $"Ajustes do driver guardados para {impressora} no trecho {seg.Name}." +
                 (mudou.Count > 0 ? " O cartão acompanhou: " + string.Join(", ", mudou) + "." : "");
        return true;
    }

    private void DescartarDriverDoTrecho(int indice)
    {
        DocumentItem? ancora = AncoraDaDivisao();
        if (ancora is null) return;
        // Same printing guard as when opening the driver: settings are left unchanged while the
        // file prints.
        if (EmImpressao(ancora))
        {
            Lbl_Progress.Text = "Este arquivo já está imprimindo: os ajustes do driver não mudam agora.";
            return;
        }
        List<PrintSegment> segs = SegmentosDaAncora();
        if (indice >= segs.Count) return;
        string nome = segs[indice].Name;
        // The tray is cleared along with the driver data because it may have been copied from the
        // driver. Duplex and color keep their current values.
        segs[indice].LimparDriver();
        segs[indice].PaperSource = "";
        AplicarSegmentos(segs, true);
        Lbl_Progress.Text = "O trecho " + nome + " voltou para os ajustes do painel.";
    }
}
