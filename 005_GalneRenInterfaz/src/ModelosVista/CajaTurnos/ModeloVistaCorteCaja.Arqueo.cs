/*
 * Drives the cash-drawer cut screen for partial (X) and final (Z) cuts. It loads a past cut's
 * reconciliation and its cash movements, newest first, and exports those movements to a CSV file
 * on the desktop. It also derives the arqueo modal's titles and visibility flags from
 * `TipoCorteEnCurso`, blind mode and session permissions. The three open commands each check
 * permissions, then reload the shift through `CargarTurnoAsync` before reading `Resumen`. After
 * that they either run a direct cut with the expected cash or reset the shared modal state and
 * show the modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos;

public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Makes two sequential service calls, reconciliation first and movements second, both keyed by
    /// the same cut id, and publishes their results into bound properties.
    /// </summary>
    public async Task CargarKardexCorteDetalleAsync(string corteId)
    {
        // A null or empty id returns before the loading flag is raised, so the previously shown
        // detail stays untouched.
        if (string.IsNullOrEmpty(corteId)) return;
        
        // The flag is cleared in `finally`, so the loading indicator drops even when either
        // service call throws.
        CargandoKardexCorteDetalle = true;
        try
        {
            // 1. Cargar Conciliación Detallada
            var resConc = await _servicioCaja.ObtenerConciliacionTurnoAsync(corteId);
            if (resConc.IsExito && resConc.Datos != null)
            {
                ConciliacionCorteDetalle = resConc.Datos;
            }
            else
            {
                // A failed or empty reconciliation result clears the property, so a previously
                // viewed cut's reconciliation is not left on screen.
                ConciliacionCorteDetalle = null;
            }

            // 2. Cargar Movimientos de Kardex
            var resKardex = await _servicioCaja.ObtenerKardexTurnoAsync(corteId);
            // The collection is cleared only after the movements call returns, and it stays empty
            // when that result is a failure.
            KardexCorteDetalle.Clear();

            if (resKardex.IsExito && resKardex.Datos != null)
            {
                // Sorted descending by timestamp, so a 14:05 movement is listed above a 09:30 one.
                var ordenados = resKardex.Datos.OrderByDescending(k => k.FechaHora);
                foreach (var item in ordenados)
                {
                    KardexCorteDetalle.Add(item);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are reported as a notification instead of propagating, and whatever was
            // assigned before the failure remains visible.
            MostrarNotificacion($"Error al cargar movimientos del corte anterior: {ex.Message}", true);
        }
        finally
        {
            CargandoKardexCorteDetalle = false;
        }
    }

    /// <summary>
    /// The toolkit generates a bindable async command for this method, with the "Async" suffix
    /// dropped from the command name.
    /// </summary>
    [RelayCommand]
    public async Task ExportarKardexCorteDetalleExcelAsync()
    {
        // The empty-list check runs before the service check, so an empty cut reports no movements
        // even when the exporter is also missing.
        if (!KardexCorteDetalle.Any())
        {
            MostrarNotificacion("No hay movimientos en el corte para exportar.", esError: true);
            return;
        }

        if (_servicioExportacion == null)
        {
            MostrarNotificacion("Servicio de exportacion no disponible.", esError: true);
            return;
        }

        try
        {
            // Falls back to the literal "Corte" when no cut detail is loaded or its folio is null.
            var folioCorte = CorteDetalle?.Folio ?? "Corte";
            var escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The name is stamped to the second, so exports made in different seconds do not
            // overwrite each other.
            var nombreArchivo = $"Movimientos_{folioCorte}_GalneRen_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            var ruta = Path.Combine(escritorio, nombreArchivo);

            // Each key is a column header and each value pulls that cell from a movement. The date
            // is formatted day-first here, while `Monto` and `SaldoCajon` are handed over as raw
            // values.
            var columnas = new Dictionary<string, Func<DtoMovimientoKardexCaja, object>>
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

            // A failed result surfaces the exporter's own message; exceptions thrown during the
            // export are caught below.
            var resultado = await _servicioExportacion.ExportarAExcelCsvAsync(KardexCorteDetalle, ruta, columnas);
            if (resultado.IsExito)
            {
                // Only the file name is shown, not the full desktop path.
                MostrarNotificacion($"[OK] Movimientos del corte exportados a tu Escritorio:\n{Path.GetFileName(ruta)}", esError: false);
            }
            else
            {
                MostrarNotificacion(resultado.Mensaje, esError: true);
            }
        }
        catch (Exception ex)
        {
            MostrarNotificacion($"Error al exportar movimientos: {ex.Message}", esError: true);
        }
    }

    /// <summary>
    /// `TipoCorteEnCurso` holds "X" or "Z" once a modal is opened. Any other value, such as the
    /// initial one, makes both flags false, so title, subtitle and icon fall to the partial-cut
    /// texts.
    /// </summary>
    public bool EsCorteZ => TipoCorteEnCurso == "Z";

    public bool EsCorteX => TipoCorteEnCurso == "X";

    /// <summary>
    /// A null `Resumen` yields false, so the previous-cut block only appears for a non-blind X cut
    /// whose summary reports an earlier cut.
    /// </summary>
    public bool MostrarInfoCortePrevio => EsCorteX && !EsCorteCiegas && (Resumen?.TieneCortePrevio ?? false);

    public string TituloModalArqueo => EsCorteZ ? "Cerrar Turno de Caja" : "Corte Parcial de Caja";

    public string SubtituloModalArqueo => EsCorteZ 
        ? "Conteo final de efectivo y cierre definitivo del turno" 
        : "Revisión de dinero en caja · Tu turno seguirá abierto para continuar vendiendo";

    public string IconoModalArqueo => EsCorteZ ? "LockClosed24" : "Print24";

    public bool NoEsCorteCiegas => !EsCorteCiegas;

    /// <summary>
    /// This flag and the next one are exact complements: in blind mode an admin reveal shows the
    /// figures, and outside blind mode they are always shown.
    /// </summary>
    public bool MostrarCifrasEnDetalle => !EsCorteCiegas || RevelarCifrasDetalleAdmin;

    public bool OcultarCifrasEnDetalle => EsCorteCiegas && !RevelarCifrasDetalleAdmin;

    /// <summary>
    /// An unauthenticated session grants access; otherwise the named permission decides.
    /// </summary>
    public bool PuedeVerHistorialCortes => !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.ver_historial_cortes");

    /// <summary>
    /// Full detail is allowed outside blind mode, for an unauthenticated session, or with the
    /// expected-balance permission.
    /// </summary>
    public bool PuedeVerDetalleCompletoCorte => !EsCorteCiegas || !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.ver_saldo_esperado");

    private async Task EjecutarFiltroHistorialDebouncedAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Con texto de búsqueda se espera un momento para no procesar con cada letra presionada
            if (!string.IsNullOrWhiteSpace(TextoBusqueda))
            {
                // Cancelling the token during this 120 ms wait throws
                // `OperationCanceledException`, which the catch below absorbs.
                await Task.Delay(120, cancellationToken);
            }

            // This also covers a token cancelled before the call when the search text is blank,
            // since no delay ran in that case.
            if (cancellationToken.IsCancellationRequested)
                return;

            // `AplicarFiltrosHistorial` runs on a thread-pool thread, and `Task.Run` does not
            // start it if the token is already cancelled.
            await Task.Run(() =>
            {
                // hilo secundario para no congelar la interfaz mientras filtramos los registros en memoria
                AplicarFiltrosHistorial();
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // El usuario siguió escribiendo; se ignora la tarea de filtro anterior.
        }
    }

    public bool TieneCortesEnHistorial => HistorialCortes.Count > 0;

    public bool NoTieneCortesEnHistorial => HistorialCortes.Count == 0;

    /// <summary>
    /// Delegates to the X flow, so both commands share identical checks and state setup.
    /// </summary>
    [RelayCommand]
    private async Task AbrirModalArqueoAsync() => await AbrirModalArqueoXAsync();

    [RelayCommand]
    private async Task AbrirModalArqueoXAsync()
    {
        // Validar permiso de Corte X (Parcial)
        if (!PuedeRealizarCorteX)
        {
            MostrarNotificacion("[AVISO] No cuentas con permiso para realizar el Corte Parcial (Corte X).", esError: true);
            return;
        }

        // The shift is reloaded first so the `Resumen` and open-shift checks below see fresh data.
        await CargarTurnoAsync();
        
        if (Resumen == null || !HayTurnoAbierto)
        {
            MostrarNotificacion("No hay un turno abierto para realizar el corte parcial.", esError: true);
            return;
        }

        // Avisar sobre ventas en espera (sin bloquear)
        if (_repositorioVentaEnEspera != null)
        {
            // Pending sales are only announced here and never block an X cut. In blind mode the
            // message omits their total, and a failed lookup is silently ignored.
            try
            {
                var enEspera = await _repositorioVentaEnEspera.ObtenerTodasAsync();
                var listaEspera = enEspera.ToList();
                if (listaEspera.Count > 0)
                {
                    var mensajeEspera = !EsCorteCiegas
                        ? $"[INFO] Corte Parcial: Hay {listaEspera.Count} venta(s) en espera ({listaEspera.Sum(e => e.Total):C2}) que no afectan las ventas cobradas."
                        : $"[INFO] Corte Parcial: Hay {listaEspera.Count} venta(s) en espera que no afectan el arqueo.";
                    MostrarNotificacion(mensajeEspera, esError: false);
                }
            }
            catch { /* No bloquear si falla la consulta */ }
        }

        // Corte directo sin modal cuando está configurado
        if (PuedeCorteDirecto)
        {
            // A direct cut skips the modal entirely, and the modal state below is not reset.
            await EjecutarCorteXDirectoAsync();
            return;
        }

        // Resets observations, PIN fields and counts so each opening starts blank. The same
        // `MostrarModalArqueoX` flag serves X and Z; only `TipoCorteEnCurso` tells them apart.
        TipoCorteEnCurso = "X";
        Observaciones = string.Empty;
        PinConfirmacionZ = string.Empty;
        ErrorPinZ = string.Empty;
        EsModoConteoRapido = true;
        LimpiarConteo();
        MostrarModalArqueoX = true;
    }

    [RelayCommand]
    private async Task AbrirConfirmacionCorteZAsync()
    {
        // Validar permiso de cerrar turno
        if (!PuedeCerrarTurno)
        {
            MostrarNotificacion("[AVISO] No cuentas con permiso para cerrar el turno ni realizar el Corte Z.", esError: true);
            return;
        }

        await CargarTurnoAsync();
        
        if (Resumen == null || !HayTurnoAbierto)
        {
            MostrarNotificacion("No hay un turno abierto para realizar el cierre de turno.", esError: true);
            return;
        }

        // PROTECCIÓN: No cerrar turno si hay ventas en espera pendientes
        if (_repositorioVentaEnEspera != null)
        {
            try
            {
                // Unlike the X flow, any pending sale blocks closing the shift. If the lookup
                // itself throws, the error is logged and closing continues.
                var ventasEnEspera = await _repositorioVentaEnEspera.ObtenerTodasAsync();
                var listaEspera = ventasEnEspera.ToList();
                if (listaEspera.Count > 0)
                {
                    var totalEntero = listaEspera.Sum(e => e.Total);
                    MostrarNotificacion(
                        $"[AVISO] No puedes cerrar el turno: Tienes {listaEspera.Count} venta(s) en espera pendientes por un total de {totalEntero:C2}. " +
                        "Debes recuperarlas o cancelarlas en el Punto de Venta antes de cerrar el turno.", 
                        esError: true);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al verificar ventas en espera antes del cierre de turno.");
            }
        }

        // Corte directo sin modal cuando está configurado
        if (PuedeCorteDirecto)
        {
            await EjecutarCorteZDirectoAsync();
            return;
        }

        // Same reset as the X flow, except the cut type is set to "Z".
        TipoCorteEnCurso = "Z";
        Observaciones = string.Empty;
        PinConfirmacionZ = string.Empty;
        ErrorPinZ = string.Empty;
        EsModoConteoRapido = true;
        LimpiarConteo();
        MostrarModalArqueoX = true;
    }

    /// <summary>
    /// Abre el arqueo de caja manual, accesible con permiso de Corte X o de cierre de turno.
    /// </summary>
    [RelayCommand]
    private async Task AbrirArqueoManualAsync()
    {
        // Either permission is enough, unlike the X and Z commands, which each require their own.
        if (!PuedeRealizarCorteX && !PuedeCerrarTurno)
        {
            MostrarNotificacion("[AVISO] No cuentas con permiso para realizar cortes ni arqueos de caja.", esError: true);
            return;
        }

        await CargarTurnoAsync();
        if (Resumen == null || !HayTurnoAbierto)
        {
            MostrarNotificacion("No hay un turno abierto para realizar arqueo de caja.", esError: true);
            return;
        }

        // El arqueo manual se abre en modo de corte parcial (X)
        TipoCorteEnCurso = "X";
        Observaciones = string.Empty;
        PinConfirmacionZ = string.Empty;
        ErrorPinZ = string.Empty;
        EsModoConteoRapido = true;
        LimpiarConteo();
        MostrarModalArqueoX = true;
    }

    /// <summary>
    /// Ejecuta Corte X directamente con el monto esperado, sin modal.
    /// </summary>
    private async Task EjecutarCorteXDirectoAsync()
    {
        if (Resumen == null) return;
        // The expected drawer cash is passed as the declared amount, in place of a physical count.
        var montoEsperado = Resumen.EfectivoEsperadoEnCajon;
        var mensajeConfirmacion = $"¿Deseas registrar el Corte Parcial con el dinero calculado por la caja?\n\n" +
            $"• Dinero en caja: {montoEsperado:C2}\n" +
            $"• Total vendido en el turno: {Resumen.TotalVentas:C2}\n\n" +
            $"El turno seguirá abierto para que sigas cobrando normalmente.";

        // The dialog is not marked destructive because the shift stays open; the Z version below
        // sets it.
        if (!Confirmar("Corte Parcial Rápido", mensajeConfirmacion,
            esDestructivo: false, textoConfirmar: "Hacer Corte e Imprimir", textoCancelar: "Cancelar"))
            return;

        // "parcial" selects the partial path in `ProcesarCorteGenericoAsync`; the Z direct cut
        // passes "final".
        await ProcesarCorteGenericoAsync("parcial", efectivoDeclaradoEspecifico: montoEsperado);
    }

    /// <summary>
    /// Ejecuta Corte Z directamente con el monto esperado, sin modal.
    /// </summary>
    private async Task EjecutarCorteZDirectoAsync()
    {
        if (Resumen == null) return;
        var montoEsperado = Resumen.EfectivoEsperadoEnCajon;
        var mensajeConfirmacion = $"¿Deseas cerrar el turno con el dinero calculado por la caja?\n\n" +
            $"• Dinero en caja: {montoEsperado:C2}\n" +
            $"• Total vendido en el turno: {Resumen.TotalVentas:C2}\n\n" +
            $"Se imprimirá el ticket de cierre y terminará el turno de la caja.";

        if (!Confirmar("Cerrar Turno (Corte Rápido)", mensajeConfirmacion,
            esDestructivo: true, textoConfirmar: "Cerrar Turno e Imprimir", textoCancelar: "Cancelar"))
            return;

        // Only the final cut passes the current session user as the authorizing user.
        await ProcesarCorteGenericoAsync("final", efectivoDeclaradoEspecifico: montoEsperado, autorizadoPorUsuarioId: _sesion.UsuarioId);
    }

    /// <summary>
    /// Cierra los modales de arqueo (X y Z).
    /// </summary>
    [RelayCommand]
    private void CerrarModalArqueo()
    {
        // All three modal flags and the PIN fields are cleared; `TipoCorteEnCurso` keeps its last
        // value.
        MostrarModalArqueo = false;
        MostrarModalArqueoX = false;
        MostrarModalConfirmacionZ = false;
        PinConfirmacionZ = string.Empty;
        ErrorPinZ = string.Empty;
    }

    /// <summary>
    /// Closing the Z confirmation reuses the general close, so it also hides the X and arqueo
    /// modals.
    /// </summary>
    [RelayCommand]
    private void CerrarConfirmacionCorteZ() => CerrarModalArqueo();

    /// <summary>
    /// Procesa el corte X desde el modal de arqueo.
    /// </summary>
    [RelayCommand]
    private async Task RealizarCorteXAsync()
    {
        // Permission is checked again at submission, since the modal may have been open while
        // permissions or the shift changed.
        if (!PuedeRealizarCorteX)
        {
            MostrarNotificacion("[AVISO] No cuentas con permiso para realizar el Corte Parcial (Corte X).", esError: true);
            return;
        }

        if (Resumen == null)
        {
            MostrarNotificacion("No hay turno activo para realizar el corte parcial.", esError: true);
            return;
        }

        // Blind mode leaves the calculated sales out of the confirmation and shows only the
        // declared cash.
        var mensajeConfirmacion = EsCorteCiegas 
            ? $"¿Deseas registrar este corte parcial en el sistema?\n\n" +
              $"• Efectivo declarado: {EfectivoContado:C2}\n\n" +
              $"Nota: El turno permanecerá abierto y podrás continuar cobrando normalmente."
            : $"¿Deseas registrar este corte parcial en el sistema?\n\n" +
              $"• Efectivo contado: {EfectivoContado:C2}\n" +
              $"• Ventas calculadas: {Resumen.TotalVentas:C2}\n\n" +
              $"Nota: El turno permanecerá abierto y podrás continuar cobrando normalmente.";

        if (!Confirmar("Registrar Corte Parcial", mensajeConfirmacion,
            esDestructivo: false, textoConfirmar: "Registrar Corte Parcial", textoCancelar: "Cancelar"))
            return;

        // No explicit declared amount is passed here, unlike the direct cuts above.
        await ProcesarCorteGenericoAsync("parcial");
    }

    /// <summary>
    /// The toolkit generates a public `Observaciones` property with change notification; the open
    /// commands reset it to empty.
    /// </summary>
    [ObservableProperty]
    private string _observaciones = string.Empty;

    [ObservableProperty]
    private bool _esError;

    /// <summary>
    /// Each of `_cant1000` through `_cant050` becomes a public int property (`Cant1000` …
    /// `Cant050`) with change notification, and each starts at zero.
    /// </summary>
    [ObservableProperty]
    private int _cant1000;

    [ObservableProperty]
    private int _cant500;

    [ObservableProperty]
    private int _cant200;

    [ObservableProperty]
    private int _cant100;

    [ObservableProperty]
    private int _cant50;

    [ObservableProperty]
    private int _cant20;

    [ObservableProperty]
    private int _cant10;

    [ObservableProperty]
    private int _cant5;

    [ObservableProperty]
    private int _cant2;

    [ObservableProperty]
    private int _cant1;

    /// <summary>
    /// `_cant050` is named with the same pattern as the other counts and is generated the same way
    /// as `Cant050`.
    /// </summary>
    [ObservableProperty]
    private int _cant050;
}
