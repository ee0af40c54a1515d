/*
 * Saves the settings screen one tab at a time, picking what to persist from IndicePestana. Tab 0
 * covers the station role and database connection, tab 1 the general sale settings, tab 2 the
 * sale-screen design, tab 4 sync, and tab 5 the theme. The connection branch refuses to save while
 * the station has an open shift, has unsent offline sales, or (as a secondary till) cannot reach
 * the main server. When it does save, it writes the local connection file and flags that a restart
 * is needed. The Diseno* properties wrap fields of PreferenciaDisenoCobro for binding: each setter
 * updates the preference, notifies the sibling properties that read the same field, and starts a
 * debounced auto-save. That auto-save is held off while _cargandoConfiguracion or
 * _aplicandoPlantillaDiseno is set.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Enums;

namespace GalneRen.Interfaz.ModelosVista.Configuracion
{
    public partial class ModeloVistaConfiguracion : ModeloVistaBase
    {
        /// <summary>
        /// Command that saves only the selected tab. The branches are checked in the order 0, 2, 1,
        /// 3, 4, 5 and each one returns, so only an index outside 0–5 reaches the generic success
        /// message at the end. Any exception thrown inside a branch is caught below and shown as an
        /// "Error al guardar" message instead of propagating.
        /// </summary>
        [RelayCommand]
        public async Task GuardarConfiguracionAsync()
        {
            // Signals cancellation to whatever is tied to _ctsAutoGuardadoPreferencia before the
            // explicit save starts. The null-conditional call makes this a no-op when no token
            // source exists yet.
            _ctsAutoGuardadoPreferencia?.Cancel();

            try
            {
                // Every branch is keyed by the business id from the session. This check runs
                // before the tab is examined, so even the connection tab stops here when there is
                // no id, although that tab does not use the id itself.
                string negocioId = _sesion.NegocioId;
                if (string.IsNullOrEmpty(negocioId))
                {
                    MostrarMensaje("No hay una sesión activa para guardar la configuración.", false);
                    return;
                }

                // ---------------------------------------------------------
                // Pestaña 0: Conexión y Almacenamiento (Servidor de Red)
                // ---------------------------------------------------------
                if (IndicePestana == 0)
                {
                    // Validar que si es Caja Adicional no use 127.0.0.1
                    if (EsCajaSecundaria)
                    {
                        // A secondary till must name the main till's network host. A blank host,
                        // or one that ConfiguracionConexionLocal.EsHostLocal reports as local, is
                        // rejected before any other check or comparison runs.
                        if (string.IsNullOrWhiteSpace(ServidorFirebird) || ConfiguracionConexionLocal.EsHostLocal(ServidorFirebird))
                        {
                            ModalConfirmacionGalneRen.MostrarAviso(
                                "Dirección IP Inválida",
                                "Para operar como Caja Adicional, debes ingresar la dirección IP local de la Caja Principal (ej. 192.168.1.50) en lugar de 127.0.0.1 o localhost.",
                                esDestructivo: true
                            );
                            return;
                        }
                    }

                    // Bloqueo de Cambios con Pendientes o Turno Abierto
                    var configGuardada = ConfiguracionConexionLocal.Cargar();
                    // Decides whether the connection settings really changed. The role is compared
                    // case-insensitively; host and port count only for a secondary station; the
                    // path is compared trimmed. A blank user is treated as SYSDBA, so a blank box
                    // against a saved SYSDBA is no change. The password counts only when a
                    // non-blank value differs from the stored one, so an empty password box never
                    // counts as a change.
                    bool hayCambiosDeConexion = !string.Equals(RolEstacion, _rolEstacionOriginal, StringComparison.OrdinalIgnoreCase) || 
                                                (EsCajaSecundaria && (ServidorFirebird != _servidorFirebirdOriginal || PuertoFirebird != _puertoFirebirdOriginal)) ||
                                                (RutaBdFirebird?.Trim() ?? string.Empty) != _rutaBdFirebirdOriginal ||
                                                (string.IsNullOrWhiteSpace(UsuarioFirebird) ? "SYSDBA" : UsuarioFirebird.Trim()) != configGuardada.UsuarioFirebird ||
                                                (!string.IsNullOrWhiteSpace(PasswordFirebird) && PasswordFirebird != configGuardada.PasswordFirebird);

                    // All the guards and the write below run only for a real change. Otherwise the
                    // else branch shows an "already up to date" notice and nothing is written.
                    if (hayCambiosDeConexion)
                    {
                        // Validación cruzada de licenciamiento de caja adicional
                        if (EsCajaPrincipal && EsLicenciaCajaAdicional)
                        {
                            // A station chosen as principal while the license flag says additional
                            // till is refused outright. Nothing is saved and no further checks
                            // run.
                            ModalConfirmacionGalneRen.MostrarAviso(
                                "Licencia de Caja Adicional",
                                "No es posible guardar esta computadora como Caja Principal porque cuenta con una licencia oficial de Caja Adicional (Terminal Cliente).\n\n" +
                                "Para operar como Caja Principal (Servidor Central), requieres una licencia de Servidor.\n\n" +
                                "Puedes solicitar la actualización de tu licencia pagando únicamente la diferencia de precio. Comunícate con soporte técnico de GalneRen.",
                                esDestructivo: true
                            );
                            return;
                        }

                        // The till id comes from the session when present, otherwise from
                        // TerminalCajaId in the stored connection file.
                        var configActual = ConfiguracionConexionLocal.Cargar();
                        // When neither source has an id, the open-shift check below is skipped
                        // entirely.
                        var cajaId = !string.IsNullOrWhiteSpace(_sesion!.CajaId) ? _sesion.CajaId : configActual.TerminalCajaId;

                        // The shift check also needs _servicioCaja; without that service the
                        // change continues to the pending-sales check.
                        if (!string.IsNullOrWhiteSpace(cajaId) && _servicioCaja != null)
                        {
                            // A shift counts as open only when the lookup succeeds and returns
                            // data. A failed lookup does not block the save; it simply moves on.
                            var resTurno = await _servicioCaja.ObtenerTurnoActivoAsync(cajaId!);
                            if (resTurno.IsExito && resTurno.Datos != null)
                            {
                                ModalConfirmacionGalneRen.MostrarAviso(
                                    "Turno de Caja Abierto",
                                    "Esta terminal tiene un turno de caja abierto en este momento.\n\n" +
                                    "Cambiar de servidor o modo de operación con un turno abierto causaría discrepancias graves de arqueo y corte.\n\n" +
                                    "Por favor, realiza primero el Corte de Caja (Corte Z) antes de modificar la conexión.",
                                    esDestructivo: true
                                );
                                return;
                            }
                        }

                        // A positive count of offline sales from the connection-status service
                        // blocks any connection change. The count is shown in the message so the
                        // user knows how many are waiting.
                        if (_servicioEstadoConexion.VentasPendientesSync > 0)
                        {
                            ModalConfirmacionGalneRen.MostrarAviso(
                                "Ventas Pendientes de Envío",
                                $"Hay {_servicioEstadoConexion.VentasPendientesSync} venta(s) realizadas sin conexión pendientes de enviar a la Caja Principal.\n\n" +
                                "Por favor, conéctate a la red local para que se envíen automáticamente antes de modificar la conexión.",
                                esDestructivo: true
                            );
                            return;
                        }

                        // =========================================================================
                        // VALIDACIÓN DE PRE-GUARDADO EN VIVO
                        // =========================================================================
                        if (EsCajaSecundaria)
                        {
                            // Probar conexión real con la Caja Principal
                            string rutaRemota = string.IsNullOrWhiteSpace(RutaBdFirebird) ? @"C:\GalneRen\Datos\galneren_server.fdb" : RutaBdFirebird.Trim();
                            // The live test uses the same fallbacks as the values written below: a
                            // loopback host, the default port from ConfiguracionConexionLocal, and
                            // a fixed default database path. This way the connection tested is the
                            // one that would be stored.
                            string hostTest = ServidorFirebird?.Trim() ?? "127.0.0.1";
                            // A port of zero or less falls back to PuertoFirebirdPorDefecto, here
                            // and again when the value is stored.
                            int puertoTest = PuertoFirebird > 0 ? PuertoFirebird : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

                            // When _servicioConfiguracion is null the live test is skipped and the
                            // save goes ahead untested.
                            if (_servicioConfiguracion != null)
                            {
                                // Tries a real connection to host:port with the remote path before
                                // anything is persisted.
                                var resultadoConexion = await _servicioConfiguracion.ProbarConexionServidorAsync(hostTest, puertoTest, rutaRemota);
                                // On failure the method returns before the file is touched,
                                // leaving the previous settings in place. The service's own
                                // message is included in the notice.
                                if (!resultadoConexion.IsExito)
                                {
                                    ModalConfirmacionGalneRen.MostrarAviso(
                                        "Conexión Fallida con la Caja Principal",
                                        $"No se pudo conectar a la computadora central en {hostTest}:{puertoTest}.\n\n" +
                                        $"Detalle: {resultadoConexion.Mensaje}\n\n" +
                                        "Los cambios no fueron guardados para evitar dejar esta terminal inoperativa. Verifica que la Caja Principal esté encendida y conectada a la misma red local.",
                                        esDestructivo: true
                                    );
                                    return;
                                }
                            }
                        }

                        // The file is reloaded so fields this screen does not edit, such as
                        // TerminalCajaId, keep their stored values. Only the engine, role, host,
                        // port, path, user and, if typed, the password are overwritten.
                        var config = ConfiguracionConexionLocal.Cargar();
                        config.MotorBd = "firebird";
                        config.RolEstacion = RolEstacion;
                        // Blank inputs fall back to the same defaults used by the live test and
                        // the change comparison, so an empty field saves a predictable value.
                        config.ServidorFirebird = string.IsNullOrWhiteSpace(ServidorFirebird) ? "127.0.0.1" : ServidorFirebird.Trim();
                        config.PuertoFirebird = PuertoFirebird > 0 ? PuertoFirebird : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
                        config.RutaBdFirebird = string.IsNullOrWhiteSpace(RutaBdFirebird) ? @"C:\GalneRen\Datos\galneren_server.fdb" : RutaBdFirebird.Trim();
                        config.UsuarioFirebird = string.IsNullOrWhiteSpace(UsuarioFirebird) ? "SYSDBA" : UsuarioFirebird.Trim();
                        
                        // A blank password box keeps the stored password instead of clearing it,
                        // which matches how the change detection treats a blank password.
                        if (!string.IsNullOrWhiteSpace(PasswordFirebird))
                        {
                            config.PasswordFirebird = PasswordFirebird;
                        }

                        // The file is marked as configured before it is written, so the flag and
                        // the new values go out in the same Guardar call.
                        config.EstaConfigurado = true;
                        config.Guardar();

                        // Notificar servicio de estado y actualizar originales
                        _servicioEstadoConexion.ReconfigurarServidor(config.ServidorFirebird, config.PuertoFirebird, config.RolEstacion, config.TerminalCajaId);
                        // The connection-status service is reconfigured first and then asked to
                        // re-check. The returned task is not awaited, so the save continues
                        // without waiting for that check.
                        _servicioEstadoConexion.ForzarComprobacionAsync();
                        // The originals are updated so a second save with the same values is seen
                        // as no change. The host original is stored trimmed, with the loopback
                        // fallback.
                        _rolEstacionOriginal = RolEstacion;
                        _servidorFirebirdOriginal = ServidorFirebird?.Trim() ?? "127.0.0.1";
                        _puertoFirebirdOriginal = PuertoFirebird;
                        _rutaBdFirebirdOriginal = RutaBdFirebird?.Trim() ?? string.Empty;

                        // Sets RequiereReinicio; per the notice below, the new connection is meant
                        // to take effect after the application is restarted.
                        RequiereReinicio = true;

                        ModalConfirmacionGalneRen.MostrarAviso(
                            "Configuración de Red Guardada",
                            $"Ajustes guardados correctamente. Esta terminal operará como [{(EsCajaPrincipal ? "Caja Principal" : $"Caja Adicional enlazada a {ServidorFirebird}")}].\n\nPor favor, reinicia GalneRen para comenzar a operar con los nuevos parámetros."
                        );
                        // Returns directly after the confirmation, so the generic success message
                        // at the end of the method never appears for this tab.
                        return;
                    }
                    else
                    {
                        // No-change path: an informational, non-destructive notice with an
                        // "Aceptar" button. Nothing is written and no restart is flagged.
                        ModalConfirmacionGalneRen.MostrarAviso(
                            "Configuración de Red",
                            "La configuración de red y modo de operación ya se encuentra al día.",
                            false,
                            "Aceptar"
                        );
                    }
                    return;
                }

                // ---------------------------------------------------------
                // Pestaña 2: Diseño del Punto de Venta
                // ---------------------------------------------------------
                if (IndicePestana == 2)
                {
                    // Tab 2 persists only when both the design service and the preference object
                    // exist. Without either, it just shows "actualizado" and saves nothing.
                    if (_servicioDisenoCobro != null && PreferenciaDisenoCobro != null)
                    {
                        // The quick-access limit is bound through its own property,
                        // TopeAccesosRapidosDiseno, rather than through the preference. It must be
                        // copied onto the preference before every save or the stored value would
                        // be stale; the same copy appears in the two other design saves.
                        PreferenciaDisenoCobro.TopeAccesosRapidos = TopeAccesosRapidosDiseno;
                        var resultado = await _servicioDisenoCobro.GuardarPreferenciaAsync(negocioId, PreferenciaDisenoCobro);
                        if (resultado.IsExito)
                        {
                            // After a successful save, all Diseno* wrappers are re-notified so the
                            // bindings re-read from PreferenciaDisenoCobro.
                            NotificarTodasPropiedadesDiseno();
                            MostrarExito("Diseño de cobro guardado exitosamente.");
                        }
                        else
                        {
                            // A null service message falls back to a fixed text, so an error
                            // notice is always shown when the save fails.
                            MostrarMensaje(resultado.Mensaje ?? "No se pudieron guardar las preferencias de diseño.", false);
                        }
                    }
                    else
                    {
                        MostrarExito("Diseño de cobro actualizado.");
                    }
                    return;
                }

                // ---------------------------------------------------------
                // Pestaña 1: General
                // ---------------------------------------------------------
                if (IndicePestana == 1)
                {
                    // Tab 1 edits the business record only if one exists. A non-blank trade name
                    // is written to both Nombre and RazonSocial, while a blank one leaves both
                    // untouched. Rfc and Telefono are trimmed and may become null, and a blank
                    // logo path is stored as null.
                    var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                    if (negocio != null)
                    {
                        if (!string.IsNullOrWhiteSpace(NombreComercial))
                        {
                            negocio.Nombre = NombreComercial.Trim();
                            negocio.RazonSocial = NombreComercial.Trim();
                        }
                        negocio.Rfc = Rfc?.Trim();
                        negocio.Telefono = Telefono?.Trim();
                        negocio.LogoPath = string.IsNullOrWhiteSpace(LogoPath) ? null : LogoPath.Trim();
                        await _repositorioNegocio.ActualizarNegocioAsync(negocio);
                    }

                    // The remaining general settings are stored as string preferences per
                    // business, with booleans written as "true" or "false". The writes are awaited
                    // one after another, so an exception partway through leaves the earlier keys
                    // saved and jumps to the catch.
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "negocio_direccion", Direccion?.Trim() ?? string.Empty);
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "caja_corte_ciegas", CorteCiegas ? "true" : "false");
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "ventas_permitir_venta_sin_stock", PermitirVentaSinStock ? "true" : "false");
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "ventas_alerta_stock_insuficiente", AlertaStockInsuficiente ? "true" : "false");
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "inventario_metodo_costeo", MetodoCosteo);
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "catalogo_metodo_calculo_margen", MetodoCalculoMargen);
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "app_pantalla_completa", PantallaCompletaActiva ? "true" : "false");

                    // Builds the complete set of keyboard shortcuts from the bound Atajo*
                    // properties, so every shortcut is saved together in one call.
                    var config = new ConfiguracionAtajosCobro
                    {
                        Cobrar = AtajoCobrar,
                        BuscarArticulo = AtajoBuscar,
                        ArticuloComun = AtajoArticuloComun,
                        HistorialTickets = AtajoHistorialTickets,
                        EnEspera = AtajoEnEspera,
                        EntradaEfectivo = AtajoEntradaEfectivo,
                        SalidaGasto = AtajoSalidaGasto,
                        Bascula = AtajoBascula,
                        VerificadorPrecios = AtajoVerificadorPrecios,
                        CancelarTicket = AtajoCancelarTicket,
                        Bloquear = AtajoBloquear,
                        AbrirCajon = AtajoAbrirCajon,
                        ModalTarjeta = AtajoModalTarjeta,
                        ModalCredito = AtajoModalCredito,
                        ModalConfirmar = AtajoConfirmarCobro
                    };
                    // If the shortcut save fails, the method returns with the service message.
                    // Listeners are not notified and payment methods are not saved in that case.
                    var resultadoGuardado = await _servicioAtajosCobro.GuardarConfiguracionAsync(negocioId, config);
                    if (!resultadoGuardado.EsExitoso)
                    {
                        MostrarMensaje(resultadoGuardado.Mensaje, false);
                        return;
                    }

                    // Listeners are told preferences changed only after the preferences and
                    // shortcuts have been saved. The call is skipped when _notificador is null.
                    _notificador?.NotificarPreferenciasModificadas();

                    if (_servicioFormaPago != null)
                    {
                        foreach (var fp in FormasPagoConfigurables)
                        {
                            // The system payment method whose Clave matches the description of
                            // FormaPago.Efectivo (compared case-insensitively) is forced back to
                            // active before saving. Cash therefore stays enabled whatever the
                            // checkbox showed.
                            if (fp.EsSistema && fp.Clave.Equals(FormaPago.Efectivo.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                                fp.Activo = true;
                            // Each payment method is saved separately in list order; an exception
                            // stops the loop, and the methods already saved stay saved.
                            await _servicioFormaPago.GuardarFormaPagoAsync(fp);
                        }
                        // Clears the payment-method cache kept by the charge modal so that it
                        // reloads the updated methods.
                        GalneRen.Interfaz.ModelosVista.Cobro.ModeloVistaModalCobro.InvalidarCacheFormasPago();
                    }

                    MostrarExito("Configuración del Punto de Venta guardada exitosamente.");
                    return;
                }

                // ---------------------------------------------------------
                // Pestaña 3: Fiscal
                // ---------------------------------------------------------
                if (IndicePestana == 3)
                {
                    // Tab 3 writes nothing in this branch; it only reports success.
                    MostrarExito("Configuración tributaria guardada exitosamente.");
                    return;
                }

                // ---------------------------------------------------------
                // Pestaña 4: Respaldos y Nube
                // ---------------------------------------------------------
                if (IndicePestana == 4)
                {
                    // The sync flag, API URL and token are stored as trimmed string preferences. A
                    // null URL or token is stored as an empty string.
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_habilitado", SyncHabilitado ? "true" : "false");
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_url", ApiUrl?.Trim() ?? string.Empty);
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_token", ApiToken?.Trim() ?? string.Empty);
                    MostrarExito("Configuración de Respaldos y Nube guardada exitosamente.");
                    return;
                }

                // ---------------------------------------------------------
                // Pestaña 5: Apariencia
                // ---------------------------------------------------------
                if (IndicePestana == 5)
                {
                    // The theme is saved together with the session's till id, then the typography
                    // is applied. This branch shows no message of its own.
                    await _servicioTema.GuardarPreferenciaTemaAsync(negocioId, TemaActual, _sesion.CajaId);
                    await AplicarTipografiaAsync();
                    return;
                }

                // Reached only when IndicePestana is outside 0–5.
                MostrarExito("Configuración guardada exitosamente.");
            }
            catch (Exception ex)
            {
                MostrarMensaje("Error al guardar: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Routes the text to MostrarExito or MostrarError, then sets EsMensajeExito last, so the
        /// flag always matches the most recent message shown through this helper.
        /// </summary>
        private void MostrarMensaje(string mensaje, bool esExito)
        {
            if (esExito)
            {
                MostrarExito(mensaje);
            }
            else
            {
                MostrarError(mensaje);
            }
            EsMensajeExito = esExito;
        }

        /// <summary>
        /// Template flags use exact, case-sensitive comparisons with fixed keys. Any other key, or
        /// null, makes all four flags false.
        /// </summary>
        public bool EsPlantillaMostradorRapido => ClavePlantillaDisenoSeleccionada == "mostrador_rapido";
        public bool EsPlantillaCatalogoVisual => ClavePlantillaDisenoSeleccionada == "catalogo_visual";
        public bool EsPlantillaMenuTactil => ClavePlantillaDisenoSeleccionada == "menu_tactil";
        public bool EsPlantillaConveniencia => ClavePlantillaDisenoSeleccionada == "conveniencia";

        /// <summary>
        /// Applies a named design template. A blank key or a missing service makes it return
        /// silently.
        /// </summary>
        [RelayCommand]
        public async Task SeleccionarPlantillaDisenoAsync(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave) || _servicioDisenoCobro == null) return;

            // While this flag is set, AutoGuardarAjustesDiseno returns early, so the bulk property
            // updates below do not each start a save. The finally block clears the flag even if
            // the template call throws.
            _aplicandoPlantillaDiseno = true;
            try
            {
                var resultado = await _servicioDisenoCobro.AplicarPlantillaAsync(_sesion.NegocioId, clave);
                if (resultado.IsExito && resultado.Datos != null)
                {
                    // The preference object is replaced with the one the service returns. The
                    // template key and the quick-access limit are copied into their own bound
                    // properties because they are not read through the preference.
                    PreferenciaDisenoCobro = resultado.Datos;
                    ClavePlantillaDisenoSeleccionada = resultado.Datos.ClavePlantilla;
                    TopeAccesosRapidosDiseno = resultado.Datos.TopeAccesosRapidos;
                    // Re-notifies every wrapper, since they all read from the preference object
                    // that was just replaced.
                    NotificarTodasPropiedadesDiseno();
                    MostrarMensaje(resultado.Mensaje ?? "Plantilla de cobro aplicada correctamente", true);
                }
                else
                {
                    MostrarMensaje(resultado.Mensaje ?? "Error al aplicar la plantilla", false);
                }
            }
            catch (Exception ex)
            {
                MostrarMensaje("Error al cambiar diseño: " + ex.Message, false);
            }
            finally
            {
                _aplicandoPlantillaDiseno = false;
            }
        }

        /// <summary>
        /// Explicit save of the current design preference; it works like the tab 2 branch but shows
        /// its own messages. If the service is null it returns without any message.
        /// </summary>
        [RelayCommand]
        public async Task GuardarAjustesDisenoAsync()
        {
            if (_servicioDisenoCobro == null) return;
            try
            {
                PreferenciaDisenoCobro.TopeAccesosRapidos = TopeAccesosRapidosDiseno;
                var resultado = await _servicioDisenoCobro.GuardarPreferenciaAsync(_sesion.NegocioId, PreferenciaDisenoCobro);
                if (resultado.IsExito)
                {
                    NotificarTodasPropiedadesDiseno();
                    MostrarMensaje(resultado.Mensaje ?? "Ajustes de diseño guardados", true);
                }
                else
                {
                    MostrarMensaje(resultado.Mensaje ?? "Error al guardar ajustes", false);
                }
            }
            catch (Exception ex)
            {
                MostrarMensaje("Error al guardar diseño: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Resetting the design means applying the "mostrador_rapido" template through the same
        /// path as choosing any other template.
        /// </summary>
        [RelayCommand]
        public async Task RestablecerDisenoPredeterminadoAsync()
        {
            await SeleccionarPlantillaDisenoAsync("mostrador_rapido");
        }

        // Ajuste inmediato de controles de diseño con guardado diferido
        private async void AutoGuardarAjustesDiseno()
        {
            // Skipped while the configuration is loading, while a template is being applied, or
            // when there is no design service.
            if (_cargandoConfiguracion || _aplicandoPlantillaDiseno || _servicioDisenoCobro == null) return;
            // Debounce: each call cancels and disposes the previous token source before starting a
            // 350 ms wait. A newer change within that window cancels this call, so only the last
            // change in a burst is saved. For example, three switches toggled 100 ms apart produce
            // one save about 350 ms after the last toggle.
            _ctsAutoGuardarDiseno?.Cancel();
            _ctsAutoGuardarDiseno?.Dispose();
            var cts = new CancellationTokenSource();
            _ctsAutoGuardarDiseno = cts;
            try
            {
                // A cancelled delay throws OperationCanceledException, which is swallowed below.
                // Because the method is async void, every other exception is swallowed too, so a
                // failed auto-save shows nothing.
                await Task.Delay(350, cts.Token);
                if (cts.IsCancellationRequested) return;
                // The quick-access limit is copied onto the preference here as well, because it is
                // bound separately.
                PreferenciaDisenoCobro.TopeAccesosRapidos = TopeAccesosRapidosDiseno;
                var resultado = await _servicioDisenoCobro.GuardarPreferenciaAsync(_sesion.NegocioId, PreferenciaDisenoCobro);
                // The success message is shown only if no newer change cancelled this call while
                // the save was running.
                if (resultado.IsExito && !cts.IsCancellationRequested)
                {
                    MostrarExito("Ajuste de diseño de cobro guardado.");
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// Index form of the panel origin: CatalogoCompleto maps to 0 and any other value to 1. In
        /// the setter, 0 means CatalogoCompleto and any other integer means AccesosRapidos. The two
        /// radio wrappers and the limit-control visibility are notified because they all read
        /// OrigenPanel.
        /// </summary>
        public int DisenoOrigenPanelIndice
        {
            get => PreferenciaDisenoCobro.OrigenPanel != OrigenPanelCobro.CatalogoCompleto ? 1 : 0;
            set
            {
                var nuevo = value == 0 ? OrigenPanelCobro.CatalogoCompleto : OrigenPanelCobro.AccesosRapidos;
                if (PreferenciaDisenoCobro.OrigenPanel != nuevo)
                {
                    PreferenciaDisenoCobro.OrigenPanel = nuevo;
                    OnPropertyChanged(nameof(DisenoOrigenPanelIndice));
                    OnPropertyChanged(nameof(DisenoOrigenEsAccesosRapidos));
                    OnPropertyChanged(nameof(DisenoOrigenEsCatalogoCompleto));
                    OnPropertyChanged(nameof(DisenoMostrarControlTopeAccesos));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// The quick-access limit control applies only when the panel source is AccesosRapidos.
        /// </summary>
        public bool DisenoMostrarControlTopeAccesos => PreferenciaDisenoCobro.OrigenPanel == OrigenPanelCobro.AccesosRapidos;

        /// <summary>
        /// Radio-button wrapper: only a true value acts. The false sent when the other radio is
        /// checked is ignored, so it cannot undo that change.
        /// </summary>
        public bool DisenoOrigenEsAccesosRapidos
        {
            get => PreferenciaDisenoCobro.OrigenPanel == OrigenPanelCobro.AccesosRapidos;
            set
            {
                if (value && PreferenciaDisenoCobro.OrigenPanel != OrigenPanelCobro.AccesosRapidos)
                {
                    PreferenciaDisenoCobro.OrigenPanel = OrigenPanelCobro.AccesosRapidos;
                    OnPropertyChanged(nameof(DisenoOrigenEsAccesosRapidos));
                    OnPropertyChanged(nameof(DisenoOrigenPanelIndice));
                    OnPropertyChanged(nameof(DisenoOrigenEsCatalogoCompleto));
                    OnPropertyChanged(nameof(DisenoMostrarControlTopeAccesos));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Mirror of the quick-access radio for the full catalogue. It also raises the index and
        /// visibility notifications so every binding of OrigenPanel stays in step.
        /// </summary>
        public bool DisenoOrigenEsCatalogoCompleto
        {
            get => PreferenciaDisenoCobro.OrigenPanel == OrigenPanelCobro.CatalogoCompleto;
            set
            {
                if (value && PreferenciaDisenoCobro.OrigenPanel != OrigenPanelCobro.CatalogoCompleto)
                {
                    PreferenciaDisenoCobro.OrigenPanel = OrigenPanelCobro.CatalogoCompleto;
                    OnPropertyChanged(nameof(DisenoOrigenEsCatalogoCompleto));
                    OnPropertyChanged(nameof(DisenoOrigenPanelIndice));
                    OnPropertyChanged(nameof(DisenoOrigenEsAccesosRapidos));
                    OnPropertyChanged(nameof(DisenoMostrarControlTopeAccesos));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Index form of the search mode: Independiente maps to 0 and any other mode to 1. The
        /// setter maps 0 to Independiente and any other integer to FiltrarCatalogo.
        /// </summary>
        public int DisenoModoBusquedaIndice
        {
            get => PreferenciaDisenoCobro.ModoBusqueda != ModoBusquedaCobro.Independiente ? 1 : 0;
            set
            {
                var nuevo = value == 0 ? ModoBusquedaCobro.Independiente : ModoBusquedaCobro.FiltrarCatalogo;
                if (PreferenciaDisenoCobro.ModoBusqueda != nuevo)
                {
                    PreferenciaDisenoCobro.ModoBusqueda = nuevo;
                    OnPropertyChanged(nameof(DisenoModoBusquedaIndice));
                    OnPropertyChanged(nameof(DisenoModoBusquedaEsIndependiente));
                    OnPropertyChanged(nameof(DisenoModoBusquedaEsFiltrar));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Radio wrapper for independent search; a false value is ignored for the same reason as
        /// the panel-origin radios.
        /// </summary>
        public bool DisenoModoBusquedaEsIndependiente
        {
            get => PreferenciaDisenoCobro.ModoBusqueda == ModoBusquedaCobro.Independiente;
            set
            {
                if (value && PreferenciaDisenoCobro.ModoBusqueda != ModoBusquedaCobro.Independiente)
                {
                    PreferenciaDisenoCobro.ModoBusqueda = ModoBusquedaCobro.Independiente;
                    OnPropertyChanged(nameof(DisenoModoBusquedaEsIndependiente));
                    OnPropertyChanged(nameof(DisenoModoBusquedaIndice));
                    OnPropertyChanged(nameof(DisenoModoBusquedaEsFiltrar));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Radio wrapper for catalogue filtering. It notifies the index and the other radio, since
        /// all three read ModoBusqueda.
        /// </summary>
        public bool DisenoModoBusquedaEsFiltrar
        {
            get => PreferenciaDisenoCobro.ModoBusqueda == ModoBusquedaCobro.FiltrarCatalogo;
            set
            {
                if (value && PreferenciaDisenoCobro.ModoBusqueda != ModoBusquedaCobro.FiltrarCatalogo)
                {
                    PreferenciaDisenoCobro.ModoBusqueda = ModoBusquedaCobro.FiltrarCatalogo;
                    OnPropertyChanged(nameof(DisenoModoBusquedaEsFiltrar));
                    OnPropertyChanged(nameof(DisenoModoBusquedaIndice));
                    OnPropertyChanged(nameof(DisenoModoBusquedaEsIndependiente));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Plain boolean wrapper: the preference is written, notified and auto-saved only when the
        /// value actually changes. Re-setting the same value does not start a save.
        /// </summary>
        public bool DisenoMostrarImagen
        {
            get => PreferenciaDisenoCobro.MostrarImagen;
            set
            {
                if (PreferenciaDisenoCobro.MostrarImagen != value)
                {
                    PreferenciaDisenoCobro.MostrarImagen = value;
                    OnPropertyChanged(nameof(DisenoMostrarImagen));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Same change-only pattern for the category bar.
        /// </summary>
        public bool DisenoMostrarBarraCategorias
        {
            get => PreferenciaDisenoCobro.MostrarBarraCategorias;
            set
            {
                if (PreferenciaDisenoCobro.MostrarBarraCategorias != value)
                {
                    PreferenciaDisenoCobro.MostrarBarraCategorias = value;
                    OnPropertyChanged(nameof(DisenoMostrarBarraCategorias));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Same change-only pattern for the stock display.
        /// </summary>
        public bool DisenoMostrarExistencias
        {
            get => PreferenciaDisenoCobro.MostrarExistencias;
            set
            {
                if (PreferenciaDisenoCobro.MostrarExistencias != value)
                {
                    PreferenciaDisenoCobro.MostrarExistencias = value;
                    OnPropertyChanged(nameof(DisenoMostrarExistencias));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Same change-only pattern for the scan sound.
        /// </summary>
        public bool DisenoSonidoAlEscanear
        {
            get => PreferenciaDisenoCobro.SonidoAlEscanear;
            set
            {
                if (PreferenciaDisenoCobro.SonidoAlEscanear != value)
                {
                    PreferenciaDisenoCobro.SonidoAlEscanear = value;
                    OnPropertyChanged(nameof(DisenoSonidoAlEscanear));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Same change-only pattern for hiding prices.
        /// </summary>
        public bool DisenoOcultarPrecios
        {
            get => PreferenciaDisenoCobro.OcultarPrecios;
            set
            {
                if (PreferenciaDisenoCobro.OcultarPrecios != value)
                {
                    PreferenciaDisenoCobro.OcultarPrecios = value;
                    OnPropertyChanged(nameof(DisenoOcultarPrecios));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// The column count is passed straight through to the preference with no range check, then
        /// auto-saved.
        /// </summary>
        public int DisenoColumnasCatalogo
        {
            get => PreferenciaDisenoCobro.ColumnasCatalogo;
            set
            {
                if (PreferenciaDisenoCobro.ColumnasCatalogo != value)
                {
                    PreferenciaDisenoCobro.ColumnasCatalogo = value;
                    OnPropertyChanged(nameof(DisenoColumnasCatalogo));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Enum-index wrappers ignore negative values, such as -1 from a combo box with nothing
        /// selected. Any non-negative integer is cast straight to the enum.
        /// </summary>
        public int DisenoTamanoTarjetaIndice
        {
            get => (int)PreferenciaDisenoCobro.TamanoTarjeta;
            set
            {
                if (value >= 0 && (int)PreferenciaDisenoCobro.TamanoTarjeta != value)
                {
                    PreferenciaDisenoCobro.TamanoTarjeta = (TamanoTarjeta)value;
                    OnPropertyChanged(nameof(DisenoTamanoTarjetaIndice));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Same index-to-enum pattern for image fit.
        /// </summary>
        public int DisenoAjusteImagenIndice
        {
            get => (int)PreferenciaDisenoCobro.AjusteImagen;
            set
            {
                if (value >= 0 && (int)PreferenciaDisenoCobro.AjusteImagen != value)
                {
                    PreferenciaDisenoCobro.AjusteImagen = (AjusteImagenCobro)value;
                    OnPropertyChanged(nameof(DisenoAjusteImagenIndice));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Same index-to-enum pattern for ticket width.
        /// </summary>
        public int DisenoAnchoTicketIndice
        {
            get => (int)PreferenciaDisenoCobro.AnchoTicket;
            set
            {
                if (value >= 0 && (int)PreferenciaDisenoCobro.AnchoTicket != value)
                {
                    PreferenciaDisenoCobro.AnchoTicket = (AnchoTicketCobro)value;
                    OnPropertyChanged(nameof(DisenoAnchoTicketIndice));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Same index-to-enum pattern for ticket density.
        /// </summary>
        public int DisenoDensidadTicketIndice
        {
            get => (int)PreferenciaDisenoCobro.DensidadTicket;
            set
            {
                if (value >= 0 && (int)PreferenciaDisenoCobro.DensidadTicket != value)
                {
                    PreferenciaDisenoCobro.DensidadTicket = (DensidadTicketCobro)value;
                    OnPropertyChanged(nameof(DisenoDensidadTicketIndice));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Radio pair for the ticket side. Only true acts, and each side notifies the other because
        /// both read LadoTicket.
        /// </summary>
        public bool DisenoLadoTicketEsDerecha
        {
            get => PreferenciaDisenoCobro.LadoTicket == LadoTicketCobro.Derecha;
            set
            {
                if (value && PreferenciaDisenoCobro.LadoTicket != LadoTicketCobro.Derecha)
                {
                    PreferenciaDisenoCobro.LadoTicket = LadoTicketCobro.Derecha;
                    OnPropertyChanged(nameof(DisenoLadoTicketEsDerecha));
                    OnPropertyChanged(nameof(DisenoLadoTicketEsIzquierda));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Left-side radio; it mirrors the right-side wrapper.
        /// </summary>
        public bool DisenoLadoTicketEsIzquierda
        {
            get => PreferenciaDisenoCobro.LadoTicket == LadoTicketCobro.Izquierda;
            set
            {
                if (value && PreferenciaDisenoCobro.LadoTicket != LadoTicketCobro.Izquierda)
                {
                    PreferenciaDisenoCobro.LadoTicket = LadoTicketCobro.Izquierda;
                    OnPropertyChanged(nameof(DisenoLadoTicketEsIzquierda));
                    OnPropertyChanged(nameof(DisenoLadoTicketEsDerecha));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Both banner flags are computed from the current BannersPublicidad count and are exact
        /// opposites of each other.
        /// </summary>
        public bool TieneBannersPublicidad => BannersPublicidad.Count > 0;
        public bool NoTieneBannersPublicidad => BannersPublicidad.Count == 0;

        /// <summary>
        /// The rotation interval is shown as an index: 5→0, 10→1, 15→2, 30→3, 60→4. Any other
        /// stored value displays as index 1.
        /// </summary>
        public int DisenoSegundosRotacionPublicidadIndice
        {
            get
            {
                return PreferenciaDisenoCobro.SegundosRotacionPublicidad switch
                {
                    5 => 0,
                    10 => 1,
                    15 => 2,
                    30 => 3,
                    60 => 4,
                    _ => 1
                };
            }
            // An unknown index maps to 10 seconds. For example, a stored 20 displays as index 1;
            // choosing index 1 then writes 10, because 10 differs from 20, and an auto-save
            // starts.
            set
            {
                int nuevoValor = value switch
                {
                    0 => 5,
                    1 => 10,
                    2 => 15,
                    3 => 30,
                    4 => 60,
                    _ => 10
                };

                if (PreferenciaDisenoCobro.SegundosRotacionPublicidad != nuevoValor)
                {
                    PreferenciaDisenoCobro.SegundosRotacionPublicidad = nuevoValor;
                    OnPropertyChanged(nameof(DisenoSegundosRotacionPublicidadIndice));
                    AutoGuardarAjustesDiseno();
                }
            }
        }

        /// <summary>
        /// Returns the ads folder under the user's local application data, creating it if it is
        /// missing. Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static string ObtenerRutaCarpetaPublicidad()
        {
            string carpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen",
                "publicidad"
            );
            if (!Directory.Exists(carpeta))
            {
                Directory.CreateDirectory(carpeta);
            }
            return carpeta;
        }
    }
}
