/*
 * Immutable record with the fields for saving a unit of measure, set only through object
 * initializers.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoGuardarUnidadMedida
{
    public string? UnidadId { get; init; }
    public string Clave { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public bool PermiteDecimales { get; init; }
    /// <summary>
    /// When left unset, ClaveSat is "H87", Categoria is "conteo", FactorConversion is 1.0m and
    /// Activo is true.
    /// </summary>
    public string ClaveSat { get; init; } = "H87";
    public string Categoria { get; init; } = "conteo";
    public bool EsReferenciaBase { get; init; }
    public decimal FactorConversion { get; init; } = 1.0m;
    public bool Activo { get; init; } = true;
}
