/*
 * Handles signing out of the cloud account and a quiet check of the cloud connection. On sign-out,
 * once the user confirms, any active VPN tunnel is stopped, then the in-memory credentials and
 * link state are cleared. After that, the emptied values are written to stored preferences and the
 * bound status indicators are told to refresh. The silent check runs only when sync is enabled and
 * a token is present. It updates the online flag and the status text without showing any message
 * to the user.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion
{
    [RelayCommand]
    public async Task DesvincularCuentaNubeAsync()
    {
        // A blank or whitespace email falls back to a generic phrase, so the prompt never shows an
        // empty name.
        string emailActual = !string.IsNullOrWhiteSpace(CuentaNubeEmail) ? CuentaNubeEmail! : "la cuenta actual";
        
        bool confirmado = ModalConfirmacionGalneRen.Preguntar(
            "Cerrar sesión en GalneRen Cloud",
            $"¿Deseas cerrar la sesión de {emailActual} en esta computadora?\n\nSe detendrá el enlace remoto de sucursales y la sincronización en la nube. Tu punto de venta seguirá operando al 100% en modo local sin perder información.",
            esDestructivo: true,
            textoConfirmar: "Sí, cerrar sesión",
            textoCancelar: "Cancelar");

        // Cancelling returns before anything is touched, leaving tokens, VPN and stored
        // preferences as they were.
        if (!confirmado) return;

        try
        {
            // 1. Parar el túnel VPN activo si lo hay
            if (_servicioEnlaceVpn != null && EsEnlaceVpnActivo)
            {
                // This must run before the state is cleared below, because that step sets
                // EsEnlaceVpnActivo to false and the tunnel would then never be stopped.
                await _servicioEnlaceVpn.DetenerTunelVpnAsync("GalneRen-VPN");
            }

            // 2. Limpiar propiedades en memoria
            ApiToken = string.Empty;
            ApiRefreshToken = string.Empty;
            CuentaNubeEmail = string.Empty;
            IpVpnAsignada = string.Empty;
            IpMatrizVpn = string.Empty;
            SubredVpnTienda = string.Empty;
            EsEnlaceVpnActivo = false;
            SyncHabilitado = false;
            EstadoEnlaceMatriz = EstadoEnlaceMatriz.Desconectado;
            TextoDiagnosticoMatriz = "Sin cuenta vinculada";

            // 3. Notificar el nuevo estado del enlace con la matriz
            NotificarEstadoEnlaceMatriz();

            // 4. Purgar tokens y datos de enlace guardados
            string negocioIdValido = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
            // Keys are stored under the session's business id, or under "predeterminado" when it
            // is blank. The VPN flag is lowercased because bool.ToString gives "False".
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_api_token", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_api_refresh_token", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_api_email", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_vpn_activo", false.ToString().ToLower());
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_vpn_ip_asignada", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_vpn_matriz_ip", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_vpn_subred", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioIdValido, "sync_habilitado", "false");

            // 5. Refrescar indicadores
            OnPropertyChanged(nameof(TieneTokenNube));
            OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
            OnPropertyChanged(nameof(VarianteEstadoNube));
            OnPropertyChanged(nameof(TextoBadgeEstadoNube));

            MostrarMensaje("Cuenta desvinculada. GalneRen continúa operando en modo local seguro.", true);
        }
        catch (Exception ex)
        {
            // If a save fails partway, memory is already cleared but later keys may keep old
            // values, so the user is asked to retry.
            Log.Error(ex, "Error al desvincular cuenta de GalneRen Cloud.");
            MostrarMensaje("No se pudo desvincular la cuenta por completo. Intenta de nuevo.", false);
        }
    }

        private async Task ProbarConexionSilenciosaAsync()
    {
        // It returns without changing EstaEnLinea, so the last known status stays shown when sync
        // is off or no token exists.
        if (!SyncHabilitado || string.IsNullOrWhiteSpace(ApiToken)) return;

        try
        {
            string urlResuelta = ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl);
            // The token is trimmed so stray whitespace from stored or typed input is not sent with
            // the probe.
            var resultado = await _clienteApiNube.ProbarConexionUrlAsync(urlResuelta, ApiToken.Trim());
            
            EstaEnLinea = resultado.IsExito;
            EstadoConexionTexto = resultado.IsExito ? "Conectado a GalneRen Cloud" : "Sin conexión nube";
            OnPropertyChanged(nameof(VarianteEstadoNube));
            OnPropertyChanged(nameof(TextoBadgeEstadoNube));
        }
        catch
        {
            // Any exception is shown exactly like a failed probe, offline with the same text, and
            // the user gets no error message.
            EstaEnLinea = false;
            EstadoConexionTexto = "Sin conexión nube";
            OnPropertyChanged(nameof(VarianteEstadoNube));
            OnPropertyChanged(nameof(TextoBadgeEstadoNube));
        }
    }
}
