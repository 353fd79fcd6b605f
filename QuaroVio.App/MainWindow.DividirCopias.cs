using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

public partial class MainWindow
{
    // Repartir um arquivo por impressoras.
    //
    // Duas formas de dividir:
    //
    //   • Cópias iguais para mais de uma máquina  → CopyTargets. A mesma folha sai em mais de
    //     uma impressora.
    //
    //   • Trechos do arquivo para impressoras diferentes → Segments. Capa e contracapa podem
    //     sair coloridas e o miolo em preto e branco.
    //
    // As duas nunca se misturam no mesmo arquivo.

    private List<string> ImpressorasDaDivisao =>
        _impressorasDaDivisao ??= PrinterCatalog.ListPrinterNames().ToList();

    /// O arquivo que serve de base para a aba Dividir: o que o operador está vendo; se não
    /// estiver vendo nenhum, o primeiro marcado.
    private DocumentItem AncoraDaDivisao() =>
        Grid_Documents.SelectedItem as DocumentItem ?? SelectedItems().FirstOrDefault();

    /// Tira a divisão dos arquivos marcados: voltam a sair numa impressora só.
    private void DesligarDivisao(DocumentItem anchor)
    {
        // The previous mode is read before the settings are cleared, because afterwards IsSplit
        // would always be false.
        var eraCopias = CopyPlanner.IsSplit(anchor.Settings);
        // Copies is clamped to at least 1 so the message never reads "As 0 cópias".
        var copias = Math.Max(1, anchor.Settings.Copies);
        ApplyToSelected(i =>
        {
            i.Settings.Segments = null;
            i.Settings.CopyTargets = null;
            i.Settings.AppliedPreset = "";
        }, remontarPainel: false);
        if (eraCopias)
            Lbl_Progress.Text = $"As {copias} cópias voltaram para uma impressora só.";
    }

    // ── Troca de modo ────────────────────────────────────────────────────────

    private void SplitMode_Changed(object sender, RoutedEventArgs e)
    {
        // These flags are up while the panel is being filled in code, so the radio buttons
        // changing then must not rewrite the settings.
        if (_loadingPanel || _montandoDivisao || _montandoCopias) return;
        var anchor = AncoraDaDivisao();
        if (anchor is null) return;

        if (sender == Rdo_SplitOff)
        {
            DesligarDivisao(anchor);
        }
        else if (sender == Rdo_SplitCopies)
        {
            // Choosing copy split with no targets yet opens the window to pick machines and
            // returns; otherwise the existing targets are kept.
            if (anchor.Settings.CopyTargets is null || anchor.Settings.CopyTargets.Count == 0)
            {
                LigarCopiasPelaJanela();
                return;
            }
        }
        else
        {
            // Trechos do arquivo para várias impressoras.
            var eraCopias = CopyPlanner.IsSplit(anchor.Settings);
            // Copy targets and segments never coexist on a file, so targets are cleared before
            // segments are applied.
            ApplyToSelected(i => i.Settings.CopyTargets = null, remontarPainel: false);
            // An existing segment split is kept; only a file with none gets the default cover
            // layout.
            if (!SegmentPlanner.IsSplit(anchor.Settings))
                AplicarSegmentos(Atalho("capa", anchor), remontar: false);
            if (eraCopias)
                Lbl_Progress.Text = $"As {Math.Max(1, anchor.Settings.Copies)} cópias continuam: agora o arquivo é repartido por páginas.";
        }

        MontarDivisaoUI();
    }

    /// Com cópias repartidas, a quantidade é calculada: digitar por cima só criaria um número
    /// que não bate com as máquinas escolhidas.
    private void AtualizarTravaDasCopias()
    {
        var anchor = AncoraDaDivisao();
        var travado = anchor is not null && CopyPlanner.IsSplit(anchor.Settings);
        Txt_DocCopies.IsReadOnly = travado;
        Txt_DocCopies.ToolTip = travado ? "A soma das cópias que você dividiu entre as impressoras" : null;
    }

    // ── Painel de cópias: a faixa e o resumo ─────────────────────────────────

    /// Mostra como as cópias se repartem pelas impressoras.
    private void MontarCopiasUI()
    {
        // The flag is reset in finally so an exception while building cannot leave mode changes
        // ignored for good.
        _montandoCopias = true;
        try { AtualizarResumoCopias(); }
        finally { _montandoCopias = false; }
    }

