using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using QuaroVio.Core.Licensing;

namespace QuaroVio.Core.Users;

/// <summary>Um usuário de desktop da conta.</summary>
public sealed class LocalUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("login")] public string Login { get; set; } = "";
    [JsonPropertyName("nome")] public string Name { get; set; } = "";
    [JsonPropertyName("admin")] public bool Admin { get; set; }
    /// <summary>O dono da conta: quem acabou de ativar a máquina com a senha da conta entra como ele.</summary>
    [JsonPropertyName("dono")] public bool Owner { get; set; }
    /// <summary>O checksum da senha: SHA-256 em hexadecimal do sal seguido da senha.</summary>
    [JsonPropertyName("sal")] public string Salt { get; set; } = "";
    [JsonPropertyName("senha")] public string PasswordHash { get; set; } = "";
    [JsonPropertyName("direitos")] public UserPermissions Rights { get; set; } = new();
}

/// <summary>Os usuários da conta, como vêm do servidor e ficam guardados pelo <see cref="UserStore"/>.</summary>
public sealed class UserSet
{
    /// <summary>Se a conta exige login nas máquinas.</summary>
    [JsonPropertyName("exigir_login")] public bool Enabled { get; set; }
    [JsonPropertyName("usuarios")] public List<LocalUser> Users { get; set; } = new();
    /// <summary>O Id de quem pediu para ser lembrado nesta máquina.</summary>
    [JsonPropertyName("lembrado")] public string? Remembered { get; set; }
}

/// <summary>
/// Quem está usando o programa: os usuários da conta, quem está logado e o que ele pode fazer.
/// Sem login exigido pela conta, tudo é livre.
/// </summary>
public sealed class UserManager
{
    private UserSet _conjunto = new();

    public event EventHandler? Changed;

    public bool Enabled => _conjunto.Enabled;
    public LocalUser? Current { get; private set; }
    public string CurrentName => Current is null ? "" : Current.Name.Length > 0 ? Current.Name : Current.Login;
    public bool CurrentIsAdmin => Current?.Admin == true;

    /// <summary>Os direitos de quem está logado; o administrador e a máquina sem login exigido podem tudo.</summary>
    public UserPermissions Rights => Enabled && Current is { Admin: false } u ? u.Rights : new UserPermissions();

    /// <summary>Lê os usuários guardados nesta máquina (sem arquivo, ou sem poder lê-lo, nenhum).</summary>
    public void Load() => _conjunto = UserStore.Load() ?? new UserSet();

    /// <summary>Busca os usuários da conta. Devolve false quando a busca não aconteceu (rede fora ou recusa).</summary>
    public async Task<bool> RefreshAsync(string codigo, string segredo, string? atual = null)
    {
        UserSet novo;
        try { novo = await LicenseClient.PostAsync<UserSet>("usuarios", new { codigo, segredo, atual }); }
        catch (LicenseApiException) { return false; }
        novo.Remembered = _conjunto.Remembered;
        _conjunto = novo;
        // Whoever is logged in stays, with the new rights; someone removed from the list is logged out.
        if (Current is not null) Current = novo.Users.FirstOrDefault(u => u.Id == Current.Id);
        Salvar();
        Avisar();
        return true;
    }

    /// <summary>O usuário com esse login e essa senha, ou null.</summary>
    public LocalUser? Conferir(string login, string senha) => _conjunto.Users.FirstOrDefault(u =>
        string.Equals(u.Login, login.Trim(), StringComparison.CurrentCultureIgnoreCase)
        && string.Equals(u.PasswordHash, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(u.Salt + senha))),
            StringComparison.OrdinalIgnoreCase));

    /// <summary>Entra com login e senha; com <paramref name="lembrar"/>, a próxima abertura entra sem pedir.</summary>
    public bool Entrar(string login, string senha, bool lembrar)
    {
        if (Conferir(login, senha) is not { } u) return false;
        _conjunto.Remembered = lembrar ? u.Id : null;
        Salvar();
        return EntrarComo(u);
    }

    public bool EntrarLembrado() => EntrarComo(_conjunto.Users.FirstOrDefault(u => u.Id == _conjunto.Remembered));

    public bool EntrarComoDono() => EntrarComo(_conjunto.Users.FirstOrDefault(u => u.Owner));

    /// <summary>Encerra a sessão de quem está logado.</summary>
    public void Sair()
    {
        Current = null;
        Avisar();
    }

    /// <summary>Esquece quem pediu para ser lembrado: a próxima entrada pede a senha.</summary>
    public void Esquecer()
    {
        _conjunto.Remembered = null;
        Salvar();
    }

    /// <summary>Volta quem estava logado antes de uma troca cancelada.</summary>
    public void Voltar(LocalUser? anterior)
    {
        Current = anterior;
        Avisar();
    }

    /// <summary>Apaga os usuários desta máquina (máquina sem licença ou desvinculada).</summary>
    public void Zerar()
    {
        UserStore.Delete();
        _conjunto = new UserSet();
        Current = null;
        Avisar();
    }

    private bool EntrarComo(LocalUser? u)
    {
        if (u is null) return false;
        Current = u;
        Avisar();
        return true;
    }

    /// <summary>Failing to save (e.g. DPAPI missing) keeps the list in memory until the program closes.</summary>
    private void Salvar()
    {
        try { UserStore.Save(_conjunto); } catch { }
    }

    private void Avisar() => Changed?.Invoke(this, EventArgs.Empty);
}
