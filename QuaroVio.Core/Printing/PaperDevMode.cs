using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

public static class PaperDevMode
{
    public static void Escrever(byte[] dm, PaperInfo paper)
    {
        // Paper size is set by its raw kind; custom length and width are zeroed and their field
        // bits cleared so the driver uses the kind.
        DevMode.WriteShort(dm, 78, (short)paper.RawKind);

        DevMode.SetField(dm, 0x00000002u);
        DevMode.WriteShort(dm, 80, 0);
        DevMode.WriteShort(dm, 82, 0);
        DevMode.ClearField(dm, 0x0000000Cu);
        DevMode.ClearField(dm, 0x00010000u);
    }
}
