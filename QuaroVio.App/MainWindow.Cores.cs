/*
 * Holds the window's shared, static drawing resources and the pt-BR culture, plus small helpers
 * and records used when preparing print jobs. The helpers build print segments, read facets,
 * collect detail rows and clamp copy counts. The records carry a saved printer configuration and a
 * per-part print request with its optional assembly and separator sheet.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Updating;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    private static readonly SolidColorBrush BolaVerde = new(System.Windows.Media.Color.FromRgb(22, 163, 74));
    private static readonly SolidColorBrush BolaVermelha = new(System.Windows.Media.Color.FromRgb(220, 38, 38));
    private static readonly SolidColorBrush VerdeDoDriver = new(System.Windows.Media.Color.FromRgb(21, 128, 61));

    // A cor do couro e da faixa de cada divisão nova anda por esta paleta.
    private static readonly string[] CoresDaDivisao =
    {
        "#FF6B00",
        "#475569",
        "#0EA5E9",
        "#15803D",
        "#9333EA",
        "#B45309"
    };
    private static readonly SolidColorBrush PinturaDaDivisao = new(System.Windows.Media.Color.FromRgb(255, 241, 230));
    private static readonly SolidColorBrush TintaDaDivisao = new(System.Windows.Media.Color.FromRgb(154, 52, 18));
    private static readonly SolidColorBrush PinturaDoAviso = new(System.Windows.Media.Color.FromRgb(254, 243, 199));
    private static readonly SolidColorBrush TintaDoAviso = new(System.Windows.Media.Color.FromRgb(146, 64, 14));
    private static readonly System.Globalization.CultureInfo Br =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    // A borda da pasta que é aberta: âmbar. A cor vem congelada de uma vez
    // (Congelado).
    private static readonly SolidColorBrush LaranjaBorda =
        Congelado(System.Windows.Media.Color.FromRgb(245, 158, 11));

    // Os dois véus que cobrem a pasta: um azul e um âmbar.
    private static readonly SolidColorBrush VeuAzul =
        new(System.Windows.Media.Color.FromArgb(0xE6, 0x0D, 0x47, 0xA1));
    /// <summary>
    /// Both veils use alpha 0xE6 (230 of 255), so each covers about 90% of what lies beneath.
    /// </summary>
    private static readonly SolidColorBrush VeuAmbar =
        new(System.Windows.Media.Color.FromArgb(0xE6, 0x92, 0x40, 0x0E));

    /// <summary>
    /// Each entry holds three strings. Only the duplex row's third string ("verso") differs from
    /// its first.
    /// </summary>
    private static readonly (string, string, string)[] ColunasConfig =
    {
        ("impressora", "Impressora", "impressora"),
        ("papel", "Papel", "papel"),
        ("bandeja", "Bandeja", "bandeja"),
        ("lado", "Lado da impressão", "verso"),
        ("copias", "Cópias", "copias"),
        ("cor", "Cor", "cor")
    };

    /// <summary>
    /// Returns true only while the item is in printing and has not been given up on. Either
    /// condition failing gives false.
    /// </summary>
    private bool EstaImprimindo(DocumentItem i)
    {
        return EmImpressao(i) && !Desistiu(i);
    }

    private int QuantosNoRastro(DocumentItem i)
    {
        return _rastro.Quantos(i);
    }

    /// <summary>
    /// When auto is omitted, the segment gets default(SegmentAuto).
    /// </summary>
    internal static PrintSegment NovoTrecho(string nome, string pags, string impressora, ColorMode cor,
        System.Drawing.Printing.Duplex lado, SegmentAuto auto = default)
    {
        return new PrintSegment
        {
            Name = nome,
            PageRange = pags,
            PrinterName = impressora,
            ColorMode = cor,
            Duplex = lado,
            Auto = auto
        };
    }

    /// <summary>
    /// A missing key yields an empty string instead of throwing. A found value is returned through
    /// Maiuscula.
    /// </summary>
    private static string Faceta(string chave, Dictionary<string, string> facetas)
    {
        if (!facetas.TryGetValue(chave, out var valor))
            return "";
        return Maiuscula(valor);
    }

    /// <summary>
    /// Null, empty or whitespace-only values add no row, so det holds only filled details. The
    /// value is trimmed, but the label is not. For example, "  A4 " becomes ["Papel", "A4"].
    /// </summary>
    private static void AnotarDetalhe(string rotulo, string valor, List<string[]> det)
    {
        if (!string.IsNullOrWhiteSpace(valor))
            det.Add(new[] { rotulo, valor.Trim() });
    }

    /// <summary>
    /// Clamps the profile's copy count to at least one. A count of 0 or -2 gives 1, and 3 stays 3.
    /// </summary>
    internal static int CopiasDoTrabalho(SegmentJob j)
    {
        return Math.Max(1, j.Profile.Copies);
    }

    /// <summary>
    /// All three driver fields are nullable, so a saved configuration may carry only a profile.
    /// </summary>
    private sealed record ConfiguracaoGuardada(
        PrintProfile Perfil, byte[]? Driver, string? DriverImpressora, string? DriverResumo);

    /// <summary>
    /// Montagem and Folha default to null when a request is created without them.
    /// </summary>
    private sealed record PedidoDeParte(
        DocumentItem Item, string Nome, int Copies,
        List<PrintSegment> Trechos, MontagemDoPedido? Montagem = null,
        // A folha de separação que antecede o pedido, quando houver.
        SeparatorPlan? Folha = null);

    private sealed partial record MontagemDoPedido(
        List<PassoDaMontagem> Passos, string Impressora, ColorMode Cor,
        System.Drawing.Printing.Duplex Lado,
        byte[]? Driver, string? DriverResumo, string? DriverImpressora);
}
