using System;
using System.Text;
using System.Runtime.InteropServices;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Acesso tipado ao blob binário DEVMODEW (MSDN), trafegado como byte[] — o que permite
/// persistir e reaplicar as configurações sem mantê-las em memória não gerenciada.
/// Os offsets cobrem só a parte pública; o restante do buffer — os campos
/// privados dos drivers — é copiado e devolvido intacto, sem ser decodificado.
/// </summary>
public static class DevMode
{
    // --- Offsets da parte pública (x64) ---
    public const int OffSize = 68;          // WORD dmSize
    public const int OffDriverExtra = 70;   // WORD dmDriverExtra
    public const int OffFields = 72;        // DWORD dmFields
    public const int OffOrientation = 76;   // short dmOrientation
    public const int OffPaperSize = 78;     // short dmPaperSize
    public const int OffPaperLength = 80;   // short dmPaperLength (décimos de mm)
    public const int OffPaperWidth = 82;    // short dmPaperWidth (décimos de mm)
    public const int OffCopies = 86;        // short dmCopies
    public const int OffDefaultSource = 88; // short dmDefaultSource
    public const int OffColor = 92;         // short dmColor
    public const int OffDuplex = 94;        // short dmDuplex
    public const int OffCollate = 100;      // short dmCollate
    public const int OffFormName = 102;     // WCHAR[32]

    // --- Bits de dmFields ---
    public const uint DM_ORIENTATION = 0x00000001;
    public const uint DM_PAPERSIZE = 0x00000002;
    public const uint DM_PAPERLENGTH = 0x00000004;
    public const uint DM_PAPERWIDTH = 0x00000008;
    public const uint DM_COPIES = 0x00000100;
    public const uint DM_DEFAULTSOURCE = 0x00000200;
    public const uint DM_COLOR = 0x00000800;
    public const uint DM_DUPLEX = 0x00001000;
    public const uint DM_COLLATE = 0x00008000;
    public const uint DM_FORMNAME = 0x00010000;

    // --- Valores ---
    public const short ORIENT_PORTRAIT = 1;
    public const short ORIENT_LANDSCAPE = 2;
    public const short COLOR_MONOCHROME = 1;
    public const short COLOR_COLOR = 2;
    public const short DUPLEX_SIMPLEX = 1;
    public const short DUPLEX_VERTICAL = 2;
    public const short DUPLEX_HORIZONTAL = 3;
    public const short COLLATE_FALSE = 0;
    public const short COLLATE_TRUE = 1;

    // --- Dimensões de campo (CCHDEVICENAME/CCHFORMNAME) ---
    public const int CchDeviceName = 32;
    public const int CchFormName = 32;

    public static string ReadDeviceName(byte[] dm)
    {
        // The device name occupies the first 64 bytes, which is 32 UTF-16 characters. A shorter
        // buffer reads as "".
        if (dm.Length < 64) return "";
        var s = Encoding.Unicode.GetString(dm, 0, 64);
        var nul = s.IndexOf('\0');
        // A field with no NUL returns all 32 characters.
        return nul < 0 ? s : s[..nul];
    }

    public static void WriteDeviceName(byte[] dm, string printerName)
    {
        if (dm.Length < 64) return;
        var n = (printerName ?? "").Trim();
        // Names are cut to 31 characters, leaving room for the terminating NUL inside the
        // 32-character field.
        if (n.Length > CchDeviceName - 1) n = n[..(CchDeviceName - 1)];
        Array.Clear(dm, 0, 64);
        var bytes = Encoding.Unicode.GetBytes(n);
        // At most 31 UTF-16 units (62 bytes) are copied, so the 32nd unit stays zero as the
        // terminator.
        Array.Copy(bytes, 0, dm, 0, Math.Min(bytes.Length, 2 * (CchDeviceName - 1)));
    }

    public static short ReadShort(byte[] dm, int offset)
        => offset + 2 > dm.Length ? (short)0 : BitConverter.ToInt16(dm, offset);

    public static uint ReadUInt(byte[] dm, int offset)
        => offset + 4 > dm.Length ? 0u : BitConverter.ToUInt32(dm, offset);

    public static void WriteShort(byte[] dm, int offset, short value)
    {
        // Writes outside the buffer are silently dropped.
        if (offset + 2 > dm.Length) return;
        BitConverter.GetBytes(value).CopyTo(dm, offset);
    }

    public static void WriteUInt(byte[] dm, int offset, uint value)
    {
        if (offset + 4 > dm.Length) return;
        BitConverter.GetBytes(value).CopyTo(dm, offset);
    }

    /// <summary>
    /// These are read-modify-write on dmFields, so other bits keep their values. On a buffer too
    /// short for dmFields, reads give 0 and writes do nothing.
    /// </summary>
    public static void SetField(byte[] dm, uint bit) => WriteUInt(dm, OffFields, ReadUInt(dm, OffFields) | bit);
    public static void ClearField(byte[] dm, uint bits) => WriteUInt(dm, OffFields, ReadUInt(dm, OffFields) & ~bits);
    public static bool HasField(byte[] dm, uint bit) => (ReadUInt(dm, OffFields) & bit) != 0;

