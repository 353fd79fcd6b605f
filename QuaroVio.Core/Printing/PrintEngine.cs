using System.Drawing.Printing;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;

namespace QuaroVio.Core.Printing;

/// <summary>Onde a impressão está: o arquivo da vez no lote e as faces dele já mandadas.</summary>
public sealed record PrintProgress(int DocumentIndex, int DocumentCount, string FileName, string Message, int SheetDone, int SheetTotal);

/// <summary>Como terminou um arquivo do lote: se saiu inteiro, o erro, as folhas mandadas e quando começou.</summary>
public sealed record DocumentResult(DocumentItem Item, bool Success, string? Error, int SheetsPrinted, DateTime Inicio);

/// <summary>Imprime os arquivos: cada folha planejada vira uma página do trabalho no spooler.</summary>
public sealed class PrintEngine
{
    private const string TrechoDaFolha = "folha de separação";

    private readonly IPdfRenderer _renderer;
    private readonly CoverPageBuilder _capa;
    private readonly SheetComposer _composer;
    private readonly SpoolTracker _rastro;

    public PrintEngine(IPdfRenderer renderer, CoverPageBuilder capa, SpoolTracker rastro)
    {
        _renderer = renderer;
        _capa = capa;
        _composer = new SheetComposer(capa);
        _rastro = rastro;
    }

    /// <summary>Impressoras que soltam a folha com a face para cima: nelas a ordem das folhas se inverte.</summary>
    public IEnumerable<string> FaceParaCima { get; set; } = [];

    /// <summary>O trabalho sai em frente e verso: livreto sempre sai; senão, quando o lado pede.</summary>
    public static bool IsDuplexActive(PrintProfile profile) =>
        profile.Imposition == ImpositionMode.SaddleStitchBooklet
        || profile.Duplex is Duplex.Vertical or Duplex.Horizontal;

    /// <summary>
    /// Imprime o lote, um arquivo por vez, e devolve o resultado de cada um. O arquivo de que o
    /// operador desistiu (ou o lote todo, com <paramref name="ct"/>) fica cancelado e sem resultado;
    /// no meio dele, o trabalho que estava indo é abortado no spooler.
    /// </summary>
    public Task<List<DocumentResult>> PrintAsync(IReadOnlyList<DocumentItem> lote, IProgress<PrintProgress>? progresso,
        Func<DocumentItem, bool> desistiu, CancellationToken ct) => Task.Run(() =>
    {
        var resultados = new List<DocumentResult>();
        for (int i = 0; i < lote.Count; i++)
        {
            var item = lote[i];
            bool Parar() => ct.IsCancellationRequested || desistiu(item);
            if (Parar()) { Cancelado(item); continue; }

            var inicio = DateTime.Now;
            var folhas = 0;
            item.Status = ItemStatus.Printing;
            item.Message = "";
            try
            {
                ImprimirArquivo(item, i + 1, lote.Count, progresso, Parar, ref folhas);
                item.Status = ItemStatus.Printed;
                resultados.Add(new DocumentResult(item, true, null, folhas, inicio));
            }
            catch (OperationCanceledException) { Cancelado(item); }
            catch (Exception erro)
            {
                item.Status = ItemStatus.Error;
                item.Message = erro.Message;
                resultados.Add(new DocumentResult(item, false, erro.Message, folhas, inicio));
            }
        }
        return resultados;
    });

    private static void Cancelado(DocumentItem item)
    {
        item.Status = ItemStatus.Cancelled;
        item.Message = "Cancelado pelo operador";
    }

    /// <summary>Um trabalho do spooler: o passo, o perfil e o driver dele, e as faces de uma cópia.</summary>
    private sealed record Envio(PrintStep Passo, PrintProfile Perfil, byte[]? Driver, string Trecho,
        List<SheetPlan> Folhas, bool[] Deitadas, bool Duplex, int Copias)
    {
        public int FolhasPorCopia => Duplex ? (Folhas.Count + 1) / 2 : Folhas.Count;
    }

    /// <summary>Os trabalhos de um arquivo, um depois do outro; <paramref name="folhas"/> soma as folhas dos que saíram.</summary>
    private void ImprimirArquivo(DocumentItem item, int indice, int total, IProgress<PrintProgress>? progresso,
        Func<bool> parar, ref int folhas)
    {
        using var doc = _renderer.Open(item.FilePath, item.Password);
        var envios = Passos(item).Select(p => Planejar(item, doc, p)).OfType<Envio>().ToList();
        if (!envios.Any(e => !e.Passo.EhFolha))
            throw new InvalidOperationException("Nenhuma página deste arquivo ficou para imprimir.");

        var faces = envios.Sum(e => e.Folhas.Count * e.Copias);
        var feitas = 0;
        foreach (var envio in envios)
        {
            var recado = envio.Passo.EhFolha
                ? $"folha de separação em {envio.Perfil.PrinterName}"
                : $"imprimindo em {envio.Perfil.PrinterName}";
            Enviar(item, doc, envio, parar, () =>
                progresso?.Report(new PrintProgress(indice, total, item.FileName, recado, ++feitas, faces)));
            if (!envio.Passo.EhFolha) folhas += envio.FolhasPorCopia * envio.Copias;
        }
    }

