/*
 * Shown when printing is stopped. The title depends on whether the licence payload's status is
 * "teste". There are two ways forward: logging in with another account or opening the subscription
 * window. Either one closes this window only when the LicenseManager reports CanPrint afterwards,
 * and otherwise the window stays open.
 */
using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Licensing;

namespace QuaroVio.App;

/// <summary>
/// O fim do teste grátis: a máquina está ativada, mas não imprime. A pessoa assina, ou entra com a
/// conta que já assinou.
/// </summary>
public sealed class TrialOverWindow : Window
{
    public TrialOverWindow(LicenseManager lm)
    {
        Lic.Janela(this, "QuaroVio", 500);

        var painel = new StackPanel { Margin = new Thickness(24) };
        // With no payload the status check fails, so the generic "printing stopped" title is used.
        painel.Children.Add(Lic.Titulo(lm.Payload?.Status == "teste" ? "O teste grátis terminou" : "A impressão está parada"));
        painel.Children.Add(Lic.Texto(lm.Message, 13, Paint.Ink));
        painel.Children.Add(Lic.Texto("Para continuar imprimindo, assine o QuaroVio. Os arquivos e as configurações continuam aqui."));

        // Quem já assinou com outro e-mail entra com ele, como na tela de boas-vindas.
        var conta = new StackPanel();
        conta.Children.Add(Lic.Texto("Já assinou? Entre com o e-mail e a senha da conta.", 13, Paint.Ink, 0));
        // Prefilled with the account e-mail the licence manager already knows.
        var email = Lic.Caixa(lm.AccountEmail);
        var senha = new PasswordBox { FontSize = 13, Padding = new Thickness(6, 5, 6, 5), BorderBrush = Paint.Line };
        conta.Children.Add(Lic.Par(Lic.Rotulo("E-MAIL"), email, Lic.Rotulo("SENHA"), senha));
        var erro = Lic.Erro();
        conta.Children.Add(erro);
        var entrar = Lic.Botao("Entrar", "PrimaryButton");
        entrar.Margin = new Thickness(0, 10, 0, 0);
        entrar.HorizontalAlignment = HorizontalAlignment.Right;
        entrar.Click += async (_, _) =>
        {
            // Tentar receives the error text block and reports with a bool whether the login went
            // through; on false the handler stops there.
            if (!await Lic.Tentar(this, erro, () => lm.LoginAsync(email.Text.Trim(), senha.Password))) return;
            // A login can succeed while the account still cannot print; the manager's message is
            // shown and the window stays open.
            if (!lm.CanPrint) { Lic.MostrarErro(erro, lm.Message); return; }
            Aviso.Show(this, "Pronto! Esta máquina está liberada.", "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        };
        conta.Children.Add(entrar);
        painel.Children.Add(Lic.Cartao(conta));

        var agoraNao = Lic.Botao("Agora não", null, (_, _) => Close());
        // IsCancel makes Esc trigger this button and close the window.
        agoraNao.IsCancel = true;
        var assinar = Lic.Botao("Assinar o QuaroVio", "AccentButton", (_, _) =>
        {
            // ShowDialog blocks until the subscription window closes, so CanPrint is checked only
            // after it.
            new SubscribeWindow(lm) { Owner = this }.ShowDialog();
            if (lm.CanPrint) Close();
        });
        painel.Children.Add(Lic.Rodape(agoraNao, assinar));

        Content = painel;
    }
}
