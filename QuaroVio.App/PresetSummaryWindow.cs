/*
 * Builds a dialog that shows what a preset will store and asks for its name. The constructor fills
 * four card blocks from the document item and the preset's separator plan, and each block comes
 * from a helper that returns (label, value) rows. `Bloco` renders those rows, giving a row with an
 * empty label the full width. The name is checked on every keystroke: an empty name disables
 * saving, and a name already in use only shows a warning. `Confirmar` sets `DialogResult` to true,
 * and the caller then reads `Nome`.
 */
using QuaroVio.Core.Idiomas;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

/// <summary>
/// Confirma o que vai ser guardado numa predefinição. Uma predefinição é um atalho de
/// impressão por perfil: guarda a impressora, o papel, a bandeja, o lado, a cor, as cópias,
/// a divisão e os ajustes do driver. Os arquivos de fora, o pedido e a pasta do destino não entram.
/// </summary>
public sealed class PresetSummaryWindow : Window
{
    private readonly TextBox _nome;
    private readonly TextBlock _avisoNome;
    private readonly Button _salvar;
    /// <summary>
    /// Existing preset names, used only to warn that saving will replace one.
    /// </summary>
    private readonly HashSet<string> _existentes;

    /// <summary>Nome digitado, sem espaço nas pontas.</summary>
    public string Nome => _nome.Text.Trim();

    /// <summary>
    /// Only the name and the separator plan come from `predefinicao`; every other block is read
    /// from `item`.
    /// </summary>
    public PresetSummaryWindow(DocumentItem item, PrintProfile predefinicao, IEnumerable<string> existentes)
    {
        // Current-culture, case-insensitive matching, so "Fotos" and "fotos" count as the same
        // name.
        _existentes = new HashSet<string>(existentes, StringComparer.CurrentCultureIgnoreCase);

        Lic.Janela(this, "Salvar predefinição", 640);
        // Clamps the height between 420 and 900: a 1040-pixel work area gives 980, capped to 900;
        // a 400-pixel area gives 340, raised to 420.
        MaxHeight = Math.Max(420, Math.Min(900, SystemParameters.WorkArea.Height - 60));

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo("Salvar predefinição"));
        raiz.Children.Add(Lic.Texto(
            "Confira o que vai ficar guardado. Quem aplicar esta predefinição recebe tudo isto de uma vez. "
          + "Os arquivos, o pedido e a pasta não entram.", 13, marginBottom: 10));

        raiz.Children.Add(Lic.Rotulo("NOME DA PREDEFINIÇÃO"));
        _nome = Lic.Caixa(predefinicao.Name);
        raiz.Children.Add(_nome);
        _avisoNome = new TextBlock
        {
            FontSize = 11.5,
            Foreground = Lic.Laranja,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed
        };
        raiz.Children.Add(_avisoNome);

        // O resumo pergunta ao motor, não remonta nada: o que a janela mostra é o que vai ser guardado.
        raiz.Children.Add(Bloco("IMPRESSÃO", LinhasDaImpressao(item)));
        raiz.Children.Add(Bloco("DIVISÃO", LinhasDaDivisao(item)));
        raiz.Children.Add(Bloco("FOLHA DE SEPARAÇÃO", LinhasDaFolha(predefinicao.Separadora)));
        raiz.Children.Add(Bloco("AJUSTES DO DRIVER", LinhasDoDriver(item)));

