/*
 * Describes one user role with a key, an optional database ID, a title, a description and an
 * access level, and provides a fixed super-admin descriptor plus a method that builds the three
 * default roles. Every property is init-only, so an instance cannot be changed after its
 * initializer runs.
 */
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    public class DtoRolInfo
    {
        /// <summary>
        /// Lowercase key. "superadmin" appears only in RolSuperAdminInfo, never in the default
        /// list.
        /// </summary>
        public string Clave { get; init; } = string.Empty; // "admin", "cajero", "inventarista"
        /// <summary>
        /// Left null in every instance built in this class.
        /// </summary>
        public string? RolId { get; init; } // GUID del rol en base de datos
        public string Titulo { get; init; } = string.Empty;
        public string Descripcion { get; init; } = string.Empty;
        /// <summary>
        /// "Sucursal" is used only when an initializer omits it; every instance built here sets its
        /// own value.
        /// </summary>
        public string NivelAcceso { get; init; } = "Sucursal";

        /// <summary>
        /// One shared static instance; init-only properties keep callers from altering it. It is
        /// not included in ObtenerRolesPredeterminados.
        /// </summary>
        public static readonly DtoRolInfo RolSuperAdminInfo = new()
        {
            Clave = "superadmin",
            Titulo = "Super Administrador (Propietario)",
            Descripcion = "Cuenta raíz del negocio. Posee acceso total permanente e irrestricto a todos los módulos y funciones por diseño de seguridad.",
            NivelAcceso = "Todas las sucursales (Global)"
        };

        /// <summary>
        /// Builds a new list on each call, in the order admin, cajero, inventarista, so changes to
        /// one returned list do not reach later calls.
        /// </summary>
        public static IReadOnlyList<DtoRolInfo> ObtenerRolesPredeterminados()
        {
            return new List<DtoRolInfo>
            {
                new DtoRolInfo
                {
                    Clave = "admin",
                    Titulo = "Administrador / Gerente",
                    Descripcion = "Autorización de cancelaciones y descuentos, cortes Z, arqueos, catálogo de productos, clientes y reportes operativos.",
                    NivelAcceso = "Sucursal o Global"
                },
                new DtoRolInfo
                {
                    Clave = "cajero",
                    Titulo = "Cajero / Vendedor",
                    Descripcion = "Cobro de tickets en terminal, apertura y cierre de turnos, y abonos. Requiere autorización de supervisor para cancelaciones y descuentos.",
                    NivelAcceso = "Sucursal asignada"
                },
                new DtoRolInfo
                {
                    Clave = "inventarista",
                    Titulo = "Inventarista / Almacén",
                    Descripcion = "Recepción de compras a proveedores, traspasos de stock, conteos físicos, mermas y catálogo. No realiza cobros.",
                    NivelAcceso = "Sucursal o Global"
                }
            };
        }
    }
}
