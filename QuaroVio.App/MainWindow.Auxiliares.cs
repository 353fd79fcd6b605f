using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfPath = System.Windows.Shapes.Path;
using QuaroVio.Core;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Production;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    // ---------------- Recibo ----------------

    /// <summary>O aspecto da capa de página — lido em todo lugar em que ela é montada.</summary>
    private CoverPageBuilder BuildCoverBuilder() => new()
    {
        OcultarData = _settings.ReceiptHideDate,
        OcultarHora = _settings.ReceiptHideTime,
        ExibirCodigoDeBarras = _settings.ReceiptShowBarcode,
        Branding = new CoverBranding
        {
            CompanyName = NomeDaGrafica(),
            Primary     = System.Drawing.ColorTranslator.FromHtml(_settings.PrimaryColorHex),
            Accent      = System.Drawing.ColorTranslator.FromHtml(_settings.AccentColorHex),
            LogoPath    = _settings.LogoPath
        }
    };

    /// <summary>O nome da gráfica que vai no cabeçalho do recibo (o das configurações manda; senão, o da licença).</summary>
    private string NomeDaGrafica()
    {
        // A name made only of whitespace falls back to the license. With neither set, the header
        // gets an empty name.
        if (!string.IsNullOrWhiteSpace(_settings.CompanyName)) return _settings.CompanyName.Trim();
        return _licenca.Payload?.Company?.Trim() ?? "";
    }

    /// <summary>O catálogo de produção em uso — o do próprio programa, enquanto não for escolhido outro.</summary>
    private ProductionCatalog CatalogoDeProducao() =>
        _settings.ProductionChosen ? _settings.Production : ProductionCatalog.Padrao();

    // ---------------- Commands ----------------

    // Cancelar faz duas coisas diferentes, e cancela a que está acontecendo: enquanto o programa
    // está pondo os arquivos na fila, o botão vira "Cancelar impressão" e abre uma escolha; no resto
    // do tempo é "Cancelar" e para a leitura dos arquivos.
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) AbrirCancelamento();
        else       CancelarAnalise();
    }

    private void CostTable_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.EditCost, "A tabela de custos")) return;
        var win = new CostTableWindow(_settings.CostTable) { Owner = this };
        // Closing the dialog without confirming leaves the settings and estimates untouched.
        if (win.ShowDialog() != true) return;
        _settings.CostTable = win.Result;
        // The preparer gets the same table, so the re-estimates below use the new costs.
        _preparer.CostTable = win.Result;
        SettingsStore.Save(_settings);
        // só os que ainda podem mudar
        foreach (var item in _items.Where(i => !EmImpressao(i))) _preparer.Reestimate(item);
        RefreshPanelFacts();
        UpdateTotals();
    }

    // Quantidade aceita só algarismo: "20" passa, e o que não for número simplesmente não entra
    // na caixa — não há nada para corrigir depois.
    private void DigitsOnly(object sender, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(char.IsDigit);

    private void SetBusy(bool busy, string? message)
    {
        _busy = busy;
        Btn_Print.IsEnabled      = !_esperandoAnalise;
        // Cancel stays enabled while files are being queued or while an analysis is still running.
        Btn_Cancel.IsEnabled     = busy || !_analise.IsCompleted;
        Btn_Cancel.Content       = busy ? "Cancelar impressão" : "Cancelar";
        Btn_Cancel.ToolTip       = busy
            ? "Escolher quais pedidos param de sair, e apagar da fila do Windows o que já foi enviado"
            : "Para a leitura dos arquivos que estão sendo analisados";
        // The grid and preset list stay usable even while busy.
        Grid_Documents.IsEnabled = true;
        Cmb_Preset.IsEnabled     = true;
        AtualizarPainelHabilitado();
        UpdateTotals();

        if (!string.IsNullOrEmpty(message)) Lbl_Progress.Text = message;
    }

    // ---------------- Helpers ----------------

    private void UpdateEmptyState()
    {
        // Empty folders count as content, so they also hide the empty-area hint.
        bool isEmpty = _items.Count == 0 && _pastasVazias.Count == 0;
        EmptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        // The label can still be null before the window is fully built.
        if (_items.Count == 0 && Lbl_VazioLinha != null)
            Lbl_VazioLinha.Text = "Arraste " + TiposDeArquivo.Resumo() + " para esta área, " +
                                  "ou adicione arquivos e pastas pelos botões abaixo. Outros tipos " +
                                  "entram em Opções > Configurações.";
    }

    /// <summary>
    /// O nome é quem fica com a largura sobrando quando os números entram. Como ele tem tamanho
    /// variável e isso não dá para expressar de nenhum jeito na grade, ajusta-se aqui a cada
    /// mudança de largura da área ou das colunas de custo e tempo.
    /// </summary>
    private void FitNameColumn()
    {
        if (!_nomeOcupaSobra) return;
        double area = Grid_Documents.ActualWidth;
        if (area <= 0) return;
        double outras = Grid_Documents.Columns
            .Where(c => c != Col_Arquivo && c.Visibility == Visibility.Visible)
            .Sum(c => c.ActualWidth);
        if (outras <= 0) return;                     // ainda não medida nesta passada
        // The column never gets narrower than 220, and 22 is held back beyond the other columns.
        // With an area of 900 and other columns of 500, the name gets 378.
        double largura = Math.Max(220, area - outras - 22);
        // Changes under one pixel are ignored, so that resizing the column does not keep
        // re-triggering the fit.
        if (Math.Abs(Col_Arquivo.ActualWidth - largura) < 1) return;
        Col_Arquivo.Width = new DataGridLength(largura);
    }

    private void UpdateTotals()
    {
        if (_loading || _bulkAdd) return;                    // um custo por arquivo que chega é trabalho perdido
        try
        {
            List<DocumentItem> prontos = ProntosParaFila(_items);

            // Items that are neither ready nor printing are counted as barred. With 10 items, 5
            // ready and 2 printing, that gives 3. One of those lacking a printer or configuration
            // leaves 2 barred.
            int barrados = _items.Count - prontos.Count - _items.Count(EmImpressao);
            int semImpressora = _items.Count(i => i.FaltaConfigurar && !EmImpressao(i)
                                                  && i.Status is not (ItemStatus.Processing or ItemStatus.Awaiting));
            // Those lacking a printer get their own message, so they are taken out of the barred
            // count. The clamp keeps the count from going below zero if they overlap with the
            // ready or printing items.
            barrados = Math.Max(0, barrados - semImpressora);

            string avisoFaltam = semImpressora == 0 ? "" : semImpressora == 1
                ? "1 arquivo sem impressora ou configuração: espera você escolher"
                : $"{semImpressora} arquivos sem impressora ou configuração: esperam você escolher";

            // Files waiting in the queue take precedence over the barred count. While anything
            // waits, the "will be ignored" text is not shown.
            Lbl_SkipWarning.Text =
                _fila.ArquivosEsperando > 0
                    ? (_fila.ArquivosEsperando == 1
                        ? "1 arquivo está esperando a vez na fila"
                        : $"{_fila.ArquivosEsperando} arquivos estão esperando a vez na fila")
                : barrados > 0
                    ? (barrados == 1 ? "1 arquivo não está pronto e será ignorado"
                                     : $"{barrados} arquivos não estão prontos e serão ignorados")
                : "";

            // The missing-configuration notice always comes first, joined to any other warning by
            // the separator.
            if (avisoFaltam.Length > 0)
                Lbl_SkipWarning.Text = avisoFaltam + (Lbl_SkipWarning.Text.Length > 0 ? "   ·   " + Lbl_SkipWarning.Text : "");

            // Parts waiting for the queue are appended last, after whichever warnings are already
            // there.
            if (PartesEsperando > 0)
                Lbl_SkipWarning.Text += (Lbl_SkipWarning.Text.Length > 0 ? "   ·   " : "") +
                    (PartesEsperando == 1
                        ? "1 parte sai quando a fila terminar"
                        : $"{PartesEsperando} partes saem quando a fila terminar");

            string rotuloPrincipal = _busy ? "Pôr na fila" : "Imprimir";
            // While waiting for the analysis, the print button keeps whatever label it already
            // has.
            if (!_esperandoAnalise)
                Btn_Print.Content = prontos.Count switch
                {
                    0 => rotuloPrincipal,
                    1 => $"{rotuloPrincipal} 1 arquivo",
                    _ => $"{rotuloPrincipal} {prontos.Count} arquivos"
                };

            UpdateGroupTotals();
        }
        catch
        {
            // Atualização de totais é advisory; falha aqui não deve derrubar a UI.
        }
    }

    private static string FormatTime(TimeSpan t)
    {
        if (t.TotalMinutes < 1)  return "< 1 min";
        // Minutes are truncated, so 59.9 minutes shows "59 min".
        if (t.TotalHours < 1)    return $"{(int)t.TotalMinutes} min";
        // For example, 90 minutes shows "1h 30min".
        return $"{(int)t.TotalHours}h {t.Minutes:00}min";
    }

    private static void SelectByValue<T>(ComboBox combo, T value)
    {
        // Only lists of reference types match here. Otherwise the selection is left untouched.
        if (combo.ItemsSource is not IEnumerable<object> list) return;
        foreach (var item in list)
        {
            if (item is ComboItem<T> c && EqualityComparer<T>.Default.Equals(c.Value, value))
            {
                combo.SelectedItem = item;
                return;
            }
        }
        // When no item matches, the first item is selected rather than leaving the box empty.
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// An empty selection, or an item of another type, yields the fallback.
    /// </summary>
    private static T ValueOr<T>(ComboBox combo, T fallback) =>
        combo.SelectedItem is ComboItem<T> c ? c.Value : fallback;
}
