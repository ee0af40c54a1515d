namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Catalog product; money fields are whole cents, for example 1550 means 15.50.
/// </summary>
public class Producto
{
    public string ProductoId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;

    // Optional Overrides
    public string? CategoriaId { get; set; }

    public string Nombre { get; set; } = string.Empty;
    public string? NombreBusqueda { get; set; } // Mejora búsqueda en frontal
    public string? Descripcion { get; set; }
    public string? CodigoBarras { get; set; }
    public string? CodigoInterno { get; set; }

    public string Unidad { get; set; } = string.Empty; // Ej. "PIEZA", "KILO", "CAJA"
    public bool EsGranel { get; set; } = false;

    // PRECIOS MONETARIOS
    // Estándar GalneRen: Todos los decimales se guardan como Números Enteros representando cada 1/100 centavo (Centavos puros).
    // Ejemplo: $15.50 pesos se guardará como 1550 en base de datos.
    public int PrecioCosto { get; set; } = 0;

    // DATOS FISCALES (SAT MEXICO)
    public string ClaveProdServSat { get; set; } = "01010101"; // 8 dígitos (Ej. Agua Mineral = 14111511)
    public string? ImpuestoVentaId { get; set; }
    public string? ImpuestoCompraId { get; set; }
    public string? ImpuestoIepsId { get; set; }
    public string ObjetoImpuestoSat { get; set; } = "02"; // Siempre 02 si IVA o IEPS aplican
    public string ClaveUnidadSat { get; set; } = "H87";  // Pieza (por defecto), ej. KGM para kilogramo, LTR para litro

    // RUTAS DE MERCANCÍA ESPECIAL
    public int PoliticaStock { get; set; } = 0; // 0 = Ninguna, 1 = Stock, 2 = Lotes, 3 = Series
    public string? Ubicacion { get; set; } // Pasillo/Gondola asignada

    // RESTRICCIONES OPERATIVAS
    public string? ImagenPath { get; set; }
    public bool Activo { get; set; } = true;
    public bool DisponibleParaVenta { get; set; } = true; // Si no, se rechaza en POS
    public bool EsFavorito { get; set; } = false; // Acceso rápido POS

    // RELACIONES B2B
    public string? MarcaId { get; set; }
    public string? ProveedorId { get; set; }
    public string? UnidadId { get; set; }
    public bool EsServicio { get; set; } = false;
    public bool EsCompuesto { get; set; } = false;

    // CONTROL DE STOCK
    public decimal StockMinimo { get; set; } = 0;
    public decimal? StockMaximo { get; set; }
    /// <summary>
    /// Average cost in cents, kept separate from PrecioCosto, which is the list cost.
    /// </summary>
    public int CostoPromedio { get; set; } = 0;

    // COMPRA EN EMPAQUE Y RETORNABLES
    public string? CodigoBarrasEmpaque { get; set; }
    /// <summary>
    /// Null means no pack price is set; the decimal view keeps it null instead of 0.
    /// </summary>
    public int? PrecioEmpaqueCentavos { get; set; }
    public bool PermiteVentaEmpaque { get; set; } = false;
    public string EmpaqueCompra { get; set; } = string.Empty;
    /// <summary>
    /// Units per purchase pack, decimal so bulk items may use fractions; the default of 1 treats a
    /// pack as one unit.
    /// </summary>
    public decimal CantidadPorEmpaque { get; set; } = 1.0m;
    public bool EsRetornable { get; set; } = false;
    /// <summary>
    /// Points to the container product charged alongside a returnable item.
    /// </summary>
    public string? EnvaseProductoId { get; set; }

    // Indica si este producto IS un envase retornable (para excluirlo del stock de bebidas)
    public bool EsEnvase { get; set; } = false;

    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }

    // --- PROPIEDADES OPERATIVAS Y ENRUTADORES ---

    public decimal PrecioCostoDecimal => PrecioCosto / 100m;
    public decimal CostoPromedioDecimal => CostoPromedio / 100m;
    public decimal? PrecioEmpaqueDecimal => PrecioEmpaqueCentavos.HasValue ? PrecioEmpaqueCentavos.Value / 100m : null;
}
