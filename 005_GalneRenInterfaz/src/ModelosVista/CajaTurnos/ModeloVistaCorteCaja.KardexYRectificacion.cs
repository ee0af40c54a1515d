/*
 * Loads, filters and exports the current shift's cash movement ledger and the history of closed
 * cuts, and runs the administrative correction of a closed cut's counted cash.
 * CargarKardexYConciliacionTurnoAsync fills the master list _todosLosKardexTurnoActivo from
 * _servicioCaja, then filters it into KardexTurnoActivo, newest first. The debounced path repeats
 * that filtering on a worker thread and honours cancellation, so only the latest search writes to
 * the collection. Both exports write a timestamped CSV to the desktop through
 * _servicioExportacion. Rectification opens a modal from a grid row or the detail view, validates
 * the input, sends the change, reloads the history and refreshes an open detail view of the same
 * cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos
{
    public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
    {
        // ====== PESTAÑAS INTERNAS ======
        public bool MostrarPestanaKardex => PestanaCajaActiva == "kardex";
        /// <summary>
        /// Tab flags compare only against lowercase literals, which is why CambiarPestanaCaja
        /// lowercases its argument; a parameter such as "Historial" still selects this tab.
        /// </summary>
        public bool MostrarPestanaHistorial => PestanaCajaActiva == "historial";

        /// <summary>
        /// Waits 120 ms only when there is search text, so clearing the search or changing only the
        /// type filter applies at once. A later call that cancels the token stops this one before
        /// it touches the collection; the cancellation thrown by Task.Delay or Task.Run is
        /// swallowed below.
        /// </summary>
        private async Task EjecutarFiltroKardexDebouncedAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(TextoBusquedaKardex))
                {
                    await Task.Delay(120, cancellationToken);
                }

                // Checked after the delay because a cancelled token may not have thrown if the
                // delay was skipped.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The copy means the worker thread enumerates its own list rather than the shared
                // master list, which a reload can clear and refill.
                var origen = _todosLosKardexTurnoActivo.ToList();
                // Properties are read here on the calling thread so the worker lambda uses fixed
                // values.
                string? busqueda = TextoBusquedaKardex;
                string? filtroTipo = FiltroTipoKardex;
                // If the token is already cancelled, Task.Run does not start the work and throws
                // OperationCanceledException instead.
                var filtrados = await Task.Run(
                    () => FiltrarKardexMemoria(origen, busqueda, filtroTipo).OrderByDescending(k => k.FechaHora).ToList(),
                    cancellationToken);

                // Filtering may finish after a newer keystroke cancelled it; without this check
                // stale results would overwrite the newer ones.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                KardexTurnoActivo.ReemplazarTodo(filtrados);
                TotalMovimientosKardexTurno = KardexTurnoActivo.Count;
            }
            catch (OperationCanceledException) { }
        }

        [RelayCommand]
        public void CambiarPestanaCaja(string pestana)
        {
            // A blank value is ignored and the current tab stays selected.
            if (string.IsNullOrWhiteSpace(pestana)) return;
            PestanaCajaActiva = pestana.ToLowerInvariant();
        }

        [RelayCommand]
        private void RestablecerColumnasKardex()
        {
            // Defaults show every ledger column except the full date, so the hour column stands in
            // for it.
            MostrarColumnaKardexHora = true;
            MostrarColumnaKardexFechaCompleta = false;
            MostrarColumnaKardexTipo = true;
            MostrarColumnaKardexReferencia = true;
            MostrarColumnaKardexFormaPago = true;
            MostrarColumnaKardexConcepto = true;
            MostrarColumnaKardexImpacto = true;
            MostrarColumnaKardexMonto = true;
            MostrarColumnaKardexSaldoCajon = true;
            MostrarColumnaKardexUsuario = true;
        }

        // ====== CARGA DE DATOS FINANCIEROS Y FILTROS DIFERIDOS ======

        [RelayCommand]
        public async Task CargarKardexYConciliacionTurnoAsync()
        {
            // With no open shift, the master list, the filtered list, the reconciliation and the
            // count are all reset so a previous shift's data does not remain.
            if (!HayTurnoAbierto)
            {
                _todosLosKardexTurnoActivo.Clear();
                KardexTurnoActivo.Clear();
                ConciliacionTurnoActivo = null;
                TotalMovimientosKardexTurno = 0;
                return;
            }

            // The loading flag is cleared in finally, so it drops even when a service call throws.
            CargandoKardexTurno = true;
            try
            {
                // 1. Cargar Arqueo Financiero del turno abierto
                var conciliacionRes = await _servicioCaja.ObtenerConciliacionTurnoAsync();
                // On failure or null data the previous ConciliacionTurnoActivo value is kept, not
                // cleared.
                if (conciliacionRes.IsExito && conciliacionRes.Datos != null)
                {
                    ConciliacionTurnoActivo = conciliacionRes.Datos;
                }

                // 2. Cargar Movimientos Kardex
                var kardexRes = await _servicioCaja.ObtenerKardexTurnoAsync();
                // The master list is cleared before the result is checked, so a failed fetch
                // leaves it empty rather than holding old movements.
                _todosLosKardexTurnoActivo.Clear();
                if (kardexRes.IsExito && kardexRes.Datos != null)
                {
                    _todosLosKardexTurnoActivo.AddRange(kardexRes.Datos);
                }

                // 3. Filtrar
                FiltrarKardexTurnoActivo();
            }
            catch (Exception ex)
            {
                // An exception from either call lands here; the reconciliation may already have
                // been updated while the movements were not.
                MostrarNotificacion("Error al cargar movimientos del turno: " + ex.Message, true);
            }
            finally
            {
                CargandoKardexTurno = false;
            }
        }

        /// <summary>
        /// Synchronous variant used right after a load; it filters on the calling thread with no
        /// delay or cancellation.
        /// </summary>
        private void FiltrarKardexTurnoActivo()
        {
            var filtrados = FiltrarKardexMemoria(_todosLosKardexTurnoActivo, TextoBusquedaKardex, FiltroTipoKardex);

            KardexTurnoActivo.ReemplazarTodo(filtrados.OrderByDescending(k => k.FechaHora));
            TotalMovimientosKardexTurno = KardexTurnoActivo.Count;
        }

        /// <summary>
        /// Pure static filter: first by movement category, then by every search word; it is shared
        /// by the synchronous and the debounced paths.
        /// </summary>
        private static List<DtoMovimientoKardexCaja> FiltrarKardexMemoria(
            IEnumerable<DtoMovimientoKardexCaja> origen,
            string? busqueda,
            string? filtroTipo)
        {
            IEnumerable<DtoMovimientoKardexCaja> resultado = origen;

            // 1. Filtrado por Tipo
            if (!string.IsNullOrWhiteSpace(filtroTipo) && filtroTipo != "todos")
            {
                resultado = filtroTipo.ToLowerInvariant() switch
                {
                    "ventas" => resultado.Where(k => k.Tipo == "venta"),
                    "entradas" => resultado.Where(k => k.Tipo == "entrada"),
                    "salidas" => resultado.Where(k => k.Tipo == "salida"),
                    "retiros" => resultado.Where(k => k.Tipo == "retiro" || k.Tipo == "retiro_seguridad"),
                    "devoluciones" => resultado.Where(k => k.Tipo == "devolucion" || k.Tipo == "cancelacion" || k.Tipo == "reembolso"),
                    "cortes" => resultado.Where(k => k.Tipo == "corte_parcial" || k.Tipo == "corte_x" || k.Tipo == "corte_final" || k.Tipo == "corte_z" || k.Tipo == "apertura"),
                    _ => resultado
                };
            }

            // 2. Filtrado por Texto Multipalabra
            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                // The query and the fields go through the same normalization and lowercasing, so
                // they are compared in the same form. Splitting on spaces drops empty pieces, so "
                // ana  venta " gives the tokens "ana" and "venta".
                string inputNormalizado = Nucleo.Utilidades.NormalizadorTextoGalneRen.NormalizarParaBusqueda(busqueda.Trim()).ToLowerInvariant();
                var tokens = inputNormalizado.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // The token list can still be empty after normalization; in that case no text
                // filter is applied.
                if (tokens.Length > 0)
                {
                    resultado = resultado.Where(k =>
                    {
                        // Null fields become empty strings so Contains never runs on null. The
                        // five fields are normalized again each time the predicate runs.
                        var refNorm = Nucleo.Utilidades.NormalizadorTextoGalneRen.NormalizarParaBusqueda(k.Referencia ?? string.Empty).ToLowerInvariant();
                        var concNorm = Nucleo.Utilidades.NormalizadorTextoGalneRen.NormalizarParaBusqueda(k.Concepto ?? string.Empty).ToLowerInvariant();
                        var fpNorm = Nucleo.Utilidades.NormalizadorTextoGalneRen.NormalizarParaBusqueda(k.FormaPago ?? string.Empty).ToLowerInvariant();
                        var usuNorm = Nucleo.Utilidades.NormalizadorTextoGalneRen.NormalizarParaBusqueda(k.UsuarioNombre ?? string.Empty).ToLowerInvariant();
                        var ticketNorm = Nucleo.Utilidades.NormalizadorTextoGalneRen.NormalizarParaBusqueda(k.TicketId ?? string.Empty).ToLowerInvariant();

                        // Every token must appear, but each token may match a different field.
                        // Example: "ana venta" matches a movement with "ana" in the user name and
                        // "venta" in the concept.
                        return tokens.All(tok =>
                            refNorm.Contains(tok, StringComparison.Ordinal) ||
                            concNorm.Contains(tok, StringComparison.Ordinal) ||
                            fpNorm.Contains(tok, StringComparison.Ordinal) ||
                            usuNorm.Contains(tok, StringComparison.Ordinal) ||
                            ticketNorm.Contains(tok, StringComparison.Ordinal));
                    });
                }
            }

            // The deferred Where chain runs only here, on whichever thread calls this method.
            return resultado.ToList();
        }

        [RelayCommand]
        public async Task ExportarKardexTurnoExcelAsync()
        {
            // Exports the filtered, sorted KardexTurnoActivo, not the full master list; an empty
            // view only shows a notice.
            if (!KardexTurnoActivo.Any())
            {
                MostrarNotificacion("No hay movimientos en el turno para exportar.", true);
                return;
            }

            if (_servicioExportacion == null)
            {
                MostrarNotificacion("Servicio de exportacion no disponible.", true);
                return;
            }

            try
            {
                string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The timestamp goes down to the second, so repeated exports get distinct file
                // names unless two fall within the same second.
                string rutaDestino = Path.Combine(escritorio, $"Movimientos_Turno_GalneRen_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

                // Each key pairs a column title with a function that picks that movement's cell
                // value.
                var mapeoCols = new Dictionary<string, Func<DtoMovimientoKardexCaja, object>>
                {
                    { "Hora", k => k.HoraFormato },
                    { "Fecha y Hora", k => k.FechaHora.ToString("dd/MM/yyyy HH:mm:ss") },
                    { "Movimiento", k => k.TipoEtiqueta },
                    { "Folio", k => k.Referencia },
                    { "Método de Pago", k => k.FormaPago },
                    { "Concepto", k => k.Concepto },
                    { "Efectivo en Cajón", k => k.ImpactoFlujoTexto },
                    { "Monto", k => k.Monto },
                    { "Saldo en Cajón", k => k.SaldoCajon },
                    { "Cajero", k => k.UsuarioNombre }
                };

                // Success and failure come back as a result object; exceptions are caught
                // separately below.
                var resultado = await _servicioExportacion.ExportarAExcelCsvAsync<DtoMovimientoKardexCaja>(KardexTurnoActivo, rutaDestino, mapeoCols);

                if (resultado.IsExito)
                {
                    MostrarNotificacion($"[OK] Movimientos del turno exportados a tu Escritorio:\n{Path.GetFileName(rutaDestino)}", false);
                }
                else
                {
                    // The service's own failure message is shown as an error.
                    MostrarNotificacion(resultado.Mensaje, true);
                }
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al exportar movimientos: " + ex.Message, true);
            }
        }

        // ====== VISTA DETALLADA DE CORTE (CIERRE DE TURNO) ======
        public bool MostrarPestanaModalResumen => PestanaModalDetalle == "resumen";
        /// <summary>
        /// Same lowercase convention as the inner shift tabs; CambiarPestanaModalDetalle lowercases
        /// its input to match.
        /// </summary>
        public bool MostrarPestanaModalKardex => PestanaModalDetalle == "kardex";

        [RelayCommand]
        public void CambiarPestanaModalDetalle(string pestana)
        {
            if (string.IsNullOrWhiteSpace(pestana)) return;
            PestanaModalDetalle = pestana.ToLowerInvariant();
        }

        [RelayCommand]
        public async Task ExportarHistorialExcelAsync()
        {
            // Exports HistorialCortes as it currently stands; an empty history only shows a
            // notice.
            if (!HistorialCortes.Any())
            {
                MostrarNotificacion("No hay cortes en el historial para exportar.", true);
                return;
            }

            if (_servicioExportacion == null)
            {
                MostrarNotificacion("Servicio de exportación no disponible.", true);
                return;
            }

            try
            {
                string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string rutaDestino = Path.Combine(escritorio, $"Historial_Cortes_GalneRen_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

                // Nullable correction fields become "F2" text or an empty string, so cuts that
                // were never corrected leave those CSV cells blank.
                var mapeoCols = new Dictionary<string, Func<DtoHistorialCorte, object>>
                {
                    { "Folio", c => c.Folio },
                    { "Fecha / Cierre", c => c.CerradoEn.ToString("dd/MM/yyyy HH:mm") },
                    { "Tipo", c => c.TipoEtiqueta },
                    { "Cajero", c => c.UsuarioNombre },
                    { "Caja", c => c.CajaNombre },
                    { "Fondo Inicial", c => c.FondoInicial },
                    { "Total Ventas", c => c.TotalVentas },
                    { "Ventas Efectivo", c => c.TotalEfectivo },
                    { "Ventas Tarjeta", c => c.TotalTarjeta },
                    { "Ventas Transferencia", c => c.TotalTransferencia },
                    { "Efectivo Esperado", c => c.EfectivoEsperado },
                    { "Efectivo Declarado", c => c.EfectivoDeclarado },
                    { "Diferencia", c => c.Diferencia },
                    { "Efectivo Rectificado", c => c.EfectivoRectificado?.ToString("F2") ?? "" },
                    { "Diferencia Rectificada", c => c.DiferenciaRectificada?.ToString("F2") ?? "" },
                    { "Rectificado Por", c => c.RectificadoPorNombre ?? "" },
                    { "Motivo Rectificacion", c => c.MotivoRectificacion ?? "" },
                    { "Conteo Tickets", c => c.ConteoTickets },
                    { "Notas", c => c.Observaciones ?? "" }
                };

                var resultado = await _servicioExportacion.ExportarAExcelCsvAsync<DtoHistorialCorte>(HistorialCortes, rutaDestino, mapeoCols);
                if (resultado.IsExito)
                {
                    MostrarNotificacion($"[OK] Historial de cortes exportado a tu Escritorio:\n{Path.GetFileName(rutaDestino)}", false);
                }
                else
                {
                    MostrarNotificacion(resultado.Mensaje, true);
                }
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al exportar historial: " + ex.Message, true);
            }
        }

        // ====== RECTIFICACIÓN ADMINISTRATIVA DE CORTES ======
        [RelayCommand]
        public void AbrirModalRectificarCorte(object? parametro)
        {
            // El botón del grid le manda el DtoHistorialCorte directamente
            if (parametro is DtoHistorialCorte corteHistorial)
            {
                // A grid row already carries the history DTO, so it is used as is.
                CorteARectificar = corteHistorial;
            }
            // El botón del modal de detalle le manda el DtoCorteImpresion
            else if (parametro is DtoCorteImpresion corteImpresion)
            {
                // Detail parameters are matched to the loaded history by CorteId so the modal
                // edits the same row the grid shows.
                var corteEncontrado = _todosLosCortes.FirstOrDefault(c => c.CorteId == corteImpresion.CorteId);
                // If no history row matches, a temporary history DTO is built from the detail
                // fields; fields the detail DTO does not supply keep their default values.
                if (corteEncontrado != null)
                {
                    CorteARectificar = corteEncontrado;
                }
                else
                {
                    // Por si acaso, construimos un DTO histórico temporal a partir del detalle
                    CorteARectificar = new DtoHistorialCorte
                    {
                        CorteId = corteImpresion.CorteId,
                        Folio = corteImpresion.Folio,
                        CajaNombre = corteImpresion.CajaNombre,
                        UsuarioNombre = corteImpresion.CajeroNombre,
                        Tipo = corteImpresion.Tipo,
                        FondoInicial = corteImpresion.FondoInicial,
                        TotalVentas = corteImpresion.TotalVentas,
                        TotalEfectivo = corteImpresion.VentasEfectivo,
                        EfectivoEsperado = corteImpresion.EfectivoEsperado,
                        EfectivoDeclarado = corteImpresion.EfectivoDeclarado,
                        Diferencia = corteImpresion.Diferencia,
                        Observaciones = corteImpresion.Observaciones,
                        CerradoEn = corteImpresion.FechaCorte,
                        EfectivoRectificado = corteImpresion.EfectivoRectificado,
                        DiferenciaRectificada = corteImpresion.DiferenciaRectificada,
                        MotivoRectificacion = corteImpresion.MotivoRectificacion,
                        RectificadoPorNombre = corteImpresion.RectificadoPorNombre,
                        RectificadoEn = corteImpresion.RectificadoEn
                    };
                }
            }
            else if (CorteDetalle != null)
            {
                // With no usable parameter, this re-enters with the open detail cut; the return
                // keeps the modal from being initialized a second time.
                AbrirModalRectificarCorte(CorteDetalle);
                return;
            }
            else
            {
                // Nothing to correct, so the modal stays closed.
                return;
            }

            // Inicializar valores en el modal
            decimal inicial = CorteARectificar.EfectivoRectificado ?? CorteARectificar.EfectivoDeclarado;
            // The amount starts at any earlier correction, otherwise the declared cash. Example:
            // declared 1500 and corrected 1450 gives 1450.
            MontoRectificado = inicial;
            // Invariant-culture N2 text, so 1450 shows as "1,450.00" regardless of machine
            // culture.
            TextoMontoRectificado = inicial.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            MotivoRectificacion = CorteARectificar.MotivoRectificacion ?? string.Empty;
            // Clearing the error keeps a message from an earlier attempt out of the newly opened
            // modal.
            ErrorRectificacion = string.Empty;
            MostrarModalRectificarCorte = true;
        }

        [RelayCommand]
        private void CerrarModalRectificarCorte()
        {
            // Closing resets the target and the inputs so the next opening starts clean.
            MostrarModalRectificarCorte = false;
            CorteARectificar = null;
            TextoMontoRectificado = string.Empty;
            MotivoRectificacion = string.Empty;
            ErrorRectificacion = string.Empty;
        }

        [RelayCommand]
        private async Task ConfirmarRectificarCorteAsync()
        {
            // Without a target there is nothing to send.
            if (CorteARectificar == null) return;

            // Checks run in order, the amount first and then the reason, and only the first
            // failure is shown.
            if (MontoRectificado < 0)
            {
                ErrorRectificacion = "El dinero en efectivo no puede ser negativo.";
                return;
            }

            // The reason is measured after trimming, so "  ok  " counts as 2 characters and is
            // rejected.
            if (string.IsNullOrWhiteSpace(MotivoRectificacion) || MotivoRectificacion.Trim().Length < 5)
            {
                ErrorRectificacion = "Escribe la razón por la que se corrige el corte (mínimo 5 letras).";
                return;
            }

            // The processing flag is reset in finally whatever the outcome.
            EstaProcesando = true;
            ErrorRectificacion = string.Empty;

            try
            {
                // The correcting user is taken from the current session, not from the cut.
                var dto = new DtoRectificarCorte
                {
                    CorteId = CorteARectificar.CorteId,
                    EfectivoRectificado = MontoRectificado,
                    Motivo = MotivoRectificacion.Trim(),
                    UsuarioSupervisorId = _sesion.UsuarioId
                };

                var resultado = await _servicioCaja.RectificarArqueoCorteAsync(dto);

                if (resultado.IsExito)
                {
                    // The folio is read before the modal closes, because closing sets
                    // CorteARectificar to null; the same reason makes the code copy the ID next.
                    MostrarNotificacion($"[OK] Corte {CorteARectificar.Folio} corregido correctamente.", false);

                    // 1. Guardar ID del corte que estamos editando
                    string corteIdGuardado = CorteARectificar.CorteId;

                    // 2. Cerrar modal de edición y recargar el historial (para que la tabla muestre los colores de rectificado)
                    CerrarModalRectificarCorte();
                    // Reloading the history makes the grid show the corrected values; the saved ID
                    // is needed afterwards because the target is now null.
                    await CargarHistorialAsync();

                    // 3. Si ADEMÁS estaba abierto el modal de detalle del corte, actualizarlo en vivo para que se vean las nuevas cifras/motivo
                    if (MostrarModalDetalleCorte && CorteDetalle != null && CorteDetalle.CorteId == corteIdGuardado)
                    {
                        // The refreshed row from the reloaded history is used to reopen the detail
                        // view, so it shows the new figures and reason.
                        var corteActualizado = HistorialCortes.FirstOrDefault(c => c.CorteId == corteIdGuardado);
                        if (corteActualizado != null)
                        {
                            await VerDetalleCorteAsync(corteActualizado);
                        }
                    }
                }
                else
                {
                    // On a service failure the modal stays open with the entered values and shows
                    // the service message.
                    ErrorRectificacion = resultado.Mensaje;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are also shown inside the modal rather than as a notification.
                ErrorRectificacion = "Error al corregir el corte: " + ex.Message;
            }
            finally
            {
                // The flag drops after the reload and the detail refresh have finished.
                EstaProcesando = false;
            }
        }
    }
}
