/*
 * Builds each order's drop-down menu, lets the user choose which of an order's files go into a
 * production order, edits that order in a dialog, and shows or prints the resulting sheets. A
 * file's effective choice is its own Production when set, otherwise its group's Production.
 * Counting distinct orders, enabling menu items, numbering files and drawing the grid badges all
 * rely on that fallback. After a dialog confirms, the choice is stored on the group or on the
 * chosen files, the status bar reports the result, and the order column is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Production;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;

namespace QuaroVio.App;

public partial class MainWindow
{
    // -------------------------------------------------
    // O menu do pedido
    // -------------------------------------------------

    /// <summary>Monta o menu que abre no botão de cada pedido.</summary>
    private ContextMenu MontarMenuDoPedido()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Cabeca("ARQUIVOS"));
        menu.Items.Add(Opcao("Adicionar arquivos nesta pasta", Icones.Documento, AdicionarNestaPasta_Click, "Escolhe arquivos no computador e põe nesta pasta"));
        menu.Items.Add(Opcao("Organizar pastas", Icones.Ordem, OrganizarPastas_Click, "Todas as pastas numa tela só, para mudar a ordem e fixar no topo"));
        menu.Items.Add(Cabeca("IMPRIMIR"));
        menu.Items.Add(Opcao("Configurar folha de separação", Icones.Folha, PrintSeparator_Click, "Folhas de papel colorido no meio deste pedido, para separar na bancada. Sai na próxima impressão"));

        var ordem = new MenuItem
        {
            Header = "Ordem de produção",
            Icon = Icone(Icones.Ordem),
        };
        ordem.Items.Add(Opcao("Criar ordem de produção", Icones.Montar, OrderProduction_Click, "Escolhe os arquivos e monta a ordem de produção deles: material, acabamento e observações"));
        // Tooltip is null here because VestirMenuDoPedido sets it each time the menu opens. This
        // entry and the one under DETALHES share the same tag, so both get the same enabling and
        // tooltip.
        var ver = Opcao("Exibir ordem de produção", Icones.Ver, ViewOrderProduction_Click, null);
        ver.Tag = EtiquetaVerOrdem;
        ordem.Items.Add(ver);
        // Tagged so VestirMenuDoPedido can enable it only when the order has a touched production
        // choice.
        var imprimir = Opcao("Imprimir ordem de produção", Icones.Imprimir, PrintOrderReceipt_Click, "Só a folha da ordem de produção, sem reimprimir o material");
        imprimir.Tag = EtiquetaImprimirOrdem;
        ordem.Items.Add(imprimir);
        menu.Items.Add(ordem);

        menu.Items.Add(Cabeca("DETALHES DO PEDIDO"));
        var verDetalhes = Opcao("Exibir ordem de produção", Icones.Ver, ViewOrderProduction_Click, null);
        verDetalhes.Tag = EtiquetaVerOrdem;
        menu.Items.Add(verDetalhes);
        // Tagged so VestirMenuDoPedido can hide it when the order has no client sheet.
        var ficha = Opcao("Ver a ficha do cliente", Icones.Ficha, ViewSheet_Click, null);
        ficha.Tag = EtiquetaFicha;
        menu.Items.Add(ficha);

        menu.Items.Add(Cabeca("GUARDAR"));
        menu.Items.Add(Opcao("Salvar esta pasta no computador", Icones.Pasta, SalvarPastaNoDisco_Click, "Cria uma pasta no lugar que você escolher, com os arquivos dentro e a folha da ordem de produção em PDF"));
        menu.Items.Add(new Separator());

        var excluir = Opcao("Excluir este pedido", Icones.Remover, DeleteOrder_Click, "Tira este pedido da lista. Os arquivos na pasta não são apagados.");
        // Red text sets the delete entry apart from the other options.
        excluir.Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43));
        menu.Items.Add(excluir);
        return menu;
    }

    /// <summary>Os itens do menu, em qualquer nível, que levam a etiqueta dada.</summary>
    private static IEnumerable<MenuItem> PelaEtiqueta(ItemCollection itens, string etiqueta)
    {
        // Depth-first search that yields a parent before its children. Entries that are not
        // MenuItem, such as the Separator, are skipped, and their children are not searched.
        foreach (var item in itens.OfType<MenuItem>())
        {
            // The `as string` cast turns any non-string tag into null, so it is compared as null
            // rather than throwing.
            if (item.Tag as string == etiqueta)
                yield return item;

            foreach (var filho in PelaEtiqueta(item.Items, etiqueta))
                yield return filho;
        }
    }

    private void OrderMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button botao) return;

        // The menu is built only on the first click and then cached on the button. That is why the
        // DataContext and the per-order dressing below are applied again on every click.
        var menu = botao.ContextMenu ??= MontarMenuDoPedido();
        // A ContextMenu sits outside the button's visual tree, so the order's data is handed to it
        // here for its items to inherit.
        menu.DataContext = botao.DataContext;
        // Must run before IsOpen so the items already show the right visibility and enabled state
        // when the menu appears.
        VestirMenuDoPedido(menu, GroupOf(botao));
        menu.PlacementTarget = botao;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>Acerta o menu para o pedido: mostra a ficha só se houver, e acende a ordem de produção só se ela existir.</summary>
    private void VestirMenuDoPedido(ContextMenu menu, OrderGroup? group)
    {
        foreach (var item in PelaEtiqueta(menu.Items, EtiquetaFicha))
            item.Visibility = group?.HasSheet ?? false ? Visibility.Visible : Visibility.Collapsed;

        // True when at least one file's effective choice, its own or else the group's, is marked
        // Tocado.
        var temOrdem = group is not null && ItemsOf(group).Any(i => (i.Production ?? group.Production).Tocado);
        // The settings switch takes priority: with receipts turned off, the tooltip explains that
        // before anything about whether an order exists.
        var dica = !_settings.PrintOrderReceipt
            ? "A ordem de produção está desligada em Opções > Configurações, então não sai folha nenhuma junto com a impressão."
            : temOrdem
                ? "Mostra a ordem de produção deste pedido na tela, como ela vai sair impressa"
                : "Este pedido ainda não tem ordem de produção. Use \"Criar ordem de produção\".";

        foreach (var item in PelaEtiqueta(menu.Items, EtiquetaVerOrdem))
        {
            // Viewing needs both receipts switched on and an existing order. Printing, below,
            // needs only the order.
            Acender(item, _settings.PrintOrderReceipt && temOrdem);
            item.ToolTip = dica;
        }

        foreach (var item in PelaEtiqueta(menu.Items, EtiquetaImprimirOrdem))
            Acender(item, temOrdem);
    }

    private void PrintOrderReceipt_Click(object sender, RoutedEventArgs e)
    {
        // Passing true opens the preview with a print action attached.
        var group = GroupOf(sender);
        if (group is not null)
            VerOrdemDeProducao(ItemsOf(group), true);
    }

    private void OrderProduction_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupOf(sender);
        if (group is not null)
            EscolherArquivosDaOrdem(group);
    }

    // -------------------------------------------------
    // A ordem de produção
    // -------------------------------------------------

    /// <summary>Pergunta quais arquivos do pedido entram na ordem de produção e abre a ordem deles.</summary>
    private void EscolherArquivosDaOrdem(OrderGroup group)
    {
        var doPedido = ItemsOf(group);
        // An order with no files does nothing and shows no message.
        if (doPedido.Count == 0) return;

        // Checked before the file dialog opens, so the user is not asked to pick files with
        // nothing to assign.
        if (!CatalogoDeProducao().Items.Any(i => i.Active))
        {
            Aviso.Show(this, "Não há material nem acabamento cadastrado.\n\nCadastre em Opções > Materiais e acabamentos o que esta gráfica faz (espiral, plastificação, laminação). Depois eles aparecem aqui para marcar em cada pedido.", "Ordem de produção", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only selected rows that belong to this order count. When none do, every file starts
        // checked.
        var selecao = Grid_Documents.SelectedItems.OfType<DocumentItem>().Where(i => i.Group == group).ToList();
        var ordens = Ordens(group);
        // Each file gets the 1-based position of its effective choice among the order's orders,
        // but only when there is more than one. Example: with two orders, a file following the
        // second gets 2. With a single order, or when FindIndex returns -1, the number is 0.
        var arquivos = doPedido
            .Select(i => new ArquivoParaOrdem(
                i.FileName,
                i.SheetsEstimated,
                ordens.Count > 1 ? ordens.FindIndex(o => o == (i.Production ?? group.Production)) + 1 : 0,
                selecao.Count == 0 || selecao.Contains(i)))
            .ToList();

        var titulo = string.IsNullOrWhiteSpace(group.Title) ? "Arquivos soltos" : group.Title;
        // Uses the sheet's customer name, otherwise the first non-blank customer name among the
        // files. This can still be null.
        var cliente = group.Sheet?.CustomerName
            ?? doPedido.Select(i => i.CustomerName).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));

        var janela = new OrderFilesWindow(titulo, cliente, arquivos, ordens.Count) { Owner = this };
        if (janela.ShowDialog() != true) return;

        // Escolhidos holds indexes into doPedido, so their order and count follow the dialog's
        // result.
        AbrirOrdemDeProducao(janela.Escolhidos.Select(n => doPedido[n]).ToList());
    }

    private void ViewOrderProduction_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupOf(sender);
        if (group is not null)
            VerOrdemDeProducao(ItemsOf(group), false);
    }

    /// <summary>Abre a ordem de produção dos arquivos escolhidos, todos de um mesmo pedido.</summary>
    private void AbrirOrdemDeProducao(IReadOnlyList<DocumentItem> alvos)
    {
        if (alvos.Count == 0) return;

        var group = alvos[0].Group;
        // A file without a group cannot receive an order, so the call ends here.
        if (group is null) return;

        // Mixed groups are refused because the printed sheet carries a single order number and
        // barcode.
        if (alvos.Any(i => i.Group != group))
        {
            Aviso.Show(this, "Os arquivos escolhidos são de pedidos diferentes.\n\nUma ordem de produção é de um pedido só, porque a folha sai com o número dele e o código de barras. Escolha arquivos de um pedido de cada vez.", "Ordem de produção", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var catalogo = CatalogoDeProducao();
        if (!catalogo.Items.Any(i => i.Active))
        {
            Aviso.Show(this, "Não há material nem acabamento cadastrado.\n\nCadastre em Opções > Materiais e acabamentos o que esta gráfica faz (espiral, plastificação, laminação). Depois eles aparecem aqui para marcar em cada pedido.", "Ordem de produção", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var doPedido = ItemsOf(group);
        // Selecting every file means editing the group's own choice. Otherwise the dialog starts
        // from the files' shared choice, or from a blank one.
        var pedidoInteiro = alvos.Count >= doPedido.Count;
        var escolha = pedidoInteiro
            ? group.Production
            : OrdemExata(alvos, doPedido) ?? new ProductionChoice();

        var folhas = alvos.Sum(i => i.SheetsEstimated);
        // Each file counts at least one copy, and the outer Max keeps the total at least 1.
        // Example: copies of 0 and 3 give 1 + 3 = 4.
        var copias = Math.Max(1, alvos.Sum(i => Math.Max(1, i.Settings.Copies)));
        // If the sheet names a paper, every file falls into one line under that name. Otherwise
        // files are grouped by the short name of their paper size, ignoring case. A blank key
        // becomes "Papel da impressora", and a line totalling exactly 1 sheet says "folha".
        var papeis = alvos
            .GroupBy(
                i => !string.IsNullOrWhiteSpace(group.Sheet?.PaperName)
                    ? group.Sheet!.PaperName
                    : PaperMatch.NomeCurto(i.Settings.PaperSize),
                StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new ProductionLine(
                string.IsNullOrWhiteSpace(g.Key) ? "Papel da impressora" : g.Key,
                g.Sum(i => i.SheetsEstimated),
                g.Sum(i => i.SheetsEstimated) == 1 ? "folha" : "folhas",
                null))
            .ToList();

        var titulo = string.IsNullOrWhiteSpace(group.Title) ? "Arquivos soltos" : group.Title;
        var cliente = group.Sheet?.CustomerName
            ?? alvos.Select(i => i.CustomerName).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));

        // The last argument is 0 for a whole order; otherwise it is the order's total file count,
        // which lets the dialog show a partial selection.
        var janela = new OrderProductionWindow(
            titulo,
            cliente,
            catalogo,
            escolha,
            ReceiptPlanner.Itens(new[] { FichaComoReceita(group) }, catalogo),
            papeis,
            alvos.Select(i => new ArquivoDoPedido(i.FileName, i.SheetsEstimated)).ToList(),
            copias,
            folhas,
            pedidoInteiro ? 0 : doPedido.Count)
        {
            Owner = this,
        };
        if (janela.ShowDialog() != true) return;

        AplicarOrdem(group, alvos, doPedido, pedidoInteiro, janela.Result);
    }

    /// <summary>A ordem dos arquivos escolhidos quando ela é deles e só deles; senão, nenhuma.</summary>
    private static ProductionChoice? OrdemExata(IReadOnlyList<DocumentItem> alvos, IReadOnlyList<DocumentItem> doPedido)
    {
        // Returns the files' own choice only if every target has that same choice and no
        // unselected file in the order shares it. Example: if A, B and C share X and only A and B
        // are chosen, this returns null and the dialog starts blank.
        var escolha = alvos[0].Production;
        if (escolha is null) return null;
        if (alvos.Any(i => i.Production != escolha)) return null;
        if (doPedido.Any(i => i.Production == escolha && !alvos.Contains(i))) return null;
        return escolha;
    }

    /// <summary>Grava a ordem no pedido inteiro ou nos arquivos escolhidos e conta o resultado na barra.</summary>
    private void AplicarOrdem(OrderGroup group, IReadOnlyList<DocumentItem> alvos, IReadOnlyList<DocumentItem> doPedido, bool pedidoInteiro, ProductionChoice resultado)
    {
        var titulo = string.IsNullOrWhiteSpace(group.Title) ? "Arquivos soltos" : group.Title;

        if (pedidoInteiro)
        {
            // The group takes the result and all per-file overrides are cleared, so every file
            // falls back to the group again.
            group.Production = resultado;
            foreach (var item in doPedido)
                item.Production = null;
        }
        else if (!resultado.Tocado)
        {
            // An untouched result removes the overrides, so these files follow the group's choice
            // again, matching the "voltou a seguir" message.
            foreach (var item in alvos)
                item.Production = null;
        }
        else
        {
            // All targets share the same result instance and therefore count as one order in
            // Ordens and in the badges.
            foreach (var item in alvos)
                item.Production = resultado;
        }

        // Counted after storing, so the total includes the order just applied.
        var ordens = Ordens(group).Count;
        var escolhidos = resultado.Picks.Count(p => p.Chosen);
        var temObservacao = !string.IsNullOrWhiteSpace(resultado.Notes);
        // A partial selection is labelled with counts, for example "Pedido (2 de 5 arquivos)".
        var rotulo = alvos.Count == doPedido.Count
            ? titulo
            : $"{titulo} ({alvos.Count} de {doPedido.Count} arquivos)";

        Lbl_Progress.Text = !resultado.Tocado
            ? rotulo + ": voltou a seguir a ficha do pedido."
            : escolhidos == 0 && !temObservacao
                ? rotulo + ": a ordem de produção vai sair sem material nem acabamento."
                : string.Concat(
                    $"{rotulo}: {escolhidos} item(ns) na ordem de produção",
                    temObservacao ? ", com observação." : ".",
                    ordens > 1 ? $"  Este pedido vai sair em {ordens} folhas." : "");

        // Badges and the order column depend on the choices just changed.
        RefreshOrderColumn();
    }

    /// <summary>Mostra a ordem de produção dos arquivos como ela vai sair; com <paramref name="paraImprimir"/>, dá para mandar à impressora.</summary>
    private void VerOrdemDeProducao(IReadOnlyList<DocumentItem> alvos, bool paraImprimir = false)
    {
        if (alvos.Count == 0) return;

        var group = alvos[0].Group;
        var catalogo = CatalogoDeProducao();
        var usuario = _usuarios.CurrentName;
        var receitas = alvos.Select(i => BuildReceiptItem(i)).ToList();
        // In per-file mode, each file gets its own planned sheet. Otherwise PorPedido plans the
        // sheets from all the receipts together.
        var folhas = _settings.OrderReceiptMode == OrderReceiptMode.PorArquivo
            ? receitas.Select(r => ReceiptPlanner.PorArquivo(r, catalogo, usuario, true, _settings.ReceiptHiddenFields)).ToList()
            : ReceiptPlanner.PorPedido(receitas, catalogo, usuario, true, _settings.ReceiptHiddenFields);

        var capa = BuildCoverBuilder();
        // When null, the preview only displays the sheets and offers no printing.
        Func<ReceiptData, string>? imprimir = null;
        if (paraImprimir)
        {
            var impressora = new ReceiptPrinter(capa);
            imprimir = folha => impressora.Print(folha);
        }

        new ReceiptPreviewWindow(folhas, capa.Branding, imprimir, capa.OcultarData, capa.OcultarHora, capa.ExibirCodigoDeBarras) { Owner = this }.ShowDialog();

        // Shown after the preview closes, as a reminder that with receipts turned off the sheet
        // will not go out with the print.
        if (group is not null && !_settings.PrintOrderReceipt)
            Lbl_Progress.Text = "A ordem de produção está desligada em Opções > Configurações: ela não vai sair junto com a impressão.";
    }

    /// <summary>A impressora em que a ordem do arquivo sai: a primeira das cópias, ou a do próprio arquivo.</summary>
    private static string ImpressoraDaOrdem(DocumentItem item)
    {
        var impressoras = CopyPlanner.PrintersOf(item);
        // Falls back to the file's own printer when the copy plan lists none.
        return impressoras.Count > 0 ? impressoras[0] : item.Settings.PrinterName;
    }

    // -------------------------------------------------
    // A coluna de ordem na grade
    // -------------------------------------------------

    /// <summary>Marca em cada arquivo a ordem de produção dele e mostra a coluna só quando alguma existe.</summary>
    private void AtualizarColunaDeOrdem()
    {
        var algumaOrdem = false;

        // Only visible files are considered, grouped by order. Files without a group get no badge
        // update.
        foreach (var pedido in VisibleItems().Where(i => i.Group is not null).GroupBy(i => i.Group!))
        {
            var group = pedido.Key;
            var itens = pedido.ToList();

            var ordens = new List<ProductionChoice>();
            // Collects the distinct touched choices in first-appearance order; that order gives
            // the badge numbers.
            foreach (var item in itens)
            {
                var ordem = item.Production ?? group.Production;
                if (ordem.Tocado && !ordens.Any(o => o == ordem))
                    ordens.Add(ordem);
            }

            foreach (var item in itens)
            {
                var minha = item.Production ?? group.Production;
                var indice = ordens.FindIndex(o => o == minha);
                // Example: A follows touched group choice G, B has its own touched choice, C
                // follows G. That gives ordens [G, B], so A and C show "ORDEM 1" and B shows
                // "ORDEM 2". A single order shows just "ORDEM", and an untouched choice shows
                // nothing.
                item.OrdemBadge = indice < 0 ? "" : ordens.Count > 1 ? $"ORDEM {indice + 1}" : "ORDEM";
                if (item.TemOrdem)
                    algumaOrdem = true;
            }
        }

        var visibilidade = algumaOrdem ? Visibility.Visible : Visibility.Collapsed;
        // The column is changed only when its visibility actually differs. The strip refresh is
        // queued at Loaded priority so it runs after the pending layout pass.
        if (Col_Ordem.Visibility != visibilidade)
        {
            Col_Ordem.Visibility = visibilidade;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RefreshColumnStrip));
        }
    }

    /// <summary>Abre a ordem de produção da linha, com todos os arquivos do pedido que seguem a mesma ordem.</summary>
    private void OrdemDaLinha_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from elements not bound to a file, and rows without a group or order.
        if ((sender as FrameworkElement)?.DataContext is not DocumentItem item) return;
        if (item.Group is null || !item.TemOrdem) return;

        var minha = item.Production ?? item.Group.Production;
        // Searches all files of the order, not only the visible ones, for those whose effective
        // choice equals this row's.
        var mesmaOrdem = ItemsOf(item.Group)
            .Where(i => (i.Production ?? item.Group.Production) == minha)
            .ToList();

        if (mesmaOrdem.Count > 0)
            VerOrdemDeProducao(mesmaOrdem, false);
    }
}
