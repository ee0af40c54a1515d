/*
 * Manages the cash registers (cajas) in the organization view model. It fills each Caja with
 * peripheral settings and linked-PC details, decides which caja is this machine's terminal, and
 * drives the create/edit caja modal. EnriquecerCajaAsync reads the peripheral service and
 * preference keys for one caja, then flags it as local through a tiered match.
 * CargarAsignacionTerminalAsync resolves CajaTerminalId and SucursalTerminalId, then rewrites
 * EsTerminalLocal on every caja in _todasCajas, which overrides flags set earlier by
 * EnriquecerCajaAsync. EnriquecerCajaAsync's third match level reads CajaTerminalId, so its result
 * depends on whether the assignment has already run. The modal commands only fill Form* properties
 * and toggle ModalCajaVisible.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Mutates the given caja in place and returns nothing. Peripheral fields are set first, then
    /// linked-PC fields, and the local-terminal match runs last so it can override the link fields
    /// when the caja belongs to this machine.
    /// </summary>
    private async Task EnriquecerCajaAsync(Caja c, string negocioId)
    {
        // The local hardware id is compared against stored ids in both the legacy branch and the
        // matching levels below.
        var hwidLocal = GalneRen.Nucleo.Seguridad.GeneradorHardwareId.ObtenerHardwareId();
        var configLocal = ConfiguracionConexionLocal.Cargar();

        // --- LEER CONFIGURACIÓN DE PERIFÉRICOS ---
        if (_servicioConfiguracionPerifericos is not null && !string.IsNullOrEmpty(negocioId))
        {
            // Skipped when the service is absent or negocioId is empty. On a failed result the
            // caja's existing peripheral fields stay as they were.
            var resultadoPerifericos = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(negocioId, c.CajaId);
            if (resultadoPerifericos.IsExito && resultadoPerifericos.Datos is not null)
            {
                if (resultadoPerifericos.Datos.Impresora is not null)
                {
                    c.ImpresoraNombre = resultadoPerifericos.Datos.Impresora.NombreOIp;
                    // Any width other than Mm58 is shown as "80mm".
                    c.ImpresoraAncho = resultadoPerifericos.Datos.Impresora.AnchoPapel == AnchoPapelImpresora.Mm58 ? "58mm" : "80mm";
                }
                if (resultadoPerifericos.Datos.Bascula is not null)
                {
                    // Enum values are stored as their names, e.g. a scale type becomes its
                    // ToString() text.
                    c.BasculaTipo = resultadoPerifericos.Datos.Bascula.Tipo.ToString();
                    c.BasculaMarca = resultadoPerifericos.Datos.Bascula.Marca.ToString();
                    c.BasculaPuertoCom = resultadoPerifericos.Datos.Bascula.PuertoCom;
                }
                if (resultadoPerifericos.Datos.Cajon is not null)
                {
                    c.CajonHabilitado = resultadoPerifericos.Datos.Cajon.Habilitado;
                    c.CajonModo = resultadoPerifericos.Datos.Cajon.Modo.ToString();
                }
            }
        }

        // --- LEER VINCULACIÓN DE EQUIPO (PRIMERO LA FICHA ESTRUCTURADA) ---
        if (!string.IsNullOrEmpty(negocioId))
        {
            // Structured info is looked up by caja id first. The bare hwid key is read as well,
            // both for the fallback below and for the legacy branch.
            var infoFicha = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_info_caja_{c.CajaId}");
            var hwidCaja = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_caja_{c.CajaId}_hwid");

            // When no per-caja info exists but a hwid is stored, the info is looked up under a key
            // built from that trimmed hwid instead.
            if (string.IsNullOrWhiteSpace(infoFicha) && !string.IsNullOrWhiteSpace(hwidCaja))
            {
                infoFicha = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_info_{hwidCaja.Trim()}");
            }

            if (!string.IsNullOrWhiteSpace(infoFicha))
            {
                try
                {
                    // Invalid JSON is swallowed by the empty catch. Properties parsed before the
                    // error keep their values, and EquipoVinculadoInfo is left unchanged.
                    using var doc = System.Text.Json.JsonDocument.Parse(infoFicha);
                    if (doc.RootElement.TryGetProperty("NombreEquipo", out var nombreEl))
                        c.NombreEquipoVinculado = nombreEl.GetString();
                    if (doc.RootElement.TryGetProperty("HardwareId", out var hwidEl))
                        c.HwidEquipoVinculado = hwidEl.GetString();
                    if (doc.RootElement.TryGetProperty("UsuarioWindows", out var usuarioEl))
                        c.UsuarioWindowsVinculado = usuarioEl.GetString();

                    // With no usable NombreEquipo, the label falls back to the generic "PC
                    // Vinculada".
                    c.EquipoVinculadoInfo = !string.IsNullOrWhiteSpace(c.NombreEquipoVinculado)
                        ? $"Equipo: {c.NombreEquipoVinculado}"
                        : $"PC Vinculada";
                }
                catch { }
            }
            // Migración legacia
            else if (!string.IsNullOrWhiteSpace(hwidCaja))
            {
                // Legacy data: only a hwid with no JSON info. If it matches this PC the local
                // machine name is shown; otherwise the generic LAN label is used.
                c.HwidEquipoVinculado = hwidCaja.Trim();
                c.NombreEquipoVinculado = string.Equals(c.HwidEquipoVinculado, hwidLocal.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? Environment.MachineName
                    : "PC Cliente (LAN)";
                c.EquipoVinculadoInfo = $"Equipo: {c.NombreEquipoVinculado}";
            }
        }

        // *** MOTOR DE APAREO MAESTRO ***
        bool cajaCorrespondeSesion = !string.IsNullOrWhiteSpace(_sesion?.CajaId) && string.Equals(c.CajaId.Trim(), _sesion.CajaId.Trim(), StringComparison.OrdinalIgnoreCase);

        // True only when the caja is not the session's caja and carries a hwid different from this
        // PC's. A caja with no hwid is never treated as bound elsewhere.
        bool cajaVinculadaOtroEquipo = !cajaCorrespondeSesion &&
                                       !string.IsNullOrWhiteSpace(c.HwidEquipoVinculado) &&
                                       !string.Equals(c.HwidEquipoVinculado.Trim(), hwidLocal.Trim(), StringComparison.OrdinalIgnoreCase);

        // Both administrative roles skip all matching below, so on such stations EsTerminalLocal
        // is always false.
        bool esEstacionAdministrativa = string.Equals(configLocal.RolEstacion, "cliente_administrativo", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(configLocal.RolEstacion, "servidor_administrativo", StringComparison.OrdinalIgnoreCase);

        // Levels are tried in order and the first match wins. Levels 2–4 run only when the caja is
        // not bound to another PC.
        bool esTerminal = false;

        if (!esEstacionAdministrativa)
        {
            // Nivel 1: Caja Asignada es Correcta
            if (cajaCorrespondeSesion)
            {
                // The session's caja is accepted even if its stored hwid belongs to a different
                // machine.
                esTerminal = true;
            }
            else if (!cajaVinculadaOtroEquipo)
            {
                // Nivel 2: HardwareId Vinculado
                if (!string.IsNullOrWhiteSpace(c.HwidEquipoVinculado) &&
                    string.Equals(c.HwidEquipoVinculado.Trim(), hwidLocal.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The stored hwid equals this PC's hwid, compared trimmed and
                    // case-insensitively.
                    esTerminal = true;
                }
                // Nivel 3: Terminal Activa de la Máquina Actual (Registro Local)
                else if (!string.IsNullOrWhiteSpace(CajaTerminalId) &&
                         string.Equals(c.CajaId.Trim(), CajaTerminalId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Matches the terminal caja id resolved by CargarAsignacionTerminalAsync;
                    // empty until that has run.
                    esTerminal = true;
                }
                // Nivel 4: Configuración de Conexión Local
                else if (!string.IsNullOrWhiteSpace(configLocal.TerminalCajaId) &&
                         string.Equals(c.CajaId.Trim(), configLocal.TerminalCajaId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Last resort: the caja id saved in the local connection config.
                    esTerminal = true;
                }
            }
        }

        // A match replaces any link data read above with this machine's name, hwid and Windows
        // user.
        c.EsTerminalLocal = esTerminal;
        if (c.EsTerminalLocal)
        {
            c.NombreEquipoVinculado = Environment.MachineName;
            c.HwidEquipoVinculado = hwidLocal;
            c.UsuarioWindowsVinculado = Environment.UserName;
            c.EquipoVinculadoInfo = "Equipo: " + Environment.MachineName;
        }
    }

    /// <summary>
    /// Sets CajaTerminalId, SucursalTerminalId and EstacionAsignadaTexto, and re-flags the local
    /// caja across _todasCajas. It expects _todasCajas and Sucursales to be loaded, since lookups
    /// against empty lists simply find nothing.
    /// </summary>
    private async Task CargarAsignacionTerminalAsync()
    {
        string negocioId = _sesion.NegocioId;
        // Without a business id nothing changes, including the displayed station text.
        if (string.IsNullOrEmpty(negocioId)) return;

        string? terminalCajaIdLocal = null;
        string? terminalSucursalIdLocal = null;
        // If loading the local config throws, both local ids stay null and the fallback chains
        // below skip them.
        try
        {
            var cfgLocal = ConfiguracionConexionLocal.Cargar();
            terminalCajaIdLocal = cfgLocal.TerminalCajaId;
            terminalSucursalIdLocal = cfgLocal.TerminalSucursalId;
        }
        catch { }

        // Preferences keyed by this PC's hwid give a database-side assignment, used after the
        // local config in the fallback chains.
        var hwid = GalneRen.Nucleo.Seguridad.GeneradorHardwareId.ObtenerHardwareId();
        var terminalCajaIdBdHwid = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_hwid_{hwid}");
        var terminalSucursalIdBdHwid = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_sucursal_hwid_{hwid}");

        // Obtener configuración local de conexión para determinar el rol de la estación
        var cfgConexionActual = ConfiguracionConexionLocal.Cargar();
        // Same role test as in EnriquecerCajaAsync, read from a fresh load of the local config.
        bool esEstacionAdministrativa = string.Equals(cfgConexionActual.RolEstacion, "cliente_administrativo", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(cfgConexionActual.RolEstacion, "servidor_administrativo", StringComparison.OrdinalIgnoreCase);

        // An administrative station takes this branch only when the session has no caja. With a
        // session caja it falls through to the next branch like any terminal.
        if (esEstacionAdministrativa && string.IsNullOrWhiteSpace(_sesion?.CajaId))
        {
            // Una PC Administrativa Secundaria no gestiona caja física, reporta como N/A
            CajaTerminalId = string.Empty;
            // Priority order: local config, then hwid preference, then session, then empty.
            SucursalTerminalId = terminalSucursalIdLocal ?? terminalSucursalIdBdHwid ?? _sesion?.SucursalId ?? string.Empty;
        }
        else if (!string.IsNullOrWhiteSpace(_sesion?.CajaId))
        {
            // The session's caja always wins here. A blank session branch is replaced by the local
            // config's branch, and stays blank if that is null too.
            CajaTerminalId = _sesion.CajaId;
            SucursalTerminalId = string.IsNullOrWhiteSpace(_sesion.SucursalId)
                ? terminalSucursalIdLocal ?? _sesion.SucursalId
                : _sesion.SucursalId;
        }
        else if (cfgConexionActual.EsCajaAdicional)
        {
            // Instancia Secundaria lanzada sin caja en sesión: asignar su estación desde sus parámetros de configuración
            SucursalTerminalId = terminalSucursalIdLocal ?? terminalSucursalIdBdHwid ?? _sesion?.SucursalId ?? string.Empty;
            // Secondary instance: caja id comes from local config, then the hwid preference, then
            // the session value.
            CajaTerminalId = terminalCajaIdLocal ?? terminalCajaIdBdHwid ?? _sesion?.CajaId ?? string.Empty;
        }
        else
        {
            // Fallback para instalaciones legadas o de un solo nodo (la PC Madre Monocaja por defecto)
            var cajaMadre = _todasCajas.FirstOrDefault(c =>
                string.Equals(c.Nombre?.Trim(), Environment.MachineName?.Trim(), StringComparison.OrdinalIgnoreCase));

            // Legacy single-PC setup: the caja whose Nombre equals the machine name (trimmed,
            // case-insensitive) becomes the terminal.
            if (cajaMadre != null)
            {
                CajaTerminalId = cajaMadre.CajaId;
                SucursalTerminalId = cajaMadre.SucursalId;
            }
            else
            {
                // Because ?? short-circuits, the generic "terminal_sucursal_id" preference is
                // fetched only when both earlier sources are null. The caja id line below follows
                // the same chain.
                SucursalTerminalId = terminalSucursalIdLocal ?? terminalSucursalIdBdHwid ?? await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "terminal_sucursal_id") ?? _sesion?.SucursalId ?? string.Empty;
                CajaTerminalId = terminalCajaIdLocal ?? terminalCajaIdBdHwid ?? await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "terminal_caja_id") ?? _sesion?.CajaId ?? string.Empty;
            }
        }

        // This uses exact, case-sensitive id equality, unlike the trimmed case-insensitive matches
        // used elsewhere.
        var sucursalActual = Sucursales.FirstOrDefault(s => s.SucursalId == SucursalTerminalId);
        // If the id is not found in _todasCajas, the displayed Cajas collection is searched as
        // well.
        var cajaActual = _todasCajas.FirstOrDefault(c => c.CajaId == CajaTerminalId) ??
                         Cajas.FirstOrDefault(c => c.CajaId == CajaTerminalId);

        // --- MOTOR DE AUTODETECCIÓN DE LICENCIA MONOCAJA OFFLINE AGNÓSTICO ---
        Caja? cajaLocalUnica = null;

        // Administrative stations skip detection, so cajaLocalUnica stays null and the loop below
        // clears every caja's local flag.
        if (!esEstacionAdministrativa)
        {
            // 1. Apareo autoritativo por la Caja en Sesión
            if (!string.IsNullOrWhiteSpace(_sesion?.CajaId))
            {
                // Step 1: the session's caja, compared trimmed and case-insensitively. Steps 2 and
                // 3 run only while nothing has matched.
                cajaLocalUnica = _todasCajas.FirstOrDefault(c => string.Equals(c.CajaId.Trim(), _sesion.CajaId.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // 2. Apareo por HardwareId Vinculado de Red Local (enlace directo del equipo físico)
            if (cajaLocalUnica is null)
            {
                // Step 2: the first caja whose linked hwid equals this PC's. These hwids may have
                // been filled by EnriquecerCajaAsync.
                cajaLocalUnica = _todasCajas.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.HwidEquipoVinculado) &&
                                                                 string.Equals(c.HwidEquipoVinculado.Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // 3. Fallback por la Caja de Terminal asignada
            if (cajaLocalUnica is null && !string.IsNullOrWhiteSpace(CajaTerminalId))
            {
                // Step 3: the resolved terminal caja, accepted only if it is unlinked or linked to
                // this same hwid.
                cajaLocalUnica = _todasCajas.FirstOrDefault(c => string.Equals(c.CajaId.Trim(), CajaTerminalId.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                                                 (string.IsNullOrWhiteSpace(c.HwidEquipoVinculado) ||
                                                                  string.Equals(c.HwidEquipoVinculado.Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase)));
            }
        }

        // License sync is started on the thread pool and not awaited, so this method continues
        // without waiting for it.
        if (cajaLocalUnica is not null)
        {
            // --- RUTA DE CERTIFICACIÓN PROACTIVA FIRMADA ---
            _ = Task.Run(() => _servicioLicencia.SincronizarEstadoLicenciaOnlineAsync());
        }

        // Every caja is rewritten: exactly the matched one, or none, ends up with EsTerminalLocal
        // true.
        foreach (var c in _todasCajas)
        {
            // Compared case-insensitively but without trimming.
            bool tmpMono = cajaLocalUnica is not null && string.Equals(c.CajaId, cajaLocalUnica.CajaId, StringComparison.OrdinalIgnoreCase);
            c.EsTerminalLocal = tmpMono;
            if (tmpMono)
            {
                c.NombreEquipoVinculado = Environment.MachineName;
                c.HwidEquipoVinculado = hwid;
                c.UsuarioWindowsVinculado = Environment.UserName;
                c.EquipoVinculadoInfo = "Equipo: " + Environment.MachineName;
            }
        }

        // Called only after every flag has been rewritten.
        FiltrarCajas();

        // E.g. branch "Centro" and caja "Caja 2" give "Centro — Caja 2"; administrative stations
        // always show the fixed no-caja label.
        var sucursalLabel = sucursalActual?.Nombre ?? _sesion?.SucursalNombre ?? "Sucursal";
        var cajaLabel = !esEstacionAdministrativa
            ? (cajaActual?.Nombre ?? _sesion?.CajaNombre ?? "Caja")
            : "Estación Administrativa (Sin Caja)";

        EstacionAsignadaTexto = $"{sucursalLabel} — {cajaLabel}";
    }

    [RelayCommand]
    public void AbrirModalNuevaCaja()
    {
        // Admin rights pass either through TieneRol or through the lower-cased RolClave equal to
        // the role's description.
        var rolSesion = _sesion.RolClave?.ToLowerInvariant();
        if (!_sesion.TieneRol(RolUsuario.Superadmin) &&
            !_sesion.TieneRol(RolUsuario.Admin) &&
            rolSesion != RolUsuario.Superadmin.ObtenerDescripcion() &&
            rolSesion != RolUsuario.Admin.ObtenerDescripcion())
        {
            ModalConfirmacionGalneRen.MostrarAviso("Acción No Permitida", "Solo el administrador puede crear cajas.", true);
            return;
        }

        // Only active, non-deleted cajas count toward the license limit.
        int totalCajasActuales = _todasCajas.Count(c => c.Activo && !c.EliminadoEn.HasValue);

        if (!_servicioLicencia.PuedeAgregarCaja(totalCajasActuales))
        {
            // Plans with MaxCajas of 1 or less get the single-terminal message; others get a
            // message showing the numeric limit.
            string msjLimite = _servicioLicencia.MaxCajas <= 1
                ? $"Tu negocio cuenta con una licencia Monocaja (1 sola terminal de cobro).\n\nPara registrar y operar cajas adicionales en este equipo o en red local, actualiza tu plan a Multicaja."
                : $"Ha alcanzado el límite de cajas de su plan ({_servicioLicencia.MaxCajas}). Comuníquese con soporte para ampliar su plan de terminales.";

            ModalConfirmacionGalneRen.MostrarAviso("Límite de Cajas Alcanzado", msjLimite, true);
            return;
        }
        
        // Cargar hardware del sistema operativo
        CargarImpresorasSistema();
        // System printers and COM ports are reloaded before the defaults below pick from them.
        CargarPuertosComSistema();

        // Clearing the id and edit flag marks the form as a new caja.
        EsEdicionCaja = false;
        FormCajaId = string.Empty;
        // Counts the Cajas collection, not _todasCajas: with 3 cajas listed, the default name is
        // "Caja 4".
        FormCajaNombre = $"Caja {Cajas.Count + 1}";
        FormCajaSecuencial = 1;

        // Preseleccionar la sucursal cuyo punto está elegido en el wizard; fallback a la principal.
        if (SucursalFiltroCajasSeleccionada is not null && !string.IsNullOrEmpty(SucursalFiltroCajasSeleccionada.SucursalId))
            FormCajaSucursalId = SucursalFiltroCajasSeleccionada.SucursalId;
        else
            FormCajaSucursalId = Sucursales.FirstOrDefault(s => s.EsPrincipal)?.SucursalId
                              ?? Sucursales.FirstOrDefault()?.SucursalId ?? string.Empty;
        // Calcular prefijo disponible para esa sucursal, evitando colisiones.
        FormCajaPrefijo = GenerarSiguientePrefijoCaja(FormCajaSucursalId);

        // Valores por defecto profesionales
        FormCajaImpresoraNombre = "Predeterminada del Sistema";
        // The defaults below match the fallbacks used by the edit modal.
        FormCajaImpresoraAncho = "80mm";
        FormCajaBasculaTipo = "Ninguna";
        FormCajaBasculaMarca = "Torrey";
        // Falls back to "COM1" when no port is detected.
        FormCajaBasculaPuertoCom = PuertosComDisponibles.FirstOrDefault() ?? "COM1";
        FormCajaBasculaBaudios = 9600;
        ResultadoPruebaBascula = string.Empty;
        FormCajaCajonHabilitado = true;
        FormCajaCajonModo = "PorImpresora";
        FormCajaCajonSoloEfectivo = true;

        // Inicializar as limpio
        FormCajaHwid = string.Empty;
        FormCajaNombreEquipo = string.Empty;
        // A new caja starts with no linked PC.
        FormCajaTieneEquipoVinculado = false;
        FormCajaEquipoVinculadoInfo = "Nueva caja (estará disponible para vincularse a una PC física).";
        FormCajaLicenciaToken = string.Empty; // Limpiar token de licencia para nueva caja

        // Shown only after every form field has been reset, so no values from a previous edit
        // remain.
        ModalCajaVisible = true;
    }

    /// <summary>
    /// Fills the form from the caja, then its stored link data, then its peripherals. Service
    /// values win over the caja's own fields.
    /// </summary>
    [RelayCommand]
    public async Task AbrirModalEditarCajaAsync(Caja caja)
    {
        // A null caja leaves the modal closed and the form untouched.
        if (caja is null) return;

        // Cargar hardware del sistema operativo
        CargarImpresorasSistema();
        CargarPuertosComSistema();
        // Clears any scale test result left from a previous form.
        ResultadoPruebaBascula = string.Empty;

        EsEdicionCaja = true;
        FormCajaId = caja.CajaId;
        FormCajaNombre = caja.Nombre;
        FormCajaPrefijo = caja.Prefijo;
        FormCajaSecuencial = caja.Secuencial;
        FormCajaSucursalId = caja.SucursalId;

        // --- CARGAR VINCULACIÓN DE EQUIPO ---
        if (!string.IsNullOrEmpty(_sesion.NegocioId))
        {
            // Same preference keys as EnriquecerCajaAsync, but the hwid-keyed info fallback is not
            // used here.
            var fichaEquipo = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, $"terminal_info_caja_{caja.CajaId}");
            var hwidCaja = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, $"terminal_caja_{caja.CajaId}_hwid");

            // Cargar Token de Licencia Offline
            var prefLicencia = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, $"licencia_caja_{caja.CajaId}");
            // An empty string stands for a missing token.
            FormCajaLicenciaToken = prefLicencia ?? string.Empty;

            // Link status depends only on the stored hwid; the JSON info only supplies a display
            // name.
            if (!string.IsNullOrWhiteSpace(hwidCaja))
            {
                string nombreEquipo = "PC Registrada";
                if (!string.IsNullOrWhiteSpace(fichaEquipo))
                {
                    try
                    {
                        // If parsing fails, or the name is null, "PC Registrada" is kept.
                        using var doc = System.Text.Json.JsonDocument.Parse(fichaEquipo);
                        if (doc.RootElement.TryGetProperty("NombreEquipo", out var nombreEl))
                            nombreEquipo = nombreEl.GetString() ?? nombreEquipo;
                    }
                    catch { }
                }
                FormCajaHwid = hwidCaja.Trim();
                FormCajaNombreEquipo = nombreEquipo;
                FormCajaTieneEquipoVinculado = true;
                FormCajaEquipoVinculadoInfo = $"Vinculada a: {nombreEquipo} (HWID: {hwidCaja.Trim()})";
            }
            else
            {
                FormCajaHwid = string.Empty;
                FormCajaNombreEquipo = string.Empty;
                FormCajaTieneEquipoVinculado = false;
                FormCajaEquipoVinculadoInfo = "Esta caja está disponible (ningún equipo físico asignado aún).";
            }
        }

        // Cargar configuración de periféricos existente
        if (_servicioConfiguracionPerifericos is not null && !string.IsNullOrEmpty(_sesion.NegocioId))
        {
            // The service result is used only on success with data. Each device falls back to the
            // caja's own fields separately.
            var resultadoPerifericos = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(_sesion.NegocioId, caja.CajaId);
            if (resultadoPerifericos.IsExito && resultadoPerifericos.Datos is not null)
            {
                // Impresora
                if (resultadoPerifericos.Datos.Impresora is not null && !string.IsNullOrWhiteSpace(resultadoPerifericos.Datos.Impresora.NombreOIp) && resultadoPerifericos.Datos.Impresora.TipoConexion != TipoConexionImpresora.Ninguna)
                {
                    // Used only when the service has a non-blank name and a connection type other
                    // than Ninguna.
                    FormCajaImpresoraNombre = resultadoPerifericos.Datos.Impresora.NombreOIp;
                    FormCajaImpresoraAncho = resultadoPerifericos.Datos.Impresora.AnchoPapel == AnchoPapelImpresora.Mm58 ? "58mm" : "80mm";
                }
                else
                {
                    FormCajaImpresoraNombre = !string.IsNullOrWhiteSpace(caja.ImpresoraNombre) ? caja.ImpresoraNombre : "Predeterminada del Sistema";
                    FormCajaImpresoraAncho = caja.ImpresoraAncho ?? "80mm";
                }

                // Báscula
                if (resultadoPerifericos.Datos.Bascula is not null)
                {
                    // Enum names are written into the string form fields.
                    FormCajaBasculaTipo = resultadoPerifericos.Datos.Bascula.Tipo.ToString();
                    FormCajaBasculaMarca = resultadoPerifericos.Datos.Bascula.Marca.ToString();
                    // An empty port falls back to the first detected port, then to "COM1". A baud
                    // rate of zero or less becomes 9600.
                    FormCajaBasculaPuertoCom = !string.IsNullOrEmpty(resultadoPerifericos.Datos.Bascula.PuertoCom) ? resultadoPerifericos.Datos.Bascula.PuertoCom : PuertosComDisponibles.FirstOrDefault() ?? "COM1";
                    FormCajaBasculaBaudios = resultadoPerifericos.Datos.Bascula.Baudios > 0 ? resultadoPerifericos.Datos.Bascula.Baudios : 9600;
                }
                else
                {
                    // Baud rate is not read from the caja, so it resets to 9600.
                    FormCajaBasculaTipo = caja.BasculaTipo ?? "Ninguna";
                    FormCajaBasculaMarca = caja.BasculaMarca ?? "Torrey";
                    FormCajaBasculaPuertoCom = caja.BasculaPuertoCom ?? PuertosComDisponibles.FirstOrDefault() ?? "COM1";
                    FormCajaBasculaBaudios = 9600;
                }

                // Cajón
                if (resultadoPerifericos.Datos.Cajon is not null)
                {
                    // Unlike the caja fallback, only the service gives a stored cash-only setting;
                    // the fallback always uses true.
                    FormCajaCajonHabilitado = resultadoPerifericos.Datos.Cajon.Habilitado;
                    FormCajaCajonModo = resultadoPerifericos.Datos.Cajon.Modo.ToString();
                    FormCajaCajonSoloEfectivo = resultadoPerifericos.Datos.Cajon.AbrirSoloEnEfectivo;
                }
                else
                {
                    FormCajaCajonHabilitado = caja.CajonHabilitado;
                    FormCajaCajonModo = caja.CajonModo ?? "PorImpresora";
                    FormCajaCajonSoloEfectivo = true;
                }
            }
            else
            {
                // The service call failed or returned no data, so all peripheral fields come from
                // the caja.
                FormCajaImpresoraNombre = !string.IsNullOrWhiteSpace(caja.ImpresoraNombre) ? caja.ImpresoraNombre : "Predeterminada del Sistema";
                FormCajaImpresoraAncho = caja.ImpresoraAncho ?? "80mm";
                FormCajaBasculaTipo = caja.BasculaTipo ?? "Ninguna";
                FormCajaBasculaMarca = caja.BasculaMarca ?? "Torrey";
                FormCajaBasculaPuertoCom = caja.BasculaPuertoCom ?? PuertosComDisponibles.FirstOrDefault() ?? "COM1";
                FormCajaBasculaBaudios = 9600;
                FormCajaCajonHabilitado = caja.CajonHabilitado;
                FormCajaCajonModo = caja.CajonModo ?? "PorImpresora";
                FormCajaCajonSoloEfectivo = true;
            }
        }
        else
        {
            // No service or no business id: same caja-based values as the branch above.
            FormCajaImpresoraNombre = !string.IsNullOrWhiteSpace(caja.ImpresoraNombre) ? caja.ImpresoraNombre : "Predeterminada del Sistema";
            FormCajaImpresoraAncho = caja.ImpresoraAncho ?? "80mm";
            FormCajaBasculaTipo = caja.BasculaTipo ?? "Ninguna";
            FormCajaBasculaMarca = caja.BasculaMarca ?? "Torrey";
            FormCajaBasculaPuertoCom = caja.BasculaPuertoCom ?? PuertosComDisponibles.FirstOrDefault() ?? "COM1";
            FormCajaBasculaBaudios = 9600;
            FormCajaCajonHabilitado = caja.CajonHabilitado;
            FormCajaCajonModo = caja.CajonModo ?? "PorImpresora";
            FormCajaCajonSoloEfectivo = true;
        }

        // Shown only after all awaits finish, so the form is fully populated when it appears.
        ModalCajaVisible = true;
    }

    [RelayCommand]
    public void CerrarModalCaja()
    {
        // Only hides the modal; the Form* values stay until the next open resets them.
        ModalCajaVisible = false;
    }
}
