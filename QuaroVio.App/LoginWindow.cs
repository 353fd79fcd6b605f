using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

/// <summary>
/// O login de quem vai usar a máquina, quando a conta exige. O dono da conta também entra com o
/// e-mail e a senha do site, e "Trocar de máquina" leva à tela da assinatura.
/// </summary>
public sealed class LoginWindow : Window
{
    /// <summary>O login de quem entrou, para a próxima vez já vir preenchido.</summary>
    public string EnteredLogin { get; private set; } = "";
    /// <summary>True quando a pessoa pediu "Trocar de máquina"; quem chama abre a tela da assinatura.</summary>
    public bool TrocarDeAssinatura { get; private set; }

    private bool _comoDono;

    public LoginWindow(UserManager usuarios, string ultimoLogin, string empresa, Func<Task<bool>> buscarUsuarios,
        bool ativada, string emailDaConta, Func<string, string, Task<bool>> conferirDono)
    {
        Lic.Janela(this, "Entrar", 440);

        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Entrar"));
        if (!string.IsNullOrWhiteSpace(empresa)) painel.Children.Add(Lic.Texto(empresa, 13, Paint.Ink));
        painel.Children.Add(Lic.Texto("Entre com o seu login e a sua senha para usar esta máquina."));

        var rotuloLogin = Lic.Rotulo("LOGIN");
        var login = Lic.Caixa(ultimoLogin);
        var senha = new PasswordBox { FontSize = 13, Padding = new Thickness(6, 5, 6, 5), BorderBrush = Paint.Line };
        var lembrar = new CheckBox { Content = "Entrar sem pedir a senha na próxima vez", Margin = new Thickness(0, 10, 0, 0) };
        painel.Children.Add(rotuloLogin);
        painel.Children.Add(login);
        painel.Children.Add(Lic.Rotulo("SENHA"));
        painel.Children.Add(senha);
        painel.Children.Add(lembrar);

        var erro = Lic.Erro();
        var info = Lic.Erro();
        info.Foreground = Lic.AzulEscuro; info.Background = Lic.FundoAzul;

        if (ativada)
        {
            // O dono entra com o e-mail e a senha da conta no site, conferidos pelo servidor.
            var dono = new CheckBox { Content = "Sou o dono da conta: entrar com o e-mail e a senha do site", Margin = new Thickness(0, 12, 0, 0) };
            dono.Click += (_, _) =>
            {
                _comoDono = dono.IsChecked == true;
                rotuloLogin.Text = _comoDono ? "E-MAIL DA CONTA" : "LOGIN";
                login.Text = _comoDono ? emailDaConta : ultimoLogin;
                senha.Clear();
                lembrar.Visibility = _comoDono ? Visibility.Collapsed : Visibility.Visible;
                Lic.MostrarErro(erro, "");
            };
            painel.Children.Add(dono);
        }

        painel.Children.Add(erro);
        painel.Children.Add(info);

        var entrar = Lic.Botao("Entrar", "PrimaryButton");
        entrar.IsDefault = true;
        entrar.Click += async (_, _) =>
        {
            if (!_comoDono)
            {
                if (!usuarios.Entrar(login.Text.Trim(), senha.Password, lembrar.IsChecked == true))
                {
                    Lic.MostrarErro(erro, "Login ou senha não conferem.");
                    return;
                }
                EnteredLogin = usuarios.Current?.Login ?? "";
                DialogResult = true;
                return;
            }
            bool confere = false;
            if (!await Lic.Tentar(this, erro, async () => confere = await conferirDono(login.Text.Trim(), senha.Password))) return;
            if (!confere) { Lic.MostrarErro(erro, "E-mail ou senha da conta não conferem."); return; }
            if (!usuarios.EntrarComoDono())
            {
                Lic.MostrarErro(erro, "O dono da conta ainda não está na lista desta máquina. Clique em Atualizar e tente de novo.");
                return;
            }
            EnteredLogin = usuarios.Current?.Login ?? "";
            DialogResult = true;
        };

        var atualizar = Lic.Botao("Atualizar");
        atualizar.Click += async (_, _) =>
        {
            bool buscou = false;
            Lic.MostrarErro(info, "");
            if (!await Lic.Tentar(this, erro, async () => buscou = await buscarUsuarios())) return;
            if (!buscou) { Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet."); return; }
            // A conta deixou de exigir login: a máquina está liberada.
            if (!usuarios.Enabled) { DialogResult = true; return; }
            Lic.MostrarErro(info, "Lista de usuários atualizada.");
        };
        var cancelar = Lic.Botao("Cancelar");
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(atualizar, cancelar, entrar));

        if (ativada)
        {
            painel.Children.Add(Lic.Link("Trocar de máquina (usar esta máquina com outra conta)", () =>
            {
                TrocarDeAssinatura = true;
                DialogResult = false;
            }));
        }

        Content = painel;
        Loaded += (_, _) => { if (login.Text.Length > 0) senha.Focus(); else login.Focus(); };
    }
}
