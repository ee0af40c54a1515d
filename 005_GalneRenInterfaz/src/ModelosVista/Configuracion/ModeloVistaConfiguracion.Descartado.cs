// Losing copies of ModeloVistaConfiguracion members, moved out of the pieces named below.
// Each member here also stands, in the copy that binds, in a piece that is built.
// This file is left out of the build (see the .csproj left-out list).

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion
{
    // ===== From ModeloVistaConfiguracion.10.cs =====
    [ObservableProperty]
    private string _ipMatrizVpn = "127.0.0.1";

    /// <summary>
    /// Each [ObservableProperty] field makes the toolkit generate a public property named from the
    /// field without its underscore, such as IpVpnAsignada. The property raises PropertyChanged
    /// when it is set to a different value. The initializers are only the values bound controls
    /// show until something assigns them.
    /// </summary>
    [ObservableProperty]
    private string _ipVpnAsignada = "10.88.0.10";

    [ObservableProperty]
    private string _proveedorVpn = "NetBird Cloud";

    [ObservableProperty]
    private string _cuentaNubeEmail = "administracion@tienda.example";

    [ObservableProperty]
    private string _subredVpnTienda = "10.88.0.0/24";

    [ObservableProperty]
    private long _latenciaMatrizMs = 0;

    [ObservableProperty]
    private int _eventosPendientes = 0;

    [ObservableProperty]
    private string _ultimaSincronizacionTexto = "Sin sincronizaciones";

    [ObservableProperty]
    private string _estadoConexionTexto = "Desconectado";

    [ObservableProperty]
    private string _apiUrl = "https://api.tienda.example/api";

    /// <summary>
    /// Changing ApiToken also raises change notifications for TieneTokenNube,
    /// TieneEnlaceNubeConfigurado, VarianteEstadoNube and TextoBadgeEstadoNube. Everything derived
    /// from the token therefore refreshes in the view, and code that sets the token does not have
    /// to notify those properties by hand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTokenNube))]
    [NotifyPropertyChangedFor(nameof(TieneEnlaceNubeConfigurado))]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
    private string _apiToken = "";

    [ObservableProperty]
    private string _apiRefreshToken = "";

    [ObservableProperty]
    private int _intervaloSegundos = 60;

    [ObservableProperty]
    private string _fechaUltimoRespaldo = "Sin registros";

    /// <summary>
    /// Both backup flags feed EstaOcupadoRespaldo and PuedeOperarRespaldos. Setting either
    /// EstaGenerandoRespaldo or EstaRestaurandoRespaldo re-evaluates the busy state and whether
    /// backup operations are allowed, whichever code flips the flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstaOcupadoRespaldo))]
    [NotifyPropertyChangedFor(nameof(PuedeOperarRespaldos))]
    private bool _estaGenerandoRespaldo = false;

    [ObservableProperty]
    private string _mensajeProgresoRespaldo = "";

    /// <summary>
    /// Same pairing as the generation flag: a restore in progress is reported through the same two
    /// derived properties, so the view treats generating and restoring as one busy state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstaOcupadoRespaldo))]
    [NotifyPropertyChangedFor(nameof(PuedeOperarRespaldos))]
    private bool _estaRestaurandoRespaldo = false;

    [ObservableProperty]
    private string _mensajeProgresoRestauracion = "";

    /// <summary>
    /// Renaming the plan refreshes TextoBadgeLicenciaNube, which the view derives from this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoBadgeLicenciaNube))]
    private string _nombrePlanCloud = "Nube (Sin Licencia)";

    // ===== From ModeloVistaConfiguracion.Cambios.cs =====
    [ObservableProperty]
    private string _resumenDatosNube = "Los datos se sincronizan y respaldan de forma automática en la nube segura de GalneRen cada vez que se registra un ticket de venta o un retiro de caja.";

    /// <summary>
    /// The cloud counters are plain integers starting at zero, so the view shows 0 for each total
    /// until some code assigns them.
    /// </summary>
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

    /// <summary>
    /// The upload-progress values are separate properties: EstaSubiendoCatalogo,
    /// MostrarProgresoSubidaNube, PorcentajeSubidaNube and TextoPasoActualNube. Code driving an
    /// upload has to set each one, because none of them notifies the others.
    /// </summary>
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

    /// <summary>
    /// Bound through the generated EstablecerTemaCommand; the command parameter is the theme name
    /// chosen in the view.
    /// </summary>
    [RelayCommand]
    private async Task EstablecerTemaAsync(string? nombreTema)
    {
        // A null, empty or whitespace-only name does nothing, so a button with no parameter cannot
        // push an empty theme into AplicarCambioTemaAsync.
        if (string.IsNullOrWhiteSpace(nombreTema)) return;
        // Trimming means " Oscuro " and "Oscuro" reach AplicarCambioTemaAsync as the same name.
        await AplicarCambioTemaAsync(nombreTema.Trim());
    }

    /// <summary>
    /// Applies the selected font and scale profile, persists them as user preferences, mirrors them
    /// into ConfiguracionUi and then confirms with a notice. The font is applied before the save,
    /// so if the save throws, the font stays applied but is not stored.
    /// </summary>
    [RelayCommand]
    private async Task AplicarTipografiaAsync()
    {
        // A blank selection falls back to "Arial"; otherwise the trimmed selection becomes the key
        // that gets stored.
        var clave = string.IsNullOrWhiteSpace(FuenteSeleccionada) ? "Arial" : FuenteSeleccionada.Trim();
        // The display label "Inter (Predeterminada)" is normalized to "Inter", so neither the
        // stored key nor the key passed to ThemeManager carries the label text.
        if (clave == "Inter (Predeterminada)") clave = "Inter";

        // Only the text before the first ':' names the family for ThemeManager, while the whole
        // key is what gets stored. For "Roboto:Bold", baseFontKey is "Roboto" and
        // theme_font_primary stores "Roboto:Bold"; a key with no ':' passes through unchanged.
        var partes = clave.Split(':');
        string baseFontKey = partes[0].Trim();
        // Looks up the profile whose Clave equals PerfilEscalaSeleccionado and falls back to the
        // first available profile when none matches. When the list is empty the result is null,
        // and the next line then uses a factor of 1.0.
        var escalaSeleccionada = FuentesEscalaDisponibles.FirstOrDefault(e => e.Clave == PerfilEscalaSeleccionado) ?? FuentesEscalaDisponibles.FirstOrDefault();
        double factorEscala = escalaSeleccionada?.FactorEscala ?? 1.0;

        // The font is applied to the running application before it is saved, so open windows
        // update even if the later save throws.
        await ThemeManager.Current.AplicarFuentePrincipalAsync(baseFontKey, factorEscala);

        // The scale is stored as text with two decimals, so a factor of 1.1 becomes "1.10". This
        // matches the "1.00" written by RestablecerTipografiaPredeterminadaAsync.
        var prefs = new Dictionary<string, string>
        {
            ["theme_font_primary"] = clave,
            ["theme_font_font_scale"] = factorEscala.ToString("0.00")
        };
        await _repositorioPreferenciasUsuario.GuardarVariosAsync(prefs);
        // The same dictionary is pushed under "font" into ConfiguracionUi.Raiz, so the in-memory
        // settings agree with what was just persisted.
        ConfiguracionUi.Raiz.Set("font", prefs);

        // Records the applied font and scale as the saved baseline in the two *Original fields,
        // which RestablecerTipografiaPredeterminadaAsync also resets.
        _fuenteSeleccionadaOriginal = clave;
        _perfilEscalaSeleccionadoOriginal = PerfilEscalaSeleccionado;

        // The indicator refresh runs only when the parent is a VentanaConfiguraciones; with any
        // other parent, or none, it is skipped.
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

    /// <summary>
    /// Resets typography to Arial, profile "M" and factor 1.00, but only after checking the stored
    /// preference and asking for confirmation. Unlike AplicarTipografiaAsync, it persists first and
    /// applies the font to ThemeManager afterwards.
    /// </summary>
    [RelayCommand]
    private async Task RestablecerTipografiaPredeterminadaAsync()
    {
        // Reads only the explicitly stored theme_font_primary value; when the key is absent, the
        // current key is taken to be "Arial".
        var datos = await _repositorioPreferenciasUsuario.ObtenerExplicitasAsync("theme_font_primary");
        var claveActual = datos.TryGetValue("theme_font_primary", out var val) ? val : "Arial";

        // Any of these four keys counts as already default, so a stored "Roboto" returns silently
        // with no prompt and no notice. The reset runs only for some other key, such as
        // "Roboto:Bold".
        var estaEnPredeterminada = claveActual == "Arial" ||
                                   claveActual == "Inter" ||
                                   claveActual == "Roboto" ||
                                   claveActual == "Inter (Predeterminada)";

        if (estaEnPredeterminada)
        {
            return;
        }

        // Preguntar decides everything here: any answer other than the confirm button returns on
        // the next check before any state changes.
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

        // Both the bound selections and their baseline fields are set, so the screen shows Arial
        // and M and the selections agree with the baseline.
        FuenteSeleccionada = "Arial";
        PerfilEscalaSeleccionado = "M";
        _fuenteSeleccionadaOriginal = "Arial";
        _perfilEscalaSeleccionadoOriginal = "M";

        // Written in the same shape AplicarTipografiaAsync uses, so the "font" entry in
        // ConfiguracionUi holds the same keys whichever command wrote it last.
        var prefs = new Dictionary<string, string>
        {
            ["theme_font_primary"] = "Arial",
            ["theme_font_font_scale"] = "1.00"
        };
        await _repositorioPreferenciasUsuario.GuardarVariosAsync(prefs);
        ConfiguracionUi.Raiz.Set("font", prefs);

        // Applied with an explicit factor of 1.00 rather than the "M" profile's FactorEscala
        // looked up in FuentesEscalaDisponibles.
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

    /// <summary>
    /// Saves the whole configuration screen in stages. Licence checks and an optional store cleanup
    /// come first, then many preferences through _caja, then the theme to both storage and
    /// ConfiguracionUi. The sync service is reloaded next, and the method ends with a success
    /// notice or an offer to upload the catalog. Any exception ends in MensajeError, and steps
    /// already awaited stay saved.
    /// </summary>
    [RelayCommand]
    private async Task GuardarConfiguracionAsync()
    {
        try
        {
            // Both messages are cleared first, so a previous result never shows next to this
            // attempt's outcome.
            MensajeExito = "";
            MensajeError = "";

            if (SyncHabilitado)
            {
                // With sync turned on but no cloud licence, the notice is shown and the method
                // returns before a single preference is written.
                if (!TieneLicenciaNube)
                {
                    ModalConfirmacionGalneRen.MostrarAviso("Addon de Nube (GalneRen Cloud) Requerido", "GalneRen Cloud es el servicio oficial de sincronización, respaldo automático y control multidispositivo. Se ofrece como suscripción independiente que activa el Addon de Nube y requiere un vendedor registrado previamente. Contacte al distribuidor o visite portal-nube.example para obtener su suscripción e Instalar GalneRen Cloud Addon.", false, "Entendido", null, Wpf.Ui.Controls.SymbolRegular.Info32);
                    return;
                }

                // The cleanup prompt is offered only when a store is selected; with
                // AlmacenSeleccionadoId blank, the save goes straight on to the preferences.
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
                        // Order matters: employees are cleared first, then a token is ensured and
                        // TieneTokenNube is re-read from the credential store, and only then is
                        // the store linked again. TieneTokenNube is re-read because the check near
                        // the end of this method uses it to decide whether to probe the cloud.
                        await _servicioSincronizacion.LimpiarEmpleadosTiendaAsync();
                        await _servicioCredenciales.AsegurarTokenAsync();
                        TieneTokenNube = _servicioCredenciales.TokenSeguroExiste();

                        await _caja.VincularTiendaAsync(AlmacenSeleccionadoId);
                    }
                }
            }

            // Booleans are stored as the text "true" or "false". envases_cobro_automatico below is
            // the exception and stores "1" or "0".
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

            // Vale validity is kept within 1..365 days, and anything not positive becomes 30: 400
            // is stored as "365", 0 or -5 as "30", and 90 as "90". The property is then set to the
            // stored value, so the field shows what was saved.
            var diasConsultarVigencia = DiasVigenciaVales > 0 ? Math.Min(DiasVigenciaVales, 365) : 30;
            await _caja.GuardarPreferenciaAsync("dias_vigencia_vale_envase", diasConsultarVigencia.ToString());
            DiasVigenciaVales = diasConsultarVigencia;


            // The server text is stored as typed, before the address check below, so an address
            // that check rejects is already stored when its warning appears.
            await _caja.GuardarPreferenciaAsync("servidor_firebird", ServidorFirebird);

            var ipValidacion = (ServidorFirebird ?? "").Trim();
            if (ipValidacion != "127.0.0.1" && !ipValidacion.Equals("localhost", StringComparison.OrdinalIgnoreCase) && ipValidacion != "::1")
            {
                if (ipValidacion.StartsWith("10."))
                {
                    // Only four-part addresses match the pattern. A value such as "10.0.0" or
                    // "10.0.0.1.5" does not match and is accepted with no warning, as is any
                    // address outside 10.x.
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
                            // Returning here ends the save. The preferences written above stay
                            // stored, and nothing after this point is written, including the VPN
                            // values, the theme and the sync settings.
                            return;
                        }
                    }
                }
            }

            // The VPN values are written only while sync is enabled; with sync off, the stored VPN
            // preferences keep whatever they held before.
            if (SyncHabilitado)
            {
                await _caja.GuardarPreferenciaAsync("es_enlace_vpn_activo", EsEnlaceVpnActivo ? "true" : "false");
                // Each address and the subnet go through ValidarUtilidades first, so the stored
                // text is what those validators return rather than the raw field.
                await _caja.GuardarPreferenciaAsync("ip_matriz_vpn", ValidarUtilidades.ValidarIpVpn(IpMatrizVpn));
                await _caja.GuardarPreferenciaAsync("ip_asignada_vpn", ValidarUtilidades.ValidarIpVpn(IpVpnAsignada));
                await _caja.GuardarPreferenciaAsync("subred_vpn_tienda", ValidarUtilidades.ValidarSubredVpn(SubredVpnTienda));
            }

            await _caja.GuardarPreferenciaAsync("metodo_costeo", MetodoCosteo);

            await _caja.GuardarPreferenciaAsync("metodo_calculo_margen", MetodoCalculoMargen);

            // The store id for tariffs is fetched only when sync is enabled; otherwise null is
            // passed to the purge.
            var tiendaIdTarifario = SyncHabilitado
                ? _servicioCredenciales.TraerTiendaNubeSegura()
                : null;

            // Hiding tariffs purges the non-standard ones before the flag is saved, so turning the
            // option off removes data as well as hiding it.
            if (!MostrarTarifarios)
            {
                await _servicioTarifarios.PurgardarTarifariosNoEstandarAsync(tiendaIdTarifario);
            }

            var valorTarifarios = MostrarTarifarios ? "true" : "false";
            await _caja.GuardarPreferenciaAsync("ui_mostrar_tarifarios", valorTarifarios);

            // The three base steps are always listed, and the optional ones follow in a fixed
            // order. The list is stored as one string joined with Environment.NewLine, for example
            // the three base lines plus "· Conexión Nube" when only IncluirPasoNube is set.
            var listaPasos = new List<string> { "· Credenciales", "· Datos Fiscales", "· Registro del Negocio" };
            if (IncluirPasoNube) listaPasos.Add("· Conexión Nube");
            if (IncluirPasoBackup) listaPasos.Add("· Respaldos y Sincronización");
            if (IncluirPasoConfiguracion) listaPasos.Add("· Configuración Avanzada");

            await _caja.GuardarPreferenciaAsync("onboarding_steps", string.Join(Environment.NewLine, listaPasos));

            // Display names map to ThemeManager mode constants, and any name not listed, including
            // null, is stored as ModosConfig.Dark. This chain must match the one that builds the
            // refresh dictionary below, or the stored theme and the in-memory theme will differ.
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

            // The wallpaper counts as active only when a path is set and the file exists at save
            // time, so a path to a deleted file stores "false".
            var wallpaperActivo = !string.IsNullOrWhiteSpace(FondoPersonalizado) && File.Exists(FondoPersonalizado);
            await _caja.GuardarPreferenciaAsync(ClavesTemaUi.WallpaperActivo, wallpaperActivo ? "true" : "false");

            // A color is stored only when its preview is not null, so a cleared preview leaves the
            // previously stored color in place.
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

            // The same theme values are gathered into one dictionary for ConfiguracionUi, with the
            // same fallback to ModosConfig.Dark and the same null checks on the colors. Open views
            // receive the theme from here without reloading preferences.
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
            ConfiguracionUi.Raiz.Set("theme", refresh);

            // Auto-upload and auto-download are stored every time, even when sync itself is
            // disabled.
            await _caja.GuardarPreferenciaAsync("sync_auto_subir", SyncAutoSubir ? "true" : "false");
            await _caja.GuardarPreferenciaAsync("sync_auto_bajar", SyncAutoBajar ? "true" : "false");

            // The service's flag is set before CargarPreferenciasAsync, so the reload runs with
            // the sync state just chosen on screen.
            _sinNube.SincronizacionHabilitada = SyncHabilitado;
            await _sinNube.CargarPreferenciasAsync();

            // The connection is probed only with sync on and a known token; otherwise the plain
            // success notice follows.
            if (SyncHabilitado && TieneTokenNube)
            {
                await _sinNube.ProbarConexionAsync();
                // The upload offer appears only when the probe leaves NubeConectada true;
                // declining falls through to the standard notice and navigation.
                if (_sinNube.NubeConectada && ModalConfirmacionGalneRen.Preguntar("Sincronización Habilitada", "El servicio de sincronización remota se ha habilitado y la conexión con GalneRen Cloud es exitosa.\n\nEl sistema se encuentra protegido en todo momento.\n\n¿Deseas vincular y subir el catálogo maestro completo a la nube por primera vez?", false, "Sí, subir catálogo", "Más tarde", null, Wpf.Ui.Controls.SymbolRegular.CloudArrowUp24))
                {
                    await EjecutarSincronizacionManualMasivaAsync();
                    // After the catalog upload the method returns, so neither the success notice
                    // nor the navigation request below runs on that path.
                    return;
                }
            }

            ModalConfirmacionGalneRen.MostrarAviso("Entendido", "Los cambios se han guardado correctamente.", false, "Entendido", null, Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24);

            // The window is asked to navigate to "configuraciones"; when SolicitarNavegacion is
            // null, nothing happens.
            if (_parent is Views.Windows.VentanaConfiguraciones ventana)
            {
                ventana.SolicitarNavegacion?.Invoke("configuraciones");
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. Nothing is rolled back, so preferences written
            // before the failure stay stored.
            MensajeError = $"Error al guardar configuraciones: {ex.Message}";
            MensajeExito = "";
        }
    }

    /// <summary>
    /// Ignores a blank key; otherwise it hands the key straight to ThemeManager without storing
    /// anything in this class.
    /// </summary>
    [RelayCommand]
    private async Task SeleccionarPlantillaDisenoAsync(string? claveTemplate)
    {
        if (string.IsNullOrWhiteSpace(claveTemplate))
        {
            return;
        }

        await ThemeManager.Current.AplicarPlantillaCobroAsync(claveTemplate);
    }

    /// <summary>
    /// Persists PreferenciaDisenoCobro, publishes the change, optionally reapplies styles and
    /// refreshes the window's indicators. Any exception becomes an error notice.
    /// </summary>
    [RelayCommand]
    private async Task GuardarAjustesDisenoAsync()
    {
        try
        {
            await _repositorioDisenoCobroV3.GuardarPreferenciasAsync(PreferenciaDisenoCobro);
            // Publishing PreferenciasActualizadas lets listeners on _refrescadorV3 react. When
            // _refrescadorV3 is null, the save still stands but nothing is published.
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
                // Styles are reloaded by reapplying the current font with null passed for the
                // scale instead of a factor.
                await ThemeManager.Current.AplicarFuentePrincipalAsync(FuenteSeleccionada, null);
            }

            if (_parent is Views.Windows.VentanaConfiguraciones ventana)
            {
                ventana.ActualizarIndicadoresMejorasAbiertos();
            }
        }
        catch (Exception ex)
        {
            // The logger's detail text is preferred. The plain message appears only when _logger
            // is null or Detalle returns null.
            ModalConfirmacionGalneRen.MostrarAviso("Error", _logger?.Detalle(ex) ?? $"Ocurrió un error al guardar los ajustes del diseño: {ex.Message}", false, "Aceptar", null, Wpf.Ui.Controls.SymbolRegular.Warning24);
        }
    }

    [RelayCommand]
    private async Task RestablecerDisenoPredeterminadoAsync()
    {
        // The preference is replaced by a fresh default DTO before the try, so even if the save
        // fails, the screen already holds the defaults.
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
            // The collection is cleared before the fetch, so if the repository throws, the list
            // stays empty and the error goes to MensajeError.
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
            // Only one existing file can be picked. The filter offers PNG and JPEG, but its second
            // entry allows any file, so the repository receives whatever was chosen.
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar Imagen de Banner Publicitario",
                Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos los archivos (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (ofd.ShowDialog() == true)
            {
                // Banner images are written under the user's local application data folder, in
                // GalneRen\Banners, not next to the executable.
                var carpetaBanners = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Banners");
                // The repository returns the path of the processed image, and that path, not the
                // picked file, is what gets saved and listed.
                var ruta = await _repositorioBannersPublicidad.ProcesarOptimizarYGuardarImagenAsync(ofd.FileName, carpetaBanners, 400.0);
                await _repositorioBannersPublicidad.GuardarAsync(ruta, null);
                // The list is reloaded from the repository rather than appended to, so it shows
                // what is stored.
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
        // A null parameter, such as a command fired with no bound item, does nothing.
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

    // ===== From ModeloVistaConfiguracion.Sincronizacion.cs =====
        // ─── Apariencia y tipografía ─────────────────────────────────────────────

        [ObservableProperty] private string _temaActual;

        /// <summary>
        /// These string fields have no initializer, so their generated properties hold null until
        /// something assigns them.
        /// </summary>
        [ObservableProperty] private string _fuentePrimariaSeleccionada;

        [ObservableProperty] private string _perfilEscalaSeleccionado;

        [ObservableProperty] private bool _esMensajeExito;

        // ─── Diseño de cobro ─────────────────────────────────────────────────────

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsPlantillaMostradorRapido))]
        [NotifyPropertyChangedFor(nameof(EsPlantillaCatalogoVisual))]
        [NotifyPropertyChangedFor(nameof(EsPlantillaMenuTactil))]
        [NotifyPropertyChangedFor(nameof(EsPlantillaConveniencia))]
        private string _clavePlantillaDisenoSeleccionada;

        /// <summary>
        /// PreferenciaDisenoCobro is what GuardarAjustesDisenoAsync persists and what
        /// RestablecerDisenoPredeterminadoAsync replaces with a new default instance.
        /// </summary>
        [ObservableProperty] private DtoPreferenciaDisenoCobro _preferenciaDisenoCobro;

        [ObservableProperty] private int _topeAccesosRapidosDiseno;

        // ─── Formulario de impuestos ─────────────────────────────────────────────

        [ObservableProperty] private string _nuevoImpuestoNombre;

        [ObservableProperty] private string _nuevoImpuestoCodigo;

        [ObservableProperty] private decimal _nuevoImpuestoPorcentaje;

        [ObservableProperty] private string _tituloFormularioImpuesto;

        [ObservableProperty] private string _textoBotonGuardarImpuesto;

        // ─── Atajos de teclado ───────────────────────────────────────────────────

        [ObservableProperty] private string _atajoCobrar;

        [ObservableProperty] private string _atajoBuscar;

        [ObservableProperty] private string _atajoArticuloComun;

        [ObservableProperty] private string _atajoHistorialTickets;

        [ObservableProperty] private string _atajoEnEspera;

        [ObservableProperty] private string _atajoEntradaEfectivo;

    // ===== From ModeloVistaConfiguracion.9.cs =====
    /// <summary>
    /// The generated AtajoSalidaGasto property raises PropertyChanged, so bound shortcut fields
    /// refresh when it changes. The null! marks a value that must be assigned before the view reads
    /// it.
    /// </summary>
    [ObservableProperty]
    private string _atajoSalidaGasto = null!;

    [ObservableProperty]
    private string _atajoBascula = null!;

    [ObservableProperty]
    private string _atajoVerificadorPrecios = null!;

    [ObservableProperty]
    private string _atajoCancelarTicket = null!;

    [ObservableProperty]
    private string _atajoBloquear = null!;

    [ObservableProperty]
    private string _atajoAbrirCajon = null!;

    [ObservableProperty]
    private string _atajoModalTarjeta = null!;

    [ObservableProperty]
    private string _atajoModalCredito = null!;

    [ObservableProperty]
    private string _atajoConfirmarCobro = null!;

    /// <summary>Nombre comercial mostrado en el ticket.</summary>
    [ObservableProperty]
    private string _nombreComercial = null!;

    /// <summary>RFC del negocio para ticket fiscal.</summary>
    [ObservableProperty]
    private string _rfc = null!;

    /// <summary>Telefono de contacto mostrado en el ticket.</summary>
    [ObservableProperty]
    private string _telefono = null!;

    /// <summary>Direccion fisica del negocio para el ticket.</summary>
    [ObservableProperty]
    private string _direccion = null!;

    /// <summary>Ruta absoluta al archivo de logo del negocio.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneLogo))]
    private string _logoPath = null!;

    /// <summary>
    /// Selling without stock starts enabled; GuardarConfiguracionAsync stores it as
    /// ventas_permitir_venta_sin_stock.
    /// </summary>
    [ObservableProperty]
    private bool _permitirVentaSinStock = true;

    [ObservableProperty]
    private bool _alertaStockInsuficiente;

    [ObservableProperty]
    private bool _cobroAutomaticoEnvase;

    /// <summary>
    /// Starts at 0; if it is still 0 when GuardarConfiguracionAsync runs, 30 is stored and written
    /// back.
    /// </summary>
    [ObservableProperty]
    private int _diasVigenciaVales;

    [ObservableProperty]
    private string _metodoCosteo = null!;

    [ObservableProperty]
    private string _metodoCalculoMargen = null!;

    [ObservableProperty]
    private string _rolEstacion = null!;

    [ObservableProperty]
    private string _servidorFirebird = null!;

    [ObservableProperty]
    private int _puertoFirebird = 3050;

    [ObservableProperty]
    private string _rutaBdFirebird = null!;

    [ObservableProperty]
    private string _usuarioFirebird = null!;

    [ObservableProperty]
    private string _passwordFirebird = null!;

    /// <summary>
    /// The link status starts as Detenido until something assigns another EstadoEnlaceMatriz value.
    /// </summary>
    [ObservableProperty]
    private EstadoEnlaceMatriz _estadoEnlaceMatriz = EstadoEnlaceMatriz.Detenido;

    [ObservableProperty]
    private string _textoDiagnosticoMatriz = null!;

    // ===== From ModeloVistaConfiguracion.Comandos.cs =====
    // =======================================================================
    //  Impuestos
    // =======================================================================

    [RelayCommand]
    private void AbrirCarpetaPublicidad()
    {
        // The folder is resolved next to the executable through the AppDomain base directory, not
        // under user data where the banner images go.
        var carpeta = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Publicidad");

        // CreateDirectory does nothing if the folder already exists, so the shell always has a
        // folder to open, even the first time.
        Directory.CreateDirectory(carpeta);

        // UseShellExecute makes the shell open the folder path in the file explorer; a folder
        // cannot be started as a process without it.
        Process.Start(new ProcessStartInfo
        {
            FileName = carpeta,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Fills the business tax from a catalog classification and reports one of three outcomes: not
    /// found, applied but out of range, or applied.
    /// </summary>
    [RelayCommand]
    private void AplicarPlantillaRapidaImpuesto(string? claveClasificacion)
    {
        if (string.IsNullOrWhiteSpace(claveClasificacion))
        {
            AgregarMensaje("Selecciona una plantilla válida de impuesto.", "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        var aplicadas = TryAplicarTasaClasificacion(claveClasificacion);
        // The tax messages are refreshed before the result is checked, so the view updates whether
        // or not the template applied.
        RaisePropertyChanged(nameof(MensajesImpuestoVisual));

        if (!aplicadas)
        {
            AgregarMensaje("No se encontró una clasificación de impuesto vigente para la plantilla seleccionada.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // When no business tax is set, the rate is taken as 0 and still goes through the range
        // check.
        var tasaNegocio = ImpuestoNegocioPorClasificacion?.TasaPorcentaje ?? 0m;
        var fueraDeRango = TasaImpuestoFueraDeRango(tasaNegocio);
        // An out-of-range rate, for example one above MaxRangoTasaIva, leaves the template
        // applied; the warning only asks for a correction before saving.
        if (fueraDeRango)
        {
            AgregarMensaje(
                $"Plantilla aplicada ({tasaNegocio}%), pero la tasa está fuera del rango permitido ({MinRangoTasaIva}% - {MaxRangoTasaIva}%). Corrígela antes de guardar.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        AgregarMensaje("Plantilla rápida aplicada correctamente.", "Impuestos", TipoMensajeInfoBar.Success);
    }

    /// <summary>
    /// Editing is a flag on the item itself, and only manual taxes may carry it.
    /// </summary>
    [RelayCommand]
    private void IniciarEdicionImpuesto(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        if (!impuesto.EsManual)
        {
            AgregarMensaje("Solo los impuestos manuales pueden editarse. Los impuestos de catálogo SAT se actualizan automáticamente.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // Setting EnEdicion changes the item in place, so ImpuestosVisuales is raised to redraw
        // the list.
        impuesto.EnEdicion = true;
        RaisePropertyChanged(nameof(ImpuestosVisuales));
    }

    [RelayCommand]
    private void CancelarEdicionImpuesto()
    {
        // Cancelling rebuilds the collection through RecargarColeccionImpuestos rather than
        // clearing EnEdicion on a single item.
        RecargarColeccionImpuestos();
        RaisePropertyChanged(nameof(ImpuestosVisuales));
    }

    /// <summary>
    /// Validates the new manual tax according to its mode, then creates it through
    /// _crearImpuestoManual with a fresh Guid. On success, it reloads the list and clears the form.
    /// </summary>
    [RelayCommand]
    private async Task GuardarNuevoImpuestoAsync()
    {
        // The trimmed name is written back, so the form shows what will be stored; null becomes
        // "".
        NombreNuevoImpuesto = NombreNuevoImpuesto?.Trim() ?? "";
        // The rate is rounded to four decimals with halves away from zero: 16.00005 becomes
        // 16.0001 and -0.00005 becomes -0.0001. The range check below sees the rounded value.
        TasaNuevoImpuesto = decimal.Round(TasaNuevoImpuesto, 4, MidpointRounding.AwayFromZero);

        var minVal = TasaMinimaImpuestoManual;
        var maxVal = TasaMaximaImpuestoManual;

        if (string.IsNullOrWhiteSpace(NombreNuevoImpuesto))
        {
            AgregarMensaje("Debes capturar el nombre del impuesto manual.", "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // A mode of 0 is taken as a flat percentage and written back to ModoNuevoImpuesto, so a
        // form that never set a mode still validates and saves as TasaPorcentajePlano.
        if (ModoNuevoImpuesto == 0)
        {
            ModoNuevoImpuesto = (int)ModoImpuesto.TasaPorcentajePlano;
        }

        // Each mode checks only its own input. Flat rate checks the range, per-unit needs a unit,
        // the two map modes need parseable JSON, and Exento needs nothing; a mode value not named
        // here passes straight on.
        switch ((ModoImpuesto)ModoNuevoImpuesto)
        {
            case ModoImpuesto.TasaPorcentajePlano:
                // Both bounds are inclusive, so a rate equal to either bound passes. The message
                // prints the bounds with the invariant culture, so they show a decimal point
                // whatever the machine's culture.
                if (TasaNuevoImpuesto < minVal || TasaNuevoImpuesto > maxVal)
                {
                    AgregarMensaje(
                        $"La tasa del impuesto manual debe estar entre {minVal.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} y {maxVal.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} para su categoría.",
                        "Impuestos",
                        TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            case ModoImpuesto.TasaPorUnidad:
                if (string.IsNullOrWhiteSpace(NuevoUnidadMedidaImpuesto))
                {
                    AgregarMensaje("Debes especificar la unidad de medida (ej. Litro, Paquete).", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            case ModoImpuesto.Porcentajes:
                if (string.IsNullOrWhiteSpace(NuevoMapOperacionesImpuesto))
                {
                    AgregarMensaje("Debes especificar los porcentajes por tipo de operación.", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                // The JSON is parsed only to confirm it is valid; the parsed document is discarded
                // and the raw text is what gets saved. Any parse failure lands in the bare catch,
                // not only a JSON exception.
                try
                {
                    var _ = System.Text.Json.JsonDocument.Parse(NuevoMapOperacionesImpuesto);
                }
                catch
                {
                    AgregarMensaje("El mapa de operaciones debe ser un JSON válido (ej. {\"SalidaVenta\": 0.08}).", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            case ModoImpuesto.FactorPrecioIva:
                if (string.IsNullOrWhiteSpace(NuevoMapFactoresImpuesto))
                {
                    AgregarMensaje("Debes especificar la tabla de factores por rango.", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                try
                {
                    var _ = System.Text.Json.JsonDocument.Parse(NuevoMapFactoresImpuesto);
                }
                catch
                {
                    AgregarMensaje("La tabla de factores debe tener un formato JSON válido.", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            case ModoImpuesto.Exento:
                break;
        }

        // A blank operations map is passed as null in the last argument.
        var mapConfigJson = string.IsNullOrWhiteSpace(NuevoMapOperacionesImpuesto)
            ? null
            : NuevoMapOperacionesImpuesto;

        // The operations map reaches the call twice, once through MapToJsonOrNull and once as
        // mapConfigJson, while the factors map is passed as entered.
        var ok = await _crearImpuestoManual.EjecutarAsync(
            Guid.NewGuid(),
            NombreNuevoImpuesto,
            NuevoDescripcionImpuesto,
            TasaNuevoImpuesto,
            (ModoImpuesto)ModoNuevoImpuesto,
            NuevoUnidadMedidaImpuesto,
            MapToJsonOrNull(NuevoMapOperacionesImpuesto),
            NuevoMapFactoresImpuesto,
            mapConfigJson);

        // A false result leaves the form filled in, so the user can correct it and try again.
        if (!ok)
        {
            AgregarMensaje("No se pudo guardar el impuesto manual.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Impuesto manual guardado correctamente.", "Impuestos", TipoMensajeInfoBar.Success);
        // The list is reloaded before the form is cleared.
        RecargarImpuestos();
        LimpiarNuevoImpuesto();
    }

    /// <summary>
    /// Leaves the rules for the default tax to _establecerImpuestoPredeterminado; the failure
    /// message names the conditions the user should check.
    /// </summary>
    [RelayCommand]
    private async Task EstablecerPredeterminadoAsync(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        var ok = await _establecerImpuestoPredeterminado.EjecutarAsync(impuesto);

        if (!ok)
        {
            AgregarMensaje("No se pudo establecer el impuesto como predeterminado. Verifica que esté activo y que su tasa sea válida.",
                "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Impuesto predeterminado actualizado correctamente.", "Impuestos", TipoMensajeInfoBar.Success);
        RecargarImpuestos();
    }

    [RelayCommand]
    private async Task CambiarEstadoActivoImpuestoAsync(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        // The range check applies only when activating. An inactive tax whose PorcentajeTasa is
        // below MinRangoTasaIva or above MaxRangoTasaIva is refused, while deactivating never
        // checks the rate.
        if (!impuesto.Activo && impuesto.PorcentajeTasa is < MinRangoTasaIva or > MaxRangoTasaIva)
        {
            AgregarMensaje("La tasa del impuesto está fuera del rango permitido y no puede activarse.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // Whether a tax may toggle is decided by _cambiarEstadoActivoImpuesto; this command only
        // reports the result and reloads.
        var ok = await _cambiarEstadoActivoImpuesto.EjecutarAsync(impuesto);

        if (!ok)
        {
            AgregarMensaje("No se pudo cambiar el estado del impuesto. Verifica que no sea el predeterminado o que sea personalizado.",
                "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Estado del impuesto actualizado.", "Impuestos", TipoMensajeInfoBar.Success);
        RecargarImpuestos();
    }

    [RelayCommand]
    private async Task EliminarImpuestoAsync(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        if (!impuesto.EsManual)
        {
            AgregarMensaje("Solo se pueden eliminar impuestos manuales. Los de catálogo SAT se gestionan automáticamente.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // The confirmation is a modal System.Windows.MessageBox, and any answer but Yes cancels.
        var confirm = System.Windows.MessageBox.Show(
            $"¿Estás seguro de eliminar el impuesto '{impuesto.Nombre}'?",
            "Confirmar eliminación",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        // The use case can still refuse after the checks above, for example for the default tax,
        // as its failure message says.
        var ok = await _eliminarImpuesto.EjecutarAsync(impuesto);

        if (!ok)
        {
            AgregarMensaje("No se pudo eliminar el impuesto. Es posible que sea predeterminado o no sea manual.",
                "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Impuesto manual eliminado.", "Impuestos", TipoMensajeInfoBar.Success);
        RecargarImpuestos();
    }

    // =======================================================================
    //  Impuestos de Negocio y Métodos
    // =======================================================================

    [RelayCommand]
    private async Task CambiarMetodoCosteoAsync(string? metodo)
    {
        // A blank method is ignored. Otherwise the selection is set before
        // CambiarMetodoCosteoSeleccionadoAsync runs, so that method works on the new value.
        if (string.IsNullOrWhiteSpace(metodo)) return;
        MetodoCosteoSeleccionado = metodo;
        await CambiarMetodoCosteoSeleccionadoAsync();
    }

    [RelayCommand]
    private async Task CambiarMetodoCalculoMargenAsync(string? metodo)
    {
        if (string.IsNullOrWhiteSpace(metodo)) return;
        // Only the selected property changes; this command awaits nothing and stores nothing.
        MetodoCalculoMargenSeleccionado = metodo;
    }

    // =======================================================================
    //  Negocio y datos fiscales
    // =======================================================================

    [RelayCommand]
    private async Task SeleccionarLogoAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico",
            Title = "Seleccionar logotipo del negocio"
        };
        // Cancelling the dialog leaves the logo untouched.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Only IOException is caught here; any other exception from the use case propagates
            // out of the command.
            await _actualizarLogo.EjecutarAsync(dialog.FileName);
        }
        catch (IOException ioEx)
        {
            // This call passes only the text, without the title and message type that the other
            // calls give.
            AgregarMensaje($"No se pudo actualizar el logo: {ioEx.Message}");
            return;
        }

        // The logo state is refreshed after the update, and TieneLogo then picks the message. A
        // file that could not be loaded reports an error even though the update call returned
        // normally.
        ActualizarInformacionLogo();

        if (TieneLogo)
            AgregarMensaje("Logo actualizado correctamente.", "N/A", TipoMensajeInfoBar.Success);
        else
            AgregarMensaje("El archivo seleccionado no es un logo válido o no se pudo cargar.", "N/A", TipoMensajeInfoBar.Error);
    }

    [RelayCommand]
    private async Task EliminarLogoAsync()
    {
        // Removes the logo, refreshes the logo state and always reports success; exceptions from
        // the use case are not caught here.
        await _eliminarLogo.EjecutarAsync();
        ActualizarInformacionLogo();
        AgregarMensaje("Logo eliminado correctamente.", "N/A", TipoMensajeInfoBar.Success);
    }

    // =======================================================================
    //  General y atajos
    // =======================================================================

    [RelayCommand]
    private async Task RestablecerAtajosPredeterminadosAsync()
        => await RestablecerAtajosPredeterminadosEnMemoriaAsync();

    /// <summary>
    /// Delegates to RestaurarAtajosPorDefectoEnMemoriaAsync, just as
    /// RestablecerAtajosPredeterminadosAsync above delegates to its own in-memory method.
    /// </summary>
    [RelayCommand]
    private async Task RestaurarAtajosPorDefectoAsync()
        => await RestaurarAtajosPorDefectoEnMemoriaAsync();

    // =======================================================================
    //  Formas de pago
    // =======================================================================

    [RelayCommand]
    private async Task AlternarActivoFormaPagoAsync(FormaPagoPersonalizada? forma)
    {
        // A null form does nothing.
        if (forma is null) return;

        // The use case judges the change against the whole FormasPagoPersonalizadas list, so a
        // rule spanning several forms can block a single toggle.
        var impacto = await _alternarActivoFormaPago.EjecutarAsync(forma, FormasPagoPersonalizadas);

        if (!impacto.Puede)
        {
            System.Windows.MessageBox.Show(
                impacto.Mensaje,
                "Errores de reglas de forma de pago",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The local Activo flag is flipped only after the check passes, and the list is then
        // reloaded.
        forma.Activo = !forma.Activo;
        RecargarFormasPagoPersonalizadas();
        AgregarMensaje($"La forma de pago '{forma.Descripcion}' se actualizó correctamente.", "Configuración", TipoMensajeInfoBar.Success);
    }

    // =======================================================================
    //  Terminal
    // =======================================================================

    [RelayCommand]
    private async Task CambiarRolEstacionAsync(string? modoDestino)
    {
        // A null or empty target and MonitoreoRed.ModoLocal are both ignored, so this command
        // never switches a station into local mode.
        if (string.IsNullOrEmpty(modoDestino) || modoDestino == MonitoreoRed.ModoLocal)
        {
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            "¿Estás seguro de querer cambiar el rol de esta estación? " +
            "Se reiniciará la aplicación de forma automática.",
            "Confirmar Cambio de Rol",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // Switching role also turns on UsarConfiguracionTradicional before the network
        // configuration is saved.
        ModoRed = modoDestino;
        UsarConfiguracionTradicional = true;

        // The restart runs only when GuardarConfiguracionRedAsync reports success. A failed save
        // leaves the application running, with the new ModoRed still in memory.
        var guardado = await GuardarConfiguracionRedAsync();
        if (guardado)
        {
            // Espera breve para asegurar la escritura en disco antes de reiniciar.
            await Task.Delay(1500);
            _reiniciarAplicacion.Ejecutar();
        }
    }

    [RelayCommand]
    private async Task SeleccionarRolAsync(string? modoDestino)
    {
        if (string.IsNullOrEmpty(modoDestino)) return;
        // A station in ModoSoloNube is refused before any confirmation. This command is the path
        // that guards that mode, because CambiarRolEstacionAsync itself does not check it.
        if (ModoRed == MonitoreoRed.ModoSoloNube)
        {
            AgregarMensaje("Este equipo es SoloCaja y no opera roles de red tradicionales.", "Terminal", TipoMensajeInfoBar.Error);
            return;
        }

        await CambiarRolEstacionAsync(modoDestino);
    }

    // =======================================================================
    //  Conexión
    // =======================================================================

    [RelayCommand]
    private async Task ProbarConexionServidorAsync()
    {
        // IpServidor is trimmed in place, so the field shows the cleaned value that is also logged
        // and tested.
        IpServidor = IpServidor.Trim();
        // The port is kept within 1..65535 and written back to the field: 0 becomes 1, and 70000
        // becomes 65535.
        PuertoComunicacion = Math.Clamp(PuertoComunicacion, 1, 65535);

        if (string.IsNullOrWhiteSpace(IpServidor))
        {
            EscribirLogSeguro("PROBAR SERVIDOR BLOQUEADO | Debes capturar la IP/Host del servidor.");
            AgregarMensaje("Debes capturar la IP/Host del servidor.", "Conexión", TipoMensajeInfoBar.Error);
            return;
        }

        // With the hybrid engine enabled, its URL must pass UrlLocalSegura.Validar as a client
        // URL. On failure, the reason is logged and shown, and no connection is attempted.
        if (UsarMotorHibridoSincronizacion
            && !GalneRen.Infraestructura.Red.UrlLocalSegura.Validar(UrlMotorHibridoSincronizacion, esServidor: false, out var motivoUrlHibrido))
        {
            EscribirLogSeguro($"PROBAR SERVIDOR BLOQUEADO | URL del motor híbrida insegura: {motivoUrlHibrido}");
            AgregarMensaje(motivoUrlHibrido, "Conexión", TipoMensajeInfoBar.Warning);
            return;
        }

        IndicadorEstadoConexion = EstadoIndicador.Verificando;
        EscribirLogSeguro($"PROBAR SERVIDOR INICIO | Origen=ConfiguracionScreen | IP={IpServidor} | Puerto={PuertoComunicacion}");

        // PuertoOverride is set only for this probe and cleared in finally, so later connections
        // use their normal port even when the probe throws.
        GalneRen.Nucleo.Evento.PuertoOverride = PuertoComunicacion;
        EstadoConexion estado;
        try
        {
            estado = await GalneRen.Nucleo.Evento.Cliente.ProbarConexionAsync(IpServidor, incluirEstadoVpn: true);
        }
        finally
        {
            GalneRen.Nucleo.Evento.PuertoOverride = null;
        }

        var desc = estado.Conectado ? "Correcto" : $"Fallido ({estado.Mensaje})";
        EscribirLogSeguro($"PROBAR SERVIDOR | IP={IpServidor} | Puerto={PuertoComunicacion} | Resultado={desc}");

        if (estado.Conectado)
        {
            // The non-blank VPN hosts of the listed terminals are collected so that
            // AutoConnectIfNeededAsync can use them once the server has answered.
            var hosts = TerminalesVpn.Select(t => t.HostVpn)
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h!)
                .ToList();
            await GalneRen.Infraestructura.Vpn.IsVpnService.Instance.AutoConnectIfNeededAsync(IpServidor, hosts);

            IndicadorEstadoConexion = EstadoIndicador.Correcto;
            TextoEstadoEvento = "Conexión OK";
            ColorEstadoEvento = CorrectoBrush;
            AgregarMensaje("Conexión con el servidor exitosa.", "Conexión", TipoMensajeInfoBar.Success);
        }
        else
        {
            IndicadorEstadoConexion = EstadoIndicador.Fallido;
            TextoEstadoEvento = "Sin conexión";
            ColorEstadoEvento = CriticoBrush;
            AgregarMensaje($"No fue posible conectar con el servidor. {estado.Mensaje}", "Conexión", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task ProbarConexionFirebirdAsync()
    {
        // The path is passed through ConfiguracionBdLocal.AsegurarAlias and written back before
        // the test.
        RutaBaseDatos = ConfiguracionBdLocal.AsegurarAlias(RutaBaseDatos);

        // The password is read from the PasswordBox control; if _etaContrasena is not a
        // PasswordBox, an empty password is used.
        var contrasena = _etaContrasena is System.Windows.Controls.PasswordBox pb ? pb.Password : "";

        // The application folder comes from the process path, or from the executing assembly's
        // location when that is null. It is "" if neither yields a folder.
        var directorioApp = System.IO.Path.GetDirectoryName(System.Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
        
        var (exito, mensaje) = await GalneRen.Nucleo.Evento.Servicio.Operacion.ProbarConexionFirebirdAsync(
            Configuracion.Ruta,
            directorioApp,
            configBool: false,
            contrasena: contrasena);

        var fullMsg = $"[PROBAR FIREBIRD] | Host={FirebirdConsola.SecretosVisiblesExito(Configuracion.Host, contrasena)} | Resultado={(exito ? "OK" : "FAIL")} | {mensaje}";
        // Before the log line is written, it goes through FirebirdConsola sanitizing with the
        // password, and on failure also with the database path.
        EscribirLogSeguro(exito ? FirebirdConsola.SanitizarMensajeVisible(fullMsg, contrasena) : FirebirdConsola.SanitizarExcepcion(fullMsg, contrasena, RutaBaseDatos));

        // Success ends silently; only a failure shows the dialog.
        if (exito) return;

        if (MessageBox.Show(
            $"{mensaje}\n\nEste error indica que Firebird no está disponible o que el firewall esté bloqueando el puerto.\n¿Desea ir a Solución de Problemas para indicaciones exactas?",
            "Conexión Firebird fallida",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Answering Yes opens the system troubleshooting tool at the "firebird-sin-conexion"
            // entry through OsSolucion.
            OsSolucion().AbrirEntrada("firebird-sin-conexion");
        }
    }

    // =======================================================================
    //  VPN
    // =======================================================================

    [RelayCommand]
    private async Task EnlazarSucursalVpnAsync()
    {
        var cajaEquipo = Caja.Caja.Instance;
        // Principal cash registers and servers are refused; every other station continues.
        if (cajaEquipo.EsCajaPrincipal() || cajaEquipo.EsServidor())
        {
            AgregarMensaje("Esta función solo para terminales sucursal o cajas secundarias.", "Enlace de Sucursal", TipoMensajeInfoBar.Warning);
            return;
        }

        AgregarMensaje("Iniciando fusión de credenciales VPN...", "Enlace de Sucursal", TipoMensajeInfoBar.Info);

        var vpn = GalneRen.Infraestructura.Vpn.IsVpnService.Instance;
        // The returned tuple's exito flag picks the message, and its mensaje text is shown on
        // failure.
        var resultado = await vpn.InstalarYConfigurarDesdeCloudAsync();

        if (resultado.exito)
        {
            AgregarMensaje("Fusión de VPN completada con éxito. La conexión se está estableciendo.", "Enlace de Sucursal", TipoMensajeInfoBar.Success);
        }
        else
        {
            AgregarMensaje($"Ocurrió un error al fusionar la VPN: {resultado.mensaje}", "Enlace de Sucursal", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task CambiarCuentaNubeAsync()
    {
        // The restart happens only when the registration was removed.
        var eliminado = await _eliminarRegistroNube.EjecutarAsync();
        // If the registration was not removed, nothing restarts and the user is told to retry.
        if (!eliminado)
        {
            AgregarMensaje("No se pudo limpiar el registro de esta caja. Revisa tu conexión y vuelve a intentar.",
                "Caja desvinculada", TipoMensajeInfoBar.Error);
            return;
        }

        System.Windows.MessageBox.Show(
            "Se ha limpiado el registro de esta caja. Se reiniciará la interfaz a modo individual (SoloCaja).\n" +
            "Para volver a enlazar con otra cuenta, inicia sesión con su llave y selecciona o crea su red.",
            "Caja desvinculada", MessageBoxButton.OK, MessageBoxImage.Information);

        // Shutdown is requested on the dispatcher thread, then a new instance is started from
        // Environment.ProcessPath, in that order, right after the dialog closes.
        Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        System.Diagnostics.Process.Start(Environment.ProcessPath!);
    }

    [RelayCommand]
    private async Task DetenerEnlaceVpnAsync()
    {
        var vpn = GalneRen.Infraestructura.Vpn.IsVpnService.Instance;
        var (exito, mensaje) = await vpn.DisconnectAsync();

        if (exito)
        {
            AgregarMensaje("Enlace VPN detenido correctamente.", "Enlace VPN", TipoMensajeInfoBar.Success);
            // The status refresh is not awaited: the success message appears at once, and
            // ActualizarEstadoVpnAsync updates the view when it finishes.
            _ = ActualizarEstadoVpnAsync();
        }
        else
        {
            AgregarMensaje($"Error al detener VPN: {mensaje}", "Enlace VPN", TipoMensajeInfoBar.Error);
        }
    }

    /// <summary>
    /// Both VPN tools are single-call use cases, and this class keeps no state for them.
    /// </summary>
    [RelayCommand] private void AbrirGestionWireGuard() => _gestionarWireGuard.Ejecutar();

    [RelayCommand] private void AbrirEquiposYCodigosVpn() => _abrirEquiposYCodigosVpn.Ejecutar();

    [RelayCommand]
    private async Task VincularCajaPorCodigoAsync()
    {
        // The code is trimmed and upper-cased, so " ab12 " is sent as "AB12"; a null code becomes
        // "" and is refused.
        var codigoVinculacion = (CodigoVpnEsperado ?? "").Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(codigoVinculacion))
        {
            AgregarMensaje("Ingresa un código de vinculación válido.", "Vinculación de caja", TipoMensajeInfoBar.Warning);
            return;
        }

        AgregarMensaje("Vinculando caja de forma segura...", "Vinculación de caja", TipoMensajeInfoBar.Info);

        var vpn = GalneRen.Infraestructura.Vpn.IsVpnService.Instance;
        // Unlike EnlazarSucursalVpnAsync, this passes the code to
        // InstalarYConfigurarDesdeCloudAsync and has no station-role check.
        var (exitoVpn, msgVpn) = await vpn.InstalarYConfigurarDesdeCloudAsync(codigoVinculacion);

        if (exitoVpn)
        {
            AgregarMensaje("Vinculación de caja completada exitosamente. La conexión VPN se ha activado.",
                "Vinculación de caja", TipoMensajeInfoBar.Success);
        }
        else
        {
            AgregarMensaje($"Error al vincular caja: {msgVpn}", "Vinculación de caja", TipoMensajeInfoBar.Error);
        }
    }

    // =======================================================================
    //  Nube
    // =======================================================================

    [RelayCommand]
    private async Task GuardarTokenNubeAsync()
    {
        // The token is passed as typed, with no trimming or prefix check, and success is reported
        // whenever the call returns without throwing.
        await _configurarServidorHibrido.ConectarConApiKeyAsync(TokenSincronizacion);

        AgregarMensaje("API Key de la nube guardada y motor híbrido actualizado.",
            "API Key de la nube", TipoMensajeInfoBar.Success);
    }

    [RelayCommand]
    private async Task DiagnosticarEnlaceMatrizAsync()
    {
        // _sincronizacionNubeHabilitada is a delegate called at this point, so the check reads the
        // current state rather than a cached flag.
        if (!_sincronizacionNubeHabilitada())
        {
            AgregarMensaje(
                "Activa primero la sincronización con la nube y ejecuta el enlace (registrar o vincular) antes del diagnóstico.",
                "API Key de la nube",
                TipoMensajeInfoBar.Warning);
            return;
        }

        // The boolean from VerificarEnlaceNubeAsync only chooses between the success message and
        // the warning.
        var ok = await VerificarEnlaceNubeAsync();

        if (ok)
        {
            AgregarMensaje(
                "Matriz verificada con cifrado activo. La caja ya recibe actualizaciones de los archivos de la nube cuando los hay.",
                "API Key de la nube",
                TipoMensajeInfoBar.Success);
        }
        else
        {
            AgregarMensaje(
                "No hay enlace seguro con la Matriz. Revisa que la caja esté vinculada y que la Matriz cuente con su Token asignado.",
                "API Key de la nube",
                TipoMensajeInfoBar.Warning);
        }
    }

    /// <summary>
    /// Looks for cloud accounts for the typed key, first through the web backend and, when that
    /// does not respond, through LAN discovery. A busy flag and a minimum 1.2 s display frame the
    /// whole search.
    /// </summary>
    [RelayCommand]
    private async Task BuscarServidorHibridoAsync()
    {
        // The busy flag makes a second click during a search return immediately. It is cleared in
        // finally, so it resets even after an exception.
        if (BuscandoServidorHibrido) return;

        BuscandoServidorHibrido = true;
        AgregarMensaje("Buscando cuentas disponibles...", "API Key de la nube", TipoMensajeInfoBar.Info);

        try
        {
            // Mínimo visual de 1.2 s para que el usuario perciba que la búsqueda ocurrió,
            // aunque la respuesta de red haya sido inmediata.
            var minimoVisual = Task.Delay(1200);
            var token = TokenSincronizacion?.Trim();
            // A key counts as valid only if it starts with "mpos_live_" or "mpos_anon_",
            // case-sensitively, so "MPOS_LIVE_x" is not valid. This gates only the account lookup
            // on the backend path; the LAN path uses the token either way.
            var tokenValido = !string.IsNullOrWhiteSpace(token)
                              && (token.StartsWith("mpos_live_", StringComparison.Ordinal)
                                  || token.StartsWith("mpos_anon_", StringComparison.Ordinal));

            // Paso 1: validar conectividad con el backend web antes de llamar
            // a endpoints autenticados.
            var backendDisponible = await EstaBackendTemporalDisponibleAsync();

            if (!backendDisponible)
            {
                // Paso 2 (fallback offline): backend web no respondió; intentar descubrimiento
                // local en red LAN.
                AgregarMensaje("Backend web no disponible. Buscando en red LAN...", "API Key de la nube", TipoMensajeInfoBar.Info);
                // Discovery returns the base address that is used both to test availability and to
                // query accounts on the LAN.
                var baseDiscovery = await _configurarServidorHibrido.InicializarAsync();
                var localDisponible = await GalneRen.Sincronizacion.Cliente.ServicioSincronizacionNubeSeguroCliente.EstaDisponibleAsync(baseDiscovery);

                // The minimum delay is awaited before the result message on every path, so even an
                // instant answer keeps the busy state for 1.2 s.
                await minimoVisual;
                if (!localDisponible)
                {
                    AgregarMensaje(
                        "No se encontraron cuentas. Valida tu llave solo cuando tengas internet disponible.",
                        "API Key de la nube",
                        TipoMensajeInfoBar.Warning);
                    return;
                }

                // Servidor local encontrado; intentar obtener cuentas (puede ser nulo si es Token global)
                var cuentasInternas = await _configurarServidorHibrido.ObtenerCuentasPorApiKeyAsync(token, baseDiscovery);
                // A null list and an empty list both mean the key reached the engine but has no
                // accounts there.
                if (cuentasInternas == null || cuentasInternas.Count == 0)
                {
                    AgregarMensaje("La API Key ya es válida, pero no hay cuentas o redes para este token en el motor actual. Revisa en la pantalla de Nube o selecciona 'Activación Única' al registrar la caja.", "API Key de la nube", TipoMensajeInfoBar.Info);
                    return;
                }

                AgregarMensaje($"Se encontró el motor y {cuentasInternas.Count} cuenta(s). API Key válida. Radio LAN: {baseDiscovery}",
                    "API Key de la nube", TipoMensajeInfoBar.Success);
                return;
            }

            // Backend web disponible: intentar obtener cuentas (puede ser nulo si key válida pero sin cuentas asignadas)
            List<EstacionCaja>? cuentas = null;
            // With a key that fails the prefix check, no lookup happens and cuentas stays null;
            // the message after the delay is the same either way.
            if (tokenValido)
            {
                cuentas = await _configurarServidorHibrido.ObtenerCuentasPorApiKeyAsync(token!);
            }

            await minimoVisual;
            AgregarMensaje("Conexión OK. API Key válida. (Aún no tienes cuentas asignadas).", "API Key de la nube", TipoMensajeInfoBar.Success);
        }
        finally
        {
            BuscandoServidorHibrido = false;
        }
    }

    // =======================================================================
    //  Respaldo y restauración
    // =======================================================================

    [RelayCommand]
    private async Task CrearRespaldoAsync()
    {
        // The returned path is shown, and the history is reloaded so the new file appears.
        var ruta = await _crearRespaldo.EjecutarAsync();
        AgregarMensaje($"Respaldo creado en: {ruta}", "Respaldo y restauración", TipoMensajeInfoBar.Success);
        await CargarHistorialRespaldosAsync();
        return;
    }

    [RelayCommand]
    private async Task RestaurarRespaldoAsync()
    {
        // The history is reloaded before the restore window opens.
        await CargarHistorialRespaldosAsync();

        await GalneRen.Interfaz.Ventanas.Configuracion.Restaurar.VentanaRestaurar.ShowDialogWithCaptureAsync();
        AgregarMensaje("Proceso de restauración iniciado.", "Respaldo y restauración", TipoMensajeInfoBar.Info);
    }

    [RelayCommand]
    private async Task RestaurarDesdeHistorialAsync(GalneRen.Nucleo.Dominio.DTOs.DtoArchivoRespaldo? registro)
    {
        if (registro is null)
        {
            AgregarMensaje("Selecciona un respaldo válido del historial para restaurar.",
                "Respaldo y restauración", TipoMensajeInfoBar.Warning);
            return;
        }

        // An entry whose file no longer exists, or that has no path, is refused, and the history
        // is reloaded afterwards.
        if (!registro.Existe || string.IsNullOrWhiteSpace(registro.RutaCompleta))
        {
            AgregarMensaje($"El archivo '{registro.NombreArchivo}' ya no existe en disco. No se puede restaurar.",
                "Respaldo y restauración", TipoMensajeInfoBar.Error);
            await CargarHistorialRespaldosAsync();
            return;
        }

        var confirmacion = System.Windows.MessageBox.Show(
            $"Restaurar una base de datos reemplaza la actual.\n\nArchivo: {registro.NombreArchivo}\n" +
            $"Tamaño: {registro.TamanoTexto}\nAntigüedad: {registro.AntiguedadTexto}\n\n¿Desea continuar?",
            "Confirmar restauración",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Only Yes continues to the restore window.
        if (confirmacion != System.Windows.MessageBoxResult.Yes) return;

        await GalneRen.Interfaz.Ventanas.Configuracion.Restaurar.VentanaRestaurar.ShowDialogWithCaptureAsync(registro.RutaCompleta);
        AgregarMensaje($"Proceso de restauración iniciado con '{registro.NombreArchivo}'.",
            "Respaldo y restauración", TipoMensajeInfoBar.Info);
    }

    [RelayCommand]
    private void AbrirCarpetaRespaldos()
    {
        // The backup folder sits next to the executable. Unlike the advertising folder it is not
        // created here, so a missing folder only produces a warning.
        var carpeta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Respaldos");

        if (Directory.Exists(carpeta))
        {
            Process.Start("explorer.exe", carpeta);
            AgregarMensaje("Se abrió la carpeta de respaldos.", "Respaldo y restauración", TipoMensajeInfoBar.Info);
            return;
        }

        AgregarMensaje("Todavía no existe una carpeta de respaldos.", "Respaldo y restauración", TipoMensajeInfoBar.Warning);
    }

    [RelayCommand]
    private void ReiniciarAplicacion()
    {
        // ProcessPath can be null; in that case the restart is refused with a message.
        var rutaExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(rutaExe))
        {
            AgregarMensaje("No se pudo localizar el ejecutable para reiniciar.", "Respaldo y restauración", TipoMensajeInfoBar.Error);
            return;
        }

        try
        {
            var inicio = new ProcessStartInfo
            {
                FileName = rutaExe,
                UseShellExecute = false
            };

            // The new instance starts before the current one shuts down. If Start throws, the
            // catch reports it and this instance keeps running.
            Process.Start(inicio);

            // Shutdown goes through the dispatcher so that it runs on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Application.Current.Shutdown();
            });
        }
        catch (Exception ex)
        {
            AgregarMensaje($"No se pudo reiniciar la aplicación: {ex.Message}", "Respaldo y restauración", TipoMensajeInfoBar.Error);
        }
    }

    // =======================================================================
    //  Registro de cuenta y red
    // =======================================================================

    [RelayCommand]
    private async Task RegistrarCuentaNubeAsync()
    {
        try
        {
            // The form fields are trimmed and nulls become "", except the password, which is
            // passed untrimmed.
            var modelo = new GalneRen.Sincronizacion.Modelos.SolicitudRegistroNube
            {
                ApiKey = RegistroLlaveApi?.Trim() ?? "",
                Email = RegistroCorreoAdmin?.Trim() ?? "",
                Password = RegistroContrasena ?? "",
                NombreRed = RegistroNombreRed?.Trim() ?? "",
                CodigoRed = RegistroCodigoRed?.Trim() ?? ""
            };

            // The validator's first error is shown as is, and nothing is sent while validation
            // fails.
            var validacion = new GalneRen.Nucleo.Funciones.ModosActivacion.SolicitudRegistroNubeValidator().Validar(modelo);
            if (!validacion.EsValido)
            {
                AgregarMensaje(validacion.PrimerError!, "Registro de cuenta en la nube", TipoMensajeInfoBar.Error);
                return;
            }

            AgregarMensaje("Conectando con el motor de la nube...", "Registro de cuenta en la nube", TipoMensajeInfoBar.Info);

            // Registrar la cuenta a través del orquestador del motor híbrido
            var respuesta = await _configurarServidorHibrido.RegistrarCuentaSaaSAsync(modelo);

            // A null response and a failed response both go to the else branch below.
            if (respuesta != null && respuesta.Exito)
            {
                // Guardar la base derivada del Endpoint que devolvió el servidor; NUNCA usar
                // UrlMotorHibridoSincronizacion en su lugar, porque arrastra el path completo
                // (/api/sincronizacion) y provoca URLs dobladas (/api/sincronizacion/api/sincronizacion/...).
                var endpoint = string.IsNullOrWhiteSpace(respuesta.EndpointBase)
                    ? respuesta.UrlServidor
                    : respuesta.EndpointBase;

                // When neither EndpointBase nor UrlServidor is set, a successful response is
                // silent: nothing is stored, no token is applied and no message appears.
                if (!string.IsNullOrWhiteSpace(endpoint))
                {
                    // The endpoint is committed in its own transaction before any property
                    // changes, so the stored URL is already in place when the clients are
                    // reconfigured below.
                    using var tx = _control.BeginTransaction();
                    _control.Put(CfgKeys.UrlServidor, endpoint, tx);
                    tx.Commit();

                    // The token, both flags and the URL are set on the screen, and
                    // SincronizacionNubeHabilitada is then notified explicitly.
                    TokenSincronizacion = respuesta.Descriptor.Token;
                    SincronizacionNubeHabilitada = true;
                    UsaMotorHibrido = true;
                    UrlMotorHibridoSincronizacion = endpoint;
                    OnPropertyChanged(nameof(SincronizacionNubeHabilitada));
                    
                    // The secure sync client and the hybrid server are both pointed at the same
                    // endpoint.
                    GalneRen.Sincronizacion.Cliente.ServicioSincronizacionNubeSeguroCliente.Reconfigurar(endpoint);
                    _configurarServidorHibrido.Reconfigurar(endpoint);

                    AgregarMensaje($"Cuenta registrada exitosamente. Bienvenido: {RegistroCorreoAdmin}.",
                        "Registro de cuenta en la nube", TipoMensajeInfoBar.Success);

                    // Limpiar campos sensibles
                    RegistroLlaveApi = "";
                    RegistroCorreoAdmin = "";
                    RegistroContrasena = "";

                    // Ofrecer abrir el portal web de administración en navegador predeterminado
                    var adminDashboardUrl = "https://portal.example/app/admin";
                    // Only Yes opens the portal. If nothing can open the address, the empty catch
                    // drops the error.
                    if (MessageBox.Show(
                        "Cuenta creada exitosamente. Te llevaremos al portal web para que puedas gestionar sucursales, usuarios y reportes en la nube.\n¿Deseas abrirlo ahora?",
                        "Registro Exitoso",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = adminDashboardUrl,
                                UseShellExecute = true
                            });
                        }
                        catch { /* Ignorar fallo si no tiene navegador predeterminado */ }
                    }
                }
            }
            else
            {
                // SIN_CONEXION is shown as a warning. Every other failure shows the server's error
                // text, or a fixed text when none comes back.
                if (respuesta?.ErrorCodigo == "SIN_CONEXION")
                {
                    AgregarMensaje("No hay conexión a internet o el servidor no respondió. Revisa tu red y vuelve a intentar.", "Registro de cuenta en la nube", TipoMensajeInfoBar.Warning);
                }
                else
                {
                    AgregarMensaje(respuesta?.Error ?? "Error desconocido al registrar en la Matriz.", "Registro de cuenta en la nube", TipoMensajeInfoBar.Error);
                }
            }
        }
        catch (Exception ex)
        {
            AgregarMensaje($"Excepción al registrar en la nube: {ex.Message}", "Registro de cuenta en la nube", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task VincularCuentaNubeAsync()
    {
        try
        {
            // Uses the same request shape as registration, without an API key. Only Email and
            // Password reach IniciarSesionSaaSAsync, but NombreRed and CodigoRed are still
            // validated.
            var modelo = new GalneRen.Sincronizacion.Modelos.SolicitudRegistroNube
            {
                Email = RegistroCorreoAdmin?.Trim() ?? "",
                Password = RegistroContrasena ?? "",
                NombreRed = RegistroNombreRed?.Trim() ?? "",
                CodigoRed = RegistroCodigoRed?.Trim() ?? ""
            };

            var validacion = new GalneRen.Nucleo.Funciones.ModosActivacion.SolicitudRegistroNubeValidator().Validar(modelo);
            if (!validacion.EsValido)
            {
                AgregarMensaje(validacion.PrimerError!, "Vincular cuenta existente", TipoMensajeInfoBar.Error);
                return;
            }

            AgregarMensaje("Validando credenciales...", "Vincular cuenta existente", TipoMensajeInfoBar.Info);

            var respuesta = await _configurarServidorHibrido.IniciarSesionSaaSAsync(modelo.Email, modelo.Password);

            // From here the flow mirrors RegistrarCuentaNubeAsync, with the same endpoint choice,
            // transaction, property updates and reconfiguration. Only the password is cleared
            // afterwards.
            if (respuesta != null && respuesta.Exito)
            {
                // Guardar la base derivada del Endpoint que devolvió el servidor (ver bloque
                // de registro): evita URLs dobladas (/api/sincronizacion/api/sincronizacion/...).
                var endpoint = string.IsNullOrWhiteSpace(respuesta.EndpointBase)
                    ? respuesta.UrlServidor
                    : respuesta.EndpointBase;

                if (!string.IsNullOrWhiteSpace(endpoint))
                {
                    using var tx = _control.BeginTransaction();
                    _control.Put(CfgKeys.UrlServidor, endpoint, tx);
                    tx.Commit();

                    TokenSincronizacion = respuesta.Descriptor.Token;
                    SincronizacionNubeHabilitada = true;
                    UsaMotorHibrido = true;
                    UrlMotorHibridoSincronizacion = endpoint;
                    OnPropertyChanged(nameof(SincronizacionNubeHabilitada));
                    
                    GalneRen.Sincronizacion.Cliente.ServicioSincronizacionNubeSeguroCliente.Reconfigurar(endpoint);
                    _configurarServidorHibrido.Reconfigurar(endpoint);

                    AgregarMensaje($"Sesión iniciada y red sincronizada exitosamente. Llave API: {respuesta.Descriptor.Token}",
                        "Vincular cuenta existente", TipoMensajeInfoBar.Success);

                    // Limpiar password sensible
                    RegistroContrasena = "";
                }
            }
            else
            {
                if (respuesta?.ErrorCodigo == "SIN_CONEXION")
                {
                    AgregarMensaje("No hay conexión a internet o el servidor no respondió. Revisa tu red y vuelve a intentar.", "Vincular cuenta existente", TipoMensajeInfoBar.Warning);
                }
                else
                {
                    AgregarMensaje(respuesta?.Error ?? "Error desconocido al iniciar sesión.", "Vincular cuenta existente", TipoMensajeInfoBar.Error);
                }
            }
        }
        catch (Exception ex)
        {
            AgregarMensaje($"Excepción al vincular cuenta: {ex.Message}", "Vincular cuenta existente", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task DesvincularCuentaNubeAsync()
    {
        // Any answer but Yes leaves the link untouched.
        if (MessageBox.Show(
            "Se desvinculará la caja de tu cuenta actual en la nube. Tus catálogos locales y ventas se conservarán intactos pero dejarán de sincronizarse. ¿Deseas continuar?",
            "Desvincular cuenta en la nube",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var resultado = await _desvincularCuentaNube.EjecutarAsync();
            if (resultado.Exito)
            {
                // The screen's cloud state is reset only when the use case reports Exito; a
                // failure shows its message as a warning and changes nothing here.
                SincronizacionNubeHabilitada = false;
                UsaMotorHibrido = false;
                TokenSincronizacion = "";
                UrlMotorHibridoSincronizacion = "";
                OnPropertyChanged(nameof(SincronizacionNubeHabilitada));
                AgregarMensaje(
                    resultado.Mensaje + " La caja regresa al modo independiente y conserva sus datos locales. La matriz mantiene el respaldo en su historial para una posterior compactación.",
                    "Desvincular cuenta en la nube",
                    TipoMensajeInfoBar.Success);
            }
            else
            {
                AgregarMensaje(resultado.Mensaje, "Desvincular cuenta en la nube", TipoMensajeInfoBar.Warning);
            }
        }
        catch (Exception ex)
        {
            AgregarMensaje($"Excepción al desvincular cuenta: {ex.Message}", "Desvincular cuenta en la nube", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task SubirCatalogoNubeAsync()
    {
        // SubirCatalogoNubeAsync, SincronizarAhoraAsync and BajarCambiosNubeAsync all run
        // EjecutarSincronizacionAsync and differ only in the message and its title.
        AgregarMensaje("Iniciando sincronización manual...", "Subir catálogo a la nube", TipoMensajeInfoBar.Info);
        await EjecutarSincronizacionAsync();
    }

    // =======================================================================
    //  Motor y E/S
    // =======================================================================

    [RelayCommand]
    private async Task ProbarConexionAsync()
    {
        // Delegates to ProbarConexionMotorHibridoCommand.
        await ProbarConexionMotorHibridoCommand();
    }

    [RelayCommand]
    private async Task SincronizarAhoraAsync()
    {
        AgregarMensaje("Iniciando sincronización manual...", "Motor y E/S", TipoMensajeInfoBar.Info);
        await EjecutarSincronizacionAsync();
    }

    // ===== From ModeloVistaConfiguracion.Estado.cs =====
        private void ProgramarAutoGuardadoPreferencia(string clavePreferencia, string valor, string mensajeToast)
        {
            // Changes made while _cargandoConfiguracion is true are not saved, so loading values
            // into the screen does not write them back.
            if (_cargandoConfiguracion)
            {
                return;
            }

            // Debounce: each call cancels the pending save and starts a new 500 ms wait. One token
            // source serves every key, so changing key A and then key B within 500 ms saves only
            // B.
            _ctsAutoGuardadoPreferencia?.Cancel();
            _ctsAutoGuardadoPreferencia = new CancellationTokenSource();
            var token = _ctsAutoGuardadoPreferencia.Token;

            // The wait runs on the thread pool, and the save itself is dispatched through
            // _dispatcher, so the repository call and the toast run there.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Cancellation during the delay raises TaskCanceledException, which the first
                    // catch swallows.
                    await Task.Delay(500, token);
                    
                    await _dispatcher.InvokeAsync(async () =>
                    {
                        Debug.WriteLine($"--- [AUTOGUARDADO] Guardando preferencia {clavePreferencia}={valor} ---");
                        var respuesta = await _repositorioPreferencias.GuardarPreferenciaAsync(null, clavePreferencia, valor);
                        // A failed response is only written to the debug output; no toast or
                        // message is shown.
                        if (respuesta.EsExitoso)
                        {
                            Debug.WriteLine($"--- [AUTOGUARDADO] Preferencia {clavePreferencia} guardada con éxito ---");
                            await MostrarToastAsync(mensajeToast, "Preferencia guardada");
                        }
                        else
                        {
                            Debug.WriteLine($"--- [AUTOGUARDADO] Falló al guardar preferencia {clavePreferencia}: {respuesta.Error?.Detalle ?? respuesta.Error?.Mensaje} ---");
                        }
                    });
                }
                catch (TaskCanceledException)
                {
                    // Ignorar si se canceló por el debounce
                }
                catch (Exception ex)
                {
                    // Any other exception is also only written to the debug output.
                    Debug.WriteLine($"--- [AUTOGUARDADO] Falló al guardar preferencia {clavePreferencia}: {ex.Message} ---");
                }
            }, token);
        }

    // ===== From ModeloVistaConfiguracion.Comandos.cs =====
    [RelayCommand]
    private async Task BajarCambiosNubeAsync()
    {
        // Runs the same sync as the other sync commands; only the message differs.
        AgregarMensaje("Iniciando descarga de cambios...", "Bajar cambios de la nube", TipoMensajeInfoBar.Info);
        await EjecutarSincronizacionAsync();
    }
}
