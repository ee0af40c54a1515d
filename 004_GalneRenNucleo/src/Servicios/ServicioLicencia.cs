/*
 * Decides whether this terminal may sell, and which limits and add-ons apply, from either a signed
 * license file bound to the machine's hardware id or a persisted trial record. The constructor
 * picks the license path and calls Revalidar, which loads whichever source exists and sets the
 * shared fields _licenciaValidada, _estadoInterno, _tamperLockActivado and _estadoTrial. Every
 * property reads those fields. ValidarPermisoCobro, ValidarPermisoCobroConEvidencia,
 * RegistrarOperacionVenta, activation, deactivation and the timer-driven online check also update
 * them. VerificarLicencia is the single gate a license text must pass before it becomes
 * _licenciaValidada.
 */
using System.Diagnostics;
using System.Net.Http;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Seguridad;
using GalneRen.Nucleo.Seguridad;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Implementación principal del motor de licenciamiento offline para GalneRen.
/// </summary>
public class ServicioLicencia : IServicioLicencia
{
    /// <summary>
    /// Computed once in the constructor; every license is checked against this value and it is sent
    /// in the online validation URL.
    /// </summary>
    private readonly string _hardwareId;
    private readonly FichaHardwareTerminalDto _fichaHardware;
    private readonly string _rutaArchivoLicencia;
    private readonly AlmacenSeguridadTrial _almacenTrial;
    /// <summary>
    /// Held in a field so the timer stays referenced for the service's lifetime. It first fires two
    /// minutes after construction, then every twelve hours.
    /// </summary>
    private readonly Timer _verificadorCicloOnline;

    /// <summary>
    /// Base del servidor de licencias cuando conexion.json no indica UrlServidorLicencias.
    /// </summary>
    public const string UrlServidorLicenciasPredeterminada = "https://licencias.example/api/v1";

    /// <summary>
    /// Non-null only after VerificarLicencia succeeded, either in Revalidar or in
    /// ActivarLicenciaAsync.
    /// </summary>
    private DtoLicenciaCaja? _licenciaValidada;
    private InformacionTrial? _estadoTrial;
    private EstadoLicencia _estadoInterno;
    /// <summary>
    /// Set when the license file fails verification, when ValidarPermisoCobro sees an expired
    /// license, or when the server answers 410. Cleared only by activation, deactivation or a
    /// successful Revalidar.
    /// </summary>
    private bool _tamperLockActivado;

    /// <summary>
    /// Inicializa el servicio detectando la huella de equipo local y leyendo el archivo de licencia en disco.
    /// </summary>
    /// <param name="rutaArchivoLicencia">Directorio personalizado del licenciamiento. Por defecto residirá en ProgramData/GalneRen.</param>
    public ServicioLicencia(string? rutaArchivoLicencia = null, AlmacenSeguridadTrial? almacenTrial = null)
    {
        // The hardware id is read before Revalidar runs, because VerificarLicencia compares
        // against it.
        _hardwareId = GeneradorHardwareId.ObtenerHardwareId();
        _fichaHardware = GeneradorHardwareId.ObtenerFichaHardware();

        if (!string.IsNullOrWhiteSpace(rutaArchivoLicencia))
        {
            _rutaArchivoLicencia = rutaArchivoLicencia;
            string? dirPadre = Path.GetDirectoryName(rutaArchivoLicencia);
            if (!string.IsNullOrEmpty(dirPadre))
            {
                Directory.CreateDirectory(dirPadre);
            }
        }
        else
        {
            var ubicacionBase = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrWhiteSpace(ubicacionBase))
            {
                // Falls back to the per-user folder when the machine-wide folder path comes back
                // empty.
                ubicacionBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            string rutaDirectorioGalneRen = Path.Combine(ubicacionBase, "GalneRen");
            Directory.CreateDirectory(rutaDirectorioGalneRen);
            _rutaArchivoLicencia = Path.Combine(rutaDirectorioGalneRen, "licencia.key");
        }

        // Must be assigned before Revalidar, whose no-license branch loads and saves the trial
        // through this store.
        _almacenTrial = almacenTrial ?? new AlmacenSeguridadTrial(null, _hardwareId);
        // Runs before the timer is created, so the first background audit already sees the initial
        // state.
        Revalidar();

        // Tarea de fondo cada 12 horas para detectar una licencia revocada en línea
        _verificadorCicloOnline = new Timer(
            AuditarBackgroundAsync,
            null,
            TimeSpan.FromMinutes(2),
            TimeSpan.FromHours(12)
        );
    }

