using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Preflight;

/// <summary>
/// Preflight: checks the things that actually cost paper/time, before a job goes to the printer.
/// A bad preflight is worse than a basic one, so findings are kept minimal and all of them are real:
/// unparseable ranges, mislabelled fichas, mixed orientation that will be rotated, colored pages on a
/// grayscale profile, wrong page size, and non multiple-of-4 booklets.
/// </summary>
public static class PreflightChecker
{
    public static void Check(DocumentItem item, PreflightOptions options)
    {
        var profile = item.Settings;
        var findings = new List<PreflightFinding>();

        // With no pages, none of the checks below mean anything; the item is blocked and the
        // method stops here.
        if (item.PageCount == 0)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Blocking, "SEM_PAGINAS",
                "O PDF não tem páginas legíveis."));
            item.SetFindings(findings);
            item.Status = ItemStatus.Error;
            return;
        }

        var (expW, expH, paperLabel) = ExpectedSheetMm(profile, options);

        var offSize = item.Pages
            .Where(p => !Matches(p, expW, expH, options.ToleranceMm))
            .Select(p => p.Index + 1)
            .Take(6)
            .ToList();
        if (offSize.Count > 0)
        {
            var p = item.Pages.First(x => x.Index + 1 == offSize[0]);
            // Ajustar e reduzir encaixam a folha no papel; só o tamanho real corta de verdade.
            var fits = profile.ScaleMode is ScaleMode.FitToPage or ScaleMode.ShrinkToFit
                       || (profile.ScaleMode == ScaleMode.Custom && profile.ZoomPercent <= 100);
            findings.Add(new PreflightFinding(
                fits ? PreflightSeverity.Info : PreflightSeverity.Warning,
                "TAMANHO_PAGINA",
                $"Página(s) diferentes do papel {paperLabel} ({expW:0}x{expH:0} mm). " +
                $"Ex.: pág. {offSize[0]} = {p.WidthMm:0}x{p.HeightMm:0} mm. " +
                (fits
                    ? "Vai sair ajustada a folha; confira a margem na primeira cópia."
                    : "Em tamanho real isso corta. Confira a escala ou troque o papel deste arquivo.")));
        }

        // Zero or missing on the order sheet counts as not stated, not as a mismatch.
        if (item.ExpectedPages is { } expected && expected > 0 && expected != item.PageCount)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Warning, "PAGINAS_FICHA",
                $"A ficha do pedido diz {item.ExpectedPages} páginas e o arquivo tem {item.PageCount}. " +
                "Confira se é a versão certa."));
        }

        bool hasPortrait  = item.Pages.Any(p => !p.IsLandscape);
        bool hasLandscape = item.Pages.Any(p => p.IsLandscape);
        if (hasPortrait && hasLandscape)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Info, "ORIENTACAO_MISTA",
                "O documento mistura retrato e paisagem. A rotação automática vai encaixar " +
                "cada página, mas confira o resultado na primeira cópia."));
        }

        if (item.ColorPageCount > 0 && profile.ColorMode == ColorMode.Grayscale)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Info, "COR_DESCARTADA",
                $"{item.ColorPageCount} página(s) têm cor, mas o perfil está em tons de cinza."));
        }
        else if (item.ColorPageCount > 0)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Info, "PAGINAS_COLORIDAS",
                $"{item.ColorPageCount} de {item.PageCount} página(s) sairão coloridas."));
        }

        var rangeValid = SheetPlanner.TryParsePageRange(profile.PageRange, item.PageCount, out var selected);
        if (!rangeValid)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Blocking, "INTERVALO_INVALIDO",
                $"\"{SheetPlanner.DescribeRange(profile.PageRange)}\" não deixa nenhuma página " +
                $"para imprimir neste arquivo (ele tem {item.PageCount}). Mude as páginas a imprimir."));
        }

        // Padding is only worked out when the range parsed, because selected comes from that
        // parse.
        if (rangeValid && options.WarnBookletPadding && profile.Imposition == ImpositionMode.SaddleStitchBooklet)
        {
            var count = selected.Count;
            // This rounds up to the next multiple of 4: 10 pages give 2 blanks, and 12 give 0.
            var pad = (4 - count % 4) % 4;
            if (pad > 0)
            {
                findings.Add(new PreflightFinding(PreflightSeverity.Warning, "CADERNO_PADDING",
                    $"Caderno precisa de múltiplo de 4: {pad} página(s) em branco serão inseridas no fim."));
            }
        }

        // Zero or negative copies still count as one, so a long file is still flagged.
        if (item.PageCount * Math.Max(1, profile.Copies) >= options.LongJobPageThreshold)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Info, "TRABALHO_LONGO",
                $"Trabalho longo: {item.PageCount * Math.Max(1, profile.Copies)} páginas no total."));
        }

        // Sem impressora no perfil (e sem cópias divididas entre impressoras) o arquivo
        // não tem onde imprimir.
        var separado = Printing.CopyPlanner.IsSplit(profile);
        var semImpressora = !separado && string.IsNullOrWhiteSpace(profile.PrinterName);
        if (semImpressora)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Warning, "SEM_IMPRESSORA",
                "Nenhum perfil de impressão reconheceu onde imprimir. Escolha " + item.OQueFalta +
                " deste arquivo."));
        }

        // Falta escolher lado, cor ou cópias: só conta quando já há onde imprimir.
        var falta = !semImpressora && (item.FaltaLado || item.FaltaCor || item.FaltaCopias);

        if (falta)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Warning, "FALTA_ESCOLHER",
                "Escolha " + item.OQueFalta + " deste arquivo antes de imprimir."));
        }

        // Cópias divididas sem nenhuma impressora com cópias: bloqueia.
        if (CopyPlanner.IsEmpty(profile))
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Blocking, "COPIAS_SEM_IMPRESSORA",
                "As cópias estão divididas, mas nenhuma impressora ficou com cópias. Confira o painel da direita."));
        }

        // Montagem que não pode andar (com divisão, em livreto, passo sem bandeja ou páginas): bloqueia.
        if (MontagemPlanner.Conferir(profile, item.PageCount) is { } montagem)
            findings.Add(new PreflightFinding(PreflightSeverity.Blocking, "MONTAGEM", montagem));

        // Ajustes de driver salvos numa impressora que não é a do perfil. Não bloqueia, só avisa.
        if (!semImpressora && item.DriverSettings is { Length: > 0 } && !item.HasDriverSettings)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Warning, "DRIVER_OUTRA_IMPRESSORA",
                $"Os ajustes de driver salvos eram de '{item.DriverSettingsPrinter}' e não valem para " +
                $"'{profile.PrinterName}'. Abra as configurações da impressora de novo."));
        }

        item.SetFindings(findings);
        // Precedence is Blocking, then missing input, then Warning, then Ready; a missing printer
        // is NeedsInput even though its finding is only a Warning.
        item.Status = findings.Any(f => f.Severity == PreflightSeverity.Blocking) ? ItemStatus.Error
            : semImpressora || falta                                               ? ItemStatus.NeedsInput
            : findings.Any(f => f.Severity == PreflightSeverity.Warning)          ? ItemStatus.Warning
            : ItemStatus.Ready;
    }

    /// <summary>
    /// Tamanho do papel a comparar com as páginas: o do catálogo da impressora escolhida,
    /// quando ela e o papel estão no perfil e o catálogo conhece esse papel; senão, o
    /// tamanho das opções, com o nome do papel do perfil (ou "padrão").
    /// </summary>
    private static (double Width, double Height, string Label) ExpectedSheetMm(
        PrintProfile profile, PreflightOptions options)
    {
        if (!string.IsNullOrWhiteSpace(profile.PrinterName) && !string.IsNullOrWhiteSpace(profile.PaperSize))
        {
            var detalhes = Printing.PrinterCatalog.Describe(profile.PrinterName);
            var tam = Printing.PaperMatch.Achar(detalhes?.PaperSizes, profile.PaperSize);
            // A size of 1 mm or less counts as unknown, and the default size from the options is
            // used instead.
            if (tam is not null && tam.WidthMm > 1 && tam.HeightMm > 1)
                return (tam.WidthMm, tam.HeightMm, tam.Name);
        }

        var label = string.IsNullOrWhiteSpace(profile.PaperSize) ? "padrão" : profile.PaperSize;
        return (options.ExpectedWidthMm, options.ExpectedHeightMm, label);
    }

    private static bool Matches(PdfPageInfo p, double expW, double expH, double tolerance)
    {
        // Width and height are sorted before comparing, so a landscape A4 page still matches
        // portrait A4. Rotation never counts as a size error.
        var w = Math.Min(p.WidthMm, p.HeightMm);
        var h = Math.Max(p.WidthMm, p.HeightMm);
        var ew = Math.Min(expW, expH);
        var eh = Math.Max(expW, expH);
        return Math.Abs(w - ew) <= tolerance && Math.Abs(h - eh) <= tolerance;
    }
}
