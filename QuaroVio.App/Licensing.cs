/*
 * Builds two WPF dialogs over a shared LicenseManager: one to subscribe and one to show the
 * account. Both read lm.State, lm.Payload and lm.Status when they are built, so what they show is
 * only as fresh as the last check. Server calls (CheckAsync, GetSubscribeUrlAsync,
 * GetAccountUrlAsync, UnlinkAsync) run inside Lic.Tentar, which takes the error TextBlock and
 * returns a bool that gates what follows. The account dialog can open the subscribe dialog and the
 * offline dialog as owned modals. It can also rebuild itself after a fresh check.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using QuaroVio.Core.Licensing;

namespace QuaroVio.App;

/// <summary>Janela de assinatura: mostra o preço de acordo com o país da gráfica e abre o Mercado Pago no navegador.</summary>
public sealed class SubscribeWindow : Window
{
    /// <summary>
    /// Builds the whole layout in the constructor: price, feature list, notice areas and a footer
    /// with three buttons.
    /// </summary>
    public SubscribeWindow(LicenseManager lm)
    {
        Lic.Janela(this, "Assinar o QuaroVio", 520);

        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Assinar o QuaroVio"));
        painel.Children.Add(Lic.Texto("Um plano só, com tudo liberado.", 13, null));

        // O servidor cobra conforme o país da gráfica. O app só mostra o preço que veio dele.
        string currency = lm.State?.Currency ?? "BRL";
        // A lifted comparison with a null State gives false, so the negation is true. USD with no
        // positive price shows a notice instead of a number.
        bool semPreco = currency == "USD"
                        && !(lm.State?.Price > 0);
        // Falls back to 89.90 when State is null or Price is zero or negative. For example, a BRL
        // state with Price 0 shows 89.90 formatted for BRL.
        decimal preco = lm.State is { Price: > 0 } ? lm.State.Price : 89.90m;

        if (semPreco) painel.Children.Add(Lic.Texto(
            "O preço para o seu país aparece no site em breve.", 13, Paint.Blue));
        else
        {
            var precoFrase = new TextBlock { Margin = new Thickness(0, 4, 0, 4) };
            precoFrase.Inlines.Add(new Run(Lic.Dinheiro(preco, currency))
            {
                FontSize = 26, FontWeight = FontWeights.Bold
            });
            precoFrase.Inlines.Add(new Run("  por mês") { FontSize = 13, Foreground = Paint.Muted });
            painel.Children.Add(precoFrase);
        }
        // The price table is shown only when present, with a period added after it.
        if (!string.IsNullOrWhiteSpace(lm.State?.PriceTable))
        {
            painel.Children.Add(Lic.Texto(lm.State.PriceTable + ".", 12, null));
            painel.Children.Add(Lic.Texto("O plano você escolhe na próxima página.", 12, null));
        }

        // Each feature becomes a wrapping line with a bold green check mark in front of it.
        foreach (string item in new[] {
            "Impress\u00e3o em lote sem limite de arquivos",
            "Perfis de impress\u00e3o, divis\u00e3o entre impressoras e leitura das fichas",
            "Atualiza\u00e7\u00f5es e suporte pelo WhatsApp",
            "Troque de plano ou cancele quando quiser, em Minha conta no site",
        })
        {
            var linha = new TextBlock { FontSize = 13, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            linha.Inlines.Add(new Run("✓  ") { Foreground = Lic.Verde, FontWeight = FontWeights.Bold });
            linha.Inlines.Add(new Run(item));
            painel.Children.Add(linha);
        }
        painel.Children.Add(Lic.Texto(
            "O pagamento é feito no site do Mercado Pago, que abre no navegador. Os dados do cartão ficam com o Mercado Pago; o QuaroVio não vê nem guarda.", 12, null));

        // Both blocks are created as error blocks. Before info is used, it is recolored blue so it
        // reads as a notice, while erro keeps failure messages apart.
        var info = Lic.Erro();
        var erro = Lic.Erro();
        painel.Children.Add(info);
        painel.Children.Add(erro);

        var cancelar = Lic.Botao("Agora não", null, (_, _) => Close());

        var jaPaguei = Lic.Botao("Já paguei, verificar");
        jaPaguei.Click += async (_, _) =>
        {
            bool falou = false;
            // falou is captured by the lambda. It only means something after Tentar returns true,
            // and it tells whether the server answered at all.
            if (await Lic.Tentar(this, erro, async () => falou = await lm.CheckAsync(true)))
            {
                if (!falou) { Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet."); return; }
                // Payment counts as confirmed only when a billing kind exists and the status is
                // Active or EmTrial; a status change without a billing kind keeps the window
                // open.
                bool pago = Lic.TemCobranca(lm.State?.Subscription)
                            && lm.Status is LicenseStatus.Active or LicenseStatus.EmTrial;
                // Closes the window only after the user has acknowledged the message box.
                if (pago) { Aviso.Show(this, "Pagamento confirmado. Obrigado!", "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Information); Close(); }
                else
                {
                    info.Foreground = Lic.AzulEscuro; info.Background = Lic.FundoAzul;
                    Lic.MostrarErro(info, "O Mercado Pago ainda não confirmou o pagamento. Pode levar alguns minutos; o programa libera sozinho quando chegar.");
                }
            }
        };

        var assinar = Lic.Botao("Assinar", "AccentButton");
        assinar.Click += async (_, _) =>
        {
            // Starts empty. It is opened only if Tentar succeeds, which means the awaited
            // assignment ran.
            string url = "";
            if (await Lic.Tentar(this, erro, async () => url = await lm.GetSubscribeUrlAsync()))
            {
                Lic.Abrir(url);
                info.Foreground = Lic.AzulEscuro; info.Background = Lic.FundoAzul;
                Lic.MostrarErro(info, "Abrimos a página de assinatura no navegador. Depois de pagar, volte aqui e clique em \"Já paguei, verificar\".");
            }
        };

        // The footer gets its buttons in this order: dismiss, verify, subscribe.
        painel.Children.Add(Lic.Rodape(cancelar, jaPaguei, assinar));
        Content = painel;
    }
}

/// <summary>"Minha conta": o que a gráfica tem contratado e o botão para trocar de máquina.</summary>
public sealed class AccountWindow : Window
{
    /// <summary>True se o usuário trocou a máquina; quem chama verifica de novo e avisa.</summary>
    public bool Unlinked { get; private set; }

    /// <summary>
    /// aviso is optional. When it is non-blank, it appears as a card under the title, ahead of the
    /// account details.
    /// </summary>
    public AccountWindow(LicenseManager lm, string? aviso = null)
    {
        Lic.Janela(this, "Minha assinatura", 580);

        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Minha assinatura"));
        if (!string.IsNullOrWhiteSpace(aviso))
        {
            var cartao = Lic.Cartao(Lic.Texto(aviso, 12.5, null), true);
            cartao.Margin = new Thickness(0, 12, 0, 0);
            painel.Children.Add(cartao);
        }

        var dados = lm.Payload;
        var estado = lm.State;

        var grade = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grade.ColumnDefinitions.Add(new ColumnDefinition());

        // Each call appends one Auto-height row, using the current row count as its index. Rows
        // appear in the order of the calls: the label goes in column 0 (170 wide) and the value in
        // column 1.
        void Adiciona(string rotulo, UIElement valor)
        {
            int linha = grade.RowDefinitions.Count;
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rot = new TextBlock { Text = rotulo, Foreground = Paint.Muted, Margin = new Thickness(0, 5, 8, 5) };
            Grid.SetRow(rot, linha);
            if (valor is FrameworkElement fe) fe.Margin = new Thickness(0, 5, 0, 5);
            Grid.SetRow(valor, linha);
            Grid.SetColumn(valor, 1);
            grade.Children.Add(rot);
            grade.Children.Add(valor);
        }

        var (fundo, texto) = Lic.CoresDoSelo(lm.Status);
        Adiciona("Situação", Lic.Selo(Lic.SeloTexto(lm.Status), fundo, texto));
        if (dados is not null)
        {
            // Shows only the company name when the CNPJ is empty, starts with "EX" or has no
            // digit. For example, "EX123" hides the number and "12345678000199" is formatted by
            // Lic.Cnpj.
            bool semCnpj = string.IsNullOrEmpty(dados.Cnpj) || dados.Cnpj.StartsWith("EX", StringComparison.Ordinal) || !dados.Cnpj.Any(char.IsDigit);
            Adiciona("Gráfica", Negrito(semCnpj ? dados.Company : $"{dados.Company} · {Lic.Cnpj(dados.Cnpj)}"));
            if (estado is not null)
            {
                Adiciona("Conta no site", Negrito(estado!.Email));
            }
            // The label follows the payload status: "teste" shows the trial end date, and any
            // other value shows the paid-until date.
            Adiciona(dados.Status == "teste" ? "Teste grátis até" : "Pago até", Negrito($"{dados.PaidUntilDate:d}"));
            // The monthly value is skipped for a lifetime license or a non-positive price.
            // Math.Max turns a contracted count of 0 into "1 máquina(s)".
            if (estado is not null && estado.Price > 0 && estado.Subscription != "vitalicia")
                Adiciona("Valor mensal", Negrito($"{Lic.Dinheiro(estado.Price, estado.Currency)} · {Math.Max(1, estado.MachinesContracted)} máquina(s)"));
            // A null State falls to the default arm, as does any unlisted subscription kind. The
            // card suffix appears only when the last four digits are known.
            string cobranca = estado?.Subscription switch
            {
                "vitalicia" => "licença vitalícia, sem mensalidade",
                "authorized" => $"todo mês no cartão{(string.IsNullOrEmpty(estado!.CardLast4) ? "" : " final " + estado.CardLast4)}",
                "pix" => "por PIX, um mês de cada vez",
                "boleto" => "por boleto, um mês de cada vez",
                _ => "ainda não assinou",
            };
            Adiciona("Cobrança", Negrito(cobranca));
            // With no State, the machines in use default to 1, so the text reads "1 de N".
            Adiciona("Esta máquina", Negrito($"{MachineIdentity.Name} · {lm.MachineCode}  ({estado?.MachinesUsed ?? 1} de {dados.MachineLimit} máquina(s))"));
            // Shows the last online check in local time, or "nunca". The offline deadline is added
            // only while lm.CanPrint is true.
            Adiciona("Última conferência", Negrito(
                (estado?.LastOnlineUtc is { } u ? u.ToLocalTime().ToString("g") : "nunca")
                + (lm.CanPrint ? $"  (funciona sem internet até {lm.Limit:d})" : "")));
        }
        painel.Children.Add(grade);
        var aviso2 = Lic.Texto(lm.Message, 12.5, null);
        aviso2.Margin = new Thickness(0, 10, 0, 0);
        painel.Children.Add(aviso2);

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        // O botão de trocar de máquina fica sozinho à esquerda, fora do rodapé.
        var trocar = Lic.Botao("Trocar de máquina");
        trocar.Margin = new Thickness(0);
        trocar.Click += async (_, _) =>
        {
            if (Aviso.Show(this, "Esta máquina vai deixar de usar a assinatura, e ela fica livre para ser ativada em outro computador.\n\nContinuar?",
                "Trocar de máquina", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // UnlinkAsync is passed directly as the work for Tentar. The flag is set and the
            // window closed only when Tentar reports success.
            if (await Lic.Tentar(this, erro, lm.UnlinkAsync)) { Unlinked = true; Close(); }
        };

        var verificar = Lic.Botao("Verificar agora");
        verificar.Click += async (_, _) =>
        {
            bool falou = false;
            // After a successful check, the dialog is rebuilt from the refreshed State instead of
            // updating rows in place.
            if (await Lic.Tentar(this, erro, async () => falou = await lm.CheckAsync(true)))
            {
                if (!falou) { Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet."); return; }
                // The new window keeps the same Owner. Unlinked is then copied from it, so an
                // unlink done in the rebuilt window is reported through this one.
                var nova = new AccountWindow(lm) { Owner = Owner };
                Close();
                nova.ShowDialog();
                Unlinked = nova.Unlinked;
            }
        };

        var conta = Lic.Botao("Minha conta no site", "PrimaryButton");
        conta.Click += async (_, _) =>
        {
            string url = "";
            // The account URL opens only if fetching it succeeded.
            if (await Lic.Tentar(this, erro, async () => url = await lm.GetAccountUrlAsync())) Lic.Abrir(url);
        };

        // Com cobrança automática, "Minha conta no site" é a ação principal.
        var principal = Lic.TemCobranca(lm.State?.Subscription)
            ? conta
            : Lic.Botao("Assinar agora", "AccentButton", (_, _) => new SubscribeWindow(lm) { Owner = this }.ShowDialog());

        var fechar = Lic.Botao("Fechar", null, (_, _) => Close());

        // trocar is docked left. As the last child, barra takes the remaining width, which keeps
        // the swap button apart from the main actions.
        var rodapeAbaixo = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(trocar, Dock.Left);
        rodapeAbaixo.Children.Add(trocar);
        var barra = Lic.Rodape(verificar, principal, fechar);
        barra.Margin = new Thickness(0);
        rodapeAbaixo.Children.Add(barra);
        painel.Children.Add(rodapeAbaixo);
        painel.Children.Add(Lic.Link("Ativar sem internet (código ou arquivo de licença)", () => new OfflineWindow(lm) { Owner = this }.ShowDialog()));
        // Without billing, the footer's main button is "Assinar agora", so this link is the only
        // way left to reach the account site.
        if (!Lic.TemCobranca(lm.State?.Subscription))
            painel.Children.Add(Lic.Link("Minha conta no site (máquinas conectadas)", async () =>
            {
                // A link callback has no Tentar wrapper, so exceptions are caught here and their
                // message is shown in erro.
                try { Lic.Abrir(await lm.GetAccountUrlAsync()); }
                catch (Exception ex) { Lic.MostrarErro(erro, ex.Message); }
            }));

        Content = painel;
    }

    /// <summary>
    /// Builds the value-column text: semibold and wrapping, so long company or billing lines stay
    /// inside the second column.
    /// </summary>
    internal static TextBlock Negrito(string texto) => new()
    {
        Text = texto, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
    };
}
