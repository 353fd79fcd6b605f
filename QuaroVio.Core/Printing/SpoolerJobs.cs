/*
 * Cancels a Windows print job through winspool. It opens the named printer's queue, sends the
 * delete command for the job id and closes the handle. The outcome is a Portuguese message on
 * failure or null on success.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QuaroVio.Core.Printing;

public static class SpoolerJobs
{
    private const int JOB_CONTROL_DELETE = 5;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string? pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", EntryPoint = "SetJob", SetLastError = true)]
    private static extern bool SetJob(nint hPrinter, int jobId, int level, nint pJob, int command);

    /// <summary>
    /// Null means the job was deleted or there was nothing to do. A job id of 0 or less returns
    /// null without opening the queue, and two specific error codes after SetJob are also treated
    /// as done.
    /// </summary>
    public static string? Cancelar(string printerName, int jobId)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return "Impressora não informada.";
        if (jobId <= 0) return null;

        IntPtr queue = IntPtr.Zero;
        try
        {
            if (!OpenPrinter(printerName, out queue, IntPtr.Zero) || queue == IntPtr.Zero)
                return $"Não foi possível abrir a fila de '{printerName}' ({UltimoErro()}).";

            // Level 0 with no job structure makes SetJob apply only the command.
            if (SetJob(queue, jobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE))
                return null;

            var codigo = Marshal.GetLastWin32Error();
            if (codigo == 87 || codigo == 1168)
                return null;
            if (codigo == 5)
                return $"O Windows não deixou apagar o trabalho em '{printerName}': a fila pede permissão de administrador.";
            return $"Não foi possível apagar o trabalho em '{printerName}' ({new Win32Exception(codigo).Message}).";
        }
        catch (Exception ex)
        {
            return "Erro ao falar com a fila de impressão: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, once a handle was
            // obtained.
            if (queue != IntPtr.Zero) ClosePrinter(queue);
        }
    }

    private static string UltimoErro() => new Win32Exception(Marshal.GetLastWin32Error()).Message;
}
