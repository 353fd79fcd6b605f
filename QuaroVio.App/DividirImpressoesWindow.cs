using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaroVio.Core.Models;
using Faixa = QuaroVio.Core.Models.DivisaoPorPaginas.Faixa;

namespace QuaroVio.App;

/// <summary>
/// Reparte as páginas de um arquivo entre impressoras: cada linha é uma impressora com a faixa de
/// páginas que ela imprime. Os trechos montados voltam em <see cref="Resultado"/>.
/// </summary>
public sealed class DividirImpressoesWindow : Window
{
    /// <summary>Os trechos, um por linha, na ordem da tela; null até o usuário salvar.</summary>
    public List<PrintSegment>? Resultado { get; private set; }

    private readonly int _paginas;
    private readonly bool _duplex;
    private readonly ColorMode _cor;
    private readonly Duplex _lado;
    private readonly List<string> _impressoras;
    private readonly Func<PrintSegment, bool> _driver;
    private readonly List<Linha> _linhas = new();
    private readonly StackPanel _host = new();
    private readonly StackPanel _avisos = new();
    private readonly Button _ok;

    private sealed class Linha
    {
        public required PrintSegment Trecho;
        public required ComboBox Impressora;
        public required TextBox Faixa;
        public required TextBlock Resumo;
        public required Button Driver;
        public required Button Tirar;
        public Faixa? Lida;
    }

