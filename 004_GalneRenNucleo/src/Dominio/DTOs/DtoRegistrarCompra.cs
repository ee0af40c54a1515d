using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.DTOs;

// =============================================
// MODULO DE COMPRAS - Documentos Fiscales
// =============================================

/// <summary>
/// DTO para registrar una compra a proveedor (documento fiscal)
/// </summary>
public record DtoRegistrarCompra
{
    /// <summary>ID de orden de compra</summary>
    public string? OrdenId { get; init; }

    /// <summary>ID del proveedor de la compra</summary>
    public string ProveedorId { get; init; } = string.Empty;

    /// <summary>Folio del documento</summary>
    public string Folio { get; init; } = string.Empty;

    /// <summary>Notas de la compra</summary>
    public string? Notas { get; init; }

    /// <summary>Indica si actualizar automaticamente el costo del producto</summary>
    public bool ActualizarCostoProducto { get; init; } = true;

    /// <summary>ID de sucursal de destino para precios multi-sucursal</summary>
    public string? SucursalIdDestino { get; init; }

    /// <summary>Partidas de la compra</summary>
    public List<DtoItemCompra> Partidas { get; init; } = new();

    /// <summary>IDs de sucursales para actualizar precios POS (opcional)</summary>
    public List<string>? SucursalIdsActualizarPrecios { get; init; }

    /// <summary>Calcula el total de la compra</summary>
    public decimal Total => Partidas.Sum(p => p.Subtotal);
}

/// <summary>
/// DTO para informacion de sucursal en ajustes de precio
/// </summary>
public record DtoSucursalAjustePrecio
{
    /// <summary>ID de la sucursal</summary>
    public string SucursalId { get; init; } = string.Empty;

    /// <summary>Nombre de la sucursal</summary>
    public string Nombre { get; init; } = string.Empty;

    /// <summary>Indica si es la sucursal actual/de origen</summary>
    public bool EsSucursalActual { get; init; }
}

/// <summary>
/// DTO de resumen para listado de compras recientes
/// </summary>
public record DtoResumenCompra
{
    /// <summary>ID de orden de compra</summary>
    public string OrdenId { get; init; } = string.Empty;

    /// <summary>Folio del documento</summary>
    public string Folio { get; init; } = string.Empty;

    /// <summary>ID del proveedor</summary>
    public string ProveedorId { get; init; } = string.Empty;

    /// <summary>Nombre del proveedor</summary>
    public string ProveedorNombre { get; init; } = string.Empty;

    /// <summary>Total de la compra</summary>
    public decimal Total { get; init; }

    /// <summary>Fecha de la compra</summary>
    public DateTime FechaCompra { get; init; } = DateTime.UtcNow;

    /// <summary>Estado de la orden de compra</summary>
    public string Estado { get; init; } = Enumeraciones.EnumExtensiones.ObtenerDescripcion(Enumeraciones.EstadoOrdenCompra.Completada);
    /// <summary>
    /// Number of lines in the purchase, carried as a stored count because this summary does not
    /// hold the lines themselves.
    /// </summary>
    public int CantidadPartidas { get; init; }
    /// <summary>
    /// Optional notes; null means the purchase has no notes.
    /// </summary>
    public string? Notas { get; init; }
    /// <summary>
    /// Formats with the fixed es-MX culture rather than the thread culture, so the currency symbol
    /// and separators stay the same on any machine; for example 1234.5m gives "$1,234.50".
    /// </summary>
    public string TotalFormato => Total.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// FechaCompra is treated as UTC and converted to local time only for display; the "dd/MM/yyyy
    /// HH:mm" pattern gives a 24-hour time without seconds, such as "05/03/2024 14:07".
    /// </summary>
    public string FechaFormato => Utilidades.ManejadorFechasGalneRen.AFechaLocal(FechaCompra).ToString("dd/MM/yyyy HH:mm");
}
