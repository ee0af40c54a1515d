/*
 * Holds a transfer already reduced to display values for printing: names in place of ids, local
 * dates, the status as text and, for each product line, a description, a quantity and a unit.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO específico para impresión de traspasos (PDF/Thermal)
/// </summary>
public class DtoImpresionTraspaso
{
    public string Folio { get; set; } = string.Empty;
    public string NombreNegocio { get; set; } = string.Empty;
    public string SucursalOrigen { get; set; } = string.Empty;
    public string SucursalDestino { get; set; } = string.Empty;
    public string UsuarioEnvio { get; set; } = string.Empty;
    /// <summary>
    /// The reception user and date are nullable, so they can stay empty while the transfer has no
    /// reception.
    /// </summary>
    public string? UsuarioRecepcion { get; set; }
    public DateTime FechaEnvioLocal { get; set; }
    public DateTime? FechaRecepcionLocal { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string? NotaEnvio { get; set; }
    public decimal TotalArticulos { get; set; }
    public int TotalLineas { get; set; }
    public List<DtoImpresionTraspasoPartida> Partidas { get; set; } = new();
}

public class DtoImpresionTraspasoPartida
{
    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public string Unidad { get; set; } = string.Empty;
}
