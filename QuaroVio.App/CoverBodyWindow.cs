/*
 * Splits one or more documents into a cover part and a body part and returns them as print
 * segments, each with its own printer, tray, color, duplex mode and driver settings. The window
 * builds two LadoDaImpressao panels, one for the cover and one for the body. Each panel owns its
 * combo boxes, its stored driver bytes and its separator-sheet box, and calls back into Recalcular
 * when they change. Recalcular validates the form, enables or disables Salvar and writes a summary
 * of pages, sheets and cost. A split saved in the first document's profile is recognized by
 * CapaEMioloSalvos and restores both panels and the output order. EncherOrdens rebuilds the order
 * cards whenever the back-cover choice changes, and Confirmar fills Trechos, Copies and Folha
 * before closing with DialogResult true.
 */
using Microsoft.Win32;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Idiomas = QuaroVio.Core.Idiomas;

namespace QuaroVio.App;

/// <summary>
/// O livreto sai com a capa de um tipo de papel e o miolo, inteiro, de outro. O operador escolhe a
/// impressora, a bandeja e o driver de cada um — exatamente como escolheria se imprimisse em duas vezes.
///
/// Cada trecho leva a sua própria impressora e o seu próprio DEVMODE.
/// </summary>
public sealed class CoverBodyWindow : Window
{
    /// <summary>
    /// Shared placeholder shown as the first row of the combo boxes. It is neither a string nor a
    /// ComboItem, so while it is selected Completo and CapaEscolhida stay false and the user must
    /// make an explicit choice.
    /// </summary>
    private static readonly Selecione Nada = new();

    /// <summary>
    /// The documents the dialog works on. The constructor reads itens[0] and itens.Max, so the list
    /// must hold at least one item. The first item supplies the saved split and the base profile
    /// for the driver dialog.
    /// </summary>
    private readonly IReadOnlyList<DocumentItem> _itens;
    private readonly CostTable _tabela;
    private readonly bool _mostrarCusto;
    private readonly UserPermissions _direitos;

    private readonly LadoDaImpressao _capa;
    private readonly LadoDaImpressao _miolo;
    private readonly ComboBox _contracapa;
    private readonly TextBox _copias;
    private readonly TextBlock _resumo;
    private readonly Button _ok;
    private readonly Grid _ordens = new();
    /// <summary>
    /// One entry per order card: the order it stands for and the badges and digits that Repintar
    /// recolors. EncherOrdens clears it and CartaoDaOrdem refills it.
    /// </summary>
    private readonly List<(Ordem Valor, List<Border> Marcadores, List<TextBlock> Numeros)> _pintura = new();
    /// <summary>
    /// The print order in effect. Checking a card sets it, and EncherOrdens resets it to
    /// CapaPrimeiro when the current value is no longer offered.
    /// </summary>
    private Ordem _ordemAtual = Ordem.CapaPrimeiro;
    /// <summary>
    /// True while EncherOrdens rebuilds the cards. The Checked handler then only records the order
    /// and skips Repintar and Recalcular.
    /// </summary>
    private bool _montandoOrdens;
    /// <summary>
    /// False until the constructor has built every control. _resumo and _ok are assigned near the
    /// end of the constructor, so Recalcular returns early before this is set.
    /// </summary>
    private bool _pronto;
    /// <summary>
    /// Template given to CaixaDaFolha.MontarPlano on save. A current plan passed to the constructor
    /// takes precedence over the template.
    /// </summary>
    private readonly SeparatorPlan? _modeloDaFolha;

    /// <summary>
    /// Filled only by Confirmar: the segments in the chosen output order.
    /// </summary>
    public List<PrintSegment> Trechos { get; } = new();
    /// <summary>
    /// Starts at 1 and is set to the validated copy count when the form is saved.
    /// </summary>
    public int Copies { get; private set; } = 1;
    public SeparatorPlan? Folha { get; private set; }
    public string PrinterCapa => _capa.Impressora;
    public string PrinterMiolo => _miolo.Impressora;

    /// <summary>
    /// copiasPadrao wins when it is positive; otherwise the highest Copies among the items is used.
    /// A saved split in itens[0] preselects both sides and the order.
    /// </summary>
    public CoverBodyWindow(IReadOnlyList<DocumentItem> itens, PrintProfile padrao, CostTable tabela,
        bool mostrarCusto, UserPermissions direitos, string capaLembrada, string mioloLembrado,
        int copiasPadrao = 0, SeparatorPlan? folhaAtual = null, SeparatorPlan? modeloDaFolha = null)
    {
        _itens = itens;
        // Com várias apostilas na fila, o trecho real é o de cada uma (com as farpas de cada "Frente e
        // verso"). Aqui serve só o modelo: as máquinas, a cor e os lados que se oferecem.
        _modeloDaFolha = folhaAtual ?? modeloDaFolha;
        _tabela = tabela;
        _mostrarCusto = mostrarCusto;
        _direitos = direitos;
        Lic.Janela(this, "Capa e miolo", 820);
        WindowStyle = WindowStyle.SingleBorderWindow;

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo("Capa e miolo"));
        raiz.Children.Add(Lic.Texto("Escolha a máquina, a bandeja e o driver de cada pedaço. Salvando, a configuração fica no arquivo e a impressão sai pelo botão Imprimir da tela principal."));
        raiz.Children.Add(Lic.Cartao(CartaoDosArquivos()));

        // A configuração salva do primeiro arquivo volta aos pedaços, e também a ordem em que saem.
        var salvo = CapaEMioloSalvos(itens[0].Settings);
        if (salvo is not null) _ordemAtual = salvo.Ordem;

        // Each side receives its saved segment, or null, which preselects printer, color, duplex,
        // tray and driver settings. The controls are created here but laid out later by Montar.
        _capa = new LadoDaImpressao(this, "CAPA", salvo?.Capa);
        _miolo = new LadoDaImpressao(this, "MIOLO", salvo?.Miolo);

