using System.Globalization;
using System.Windows.Data;
using QuaroVio.Core.Idiomas;

namespace QuaroVio.App;

/// <summary>Conversor que entrega o texto do modelo traduzido pelo idioma atual. Com um
/// parâmetro em texto, o parâmetro é o modelo da frase e o valor entra nele.</summary>
public sealed class TraduzirConverter : IValueConverter
{
    /// <summary>
    /// A single shared instance, since the converter keeps no state.
    /// </summary>
    public static readonly TraduzirConverter Unico = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Frase com marcadores vinda do parâmetro: o valor é posto no lugar dos marcadores.
        if (parameter is string modelo && modelo.Length > 0)
            return Idioma.F(modelo, value);

        // Null is shown as empty text rather than as the word for null.
        if (value is null) return "";
        var texto = value as string ?? value.ToString();
        return Idioma.T(texto);
    }

    /// <summary>
    /// The binding only runs one way, so nothing is ever written back to the source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
