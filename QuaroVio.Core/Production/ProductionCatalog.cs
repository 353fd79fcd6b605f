using System.Globalization;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Production;

/// <summary>O catálogo de produção: materiais e acabamentos que a ordem de produção oferece.</summary>
public sealed class ProductionCatalog
{
    public List<ProductionItem> Items { get; set; } = [];

    /// <summary>O catálogo que vem com o programa, enquanto a gráfica não cadastra o seu.</summary>
    public static ProductionCatalog Padrao() => new()
    {
        Items =
        [
            new() { Name = "Espiral", Kind = ProductionKind.Material, Unit = "espiral", Por = ProductionMeasure.Volume },
            new() { Name = "Capa de acetato", Kind = ProductionKind.Material, Unit = "capa", Por = ProductionMeasure.Volume },
            new() { Name = "Contracapa", Kind = ProductionKind.Material, Unit = "contracapa", Por = ProductionMeasure.Volume },
            new() { Name = "Plastificação", Kind = ProductionKind.Acabamento, Unit = "folha", Por = ProductionMeasure.Folha },
            new() { Name = "Laminação", Kind = ProductionKind.Acabamento, Unit = "folha", Por = ProductionMeasure.Folha },
            new() { Name = "Grampo", Kind = ProductionKind.Acabamento, Unit = "volume", Por = ProductionMeasure.Volume },
        ],
    };

    /// <summary>Os itens ligados desse tipo, na ordem do cadastro.</summary>
    public IEnumerable<ProductionItem> Ativos(ProductionKind kind) => Items.Where(i => i.Active && i.Kind == kind);

    /// <summary>O palpite pelo que o pedido pede: os itens ativos cujo nome aparece nas observações (sem
    /// distinguir maiúsculas nem acentos).</summary>
    public List<ProductionItem> Casar(ProductionKind kind, IEnumerable<string> notas)
    {
        var texto = string.Join("\n", notas);
        var comparar = CultureInfo.CurrentCulture.CompareInfo;
        return Ativos(kind)
            .Where(i => !string.IsNullOrWhiteSpace(i.Name) &&
                        comparar.IndexOf(texto, i.Name.Trim(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
            .ToList();
    }

    /// <summary>A linha do item na ordem: um por volume, um por folha ou um no pedido.</summary>
    public static ProductionLine Medir(ProductionItem item, int volumes, int folhas)
    {
        var quantidade = item.Por switch
        {
            ProductionMeasure.Volume => volumes,
            ProductionMeasure.Folha => folhas,
            _ => 1,
        };
        return new ProductionLine(item.Name, quantidade, Unidades.De(item.Unit).Para(quantidade));
    }
}

/// <summary>Pelo que o item do catálogo se mede na ordem.</summary>
public enum ProductionMeasure { Volume, Folha, Pedido }

/// <summary>Um material ou acabamento do catálogo.</summary>
public sealed class ProductionItem
{
    public string Name { get; set; } = "";
    public ProductionKind Kind { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>A unidade, no singular ("espiral", "folha").</summary>
    public string Unit { get; set; } = "unidade";
    public ProductionMeasure Por { get; set; }
}

/// <summary>Uma linha de material na ordem de produção: o nome, a quantidade, a unidade já no número certo e
/// um detalhe opcional.</summary>
public sealed record ProductionLine(string Name, int Quantity, string Unit, string? Detail = null);

/// <summary>Unidades de medida no singular e no plural: <c>Unidades.De("folha").Para(3)</c> dá "folhas".</summary>
public static class Unidades
{
    public static Unidade De(string nome)
    {
        var n = (nome ?? "").Trim();
        if (n.Length == 0) n = "unidade";
        // O plural do português nos casos das unidades de gráfica: folha → folhas, espiral → espirais,
        // par → pares; siglas e o que já termina em s ("m", "m²", "lápis") ficam como estão.
        var plural = n[^1] switch
        {
            'l' => n[..^1] + "is",
            'r' or 'z' => n + "es",
            _ when "aeiouáéíóúâêôãõ".Contains(char.ToLowerInvariant(n[^1])) => n + "s",
            _ => n,
        };
        return new Unidade(n, plural);
    }
}

public sealed record Unidade(string Singular, string Plural)
{
    public string Para(int quantidade) => quantidade == 1 ? Singular : Plural;
}
