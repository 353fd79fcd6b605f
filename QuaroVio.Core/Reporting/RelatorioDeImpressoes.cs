using System.Text.Json;
using QuaroVio.Core.Licensing;

namespace QuaroVio.Core.Reporting;

/// <summary>Uma impressão vista do lado da máquina — o que vai no relatório
/// gerencial.</summary>
public sealed class RegistroDeImpressao
{
    // <c>uid</c> identifica o registro e confirma o envio: até ele voltar como
    // recebido, o registro permanece na fila do arquivo.
    [System.Text.Json.Serialization.JsonPropertyName("uid")] public string Uid { get; set; } = Guid.NewGuid().ToString("N");
    [System.Text.Json.Serialization.JsonPropertyName("quando")] public string Quando { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("computador")] public string Computador { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("usuario")] public string Usuario { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("arquivo")] public string Arquivo { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("pasta")] public string Pasta { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("pedido")] public string Pedido { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("cliente")] public string Cliente { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("impressora")] public string Impressora { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("papel")] public string Papel { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("bandeja")] public string Bandeja { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("lado")] public string Lado { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("cor")] public string Cor { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("paginas")] public int Paginas { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("paginas_cor")] public int PaginasCor { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("folhas")] public int Folhas { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("folhas_cor")] public int FolhasCor { get; set; }
    // Preço da impressão.
    [System.Text.Json.Serialization.JsonPropertyName("custo")] public decimal Custo { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("copias")] public int Copias { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("situacao")] public string Situacao { get; set; } = "impresso";
    // Quantas vezes o arquivo saiu, contando esta.
    [System.Text.Json.Serialization.JsonPropertyName("vez")] public int Vez { get; set; } = 1;
    // Por que a impressão não aconteceu. Em branco nas impressões que deram certo.
    [System.Text.Json.Serialization.JsonPropertyName("motivo")] public string Motivo { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("detalhes")]
    public List<string[]> Detalhes { get; set; } = new();

    // O que aconteceu com as cópias que saíram; em branco quando não há.
    [System.Text.Json.Serialization.JsonPropertyName("confirmacao")] public string Confirmacao { get; set; } = "";
}

/// <summary>O que aconteceu com uma cópia que saiu — vai no proximo envio,
/// identificada pelo <c>Uid</c> do registro original.</summary>
public sealed class ConfirmacaoDeImpressao
{
    [System.Text.Json.Serialization.JsonPropertyName("uid")] public string Uid { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("confirmacao")] public string Confirmacao { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("quando")] public string Quando { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("motivo")] public string Motivo { get; set; } = "";
}

/// <summary>
/// Fila das impressões que ainda não subiram para a nuvem. Se a nuvem
/// estiver fora de alcance, o registro fica na fila e vai no próximo envio.
/// </summary>
public static class RelatorioDeImpressoes
{
    /// <summary>
    /// Cap on each queue file; when an append pushes past 20000 entries, the oldest are dropped
    /// first, so with 20005 queued the first 5 are lost.
    /// </summary>
    private const int Limite = 20000;
    /// <summary>
    /// Batch size per request; a queue of 450 goes up as 200, 200 and 50, and each batch is removed
    /// only after its own request succeeds.
    /// </summary>
    private const int PorEnvio = 200;
    private static readonly object Trava = new();
    /// <summary>
    /// Allows one upload at a time across threads; it is separate from Trava so no file lock is
    /// held across a network call.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim Enviando = new(1, 1);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>A fila de registros ainda não confirmados — um processo
    /// encerrado no meio do envio deixa os últimos aqui, e o próximo envio
    /// tenta de novo.</summary>
    public static string Arquivo => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroVio", "impressoes-a-enviar.json");

    /// <summary>A fila das confirmações de cópias que ainda não chegaram ao
    /// servidor.</summary>
    public static string ArquivoDeConfirmacoes => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroVio", "confirmacoes-a-enviar.json");

    /// <summary>Guarda as confirmações de cópias; são enviadas pelo mesmo
    /// ciclo que sobe os registros.</summary>
    public static void GuardarConfirmacoes(IEnumerable<ConfirmacaoDeImpressao> novas)
    {
        // Any failure here, from a read or a write, is swallowed and the new confirmations are
        // simply not stored.
        try
        {
            lock (Trava)
            {
                var fila = LerDe<ConfirmacaoDeImpressao>(ArquivoDeConfirmacoes);
                fila.AddRange(novas);
                // Trims from the front to keep the newest confirmations; the write happens under
                // the same lock as the read so no concurrent append is lost.
                if (fila.Count > Limite) fila.RemoveRange(0, fila.Count - Limite);
                GravarEm(ArquivoDeConfirmacoes, fila);
            }
        }
        catch { }
    }

    /// <summary>Quantas impressões estão na fila de envio.</summary>
    public static int Pendentes { get { lock (Trava) return Ler().Count; } }

