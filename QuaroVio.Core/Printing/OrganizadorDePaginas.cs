/*
 * Turns page-range text into print plans for a document of totalPaginas pages, with TextoDeFaixa
 * doing all parsing and compacting. Montar walks pages 1 to totalPaginas and cuts them into runs
 * of consecutive pages, each becoming a step that either prints or pulls a sheet from its own
 * tray. Contar attaches that plan to a copy of a profile and hands it to MontagemPlanner.Contar
 * for the totals. The presets return range pairs written with the words "fim" and "penúltima" for
 * TextoDeFaixa to resolve.
 */
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Printing;

public readonly record struct DuasListas(string Impressas, string Puxadas);

public static class OrganizadorDePaginas
{
    public static string Avesso(string campo, int totalPaginas)
    {
        if (totalPaginas <= 0) return "";
        // Set of the selected pages; the rest is compacted back into range text, e.g. "2-4" with 6
        // pages gives pages 1, 5 and 6.
        var pegas = Lista(campo, totalPaginas).ToHashSet();
        var avesso = Enumerable.Range(1, totalPaginas).Where(n => !pegas.Contains(n));
        return TextoDeFaixa.Compactar(avesso);
    }

    /// <summary>
    /// A blank field or non-positive total gives an empty list without calling the parser.
    /// </summary>
    private static List<int> Lista(string campo, int totalPaginas) => string.IsNullOrWhiteSpace(campo) || totalPaginas <= 0 ? new List<int>() : TextoDeFaixa.Paginas(campo, totalPaginas);
    public static int Quantas(string campo, int totalPaginas) => Lista(campo, totalPaginas).Count;
    public static string? Conferir(string campo, int totalPaginas) => string.IsNullOrWhiteSpace(campo) ? null : TextoDeFaixa.Conferir(campo, totalPaginas);

    public static DuasListas SomenteACapa() => new("2-fim", "1");

    public static DuasListas CapaEContracapa() => new("2-penúltima", "1, fim");

    public static DuasListas Limpar() => new("1-fim", "");

    public static List<PassoDaMontagem> Montar(string impressas, string puxadas, string bandejaImpressa, string bandejaPuxada, int totalPaginas)
    {
        var passos = new List<PassoDaMontagem>();
        if (totalPaginas <= 0) return passos;

        var impressa = Lista(impressas, totalPaginas).ToHashSet();
        var puxada = Lista(puxadas, totalPaginas).ToHashSet();
        // A page named in both lists is printed, never pulled.
        puxada.ExceptWith(impressa);

        var atual = new List<int>();
        bool puxando = false;

        // Flushes the current run into one step with its compacted range and tray, then starts a
        // new run; it does nothing while the run is empty.
        void Fechar()
        {
            if (atual.Count == 0) return;
            passos.Add(new PassoDaMontagem
            {
                Tipo = puxando ? TipoDoPasso.PuxarFolha : TipoDoPasso.Imprimir,
                Paginas = TextoDeFaixa.Compactar(atual),
                Bandeja = (puxando ? bandejaPuxada : bandejaImpressa) ?? ""
            });
            atual = new List<int>();
        }

        for (int n = 1; n <= totalPaginas; n++)
        {
            bool puxa = puxada.Contains(n);
            bool imprime = impressa.Contains(n);

            // A page in neither list ends the run, so a gap always splits steps even when they
            // have the same kind.
            if (!puxa && !imprime) { Fechar(); continue; }

            // A change of kind also closes the run, e.g. impressas "1-3", puxadas "4-5", 6 pages
            // gives Imprimir "1-3" and PuxarFolha "4-5", and page 6 is left out.
            if (atual.Count > 0 && puxa != puxando) Fechar();

            puxando = puxa;
            atual.Add(n);
        }

        // Flushes the last run, which the loop leaves open.
        Fechar();
        return passos;
    }

    public static ContaDaMontagem Contar(
        PrintProfile molde, string impressas, string puxadas,
        string bandejaImpressa, string bandejaPuxada, int totalPaginas, bool duplex)
    {
        // The plan goes on a per-job clone, so molde keeps its own Montagem.
        var teste = molde.CloneForJob();
        teste.Montagem = Montar(impressas, puxadas, bandejaImpressa, bandejaPuxada, totalPaginas);
        // With no steps the planner is not called and the count is zero.
        if (teste.Montagem.Count == 0) return new ContaDaMontagem(0, 0);
        return MontagemPlanner.Contar(teste, totalPaginas, duplex);
    }
}
