/*
 * Edits a cost table. It fills five text boxes from the given table using the current culture. On
 * Save it parses all five, and any failure shows a message and keeps the dialog open. If all
 * succeed, it builds a new CostTable in Result and closes with true. The table passed in is not
 * changed, and Result stays a fresh default CostTable unless Save succeeds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Idiomas;

namespace QuaroVio.App;

/// <summary>
/// A tabela de custos: o clique preto e branco e o colorido, a folha de papel, o acabamento por arquivo e o
/// ritmo da máquina. A tabela nova volta em <see cref="Result"/>.
/// </summary>
public sealed class CostTableWindow : Window
{
    public CostTable Result { get; private set; } = new();

    public CostTableWindow(CostTable tabela)
    {
        Lic.Janela(this, "Tabela de custos", 520);
        // "0.####" shows up to four decimals without trailing zeros, so 0.0350 shows as "0.035",
        // with the current culture's decimal separator.
        string Valor(decimal v) => v.ToString("0.####", CultureInfo.CurrentCulture);
        var mono = Lic.Caixa(Valor(tabela.ClickMono));
        var cor = Lic.Caixa(Valor(tabela.ClickColor));
        var papel = Lic.Caixa(Valor(tabela.SheetPaper));
        var acabamento = Lic.Caixa(Valor(tabela.FinishingPerDocument));
        var ritmo = Lic.Caixa(tabela.PagesPerMinute.ToString(CultureInfo.CurrentCulture));
        var erro = Lic.Erro();

        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            var c = CultureInfo.CurrentCulture;
            // NumberStyles.Number accepts a sign, a decimal separator and thousands separators but
            // no currency symbol, so an entry such as "R$ 0,10" fails. The pages per minute must
            // be an integer.
            if (!decimal.TryParse(mono.Text, NumberStyles.Number, c, out var valorMono) ||
                !decimal.TryParse(cor.Text, NumberStyles.Number, c, out var valorCor) ||
                !decimal.TryParse(papel.Text, NumberStyles.Number, c, out var valorPapel) ||
                !decimal.TryParse(acabamento.Text, NumberStyles.Number, c, out var valorAcabamento) ||
                !int.TryParse(ritmo.Text, NumberStyles.Integer, c, out var ppm))
            {
                Lic.MostrarErro(erro, "Confira os valores: só números, sem o símbolo da moeda.");
                return;
            }
            Result = new CostTable { ClickMono = valorMono, ClickColor = valorCor, SheetPaper = valorPapel, FinishingPerDocument = valorAcabamento, PagesPerMinute = ppm };
            DialogResult = true;
        });
        // IsDefault lets Enter run the save.
        salvar.IsDefault = true;

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 18),
            Children =
            {
                Lic.Titulo("Tabela de custos"),
                Lic.Texto(Idioma.F("Os valores em {0}, usados na estimativa de cada arquivo e na confirmação da impressão.", Moeda.Atual.Nome)),
                Lic.Par(Lic.Rotulo("CLIQUE PRETO E BRANCO (POR LADO)"), mono, Lic.Rotulo("CLIQUE COLORIDO (POR LADO)"), cor),
                Lic.Par(Lic.Rotulo("FOLHA DE PAPEL"), papel, Lic.Rotulo("ACABAMENTO POR ARQUIVO"), acabamento),
                Lic.Rotulo("PÁGINAS POR MINUTO"), ritmo,
                erro,
                Lic.Rodape(Lic.Botao("Cancelar", null, (_, _) => DialogResult = false), salvar),
            },
        };
    }
}
