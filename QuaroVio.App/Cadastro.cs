/*
 * Builds the shared registration dialogs, where rows are edited in place. Montar fills the given
 * window with a title, a text, a DataGrid bound to the caller's ObservableCollection, Add and
 * Remove buttons, and a Cancel and Save footer. Add appends a row made by the nova factory and
 * Remove deletes the selected row from the collection, and the grid follows because it is bound to
 * it. Save sets DialogResult to true only when salvar returns true. The other helpers build
 * columns bound by property name and the option lists for combo columns.
 */
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

/// <summary>
/// As peças das janelas de cadastro (perfis, bandejas, materiais, predefinições): uma tabela que se edita
/// na própria linha, com Adicionar e Remover embaixo e Cancelar e Salvar no pé.
/// </summary>
internal static class Cadastro
{
    /// <summary>Monta a janela. <paramref name="salvar"/> lê as linhas e diz se a janela pode fechar.</summary>
    public static void Montar<T>(Window janela, string titulo, string texto, ObservableCollection<T> linhas,
        Func<T> nova, Func<bool> salvar, params DataGridColumn[] colunas) where T : class
    {
        Lic.Janela(janela, titulo, 780);
        // The grid's own add and delete are turned off, so the collection changes only through the
        // two buttons.
        var grade = new DataGrid
        {
            ItemsSource = linhas, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column,
            Height = 320, Background = Brushes.White, BorderBrush = Paint.Line, RowHeight = 28,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = Paint.Line,
        };
        foreach (var c in colunas) grade.Columns.Add(c);

        // A linha em edição é fechada antes de a lista mudar ou de ser lida.
        void Fechar() => grade.CommitEdit(DataGridEditingUnit.Row, true);

        // Commits any open edit, creates the row, appends it, then selects it and scrolls to it,
        // so the new row is visible at once.
        var adicionar = Lic.Botao("Adicionar", null, (_, _) =>
        {
            Fechar();
            var linha = nova();
            linhas.Add(linha);
            grade.SelectedItem = linha;
            grade.ScrollIntoView(linha);
        });
        adicionar.Margin = new Thickness(0);
        var remover = Lic.Botao("Remover", null, (_, _) =>
        {
            Fechar();
            // When no row is selected, nothing is removed.
            if (grade.SelectedItem is T linha) linhas.Remove(linha);
        });
        var botoes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { adicionar, remover } };

        var salvarBotao = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            Fechar();
            // When salvar returns false, the dialog stays open; setting DialogResult closes a
            // window that was shown with ShowDialog.
            if (salvar()) janela.DialogResult = true;
        });

        janela.Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 18),
            Children =
            {
                Lic.Titulo(titulo), Lic.Texto(texto), grade, botoes,
                Lic.Rodape(Lic.Botao("Cancelar", null, (_, _) => janela.DialogResult = false), salvarBotao),
            },
        };
    }

    /// <summary>
    /// largura is a star weight, so a column of 2 takes twice the width of a column of 1.
    /// </summary>
    public static DataGridTextColumn Texto(string titulo, string campo, double largura = 1) => new()
    {
        Header = titulo, Binding = new Binding(campo), Width = new DataGridLength(largura, DataGridLengthUnitType.Star),
    };

    public static DataGridCheckBoxColumn Marca(string titulo, string campo) => new()
    {
        Header = titulo, Binding = new Binding(campo), Width = DataGridLength.Auto,
    };

    /// <summary>
    /// Each cell shows an option's Text and writes its Value into the property named by campo.
    /// </summary>
    public static DataGridComboBoxColumn Escolha<T>(string titulo, string campo, IEnumerable<ComboItem<T>> opcoes, double largura = 1) => new()
    {
        Header = titulo, ItemsSource = opcoes.ToList(), DisplayMemberPath = "Text", SelectedValuePath = "Value",
        SelectedValueBinding = new Binding(campo), Width = new DataGridLength(largura, DataGridLengthUnitType.Star),
    };

    /// <summary>As impressoras instaladas e as que as linhas já citam, para o nome guardado não sumir da célula.</summary>
    public static List<ComboItem<string>> Impressoras(IEnumerable<string> citadas, Func<string, bool>? permitida = null) =>
        PrinterCatalog.ListPrinterNames().Where(permitida ?? (_ => true))
            .Concat(citadas.Where(n => !string.IsNullOrWhiteSpace(n)))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Select(n => ComboItem.Of(n, n)).ToList();

    /// <summary>
    /// Only the colour modes that permitida accepts are kept; ComboItem translates the labels.
    /// </summary>
    public static List<ComboItem<ColorMode>> Cores(Func<ColorMode, bool> permitida) =>
        new[] { ComboItem.Of("Colorido", ColorMode.Color), ComboItem.Of("Tons de cinza", ColorMode.Grayscale) }
            .Where(c => permitida(c.Value)).ToList();

    /// <summary>
    /// The options always come in the order Simplex, Vertical, Horizontal, filtered by permitido,
    /// with labels from DocumentItem.SideText.
    /// </summary>
    public static List<ComboItem<Duplex>> Lados(Func<Duplex, bool> permitido) =>
        new[] { Duplex.Simplex, Duplex.Vertical, Duplex.Horizontal }
            .Where(permitido).Select(l => ComboItem.Of(DocumentItem.SideText(l), l)).ToList();
}
