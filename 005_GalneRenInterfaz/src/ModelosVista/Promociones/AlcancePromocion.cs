namespace GalneRen.Interfaz.ModelosVista.Promociones;

/// <summary>
/// A qué se aplica una regla de promoción: un producto, una categoría o una marca
/// (los campos ProductoId, CategoriaId y MarcaId de ReglaPromocion).
/// </summary>
public enum AlcancePromocion
{
    Producto = 0,
    Categoria = 1,
    Marca = 2
}
