namespace QuaroVio.Core.Printing;

/// <summary>Quando sai a folha separadora.</summary>
public enum SeparatorWhen { AfterEachJob, BetweenCopies }

public enum SeparatorGrouping { Apart }

/// <summary>Onde um trabalho mandado ao Windows está na fila.</summary>
public enum EstadoNaFila { Desconhecido, NaFila, Imprimindo, Saiu, Apagado }

/// <summary>Onde um arquivo do andamento está.</summary>
public enum EstadoDoArquivo { NaFila, Imprimindo, Saiu, NaoSaiu }

/// <summary>Como a impressora está ligada a este computador.</summary>
public enum TipoDeLigacao { Rede, Usb, Outra }

/// <summary>Um trabalho entregue ao spooler do Windows.</summary>
public sealed record SpoolJob
{
    public string Printer { get; init; } = "";
    public int JobId { get; init; }
    public string DocumentName { get; init; } = "";
    /// <summary>Nome do arquivo que o trabalho imprime.</summary>
    public string Arquivo { get; init; } = "";
    public int Copias { get; init; } = 1;
    /// <summary>Faixa de páginas do trabalho ("" = o arquivo inteiro).</summary>
    public string? Trecho { get; init; }
    public int LadosPorCopia { get; init; }
    public int FolhasPorCopia { get; init; }
}