    private void AtualizarResumoCopias()
    {
        var anchor = AncoraDaDivisao();
        Grid_CopyStrip.Children.Clear();
        Grid_CopyStrip.ColumnDefinitions.Clear();
        Lbl_CopyWarn.Visibility = Visibility.Collapsed;

        if (anchor is null || anchor.Settings.CopyTargets is not { Count: > 0 })
        {
            Lbl_CopySummary.Text = "Clique em Impressão em múltiplas impressoras para escolher as máquinas e as cópias de cada uma.";
            return;
        }

        var jobs = CopyPlanner.Expand(anchor.Settings);
        var total = CopyPlanner.TotalCopies(anchor.Settings);

        // With a total of zero no bar is drawn, since star widths of zero would leave nothing to
        // show.
        for (int i = 0; i < jobs.Count && total > 0; i++)
        {
            var job = jobs[i];
            // The star width follows each machine's copies, so 6 and 2 copies give bars in a 3:1
            // ratio.
            Grid_CopyStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(job.Profile.Copies, GridUnitType.Star) });
            // Colours repeat cyclically when there are more printers than entries in
            // CoresDaDivisao.
            var cor = (Brush)new BrushConverter().ConvertFromString(CoresDaDivisao[i % CoresDaDivisao.Length])!;
            var barra = new Border { Background = cor, ToolTip = $"{job.Profile.PrinterName}: {job.Profile.Copies} cópia(s)" };
            // The number is written only when the bar is over one eighth of the total: with 40
            // copies, a machine needs 6 or more.
            if (job.Profile.Copies * 8 > total)   // só escreve o número onde cabe
            {
                barra.Child = new TextBlock
                {
                    Text = job.Profile.Copies.ToString(),
                    FontSize = 10.5, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            Grid.SetColumn(barra, i);
            Grid_CopyStrip.Children.Add(barra);
        }

        if (jobs.Count == 0)
        {
            Lbl_CopySummary.Text = "Nenhuma impressora com cópias. Digite a quantidade de cada uma.";
        }
        else
        {
            var linhas = jobs.Select(j =>
            {
                var papel = string.IsNullOrWhiteSpace(j.Profile.PaperSource) ? "" : " · " + j.Profile.PaperSource;
                var driver = j.Target.HasDriver ? " · driver" : "";
                return $"●  {j.Profile.PrinterName}: {j.Profile.Copies} cópia(s){papel} · {ComoSai(j.Profile)}{driver}";
            });
            // a máquina mais carregada dita o tempo: em paralelo, o trabalho acaba quando a última sair
            var mais = jobs.Max(j => j.Profile.Copies);
            // Printers run in parallel, so the time follows the busiest one; 10 copies as 6 and 4
            // finish after about 6.
            var tempo = jobs.Count == 1 ? "" : $"\nSaem ao mesmo tempo: a máquina mais carregada faz {mais}, e não as {total}.";
            Lbl_CopySummary.Text = $"{total} cópia(s) em {jobs.Count} impressora(s):\n" + string.Join("\n", linhas) + tempo;
        }

        var avisos = CopyPlanner.Problems(anchor.Settings);
        if (avisos.Count > 0)
        {
            Lbl_CopyWarn.Text = string.Join("\n", avisos);
            Lbl_CopyWarn.Visibility = Visibility.Visible;
        }

        AtualizarSeloDaAba();
    }

    private static string ComoSai(PrintProfile p)
    {
        var frente = p.Duplex == System.Drawing.Printing.Duplex.Simplex ? "só frente" : "frente e verso";
        var cor = p.ColorMode == ColorMode.Grayscale ? "P&B" : "colorido";
        return frente + ", " + cor;
    }

    /// As cópias repartidas entram na mesma folha do resumo, com a contagem de cada máquina —
    /// para o operador confirmar antes de a peça rodar.
    private static void AdicionarCopias(ConfirmPrintRequest req, IEnumerable<DocumentItem> queue)
    {
        foreach (var i in queue.Where(i => CopyPlanner.IsSplit(i.Settings)))
        {
            var jobs = CopyPlanner.Expand(i.Settings);
            var linhas = jobs.Select(j => $"{j.Profile.Copies} cópia(s) → {j.Profile.PrinterName} ({ComoSai(j.Profile)})" +
                                          (j.Target.HasDriver ? " (driver)" : ""));
            req.Details.Add("Cópias divididas: " + i.FileName + ":  " + string.Join("  ·  ", linhas));
        }
    }
}
