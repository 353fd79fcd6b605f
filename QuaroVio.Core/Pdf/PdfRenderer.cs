using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Collections = System.Collections;
using QuaroVio.Core.Models;
using Pdfium = PDFiumCore.fpdfview;

namespace QuaroVio.Core.Pdf;

/// <summary>
/// Exceção específica para PDFs criptografados que pedem senha.
/// </summary>
public sealed class PdfPasswordRequiredException : Exception
{
    public PdfPasswordRequiredException(string path)
        : base($"O arquivo está protegido por senha: {Path.GetFileName(path)}") { }
}

/// <summary>
/// Falha ao abrir documento (corrompido, formato inválido, etc).
/// </summary>
public sealed class PdfOpenException : Exception
{
    public PdfOpenException(string path, ulong code)
        : base($"Não foi possível abrir o PDF ({Path.GetFileName(path)}). Código PDFium: {code}.") { }
}

/// <summary>
/// Renderiza PDF com a lib nativa PDFium (pacote NuGet <c>PDFiumCore</c>).
///
/// Thread-safety: todo acesso ao PDFium (carga de página, render,
/// fechamento) roda sob um lock global estático.
/// </summary>
public sealed class PdfiumRenderer : IPdfRenderer
{
    // Um único lock para TODO acesso ao PDFium (carga de página, render,
    // destruição): a biblioteca não é reentrante.
    internal static readonly object PdfiumLock = new();

    /// <summary>
    /// Read and written only under PdfiumLock, so the library is initialised once per process even
    /// with several renderer instances.
    /// </summary>
    private static bool _initialized;

    public PdfiumRenderer()
    {
        lock (PdfiumLock)
        {
            if (!_initialized)
            {
                Pdfium.FPDF_InitLibrary();
                _initialized = true;
            }
        }
    }

    // Flags de FPDF_RenderPageBitmap (fpdfview.h).
    private const int FPDF_ANNOT = 0x01;                  // anotações
    private const int FPDF_PRINTING = 0x0800;             // FPDF_PRINTING
    private const int FPDF_REVERSE_BYTE_ORDER = 0x10;
    private const int FPDF_GRAYSCALE = 0x08;              // converte para cinza dentro do próprio PDFium

