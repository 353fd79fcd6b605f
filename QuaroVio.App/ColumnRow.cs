using System.ComponentModel;

namespace QuaroVio.App;

/// <summary>Uma linha da janela de "Colunas do grid". `Visible` avisa a troca por `INotifyPropertyChanged`.
///
/// Ordem na lista = ordem das colunas no grid; `Key` guarda a identidade da coluna, não o índice de posição, que muda a cada drag.</summary>
public sealed class ColumnRow : INotifyPropertyChanged
{
    /// <summary>
    /// Key is the column's stable identity; it is kept apart from the list position, which changes
    /// on every drag.
    /// </summary>
    public string Key { get; init; } = "";
    public string Titulo { get; init; } = "";
    public bool PodeOcultar { get; init; } = true;
    public bool PodeLargura { get; init; } = true;

    private bool _visible = true;
    public bool Visible
    {
        get => _visible;
        set
        {
            // Assigning the same value raises no PropertyChanged, so repeated sets do not trigger
            // redundant refreshes.
            if (_visible == value) return;
            _visible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Visible)));
        }
    }

    /// <summary>
    /// Width does not raise PropertyChanged, so changes to it are not announced to listeners.
    /// </summary>
    public double Width { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => Titulo;
}
