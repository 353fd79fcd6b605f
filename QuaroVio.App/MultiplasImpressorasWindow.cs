using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

/// <summary>
/// Divide as cópias de um pedido entre várias impressoras, cada uma com bandeja, lado, cor,
/// papel e ajustes do driver próprios, e configura a folha de separação de cada máquina.
/// </summary>
public sealed class MultiplasImpressorasWindow : Window
{
    private const string Escolher = "Selecione a impressora";
    private const string Automatica = "Automática";

    private readonly IReadOnlyList<DocumentItem> _itens;
    private readonly DocumentItem _ancora;
    private readonly List<string> _impressoras;
    private readonly UserPermissions _pode;

    // A última folha de separação usada: o editor abre com ela quando este pedido ainda
    // não tem uma.
    private readonly SeparatorPlan _ultimaSeparadora;

    private readonly int _tiragemOriginal;

    // Usa as escolhas "igual a cada arquivo" quando os arquivos pedem coisas diferentes,
    // para não escolher a cor do primeiro e comprometer os outros.
    private readonly bool _ladoMisto;
    private readonly bool _corMisto;
    private readonly bool _papelMisto;

    private readonly List<CopyTarget> _linhas = [];
    private readonly List<TextBlock> _porcentagens = [];
    private readonly StackPanel _host = new();
    private readonly Grid _faixa = new();
    private readonly TextBlock _total = new() { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _contador = new()
    {
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Foreground = Lic.AzulEscuro
    };
    private readonly StackPanel _tabela = new();
    private readonly StackPanel _avisos = new();
    private readonly TextBlock _sepTitulo = new() { FontSize = 13, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _sepDetalhe = new()
    {
        FontSize = 12,
        Foreground = Paint.Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 0)
    };
    private static readonly Brush[] Cores =
    [
        new SolidColorBrush(Color.FromRgb(31, 78, 156)),
        new SolidColorBrush(Color.FromRgb(14, 116, 144)),
        new SolidColorBrush(Color.FromRgb(180, 83, 9)),
        new SolidColorBrush(Color.FromRgb(109, 40, 217)),
        new SolidColorBrush(Color.FromRgb(21, 128, 61)),
        new SolidColorBrush(Color.FromRgb(185, 28, 28))
    ];

    // Roxo marca a seção da folha de separação.
    private static readonly Brush Roxo = new SolidColorBrush(Color.FromRgb(109, 40, 217));
    private static readonly Brush FundoRoxo = new SolidColorBrush(Color.FromRgb(250, 247, 255));
    private static readonly Brush BordaRoxa = new SolidColorBrush(Color.FromRgb(233, 226, 251));

    private static readonly Brush FundoChip = new SolidColorBrush(Color.FromRgb(238, 244, 255));
    private static readonly Brush BordaChip = new SolidColorBrush(Color.FromRgb(199, 217, 247));
    private static readonly Brush FundoAmbar = new SolidColorBrush(Color.FromRgb(254, 248, 231));
    private static readonly Brush BordaAmbar = new SolidColorBrush(Color.FromRgb(243, 223, 168));
    private static readonly Brush TextoAmbar = new SolidColorBrush(Color.FromRgb(146, 64, 14));
    private static readonly Brush FundoVazio = new SolidColorBrush(Color.FromRgb(229, 231, 235));

    /// <summary>
    /// As linhas salvas: impressora, cópias e as escolhas de cada uma.
    /// </summary>
    public List<CopyTarget>? Modelo { get; private set; }

    /// <summary>
    /// O usuário desistiu de dividir: as cópias voltam todas para uma impressora só.
    /// </summary>
    public bool NaoDividir { get; private set; }

    /// <summary>
    /// A folha de separação foi editada aqui dentro. Sem isso, <see cref="Separadora"/> nula
    /// não distingue "folha tirada" de "nunca configurada".
    /// </summary>
    public bool SeparadoraMexida { get; private set; }

    /// <summary>
    /// A separadora escolhida aqui dentro.
    /// </summary>
    public SeparatorPlan? Separadora => _separadora;

    private SeparatorPlan? _separadora;

    public MultiplasImpressorasWindow(
        IReadOnlyList<DocumentItem> itens,
        IReadOnlyList<string> impressoras,
        UserPermissions pode,
        SeparatorPlan? separadoraAtual,
        SeparatorPlan? ultimaSeparadora)
    {
        _itens = itens;
        _ancora = itens[0];
        _impressoras = [Escolher, .. impressoras];
        _pode = pode;
        _separadora = separadoraAtual;
        _ultimaSeparadora = ultimaSeparadora;

        // A janela mostra a configuração real que vai sair no pedido.
        _tiragemOriginal = Math.Max(1, _ancora.Settings.Copies);
        // Colour is compared as gray or not gray, the same folding that CorDe applies.
        _ladoMisto = itens.Select(i => i.Settings.Duplex).Distinct().Count() > 1;
        _corMisto = itens.Select(i => i.Settings.ColorMode == ColorMode.Grayscale).Distinct().Count() > 1;
        _papelMisto = itens.Select(i => PaperMatch.NomeCurto(i.Settings.PaperSize).ToUpperInvariant()).Distinct().Count() > 1;

        Title = "Impressão em múltiplas impressoras";

        // Largura fixa, só a altura segue o conteúdo: assim a borda da direita não anda quando
        // os avisos ou a tabela aparecem e somem em Recalcular/DesenharAvisos.
        Width = 920;
        MinWidth = 820;
        SizeToContent = SizeToContent.Height;

        // Em monitor pequeno a janela abria maior que o mostrador e o rodapé
        // (Cancelar / Salvar) ficava para fora da tela. O MaxHeight mantém
        // ela cabendo na área útil; o conteúdo rola e o rodapé segue sempre visível.
        MaxHeight = SystemParameters.WorkArea.Height - 20;

        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Ao mudar de tamanho ou ao abrir, a janela volta para dentro da área útil.
        SizeChanged += (_, _) => CaberNaTela();
        Loaded += (_, _) => CaberNaTela();

        // Só minimizar: minimizar este diálogo devolve ele ao normal e minimiza a janela dona.
        ResizeMode = ResizeMode.CanMinimize;
        StateChanged += (_, _) =>
        {
            // Minimizing is turned into restoring this dialog and minimizing its owner. Without an
            // owner, the normal minimize happens.
            if (WindowState != WindowState.Minimized || Owner == null)
            {
                return;
            }

            WindowState = WindowState.Normal;
            Owner.WindowState = WindowState.Minimized;
        };
        ShowInTaskbar = false;
        Background = Brushes.White;

        Partir();
        Content = Montar();
        Redesenhar();
    }

    // ------------------------------------------------------------------ dados

    private void Partir()
    {
        // Reabrir: volta exatamente como o usuário deixou.
        if (_ancora.Settings.CopyTargets is { Count: > 0 } anteriores)
        {
            foreach (CopyTarget t in anteriores)
            {
                // The line is cloned so that editing and then cancelling cannot change the saved
                // targets.
                CopyTarget linha = t.Clone();

                // O que a linha não gravou vem da configuração do pedido.
                linha.Duplex ??= _ladoMisto ? null : _ancora.Settings.Duplex;
                linha.ColorMode ??= _corMisto ? null : CorDe(_ancora.Settings.ColorMode);

                // Mesma regra do lado e da cor para o papel.
                if (linha.PaperSize is null || string.IsNullOrWhiteSpace(linha.PaperSize))
                {
                    linha.PaperSize = _papelMisto ? null : _ancora.Settings.PaperSize;
                }

                _linhas.Add(linha);
            }

            return;
        }

        // Primeiro uso: a impressora escolhida no pedido fica em primeiro.
        CopyTarget primeira = LinhaNova(_ancora.Settings.PrinterName, _tiragemOriginal);

        if (!string.IsNullOrWhiteSpace(primeira.PrinterName))
        {
            // Paper is marked as chosen for the job's printer, which assumes the job's paper
            // already suits that printer.
            Escolhido(primeira, CampoPapel);

            if (!string.IsNullOrWhiteSpace(_ancora.Settings.PaperSource))
            {
                // A bandeja do pedido vale para a impressora do pedido.
                primeira.PaperSource = _ancora.Settings.PaperSource;
                Escolhido(primeira, CampoBandeja);
            }
        }

        _linhas.Add(primeira);
        // An empty second line starts a split with 0 copies, so it does not add to the total until
        // the user fills it.
        _linhas.Add(LinhaNova("", 0));
    }

    private CopyTarget LinhaNova(string impressora, int copias)
    {
        CopyTarget linha = new()
        {
            // A impressora só entra se estiver na lista do usuário.
            PrinterName = _impressoras.Contains(impressora, StringComparer.CurrentCultureIgnoreCase)
                          && impressora != Escolher
                ? impressora
                : "",
            Copies = copias,

            // Bandeja vazia é a automática.
            PaperSource = "",
            Duplex = _ladoMisto ? null : _ancora.Settings.Duplex,
            ColorMode = _corMisto ? null : CorDe(_ancora.Settings.ColorMode),
            PaperSize = _papelMisto ? null : _ancora.Settings.PaperSize
        };

        // O que o usuário ainda não escolheu: bandeja e papel sempre; lado e cor só quando
        // algum arquivo ainda não os definiu.
        HashSet<string> falta = [CampoBandeja, CampoPapel];

        if (_itens.Any(i => i.FaltaLado))
        {
            falta.Add(CampoLado);
        }

        if (_itens.Any(i => i.FaltaCor))
        {
            falta.Add(CampoCor);
        }

        // Pending state is keyed by the CopyTarget reference. Clones made elsewhere (Modelo,
        // LinhasPara) have no entry, so Falta is false for them.
        _falta[linha] = falta;

        return linha;
    }

    // Campos que o usuário ainda precisa escolher em cada linha; o aviso e o Salvar contam com eles.
    private const string CampoBandeja = "bandeja";
    private const string CampoLado = "lado";
    private const string CampoCor = "cor";
    private const string CampoPapel = "papel";

    private readonly Dictionary<CopyTarget, HashSet<string>> _falta = [];

    private bool Falta(CopyTarget t, string campo) =>
        _falta.TryGetValue(t, out HashSet<string>? pendentes) && pendentes.Contains(campo);

    private void Escolhido(CopyTarget t, string campo)
    {
        if (_falta.TryGetValue(t, out HashSet<string>? pendentes))
        {
            pendentes.Remove(campo);
        }
    }

    private void PedirDeNovo(CopyTarget t, string campo)
    {
        // A line with no entry (for example, a reopened saved line) gets one created on demand.
        if (!_falta.TryGetValue(t, out HashSet<string>? pendentes))
        {
            _falta[t] = pendentes = [];
        }

        pendentes.Add(campo);
    }

    // "bandeja, lado e cor", para o aviso.
    private string Faltando(CopyTarget t)
    {
        List<string> partes = new[] { CampoBandeja, CampoLado, CampoCor, CampoPapel }
            .Where(c => Falta(t, c))
            .ToList();

        // The last two parts are joined with "e", e.g. "bandeja, cor e papel". A single part is
        // returned alone, and none gives "" (nothing pending).
        return partes.Count > 1
            ? string.Join(", ", partes.Take(partes.Count - 1)) + " e " + partes[^1]
            : string.Join("", partes);
    }

    /// <summary>
    /// Only sets the highlight. Removing it is done by Marcar through ClearValue so the style's
    /// border comes back.
    /// </summary>
    private static void Pintar(Control caixa, bool falta)
    {
        if (!falta)
        {
            return;
        }

        caixa.BorderBrush = Lic.Laranja;
        caixa.BorderThickness = new Thickness(1.5);
    }

    // Marca o campo como pendente ou escolhido, pinta a caixa e refaz a conta.
    private void Marcar(CopyTarget linha, Control caixa, string campo, bool selecione)
    {
        if (selecione)
        {
            PedirDeNovo(linha, campo);
            Pintar(caixa, true);
        }
        else
        {
            Escolhido(linha, campo);
            caixa.ClearValue(Control.BorderBrushProperty);
            caixa.ClearValue(Control.BorderThicknessProperty);
        }

        Recalcular();
    }

    // Qualquer modo que não seja preto e branco vale como colorido.
    private static ColorMode CorDe(ColorMode c) => c == ColorMode.Grayscale ? ColorMode.Grayscale : ColorMode.Color;

    // ------------------------------------------------------------------ tela

    private UIElement Montar()
    {
        StackPanel raiz = new() { Margin = new Thickness(22, 18, 22, 18) };

        raiz.Children.Add(new TextBlock
        {
            Text = "Impressão em múltiplas impressoras",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = Lic.AzulEscuro
        });

        raiz.Children.Add(new TextBlock
        {
            Text = "Divide as cópias entre várias máquinas. Todas imprimem ao mesmo tempo.",
            FontSize = 12.5,
            Foreground = Paint.Muted,
            Margin = new Thickness(0, 3, 0, 0)
        });

        WrapPanel pilula = new() { Margin = new Thickness(0, 10, 0, 0) };

        foreach (DocumentItem i in _itens.Take(8))
        {
            pilula.Children.Add(Chip($"{i.FileName}  ·  {Math.Max(1, i.Settings.Copies)} cópia(s)"));
        }

        if (_itens.Count > 8)
        {
            pilula.Children.Add(Chip($"mais {_itens.Count - 8} arquivo(s)"));
        }

        raiz.Children.Add(pilula);

        // Com mais de um arquivo, o título diz de qual arquivo são as cópias.
        UIElement titulo = TituloDoGrupo(
            "IMPRESSORAS",
            _itens.Count > 1 ? $"As cópias de {_ancora.FileName} ({_tiragemOriginal} cópias)" : null);

        // The title grid is unpacked so the counter chip can sit beside the label. This relies on
        // TituloDoGrupo adding the label as its first child.
        if (titulo is Grid cabeca && cabeca.Children[0] is TextBlock letreiro)
        {
            cabeca.Children.Remove(letreiro);

            StackPanel canto = new() { Orientation = Orientation.Horizontal };
            canto.Children.Add(letreiro);

            // A contagem fica ao lado do título.
            canto.Children.Add(new Border
            {
                Background = FundoChip,
                BorderBrush = BordaChip,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 0, 8, 1),
                Margin = new Thickness(8, -2, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _contador
            });
            cabeca.Children.Insert(0, canto);
        }

        raiz.Children.Add(titulo);
        raiz.Children.Add(_host);

        Button adicionar = new()
        {
            Content = "+  Adicionar impressora",
            Height = 34,
            Margin = new Thickness(0, 2, 0, 0),
            FontWeight = FontWeights.SemiBold,
            Foreground = Paint.Blue,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(184, 194, 207)),
            Cursor = Cursors.Hand
        };

        adicionar.Click += (_, _) =>
        {
            _linhas.Add(LinhaNova("", 0));
            Redesenhar();
        };

        raiz.Children.Add(adicionar);

        Border faixaCaixa = new()
        {
            // Sem ClipToBounds as cores das impressoras saíam dos cantos arredondados da caixa.
            ClipToBounds = true,
            CornerRadius = new CornerRadius(5),
            Height = 24,
            Margin = new Thickness(0, 14, 0, 0),
            Background = FundoVazio,
            Child = _faixa
        };

        raiz.Children.Add(faixaCaixa);

        // O total à esquerda e "Dividir igualmente" à direita.
        Grid linhaDoTotal = new() { Margin = new Thickness(0, 6, 0, 0) };
        linhaDoTotal.Children.Add(_total);

        Button dividir = LinkBotao("Dividir igualmente", Paint.Blue);
        dividir.HorizontalAlignment = HorizontalAlignment.Right;
        dividir.ToolTip = "Reparte o total igualmente entre as impressoras escolhidas";
        dividir.Click += (_, _) => DividirIgual();
        linhaDoTotal.Children.Add(dividir);

        raiz.Children.Add(linhaDoTotal);

        if (_itens.Count > 1)
        {
            raiz.Children.Add(TituloDoGrupo("COMO FICA EM CADA ARQUIVO", "a mesma proporção vale para todos"));
            raiz.Children.Add(_tabela);
        }

        raiz.Children.Add(_avisos);
        raiz.Children.Add(TituloDoGrupo("FOLHA DE SEPARAÇÃO", null));

        // Caixa lilás da folha de separação: o resumo e o botão de configurar.
        Grid caixaSep = new();
        caixaSep.ColumnDefinitions.Add(new ColumnDefinition());
        caixaSep.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel textos = new() { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(_sepTitulo);
        textos.Children.Add(_sepDetalhe);
        caixaSep.Children.Add(textos);

        Button configurar = new()
        {
            Content = "Configurar folha de separação",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(12, 0, 0, 0),
            FontWeight = FontWeights.SemiBold,
            Foreground = Roxo,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(196, 181, 253)),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = "Abre a configuração da folha de separação com as impressoras desta divisão"
        };

        configurar.Click += (_, _) => ConfigurarSeparadora();
        Grid.SetColumn(configurar, 1);
        caixaSep.Children.Add(configurar);

        raiz.Children.Add(new Border
        {
            Background = FundoRoxo,
            BorderBrush = BordaRoxa,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 11, 14, 11),
            Child = caixaSep
        });