    /// <summary>
    /// True quando o campo cabe no buffer recebido e, quando dmSize informa um tamanho
    /// público positivo, também cabe dentro dessa parte pública.
    /// dmSize &lt;= 0: testa só o buffer.
    /// </summary>
    private static bool CabeNoPublico(byte[] dm, int offset, int bytes)
    {
        if (offset + bytes > dm.Length) return false;
        var publico = ReadShort(dm, OffSize);
        // A dmSize of zero or less is ignored, and only the buffer length limits the field.
        return publico <= 0 || offset + bytes <= publico;
    }

    /// <summary>
    /// dmFormName, quando cabe na parte pública. Nunca lança — caso contrário retorna "".
    /// </summary>
    public static string ReadFormName(byte[] dm)
    {
        if (!CabeNoPublico(dm, OffFormName, 2 * CchFormName)) return "";
        var s = Encoding.Unicode.GetString(dm, OffFormName, 2 * CchFormName);
        var nul = s.IndexOf('\0');
        return nul < 0 ? s : s[..nul];
    }

    /// <summary>
    /// Escreve dmFormName. False (sem lançar) quando o campo não cabe na parte pública
    /// ou o nome é vazio/longo demais.
    /// </summary>
    public static bool WriteFormName(byte[] dm, string nome)
    {
        if (!CabeNoPublico(dm, OffFormName, 2 * CchFormName)) return false;
        var n = (nome ?? "").Trim();
        // Unlike the device name, an empty or too-long form name is rejected rather than
        // truncated, and the buffer is left untouched.
        if (n.Length == 0 || n.Length > CchFormName - 1) return false;
        Array.Clear(dm, OffFormName, 2 * CchFormName);
        var bytes = Encoding.Unicode.GetBytes(n);
        Array.Copy(bytes, 0, dm, OffFormName, Math.Min(bytes.Length, 2 * (CchFormName - 1)));
        return true;
    }

    /// <summary>
    /// Tamanho total do DEVMODE = tamanho da parte pública (dmSize) + parte privada
    /// que o driver anexou depois (dmDriverExtra). Fora do buffer, vale o tamanho do buffer.
    /// </summary>
    public static int TotalSize(byte[] dm)
    {
        var publico = ReadShort(dm, OffSize);
        var extra = ReadShort(dm, OffDriverExtra);
        var total = publico + extra;
        // For example, dmSize 220 and dmDriverExtra 100 give 320 when the array has at least 320
        // bytes. A sum that is non-positive or larger than the array gives dm.Length instead.
        return total <= 0 || total > dm.Length ? dm.Length : total;
    }

    public static bool LooksValid(byte[] dm)
    {
        if (dm == null || dm.Length < 104) return false;
        var size = ReadShort(dm, OffSize);
        var extra = ReadShort(dm, OffDriverExtra);
        // dmSize must reach at least OffCollate (100), and the declared public + private size must
        // fit inside the array.
        return size >= OffCollate && extra >= 0 && size + extra <= dm.Length;
    }

    /// <summary>Copia para memória não gerenciada (HGLOBAL, uso do chamador).</summary>
    public static IntPtr ToUnmanaged(byte[] dm)
    {
        // dmSize (parte pública) + dmDriverExtra (parte privada do driver): o buffer aqui
        // abrange público+privado para que nada seja truncado na cópia.
        var publico = ReadShort(dm, OffSize);
        var extra = ReadShort(dm, OffDriverExtra);
        var total = publico + extra;
        // The allocation is the larger of the buffer length and dmSize + dmDriverExtra, so a
        // header claiming more than the array holds still gets a block of that size. A negative
        // sum counts as 0.
        var cb = Math.Max(dm.Length, Math.Max(total, 0));
        var p = Marshal.AllocHGlobal(cb);
        // Bytes past the array are zero-filled, so the driver never reads uninitialised memory in
        // the part the header declares but the array lacks.
        for (int i = dm.Length; i < cb; i++) Marshal.WriteByte(p, i, 0);
        Marshal.Copy(dm, 0, p, dm.Length);
        return p;
    }

    /// <summary>
    /// Lê o DEVMODE de um ponteiro não gerenciado capturando o TAMANHO TOTAL (público + privado),
    /// para que a parte privada do driver (dmDriverExtra) não seja truncada.
    /// Fallback: tamanho informado.
    /// </summary>
    public static byte[] FromUnmanaged(IntPtr p, int fallbackSize)
    {
        // The header fields are read straight from p, so p must point to at least OffFormName
        // bytes of readable memory.
        var publico = Marshal.ReadInt16(p, OffSize);
        var extra = Marshal.ReadInt16(p, OffDriverExtra);
        var total = publico + extra;
        // fallbackSize is the upper bound. For example, dmSize 220 and dmDriverExtra 1000 copy
        // 1220 bytes, but only if fallbackSize is at least 1220. A zero or negative sum also falls
        // back to fallbackSize.
        if (total <= 0 || total > fallbackSize) total = fallbackSize;
        var copia = new byte[total];
        Marshal.Copy(p, copia, 0, total);
        return copia;
    }
}
