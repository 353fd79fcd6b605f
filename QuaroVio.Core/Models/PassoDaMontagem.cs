using QuaroVio.Core.Idiomas;

namespace QuaroVio.Core.Models;

/// <summary>Um passo de uma montagem.</summary>
public sealed class PassoDaMontagem
{
    public TipoDoPasso Tipo { get; set; }

    /// <summary>Páginas que este passo usa (ex.: "1-5"); vazio significa o arquivo inteiro.</summary>
    public string Paginas { get; set; } = "";

    /// <summary>Bandeja do passo (ex.: "Traseira").</summary>
    public string Bandeja { get; set; } = "";

    /// <summary>Quantas folhas um passo <b>Puxar</b> traz já impressas da bandeja, sem imprimir.</summary>
    public int Folhas { get; set; } = 1;   // o passo "Puxar" só traz o que JÁ foi impresso

    /// <summary>Nome que aparece na tela (ex.: "Frente dos cheques").</summary>
    public string Nome { get; set; } = "";

    /// <summary>
    /// MemberwiseClone is a shallow copy, but every field here is a value type, an enum or an
    /// immutable string, so an edited copy never changes the step it was copied from.
    /// </summary>
    public PassoDaMontagem Clone() => (PassoDaMontagem)MemberwiseClone();

    /// <summary>Texto curto de cada passo: o que ele faz e de qual bandeja.</summary>
    public string Descrever()
    {
        // A tray that is only whitespace counts as no tray.
        var comBandeja = !string.IsNullOrWhiteSpace(Bandeja);
        if (Tipo == TipoDoPasso.PuxarFolha)
        {
            // For a pull step, a page range takes priority over Folhas, which is then not shown at
            // all.
            if (!string.IsNullOrWhiteSpace(Paginas))
                return comBandeja ? Idioma.F("Puxar as páginas {0} já impressas da {1}, sem imprimir", Paginas.Trim(), Bandeja)
                                  : Idioma.F("Puxar as páginas {0} já impressas, sem imprimir", Paginas.Trim());
            // A Folhas of zero or below reads as one sheet, so the text never says "0 folhas".
            var folhas = Folhas <= 1 ? Idioma.T("1 folha já impressa") : Idioma.F("{0} folhas já impressas", Folhas);
            return comBandeja ? Idioma.F("Puxar {0} da {1}, sem imprimir", folhas, Bandeja)
                              : Idioma.F("Puxar {0}, sem imprimir", folhas);
        }
        var oQue = string.IsNullOrWhiteSpace(Paginas) ? Idioma.T("o arquivo inteiro") : Idioma.F("páginas {0}", Paginas.Trim());
        return comBandeja ? Idioma.F("Imprimir {0} na {1}", oQue, Bandeja)
                          : Idioma.F("Imprimir {0}", oQue);
    }
}
