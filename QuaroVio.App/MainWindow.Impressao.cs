using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Updating;

namespace QuaroVio.App;

public partial class MainWindow
{
    // -------------------------------------------------
    // A versão e as atualizações
    // -------------------------------------------------

    /// <summary>A versão deste programa, a do assembly.</summary>
    private static Version AppVersion => typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);

    private void Version_Click(object sender, MouseButtonEventArgs e) => AbrirJanelaDeVersao();

    private void Sistema_Click(object sender, RoutedEventArgs e) => AbrirJanelaDeVersao();

    /// <summary>A versão do programa, o Windows e o código desta máquina, para o suporte.</summary>
    private void AbrirJanelaDeVersao()
    {
        var janela = new Window { Owner = this };
        Lic.Janela(janela, "Sobre o QuaroVio", 440);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("QuaroVio " + AppVersion.ToString(3)));
        painel.Children.Add(Lic.Texto("Windows: " + Environment.OSVersion.VersionString));
        painel.Children.Add(Lic.Texto("Computador: " + Environment.MachineName));
        painel.Children.Add(Lic.Texto("Código da máquina: " + _licenca.MachineCode));
        painel.Children.Add(Lic.Rodape(Lic.Botao("Fechar", "PrimaryButton", (_, _) => janela.Close())));
        janela.Content = painel;
        janela.ShowDialog();
    }

    /// <summary>
    /// Procura uma versão nova. Só a procura pedida pelo operador fala quando não há nada novo ou
    /// quando a procura falha; aceitando a atualização, o programa fecha para o instalador rodar.
    /// </summary>
    private async Task CheckUpdatesAsync(bool manual)
    {
        if (_checandoVersao) return;
        _checandoVersao = true;
        try
        {
            var info = await UpdateChecker.VerificarAsync(AppVersion);
            if (info is null)
            {
                if (manual)
                    Aviso.Show(this, $"O QuaroVio já está na versão mais nova ({AppVersion.ToString(3)}).", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var janela = new UpdateWindow(info, AppVersion) { Owner = this };
            janela.ShowDialog();
            if (janela.Atualizando)
            {
                Close();
                Application.Current?.Shutdown();
            }
        }
        catch (Exception ex)
        {
            if (manual)
                Aviso.Show(this, "Não consegui procurar atualização agora:\n\n" + ex.Message, TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _checandoVersao = false;
        }
    }

    // -------------------------------------------------
    // Antes de imprimir
    // -------------------------------------------------

    /// <summary>
    /// A licença tem que permitir; com arquivos ainda em leitura, espera a leitura terminar; e os
    /// arquivos do lote têm que estar dentro do que o usuário pode.
    /// </summary>
    private async Task<bool> PodeImprimirAsync(IReadOnlyList<DocumentItem>? lote = null)
    {
        if (!LicencaPermiteImprimir()) return false;

        if (!_analise.IsCompleted)
        {
            _esperandoAnalise = true;
            SetBusy(_busy, "Esperando a leitura dos arquivos terminar para imprimir...");
            Btn_Print.Content = "Esperando a leitura...";
            try
            {
                // Arquivos que chegam durante a espera entram na leitura seguinte: espera ela também.
                while (!_analise.IsCompleted) await _analise;
            }
            catch
            {
                // A leitura cancelada ou com erro deixa os arquivos como estão; a situação de cada um diz.
            }
            finally
            {
                _esperandoAnalise = false;
                SetBusy(_busy, null);
            }
        }

        return lote is null || PermissaoPermiteImprimir(lote);
    }

    /// <summary>A confirmação conta as folhas de separação que saem em cada impressora e de qual bandeja.</summary>
    private static void AdicionarSeparadora(ConfirmPrintRequest req, IEnumerable<DocumentItem> fila)
    {
        var porImpressora = new Dictionary<string, (int Folhas, string Bandeja)>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var item in fila)
        {
            if (item.Separadora is not { } plano) continue;
            var p = item.Settings;
            // Os trabalhos do arquivo, como o motor os manda: uma linha da divisão, um trecho ou um só.
            var trabalhos = CopyPlanner.IsSplit(p) ? CopyPlanner.Expand(p).Select(j => j.Profile)
                : SegmentPlanner.IsSplit(p) ? SegmentPlanner.Expand(item).Where(j => j.Pages.Count > 0).Select(j => j.Profile)
                : [p];
            // Uma folha por impressora depois dos trabalhos, ou uma a cada cópia dela.
            foreach (var g in trabalhos.Where(t => plano.TemFolha(t.PrinterName))
                         .GroupBy(t => t.PrinterName, StringComparer.CurrentCultureIgnoreCase))
            {
                var folhas = plano.Quando == SeparatorWhen.BetweenCopies ? g.Max(t => Math.Max(1, t.Copies)) : 1;
                var antes = porImpressora.GetValueOrDefault(g.Key);
                porImpressora[g.Key] = (antes.Folhas + folhas, plano.BandejaDe(g.Key));
            }
        }
        if (porImpressora.Count == 0) return;

        req.Rows.Add(("Folhas de separação", porImpressora.Values.Sum(v => v.Folhas).ToString()));
        foreach (var (impressora, (folhas, bandeja)) in porImpressora)
            req.Details.Add($"Folha de separação · {impressora}: {folhas} folha(s), " +
                (bandeja.Length > 0 ? "bandeja " + bandeja : "bandeja automática"));
        req.Warnings.Add("Confira se o papel da folha de separação está carregado na bandeja de cada impressora.");
    }

    // -------------------------------------------------
    // A fila
    // -------------------------------------------------

    /// <summary>
    /// Manda os lotes da fila, um depois do outro, até ela esvaziar: mostra o andamento, guarda cada
    /// lote no relatório, tira a ordem de produção e devolve a configuração dos pedidos avulsos.
    /// Com a fila vazia, saem as partes que esperavam por ela.
    /// </summary>
    private async Task RodarFilaAsync()
    {
        SetBusy(true, "Imprimindo...");
        _cts = new CancellationTokenSource();
        var engine = new PrintEngine(_renderer, BuildCoverBuilder(), _rastro) { FaceParaCima = _settings.ImpressorasFaceParaCima ?? [] };
        int saiu = 0, comErro = 0;
        string? avisoDaOrdem = null;
        try
        {
            while (_fila.Proximo() is { } lote)
            {
                await PrepararAndamentoAsync(lote);
                var progresso = new Progress<PrintProgress>(p => MostrarProgresso(p,
                    _fila.ArquivosEsperando > 0 ? $"   ·   {_fila.ArquivosEsperando} arquivo(s) esperando a vez" : ""));
                var feitos = await engine.PrintAsync(lote, progresso, Desistiu, _cts.Token);

                RegistrarLote(lote, feitos);
                // Depois do relatório, que conta esta vez a partir do número de antes.
                foreach (var r in feitos.Where(r => r.Success))
                {
                    r.Item.PrintCount++;
                    r.Item.PrintedAt = DateTime.Now;
                }
                saiu += feitos.Count(r => r.Success);
                comErro += feitos.Count(r => !r.Success);
                avisoDaOrdem = await ImprimirOrdensAsync(feitos) ?? avisoDaOrdem;

                _fila.Concluir(lote);
                VoltarAvulsos();
                // Fechando o programa: o que ainda esperava a vez não sai mais.
                if (_cts.IsCancellationRequested) _fila.Esvaziar();
            }
        }
        finally
        {
            // Um erro no meio não deixa arquivo preso na fila nem com a configuração da parte.
            _fila.Limpar();
            VoltarAvulsos();
            Bar_Progress.Value = 0;
            SetBusy(false, (comErro == 0
                    ? $"Impressão terminada: {saiu} arquivo(s) enviados para a impressora."
                    : $"Impressão terminada: {saiu} arquivo(s) enviados, {comErro} com erro. Confira a coluna Situação.")
                + (avisoDaOrdem is null ? "" : "  ·  " + avisoDaOrdem));
            LimparCancelamentos();
            UpdateTotals();
        }

        // As partes que esperavam a fila terminar saem agora, uma por arquivo; as outras esperam a próxima volta.
        var agora = _partesEsperando.GroupBy(p => p.Item).Select(g => g.First()).ToList();
        foreach (var p in agora) _partesEsperando.Remove(p);
        Soltar(agora);
    }

    /// <summary>
    /// A ordem de produção do que o lote imprimiu, quando ela está ligada: uma por arquivo ou uma por
    /// pedido, com o que saiu e o que não saiu. Devolve o motivo de uma ordem que não saiu.
    /// </summary>
    private async Task<string?> ImprimirOrdensAsync(List<DocumentResult> feitos)
    {
        if (!_settings.PrintOrderReceipt || feitos.Count == 0) return null;
        var receitas = feitos.Select(r => BuildReceiptItem(r.Item) with { Sheets = r.SheetsPrinted, Ok = r.Success, Error = r.Error }).ToList();
        var catalogo = CatalogoDeProducao();
        var usuario = _usuarios.CurrentName;
        var folhas = _settings.OrderReceiptMode == OrderReceiptMode.PorArquivo
            ? receitas.Select(r => ReceiptPlanner.PorArquivo(r, catalogo, usuario, false, _settings.ReceiptHiddenFields)).ToList()
            : ReceiptPlanner.PorPedido(receitas, catalogo, usuario, false, _settings.ReceiptHiddenFields);
        var impressora = new ReceiptPrinter(BuildCoverBuilder());
        var erros = await Task.Run(() => folhas.Select(impressora.Print).ToList());
        return erros.FirstOrDefault(e => e is not null);
    }

    // -------------------------------------------------
    // Imprimir uma parte (capa, miolo, páginas escolhidas)
    // -------------------------------------------------

    /// <summary>
    /// Depois da confirmação, cada arquivo vira o pedido da parte. O arquivo que já está na fila não
    /// troca de configuração no meio: a parte dele espera a fila terminar.
    /// </summary>
    private void Despachar(List<DocumentItem> escolhidos, int totalDeAlvos, int semLeitura, string oQue,
        Func<DocumentItem, PedidoDeParte> pedidoDe, Func<List<DocumentItem>, bool> confirmar)
    {
        if (!confirmar(escolhidos)) return;

        var pedidos = escolhidos.Select(pedidoDe).ToList();
        var esperam = pedidos.Where(p => EmImpressao(p.Item)).ToList();
        _partesEsperando.AddRange(esperam);
        Soltar(pedidos.Where(p => !EmImpressao(p.Item)).ToList());

        var recado = new List<string>();
        if (esperam.Count > 0) recado.Add($"{esperam.Count} arquivo(s) já estavam na fila: {oQue} deles sai quando a fila terminar");
        if (totalDeAlvos > escolhidos.Count) recado.Add($"{totalDeAlvos - escolhidos.Count} arquivo(s) ficaram de fora: não têm essa parte");
        if (semLeitura > 0) recado.Add($"{semLeitura} arquivo(s) ainda sem leitura ficaram de fora");
        if (recado.Count > 0) Lbl_Progress.Text = string.Join(". ", recado) + ".";
        UpdateTotals();
    }

    /// <summary>
    /// Põe os pedidos na fila com a configuração da parte no lugar da do arquivo, que fica guardada
    /// até a parte sair. O que a fila não aceitar volta na hora.
    /// </summary>
    private void Soltar(List<PedidoDeParte> pedidos)
    {
        if (pedidos.Count == 0) return;
        foreach (var p in pedidos)
        {
            var item = p.Item;
            _avulsoDeAntes[item] = new ConfiguracaoGuardada(item.Settings, item.DriverSettings, item.DriverSettingsPrinter, item.DriverSummary);
            if (item.Separadora is { } folha) _folhaAvulsa[item] = folha;
            _avulsoImpresso[item] = RecadoDoAvulso(p);

            var perfil = item.Settings.Clone();
            perfil.CopyTargets = null;
            perfil.Montagem = null;
            perfil.PageRange = "";
            perfil.Parity = PageParity.All;
            perfil.PaperSource = "";
            perfil.Copies = p.Copies;
            perfil.Segments = p.Trechos;
            item.Separadora = p.Folha;
            item.Settings = perfil;
        }
        _ = RunPrintAsync(pedidos.Select(p => p.Item).ToList());
        VoltarAvulsos();
    }

    /// <summary>
    /// Os arquivos de pedido avulso que já não estão na fila voltam à configuração deles; o que saiu
    /// fica com o aviso de onde a parte foi impressa.
    /// </summary>
    private void VoltarAvulsos()
    {
        foreach (var item in _avulsoDeAntes.Keys.Where(i => !EmImpressao(i)).ToList())
        {
            var antes = _avulsoDeAntes[item];
            _avulsoDeAntes.Remove(item);
            item.Settings = antes.Perfil;
            item.SetDriverSettings(antes.Driver, antes.DriverImpressora, antes.DriverResumo ?? "");
            item.Separadora = _folhaAvulsa.Remove(item, out var folha) ? folha : null;
            if (_avulsoImpresso.Remove(item, out var recado) && item.Status == ItemStatus.Printed)
                item.Message = recado;
        }
    }

    /// <summary>O pedido da parte de um arquivo, como a janela da parte o deixou.</summary>
    private static PedidoDeParte PedidoDe(DocumentItem item, PartPrintWindow dlg) =>
        new(item, dlg.NomeDaParteDe(item), dlg.Copies, dlg.TrechosDe(item), Folha: dlg.Folha);

    /// <summary>As contas da janela da parte, para a confirmação.</summary>
    private List<(string Label, string Value)> LinhasDe(PartPrintWindow dlg)
    {
        var linhas = new List<(string Label, string Value)>
        {
            ("Páginas", dlg.PaginasPrevistas.ToString()),
            ("Folhas", dlg.FolhasPrevistas.ToString()),
        };
        if (dlg.FolhasDeSeparacaoPrevistas > 0) linhas.Add(("Folhas de separação", dlg.FolhasDeSeparacaoPrevistas.ToString()));
        if (_usuarios.Rights.SeeCost) linhas.Add(("Custo estimado", Moeda.Formatar(dlg.CustoPrevisto)));
        return linhas;
    }

    /// <summary>Cada arquivo com as páginas da parte e a impressora de cada pedaço.</summary>
    private static List<string> DetalhesDe(PartPrintWindow dlg) =>
        dlg.Escolhidos()
            .Select(i => i.FileName + ":  " + string.Join("  ·  ", dlg.TrechosDe(i).Select(t =>
                $"{t.Name} → {t.PrinterName}" + (t.DriverServePara(t.PrinterName) ? " (driver)" : ""))))
            .ToList();

    /// <summary>A confirmação da parte: as contas da janela, os arquivos e quem espera a fila.</summary>
    private bool ConfirmarParteNaFila(List<DocumentItem> itens, string oQue, List<(string Label, string Value)> linhas, List<string> detalhes)
    {
        var req = new ConfirmPrintRequest
        {
            Headline = itens.Count == 1 ? $"Imprimir {oQue} deste arquivo?" : $"Imprimir {oQue} dos {itens.Count} arquivos?",
            Acknowledgement = "Confirmo que conferi as páginas e as impressoras desta impressão.",
        };
        req.Rows.AddRange(linhas);
        req.Details.AddRange(detalhes);
        var naFila = itens.Count(EmImpressao);
        if (naFila > 0)
            req.Warnings.Add(naFila == 1
                ? "1 arquivo já está na fila: a parte dele sai quando a fila terminar."
                : $"{naFila} arquivos já estão na fila: a parte deles sai quando a fila terminar.");
        return ConfirmPrintDialog.Confirm(this, req);
    }

    /// <summary>Um trabalho da divisão como um arquivo só, para contar as folhas dele.</summary>
    private static DocumentItem ParteDoSegmento(DocumentItem item, SegmentJob j) =>
        new(item.FilePath, j.Profile) { Pages = item.Pages };

    /// <summary>
    /// Abre a janela de capa e miolo para os arquivos do menu e grava nos escolhidos os trechos dela:
    /// a impressão sai depois, pelo Imprimir.
    /// </summary>
    private void ConfigurarCapaEMiolo(object sender)
    {
        var alvos = AlvosDoMenu(sender);
        var editaveis = alvos.Where(i => !EmImpressao(i)).ToList();
        if (editaveis.Count == 0)
        {
            if (alvos.Count > 0)
                Aviso.Show(this, "Esses arquivos já estão na fila de impressão. Espere eles saírem para separar capa e miolo.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var atual = editaveis[0].Separadora;
        var dlg = new CoverBodyWindow(
            editaveis,
            ConfiguracaoReal(editaveis[0]),
            _settings.CostTable,
            _usuarios.Rights.SeeCost,
            _usuarios.Rights,
            _settings.SplitColorPrinter,
            _settings.SplitMonoPrinter,
            editaveis.Max(i => ConfiguracaoReal(i).Copies),
            editaveis.All(i => ReferenceEquals(i.Separadora, atual)) ? atual : null,
            _ultimaSeparadora)
        {
            Owner = this,
        };
        if (dlg.ShowDialog() != true) return;

        var escolhidos = dlg.Escolhidos();
        _settings.SplitColorPrinter = dlg.PrinterCapa;
        _settings.SplitMonoPrinter = dlg.PrinterMiolo;
        if (dlg.Folha is not null)
        {
            _ultimaSeparadora = dlg.Folha;
            GuardarBandejasDaSeparadora();
        }

        MarcarMexidos(escolhidos);
        foreach (var item in escolhidos)
        {
            item.Settings.CopyTargets = null;
            item.Settings.Montagem = null;
            item.Settings.Segments = dlg.Trechos.Select(t => t.Clone()).ToList();
            item.Settings.Copies = dlg.Copies;
            item.Settings.AppliedPreset = "";
            item.Separadora = dlg.Folha;
            // Cada trecho diz a sua impressora.
            item.Resolver(Pendencia.Impressora);
            Reestimar(item);
        }

        Lbl_Progress.Text = (escolhidos.Count == 1
                ? "Capa e miolo configurados. Saem na próxima impressão deste arquivo."
                : $"Capa e miolo configurados em {escolhidos.Count} arquivos. Saem na próxima impressão deles.")
            + (editaveis.Count > escolhidos.Count ? $" {editaveis.Count - escolhidos.Count} arquivo(s) curtos demais ficaram de fora." : "");
        LoadPanel(SelectedItems());
        UpdateTotals();
    }

    /// <summary>As bandejas lembradas das folhas de separação moram nas configurações: grava.</summary>
    private void GuardarBandejasDaSeparadora()
    {
        _settings.BandejasDaSeparadora = SeparatorWindow.Memoria;
        try { SettingsStore.Save(_settings); } catch { }
    }

    /// <summary>Um pincel de uma cor só, congelado para ser usado em qualquer lugar.</summary>
    private static SolidColorBrush Congelado(Color cor)
    {
        var pincel = new SolidColorBrush(cor);
        pincel.Freeze();
        return pincel;
    }

    // -------------------------------------------------
    // O menu do pedido
    // -------------------------------------------------

    /// <summary>A folha de separação do pedido: vale para os arquivos dele que não estão na fila.</summary>
    private void PrintSeparator_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupOf(sender);
        if (group is null) return;
        var doPedido = ItemsOf(group);
        var itens = doPedido.Where(i => !EmImpressao(i)).ToList();
        if (itens.Count == 0)
        {
            if (doPedido.Count > 0)
                Aviso.Show(this, "Os arquivos deste pedido já estão na fila de impressão. Espere eles saírem para mudar a folha de separação.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // O pedido que já tem uma folha só abre com ela; senão, com a última usada.
        var atual = itens[0].Separadora;
        var mesma = atual is not null && itens.All(i => ReferenceEquals(i.Separadora, atual));
        var janela = new SeparatorWindow(itens, mesma ? atual : _ultimaSeparadora, mesma, mesma) { Owner = this };
        if (janela.ShowDialog() != true) return;

        var plano = janela.Tirar ? null : janela.Plano;
        if (plano is not null)
        {
            _ultimaSeparadora = plano;
            GuardarBandejasDaSeparadora();
        }
        foreach (var item in itens) item.Separadora = plano;
        MarcarMexidos(itens);
        Lbl_Progress.Text = plano is null
            ? "Folha de separação tirada deste pedido."
            : "Folha de separação configurada neste pedido. Ela sai na próxima impressão.";
        LoadPanel(SelectedItems());
        UpdateTotals();
    }

    /// <summary>Abre a ficha do cliente, o arquivo que veio com o pedido.</summary>
    private void ViewSheet_Click(object sender, RoutedEventArgs e)
    {
        var ficha = GroupOf(sender)?.Sheet;
        if (ficha is null) return;
        try
        {
            Process.Start(new ProcessStartInfo(ficha.SourcePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Aviso.Show(this, "Não consegui abrir a ficha do cliente:\n\n" + ex.Message, TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SalvarPastaNoDisco_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupOf(sender);
        if (group is not null) SalvarPastaNoDisco(group);
    }

    // -------------------------------------------------
    // A ordem de produção
    // -------------------------------------------------

    /// <summary>O arquivo como a ordem de produção o vê: o pedido, a configuração e a escolha de produção.</summary>
    private static ReceiptItem BuildReceiptItem(DocumentItem item) => new()
    {
        FileName = item.FileName,
        Sheets = item.SheetsEstimated,
        Copies = item.Settings.Copies,
        PrinterName = ImpressoraDaOrdem(item),
        Printers = CopyPlanner.PrintersOf(item),
        PaperName = item.Group?.Sheet?.PaperName,
        Facets = SettingsFacets.Of(item).ToList(),
        OrderNumber = item.OrderNumber ?? item.Group?.Number,
        CustomerName = item.CustomerName ?? item.Group?.Client,
        GroupTitle = item.Group?.Title,
        GroupKey = item.Group,
        Choice = item.Production ?? item.Group?.Production,
        Notes = item.Group?.Notes ?? [],
    };

    /// <summary>Só o que a ficha do pedido pede (as observações), para o palpite do material e do acabamento.</summary>
    private static ReceiptItem FichaComoReceita(OrderGroup group) => new()
    {
        OrderNumber = group.Number,
        CustomerName = group.Client,
        GroupTitle = group.Title,
        GroupKey = group,
        Notes = group.Notes,
    };
}
