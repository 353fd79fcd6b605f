/*
 * Builds a modal dialog for activating a license without internet. It shows the machine code taken
 * from the LicenseManager in a read-only box and collects license text, either pasted or loaded
 * from a file. When Ativar is clicked, that text goes to AtivarSemInternet through Lic.Tentar,
 * together with the shared error element. The file button only fills the license box, and nothing
 * is checked until Ativar is pressed. ShowDialog returns true only when Lic.Tentar reports
 * success.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Licensing;

namespace QuaroVio.App;

/// <summary>
/// Ativação sem internet: a pessoa passa o código desta máquina ao suporte e recebe a licença,
/// que cola aqui ou abre do arquivo. Só vale a licença feita para esta máquina.
/// </summary>
public sealed class OfflineWindow : Window
{
    public OfflineWindow(LicenseManager lm)
    {
        Lic.Janela(this, "Ativar sem internet", 520);

        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Ativar sem internet"));
        painel.Children.Add(Lic.Texto("Mande o código desta máquina ao suporte. Com ele, o suporte faz a licença desta máquina: cole o texto abaixo ou abra o arquivo de licença."));

        painel.Children.Add(Lic.Rotulo("CÓDIGO DESTA MÁQUINA"));
        var codigo = Lic.Caixa(lm.MachineCode);
        // Read-only so the code can be selected and copied but not edited before it is sent.
        codigo.IsReadOnly = true;
        painel.Children.Add(codigo);

        painel.Children.Add(Lic.Rotulo("LICENÇA"));
        var licenca = Lic.Caixa("");
        licenca.Height = 110;
        licenca.TextWrapping = TextWrapping.Wrap;
        licenca.AcceptsReturn = true;
        licenca.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        painel.Children.Add(licenca);

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var arquivo = Lic.Botao("Abrir arquivo...", null, (_, _) =>
        {
            var dialogo = new OpenFileDialog { Title = Idioma.T("Arquivo de licença"), Filter = Idioma.T("Licença") + " (*.dat;*.txt;*.lic)|*.dat;*.txt;*.lic|" + Idioma.T("Todos os arquivos") + "|*.*" };
            // ShowDialog returns bool?, so a cancelled or closed picker leaves the license box
            // untouched.
            if (dialogo.ShowDialog(this) != true) return;
            // A read failure shows its message in the error element and keeps whatever license
            // text was already there.
            try { licenca.Text = File.ReadAllText(dialogo.FileName); }
            catch (Exception ex) { Lic.MostrarErro(erro, ex.Message); }
        });
        arquivo.Margin = new Thickness(0);
        var cancelar = Lic.Botao("Cancelar");
        // In WPF, an IsCancel button also answers Escape and closes the dialog with DialogResult
        // false.
        cancelar.IsCancel = true;
        var ativar = Lic.Botao("Ativar", "PrimaryButton");
        ativar.Click += async (_, _) =>
        {
            // Activation is synchronous, so it is wrapped in a completed Task to fit Tentar's
            // async shape; DialogResult is set, closing the window, only when Tentar returns true.
            if (await Lic.Tentar(this, erro, () => { lm.AtivarSemInternet(licenca.Text); return Task.CompletedTask; }))
                DialogResult = true;
        };

        var rodape = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        // The file button docks left, and the button bar, added last, fills the remaining width
        // because DockPanel's LastChildFill defaults to true.
        DockPanel.SetDock(arquivo, Dock.Left);
        rodape.Children.Add(arquivo);
        var barra = Lic.Rodape(cancelar, ativar);
        barra.Margin = new Thickness(0);
        rodape.Children.Add(barra);
        painel.Children.Add(rodape);

        Content = painel;
    }
}
