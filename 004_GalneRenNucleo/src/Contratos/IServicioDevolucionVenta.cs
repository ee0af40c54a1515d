using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Gestiona las devoluciones de ventas previamente concretadas (sobre un ticket histórico, no una
/// venta recién guardada en POS). Maneja devoluciones parciales o totales, reembolso en efectivo y
/// reverso digital proporcional, autorización PIN para exceder el ticket, y reversa de puntos
/// para auditoría.
/// </summary>
public interface IServicioDevolucionVenta
{
    /// <summary>
    /// Busca un ticket por folio o Guid de la venta y devuelve sus líneas con lo ya
    /// devuelto/a devolver de cada una.
    /// </summary>
    Task<ResultadoOperacion<DtoConsultaTicketDevolucion>> ConsultarTicketParaDevolucionAsync(
        string folioOTicketId,
        string? sucursalId = null);

    /// <summary>
    /// Procesa la devolución: valida capacidad por línea, calcula el reembolso y su
    /// desglose efectivo/digital, revierte stock y puntos y marca la venta como devuelta
    /// total o parcialmente.
    /// </summary>
    /// <param name="dto">Datos de la solicitud (líneas, formas de reembolso, PIN opcional).</param>
    /// <param name="pinSupervisor">
    /// PIN ya validado por el caller. Participa en la auditoría de excedente sobre el ticket original.
    /// </param>
    Task<ResultadoOperacion<DtoResultadoDevolucionVenta>> ProcesarDevolucionAsync(
        DtoSolicitudDevolucionVenta dto,
        string? pinSupervisor = null);

    /// <summary>
    /// Obtiene una devolución ya procesada por su folio único (ej. "DEV-00001").
    /// </summary>
    Task<ResultadoOperacion<DevolucionVenta>> ObtenerDevolucionPorFolioAsync(string folio, string? sucursalId = null);
}
