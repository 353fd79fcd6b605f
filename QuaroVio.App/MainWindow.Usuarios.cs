using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Instructions;
using QuaroVio.Core.Licensing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Updating;
using QuaroVio.Core.Users;
using QuaroVio.Core.Preflight;
using Path = System.IO.Path;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    /// <summary>Abre um trabalho salvo numa sessão anterior: as pastas voltam como estavam.</summary>
    private async Task AbrirSessaoAsync(string caminho)
    {
        SessionFile sessao;
        try
        {
            sessao = SessionFile.Load(caminho);
        }
        catch (Exception ex)
        {
            Aviso.Show("Não consegui abrir o trabalho:\n\n" + ex.Message, "Abrir trabalho", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var existentes = _items.Count;
        if (existentes > 0)
        {
            // Com impressão em andamento, a lista atual não pode ser trocada: o
            // trabalho salvo só pode ser juntado a ela.
            if (_busy)
            {
                if (Aviso.Show(
                        "Há uma impressão em andamento, então a lista atual não pode ser trocada.\n\n" +
                        "Juntar o trabalho salvo com a lista atual?",
                        "Abrir trabalho", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
            else
            {
                var resposta = Aviso.Show(
                    "A lista já tem arquivos.\n\nSim: trocar a lista atual pelo trabalho salvo.\n" +
                    "Não: juntar o trabalho salvo com a lista atual.",
                    "Abrir trabalho", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (resposta == MessageBoxResult.Cancel)
                    return;
                if (resposta == MessageBoxResult.Yes)
                    LimparListaParaSessao();
            }
        }

        // If the operator chose to replace the list, it was already cleared above, so this set
        // starts empty. The comparison ignores case, so the same path saved with different
        // capitalisation counts as one file.
        var ja = _items.Select(i => i.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var faltando = new List<string>();
        var repetidos = 0;
        var novos = new List<DocumentItem>();

        // Com vários arquivos novos, a atualização da tela esperaria cada um carregar
        // seu preview e contaria o total item por item: em trabalho grande, a tela
        // travava ou ficava contando errado. Adiamos a atualização e fazemos a conta
        // uma vez só, no fim. O finally garante, mesmo se a leitura falhar no meio.
        _bulkAdd = true;
        try
        {
            foreach (var pedido in sessao.Pedidos)
            {
                OrderGroup grupo;
                if (pedido.Soltos)
                {
                    // Avulsos guardados numa sessão anterior: notas, avisos e produção
                    // voltam junto.
                    grupo = new OrderGroup(pedido.Titulo, "", null) { Manual = true, Subtitle = pedido.Subtitulo, SettingsLine = pedido.LinhaDaFicha, Production = pedido.Producao ?? new() };
                    grupo.AddNotes(pedido.Notas);
                    foreach (var a in pedido.Avisos) grupo.AddAlert(a);
                    grupo.Fixada = pedido.Fixada;
                    grupo.Ordem = pedido.Ordem;
                    AtivarPasta(grupo);
                }
                else
                {
                    grupo = new OrderGroup(pedido.Titulo, pedido.Pasta, LerFicha(pedido.Ficha)) { Subtitle = pedido.Subtitulo, SettingsLine = pedido.LinhaDaFicha, ConferenceBadge = pedido.Conferencia, ConferenceDetail = pedido.ConferenciaDetalhe, ConferenceWarning = pedido.ConferenciaAviso, Production = pedido.Producao ?? new() };
                    grupo.AddNotes(pedido.Notas);
                    foreach (var a in pedido.Avisos) grupo.AddAlert(a);
                    grupo.Fixada = pedido.Fixada;
                    grupo.Ordem = pedido.Ordem;
                }

                var partes = pedido.Partes.ToDictionary(
                    sp => sp.Numero,
                    sp => new OrderPart(sp.Numero, sp.Titulo, sp.Pasta, LerFicha(sp.Ficha)) { IsExpanded = sp.Aberta });

                foreach (var arquivo in pedido.Arquivos)
                {
                    // The existence check runs first so a missing path is never added to the set.
                    // That keeps it out of the repeat count and puts it only in the missing-file
                    // warning.
                    if (!File.Exists(arquivo.Caminho))   { faltando.Add(arquivo.Caminho); continue; }
                    // This catches files already in the list and also a path that appears twice
                    // inside the saved job. The second copy is counted as a repeat and skipped.
                    if (!ja.Add(arquivo.Caminho))        { repetidos++; continue; }   // já está na lista

                    var item = new DocumentItem(arquivo.Caminho, arquivo.Configuracao ?? NewDocumentSettings())
                    {
                        Production = arquivo.Ordem >= 0 && arquivo.Ordem < pedido.Ordens.Count ? pedido.Ordens[arquivo.Ordem] : null,
                        Group      = grupo,
                        Part       = arquivo.Parte > 0 && partes.TryGetValue(arquivo.Parte, out var pa) ? pa : OrderPart.Nenhuma,
                        Subfolder  = arquivo.Subpasta ?? "",
                        OrderNumber = arquivo.Pedido,
                        CustomerName = arquivo.Cliente,
                        ExpectedPages = arquivo.PaginasDaFicha,
                        RoutedBy = arquivo.RoteadoPor,
                        PrintCount = arquivo.VezesImpresso,
                        PrintedAt = arquivo.ImpressoEm,
                        Pendente = arquivo.Pendente & ~Pendencia.ConfigPadrao,
                    };
                    // Driver gravado no momento da captura da impressora.
                    if (arquivo.Driver is { Length: > 0 } && !string.IsNullOrWhiteSpace(arquivo.DriverImpressora))
                        item.SetDriverSettings(arquivo.Driver, arquivo.DriverImpressora, arquivo.DriverResumo ?? "");
                    item.SheetChanges.AddRange(arquivo.DaFicha ?? []);            // o que a ficha mandou
                    // Every restored item goes into the analysis set as well as the list, so the
                    // analysis below treats it as touched.
                    _mexidosNaAnalise.Add(item);
                    _items.Add(item);
                    novos.Add(item);
                }
            }
        }
        finally
        {
            // This runs even when reading fails partway. The screen then shows the counts for the
            // items that did get in, and bulk mode is never left switched on.
            _bulkAdd = false;
            UpdateEmptyState();
            UpdateTotals();
            UpdatePreviewColumn();
            UpdateFilePosition();
            RefreshOrderColumn();
        }

        // This runs after the bulk block so that the folders activated or created above already
        // exist when the saved order is applied.
        AplicarOrdemDasPastas();   // pastas com ordem manual voltam na ordem em que a operador deixou

        // The folder of the opened job is remembered and saved right away for the next time a job
        // is opened.
        _settings.LastSessionFolder = Path.GetDirectoryName(caminho) ?? "";
        SettingsStore.Save(_settings);

        if (faltando.Count > 0)
            Aviso.Show((faltando.Count == 1 ? "1 arquivo não foi encontrado" : $"{faltando.Count} arquivos não foram encontrados") +
                " e ficou de fora (foi movido ou apagado depois de salvar):\n\n" +
                string.Join("\n", faltando.Take(12).Select(s => "•  " + s)) +
                (faltando.Count > 12 ? "\n..." : ""),
                "Abrir trabalho", MessageBoxButton.OK, MessageBoxImage.Warning);

        // With nothing new, analysis is skipped. The status text is only set when no warning was
        // shown about missing files.
        if (novos.Count == 0)
        {
            if (faltando.Count == 0)
                Lbl_Progress.Text = repetidos > 0 ? "Todos os arquivos do trabalho já estão na lista."
                                                  : "O trabalho salvo não tem arquivos.";
            return;
        }

        Lbl_Progress.Text = $"Trabalho aberto: {novos.Count} arquivo(s)"
                          + (repetidos > 0 ? $", {repetidos} já estavam na lista." : ".");

        if (Grid_Documents.SelectedItems.Count == 0)
        {
            // Selection is set from code here. The flag stops the selection handler from opening
            // the item's part, and the finally clears the flag even if selecting throws.
            _naoAbrirParte = true;
            try { Grid_Documents.SelectedItem = novos[0]; }
            finally { _naoAbrirParte = false; }
        }

        // Only the newly added items are analysed; items already in the list are left alone.
        await AnalyzeAsync(novos);
    }

    private static OrderSheet? LerFicha(string caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
            return null;
        // A sheet that is unreadable or fails to parse is treated the same as no sheet at all: the
        // group or part simply has none.
        try { return InstructionParser.ParseFile(caminho); }
        catch { return null; }
    }

    private void LimparListaParaSessao()
    {
        // Trocar a lista enquanto uma análise está no ar deixava seu resultado
        // aplicar em arquivo que já saiu da tabela; esvaziando, ela é cancelada.
        CancelarAnalise();

        // The analysis is cancelled before the list is emptied, so no result can arrive for an
        // item that has already been removed.
        _items.Clear();
        _pastaAtiva = null;
        _pastasCriadas.Clear();   // pastas criadas pelo trabalho que saiu da tela
        AtualizarPastaAtiva();
        _preview.Clear();
        ShowPreview(null, 0);
        RefreshOrderColumn();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void About_Click(object sender, RoutedEventArgs e) => AbrirJanelaDeVersao();

    /// <summary>Abre a janela de tutoriais.</summary>
    private void Tutorials_Click(object sender, RoutedEventArgs e)
    {
        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        var versao = v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        // The version shows only three parts, for example 1.4.2. With no entry assembly, an empty
        // string is passed.
        new TutorialsWindow(versao) { Owner = this }.ShowDialog();
    }

    private void Site_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(LicenseKeys.SiteUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure to start the browser is shown as information along with the address, so
            // the operator can type it in.
            Aviso.Show("Não consegui abrir o navegador:\n\n" + ex.Message + "\n\nO endereço é site-do-produto.example",
                       TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // ---------------------------------------------------------------
    // Tela e usuários
    // ---------------------------------------------------------------

    /// <summary>
    /// A janela nasce exatamente do tamanho em que foi desenhada, e abrir num notebook
    /// pequeno deixava topo, botões e ações fora da tela, sem barra de rolagem onde achar.
    /// Se a janela não cabe no monitor em que abre, tem de passar a caber.
    /// </summary>
    private void CaberNaTelaAoAbrir()
    {
        // Antes de pintar a primeira vez: já nasce com o tamanho que cabe, e a
        // operadora nunca vê a janela desenhada grande e depois encolhida.
        SourceInitialized += (_, _) => CaberNaTela();

        // Abaixo de uma certa altura, a tela passa a ser compacta.
        Loaded += (_, _) => AvaliarCompacto();
        SizeChanged += (_, _) => { if (IsLoaded) AvaliarCompacto(); };
    }

    /// <summary>Abaixo desta altura da janela, a tela passa a ser compacta sozinha.</summary>
    private void AvaliarCompacto()
    {
        // Before the first layout pass ActualHeight is 0, and that never counts as compact. Layout
        // is rebuilt only when the state actually flips, not on every resize.
        var compacto = ActualHeight > 0 && ActualHeight < AlturaDoCompacto;
        if (compacto == _compacto)
            return;

        _compacto = compacto;
        AplicarCompacto();
    }

    private void AplicarCompacto()
    {
        var oculto = _compacto ? Visibility.Collapsed : Visibility.Visible;

        // Mais altura para a lista de arquivos e a página: faixas e grades mais baixas.
        Faixa_Cabecalho.Padding = _compacto ? new Thickness(16, 5, 16, 5) : new Thickness(20, 11, 20, 11);
        Vb_Simbolo.Width = Vb_Simbolo.Height = _compacto ? 28 : 38;
        Vb_Nome.Height  = _compacto ? 16 : 21;
        Lbl_Version.FontSize = _compacto ? 10.5 : 12;
        Lbl_UsuarioTitulo.Visibility = oculto;
        Lbl_IdiomaTitulo.Visibility  = oculto;

        Faixa_Ferramentas.Padding = _compacto ? new Thickness(16, 5, 16, 5) : new Thickness(16, 10, 16, 10);
        Grade_Corpo.Margin = _compacto ? new Thickness(12, 8, 12, 8) : new Thickness(16, 14, 16, 14);
        Faixa_Rodape.Padding = _compacto ? new Thickness(16, 6, 16, 6) : new Thickness(20, 12, 20, 12);
    }

    private void CaberNaTela()
    {
        var area = AreaUtilDoMonitor();
        if (area.Width <= 0 || area.Height <= 0) return;

        // O piso da janela também passa a caber: senão o WPF a abre maior que a
        // área visível, e a tela some pelo mesmo buraco, de outro jeito.
        if (MinWidth > area.Width) MinWidth = area.Width;
        if (MinHeight > area.Height) MinHeight = area.Height;

        // This is checked before clamping. After clamping, the size always fits, so the check
        // would always be false.
        var escondeu = Width > area.Width || Height > area.Height;
        if (Width > area.Width) Width = area.Width;
        if (Height > area.Height) Height = area.Height;

        // The window is centred inside the work area. For example, an area 1366 wide with Width
        // 1200 gives Left = area.Left + 83. Math.Max keeps it from going past the left or top
        // edge.
        Left = area.Left + Math.Max(0, (area.Width - Width) / 2);
        Top = area.Top + Math.Max(0, (area.Height - Height) / 2);

        // Só maximiza quando a largura ou a altura do janela realmente viraram um
        // problema. Numa tela que cabe direitinho, a janela vive no tamanho desenhado.
        if (escondeu)
            WindowState = WindowState.Maximized;
    }

    /// <summary>Área útil do monitor em que a janela está, em pixels do WPF (1/96 pol.).</summary>
    private Rect AreaUtilDoMonitor()
    {
        try
        {
            var monitor = MonitorFromWindow(new WindowInteropHelper(this).Handle, MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            // A zero handle or a failed GetMonitorInfo falls through to SystemParameters.WorkArea,
            // as does any exception.
            if (monitor != 0 && GetMonitorInfo(monitor, ref info))
            {
                // Converte os pixels do dispositivo para as unidades do WPF.
                var doDispositivo = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                                    ?? Matrix.Identity;

                var topoEsquerda = doDispositivo.Transform(new System.Windows.Point(info.rcWork.Left, info.rcWork.Top));
                var baixoDireita = doDispositivo.Transform(new System.Windows.Point(info.rcWork.Right, info.rcWork.Bottom));
                return new Rect(topoEsquerda, baixoDireita);
            }
        }
        catch { }

        return SystemParameters.WorkArea;
    }

    /// <summary>
    /// Carrega os usuários e, se for preciso, pede o login. Devolve falso se a
    /// pessoa desistiu, e aí o programa fecha.
    /// </summary>
    private bool EntrarComACopiaLocal()
    {
        _usuarios.Load();
        // The handler goes through the dispatcher, so AplicarPermissoes runs on the window's
        // thread whatever thread raises Changed.
        _usuarios.Changed += (_, _) => Dispatcher.InvokeAsync(AplicarPermissoes);

        // This is evaluated in order and stops at the first success: owner after a fresh
        // activation, then the remembered login, then the login window. It returns false only when
        // all three fail.
        if (_usuarios.Enabled && !EntrarComoDonoSeAcabouDeAtivar() && !_usuarios.EntrarLembrado() && !PedirLogin())
            return false;

        AplicarPermissoes();
        return true;
    }

    /// <summary>
    /// Busca os usuários da conta. Se o login passou a ser exigido, pede o login;
    /// se deixou de ser, encerra a sessão.
    /// </summary>
    private async Task AtualizarUsuariosAsync()
    {
        var licenca = _licenca.State;
        if (licenca is null || string.IsNullOrEmpty(licenca.Secret))
            return;

        var estava = _usuarios.Enabled;
        var atual = _usuarios.Current;
        // The current user's Id is sent along with the request. A false result means the fetch
        // didn't happen, not that the list is empty.
        var buscou = await _usuarios.RefreshAsync(_licenca.MachineCode, licenca.Secret, atual?.Id);

        // Só reage ao resultado se a busca realmente aconteceu. Sem rede, a
        // sessão de quem já está logado continua valendo.
        if (!buscou)
            return;

        // A pessoa que acabou de criar o dono não pode cair no login só porque a
        // lista ainda está velha: a conta é entregue como está.
        if (_usuarios.Enabled && _usuarios.Current is null)
        {
            if (EntrarComoDonoSeAcabouDeAtivar()) { AplicarPermissoes(); return; }
            // During printing no login window is opened, and permissions are not reapplied on this
            // pass either.
            if (_busy) return;   // impressão correndo: cai quando ela terminar
            if (!_usuarios.EntrarLembrado() && !PedirLogin())
                return;
        }

        // Se o login deixou de ser exigido, a sessão é encerrada.
        if (!_usuarios.Enabled && estava)
            _usuarios.Sair();

        AplicarPermissoes();
    }

    /// <summary>
    /// Logo depois da ativação (até 15 minutos), entra como dono sem pedir login.
    /// Depois disso, os usuários vêm da lista normalmente.
    /// </summary>
    private bool EntrarComoDonoSeAcabouDeAtivar()
    {
        if (_donoEntrouEm is not { } quando)
            return false;
        // The owner shortcut lasts 15 minutes from _donoEntrouEm. After that it is cleared for
        // good, so a later call doesn't check it again.
        if (DateTime.UtcNow - quando > TimeSpan.FromMinutes(15))
        {
            _donoEntrouEm = null;
            return false;
        }

        if (!_usuarios.EntrarComoDono())
            return false;

        // This is cleared only after a successful owner login. If EntrarComoDono fails, the
        // shortcut stays available for another try within the window.
        _donoEntrouEm = null;
        if (_usuarios.Current is { } dono && _settings.LastUserLogin != dono.Login)
        {
            _settings.LastUserLogin = dono.Login;
            // A failure to save the last login is ignored; the owner stays logged in either way.
            try { SettingsStore.Save(_settings); } catch { }
        }
        return true;
    }

    /// <summary>
    /// Busca os usuários e devolve se a conexão funcionou. Usado pelos dois botões de
    /// atualizar da tela de login, para a pessoa ver na hora que a casa foi liberada.
    /// </summary>
    private async Task<bool> BuscarUsuariosAsync()
    {
        var licenca = _licenca.State;
        if (licenca is null || string.IsNullOrEmpty(licenca.Secret))
            return false;

        return await _usuarios.RefreshAsync(_licenca.MachineCode, licenca.Secret);
    }

    private bool PedirLogin(bool fecharSeDesistir = true)
    {
        // The loop only repeats when the subscription window closes without unlinking. In that
        // case the login window is shown again.
        while (true)
        {
            if (_usuarios.Current is not null)
                return true;

            var w = new LoginWindow(_usuarios, _settings.LastUserLogin,
                _licenca.Payload?.Company ?? "", BuscarUsuariosAsync,
                _licenca.IsActivated, _licenca.AccountEmail, _licenca.ConferirDonoAsync);
            // O primeiro login nasce antes da janela principal aparecer em
            // algumas telas; nesses casos ela se centraliza sozinha.
            if (IsLoaded)
                w.Owner = this;

            // Se alguém entrar por outra via com a janela aberta, ela fecha sozinha.
            EventHandler quandoMudar = (_, _) => Dispatcher.InvokeAsync(() =>
            {
                if (w.IsVisible && _usuarios.Current is not null)
                {
                    // Setting DialogResult throws InvalidOperationException when the window is
                    // already closing or wasn't shown as a dialog. That is swallowed because the
                    // login already happened.
                    try { w.DialogResult = true; }
                    catch (InvalidOperationException) { }
                }
            });
            _usuarios.Changed += quandoMudar;

            bool? entrou;
            try { entrou = w.ShowDialog(); }
            finally { _usuarios.Changed -= quandoMudar; }

            // A login that happened through another route while the window was open counts as
            // success even if the window returned false or null.
            if (entrou == true || _usuarios.Current is not null)
            {
                if (w.EnteredLogin.Length > 0 && _settings.LastUserLogin != w.EnteredLogin)
                {
                    _settings.LastUserLogin = w.EnteredLogin;
                    try { SettingsStore.Save(_settings); } catch { }
                }
                return true;
            }

            // "Trocar de máquina" no login leva direto à tela da assinatura.
            if (w.TrocarDeAssinatura)
            {
                if (!TrocarDeAssinaturaNestaMaquina()) continue;
                // TrocarDeAssinaturaNestaMaquina has already called Close here, so false is
                // returned without closing again.
                return false;
            }

            break;
        }

        if (fecharSeDesistir) Close();
        return false;
    }

    /// <summary>
    /// A janela da assinatura aberta da tela de login, do mesmo jeito que o botão
    /// do canto. O operador ainda não entrou, então a senha de administrador não
    /// é pedida ali; na máquina recém-desvinculada não há usuário algum para pedir.
    /// </summary>
    private bool TrocarDeAssinaturaNestaMaquina()
    {
        var tela = new AccountWindow(_licenca,
            "Para usar este computador com outra conta, clique em \"Trocar de máquina\", logo abaixo. " +
            "Esta assinatura perde esta máquina e a vaga fica livre.") { Owner = this };
        tela.ShowDialog();

        if (!tela.Unlinked) return false;

        // The local users are wiped before the message, so whatever happens next, no user from the
        // old account remains.
        _usuarios.Zerar();
        Aviso.Show(this,
            "Esta máquina foi desvinculada.\n\n" +
            "O QuaroVio vai fechar. Ao abrir de novo, entre com o e-mail e a senha da outra conta.",
            "Usar outra conta", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
        return true;
    }

    private void SwitchUser_Click(object sender, RoutedEventArgs e)
        => TrocarDeUsuario();

    private void SwitchUserChip_Click(object sender, MouseButtonEventArgs e)
    {
        var mnTrocar = new MenuItem { Header = Idioma.T("Trocar de usuário") };
        mnTrocar.Click += SwitchUser_Click;

        var mnDeslogar = new MenuItem { Header = Idioma.T("Deslogar") };
        mnDeslogar.Click += Logout_Click;

        var menu = new ContextMenu { PlacementTarget = Box_Usuario, Placement = PlacementMode.Bottom };
        menu.Items.Add(mnTrocar);
        menu.Items.Add(mnDeslogar);
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void Logout_Click(object sender, RoutedEventArgs e) => Deslogar();

    /// <summary>
    /// Deslogar: encerra a sessão de quem está na máquina e pede a senha de quem
    /// vai usar a próxima.
    /// </summary>
    private void Deslogar()
    {
        if (!_usuarios.Enabled) return;

        if (_busy)
        {
            Aviso.Show(this, "Tem impressão em andamento.\n\nEspere terminar, ou cancele a impressão, e desloga em seguida.",
                "Deslogar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // VisibleItems is called again for the message text, so the count shown is read a second
        // time.
        if (VisibleItems().Count > 0)
        {
            var resp = Aviso.Show(this,
                $"Tem {VisibleItems().Count} arquivo(s) na lista.\n\n" +
                "Deslogando, a próxima pessoa precisa entrar para continuar com eles. " +
                "Para guardar antes, use Arquivos > Salvar trabalho.\n\nDeslogar agora?",
                "Deslogar", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resp != MessageBoxResult.Yes) return;
        }

        _donoEntrouEm = null;
        // Forgetting comes before signing out, so PedirLogin cannot sign the same person straight
        // back in through the remembered login.
        _usuarios.Esquecer();   // quem desloga quer a próxima senha pedida, não a lembrada
        _usuarios.Sair();
        // Permissions are applied with no user before the login window opens, then applied again
        // after it closes for whoever came in.
        AplicarPermissoes();
        PedirLogin(fecharSeDesistir: true);
        AplicarPermissoes();
    }

    /// <summary>
    /// Troca de usuário sem fechar nada: quem entra substitui quem estava logado.
    /// Se o login for cancelado, volta quem estava.
    /// </summary>
    private void TrocarDeUsuario()
    {
        if (!_usuarios.Enabled) return;

        // Se o login inteiro for cancelado, a operadora volta a ser quem estava.
        var anterior = _usuarios.Current;
        _donoEntrouEm = null;   // o botão de entrar como dono vale um login só
        _usuarios.Esquecer();   // quem troca quer a tela pronta, senão entra quem estava
        _usuarios.Sair();
        AplicarPermissoes();
        if (!PedirLogin(fecharSeDesistir: false))
            _usuarios.Voltar(anterior);
        AplicarPermissoes();
    }

    /// <summary>Confere um direito: libera na hora ou pede senha de administrador. Sem usuários, tudo é livre.</summary>
    private bool Liberado(Func<UserPermissions, bool> oQue, string nome)
    {
        if (!_usuarios.Enabled) return true;
        if (oQue(_usuarios.Rights)) return true;
        // Without the right, only an administrator's password in the unlock window allows the
        // action. Closing that window denies it.
        return new UnlockWindow(_usuarios, nome) { Owner = this }.ShowDialog() == true;
    }

    /// <summary>As impressoras, lados, cor e bandejas que este arquivo usa estão dentro do que ela pode?</summary>
    private bool PodeUsar(DocumentItem item)
    {
        if (!_usuarios.Enabled)
            return true;

        var r = _usuarios.Rights;

        // Impressora bloqueada conta como fora da permissão da pessoa.
        var impressoras = CopyPlanner.PrintersOf(item);
        // A single printer outside the allowed set blocks the whole item.
        if (impressoras.Any(p => !r.AllowsPrinter(p)))
            return false;
        // A null segment list counts as no segments. Each segment is checked on its own because it
        // can differ from the item's main settings.
        foreach (var seg in item.Settings.Segments ?? [])      // trechos têm lado e cor próprios
            if (!r.AllowsColor(seg.ColorMode) || !r.AllowsDuplex(seg.Duplex) || !r.AllowsTray(seg.PaperSource))
                return false;

        // For booklets the side comes from BookletDuplex, matching LadoDe.
        var lado = item.Settings.Imposition == ImpositionMode.SaddleStitchBooklet ? item.Settings.BookletDuplex : item.Settings.Duplex;
        return r.AllowsDuplex(lado) && r.AllowsColor(item.Settings.ColorMode) && r.AllowsTray(item.Settings.PaperSource);
    }

    /// <summary>Todos os itens do lote podem sair? Se algum precisa de senha e a pessoa pode pedir, pede.</summary>
    private bool PermissaoPermiteImprimir(IReadOnlyList<DocumentItem> lote)
    {
        if (!_usuarios.Enabled)
            return true;

        // This list holds the items that fail the check; an empty list lets the batch through
        // without asking.
        var podem = lote.Where(i => !PodeUsar(i)).ToList();
        if (podem.Count == 0)
            return true;

        // At most 8 file names are listed; the rest appear as a count.
        var listados = string.Join("\n", podem.Take(8).Select(i => "  •  " + i.FileName));
        if (podem.Count > 8)
            listados += $"\n  ... e mais {podem.Count - 8}";

        var resp = Aviso.Show(this,
            $"{podem.Count} arquivo(s) estão configurados com lado ou cor que não estão " +
            $"liberados para {_usuarios.CurrentName}:\n\n{listados}\n\n" +
            "Um administrador pode liberar agora, ou você pode corrigir a configuração destes arquivos.",
            TituloBase, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (resp != MessageBoxResult.OK)
            return false;

        return new UnlockWindow(_usuarios, "Imprimir com esta configuração") { Owner = this }.ShowDialog() == true;
    }

    /// <summary>Trava os menus e os campos que a operadora não pode mexer.</summary>
    private void AplicarPermissoes()
    {
        var d = _usuarios.Rights;
        var on = _usuarios.Enabled;

        // The static Rights is null when users are off, and it is shared by every DocumentItem.
        DocumentItem.Rights = on ? d : null;

        Box_Usuario.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Mn_TrocarUsuario.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Mn_Deslogar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Lbl_Usuario.Text = _usuarios.CurrentName;
        Lbl_UsuarioTitulo.Text = on && _usuarios.CurrentIsAdmin ? "Administrador" : "Usuário";

        Travar(Mn_Config, d.Settings);
        Travar(Mn_Padroes, d.Defaults);
        Travar(Mn_Perfis, d.Keywords);
        Travar(Mn_Bandejas, d.TrayMap);
        Travar(Mn_Producao, d.Settings);
        Travar(Mn_Custo, d.EditCost);
        Travar(Mn_Atualizar, d.Update);
        Travar(Mn_Assinatura, d.Subscription);
        Box_Cost.Visibility = d.SeeCost ? Visibility.Visible : Visibility.Collapsed;

        FillDocCombos();
        LoadPanel(SelectedItems());
    }

    private void Travar(MenuItem item, bool pode)
    {
        // The tooltip is cached only the first time it is seen, so locking and unlocking many
        // times always restores the menu's own tip.
        if (!_dicaOriginal.ContainsKey(item))
            _dicaOriginal[item] = item.ToolTip as string;
        // The menu is only dimmed, not disabled, so it can still be clicked. Access is decided
        // when it is opened.
        item.Opacity = pode ? 1 : 0.45;
        item.ToolTip = pode ? _dicaOriginal[item] : "Precisa da senha de um administrador para abrir";
    }

    private static Duplex LadoDe(DocumentItem item)
        => item.Settings.Imposition == ImpositionMode.SaddleStitchBooklet ? item.Settings.BookletDuplex : item.Settings.Duplex;

    private static void GravarLado(DocumentItem item, Duplex lado)
    {
        if (item.Settings.Imposition == ImpositionMode.SaddleStitchBooklet)
        {
            // A booklet never takes simplex. The request is dropped and the side pending item
            // stays unresolved.
            if (lado == Duplex.Simplex)
                return;
            item.Settings.BookletDuplex = lado;
        }
        else
        {
            item.Settings.Duplex = lado;
        }
        item.Resolver(Pendencia.Lado);
    }

    /// <summary>O arquivo sai em frente e verso?</summary>
    private static bool ViraFolha(DocumentItem item) => LadoDe(item) != Duplex.Simplex;

    /// <summary>
    /// Decide por onde as páginas viram. Com as duas bordas liberadas, abre a janela que
    /// mostra uma folha virada; com uma só, usa essa sem perguntar, porque quem pode só
    /// uma não vai escolher a outra. Devolve null se o operador desistiu.
    /// </summary>
    private Duplex? PerguntarBorda(IReadOnlyList<DocumentItem> alvos, Duplex atual)
    {
        var r = _usuarios.Rights;

        if (!r.Sides.LongEdge && !r.Sides.ShortEdge)
        {
            Aviso.Show(this, "Este usuário não pode imprimir em frente e verso.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        // With only one edge allowed, that edge is used without showing the window: only the long
        // edge gives Vertical, only the short edge gives Horizontal.
        if (!r.Sides.ShortEdge) return Duplex.Vertical;
        if (!r.Sides.LongEdge)  return Duplex.Horizontal;

        var janela = new FlipEdgeWindow(alvos, atual, r, _preview) { Owner = this };
        // Cancelling the window returns null, the same as when no duplex at all is allowed.
        return janela.ShowDialog() == true ? janela.Edge : null;
    }

    // ---------------------------------------------------------------
    // Virar página
    // ---------------------------------------------------------------

    private void CtxFlipEdge_Click(object sender, RoutedEventArgs e)
        => AbrirVirada(AlvosDoMenu(sender));

    private void Btn_FlipEdge_Click(object sender, RoutedEventArgs e)
        => AbrirVirada(EditaveisDaSelecao());
}
