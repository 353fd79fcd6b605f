namespace QuaroVio.Core.Cover;

using QuaroVio.Core.Models;

public static partial class ReceiptPlanner
{
    /// <summary>
    /// Keys listed here stay on the slip even when their facet is marked quiet; other quiet facets
    /// are dropped from the common settings.
    /// </summary>
    private static readonly string[] Sempre = ["impressora", "bandeja", "papel", "cor", "verso",
                                               "copias"];

    /// <summary>
    /// Order here sets both the order of the common settings and the order of each file's
    /// differences; Quiet is passed on to each ReceiptField.
    /// </summary>
    private static readonly (string Key, string Label, bool Quiet)[] Campos =
    [
        ("impressora", "Impressora", false),
        ("bandeja", "Bandeja", false),
        ("papel", "Papel", false),
        ("cor", "Cor", false),
        ("verso", "Lado", false),
        ("copias", "Cópias", false),
        ("paginas", "Páginas", false),
        ("nup", "Por folha", false),
        ("escala", "Escala", false),
        ("extras", "Extras", true),
        ("driver", "Driver", true),
    ];

    /// <summary>Os campos que a folha sabe expor, na ordem em que ela os mostra — o que o operário
    /// escolhe ocultar quando o papel anda lotado.</summary>
    public static IReadOnlyList<(string Key, string Label)> CamposDaConfiguracao =>
        Campos.Select(c => (c.Key, c.Label)).ToList();

    /// <summary>
    /// Falls back to the group title when the order number is blank; both are trimmed, and with
    /// neither the result is empty.
    /// </summary>
    public static string NumeroDoPedido(ReceiptItem r)
    {
        if (!string.IsNullOrWhiteSpace(r.OrderNumber)) return r.OrderNumber.Trim();
        return string.IsNullOrWhiteSpace(r.GroupTitle) ? "" : r.GroupTitle.Trim();
    }
}
