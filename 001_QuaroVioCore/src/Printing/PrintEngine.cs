using System.Drawing.Printing;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

/// <summary>Imprime os arquivos: cada folha planejada vira uma página do trabalho no spooler.</summary>
public sealed class PrintEngine
{
    /// <summary>O trabalho sai em frente e verso: livreto sempre sai; senão, quando o lado pede.</summary>
    public static bool IsDuplexActive(PrintProfile profile) =>
        profile.Imposition == ImpositionMode.SaddleStitchBooklet
        || profile.Duplex is Duplex.Vertical or Duplex.Horizontal;
}
