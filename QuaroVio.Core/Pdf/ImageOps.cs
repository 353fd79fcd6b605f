using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace QuaroVio.Core.Pdf;

/// <summary>
/// Operações de pixel nos bitmaps renderizados — exclusivas para impressão
/// (p/b e detecção de página colorida).
/// </summary>
public static class ImageOps
{
    /// <summary>
    /// Converte cada pixel para cinza preservando o alfa, usando os pesos
    /// 299/587/114 em ponto fixo (/1000). Lê os pixels do próprio bitmap
    /// (<see cref="ImageLockMode.ReadWrite"/>), aplica e devolve, sem
    /// alocar um bitmap intermediário.
    /// </summary>
    public static void ToGrayscaleInPlace(Bitmap bmp)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            // Stride is taken as absolute so a bottom-up bitmap still copies every row; the buffer
            // covers padding bytes too, which are processed like pixels.
            int bytes  = Math.Abs(data.Stride) * data.Height;
            var buffer = new byte[bytes];
            Marshal.Copy(data.Scan0, buffer, 0, bytes);

            // Formato PArgb (pré-multiplicado): os pesos são aplicados sobre
            // os valores como estão, sem desmultiplicar.
            for (int i = 0; i < bytes; i += 4)
            {
                // Bytes are in BGRA order in memory, so index i is blue and i+3 is alpha, which is
                // left untouched.
                byte b = buffer[i], g = buffer[i + 1], r = buffer[i + 2];
                // luminância Rec.601 (0.299/0.587/0.114).
                byte y = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                buffer[i]     = y;
                buffer[i + 1] = y;
                buffer[i + 2] = y;
            }

            // Writing back is required because the loop only changed the managed copy, not the
            // locked pixels.
            Marshal.Copy(buffer, 0, data.Scan0, bytes);
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>
    /// Percentual de pixels coloridos — detector de página colorida.
    /// Pixels quase brancos (todos os canais acima de 248) entram só no total;
    /// os demais contam como coloridos quando a diferença entre o maior e o
    /// menor canal atinge <paramref name="chromaThreshold"/>.
    /// </summary>
    public static double MeasureColorCoverage(Bitmap bmp, int chromaThreshold = 16)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            int bytes  = Math.Abs(data.Stride) * data.Height;
            var buffer = new byte[bytes];
            Marshal.Copy(data.Scan0, buffer, 0, bytes);
            long colored = 0, total = 0;
            // The i + 3 bound stops a partial trailing group from reading past the buffer.
            for (int i = 0; i + 3 < bytes; i += 4)
            {
                byte b = buffer[i], g = buffer[i + 1], r = buffer[i + 2];
                // Near-white pixels count toward the total but never as coloured, so paper
                // background and light antialiasing lower the percentage.
                if (r > 248 && g > 248 && b > 248) { total++; continue; }

                // Chroma is the spread between the largest and smallest channel; a grey pixel has
                // zero spread whatever its brightness.
                int max = Math.Max(r, Math.Max(g, b));
                int min = Math.Min(r, Math.Min(g, b));
                if (max - min >= chromaThreshold) colored++;
                total++;
            }
            // An empty bitmap yields 0 instead of dividing by zero; the result ranges from 0 to
            // 100.
            return total == 0 ? 0d : colored * 100.0 / total;
        }
        finally { bmp.UnlockBits(data); }
    }
}
