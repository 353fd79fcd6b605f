namespace QuaroVio.Core.Updating;

/// <summary>
/// Uma versão nova lida do <see cref="UpdateFeed"/>: o número, se é obrigatória, as notas na
/// língua da pessoa e o instalador com o tamanho e o <c>sha256</c> que ele deve ter.
/// </summary>
public sealed record UpdateInfo(Version Versao, bool Obrigatoria, string? Notas, Uri Instalador, string? Sha256, long? Tamanho);
