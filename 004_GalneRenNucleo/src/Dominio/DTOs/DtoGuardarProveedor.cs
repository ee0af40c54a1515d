/*
 * Immutable record with the fields for saving a supplier, set only through object initializers;
 * Activo starts true unless set.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoGuardarProveedor
{
    public string? ProveedorId { get; init; }
    /// <summary>
    /// Rfc starts null through default! despite its non-nullable type, so callers must assign it.
    /// </summary>
    public string Rfc { get; init; } = default!;
    public string? RazonSocial { get; init; } = string.Empty;
    public string? NombreContacto { get; init; }
    public string? Telefono { get; init; }
    public string? Email { get; init; }
    public string? Direccion { get; init; }
    public int DiasCredito { get; init; }
    public bool Activo { get; init; } = true;
}
