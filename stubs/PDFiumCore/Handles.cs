// Stand-in for the NuGet package PDFiumCore (not served by any registry here): the wrappers of the
// native pdfium handles, each holding its pointer in __Instance as the package's wrappers do.
namespace PDFiumCore;

public abstract class PdfiumHandle
{
    public IntPtr __Instance { get; protected init; }
}

public sealed class FpdfDocumentT : PdfiumHandle
{
    internal static FpdfDocumentT? De(IntPtr p) => p == IntPtr.Zero ? null : new() { __Instance = p };
}

public sealed class FpdfPageT : PdfiumHandle
{
    internal static FpdfPageT? De(IntPtr p) => p == IntPtr.Zero ? null : new() { __Instance = p };
}

public sealed class FpdfBitmapT : PdfiumHandle
{
    internal static FpdfBitmapT? De(IntPtr p) => p == IntPtr.Zero ? null : new() { __Instance = p };
}
