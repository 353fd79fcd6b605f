/*
 * Edits the caller's list of ColumnRow while the user works. Each checkbox is bound to its row's
 * Visible, and dragging a ≡ handle reorders Linhas directly. A press on a handle records the row
 * index and captures the mouse on the strip panel. Each move asks ColumnDropMath for the insertion
 * slot and the marker position. The release asks ColumnDropMath for the destination, moves the row
 * and rebuilds the strips. Both the order and the checkboxes change the caller's list and rows as
 * the user goes, and DialogResult tells the caller which button closed the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaroVio.App;

/// <summary>
/// As colunas do grid: marcar as que aparecem e arrastar uma linha para mudar a ordem. A ordem em
/// <see cref="Linhas"/> é a ordem das colunas na lista.
/// </summary>
public sealed class ColumnsWindow : Window
{
    /// <summary>
    /// A transparent background, rather than none, lets the panel receive mouse events over the
    /// gaps between strips.
    /// </summary>
    private readonly StackPanel _faixas = new() { Background = Brushes.Transparent };

    /// <summary>A marca de onde a linha arrastada vai entrar.</summary>
    private readonly Border _marca = new()
    {
        Height = 2, Background = Paint.Blue, VerticalAlignment = VerticalAlignment.Top,
        IsHitTestVisible = false, Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// -1 means no drag is in progress; otherwise it holds the index of the row being dragged.
    /// </summary>
    private int _arrastada = -1;
    /// <summary>
    /// The insertion slot found by the last mouse move; it starts equal to the dragged index.
    /// </summary>
    private int _insercao;

    public List<ColumnRow> Linhas { get; }

    public ColumnsWindow(List<ColumnRow> linhas)
    {
        Linhas = linhas;
        Lic.Janela(this, "Colunas do grid", 400);

        _faixas.MouseMove += Arrastando;
        _faixas.MouseLeftButtonUp += Soltou;

        var cancelar = Lic.Botao("Cancelar");
        cancelar.IsCancel = true;
        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) => DialogResult = true);

        var corpo = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        corpo.Children.Add(Lic.Titulo("Colunas da lista"));
        corpo.Children.Add(Lic.Texto("Marque as colunas que aparecem. Para mudar a ordem, arraste a linha pelo ≡."));
        // The Grid places the marker over the strips, and the marker's top margin sets its height
        // position.
        corpo.Children.Add(Lic.Cartao(new Grid { Children = { _faixas, _marca } }));
        corpo.Children.Add(Lic.Rodape(cancelar, salvar));
        Content = corpo;

        Montar();
    }

    private void Montar()
    {
        _faixas.Children.Clear();
        for (var i = 0; i < Linhas.Count; i++)
        {
            var linha = Linhas[i];
            // A copy of i, so each handler captures its own row index instead of the loop's final
            // value.
            var indice = i;

            var pegador = new TextBlock
            {
                Text = "≡", FontSize = 16, Foreground = Paint.Faint, Background = Brushes.Transparent,
                Cursor = Cursors.SizeNS, Padding = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
            };
            pegador.MouseLeftButtonDown += (_, e) =>
            {
                _arrastada = _insercao = indice;
                // Capturing on the panel keeps MouseMove and MouseLeftButtonUp coming to it even
                // when the pointer leaves the strips.
                _faixas.CaptureMouse();
                e.Handled = true;
            };

            // O nome do arquivo fica sempre; a coluna da ordem aparece sozinha quando há ordem.
            var marcar = new CheckBox { Content = linha.Titulo, IsEnabled = linha.PodeOcultar, VerticalAlignment = VerticalAlignment.Center };
            marcar.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ColumnRow.Visible)) { Source = linha });

            var faixa = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            faixa.Children.Add(pegador);
            faixa.Children.Add(marcar);
            _faixas.Children.Add(faixa);
        }
    }

    private void Arrastando(object sender, MouseEventArgs e)
    {
        if (_arrastada < 0) return;
        // Each strip's top Y, measured relative to the panel, and its height are what
        // ColumnDropMath works from.
        var faixas = _faixas.Children.OfType<FrameworkElement>()
            .Select(f => new ColumnDropMath.Faixa(f.TranslatePoint(new Point(), _faixas).Y, f.ActualHeight))
            .ToList();
        _insercao = ColumnDropMath.IndiceDeInsercao(faixas, e.GetPosition(_faixas).Y, out var marcaY);
        // The top margin is marcaY minus 1, so the 2-pixel marker is centred on marcaY.
        _marca.Margin = new Thickness(0, marcaY - 1, 0, 0);
        _marca.Visibility = Visibility.Visible;
    }

    private void Soltou(object sender, MouseButtonEventArgs e)
    {
        if (_arrastada < 0) return;
        _faixas.ReleaseMouseCapture();
        _marca.Visibility = Visibility.Collapsed;
        // A negative destination leaves the order as it was. Otherwise the row is taken out and
        // inserted at the destination, and the strips are rebuilt so each handler's index matches
        // the new order.
        var para = ColumnDropMath.Destino(_arrastada, _insercao, Linhas.Count);
        if (para >= 0)
        {
            var linha = Linhas[_arrastada];
            Linhas.RemoveAt(_arrastada);
            Linhas.Insert(para, linha);
            Montar();
        }
        // Clears the drag, so further mouse moves and releases are ignored until the next press on
        // a handle.
        _arrastada = -1;
    }
}
