using System.Collections.Concurrent;
using System.Drawing.Printing;

using System.Runtime.CompilerServices;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using QuaroVio.Core;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Production;
using QuaroVio.Core.Reporting;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Todos os documentos do pedido escolhendo a mesma forma de cor, em todos
    /// os ramos. Faz um jeito comum, que é mandar um pedido inteiro em preto
    /// para uma impressora monocromática ou colorido para a gráfica, valer sem
    /// tocar documento por documento.
    ///
    /// Sem documentos abertos, não muda nada: a escolha viraria default de um
    /// formulário vazio e "preto" empurraria tudo para um lote só em preto.
    /// </summary>
    private void CorDoPedido(ColorMode cor)
    {
        if (_items.Count == 0)
        {
            Lbl_Progress.Text = Idioma.T(
                "Abra os documentos que serão impressos antes de escolher a cor.");
            return;
        }
        ApplyToSelected(i => { i.Settings.ColorMode = cor; i.Resolver(Pendencia.Cor); });
        Lbl_Progress.Text = cor == ColorMode.Grayscale
            ? Idioma.T("O pedido inteiro foi enviado em preto e branco.")
            : Idioma.T("O pedido inteiro foi enviado em cor.");
    }

    /// <summary>
    /// Verdadeiro quando o documento segue a mesma escolha de produção; sem
    /// escolha própria, vale a do grupo do item de referência.
    /// </summary>
    private static bool MesmaProducao(DocumentItem i, DocumentItem item, ProductionChoice minha)
    {
        // Compares by reference, so two choices with equal contents but different instances do not
        // count as the same production.
        return ReferenceEquals(i.Production ?? item.Group.Production, minha);
    }

    /// <summary>
    /// Tira um trecho da divisão. Sem trechos, os documentos voltam a sair
    /// inteiros e a divisão é remontada.
    /// </summary>
    private void RemoverTrecho(int indice)
    {
        List<PrintSegment> trechos = SegmentosDaAncora();
        // An index beyond the list only skips the removal; an empty list is still handled below.
        if (indice < trechos.Count)
        {
            trechos.RemoveAt(indice);
        }
        if (trechos.Count == 0)
        {
            // With no segments left, the division and its preset are cleared, so the documents
            // print whole again.
            ApplyToSelected(i =>
            {
                i.Settings.Segments = null;
                i.Settings.AppliedPreset = "";
            }, false);
            MontarDivisaoUI();
            return;
        }
        AplicarSegmentos(trechos, true);
    }

    private static void AdicionarCampoDoTrecho(Grid grade, string rotulo, FrameworkElement controle, int linha, int coluna)
    {
        StackPanel campo = new() { Margin = new Thickness(0, linha == 0 ? 0 : 6, 0, 0) };
        campo.Children.Add(new TextBlock
        {
            Text = rotulo,
            FontSize = 11,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 2)
        });
        campo.Children.Add(controle);
        Grid.SetRow(campo, linha);
        Grid.SetColumn(campo, coluna);
        grade.Children.Add(campo);
    }

    /// <summary>
    /// Grava o intervalo de páginas digitado. Trechos automáticos não são
    /// editados à mão.
    /// </summary>
    private void ConfirmarPaginasDoTrecho(int indice, PrintSegment seg, TextBox paginas)
    {
        // Events fired while the division is being rebuilt are ignored, as are automatic segments,
        // which are not edited by hand.
        if (_montandoDivisao || seg.Auto != default)
        {
            return;
        }
        List<PrintSegment> trechos = SegmentosDaAncora();
        // The index can be stale after a removal; the range is also left alone when the trimmed
        // text has not changed, so no rebuild happens.
        if (indice >= trechos.Count || trechos[indice].PageRange == paginas.Text.Trim())
        {
            return;
        }
        trechos[indice].PageRange = paginas.Text.Trim();
        AplicarSegmentos(trechos, false);
    }

    private void PaginasDoTrecho_Tecla(System.Windows.Input.KeyEventArgs e, int indice, PrintSegment seg, TextBox paginas)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            ConfirmarPaginasDoTrecho(indice, seg, paginas);
        }
    }

    /// <summary>
    /// Troca a impressora do trecho. Os ajustes de driver eram da máquina
    /// anterior e são descartados; a escolha vira a impressora padrão da
    /// divisão para a cor do trecho.
    /// </summary>
    private void TrocarImpressoraDoTrecho(int indice, ComboBox impressora, DocumentItem anchor)
    {
        if (_montandoDivisao || impressora.SelectedItem is not string nova)
        {
            return;
        }
        List<PrintSegment> trechos = SegmentosDaAncora();
        if (indice >= trechos.Count)
        {
            return;
        }
        // Choosing the printer the segment already resolves to, compared case-insensitively,
        // changes nothing and keeps the driver settings.
        if (string.Equals(ImpressoraDo(trechos[indice], anchor), nova, StringComparison.CurrentCultureIgnoreCase))
        {
            return;
        }
        // Read before the printer name changes, because ImpressoraDo would otherwise resolve to
        // the new printer and the message about discarded settings would never appear.
        bool tinhaDriver = trechos[indice].DriverServePara(ImpressoraDo(trechos[indice], anchor));
        trechos[indice].PrinterName = nova;
        // The paper source and driver settings belonged to the previous printer, so they are
        // cleared along with the name change.
        trechos[indice].PaperSource = "";
        trechos[indice].LimparDriver();
        // The new printer becomes the default for the segment's colour, so later divisions in that
        // colour start from it.
        if (trechos[indice].ColorMode == ColorMode.Grayscale)
        {
            _settings.SplitMonoPrinter = nova;
        }
        else
        {
            _settings.SplitColorPrinter = nova;
        }
        AplicarSegmentos(trechos, true);
        if (tinhaDriver)
        {
            Lbl_Progress.Text = "Os ajustes do driver deste trecho foram descartados: eles eram da máquina anterior.";
        }
    }

    private void TrocarCorDoTrecho(int indice, ComboBox corCombo)
    {
        if (_montandoDivisao || corCombo.SelectedItem is not ComboItem<ColorMode> escolhida)
        {
            return;
        }
        List<PrintSegment> trechos = SegmentosDaAncora();
        if (indice >= trechos.Count)
        {
            return;
        }
        trechos[indice].ColorMode = escolhida.Value;
        AplicarSegmentos(trechos, false);
    }

    private void TrocarLadosDoTrecho(int indice, ComboBox ladoCombo)
    {
        if (_montandoDivisao || ladoCombo.SelectedItem is not ComboItem<Duplex> escolhido)
        {
            return;
        }
        List<PrintSegment> trechos = SegmentosDaAncora();
        if (indice >= trechos.Count)
        {
            return;
        }
        trechos[indice].Duplex = escolhido.Value;
        AplicarSegmentos(trechos, false);
    }

    private static void SomarJob(Dictionary<string, (int Jobs, int Folhas)> mapa, string? impressora, int folhas)
    {
        // A null printer is grouped under the empty key, which stands for the default printer.
        string chave = impressora ?? "";
        // A missing key leaves the tuple at (0, 0), so the first job starts the count at one.
        mapa.TryGetValue(chave, out (int Jobs, int Folhas) atual);
        mapa[chave] = (atual.Jobs + 1, atual.Folhas + folhas);
    }

    private int FolhasDoJob(DocumentItem item, SegmentJob j)
    {
        return CostEstimator.EstimateWith(item, j.Profile, _settings.CostTable).PhysicalSheets;
    }

    private void MostrarProgresso(PrintProgress p, string sufixo)
    {
        Lbl_Progress.Text = $"[{p.DocumentIndex}/{p.DocumentCount}] {p.FileName} - {p.Message}{sufixo}";
        // Guards against a zero document count; with DocumentCount 4, each document takes 25
        // points of the bar.
        double porDocumento = 100d / Math.Max(1, p.DocumentCount);
        // With no sheet total the document counts as just started, which avoids dividing by zero.
        double dentroDoDocumento = p.SheetTotal > 0 ? (double)p.SheetDone / p.SheetTotal : 0d;
        // Document 3 of 4 with 5 of 10 sheets done gives 2 × 25 + 0.5 × 25 = 62.5; the cap keeps
        // an index past the count from overflowing the bar.
        Bar_Progress.Value = Math.Min(100d, (p.DocumentIndex - 1) * porDocumento + dentroDoDocumento * porDocumento);
    }

    private MenuItem ItemDeIdioma(string codigo, string texto, string atual)
    {
        MenuItem item = new()
        {
            Header = texto,
            IsCheckable = false,
            IsChecked = codigo == atual,
            FontWeight = codigo == atual ? FontWeights.SemiBold : FontWeights.Normal
        };
        item.Click += (_, _) => TrocarIdioma(codigo);
        return item;
    }

    /// <summary>
    /// Páginas coloridas de um job; um job em preto não tem nenhuma.
    /// </summary>
    private static int PaginasColoridas(SegmentJob j, HashSet<int> comCor)
    {
        if (j.Profile.ColorMode != ColorMode.Grayscale)
        {
            // Only pages marked as colour count; a job with 10 pages, 3 of them in the colour set,
            // gives 3.
            return j.Pages.Count(comCor.Contains);
        }
        return 0;
    }

    private static int PaginasColoridasImpressas(SegmentJob j, HashSet<int> comCor)
    {
        // Colour pages are multiplied by the copies; 3 colour pages with 2 copies count as 6
        // printed.
        return PaginasColoridas(j, comCor) * CopiasDoTrabalho(j);
    }

    // _atualizandoAndamento garante no máximo uma leitura em paralelo.
    private async Task AtualizarAndamentoAsync()
    {
        if (_atualizandoAndamento)
        {
            return;
        }
        _atualizandoAndamento = true;
        // The read time is recorded before the await, so it marks when the read started rather
        // than when it finished.
        _andamentoLidoEm = DateTime.UtcNow;
        try
        {
            VistaDoAndamento vista = await Task.Run(_andamento.Atualizar);
            MostrarAndamento(vista);
            // The timer stops only when nothing is active and the progress window is closed;
            // otherwise polling continues.
            if (!vista.Ativo && _janelaAndamento == null)
            {
                _timerAndamento?.Stop();
            }
        }
        catch
        {
        }
        finally
        {
            _atualizandoAndamento = false;
        }
    }

    /// <summary>
    /// Confere na fila o que a impressora disse dos jobs acompanhados, guarda
    /// as confirmações no relatório e as envia. Uma conferência por vez.
    /// </summary>
    private async Task ConferirFilaAsync()
    {
        if (_conferindo)
        {
            return;
        }
        // The field is copied to a local first, so the whole check uses a single instance even if
        // the field is replaced during the await.
        ConferenciaDaFila? conferencia = _conferencia;
        if (conferencia == null || conferencia.Acompanhando <= 0)
        {
            return;
        }
        _conferindo = true;
        try
        {
            List<ResultadoDaFila> chegaram = await Task.Run(conferencia.Conferir);
            // When no results arrived, the report is neither touched nor sent.
            if (chegaram.Count == 0)
            {
                return;
            }
            RelatorioDeImpressoes.GuardarConfirmacoes(chegaram.Select(p => new ConfirmacaoDeImpressao
            {
                Uid = p.Uid,
                Confirmacao = p.Confirmacao,
                Quando = p.Quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Motivo = p.Motivo
            }));
            // The send is not awaited, so this check ends without waiting for the network; its
            // failures do not reach this catch.
            _ = EnviarImpressoesAsync();
        }
        catch
        {
        }
        finally
        {
            // Cleared in finally, so an exception never leaves the check permanently blocked.
            _conferindo = false;
        }
    }
}
