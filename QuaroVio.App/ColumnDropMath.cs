namespace QuaroVio.App;

/// <summary>
/// Geometria pura do reordenamento por arrasto, separada do layout WPF para ser testável.
///
/// A regra do threshold: a inserção muda pelo meio de cada faixa, não na borda.</summary>
public static class ColumnDropMath
{
    public readonly record struct Faixa(double Topo, double Altura)
    {
        public double Fim => Topo + Altura;
        public double Meio => Topo + Altura / 2;
    }

    /// <summary>Índice em `linhas` em que o item deve ser INSERIDO, contando também as faixas ocultas (altura zero), que saem da vista mas continuam na lista.
    /// `marcaY` é o topo da faixa do alvo, para o indicador de inserção.</summary>
    public static int IndiceDeInsercao(IReadOnlyList<Faixa> linhas, double y, out double marcaY)
    {
        marcaY = 0;
        double ultimoFim = 0;

        for (var i = 0; i < linhas.Count; i++)
        {
            var linha = linhas[i];
            // Hidden bands have zero height and cannot be targets, but the index still counts
            // them, so the result lines up with the full list.
            if (linha.Altura <= 0) continue;

            ultimoFim = linha.Fim;
            // Crossing the middle moves the insertion point; with Topo 40 and Altura 20, y 49
            // inserts before this band and y 50 goes past it.
            if (y < linha.Meio)
            {
                marcaY = linha.Topo;
                return i;
            }
        }
        // Below every visible band the item is appended at the end, and the marker sits at the
        // bottom of the last visible band, or 0 when none is visible.
        marcaY = ultimoFim;
        return linhas.Count;
    }

    /// <summary>Índice de destino real quando a origem é antes da inserção (ao remover antes, o índice de inserção aponta para o próximo depois). Devolve -1 quando nada vai mudar — soltar um item em cima de onde ele já está.</summary>
    public static int Destino(int de, int indiceDeInsercao, int total)
    {
        if (total <= 0) return -1;
        if (de < 0 || de >= total) return -1;

        var para = indiceDeInsercao;
        // Removing the source first shifts later items up by one; dragging item 1 to insertion
        // index 4 lands it at 3.
        if (de < para) para--;
        para = Math.Max(0, Math.Min(total - 1, para));

        // Insertion index de or de+1 both resolve to the same spot, so a drop there reports -1
        // meaning no move.
        return para == de ? -1 : para;
    }
}
