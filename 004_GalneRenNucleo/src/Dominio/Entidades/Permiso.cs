/*
 * A permission entry with module, key, name and description, plus an Asignado flag and a display
 * heading derived from the module.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class Permiso
{
    public string PermisoId { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public bool Asignado { get; set; }

    /// <summary>
    /// Maps the lowercase module key to a heading. Matching is exact and case-sensitive, so
    /// "Ventas" or an unknown module falls through and shows the raw key.
    /// </summary>
    public string ModuloTitulo
    {
        get
        {
            return Modulo switch
            {
                "ventas" => "Ventas y Cobro",
                "caja" => "Caja y Turnos",
                "inventario" => "Inventario y Existencias",
                "compras" => "Compras a Proveedores",
                "traspasos" => "Traspasos entre Sucursales",
                "catalogo" => "Catálogo de Productos",
                "promociones" => "Promociones y Ofertas",
                "clientes" => "Clientes y Créditos",
                "organizacion" => "Organización y Configuración",
                _ => Modulo
            };
        }
    }
}
