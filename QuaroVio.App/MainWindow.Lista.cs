using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Instructions;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;
using QuaroVio.Core.Production;
using QuaroVio.Core.Routing;

namespace QuaroVio.App;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    // A lista e as pastas
    // ------------------------------------------------------------------

    /// <summary>Os arquivos na ordem da tela: pasta por pasta, parte por parte.</summary>
    private List<DocumentItem> VisibleItems() => _view.View.OfType<DocumentItem>().ToList();

    /// <summary>A pasta de quem chamou: o cabeçalho da pasta, o menu dele, a pasta vazia ou uma linha.</summary>
    private static OrderGroup? GroupOf(object sender)
    {
        var contexto = (sender as FrameworkElement)?.DataContext ?? (sender as FrameworkContentElement)?.DataContext;
        // O cabeçalho de uma parte ou subpasta não é a pasta: desce até um arquivo dela.
        while (contexto is CollectionViewGroup grupo && grupo.Name is not OrderGroup)
            contexto = grupo.Items.FirstOrDefault();
        return contexto switch
        {
            CollectionViewGroup grupo => (OrderGroup)grupo.Name,
            OrderGroup pasta => pasta,
            DocumentItem item => item.Group,
            _ => null,
        };
    }

    /// <summary>Os arquivos da pasta, na ordem da tela.</summary>
    private List<DocumentItem> ItemsOf(OrderGroup group) => VisibleItems().Where(i => i.Group == group).ToList();

    private List<DocumentItem> TodosDoPedido(OrderGroup pasta) => ItemsOf(pasta);

    /// <summary>As ordens de produção diferentes do pedido, na ordem em que aparecem ("ORDEM 1", "ORDEM 2").</summary>
    private List<ProductionChoice> Ordens(OrderGroup group)
    {
        var ordens = new List<ProductionChoice>();
        foreach (var item in ItemsOf(group))
        {
            var ordem = item.Production ?? group.Production;
            if (ordem.Tocado && !ordens.Contains(ordem))
                ordens.Add(ordem);
        }
        return ordens;
    }

    /// <summary>As pastas da lista: as que têm arquivo, na ordem da tela, e depois as vazias.</summary>
    private List<OrderGroup> Pastas() =>
        VisibleItems().Select(i => i.Group).OfType<OrderGroup>().Distinct().Concat(_pastasVazias).ToList();

    /// <summary>O rodapé: qual arquivo está aberto, de quantos, e as setas de ir e voltar.</summary>
    private void UpdateFilePosition()
    {
        var lista = VisibleItems();
        var atual = Grid_Documents.SelectedItem as DocumentItem;
        int pos = atual is null ? -1 : lista.IndexOf(atual);
        int selecionados = Grid_Documents.SelectedItems.Count;

        Lbl_FilePosition.Text = lista.Count == 0 ? "" : pos < 0 ? $"{lista.Count} arquivo(s)" : $"{pos + 1} de {lista.Count}";
        Lbl_SelectedName.Text = selecionados > 1 ? $"{selecionados} arquivos selecionados" : atual?.FileName ?? "";
        Btn_PrevFile.IsEnabled = pos > 0;
        Btn_NextFile.IsEnabled = lista.Count > 0 && pos < lista.Count - 1;
    }

    private void PrevFile_Click(object sender, RoutedEventArgs e) => AndarNaLista(-1);

    private void NextFile_Click(object sender, RoutedEventArgs e) => AndarNaLista(+1);

    private void AndarNaLista(int passo)
    {
        var lista = VisibleItems();
        if (lista.Count == 0) return;
        int pos = Grid_Documents.SelectedItem is DocumentItem atual ? lista.IndexOf(atual) : -1;
        var proximo = lista[Math.Clamp(pos + passo, 0, lista.Count - 1)];
        Grid_Documents.SelectedItem = proximo;
        Grid_Documents.ScrollIntoView(proximo);
    }

    /// <summary>A pasta passa a receber os arquivos novos.</summary>
    private void AtivarPasta(OrderGroup pasta)
    {
        _pastaAtiva = pasta;
        if (pasta.Manual && !_pastasCriadas.Contains(pasta))
            _pastasCriadas.Add(pasta);
        AtualizarPastaAtiva();
    }

    /// <summary>Acende a pasta ativa e refaz a lista das pastas criadas que ficaram sem arquivo.</summary>
    private void AtualizarPastaAtiva()
    {
        var comArquivo = _items.Select(i => i.Group).OfType<OrderGroup>().ToHashSet();
        // A pasta ativa que saiu da lista deixa de receber arquivos.
        if (_pastaAtiva is not null && !comArquivo.Contains(_pastaAtiva) && !_pastasCriadas.Contains(_pastaAtiva))
            _pastaAtiva = null;
        foreach (var pasta in comArquivo.Concat(_pastasCriadas))
            pasta.Ativa = ReferenceEquals(pasta, _pastaAtiva);

        _pastasVazias.Clear();
        foreach (var pasta in _pastasCriadas.Where(p => !comArquivo.Contains(p)))
            _pastasVazias.Add(pasta);
        Lista_PastasVazias.ItemsSource ??= _pastasVazias;
        UpdateEmptyState();
    }

    /// <summary>As pastas fixadas sobem para o topo, na ordem em que o operador as deixou.</summary>
    private void AplicarOrdemDasPastas()
    {
        var pastas = _items.Select(i => i.Group).Distinct().ToList();
        OrdenarPastas(pastas.Where(p => p?.Fixada == true).OrderBy(p => p!.Ordem)
            .Concat(pastas.Where(p => p?.Fixada != true)).ToList());
    }

    /// <summary>Põe os arquivos na ordem das pastas dada, sem mudar a ordem dentro de cada pasta.</summary>
    private void OrdenarPastas(List<OrderGroup?> ordem)
    {
        var nova = ordem.SelectMany(p => _items.Where(i => i.Group == p)).ToList();
        if (!nova.SequenceEqual(_items))
        {
            _remanejando = true;
            try
            {
                for (int i = 0; i < nova.Count; i++)
                    _items.Move(_items.IndexOf(nova[i]), i);
            }
            finally { _remanejando = false; }
            Reagrupar();
            UpdateFilePosition();
            AtualizarColunaDeOrdem();
        }
        AtualizarPastaAtiva();
    }

    /// <summary>Refaz os grupos da lista (pasta, parte, subpasta) mantendo o que estava selecionado.</summary>
    private void Reagrupar()
    {
        var selecao = SelectedItems();
        // A lista não se refaz com uma célula em edição.
        Grid_Documents.CommitEdit(DataGridEditingUnit.Row, true);
        _restoringSelection = true;
        try
        {
            _view.View.Refresh();
            foreach (var item in selecao.Where(i => !Grid_Documents.SelectedItems.Contains(i)))
                Grid_Documents.SelectedItems.Add(item);
        }
        finally { _restoringSelection = false; }
    }

    private void NovaPasta_Click(object sender, RoutedEventArgs e)
    {
        var nome = NomeSugeridoDePasta.Sugerir([], Pastas().Select(p => p.Title));
        var dialogo = new NameDialog("Nova pasta", "Nome da pasta:", nome) { Owner = this };
        if (dialogo.ShowDialog() != true) return;
        AtivarPasta(new OrderGroup(dialogo.Value, "", null) { Manual = true });
        Lbl_Progress.Text = $"Pasta \"{dialogo.Value}\" criada. Os próximos arquivos entram nela.";
    }

    /// <summary>Todas as pastas numa tela só, para mudar a ordem e fixar no topo.</summary>
    private void OrganizarPastas_Click(object sender, RoutedEventArgs e)
    {
        var pastas = VisibleItems().Select(i => i.Group).OfType<OrderGroup>().Distinct().ToList();
        if (pastas.Count < 2)
        {
            Aviso.Show(this, "É preciso ter pelo menos duas pastas com arquivos para mudar a ordem.", "Organizar pastas", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var lista = new ListBox { Height = 300 };
        foreach (var pasta in pastas)
        {
            var linha = new StackPanel { Orientation = Orientation.Horizontal, Tag = pasta, Margin = new Thickness(2, 3, 2, 3) };
            linha.Children.Add(new CheckBox { IsChecked = pasta.Fixada, ToolTip = "Fixar no topo", VerticalAlignment = VerticalAlignment.Center });
            linha.Children.Add(new TextBlock { Text = pasta.Title, Margin = new Thickness(8, 0, 0, 0) });
            lista.Items.Add(linha);
        }

        void Mover(int passo)
        {
            if (lista.SelectedItem is not StackPanel linha) return;
            int de = lista.Items.IndexOf(linha), para = de + passo;
            if (para < 0 || para >= lista.Items.Count) return;
            lista.Items.RemoveAt(de);
            lista.Items.Insert(para, linha);
            lista.SelectedItem = linha;
        }

        var janela = new Window { Owner = this };
        Lic.Janela(janela, "Organizar pastas", 460);
        var cancelar = Lic.Botao("Cancelar");
        cancelar.IsCancel = true;
        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) => janela.DialogResult = true);
        salvar.IsDefault = true;
        var setas = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 8, 0, 0) };
        setas.Children.Add(Lic.Botao("Subir", null, (_, _) => Mover(-1)));
        setas.Children.Add(Lic.Botao("Descer", null, (_, _) => Mover(+1)));
        janela.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children =
            {
                Lic.Titulo("Organizar pastas"),
                Lic.Texto("Escolha uma pasta e suba ou desça. As marcadas ficam fixas no topo da lista, na ordem daqui."),
                lista,
                setas,
                Lic.Rodape(cancelar, salvar),
            },
        };
        if (janela.ShowDialog() != true) return;

        var linhas = lista.Items.OfType<StackPanel>().ToList();
        for (int i = 0; i < linhas.Count; i++)
        {
            var pasta = (OrderGroup)linhas[i].Tag;
            pasta.Fixada = ((CheckBox)linhas[i].Children[0]).IsChecked == true;
            pasta.Ordem = i;
        }
        OrdenarPastas(linhas.Select(l => (OrderGroup?)l.Tag).ToList());
        AplicarOrdemDasPastas();
    }

    private async void AdicionarNestaPasta_Click(object sender, RoutedEventArgs e)
    {
        if (GroupOf(sender) is { } pasta)
            await EscolherArquivosAsync(pasta);
    }

    private void DeleteOrder_Click(object sender, RoutedEventArgs e)
    {
        if (GroupOf(sender) is not { } pasta) return;
        var itens = ItemsOf(pasta);
        if (itens.Any(EmImpressao))
        {
            Aviso.Show(this, "Este pedido tem arquivos na fila de impressão. Espere eles saírem, ou cancele a impressão, para tirar o pedido da lista.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (itens.Count > 0 && Aviso.Show(this, $"Tirar o pedido \"{pasta.Title}\" da lista?\n\nOs arquivos na pasta não são apagados.",
                "Excluir este pedido", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _pastasCriadas.Remove(pasta);
        RemoverDaLista(itens);
        Lbl_Progress.Text = $"O pedido \"{pasta.Title}\" saiu da lista.";
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var selecao = SelectedItems();
        if (selecao.Count == 0) return;
        var saem = selecao.Where(i => !EmImpressao(i)).ToList();
        if (saem.Count == 0)
        {
            Aviso.Show(this, "Esses arquivos estão na fila de impressão. Espere eles saírem para tirar da lista.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        RemoverDaLista(saem);
        Lbl_Progress.Text = (saem.Count == 1 ? "1 arquivo saiu da lista." : $"{saem.Count} arquivos saíram da lista.")
            + (saem.Count < selecao.Count ? " Os que estão na fila ficaram." : "");
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0 && _pastasVazias.Count == 0) return;
        if (_items.Any(EmImpressao))
        {
            Aviso.Show(this, "Há arquivos na fila de impressão. Espere terminar, ou cancele a impressão, para limpar a lista.", TituloBase, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_items.Count > 0 && Aviso.Show(this, $"Tirar os {_items.Count} arquivo(s) da lista?\n\nOs arquivos no computador não são apagados.",
                "Limpar a lista", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        LimparListaParaSessao();
        Lbl_Progress.Text = "A lista está vazia.";
    }

    /// <summary>Tira os arquivos da lista; os que a leitura ainda não alcançou ficam de fora dela.</summary>
    private void RemoverDaLista(IReadOnlyCollection<DocumentItem> itens)
    {
        _remanejando = true;
        try
        {
            foreach (var item in itens)
            {
                if (!_analise.IsCompleted) _fora[item] = 0;
                _items.Remove(item);
            }
        }
        finally { _remanejando = false; }

        if (_previewItem is not null && itens.Contains(_previewItem))
            ShowPreview(null, 0);
        UpdateEmptyState();
        UpdateTotals();
        UpdatePreviewColumn();
        UpdateFilePosition();
        AtualizarColunaDeOrdem();
        AtualizarPastaAtiva();
    }

    // ------------------------------------------------------------------
    // A grade: teclas, duplo clique e linhas arrastadas
    // ------------------------------------------------------------------

    /// <summary>Arquivo que já está na fila não muda pela célula.</summary>
    private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is DocumentItem item && EmImpressao(item))
        {
            e.Cancel = true;
            Lbl_Progress.Text = "Este arquivo já está na fila de impressão: a configuração dele não muda agora.";
        }
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        // Delete numa caixa de texto da célula apaga o texto, não o arquivo.
        if (e.Key == Key.Delete && e.OriginalSource is not TextBoxBase && Keyboard.Modifiers == ModifierKeys.None)
        {
            Remove_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Grid_Documents_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // O nome na lista é só o do arquivo; o caminho inteiro aparece ao parar o mouse na linha.
        if (e.Row.Item is DocumentItem item)
            e.Row.ToolTip = item.FilePath;
    }

    private void Grid_Documents_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var origem = e.OriginalSource as DependencyObject;
        if (PaiDoTipo<ButtonBase>(origem) is null && PaiDoTipo<ComboBox>(origem) is null
            && PaiDoTipo<DataGridRow>(origem)?.Item is DocumentItem item)
            PrintSingle(item);
    }

    private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragItem = null;
        var origem = e.OriginalSource as DependencyObject;
        // Das caixas, botões e campos da linha não sai arrasto: o clique é deles.
        if (PaiDoTipo<ButtonBase>(origem) is not null || PaiDoTipo<ComboBox>(origem) is not null
            || PaiDoTipo<TextBoxBase>(origem) is not null || PaiDoTipo<ScrollBar>(origem) is not null)
            return;
        if (PaiDoTipo<DataGridRow>(origem)?.Item is not DocumentItem item) return;
        _dragItem = item;
        _dragStart = e.GetPosition(Grid_Documents);
    }

    private void Grid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragItem is null || e.LeftButton != MouseButtonState.Pressed) return;
        var agora = e.GetPosition(Grid_Documents);
        if (Math.Abs(agora.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(agora.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var selecao = SelectedItems();
        var arrastados = selecao.Contains(_dragItem) ? VisibleItems().Where(selecao.Contains).ToList() : [_dragItem];
        _dragItem = null;
        _reordenando = true;
        try { DragDrop.DoDragDrop(Grid_Documents, new DataObject(typeof(List<DocumentItem>), arrastados), DragDropEffects.Move); }
        finally { _reordenando = false; }
    }

    private void Grid_DragOver(object sender, DragEventArgs e)
    {
        // Arquivos de fora seguem para a janela, que mostra o véu.
        if (!e.Data.GetDataPresent(typeof(List<DocumentItem>))) return;
        e.Effects = LinhaDeReferencia(e) is null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>
    /// Linhas soltas em cima de outra linha entram antes dela, na pasta, parte e subpasta dela;
    /// soltas num cabeçalho, vão para o fim daquele grupo.
    /// </summary>
    private void Grid_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(List<DocumentItem>)) is not List<DocumentItem> arrastados) return;
        e.Handled = true;
        if (LinhaDeReferencia(e) is not { } alvo) return;
        var (referencia, depois) = alvo;
        arrastados.Remove(referencia);
        if (arrastados.Count == 0) return;

        _remanejando = true;
        try
        {
            foreach (var item in arrastados)
            {
                _items.Remove(item);
                item.Group = referencia.Group;
                item.Part = referencia.Part;
                item.Subfolder = referencia.Subfolder;
            }
            int pos = _items.IndexOf(referencia) + (depois ? 1 : 0);
            foreach (var item in arrastados)
                _items.Insert(pos++, item);
        }
        finally { _remanejando = false; }

        Grid_Documents.SelectedItems.Clear();
        foreach (var item in arrastados)
            Grid_Documents.SelectedItems.Add(item);
        Reagrupar();
        UpdateTotals();
        UpdateFilePosition();
        AtualizarColunaDeOrdem();
        AtualizarPastaAtiva();
    }

    /// <summary>A linha onde o arrasto vai soltar, e se entra depois dela (cabeçalho de grupo).</summary>
    private static (DocumentItem item, bool depois)? LinhaDeReferencia(DragEventArgs e)
    {
        var origem = e.OriginalSource as DependencyObject;
        if (PaiDoTipo<DataGridRow>(origem)?.Item is DocumentItem linha)
            return (linha, false);
        object? contexto = PaiDoTipo<GroupItem>(origem)?.DataContext;
        // O último arquivo do grupo, descendo pelas partes e subpastas.
        while (contexto is CollectionViewGroup grupo)
            contexto = grupo.Items.LastOrDefault();
        return contexto is DocumentItem ultimo ? (ultimo, true) : null;
    }

    private static T? PaiDoTipo<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T)
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    // ------------------------------------------------------------------
    // Arquivos chegando: botões, arrastar da área de trabalho e o véu
    // ------------------------------------------------------------------

    private async void AddFiles_Click(object sender, RoutedEventArgs e) => await EscolherArquivosAsync(null);

    /// <summary>A caixa de abrir do Windows; com <paramref name="pasta"/>, os arquivos vão direto para ela.</summary>
    private async Task EscolherArquivosAsync(OrderGroup? pasta)
    {
        if (_escolhendoArquivos) return;
        var dialogo = new OpenFileDialog
        {
            Title = Idioma.T("Adicionar arquivos"),
            Filter = TiposDeArquivo.FiltroDoWindows(),
            Multiselect = true,
        };
        if (Directory.Exists(_settings.LastChosenFolder))
            dialogo.InitialDirectory = _settings.LastChosenFolder;
        if (!AbrirCaixaDoWindows(() => dialogo.ShowDialog(this))) return;

        _settings.LastChosenFolder = Path.GetDirectoryName(dialogo.FileNames[0]) ?? "";
        await ReceberAsync(dialogo.FileNames, pasta);
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_escolhendoArquivos) return;
        var dialogo = new OpenFolderDialog { Title = Idioma.T("Adicionar pasta"), Multiselect = true };
        if (Directory.Exists(_settings.LastChosenFolder))
            dialogo.InitialDirectory = _settings.LastChosenFolder;
        if (!AbrirCaixaDoWindows(() => dialogo.ShowDialog(this))) return;

        _settings.LastChosenFolder = Path.GetDirectoryName(dialogo.FolderNames[0]) ?? "";
        await ReceberAsync(dialogo.FolderNames, null);
    }

    private bool AbrirCaixaDoWindows(Func<bool?> mostrar)
    {
        _escolhendoArquivos = true;
        Passo("abrindo a janela de arquivos do Windows");
        TrazerJanelaDoWindowsParaATela();
        try { return mostrar() == true; }
        finally
        {
            FimDoPasso();
            _escolhendoArquivos = false;
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // As linhas da própria lista só se soltam na grade.
        if (_reordenando || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        // Conta uma vez por arrasto o que vem: ver pasta no disco a cada movimento pesaria.
        if (_veuPastas < 0)
        {
            var caminhos = e.Data.GetData(DataFormats.FileDrop) as string[] ?? [];
            _veuPastas = caminhos.Count(Directory.Exists);
            _veuArquivos = caminhos.Count(TiposDeArquivo.Aceita);
            _veuServe = _veuPastas + _veuArquivos > 0;
            var partes = new List<string>();
            if (_veuPastas > 0) partes.Add(_veuPastas == 1 ? "1 pasta" : $"{_veuPastas} pastas");
            if (_veuArquivos > 0) partes.Add(_veuArquivos == 1 ? "1 arquivo" : $"{_veuArquivos} arquivos");
            DropTitle.Text = _veuServe ? "Solte para adicionar" : "Este tipo de arquivo não entra";
            DropSubtitle.Text = _veuServe ? string.Join(" e ", partes) : "O programa lê " + TiposDeArquivo.Resumo() + ".";
        }
        e.Effects = _veuServe ? DragDropEffects.Copy : DragDropEffects.None;
        _ultimoArrasto = DateTime.UtcNow;
        if (_veuAceso) return;

        _veuAceso = true;
        DropOverlay.Visibility = Visibility.Visible;
        // Sem DragLeave, que dispara a cada filho da janela: o véu apaga quando os DragOver param de chegar.
        if (_relogioDoVeu is null)
        {
            _relogioDoVeu = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _relogioDoVeu.Tick += (_, _) =>
            {
                if (DateTime.UtcNow - _ultimoArrasto > TimeSpan.FromMilliseconds(500)) ApagarVeu();
            };
        }
        _relogioDoVeu.Start();
    }

    private void ApagarVeu()
    {
        _relogioDoVeu?.Stop();
        _veuAceso = false;
        _veuPastas = _veuArquivos = -1;
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private void Window_Deactivated(object? sender, EventArgs e) => ApagarVeu();

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        ApagarVeu();
        if (_reordenando || e.Data.GetData(DataFormats.FileDrop) is not string[] caminhos) return;
        e.Handled = true;
        // O Explorer espera o Drop terminar: a pergunta da pasta abre depois que ele foi liberado.
        await Dispatcher.Yield(DispatcherPriority.Background);
        await ReceberAsync(caminhos, null);
    }

    /// <summary>
    /// Arquivos e pastas que chegaram. Cada pasta vira um ou mais pedidos (uma pasta do dia traz
    /// vários); os arquivos soltos vão para a pasta dada ou para a que o operador escolher. Depois
    /// os novos são lidos.
    /// </summary>
    private async Task ReceberAsync(IReadOnlyList<string> caminhos, OrderGroup? pasta)
    {
        var soltos = caminhos.Where(File.Exists).ToList();
        int recusados = soltos.RemoveAll(c => !TiposDeArquivo.Aceita(c));
        var destino = soltos.Count == 0 ? DestinoDeArquivos.Desistiu()
            : pasta is not null ? DestinoDeArquivos.Para(pasta)
            : DestinoDosArquivos(soltos);
        if (destino.Cancelado) soltos.Clear();

        var pedidos = new List<ScannedOrder>();
        foreach (var dir in caminhos.Where(Directory.Exists))
        {
            Lbl_Progress.Text = "Lendo a pasta " + Path.GetFileName(dir.TrimEnd('\\', '/')) + "...";
            pedidos.AddRange(await Task.Run(() => FolderScanner.Scan(dir)));
        }

        var novos = new List<DocumentItem>();
        int repetidos = 0;
        _bulkAdd = true;
        try
        {
            foreach (var pedido in pedidos)
            {
                // A mesma pasta de pedido adicionada de novo não duplica o pedido.
                if (_items.Any(i => i.Group is { Manual: false } g && string.Equals(g.FolderPath, pedido.FolderPath, StringComparison.OrdinalIgnoreCase)))
                {
                    repetidos += pedido.Files.Count;
                    continue;
                }
                novos.AddRange(AdicionarPedido(pedido));
            }
            foreach (var caminho in soltos)
            {
                if (_items.Any(i => i.Group == destino.Pasta && string.Equals(i.FilePath, caminho, StringComparison.OrdinalIgnoreCase)))
                {
                    repetidos++;
                    continue;
                }
                var item = NovoItem(caminho, destino.Pasta!, OrderPart.Nenhuma, "");
                _items.Add(item);
                novos.Add(item);
            }
        }
        finally
        {
            _bulkAdd = false;
            UpdateEmptyState();
            UpdateTotals();
            UpdatePreviewColumn();
            UpdateFilePosition();
            RefreshOrderColumn();
        }
        AplicarOrdemDasPastas();

        var recado = novos.Count == 0 ? "Nenhum arquivo novo entrou na lista." : $"{novos.Count} arquivo(s) entraram na lista.";
        if (repetidos > 0) recado += $" {repetidos} já estavam nela.";
        if (recusados > 0) recado += $" {recusados} de tipo que o programa não lê ficaram de fora (Opções > Configurações).";
        Lbl_Progress.Text = recado;
        if (novos.Count == 0) return;

        if (Grid_Documents.SelectedItems.Count == 0)
        {
            _naoAbrirParte = true;
            try { Grid_Documents.SelectedItem = novos[0]; }
            finally { _naoAbrirParte = false; }
        }
        Grid_Documents.ScrollIntoView(novos[0]);
        await AnalyzeAsync(novos);
    }

    /// <summary>Pergunta em que pasta entram os arquivos soltos; a escolhida passa a ser a ativa.</summary>
    private DestinoDeArquivos DestinoDosArquivos(IReadOnlyList<string> chegando)
    {
        var pastas = Pastas();
        var janela = new DestinoDosArquivosWindow(pastas, p => ItemsOf(p).Count, chegando,
            NomeSugeridoDePasta.Sugerir(chegando, pastas.Select(p => p.Title))) { Owner = this };
        if (janela.ShowDialog() != true) return DestinoDeArquivos.Desistiu();

        var pasta = janela.PastaEscolhida ?? new OrderGroup(janela.NomeDaPastaNova, "", null) { Manual = true };
        AtivarPasta(pasta);
        return DestinoDeArquivos.Para(pasta);
    }

    /// <summary>Um pedido achado na pasta: a pasta na lista com a ficha, a conferência e os avisos, e os arquivos dela.</summary>
    private List<DocumentItem> AdicionarPedido(ScannedOrder pedido)
    {
        var ficha = pedido.Sheet;
        var grupo = new OrderGroup(ficha?.HeaderTitle() is { Length: > 0 } titulo ? titulo : pedido.FolderName, pedido.FolderPath, ficha)
        {
            Subtitle = ficha?.HeaderSubtitle() ?? "",
            SettingsLine = ficha?.DescribeSettings() ?? "",
        };

        if (pedido.Missing.Count > 0 || pedido.Unlisted.Count > 0)
        {
            grupo.ConferenceWarning = true;
            grupo.ConferenceBadge = pedido.Missing.Count switch
            {
                0 => pedido.Unlisted.Count == 1 ? "1 arquivo fora da ficha" : $"{pedido.Unlisted.Count} arquivos fora da ficha",
                1 => "Falta 1 arquivo",
                _ => $"Faltam {pedido.Missing.Count} arquivos",
            };
            var detalhe = new List<string>();
            if (pedido.Missing.Count > 0) detalhe.Add("A ficha pede e a pasta não tem: " + string.Join(", ", pedido.Missing));
            if (pedido.Unlisted.Count > 0) detalhe.Add("Na pasta e fora da ficha: " + string.Join(", ", pedido.Unlisted));
            grupo.ConferenceDetail = string.Join("\n", detalhe);
        }
        else if (pedido.AllSheets.Any(s => s.ExpectedFiles.Count > 0))
        {
            grupo.ConferenceBadge = "Conferido";
            grupo.ConferenceDetail = "Todos os arquivos da ficha estão na pasta.";
        }

        if (ficha is not null) grupo.AddNotes(ficha.Notes);
        grupo.AddNotes(pedido.ExtraNotes);
        if (pedido.IgnoredSheets.Count > 0) grupo.AddAlert("Ficha(s) que não valeram: " + string.Join(", ", pedido.IgnoredSheets));
        if (pedido.UnreadSheets.Count > 0) grupo.AddAlert("Não consegui ler: " + string.Join(", ", pedido.UnreadSheets));
        if (pedido.SheetIsWeak && ficha is not null) grupo.AddAlert($"A ficha {ficha.FileName} diz pouco sobre o pedido: confira a configuração.");
        if (ficha is { Unknown.Count: > 0 }) grupo.AddAlert("Linhas da ficha que o programa não entendeu: " + string.Join(" · ", ficha.Unknown));

        var partes = new Dictionary<ScannedPart, OrderPart>();
        for (int i = 0; i < pedido.Parts.Count; i++)
            partes[pedido.Parts[i]] = new OrderPart(i + 1, pedido.Parts[i].Name, pedido.Parts[i].FolderPath, pedido.Parts[i].Sheet);

        var novos = new List<DocumentItem>();
        foreach (var f in pedido.Files)
        {
            var item = NovoItem(f.Path, grupo, f.Part is null ? OrderPart.Nenhuma : partes[f.Part], f.Subfolder);
            _items.Add(item);
            novos.Add(item);
        }
        return novos;
    }

    /// <summary>
    /// O arquivo que chega: a configuração padrão, o perfil de impressão pelo nome, as fichas do
    /// pedido e da parte por cima, o lado pelo nome e o que ainda falta escolher.
    /// </summary>
    private DocumentItem NovoItem(string caminho, OrderGroup grupo, OrderPart parte, string subpasta)
    {
        var nome = Path.GetFileName(caminho);
        var item = new DocumentItem(caminho, NewDocumentSettings())
        {
            Group = grupo,
            Part = parte,
            Subfolder = subpasta,
            OrderNumber = grupo.Sheet?.OrderNumber,
            CustomerName = grupo.Sheet?.CustomerName,
            ExpectedPages = (parte.Sheet is { } daParte ? FolderScanner.ExpectedPages(daParte, nome) : null)
                            ?? (grupo.Sheet is { } doPedido ? FolderScanner.ExpectedPages(doPedido, nome) : null),
        };

        var rota = RotaDoItem(item);
        if (rota is not null)
        {
            ApplyRoute(item, rota, grupo);
            AplicarPerfil(item, rota, soACor: false);
        }
        AplicarFichas(item, grupo.Sheet, parte.Sheet);
        AplicarLadoDoNome(item, PastaDoPedido(item)!, grupo.Sheet!, parte.Sheet!);
        item.Pendente = PendenciasDaEntrada(item, rota, grupo.Sheet, parte.Sheet, PastaDoPedido(item));
        // A cor que o perfil impõe vale por cima da ficha.
        if (rota?.Setup is not null)
            AplicarPerfil(item, rota, soACor: true);
        return item;
    }

    // ------------------------------------------------------------------
    // Fichas e perfis de impressão
    // ------------------------------------------------------------------

    /// <summary>Aplica a ficha do pedido e depois a da parte; o que as duas mudaram fica no arquivo.</summary>
    private bool AplicarFichas(DocumentItem item, OrderSheet? doPedido, OrderSheet? daParte)
    {
        var mudou = new List<string>();
        var pendente = new List<string>();
        void Aplicar(OrderSheet ficha)
        {
            var r = InstructionApplier.Apply(item, ficha, _settings.Trays);
            mudou.AddRange(r.Changed);
            pendente.AddRange(r.Pending);
        }
        if (doPedido is not null)
            Aplicar(doPedido);
        if (daParte is not null && !ReferenceEquals(daParte, doPedido))
            Aplicar(daParte);
        item.SheetChanges.Clear();
        item.SheetChanges.AddRange(mudou);
        // O que a ficha deixou pendente aparece nos avisos do pedido, uma vez cada.
        foreach (var p in pendente)
            if (item.Group is { } grupo && !grupo.Alerts.Contains(p)) grupo.AddAlert(p);
        return mudou.Count > 0;
    }

    /// <summary>
    /// O que falta o operador escolher quando o arquivo entra. Com uma ficha que configura o pedido,
    /// falta o lado, a cor e as cópias que nem ela, nem o nome, nem o perfil de impressão decidiram.
    /// Sem ficha assim e sem nada decidido, o arquivo segue a configuração padrão.
    /// </summary>
    private static Pendencia PendenciasDaEntrada(DocumentItem item, KeywordRule? rota, OrderSheet? doPedido, OrderSheet? daParte, string? pastaDoPedido)
    {
        var perfil = rota?.Setup;
        bool lado = doPedido?.Duplex is not null || daParte?.Duplex is not null
                    || perfil?.Duplex is not null || perfil?.HasDriver == true
                    || InstructionParser.SideFromName(pastaDoPedido, item.FileName) is not null;
        bool cor = doPedido?.Color is not null || daParte?.Color is not null
                   || perfil?.ColorMode is not null || perfil?.HasDriver == true;
        bool copias = doPedido?.Copies is > 0 || daParte?.Copies is > 0;

        if (doPedido?.HasAnySetting != true && daParte?.HasAnySetting != true)
            return lado || cor ? Pendencia.Nenhuma : Pendencia.ConfigPadrao;

        var falta = Pendencia.Nenhuma;
        if (!lado) falta |= Pendencia.Lado;
        if (!cor) falta |= Pendencia.Cor;
        if (!copias) falta |= Pendencia.Copias;
        return falta;
    }

    /// <summary>A bandeja do papel que a ficha pede, pelo mapa de bandejas da impressora do arquivo.</summary>
    private void BandejaDaFicha(DocumentItem item)
    {
        var ficha = new[] { item.Part.Sheet, item.Group?.Sheet }
            .FirstOrDefault(f => f?.PaperWeight is not null || !string.IsNullOrWhiteSpace(f?.PaperName));
        if (ficha is null) return;
        if (_settings.Trays.Find(item.Settings.PrinterName, ficha.PaperWeight, ficha.PaperName) is not { } bandeja) return;
        item.Settings.PaperSource = bandeja;
        item.RaiseSettingsChanged();
    }

    /// <summary>O perfil de impressão cuja palavra está no nome ou na pasta do arquivo.</summary>
    private KeywordRule? RotaDoItem(DocumentItem item) => _settings.Keywords.Find(item.FilePath);

    /// <summary>Manda o arquivo para a impressora do perfil. Devolve se a impressora mudou.</summary>
    private static bool ApplyRoute(DocumentItem item, KeywordRule rule, OrderGroup? group)
    {
        item.RoutedBy = rule.Keyword;
        if (string.Equals(item.Settings.PrinterName, rule.Printer, StringComparison.CurrentCultureIgnoreCase))
            return false;
        item.Settings.PrinterName = rule.Printer;
        // A bandeja era da impressora anterior.
        item.Settings.PaperSource = "";
        item.RaiseSettingsChanged();
        return true;
    }

    /// <summary>
    /// A configuração do perfil: cor, lado e ajustes do driver. Com <paramref name="soACor"/>,
    /// só a cor, que é da impressora (uma máquina só preto não imprime cor, diga a ficha o que disser).
    /// </summary>
    private static void AplicarPerfil(DocumentItem item, KeywordRule rule, bool soACor)
    {
        if (rule.Setup is not { } setup) return;
        if (setup.ColorMode is { } cor)
        {
            item.Settings.ColorMode = cor;
            item.Resolver(Pendencia.Cor);
        }
        if (!soACor)
        {
            if (setup.Duplex is { } lado) GravarLado(item, lado);
            if (setup.HasDriver) item.SetDriverSettings(setup.DriverSettings, rule.Printer, setup.DriverSummary ?? "");
        }
        item.RaiseSettingsChanged();
    }

    // ------------------------------------------------------------------
    // A leitura dos arquivos
    // ------------------------------------------------------------------

    /// <summary>
    /// Lê os arquivos novos, um de cada vez e fora da tela, depois das leituras que já estavam
    /// correndo. Os que saíram da lista no meio são pulados; Cancelar para a leitura.
    /// </summary>
    private async Task AnalyzeAsync(List<DocumentItem> novos)
    {
        _analiseCts ??= new CancellationTokenSource();
        var token = _analiseCts.Token;
        var anterior = _analise;
        var leitura = Ler();
        _analise = leitura;
        SetBusy(_busy, null);
        await leitura;

        // Só a última leitura da fila arruma o fim.
        if (_analise != leitura) return;
        _fora.Clear();
        SetBusy(_busy, null);
        UpdateTotals();
        RefreshPreview();

        async Task Ler()
        {
            await anterior;
            int lidos = 0;
            try
            {
                foreach (var item in novos)
                {
                    if (_fora.ContainsKey(item)) continue;
                    Lbl_Progress.Text = $"Lendo {++lidos} de {novos.Count}: {item.FileName}";
                    await Task.Run(() => _preparer.Prepare(item, token), token);
                    SemCorSemPergunta(item);
                    UpdateTotals();
                    if (SelectedItems().Contains(item)) RefreshPanelFacts();
                    if (ReferenceEquals(item, _previewItem)) RefreshPreview();
                }
                var erros = novos.Count(i => i.Status == ItemStatus.Error);
                Lbl_Progress.Text = $"{lidos} arquivo(s) lido(s)." + (erros > 0 ? $" {erros} com erro: confira a coluna Situação." : "");
            }
            catch (OperationCanceledException)
            {
                Lbl_Progress.Text = "Leitura cancelada. Os arquivos que faltavam ficaram sem ler.";
            }
            finally
            {
                foreach (var item in novos) _mexidosNaAnalise.Remove(item);
            }
        }
    }

    /// <summary>
    /// Um arquivo sem nenhuma página colorida não precisa da pergunta da cor: sai em tons de cinza.
    /// O que o operador já mexeu (ou veio de um trabalho salvo) fica como está.
    /// </summary>
    private void SemCorSemPergunta(DocumentItem item)
    {
        if (item.Pages.Any(p => p.Color == PageColor.BlackWhite) || _mexidosNaAnalise.Contains(item) || !item.FaltaCor
            || item.PageCount == 0 || item.ColorPageCount > 0)
            return;
        item.Settings.ColorMode = ColorMode.Grayscale;
        item.Resolver(Pendencia.Cor);
        Reestimar(item);
    }

    /// <summary>Para a leitura em andamento; a próxima leitura começa com outro cancelamento.</summary>
    private void CancelarAnalise()
    {
        if (_analiseCts is null) return;
        _analiseCts.Cancel();
        _analiseCts = null;
    }

    // ------------------------------------------------------------------
    // Trabalho salvo
    // ------------------------------------------------------------------

    /// <summary>A lista como trabalho em disco: as pastas na ordem da tela, com as partes, as ordens de produção e os arquivos.</summary>
    private SessionFile MontarSessao()
    {
        var sessao = new SessionFile { VersaoDoPrograma = AppVersion.ToString(3) };
        var itens = VisibleItems();
        foreach (var g in Pastas())
        {
            var doPedido = itens.Where(i => i.Group == g).ToList();
            var ordens = doPedido.Select(i => i.Production).OfType<ProductionChoice>().Distinct().ToList();
            sessao.Pedidos.Add(new SessionOrder
            {
                Titulo = g.Title,
                Pasta = g.FolderPath,
                Ficha = g.Sheet?.SourcePath,
                Subtitulo = g.Subtitle,
                LinhaDaFicha = g.SettingsLine,
                Conferencia = g.ConferenceBadge,
                ConferenciaDetalhe = g.ConferenceDetail,
                ConferenciaAviso = g.ConferenceWarning,
                Notas = g.Notes.ToList(),
                Avisos = g.Alerts.ToList(),
                Producao = g.Production,
                Fixada = g.Fixada,
                Ordem = g.Ordem,
                Soltos = g.Manual,
                Partes = doPedido.Select(i => i.Part).Where(p => p.IsReal).Distinct()
                    .Select(p => new SessionPart { Numero = p.Number, Titulo = p.Title, Pasta = p.FolderPath, Ficha = p.Sheet?.SourcePath, Aberta = p.IsExpanded })
                    .ToList(),
                Ordens = ordens,
                Arquivos = doPedido.Select(i => new SessionItem
                {
                    Caminho = i.FilePath,
                    Configuracao = i.Settings.Clone(),
                    Ordem = i.Production is null ? -1 : ordens.IndexOf(i.Production),
                    Parte = i.Part.Number,
                    Subpasta = i.Subfolder,
                    Pedido = i.OrderNumber,
                    Cliente = i.CustomerName,
                    PaginasDaFicha = i.ExpectedPages,
                    RoteadoPor = i.RoutedBy,
                    VezesImpresso = i.PrintCount,
                    ImpressoEm = i.PrintedAt,
                    Pendente = i.Pendente,
                    Driver = i.DriverSettings,
                    DriverImpressora = i.DriverSettingsPrinter,
                    DriverResumo = i.DriverSummary,
                    DaFicha = i.SheetChanges.ToList(),
                }).ToList(),
            });
        }
        return sessao;
    }

    private void SaveSession_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0)
        {
            Aviso.Show(this, "A lista está vazia: não há trabalho para salvar.", "Salvar trabalho", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialogo = new SaveFileDialog
        {
            Title = Idioma.T("Salvar trabalho"),
            Filter = FiltroSessao,
            DefaultExt = SessionFile.Extension,
            FileName = $"Trabalho {DateTime.Now:yyyy-MM-dd HH'h'mm}",
        };
        if (Directory.Exists(_settings.LastSessionFolder))
            dialogo.InitialDirectory = _settings.LastSessionFolder;
        if (!AbrirCaixaDoWindows(() => dialogo.ShowDialog(this))) return;

        try
        {
            MontarSessao().Save(dialogo.FileName);
        }
        catch (Exception ex)
        {
            Aviso.Show(this, "Não consegui salvar o trabalho:\n\n" + ex.Message, "Salvar trabalho", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        _settings.LastSessionFolder = Path.GetDirectoryName(dialogo.FileName) ?? "";
        try { SettingsStore.Save(_settings); } catch { }
        Lbl_Progress.Text = $"Trabalho salvo em {dialogo.FileName}.";
    }

    private async void OpenSession_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new OpenFileDialog { Title = Idioma.T("Abrir trabalho"), Filter = FiltroSessao };
        if (Directory.Exists(_settings.LastSessionFolder))
            dialogo.InitialDirectory = _settings.LastSessionFolder;
        if (!AbrirCaixaDoWindows(() => dialogo.ShowDialog(this))) return;
        await AbrirSessaoAsync(dialogo.FileName);
    }
}