        // O momento do separador é um só para o trecho inteiro: escolhê-lo na capa define o do miolo,
        // e vice-versa.
        _capa.Folha.QuandoMudou += (q) => _miolo.Folha.Quando = q;
        _miolo.Folha.QuandoMudou += (q) => _capa.Folha.Quando = q;

        var capaEMiolo = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        capaEMiolo.ColumnDefinitions.Add(new ColumnDefinition());
        capaEMiolo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        capaEMiolo.ColumnDefinitions.Add(new ColumnDefinition());
        var capa = _capa.Montar();
        var miolo = _miolo.Montar();
        // A current separator plan is loaded into each side's box, restricted to that side's own
        // printer. A side with no printer selected skips the load.
        if (folhaAtual is not null)
        {
            if (_capa.Impressora.Length > 0) _capa.Folha.Carregar(folhaAtual, new[] { _capa.Impressora });
            if (_miolo.Impressora.Length > 0) _miolo.Folha.Carregar(folhaAtual, new[] { _miolo.Impressora });
        }
        // Column 1 is the 14-pixel gap. The body panel goes in column 2, and the cover stays in
        // column 0 by default.
        Grid.SetColumn(miolo, 2);
        capaEMiolo.Children.Add(capa);
        capaEMiolo.Children.Add(miolo);
        raiz.Children.Add(capaEMiolo);

        _contracapa = new ComboBox { Height = 30 };
        // After the placeholder come the values false (the cover is only the first page) and true
        // (the cover is the first and last page).
        _contracapa.ItemsSource = new List<object> { Nada, ComboItem.Of("", false), ComboItem.Of("", true) };
        // Without a saved split the placeholder stays selected and Recalcular asks for a choice.
        // Otherwise index 2 restores a back cover and index 1 a single cover page.
        _contracapa.SelectedIndex = salvo is null ? 0 : salvo.Contracapa ? 2 : 1;
        // The back-cover choice changes both the set of orders offered and the page ranges, so the
        // cards are rebuilt before the summary is recalculated.
        _contracapa.SelectionChanged += (_, _) => { EncherOrdens(); Recalcular(); };
        raiz.Children.Add(Lic.Rotulo("CAPA"));
        raiz.Children.Add(_contracapa);

