using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Orquesta el módulo de Control de Asistencia: sincroniza marcajes desde el checador y
/// genera el reporte de asistencias en memoria.
/// </summary>
/// <remarks>
/// - Las fechas de presentación siempre pasan por ManejadorFechasGalneRen.
/// - El reporte NO se construye en SQL: los marcajes se piden a la BD y se agrupan/calculan en memoria.
/// - Los errores de red del checador caen en ResultadoOperacion.
/// </remarks>
public class ServicioControlAsistencia : IServicioControlAsistencia
{
    private readonly IAdaptadorChecador _adaptador;
    private readonly IRepositorioAsistencia _repositorio;
    private readonly ILogger<ServicioControlAsistencia> _logger;

    public ServicioControlAsistencia(
        IAdaptadorChecador adaptador,
        IRepositorioAsistencia repositorio,
        ILogger<ServicioControlAsistencia> logger)
    {
        _adaptador = adaptador;
        _repositorio = repositorio;
        _logger = logger;
    }

    /// <summary>
    /// Prueba la conexión con el checador usando las opciones indicadas o, si no se indican,
    /// el dispositivo configurado en BD.
    /// </summary>
    public async Task<ResultadoOperacion<DtoEstadoChecador>> ProbarConexionAsync(
        DtoOpcionesConexionChecador? opciones = null, CancellationToken ct = default)
    {
        try
        {
            if (opciones == null)
            {
                ResultadoOperacion<DtoOpcionesConexionChecador> optsBd = await ObtenerOpcionesConexionAsync();
                // The error message and code are passed through, falling back to fixed text when
                // they are missing.
                if (!optsBd.IsExito || optsBd.Datos == null)
                    return ResultadoOperacion<DtoEstadoChecador>.Falla(
                        optsBd.Mensaje ?? "Falta configuración del checador.", optsBd.CodigoError ?? "SIN_CONFIG");

                opciones = optsBd.Datos;
            }

            // Options passed in are used as given. Only a null value loads the device stored in
            // the database.
            return await _adaptador.ObtenerEstadoAsync(opciones, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error probando conexion al checador");
            return ResultadoOperacion<DtoEstadoChecador>.Falla(
                $"Error probando la conexión: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_INTERNO);
        }
    }

    /// <summary>
    /// Descarga todos los usuarios registrados en el checador (NUNCA la base de datos), usando la
    /// configuración de conexión guardada del dispositivo principal. No persiste nada: solo devuelve la
    /// lista para que la UI pueda vincularlos a empleados del sistema.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoUsuarioChecador>>> DescargarUsuariosDispositivoAsync(CancellationToken ct = default)
    {
        try
        {
            ResultadoOperacion<DtoOpcionesConexionChecador> opciones = await ObtenerOpcionesConexionAsync();
            if (!opciones.IsExito || opciones.Datos == null)
                return ResultadoOperacion<List<DtoUsuarioChecador>>.Falla(
                    opciones.Mensaje ?? "Falta configuración del checador.", opciones.CodigoError ?? "SIN_CONFIG");

            return await _adaptador.DescargarUsuariosAsync(opciones.Datos, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error descargando usuarios del checador");
            return ResultadoOperacion<List<DtoUsuarioChecador>>.Falla(
                $"Error descargando usuarios del checador: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_INTERNO);
        }
    }

    /// <summary>
    /// Descarga los marcajes desde el checador, los enlaza al dispositivo configurado, los enriquece
    /// con los vínculos empleado-checador y registra la última sincronización del dispositivo.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoMarcajeChecador>>> DescargarMarcajesDispositivoAsync(CancellationToken ct = default)
    {
        try
        {
            // 1) Tomar la configuración de conexión desde BD (IP puerto password).
            ResultadoOperacion<DtoDispositivoChecador> operacionDispositivo = await _repositorio.ObtenerDispositivoPrincipalAsync();
            // If no device is configured, an empty DTO is used and the failure comes from the
            // adapter instead of from here. Its Id then stays empty, which skips step 5.
            DtoDispositivoChecador dispositivo = operacionDispositivo.Datos ?? new DtoDispositivoChecador();

            var opciones = new DtoOpcionesConexionChecador
            {
                Ip = dispositivo.Ip,
                Puerto = dispositivo.Puerto,
                Password = dispositivo.Password,
                TimeoutSegundos = 15
            };

            // 2) Descargar los marcajes crudos desde el dispositivo.
            ResultadoOperacion<List<DtoMarcajeChecador>> descarga = await _adaptador.DescargarMarcajesAsync(opciones, ct);
            if (!descarga.IsExito || descarga.Datos == null)
                return ResultadoOperacion<List<DtoMarcajeChecador>>.Falla(
                    descarga.Mensaje ?? "No se pudo descargar los marcajes del checador.",
                    descarga.CodigoError ?? ErroresAsistenciaGalneRen.ERROR_INTERNO);

            List<DtoMarcajeChecador> marcajes = descarga.Datos;

            // 3) Marcar el DispositivoId de cada marcaje.
            foreach (DtoMarcajeChecador marcaje in marcajes)
                marcaje.DispositivoId = dispositivo.Id;

            // 4) Enriquecer EmpleadoId desde los vínculos empleado-checador.
            try
            {
                ResultadoOperacion<List<DtoEmpleadoVinculoChecador>> vinculos = await _repositorio.ObtenerVinculosEmpleadosAsync();
                if (vinculos.IsExito && vinculos.Datos != null && vinculos.Datos.Count > 0)
                {
                    // ToDictionary throws on a repeated ChecadorUserId. The catch below handles
                    // it, and the punches are then returned without EmpleadoId or names.
                    Dictionary<long, DtoEmpleadoVinculoChecador> mapa =
                        vinculos.Datos.ToDictionary(v => v.ChecadorUserId, v => v);

                    foreach (DtoMarcajeChecador marcaje in marcajes)
                    {
                        if (mapa.TryGetValue(marcaje.ChecadorUserId, out DtoEmpleadoVinculoChecador? vinculo))
                        {
                            // The name is replaced only when the link has one, so the name
                            // reported by the device is otherwise kept.
                            marcaje.EmpleadoId = vinculo.EmpleadoId;
                            if (!string.IsNullOrWhiteSpace(vinculo.NombreEmpleado))
                                marcaje.NombreEmpleado = vinculo.NombreEmpleado;
                        }
                    }
                }
            }
            catch (Exception exVinculos)
            {
                // El vínculo es un enriquecimiento; su falla no impide devolver los marcajes.
                _logger.LogWarning(exVinculos, "[ControlAsistencia] No se pudieron enriquecer los vínculos empleado-checador");
            }

            // 5) Registrar la última sincronización del dispositivo.
            if (!string.IsNullOrEmpty(dispositivo.Id))
            {
                // The sync time is recorded in UTC and only after a successful download. A failure
                // in enrichment still counts as a sync.
                await _repositorio.ActualizarUltimaSincronizacionAsync(dispositivo.Id, DateTime.UtcNow);
            }

            return ResultadoOperacion<List<DtoMarcajeChecador>>.Exito(
                marcajes, $"{marcajes.Count} marcaje(s) descargado(s) del checador correctamente.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error descargando marcajes");
            return ResultadoOperacion<List<DtoMarcajeChecador>>.Falla(
                $"Error descargando marcajes del checador: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_INTERNO);
        }
    }

    /// <summary>
    /// Descarga los marcajes del checador con DescargarMarcajesDispositivoAsync y devuelve cuántos se sincronizaron.
    /// </summary>
    /// <returns>Cantidad de marcajes sincronizados o el error exacto del adaptador/red.</returns>
    public async Task<ResultadoOperacion<int>> SincronizarChecadorAsync(CancellationToken ct = default)
    {
        // The download does the device work; this method stores its punches and reuses the same
        // error code.
        ResultadoOperacion<List<DtoMarcajeChecador>> descargaFotos = await DescargarMarcajesDispositivoAsync(ct);
        if (!descargaFotos.IsExito || descargaFotos.Datos == null)
            return ResultadoOperacion<int>.Falla(descargaFotos.Mensaje, descargaFotos.CodigoError ?? ErroresAsistenciaGalneRen.ERROR_INTERNO);

        return await _repositorio.GuardarMarcajesLoteAsync(descargaFotos.Datos);
    }

    /// <summary>
    /// Genera el reporte de asistencias en memoria a partir de marcajes ya descargados.
    /// </summary>
    /// <remarks>
    /// Método puro (sin async): agrupa por colaborador (EmpleadoId o UserId como respaldo) y por día
    /// local de UTC a local. Soporta distintos IDs de usuario dentro del mismo rango.
    /// </remarks>
    public List<DtoReporteAsistenciaDia> GenerarReporteEnMemoria(
        IEnumerable<DtoMarcajeChecador> marcajes,
        DateTime fechaInicioLocal,
        DateTime fechaFinLocal,
        string? empleadoId = null,
        int toleranciaMinutosRetardo = 10,
        TimeSpan? horaEntradaEsperada = null)
    {
        // A null input gives an empty list instead of an exception. The same rule applies in
        // FiltrarMarcajesEnMemoria.
        if (marcajes == null) return new List<DtoReporteAsistenciaDia>();

        // Only the date part of each bound is used, so any time of day passed in is ignored.
        DateTime inicio = fechaInicioLocal.Date;
        DateTime fin = fechaFinLocal.Date;

        return marcajes
            .Where(m =>
            {
                // The day is taken after converting to local time, so a punch at 02:00 UTC can
                // land on the previous local day.
                DateTime dLocal = ManejadorFechasGalneRen.AFechaLocal(m.FechaHoraUtc).Date;
                // Both ends are inclusive whole local days. A range from the 3rd to the 5th keeps
                // everything from the 3rd at 00:00 to the 5th at 23:59:59.
                if (dLocal < inicio || dLocal > fin) return false;

                if (!string.IsNullOrEmpty(empleadoId))
                {
                    // The filter matches either the linked EmpleadoId or the device UserId as
                    // text. For example, "25" selects employee "25" and also unlinked user 25.
                    if (m.EmpleadoId != empleadoId &&
                        m.ChecadorUserId.ToString() != empleadoId)
                        return false;
                }

                return true;
            })
            .GroupBy(m =>
            {
                // EmpleadoId enriquecido desde los vínculos; si no está vinculado, caemos a ChecadorUserId.
                string colaboradorCanonico = string.IsNullOrEmpty(m.EmpleadoId)
                    ? $"U{m.ChecadorUserId}"
                    : m.EmpleadoId;
                // NombreEmpleado is part of the key, so punches with the same canonical id but
                // different names on the same day become separate rows.
                return (EmpId: colaboradorCanonico, m.NombreEmpleado,
                        FechaLocal: ManejadorFechasGalneRen.AFechaLocal(m.FechaHoraUtc).Date);
            })
            .Select(g =>
            {
                // Punches are sorted by UTC so that first and last follow real chronological
                // order, even across a local clock change.
                List<DtoMarcajeChecador> ordenados = g.OrderBy(m => m.FechaHoraUtc).ToList();
                DtoMarcajeChecador primero = ordenados.First();
                DtoMarcajeChecador ultimo = ordenados.Last();

                DateTime pLocal = ManejadorFechasGalneRen.AFechaLocal(primero.FechaHoraUtc);
                DateTime uLocal = ManejadorFechasGalneRen.AFechaLocal(ultimo.FechaHoraUtc);

                double horas = 0;
                // With a single punch there is no exit, so hours stay at 0 instead of becoming a
                // zero-length span.
                if (ordenados.Count > 1)
                {
                    // Hours are rounded to 2 decimals. From 08:55 to 17:25 this gives 8.5.
                    horas = Math.Round((uLocal - pLocal).TotalHours, 2);
                }

                // Cálculo de retardo basado en la hora de entrada esperada y tolerancia.
                int minutosRetardo = 0;
                if (horaEntradaEsperada.HasValue)
                {
                    // FechaLocal is a date at midnight, so adding the TimeSpan gives the expected
                    // entry on that same day.
                    DateTime horaEntradaReferencia = g.Key.FechaLocal.Add(horaEntradaEsperada.Value);
                    DateTime horaLimiteConTolerancia = horaEntradaReferencia.AddMinutes(toleranciaMinutosRetardo);

                    if (pLocal > horaLimiteConTolerancia)
                    {
                        // Lateness counts from the expected entry time, not from the tolerance
                        // limit. With entry 09:00 and a tolerance of 10, a first punch at 09:12
                        // gives 12 minutes, while 09:08 gives 0 because it never passes the limit.
                        minutosRetardo = (int)Math.Max(0, (pLocal - horaEntradaReferencia).TotalMinutes);
                    }
                }

                return new DtoReporteAsistenciaDia
                {
                    FechaLocal = g.Key.FechaLocal,
                    EmpleadoId = g.Key.EmpId,
                    NombreEmpleado = string.IsNullOrWhiteSpace(g.Key.NombreEmpleado)
                        ? $"UserId {primero.ChecadorUserId}"
                        : g.Key.NombreEmpleado,
                    PrimerMarcajeLocal = pLocal,
                    // Solo una checada no es "salida registrada": dejamos Ultimo null.
                    UltimoMarcajeLocal = ordenados.Count > 1 ? uLocal : null,
                    TotalHorasLaboradas = horas,
                    CantidadMarcajes = ordenados.Count,
                    HoraEntradaEsperada = horaEntradaEsperada,
                    MinutosRetardo = minutosRetardo,
                    MarcajesDetalle = ordenados
                };
            })
            .OrderByDescending(r => r.FechaLocal)
            .ThenBy(r => r.PrimerMarcajeLocal)
            .ToList();
    }

    /// <summary>
    /// This uses the same local-day and employee filter as the report but does no grouping, and it
    /// returns newest first by UTC.
    /// </summary>
    public List<DtoMarcajeChecador> FiltrarMarcajesEnMemoria(
        IEnumerable<DtoMarcajeChecador> marcajes,
        DateTime fechaInicioLocal,
        DateTime fechaFinLocal,
        string? empleadoId = null)
    {
        if (marcajes == null) return new List<DtoMarcajeChecador>();

        DateTime inicio = fechaInicioLocal.Date;
        DateTime fin = fechaFinLocal.Date;

        return marcajes
            .Where(m =>
            {
                DateTime dLocal = ManejadorFechasGalneRen.AFechaLocal(m.FechaHoraUtc).Date;
                if (dLocal < inicio || dLocal > fin) return false;

                if (!string.IsNullOrEmpty(empleadoId))
                {
                    if (m.EmpleadoId != empleadoId && m.ChecadorUserId.ToString() != empleadoId)
                        return false;
                }

                return true;
            })
            .OrderByDescending(m => m.FechaHoraUtc)
            .ToList();
    }

    /// <summary>
    /// Generación del reporte: consulta los marcajes ya persistidos (UTC) en el rango local indicado
    /// y los agrupa en memoria con GenerarReporteEnMemoria. No toca el checador.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoReporteAsistenciaDia>>> ObtenerReporteAsistenciasAsync(
        DateTime fechaInicioLocal,
        DateTime fechaFinLocal,
        string? empleadoId = null,
        int toleranciaMinutosRetardo = 10,
        TimeSpan? horaEntradaEsperada = null)
    {
        try
        {
            // Convertir el rango local a UTC y pedir los marcajes al repositorio.
            (DateTime fechaInicioUtc, DateTime fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(
                fechaInicioLocal, fechaFinLocal);

            ResultadoOperacion<List<DtoMarcajeChecador>> marcajes =
                await _repositorio.ObtenerMarcajesFiltradosAsync(fechaInicioUtc, fechaFinUtc, empleadoId);

            if (!marcajes.IsExito || marcajes.Datos == null)
                return ResultadoOperacion<List<DtoReporteAsistenciaDia>>.Falla(
                    marcajes.Mensaje ?? "No se pudieron obtener los marcajes para el reporte.",
                    marcajes.CodigoError ?? ErroresAsistenciaGalneRen.ERROR_BASE_DATOS);

            // The original local dates are passed here, not the UTC ones, because the grouping
            // works on local days.
            List<DtoReporteAsistenciaDia> reporte = GenerarReporteEnMemoria(
                marcajes.Datos, fechaInicioLocal, fechaFinLocal, empleadoId,
                toleranciaMinutosRetardo, horaEntradaEsperada);

            return ResultadoOperacion<List<DtoReporteAsistenciaDia>>.Exito(reporte, "Operación completada correctamente.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error obteniendo el reporte de asistencias");
            return ResultadoOperacion<List<DtoReporteAsistenciaDia>>.Falla(
                $"Error obteniendo el reporte de asistencias: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_BASE_DATOS);
        }
    }

    /// <summary>
    /// Obtiene los marcajes crudos (UTC) en el rango local y busca o filtra opcionalmente por UserId o EmpleadoId.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoMarcajeChecador>>> ObtenerMarcajesCrudosAsync(
        DateTime fechaInicioLocal,
        DateTime fechaFinLocal,
        string? empleadoId = null)
    {
        try
        {
            (DateTime fechaInicioUtc, DateTime fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(
                fechaInicioLocal, fechaFinLocal);

            ResultadoOperacion<List<DtoMarcajeChecador>> marcajes =
                await _repositorio.ObtenerMarcajesFiltradosAsync(fechaInicioUtc, fechaFinUtc, empleadoId);

            // The repository result is returned as is, keeping its own message and error code.
            return marcajes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error obteniendo marcajes crudos");
            return ResultadoOperacion<List<DtoMarcajeChecador>>.Falla(
                $"Error obteniendo los marcajes crudos: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_BASE_DATOS);
        }
    }


    // ---------------- Configuración del checador principal ----------------

    /// <summary>
    /// Obtiene la configuración actual del checador principal desde base de datos.
    /// </summary>
    public async Task<ResultadoOperacion<DtoDispositivoChecador>> ObtenerConfiguracionChecadorAsync()
    {
        try
        {
            ResultadoOperacion<DtoDispositivoChecador> operacion = await _repositorio.ObtenerDispositivoPrincipalAsync();
            // A missing device still succeeds, with an empty DTO, so the UI can show blank fields.
            return ResultadoOperacion<DtoDispositivoChecador>.Exito(operacion.Datos ?? new DtoDispositivoChecador(), "Operación completada correctamente.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error obteniendo la configuración del checador");
            return ResultadoOperacion<DtoDispositivoChecador>.Falla(
                $"Error obteniendo la configuración del checador: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_BASE_DATOS);
        }
    }

    /// <summary>
    /// Guarda en BD los datos de conexión del checador principal (IP y puerto).
    /// </summary>
    public async Task<ResultadoOperacion<DtoDispositivoChecador>> GuardarConfiguracionChecadorAsync(DtoDispositivoChecador dto)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(dto.Ip))
                return ResultadoOperacion<DtoDispositivoChecador>.Falla("La IP del checador es obligatoria.", ErroresAsistenciaGalneRen.ERROR_CONFIGURACION);

            // Port 0 and values above 65535 are rejected, the valid range is 1 to 65535. Password
            // is not checked.
            if (dto.Puerto <= 0 || dto.Puerto > 65535)
                return ResultadoOperacion<DtoDispositivoChecador>.Falla("El puerto debe estar entre 1 y 65535.", ErroresAsistenciaGalneRen.ERROR_CONFIGURACION);

            return await _repositorio.GuardarDispositivoPrincipalAsync(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error guardando la configuración del checador");
            return ResultadoOperacion<DtoDispositivoChecador>.Falla(
                $"Error guardando la configuración del checador: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_BASE_DATOS);
        }
    }

    // ---------------- Vínculo Checador <-> Empleado ----------------

    /// <summary>
    /// Vincula un empleado del sistema con un UserId del checador.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> VincularEmpleadoAsync(string empleadoId, long checadorUserId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(empleadoId))
                return ResultadoOperacion<bool>.Falla("El código de empleado es obligatorio.", ErroresAsistenciaGalneRen.ERROR_CONFIGURACION);

            // UserId 0 and negative values are rejected, since device ids start at 1.
            if (checadorUserId <= 0)
                return ResultadoOperacion<bool>.Falla("El código de UserId del checador debe ser mayor a 0.", ErroresAsistenciaGalneRen.ERROR_CONFIGURACION);

            return await _repositorio.GuardarVinculoEmpleadoAsync(empleadoId, checadorUserId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ControlAsistencia] Error vinculando empleado con checador");
            return ResultadoOperacion<bool>.Falla(
                $"Error vinculando el empleado con el checador: {ex.Message}", ErroresAsistenciaGalneRen.ERROR_BASE_DATOS);
        }
    }

    // ---------------- auxiliares privados ----------------

    /// <summary>
    /// Resuelve las opciones de conexión desde la configuración del dispositivo en BD.
    /// </summary>
    private async Task<ResultadoOperacion<DtoOpcionesConexionChecador>> ObtenerOpcionesConexionAsync()
    {
        ResultadoOperacion<DtoDispositivoChecador> operacionDispositivo = await _repositorio.ObtenerDispositivoPrincipalAsync();
        // A missing device yields empty options and never a failure from this method, so the
        // callers' SIN_CONFIG check only applies if that changes.
        DtoDispositivoChecador dispositivo = operacionDispositivo.Datos ?? new DtoDispositivoChecador();

        var opciones = new DtoOpcionesConexionChecador
        {
            Ip = dispositivo.Ip,
            Puerto = dispositivo.Puerto,
            Password = dispositivo.Password,
            TimeoutSegundos = 10
        };

        return ResultadoOperacion<DtoOpcionesConexionChecador>.Exito(opciones, "Operación completada correctamente.");
    }
}
