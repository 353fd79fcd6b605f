using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroVio.Core.Idiomas;
using QuaroVio.Core.Persistence;

namespace QuaroVio.Core.Licensing;

/// <summary>A situação da licença desta máquina.</summary>
public enum LicenseStatus
{
    /// <summary>Nenhuma licença que confira: pede o teste grátis ou o login da conta.</summary>
    SemLicenca,
    /// <summary>No teste grátis.</summary>
    EmTrial,
    /// <summary>Paga, com folga.</summary>
    Active,
    /// <summary>Paga, nos últimos dias do período pago.</summary>
    PagoExpirando,
    /// <summary>O período pago acabou e o pagamento não chegou: ainda imprime por alguns dias.</summary>
    Grac,
    /// <summary>O teste ou a folga acabaram: não imprime.</summary>
    Vencida,
    Bloqueada,
    Desabilitado,
}

/// <summary>A licença assinada pelo servidor: a gráfica, a situação, até quando está pago e quantas máquinas.</summary>
public sealed class LicensePayload
{
    /// <summary>O código da máquina para a qual a licença foi feita.</summary>
    [JsonPropertyName("maquina")] public string Machine { get; set; } = "";
    [JsonPropertyName("empresa")] public string Company { get; set; } = "";
    [JsonPropertyName("cnpj")] public string Cnpj { get; set; } = "";
    /// <summary>"teste", "paga", "bloqueada" ou "desabilitada".</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("pago_ate")] public DateOnly PaidUntilDate { get; set; }
    [JsonPropertyName("maquinas")] public int MachineLimit { get; set; }
}

/// <summary>O que o servidor contou da conta na última conversa. Não vai assinado: só mostra e identifica.</summary>
public sealed class LicenseState
{
    [JsonPropertyName("segredo")] public string? Secret { get; set; }
    [JsonPropertyName("preco")] public decimal Price { get; set; }
    [JsonPropertyName("tabela")] public string? PriceTable { get; set; }
    [JsonPropertyName("moeda")] public string? Currency { get; set; }
    [JsonPropertyName("assinatura")] public string? Subscription { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("cartao_final")] public string? CardLast4 { get; set; }
    [JsonPropertyName("maquinas")] public int MachinesContracted { get; set; }
    [JsonPropertyName("maquinas_usadas")] public int MachinesUsed { get; set; }
    [JsonPropertyName("ultima_conferencia")] public DateTime? LastOnlineUtc { get; set; }
}