        // Ação própria, para o usuário desistir de dividir o pedido.
        Grid rodapé = new() { Margin = new Thickness(0, 18, 0, 0) };
        rodapé.ColumnDefinitions.Add(new ColumnDefinition());
        rodapé.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Só aparece quando algum arquivo já está dividido.
        if (_itens.Any(i => i.Settings.CopyTargets is { Count: > 0 }))
        {
            Button naoDividir = LinkBotao("Não dividir mais", Lic.Vermelho);
            naoDividir.VerticalAlignment = VerticalAlignment.Center;
            naoDividir.ToolTip = "As cópias voltam todas para uma impressora só";
            naoDividir.Click += (_, _) =>
            {
                NaoDividir = true;
                DialogResult = true;
            };
            rodapé.Children.Add(naoDividir);
        }

        StackPanel acoes = new() { Orientation = Orientation.Horizontal };
        acoes.Children.Add(Lic.Botao("Cancelar", null, delegate { DialogResult = false; }));

        Button salvar = Lic.Botao("Salvar", "PrimaryButton", delegate { Salvar(); });
        salvar.IsDefault = true;
        acoes.Children.Add(salvar);

        Grid.SetColumn(acoes, 1);
        rodapé.Children.Add(acoes);

        // O rodapé fica fora da área que rola, no fundo da janela, separado do corpo por uma
        // linha: ninguém precisa descer até ele.
        Border rodapeBorda = new()
        {
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Brushes.White,
            Padding = new Thickness(22, 12, 22, 14),
            Child = rodapé
        };

