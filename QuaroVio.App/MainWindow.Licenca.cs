using Microsoft.Win32;
using System.IO;
using System.ComponentModel;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Licensing;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Users;
using QuaroVio.Core.Idiomas;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>Quantas páginas saem do PDF, quantas delas coloridas e com quantas cópias,
    /// levando em conta a divisão em trechos, o intervalo de páginas e a paridade.</summary>
    private static (int paginas, int paginasColoridas, int copiasTotais, List<SegmentJob> segmentos) PaginasDoTrabalho(DocumentItem item)
    {
        var prof = item.Settings;
        // These are the indices of pages the document marks as coloured. Each planner's page list
        // is tested against this set with Contains.
        var comCor = item.Pages.Where(pg => pg.Color == PageColor.Color).Select(pg => pg.Index).ToHashSet();
        try
        {
            // Dividido em trechos: cada trecho tem o seu perfil e as suas cópias.
            if (SegmentPlanner.IsSplit(prof))
            {
                var jobs = SegmentPlanner.Expand(item).Where(j => j.Pages.Count > 0).ToList();
                // If no segment has any page, the job has zero pages, but copies stays at least 1
                // so callers never multiply by zero or a negative number.
                if (jobs.Count == 0) return (0, 0, Math.Max(1, prof.Copies), jobs);
                var copias = jobs.Select(j => j.Profile.Copies).Distinct().ToList();
                // When every segment shares one copy count, pages are summed plainly and that
                // single count is returned, to be multiplied by the caller.
                if (copias.Count == 1)
                    return (jobs.Sum(j => j.Pages.Count),
                            jobs.Sum(j => j.Profile.ColorMode == ColorMode.Grayscale ? 0 : j.Pages.Count(comCor.Contains)), copias[0], jobs);
                // Trechos com cópias diferentes: as contas já saem multiplicadas e a cópia fica em 1.
                var paginasFisicas = jobs.Sum(j => j.Pages.Count * j.Profile.Copies);
                // Segments with different copy counts are multiplied here and copies is returned
                // as 1, so callers that multiply pages by copies (PaginasQueSaem) don't count them
                // twice. Example: 4 pages × 2 copies plus 3 pages × 5 copies gives 23 pages and 1
                // copy.
                var paginasColoridas = jobs.Sum(j => (j.Profile.ColorMode == ColorMode.Grayscale ? 0 : j.Pages.Count(comCor.Contains)) * j.Profile.Copies);
                return (paginasFisicas, paginasColoridas, 1, jobs);
            }

            // When the job is split by copies, the total across all printers counts as the copies.
            // Either way it is at least 1.
            int copiasTotais = CopyPlanner.IsSplit(prof) ? Math.Max(1, CopyPlanner.TotalCopies(prof)) : Math.Max(1, prof.Copies);
            // An empty document returns before the range is parsed, keeping the copy count worked
            // out above.
            if (item.PageCount == 0) return (0, 0, copiasTotais, new List<SegmentJob>());
            var range = SheetPlanner.ParsePageRange(prof.PageRange, item.PageCount);
            var paginas = SheetPlanner.ApplyParity(range, prof.Parity).ToList();
            // A black-and-white profile counts no colour pages, even when the document has
            // coloured ones.
            int coloridas = prof.ColorMode == ColorMode.Grayscale ? 0 : paginas.Count(comCor.Contains);
            return (paginas.Count, coloridas, copiasTotais, new List<SegmentJob>());
        }
        catch
        {
            // Any failure in the planners falls back to the whole document's counts. Range, parity
            // and segments are ignored here.
            var coloridas = prof.ColorMode == ColorMode.Grayscale ? 0 : item.ColorPageCount;
            return (item.PageCount, coloridas, Math.Max(1, prof.Copies), new List<SegmentJob>());
        }
    }

    /// <summary>Total de páginas que saem de todos os trabalhos, já multiplicado pelas cópias,
    /// com as coloridas ao lado quando só parte delas tem cor.</summary>
    private static string PaginasQueSaem(IEnumerable<DocumentItem> itens)
    {
        int paginas = 0, coloridas = 0;
        foreach (var item in itens)
        {
            var (pag, cor, copias, _) = PaginasDoTrabalho(item);
            // Max(1, …) guards against a zero copy count. Example: 10 pages with 3 coloured at 2
            // copies adds 20 and 6.
            paginas += pag * Math.Max(1, copias);
            coloridas += cor * Math.Max(1, copias);
        }
        string txt = paginas.ToString("N0", Br);
        // The colour count is shown only when some pages are coloured, not when none or all are.
        if (coloridas > 0 && coloridas < paginas)
            return txt + "   ·   " + Idioma.F("{0} coloridas", coloridas.ToString("N0", Br));
        return txt;
    }

    /// <summary>Custo e folhas físicas calculados agora; se o cálculo falhar, fica com o que
    /// já estava registrado no item (CostEstimated/SheetsEstimated).</summary>
    private (decimal custo, int folhas) CustoAgora(DocumentItem item)
    {
        try
        {
            var custo = CostEstimator.Estimate(item, _settings.CostTable);
            return (custo.Total, custo.PhysicalSheets);
        }
        catch { return (item.CostEstimated, item.SheetsEstimated); }
    }

    /// <summary>Nome do modo de cor para mostrar na tela.</summary>
    private static string CorTexto(ColorMode m) => m switch
    {
        ColorMode.Grayscale => "Preto e branco",
        ColorMode.Color => "Colorido",
        _ => "Cor original",
    };

    /// <summary>Como o trabalho será dividido entre as impressoras (ou vazio se não for dividido).</summary>
    private static string Divisao(DocumentItem item)
    {
        try
        {
            if (CopyPlanner.IsSplit(item.Settings))
                return string.Join(" · ", CopyPlanner.Expand(item.Settings)
                    .Select(j => $"{j.Profile.PrinterName}: {j.Profile.Copies} {(j.Profile.Copies == 1 ? "cópia" : "cópias")}"));

            if (SegmentPlanner.IsSplit(item.Settings))
                return string.Join(" · ", SegmentPlanner.Expand(item)
                    .Where(j => j.Pages.Count > 0)
                    .Select(j => $"{j.Segment.Name}: {j.Pages.Count} {(j.Pages.Count == 1 ? "página" : "páginas")}, " +
                                 $"{j.Profile.Copies} {(j.Profile.Copies == 1 ? "cópia" : "cópias")} → {j.Profile.PrinterName}"));
        }
        catch { }
        return "";
    }

    /// <summary>As três últimas pastas do caminho do arquivo.</summary>
    private static string PastaCurta(DocumentItem item)
    {
        var dir = Path.GetDirectoryName(item.FilePath);
        if (string.IsNullOrEmpty(dir)) return "";
        var partes = dir.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                               StringSplitOptions.RemoveEmptyEntries);
        // Keeps the last three folders. Example: C:\a\b\c\d gives "b › c › d".
        return string.Join(" › ", partes.Skip(Math.Max(0, partes.Length - 3)));
    }
    /// <summary>
    /// Only the first character is uppercased; the rest is left as is.
    /// </summary>
    private static string Maiuscula(string t) => string.IsNullOrEmpty(t) ? t : char.ToUpper(t[0], Br) + t[1..];

    // ---- Janela(s) do Windows que escaparam da tela ---------------------

    /// <summary>Se a janela de arquivos do Windows abriu fora de todos os monitores, centraliza-a
    /// sobre a nossa e a traz para a frente. Ela demora a aparecer, por isso tenta algumas vezes.</summary>
    private void TrazerJanelaDoWindowsParaATela()
    {
        var nossa = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (nossa == IntPtr.Zero) return;
        var relogio = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        int tentativa = 0;
        relogio.Tick += (_, _) =>
        {
            // 66 ticks of 120 ms is about 7.9 s before giving up.
            if (++tentativa > 66) { relogio.Stop(); return; }   // ~8 s
            var dialogo = GetWindow(nossa, GwEnabledPopup);
            // The timer keeps running until an enabled popup owned by our window is visible.
            if (dialogo == IntPtr.Zero || !IsWindowVisible(dialogo)) return;   // ainda não apareceu: tenta no próximo tique
            relogio.Stop();
            try
            {
                // With MONITOR_DEFAULTTONULL, MonitorFromRect returns zero only when the rectangle
                // touches no monitor. Only then is the dialog moved.
                if (GetWindowRect(dialogo, out Retangulo quadro) && MonitorFromRect(ref quadro, MonitorDefaultToNull) == IntPtr.Zero
                    && GetWindowRect(nossa, out Retangulo nossaCaixa))
                {
                    int cx = quadro.Right - quadro.Left, cy = quadro.Bottom - quadro.Top;
                    int novoX = nossaCaixa.Left + (nossaCaixa.Right - nossaCaixa.Left - cx) / 2;
                    int novoY = nossaCaixa.Top  + (nossaCaixa.Bottom - nossaCaixa.Top - cy) / 2;
                    // The flags are SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE, so only the
                    // position changes. Math.Max stops a dialog larger than ours from going above
                    // or left of our window. Example: ours at x=100, 800 wide, dialog 1000 wide
                    // gives novoX=0, which is clamped to 100.
                    SetWindowPos(dialogo, IntPtr.Zero, Math.Max(novoX, nossaCaixa.Left), Math.Max(novoY, nossaCaixa.Top), 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
                    Passo("janela de arquivos trazida de volta para a tela");
                }
                // The dialog is brought forward whether or not it had to be moved.
                SetForegroundWindow(dialogo);
            }
            catch { }
        };
        relogio.Start();
    }

    /// <summary>Carrega a licença, mostra a barra e, em segundo plano, confere a licença
    /// (ou pede a ativação), carrega os usuários e as predefinições e começa a trabalhar a fila.</summary>
    private void IniciarLicenca()
    {
        _licenca.AppVersion = AppVersion.ToString(3);
        _licenca.Load();
        // Changed is marshalled through the Dispatcher, so the bar is always rebuilt on the UI
        // thread.
        _licenca.Changed += (_, _) => Dispatcher.InvokeAsync(AtualizarFaixaLicenca);
        AtualizarFaixaLicenca();

        Dispatcher.InvokeAsync(async () =>
        {
            // A licence exists but local sign-in failed, so the whole start-up stops here.
            if (_licenca.Status != LicenseStatus.SemLicenca && !EntrarComACopiaLocal())
                return;
            if (_licenca.Status == LicenseStatus.SemLicenca)
            {
                _usuarios.Zerar();
                ZerarPredefinicoesDaConta();
                // A false result also covers MostrarAtivacao already being open (the re-entry
                // guard). In that case the window is not closed, but start-up still stops.
                if (!MostrarAtivacao()) return;   // desistiu da ativação: a janela já foi fechada
                if (!EntrarComACopiaLocal())
                    return;
            }
            else if (!_licenca.CanPrint)
            {
                // Check failures are swallowed. The status after the attempt decides what happens
                // next.
                try { await _licenca.CheckAsync(); } catch { }
                if (_licenca.Status == LicenseStatus.SemLicenca)
                {
                    MostrarAtivacao(_licenca.Message);
                    return;
                }
                // The blocked notice is shown only for an activated licence that cannot print.
                if (!_licenca.CanPrint && _licenca.IsActivated) new BlockedWindow(_licenca) { Owner = this }.ShowDialog();
            }
            else await ConferirLicencaAsync();

            await AtualizarUsuariosAsync();
            await SincronizarPredefinicoesAsync();

            IniciarConferenciaDaFila();

            await EnviarImpressoesAsync();
        }, DispatcherPriority.Loaded);

        // A cada 4 horas: confere a licença, os usuários, as predefinições e envia as impressões.
        _timerLicenca = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        // The four steps run one after another inside each tick. A tick that overlaps a
        // still-running one is not prevented.
        _timerLicenca.Tick += async (_, _) => { await ConferirLicencaAsync(); await AtualizarUsuariosAsync(); await SincronizarPredefinicoesAsync(); await EnviarImpressoesAsync(); };
        _timerLicenca.Start();
    }

    private async Task ConferirLicencaAsync()
    {
        // A lista de impressoras vai uma vez só por sessão.
        if (!_mandouImpressoras)
        {
            // The flag is set before the await, so a failed printer report is not retried in this
            // session.
            _mandouImpressoras = true;
            try { _licenca.Printers = await Task.Run(QuaroVio.Core.Printing.PrinterCatalog.Report); } catch { }
        }

        try { await _licenca.CheckAsync(); } catch { }

        if (_licenca.Status == LicenseStatus.SemLicenca && !_mostrandoAtivacao)
            MostrarAtivacao(_licenca.Message);
    }

    /// <summary>Mostra a tela de ativação. Devolve true se a pessoa entrou; se desistiu,
    /// fecha a janela principal e devolve false.</summary>
    private bool MostrarAtivacao(string? aviso = null)
    {
        // Re-entry guard: a second call while the dialog is open returns false without closing
        // anything.
        if (_mostrandoAtivacao) return false;
        _mostrandoAtivacao = true;
        try
        {
            var login = new WelcomeWindow(_licenca, aviso) { Owner = this };
            var aceitou = login.ShowDialog() == true;
            if (aceitou)
            {
                // Entrou com a senha da conta e ninguém está logado: entra como dono.
                if (login.EntrouComASenhaDaConta && _usuarios.Current == null)
                {
                    _donoEntrouEm = DateTime.UtcNow;
                    if (EntrarComoDonoSeAcabouDeAtivar()) AplicarPermissoes();
                }
                if (!_licenca.CanPrint && _licenca.IsActivated)
                    new TrialOverWindow(_licenca) { Owner = this }.ShowDialog();
                return true;
            }
            // Declining activation closes the main window.
            Close();
            return false;
        }
        finally { _mostrandoAtivacao = false; }
    }

    /// <summary>Confere, antes de imprimir, se a licença permite. Sem licença, pede a ativação;
    /// bloqueada, mostra o aviso. Devolve se a impressão pode seguir.</summary>
    private bool LicencaPermiteImprimir()
    {
        if (_licenca.CanPrint) return true;
        if (_licenca.Status == LicenseStatus.SemLicenca)
            return MostrarAtivacao(_licenca.Message) && _licenca.CanPrint;
        new BlockedWindow(_licenca) { Owner = this }.ShowDialog();
        return _licenca.CanPrint;
    }

    private async void Account_Click(object sender, RoutedEventArgs e)
    {
        // The account screen is opened only when the user's permissions allow Subscription.
        if (!Liberado(p => p.Subscription, "A assinatura")) return;

        if (!_licenca.IsActivated)
        {
            if (_licenca.Status == LicenseStatus.Desabilitado)
                new BlockedWindow(_licenca) { Owner = this }.ShowDialog();
            else
                MostrarAtivacao();
            return;
        }

        var conta = new AccountWindow(_licenca, null) { Owner = this };
        conta.ShowDialog();
        // After unlinking, the user list is cleared before asking for activation again.
        if (conta.Unlinked) _usuarios.Zerar();   // máquina desvinculada: ninguém fica logado

        bool entrou = false;
        if (!conta.Unlinked && _licenca.Status == LicenseStatus.SemLicenca)
            entrou = MostrarAtivacao(_licenca.Message);
        else if (conta.Unlinked)
            entrou = MostrarAtivacao("Esta máquina foi desvinculada. Para usar aqui de novo, entre com o e-mail e a senha.");
        // The user list is refreshed only when someone actually signed in.
        if (entrou) await AtualizarUsuariosAsync();
    }

    // ---- A barra da licença ----------------------------------------------

    private void AtualizarFaixaLicenca()
    {
        // The buttons are rebuilt from scratch on every refresh, so calls never stack duplicates.
        Faixa_Botoes.Children.Clear();
        bool temTrial = false;
        var payload = _licenca.Payload;
        var today = QuaroVio.Core.Licensing.LicenseManager.Today;
        string txt; Brush fg, bg;
        switch (_licenca.Status)
        {
            case LicenseStatus.EmTrial:
                // Days of trial left. With no payload this is 0, which shows the "last day" text.
                var dias = payload != null ? payload.PaidUntilDate.DayNumber - today.DayNumber : 0;
                temTrial = true;
                Lbl_LicencaTitulo.Text = "Você está no período de teste";
                txt = dias > 1 ? Idioma.F("Restam {0} dias de acesso gratuito.", dias)
                    : dias == 1 ? "Resta 1 dia de acesso gratuito."
                    : "Hoje é o último dia de acesso gratuito.";
                // Progress over a 7-day scale, floored at 0.05 so the bar stays visible. Example:
                // 5 days left gives 2/7 ≈ 0.29.
                Pb_Licenca.Value = Math.Clamp((7 - Math.Max(dias, 0)) / 7.0, 0.05, 1);
                if (_licenca.State?.Subscription == "authorized")
                    txt += " A assinatura já está feita; a primeira cobrança vem no fim do teste.";
                else if (_licenca.State?.Subscription == "vitalicia")
                    txt += " Sua licença é vitalícia: não há mensalidade.";
                else if (Lic.TemCobranca(_licenca.State?.Subscription))   // NÃO é o mesmo que cartão: PIX e boleto entram aqui
                    txt += " O pagamento já foi gerado; o mês pago começa quando o teste terminar.";
                bg = Lic.FundoLaranja; fg = Paint.Muted;
                // The subscribe button is hidden once any charge exists, card or not.
                if (!Lic.TemCobranca(_licenca.State?.Subscription))
                    BotaoFaixa("Assinar agora", "AccentButton", AbrirAssinar, grande: true);
                break;
            case LicenseStatus.Grac:
                txt = _licenca.Message;
                bg = Lic.FundoAmbar; fg = Lic.Ambar;
                // PIX/boleto: o que vence é a mensalidade já gerada, que se paga pela conta.
                if (_licenca.State?.Subscription is "pix" or "boleto")
                    BotaoFaixa("Pagar agora", "AccentButton", () => Account_Click(this, new RoutedEventArgs()));
                else
                    BotaoFaixa("Atualizar pagamento", "AccentButton", AbrirAssinar);
                BotaoFaixa("Já paguei, verificar", null, async () => await VerificarPelaFaixaAsync());
                break;
            case LicenseStatus.PagoExpirando:
                // Com PIX/boleto o aviso aparece a partir de 5 dias antes do fim do pago.
                if (payload != null && _licenca.State?.Subscription is "pix" or "boleto"
                    && payload.PaidUntilDate.DayNumber - today.DayNumber <= 5)
                {
                    txt = $"A mensalidade vence em {payload.PaidUntilDate:d}. "
                        + (_licenca.State?.Subscription == "pix"
                            ? "Gere o PIX do próximo mês."
                            : "Gere o boleto do próximo mês.");
                    bg = Lic.FundoAmbar; fg = Lic.Ambar;
                    BotaoFaixa("Pagar agora", "AccentButton", () => Account_Click(this, new RoutedEventArgs()));
                    BotaoFaixa("Já paguei, verificar", null, async () => await VerificarPelaFaixaAsync());
                }
                else
                {
                    // Without any charge, the warning appears only from 3 days before expiry.
                    if (payload != null && !Lic.TemCobranca(_licenca.State?.Subscription)
                        && payload.PaidUntilDate.DayNumber - today.DayNumber <= 3)
                    {
                        txt = $"A assinatura vence em {payload.PaidUntilDate:d} e não tem cobrança automática.";
                        bg = Lic.FundoAmbar; fg = Lic.Ambar;
                        BotaoFaixa("Assinar agora", "AccentButton", AbrirAssinar);
                    }
                    else
                    {
                        Faixa_Licenca.Visibility = Visibility.Collapsed;   // folga longa: a barra nem aparece
                        return;
                    }
                }
                break;
            case LicenseStatus.Desabilitado:
            case LicenseStatus.Bloqueada:
            case LicenseStatus.Vencida:
                txt = "Impressão bloqueada: " + _licenca.Message;
                bg = Lic.FundoVermelho; fg = Lic.Vermelho;
                if (_licenca.Status == LicenseStatus.Bloqueada)
                    BotaoFaixa("Regularizar", "AccentButton", AbrirAssinar);
                // A disabled licence gets no verify button, since checking cannot lift it.
                if (_licenca.Status != LicenseStatus.Desabilitado)
                    BotaoFaixa("Verificar agora", null, async () => await VerificarPelaFaixaAsync());
                break;
            default:
                Faixa_Licenca.Visibility = Visibility.Collapsed;   // liberado e sem nada para avisar: a barra some
                return;
        }

        Lbl_Licenca.Text = txt;
        Lbl_Licenca.Foreground = fg;
        // The trial banner uses larger text and padding and shows the title, icon and progress
        // bar. Other statuses use the compact form.
        Lbl_Licenca.FontSize = temTrial ? 13 : 12.5;
        Lbl_LicencaTitulo.Visibility = temTrial ? Visibility.Visible : Visibility.Collapsed;
        Ic_Licenca.Visibility = temTrial ? Visibility.Visible : Visibility.Collapsed;
        Pb_Licenca.Visibility = temTrial ? Visibility.Visible : Visibility.Collapsed;
        Faixa_Licenca.Padding = temTrial ? new Thickness(22, 12, 22, 12) : new Thickness(18, 6, 18, 6);
        Faixa_Licenca.BorderBrush = temTrial ? new SolidColorBrush(Color.FromRgb(0xF6, 0xC9, 0xA3)) : (Brush)FindResource("BorderBrushSoft");
        Faixa_Licenca.BorderThickness = temTrial ? new Thickness(0, 1, 0, 1) : new Thickness(0, 1, 0, 0);
        Faixa_Licenca.Background = bg;
        Faixa_Licenca.Visibility = Visibility.Visible;
    }

    private void BotaoFaixa(string texto, string? estilo, Action clique, bool grande = false)
    {
        var btn = Lic.Botao(texto, estilo, (_, _) => clique());
        btn.Padding = grande ? new Thickness(22, 9, 22, 9) : new Thickness(12, 3, 12, 3);
        btn.MinHeight = grande ? 38 : 26;
        btn.FontSize = grande ? 13.5 : 12;
        Faixa_Botoes.Children.Add(btn);
    }

    private void AbrirAssinar() => new SubscribeWindow(_licenca) { Owner = this }.ShowDialog();

    private async Task VerificarPelaFaixaAsync()
    {
        // Buttons stay disabled during the check so repeated clicks don't start parallel checks.
        Faixa_Botoes.IsEnabled = false;
        try
        {
            // CheckAsync returning false is reported as a connection problem, and nothing else is
            // done.
            if (!await _licenca.CheckAsync(showError: true))
            {
                Aviso.Show(this, "Não consegui falar com o servidor. Confira a internet.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_licenca.Status == LicenseStatus.SemLicenca)
                MostrarAtivacao(_licenca.Message);
            else if (_licenca.CanPrint && _licenca.Status == LicenseStatus.PagoExpirando)
                Aviso.Show(this, "Tudo certo com a assinatura.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Aviso.Show(this, ex.Message, TituloBase, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Faixa_Botoes.IsEnabled = true;
        }
    }

    // ---- Divisão na hora de imprimir: um arquivo por impressora ----------

    private void CtxMultiplas_Click(object sender, RoutedEventArgs e)
    {
        // Targets and the clicked item are read before the menu closes.
        var alvos = AlvosDoMenu(sender);
        var clicado = MenuItemTarget(sender);
        if (alvos.Count == 0) return;
        // Abre só depois que o menu fechar.
        DepoisDoMenu(sender, () => AbrirMultiplas(alvos, clicado));
    }

    private void MultiplasDaLinha_Click(object sender, RoutedEventArgs e)
    {
        if (((sender as FrameworkContentElement)?.DataContext ?? (sender as FrameworkElement)?.DataContext)
            is not DocumentItem alvo) return;
        // Se a linha faz parte da seleção, leva a seleção inteira; senão, só ela.
        var selecao = SelectedItems();
        // A row that is part of the selection carries the whole selection. Otherwise only that row
        // is used.
        AbrirMultiplas(selecao.Contains(alvo) ? selecao.ToList() : [alvo], alvo);
    }
    private void AbrirMultiplasDoPainel_Click(object sender, RoutedEventArgs e)
        => AbrirMultiplas(EditaveisDaSelecao(), AncoraDaDivisao());
}