/// <summary>
/// A licença desta máquina: lê a guardada, conversa com o servidor (teste grátis, login da conta,
/// conferência, troca de máquina) e diz se pode imprimir. Só vale a licença cuja assinatura confere
/// com <see cref="LicenseKeys.PublicKeyPem"/>.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>Quantos dias antes do fim do pago a situação passa a <see cref="LicenseStatus.PagoExpirando"/>.</summary>
    private const int DiasAvisando = 7;
    /// <summary>Quantos dias depois do fim do pago ainda imprime, esperando o pagamento.</summary>
    private const int DiasDeGraca = 5;
    // O estado da conta leva o segredo da máquina: vai escondido pela DPAPI, como os usuários.
    private const string Finalidade = "QuaroVio.Licenca.v1";
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>A licença assinada, do jeito que veio do servidor ou do arquivo de ativação sem internet.</summary>
    public static string Arquivo => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroVio", "licenca.dat");

    private static string ArquivoDaConta => Path.Combine(Path.GetDirectoryName(Arquivo)!, "conta.dat");

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    public event EventHandler? Changed;

    /// <summary>O código desta máquina, em grupos de quatro (XXXX-XXXX-XXXX-XXXX).</summary>
    public string MachineCode { get; } = CodigoDaMaquina();
    public string AppVersion { get; set; } = "";
    /// <summary>As impressoras desta máquina, mandadas junto com a conferência.</summary>
    public object? Printers { get; set; }

    public LicensePayload? Payload { get; private set; }
    public LicenseState? State { get; private set; }
    public LicenseStatus Status { get; private set; }
    public string Message { get; private set; } = "";

    public string AccountEmail => State?.Email ?? "";
    public bool IsActivated => Payload is not null && Status != LicenseStatus.Desabilitado;
    public bool CanPrint => Status is LicenseStatus.EmTrial or LicenseStatus.Active or LicenseStatus.PagoExpirando or LicenseStatus.Grac;

    /// <summary>O último dia em que imprime sem falar com o servidor: o fim do teste, ou o fim do pago mais a folga.</summary>
    public DateOnly Limit => Payload is null ? default
        : Payload.Status == "teste" ? Payload.PaidUntilDate : Payload.PaidUntilDate.AddDays(DiasDeGraca);

    /// <summary>Lê a licença e o estado da conta guardados nesta máquina.</summary>
    public void Load()
    {
        // A file that cannot be read counts as no licence.
        try { Payload = File.Exists(Arquivo) ? Conferir(File.ReadAllText(Arquivo)) : null; }
        catch (IOException) { Payload = null; }
        try { State = JsonSerializer.Deserialize<LicenseState>(SegredoDoWindows.Abrir(File.ReadAllBytes(ArquivoDaConta), Finalidade), Json); }
        catch { State = null; }   // sem arquivo, corrompido ou de outro usuário do Windows
        Avaliar();
    }

    /// <summary>
    /// Confere a licença com o servidor. Devolve false só quando não conseguiu falar com ele; uma
    /// recusa do servidor fica na <see cref="Message"/> e, com <paramref name="showError"/>, é atirada.
    /// </summary>
    public async Task<bool> CheckAsync(bool showError = false)
    {
        LicenseApiResponse r;
        try
        {
            r = await LicenseClient.PostAsync("verificar", new
            {
                codigo = MachineCode, segredo = State?.Secret ?? "", computador = MachineIdentity.Name,
                versao = AppVersion, impressoras = Printers
            });
        }
        catch (LicenseApiException e) when (e.NoConnection) { return false; }
        catch (LicenseApiException e)
        {
            // The server no longer knows this machine (freed on the site): the licence goes away.
            if (e.Reason == "sem_licenca") Esquecer();
            Avaliar(e.Message);
            if (showError) throw;
            return true;
        }
        Receber(r);
        return true;
    }

    /// <summary>Entra com o e-mail e a senha da conta no site e ativa esta máquina.</summary>
    public async Task LoginAsync(string email, string senha) =>
        Receber(await LicenseClient.PostAsync("entrar", new
        {
            codigo = MachineCode, computador = MachineIdentity.Name, versao = AppVersion, email, senha
        }));

    /// <summary>
    /// Cria a conta e começa o teste grátis nesta máquina. <paramref name="tipo"/> é "E" para a gráfica
    /// de fora do Brasil (programa em outra língua) e "S" para a daqui.
    /// </summary>
    public async Task StartTrialAsync(string tipo, string nome, string empresa, string documento,
        string telefone, string cidade, string email, string senha) =>
        Receber(await LicenseClient.PostAsync("teste", new
        {
            codigo = MachineCode, computador = MachineIdentity.Name, versao = AppVersion,
            tipo, nome, empresa, documento, telefone, cidade, email, senha
        }));

    /// <summary>Solta esta máquina da assinatura: a vaga fica livre para outro computador.</summary>
    public async Task UnlinkAsync()
    {
        await LicenseClient.PostAsync("desvincular", new { codigo = MachineCode, segredo = State?.Secret ?? "" });
        Esquecer();
        Avaliar();
    }

    public Task<string> GetSubscribeUrlAsync() => EnderecoAsync("assinar");
    public Task<string> GetAccountUrlAsync() => EnderecoAsync("conta");

    /// <summary>Confere no servidor a senha da conta (do dono). Recusada, devolve false.</summary>
    public async Task<bool> ConferirDonoAsync(string email, string senha)
    {
        try { await LicenseClient.PostAsync("dono", new { codigo = MachineCode, segredo = State?.Secret ?? "", email, senha }); }
        catch (LicenseApiException e) when (!e.NoConnection) { return false; }
        return true;
    }

    /// <summary>Ativa sem internet com a licença (o texto do arquivo de licença) feita para esta máquina.</summary>
    public void AtivarSemInternet(string licenca)
    {
        Guardar(licenca);
        Avaliar();
    }

    private async Task<string> EnderecoAsync(string endpoint)
    {
        var r = await LicenseClient.PostAsync(endpoint, new { codigo = MachineCode, segredo = State?.Secret ?? "" });
        return r.Url ?? throw new LicenseApiException("O servidor não mandou o endereço.", "servidor", 0);
    }

    /// <summary>Guarda o que o servidor mandou: a licença nova (se veio) e o estado da conta.</summary>
    private void Receber(LicenseApiResponse r)
    {
        if (r.Token is not null) Guardar(r.Token);
        State = new LicenseState
        {
            Secret = r.Secret ?? State?.Secret, Price = r.Price, PriceTable = r.PriceTable, Currency = r.Currency,
            Subscription = r.Client?.Subscription, Email = r.Client?.Email ?? State?.Email, CardLast4 = r.Client?.CardLast4,
            MachinesContracted = r.Machines, MachinesUsed = r.Client?.MachinesUsed ?? 0, LastOnlineUtc = DateTime.UtcNow,
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoDaConta)!);
            File.WriteAllBytes(ArquivoDaConta, SegredoDoWindows.Proteger(JsonSerializer.SerializeToUtf8Bytes(State, Json), Finalidade));
        }
        catch { }   // sem gravar, o estado vale até o programa fechar
        Avaliar();
    }

    /// <summary>Aceita a licença só se a assinatura confere e ela é desta máquina; senão, atira.</summary>
    private void Guardar(string licenca)
    {
        var p = Conferir(licenca)
            ?? throw new LicenseApiException("A licença não confere com esta máquina. Fale com o suporte.", "assinatura", 0);
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
        File.WriteAllText(Arquivo, licenca.Trim());
        Payload = p;
    }

    private void Esquecer()
    {
        try { File.Delete(Arquivo); File.Delete(ArquivoDaConta); } catch { }
        Payload = null;
        State = null;
    }

    /// <summary>
    /// A licença é "dados.assinatura", os dois em base64url; a assinatura (ECDSA P-256, SHA-256, DER)
    /// é do servidor sobre os dados, um JSON de <see cref="LicensePayload"/>. Devolve null quando não
    /// confere, é de outra máquina ou não dá para ler.
    /// </summary>
    private LicensePayload? Conferir(string licenca)
    {
        if (!LicenseKeys.HasPublicKey) return null;
        var partes = licenca.Trim().Split('.');
        if (partes.Length != 2) return null;
        try
        {
            var dados = Base64Url.DecodeFromChars(partes[0]);
            using var chave = ECDsa.Create();
            chave.ImportFromPem(LicenseKeys.PublicKeyPem);
            if (!chave.VerifyData(dados, Base64Url.DecodeFromChars(partes[1]), HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
                return null;
            var p = JsonSerializer.Deserialize<LicensePayload>(dados);
            return p?.Machine == MachineCode ? p : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException) { return null; }
    }

    /// <summary>Tira a situação da licença e do dia de hoje; <paramref name="mensagem"/> toma o lugar da explicação.</summary>
    private void Avaliar(string? mensagem = null)
    {
        var p = Payload;
        var hoje = Today;
        (Status, Message) = p switch
        {
            null => (LicenseStatus.SemLicenca, Idioma.T("Esta máquina ainda não está ativada.")),
            { Status: "desabilitada" } => (LicenseStatus.Desabilitado, Idioma.T("Esta máquina foi desabilitada na conta.")),
            { Status: "bloqueada" } => (LicenseStatus.Bloqueada, Idioma.T("A licença está bloqueada. Regularize a assinatura para voltar a imprimir.")),
            { Status: "teste" } when hoje <= p.PaidUntilDate => (LicenseStatus.EmTrial, Idioma.F("Teste grátis até {0:d}.", p.PaidUntilDate)),
            { Status: "teste" } => (LicenseStatus.Vencida, Idioma.F("O teste grátis terminou em {0:d}.", p.PaidUntilDate)),
            _ when hoje <= p.PaidUntilDate.AddDays(-DiasAvisando) => (LicenseStatus.Active, Idioma.F("Assinatura paga até {0:d}.", p.PaidUntilDate)),
            _ when hoje <= p.PaidUntilDate => (LicenseStatus.PagoExpirando, Idioma.F("A assinatura vence em {0:d}.", p.PaidUntilDate)),
            _ when hoje <= Limit => (LicenseStatus.Grac, Idioma.F("O pagamento não chegou. A impressão continua até {0:d}.", Limit)),
            _ => (LicenseStatus.Vencida, Idioma.F("A assinatura venceu em {0:d}.", p.PaidUntilDate)),
        };
        if (mensagem is not null) Message = mensagem;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// O código da máquina sai do MachineGuid do Windows (sem ele, do nome do computador): os primeiros
    /// 10 bytes do SHA-256 em base 32 de Crockford, para ser lido e ditado sem confusão.
    /// </summary>
    private static string CodigoDaMaquina()
    {
        var id = Environment.MachineName;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var chave = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (chave?.GetValue("MachineGuid") is string guid) id = guid;
            }
            catch { }
        }
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id));
        return Crockford.Normalize(Crockford.Encode(hash[..10]), 16)!;
    }
}
