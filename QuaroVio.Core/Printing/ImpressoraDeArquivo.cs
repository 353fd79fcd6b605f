namespace QuaroVio.Core.Printing;

/// <summary>
/// Estado do trabalho de um arquivo na impressora: o que falta, o que já saiu
/// e — no caso de um erro — o motivo em palavras.
/// </summary>
public sealed record VistaDoArquivo(
    string Nome,
    int Copias,                        // cópias pedidas para este arquivo
    EstadoDoArquivo Estado,
    int CopiasFeitas,                  // cópias que já saíram
    int? CopiasFaltam,
    long? Faltam,
    DateTime? SaiuEm,
    string Motivo,                     // em palavras
    bool Atual,                        // é o que a impressora está processando agora
    long Total);

/// <summary>
/// O estado de uma impressora do posto: a impressora responde, tem erro, e o
/// que ainda está a caminho ou parado na fila.
/// </summary>
public sealed record VistaDaImpressora(
    string Nome,
    TipoDeLigacao Tipo,
    string Endereco,
    bool Wsd,
    long? Contador,                    // contador da impressora, se houver
    bool EmFolhas,                     // o contador acima já está medido em folhas
    string Problema,
    IReadOnlyList<VistaDoArquivo> Arquivos)
{
    /// <summary>
    /// Active while any file is in progress or waiting; a printer with no files, or with only
    /// finished or failed ones, is inactive.
    /// </summary>
    public bool Ativa => Arquivos.Any(a => a.Estado is EstadoDoArquivo.Imprimindo or EstadoDoArquivo.NaFila);
}
