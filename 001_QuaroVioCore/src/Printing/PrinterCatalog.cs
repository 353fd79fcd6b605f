using System.Drawing.Printing;

namespace QuaroVio.Core.Printing;

/// <summary>As impressoras instaladas nesta máquina.</summary>
public static class PrinterCatalog
{
    /// <summary>Os nomes das impressoras instaladas, como o Windows os lista.</summary>
    public static List<string> ListPrinterNames() => PrinterSettings.InstalledPrinters.Cast<string>().ToList();
}
