namespace GalneRen.Nucleo.Utilidades;

/// <summary>Valores por defecto de un producto nuevo (claves SAT y unidad).</summary>
public static class ValoresPorDefecto
{
    /// <summary>Clave de la unidad "Pieza" sembrada por negocio.</summary>
    public const string UnidadPieza = "pza";
    /// <summary>Clave SAT de unidad para pieza.</summary>
    public const string ClaveSatPieza = "H87";
    /// <summary>Clave SAT de producto/servicio por defecto (la misma que toma Producto).</summary>
    public const string ClaveSatServicioDiversos = "01010101";
    /// <summary>Objeto de impuesto por defecto: sí objeto de impuesto.</summary>
    public const string ObjetoImpuestoServicios = "02";
}
