/*
 * Drives the main window's right-hand settings panel, the sheet preview and the list's right-click
 * menu. A settled selection goes through RecarregarPainel and LoadPanel into MostrarNoPainel. That
 * fills each control from the anchor file, then blanks the fields where the selected files
 * disagree, keeping their keys in _misturados. Edits come back through the change handlers, which
 * return while _loadingPanel is set. They reach AplicarNosAlvos, which changes each editable
 * target, re-estimates it, marks it as touched, then refreshes the panel, the totals and the
 * preview. Each preview request gets its own CancellationTokenSource, and only the newest request
 * may write to the screen.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using Duplex = System.Drawing.Printing.Duplex;

namespace QuaroVio.App;

public partial class MainWindow
{
    // A largura da coluna da prévia antes de ela ser escondida, para voltar do mesmo tamanho.
    private (GridLength Largura, double Minimo, GridLength Vao)? _larguraDaPrevia;

    // ------------------------------------------------------------------
    // O painel da direita: a configuração dos arquivos selecionados
    // ------------------------------------------------------------------

    /// <summary>Depois que a seleção assenta: o painel e a prévia passam a mostrar o arquivo da vez.</summary>
    private void RecarregarPainel()
    {
        // The panel is filled before the preview starts, so the preview sees the selection the
        // panel was just built from.
        LoadPanel(SelectedItems());
        var item = AncoraDaDivisao();
        // Staying on the same file keeps the face already on screen; switching to another file
        // starts again at face 0.
        ShowPreview(item, item == _previewItem ? _previewSide : 0);
    }

    /// <summary>
    /// Mostra no painel a configuração do arquivo da vez. Com vários arquivos, o campo em que eles
    /// discordam fica em branco, e o que ainda falta escolher fica marcado.
    /// </summary>
    private void LoadPanel(IReadOnlyList<DocumentItem> itens)
    {
        // Prefers the grid's current row when it is part of the selection, otherwise the first
        // selected file; null when nothing is selected.
        var item = itens.FirstOrDefault(i => i == Grid_Documents.SelectedItem) ?? itens.FirstOrDefault();
        // The previous value is saved and restored rather than set back to false, so a LoadPanel
        // nested inside another guarded call does not end that caller's guard early.
        var carregando = _loadingPanel;
        // While this is true, the change handlers return at once, so filling the controls from
        // code is never applied back to the files.
        _loadingPanel = true;
        try
        {
            // Cleared on each load because Misturado adds the keys again for this selection;
            // DocText_Changed reads these keys to tell a deliberate blank from a mixed field.
            _misturados.Clear();
            Box_Multi.Visibility = itens.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            Lbl_MultiTitle.Text = $"{itens.Count} arquivos selecionados";
            Lbl_MultiHint.Text = "O que você mudar aqui vale para todos eles. Campo em branco: os arquivos estão diferentes nele.";
            if (item is null)
            {
                Lbl_PanelFile.Text = "Nenhum arquivo selecionado";
                Box_Sheet.Visibility = Visibility.Collapsed;
            }
            else
            {
                MostrarNoPainel(item, itens);
            }
        }
        finally
        {
            _loadingPanel = carregando;
        }

        // Runs after the guard is restored. These calls write labels, and the preset box has its
        // own guard flag.
        RefreshPanelFacts();
        MostrarPredefinicaoDoArquivo(itens);
    }

    private void MostrarNoPainel(DocumentItem item, IReadOnlyList<DocumentItem> itens)
    {
        // Every control is first filled from this one file; the Misturado calls below then blank
        // what the rest of the selection does not share.
        var s = item.Settings;
        Lbl_PanelFile.Text = item.FileName;
        var notas = item.Group?.NotesLine ?? "";
        Lbl_SheetChanges.Text = string.Join("\n", item.SheetChanges);
        Lbl_SheetNotes.Text = notas;
        Box_Sheet.Visibility = item.SheetChanges.Count > 0 || notas.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        SelectByValue(Cmb_DocPrinter, s.PrinterName);
        // Rebuilds both lists for this printer and selects the file's paper and tray itself, which
        // is why there is no SelectByValue call for them.
        EncherPapelEBandeja(s.PrinterName, s.PaperSize, s.PaperSource);
        Btn_Driver.IsEnabled = s.PrinterName.Length > 0;
        Box_DriverSaved.Visibility = item.HasDriverSettings ? Visibility.Visible : Visibility.Collapsed;
        Lbl_DriverSummary.Text = item.HasDriverSettings ? SettingsFacets.DriverText(item) : "";
        SelectByValue(Cmb_DocDuplex, ViraFolha(item));
        // For split copies the box shows the total from CopyPlanner. The mixed check below still
        // compares the plain Copies setting.
        Txt_DocCopies.Text = (CopyPlanner.IsSplit(s) ? CopyPlanner.TotalCopies(s) : s.Copies).ToString();
        SelectByValue(Cmb_DocColor, s.ColorMode);
        MostrarPerfilDeCor(s);
        SelectByValue(Cmb_DocScale, s.ScaleMode);
        Txt_DocZoom.Text = s.ZoomPercent.ToString();
        Box_Zoom.Visibility = s.ScaleMode == ScaleMode.Custom ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the preview's scale control in step with the scale and zoom just loaded.
        SincronizarEscalaDaPrevia();
        MostrarPaginas(item);
        SelectByValue(Cmb_DocNUp, s.NUp);
        SelectByValue(Cmb_DocBooklet, s.Imposition == ImpositionMode.SaddleStitchBooklet);
        SelectByValue(Cmb_DocDpi, s.RenderDpi);
        Txt_DocWatermark.Text = s.WatermarkText;
        Chk_DocCollate.IsChecked = s.Collate;

        // The keys must match the ones the text handlers check ("paginas", "marca"), because a
        // blank in a mixed field means "keep each file's own value".
        Misturado("impressora", itens, i => i.Settings.PrinterName, Cmb_DocPrinter);
        Misturado("papel", itens, i => i.Settings.PaperSize, Cmb_DocPaper);
        Misturado("bandeja", itens, i => i.Settings.PaperSource, Cmb_DocTray);
        // Compares the same derived value the box shows (ViraFolha), not a raw setting, so files
        // that print the same way are not reported as mixed.
        Misturado("lado", itens, ViraFolha, Cmb_DocDuplex);
        Misturado("copias", itens, i => i.Settings.Copies, Txt_DocCopies);
        Misturado("cor", itens, i => i.Settings.ColorMode, Cmb_DocColor);
        Misturado("escala", itens, i => i.Settings.ScaleMode, Cmb_DocScale);
        Misturado("paginas", itens, i => i.Settings.PageRange, Txt_DocRange);
        Misturado("nup", itens, i => i.Settings.NUp, Cmb_DocNUp);
        Misturado("livreto", itens, i => i.Settings.Imposition, Cmb_DocBooklet);
        Misturado("dpi", itens, i => i.Settings.RenderDpi, Cmb_DocDpi);
        Misturado("marca", itens, i => i.Settings.WatermarkText, Txt_DocWatermark);

        // Runs after the mixed blanking. A pending field ends up blanked and orange whether or not
        // it was also mixed.
        MarcarPendentesNoPainel(itens);
        MontarDivisaoUI();
        AtualizarBotaoVirada();
    }

    private void Misturado<T>(string chave, IReadOnlyList<DocumentItem> itens, Func<DocumentItem, T> ler, Control campo)
    {
        // Distinct uses the default equality of T. Example: two files with Copies 1 and 2 give a
        // count of 2, so "copias" is recorded and the copies box is emptied. One file, or files
        // that all agree, change nothing.
        if (itens.Select(ler).Distinct().Count() < 2) return;
        _misturados.Add(chave);
        // An index of -1 is safe here: the combo handlers return on SelectedIndex < 0, so the
        // blank never reaches the files.
        if (campo is ComboBox caixa) caixa.SelectedIndex = -1;
        else if (campo is TextBox texto) texto.Text = "";
    }

    /// <summary>Os papéis e as bandejas que a impressora anuncia, mais o que o arquivo já tem.</summary>
    private void EncherPapelEBandeja(string impressora, string papel, string bandeja)
    {
        PrinterDetails? detalhes = null;
        // If the printer cannot be described, detalhes stays null and the lists hold only the
        // default entry plus the file's own value.
        try { detalhes = impressora.Length == 0 ? null : PrinterCatalog.Describe(impressora); }
        catch { /* impressora inacessível: fica o que o arquivo já tem */ }

        // The empty value stands for the printer's own default paper, so a file with no paper set
        // selects this first entry.
        var papeis = new List<ComboItem<string>> { ComboItem.Of("Padrão da impressora", "") };
        papeis.AddRange(detalhes?.PaperSizes.Select(p => ComboItem.Of(p.Name, p.Name)) ?? []);
        // An exact match is tried first, then a name match through PaperMatch. The fallback is
        // skipped for an empty paper, which the first entry already matches.
        var meuPapel = papeis.FirstOrDefault(p => p.Value == papel)
            ?? papeis.FirstOrDefault(p => papel.Length > 0 && PaperMatch.MesmoNome(p.Value, papel));
        // A paper the printer does not list is added as its own entry, so the file's choice is
        // still shown instead of a blank box.
        if (meuPapel is null)
            papeis.Add(meuPapel = ComboItem.Of(papel, papel));
        Cmb_DocPaper.ItemsSource = papeis;
        Cmb_DocPaper.SelectedItem = meuPapel;

        var bandejas = new List<ComboItem<string>> { ComboItem.Of("Automática", "") };
        // Only the trays the user's rights allow are offered.
        bandejas.AddRange(detalhes?.Trays.Where(t => _usuarios.Rights.AllowsTray(t.Name)).Select(t => ComboItem.Of(t.Name, t.Name)) ?? []);
        // The match ignores case. A file tray that is missing or not allowed is added, and an
        // empty tray matches "Automática", so the First call below always finds an entry.
        if (!bandejas.Any(t => string.Equals(t.Value, bandeja, StringComparison.CurrentCultureIgnoreCase)))
            bandejas.Add(ComboItem.Of(bandeja, bandeja));
        Cmb_DocTray.ItemsSource = bandejas;
        Cmb_DocTray.SelectedItem = bandejas.First(t => string.Equals(t.Value, bandeja, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>As páginas: os atalhos, os passos de pular do começo e do fim, a frase e o texto livre.</summary>
    private void MostrarPaginas(DocumentItem item)
    {
        var faixa = item.Settings.PageRange ?? "";
        // Besides telling whether the range is a plain "skip N from start, M from end", this fills
        // _pularInicio and _pularFim, which PageStep_Click later steps from.
        var lidaComoPulos = SheetPlanner.TryReadSkipRange(faixa, out _pularInicio, out _pularFim);
        Lbl_SkipStart.Text = _pularInicio.ToString();
        Lbl_SkipEnd.Text = _pularFim.ToString();
        // Tuple equality picks the chip. Example: skip 1 at the start and 0 at the end matches (1,
        // 0), so chip 1 ("sem a primeira") lights. A free-form range gives -1 and no chip lights.
        var atalho = !lidaComoPulos ? -1 : Array.IndexOf(AtalhosDePaginas, (_pularInicio, _pularFim));
        var ligado = (Style)FindResource("PageChipOn");
        var desligado = (Style)FindResource("PageChip");
        for (int i = 0; i < Btn_PageChips.Length; i++)
            Btn_PageChips[i].Style = i == atalho ? ligado : desligado;
        Lbl_RangeSentence.Text = Maiuscula(SheetPlanner.DescribeRange(faixa));
        Lbl_RangeFiles.Text = TextoDeFaixa.Resumo(faixa, item.PageCount);
        Txt_DocRange.Text = faixa;
        // A range that is not a plain skip opens the advanced section so its text can be seen. A
        // plain skip does not collapse it again.
        if (!lidaComoPulos) Exp_RangeAdvanced.IsExpanded = true;
    }

    // Os quatro atalhos de páginas, na ordem dos botões: todas, sem a primeira, sem a última,
    // sem a primeira e a última (quantas pular do começo e do fim).
    private static readonly (int, int)[] AtalhosDePaginas = { (0, 0), (1, 0), (0, 1), (1, 1) };

    /// <summary>Os números do arquivo da vez: páginas, coloridas, folhas, custo, tamanho e o que a conferência achou.</summary>
    private void RefreshPanelFacts()
    {
        // The facts describe only the anchor file, even when several files are selected.
        var item = AncoraDaDivisao();
        Box_FatosDoArquivo.Visibility = item is null ? Visibility.Collapsed : Visibility.Visible;
        if (item is null) return;

        // A PageCount of zero means the file has not been read yet, so the counts show "-" instead
        // of 0.
        var lido = item.PageCount > 0;
        var (paginas, _, copias, _) = PaginasDoTrabalho(item);
        // Pages of the job multiplied by copies, with at least one copy. Example: 12 pages and 3
        // copies show "36"; N0 with the Brazilian format adds thousands separators.
        Lbl_Pages.Text = lido ? (paginas * Math.Max(1, copias)).ToString("N0", Br) : "-";
        Lbl_Coloridas.Text = ColoridasDe(item);
        Lbl_Sheets.Text = lido ? item.SheetsEstimated.ToString("N0", Br) : "-";
        MostrarFolhasSeDiferir();
        Lbl_Cost.Text = Moeda.Formatar(item.CostEstimated);

        var primeira = item.Pages.FirstOrDefault();
        Run_SizeOriginal.Text = primeira is null ? "-" : $"{primeira.WidthMm:0} × {primeira.HeightMm:0} mm";
        var papel = item.Settings.PaperSize;
        // The "Sai em" line is hidden when the file keeps the printer's default paper.
        Box_SizeFitted.Visibility = string.IsNullOrWhiteSpace(papel) ? Visibility.Collapsed : Visibility.Visible;
        Run_FittedLabel.Text = "Sai em: ";
        Run_FittedValue.Text = PaperMatch.NomeCurto(papel);

        // Only warning, error and needs-input states show the item's message; any other status
        // shows no finding.
        var achado = item.Status is ItemStatus.Warning or ItemStatus.Error or ItemStatus.NeedsInput ? item.Message : "";
        Lbl_Finding.Text = achado;
        Box_Finding.Visibility = achado.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // "Ready" shows only when the file can print and there is no finding to show.
        Box_Pronto.Visibility = item.CanPrint && achado.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Marca os campos que ainda faltam escolher em algum dos arquivos: em branco e em laranja.</summary>
    private void MarcarPendentesNoPainel(IReadOnlyList<DocumentItem> itens)
    {
        // Uses the same save-and-restore guard as LoadPanel, because blanking a pending field
        // would otherwise fire its change handler.
        var carregando = _loadingPanel;
        _loadingPanel = true;
        try
        {
            // A single pending file among the selection is enough to mark the shared field.
            Marcar(Cmb_DocPrinter, "impressora", itens.Any(i => i.FaltaConfigurar));
            Marcar(Cmb_DocDuplex, "lado", itens.Any(i => i.FaltaLado));
            Marcar(Cmb_DocColor, "cor", itens.Any(i => i.FaltaCor));
            Marcar(Txt_DocCopies, "copias", itens.Any(i => i.FaltaCopias));
        }
        finally
        {
            _loadingPanel = carregando;
        }
    }

    private void Marcar(Control campo, string chave, bool falta)
    {
        if (falta)
        {
            // The original look is captured only on the first marking, so marking again never
            // saves the orange as the original.
            if (!_visualOriginal.ContainsKey(campo))
                _visualOriginal[campo] = (campo.BorderBrush, campo.Background, campo.ToolTip);
            campo.BorderBrush = Lic.Laranja;
            campo.Background = Lic.FundoLaranja;
            campo.ToolTip = "Falta escolher: o arquivo só imprime depois que você escolher aqui.";
            // The blanked value is not applied, because the caller holds _loadingPanel and the
            // handlers return.
            if (campo is ComboBox caixa) caixa.SelectedIndex = -1;
            else if (campo is TextBox texto) texto.Text = "";
            _pendentesNoPainel.Add(chave);
            return;
        }

        // Unmarking restores the look only when one was captured; a field that was never marked
        // keeps its current look.
        _pendentesNoPainel.Remove(chave);
        if (_visualOriginal.Remove(campo, out var antes))
        {
            campo.BorderBrush = (Brush)antes.Item1;
            campo.Background = (Brush)antes.Item2;
            campo.ToolTip = antes.Item3;
        }
    }

    /// <summary>O operador mexeu nestes arquivos: a análise que ainda corre não passa por cima.</summary>
    private void MarcarMexidos(IEnumerable<DocumentItem> itens)
    {
        // Adds each file to the set of files the operator changed; the summary above ties this to
        // the running analysis.
        foreach (var item in itens)
            _mexidosNaAnalise.Add(item);
    }

    /// <summary>
    /// Muda os arquivos selecionados que não estão imprimindo. <paramref name="remontarPainel"/> remonta o
    /// painel; quem já acertou a própria parte do painel passa false.
    /// </summary>
    private void ApplyToSelected(Action<DocumentItem> mudar, bool remontarPainel = true)
    {
        // Files that are printing are left out of the targets.
        var alvos = EditaveisDaSelecao();
        if (alvos.Count == 0) return;
        var ancora = AncoraDaDivisao();
        // The anchor is used as the origin only when it is one of the targets; otherwise the first
        // target is. With no face given, the preview just refreshes.
        AplicarNosAlvos(alvos, ancora is not null && alvos.Contains(ancora) ? ancora : alvos[0], mudar, remontarPainel, null);
    }

    /// <summary>
    /// Uma célula da lista mudou: vale para a seleção se a linha faz parte dela, senão só para a linha.
    /// </summary>
    private void ApplyFromCell(DocumentItem origem, Action<DocumentItem> mudar, bool remontarPainel, int? lado)
    {
        // A captured set of cell targets wins when it holds the edited row. Otherwise the current
        // selection is used.
        var selecao = _cellTargets is { } capturados && capturados.Contains(origem) ? capturados : SelectedItems();
        // Editing a row outside the selection changes only that row; printing files are then
        // dropped, and if none is left nothing happens.
        var alvos = (selecao.Contains(origem) ? selecao : [origem]).Where(i => !EmImpressao(i)).ToList();
        if (alvos.Count == 0) return;
        AplicarNosAlvos(alvos, origem, mudar, remontarPainel, lado);
    }

    /// <summary>
    /// Aplica a mudança, refaz a estimativa e os totais e atualiza a prévia: com <paramref name="lado"/>,
    /// a prévia passa a mostrar essa face de <paramref name="origem"/>.
    /// </summary>
    private void AplicarNosAlvos(IReadOnlyList<DocumentItem> alvos, DocumentItem origem, Action<DocumentItem> mudar, bool remontarPainel, int? lado)
    {
        // Each target is re-estimated right after its own change, so its sheet and cost figures
        // match the new settings before the panel reads them.
        foreach (var item in alvos)
        {
            mudar(item);
            Reestimar(item);
        }
        // Marked only after every target has changed.
        MarcarMexidos(alvos);

        // A full rebuild refills every control. The partial path leaves the controls as the
        // operator set them and only refreshes pending marks, facts and the preset box.
        if (remontarPainel)
        {
            LoadPanel(SelectedItems());
        }
        else
        {
            MarcarPendentesNoPainel(SelectedItems());
            RefreshPanelFacts();
            MostrarPredefinicaoDoArquivo(SelectedItems());
        }
        // Totals are updated after the per-file estimates above, so they add up the new figures.
        UpdateTotals();

        // With a face given, the preview jumps to that face of the origin; otherwise the face
        // already on screen is rendered again.
        if (lado is int face) ShowPreview(origem, face);
        else RefreshPreview();
    }

    /// <summary>A configuração do próprio arquivo, mesmo enquanto uma parte dele espera na fila com outra.</summary>
    private PrintProfile ConfiguracaoReal(DocumentItem item) =>
        _avulsoDeAntes.TryGetValue(item, out var antes) ? antes.Perfil : item.Settings;

    /// <summary>A caixa das predefinições mostra a que os arquivos selecionados têm, se todos têm a mesma.</summary>
    private void MostrarPredefinicaoDoArquivo(IEnumerable<DocumentItem> itens)
    {
        // The distinct names compare with case. A single shared name is shown; any disagreement,
        // including an unset name on some file, leaves the name empty.
        var nomes = itens.Select(i => ConfiguracaoReal(i).AppliedPreset).Distinct().ToList();
        var nome = nomes.Count == 1 ? nomes[0] : "";
        // The first combo entry is skipped, so an empty or mixed name falls through to
        // PresetPlaceholder below.
        var achada = Cmb_Preset.Items.OfType<string>().Skip(1)
            .FirstOrDefault(n => string.Equals(n, nome, StringComparison.CurrentCultureIgnoreCase));

        // Preset_Changed returns while this is set, so showing a preset never applies it to the
        // files.
        var mostrandoAntes = _mostrandoPredefinicao;
        _mostrandoPredefinicao = true;
        try
        {
            Cmb_Preset.SelectedItem = achada ?? PresetPlaceholder;
        }
        finally
        {
            _mostrandoPredefinicao = mostrandoAntes;
        }
    }

    // ---- Os campos do painel -------------------------------------------

    private void DocPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 comes from mixed or pending blanking and is not a real choice.
        if (_loadingPanel || Cmb_DocPrinter.SelectedIndex < 0) return;
        var nome = ValueOr(Cmb_DocPrinter, "");
        // Uses a full rebuild so the paper and tray lists are refilled for the new printer.
        ApplyToSelected(i =>
        {
            // Choosing the printer a file already has (ignoring case) leaves its tray, driver
            // settings and preset name alone.
            if (string.Equals(i.Settings.PrinterName, nome, StringComparison.CurrentCultureIgnoreCase)) return;
            // As bandejas e o driver eram da impressora anterior.
            i.Settings.PrinterName = nome;
            i.Settings.PaperSource = "";
            i.ClearDriverSettings();
            i.Settings.AppliedPreset = "";
            // Choosing the empty entry does not resolve the pending printer.
            if (nome.Length > 0) i.Resolver(Pendencia.Impressora);
            // A bandeja do papel que a ficha pede, pelo mapa de bandejas da impressora nova.
            BandejaDaFicha(i);
        });
    }

    private void DocSetting_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPanel || sender is not ComboBox caixa || caixa.SelectedIndex < 0) return;
        // The duplex box has its own handler, because the side interacts with other settings.
        if (caixa == Cmb_DocDuplex)
        {
            LadoDoPainelMudou();
            return;
        }

        Action<DocumentItem> mudar;
        if (caixa == Cmb_DocPaper)
        {
            // The value is read once, outside the lambda, so every target gets the same choice.
            var papel = ValueOr(caixa, "");
            mudar = i => i.Settings.PaperSize = papel;
        }
        else if (caixa == Cmb_DocTray)
        {
            var bandeja = ValueOr(caixa, "");
            mudar = i => i.Settings.PaperSource = bandeja;
        }
        else if (caixa == Cmb_DocColor)
        {
            var cor = ValueOr(caixa, ColorMode.Color);
            mudar = i => { i.Settings.ColorMode = cor; i.Resolver(Pendencia.Cor); };
        }
        else if (caixa == Cmb_DocScale)
        {
            var escala = ValueOr(caixa, ScaleMode.FitToPage);
            mudar = i => i.Settings.ScaleMode = escala;
            // Updated here because this path passes false and the panel is not rebuilt.
            Box_Zoom.Visibility = escala == ScaleMode.Custom ? Visibility.Visible : Visibility.Collapsed;
            SincronizarEscalaDaPrevia();
        }
        else if (caixa == Cmb_DocNUp)
        {
            var nup = ValueOr(caixa, NUpLayout.One);
            mudar = i => i.Settings.NUp = nup;
        }
        else if (caixa == Cmb_DocBooklet)
        {
            // The booklet choice applies on its own with a full rebuild, unlike the other combos
            // here, and returns before the shared apply below.
            var livreto = ValueOr(caixa, false);
            // O livreto tem o lado próprio: o painel remonta para mostrar o lado dele.
            ApplyToSelected(i =>
            {
                i.Settings.Imposition = livreto ? ImpositionMode.SaddleStitchBooklet : ImpositionMode.None;
                i.Settings.AppliedPreset = "";
            });
            return;
        }
        else if (caixa == Cmb_DocDpi)
        {
            var dpi = ValueOr(caixa, 300);
            mudar = i => i.Settings.RenderDpi = dpi;
        }
        else
        {
            // A combo not listed above changes nothing.
            return;
        }

        // Any panel change clears AppliedPreset, since the file no longer matches the preset.
        // Passing false keeps the controls as the operator left them.
        ApplyToSelected(i =>
        {
            mudar(i);
            i.Settings.AppliedPreset = "";
        }, false);
    }

    private void DocText_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits the field as leaving it would; Handled stops other handlers from acting on
        // the key.
        if (e.Key != Key.Enter) return;
        DocText_Changed(sender, e);
        e.Handled = true;
    }

    /// <summary>Os campos de texto valem quando o operador sai deles ou aperta Enter.</summary>
    private void DocText_Changed(object sender, RoutedEventArgs e)
    {
        // Read-only boxes are display only and never apply.
        if (_loadingPanel || sender is not TextBox caixa || caixa.IsReadOnly) return;
        var texto = caixa.Text.Trim();
        var alvos = EditaveisDaSelecao();
        var ancora = AncoraDaDivisao();
        // The anchor is required because the page range is checked against its page count.
        if (alvos.Count == 0 || ancora is null) return;

        if (caixa == Txt_DocCopies)
        {
            // Text that is not a number, or is below 1, is ignored and stays in the box unapplied.
            // Example: "0" or "abc" changes nothing.
            if (!int.TryParse(texto, out var copias) || copias < 1) return;
            // Skipped only when every target already has this count and none still waits for
            // copies; a pending file gets the same number applied so its pending mark is resolved.
            if (alvos.All(i => i.Settings.Copies == copias && !i.FaltaCopias)) return;
            ApplyToSelected(i =>
            {
                i.Settings.Copies = copias;
                i.Resolver(Pendencia.Copias);
                i.Settings.AppliedPreset = "";
            }, false);
        }
        else if (caixa == Txt_DocZoom)
        {
            // Zoom below 1 or not a number is ignored, as is a value every target already has.
            if (!int.TryParse(texto, out var zoom) || zoom < 1 || alvos.All(i => i.Settings.ZoomPercent == zoom)) return;
            ApplyToSelected(i =>
            {
                i.Settings.ZoomPercent = zoom;
                i.Settings.AppliedPreset = "";
            }, false);
            // Runs after the apply so the preview scale reads the new zoom.
            SincronizarEscalaDaPrevia();
        }
        else if (caixa == Txt_DocRange)
        {
            // A blank in a field whose files differ means "keep each file's own range", not "clear
            // all ranges".
            if (texto.Length == 0 && _misturados.Contains("paginas")) return;
            if (alvos.All(i => i.Settings.PageRange == texto)) return;
            // Checked only against the anchor's page count. An error is shown, translated, in the
            // range sentence, and nothing is applied.
            var erro = TextoDeFaixa.Conferir(texto, ancora.PageCount);
            if (erro is not null)
            {
                Lbl_RangeSentence.Text = Idioma.T(erro);
                return;
            }
            GravarPaginas(texto);
        }
        else if (caixa == Txt_DocWatermark)
        {
            // Same rule as the range: a blank over mixed watermarks keeps each file's text.
            if (texto.Length == 0 && _misturados.Contains("marca")) return;
            if (alvos.All(i => i.Settings.WatermarkText == texto)) return;
            ApplyToSelected(i =>
            {
                i.Settings.WatermarkText = texto;
                i.Settings.AppliedPreset = "";
            }, false);
        }
    }

    /// <summary>Os atalhos de páginas, na ordem de <see cref="AtalhosDePaginas"/>.</summary>
    private void PageChip_Click(object sender, RoutedEventArgs e)
    {
        // The button's index in Btn_PageChips selects the same index in AtalhosDePaginas, so both
        // arrays must keep the same order.
        var qual = Array.IndexOf(Btn_PageChips, sender);
        if (qual < 0) return;
        var (inicio, fim) = AtalhosDePaginas[qual];
        GravarPaginas(SheetPlanner.BuildSkipRange(inicio, fim));
    }

    /// <summary>Os passos: tirar e pôr uma página no começo, tirar e pôr uma página no fim.</summary>
    private void PageStep_Click(object sender, RoutedEventArgs e)
    {
        var qual = Array.IndexOf(Btn_PageSteps, sender);
        var ancora = AncoraDaDivisao();
        if (qual < 0 || ancora is null) return;
        // Buttons 0 and 1 take one from or add one to the pages skipped at the start, and buttons
        // 2 and 3 do the same at the end. Each count stays at 0 or more. Example: skipping 0 at
        // the start and pressing button 0 still gives 0.
        var inicio = Math.Max(0, _pularInicio + qual switch { 0 => -1, 1 => 1, _ => 0 });
        var fim = Math.Max(0, _pularFim + qual switch { 2 => -1, 3 => 1, _ => 0 });
        // Pular tudo não deixa página nenhuma para imprimir.
        if (ancora.PageCount > 0 && inicio + fim >= ancora.PageCount) return;
        GravarPaginas(SheetPlanner.BuildSkipRange(inicio, fim));
    }

    private void GravarPaginas(string faixa)
    {
        // Every editable selected file gets the same range text.
        ApplyToSelected(i =>
        {
            i.Settings.PageRange = faixa;
            i.Settings.AppliedPreset = "";
        }, false);
        // The page section is redrawn from the anchor, since this path does not rebuild the panel.
        if (AncoraDaDivisao() is { } ancora) MostrarPaginas(ancora);
    }

    private void DocCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingPanel) return;
        // IsChecked is a nullable bool, so only true counts as checked; the in-between state
        // counts as unchecked.
        var marcado = Chk_DocCollate.IsChecked == true;
        ApplyToSelected(i =>
        {
            i.Settings.Collate = marcado;
            i.Settings.AppliedPreset = "";
        }, false);
    }

    /// <summary>Abre as configurações do driver da impressora do arquivo; o que voltar vale para os selecionados nessa impressora.</summary>
    private void Driver_Click(object sender, RoutedEventArgs e)
    {
        var ancora = AncoraDaDivisao();
        // No driver dialog opens for a file that is printing.
        if (ancora is null || EmImpressao(ancora)) return;
        var impressora = ancora.Settings.PrinterName;
        if (impressora.Length == 0)
        {
            Aviso.Show(this, "Escolha a impressora antes de abrir as configurações do driver.", TituloBase,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The stored bytes are used only when the file says it has driver settings.
        var guardado = ancora.HasDriverSettings ? ancora.DriverSettings : null;
        byte[]? montado = null;
        // Tries to build a DEVMODE from a job copy of the panel settings plus the stored ones. Any
        // failure leaves null, and the dialog opens with the stored settings instead.
        try { montado = DevModeManager.BuildJobDevMode(impressora, ancora.Settings.CloneForJob(), guardado, false); }
        catch (Exception) { /* sem DEVMODE montado, o diálogo abre com o que estava guardado */ }

        // The window handle makes this window the owner of the driver dialog.
        var resultado = DevModeManager.ShowDialog(new WindowInteropHelper(this).Handle, impressora, montado ?? guardado);
        if (resultado.Error != null)
        {
            Aviso.Show(this, resultado.Error, TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Cancelling, or getting no DEVMODE back, leaves every file as it was.
        if (!resultado.Accepted || resultado.DevMode == null) return;

        // O painel acompanha o que foi escolhido no driver.
        var lido = DevModeManager.ReadSettings(impressora, resultado.DevMode);
        ApplyToSelected(i =>
        {
            // Only files on the same printer take the driver settings; the others are still
            // re-estimated by AplicarNosAlvos but keep their settings.
            if (!string.Equals(i.Settings.PrinterName, impressora, StringComparison.CurrentCultureIgnoreCase)) return;
            i.SetDriverSettings(resultado.DevMode, impressora, resultado.Summary ?? "");
            // A blank tray from the driver does not overwrite the file's tray.
            if (!string.IsNullOrWhiteSpace(lido.PaperSource)) i.Settings.PaperSource = lido.PaperSource;
            if (lido.DuplexMode is Duplex lado) GravarLado(i, lado);
            if (lido.Color is bool colorido)
            {
                i.Settings.ColorMode = colorido ? ColorMode.Color : ColorMode.Grayscale;
                i.Resolver(Pendencia.Cor);
            }
            i.Settings.AppliedPreset = "";
        });
        Lbl_Progress.Text = $"Ajustes do driver guardados para {impressora}.";
    }

    private void DiscardDriver_Click(object sender, RoutedEventArgs e)
    {
        // Uses a full rebuild so the saved-driver box and summary disappear.
        ApplyToSelected(i => i.ClearDriverSettings());
        Lbl_Progress.Text = "Os ajustes do driver foram descartados: vale o que está no painel.";
    }

    /// <summary>Copia a configuração do arquivo da vez para os outros selecionados.</summary>
    private void CopyToSelected_Click(object sender, RoutedEventArgs e)
    {
        var origem = AncoraDaDivisao();
        if (origem is null) return;
        // The origin and any printing file are left out; with nothing left, nothing is copied.
        var alvos = EditaveisDaSelecao().Where(i => i != origem).ToList();
        if (alvos.Count == 0) return;

        // ConfiguracaoReal is used so a file with a part waiting in the queue passes on its own
        // settings, not the part's.
        var perfil = ConfiguracaoReal(origem);
        AplicarNosAlvos(alvos, origem, i =>
        {
            // Each target gets its own clone, so later edits to one file do not change another.
            i.Settings = perfil.Clone();
            i.SetDriverSettings(origem.DriverSettings, origem.DriverSettingsPrinter, origem.DriverSummary ?? "");
            i.Pendente = origem.Pendente;
        }, true, null);
        Lbl_Progress.Text = alvos.Count == 1
            ? $"A configuração de {origem.FileName} foi copiada para 1 arquivo."
            : $"A configuração de {origem.FileName} foi copiada para {alvos.Count} arquivos.";
    }

    // ---- Predefinições -------------------------------------------------

    /// <summary>Guarda a configuração do arquivo da vez como predefinição.</summary>
    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        var item = AncoraDaDivisao();
        // Returns without saving when there is no anchor or the user's rights do not allow saving
        // presets.
        if (item is null || !Liberado(p => p.Profiles, "Salvar predefinição")) return;

        // Cloned from the file's real settings. The current preset name becomes the suggested
        // name, and AppliedPreset is cleared because a preset does not point at another preset.
        var predefinicao = ConfiguracaoReal(item).Clone();
        predefinicao.Name = predefinicao.AppliedPreset;
        predefinicao.AppliedPreset = "";
        // Copia gives the preset its own separator, so later changes to the file's separator do
        // not reach the preset.
        predefinicao.Separadora = item.Separadora?.Copia();
        // Os ajustes do driver que o resumo mostra vão junto: os da impressora principal.
        predefinicao.DriverSettings = item.HasDriverSettings ? item.DriverSettings : null;
        predefinicao.DriverSettingsPrinter = item.DriverSettingsPrinter;
        predefinicao.DriverSummary = item.DriverSummary;
        var janela = new PresetSummaryWindow(item, predefinicao, _settings.Profiles.Select(p => p.Name)) { Owner = this };
        // Closing the summary window without confirming saves nothing.
        if (janela.ShowDialog() != true) return;

        predefinicao.Name = janela.Nome;
        // O mesmo nome substitui a predefinição que já existia, no mesmo lugar da lista.
        var antiga = _settings.Profiles.FindIndex(p => string.Equals(p.Name, janela.Nome, StringComparison.CurrentCultureIgnoreCase));
        if (antiga >= 0) _settings.Profiles[antiga] = predefinicao;
        else _settings.Profiles.Add(predefinicao);
        _settings.ActiveProfileName = janela.Nome;
        SettingsStore.Save(_settings);
        // The task is discarded: the save above does not wait for the presets to be sent.
        _ = EnviarPredefinicoesAsync();

        // Only the anchor file is marked as using the new preset.
        item.Settings.AppliedPreset = janela.Nome;
        // _loading keeps Preset_Changed from applying the preset while the combo is refilled.
        _loading = true;
        FillPresetCombo();
        _loading = false;
        MostrarPredefinicaoDoArquivo(SelectedItems());
        Lbl_Progress.Text = $"Predefinição \"{janela.Nome}\" salva.";
    }

    /// <summary>Aplica a predefinição escolhida nos arquivos selecionados.</summary>
    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores refills, changes made from code, a non-string item and the placeholder.
        if (_loading || _mostrandoPredefinicao || Cmb_Preset.SelectedItem is not string nome || nome == PresetPlaceholder) return;
        var predefinicao = _settings.Profiles.FirstOrDefault(p => string.Equals(p.Name, nome, StringComparison.CurrentCultureIgnoreCase));
        var alvos = EditaveisDaSelecao();
        // A missing preset or no editable selection shows a hint and puts the box back to what the
        // files have.
        if (predefinicao is null || alvos.Count == 0)
        {
            Lbl_Progress.Text = "Selecione os arquivos que vão receber a predefinição.";
            MostrarPredefinicaoDoArquivo(SelectedItems());
            return;
        }

        // A impressora da predefinição pode ser de outra máquina da conta: sem ela aqui, o arquivo fica com a dele.
        var daqui = PrinterCatalog.ListPrinterNames();
        var usavel = daqui.Contains(predefinicao.PrinterName, StringComparer.CurrentCultureIgnoreCase)
                     && _usuarios.Rights.AllowsPrinter(predefinicao.PrinterName);
        // alvos[0] is only the origin for the call; no face is given, so the preview refreshes.
        AplicarNosAlvos(alvos, alvos[0], i =>
        {
            // Each file gets its own clone. The name is blanked because this is a file's settings,
            // and AppliedPreset records where they came from.
            var perfil = predefinicao.Clone();
            perfil.Name = "";
            perfil.AppliedPreset = predefinicao.Name;
            // When the preset's printer is not usable, the file keeps its own printer.
            if (!usavel) perfil.PrinterName = i.Settings.PrinterName;
            // With user control on, the rights adjust the profile before it is assigned.
            if (_usuarios.Enabled) _usuarios.Rights.Ajustar(perfil);
            i.Settings = perfil;
            // A preset without a separator leaves the file's separator as it is.
            if (predefinicao.Separadora is not null) i.Separadora = predefinicao.Separadora.Copia();
            // Os ajustes do driver guardados voltam quando o arquivo fica na impressora deles.
            if (predefinicao.DriverSettings is { Length: > 0 } && string.Equals(predefinicao.DriverSettingsPrinter, perfil.PrinterName, StringComparison.CurrentCultureIgnoreCase))
                i.SetDriverSettings(predefinicao.DriverSettings, predefinicao.DriverSettingsPrinter, predefinicao.DriverSummary ?? "");
            // The flags are combined with "|", so one call clears several pending choices at once.
            i.Resolver(Pendencia.Lado | Pendencia.Cor | Pendencia.Copias | Pendencia.ConfigPadrao);
            // The printer stays pending when the profile ends up with no printer.
            if (perfil.PrinterName.Length > 0) i.Resolver(Pendencia.Impressora);
        }, true, null);

        _settings.ActiveProfileName = predefinicao.Name;
        // Errors while saving are swallowed, so the preset stays applied to the files either way.
        try { SettingsStore.Save(_settings); } catch { }
        Lbl_Progress.Text = alvos.Count == 1
            ? $"Predefinição \"{predefinicao.Name}\" aplicada em 1 arquivo."
            : $"Predefinição \"{predefinicao.Name}\" aplicada em {alvos.Count} arquivos.";
    }

    /// <summary>
    /// A roda do mouse não troca a escolha de uma caixa fechada: passa para quem está em volta,
    /// e o painel rola.
    /// </summary>
    private static void Combo_Wheel(object sender, MouseWheelEventArgs e)
    {
        // An open dropdown handles the wheel itself and scrolls its own list.
        if (sender is not ComboBox { IsDropDownOpen: false } caixa) return;
        // Handled stops the closed combo from changing its selection.
        e.Handled = true;
        // The wheel is raised again on the parent, so the panel around the combo scrolls instead.
        if (VisualTreeHelper.GetParent(caixa) is UIElement pai)
            pai.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = caixa });
    }

    // ------------------------------------------------------------------
    // A prévia da folha
    // ------------------------------------------------------------------

    /// <summary>Monta, fora da tela, a face pedida do arquivo e mostra. Uma montagem nova descarta a anterior.</summary>
    private async void ShowPreview(DocumentItem? item, int lado)
    {
        // Cancelling the previous token tells a render still running that its result is no longer
        // wanted.
        _previewCts?.Cancel();
        var meu = new CancellationTokenSource();
        // The field now points at this request's source, which later checks use to tell whether a
        // newer request has replaced it.
        _previewCts = meu;
        _previewItem = item;
        // A negative face becomes 0. A face past the end is clamped during rendering.
        _previewSide = Math.Max(0, lado);

        if (item is null)
        {
            SemPrevia("Selecione um arquivo para ver como a folha sai.");
            return;
        }
        if (item.PageCount <= 0)
        {
            SemPrevia(item.Status is ItemStatus.Awaiting or ItemStatus.Processing
                ? "O programa ainda está lendo este arquivo."
                : "Sem prévia para este arquivo.");
            return;
        }

        // A cópia garante que a montagem não lê uma configuração mudando no meio.
        var copia = item.CloneForPreview(item.Settings.Clone());
        // The service and the requested face are captured before the await; the background work
        // does not read the window's fields.
        var servico = _preview;
        var pedido = _previewSide;
        try
        {
            // The requested face is clamped to the faces counted. Example: asking for face 5 of a
            // 3-face job renders face 2; no faces gives a null sheet.
            var (folha, lados) = await Task.Run(() =>
            {
                var faces = servico.CountSides(copia);
                return faces <= 0
                    ? ((SheetPreview?)null, 0)
                    : (servico.Render(copia, Math.Clamp(pedido, 0, faces - 1), 760, meu.Token), faces);
            }, meu.Token);
            // After the await, a result that was cancelled or replaced by a newer request is
            // dropped, so an older render cannot overwrite a newer one.
            if (meu.Token.IsCancellationRequested || !ReferenceEquals(_previewCts, meu)) return;
            if (folha is null)
            {
                SemPrevia("Sem prévia para este arquivo.");
                return;
            }

            var imagem = new BitmapImage();
            imagem.BeginInit();
            // OnLoad reads the whole stream at EndInit, and Freeze makes the image read-only.
            imagem.CacheOption = BitmapCacheOption.OnLoad;
            imagem.StreamSource = new MemoryStream(folha.Png);
            imagem.EndInit();
            imagem.Freeze();
            Img_Preview.Source = imagem;
            Img_Preview.Visibility = Visibility.Visible;
            Lbl_PreviewHint.Visibility = Visibility.Collapsed;

            // The rendered face becomes the current one, so a clamped request settles on the face
            // actually shown.
            _previewSide = folha.SideIndex;
            Btn_PrevPage.IsEnabled = folha.SideIndex > 0;
            // Next is enabled only before the last face; Previous only after the first.
            Btn_NextPage.IsEnabled = folha.SideIndex < lados - 1;
            SincronizarBarraDasFolhas(folha.SideIndex, lados);
            // Faces count from 0 inside the code and from 1 in the label.
            Lbl_PageNav.Text = TextoDaPagina(folha.SideIndex + 1, lados);
            // Empty label parts are left out, so no stray separator appears.
            Lbl_PreviewCaption.Text = string.Join(" · ", new[] { folha.NavLabel, folha.Caption }.Where(t => t.Length > 0));
            EscalaDaFolhaMontada(folha.Escala);
            AtualizarAmpliada();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the newest request reports a failure; failures of superseded requests are
            // dropped.
            if (ReferenceEquals(_previewCts, meu)) SemPrevia("Falha na prévia: " + ex.Message);
        }
    }

    private void SemPrevia(string texto)
    {
        // Resets the image, the navigation, the caption and the scale together, so none of them is
        // left over from an earlier file.
        Img_Preview.Source = null;
        Img_Preview.Visibility = Visibility.Collapsed;
        Lbl_PreviewHint.Text = texto;
        Lbl_PreviewHint.Visibility = Visibility.Visible;
        Btn_PrevPage.IsEnabled = false;
        Btn_NextPage.IsEnabled = false;
        SincronizarBarraDasFolhas(0, 0);
        Lbl_PageNav.Text = "";
        Lbl_PreviewCaption.Text = "";
        EscalaDaFolhaMontada(null);
        AtualizarAmpliada();
    }

    /// <summary>Remonta a face que está na tela, depois de uma mudança no arquivo.</summary>
    private void RefreshPreview()
    {
        // A file no longer in the list is not rendered again; passing null shows the hint instead.
        ShowPreview(_previewItem is not null && _items.Contains(_previewItem) ? _previewItem : null, _previewSide);
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Previous does nothing on the first face.
        if (_previewItem is not null && _previewSide > 0) ShowPreview(_previewItem, _previewSide - 1);
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // No upper check is needed here, because ShowPreview clamps the face to the last one.
        if (_previewItem is not null) ShowPreview(_previewItem, _previewSide + 1);
    }

    private void TogglePreview_Click(object sender, RoutedEventArgs e)
    {
        // Toggles only the panel; the column widths follow in UpdatePreviewColumn.
        Panel_Preview.Visibility = Panel_Preview.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        UpdatePreviewColumn();
        // Rendering again on showing, since edits made while it was hidden did not reach the
        // screen.
        if (Panel_Preview.Visibility == Visibility.Visible) RefreshPreview();
    }

    /// <summary>
    /// A coluna da prévia aparece quando há arquivos e o operador não a escondeu. Sem ela, a escala
    /// volta para a aba do painel.
    /// </summary>
    private void UpdatePreviewColumn()
    {
        // Shown only when there are files and the operator has not hidden the preview.
        var mostrar = _items.Count > 0 && Panel_Preview.Visibility == Visibility.Visible;
        // The widths are captured only once. A second hide while already hidden does not overwrite
        // them with the zeros set below.
        if (!mostrar && _larguraDaPrevia is null)
        {
            _larguraDaPrevia = (Col_Preview.Width, Col_Preview.MinWidth, Col_PreviewGap.Width);
            Col_Preview.MinWidth = 0;
            Col_Preview.Width = new GridLength(0);
            Col_PreviewGap.Width = new GridLength(0);
        }
        else if (mostrar && _larguraDaPrevia is { } antes)
        {
            // The saved sizes are put back, then cleared so the next hide captures fresh ones.
            Col_Preview.Width = antes.Largura;
            Col_Preview.MinWidth = antes.Minimo;
            Col_PreviewGap.Width = antes.Vao;
            _larguraDaPrevia = null;
        }

        Split_Preview.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        // While the preview is hidden, the scale control moves into the panel's tab.
        Box_EscalaNaAba.Visibility = mostrar ? Visibility.Collapsed : Visibility.Visible;
        Btn_TogglePreview.ToolTip = Panel_Preview.Visibility == Visibility.Visible ? "Esconder a prévia" : "Mostrar a prévia";
    }

    // ------------------------------------------------------------------
    // O menu do botão direito na lista
    // ------------------------------------------------------------------

    /// <summary>
    /// Monta, uma vez, o menu da lista. Ao abrir, ele passa a falar do arquivo em que se clicou;
    /// fora de um arquivo (cabeçalho de pedido, área vazia) não abre.
    /// </summary>
    private ContextMenu MontarMenuDaLista()
    {
        // Built once and reused; only its DataContext changes per row.
        var menu = new ContextMenu();
        menu.Items.Add(Cabeca("IMPRIMIR SÓ UMA PARTE"));
        menu.Items.Add(Opcao("Somente a capa", Icones.Pagina, CtxOnlyCover_Click, "Imprime só a capa, sem mudar a configuração do arquivo"));
        menu.Items.Add(Opcao("Somente o miolo", Icones.Paginas, CtxOnlyBody_Click, "Imprime só o miolo, sem mudar a configuração do arquivo"));
        menu.Items.Add(Opcao("Páginas escolhidas...", Icones.Pedaco, CtxChosenPages_Click, "Imprime só as páginas que você escolher"));
        menu.Items.Add(Cabeca("COMO O ARQUIVO SAI"));
        menu.Items.Add(Opcao("Capa e miolo...", Icones.Livro, CtxCoverAndBody_Click, "A capa numa impressora e o miolo em outra"));
        menu.Items.Add(Opcao("Impressão em múltiplas impressoras...", Icones.Imprimir, CtxMultiplas_Click, "Divide as cópias entre várias impressoras"));
        menu.Items.Add(Opcao("Dividir impressões...", Icones.Paginas, CtxDividirImpressoes_Click, "Trechos do arquivo em impressoras diferentes"));
        menu.Items.Add(Opcao("Organizador de impressão...", Icones.Lista, CtxOrganizador_Click, "Monta o arquivo com folhas já impressas puxadas das gavetas"));
        menu.Items.Add(Opcao("Como a folha vira...", Icones.Virar, CtxFlipEdge_Click, "Por qual lado a folha vira no frente e verso"));
        menu.Items.Add(Cabeca("ARQUIVO"));
        menu.Items.Add(Opcao("Renomear...", Icones.Lapis, CtxRenomear_Click, "Muda o nome do arquivo no computador"));

        // ContainerFromElement walks up from the clicked element to the row that holds it.
        Grid_Documents.ContextMenuOpening += (_, e) =>
        {
            var linha = e.OriginalSource is DependencyObject origem
                ? ItemsControl.ContainerFromElement(Grid_Documents, origem) as DataGridRow
                : null;
            if (linha?.Item is not DocumentItem item)
            {
                // Handled cancels the opening, so the menu does not appear over a group header or
                // empty space.
                e.Handled = true;
                return;
            }
            // The items inherit this DataContext, which MenuItemTarget reads to find the clicked
            // file.
            menu.DataContext = item;
        };
        return menu;
    }

    /// <summary>O arquivo em que o menu foi aberto.</summary>
    private static DocumentItem? MenuItemTarget(object sender) =>
        (sender as FrameworkElement)?.DataContext as DocumentItem;

    /// <summary>Roda a ação depois que o menu fechar, para o que ela abrir não nascer atrás dele.</summary>
    private void DepoisDoMenu(object sender, Action acao)
    {
        // Walks up the logical tree from the clicked item to the menu that contains it.
        var menu = sender as DependencyObject;
        while (menu is not null and not System.Windows.Controls.ContextMenu)
            menu = LogicalTreeHelper.GetParent(menu);
        // When the sender is not inside an open menu, the action runs at once.
        if (menu is not ContextMenu { IsOpen: true } aberto)
        {
            acao();
            return;
        }

        // The handler removes itself first, so it runs only once per call.
        RoutedEventHandler? fechou = null;
        fechou = (_, _) =>
        {
            aberto.Closed -= fechou;
            // Background priority puts the action behind the work that finishes closing the menu,
            // so a window it opens comes out on top.
            Dispatcher.BeginInvoke(acao, DispatcherPriority.Background);
        };
        aberto.Closed += fechou;
    }

    /// <summary>O título de uma seção do menu: não se clica nele.</summary>
    private static MenuItem Cabeca(string texto) => new()
    {
        Header = texto,
        IsHitTestVisible = false,
        Focusable = false,
        FontSize = 10.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Paint.Muted,
    };

    private static MenuItem Opcao(string texto, Desenho desenho, RoutedEventHandler clique, string? dica)
    {
        // The tooltip explains the item, and through Acender it stays visible while the item is
        // disabled.
        var item = new MenuItem { Header = texto, Icon = Icone(desenho), ToolTip = dica };
        item.Click += clique;
        return item;
    }

    /// <summary>Acende ou apaga um item do menu; apagado, a dica dele continua dizendo por quê.</summary>
    private static void Acender(MenuItem item, bool aceso)
    {
        item.IsEnabled = aceso;
        // ShowOnDisabled keeps the tooltip showing on a disabled item, so it can still explain
        // why.
        ToolTipService.SetShowOnDisabled(item, true);
    }
}
