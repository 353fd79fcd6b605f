namespace QuaroVio.Core.Printing;

/// <summary>
/// Uma leitura da impressora: o contador, se ele está em folhas, o problema informado e se
/// a impressora está imprimindo ou parada.
/// </summary>
public sealed record LeituraDaImpressora(
    long? Contador,
    bool EmFolhas,
    string Problema,
    bool Imprimindo,
    bool Parada);
