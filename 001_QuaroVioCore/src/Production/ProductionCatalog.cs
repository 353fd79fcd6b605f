namespace QuaroVio.Core.Production;

/// <summary>O catálogo de produção: materiais e acabamentos que a ordem de produção oferece.</summary>
public sealed class ProductionCatalog
{
}
