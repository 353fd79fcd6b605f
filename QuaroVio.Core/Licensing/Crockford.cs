namespace QuaroVio.Core.Licensing;

/// <summary>
/// Codificação em base 32 de Crockford. O alfabeto deixa de fora as letras que se
/// confundem com números: ao ler o que a pessoa digitou, o I e o L viram 1, o O
/// vira 0 e o U vira V.
/// </summary>
public static class Crockford
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(byte[] bytes)
    {
        var sb = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            // Buffer grows each byte and old bits are never masked off; only the low bits are
            // read, so the upper bits shifting out of the int do no harm.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                // Takes the top five unread bits. Example: byte 0xFF gives bits 11111, output "Z",
                // with 3 bits left over.
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are padded with zeros on the right, so one byte always becomes two
        // characters.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>Devolve os bytes, ou atira exceção quando tem caractere fora do alfabeto.</summary>
    public static byte[] Decode(string text)
    {
        var result = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in text)
        {
            int v = Alphabet.IndexOf(ch);
            if (v < 0) throw new FormatException("Caractere inválido: " + ch);
            buffer = (buffer << 5) | v;
            bits += 5;
            // At most one byte is ready per character, since 5 new bits never push the count past
            // 12.
            if (bits >= 8)
            {
                // Trailing bits under 8 are dropped, which throws away the padding Encode added.
                result.Add((byte)((buffer >> (bits - 8)) & 255));
                bits -= 8;
            }
        }
        return result.ToArray();
    }

    /// <summary>Limpa o que a pessoa digitou, conserta confusões do jeito de Crockford e tira espaço e traço.</summary>
    public static string? Normalize(string? input, int length)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var raw in (input ?? "").ToUpperInvariant())
        {
            // Look-alikes are swapped before the alphabet check, so "O" and "L" from the user pass
            // as "0" and "1".
            var ch = raw switch { 'O' => '0', 'I' or 'L' => '1', 'U' => 'V', _ => raw };
            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '.' || ch == '_') continue;
            if (Alphabet.IndexOf(ch) < 0) return null;
            sb.Append(ch);
        }
        // The length is counted after separators are removed, so dashes the user typed don't
        // matter.
        if (sb.Length != length) return null;
        var s = sb.ToString();
        // Groups of four joined by dashes, with a shorter last one: length 10 gives
        // "ABCD-EFGH-JK".
        return string.Join("-", Enumerable.Range(0, (length + 3) / 4)
            .Select(i => s.Substring(i * 4, Math.Min(4, length - i * 4))));
    }
}
