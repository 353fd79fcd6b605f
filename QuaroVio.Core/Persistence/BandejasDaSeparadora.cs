using System.Linq;
using System.Threading.Tasks;

namespace QuaroVio.Core.Persistence
{
    /// <summary>
    /// As bandejas da separadora de um modelo de impressora: o modelo, a separação e os arquivos
    /// de cada passada.
    /// </summary>
    public sealed class BandejasDaSeparadora
    {
        /// <summary>O modelo de impressora.</summary>
        public string Impressora { get; set; } = "";

        /// <summary>Qual das separadoras internas da impressora (ex.: <c>SET1</c>).</summary>
        public string Separacao { get; set; } = "";

        /// <summary>Os arquivos, um para cada passada, na ordem da pilha.</summary>
        public System.Collections.Generic.List<string> Arquivos { get; set; } = new();
    }

    /// <summary>Os perfis de cor guardados na conta da licença e, com isso, o mesmo conjunto de perfis em
    /// todas as máquinas instaladas.
    ///
    /// <para>Por que existe</para>: sem o perfil de cor na mão de todo mundo, duas máquinas com a mesma
    /// licença imprimem a mesma prova de modo diferente.
    ///
    /// <para>Tolerância</para>: rede fora nunca derruba o app — o arquivo local continua valendo, exatamente
    /// como em <see cref="PredefinicoesNaConta"/>.
    /// </summary>
    public static class PerfisNaConta
    {
        /// <summary>
        /// Manda um perfil desta máquina para a conta, sem esperar o próximo
        /// <see cref="SincronizarAsync"/>.
        ///
        /// <para>Tolerância</para>: sem código, sem segredo ou arquivo sumido — nada disso
        /// derruba o app. O perfil guardado nesta máquina continua valendo aqui.
        /// </summary>
        public static async Task<bool> EnviarAsync(string nome, string codigo, string segredo)
        {
            // Without an account code and secret there is no one to send to; false also covers a
            // missing local file and any network or read failure below.
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(segredo)) return false;

            // Only the file name of the argument is kept, so a name carrying folders still
            // resolves inside the program's profile folder.
            var caminho = System.IO.Path.Combine(Printing.PerfisDeCor.PastaDoPrograma, System.IO.Path.GetFileName(nome));
            if (!System.IO.File.Exists(caminho)) return false;

