using QuaroVio.Core.Instructions;
using QuaroVio.Core.Production;

namespace QuaroVio.Core.Models;

/// <summary>Uma pasta de pedido na lista: título, pasta, ficha e a ordem de produção.</summary>
public sealed class OrderGroup
{
    public OrderGroup(string title, string folder, OrderSheet? sheet)
    {
        Title = title;
        Folder = folder;
        Sheet = sheet;
    }

    public string Title { get; set; }
    public string Folder { get; }
    public OrderSheet? Sheet { get; }
    public ProductionChoice Production { get; set; } = new();
}

/// <summary>Uma parte de um pedido (ex.: "Parte 2"); <see cref="Nenhuma"/> quando o arquivo não é de parte nenhuma.</summary>
public sealed class OrderPart
{
    public static readonly OrderPart Nenhuma = new(0, "", "", null);

    public OrderPart(int number, string title, string folder, OrderSheet? sheet)
    {
        Number = number;
        Title = title;
        Folder = folder;
        Sheet = sheet;
    }

    public int Number { get; }
    public string Title { get; }
    public string Folder { get; }
    public OrderSheet? Sheet { get; }
}
