using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Models;
using QuaroVio.Core.Production;

namespace QuaroVio.App;

/// <summary>Um arquivo da ordem de produção, como a janela o mostra: o nome e as folhas.</summary>
public sealed record ArquivoDoPedido(string Nome, int Folhas);

/// <summary>
/// A ordem de produção de um pedido ou de parte dele: os materiais e acabamentos do catálogo que
/// vão na ordem, com a quantidade de cada material, e a observação. A escolha volta em
/// <see cref="Result"/>; "seguir a ficha" volta uma escolha não tocada.
/// </summary>
public sealed class OrderProductionWindow : Window
{
    public ProductionChoice Result { get; private set; }

    private readonly int _copias;
    private readonly int _folhas;
    private readonly List<(ProductionItem Item, CheckBox Marca, TextBox? Quantidade)> _linhas = new();
    private readonly TextBox _notas;

    /// <param name="daFicha">Os materiais e acabamentos que a ficha do pedido pede: vêm marcados quando a escolha ainda não foi tocada.</param>
    /// <param name="doPedido">Quantos arquivos o pedido tem, quando a ordem é só de parte dele; 0 quando é do pedido inteiro.</param>
    public OrderProductionWindow(string titulo, string? cliente, ProductionCatalog catalogo, ProductionChoice escolha,
        List<string> daFicha, List<ProductionLine> papeis, List<ArquivoDoPedido> arquivos, int copias, int folhas, int doPedido)
    {
        Result = escolha;
        _copias = copias;
        _folhas = folhas;
        Lic.Janela(this, "Ordem de produção", 620);

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo(titulo));
        if (!string.IsNullOrWhiteSpace(cliente)) raiz.Children.Add(Lic.Texto("Cliente: " + cliente, 13, Paint.Ink));
        raiz.Children.Add(Lic.Texto(
            (doPedido > 0 ? $"{arquivos.Count} de {doPedido} arquivos do pedido" : arquivos.Count == 1 ? "1 arquivo" : $"{arquivos.Count} arquivos") +
            $"  ·  {copias} cópia(s)  ·  {folhas} folha(s)"));

        var resumo = new StackPanel();
        foreach (var arquivo in arquivos.Take(8))
            resumo.Children.Add(new TextBlock { Text = $"{arquivo.Nome}  —  {arquivo.Folhas} folha(s)", FontSize = 12, Foreground = Paint.Muted, TextTrimming = TextTrimming.CharacterEllipsis });
        if (arquivos.Count > 8) resumo.Children.Add(new TextBlock { Text = $"... e mais {arquivos.Count - 8}", FontSize = 12, Foreground = Paint.Faint });
        foreach (var papel in papeis)
            resumo.Children.Add(new TextBlock { Text = $"{papel.Name}: {papel.Quantity} {papel.Unit}", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Paint.Ink, Margin = new Thickness(0, 4, 0, 0) });
        raiz.Children.Add(Lic.Cartao(resumo));

        raiz.Children.Add(Lic.Rotulo("MATERIAIS"));
        raiz.Children.Add(Lista(catalogo.Ativos(ProductionKind.Material), escolha, daFicha, true));
        raiz.Children.Add(Lic.Rotulo("ACABAMENTOS"));
        raiz.Children.Add(Lista(catalogo.Ativos(ProductionKind.Acabamento), escolha, daFicha, false));
        if (!escolha.Tocado && daFicha.Count > 0)
            raiz.Children.Add(Lic.Texto("Marcado pela ficha do pedido: " + string.Join(", ", daFicha) + ".", 12, Paint.Faint, 0));

        raiz.Children.Add(Lic.Rotulo("OBSERVAÇÃO"));
        _notas = Lic.Caixa(escolha.Notes ?? "");
        _notas.AcceptsReturn = true;
        _notas.TextWrapping = TextWrapping.Wrap;
        _notas.MinHeight = 60;
        raiz.Children.Add(_notas);

        var botoes = new List<Button>();
        // Só uma escolha já tocada tem o que desfazer: ela volta a seguir a ficha do pedido.
        if (escolha.Tocado)
            botoes.Add(Lic.Botao("Seguir a ficha", null, (_, _) => { Result = new ProductionChoice(); DialogResult = true; }));
        botoes.Add(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false));
        botoes.Add(Lic.Botao("Salvar", "AccentButton", (_, _) => Salvar()));
        raiz.Children.Add(Lic.Rodape(botoes.ToArray()));

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = raiz, MaxHeight = SystemParameters.WorkArea.Height - 60 };
    }

    private UIElement Lista(IEnumerable<ProductionItem> itens, ProductionChoice escolha, List<string> daFicha, bool comQuantidade)
    {
        var pilha = new StackPanel();
        foreach (var item in itens)
        {
            var marcada = escolha.Tocado
                ? escolha.De(item.Name)?.Chosen == true
                : daFicha.Contains(item.Name, StringComparer.CurrentCultureIgnoreCase);
            var linha = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var marca = new CheckBox { Content = item.Name, IsChecked = marcada, VerticalAlignment = VerticalAlignment.Center };
            TextBox? quantidade = null;
            if (comQuantidade)
            {
                // A quantidade começa na que o operador deu, ou na que o catálogo mede para o pedido.
                var medida = ProductionCatalog.Medir(item, _copias, _folhas);
                quantidade = Lic.Caixa((escolha.De(item.Name)?.Quantity ?? medida.Quantity).ToString());
                quantidade.Width = 70;
                quantidade.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
                var unidade = new TextBlock { Text = Unidades.De(item.Unit).Plural, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), MinWidth = 80 };
                DockPanel.SetDock(unidade, Dock.Right);
                DockPanel.SetDock(quantidade, Dock.Right);
                linha.Children.Add(unidade);
                linha.Children.Add(quantidade);
            }
            linha.Children.Add(marca);
            _linhas.Add((item, marca, quantidade));
            pilha.Children.Add(linha);
        }
        if (pilha.Children.Count == 0)
            pilha.Children.Add(Lic.Texto("Nenhum cadastrado.", 12, Paint.Faint, 0));
        return pilha;
    }

    private void Salvar()
    {
        Result = new ProductionChoice
        {
            Tocado = true,
            // A quantidade só fica guardada quando difere da que o catálogo mede.
            Picks = _linhas.Select(l => new ProductionPick
            {
                Name = l.Item.Name,
                Chosen = l.Marca.IsChecked == true,
                Quantity = l.Quantidade is not null && int.TryParse(l.Quantidade.Text, out var q)
                           && q != ProductionCatalog.Medir(l.Item, _copias, _folhas).Quantity ? q : null,
            }).ToList(),
            Notes = string.IsNullOrWhiteSpace(_notas.Text) ? null : _notas.Text.Trim(),
        };
        DialogResult = true;
    }
}
