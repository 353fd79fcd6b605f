using System.Drawing.Printing;
using System.Runtime.InteropServices;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>O que voltou da caixa do driver: se o operador confirmou, o DEVMODE escolhido e o resumo dele.</summary>
public sealed record DriverDialogResult(bool Accepted, byte[]? DevMode, string Summary, string? Error);

/// <summary>
/// Os ajustes do driver da impressora (DEVMODE): o do trabalho, montado sobre o guardado com a
/// configuração do arquivo; a caixa do próprio driver (DocumentProperties do winspool); e a leitura
/// do que foi escolhido nela, para a tela acompanhar.
/// </summary>
public static class DevModeManager
{
    /// <summary>Lado, cor, bandeja e papel lidos de um DEVMODE; nulo ou vazio o que ele não diz.</summary>
    public sealed record DevModeSettings(string PaperSource, string PaperSize, Duplex? DuplexMode, bool? Color);

    private const int DM_OUT_BUFFER = 2;
    private const int DM_IN_PROMPT = 4;
    private const int DM_IN_BUFFER = 8;
    private const int IDOK = 1;

    /// <summary>
    /// O DEVMODE do trabalho: o guardado (ou o padrão da impressora), passado pelo driver, com o
    /// lado, a cor, o papel e a bandeja do perfil. <paramref name="paraImprimir"/> é o da impressão:
    /// uma cópia por trabalho (as cópias saem desenhadas uma a uma) e o perfil de cor marcado.
    /// </summary>
    public static byte[]? BuildJobDevMode(string impressora, PrintProfile perfil, byte[]? guardado, bool paraImprimir = false)
    {
        var (_, dm) = PeloDriver(IntPtr.Zero, impressora, guardado, caixa: false);
        if (dm is null) return null;

        var lado = !PrintEngine.IsDuplexActive(perfil) ? Duplex.Simplex
            : perfil.Imposition == ImpositionMode.SaddleStitchBooklet ? perfil.BookletDuplex : perfil.Duplex;
        if (lado != Duplex.Default)
        {
            DevMode.WriteShort(dm, DevMode.OffDuplex, (short)lado);
            DevMode.SetField(dm, DevMode.DM_DUPLEX);
        }
        DevMode.WriteShort(dm, DevMode.OffColor, perfil.ColorMode == ColorMode.Grayscale ? DevMode.COLOR_MONOCHROME : DevMode.COLOR_COLOR);
        DevMode.SetField(dm, DevMode.DM_COLOR);

        var catalogo = PrinterCatalog.Describe(impressora);
        if (PaperMatch.Achar(catalogo?.PaperSizes, perfil.PaperSize) is { } papel)
            PaperDevMode.Escrever(dm, papel);
        if (Bandeja(impressora, perfil.PaperSource) is > 0 and var bandeja)
        {
            DevMode.WriteShort(dm, DevMode.OffDefaultSource, bandeja);
            DevMode.SetField(dm, DevMode.DM_DEFAULTSOURCE);
        }

        if (!paraImprimir) return dm;
        DevMode.WriteShort(dm, DevMode.OffCopies, 1);
        DevMode.SetField(dm, DevMode.DM_COPIES);
        return PerfisDeCor.Resolver(perfil.IccProfile) is null ? dm : PerfisDeCor.MarcarNoDevMode(dm, perfil.IccIntent);
    }

    /// <summary>O número que o driver dá à bandeja com este nome (0 = nenhuma, fica a do Windows).</summary>
    internal static short Bandeja(string impressora, string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return 0;
        var bandeja = PrinterCatalog.Describe(impressora)?.Trays
            .FirstOrDefault(t => string.Equals(t.Name, nome.Trim(), StringComparison.CurrentCultureIgnoreCase));
        if (bandeja is not null) return (short)bandeja.RawKind;
        return Enum.TryParse<PaperSourceKind>(nome.Trim(), true, out var padrao) ? (short)padrao : (short)0;
    }

    /// <summary>Abre a caixa do driver da impressora, já com o DEVMODE dado, e devolve o que o operador escolheu.</summary>
    public static DriverDialogResult ShowDialog(IntPtr dono, string impressora, byte[]? devMode)
    {
        try
        {
            var (retorno, escolhido) = PeloDriver(dono, impressora, devMode, caixa: true);
            if (retorno < 0)
                return new DriverDialogResult(false, null, "", $"O driver de '{impressora}' não abriu a configuração.");
            return escolhido is null
                ? new DriverDialogResult(false, null, "", null)
                : new DriverDialogResult(true, escolhido, Resumo(ReadSettings(impressora, escolhido)), null);
        }
        catch (Exception erro)
        {
            return new DriverDialogResult(false, null, "", $"Não foi possível abrir o driver de '{impressora}': {erro.Message}");
        }
    }

