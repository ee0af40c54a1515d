using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Datos.Servicios;

/// <summary>
/// Implementación del estado de la conexión hacia el motor compartido.
/// Actúa como un almacén singleton del estado actual (energizado por health checks externos).
/// </summary>
public class ServicioEstadoConexion : IServicioEstadoConexion
{
    private readonly Func<Task<bool>>? _verificadorConexion;
    private readonly TipoMotorBd _motorRespaldo;
    /// <summary>
    /// The station starts as connected until a check or caller reports otherwise.
    /// </summary>
    private EstadoConexionServidor _estadoActual = EstadoConexionServidor.EnLinea;
    private string? _cajaAsignadaNombre;
    private int _ventasPendientesSync = 0;
    private string _rolEstacion = "servidor";

    /// <inheritdoc/>
    public EstadoConexionServidor EstadoActual => _estadoActual;

    /// <inheritdoc/>
    public string NombreServidor { get; private set; } = "localhost:3051";

    /// <inheritdoc/>
    public DateTime UltimaComprobacion { get; private set; } = DateTime.Now;

    /// <inheritdoc/>
    public int VentasPendientesSync => _ventasPendientesSync;

    /// <inheritdoc/>
    public string RolEstacion => _rolEstacion;

    /// <inheritdoc/>
    public bool EsClienteLan => string.Equals(_rolEstacion, "cliente", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(_rolEstacion, "cliente_administrativo", StringComparison.OrdinalIgnoreCase) ||
                                !string.IsNullOrWhiteSpace(NombreServidor) && !Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.EsHostLocal(NombreServidor.Split(':')[0]);

    /// <inheritdoc/>
    public bool EsServidorPrincipal => !EsClienteLan;

    /// <inheritdoc/>
    public string? CajaAsignadaNombre => _cajaAsignadaNombre;

    /// <inheritdoc/>
    public TipoMotorBd MotorActual => _estadoActual == EstadoConexionServidor.EnLinea
        ? TipoMotorBd.Firebird
        : _motorRespaldo;

    /// <inheritdoc/>
    public event EventHandler<CambioEstadoConexionEventArgs>? EstadoCambiado;

    /// <inheritdoc/>
    public event EventHandler<string>? TerminalDesvinculada;

    /// <summary>
    /// Notifica a los suscriptores para iniciar un proceso de liberación y retorno a la activación LAN.
    /// </summary>
    public void NotificarTerminalDesvinculada(string motivo)
    {
        TerminalDesvinculada?.Invoke(this, motivo);
    }

    /// <summary>
    /// Constructor del servicio de estado de conexión.
    /// </summary>
    /// <param name="nombreServidor">Nombre o IP del servidor guardado previamente.</param>
    /// <param name="rolEstacion">Rol de la estación: servidor o cliente.</param>
    /// <param name="verificadorConexion">Función delegate opcional que ejecuta un ping/query ligero hacia el servidor.</param>
    /// <param name="cajaAsignada">Caja física seleccionada en esta estación.</param>
    /// <param name="motorRespaldo">Motor a reportar cuando la conexión no está activa.</param>
    public ServicioEstadoConexion(
        string nombreServidor = "localhost:3051",
        string rolEstacion = "servidor",
        Func<Task<bool>>? verificadorConexion = null,
        string? cajaAsignada = null,
        TipoMotorBd motorRespaldo = TipoMotorBd.Firebird)
    {
        NombreServidor = nombreServidor;
        _rolEstacion = string.IsNullOrWhiteSpace(rolEstacion) ? "servidor" : rolEstacion;
        _verificadorConexion = verificadorConexion;
        _cajaAsignadaNombre = cajaAsignada;
        _motorRespaldo = motorRespaldo;
    }

    /// <summary>
    /// Reemplaza de forma dinámica el nombre/IP del servidor en tiempo de ejecución
    /// tras una activación o transferencia de servidor.
    /// </summary>
    public void ReconfigurarServidor(string servidor, int puerto, string rolEstacion, string? cajaAsignada = null)
    {
        // The stored name always carries a port, which EsClienteLan removes with Split before
        // checking the host.
        NombreServidor = $"{servidor}:{puerto}";
        _rolEstacion = string.IsNullOrWhiteSpace(rolEstacion) ? "servidor" : rolEstacion;
        // A blank station name keeps the previous assignment rather than clearing it.
        if (!string.IsNullOrWhiteSpace(cajaAsignada))
        {
            _cajaAsignadaNombre = cajaAsignada;
        }

        UltimaComprobacion = DateTime.Now;
        // Old and new state are the same here; the event tells subscribers the server or role
        // changed, not the connection state.
        EstadoCambiado?.Invoke(this, new CambioEstadoConexionEventArgs(_estadoActual, _estadoActual, "Reconfiguración de servidor en tiempo de ejecución"));
    }

    /// <inheritdoc/>
    public void ActualizarEstado(EstadoConexionServidor nuevoEstado, string? detalle = null)
    {
        // The timestamp moves on every report, even when the state does not change and no event is
        // raised.
        UltimaComprobacion = DateTime.Now;

        if (_estadoActual == nuevoEstado)
            return;

        var anterior = _estadoActual;
        _estadoActual = nuevoEstado;

        EstadoCambiado?.Invoke(this, new CambioEstadoConexionEventArgs(anterior, nuevoEstado, detalle));
    }

    /// <inheritdoc/>
    public void ActualizarVentasPendientes(int pendientes)
    {
        // Negative counts are clamped to zero.
        _ventasPendientesSync = Math.Max(0, pendientes);
    }

    /// <inheritdoc/>
    public async Task<bool> ForzarComprobacionAsync()
    {
        UltimaComprobacion = DateTime.Now;

        // Without a checker nothing is probed and the last known state is returned.
        if (_verificadorConexion == null)
            return _estadoActual == EstadoConexionServidor.EnLinea;

        try
        {
            var exito = await _verificadorConexion.Invoke();
            var nuevoEstado = exito ? EstadoConexionServidor.EnLinea : EstadoConexionServidor.Desconectado;
            
            ActualizarEstado(nuevoEstado, exito ? "Comprobación manual exitosa" : "Servidor inalcanzable en comprobación manual");
            return exito;
        }
        catch (Exception ex)
        {
            // An exception from the checker counts as disconnected, with its message as the
            // detail.
            ActualizarEstado(EstadoConexionServidor.Desconectado, ex.Message);
            return false;
        }
    }
}
