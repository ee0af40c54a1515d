using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.ConexionBD;

/// <summary>
/// Decorador de resiliencia: envuelve las conexiones primaria y de respaldo,
/// y determina cuál usar de forma transparente según el estado de conectividad.
/// De este modo, los repositorios y servicios NO necesitan ser modificados.
/// </summary>
public class ConexionResiliente : IConexionBD, IFabricaConexion
{
    private readonly IConexionBD _primaria;
    private readonly IConexionBD _respaldo;
    private readonly IServicioEstadoConexion _servicioEstado;

    public IConexionBD Primaria => _primaria;
    public IConexionBD Respaldo => _respaldo;

    /// <summary>
    /// Reports the primary connection's engine only while the server is online; any other state
    /// reports the backup's.
    /// </summary>
    public TipoMotorBd Motor => _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea 
        ? _primaria.Motor 
        : _respaldo.Motor;

    public ConexionResiliente(
        IConexionBD conexionPrimaria,
        IConexionBD conexionRespaldo,
        IServicioEstadoConexion servicioEstado)
    {
        _primaria = conexionPrimaria ?? throw new ArgumentNullException(nameof(conexionPrimaria));
        _respaldo = conexionRespaldo ?? throw new ArgumentNullException(nameof(conexionRespaldo));
        _servicioEstado = servicioEstado ?? throw new ArgumentNullException(nameof(servicioEstado));
    }

    public string ObtenerRutaBd()
    {
        return _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea
            ? _primaria.ObtenerRutaBd()
            : _respaldo.ObtenerRutaBd();
    }

    /// <summary>
    /// Retorna la conexión activa según el estado actual.
    /// Si no es cliente LAN, o el servidor central responde, usa la conexión primaria.
    /// Si hay pérdida de conectividad, retorna la conexión Firebird local.
    /// </summary>
    public DbConnection AbrirConexion()
    {
        // Si no es cliente LAN (es local o servidor central), usar primaria
        if (!_servicioEstado.EsClienteLan)
        {
            return _primaria.AbrirConexion();
        }

        // Modo offline: usar Firebird (Respaldo)
        if (_servicioEstado.EstadoActual == EstadoConexionServidor.Desconectado)
        {
            return _respaldo.AbrirConexion();
        }

        try
        {
            // Any exception counts as a lost link, including bad credentials or a cancellation. If
            // the backup also fails, its exception is what propagates.
            return _primaria.AbrirConexion();
        }
        catch (Exception ex)
        {
            // Si falla la primaria, se conmuta a modo offline y se usa el respaldo local.
            _servicioEstado.ActualizarEstado(EstadoConexionServidor.Desconectado, "Conexión con servidor central perdida. Conmutando a modo offline: " + ex.Message);
            return _respaldo.AbrirConexion();
        }
    }

    public async Task<DbConnection> AbrirConexionAsync(CancellationToken cancellationToken = default)
    {
        // Si no es cliente LAN (es local o servidor central), usar primaria
        if (!_servicioEstado.EsClienteLan)
        {
            return await _primaria.AbrirConexionAsync(cancellationToken);
        }

        // Modo offline: usar Firebird (Respaldo)
        if (_servicioEstado.EstadoActual == EstadoConexionServidor.Desconectado)
        {
            return await _respaldo.AbrirConexionAsync(cancellationToken);
        }

        try
        {
            // Same switching rules as the synchronous version.
            return await _primaria.AbrirConexionAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _servicioEstado.ActualizarEstado(EstadoConexionServidor.Desconectado, "Conexión con servidor central perdida. Conmutando a modo offline: " + ex.Message);
            return await _respaldo.AbrirConexionAsync(cancellationToken);
        }
    }
}
