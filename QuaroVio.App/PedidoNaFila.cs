using System.Collections.Generic;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
namespace QuaroVio.App;
// Um pedido que está na fila: o que o cliente vê como um item ("Cartão de visita em 4 impressoras").
public sealed class PedidoNaFila
{
    // O pedido como o cliente vê: o título ("3 documentos" ou o nome do arquivo) e, em segunda
    // linha, de onde veio e há quanto tempo.
    public string Titulo { get; init; } = "";
    /// <summary>
    /// The second line of the item, under the title.
    /// </summary>
    public string Detalhe { get; init; } = "";
    // Os arquivos do pedido.
    public List<DocumentItem> Itens { get; init; } = new();
    // Quantos pedaços do pedido já estão no spooler.
    public int NoSpooler { get; init; }
    // Pedido que está passando pela impressora agora.
    public bool Imprimindo { get; init; }
    // Marca do lote "Imprimir selecionados".
    public bool Marcado { get; set; }
}
