/*
 * Asks the Windows spooler, through winspool's OpenPrinter and GetJob at level 1, what state one
 * job is in, and maps its status bits to an EstadoNaFila value plus a flag for deletion. GetJob is
 * called twice: first with no buffer to learn the size, then with an unmanaged buffer of that size
 * read as JOB_INFO_1. The printer handle and the buffer are released in finally blocks on every
 * path after they are obtained. Any case the code cannot read returns Desconhecido.
 */
using System.Runtime.InteropServices;

namespace QuaroVio.Core.Printing;

/// <summary>
/// Pergunta ao spooler do Windows em que estado está um trabalho, pelo número e pelo nome
/// do documento.
/// </summary>
public static class FilaDoWindows
{
    /// <summary>Devolve o estado do trabalho na fila e se ele foi apagado.</summary>
    public static (EstadoNaFila Estado, bool Apagando) Olhar(string impressora, int id, string documento)
    {
        // Ids of zero or below are never looked up.
        if (id <= 0)
        {
            return (EstadoNaFila.Desconhecido, false);
        }

        if (!OpenPrinter(impressora, out var hPrinter, IntPtr.Zero) || hPrinter == IntPtr.Zero)
        {
            return (EstadoNaFila.Desconhecido, false);
        }

        try
        {
            if (!GetJob(hPrinter, (uint)id, 1, IntPtr.Zero, 0, out var cbNeeded))
            {
                var erroSizing = Marshal.GetLastWin32Error();
                // These two errors are read as the spooler no longer holding this id, so the job
                // counts as having left.
                if (erroSizing == 87 || erroSizing == 1168)
                {
                    return (EstadoNaFila.Saiu, false);
                }
                if (erroSizing != 122 || cbNeeded == 0) // 122 = ERROR_INSUFFICIENT_BUFFER (o esperado)
                {
                    return (EstadoNaFila.Desconhecido, false);
                }
            }

            // cbNeeded is nonzero here, because the sizing branch returns when it is zero.
            var pBuffer = Marshal.AllocHGlobal((int)cbNeeded);
            try
            {
                if (!GetJob(hPrinter, (uint)id, 1, pBuffer, cbNeeded, out _))
                {
                    var erroFetch = Marshal.GetLastWin32Error();
                    // The fetch call uses the same two error codes as the sizing call to mean the
                    // job has left; any other failure is Desconhecido.
                    return (erroFetch == 87 || erroFetch == 1168 ? EstadoNaFila.Saiu : EstadoNaFila.Desconhecido, false);
                }

                var info = Marshal.PtrToStructure<JOB_INFO_1>(pBuffer);
                var nomeNoSpool = Marshal.PtrToStringUni(info.pDocument) ?? "";
                // Outro nome no mesmo número: o trabalho original já saiu e o número foi
                // reaproveitado por outro trabalho.
                if (documento.Length > 0 && nomeNoSpool.Length > 0 && !string.Equals(nomeNoSpool, documento, StringComparison.Ordinal))
                {
                    return (EstadoNaFila.Saiu, false);
                }

                var status = info.Status;
                // Deletion is tested before the printed bits, so a status with both deleting and
                // printed set, such as 0x4 | 0x80, returns Apagado.
                if ((status & (JOB_STATUS_DELETED | JOB_STATUS_DELETING)) != 0)
                {
                    return (EstadoNaFila.Apagado, true);
                }

                if ((status & (JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE)) != 0)
                {
                    return (EstadoNaFila.Saiu, false);
                }

                // Pages already printed count as printing even when the printing bit is clear.
                if ((status & JOB_STATUS_PRINTING) != 0 || info.PagesPrinted > 0)
                {
                    return (EstadoNaFila.Imprimindo, false);
                }

                // No relevant bit is set and no page has printed, so the job is still waiting.
                return (EstadoNaFila.NaFila, false);
            }
            finally
            {
                Marshal.FreeHGlobal(pBuffer);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }

    private const uint JOB_STATUS_DELETING = 0x00000004;
    private const uint JOB_STATUS_PRINTING = 0x00000010;
    private const uint JOB_STATUS_PRINTED = 0x00000080;
    private const uint JOB_STATUS_DELETED = 0x00000100;
    private const uint JOB_STATUS_COMPLETE = 0x00001000;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "GetJob", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJob(IntPtr hPrinter, uint jobId, uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public IntPtr pPrinterName;
        public IntPtr pMachineName;
        public IntPtr pUserName;
        public IntPtr pDocument;
        public IntPtr pDatatype;
        public IntPtr pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        /// <summary>
        /// These eight ushort fields take the place of the trailing SYSTEMTIME, with the same
        /// sequential layout.
        /// </summary>
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }
}
