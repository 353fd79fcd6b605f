using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.Windows;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Models;
using QuaroVio.Core.Pdf;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

public partial class MainWindow
{
    /// <summary>
    /// Abre a janela para dividir as copias dos arquivos entre varias impressoras.
    /// </summary>
    private void AbrirMultiplas(List<DocumentItem> alvos, DocumentItem clicado)
    {
        if (alvos.Count == 0)
        {
            return;
        }

        // Arquivo que ja esta imprimindo nao muda de dono no meio do caminho. Espera ele
        // sair para poder dividir.
        var editaveis = alvos.Where(i => !EmImpressao(i)).ToList();
        if (editaveis.Count == 0)
        {
            Aviso.Show(this, "Esses arquivos já estão na fila de impressão. Espere eles saírem para dividir as cópias.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // O item que o usuario clicou fica em primeiro lugar na lista.
        if (clicado != null && editaveis.Remove(clicado))
        {
            editaveis.Insert(0, clicado);
        }
        alvos = editaveis;

        // So entram as impressoras que o usuario pode usar.
        var printers = PrinterCatalog.ListPrinterNames()
            .Where(_usuarios.Rights.AllowsPrinter)
            .ToList();
        // Counted after the rights filter, so a machine with many printers still gets this message
        // when the user may use fewer than two of them.
        if (printers.Count < 2)
        {
            Aviso.Show(this, "Para dividir as cópias são precisas pelo menos duas impressoras instaladas neste computador.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A janela comeca com a separadora dos arquivos, se todos usam a mesma.
        var atual = alvos[0].Separadora;
        // ReferenceEquals, not value equality: the window only starts with a separator when every
        // file points at the very same object; otherwise it gets null and falls back to the
        // session default passed next to it.
        bool todosIguais = atual != null && alvos.All(i => ReferenceEquals(i.Separadora, atual));

        var janela = new MultiplasImpressorasWindow(
            alvos, printers, _usuarios.Rights, todosIguais ? atual : null, _ultimaSeparadora)
        {
            Owner = this,
        };
        if (janela.ShowDialog() != true)
        {
            return; // Fechou do "X": nao mudou nada.
        }

        // Runs before either branch, so the files are marked as touched even when the user only
        // confirms "do not split".
        MarcarMexidos(alvos);

        if (janela.NaoDividir)
        {
            // Voltou atras: todo mundo de novo numa impressora so.
            foreach (var item in alvos)
            {
                item.Settings.CopyTargets = null;
                item.Settings.AppliedPreset = "";
                Reestimar(item);
            }
            Lbl_Progress.Text = alvos.Count == 1
                ? "As cópias voltaram para uma impressora só."
                : $"As cópias dos {alvos.Count} arquivos voltaram para uma impressora só.";
        }
        else
        {
            // Only the useful rows count for resolving side and colour; with no model the list is
            // empty and ResolverPelaJanela returns without resolving anything.
            var uteis = janela.Modelo?.Where(CopyPlanner.Util).ToList() ?? [];
            foreach (var item in alvos)
            {
                ResolverPelaJanela(item, uteis);
                var linhas = janela.LinhasPara(item);
                // Split copies do not live alongside segments or an assembly plan: both are
                // cleared before the new rows are set, and Sync runs last so it sees the final
                // CopyTargets.
                item.Settings.Segments = null;
                item.Settings.Montagem = null;
                item.Settings.AppliedPreset = "";
                item.Settings.CopyTargets = linhas;
                CopyPlanner.Sync(item.Settings);

                Reestimar(item);
            }

            // Counts the same useful rows used above, so the message matches what was applied; it
            // reads zero when the window has no model.
            int numUteis = janela.Modelo?.Count(CopyPlanner.Util) ?? 0;
            Lbl_Progress.Text = alvos.Count == 1
                ? $"Cópias divididas entre {numUteis} impressoras."
                : $"Cópias de {alvos.Count} arquivos divididas entre {numUteis} impressoras, na mesma proporção.";
        }

        // A null separator chosen in the window is still applied to every file, but only a
        // non-null one replaces the session default and saves the trays.
        if (janela.SeparadoraMexida)
        {
            var sep = janela.Separadora;
            if (sep is not null)
            {
                // Guarda a escolha do usuario no padrao da sessao.
                _ultimaSeparadora = sep;
                GuardarBandejasDaSeparadora();
            }
            foreach (var item in alvos)
            {
                item.Separadora = sep;
            }
        }

        // Regenera os cartoes para o painel da direita refletir as novas impressoras.
        LoadPanel(SelectedItems().ToList());
        UpdateTotals();
    }

    /// <summary>
    /// Quando todas as linhas uteis da janela concordam no lado ou na cor, isso passa a
    /// valer para o arquivo e a pendencia correspondente sai.
    /// </summary>
    private static void ResolverPelaJanela(DocumentItem item, List<CopyTarget> uteis)
    {
        if (uteis.Count == 0)
        {
            return;
        }

        // The check covers every enum value the pending question accepts; if any row holds another
        // value the side stays pending. When all rows agree the file takes that side, and with
        // mixed sides the question is still resolved but the file keeps its own value.
        if (uteis.All(t => t.Duplex is Duplex.Default or Duplex.Simplex or Duplex.Vertical or Duplex.Horizontal))
        {
            var lados = uteis.Select(t => t.Duplex!.Value).Distinct().ToList();
            if (lados.Count == 1)
            {
                item.Settings.Duplex = lados[0];
            }
            item.Resolver(Pendencia.Lado);
        }

        if (uteis.All(t => t.ColorMode is ColorMode.Grayscale or ColorMode.Color))
        {
            var cores = uteis.Select(t => t.ColorMode!.Value).Distinct().ToList();
            if (cores.Count == 1)
            {
                item.Settings.ColorMode = cores[0];
            }
            item.Resolver(Pendencia.Cor);
        }

        // Impressora sempre sai da pergunta: cada linha ja diz a sua.
        item.Resolver(Pendencia.Impressora);
    }

    /// <summary>
    /// Re-estimate first, then raise the change, so listeners read the new estimate and not the old
    /// one.
    /// </summary>
    private void Reestimar(DocumentItem item)
    {
        _preparer.Reestimate(item);
        item.RaiseSettingsChanged();
    }

    /// <summary>
    /// Abre a janela de copias em varias impressoras fora da pilha atual e depois
    /// remonta a parte do painel que trata da divisao.
    /// </summary>
    private void LigarCopiasPelaJanela()
    {
        // Sai da pilha atual antes de abrir a janela.
        Dispatcher.InvokeAsync(() =>
        {
            // Runs at Background priority after the current handler unwinds, so the modal dialog
            // does not open inside the event that triggered it; the split UI is rebuilt afterwards
            // whether or not the user confirmed.
            AbrirMultiplas(EditaveisDaSelecao(), AncoraDaDivisao());
            MontarDivisaoUI();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void CtxOrganizador_Click(object sender, RoutedEventArgs e)
    {
        _ = OrganizarImpressaoAsync(AlvosDoMenu(sender));
    }

    /// <summary>
    /// Abre a janela do organizador de impressao. "Tirar" volta os arquivos a imprimir
    /// todas as paginas; senao os passos escolhidos sao gravados em cada arquivo.
    /// </summary>
    private async Task OrganizarImpressaoAsync(List<DocumentItem> alvos)
    {
        if (alvos.Count == 0)
        {
            return;
        }

        alvos = alvos.Where(i => !EmImpressao(i)).ToList();
        if (alvos.Count == 0)
        {
            Aviso.Show(this, "Esses arquivos já estão na fila de impressão. Espere eles saírem para organizar a impressão.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!await PodeImprimirAsync(alvos))
        {
            return;
        }

        // Files whose page count is still zero or less have not been read yet; they are set aside
        // here and only reported in the message at the end.
        var semLeitura = alvos.Where(i => i.PageCount <= 0).ToList();
        alvos = alvos.Where(i => i.PageCount > 0).ToList();
        if (alvos.Count == 0)
        {
            Aviso.Show(this, "O programa ainda não terminou de ler esses arquivos.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog starts from the highest copy count among the files, for example files asking
        // for 2, 5 and 1 copies open it at 5.
        var copias = alvos.Max(i => ConfiguracaoReal(i).Copies);

        var dlg = new OrganizadorWindow(
            alvos,
            ConfiguracaoReal(alvos[0]),
            _settings.CostTable,
            _usuarios.Rights.SeeCost,
            _usuarios.Rights,
            _settings.SplitColorPrinter,
            copias,
            _preview,
            _settings.ImpressorasFaceParaCima)
        {
            Owner = this,
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var faceCima = dlg.FaceParaCima.ToList();
        // Compared as case-insensitive sets, so a different order or different letter case alone
        // does not trigger a save.
        var antesDeAbrir = new HashSet<string>(_settings.ImpressorasFaceParaCima ?? [], StringComparer.CurrentCultureIgnoreCase);
        if (!new HashSet<string>(faceCima, StringComparer.CurrentCultureIgnoreCase).SetEquals(antesDeAbrir))
        {
            _settings.ImpressorasFaceParaCima = faceCima;
            // A failed save is swallowed: the new list stays in memory for this session and the
            // rest of the flow goes on.
            try { SettingsStore.Save(_settings); } catch { }
        }

        MarcarMexidos(alvos);

        if (dlg.Tirar)
        {
            // Volta a imprimir o arquivo inteiro, do jeito que era antes do organizador.
            foreach (var item in alvos.Where(i => i.Settings.Montagem is { Count: > 0 }))
            {
                item.Settings.Montagem = null;
                Reestimar(item);
            }
            Lbl_Progress.Text = "Organizador de impressão removido: o arquivo volta a imprimir todas as páginas.";
        }
        else
        {
            // Only the files chosen in the dialog get the plan, which may be fewer than the
            // targets passed in.
            var escolhidos = dlg.Escolhidos();

            foreach (var item in escolhidos)
            {
                AplicarOrganizador(item, dlg);
            }

            Lbl_Progress.Text = escolhidos.Count == 1
                ? "Organizador de impressão configurado. Ele vale na próxima impressão deste arquivo."
                : $"Organizador de impressão configurado em {escolhidos.Count} arquivos. Vale na próxima impressão deles.";
            if (semLeitura.Count > 0)
            {
                Lbl_Progress.Text += $" {semLeitura.Count} arquivo(s) ainda sem leitura ficaram de fora.";
            }
        }

        LoadPanel(SelectedItems().ToList());
        UpdateTotals();
        RefreshPreview();
    }

    private void OrganizadorDaLinha_Click(object sender, RoutedEventArgs e)
    {
        // O botao da linha vale para a selecao inteira se a linha fizer parte dela.
        var alvo = (sender as FrameworkContentElement)?.DataContext as DocumentItem
            ?? (sender as FrameworkElement)?.DataContext as DocumentItem;
        if (alvo is null)
        {
            return;
        }
        var selecao = SelectedItems();
        var alvos = selecao.Contains(alvo) ? selecao.ToList() : [alvo];
        _ = OrganizarImpressaoAsync(alvos);
    }

    /// <summary>
    /// Grava no arquivo os passos da montagem e a impressora, a cor, o lado e as copias
    /// escolhidos no organizador.
    /// </summary>
    private void AplicarOrganizador(DocumentItem item, OrganizadorWindow dlg)
    {
        var profile = item.Settings;

        // O organizador e a propria distribuicao de papel: nao entra junto com copias
        // dividida entre varias maquinas nem com intervalo de paginas.
        profile.CopyTargets = null;
        profile.Segments = null;
        profile.PageRange = "";
        profile.Parity = PageParity.All;
        profile.AppliedPreset = "";

        profile.Montagem = dlg.PassosDe(item);
        profile.PrinterName = dlg.Printer;
        profile.ColorMode = dlg.Cor;
        profile.Duplex = dlg.Side;
        // Never less than one copy, even if the dialog returns zero or a negative number.
        profile.Copies = Math.Max(1, dlg.Copies);
        profile.PaperSource = "";
        var driver = dlg.DriverSettings;
        // New driver settings are stored only when both the bytes and the printer name are
        // present; otherwise old settings are dropped when they belonged to a printer other than
        // the one now chosen.
        if (driver is { Length: > 0 } && !string.IsNullOrWhiteSpace(dlg.DriverPrinter))
        {
            item.SetDriverSettings(dlg.DriverSettings, dlg.DriverPrinter, dlg.DriverSummary ?? "");
        }
        else if (item.HasDriverSettings && !string.Equals(item.DriverSettingsPrinter, dlg.Printer, StringComparison.CurrentCultureIgnoreCase))
        {
            item.ClearDriverSettings();
        }

        item.Resolver(Pendencia.Montagem);
        Reestimar(item);
    }

    /// <summary>
    /// Tira a montagem do organizador dos arquivos prontos do lote.
    /// </summary>
    private void EsquecerOrganizador(IEnumerable<DocumentItem> lote)
    {
        foreach (var item in lote)
        {
            // Only ready files with a non-empty plan are changed; everything else in the batch is
            // skipped.
            if (item.Status != ItemStatus.Ready || item.Settings.Montagem is not { Count: > 0 })
            {
                continue;
            }
            item.Settings.Montagem = null;
            Reestimar(item);
        }
    }

    /// <summary>
    /// A janela de confirmacao diz o que a montagem pede de papel: quantas folhas ja
    /// impressas vao ser puxadas e de qual gaveta, com o aviso para conferir o papel
    /// carregado.
    /// </summary>
    private void AdicionarMontagem(ConfirmPrintRequest req, List<DocumentItem> fila)
    {
        var comMontagem = fila
            .Where(i => MontagemPlanner.Ligada(i.Settings))
            .ToList();
        if (comMontagem.Count == 0)
        {
            return;
        }

        int extras = 0;
        var bandejas = new List<string>();
        foreach (var item in comMontagem)
        {
            var duplexAtivo = PrintEngine.IsDuplexActive(item.Settings);
            // Pulled sheets are counted per copy: 3 pulls with 4 copies adds 12; copies of zero or
            // less count as one.
            extras += MontagemPlanner.Contar(item.Settings, item.PageCount, duplexAtivo).Puxadas
                * Math.Max(1, item.Settings.Copies);

            foreach (var bandeja in MontagemPlanner.BandejasUsadas(item.Settings))
            {
                // The tray list keeps its first-seen order and drops names that differ only in
                // letter case.
                if (!bandejas.Contains(bandeja, StringComparer.CurrentCultureIgnoreCase))
                {
                    bandejas.Add(bandeja);
                }
            }
        }

        if (extras == 0)
        {
            return; // Nenhuma folha puxada: nada a avisar.
        }

        req.Rows.Add(("Folhas já impressas", $"{extras}   (a máquina só puxa, sem imprimir)"));
        req.Warnings.Add(
            (comMontagem.Count == 1 ? "1 arquivo leva folha já impressa. " : $"{comMontagem.Count} arquivos levam folha já impressa. ") +
            $"Vão ser puxadas {extras} folha(s) de: {string.Join(", ", bandejas)}. " +
            "Confira se o papel certo está carregado nessas gavetas: o que sair fora de ordem imprime em cima de material que já estava pronto.");

        // Details list every step of only the first four files, to keep the confirmation short.
        foreach (var item in comMontagem.Take(4))
        {
            foreach (var passo in item.Settings.Montagem!)
            {
                req.Details.Add(item.FileName + " · " + passo.Descrever());
            }
        }
    }

    private void CopiasMais_Click(object sender, RoutedEventArgs e)
    {
        MudarCopias(+1);
    }

    private void CopiasMenos_Click(object sender, RoutedEventArgs e)
    {
        MudarCopias(-1);
    }

    /// <summary>
    /// Mexe no numero de copias pelo TextBox do painel, o mesmo campo que o usuario pode
    /// digitar, e passa pelo DocText_Changed como se ele tivesse digitado.
    /// </summary>
    private void MudarCopias(int passo)
    {
        if (_loadingPanel || !Txt_DocCopies.IsEnabled || Txt_DocCopies.IsReadOnly)
        {
            return;
        }

        // An empty, unreadable or non-positive value counts as 1, so pressing minus on "abc"
        // writes "1".
        int atual = int.TryParse(Txt_DocCopies.Text.Trim(), out var lido) && lido > 0
            ? lido
            : 1;
        // Kept between 1 and 9999; at a limit with text already present nothing changes, but an
        // empty box is still filled in.
        var novo = Math.Clamp(atual + passo, 1, 9999);
        if (novo == atual && !string.IsNullOrWhiteSpace(Txt_DocCopies.Text))
        {
            return;
        }

        Txt_DocCopies.Text = novo.ToString();
        // Sent through the same handler as typing, so validation and saving run the same way for
        // both.
        DocText_Changed(Txt_DocCopies, new RoutedEventArgs());
    }

    /// <summary>
    /// O aviso que o pedido deixa na linha do arquivo. Pedido com montagem fala a
    /// impressora dela; os outros juntam as impressoras dos trechos para o usuario
    /// saber para onde cada pedaco foi.
    /// </summary>
    private static string RecadoDoAvulso(PedidoDeParte pedido)
    {
        var impressoras = pedido.Montagem is null
            ? pedido.Trechos.Select(t => t.PrinterName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList()
            : [pedido.Montagem.Impressora];
        var quais = string.Join(" + ", impressoras);

        return pedido.Nome switch
        {
            "Somente a capa" => QuaroVio.Core.Idiomas.Idioma.F("Capa impressa em: {0}", quais),
            "Somente o miolo" => QuaroVio.Core.Idiomas.Idioma.F("Miolo impresso em: {0}", quais),
            _ when pedido.Nome.StartsWith("Páginas ", StringComparison.Ordinal) =>
                QuaroVio.Core.Idiomas.Idioma.F("Páginas {0} impressas em: {1}", pedido.Nome["Páginas ".Length..], quais),
            _ => QuaroVio.Core.Idiomas.Idioma.F("{0} impresso em: {1}", QuaroVio.Core.Idiomas.Idioma.T(pedido.Nome), quais),
        };
    }

    /// <summary>
    /// Quantos pedidos de parte estao esperando.
    /// </summary>
    private int PartesEsperando => _partesEsperando.Count;

    /// <summary>Imprime so a capa.</summary>
    private void CtxOnlyCover_Click(object sender, RoutedEventArgs e)
    {
        _ = ImprimirParteAsync(sender, ParteDoArquivo.Capa);
    }

    /// <summary>Imprime so o miolo.</summary>
    private void CtxOnlyBody_Click(object sender, RoutedEventArgs e)
    {
        _ = ImprimirParteAsync(sender, ParteDoArquivo.Miolo);
    }

    /// <summary>Imprime so as paginas escolhidas.</summary>
    private void CtxChosenPages_Click(object sender, RoutedEventArgs e)
    {
        _ = ImprimirParteAsync(sender, ParteDoArquivo.Escolhida);
    }

    /// <summary>Configura capa e miolo.</summary>
    private void CtxCoverAndBody_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarCapaEMiolo(sender);
    }

    /// <summary>
    /// Os arquivos do menu de contexto: a selecao inteira, na ordem da tela, se o
    /// arquivo clicado fizer parte dela; senao so ele.
    /// </summary>
    private List<DocumentItem> AlvosDoMenu(object sender)
    {
        var alvo = MenuItemTarget(sender);
        if (alvo is null)
        {
            return [];
        }

        var selecao = SelectedItems().ToHashSet();
        if (!selecao.Contains(alvo))
        {
            return [alvo];
        }

        // Kept in on-screen order rather than selection order.
        return VisibleItems().Where(selecao.Contains).ToList();
    }

    private async Task ImprimirParteAsync(object sender, ParteDoArquivo parte)
    {
        var alvos = AlvosDoMenu(sender);
        if (alvos.Count == 0)
        {
            return;
        }

        if (!await PodeImprimirAsync(alvos))
        {
            return;
        }

        var semLeitura = alvos.Where(i => i.PageCount <= 0).ToList();
        alvos = alvos.Where(i => i.PageCount > 0).ToList();
        if (alvos.Count == 0)
        {
            Aviso.Show(this, "O programa ainda não terminou de ler esses arquivos.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Cover defaults to the colour printer and body to the mono printer; chosen pages start
        // with no default.
        var impressoraPadrao = parte switch
        {
            ParteDoArquivo.Capa => _settings.SplitColorPrinter,
            ParteDoArquivo.Miolo => _settings.SplitMonoPrinter,
            _ => null,
        };

        // Quantas vias os arquivos ja pedem.
        var copias = alvos.Max(i => ConfiguracaoReal(i).Copies);

        var dlg = new PartPrintWindow(
            alvos,
            parte,
            ConfiguracaoReal(alvos[0]),
            _settings.CostTable,
            _usuarios.Rights.SeeCost,
            _usuarios.Rights,
            impressoraPadrao,
            copias,
            _preview,
            alvos[0].Separadora ?? _ultimaSeparadora)
        {
            Owner = this,
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var escolhidos = dlg.Escolhidos();
        if (escolhidos.Count == 0)
        {
            return;
        }

        // Lembra a impressora por modo, para a proxima vez o combo ja vir certo.
        switch (parte)
        {
            case ParteDoArquivo.Capa:
                _settings.SplitColorPrinter = dlg.Printer;
                break;
            case ParteDoArquivo.Miolo:
                _settings.SplitMonoPrinter = dlg.Printer;
                break;
        }

        // Com folha de separadora escolhida, as bandejas ficam gravadas.
        if (dlg.Folha is not null)
        {
            GuardarBandejasDaSeparadora();
        }

        var oQue = parte switch
        {
            ParteDoArquivo.Capa => "somente a capa",
            ParteDoArquivo.Miolo => "somente o miolo",
            _ => "as páginas escolhidas",
        };

        Despachar(
            escolhidos,
            alvos.Count,
            semLeitura.Count,
            oQue,
            item => PedidoDe(item, dlg),
            itens => ConfirmarParteNaFila(itens, oQue, LinhasDe(dlg), DetalhesDe(dlg)));
    }
}
