using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>
/// A impressora destino, aberta conforme o DEVMODE do trabalho, como contexto de
/// dispositivo GDI comum: o que se desenha nele imprime. Controla o documento e as páginas
/// no spooler e, quando ligado, o perfil de cor da impressora.
/// </summary>
public sealed class PrintJobDevice : IDisposable
{
    /// <summary>
    /// Profile path; null means colour management is off, and AplicarPerfil then returns true
    /// without touching the context.
    /// </summary>
    private string? _perfil;
    private IccIntent _intencao;
    private IntPtr _espacoDeCor;
    private IntPtr _hdc;
    private bool _docStarted;
    private bool _pageStarted;
    private bool _disposed;
    /// <summary>O DEVMODE da última troca: a seguinte parte dele, para não desfazer a anterior.</summary>
    private byte[]? _modo;

    public string PrinterName { get; }
    /// <summary>Área de impressão que a impressora devolve, em 1/100 de polegada – lida
    /// nas constantes HORZRES/VERTRES/LOGPIXELS da própria impressora.</summary>
    public System.Drawing.RectangleF Canvas { get; private set; }
    /// <summary>Nome como apareceria na fila de impressão.</summary>
    public string DocumentName { get; private set; } = "";

    /// <summary>
    /// Private: only Create builds an instance, so Canvas is always measured from a live printer
    /// context.
    /// </summary>
    private PrintJobDevice(IntPtr hdc, string printerName)
    {
        _hdc = hdc;
        PrinterName = printerName;
        MedirPapel();
    }

