/*
 * Commands in this part of the organization view model bind this computer to a cash register
 * (caja), unbind it, free a register bound to another computer, and save or deactivate registers.
 * Each command first runs guards: a null argument, a missing business id, the Admin role, an open
 * shift, or offline sales still waiting to be sent. It then asks for confirmation and does its
 * writes inside EjecutarSeguroAsync. A binding is stored in the local connection config and in
 * business-scoped preferences that map both ways: terminal_hwid_{hwid} holds the caja id, and
 * terminal_caja_{id}_hwid holds the hwid. The bind and unbind commands keep both sides of that map
 * and the shared CajaTerminalId, _todasCajas and session state consistent.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Seguridad;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// The CommunityToolkit generator drops the Async suffix and exposes this as
    /// FijarComoTerminalLocalCommand, which takes the target Caja as its parameter.
    /// </summary>
    [RelayCommand]
    public async Task FijarComoTerminalLocalAsync(GalneRen.Nucleo.Dominio.Entidades.Caja caja)
    {
        // The command returns silently without a caja or business id, because every preference key
        // below is scoped by negocioId.
        if (caja == null) return;
        string negocioId = _sesion.NegocioId;
        if (string.IsNullOrEmpty(negocioId)) return;

        ConfiguracionConexionLocal configActual = ConfiguracionConexionLocal.Cargar();
        // The current binding is the first non-blank value among the view model's CajaTerminalId,
        // the session's CajaId and the config file's TerminalCajaId; for example, an empty
        // CajaTerminalId and session "C1" give "C1".
        string cajaActualId = !string.IsNullOrWhiteSpace(CajaTerminalId) ? CajaTerminalId :
                              !string.IsNullOrWhiteSpace(_sesion.CajaId) ? _sesion.CajaId :
                              configActual.TerminalCajaId;

        // The comparison trims and ignores case, so " c1" matches "C1"; re-selecting the already
        // bound caja only shows a notice and writes nothing.
        if (!string.IsNullOrWhiteSpace(cajaActualId) &&
            string.Equals(cajaActualId.Trim(), caja.CajaId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            ModalConfirmacionGalneRen.MostrarAviso(
                "Terminal ya Asignada",
                $"Esta computadora ya se encuentra vinculada a la caja '{caja.Nombre}'.",
                false, "Entendido", null, null);
            return;
        }

        // An open shift on the currently bound caja blocks reassignment. A shift counts as open
        // only when the lookup succeeds with data, so a failed lookup or a null _servicioCaja lets
        // the flow continue.
        if (!string.IsNullOrWhiteSpace(cajaActualId) && _servicioCaja != null)
        {
            ResultadoOperacion<TurnoCaja> turnoPreviaRes = await _servicioCaja.ObtenerTurnoActivoAsync(cajaActualId);
            if (turnoPreviaRes.IsExito && turnoPreviaRes.Datos != null)
            {
                // The name comes from the loaded list with an exact id match; if no caja matches,
                // generic text is shown instead.
                string cajaPreviaNombre = _todasCajas.FirstOrDefault(c => c.CajaId == cajaActualId)?.Nombre ?? "la caja asignada";
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Turno de Caja Abierto",
                    $"Esta computadora tiene un turno de cobro abierto en este momento en '{cajaPreviaNombre}'.\n\n" +
                    "Para poder cambiar de caja o reasignar este equipo, primero debes cerrar el turno y realizar el Corte de Caja (Corte Z).\n\n" +
                    "Esto garantiza que el dinero en efectivo del cajón y las ventas del turno queden debidamente cuadrados y registrados.",
                    true, "Entendido", null, null);
                return;
            }
        }

        // This applies only to LAN clients with unsent offline sales. A disconnected client is
        // stopped, while a connected one tries to push the sales first. A failed push is only
        // logged, and the binding goes on.
        if (_servicioEstado?.EsClienteLan == true && _servicioEstado.VentasPendientesSync > 0)
        {
            if (_servicioEstado.EstadoActual == EstadoConexionServidor.Desconectado)
            {
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Ventas Pendientes de Envío",
                    $"Esta computadora tiene {_servicioEstado.VentasPendientesSync} venta(s) realizadas sin conexión pendientes de enviar a la Caja Principal.\n\n" +
                    $"Debes conectarte a la red local para que se envíen antes de reasignar este equipo a otra caja.",
                    true, "Entendido", null, null);
                return;
            }
            else if (_servicioSincronizacionLan != null)
            {
                try
                {
                    await _servicioSincronizacionLan.SincronizarVentasLocalesAServidorAsync();
                }
                catch (Exception exSincLan)
                {
                    Serilog.Log.Warning(exSincLan, "Error al sincronizar ventas locales pendientes antes de reasignar terminal local");
                }
            }
        }

        // When the target caja is bound to another named computer and has an open shift there, it
        // cannot be transferred here until that computer closes the shift.
        if (caja.EsTerminalRemotaVinculada && !string.IsNullOrWhiteSpace(caja.NombreEquipoVinculado) && _servicioCaja != null)
        {
            ResultadoOperacion<TurnoCaja> turnoEnOtroEquipoRes = await _servicioCaja.ObtenerTurnoActivoAsync(caja.CajaId);
            if (turnoEnOtroEquipoRes.IsExito && turnoEnOtroEquipoRes.Datos != null)
            {
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Turno de Caja Abierto en Otro Equipo",
                    $"La caja '{caja.Nombre}' se encuentra actualmente vinculada a '{caja.NombreEquipoVinculado}' y tiene un turno de cobro abierto.\n\n" +
                    $"No es posible transferir este equipo mientras el turno permanezca abierto en '{caja.NombreEquipoVinculado}'.\n\n" +
                    $"Primero debe realizarse el Corte de Caja (Corte Z) en dicha computadora.",
                    true, "Entendido", null, null);
                return;
            }
        }

        // The branch suffix is added only when the caja has a branch name, so the question reads
        // "operar como 'Caja 1' (Sucursal: Centro)" or just "'Caja 1'".
        string infoAdicional = !string.IsNullOrWhiteSpace(caja.SucursalNombre) ? $" (Sucursal: {caja.SucursalNombre})" : string.Empty;
        string titulo = "Vincular este Equipo a Caja";
        string mensaje = $"¿Desea vincular esta computadora física para operar como '{caja.Nombre}'{infoAdicional}?\n\n" +
                         $"Al confirmar:\n" +
                         $"• GalneRen recordará que este equipo es esta terminal y la preseleccionará al iniciar sesión.\n" +
                         $"• En esta computadora se utilizarán la impresora térmica y la báscula configuradas para esta caja.";

        // A caja already bound to another computer gets transfer wording instead, with the same
        // confirmation flow.
        if (caja.EsTerminalRemotaVinculada && !string.IsNullOrWhiteSpace(caja.NombreEquipoVinculado))
        {
            titulo = "Transferir Asignación de Caja";
            mensaje = $"Esta caja se encuentra actualmente vinculada a la computadora '{caja.NombreEquipoVinculado}'.\n\n" +
                      $"¿Deseas transferir la asignación para que esta computadora sea la nueva terminal autorizada?\n\n" +
                      $"Al transferirla, la otra computadora quedará libre para asignarse a otra caja.";
        }

        // No config or preference has been written before this point, so cancelling leaves the
        // binding unchanged.
        if (!Confirmar(titulo, mensaje, false, "Confirmar", "Cancelar"))
            return;

        // All writes run through EjecutarSeguroAsync, which is passed the message to use if the
        // work fails.
        await EjecutarSeguroAsync(async () =>
        {
            // The config-file update has its own try with an empty catch, so failing to load or
            // save the local config does not stop the preference writes below.
            try
            {
                ConfiguracionConexionLocal configLocal = ConfiguracionConexionLocal.Cargar();
                configLocal.TerminalCajaId = caja.CajaId;
                configLocal.TerminalCajaNombre = caja.Nombre;
                
                // The branch fields are overwritten only when the caja has a SucursalId; otherwise
                // the config keeps its previous branch.
                if (!string.IsNullOrEmpty(caja.SucursalId))
                {
                    configLocal.TerminalSucursalId = caja.SucursalId;
                    configLocal.TerminalSucursalNombre = caja.SucursalNombre;
                }

                // A station in the ServidorAdministrativo role is switched to Servidor when it
                // takes a caja; unbinding sets a principal station back to the administrative
                // role.
                if (string.Equals(configLocal.RolEstacion, GalneRen.Nucleo.Dominio.Enumeraciones.RolEstacion.ServidorAdministrativo.ObtenerDescripcion(), 
                    StringComparison.OrdinalIgnoreCase))
                {
                    configLocal.RolEstacion = GalneRen.Nucleo.Dominio.Enumeraciones.RolEstacion.Servidor.ObtenerDescripcion();
                }

                configLocal.Guardar();
            }
            catch
            {
            }

            // The hardware id keys this machine in preferences, and the hardware sheet is
            // serialized to JSON so the same text can be stored under both the hwid and the caja
            // keys.
            string hwid = GeneradorHardwareId.ObtenerHardwareId();
            FichaHardwareTerminalDto ficha = GeneradorHardwareId.ObtenerFichaHardware();
            string fichaJson = System.Text.Json.JsonSerializer.Serialize(ficha);

            // Any other loaded caja whose bound hwid matches this machine (ignoring case) is found
            // here, so that the machine does not stay bound to two cajas.
            List<GalneRen.Nucleo.Dominio.Entidades.Caja> cajasAntiguasConFicha = _todasCajas
                .Where(c => c.CajaId != caja.CajaId && 
                            string.Equals(c.HwidEquipoVinculado, hwid, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each old caja is cleared both in preferences and in memory, so the list reflects the
            // change even before the reload at the end.
            foreach (GalneRen.Nucleo.Dominio.Entidades.Caja cAnt in cajasAntiguasConFicha)
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{cAnt.CajaId}_hwid", string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_caja_{cAnt.CajaId}", string.Empty);
                cAnt.HwidEquipoVinculado = null;
                cAnt.NombreEquipoVinculado = null;
                cAnt.EquipoVinculadoInfo = null;
                cAnt.EsTerminalLocal = false;
            }

            // The reverse key may name a caja that is not in _todasCajas. If it names a different
            // caja, that caja's keys are cleared: for example, a stored "C2" while binding "C5"
            // clears terminal_caja_C2_hwid and terminal_info_caja_C2.
            string cajaPreviaHwid = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_hwid_{hwid}");
            if (!string.IsNullOrWhiteSpace(cajaPreviaHwid) && 
                !string.Equals(cajaPreviaHwid.Trim(), caja.CajaId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{cajaPreviaHwid.Trim()}_hwid", string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_caja_{cajaPreviaHwid.Trim()}", string.Empty);
            }

            // These calls write both directions of the map, the branch, and the hardware sheet
            // under the hwid and the caja.
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_hwid_{hwid}", caja.CajaId);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_sucursal_hwid_{hwid}", caja.SucursalId);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_{hwid}", fichaJson);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_caja_{caja.CajaId}", fichaJson);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{caja.CajaId}_hwid", hwid);
            // The "desvinculada" markers, which unbinding and remote release set to a timestamp,
            // are cleared for this hwid and caja, so both read as bound again.
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_desvinculada_{hwid}", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{caja.CajaId}_desvinculada", string.Empty);

            // The config is reloaded rather than reusing configLocal, so this check reads what was
            // actually saved after the possible role change above.
            ConfiguracionConexionLocal configConfirmacion = ConfiguracionConexionLocal.Cargar();
            if (configConfirmacion.EsServidorPrincipal)
            {
                // The business-wide terminal_caja_id and terminal_sucursal_id are written only
                // from a principal server.
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "terminal_caja_id", caja.CajaId);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "terminal_sucursal_id", caja.SucursalId);
            }
            
            // The view model and session are updated before the notifications, so listeners that
            // refresh the catalog, stock, shift and session already see the new caja.
            CajaTerminalId = caja.CajaId;
            SucursalTerminalId = caja.SucursalId;
            _sesion.ActualizarCajaYSucursal(caja.CajaId, caja.Nombre, caja.SucursalId, caja.SucursalNombre);
            _notificador?.NotificarCatalogoModificado();
            _notificador?.NotificarStockModificado();
            _notificador?.NotificarTurnoCajaModificado();
            _notificador?.NotificarSesionUsuarioCambiada();

            Serilog.Log.Information("Terminal vinculada con éxito. Caja: {Caja}, HWID: {Hwid}, Ficha: {Ficha}", caja.Nombre, hwid, ficha.ResumenLegible);

            // The assignment and the caja list are reloaded for the currently selected branch
            // filter, and the success message comes last, after every write has finished.
            await CargarAsignacionTerminalAsync();
            await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
            MostrarExito($"[OK] Esta computadora física ha sido vinculada como '{caja.Nombre}'.");
        }, "Ocurrió un error al procesar la solicitud");
    }

    /// <summary>
    /// Exposed as DesvincularTerminalLocalCommand; this removes this computer's own caja binding.
    /// </summary>
    [RelayCommand]
    public async Task DesvincularTerminalLocalAsync()
    {
        string negocioId = _sesion.NegocioId;
        if (string.IsNullOrEmpty(negocioId)) return;

        // Only an Admin may unbind; other users get a notice and nothing changes.
        if (!_sesion.TieneRol(RolUsuario.Admin))
        {
            ModalConfirmacionGalneRen.MostrarAviso(
                "Acción No Permitida",
                "Solo un Administrador tiene autorización para desvincular o reconfigurar las cajas de cobro.",
                true, "Entendido", null, null);
            return;
        }

        ConfiguracionConexionLocal configLocal = ConfiguracionConexionLocal.Cargar();
        // The same priority order as in binding picks the caja whose open shift would block
        // unbinding.
        string cajaActualId = !string.IsNullOrWhiteSpace(CajaTerminalId) ? CajaTerminalId :
                              !string.IsNullOrWhiteSpace(_sesion.CajaId) ? _sesion.CajaId :
                              configLocal.TerminalCajaId;

        if (!string.IsNullOrEmpty(cajaActualId) && _servicioCaja != null)
        {
            ResultadoOperacion<TurnoCaja> turnoPreviaRes = await _servicioCaja.ObtenerTurnoActivoAsync(cajaActualId);
            if (turnoPreviaRes.IsExito && turnoPreviaRes.Datos != null)
            {
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Turno de Caja Abierto",
                    $"No es posible desvincular este equipo porque tiene un turno de caja abierto en este momento.\n\n" +
                    $"Para poder desvincular la terminal, primero debes realizar el Corte de Caja.",
                    true, "Entendido", null, null);
                return;
            }
        }

        // The same offline-sales rule applies: a disconnected LAN client is stopped, a connected
        // one tries to sync, and sync errors are only logged.
        if (_servicioEstado?.EsClienteLan == true && _servicioEstado.VentasPendientesSync > 0)
        {
            if (_servicioEstado.EstadoActual == EstadoConexionServidor.Desconectado)
            {
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Ventas Pendientes de Envío",
                    $"Esta computadora tiene {_servicioEstado.VentasPendientesSync} venta(s) realizadas sin conexión pendientes de enviar a la Caja Principal.\n\n" +
                    $"Debes conectarte a la red local para que se envíen antes de desvincular este equipo.",
                    true, "Entendido", null, null);
                return;
            }
            else if (_servicioSincronizacionLan != null)
            {
                try
                {
                    await _servicioSincronizacionLan.SincronizarVentasLocalesAServidorAsync();
                }
                catch (Exception exSincLan)
                {
                    Serilog.Log.Warning(exSincLan, "Error al sincronizar ventas locales pendientes antes de desvincular terminal local");
                }
            }
        }

        // This flag is captured from the config loaded before confirmation. It picks the message
        // wording, the role change, whether terminal_caja_id is cleared, and the success text.
        bool esPrincipal = configLocal.EsServidorPrincipal;

        string mensaje = esPrincipal
            ? "¿Deseas desvincular la caja de esta computadora para que opere como Computadora Central / Oficina?\n\n" +
              "Al confirmar:\n" +
              "• Este equipo dejará de tener una caja de cobro fija asignada.\n" +
              "• Podrás utilizarlo para tareas de oficina o reasignar otra caja en cualquier momento."
            : "¿Deseas desvincular la caja asignada a esta computadora?\n\n" +
              "Al confirmar:\n" +
              "• Este equipo dejará de tener una caja de cobro fija asignada.\n" +
              "• Podrás volver a asignarle una caja cuando lo desees.";

        string titulo = "Desvincular Caja de este Equipo";

        if (!Confirmar(titulo, mensaje, false, "Confirmar", "Cancelar"))
            return;

        await EjecutarSeguroAsync(async () =>
        {
            // The config's caja fields are nulled, and a principal server is set to the
            // administrative role. As with binding, a config failure is swallowed and the
            // preference writes still run.
            try
            {
                configLocal.TerminalCajaId = null;
                configLocal.TerminalCajaNombre = null;

                if (esPrincipal)
                {
                    configLocal.RolEstacion = "servidor_administrativo";
                }

                configLocal.Guardar();
            }
            catch
            {
            }

            string hwid = GeneradorHardwareId.ObtenerHardwareId();
            // The caja-keyed entries below use CajaTerminalId only, not the fallback chain above,
            // so they are cleared only when this view model holds a bound caja id.
            string cajaAnterior = CajaTerminalId;

            // The hwid side of the map and the hardware sheet are cleared for this machine.
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_hwid_{hwid}", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_{hwid}", string.Empty);
            // Binding writes the business-wide terminal_caja_id only on a principal server, so only
            // a principal server clears it.
            if (esPrincipal)
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "terminal_caja_id", string.Empty);
            }

            if (!string.IsNullOrEmpty(cajaAnterior))
            {
                // The caja side of the map is cleared, and the caja is stamped with the current
                // UTC time in round-trip "O" format as its unbind marker; a later binding clears
                // this marker.
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_caja_{cajaAnterior}", string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{cajaAnterior}_hwid", string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{cajaAnterior}_desvinculada", DateTime.UtcNow.ToString("O"));
            }

            // The ids become empty strings, not null, in both the view model and the session.
            CajaTerminalId = string.Empty;
            SucursalTerminalId = string.Empty;
            _sesion.ActualizarCaja(string.Empty, string.Empty);
            _notificador?.NotificarCatalogoModificado();
            _notificador?.NotificarStockModificado();
            _notificador?.NotificarTurnoCajaModificado();
            _notificador?.NotificarSesionUsuarioCambiada();

            Serilog.Log.Information("Terminal desvinculada. HWID: {Hwid}", hwid);

            // The reload and notifications mirror binding, so other screens drop the old caja.
            await CargarAsignacionTerminalAsync();
            await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);

            string mensajeExito = esPrincipal
                ? "[OK] Esta computadora ahora opera como Computadora Central / Oficina (sin caja de cobro asignada)."
                : "[OK] Se desvinculó la caja de este equipo.";

            MostrarExito(mensajeExito);
        }, "Ocurrió un error al procesar la solicitud");
    }

    /// <summary>
    /// Exposed as LiberarCajaRemotaCommand; an Admin uses it to free a caja bound to any computer,
    /// without touching this machine's config file.
    /// </summary>
    [RelayCommand]
    public async Task LiberarCajaRemotaAsync(GalneRen.Nucleo.Dominio.Entidades.Caja caja)
    {
        if (caja == null) return;
        string negocioId = _sesion.NegocioId;
        if (string.IsNullOrEmpty(negocioId)) return;

        if (!_sesion.TieneRol(RolUsuario.Admin))
        {
            ModalConfirmacionGalneRen.MostrarAviso(
                "Acción No Permitida",
                "Solo un Administrador tiene autorización para desvincular o liberar terminales de cobro.",
                true, "Entendido", null, null);
            return;
        }

        // An open shift on the caja blocks release whatever computer it is bound to; the bound
        // computer's name is used in the notice when known.
        if (_servicioCaja != null)
        {
            ResultadoOperacion<TurnoCaja> turnoRes = await _servicioCaja.ObtenerTurnoActivoAsync(caja.CajaId);
            if (turnoRes.IsExito && turnoRes.Datos != null)
            {
                string equipoStr = !string.IsNullOrWhiteSpace(caja.NombreEquipoVinculado) ? caja.NombreEquipoVinculado : "la terminal asignada";
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Turno de Caja Abierto",
                    $"La caja '{caja.Nombre}' tiene un turno de cobro abierto actualmente en '{equipoStr}'.\n\n" +
                    $"No es posible desvincularla remotamente mientras el turno esté en operación.\n\n" +
                    $"El cajero en dicha terminal debe cerrar el turno y realizar el Corte de Caja antes de poder liberar esta terminal.",
                    true, "Entendido", null, null);
                return;
            }
        }

        // The fallback text keeps the confirmation readable when the caja has no bound computer
        // name.
        string equipoVinculadoStr = !string.IsNullOrWhiteSpace(caja.NombreEquipoVinculado) ? caja.NombreEquipoVinculado : "la terminal asignada";

        if (!Confirmar(
            "Desvincular Terminal",
            $"¿Deseas desvincular la terminal '{equipoVinculadoStr}' de la caja '{caja.Nombre}'?\n\n" +
            $"Al desvincularla:\n" +
            $"• La caja quedará libre y disponible para reasignarse a cualquier computadora.\n" +
            $"• Las ventas que este equipo haya registrado mientras estuvo sin conexión se mantienen seguras y se enviarán a la Caja Principal en cuanto vuelva a conectarse a la red.",
            false, "Confirmar", "Cancelar"))
            return;

        await EjecutarSeguroAsync(async () =>
        {
            // The hwid is resolved before the caja keys are cleared: the in-memory
            // HwidEquipoVinculado wins, and the stored preference is the fallback, which would be
            // lost if it were read after the write below.
            string hwidPreferenciaActual = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_caja_{caja.CajaId}_hwid");
            string hwidTarget = !string.IsNullOrWhiteSpace(caja.HwidEquipoVinculado) ? caja.HwidEquipoVinculado : hwidPreferenciaActual;

            // The caja side is cleared and stamped with a UTC "O" timestamp, which binding later
            // clears when the caja is taken again.
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_caja_{caja.CajaId}", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{caja.CajaId}_hwid", string.Empty);
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{caja.CajaId}_desvinculada", DateTime.UtcNow.ToString("O"));

            // The hwid side, including its branch and unbind marker, is touched only when some
            // hwid was found; otherwise only the caja side is freed.
            if (!string.IsNullOrWhiteSpace(hwidTarget))
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_hwid_{hwidTarget}", string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_sucursal_hwid_{hwidTarget}", string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_{hwidTarget}", string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_desvinculada_{hwidTarget}", DateTime.UtcNow.ToString("O"));
            }

            // The in-memory caja is cleared so the row shows as free after the list reload;
            // EsTerminalLocal is left unchanged here.
            caja.NombreEquipoVinculado = null;
            caja.HwidEquipoVinculado = null;
            caja.UsuarioWindowsVinculado = null;
            caja.EquipoVinculadoInfo = null;

            await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
            MostrarExito($"[OK] Se desvinculó la terminal de la caja '{caja.Nombre}'.");
        }, "Ocurrió un error al procesar la solicitud");
    }


    /// <summary>
    /// Exposed as GuardarCajaCommand; it validates the form and then saves a new or edited caja.
    /// </summary>
    [RelayCommand]
    public async Task GuardarCajaAsync()
    {
        // The checks run in order, and the first failure shows its error and stops: name, branch,
        // then a sequence number of at least 1.
        if (string.IsNullOrWhiteSpace(FormCajaNombre)) { MostrarError("El nombre de la caja es obligatorio."); return; }
        if (string.IsNullOrWhiteSpace(FormCajaSucursalId)) { MostrarError("Debe seleccionar la sucursal a la que pertenecerá la caja."); return; }
        if (FormCajaSecuencial <= 0) { MostrarError("El número de folio consecutivo debe ser mayor o igual a 1."); return; }

        string nombreNormalizado = FormCajaNombre.Trim();
        // The name must be unique within the branch, compared trimmed and ignoring case. When
        // editing, the caja with the same FormCajaId is excluded, so keeping "Caja 1" on Caja 1
        // passes.
        if (_todasCajas.Any(c => string.Equals(c.Nombre.Trim(), nombreNormalizado, StringComparison.OrdinalIgnoreCase) &&
                                 c.SucursalId == FormCajaSucursalId && !(EsEdicionCaja && c.CajaId == FormCajaId)))
        {
            MostrarError($"Ya existe una caja llamada '{nombreNormalizado}' en la sucursal seleccionada. Por favor, asigna un nombre distintivo (por ejemplo: 'Caja 2').");
            return;
        }

        // A blank prefix is generated; otherwise the prefix is trimmed, has trailing hyphens
        // stripped and is upper-cased, so "  ab-- " becomes "AB".
        string prefijoNormalizado = string.IsNullOrWhiteSpace(FormCajaPrefijo)
            ? GenerarSiguientePrefijoCaja(FormCajaSucursalId)
            : FormCajaPrefijo.Trim().TrimEnd('-').ToUpperInvariant();

        // Input made only of hyphens, such as "---", normalizes to empty and falls back to a
        // generated prefix.
        if (string.IsNullOrWhiteSpace(prefijoNormalizado))
            prefijoNormalizado = GenerarSiguientePrefijoCaja(FormCajaSucursalId);

        // The prefix must be unique within the branch, ignoring case, with the edited caja
        // excluded, so that ticket folio series do not collide.
        if (_todasCajas.Any(c => string.Equals(c.Prefijo, prefijoNormalizado, StringComparison.OrdinalIgnoreCase) &&
                                  c.SucursalId == FormCajaSucursalId && !(EsEdicionCaja && c.CajaId == FormCajaId)))
        {
            MostrarError($"El prefijo de folio '{prefijoNormalizado}' ya está en uso por otra caja en esta sucursal. Cada caja debe contar con un prefijo único para garantizar la foliación consecutiva de sus tickets.");
            return;
        }

        // After saving, the terminal assignment is reloaded and the license metrics are recounted,
        // since the number of cajas may have changed.
        await EjecutarSeguroAsync(async () =>
        {
            await GuardarCajaFormularioAsync(nombreNormalizado, prefijoNormalizado);
            
            await CargarAsignacionTerminalAsync();
            
            ActualizarMetricasLicencia();
        }, "Ocurrió un error al procesar la solicitud");
    }

    /// <summary>
    /// Exposed as EliminarCajaCommand; despite the name, the confirmation and success texts
    /// describe this as deactivation.
    /// </summary>
    [RelayCommand]
    public async Task EliminarCajaAsync(GalneRen.Nucleo.Dominio.Entidades.Caja caja)
    {
        if (caja == null) return;

        // Only an Admin may deactivate a caja.
        if (!_sesion.TieneRol(RolUsuario.Admin))
        {
            ModalConfirmacionGalneRen.MostrarAviso(
                "Acción No Permitida",
                "Solo un Administrador tiene autorización para dar de baja cajas de cobro.",
                true, "Entendido", null, null);
            return;
        }

        // An open shift blocks deactivation, using the same success-with-data rule as the other
        // commands.
        if (_servicioCaja != null)
        {
            ResultadoOperacion<TurnoCaja> turnoRes = await _servicioCaja.ObtenerTurnoActivoAsync(caja.CajaId);
            if (turnoRes.IsExito && turnoRes.Datos != null)
            {
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Turno de Caja Abierto",
                    $"La caja '{caja.Nombre}' tiene un turno de cobro abierto actualmente. Primero debe cerrarse el turno y realizar el Corte de Caja antes de poder desactivarla.",
                    true, "Entendido", null, null);
                return;
            }
        }

        // The caja this computer is bound to must be unbound first; the id comparison ignores
        // case.
        if (string.Equals(caja.CajaId, CajaTerminalId, StringComparison.OrdinalIgnoreCase))
        {
            ModalConfirmacionGalneRen.MostrarAviso(
                "Caja en Uso por este Equipo",
                $"Esta computadora física está vinculada actualmente a la caja '{caja.Nombre}'. Primero desvincule el equipo antes de desactivar la caja.",
                true, "Entendido", null, null);
            return;
        }

        // Other active cajas in the same branch are counted from the Cajas collection. For
        // example, if Caja 1 is the only active one, the count is 0 and deactivation is refused;
        // with Caja 2 also active, the count is 1 and it proceeds.
        int cajasActivasEnSucursal = Cajas.Count(c => c.SucursalId == caja.SucursalId && c.Activo && c.CajaId != caja.CajaId);
        if (cajasActivasEnSucursal == 0)
        {
            ModalConfirmacionGalneRen.MostrarAviso(
                "Operación No Permitida",
                "No es posible desactivar la única caja disponible de esta sucursal. Toda sucursal debe contar con al menos una caja activa para operar.",
                true, "Entendido", null, null);
            return;
        }

        // Unlike the other confirmations, this one passes true as its third argument and labels
        // its button "Desactivar Caja".
        if (!Confirmar("Desactivar Caja",
            $"¿Desea dar de baja la caja '{caja.Nombre}'?\n\nAl desactivarla:\n• No estará disponible para cobro ni para asignarse a computadoras.\n• Su historial de ventas y cortes previos permanecerá completamente seguro e inalterado.",
            true, "Desactivar Caja", "Cancelar"))
            return;

        await EjecutarSeguroAsync(async () =>
        {
            // The success message is shown right after the repository call, and then the list for
            // the current branch filter and the license metrics are refreshed.
            await _repositorioNegocio.EliminarCajaAsync(caja.CajaId);
            MostrarExito($"[OK] Caja '{caja.Nombre}' desactivada correctamente.");
            await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
            ActualizarMetricasLicencia();
        }, "Ocurrió un error al procesar la solicitud");
    }
}
