using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Instructions;

/// <summary>Um arquivo que a ficha diz que o pedido traz, com as páginas dele quando ela diz.</summary>
public sealed record ExpectedFile(string Name, int? Pages);

/// <summary>
/// Leitura da ficha do pedido: cabeçalho, configurações pedidas, arquivos esperados e o que
/// ficou sem entender.
/// </summary>
public sealed class OrderSheet
{
    public string SourcePath { get; set; } = "";
    public string FileName => Path.GetFileName(SourcePath);
    public string RawText { get; set; } = "";

    // Cabecalho operacional.
    public string? OrderNumber { get; set; }
    public string? CustomerName { get; set; }
    public string? StoreName { get; set; }
    public string? Title { get; set; }
    public string? DateText { get; set; }

    // Configurações estruturadas (nulo = ficha não disse).
    public int? Copies { get; set; }
    public ColorMode? Color { get; set; }
    public Duplex? Duplex { get; set; }
    public bool? Booklet { get; set; }
    public Duplex? BindingEdge { get; set; }

    /// <summary>
    /// O lado do frente e verso veio do lado do espiral dito na ficha.
    /// </summary>
    public bool EdgeFromBinding { get; set; }
    public string? PaperSize { get; set; }
    public string? PaperName { get; set; }
    public int? PaperWeight { get; set; }
    public string? CoverPaper { get; set; }

    // Expectativa de arquivos (pedido multi-produto) e rastreio.
    public List<ExpectedFile> ExpectedFiles { get; } = new();
    public List<string> Notes { get; } = new();
    public List<string> Unknown { get; } = new();
    public List<string> Conflicts { get; } = new();

    /// <summary>A ficha trouxe alguma configuração.</summary>
    public bool HasAnySetting =>
        Copies.HasValue || Color.HasValue || Duplex.HasValue || Booklet.HasValue
        || PaperWeight.HasValue || !string.IsNullOrEmpty(PaperSize) || !string.IsNullOrEmpty(PaperName);

    /// <summary>Título do painel: número do pedido e cliente, ou o título do serviço.</summary>
    public string HeaderTitle()
    {
        // Whitespace-only order numbers count as missing, so the title never shows a bare "Pedido
        // #".
        string order = string.IsNullOrWhiteSpace(OrderNumber) ? "" : "Pedido #" + OrderNumber;
        string customer = CustomerName ?? "";

        string title;
        if (!string.IsNullOrEmpty(order) && !string.IsNullOrEmpty(customer))
        {
            title = order + " - " + customer;
        }
        else if (!string.IsNullOrEmpty(order))
        {
            title = order;
        }
        else if (!string.IsNullOrEmpty(customer))
        {
            title = customer;
        }
        else
        {
            // The service title is used only when there is neither an order number nor a customer;
            // the result may be empty.
            title = Title ?? "";
        }
        return title;
    }

    /// <summary>Linha abaixo do título: serviço, loja e data.</summary>
    public string HeaderSubtitle()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Title)) parts.Add(Title!);
        if (!string.IsNullOrWhiteSpace(StoreName)) parts.Add("loja " + StoreName);
        if (!string.IsNullOrWhiteSpace(DateText)) parts.Add(DateText!);
        return string.Join(" · ", parts);
    }

    /// <summary>Resumo de uma linha do que o pedido pede, pra operação bater o olho.</summary>
    public string DescribeSettings()
    {
        var p = new List<string>();
        // A single copy is left out of the summary, so only runs of 2 or more show up; null and 1
        // read the same.
        if (Copies is > 1) p.Add($"{Copies} cópias");
        if (Color == ColorMode.Color) p.Add("Colorido");
        else if (Color == ColorMode.Grayscale) p.Add("Preto e branco");
        // Duplex.Vertical is shown as the long edge and Horizontal as the short edge; Default and
        // null add nothing.
        if (Duplex == System.Drawing.Printing.Duplex.Simplex) p.Add("Só frente");
        else if (Duplex == System.Drawing.Printing.Duplex.Vertical)
        {
            p.Add(EdgeFromBinding
                ? "Frente e verso - lado maior (lado do espiral)"
                : "Frente e verso - lado maior");
        }
        else if (Duplex == System.Drawing.Printing.Duplex.Horizontal)
        {
            p.Add(EdgeFromBinding
                ? "Frente e verso - lado menor (lado do espiral)"
                : "Frente e verso - lado menor");
        }
        if (Booklet == true) p.Add("Livreto");
        if (!string.IsNullOrWhiteSpace(PaperSize)) p.Add(PaperSize!);
        if (!string.IsNullOrWhiteSpace(PaperName)) p.Add(PaperName!);
        // With nothing to list, the summary becomes a sentence instead of an empty string, so the
        // panel line is never blank.
        return p.Count == 0 ? "a ficha não traz configuração" : string.Join(" · ", p);
    }
}

