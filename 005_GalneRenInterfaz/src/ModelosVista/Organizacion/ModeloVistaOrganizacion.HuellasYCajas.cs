/*
 * Runs the organisation screen's fingerprint and till ("caja") features: removing and enrolling a
 * user's fingerprints, remembering which till grid columns are shown, and loading and filtering
 * the till list. Enrolment takes four samples through the biometric service, then either saves
 * them at once for an existing user or keeps them in `_huellasPendientesNuevo` and
 * `HuellasUsuario` until the new user is saved. Loading tills uses a version counter so only the
 * newest request updates `_todasCajas`. It first decides from session and local configuration
 * which till belongs to this PC, then adds peripheral and bound-PC details and decides again.
 * `FiltrarCajas` then rebuilds the visible `Cajas` collection from `_todasCajas`.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Seguridad;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    [RelayCommand]
    public async Task EliminarHuellaUsuarioAsync(DedoMano dedo)
    {
        // A user who is not yet saved has no stored fingerprints, so removal only drops the
        // pending capture and its placeholder row in memory, without asking the service or the
        // user.
        if (!EsEdicionUsuario || string.IsNullOrWhiteSpace(FormUsuarioId))
        {
            _huellasPendientesNuevo.RemoveAll(h => h.Dedo == dedo);
            var pHuella = HuellasUsuario.FirstOrDefault(h => h.Dedo == dedo);
            if (pHuella != null) HuellasUsuario.Remove(pHuella);
            MostrarExito("Huella removida.");
            return;
        }

        // A saved user with no biometric service returns here silently, with no message.
        if (_servicioBiometria == null) return;

        if (!Confirmar("Eliminar Huella Biométrica", $"¿Deseas desvincular y eliminar la huella del dedo {dedo.ObtenerDescripcion()} registrada para este colaborador?\n\nEl usuario ya no podrá identificarse en mostrador con este dedo.", true, "Sí, Eliminar", "Cancelar"))
            return;

        try
        {
            var res = await _servicioBiometria.EliminarHuellaUsuarioAsync(FormUsuarioId, dedo);
            if (res.EsExitoso)
            {
                // Reloading from storage, rather than removing the row locally, keeps
                // `HuellasUsuario` matching what the service actually holds.
                await CargarHuellasUsuarioAsync(FormUsuarioId);
                MostrarExito("Huella biométrica eliminada correctamente.");
            }
            else
            {
                MostrarError(res.Mensaje ?? "No se pudo eliminar la huella.");
            }
        }
        catch (Exception ex)
        {
            MostrarError($"Error al eliminar huella: {ex.Message}");
        }
    }

    [RelayCommand]
    public void AbrirModalEnrolamientoHuella()
    {
        // A name is required before the modal opens. This check does not need the user to be
        // saved, so new users can enrol before their first save.
        if (string.IsNullOrWhiteSpace(FormUsuarioNombre))
        {
            MostrarError("Por favor ingresa primero el nombre completo del colaborador antes de registrar su huella digital.");
            return;
        }

        // Clears every field left from an earlier session so the modal always starts at step 0
        // with no samples.
        _muestrasEnrolamiento.Clear();
        PasoEnrolamientoActual = 0;
        Paso1Completado = false;
        Paso2Completado = false;
        Paso3Completado = false;
        Paso4Completado = false;
        EnrolamientoExitoso = false;
        MensajeEstadoEnrolamiento = string.Empty;
        InstruccionEnrolamiento = "Selecciona el dedo a registrar y presiona 'Iniciar Registro'.";

        // Preselects the right index finger if it is in the list, otherwise the first option.
        DedoSeleccionadoOpcion = DedosDisponibles.FirstOrDefault(d => d.Dedo == DedoMano.IndiceDerecho) ?? DedosDisponibles.First();
        // The first enrolled finger is labelled as main and any later one as backup, based on how
        // many rows `HuellasUsuario` holds now.
        AliasDedoEnrolamiento = HuellasUsuario.Count == 0 ? "Dedo Principal" : "Dedo de Respaldo";
        // The subtitle is computed from other state, so the view is told to refresh it by hand.
        OnPropertyChanged(nameof(SubtituloModalEnrolamientoHuella));
        ModalEnrolamientoHuellaVisible = true;
    }

    [RelayCommand]
    public void CerrarModalEnrolamientoHuella()
    {
        // Cancelling stops the wait in a running `IniciarEnrolamientoAsync`. Setting the field to
        // null afterwards means a later cancel or dispose does not touch the disposed source
        // again.
        _ctsEnrolamiento?.Cancel();
        _ctsEnrolamiento?.Dispose();
        _ctsEnrolamiento = null;
        EstaCapturandoMuestraHuella = false;
        ModalEnrolamientoHuellaVisible = false;
    }

    [RelayCommand]
    public async Task IniciarEnrolamientoAsync()
    {
        if (_servicioBiometria == null)
        {
            MensajeEstadoEnrolamiento = "[ERROR] Servicio biométrico no disponible.";
            return;
        }

        if (DedoSeleccionadoOpcion == null)
        {
            MensajeEstadoEnrolamiento = "[AVISO] Selecciona un dedo de la lista.";
            return;
        }

        // Restarting clears the samples and step flags, so a retry never mixes samples from two
        // attempts.
        _muestrasEnrolamiento.Clear();
        Paso1Completado = false;
        Paso2Completado = false;
        Paso3Completado = false;
        Paso4Completado = false;
        EnrolamientoExitoso = false;

        // Any earlier enrolment's token is cancelled and replaced, so only this run keeps a live
        // token.
        _ctsEnrolamiento?.Cancel();
        _ctsEnrolamiento?.Dispose();
        _ctsEnrolamiento = new CancellationTokenSource();
        var tokenEnrolamiento = _ctsEnrolamiento.Token;

        // Four samples are taken in order, one per step, and each is appended to
        // `_muestrasEnrolamiento`. The step number is also passed to the capture call.
        for (int paso = 1; paso <= 4; paso++)
        {
            // A cancel that arrives between steps leaves the loop with fewer than four samples, so
            // nothing is saved below.
            if (tokenEnrolamiento.IsCancellationRequested) break;

            PasoEnrolamientoActual = paso;
            EstaCapturandoMuestraHuella = true;

            InstruccionEnrolamiento = paso switch
            {
                1 => "Lector activo: Apoya tu dedo en el cristal ahora (Paso 1 de 4)...",
                2 => "Levanta el dedo y vuelve a apoyarlo firmemente (Paso 2 de 4)...",
                3 => "Levanta el dedo y apóyalo nuevamente (Paso 3 de 4)...",
                4 => "Última muestra: apoya el dedo una vez más (Paso 4 de 4)...",
                _ => "Apoya el dedo en el sensor..."
            };

            MensajeEstadoEnrolamiento = "Luz azul activa. Esperando contacto del dedo sobre el cristal...";

            try
            {
                var tareaCaptura = _servicioBiometria.CapturarMuestraEnrolamientoAsync(paso);
                // Each step waits at most 15 seconds. The delay shares the enrolment token, so
                // closing the modal also ends the wait.
                var tareaTimeout = Task.Delay(15000, tokenEnrolamiento);

                // Whichever task finishes first wins. If the delay finishes first, the run ends
                // and the user must start again from step 1.
                var completada = await Task.WhenAny(tareaCaptura, tareaTimeout);
                if (completada == tareaTimeout)
                {
                    MensajeEstadoEnrolamiento = "[AVISO] Tiempo de espera agotado. Vuelve a iniciar el registro.";
                    EstaCapturandoMuestraHuella = false;
                    return;
                }

                // The capture has already completed at this point, so awaiting it only unwraps the
                // result or rethrows its exception.
                var resultado = await tareaCaptura;
                // A failed result or a missing sample byte array ends the whole run. The service's
                // own message is shown when it gives one.
                if (!resultado.EsExitoso || resultado.Datos?.BytesMuestra == null)
                {
                    MensajeEstadoEnrolamiento = $"[AVISO] {resultado.Mensaje ?? "No se pudo leer la muestra. Intenta de nuevo."}";
                    EstaCapturandoMuestraHuella = false;
                    return;
                }

                _muestrasEnrolamiento.Add(resultado.Datos.BytesMuestra);
                // Each step has its own flag, so the view can mark steps 1 to 4 one by one as each
                // sample arrives.
                switch (paso)
                {
                    case 1: Paso1Completado = true; break;
                    case 2: Paso2Completado = true; break;
                    case 3: Paso3Completado = true; break;
                    case 4: Paso4Completado = true; break;
                }

                MensajeEstadoEnrolamiento = $"[OK] Muestra {paso} de 4 capturada correctamente.";
                // A short pause lets the success text stay on screen before the next step's prompt
                // replaces it.
                await Task.Delay(350);
            }
            catch (OperationCanceledException)
            {
                MensajeEstadoEnrolamiento = "Registro cancelado.";
                EstaCapturandoMuestraHuella = false;
                return;
            }
            catch (Exception ex)
            {
                MensajeEstadoEnrolamiento = $"[ERROR] Error de lectura: {ex.Message}";
                EstaCapturandoMuestraHuella = false;
                return;
            }
        }

        EstaCapturandoMuestraHuella = false;

        // Saving happens only when all four samples were captured. Every early exit above returns
        // before this point.
        if (_muestrasEnrolamiento.Count == 4)
        {
            // Si el usuario ya existe (o es una edición activa), guardamos de forma automática e inmediata
            if (EsEdicionUsuario && !string.IsNullOrWhiteSpace(FormUsuarioId))
            {
                MensajeEstadoEnrolamiento = "Guardando plantilla cifrada con AES-256...";
                // The save is scoped to the session's business id, together with the user id, the
                // chosen finger and alias, and the four samples.
                var negocioId = _sesion.NegocioId;
                var resultadoGuardado = await _servicioBiometria.GuardarHuellaEnroladaAsync(
                    negocioId,
                    FormUsuarioId,
                    DedoSeleccionadoOpcion.Dedo,
                    _muestrasEnrolamiento,
                    AliasDedoEnrolamiento);

                // On failure the modal stays open with the error message, and
                // `EnrolamientoExitoso` stays false.
                if (resultadoGuardado.EsExitoso)
                {
                    EnrolamientoExitoso = true;
                    InstruccionEnrolamiento = "Huella registrada exitosamente.";
                    MensajeEstadoEnrolamiento = "[OK] La huella ha sido resguardada con cifrado militar AES-256 y está lista para iniciar sesión.";

                    // Recargar lista de huellas del usuario desde BD
                    await CargarHuellasUsuarioAsync(FormUsuarioId);
                }
                else
                {
                    MensajeEstadoEnrolamiento = $"[ERROR] {resultadoGuardado.Mensaje ?? "No se pudo guardar la huella en base de datos."}";
                }
            }
            else
            {
                // Modo alta de nuevo usuario: guardamos temporalmente en memoria y visualmente en la pestaña de Huellas
                EnrolamientoExitoso = true;
                // New-user mode stores the samples with the finger and alias so they can be linked
                // when the user is saved.
                InstruccionEnrolamiento = "Huella capturada.";
                MensajeEstadoEnrolamiento = "[OK] Huella capturada. Se vinculará al presionar 'Guardar Usuario'.";

                // Only one pending capture is kept per finger, so re-enrolling a finger replaces
                // the earlier samples.
                _huellasPendientesNuevo.RemoveAll(h => h.Dedo == DedoSeleccionadoOpcion.Dedo);
                // `ToList` copies the samples, because `_muestrasEnrolamiento` is cleared at the
                // start of the next enrolment.
                _huellasPendientesNuevo.Add(new HuellaPendienteNuevoUsuario(DedoSeleccionadoOpcion.Dedo, _muestrasEnrolamiento.ToList(), AliasDedoEnrolamiento));

                // Any row already shown for this finger is removed first, so the list shows at
                // most one row per finger.
                var huellaExistente = HuellasUsuario.FirstOrDefault(h => h.Dedo == DedoSeleccionadoOpcion.Dedo);
                if (huellaExistente != null) HuellasUsuario.Remove(huellaExistente);

                // Adds a placeholder row with a random id and an empty user id. Its alias is
                // marked as not yet saved.
                HuellasUsuario.Add(new DtoPlantillaHuella
                {
                    Id = Guid.NewGuid().ToString("N"),
                    UsuarioId = string.Empty,
                    Dedo = DedoSeleccionadoOpcion.Dedo,
                    AliasDedo = AliasDedoEnrolamiento + " (Pendiente de guardar)",
                    Activo = true,
                    CreadoEn = DateTime.UtcNow
                });
            }
        }
    }

    // ==========================================
    // PERSISTENCIA DE COLUMNAS DE CAJAS
    // ==========================================

    private async Task GuardarPreferenciaColumnaCajaAsync(string columna, bool valor)
    {
        // Failures are swallowed, so a preference that cannot be stored never interrupts the
        // column toggle.
        try
        {
            // Without a business id in the session nothing is written.
            if (!string.IsNullOrWhiteSpace(_sesion.NegocioId))
            {
                // Each column gets its own key with the column name appended. For example,
                // `columna` "bascula" with `valor` false stores "0" under
                // `ui.organizacion.cajas.col_bascula`.
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    _sesion.NegocioId,
                    $"ui.organizacion.cajas.col_{columna}",
                    valor ? "1" : "0");
            }
        }
        catch { }
    }

    /// <summary>
    /// A preference that is missing (null) leaves the current column flag unchanged. Any read error
    /// is ignored, so the current flags stay as they are.
    /// </summary>
    public async Task CargarPreferenciasColumnasCajasAsync()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_sesion.NegocioId))
            {
                var valPrefijo = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "ui.organizacion.cajas.col_prefijo");
                // Prefix and sequence columns use an opt-in test: only "1" shows them, and any
                // other stored value hides them.
                if (valPrefijo != null) MostrarColumnaPrefijoCaja = valPrefijo == "1";

                var valSecuencial = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "ui.organizacion.cajas.col_secuencial");
                if (valSecuencial != null) MostrarColumnaSecuencialCaja = valSecuencial == "1";

                var valImpresora = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "ui.organizacion.cajas.col_impresora");
                // Printer, scale and drawer columns use an opt-out test: only "0" hides them, and
                // any other stored value shows them.
                if (valImpresora != null) MostrarColumnaImpresoraCaja = valImpresora != "0";

                var valBascula = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "ui.organizacion.cajas.col_bascula");
                if (valBascula != null) MostrarColumnaBasculaCaja = valBascula != "0";

                var valCajon = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "ui.organizacion.cajas.col_cajon");
                if (valCajon != null) MostrarColumnaCajonCaja = valCajon != "0";
            }
        }
        catch { }
    }

    private async Task CargarCajasPorSucursalAsync(string? sucursalId)
    {
        // Each call takes a new version number. After the awaits, a result whose number is no
        // longer current is thrown away, so an older, slower load cannot overwrite a newer one.
        var version = Interlocked.Increment(ref _versionCargaCajas);
        // An empty or null branch id is passed as null. Inactive tills are included so the status
        // filter can show them.
        var lista = (await _repositorioNegocio.ListarCajasPorSucursalAsync(string.IsNullOrEmpty(sucursalId) ? null : sucursalId, incluirInactivas: true)).ToList();

        var negocioId = _sesion.NegocioId;
        var hwidLocal = GeneradorHardwareId.ObtenerHardwareId();

        var configLocal = ConfiguracionConexionLocal.Cargar();
        // Stations whose role is one of the two administrative roles (compared ignoring case)
        // never mark any till as local.
        var esModoSoloAdmin = string.Equals(configLocal.RolEstacion, "cliente_administrativo", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(configLocal.RolEstacion, "servidor_administrativo", StringComparison.OrdinalIgnoreCase);

        // First pass: a till counts as local if its id matches the session's till, the till id
        // field in the modal, or the terminal id in local configuration. Ids are trimmed and
        // compared ignoring case.
        foreach (var caja in lista)
        {
            var coincideSesion = !string.IsNullOrWhiteSpace(_sesion?.CajaId) && string.Equals(caja.CajaId.Trim(), _sesion.CajaId.Trim(), StringComparison.OrdinalIgnoreCase);
            var coincideModal = !string.IsNullOrWhiteSpace(CajaTerminalId) && string.Equals(caja.CajaId.Trim(), CajaTerminalId.Trim(), StringComparison.OrdinalIgnoreCase);
            bool esLocal;
            if (esModoSoloAdmin)
            {
                esLocal = false;
            }
            else
            {
                esLocal = coincideSesion || coincideModal ||
                          (!string.IsNullOrWhiteSpace(configLocal.TerminalCajaId) && string.Equals(caja.CajaId.Trim(), configLocal.TerminalCajaId.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            caja.EsTerminalLocal = esLocal;

            // A local till gets this PC's machine name, hardware id and Windows user, so the grid
            // can show the binding before the slower lookups finish.
            if (caja.EsTerminalLocal)
            {
                caja.NombreEquipoVinculado = Environment.MachineName;
                caja.HwidEquipoVinculado = hwidLocal;
                caja.UsuarioWindowsVinculado = Environment.UserName;
                caja.EquipoVinculadoInfo = $"Equipo: {Environment.MachineName}";
            }
        }

        // If a newer load has started, this one stops before touching `_todasCajas`.
        if (version != _versionCargaCajas) return;

        _todasCajas.Clear();
        _todasCajas.AddRange(lista);
        // The list is shown and licence metrics are updated before the peripheral details arrive.
        // The details are added afterwards in place.
        FiltrarCajas();
        ActualizarMetricasLicencia();
        try
        {
            var prefsTerminales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(negocioId))
            {
                // All preferences whose module starts with "terminal_" are read once and then
                // shared read-only by every till's task.
                var dict = await _repositorioPreferencias.ObtenerTodasPorModuloAsync(negocioId, "terminal_");
                prefsTerminales = dict;
            }

            // Each till's task fills in only its own `Caja`, and the tasks run at the same time.
            var tareas = lista.Select(async caja =>
            {
                if (_servicioConfiguracionPerifericos != null && !string.IsNullOrEmpty(negocioId))
                {
                    var resCfg = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(negocioId, caja.CajaId);
                    // Printer, scale and drawer details are copied only when the configuration
                    // call succeeds. Each part is copied only when it is present.
                    if (resCfg.IsExito && resCfg.Datos != null)
                    {
                        if (resCfg.Datos.Impresora != null)
                        {
                            caja.ImpresoraNombre = resCfg.Datos.Impresora.NombreOIp;
                            // Any paper width other than the 58 mm value is shown as "80mm".
                            caja.ImpresoraAncho = resCfg.Datos.Impresora.AnchoPapel == GalneRen.Nucleo.Dominio.Entidades.AnchoPapelImpresora.Mm58 ? "58mm" : "80mm";
                        }
                        if (resCfg.Datos.Bascula != null)
                        {
                            caja.BasculaTipo = resCfg.Datos.Bascula.Tipo.ToString();
                            caja.BasculaMarca = resCfg.Datos.Bascula.Marca.ToString();
                            caja.BasculaPuertoCom = resCfg.Datos.Bascula.PuertoCom;
                        }
                        if (resCfg.Datos.Cajon != null)
                        {
                            caja.CajonHabilitado = resCfg.Datos.Cajon.Habilitado;
                            caja.CajonModo = resCfg.Datos.Cajon.Modo.ToString();
                        }
                    }
                }

                if (prefsTerminales.Count > 0)
                {
                    // Bound-PC details are found by the till id first. If none are found, they are
                    // looked up through the till's stored hardware id.
                    prefsTerminales.TryGetValue($"terminal_info_caja_{caja.CajaId}", out var jsonInfo);
                    prefsTerminales.TryGetValue($"terminal_caja_{caja.CajaId}_hwid", out var hwid);

                    if (string.IsNullOrWhiteSpace(jsonInfo) && !string.IsNullOrWhiteSpace(hwid))
                    {
                        prefsTerminales.TryGetValue($"terminal_info_{hwid.Trim()}", out jsonInfo);
                    }

                    if (!string.IsNullOrWhiteSpace(jsonInfo))
                    {
                        // Bad JSON is ignored, and the till keeps whatever binding details it
                        // already had.
                        try
                        {
                            using var json = System.Text.Json.JsonDocument.Parse(jsonInfo);
                            if (json.RootElement.TryGetProperty("NombreEquipo", out var ne))
                                caja.NombreEquipoVinculado = ne.GetString();
                            if (json.RootElement.TryGetProperty("HardwareId", out var hw))
                                caja.HwidEquipoVinculado = hw.GetString();
                            if (json.RootElement.TryGetProperty("UsuarioWindows", out var uw))
                                caja.UsuarioWindowsVinculado = uw.GetString();

                            // When the JSON gives no machine name, the label falls back to a
                            // generic "PC Vinculada".
                            caja.EquipoVinculadoInfo = !string.IsNullOrWhiteSpace(caja.NombreEquipoVinculado) ? $"Equipo: {caja.NombreEquipoVinculado}" : "PC Vinculada";
                        }
                        catch { }
                    }
                    else if (!string.IsNullOrWhiteSpace(hwid))
                    {
                        // When only a hardware id is known, the PC is named after this machine if
                        // the id matches the local one, and as a LAN client otherwise.
                        caja.HwidEquipoVinculado = hwid.Trim();
                        caja.NombreEquipoVinculado = string.Equals(caja.HwidEquipoVinculado, hwidLocal.Trim(), StringComparison.OrdinalIgnoreCase) ? Environment.MachineName : "PC Cliente (LAN)";
                        caja.EquipoVinculadoInfo = $"Equipo: {caja.NombreEquipoVinculado}";
                    }
                }

                // Second pass: the session's till is always local. A till bound to a different
                // hardware id counts as remote and can never be marked local.
                var esLocal = !string.IsNullOrWhiteSpace(_sesion?.CajaId) && string.Equals(caja.CajaId.Trim(), _sesion.CajaId.Trim(), StringComparison.OrdinalIgnoreCase);
                var esRemoto = !esLocal &&
                               !string.IsNullOrWhiteSpace(caja.HwidEquipoVinculado) &&
                               !string.Equals(caja.HwidEquipoVinculado.Trim(), hwidLocal.Trim(), StringComparison.OrdinalIgnoreCase);

                bool esTerminalLocalFinal = false;
                if (esModoSoloAdmin)
                {
                    esTerminalLocalFinal = false;
                }
                else
                {
                    if (esLocal)
                    {
                        esTerminalLocalFinal = true;
                    }
                    else if (!esRemoto)
                    {
                        // An unbound till, or one bound to this PC, counts as local if its
                        // hardware id, the modal's till id or the configured terminal id matches.
                        bool coincideHardware = !string.IsNullOrWhiteSpace(caja.HwidEquipoVinculado) && string.Equals(caja.HwidEquipoVinculado.Trim(), hwidLocal.Trim(), StringComparison.OrdinalIgnoreCase);
                        bool coincideModal = !string.IsNullOrWhiteSpace(CajaTerminalId) && string.Equals(caja.CajaId.Trim(), CajaTerminalId.Trim(), StringComparison.OrdinalIgnoreCase);
                        bool coincidePrefijo = !string.IsNullOrWhiteSpace(configLocal.TerminalCajaId) && string.Equals(caja.CajaId.Trim(), configLocal.TerminalCajaId.Trim(), StringComparison.OrdinalIgnoreCase);
                        if (coincideHardware || coincideModal || coincidePrefijo)
                        {
                            esTerminalLocalFinal = true;
                        }
                    }
                }
                // This result replaces the first pass's value, because the hardware id loaded from
                // preferences can change the answer.
                caja.EsTerminalLocal = esTerminalLocalFinal;

                if (caja.EsTerminalLocal)
                {
                    caja.NombreEquipoVinculado = Environment.MachineName;
                    caja.HwidEquipoVinculado = hwidLocal;
                    caja.UsuarioWindowsVinculado = Environment.UserName;
                    caja.EquipoVinculadoInfo = $"Equipo: {Environment.MachineName}";
                }
            });

            // The list is refiltered only if no newer load has started, so text searches also
            // match the added printer, scale and equipment names.
            await Task.WhenAll(tareas);
            if (version == _versionCargaCajas)
            {
                FiltrarCajas();
            }
        }
        catch (Exception ex)
        {
            // Enrichment errors are only logged. The till list shown after the first pass stays on
            // screen.
            Serilog.Log.Warning(ex, "Error al enriquecer periféricos de cajas");
        }
    }

    public void FiltrarCajas()
    {
        // The search text is trimmed and lowercased with the invariant culture, and each field is
        // lowercased the same way, so the match ignores case.
        var query = TextoBusquedaCaja?.Trim().ToLowerInvariant() ?? string.Empty;

        IEnumerable<Caja> filtradas = _todasCajas;

        // "activas" keeps tills that are active and not deleted, "inactivas" keeps the rest, and
        // any other value keeps all tills.
        if (FiltroEstadoCajas == "activas")
            filtradas = filtradas.Where(c => c.Activo && !c.EliminadoEn.HasValue);
        else if (FiltroEstadoCajas == "inactivas")
            filtradas = filtradas.Where(c => !c.Activo || c.EliminadoEn.HasValue);

        if (!string.IsNullOrWhiteSpace(query))
        {
            // A till matches if any of these fields contains the text. Empty fields never match.
            // For example, "58" matches no printer width but would match a printer named
            // "EPSON-58".
            filtradas = filtradas.Where(c =>
                (c.Nombre?.ToLowerInvariant().Contains(query) ?? false) ||
                (c.Prefijo?.ToLowerInvariant().Contains(query) ?? false) ||
                (c.SucursalNombre?.ToLowerInvariant().Contains(query) ?? false) ||
                (c.ImpresoraNombre?.ToLowerInvariant().Contains(query) ?? false) ||
                (c.BasculaMarca?.ToLowerInvariant().Contains(query) ?? false) ||
                (c.NombreEquipoVinculado?.ToLowerInvariant().Contains(query) ?? false) ||
                (c.Estado?.ToLowerInvariant().Contains(query) ?? false)
            );
        }

        // The query is fully evaluated before `Cajas` is cleared, so the bound collection is
        // rebuilt in a single pass.
        var resultados = filtradas.ToList();

        Cajas.Clear();
        foreach (var c in resultados)
        {
            Cajas.Add(c);
        }

        // The count and the empty-state flag come from the filtered list, not from all loaded
        // tills.
        TotalCajas = Cajas.Count;
        NoHayCajas = Cajas.Count == 0;
    }
}
