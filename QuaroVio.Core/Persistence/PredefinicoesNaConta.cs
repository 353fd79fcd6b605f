using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuaroVio.Core.Licensing;
using QuaroVio.Core.Models;

namespace QuaroVio.Core.Persistence
{
    /// <summary>A lista das predefinições do cliente guardada na conta da licença, para que todas as
    /// estações com a mesma licença imprimam com a mesma lista.
    ///
    /// Tolerância: sem código e segredo ou sem rede, a conta simplesmente não participa e o programa
    /// segue com o que tem.</summary>
    public static class PredefinicoesNaConta
    {
        /// <summary>Traz a lista da conta quando elas divergem.
        ///
        /// Três situações, que não são a mesma:
        ///   1) conta sem lista — o que tem aqui sobe para a conta.
        ///   2) a primeira passagem desta estação com a conta — a lista da conta é adotada, e os cadastros
        ///      daqui que não vieram de fábrica são somados a ela e sobem no mesmo passo.
        ///   3) predefinições já na conta — só compara o carimbo; se mudou, adota a lista da conta.
        ///
        /// Com um envio pendente, só reenvia.</summary>
        public static async Task<bool> SincronizarAsync(AppSettings s, string codigo, string segredo)
        {
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(segredo)) return false;
            // While an upload is pending, the local list is newer than the account's, so reading
            // the account first would throw away the unsent edits.
            if (s.PredefinicoesPendentes && s.PredefinicoesNaConta) { await EnviarAsync(s, codigo, segredo); return false; }

            Resposta r;
            try { r = await LicenseClient.PostAsync<Resposta>("predefinicoes", new { codigo, segredo, acao = "ler" }); }
            catch (LicenseApiException) { return false; }

            // An empty or absent payload is treated as "no list in the account"; unparseable data
            // becomes an empty list.
            var daConta = r.Existe && !string.IsNullOrWhiteSpace(r.Dados)
                ? SettingsStore.Ler<List<PrintProfile>>(r.Dados) ?? new List<PrintProfile>()
                : null;

            if (!s.PredefinicoesNaConta)
            {
                /* Conta sem lista: o que está aqui é o que a estação sabe. Sobe, e a partir daqui as duas
                   andam juntas. */
                if (daConta is null)
                {
                    s.PredefinicoesNaConta = true;
                    Gravar(s);
                    await EnviarAsync(s, codigo, segredo);
                    return false;
                }

                // The account list is the base, and local entries are added only when no entry
                // with the same name (trimmed, case-insensitive) already exists.
                var juntas = daConta;
                int antes = juntas.Count;
                // Factory entries left as they came are not merged, so a new station does not push
                // the defaults into an account that removed them.
                foreach (var p in s.Profiles.Where(p => !DeFabrica(p)))
                    if (!juntas.Any(x => Igual(x.Name, p.Name))) juntas.Add(p);

                /* Junta os cadastros daqui à lista da conta, adota e grava. */
                var mudouAqui = !MesmaLista(s.Profiles, juntas);
                s.Profiles = juntas;
                s.PredefinicoesNaConta = true;
                // Keeping the account stamp means the next sync sees no change unless another
                // station writes.
                s.PredefinicoesCarimbo = r.Carimbo ?? "";
                Gravar(s);

                /* Sobe o que foi somado à lista da conta. */
                if (juntas.Count > antes) await EnviarAsync(s, codigo, segredo);
                return mudouAqui;
            }

            // The account lost its list after this station had joined: the local list goes back
            // up.
            if (daConta is null) { await EnviarAsync(s, codigo, segredo); return false; }
            /* Qualquer diferença no carimbo traz a lista inteira da conta. */
            if (string.Equals(r.Carimbo ?? "", s.PredefinicoesCarimbo, System.StringComparison.Ordinal)) return false;

            // The return value reports whether the visible list changed, not merely whether the
            // stamp moved.
            var mudou = !MesmaLista(s.Profiles, daConta);
            s.Profiles = daConta;
            s.PredefinicoesCarimbo = r.Carimbo ?? "";
            Gravar(s);
            return mudou;
        }

        /// <summary>Envia a lista daqui para a conta. Chamado depois de cada cadastro.
        ///
        /// <para>Sem código e segredo não há com quem falar: o envio fica marcado como pendente — uma
        /// chamada perdida não pode virar cadastro perdido para sempre.</para>
        ///
        /// <para>Rede fora ou erro do servidor também deixam o envio pendente.</para></summary>
        /// <returns>true só quando a conta recebeu a lista.</returns>
        public static async Task<bool> EnviarAsync(AppSettings s, string codigo, string segredo)
        {
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(segredo))
            {
                // The pending flag is saved to disk so the next sync resends instead of reading
                // over the unsent list.
                s.PredefinicoesPendentes = true;
                Gravar(s);
                return false;
            }

            try
            {
                var resposta = await LicenseClient.PostAsync<Resposta>("predefinicoes",
                    new { codigo, segredo, acao = "gravar", dados = SettingsStore.Serializar(s.Profiles) });

                // The stamp of this write is kept so the following sync does not pull back the
                // list just sent.
                s.PredefinicoesCarimbo = resposta.Carimbo ?? "";
                s.PredefinicoesPendentes = false;
                /* Gravada a lista na conta, daqui em diante um cadastro em outra máquina chega até aqui, e
                   mudanças aqui chegam até lá. */
                s.PredefinicoesNaConta = true;
                Gravar(s);
                return true;
            }
            catch (LicenseApiException)
            {
                s.PredefinicoesPendentes = true;
                Gravar(s);
                return false;
            }
        }

        /// <summary>Comparação do nome que serve de chave: sem diferença de caixa nem de espaço nas pontas.</summary>
        private static bool Igual(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), System.StringComparison.CurrentCultureIgnoreCase);

        /// <summary>Da fábrica = igual ao que <see cref="AppSettings.CreateDefault"/> prepara.
        ///
        /// <para>Comparando pelo que sai no JSON inteiro: um cadastro com qualquer campo diferente já é
        /// cadastro.</para></summary>
        private static bool DeFabrica(PrintProfile p)
        {
            // The defaults are rebuilt on every call, so a profile is "factory" only if it still
            // serializes identically to the current defaults.
            var fabricas = AppSettings.CreateDefault().Profiles;
            var mesma = fabricas.FirstOrDefault(x => Igual(x.Name, p.Name));
            return mesma is not null &&
                SettingsStore.Serializar(mesma) == SettingsStore.Serializar(p);
        }

        private static bool MesmaLista(List<PrintProfile> a, List<PrintProfile> b) =>
            SettingsStore.Serializar(a) == SettingsStore.Serializar(b);

        /// <summary>
        /// Saving errors are swallowed so a sync never fails over the local file; in-memory state
        /// stays updated either way.
        /// </summary>
        private static void Gravar(AppSettings s) { try { SettingsStore.Save(s); } catch { } }

        /// <summary>A resposta do servidor, em snake_case.</summary>
        private sealed class Resposta
        {
            [JsonPropertyName("existe")] public bool Existe { get; set; }
            [JsonPropertyName("dados")] public string? Dados { get; set; }
            [JsonPropertyName("carimbo")] public string? Carimbo { get; set; }
        }
    }
}
