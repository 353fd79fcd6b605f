using QuaroVio.Core.Models;
using System.IO;
using System.Text.RegularExpressions;

namespace QuaroVio.Core.Instructions;

public static class FolderScanner
{
    public static List<ScannedOrder> Scan(string rootPath)
    {
        var orders = new List<ScannedOrder>();
        if (!Directory.Exists(rootPath)) return orders;

        // Embrulhos que não falam nada: desce enquanto só houver uma pasta lá dentro.
        var root = rootPath;
        // Descends at most three levels, and only through folders holding no printable file, no
        // .txt and exactly one subfolder; the folder it stops on becomes the root.
        for (int i = 0; i < 3 && EhEmbrulho(root, out var unica); i++) root = unica!;

        // A day folder makes each subfolder its own order at depth 1; otherwise the root itself is
        // the one order.
        if (EhPastaDoDia(root))
        {
            foreach (var d in SafeDirs(root)) Walk(d, null, null, orders, 1);
        }
        else
        {
            Walk(root, null, null, orders, 0);
        }

        foreach (var o in orders) FecharPartes(o);
        // Pedido sem arquivo e sem nada faltando não tem o que mostrar.
        orders.RemoveAll(o => o.Files.Count == 0 && o.Missing.Count == 0);
        return orders;
    }

    private static void Walk(string dir, ScannedOrder? order, ScannedPart? part, List<ScannedOrder> orders, int depth)
    {
        // Stops recursion past eight levels below the start; deeper folders are neither read nor
        // listed.
        if (depth > 8) return;

        var printables = ParaImprimir(dir);

        // A pasta do pedido aceita uma ficha com o mínimo; uma subpasta só vira parte
        // com uma ficha mais completa.
        var leitura = Ler(dir, minimo: order == null ? 1 : 2);
        var sheet = leitura.Melhor;
        var ignoradas = leitura.Ignoradas;

        // Only the call that created the order runs Confer, after the whole subtree has been
        // walked.
        bool novoPedido = order == null;
        var novaParte = part;

        if (order == null)
        {
            // Sem ficha que atinja o mínimo, a mais completa das fracas vale como ficha
            // do pedido, marcada como fraca.
            bool fraca = sheet == null && leitura.Fraca != null;
            if (fraca) sheet = leitura.Fraca;
            order = new ScannedOrder { FolderPath = dir, Sheet = sheet, SheetIsWeak = fraca };
            orders.Add(order);
            // The weak sheet was listed by Ler as ignored because it missed the minimum; taking it
            // out keeps it from being both the order sheet and ignored.
            if (fraca) ignoradas.RemoveAll(n => n == Path.GetFileName(sheet!.SourcePath));
        }
        else if (sheet != null)
        {
            // A subfolder with a qualifying sheet starts a new part; one without inherits the part
            // passed in, possibly null.
            novaParte = new ScannedPart { FolderPath = dir, Name = Relative(order.FolderPath, dir), Sheet = sheet };
            order.Parts.Add(novaParte);
        }

        order.IgnoredSheets.AddRange(ignoradas);
        order.UnreadSheets.AddRange(leitura.Ilegiveis);

        foreach (var f in printables)
            order.Files.Add(new ScannedFile
            {
                Path = f,
                Part = novaParte, // nenhum: fica na raiz
                Subfolder = Relative(novaParte?.FolderPath ?? order.FolderPath, dir)
            });

        foreach (var sub in SafeDirs(dir))
            Walk(sub, order, novaParte, orders, depth + 1);

        // A conferência do pedido todo usa o que veio em todas as pastas de baixo.
        // Sem isso, cada pasta acusava as outras de faltando.
        if (novoPedido) Confer(order);
    }

