/*
 * Preflight settings: an expected page width and height with a tolerance in millimetres, a
 * long-job page threshold, and a booklet-padding warning switch.
 */
namespace QuaroVio.Core.Preflight;

public sealed class PreflightOptions
{
    public double ExpectedWidthMm  { get; set; } = 210.0;  // A4
    public double ExpectedHeightMm { get; set; } = 297.0;
    public double ToleranceMm      { get; set; } = 3.0;
    public int LongJobPageThreshold { get; set; } = 200;
    public bool WarnBookletPadding { get; set; } = true;
}
