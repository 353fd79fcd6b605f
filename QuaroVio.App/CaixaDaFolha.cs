/*
 * Builds a WPF panel that lets the user switch on a separator sheet, pick a tray for one or
 * several printers and choose when the sheet goes out. Tray choices are kept per printer in a
 * dictionary, and unchecked printers in a set, both compared case-insensitively in the current
 * culture. The row controls are rebuilt from that state whenever the printer list changes or the
 * box is switched on. Callers feed printers through DefinirImpressoras or restore a saved plan
 * with Carregar, listen to Mudou, and check Falta before reading Bandejas or Marcadas. The static
 * MontarPlano merges several boxes into one SeparatorPlan and remembers each named tray for next
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;
namespace QuaroVio.App;
sealed class CaixaDaFolha
{
    static readonly SolidColorBrush FundoDaFolha = new(Color.FromRgb(255, 248, 242));
    static readonly SolidColorBrush BordaDaFolha = new(Color.FromRgb(245, 201, 166));
    static readonly SolidColorBrush TextoDaFolha = new(Color.FromRgb(154, 52, 18));
    /// <summary>
    /// One shared placeholder item, shown as "Selecione"; choosing it yields no
    /// ComboItem&lt;string&gt;, so the tray is stored as null and Falta reports it as missing.
    /// </summary>
    static readonly Selecione Nada = new();
    readonly string _titulo;
    readonly bool _varias;
    readonly UserPermissions _direitos;
    readonly StackPanel _raiz = new();
    readonly Button _abrir;
    readonly Border _quadro;
    readonly StackPanel _linhas = new();
    /// <summary>
    /// A single timing combo shared by every rebuild of the rows; Solto detaches it before each
    /// reinsertion because a WPF element can have only one parent.
    /// </summary>
    readonly ComboBox _quando = new() { Height = 30 };
    bool _ligada;
    /// <summary>
    /// Set while the Quando setter changes the selection, so the SelectionChanged handler does not
    /// raise QuandoMudou; the setter raises Mudou itself.
    /// </summary>
    bool _mexendo;
    List<string> _impressoras = new();
    /// <summary>
    /// Value null means no tray chosen, "" means Automatic, anything else is a tray name; entries
    /// survive when a printer leaves the list, so a printer that comes back keeps its earlier
    /// choice.
    /// </summary>
    readonly Dictionary<string, string?> _bandejas = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Holds the unchecked printers rather than the checked ones, so any printer newly added to the
    /// list starts checked.
    /// </summary>
    readonly HashSet<string> _desmarcadas = new(StringComparer.CurrentCultureIgnoreCase);
    readonly Dictionary<string, ComboBox> _caixas = new(StringComparer.CurrentCultureIgnoreCase);
    public event Action? Mudou;
    public event Action<SeparatorWhen>? QuandoMudou;
    public FrameworkElement Elemento => _raiz;
    public CaixaDaFolha(string titulo, bool varias, UserPermissions direitos)
    {
        _titulo = titulo;
        _varias = varias;
        _direitos = direitos;
        var conteudoBotao = new StackPanel { Orientation = Orientation.Horizontal };
        conteudoBotao.Children.Add(new TextBlock { Text = "+", FontSize = 13, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) });
        conteudoBotao.Children.Add(new TextBlock { Text = Idioma.T("Folha de separação"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Paint.Blue, VerticalAlignment = VerticalAlignment.Center });
        _abrir = new Button { Content = conteudoBotao, Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 10, 0, 0), ToolTip = Idioma.T("Põe uma folha de papel colorido para separar os trabalhos na pilha") };
        _abrir.Click += (_, _) => Ligar(true);
        var faixa = new Grid();
        faixa.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        faixa.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        faixa.Children.Add(new TextBlock { Text = Idioma.T(_titulo), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = TextoDaFolha, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var tirar = new Button
        {
            Content = new TextBlock { Text = Idioma.T("Tirar"), FontSize = 11.5, Foreground = TextoDaFolha, TextDecorations = TextDecorations.Underline },
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            Padding = new(0),
            Cursor = Cursors.Hand,
            Margin = new(10, 0, 0, 0),
            ToolTip = Idioma.T("Imprimir sem folha de separação")
        };
        tirar.Click += (_, _) => Ligar(false);
        Grid.SetColumn(tirar, 1);
        faixa.Children.Add(tirar);
        _quando.ItemsSource = new List<ComboItem<SeparatorWhen>>
        {
            ComboItem.Of(Idioma.T("Após cada trabalho"), SeparatorWhen.AfterEachJob),
            ComboItem.Of(Idioma.T("Em cada cópia"), SeparatorWhen.BetweenCopies)
        };
        _quando.SelectedIndex = 0;
        _quando.ToolTip = Idioma.T("Após cada trabalho: uma folha depois de todas as cópias do arquivo. Em cada cópia: uma folha entre uma cópia e outra.");
        // Only a change made by the user reaches QuandoMudou; both events fire in that order.
        _quando.SelectionChanged += (_, _) => { if (_mexendo) return; QuandoMudou?.Invoke(Quando); Mudou?.Invoke(); };
        var dentro = new StackPanel();
        dentro.Children.Add(faixa);
        dentro.Children.Add(_linhas);
        _quadro = new Border
        {
            Background = FundoDaFolha,
            BorderBrush = BordaDaFolha,
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(11, 9, 11, 10),
            Margin = new(0, 10, 0, 0),
            Child = dentro,
            Visibility = Visibility.Collapsed
        };
        _raiz.Children.Add(_abrir);
        _raiz.Children.Add(_quadro);
    }
    public bool Ligada => _ligada;
    public SeparatorWhen Quando
    {
        // With nothing selected, or a foreign item selected, the timing falls back to
        // AfterEachJob.
        get => (_quando.SelectedItem as ComboItem<SeparatorWhen>)?.Value ?? SeparatorWhen.AfterEachJob;
        set
        {
            // Compared through the getter, so assigning the current value raises no event.
            if (Quando == value) return;
            _mexendo = true;
            _quando.SelectedItem = _quando.Items.OfType<ComboItem<SeparatorWhen>>().FirstOrDefault(i => i.Value == value);
            _mexendo = false;
            Mudou?.Invoke();
        }
    }
    /// <summary>
    /// Lists only checked printers whose tray is not null, and empty when the box is off; e.g. A
    /// with "", B unchecked and C with null give just {A: ""}, Automatic included.
    /// </summary>
    public Dictionary<string, string?> Bandejas()
    {
        var todas = new Dictionary<string, string?>(StringComparer.CurrentCultureIgnoreCase);
        if (!_ligada) return todas;
        foreach (var maquina in Marcadas())
            if (_bandejas.TryGetValue(maquina, out var bandeja) && bandeja is not null) todas[maquina] = bandeja;
        return todas;
    }
    public List<string> Marcadas()
    {
        if (!_ligada) return new();
        return _impressoras.Where(m => !_desmarcadas.Contains(m)).ToList();
    }
    /// <summary>
    /// Returns the first problem as a translated message, or null when the box is off or every
    /// checked printer has a tray.
    /// </summary>
    public string? Falta()
    {
        if (!_ligada) return null;
        var marcadas = Marcadas();
        if (marcadas.Count == 0)
            return _impressoras.Count == 0 ? Idioma.T("Escolha a impressora antes de configurar a folha de separação.") : Idioma.T("Marque em qual impressora sai a folha de separação, ou clique em Tirar.");
        foreach (var maquina in marcadas)
            if (!_bandejas.TryGetValue(maquina, out var b) || b == null) return Idioma.F("Escolha a bandeja da folha de separação em {0}.", maquina);
        return null;
    }
    /// <summary>
    /// Blank names are dropped and names differing only in case collapse to the first; an identical
    /// list in the same order returns early without rebuilding or raising Mudou.
    /// </summary>
    public void DefinirImpressoras(IEnumerable<string> impressoras)
    {
        var lista = impressoras.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        if (lista.SequenceEqual(_impressoras, StringComparer.CurrentCultureIgnoreCase)) return;
        _impressoras = lista;
        // Only printers never seen before get the remembered tray; known ones keep what is stored.
        foreach (var maquina in lista)
            if (!_bandejas.ContainsKey(maquina)) _bandejas[maquina] = Lembrada(maquina);
        MontarLinhas();
        Mudou?.Invoke();
    }
    public void Carregar(SeparatorPlan plano, IEnumerable<string> impressoras)
    {
        var lista = impressoras.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        // Trays and check state are written before DefinirImpressoras, so its lookup of remembered
        // trays skips these printers because their keys already exist.
        foreach (var maquina in lista)
        {
            _bandejas[maquina] = plano.BandejaDe(maquina);
            if (!plano.TemFolha(maquina)) _desmarcadas.Add(maquina); else _desmarcadas.Remove(maquina);
        }
        // Clearing the list defeats the SequenceEqual early return, so the rows are always rebuilt
        // from the loaded plan.
        _impressoras = new();
        DefinirImpressoras(lista);
        Quando = plano.Quando;
        // Switches the box on only if the plan has a sheet on at least one listed printer;
        // otherwise the on/off state is left as it was.
        if (lista.Any(plano.TemFolha)) Ligar(true);
    }
    /// <summary>
    /// Turning off only hides the panel; stored trays and unchecked printers stay, so turning on
    /// again shows the same choices.
    /// </summary>
    void Ligar(bool ligar)
    {
        _ligada = ligar;
        _abrir.Visibility = ligar ? Visibility.Collapsed : Visibility.Visible;
        _quadro.Visibility = ligar ? Visibility.Visible : Visibility.Collapsed;
        if (ligar) MontarLinhas();
        Mudou?.Invoke();
    }
    void MontarLinhas()
    {
        _linhas.Children.Clear();
        _caixas.Clear();
        // Single-printer mode shows one tray combo for the first printer; with no printers the
        // name is "" and CaixaDaBandeja returns a disabled combo.
        if (!_varias)
        {
            var maquina = _impressoras.FirstOrDefault() ?? "";
            var caixa = CaixaDaBandeja(maquina);
            _linhas.Children.Add(Lic.Par(
                Lic.Rotulo("BANDEJA DA FOLHA"), caixa,
                Lic.Rotulo("QUANDO"), Solto(_quando)));
            return;
        }
        if (_impressoras.Count == 0)
            _linhas.Children.Add(new TextBlock { Text = Idioma.T("Escolha as impressoras acima."), FontSize = 11.5, Foreground = Paint.Muted, Margin = new(0, 6, 0, 0) });
        foreach (var atual in _impressoras)
        {
            var maquina = atual;
            var linha = new Grid { Margin = new(0, 7, 0, 0) };
            linha.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new() { Width = new(210) });
            var marca = new CheckBox { Content = maquina, IsChecked = !_desmarcadas.Contains(maquina), VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5, Cursor = Cursors.Hand };
            var caixa = CaixaDaBandeja(maquina);
            // Unchecking only disables the combo; the stored tray is kept and comes back when the
            // printer is checked again.
            caixa.IsEnabled = marca.IsChecked == true;
            marca.Click += (_, _) =>
            {
                // Updates the set first, so Marcadas and Falta already see the new state when
                // Mudou fires.
                if (marca.IsChecked == true) _desmarcadas.Remove(maquina); else _desmarcadas.Add(maquina);
                caixa.IsEnabled = marca.IsChecked == true;
                Mudou?.Invoke();
            };
            Grid.SetColumn(caixa, 1);
            linha.Children.Add(marca);
            linha.Children.Add(caixa);
            _linhas.Children.Add(linha);
        }
        var embaixo = new Grid { Margin = new(0, 2, 0, 0) };
        embaixo.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        embaixo.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var coluna = new StackPanel();
        coluna.Children.Add(Lic.Rotulo("QUANDO"));
        coluna.Children.Add(Solto(_quando));
        embaixo.Children.Add(coluna);
        _linhas.Children.Add(embaixo);
    }
    /// <summary>
    /// Removes the combo from whichever panel or decorator held it before, so it can be added to
    /// the newly built rows.
    /// </summary>
    static ComboBox Solto(ComboBox combo)
    {
        if (combo.Parent is Panel pilha) pilha.Children.Remove(combo);
        else if (combo.Parent is Decorator quadro) quadro.Child = null;
        return combo;
    }
    /// <summary>
    /// Items are the placeholder, Automatic (value ""), then the printer's trays that the user's
    /// permissions allow; if the catalog throws, only the first two remain.
    /// </summary>
    ComboBox CaixaDaBandeja(string maquina)
    {
        var caixa = new ComboBox { Height = 30 };
        var itens = new List<object> { Nada };
        if (maquina.Length > 0)
        {
            itens.Add(ComboItem.Of(Idioma.T("Automática"), ""));
            try
            {
                var detalhes = PrinterCatalog.Describe(maquina);
                if (detalhes is not null)
                    itens.AddRange(detalhes.Trays.Where(t => _direitos.AllowsTray(t.Name)).Select(t => ComboItem.Of(t.Name, t.Name)));
            }
            catch { }
            // A stored tray missing from the list, because it was not reported or not allowed, is
            // appended so it still shows as selected.
            if (_bandejas.TryGetValue(maquina, out var anterior) && !string.IsNullOrEmpty(anterior)
                && !itens.OfType<ComboItem<string>>().Any(i => Igual(i.Value, anterior)))
                itens.Add(ComboItem.Of(anterior, anterior));
        }
        else
            caixa.IsEnabled = false;
        caixa.ItemsSource = itens;
        // Picks the matching item case-insensitively; a null tray, or no stored entry, selects the
        // placeholder.
        caixa.SelectedItem = _bandejas.TryGetValue(maquina, out var bandeja) && bandeja != null
            ? (itens.OfType<ComboItem<string>>().FirstOrDefault(i => Igual(i.Value, bandeja)) ?? (object)Nada)
            : Nada;
        caixa.SelectionChanged += (_, _) =>
        {
            _bandejas[maquina] = (caixa.SelectedItem as ComboItem<string>)?.Value;
            Mudou?.Invoke();
        };
        _caixas[maquina] = caixa;
        return caixa;
    }
    /// <summary>
    /// An empty remembered value becomes null, so that printer still needs a tray to be chosen.
    /// </summary>
    static string? Lembrada(string maquina)
    {
        var bandeja = SeparatorWindow.BandejaLembrada(maquina);
        return bandeja is { Length: > 0 } ? bandeja : null;
    }
    static bool Igual(string? a, string? b) => string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);
    sealed class Selecione
    {
        public override string ToString() => Idioma.T("Selecione");
    }
    // Monta o plano a gravar com o que o cliente marcou para uma ou mais impressoras, e
    // lembra, para abrir igual da próxima vez. Devolve "null" quando nenhuma caixa está ligada.
    public static SeparatorPlan? MontarPlano(SeparatorPlan? modelo, IEnumerable<string> todas, params CaixaDaFolha[] caixas)
    {
        // Later boxes overwrite earlier ones for the same printer, and the timing comes from the
        // first box that is on.
        var ligadas = caixas.Where(c => c.Ligada).ToList();
        if (ligadas.Count == 0) return null;
        var comparar = StringComparer.CurrentCultureIgnoreCase;
        var bandejas = new Dictionary<string, string?>(comparar);
        foreach (var caixa in ligadas)
            foreach (var (maquina, bandeja) in caixa.Bandejas()) bandejas[maquina] = bandeja;
        // Also null when every box is on but no checked printer has a tray entry yet.
        if (bandejas.Count == 0) return null;
        // Printers from the full list that ended up without a tray entry are marked as getting no
        // sheet.
        var semFolha = new HashSet<string>(todas.Where(m => !string.IsNullOrWhiteSpace(m) && !bandejas.ContainsKey(m)), comparar);
        // Only named trays are remembered, so Automatic ("") is never stored and Lembrada would
        // map it to null anyway.
        foreach (var (maquina, bandeja) in bandejas)
            if (bandeja is { Length: > 0 }) SeparatorWindow.LembrarBandeja(maquina, bandeja);
        return new SeparatorPlan
        {
            Quando = ligadas[0].Quando,
            Agrupamento = SeparatorGrouping.Apart,
            Bandejas = bandejas,
            Drivers = (modelo?.Drivers ?? new Dictionary<string, byte[]>()).Where(p => bandejas.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value.ToArray(), comparar),
            EscreverNome = modelo?.EscreverNome ?? false,
            EscreverArquivo = modelo?.EscreverArquivo ?? false,
            TextoPersonalizado = modelo?.TextoPersonalizado ?? "",
            // Conserva os usos por arquivo para o plano da fila.
            BandejasDosArquivos = (modelo?.BandejasDosArquivos ?? new()).ToDictionary(
                p => p.Key, p => (p.Value ?? new List<string>()).ToList(), comparar),
            SemFolha = semFolha
        };
    }
}
