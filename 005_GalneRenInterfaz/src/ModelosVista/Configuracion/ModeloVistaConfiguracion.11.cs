using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos.Repositorios;
using GalneRen.Nucleo.Contratos.DisenoCobro;
using GalneRen.Interfaz.Controles;
using GalneRen.Nucleo.Contratos;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    [ObservableProperty]
    private string _resumenDatosNube = "Los datos se sincronizan y respaldan de forma automática en la nube segura de GalneRen cada vez que se registra un ticket de venta o un retiro de caja.";
    [ObservableProperty]
    private int _cloudTotalProductos = 0;
    [ObservableProperty]
    private int _cloudTotalCategorias = 0;
    [ObservableProperty]
    private int _cloudTotalUnidades = 0;
    [ObservableProperty]
    private int _cloudTotalClientes = 0;
    [ObservableProperty]
    private int _cloudTotalProveedores = 0;
    [ObservableProperty]
    private int _cloudTotalTickets = 0;

    [ObservableProperty]
    private bool _estaSubiendoCatalogo = false;
    [ObservableProperty]
    private bool _mostrarProgresoSubidaNube = false;
    [ObservableProperty]
    private double _porcentajeSubidaNube = 0;
    [ObservableProperty]
    private string _textoPasoActualNube = "Listo para subir";
    [ObservableProperty]
    private bool _estaBajandoNube = false;

    partial void OnPantallaCompletaActivaChanged(bool value)
    {
        // Changes made while the settings are loading or while the window state is being copied
        // back are ignored, so only a user's toggle writes the preference. The save is
        // fire-and-forget and is not awaited.
        if (_cargandoConfiguracion || _sincronizandoDesdeVentana) return;
        _ = GuardarPreferenciaPantallaCompletaAsync(value);
    }

    [RelayCommand]
    private async Task EstablecerTemaAsync(string? nombreTema)
    {
        if (string.IsNullOrWhiteSpace(nombreTema)) return;
        await AplicarCambioTemaAsync(nombreTema.Trim());
    }

    [RelayCommand]
    private async Task AplicarTipografiaAsync()
    {
        // An empty font selection falls back to Arial. The display label "Inter (Predeterminada)"
        // is stored as plain "Inter".
        var clave = string.IsNullOrWhiteSpace(FuenteSeleccionada) ? "Arial" : FuenteSeleccionada.Trim();
        if (clave == "Inter (Predeterminada)") clave = "Inter";

        // Only the part before the first ':' is used as the font to apply. The full text is still
        // what gets stored.
        var partes = clave.Split(':');
        string baseFontKey = partes[0].Trim();
        // If the selected scale profile is not found, the first available profile is used. If the
        // list is empty, the factor falls back to 1.0.
        var escalaSeleccionada = FuentesEscalaDisponibles.FirstOrDefault(e => e.Clave == PerfilEscalaSeleccionado) ?? FuentesEscalaDisponibles.FirstOrDefault();
        double factorEscala = escalaSeleccionada?.FactorEscala ?? 1.0;

        await ThemeManager.Current.AplicarFuentePrincipalAsync(baseFontKey, factorEscala);

        var prefs = new Dictionary<string, string>
        {
            ["theme_font_primary"] = clave,
            ["theme_font_font_scale"] = factorEscala.ToString("0.00")
        };
        await _repositorioPreferenciasUsuario.GuardarVariosAsync(prefs);
        ConfiguracionUi.Raiz.Set("font", prefs);

        // The originals are updated to the applied values, so the screen no longer treats the font
        // as a pending change.
        _fuenteSeleccionadaOriginal = clave;
        _perfilEscalaSeleccionadoOriginal = PerfilEscalaSeleccionado;

        if (_parent is Views.Windows.VentanaConfiguraciones ventana)
        {
            ventana.ActualizarIndicadoresMejorasAbiertos();
        }

        ModalConfirmacionGalneRen.MostrarAviso(
            "Tipografía Aplicada",
            "La familia tipográfica, el tamaño relativo y la escala global han sido aplicados y guardados correctamente. Las ventanas abiertas reflejan el cambio de inmediato.",
            false,
            null,
            null,
            Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24);
    }

    [RelayCommand]
    private async Task RestablecerTipografiaPredeterminadaAsync()
    {
        var datos = await _repositorioPreferenciasUsuario.ObtenerExplicitasAsync("theme_font_primary");
        var claveActual = datos.TryGetValue("theme_font_primary", out var val) ? val : "Arial";

        // These values all count as already default, so the reset returns without a prompt or a
        // save.
        var estaEnPredeterminada = claveActual == "Arial" ||
                                   claveActual == "Inter" ||
                                   claveActual == "Roboto" ||
                                   claveActual == "Inter (Predeterminada)";

        if (estaEnPredeterminada)
        {
            return;
        }

        var confirmar = ModalConfirmacionGalneRen.Preguntar(
            "Restablecer Tipografía Original",
            "Se aplicará la tipografía por defecto del sistema utilizando Arial con tamaño M y factor 100 %.\n\nEsto sustituirá tu tipografía interna del panel y menús para reestablecer el estilo original en todo el sistema de forma permanente.\n\nEl cambio será universal para todos los usuarios del sistema. ¿Deseas continuar?",
            false,
            "Sí, Restablecer Original",
            "No, Mantener Actual",
            null,
            Wpf.Ui.Controls.SymbolRegular.ArrowReset20
        );

        if (!confirmar) return;

        // Both the selections and their originals are set, so the reset does not show up as an
        // unsaved change.
        FuenteSeleccionada = "Arial";
        PerfilEscalaSeleccionado = "M";
        _fuenteSeleccionadaOriginal = "Arial";
        _perfilEscalaSeleccionadoOriginal = "M";

        var prefs = new Dictionary<string, string>
        {
            ["theme_font_primary"] = "Arial",
            ["theme_font_font_scale"] = "1.00"
        };
        await _repositorioPreferenciasUsuario.GuardarVariosAsync(prefs);
        ConfiguracionUi.Raiz.Set("font", prefs);

        // The preference is saved before the font is applied, the reverse of the order used when
        // applying a custom font.
        await ThemeManager.Current.AplicarFuentePrincipalAsync("Arial", 1.00);

        if (_parent is Views.Windows.VentanaConfiguraciones ventana)
        {
            ventana.ActualizarIndicadoresMejorasAbiertos();
        }

        ModalConfirmacionGalneRen.MostrarAviso(
            "Tipografía Restablecida",
            "La tipografía original del sistema (Arial, M, 100 %) ha sido restablecida y aplicada de forma universal e inmediata para todos los usuarios.",
            false,
            null,
            null,
            Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24);
    }

    [RelayCommand]
    private async Task GuardarConfiguracionAsync()
    {
        try
        {
            MensajeExito = "";
            MensajeError = "";

            if (SyncHabilitado)
            {
                if (!TieneLicenciaNube)
                {
                    ModalConfirmacionGalneRen.MostrarAviso("Addon de Nube (GalneRen Cloud) Requerido", "GalneRen Cloud es el servicio oficial de sincronización, respaldo automático y control multidispositivo. Se ofrece como suscripción independiente que activa el Addon de Nube y requiere un vendedor registrado previamente. Contacte al distribuidor o visite portal-nube.example para obtener su suscripción e Instalar GalneRen Cloud Addon.", false, "Entendido", null, Wpf.Ui.Controls.SymbolRegular.Info32);
                    return;
                }

                // The clean-up prompt appears only when a store is selected. Declining it still
                // continues with the normal save.
                if (!string.IsNullOrWhiteSpace(AlmacenSeleccionadoId))
                {
                    if (ModalConfirmacionGalneRen.Preguntar("Limpiar Despliegue de Tienda",
                        "¿Qué solicita esto?\n" +
                        "Se busca limpiar el despliegue de la tienda con sucursal ligada antes de guardar de nuevo.\n\n" +
                        "¿Qué hace esto?\n" +
                        "La limpieza elimina eljefe oficinista, empleados y requerimientos de despliegue de la sucursal/tienda ligada en el punto de venta y desde la nube. Después, se guardará de nuevo la configuración para que la plantilla jefe sea ocupada por el cliente que se vincule en la siguiente guardada.\n\n" +
                        "Prosigues a sincronizar de manera limpia manteniendo los productos y categorías vigentes?",
                        false, "Sí, Limpiar y Sincronizar", "No, Mantener Actual", null, Wpf.Ui.Controls.SymbolRegular.Delete24))
                    {
                        // Order matters: the store staff is cleared first, then the token is
                        // ensured, and only then is the store linked again.
                        await _servicioSincronizacion.LimpiarEmpleadosTiendaAsync();
                        await _servicioCredenciales.AsegurarTokenAsync();
                        // The token flag is refreshed so the connection test further down sees the
                        // current token.
                        TieneTokenNube = _servicioCredenciales.TokenSeguroExiste();

                        await _caja.VincularTiendaAsync(AlmacenSeleccionadoId);
                    }
                }
            }

            var valor = SyncHabilitado ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("sync_habilitado", valor);

            var valorMostrarRegistro = MostrarRegistro ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("ui_mostrar_registro", valorMostrarRegistro);

            await _caja.GuardarPreferenciaAsync("rol_galneren", RolSincronizacionSeleccionado);

            var valorCorteCiegas = CorteCiegas ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("caja_corte_ciegas", valorCorteCiegas);

            var valorPermitirSinStock = PermitirVentaSinStock ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("ventas_permitir_venta_sin_stock", valorPermitirSinStock);

            var valorAlertaStockInsuficiente = AlertaStockInsuficiente ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("ventas_alerta_stock_insuficiente", valorAlertaStockInsuficiente);

            var valorRecargasActivas = RecargasActivasPuntoVenta ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("pos_recargas_activas", valorRecargasActivas);

            var valorCobroAutoEnvase = CobroAutomaticoEnvase ? "1" : "0";
            await _caja.GuardarPreferenciaAsync("envases_cobro_automatico", valorCobroAutoEnvase);

            // The stored voucher validity is held to 1–365 days, and zero or negative falls back
            // to 30. For example, 500 becomes 365, 0 becomes 30 and 45 stays 45. The adjusted
            // value is written back to the property so the screen shows what was stored.
            var diasConsultarVigencia = DiasVigenciaVales > 0 ? Math.Min(DiasVigenciaVales, 365) : 30;
            await _caja.GuardarPreferenciaAsync("dias_vigencia_vale_envase", diasConsultarVigencia.ToString());
            DiasVigenciaVales = diasConsultarVigencia;


            // The server address is saved before it is checked, so a rejected address still stays
            // stored.
            await _caja.GuardarPreferenciaAsync("servidor_firebird", ServidorFirebird);

            var ipValidacion = (ServidorFirebird ?? "").Trim();
            if (ipValidacion != "127.0.0.1" && !ipValidacion.Equals("localhost", StringComparison.OrdinalIgnoreCase) && ipValidacion != "::1")
            {
                if (ipValidacion.StartsWith("10."))
                {
                    var patronIPv4 = @"^10\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$";
                    var match = System.Text.RegularExpressions.Regex.Match(ipValidacion, patronIPv4);

                    if (match.Success)
                    {
                        int n1 = int.Parse(match.Groups[1].Value);
                        int n2 = int.Parse(match.Groups[2].Value);
                        int n3 = int.Parse(match.Groups[3].Value);

                        bool esValida = (n1 == 0) && (n2 == 0) && (n3 >= 1) && (n3 <= 254);

                        if (!esValida)
                        {
                            ModalConfirmacionGalneRen.MostrarAviso(
                                "Aviso de IP de VPN",
                                "Aviso: Con IP 10.0.0.X, se asignan los valores de 10.0.0.1 para el Equipo de la Matriz y 10.0.0.2 al 10.0.0.254 para las Tiendas (Uso para Soporte)",
                                false,
                                "Entendido",
                                null,
                                Wpf.Ui.Controls.SymbolRegular.Warning24);
                            // Returning here stops the rest of the save, but every preference
                            // written above, including the server address itself, is already
                            // stored.
                            return;
                        }
                    }
                }
            }

            if (SyncHabilitado)
            {
                // The VPN values are stored only while sync is enabled. Each one goes through
                // ValidarUtilidades first.
                await _caja.GuardarPreferenciaAsync("es_enlace_vpn_activo", EsEnlaceVpnActivo ? "true" : "false");
                await _caja.GuardarPreferenciaAsync("ip_matriz_vpn", ValidarUtilidades.ValidarIpVpn(IpMatrizVpn));
                await _caja.GuardarPreferenciaAsync("ip_asignada_vpn", ValidarUtilidades.ValidarIpVpn(IpVpnAsignada));
                await _caja.GuardarPreferenciaAsync("subred_vpn_tienda", ValidarUtilidades.ValidarSubredVpn(SubredVpnTienda));
            }

            await _caja.GuardarPreferenciaAsync("metodo_costeo", MetodoCosteo);

            await _caja.GuardarPreferenciaAsync("metodo_calculo_margen", MetodoCalculoMargen);

            // The cloud store id is only looked up when sync is on, and is otherwise passed as
            // null to the purge.
            var tiendaIdTarifario = SyncHabilitado
                ? _servicioCredenciales.TraerTiendaNubeSegura()
                : null;

            // Hiding tariff lists purges the non-standard ones before the flag is stored.
            if (!MostrarTarifarios)
            {
                await _servicioTarifarios.PurgardarTarifariosNoEstandarAsync(tiendaIdTarifario);
            }

            var valorTarifarios = MostrarTarifarios ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("ui_mostrar_tarifarios", valorTarifarios);

            var listaPasos = new List<string> { "· Credenciales", "· Datos Fiscales", "· Registro del Negocio" };
            if (IncluirPasoNube) listaPasos.Add("· Conexión Nube");
            if (IncluirPasoBackup) listaPasos.Add("· Respaldos y Sincronización");
            if (IncluirPasoConfiguracion) listaPasos.Add("· Configuración Avanzada");

            // The wizard steps are kept as a single newline-separated text. The first three steps
            // are always included, and the optional ones follow in this fixed order.
            await _caja.GuardarPreferenciaAsync("onboarding_steps", string.Join(Environment.NewLine, listaPasos));

            // Any theme name not listed here is stored as the plain Dark mode. The same mapping is
            // repeated in the refresh dictionary below, and both must list the same names or the
            // saved and live themes will differ.
            if (TemaSeleccionado == "Oscuro")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.DarkV8);
            else if (TemaSeleccionado == "Claro")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.LightV8);
            else if (TemaSeleccionado == "Win 10")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.Windows10);
            else if (TemaSeleccionado == "Win 11")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.Windows11);
            else if (TemaSeleccionado == "Discord")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.DiscordV2);
            else if (TemaSeleccionado == "VS Dark Plus")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.VSDarkPlus);
            else if (TemaSeleccionado == "VS Code Light")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.VSCodeLight);
            else if (TemaSeleccionado == "GitHub Dark")
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.GitHubDark);
            else
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.ModoTema, ThemeManager.ModosConfig.Dark);

            // The wallpaper counts as active only when a path is set and the file exists on disk
            // right now.
            var wallpaperActivo = !string.IsNullOrWhiteSpace(FondoPersonalizado) && File.Exists(FondoPersonalizado);
            await _caja.GuardarPreferenciaAsync(ClavesTemaUi.WallpaperActivo, wallpaperActivo ? "true" : "false");

            // A null colour preview is not written, so the previously stored colour stays in
            // effect.
            if (PanelColorPreview != null)
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.PanelColor, PanelColorPreview.ToString());
            if (VentanaColorPreview != null)
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.VentanaColor, VentanaColorPreview.ToString());
            if (MarcoColorPreview != null)
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.MarcoColor, MarcoColorPreview.ToString());
            if (BarraSuperiorStartColorPreview != null)
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.BarraSuperiorStartColor, BarraSuperiorStartColorPreview.ToString());
            if (BarraSuperiorEndColorPreview != null)
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.BarraSuperiorEndColor, BarraSuperiorEndColorPreview.ToString());
            if (BarraSuperiorMiddleColorPreview != null)
                await _caja.GuardarPreferenciaAsync(ClavesTemaUi.BarraSuperiorMiddleColor, BarraSuperiorMiddleColorPreview.ToString());

            // This pushes the same theme values into the live UI configuration, so open windows
            // change without a restart.
            var refresh = new Dictionary<string, string>
            {
                [ClavesTemaUi.ModoTema] = TemaSeleccionado == "Oscuro"
                    ? ThemeManager.ModosConfig.DarkV8
                    : TemaSeleccionado == "Claro"
                        ? ThemeManager.ModosConfig.LightV8
                        : TemaSeleccionado == "Win 10"
                            ? ThemeManager.ModosConfig.Windows10
                            : TemaSeleccionado == "Win 11"
                                ? ThemeManager.ModosConfig.Windows11
                                : TemaSeleccionado == "Discord"
                                    ? ThemeManager.ModosConfig.DiscordV2
                                    : TemaSeleccionado == "VS Dark Plus"
                                        ? ThemeManager.ModosConfig.VSDarkPlus
                                        : TemaSeleccionado == "VS Code Light"
                                            ? ThemeManager.ModosConfig.VSCodeLight
                                            : TemaSeleccionado == "GitHub Dark"
                                                ? ThemeManager.ModosConfig.GitHubDark
                                                : ThemeManager.ModosConfig.Dark,
                [ClavesTemaUi.WallpaperActivo] = wallpaperActivo ? "true" : "false"
            };
            if (PanelColorPreview != null)
                refresh[ClavesTemaUi.PanelColor] = PanelColorPreview.ToString();
            if (VentanaColorPreview != null)
                refresh[ClavesTemaUi.VentanaColor] = VentanaColorPreview.ToString();
            if (MarcoColorPreview != null)
                refresh[ClavesTemaUi.MarcoColor] = MarcoColorPreview.ToString();
            if (BarraSuperiorStartColorPreview != null)
                refresh[ClavesTemaUi.BarraSuperiorStartColor] = BarraSuperiorStartColorPreview.ToString();
            if (BarraSuperiorEndColorPreview != null)
                refresh[ClavesTemaUi.BarraSuperiorEndColor] = BarraSuperiorEndColorPreview.ToString();
            if (BarraSuperiorMiddleColorPreview != null)
                refresh[ClavesTemaUi.BarraSuperiorMiddleColor] = BarraSuperiorMiddleColorPreview.ToString();
            // Set only receives the colour keys whose previews are non-null.
            ConfiguracionUi.Raiz.Set("theme", refresh);

            await _caja.GuardarPreferenciaAsync("sync_auto_subir", SyncAutoSubir ? "true" : "false");
            await _caja.GuardarPreferenciaAsync("sync_auto_bajar", SyncAutoBajar ? "true" : "false");

            // The sync flag is set before the preferences are reloaded, so the reload runs with
            // the new state.
            _sinNube.SincronizacionHabilitada = SyncHabilitado;
            await _sinNube.CargarPreferenciasAsync();

            // The connection is only tested when sync is on and a token exists. The upload offer
            // appears only if the test leaves the cloud connected.
            if (SyncHabilitado && TieneTokenNube)
            {
                await _sinNube.ProbarConexionAsync();
                if (_sinNube.NubeConectada && ModalConfirmacionGalneRen.Preguntar("Sincronización Habilitada", "El servicio de sincronización remota se ha habilitado y la conexión con GalneRen Cloud es exitosa.\n\nEl sistema se encuentra protegido en todo momento.\n\n¿Deseas vincular y subir el catálogo maestro completo a la nube por primera vez?", false, "Sí, subir catálogo", "Más tarde", null, Wpf.Ui.Controls.SymbolRegular.CloudArrowUp24))
                {
                    // After the bulk upload the method returns, so neither the saved notice nor
                    // the navigation below runs.
                    await EjecutarSincronizacionManualMasivaAsync();
                    return;
                }
            }

            ModalConfirmacionGalneRen.MostrarAviso("Entendido", "Los cambios se han guardado correctamente.", false, "Entendido", null, Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24);

            if (_parent is Views.Windows.VentanaConfiguraciones ventana)
            {
                ventana.SolicitarNavegacion?.Invoke("configuraciones");
            }
        }
        catch (Exception ex)
        {
            // Any failure lands here. Preferences saved before the failing step stay saved.
            MensajeError = $"Error al guardar configuraciones: {ex.Message}";
            MensajeExito = "";
        }
    }

    partial void OnCorteCiegasChanged(bool value)
    {
        ProgramarAutoGuardadoPreferencia("caja_corte_ciegas", value ? "true" : "false", "Política de arqueo a ciegas guardada.");
    }

    /// <summary>
    /// This is set only while a declined change is being undone, so the reversal does not open the
    /// prompt again.
    /// </summary>
    private bool _revertiendoPermitirSinStock;

    partial void OnPermitirVentaSinStockChanged(bool value)
    {
        if (_cargandoConfiguracion || _revertiendoPermitirSinStock) return;

        bool confirmar;
        if (value)
        {
            confirmar = ModalConfirmacionGalneRen.Preguntar(
                "Permitir Ventas sin Existencias",
                "¿Deseas permitir el cobro de productos sin existencias en inventario?\n\n" +
                "• Los cajeros podrán cobrar productos aunque el sistema marque 0 existencias.\n" +
                "• El inventario de los productos vendidos pasará a números negativos hasta que registres la compra o entrada de mercancía correspondiente.\n\n" +
                "¿Deseas activar esta opción?",
                false, "Sí, Permitir", "Cancelar", null, null);
        }
        else
        {
            confirmar = ModalConfirmacionGalneRen.Preguntar(
                "Bloquear Ventas sin Existencias",
                "¿Deseas bloquear las ventas de productos agotados?\n\n" +
                "• El punto de venta impedirá cobrar cualquier producto cuyo inventario sea 0 o insuficiente.\n" +
                "• Los cajeros no podrán vender mercancía agotada hasta que se registre una compra o entrada de inventario.\n\n" +
                "¿Deseas bloquear las ventas sin existencias?",
                false, "Sí, Bloquear", "Cancelar", null, null);
        }

        if (!confirmar)
        {
            // Setting the property back triggers this handler once more. The flag makes that
            // second call return at once, and nothing is saved.
            _revertiendoPermitirSinStock = true;
            PermitirVentaSinStock = !value;
            _revertiendoPermitirSinStock = false;
            return;
        }

        ProgramarAutoGuardadoPreferencia("ventas_permitir_venta_sin_stock", value ? "true" : "false", "Política de existencias de inventario guardada.");
    }

    partial void OnAlertaStockInsuficienteChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        ProgramarAutoGuardadoPreferencia("ventas_alerta_stock_insuficiente", value ? "true" : "false", "Aviso de stock insuficiente guardado.");
    }

    partial void OnRecargasActivasPuntoVentaChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        ProgramarAutoGuardadoPreferencia("pos_recargas_activas", value ? "true" : "false", "Configuración de botón de recargas en mostrador guardada.");
        // The checkout screen is updated immediately through a static call, without waiting for it
        // to reload its preferences.
        GalneRen.Interfaz.ModelosVista.Cobro.ModeloVistaCobro.ActualizarRecargasActivasEnCaliente(value);
    }

    partial void OnCobroAutomaticoEnvaseChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        // Automatic and manual container charging are mutually exclusive. Turning one on turns the
        // other off.
        if (value && CobroManualEnvase)
        {
            CobroManualEnvase = false;
        }
        ProgramarAutoGuardadoPreferencia("envases_cobro_automatico", value ? "1" : "0", "Modo de cobro de envases guardado.");
        // As with top-ups, the open checkout screen picks up the container charging mode right
        // away.
        GalneRen.Interfaz.ModelosVista.Cobro.ModeloVistaCobro.ActualizarModoCobroEnvaseEnCaliente(value);
    }

    partial void OnCobroManualEnvaseChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        if (value && CobroAutomaticoEnvase)
        {
            CobroAutomaticoEnvase = false;
        }
        // Only the automatic flag is stored. Manual mode is represented as "0", so turning manual
        // off with automatic also off still stores "0".
        ProgramarAutoGuardadoPreferencia("envases_cobro_automatico", CobroAutomaticoEnvase ? "1" : "0", "Modo de cobro de envases guardado.");
        GalneRen.Interfaz.ModelosVista.Cobro.ModeloVistaCobro.ActualizarModoCobroEnvaseEnCaliente(CobroAutomaticoEnvase);
    }

    partial void OnDiasVigenciaValesChanged(int value)
    {
        if (_cargandoConfiguracion) return;
        // On auto-save the value is clamped to 1–365 instead, so 0 is stored as 1 and 400 as 365.
        // The property itself keeps the raw value.
        var validado = Math.Clamp(value, 1, 365);
        ProgramarAutoGuardadoPreferencia("dias_vigencia_vale_envase", validado.ToString(), "Vigencia de vales de envase guardada.");
    }

    partial void OnFuentePrimariaSeleccionadaChanged(string value)
    {
        OnPropertyChanged(nameof(FuentePreview));
    }

    partial void OnPerfilEscalaSeleccionadoChanged(string value)
    {
        OnPropertyChanged(nameof(FactorEscalaPreview));
        OnPropertyChanged(nameof(TamanoPreviewH2));
        OnPropertyChanged(nameof(TamanoPreviewCuerpo));
        OnPropertyChanged(nameof(TamanoPreviewSecundario));
    }

    partial void OnPreferenciaDisenoCobroChanged(GalneRen.Nucleo.Dominio.DTOs.DisenoCobro.DtoPreferenciaDisenoCobro value)
    {
        NotificarTodasPropiedadesDiseno();
    }

    /// <summary>
    /// Any change to the quick-access limit saves the checkout design at once.
    /// </summary>
    partial void OnTopeAccesosRapidosDisenoChanged(int value)
    {
        AutoGuardarAjustesDiseno();
    }


    partial void OnMetodoCosteoChanged(string value)
    {
        OnPropertyChanged(nameof(EsMetodoUltimoCosto));
        OnPropertyChanged(nameof(EsMetodoCostoPromedio));
        OnPropertyChanged(nameof(DescripcionMetodoCosteoActivo));
    }

    partial void OnMetodoCalculoMargenChanged(string value)
    {
        OnPropertyChanged(nameof(EsMetodoMargenSobreCosto));
        OnPropertyChanged(nameof(EsMetodoMargenSobreVenta));
        OnPropertyChanged(nameof(DescripcionMetodoCalculoMargenActivo));
    }

    partial void OnServidorFirebirdChanged(string value)
    {
        OnPropertyChanged(nameof(EsCajaPrincipal));
        OnPropertyChanged(nameof(EsCajaSecundaria));
        OnPropertyChanged(nameof(EsRolServidor));
        OnPropertyChanged(nameof(EsRolCliente));
        OnPropertyChanged(nameof(EsIpServidorInvalida));
    }

    partial void OnEsEnlaceVpnActivoChanged(bool value)
    {
        OnPropertyChanged(nameof(EquipoIpVpn));
        OnPropertyChanged(nameof(TieneIpVpn));
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnIpMatrizVpnChanged(string value)
    {
        OnPropertyChanged(nameof(EquipoIpVpn));
        OnPropertyChanged(nameof(TieneIpVpn));
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnIpVpnAsignadaChanged(string value)
    {
        OnPropertyChanged(nameof(EquipoIpVpn));
        OnPropertyChanged(nameof(TieneIpVpn));
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnSubredVpnTiendaChanged(string value)
    {
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnNuevoImpuestoNombreChanged(string value)
    {
        // The checks run in a fixed order: IEPS, then EXENTO, then IVA. A name containing both
        // "IEPS" and "IVA" gets IEPS. Names matching none of them leave the code unchanged.
        if (string.IsNullOrWhiteSpace(value)) return;

        if (value.Contains("IEPS", StringComparison.OrdinalIgnoreCase))
        {
            NuevoImpuestoCodigo = "IEPS";
        }
        else if (value.Contains("EXENTO", StringComparison.OrdinalIgnoreCase))
        {
            NuevoImpuestoCodigo = "EXENTO";
            // An exempt tax always has its rate forced to 0.
            NuevoImpuestoPorcentaje = 0.00m;
        }
        else if (value.Contains("IVA", StringComparison.OrdinalIgnoreCase))
        {
            NuevoImpuestoCodigo = "IVA";
        }
    }

    partial void OnSyncHabilitadoChanged(bool value)
    {
        if (_cargandoConfiguracion) return;

        if (value)
        {
            if (!TieneLicenciaNube)
            {
                // When there is no licence, the toggle is reverted later on the dispatcher. The
                // backing field is written directly so this handler does not run again and no
                // auto-save happens. The dependent cloud properties are raised by hand because the
                // generated setter is bypassed.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    _syncHabilitado = false;
                    OnPropertyChanged(nameof(SyncHabilitado));
                    OnPropertyChanged(nameof(VarianteEstadoNube));
                    OnPropertyChanged(nameof(TextoBadgeEstadoNube));
                    OnPropertyChanged(nameof(PuedeSincronizarNube));
                    OnPropertyChanged(nameof(PuedeProbarConexionNube));
                });

                ModalConfirmacionGalneRen.MostrarAviso(
                    "Add-on GalneRen Cloud Requerido",
                    "La sincronización remota con GalneRen Cloud es un complemento opcional que requiere una licencia oficial con el Add-on de Nube activo.\n\nAdemás, el módulo de sincronización en la nube se encuentra actualmente en fase preliminar de desarrollo.\n\nTu negocio continúa operando al 100% de forma autónoma en modo local seguro sin depender de internet ni de pagos mensuales obligatorios.\n\nPara más información sobre disponibilidad y activación de este Add-on, contacta a soporte técnico.",
                    false,
                    "Entendido",
                    null,
                    Wpf.Ui.Controls.SymbolRegular.AlertUrgent24);
                // Without a licence the method stops here, so "sync_habilitado" is never
                // auto-saved as true.
                return;
            }
            else
            {
                bool confirmarActivacion = ModalConfirmacionGalneRen.Preguntar(
                    "Módulo en Desarrollo — GalneRen Cloud",
                    "El servicio de sincronización en la nube se encuentra actualmente en fase de desarrollo y pruebas técnicas activas.\n\nTus ventas y datos comerciales están protegidos permanentemente en tu base de datos local.\n\n¿Deseas activar la sincronización con la nube para pruebas?",
                    false,
                    "Sí, activar para pruebas",
                    "Mantener en modo local",
                    null,
                    Wpf.Ui.Controls.SymbolRegular.CloudArrowUp24);

                if (!confirmarActivacion)
                {
                    // Declining the trial activation reverts the toggle the same deferred way as
                    // the missing-licence case.
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        _syncHabilitado = false;
                        OnPropertyChanged(nameof(SyncHabilitado));
                        OnPropertyChanged(nameof(VarianteEstadoNube));
                        OnPropertyChanged(nameof(TextoBadgeEstadoNube));
                        OnPropertyChanged(nameof(PuedeSincronizarNube));
                        OnPropertyChanged(nameof(PuedeProbarConexionNube));
                    });
                    return;
                }
            }
        }

        OnPropertyChanged(nameof(VarianteEstadoNube));
        OnPropertyChanged(nameof(TextoBadgeEstadoNube));
        OnPropertyChanged(nameof(PuedeSincronizarNube));
        OnPropertyChanged(nameof(PuedeProbarConexionNube));

        // The preference is saved only after the licence and confirmation checks have passed, or
        // when sync is being turned off.
        ProgramarAutoGuardadoPreferencia("sync_habilitado", value ? "true" : "false", "Estado de sincronización en la nube guardado.");

        // A silent connection test starts only when turning on, a token exists and no other test
        // is running. It is not awaited.
        if (value && TieneTokenNube && !EstaProbandoConexion)
        {
            _ = ProbarConexionSilenciosaAsync();
        }
    }

    [RelayCommand]
    private async Task SeleccionarPlantillaDisenoAsync(string? claveTemplate)
    {
        if (string.IsNullOrWhiteSpace(claveTemplate))
        {
            return;
        }

        await ThemeManager.Current.AplicarPlantillaCobroAsync(claveTemplate);
    }

    [RelayCommand]
    private async Task GuardarAjustesDisenoAsync()
    {
        try
        {
            await _repositorioDisenoCobroV3.GuardarPreferenciasAsync(PreferenciaDisenoCobro);
            // Other screens are notified through the refresher only after the save succeeds.
            _refrescadorV3?.Publicar(GalneRen.Nucleo.Contratos.DisenoCobro.EventosDisenoCobroV3.PreferenciasActualizadas);
            if (ModalConfirmacionGalneRen.Preguntar(
                "Restablecer diseño de cobro",
                "Tus ajustes de diseño de cobro han sido guardados. ¿Deseas recargar los estilos aplicados para reflejar los cambios en la ventana de cobro y el punto de venta ahora mismo?",
                false,
                "Sí, recargar estilos",
                "No, cerrar solamente",
                null,
                Wpf.Ui.Controls.SymbolRegular.ArrowSync16))
            {
                // Passing null as the scale reloads the styles with only the font family given.
                await ThemeManager.Current.AplicarFuentePrincipalAsync(FuenteSeleccionada, null);
            }

            if (_parent is Views.Windows.VentanaConfiguraciones ventana)
            {
                ventana.ActualizarIndicadoresMejorasAbiertos();
            }
        }
        catch (Exception ex)
        {
            ModalConfirmacionGalneRen.MostrarAviso("Error", _logger?.Detalle(ex) ?? $"Ocurrió un error al guardar los ajustes del diseño: {ex.Message}", false, "Aceptar", null, Wpf.Ui.Controls.SymbolRegular.Warning24);
        }
    }

    [RelayCommand]
    private async Task RestablecerDisenoPredeterminadoAsync()
    {
        // The defaults replace the in-memory preference before saving. If the save fails, the
        // screen still shows the defaults.
        PreferenciaDisenoCobro = new GalneRen.Nucleo.Dominio.DTOs.DisenoCobro.DtoPreferenciaDisenoCobro();
        try
        {
            await _repositorioDisenoCobroV3.GuardarPreferenciasAsync(PreferenciaDisenoCobro);
            _refrescadorV3?.Publicar(GalneRen.Nucleo.Contratos.DisenoCobro.EventosDisenoCobroV3.PreferenciasActualizadas);
            if (ModalConfirmacionGalneRen.Preguntar(
                "Restablecer diseño de cobro",
                "Diseño de cobro restablecido a los valores originales. ¿Deseas recargar los estilos aplicados para reflejar los cambios en la ventana de cobro y el punto de venta ahora mismo?",
                false,
                "Sí, recargar estilos",
                "No, cerrar solamente",
                null,
                Wpf.Ui.Controls.SymbolRegular.ArrowSync16))
            {
                await ThemeManager.Current.AplicarFuentePrincipalAsync(FuenteSeleccionada, null);
            }

            if (_parent is Views.Windows.VentanaConfiguraciones ventana)
            {
                ventana.ActualizarIndicadoresMejorasAbiertos();
            }
        }
        catch (Exception ex)
        {
            ModalConfirmacionGalneRen.MostrarAviso("Error", _logger?.Detalle(ex) ?? $"Ocurrió un error al restablecer los ajustes del diseño: {ex.Message}", false, "Aceptar", null, Wpf.Ui.Controls.SymbolRegular.Warning24);
        }
    }

    [RelayCommand]
    private async Task CargarBannersPublicidadAsync()
    {
        try
        {
            // The list is cleared first. If loading fails, it stays empty or partly filled, and
            // the error message is shown.
            BannersPublicidad.Clear();
            var banners = await _repositorioBannersPublicidad.ObtenerPorTiendaAsync();
            foreach (var b in banners)
            {
                BannersPublicidad.Add(b);
            }
        }
        catch (Exception ex)
        {
            MensajeError = $"Error al cargar banners de publicidad: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task AgregarBannerPublicidadAsync()
    {
        try
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar Imagen de Banner Publicitario",
                Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos los archivos (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (ofd.ShowDialog() == true)
            {
                // Banner images are copied into a per-user folder under local application data.
                // The selected file itself is not kept.
                var carpetaBanners = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Banners");
                var ruta = await _repositorioBannersPublicidad.ProcesarOptimizarYGuardarImagenAsync(ofd.FileName, carpetaBanners, 400.0);
                await _repositorioBannersPublicidad.GuardarAsync(ruta, null);
                // The list is reloaded from the repository instead of adding the new item locally,
                // so its order and ids come from storage.
                await CargarBannersPublicidadAsync();
                MensajeExito = "Banner publicitario optimizado y agregado con éxito.";
            }
        }
        catch (Exception ex)
        {
            MensajeError = $"Error al agregar banner: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task EliminarBannerPublicidadAsync(GalneRen.Nucleo.Dominio.DTOs.DisenoCobro.ItemBannerPublicidad? banner)
    {
        // A null banner is ignored without any message.
        if (banner == null) return;
        try
        {
            await _repositorioBannersPublicidad.EliminarAsync(banner.Id);
            await CargarBannersPublicidadAsync();
            MensajeExito = "Banner publicitario eliminado correctamente.";
        }
        catch (Exception ex)
        {
            MensajeError = $"Error al eliminar banner: {ex.Message}";
        }
    }

}
