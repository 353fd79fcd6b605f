using QuaroVio.Core.Models;
using QuaroVio.Core.Production;

namespace QuaroVio.Core.Cover;

/// <summary>Um arquivo como a ordem de produção o vê: o que saiu (ou vai sair), de que pedido e com que
/// configuração.</summary>
public sealed record ReceiptItem
{
    public string FileName { get; init; } = "";
    public int Sheets { get; init; }
    public int Copies { get; init; } = 1;
    public bool Ok { get; init; } = true;
    public string? Error { get; init; }
    public string? PrinterName { get; init; }
    /// <summary>As impressoras da divisão das cópias, quando o arquivo sai em mais de uma.</summary>
    public IReadOnlyList<string> Printers { get; init; } = [];
    public string? PaperName { get; init; }
    public IReadOnlyList<Facet> Facets { get; init; } = [];

    public string? OrderNumber { get; init; }
    public string? CustomerName { get; init; }
    public string? GroupTitle { get; init; }
    /// <summary>O pedido do arquivo (o mesmo objeto para os arquivos do mesmo pedido; null = arquivo avulso).</summary>
    public object? GroupKey { get; init; }
    public ProductionChoice? Choice { get; init; }
    /// <summary>O que a ficha do pedido pede (acabamento, observações), para o palpite do catálogo.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}

/// <summary>Uma linha de arquivo na ordem: folhas, cópias, se saiu e o que ele tem de diferente do comum.</summary>
public sealed record ReceiptLine(string FileName, int Sheets, int Copies, bool Ok, string? Error, string Differences);

/// <summary>Um campo da configuração comum; quieto sai em letra mais fraca.</summary>
public sealed record ReceiptField(string Label, string Value, bool Quiet);

/// <summary>Tudo o que vai numa folha da ordem de produção.</summary>
public sealed class ReceiptData(
    string? printerName, string? orderNumber, string? customerName, IReadOnlyList<ReceiptLine> lines, OrderReceiptMode mode)
{
    public string? PrinterName { get; } = printerName;
    public string? OrderNumber { get; } = orderNumber;
    public string? CustomerName { get; } = customerName;
    public IReadOnlyList<ReceiptLine> Lines { get; } = lines;
    public OrderReceiptMode Mode { get; } = mode;

    public DateTime When { get; init; }
    public string UserName { get; init; } = "";
    /// <summary>A ordem é a prevista (antes da impressão), não a do que já saiu.</summary>
    public bool Previsto { get; init; }
    public IReadOnlyList<ReceiptField> Config { get; init; } = [];
    public IReadOnlyList<ProductionLine> Materials { get; init; } = [];
    public IReadOnlyList<string> Finishing { get; init; } = [];
    public string Notes { get; init; } = "";
    /// <summary>"Ordem 1 de 2" quando o pedido sai em várias ordens.</summary>
    public string Label { get; init; } = "";
    public int Machines { get; init; }
}
