using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuaroVio.Core.Licensing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Reporting;
using QuaroVio.Core.Users;
using QuaroVio.Core.Idiomas;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------ segmentos / divisão

    /// <summary>
    /// Mostra o resumo da divisão no rodapé da aba Impressão e atualiza o selo da aba.
    /// Recalcula do planejador — que é a mesma conta que vai ser mandada pra impressora.
    /// </summary>
    private void AtualizarResumoDivisao()
    {
        var item = AncoraDaDivisao();

        // Com cópias para destinos próprios, quem mostra a conta é a tira dos destinos.
        var alvos = item?.Settings.CopyTargets;
        // Leaves before clearing the strip. The copies strip shares the same area and would
        // otherwise be erased.
        if (alvos != null && alvos.Count > 0)
        {
            AtualizarResumoCopias();
            return;
        }

        Grid_SplitStrip.Children.Clear();
        Lbl_SplitWarn.Visibility = Visibility.Collapsed;

        if (item == null || !SegmentPlanner.IsSplit(item.Settings))
        {
            return; // a tira já está vazia
        }

        // The planner is only run once the file has been read. A PageCount of zero or less means
        // the page count is still unknown.
        if (item.PageCount <= 0)
        {
            Lbl_SplitLast.Text = "";
            Lbl_SplitSummary.Text = "Esperando a leitura do arquivo para contar as páginas...";
            return;
        }

        var jobs = SegmentPlanner.Expand(item);

        // Uma cor por IMPRESSORA e não por trecho: o operador que acabou de configurar que "frente" e "miolo"
        // saem pela mesma impressora tem que conseguir ver isso na conta.
        var corDaImpressora = CoresPorImpressora(item);

        var total = item.PageCount;
        const int maxCelulas = 120; // a tira é larga, mas não infinita
        var celulas = Math.Min(total, maxCelulas);

        // Cor certa por ÁREA do arquivo e não por página distribuída: a tira abaixo mostra só uma amostra
        // das páginas e deixaria a faixa mentindo sobre o final.
        var brochas = new System.Windows.Media.Brush[total];
        // Pages beyond PageCount are ignored, and pages that no job claims stay null and are drawn
        // in the gap color. If two jobs claim the same page, the later job decides its color.
        foreach (var job in jobs)
        {
            foreach (var pag in job.Pages)
            {
                if (pag >= total)
                {
                    continue;
                }
                brochas[pag] = corDaImpressora.TryGetValue(job.Profile.PrinterName, out var c) ? c : Brushes.Gray;
            }
        }
        var lacuna = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#E5E7EB")!;

        for (var i = 0; i < celulas; i++)
        {
            // The sample index runs from 0 up to total-1 and never reaches total. With 300 pages
            // and 120 cells, cell 119 maps to page 119*300/120 = 297, so brochas[pag] never goes
            // out of range.
            var pag = (int)((long)i * total / celulas); // em long para a multiplicação não estourar o int
            Grid_SplitStrip.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Fill = brochas[pag] ?? lacuna,
                Margin = new Thickness(0, 0, celulas <= 60 ? 1 : 0, 0),
                ToolTip = $"pág. {pag + 1}",
            });
        }
        Lbl_SplitLast.Text = $"pág. {total}";

        // A conta aqui é EXATAMENTE a que vai para a impressora, copia por copia.
        var copias = Math.Max(1, item.Settings.Copies);
        var conta = jobs
            .Where(j => j.Pages.Count > 0)
            .GroupBy(j => j.Profile.PrinterName, StringComparer.CurrentCultureIgnoreCase)
            .Select(g =>
            {
                var paginas = g.Sum(j => j.Pages.Count);
                // In duplex a sheet takes two pages, so each job rounds up: 5 pages give (5+1)/2 =
                // 3 sheets. The count is per job before summing, so two 5-page segments on the
                // same printer give 6 sheets, not 5. The total is then multiplied by the copies,
                // which count as at least 1.
                var folhas = g.Sum(j => j.Profile.Duplex is Duplex.Vertical or Duplex.Horizontal ? (j.Pages.Count + 1) / 2 : j.Pages.Count) * copias;
                var trechos = string.Join(" e ", g.Select(j => j.Segment.Name.ToLowerInvariant()));
                var porDriver = g.Any(j => j.Segment.DriverServePara(j.Profile.PrinterName)) ? "  ·  driver" : "";
                return $"●  {g.Key}: {paginas} página(s), {folhas} folha(s)  ·  {trechos}{porDriver}";
            })
            .ToList();

        Lbl_SplitSummary.Text = conta.Count == 0
            ? "Nenhum trecho tem página para imprimir."
            : "Vai sair assim:\n" + string.Join("\n", conta) + (copias > 1 ? $"\n(com {copias} cópias)" : "");

        // com um único trecho, as páginas que sobram foram deixadas de fora de propósito
        var ramos = item.Settings.Segments;
        // With exactly one segment, leftover pages are treated as an exclusion the operator asked
        // for, so they get a note in the summary instead of a warning. With two or more segments,
        // they become a warning.
        var resolveu = ramos is { Count: 1 };

        // o que ficou de fora não desaparece quieto: ou é descuido, e o operador precisa saber,
        // ou foi ele mesmo quem mandou ficar de fora — e aí repetir o aviso só faz ele parar de ler os avisos
        var avisos = new List<string>();
        var sobra = SegmentPlanner.Orphans(item);
        if (sobra > 0 && !resolveu)
        {
            avisos.Add($"{sobra} página(s) não estão em nenhum trecho e não vão sair.");
        }
        if (sobra > 0 && resolveu)
        {
            Lbl_SplitSummary.Text += $"\n{sobra} página(s) ficam de fora, como você pediu.";
        }

        foreach (var job in jobs.Where(j => j.Pages.Count == 0))
        {
            avisos.Add($"O trecho \"{job.Segment.Name}\" não tem nenhuma página.");
        }

        if (avisos.Count > 0)
        {
            Lbl_SplitWarn.Text = string.Join("\n", avisos);
            Lbl_SplitWarn.Visibility = Visibility.Visible;
        }

        AtualizarSeloDaAba();
    }

    /// <summary>Conta na confirmação, para cada arquivo dividido, qual trecho vai para qual impressora.</summary>
    private static void AdicionarDivisao(ConfirmPrintRequest req, IEnumerable<DocumentItem> queue)
    {
        // The copies details are added before the split lines, so the confirmation keeps that
        // order.
        AdicionarCopias(req, queue);
        foreach (var item in queue.Where(i => SegmentPlanner.IsSplit(i.Settings)))
        {
            var linhas = SegmentPlanner.Expand(item).Where(j => j.Pages.Count > 0)
                                       .Select(j => $"{j.Segment.Name} ({j.Pages.Count} pág.) → {j.Profile.PrinterName}"
                                                    + (j.Segment.DriverServePara(j.Profile.PrinterName) ? " (driver)" : ""));
            req.Details.Add("Dividido: " + item.FileName + ":  " + string.Join("  ·  ", linhas));
        }
    }

    // ------------------------------------------------------------ troca de idioma

    /// <summary>
    /// Onde a fila é guardada enquanto o programa reinicia no outro idioma.
    /// </summary>
    private static string ArquivoDaTroca =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), TituloBase, "troca-de-idioma.pgtrabalho");

    /// <summary>Desenha o nome do idioma escolhido, em poucas palavras.</summary>
    private void MostrarIdioma()
    {
        Lbl_IdiomaAtual.Text = Idioma.NomeDe(Idioma.Atual);
    }

    /// <summary>
    /// O que a <b>opção</b> gravada diz, e não o que [Idioma.Atual] virou: assim "auto" aparece marcado na lista.
    /// </summary>
    private string EscolhaDeIdioma()
    {
        var marcado = (_settings.Idioma ?? "").Trim().ToLowerInvariant();
        return marcado is "auto" or "pt" or "en" or "es" ? marcado : Idioma.Atual;
    }

    private void Idioma_Click(object sender, MouseButtonEventArgs e)
    {
        var escolhas = new ContextMenu { PlacementTarget = Box_Idioma, Placement = PlacementMode.Bottom, VerticalOffset = 4 };
        var selecionado = EscolhaDeIdioma();
        void AddOpcao(string valor, string rotulo)
        {
            var mi = new MenuItem { Header = rotulo, IsCheckable = true, IsChecked = valor == selecionado };
            mi.Click += (_, _) => TrocarIdioma(valor);
            escolhas.Items.Add(mi);
        }
        AddOpcao("auto", Idioma.T("Automático (idioma do Windows)"));
        escolhas.Items.Add(new Separator());
        AddOpcao("pt", "Português");
        AddOpcao("en", "English");
        AddOpcao("es", "Español");
        escolhas.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Troca o idioma reiniciando o programa em vez de traduzir os textos desenhados: as letras moram
    /// no meio do código, em centenas de frases, e traduzir tudo na corrida entregaria texto em
    /// português no meio de tela em inglês. A fila dos arquivos já lançados é guardada antes — perder
    /// isso perderia o que o operador levou tempo escolhendo.
    /// </summary>
    private void TrocarIdioma(string escolha)
    {
        // The saved choice is compared, not the resolved language, so choosing "auto" while on the
        // language it already resolves to still counts as a change here. That case is caught below
        // without restarting.
        if (escolha == EscolhaDeIdioma())
        {
            return;
        }

        // "auto" e o idioma do Windows podem pedir o mesmo idioma que está aberto agora:
        // aí basta gravar a escolha, sem reiniciar e sem jogar a fila fora.
        if (Idioma.Resolver(escolha) == Idioma.Atual)
        {
            _settings.Idioma = escolha;
            try { SettingsStore.Save(_settings); } catch { /* nao consegui gravar: a escolha vale só nesta sessão */ }
            return;
        }

        // Reiniciar no meio de uma impressão interromperia o serviço. Melhor pedir para esperar um pouco.
        if (_busy)
        {
            Aviso.Show(
                Idioma.T("Há uma impressão em andamento. Troque o idioma quando ela terminar."),
                TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoDaTroca)!);
            // With an empty queue, no file is written, and any old one is deleted. This stops the
            // new process from reopening a stale list.
            if (_items.Count > 0)
            {
                MontarSessao().Save(ArquivoDaTroca);
            }
            else if (File.Exists(ArquivoDaTroca))
            {
                File.Delete(ArquivoDaTroca); // fila vazia: o programa vai reabrir com a mesma tela vazia
            }
        }
        catch (Exception ex)
        {
            var siga = Aviso.Show(
                Idioma.T("Não consegui guardar a lista antes de trocar o idioma:") + "\n\n" + ex.Message + "\n\n"
                + Idioma.T("Trocar mesmo assim? A lista atual vai ser perdida."),
                TituloBase,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (siga != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The choice is saved only after the queue is secured, or after the operator accepts
        // losing it, so the new process starts in the new language.
        _settings.Idioma = escolha;
        try { SettingsStore.Save(_settings); } catch { /* nao consegui gravar: a escolha vale só nesta sessão */ }
        try
        {
            var exe = Environment.ProcessPath ?? "";
            // O "--esperar" faz o programa novo aguardar este terminar antes de mostrar a janela.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"--esperar {Environment.ProcessId}",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            });
        }
        catch (Exception ex)
        {
            Aviso.Show(
                Idioma.T("O idioma foi trocado, mas não consegui abrir o programa de novo. Abra o QuaroVio pelo atalho.")
                + "\n\n" + ex.Message,
                TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
            // It returns without closing. The setting is already saved, so the current window
            // stays open in the old language until it is reopened by hand.
            return;
        }
        Close();
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Reabre, já traduzido, a fila que [TrocarIdioma] guardou. O arquivo é apagado mesmo se a abertura falhar:
    /// uma lista antiga seria reencontrada na próxima abertura e duplicaria o serviço.
    /// Um arquivo com mais de dez minutos é velho demais e é descartado sem abrir.
    /// </summary>
    private async System.Threading.Tasks.Task AbrirTrabalhoDaTrocaAsync()
    {
        var caminho = ArquivoDaTroca;
        try
        {
            if (!File.Exists(caminho))
            {
                return;
            }
            // Anything older than ten minutes did not come from a restart that just happened, so
            // it is thrown away without being opened.
            if ((DateTime.Now - File.GetLastWriteTime(caminho)).TotalMinutes > 10)
            {
                File.Delete(caminho);
                return;
            }
        }
        catch
        {
            return;
        }

        try
        {
            await AbrirSessaoAsync(caminho);
        }
        finally
        {
            // This runs whether the opening succeeds or throws, so the same list is never reopened
            // twice.
            try { File.Delete(caminho); } catch { /* deixa: a condição do tempo repete na próxima abertura */ }
        }
    }

    // ------------------------------------------------------------ fila conferida na impressora

    /// <summary>
    /// Liga a conferência da fila: guarda os trabalhos que o spool registrou para cada item e
    /// confere a fila da impressora a cada 15 segundos.
    /// </summary>
    private void IniciarConferenciaDaFila()
    {
        // Calling this twice would attach a second Registrado handler and a second timer, and jobs
        // would be recorded twice.
        if (_conferencia != null)
        {
            return;
        }

        try
        {
            _conferencia = new ConferenciaDaFila();

            // Um item pode gerar vários trabalhos no spool: todos ficam na mesma lista.
            _rastro.Registrado += (item, job) => _trabalhosEnviados.AddOrUpdate(
                item,
                _ => [job],
                (_, lista) => { lock (lista) { lista.Add(job); } return lista; });

            _timerConferencia = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _timerConferencia.Tick += async (_, _) => await ConferirFilaAsync();
            _timerConferencia.Start();
        }
        catch
        {
            // Sem acesso ao contador de conferência, o carimbo "conferido" simplesmente não é preenchido.
        }
    }

    /// <summary>
    /// Tira e devolve os trabalhos de spool registrados para o item; lista vazia se não houver nenhum.
    /// </summary>
    private List<SpoolJob> TirarTrabalhos(DocumentItem item)
    {
        // TryRemove takes the entry out of the dictionary. Each item's jobs can be taken only
        // once, and later calls return an empty list.
        if (!_trabalhosEnviados.TryRemove(item, out var jobs))
        {
            return [];
        }

        lock (jobs)
        {
            return jobs.ToList();
        }
    }

    /// <summary>
    /// Guarda o que o lote levou no relatorio (impresso, reimpressao, interrompido ou cancelado) e
    /// deixa os trabalhos aceitos pelo spool aguardando a conferência da fila.
    /// </summary>
    private void RegistrarLote(List<DocumentItem> lote,
                               List<DocumentResult> feitos)
    {
        try
        {
            var registros = new List<RegistroDeImpressao>();
            var pendentes = new List<(string Uid, List<SpoolJob> Jobs)>();
            var cobertos = new HashSet<DocumentItem>();

            foreach (var resultado in feitos)
            {
                cobertos.Add(resultado.Item);

                var registro = Registro(resultado.Item, resultado.Success ? null : resultado.Error,
                                        resultado.SheetsPrinted, false, resultado.Inicio);
                var jobs = TirarTrabalhos(resultado.Item);

                if (!resultado.Success)
                {
                    AndamentoDesistiu(resultado.Item, "parou no meio");
                }

                // O que o spool aceitou fica "aguardando" até a conferência da fila confirmar.
                if (resultado.Success && jobs.Count > 0 && _conferencia != null)
                {
                    registro.Confirmacao = "aguardando";
                    pendentes.Add((registro.Uid, jobs));
                }

                registros.Add(registro);
            }

            // O que ficou sem resultado: se foi cancelado, entra no relatório como cancelado.
            foreach (var item in lote.Where(i => !cobertos.Contains(i)))
            {
                // Items with no result are still emptied of their jobs so they don't pile up in
                // the dictionary. Only cancelled items go into the report.
                TirarTrabalhos(item);
                if (item.Status == ItemStatus.Cancelled)
                {
                    AndamentoDesistiu(item, "cancelado");
                    registros.Add(Registro(item, null, 0, true, DateTime.Now));
                }
            }

            if (registros.Count == 0)
            {
                return;
            }

            // Tracking starts only after the records are saved, so every tracked Uid already
            // exists in the report.
            RelatorioDeImpressoes.Guardar(registros);
            foreach (var (uid, jobsDoItem) in pendentes)
            {
                _conferencia.Acompanhar(uid, jobsDoItem);
            }
        }
        catch
        {
            // O relatorio nao pode virar causa de impressao perdida.
        }

        // Runs outside the try and is not awaited. The upload is attempted even when recording
        // fails, and it never holds up the end of the batch.
        _ = EnviarImpressoesAsync();
    }

    /// <summary>
    /// Sobe os registros que ainda não subiram, desde que a licença tenha o segredo para autenticar.
    /// Falha na subida nunca trava quem terminou o serviço.
    /// </summary>
    private async Task EnviarImpressoesAsync()
    {
        try
        {
            var placa = _licenca.State;
            // Without a secret, the upload is skipped and the records stay pending for the next
            // batch.
            if (placa == null || String.IsNullOrEmpty(placa.Secret))
            {
                return; // sem o segredo da licença ainda não da para autenticar; a proxima impressao tenta de novo
            }

            await RelatorioDeImpressoes.EnviarAsync(_licenca.MachineCode, placa.Secret, default);
        }
        catch
        {
            // máquina sem internet ou serviço fora do ar: pendência antiga
            // não pode fechar um serviço concluído.
        }
    }

    private RegistroDeImpressao Registro(DocumentItem item, String erro, Int32 folhas, Boolean cancelado, DateTime quando)
    {
        var ajustes = item.Settings;
        var facetas = SettingsFacets.Of(item).ToDictionary(f => f.Key, f => f.Text);
        String Faceta(String chave) => facetas.TryGetValue(chave, out var texto) ? texto : "";

        // Só conta como vez a impressão que terminou: a interrompida ou cancelada repete o número da anterior.
        var concluido = erro == null && !cancelado;
        // Only a finished print increases the count. An interrupted or cancelled one repeats the
        // previous number, and the value is clamped to at least 1, so the first failure still
        // records "vez" 1 and is not marked as a reprint.
        var vez = item.PrintCount + (concluido ? 1 : 0);
        if (vez < 1)
        {
            vez = 1;
        }

        var (paginas, paginasCor, copias, porTrecho) = PaginasDoTrabalho(item);

        // Color sheets are the printed sheets prorated by the share of color pages, rounded to the
        // nearest whole sheet. With 10 sheets, 3 color pages and 8 pages in all, 10 * 3 / 8 =
        // 3.75, so it gives 4. Zero pages gives zero, which avoids dividing by zero.
        var folhasCor = paginas == 0 ? 0 : (Int32)Math.Round(folhas * (Double)paginasCor / paginas);

        var cor   = porTrecho.Count == 0 ? Faceta("cor")
                    : String.Join(" + ", porTrecho.Select(j => CorTexto(j.Profile.ColorMode)).Distinct());
        var lado  = porTrecho.Count == 0 ? Faceta("verso")
                    : String.Join(" + ", porTrecho.Select(j => DocumentItem.SideText(j.Profile.Duplex)).Distinct());
        var papel = porTrecho.Count == 0 ? ajustes.PaperSize
                    : String.Join(" + ", porTrecho.Select(j => j.Profile.PaperSize).Where(x => !String.IsNullOrWhiteSpace(x)).Distinct());

        var (custo, baseFolhas) = CustoAgora(item); // tabela VIGENTE
        var impressoras = CopyPlanner.PrintersOf(item);

        var detalhes = new List<String[]>();
        void Det(String rotulo, String? valor) { if (!String.IsNullOrWhiteSpace(valor)) detalhes.Add([rotulo, valor]); }

        Det(impressoras.Count > 1 ? "Impressoras" : "Impressora", String.Join(" + ", impressoras));
        Det("Papel", papel);
        Det("Bandeja", Faceta("bandeja"));
        Det("Lado", lado);
        Det("Cor", cor);
        Det("Cópias", copias.ToString(Br));
        Det("Páginas impressas",
            (porTrecho.Count > 0
                ? String.Join(" · ", porTrecho.Select(j => $"{j.Segment.Name.ToLowerInvariant()}: {SegmentPlanner.ToRange(j.Pages)}"))
                : Faceta("paginas")) + (item.PageCount > 0 ? $" (o arquivo tem {item.PageCount})" : ""));
        Det("Ajuste na folha", Faceta("escala"));
        // The per-sheet layout only goes into the details when there is more than one page per
        // sheet or an imposition mode is set.
        if (ajustes.NUp != NUpLayout.One || ajustes.Imposition != ImpositionMode.None)
        {
            Det("Por folha", Faceta("nup"));
        }
        if (!String.IsNullOrWhiteSpace(ajustes.WatermarkText) || ajustes.RotateDegrees != 0 || ajustes.InsertSeparatorSheet || ajustes.ForcePortrait != null)
        {
            Det("Extras", Faceta("extras"));
        }

        Det("Ajustes do driver", item.HasDriverSettings ? SettingsFacets.DriverText(item) : "nenhum");
        Det("Divisão", Divisao(item));

        Det("Predefinição aplicada", ajustes.AppliedPreset);
        if (!String.IsNullOrEmpty(item.RoutedBy))
        {
            Det("Perfil de impressão", $"palavra \"{item.RoutedBy}\"");
        }

        Det("O que a ficha pedia", item.Group?.SettingsLine);
        Det("Acabamento", item.Group?.NotesLine);

        return new RegistroDeImpressao
        {
            Quando      = quando.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            Computador  = Environment.MachineName,
            Usuario     = _usuarios.CurrentName,
            Arquivo     = item.FileName,
            Pasta       = PastaCurta(item),
            Pedido      = item.OrderNumber ?? item.Group?.Number ?? "",
            Cliente     = item.CustomerName ?? item.Group?.Client ?? "",
            Impressora  = String.Join(" + ", impressoras),
            Papel       = String.IsNullOrWhiteSpace(papel) ? "" : String.Join(" + ", papel.Split(" + ").Select(PaperMatch.NomeCurto)),
            Bandeja     = item.CellTray == "—" ? "" : item.CellTray,
            Lado        = lado,
            Cor         = cor,
            Copias      = copias,
            Paginas     = paginas,
            PaginasCor  = paginasCor,
            Folhas      = folhas,
            FolhasCor   = folhasCor,
            // Interrompido cobra só a parte da tabela que chegou a sair em folhas.
            Custo       = cancelado
                ? 0m
                : concluido || baseFolhas <= 0
                    ? custo
                    : Math.Round(custo * Math.Min(folhas, baseFolhas) / baseFolhas, 2),
            Situacao    = cancelado ? "cancelado" : !concluido ? "interrompido"
                : vez > 1 ? "reimpressao" : "impresso",
            Vez         = vez,
            Motivo      = cancelado ? (String.IsNullOrWhiteSpace(_usuarios.CurrentName) ? "cancelado pelo operador" : $"cancelado por {_usuarios.CurrentName}") : (erro ?? ""),
            Detalhes    = detalhes,
        };
    }
}
