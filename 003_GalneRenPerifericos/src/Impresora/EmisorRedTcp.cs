using System.Net.Sockets;

namespace GalneRen.Perifericos.Impresora;

/// <summary>
/// Envío de bytes crudos (ESC/POS) a una impresora de red por TCP (puerto RAW, normalmente 9100).
/// </summary>
public static class EmisorRedTcp
{
    /// <summary>
    /// Conecta a host:puerto, escribe todos los bytes y cierra. Devuelve false ante cualquier falla
    /// (host inválido, conexión rechazada o tiempo agotado); el tiempo límite cubre la conexión y la
    /// escritura.
    /// </summary>
    public static async Task<bool> EnviarBytesAsync(string host, int puerto, byte[] datos, int timeoutMs = 5000)
    {
        if (string.IsNullOrWhiteSpace(host) || puerto <= 0 || puerto > 65535 || datos == null)
        {
            return false;
        }

        try
        {
            using var cts = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : 5000);
            using var cliente = new TcpClient { NoDelay = true };
            await cliente.ConnectAsync(host.Trim(), puerto, cts.Token);

            var flujo = cliente.GetStream();
            await flujo.WriteAsync(datos, cts.Token);
            await flujo.FlushAsync(cts.Token);
            cliente.Client.Shutdown(SocketShutdown.Send);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
