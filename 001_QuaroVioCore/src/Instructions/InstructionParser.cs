using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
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
        || PaperWeight.HasValue || !string.IsNullOrEmpty(PaperSize);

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
}
