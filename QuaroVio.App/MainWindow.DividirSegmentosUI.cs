/*
 * Splits one document into page ranges that go to different printers, either through a dialog with
 * manual ranges or through named shortcuts built from the saved color and mono printers. The menu
 * and button handlers resolve a document and open the dialog. Its result replaces the document's
 * segments and clears copy targets and the preset, and then the estimate, totals, panel, tab and
 * preview are rebuilt. Atalho builds a segment list for a shortcut key and QualAtalho maps an
 * existing list back to a key, so the two must agree on the range text. Changing the printer of a
 * single-segment document also remembers it as the next color or mono split printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

public partial class MainWindow
{
    // Repartir por trechos: capa e contracapa saem coloridas, o miolo em preto e branco,
    // cada um na sua impressora.

    private void CtxDividirImpressoes_Click(object sender, RoutedEventArgs e)
    {
        var item = MenuItemTarget(sender);
        if (item is null) return;
        DepoisDoMenu(sender, () => AbrirDividirImpressoes(item));
    }

    private void DividirImpressoes_Click(object sender, RoutedEventArgs e)
    {
        var anchor = AncoraDaDivisao();
        if (anchor is not null) AbrirDividirImpressoes(anchor);
    }

    /// Abre a janela de divisão com os trechos manuais do arquivo e aplica o que voltar dela.
    private void AbrirDividirImpressoes(DocumentItem item)
    {
        // A document already on its way to the printer keeps its current division, and only a
        // status message is shown.
        if (EmImpressao(item))
        {
            Lbl_Progress.Text = "Este arquivo já está indo para a máquina: a divisão não muda agora.";
            return;
        }

        // With fewer than two pages there is nothing to split. Zero pages and one page get
        // different messages.
        if (item.PageCount < 2)
        {
            Aviso.Show(item.PageCount == 0
                           ? "Este arquivo ainda não foi lido. Espere a leitura terminar e tente de novo."
                           : "Este arquivo tem uma página só, então não há o que repartir entre máquinas.",
                       "Dividir impressões", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only manual segments reach the dialog, so the automatic ComCor and SemCor segments are
        // dropped. A null Segments becomes an empty list.
        var manuais = item.Settings.Segments?.Where(s => s.Auto == SegmentAuto.None).ToList() ?? new List<PrintSegment>();
        // The last argument lets the dialog open the driver settings for one segment of this
        // document, and the out value is discarded.
        var janela = new DividirImpressoesWindow(item.FileName, item.PageCount, PrintEngine.IsDuplexActive(item.Settings),
                                                 item.Settings.ColorMode, item.Settings.Duplex,
                                                 ImpressorasDaDivisao, manuais,
                                                 seg => AbrirDriverDoSegmento(item, seg, out _))
        {
            Owner = this,
        };

        // Cancelling the dialog or getting an empty result leaves the settings untouched.
        if (janela.ShowDialog() != true) return;
        var resultado = janela.Resultado;
        if (resultado is not { Count: > 0 }) return;

        // Segments and copy targets never coexist, so assigning segments clears CopyTargets. The
        // preset name is cleared because it no longer describes the settings.
        item.Settings.Segments = resultado;
        item.Settings.CopyTargets = null;
        item.Settings.AppliedPreset = "";
        // The item is re-estimated and marked as changed before totals, the order column, the
        // panel and the preview are rebuilt.
        _preparer.Reestimate(item);
        MarcarMexidos(new[] { item });
        UpdateTotals();
        RefreshOrderColumn();
        LoadPanel(SelectedItems());
        MostrarAbaDividir();
        RefreshPreview();
        // A single segment means the whole file goes to that one printer, and the message says so
        // instead of counting printers.
        Lbl_Progress.Text = resultado.Count == 1
            ? item.FileName + " vai sair inteiro na " + resultado[0].PrinterName + "."
            : $"{item.FileName} foi repartido entre {resultado.Count} impressoras.";
    }

    private void SplitPreset_Click(object sender, RoutedEventArgs e)
    {
        // The shortcut key comes from the button's Tag. Any sender that is not a button with a
        // string Tag is ignored.
        if (sender is not Button { Tag: string qual }) return;
        var anchor = AncoraDaDivisao();
        if (anchor is null) return;

        AplicarSegmentos(Atalho(qual, anchor), remontar: true);
    }

    private List<PrintSegment> Atalho(string qual, DocumentItem anchor)
    {
        // The color and mono printers fall back to the document's own printer when the saved name
        // is blank or not in the printer list.
        var padrao = anchor.Settings.PrinterName;
        var comCor = Existe(_settings.SplitColorPrinter) ? _settings.SplitColorPrinter : padrao;
        var semCor = Existe(_settings.SplitMonoPrinter) ? _settings.SplitMonoPrinter : padrao;
        // Duplex.Default becomes Vertical, so the body prints double-sided unless the document
        // already names a mode. Covers and the first section always use Simplex.
        var lado = anchor.Settings.Duplex == System.Drawing.Printing.Duplex.Default
                        ? System.Drawing.Printing.Duplex.Vertical : anchor.Settings.Duplex;

        // Unknown keys, "capa" included, fall through to the default. For a 10-page file this
        // gives page 1 in color and simplex, and pages 2 through the end in grayscale on the
        // chosen duplex side.
        return qual switch
        {
            "capa2"   => new() { NovoTrecho("Capa e contracapa", "1, fim", comCor, ColorMode.Color, System.Drawing.Printing.Duplex.Simplex, SegmentAuto.None),
                                 NovoTrecho("Miolo", "2-penúltima", semCor, ColorMode.Grayscale, lado, SegmentAuto.None) },
            "socapa"  => new() { NovoTrecho("Somente a capa", "1", comCor, ColorMode.Color, System.Drawing.Printing.Duplex.Simplex, SegmentAuto.None) },

            // O programa separa sozinho as páginas que precisam de cor.
            "cor"     => new() { NovoTrecho("Páginas com cor", "", comCor, ColorMode.Color, lado, SegmentAuto.ComCor),
                                 NovoTrecho("Páginas sem cor", "", semCor, ColorMode.Grayscale, lado, SegmentAuto.SemCor) },

            // Se o arquivo já vinha dividido, os trechos são mantidos.
            "livre"   => SegmentPlanner.IsSplit(anchor.Settings)
                             ? anchor.Settings.Segments.Select(s => s.Clone()).ToList()
                             : new() { NovoTrecho("Trecho 1", "1", comCor, ColorMode.Color, System.Drawing.Printing.Duplex.Simplex, SegmentAuto.None),
                                       NovoTrecho("Trecho 2", "2-fim", semCor, ColorMode.Grayscale, lado, SegmentAuto.None) },

            _ =>        new() { NovoTrecho("Capa", "1", comCor, ColorMode.Color, System.Drawing.Printing.Duplex.Simplex, SegmentAuto.None),
                                NovoTrecho("Miolo", "2-fim", semCor, ColorMode.Grayscale, lado, SegmentAuto.None) },
        };
    }

    /// <summary>
    /// Matching ignores case using the current culture. The printer list is read once and then
    /// cached.
    /// </summary>
    private bool Existe(string impressora) =>
        !string.IsNullOrWhiteSpace(impressora) &&
            ImpressorasDaDivisao.Contains(impressora, StringComparer.CurrentCultureIgnoreCase);

    private void MostrarAbaDividir()
    {
        // Shows the Dividir tab and rebuilds its split panel for the current anchor.
        Tabs_Doc.SelectedItem = Tab_Dividir;
        MontarDivisaoUI();
    }

    /// Troca a impressora de um arquivo que sai num trecho só. Com vários trechos, a
    /// impressora de cada um se escolhe na aba Dividir.
    private bool TrocarImpressoraDosTrechos(DocumentItem origem, string nome)
    {
        var segs = origem.Settings.Segments;
        // Returns false for a document without segments, so nothing here changes its printer.
        if (segs is not { Count: > 0 }) return false;

        if (segs.Count > 1)
        {
            // Cada trecho tem a sua. Aqui só a primeira serviria e apagaria as outras.
            Lbl_Progress.Text = "Este arquivo está dividido em trechos: a impressora de cada um fica no painel da direita.";
            MostrarAbaDividir();
            return false;
        }

        // An empty name is refused because a segment must keep a printer.
        if (nome.Length == 0)
        {
            Lbl_Progress.Text = "O trecho precisa de uma impressora. Para deixar o arquivo sem máquina, desligue a divisão antes.";
            return false;
        }

        // Unsplit items take the plain printer and lose their driver settings and paper source,
        // since both belong to the previous printer.
        ApplyFromCell(origem, i =>
        {
            if (!SegmentPlanner.IsSplit(i.Settings))
            {
                if (string.Equals(i.Settings.PrinterName, nome, StringComparison.Ordinal)) return;
                i.Settings.PrinterName = nome;
                i.ClearDriverSettings();
                i.Settings.PaperSource = "";
                return;
            }
            // Items with more than one segment are skipped, so their per-segment printers stay
            // intact.
            if (i.Settings.Segments.Count != 1) return;
            var seg = i.Settings.Segments[0];
            // A name equal to the segment's effective printer, ignoring case, means there is
            // nothing to change.
            if (string.Equals(ImpressoraDo(seg, i), nome, StringComparison.CurrentCultureIgnoreCase)) return;
            seg.PrinterName = nome;
            seg.PaperSource = "";
            seg.LimparDriver();
        }, true, null);

        // Memoriza: a próxima divisão já traz essa máquina no lugar certo.
        if (segs[0].ColorMode == ColorMode.Grayscale) _settings.SplitMonoPrinter = nome;
        else _settings.SplitColorPrinter = nome;

        MontarDivisaoUI();
        return true;
    }

    // ── Reconhecer a divisão que já está aplicada ────────────────────────────
    // Só os casos exatos viram atalho; qualquer outra divisão é "livre".

    private static string QualAtalho(List<PrintSegment>? segs)
    {
        // Null or empty yields "", meaning no shortcut.
        if (segs is not { Count: > 0 }) return "";

        // A single segment counts as "socapa" only when it is manual and its range is exactly "1"
        // once spaces are removed.
        if (segs.Count == 1)
            return segs[0].Auto == SegmentAuto.None && segs[0].PageRange.Replace(" ", "") == "1"
                       ? "socapa" : "livre";

        if (segs.Count != 2) return "livre";

        // Spaces are stripped so that "1, fim" as written by Atalho compares equal to "1,fim".
        var r0 = segs[0].PageRange.Replace(" ", "");
        var r1 = segs[1].PageRange.Replace(" ", "");

        // Two automatic segments in color-then-mono order are "cor" whatever their range text,
        // which Atalho leaves empty.
        if (segs[0].Auto == SegmentAuto.ComCor && segs[1].Auto == SegmentAuto.SemCor) return "cor";
        if (r0 == "1" && r1 == "2-fim") return "capa";
        // The middle range is accepted with or without the accent.
        if (r0 == "1,fim" && (r1 == "2-penúltima" || r1 == "2-penultima")) return "capa2";
        return "livre";
    }
}
