using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Integración con dispositivos biométricos ZKTeco (checador) para control de asistencia.
/// </summary>
public interface IServicioControlAsistencia
{
    /// <summary>
    /// Verifica si el checador está encendido y conectado a la red en la dirección IP configurada.
    /// </summary>
    Task<ResultadoOperacion<DtoEstadoChecador>> ProbarConexionAsync(DtoOpcionesConexionChecador? opciones = null, CancellationToken ct = default);

    /// <summary>
    /// Lee los usuarios dados de alta directamente desde la memoria del dispositivo ZKTeco.
    /// </summary>
    Task<ResultadoOperacion<List<DtoUsuarioChecador>>> DescargarUsuariosDispositivoAsync(CancellationToken ct = default);

    /// <summary>
    /// Lee los registros de asistencia (marcajes en crudo) directamente de la memoria del dispositivo ZKTeco.
    /// </summary>
    Task<ResultadoOperacion<List<DtoMarcajeChecador>>> DescargarMarcajesDispositivoAsync(CancellationToken ct = default);

    /// <summary>
    /// Sincroniza de manera masiva los usuarios (empleados) y marcajes (asistencias) almacenados en el dispositivo al sistema local con upsert.
    /// </summary>
    Task<ResultadoOperacion<int>> SincronizarChecadorAsync(CancellationToken ct = default);

    /// <summary>
    /// Genera en memoria el reporte de asistencias a partir de los marcajes recibidos.
    /// </summary>
    List<DtoReporteAsistenciaDia> GenerarReporteEnMemoria(
        IEnumerable<DtoMarcajeChecador> marcajes,
        DateTime fechaInicioLocal,
        DateTime fechaFinLocal,
        string? empleadoId = null,
        int toleranciaMinutosRetardo = 10,
        TimeSpan? horaEntradaEsperada = null);

    /// <summary>
    /// Filtra en memoria los marcajes recibidos por rango de fechas y empleado.
    /// </summary>
    List<DtoMarcajeChecador> FiltrarMarcajesEnMemoria(
        IEnumerable<DtoMarcajeChecador> marcajes,
        DateTime fechaInicioLocal,
        DateTime fechaFinLocal,
        string? empleadoId = null);

    /// <summary>
    /// Genera el reporte de asistencias (entradas, salidas, tiempos acumulados, tardanzas y faltas) filtrado por fechas y empleado.
    /// </summary>
    Task<ResultadoOperacion<List<DtoReporteAsistenciaDia>>> ObtenerReporteAsistenciasAsync(
        DateTime fechaInicioLocal, 
        DateTime fechaFinLocal, 
        string? empleadoId = null, 
        int toleranciaMinutosRetardo = 10,
        TimeSpan? horaEntradaEsperada = null);

    /// <summary>
    /// Obtiene un listado de los marcajes crudos almacenados en la base de datos local.
    /// </summary>
    Task<ResultadoOperacion<List<DtoMarcajeChecador>>> ObtenerMarcajesCrudosAsync(
        DateTime fechaInicioLocal, 
        DateTime fechaFinLocal, 
        string? empleadoId = null);

    /// <summary>
    /// Obtiene la configuración de conexión del checador registrada en el sistema.
    /// </summary>
    Task<ResultadoOperacion<DtoDispositivoChecador>> ObtenerConfiguracionChecadorAsync();

    /// <summary>
    /// Guarda o actualiza la configuración de conexión del checador ZKTeco.
    /// </summary>
    Task<ResultadoOperacion<DtoDispositivoChecador>> GuardarConfiguracionChecadorAsync(DtoDispositivoChecador dto);

    /// <summary>
    /// Vincula o reasigna un empleado local del sistema a un identificador único (PIN) de ZKTeco.
    /// </summary>
    Task<ResultadoOperacion<bool>> VincularEmpleadoAsync(string empleadoId, long checadorUserId);
}