        raiz.Children.Add(Lic.Rotulo("ORDEM DA IMPRESSÃO"));
        raiz.Children.Add(_ordens);
        EncherOrdens();
        raiz.Children.Add(new TextBlock
        {
            Text = "É a ordem em que a pilha sai da máquina. Com uma impressora para cada pedaço, ela não muda nada no papel.",
            FontSize = 11.5,
            Foreground = Paint.Faint,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 7, 0, 0)
        });

        // Example: with copiasPadrao 0 and items at 2 and 5 copies, the box starts at "5". If
        // every item has 0 copies, Max gives 0 and Math.Max raises it to 1.
        _copias = Lic.Caixa(Math.Max(1, (copiasPadrao > 0 ? copiasPadrao : itens.Max(i => i.Settings.Copies))).ToString());
        // Typed non-digits are rejected. CopiasEscolhidas still validates the text, which can be
        // empty or zero.
        _copias.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        _copias.TextChanged += (_, _) => Recalcular();
        var linha = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        linha.ColumnDefinitions.Add(new ColumnDefinition());
        var celula = new StackPanel();
        celula.Children.Add(Lic.Rotulo("CÓPIAS"));
        celula.Children.Add(_copias);
        linha.Children.Add(celula);
        var aviso = new TextBlock
        {
            Text = "Vale para os dois: capa e miolo da mesma apostila saem na mesma quantidade.",
            FontSize = 11.5,
            Foreground = Paint.Faint,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(14, 0, 0, 8)
        };
        Grid.SetColumn(aviso, 1);
        linha.Children.Add(aviso);
        raiz.Children.Add(linha);

        foreach (var a in AvisosDosArquivos())
            raiz.Children.Add(a);

        _resumo = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        raiz.Children.Add(_resumo);

        var acoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        acoes.Children.Add(Lic.Botao("Cancelar", null, (_, _) => { DialogResult = false; }));
        // Recalcular and Avisar drive whether this button is enabled, so Enter saves only when the
        // form is complete.
        _ok = Lic.Botao("Salvar", "PrimaryButton", (_, _) => Confirmar());
        // Enter é o padrão do formulário: salva.
        _ok.IsDefault = true;
        acoes.Children.Add(_ok);
        raiz.Children.Add(acoes);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = raiz };
        // A altura fica limitada à área de trabalho; o que passar dela rola.
        MaxHeight = Math.Max(400, Math.Min(900, SystemParameters.WorkArea.Height - 60));
        // Montar leaves the driver row empty, so each side draws it here. Only then is the first
        // summary computed.
        _pronto = true;
        _capa.Redesenhar();
        _miolo.Redesenhar();
        Recalcular();

        // Depois do primeiro desenho o tamanho fica fixo: a janela deixa de se ajustar ao conteúdo.
        Loaded += (_, _) => SizeToContent = SizeToContent.Manual;
    }

    /// <summary>O cartão com o nome do arquivo, ou com os arquivos marcados.</summary>
    private UIElement CartaoDosArquivos()
    {
        var bloco = new StackPanel();
        // A single file shows its name and page count. Several files show a count plus up to three
        // names.
        if (_itens.Count == 1)
        {
            bloco.Children.Add(new TextBlock { Text = _itens[0].FileName, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            bloco.Children.Add(new TextBlock { Text = $"{_itens[0].PageCount} página(s) no arquivo", FontSize = 12, Foreground = Paint.Muted, Margin = new Thickness(0, 2, 0, 0) });
        }
        else
        {
            bloco.Children.Add(new TextBlock { Text = $"{_itens.Count} arquivos marcados", FontSize = 13, FontWeight = FontWeights.SemiBold });
            bloco.Children.Add(new TextBlock
            {
                Text = string.Join("   ·   ", _itens.Take(3).Select(i => i.FileName)) + (_itens.Count > 3 ? $"   ·   e mais {_itens.Count - 3}" : ""),
                FontSize = 11.5,
                Foreground = Paint.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }
        return bloco;
    }

    /// <summary>Avisos sobre o que o arquivo já tinha: livreto ou mais de uma página por folha.</summary>
    private List<UIElement> AvisosDosArquivos()
    {
        var caixas = new List<UIElement>();
        // The subject phrase depends on how many files there are and is translated before being
        // placed into each warning.
        var este = _itens.Count == 1 ? "Este arquivo" : "Pelo menos um dos arquivos";
        if (_itens.Any(i => i.Settings.Imposition == ImpositionMode.SaddleStitchBooklet))
            caixas.Add(Aviso(Idiomas.Idioma.F("{0} é livreto. Separar capa e miolo desmonta a dobra: cada pedaço sai como um trabalho próprio.", Idiomas.Idioma.T(este))));
        if (_itens.Any(i => i.Settings.NUp != NUpLayout.One))
            caixas.Add(Aviso(Idiomas.Idioma.F("{0} sai com mais de uma página por folha. Separando capa e miolo, as páginas se reagrupam dentro de cada pedaço.", Idiomas.Idioma.T(este))));
        return caixas;
    }

    private static Border Aviso(string texto) => new()
    {
        Background = Lic.FundoAmbar,
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(10, 8, 10, 8),
        Margin = new Thickness(0, 10, 0, 0),
        Child = new TextBlock { Text = texto, FontSize = 11.5, Foreground = Lic.Ambar, TextWrapping = TextWrapping.Wrap }
    };

    /// <summary>
    /// Installed printer names that the user's permissions allow. If none are allowed, only the
    /// placeholder is offered.
    /// </summary>
    private List<string> ImpressorasPermitidas() =>
        PrinterCatalog.ListPrinterNames().Where(n => _direitos.AllowsPrinter(n)).ToList();

    private List<ComboItem<ColorMode>> CoresPermitidas()
    {
        var todas = new[] { ComboItem.Of("Colorido", ColorMode.Color), ComboItem.Of("Preto e branco", ColorMode.Grayscale) };
        var a = todas.Where(o => _direitos.AllowsColor(o.Value)).ToList();
        // If the permissions allow no color mode at all, both modes are offered instead of leaving
        // only the placeholder.
        return a.Count > 0 ? a : todas.ToList();
    }

    private List<ComboItem<Duplex>> LadosPermitidos()
    {
        var todos = new[]
        {
            ComboItem.Of("Só frente", Duplex.Simplex),
            ComboItem.Of("Frente e verso (lado maior)", Duplex.Vertical),
            ComboItem.Of("Frente e verso (lado menor)", Duplex.Horizontal)
        };
        var a = todos.Where(o => _direitos.AllowsDuplex(o.Value)).ToList();
        // As with colors, an empty allowed set falls back to all three duplex options.
        return a.Count > 0 ? a : todos.ToList();
    }

    /// <summary>A divisão gravada: capa e miolo, se há contracapa e a ordem. Se os trechos gravados
    /// não forem exatamente uma das divisões que este formulário monta, o formulário abre em branco.</summary>
    private sealed record Salvo(PrintSegment Capa, PrintSegment Miolo, bool Contracapa, Ordem Ordem);
    // A ordem em que os pedaços saem da máquina.
    private enum Ordem { CapaPrimeiro, CapaPorUltimo, ContracapaPorUltimo, ContracapaPrimeiro }

    /// <summary>
    /// Recognizes only the segment lists that MontarTrechos produces. There must be two or three
    /// segments and none marked automatic. The body is the segment named "Miolo", and the cover is
    /// the first segment with any other name. Page ranges are compared with spaces removed, so "1,
    /// fim" matches "1,fim". Example: Contracapa(fim), Miolo(2-penúltima), Capa(1) gives the key
    /// "Contracapa|Miolo|Capa" with a back cover, which maps to ContracapaPrimeiro. In that case
    /// the "Contracapa" segment restores the cover side, which is the same printer either way.
    /// </summary>
    private static Salvo? CapaEMioloSalvos(PrintProfile perfil)
    {
        var trechos = perfil.Segments;
        if (trechos is not { Count: 2 or 3 }) return null;
        if (trechos.Any(t => t.Auto != SegmentAuto.None)) return null;
        string Pags(PrintSegment t) => t.PageRange.Replace(" ", "");
        var ordem = string.Join("|", trechos.Select(t => t.Name));
        var miolo = trechos.FirstOrDefault(t => t.Name == "Miolo");
        var capa = trechos.FirstOrDefault(t => t.Name != "Miolo");
        if (capa is null || miolo is null) return null;
        // Both the accented and the unaccented spelling of the body range count as a back cover.
        var contracapa = Pags(miolo) is "2-penúltima" or "2-penultima";
        // Without a back cover, the body must cover page 2 to the end. Any other range means the
        // profile was not split by this form.
        if (!contracapa && Pags(miolo) != "2-fim") return null;
        // Two-part orders also check the cover's pages. Three-part orders accept any cover pages,
        // since their names already fix the layout.
        Ordem? o = (ordem, contracapa, Pags(capa)) switch
        {
            ("Capa|Miolo", false, "1") => Ordem.CapaPrimeiro,
            ("Miolo|Capa", false, "1") => Ordem.CapaPorUltimo,
            ("Capa e contracapa|Miolo", true, "1,fim") => Ordem.CapaPrimeiro,
            ("Miolo|Capa e contracapa", true, "1,fim") => Ordem.CapaPorUltimo,
            ("Capa|Miolo|Contracapa", true, _) => Ordem.ContracapaPorUltimo,
            ("Contracapa|Miolo|Capa", true, _) => Ordem.ContracapaPrimeiro,
            _ => null
        };
        return o is null ? null : new Salvo(capa, miolo, contracapa, o.Value);
    }

    /// <summary>
    /// True only when the true row is selected. The placeholder and the false row both give false.
    /// </summary>
    private bool TemContracapa => (_contracapa.SelectedItem as ComboItem<bool>)?.Value == true;

    /// <summary>
    /// Any bool row counts as a choice. Only the placeholder fails.
    /// </summary>
    private bool CapaEscolhida => _contracapa.SelectedItem is ComboItem<bool>;

    private Ordem OrdemEscolhida => _ordemAtual;

    /// <summary>
    /// Builds two cards without a back cover and four with one, keeping the current order if it is
    /// still offered.
    /// </summary>
    private void EncherOrdens()
    {
        var tem = TemContracapa;
        var opcoes = new List<(Ordem Valor, string[] Passos)>
        {
            new(Ordem.CapaPrimeiro, tem ? ["Capa e contracapa", "Miolo"] : ["Capa", "Miolo"]),
            new(Ordem.CapaPorUltimo, tem ? ["Miolo", "Capa e contracapa"] : ["Miolo", "Capa"])
        };
        if (tem)
        {
            opcoes.Add(new(Ordem.ContracapaPorUltimo, ["Capa", "Miolo", "Contracapa"]));
            opcoes.Add(new(Ordem.ContracapaPrimeiro, ["Contracapa", "Miolo", "Capa"]));
        }
        // Ao trocar a contracapa, a ordem escolhida pode ter deixado de existir: volta à padrão.
        if (opcoes.All(o => o.Valor != _ordemAtual)) _ordemAtual = Ordem.CapaPrimeiro;

        // Checking a card during the rebuild raises Checked. The flag keeps that handler from
        // repainting or recalculating halfway through.
        _montandoOrdens = true;
        try
        {
            // The old cards and their _pintura entries are dropped together, because CartaoDaOrdem
            // appends a new entry for each card.
            _ordens.Children.Clear();
            _ordens.ColumnDefinitions.Clear();
            _pintura.Clear();
            var cartoes = new List<RadioButton>();
            for (int n = 0; n < opcoes.Count; n++)
            {
                _ordens.ColumnDefinitions.Add(new ColumnDefinition());
                var cartao = CartaoDaOrdem(opcoes[n].Valor, opcoes[n].Passos, n == 0);
                Grid.SetColumn(cartao, n);
                _ordens.Children.Add(cartao);
                cartoes.Add(cartao);
            }
            // Marca a ordem escolhida.
            foreach (var cartao in cartoes)
            {
                // Tag holds the card's Ordem. Checking it sets _ordemAtual to the same value and
                // returns early because _montandoOrdens is true.
                if (cartao.Tag is Ordem v && v == _ordemAtual) cartao.IsChecked = true;
            }
        }
        finally
        {
            _montandoOrdens = false;
        }
        // The Checked handler skipped repainting during the rebuild, so it is done once here.
        Repintar();
    }

    /// <summary>
    /// Each step gets a numbered badge and a label. Any step other than "Miolo" is a cover part and
    /// is drawn amber and semibold. The badges are registered in _pintura for Repintar.
    /// </summary>
    private RadioButton CartaoDaOrdem(Ordem valor, string[] passos, bool primeiro)
    {
        var pilha = new StackPanel();
        var marcadores = new List<Border>();
        var numeros = new List<TextBlock>();
        for (int n = 0; n < passos.Length; n++)
        {
            var ehCapa = passos[n] != "Miolo";
            var numero = new TextBlock { Text = (n + 1).ToString(), FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var marca = new Border { Width = 17, Height = 17, CornerRadius = new CornerRadius(9), Child = numero, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            marcadores.Add(marca);
            numeros.Add(numero);
            var linha = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            linha.ColumnDefinitions.Add(new ColumnDefinition());
            linha.Children.Add(marca);
            var texto = new TextBlock { Text = passos[n], FontSize = 12.5, Foreground = ehCapa ? Lic.Ambar : Paint.Ink, FontWeight = ehCapa ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(texto, 1);
            linha.Children.Add(texto);
            pilha.Children.Add(linha);
        }
        var cartao = new RadioButton
        {
            GroupName = "OrdemDaImpressao",
            Content = pilha,
            Tag = valor,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(primeiro ? 0 : 8, 0, 0, 0),
            ToolTip = Idiomas.Idioma.F("Sai nesta ordem: {0}", string.Join("  →  ", passos.Select(p => Idiomas.Idioma.T(p))))
        };
        // O estilo ModeCard do aplicativo, quando existe.
        if (Application.Current.TryFindResource("ModeCard") is Style estilo)
            cartao.Style = estilo;
        // The order is stored before the guard, so it stays current even during a rebuild.
        cartao.Checked += (_, _) => { _ordemAtual = valor; if (_montandoOrdens) return; Repintar(); Recalcular(); };
        _pintura.Add((valor, marcadores, numeros));
        return cartao;
    }

    /// <summary>
    /// The badges of the selected order turn blue with white digits. All other badges get the
    /// neutral line color with muted digits.
    /// </summary>
    private void Repintar()
    {
        foreach (var (valor, marcadores, numeros) in _pintura)
        {
            var escolhida = valor == _ordemAtual;
            foreach (var marca in marcadores) marca.Background = escolhida ? Paint.Blue : Paint.Line;
            foreach (var numero in numeros) numero.Foreground = escolhida ? Brushes.White : Paint.Muted;
        }
    }

    /// <summary>
    /// These strings must match what CapaEMioloSalvos accepts once spaces are removed, or a saved
    /// split would reopen blank.
    /// </summary>
    private string PaginasDaCapa => TemContracapa ? "1, fim" : "1";
    private string PaginasDoMiolo => TemContracapa ? "2-penúltima" : "2-fim";

    /// <summary>Os trechos na ordem escolhida: a capa (e a contracapa) pela impressora da capa, o miolo
    /// pela impressora do miolo.</summary>
    private List<PrintSegment> MontarTrechos()
    {
        PrintSegment DaCapa(string nome, string paginas) => _capa.ParaTrecho(nome, paginas);
        PrintSegment DoMiolo() => _miolo.ParaTrecho("Miolo", PaginasDoMiolo);

        // EncherOrdens resets the two back-cover orders when there is no back cover, so only
        // CapaPorUltimo needs testing here.
        if (!TemContracapa)
            return OrdemEscolhida == Ordem.CapaPorUltimo
                ? [DoMiolo(), DaCapa("Capa", "1")]
                : [DaCapa("Capa", "1"), DoMiolo()];

        return OrdemEscolhida switch
        {
            Ordem.CapaPorUltimo => [DoMiolo(), DaCapa("Capa e contracapa", "1, fim")],
            Ordem.ContracapaPorUltimo => [DaCapa("Capa", "1"), DoMiolo(), DaCapa("Contracapa", "fim")],
            Ordem.ContracapaPrimeiro => [DaCapa("Contracapa", "fim"), DoMiolo(), DaCapa("Capa", "1")],
            _ => [DaCapa("Capa e contracapa", "1, fim"), DoMiolo()]
        };
    }

    /// <summary>
    /// Empty, non-numeric, zero or overflowing text gives 0. Callers treat any value below 1 as no
    /// valid count.
    /// </summary>
    private int CopiasEscolhidas() =>
        int.TryParse(_copias.Text.Trim(), out var n) && n >= 1 ? n : 0;

    /// <summary>Quantas páginas de um arquivo cabem no intervalo dado.</summary>
    private int PaginasDe(DocumentItem item, string intervalo) => item.PageCount <= 0
        ? 0
        : SheetPlanner.ParsePageRange(intervalo, item.PageCount).Count;

    /// <summary>Só os arquivos que têm páginas tanto para a capa quanto para o miolo.</summary>
    public List<DocumentItem> Escolhidos() =>
        _itens.Where(i => PaginasDe(i, PaginasDaCapa) > 0 && PaginasDe(i, PaginasDoMiolo) > 0).ToList();

    /// <summary>Perfil de um pedaço: as configurações do arquivo, com a impressora, a cor, os lados e a
    /// bandeja desse pedaço, as cópias escolhidas no formulário e o intervalo de páginas do pedaço.</summary>
    private static PrintProfile PerfilDoTrecho(DocumentItem item, PrintSegment t, int copias)
    {
        var p = item.Settings.CloneForJob();
        p.PrinterName = t.PrinterName;
        p.ColorMode = t.ColorMode;
        p.Duplex = t.Duplex;
        p.PaperSource = t.PaperSource;
        p.Copies = copias;
        p.PageRange = t.PageRange;
        p.Parity = PageParity.All;
        return p;
    }

    /// <summary>
    /// Checks run in a fixed order: cover side, body side, cover choice, copies, separator sheets,
    /// then eligible files. The first check that fails shows its message through Avisar and
    /// disables Salvar. The copy count and the no-eligible-file messages are shown as errors; the
    /// others are muted hints.
    /// </summary>
    private void Recalcular()
    {
        if (!_pronto) return;
        // A previous Avisar may have left the text red, so the color is reset before the checks
        // run.
        _resumo.Foreground = Paint.Muted;
        if (!_capa.Completo) { Avisar("Escolha a impressora, a bandeja, a cor e o lado da capa.", erro: false); return; }
        if (!_miolo.Completo) { Avisar("Escolha a impressora, a bandeja, a cor e o lado do miolo.", erro: false); return; }
        if (!CapaEscolhida) { Avisar("Escolha o que é capa: só a primeira página, ou a primeira e a última.", erro: false); return; }
        var copias = CopiasEscolhidas();
        if (copias < 1) { Avisar("Quantas cópias?", erro: true); return; }
        // Falta algo na folha de separação: não dá para salvar.
        string? falta = _capa.Folha.Falta() ?? _miolo.Folha.Falta();
        if (falta is not null) { Avisar(falta, erro: false); return; }

        var escolhidos = Escolhidos();
        if (escolhidos.Count == 0)
        {
            Avisar(_itens.Count == 1
                ? "Este arquivo não tem capa e miolo: ele é curto demais para separar."
                : "Nenhum dos arquivos tem capa e miolo para separar.", erro: true);
            return;
        }

        // Salvar is enabled only after every check has passed.
        _ok.IsEnabled = true;
        var trechos = MontarTrechos();

        // Example: if the cover range yields 1 page per file, two eligible files at 3 copies give
        // 6 cover pages. Sheets and cost are summed per file and per segment.
        int folhas = 0;
        decimal total = 0;
        int paginasDaCapa = 0, paginasDoMiolo = 0;
        foreach (var item in escolhidos)
        {
            paginasDaCapa += PaginasDe(item, PaginasDaCapa) * copias;
            paginasDoMiolo += PaginasDe(item, PaginasDoMiolo) * copias;
            foreach (var t in trechos)
            {
                try
                {
                    // Each segment of each eligible file is estimated separately with the copy
                    // count from the form.
                    var estimativa = CostEstimator.EstimateWith(item, PerfilDoTrecho(item, t, copias), _tabela);
                    folhas += estimativa.PhysicalSheets;
                    total += estimativa.Total;
                }
                catch { /* o trecho que não se pode orçar fica fora da soma */ }
            }
        }

        var linhas = new List<string>
        {
            Idiomas.Idioma.F("capa {0} pág.", paginasDaCapa),
            Idiomas.Idioma.F("miolo {0} pág.", paginasDoMiolo)
        };
        // The sheet count appears only when at least one estimate reported sheets.
        if (folhas > 0) linhas.Add(Idiomas.Idioma.F("{0} folha(s)", folhas));
        // Cost appears only when the caller allows it and the total is positive.
        if (_mostrarCusto && total > 0) linhas.Add(Idiomas.Moeda.Formatar(total));

        // The order line uses the translated, lowercased segment names in output order.
        var ordem = string.Join("  →  ", trechos.Select(t => Idiomas.Idioma.T(t.Name).ToLower()));
        var resumo = new List<string> { Idiomas.Idioma.F("Vai sair {0}.", string.Join("  ·  ", linhas)), Idiomas.Idioma.F("Ordem: {0}.", ordem) };
        // When both sides use the same printer, the trays are compared. An empty tray value is
        // shown as the automatic tray.
        if (string.Equals(_capa.Impressora, _miolo.Impressora, StringComparison.CurrentCultureIgnoreCase))
            resumo.Add(string.Equals(_capa.Bandeja, _miolo.Bandeja, StringComparison.CurrentCultureIgnoreCase)
                ? Idiomas.Idioma.F("Tudo em {0}, na mesma bandeja.", _capa.Impressora)
                : Idiomas.Idioma.F("Tudo em {0}: capa pela {1}, miolo pela {2}.", _capa.Impressora, NomeDaBandeja(_capa.Bandeja), NomeDaBandeja(_miolo.Bandeja)));
        else
            resumo.Add(Idiomas.Idioma.F("Capa em {0}, miolo em {1}.", _capa.Impressora, _miolo.Impressora));

        // Example: one printer marked, 4 files, 2 copies, sheets between copies gives 8. Any other
        // timing gives 4.
        int folhasEspeciais = FolhasDeSeparacao(escolhidos.Count, copias);
        if (folhasEspeciais > 0)
            resumo.Add(Idiomas.Idioma.F("Folhas de separação: {0}.", folhasEspeciais));

        // Files that Escolhidos dropped are reported, but saving is still allowed for the rest.
        var foraDoLivreto = _itens.Count - escolhidos.Count;
        if (foraDoLivreto > 0)
            resumo.Add(Idiomas.Idioma.F("{0} arquivo(s) ficam de fora: são curtos demais para separar capa e miolo.", foraDoLivreto));

        _resumo.Text = string.Join("\n", resumo);
    }

    /// <summary>Quantas folhas de separação saem: uma por impressora marcada e por arquivo e, quando a
    /// folha sai depois, também por cópia.</summary>
    private int FolhasDeSeparacao(int arquivos, int copias)
    {
        // A printer marked in both boxes counts once. Names are compared case-insensitively.
        int marcadas = _capa.Folha.Marcadas().Concat(_miolo.Folha.Marcadas()).Distinct(StringComparer.CurrentCultureIgnoreCase).Count();
        if (marcadas == 0) return 0;
        // The timing comes from the cover box when it is on, otherwise from the body box. The
        // QuandoMudou handlers keep the two in step.
        var quando = _capa.Folha.Ligada ? _capa.Folha.Quando : _miolo.Folha.Quando;
        return arquivos * marcadas * (quando == SeparatorWhen.BetweenCopies ? copias : 1);
    }

    private static string NomeDaBandeja(string b) =>
        b.Length == 0 ? Idiomas.Idioma.T("bandeja automática") : b;

    /// <summary>
    /// Every message path disables Salvar, including the muted, non-error ones.
    /// </summary>
    private void Avisar(string texto, bool erro = true)
    {
        _resumo.Text = texto;
        _resumo.Foreground = erro ? Lic.Vermelho : Paint.Muted;
        _ok.IsEnabled = false;
    }

    /// <summary>
    /// Repeats Recalcular's checks silently, because Enter can reach this while the state is stale.
    /// It also refuses to close while either driver dialog is open.
    /// </summary>
    private void Confirmar()
    {
        if (_capa.NaJanelaDoDriver || _miolo.NaJanelaDoDriver) return;
        if (!_capa.Completo || !_miolo.Completo || !CapaEscolhida) return;
        var copias = CopiasEscolhidas();
        if (copias < 1) return;
        var escolhidos = Escolhidos();
        if (escolhidos.Count == 0) return;
        if (_capa.Folha.Falta() is not null || _miolo.Folha.Falta() is not null) return;
        Copies = copias;
        // A folha de separação vale para as duas impressoras, a da capa e a do miolo.
        Folha = CaixaDaFolha.MontarPlano(_modeloDaFolha, new[] { _capa.Impressora, _miolo.Impressora }, new[] { _capa.Folha, _miolo.Folha });
        Trechos.Clear();
        Trechos.AddRange(MontarTrechos());
        // Setting DialogResult to true closes the modal window and tells the caller to read
        // Trechos, Copies and Folha.
        DialogResult = true;
    }

    /// <summary>Um dos dois lados: a impressora, a bandeja, a cor, os lados e os ajustes do driver de
    /// um pedaço. Driver, bandejas e modos de cor são <b>da máquina</b>.</summary>
    private sealed class LadoDaImpressao
    {
        /// <summary>
        /// The owning window, used for the permissions, the first item's settings and the
        /// Recalcular callback.
        /// </summary>
        private readonly CoverBodyWindow _dono;
        private readonly string _titulo;
        private readonly ComboBox _impressora;
        private readonly ComboBox _bandeja;
        private readonly ComboBox _cor;
        private readonly ComboBox _lado;
        private readonly StackPanel _linhaDoDriver = new() { Margin = new Thickness(0, 10, 0, 0) };

        // Os ajustes do driver escolhidos para este pedaço e a máquina onde foram escolhidos.
        private byte[]? _driver;
        private string? _driverResumo;
        private string? _driverImpressora;
        /// <summary>
        /// Set only while the modal driver dialog runs. It stops Abrir from reopening the dialog
        /// and Confirmar from saving.
        /// </summary>
        private bool _naJanelaDoDriver;

        /// <summary>
        /// The saved tray, applied when Montar first fills the tray list. It is null when there is
        /// no saved segment or its printer was not found.
        /// </summary>
        private readonly string? _bandejaInicial;

        /// <summary>A folha de separação deste lado.</summary>
        public CaixaDaFolha Folha { get; }

        public LadoDaImpressao(CoverBodyWindow dono, string titulo, PrintSegment? salvo)
        {
            _dono = dono;
            _titulo = titulo;
            // The title "CAPA" selects the cover caption. Any other title gets the body caption.
            Folha = new CaixaDaFolha(titulo == "CAPA" ? "Folha de separação da capa" : "Folha de separação do miolo", false, dono._direitos);
            // Any change in the separator box refreshes the window's summary and the Salvar state.
            Folha.Mudou += () => dono.Recalcular();
            var maquinas = new List<object> { Nada };
            maquinas.AddRange(dono.ImpressorasPermitidas());
            _impressora = new ComboBox { Height = 30, ItemsSource = maquinas };
            // The saved printer is matched case-insensitively among the allowed printers. A
            // printer that is missing or not allowed leaves the placeholder selected.
            _impressora.SelectedItem = salvo is null ? Nada
                : (object?)maquinas.OfType<string>().FirstOrDefault(n => string.Equals(n, salvo.PrinterName, StringComparison.CurrentCultureIgnoreCase)) ?? Nada;
            _bandeja = new ComboBox { Height = 30 };
            _cor = new ComboBox { Height = 30 };
            var cores = new List<object> { Nada };
            cores.AddRange(dono.CoresPermitidas());
            _cor.ItemsSource = cores;
            _cor.SelectedItem = Nada;
            // Selecionar leaves the placeholder in place when the saved color is not among the
            // allowed ones.
            if (salvo is not null) Selecionar(_cor, salvo.ColorMode);
            _lado = new ComboBox { Height = 30 };
            var lados = new List<object> { Nada };
            lados.AddRange(dono.LadosPermitidos());
            _lado.ItemsSource = lados;
            _lado.SelectedItem = Nada;
            if (salvo is not null) Selecionar(_lado, salvo.Duplex);
            // A bandeja gravada volta se a máquina gravada existe aqui; o driver, se serve para ela.
            _bandejaInicial = salvo is not null && Impressora.Length > 0 ? salvo.PaperSource : null;
            if (salvo?.DriverServePara(Impressora) == true)
            {
                _driver = salvo.DriverSettings is { } d ? d.ToArray() : null;
                _driverResumo = salvo.DriverSummary;
                _driverImpressora = salvo.DriverPrinter;
            }
        }

        /// <summary>Escolheu a máquina, a bandeja, a cor e o lado.</summary>
        public bool Completo =>
            Impressora.Length > 0 &&
            _bandeja.SelectedItem is ComboItem<string> &&
            _cor.SelectedItem is ComboItem<ColorMode> &&
            _lado.SelectedItem is ComboItem<Duplex>;

        /// <summary>
        /// The placeholder is not a string, so no selection reads as an empty name.
        /// </summary>
        public string Impressora => _impressora.SelectedItem as string ?? "";
        public string Bandeja => (_bandeja.SelectedItem as ComboItem<string>)?.Value ?? "";
        /// <summary>
        /// These defaults only matter when the side is incomplete, which Recalcular and Confirmar
        /// already reject.
        /// </summary>
        public ColorMode Cor => (_cor.SelectedItem as ComboItem<ColorMode>)?.Value ?? ColorMode.Color;
        public Duplex Lado => (_lado.SelectedItem as ComboItem<Duplex>)?.Value ?? Duplex.Simplex;

        /// <summary>O driver só serve na máquina onde foi escolhido. Trocar de máquina descarta.</summary>
        public byte[]? Driver => ServeParaAMaquina ? _driver : null;
        public string? DriverResumo => ServeParaAMaquina ? _driverResumo : null;
        public string? DriverImpressora => ServeParaAMaquina ? _driverImpressora : null;

        /// <summary>
        /// Example: settings chosen on printer A stay stored when the user switches to B, but read
        /// as null. Switching back to A brings them back.
        /// </summary>
        private bool ServeParaAMaquina =>
            _driver is { Length: > 0 } && string.Equals(_driverImpressora, Impressora, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>O painel do lado: impressora, bandeja, cor e lado, a linha do driver e a folha de
        /// separação.</summary>
        public UIElement Montar()
        {
            var bloco = new StackPanel();
            bloco.Children.Add(new TextBlock { Text = _titulo, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Paint.Blue });
            bloco.Children.Add(Lic.Rotulo("IMPRESSORA"));
            bloco.Children.Add(_impressora);
            bloco.Children.Add(Lic.Rotulo("BANDEJA"));
            bloco.Children.Add(_bandeja);
            bloco.Children.Add(Lic.Par(Lic.Rotulo("COR"), _cor, Lic.Rotulo("LADO"), _lado));
            bloco.Children.Add(_linhaDoDriver);
            bloco.Children.Add(Folha.Elemento);

            Folha.DefinirImpressoras([Impressora]);
            _impressora.SelectionChanged += (_, _) => { EncherBandejas(null); Folha.DefinirImpressoras([Impressora]); Redesenhar(); _dono.Recalcular(); };
            _cor.SelectionChanged += (_, _) => _dono.Recalcular();
            _lado.SelectionChanged += (_, _) => _dono.Recalcular();
            _bandeja.SelectionChanged += (_, _) => _dono.Recalcular();
            // The first fill restores the saved tray if it is still offered.
            EncherBandejas(_bandejaInicial);
            return Lic.Cartao(bloco, false);
        }

        /// <summary>
        /// The list holds the placeholder, "Automática", and the trays of the current printer that
        /// the permissions allow. A chosen tray missing from the list, for example one the driver
        /// reported, is appended with a note. Null selects the placeholder. Otherwise the match is
        /// case-insensitive, and the placeholder is used if nothing matches.
        /// </summary>
        private void EncherBandejas(string? escolhida)
        {
            var bandejas = new List<ComboItem<string>> { ComboItem.Of("Automática", "") };
            var detalhes = string.IsNullOrWhiteSpace(Impressora) ? null : PrinterCatalog.Describe(Impressora);
            if (detalhes is not null)
                bandejas.AddRange(detalhes.Trays.Where(t => _dono._direitos.AllowsTray(t.Name)).Select(t => ComboItem.Of(t.Name, t.Name)));
            if (!string.IsNullOrWhiteSpace(escolhida) && !bandejas.Any(t => string.Equals(t.Value, escolhida, StringComparison.CurrentCultureIgnoreCase)))
                bandejas.Add(ComboItem.Of(escolhida + "   (escolhida no driver)", escolhida));
            var linhas = new List<object> { Nada };
            linhas.AddRange(bandejas);
            _bandeja.ItemsSource = linhas;
            _bandeja.SelectedItem = escolhida is null
                ? Nada
                : (object?)bandejas.FirstOrDefault(t => string.Equals(t.Value, escolhida, StringComparison.CurrentCultureIgnoreCase)) ?? Nada;
        }

        /// <summary>Refaz a linha do driver: o botão que abre a janela do driver e, quando há ajustes
        /// guardados para esta máquina, o botão de descartá-los e o resumo deles.</summary>
        public void Redesenhar()
        {
            _linhaDoDriver.Children.Clear();
            var temAjustes = ServeParaAMaquina;
            var abrir = new Button
            {
                Content = temAjustes ? "Mudar configurações da impressora..." : "Configurações da impressora...",
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Paint.Blue,
                Cursor = System.Windows.Input.Cursors.Hand, FontSize = 12, Padding = new Thickness(0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                IsEnabled = Impressora.Length > 0,
                ToolTip = Impressora.Length == 0 ? "Escolha a impressora primeiro" : "Abrir a janela do driver de " + Impressora + " só para este pedaço"
            };
            abrir.Click += (_, _) => Abrir();
            var linha = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            linha.Children.Add(abrir);
            if (temAjustes)
            {
                var limpar = new Button
                {
                    Content = "Descartar",
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Paint.Muted,
                    Cursor = System.Windows.Input.Cursors.Hand, FontSize = 12, Padding = new Thickness(0),
                    Margin = new Thickness(12, 0, 0, 0)
                };
                // Discarding clears the bytes, the summary and the printer they belong to, then
                // redraws and refreshes the summary.
                limpar.Click += (_, _) => { _driver = null; _driverResumo = null; _driverImpressora = null; Redesenhar(); _dono.Recalcular(); };
                linha.Children.Add(limpar);
            }
            _linhaDoDriver.Children.Add(linha);
            if (temAjustes)
                _linhaDoDriver.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(_driverResumo) ? "Ajustes do driver guardados para este pedaço." : _driverResumo,
                    FontSize = 11, Foreground = Lic.Verde, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                });
        }

        /// <summary>A janela do driver, só para este lado. Ela parte da cor, dos lados e da bandeja
        /// escolhidos; ao confirmar, os escolhedores passam a mostrar o que o driver decidiu.</summary>
        private void Abrir()
        {
            var maquina = Impressora;
            if (maquina.Length == 0 || _naJanelaDoDriver) return;

            var perfil = _dono._itens[0].Settings.CloneForJob();
            perfil.PrinterName = maquina;
            perfil.ColorMode = Cor;
            perfil.Duplex = Lado;
            perfil.PaperSource = Bandeja;

            byte[]? partida = null;
            try { partida = DevModeManager.BuildJobDevMode(maquina, perfil, Driver, false); }
            catch (Exception) { /* sem DEVMODE de partida, o diálogo abre na configuração do sistema */ }

            // The flag is cleared in finally, so an exception from the dialog does not leave the
            // side locked.
            _naJanelaDoDriver = true;
            DriverDialogResult resultado;
            try
            {
                resultado = DevModeManager.ShowDialog(new System.Windows.Interop.WindowInteropHelper(_dono).Handle, maquina,
                    partida ?? Driver);
            }
            finally { _naJanelaDoDriver = false; }

            // An error is shown as a warning, and the stored settings stay unchanged.
            if (resultado.Error is not null) { QuaroVio.App.Aviso.Show(_dono, resultado.Error, "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!resultado.Accepted || resultado.DevMode is null) return;

            _driver = resultado.DevMode;
            _driverResumo = resultado.Summary;
            _driverImpressora = maquina;

            // Os três escolhedores passam a falar o que o driver decidiu para este pedaço.
            var lidas = DevModeManager.ReadSettings(maquina, resultado.DevMode);
            if (lidas.DuplexMode is { } duplex) Selecionar(_lado, duplex);
            if (lidas.Color is { } colorido) Selecionar(_cor, colorido ? ColorMode.Color : ColorMode.Grayscale);
            // Refilling with the driver's tray selects it, and adds it as an extra row if the
            // printer's tray list lacks it.
            if (!string.IsNullOrWhiteSpace(lidas.PaperSource)) EncherBandejas(lidas.PaperSource);

            Redesenhar();
            _dono.Recalcular();
        }

        /// <summary>A janela do driver deste lado está aberta? Enquanto está, o formulário não salva.</summary>
        public bool NaJanelaDoDriver => _naJanelaDoDriver;

        /// <summary>
        /// Captures the side's current choices. The driver fields are null when the stored settings
        /// belong to another printer.
        /// </summary>
        public PrintSegment ParaTrecho(string nome, string paginas) => new()
        {
            Name = nome,
            PageRange = paginas,
            PrinterName = Impressora,
            ColorMode = Cor,
            Duplex = Lado,
            PaperSource = Bandeja,
            DriverSettings = Driver,
            DriverSummary = DriverResumo,
            DriverPrinter = DriverImpressora
        };

        /// <summary>
        /// Matches by value among the ComboItem&lt;T&gt; rows. When nothing matches, the selection
        /// is left as it was.
        /// </summary>
        private static void Selecionar<T>(ComboBox combo, T valor)
        {
            if (combo.ItemsSource?.OfType<ComboItem<T>>().FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, valor)) is ComboItem<T> escolhido)
                combo.SelectedItem = escolhido;
        }
    }

    private sealed class Selecione
    {
        /// <summary>
        /// The combo box shows this item through ToString, so the placeholder reads as the
        /// translated "Selecione".
        /// </summary>
        public override string ToString() => Idiomas.Idioma.T("Selecione");
    }
}
