using QuaroVio.Core.Costing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Preflight;

namespace QuaroVio.Core;

/// <summary>
/// Lê um arquivo da lista: as páginas, quais têm cor, o preflight contra a configuração dele e a
/// estimativa de folhas e custo.
/// </summary>
public sealed class DocumentPreparer
{
    private readonly IPdfRenderer _renderer;
    private readonly ColorAnalyzer _cores;

    public CostTable CostTable { get; set; } = new();
    public PreflightOptions PreflightOptions { get; set; } = new();
    /// <summary>Procura as páginas coloridas ao ler o arquivo (sem isso, todas ficam BlackWhite: não analisadas).</summary>
    public bool AnalyzeColor { get; set; } = true;

    public DocumentPreparer(IPdfRenderer renderer, ColorAnalyzer? cores)
    {
        _renderer = renderer;
        _cores = cores ?? new ColorAnalyzer();
    }

    /// <summary>
    /// Preenche o arquivo a partir do disco. Um arquivo que não abre fica em erro com a mensagem do
    /// motivo; cancelado, volta a esperar e o cancelamento sobe para quem chamou.
    /// </summary>
    public void Prepare(DocumentItem item, CancellationToken ct = default)
    {
        item.Status = ItemStatus.Processing;
        try
        {
            using var doc = _renderer.Open(item.FilePath, item.Password);
            var paginas = doc.Pages.ToList();
            if (AnalyzeColor) _cores.Analyze(doc, paginas, ct);
            item.Pages = paginas;
            // Sem páginas, o preflight dá o SEM_PAGINAS; o Reestimate pararia antes dele.
            if (paginas.Count == 0) PreflightChecker.Check(item, PreflightOptions);
        }
        catch (OperationCanceledException)
        {
            item.Status = ItemStatus.Awaiting;
            throw;
        }
        catch (Exception ex)
        {
            item.Status = ItemStatus.Error;
            item.Message = ex.Message;
            return;
        }
        Reestimate(item);
    }

    /// <summary>Refaz o preflight e a estimativa depois que a configuração do arquivo mudou.</summary>
    public void Reestimate(DocumentItem item)
    {
        // Arquivo ainda não lido (ou que não abriu): não há páginas para conferir nem contar.
        if (item.PageCount == 0) return;
        PreflightChecker.Check(item, PreflightOptions);
        var custo = CostEstimator.Estimate(item, CostTable);
        item.CostEstimated = custo.Total;
        item.SheetsEstimated = custo.PhysicalSheets;
    }
}
