namespace GalneRen.Interfaz.ModelosVista.Catalogo;

/// <summary>
/// Clave de unidad SAT que se ofrece en el editor de productos.
/// </summary>
public record OpcionUnidadSat(string Clave, string Descripcion)
{
    public string Texto => $"{Clave} - {Descripcion}";
}

/// <summary>
/// Clave de objeto de impuesto SAT que se ofrece en el editor de productos.
/// </summary>
public record OpcionObjetoImpuestoSat(string Clave, string Descripcion)
{
    public string Texto => $"{Clave} - {Descripcion}";
}
