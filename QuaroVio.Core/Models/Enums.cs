namespace QuaroVio.Core.Models;

public enum ColorMode { Color, Grayscale }

/// <summary>Como a página cabe na célula da folha.</summary>
public enum ScaleMode { FitToPage, ShrinkToFit, ActualSize, Custom }

public enum ImpositionMode { None, SaddleStitchBooklet }

/// <summary>Páginas por folha: o valor é o número de páginas.</summary>
public enum NUpLayout { One = 1, Two = 2, Four = 4, Six = 6, Nine = 9 }

public enum PageParity { All, OddOnly, EvenOnly }

/// <summary>Intenção de renderização do perfil ICC.</summary>
public enum IccIntent { Perceptual, Colorimetrica, Saturacao }

/// <summary>BlackWhite (o padrão) é a página que a análise de cor não viu; a análise dá Grayscale ou Color.</summary>
public enum PageColor { BlackWhite, Grayscale, Color }

/// <summary>Um trecho que escolhe as páginas sozinho, pela cor de cada uma.</summary>
public enum SegmentAuto { None, ComCor, SemCor }

public enum SheetKind { Content, Blank, Cover, Inserida, TextBlock, DocBlock }

/// <summary>Um passo da montagem: imprime páginas, ou puxa folhas já impressas de uma bandeja.</summary>
public enum TipoDoPasso { Imprimir, PuxarFolha }

public enum ItemStatus { Awaiting, Processing, Ready, NeedsInput, Warning, Error, Queued, Printing, Printed, Cancelled }

/// <summary>O que ainda falta o operador escolher num arquivo.</summary>
[Flags]
public enum Pendencia
{
    Nenhuma = 0,
    Lado = 1,
    Cor = 2,
    Copias = 4,
    Impressora = 8,
    Montagem = 16,
    ConfigPadrao = 32,
}

public enum OrderReceiptMode { PorArquivo, PorPedido }

public enum ProductionKind { Material, Acabamento }

public enum PreflightSeverity { Info, Warning, Blocking }