    // Desenho direto no HDC. Se a export não resolver, o render cai em
    // BITMAP — e um flag evita tentar de novo.
    [DllImport("pdfium", EntryPoint = "FPDF_RenderPage", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_RenderPage(IntPtr dc, IntPtr page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// Static and shared by every document; once set, no later call tries the direct path until the
    /// process restarts.
    /// </summary>
    private static bool _semDesenhoDireto; // vira true na falha da export → bitmap para sempre

    /// <summary>
    /// Handle nativo guardado nos wrappers do PDFiumCore, lido pela
    /// propriedade <c>__Instance</c>.
    /// </summary>
    private static IntPtr Endereco(object obj)
    {
        // A zero handle makes DesenharDireto turn the direct path off for good.
        if (obj == null) return IntPtr.Zero;
        try
        {
            // Reflection reads the wrapper's native handle so it can be passed to the
            // hand-declared FPDF_RenderPage import.
            var instancia = obj.GetType().GetProperty("__Instance",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(obj);
            return instancia is IntPtr p ? p : IntPtr.Zero;
        }
        catch { return IntPtr.Zero; }
    }

    private const int FPDFBitmap_BGRA = 4;
    private const ulong FPDF_ERR_PASSWORD = 4;

    public IPdfDocument Open(string path, string? password = null)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Arquivo não encontrado.", path);

        lock (PdfiumLock)
        {
            // A null password becomes empty, so an unprotected file opens with either.
            var doc = Pdfium.FPDF_LoadDocument(path, password ?? string.Empty);

            if (doc is null)
            {
                var err = Pdfium.FPDF_GetLastError();
                // Only the password error gets its own exception so the caller can ask for a
                // password and retry; every other code is reported with its number.
                if (err == FPDF_ERR_PASSWORD)
                    throw new PdfPasswordRequiredException(path);
                throw new PdfOpenException(path, err);
            }

            // Created inside the lock because the page count is read from the document during
            // construction.
            return new PdfiumDocument(doc, path);
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // A lib é única para o processo; só ShutdownLibrary a descarrega.
        GC.SuppressFinalize(this);
    }

    /// <summary>Descarrega a biblioteca nativa. Só na saída do programa.</summary>
    public static void ShutdownLibrary()
    {
        lock (PdfiumLock)
        {
            if (_initialized)
            {
                // After this, any document still open has a dangling handle; the flag reset lets a
                // new renderer initialise again.
                Pdfium.FPDF_DestroyLibrary();
                _initialized = false;
            }
        }
    }

    // ============================================================
    // Documento concreto
    // ============================================================
    private sealed class PdfiumDocument : IPdfDocument
    {
        private PDFiumCore.FpdfDocumentT? _doc;
        private readonly string _path;
        private readonly TabelaDePaginas _pages;

        public PdfiumDocument(PDFiumCore.FpdfDocumentT doc, string path)
        {
            _doc = doc;
            _path = path;
            _pages = new TabelaDePaginas(doc, Pdfium.FPDF_GetPageCount(doc));
        }

        public int PageCount => _pages.Count;

        public IReadOnlyList<PdfPageInfo> Pages => _pages;

        public Bitmap RenderPage(int pageIndex, int pixelWidth, int pixelHeight,
                                 int rotateQuarters = 0, bool grayscale = false,
                                 bool forPrinting = true)
        {
            // Sizes are clamped to at least 1 because a zero-sized Bitmap cannot be created.
            if (pixelWidth  < 1) pixelWidth  = 1;
            if (pixelHeight < 1) pixelHeight = 1;

            // Bitmap destino final, 32bppPArgb.
            var dst = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format32bppPArgb);
            BitmapData? dstData = null;

            lock (PdfiumLock)
            {
                var page = Pdfium.FPDF_LoadPage(_doc!, pageIndex);
                if (page is null)
                {
                    // A page that fails to load comes back as a blank white page of the requested
                    // size instead of an exception.
                    using var gFallback = Graphics.FromImage(dst);
                    gFallback.Clear(Color.White);
                    return dst;
                }
                try
                {
                    dstData = dst.LockBits(
                        new Rectangle(0, 0, pixelWidth, pixelHeight),
                        ImageLockMode.ReadWrite,
                        PixelFormat.Format32bppPArgb);

                    // scan0 encosta no bitmap DIRETO em BGRA — PDFium escreve nele.
                    var pdfiumBitmap = Pdfium.FPDFBitmapCreateEx(
                        pixelWidth, pixelHeight,
                        FPDFBitmap_BGRA,
                        dstData.Scan0, dstData.Stride);
                    if (pdfiumBitmap is not null)
                    {
                        // Fills opaque white first so transparent areas print as paper rather than
                        // as black or empty alpha.
                        Pdfium.FPDFBitmapFillRect(pdfiumBitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFFu);

                        int flags = FPDF_ANNOT;
                        if (forPrinting) flags |= FPDF_PRINTING;

                        Pdfium.FPDF_RenderPageBitmap(pdfiumBitmap, page,
                            0, 0, pixelWidth, pixelHeight,
                            rotateQuarters & 3,
                            flags);

                        Pdfium.FPDFBitmapDestroy(pdfiumBitmap);
                    }
                }
                finally
                {
                    // UnlockBits antes de FPDF_ClosePage.
                    if (dstData is not null)
                        dst.UnlockBits(dstData);
                    // The page closes even if locking or rendering throws, so native page handles
                    // do not leak.
                    Pdfium.FPDF_ClosePage(page);
                }
            }

            // Grayscale runs outside the lock, since it touches only the managed bitmap.
            if (grayscale) ImageOps.ToGrayscaleInPlace(dst);

            return dst;
        }

        /// <inheritdoc/>
        public bool DesenharDireto(IntPtr hdc, int pageIndex, int x, int y,
                                   int largura, int altura, int rotateQuarters, bool grayscale)
        {
            // Returns false before taking the lock when the path is disabled, there is no DC, or
            // the area is empty.
            if (_semDesenhoDireto || hdc == IntPtr.Zero || largura < 1 || altura < 1) return false;
            lock (PdfiumLock)
            {
                var page = Pdfium.FPDF_LoadPage(_doc!, pageIndex);
                if (page is null) return false;
                try
                {
                    var pagePtr = Endereco(page);
                    if (pagePtr == IntPtr.Zero) { _semDesenhoDireto = true; return false; }
                    int flags = FPDF_ANNOT | FPDF_PRINTING;
                    if (grayscale) flags |= FPDF_GRAYSCALE; // P/B INTERNO do pdfium
                    // Always renders with the printing flag, unlike RenderPage, where printing is
                    // optional.
                    FPDF_RenderPage(hdc, pagePtr, x, y, largura, altura, rotateQuarters & 3, flags);
                    return true;
                }
                catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
                {
                    // export ausente: BITMAP para sempre.
                    _semDesenhoDireto = true;
                    return false;
                }
                catch
                {
                    return false;
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            lock (PdfiumLock)
            {
                // Setting the handle to null makes a second Dispose do nothing.
                if (_doc is not null)
                {
                    Pdfium.FPDF_CloseDocument(_doc);
                    _doc = null;
                }
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tabela de páginas sob demanda: cada índice é lido (e guardado — volta
        /// o mesmo objeto) na 1ª vez que alguém olha para ele. Cada carga de
        /// página ocorre sob o lock global e fecha a página antes de soltá-lo.
        /// </summary>
        private sealed class TabelaDePaginas : IReadOnlyList<PdfPageInfo>
        {
            private readonly PDFiumCore.FpdfDocumentT? _doc;
            private readonly PdfPageInfo?[] _info;

            public TabelaDePaginas(PDFiumCore.FpdfDocumentT doc, int count)
            {
                _doc = doc;
                // A negative count from PDFium gives an empty table instead of an exception.
                _info = new PdfPageInfo[Math.Max(0, count)];
            }

            public int Count => _info.Length;

            public PdfPageInfo this[int index]
            {
                get
                {
                    if (index < 0 || index >= _info.Length)
                        throw new ArgumentOutOfRangeException(nameof(index));
                    // The cache write is not synchronised; two threads may both read a page, but
                    // either result is equivalent.
                    return _info[index] ??= Ler(index);
                }
            }

            private PdfPageInfo Ler(int index)
            {
                lock (PdfiumLock)
                {
                    var page = Pdfium.FPDF_LoadPage(_doc!, index);
                    if (page is null)
                        return new PdfPageInfo { Index = index, WidthPt = 595.28, HeightPt = 841.89 };
                    try
                    {
                        double w = Pdfium.FPDF_GetPageWidthF(page);
                        double h = Pdfium.FPDF_GetPageHeightF(page);
                        return new PdfPageInfo { Index = index, WidthPt = w, HeightPt = h };
                    }
                    finally { Pdfium.FPDF_ClosePage(page); }
                }
            }

            public Collections.Generic.IEnumerator<PdfPageInfo> GetEnumerator()
            {
                // Enumeration goes through the indexer, so each page's size is loaded and cached
                // on first visit.
                for (int i = 0; i < _info.Length; i++) yield return this[i];
            }

            Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
