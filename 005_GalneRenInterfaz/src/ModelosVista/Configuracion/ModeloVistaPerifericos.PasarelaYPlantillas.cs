/*
 * Handles the Mercado Pago gateway part of the peripherals settings view and the ticket template
 * editor with its live preview. Saving a manual access token goes through the gateway service. It
 * then clears any linked terminal and re-detects devices through the adapter that the terminal
 * factory returns for TerminalProveedor. Testing the connection or detecting terminals can also
 * quietly store a token when none was saved before. The shared field _tokenMercadoPagoOriginal
 * holds the last saved token, and the template commands edit EncabezadoTicket and PieTicket, which
 * ActualizarPreview resolves with sample values for the selected comprobante type.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Contratos;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaPerifericos : ModeloVistaBase, IActivableVista
{
    [RelayCommand]
    public async Task GuardarCredencialPasarelaAsync()
    {
        // Without a gateway service or a business id in the session, the command returns without
        // showing any message.
        if (_servicioPasarelas is null || string.IsNullOrWhiteSpace(_sesion.NegocioId))
            return;

        // A blank token is rejected rather than treated as a disconnect, because disconnecting has
        // its own button.
        if (string.IsNullOrWhiteSpace(TokenMercadoPago))
        {
            MostrarNotificacion("[AVISO] Escribe o pega tu Access Token de Mercado Pago. Si deseas desconectar la cuenta, usa el botón Desconectar.", true);
            return;
        }

        // With nothing pending, only a success notice is shown and the service is not called.
        if (!TieneCambiosTokenPendientes)
        {
            MostrarNotificacion("[OK] El Access Token ya se encuentra guardado y actualizado.", false);
            return;
        }

        // Confirmation is asked only when a token was saved before, because replacing it unlinks
        // the current terminal. A first save goes straight on.
        if (!string.IsNullOrWhiteSpace(_tokenMercadoPagoOriginal))
        {
            var confirmar = ConfirmarAccion(
                titulo: "Reemplazar Credenciales de Mercado Pago",
                mensaje: "Actualmente tu caja ya tiene una cuenta vinculada.\n\n¿Estás seguro de que deseas reemplazar las credenciales actuales con este nuevo Access Token manual?\n\nAl cambiar de cuenta, la terminal física asignada actualmente se desvinculará para que puedas seleccionar los dispositivos de la nueva cuenta.",
                esDestructivo: false,
                textoConfirmar: "Reemplazar y Guardar",
                textoCancelar: "Conservar Actual",
                icono: SymbolRegular.Warning48
            );

            if (!confirmar)
                return;
        }

        try
        {
            // APAGAR MODO INTEGRADO EN LA TERMINAL ANTERIOR AL RE-AFILIAR POR MANUAL
            string? deviceAnterior = TerminalDeviceId;
            // The old terminal is switched to STANDALONE using the previously saved token, not the
            // new one, because that device belongs to the old account. Any failure here is
            // swallowed, so the new token is still saved.
            if (!string.IsNullOrWhiteSpace(deviceAnterior) && !string.IsNullOrWhiteSpace(_tokenMercadoPagoOriginal))
            {
                try
                {
                    var adaptador = _fabricaTerminal?.ObtenerAdaptador(TerminalProveedor);
                    if (adaptador is not null)
                    {
                        await adaptador.CambiarModoOperacionAsync(_tokenMercadoPagoOriginal.Trim(), deviceAnterior, "STANDALONE", ModoSandbox);
                    }
                }
                catch { /* fallback silencioso */ }
            }

            // DESVINCULAR TERMINAL RETENIDA
            TerminalDeviceId = string.Empty;
            TerminalNombre = string.Empty;
            TerminalSeleccionada = null;
            TerminalesDetectadas.Clear();
            // Called after the link fields, selection and detected list are emptied, so the view
            // no longer offers the old account's devices.
            NotificarCambiosVinculacion();

            // The gateway id is created once, as 32 hex digits without hyphens, and reused, so
            // every later save from this view sends the same PasarelaId.
            if (_pasarelaId is null)
                _pasarelaId = Guid.NewGuid().ToString("N");

            string negocioId = string.IsNullOrWhiteSpace(_sesion.NegocioId)
                ? GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar().NegocioId ?? string.Empty
                : _sesion.NegocioId;

            // The token is trimmed before it is sent. The account name falls back to 'Manual' when
            // the session has no branch name; for example, branch 'Centro' gives 'Mercado Pago
            // (Centro)'.
            var dto = new DtoConfiguracionPasarela
            {
                PasarelaId = _pasarelaId,
                NegocioId = negocioId,
                SucursalId = _sesion.SucursalId,
                Proveedor = TerminalProveedor,
                AccessToken = TokenMercadoPago.Trim(),
                ModoPruebas = ModoSandbox,
                NombreCuenta = $"Mercado Pago ({_sesion.SucursalNombre ?? "Manual"})",
                Activo = true
            };

            var resultado = await _servicioPasarelas.GuardarConfiguracionAsync(dto);
            // On success the trimmed token becomes the saved baseline and the account is marked as
            // not OAuth. Options are then auto-saved and the dependent display properties
            // re-notified before the terminal search starts.
            if (resultado.IsExito)
            {
                _tokenMercadoPagoOriginal = TokenMercadoPago.Trim();
                EsCuentaOAuth = false;
                await AutoGuardarOpcionesAsync("Access Token manual de Mercado Pago guardado.");
                OnPropertyChanged(nameof(TieneCambiosTokenPendientes));
                OnPropertyChanged(nameof(TieneCuentaMercadoPagoConectada));
                OnPropertyChanged(nameof(EstadoCuentaOAuthTexto));
                OnPropertyChanged(nameof(SubtituloCuentaOAuthTexto));
                OnPropertyChanged(nameof(EsCuentaOAuth));
                OnPropertyChanged(nameof(TipoVinculacionCuentaTexto));
                MostrarNotificacion("[OK] Credenciales manuales de Mercado Pago guardadas con éxito.", false);
                
                // Detectar terminales físicas automáticamente
                await DetectarTerminalesAsync();
            }
            else
            {
                // On failure _tokenMercadoPagoOriginal stays unchanged, but the terminal link
                // cleared above stays cleared.
                MostrarNotificacion(resultado.Mensaje, true);
            }
        }
        catch (Exception ex)
        {
            MostrarNotificacion($"[ERROR] Error al guardar: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Stores the current token quietly, with no prompt, no terminal unlinking and no notification.
    /// It is used after a successful connection test or device listing when no token had been
    /// saved. Unlike the command, it can take the business id from the local connection
    /// configuration and uses 'General' as the branch label fallback.
    /// </summary>
    private async Task GuardarConfiguracionTokenValidoAsync()
    {
        try
        {
            string negocioId = string.IsNullOrWhiteSpace(_sesion.NegocioId)
                ? GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar().NegocioId ?? string.Empty
                : _sesion.NegocioId;

            // Returns silently when there is no service, no business id or no token to save.
            if (_servicioPasarelas is null || string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(TokenMercadoPago))
                return;

            if (_pasarelaId is null)
                _pasarelaId = Guid.NewGuid().ToString("N");

            var dto = new DtoConfiguracionPasarela
            {
                PasarelaId = _pasarelaId,
                NegocioId = negocioId,
                SucursalId = _sesion.SucursalId,
                Proveedor = TerminalProveedor,
                AccessToken = TokenMercadoPago.Trim(),
                ModoPruebas = ModoSandbox,
                NombreCuenta = $"Mercado Pago ({_sesion.SucursalNombre ?? "General"})",
                Activo = true
            };

            var resultado = await _servicioPasarelas.GuardarConfiguracionAsync(dto);
            // Only the saved baseline and its pending-change notification are updated. Failure
            // results and exceptions are ignored, so the calling test or detection flow carries
            // on.
            if (resultado.IsExito)
            {
                _tokenMercadoPagoOriginal = TokenMercadoPago.Trim();
                OnPropertyChanged(nameof(TieneCambiosTokenPendientes));
            }
        }
        catch
        {
            // Guardado silencioso autónomo por diseño
        }
    }

    [RelayCommand]
    public async Task ProbarConexionPasarelaAsync()
    {
        // A missing token produces both a notification and a modal here, whereas detection shows
        // modals only when asked to.
        if (string.IsNullOrWhiteSpace(TokenMercadoPago))
        {
            MostrarNotificacion("Ingresa el Access Token primero.", true);
            ModalConfirmacionGalneRen.MostrarAviso(
                "Access Token Requerido",
                "Ingresa tu Access Token de Mercado Pago en el campo correspondiente antes de probar la conexión.",
                esDestructivo: false);
            return;
        }

        // The adapter is resolved for the current provider on each call. When the factory is null
        // or returns nothing, the test stops with an error modal.
        var adaptador = _fabricaTerminal?.ObtenerAdaptador(TerminalProveedor);
        if (adaptador is null)
        {
            MostrarNotificacion("Adaptador de terminal no disponible.", true);
            ModalConfirmacionGalneRen.MostrarAviso(
                "Proveedor No Disponible",
                "El adaptador de terminal de pago no se encuentra disponible.",
                esDestructivo: true);
            return;
        }

        // The busy flag covers the whole call, including the follow-up save and detection, and
        // finally resets it even after an exception.
        EstaProbandoConexion = true;
        try
        {
            var res = await adaptador.ProbarConexionAsync(TokenMercadoPago.Trim(), ModoSandbox);
            if (res.IsExito)
            {
                MostrarNotificacion("[OK] Conexión con Mercado Pago exitosa.", false);

                // Guardado silencioso de la cuenta validada si el Access Token es nuevo
                if (TieneCambiosTokenPendientes && string.IsNullOrWhiteSpace(_tokenMercadoPagoOriginal))
                {
                    // The token is saved only when none was stored before, so a test never
                    // overwrites a linked account; replacing one still needs the confirmed save
                    // command.
                    await GuardarConfiguracionTokenValidoAsync();
                }

                // Detección silenciosa automática de terminales
                await DetectarTerminalesInternoAsync();

                // Mostrar modal de éxito
                string modoEntorno = ModoSandbox ? "Modo Pruebas (Sandbox)" : "Producción";
                // When the adapter's message is present, it is shown as its own line above the
                // environment line; an empty message adds nothing.
                string datosExtra = !string.IsNullOrWhiteSpace(res.Mensaje)
                    ? $"{res.Mensaje}\n"
                    : string.Empty;

                string cuerpoModal = $"Tu Access Token es válido y la cuenta se encuentra activa:\n\n{datosExtra}• Entorno: {modoEntorno}\n\n" +
                                     "Para vincular una terminal física Point a esta caja, dirígete a la sección 'Terminal Física Asignada a esta Caja' y haz clic en 'Detectar Terminales'.";

                ModalConfirmacionGalneRen.MostrarAviso(
                    "Conexión Exitosa con Mercado Pago",
                    cuerpoModal,
                    esDestructivo: false);
            }
            else
            {
                // The adapter's message is shown in both the notification and the error modal,
                // together with hints about the token prefix and connectivity.
                MostrarNotificacion(res.Mensaje, true);
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Error de Conexión con Mercado Pago",
                    $"No fue posible conectar con tu cuenta de Mercado Pago:\n\n{res.Mensaje}\n\n" +
                    "Verifica que hayas copiado el Access Token completo (inicia con APP_USR- o TEST-) y que la computadora tenga conexión a internet.",
                    esDestructivo: true);
            }
        }
        catch (Exception ex)
        {
            MostrarNotificacion($"[ERROR] Error al probar la conexión: {ex.Message}", true);
        }
        finally
        {
            EstaProbandoConexion = false;
        }
    }

    [RelayCommand]
    public async Task DetectarTerminalesAsync()
    {
        // The public command always shows the result modal, unlike the silent calls from the
        // connection test.
        await DetectarTerminalesInternoAsync(mostrarModalResultado: true);
    }

    /// <summary>
    /// Lists the account's devices through the adapter and refills TerminalesDetectadas. The flag
    /// decides whether modals accompany the notifications, so silent callers get notifications
    /// only.
    /// </summary>
    private async Task DetectarTerminalesInternoAsync(bool mostrarModalResultado = false)
    {
        if (string.IsNullOrWhiteSpace(TokenMercadoPago))
        {
            MostrarNotificacion("Ingresa y guarda tu Access Token de Mercado Pago.", true);
            if (mostrarModalResultado)
            {
                MostrarAvisoAccion("Access Token Requerido", "Ingresa tu Access Token de Mercado Pago antes de buscar terminales.", SymbolRegular.Warning48);
            }
            return;
        }

        var adaptador = _fabricaTerminal?.ObtenerAdaptador(TerminalProveedor);
        if (adaptador is null)
        {
            MostrarNotificacion("Adaptador de terminal no disponible.", true);
            if (mostrarModalResultado)
            {
                MostrarAvisoAccion("Proveedor No Disponible", "El adaptador de terminal de pago no se encuentra disponible.", SymbolRegular.ErrorCircle48);
            }
            return;
        }

        EstaBuscandoTerminales = true;
        try
        {
            var res = await adaptador.ListarDispositivosAsync(TokenMercadoPago.Trim(), ModoSandbox);
            // A success with null data is handled like a failure and shows res.Mensaje.
            if (res.IsExito && res.Datos is not null)
            {
                // Guardar la configuración inmediatamente para que la terminal quede vinculada a esta misma cuenta
                if (TieneCambiosTokenPendientes && string.IsNullOrWhiteSpace(_tokenMercadoPagoOriginal))
                {
                    // Same first-save rule as the connection test, so a detected terminal ends up
                    // tied to a stored account.
                    await GuardarConfiguracionTokenValidoAsync();
                }

                // The list is cleared only after a successful query, so a failed query keeps the
                // previous entries.
                TerminalesDetectadas.Clear();
                foreach (var t in res.Datos)
                    TerminalesDetectadas.Add(t);

                if (TerminalesDetectadas.Count == 0)
                {
                    MostrarNotificacion("No se encontraron terminales Point en esta cuenta.", true);
                    if (mostrarModalResultado)
                    {
                        MostrarAvisoAccion("Cuenta Conectada — Sin Terminales Vinculadas", 
                            "Tu cuenta de Mercado Pago se conectó exitosamente.\n\n" +
                            "Sin embargo, la cuenta aún no tiene terminales Point registradas o no están activas en este momento.\n\n" +
                            "Pasos para vincular tu terminal:\n" +
                            "1. Enciende tu terminal Point (Smart, Pro o Air) y conéctala a la red WiFi del negocio.\n" +
                            "2. Inicia sesión en la terminal con esta misma cuenta de Mercado Pago.\n" +
                            "3. Si estás evaluando con credenciales de prueba (TEST-...), asegúrate de activar el interruptor 'Modo Pruebas' en esta pantalla.\n\n" +
                            "En cuanto tu terminal esté encendida y conectada a internet, presiona 'Detectar Terminales' para vincularla a esta caja.", 
                            SymbolRegular.Info48);
                    }
                }
                else
                {
                    // The terminal already linked, matched by DeviceId, is restored as the
                    // selection with _cargandoConfiguracion raised just for that assignment. When
                    // no detected device matches, the selection is cleared but TerminalDeviceId is
                    // left unchanged.
                    var terminalEncontrada = TerminalesDetectadas.FirstOrDefault(t => t.DeviceId == TerminalDeviceId);
                    if (terminalEncontrada is not null)
                    {
                        _cargandoConfiguracion = true;
                        TerminalSeleccionada = terminalEncontrada;
                        _cargandoConfiguracion = false;
                    }
                    else
                    {
                        TerminalSeleccionada = null;
                    }

                    MostrarNotificacion($"Se detectaron {TerminalesDetectadas.Count} terminal(es) Point.", false);
                    if (mostrarModalResultado)
                    {
                        // Each device appears as its name, plus its model in parentheses when
                        // present. For example, 'Caja 1' with model 'Smart' and 'Caja 2' with no
                        // model join as 'Caja 1 (Smart)\n• Caja 2', and the message text supplies
                        // the first bullet.
                        string listaNombres = string.Join("\n• ", TerminalesDetectadas.Select(t => string.IsNullOrWhiteSpace(t.Modelo) ? t.Nombre : $"{t.Nombre} ({t.Modelo})"));
                        MostrarAvisoAccion("Terminales Detectadas con Éxito", 
                            $"¡Conexión completada exitosamente!\n\nSe detectaron las siguientes terminales Point vinculadas a tu cuenta:\n• {listaNombres}\n\n" +
                            "Selecciona en la lista desplegable la terminal que deseas asignar a esta caja y presiona 'Vincular a esta Caja'.", 
                            SymbolRegular.CheckmarkCircle48);
                    }
                }
            }
            else
            {
                MostrarNotificacion(res.Mensaje, true);
                if (mostrarModalResultado)
                {
                    MostrarAvisoAccion("Error al Consultar Terminales", $"No fue posible consultar las terminales Point de tu cuenta:\n\n{res.Mensaje}", SymbolRegular.ErrorCircle48);
                }
            }
        }
        catch (Exception ex)
        {
            MostrarNotificacion($"Error al buscar terminales: {ex.Message}", true);
            if (mostrarModalResultado)
            {
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Error Inesperado",
                    $"Ocurrió un error al buscar terminales:\n\n{ex.Message}",
                    esDestructivo: true);
            }
        }
        finally
        {
            // Runs on every path, so the busy flag resets and both list-related display properties
            // are re-notified even after a failure result or an exception.
            EstaBuscandoTerminales = false;
            OnPropertyChanged(nameof(TieneTerminalesDetectadas));
            OnPropertyChanged(nameof(MostrarAvisoSinTerminalesDetectadas));
        }
    }

        // --- COMANDOS DE PLANTILLAS Y PREVIEW ---

    [RelayCommand]
    public void SeleccionarPreviewVenta()
    {
        // Each preview command only sets TipoComprobanteSeleccionado. MovimientoInventario has no
        // such command in this file.
        TipoComprobanteSeleccionado = TipoComprobanteTicket.Venta;
    }

    [RelayCommand]
    public void SeleccionarPreviewCorte()
    {
        TipoComprobanteSeleccionado = TipoComprobanteTicket.CorteCaja;
    }

    [RelayCommand]
    public void SeleccionarPreviewMovimiento()
    {
        TipoComprobanteSeleccionado = TipoComprobanteTicket.MovimientoCaja;
    }

    [RelayCommand]
    public void SeleccionarPreviewValeEnvase()
    {
        TipoComprobanteSeleccionado = TipoComprobanteTicket.ValeEnvase;
    }

    [RelayCommand]
    public void InsertarVariableEncabezado(string? variable)
    {
        // Blank variables are ignored. A blank header is replaced outright so it gets no leading
        // newline; otherwise the variable goes on a new line, so '{LOGO}' plus '{NEGOCIO}' gives
        // '{LOGO}\n{NEGOCIO}'.
        if (string.IsNullOrWhiteSpace(variable)) return;
        
        if (string.IsNullOrWhiteSpace(EncabezadoTicket))
        {
            EncabezadoTicket = variable;
        }
        else
        {
            EncabezadoTicket = EncabezadoTicket + "\n" + variable;
        }
    }

    [RelayCommand]
    public void InsertarVariablePie(string? variable)
    {
        // Same rule as the header insertion, applied to the footer text.
        if (string.IsNullOrWhiteSpace(variable)) return;

        if (string.IsNullOrWhiteSpace(PieTicket))
        {
            PieTicket = variable;
        }
        else
        {
            PieTicket = PieTicket + "\n" + variable;
        }
    }

    [RelayCommand]
    public void RestaurarPlantillaPredeterminada()
    {
        // This name only feeds the confirmation text; a type outside the listed ones reads
        // 'Comprobante'.
        string nombreComprobante = TipoComprobanteSeleccionado switch
        {
            TipoComprobanteTicket.Venta => "Ticket de Venta",
            TipoComprobanteTicket.CorteCaja => "Corte de Caja (X/Z)",
            TipoComprobanteTicket.MovimientoCaja => "Movimiento de Caja",
            TipoComprobanteTicket.MovimientoInventario => "Movimiento de Almacén",
            TipoComprobanteTicket.ValeEnvase => "Vale de Envase",
            _ => "Comprobante"
        };

        var confirmar = ConfirmarAccion(
            titulo: "Restablecer Diseño Original",
            mensaje: $"¿Deseas restablecer el diseño original para '{nombreComprobante}'?\n\nSe borrarán los textos y cambios que hayas personalizado en el encabezado y pie de ticket para volver al diseño sugerido de fábrica.",
            esDestructivo: true,
            textoConfirmar: "Restablecer Diseño",
            textoCancelar: "Cancelar",
            icono: SymbolRegular.ArrowClockwise24
        );

        // Cancelling leaves both texts, the stored template and the preview untouched.
        if (!confirmar)
            return;

        // A type outside these five cases keeps both texts unchanged, but the template is still
        // stored and the preview rebuilt below.
        switch (TipoComprobanteSeleccionado)
        {
            case TipoComprobanteTicket.Venta:
                EncabezadoTicket = "{LOGO}\n{NEGOCIO}";
                PieTicket = "!Gracias por su preferencia!";
                break;
            case TipoComprobanteTicket.CorteCaja:
                EncabezadoTicket = "{LOGO}\n{NEGOCIO}\n{TIPO_CORTE}\nCONTROL INTERNO Y AUDITORIA DE CAJA";
                PieTicket = "Documento de control contable y administrativo.\nVálido únicamente con firmas de conformidad.";
                break;
            case TipoComprobanteTicket.MovimientoCaja:
                EncabezadoTicket = "{LOGO}\n{NEGOCIO}\nVALE DE CAJA - CONTROL INTERNO";
                PieTicket = "Documento oficial de control interno y almacén.\nVálido únicamente con firmas de conformidad y sello.\n\n_____________________        _____________________\n   ENTREGÓ / OPERADOR           AUTORIZÓ / SUPERVISOR";
                break;
            // MovimientoInventario receives exactly the same header and footer as MovimientoCaja.
            case TipoComprobanteTicket.MovimientoInventario:
                EncabezadoTicket = "{LOGO}\n{NEGOCIO}\nVALE DE CAJA - CONTROL INTERNO";
                PieTicket = "Documento oficial de control interno y almacén.\nVálido únicamente con firmas de conformidad y sello.\n\n_____________________        _____________________\n   ENTREGÓ / OPERADOR           AUTORIZÓ / SUPERVISOR";
                break;
            case TipoComprobanteTicket.ValeEnvase:
                 // The vale footer carries placeholders that ActualizarPreview resolves through
                 // the variable provider for this type.
                 EncabezadoTicket = "{LOGO}\n{NEGOCIO}\n{SUCURSAL}\nVALE DE ENVASE RETORNABLE";
                PieTicket = "Presenta este comprobante para la devolucion de tu dinero.\nValido por {DIAS_VIGENCIA}. Vence: {FECHA_VENCIMIENTO}.\nCanje exclusivo en: {SUCURSAL_CANJE}.";
                break;
        }

        // The restored texts are stored for the selected type first, and then the preview is
        // rebuilt from them.
        GuardarPlantillaActiva(TipoComprobanteSeleccionado);
        ActualizarPreview();
        MostrarNotificacion("[OK] Se restableció el diseño original del comprobante.", false);
    }

    public void CargarVariablesDisponibles()
    {
        // The list is emptied first and refilled from the provider for the type selected at call
        // time, so it reflects only that type.
        VariablesDisponibles.Clear();
        var vars = _proveedorVariables.ObtenerVariablesDisponibles(TipoComprobanteSeleccionado);
        foreach (var v in vars)
        {
            VariablesDisponibles.Add(v);
        }
    }

    public void ActualizarPreview()
    {
        // RutaLogo is always refreshed. TieneLogo needs three things: a {LOGO} or [LOGO] marker in
        // the header in any letter case, a non-blank path, and an existing file at that path.
        var rutaLogoEfectiva = GalneRen.Nucleo.Utilidades.ManejadorImagenesGalneRen.ObtenerRutaLogoEfectiva(null);
        RutaLogo = rutaLogoEfectiva;

        // Decidir si se muestra el logo: solo si las variables lo llaman explícitamente {LOGO} o [LOGO]
        bool llamaVariableLogo = !string.IsNullOrWhiteSpace(EncabezadoTicket) && 
            (EncabezadoTicket.Contains("{LOGO}", StringComparison.OrdinalIgnoreCase) || 
             EncabezadoTicket.Contains("[LOGO]", StringComparison.OrdinalIgnoreCase));

        TieneLogo = llamaVariableLogo && !string.IsNullOrWhiteSpace(rutaLogoEfectiva) && System.IO.File.Exists(rutaLogoEfectiva);

        // 58 mm paper maps to 32 characters and a 290-wide simulator, and any other width uses 48
        // and 350. For example, Mm58 gives separators of 32 dashes and 32 equals signs.
        int anchoCaracteres = AnchoPapel == AnchoPapelImpresora.Mm58 ? 32 : 48;
        AnchoSimuladorTicket = AnchoPapel == AnchoPapelImpresora.Mm58 ? 290 : 350;
        SeparadorTicket = new string('-', anchoCaracteres);
        SeparadorDobleTicket = new string('=', anchoCaracteres);

        // Sample values come from the provider for the selected type and the session, and the
        // header and footer are resolved with that same set.
        var valores = _proveedorVariables.ObtenerValoresEjemplo(TipoComprobanteSeleccionado, _sesion);

        EncabezadoResolvido = _proveedorVariables.ResolverPlantilla(EncabezadoTicket, TipoComprobanteSeleccionado, valores);
        PieResolvido = _proveedorVariables.ResolverPlantilla(PieTicket, TipoComprobanteSeleccionado, valores);

        // Eliminar resoluciones literales dentro del encabezado (soporte a variables legacy [LOGO NEGOCIO])
        if (!string.IsNullOrWhiteSpace(EncabezadoResolvido))
        {
            // After resolution, literal [LOGO NEGOCIO] and [LOGO] markers left in the header are
            // removed in any letter case and the text is trimmed, because the logo is shown
            // through TieneLogo and RutaLogo instead. The footer is not cleaned this way.
            EncabezadoResolvido = EncabezadoResolvido
                .Replace("[LOGO NEGOCIO]", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("[LOGO]", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
        }
    }

    /// <summary>
    /// Sends the message to MostrarError or MostrarExito and then stores the flag, so EsError
    /// matches the kind of the latest notification.
    /// </summary>
    private void MostrarNotificacion(string mensaje, bool esError)
    {
        if (esError)
        {
            MostrarError(mensaje);
        }
        else
        {
            MostrarExito(mensaje);
        }
        EsError = esError;
    }
}
