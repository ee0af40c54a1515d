/*
 * Persists the trial-period state to one file per machine and reads it back, binding it to a
 * hardware identifier. The constructor fixes the file path and hardware id once. Guardar maps an
 * InformacionTrial onto the private EsquemaAlmacenesTrial JSON shape, stamps the hardware id and,
 * on Windows, encrypts it with DPAPI at machine scope. Cargar reverses those steps and turns an
 * undecryptable file or a hardware id mismatch into a ManipulacionDetectada state. On other
 * platforms the JSON is written and read unencrypted, and both methods report failure by returning
 * null or false instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using GalneRen.Nucleo.Dominio.Seguridad;

namespace GalneRen.Nucleo.Seguridad
{
    /// <summary>
    /// Almacén local para la gestión del periodo de prueba gratuito, que ayuda a prevenir
    /// fraudes por manipulación del reloj. Protege los datos con DPAPI y los vincula
    /// al Hardware ID de la máquina.
    /// </summary>
    public class AlmacenSeguridadTrial
    {
        /// <summary>
        /// Fixed at construction, so every Cargar and Guardar on this instance reads and writes the
        /// same file.
        /// </summary>
        private readonly string _rutaArchivoTrial;
        /// <summary>
        /// Guardar writes this value into every saved file and Cargar compares it with the stored
        /// one, so a file saved under another id loads as ManipulacionDetectada.
        /// </summary>
        private readonly string _hardwareId;

        /// <summary>
        /// Inicializa un nuevo almacén de seguridad para el trial;
        /// opcionalmente puede forzar su persistencia en una ruta personalizada (útil para tests)
        /// y forzar un Hardware ID específico (útil para tests).
        /// </summary>
        public AlmacenSeguridadTrial(string? rutaArchivoPersonalizada = null, string? hardwareId = null)
        {
            // A null, empty or whitespace-only argument falls back to the machine's generated id.
            _hardwareId = !string.IsNullOrWhiteSpace(hardwareId) ? hardwareId : GeneradorHardwareId.ObtenerHardwareId();

        if (!string.IsNullOrWhiteSpace(rutaArchivoPersonalizada))
            {
                _rutaArchivoTrial = rutaArchivoPersonalizada;
                string? directorioPersonalizado = Path.GetDirectoryName(rutaArchivoPersonalizada);
                // A bare file name has an empty directory part, so nothing is created and the file
                // resolves against the current working directory.
                if (!string.IsNullOrEmpty(directorioPersonalizado))
                {
                    Directory.CreateDirectory(directorioPersonalizado);
                }
            }
            else
            {
                string rutaBase = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // If the machine-wide data folder is unavailable, the per-user local folder is
                // used instead, so the trial file is then per-user rather than shared.
                if (string.IsNullOrWhiteSpace(rutaBase))
                {
                    rutaBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }

                string directorioGalneRen = Path.Combine(rutaBase, PruebaIncrustada.ym.e());
                // CreateDirectory does nothing when the folder already exists, so repeated
                // construction is harmless.
                Directory.CreateDirectory(directorioGalneRen);
                _rutaArchivoTrial = Path.Combine(directorioGalneRen, PruebaIncrustada.ym.ar());
            }
        }

        /// <summary>
        /// Ruta física actual del archivo de la metadata del trial local.
        /// </summary>
        public string RutaArchivo => _rutaArchivoTrial;

        /// <summary>
        /// Lee, descifra con DPAPI y valida el vínculo con el Hardware ID del estado trial local.
        /// </summary>
        public InformacionTrial? Cargar()
        {
            // A missing file returns null, the same result as an unparseable one, so this value
            // alone does not distinguish a first run from a damaged file.
            if (!File.Exists(_rutaArchivoTrial)) return null;

            try
            {
                byte[] cifrado = File.ReadAllBytes(_rutaArchivoTrial);
                byte[] claro;

                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        // LocalMachine scope lets any account on this machine decrypt the file,
                        // but data protected on a different machine fails here.
                        claro = ProtectedData.Unprotect(cifrado, null, DataProtectionScope.LocalMachine);
                    }
                    catch (Exception exDpapi)
                    {
                        System.Diagnostics.Trace.TraceWarning(PruebaIncrustada.ym.aS() + exDpapi.Message);
                        // Unlike other read errors, a file that DPAPI cannot decrypt yields a
                        // ManipulacionDetectada state rather than null.
                        return new InformacionTrial
                        {
                            Estado = EstadoPeriodoPrueba.ManipulacionDetectada,
                            MensajeInformativo = PruebaIncrustada.ym.@as()
                        };
                    }
                }
                else
                {
                    claro = cifrado;
                }

                string json = Encoding.UTF8.GetString(claro);
                var esquema = JsonSerializer.Deserialize<EsquemaAlmacenesTrial>(json);

                // Deserializing the JSON literal null gives a null schema, which is treated like a
                // missing file.
                if (esquema == null) return null;

                // VALIDAR EL VÍNCULO DEL HARDWARE ID
                if (!string.Equals(esquema.HardwareId, _hardwareId, StringComparison.OrdinalIgnoreCase))
                {
                    return new InformacionTrial
                    {
                        Estado = EstadoPeriodoPrueba.ManipulacionDetectada,
                        MensajeInformativo = PruebaIncrustada.ym.aT()
                    };
                }

                // Negative stored counts are clamped, so -3 loads as 0. The ticket ceiling is
                // always set to 500, whatever value the file holds.
                return new InformacionTrial
                {
                    Estado = esquema.Estado,
                    FechaInicioUtc = esquema.FechaInicioUtc,
                    FechaExpiracionUtc = esquema.FechaExpiracionUtc,
                    UltimaFechaVistaUtc = esquema.UltimaFechaVistaUtc,
                    TicketsEmitidos = Math.Max(0, esquema.TicketsEmitidos),
                    MaximoTicketsPermitidos = 500,
                    MensajeInformativo = esquema.MensajeInformativo
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(PruebaIncrustada.ym.at() + ex.Message);
                return null; // En caso de error o corrupción, devolver nulo
            }
        }

        /// <summary>
        /// Cifra la metadata del periodo de prueba y la guarda protegida por la cuenta de la máquina.
        /// </summary>
        public bool Guardar(InformacionTrial info)
        {
            try
            {
                // File.WriteAllBytes fails on a read-only file, so the attribute is cleared first.
                // An exception here is caught below and returns false.
                if (File.Exists(_rutaArchivoTrial))
                {
                    var fileInfo = new FileInfo(_rutaArchivoTrial);
                    if (fileInfo.IsReadOnly)
                    {
                        fileInfo.IsReadOnly = false;
                    }
                }

                // The hardware id comes from this instance rather than from info, which is what
                // lets the next Cargar pass its id check.
                var esquema = new EsquemaAlmacenesTrial
                {
                    HardwareId = _hardwareId,
                    Estado = info.Estado,
                    FechaInicioUtc = info.FechaInicioUtc,
                    FechaExpiracionUtc = info.FechaExpiracionUtc,
                    UltimaFechaVistaUtc = info.UltimaFechaVistaUtc,
                    TicketsEmitidos = info.TicketsEmitidos,
                    MaximoTicketsPermitidos = 500,
                    MensajeInformativo = info.MensajeInformativo
                };

                string json = JsonSerializer.Serialize(esquema);
                byte[] claroBytes = Encoding.UTF8.GetBytes(json);
                byte[] cifradoBytes;

                if (OperatingSystem.IsWindows())
                {
                    cifradoBytes = ProtectedData.Protect(claroBytes, null, DataProtectionScope.LocalMachine);
                }
                else
                {
                    cifradoBytes = claroBytes;
                }

                // WriteAllBytes replaces the whole file, so no earlier content survives a
                // successful save.
                File.WriteAllBytes(_rutaArchivoTrial, cifradoBytes);
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(PruebaIncrustada.ym.aU() + _rutaArchivoTrial + PruebaIncrustada.ym.au() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Property names become the JSON keys. Renaming one makes existing files load with that
        /// field at its default, since unmatched keys are ignored.
        /// </summary>
        private sealed class EsquemaAlmacenesTrial
        {
            public string HardwareId { get; set; } = string.Empty;
            public EstadoPeriodoPrueba Estado { get; set; }
            public DateTime FechaInicioUtc { get; set; }
            public DateTime FechaExpiracionUtc { get; set; }
            public DateTime UltimaFechaVistaUtc { get; set; }
            public int TicketsEmitidos { get; set; }
            public int MaximoTicketsPermitidos { get; set; } = 500;
            public string MensajeInformativo { get; set; } = string.Empty;
        }
    }
}
