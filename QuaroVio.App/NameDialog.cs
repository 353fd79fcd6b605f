/*
 * A small modal dialog asks for one name with a label and an initial value. Salvar refuses blank
 * or whitespace-only input. Otherwise it closes with DialogResult true, and the caller then reads
 * Value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaroVio.App;

/// <summary>Dialogo simples para pedir um nome (criar pasta ou renomear).</summary>
public sealed class NameDialog : Window
{
    private readonly TextBox _box;
    /// <summary>
    /// Trimmed on every read, so surrounding spaces never reach the caller.
    /// </summary>
    public string Value => _box.Text.Trim();

    public NameDialog(string title, string label, string initial)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = Paint.Page;

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6), FontSize = 13 });
        _box = new TextBox { Text = initial, Padding = new Thickness(6, 5, 6, 5), FontSize = 13 };
        panel.Children.Add(_box);

        var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancelar = new Button { Content = "Cancelar", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var salvar = new Button { Content = "Salvar", Padding = new Thickness(18, 6, 18, 6), IsDefault = true };
        salvar.Click += (_, _) =>
        {
            // Whitespace-only text is rejected here, matching the trim in Value, so an accepted
            // Value is never empty.
            if (string.IsNullOrWhiteSpace(_box.Text))
            {
                Aviso.Show("Informe um nome.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        };
        botoes.Children.Add(cancelar);
        botoes.Children.Add(salvar);
        panel.Children.Add(botoes);

        Content = panel;
        // On open, the initial text is selected and focused, so typing replaces it, as when
        // renaming.
        Loaded += (_, _) => { _box.SelectAll(); _box.Focus(); };
    }
}
