/*
 * Describes a supplier of a business, with fiscal id, contact data, credit days and soft-delete
 * timestamps.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class Proveedor
{
    public string ProveedorId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    public string? Rfc { get; set; }
    /// <summary>
    /// Alias over Rfc: reading or writing either name touches the same value.
    /// </summary>
    public string? IdentificacionFiscal { get => Rfc; set => Rfc = value; }
    public string? NombreContacto { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? Direccion { get; set; }
    public int DiasCredito { get; set; } = 0;

    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }

    /// <summary>
    /// A null, empty or whitespace RazonSocial displays as "Sin Proveedor".
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(RazonSocial) ? "Sin Proveedor" : RazonSocial;
}
