/*
 * Builds one scrolling form whose controls start from the values of the AppSettings passed in.
 * Until Salvar is clicked nothing is written. Its handler first checks the four preflight numbers
 * and the two colours, and only when all pass copies every control back into the same settings
 * object and its Preflight, then sets DialogResult to true. Cancelar leaves the settings
 * untouched. The currency is also applied at once through Moeda.Definir, while saving to disk is
 * left to the caller.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;

namespace QuaroVio.App;

/// <summary>
/// Opções > Configurações: a gráfica (nome, logo e cores da ordem de produção), a ordem de produção, os tipos
/// de arquivo que o programa lê, a conferência das páginas, a moeda e a busca por atualização. Ao salvar, as
/// escolhas vão direto para as configurações recebidas; gravar é de quem abriu.
/// </summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow(AppSettings settings, string empresaDaLicenca)
    {
        Lic.Janela(this, "Configurações", 640);
        // Work-area height minus 60, kept between 420 and 900: a 1040 work area gives 900, 700
        // gives 640, and 400 gives 420.
        MaxHeight = Math.Max(420, Math.Min(900, SystemParameters.WorkArea.Height - 60));
        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo("Configurações"));

        CheckBox Marca(string texto, bool marcado) =>
            new() { Content = texto, IsChecked = marcado, Margin = new Thickness(0, 6, 0, 0) };
        // Up to two decimals in the current culture: 210.0 shows as "210". The save handler parses
        // with the same culture, so the text round-trips.
        string Numero(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

        // ---------- a gráfica ----------
        raiz.Children.Add(Lic.Rotulo("NOME DA GRÁFICA NA ORDEM DE PRODUÇÃO"));
        var nome = Lic.Caixa(settings.CompanyName);
        raiz.Children.Add(nome);
        // The hint appears only when the licence carries a company name.
        if (!string.IsNullOrWhiteSpace(empresaDaLicenca))
            raiz.Children.Add(Lic.Texto(Idioma.F("Em branco, sai o nome da licença: {0}", empresaDaLicenca), 11.5, marginBottom: 0));

        raiz.Children.Add(Lic.Rotulo("LOGO"));
        var logo = Lic.Caixa(settings.LogoPath ?? "");
        // The path changes only through the file dialog or the Tirar button, never by typing.
        logo.IsReadOnly = true;
        var escolherLogo = Lic.Botao("Escolher...", null, (_, _) =>
        {
            var dialogo = new OpenFileDialog
            {
                Title = Idioma.T("Escolha o logo"),
                Filter = Idioma.T("Imagens") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                CheckFileExists = true,
            };
            if (dialogo.ShowDialog(this) == true) logo.Text = dialogo.FileName;
        });
        var tirarLogo = Lic.Botao("Tirar", null, (_, _) => logo.Text = "");
        var linhaDoLogo = new DockPanel();
        DockPanel.SetDock(tirarLogo, Dock.Right);
        // Both are docked right, and the one added first sits outermost: Tirar at the far right,
        // Escolher to its left, and the path box fills the rest.
        DockPanel.SetDock(escolherLogo, Dock.Right);
        linhaDoLogo.Children.Add(tirarLogo);
        linhaDoLogo.Children.Add(escolherLogo);
        linhaDoLogo.Children.Add(logo);
        raiz.Children.Add(linhaDoLogo);

        var corPrincipal = Lic.Caixa(settings.PrimaryColorHex);
        var corDestaque = Lic.Caixa(settings.AccentColorHex);
        raiz.Children.Add(Lic.Par(Lic.Rotulo("COR PRINCIPAL (#RRGGBB)"), corPrincipal, Lic.Rotulo("COR DE DESTAQUE (#RRGGBB)"), corDestaque));

        // ---------- a ordem de produção ----------
        raiz.Children.Add(Lic.Rotulo("ORDEM DE PRODUÇÃO"));
        var imprimirOrdem = Marca("Imprimir a ordem de produção", settings.PrintOrderReceipt);
        var modo = new ComboBox
        {
            ItemsSource = new[]
            {
                ComboItem.Of("Uma ordem a cada pedido que terminar", OrderReceiptMode.PorPedido),
                ComboItem.Of("Uma ordem a cada arquivo que terminar", OrderReceiptMode.PorArquivo),
            },
            DisplayMemberPath = "Text", SelectedValuePath = "Value", SelectedValue = settings.OrderReceiptMode,
            Height = 30, Margin = new Thickness(0, 6, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
        };
        var ocultarData = Marca("Não mostrar a data", settings.ReceiptHideDate);
        var ocultarHora = Marca("Não mostrar a hora", settings.ReceiptHideTime);
        var codigoDeBarras = Marca("Mostrar o número do pedido em código de barras", settings.ReceiptShowBarcode);
        raiz.Children.Add(imprimirOrdem);
        raiz.Children.Add(modo);
        raiz.Children.Add(ocultarData);
        raiz.Children.Add(ocultarHora);
        raiz.Children.Add(codigoDeBarras);

        raiz.Children.Add(Lic.Rotulo("O QUE A ORDEM MOSTRA DA CONFIGURAÇÃO"));
        var campos = new WrapPanel();
        var marcasDosCampos = ReceiptPlanner.CamposDaConfiguracao
            .Select(c => (c.Key, Marca: Marca(c.Label, !settings.ReceiptHiddenFields.Contains(c.Key))))
            .ToList();
        foreach (var c in marcasDosCampos)
        {
            c.Marca.Margin = new Thickness(0, 4, 16, 0);
            campos.Children.Add(c.Marca);
        }
        raiz.Children.Add(campos);

        // ---------- os arquivos ----------
        raiz.Children.Add(Lic.Rotulo("TIPOS DE ARQUIVO"));
        var grupos = new List<(GrupoDeArquivos Grupo, CheckBox Marca)>();
        foreach (var g in TiposDeArquivo.Grupos)
        {
            // Always-on groups are shown checked and cannot be unchecked. Other groups start
            // checked when any of their extensions is currently on.
            var marca = Marca(g.Nome, g.SempreLigado || TiposDeArquivo.AlgumLigado(g));
            marca.IsEnabled = !g.SempreLigado;
            raiz.Children.Add(marca);
            var descricao = Lic.Texto(g.Descricao, 11.5, marginBottom: 0);
            descricao.Margin = new Thickness(20, 0, 0, 0);
            raiz.Children.Add(descricao);
            grupos.Add((g, marca));
        }
        var analisarCor = Marca("Ver quais páginas têm cor ao abrir o arquivo", settings.AnalyzeColorOnImport);
        raiz.Children.Add(analisarCor);

        // ---------- a conferência ----------
        var conferencia = settings.Preflight;
        raiz.Children.Add(Lic.Rotulo("CONFERÊNCIA DAS PÁGINAS"));
        raiz.Children.Add(Lic.Texto("O tamanho esperado vale quando o arquivo não tem impressora e papel escolhidos.", 11.5, marginBottom: 0));
        var largura = Lic.Caixa(Numero(conferencia.ExpectedWidthMm));
        var altura = Lic.Caixa(Numero(conferencia.ExpectedHeightMm));
        var tolerancia = Lic.Caixa(Numero(conferencia.ToleranceMm));
        var longo = Lic.Caixa(conferencia.LongJobPageThreshold.ToString(CultureInfo.CurrentCulture));
        raiz.Children.Add(Lic.Par(Lic.Rotulo("LARGURA ESPERADA (MM)"), largura, Lic.Rotulo("ALTURA ESPERADA (MM)"), altura));
        raiz.Children.Add(Lic.Par(Lic.Rotulo("TOLERÂNCIA (MM)"), tolerancia, Lic.Rotulo("TRABALHO LONGO A PARTIR DE (PÁGINAS)"), longo));
        var paginasEmBranco = Marca("Avisar quando o livreto ganhar páginas em branco", conferencia.WarnBookletPadding);
        raiz.Children.Add(paginasEmBranco);

        // ---------- moeda e atualização ----------
        raiz.Children.Add(Lic.Rotulo("MOEDA"));
        // The empty code stands for the Windows currency. It is also selected when the stored code
        // matches no known currency, because Achar then gives null.
        var moedas = new List<ComboItem<string>> { ComboItem.Of("A do Windows", "") };
        moedas.AddRange(Moeda.Todas.Select(m => ComboItem.Of(m.ToString(), m.Codigo)));
        var moeda = new ComboBox
        {
            ItemsSource = moedas, DisplayMemberPath = "Text", SelectedValuePath = "Value",
            SelectedValue = Moeda.Achar(settings.Moeda)?.Codigo ?? "",
            Height = 30, VerticalContentAlignment = VerticalAlignment.Center,
        };
        raiz.Children.Add(moeda);
        var atualizacao = Marca("Procurar atualização ao abrir o programa", settings.CheckUpdateOnStart);
        atualizacao.Margin = new Thickness(0, 12, 0, 0);
        raiz.Children.Add(atualizacao);

        var erro = Lic.Erro();
        raiz.Children.Add(erro);

        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            var c = CultureInfo.CurrentCulture;
            // All four numbers must parse before anything is written, so a failed save leaves the
            // settings as they were.
            if (!double.TryParse(largura.Text, NumberStyles.Number, c, out var valorLargura) ||
                !double.TryParse(altura.Text, NumberStyles.Number, c, out var valorAltura) ||
                !double.TryParse(tolerancia.Text, NumberStyles.Number, c, out var valorTolerancia) ||
                !int.TryParse(longo.Text, NumberStyles.Integer, c, out var paginas))
            {
                Lic.MostrarErro(erro, "Confira os números da conferência das páginas.");
                return;
            }
            // A cor é lida do mesmo jeito que a ordem de produção vai ler.
            try
            {
                // The parsed colours are discarded. The calls only serve to throw for text they
                // cannot read, and both colours are checked before any field is assigned.
                System.Drawing.ColorTranslator.FromHtml(corPrincipal.Text.Trim());
                System.Drawing.ColorTranslator.FromHtml(corDestaque.Text.Trim());
            }
            catch
            {
                Lic.MostrarErro(erro, "Escreva as cores no formato #RRGGBB, como #FF6B00.");
                return;
            }

            settings.CompanyName = nome.Text.Trim();
            // A cleared logo is stored as null rather than as an empty string.
            settings.LogoPath = string.IsNullOrWhiteSpace(logo.Text) ? null : logo.Text;
            settings.PrimaryColorHex = corPrincipal.Text.Trim();
            settings.AccentColorHex = corDestaque.Text.Trim();

            settings.PrintOrderReceipt = imprimirOrdem.IsChecked == true;
            settings.OrderReceiptMode = (OrderReceiptMode)modo.SelectedValue;
            settings.ReceiptHideDate = ocultarData.IsChecked == true;
            settings.ReceiptHideTime = ocultarHora.IsChecked == true;
            settings.ReceiptShowBarcode = codigoDeBarras.IsChecked == true;
            // Hidden fields are the unchecked boxes, the inverse of how they were loaded.
            settings.ReceiptHiddenFields = marcasDosCampos.Where(m => m.Marca.IsChecked != true).Select(m => m.Key).ToList();

            // The list is rebuilt from the checked groups' extensions. Always-on groups are always
            // checked, so their extensions are always included.
            settings.FileTypes = grupos.Where(g => g.Marca.IsChecked == true).SelectMany(g => g.Grupo.Extensoes).ToList();
            settings.AnalyzeColorOnImport = analisarCor.IsChecked == true;

            conferencia.ExpectedWidthMm = valorLargura;
            conferencia.ExpectedHeightMm = valorAltura;
            conferencia.ToleranceMm = valorTolerancia;
            conferencia.LongJobPageThreshold = paginas;
            conferencia.WarnBookletPadding = paginasEmBranco.IsChecked == true;

            settings.Moeda = (string)moeda.SelectedValue;
            // Applies the currency to the running program at once, besides storing its code.
            Moeda.Definir(settings.Moeda);
            settings.CheckUpdateOnStart = atualizacao.IsChecked == true;
            DialogResult = true;
        });
        raiz.Children.Add(Lic.Rodape(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false), salvar));

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = raiz };
        // After the first layout, sizing to content is turned off, so later changes in the form do
        // not resize the window.
        Loaded += (_, _) => SizeToContent = SizeToContent.Manual;
    }
}
