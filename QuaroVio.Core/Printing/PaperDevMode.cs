/*
 * Writes a paper size into a DEVMODE byte buffer in place: sets the size code and its flag, then
 * zeroes custom length and width and clears their flags and the form-name flag.
 */
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

public static class PaperDevMode
{
    public static void Escrever(byte[] dm, PaperInfo paper)
    {
        DevMode.WriteShort(dm, DevMode.OffPaperSize, (short)paper.RawKind);

        DevMode.SetField(dm, DevMode.DM_PAPERSIZE);
        DevMode.WriteShort(dm, DevMode.OffPaperLength, 0);
        DevMode.WriteShort(dm, DevMode.OffPaperWidth, 0);
        DevMode.ClearField(dm, DevMode.DM_PAPERLENGTH | DevMode.DM_PAPERWIDTH);
        DevMode.ClearField(dm, DevMode.DM_FORMNAME);
    }
}