            try
            {
                var dados = await System.IO.File.ReadAllBytesAsync(caminho);
                // The file travels as Base64 inside the JSON body; the reply is deserialized as an
                // Item but only a non-failing call matters here.
                await Licensing.LicenseClient.PostAsync<Item>("perfis",
                    new { codigo, segredo, acao = "enviar",
                          nome = System.IO.Path.GetFileName(caminho), dados = System.Convert.ToBase64String(dados) });
                return true;
            }
            catch (Licensing.LicenseApiException) { return false; }
            catch (System.IO.IOException) { return false; }
            catch (System.UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Compara a pasta de perfis desta máquina com os da conta, nos dois sentidos, e completa o que
        /// falta dos dois lados.
        ///
        /// <para>Critério</para>: um perfil da conta é baixado quando não existe aqui ou quando o
        /// <b>sha1</b> do arquivo local difere do que a conta guarda. O que existe aqui e a conta não
        /// conhece sobe.
        ///
        /// <para>Tolerância</para>: rede fora ou arquivo ilegível não derruba o app. Volta <c>true</c> só
        /// quando algo chegou de verdade, para o chamador remontar a lista de perfis.
        /// </summary>
        public static async Task<bool> SincronizarAsync(string codigo, string segredo)
        {
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(segredo)) return false;

            Lista conta;
            // If the account cannot be listed nothing is compared or uploaded, and the call
            // reports that nothing arrived.
            try { conta = await Licensing.LicenseClient.PostAsync<Lista>("perfis", new { codigo, segredo, acao = "listar" }); }
            catch (Licensing.LicenseApiException) { return false; }
            // A reply without a list counts as an empty account, so every local profile goes up in
            // the upload pass below.
            var daConta = conta.Perfis ?? new System.Collections.Generic.List<Item>();

            // Local hashes are keyed case-insensitively, so "A.icc" and "a.icc" are the same
            // profile on both sides.
            var daqui = Locais();

            bool chegou = false;
            foreach (var remoto in daConta)
            {
                // The server name is reduced to a file name before use, so a remote entry cannot
                // write outside the profile folder; entries left empty are skipped.
                var nome = System.IO.Path.GetFileName(remoto.Nome ?? "");
                if (nome.Length == 0) continue;
                // Hashes are lowercase hex here and compared ignoring case, so a server sending
                // uppercase still matches.
                if (daqui.TryGetValue(nome, out var sha) && string.Equals(sha, remoto.Sha1, System.StringComparison.OrdinalIgnoreCase))
                    continue;   // mesmo arquivo dos dois lados — nada a fazer

                try
                {
                    var arquivo = await Licensing.LicenseClient.PostAsync<Arquivo>("perfis",
                        new { codigo, segredo, acao = "baixar", nome });

                    // A malformed Base64 payload throws FormatException, which is caught below and
                    // skips only this profile.
                    var bytes = System.Convert.FromBase64String(arquivo.Dados);

                    // Confere a soma do que veio do servidor antes de gravar.
                    if (!string.Equals(Sha1(bytes), arquivo.Sha1, System.StringComparison.OrdinalIgnoreCase)) continue;

                    System.IO.Directory.CreateDirectory(Printing.PerfisDeCor.PastaDoPrograma);
                    var destino = System.IO.Path.Combine(Printing.PerfisDeCor.PastaDoPrograma, nome);
                    // Writing to a side file and then moving it over the target means a failed
                    // download never leaves a half-written profile under the real name.
                    var tmp = destino + ".baixando";
                    await System.IO.File.WriteAllBytesAsync(tmp, bytes);
                    System.IO.File.Move(tmp, destino, overwrite: true);
                    chegou = true;
                }
                catch (Licensing.LicenseApiException) { /* uma falha de rede não aborta o resto da lista */ }
                catch (System.IO.IOException) { }
                catch (System.UnauthorizedAccessException) { }
                catch (System.FormatException) { }
            }

            // O que existe aqui e a conta não conhece, sobe daqui.
            var nomesDaConta = new System.Collections.Generic.HashSet<string>(
                daConta.Select(r => r.Nome ?? ""), System.StringComparer.OrdinalIgnoreCase);
            // ToList freezes the names before uploading; upload failures are ignored and do not
            // change the return value.
            foreach (var nome in daqui.Keys.Where(n => !nomesDaConta.Contains(n)).ToList())
                await EnviarAsync(nome, codigo, segredo);

            // True only when at least one profile was written here, so uploads alone never trigger
            // a rebuild of the list.
            return chegou;
        }

        /// <summary>Só <c>.icc</c> e <c>.icm</c>, só o que vale como perfil. Arquivo solto não é perfil e
        /// não tem o que fazer na conta.</summary>
        static System.Collections.Generic.Dictionary<string, string> Locais()
        {
            var hashes = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing folder means no local profiles, not an error.
                if (!System.IO.Directory.Exists(Printing.PerfisDeCor.PastaDoPrograma)) return hashes;
                foreach (var f in System.IO.Directory.EnumerateFiles(Printing.PerfisDeCor.PastaDoPrograma))
                {
                    var ext = System.IO.Path.GetExtension(f);
                    if (!ext.Equals(".icc", System.StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".icm", System.StringComparison.OrdinalIgnoreCase)) continue;
                    // An unreadable file is left out of the dictionary, so it is neither uploaded
                    // nor protected from being overwritten by the account's copy.
                    try { hashes[System.IO.Path.GetFileName(f)] = Sha1(System.IO.File.ReadAllBytes(f)); }
                    catch { }
                }
            }
            catch { }
            return hashes;
        }

        /// <summary>
        /// Lowercase hex, e.g. 40 characters for a SHA-1 digest, matching the comparisons above.
        /// </summary>
        static string Sha1(byte[] bytes) =>
            System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes)).ToLowerInvariant();

        /// <summary>O servidor responde em snake_case: sem <c>[JsonPropertyName]</c> o <c>sha1</c> do JSON
        /// não se liga a este campo e a comparação por sha1 daria todos os perfis como diferentes.</summary>
        private sealed class Item
        {
            [System.Text.Json.Serialization.JsonPropertyName("nome")] public string Nome { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("sha1")] public string Sha1 { get; set; } = "";
        }
        private sealed class Lista
        {
            [System.Text.Json.Serialization.JsonPropertyName("perfis")] public System.Collections.Generic.List<Item>? Perfis { get; set; }
        }
        private sealed class Arquivo
        {
            [System.Text.Json.Serialization.JsonPropertyName("nome")] public string Nome { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("sha1")] public string Sha1 { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("dados")] public string Dados { get; set; } = "";
        }
    }
}
