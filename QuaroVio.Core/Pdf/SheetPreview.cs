using QuaroVio.Core.Models;

namespace QuaroVio.Core.Pdf;

/// <summary>
/// Uma face da prévia: a imagem (PNG), onde ela está na sequência das faces e das folhas, o rótulo
/// da navegação ("Folha 2 de 5 (verso)") e a legenda, que avisa a escala quando a página não sai
/// em 100 %.
/// </summary>
public sealed record SheetPreview(
    byte[] Png, int SideIndex, int SideCount, int SheetNumber, int SheetCount, bool IsBack, bool Duplex,
    bool Landscape, SheetKind Kind, string NavLabel, string Legenda, int? Escala)
{
    public string Caption => Escala is int e && e != 100
        ? string.Join(" · ", new[] { Legenda, $"escala {e}%" }.Where(s => s.Length > 0))
        : Legenda;
}
