/*
 * Builds and runs the first-run window of a new installation, which offers two routes: a free
 * trial on the left and a sign-in form on the right. The constructor builds the whole layout in
 * code. The small static factories (Cor, Icone, Frase, Link, Moldura, CampoDeTexto, BotaoGrande,
 * Desenho, Enfeite) give every control the same shared brushes and fonts. The trial button, the
 * sign-in button, the Enter key in either password box and the offline-activation dialog all call
 * the shared LicenseManager and then go through Pronto. Pronto decides whether to close the window
 * with DialogResult true. A refused sign-in only changes controls already in the tree, plus the
 * URL kept in _abrirDoBotao for the subscribe button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Licensing;

namespace QuaroVio.App;

/// <summary>
/// Tela de boas-vindas de uma instalação nova. Duas escolhas: começar o
/// teste grátis ou entrar com uma conta que já existe.
/// </summary>
public sealed class WelcomeWindow : Window
{
    // Paleta da marca, em pincéis já congelados.
    private static readonly Brush Marinho = Cor(23, 50, 85);      // #173255
    private static readonly Brush AzulBotao = Cor(20, 70, 143);   // #14468F
    private static readonly Brush LaranjaMarca = Cor(237, 105, 35); // #ED6923
    private static readonly Brush Texto = Cor(31, 42, 68);        // #1F2A44
    private static readonly Brush Apagado = Cor(91, 107, 127);    // #5B6B7F
    private static readonly Brush Dica = Cor(138, 151, 168);      // #8A97A8
    private static readonly Brush BordaCampo = Cor(201, 211, 223); // #C9D3DF
    private static readonly Brush BordaFoco = Cor(45, 107, 214);  // #2D6BD6
    private static readonly Brush Linha = Cor(225, 230, 238);     // #E1E6EE
    private static readonly Brush VerdeOk = Cor(22, 163, 74);     // #16A34A

    // Fonte dos glifos: "Segoe Fluent Icons" no Windows 11, "Segoe MDL2
    // Assets" no Windows 10. "Segoe UI Emoji" serve para os emojis.
    private static readonly FontFamily Icones = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily Emoji = new FontFamily("Segoe UI Emoji");

    // Glifos da fonte de ícones.
    private const string IcPessoa = "\uE77B";  // Pessoa: campo do nome
    private const string IcEmail = "\uE715";   // Envelope: campo do e-mail
    private const string IcCadeado = "\uE72E"; // Cadeado: campo da senha
    private const string IcOlho = "\uE7B3";    // Olho: mostrar a senha
    private const string IcCheck = "\uE73E";   // Check: marca de "ok"
    private const string IcEscudo = "\uEA18";  // Escudo: conexão segura
    private const string IcAjuda = "\uE897";   // Ajuda: atendimento
    private const string IcWifi = "\uE701";    // Wi-Fi: link "ativar sem internet"
    private const string IcEntrar = "\uE72A";  // Seta: botão de entrar

    // Desenhos do símbolo e do nome do programa na barra de cima: cada par é
    // (cor, caminho).
    private static readonly (string Cor, string Dados)[] SimboloPaths = new[]
    {
      ("White", "F1 M 248.68 780.25 V 195.47 h 266.49 c 53.46 0 99.68 8.64 138.67 25.9 38.98 17.27 68.92 42.19 89.81 74.77 20.89 32.58 31.33 70.88 31.33 114.87 s -10.44 83.68 -31.33 115.7 c -20.89 32.03 -50.83 56.81 -89.81 74.35 -38.99 17.54 -85.21 26.31 -138.67 26.31 h -175.43 l 74.35 -72.68 v 225.55 h -165.41 Z M 414.08 573.91 l -74.35 -77.69 h 165.41 c 34.53 0 60.42 -7.37 77.69 -22.14 17.26 -14.75 25.9 -35.78 25.9 -63.07 s -8.64 -46.91 -25.9 -62.24 c -17.27 -15.31 -43.16 -22.97 -77.69 -22.97 h -165.41 l 74.35 -76.02 v 324.13 Z"),
      ("#ED6923", "F1 M 629.05 370.18 c -8.85 -.64 -16 -7.79 -16.64 -16.63 l -11.27 -157.14 22.16 -10.12 173.01 173.01 -10.12 22.16 -157.14 -11.27 Z"),
      ("#173255", "F1 M 614.11 195.47 l 173.01 173.01 -157.14 -11.27 c -2.46 -.18 -4.42 -2.14 -4.6 -4.6 l -11.27 -157.14 M 632.5 177.09 l -44.32 20.24 11.27 157.14 c .53 7.43 3.73 14.42 8.99 19.68 5.27 5.27 12.25 8.46 19.68 8.99 l 157.14 11.27 20.24 -44.32 -173.01 -173.01 h 0 Z")
    };

    /// <summary>
    /// The coordinates in these paths start near x=363, y=121 rather than at the origin, which is
    /// why Desenho is called with dx=-363 and dy=-121 for this array.
    /// </summary>
    private static readonly (string Cor, string Dados)[] NomePaths = new[]
    {
      ("#173255", "F1 M 363.15 184.49 v -57.48 h 22.42 c 5.04 0 9.33 .79 12.89 2.38 3.56 1.59 6.29 3.89 8.21 6.9 1.92 3.01 2.88 6.6 2.88 10.76 s -.96 7.73 -2.88 10.72 c -1.92 2.98 -4.65 5.28 -8.21 6.9 -3.56 1.62 -7.86 2.42 -12.89 2.42 h -17.9 l 3.7 -3.86 v 21.27 h -8.21 Z M 371.37 164.04 l -3.7 -4.11 h 17.66 c 5.26 0 9.24 -1.12 11.95 -3.37 2.71 -2.24 4.07 -5.42 4.07 -9.53 s -1.36 -7.28 -4.07 -9.53 c -2.71 -2.24 -6.69 -3.37 -11.95 -3.37 h -17.66 l 3.7 -4.11 v 34 Z"),
      ("#173255", "F1 M 419.73 184.49 v -43.52 h 7.56 v 11.83 l -.74 -2.96 c 1.2 -3.01 3.23 -5.31 6.08 -6.9 2.85 -1.59 6.35 -2.38 10.51 -2.38 v 7.64 c -.33 -.05 -.64 -.08 -.94 -.08 h -.86 c -4.22 0 -7.55 1.26 -10.02 3.78 -2.46 2.52 -3.7 6.16 -3.7 10.92 v 21.68 h -7.88 Z"),
      ("#173255", "F1 M 456.77 132.59 c -1.53 0 -2.81 -.49 -3.82 -1.48 -1.01 -.99 -1.52 -2.19 -1.52 -3.61 s .5 -2.71 1.52 -3.7 c 1.01 -.99 2.29 -1.48 3.82 -1.48 s 2.8 .48 3.82 1.44 c 1.01 .96 1.52 2.15 1.52 3.57 s -.49 2.72 -1.48 3.74 c -.99 1.01 -2.27 1.52 -3.86 1.52 Z M 452.83 184.49 v -43.52 h 7.88 v 43.52 h -7.88 Z"),
      ("#173255", "F1 M 475.74 184.49 v -43.52 h 7.56 v 11.74 l -1.23 -3.12 c 1.42 -2.85 3.61 -5.06 6.57 -6.65 2.96 -1.59 6.41 -2.38 10.35 -2.38 3.56 0 6.69 .69 9.4 2.05 2.71 1.37 4.83 3.45 6.36 6.24 1.53 2.79 2.3 6.32 2.3 10.59 v 25.05 h -7.88 v -24.14 c 0 -4.22 -1.03 -7.39 -3.08 -9.53 -2.05 -2.14 -4.94 -3.2 -8.66 -3.2 -2.79 0 -5.23 .55 -7.31 1.64 -2.08 1.1 -3.68 2.71 -4.8 4.85 -1.12 2.14 -1.68 4.79 -1.68 7.97 v 22.42 h -7.88 Z"),
      ("#173255", "F1 M 525.42 147.45 v -6.49 h 27.76 v 6.49 h -27.76 Z M 546.61 184.98 c -4.38 0 -7.77 -1.18 -10.18 -3.53 -2.41 -2.35 -3.61 -5.72 -3.61 -10.1 v -39.91 h 7.88 v 39.58 c 0 2.35 .59 4.16 1.77 5.42 1.18 1.26 2.86 1.89 5.05 1.89 2.46 0 4.52 -.68 6.16 -2.05 l 2.46 5.67 c -1.21 1.04 -2.64 1.81 -4.31 2.3 -1.67 .49 -3.41 .74 -5.21 .74 Z"),
      ("#ED6923", "F1 M 614.76 185.64 c -4.6 0 -8.82 -.73 -12.65 -2.18 -3.83 -1.45 -7.17 -3.5 -10.02 -6.16 -2.85 -2.65 -5.06 -5.82 -6.65 -9.48 -1.59 -3.67 -2.38 -7.69 -2.38 -12.07 s .79 -8.4 2.38 -12.07 c 1.59 -3.67 3.82 -6.83 6.69 -9.48 2.87 -2.65 6.25 -4.71 10.14 -6.16 3.89 -1.45 8.18 -2.18 12.89 -2.18 5.37 0 10.18 .9 14.45 2.71 4.27 1.81 7.8 4.41 10.59 7.8 l -10.35 9.36 c -1.97 -2.19 -4.09 -3.8 -6.36 -4.85 -2.27 -1.04 -4.8 -1.56 -7.6 -1.56 -2.46 0 -4.71 .38 -6.73 1.15 -2.03 .77 -3.75 1.88 -5.17 3.33 -1.42 1.45 -2.53 3.19 -3.33 5.21 -.79 2.03 -1.19 4.27 -1.19 6.73 s .4 4.63 1.19 6.65 c .79 2.03 1.9 3.76 3.33 5.21 1.42 1.45 3.13 2.57 5.13 3.37 2 .79 4.2 1.19 6.61 1.19 s 4.76 -.4 7.06 -1.19 c 2.3 -.79 4.62 -2.15 6.98 -4.06 l 9.12 11.41 c -3.34 2.35 -7.16 4.16 -11.46 5.42 -4.3 1.26 -8.53 1.89 -12.69 1.89 Z M 638.91 178.33 l -14.45 -2.13 v -21.68 h 14.45 v 23.81 Z"),
      ("#ED6923", "F1 M 671.92 185.23 c -5.31 0 -9.92 -1 -13.84 -3 -3.92 -2 -6.95 -4.73 -9.12 -8.21 -2.16 -3.48 -3.24 -7.4 -3.24 -11.78 s 1.05 -8.47 3.16 -11.95 c 2.11 -3.48 5.01 -6.2 8.7 -8.17 3.7 -1.97 7.9 -2.96 12.61 -2.96 4.38 0 8.36 .92 11.95 2.75 3.58 1.83 6.46 4.46 8.62 7.88 2.16 3.42 3.24 7.6 3.24 12.52 0 .55 -.03 1.18 -.08 1.89 -.05 .71 -.11 1.37 -.16 1.97 h -35.23 v -8.21 h 26.93 l -5.91 2.3 c .05 -1.97 -.32 -3.71 -1.11 -5.21 -.79 -1.5 -1.88 -2.67 -3.24 -3.49 -1.37 -.82 -2.98 -1.23 -4.84 -1.23 s -3.59 .41 -5.01 1.23 c -1.42 .82 -2.5 1.98 -3.24 3.49 -.74 1.51 -1.11 3.27 -1.11 5.3 v 2.38 c 0 2.19 .45 4.08 1.36 5.67 .9 1.59 2.2 2.81 3.9 3.65 1.7 .85 3.72 1.27 6.08 1.27 s 4.13 -.31 5.67 -.94 c 1.53 -.63 3.07 -1.6 4.6 -2.92 l 8.13 8.62 c -2.08 2.3 -4.68 4.06 -7.8 5.3 -3.12 1.23 -6.79 1.85 -11 1.85 Z"),
      ("#ED6923", "F1 M 717.41 185.23 c -3.78 0 -7.46 -.44 -11.04 -1.31 -3.59 -.88 -6.47 -1.97 -8.66 -3.28 l 4.6 -10.68 c 2.13 1.26 4.6 2.27 7.39 3.04 2.79 .77 5.53 1.15 8.21 1.15 s 4.45 -.29 5.46 -.86 c 1.01 -.57 1.52 -1.35 1.52 -2.34 0 -.82 -.47 -1.45 -1.4 -1.89 -.93 -.44 -2.19 -.75 -3.78 -.94 -1.59 -.19 -3.3 -.41 -5.13 -.66 -1.83 -.25 -3.71 -.63 -5.62 -1.15 -1.92 -.52 -3.65 -1.24 -5.21 -2.18 -1.56 -.93 -2.81 -2.22 -3.74 -3.86 -.93 -1.64 -1.4 -3.72 -1.4 -6.24 0 -2.85 .83 -5.38 2.5 -7.6 s 4.11 -3.98 7.31 -5.3 c 3.2 -1.31 7.16 -1.97 11.87 -1.97 3.12 0 6.28 .33 9.49 .99 3.2 .66 5.9 1.62 8.09 2.87 l -4.68 10.68 c -2.19 -1.31 -4.38 -2.19 -6.57 -2.63 -2.19 -.44 -4.24 -.66 -6.16 -.66 -2.63 0 -4.5 .29 -5.63 .86 s -1.68 1.3 -1.68 2.18 .49 1.55 1.48 2.01 c .99 .47 2.24 .82 3.78 1.07 1.53 .25 3.24 .49 5.13 .74 1.89 .25 3.76 .62 5.62 1.11 1.86 .49 3.56 1.22 5.09 2.18 1.53 .96 2.78 2.25 3.74 3.86 .96 1.62 1.44 3.71 1.44 6.28 s -.82 5.12 -2.46 7.31 c -1.64 2.19 -4.11 3.94 -7.39 5.26 -3.29 1.31 -7.34 1.97 -12.15 1.97 Z"),
      ("#ED6923", "F1 M 741.47 151.56 v -11.66 h 32.27 v 11.66 h -32.27 Z M 766.03 185.23 c -5.69 0 -10.13 -1.41 -13.3 -4.23 -3.18 -2.82 -4.76 -7.08 -4.76 -12.77 v -38.27 h 15.6 v 38.02 c 0 1.7 .42 2.98 1.27 3.86 .85 .88 1.98 1.31 3.41 1.31 1.81 0 3.39 -.46 4.76 -1.4 l 3.94 10.84 c -1.42 .93 -3.08 1.6 -4.97 2.01 s -3.87 .62 -5.95 .62 Z"),
      ("#ED6923", "F1 M 803.88 185.23 c -4.87 0 -9.2 -.99 -12.97 -2.96 s -6.75 -4.69 -8.91 -8.17 c -2.16 -3.48 -3.24 -7.43 -3.24 -11.87 s 1.08 -8.47 3.24 -11.95 c 2.16 -3.48 5.13 -6.2 8.91 -8.17 3.78 -1.97 8.1 -2.96 12.97 -2.96 s 9.21 .99 13.02 2.96 c 3.8 1.97 6.79 4.69 8.95 8.17 2.16 3.48 3.24 7.46 3.24 11.95 s -1.08 8.39 -3.24 11.87 c -2.16 3.48 -5.15 6.2 -8.95 8.17 -3.81 1.97 -8.14 2.96 -13.02 2.96 Z M 803.88 172.83 c 1.75 0 3.33 -.41 4.72 -1.23 1.4 -.82 2.52 -2.04 3.37 -3.65 .85 -1.61 1.27 -3.54 1.27 -5.79 s -.42 -4.22 -1.27 -5.75 c -.85 -1.53 -1.97 -2.71 -3.37 -3.53 -1.4 -.82 -2.97 -1.23 -4.72 -1.23 s -3.33 .41 -4.72 1.23 c -1.4 .82 -2.52 2 -3.37 3.53 -.85 1.53 -1.27 3.45 -1.27 5.75 s .42 4.18 1.27 5.79 c .85 1.62 1.97 2.83 3.37 3.65 1.4 .82 2.97 1.23 4.72 1.23 Z"),
      ("#ED6923", "F1 M 836.24 184.49 v -44.59 h 14.95 v 13.06 l -2.3 -3.7 c 1.37 -3.34 3.52 -5.86 6.45 -7.55 2.93 -1.7 6.5 -2.55 10.72 -2.55 v 14.12 c -.71 -.11 -1.34 -.18 -1.89 -.21 -.55 -.03 -1.1 -.04 -1.64 -.04 -3.18 0 -5.75 .86 -7.72 2.59 -1.97 1.72 -2.96 4.53 -2.96 8.42 v 20.45 h -15.6 Z")
    };

    /// <summary>
    /// This is the licence service given to the constructor. Every action in the window goes
    /// through it, and Pronto reads its state afterwards.
    /// </summary>
    private readonly LicenseManager _lm;

    /// <summary>
    /// Página de planos no site. Sem a oferta de teste (<c>?teste=0</c>) quando
    /// <paramref name="ofereceTeste"/> é falso.
    /// </summary>
    private static string Planos(bool ofereceTeste = true) => LicenseKeys.SiteUrl + "/planos.php" + (ofereceTeste ? "" : "?teste=0");

    /// <summary>
    /// Only a successful sign-in sets this to true; the trial and offline routes leave it false. It
    /// is set just before Pronto runs, so it stays true even when Pronto returns without closing
    /// the window.
    /// </summary>
    public bool EntrouComASenhaDaConta { get; private set; }

    /// <summary>Destino do botão de assinar, definido depois de um login recusado.</summary>
    private string _abrirDoBotao;

    /// <summary>
    /// The aviso text is optional. When it is null or empty, no error banner is added above the two
    /// choices.
    /// </summary>
    public WelcomeWindow(LicenseManager lm, string aviso = null)
    {
        _lm = lm;
        // Lic.Janela takes the window, its title and the number 1060. The window's content is
        // assigned only at the end of the constructor, once the whole tree is built.
        Lic.Janela(this, "Bem-vindo ao QuaroVio", 1060);

        // This single-cell Grid stacks its children in the order they are added. The corner
        // decoration is added first, so it is drawn behind the main column.
        var fundo = new Grid();
        // Enfeite no canto superior direito, atrás do conteúdo.
        var canto = Enfeite();
        // Right and Top alignment pins the 200x120 decoration to the top-right corner of the
        // window, whatever the window's size.
        canto.HorizontalAlignment = HorizontalAlignment.Right;
        canto.VerticalAlignment = VerticalAlignment.Top;
        fundo.Children.Add(canto);

        var meio = new StackPanel { Margin = new Thickness(30, 22, 30, 16) };
        fundo.Children.Add(meio);

        // Barra de cima: símbolo, nome do programa, um traço vertical e as
        // boas-vindas.
        var barra = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 4, 0, 0) };
        // The symbol canvas is 994.41 units square and is scaled into a 58x58 Viewbox. Passing
        // SimboloPaths itself, and not a copy, is what makes Desenho add the rounded navy
        // background.
        barra.Children.Add(Desenho(994.41, 994.41, SimboloPaths, 58, null, 0, 0));
        // The name drawing gets a fixed height of 34 and no width, so its width follows from the
        // 504:65 ratio: 34/65 ≈ 0.523, and 504 × 0.523 ≈ 264 units. The offset moves the paths'
        // coordinates back into the canvas.
        var nome = Desenho(504, 65, NomePaths, 0, 34, -363, -121);
        nome.Margin = new Thickness(14, 0, 0, 0);
        barra.Children.Add(nome);

        // This one-pixel-wide rectangle acts as the vertical divider between the program name and
        // the welcome text.
        barra.Children.Add(new Rectangle
        {
            Width = 1, Height = 56, Fill = Linha,
            Margin = new Thickness(28, 0, 28, 0), VerticalAlignment = VerticalAlignment.Center
        });

        var boasVindas = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        boasVindas.Children.Add(new TextBlock
        {
            Text = "Bem-vindo ao QuaroVio!", FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = Marinho
        });
        boasVindas.Children.Add(Frase("Simplifique sua produção e tenha mais controle sobre suas impressões.", 15));
        barra.Children.Add(boasVindas);
        meio.Children.Add(barra);

        // Aviso de quem chamou a tela, para a pessoa saber por que voltou aqui.
        if (!string.IsNullOrEmpty(aviso))
        {
            // The error element comes from Lic.Erro and is filled by Lic.MostrarErro, the same
            // helpers the forms use. The caller's message therefore looks like any other error in
            // the window.
            var avisoErro = Lic.Erro();
            Lic.MostrarErro(avisoErro, aviso);
            avisoErro.Margin = new Thickness(0, 16, 0, 0);
            meio.Children.Add(avisoErro);
        }

        // As duas escolhas lado a lado.
        var decisao = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        // The grid has three columns: the two cards each take an equal star share, and a fixed
        // 22-pixel column between them is the gutter. The login card is placed in column 2.
        decisao.ColumnDefinitions.Add(new ColumnDefinition());
        decisao.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        decisao.ColumnDefinitions.Add(new ColumnDefinition());

        // Seção 1: teste grátis.
        bool deFora = !Idioma.EmPortugues;
        // The trial card's controls are built and added in a fixed order inside this StackPanel.
        // That order is the top-to-bottom order on screen.
        var colunaTeste = new StackPanel();
        var caixaFaixa = new Border
        {
            Background = Cor(255, 228, 204), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left
        };
        var faixaTeste = new StackPanel { Orientation = Orientation.Horizontal };
        faixaTeste.Children.Add(new TextBlock
        {
            Text = "🎁", FontFamily = Emoji, FontSize = 15, Foreground = LaranjaMarca,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        faixaTeste.Children.Add(new TextBlock
        {
            Text = "7 DIAS GRÁTIS", FontSize = 13.5, FontWeight = FontWeights.Bold,
            Foreground = Cor(194, 65, 12), VerticalAlignment = VerticalAlignment.Center
        });
        caixaFaixa.Child = faixaTeste;
        colunaTeste.Children.Add(caixaFaixa);

        colunaTeste.Children.Add(new TextBlock
        {
            Text = "Experimente grátis", FontSize = 25, FontWeight = FontWeights.Bold,
            Foreground = Marinho, Margin = new Thickness(0, 10, 0, 2)
        });
        colunaTeste.Children.Add(Frase("Conheça todas as funcionalidades sem compromisso."));

        // CampoDeTexto returns the bordered frame, which goes into the layout, and the TextBox
        // itself. The TextBox is kept so the click handlers can read nomeT.Text and emailT.Text
        // when they run.
        var (nomeBorda, nomeT) = CampoDeTexto(IcPessoa, "Como podemos chamar você?", "");
        var (emailBorda, emailT) = CampoDeTexto(IcEmail, "Seu melhor e-mail", "");
        // The password field is a CampoSenha, not a plain box. Its value has to come from Valor,
        // because the text lives in whichever of its two inner boxes is visible at the moment.
        var senhaT = new CampoSenha("Mínimo de 6 caracteres");
        colunaTeste.Children.Add(Rotulo("Seu nome"));
        colunaTeste.Children.Add(nomeBorda);
        colunaTeste.Children.Add(Rotulo("E-mail"));
        colunaTeste.Children.Add(emailBorda);
        colunaTeste.Children.Add(Rotulo("Crie uma senha"));
        colunaTeste.Children.Add(senhaT.Caixa);

        // erroT belongs to the trial card only. Trial failures are reported here and never in the
        // login card's erroE.
        var erroT = Lic.Erro();
        var testar = BotaoGrande("Começar meu teste grátis", "AccentButton",
            new TextBlock { Text = "🚀", FontFamily = Emoji, FontSize = 17, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        // The first argument is "E" when the interface language is not Portuguese and "S"
        // otherwise. Name and e-mail are trimmed, but the password is passed exactly as typed.
        // Pronto runs only when Lic.Tentar returns true.
        testar.Click += async (_, _) =>
        {
            if (await Lic.Tentar(this, erroT, () => _lm.StartTrialAsync(deFora ? "E" : "S", nomeT.Text.Trim(), "", "", "", "", emailT.Text.Trim(), senhaT.Valor))) Pronto();
        };
        // Pressing Enter in the trial password box runs the same StartTrialAsync call as the
        // button, with the same arguments and the same erroT, so both routes behave the same way.
        senhaT.AoApertarEnter(async () =>
        {
            if (await Lic.Tentar(this, erroT, () => _lm.StartTrialAsync(deFora ? "E" : "S", nomeT.Text.Trim(), "", "", "", "", emailT.Text.Trim(), senhaT.Valor))) Pronto();
        });
        colunaTeste.Children.Add(erroT);
        colunaTeste.Children.Add(testar);

        // The card background is a diagonal gradient from a light orange at the top-left (0,0) to
        // white at the bottom-right (1,1).
        var decisaoTeste = new Border
        {
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.2),
            BorderBrush = Cor(246, 185, 138), Padding = new Thickness(26, 22, 26, 22), Child = colunaTeste,
            Background = new LinearGradientBrush(Color.FromRgb(255, 240, 226), Colors.White, new Point(0, 0), new Point(1, 1))
        };
        decisao.Children.Add(decisaoTeste);

        // Seção 2: "Já tenho uma conta".
        var colunaLogin = new StackPanel();
        var loginTopo = new StackPanel { Orientation = Orientation.Horizontal };
        loginTopo.Children.Add(new Border
        {
            Width = 58, Height = 58, CornerRadius = new CornerRadius(12), Background = Cor(230, 238, 251),
            Child = new TextBlock { Text = IcPessoa, FontFamily = Icones, FontSize = 28, Foreground = AzulBotao,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Margin = new Thickness(0, 0, 16, 0)
        });
        var loginTitulo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        loginTitulo.Children.Add(new TextBlock
        {
            Text = "Já tenho uma conta", FontSize = 23, FontWeight = FontWeights.Bold, Foreground = Marinho
        });
        loginTitulo.Children.Add(Frase("Acesse sua conta e continue suas impressões."));
        loginTopo.Children.Add(loginTitulo);
        colunaLogin.Children.Add(loginTopo);

        // The e-mail box starts with the e-mail from the licence manager's current state when
        // there is one. If State or its Email is null, the box starts empty.
        var (emailLogBorda, emailLog) = CampoDeTexto(IcEmail, "Seu e-mail", _lm.State?.Email ?? "");
        var senhaLog = new CampoSenha("Sua senha");
        colunaLogin.Children.Add(Rotulo("E-mail"));
        colunaLogin.Children.Add(emailLogBorda);
        colunaLogin.Children.Add(Rotulo("Senha"));
        colunaLogin.Children.Add(senhaLog.Caixa);

        // This link only opens the password page of the site. The window's state does not change.
        var esqueci = Link("Esqueci minha senha", () => Lic.Abrir(LicenseKeys.SiteUrl + "/senha.php"), 13);
        esqueci.HorizontalAlignment = HorizontalAlignment.Right;
        esqueci.Margin = new Thickness(0, 10, 0, 0);
        colunaLogin.Children.Add(esqueci);

        // erroE belongs to the login card. It shows sign-in failures separately from the trial
        // card's errors.
        var erroE = Lic.Erro();
        // The subscribe button starts collapsed. It appears only after a sign-in is refused for
        // one of the two reasons handled in the switch below.
        var assinarAgora = Lic.Botao("Assinar o QuaroVio", "AccentButton", null);
        assinarAgora.Margin = new Thickness(0, 10, 0, 0);
        assinarAgora.HorizontalAlignment = HorizontalAlignment.Stretch;
        assinarAgora.Visibility = Visibility.Collapsed;
        // On click it opens the URL chosen by the last refused sign-in. If nothing has set
        // _abrirDoBotao yet, it falls back to the plans page with the trial offer included.
        assinarAgora.Click += (_, _) => Lic.Abrir(_abrirDoBotao ?? Planos());

        // This hint also starts collapsed. It is shown and hidden together with the subscribe
        // button, and its text is replaced to match each refusal reason.
        var depoisDeAssinar = new TextBlock
        {
            Text = "Assine no site com este mesmo e-mail e senha. Depois volte aqui e clique em Entrar.",
            FontSize = 12, Foreground = Apagado, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed
        };

        // The sign-in button uses the PrimaryButton style, and the trial button uses AccentButton.
        // BotaoGrande otherwise builds both the same way.
        var entrar = BotaoGrande("Entrar na minha conta", "PrimaryButton", Icone(IcEntrar, 17, Brushes.White));
        // This handler first tries to sign in. If that fails, it reads Lic.UltimoMotivo to decide
        // whether to offer a way forward on the site.
        entrar.Click += async (_, _) =>
        {
            if (await Lic.Tentar(this, erroE, () => _lm.LoginAsync(emailLog.Text.Trim(), senhaLog.Valor)))
            {
                // The flag is set before Pronto runs, so whoever opened the window can tell a
                // password sign-in apart from the trial and offline routes.
                EntrouComASenhaDaConta = true;
                Pronto();
                return;
            }
            // paraConta chooses the destination later on. When true, the button opens the account
            // page; when false, it opens the plans page.
            bool paraConta = false;
            // The switch reads Lic.UltimoMotivo right after the failed attempt, so it sees the
            // reason for this attempt and not an earlier one.
            switch (Lic.UltimoMotivo)
            {
                case "teste_usado":
                    // The label and hint are written again here because an earlier
                    // "limite_maquinas" refusal may have changed them to the account wording.
                    assinarAgora.Content = "Assinar o QuaroVio";
                    depoisDeAssinar.Text = "Assine no site com este mesmo e-mail e senha. Depois volte aqui e clique em Entrar.";
                    break;
                // For this reason the button sends the person to their account on the site, not to
                // the plans page, and the hint text changes to match.
                case "limite_maquinas":
                    assinarAgora.Content = "Abrir minha conta no site";
                    paraConta = true;
                    depoisDeAssinar.Text = "Na sua conta dá para aumentar a quantidade de computadores ou soltar uma máquina antiga. Depois volte aqui e clique em Entrar.";
                    break;
                // Any other reason hides both the button and the hint. It returns before
                // _abrirDoBotao is touched, so the last destination stays stored.
                default:
                    assinarAgora.Visibility = Visibility.Collapsed;
                    depoisDeAssinar.Visibility = Visibility.Collapsed;
                    return;
            }
            // Only "teste_usado" reaches the false branch, so the argument to Planos is always
            // false there. The URL therefore ends in "/planos.php?teste=0", the plans page without
            // the trial offer.
            _abrirDoBotao = paraConta ? LicenseKeys.SiteUrl + "/conta/entrar.php" : Planos(Lic.UltimoMotivo != "teste_usado");
            assinarAgora.Visibility = Visibility.Visible;
            depoisDeAssinar.Visibility = Visibility.Visible;
        };
        // Pressing Enter in the login password box repeats the sign-in handler step by step. The
        // two stay separate, so a change to one must be made to the other as well.
        senhaLog.AoApertarEnter(async () =>
        {
            if (await Lic.Tentar(this, erroE, () => _lm.LoginAsync(emailLog.Text.Trim(), senhaLog.Valor)))
            {
                EntrouComASenhaDaConta = true;
                Pronto();
                return;
            }
            bool paraConta = false;
            switch (Lic.UltimoMotivo)
            {
                case "teste_usado":
                    assinarAgora.Content = "Assinar o QuaroVio";
                    depoisDeAssinar.Text = "Assine no site com este mesmo e-mail e senha. Depois volte aqui e clique em Entrar.";
                    break;
                case "limite_maquinas":
                    assinarAgora.Content = "Abrir minha conta no site";
                    paraConta = true;
                    depoisDeAssinar.Text = "Na sua conta dá para aumentar a quantidade de computadores ou soltar uma máquina antiga. Depois volte aqui e clique em Entrar.";
                    break;
                default:
                    assinarAgora.Visibility = Visibility.Collapsed;
                    depoisDeAssinar.Visibility = Visibility.Collapsed;
                    return;
            }
            _abrirDoBotao = paraConta ? LicenseKeys.SiteUrl + "/conta/entrar.php" : Planos(Lic.UltimoMotivo != "teste_usado");
            assinarAgora.Visibility = Visibility.Visible;
            depoisDeAssinar.Visibility = Visibility.Visible;
        });
        // The order of these children is the on-screen order: the error first, then the sign-in
        // button, then the subscribe button and its hint, which appear only after a refusal.
        colunaLogin.Children.Add(erroE);
        colunaLogin.Children.Add(entrar);
        colunaLogin.Children.Add(assinarAgora);
        colunaLogin.Children.Add(depoisDeAssinar);
        // This full-width one-pixel line separates the sign-in form from the prompt about the
        // plans.
        colunaLogin.Children.Add(new Rectangle { Height = 1, Fill = Linha, Margin = new Thickness(0, 22, 0, 16) });
        var ainda = Frase("Ainda não conhece o QuaroVio?", 13.5);
        ainda.HorizontalAlignment = HorizontalAlignment.Center;
        ainda.Foreground = Texto;
        colunaLogin.Children.Add(ainda);
        var conhecePlanos = Link("Conheça nossos planos →",
            () => Lic.Abrir(Planos()), 14, forte: true);
        conhecePlanos.HorizontalAlignment = HorizontalAlignment.Center;
        conhecePlanos.Margin = new Thickness(0, 4, 0, 0);
        colunaLogin.Children.Add(conhecePlanos);

        // The login card sits inside a white Border, while the trial card uses the orange
        // gradient.
        var credenciais = new Border { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.2), BorderBrush = Cor(213, 220, 230), Background = Brushes.White, Padding = new Thickness(26, 22, 26, 22), Child = colunaLogin };
        // The card goes into column 2 so the 22-pixel gutter in column 1 stays empty. The trial
        // card is left in the default column 0.
        Grid.SetColumn(credenciais, 2);
        decisao.Children.Add(credenciais);

        meio.Children.Add(decisao);

        // Rodapé: selo de segurança de um lado, ativação sem internet e ajuda
        // do outro.
        meio.Children.Add(new Rectangle { Height = 1, Fill = Linha, Margin = new Thickness(0, 20, 0, 12) });
        // With LastChildFill set to false, the right-docked panel keeps its own width and stays
        // against the right edge instead of stretching to fill the space left over.
        var rodape = new DockPanel { LastChildFill = false };
        var seguranca = new StackPanel { Orientation = Orientation.Horizontal };
        var escudo = Icone(IcEscudo, 18, Texto);
        escudo.Margin = new Thickness(0, 0, 10, 0);
        seguranca.Children.Add(escudo);
        seguranca.Children.Add(new TextBlock
        {
            Text = "Conexão segura e seus dados protegidos", FontSize = 13, Foreground = Texto,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The security badge docks left and the links dock right, so they sit at opposite ends of
        // the footer.
        DockPanel.SetDock(seguranca, Dock.Left);
        rodape.Children.Add(seguranca);

        var rodapeDireito = new StackPanel { Orientation = Orientation.Horizontal };
        var iconeWifi = Icone(IcWifi, 16, AzulBotao);
        iconeWifi.Margin = new Thickness(0, 0, 8, 0);
        rodapeDireito.Children.Add(iconeWifi);
        rodapeDireito.Children.Add(Link("Ativar sem internet", () =>
        {
            // The offline window is opened modally with this window as owner. Pronto runs only
            // when that dialog returns true. Closing it or cancelling leaves this window open.
            if (new OfflineWindow(_lm) { Owner = this }.ShowDialog() == true) Pronto();
        }));
        rodapeDireito.Children.Add(new Rectangle
        {
            Width = 1, Height = 22, Fill = Linha, Margin = new Thickness(18, 0, 18, 0)
        });
        var iconeAjuda = Icone(IcAjuda, 16, AzulBotao);
        iconeAjuda.Margin = new Thickness(0, 0, 8, 0);
        rodapeDireito.Children.Add(iconeAjuda);
        var ajuda = Link("Preciso de ajuda", () =>
        {
            // The dialog shows the site address and this machine's code through Idioma.F. Only a
            // Yes answer opens the site.
            if (Aviso.Show(this, Idioma.F(
                    "Fale com a gente pelo site {0}.\n\nCódigo desta máquina: {1}\n\nAbrir o site agora?",
                    LicenseKeys.SiteEscrito, _lm.MachineCode),
                "Preciso de ajuda", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Lic.Abrir(LicenseKeys.SiteUrl);
        });
        // The machine code also appears as a tooltip on the help link, so it can be read without
        // opening the dialog.
        ajuda.ToolTip = Idioma.F("Código desta máquina: {0}", _lm.MachineCode);
        rodapeDireito.Children.Add(ajuda);
        DockPanel.SetDock(rodapeDireito, Dock.Right);
        rodape.Children.Add(rodapeDireito);
        meio.Children.Add(rodape);

        // Assigning Content here, after the whole tree is built, makes the window show the
        // finished layout at once. When the window loads, focus goes to the trial name field.
        Content = fundo;
        // Foco no primeiro campo assim que a janela aparece.
        Loaded += (_, _) => nomeT.Focus();
    }

    /// <summary>
    /// Pronto is the single exit for every route, and it checks the licence manager's state, not
    /// which route called it. If the machine is still not activated it does nothing, the window
    /// stays open, and whatever error the attempt reported stays visible.
    /// </summary>
    private void Pronto()
    {
        if (!_lm.IsActivated) return;
        // When the licence is activated but CanPrint is false, the window closes with DialogResult
        // true and no confirmation message.
        if (!_lm.CanPrint) { DialogResult = true; return; }
        // A trial shows its end date in short-date format, read from Payload.PaidUntilDate. If
        // Payload is null, the interpolation prints an empty value in its place. Any status other
        // than EmTrial gets the generic "machine released" message.
        string saida = _lm.Status != LicenseStatus.EmTrial ? "Pronto! Esta máquina está liberada."
            : $"Pronto! O teste grátis vai até {_lm.Payload?.PaidUntilDate:d}. Bom trabalho!";
        Aviso.Show(this, saida, "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes the modal window, and the caller reads the value true from
        // ShowDialog.
        DialogResult = true;
    }

    /// <summary>Pincel congelado da cor dada.</summary>
    private static SolidColorBrush Cor(byte r, byte g, byte b)
    {
        var pincel = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush cannot be changed afterwards. That is what lets the static fields share
        // one instance across all the controls.
        pincel.Freeze();
        return pincel;
    }

    // Campo de senha com o olho para mostrar/esconder. A moldura tem três
    // partes (ícone, caixa, olho).
    private sealed class CampoSenha
    {
        /// <summary>
        /// This TextBox holds the password as plain text while it is being shown. It starts
        /// collapsed, so the PasswordBox is the box used at first.
        /// </summary>
        private readonly TextBox _visivel;

        /// <summary>
        /// The Border returned by Moldura is what goes into the layout. The callers add Caixa, not
        /// the inner boxes.
        /// </summary>
        public Border Caixa { get; }
        public PasswordBox Oculta { get; }

        /// <summary>
        /// Valor reads from whichever inner box is visible. Reading Oculta.Password directly while
        /// the text box is showing could return stale text, because only the toggle copies the
        /// value across.
        /// </summary>
        public string Valor => _visivel.Visibility == Visibility.Visible ? _visivel.Text : Oculta.Password;

        public CampoSenha(string dica)
        {
            // Both inner boxes have no border, a transparent background and no padding, so the
            // surrounding frame alone draws the field.
            Oculta = new PasswordBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 13.5, Padding = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
            _visivel = new TextBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 13.5, Padding = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Foreground = Texto, Visibility = Visibility.Collapsed };
            // The hint TextBlock sits under both boxes in the same grid cell. Because both
            // backgrounds are transparent, the hint shows through when the value is empty.
            var textoDaDica = DicaDoCampo(dica);
            // atualizar checks Valor, not a particular box. The hint therefore follows whichever
            // box is active, and both change events call it.
            void atualizar() => textoDaDica.Visibility = Valor.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Oculta.PasswordChanged += (_, _) => atualizar();
            _visivel.TextChanged += (_, _) => atualizar();

            // Focusable is false so clicking the eye does not take keyboard focus away from the
            // field. The click handler then moves focus on purpose.
            var olho = new Button
            {
                Content = Icone(IcOlho, 16, Apagado), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(6, 2, 2, 2),
                Cursor = Cursors.Hand, Focusable = false, ToolTip = "Mostrar a senha"
            };
            // Each click copies the value into the box about to appear before swapping visibility.
            // No typed characters are lost in either direction.
            olho.Click += (_, _) =>
            {
                // mostrando is true when the password is hidden at the moment of the click, which
                // means this click is about to reveal it.
                bool mostrando = _visivel.Visibility != Visibility.Visible;
                if (mostrando)
                {
                    // Copying into the text box raises TextChanged, and copying into Oculta raises
                    // PasswordChanged. Either way atualizar runs again with the value it already
                    // had.
                    _visivel.Text = Oculta.Password;
                    _visivel.Visibility = Visibility.Visible;
                    Oculta.Visibility = Visibility.Collapsed;
                    _visivel.Focus();
                    // The caret is placed after the last character, so typing after the switch
                    // continues the password instead of inserting at the start.
                    _visivel.CaretIndex = _visivel.Text.Length;
                }
                else
                {
                    Oculta.Password = _visivel.Text;
                    Oculta.Visibility = Visibility.Visible;
                    _visivel.Visibility = Visibility.Collapsed;
                    Oculta.Focus();
                }
                // The tooltip describes the next action: after a reveal it offers to hide, and
                // after a hide it offers to show.
                olho.ToolTip = mostrando ? "Esconder a senha" : "Mostrar a senha";
            };

            // Later children draw on top in a Grid: the hint is at the bottom, with the two boxes
            // above it, only one of them visible.
            var campo = new Grid();
            campo.Children.Add(textoDaDica);
            campo.Children.Add(Oculta);
            campo.Children.Add(_visivel);
            // The padlock goes on the left, the stacked boxes fill the middle column, and the eye
            // button takes the right column of the frame.
            Caixa = Moldura(IcCadeado, campo, olho);
        }

        /// <summary>
        /// The handler is attached to both inner boxes, so Enter works in hidden and shown modes
        /// alike. Each call adds another subscription, so a second call would run both actions.
        /// </summary>
        public void AoApertarEnter(Action acao)
        {
            // Marking the event handled keeps Enter from being processed further after the action
            // starts.
            void tecla(object _, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; acao(); } }
            Oculta.KeyDown += tecla;
            _visivel.KeyDown += tecla;
        }
    }

    /// <summary>Glifo da fonte de ícones em tamanho fixo.</summary>
    private static TextBlock Icone(string glifo, double tam, Brush cor) => new()
    {
        Text = glifo, FontFamily = Icones, FontSize = tam, Foreground = cor, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Título pequeno em cima de cada campo.</summary>
    private static TextBlock Rotulo(string t) => new()
    {
        Text = t, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Texto,
        Margin = new Thickness(0, 14, 0, 6)
    };

    /// <summary>Frase de apoio ou de explicação, em tom mais apagado.</summary>
    private static TextBlock Frase(string t, double tam = 13.5) => new()
    {
        Text = t, FontSize = tam, Foreground = Apagado, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>Link azul; com <paramref name="forte"/>, sem sublinhado e em seminegrito.</summary>
    private static TextBlock Link(string texto, Action clique, double tam = 13, bool forte = false)
    {
        // The Hyperlink takes the blue brand colour. Since it lives inside a TextBlock, that
        // TextBlock can be aligned and given margins like any other control.
        var h = new Hyperlink(new Run(texto)) { Foreground = AzulBotao };
        // Setting TextDecorations to null removes the default underline, and the strong style uses
        // semibold instead.
        if (forte) { h.TextDecorations = null; h.FontWeight = FontWeights.SemiBold; }
        h.Click += (_, _) => clique();
        // The font size goes on the wrapping TextBlock, and the Hyperlink inherits it. The default
        // is 13.
        return new TextBlock(h) { FontSize = tam, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Moldura dos campos: um ícone à esquerda, o campo no meio e,
    /// se houver, outro elemento à direita. A borda muda de cor quando o foco
    /// está dentro dela.</summary>
    private static Border Moldura(string glifo, UIElement meio, UIElement direita = null)
    {
        // The icon and right columns are Auto, sized to their content, and the middle star column
        // takes the rest of the frame's width.
        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icone = Icone(glifo, 16, Apagado);
        icone.Margin = new Thickness(0, 0, 12, 0);
        grade.Children.Add(icone);
        Grid.SetColumn(meio, 1);
        grade.Children.Add(meio);
        // The right column is filled only when an element is passed. Plain text fields leave it
        // empty, and its Auto width then shrinks to zero.
        if (direita != null) { Grid.SetColumn(direita, 2); grade.Children.Add(direita); }

        // The height is fixed at 42 so text fields and password fields line up at the same size in
        // both cards.
        var moldura = new Border
        {
            BorderBrush = BordaCampo, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Background = Brushes.White, Padding = new Thickness(14, 0, 10, 0), Height = 42, Child = grade
        };
        // The border turns blue while keyboard focus is on any element inside, including the inner
        // boxes, and goes back to grey when focus leaves.
        moldura.IsKeyboardFocusWithinChanged += (_, _) =>
            moldura.BorderBrush = moldura.IsKeyboardFocusWithin ? BordaFoco : BordaCampo;
        return moldura;
    }

    /// <summary>Texto de dica apagado centralizado verticalmente dentro do campo.</summary>
    private static TextBlock DicaDoCampo(string t) => new()
    {
        Text = t, Foreground = Dica, FontSize = 13.5,
        IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(2, 0, 0, 0)
    };

    /// <summary>
    /// Campo de uma linha com o ícone à esquerda.
    /// Devolve a moldura pronta para o layout e a caixa para ler o valor depois.
    /// </summary>
    private static (Border Borda, TextBox Caixa) CampoDeTexto(string glifo, string dica, string valor = "")
    {
        // The box takes its initial value from its initializer, before any TextChanged handler is
        // attached.
        var caixa = new TextBox
        {
            Text = valor, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            FontSize = 13.5, Padding = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = Texto
        };
        // IsHitTestVisible is false on the hint, so clicks pass through it to the TextBox
        // underneath.
        var textoDaDica = DicaDoCampo(dica);
        // The hint is visible only while the text is empty and collapses as soon as there is any
        // text.
        void atualizar() => textoDaDica.Visibility = caixa.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        caixa.TextChanged += (_, _) => atualizar();
        // This explicit first call hides the hint for a pre-filled value, such as the stored login
        // e-mail, because setting Text in the initializer raised no handled event.
        atualizar();
        var campo = new Grid();
        campo.Children.Add(textoDaDica);
        campo.Children.Add(caixa);
        // The TextBox goes into the grid after the hint, so it is drawn on top of the hint text.
        return (Moldura(glifo, campo), caixa);
    }

    /// <summary>Botão grande com o ícone à esquerda do texto.</summary>
    private static Button BotaoGrande(string texto, string estilo, UIElement icone)
    {
        // The content is a horizontal row: the icon first, then the label. The icon comes before
        // the text.
        var conteudo = new StackPanel { Orientation = Orientation.Horizontal };
        // The spacing margin is applied only when the icon is a FrameworkElement, since a plain
        // UIElement has no Margin property.
        if (icone is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 10, 0);
        conteudo.Children.Add(icone);
        conteudo.Children.Add(new TextBlock
        {
            Text = texto, FontSize = 15.5, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Lic.Botao creates the button in the given style with empty text. Its content is then
        // replaced with the icon-and-label row built above.
        var botao = Lic.Botao("", estilo, null);
        // Replacing the content here means the label text passed to Lic.Botao is never shown. The
        // visible text comes from conteudo.
        botao.Content = conteudo;
        botao.Margin = new Thickness(0, 18, 0, 0);
        botao.Height = 48;
        botao.HorizontalAlignment = HorizontalAlignment.Stretch;
        return botao;
    }

    /// <summary>
    /// Monta um desenho vetorial a partir de pares (cor, caminho) num Canvas de
    /// <paramref name="largura"/> x <paramref name="altura"/>, deslocado por
    /// <paramref name="dx"/>/<paramref name="dy"/>, dentro de um Viewbox com a
    /// altura <paramref name="alto"/> ou, sem ela, quadrado de lado <paramref name="tamanho"/>.
    /// O símbolo ganha um fundo arredondado em azul-marinho.
    /// </summary>
    private static Viewbox Desenho(double largura, double altura, (string Cor, string Dados)[] partes, double tamanho, double? alto = null, double dx = 0, double dy = 0)
    {
        // The canvas takes the path set's own coordinate size, and that size is what the Viewbox
        // scales, not the size drawn on screen.
        var tela = new Canvas { Width = largura, Height = altura };
        // A render transform does not affect layout. The Viewbox still measures the unshifted
        // Width and Height, and only the drawing inside moves.
        if (dx != 0 || dy != 0) tela.RenderTransform = new TranslateTransform(dx, dy);
        // The test compares array references, so only the static SimboloPaths array gets the
        // background, and a copy with the same entries would not.
        if (partes == SimboloPaths)
        {
            // The rounded rectangle is added before the paths, so it stays behind them and covers
            // the whole canvas.
            tela.Children.Add(new Rectangle { Width = largura, Height = altura, Fill = Marinho, RadiusX = 104.16, RadiusY = 104.16 });
        }
        foreach (var (cor, dados) in partes)
        {
            // Each pair becomes one filled Path. BrushConverter accepts both a named colour such
            // as "White" and a hex string, and Geometry.Parse reads the path mini-language,
            // including the fill rule at the start.
            tela.Children.Add(new Path
            {
                Fill = (Brush)new BrushConverter().ConvertFromString(cor),
                Data = Geometry.Parse(dados)
            });
        }
        // The Viewbox stretches the canvas uniformly by default, so the drawing keeps its aspect
        // ratio at any target size.
        var caixa = new Viewbox { Child = tela, VerticalAlignment = VerticalAlignment.Center };
        // With a height given, the width follows from the canvas ratio. Without one, the Viewbox
        // is forced into a square of side tamanho.
        if (alto.HasValue) caixa.Height = alto.Value;
        else { caixa.Width = tamanho; caixa.Height = tamanho; }
        return caixa;
    }

    /// <summary>
    /// Enfeite de canto: uma faixa azul e outra laranja em degradê, sem
    /// reagir a cliques.
    /// </summary>
    private static Canvas Enfeite()
    {
        // IsHitTestVisible is false, so the decoration never takes clicks, even though it sits in
        // the same Grid cell as the content.
        var tela = new Canvas { Width = 200, Height = 120, IsHitTestVisible = false };
        // The blue shape starts at x=60 on the top edge, curves down to the bottom-right corner
        // (200,110) and closes along the top and right edges.
        var camada = new Path
        {
            Data = Geometry.Parse("M 60 0 C 120 10 160 40 200 110 L 200 0 Z"),
        };
        // The gradient angle is 0, so it runs horizontally from the lighter blue on the left to
        // the darker blue on the right.
        camada.Fill = new LinearGradientBrush(Color.FromRgb(45, 107, 214), Color.FromRgb(20, 70, 143), 0);
        // The orange band is a closed strip between two curves that meet the right edge at y=70
        // and y=52. It sits over the blue shape because it is added after it.
        var faixaLaranja = new Path
        {
            Data = Geometry.Parse("M 40 0 C 100 6 150 30 200 70 L 200 52 C 160 22 120 6 80 0 Z"),
            Fill = new LinearGradientBrush(Color.FromRgb(255, 160, 77), Color.FromRgb(237, 105, 35), 0)
        };
        // Adding the blue shape first puts it underneath, so the orange band is drawn over it.
        tela.Children.Add(camada);
        tela.Children.Add(faixaLaranja);
        return tela;
    }
}
