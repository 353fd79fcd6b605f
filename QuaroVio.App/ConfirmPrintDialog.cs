/*
 * Builds a modal confirmation from a ConfirmPrintRequest. It shows the headline, a two-column grid
 * of label and value rows, optional details across both columns, an optional warnings card, and a
 * checkbox that must be ticked to enable Imprimir. Confirm returns true only when Imprimir closed
 * the dialog. Cancel, Escape or closing the window give false or null, and both count as false.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaroVio.App;

/// <summary>
/// A confirmação antes de imprimir: o cabeçalho, as linhas (páginas, lados, custo, tempo), os
/// detalhes e os avisos do pedido. Imprimir só libera depois de marcada a conferência.
/// </summary>
public sealed class ConfirmPrintDialog : Window
{
    /// <summary>Mostra o pedido e devolve se a pessoa confirmou.</summary>
    public static bool Confirm(Window owner, ConfirmPrintRequest req)
        => new ConfirmPrintDialog(req) { Owner = owner }.ShowDialog() == true;

    private ConfirmPrintDialog(ConfirmPrintRequest req)
    {
        Lic.Janela(this, "Confirmar impressão", 560);
        // The maximum height is the work area minus 60, kept between 420 and 900. A work area of
        // 1040 gives 900, and one of 400 gives 420.
        MaxHeight = Math.Max(420, Math.Min(900, SystemParameters.WorkArea.Height - 60));

        var painel = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        painel.Children.Add(Lic.Titulo(req.Headline));

        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (rotulo, valor) in req.Rows)
        {
            // The row index is the count taken before the new RowDefinition is added.
            int linha = grade.RowDefinitions.Count;
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var r = new TextBlock { Text = rotulo, Foreground = Paint.Muted, Margin = new Thickness(0, 3, 16, 3) };
            var v = new TextBlock { Text = valor, Foreground = Paint.Ink, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(r, linha);
            Grid.SetRow(v, linha);
            Grid.SetColumn(v, 1);
            grade.Children.Add(r);
            grade.Children.Add(v);
        }
        if (req.Details.Count > 0)
        {
            var detalhes = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var d in req.Details) detalhes.Children.Add(Lic.Texto(d, 12.5, null, 2));
            // The details go in one extra row after all the label rows and span both columns.
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(detalhes, grade.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(detalhes, 2);
            grade.Children.Add(detalhes);
        }
        painel.Children.Add(Lic.Cartao(grade));

        if (req.Warnings.Count > 0)
        {
            var avisos = new StackPanel();
            // Each warning is shown in amber with a bullet.
            foreach (var a in req.Warnings) avisos.Children.Add(Lic.Texto("•  " + a, 12.5, Lic.Ambar, 4));
            painel.Children.Add(Lic.Cartao(avisos, true));
        }

        var conferi = new CheckBox
        {
            Margin = new Thickness(0, 14, 0, 0),
            Content = new TextBlock { Text = req.Acknowledgement, TextWrapping = TextWrapping.Wrap, Foreground = Paint.Ink }
        };
        painel.Children.Add(conferi);

        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        var imprimir = Lic.Botao("Imprimir", "PrimaryButton", (_, _) => DialogResult = true);
        imprimir.IsDefault = true;
        // Imprimir starts disabled. The checkbox's Click handler enables or disables it to match
        // the tick, and Enter triggers it only while it is enabled.
        imprimir.IsEnabled = false;
        conferi.Click += (_, _) => imprimir.IsEnabled = conferi.IsChecked == true;
        painel.Children.Add(Lic.Rodape(cancelar, imprimir));

        // The ScrollViewer keeps long rows or warnings reachable once the content grows past
        // MaxHeight.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = painel };
    }
}
