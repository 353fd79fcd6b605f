// Stand-in for the NuGet package PDFiumCore (not served by any registry here): the fpdfview
// functions that QuaroVio.Core calls, each a P/Invoke into the native pdfium library that the
// packages bblanchon.PDFium.Linux and bblanchon.PDFium.Win32 ship.
using System.Runtime.InteropServices;

namespace PDFiumCore;

public static class fpdfview
{
    private const string Lib = "pdfium";

    [DllImport(Lib, EntryPoint = "FPDF_InitLibrary")]
    public static extern void FPDF_InitLibrary();

    [DllImport(Lib, EntryPoint = "FPDF_DestroyLibrary")]
    public static extern void FPDF_DestroyLibrary();

    [DllImport(Lib, EntryPoint = "FPDF_LoadDocument")]
    private static extern IntPtr LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

    public static FpdfDocumentT? FPDF_LoadDocument(string path, string password)
        => FpdfDocumentT.De(LoadDocument(path, password));

    [DllImport(Lib, EntryPoint = "FPDF_GetLastError")]
    private static extern uint GetLastError();

    public static ulong FPDF_GetLastError() => GetLastError();

    [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")]
    private static extern void CloseDocument(IntPtr doc);

    public static void FPDF_CloseDocument(FpdfDocumentT doc) => CloseDocument(doc.__Instance);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageCount")]
    private static extern int GetPageCount(IntPtr doc);

    public static int FPDF_GetPageCount(FpdfDocumentT doc) => GetPageCount(doc.__Instance);

    [DllImport(Lib, EntryPoint = "FPDF_LoadPage")]
    private static extern IntPtr LoadPage(IntPtr doc, int index);

    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT doc, int index)
        => FpdfPageT.De(LoadPage(doc.__Instance, index));

    [DllImport(Lib, EntryPoint = "FPDF_ClosePage")]
    private static extern void ClosePage(IntPtr page);

    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(page.__Instance);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageWidthF")]
    private static extern float GetPageWidthF(IntPtr page);

    public static float FPDF_GetPageWidthF(FpdfPageT page) => GetPageWidthF(page.__Instance);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageHeightF")]
    private static extern float GetPageHeightF(IntPtr page);

    public static float FPDF_GetPageHeightF(FpdfPageT page) => GetPageHeightF(page.__Instance);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_CreateEx")]
    private static extern IntPtr BitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride);

    public static FpdfBitmapT? FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride)
        => FpdfBitmapT.De(BitmapCreateEx(width, height, format, firstScan, stride));

    [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")]
    private static extern int BitmapFillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    public static void FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color)
        => BitmapFillRect(bitmap.__Instance, left, top, width, height, color);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_Destroy")]
    private static extern void BitmapDestroy(IntPtr bitmap);

    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => BitmapDestroy(bitmap.__Instance);

    [DllImport(Lib, EntryPoint = "FPDF_RenderPageBitmap")]
    private static extern void RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY,
        int sizeX, int sizeY, int rotate, int flags);

    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY,
        int sizeX, int sizeY, int rotate, int flags)
        => RenderPageBitmap(bitmap.__Instance, page.__Instance, startX, startY, sizeX, sizeY, rotate, flags);
}
