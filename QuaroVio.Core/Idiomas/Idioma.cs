using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaroVio.Core.Idiomas;

/// <summary>
/// Tradução da interface: a frase em português é a chave de busca nas tabelas de tradução.
///
///     descartarBtn.Text = Idioma.T("Excluir");
///
/// T() cai na frase em português quando a chave não existe no idioma escolhido.
/// Em português ele nem consulta as tabelas.
/// </summary>
public static class Idioma
{
    public const string Portugues = "pt";
    public const string Ingles = "en";
    public const string Espanhol = "es";
    public const string Automatico = "auto";

    public static string Atual { get; private set; } = Portugues;

    public static bool EmPortugues => Atual == Portugues;

    /// <summary>
    /// Aplica o idioma ao programa inteiro, inclusive à cultura de interface das threads.
    /// </summary>
    public static void Definir(string? escolha)
    {
        Atual = Resolver(escolha);
        try
        {
            var culture = Atual switch
            {
                Ingles => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Ingles
                    ? CultureInfo.CurrentUICulture : new CultureInfo("en-US"),
                Espanhol => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Espanhol
                    ? CultureInfo.CurrentUICulture : new CultureInfo("es-ES"),
                _ => new CultureInfo("pt-BR"),
            };
            // This sets both the default for new threads and the current thread, since the default
            // does not reach threads that are already running.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch
        {
        }
        // Cached results belong to the previous language, so they must go after a switch.
        lock (_trava) _cache.Clear();
    }

    /// <summary>Transforma o que o usuário escolheu no idioma que vai de fato.</summary>
    public static string Resolver(string? escolha)
    {
        var e = (escolha ?? "").Trim().ToLowerInvariant();
        if (e == Portugues || e == Ingles || e == Espanhol)
        {
            return e;
        }
        // "Automático": decide pelo idioma instalado no sistema; fora de português e espanhol, inglês.
        string sistema = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        // An empty installed language falls back to the current UI culture. Anything other than
        // Portuguese or Spanish resolves to English.
        if (string.IsNullOrEmpty(sistema)) sistema = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return sistema switch
        {
            Portugues => Portugues,
            Espanhol => Espanhol,
            _ => Ingles,
        };
    }

    /// <summary>Nome para mostrar na tela: no próprio idioma, não em código.</summary>
    public static string NomeDe(string codigo) => codigo switch
    {
        Portugues => "Português",
        Ingles => "English",
        Espanhol => "Español",
        _ => T("Automático"),
    };

    /// <summary>Sigla curta do idioma atual.</summary>
    public static string Sigla => Atual.ToUpperInvariant();

    /// <summary>
    /// Escolhe entre as três formas dadas; sem a forma do idioma atual, fica o português.
    /// </summary>
    public static string NaLingua(string pt, string en, string es) =>
        Atual == Ingles && !string.IsNullOrWhiteSpace(en)
            ? en
            : Atual == Espanhol && !string.IsNullOrWhiteSpace(es) ? es : pt;

    /// <summary>
    /// A busca: a correspondência inteira; depois a frase sem as margens em branco, com os
    /// espaços normalizados, pelos moldes com valores, e por fim em pedaços (linhas, frases e
    /// trechos separados por '·' ou ", ").
    /// </summary>
    private static string? Procurar(string texto)
    {
        var tabela = Atual == Espanhol ? Traducoes.Espanhol : Traducoes.Ingles;
        if (tabela.TryGetValue(texto, out var pura))
        {
            return pura;
        }

        // Margens em branco ficam onde estão; só o miolo é traduzido.
        string aparada = texto.Trim();
        if (aparada.Length != texto.Length)
        {
            if (aparada.Length == 0) return null;
            string? t = Procurar(aparada);
            if (t is null) return null;
            int no = texto.IndexOf(aparada, StringComparison.Ordinal);
            return texto[..no] + t + texto[(no + aparada.Length)..];
        }

        var curta = Normalizar(texto);
        // Normalizar returns the same instance when there is nothing to collapse, so the reference
        // check skips a lookup that already failed above.
        if (!ReferenceEquals(curta, texto) && tabela.TryGetValue(curta, out var iguala))
        {
            return iguala;
        }

        // Patterns are tried longest first, so a more specific phrase wins over a shorter one that
        // would also match.
        foreach (var molde in Moldes())
        {
            var m = molde.Regex.Match(curta);
            if (!m.Success)
            {
                continue;
            }
            var valores = new object[molde.Quantos];
            for (int i = 0; i < molde.Quantos; i++)
            {
                // Um valor que tem tradução própria entra traduzido.
                string trecho = m.Groups["p" + i].Value;
                // A placeholder that is absent from the pattern, such as {1} when only {0} and {2}
                // appear, has no group and comes out as an empty value.
                valores[i] = tabela.TryGetValue(trecho, out var igual) ? igual : trecho;
            }
            var lado = Atual == Espanhol ? molde.Es : molde.En;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, lado, valores);
            }
            catch (FormatException)
            {
                // A translated phrase with a bad placeholder ends the search with no translation
                // instead of trying other patterns or pieces.
                return null;
            }
        }

