using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

public partial class MainWindow
{
    // Supervisão da impressão: o que está sendo rodado agora. O operador escolhe de quais
    // pedidos desistir e pode apagar o que já chegou à fila do Windows.

    private List<PedidoNaFila> PedidosQuePodemParar()
    {
        // Only items still printing and not already given up on can be cancelled; items already
        // marked in _desistidos never show up twice.
        var oQueIa = _items.Where(i => EmImpressao(i) && !Desistiu(i)).ToList();
        var pedidos = new List<PedidoNaFila>();

        // Items are grouped by their Group, so a null Group gathers every loose file into one
        // order titled "Arquivos soltos" (or by the file name when there is only one).
        foreach (var grupo in oQueIa.GroupBy(i => i.Group))
        {
            var arquivos = grupo.ToList();
            // An order counts as already in the spooler if any one of its files has Printing
            // status, even while the rest still wait.
            var noSpooler = arquivos.Any(i => i.Status == ItemStatus.Printing);
            // Printer names are de-duplicated ignoring case, so "HP" and "hp" show once; blank
            // names are dropped.
            var impressoras = arquivos.Select(i => i.Settings.PrinterName)
                                      .Where(n => !string.IsNullOrWhiteSpace(n))
                                      .Distinct(StringComparer.CurrentCultureIgnoreCase)
                                      .ToList();

            var detalhe = new List<string> { arquivos.Count == 1 ? "1 arquivo" : $"{arquivos.Count} arquivos" };
            var paginas = arquivos.Sum(i => i.PageCount);
            if (paginas > 0) detalhe.Add($"{paginas} páginas");
            if (impressoras.Count > 0) detalhe.Add(string.Join(" · ", impressoras));

            pedidos.Add(new PedidoNaFila
            {
                Titulo = grupo.Key?.Title ?? (arquivos.Count == 1 ? arquivos[0].FileName : "Arquivos soltos"),
                Detalhe = string.Join("   ·   ", detalhe),
                Imprimindo = noSpooler,
                NoSpooler = arquivos.Sum(i => _rastro.Quantos(i)),
                Itens = arquivos,
                Marcado = noSpooler,   // o que já está nas mãos da máquina vem marcado
            });
        }

        // Orders already printing come first; the sort keeps the grouping order among equals.
        return pedidos.OrderByDescending(p => p.Imprimindo).ToList();
    }

    /// Marca os pedidos como desistidos, tira do spooler tudo o que der e anota o resultado.
    private void CancelarPedidos(List<PedidoNaFila> pedidos, bool limparSpooler)
    {
        // Distinct guards against the same file arriving through two orders, which would count it
        // twice and cancel its jobs twice.
        var alvos = pedidos.SelectMany(p => p.Itens).Distinct().ToList();
        if (alvos.Count == 0) return;

        // 1) Quem está sendo digerido agora para de ser despachado e vai morrer na fila.
        foreach (var a in alvos) _desistidos[a] = 1;

        // 2) O que ainda está na fila interna sai dela e fica como cancelado.
        var aParar = alvos.Where(i => i.Status == ItemStatus.Printing).ToList();
        // Cancelar returns the items that came out of the internal queue; the rest of alvos are
        // counted as stopped rather than removed.
        var paraVoltar = _fila.Cancelar(alvos, aParar);
        foreach (var i in paraVoltar)
        {
            i.Status = ItemStatus.Cancelled;
            i.Message = "Cancelado pelo operador";
        }

        // 3) Apaga do spooler os trabalhos rastreados de cada arquivo.
        var naoRemovidos = new List<string>();
        int limpos = 0;
        // Without spooler clearing, jobs already sent keep printing; only dispatch of new work
        // stops.
        if (limparSpooler)
        {
            foreach (var item in alvos)
                foreach (var job in _rastro.Do(item))
                {
                    // A null reason means the job was removed; each distinct failure reason is
                    // listed once.
                    var motivo = SpoolerJobs.Cancelar(job.Printer, job.JobId);
                    if (motivo == null) limpos++;
                    else if (!naoRemovidos.Contains(motivo)) naoRemovidos.Add(motivo);
                }
        }

        // 4) Registra a desistência no andamento de cada arquivo e esquece o rastro no spooler.
        if (limparSpooler)
            foreach (var a in alvos) AndamentoDesistiu(a, "cancelado");
        // The tracking is forgotten even when clearing was off or failed, so those jobs are no
        // longer counted in NoSpooler.
        foreach (var a in alvos) _rastro.Esquecer(a);

        // 5) Quem estava esperando a vez de emendar com o que acabou de morrer também não sai.
        var partesEsperando = _partesEsperando.RemoveAll(p => alvos.Contains(p.Item));

        RefreshPanelFacts();
        UpdateTotals();
        Grid_Documents.Items.Refresh();
        // alvos.Count - paraVoltar.Count gives the files that stop being sent; with 5 targets and
        // 2 taken from the queue, 3 are reported as stopped.
        Lbl_Progress.Text = Recado(pedidos.Count, paraVoltar.Count, alvos.Count - paraVoltar.Count,
                                   limpos, limparSpooler, partesEsperando);

        if (naoRemovidos.Count > 0)
        {
            // Only the first four failure reasons are shown so the dialog stays short.
            Aviso.Show(this,
                "A impressão foi cancelada, mas a fila do Windows não aceitou apagar tudo:\n\n  " +
                string.Join("\n  ", naoRemovidos.Take(4)) +
                "\n\nDá para apagar o que sobrou pelo painel de impressoras do Windows.",
                TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string Recado(int pedidos, int tirados, int parados, int apagados,
                                 bool limparSpooler, int partesEsperando)
    {
        var frases = new List<string> { pedidos == 1 ? "1 pedido cancelado" : $"{pedidos} pedidos cancelados" };
        if (parados > 0) frases.Add(parados == 1 ? "1 arquivo para de ser enviado" : $"{parados} arquivos param de ser enviados");
        if (tirados > 0) frases.Add(tirados == 1 ? "1 arquivo saiu da fila" : $"{tirados} arquivos saíram da fila");
        if (limparSpooler)
            frases.Add(apagados switch
            {
                0 => "nada havia chegado à fila do Windows",
                1 => "1 trabalho apagado da fila do Windows",
                _ => $"{apagados} trabalhos apagados da fila do Windows",
            });
        if (partesEsperando > 0) frases.Add(partesEsperando == 1 ? "1 parte que esperava a vez também não sai" : $"{partesEsperando} partes que esperavam a vez também não saem");
        return string.Join(". ", frases) + ".";
    }
}
