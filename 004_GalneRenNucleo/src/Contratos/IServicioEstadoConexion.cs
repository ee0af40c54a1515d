using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Connection state of this station and its database server, with change events for the UI.
/// </summary>
public interface IServicioEstadoConexion
{
    EstadoConexionServidor EstadoActual { get; }
    string NombreServidor { get; }
    DateTime UltimaComprobacion { get; }
    int VentasPendientesSync { get; }
    TipoMotorBd MotorActual { get; }
    string RolEstacion { get; }
    bool EsClienteLan { get; }
    bool EsServidorPrincipal { get; }
    string? CajaAsignadaNombre { get; }

    /// <summary>
    /// Raised when the connection state changes.
    /// </summary>
    event EventHandler<CambioEstadoConexionEventArgs>? EstadoCambiado;

    void ActualizarEstado(EstadoConexionServidor nuevoEstado, string? detalle = null);
    void ActualizarVentasPendientes(int pendientes);
    /// <summary>
    /// Changes the server, port and station role at runtime; cajaAsignada is optional.
    /// </summary>
    void ReconfigurarServidor(string servidor, int puerto, string rolEstacion, string? cajaAsignada = null);

    /// <summary>
    /// The string argument carries the motivo passed to NotificarTerminalDesvinculada.
    /// </summary>
    event EventHandler<string>? TerminalDesvinculada;
    void NotificarTerminalDesvinculada(string motivo);

    /// <summary>
    /// Fuerza una comprobación inmediata de la conexión (ping/puerto).
    /// Retorna true si el estado cambia a Conectado, false en caso contrario.
    /// </summary>
    Task<bool> ForzarComprobacionAsync();
}