    /// <summary>
    /// Appends records to the upload queue; on an I/O or serialization failure the new records are
    /// dropped silently.
    /// </summary>
    public static void Guardar(IEnumerable<RegistroDeImpressao> novos)
    {
        try
        {
            lock (Trava)
            {
                var fila = Ler();
                fila.AddRange(novos);
                if (fila.Count > Limite) fila.RemoveRange(0, fila.Count - Limite);
                Gravar(fila);
            }
        }
        catch { }
    }

    /// <summary>
    /// Manda a fila para o servidor, em pacotes, até a fila esvaziar ou o
    /// servidor falhar. Só sai da fila o que foi recebido de volta, e
    /// enquanto um envio corre os outros não passam.
    /// </summary>
    public static async System.Threading.Tasks.Task<int> EnviarAsync(
        string codigoDaMaquina, string segredo, CancellationToken ct = default)
    {
        // Without credentials nothing is sent and the queue is left untouched.
        if (string.IsNullOrWhiteSpace(codigoDaMaquina) || string.IsNullOrWhiteSpace(segredo)) return 0;

        // Sem esperar: se outro envio está em curso, sai.
        if (!await Enviando.WaitAsync(0, ct)) return 0;
        int subiram = 0;
        try
        {
            // Registros: até a fila esvaziar ou o servidor falhar.
            while (true)
            {
                List<RegistroDeImpressao> pacote;
                // The batch is copied under the lock, but the request runs outside it, so Guardar
                // can append while a batch is in flight.
                lock (Trava) pacote = Ler().Take(PorEnvio).ToList();
                if (pacote.Count == 0) break;
                try
                {
                    await LicenseClient.PostAsync("impressoes",
                        new { codigo = codigoDaMaquina, segredo, impressoes = pacote }, ct);
                }
                catch (LicenseApiException) { break; }

                // O servidor respondendo sem erro é recebimento confirmado: cada
                // registro do pacote permanece na fila até voltar assim.
                var foram = pacote.Select(r => r.Uid).ToHashSet();
                lock (Trava)
                {
                    var fila = Ler();
                    // Removal is by Uid, not by position, because records may have been appended
                    // or trimmed while the request ran.
                    fila.RemoveAll(r => foram.Contains(r.Uid));
                    Gravar(fila);
                }
                subiram += pacote.Count;
            }

            // Confirmações de cópias, no mesmo formato. Enquanto houver
            // registros na fila, espera a rodada deles: nenhuma confirmação
            // pode chegar antes do registro da cópia.
            bool registrosEmDia;
            // Confirmations go only when the record queue is fully empty, so a record failure
            // above also delays every confirmation.
            lock (Trava) registrosEmDia = Ler().Count == 0;
            while (registrosEmDia)
            {
                List<ConfirmacaoDeImpressao> pacote;
                lock (Trava)
                    pacote = LerDe<ConfirmacaoDeImpressao>(ArquivoDeConfirmacoes).Take(PorEnvio).ToList();
                if (pacote.Count == 0) break;
                try
                {
                    await LicenseClient.PostAsync("impressoes",
                        new { codigo = codigoDaMaquina, segredo, acao = "confirmar", confirmacoes = pacote }, ct);
                }
                catch (LicenseApiException) { break; }
                // The key is Uid plus outcome, so two different outcomes for the same Uid are
                // separate entries; an exact duplicate sent in one batch is removed along with it.
                var foram = pacote.Select(c => c.Uid + "|" + c.Confirmacao).ToHashSet();
                lock (Trava)
                {
                    var fila = LerDe<ConfirmacaoDeImpressao>(ArquivoDeConfirmacoes);
                    fila.RemoveAll(c => foram.Contains(c.Uid + "|" + c.Confirmacao));
                    GravarEm(ArquivoDeConfirmacoes, fila);
                }
            }
        }
        catch { }
        finally { Enviando.Release(); }
        // Counts only records, never confirmations.
        return subiram;
    }

    private static List<RegistroDeImpressao> Ler() => LerDe<RegistroDeImpressao>(Arquivo);
    private static void Gravar(List<RegistroDeImpressao> lista) => GravarEm(Arquivo, lista);

    private static List<T> LerDe<T>(string caminho)
    {
        try
        {
            if (!File.Exists(caminho)) return new List<T>();
            // A file that is missing, malformed or holds a JSON null reads as an empty queue, and
            // the next write then replaces it. One that cannot be read now (locked, no access)
            // throws, so no caller writes an empty queue over the records it holds.
            return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(caminho), Json) ?? new List<T>();
        }
        catch (JsonException) { return new List<T>(); }
    }

    private static void GravarEm<T>(string caminho, List<T> lista)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // An empty list deletes the file instead of writing an empty array, so an absent file
        // means an empty queue.
        if (lista.Count == 0) { if (File.Exists(caminho)) File.Delete(caminho); return; }
        var tmp = caminho + ".tmp";
        // Written to a temporary file first and then moved over the target, so the queue file is
        // replaced whole rather than left half written.
        File.WriteAllText(tmp, JsonSerializer.Serialize(lista, Json));
        File.Move(tmp, caminho, overwrite: true);
    }
}
