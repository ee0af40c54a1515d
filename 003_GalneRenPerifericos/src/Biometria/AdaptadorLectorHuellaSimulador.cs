/*
 * Simulates a fingerprint reader entirely in memory, so enrollment and identification flows can
 * run without hardware. Samples are SHA-256 hashes of an identifier string, so the same identifier
 * always yields the same 32 bytes. Enrollment captures derive their samples from the step number,
 * and a template is the first sample padded to 512 bytes. Identification matches on the first 16
 * bytes. One flag, set by start and cleared by stop and Dispose, drives the reported status, and
 * every async method returns an already completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Biometria;

/// <summary>
/// Implementación virtual (simulador) del lector de huella DigitalPersona 4500.
/// Habilitada para pruebas de software en VM/Desarrollo sin hardware físico.
/// </summary>
public class AdaptadorLectorHuellaSimulador : ILectorHuellaDigital, IDisposable
{
    /// <summary>
    /// Raised only by SimularLecturaDedo, whether or not capture is active.
    /// </summary>
    public event EventHandler<DtoCapturaHuella>? HuellaCapturada;
    /// <summary>
    /// Raised when capture starts or stops; Dispose does not raise it.
    /// </summary>
    public event EventHandler<DtoEstadoLectorHuella>? EstadoCambiado;

    /// <summary>
    /// Gains one sample per enrollment capture and is emptied only by Dispose.
    /// </summary>
    private readonly List<byte[]> _muestrasSimuladas = new();
    private bool _capturaActiva;

    public Task<ResultadoOperacion<DtoEstadoLectorHuella>> ObtenerEstadoAsync()
    {
        var estado = new DtoEstadoLectorHuella
        {
            Conectado = true,
            Modelo = "Simulador Virtual DigitalPersona",
            NumeroSerie = "SIM-DP-4500-001",
            DriverPresente = true,
            Estado = _capturaActiva ? EstadoHardwareLector.Capturando : EstadoHardwareLector.Listo,
            MensajeDetalle = "Lector biométrico virtual activo para pruebas de software."
        };
        return Task.FromResult(ResultadoOperacion<DtoEstadoLectorHuella>.Exito(estado));
    }

    public Task<ResultadoOperacion<bool>> IniciarCapturaContinuaAsync()
    {
        _capturaActiva = true;
        EstadoCambiado?.Invoke(this, new DtoEstadoLectorHuella
        {
            Conectado = true,
            Modelo = "Simulador Virtual DigitalPersona",
            NumeroSerie = "SIM-DP-4500-001",
            DriverPresente = true,
            Estado = EstadoHardwareLector.Capturando,
            MensajeDetalle = "Simulador a la espera de eventos de huella."
        });
        return Task.FromResult(ResultadoOperacion<bool>.Exito(true, "Captura virtual iniciada"));
    }

    public Task<ResultadoOperacion<bool>> DetenerCapturaAsync()
    {
        _capturaActiva = false;
        EstadoCambiado?.Invoke(this, new DtoEstadoLectorHuella
        {
            Conectado = true,
            Modelo = "Simulador Virtual DigitalPersona",
            NumeroSerie = "SIM-DP-4500-001",
            DriverPresente = true,
            Estado = EstadoHardwareLector.Listo,
            MensajeDetalle = "Captura virtual detenida."
        });
        return Task.FromResult(ResultadoOperacion<bool>.Exito(true, "Captura virtual detenida"));
    }

    public Task<ResultadoOperacion<DtoCapturaHuella>> CapturarMuestraEnrolamientoAsync(int pasoActual)
    {
        // Steps outside 1..4 are clamped, so 0 becomes 1 and 7 becomes 4. The step alone picks the
        // sample, so repeating a step gives identical bytes.
        var paso = Math.Clamp(pasoActual, 1, 4);
        var muestra = GenerarMuestraSimulada($"muestra_paso_{paso}");
        _muestrasSimuladas.Add(muestra);

        // Step 4 marks enrollment complete, and every capture reports good quality.
        var captura = new DtoCapturaHuella
        {
            Exito = true,
            Calidad = CalidadHuella.Buena,
            BytesMuestra = muestra,
            PasoEnrolamiento = paso,
            EnrolamientoCompleto = paso >= 4,
            MensajeEstado = paso >= 4 ? "Enrolamiento virtual completado" : $"Muestra {paso} de 4 registrada"
        };

        return Task.FromResult(ResultadoOperacion<DtoCapturaHuella>.Exito(captura));
    }

    public Task<ResultadoOperacion<byte[]>> CrearPlantillaEnrolamientoAsync(IEnumerable<byte[]> muestras)
    {
        // A null sequence is treated as empty and produces a failure rather than an exception.
        var lista = muestras?.ToList() ?? new List<byte[]>();
        if (lista.Count == 0)
        {
            return Task.FromResult(ResultadoOperacion<byte[]>.Falla("No hay muestras para compilar la plantilla.", "DATOS_INVALIDOS"));
        }

        // En simulación, devolvemos los primeros 512 bytes de la primera muestra como plantilla consolidada
        var ultima = lista[0];
        // The template is always 512 bytes. A 32-byte hash fills the start and the remaining 480
        // bytes stay zero, while a sample longer than 512 bytes is cut.
        var plantilla = new byte[512];
        Buffer.BlockCopy(ultima, 0, plantilla, 0, Math.Min(ultima.Length, 512));

        return Task.FromResult(ResultadoOperacion<byte[]>.Exito(plantilla, "Plantilla virtual compilada"));
    }

    public Task<ResultadoOperacion<DtoResultadoIdentificacionHuella>> IdentificarHuellaAsync(byte[] muestraCapturada, IEnumerable<DtoPlantillaHuella> plantillas)
    {
        // A null or empty sample fails before any template is examined.
        if (muestraCapturada == null || muestraCapturada.Length == 0)
        {
            return Task.FromResult(ResultadoOperacion<DtoResultadoIdentificacionHuella>.Falla("Muestra de huella vacía", "DATOS_INVALIDOS"));
        }

        var lista = plantillas?.ToList() ?? new List<DtoPlantillaHuella>();
        // An empty template list is not an error: it returns success with Identificado false.
        if (lista.Count == 0)
        {
            return Task.FromResult(ResultadoOperacion<DtoResultadoIdentificacionHuella>.Exito(new DtoResultadoIdentificacionHuella
            {
                Identificado = false,
                Mensaje = "No hay plantillas registradas para comparar."
            }));
        }

        // Simulación de identificación biométrica 1:N
        // Si los bytes iniciales de la muestra coinciden con la plantilla, hay match.
        foreach (var p in lista)
        {
            // Templates are tried in order and the first compatible one wins, so duplicates
            // resolve to the earlier entry.
            if (SonMuestrasCompatibles(muestraCapturada, p.BytesPlantilla))
            {
                // The similarity score is fixed at 99 for any match.
                return Task.FromResult(ResultadoOperacion<DtoResultadoIdentificacionHuella>.Exito(new DtoResultadoIdentificacionHuella
                {
                    Identificado = true,
                    UsuarioId = p.UsuarioId,
                    Username = p.Username,
                    NombreUsuario = p.NombreUsuario,
                    DedoCoincidente = p.Dedo,
                    PuntajeSimilitud = 99,
                    Mensaje = $"Identificado como {p.NombreUsuario} ({p.Dedo})"
                }));
            }
        }

        // No match is still a successful operation, so callers must check Identificado.
        return Task.FromResult(ResultadoOperacion<DtoResultadoIdentificacionHuella>.Exito(new DtoResultadoIdentificacionHuella
        {
            Identificado = false,
            Mensaje = "Huella virtual no coincide con ningún usuario."
        }));
    }

    // ── Métodos de apoyo para pruebas ──

    public void SimularLecturaDedo(byte[] muestra)
    {
        HuellaCapturada?.Invoke(this, new DtoCapturaHuella
        {
            Exito = true,
            Calidad = CalidadHuella.Buena,
            BytesMuestra = muestra,
            MensajeEstado = "Huella simulada recibida"
        });
    }

    public static byte[] GenerarMuestraSimulada(string identificador)
    {
        var bytesEntrada = Encoding.UTF8.GetBytes(identificador);
        // SHA-256 always returns 32 bytes, so every generated sample has that length.
        return SHA256.HashData(bytesEntrada);
    }

    /// <summary>
    /// Compares at most the first 16 bytes, and fewer when either array is shorter. A 4-byte sample
    /// therefore matches any template that starts with those 4 bytes. A template built from a hash
    /// matches a later sample of the same identifier.
    /// </summary>
    private static bool SonMuestrasCompatibles(byte[] muestra, byte[] plantilla)
    {
        if (muestra.Length == 0 || plantilla.Length == 0)
        {
            return false;
        }

        // Comparación aproximada en simulador: coincidencia en los primeros 16 bytes
        var comparacionLongitud = Math.Min(Math.Min(muestra.Length, plantilla.Length), 16);
        for (var i = 0; i < comparacionLongitud; i++)
        {
            if (muestra[i] != plantilla[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Resets the capture flag and drops stored samples without raising EstadoCambiado; later calls
    /// are not blocked.
    /// </summary>
    public void Dispose()
    {
        _capturaActiva = false;
        _muestrasSimuladas.Clear();
    }
}
