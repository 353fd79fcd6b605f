using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuaroVio.Core;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Licensing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Production;
using QuaroVio.Core.Routing;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Procura por atualização a pedido do operador.
    /// </summary>
    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.Update, "Instalar atualização")) return;
        _ = CheckUpdatesAsync(manual: true);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.Settings, "Opções > Configurações")) return;
        var win = new SettingsWindow(_settings, _licenca.Payload?.Company ?? "") { Owner = this };
        if (win.ShowDialog() != true) return;
        SettingsStore.Save(_settings);
        _preparer.AnalyzeColor = _settings.AnalyzeColorOnImport;
        // The file-type list is applied again before UpdateEmptyState, because the extension list
        // may have changed and the empty-state message depends on it.
        AplicarTiposDeArquivo();          // lista de extensões pode ter mudado em Configurações
        UpdateEmptyState();
        Lbl_Progress.Text = $"O programa lê {TiposDeArquivo.Resumo()}.  ·  " + (_settings.PrintOrderReceipt
            ? (_settings.OrderReceiptMode == OrderReceiptMode.PorArquivo
                ? "A ordem de produção vai sair a cada arquivo que terminar."
                : "A ordem de produção vai sair a cada pedido que terminar.")
            : "A ordem de produção está desligada.");
    }

    /// <summary>
    /// As predefinições vivem em "Opções > Gerenciar Predefinições". Ao confirmar, a lista é salva e, se a
    /// predefinição ativa não existe mais, passa a valer a primeira da lista.
    /// </summary>
    private void Presets_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.Profiles, "Opções > Gerenciar Predefinições")) return;
        var win = new PresetsWindow(_settings.Profiles, _usuarios.Rights, _settings.Defaults) { Owner = this };
        if (win.ShowDialog() != true) return;

        _settings.Profiles = win.Result;
        // The active preset's name is compared without regard to case. If it is not in the new
        // list, the first preset takes its place. With an empty list the name becomes "", which
        // leaves no active preset.
        if (!_settings.Profiles.Any(p =>
                string.Equals(p.Name, _settings.ActiveProfileName, StringComparison.CurrentCultureIgnoreCase)))
            _settings.ActiveProfileName = _settings.Profiles.FirstOrDefault()?.Name ?? "";
        SettingsStore.Save(_settings);
        _ = EnviarPredefinicoesAsync();

        // _loading stays true while the combo is refilled, so that changing its selection here is
        // not handled as the operator picking a preset.
        _loading = true;
        FillPresetCombo();
        _loading = false;

        Lbl_Progress.Text = _settings.Profiles.Count == 0
            ? "Nenhuma predefinição guardada."
            : $"{_settings.Profiles.Count} predefinição(ões) guardada(s).";
    }

    private void Production_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.Settings, "Opções > Materiais e acabamentos")) return;
        var win = new ProductionWindow(CatalogoDeProducao()) { Owner = this };
        if (win.ShowDialog() != true) return;

        _settings.Production = win.Result;
        // An empty catalogue saved here must not be mistaken for one that was never set up. The
        // flag marks that the operator chose this list on purpose, even when it has no active
        // items.
        _settings.ProductionChosen = true;         // distingue "nunca configurado" de "esvaziou de propósito"
        SettingsStore.Save(_settings);

        var acabamentos = win.Result.Ativos(ProductionKind.Acabamento).Count();
        var materiais = win.Result.Ativos(ProductionKind.Material).Count();
        Lbl_Progress.Text = acabamentos + materiais == 0
            ? "Cadastro salvo. Sem itens ativos, a ordem de produção sai sem material nem acabamento."
            : $"Cadastro salvo: {acabamentos} acabamento(s) e {materiais} material(is) ativos.";
    }

    private void Defaults_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.Defaults, "Modificar os padrões")) return;
        var win = new DefaultsWindow(_settings) { Owner = this };
        if (win.ShowDialog() != true) return;

        _settings.Defaults = win.Result;
        SettingsStore.Save(_settings);

        // Os padrões valem para a próxima entrada. O que já está na lista segue com a configuração que tinha.
        // Se houver arquivos, o operador decide se quer que os padrões novos passem a valer para eles também.
        if (_items.Count == 0) return;

        var resposta = Aviso.Show(
            $"Padrões salvos. Eles valem para os próximos arquivos.\n\n" +
            $"Aplicar também aos {_items.Count} arquivo(s) que já estão na lista?",
            "Modificar padrões", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (resposta != MessageBoxResult.Yes) return;

        // Os ajustes de ficha por arquivo são aplicados por cima dos padrões novos.
        foreach (var item in _items.Where(i => !EmImpressao(i)).ToList())
        {
            // A impressora deste arquivo fica de fora: trocar os padrões não muda para onde ele vai.
            string impressora = item.Settings.PrinterName;

            // The defaults are cloned so that each item owns its own settings. Only the printer is
            // carried over from before. The sheet changes, the side from the file name, the
            // pending flags and then the profile are applied again, in that order, on top of the
            // clone.
            item.Settings = _settings.Defaults.Clone();
            item.Settings.PrinterName = impressora;
            // If the sheet changes from the file name no longer apply to the new defaults, they
            // are cleared so that later steps do not reapply them.
            if (!AplicarFichas(item, item.Group?.Sheet, item.Part.Sheet))
                item.SheetChanges.Clear();

            AplicarLadoDoNome(item, PastaDoPedido(item), item.Group?.Sheet, item.Part.Sheet);

            item.Pendente = PendenciasDaEntrada(item, RotaDoItem(item),
                item.Group?.Sheet, item.Part.Sheet, PastaDoPedido(item));

            // Perfil com configuração que aponta para a mesma impressora do arquivo volta a valer nele.
            var rota = RotaDoItem(item);
            // The profile is applied again only when it points to the same printer the item
            // already has. The defaults do not move the item to another printer.
            if (rota?.Setup != null && string.Equals(rota.Printer, impressora, StringComparison.CurrentCultureIgnoreCase))
                AplicarPerfil(item, rota, soACor: true);

            item.RaiseSettingsChanged();
            _preparer.Reestimate(item);
        }
        UpdateTotals();
        LoadPanel(SelectedItems());
        RefreshPreview();
    }

    private void Keywords_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.Keywords, "Os perfis de impressão")) return;

        var win = new KeywordWindow(_settings.Keywords) { Owner = this };
        if (win.ShowDialog() != true) return;

        _settings.Keywords = win.Result;
        SettingsStore.Save(_settings);

        if (win.Result.EnabledCount == 0)
        {
            // Sem perfis ativos, a impressora continua vindo da última usada.
            Aviso.Show("Nenhum perfil cadastrado: a impressora continua vindo da última usada.",
                "Perfis de impressão", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Perguntar antes de mexer no que já está na lista: o operador pode ter escolhido uma impressora à mão
        // num arquivo.
        if (_items.Count > 0 && !_busy)
        {
            if (Aviso.Show(
                    $"{win.Result.EnabledCount} perfil(is) salvo(s).\n\n" +
                    $"Aplicar também aos {_items.Count} arquivo(s) que já estão na lista?",
                    "Perfis de impressão", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                ReRouteAll();
            return;
        }

        Aviso.Show($"{win.Result.EnabledCount} perfil(is) salvo(s). As próximas pastas já recebem a impressora e a configuração sozinhas.",
            "Perfis de impressão", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // Reaplica os perfis de impressão em todos os itens da lista: o operador cria o perfil depois de já ter
    // arquivos lá e espera que eles cheguem na impressora certa sozinhos, sem apagar e recarregar.
    private void ReRouteAll()
    {
        int tocados = 0;
        // A copy of the list is taken because ApplyRoute and Reestimate change the items while the
        // loop runs.
        foreach (var item in _items.ToList())
        {
            if (EmImpressao(item)) continue;
            var match = RotaDoItem(item);
            if (match == null) continue;

            var impressoraMudou = ApplyRoute(item, match, item.Group);

            // Sem bandeja definida, vale a da ficha.
            if (string.IsNullOrWhiteSpace(item.Settings.PaperSource)) BandejaDaFicha(item);

            // O perfil que define a cor ou o frente e verso (ou traz o driver) resolve a pendência correspondente.
            if (match.Setup is { } setup)
            {
                // A profile that carries driver settings counts as deciding both colour and
                // duplex, even when those two fields are not set.
                if (setup.ColorMode.HasValue || setup.HasDriver) item.Resolver(Pendencia.Cor);
                if (setup.Duplex.HasValue || setup.HasDriver) item.Resolver(Pendencia.Lado);
            }

            // Only items that have sheet changes from their name need them applied again and a
            // change raised. The other items are rerouted and reestimated without that step.
            if (item.SheetChanges.Count > 0)
            {
                // As fichas carregadas do nome ficam por último: se o perfil tiver a mesma chave, quem vale
                // é o que está no nome do arquivo, que é a escolha mais recente e mais específica.
                AplicarFichas(item, item.Group?.Sheet, item.Part.Sheet);

                if (match.Setup != null)
                    AplicarPerfil(item, match, soACor: true);

                item.RaiseSettingsChanged();
            }

            // An item counts as touched when its printer changed or its profile sets anything. An
            // item that matched a profile with no settings and stayed on the same printer is not
            // counted.
            if (impressoraMudou || (match.Setup?.DescribeSettings().Length ?? 0) > 0) tocados++;
            _preparer.Reestimate(item);
        }

        UpdateTotals();
        RefreshOrderColumn();
        LoadPanel(SelectedItems());
        Aviso.Show(tocados == 0
                ? "Nenhum arquivo da lista casou com os perfis cadastrados."
                : $"{tocados} arquivo(s) receberam a configuração do perfil.",
            "Perfis de impressão", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// O mapa de bandeja liga o nome do arquivo à bandeja, como em "faixa de janela" → bandeja de etiqueta.
    /// </summary>
    private void TrayMap_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.TrayMap, "O mapa de bandejas")) return;

        var win = new TrayMapWindow(_settings.Trays) { Owner = this };
        if (win.ShowDialog() != true) return;

        _settings.Trays = win.Result;
        SettingsStore.Save(_settings);
        Aviso.Show(win.Result.Rules.Count == 0
                ? "Mapa de bandejas vazio: o programa não vai mexer na bandeja."
                : $"{win.Result.Rules.Count} regra(s) salvas. As próximas pastas já usam o mapa.",
            "Bandejas", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PrintOne_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is DocumentItem item)
            _ = PrintSingleAsync(item);
    }

    private void PrintSingle(DocumentItem item) => _ = PrintSingleAsync(item);

    private async Task<bool> PrintSingleAsync(DocumentItem item)
    {
        // The permission check comes first. After it, an item already in the queue or not yet
        // ready stops with a message before the confirmation is built.
        if (!await PodeImprimirAsync(new[] { item })) return false;
        if (EmImpressao(item))
        {
            Aviso.Show("Este arquivo já está na fila. Ele sai assim que chegar a vez dele.",
                TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (!item.CanPrint)
        {
            Aviso.Show("Este arquivo ainda não está pronto. Confira a situação na lista.",
                TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var cost = CostEstimator.Estimate(item, _settings.CostTable);
        var req = new ConfirmPrintRequest
        {
            Headline = "Imprimir este arquivo?",
            Acknowledgement = "Confirmo que conferi a configuração deste arquivo.",
        };
        // A file whose copies are split across several printers lists all of them. When there are
        // none, the label and PrinterName of the item itself are used.
        var impressoras = CopyPlanner.PrintersOf(item);
        req.Rows.Add(("Arquivo", item.FileName));
        req.Rows.Add(("Impressora", impressoras.Count > 0 ? string.Join(", ", impressoras) : item.PrinterLabel));
        req.Rows.Add(("Páginas", PaginasQueSaem(new[] { item })));
        if (_usuarios.Rights.SeeCost) req.Rows.Add(("Custo estimado", Moeda.Formatar(cost.Total)));
        req.Details.Add(DescribeSettings(item));
        if (item.HasDriverSettings && !string.IsNullOrWhiteSpace(item.DriverSummary))
            req.Details.Add("Driver: " + item.DriverSummary);
        // DefaultIfEmpty makes sure the item's own printer is still checked for being offline when
        // the copy plan gives no printers.
        foreach (var impressora in impressoras.DefaultIfEmpty(item.Settings.PrinterName))
            AddPrinterWarning(req, impressora);
        if (item.Status == ItemStatus.Warning && !string.IsNullOrWhiteSpace(item.Message))
            req.Warnings.Add("Atenção: " + item.Message);
        if (item.Status == ItemStatus.Printed)
            req.Warnings.Add("Este arquivo já foi impresso nesta sessão. Confirmar imprime de novo.");
        AdicionarDivisao(req, new[] { item });
        AdicionarSeparadora(req, new[] { item });
        AdicionarMontagem(req, new List<DocumentItem> { item });
        // Permission is checked again after the summary is built, right before the dialog. A
        // refusal cancels the print without showing the confirmation.
        if (!PermissaoPermiteImprimir(new[] { item })) return false;
        if (!ConfirmPrintDialog.Confirm(this, req)) return false;
        RunPrintAsync(new List<DocumentItem> { item });
        return true;
    }

    // Texto do tipo "2 cópias | colorido | frente e verso - lado maior | bandeja superior", para o operador
    // conferir o arquivo que escolheu sem precisar abrir as Configurações dele de novo.
    private static string DescribeSettings(DocumentItem item)
    {
        var s = item.Settings;
        var partes = new List<string>();

        // One copy uses the singular form. Any value of 1 or less, including zero, shows "1
        // cópia".
        partes.Add(s.Copies > 1 ? $"{s.Copies} cópias" : "1 cópia");
        partes.Add(s.ColorMode switch { ColorMode.Grayscale => "tons de cinza", ColorMode.Color => "colorido", _ => "cor como está no arquivo" });
        partes.Add(s.Duplex switch
        {
            Duplex.Vertical => "frente e verso - lado maior",
            Duplex.Horizontal => "frente e verso - lado menor",
            Duplex.Simplex => "só frente",
            _ => "lado padrão da impressora",
        });

        if (!string.IsNullOrWhiteSpace(s.PaperSize))
            partes.Add(PaperMatch.NomeCurto(s.PaperSize));
        if (!string.IsNullOrWhiteSpace(s.PaperSource))
            partes.Add("bandeja " + s.PaperSource);

        if (s.Imposition == ImpositionMode.SaddleStitchBooklet)
            partes.Add("livreto");
        else if (s.NUp != NUpLayout.One)
            partes.Add($"{(int)s.NUp} páginas por folha");

        if (!string.IsNullOrWhiteSpace(s.PageRange))
            partes.Add(SheetPlanner.DescribeRange(s.PageRange));

        if (!string.IsNullOrWhiteSpace(s.WatermarkText))
            partes.Add("marca d'água \"" + s.WatermarkText + "\"");

        return string.Join("  |  ", partes);
    }

    // Impressora fora do ar: o operador fica sabendo antes de confirmar, em vez de descobrir
    // depois que a fila parou sem aviso.
    private static void AddPrinterWarning(ConfirmPrintRequest req, string printerName)
    {
        // An empty printer name gives no warning. The printer status is looked up only for named
        // printers.
        if (string.IsNullOrWhiteSpace(printerName)) return;
        var status = PrinterCatalog.GetStatus(printerName);
        if (status.Online) return;
        req.Warnings.Add(printerName + " não está pronta (" + status.State +
            "). O trabalho fica esperando na fila do Windows até a máquina voltar.");
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!await PodeImprimirAsync()) return;
        var queue = ProntosParaFila(VisibleItems());
        if (queue.Count == 0)
        {
            Aviso.Show(_items.Count == 0
                ? "Adicione arquivos primeiro."
                : _items.Any(EmImpressao)
                    ? "Tudo o que está pronto já foi mandado e está na fila."
                    : "Nenhum arquivo está pronto. Confira a coluna Situação.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The number left out counts the visible items that are not ready. Items hidden by a
        // filter or already in the queue are not left out for that reason, so they do not count.
        ConfirmarEImprimir(queue, VisibleItems().Count(i => !i.CanPrint && !EmImpressao(i)), selecionados: false);
    }

    private async void PrintSelected_Click(object sender, RoutedEventArgs e)
    {
        var escolhidos = SelectedItems().ToHashSet();
        if (escolhidos.Count == 0) return;
        if (!await PodeImprimirAsync(escolhidos.ToList())) return;

        // A seleção vem em qualquer ordem (ctrl+clique, busca filtrando a lista à vista). Preservar a ordem da tela
        // mantém a impressão na mesma sequência que o operador está enxergando.
        var todos = VisibleItems().Where(escolhidos.Contains).ToList();
        var queue = ProntosParaFila(todos);
        if (queue.Count == 0)
        {
            Aviso.Show(todos.All(EmImpressao)
                    ? (todos.Count == 1 ? "Este arquivo já está na fila." : "Estes arquivos já estão na fila.")
                    : (todos.Count == 1
                        ? "O arquivo selecionado não está pronto. Confira a coluna Situação."
                        : "Nenhum dos arquivos selecionados está pronto. Confira a coluna Situação."),
                TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Here the number left out is taken only from the visible selected items that are not
        // ready and not already in the queue.
        ConfirmarEImprimir(queue, todos.Count(i => !i.CanPrint && !EmImpressao(i)), selecionados: true);
    }

    // Folhas que cada impressora vai receber: cópias a mais gastam papel e o operador confirmava sem saber.
    private Dictionary<string, (int Docs, int Sheets)> FolhasPorImpressora(IEnumerable<DocumentItem> queue)
    {
        var mapa = new Dictionary<string, (int Docs, int Sheets)>(StringComparer.CurrentCultureIgnoreCase);

        void Soma(string impressora, int folhas)
        {
            // A printer seen for the first time starts at (0, 0). Each call adds one document and
            // its sheets. Names that differ only in case go to the same entry.
            var atual = mapa.TryGetValue(impressora, out var v) ? v : (0, 0);
            mapa[impressora] = (atual.Item1 + 1, atual.Item2 + folhas);
        }

        foreach (var item in queue)
        {
            // There are three mutually exclusive paths: copies split across printers, pages split
            // into segments, or one job. Each adds one document per printer job.
            if (CopyPlanner.IsSplit(item.Settings))
            {
                foreach (var job in CopyPlanner.Expand(item.Settings))
                    Soma(job.Profile.PrinterName,
                        CostEstimator.EstimateWith(item, job.Profile, _settings.CostTable).PhysicalSheets);
                continue;
            }
            if (SegmentPlanner.IsSplit(item.Settings))
            {
                // Segments with no pages are left out. The segments that go to the same printer
                // count as one document, and their sheets are added up. For example, two segments
                // of 3 and 5 sheets on one printer give (1, 8).
                foreach (var g in SegmentPlanner.Expand(item)
                    .Where(j => j.Pages.Count > 0)
                    .GroupBy(j => j.Profile.PrinterName, StringComparer.CurrentCultureIgnoreCase))
                    Soma(g.Key, g.Sum(j => CostEstimator.EstimateBatch(new[] { ParteDoSegmento(item, j) }, _settings.CostTable).PhysicalSheets));
                continue;
            }
            Soma(item.Settings.PrinterName,
                CostEstimator.EstimateBatch(new[] { item }, _settings.CostTable).PhysicalSheets);
        }
        return mapa;
    }

    private bool ConfirmarEImprimir(List<DocumentItem> queue, int fora, bool selecionados, string? titulo = null)
    {
        if (!PermissaoPermiteImprimir(queue)) return false;
        var est = CostEstimator.EstimateBatch(queue, _settings.CostTable);

        // The printers that use the most sheets come first. Each printer's status is read once,
        // and the same value is used for the row and for the offline warning.
        var porImpressora = FolhasPorImpressora(queue)
            .Select(g => (
                Printer: g.Key,
                g.Value.Docs,
                g.Value.Sheets,
                Status: PrinterCatalog.GetStatus(g.Key)))
            .OrderByDescending(x => x.Sheets)
            .ToList();

        var req = new ConfirmPrintRequest
        {
            Headline = titulo ?? (selecionados
                ? (queue.Count == 1 ? "Imprimir o arquivo selecionado?" : $"Imprimir os {queue.Count} arquivos selecionados?")
                : (queue.Count == 1 ? "Imprimir 1 arquivo?" : $"Imprimir {queue.Count} arquivos?")),
            Acknowledgement = selecionados
                ? "Confirmo que conferi a configuração dos arquivos selecionados."
                : "Confirmo que conferi a configuração de todos os arquivos.",
        };
        // Nomes logo no topo: o que o operador acabou de marcar é o primeiro que ele quer conferir, antes
        // das folhas e dos avisos. Limitado a poucos arquivos.
        if (selecionados && queue.Count <= 8)
            foreach (var item in queue)
                req.Details.Add(item.FileName);

        req.Rows.Add(("Páginas", PaginasQueSaem(queue)));
        req.Rows.Add(("Lados coloridos / P&B", $"{est.ColorSides} / {est.MonoSides}"));
        if (_usuarios.Rights.SeeCost) req.Rows.Add(("Custo estimado", Moeda.Formatar(est.Total)));
        req.Rows.Add(("Tempo estimado", FormatTime(est.EstimatedTime)));

        // Contagem por impressora, para o operador ver antes de confirmar quantas folhas cada máquina vai gastar.
        foreach (var g in porImpressora)
        {
            // Items with no printer show up under a placeholder name instead of an empty label.
            var nome = string.IsNullOrWhiteSpace(g.Printer) ? "(sem impressora)" : g.Printer;
            req.Details.Add($"{nome}: {g.Docs} arquivo(s), {g.Sheets} folhas - {g.Status.State}");
        }

        // O trabalho entra na fila mesmo com a impressora fora do ar, então isto é informação para decidir
        // antes de apertar Imprimir, não um erro.
        foreach (var g in porImpressora.Where(p => !p.Status.Online))
            req.Warnings.Add(g.Printer + " não está pronta (" + g.Status.State +
                "). Esses arquivos ficam esperando na fila do Windows até a máquina voltar.");

        if (fora > 0)
            req.Warnings.Add(selecionados
                ? $"{fora} arquivo(s) selecionado(s) ficarão de fora por não estarem prontos. Confira a coluna Situação."
                : $"{fora} arquivo(s) ficarão de fora por não estarem prontos. Confira a coluna Situação.");
        AdicionarDivisao(req, queue);
        AdicionarSeparadora(req, queue);
        AdicionarMontagem(req, queue);
        // Files already printed in this session are not blocked. The operator is warned that
        // confirming prints them again.
        int reimpressao = queue.Count(i => i.Status == ItemStatus.Printed);
        if (reimpressao > 0)
            req.Warnings.Add($"{reimpressao} arquivo(s) já foram impressos nesta sessão e serão impressos de novo.");

        if (!ConfirmPrintDialog.Confirm(this, req))
            return false;

        RunPrintAsync(queue);
        return true;
    }

    // Entrega o lote à fila, que o envia à impressora em segundo plano.
    private Task RunPrintAsync(List<DocumentItem> queue)
    {
        // Without print rights in the licence, the batch is dropped quietly, after the operator
        // has already confirmed.
        if (!_licenca.CanPrint) return Task.CompletedTask;

        // Antes do Enfileirar, que pode entregar tudo à impressora na mesma hora.
        IniciarConferenciaDaFila();

        // Enfileirar returns only the items it accepted; items already in the queue come back out
        // of the list. An empty result means every item was already waiting, so nothing is marked
        // and nothing starts.
        var aceitos = _fila.Enfileirar(queue);
        if (aceitos.Count == 0)
        {
            Lbl_Progress.Text = queue.Count == 1 ? "Este arquivo já está na fila." : "Estes arquivos já estão na fila.";
            return Task.CompletedTask;
        }
        // While a run is in progress, the accepted items are marked as Queued and wait for the
        // running loop. RodarFilaAsync is started only when nothing is running, so a second loop
        // never competes for the same queue.
        if (_busy)
        {
            foreach (var item in aceitos) { item.Status = ItemStatus.Queued; item.Message = ""; }
            AvisarFila(aceitos.Count);
            UpdateTotals();
            return Task.CompletedTask;
        }
        return RodarFilaAsync();
    }

    // Depois de entrar na fila, a pergunta do operador é outra: não se o trabalho saiu, mas quando.
    private void AvisarFila(int arquivos)
    {
        // With one batch waiting, only the number of files is shown. Otherwise the number of
        // batches is shown too. For example, 3 batches with 12 files gives "3 lotes esperando, 12
        // arquivo(s) no total."
        int lotes = _fila.LotesEsperando, esperando = _fila.ArquivosEsperando;
        Lbl_Progress.Text = $"{arquivos} arquivo(s) entraram na fila. " +
            (lotes == 1 ? $"{esperando} arquivo(s) esperando a vez."
                        : $"{lotes} lotes esperando, {esperando} arquivo(s) no total.");
    }
}
