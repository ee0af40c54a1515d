using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Interfaz para el servicio de cajas y turnos.
/// </summary>
public interface IServicioCaja
{
    /// <summary>
    /// Obtiene el turno activo para una caja específica.
    /// </summary>
    /// <param name="cajaId">ID de la caja (Opcional. Si se omite, usa la preferencia activa del equipo).</param>
    /// <returns>Resultado con el turno si existe.</returns>
    Task<ResultadoOperacion<TurnoCaja>> ObtenerTurnoActivoAsync(string? cajaId = null);

    /// <summary>
    /// Abre un nuevo turno en una caja.
    /// </summary>
    /// <param name="dto">Datos para la apertura.</param>
    /// <returns>Resultado con el ID del turno abierto.</returns>
    Task<ResultadoOperacion<string>> AbrirTurnoAsync(DtoAperturaTurno dto);

    /// <summary>
    /// Registra un movimiento de efectivo (Entrada o Salida) en el turno actual.
    /// </summary>
    /// <param name="dto">Datos del movimiento.</param>
    /// <returns>Resultado con el ID del movimiento generado.</returns>
    Task<ResultadoOperacion<string>> RegistrarMovimientoAsync(DtoMovimientoCaja dto);

    /// <summary>
    /// Obtiene un resumen matemático completo del turno actual antes de cerrarlo.
    /// </summary>
    /// <returns>Resultado con el resumen calculado (Esperado, Débitos, Créditos).</returns>
    Task<ResultadoOperacion<DtoResumenTurno>> ObtenerResumenTurnoActualAsync();

    /// <summary>
    /// Realiza el corte de caja, cierra el turno y genera la información para impresión.
    /// </summary>
    /// <param name="dto">Datos del conteo físico.</param>
    /// <returns>Información estructurada para impresión del ticket.</returns>
    Task<ResultadoOperacion<DtoCorteImpresion>> RealizarCorteAsync(DtoRealizarCorte dto);

    /// <summary>
    /// Rectifica un arqueo de corte de caja previamente cerrado en caso de error humano.
    /// </summary>
    /// <param name="dto">Datos del ajuste.</param>
    /// <returns>Resultado con el success.</returns>
    Task<ResultadoOperacion<bool>> RectificarArqueoCorteAsync(DtoRectificarCorte dto);

    /// <summary>
    /// Obtiene el historial de cortes de caja registrados.
    /// </summary>
    /// <param name="cajaId">Filtro opcional por caja.</param>
    /// <param name="desde">Fecha inicio.</param>
    /// <param name="hasta">Fecha fin.</param>
    /// <returns>Lista de cortes.</returns>
    Task<ResultadoOperacion<IEnumerable<DtoHistorialCorte>>> ObtenerHistorialCortesAsync(string? cajaId = null, DateTime? desde = null, DateTime? hasta = null);

    /// <summary>
    /// Determina si el arqueo ciego (ocultar cantidades del sistema en el corte) está activo.
    /// </summary>
    /// <returns>True si está activo; de lo contrario falso.</returns>
    Task<ResultadoOperacion<bool>> EsCorteCiegasActivadoAsync();

    /// <summary>
    /// Obtiene un corte existente para reimpresión.
    /// </summary>
    /// <param name="corteId">ID del corte.</param>
    /// <returns>Datos del corte formateados para imprimir.</returns>
    Task<ResultadoOperacion<DtoCorteImpresion>> ObtenerCorteParaReimpresionAsync(string corteId);

    /// <summary>
    /// Obtiene el kardex detallado de efectivo físico en cajón de un turno.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoMovimientoKardexCaja>>> ObtenerKardexTurnoAsync(string? turnoId = null);

    /// <summary>
    /// Obtiene la conciliación de caja turno conciliando fondos y ventas (Efectivo vs Digital).
    /// </summary>
    Task<ResultadoOperacion<DtoConciliacionCajaTurno>> ObtenerConciliacionTurnoAsync(string? turnoId = null);
}
