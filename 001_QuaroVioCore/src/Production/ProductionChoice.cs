namespace QuaroVio.Core.Production;

/// <summary>A escolha de produção (materiais e acabamentos) de um pedido ou de um arquivo.</summary>
public sealed class ProductionChoice
{
}