    public DividirImpressoesWindow(string nome, int paginas, bool duplex, ColorMode cor, Duplex lado, List<string> impressoras,
        List<PrintSegment> manuais, Func<PrintSegment, bool> driver)
    {
        _paginas = paginas;
        _duplex = duplex;
        _cor = cor;
        _lado = lado;
        _impressoras = impressoras;
        _driver = driver;
        Lic.Janela(this, "Dividir impressões", 760);

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        raiz.Children.Add(Lic.Titulo("Dividir impressões"));
        raiz.Children.Add(Lic.Texto($"{nome}: {paginas} páginas. Cada impressora imprime a sua faixa de páginas, ao mesmo tempo que as outras." +
            (duplex ? " Em frente e verso, o corte precisa cair em página par." : "")));
        raiz.Children.Add(_host);

        var acoes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var mais = Lic.Botao("+ Impressora", null, (_, _) => { Adicionar(NovoTrecho(_linhas.Count + 1, "")); Conferir(); });
        mais.Margin = new Thickness(0);
        acoes.Children.Add(mais);
        acoes.Children.Add(Lic.Botao("Partes iguais", null, (_, _) => PartesIguais()));
        raiz.Children.Add(acoes);
        raiz.Children.Add(_avisos);

        _ok = Lic.Botao("Salvar", "AccentButton", (_, _) => Salvar());
        raiz.Children.Add(Lic.Rodape(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false), _ok));
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = raiz, MaxHeight = SystemParameters.WorkArea.Height - 60 };

        // Sem trechos manuais, começa em duas impressoras com metade das páginas cada.
        if (manuais.Count > 0)
            foreach (var trecho in manuais) Adicionar(trecho.Clone());
        else
        {
            Adicionar(NovoTrecho(1, ""));
            Adicionar(NovoTrecho(2, ""));
            PartesIguais();
        }
        Conferir();
    }

    private PrintSegment NovoTrecho(int numero, string faixa) =>
        MainWindow.NovoTrecho("Trecho " + numero, faixa, "", _cor, _lado);

    private void Adicionar(PrintSegment trecho)
    {
        var linha = new Linha
        {
            Trecho = trecho,
            Impressora = new ComboBox { Height = 30, ItemsSource = _impressoras, SelectedItem = _impressoras.FirstOrDefault(i => string.Equals(i, trecho.PrinterName, StringComparison.CurrentCultureIgnoreCase)) },
            Faixa = Lic.Caixa(trecho.PageRange),
            Resumo = new TextBlock { FontSize = 12, Foreground = Paint.Muted, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 0, 0) },
            Driver = Lic.Botao("Driver"),
            Tirar = Lic.Botao("✕"),
            Lida = DivisaoPorPaginas.Ler(trecho.PageRange),
        };
        linha.Impressora.SelectionChanged += (_, _) =>
        {
            // Outra máquina: o driver e a bandeja da anterior não valem nela.
            linha.Trecho.PrinterName = linha.Impressora.SelectedItem as string ?? "";
            linha.Trecho.PaperSource = "";
            linha.Trecho.LimparDriver();
            Conferir();
        };
        linha.Faixa.TextChanged += (_, _) => Conferir();
        linha.Faixa.LostFocus += (_, _) => Encostar(linha);
        linha.Faixa.KeyDown += (_, e) => { if (e.Key == Key.Enter) Encostar(linha); };
        linha.Driver.Click += (_, _) =>
        {
            linha.Trecho.PageRange = linha.Faixa.Text.Trim();
            if (_driver(linha.Trecho)) Conferir();
        };
        linha.Tirar.MinWidth = 0;
        linha.Tirar.ToolTip = "Tirar esta impressora";
        linha.Tirar.Click += (_, _) =>
        {
            if (_linhas.Count <= 1) return;
            _linhas.Remove(linha);
            Montar();
            Conferir();
        };
        _linhas.Add(linha);
        Montar();
    }

    /// <summary>Põe as linhas na tela, na ordem da lista.</summary>
    private void Montar()
    {
        _host.Children.Clear();
        foreach (var linha in _linhas)
        {
            var grade = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grade.ColumnDefinitions.Add(new ColumnDefinition());
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            UIElement[] celulas = { linha.Impressora, linha.Faixa, linha.Resumo, linha.Driver, linha.Tirar };
            for (var i = 0; i < celulas.Length; i++)
            {
                if (celulas[i] is FrameworkElement { Parent: Panel antigo }) antigo.Children.Remove(celulas[i]);
                Grid.SetColumn(celulas[i], i);
                grade.Children.Add(celulas[i]);
            }
            linha.Faixa.Margin = new Thickness(8, 0, 0, 0);
            linha.Tirar.IsEnabled = _linhas.Count > 1;
            _host.Children.Add(grade);
        }
    }

    /// <summary>Depois de o usuário mudar uma faixa, as linhas seguintes passam a começar logo depois dela.</summary>
    private void Encostar(Linha linha)
    {
        var nova = DivisaoPorPaginas.Ler(linha.Faixa.Text);
        if (nova is not { } faixa || nova == linha.Lida) return;
        var mexeuNoComeco = linha.Lida is { } antes && antes.De != faixa.De;
        linha.Lida = faixa;
        var faixas = DivisaoPorPaginas.Encostar(_linhas.Select(l => l.Lida).ToList(), _paginas, _linhas.IndexOf(linha), mexeuNoComeco);
        for (var i = 0; i < _linhas.Count; i++)
            if (i != _linhas.IndexOf(linha) && faixas[i] is { } f && f != _linhas[i].Lida)
            {
                _linhas[i].Lida = f;
                _linhas[i].Faixa.Text = DivisaoPorPaginas.Texto(f);
            }
        Conferir();
    }

    private void PartesIguais()
    {
        var partes = DivisaoPorPaginas.PartesIguais(_paginas, _linhas.Count, _duplex);
        // Em duplex podem vir menos partes que linhas: as que sobram ficam vazias.
        for (var i = 0; i < _linhas.Count; i++)
        {
            _linhas[i].Lida = i < partes.Count ? partes[i] : null;
            _linhas[i].Faixa.Text = i < partes.Count ? DivisaoPorPaginas.Texto(partes[i]) : "";
        }
        Conferir();
    }

    /// <summary>Confere as linhas: o resumo de cada uma, os avisos e se dá para salvar.</summary>
    private bool Conferir()
    {
        var lidas = new List<(string Impressora, Faixa Faixa)>();
        var ilegiveis = new List<int>();
        for (var i = 0; i < _linhas.Count; i++)
        {
            var linha = _linhas[i];
            var faixa = DivisaoPorPaginas.Ler(linha.Faixa.Text);
            linha.Resumo.Text = faixa is { } f
                ? DivisaoPorPaginas.Resumo(f) + $" ({f.Quantas(_paginas)} pág.)" + (linha.Trecho.DriverSettings is { Length: > 0 } ? "  ·  driver ajustado" : "")
                : "escreva uma faixa: 12, 12-15 ou 12-fim";
            if (faixa is { } lida) lidas.Add((linha.Impressora.SelectedItem as string ?? "", lida));
            else ilegiveis.Add(i + 1);
        }

        var avisos = DivisaoPorPaginas.Conferir(lidas, _paginas, _duplex);
        _avisos.Children.Clear();
        foreach (var n in ilegiveis)
            _avisos.Children.Add(Recado($"A linha {n} não tem uma faixa de páginas que dê para ler.", true));
        foreach (var aviso in avisos)
            _avisos.Children.Add(Recado(aviso.Texto, aviso.Codigo is "VAZIA" or "INVALIDA"));

        // Página que sobra, que repete ou corte em página ímpar ficam como aviso: o usuário pode querer assim.
        var pode = ilegiveis.Count == 0 && !avisos.Any(a => a.Codigo is "VAZIA" or "INVALIDA");
        _ok.IsEnabled = pode;
        return pode;
    }

    private static TextBlock Recado(string texto, bool impede) => new()
    {
        Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
        Foreground = impede ? Lic.Vermelho : Lic.Ambar, Background = impede ? Lic.FundoVermelho : Lic.FundoAmbar,
        Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 8, 0, 0)
    };

    private void Salvar()
    {
        if (!Conferir()) return;
        Resultado = _linhas.Select(l =>
        {
            l.Trecho.PrinterName = l.Impressora.SelectedItem as string ?? "";
            l.Trecho.PageRange = l.Faixa.Text.Trim();
            // A página que a janela avisa que sai duas vezes sai mesmo duas vezes.
            l.Trecho.PodeRepetir = true;
            return l.Trecho;
        }).ToList();
        DialogResult = true;
    }
}
