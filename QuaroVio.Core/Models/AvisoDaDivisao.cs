using System.Drawing.Printing;

namespace QuaroVio.Core.Models;

/// <summary>Um aviso explícito de intervenção humana antes de um trecho da tiragem.</summary>
public sealed record AvisoDaDivisao(string Codigo, string Texto, int De = 0, int Ate = 0);
