/*
 * Offline synchronization service with no behavior of its own: it passes the primary and backup
 * connections, connection-state service and optional logger straight to ServicioSincronizacionLan.
 */
using System.Net.NetworkInformation;
using GalneRen.Nucleo.Contratos;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.Servicios;

public class ServicioSincronizacionOffline : ServicioSincronizacionLan
{
    public ServicioSincronizacionOffline(
        IConexionBD conexionPrimaria,
        IConexionBD conexionRespaldo,
        IServicioEstadoConexion servicioEstado,
        ILogger<ServicioSincronizacionLan>? logger = null)
        : base(conexionPrimaria, conexionRespaldo, servicioEstado, logger)
    {
    }
}
