namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>DTO de entrada para guardar una categoría.</summary>
public record DtoGuardarCategoria
{
    public string CategoriaId { get; init; }
    public string Nombre { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "#2563EB" when the caller sets no color; any other text is stored as given, with
    /// no format check.
    /// </summary>
    public string ColorHex { get; init; } = "#2563EB";
    public string Icono { get; init; }
    public int Orden { get; init; }
}

/// <summary>DTO de entrada para guardar una marca.</summary>
public record DtoGuardarMarca
{
    public string MarcaId { get; init; }
    public string Nombre { get; init; } = string.Empty;
    public string Descripcion { get; init; }
    /// <summary>
    /// Defaults to true, so an unset marca is saved as active.
    /// </summary>
    public bool Activo { get; init; } = true;
}
