using System.Windows;
using QuaroVio.Core.Idiomas;

namespace QuaroVio.App;

/// <summary>A caixa de mensagem do programa, já no idioma escolhido e presa à janela de quem pergunta.</summary>
public static class Aviso
{
    public static MessageBoxResult Show(string texto, string titulo,
        MessageBoxButton botoes = MessageBoxButton.OK, MessageBoxImage icone = MessageBoxImage.None)
        => Show(null, texto, titulo, botoes, icone);

    public static MessageBoxResult Show(Window? dono, string texto, string titulo,
        MessageBoxButton botoes = MessageBoxButton.OK, MessageBoxImage icone = MessageBoxImage.None,
        MessageBoxResult padrao = MessageBoxResult.None)
    {
        // Sem dono, a caixa fica presa à janela ativa, para não sumir atrás dela.
        dono ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                 ?? Application.Current?.MainWindow;
        return dono is { IsLoaded: true }
            ? MessageBox.Show(dono, Idioma.T(texto), Idioma.T(titulo), botoes, icone, padrao)
            : MessageBox.Show(Idioma.T(texto), Idioma.T(titulo), botoes, icone, padrao);
    }
}