/// <summary>
/// Regra de bandeja por impressora: peso do papel e/ou palavra-chave do nome do papel.
/// </summary>
public sealed class TrayRule
{
    public string PrinterName { get; set; } = "";
    public string PaperKeyword { get; set; } = "";
    public int Weight { get; set; }
    public string Tray { get; set; } = "";

    public string Describe()
    {
        // A zero weight means the rule ignores weight, so it is left out of the text. For example,
        // keyword "couche" with 300 gives "couche 300g", and neither gives "qualquer papel".
        string what = Weight > 0 ? $"{Weight}g" : "";
        if (!string.IsNullOrWhiteSpace(PaperKeyword))
        {
            what = string.IsNullOrEmpty(what) ? PaperKeyword : $"{PaperKeyword} {what}";
        }
        if (string.IsNullOrEmpty(what)) what = "qualquer papel";
        return $"{what} -> {Tray}";
    }
}

public sealed class TrayMap
{
    public List<TrayRule> Rules { get; set; } = new();

    /// <summary>
    /// A bandeja para o par impressora + papel. Do mais específico pro mais geral: peso e
    /// palavra-chave juntos ganham de peso sozinho, que ganha de palavra-chave sozinha.
    /// </summary>
    public string? Find(string printerName, int? weight, string? paperName)
    {
        // Rules are grouped by printer, so with no printer name there is nothing to match.
        if (string.IsNullOrWhiteSpace(printerName)) return null;

        // Rules without a tray are dropped up front, so no tier can return an empty tray. Printer
        // names match without regard to case.
        var candidatas = Rules
            .Where(r => !string.IsNullOrWhiteSpace(r.Tray))
            .Where(r => string.Equals(r.PrinterName, printerName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidatas.Count == 0) return null;

        string paper = InstructionParser.Norm(paperName ?? "");
        // An empty keyword matches any paper. Otherwise the normalized keyword must appear inside
        // the normalized paper name, so "couche" matches "Couche Brilho 150".
        bool Bate(TrayRule r) => string.IsNullOrWhiteSpace(r.PaperKeyword)
                                 || paper.Contains(InstructionParser.Norm(r.PaperKeyword));
        bool PesoIgual(TrayRule r) => r.Weight == 0 || (weight.HasValue && r.Weight == weight.Value);

        // First tier: the rule sets both a weight and a keyword, and both must match. PesoIgual
        // allows a weight of 0, but Weight > 0 rules that out here, so an unknown order weight
        // never reaches this tier.
        var exata = candidatas.FirstOrDefault(r => r.Weight > 0
                                                   && !string.IsNullOrWhiteSpace(r.PaperKeyword)
                                                   && PesoIgual(r) && Bate(r));
        if (exata != null) return exata.Tray;

        // Second tier: a rule with only a weight, used only when the order states a weight. Within
        // each tier the first rule in list order wins.
        if (weight.HasValue)
        {
            var so_peso = candidatas.FirstOrDefault(r => r.Weight == weight.Value
                                                        && string.IsNullOrWhiteSpace(r.PaperKeyword));
            if (so_peso != null) return so_peso.Tray;
        }

        // Last tier: a rule with only a keyword. A rule with neither a weight nor a keyword is
        // never chosen by any tier.
        var so_tipo = candidatas.FirstOrDefault(r => r.Weight == 0
                                                    && !string.IsNullOrWhiteSpace(r.PaperKeyword)
                                                    && Bate(r));
        return so_tipo?.Tray;
    }

    public bool HasRulesFor(string printerName) => Rules.Any(r => string.Equals(
        r.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Leitura da ficha (.txt) do pedido.</summary>
public static class InstructionParser
{
    /// <summary>Texto para comparar: minúsculo, sem acento e com os espaços juntados.</summary>
    public static string Norm(string texto)
    {
        var sb = new System.Text.StringBuilder(texto.Length);
        foreach (var c in texto.Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return string.Join(' ', sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Lê a ficha: linhas "Campo: valor", a lista de arquivos (linhas abaixo de "Arquivos:") e as
    /// observações. O que não se entende vai para <see cref="OrderSheet.Unknown"/>.
    /// </summary>
    public static OrderSheet ParseFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string texto;
        // O Bloco de Notas antigo grava em ANSI: o que não é UTF-8 é lido como Latin-1.
        try { texto = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { texto = Encoding.Latin1.GetString(bytes); }
        texto = texto.TrimStart('\uFEFF');

        var s = new OrderSheet { SourcePath = path, RawText = texto };
        string? secao = null;      // "arquivos" ou "obs": as linhas soltas continuam a lista
        string? ladoDito = null;   // o texto do lado, para saber se ele disse a borda
        foreach (var bruta in texto.Split('\n'))
        {
            var linha = bruta.Trim();
            // Linha em branco fecha a lista.
            if (linha.Length == 0) { secao = null; continue; }

            var item = linha.TrimStart('-', '*', '•', '·', ' ', '\t');
            int doisPontos = linha.IndexOf(':');
            if (secao != null && (item.Length < linha.Length || doisPontos < 0)) { NaLista(s, secao, item); continue; }
            if (doisPontos > 0 && Campo(s, Norm(linha[..doisPontos]), linha[(doisPontos + 1)..].Trim(), linha, ref secao, ref ladoDito)) continue;
            if (secao != null) NaLista(s, secao, item);
            else s.Unknown.Add(linha);
        }

        // Frente e verso sem a borda: vale o lado do espiral.
        if (s.Duplex == Duplex.Vertical && s.BindingEdge is { } espiral && Borda(ladoDito ?? "") == null)
        {
            s.Duplex = espiral;
            s.EdgeFromBinding = true;
        }
        return s;
    }

    /// <summary>O lado da impressão escrito no nome do arquivo ou, se não, no da pasta.</summary>
    public static Duplex? SideFromName(string? folder, string? file)
        => Lado(Path.GetFileNameWithoutExtension(file ?? "")) ?? Lado(folder ?? "");

    // Um campo conhecido. Devolve false quando a chave não é de campo nenhum.
    private static bool Campo(OrderSheet s, string k, string v, string linha, ref string? secao, ref string? ladoDito)
    {
        var n = Norm(v);
        bool entendeu = true;
        secao = null;
        if (k.Contains("arquivo"))
        {
            secao = "arquivos";
            if (v.Length > 0) NaLista(s, secao, v);
        }
        else if (k.StartsWith("obs"))
        {
            secao = "obs";
            if (v.Length > 0) s.Notes.Add(v);
        }
        else if (k.Contains("acabamento") || k.Contains("encaderna") || k.Contains("espiral"))
        {
            // Acabamento é com a operação: fica nas observações, como veio.
            s.Notes.Add(linha);
            if (k.Contains("encaderna") || k.Contains("espiral")) s.BindingEdge = Borda(n) ?? s.BindingEdge;
            if (n.Contains("livreto")) s.Booklet = true;
        }
        else if (k.Contains("cliente")) s.CustomerName = v;
        else if (k.Contains("loja")) s.StoreName = v;
        else if (k.StartsWith("data")) s.DateText = v;
        else if (k.Contains("servico") || k.Contains("titulo") || k.Contains("produto") || k.Contains("trabalho")) s.Title = v;
        else if (k.Contains("copia") || k.Contains("quantidade") || k.StartsWith("qtd") || k.Contains("exemplar"))
            entendeu = Numero(n) is { } c && Dizer(s, s.Copies, c, "Cópias", x => s.Copies = x);
        else if (k.Contains("capa")) s.CoverPaper = v;
        else if (k.Contains("gramatura"))
            entendeu = Numero(n) is { } g && Dizer(s, s.PaperWeight, g, "Gramatura", x => s.PaperWeight = x);
        else if (k.Contains("formato") || k.Contains("tamanho")) s.PaperSize = v;
        else if (k.Contains("papel")) Papel(s, v);
        else if (k is "cor" or "cores" || k.StartsWith("cor "))
            entendeu = Cor(n) is { } c && Dizer(s, s.Color, c, "Cor", x => s.Color = x);
        else if (k.Contains("livreto"))
            entendeu = SimNao(n) is { } b && Dizer(s, s.Booklet, b, "Livreto", x => s.Booklet = x);
        else if (k.Contains("lado") || k.Contains("frente") || k.Contains("duplex"))
        {
            // "Lado: frente e verso" ou "Frente e verso: sim".
            var lado = Lado(n) ?? SimNao(n) switch { true => Lado(k) ?? Duplex.Vertical, false => Duplex.Simplex, _ => null };
            entendeu = lado is { } d && Dizer(s, s.Duplex, d, "Lado da impressão", x => s.Duplex = x);
            if (entendeu) ladoDito = k + " " + n;
        }
        else if (k.StartsWith("impressao"))
        {
            // "Impressão: colorida, frente e verso" diz a cor e o lado juntos.
            var cor = Cor(n);
            var lado = Lado(n);
            if (cor is { } c) Dizer(s, s.Color, c, "Cor", x => s.Color = x);
            if (lado is { } d && Dizer(s, s.Duplex, d, "Lado da impressão", x => s.Duplex = x)) ladoDito = n;
            entendeu = cor != null || lado != null;
        }
        // Por último: "Data do pedido" e "Cliente do pedido" já ficaram acima.
        else if (k.Contains("pedido") || k == "os") s.OrderNumber = v.TrimStart('#', ' ');
        else return false;

        if (!entendeu) s.Unknown.Add(linha);
        return true;
    }

    private static void NaLista(OrderSheet s, string secao, string item)
    {
        if (secao == "obs") { s.Notes.Add(item); return; }
        // "capa.pdf - 2 páginas", "1. miolo.pdf (48 pág.)", "verso.pdf: 1 pag"
        var pag = Regex.Match(item, @"[\s(\-–,;:]*(\d+)\s*(p[áa]ginas?|p[áa]gs?|pgs?|p)\.?\)?\s*$", RegexOptions.IgnoreCase);
        var nome = (pag.Success ? item[..pag.Index] : item).Trim();
        nome = Regex.Replace(nome, @"^\d+[.)]\s+", "");
        if (nome.Length > 0) s.ExpectedFiles.Add(new ExpectedFile(nome, pag.Success ? int.Parse(pag.Groups[1].Value) : null));
    }

    // Guarda o valor; um segundo valor diferente para o mesmo campo vira conflito.
    private static bool Dizer<T>(OrderSheet s, T? atual, T novo, string rotulo, Action<T> gravar) where T : struct
    {
        if (atual is { } ja && !ja.Equals(novo))
        {
            if (!s.Conflicts.Contains(rotulo)) s.Conflicts.Add(rotulo);
        }
        else gravar(novo);
        return true;
    }

    // "A4 Couché Brilho 150g": tamanho, gramatura e, o que sobra, o nome do papel.
    private static void Papel(OrderSheet s, string v)
    {
        var resto = v;
        var peso = Regex.Match(resto, @"(\d{2,3})\s*(g|gr|gramas|g/m2|g/m²|gsm)\b", RegexOptions.IgnoreCase);
        if (peso.Success)
        {
            Dizer(s, s.PaperWeight, int.Parse(peso.Groups[1].Value), "Gramatura", x => s.PaperWeight = x);
            resto = resto.Remove(peso.Index, peso.Length);
        }
        var tamanho = Regex.Match(resto, @"\b(A[0-6]|SRA3|Carta|Letter|Legal|Of[íi]cio|Tabloide)\b", RegexOptions.IgnoreCase);
        if (tamanho.Success)
        {
            s.PaperSize = tamanho.Value;
            resto = resto.Remove(tamanho.Index, tamanho.Length);
        }
        resto = string.Join(' ', resto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '-', ',', '·', '/');
        if (resto.Length > 0) s.PaperName = resto;
    }

    private static int? Numero(string n)
    {
        var m = Regex.Match(n, @"\d+");
        return m.Success && int.TryParse(m.Value, out var x) ? x : null;
    }

    private static bool? SimNao(string n)
        => Regex.IsMatch(n, @"^(sim|s|x|yes)\b") ? true : Regex.IsMatch(n, @"^(nao|n|no)\b") ? false : null;

    private static ColorMode? Cor(string n)
    {
        if (Regex.IsMatch(n, @"\b(preto|p ?& ?b|p/b|pb|cinza|mono\w*)\b")) return ColorMode.Grayscale;
        if (Regex.IsMatch(n, @"\b(color\w*|cores|cor|4x\d)\b")) return ColorMode.Color;
        return null;
    }

    // Frente e verso (lado maior, a não ser que diga o menor) ou só frente, no texto.
    private static Duplex? Lado(string texto)
    {
        var t = Regex.Replace(Norm(texto), @"[\s_\-./]+", " ");
        if (Regex.IsMatch(t, @"\b(so|somente|apenas) frente\b|\bsimplex\b|\b(1|um) lado\b")) return Duplex.Simplex;
        if (Regex.IsMatch(t, @"\bfrente e verso\b|\bfrente verso\b|\bf e v\b|\bf v\b|\bfv\b|\bduplex\b|\b(2|dois) lados\b"))
            return Borda(t) ?? Duplex.Vertical;
        return null;
    }

    // A borda dita no texto: lado maior (vira de lado) ou lado menor (vira em cima).
    private static Duplex? Borda(string n)
    {
        if (Regex.IsMatch(n, @"\b(lado|borda) (menor|curta)\b|\bem cima\b|\bsuperior\b|\btopo\b")) return Duplex.Horizontal;
        if (Regex.IsMatch(n, @"\b(lado|borda) (maior|longa)\b|\blateral\b|\besquerda\b")) return Duplex.Vertical;
        return null;
    }
}
