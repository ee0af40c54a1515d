using System.Runtime.InteropServices;

namespace GalneRen.Perifericos.Impresora;

/// <summary>
/// Impresión RAW a través del spooler de Windows (winspool.drv) y consultas de impresoras
/// instaladas. Fuera de Windows cada método responde como si la impresora no existiera
/// (false / null) en lugar de lanzar.
/// </summary>
public static class EmisorRawWindows
{
    /// <summary>Fragmentos de nombre de impresoras virtuales o de documentos, que no mueven papel ni cajón.</summary>
    private static readonly string[] MarcadoresVirtuales =
    {
        "PDF", "XPS", "OneNote", "Fax", "Document Writer", "Print to", "Send To"
    };

    /// <summary>Envía los bytes como un trabajo RAW a la cola de la impresora indicada.</summary>
    public static bool EnviarBytesAImpresora(string impresora, byte[] datos, string nombreDocumento)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(impresora) || datos == null || datos.Length == 0)
        {
            return false;
        }

        IntPtr hImpresora = IntPtr.Zero;
        IntPtr pBytes = IntPtr.Zero;
        try
        {
            if (!OpenPrinter(impresora.Trim(), out hImpresora, IntPtr.Zero))
            {
                return false;
            }

            var documento = new DOCINFOW
            {
                pDocName = string.IsNullOrWhiteSpace(nombreDocumento) ? "GalneRen" : nombreDocumento,
                pOutputFile = null,
                pDataType = "RAW"
            };

            if (StartDocPrinter(hImpresora, 1, documento) == 0)
            {
                return false;
            }

            bool escrito = false;
            try
            {
                if (StartPagePrinter(hImpresora))
                {
                    pBytes = Marshal.AllocCoTaskMem(datos.Length);
                    Marshal.Copy(datos, 0, pBytes, datos.Length);
                    escrito = WritePrinter(hImpresora, pBytes, datos.Length, out int enviados) && enviados == datos.Length;
                    EndPagePrinter(hImpresora);
                }
            }
            finally
            {
                EndDocPrinter(hImpresora);
            }
            return escrito;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (pBytes != IntPtr.Zero) Marshal.FreeCoTaskMem(pBytes);
            if (hImpresora != IntPtr.Zero) ClosePrinter(hImpresora);
        }
    }

    /// <summary>True para impresoras virtuales o de documentos (PDF, XPS, OneNote, fax…).</summary>
    public static bool EsImpresoraVirtualODocumento(string impresora)
    {
        if (string.IsNullOrWhiteSpace(impresora)) return false;
        return MarcadoresVirtuales.Any(m => impresora.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True si la cola de impresión existe en este equipo (se puede abrir).</summary>
    public static bool EstaImpresoraInstalada(string impresora)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(impresora)) return false;

        try
        {
            if (!OpenPrinter(impresora.Trim(), out var hImpresora, IntPtr.Zero)) return false;
            ClosePrinter(hImpresora);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Puerto de la impresora según el spooler (p. ej. "LPT1:", "USB001", "IP_192.168.1.50"), o null
    /// si no se puede consultar.
    /// </summary>
    public static string? ObtenerPuertoImpresora(string impresora)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(impresora)) return null;

        IntPtr hImpresora = IntPtr.Zero;
        IntPtr buffer = IntPtr.Zero;
        try
        {
            if (!OpenPrinter(impresora.Trim(), out hImpresora, IntPtr.Zero)) return null;

            // PRINTER_INFO_5: pPrinterName, pPortName, Attributes, DeviceNotSelectedTimeout, TransmissionRetryTimeout.
            GetPrinter(hImpresora, 5, IntPtr.Zero, 0, out int necesario);
            if (necesario <= 0) return null;

            buffer = Marshal.AllocHGlobal(necesario);
            if (!GetPrinter(hImpresora, 5, buffer, necesario, out _)) return null;

            var pPuerto = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            return pPuerto == IntPtr.Zero ? null : Marshal.PtrToStringUni(pPuerto);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            if (hImpresora != IntPtr.Zero) ClosePrinter(hImpresora);
        }
    }

    /// <summary>
    /// Escribe los bytes directo al puerto paralelo (p. ej. "LPT1:" → \\.\LPT1), sin pasar por el
    /// spooler.
    /// </summary>
    public static bool EnviarBytesDirectoLpt(string puerto, byte[] datos)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(puerto) || datos == null) return false;

        try
        {
            var dispositivo = @"\\.\" + puerto.Trim().TrimEnd(':');
            using var flujo = new FileStream(dispositivo, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            flujo.Write(datos, 0, datos.Length);
            flujo.Flush();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ── winspool.drv ──

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName = string.Empty;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOW pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);
}
