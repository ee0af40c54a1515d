/*
 * Immutable read models for inventory screens, with values set once through init accessors.
 * DtoItemKardex is one stock movement row that derives its direction, signed quantity text and
 * type label from its own fields. DtoItemVentaReceta is one sale row, and DtoResumenInventario
 * holds aggregate product and stock counts.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoItemKardex
{
 public string MovimientoId { get; init; } = string.Empty;
 public DateTime OcurridoEn { get; init; }
 public string Tipo { get; init; } = string.Empty;
 public decimal Cantidad { get; init; }
 public decimal CantidadAntes { get; init; }
 public decimal CantidadDespues { get; init; }
 public string UsuarioNombre { get; init; } = string.Empty;
 public string? ReferenciaId { get; init; }
 public string? Nota { get; init; }

 /// <summary>
 /// A row counts as outflow when Tipo matches the description of Salida, Merma, Venta or
 /// TraspasoSalida, ignoring case. Any other type still counts when CantidadDespues is below
 /// CantidadAntes.
 /// </summary>
 public bool EsSalida => string.Equals(Tipo, TipoMovimientoInventario.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
  || string.Equals(Tipo, TipoMovimientoInventario.Merma.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
  || string.Equals(Tipo, TipoMovimientoInventario.Venta.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
  || string.Equals(Tipo, TipoMovimientoInventario.TraspasoSalida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
  || CantidadDespues < CantidadAntes;

 /// <summary>
 /// The sign comes only from EsSalida, because Math.Abs drops Cantidad's own sign. With
 /// CantidadAntes 10, CantidadDespues 7 and Cantidad 3, the text is minus three with two decimals
 /// in the current culture's format.
 /// </summary>
 public string MovimientoFormateado => EsSalida ? $"-{Math.Abs(Cantidad):N2}" : $"+{Math.Abs(Cantidad):N2}";
 public string TipoTexto => FormateadorTipoMovimientoInventario.ObtenerTexto(Tipo);
}

public record DtoItemVentaReceta
{
 public string VentaId { get; init; } = string.Empty;
 public DateTime OcurridoEn { get; init; }
 public string Folio { get; init; } = string.Empty;
 public string CajeroNombre { get; init; } = string.Empty;
 public decimal Cantidad { get; init; }
 public decimal Total { get; init; }
 public string? ComponentesTexto { get; init; }
}

public record DtoResumenInventario
{
 public int TotalProductos { get; init; }
 public decimal TotalExistencias { get; init; }
 public int ProductosStockBajo { get; init; }
 public int ProductosAgotados { get; init; }
}
