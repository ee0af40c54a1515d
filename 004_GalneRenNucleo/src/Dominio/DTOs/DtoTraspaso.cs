/*
 * Represents a stock transfer between two branches, with its product lines in Partidas. Stored
 * values are kept raw and converted on each read: EstadoTexto maps the status to a Spanish label,
 * CostoTotal turns centavos into pesos through ManejadorMonedaGalneRen, and the Local dates go
 * through ManejadorFechasGalneRen. The Es flags compare Estado directly, while
 * PuedeRecibirseEnEstaSucursal is a plain setter filled by whoever builds the object.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO principal para representar un traspaso de inventario entre sucursales.
/// </summary>
public class DtoTraspaso
{
    public string TraspasoId { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string SucursalOrigenId { get; set; } = string.Empty;
    public string SucursalOrigenNombre { get; set; } = string.Empty;
    public string SucursalDestinoId { get; set; } = string.Empty;
    public string SucursalDestinoNombre { get; set; } = string.Empty;

    public string UsuarioEnvioId { get; set; } = string.Empty;
    public string UsuarioEnvioNombre { get; set; } = string.Empty;
    public string? UsuarioRecepcionId { get; set; }
    public string? UsuarioRecepcionNombre { get; set; }

    public EstadoTraspaso Estado { get; set; }
    public string EstadoTexto
    {
        get
        {
            // Any status not listed falls back to the enum member name; for example, Completado
            // shows "Recibido" rather than its own name.
            return Estado switch
            {
                EstadoTraspaso.EnTransito => "En Tránsito",
                EstadoTraspaso.Completado => "Recibido",
                EstadoTraspaso.Cancelado => "Cancelado",
                _ => Estado.ToString()
            };
        }
    }

    public decimal TotalArticulos { get; set; }
    public int TotalLineas { get; set; }
    /// <summary>
    /// The cost is stored as whole centavos in a long, and CostoTotal recomputes the peso amount on
    /// every read instead of caching it.
    /// </summary>
    public long CostoTotalCentavos { get; set; }
    public decimal CostoTotal => ManejadorMonedaGalneRen.ACantidadPesos(CostoTotalCentavos);

    public string? NotaEnvio { get; set; }
    public string? NotaRecepcion { get; set; }

    public DateTime EnviadoEn { get; set; }
    public DateTime? RecibidoEn { get; set; }
    public DateTime? CanceladoEn { get; set; }
    public DateTime CreadoEn { get; set; }

    /// <summary>
    /// Stored dates are converted with ManejadorFechasGalneRen before display; null dates stay null.
    /// </summary>
    public DateTime EnviadoEnLocal => ManejadorFechasGalneRen.AFechaLocal(EnviadoEn);
    public DateTime? RecibidoEnLocal => RecibidoEn.HasValue ? ManejadorFechasGalneRen.AFechaLocal(RecibidoEn.Value) : null;
    public DateTime? CanceladoEnLocal => CanceladoEn.HasValue ? ManejadorFechasGalneRen.AFechaLocal(CanceladoEn.Value) : null;

    public bool EsEnTransito => Estado == EstadoTraspaso.EnTransito;
    public bool EsCompletado => Estado == EstadoTraspaso.Completado;
    public bool EsCancelado => Estado == EstadoTraspaso.Cancelado;
    /// <summary>
    /// This is not derived from Estado: it stays false unless the caller sets it, even for a
    /// transfer that is in transit.
    /// </summary>
    public bool PuedeRecibirseEnEstaSucursal { get; set; }

    public List<DtoTraspasoDetalle> Partidas { get; set; } = new();
}
