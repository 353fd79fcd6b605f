namespace QuaroVio.Core.Printing;

/// <summary>O andamento lido num instante: as impressoras com os seus arquivos, e as contas feitas sobre todos eles.</summary>
public sealed record VistaDoAndamento(
    DateTime Lido,
    IReadOnlyList<VistaDaImpressora> Impressoras)
{
    /// <summary>
    /// Recomputed from Impressoras on every read, so each count below walks every file again and
    /// always reflects the list as it stands now.
    /// </summary>
    private IEnumerable<VistaDoArquivo> Todos => Impressoras.SelectMany(i => i.Arquivos);
    public int Arquivos => Todos.Count();
    public int JaSairam => Todos.Count(a => a.Estado == EstadoDoArquivo.Saiu);
    /// <summary>Cópias que faltam ainda, em todos os arquivos; o arquivo que não sabe o número conta como 0.</summary>
    public int CopiasFaltam => Todos.Sum(a => a.CopiasFaltam ?? 0);
    /// <summary>
    /// A file whose remaining pages are unknown counts as 0, so this is a lower bound.
    /// </summary>
    public long PaginasFaltam => Todos.Sum(a => a.Faltam ?? 0);
    /// <summary>
    /// False when there are no printers.
    /// </summary>
    public bool Ativo => Impressoras.Any(i => i.Ativa);
    /// <summary>A primeira impressora ativa que relata um problema, se houver.</summary>
    public VistaDaImpressora? Parada => Impressoras.FirstOrDefault(i => i.Ativa && i.Problema.Length > 0);
}
