/*
 * Builds a name for a new order from its file paths. Sugerir takes the first path whose file name
 * survives Limpar, then SemRepetir appends a number until it clashes with no used name. If no path
 * gives a name, it falls back to "Pedido N".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaroVio.Core.Models
{
    public static class NomeSugeridoDePasta
    {
        public const int Maximo = 42;

        /// <summary>
        /// Strips a leading number of one to three digits followed by a separator or whitespace, so
        /// "01 - Relatorio" becomes "Relatorio".
        /// </summary>
        private static readonly Regex Dianteira = new(@"^\d{1,3}\s*[-–—._)\]]\s*|^\d{1,3}\s+", RegexOptions.Compiled);
        /// <summary>
        /// Removes one trailing part word, such as capa, vol 2 or final, but only when a space,
        /// dash or underscore precedes it.
        /// </summary>
        private static readonly Regex Peca = new(@"[\s\-–—_]+(miolo|miolos|capa|capas|verso|frente|anexo|anexos|parte\s*\d*|p\d+|pag\s*\d+|vol\s*\d*|volume\s*\d*|final|revisado|revisao|corrigido|novo|nova)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Copia = new(@"\s*(\(\d+\)|-\s*c[óo]pia(\s*\(\d+\))?|-\s*copy(\s*\(\d+\))?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Rejects a name made only of a part word. It also covers documento, digitalizar and scan,
        /// which Peca never strips.
        /// </summary>
        private static readonly Regex SoPeca = new(@"^(miolo|miolos|capa|capas|verso|frente|anexo|anexos|parte\s*\d*|p\d+|pag\s*\d+|vol\s*\d*|volume\s*\d*|final|revisado|revisao|corrigido|novo|nova|documento|digitalizar|scan)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Dá um nome ao novo pedido a partir dos arquivos dele: sai do primeiro arquivo
        /// com nome aproveitável, tira a bagunça em volta e coloca um número no fim até
        /// não repetir nenhum nome já usado.
        /// </summary>
        public static string Sugerir(IEnumerable<string> caminhos, IEnumerable<string> usados)
        {
            // A null list counts as empty, and blank entries are dropped.
            var jaExistem = (usados ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

            var doArquivo = DoPrimeiroArquivo(caminhos);
            if (doArquivo != null) return SemRepetir(doArquivo, jaExistem);

            // Returns the first free "Pedido i" for i from 1 to 499; past that, plain "Pedido" is
            // returned unchecked.
            for (var i = 1; i < 500; i++)
            {
                var candidato = $"Pedido {i}";
                if (!Existe(candidato, jaExistem)) return candidato;
            }

            return "Pedido";
        }

        private static string DoPrimeiroArquivo(IEnumerable<string> caminhos)
        {
            foreach (var caminho in caminhos ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(caminho)) continue;

                var limpo = Limpar(SoONome(caminho));
                if (limpo.Length > 0) return limpo;
            }

            return null;
        }

        private static string SoONome(string caminho)
        {
            var barra = caminho.LastIndexOfAny(new[] { '\\', '/' });
            var nome = barra < 0 ? caminho : caminho[(barra + 1)..];
            var ponto = nome.LastIndexOf('.');
            // Because the test is ponto > 0, ".env" stays whole and "a.b.pdf" gives "a.b".
            return ponto > 0 ? nome[..ponto] : nome;
        }

        public static string Limpar(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "";

            var texto = nome.Trim();
            // The copy suffix goes first so a part word becomes last: "Livro - miolo (2)" becomes
            // "Livro - miolo", then Peca leaves "Livro".
            texto = Copia.Replace(texto, "");
            texto = Dianteira.Replace(texto, "");

            // Stacked suffixes need repeated passes: "Livro capa final" loses " final", then "
            // capa", and the third pass changes nothing.
            for (var i = 0; i < 3; i++)
            {
                var antes = texto;
                texto = Peca.Replace(texto, "");
                if (antes == texto) break;
            }

            texto = texto.Replace('_', ' ').Replace('.', ' ');
            texto = Regex.Replace(texto, @"\s{2,}", " ").Trim(' ', '-', '–', '—', '.', '_');

            if (texto.Length > Maximo) texto = texto[..Maximo].TrimEnd();

            // Names made only of digits, like "123", are refused, so the next path is tried.
            if (texto.Length == 0 || texto.All(char.IsDigit) || SoPeca.IsMatch(texto)) return "";

            return texto;
        }

        /// <summary>
        /// The match ignores case under the current culture, so "livro" clashes with "Livro".
        /// </summary>
        private static bool Existe(string nome, List<string> usados) =>
            usados.Any(n => string.Equals(n, nome, StringComparison.CurrentCultureIgnoreCase));

        private static string SemRepetir(string nome, List<string> usados)
        {
            if (!Existe(nome, usados)) return nome;

            // If "Livro" and "Livro 2" are taken, this yields "Livro 3".
            for (var i = 2; i < 500; i++)
            {
                var candidato = $"{nome} {i}";
                if (!Existe(candidato, usados)) return candidato;
            }

            return nome;
        }
    }
}
