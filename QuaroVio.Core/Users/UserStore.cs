using System;
using System.IO;
using System.Text.Json;
using QuaroVio.Core.Persistence;

namespace QuaroVio.Core.Users
{
    /// <summary>
    /// Onde e como os usuários de desktop são guardados neste computador.
    ///
    /// O arquivo mora em <c>%APPDATA%\QuaroVio\usuarios.dat</c>. Está escondido (DPAPI) porque contém o
    /// checksum da senha de cada usuário: se fosse em texto, qualquer pessoa com acesso ao disco leria as senhas.
    /// </summary>
    public static class UserStore
    {
        // A finalidade amarra o cofre do Windows a este uso: esse gravado para outra finalidade não abre aqui.
        private const string Finalidade = "QuaroVio.Usuarios.v1";

        /// <summary>
        /// Null properties are left out of the JSON, so optional fields are absent from the file
        /// instead of written as null.
        /// </summary>
        private static readonly JsonSerializerOptions Opcoes = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroVio", "usuarios.dat");

        /// <summary>Le o conjunto; null se nenhum foi criado ainda ou se nao pode ser lido neste usuario do Windows.</summary>
        public static UserSet? Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // The bytes open only for the same Windows user and the same purpose string; any
                // other combination throws and is reported as null below.
                var bytes = SegredoDoWindows.Abrir(File.ReadAllBytes(FilePath), Finalidade);
                return JsonSerializer.Deserialize<UserSet>(bytes, Opcoes);
            }
            catch
            {
                return null; // arquivo corrompido ou de outro usuario do Windows
            }
        }

        public static void Save(UserSet conjunto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

            var protegido = SegredoDoWindows.Proteger(JsonSerializer.SerializeToUtf8Bytes(conjunto, Opcoes), Finalidade);
            var temporario = FilePath + ".tmp";
            File.WriteAllBytes(temporario, protegido);
            // Writing to a temporary file and then moving it over the real one means an
            // interrupted save leaves either the old file or the new one, never a half-written
            // file.
            File.Move(temporario, FilePath, overwrite: true);
        }

        public static void Delete()
        {
            // A missing file or a failed delete is ignored; deleting is best effort.
            try { File.Delete(FilePath); } catch { }
        }
    }
}