    /// <summary>
    /// O que o arquivo vira na fila: um trabalho por linha útil da divisão, por trecho com páginas ou
    /// um só; com folha de separação, a folha de cada impressora depois dos trabalhos — ou, em cada
    /// cópia, uma cópia de cada trabalho e a folha logo depois.
    /// </summary>
    private static List<PrintStep> Passos(DocumentItem item)
    {
        var p = item.Settings;
        var alvos =
            CopyPlanner.IsSplit(p) ? p.CopyTargets!.Select((t, i) => (Alvo: i, Impressora: t.PrinterName, Copias: t.Copies))
                .Where(a => CopyPlanner.Util(p.CopyTargets![a.Alvo])).ToList()
            : SegmentPlanner.IsSplit(p) ? SegmentPlanner.Expand(item).Select((j, i) => (Alvo: i, Impressora: j.Profile.PrinterName, Copias: j.Profile.Copies, j.Pages))
                .Where(a => a.Pages.Count > 0).Select(a => (a.Alvo, a.Impressora, a.Copias)).ToList()
            : CopyPlanner.IsEmpty(p) ? []
            : [(Alvo: -1, Impressora: p.PrinterName, Copias: p.Copies)];

        var plano = item.Separadora;
        if (plano is null) return alvos.Select(a => PrintStep.MaterialDaMaquina(item, a.Alvo, 0)).ToList();

        var titulo = plano.EscreverNome ? item.Group?.Title ?? item.OrderNumber ?? "" : "";
        var passos = new List<PrintStep>();
        void Folhas(IEnumerable<string> impressoras, int copia) => passos.AddRange(impressoras
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Where(plano.TemFolha)
            .Select(m => PrintStep.Folha(m, titulo) with { Plano = plano, Copia = copia }));

        if (plano.Quando == SeparatorWhen.BetweenCopies)
        {
            for (int c = 1; c <= alvos.Select(a => Math.Max(1, a.Copias)).DefaultIfEmpty(0).Max(); c++)
            {
                var destaVez = alvos.Where(a => Math.Max(1, a.Copias) >= c).ToList();
                passos.AddRange(destaVez.Select(a => PrintStep.MaterialDaMaquina(item, a.Alvo, 1) with { Copia = c }));
                Folhas(destaVez.Select(a => a.Impressora), c);
            }
            return passos;
        }
        passos.AddRange(alvos.Select(a => PrintStep.MaterialDaMaquina(item, a.Alvo, 0)));
        Folhas(alvos.Select(a => a.Impressora), -1);
        return passos;
    }

    /// <summary>
    /// As faces de um passo, pelo mesmo caminho da prévia: a montagem ou as páginas da faixa e da
    /// paridade, na ordem da face para cima quando a impressora pede; null sem página nenhuma.
    /// </summary>
    private Envio? Planejar(DocumentItem item, IPdfDocument doc, PrintStep passo)
    {
        if (passo.EhFolha)
        {
            var folha = new PrintProfile { PrinterName = passo.Impressora, PaperSource = passo.Plano!.BandejaDe(passo.Impressora) };
            return new Envio(passo, folha, passo.Plano.DriverDe(passo.Impressora), TrechoDaFolha,
                [new SheetPlan { Kind = SheetKind.Cover }], [false], false, 1);
        }

        var (perfil, driver) = Trabalho(item, passo);
        var duplex = IsDuplexActive(perfil);
        var folhas = SheetPlanner.PlanProfile(perfil, item.PageCount, duplex);
        if (folhas is not { Count: > 0 }) return null;

        var copias = Math.Max(1, perfil.Copies);
        // Em frente e verso, a cópia seguinte começa numa folha nova, não no verso da última.
        if (duplex && copias > 1 && folhas.Count % 2 == 1)
            folhas.Add(new SheetPlan { Kind = SheetKind.Blank, Bandeja = folhas[^1].Bandeja });
        if (FaceParaCima.Contains(perfil.PrinterName, StringComparer.CurrentCultureIgnoreCase))
            folhas = SheetPlanner.ParaFaceParaCima(folhas, duplex);
        return new Envio(passo, perfil, driver, perfil.PageRange, folhas,
            SheetPlanner.Orientacoes(folhas, perfil, doc.Pages, duplex), duplex, copias);
    }

    /// <summary>
    /// As faces na ordem em que saem: agrupadas, a cópia inteira e depois a próxima; sem agrupar,
    /// cada folha (com o verso, em frente e verso) repetida todas as vezes antes da seguinte.
    /// </summary>
    private static IEnumerable<int> OrdemDasFaces(Envio envio, bool agrupar)
    {
        if (agrupar || envio.Copias == 1)
            return Enumerable.Range(0, envio.Copias).SelectMany(_ => Enumerable.Range(0, envio.Folhas.Count));
        var porFolha = envio.Duplex ? 2 : 1;
        return Enumerable.Range(0, (envio.Folhas.Count + porFolha - 1) / porFolha)
            .SelectMany(f => Enumerable.Repeat(f, envio.Copias))
            .SelectMany(f => Enumerable.Range(f * porFolha, porFolha).Where(i => i < envio.Folhas.Count));
    }

