/*
 * Holds small helpers for the main window. A fixed table of glyph-and-colour pairs feeds Icone,
 * which builds menu icons from them. A result type tells whether a file-destination choice was
 * abandoned or which OrderGroup was chosen. A column descriptor raises a change notification only
 * when its width really changes.
 */
using Microsoft.Win32;
using QuaroVio.Core.Models;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace QuaroVio.App;

public partial class MainWindow : Window
{
    private static class Icones
    {
        /// <summary>
        /// Static fields initialise in text order, so these brushes exist before the Desenho fields
        /// below read them. Each brush instance is shared by every icon that uses that colour.
        /// </summary>
        private static readonly Brush Azul    = Paint.Blue;
        private static readonly Brush Aco     = new SolidColorBrush(Color.FromRgb(68, 107, 158));
        private static readonly Brush Dourado = new SolidColorBrush(Color.FromRgb(207, 148, 22));
        private static readonly Brush Laranja = new SolidColorBrush(Color.FromRgb(222, 118, 28));
        private static readonly Brush Verde   = new SolidColorBrush(Color.FromRgb(21, 128, 61));
        private static readonly Brush Vermelho= new SolidColorBrush(Color.FromRgb(185, 28, 28));
        private static readonly Brush Cinza   = new SolidColorBrush(Color.FromRgb(90, 107, 134));

        /// <summary>
        /// Some entries share a glyph and differ only in colour, such as Pagina and Folha, or Lapis
        /// and Montar.
        /// </summary>
        public static readonly Desenho Documento = new("\uE8A5", Azul);
        public static readonly Desenho Pasta     = new("\uE8B7", Dourado);
        public static readonly Desenho Imprimir  = new("\uE749", Azul);
        public static readonly Desenho Pedaco    = new("\uE7C4", Azul);
        public static readonly Desenho Livro     = new("\uE8F1", Aco);
        public static readonly Desenho Pagina    = new("\uE7C3", Aco);
        public static readonly Desenho Paginas   = new("\uE8A1", Aco);
        public static readonly Desenho Lapis     = new("\uE70F", Aco);
        public static readonly Desenho Folha     = new("\uE7C3", Laranja);
        public static readonly Desenho Ordem     = new("\uE9F9", Laranja);
        public static readonly Desenho Montar    = new("\uE70F", Laranja);
        public static readonly Desenho Ficha     = new("\uE716", Aco);
        public static readonly Desenho Ver       = new("\uE890", Aco);   // olho: ver
        public static readonly Desenho Virar     = new("\uE72C", Aco);
        public static readonly Desenho Visto     = new("\uE8FB", Verde); // check
        public static readonly Desenho Lista     = new("\uE71D", Cinza);
        public static readonly Desenho Remover   = new("\uE74D", Vermelho); // excluir
    }

    /// <summary>
    /// Desistiu always pairs Cancelado with a null Pasta, and Para always pairs a non-cancelled
    /// result with the given group. Callers should check Cancelado before reading Pasta.
    /// </summary>
    private readonly record struct DestinoDeArquivos(bool Cancelado, OrderGroup? Pasta)
    {
        public static DestinoDeArquivos Desistiu() => new(true, null);
        public static DestinoDeArquivos Para(OrderGroup pasta) => new(false, pasta);
    }

    /// <summary>
    /// Sinal is text drawn in the icon font by Icone, and Cor becomes its foreground.
    /// </summary>
    private readonly record struct Desenho(string Sinal, Brush Cor);

    /// <summary>O glifo do desenho, na fonte de ícones do Windows e na cor dele, para o ícone de um item de menu.</summary>
    private static UIElement Icone(Desenho desenho) => new TextBlock
    {
        Text = desenho.Sinal,
        Foreground = desenho.Cor,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = 14,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private sealed partial record MontagemDoPedido;

    public sealed class ColumnChip : INotifyPropertyChanged
    {
        private double _width;

        /// <summary>
        /// The init-only properties are fixed at creation and raise no notification. Only Width is
        /// meant to change afterwards.
        /// </summary>
        public HorizontalAlignment Align { get; init; }

        internal DataGridColumn? Column { get; init; }

        public Visibility GripVisibility { get; init; }

        public double Width
        {
            get => _width;
            set
            {
                // Changes under 0.01 are ignored, so setting 120 to 120.004 neither stores the
                // value nor notifies, which avoids redundant notifications from tiny layout
                // differences.
                if (Math.Abs(_width - value) < 0.01)
                    return;
                _width = value;
                // Bindings listening for "Width" re-read the value only after a real change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Width)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Title { get; init; } = "";
    }
}
