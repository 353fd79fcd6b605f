/*
 * Keeps a list of spooler jobs for each document item behind a single lock, so registering,
 * reading and forgetting can run from different threads. Registrado fires after each registration.
 */
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

public sealed class SpoolTracker
{
    private readonly object _trava = new();
    private readonly Dictionary<DocumentItem, List<SpoolJob>> _porItem = [];

    public event Action<DocumentItem, SpoolJob>? Registrado;

    public void Registrar(DocumentItem item, SpoolJob job)
    {
        lock (_trava)
        {
            if (!_porItem.TryGetValue(item, out var lista))
                _porItem[item] = lista = [];
            lista.Add(job);
        }
        // Handlers run after the lock is released, and their exceptions are swallowed so the
        // registration still stands.
        try { Registrado?.Invoke(item, job); } catch { }
    }

    public List<SpoolJob> Do(DocumentItem item)
    {
        // Returns a copy, so the caller can enumerate it while other threads keep registering
        // jobs.
        lock (_trava)
            return _porItem.TryGetValue(item, out var lista) ? new List<SpoolJob>(lista) : [];
    }

    public int Quantos(DocumentItem item)
    {
        lock (_trava)
            return _porItem.TryGetValue(item, out var lista) ? lista.Count : 0;
    }

    public void Esquecer(DocumentItem item)
    {
        lock (_trava) _porItem.Remove(item);
    }

    public void Limpar()
    {
        lock (_trava) _porItem.Clear();
    }
}
