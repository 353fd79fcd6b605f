/*
 * Handles several main-window jobs: copying an order folder's files to disk along with
 * production-order PDFs, per-file color profiles, syncing presets and color profiles with the
 * licensed account, the scale chips and scale label, the preview's page slider and enlarged
 * preview window, a step trace file, and renaming a file on disk. Several flags (_loadingPanel,
 * _loading, _mexendoNaEscala, _mexendoNaBarra) are set while code itself changes controls, so the
 * matching event handlers skip their work instead of writing back or redrawing. Account calls run
 * only when the license state has a secret, and network failures fall back to what is already on
 * screen.
 */
#pragma warning disable CA1416

using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Licensing;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    // Salvar a pasta inteira no disco
    // ------------------------------------------------------------------

    private void SalvarPastaNoDisco(OrderGroup pasta)
    {
        var arquivos = TodosDoPedido(pasta).Where(i => !string.IsNullOrWhiteSpace(i.FilePath)).ToList();
        if (arquivos.Count == 0)
        {
            Lbl_Progress.Text = "Esta pasta não tem arquivo nenhum para salvar.";
            return;
        }

        var dialogo = new OpenFolderDialog();
        dialogo.Title = Idioma.T("Onde salvar a pasta");
        dialogo.Multiselect = false;
        // The last chosen folder is offered only while it still exists; otherwise the dialog opens
        // at its own default location.
        if (!string.IsNullOrWhiteSpace(_settings.LastChosenFolder) && Directory.Exists(_settings.LastChosenFolder))
        {
            dialogo.InitialDirectory = _settings.LastChosenFolder;
        }

        // Passo records the step in the title and trace file before the modal dialog, so a crash
        // inside the dialog leaves this step as the last trace line; FimDoPasso only restores the
        // title.
        Passo("abrindo a janela de pastas do Windows");
        TrazerJanelaDoWindowsParaATela();
        // ShowDialog returns a nullable bool, and only true counts as a choice; cancel or close
        // returns with nothing written.
        var escolheu = dialogo.ShowDialog(this) == true;
        FimDoPasso();
        if (!escolheu)
        {
            return;
        }

        var onde = dialogo.FolderName;
        try
        {
            // The copy always goes into a new subfolder named from the cleaned title, never
            // merging into an existing one: title "Pedido: 12" becomes "Pedido- 12", and if that
            // is taken, "Pedido- 12 (2)".
            var destino = PastaLivre(onde, LimparNome(pasta.Title));
            Directory.CreateDirectory(destino);

            var copiados = 0;
            var pulados = new List<string>();
            // Each copy has its own try, so a failing file is recorded with its error message and
            // the remaining files still copy; ArquivoLivre gives items that share a file name
            // distinct targets.
            foreach (var item in arquivos)
            {
                try
                {
                    var alvo = ArquivoLivre(destino, Path.GetFileName(item.FilePath!));
                    File.Copy(item.FilePath!, alvo);
                    copiados++;
                }
                catch (Exception erro)
                {
                    pulados.Add(Path.GetFileName(item.FilePath!) + " (" + erro.Message + ")");
                }
            }

            // Order sheets are written after the copies; the result is the saved PDF names joined,
            // or an empty string when there are none or writing failed.
            var ordem = GravarOrdemDoPedido(pasta, arquivos, destino);

            // The parent folder the user picked is remembered, not the subfolder created inside
            // it.
            _settings.LastChosenFolder = onde;
            SettingsStore.Save(_settings);

            // Example result: "Pasta "X" salva em D:\X: 3 arquivos e Ordem de produção.pdf.
            // Ficaram de fora: a.pdf (message)."
            var texto = $"Pasta \"{pasta.Title}\" salva em {destino}: " +
                        (copiados == 1 ? "1 arquivo" : $"{copiados} arquivos");
            if (ordem.Length > 0)
            {
                texto += " e " + ordem;
            }

            if (pulados.Count > 0)
            {
                texto += ". Ficaram de fora: " + string.Join(", ", pulados);
            }

            Lbl_Progress.Text = texto + ".";
        }
        catch (Exception erro)
        {
            // Reached when creating the folder or saving settings throws; files already copied
            // stay where they are.
            Aviso.Show(this, "Não deu para salvar a pasta.\n\n" + erro.Message, TituloBase,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes one PDF per sheet into the destination; returns the names for the status message, or
    /// an empty string on any exception so the folder save never fails because of the order sheets.
    /// </summary>
    private string GravarOrdemDoPedido(OrderGroup pasta, List<DocumentItem> arquivos, string destino)
    {
        try
        {
            var folhas = FolhasDaOrdem(pasta, arquivos);
            if (folhas.Count == 0)
            {
                return "";
            }

            var construtor = BuildCoverBuilder();
            var nomes = new List<string>();
            for (var i = 0; i < folhas.Count; i++)
            {
                // A single sheet gets a plain name; several are numbered from 1, e.g. "Ordem de
                // produção 1.pdf", "Ordem de produção 2.pdf".
                var nome = folhas.Count == 1 ? "Ordem de produção.pdf" : $"Ordem de produção {i + 1}.pdf";
                var caminho = ReceiptFileWriter.Salvar(construtor, folhas[i], Path.Combine(destino, nome));
                // The reported name comes from the path Salvar returns rather than the one
                // requested.
                nomes.Add(Path.GetFileName(caminho));
            }

            return string.Join(", ", nomes);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Turns the copied items into order sheets: any mode other than PorArquivo makes PorPedido
    /// plan from all items together, while PorArquivo plans one sheet per item, passing the same
    /// catalog, user, flag and hidden fields.
    /// </summary>
    private List<ReceiptData> FolhasDaOrdem(OrderGroup pasta, List<DocumentItem> alvos)
    {
        var catalogo = CatalogoDeProducao();
        var usuario = _usuarios.CurrentName;
        var itens = alvos.Select(BuildReceiptItem).ToList();

        if (_settings.OrderReceiptMode != OrderReceiptMode.PorArquivo)
        {
            return ReceiptPlanner.PorPedido(itens, catalogo, usuario, true, _settings.ReceiptHiddenFields);
        }

        return itens.Select(r =>
            ReceiptPlanner.PorArquivo(r, catalogo, usuario, true, _settings.ReceiptHiddenFields)).ToList();
    }

    /// <summary>
    /// Tries the plain name, then "name (2)" up to "name (499)", then a GUID suffix; a file with
    /// the name also counts as taken because it would block creating the folder.
    /// </summary>
    private static string PastaLivre(string onde, string nome)
    {
        var destino = Path.Combine(onde, nome);
        if (!Directory.Exists(destino) && !File.Exists(destino))
        {
            return destino;
        }

        for (var i = 2; i < 500; i++)
        {
            destino = Path.Combine(onde, $"{nome} ({i})");
            if (!Directory.Exists(destino) && !File.Exists(destino))
            {
                return destino;
            }
        }

        return Path.Combine(onde, $"{nome} ({Guid.NewGuid():N})");
    }

    /// <summary>
    /// Same numbering as PastaLivre, but the suffix goes before the extension: "nota.pdf" becomes
    /// "nota (2).pdf", then "nota (3).pdf".
    /// </summary>
    private static string ArquivoLivre(string destino, string nome)
    {
        var caminho = Path.Combine(destino, nome);
        if (!File.Exists(caminho))
        {
            return caminho;
        }

        var semExt = Path.GetFileNameWithoutExtension(nome);
        var ext = Path.GetExtension(nome);
        for (var i = 2; i < 500; i++)
        {
            caminho = Path.Combine(destino, $"{semExt} ({i}){ext}");
            if (!File.Exists(caminho))
            {
                return caminho;
            }
        }

        return Path.Combine(destino, $"{semExt} ({Guid.NewGuid():N}){ext}");
    }

    /// <summary>
    /// Makes a folder name from a title: null or blank gives "Pasta"; each invalid file-name
    /// character becomes '-', and trailing dots and spaces are cut since Windows drops them; e.g.
    /// "Report:." becomes "Report-", and "..." ends empty and gives "Pasta".
    /// </summary>
    private static string LimparNome(string titulo)
    {
        var nome = (titulo ?? "").Trim();
        if (nome.Length == 0)
        {
            return "Pasta";
        }

        foreach (var invalido in Path.GetInvalidFileNameChars())
        {
            nome = nome.Replace(invalido, '-');
        }

        nome = nome.TrimEnd('.', ' ');
        return nome.Length == 0 ? "Pasta" : nome;
    }

    // ------------------------------------------------------------------
    // Perfil de cor por arquivo e predefinições na conta
    // ------------------------------------------------------------------

    private void LigarPerfisNaConta()
    {
        // Runs after a color profile is registered locally; without a license secret nothing is
        // sent and the profile stays only on this machine.
        PerfisNaTela.AoCadastrar = async (nome) =>
        {
            var estado = _licenca.State;
            if (estado == null || string.IsNullOrEmpty(estado.Secret))
            {
                return;
            }

            try
            {
                await PerfisNaConta.EnviarAsync(nome, _licenca.MachineCode, estado.Secret);
            }
            catch
            {
                // o perfil ficou salvo aqui, mandado depois
            }
        };
    }

    /// <summary>
    /// Fills the profile list so the file's current profile is among the items, fills the intent
    /// list only once, and hides the profile box when the file has none; display-only callers wrap
    /// it in _loadingPanel so DocIcc_Changed does not write the shown values back.
    /// </summary>
    private void MostrarPerfilDeCor(PrintProfile s)
    {
        Cmb_DocIcc.ItemsSource = PerfisNaTela.Itens(s.IccProfile);
        SelectByValue(Cmb_DocIcc, s.IccProfile ?? "");
        if (Cmb_DocIccIntent.ItemsSource == null)
        {
            Cmb_DocIccIntent.ItemsSource = PerfisNaTela.Intencoes();
        }

        SelectByValue(Cmb_DocIccIntent, s.IccIntent);
        Lbl_DocIccAviso.Text = Idioma.T(
            "Com perfil escolhido, deixe o driver em \"Sem ajuste de cor\" em Configurações da impressora, senão a cor é corrigida duas vezes.");
        Box_DocIcc.Visibility = string.IsNullOrWhiteSpace(s.IccProfile) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shared handler for both color combos: the sender decides whether the intent or the profile
    /// is applied to the selected items.
    /// </summary>
    private void DocIcc_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPanel)
        {
            return;
        }

        if (sender == Cmb_DocIccIntent)
        {
            // An empty selection, as when a combo's list is replaced, is ignored instead of being
            // applied.
            if (Cmb_DocIccIntent.SelectedIndex < 0)
            {
                return;
            }

            // ValueOr is given Colorimetrica as the fallback intent.
            var intencao = ValueOr(Cmb_DocIccIntent, IccIntent.Colorimetrica);
            ApplyToSelected(i => i.Settings.IccIntent = intencao, false);
            return;
        }

        if (Cmb_DocIcc.SelectedIndex < 0)
        {
            return;
        }

        UsarPerfil(ValueOr(Cmb_DocIcc, ""));
    }

    /// <summary>
    /// A null result means nothing was registered; the list is rebuilt under _loadingPanel so
    /// DocIcc_Changed ignores the rebuild, and the new profile is then applied once through
    /// UsarPerfil.
    /// </summary>
    private void CadastrarIcc_Click(object sender, RoutedEventArgs e)
    {
        var cadastrado = PerfisNaTela.Cadastrar(this);
        if (cadastrado == null)
        {
            return;
        }

        _loadingPanel = true;
        try
        {
            Cmb_DocIcc.ItemsSource = PerfisNaTela.Itens(cadastrado);
            SelectByValue(Cmb_DocIcc, cadastrado);
        }
        finally
        {
            _loadingPanel = false;
        }

        UsarPerfil(cadastrado);
    }

    /// <summary>
    /// An empty string means no profile: it is stored on the selected items and the profile box is
    /// hidden.
    /// </summary>
    private void UsarPerfil(string perfil)
    {
        ApplyToSelected(i => i.Settings.IccProfile = perfil, false);
        Box_DocIcc.Visibility = perfil.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    // Ao abrir o menu das predefinições, confere a conta: se outra máquina mudou a lista
    // (ou zerou a conta), tinha que aparecer aqui. Sem nova ida ao servidor por 10s.
    // Se a lista mudou, refaz a lista e a que está na tela.
    private async void Preset_DropDownOpened(object sender, EventArgs e)
    {
        // _consultandoConta blocks a second sync while one is still awaiting; the timestamp is
        // taken before the await, so repeated openings within 10 seconds are skipped even if the
        // last call failed.
        if (_consultandoConta)
        {
            return;
        }

        if (DateTime.UtcNow - _ultimaConsultaDaConta < TimeSpan.FromSeconds(10))
        {
            return;
        }

        _consultandoConta = true;
        _ultimaConsultaDaConta = DateTime.UtcNow;
        try
        {
            // Exceptions are caught here because this is an async void handler, where an escaping
            // exception would go to the dispatcher.
            await SincronizarPredefinicoesAsync();
        }
        catch
        {
            // sem internet, segue com o que está na tela
        }
        finally
        {
            _consultandoConta = false;
        }
    }

    /// <summary>
    /// Hooks up profile upload if it is not hooked yet, then syncs color profiles and presets with
    /// the account; without a license secret nothing is contacted.
    /// </summary>
    private async Task SincronizarPredefinicoesAsync()
    {
        if (PerfisNaTela.AoCadastrar == null)
        {
            LigarPerfisNaConta();
        }

        var estado = _licenca.State;
        if (estado == null || string.IsNullOrEmpty(estado.Secret))
        {
            return;
        }

        // os perfis de cor vão junto, pra aparecer em todas as máquinas
        try
        {
            // The profile sync has its own empty catch, so a failure there still lets the preset
            // sync below run.
            if (await PerfisNaConta.SincronizarAsync(_licenca.MachineCode, estado.Secret))
            {
                // When profiles changed, the panel is redrawn for the grid's current item, or else
                // the first selected item.
                var mostrado = (Grid_Documents.SelectedItem as DocumentItem) ??
                               SelectedItems().FirstOrDefault();
                if (mostrado != null)
                {
                    _loadingPanel = true;
                    try
                    {
                        MostrarPerfilDeCor(mostrado.Settings);
                    }
                    finally
                    {
                        _loadingPanel = false;
                    }
                }
            }
        }
        catch
        {
        }

        bool mudou;
        try
        {
            // On failure the method returns before touching the preset combo or the active preset.
            mudou = await PredefinicoesNaConta.SincronizarAsync(_settings, _licenca.MachineCode, estado.Secret);
        }
        catch
        {
            // sem internet continua mostrando o que estava na tela
            return;
        }

        if (!mudou)
        {
            return;
        }

        // If the active preset name (compared ignoring case) no longer exists after the sync, the
        // first preset becomes active, or "" when the list is empty.
        if (!_settings.Profiles.Any(p => string.Equals(p.Name, _settings.ActiveProfileName,
                StringComparison.CurrentCultureIgnoreCase)))
        {
            _settings.ActiveProfileName = _settings.Profiles.FirstOrDefault()?.Name ?? "";
        }

        _loading = true;
        FillPresetCombo();
        _loading = false;
        // After the combo is refilled, the preset of the selected files is shown again.
        MostrarPredefinicaoDoArquivo(SelectedItems());
    }

    // Esta máquina não tem controle do servidor: desligar o controle daqui não apagaria o
    // que a outra máquina definiu. A lista volta a ser o padrão só aqui; o servidor fica
    // como está até alguém controlar a conta de verdade.
    private void ZerarPredefinicoesDaConta()
    {
        // Acts only when the presets were tied to the account or waiting to be uploaded; otherwise
        // the local list is kept.
        if (!_settings.PredefinicoesNaConta && !_settings.PredefinicoesPendentes)
        {
            return;
        }

        // The list comes from a freshly created default settings object, and the flags and stamp
        // tying it to the account are cleared.
        _settings.Profiles = AppSettings.CreateDefault().Profiles;
        _settings.PredefinicoesNaConta = false;
        _settings.PredefinicoesCarimbo = "";
        _settings.PredefinicoesPendentes = false;
        try
        {
            // A failed save is ignored, so the on-screen list still resets to the defaults.
            SettingsStore.Save(_settings);
        }
        catch
        {
        }

        _loading = true;
        FillPresetCombo();
        _loading = false;
    }

    /// <summary>
    /// Without a license secret the list is marked pending and saved, which also makes
    /// ZerarPredefinicoesDaConta act on it later; any exception, including from that save, is
    /// swallowed.
    /// </summary>
    private async Task EnviarPredefinicoesAsync()
    {
        try
        {
            var estado = _licenca.State;
            if (estado == null || string.IsNullOrEmpty(estado.Secret))
            {
                _settings.PredefinicoesPendentes = true;
                SettingsStore.Save(_settings);
                return;
            }

            await PredefinicoesNaConta.EnviarAsync(_settings, _licenca.MachineCode, estado.Secret);
        }
        catch
        {
            // a lista já ficou salva neste computador; mandada na próxima vez
        }
    }

    // ------------------------------------------------------------------
    // A escala em que a folha está, e os chips "Ajustar à página / Reduzir / Real"
    // ------------------------------------------------------------------

    private void EscalaDaFolhaMontada(int? porcentagem)
    {
        // Stores the percentage of the sheet just assembled (null when unknown) and refreshes the
        // chips and scale label.
        _escalaDaFolha = porcentagem;
        SincronizarEscalaDaPrevia();
    }

    private void ChipEscala_Checked(object sender, RoutedEventArgs e)
    {
        // Skipped while SincronizarEscalaDaPrevia is setting the chips itself or the panel is
        // loading, so those changes do not loop back into the combo.
        if (_mexendoNaEscala || _loadingPanel)
        {
            return;
        }

        var modo = EscalaDoChip(sender);
        if (!modo.HasValue)
        {
            return;
        }

        // Dispara o mesmo caminho de antes: grava nas configurações e no arquivo, e redesenha a folha.
        SelectByValue(Cmb_DocScale, modo.Value);
    }

    /// <summary>
    /// Maps each scale chip to its mode; any other sender gives null and the click is ignored.
    /// </summary>
    private ScaleMode? EscalaDoChip(object? quem)
    {
        if (quem == Rb_EscAjustar)     return ScaleMode.FitToPage;
        if (quem == Rb_EscReduzir)     return ScaleMode.ShrinkToFit;
        if (quem == Rb_EscReal)        return ScaleMode.ActualSize;
        if (quem == Rb_EscPersonalizada) return ScaleMode.Custom;
        return null;
    }

    private void SincronizarEscalaDaPrevia()
    {
        // Returns while the chips do not exist yet.
        if (Rb_EscAjustar == null)
        {
            return;
        }

        var modo = (Cmb_DocScale.SelectedItem as ComboItem<ScaleMode>)?.Value;
        // The previous flag value is restored instead of false, so a call nested inside another
        // guarded change keeps the outer guard on.
        var jaEstava = _mexendoNaEscala;
        _mexendoNaEscala = true;
        try
        {
            Rb_EscAjustar.IsChecked = modo == ScaleMode.FitToPage;
            Rb_EscReduzir.IsChecked = modo == ScaleMode.ShrinkToFit;
            Rb_EscReal.IsChecked = modo == ScaleMode.ActualSize;
            Rb_EscPersonalizada.IsChecked = modo == ScaleMode.Custom;
        }
        finally
        {
            _mexendoNaEscala = jaEstava;
        }

        // Reduzir só escolhe o modo; a porcentagem aparece quando a folha é montada, junto com a
        // escala de verdade. O Ajustar já diz a escala sozinho (85% por exemplo). O Real é 100%.
        var automatico = modo is ScaleMode.FitToPage or ScaleMode.ShrinkToFit;
        // Examples: ActualSize shows "Escala: 100%"; Custom with "150" in the zoom box shows
        // "Escala: 150%"; FitToPage with a sheet at 85 shows "Escala: 85%"; ShrinkToFit before any
        // sheet was assembled, or no selected mode, gives "" and the label is hidden.
        var texto = modo switch
        {
            ScaleMode.ActualSize => "Escala: 100%",
            ScaleMode.Custom => "Escala: " + PorcentagemEscrita() + "%",
            _ => automatico && _escalaDaFolha.HasValue ? $"Escala: {_escalaDaFolha.Value}%" : ""
        };

        Lbl_EscalaAtual.Text = texto;
        Lbl_EscalaAtual.Visibility = texto.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The tooltip applies only to the automatic modes, whose percentage depends on the sheet
        // on screen.
        Lbl_EscalaAtual.ToolTip = automatico && texto.Length > 0
            ? "Conta da folha que está na tela. Páginas de tamanhos diferentes dão porcentagens diferentes."
            : null;
    }

    private string PorcentagemEscrita()
    {
        // Text that is not a whole number, or is zero or negative, is shown as 100.
        return int.TryParse(Txt_DocZoom.Text, out var pct) && pct > 0 ? pct.ToString() : "100";
    }

    private void MostrarFolhasSeDiferir()
    {
        if (Box_Folhas == null)
        {
            return;
        }

        // The sheets box shows only when the page and sheet labels differ as exact text, e.g. "4"
        // pages printed on "2" sheets.
        var difere = !string.Equals(Lbl_Pages.Text, Lbl_Sheets.Text, StringComparison.Ordinal);
        Box_Folhas.Visibility = difere ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Example: (3, 10) gives "3 de 10 páginas"; a total of 1 uses the singular.
    /// </summary>
    private static string TextoDaPagina(int qual, int total) =>
        total == 1 ? "1 de 1 página" : $"{qual} de {total} páginas";

    // -------------------------------------------------------------
    // A barra de baixo da prévia: uma bolinha por folha.
    // -------------------------------------------------------------

    private void SincronizarBarraDasFolhas(int lado, int lados)
    {
        // Returns while the slider does not exist yet.
        if (Sld_Pagina == null)
        {
            return;
        }

        // Slider values are zero-based sides: with 4 sides and side 7 the maximum is 3 and the
        // value is clamped to 3; with 0 sides both are 0 and the slider is disabled.
        _ladosDaPrevia = lados;
        var jaEstava = _mexendoNaBarra;
        // The guard stops Pagina_ValueChanged from redrawing the preview for a value set by code.
        _mexendoNaBarra = true;
        try
        {
            Sld_Pagina.Maximum = Math.Max(0, lados - 1);
            Sld_Pagina.Value = Math.Clamp(lado, 0, Math.Max(0, lados - 1));
            Sld_Pagina.IsEnabled = lados > 1;
        }
        finally
        {
            _mexendoNaBarra = jaEstava;
        }
    }

    private void Pagina_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // While dragging, Pagina_ValueChanged only updates the page label, so the side is not
        // redrawn for every step.
        _arrastandoABarra = true;
    }

    private void Pagina_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _arrastandoABarra = false;
        if (_previewItem != null)
        {
            // On release the preview is drawn once for the side the thumb ended on.
            ShowPreview(_previewItem, (int)Sld_Pagina.Value);
        }
    }

    private void Pagina_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_mexendoNaBarra || _previewItem == null)
        {
            return;
        }

        if (_arrastandoABarra)
        {
            // The slider is zero-based and the label one-based: value 2 shows "3 de N páginas".
            var folha = (int)e.NewValue + 1;
            Lbl_PageNav.Text = TextoDaPagina(folha, _ladosDaPrevia);
            return;
        }

        ShowPreview(_previewItem, (int)e.NewValue);
    }

    // -------------------------------------------------------------
    // Prévia ampliada
    // -------------------------------------------------------------

    private void AmpliarPrevia_Click(object sender, RoutedEventArgs e)
    {
        // Only one enlarged window exists at a time: it is created and owned on the first click,
        // the Closed handler clears the field so a later click makes a new one, and another click
        // just brings it forward.
        if (_ampliada == null)
        {
            // As setas dentro desta tela pedem uma leitura nova do outro lado do PDF: a mesma que o
            // Prev/Next da aba de baixo pedem.
            _ampliada = new PreviaAmpliadaWindow(
                () => { if (Btn_PrevPage.IsEnabled) PrevPage_Click(this, new RoutedEventArgs()); },
                () => { if (Btn_NextPage.IsEnabled) NextPage_Click(this, new RoutedEventArgs()); })
            {
                Owner = this
            };
            _ampliada.Closed += (_, _) => _ampliada = null;
            _ampliada.Show();
        }
        else
        {
            _ampliada.Activate();
        }

        // Always runs, so a new or reactivated window shows the current preview straight away.
        AtualizarAmpliada();
    }

    /// <summary>
    /// Copies the main preview into the enlarged window: the image only if it is visible and set,
    /// the scale text only if its label is visible, and the enabled state of both page buttons.
    /// </summary>
    private void AtualizarAmpliada()
    {
        if (_ampliada == null)
        {
            return;
        }

        var imagem = Img_Preview.Visibility == Visibility.Visible && Img_Preview.Source != null
            ? Img_Preview.Source
            : null;

        _ampliada.Mostrar(imagem,
            Lbl_PreviewHint.Text,
            Lbl_SelectedName.Text,
            Lbl_PageNav.Text,
            Lbl_PreviewCaption.Text,
            Lbl_EscalaAtual.Visibility == Visibility.Visible ? Lbl_EscalaAtual.Text : "",
            Btn_PrevPage.IsEnabled,
            Btn_NextPage.IsEnabled);
    }

    private static string ColoridasDe(DocumentItem item)
    {
        // Without a page count or analyzed pages there is no color count to show.
        if (item.PageCount <= 0 || item.Pages.Count == 0)
        {
            return "-";
        }

        // Páginas que a análise de cor não viu (BlackWhite) mostram "-" em vez do número.
        return item.Pages.Any(p => p.Color == PageColor.BlackWhite) ? "-" : item.ColorPageCount.ToString();
    }

    // O que o programa fez pela última vez. Se ele travar sem aviso (GC do Monitor, interop
    // do Windows que mata o processo inteiro), não sobra nada na tela - e todo travar vira
    // "sei lá o que aconteceu". Este arquivo guarda onde estava, e sobrevive ao processo morrer.
    private static string CaminhoDoRastro =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            TituloBase, "rastro.txt");

    /// <summary>
    /// The title gets the translated step, while the trace file gets the untranslated text with a
    /// millisecond timestamp; each part has its own try, so a failure in one does not stop the
    /// other.
    /// </summary>
    private void Passo(string onde)
    {
        try
        {
            Title = TituloBase + "  -  " + Idioma.T(onde);
        }
        catch
        {
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CaminhoDoRastro)!);
            var arquivo = new FileInfo(CaminhoDoRastro);
            // Past 500,000 bytes the file is deleted before appending, so the trace starts over
            // instead of growing without limit.
            if (arquivo.Exists && arquivo.Length > 500_000)
            {
                File.Delete(CaminhoDoRastro);
            }
            File.AppendAllText(CaminhoDoRastro, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + onde + Environment.NewLine);
        }
        catch
        {
            // difícil achar falha na hora de gravar relatório de falha
        }
    }

    /// <summary>
    /// Only restores the title; the trace file keeps the last step that was written.
    /// </summary>
    private void FimDoPasso()
    {
        try
        {
            Title = TituloBase;
        }
        catch
        {
        }
    }

    // ------------------------------------------------------------------
    // Renomear arquivo (botão direito na lista)
    // ------------------------------------------------------------------

    private void CtxRenomear_Click(object sender, RoutedEventArgs e)
    {
        // Without a target item the menu click does nothing.
        var item = MenuItemTarget(sender);
        if (item == null)
        {
            return;
        }

        // O menu ainda está na tela quando este clique é tratado: um aviso ou uma janela
        // aberta na hora nasce atrás dele, e o programa parece travado até clicar em outro
        // lugar. Abre depois que o menu fechar.
        DepoisDoMenu(sender, () => Renomear(item));
    }

    /// <summary>
    /// Checks run in order: a path, not currently printing, still on disk; then the dialog is
    /// seeded with the name without its extension, since the extension stays as it is.
    /// </summary>
    private void Renomear(DocumentItem item)
    {
        if (string.IsNullOrWhiteSpace(item.FilePath))
        {
            Lbl_Progress.Text = "Este arquivo não tem caminho no computador.";
            return;
        }

        if (EmImpressao(item))
        {
            Aviso.Show(this, "Este arquivo está sendo impresso agora. Espere terminar para renomear.",
                "Renomear o arquivo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!File.Exists(item.FilePath))
        {
            Aviso.Show(this, "O arquivo não está mais no lugar:\n\n" + item.FilePath,
                "Renomear o arquivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var extensao = Path.GetExtension(item.FilePath);
        var rotuloDoNome = extensao.Length > 0
            ? "Nome do arquivo (o " + extensao + " não muda):"
            : "Nome do arquivo:";

        var dialogo = new NameDialog("Renomear o arquivo", rotuloDoNome,
            Path.GetFileNameWithoutExtension(item.FilePath))
        {
            Owner = this
        };
        if (dialogo.ShowDialog() != true)
        {
            return;
        }

        // Planejar turns the typed name into the new path, an error text when it cannot be used,
        // and whether the name actually changed.
        var plano = RenomeioDeArquivo.Planejar(item.FilePath, dialogo.Value);
        if (!plano.Ok)
        {
            Aviso.Show(this, plano.Erro, "Renomear o arquivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!plano.Mudou)
        {
            Lbl_Progress.Text = "O arquivo continua com o mesmo nome.";
            return;
        }

        // The old path is kept because list items are matched by it after the move.
        var velho = item.FilePath;
        try
        {
            // A failed move leaves the file and every list item unchanged.
            File.Move(velho, plano.Caminho);
        }
        catch (Exception ex)
        {
            Aviso.Show(this,
                "Não deu para renomear o arquivo.\n\n" + ex.Message +
                "\n\nSe ele estiver aberto no Acrobat ou no navegador, feche e tente de novo.",
                "Renomear o arquivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // o mesmo arquivo pode estar na lista mais de uma vez (uma folha cabe em várias pastas)
        var mesmo = _items.Where(i => string.Equals(i.FilePath, velho, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var i in mesmo)
        {
            i.RenomeadoPara(plano.Caminho);
        }

        // The preview cache entry for the old path is dropped before the preview and group totals
        // are refreshed.
        _preview.Invalidate(velho);
        RefreshPreview();
        UpdateGroupTotals();

        var novoNome = Path.GetFileName(plano.Caminho);
        // The count of folders is mentioned only when more than one list entry pointed at the
        // file.
        Lbl_Progress.Text = mesmo.Count > 1
            ? $"Renomeado para \"{novoNome}\", em {mesmo.Count} pastas da lista."
            : "Renomeado para \"" + novoNome + "\".";
    }
}
