/*
 * Proteger and Abrir encrypt and decrypt bytes with the Windows DPAPI for the current user,
 * passing the UTF-8 bytes of the purpose string as extra entropy, so a blob only opens with the
 * same purpose. Both go through Rodar, which copies the data and entropy into unmanaged buffers
 * with Fixar and calls CryptProtectData or CryptUnprotectData. It then copies the result into a
 * managed array and frees every buffer in finally, even when the call fails.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaroVio.Core.Persistence
{
    /// <summary>Guarda dados pela DPAPI do Windows, ligados ao usuário atual.
    ///
    /// <para>Qualquer processo desse usuário consegue abrir o que foi guardado: é obstáculo para quem
    /// vasculha a pasta, não para quem entra na conta.</para></summary>
    public static class SegredoDoWindows
    {
        /// <summary>
        /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer to the bytes.
        /// </summary>
        private struct DataBlob { public int cbData; public nint pbData; }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn, string szDataDescr, ref DataBlob pOptionalEntropy,
            nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn, nint ppszDataDescr, ref DataBlob pOptionalEntropy,
            nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint hMem);

        /// <summary>
        /// With this flag DPAPI fails instead of showing a prompt to the user.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        // Finalidade ligada ao uso: o blob de uma não serve para a outra, mesmo nas mãos do mesmo usuário.
        public static byte[] Proteger(byte[] dados, string finalidade) => Rodar(dados, Encoding.UTF8.GetBytes(finalidade), proteger: true);
        public static byte[] Abrir(byte[] dados, string finalidade) => Rodar(dados, Encoding.UTF8.GetBytes(finalidade), proteger: false);

        private static byte[] Rodar(byte[] dados, byte[] tempero, bool proteger)
        {
            var entrada = Fixar(dados);
            var sal = Fixar(tempero);
            var saida = default(DataBlob);
            try
            {
                var ok = proteger
                    ? CryptProtectData(ref entrada, "QuaroVio", ref sal, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref saida)
                    : CryptUnprotectData(ref entrada, nint.Zero, ref sal, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref saida);
                // SetLastError on the imports lets GetLastWin32Error report this call's error
                // code, raised as a Win32Exception.
                if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());

                var resultado = new byte[saida.cbData];
                Marshal.Copy(saida.pbData, resultado, 0, saida.cbData);
                return resultado;
            }
            finally
            {
                Marshal.FreeHGlobal(entrada.pbData);
                Marshal.FreeHGlobal(sal.pbData);
                // The output buffer is allocated by the system, so it is freed with LocalFree, and
                // only when the call actually filled it.
                if (saida.pbData != nint.Zero) LocalFree(saida.pbData);
            }
        }

        private static DataBlob Fixar(byte[] dados)
        {
            // An empty array still gets a one-byte allocation, so the pointer is never zero, while
            // cbData stays 0.
            var ponteiro = Marshal.AllocHGlobal(Math.Max(1, dados.Length));
            Marshal.Copy(dados, 0, ponteiro, dados.Length);
            return new DataBlob { cbData = dados.Length, pbData = ponteiro };
        }
    }
}