    /// <summary>
    /// Abre a impressora com o DEVMODE do trabalho. Sem um DEVMODE válido, abre com o
    /// padrão da impressora.
    /// </summary>
    public static PrintJobDevice Create(string printerName, byte[]? devMode)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new InvalidOperationException("Nenhuma impressora definida para este arquivo.");
        }

        var pDevMode = IntPtr.Zero;
        try
        {
            // A copy gets this printer's name written into it, so the caller's DEVMODE bytes are
            // never changed and a DEVMODE saved on another printer still opens this one.
            if (DevMode.LooksValid(devMode))
            {
                var doTrabalho = (byte[])devMode!.Clone();
                DevMode.WriteDeviceName(doTrabalho, printerName);
                pDevMode = DevMode.ToUnmanaged(doTrabalho);
            }

            // CreateDC copies what it needs from the DEVMODE, so the unmanaged block is freed in
            // the finally block whether the open succeeds or fails.
            var hdc = CreateDC(null, printerName, null, pDevMode);
            if (hdc == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    $"Não foi possível abrir a impressora '{printerName}'. Confira se ela ainda existe e se o driver está instalado.");
            }

            // If measuring the paper throws, the new context would have no owner, so it is deleted
            // here before rethrowing.
            try
            {
                return new PrintJobDevice(hdc, printerName);
            }
            catch
            {
                DeleteDC(hdc);
                throw;
            }
        }
        finally
        {
            if (pDevMode != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDevMode);
            }
        }
    }

    /// <summary>A área útil do papel, em 1/100" – pedida à impressora, não calculada.</summary>
    private void MedirPapel()
    {
        var larguraPx = GetDeviceCaps(_hdc, HORZRES);       // pixels desta impressora
        var alturaPx = GetDeviceCaps(_hdc, VERTRES);
        var dpiX = GetDeviceCaps(_hdc, LOGPIXELSX);         // pixels por polegada
        var dpiY = GetDeviceCaps(_hdc, LOGPIXELSY);

        // Some drivers report zero resolution; 600 dpi keeps the division defined so Canvas is
        // never infinite.
        if (dpiX <= 0)
        {
            dpiX = 600;
        }
        if (dpiY <= 0)
        {
            dpiY = 600;
        }

        // Pixels times 100 over dpi gives hundredths of an inch: 4960 px at 600 dpi is 826.67,
        // about A4 width.
        Canvas = new System.Drawing.RectangleF(
            0,
            0,
            (float)(larguraPx * 100d / dpiX),
            (float)(alturaPx * 100d / dpiY));
    }

    /// <summary>
    /// Troca a orientação a partir do DEVMODE do trabalho, antes da primeira página:
    /// reinicializa o contexto e mede de novo a área útil.
    /// </summary>
    public bool SetOrientation(byte[] jobDevMode, bool landscape)
    {
        // ResetDC is not allowed while a page is open, so the change is refused once a page has
        // started.
        if (_pageStarted)
        {
            return false;
        }

        if (!DevMode.LooksValid(jobDevMode))
        {
            return false;   // sem DEVMODE do trabalho, fica o modo atual – como estava
        }

        // dmFields ganha DM_ORIENTATION: só a orientação muda, o resto do trabalho fica intacto
        var m = (byte[])(_modo ?? jobDevMode).Clone();
        DevMode.WriteShort(m, DevMode.OffOrientation, landscape ? DevMode.ORIENT_LANDSCAPE : DevMode.ORIENT_PORTRAIT);
        DevMode.SetField(m, DevMode.DM_ORIENTATION);

        var pDevMode = IntPtr.Zero;
        try
        {
            pDevMode = DevMode.ToUnmanaged(m);
            var novo = ResetDC(_hdc, pDevMode);
            if (novo == IntPtr.Zero)
            {
                return false;
            }

            // ResetDC may return a different handle; keeping the old one would leave every later
            // call on a stale context.
            _hdc = novo;    // pode trocar o identificador
            _modo = m;
            MedirPapel();   // o canvas sai da impressora, já na orientação nova
            AplicarPerfil();   // o perfil de saída segue o dispositivo recriado
            return true;
        }
        catch
        {
            return false;   // a orientação não muda nada no conteúdo: não impede a impressão
        }
        finally
        {
            if (pDevMode != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDevMode);
            }
        }
    }

    /// <summary>
    /// Troca a bandeja (fonte de papel) a partir do DEVMODE do trabalho, antes da primeira
    /// página. Sem bandeja gravada ou sem DEVMODE válido, fica o que o Windows escolheu.
    /// </summary>
    public bool SetPaperSource(byte[] jobDevMode, short bandejaBruta)
    {
        if (_pageStarted)
        {
            return false;
        }

        // Zero or a negative value means no tray was recorded; it is never sent to the driver.
        if (bandejaBruta <= 0)
        {
            return false;   // a bandeja não veio gravada: fica o que o Windows escolheu
        }

        if (!DevMode.LooksValid(jobDevMode))
        {
            return false;   // sem DEVMODE do trabalho, fica o modo atual – como estava
        }

        // dmFields ganha DM_DEFAULTSOURCE: só a bandeja muda, o resto do trabalho fica intacto
        var m = (byte[])(_modo ?? jobDevMode).Clone();
        DevMode.WriteShort(m, DevMode.OffDefaultSource, bandejaBruta);
        DevMode.SetField(m, DevMode.DM_DEFAULTSOURCE);

        var pDevMode = IntPtr.Zero;
        try
        {
            pDevMode = DevMode.ToUnmanaged(m);
            var novo = ResetDC(_hdc, pDevMode);
            if (novo == IntPtr.Zero)
            {
                return false;
            }

            _hdc = novo;    // pode trocar o identificador
            _modo = m;
            MedirPapel();   // mede de novo a área útil no contexto novo
            AplicarPerfil();   // o perfil de saída segue o dispositivo recriado
            return true;
        }
        catch
        {
            return false;   // falha na bandeja não impede a impressão
        }
        finally
        {
            if (pDevMode != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDevMode);
            }
        }
    }

    /// <summary>Nome que o serviço de impressão mostra para o trabalho.</summary>
    /// <remarks>
    /// Com <paramref name="arquivoDeSaida"/>, o trabalho não vai para papel nenhum: o driver
    /// da impressora grava o resultado naquele arquivo.
    /// </remarks>
    public void StartDocument(string documentName, string? arquivoDeSaida = null)
    {
        var docInfo = new DOCINFO
        {
            cbSize = Marshal.SizeOf<DOCINFO>(),
            lpszDocName = string.IsNullOrWhiteSpace(documentName) ? "QuaroVio" : documentName,
            lpszOutput = string.IsNullOrWhiteSpace(arquivoDeSaida) ? null : arquivoDeSaida,
            lpszDatatype = null,
            fwType = 0
        };

        // The spooler job id is always positive; zero or below means the job was refused and
        // nothing was queued.
        var idTrabalho = StartDoc(_hdc, ref docInfo);   // > 0 é o id; 0/<0 é erro
        if (idTrabalho <= 0)
        {
            throw new InvalidOperationException(
                $"O spooler recusou o trabalho em '{PrinterName}'. Verifique se a fila está ativa.");
        }

        JobId = idTrabalho;
        DocumentName = docInfo.lpszDocName;
        _docStarted = true;
    }

    /// <summary>Identificador que o spooler deu ao trabalho.</summary>
    public int JobId { get; private set; }

    /// <summary>Inicia a página e devolve o Graphics, em 1/100 pol.</summary>
    /// <remarks>O perfil de cor é reaplicado a cada página.</remarks>
    public Graphics BeginPage()
    {
        // The profile is applied after StartPage and before the Graphics is created, so the whole
        // page is drawn with the colour settings.
        var retorno = StartPage(_hdc);
        if (retorno <= 0)
        {
            throw new InvalidOperationException("Falha ao iniciar a página na impressora.");
        }

        _pageStarted = true;
        AplicarPerfil();

        var g = Graphics.FromHdc(_hdc);
        // Display on a printer means hundredths of an inch, the same unit as Canvas.
        g.PageUnit = GraphicsUnit.Display;
        return g;
    }

    public void FinishPage(Graphics g)
    {
        // The Graphics is released before EndPage so GDI+ has flushed its drawing into the context
        // first.
        g.Dispose();

        // Without an open page there is nothing to end; only the Graphics is disposed.
        if (!_pageStarted)
        {
            return;
        }

        var retorno = EndPage(_hdc);
        // The flag is cleared even when EndPage fails, so a later SetOrientation or SetPaperSource
        // is not blocked by a page that no longer exists.
        _pageStarted = false;
        if (retorno <= 0)
        {
            throw new InvalidOperationException(
                $"O spooler interrompeu o trabalho em '{PrinterName}'. Verifique a fila de impressão.");
        }
    }

    /// <summary>Encerra e envia o documento ao spooler.</summary>
    public void EndDocument()
    {
        if (!_docStarted)
        {
            return;
        }

        var retorno = EndDoc(_hdc);
        _docStarted = false;
        if (retorno <= 0)
        {
            throw new InvalidOperationException($"O spooler recusou o fechamento do trabalho em '{PrinterName}'.");
        }
    }

    /// <summary>
    /// Liga o gerenciamento de cor desta impressora ao perfil dado, na intenção pedida.
    /// SetICMProfile carrega o perfil, CreateColorSpace+SetColorSpace dão o espaço de cor
    /// sRGB com a intenção, e SetICMMode liga o gerenciamento.
    /// </summary>
    public void LigarPerfil(string caminho, IccIntent intencao)
    {
        // The path and intent are kept so that AplicarPerfil can set them again after every
        // ResetDC and StartPage.
        _perfil = caminho;
        _intencao = intencao;
        if (!AplicarPerfil())
        {
            // Impressão calibrada não acontece sem o seu perfil: melhor acusar que imprimir errado.
            throw new InvalidOperationException(
                Idiomas.Idioma.F("A impressora '{0}' não aceitou o perfil de cor '{1}'.", PrinterName, Path.GetFileName(caminho)));
        }
    }

    /// <summary>
    /// (Re)aplica o perfil ao dispositivo GDI. O espaço de cor é criado uma única vez – a
    /// intenção é fixada ao ligar o perfil – e o perfil é reaplicado a cada chamada: após
    /// ResetDC o contexto volta sem gerenciamento de cor.
    /// </summary>
    private bool AplicarPerfil()
    {
        if (_perfil is null || _hdc == IntPtr.Zero)
        {
            return true;
        }

        try
        {
            // The intent is read only while the colour space does not exist yet, so a later
            // LigarPerfil with another intent keeps the first one.
            if (_espacoDeCor == IntPtr.Zero)
            {
                var lcs = new LOGCOLORSPACE
                {
                    lcsSignature = LCS_SIGNATURE,
                    lcsVersion = 0x0400,
                    lcsSize = (uint)Marshal.SizeOf<LOGCOLORSPACE>(),
                    lcsCSType = LCS_sRGB,
                    lcsIntent = _intencao switch
                    {
                        IccIntent.Colorimetrica => LCS_GM_GRAPHICS,
                        IccIntent.Saturacao => LCS_GM_BUSINESS,
                        _ => LCS_GM_IMAGES
                    },
                    lcsFilename = ""
                };
                _espacoDeCor = CreateColorSpace(ref lcs);
            }

            var aceito = SetICMProfile(_hdc, _perfil!);
            if (_espacoDeCor != IntPtr.Zero)
            {
                SetColorSpace(_hdc, _espacoDeCor);
            }

            // A non-short-circuit & so SetICMMode runs even when SetICMProfile fails; success
            // needs both.
            return aceito & SetICMMode(_hdc, ICM_ON) != 0;
        }
        catch
        {
            return false;       // perfil inválido ou recusado pelo dispositivo: sem cor
        }
    }

    /// <summary>Interrompe o trabalho no spooler (falha no meio do documento).</summary>
    public void Abort()
    {
        if (!_docStarted)
        {
            return;
        }

        try
        {
            AbortDoc(_hdc);
        }
        catch
        {
            // abortar já é o caminho de erro: a falha aqui não pode esconder a causa real
        }

        // Flags are cleared even if AbortDoc threw, so Dispose never tries to abort twice.
        _docStarted = false;
        _pageStarted = false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // Abort comes before DeleteDC because an open job needs a live context to be
            // cancelled.
            if (_docStarted)
            {
                Abort();
            }

            if (_hdc != IntPtr.Zero)
            {
                DeleteDC(_hdc);
            }
        }
        catch
        {
            // liberar o dispositivo não pode mascarar a exceção que originou o cleanup
        }
        finally
        {
            _hdc = IntPtr.Zero;
        }

        try
        {
            // The colour space is freed after the context, which no longer selects it.
            if (_espacoDeCor != IntPtr.Zero)
            {
                DeleteColorSpace(_espacoDeCor);
            }
        }
        catch
        {
            // idem: liberar o espaço de cor não pode mascarar a causa real
        }

        _espacoDeCor = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    #region DllImport

    /// <summary>
    /// cbSize must match this layout; StartDoc rejects a DOCINFO whose size is wrong.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        public int cbSize;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszDocName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszOutput;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszDatatype;
        public int fwType;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string? lpszDriver, string lpszDevice, string? lpszOutput, IntPtr lpInitData);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr ResetDC(IntPtr hdc, IntPtr lpInitData);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(IntPtr hdc, ref DOCINFO lpdi);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int AbortDoc(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern int SetICMMode(IntPtr hdc, int mode);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetICMProfile(IntPtr hdc, string lpFileName);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateColorSpace(ref LOGCOLORSPACE lcs);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SetColorSpace(IntPtr hdc, IntPtr hcs);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteColorSpace(IntPtr hcs);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LOGCOLORSPACE
    {
        public uint lcsSignature;               // LCS_SIGNATURE ('PSOC')
        public uint lcsVersion;                 // 0x00000400
        public uint lcsSize;                    // sizeof(LOGCOLORSPACEW)
        public int lcsCSType;                   // LCS_sRGB
        public int lcsIntent;                   // LCS_GM_*
        public int rx, ry, rz;                  // endpoints ignorados pelo sRGB
        public int gx, gy, gz;
        public int bx, by, bz;
        public uint gammaRed, gammaGreen, gammaBlue;
        /// <summary>
        /// Fixed 260-character buffer; a longer name would be cut off when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string? lcsFilename;             // vazio: sem perfil embutido
    }

    private const int ICM_ON = 2;
    private const uint LCS_SIGNATURE = 0x50534F43; // 'PSOC'
    private const int LCS_sRGB = 0x73524742;       // 'sRGB'
    private const int LCS_GM_BUSINESS = 1;         // saturação
    private const int LCS_GM_GRAPHICS = 2;         // relativa colorimétrica
    private const int LCS_GM_IMAGES = 4;           // perceptual

    // GetDeviceCaps: área de impressão em pixels e resolução da impressora.
    private const int HORZRES = 8;
    private const int VERTRES = 10;
    private const int LOGPIXELSX = 88;
    private const int LOGPIXELSY = 90;

    #endregion
}
