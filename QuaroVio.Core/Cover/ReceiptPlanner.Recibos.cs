namespace QuaroVio.Core.Cover;

using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Production;

public static partial class ReceiptPlanner
{
    /// <summary>
    /// A single file still goes through the group path, as a group of one with no order label.
    /// </summary>
    public static ReceiptData PorArquivo(
        ReceiptItem r, ProductionCatalog? catalogo = null, string usuario = "",
        bool previsto = false, IReadOnlyCollection<string>? ocultos = null) =>
        Montar([r], OrderReceiptMode.PorArquivo, catalogo, usuario, previsto, ocultos: ocultos);

    /// <summary>Um recibo por pedido, na ordem do primeiro arquivo que o trouxe. Quando um pedido saiu em várias
    /// ordens de produção, cada uma sai à parte — com a indicação de que há outras; todas levam o mesmo número.</summary>
    public static List<ReceiptData> PorPedido(
        IEnumerable<ReceiptItem> feitos, ProductionCatalog? catalogo = null,
        string usuario = "", bool previsto = false, IReadOnlyCollection<string>? ocultos = null)
    {
        // Counting runs after filtering, so "Ordem n de m" numbers only the orders kept, not every
        // order the job split into.
        var baldes = SoAsCriadas(Agrupar(feitos));
        // Reference equality: two orders are the same only when they share the same GroupKey
        // instance, never by value.
        var total = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        foreach (var grupo in baldes)
        {
            // A file with no GroupKey falls back to its own group list as the key, so it always
            // counts as an order of one.
            var chave = grupo[0].GroupKey ?? grupo;
            total[chave] = total.GetValueOrDefault(chave) + 1;
        }

        var posicao = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        var recibos = new List<ReceiptData>();
        foreach (var grupo in baldes)
        {
            var chave = grupo[0].GroupKey ?? grupo;
            var quantas = total[chave];
            var rotulo = "";
            // An order that came out in a single production order gets no label.
            if (quantas > 1)
            {
                var n = posicao.GetValueOrDefault(chave) + 1;
                posicao[chave] = n;
                rotulo = $"Ordem {n} de {quantas}";
            }

            recibos.Add(Montar(grupo, OrderReceiptMode.PorPedido, catalogo, usuario, previsto, rotulo, ocultos));
        }
        return recibos;
    }

    /// <summary>Um pedido de uma ordem só fica sempre; quando ele se partiu em várias, só ficam as ordens cuja
    /// escolha de produção foi tocada.</summary>
    private static List<List<ReceiptItem>> SoAsCriadas(List<List<ReceiptItem>> baldes)
    {
        // Same reference-based count as in PorPedido, but over all groups before filtering.
        var total = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        foreach (var grupo in baldes)
        {
            var chave = grupo[0].GroupKey ?? grupo;
            total[chave] = total.GetValueOrDefault(chave) + 1;
        }

        var guardados = new List<List<ReceiptItem>>();
        foreach (var grupo in baldes)
        {
            var chave = grupo[0].GroupKey ?? grupo;
            // A lone order is always kept; once split, an order whose production choice was never
            // touched is dropped, so an order split only into untouched choices yields no receipt
            // at all.
            if (total[chave] < 2)
            {
                guardados.Add(grupo);
            }
            else if (grupo[0].Choice?.Tocado == true)
            {
                guardados.Add(grupo);
            }
        }

        return guardados;
    }

    /// <summary>Os arquivos de um mesmo pedido e com a mesma escolha de produção caem num mesmo balde, na ordem
    /// em que chegaram. O arquivo sem pedido sai cada um à parte.</summary>
    public static List<List<ReceiptItem>> Agrupar(IEnumerable<ReceiptItem> feitos)
    {
        var chaves = new List<Chave>();
        var baldes = new List<List<ReceiptItem>>();
        var avulso = 0;
        foreach (var r in feitos)
        {
            // Each file without an order gets a fresh key object, so it can never match another
            // bucket.
            var pedido = r.GroupKey ?? new AvulsoKey(avulso++);
            var chave = new Chave(pedido, r.Choice);

            // Linear search with reference matching on both the order and the choice, so
            // equal-looking choices in separate instances still form separate buckets.
            var i = chaves.FindIndex(c => c.Mesma(chave));
            if (i < 0)
            {
                chaves.Add(chave);
                baldes.Add([]);
                i = baldes.Count - 1;
            }
            baldes[i].Add(r);
        }

        return baldes;
    }

