namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Selection group for composite products; CantidadMin 0 makes the choice optional and CantidadMax
/// caps how many may be picked.
/// </summary>
public class GrupoOpcion
{
    public string GrupoId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty; // Ej: "Carnes", "Queso", "Droguería", "Sabor"
    public string? Descripcion { get; set; } // Mensaje de instrucción
    public int CantidadMin { get; set; } = 1; // Mínimo de opciones a seleccionar (0 = opcional)
    public int CantidadMax { get; set; } = 1; // Máximo de opciones permitidas
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
}

/// <summary>
/// Option inside a group; Cantidad is the portion of the product consumed when this option is
/// chosen.
/// </summary>
public class ElementoGrupoOpcion
{
    public string ElementoId { get; set; } = string.Empty;
    public string GrupoId { get; set; } = string.Empty;
    public string ProductoId { get; set; } = string.Empty; // Referencia al producto opcional
    public decimal Cantidad { get; set; } = 1.0m; // Porción: 0.1 = 100g, 0.05 = 50g
    public int PrecioExtra { get; set; } = 0; // Cobro adicional por agregar este elemento (centavos)
    public int Orden { get; set; } = 0; // Orden dentro del grupo
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
    /// <summary>
    /// Filled from joined query columns, not stored on the row.
    /// </summary>
    public string? ProductoNombre { get; set; } // Carga dinámica en Dapper
    public string? ProductoCodigo { get; set; }
    public decimal ProductoPrecioCosto { get; set; } = 0;

    public decimal PrecioExtraDecimal => PrecioExtra / 100m;
}

/// <summary>
/// Recipe line; a null GrupoId makes it a fixed ingredient, otherwise it is a choice bounded by
/// GrupoMin and GrupoMax.
/// </summary>
public class ComponenteReceta
{
    public string RecetaId { get; set; } = string.Empty;
    public string ProductoPadreId { get; set; } = string.Empty;
    public string? ProductoInsumoId { get; set; } // Ingrediente fijo (Ej. Forma de Pan)
    public decimal Cantidad { get; set; } = 1.0m; // Porción del insumo usado

    // Soporte para Receta Condicional (Grupos de Opciones)
    public string? GrupoId { get; set; } // Si no es null, este componente es una opción dentro de un grupo
    public int GrupoMin { get; set; } = 1; // Mínimo de opciones que el cajero debe escoger
    public int GrupoMax { get; set; } = 1; // Máximo de opciones permitidas
    public int Orden { get; set; } = 0; // Orden de visualización en el POS

    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
    /// <summary>
    /// The Insumo fields below are joined display data, read only when the line is loaded.
    /// </summary>
    public string? InsumoNombre { get; set; } // Carga dinámica en Dapper
    public string? InsumoCodigo { get; set; }
    public string? InsumoUnidadId { get; set; } // ID de la unidad de medida del insumo
    public string? InsumoUnidad { get; set; } // Nombre/Abreviatura de la unidad de medida
    public decimal InsumoPrecioCosto { get; set; } = 0;
    public string? GrupoNombre { get; set; } // Nombre descriptivo del grupo
}
