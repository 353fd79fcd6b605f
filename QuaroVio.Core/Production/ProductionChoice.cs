namespace QuaroVio.Core.Production;

/// <summary>A escolha de produção (materiais e acabamentos) de um pedido ou de um arquivo.</summary>
public sealed class ProductionChoice
{
    /// <summary>O operador mexeu nesta escolha; sem isso, o pedido segue a ficha.</summary>
    public bool Tocado { get; set; }

    /// <summary>Os itens do catálogo marcados (ou desmarcados) nesta escolha.</summary>
    public List<ProductionPick> Picks { get; set; } = [];

    public string? Notes { get; set; }

    /// <summary>A marcação do item do catálogo com esse nome, ou null.</summary>
    public ProductionPick? De(string nome) =>
        Picks.FirstOrDefault(p => string.Equals(p.Name, nome, StringComparison.CurrentCultureIgnoreCase));
}

/// <summary>Um item do catálogo na escolha: marcado ou não, com a quantidade que o operador deu (null = a que o catálogo mede).</summary>
public sealed class ProductionPick
{
    public string Name { get; set; } = "";
    public bool Chosen { get; set; }
    public int? Quantity { get; set; }
}
