using System.Drawing.Printing;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Instructions;

public sealed class ApplyResult
{
    public List<string> Changed { get; } = new();
    public List<string> Pending { get; } = new();
    public bool Any => Changed.Count > 0;
}

public static class InstructionApplier
{
    /// <summary>
    /// Aplica o que está na ficha ao pedido. O que a ficha não diz é deixado como estava.
    /// O que a ficha pede e não dá para cumprir automaticamente (faltou cadastrar a bandeja,
    /// falta escolher a impressora, a ficha se contradiz) vai para Pending, nunca para Changed.
    /// </summary>
    public static ApplyResult Apply(DocumentItem item, OrderSheet sheet, TrayMap trays)
    {
        var result = new ApplyResult();
        var s = item.Settings;

        // Zero or negative copies from the sheet are ignored.
        if (sheet.Copies is > 0 && s.Copies != sheet.Copies.Value)
        {
            s.Copies = sheet.Copies.Value;
            result.Changed.Add($"Cópias: {s.Copies}");
        }

        if (sheet.Color is { } color && s.ColorMode != color)
        {
            s.ColorMode = color;
            // Any value other than Grayscale is labeled as color.
            result.Changed.Add("Cor: " + s.ColorMode switch
            {
                ColorMode.Grayscale => "Tons de cinza",
                ColorMode.Color => "Colorido",
                _ => "Colorido"
            });
        }

        // A ficha só liga o livreto; nunca desliga.
        if (sheet.Booklet == true && s.Imposition != ImpositionMode.SaddleStitchBooklet)
        {
            s.Imposition = ImpositionMode.SaddleStitchBooklet;
            result.Changed.Add("Livreto: Sim");
        }

        // Duplex is applied after booklet so a booklet the sheet just switched on also gets the
        // side in BookletDuplex.
        if (sheet.Duplex is { } duplex && (s.Duplex != duplex ||
            s.Imposition == ImpositionMode.SaddleStitchBooklet && duplex != Duplex.Simplex && s.BookletDuplex != duplex))
        {
            s.Duplex = duplex;
            // No livreto, o lado de impressão pedido pela ficha fica guardado à parte
            // do duplex do driver.
            if (s.Imposition == ImpositionMode.SaddleStitchBooklet &&
                duplex != Duplex.Simplex)
                s.BookletDuplex = duplex;
            result.Changed.Add("Lado da impressão: " + duplex switch
            {
                Duplex.Simplex => "Só Frente",
                Duplex.Vertical => "Frente e Verso - Lado Maior",
                Duplex.Horizontal => "Frente e Verso - Lado Menor",
                _ => s.Duplex.ToString()
            });
        }

        if (!string.IsNullOrWhiteSpace(sheet.PaperSize) && s.PaperSize != sheet.PaperSize)
        {
            s.PaperSize = sheet.PaperSize;
            result.Changed.Add("Papel: " + s.PaperSize);
        }

        if (sheet.PaperWeight is not null || !string.IsNullOrWhiteSpace(sheet.PaperName))
        {
            // Sem PaperName, a gramatura ("120g") identifica o papel nas mensagens.
            string paper = sheet.PaperName ?? (sheet.PaperWeight + "g");
            // The tray lookup depends on the printer, so without one the paper request is only
            // reported.
            if (string.IsNullOrWhiteSpace(s.PrinterName))
            {
                result.Pending.Add("Escolha a impressora para achar a bandeja de " + paper);
            }
            else
            {
                var tray = trays.Find(s.PrinterName!, sheet.PaperWeight, sheet.PaperName);
                if (tray is not null)
                {
                    // Changed is only reported when the tray really differs from the current one.
                    if (s.PaperSource != tray)
                    {
                        s.PaperSource = tray;
                        result.Changed.Add($"Bandeja: {tray}   ({paper})");
                    }
                }
                else
                {
                    result.Pending.Add("Sem bandeja cadastrada para " + paper);
                }
            }
        }

        // Conflicts always go to Pending, even when a value from the same sheet was applied above.
        foreach (var conflict in sheet.Conflicts)
            result.Pending.Add(conflict + ": a ficha diz duas coisas diferentes");

        // SheetChanges is replaced, not appended, so it always reflects only the latest
        // application.
        item.SheetChanges.Clear();
        item.SheetChanges.AddRange(result.Changed);
        // Raised even when nothing changed.
        item.RaiseSettingsChanged();
        return result;
    }
}