    // Lê os .txt da pasta e separa a melhor ficha, a mais completa entre as que atingem
    // o mínimo. As demais ficam como ignoradas.
    private static Leitura Ler(string dir, int minimo)
    {
        var l = new Leitura();
        var lidas = new List<OrderSheet>();
        foreach (var txt in SafeFiles(dir, ".txt"))
        {
            // Um .txt que não abre fica registrado como ilegível em vez de sumir.
            try { lidas.Add(InstructionParser.ParseFile(txt)); }
            catch { l.Ilegiveis.Add(Path.GetFileName(txt)); }
        }

        // OrderByDescending is a stable sort, so ties keep the file-name order from SafeFiles and
        // the first of them wins.
        var pontuadas = lidas.OrderByDescending(Score).ToList();
        // Scores are sorted descending, so the first one reaching the minimum is also the highest
        // scoring.
        l.Melhor = pontuadas.FirstOrDefault(s => Score(s) >= minimo);
        // Sem nenhuma que atinja o mínimo, a mais completa fica como ficha fraca.
        if (l.Melhor == null) l.Fraca = pontuadas.FirstOrDefault();
        foreach (var s in lidas)
            if (!ReferenceEquals(s, l.Melhor))
                l.Ignoradas.Add(Path.GetFileName(s.SourcePath));
        return l;
    }

    /// <summary>
    /// Reads and parses every .txt again on each call; nothing is cached.
    /// </summary>
    private static OrderSheet? MelhorFicha(string dir, int minimo) => Ler(dir, minimo).Melhor;

    public static void FecharPartes(ScannedOrder order)
    {
        if (order.Parts.Count == 0) return;

        // Arquivos que ficaram sem parte (os da raiz) recebem uma parte com a ficha do pedido.
        if (order.Files.Any(f => f.Part == null))
        {
            // The root part takes the order sheet, which may be null or weak.
            var raiz = new ScannedPart { FolderPath = order.FolderPath, Name = order.FolderName, Sheet = order.Sheet };
            order.Parts.Insert(0, raiz);
            foreach (var f in order.Files.Where(f => f.Part == null)) f.Part = raiz;
        }

        // Uma única parte não é nada: o pedido é o pedido.
        var comArquivo = order.Parts.Where(p => order.Files.Any(f => f.Part == p)).ToList();
        if (comArquivo.Count <= 1)
        {
            var unica = comArquivo.FirstOrDefault();
            // A strong order sheet is kept even when the lone part has its own sheet.
            if (order.Sheet == null || order.SheetIsWeak)
            {
                if (unica?.Sheet != null)
                {
                    // A ficha fraca da raiz não é descartada pela parte: vira observação.
                    if (order.SheetIsWeak && order.Sheet != null)
                    {
                        order.IgnoredSheets.Add(Path.GetFileName(order.Sheet.SourcePath));
                        order.ExtraNotes.AddRange(order.Sheet.Notes);
                    }
                    order.Sheet = unica.Sheet;
                    // The part sheet passed the minimum of 2, so it is not weak.
                    order.SheetIsWeak = false; // veio de pasta de pedido completo
                }
            }
            // With at most one part carrying files, every file goes back to the root and the order
            // has no parts.
            order.Parts.Clear();
            foreach (var f in order.Files) f.Part = null;
        }
        else
        {
            // Parte sem arquivo nenhum não imprime nada: sai da lista.
            order.Parts.RemoveAll(p => !comArquivo.Contains(p));
        }
    }

    private static bool EhEmbrulho(string dir, out string? unica)
    {
        unica = null;
        // A folder with any printable file or .txt is content, never a wrapper.
        if (ParaImprimir(dir).Count > 0) return false;
        if (SafeFiles(dir, ".txt").Count > 0) return false;
        var dirs = SafeDirs(dir);
        if (dirs.Count != 1) return false;
        unica = dirs[0];
        return true;
    }

