/*
 * Manages ICC color profiles kept in the Windows color folder and the program's own folder. Stored
 * values are bare file names when the file lies in one of those folders and full paths otherwise;
 * ParaGuardar makes them and Resolver turns them back into paths, searching the Windows folder
 * first. Cadastrar copies a profile into the program folder and Instalados lists what both folders
 * hold. MarcarNoDevMode returns a DEVMODE copy set to system color matching with a chosen intent.
 */
using System.IO;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

public static class PerfisDeCor
{
    /// <summary>
    /// Byte offsets of the ICM method and intent fields, each four bytes, so the intent ends at
    /// byte 196.
    /// </summary>
    private const int OffIcmMethod = 188;
    private const int OffIcmIntent = 192;

    private const uint DM_ICMMETHOD = 0x00800000;
    private const uint DM_ICMINTENT = 0x01000000;
    private const uint DMICMMETHOD_SYSTEM = 0x2;
    private const uint DMICM_SATURATE = 0x1;
    private const uint DMICM_CONTRAST = 0x2;
    private const uint DMICM_COLORIMETRIC = 0x3;

    public static string PastaDoWindows =>
        Path.Combine(Environment.SystemDirectory, "spool", "drivers", "color");

    public static string PastaDoPrograma =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroVio", "Perfis de cor");

    public static string Cadastrar(string origem)
    {
        Directory.CreateDirectory(PastaDoPrograma);
        var nome = Path.GetFileName(origem);
        var destino = Path.Combine(PastaDoPrograma, nome);
        // Skipped when source and destination are the same file, since copying a file onto itself
        // throws; otherwise a same-named profile is overwritten.
        if (!string.Equals(Path.GetFullPath(origem), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            File.Copy(origem, destino, overwrite: true);
        return nome;
    }

    public static List<(string Nome, string Arquivo)> Instalados()
    {
        var lista = new List<(string Nome, string Arquivo)>();
        // The Windows folder comes first, so a file name found in both folders is listed from
        // there; an error in a folder drops only the rest of that folder.
        foreach (var pasta in new[] { PastaDoWindows, PastaDoPrograma })
        {
            try
            {
                if (!Directory.Exists(pasta)) continue;
                foreach (var arquivo in Directory.EnumerateFiles(pasta))
                {
                    var ext = Path.GetExtension(arquivo);
                    if (!ext.Equals(".icc", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".icm", StringComparison.OrdinalIgnoreCase)) continue;

                    var nome = Path.GetFileName(arquivo);

                    // Files matching these prefixes or this exact name are left out.
                    if (nome.StartsWith("wscRGB", StringComparison.OrdinalIgnoreCase) ||
                        nome.StartsWith("wsRGB", StringComparison.OrdinalIgnoreCase) ||
                        nome.Equals("sRGB Color Space Profile.icm", StringComparison.OrdinalIgnoreCase) ||
                        nome.StartsWith("RSWOP", StringComparison.OrdinalIgnoreCase)) continue;

                    // Duplicates are matched on file name, ignoring case.
                    if (lista.Any(x => string.Equals(x.Arquivo, nome, StringComparison.OrdinalIgnoreCase))) continue;

                    lista.Add((Nome(nome), nome));
                }
            }
            catch { }
        }
        return lista.OrderBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Display name is the file name without extension; blank input gives "".
    /// </summary>
    public static string Nome(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "";
        return Path.GetFileNameWithoutExtension(valor.Trim());
    }

    public static string ParaGuardar(string caminho)
    {
        try
        {
            // Trailing separators are trimmed on both sides so a folder matches with or without
            // one; any path error leaves the value as given.
            var pasta = Path.GetDirectoryName(Path.GetFullPath(caminho))?.TrimEnd('\\', '/') ?? "";
            foreach (var dir in new[] { PastaDoWindows, PastaDoPrograma })
            {
                if (string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'), pasta, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFileName(caminho);
            }
        }
        catch { }
        return caminho;
    }

    public static string? Resolver(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        try
        {
            var v = valor.Trim();
            // A rooted path is returned only if the file exists; a bare name is tried in each
            // folder in order, and a blank, missing or failing value gives null.
            if (Path.IsPathRooted(v)) return File.Exists(v) ? v : null;
            foreach (var pasta in new[] { PastaDoWindows, PastaDoPrograma })
            {
                var candidato = Path.Combine(pasta, v);
                if (File.Exists(candidato)) return candidato;
            }
            return null;
        }
        catch { return null; }
    }

    public static byte[] MarcarNoDevMode(byte[] dm, IccIntent intencao)
    {
        // An invalid buffer, or one whose size field is under 196 bytes and so lacks the intent
        // field, comes back as the same array.
        if (!DevMode.LooksValid(dm)) return dm;
        if ((ushort)DevMode.ReadShort(dm, DevMode.OffSize) < 196) return dm;

        // Changes go to a copy, leaving the caller's buffer unchanged.
        var resultado = (byte[])dm.Clone();

        DevMode.WriteUInt(resultado, OffIcmMethod, DMICMMETHOD_SYSTEM);
        // Any intent other than Colorimetrica or Saturacao maps to contrast.
        DevMode.WriteUInt(resultado, OffIcmIntent, intencao switch
        {
            IccIntent.Colorimetrica => DMICM_COLORIMETRIC,
            IccIntent.Saturacao => DMICM_SATURATE,
            _ => DMICM_CONTRAST
        });
        // The field bits mark both values as set.
        DevMode.SetField(resultado, DM_ICMMETHOD);
        DevMode.SetField(resultado, DM_ICMINTENT);
        return resultado;
    }
}