    public EstadoLicencia Estado => _estadoInterno;

    /// <summary>
    /// Requires both the Activa state and a verified license object; an Activa state alone is not
    /// enough.
    /// </summary>
    public bool EstaLicenciado => _estadoInterno == EstadoLicencia.Activa && _licenciaValidada != null;

    public DtoLicenciaCaja? LicenciaActiva => _licenciaValidada;

    public string HardwareIdActual => _hardwareId;

    public FichaHardwareTerminalDto FichaHardwareActual => _fichaHardware;

    /// <summary>
    /// Determina de forma consolidada y no lanza excepciones si la caja tiene permiso comercial de facturación.
    /// </summary>
    public bool PuedeOperarVenta
    {
        // The environment check runs first and overrides everything else. The trial branch trusts
        // the cached _estadoTrial without re-evaluating the clock.
        get
        {
            // BLINDAJE DE ANTI-MANIPULACIÓN (TAMPERING)
            if (!BlindajeIntegridad.VerificarEntornoSeguro(out _))
            {
                return false;
            }

            if (!EstaLicenciado)
            {
                if (_estadoInterno == EstadoLicencia.Prueba)
                {
                    return _estadoTrial?.EsValido ?? false;
                }
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// All four conditions must hold. A trial that has expired or was flagged as manipulated is not
    /// trial mode, even if the state was once Prueba.
    /// </summary>
    public bool EsModoPrueba => !EstaLicenciado && _estadoTrial != null && _estadoTrial.EsValido && _estadoInterno == EstadoLicencia.Prueba;

    public InformacionTrial? InfoTrial => _estadoTrial;

    /// <summary>
    /// Nombre del negocio que figura en la licencia activa.
    /// Cuando el POS está en modo prueba retorna un placeholder genérico.
    /// </summary>
    public string NombreNegocioLicenciado => _licenciaValidada?.NombreNegocio ?? "Negocio en Modo Evaluación";

    /// <summary>
    /// Plan comercial de la licencia activa.
    /// Sin licencia retorna un plan por defecto según el sistema esté o no en período de prueba.
    /// </summary>
    public string PlanActual => _licenciaValidada != null ? _licenciaValidada.Plan : (_estadoInterno == EstadoLicencia.Prueba ? "Estándar" : "Emprendedor");

    /// <summary>
    /// Número de terminal al cual fue amarrada cada llave comercial (1 = servidor principal).
    /// </summary>
    public int NumeroCajaAutorizado => _licenciaValidada?.NumeroCaja ?? 1;

    /// <summary>
    /// NumeroCaja 1 marks the main server license, so any higher number is an additional register.
    /// Without a license both this and EsLicenciaServidor are false.
    /// </summary>
    public bool EsLicenciaCajaAdicional => EstaLicenciado && (_licenciaValidada?.NumeroCaja ?? 1) > 1;

    public bool EsLicenciaServidor => EstaLicenciado && (_licenciaValidada?.NumeroCaja ?? 1) == 1;

    /// <summary>
    /// Without a license the limits default to 2 branches, 2 registers and 5 users.
    /// </summary>
    public int MaxSucursales => _licenciaValidada?.MaxSucursales ?? 2;

    public int MaxCajas => _licenciaValidada?.MaxCajas ?? 2;

    public int MaxUsuarios => _licenciaValidada?.MaxUsuarios ?? 5;

    public DateTime? SoporteHastaUtc => _licenciaValidada?.SoporteHastaUtc;

    /// <summary>
    /// Prefers the support end date and falls back to the license expiry date. It is null when the
    /// license has neither or when there is no license.
    /// </summary>
    public DateOnly? SoporteHasta => _licenciaValidada?.SoporteHastaUtc is { } soporteUtc
        ? DateOnly.FromDateTime(soporteUtc)
        : _licenciaValidada?.FechaVencimientoUtc is { } fin
            ? DateOnly.FromDateTime(fin)
            : null;

    public int? DiasRestantesSoporte
    {
        get
        {
            if (_licenciaValidada?.SoporteHastaUtc is not { } soporte)
            {
                return null;
            }
            // Subtracts whole dates, so the result is exact: support ending on day 10, checked on
            // day 7, gives 3. Past the end date it is negative.
            return (int)(soporte.Date - DateTime.UtcNow.Date).TotalDays;
        }
    }

    public DateTime? FechaVencimientoUtc => _licenciaValidada?.FechaVencimientoUtc;

    public bool EsPerpetua => _licenciaValidada?.EsPerpetua ?? false;

    /// <summary>
    /// A new empty list is returned on each call when there is no license.
    /// </summary>
    public IReadOnlyList<string> AddonsActivos => _licenciaValidada?.Addons ?? new List<string>();

    /// <summary>
    /// Strict comparison: with MaxCajas 2 and 2 registers already present, no more can be added.
    /// </summary>
    public bool PuedeAgregarCaja(int cajasActuales) => cajasActuales < MaxCajas;

    public bool PuedeAgregarSucursal(int sucursalesActuales) => sucursalesActuales < MaxSucursales;

    public bool PuedeAgregarUsuario(int usuariosActuales) => usuariosActuales < MaxUsuarios;

    public bool TieneAddon(string? claveAddon)
    {
        // A blank key means the feature needs no add-on, so it is always allowed.
        if (string.IsNullOrWhiteSpace(claveAddon))
        {
            return true;
        }

        if (_licenciaValidada == null || _estadoInterno != EstadoLicencia.Activa)
        {
            return false;
        }

        // Add-on keys match regardless of case.
        return _licenciaValidada.Addons.Any(a =>
            string.Equals(a, claveAddon, StringComparison.OrdinalIgnoreCase));
    }

    public bool PuedeOperarModulo(string? claveAddon)
    {
        if (string.IsNullOrWhiteSpace(claveAddon))
        {
            return true;
        }

        // During a valid trial every module is open, whatever add-on it needs.
        if (EsModoPrueba)
        {
            return true;
        }

        return TieneAddon(claveAddon);
    }

    public bool SoporteVigente()
    {
        if (EstaLicenciado && _licenciaValidada != null)
        {
            if (_licenciaValidada.SoporteHastaUtc is { } soporte)
            {
                // Support counts as current up to and including the exact support end instant.
                return DateTime.UtcNow <= soporte;
            }

            // A licensed terminal without a support date has support only if its license is
            // perpetual.
            return _licenciaValidada.EsPerpetua;
        }

        // Unlicensed terminals, trial ones included, report support as current unless locked,
        // revoked or marked as manipulated.
        return !_tamperLockActivado
               && _estadoInterno != EstadoLicencia.Revocada
               && _estadoInterno != EstadoLicencia.Manipulada;
    }

    /// <inheritdoc />
    public ResultadoOperacion<bool> ValidarPermisoCobro(int ticketsTotalesEmitidos = 0)
    {
        // The integrity check comes before any license logic, and its failure result is returned
        // unchanged.
        var blindaje = BlindajeIntegridad.ValidarIntegridadOperativa();
        if (!blindaje.IsExito)
        {
            return blindaje;
        }

        if (_tamperLockActivado)
        {
            if (_estadoInterno == EstadoLicencia.Revocada)
            {
                return ResultadoOperacion<bool>.Falla(
                    "La licencia de este equipo ha sido revocada de forma remota por la administración.",
                    "LICENCIA_REVOCADA");
            }
            else if (_estadoInterno == EstadoLicencia.Manipulada)
            {
                return ResultadoOperacion<bool>.Falla(
                    "Se detectó un cambio de reloj del sistema sospechoso con la licencia de este equipo bloqueada permanentemente.",
                    "TAMPERING_LOCK");
            }

            return ResultadoOperacion<bool>.Falla(
                "La operatividad de cobros y facturación está temporalmente restringida por vencimiento de suscripción o prueba gratuita.",
                "TRIAL_EXPIRED");
        }

        // 1. RUTA FÍSICA: Equipo licenciado comercialmente
        if (EstaLicenciado)
        {
            if (_licenciaValidada != null && !_licenciaValidada.EsPerpetua && _licenciaValidada.FechaVencimientoUtc.HasValue)
            {
                // The stored expiry goes through EvaluadorRelojTrial before it is compared with
                // the current time.
                var expiracionEfectiva = EvaluadorRelojTrial.ObtenerFechaExpiracionEfectivaUtc(_licenciaValidada.FechaVencimientoUtc.Value);

                if (DateTime.UtcNow > expiracionEfectiva)
                {
                    _estadoInterno = EstadoLicencia.Vencida;
                    // Locking here makes every later call fail at the lock check until a new
                    // activation or deactivation.
                    _tamperLockActivado = true;
                    var venceLocal = ManejadorFechasGalneRen.AFechaLocal(_licenciaValidada.FechaVencimientoUtc.Value);
                    var mensaje = $"Su licencia o suscripción corporativa expiró el {venceLocal:yyyy-MM-dd}. Renueve su licencia siguiendo las instrucciones del cuadro de Acerca De para reactivar los cobros.";
                    return ResultadoOperacion<bool>.Falla(mensaje, "LICENCIA_VENCIDA");
                }
            }

            // Loads the connection configuration on each call. An additional-register license is
            // refused on a machine configured as the main server.
            if (EsLicenciaCajaAdicional && ConfiguracionConexionLocal.Cargar().EsServidorPrincipal)
            {
                return ResultadoOperacion<bool>.Falla(
                    "Esta licencia corresponde a una caja adicional. Debe activarse en el equipo al cual fue emitida.",
                    "CAJA_INCORRECTA");
            }

            return ResultadoOperacion<bool>.Exito(true, "Operación comercial de ventas autorizada bajo licencia oficial.");
        }

        // 2. RUTA PROVISIONAL: Equipo en modo de prueba protegida
        _estadoTrial ??= EvaluadorRelojTrial.EvaluarEstado(
            _almacenTrial.Cargar() ?? new InformacionTrial(),
            DateTime.UtcNow);

        // The ticket count only ever rises. A smaller caller value, such as 0, leaves the stored
        // count as it is.
        if (ticketsTotalesEmitidos > _estadoTrial.TicketsEmitidos)
        {
            _estadoTrial.TicketsEmitidos = ticketsTotalesEmitidos;
        }
        _estadoTrial = EvaluadorRelojTrial.EvaluarEstado(_estadoTrial, DateTime.UtcNow);
        // The re-evaluated trial is saved on every unlicensed call, so a counter raised here
        // persists even when the sale is refused.
        _almacenTrial.Guardar(_estadoTrial);

        if (_estadoTrial.Estado == EstadoPeriodoPrueba.ManipulacionDetectada)
        {
            _estadoInterno = EstadoLicencia.Manipulada;
            return ResultadoOperacion<bool>.Falla(_estadoTrial.MensajeInformativo, "TAMPERING_LOCK");
        }

        if (!_estadoTrial.EsValido)
        {
            _estadoInterno = EstadoLicencia.Vencida;
            // An invalid trial that is not flagged as manipulation still returns the
            // TAMPERING_LOCK code, but it sets the state to Vencida, not Manipulada.
            return ResultadoOperacion<bool>.Falla(_estadoTrial.MensajeInformativo, "TAMPERING_LOCK");
        }

        _estadoInterno = EstadoLicencia.Prueba;
        return ResultadoOperacion<bool>.Exito(true, _estadoTrial.MensajeInformativo);
    }

    /// <inheritdoc />
    public ResultadoOperacion<bool> ValidarPermisoCobroConEvidencia(int ticketsTotalesEmitidos, DateTime? primerTicketUtc = null)
    {
        // The trial must exist before its dates can be repaired. This may load it even when the
        // terminal is licensed.
        if (_estadoTrial == null)
        {
            var cargado = _almacenTrial.Cargar();
            _estadoTrial = EvaluadorRelojTrial.EvaluarEstado(cargado ?? new InformacionTrial(), DateTime.UtcNow);
        }

        // La fecha del primer ticket puede reparar una fecha de inicio de prueba
        // extraviada o posterior a la primera venta registrada.
        if (primerTicketUtc.HasValue && primerTicketUtc.Value > DateTime.MinValue)
        {
            // The start moves only backwards. If the stored start is day 10 and the first ticket
            // is day 5, the start becomes day 5 and the expiry is recomputed from it with 30. A
            // ticket on day 12 changes nothing.
            if (_estadoTrial.FechaInicioUtc == DateTime.MinValue
                || primerTicketUtc.Value < _estadoTrial.FechaInicioUtc)
            {
                _estadoTrial.FechaInicioUtc = primerTicketUtc.Value;
                _estadoTrial.FechaExpiracionUtc = EvaluadorRelojTrial.CalcularFechaExpiracionUtc(
                    primerTicketUtc.Value, 30);
            }
        }

        if (ticketsTotalesEmitidos > _estadoTrial.TicketsEmitidos)
        {
            _estadoTrial.TicketsEmitidos = ticketsTotalesEmitidos;
        }

        // The repaired trial stays cached and is saved by ValidarPermisoCobro's trial path. When
        // the terminal is licensed, that path returns before saving, so the repair is not saved.
        return ValidarPermisoCobro(_estadoTrial.TicketsEmitidos);
    }

    /// <inheritdoc />
    public void RegistrarOperacionVenta()
    {
        // Counts sales only in trial mode, and only after the trial has been loaded.
        if (_estadoTrial != null && _estadoInterno == EstadoLicencia.Prueba)
        {
            _estadoTrial.TicketsEmitidos++;

            var ahoraUtc = DateTime.UtcNow;
            // The last-seen time only moves forward, so an earlier system clock does not pull it
            // back.
            if (ahoraUtc > _estadoTrial.UltimaFechaVistaUtc)
            {
                _estadoTrial.UltimaFechaVistaUtc = ahoraUtc;
            }

            _almacenTrial.Guardar(_estadoTrial);
        }
    }

    /// <inheritdoc />
    public Task<ResultadoOperacion<bool>> ActivarLicenciaAsync(string contenidoLicenciaOClave)
    {
        if (string.IsNullOrWhiteSpace(contenidoLicenciaOClave))
        {
            return Task.FromResult(ResultadoOperacion<bool>.Falla("No se detectó el código de licencia comercial.", "FORMATO_INCORRECTO"));
        }

        // The text is verified before anything is written, so an invalid key never replaces the
        // file on disk.
        var resultadoVerificacion = VerificarLicencia(contenidoLicenciaOClave);

        if (!resultadoVerificacion.IsExito || resultadoVerificacion.Datos == null)
        {
            return Task.FromResult(ResultadoOperacion<bool>.Falla(resultadoVerificacion.Mensaje, resultadoVerificacion.CodigoError ?? "VERIFICACION_FALLIDA"));
        }

        try
        {
            // State changes only after the write succeeds. If the write fails, the previous
            // license and state stay in place.
            File.WriteAllText(_rutaArchivoLicencia, contenidoLicenciaOClave.Trim());
            _licenciaValidada = resultadoVerificacion.Datos;
            _estadoInterno = EstadoLicencia.Activa;
            _tamperLockActivado = false;
            return Task.FromResult(ResultadoOperacion<bool>.Exito(true, $"¡Excelente! Se activó la licencia comercial del plan {_licenciaValidada.Plan} en caja {_licenciaValidada.NumeroCaja}."));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ResultadoOperacion<bool>.Falla("Ocurrió un error al grabar la licencia en disco: " + ex.Message, "ERROR_ESCRITURA_DISCO"));
        }
    }

    /// <inheritdoc />
    public Task<ResultadoOperacion<bool>> DesactivarLicenciaAsync()
    {
        try
        {
            if (File.Exists(_rutaArchivoLicencia))
            {
                File.Delete(_rutaArchivoLicencia);
            }
            _licenciaValidada = null;
            _tamperLockActivado = false;
            // Revalidar may still find a key in the per-user fallback folder and activate it
            // again. Otherwise it moves the terminal to the trial evaluation.
            Revalidar();
            return Task.FromResult(ResultadoOperacion<bool>.Exito(true, "Licencia desactivada. Este equipo quedó en modo de evaluación del dispensador comercial."));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ResultadoOperacion<bool>.Falla("Error al intentar borrar el archivo de licencia: " + ex.Message, "ERROR_LECTURA_DISCO"));
        }
    }

    private void Revalidar()
    {
        string rutaExiste = _rutaArchivoLicencia;
        if (!File.Exists(rutaExiste))
        {
            // When the configured file is missing, the per-user folder is also checked for a key.
            string rutaLocalUsuario = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen", "licencia.key");
            if (File.Exists(rutaLocalUsuario))
            {
                rutaExiste = rutaLocalUsuario;
            }
        }

        if (File.Exists(rutaExiste))
        {
            try
            {
                string contenidoArchivo = File.ReadAllText(rutaExiste);
                var res = VerificarLicencia(contenidoArchivo);

                if (res.IsExito && res.Datos != null)
                {
                    _licenciaValidada = res.Datos;
                    _estadoInterno = EstadoLicencia.Activa;
                    _tamperLockActivado = false;
                }
                else
                {
                    _licenciaValidada = null;
                    _tamperLockActivado = true;
                    // Only an expired license maps to Vencida. Format, signature and hardware
                    // failures all map to Manipulada, and every failure sets the lock.
                    if (res.CodigoError == "LICENCIA_VENCIDA")
                    {
                        _estadoInterno = EstadoLicencia.Vencida;
                    }
                    else
                    {
                        _estadoInterno = EstadoLicencia.Manipulada;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read or parse error is treated the same as a manipulated file.
                Trace.TraceWarning("[GalneRen] No se pudo leer ni mapear el archivo de licencia '" + rutaExiste + "': " + ex.Message);
                _licenciaValidada = null;
                _tamperLockActivado = true;
                _estadoInterno = EstadoLicencia.Manipulada;
            }
        }
        else
        {
            _licenciaValidada = null;
            _estadoTrial = _almacenTrial.Cargar();
            var hoy = DateTime.UtcNow;
            // A missing trial record starts from a new InformacionTrial. The evaluated result is
            // saved straight away.
            _estadoTrial = EvaluadorRelojTrial.EvaluarEstado(_estadoTrial ?? new InformacionTrial(), hoy);
            _almacenTrial.Guardar(_estadoTrial);

            if (_estadoTrial.Estado == EstadoPeriodoPrueba.ManipulacionDetectada)
            {
                _estadoInterno = EstadoLicencia.Manipulada;
            }
            else if (_estadoTrial.Estado == EstadoPeriodoPrueba.Expirado)
            {
                _estadoInterno = EstadoLicencia.Vencida;
            }
            else if (_estadoTrial.EsValido)
            {
                _estadoInterno = EstadoLicencia.Prueba;
            }
            else
            {
                // Pendiente is reached only when the evaluated trial is neither flagged, expired
                // nor valid.
                _estadoInterno = EstadoLicencia.Pendiente;
            }
        }
    }

    /// <inheritdoc />
    /// <summary>
    /// Consulta la condición de la llave comercial en línea contra el servidor de control de licenciamiento central.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> SincronizarEstadoLicenciaOnlineAsync(System.Threading.CancellationToken ct = default)
    {
        // Only a licensed terminal is checked online; otherwise success is reported without any
        // request.
        if (!EstaLicenciado || _licenciaValidada == null)
        {
            return ResultadoOperacion<bool>.Exito(true, "Sin licencia. Omitiendo comprobación en línea.");
        }

        try
        {
            // The short timeout keeps an unreachable server from delaying the caller by more than
            // about three seconds per attempt.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var urlServidor = ConfiguracionConexionLocal.Cargar().UrlServidorLicencias;
            if (string.IsNullOrWhiteSpace(urlServidor)) urlServidor = UrlServidorLicenciasPredeterminada;
            // Both the license id and the hardware id are URL-escaped path segments.
            string urlValidacion = $"{urlServidor.TrimEnd('/')}/validar/{Uri.EscapeDataString(_licenciaValidada.LicenciaId)}/{Uri.EscapeDataString(_hardwareId)}";

            using var response = await http.GetAsync(urlValidacion, ct);

            // Only 410 changes state. Every other status code, errors included, is reported as
            // success and leaves the offline license in force.
            if (response.StatusCode == System.Net.HttpStatusCode.Gone) // 410 Gone = Revocada explícitamente
            {
                _estadoInterno = EstadoLicencia.Revocada;
                _tamperLockActivado = true;
                return ResultadoOperacion<bool>.Falla(
                    "La licencia de este equipo ha sido revocada de forma remota por la administración.",
                    "LICENCIA_REVOCADA");
            }

            // A non-410 answer does not clear an earlier revocation; that state persists until
            // activation or deactivation.
            return ResultadoOperacion<bool>.Exito(true, "Sincronización remota validada con éxito.");
        }
        catch
        {
            // Falla de red o timeout: Conserva estado offline silenciosamente
            return ResultadoOperacion<bool>.Exito(true, "Operando bajo certificado firmado criptográficamente de forma local.");
        }
    }

    /// <summary>
    /// Declared async void to fit the timer callback signature, so the catch below is all that
    /// stops an exception from escaping.
    /// </summary>
    private async void AuditarBackgroundAsync(object? state)
    {
        if (!EstaLicenciado)
        {
            return;
        }

        try
        {
            await SincronizarEstadoLicenciaOnlineAsync();
        }
        catch { /* El Timer de background no debe propagar excepciones no manejadas a la aplicación */ }
    }

    private ResultadoOperacion<DtoLicenciaCaja> VerificarLicencia(string textoLicencia)
    {
        // Unpacking receives this machine's hardware id, and a null result means the text could
        // not be read as a license.
        var objeto = CriptografiaLicencias.DesempaquetarLicencia(textoLicencia, _hardwareId);
        if (objeto == null)
        {
            return ResultadoOperacion<DtoLicenciaCaja>.Falla(
                "Formato de licencia inválido. Pegue la clave completa generada por el licenciador.",
                "FORMATO_INCORRECTO");
        }

        // The signature is tried against the current canonical string first and the legacy one
        // second. Either match is accepted.
        bool firmaOk = CriptografiaLicencias.VerificarFirma(objeto.ObtenerCadenaCanonica(), objeto.FirmaDigital);
        if (!firmaOk)
        {
            firmaOk = CriptografiaLicencias.VerificarFirma(objeto.ObtenerCadenaCanonicaLegacy(), objeto.FirmaDigital);
        }

        // No field of the license is trusted until its signature has been verified.
        if (!firmaOk)
        {
            return ResultadoOperacion<DtoLicenciaCaja>.Falla(
                "La firma digital o verificación matemática de la licencia es inválida.",
                "FIRMA_INVALIDA");
        }

        // Se rechazan licencias sin huella, universales o emitidas para otro equipo.
        if (string.IsNullOrWhiteSpace(objeto.HardwareId) ||
            string.Equals(objeto.HardwareId, "UNIVERSAL", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(objeto.HardwareId, _hardwareId, StringComparison.OrdinalIgnoreCase))
        {
            // The short message names the hardware id in the license. The detail adds this
            // machine's id and its readable hardware summary for support.
            string lineaEquipoTitle = "Equipo no autorizado (" + objeto.HardwareId + ").";
            return ResultadoOperacion<DtoLicenciaCaja>.Falla(
                lineaEquipoTitle,
                "HARDWARE_INCORRECTO",
                null,
                $"Esta licencia fue emitida para el HardwareId {objeto.HardwareId}, pero este equipo es {_hardwareId}.\n{_fichaHardware.ResumenLegible}");
        }

        // Se bloquea la licencia si su fecha de vencimiento efectiva ya pasó.
        if (!objeto.EsPerpetua && objeto.FechaVencimientoUtc is { } fechaVencimiento)
        {
            // The same effective-expiry rule as ValidarPermisoCobro, so activation and
            // revalidation refuse a key that cobro would also reject.
            var expiracionEfectiva = EvaluadorRelojTrial.ObtenerFechaExpiracionEfectivaUtc(fechaVencimiento);
            if (DateTime.UtcNow > expiracionEfectiva)
            {
                var venceLocal = ManejadorFechasGalneRen.AFechaLocal(fechaVencimiento);
                return ResultadoOperacion<DtoLicenciaCaja>.Falla(
                    "La licencia o suscripción de la acreencia vencida o ya concluyó el " + venceLocal.ToString("yyyy-MM-dd") + ". Solicite la renovación a su distribuidor.",
                    "LICENCIA_VENCIDA");
            }
        }

        return ResultadoOperacion<DtoLicenciaCaja>.Exito(objeto, "Licencia válida y autorizada.");
    }
}