    // Pasta do dia: vários pedidos soltos, cada um com sua pasta dentro. Basta achar
    // dois pedidos diferentes nas subpastas.
    private static bool EhPastaDoDia(string dir)
    {
        if (ParaImprimir(dir).Count > 0) return false;
        // A folder that has its own sheet is an order, not a day folder.
        if (MelhorFicha(dir, 1) != null) return false;

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sub in SafeDirs(dir))
        {
            string? id = null;
            var ficha = MelhorFicha(sub, 1);
            if (!string.IsNullOrWhiteSpace(ficha?.OrderNumber))
                id = "n:" + ficha.OrderNumber!.Trim();
            else if (!string.IsNullOrWhiteSpace(ficha?.CustomerName))
                id = "c:" + InstructionParser.Norm(ficha.CustomerName!);
            else
            {
                // The folder name counts as an order number only if it starts with at least three
                // digits, optionally after spaces and "#", e.g. "#0457 Cliente" gives "0457".
                var m = Regex.Match(Path.GetFileName(sub), @"^\s*#?(\d{3,})");
                if (m.Success) id = "n:" + m.Groups[1].Value;
            }
            if (id != null) ids.Add(id);
            // Returns as soon as two distinct ids are found; subfolders with no id never count.
            if (ids.Count >= 2) return true;
        }
        return false;
    }

    /// <summary>Confere o que o(s) papel(is) dizem contra o que está na pasta.</summary>
    public static void Confer(ScannedOrder order)
    {
        // A conferência é do pedido todo: as listas de todas as fichas contra todos os
        // arquivos. Conferir parte por parte acusava os arquivos da outra pasta como "não previstos".
        order.Missing.Clear();
        order.Unlisted.Clear();
        var previstos = order.AllSheets.SelectMany(s => s.ExpectedFiles).ToList();
        // With no sheet listing any file there is nothing to compare, so nothing is reported as
        // unlisted either.
        if (previstos.Count == 0) return;

        var presentes = order.Files.Select(f => NomeDeArquivoDaFicha.Chave(f.Name)).ToHashSet();
        foreach (var e in previstos)
        {
            var nome = NomeDeArquivoDaFicha.Chave(e.Name);
            // Missing keeps the sheet's spelling, once per distinct name; two spellings with the
            // same key yield only the first.
            if (!presentes.Contains(nome) && !order.Missing.Contains(e.Name))
                order.Missing.Add(e.Name);
        }

        var nomesEsperados = previstos.Select(e => NomeDeArquivoDaFicha.Chave(e.Name)).ToHashSet();
        foreach (var f in order.Files)
            if (!nomesEsperados.Contains(NomeDeArquivoDaFicha.Chave(f.Name)))
                order.Unlisted.Add(f.Name);
    }

    /// <summary>Quantas páginas a ficha anunciou para um arquivo (null: a ficha não diz).</summary>
    public static int? ExpectedPages(OrderSheet sheet, string fileName)
    {
        var alvo = NomeDeArquivoDaFicha.Chave(fileName);
        // A name whose key is empty never matches, so it has no announced page count.
        if (alvo.Length == 0) return null;
        return sheet.ExpectedFiles.FirstOrDefault(e => NomeDeArquivoDaFicha.Chave(e.Name) == alvo)?.Pages;
    }

    private static int Score(OrderSheet s)
    {
        int n = 0;
        if (s.Copies.HasValue) n++;
        if (s.Color.HasValue) n++;
        if (s.Duplex.HasValue) n++;
        if (s.Booklet.HasValue) n++;
        if (s.PaperWeight.HasValue) n++;
        if (!string.IsNullOrEmpty(s.PaperSize)) n++;
        if (!string.IsNullOrEmpty(s.OrderNumber)) n++;
        if (!string.IsNullOrEmpty(s.CustomerName)) n++;
        // Os arquivos listados contam no máximo três pontos.
        n += Math.Min(3, s.ExpectedFiles.Count);
        return n;
    }

    private static string Relative(string orderFolder, string dir)
    {
        // The ignore-case check catches a case-only difference before GetRelativePath would return
        // "." or a path.
        if (string.Equals(orderFolder, dir, StringComparison.OrdinalIgnoreCase)) return "";
        var rel = Path.GetRelativePath(orderFolder, dir);
        return rel == "." ? "" : rel;
    }

    private static List<string> SafeFiles(string dir, string extension)
    {
        try
        {
            var list = Directory.GetFiles(dir, "*" + extension, SearchOption.TopDirectoryOnly)
                .Where(f => Path.GetExtension(f).Equals(extension, StringComparison.OrdinalIgnoreCase))
                .ToList();
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }
        catch { return new List<string>(); }
    }

    private static List<string> ParaImprimir(string dir)
    {
        try
        {
            var list = Directory.GetFiles(dir, "*", SearchOption.TopDirectoryOnly)
                .Where(TiposDeArquivo.Aceita)
                .ToList();
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }
        catch { return new List<string>(); }
    }

    private static List<string> SafeDirs(string dir)
    {
        try
        {
            var list = Directory.GetDirectories(dir).ToList();
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }
        catch { return new List<string>(); }
    }

    private sealed class Leitura
    {
        public OrderSheet? Melhor;
        public OrderSheet? Fraca;
        public List<string> Ignoradas = [];
        public List<string> Ilegiveis = [];
    }
}

