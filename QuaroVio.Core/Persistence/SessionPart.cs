using QuaroVio.Core.Models;

namespace QuaroVio.Core.Persistence
{
    /// <summary>Uma parte do trabalho em disco: título, pasta, número, ficha e se está aberta.</summary>
    public sealed class SessionPart
    {
        public string Titulo { get; set; } = "";
        public string Pasta { get; set; } = "";
        public int Numero { get; set; }
        public string? Ficha { get; set; }
        public bool Aberta { get; set; }
    }
}
