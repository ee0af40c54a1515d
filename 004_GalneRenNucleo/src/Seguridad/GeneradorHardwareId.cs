/*
 * Builds a machine identifier and a descriptive hardware profile on Windows from the firmware
 * SMBIOS table and the registry. ObtenerHardwareId hashes the SMBIOS UUID, a board signature and a
 * CPU signature, and caches the result for the life of the process. The readable description
 * methods feed ObtenerFichaHardware and never affect the ID. Every reader catches its own errors
 * and returns a fixed fallback string, so on other platforms, or when a source is missing, the ID
 * is still produced, but from constant parts.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Seguridad;

public static class GeneradorHardwareId
{
    /// <summary>
    /// Filled on the first call to ObtenerHardwareId. Later calls return it even if the hardware
    /// changes during the run.
    /// </summary>
    private static string? _hardwareIdEnMemoria;
    private const uint RSMB_SIGNATURE = 0x52534D42; // 'RSMB'

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint FirmwareTableProviderSignature, uint FirmwareTableID, byte[]? pFirmwareTableBuffer, uint BufferSize);

    /// <summary>
    /// Collects the ID, machine and Windows user names, OS text, readable CPU and board
    /// descriptions, the SMBIOS UUID and the current UTC time into one profile object.
    /// </summary>
    public static FichaHardwareTerminalDto ObtenerFichaHardware()
    {
        return new FichaHardwareTerminalDto
        {
            HardwareId = ObtenerHardwareId(),
            NombreEquipo = Environment.MachineName,
            UsuarioWindows = Environment.UserName,
            SistemaOperativo = RuntimeInformation.OSDescription,
            Procesador = ObtenerProcesadorLegible(),
            PlacaMadre = ObtenerPlacaMadreLegible(),
            SmbiosUuid = ObtenerUuidSmbios(),
            RegistradoEnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Genera un identificador determinístico de hardware único (SHA256).
    /// Sigue la nomenclatura granular legible solicitada, unificada y cacheada en memoria.
    /// </summary>
    public static string ObtenerHardwareId()
    {
        if (!string.IsNullOrEmpty(_hardwareIdEnMemoria))
        {
            return _hardwareIdEnMemoria;
        }

        var smbiosUuid = ObtenerUuidSmbios();
        var motherboard = ObtenerHuellaMotherboard();
        var processor = ObtenerHuellaProcesador();

        // Componer huella digital cruzada
        var composite = $"{smbiosUuid}|{motherboard}|{processor}".ToUpperInvariant();

        // ToHexString gives 64 uppercase hex characters for the 32-byte SHA-256 digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(composite)));

        // Only the first 16 hex characters are kept, in four groups of four. A hash starting
        // A1B2C3D4E5F60718 gives "A1B2-C3D4-E5F6-0718".
        _hardwareIdEnMemoria = $"{hash[..4]}-{hash.Substring(4, 4)}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}";
        return _hardwareIdEnMemoria;
    }

    /// <summary>
    /// Extrae la descripción legible de la placa madre leyendo claves de Windows y BIOS en lectura de solo lectura.
    /// </summary>
    public static string ObtenerPlacaMadreLegible()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                if (key != null)
                {
                    // Missing values become "Desconocido" rather than null, so they still appear
                    // in the joined text.
                    var baseBoardProduct = key.GetValue("BaseBoardProduct")?.ToString()?.Trim() ?? "Desconocido";
                    var baseBoardManufacturer = key.GetValue("BaseBoardManufacturer")?.ToString()?.Trim() ?? "Desconocido";
                    var systemProduct = key.GetValue("SystemProductName")?.ToString()?.Trim() ?? "Desconocido";

                    // Distinct removes repeats, so three missing values collapse to a single
                    // "Desconocido". Product "X" and board "Y" with no manufacturer give "X / Y /
                    // Desconocido".
                    var parts = new[] { systemProduct, baseBoardProduct, baseBoardManufacturer }
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct();
                    var combined = string.Join(" / ", parts);
                    if (!string.IsNullOrWhiteSpace(combined))
                        return combined;
                }
            }
            catch { }
        }
        // Reached when the platform is not Windows, the key is absent, all values are empty after
        // trimming, or reading throws.
        return "Placa Madre / Chipset Genérico (GalneRen Host)";
    }

    /// <summary>
    /// Extrae la descripción legible del procesador y núcleos de Windows.
    /// </summary>
    public static string ObtenerProcesadorLegible()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                if (key != null)
                {
                    var nombreCpu = key.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "Desconocido";
                    // A name that trims to empty falls through to the generic text below. Both
                    // paths append the logical processor count.
                    if (!string.IsNullOrWhiteSpace(nombreCpu))
                        return $"{nombreCpu} ({Environment.ProcessorCount} Núcleos Lógicos)";
                }
            }
            catch { }
        }
        return $"Procesador Multicore Windows ({Environment.ProcessorCount} Núcleos Lógicos)";
    }

    private static string ObtenerUuidSmbios()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The first call with a null buffer only returns the size needed. The second call
                // fills a buffer of that size.
                uint size = GetSystemFirmwareTable(RSMB_SIGNATURE, 0, null, 0);
                if (size > 0)
                {
                    byte[] buffer = new byte[size];
                    if (GetSystemFirmwareTable(RSMB_SIGNATURE, 0, buffer, size) > 0)
                    {
                        // Scanning starts at byte 8, after the header that precedes the structure
                        // table. Each structure starts with a type byte and a length byte covering
                        // its formatted part.
                        for (int i = 8; i + 4 < buffer.Length; i += 2)
                        {
                            byte type = buffer[i];
                            byte length = buffer[i + 1];

                            // Type 1 is the SMBIOS system information structure. The UUID is read
                            // only when the structure is long enough and lies fully inside the
                            // buffer.
                            if (type == 1 && length >= 0x18 && i + 0x18 <= buffer.Length)
                            {
                                byte[] uuidBytes = new byte[16];
                                Array.Copy(buffer, i + 8, uuidBytes, 0, 16);
                                // The 16 bytes at offset 8 of the structure are the UUID. Guid's
                                // byte-array constructor reads its first three groups in
                                // little-endian order.
                                var guid = new Guid(uuidBytes);
                                string sVal = guid.ToString().ToUpperInvariant();
                                // The all-zero and all-F UUIDs are placeholder values. They are
                                // skipped and the scan moves on to later structures.
                                if (sVal != "00000000-0000-0000-0000-000000000000" && sVal != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                                {
                                    return sVal;
                                }
                            }
                            // Jumps past the formatted part, then walks the string set up to its
                            // double-null terminator. The loop's i += 2 then steps over the two
                            // nulls to reach the next structure's type byte.
                            i += length;
                            while (i + 1 < buffer.Length && !(buffer[i] == 0 && buffer[i + 1] == 0)) i++;
                        }
                    }
                }
            }
            catch { }
        }
        // A fixed fallback, so every machine without a readable UUID contributes the same value to
        // the hash.
        return "UUID-SMBIOS-VIRTUAL-GALNEREN";
    }

    private static string ObtenerHuellaMotherboard()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                if (key != null)
                {
                    string p1 = key.GetValue("BaseBoardProduct")?.ToString()?.Trim() ?? "NA";
                    string p2 = key.GetValue("BaseBoardManufacturer")?.ToString()?.Trim() ?? "NA";
                    string p3 = key.GetValue("BaseBoardSerialNumber")?.ToString()?.Trim() ?? "NA";
                    string p4 = key.GetValue("SystemProductName")?.ToString()?.Trim() ?? "NA";
                    string p5 = key.GetValue("BIOSVendor")?.ToString()?.Trim() ?? "NA";

                    // The board serial is included, so boards of the same model still differ.
                    // Missing values become "NA", which keeps the field positions stable.
                    string deepBoardSignature = $"{p1}|{p2}|{p5}|{p4}|{p3}";
                    // Because missing values become "NA", this check only fails when every value
                    // is an empty string.
                    if (!string.IsNullOrWhiteSpace(deepBoardSignature.Replace("|", "")))
                    {
                        return deepBoardSignature;
                    }
                }
            }
            catch { }
        }
        // Fixed fallback. The ID then depends only on the UUID and CPU parts.
        return "BOARD-HOST-VIRTUAL-ID";
    }

    private static string ObtenerHuellaProcesador()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                if (key != null)
                {
                    string pName = key.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "NA";
                    string pIdent = key.GetValue("Identifier")?.ToString()?.Trim() ?? "NA";
                    string pVendor = key.GetValue("VendorIdentifier")?.ToString()?.Trim() ?? "NA";
                    // The logical processor count is part of the signature, so changing it, for
                    // example in a virtual machine, changes the hardware ID.
                    return $"{pVendor}|{pName}|{pIdent}|{Environment.ProcessorCount}";
                }
            }
            catch { }
        }
        // The fallback for platforms other than Windows, e.g. "8-True" for eight logical
        // processors on a 64-bit OS.
        return $"{Environment.ProcessorCount}-{Environment.Is64BitOperatingSystem}";
    }
}
