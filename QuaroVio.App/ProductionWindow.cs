/*
 * Edits a copy of the production catalog in a grid built by Cadastro.Montar, with one column for
 * each ProductionItem property. Nothing reaches the caller until the save callback builds a new
 * catalog from the edited rows and stores it in Result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using QuaroVio.Core.Models;
using QuaroVio.Core.Production;

namespace QuaroVio.App;

/// <summary>
/// Os materiais e acabamentos que a ordem de produção oferece: o nome, o tipo, a unidade e pelo que se mede.
/// O catálogo editado volta em <see cref="Result"/>.
/// </summary>
public sealed class ProductionWindow : Window
{
    /// <summary>
    /// Stays an empty catalog unless the save callback below runs.
    /// </summary>
    public ProductionCatalog Result { get; private set; } = new();

    public ProductionWindow(ProductionCatalog catalogo)
    {
        // Each row is a new ProductionItem, so editing the grid does not change the items of the
        // catalog that was passed in.
        var linhas = new ObservableCollection<ProductionItem>(catalogo.Items.Select(i => new ProductionItem
        {
            Name = i.Name, Kind = i.Kind, Active = i.Active, Unit = i.Unit, Por = i.Por,
        }));

        Cadastro.Montar(this, "Materiais e acabamentos",
            "O que a ordem de produção oferece para cada pedido. Desligar um item tira ele da ordem sem apagar do cadastro.",
            linhas, () => new ProductionItem(), () =>
            {
                // The catalog is rebuilt from the rows as they stand at save time, including rows
                // added or removed in the grid.
                Result = new ProductionCatalog { Items = linhas.ToList() };
                return true;
            },
            Cadastro.Marca("Ativo", nameof(ProductionItem.Active)),
            Cadastro.Texto("Nome", nameof(ProductionItem.Name), 1.5),
            Cadastro.Escolha("Tipo", nameof(ProductionItem.Kind), new[]
            {
                ComboItem.Of("Material", ProductionKind.Material), ComboItem.Of("Acabamento", ProductionKind.Acabamento),
            }),
            Cadastro.Texto("Unidade", nameof(ProductionItem.Unit)),
            Cadastro.Escolha("Conta por", nameof(ProductionItem.Por), new[]
            {
                ComboItem.Of("volume", ProductionMeasure.Volume), ComboItem.Of("folha", ProductionMeasure.Folha),
                ComboItem.Of("pedido", ProductionMeasure.Pedido),
            }));
    }
}