        // The pieces are translated one by one, recursively. Pieces with no translation keep their
        // Portuguese text, and the result counts only if at least one piece changed.
        if (texto.IndexOf('\n') >= 0)
        {
            var linhas = texto.Split('\n');
            bool algumaTrocou = false;
            for (int i = 0; i < linhas.Length; i++)
            {
                if (linhas[i].Trim().Length == 0)
                {
                    continue;
                }
                var troca = Procurar(linhas[i]);
                if (troca is not null)
                {
                    linhas[i] = troca;
                    algumaTrocou = true;
                }
            }
            if (algumaTrocou)
            {
                return string.Join("\n", linhas);
            }
        }

        // The split pattern has a capture group, so separators land at the odd indices. Stepping
        // by 2 touches only the text and joins everything back unchanged.
        var frases = _frases.Split(texto);
        if (frases.Length > 1)
        {
            bool algumaTrocou = false;
            for (int i = 0; i < frases.Length; i += 2)
            {
                if (frases[i].Trim().Length == 0)
                {
                    continue;
                }
                var troca = Procurar(frases[i]);
                if (troca is not null)
                {
                    frases[i] = troca;
                    algumaTrocou = true;
                }
            }
            if (algumaTrocou)
            {
                return string.Concat(frases);
            }
        }

