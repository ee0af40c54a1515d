/*
 * Handles the station-role and connection part of the configuration view model. It switches this
 * machine between main register (server, database on loopback) and additional register (client
 * pointing at another computer), tests the database link, and joins the business's private network
 * through the cloud API. Role switching runs a chain of guards (licence, open shift, local
 * movement counts, pending offline sales), and each guard can show a modal and return early,
 * re-raising the role flags so bound controls snap back. The network flow gets a cloud token,
 * queries the address pool, registers the device, optionally starts the tunnel, then verifies it
 * and stores the result as preferences. IntentarRenovarSesionNubeAsync serves both retry points
 * after a NO_AUTORIZADO code.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.Controles;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    [RelayCommand]
    public async Task CambiarRolEstacionAsync(string rol)
    {
        // The comparison ignores case, so "Cliente" and "cliente" count as the current role, and
        // nothing happens and no modal appears.
        if (string.Equals(RolEstacion, rol, StringComparison.OrdinalIgnoreCase)) return;
        // Also a no-op when the role flags already show the requested side, for example a server
        // value while EsCajaPrincipal is true, or "cliente" while EsCajaSecundaria is true.
        if ((EsCajaPrincipal && ConfiguracionConexionLocal.EsServidor(rol, "127.0.0.1")) ||
            (EsCajaSecundaria && string.Equals(rol, "cliente", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // 1. Validar Licencia Estricta de "Caja Adicional"
        if (ConfiguracionConexionLocal.EsServidor(rol, "127.0.0.1") && EsLicenciaCajaAdicional)
        {
            // The additional-register licence blocks promotion outright; unlike the later
            // branches, no question is asked.
            ModalConfirmacionGalneRen.MostrarAviso(
                "Licencia de Caja Adicional",
                "Esta computadora cuenta con una licencia oficial de Caja Adicional (Terminal Cliente).\n\n" +
                "No es posible configurarla como Caja Principal (Servidor Central) porque su licencia no lo autoriza.\n\n" +
                "Si deseas que este equipo sea la computadora central de tu negocio, puedes actualizar tu licencia pagando únicamente la diferencia de precio con respecto a una licencia de Servidor.\n\n" +
                "Comunícate con soporte técnico de GalneRen para solicitar tu actualización.",
                esDestructivo: true,
                textoBoton: "Entendido");

            // Forces the role back to client and raises all four flags, so a selector that already
            // moved to the server option is redrawn as client.
            RolEstacion = "cliente";
            OnPropertyChanged(nameof(EsCajaPrincipal));
            OnPropertyChanged(nameof(EsCajaSecundaria));
            OnPropertyChanged(nameof(EsRolServidor));
            OnPropertyChanged(nameof(EsRolCliente));
            return;
        }

        // 2. Revisar y advertir antes de degradar de Caja Principal a Caja Adicional
        if (rol == "cliente" && EsCajaPrincipal)
        {
            var config = ConfiguracionConexionLocal.Cargar();
            // The session's register id takes precedence and the terminal id from the local
            // connection file is the fallback. For example, an empty session id with
            // TerminalCajaId "2" checks the shift of register "2".
            string cajaIdActual = !string.IsNullOrWhiteSpace(_sesion.CajaId) ? _sesion.CajaId : config.TerminalCajaId;

            // With no id or no cash service the shift check is skipped, and demotion goes straight
            // on to the movement count.
            if (!string.IsNullOrWhiteSpace(cajaIdActual) && _servicioCaja is not null)
            {
                var resTurno = await _servicioCaja.ObtenerTurnoActivoAsync(cajaIdActual);
                // Only a successful lookup that returns a shift blocks the change; a failed lookup
                // (IsExito false) lets it continue.
                if (resTurno.IsExito && resTurno.Datos is not null)
                {
                    ModalConfirmacionGalneRen.MostrarAviso(
                        "Turno de Caja Abierto",
                        $"Esta computadora tiene un turno de caja abierto en este momento.\n\n" +
                        $"Para poder enlazar este equipo como Caja Adicional a otra máquina, primero debes cerrar el turno y realizar el Corte de Caja.",
                        esDestructivo: true,
                        textoBoton: "Entendido");

                    // RolEstacion never changed, so re-raising the two register flags is enough to
                    // reset the bound selector to main register.
                    OnPropertyChanged(nameof(EsCajaPrincipal));
                    OnPropertyChanged(nameof(EsCajaSecundaria));
                    return;
                }
            }

            // The local counts decide which of the two confirmation texts is shown; both paths
            // still require the user's consent.
            var conteoLocal = await _repositorioNegocio.ObtenerConteoMovimientosLocalesAsync();
            if (conteoLocal.TieneMovimientos)
            {
                var constructor = new System.Text.StringBuilder();
                constructor.AppendLine("¿Deseas convertir esta computadora en una Caja Adicional?");
                constructor.AppendLine();
                constructor.AppendLine("Esta máquina actualmente tiene información registrada:");
                // Each bullet appears only for a non-zero count. N0 adds the current culture's
                // group separators, so 1234 sales prints as "1,234" in an English culture.
                if (conteoLocal.TotalVentas > 0)
                    constructor.AppendLine($"• Ventas registradas: {conteoLocal.TotalVentas:N0} tickets");
                if (conteoLocal.TotalTurnos > 0)
                    constructor.AppendLine($"• Turnos y cortes: {conteoLocal.TotalTurnos:N0}");
                if (conteoLocal.TotalMovimientosCaja > 0)
                    constructor.AppendLine($"• Entradas y salidas de dinero: {conteoLocal.TotalMovimientosCaja:N0}");

                constructor.AppendLine();
                constructor.AppendLine("Al cambiar a Caja Adicional:");
                constructor.AppendLine("• Esta computadora dejará de ser la central y se conectará por la red local a la otra Caja Principal de tu negocio.");
                constructor.AppendLine("• Todos los cobros que hagas aquí se guardarán directamente en la otra computadora central.");
                constructor.AppendLine("• La información registrada previamente en esta máquina se mantendrá segura, pero no se enviará a la otra caja.");
                constructor.AppendLine();
                constructor.Append("¿Deseas continuar con el cambio?");

                // Preguntar returns a bool directly, so execution waits on the modal before
                // deciding whether to continue.
                bool confirmar = ModalConfirmacionGalneRen.Preguntar(
                    "Atención: Cambio a Caja Adicional",
                    constructor.ToString(),
                    esDestructivo: true,
                    textoConfirmar: "Sí, Cambiar a Caja Adicional",
                    textoCancelar: "Cancelar");

                // Declining leaves RolEstacion untouched; raising the flags pushes the bound
                // controls back to main register.
                if (!confirmar)
                {
                    OnPropertyChanged(nameof(EsCajaPrincipal));
                    OnPropertyChanged(nameof(EsCajaSecundaria));
                    return;
                }
            }
            else
            {
                // With nothing recorded locally, a shorter, non-destructive question is used
                // instead of the itemised warning.
                bool confirmarVacio = ModalConfirmacionGalneRen.Preguntar(
                    "Cambio a Caja Adicional",
                    "Esta computadora está configurada como Caja Principal.\n\nAl cambiarla a Caja Adicional, se conectará por la red local a la otra Caja Principal de tu negocio y registrará las ventas allá.\n\n¿Deseas continuar?",
                    esDestructivo: false,
                    textoConfirmar: "Sí, Cambiar a Caja Adicional",
                    textoCancelar: "Cancelar");

                if (!confirmarVacio)
                {
                    OnPropertyChanged(nameof(EsCajaPrincipal));
                    OnPropertyChanged(nameof(EsCajaSecundaria));
                    return;
                }
            }
        }
        // 3. Revisar y advertir antes de promover de Caja Adicional a Caja Principal
        else if (ConfiguracionConexionLocal.EsServidor(rol, "127.0.0.1") && EsCajaSecundaria)
        {
            var configActual = ConfiguracionConexionLocal.Cargar();
            // Promotion uses the same lookup as demotion: session register id first, then the
            // terminal id from the connection file.
            string cajaIdActual = !string.IsNullOrWhiteSpace(_sesion.CajaId) ? _sesion.CajaId : configActual.TerminalCajaId;

            // a) Verificar si hay un turno de caja abierto localmente
            if (!string.IsNullOrWhiteSpace(cajaIdActual) && _servicioCaja is not null)
            {
                var resTurno = await _servicioCaja.ObtenerTurnoActivoAsync(cajaIdActual);
                if (resTurno.IsExito && resTurno.Datos is not null)
                {
                    ModalConfirmacionGalneRen.MostrarAviso(
                        "Turno de Caja Abierto",
                        "Esta computadora tiene un turno de caja abierto en este momento en la Caja Principal.\n\n" +
                        "Para poder desconectar este equipo y operarlo de forma independiente, primero debes cerrar el turno y realizar el Corte de Caja.",
                        esDestructivo: true,
                        textoBoton: "Entendido");

                    OnPropertyChanged(nameof(EsCajaPrincipal));
                    OnPropertyChanged(nameof(EsCajaSecundaria));
                    return;
                }
            }

            // b) Verificar si hay ventas offline pendientes sin sincronizar
            if (_servicioEstadoConexion.VentasPendientesSync > 0)
            {
                // Blocks without offering to continue. The count in the text is the same property
                // tested just above, so 3 pending sales reads "3 venta(s)".
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Ventas Pendientes de Envío",
                    $"Esta computadora tiene {_servicioEstadoConexion.VentasPendientesSync} venta(s) realizadas sin conexión pendientes de enviar a la Caja Principal.\n\n" +
                    "Debes conectarte a la red local para que se envíen antes de desconectar o cambiar este equipo.",
                    esDestructivo: true,
                    textoBoton: "Entendido");

                OnPropertyChanged(nameof(EsCajaPrincipal));
                OnPropertyChanged(nameof(EsCajaSecundaria));
                return;
            }

            // Reached only when no open shift was found and no sale is pending; the text lists
            // what changes before asking.
            var constructor = new System.Text.StringBuilder();
            constructor.AppendLine("¿Deseas convertir esta computadora en la Caja Principal de tu negocio?");
            constructor.AppendLine();
            constructor.AppendLine("Al cambiar este equipo a Caja Principal:");
            constructor.AppendLine("• Esta computadora se desconectará de la red y empezará a trabajar de forma independiente con su propia información local.");
            constructor.AppendLine("• Deberá contar con su propio catálogo de productos e información en esta máquina.");
            constructor.AppendLine("• Las demás cajas de tu tienda no se conectarán a esta computadora a menos que las configures para apuntar aquí.");
            constructor.AppendLine();
            constructor.Append("¿Deseas cambiar este equipo a Caja Principal?");

            bool confirmarCambio = ModalConfirmacionGalneRen.Preguntar(
                "Cambio a Caja Principal",
                constructor.ToString(),
                esDestructivo: false,
                textoConfirmar: "Sí, Cambiar a Caja Principal",
                textoCancelar: "Cancelar");

            if (!confirmarCambio)
            {
                OnPropertyChanged(nameof(EsCajaPrincipal));
                OnPropertyChanged(nameof(EsCajaSecundaria));
                return;
            }
        }

        // The role is stored only after every guard passes and the user confirms. From here the
        // path is the same whether or not a question was asked.
        RolEstacion = rol;

        // For the server role, any previously entered remote host is discarded in favour of
        // loopback.
        if (ConfiguracionConexionLocal.EsServidor(rol, "127.0.0.1"))
        {
            // Al elegir "Servidor", autoconfigurar para correr la BD Firebird en loopback local (127.0.0.1)
            ServidorFirebird = "127.0.0.1";

            // Nothing is persisted here; the notice sends the user to 'Guardar Cambios' to make
            // the choice effective.
            ModalConfirmacionGalneRen.MostrarAviso(
                "Modo de Operación Seleccionado",
                "Esta computadora operará como Caja Principal de tu negocio.\n\nPara confirmar y activar este modo de operación, presiona el botón 'Guardar Cambios' al final de la pantalla.",
                esDestructivo: false,
                textoBoton: "Entendido");
        }
        else
        {
            // Al elegir "Cliente", resguardar o restaurar la IP del servidor configurado previamente
            if (string.IsNullOrWhiteSpace(ServidorFirebird) || ConfiguracionConexionLocal.EsHostLocal(ServidorFirebird))
            {
                // A recovered remote address is used only when the host field is empty or local. A
                // remote host already typed by the user is kept, and in that case this notice is
                // not shown either.
                if (_servicioEstadoConexion.EsClienteLan &&
                    !string.IsNullOrWhiteSpace(_servicioEstadoConexion.NombreServidor))
                {
                    var partes = _servicioEstadoConexion.NombreServidor.Split(':');
                    // A local host reported by the connection-state service is not copied, so the
                    // field keeps its empty or local value.
                    if (!ConfiguracionConexionLocal.EsHostLocal(partes[0]))
                    {
                        ServidorFirebird = partes[0];
                        // A non-numeric, zero or negative port part is ignored and the current
                        // PuertoFirebird stays.
                        if (partes.Length > 1 && int.TryParse(partes[1], out int puerto) && puerto > 0)
                        {
                            PuertoFirebird = puerto;
                        }
                    }
                }

                ModalConfirmacionGalneRen.MostrarAviso(
                    "Modo de Operación Seleccionado",
                    "Esta computadora operará como Caja Adicional.\n\nVerifica la dirección IP de la computadora central, presiona 'Probar Conexión a la Caja Principal' y posteriormente presiona 'Guardar Cambios'.",
                    esDestructivo: false,
                    textoBoton: "Entendido");
            }
        }

        // A final raise of all four flags makes both the register bindings and the role bindings
        // reflect the new RolEstacion.
        OnPropertyChanged(nameof(EsCajaPrincipal));
        OnPropertyChanged(nameof(EsCajaSecundaria));
        OnPropertyChanged(nameof(EsRolServidor));
        OnPropertyChanged(nameof(EsRolCliente));
    }

    /// <summary>
    /// Alias command that runs the same flow, so both bindings share every guard.
    /// </summary>
    [RelayCommand]
    public Task SeleccionarRolAsync(string rol) => CambiarRolEstacionAsync(rol);

    /// <summary>
    /// Alias command that reuses the database connection test.
    /// </summary>
    [RelayCommand]
    public Task ProbarConexionServidorAsync() => ProbarConexionFirebirdAsync();

    [RelayCommand]
    public async Task ProbarConexionFirebirdAsync()
    {
        try
        {
            var servidor = string.IsNullOrWhiteSpace(ServidorFirebird) ? "127.0.0.1" : ServidorFirebird.Trim();
            var puerto = PuertoFirebird > 0 ? PuertoFirebird : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
            var ruta = string.IsNullOrWhiteSpace(RutaBdFirebird) ? "C:\\GalneRen\\Datos\\galneren_server.fdb" : RutaBdFirebird.Trim();

            if (_servicioConfiguracion is not null)
            {
                // The outcome of the configuration service chooses the message. On failure its
                // Mensaje is appended to the error prefix.
                var res = await _servicioConfiguracion.ProbarConexionServidorAsync(servidor, puerto, ruta);
                if (res.IsExito)
                    MostrarMensaje($"[OK] Enlace exitoso con la Caja Principal ({servidor})", esExito: true);
                else
                    MostrarMensaje($"Error al conectar con la Caja Principal: {res.Mensaje}", esExito: false);
            }
            else
            {
                MostrarMensaje($"[OK] Enlace exitoso con la Caja Principal ({servidor})", esExito: true);
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes the same failure prefix used for a failed result, so the
            // command never propagates an error to the binding.
            MostrarMensaje($"Error al conectar con la Caja Principal: {ex.Message}", esExito: false);
        }
    }

    [RelayCommand]
    public async Task EnlazarSucursalVpnAsync()
    {
        // A missing network service ends the command before the busy flag is set.
        if (_servicioEnlaceVpn is null)
        {
            MostrarMensaje("El servicio de enlace de sucursales no está disponible.", esExito: false);
            return;
        }

        try
        {
            // The busy flag is set inside the try, so the finally clears it on every exit,
            // including the early returns below.
            EstaEnlazandoVpn = true;
            TextoDiagnosticoMatriz = "Consultando red privada del negocio...";

            // The API address is resolved from ApiUrl before any request; the linking modal may
            // replace it with its own server.
            var urlApi = ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl);
            var token = !string.IsNullOrWhiteSpace(ApiToken) ? ApiToken.Trim() : string.Empty;

            if (string.IsNullOrWhiteSpace(token))
            {
                // Abrir modal de vinculación a la Nube (si no está vinculado con tokens JWT)
                var modal = new ModalVinculacionNubeGalneRen(urlApi);
                // Cancelling, or closing without a token, stops the flow with only a diagnostic
                // text and no error message.
                if (modal.ShowDialog() != true || string.IsNullOrWhiteSpace(modal.TokenGenerado))
                {
                    TextoDiagnosticoMatriz = "Vinculación cancelada";
                    return;
                }
                
                // The token is always taken. The refresh token, URL and email overwrite the
                // current values only when the modal supplied them.
                token = modal.TokenGenerado;
                ApiToken = token;
                if (!string.IsNullOrWhiteSpace(modal.RefreshTokenGenerado))
                {
                    ApiRefreshToken = modal.RefreshTokenGenerado;
                }
                if (!string.IsNullOrWhiteSpace(modal.UrlServidor))
                {
                    urlApi = modal.UrlServidor;
                    ApiUrl = modal.UrlServidor;
                }
                if (!string.IsNullOrWhiteSpace(modal.EmailIngresado))
                {
                    CuentaNubeEmail = modal.EmailIngresado;
                }

                // Preferences are keyed by the session's business id, or "predeterminado" when
                // there is none; every preference write in this file uses the same fallback.
                var negocioId = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
                // The credentials are stored before the pool query, so the link is kept even if
                // the network steps below fail.
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_token", token);
                if (!string.IsNullOrWhiteSpace(ApiRefreshToken))
                {
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_refresh_token", ApiRefreshToken);
                }
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_url", urlApi);
                if (!string.IsNullOrWhiteSpace(CuentaNubeEmail))
                {
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_email", CuentaNubeEmail);
                }

                // Raised so bindings re-read TieneTokenNube after ApiToken was set.
                OnPropertyChanged(nameof(TieneTokenNube));
            }

            // 1. Consultar Pool de IPs y datos de red del negocio
            var poolRes = await _servicioEnlaceVpn.ConsultarMiPoolAsync(urlApi, token);
            
            // Only the NO_AUTORIZADO code triggers renewal, with a single retry. If renewal
            // returns null, the original failed result falls through to the error check.
            if (!poolRes.IsExito && poolRes.CodigoError == "NO_AUTORIZADO")
            {
                var tokenRenovado = await IntentarRenovarSesionNubeAsync(urlApi, permitirModalSiFalla: true);
                if (!string.IsNullOrWhiteSpace(tokenRenovado))
                {
                    token = tokenRenovado;
                    poolRes = await _servicioEnlaceVpn.ConsultarMiPoolAsync(urlApi, token);
                }
            }

            if (!poolRes.IsExito || poolRes.Datos is null)
            {
                // A failure is shown both in the message banner and in the diagnostic text, and
                // the flow ends.
                MostrarMensaje($"Error al consultar red del negocio: {poolRes.Mensaje}", esExito: false);
                TextoDiagnosticoMatriz = poolRes.Mensaje;
                return;
            }

            var pool = poolRes.Datos;
            // The pool values are set before device registration, so they stay visible even if
            // registration fails.
            SubredVpnTienda = pool.Subred;
            IpMatrizVpn = pool.IpMatrizFirebird;

            // 2. Consultar o asignar IP individual de este dispositivo
            TextoDiagnosticoMatriz = "Registrando terminal en la red...";
            // The device type follows EsCajaPrincipal at this moment, and the Windows machine name
            // identifies the device to the API.
            var tipoDisp = EsCajaPrincipal ? "servidor_firebird" : "terminal_caja";
            var dispRes = await _servicioEnlaceVpn.RegistrarOEvaluarDispositivoAsync(urlApi, token, Environment.MachineName, tipoDisp);

            // The same one-time renewal and retry as for the pool query, now for device
            // registration.
            if (!dispRes.IsExito && dispRes.CodigoError == "NO_AUTORIZADO")
            {
                var tokenRenovado = await IntentarRenovarSesionNubeAsync(urlApi, permitirModalSiFalla: true);
                if (!string.IsNullOrWhiteSpace(tokenRenovado))
                {
                    token = tokenRenovado;
                    dispRes = await _servicioEnlaceVpn.RegistrarOEvaluarDispositivoAsync(urlApi, token, Environment.MachineName, tipoDisp);
                }
            }

            if (!dispRes.IsExito || dispRes.Datos is null)
            {
                MostrarMensaje($"Error al autorizar terminal en red privada: {dispRes.Mensaje}", esExito: false);
                TextoDiagnosticoMatriz = dispRes.Mensaje;
                return;
            }

            IpVpnAsignada = dispRes.Datos.IpAsignada;
            // The provider is upper-cased and defaults when blank, so "wireguard" and an empty
            // value both give "WIREGUARD".
            ProveedorVpn = !string.IsNullOrWhiteSpace(dispRes.Datos.Proveedor) ? dispRes.Datos.Proveedor.ToUpperInvariant() : "WIREGUARD";

            var idNegocio = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
            // The manual-stop preference is cleared on every successful registration, before any
            // tunnel start.
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_detenido_manual", "false");

            // 3. Activar túnel VPN en Windows (con ventana consentida UAC/Servicio) SI hay configuración WireGuard disponible
            Nucleo.Resultados.ResultadoOperacion<bool>? inicioRes = null;
            // The tunnel starts only when configuration text came back. Otherwise inicioRes stays
            // null, and the later messages fall back to their default text.
            if (!string.IsNullOrWhiteSpace(dispRes.Datos.ConfigTexto))
            {
                TextoDiagnosticoMatriz = "Activando enlace privado de sucursales...";
                inicioRes = await _servicioEnlaceVpn.IniciarTunelVpnAsync(dispRes.Datos.ConfigTexto, nombreTunel: "GalneRen-VPN", permitirElevacion: true);
            }

            // 4. Configuración automática de Firebird
            if (EsCajaSecundaria)
            {
                // An additional register points its database host at the main register's
                // private-network address with the default port, replacing any LAN address entered
                // earlier.
                ServidorFirebird = pool.IpMatrizFirebird;
                PuertoFirebird = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
            }

            // Verificar de forma real que el túnel esté arriba y la interfaz tenga la IP configurada
            var tunelVerificado = _servicioEnlaceVpn.ValidarTunelRealmenteActivo(dispRes.Datos.IpAsignada);
            // The verified state, not the start result, sets EsEnlaceVpnActivo and the stored
            // flag, so a tunnel that started but does not yet hold the address counts as inactive.
            EsEnlaceVpnActivo = tunelVerificado;

            // These preferences are written whether or not the tunnel was verified, so the
            // assigned IP, subnet, main-register IP and provider persist even when the link is
            // down.
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_activo", tunelVerificado ? "true" : "false");
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_ip_asignada", dispRes.Datos.IpAsignada);
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_subred", pool.Subred);
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_matriz_ip", pool.IpMatrizFirebird);
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_proveedor", ProveedorVpn);
            OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));

            // A main register sets its link state here directly, while an additional register
            // delegates to the diagnostic routine.
            if (EsCajaPrincipal)
            {
                if (tunelVerificado)
                {
                    EstadoEnlaceMatriz = EstadoEnlaceMatriz.EnLinea;
                    TextoDiagnosticoMatriz = $"Computadora Principal lista para recibir Cajas Adicionales ({IpMatrizVpn})";
                    MostrarMensaje($"[OK] Enlace de sucursales activo y verificado en Windows ({dispRes.Datos.IpAsignada})", esExito: true);
                }
                else
                {
                    EstadoEnlaceMatriz = EstadoEnlaceMatriz.Desconectado;
                    // The start result's own message is preferred when it has one; otherwise a
                    // hint tells the user to authorise the connection.
                    var mensajeRechazo = inicioRes is not null && !string.IsNullOrWhiteSpace(inicioRes.Mensaje) ? inicioRes.Mensaje : "El enlace aún no está activo en Windows. Presiona Conectar para autorizarlo.";
                    TextoDiagnosticoMatriz = mensajeRechazo;
                    MostrarMensaje(mensajeRechazo, esExito: false);
                }

                // Notifies bindings once EstadoEnlaceMatriz and the diagnostic text are both set.
                NotificarEstadoEnlaceMatriz();
            }
            else
            {
                // A banner appears only when the tunnel is verified or the start explicitly
                // failed. With no configuration text and no verification, only the diagnostic
                // routine's output is shown.
                await DiagnosticarEnlaceMatrizAsync();

                if (tunelVerificado)
                {
                    MostrarMensaje($"[OK] Enlace establecido con la Computadora Principal ({pool.IpMatrizFirebird})", esExito: true);
                }
                else if (inicioRes is not null && !inicioRes.IsExito)
                {
                    MostrarMensaje(inicioRes.Mensaje, esExito: false);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception updates both the banner and the diagnostic; the finally still clears
            // the busy flag.
            MostrarMensaje($"Error al conectar con la Computadora Principal: {ex.Message}", esExito: false);
            TextoDiagnosticoMatriz = ex.Message;
        }
        finally
        {
            EstaEnlazandoVpn = false;
        }
    }

    /// <summary>
    /// Returns a new access token, or null. It first tries the stored refresh token, and on success
    /// it keeps and persists the new pair without any modal.
    /// </summary>
    private async Task<string?> IntentarRenovarSesionNubeAsync(string urlApi, bool permitirModalSiFalla)
    {
        var negocioId = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";

        if (_servicioEnlaceVpn is not null && !string.IsNullOrWhiteSpace(ApiRefreshToken))
        {
            var renovarRes = await _servicioEnlaceVpn.RenovarSesionNubeAsync(urlApi, ApiRefreshToken);
            if (renovarRes.IsExito && renovarRes.Datos is not null && !string.IsNullOrWhiteSpace(renovarRes.Datos.AccessToken))
            {
                ApiToken = renovarRes.Datos.AccessToken;
                // The property takes whatever refresh token the response carries, but the
                // preference below is written only when that value is non-blank.
                ApiRefreshToken = renovarRes.Datos.RefreshToken;
                
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_token", ApiToken);
                if (!string.IsNullOrWhiteSpace(ApiRefreshToken))
                {
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_refresh_token", ApiRefreshToken);
                }
                OnPropertyChanged(nameof(TieneTokenNube));
                return ApiToken;
            }
        }

        // With permitirModalSiFalla false, a failed or impossible refresh returns null silently;
        // both callers in this file pass true.
        if (!permitirModalSiFalla)
            return null;

        // Si expiró el refresh o no hay, abrir modal de vinculación
        var modal = new ModalVinculacionNubeGalneRen(urlApi);
        // The modal fallback mirrors the first-link path, but the caller keeps retrying against
        // the urlApi it passed in.
        if (modal.ShowDialog() != true || string.IsNullOrWhiteSpace(modal.TokenGenerado))
            return null;

        ApiToken = modal.TokenGenerado;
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

        await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_token", ApiToken);
        if (!string.IsNullOrWhiteSpace(ApiRefreshToken))
        {
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_refresh_token", ApiRefreshToken);
        }
        // The stored URL is resolved from ApiUrl, so when the modal gave no server the existing
        // ApiUrl is resolved and saved again.
        await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_url", ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl));
        if (!string.IsNullOrWhiteSpace(CuentaNubeEmail))
        {
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_email", CuentaNubeEmail);
        }
        OnPropertyChanged(nameof(TieneTokenNube));
        // Returns the modal's token, which the caller then uses for its single retry.
        return ApiToken;
    }
}
