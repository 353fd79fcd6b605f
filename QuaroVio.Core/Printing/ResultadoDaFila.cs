namespace QuaroVio.Core.Printing;

/// <summary>Como terminou o acompanhamento de um pedido na fila do Windows.</summary>
public sealed record ResultadoDaFila(
    string Uid,
    string Confirmacao,
    DateTime Quando,
    string Motivo);