        if (texto.Contains('·') || texto.Contains(", "))
        {
            // As above, the captured '·' and ", " separators sit at the odd indices and are kept
            // verbatim.
            var cada = _separadores.Split(texto);
            if (cada.Length > 1)
            {
                bool algumaTrocou = false;
                for (int i = 0; i < cada.Length; i += 2)
                {
                    if (cada[i].Trim().Length == 0)
                    {
                        continue;
                    }
                    var troca = Procurar(cada[i]);
                    if (troca is not null)
                    {
                        cada[i] = troca;
                        algumaTrocou = true;
                    }
                }
                if (algumaTrocou)
                {
                    return string.Concat(cada);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Junta quebras de linha, tabulações e espaços repetidos num espaço só.
    /// </summary>
    private static string Normalizar(string s)
        => s.IndexOfAny(new[] { '\n', '\r', '\t' }) < 0 && s.IndexOf("  ", StringComparison.Ordinal) < 0
            ? s
            : _espacos.Replace(s, " ").Trim();

    private static List<Molde>? _moldes;

    /// <summary>
    /// Cada frase com marcadores ({0}, {1}, ...) vira um padrão de busca. Os mais compridos
    /// vêm primeiro.
    /// </summary>
    private static List<Molde> Moldes()
    {
        if (_moldes != null)
        {
            return _moldes;
        }
        var lista = new List<Molde>();
        // Patterns come only from keys of the English table. The Spanish side falls back to the
        // Portuguese phrase when that key is missing in Spanish.
        foreach (var (pt, en) in Traducoes.Ingles)
        {
            if (!pt.Contains("{0"))
            {
                continue;
            }
            string frase = Normalizar(pt);
            var marcas = Regex.Matches(frase, @"\{(\d+)\}");
            if (marcas.Count == 0)
            {
                continue;
            }
            var padrao = new StringBuilder("^");
            int fim = 0;
            int maior = -1;
            var vistos = new HashSet<int>();
            bool valido = true;
            foreach (Match marca in marcas)
            {
                padrao.Append(Regex.Escape(frase.Substring(fim, marca.Index - fim)));
                int indice = int.Parse(marca.Groups[1].Value);
                // A repeated placeholder would need two groups with the same name, so the phrase
                // is skipped as a pattern.
                if (!vistos.Add(indice))
                {
                    valido = false;
                    break;
                }
                int depois = marca.Index + marca.Length;
                // Marcador na ponta da frase, colado a uma palavra: o valor não leva minúsculas.
                bool naPonta = (marca.Index == 0 && depois + 1 < frase.Length
                                && frase[depois] == ' ' && char.IsLetter(frase[depois + 1]))
                               || (depois == frase.Length && marca.Index >= 2
                                   && frase[marca.Index - 1] == ' ' && char.IsLetter(frase[marca.Index - 2]));
                // An edge value, such as "{0} arquivos", may contain no lowercase letter. This
                // stops it from absorbing words. Elsewhere a value can be any text that does not
                // cross a sentence end (". " "! " "? ").
                padrao.Append(naPonta
                    ? $@"(?<p{indice}>[^\p{{Ll}}]+?)"
                    : $@"(?<p{indice}>(?:(?![.!?]\s)[\s\S])+?)");
                maior = Math.Max(maior, indice);
                fim = depois;
            }
            if (!valido)
            {
                continue;
            }
            padrao.Append(Regex.Escape(frase.Substring(fim))).Append('$');
            string es = Traducoes.Espanhol.TryGetValue(pt, out var espanhol) ? espanhol : pt;
            lista.Add(new Molde(
                new Regex(padrao.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                maior + 1, en, es));
        }
        // Longest pattern first means the most literal text, so the pattern that pins down the
        // most wins.
        lista.Sort((a, b) => b.Regex.ToString().Length.CompareTo(a.Regex.ToString().Length));
        _moldes = lista;
        return lista;
    }

    private sealed record Molde(Regex Regex, int Quantos, string En, string Es);

    private static readonly Regex _separadores = new(@"(\s*·\s*|, )", RegexOptions.Compiled);

    private static readonly Regex _frases = new(@"(?<=[.!?])(\s+)(?=\S)", RegexOptions.Compiled);

    private static readonly Regex _espacos = new(@"\s+", RegexOptions.Compiled);

    private static readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);

    private static readonly object _trava = new();

    /// <summary>
    /// Traduz a frase para o idioma atual; sem tradução, devolve a própria frase.
    /// </summary>
    public static string T(string texto)
    {
        if (texto is null)
        {
            return "";
        }
        if (EmPortugues || texto.Length == 0)
        {
            return texto;
        }
        // The cache is shared, so lookups and inserts are serialized under one lock.
        lock (_trava)
        {
            if (_cache.TryGetValue(texto, out var pronto))
            {
                return pronto;
            }
            // A miss is also cached, as the Portuguese text itself, so it is not searched again.
            var traduzido = Procurar(texto) ?? texto;
            // The cache is capped by clearing it completely once it passes 20000 entries, rather
            // than evicting single entries.
            if (_cache.Count > 20000)
            {
                _cache.Clear();
            }
            _cache[texto] = traduzido;
            return traduzido;
        }
    }

    /// <summary>
    /// Traduz o molde e aplica <c>string.Format</c>: os valores não pedem tradução.
    /// </summary>
    public static string F(string molde, params object?[] valores)
    {
        // Values are placed after the search, so they are never translated. Formatting uses the
        // current culture, so numbers follow the chosen language.
        var texto = EmPortugues ? molde : (Procurar(molde) ?? molde);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, texto, valores);
        }
        catch (FormatException)
        {
            // Tradução que perdeu um marcador: melhor o molde em português do que
            // derrubar a operação.
            return string.Format(CultureInfo.CurrentCulture, molde, valores);
        }
    }
}
