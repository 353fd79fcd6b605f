using System.Collections.ObjectModel;
using System.Windows;
using QuaroVio.Core.Models;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

/// <summary>
/// As predefinições guardadas: o nome, a impressora, as cópias, a cor e o lado de cada uma, só com o que o
/// usuário pode usar. Uma nova parte dos padrões. A lista editada volta em <see cref="Result"/>.
/// </summary>
public sealed class PresetsWindow : Window
{
    public List<PrintProfile> Result { get; private set; } = new();

    public PresetsWindow(List<PrintProfile> predefinicoes, UserPermissions direitos, PrintProfile padroes)
    {
        var linhas = new ObservableCollection<PrintProfile>(predefinicoes.Select(p => p.Clone()));

        var impressoras = new List<ComboItem<string>> { ComboItem.Of("Fica a do arquivo", "") };
        impressoras.AddRange(Cadastro.Impressoras(linhas.Select(p => p.PrinterName), direitos.AllowsPrinter));

        Cadastro.Montar(this, "Gerenciar predefinições",
            "Cada predefinição aplica de uma vez a impressora e a configuração guardadas. O que não aparece aqui " +
            "(papel, bandeja, divisão, driver) fica como foi salvo.",
            linhas, () =>
            {
                var nova = padroes.Clone();
                nova.Name = "Nova predefinição";
                direitos.Ajustar(nova);
                return nova;
            }, () =>
            {
                // O nome é a chave da predefinição: em branco ou repetido, uma delas ficaria inalcançável.
                var nomes = linhas.Select(p => p.Name.Trim()).ToList();
                if (nomes.Any(n => n.Length == 0) || nomes.Distinct(StringComparer.CurrentCultureIgnoreCase).Count() < nomes.Count)
                {
                    Aviso.Show(this, "Cada predefinição precisa de um nome, e os nomes não podem se repetir.",
                        "Gerenciar predefinições", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                foreach (var p in linhas) p.Name = p.Name.Trim();
                Result = linhas.ToList();
                return true;
            },
            Cadastro.Texto("Nome", nameof(PrintProfile.Name), 1.6),
            Cadastro.Escolha("Impressora", nameof(PrintProfile.PrinterName), impressoras, 1.5),
            Cadastro.Texto("Cópias", nameof(PrintProfile.Copies), 0.5),
            Cadastro.Escolha("Cor", nameof(PrintProfile.ColorMode), Cadastro.Cores(direitos.AllowsColor)),
            Cadastro.Escolha("Lado", nameof(PrintProfile.Duplex), Cadastro.Lados(direitos.AllowsDuplex), 1.3));
    }
}
