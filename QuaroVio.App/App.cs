/*
 * Starts the program in a fixed order. It first waits for an earlier instance when it was
 * restarted, then loads the settings to set the language and currency, then turns on Tradutor, all
 * before any window exists. Next it registers shared styles as application resources and runs the
 * main window. The styles are built in code: Botao turns three brushes into a Button style, and
 * Moldura gives buttons and the radio-button cards a rounded template tied to each control's own
 * colours. Other windows reach these styles by their resource keys, such as "PrimaryButton".
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Persistence;

namespace QuaroVio.App;

/// <summary>O programa: idioma e moeda antes de qualquer janela, os estilos comuns e a janela principal.</summary>
public sealed class App : Application
{
    /// <summary>
    /// WPF needs the UI thread to be a single-threaded apartment, so Main carries this attribute.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before anything else, so the settings are loaded and the windows are built only
        // after the old instance has closed or the wait has run out.
        EsperarQuemReiniciou(args);

        var settings = SettingsStore.Load();
        Idioma.Definir(settings.Idioma);
        Moeda.Definir(settings.Moeda);
        // The language and currency are set before Tradutor is turned on and before the first
        // window is created.
        Tradutor.Ligar();

        // Closing the main window ends the program even if other windows are still open.
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // The styles are registered before Run, so the main window can find them by key when it
        // builds itself.
        app.Estilos();
        app.Run(new MainWindow());
    }

    /// <summary>"--esperar pid": a troca de idioma reinicia o programa, e o novo espera o velho fechar.</summary>
    private static void EsperarQuemReiniciou(string[] args)
    {
        var i = Array.IndexOf(args, "--esperar");
        // Returns quietly when the flag is missing, when it is the last argument, or when the next
        // argument is not an integer. For example, "--esperar 4321" waits for process 4321.
        if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out var pid)) return;
        try
        {
            // GetProcessById throws when no process has that id, and the catch treats this as
            // already closed. WaitForExit waits at most 15000 ms (15 s), then startup goes on
            // either way.
            using var velho = Process.GetProcessById(pid);
            velho.WaitForExit(15000);
        }
        catch
        {
            // o processo já fechou
        }
    }

    private static readonly Brush Laranja = new SolidColorBrush(Color.FromRgb(255, 107, 0));
    private static readonly Brush Azul = Paint.Blue;
    private static readonly Brush Vermelho = Lic.Vermelho;

    private void Estilos()
    {
        Resources["BorderBrushSoft"] = Paint.Line;
        Resources["PrimaryButton"] = Botao(Azul, Brushes.White, Azul);
        Resources["AccentButton"] = Botao(Laranja, Brushes.White, Laranja);
        Resources["DangerButton"] = Botao(Vermelho, Brushes.White, Vermelho);
        Resources["PageChip"] = Botao(Brushes.White, Paint.Ink, Paint.Line);
        // The selected page chip gets a light blue background with blue text and border, while
        // PageChip uses white with the grey line colour.
        Resources["PageChipOn"] = Botao(Lic.FundoAzul, Azul, Azul);

        var cartao = new Style(typeof(RadioButton));
        cartao.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        cartao.Setters.Add(new Setter(Control.BorderBrushProperty, Paint.Line));
        cartao.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1.5)));
        cartao.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 10, 12, 10)));
        // When the radio button is checked, its grey border turns blue.
        var marcado = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        marcado.Setters.Add(new Setter(Control.BorderBrushProperty, Azul));
        cartao.Triggers.Add(marcado);
        cartao.Setters.Add(new Setter(Control.TemplateProperty, Moldura(typeof(RadioButton))));
        Resources["ModeCard"] = cartao;
    }

    private static Style Botao(Brush fundo, Brush texto, Brush borda)
    {
        var estilo = new Style(typeof(Button));
        estilo.Setters.Add(new Setter(Control.BackgroundProperty, fundo));
        estilo.Setters.Add(new Setter(Control.ForegroundProperty, texto));
        estilo.Setters.Add(new Setter(Control.BorderBrushProperty, borda));
        estilo.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        estilo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)));
        estilo.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        estilo.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        estilo.Setters.Add(new Setter(Control.TemplateProperty, Moldura(typeof(Button))));
        // The custom template has no disabled look of its own, so half opacity is the only sign
        // that a button is disabled.
        var desligado = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        desligado.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        estilo.Triggers.Add(desligado);
        return estilo;
    }

    /// <summary>Borda arredondada com o conteúdo no meio, nas cores do estilo.</summary>
    private static ControlTemplate Moldura(Type tipo)
    {
        // The TemplatedParent bindings make the colours, border and padding set by the style and
        // its triggers show on the Border. Without them those setters would have no visible
        // effect.
        var borda = new FrameworkElementFactory(typeof(Border));
        borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        borda.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borda.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borda.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borda.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
        // The content is centred both ways inside the border.
        conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borda.AppendChild(conteudo);
        return new ControlTemplate(tipo) { VisualTree = borda };
    }
}
