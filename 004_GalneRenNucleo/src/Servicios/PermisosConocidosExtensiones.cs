using GalneRen.Nucleo.Dominio.Constantes;

namespace GalneRen.Nucleo.Servicios;

/// <summary>Claves de permiso conocidas que usan los servicios de venta.</summary>
public static class PermisosConocidosExtensiones
{
    /// <summary>Permiso para emitir devoluciones de venta.</summary>
    public const string DevolverVenta = ConstantesPermisos.VentasDevolucion;
}
