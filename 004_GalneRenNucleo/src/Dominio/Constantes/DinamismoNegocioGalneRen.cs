using System.Collections.Generic;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Plantilla precargada de familia/categoría según el giro del negocio.
/// </summary>
public record PlantillaCategoriaGiro(string Nombre, string ColorHex, string Icono, int Orden);

/// <summary>
/// Metadatos comerciales de un giro: texto para la IU y categorías sugeridas.
/// </summary>
public record InfoGiroNegocio(
    string Clave,
    string Nombre,
    string Descripcion,
    string Icono,
    IReadOnlyList<PlantillaCategoriaGiro> CategoriasIniciales)
{
    /// <summary>
    /// Pickers show only the business-type name; the key stays hidden from the user.
    /// </summary>
    public string DisplayTexto => Nombre;

    /// <summary>
    /// Names are joined in list order, not by Orden, e.g. "Bebidas, Abarrotes"; an empty list
    /// yields an empty string.
    /// </summary>
    public string ResumenCategorias =>
        string.Join(", ", CategoriasIniciales.Select(c => c.Nombre));
}