    /// <summary>O perfil e o driver do trabalho do passo: da linha da divisão, do trecho ou do arquivo.</summary>
    private static (PrintProfile Perfil, byte[]? Driver) Trabalho(DocumentItem item, PrintStep passo)
    {
        var p = item.Settings;
        if (CopyPlanner.IsSplit(p))
        {
            var alvo = p.CopyTargets![passo.Alvo];
            var job = CopyPlanner.JobDoAlvo(p, passo.Alvo, passo.Copias > 0 ? passo.Copias : alvo.Copies)!;
            return (job.Profile, alvo.HasDriver ? alvo.DriverSettings : DriverDoArquivo(item, alvo.PrinterName));
        }
        if (SegmentPlanner.IsSplit(p))
        {
            var (trecho, perfil, _) = SegmentPlanner.Expand(item)[passo.Alvo];
            if (passo.Copias > 0) perfil.Copies = passo.Copias;
            return (perfil, trecho.DriverServePara(perfil.PrinterName) ? trecho.DriverSettings : DriverDoArquivo(item, perfil.PrinterName));
        }
        var unico = p.CloneForJob();
        // O arquivo inteiro numa impressora só: a montagem dele é este trabalho.
        unico.Montagem = p.Montagem;
        if (passo.Copias > 0) unico.Copies = passo.Copias;
        return (unico, DriverDoArquivo(item, unico.PrinterName));
    }

    /// <summary>O driver guardado no arquivo, quando foi capturado nesta impressora.</summary>
    private static byte[]? DriverDoArquivo(DocumentItem item, string impressora) =>
        item.DriverSettings is { Length: > 0 } && string.Equals(item.DriverSettingsPrinter, impressora, StringComparison.CurrentCultureIgnoreCase)
            ? item.DriverSettings : null;

    /// <summary>
    /// Um trabalho no spooler: abre a impressora com o DEVMODE do trabalho e o perfil de cor, anota
    /// o trabalho no rastro e desenha cada face de cada cópia, trocando a orientação e a bandeja entre
    /// as folhas quando o plano pede. Um erro ou a desistência no meio abortam o trabalho.
    /// </summary>
    private void Enviar(DocumentItem item, IPdfDocument doc, Envio envio, Func<bool> parar, Action saiuFace)
    {
        var perfil = envio.Perfil;
        var impressora = perfil.PrinterName;
        var dm = DevModeManager.BuildJobDevMode(impressora, perfil, envio.Driver, paraImprimir: true);
        using var device = PrintJobDevice.Create(impressora, dm);
        if (PerfisDeCor.Resolver(perfil.IccProfile) is { } icc) device.LigarPerfil(icc, perfil.IccIntent);

        var bandejaDoTrabalho = dm is null ? (short)0 : DevMode.ReadShort(dm, DevMode.OffDefaultSource);
        var bandeja = bandejaDoTrabalho;
        bool? deitada = null;
        device.StartDocument(envio.Passo.EhFolha ? $"{TrechoDaFolha} - {item.FileName}" : item.FileName);
        _rastro.Registrar(item, new SpoolJob
        {
            Printer = impressora, JobId = device.JobId, DocumentName = device.DocumentName, Arquivo = item.FileName,
            Copias = envio.Copias, Trecho = envio.Trecho, LadosPorCopia = envio.Folhas.Count,
            FolhasPorCopia = envio.FolhasPorCopia,
        });
        try
        {
            foreach (var i in OrdemDasFaces(envio, perfil.Collate))
                {
                    if (parar()) throw new OperationCanceledException();
                    var folha = envio.Folhas[i];
                    if (dm is not null)
                    {
                        if (deitada != envio.Deitadas[i] && device.SetOrientation(dm, envio.Deitadas[i])) deitada = envio.Deitadas[i];
                        var daFolha = string.IsNullOrWhiteSpace(folha.Bandeja) ? bandejaDoTrabalho : DevModeManager.Bandeja(impressora, folha.Bandeja);
                        if (daFolha != bandeja && device.SetPaperSource(dm, daFolha)) bandeja = daFolha;
                    }
                    var g = device.BeginPage();
                    try
                    {
                        if (envio.Passo.EhFolha)
                            _capa.DrawSeparator(g, device.Canvas, envio.Passo.Titulo,
                                [envio.Passo.Plano!.EscreverArquivo ? item.FileName : "", envio.Passo.Plano.TextoPersonalizado]);
                        else
                            _composer.Draw(g, device.Canvas, folha, doc, item, perfil, previa: false, direto: true);
                    }
                    finally { device.FinishPage(g); }
                    saiuFace();
                }
            device.EndDocument();
        }
        catch
        {
            device.Abort();
            throw;
        }
    }
}
