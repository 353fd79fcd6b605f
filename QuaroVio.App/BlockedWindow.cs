/*
 * Explains why printing is stopped. It reads the status, message, payload and limit from the
 * LicenseManager once, when the window is built, to fill a badge, a details card and a line of
 * advice. "Verificar agora" checks again with the server and closes the window once printing is
 * allowed. The main button either opens the account page or opens the subscribe dialog, depending
 * on whether there is automatic billing or the machine is disabled. A failed check does not
 * rebuild the window; only the error line shows the new message.
 */
using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Licensing;

namespace QuaroVio.App;

/// <summary>
/// Por que a impressão está parada: a situação da licença, a explicação e até quando estava pago.
/// Daqui a pessoa confere de novo, assina ou abre a conta no site.
/// </summary>
public sealed class BlockedWindow : Window
{
    public BlockedWindow(LicenseManager lm)
    {
        Lic.Janela(this, "Impressão bloqueada", 520);

        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("A impressão está parada"));
        var (fundo, cor) = Lic.CoresDoSelo(lm.Status);
        painel.Children.Add(Lic.Selo(Lic.SeloTexto(lm.Status), fundo, cor));

        var detalhes = new StackPanel();
        detalhes.Children.Add(Lic.Texto(lm.Message, 13, Paint.Ink));
        // The company, the paid or trial date and the grace-period line appear only when there is
        // a payload.
        if (lm.Payload is { } dados)
        {
            if (!string.IsNullOrWhiteSpace(dados.Company)) detalhes.Children.Add(Lic.Texto("Gráfica: " + dados.Company, 12.5));
            // A payload status of "teste" is shown as a free trial; any other status is shown as
            // paid. The date uses the short date format.
            detalhes.Children.Add(Lic.Texto((dados.Status == "teste" ? "Teste grátis até " : "Pago até ") + $"{dados.PaidUntilDate:d}", 12.5));
            // The line about the grace period ending appears only for an expired licence that is
            // not a trial.
            if (lm.Status == LicenseStatus.Vencida && dados.Status != "teste")
                detalhes.Children.Add(Lic.Texto($"A folga para o pagamento chegar terminou em {lm.Limit:d}.", 12.5));
        }
        painel.Children.Add(Lic.Cartao(detalhes, true));

        painel.Children.Add(Lic.Texto(lm.Status switch
        {
            LicenseStatus.Desabilitado => "Esta máquina foi desabilitada na conta. Quem administra a conta reativa a máquina no site; depois clique em \"Verificar agora\".",
            LicenseStatus.Bloqueada => "Regularize a assinatura no site e clique em \"Verificar agora\".",
            _ => "Assine ou regularize o pagamento e clique em \"Verificar agora\". Os arquivos da lista continuam aqui.",
        }, 12.5, null, 0));

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var verificar = Lic.Botao("Verificar agora");
        verificar.Click += async (_, _) =>
        {
            bool falou = false;
            // When Tentar returns false, the handler stops at once. Otherwise falou holds
            // CheckAsync's result, and false here is reported as the server not being reached.
            if (!await Lic.Tentar(this, erro, async () => falou = await lm.CheckAsync(true))) return;
            if (!falou) { Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet."); return; }
            // After the server answered, CanPrint decides: if printing is allowed, show a notice
            // and close; if not, show the manager's current message.
            if (lm.CanPrint)
            {
                Aviso.Show(this, "Pronto! A impressão está liberada.", "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            else Lic.MostrarErro(erro, lm.Message);
        };

        // Com cobrança automática ou a máquina desabilitada, o que resolve é a conta no site; senão, assinar.
        var principal = Lic.TemCobranca(lm.State?.Subscription) || lm.Status == LicenseStatus.Desabilitado
            ? Lic.Botao("Minha conta no site", "PrimaryButton", async (_, _) =>
            {
                string url = "";
                // The address is opened only when Tentar succeeded. If it failed, url stays empty
                // and nothing opens.
                if (await Lic.Tentar(this, erro, async () => url = await lm.GetAccountUrlAsync())) Lic.Abrir(url);
            })
            : Lic.Botao("Assinar", "AccentButton", (_, _) =>
            {
                // Shown as a modal dialog. When it returns and printing is now allowed, this
                // window closes too.
                new SubscribeWindow(lm) { Owner = this }.ShowDialog();
                if (lm.CanPrint) Close();
            });

        var fechar = Lic.Botao("Fechar", null, (_, _) => Close());
        // IsCancel lets the Escape key close the window through this button.
        fechar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(verificar, principal, fechar));

        Content = painel;
    }
}
