using QuaroVio.Core.Idiomas;

namespace QuaroVio.App;

/// <summary>Um item de caixa de seleção: o texto que aparece e o valor que ele guarda.</summary>
public sealed class ComboItem<T>
{
    public ComboItem(string text, T value)
    {
        // O texto aparece pela própria caixa, que o Tradutor não toca: já sai no idioma escolhido.
        Text = Idioma.T(text);
        Value = value;
    }

    public string Text { get; }
    public T Value { get; }

    public override string ToString() => Text;
}

public static class ComboItem
{
    public static ComboItem<T> Of<T>(string text, T value) => new(text, value);
}