        // Menos margem embaixo: o rodapé já tem a sua.
        raiz.Margin = new Thickness(22, 18, 22, 12);

        ScrollViewer rolagem = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = raiz
        };

        Grid Página = new();
        Página.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Página.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Página.Children.Add(rolagem);
        Grid.SetRow(rodapeBorda, 1);
        Página.Children.Add(rodapeBorda);

        return Página;
    }

    private void CaberNaTela()
    {
        Rect área = SystemParameters.WorkArea;
        double altura = ActualHeight;
        // Before the first layout the height is 0, so there is nothing to fit yet.
        if (altura <= 0)
        {
            return;
        }

        if (Top + altura > área.Bottom)
        {
            // When the window is taller than the work area, it is pinned to the top, so the footer
            // is kept inside by MaxHeight.
            Top = Math.Max(área.Top, área.Bottom - altura);
        }

        if (Top < área.Top)
        {
            Top = área.Top;
        }
    }

    private static Border Chip(string texto) => new()
    {
        Background = FundoChip,
        BorderBrush = BordaChip,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(11),
        Padding = new Thickness(9, 2, 9, 3),
        Margin = new Thickness(0, 0, 6, 6),
        Child = new TextBlock { Text = texto, FontSize = 12, Foreground = Lic.AzulEscuro }
    };

    private static UIElement TituloDoGrupo(string texto, string? direita)
    {
        Grid grade = new() { Margin = new Thickness(0, 18, 0, 8) };

        grade.Children.Add(new TextBlock
        {
            Text = texto,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Paint.Faint
        });

        if (direita != null)
        {
            grade.Children.Add(new TextBlock
            {
                Text = direita,
                FontSize = 12,
                Foreground = Paint.Muted,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 600
            });
        }

        return grade;
    }

    private static Button LinkBotao(string texto, Brush cor) => new()
    {
        Content = texto,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Foreground = cor,
        Cursor = Cursors.Hand,
        FontSize = 12.5,
        Padding = new Thickness(0),
        HorizontalAlignment = HorizontalAlignment.Left
    };

    internal static TextBlock TextoCelula(string texto, bool cabeca = false) => new()
    {
        Text = texto,
        FontSize = cabeca ? 11 : 12.5,
        FontWeight = cabeca ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = cabeca ? Paint.Muted : Paint.Ink,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    // ------------------------------------------------------------------ cartões

    // Liga enquanto os cartões são montados, para os eventos dos controles novos não
    // mexerem nas linhas.
    private bool _montando;

    // Liga enquanto a caixa do driver está aberta, para um segundo clique não abrir outra.
    private bool _noDriver;

    private void Redesenhar()
    {
        // The flag is reset in finally, so an exception while building cannot leave every handler
        // ignoring input.
        _montando = true;
        try
        {
            _host.Children.Clear();
            // The percentage labels are rebuilt in step with the cards. Recalcular matches them by
            // index with _linhas.
            _porcentagens.Clear();

            for (int i = 0; i < _linhas.Count; i++)
            {
                _host.Children.Add(Cartao(i));
            }
        }
        finally
        {
            _montando = false;
        }

        // Recalcular runs after _montando is off, so the totals, table, warnings and separator box
        // reflect the rebuilt cards.
        Recalcular();
    }

    private UIElement Cartao(int indice)
    {
        CopyTarget linha = _linhas[indice];
        bool comImpressora = !string.IsNullOrWhiteSpace(linha.PrinterName);

        StackPanel corpoCartao = new();

        // Primeira linha: impressora, cópias e o X, tudo na altura dos dropdowns.
        Grid linhaUm = new();
        linhaUm.ColumnDefinitions.Add(new ColumnDefinition());
        linhaUm.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        linhaUm.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

        ComboBox impressoras = new() { Height = 30, FontSize = 13.5, FontWeight = FontWeights.SemiBold };
        impressoras.ItemsSource = _impressoras;
        impressoras.SelectedItem =
            comImpressora ? _impressoras.FirstOrDefault(p => string.Equals(p, linha.PrinterName, StringComparison.CurrentCultureIgnoreCase)) : Escolher;

        // Impressora que não está na lista entra nela, para o usuário não trocar sem querer
        // ao mexer no dropdown.
        if (impressoras.SelectedItem == null)
        {
            List<string> comADaLinha = [.. _impressoras, linha.PrinterName];

            impressoras.ItemsSource = comADaLinha;
            impressoras.SelectedItem = linha.PrinterName;
        }

        impressoras.SelectionChanged += (_, _) =>
        {
            // Durante a montagem o dropdown não age: sem esta guarda, cada redesenho zerava
            // bandeja, papel e driver da linha.
            if (_montando || impressoras.SelectedItem is not string nomeEscolhido)
            {
                return;
            }

            string novo = nomeEscolhido == Escolher ? "" : nomeEscolhido;

            // A mesma impressora de antes não limpa a bandeja nem o papel.
            if (string.Equals(novo, linha.PrinterName, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            // O driver e os dropdowns da linha anterior não servem à nova impressora.
            linha.PrinterName = novo;
            // Tray and paper go back to pending and the driver DEVMODE is dropped, because they
            // belong to the old printer.
            linha.PaperSource = "";
            PedirDeNovo(linha, CampoBandeja);
            PedirDeNovo(linha, CampoPapel);
            linha.DriverSettings = null;
            linha.DriverSummary = null;
            linha.DriverPrinter = null;
            Redesenhar();
        };

        linhaUm.Children.Add(Campo("Impressora", impressoras, new Thickness(0, 0, 10, 0)));

        TextBox copias = new()
        {
            Width = 74,
            Height = 30,
            Text = linha.Copies.ToString(),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Quantas cópias esta impressora faz"
        };

        // Only digits can be typed. A paste or an empty box is parsed to 0 by TextChanged.
        copias.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);

        // As cópias valem a cada tecla, e o total acompanha.
        copias.TextChanged += (_, _) =>
        {
            if (_montando)
            {
                return;
            }

            // Anything non-numeric, 0 or negative counts as 0 copies, which leaves the line out of
            // the total (CopyPlanner.Util).
            linha.Copies = int.TryParse(copias.Text.Trim(), out int n) && n > 0 ? n : 0;
            Recalcular();
        };

        // On leaving the box, the parsed value is written back, so an empty box shows 0.
        copias.LostFocus += (_, _) => copias.Text = linha.Copies.ToString();

        copias.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // O Enter fica na caixa: sem isso ele acionava o Salvar.
            e.Handled = true;
            copias.Text = linha.Copies.ToString();
            copias.SelectAll();
        };

        // Ao lado da caixa das cópias, sem ocupar coluna.
        TextBlock porcentagem = new()
        {
            FontSize = 12,
            Foreground = Paint.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };

        _porcentagens.Add(porcentagem);

        StackPanel bloco = new() { Orientation = Orientation.Horizontal };
        bloco.Children.Add(copias);
        bloco.Children.Add(porcentagem);

        UIElement campoCopias = Campo("Cópias", bloco, new Thickness(0));
        Grid.SetColumn(campoCopias, 1);
        linhaUm.Children.Add(campoCopias);

        Button remover = new()
        {
            Content = "✕",
            Height = 30,
            Width = 26,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Paint.Faint,
            FontSize = 14,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Bottom,
            ToolTip = "Tirar esta impressora",
            IsEnabled = _linhas.Count > 1
        };

        // The handler captures the index from build time. This is valid because every removal
        // redraws, which renumbers the cards.
        remover.Click += (_, _) =>
        {
            if (_linhas.Count <= 1)
            {
                return;
            }

            // A linha removida sai também do que falta escolher.
            _falta.Remove(linha);

            _linhas.RemoveAt(indice);
            Redesenhar();
        };

        Grid.SetColumn(remover, 2);
        linhaUm.Children.Add(remover);

        corpoCartao.Children.Add(linhaUm);

        // Segunda linha: bandeja, lado (um ou dois), cor e papel.
        Grid linhaDois = new() { Margin = new Thickness(0, 9, 30, 0) };

        linhaDois.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        linhaDois.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        linhaDois.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linhaDois.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // As gavetas que o driver anuncia, mais a que a linha já tem.
        List<string> gavetas = GavetasDe(linha.PrinterName, linha.PaperSource);

        // Bandeja pendente: o "Selecione" vem primeiro.
        bool faltaBandeja = Falta(linha, CampoBandeja);
        if (faltaBandeja)
        {
            gavetas.Insert(0, "Selecione a bandeja");
        }

        ComboBox bandeja = new()
        {
            Height = 30,
            ItemsSource = gavetas,
            SelectedItem = faltaBandeja
                ? "Selecione a bandeja"
                : gavetas.FirstOrDefault(x => string.Equals(x, linha.PaperSource, StringComparison.CurrentCultureIgnoreCase)) ?? Automatica,
            IsEnabled = comImpressora
        };

        // The highlight is shown only once a printer exists. Before that the box is disabled and
        // the pending mark would only add noise.
        Pintar(bandeja, faltaBandeja && comImpressora);

        bandeja.SelectionChanged += (_, _) =>
        {
            if (_montando || bandeja.SelectedItem is not string escolhida)
            {
                return;
            }

            if (escolhida == "Selecione a bandeja")
            {
                // Voltar ao "Selecione" deixa a bandeja pendente de novo.
                Marcar(linha, bandeja, CampoBandeja, true);
                return;
            }

            linha.PaperSource = escolhida == Automatica ? "" : escolhida;
            Marcar(linha, bandeja, CampoBandeja, false);
        };

        linhaDois.Children.Add(Campo("Bandeja", bandeja, new Thickness(0, 0, 10, 0)));

        // "Selecione o lado" só entra enquanto o lado está pendente.
        ComboItem<Duplex?> selecioneLado = ComboItem.Of<Duplex?>("Selecione o lado", null);
        bool faltaLado = Falta(linha, CampoLado);

        List<ComboItem<Duplex?>> lados = new();

        if (faltaLado)
        {
            lados.Add(selecioneLado);
        }

        if (_ladoMisto)
        {
            lados.Add(ComboItem.Of<Duplex?>("Igual a cada arquivo", null));
        }

        // An option the user is not allowed is still listed when the line already holds it, so
        // opening the card does not silently change the value.
        if (_pode.Sides.Simplex || linha.Duplex == Duplex.Simplex)
        {
            lados.Add(ComboItem.Of<Duplex?>("Só frente", Duplex.Simplex));
        }

        if (_pode.Sides.LongEdge || linha.Duplex == Duplex.Vertical)
        {
            lados.Add(ComboItem.Of<Duplex?>("Frente e verso (lado maior)", Duplex.Vertical));
        }

        if (_pode.Sides.ShortEdge || linha.Duplex == Duplex.Horizontal)
        {
            lados.Add(ComboItem.Of<Duplex?>("Frente e verso (lado menor)", Duplex.Horizontal));
        }

        // Sem nenhum lado permitido, a lista fica ao menos com "Só frente".
        if (lados.Count == (faltaLado ? 1 : 0))
        {
            lados.Add(ComboItem.Of<Duplex?>("Só frente", Duplex.Simplex));
        }

        ComboBox ladoCaixa = new()
        {
            Height = 30,
            ItemsSource = lados,
            SelectedItem = faltaLado
                ? selecioneLado
                : lados.FirstOrDefault(o => o.Value == linha.Duplex) ?? lados[0]
        };

        Pintar(ladoCaixa, faltaLado);

        ladoCaixa.SelectionChanged += (_, _) =>
        {
            if (_montando || ladoCaixa.SelectedItem is not ComboItem<Duplex?> escolha)
            {
                return;
            }

            // The placeholder is matched by reference because "Igual a cada arquivo" also carries
            // the value null.
            if (ReferenceEquals(escolha, selecioneLado))
            {
                Marcar(linha, ladoCaixa, CampoLado, true);
                return;
            }

            linha.Duplex = escolha.Value;
            Marcar(linha, ladoCaixa, CampoLado, false);
        };

        UIElement campoLado = Campo("Lado", ladoCaixa, new Thickness(0, 0, 10, 0));
        Grid.SetColumn(campoLado, 1);
        linhaDois.Children.Add(campoLado);

        ComboItem<ColorMode?> selecioneCor = ComboItem.Of<ColorMode?>("Selecione a cor", null);
        bool faltaCor = Falta(linha, CampoCor);

        List<ComboItem<ColorMode?>> cores = new();

        if (faltaCor)
        {
            cores.Add(selecioneCor);
        }

        if (_corMisto)
        {
            cores.Add(ComboItem.Of<ColorMode?>("Igual a cada arquivo", null));
        }

        if (_pode.Colors.Color || linha.ColorMode == ColorMode.Color)
        {
            cores.Add(ComboItem.Of<ColorMode?>("Colorido", ColorMode.Color));
        }

        if (_pode.Colors.Gray || linha.ColorMode == ColorMode.Grayscale)
        {
            cores.Add(ComboItem.Of<ColorMode?>("Preto e branco", ColorMode.Grayscale));
        }

        if (cores.Count == (faltaCor ? 1 : 0))
        {
            cores.Add(ComboItem.Of<ColorMode?>("Preto e branco", ColorMode.Grayscale));
        }

        ComboBox coresCaixa = new()
        {
            Height = 30,
            ItemsSource = cores,
            SelectedItem = faltaCor
                ? selecioneCor
                : cores.FirstOrDefault(o => o.Value == linha.ColorMode) ?? cores[0]
        };

        Pintar(coresCaixa, faltaCor);

        coresCaixa.SelectionChanged += (_, _) =>
        {
            if (_montando || coresCaixa.SelectedItem is not ComboItem<ColorMode?> escolha)
            {
                return;
            }

            if (ReferenceEquals(escolha, selecioneCor))
            {
                Marcar(linha, coresCaixa, CampoCor, true);
                return;
            }

            linha.ColorMode = escolha.Value;
            Marcar(linha, coresCaixa, CampoCor, false);
        };

        UIElement campoCor = Campo("Cor", coresCaixa, new Thickness(0, 0, 10, 0));
        Grid.SetColumn(campoCor, 2);
        linhaDois.Children.Add(campoCor);

        // Cada impressora escolhe o seu papel: as máquinas têm tamanhos diferentes.
        ComboItem<string?> selecionePapel = ComboItem.Of<string?>("Selecione o papel", null);
        bool faltaPapel = Falta(linha, CampoPapel);

        // While paper is pending, the current size is not passed, so an old size is not added as
        // an extra option.
        List<ComboItem<string?>> papeis = PapeisDe(linha.PrinterName, faltaPapel ? null : linha.PaperSize);

        // Papel pendente: a caixa abre neutra, com "Selecione o papel".
        if (faltaPapel)
        {
            papeis.Insert(0, selecionePapel);
        }

        ComboBox papelCaixa = new()
        {
            Height = 30,
            ItemsSource = papeis,
            SelectedItem = faltaPapel
                ? selecionePapel
                : papeis.FirstOrDefault(o => string.Equals(o.Value, linha.PaperSize, StringComparison.CurrentCultureIgnoreCase))
                  ?? papeis.FirstOrDefault(o => o.Value != null && PaperMatch.MesmoNome(o.Value, linha.PaperSize))
                  ?? papeis[0],
            IsEnabled = comImpressora
        };

        Pintar(papelCaixa, faltaPapel && comImpressora);

        papelCaixa.SelectionChanged += (_, _) =>
        {
            if (_montando || papelCaixa.SelectedItem is not ComboItem<string?> escolha)
            {
                return;
            }

            if (ReferenceEquals(escolha, selecionePapel))
            {
                Marcar(linha, papelCaixa, CampoPapel, true);
                return;
            }

            linha.PaperSize = escolha.Value;
            Marcar(linha, papelCaixa, CampoPapel, false);
        };

        UIElement campoPapel = Campo("Papel", papelCaixa, new Thickness(0));
        Grid.SetColumn(campoPapel, 3);
        linhaDois.Children.Add(campoPapel);

        corpoCartao.Children.Add(linhaDois);

        // Terceira linha: as configurações do driver, com um resumo quando já há ajustes guardados.
        WrapPanel linhaTres = new() { Margin = new Thickness(0, 8, 0, 0) };

        Button driver = LinkBotao(
            linha.HasDriver ? "Mudar configurações da impressora..." : "Configurações da impressora...",
            Paint.Blue);

        driver.FontSize = 12;
        driver.IsEnabled = comImpressora;
        driver.ToolTip = comImpressora
            ? "Abrir as configurações do driver de " + linha.PrinterName + " só para estas cópias"
            : "Escolha a impressora primeiro";

        driver.Click += (_, _) => AbrirDriver(linha);
        linhaTres.Children.Add(driver);

        if (linha.HasDriver)
        {
            Button esquecer = LinkBotao("Descartar ajustes", Paint.Muted);
            esquecer.FontSize = 12;
            esquecer.Margin = new Thickness(14, 0, 0, 0);

            esquecer.Click += (_, _) =>
            {
                linha.DriverSettings = null;
                linha.DriverSummary = null;
                linha.DriverPrinter = null;
                Redesenhar();
            };

            linhaTres.Children.Add(esquecer);

            linhaTres.Children.Add(new TextBlock
            {
                Text = "✓ " + (string.IsNullOrWhiteSpace(linha.DriverSummary)
                    ? "Ajustes do driver guardados para esta impressora."
                    : linha.DriverSummary),
                FontSize = 11.5,
                Foreground = Lic.Verde,
                Margin = new Thickness(14, 1, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        corpoCartao.Children.Add(linhaTres);

        // The colour cycles by card position. The strip and the table use the same index, so the
        // colours match across them.
        Brush cor = Cores[indice % Cores.Length];

        // À esquerda, a faixa na cor da impressora com o número da linha; à direita, o corpo.
        Border corpo = new()
        {
            Padding = new Thickness(14, 10, 12, 10),
            Child = corpoCartao
        };

        Border faixa = new()
        {
            Width = 34,
            Background = cor,
            CornerRadius = new CornerRadius(7, 0, 0, 7),
            Child = new TextBlock
            {
                Text = (indice + 1).ToString(),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 12, 0, 0)
            }
        };

        Grid grade = new();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        grade.Children.Add(faixa);
        Grid.SetColumn(corpo, 1);
        grade.Children.Add(corpo);

        return new Border
        {
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.White,
            Margin = new Thickness(0, 0, 0, 8),
            Child = grade
        };
    }

    private static UIElement Campo(string rotulo, UIElement controle, Thickness margem)
    {
        StackPanel coluna = new() { Margin = margem };

        coluna.Children.Add(new TextBlock
        {
            Text = rotulo,
            FontSize = 11,
            Foreground = Paint.Muted,
            Margin = new Thickness(0, 0, 0, 3)
        });

        coluna.Children.Add(controle);

        return coluna;
    }

    // ------------------------------------------------------------------ impressoras do pedido

    /// <summary>
    /// Lista de gavetas para a linha, lida do driver na hora de montar o cartão: a automática,
    /// as que o usuário pode usar e a que a linha já tem.
    /// </summary>
    private List<string> GavetasDe(string impressora, string? atual)
    {
        List<string> lista = [Automatica];

        if (!string.IsNullOrWhiteSpace(impressora))
        {
            try
            {
                // The driver is read again on every redraw. Errors are swallowed so an offline
                // printer still shows the card.
                PrinterDetails? detalhes = PrinterCatalog.Describe(impressora);

                if (detalhes != null)
                {
                    foreach (TrayInfo gaveta in detalhes.Trays)
                    {
                        if (!string.IsNullOrWhiteSpace(gaveta.Name)
                            && _pode.AllowsTray(gaveta.Name)
                            && !lista.Contains(gaveta.Name, StringComparer.CurrentCultureIgnoreCase))
                        {
                            lista.Add(gaveta.Name);
                        }
                    }
                }
            }
            catch
            {
                // A impressora pode estar inacessível: a escolha manual continua guardada.
            }
        }

        // Gaveta que a impressora não anunciou continua na própria linha.
        if (!string.IsNullOrWhiteSpace(atual) && !lista.Contains(atual, StringComparer.CurrentCultureIgnoreCase))
        {
            lista.Add(atual);
        }

        return lista;
    }

    /// <summary>
    /// Lista de papéis para a linha: os tamanhos que a impressora desta linha aceita, lidos do
    /// driver, mais "Igual a cada arquivo" quando os arquivos pedem papéis diferentes.
    /// </summary>
    private List<ComboItem<string?>> PapeisDe(string impressora, string? atual)
    {
        List<ComboItem<string?>> lista = [];

        // Sem isso, pedido em carta, A4 e A3 escolhia o papel do primeiro e
        // comprometia os outros.
        if (_papelMisto)
        {
            lista.Add(ComboItem.Of<string?>("Igual a cada arquivo", null));
        }

        if (!string.IsNullOrWhiteSpace(impressora))
        {
            try
            {
                PrinterDetails? detalhes = PrinterCatalog.Describe(impressora);

                if (detalhes != null)
                {
                    lista.AddRange(detalhes.PaperSizes.Select(p => ComboItem.Of<string?>(p.ToString(), p.Name)));
                }
            }
            catch
            {
                // A impressora pode estar inacessível: a escolha manual continua guardada.
            }
        }

        // Tamanho que o driver não anunciou continua na lista, senão a caixa do papel
        // perderia a escolha em silêncio.
        if (!string.IsNullOrWhiteSpace(atual) && !lista.Any(o => o.Value != null && PaperMatch.MesmoNome(o.Value, atual)))
        {
            // An extra size goes after "Igual a cada arquivo" when that item is present, otherwise
            // first.
            lista.Insert(_papelMisto ? 1 : 0, ComboItem.Of<string?>(PaperMatch.NomeCurto(atual).ToUpperInvariant(), atual));
        }

        // If the printer could not be read and there is no current size, "A4" keeps the box from
        // being empty so papeis[0] still works.
        if (lista.Count == 0)
        {
            lista.Add(ComboItem.Of<string?>("A4", "A4"));
        }

        return lista;
    }

    // ------------------------------------------------------------------ driver da linha

    private void AbrirDriver(CopyTarget linha)
    {
        if (_noDriver || string.IsNullOrWhiteSpace(linha.PrinterName))
        {
            return;
        }

        string impressora = linha.PrinterName;

        // O driver abre com o que esta linha define. Uma linha sem ajustes próprios herda
        // os do pedido, quando são da mesma impressora.
        byte[]? ajustesDeBase = linha.HasDriver
            ? linha.DriverSettings
            : _ancora.HasDriverSettings
              && string.Equals(_ancora.DriverSettingsPrinter, impressora, StringComparison.CurrentCultureIgnoreCase)
                ? _ancora.DriverSettings
                : null;

        // The job profile is cloned and then overlaid with this line's values, so the driver
        // dialog opens showing this line's tray, copies, sides, colour and paper.
        PrintProfile estado = _ancora.Settings.CloneForJob();
        estado.PrinterName = impressora;
        // The driver gets at least 1 copy even while the line is still at 0.
        estado.Copies = Math.Max(1, linha.Copies);
        estado.PaperSource = linha.PaperSource;

        if (linha.Duplex is { } lado)
        {
            estado.Duplex = lado;
        }

        if (linha.ColorMode is { } cor)
        {
            estado.ColorMode = cor;
        }

        if (!string.IsNullOrWhiteSpace(linha.PaperSize))
        {
            estado.PaperSize = linha.PaperSize;
        }

        byte[]? atualizado = null;

        try
        {
            atualizado = DevModeManager.BuildJobDevMode(impressora, estado, ajustesDeBase, false);
        }
        catch (Exception)
        {
            // Se o driver não montar o próprio estado, abrimos a caixa com o que havia:
            // o usuário ainda pode ajustar o que quiser, só perde a tela já preenchida.
        }

        // The flag is set just around the modal call and reset in finally, so an exception cannot
        // leave the button dead.
        _noDriver = true;
        DriverDialogResult resultado;

        try
        {
            // If building the DEVMODE failed, the dialog falls back to the base DEVMODE, which may
            // be null.
            resultado = DevModeManager.ShowDialog(new WindowInteropHelper(this).Handle, impressora, atualizado ?? ajustesDeBase);
        }
        finally
        {
            _noDriver = false;
        }

        if (resultado.Error != null)
        {
            Aviso.Show(this, resultado.Error, "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Cancel or an empty result leaves the line exactly as it was.
        if (!resultado.Accepted || resultado.DevMode == null)
        {
            return;
        }

        // DriverPrinter records which printer the DEVMODE belongs to. Changing printer clears all
        // three fields.
        linha.DriverSettings = resultado.DevMode;
        linha.DriverSummary = resultado.Summary;
        linha.DriverPrinter = impressora;

        try
        {
            // Values read back from the driver overwrite the line's dropdowns and clear their
            // pending marks, so the card matches what the driver will print.
            DevModeManager.DevModeSettings aplicado = DevModeManager.ReadSettings(impressora, resultado.DevMode);

            // A bandeja, o papel, o lado e a cor escolhidos no driver valem no ato.
            if (!string.IsNullOrWhiteSpace(aplicado.PaperSource))
            {
                linha.PaperSource = aplicado.PaperSource;
                Escolhido(linha, CampoBandeja);
            }

            if (!string.IsNullOrWhiteSpace(aplicado.PaperSize))
            {
                linha.PaperSize = aplicado.PaperSize;
                Escolhido(linha, CampoPapel);
            }

            if (aplicado.DuplexMode is { } ladoDrv)
            {
                linha.Duplex = ladoDrv;
                Escolhido(linha, CampoLado);
            }

            if (aplicado.Color is { } corDrv)
            {
                // The driver gives back a bool, which is mapped onto the two modes this window
                // uses.
                linha.ColorMode = corDrv ? ColorMode.Color : ColorMode.Grayscale;
                Escolhido(linha, CampoCor);
            }
        }
        catch (Exception)
        {
            // Sem a leitura, os ajustes do driver seguem valendo do mesmo jeito.
        }

        Redesenhar();
    }

    // ------------------------------------------------------------------ rateio

    /// <summary>Total das cópias das impressoras escolhidas.</summary>
    private int Soma() => _linhas.Where(CopyPlanner.Util).Sum(t => t.Copies);

    /// <summary>Só as impressoras escolhidas e com cópia.</summary>
    private List<CopyTarget> Uteis() => _linhas.Where(CopyPlanner.Util).ToList();

    // A mesma proporção em todos os arquivos; quem chama sempre recebe uma lista nova.
    // O que for igual ao próprio arquivo volta a nulo, para seguir o arquivo.
    public List<CopyTarget> LinhasPara(DocumentItem item)
    {
        List<CopyTarget> modelo = Modelo ?? _linhas;

        // The anchor file's run is the sum of the useful lines, not its stored copies, because
        // saving replaces its run with that total. Other files keep their own count, with at least
        // one copy.
        int tiragem = ReferenceEquals(item, _ancora)
            ? Math.Max(1, modelo.Where(CopyPlanner.Util).Sum(t => t.Copies))
            : Math.Max(1, item.Settings.Copies);

        // Every file gets the same proportion as the model. For example, lines of 6 and 4 applied
        // to a 5-copy file come out near 3 and 2, whatever rounding Repartir uses.
        List<CopyTarget> linhas = CopyPlanner.Proporcional(modelo, tiragem);

        foreach (CopyTarget linha in linhas)
        {
            // A value equal to the file's own value goes back to null, so each file keeps
            // following its own setting instead of a copied constant.
            if (linha.Duplex == item.Settings.Duplex)
            {
                linha.Duplex = null;
            }

            // The file's mode is first folded by CorDe, so any non-gray mode counts as a match for
            // Color.
            if (linha.ColorMode is { } cor && cor == CorDe(item.Settings.ColorMode))
            {
                linha.ColorMode = null;
            }

            if (!string.IsNullOrWhiteSpace(linha.PaperSize)
                && PaperMatch.MesmoNome(linha.PaperSize, item.Settings.PaperSize))
            {
                linha.PaperSize = null;
            }
        }

        return linhas;
    }

    private void DividirIgual()
    {
        // Reparte entre as linhas com impressora escolhida; as linhas sem impressora ficam
        // com zero.
        List<CopyTarget> escolhidas = _linhas.Where(t => !string.IsNullOrWhiteSpace(t.PrinterName)).ToList();

        if (escolhidas.Count == 0)
        {
            return;
        }

        // With no copies typed yet, the original run is shared out. Each chosen printer gets a
        // weight of 1, so 10 copies over 3 printers come out roughly as 4/3/3.
        List<int> partes = CopyPlanner.Repartir(Soma() > 0 ? Soma() : _tiragemOriginal, [.. escolhidas.Select(_ => 1)]);

        // Lines without a printer are set to zero here so that the total shown and the saved model
        // ignore them.
        foreach (CopyTarget t in _linhas)
        {
            if (string.IsNullOrWhiteSpace(t.PrinterName))
            {
                t.Copies = 0;
            }
        }

        for (int i = 0; i < escolhidas.Count; i++)
        {
            escolhidas[i].Copies = partes[i];
        }

        Redesenhar();
    }

    /// <summary>
    /// Repinta só o que depende do total: a faixa, as porcentagens e a linha do total.
    /// </summary>
    private void Recalcular()
    {
        int total = Soma();

        for (int i = 0; i < _linhas.Count && i < _porcentagens.Count; i++)
        {
            CopyTarget linha = _linhas[i];

            // The percentages are rounded separately, so they may not add up to exactly 100.
            _porcentagens[i].Text = total > 0 && CopyPlanner.Util(linha)
                ? $"{Math.Round(100.0 * linha.Copies / total):0}%"
                : "";
        }

        _faixa.Children.Clear();
        _faixa.ColumnDefinitions.Clear();

        // A faixa tem uma coluna para cada impressora, na mesma cor do cartão dela.
        int coluna = 0;

        // Columns are added only for usable lines, and coluna counts them, so the colour index i
        // can skip numbers.
        for (int i = 0; i < _linhas.Count && total > 0; i++)
        {
            CopyTarget linha = _linhas[i];

            if (!CopyPlanner.Util(linha))
            {
                continue;
            }

            _faixa.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(linha.Copies, GridUnitType.Star)
            });

            Border parte = new()
            {
                Background = Cores[i % Cores.Length],
                ToolTip = $"{i + 1}. {linha.PrinterName}: {linha.Copies} cópia(s)"
            };

            // O número só aparece quando a parte passa de um décimo do total.
            if (linha.Copies * 10 > total)
            {
                parte.Child = new TextBlock
                {
                    Text = $"{i + 1} · {linha.Copies}",
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            Grid.SetColumn(parte, coluna++);
            _faixa.Children.Add(parte);
        }

        int maquinasUtilizadas = Uteis().Count;

        _contador.Text = maquinasUtilizadas switch
        {
            0 => "nenhuma configurada",
            1 => "1 configurada",
            _ => $"{maquinasUtilizadas} configuradas"
        };

        _total.Inlines.Clear();
        _total.Inlines.Add(new Run("Total: "));

        // A total that differs from the original is allowed, and saving makes it the file's new
        // run, which is why it is shown in amber rather than blocked.
        if (total == _tiragemOriginal)
        {
            _total.Inlines.Add(new Run($"{total} de {_tiragemOriginal} cópias")
            {
                FontWeight = FontWeights.Bold,
                Foreground = Lic.Verde
            });

            if (maquinasUtilizadas > 0)
            {
                _total.Inlines.Add(new Run(maquinasUtilizadas == 1 ? " em 1 impressora" : $" em {maquinasUtilizadas} impressoras"));
            }
        }
        else
        {
            _total.Inlines.Add(new Run($"{total} cópia(s)")
            {
                FontWeight = FontWeights.Bold,
                Foreground = TextoAmbar
            });

            _total.Inlines.Add(new Run(total == 0
                ? "   digite as cópias de cada impressora"
                : $"   o arquivo tinha {_tiragemOriginal}: ao salvar, a tiragem dele passa a ser {total}")
            {
                Foreground = TextoAmbar
            });
        }

        if (_itens.Count > 1)
        {
            DesenharTabela();
        }

        DesenharAvisos();
        DesenharSeparadora();
    }

    private void DesenharTabela()
    {
        _tabela.Children.Clear();

        // Uma coluna por impressora, na ordem dos cartões.
        List<(CopyTarget Linha, int Indice)> uteis = _linhas
            .Select((t, i) => (Linha: t, Indice: i))
            .Where(x => CopyPlanner.Util(x.Linha))
            .ToList();

        // O cabeçalho e as linhas usam as mesmas colunas (Arquivo 2,2*, Total 70px e uma 1*
        // por impressora), para os valores ficarem debaixo dos títulos.
        Grid Linha()
        {
            Grid g = new();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            foreach (var _ in uteis)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            return g;
        }

        void Celula(Grid grade, int col, UIElement conteudo, bool centro)
        {
            if (conteudo is FrameworkElement fe)
            {
                fe.Margin = new Thickness(8, 5, 8, 5);

                if (centro)
                {
                    fe.HorizontalAlignment = HorizontalAlignment.Center;
                }
            }

            Grid.SetColumn(conteudo, col);
            grade.Children.Add(conteudo);
        }

        if (uteis.Count == 0)
        {
            _tabela.Children.Add(new TextBlock
            {
                Text = "Escolha as impressoras e as cópias para ver a conta de cada arquivo.",
                FontSize = 12,
                Foreground = Paint.Muted
            });

            return;
        }

        Grid cabeca = Linha();
        Celula(cabeca, 0, TextoCelula("Arquivo", true), false);
        Celula(cabeca, 1, TextoCelula("Total", true), true);

        for (int c = 0; c < uteis.Count; c++)
        {
            StackPanel titulo = new() { Orientation = Orientation.Horizontal, ToolTip = uteis[c].Linha.PrinterName };

            titulo.Children.Add(new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(5),
                Background = Cores[uteis[c].Indice % Cores.Length],
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            titulo.Children.Add(TextoCelula(uteis[c].Linha.PrinterName, true));
            Celula(cabeca, c + 2, titulo, true);
        }

        _tabela.Children.Add(new Border
        {
            BorderBrush = Paint.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = cabeca
        });

        // Uma linha por arquivo, com o mesmo rateio que o envio vai achar em cada um.
        foreach (DocumentItem i in _itens.Take(12))
        {
            // This must match LinhasPara: the anchor uses the live sum, the other files their own
            // copies, so the table shows what will be sent.
            int tiragem = ReferenceEquals(i, _ancora)
                ? Math.Max(1, Soma())
                : Math.Max(1, i.Settings.Copies);

            // Zeros hold the place of unusable lines so the result stays aligned with _linhas, and
            // the result is indexed by each card's index, not by its column.
            List<int> partes = CopyPlanner.Repartir(tiragem, [.. _linhas.Select(t => CopyPlanner.Util(t) ? t.Copies : 0)]);

            Grid linha = Linha();
            Celula(linha, 0, TextoCelula(i.FileName, false), false);
            Celula(linha, 1, TextoCelula(tiragem.ToString(), false), true);

            for (int c = 0; c < uteis.Count; c++)
            {
                Celula(linha, c + 2, TextoCelula(partes[uteis[c].Indice].ToString(), false), true);
            }

            _tabela.Children.Add(new Border
            {
                BorderBrush = Paint.Line,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = linha
            });
        }

        if (_itens.Count > 12)
        {
            _tabela.Children.Add(new TextBlock
            {
                Text = $"e mais {_itens.Count - 12} arquivo(s), na mesma proporção",
                FontSize = 11.5,
                Foreground = Paint.Muted,
                Margin = new Thickness(8, 5, 0, 0)
            });
        }
    }

    /// <summary>
    /// O que impede salvar (bloqueios) e o que só merece aviso.
    /// </summary>
    private (List<string> Bloqueios, List<string> Avisos) Problemas()
    {
        List<string> bloqueios = [];
        List<string> avisos = [];
        // A line with no printer only blocks when it has copies. The blank line added on first use
        // starts at 0 and does not block.
        int vazias = _linhas.Count(t => t.Copies > 0 && string.IsNullOrWhiteSpace(t.PrinterName));

        if (vazias > 0)
        {
            bloqueios.Add(vazias == 1
                ? "Uma linha tem cópias e está sem impressora."
                : $"{vazias} linhas têm cópias e estão sem impressora.");
        }

        // A mesma máquina em duas linhas: as cópias devem ficar numa linha só.
        foreach (IGrouping<string, CopyTarget> repetida in Uteis()
                     .GroupBy(linha => linha.PrinterName, StringComparer.CurrentCultureIgnoreCase)
                     .Where(g => g.Count() > 1))
        {
            bloqueios.Add($"{repetida.Key} aparece em duas linhas: junte as cópias numa linha só.");
        }

        // Splitting needs at least two usable lines. With one, the user should use "Não dividir
        // mais" or Cancel instead.
        if (Uteis().Count < 2)
        {
            bloqueios.Add("Escolha pelo menos duas impressoras com cópias.");
        }

        // Uma escolha pendente em bandeja, lado, cor ou papel bloqueia: sem ela o envio
        // usaria um palpite.
        foreach (CopyTarget t in Uteis().Where(x => Faltando(x).Length > 0))
        {
            bloqueios.Add($"Falta escolher em {t.PrinterName}: {Faltando(t)}.");
        }

        // A folha de separação precisa da bandeja de cada impressora que imprime a folha.
        List<string> faltaBandeja = FaltaBandejaNaSeparadora();

        if (faltaBandeja.Count > 0)
        {
            bloqueios.Add("A folha de separação não tem bandeja escolhida em " + string.Join(", ", faltaBandeja)
                + ". Clique em Configurar folha de separação.");
        }

        // Escolhas diferentes entre as impressoras: as cópias não saem iguais em todas.
        List<CopyTarget> uteis = Uteis();

        if (uteis.Count > 1)
        {
            List<string> diferem = [];

            // Fields still pending are left out of the comparison, so a "Selecione" slot does not
            // raise a false mismatch warning.
            if (uteis.Where(t => !Falta(t, CampoLado)).Select(t => t.Duplex).Distinct().Count() > 1)
            {
                diferem.Add("o lado");
            }

            if (uteis.Where(t => !Falta(t, CampoCor)).Select(t => t.ColorMode).Distinct().Count() > 1)
            {
                diferem.Add("a cor");
            }

            // Paper names are compared by short name in upper case, the same rule as _papelMisto,
            // so variant names of the same size do not count as different.
            if (uteis.Where(t => !Falta(t, CampoPapel)).Select(t => PaperMatch.NomeCurto(t.PaperSize ?? "")
                    .ToUpperInvariant()).Distinct().Count() > 1)
            {
                diferem.Add("o papel");
            }

            if (diferem.Count > 0)
            {
                avisos.Add("As impressoras estão com " + string.Join(" e ", diferem)
                    + " diferente(s): as cópias não vão sair iguais.");
            }
        }

        return (bloqueios, avisos);
    }

    /// <summary>
    /// Bloqueios e avisos na mesma caixa.
    /// </summary>
    private void DesenharAvisos()
    {
        _avisos.Children.Clear();

        (List<string> problemas, List<string> avisos) = Problemas();

        List<string> linhas = [.. problemas, .. avisos];

        if (linhas.Count == 0)
        {
            return;
        }

        _avisos.Children.Add(new Border
        {
            Background = FundoAmbar,
            BorderBrush = BordaAmbar,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 12, 0, 0),
            Child = new TextBlock
            {
                Text = string.Join("\n", linhas),
                FontSize = 12,
                Foreground = TextoAmbar,
                TextWrapping = TextWrapping.Wrap
            }
        });
    }

    // ------------------------------------------------------------------ separadora por impressora

    /// <summary>
    /// Máquinas com cópias pedidas que imprimem a folha de separação e ainda não têm bandeja para ela.
    /// </summary>
    private List<string> FaltaBandejaNaSeparadora()
    {
        if (_separadora == null)
        {
            return [];
        }

        // The check is done per machine name, so a repeated printer (already a blocker) is listed
        // only once.
        return Uteis().Select(t => t.PrinterName)
            .Where(m => !_separadora.Bandejas.ContainsKey(m) && _separadora.TemFolha(m))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void DesenharSeparadora()
    {
        if (_separadora == null)
        {
            _sepTitulo.Text = "Sem folha de separação";
            _sepTitulo.Foreground = Paint.Ink;
            _sepDetalhe.Text = "Configure para sair uma folha colorida em cada impressora, depois da parte dela ou entre as cópias.";
            return;
        }

        _sepTitulo.Text = "▤  Folha de separação configurada";
        _sepTitulo.Foreground = Roxo;

        // Any value other than BetweenCopies is shown as "Após o trabalho".
        string quando = _separadora.Quando == SeparatorWhen.BetweenCopies
            ? "Em cada cópia"
            : "Após o trabalho";

        IEnumerable<string> máquinas = Uteis().Select(t => t.PrinterName).Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Select(m =>
            {
                if (!_separadora.TemFolha(m))
                {
                    return m + ": sem folha";
                }

                // A printer missing from Bandejas is still pending. A present but empty tray means
                // automatic, as shown below.
                if (!_separadora.Bandejas.ContainsKey(m))
                {
                    return m + ": falta escolher a bandeja";
                }

                string bandeja = _separadora.BandejaDe(m);

                return m + ": " + (bandeja.Length > 0 ? bandeja : "bandeja automática");
            });

        _sepDetalhe.Text = quando + "  ·  " + string.Join("  ·  ", máquinas);
    }

    /// <summary>
    /// Abre o mesmo editor do separador comum, já com as impressoras desta divisão.
    /// </summary>
    private void ConfigurarSeparadora()
    {
        if (Uteis().Count == 0)
        {
            Aviso.Show(this, "Escolha as impressoras e as cópias de cada uma antes de configurar a folha de separação.",
                "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Information);

            return;
        }

        // Cada arquivo leva as linhas que terá na hora do envio, sem segmentos e na mesma
        // proporção do multi.
        List<DocumentItem> itens = _itens
            .Select(i =>
            {
                // A clone is used so the editor's changes never touch the real file settings.
                // Segments are cleared because the split replaces them.
                PrintProfile p = i.Settings.Clone();

                p.Segments = null;
                p.CopyTargets = LinhasPara(i);
                CopyPlanner.Sync(p);

                return new DocumentItem(i.FilePath, p);
            }).ToList();

        // An existing plan opens as already edited. Otherwise the editor starts from the last plan
        // used, passed in as not edited.
        bool mexida = _separadora != null;

        SeparatorWindow janela = new(itens, _separadora ?? _ultimaSeparadora, mexida, mexida)
        {
            Owner = this
        };

        if (janela.ShowDialog() != true)
        {
            return;
        }

        // The editor's "remove" gives null. SeparadoraMexida then records that null was a choice,
        // not a plan that was never set.
        _separadora = janela.Tirar ? null : janela.Plano;
        SeparadoraMexida = true;
        Recalcular();
    }

    private void Salvar()
    {
        List<string> problemas = Problemas().Bloqueios;

        if (problemas.Count > 0)
        {
            Aviso.Show(this, string.Join("\n\n", problemas), "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Lines without a printer are dropped and the rest are cloned, so later edits in this
        // window cannot change Modelo after DialogResult.
        Modelo = _linhas.Where(t => !string.IsNullOrWhiteSpace(t.PrinterName)).Select(t => t.Clone()).ToList();
        DialogResult = true;
    }
}
