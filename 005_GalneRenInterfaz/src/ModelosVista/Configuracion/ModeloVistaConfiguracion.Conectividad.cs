/*
 * Handles the branch-link part of the configuration view model. It reads the cloud account and
 * address pool, then starts, stops and verifies a tunnel through the link service. It also links a
 * register by code and finds the main computer over the LAN or the tunnel. Every path takes the
 * business id from the session, falling back to a fixed id, and saves results as string
 * preferences under that id. Values written by one command, such as the stopped-by-user flag,
 * steer later ones. Most paths then push the status to the UI through NotificarEstadoEnlaceMatriz,
 * and two static helpers report this machine's IPv4 address and operating system name.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Resultados;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion
{
    /// <summary>
    /// Background refresh that runs with a cloud token. It fills in the account email if missing,
    /// loads the pool, tries to restore the tunnel unless the user stopped it, then publishes and
    /// saves the resulting state. It returns at once without the link service or a token, and the
    /// bare catch below swallows any failure so the caller is never interrupted.
    /// </summary>
    public async Task CargarDatosVpnDesdeNubeEnSegundoPlanoAsync(string urlApi, string token)
    {
        try
        {
            if (_servicioEnlaceVpn == null || string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            string urlEfectiva = ConfiguracionNubeGalneRen.ResolverUrlApi(urlApi);
            // Preferences are keyed by business, and an empty session id maps to a shared fallback
            // key, as in every command here.
            string idNegocio = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
            // A local copy, so a token renewed during the email call is reused for the pool and
            // device calls below without changing the caller's argument.
            string tokenActual = token;

            if (string.IsNullOrWhiteSpace(CuentaNubeEmail))
            {
                var perfilRes = await _servicioEnlaceVpn.ConsultarEmailUsuarioAsync(urlEfectiva, tokenActual);

                // Only an unauthorized result triggers one renewal and one retry. Any other
                // failure is left as it is, and the email simply stays empty.
                if (!perfilRes.IsExito && perfilRes.CodigoError == "NO_AUTORIZADO")
                {
                    string nuevoAccessToken = await IntentarRenovarSesionNubeAsync(urlEfectiva, false);
                    if (!string.IsNullOrWhiteSpace(nuevoAccessToken))
                    {
                        tokenActual = nuevoAccessToken;
                        perfilRes = await _servicioEnlaceVpn.ConsultarEmailUsuarioAsync(urlEfectiva, tokenActual);
                    }
                }

                // The email is kept in the view model and saved, so the next run skips this lookup
                // entirely.
                if (perfilRes.IsExito && !string.IsNullOrWhiteSpace(perfilRes.Datos))
                {
                    CuentaNubeEmail = perfilRes.Datos;
                    await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_email", CuentaNubeEmail);
                }
            }

            var poolRes = await _servicioEnlaceVpn.ConsultarMiPoolAsync(urlEfectiva, tokenActual);
            // Same single renew-and-retry rule as for the email, and a token already renewed above
            // is the one sent here.
            if (!poolRes.IsExito && poolRes.CodigoError == "NO_AUTORIZADO")
            {
                string nuevoAccessToken = await IntentarRenovarSesionNubeAsync(urlEfectiva, false);
                if (!string.IsNullOrWhiteSpace(nuevoAccessToken))
                {
                    tokenActual = nuevoAccessToken;
                    poolRes = await _servicioEnlaceVpn.ConsultarMiPoolAsync(urlEfectiva, tokenActual);
                }
            }

            if (poolRes.IsExito && poolRes.Datos != null)
            {
                SubredVpnTienda = poolRes.Datos.Subred;
                IpMatrizVpn = poolRes.Datos.IpMatrizFirebird;

                // On the main computer, an empty assigned address defaults to the pool's
                // main-computer address. An address that is already assigned is never overwritten
                // here.
                if (EsCajaPrincipal && string.IsNullOrWhiteSpace(IpVpnAsignada))
                {
                    IpVpnAsignada = poolRes.Datos.IpMatrizFirebird;
                }

                await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_subred", SubredVpnTienda);
                await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_matriz_ip", IpMatrizVpn);
                if (!string.IsNullOrWhiteSpace(IpVpnAsignada))
                {
                    await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_ip_asignada", IpVpnAsignada);
                }
            }

            // Target used to check the tunnel: the assigned address if known, otherwise the
            // main-computer address. Both can be empty if the pool call failed.
            string ipObjetivo = !string.IsNullOrWhiteSpace(IpVpnAsignada) ? IpVpnAsignada : IpMatrizVpn;

            // ¡Restauración Automática del Túnel WireGuard al Iniciar Sesión!
            string detenidoManual = await _repositorioPreferencias.ObtenerPreferenciaAsync(idNegocio, "sync_vpn_detenido_manual");
            // Only the value true, in any letter case, blocks auto-start. A missing preference or
            // any other text allows it.
            bool permitirAutoInicio = !string.Equals(detenidoManual, "true", StringComparison.OrdinalIgnoreCase);

            if (permitirAutoInicio && !_servicioEnlaceVpn.ValidarTunelRealmenteActivo(ipObjetivo))
            {
                // First tries to bring up a tunnel that is already configured. Only if that fails
                // is the device registered or evaluated in the cloud, which can return a new
                // address and a configuration text.
                var resEnlace = await _servicioEnlaceVpn.IntentarAutoConectarSiConfiguradoAsync(ipObjetivo, "GalneRen-VPN");
                if (!resEnlace.IsExito)
                {
                    // The device type sent to the cloud depends on whether this station is the
                    // main computer or a register.
                    string tipoDisp = EsCajaPrincipal ? "servidor_firebird" : "terminal_caja";
                    var dispRes = await _servicioEnlaceVpn.RegistrarOEvaluarDispositivoAsync(urlEfectiva, tokenActual, System.Environment.MachineName, tipoDisp);
                    if (dispRes.IsExito && dispRes.Datos != null)
                    {
                        // The cloud-assigned address replaces the previous one and also becomes
                        // the check target, so the final validation tests the new tunnel.
                        IpVpnAsignada = dispRes.Datos.IpAsignada;
                        ipObjetivo = dispRes.Datos.IpAsignada;
                        await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_ip_asignada", IpVpnAsignada);

                        // Without configuration text no tunnel is started, and the final check
                        // below then reports the link as not active.
                        if (!string.IsNullOrWhiteSpace(dispRes.Datos.ConfigTexto))
                        {
                            await _servicioEnlaceVpn.IniciarTunelVpnAsync(dispRes.Datos.ConfigTexto, "GalneRen-VPN");
                        }
                    }
                }
            }

            // Status comes from a fresh check rather than from the results above, so the UI shows
            // the real tunnel even when auto-start was skipped or failed.
            bool vpnActivo = _servicioEnlaceVpn.ValidarTunelRealmenteActivo(ipObjetivo);
            EsEnlaceVpnActivo = vpnActivo;
            EstadoEnlaceMatriz = vpnActivo ? EstadoEnlaceMatriz.EnLinea : EstadoEnlaceMatriz.Desconectado;
            // When the link is down, the text tells a pending first activation apart from a user
            // stop, using the same flag that blocked auto-start.
            TextoDiagnosticoMatriz = vpnActivo
                ? (EsCajaPrincipal ? $"Computadora Principal lista para recibir Cajas Adicionales ({IpMatrizVpn})" : "Enlace activo con la Computadora Principal")
                : (permitirAutoInicio ? "Enlace pendiente de activación inicial en Windows" : "Enlace detenido por el usuario");
            NotificarEstadoEnlaceMatriz();
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_activo", vpnActivo ? "true" : "false");
            OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
        }
        catch
        {
            // Falla silenciosa para no bloquear la interfaz.
        }
    }

    /// <summary>
    /// Switches the cloud account. It asks for confirmation only when a token or email already
    /// exists, then runs the linking dialog, stores the returned credentials, clears the
    /// stopped-by-user flag and relinks. Cancelling either dialog, or closing one that produced no
    /// token, returns without changing anything.
    /// </summary>
    [RelayCommand]
    public async Task CambiarCuentaNubeAsync()
    {
        if (TieneTokenNube || !string.IsNullOrWhiteSpace(CuentaNubeEmail))
        {
            string cuenta = !string.IsNullOrWhiteSpace(CuentaNubeEmail) ? CuentaNubeEmail : "la cuenta actual de tu negocio";
            if (!ModalConfirmacionGalneRen.Preguntar(
                "Cambiar cuenta de GalneRen Cloud",
                $"Esta estación está vinculada actualmente con {cuenta}.\n\nSi cambias de cuenta, se desconectará el enlace actual de sucursales y esta computadora quedará asociada a la red privada de la nueva cuenta.\n\n¿Deseas continuar y cambiar de cuenta?",
                true,
                "Sí, cambiar cuenta",
                "Cancelar",
                null,
                (SymbolRegular)61810))
            {
                return;
            }
        }

        var modal = new ModalVinculacionNubeGalneRen(ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl));

        if (modal.ShowDialog() != true || string.IsNullOrWhiteSpace(modal.TokenGenerado))
        {
            return;
        }

        ApiToken = modal.TokenGenerado;

        // The refresh token, URL and email are replaced only when the dialog returned them, so
        // blank values keep the previous ones.
        if (!string.IsNullOrWhiteSpace(modal.RefreshTokenGenerado))
        {
            ApiRefreshToken = modal.RefreshTokenGenerado;
        }

        if (!string.IsNullOrWhiteSpace(modal.UrlServidor))
        {
            ApiUrl = modal.UrlServidor;
        }

        if (!string.IsNullOrWhiteSpace(modal.EmailIngresado))
        {
            CuentaNubeEmail = modal.EmailIngresado;
        }

        string idNegocio = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
        await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_token", ApiToken);
        if (!string.IsNullOrWhiteSpace(ApiRefreshToken))
        {
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_refresh_token", ApiRefreshToken);
        }

        await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_url", ApiUrl);
        // Resetting the stop flag lets the background refresh start the tunnel automatically for
        // the new account.
        await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_detenido_manual", "false");

        if (!string.IsNullOrWhiteSpace(CuentaNubeEmail))
        {
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_email", CuentaNubeEmail);
        }

        OnPropertyChanged(nameof(TieneTokenNube));

        // Relinking starts only after the new values are saved and TieneTokenNube has been raised.
        await EnlazarSucursalVpnAsync();
    }

    /// <summary>
    /// Stops the tunnel after a confirmation worded for the station's role, then checks whether it
    /// is really down. Both the active flag and the stopped-by-user flag are recorded from that
    /// check. EstaEnlazandoVpn stays set while this runs and is cleared in finally.
    /// </summary>
    [RelayCommand]
    public async Task DetenerEnlaceVpnAsync()
    {
        if (_servicioEnlaceVpn == null)
        {
            return;
        }

        string mensaje = EsCajaPrincipal
            ? "Al detener el enlace de sucursales, las Cajas Adicionales ubicadas en otras tiendas o sucursales dejarán de conectarse de forma remota con esta Computadora Principal hasta que lo vuelvas a activar.\n\nLas cajas dentro de tu misma red local seguirán trabajando con normalidad.\n\n¿Deseas detener el enlace ahora?"
            : "Al detener el enlace de sucursales, esta Caja Adicional dejará de comunicarse con la Computadora Principal por internet seguro hasta que vuelvas a conectarla.\n\n¿Deseas detener el enlace ahora?";

        if (!ModalConfirmacionGalneRen.Preguntar(
            "Detener Enlace de Sucursales",
            mensaje,
            true,
            "Sí, detener enlace",
            "Cancelar",
            null,
            (SymbolRegular)63594))
        {
            return;
        }

        try
        {
            EstaEnlazandoVpn = true;

            var resDetener = await _servicioEnlaceVpn.DetenerTunelVpnAsync("GalneRen-VPN", false);

            // Verificación dura: ¿el túnel sigue arriba aunque hayamos pedido detenerlo?
            string ipObjetivo = !string.IsNullOrWhiteSpace(IpVpnAsignada) ? IpVpnAsignada : IpMatrizVpn;
            // The stop result is not trusted on its own; this check decides the UI state. For
            // example, a tunnel still up after the request shows as online with a permission
            // message.
            bool sigueActivo = _servicioEnlaceVpn.ValidarTunelRealmenteActivo(ipObjetivo);

            EsEnlaceVpnActivo = sigueActivo;
            EstadoEnlaceMatriz = sigueActivo ? EstadoEnlaceMatriz.EnLinea : EstadoEnlaceMatriz.Desconectado;
            TextoDiagnosticoMatriz = sigueActivo
                ? "No se pudo detener el enlace (permiso requerido)"
                : "Enlace detenido por el usuario";
            NotificarEstadoEnlaceMatriz();

            string idNegocio = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_activo", sigueActivo ? "true" : "false");
            // The stopped-by-user flag is written only when the tunnel really went down. That flag
            // is what keeps CargarDatosVpnDesdeNubeEnSegundoPlanoAsync from restarting it later.
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_detenido_manual", sigueActivo ? "false" : "true");

            if (!sigueActivo)
            {
                MostrarMensaje("Enlace de sucursales detenido correctamente.", true);
            }
            else
            {
                // If the tunnel is still up, the service's own stop message is shown.
                MostrarMensaje(resDetener.Mensaje, false);
            }
        }
        catch (Exception ex)
        {
            MostrarMensaje("No se pudo detener el enlace: " + ex.Message, false);
        }
        finally
        {
            EstaEnlazandoVpn = false;
        }
    }

    [RelayCommand]
    public void AbrirGestionWireGuard()
    {
        if (_servicioEnlaceVpn == null)
        {
            return;
        }

        // The dialog gets callbacks rather than values, so every target, subnet or email it asks
        // for is read from the view model at that moment.
        var modal = new ModalGestionEnlaceVpn(
            _servicioEnlaceVpn,
            () => EnlazarSucursalVpnAsync(),
            () => DetenerEnlaceVpnAsync(),
            () => !string.IsNullOrWhiteSpace(IpVpnAsignada) ? IpVpnAsignada : IpMatrizVpn,
            () => SubredVpnTienda,
            () => CuentaNubeEmail);

        modal.ShowDialog();

        // After the dialog closes the tunnel is checked again, because the dialog may have linked
        // or stopped it through the callbacks. The diagnostic text is not updated here.
        string ipObjetivo = !string.IsNullOrWhiteSpace(IpVpnAsignada) ? IpVpnAsignada : IpMatrizVpn;
        EsEnlaceVpnActivo = _servicioEnlaceVpn.ValidarTunelRealmenteActivo(ipObjetivo);
        EstadoEnlaceMatriz = EsEnlaceVpnActivo ? EstadoEnlaceMatriz.EnLinea : EstadoEnlaceMatriz.Desconectado;
        NotificarEstadoEnlaceMatriz();
    }

    [RelayCommand]
    public void AbrirEquiposYCodigosVpn()
    {
        // Device and code management is only for the main computer and needs a stored cloud token.
        // Each failed precondition shows a message and returns.
        if (!EsCajaPrincipal)
        {
            MostrarMensaje("La gestión de equipos y códigos solo está disponible desde la Computadora Principal.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(ApiToken))
        {
            MostrarMensaje("Primero activa el Enlace Nube con tu cuenta de dueño en esta Computadora Principal.", false);
            return;
        }

        var modal = new ModalEquiposEnlaceVpn(ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl), ApiToken);
        modal.ShowDialog();
    }

    /// <summary>
    /// Links a register with a code. The dialog returns the tunnel configuration and addresses, the
    /// tunnel is started, and this register's database server is pointed at the main computer over
    /// the tunnel. The verified state is then saved before a full diagnosis runs.
    /// </summary>
    [RelayCommand]
    public async Task VincularCajaPorCodigoAsync()
    {
        if (_servicioEnlaceVpn == null)
        {
            MostrarMensaje("El servicio de enlace de sucursales no está disponible.", false);
            return;
        }

        try
        {
            string urlEfectiva = ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl);
            var modal = new ModalVincularPorCodigoGalneRen(urlEfectiva);

            // Cancelling, or getting no configuration text, leaves everything untouched.
            if (modal.ShowDialog() != true || string.IsNullOrWhiteSpace(modal.ConfigTexto))
            {
                return;
            }

            EstaEnlazandoVpn = true;
            TextoDiagnosticoMatriz = "Activando enlace privado de la caja...";

            // Null values from the dialog become empty strings so they can be saved, and a missing
            // provider defaults to WireGuard in upper case.
            IpVpnAsignada = modal.IpAsignada ?? string.Empty;
            IpMatrizVpn = modal.IpMatriz ?? string.Empty;
            SubredVpnTienda = modal.Subred ?? string.Empty;
            ProveedorVpn = !string.IsNullOrWhiteSpace(modal.Proveedor) ? modal.Proveedor.ToUpperInvariant() : "WIREGUARD";

            string idNegocio = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
            // Clearing the stop flag before starting leaves the background refresh free to restore
            // this tunnel later.
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_detenido_manual", "false");

            // 1. Iniciar el túnel VPN
            var inicioRes = await _servicioEnlaceVpn.IniciarTunelVpnAsync(modal.ConfigTexto, "GalneRen-VPN", true);

            // 2. Redirigir la dirección del servidor Firebird de esta caja a la IP de la Computadora Principal
            if (!string.IsNullOrWhiteSpace(IpMatrizVpn))
            {
                // This only happens when the main-computer address is known, and the port is reset
                // to the default database port.
                ServidorFirebird = IpMatrizVpn;
                PuertoFirebird = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
            }

            // 3. Verificación de estado real del túnel
            bool tunelVerificado = _servicioEnlaceVpn.ValidarTunelRealmenteActivo(IpVpnAsignada);
            // This flag comes from checking the register's own assigned address, not the main
            // computer's.
            EsEnlaceVpnActivo = tunelVerificado;

            // 4. Persistir los datos de vinculación
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_activo", tunelVerificado ? "true" : "false");
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_ip_asignada", IpVpnAsignada);
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_subred", SubredVpnTienda);
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_matriz_ip", IpMatrizVpn);
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_proveedor", ProveedorVpn);

            OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));

            // The diagnosis runs whether or not the tunnel was verified, so the status panel is
            // refreshed in both cases.
            await DiagnosticarEnlaceMatrizAsync();

            if (tunelVerificado)
            {
                string sucursalInfo = !string.IsNullOrWhiteSpace(modal.NegocioNombre) ? $" ({modal.NegocioNombre})" : "";
                MostrarMensaje($"[OK] Caja vinculada por código a la Computadora Principal{sucursalInfo} ({IpMatrizVpn}).", true);
            }
            else
            {
                // When the tunnel is not verified but the start call reported success, no message
                // is shown. Only a failed start shows its message.
                if (inicioRes != null && !inicioRes.IsExito)
                {
                    MostrarMensaje(inicioRes.Mensaje, false);
                }
            }
        }
        catch (Exception ex)
        {
            MostrarMensaje("No se pudo vincular la caja por código: " + ex.Message, false);
            TextoDiagnosticoMatriz = ex.Message;
        }
        finally
        {
            EstaEnlazandoVpn = false;
        }
    }

    [RelayCommand]
    public async Task GuardarTokenNubeAsync()
    {
        if (string.IsNullOrWhiteSpace(ApiToken))
        {
            MostrarMensaje("Por favor ingresa un token válido de GalneRen Cloud.", false);
            return;
        }

        try
        {
            string negocioId = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_token", ApiToken.Trim());

            if (string.IsNullOrWhiteSpace(ApiUrl))
            {
                ApiUrl = "https://api.nube-pos.example";
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_url", ApiUrl);
            }

            OnPropertyChanged(nameof(TieneTokenNube));

            MostrarMensaje("[OK] Clave de GalneRen Cloud guardada. Listo para enlazar.", true);
            await EnlazarSucursalVpnAsync();
        }
        catch (Exception ex)
        {
            MostrarMensaje($"Error al guardar token: {ex.Message}", false);
        }
    }

    [RelayCommand]
    public async Task DiagnosticarEnlaceMatrizAsync()
    {
        if (_servicioEnlaceVpn == null)
        {
            EstadoEnlaceMatriz = EstadoEnlaceMatriz.Desconectado;
            TextoDiagnosticoMatriz = "Servicio de diagnóstico no disponible";
            NotificarEstadoEnlaceMatriz();
            return;
        }

        try
        {
            string ipDestino = !string.IsNullOrWhiteSpace(ServidorFirebird) ? ServidorFirebird.Trim() : (!string.IsNullOrWhiteSpace(IpMatrizVpn) ? IpMatrizVpn.Trim() : "10.100.1.2");

            var diagnostico = await _servicioEnlaceVpn.DiagnosticarMatrizAsync(ipDestino, PuertoFirebird);
            EstadoEnlaceMatriz = diagnostico.Estado;
            TextoDiagnosticoMatriz = diagnostico.Mensaje;
            LatenciaMatrizMs = diagnostico.LatenciaMs;
            NotificarEstadoEnlaceMatriz();
        }
        catch (Exception ex)
        {
            EstadoEnlaceMatriz = EstadoEnlaceMatriz.Desconectado;
            TextoDiagnosticoMatriz = "Error en diagnóstico: " + ex.Message;
            NotificarEstadoEnlaceMatriz();
        }
    }

    [RelayCommand]
    public async Task BuscarServidorHibridoAsync()
    {
        if (_servicioEnlaceVpn == null)
        {
            await ProbarConexionFirebirdAsync();
            return;
        }

        try
        {
            EstaEnlazandoVpn = true;
            TextoDiagnosticoMatriz = "Buscando Computadora Principal en red local (LAN)...";

            // A local-host server name gives no LAN candidate (null). For example, a register
            // still pointing at itself searches only over the tunnel.
            string ipLan = !GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.EsHostLocal(ServidorFirebird)
                ? ServidorFirebird
                : null;

            string urlApi = ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl);
            string tokenNube = !string.IsNullOrWhiteSpace(ApiToken) ? ApiToken.Trim() : string.Empty;

            string ipVpn = IpMatrizVpn;
            // The pool is queried only when no tunnel address is known and a token exists. Unlike
            // the background refresh, there is no renew-and-retry here.
            if (string.IsNullOrWhiteSpace(ipVpn) && !string.IsNullOrWhiteSpace(tokenNube))
            {
                var poolRes = await _servicioEnlaceVpn.ConsultarMiPoolAsync(urlApi, tokenNube);
                if (poolRes.IsExito && poolRes.Datos != null)
                {
                    ipVpn = poolRes.Datos.IpMatrizFirebird;
                    IpMatrizVpn = ipVpn;
                    SubredVpnTienda = poolRes.Datos.Subred;
                }
            }

            var resHibrido = await _servicioEnlaceVpn.AutoDescubrirMatrizHibridaAsync(ipLan, ipVpn, PuertoFirebird);

            if (resHibrido.IsExito && !string.IsNullOrWhiteSpace(resHibrido.Datos))
            {
                ServidorFirebird = resHibrido.Datos;
                // Diagnosis runs on both branches, so the status reflects either the newly chosen
                // server or the failure.
                await DiagnosticarEnlaceMatrizAsync();
                MostrarMensaje($"[OK] {resHibrido.Mensaje} ({resHibrido.Datos})", true);
            }
            else
            {
                await DiagnosticarEnlaceMatrizAsync();
                MostrarMensaje("No se pudo contactar a la Computadora Principal. Revisa que esté encendida.", false);
            }
        }
        catch (Exception ex)
        {
            MostrarMensaje("Error al buscar Computadora Principal: " + ex.Message, false);
        }
        finally
        {
            EstaEnlazandoVpn = false;
        }
    }

    /// <summary>
    /// Returns this machine's IPv4 address in three stages: the address routing would use toward an
    /// external host, then a filtered adapter with an IPv4 gateway, then any filtered adapter. Each
    /// stage skips loopback and link-local 169.254 addresses, and if all stages fail it returns the
    /// loopback address.
    /// </summary>
    private static string ObtenerIpLocal()
    {
        try
        {
            // Connecting a datagram socket sends no packet. It only makes the system pick the
            // local address its routing would use, which LocalEndPoint then exposes.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                socket.Connect("8.8.8.8", 65530);
                if (socket.LocalEndPoint is IPEndPoint ep && !IPAddress.IsLoopback(ep.Address) && !ep.Address.ToString().StartsWith("169.254"))
                {
                    return ep.Address.ToString();
                }
            }
        }
        catch { }

        try
        {
            // Adapters whose name or description contains any of these words, in any letter case,
            // are dropped, so virtual, tunnel and overlay adapters never supply the address.
            string[] adaptadoresExcluidos = new[]
            {
                "virtual", "vmware", "hyper-v", "vethernet", "vpn", "tap", "loopback",
                "bluetooth", "teredo", "6to4", "isatap", "tunnel", "pseudo",
                "tailscale", "wireguard", "radmin", "zerotier", "hamachi", "hosted", "wsl"
            };

            var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                             ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                             ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel &&
                             !adaptadoresExcluidos.Any(excl => ni.Description.Contains(excl, StringComparison.OrdinalIgnoreCase) ||
                                                               ni.Name.Contains(excl, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Ethernet adapters rank 2 and the rest rank 1, so Ethernet is tried first. The
            // ordering is stable, so ties keep the system's order.
            foreach (var ni in interfaces.OrderByDescending(i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ? 2 : 1))
            {
                var props = ni.GetIPProperties();
                // An adapter counts only if it has an IPv4 gateway that is neither the unspecified
                // address nor loopback.
                if (props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                    !g.Address.Equals(System.Net.IPAddress.Any) &&
                                                    !System.Net.IPAddress.IsLoopback(g.Address)))
                {
                    var unicast = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                                               !System.Net.IPAddress.IsLoopback(u.Address) &&
                                                                               !u.Address.ToString().StartsWith("169.254"));
                    if (unicast != null)
                    {
                        return unicast.Address.ToString();
                    }
                }
            }

            // A second pass without the gateway requirement, for example on a LAN with no router
            // configured.
            foreach (var ni in interfaces.OrderByDescending(i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ? 2 : 1))
            {
                var unicast = ni.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork &&
                                         !System.Net.IPAddress.IsLoopback(u.Address) &&
                                         !u.Address.ToString().StartsWith("169.254"));
                if (unicast != null)
                {
                    return unicast.Address.ToString();
                }
            }
        }
        catch { }

        return "127.0.0.1";
    }

    /// <summary>
    /// Builds a readable OS name from the Windows registry product name plus 64-bit or 32-bit. If
    /// that value is missing or reading it throws, it returns the runtime's OS description instead.
    /// </summary>
    private static string ObtenerSistemaOperativo()
    {
        try
        {
            string key = Microsoft.Win32.Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
                "ProductName",
                null)?.ToString();
            if (!string.IsNullOrWhiteSpace(key))
            {
                string arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                return $"{key} ({arch})";
            }
        }
        catch { }

        return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }
}
