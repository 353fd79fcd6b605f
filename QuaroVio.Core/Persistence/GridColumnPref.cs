/*
 * Holds one grid column's preferences: a key, visibility (default shown), order (default -1) and
 * width (default 0).
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Persistence;

public sealed class GridColumnPref
{
    public string Key { get; set; } = "";
    public bool Visible { get; set; } = true;
    public int Order { get; set; } = -1;
    public double Width { get; set; }
}
