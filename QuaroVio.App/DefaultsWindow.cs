using System.Drawing.Printing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Models;
using QuaroVio.Core.Persistence;

namespace QuaroVio.App;

/// <summary>
/// Os padrões: a configuração com que cada arquivo novo entra na lista. O que a janela não mostra fica como
/// estava. Os padrões novos voltam em <see cref="Result"/>.
/// </summary>
public sealed class DefaultsWindow : Window
{
    public PrintProfile Result { get; private set; }

    public DefaultsWindow(AppSettings settings)
    {
        Result = settings.Defaults.Clone();
        var p = Result;
        Lic.Janela(this, "Modificar os padrões", 560);

        ComboBox Combo<T>(IEnumerable<ComboItem<T>> opcoes, T atual) => new()
        {
            ItemsSource = opcoes.ToList(), DisplayMemberPath = "Text", SelectedValuePath = "Value",
            SelectedValue = atual, Height = 30, VerticalContentAlignment = VerticalAlignment.Center,
        };

        var opcoesDeImpressora = new List<ComboItem<string>> { ComboItem.Of("Nenhuma: escolher em cada arquivo", "") };
        opcoesDeImpressora.AddRange(Cadastro.Impressoras(new[] { p.PrinterName }));
        var impressora = Combo(opcoesDeImpressora, p.PrinterName);
        var copias = Lic.Caixa(p.Copies.ToString(CultureInfo.CurrentCulture));
        var cor = Combo(Cadastro.Cores(_ => true), p.ColorMode);
        var lado = Combo(Cadastro.Lados(_ => true), p.Duplex);
        var porFolha = Combo(new[]
        {
            ComboItem.Of("1 página", NUpLayout.One), ComboItem.Of("2 páginas", NUpLayout.Two), ComboItem.Of("4 páginas", NUpLayout.Four),
            ComboItem.Of("6 páginas", NUpLayout.Six), ComboItem.Of("9 páginas", NUpLayout.Nine),
        }, p.NUp);
        var escala = Combo(new[]
        {
            ComboItem.Of("Ajustar à folha", ScaleMode.FitToPage), ComboItem.Of("Reduzir se não couber", ScaleMode.ShrinkToFit),
            ComboItem.Of("Tamanho real", ScaleMode.ActualSize), ComboItem.Of("Personalizada (%)", ScaleMode.Custom),
        }, p.ScaleMode);
        var zoom = Lic.Caixa(p.ZoomPercent.ToString(CultureInfo.CurrentCulture));
        var erro = Lic.Erro();

        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            if (!int.TryParse(copias.Text, out var n) || n < 1 || !int.TryParse(zoom.Text, out var z) || z < 1)
            {
                Lic.MostrarErro(erro, "Cópias e escala precisam ser números inteiros maiores que zero.");
                return;
            }
            p.PrinterName = (string)impressora.SelectedValue;
            p.Copies = n;
            p.ColorMode = (ColorMode)cor.SelectedValue;
            p.Duplex = (Duplex)lado.SelectedValue;
            p.NUp = (NUpLayout)porFolha.SelectedValue;
            p.ScaleMode = (ScaleMode)escala.SelectedValue;
            p.ZoomPercent = z;
            DialogResult = true;
        });
        salvar.IsDefault = true;

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 18),
            Children =
            {
                Lic.Titulo("Modificar os padrões"),
                Lic.Texto("É assim que cada arquivo novo entra na lista. Os perfis de impressão e as fichas do nome do arquivo mudam o que for deles."),
                Lic.Rotulo("IMPRESSORA"), impressora,
                Lic.Par(Lic.Rotulo("CÓPIAS"), copias, Lic.Rotulo("COR"), cor),
                Lic.Par(Lic.Rotulo("LADO"), lado, Lic.Rotulo("PÁGINAS POR FOLHA"), porFolha),
                Lic.Par(Lic.Rotulo("AJUSTE NA FOLHA"), escala, Lic.Rotulo("ESCALA PERSONALIZADA (%)"), zoom),
                erro,
                Lic.Rodape(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false), salvar),
            },
        };
    }
}
