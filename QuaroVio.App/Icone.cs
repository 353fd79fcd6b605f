using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuaroVio.App;

/// <summary>Glifo embutido no texto dos controles.</summary>
public static class Glifo
{
    /// <summary>
    /// Attached so that any control can carry an icon name. The default is null, meaning no icon.
    /// </summary>
    public static readonly DependencyProperty IconeProperty =
        DependencyProperty.RegisterAttached("Icone", typeof(string), typeof(Glifo), new FrameworkPropertyMetadata(null));

    public static string GetIcone(DependencyObject o) => (string)o.GetValue(IconeProperty);
    public static void SetIcone(DependencyObject o, string valor) => o.SetValue(IconeProperty, valor);
}

/// <summary>Icone de contorno de tamanho fixo como controle, com traco Round.</summary>
public sealed class Icone : Viewbox
{
    /// <summary>
    /// The callback copies the geometry into the inner path. A null value or a non-Geometry value
    /// leaves the icon empty.
    /// </summary>
    public static readonly DependencyProperty DesenhoProperty = DependencyProperty.Register(
        nameof(Desenho), typeof(Geometry), typeof(Icone),
        new PropertyMetadata(null, (d, e) => ((Icone)d)._traco.Data = e.NewValue as Geometry));

    /// <summary>
    /// The default of 2 must match the thickness set on the path in the constructor, because the
    /// change callback does not run for the default value.
    /// </summary>
    public static readonly DependencyProperty EspessuraProperty = DependencyProperty.Register(
        nameof(Espessura), typeof(double), typeof(Icone),
        new PropertyMetadata(2D, (d, e) => ((Icone)d)._traco.StrokeThickness = (double)e.NewValue));

    private readonly Path _traco;

    /// <summary>Geometria do desenho.</summary>
    public Geometry Desenho
    {
        get => (Geometry)GetValue(DesenhoProperty);
        set => SetValue(DesenhoProperty, value);
    }

    public double Espessura
    {
        get => (double)GetValue(EspessuraProperty);
        set => SetValue(EspessuraProperty, value);
    }

    public Icone()
    {
        Width = 16;
        Height = 16;
        // Uniform preserva a proporcao do traco e deixa-o no centro.
        Stretch = Stretch.Uniform;
        VerticalAlignment = VerticalAlignment.Center;
        SnapsToDevicePixels = true;

        _traco = new Path
        {
            // Contorno fixo no 24 do glifo, o Viewbox escala junto e entrega o 2 em 16 px.
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // A cor do texto do container, traco no lugar do stroke="currentColor" da origem.
        _traco.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding
        {
            Path = new PropertyPath(TextElement.ForegroundProperty),
            RelativeSource = System.Windows.Data.RelativeSource.Self,
        });

        // The canvas fixes a 24 by 24 unit drawing space, so geometry is written in 24 units and
        // the 16 px box scales it by 16/24. A stroke of 2 then draws about 1.33 px wide.
        Child = new Canvas { Width = 24, Height = 24, Children = { _traco } };
    }
}
