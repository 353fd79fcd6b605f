namespace QuaroVio.Core.Pdf;

/// <summary>Abre documentos para ler as páginas e desenhá-las.</summary>
public interface IPdfRenderer : IDisposable
{
    IPdfDocument Open(string path, string? password = null);
}
