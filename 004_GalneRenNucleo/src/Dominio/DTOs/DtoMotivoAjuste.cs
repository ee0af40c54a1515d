/*
 * A stock adjustment reason belonging to one business. A new instance defaults to an outflow
 * operation of the Merma formal type, active, not a system reason, and stamped with the current
 * UTC time.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoMotivoAjuste
{
 public string MotivoId { get; init; } = string.Empty;
 public string NegocioId { get; init; } = string.Empty;
 public string Nombre { get; init; } = string.Empty;
 public string Operacion { get; init; } = SentidoMovimientoInventario.Salida.ObtenerDescripcion();
 public string TipoFormal { get; init; } = TipoMovimientoInventario.Merma.ObtenerDescripcion();
 public bool EsSistema { get; init; }
 public bool Activo { get; init; } = true;
 public DateTime CreadoEn { get; init; } = DateTime.UtcNow;
}