    /// <summary>O lado, a cor, a bandeja e o papel que o DEVMODE marca em dmFields.</summary>
    public static DevModeSettings ReadSettings(string impressora, byte[]? devMode)
    {
        if (devMode is null || !DevMode.LooksValid(devMode)) return new DevModeSettings("", "", null, null);
        var catalogo = PrinterCatalog.Describe(impressora);

        Duplex? lado = DevMode.HasField(devMode, DevMode.DM_DUPLEX) && DevMode.ReadShort(devMode, DevMode.OffDuplex) is >= DevMode.DUPLEX_SIMPLEX and <= DevMode.DUPLEX_HORIZONTAL and var d
            ? (Duplex)d : null;
        bool? cor = DevMode.HasField(devMode, DevMode.DM_COLOR) && DevMode.ReadShort(devMode, DevMode.OffColor) is (DevMode.COLOR_MONOCHROME or DevMode.COLOR_COLOR) and var c
            ? c == DevMode.COLOR_COLOR : null;

        var bandeja = "";
        if (DevMode.HasField(devMode, DevMode.DM_DEFAULTSOURCE) && DevMode.ReadShort(devMode, DevMode.OffDefaultSource) is > 0 and var b)
            bandeja = catalogo?.Trays.FirstOrDefault(t => t.RawKind == b)?.Name
                      ?? (Enum.IsDefined((PaperSourceKind)b) ? ((PaperSourceKind)b).ToString() : "");
        var papel = "";
        if (DevMode.HasField(devMode, DevMode.DM_PAPERSIZE) && DevMode.ReadShort(devMode, DevMode.OffPaperSize) is > 0 and var p)
            papel = catalogo?.PaperSizes.FirstOrDefault(x => x.RawKind == p)?.Name
                    ?? (Enum.IsDefined((PaperKind)p) ? ((PaperKind)p).ToString() : "");
        return new DevModeSettings(bandeja, papel, lado, cor);
    }

    /// <summary>Uma linha do que o driver ficou fazendo: "A4 · Bandeja 1 · só frente · preto e branco".</summary>
    private static string Resumo(DevModeSettings s) => string.Join(" · ", new[]
    {
        s.PaperSize, s.PaperSource,
        s.DuplexMode is { } lado ? DocumentItem.SideText(lado) : "",
        s.Color is { } cor ? (cor ? "colorido" : "preto e branco") : "",
    }.Where(t => t.Length > 0));

    /// <summary>
    /// DocumentProperties: o tamanho do DEVMODE do driver, e depois o DEVMODE que ele devolve a
    /// partir do dado (o padrão da impressora sem ele), com a caixa dele aberta quando pedida.
    /// </summary>
    private static (int Retorno, byte[]? DevMode) PeloDriver(IntPtr dono, string impressora, byte[]? entrada, bool caixa)
    {
        if (!OpenPrinter(impressora, out var hImp, IntPtr.Zero) || hImp == IntPtr.Zero)
            throw new InvalidOperationException($"Não foi possível abrir a impressora '{impressora}'.");
        IntPtr pEntrada = IntPtr.Zero, pSaida = IntPtr.Zero;
        try
        {
            var tamanho = DocumentProperties(dono, hImp, impressora, IntPtr.Zero, IntPtr.Zero, 0);
            if (tamanho <= 0)
                throw new InvalidOperationException($"O driver de '{impressora}' não informou os seus ajustes.");
            pSaida = Marshal.AllocHGlobal(tamanho);
            var modo = DM_OUT_BUFFER | (caixa ? DM_IN_PROMPT : 0);
            // O guardado leva o nome desta impressora: um DEVMODE de outra fila ainda serve de partida.
            if (entrada is not null && DevMode.LooksValid(entrada))
            {
                var copia = (byte[])entrada.Clone();
                DevMode.WriteDeviceName(copia, impressora);
                pEntrada = DevMode.ToUnmanaged(copia);
                modo |= DM_IN_BUFFER;
            }
            var retorno = DocumentProperties(dono, hImp, impressora, pSaida, pEntrada, modo);
            return (retorno, retorno == IDOK ? DevMode.FromUnmanaged(pSaida, tamanho) : null);
        }
        finally
        {
            if (pEntrada != IntPtr.Zero) Marshal.FreeHGlobal(pEntrada);
            if (pSaida != IntPtr.Zero) Marshal.FreeHGlobal(pSaida);
            ClosePrinter(hImp);
        }
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName,
        IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);
}
