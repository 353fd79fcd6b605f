namespace QuaroVio.Core.Printing;

public sealed partial class AndamentoDasImpressoes
{
    /// <summary>
    /// Reparte o que o contador andou desde a base entre os arquivos da rodada, na ordem em que
    /// foram mandados, e dá por terminado o que saiu: pelo contador, que passou por ele inteiro; sem
    /// contador, pela fila do Windows; ou com a fila vazia e a impressora quieta (à toa há
    /// <see cref="FimComImpressoraAToa"/>, ou sem dizer a situação há <see cref="FimSemSituacao"/>),
    /// para a impressora que conta diferente do que se mandou. Chamado com o trava.
    /// </summary>
    private void Repartir(Impressora imp, DateTime agora)
    {
        long? andou = imp.Contador is { } n && imp.Base is { } b ? Math.Max(0, n - b) : null;
        var resta = andou ?? 0;
        var parada = agora - imp.UltimoMovimento;
        foreach (var a in _arquivos.Where(a => a.Rodada == imp.Rodada && Mesma(a.Impressora, imp.Nome)).OrderBy(a => a.Ordem))
        {
            // O que já terminou fica com o que contou; o resto do número passa para o seguinte.
            if (!a.Ativo) { resta = Math.Max(0, resta - a.Feito); continue; }
            var total = a.Total(imp.EmFolhas);
            if (andou is not null) { a.Feito = Math.Min(total, resta); resta -= a.Feito; }

            if (a.Trabalhos.Any(t => t.Estado == EstadoNaFila.Apagado))
            {
                a.Estado = EstadoDoArquivo.NaoSaiu; a.Motivo = "apagado da fila do Windows"; a.Fim = agora;
                continue;
            }
            var saiuDaFila = a.Trabalhos.All(t => t.Estado == EstadoNaFila.Saiu);
            var saiu = andou is not null ? a.Feito >= total : saiuDaFila;
            // Impressora com problema não está quieta: está parada, e o arquivo espera por ela.
            if (!saiu && saiuDaFila && imp.Problema.Length == 0)
                saiu = imp.AToa ? parada >= FimComImpressoraAToa : !imp.SabeSituacao && parada >= FimSemSituacao;

            if (saiu) { a.Estado = EstadoDoArquivo.Saiu; a.Fim = agora; }
            else if (a.Feito > 0 || a.Trabalhos.Any(t => t.Estado is EstadoNaFila.Imprimindo or EstadoNaFila.Saiu))
                a.Estado = EstadoDoArquivo.Imprimindo;
        }
    }
}
