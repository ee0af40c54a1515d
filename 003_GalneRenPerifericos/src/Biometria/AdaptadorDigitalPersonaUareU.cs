/*
 * Adapts a USB fingerprint reader, driven through the DPUruNet SDK, to ILectorHuellaDigital for
 * status queries, sample capture, template creation and 1:N identification. Capture follows one of
 * two paths: a background capture that fires On_Captured, where OnLectorCapturado extracts ANSI
 * FMD bytes and raises HuellaCapturada, or a blocking capture for enrollment that returns the
 * bytes directly. Enrollment samples are merged by CrearPlantillaEnrolamientoAsync into a
 * template, and IdentificarHuellaAsync compares a fresh sample against such templates. The methods
 * share the lazily opened _lectorActual from AsegurarLectorAbierto and the _capturaContinuaActiva
 * flag. The blocking capture cancels any background capture before it starts and does not restart
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DPUruNet;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Biometria
{
    /// <summary>
    /// Adaptador biométrico de grado profesional para el lector óptico DigitalPersona U.are.U 4500
    /// Utiliza la librería oficial DPUruNet.dll (SDK comercial de DigitalPersona) para operar
    /// el hardware nativo dpfpdd.dll sin emulación.
    /// </summary>
    public class AdaptadorDigitalPersonaUareU : ILectorHuellaDigital, IDisposable
    {
        private readonly ILogger<AdaptadorDigitalPersonaUareU> _logger;
        /// <summary>
        /// The reader is opened lazily by AsegurarLectorAbierto and reused across calls. It is set
        /// to null when no device is found or opening throws, and it is released in Dispose.
        /// </summary>
        private Reader? _lectorActual;
        /// <summary>
        /// True only between a successful CaptureAsync start and the next cancel. While it is true,
        /// a BUSY device counts as ready, status reports Capturando, and the enrollment capture
        /// cancels the background capture first.
        /// </summary>
        private bool _capturaContinuaActiva;

        // Umbral de identificación FAR (False Acceptance Rate) recomendado por DigitalPersona: 21474 (menos es más estricto/seguro)
        private const int UmbralAceptacionFar = 21474;

        /// <summary>
        /// Raised from OnLectorCapturado for each background capture whose features could be
        /// extracted. The payload carries FMD bytes, not the raw image.
        /// </summary>
        public event EventHandler<DtoCapturaHuella>? HuellaCapturada;
        /// <summary>
        /// Raised only when continuous capture starts or stops through the public methods.
        /// ObtenerEstadoAsync, the enrollment capture's implicit stop and Dispose do not raise it.
        /// </summary>
        public event EventHandler<DtoEstadoLectorHuella>? EstadoCambiado;

        public AdaptadorDigitalPersonaUareU(ILogger<AdaptadorDigitalPersonaUareU> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reports reader state without opening the device. Every path, including a missing driver
        /// and unexpected exceptions, returns Exito, so callers must read Estado, Conectado and
        /// DriverPresente rather than the result's success flag.
        /// </summary>
        public Task<ResultadoOperacion<DtoEstadoLectorHuella>> ObtenerEstadoAsync()
        {
            try
            {
                // This enumeration is the method's first SDK call, so a missing native library or
                // an unavailable service surfaces as the exceptions caught below.
                var lectores = ReaderCollection.GetReaders();
                // An empty collection means the SDK answered but no device is plugged in. That is
                // why DriverPresente stays true while Conectado is false.
                if (lectores == null || lectores.Count == 0)
                {
                    return Task.FromResult(ResultadoOperacion<DtoEstadoLectorHuella>.Exito(new DtoEstadoLectorHuella
                    {
                        Conectado = false,
                        Modelo = "DigitalPersona U.are.U",
                        NumeroSerie = string.Empty,
                        DriverPresente = true,
                        Estado = EstadoHardwareLector.Desconectado,
                        MensajeDetalle = "Controlador oficial presente, pero no se detectó ningún lector de huellas USB conectado."
                    }));
                }

                // Only the first enumerated reader is described, the same one
                // AsegurarLectorAbierto opens.
                var lectorActivo = lectores[0];
                // Estado comes from this adapter's own capture flag, not from a status query on
                // the device. A blank ProductName falls back to a fixed model name.
                return Task.FromResult(ResultadoOperacion<DtoEstadoLectorHuella>.Exito(new DtoEstadoLectorHuella
                {
                    Conectado = true,
                    Modelo = !string.IsNullOrWhiteSpace(lectorActivo.Description.Id.ProductName)
                        ? lectorActivo.Description.Id.ProductName
                        : "DigitalPersona U.are.U 4500",
                    NumeroSerie = lectorActivo.Description.SerialNumber ?? string.Empty,
                    DriverPresente = true,
                    Estado = _capturaContinuaActiva ? EstadoHardwareLector.Capturando : EstadoHardwareLector.Listo,
                    MensajeDetalle = "Lector de huellas óptico listo para operar."
                }));
            }
            catch (DllNotFoundException ex)
            {
                // Logged only at information level. The caller learns of the missing library
                // through Estado DriverNoInstalado and DriverPresente false.
                _logger.LogInformation("Controlador nativo de DigitalPersona (dpfpdd.dll) no encontrado en el sistema operativo: {Mensaje}", ex.Message);
                return Task.FromResult(ResultadoOperacion<DtoEstadoLectorHuella>.Exito(new DtoEstadoLectorHuella
                {
                    Conectado = false,
                    Modelo = "DigitalPersona U.are.U",
                    DriverPresente = false,
                    Estado = EstadoHardwareLector.DriverNoInstalado,
                    MensajeDetalle = "Los controladores de DigitalPersona no están instalados en este equipo."
                }));
            }
            catch (SDKException ex)
            {
                // SDK ausente en disco o servicio no disponible
                string productoFaltante = !File.Exists(Path.Combine(Environment.SystemDirectory, "dpfpdd.dll"))
                    ? "Falta el controlador DigitalPersona U.are.U RTE x64 (si tiene 'One Touch SDK', debe reemplazarse por 'U.are.U RTE')."
                    : "El controlador oficial de DigitalPersona (RTE) no está listo o su servicio no está disponible.";

                // productoFaltante depends on whether dpfpdd.dll exists in the system directory:
                // if it is absent the runtime must be installed, and if it is present the runtime
                // or its service is not ready. The text is both logged and returned as
                // MensajeDetalle, so the user sees which case applied.
                _logger.LogInformation("Controlador o servicio DigitalPersona no detectado en el sistema operativo: {Mensaje}. Detalle: {Detalle}", ex.Message, productoFaltante);

                return Task.FromResult(ResultadoOperacion<DtoEstadoLectorHuella>.Exito(new DtoEstadoLectorHuella
                {
                    Conectado = false,
                    Modelo = "DigitalPersona U.are.U",
                    DriverPresente = false,
                    Estado = EstadoHardwareLector.DriverNoInstalado,
                    MensajeDetalle = productoFaltante
                }));
            }
            catch (Exception ex)
            {
                // Any other failure is reported the same way as a missing driver, with
                // DriverPresente false and Estado DriverNoInstalado.
                _logger.LogWarning("Consulta de lector DigitalPersona no disponible: {Mensaje}", ex.Message);
                return Task.FromResult(ResultadoOperacion<DtoEstadoLectorHuella>.Exito(new DtoEstadoLectorHuella
                {
                    Conectado = false,
                    Modelo = "DigitalPersona U.are.U",
                    DriverPresente = false,
                    Estado = EstadoHardwareLector.DriverNoInstalado,
                    MensajeDetalle = "Controlador biométrico no disponible."
                }));
            }
        }

        /// <summary>
        /// Returns true when _lectorActual can be used. It first tries to keep the cached reader;
        /// otherwise it enumerates again and opens the first device, rewiring the capture callback.
        /// </summary>
        private bool AsegurarLectorAbierto()
        {
            if (_lectorActual != null)
            {
                try
                {
                    // Status is read only after GetStatus reports success, so a failed query falls
                    // through to re-enumeration instead of trusting stale data.
                    if (_lectorActual.GetStatus() == Constants.ResultCode.DP_SUCCESS && _lectorActual.Status != null)
                    {
                        // BUSY is accepted only while background capture is active, because the
                        // device is then occupied by this adapter's own CaptureAsync.
                        if (_lectorActual.Status.Status == Constants.ReaderStatuses.DP_STATUS_READY ||
                            (_capturaContinuaActiva && _lectorActual.Status.Status == Constants.ReaderStatuses.DP_STATUS_BUSY))
                        {
                            return true;
                        }
                        if (_lectorActual.Status.Status == Constants.ReaderStatuses.DP_STATUS_NEED_CALIBRATION)
                        {
                            // The result of Calibrate is not checked; the reader is treated as
                            // usable right after the call.
                            _lectorActual.Calibrate();
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception, or any status other than those handled above, falls through to
                    // the re-enumeration below.
                    _logger.LogDebug("Consulta de estado en lector previo arrojó excepción: {Mensaje}", ex.Message);
                }
            }

            try
            {
                var lectores = ReaderCollection.GetReaders();
                if (lectores == null || lectores.Count == 0)
                {
                    // Clearing the cache makes the next call enumerate again instead of reusing a
                    // reader that is no longer listed.
                    _lectorActual = null;
                    return false;
                }

                var seleccionado = lectores[0];

                // Abrir en modo cooperativo para no bloquear el hardware completamente a otros procesos del sistema de forma innecesaria
                var resAbrir = seleccionado.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE);
                // DP_DEVICE_BUSY is tolerated silently. Any other non-success code is only logged,
                // and the reader is still cached and true is returned.
                if (resAbrir != Constants.ResultCode.DP_SUCCESS && resAbrir != Constants.ResultCode.DP_DEVICE_BUSY)
                {
                    _logger.LogWarning("Respuesta al abrir sesión cooperativa con lector DigitalPersona: {Codigo}", resAbrir);
                }

                try
                {
                    // The return value is ignored, and an exception here is only logged. The
                    // reader is kept either way.
                    seleccionado.GetStatus();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("No se pudo obtener estado inicial tras abrir lector: {Mensaje}", ex.Message);
                }

                // Removing the handler before adding it keeps it attached exactly once when the
                // same reader object is opened again.
                seleccionado.On_Captured -= OnLectorCapturado;
                seleccionado.On_Captured += OnLectorCapturado;

                _lectorActual = seleccionado;
                return true;
            }
            catch (SDKException ex)
            {
                _logger.LogDebug("Servicio o controlador de DigitalPersona no disponible: {Mensaje}", ex.Message);
                _lectorActual = null;
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Excepción al inicializar lector DigitalPersona: {Mensaje}", ex.Message);
                _lectorActual = null;
                return false;
            }
        }

        /// <summary>
        /// Starts background capture and returns an already completed task. Results arrive through
        /// On_Captured, which AsegurarLectorAbierto wired to OnLectorCapturado, until
        /// DetenerCapturaAsync, an enrollment capture or Dispose cancels them.
        /// </summary>
        public Task<ResultadoOperacion<bool>> IniciarCapturaContinuaAsync()
        {
            try
            {
                // The reader is validated before the flag check, so even a repeated call while
                // capture is active re-checks the device.
                if (!AsegurarLectorAbierto() || _lectorActual == null)
                {
                    return Task.FromResult(ResultadoOperacion<bool>.Falla("No se detecta lector biométrico USB disponible.", "LECTOR_HUELLA_NO_DISPONIBLE"));
                }

                // A repeated start is a no-op that still reports success, so CaptureAsync is never
                // issued twice.
                if (_capturaContinuaActiva)
                {
                    return Task.FromResult(ResultadoOperacion<bool>.Exito(true, "Captura ya activa"));
                }

                // Uses the first resolution the device advertises, or 500 when its capabilities
                // list none. The enrollment capture uses the same rule.
                int resolucion = _lectorActual.Capabilities?.Resolutions != null && _lectorActual.Capabilities.Resolutions.Length > 0
                    ? _lectorActual.Capabilities.Resolutions[0]
                    : 500;

                // This call returns at once; captured images come back later as ANSI FID data
                // through the callback.
                var resultado = _lectorActual.CaptureAsync(Constants.Formats.Fid.ANSI, Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, resolucion);
                if (resultado == Constants.ResultCode.DP_SUCCESS)
                {
                    // The flag is set only on success, so a failed start leaves the adapter idle
                    // and the error below is returned.
                    _capturaContinuaActiva = true;
                    _logger.LogInformation("Captura continua en segundo plano iniciada en DigitalPersona.");

                    EstadoCambiado?.Invoke(this, new DtoEstadoLectorHuella
                    {
                        Conectado = true,
                        Modelo = _lectorActual.Description.Id.ProductName ?? "DigitalPersona U.are.U",
                        NumeroSerie = _lectorActual.Description.SerialNumber ?? string.Empty,
                        DriverPresente = true,
                        Estado = EstadoHardwareLector.Capturando,
                        MensajeDetalle = "Sensor óptico activo a la espera de lectura dactilar."
                    });

                    return Task.FromResult(ResultadoOperacion<bool>.Exito(true, "Captura continua iniciada"));
                }

                // The SDK result code is embedded in the message text, while the error code stays
                // the generic ERROR_INTERNO.
                return Task.FromResult(ResultadoOperacion<bool>.Falla($"No fue posible iniciar captura: {resultado}", "ERROR_INTERNO"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al iniciar captura continua en DigitalPersona.");
                return Task.FromResult(ResultadoOperacion<bool>.Falla(ex.Message, "ERROR_INTERNO"));
            }
        }

        /// <summary>
        /// Succeeds even when nothing is running. With no reader or no active capture, it returns
        /// Exito without touching the device or raising EstadoCambiado.
        /// </summary>
        public Task<ResultadoOperacion<bool>> DetenerCapturaAsync()
        {
            try
            {
                if (_lectorActual != null && _capturaContinuaActiva)
                {
                    _lectorActual.CancelCapture();
                    // The flag is cleared only after CancelCapture returns. If that call throws,
                    // the flag stays true and the failure is returned.
                    _capturaContinuaActiva = false;
                    _logger.LogInformation("Captura continua detenida en DigitalPersona.");

                    EstadoCambiado?.Invoke(this, new DtoEstadoLectorHuella
                    {
                        Conectado = true,
                        Modelo = _lectorActual.Description.Id.ProductName ?? "DigitalPersona U.are.U",
                        NumeroSerie = _lectorActual.Description.SerialNumber ?? string.Empty,
                        DriverPresente = true,
                        Estado = EstadoHardwareLector.Listo,
                        MensajeDetalle = "Sensor óptico listo para operar."
                    });
                }
                return Task.FromResult(ResultadoOperacion<bool>.Exito(true, "Captura detenida"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al detener captura en DigitalPersona.");
                return Task.FromResult(ResultadoOperacion<bool>.Falla(ex.Message, "ERROR_INTERNO"));
            }
        }

        /// <summary>
        /// Converts one background capture into ANSI FMD bytes and forwards them through
        /// HuellaCapturada. Every failure is logged and swallowed, so no exception escapes into the
        /// SDK callback.
        /// </summary>
        private void OnLectorCapturado(CaptureResult captureResult)
        {
            if (captureResult == null) return;
            try
            {
                // A non-success code or a missing image is only logged. No event is raised, so
                // subscribers never receive failed captures.
                if (captureResult.ResultCode != Constants.ResultCode.DP_SUCCESS || captureResult.Data == null)
                {
                    _logger.LogWarning("Captura dactilar con código no exitoso: {Codigo}", captureResult.ResultCode);
                    return;
                }

                // Extraer características FMD (Finger Minutiae Data) estándar ANSI 378-2004 desde la imagen cruda Fid
                var fmdResult = FeatureExtraction.CreateFmdFromFid(captureResult.Data, Constants.Formats.Fmd.ANSI);
                // A failed extraction also drops the capture without raising an event.
                if (fmdResult.ResultCode != Constants.ResultCode.DP_SUCCESS || fmdResult.Data == null)
                {
                    _logger.LogWarning("No fue posible extraer características FMD de la muestra: {Codigo}", fmdResult.ResultCode);
                    return;
                }

                CalidadHuella calidadMapeada;
                switch (captureResult.Quality)
                {
                    case Constants.CaptureQuality.DP_QUALITY_GOOD:
                        calidadMapeada = CalidadHuella.Buena;
                        break;
                    // No finger maps to Insuficiente, yet the event below still reports Exito true
                    // with the extracted bytes.
                    case Constants.CaptureQuality.DP_QUALITY_NO_FINGER:
                        calidadMapeada = CalidadHuella.Insuficiente;
                        break;
                    // Every quality other than good or no-finger is reported as Buena, the lowest
                    // usable level: its features were extracted above.
                    default:
                        calidadMapeada = CalidadHuella.Buena;
                        break;
                }

                // PasoEnrolamiento and EnrolamientoCompleto are not set here, unlike the result of
                // the blocking enrollment capture.
                var dtoCaptura = new DtoCapturaHuella
                {
                    Exito = true,
                    Calidad = calidadMapeada,
                    BytesMuestra = fmdResult.Data.Bytes,
                    MensajeEstado = "Huella capturada con éxito"
                };

                // Handlers run synchronously inside this try, so an exception thrown by a
                // subscriber is also caught and logged below.
                HuellaCapturada?.Invoke(this, dtoCaptura);
            }
            catch (Exception excEvento)
            {
                _logger.LogError(excEvento, "Error en manejador de eventos de captura DigitalPersona.");
            }
        }

        /// <summary>
        /// Takes one enrollment sample with a blocking capture on a thread-pool thread. It returns
        /// FMD bytes meant for CrearPlantillaEnrolamientoAsync, along with the step position among
        /// four.
        /// </summary>
        public Task<ResultadoOperacion<DtoCapturaHuella>> CapturarMuestraEnrolamientoAsync(int pasoActual)
        {
            return Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation("Iniciando captura de muestra biométrica para paso {Paso}...", pasoActual);

                    // Si la captura continua está activa, se cancela antes de capturar en modo bloqueante
                    if (_lectorActual != null && _capturaContinuaActiva)
                    {
                        try
                        {
                            _lectorActual.CancelCapture();
                        }
                        catch { /* ignorar */ }
                        // The flag is cleared even if CancelCapture threw, so
                        // AsegurarLectorAbierto no longer accepts a BUSY status. No EstadoCambiado
                        // is raised for this stop, and background capture stays off afterward
                        // until it is started again.
                        _capturaContinuaActiva = false;
                        System.Threading.Thread.Sleep(60);
                    }

                    if (!AsegurarLectorAbierto() || _lectorActual == null)
                    {
                        _logger.LogWarning("No fue posible abrir el lector DigitalPersona para el paso {Paso}", pasoActual);
                        return ResultadoOperacion<DtoCapturaHuella>.Falla("Lector de huellas no disponible.", "LECTOR_HUELLA_NO_DISPONIBLE");
                    }

                    int resolucion = _lectorActual.Capabilities?.Resolutions != null && _lectorActual.Capabilities.Resolutions.Length > 0
                        ? _lectorActual.Capabilities.Resolutions[0]
                        : 500;

                    _logger.LogInformation("Lector U.are.U listo. Esperando contacto del dedo en el sensor óptico (timeout 10s)...");

                    // Bloquea hasta capturar o transcurrir 10 segundos
                    var resultadoCaptura = _lectorActual.Capture(Constants.Formats.Fid.ANSI, Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, resolucion, 10000);

                    // A null result, a non-success code and a missing image all produce the same
                    // failure, which covers a timeout, a cancellation and a lifted finger alike.
                    if (resultadoCaptura == null || resultadoCaptura.ResultCode != Constants.ResultCode.DP_SUCCESS || resultadoCaptura.Data == null)
                    {
                        _logger.LogWarning("Captura finalizada sin éxito: ResultCode={ResultCode}, Quality={Quality}", resultadoCaptura?.ResultCode, resultadoCaptura?.Quality);
                        return ResultadoOperacion<DtoCapturaHuella>.Falla("No se detectó el dedo a tiempo o la lectura fue cancelada.", "HUELLA_CALIDAD_INSUFICIENTE");
                    }

                    _logger.LogInformation("Muestra capturada por hardware con éxito. Calidad: {Quality}. Extrayendo características FMD...", resultadoCaptura.Quality);

                    // Extraer FMD
                    var fmdResult = FeatureExtraction.CreateFmdFromFid(resultadoCaptura.Data, Constants.Formats.Fmd.ANSI);
                    // Extraction failure is reported as insufficient quality, asking the user to
                    // clean the sensor and press firmly.
                    if (fmdResult == null || fmdResult.ResultCode != Constants.ResultCode.DP_SUCCESS || fmdResult.Data == null)
                    {
                        _logger.LogWarning("Falla al extraer características FMD: ResultCode={ResultCode}", fmdResult?.ResultCode);
                        return ResultadoOperacion<DtoCapturaHuella>.Falla("Calidad dactilar insuficiente. Limpie el sensor y coloque el dedo firme.", "HUELLA_CALIDAD_INSUFICIENTE");
                    }

                    // The log shows the raw pasoActual, while the returned DTO uses the clamped
                    // value computed next.
                    _logger.LogInformation("Muestra {Paso} de 4 procesada exitosamente.", pasoActual);

                    // The clamp keeps the step within 1..4. For example, 0 becomes 1 and 6 becomes
                    // 4, and any value of 4 or more marks enrollment as complete.
                    int pasoAcotado = Math.Clamp(pasoActual, 1, 4);

                    // Calidad is fixed at Buena here, whatever quality the device reported, since
                    // every failing capture has already returned.
                    return ResultadoOperacion<DtoCapturaHuella>.Exito(new DtoCapturaHuella
                    {
                        Exito = true,
                        Calidad = CalidadHuella.Buena,
                        BytesMuestra = fmdResult.Data.Bytes,
                        PasoEnrolamiento = pasoAcotado,
                        EnrolamientoCompleto = pasoAcotado >= 4,
                        MensajeEstado = pasoAcotado >= 4 ? "Muestras completadas" : $"Muestra {pasoAcotado} de 4 registrada"
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error al capturar muestra para registro de huella.");
                    return ResultadoOperacion<DtoCapturaHuella>.Falla(ex.Message, "ERROR_INTERNO");
                }
            });
        }

        /// <summary>
        /// Merges ANSI FMD samples, normally the BytesMuestra from four enrollment captures, into
        /// one enrollment FMD. Its bytes are the ANSI data that IdentificarHuellaAsync later
        /// imports from BytesPlantilla.
        /// </summary>
        public Task<ResultadoOperacion<byte[]>> CrearPlantillaEnrolamientoAsync(IEnumerable<byte[]> muestras)
        {
            return Task.Run(() =>
            {
                try
                {
                    // A null collection is treated as empty, so it fails the count check.
                    var listaMuestras = muestras?.ToList() ?? new List<byte[]>();
                    // Only fewer than four samples are rejected. Five or more pass this check, and
                    // every sample that imports is handed to the SDK.
                    if (listaMuestras.Count < 4)
                    {
                        return ResultadoOperacion<byte[]>.Falla("Se requieren exactamente 4 muestras para registrar.", "DATOS_INVALIDOS");
                    }

                    var listaFmd = new List<Fmd>();
                    foreach (var muestra in listaMuestras)
                    {
                        // Samples that fail import are skipped silently and caught only by the
                        // second count check. For example, with five samples and one unreadable,
                        // four FMDs remain and enrollment proceeds.
                        var importResult = Importer.ImportFmd(muestra, Constants.Formats.Fmd.ANSI, Constants.Formats.Fmd.ANSI);
                        if (importResult.ResultCode == Constants.ResultCode.DP_SUCCESS && importResult.Data != null)
                        {
                            listaFmd.Add(importResult.Data);
                        }
                    }

                    if (listaFmd.Count < 4)
                    {
                        return ResultadoOperacion<byte[]>.Falla("No fue posible procesar todas las muestras dactilares.", "HUELLA_CALIDAD_INSUFICIENTE");
                    }

                    // Compilar para la plantilla consolidada de alta fiabilidad
                    var enrolarResult = Enrollment.CreateEnrollmentFmd(Constants.Formats.Fmd.ANSI, listaFmd);
                    // The SDK's refusal is reported to the user as inconsistent readings of the
                    // same finger.
                    if (enrolarResult.ResultCode != Constants.ResultCode.DP_SUCCESS || enrolarResult.Data == null)
                    {
                        _logger.LogWarning("Falla al crear plantilla FMD: {Codigo}", enrolarResult.ResultCode);
                        return ResultadoOperacion<byte[]>.Falla("Las 4 lecturas no fueron lo suficientemente consistentes. Vuelva a intentar colocando el mismo dedo centrado.", "HUELLA_CALIDAD_INSUFICIENTE");
                    }

                    return ResultadoOperacion<byte[]>.Exito(enrolarResult.Data.Bytes, "Plantilla biométrica compilada");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Excepción al compilar plantilla en DigitalPersona.");
                    return ResultadoOperacion<byte[]>.Falla(ex.Message, "ERROR_INTERNO");
                }
            });
        }

        /// <summary>
        /// Performs a 1:N search. The sample is imported once and compared against each template in
        /// order, and the first template scoring below UmbralAceptacionFar is returned, not the
        /// lowest score overall.
        /// </summary>
        public Task<ResultadoOperacion<DtoResultadoIdentificacionHuella>> IdentificarHuellaAsync(byte[] muestraCapturada, IEnumerable<DtoPlantillaHuella> plantillas)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (muestraCapturada == null || muestraCapturada.Length == 0)
                    {
                        return ResultadoOperacion<DtoResultadoIdentificacionHuella>.Falla("Muestra vacía", "DATOS_INVALIDOS");
                    }

                    var listaPlantillas = plantillas?.ToList() ?? new List<DtoPlantillaHuella>();
                    if (listaPlantillas.Count == 0)
                    {
                        // No templates is not an error: the result is Exito with Identificado
                        // false.
                        return ResultadoOperacion<DtoResultadoIdentificacionHuella>.Exito(new DtoResultadoIdentificacionHuella { Identificado = false, Mensaje = "No hay plantillas registradas para comparar." });
                    }

                    // An unreadable sample fails before any comparison. Unreadable templates, by
                    // contrast, are skipped below.
                    var importMuestra = Importer.ImportFmd(muestraCapturada, Constants.Formats.Fmd.ANSI, Constants.Formats.Fmd.ANSI);
                    if (importMuestra.ResultCode != Constants.ResultCode.DP_SUCCESS || importMuestra.Data == null)
                    {
                        return ResultadoOperacion<DtoResultadoIdentificacionHuella>.Falla("Muestra dactilar malformada o ilegible.", "DATOS_INVALIDOS");
                    }

                    // Recorrido 1:N en RAM profesional
                    foreach (var plantilla in listaPlantillas)
                    {
                        // Empty or unreadable templates are skipped rather than ending the search,
                        // so one bad record does not hide the rest.
                        if (plantilla.BytesPlantilla == null || plantilla.BytesPlantilla.Length == 0) continue;

                        var importPlantilla = Importer.ImportFmd(plantilla.BytesPlantilla, Constants.Formats.Fmd.ANSI, Constants.Formats.Fmd.ANSI);
                        if (importPlantilla.ResultCode != Constants.ResultCode.DP_SUCCESS || importPlantilla.Data == null)
                        {
                            continue;
                        }

                        // Comparar ambas FMDs usando el algoritmo oficial DigitalPersona
                        var compResult = DPUruNet.Comparison.Compare(importMuestra.Data, 0, importPlantilla.Data, 0);
                        // A comparison that returns an SDK error is skipped in the same way.
                        if (compResult.ResultCode == Constants.ResultCode.DP_SUCCESS)
                        {
                            // En DigitalPersona un puntaje de 0 indica huellas idénticas. Menor es mejor.
                            if (compResult.Score < UmbralAceptacionFar)
                            {
                                // The match is strictly below the threshold, so a score equal to
                                // 21474 does not match. When several templates match, enumeration
                                // order decides which user is returned.
                                return ResultadoOperacion<DtoResultadoIdentificacionHuella>.Exito(new DtoResultadoIdentificacionHuella
                                {
                                    Identificado = true,
                                    UsuarioId = plantilla.UsuarioId,
                                    Username = plantilla.Username,
                                    NombreUsuario = plantilla.NombreUsuario,
                                    DedoCoincidente = plantilla.Dedo,
                                    PuntajeSimilitud = compResult.Score,
                                    Mensaje = $"Identificado como {plantilla.NombreUsuario} ({plantilla.Dedo})"
                                });
                            }
                        }
                    }

                    // Reached when no template matched, including when every template was skipped.
                    // The result is still Exito, with Identificado false.
                    return ResultadoOperacion<DtoResultadoIdentificacionHuella>.Exito(new DtoResultadoIdentificacionHuella
                    {
                        Identificado = false,
                        Mensaje = "Huella no coincide con ningún usuario registrado."
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error durante la identificación biométrica en DigitalPersona.");
                    return ResultadoOperacion<DtoResultadoIdentificacionHuella>.Falla(ex.Message, "ERROR_INTERNO");
                }
            });
        }

        /// <summary>
        /// Detaches the handler before cancelling, so a capture completing during teardown is not
        /// forwarded, and then releases the reader. Every exception is swallowed; once a first call
        /// has finished, later calls do nothing because _lectorActual is null.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_lectorActual != null)
                {
                    _lectorActual.On_Captured -= OnLectorCapturado;
                    if (_capturaContinuaActiva)
                    {
                        _lectorActual.CancelCapture();
                        _capturaContinuaActiva = false;
                    }
                    _lectorActual.Dispose();
                    _lectorActual = null;
                }
            }
            catch { }
        }
    }
}