        var acoes = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        acoes.Children.Add(Lic.Botao("Cancelar", onClick: (_, _) => DialogResult = false));
        _salvar = Lic.Botao("Salvar predefinição", "PrimaryButton", (_, _) => Confirmar());
        _salvar.IsDefault = true;
        acoes.Children.Add(_salvar);
        raiz.Children.Add(acoes);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = raiz };

        _nome.TextChanged += (_, _) => ConferirNome();
        // Runs once before any typing so the save button and warning match the preset's starting
        // name.
        ConferirNome();
        Loaded += (_, _) =>
        {
            // Mede o que o resumo pede, depois volta a caber na área de trabalho e rola dentro.
            SizeToContent = SizeToContent.Manual;
            _nome.Focus();
            _nome.SelectAll();
        };
    }

    /// <summary>
    /// A repeated name does not disable saving; only an empty name does.
    /// </summary>
    private void ConferirNome()
    {
        var nome = Nome;
        _salvar.IsEnabled = nome.Length > 0;
        var repetido = nome.Length > 0 && _existentes.Contains(nome);
        if (repetido)
        {
            _avisoNome.Text = Idioma.F("Já existe uma predefinição chamada \"{0}\". Salvar substitui ela por esta.", nome);
            _avisoNome.Visibility = Visibility.Visible;
        }
        else
        {
            _avisoNome.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Repeats the empty-name check so `DialogResult` becomes true only when there is a name.
    /// </summary>
    private void Confirmar()
    {
        if (Nome.Length == 0) return;
        DialogResult = true;
    }

    /// <summary>Impressora, papel, bandeja, lado, cor, cópias e páginas: uma linha por item da regra.</summary>
    private static List<(string Item, string Valor)> LinhasDaImpressao(DocumentItem item)
    {
        var p = item.Settings;
        // `ToDictionary` throws if two facets share a key. `Faceta` returns an empty string for a
        // missing key.
        var facetas = SettingsFacets.Of(item).ToDictionary(x => x.Key, x => x.Text);
        string Faceta(string k) => facetas.TryGetValue(k, out var t) ? Maiuscula(Idioma.T(t)) : "";

        var linhas = new List<(string, string)>
        {
            ("Impressora", string.IsNullOrWhiteSpace(p.PrinterName) ? Idioma.T("Fica a do arquivo") : p.PrinterName),
            ("Papel", Faceta("papel")),
            ("Bandeja", Faceta("bandeja")),
            ("Lado", Faceta("verso")),
            ("Cor", Faceta("cor")),
            ("Cópias", p.Copies.ToString()),
            ("Páginas", Faceta("paginas")),
            ("Ajuste na folha", Faceta("escala"))
        };

        // O que rearranja a folha sai só quando tem algo.
        if (p.Imposition == ImpositionMode.SaddleStitchBooklet)
        {
            // Booklet imposition is checked first, so it replaces any N-up value in the "Por
            // folha" row.
            linhas.Add(("Por folha", Idioma.T("Livreto")));
        }
        else if (p.NUp != NUpLayout.One)
        {
            // With a single page per sheet, no "Por folha" row is added.
            linhas.Add(("Por folha", Faceta("nup")));
        }

        // Any of the four settings adds the "Extras" row, and a watermark also gets its own row
        // with the raw text.
        if (!string.IsNullOrWhiteSpace(p.WatermarkText) || p.RotateDegrees != 0 || p.ForcePortrait != null || p.InsertSeparatorSheet)
            linhas.Add(("Extras", Faceta("extras")));
        if (!string.IsNullOrWhiteSpace(p.WatermarkText))
            linhas.Add(("Marca d'água", p.WatermarkText));

        return linhas;
    }

    /// <summary>O que a divisão (ou o organizador de passos) espalha pelas impressoras do preset.</summary>
    private static List<(string Item, string Valor)> LinhasDaDivisao(DocumentItem item)
    {
        var p = item.Settings;
        var linhas = new List<(string, string)>();

        try
        {
            // Copy splitting is tested before page segments and then the step organizer. The first
            // one that applies returns its rows.
            if (CopyPlanner.IsSplit(p))
            {
                linhas.Add(("Tipo", Idioma.T("Impressão em múltiplas impressoras")));
                foreach (var passo in CopyPlanner.Expand(p))
                {
                    // Each step is labelled by its printer name, and blank parts are dropped by
                    // `Juntar`.
                    linhas.Add((passo.Profile.PrinterName, Juntar(
                        Idioma.F("{0} cópia(s)", passo.Profile.Copies),
                        Bandeja(passo.Profile.PaperSource),
                        Lado(passo.Profile.Duplex),
                        Cor(passo.Profile.ColorMode),
                        passo.Target.HasDriver ? Idioma.T("ajuste do driver") : "")));
                }
                return linhas;
            }

            if (SegmentPlanner.IsSplit(p))
            {
                linhas.Add(("Tipo", Idioma.T("Divisão por páginas (capa e miolo, ou partes)")));
                foreach (var passo in SegmentPlanner.Expand(item))
                {
                    // An unnamed segment is labelled with the generic "Parte".
                    var nome = string.IsNullOrWhiteSpace(passo.Segment.Name) ? Idioma.T("Parte") : Idioma.T(passo.Segment.Name);
                    linhas.Add((nome, Juntar(
                        passo.Profile.PrinterName,
                        Idioma.F("páginas {0}", string.IsNullOrWhiteSpace(passo.Segment.PageRange) ? Idioma.T("todas") : passo.Segment.PageRange),
                        Idioma.F("{0} cópia(s)", passo.Profile.Copies),
                        Bandeja(passo.Profile.PaperSource),
                        Lado(passo.Profile.Duplex),
                        Cor(passo.Profile.ColorMode),
                        passo.Segment.DriverServePara(passo.Profile.PrinterName) ? Idioma.T("ajuste do driver") : "")));
                }
                return linhas;
            }

            var montagem = p.Montagem;
            if (montagem != null && montagem.Count > 0)
            {
                linhas.Add(("Tipo", Idioma.T("Organizador de impressão")));
                // Steps are numbered from one, so index 0 shows as "1º passo".
                for (var i = 0; i < montagem.Count; i++)
                    linhas.Add((Idioma.F("{0}º passo", i + 1), montagem[i].Descrever()));
                return linhas;
            }
        }
        catch
        {
            // Um preset antigo que não passar pelo motor segue para a linha de "sem divisão",
            // sem as linhas que já tinham entrado.
            linhas.Clear();
        }

        // Reached when nothing splits the job, or after an exception has cleared the rows.
        linhas.Add(("", Idioma.T("Sem divisão: o arquivo inteiro sai numa impressora só.")));
        return linhas;
    }

    /// <summary>A folha de separação: o que vai impresso, onde sai e o que aguenta a bandeja reservada.</summary>
    private static List<(string Item, string Valor)> LinhasDaFolha(SeparatorPlan p)
    {
        var linhas = new List<(string, string)>();
        // A preset without a separator plan shows a single full-width line.
        if (p == null)
        {
            linhas.Add(("", Idioma.T("Sem folha de separação.")));
            return linhas;
        }

        // Anything other than BetweenCopies is shown as after-the-job.
        linhas.Add(("Quando", Idioma.T(p.Quando == SeparatorWhen.BetweenCopies ? "Em cada cópia" : "Após o trabalho")));
        // One row per printer with a reserved tray; a blank tray name reads as the automatic tray.
        foreach (var (impressora, bandeja) in p.Bandejas)
            linhas.Add((impressora, Idioma.F("folha pela {0}", string.IsNullOrWhiteSpace(bandeja) ? Idioma.T("bandeja automática") : bandeja)));
        // Printers listed here get an explicit "sem folha" row.
        foreach (var impressora in p.SemFolha)
            linhas.Add((impressora, Idioma.T("sem folha")));

        var escrito = new List<string>();
        if (p.EscreverNome) escrito.Add(Idioma.T("nome do pedido"));
        if (p.EscreverArquivo) escrito.Add(Idioma.T("nome do arquivo"));
        if (!string.IsNullOrWhiteSpace(p.TextoPersonalizado)) escrito.Add($"\"{p.TextoPersonalizado}\"");
        // For example, with the order name on and custom text X, the row reads: nome do pedido,
        // "X".
        linhas.Add(("Escrito na folha", escrito.Count == 0 ? Idioma.T("nada (folha em branco)") : string.Join(", ", escrito)));

        return linhas;
    }

    /// <summary>O estado do driver guardado no preset, item a item.</summary>
    private static List<(string Item, string Valor)> LinhasDoDriver(DocumentItem item)
    {
        var linhas = new List<(string, string)>();

        if (item.HasDriverSettings)
        {
            // The main printer's driver state, with its first letter capitalised.
            linhas.Add((item.Settings.PrinterName, Maiuscula(Idioma.T(SettingsFacets.DriverText(item)))));
        }

        // Counts segments whose driver applies to their own printer, or to the main printer when
        // theirs is blank, plus copy targets that have a driver. A null list counts as zero. Two
        // segments with one driver and one target with a driver give 2.
        var dentroDaDivisao = (item.Settings.Segments ?? new List<PrintSegment>()).Count(t => t.DriverServePara(
                                  string.IsNullOrWhiteSpace(t.PrinterName) ? item.Settings.PrinterName : t.PrinterName))
                              + (item.Settings.CopyTargets ?? new List<CopyTarget>()).Count(t => t.HasDriver);
        if (dentroDaDivisao > 0)
        {
            linhas.Add(("", Idioma.F("Mais {0} ajuste(s) do driver dentro da divisão, listados acima.", dentroDaDivisao)));
        }

        // Only when neither the main driver row nor the in-split count added anything.
        if (linhas.Count == 0)
            linhas.Add(("", Idioma.T("Nenhum: vale o padrão de cada impressora.")));

        return linhas;
    }

    /// <summary>
    /// A blank tray means the automatic tray.
    /// </summary>
    private static string Bandeja(string? b) => !string.IsNullOrWhiteSpace(b) ? b : Idioma.T("bandeja automática");
    /// <summary>
    /// No duplex value gives an empty string, which `Juntar` then drops.
    /// </summary>
    private static string Lado(Duplex? d) => d is { } x ? Idioma.T(DocumentItem.SideText(x)) : "";
    /// <summary>
    /// Any non-null mode other than grayscale or color reads as "cor original".
    /// </summary>
    private static string Cor(ColorMode? c) => c switch { null => "", ColorMode.Grayscale => Idioma.T("preto e branco"), ColorMode.Color => Idioma.T("colorido"), _ => Idioma.T("cor original") };
    /// <summary>
    /// Skips null and blank parts: ("2 cópia(s)", "", "colorido") gives "2 cópia(s)  ·  colorido".
    /// </summary>
    private static string Juntar(params string?[] partes) => string.Join("  ·  ", partes.Where(p => !string.IsNullOrWhiteSpace(p)));
    /// <summary>
    /// Upper-cases only the first character, using the current culture: "frente" becomes "Frente".
    /// </summary>
    private static string Maiuscula(string t) => string.IsNullOrEmpty(t) ? t : char.ToUpper(t[0]) + t[1..];

    private static UIElement Bloco(string titulo, List<(string Item, string Valor)> linhas)
    {
        var conteudo = new StackPanel();
        conteudo.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Foreground = Paint.Blue,
            Margin = new Thickness(0, 0, 0, 6)
        });

        foreach (var (rotulo, valor) in linhas)
        {
            var linha = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // An empty label gets a zero-width first column, so the value spans the whole row.
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rotulo.Length == 0 ? 0 : 170) });
            linha.ColumnDefinitions.Add(new ColumnDefinition());
            // No label block is created for an empty label, so nothing takes up space there.
            if (rotulo.Length > 0)
            {
                linha.Children.Add(new TextBlock
                {
                    Text = rotulo,
                    FontSize = 12.5,
                    Foreground = Paint.Muted,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 10, 0)
                });
            }

            var txt = new TextBlock { Text = valor, FontSize = 12.5, Foreground = Paint.Ink, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(txt, 1);
            linha.Children.Add(txt);
            conteudo.Children.Add(linha);
        }

        // The top margin separates each card from the element above it.
        var borda = Lic.Cartao(conteudo);
        borda.Margin = new Thickness(0, 12, 0, 0);
        return borda;
    }
}
