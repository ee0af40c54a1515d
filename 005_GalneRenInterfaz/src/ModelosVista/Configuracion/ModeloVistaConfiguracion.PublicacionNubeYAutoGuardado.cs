using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    /// <summary>
    /// Publica un comando JSON en la nube. Si la respuesta es 401, renueva la sesión
    /// y reintenta una vez con el nuevo token.
    /// </summary>
    private async Task<HttpResponseMessage?> PublicarComandoDocumentalNubeAsync<T>(HttpClient http, string urlBase, string endpoint, T payload)
    {
        var respuesta = await http.PostAsJsonAsync(endpoint, payload);
        if (respuesta.StatusCode is System.Net.HttpStatusCode.Unauthorized)
        {
            respuesta.Dispose();
            // The session is renewed at most once per command, so a second 401 is returned to the
            // caller as is.
            string? jwtRenovado = await IntentarRenovarSesionNubeAsync(urlBase, false);
            if (!string.IsNullOrWhiteSpace(jwtRenovado))
            {
                // This sets the header on the shared client, so later requests through the same
                // HttpClient also use the renewed token.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwtRenovado.Trim());
                respuesta = await http.PostAsJsonAsync(endpoint, payload);
            }
        }
        return respuesta;
    }

    /// <summary>
    /// Programa el guardado diferido (350 ms) de una preferencia del negocio, cancelando
    /// cualquier guardado pendiente anterior, y muestra el mensaje indicado al terminar.
    /// </summary>
    private void ProgramarAutoGuardadoPreferencia(string clavePreferencia, string valor, string mensajeToast)
    {
        // While a load is running this returns at once, so values assigned by
        // CargarConfiguracionAsync are never written back as if the user had changed them.
        if (_cargandoConfiguracion)
        {
            return;
        }

        // Each call cancels the pending one, so rapid changes within 350 ms save only the last
        // value.
        _ctsAutoGuardadoPreferencia?.Cancel();
        _ctsAutoGuardadoPreferencia = new System.Threading.CancellationTokenSource();
        System.Threading.CancellationToken token = _ctsAutoGuardadoPreferencia.Token;

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(350, token);
                if (token.IsCancellationRequested) return;

                string negocioId = _sesion.NegocioId;
                // Without a business in the session, nothing is saved and no toast is shown.
                if (string.IsNullOrEmpty(negocioId)) return;

                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, clavePreferencia, valor);
                _notificador?.NotificarPreferenciasModificadas();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A newer change may have cancelled this token while the save was running. The
                    // value is already stored, but only the latest change shows its toast.
                    if (token.IsCancellationRequested) return;
                    MostrarExito(mensajeToast);
                });
            }
            catch (OperationCanceledException)
            {
                // Operación cancelada activamente porque el usuario sigue introduciendo valores de forma acelerada. NO reportar error.
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the user sees no success message.
                Serilog.Log.Warning(ex, "Error silencioso al auto-guardar preferencia {Clave}: {Mensaje}", clavePreferencia, ex.Message);
            }
        }, token);
    }
}
