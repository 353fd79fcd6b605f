/*
 * Holds one entry as an immutable record with a name, two counts and a flag.
 */
namespace QuaroVio.App;

/// <summary>
/// Equality compares all four values, so entries with the same values are equal.
/// </summary>
public sealed record ArquivoParaOrdem(string Nome, int Folhas, int Ordem, bool Marcado);