/// <summary>Um pedido achado na pasta: a ficha, as partes, os arquivos e a conferência.</summary>
public sealed class ScannedOrder
{
    public string FolderPath { get; set; } = "";
    public string FolderName => Path.GetFileName(FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    public OrderSheet? Sheet { get; set; }
    /// <summary>A ficha não atingiu o mínimo: é a mais completa das fracas.</summary>
    public bool SheetIsWeak { get; set; }
    public List<ScannedPart> Parts { get; } = new();
    public List<ScannedFile> Files { get; } = new();
    /// <summary>Arquivos que a ficha lista e a pasta não tem.</summary>
    public List<string> Missing { get; } = new();
    /// <summary>Arquivos da pasta que nenhuma ficha lista.</summary>
    public List<string> Unlisted { get; } = new();
    /// <summary>Fichas (.txt) que não valeram como ficha do pedido nem de parte.</summary>
    public List<string> IgnoredSheets { get; } = new();
    /// <summary>.txt que não abriram.</summary>
    public List<string> UnreadSheets { get; } = new();
    /// <summary>Observações de uma ficha descartada.</summary>
    public List<string> ExtraNotes { get; } = new();

    /// <summary>A ficha do pedido e as das partes.</summary>
    public IEnumerable<OrderSheet> AllSheets =>
        new[] { Sheet }.Concat(Parts.Select(p => p.Sheet)).OfType<OrderSheet>().Distinct();
}

/// <summary>Uma subpasta do pedido com ficha própria.</summary>
public sealed class ScannedPart
{
    public string FolderPath { get; set; } = "";
    public string Name { get; set; } = "";
    public OrderSheet? Sheet { get; set; }
}

/// <summary>Um arquivo para imprimir achado no pedido.</summary>
public sealed class ScannedFile
{
    public string Path { get; set; } = "";
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>A parte do arquivo (null = raiz do pedido).</summary>
    public ScannedPart? Part { get; set; }
    /// <summary>Subpasta do arquivo dentro da parte (ou do pedido).</summary>
    public string Subfolder { get; set; } = "";
}

/// <summary>Nome de arquivo como a ficha escreve: a chave para comparar com o da pasta.</summary>
public static class NomeDeArquivoDaFicha
{
    /// <summary>Sem pasta, sem a extensão de arquivo que imprime, sem acento e sem maiúscula: "Capa Final.PDF" e "capa final" batem.</summary>
    public static string Chave(string nome)
    {
        var semPasta = nome.Replace('\\', '/').Split('/')[^1].Trim();
        var extensao = Path.GetExtension(semPasta);
        if (TiposDeArquivo.Todas.Contains(extensao, StringComparer.OrdinalIgnoreCase))
            semPasta = semPasta[..^extensao.Length];
        return InstructionParser.Norm(semPasta);
    }
}