    private static ReceiptData Montar(
        IReadOnlyList<ReceiptItem> grupo, OrderReceiptMode modo, ProductionCatalog? catalogo,
        string usuario, bool previsto, string rotulo = "", IReadOnlyCollection<string>? ocultos = null)
    {
        var nota = grupo[0];
        // Differences per file are measured against the settings common to every file in the
        // group.
        var porArquivo = grupo.Select(r => r.Facets.ToList()).ToList();
        var comum = SettingsFacets.Common(porArquivo);

        var linhas = new List<ReceiptLine>();
        for (var i = 0; i < grupo.Count; i++)
        {
            var r = grupo[i];
            linhas.Add(new ReceiptLine(
                r.FileName, r.Sheets, Math.Max(1, r.Copies), r.Ok, r.Error, Diferencas(porArquivo[i], comum)));
        }

        // Total sheets of the group, used by the catalog to measure materials.
        var folhas = linhas.Sum(l => l.Sheets);

        return new ReceiptData(nota.PrinterName, NumeroDoPedido(nota), nota.CustomerName, linhas, modo)
        {
            When = DateTime.Now,
            UserName = usuario,
            Previsto = previsto,
            Config = Configuracao(comum, ocultos),
            Materials = Materiais(grupo, comum, catalogo, folhas),
            Finishing = Acabamentos(grupo, catalogo),
            Notes = Escolha(grupo)?.Notes?.Trim() ?? "",
            Label = rotulo,
            Machines = grupo.SelectMany(r => r.Printers.Count > 0 ? r.Printers : [r.PrinterName])
                .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.CurrentCultureIgnoreCase).Count(),
        };
    }

    /// <summary>O que é comum a todos os arquivos do grupo, na ordem dos campos e já com o rótulo no lugar da
    /// chave. Os campos ocultos e os quietos que não estão sempre à vista ficam de fora.</summary>
    public static List<ReceiptField> Configuracao(
        Dictionary<string, Facet> comum, IReadOnlyCollection<string>? ocultos = null)
    {
        var campos = new List<ReceiptField>();
        foreach (var (chave, rotulo, quieto) in Campos)
        {
            if (ocultos?.Contains(chave) == true) continue;
            if (!comum.TryGetValue(chave, out var f)) continue;
            // The Quiet flag on the facet, not the one in Campos, decides the skip; the Campos
            // flag only travels to the field.
            if (f.Quiet && !Sempre.Contains(chave)) continue;

            campos.Add(new ReceiptField(rotulo, Primeira(f.Text), quieto));
        }
        return campos;
    }

    /// <summary>O que o arquivo traz diferente do comum do grupo, na ordem dos campos; passando de cinco, o resto
    /// vira uma contagem.</summary>
    private static string Diferencas(List<Facet> doArquivo, Dictionary<string, Facet> comum)
    {
        // Only keys also in the common set count, so a facet that some files lack never shows as a
        // difference. Example: seven differences show the first five then "+2".
        var diferencas = doArquivo
            .Where(f => comum.TryGetValue(f.Key, out var c) && c.Text != f.Text)
            .OrderBy(f => Ordem(f.Key))
            .Select(f => Primeira(f.Text))
            .ToList();

        return diferencas.Count <= 5
            ? string.Join("  ·  ", diferencas)
            : string.Join("  ·  ", diferencas.Take(5)) + $"  ·  +{diferencas.Count - 5}";
    }

    /// <summary>A posição do campo na lista da configuração. Chave fora dela vai para o fim, pela ordem em que
    /// o arquivo as trouxe.</summary>
    private static int Ordem(string chave)
    {
        for (var i = 0; i < Campos.Length; i++)
            if (Campos[i].Key == chave) return i;
        // Every unknown key ties at this value, and OrderBy is stable, so they keep the file's own
        // order.
        return Campos.Length;
    }

    /// <summary>O que vai na mesa: as folhas de cada papel e, com o catálogo na mão, os materiais que valem para o
    /// grupo, medidos pelo catálogo ou pela quantidade que a escolha do pedido trouxer.</summary>
    public static List<ProductionLine> Materiais(
        IReadOnlyList<ReceiptItem> grupo, Dictionary<string, Facet> comum, ProductionCatalog? catalogo, int folhas)
    {
        var materiais = new List<ProductionLine>();

        // Cada papel diferente do grupo entra na mesa com a soma das folhas dos arquivos que o usam.
        var papeis = new List<string>();
        // Paper names are merged ignoring case; the first spelling seen is the one shown.
        var porPapel = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var r in grupo)
        {
            var papel = NomeDoPapel(r, comum);
            if (!porPapel.ContainsKey(papel))
            {
                porPapel[papel] = 0;
                papeis.Add(papel);
            }
            porPapel[papel] += r.Sheets;
        }

        var folha = Unidades.De("folha");
        foreach (var papel in papeis)
            materiais.Add(new ProductionLine(papel, porPapel[papel], Idioma.T(folha.Para(porPapel[papel]))));

        if (catalogo is not null)
        {
            var volumes = Volumes(grupo);
            foreach (var item in Valem(catalogo, ProductionKind.Material, grupo))
            {
                // A quantidade é a da escolha do pedido, se houver — senão, a que o catálogo mede.
                var linha = ProductionCatalog.Medir(item, volumes, folhas);
                // A quantity from the order's choice replaces the measured one, and its unit is
                // rebuilt for that new amount.
                var escolhida = Escolha(grupo)?.De(item.Name)?.Quantity;
                if (escolhida is { } q)
                    linha = linha with { Quantity = q, Unit = Unidades.De(item.Unit).Para(q) };
                materiais.Add(linha);
            }
        }
        return materiais;
    }

    /// <summary>A escolha que vale no recibo: a primeira escolha de produção tocada do grupo. À falta dela, o
    /// grupo fica sem escolha.</summary>
    private static ProductionChoice? Escolha(IReadOnlyList<ReceiptItem> grupo) =>
        grupo.Select(r => r.Choice).FirstOrDefault(c => c is { Tocado: true });

    /// <summary>O que a escolha do pedido trouxer. Sem escolha nenhuma, o palpite pelo que o pedido pede.</summary>
    private static List<ProductionItem> Valem(
        ProductionCatalog catalogo, ProductionKind kind, IReadOnlyList<ReceiptItem> grupo)
    {
        var escolha = Escolha(grupo);
        if (escolha is null)
            return catalogo.Casar(kind, grupo.SelectMany(r => r.Notes));

        // With a touched choice, only active catalog items marked chosen in it apply; with no
        // touched choice, items are guessed from the files' notes.
        return catalogo.Ativos(kind).Where(i => escolha.De(i.Name)?.Chosen == true).ToList();
    }

    /// <summary>O papel de cada arquivo — o próprio do item, o da sua configuração ou o comum do grupo.
    /// "Papel" é o que sobra quando nada diz o nome.</summary>
    private static string NomeDoPapel(ReceiptItem r, Dictionary<string, Facet> comum)
    {
        if (!string.IsNullOrWhiteSpace(r.PaperName)) return r.PaperName.Trim();
        var papel = r.Facets.FirstOrDefault(f => f.Key == "papel" && !string.IsNullOrWhiteSpace(f.Text))
            ?? comum.GetValueOrDefault("papel");
        // The last resort is the literal "Papel" when no paper name is found. Only the quiet facet
        // ("padrão da impressora") is the program's own text and is translated; a paper's name stays as typed.
        return papel is null ? Idioma.T("Papel") : Primeira(papel.Quiet ? Idioma.T(papel.Text) : papel.Text);
    }

    /// <summary>Os acabamentos que valem para o grupo; sem catálogo, nenhum.</summary>
    public static List<string> Acabamentos(IReadOnlyList<ReceiptItem> grupo, ProductionCatalog? catalogo) =>
        catalogo is null ? [] : Valem(catalogo, ProductionKind.Acabamento, grupo).Select(i => i.Name).ToList();

    /// <summary>Os materiais e os acabamentos do catálogo que valem para o grupo, os mesmos que a ordem mostra;
    /// sem catálogo, nenhum.</summary>
    public static List<string> Itens(IReadOnlyList<ReceiptItem> grupo, ProductionCatalog? catalogo) =>
        catalogo is null ? [] : [.. Valem(catalogo, ProductionKind.Material, grupo).Select(i => i.Name), .. Acabamentos(grupo, catalogo)];

    /// <summary>Quantidade de volumes que saem: uma peça com X cópias são X peças, e o item por volume do
    /// catálogo escala por elas.</summary>
    public static int Volumes(IReadOnlyList<ReceiptItem> grupo) =>
        Math.Max(1, grupo.Sum(r => Math.Max(1, r.Copies)));

    /// <summary>
    /// Capitalises only the first character, using the current culture, and leaves the rest as it
    /// is.
    /// </summary>
    private static string Primeira(string t) => t is { Length: > 0 } ? char.ToUpper(t[0]) + t[1..] : t;

    /// <summary>
    /// Group identity compares by reference only; it does not override Equals.
    /// </summary>
    private sealed class Chave(object pedido, object? producao)
    {
        public object Pedido => pedido;

        public object? Producao => producao;

        public bool Mesma(Chave outra) => ReferenceEquals(Pedido, outra.Pedido) && ReferenceEquals(Producao, outra.Producao);
    }

    private sealed class AvulsoKey(int n)
    {
        public int N => n;
    }
}
