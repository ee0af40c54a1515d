/*
 * Checks whether a Firebird server accepts a TCP connection on a host and port within a time
 * limit, without opening any database. The one static method normalizes its inputs, makes one
 * connect attempt cut off by a timer, and reports the outcome as a ResultadoOperacion<bool>. Every
 * failure carries the code "BASE_DATOS_NO_DISPONIBLE".
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using System.Net.Sockets;

namespace GalneRen.Datos.ConexionBD;

/// <summary>
/// Valida disponibilidad del servidor y datos de conexión Firebird (sin abrir la base aún).
/// </summary>
public static class ValidadorServidorFirebird
{
    public static async Task<ResultadoOperacion<bool>> ProbarConectividadAsync(
        string servidor,
        int puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
        int timeoutMs = 2000)
    {
        try
        {
            // A null or blank server falls back to "localhost"; " srv1 " becomes "srv1".
            var host = string.IsNullOrWhiteSpace(servidor) ? "localhost" : servidor.Trim();
            // Zero or negative ports use the default Firebird port.
            var port = puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

            // The token cancels the connect attempt after timeoutMs.
            using var cts = new CancellationTokenSource(timeoutMs);
            using var tcp = new TcpClient();
            
            try
            {
                await tcp.ConnectAsync(host, port, cts.Token);
                if (tcp.Connected)
                {
                    return ResultadoOperacion<bool>.Exito(true, "Servidor Principal activo y respondiendo.");
                }
            }
            catch (OperationCanceledException)
            {
                // Timeout
            }
            catch (SocketException)
            {
                // Puerto cerrado o sin servicio escuchando
            }

            // Reached on timeout, refused connection or no connection; the message depends on
            // whether the host is local.
            return ResultadoOperacion<bool>.Falla(
                ConfiguracionConexionLocal.EsHostLocal(host)
                    ? "El servicio de datos de GalneRen no está activo en esta computadora principal."
                    : $"No se pudo establecer conexión con el Servidor Principal en {host}. " +
                      $"Verifica que la computadora central esté encendida y conectada a la red local (LAN).",
                "BASE_DATOS_NO_DISPONIBLE");
        }
        catch (Exception ex)
        {
            // Other exceptions, such as an invalid timeout value, are reported with the same code.
            return ResultadoOperacion<bool>.Falla(
                $"Error al verificar conectividad con el Servidor Principal: {ex.Message}",
                "BASE_DATOS_NO_DISPONIBLE");
        }
    }
}
