/*
 * Carries a server connection change to event handlers: the previous state, the new state and
 * optional detail text, all set once in the constructor.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public class CambioEstadoConexionEventArgs : System.EventArgs
{
    public EstadoConexionServidor EstadoAnterior { get; }
    public EstadoConexionServidor EstadoNuevo { get; }
    /// <summary>
    /// Null when the caller omits the detail argument.
    /// </summary>
    public string? Detalle { get; }

    public CambioEstadoConexionEventArgs(EstadoConexionServidor anterior, EstadoConexionServidor nuevo, string? detalle = null)
    {
        EstadoAnterior = anterior;
        EstadoNuevo = nuevo;
        Detalle = detalle;
    }
}
