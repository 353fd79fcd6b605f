using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Fila da máquina: lotes na ordem em que foram criados, e o registro de quais itens já
/// estão comprometidos com algum lote ainda não concluído.
/// </summary>
public sealed class PrintQueue
{
    /// <summary>
    /// An item belongs here from Enfileirar until Concluir, Esvaziar or Cancelar, even after
    /// Proximo has taken its batch out of _lotes.
    /// </summary>
    private readonly HashSet<DocumentItem> _comprometidos = new();
    private readonly Queue<List<DocumentItem>> _lotes = new();

    public bool Contains(DocumentItem item) => _comprometidos.Contains(item);

    /// <summary>Lotes e arquivos ainda não despachados – o que a janela informa.</summary>
    public int LotesEsperando => _lotes.Count;
    public int ArquivosEsperando => _lotes.Sum(static l => l.Count);
    /// <summary>
    /// Empty only when no batch is waiting and no batch that was handed out is still waiting on
    /// Concluir.
    /// </summary>
    public bool Vazia => _comprometidos.Count == 0 && _lotes.Count == 0;

    /// <summary>Entra um lote na fila. Itens já comprometidos com outro lote ficam de fora.</summary>
    public List<DocumentItem> Enfileirar(IEnumerable<DocumentItem> pedidos)
    {
        var lote = new List<DocumentItem>();
        foreach (var pedido in pedidos)
        {
            // Add returns false for an item already committed, so duplicates, even within the same
            // request, go in only once.
            if (_comprometidos.Add(pedido))
            {
                lote.Add(pedido);
            }
        }

        // A batch where every item was already committed is never queued; the caller gets an empty
        // list.
        if (lote.Count > 0)
        {
            _lotes.Enqueue(lote);
        }

        return lote;
    }

    /// <summary>
    /// Items stay committed after this call; the caller must call Concluir when the batch is
    /// finished.
    /// </summary>
    public List<DocumentItem>? Proximo() => _lotes.Count > 0 ? _lotes.Dequeue() : null;

    /// <summary>
    /// O lote acabou: seus itens deixam de estar comprometidos e podem entrar na fila de novo.
    /// </summary>
    public void Concluir(IEnumerable<DocumentItem> lote)
    {
        foreach (var item in lote)
        {
            _comprometidos.Remove(item);
        }
    }

    /// <summary>Tira da fila e devolve tudo que ainda não foi despachado – o desligar.</summary>
    public List<DocumentItem> Esvaziar()
    {
        var esvaziados = new List<DocumentItem>();
        while (_lotes.Count > 0)
        {
            foreach (var item in _lotes.Dequeue())
            {
                _comprometidos.Remove(item);
                esvaziados.Add(item);
            }
        }

        return esvaziados;
    }

    /// <summary>
    /// Cancela os pedidos dados que ainda esperam na fila; os demais itens seguem nos seus lotes.
    /// </summary>
    /// <remarks>
    /// O que está sendo impresso agora não é cancelado.
    /// </remarks>
    public List<DocumentItem> Cancelar(
        IEnumerable<DocumentItem> pedidos,
        IEnumerable<DocumentItem> imprimindoAgora)
    {
        // Items not in the queue are ignored; cancelling something that is not waiting returns an
        // empty list.
        var alvo = new HashSet<DocumentItem>(pedidos);
        var preso = new HashSet<DocumentItem>(imprimindoAgora);
        var cancelados = new List<DocumentItem>();
        var lotesRestantes = new List<List<DocumentItem>>();

        while (_lotes.Count > 0)
        {
            var lote = _lotes.Dequeue();
            var sobra = new List<DocumentItem>();
            foreach (var item in lote)
            {
                if (alvo.Contains(item) && !preso.Contains(item))
                {
                    _comprometidos.Remove(item);
                    cancelados.Add(item);
                }
                else
                {
                    sobra.Add(item);
                }
            }

            // Batches left empty are dropped, and the rest are queued again in their original
            // order.
            if (sobra.Count > 0)
            {
                lotesRestantes.Add(sobra);
            }
        }

        foreach (var restante in lotesRestantes)
        {
            _lotes.Enqueue(restante);
        }

        return cancelados;
    }

    public void Limpar()
    {
        _lotes.Clear();
        _comprometidos.Clear();
    }
}
