namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Representa un componente seleccionado por el cajero en un grupo de opciones.
/// Se usa tanto para validar disponibilidad (Paso 1) como para expandir el carrito (Paso 2).
/// </summary>
public class DtoComponenteSeleccionado
{
    public string ProductoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public decimal Cantidad { get; set; } = 1m;
    public string Unidad { get; set; } = string.Empty;
    public int PrecioExtraCentavos { get; set; } = 0;
    /// <summary>
    /// Without UnidadId no unit conversion is possible at the expansion step.
    /// </summary>
    public string? UnidadId { get; set; } // Unit catalog ID — enables ConvertirUnidad at Paso 2
    public int PoliticaStock { get; set; } = 0; // 2=Lote, 3=Serie
    /// <summary>
    /// Stock snapshot taken when the option was chosen; it can be stale by the time of sale.
    /// </summary>
    public decimal StockDisponible { get; set; }
    public decimal PrecioExtraDecimal => PrecioExtraCentavos / 100m;
}

/// <summary>
/// Representa la estructura completa de un producto compuesto.
/// Incluye insumos fijos y grupos de selección pre-armados.
/// </summary>
public class DtoEstructuraCompuesto
{
    public string ProductoPadreId { get; set; } = string.Empty;
    public string ProductoPadreNombre { get; set; } = string.Empty;
    public List<DtoInsumoFijo> InsumosFijos { get; set; } = new();
    public List<DtoGrupoConOpciones> GruposOpciones { get; set; } = new();
    /// <summary>
    /// Any group, even one with minimum 0, means the cashier is shown a selection step.
    /// </summary>
    public bool RequiereSeleccion => GruposOpciones.Count > 0; // True = RECETA CONDICIONAL
}

public class DtoInsumoFijo
{
    public string ProductoInsumoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public decimal Cantidad { get; set; } = 1m;
    public string Unidad { get; set; } = string.Empty;
    public string? UnidadId { get; set; }
    public decimal StockActual { get; set; } = 0;
    public int PoliticaStock { get; set; } = 0; // 2=Lote, 3=Serie
}

public class DtoGrupoConOpciones
{
    public string GrupoId { get; set; } = string.Empty;
    public string NombreGrupo { get; set; } = string.Empty; // Ej: "Carne", "Queso", "Aderezo"
    public int CantidadMin { get; set; } = 1;
    public int CantidadMax { get; set; } = 1;
    public List<DtoOpcionElegible> Opciones { get; set; } = new();
}

public class DtoOpcionElegible
{
    public string ProductoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public decimal CantidadPorcion { get; set; } = 1.0m; // 0.1 = 100g
    public string Unidad { get; set; } = string.Empty;
    public int PrecioExtraCentavos { get; set; } = 0;
    public decimal PrecioExtraDecimal => PrecioExtraCentavos / 100m;
    /// <summary>
    /// Only a positive surcharge counts, so zero or negative amounts are hidden.
    /// </summary>
    public bool TienePrecioExtra => PrecioExtraCentavos > 0;
    public string? UnidadId { get; set; }
    public decimal StockActual { get; set; } = 0;
    public int PoliticaStock { get; set; } = 0; // 2=Lote, 3=Serie
}
