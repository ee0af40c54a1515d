/*
 * Maps each EstadoPrestamoEnvase value to an uppercase label and to a badge style keyword for
 * display. Values outside the five named cases get their uppercased name and the neutral style.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Enumeraciones;

public static class EstadoPrestamoEnvaseExtensiones
{
    public static string ObtenerTextoVisual(this EstadoPrestamoEnvase estado)
    {
        return estado switch
        {
            EstadoPrestamoEnvase.Pendiente => "PENDIENTE",
            EstadoPrestamoEnvase.Devuelto => "DEVUELTO",
            EstadoPrestamoEnvase.Vendido => "VENDIDO",
            EstadoPrestamoEnvase.Cancelado => "CANCELADO",
            EstadoPrestamoEnvase.Vencido => "VENCIDO",
            _ => estado.ToString().ToUpperInvariant()
        };
    }

    /// <summary>
    /// The keywords are plain strings read by the UI. Vendido and Vencido share "advertencia", so
    /// the badge alone does not tell those two states apart.
    /// </summary>
    public static string ObtenerVarianteBadge(this EstadoPrestamoEnvase estado)
    {
        return estado switch
        {
            EstadoPrestamoEnvase.Pendiente => "exito",
            EstadoPrestamoEnvase.Devuelto => "neutro",
            EstadoPrestamoEnvase.Vendido => "advertencia",
            EstadoPrestamoEnvase.Cancelado => "peligro",
            EstadoPrestamoEnvase.Vencido => "advertencia",
            _ => "neutro"
        };
    }
}
