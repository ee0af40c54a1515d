/*
 * Handles manual stock adjustments and the inventory audit log for the inventory screen.
 * ConfirmarAjusteAsync checks the dialog input in a fixed order, converts package counts to base
 * units, maps the mode and chosen reason to a movement type and checks session permissions. It
 * then asks for confirmation, sends a DtoAjusteStock to the inventory service, optionally prints a
 * receipt and refreshes the affected row. The audit side loads up to 1000 movements for a date
 * range into _todosLosMovimientosAuditoria and computes shrinkage totals from that full set.
 * Searching and CSV export both work on MovimientosAuditoria, a text-filtered copy of that set,
 * and tab switching loads each tab only when its flags call for it.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Inventario;

/// <summary>
/// ViewModel de la pantalla de Administración de Inventario.
/// SRP — gestiona la pestaña de stock actual, búsqueda/filtrado y el diálogo de ajuste manual.
/// </summary>
public partial class ModeloVistaInventario : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Ejecuta el ajuste de inventario contra el servicio y recarga la tabla.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmarAjusteAsync()
    {
        // Each validation failure below writes AjusteError and then raises TieneAjusteError by
        // hand, so the dialog's error indicator refreshes. The checks stop at the first failure,
        // so only one message shows at a time.
        if (ProductoSeleccionado is null)
        {
            AjusteError = "Selecciona un producto de inventario para registrar el ajuste.";
            OnPropertyChanged(nameof(TieneAjusteError));
            return;
        }

        // Parsear la cantidad base ingresada por caja (o unitaria)
        if (!decimal.TryParse(AjusteCantidadTexto?.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var cantidadBase) || cantidadBase < decimal.Zero)
        {
            // Commas become dots before parsing with the invariant culture, so "2,5" and "2.5"
            // both give 2.5. Negative values are rejected here, but zero passes this check.
            AjusteError = "Ingresa una cantidad numérica válida mayor o igual a cero (ej. 1, 5, 2.5).";
            OnPropertyChanged(nameof(TieneAjusteError));
            return;
        }

        // Zero is accepted only in "conteo" mode, where a physical count of nothing is a valid
        // result. Entry and exit modes need a strictly positive quantity.
        if (AjusteModo != "conteo" && cantidadBase <= decimal.Zero)
        {
            AjusteError = "La cantidad a ingresar o retirar debe ser mayor a cero.";
            OnPropertyChanged(nameof(TieneAjusteError));
            return;
        }

        // When the adjustment is entered in packages and the package size is positive, the typed
        // amount is multiplied by that size. For example, 2.5 boxes of 12 gives 30 base units.
        // Otherwise the divisor is 1 and the amount is used as typed.
        decimal divisor = AjusteTieneEmpaque && AjustePorEmpaque && AjusteCantidadPorEmpaque > decimal.Zero 
            ? AjusteCantidadPorEmpaque 
            : decimal.One;

        // From here on, cantidadRealBase (base units) drives validation, the DTO and the receipt,
        // while cantidadBase is kept only to show the package count in texts.
        decimal cantidadRealBase = cantidadBase * divisor;
        AjusteCantidad = cantidadRealBase; // persistir en propiedad matemática

        // The mode is matched against the description of SentidoMovimientoInventario.Salida,
        // ignoring case, rather than against a fixed literal.
        string esSalida = SentidoMovimientoInventario.Salida.ObtenerDescripcion();

        // Validación preventiva matemática de stock disponible en UI antes de invocar SQL
        if (string.Equals(AjusteModo, esSalida, StringComparison.OrdinalIgnoreCase))
        {
            // This check runs before any service call and blocks exits when the current stock is
            // zero or negative.
            if (AjusteCantidadActual <= decimal.Zero)
            {
                AjusteError = "No es posible registrar una merma o salida porque el producto no tiene existencias registradas (Stock actual: 0.00).";
                OnPropertyChanged(nameof(TieneAjusteError));
                return;
            }

            // This stops an exit from taking more than the current stock. For example, 30 units
            // against a stock of 25 is refused, while exactly 25 is allowed.
            if (cantidadRealBase > AjusteCantidadActual)
            {
                AjusteError = $"La cantidad a descontar ({cantidadRealBase:N2} {AjusteUnidadMedida}) supera las existencias registradas ({AjusteCantidadActual:N2} {AjusteUnidadMedida}). No se puede mermar más de lo existente.";
                OnPropertyChanged(nameof(TieneAjusteError));
                return;
            }
        }

        // Validar catálogo de motivos obligatorio
        if (MotivoSeleccionado is null)
        {
            AjusteError = "Selecciona una causa o motivo del catálogo antes de guardar.";
            OnPropertyChanged(nameof(TieneAjusteError));
            return;
        }

        // The reason check comes after the quantity checks, so a bad quantity is reported first
        // even when no reason is selected.
        var motivoNombre = MotivoSeleccionado.Nombre;

        // Fusionar la nota final con el nombre del motivo para historial único
        var notaFinal = string.IsNullOrWhiteSpace(AjusteDetalleOpcional)
            ? motivoNombre
            : $"{motivoNombre} | {AjusteDetalleOpcional.Trim()}";

        // For package adjustments the stored note also records the package breakdown and the sign.
        // For example, with a 12-unit box it reads "Motivo | -2.5 Caja(s) de 12 kg (-30.00 kg)",
        // so the history keeps how the amount was entered.
        if (AjusteTieneEmpaque && AjustePorEmpaque)
        {
            var signo = string.Equals(AjusteModo, SentidoMovimientoInventario.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ? "-" : "+";
            notaFinal += $" | {signo}{cantidadBase:0.###} {AjusteEmpaqueNombre}(s) de {AjusteCantidadPorEmpaque:0.###} {AjusteUnidadMedida} ({signo}{cantidadRealBase:N2} {AjusteUnidadMedida})";
        }

        // Determinar tipo de movimiento formal a partir del motivo seleccionado o modo
        string? tipoFormal = MotivoSeleccionado?.TipoFormal?.Trim().ToLowerInvariant();
        // The movement type depends both on the dialog mode and on the reason's TipoFormal, which
        // is trimmed and lower-cased first. A null reason type simply fails both comparisons.
        TipoMovimientoInventario tipoMovimiento;

        if (string.Equals(AjusteModo, SentidoMovimientoInventario.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
        {
            // An outgoing adjustment becomes Salida only when the reason's formal type
            // matches that description, ignoring case and surrounding spaces. Any other or missing
            // type falls back to Merma.
            tipoMovimiento = string.Equals(tipoFormal, TipoMovimientoInventario.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
                ? TipoMovimientoInventario.Salida
                : TipoMovimientoInventario.Merma;
        }
        else
        {
            // Incoming adjustments default to Entrada unless the reason explicitly maps to
            // Ajuste.
            tipoMovimiento = string.Equals(tipoFormal, TipoMovimientoInventario.Ajuste.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
                ? TipoMovimientoInventario.Ajuste
                : TipoMovimientoInventario.Entrada;
        }

        // ============================================================
        // SEGURIDAD: Validación de permisos RBAC del motivo/acción
        // Mermas: inventario.mermas o inventario.ajuste_stock; resto: inventario.ajuste_stock
        // ============================================================
        if (_appSesion is not null)
        {
            // Both permissions are read up front, although only Merma movements use the second
            // one.
            bool tienePermisoAjuste = _appSesion.TienePermiso("inventario.ajuste_stock");
            bool tienePermisoMerma = _appSesion.TienePermiso("inventario.mermas");
            
            // Only Merma can be authorized by the mermas permission alone. Salida
            // and all entry types still require inventario.ajuste_stock. When there is no session
            // object, this whole check is skipped.
            bool esMerma = tipoMovimiento == TipoMovimientoInventario.Merma;

            // For example, a user who holds only inventario.mermas can record a Merma but is
            // refused for a Salida, an Entrada or an Ajuste.
            bool accesoAutorizado = esMerma 
                ? (tienePermisoMerma || tienePermisoAjuste)
                : tienePermisoAjuste;

            if (!accesoAutorizado)
            {
                AjusteError = "No cuentas con los permisos necesarios para realizar ajustes de existencias o mermas.";
                OnPropertyChanged(nameof(TieneAjusteError));
                MostrarError("Acceso denegado: Se requiere permiso de Ajustes de Stock o Mermas para continuar.");
                return;
            }
        }

        // The confirmation text is built from the dialog mode, not from the movement type, so
        // Salida and Merma share one wording.
        var esSalidaOperacion = string.Equals(AjusteModo, SentidoMovimientoInventario.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);
        var accionResumen = esSalidaOperacion ? "descontar / registrar merma de" : "ingresar / sumar al stock";
        
        // The quantity text shows the package count next to the base-unit total when packages were
        // used. Otherwise it shows the base units alone.
        var cantidadTexto = AjusteTieneEmpaque && AjustePorEmpaque 
            ? $"{cantidadBase:0.###} {AjusteEmpaqueNombre}(s) ({cantidadRealBase:N2} {AjusteUnidadMedida})"
            : $"{cantidadRealBase:N2} {AjusteUnidadMedida}";

        // AjusteMovimientoTexto and AjusteStockFinalEstimado are read as they are; this method
        // does not recompute them.
        var sbConfirmacion = new StringBuilder();
        sbConfirmacion.AppendLine($"¿Confirmas que deseas {accionResumen} {cantidadTexto} del producto \"{ProductoSeleccionado.Nombre}\"?\n");
        sbConfirmacion.AppendLine($"• Stock previo: {AjusteCantidadActual:N2} {AjusteUnidadMedida}");
        sbConfirmacion.AppendLine($"• Movimiento: {AjusteMovimientoTexto}");
        sbConfirmacion.AppendLine($"• Stock resultante: {AjusteStockFinalEstimado:N2} {AjusteUnidadMedida}");
        sbConfirmacion.AppendLine($"• Motivo: {motivoNombre}");

        // Cost impact is shown only for exits of products with a positive cost price. For example,
        // 3 units at 12.50 give 37.50, rounded to two decimals and shown in currency format.
        if (esSalidaOperacion && ProductoSeleccionado.PrecioCosto > decimal.Zero)
        {
            var impactoMerma = Math.Round(cantidadRealBase * ProductoSeleccionado.PrecioCosto, 2);
            sbConfirmacion.AppendLine($"• Impacto financiero estimado: {impactoMerma:C2}");
        }

        // Alertas inteligentes proactivas preventivas de stock y recetas compuestas
        if (esSalidaOperacion)
        {
            // The two stock warnings exclude each other: the sold-out warning takes priority, and
            // the low-stock warning applies only when a positive minimum is set.
            if (AjusteStockFinalEstimado <= decimal.Zero)
            {
                sbConfirmacion.AppendLine($"\n[AVISO CRITICO: El producto quedará completamente AGOTADO (Stock: 0.00). Si tiene política de control de existencias, no podrá venderse en el mostrador hasta que ingrese nuevo stock.]");
            }
            else if (ProductoSeleccionado.CantidadMin > decimal.Zero && AjusteStockFinalEstimado <= ProductoSeleccionado.CantidadMin)
            {
                sbConfirmacion.AppendLine($"\n[AVISO DE STOCK BAJO: El inventario resultante ({AjusteStockFinalEstimado:N2} {AjusteUnidadMedida}) quedará igual o por debajo del mínimo recomendado ({ProductoSeleccionado.CantidadMin:N2} {AjusteUnidadMedida}). Se recomienda programar un pedido a proveedor.]");
            }

            // The recipe lookup is optional and best-effort. If the service is absent or the call
            // throws, the confirmation is shown without this section.
            if (_servicioProductoCompuesto is not null)
            {
                try
                {
                    var dependencias = await _servicioProductoCompuesto.ObtenerUsoDeProductoEnRecetasYGruposAsync(ProductoSeleccionado.ProductoId);
                    if (dependencias.IsExito && dependencias.Datos != null && dependencias.Datos.Count > 0)
                    {
                        // At most three recipe names are listed. For example, 5 dependencies show
                        // three names followed by "y 2 platillo(s) más".
                        var listaRecetas = string.Join(", ", dependencias.Datos.Take(3));
                        if (dependencias.Datos.Count > 3) listaRecetas += $" y {dependencias.Datos.Count - 3} platillo(s) más";
                        sbConfirmacion.AppendLine($"\n[IMPACTO EN RECETAS: Este producto se utiliza como ingrediente en: {listaRecetas}. Si el stock es insuficiente, se afectará la preparación de estos platillos en mostrador.]");
                    }
                }
                catch { /* No bloquea la operación si el servicio compuesto falla. */ }
            }
        }

        // Exits are marked as destructive in the dialog. Cancelling returns before EstaCargando is
        // set, so nothing is sent and no loading state changes.
        if (!Confirmar("Confirmar Ajuste de Stock", sbConfirmacion.ToString().TrimEnd(),
                esDestructivo: esSalidaOperacion, textoConfirmar: "Sí, Aplicar Ajuste", textoCancelar: "Cancelar"))
        {
            return;
        }

        EstaCargando = true;
        try
        {
            // SucursalId may be null when no branch is selected. Cantidad is always the positive
            // base-unit amount, and the direction travels in Tipo.
            var dto = new DtoAjusteStock
            {
                ProductoId = ProductoSeleccionado.ProductoId,
                SucursalId = SucursalSeleccionada?.SucursalId,
                Tipo = tipoMovimiento,
                Cantidad = cantidadRealBase,
                EsConteoFisico = AjusteEsConteoFisico,
                Nota = notaFinal
            };

            // Any exception from here to the end of the success path lands in the catch below and
            // is shown as AjusteError inside the dialog.
            var res = await _servicioInventario.RegistrarAjusteAsync(dto);

            // On success the dialog and the create-reason panel close and the error is cleared
            // before printing or reloading, so later dialogs appear over the main screen.
            if (res.IsExito)
            {
                MostrarModalAjuste = false;
                MostrarCrearMotivo = false;
                AjusteError = string.Empty;
                OnPropertyChanged(nameof(TieneAjusteError));

                // Impresión de comprobante de movimiento de inventario
                bool imprimir = false;
                // In Automatico mode the receipt prints without asking, in Preguntar mode the user
                // is asked, and in any other mode nothing is printed.
                if (_modoImpresionInventario == ModoImpresionInventario.Automatico)
                {
                    imprimir = true;
                }
                else if (_modoImpresionInventario == ModoImpresionInventario.Preguntar)
                {
                    imprimir = Confirmar("Comprobante de Movimiento",
                        $"Ajuste de inventario registrado correctamente.\n\n" +
                        $"• Producto: {ProductoSeleccionado.Nombre}\n" +
                        $"• Movimiento: {AjusteMovimientoTexto}\n" +
                        $"• Stock resultante: {AjusteStockFinalEstimado:N2} {AjusteUnidadMedida}\n\n" +
                        $"¿Deseas imprimir el comprobante oficial de este movimiento para firmas y archivo?",
                        esDestructivo: false, textoConfirmar: "Imprimir Comprobante", textoCancelar: "Omitir");
                }

                if (imprimir && _servicioImpresion is not null)
                {
                    // The folio comes from the service result's Datos. When that is empty, a fixed
                    // fallback folio is printed instead.
                    var folioMovimiento = !string.IsNullOrWhiteSpace(res.Datos) ? res.Datos : "MOV-S01-000001";
                    var dtoTicketMov = new DtoTicketMovimientoInventario
                    {
                        Folio          = folioMovimiento,
                        Fecha          = DateTime.UtcNow,
                        TipoMovimiento = tipoMovimiento,
                        ProductoNombre = ProductoSeleccionado.Nombre,
                        CodigoBarras   = AjusteCodigoBarras,
                        Sku            = AjusteSku,
                        UnidadMedida   = AjusteUnidadMedida,
                        CantidadAfectada = (string.Equals(AjusteModo, SentidoMovimientoInventario.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ? -1 : 1) * cantidadRealBase,
                        CantidadAntes  = AjusteCantidadActual,
                        CantidadDespues = AjusteStockFinalEstimado,
                        Motivo         = motivoNombre,
                        NotaAdicional  = AjusteDetalleOpcional,
                        OperadorNombre = _appSesion?.UsuarioNombre ?? "Operador",
                        CajaNombre     = _appSesion?.CajaNombre ?? "Caja 01",
                        SucursalNombre = _appSesion?.SucursalNombre ?? "Sucursal Principal",
                        NegocioNombre  = _appSesion?.NegocioNombre ?? "GalneRen"
                    };

                    // Printing runs as a fire-and-forget task, so it never delays the row refresh.
                    // Its failures are only logged and never reach the user.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The business and main-branch records are fetched once and kept in
                            // fields for later prints. When the repository is missing, they stay
                            // null.
                            _negocioCache ??= _repositorioNegocio is not null ? await _repositorioNegocio.ObtenerNegocioAsync() : null;
                            _sucursalCache ??= _repositorioNegocio is not null ? await _repositorioNegocio.ObtenerSucursalPrincipalAsync() : null;
                            
                            // If no record was fetched, a minimal object holding only the session
                            // name (or its default) is printed instead.
                            var negocioImp = _negocioCache ?? new() { Nombre = dtoTicketMov.NegocioNombre };
                            var sucursalImp = _sucursalCache ?? new() { Nombre = dtoTicketMov.SucursalNombre };
                            
                            await _servicioImpresion.ImprimirTicketMovimientoInventarioAsync(dtoTicketMov, negocioImp, sucursalImp, null);
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning(ex, "No se pudo imprimir el comprobante oficial de movimiento de inventario");
                        }
                    });
                }

                // Recargar SOLO la fila del producto afectado (no el catálogo completo)
                if (ProductoSeleccionado is not null && !string.IsNullOrWhiteSpace(ProductoSeleccionado.ProductoId))
                {
                    // Only the adjusted product's row is refreshed when a product id is known. The
                    // full reload is the fallback for a missing id.
                    await ActualizarProductoAfectadoAsync(ProductoSeleccionado.ProductoId);
                }
                else
                {
                    await CargarDatosAsync();
                }
                MostrarExito(string.IsNullOrWhiteSpace(res.Mensaje)
                    ? "Ajuste de inventario guardado correctamente."
                    : res.Mensaje);
            }
            else
            {
                // A failed service result keeps the dialog open and shows the service's message as
                // the error.
                AjusteError = res.Mensaje;
                OnPropertyChanged(nameof(TieneAjusteError));
            }
        }
        catch (Exception ex)
        {
            // EstaCargando is reset in finally, so the loading state ends even when the service
            // call or the refresh throws.
            AjusteError = ex.Message;
            OnPropertyChanged(nameof(TieneAjusteError));
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Falls back to a fixed label when no branch is selected.
    /// </summary>
    public string SucursalActivaNombre => SucursalSeleccionada?.Nombre ?? "Almacén Principal";

    /// <summary>
    /// Is true only when more than one warehouse branch is loaded.
    /// </summary>
    public bool TieneMultiplesAlmacenes => SucursalesAlmacen.Count > 1;

    /// <summary>
    /// Matches "personalizado" without regard to case, the same way the period switches below do.
    /// </summary>
    public bool EsPeriodoPersonalizado => string.Equals(FiltroAuditoriaRangoFecha, "personalizado", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Establece la fecha de filtrado preconfigurada según el período rápido seleccionado.
    /// </summary>
    [RelayCommand]
    public async Task CambiarPeriodoAuditoriaAsync(string? periodo)
    {
        // The period key is stored first, because CargarAuditoriaAsync reads
        // FiltroAuditoriaRangoFecha to decide its range.
        FiltroAuditoriaRangoFecha = periodo;

        var ahora = DateTime.Now;
        // Each preset fills the visible date pickers. For example, "semana" covers seven calendar
        // days, today plus the six before it. An unknown or null period leaves the current dates
        // untouched.
        switch (periodo?.ToLowerInvariant())
        {
            case "hoy":
                FechaInicioAuditoria = DateTime.Today;
                FechaFinAuditoria = DateTime.Today;
                break;
            case "ayer":
                FechaInicioAuditoria = DateTime.Today.AddDays(-1);
                FechaFinAuditoria = DateTime.Today.AddDays(-1);
                break;
            case "semana":
                FechaInicioAuditoria = DateTime.Today.AddDays(-6);
                FechaFinAuditoria = DateTime.Today;
                break;
            case "mes":
                FechaInicioAuditoria = new DateTime(ahora.Year, ahora.Month, 1);
                FechaFinAuditoria = DateTime.Today;
                break;
            case "todos":
            case "todo":
                FechaInicioAuditoria = new DateTime(2020, 1, 1);
                FechaFinAuditoria = DateTime.Today;
                break;
        }

        // The audit is reloaded after every period change, including unknown keys.
        await CargarAuditoriaAsync();
    }

    /// <summary>
    /// Aplica debounce (120 ms) sobre el texto de búsqueda ingresado en auditoría para no bloquear la interfaz
    /// mientras el operador escribe, y filtra la lista analíticamente.
    /// </summary>
    private async Task EjecutarFiltroAuditoriaDebouncedAsync(CancellationToken cancellationToken)
    {
        // The token comes from the caller; a newer keystroke cancels it, and the cancellation ends
        // here quietly.
        try
        {
            // The delay applies only while there is text. Clearing the box restores the full list
            // at once.
            if (!string.IsNullOrWhiteSpace(FiltroAuditoriaTexto))
            {
                await Task.Delay(120, cancellationToken);
            }

            // Cancellation is checked after the delay and again after filtering, so a stale result
            // never replaces a newer one.
            if (cancellationToken.IsCancellationRequested)
                return;

            // Ejecutar filtrado analítico pesado en un hilo secundario para proteger el layout principal de WPF
            var filtradosBg = await Task.Run(() => FiltrarAuditoriaEnMemoria(_todosLosMovimientosAuditoria, FiltroAuditoriaTexto), cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return;

            // The collection is replaced after the await, and the total count is updated from the
            // filtered list, not the cached one.
            MovimientosAuditoria.ReemplazarTodo(filtradosBg);
            AuditoriaTotalMovimientos = MovimientosAuditoria.Count;
        }
        catch (OperationCanceledException)
        {
            // Cancelación limpia del debounce analítico
        }
    }

    /// <summary>
    /// Aplica filtrado analítico multi-token en memoria sobre el caché de bitácora de auditoría (SOLID SRP / DRY).
    /// </summary>
    private static List<DtoMovimientoInventarioGlobal> FiltrarAuditoriaEnMemoria(
        List<DtoMovimientoInventarioGlobal> fuente, string textoBusqueda)
    {
        // Both early returns give a new list, so callers may keep the result without sharing the
        // cached source.
        if (fuente.Count == 0)
        {
            return new List<DtoMovimientoInventarioGlobal>();
        }

        if (string.IsNullOrWhiteSpace(textoBusqueda))
        {
            return fuente.ToList();
        }

        // The search is split on spaces. A movement matches only if every token is found in at
        // least one of the listed fields, ignoring case. For example, "coca 600" keeps a row whose
        // name contains "coca" and whose SKU contains "600".
        var tokens = textoBusqueda.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fuente.Where(m =>
        {
            foreach (var token in tokens)
            {
                // Null fields simply do not match, so a token found only in a null field rejects
                // the row.
                var coincide = 
                    (m.ProductoNombre != null && m.ProductoNombre.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.Sku != null && m.Sku.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.CodigoBarras != null && m.CodigoBarras.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.CategoriaNombre != null && m.CategoriaNombre.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.ProveedorNombre != null && m.ProveedorNombre.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.UsuarioNombre != null && m.UsuarioNombre.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.Nota != null && m.Nota.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.ReferenciaId != null && m.ReferenciaId.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                    (m.TipoTexto != null && m.TipoTexto.Contains(token, StringComparison.OrdinalIgnoreCase));

                // The first token that matches no field ends the check for that movement.
                if (!coincide)
                {
                    return false;
                }
            }
            return true;
        }).ToList();
    }

    /// <summary>
    /// Restablece las columnas visibles de la grilla de auditoría a la vista por defecto.
    /// </summary>
    [RelayCommand]
    public void RestablecerColumnasAuditoriaDefault()
    {
        // This is the default layout: supplier, total amount and loss columns hidden, every other
        // column shown.
        MostrarColumnaAuditoriaSku = true;
        MostrarColumnaAuditoriaCodigo = true;
        MostrarColumnaAuditoriaCategoria = true;
        MostrarColumnaAuditoriaProveedor = false;
        MostrarColumnaAuditoriaUnidad = true;
        MostrarColumnaAuditoriaAntes = true;
        MostrarColumnaAuditoriaDespues = true;
        MostrarColumnaAuditoriaCosto = true;
        MostrarColumnaAuditoriaImporteTotal = false;
        MostrarColumnaAuditoriaPerdida = false;
        MostrarColumnaAuditoriaUsuario = true;
        MostrarColumnaAuditoriaReferencia = true;
        MostrarColumnaAuditoriaNota = true;
    }

    /// <summary>
    /// The audit tab is selected by the exact key "auditoria"; any other key, including null,
    /// counts as the stock tab.
    /// </summary>
    [RelayCommand]
    public async Task CambiarPestanaAsync(string? pestana)
    {
        PestanaActiva = pestana;
        if (pestana == "auditoria")
        {
            // Each tab loads only the first time or after its reload flag is set, so switching
            // back and forth does not query again.
            if (!_auditoriaCargada || _requiereRecargaAuditoria)
            {
                await CargarAuditoriaAsync();
            }
        }
        else
        {
            if (!_datosCargados || _requiereRecarga)
            {
                await CargarDatosAsync();
            }
        }
    }

    [RelayCommand]
    public async Task CargarAuditoriaAsync()
    {
        // AuditoriaEstaCargando is separate from EstaCargando, so the audit load does not lock the
        // stock tab.
        AuditoriaEstaCargando = true;
        try
        {
            // Null bounds mean the query is not limited by date.
            DateTime? inicioUtc = null;
            DateTime? finUtc = null;
            var hoy = DateTime.Today;

            // Preset periods are recomputed from today here, not taken from the stored dates, and
            // each is turned into UTC bounds by RangoDiaLocalAUtc.
            switch (FiltroAuditoriaRangoFecha?.ToLowerInvariant())
            {
                case "hoy":
                    var rangoHoy = ManejadorFechasGalneRen.RangoDiaLocalAUtc(hoy, hoy);
                    inicioUtc = rangoHoy.InicioUtc;
                    finUtc = rangoHoy.FinUtc;
                    break;
                case "ayer":
                    var ayer = hoy.AddDays(-1);
                    var rangoAyer = ManejadorFechasGalneRen.RangoDiaLocalAUtc(ayer, ayer);
                    inicioUtc = rangoAyer.InicioUtc;
                    finUtc = rangoAyer.FinUtc;
                    break;
                case "semana":
                    var rangoSemana = ManejadorFechasGalneRen.RangoDiaLocalAUtc(hoy.AddDays(-6), hoy);
                    inicioUtc = rangoSemana.InicioUtc;
                    finUtc = rangoSemana.FinUtc;
                    break;
                case "mes":
                    var rangoMes = ManejadorFechasGalneRen.RangoDiaLocalAUtc(new DateTime(hoy.Year, hoy.Month, 1), hoy);
                    inicioUtc = rangoMes.InicioUtc;
                    finUtc = rangoMes.FinUtc;
                    break;
                case "todo":
                case "todos":
                    inicioUtc = null;
                    finUtc = null;
                    break;
                case "personalizado":
                default:
                    // Custom and unknown periods use the stored dates. A start without an end runs
                    // through today, and with no start the range is unbounded.
                    if (FechaInicioAuditoria.HasValue && FechaFinAuditoria.HasValue)
                    {
                        var r = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicioAuditoria.Value, FechaFinAuditoria.Value);
                        inicioUtc = r.InicioUtc;
                        finUtc = r.FinUtc;
                    }
                    else if (FechaInicioAuditoria.HasValue)
                    {
                        var r = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicioAuditoria.Value, hoy);
                        inicioUtc = r.InicioUtc;
                        finUtc = r.FinUtc;
                    }
                    else
                    {
                        inicioUtc = null;
                        finUtc = null;
                    }
                    break;
            }

            // The text search is sent empty on purpose, because text filtering is done locally on
            // the cached set. The query is capped at 1000 movements.
            var filtro = new DtoFiltroMovimientosInventario
            {
                SucursalId = SucursalSeleccionada?.SucursalId ?? string.Empty,
                FechaInicioUtc = inicioUtc,
                FechaFinUtc = finUtc,
                TipoMovimiento = FiltroAuditoriaTipo,
                TextoBusqueda = string.Empty,
                Limite = 1000
            };

            // On a failed result the method returns without changing the cache or the loaded
            // flags, so the previous list stays in view.
            var resultado = await _servicioInventario.ObtenerMovimientosGlobalesAsync(filtro);
            if (!resultado.IsExito)
            {
                MostrarError("Error al consultar auditoría: " + resultado.Mensaje);
                return;
            }
            // A null Datos becomes an empty list, so the filter and totals below never see null.
            _todosLosMovimientosAuditoria = resultado.Datos?.ToList() ?? new();

            // Recalcular KPIs de mermas basándonos en el dataset evaluado que representa el periodo activo
            decimal totalPiezasMalogradas = 0;
            decimal totalPerdidaFinanciera = 0;
            // The shrinkage totals are summed over the unfiltered set, so typing in the search box
            // does not change them.
            foreach (var m in _todosLosMovimientosAuditoria)
            {
                // Only Merma counts toward the shrinkage totals. Salida movements
                // are not included.
                if (string.Equals(m.Tipo, TipoMovimientoInventario.Merma.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                {
                    totalPiezasMalogradas += m.Cantidad;
                    totalPerdidaFinanciera += m.ImportePerdidaEstimado;
                }
            }

            // The current search text is applied right after loading, so a reload keeps whatever
            // the user has typed.
            var filtradosIni = FiltrarAuditoriaEnMemoria(_todosLosMovimientosAuditoria, FiltroAuditoriaTexto);
            MovimientosAuditoria.ReemplazarTodo(filtradosIni);
            AuditoriaTotalMovimientos = MovimientosAuditoria.Count;
            AuditoriaTotalPiezasMermadas = totalPiezasMalogradas;
            AuditoriaTotalPerdidaEstimada = totalPerdidaFinanciera;
            // Both flags are set only after a successful load, which is what CambiarPestanaAsync
            // checks before loading again.
            _auditoriaCargada = true;
            _requiereRecargaAuditoria = false;
        }
        catch (Exception ex)
        {
            MostrarError("Error al consultar auditoría: " + ex.Message);
        }
        finally
        {
            AuditoriaEstaCargando = false;
        }
    }

    [RelayCommand]
    public void ExportarAuditoriaCsv()
    {
        try
        {
            // The export writes the filtered rows the user currently sees, not the full cached
            // set.
            if (MovimientosAuditoria.Count == 0)
            {
                MostrarError("No hay movimientos de auditoría para exportar.");
                return;
            }

            var builder = new StringBuilder();
            // Columns are separated by semicolons, and the header order must match the field order
            // in the row line below.
            builder.AppendLine("Fecha y Hora;Tipo;Referencia;SKU;Código Barras;Producto;Categoría;Proveedor;Unidad;Movimiento;Antes;Después;Costo Unitario;Importe Total;Costo Merma;Usuario;Nota/Motivo");

            foreach (var m in MovimientosAuditoria)
            {
                var fecha = m.OcurridoEn.ToString("dd/MM/yyyy HH:mm:ss");
                // Semicolons inside text fields become commas so they cannot split a column. The
                // type column prefers TipoTexto over Tipo.
                var tipo = (m.TipoTexto ?? m.Tipo ?? "").Replace(";", ",");
                var referencia = (m.ReferenciaId ?? "").Replace(";", ",");
                var sku = (m.Sku ?? "").Replace(";", ",");
                var codigo = (m.CodigoBarras ?? "").Replace(";", ",");
                var producto = (m.ProductoNombre ?? "").Replace(";", ",");
                var categoria = (m.CategoriaNombre ?? "").Replace(";", ",");
                var proveedor = (m.ProveedorNombre ?? "").Replace(";", ",");
                var unidad = (m.UnidadMedida ?? "").Replace(";", ",");
                var nota = (m.Nota ?? "").Replace(";", ",");

                // Numbers use the current culture's N2 format, so the decimal and thousands
                // separators depend on that culture.
                builder.AppendLine($"{fecha};{tipo};{referencia};{sku};{codigo};{producto};{categoria};{proveedor};{unidad};{m.Cantidad:N2};{m.CantidadAntes:N2};{m.CantidadDespues:N2};{m.CostoUnitario:N2};{m.ImporteTotal:N2};{m.ImportePerdidaEstimado:N2};{m.UsuarioNombre};{nota}");
            }

            // The file goes to the user's Desktop with a timestamped name, so repeated exports do
            // not overwrite each other.
            var carpetaEscritorio = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var rutaDestino = Path.Combine(carpetaEscritorio, $"GalneRen_Auditoria_Inventario_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // Any IO failure here is caught below and reported through MostrarError.
            File.WriteAllText(rutaDestino, builder.ToString(), Encoding.UTF8);

            MostrarExito("Archivo exportado en el Escritorio:\n" + Path.GetFileName(rutaDestino));
        }
        catch (Exception ex)
        {
            MostrarError("Error al exportar CSV: " + ex.Message);
        }
    }
}
