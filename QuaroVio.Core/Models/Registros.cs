namespace QuaroVio.Core.Models;

/// <summary>Um trecho de páginas de um arquivo, já com o perfil que vai à fila e as páginas que ele pega (base 0).</summary>
public sealed record SegmentJob(PrintSegment Segment, PrintProfile Profile, List<int> Pages);

/// <summary>Uma linha útil da divisão de cópias, com o perfil dela.</summary>
public sealed record CopyJob(CopyTarget Target, PrintProfile Profile);

/// <summary>Uma posição da folha: a página (base 0; -1 = vazia) e o giro dela em quartos de volta.</summary>
public sealed record Slot(int PageIndex, int RotateQuarters);

/// <summary>Um papel do catálogo da impressora.</summary>
public sealed record PaperInfo(string Name, int RawKind, int WidthHundredthsInch, int HeightHundredthsInch)
{
    public double WidthMm => WidthHundredthsInch * 25.4 / 100.0;
    public double HeightMm => HeightHundredthsInch * 25.4 / 100.0;
    /// <summary>O nome, como as caixas de papel mostram.</summary>
    public override string ToString() => Name;
}

/// <summary>Um achado do preflight.</summary>
public sealed record PreflightFinding(PreflightSeverity Severity, string Code, string Message);

/// <summary>Um grupo de tipos de arquivo (PDF, imagens, Office).</summary>
public sealed record GrupoDeArquivos(string Chave, string Nome, string Descricao, string[] Extensoes, bool Conversor, bool SempreLigado);
