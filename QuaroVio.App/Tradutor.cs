using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using QuaroVio.Core.Idiomas;

namespace QuaroVio.App;

/// <summary>Tradução automática da interface.</summary>
/// <remarks>
/// As telas falam português no código que as monta. Aqui a tradução é automática: cada elemento de
/// texto entregue à tela passa, uma única vez, por <see cref="Idioma.T"/> quando aparece. No
/// português nada é ligado, e o texto fica como veio da tela. Em inglês, o que é dicionário
/// passa a inglês, o que não é (um nome de cliente, por exemplo) volta igual.
/// <para>
/// Em inglês fica também a vigia: basta algo alterar um texto depois de pintado, e ele é
/// traduzido de novo.
/// </para>
/// </remarks>
internal static class Tradutor
{
    // Guarda, uma vez, o cabeçalho em português de cada coluna, pra voltar dele quando o
    // idioma muda na mão. Sem isso, voltar pra português repassava a tradução inglesa.
    public static readonly DependencyProperty TituloOriginalProperty = DependencyProperty.RegisterAttached(
        "TituloOriginal", typeof(string), typeof(Tradutor));

    private static bool _ligado;
    private static bool _trocando;

    /// <summary>Molde compartilhado do item da caixa de seleção, que mostra o texto traduzido.</summary>
    private static DataTemplate? _moldeDoItem;

    // Cada janela, controle e linha da tabela passa por aqui uma vez. A tabela fraca não
    // prende o elemento depois que a tela o solta.
    private static readonly ConditionalWeakTable<FrameworkElement, object> _vistos = new();

    // Um ouvinte por propriedade há de bastar pra voltar a traduzir o que mudar. Sem o filtro,
    // uma tela desmonta e remonta a cada volta, e cada remontagem apareceria aqui de novo.
    private sealed class Vigia
    {
        public bool Ativo;
    }

    private static readonly ConditionalWeakTable<DependencyObject, object> _vigiados = new();

