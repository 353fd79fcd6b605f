/*
 * Previews production orders one at a time, drawing each with the same CoverPageBuilder settings
 * used for printing. _atual holds the index of the shown sheet. Ir moves it by a step, clamps it,
 * updates the label and arrows and redraws. Desenhar renders into a System.Drawing bitmap and
 * converts it to a frozen WPF image. When a print callback is given, printing runs it for every
 * sheet and closes only if no sheet returned an error.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QuaroVio.Core.Cover;
using Desenho = System.Drawing;

namespace QuaroVio.App;

/// <summary>
/// As ordens de produção como vão sair no papel, desenhadas pelo mesmo
/// <see cref="CoverPageBuilder.DrawReceipt"/> da impressão. Com a chamada de imprimir, o botão
/// Imprimir manda todas à impressora de cada uma.
/// </summary>
public sealed class ReceiptPreviewWindow : Window
{
    private readonly List<ReceiptData> _folhas;
    private readonly CoverPageBuilder _desenho;
    private readonly Image _imagem = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBlock _pagina = new() { FontSize = 13, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button _anterior;
    private readonly Button _proxima;
    /// <summary>
    /// Index into _folhas of the sheet on screen; it starts at 0.
    /// </summary>
    private int _atual;

    public ReceiptPreviewWindow(List<ReceiptData> folhas, CoverBranding marca, Func<ReceiptData, string?>? imprimir,
        bool ocultarData, bool ocultarHora, bool codigoDeBarras)
    {
        _folhas = folhas;
        // The date, time and barcode options are fixed here, so every sheet drawn in this window
        // uses them.
        _desenho = new CoverPageBuilder { Branding = marca, OcultarData = ocultarData, OcultarHora = ocultarHora, ExibirCodigoDeBarras = codigoDeBarras };
        Title = "Ordem de produção";
        Width = 640;
        // Nearly the full work-area height, never under 520.
        Height = Math.Max(520, SystemParameters.WorkArea.Height - 80);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Paint.Page;
        FontSize = 13;

        _anterior = Lic.Botao("◀", null, (_, _) => Ir(-1));
        _anterior.Margin = new Thickness(0);
        _proxima = Lic.Botao("▶", null, (_, _) => Ir(1));

        var raiz = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };
        var navegar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(_anterior, Dock.Left);
        DockPanel.SetDock(_proxima, Dock.Right);
        navegar.Children.Add(_anterior);
        navegar.Children.Add(_proxima);
        navegar.Children.Add(_pagina);
        DockPanel.SetDock(navegar, Dock.Top);
        raiz.Children.Add(navegar);

        var botoes = new List<Button>();
        if (imprimir is not null)
            botoes.Add(Lic.Botao(folhas.Count > 1 ? $"Imprimir as {folhas.Count}" : "Imprimir", "AccentButton", (_, _) => Imprimir(imprimir)));
        botoes.Add(Lic.Botao("Fechar", null, (_, _) => Close()));
        var rodape = Lic.Rodape(botoes.ToArray());
        rodape.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(rodape);

        raiz.Children.Add(new Border { BorderBrush = Paint.Line, BorderThickness = new Thickness(1), Background = System.Windows.Media.Brushes.White, Child = _imagem });
        Content = raiz;
        // Called with step 0 after every control exists, to draw the first sheet and set the
        // arrows.
        Ir(0);
    }

    private void Ir(int passo)
    {
        // With no sheets there is nothing to index, so both arrows are disabled and the image
        // stays empty.
        if (_folhas.Count == 0)
        {
            _pagina.Text = "Nenhuma ordem de produção para mostrar.";
            _anterior.IsEnabled = _proxima.IsEnabled = false;
            return;
        }
        // Clamped so the arrows can never leave the list: with 3 sheets, stepping +1 from index 2
        // stays at 2.
        _atual = Math.Clamp(_atual + passo, 0, _folhas.Count - 1);
        var folha = _folhas[_atual];
        // For example "2 de 3  ·  sai em Printer", with the printer part left out when the sheet
        // has no printer name.
        _pagina.Text = $"{_atual + 1} de {_folhas.Count}" + (string.IsNullOrWhiteSpace(folha.PrinterName) ? "" : "  ·  sai em " + folha.PrinterName);
        _anterior.IsEnabled = _atual > 0;
        _proxima.IsEnabled = _atual < _folhas.Count - 1;
        // Each move redraws the sheet; images are not kept between moves.
        _imagem.Source = Desenhar(folha);
    }

    /// <summary>A folha em A4 a 150 dpi, a mesma medida da ordem gravada em PNG.</summary>
    private BitmapImage Desenhar(ReceiptData folha)
    {
        // A4 at 150 dpi: 210 mm / 25.4 × 150 ≈ 1240 px and 297 mm / 25.4 × 150 ≈ 1754 px.
        using var bitmap = new Desenho.Bitmap(1240, 1754);
        using (var g = Desenho.Graphics.FromImage(bitmap))
        {
            g.Clear(Desenho.Color.White);
            _desenho.DrawReceipt(g, new Desenho.RectangleF(0, 0, 1240, 1754), folha);
        }
        using var png = new MemoryStream();
        bitmap.Save(png, Desenho.Imaging.ImageFormat.Png);
        png.Position = 0;
        var imagem = new BitmapImage();
        imagem.BeginInit();
        // OnLoad reads the whole stream in EndInit, so the image survives the MemoryStream being
        // disposed when the method returns.
        imagem.CacheOption = BitmapCacheOption.OnLoad;
        imagem.StreamSource = png;
        imagem.EndInit();
        // Freezing makes the image read-only, so it can be shared across threads.
        imagem.Freeze();
        return imagem;
    }

    private void Imprimir(Func<ReceiptData, string?> imprimir)
    {
        // ToList runs the callback on every sheet, even after one fails; null or blank text counts
        // as success and any other text as an error message.
        var erros = _folhas.Select(imprimir).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        if (erros.Count > 0)
        {
            // On any error the messages are shown together, separated by blank lines, and the
            // window stays open.
            Aviso.Show(this, string.Join("\n\n", erros), "Ordem de produção", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Close();
    }
}
