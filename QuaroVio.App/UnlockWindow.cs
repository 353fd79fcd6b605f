using System.Windows;
using System.Windows.Controls;
using QuaroVio.Core.Users;

namespace QuaroVio.App;

/// <summary>
/// A liberação de uma ação que a pessoa logada não pode fazer: um administrador digita o login e a
/// senha dele, e só esta ação passa. Quem está logado continua o mesmo.
/// </summary>
public sealed class UnlockWindow : Window
{
    public UnlockWindow(UserManager usuarios, string acao)
    {
        Lic.Janela(this, "Liberar", 420);

        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Pedir liberação"));
        painel.Children.Add(Lic.Texto(acao, 14, Paint.Ink));
        painel.Children.Add(Lic.Texto("Isto não está liberado para o seu usuário. Um administrador pode liberar agora, só desta vez, com o login e a senha dele."));

        var login = Lic.Caixa("");
        var senha = new PasswordBox { FontSize = 13, Padding = new Thickness(6, 5, 6, 5), BorderBrush = Paint.Line };
        painel.Children.Add(Lic.Rotulo("LOGIN DO ADMINISTRADOR"));
        painel.Children.Add(login);
        painel.Children.Add(Lic.Rotulo("SENHA"));
        painel.Children.Add(senha);

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var cancelar = Lic.Botao("Cancelar");
        cancelar.IsCancel = true;
        var liberar = Lic.Botao("Liberar", "PrimaryButton", (_, _) =>
        {
            if (usuarios.Conferir(login.Text, senha.Password) is { Admin: true }) DialogResult = true;
            else Lic.MostrarErro(erro, "Login ou senha de administrador não conferem.");
        });
        liberar.IsDefault = true;
        painel.Children.Add(Lic.Rodape(cancelar, liberar));

        Content = painel;
        Loaded += (_, _) => login.Focus();
    }
}