    public static void Ligar()
    {
        // Nothing is hooked up in Portuguese, and a second call never registers the handlers
        // twice. The class handlers stay for the life of the process.
        if (_ligado || Idioma.EmPortugues) return;
        _ligado = true;

        // The last argument is true, so these handlers also run for events that something else has
        // already marked handled.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(AoCarregar), true);
        // SizeChanged is a second way in, for elements that are shown without a Loaded reaching
        // this handler. The _vistos check makes every later call return at once.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(AoCarregar), true);
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent,
            new ToolTipEventHandler(AoAbrirDica), true);
    }

    /// <summary>O título em português de uma coluna, mesmo se ela estiver em outro idioma.</summary>
    public static string TituloOriginal(DataGridColumn col)
        => col.GetValue(TituloOriginalProperty) as string
           ?? col.Header?.ToString() ?? "";

    private static void AoCarregar(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // Each element is handled once only. Later changes come through Vigiar, not through this
        // handler.
        if (_vistos.TryGetValue(fe, out _)) return;
        _vistos.Add(fe, new object());
        try
        {
            // Order matters here. Window, HeaderedContentControl and HeaderedItemsControl must
            // come before the ContentControl case, or the general case would catch them first.
            switch (fe)
            {
                case TextBlock tb:
                    Traduzir(tb);
                    Vigiar(tb, TextBlock.TextProperty, typeof(TextBlock));
                    break;
                case Window w:
                    // A bound or styled title is left alone, so the bound value is not replaced by
                    // a fixed string.
                    if (Ligado(w, Window.TitleProperty)) break;
                    w.Title = Idioma.T(w.Title);
                    break;
                case DataGrid grade:
                    foreach (var col in grade.Columns)
                    {
                        if (col.Header is not string titulo) continue;
                        if (Ligado(col, DataGridColumn.HeaderProperty)) continue;
                        // Só a primeira passagem guarda o original: uma coluna que volta aqui
                        // já traduzida guardaria o texto em inglês no lugar do português.
                        var original = col.ReadLocalValue(TituloOriginalProperty);
                        // ReadLocalValue returns UnsetValue only when nothing has been stored yet,
                        // so the column is translated only on its first pass.
                        if (ReferenceEquals(original, DependencyProperty.UnsetValue))
                        {
                            col.SetValue(TituloOriginalProperty, titulo);
                            col.Header = Idioma.T(titulo);
                        }
                    }
                    break;
                case ComboBox cb:
                    Preparar(cb);
                    break;
                case HeaderedItemsControl hic:
                    TraduzirTitulo(hic);
                    VigiarTitulo(hic);
                    break;
                case HeaderedContentControl hcc:
                    if (hcc.Header is string textoHeader && !Ligado(hcc, HeaderedContentControl.HeaderProperty))
                        hcc.Header = Idioma.T(textoHeader);
                    TraduzirConteudo(hcc);
                    break;
                // Cells and column headers hold row data and header objects, not screen text.
                case ContentControl cc when cc is not DataGridCell && cc is not DataGridColumnHeader:
                    TraduzirConteudo(cc);
                    Vigiar(cc, ContentControl.ContentProperty, typeof(ContentControl));
                    break;
            }
        }
        catch
        {
            // Tradução é cosmética; se algum controle não comportar, a tela segue.
        }
    }

    /// <summary>
    /// A propriedade recebeu valor de fora da tela: um Binding, uma expressão, um estilo ou
    /// herança. Só o valor local e o do modelo do controle podem ser escritos por cima.
    /// </summary>
    private static bool Ligado(DependencyObject o, DependencyProperty p)
    {
        // A binding counts as linked even if GetValueSource would report Local.
        if (BindingOperations.IsDataBound(o, p)) return true;
        var fonte = DependencyPropertyHelper.GetValueSource(o, p);
        // Default and inherited values also count as linked. Only a Local or ParentTemplate value
        // can be written over without losing the source.
        return fonte.IsExpression || fonte.BaseValueSource
            is not (BaseValueSource.ParentTemplate or BaseValueSource.Local);
    }

    private static void Traduzir(TextBlock tb)
    {
        var fonte = DependencyPropertyHelper.GetValueSource(tb, TextBlock.TextProperty);
        if (BindingOperations.IsDataBound(tb, TextBlock.TextProperty) || fonte.IsExpression) return;

        // A Local or ParentTemplate value is written over only when the translation differs, which
        // avoids a needless change notification.
        if (fonte.BaseValueSource is BaseValueSource.ParentTemplate or BaseValueSource.Local)
        {
            var texto = tb.Text;
            var novo = Idioma.T(texto);
            if (novo != texto) Trocar(() => tb.Text = novo);
            return;
        }

        // Valor padrão: a tela alimentou o TextBlock por conta própria, em Inlines.
        if (fonte.BaseValueSource != BaseValueSource.Default) return;
        // ToList takes a copy first, because setting Run.Text can change the collection being
        // walked.
        foreach (var filho in tb.Inlines.ToList()) Traduzir(filho);
    }

    private static void Traduzir(Inline i)
    {
        switch (i)
        {
            case Run run:
                if (Ligado(run, Run.TextProperty)) break;
                var novo = Idioma.T(run.Text);
                if (novo != run.Text) Trocar(() => run.Text = novo);
                break;
            case Span span:
                foreach (var filho in span.Inlines.ToList()) Traduzir(filho);
                break;
        }
    }

    /// <summary>Cabeçalho em texto de controles com itens e cabeçalho, como o
    /// <see cref="MenuItem"/>.</summary>
    private static void TraduzirTitulo(HeaderedItemsControl hic)
    {
        if (hic.Header is not string original || Ligado(hic, HeaderedItemsControl.HeaderProperty)) return;
        var novo = Idioma.T(original);
        if (novo != original) Trocar(() => hic.Header = novo);
    }

    private static void VigiarTitulo(HeaderedItemsControl hic)
        => Vigiar(hic, HeaderedItemsControl.HeaderProperty, typeof(HeaderedItemsControl), () => TraduzirTitulo(hic));

    /// <summary>Conteúdo em texto de um <see cref="ContentControl"/>.</summary>
    private static void TraduzirConteudo(ContentControl cc)
    {
        if (cc.Content is not string original || Ligado(cc, ContentControl.ContentProperty)) return;
        // Conteúdo que é o próprio DataContext é dado da linha, não texto da tela.
        if (ReferenceEquals(cc.Content, cc.DataContext)) return;
        var novo = Idioma.T(original);
        if (novo != original) Trocar(() => cc.Content = novo);
    }

    private static void Vigiar(FrameworkElement fe, DependencyProperty p, Type tipo)
        => Vigiar(fe, p, tipo, () =>
        {
            if (fe is TextBlock tb) Traduzir(tb);
            else if (fe is ContentControl cc) TraduzirConteudo(cc);
        });

    private static void Vigiar(FrameworkElement fe, DependencyProperty p, Type tipo, Action refazer)
    {
        // Controle posto no modelo de outro controle não é vigiado.
        if (fe.TemplatedParent != null) return;
        // The first property watched for an element wins, and later calls for the same element do
        // nothing.
        if (_vigiados.TryGetValue(fe, out _)) return;

        var descritor = DependencyPropertyDescriptor.FromProperty(p, tipo);
        if (descritor is null) return;

        var vigia = new Vigia();
        _vigiados.Add(fe, vigia);

        EventHandler mudou = (_, _) =>
        {
            // The element's own write from Trocar raises ValueChanged too. Without this check it
            // would translate again in a loop.
            if (_trocando) return;
            // A failed retranslation is ignored, as in AoCarregar.
            try { refazer(); } catch { }
        };

        // O ouvinte sai no Unloaded e volta no Loaded, que também traduz de novo o que tiver
        // mudado enquanto a tela esteve fora.
        void Ligar()
        {
            if (vigia.Ativo) return;
            descritor.AddValueChanged(fe, mudou);
            vigia.Ativo = true;
        }

        void Desligar()
        {
            if (!vigia.Ativo) return;
            descritor.RemoveValueChanged(fe, mudou);
            vigia.Ativo = false;
        }

        Ligar();
        // Loaded runs refazer again, so text that changed while the listener was off gets
        // translated.
        fe.Loaded += (_, _) => { Ligar(); try { refazer(); } catch { } };
        // The listener is removed on Unloaded, so the descriptor does not keep an unloaded element
        // alive.
        fe.Unloaded += (_, _) => Desligar();
    }

    private static void Trocar(Action a)
    {
        // The earlier value is restored, not false, so a nested Trocar does not clear the flag for
        // the outer call.
        var antes = _trocando;
        _trocando = true;
        try { a(); }
        finally { _trocando = antes; }
    }

    // Caixa de seleção com itens em texto e sem desenho próprio de item: passa a desenhar
    // cada item pelo conversor de tradução.
    private static void Preparar(ComboBox cb)
    {
        // Editável: a caixa acha o item pelo texto digitado, que tem de ser o do item.
        if (cb.IsEditable) return;

        // Desenho próprio de item fica como está.
        if (cb.ItemTemplate != null || cb.ItemTemplateSelector != null) return;

        // DisplayMemberPath é desenho de item em outra forma.
        if (!string.IsNullOrEmpty(cb.DisplayMemberPath)) return;

        // Só itens em texto.
        if (cb.Items.Count > 0 && cb.Items[0] is not string) return;

        // Molde compartilhado, criado e selado uma vez.
        if (_moldeDoItem is null)
        {
            // The binding has no path, so the TextBlock shows the item itself, passed through the
            // converter.
            var fabrica = new FrameworkElementFactory(typeof(TextBlock));
            fabrica.SetBinding(TextBlock.TextProperty, new Binding
            {
                Converter = TraduzirConverter.Unico,
                Mode = BindingMode.OneWay
            });
            _moldeDoItem = new DataTemplate { VisualTree = fabrica };
            // A sealed template can be shared by every combo box without being copied.
            _moldeDoItem.Seal();
        }
        cb.ItemTemplate = _moldeDoItem;

        // Pede à caixa que atualize o item mostrado. O membro é interno do WPF: se não
        // existir, a caixa fica como estava.
        try
        {
            // Without this call, the item already selected keeps showing the text it had before
            // the new template.
            typeof(ComboBox)
                .GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)
                ?.Invoke(cb, null);
        }
        catch { }
    }

    // Dica de ferramenta em texto é traduzida quando vai abrir.
    private static void AoAbrirDica(object sender, ToolTipEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.ToolTip is not string original || Ligado(fe, FrameworkElement.ToolTipProperty)) return;
        var novo = Idioma.T(original);
        // ToolTip is set only when the translation differs. Because the element is already
        // handled, the tooltip that is opening shows the new value.
        if (novo != original) fe.ToolTip = novo;
    }
}
