/*
 * Two cloud commands for the configuration screen: a connection test and a full two-way sync. Each
 * one first checks the license, the sync switch and the login, reports the first check that fails
 * and stops. The test resolves the effective API URL and probes it. It may renew the session once
 * and probe again, then updates the online flag, the status text and the badge. The sync runs its
 * upload, download, bookkeeping and account refresh steps in a fixed order. Each command sets a
 * busy flag before its try block and clears it in the finally block.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Modelos;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using System.Reactive.Linq;

namespace GalneRen.Interfaz.ModelosVista.Configuracion
{
    public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
    {

        /// <summary>
        /// The toolkit generates a bindable async command from this method. By default, that
        /// command cannot execute again while a previous run is still in progress.
        /// </summary>
        [RelayCommand]
        public async Task ProbarConexionAsync()
        {
            if (!TieneLicenciaNube)
            {
                MostrarMensaje("Se requiere una licencia con el Add-on de Nube para conectar con GalneRen Cloud.", false);
                return;
            }

            if (!SyncHabilitado)
            {
                MostrarMensaje("La sincronización en la nube está desactivada. Activa el interruptor arriba para probar la conexión.", false);
                return;
            }

            // A whitespace-only token counts as missing. The token is trimmed before use.
            if (string.IsNullOrWhiteSpace(ApiToken))
            {
                MostrarMensaje("Primero inicia sesión en GalneRen Cloud para probar la conexión.", false);
                return;
            }

            // The same resolved URL is used for the probe, the renewal and the retry, so all three
            // go to one server.
            var urlEfectiva = ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl);
            EstaProbandoConexion = true;
            // Hides any earlier message while the probe runs.
            TieneMensaje = false;
            try
            {
                var resultado = await _clienteApiNube.ProbarConexionUrlAsync(urlEfectiva, ApiToken.Trim());

                // Only this error code triggers a session renewal. Every other failure goes
                // straight to the error branch, and renewal is tried at most once.
                if (!resultado.IsExito && resultado.CodigoError == "PERMISO_INSUFICIENTE")
                {
                    var tokenNuevo = await IntentarRenovarSesionNubeAsync(urlEfectiva, permitirModalSiFalla: true);
                    // If renewal yields no token, the original failed result is kept and reported.
                    if (!string.IsNullOrWhiteSpace(tokenNuevo))
                        resultado = await _clienteApiNube.ProbarConexionUrlAsync(urlEfectiva, tokenNuevo);
                }

                if (resultado.IsExito)
                {
                    EstaEnLinea = true;
                    EstadoConexionTexto = "Conectado a GalneRen Cloud";
                    // These badge properties are raised by hand so bound badges redraw after the
                    // online state changes.
                    OnPropertyChanged(nameof(VarianteEstadoNube));
                    OnPropertyChanged(nameof(TextoBadgeEstadoNube));

                    // The account status is awaited first, so the success message appears after it
                    // is refreshed.
                    await ConsultarEstadoCuentaCloudAsync();
                    MostrarMensaje($"[OK] {resultado.Mensaje}", true);
                }
                else
                {
                    EstaEnLinea = false;
                    EstadoConexionTexto = "Sin conexión nube";
                    OnPropertyChanged(nameof(VarianteEstadoNube));
                    OnPropertyChanged(nameof(TextoBadgeEstadoNube));
                    MostrarMensaje($"[ERROR] {resultado.Mensaje}", false);
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged but the user sees generic text. EstaEnLinea is left
                // as it was on this path.
                Log.Error(ex, "Error inesperado al probar conexión con GalneRen Cloud.");
                MostrarMensaje("No se pudo conectar con GalneRen Cloud. Verifica tu conexión a internet.", false);
            }
            finally
            {
                // Resets the flag on every exit from the try block, including exceptions.
                EstaProbandoConexion = false;
            }
        }

        [RelayCommand]
        public async Task SincronizarAhoraAsync()
        {
            // 1. Verificaciones de estado (Requisitos previos)
            if (!TieneLicenciaNube)
            {
                MostrarMensaje("Se requiere una licencia con el Add-on de Nube para sincronizar con GalneRen Cloud.", false);
                return;
            }

            if (!SyncHabilitado)
            {
                MostrarMensaje("La sincronización en la nube está desactivada. Activa el interruptor arriba para sincronizar.", false);
                return;
            }

            // This check uses TieneTokenNube, whereas the connection test checks ApiToken
            // directly.
            if (!TieneTokenNube)
            {
                MostrarMensaje("Primero inicia sesión en GalneRen Cloud para sincronizar.", false);
                return;
            }

            // Cambiamos el estado de la UI
            TieneMensaje = false;
            EstaSincronizando = true;

            // Only the batch upload's result is checked. The later steps can stop the sequence
            // only by throwing, and when every step completes no message is shown.
            try
            {
                // --- INICIO DE LA ORQUESTACIÓN BIDIRECCIONAL ---

                // 2. SUBIDA: Enviamos el lote local pendiente
                var resultadoSubida = await _servicioSincronizacion.SincronizarLoteNubeAsync();
                // A failed batch skips the catalog upload, the download and the record of the last
                // sync. The early return still runs the finally block.
                if (!resultadoSubida.IsExito)
                {
                    MostrarMensaje($"[ERROR] {resultadoSubida.Mensaje}", false);
                    return;
                }

                // 3. SUBIDA ADICIONAL: Forzamos el envío de catálogo (categorías y artículos)
                await SubirCatalogoNubeAsync();

                // 4. BAJADA: Descargamos los cambios que hizo en GalneRen Cloud (Web)
                await DescargarCambiosNubeAsync();

                // 5. BITÁCORA: Registramos la fuente de verdad en Configuración.
                await RegistrarUltimaSincronizacionExitosaAsync();

                // 6. Refrescamos el saldo y el estado del plan
                await ConsultarEstadoCuentaCloudAsync();
            }
            catch (Exception ex)
            {
                // Unlike the connection test, this path shows the raw exception message and writes
                // nothing to the log.
                MostrarMensaje($"Error inesperado durante la sincronización: {ex.Message}", false);
            }
            finally
            {
                EstaSincronizando = false;
            }
        }
    }
}
