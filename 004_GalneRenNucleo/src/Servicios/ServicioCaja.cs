/*
 * Manages the cash-drawer shift of a point of sale: opening a shift, recording cash entries and
 * withdrawals, taking partial or final cuts with their printable ticket data, correcting a cut's
 * counted cash, and reading history, ledger and reconciliation views. Every public method catches
 * its own exceptions and returns a ResultadoOperacion instead of throwing, so callers inspect the
 * result rather than wrapping calls in try blocks. Money arrives as decimal, is stored through the
 * repositories as integer hundredths, and is divided by 100 again when display DTOs are built. Two
 * static dictionaries keyed by caja id are shared by every instance in the process: one caches the
 * last known open shift, and the other holds one semaphore per caja that serializes shift
 * openings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Servicio de lógica de negocio para Control de Caja (Apertura, Retiros, Depósitos).
    /// </summary>
    public class ServicioCaja : IServicioCaja
    {
        /// <summary>
        /// Required dependencies: the caja and negocio repositories do all persistence, and the
        /// session supplies the default caja, sucursal and usuario, plus permission answers,
        /// whenever a DTO leaves those values empty.
        /// </summary>
        private readonly IRepositorioCaja _repositorioCaja;
        private readonly IRepositorioNegocio _repositorioNegocio;
        private readonly IAppSesion _sesion;
        /// <summary>
        /// Optional; when null, RealizarCorteAsync builds the folio from the document type plus a
        /// local timestamp instead of asking for the next folio in sequence.
        /// </summary>
        private readonly IServicioFolio? _servicioFolio;
        private readonly IRepositorioPreferencias? _repositorioPreferencias;
        /// <summary>
        /// Optional; it is signalled after a successful opening, movement, final cut or
        /// rectification, and a null notifier just skips that signal.
        /// </summary>
        private readonly IServicioNotificacionCambios? _notificador;
        /// <summary>
        /// Optional; when present and the session has non-blank negocio and sucursal ids,
        /// RealizarCorteAsync may liquidate expired vales before cutting.
        /// </summary>
        private readonly IServicioEnvases? _servicioEnvases;
        /// <summary>
        /// Optional; only RectificarArqueoCorteAsync uses it, to log the correction, and a null
        /// value skips the log entry.
        /// </summary>
        private readonly IRepositorioAuditoria? _repositorioAuditoria;

        /// <summary>
        /// Only the first three dependencies are required. The rest default to null so the service
        /// can be built without them, and each missing one turns off only the feature tied to it.
        /// </summary>
        public ServicioCaja(
            IRepositorioCaja repositorioCaja,
            IRepositorioNegocio repositorioNegocio,
            IAppSesion sesion,
            IServicioFolio? servicioFolio = null,
            IRepositorioPreferencias? repositorioPreferencias = null,
            IServicioNotificacionCambios? notificador = null,
            IServicioEnvases? servicioEnvases = null,
            IRepositorioAuditoria? repositorioAuditoria = null)
        {
            _repositorioCaja = repositorioCaja;
            _repositorioNegocio = repositorioNegocio;
            _sesion = sesion;
            _servicioFolio = servicioFolio;
            _repositorioPreferencias = repositorioPreferencias;
            _notificador = notificador;
            _servicioEnvases = servicioEnvases;
            _repositorioAuditoria = repositorioAuditoria;
        }

        /// <summary>
        /// Caché en memoria del turno abierto por caja en .NET.
        /// Se usa como respaldo cuando la consulta no devuelve turno o falla.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TurnoCaja?> _cacheTurnoActivoPorCaja = new();

        /// <summary>
        /// Serializa aperturas concurrentes por caja.
        /// Evita duplicados del mismo turno y sobrescritura de caché cuando hay 2 clicks o 2 terminales.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locksAperturaPorCaja = new();

        /// <summary>
        /// Returns success with the open shift, or success with null when there is none. It fails
        /// only when no caja id can be resolved, or when the repository throws and no cached open
        /// shift exists. A cajaId argument takes precedence over the session's caja.
        /// </summary>
        public async Task<ResultadoOperacion<TurnoCaja?>> ObtenerTurnoActivoAsync(string? cajaId = null)
        {
            var cajaIdUsar = cajaId ?? _sesion.CajaId;
            // Without a caja id neither the repository nor the cache can be consulted, so this is
            // the only failure returned before any I/O.
            if (string.IsNullOrEmpty(cajaIdUsar))
            {
                return ResultadoOperacion<TurnoCaja?>.Falla(
                    Traducciones.Errores.SesionSinCaja,
                    Traducciones.Errores.YaHayTurnoEnCaja);
            }

            try
            {
                var turnoReal = await _repositorioCaja.ObtenerTurnoActivoAsync(cajaIdUsar);

                if (turnoReal != null)
                {
                    // A shift found in the repository refreshes the static cache, so later calls
                    // anywhere in this process can fall back on it.
                    _cacheTurnoActivoPorCaja[cajaIdUsar] = turnoReal;
                    return ResultadoOperacion<TurnoCaja?>.Exito(turnoReal, Traducciones.Errores.CorteOk);
                }

                // A cached entry is trusted only while its Estado text matches the Abierto
                // description, compared without regard to case.
                var estadoAbierto = EstadoTurno.Abierto.ObtenerDescripcion();
                // When the repository reports no open shift, a cached open one is still returned.
                // This keeps a shift opened in this process visible even if the query comes back
                // empty.
                if (_cacheTurnoActivoPorCaja.TryGetValue(cajaIdUsar, out var turnoCacheConfirmado) &&
                    turnoCacheConfirmado != null &&
                    string.Equals(turnoCacheConfirmado.Estado, estadoAbierto, StringComparison.OrdinalIgnoreCase))
                {
                    return ResultadoOperacion<TurnoCaja?>.Exito(turnoCacheConfirmado, Traducciones.Errores.CorteOk);
                }

                // With no shift in the repository and no usable cache entry, the stale entry is
                // dropped. The call still succeeds, and null data means there is no open shift.
                _cacheTurnoActivoPorCaja.TryRemove(cajaIdUsar, out _);
                return ResultadoOperacion<TurnoCaja?>.Exito(null, Traducciones.Errores.CorteOk);
            }
            catch (Exception ex)
            {
                // On a repository exception the same cache test applies, so a cached open shift
                // turns the error into a success. Only without one does the exception text reach
                // the caller.
                var estadoAbierto = EstadoTurno.Abierto.ObtenerDescripcion();
                if (_cacheTurnoActivoPorCaja.TryGetValue(cajaIdUsar, out var turnoCacheFallback) &&
                    turnoCacheFallback != null &&
                    string.Equals(turnoCacheFallback.Estado, estadoAbierto, StringComparison.OrdinalIgnoreCase))
                {
                    return ResultadoOperacion<TurnoCaja?>.Exito(turnoCacheFallback, Traducciones.Errores.CorteOk);
                }

                return ResultadoOperacion<TurnoCaja?>.Falla(
                    Traducciones.Errores.ErrorCatch + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Opens a shift for the DTO's caja, or the session's caja when the DTO gives none, and
        /// returns the new turno id. The caja is resolved first; then a per-caja lock is taken so
        /// the existing-shift check and the insert happen as one step for that caja.
        /// </summary>
        public async Task<ResultadoOperacion<string>> AbrirTurnoAsync(DtoAperturaTurno dto)
        {
            try
            {
                // Unauthenticated sessions skip this check entirely; only an authenticated user
                // lacking CajaAbrirTurno is refused.
                if (_sesion.EstaAutenticado)
                {
                    var tienePermiso = _sesion.TienePermiso(PermisosSistema.CajaAbrirTurno);
                    if (!tienePermiso)
                    {
                        return ResultadoOperacion<string>.Falla(
                            Traducciones.Errores.SinPermisoAbrirTurno,
                            CodigosError.PermisoInsuficiente);
                    }
                }

                // Each empty DTO value falls back to its session value on its own. A DTO can
                // therefore override only the caja and keep the session's sucursal and usuario.
                string cajaIdUsar = string.IsNullOrEmpty(dto.CajaId) ? _sesion.CajaId : dto.CajaId;
                string sucursalIdUsar = string.IsNullOrEmpty(dto.SucursalId) ? _sesion.SucursalId : dto.SucursalId;
                string usuarioIdUsar = string.IsNullOrEmpty(dto.UsuarioId) ? _sesion.UsuarioId : dto.UsuarioId;

                if (string.IsNullOrEmpty(cajaIdUsar))
                {
                    return ResultadoOperacion<string>.Falla(Traducciones.Errores.DebeSeleccionarCaja, CodigosError.DatosInvalidos);
                }

                // If the id matches no stored caja, a replacement is chosen in this order: the
                // first active caja of the sucursal, then its first caja, then the same two tries
                // over the parameterless listing. Opening fails only when all of these come back
                // empty.
                var caja = await _repositorioNegocio.ObtenerCajaPorIdAsync(cajaIdUsar);
                if (caja == null)
                {
                    var cajas = (await _repositorioNegocio.ListarCajasPorSucursalAsync(sucursalIdUsar)).ToList();
                    caja = cajas.FirstOrDefault(c => c.Activo) ?? cajas.FirstOrDefault();

                    if (caja == null)
                    {
                        var cajasSinFiltro = (await _repositorioNegocio.ListarCajasPorSucursalAsync()).ToList();
                        caja = cajasSinFiltro.FirstOrDefault(c => c.Activo) ?? cajasSinFiltro.FirstOrDefault();
                    }

                    if (caja == null)
                    {
                        return ResultadoOperacion<string>.Falla(Traducciones.Errores.SinCajasRegistradas, Traducciones.Errores.FkCajaNoEncontrada);
                    }

                    // From here the shift is opened on the replacement caja. The session is
                    // switched to it, so later calls without an explicit caja id use the same one.
                    cajaIdUsar = caja.CajaId;
                    // The replacement caja's own sucursal overrides the earlier choice, but an
                    // empty one keeps it.
                    sucursalIdUsar = string.IsNullOrEmpty(caja.SucursalId) ? sucursalIdUsar : caja.SucursalId;
                    _sesion.ActualizarCaja(cajaIdUsar, caja.Nombre);

                    try
                    {
                        // The local terminal configuration is rewritten to the replacement caja
                        // only when the caja id differs, or when the caja has a sucursal id and
                        // that id differs. Any error here is swallowed, so a configuration problem
                        // cannot block the opening.
                        var config = ConfiguracionConexionLocal.Cargar();
                        var cambioTerminal =
                            config.TerminalCajaId != caja.CajaId ||
                            (!string.IsNullOrEmpty(caja.SucursalId) && config.TerminalSucursalId != caja.SucursalId);

                        if (cambioTerminal)
                        {
                            config.TerminalCajaId = caja.CajaId;
                            config.TerminalCajaNombre = caja.Nombre;

                            if (!string.IsNullOrEmpty(caja.SucursalId))
                            {
                                config.TerminalSucursalId = caja.SucursalId;
                                // A blank sucursal name on the caja keeps the stored terminal name
                                // rather than erasing it.
                                config.TerminalSucursalNombre = !string.IsNullOrWhiteSpace(caja.SucursalNombre)
                                    ? caja.SucursalNombre
                                    : config.TerminalSucursalNombre;
                            }

                            config.Guardar();
                        }
                    }
                    catch
                    {
                    }
                }

                // There is one semaphore per caja id, created on first use and kept in a static
                // dictionary shared by all instances. Two clicks or two service instances opening
                // the same caja wait for each other, while different cajas proceed in parallel.
                var gate = _locksAperturaPorCaja.GetOrAdd(cajaIdUsar, _ => new SemaphoreSlim(1, 1));
                await gate.WaitAsync();

                try
                {
                    // Checked inside the lock, so a second concurrent opening sees the shift
                    // inserted by the first and fails instead of creating a duplicate.
                    var existente = await _repositorioCaja.ObtenerTurnoActivoAsync(cajaIdUsar);
                    if (existente != null)
                    {
                        return ResultadoOperacion<string>.Falla(Traducciones.Errores.YaExisteTurnoAbierto, Traducciones.Errores.YaHayTurnoEnCaja);
                    }

                    // Zero is accepted as a starting float; only negative amounts are refused.
                    if (dto.FondoInicial < 0)
                    {
                        return ResultadoOperacion<string>.Falla(Traducciones.Errores.FondoInicialNegativo, CodigosError.DatosInvalidos);
                    }

                    // FondoInicial becomes integer hundredths using Math.Round's default banker's
                    // rounding: 10.125 gives 1012.5, which rounds to 1012. AbiertoEn is recorded
                    // in UTC.
                    var turno = new TurnoCaja
                    {
                        CajaId = cajaIdUsar,
                        SucursalId = sucursalIdUsar,
                        UsuarioId = usuarioIdUsar,
                        FondoInicial = (int)Math.Round(dto.FondoInicial * 100m),
                        Estado = EstadoTurno.Abierto.ObtenerDescripcion(),
                        AbiertoEn = DateTime.UtcNow
                    };

                    // The repository assigns the id. It is copied onto the entity before caching
                    // so the cached shift carries it.
                    var turnoId = await _repositorioCaja.AbrirTurnoAsync(turno);
                    turno.TurnoId = turnoId;
                    // The new shift goes into the static cache, which ObtenerTurnoActivoAsync
                    // falls back on if a later query does not return it.
                    _cacheTurnoActivoPorCaja[cajaIdUsar] = turno;
                    _notificador?.NotificarTurnoCajaModificado();

                    return ResultadoOperacion<string>.Exito(turnoId, Traducciones.Errores.TurnoAbiertoOk);
                }
                finally
                {
                    // Released in finally, so an exception during the check or the insert does not
                    // leave the caja locked for later openings.
                    gate.Release();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while resolving the caja before the lock,
                // becomes a failure with the exception message appended.
                return ResultadoOperacion<string>.Falla(
                    Traducciones.Errores.ErrorAbrirTurno + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Records a cash entry or withdrawal against a shift and returns the movement id. When the
        /// DTO has no TurnoId, the caja's open shift is looked up directly in the repository,
        /// without the cache fallback used by ObtenerTurnoActivoAsync.
        /// </summary>
        public async Task<ResultadoOperacion<string>> RegistrarMovimientoAsync(DtoMovimientoCaja dto)
        {
            try
            {
                if (_sesion.EstaAutenticado)
                {
                    var tienePermiso = _sesion.TienePermiso(PermisosSistema.CajaRegistrarMovimiento);
                    if (!tienePermiso)
                    {
                        return ResultadoOperacion<string>.Falla(
                            Traducciones.Errores.SinPermisoRegistrarMovimiento,
                            CodigosError.PermisoInsuficiente);
                    }
                }

                // Amounts must be strictly positive; the direction is carried by Tipo, not by the
                // sign.
                if (dto.Monto <= 0)
                {
                    return ResultadoOperacion<string>.Falla(Traducciones.Errores.MontoMovimientoInvalido, CodigosError.DatosInvalidos);
                }

                if (string.IsNullOrWhiteSpace(dto.Concepto))
                {
                    return ResultadoOperacion<string>.Falla(Traducciones.Errores.ConceptoRequerido, CodigosError.DatosInvalidos);
                }

                string cajaIdUsar = string.IsNullOrEmpty(dto.CajaId) ? _sesion.CajaId : dto.CajaId;
                string turnoIdUsar = dto.TurnoId;

                if (string.IsNullOrEmpty(turnoIdUsar))
                {
                    var turnoActivo = await _repositorioCaja.ObtenerTurnoActivoAsync(cajaIdUsar);
                    if (turnoActivo == null)
                    {
                        return ResultadoOperacion<string>.Falla(Traducciones.Errores.NoHayTurnoAbierto, Traducciones.Errores.YaHayTurnoEnCaja);
                    }
                    turnoIdUsar = turnoActivo.TurnoId;
                }

                // Tipo is stored in lower case and Concepto is trimmed. Monto is converted to
                // integer hundredths, so 250.5 becomes 25050, and OcurridoEn is taken in UTC.
                var movimiento = new MovimientoCaja
                {
                    TurnoId = turnoIdUsar,
                    CajaId = cajaIdUsar,
                    UsuarioId = string.IsNullOrEmpty(dto.UsuarioId) ? _sesion.UsuarioId : dto.UsuarioId,
                    Tipo = dto.Tipo.ToLowerInvariant(), // ej: entrada, salida
                    Monto = (int)Math.Round(dto.Monto * 100m),
                    Concepto = dto.Concepto.Trim(),
                    OcurridoEn = DateTime.UtcNow
                };

                var movimientoId = await _repositorioCaja.RegistrarMovimientoAsync(movimiento);
                // Subscribers are notified only after the repository returns the id, so an insert
                // that throws sends no notification.
                _notificador?.NotificarTurnoCajaModificado();

                return ResultadoOperacion<string>.Exito(movimientoId, Traducciones.Errores.MovimientoOk);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<string>.Falla(
                    Traducciones.Errores.ErrorRegistrarMovimiento + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Builds the summary of the open shift for the session's caja only. It queries the
        /// repository directly, so a shift known only to the static cache is reported here as no
        /// open shift.
        /// </summary>
        public async Task<ResultadoOperacion<DtoResumenTurno?>> ObtenerResumenTurnoActualAsync()
        {
            try
            {
                var cajaIdUsar = _sesion.CajaId;
                if (string.IsNullOrEmpty(cajaIdUsar))
                {
                    return ResultadoOperacion<DtoResumenTurno?>.Falla(
                        Traducciones.Errores.SesionSinCaja,
                        Traducciones.Errores.YaHayTurnoEnCaja);
                }

                var turnoActivo = await _repositorioCaja.ObtenerTurnoActivoAsync(cajaIdUsar);
                if (turnoActivo == null)
                {
                    return ResultadoOperacion<DtoResumenTurno?>.Falla(
                        Traducciones.Errores.NoHayTurnoAbierto,
                        Traducciones.Errores.YaHayTurnoEnCaja);
                }

                // A null summary for a shift that does exist is reported as an internal error, not
                // as a missing shift.
                var resumen = await _repositorioCaja.ObtenerResumenTurnoAsync(turnoActivo.TurnoId);
                if (resumen == null)
                {
                    return ResultadoOperacion<DtoResumenTurno?>.Falla(
                        Traducciones.Errores.ErrorCastTurno,
                        CodigosError.ErrorInterno);
                }

                return ResultadoOperacion<DtoResumenTurno?>.Exito(resumen, Traducciones.Errores.CorteOk);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoResumenTurno?>.Falla(
                    Traducciones.Errores.ErrorResumenTurno + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Takes a partial or final cut of a shift and returns the data for its printed ticket. The
        /// steps run in this order: optional liquidation of expired vales, loading the shift
        /// summary, permission checks, comparing expected with declared cash, getting a folio,
        /// saving the cut, clearing the cache on a final cut, and assembling ticket data with
        /// header names and the shift's movements.
        /// </summary>
        public async Task<ResultadoOperacion<DtoCorteImpresion?>> RealizarCorteAsync(DtoRealizarCorte dto)
        {
            try
            {
                var valesLiquidados = 0;

                // Liquidation is attempted only with an envases service and non-blank negocio and
                // sucursal ids in the session. It runs only when that business has automatic
                // liquidation configured.
                if (_servicioEnvases != null
                    && !string.IsNullOrWhiteSpace(_sesion.NegocioId)
                    && !string.IsNullOrWhiteSpace(_sesion.SucursalId))
                {
                    try
                    {
                        var liquidarVencidos = await _servicioEnvases
                            .ObtenerLiquidarVencidosAutomaticoConfiguradoAsync(_sesion.NegocioId);

                        if (liquidarVencidos)
                        {
                            // A null session user is replaced by the system-user text, so the
                            // liquidation still has a user to record.
                            var usuarioLiquida = _sesion.UsuarioId
                                ?? GalneRen.Nucleo.Traducciones.Errores.CajaSistemaUsuario;

                            var liquidar = await _servicioEnvases.LiquidarValesVencidosAsync(
                                _sesion.SucursalId,
                                usuarioLiquida);

                            // Only a successful result with a positive count is kept. Any failure
                            // or exception in this block is ignored and leaves the count at zero,
                            // so the cut proceeds regardless.
                            if (liquidar.IsExito && liquidar.Datos > 0)
                            {
                                valesLiquidados = liquidar.Datos;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // The summary is loaded before permissions are checked, so an unknown TurnoId
                // gives a not-found failure even for a user who could not cut.
                var resumenResult = await _repositorioCaja.ObtenerResumenTurnoAsync(dto.TurnoId);
                var resumen = resumenResult;
                if (resumen == null)
                {
                    return ResultadoOperacion<DtoCorteImpresion?>.Falla(
                        Traducciones.Errores.ErrorCastTurno,
                        Traducciones.Errores.FkCajaNoEncontrada);
                }

                // Any Tipo other than the Final description, compared without regard to case, is
                // treated as a partial cut.
                var esCorteFinal = string.Equals(
                    dto.Tipo,
                    TipoCorte.Final.ObtenerDescripcion(),
                    StringComparison.OrdinalIgnoreCase);

                if (_sesion.EstaAutenticado)
                {
                    if (esCorteFinal)
                    {
                        // A final cut needs CajaCerrarTurno or CajaCerrarTurnoOtro. Without
                        // either, the request is refused before the supervisor rule is considered.
                        if (!_sesion.TienePermiso(PermisosSistema.CajaCerrarTurno)
                            && !_sesion.TienePermiso(PermisosSistema.CajaCerrarTurnoOtro))
                        {
                            return ResultadoOperacion<DtoCorteImpresion?>.Falla(
                                Traducciones.Errores.SinPermisoCerrarTurno,
                                CodigosError.PermisoInsuficiente);
                        }

                        // CajaCerrarTurnoOtro alone is enough. A holder of only CajaCerrarTurno
                        // needs a supervisor: a non-blank AutorizadoPorUsuarioId that differs from
                        // the current user, compared without regard to case, so naming oneself
                        // does not count.
                        var puedeCerrarSinSupervisor = _sesion.TienePermiso(PermisosSistema.CajaCerrarTurnoOtro);
                        var tieneSupervisor = !string.IsNullOrWhiteSpace(dto.AutorizadoPorUsuarioId)
                            && !string.Equals(dto.AutorizadoPorUsuarioId, _sesion.UsuarioId, StringComparison.OrdinalIgnoreCase);

                        if (!puedeCerrarSinSupervisor && !tieneSupervisor)
                        {
                            return ResultadoOperacion<DtoCorteImpresion?>.Falla(
                                Traducciones.Errores.SinCredencialesCerrarTurno,
                                CodigosError.PermisoInsuficiente);
                        }
                    }
                    else
                    {
                        // Partial cuts need only CajaRealizarCorteParcial, and no supervisor rule
                        // applies.
                        if (!_sesion.TienePermiso(PermisosSistema.CajaRealizarCorteParcial))
                        {
                            return ResultadoOperacion<DtoCorteImpresion?>.Falla(
                                Traducciones.Errores.SinPermisoCorteParcial,
                                CodigosError.PermisoInsuficiente);
                        }
                    }
                }

                // The difference is declared minus expected, after any negative declared amount is
                // raised to zero. Expected 1500.00 and declared 1480.50 give -19.50, stored below
                // as -1950; a declared -5 counts as 0 and gives -1500.00.
                decimal efectivoEsperado = resumen.EfectivoEsperadoEnCajon;
                decimal efectivoDeclarado = Math.Max(0, dto.EfectivoDeclarado);
                decimal diferencia = efectivoDeclarado - efectivoEsperado;

                // Final cuts draw their folio from the CierreCaja sequence and partial cuts from
                // the Corte sequence. Without a folio service, the fallback is the type text
                // followed by local time down to the millisecond.
                var tipoFolio = esCorteFinal ? TiposDocumento.CierreCaja : TiposDocumento.Corte;
                var folio = _servicioFolio != null
                    ? await _servicioFolio.GenerarSiguienteFolioAsync(tipoFolio, resumen.CajaId, _sesion.SucursalId)
                    : $"{tipoFolio}{DateTime.Now:yyyyMMddHHmmssfff}";

                // Every amount is stored as integer hundredths via Math.Round. TotalVales is
                // always zero here, while cancellations and ticket counts are copied unchanged. A
                // shift start whose Kind is not Utc, including Unspecified, is read as local time
                // and converted to UTC, so IniciadoEn and CerradoEn share the same basis.
                var corte = new CorteCaja
                {
                    Folio = folio,
                    CajaId = resumen.CajaId,
                    SucursalId = _sesion.SucursalId,
                    UsuarioId = _sesion.UsuarioId ?? string.Empty,
                    Tipo = esCorteFinal ? TipoCorte.Final.ObtenerDescripcion() : TipoCorte.Parcial.ObtenerDescripcion(),
                    FondoInicial = (int)Math.Round(resumen.FondoInicial * 100m),
                    TotalVentas = (int)Math.Round(resumen.TotalVentas * 100m),
                    TotalEfectivo = (int)Math.Round(resumen.VentasEfectivo * 100m),
                    TotalTarjeta = (int)Math.Round(resumen.VentasTarjeta * 100m),
                    TotalTransferencia = (int)Math.Round(resumen.VentasTransferencia * 100m),
                    TotalVales = 0,
                    TotalCancelaciones = resumen.TotalCancelaciones,
                    ConteoTickets = resumen.ConteoTickets,
                    EfectivoEsperado = (int)Math.Round(efectivoEsperado * 100m),
                    EfectivoDeclarado = (int)Math.Round(efectivoDeclarado * 100m),
                    Diferencia = (int)Math.Round(diferencia * 100m),
                    Observaciones = dto.Observaciones,
                    IniciadoEn = resumen.AbiertoEn.Kind == DateTimeKind.Utc
                        ? resumen.AbiertoEn
                        : DateTime.SpecifyKind(resumen.AbiertoEn, DateTimeKind.Local).ToUniversalTime(),
                    CerradoEn = DateTime.UtcNow
                };

                // The second argument tells the repository whether this cut is final.
                var corteId = await _repositorioCaja.RegistrarCorteAsync(corte, esCorteFinal);

                if (esCorteFinal)
                {
                    // Only a final cut evicts the cached shift; after a partial cut the shift
                    // stays open and cached.
                    _cacheTurnoActivoPorCaja.TryRemove(resumen.CajaId, out _);
                }

                // Recuperar datos de cabecera para el ticket
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                // Header names come from the business and its main sucursal, falling back to the
                // session names when either lookup returns null.
                var sucursal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();

                // Movements are listed by the cut's TurnoId. Their times are converted to local
                // for the ticket, and their amounts are turned back from hundredths into decimal.
                var movimientosCorte = await _repositorioCaja.ListarMovimientosPorTurnoAsync(dto.TurnoId);
                var movimientosDto = movimientosCorte
                    .Select(m => new DtoMovimientoCajaCorte
                    {
                        Tipo = m.Tipo,
                        Monto = m.Monto / 100m,
                        Concepto = m.Concepto,
                        OcurridoEn = ManejadorFechasGalneRen.AFechaLocal(m.OcurridoEn)
                    })
                    .ToList();

                // Ticket values come from the decimal summary and the computed amounts, not from
                // the rounded integers just stored. The liquidated vale count fills both
                // ValesEnvasesLiquidados and EnvasesValesCaducadosConteo, and the period fields
                // are copied from the summary.
                var dtoImpresion = new DtoCorteImpresion
                {
                    CorteId = corteId,
                    Folio = corte.Folio,
                    Tipo = corte.Tipo,
                    FechaCorte = ManejadorFechasGalneRen.AFechaLocal(corte.CerradoEn),
                    IniciadoEn = ManejadorFechasGalneRen.AFechaLocal(corte.IniciadoEn),
                    NegocioNombre = negocio?.Nombre ?? _sesion.NegocioNombre,
                    SucursalNombre = sucursal?.Nombre ?? _sesion.SucursalNombre,
                    LogoPath = negocio?.LogoPath,
                    CajaNombre = resumen.CajaNombre,
                    CajeroNombre = resumen.UsuarioNombre,
                    FondoInicial = resumen.FondoInicial,
                    TotalVentas = resumen.TotalVentas,
                    VentasEfectivo = resumen.VentasEfectivo,
                    VentasTarjeta = resumen.VentasTarjeta,
                    VentasTransferencia = resumen.VentasTransferencia,
                    TotalEntradas = resumen.TotalEntradas,
                    TotalSalidas = resumen.TotalSalidas,
                    ConteoTickets = resumen.ConteoTickets,
                    EfectivoEsperado = efectivoEsperado,
                    EfectivoDeclarado = efectivoDeclarado,
                    Diferencia = diferencia,
                    Observaciones = dto.Observaciones,
                    ValesEnvasesLiquidados = valesLiquidados,
                    EnvasesPrestadosConteo = resumen.EnvasesPrestadosConteo,
                    EnvasesPrestadosMonto = resumen.EnvasesPrestadosMonto,
                    EnvasesDevueltosConteo = resumen.EnvasesDevueltosConteo,
                    EnvasesDevueltosMonto = resumen.EnvasesDevueltosMonto,
                    EnvasesValesCaducadosConteo = valesLiquidados,
                    Movimientos = movimientosDto,
                    TieneCortePrevio = resumen.TieneCortePrevio,
                    FolioCortePrevio = resumen.FolioCortePrevio,
                    PeriodoDesde = resumen.PeriodoDesde,
                    VentasEfectivoPeriodo = resumen.VentasEfectivoPeriodo,
                    VentasTarjetaPeriodo = resumen.VentasTarjetaPeriodo,
                    VentasTransferenciaPeriodo = resumen.VentasTransferenciaPeriodo,
                    TotalVentasPeriodo = resumen.TotalVentasPeriodo,
                    ConteoTicketsPeriodo = resumen.ConteoTicketsPeriodo,
                    EfectivoEsperadoPeriodo = resumen.EfectivoEsperadoPeriodo
                };

                var mensaje = esCorteFinal ? Traducciones.Errores.CorteFinalOk : Traducciones.Errores.CorteParcialOk;

                // Only final cuts notify subscribers; a partial cut sends no signal.
                if (esCorteFinal)
                {
                    _notificador?.NotificarTurnoCajaModificado();
                }

                return ResultadoOperacion<DtoCorteImpresion?>.Exito(dtoImpresion, mensaje);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoCorteImpresion?>.Falla(
                    Traducciones.Errores.ErrorRealizarCorte + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Records a corrected counted-cash amount on an existing cut. The new difference is
        /// measured against the cut's stored expected cash, and the original declared amount and
        /// difference are only read, for the audit text.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> RectificarArqueoCorteAsync(DtoRectificarCorte dto)
        {
            try
            {
                if (_sesion.EstaAutenticado)
                {
                    // Admin and Superadmin roles pass without the specific permission; other
                    // authenticated users need CajaRectificarArqueo.
                    var isSuperOrAdmin = _sesion.Rol == RolUsuario.Admin || _sesion.Rol == RolUsuario.Superadmin;
                    var tienePermiso = _sesion.TienePermiso(PermisosSistema.CajaRectificarArqueo);
                    if (!isSuperOrAdmin && !tienePermiso)
                    {
                        return ResultadoOperacion<bool>.Falla(
                            Traducciones.Errores.SinPermisoRectificarArqueo,
                            CodigosError.PermisoInsuficiente);
                    }
                }

                if (string.IsNullOrWhiteSpace(dto.CorteId))
                {
                    return ResultadoOperacion<bool>.Falla(Traducciones.Errores.DebeSeleccionarCorte, CodigosError.DatosInvalidos);
                }

                if (dto.EfectivoRectificado < 0)
                {
                    return ResultadoOperacion<bool>.Falla(Traducciones.Errores.MontoRectificadoNegativo, CodigosError.DatosInvalidos);
                }

                // The reason must have at least five characters after trimming: "  abc  " is
                // refused and "ajuste" is accepted.
                if (string.IsNullOrWhiteSpace(dto.Motivo) || dto.Motivo.Trim().Length < 5)
                {
                    return ResultadoOperacion<bool>.Falla(Traducciones.Errores.RazonMinimaCaracteres, CodigosError.DatosInvalidos);
                }

                // Obtener el corte original
                var corte = await _repositorioCaja.ObtenerCortePorIdAsync(dto.CorteId);
                if (corte == null)
                {
                    return ResultadoOperacion<bool>.Falla(Traducciones.Errores.ErrorCastTurno, Traducciones.Errores.FkCajaNoEncontrada);
                }

                // Both sides are in hundredths. Rectifying to 1490.00 gives 149000, and against an
                // expected 150000 the new difference is -1000.
                var efectivoRectificadoCentavos = (int)Math.Round(dto.EfectivoRectificado * 100m);
                var diferenciaRectificadaCentavos = efectivoRectificadoCentavos - corte.EfectivoEsperado;
                var fechaActual = DateTime.UtcNow;
                // A supervisor id, when given, is recorded as the one who rectified. Otherwise the
                // session user is recorded, or an empty string if that is null.
                var usuarioId = string.IsNullOrWhiteSpace(dto.UsuarioSupervisorId)
                    ? _sesion.UsuarioId ?? string.Empty
                    : dto.UsuarioSupervisorId;

                var ok = await _repositorioCaja.RectificarArqueoCorteAsync(
                    dto.CorteId,
                    efectivoRectificadoCentavos,
                    diferenciaRectificadaCentavos,
                    dto.Motivo.Trim(),
                    usuarioId,
                    fechaActual);

                // A false result from the repository is a failure and stops before the audit entry
                // and the notification.
                if (!ok)
                {
                    return ResultadoOperacion<bool>.Falla(Traducciones.Errores.ErrorRectificarArqueo, CodigosError.ErrorInterno);
                }

                // Registrar evento en el log de auditoría.
                if (_repositorioAuditoria != null)
                {
                    // The audit write runs in its own try, so a logging failure cannot turn a
                    // saved rectification into a failed result.
                    try
                    {
                        // Stored hundredths are converted back to decimal, and the :C format
                        // renders them in the current culture's currency style.
                        var efectivoDeclaradoOriginalPesos = corte.EfectivoDeclarado / 100m;
                        var diferenciaOriginalPesos = corte.Diferencia / 100m;
                        var diferenciaRectificadaPesos = diferenciaRectificadaCentavos / 100m;
                        await _repositorioAuditoria.RegistrarEventoAsync(
                            usuarioId,
                            TiposBitacora.RectificarArqueoCorte,
                            ContextosBitacora.Caja,
                            dto.CorteId,
                            $"Rectificación de folio {corte.Folio}. Efectivo Declarado original: {efectivoDeclaradoOriginalPesos:C}. Nueva Diferencia: {diferenciaOriginalPesos:C}. Rectificado a: {dto.EfectivoRectificado:C}. Nueva Diferencia: {diferenciaRectificadaPesos:C}. Motivo: {dto.Motivo.Trim()}"
                        );
                    }
                    catch
                    {
                        // Silenciar errores de auditoría.
                    }
                }

                // Reached only after the repository confirms the change, whether or not the audit
                // write succeeded.
                _notificador?.NotificarTurnoCajaModificado();
                return ResultadoOperacion<bool>.Exito(true, Traducciones.Errores.ExitoRectificarArqueo);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla(Traducciones.Errores.ErrorRectificarArqueo + ex.Message, CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Passes the optional caja and date filters straight to the repository, which decides how
        /// null filters affect the query; no permission check is made here.
        /// </summary>
        public async Task<ResultadoOperacion<IEnumerable<DtoHistorialCorte>>> ObtenerHistorialCortesAsync(
            string? cajaId = null,
            DateTime? desde = null,
            DateTime? hasta = null)
        {
            try
            {
                var resultado = await _repositorioCaja.ObtenerHistorialCortesAsync(cajaId, desde, hasta);
                return ResultadoOperacion<IEnumerable<DtoHistorialCorte>>.Exito(resultado, Traducciones.Errores.CorteOk);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoHistorialCorte>>.Falla(
                    Traducciones.Errores.ErrorHistorialCortes + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Answers whether the cut should be taken blind, with the expected cash hidden. It returns
        /// false for the Admin and Superadmin roles and for users with CajaVerEsperadoAlCerrar, and
        /// true for everyone else. It checks no authentication flag and does no I/O; each answer is
        /// already computed and wrapped in a completed task.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> EsCorteCiegasActivadoAsync()
        {
            try
            {
                var isSuperOrAdmin = _sesion.Rol == RolUsuario.Admin || _sesion.Rol == RolUsuario.Superadmin;
                if (isSuperOrAdmin)
                {
                    return await Task.FromResult(ResultadoOperacion<bool>.Exito(false, Traducciones.Errores.CorteOk));
                }

                if (_sesion.TienePermiso(PermisosSistema.CajaVerEsperadoAlCerrar))
                {
                    return await Task.FromResult(ResultadoOperacion<bool>.Exito(false, Traducciones.Errores.CorteOk));
                }

                return await Task.FromResult(ResultadoOperacion<bool>.Exito(true, Traducciones.Errores.CorteOk));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla(
                    Traducciones.Errores.ErrorRealizarCorte + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Rebuilds ticket data for a stored cut. Unlike RealizarCorteAsync, it works from the
        /// cut's saved integer totals, lists movements by caja and time range instead of by shift,
        /// and adds the rectification fields.
        /// </summary>
        public async Task<ResultadoOperacion<DtoCorteImpresion?>> ObtenerCorteParaReimpresionAsync(string corteId)
        {
            try
            {
                var corte = await _repositorioCaja.ObtenerCortePorIdAsync(corteId);
                if (corte == null)
                {
                    return ResultadoOperacion<DtoCorteImpresion?>.Falla(
                        Traducciones.Errores.ErrorCastTurno,
                        Traducciones.Errores.FkCajaNoEncontrada);
                }

                var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                var sucursal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();

                var efectivoDeclarado = corte.EfectivoDeclarado / 100m;
                var diferencia = corte.Diferencia / 100m;
                // Expected cash is derived as declared minus difference: declared 148050 and
                // difference -1950 give 1480.50 - (-19.50) = 1500.00.
                var efectivoEsperado = efectivoDeclarado - diferencia;

                // Movements are selected by the cut's caja between its start and close times.
                // Their OcurridoEn values are passed on without the local-time conversion
                // RealizarCorteAsync applies.
                var movimientos = await _repositorioCaja.ListarMovimientosPorRangoAsync(corte.CajaId, corte.IniciadoEn, corte.CerradoEn);
                var movimientosDto = movimientos
                    .Select(m => new DtoMovimientoCajaCorte
                    {
                        Tipo = m.Tipo,
                        Monto = m.Monto / 100m,
                        Concepto = m.Concepto,
                        OcurridoEn = m.OcurridoEn
                    })
                    .ToList();

                // Only types equal to the Entrada description count as entries; every other type,
                // whatever its value, is summed as a withdrawal.
                var entradasValor = TipoMovimientoCaja.Entrada.ObtenerDescripcion();
                var totalEntradas = movimientosDto.Where(m => string.Equals(m.Tipo, entradasValor, StringComparison.OrdinalIgnoreCase)).Sum(m => m.Monto);
                var totalSalidas = movimientosDto.Where(m => !string.Equals(m.Tipo, entradasValor, StringComparison.OrdinalIgnoreCase)).Sum(m => m.Monto);

                // The shift summary is optional here. With no TurnoId, or a null summary, the caja
                // and cashier names fall back to the session and the envase figures to zero.
                DtoResumenTurno? resumen = null;
                if (!string.IsNullOrWhiteSpace(corte.TurnoId))
                {
                    resumen = await _repositorioCaja.ObtenerResumenTurnoAsync(corte.TurnoId);
                }

                // A blank folio is replaced by the first eight characters of the cut id.
                // Rectification amounts and dates stay null when the cut was never rectified.
                var dtoImpresion = new DtoCorteImpresion
                {
                    CorteId = corte.CorteId,
                    Folio = string.IsNullOrEmpty(corte.Folio) ? corte.CorteId.Substring(0, 8) : corte.Folio,
                    Tipo = corte.Tipo,
                    FechaCorte = ManejadorFechasGalneRen.AFechaLocal(corte.CerradoEn),
                    IniciadoEn = ManejadorFechasGalneRen.AFechaLocal(corte.IniciadoEn),
                    NegocioNombre = negocio?.Nombre ?? _sesion.NegocioNombre,
                    SucursalNombre = sucursal?.Nombre ?? _sesion.SucursalNombre,
                    LogoPath = negocio?.LogoPath,
                    CajaNombre = resumen?.CajaNombre ?? _sesion.CajaNombre,
                    CajeroNombre = resumen?.UsuarioNombre ?? _sesion.UsuarioNombre,
                    FondoInicial = corte.FondoInicial / 100m,
                    TotalVentas = corte.TotalVentas / 100m,
                    VentasEfectivo = corte.TotalEfectivo / 100m,
                    VentasTarjeta = corte.TotalTarjeta / 100m,
                    VentasTransferencia = corte.TotalTransferencia / 100m,
                    TotalEntradas = totalEntradas,
                    TotalSalidas = totalSalidas,
                    ConteoTickets = corte.ConteoTickets,
                    EfectivoEsperado = efectivoEsperado,
                    EfectivoDeclarado = efectivoDeclarado,
                    Diferencia = diferencia,
                    Observaciones = corte.Observaciones,
                    EfectivoRectificado = corte.EfectivoRectificado.HasValue ? corte.EfectivoRectificado.Value / 100m : null,
                    DiferenciaRectificada = corte.DiferenciaRectificada.HasValue ? corte.DiferenciaRectificada.Value / 100m : null,
                    MotivoRectificacion = corte.MotivoRectificacion,
                    RectificadoPorNombre = corte.RectificadoPorNombre,
                    RectificadoEn = corte.RectificadoEn.HasValue ? ManejadorFechasGalneRen.AFechaLocal(corte.RectificadoEn.Value) : null,
                    EnvasesPrestadosConteo = resumen?.EnvasesPrestadosConteo ?? 0,
                    EnvasesPrestadosMonto = resumen?.EnvasesPrestadosMonto ?? 0m,
                    EnvasesDevueltosConteo = resumen?.EnvasesDevueltosConteo ?? 0,
                    EnvasesDevueltosMonto = resumen?.EnvasesDevueltosMonto ?? 0m,
                    EnvasesValesCaducadosConteo = resumen?.EnvasesValesCaducadosConteo ?? 0,
                    EnvasesValesCaducadosMonto = resumen?.EnvasesValesCaducadosMonto ?? 0m,
                    Movimientos = movimientosDto
                };

                return ResultadoOperacion<DtoCorteImpresion?>.Exito(dtoImpresion, Traducciones.Errores.CorteOk);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoCorteImpresion?>.Falla(
                    Traducciones.Errores.ErrorRealizarCorte + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Returns the movement ledger of a shift. Without a turno id it calls
        /// ObtenerTurnoActivoAsync, so the cached open shift can supply the id when the repository
        /// returns none.
        /// </summary>
        public async Task<ResultadoOperacion<IEnumerable<DtoMovimientoKardexCaja>>> ObtenerKardexTurnoAsync(string? turnoId = null)
        {
            try
            {
                if (string.IsNullOrEmpty(turnoId))
                {
                    var turnoActivo = await ObtenerTurnoActivoAsync();
                    // A failed lookup and a successful lookup with no shift both map to the same
                    // no-open-shift failure.
                    if (!turnoActivo.IsExito || turnoActivo.Datos == null)
                    {
                        return ResultadoOperacion<IEnumerable<DtoMovimientoKardexCaja>>.Falla(
                            Traducciones.Errores.NoHayTurnoAbierto,
                            Traducciones.Errores.YaHayTurnoEnCaja);
                    }
                    turnoId = turnoActivo.Datos.TurnoId;
                }

                var kardex = await _repositorioCaja.ObtenerKardexTurnoAsync(turnoId);
                return ResultadoOperacion<IEnumerable<DtoMovimientoKardexCaja>>.Exito(kardex, Traducciones.Errores.CorteOk);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoMovimientoKardexCaja>>.Falla(
                    Traducciones.Errores.ErrorResumenTurno + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }

        /// <summary>
        /// Returns the reconciliation of a shift. A missing turno id is resolved the same way as in
        /// ObtenerKardexTurnoAsync, and a null repository result is reported as not found.
        /// </summary>
        public async Task<ResultadoOperacion<DtoConciliacionCajaTurno>> ObtenerConciliacionTurnoAsync(string? turnoId = null)
        {
            try
            {
                if (string.IsNullOrEmpty(turnoId))
                {
                    var turnoActivoRes = await ObtenerTurnoActivoAsync();
                    if (!turnoActivoRes.IsExito || turnoActivoRes.Datos == null)
                    {
                        return ResultadoOperacion<DtoConciliacionCajaTurno>.Falla(
                            Traducciones.Errores.NoHayTurnoAbierto,
                            Traducciones.Errores.YaHayTurnoEnCaja);
                    }
                    turnoId = turnoActivoRes.Datos.TurnoId;
                }

                var conciliacion = await _repositorioCaja.ObtenerConciliacionTurnoAsync(turnoId);
                if (conciliacion == null)
                {
                    return ResultadoOperacion<DtoConciliacionCajaTurno>.Falla(
                        Traducciones.Errores.ErrorCastTurno,
                        Traducciones.Errores.FkCajaNoEncontrada);
                }

                return ResultadoOperacion<DtoConciliacionCajaTurno>.Exito(conciliacion, Traducciones.Errores.CorteOk);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoConciliacionCajaTurno>.Falla(
                    Traducciones.Errores.ErrorResumenTurno + ex.Message,
                    CodigosError.ErrorInterno);
            }
        }
    }
}
