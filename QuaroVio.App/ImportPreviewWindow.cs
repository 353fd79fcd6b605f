/*
 * Shared colour brushes plus two plain data classes for an import preview. Each ImportRow holds
 * its display texts and a list of ImportFile entries, and it computes Files and Marcados from that
 * list on every read. Each ImportFile starts out selected and builds a short type tag from its
 * path's extension.
 */
using QuaroVio.Core.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaroVio.App;

/// <summary>
/// Static brushes shared across the app; FlipEdgeWindow also uses Muted and Line.
/// </summary>
internal static class Paint
{
    public static readonly SolidColorBrush Ink = new(Color.FromRgb(31, 41, 55));
    public static readonly SolidColorBrush Muted = new(Color.FromRgb(107, 114, 128));
    public static readonly SolidColorBrush Faint = new(Color.FromRgb(154, 163, 173));
    public static readonly SolidColorBrush Line = new(Color.FromRgb(227, 231, 237));
    public static readonly SolidColorBrush Soft = new(Color.FromRgb(251, 252, 254));
    public static readonly SolidColorBrush Page = new(Color.FromRgb(244, 246, 249));
    public static readonly SolidColorBrush Green = new(Color.FromRgb(27, 127, 75));
    public static readonly SolidColorBrush Amber = new(Color.FromRgb(138, 90, 0));
    public static readonly SolidColorBrush Blue = new(Color.FromRgb(13, 71, 161));
}

// Uma linha do preview de importacao com os arquivos que a compoem.
public sealed class ImportRow
{
    public string Title { get; init; } = "";

    public string Config { get; init; } = "";

    public string Conference { get; init; } = "";

    public string ConferenceDetail { get; init; } = "";

    public bool HasSheet { get; init; }

    public bool Warning { get; init; }

    public List<ImportFile> FileItems { get; init; } = new();

    /// <summary>
    /// Counts all files whether selected or not, while Marcados counts only the selected ones.
    /// </summary>
    public int Files => FileItems.Count;

    // Quantos arquivos da linha ainda estao marcados.
    public int Marcados => FileItems.Count(f => f.Selected);
}

// Um arquivo que compoe a linha de importacao.
public sealed class ImportFile
{
    public string Path { get; init; } = "";

    public string Label { get; init; } = "";

    /// <summary>
    /// Settable, so toggling it changes the row's Marcados on the next read.
    /// </summary>
    public bool Selected { get; set; } = true;

    public int? Pages { get; init; }

    public string Tipo
    {
        get
        {
            var ext = System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();
            // Extensions of 1 to 4 characters are shown uppercase without the dot, e.g.
            // "notes.pdf" gives "PDF". No extension, or a longer one such as ".backup", gives
            // "ARQ".
            return ext.Length is > 0 and <= 4 ? ext : "ARQ";
        }
    }
}
