using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>DTO de entrada para la generación de etiquetas de producto.</summary>
public record DtoEtiquetaProducto
{
    /// <summary>ID del producto ya guardado (si existe).</summary>
    public string ProductoId { get; init; } = string.Empty;

    /// <summary>Nombre del producto a imprimir en la etiqueta.</summary>
    public string Nombre { get; init; } = string.Empty;

    /// <summary>Código de barras a codificar en la etiqueta.</summary>
    public string CodigoBarras { get; init; } = string.Empty;

    /// <summary>Precio de venta a mostrar en etiqueta.</summary>
    public decimal PrecioVenta { get; init; }

    /// <summary>Precio mayoreo opcional (null = no mostrar).</summary>
    public decimal? PrecioMayoreo { get; init; }

    /// <summary>Nombre comercial del negocio a imprimir en etiqueta.</summary>
    public string NombreNegocio { get; init; }

    /// <summary>Cantidad de copias a imprimir.</summary>
    public int CantidadCopias { get; init; } = 1;

    /// <summary>Tamaño de la etiqueta según rollo de papel.</summary>
    public TamanoEtiqueta Tamano { get; init; }

    /// <summary>Si true, incluye el precio en la etiqueta.</summary>
    public bool IncluirPrecio { get; init; } = true;

    /// <summary>Si true, incluye el nombre del negocio en la etiqueta.</summary>
    public bool IncluirNombreNegocio { get; init; } = true;

    /// <summary>Si true, incluye los dígitos numéricos del código debajo del código.</summary>
    public bool IncluirCodigoNumerico { get; init; } = true;
}
