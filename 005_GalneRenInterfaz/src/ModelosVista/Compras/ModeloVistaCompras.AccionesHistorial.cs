/*
 * Implements the actions offered on a purchase in the history detail: cancelling it, receiving a
 * pending order into stock, exporting it as a PDF or CSV, reloading it into the new-purchase form,
 * and correcting either the whole purchase or only its costs. Each action works on
 * CompraDetalleSeleccionada and stops, sometimes with a warning, when it is null. Actions that
 * change data first ask through Confirmar, then call _servicioCompras, report the result with
 * MostrarAviso, and on success close the detail modal and reload the history. Package-based lines
 * show their cost multiplied by the package size for editing, and the tariff check divides it back
 * to a base-unit cost.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Entidades;
using System.IO;
using System.Diagnostics;

namespace GalneRen.Interfaz.ModelosVista.Compras
{
    public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
    {
        [RelayCommand]
        public async Task CancelarCompraAsync()
        {
            if (CompraDetalleSeleccionada is null) return;
            // The selection is copied to a local so the rest of the method, including the code
            // after the await, keeps using the same order even if the selection changes.
            var orden = CompraDetalleSeleccionada;

            // The state is trimmed and compared without regard to case against the description of
            // Borrador. A null state counts as a confirmed purchase, so the user is warned that
            // stock will be reversed.
            bool esPedido = string.Equals(orden.Estado?.Trim(), 
                EstadoOrdenCompra.Borrador.ObtenerDescripcion(), 
                StringComparison.OrdinalIgnoreCase);

            // The title, message, button text and cancellation reason all come from the same
            // esPedido flag, so a draft and a confirmed purchase get consistent wording.
            string titulo = esPedido ? "Cancelar Pedido a Proveedor" : "Cancelar Compra Confirmada";
            string mensaje = esPedido
                ? $"¿Deseas cancelar el pedido con folio '{orden.Folio}' por {orden.TotalFormato}?\n\nEste pedido aún no ha ingresado al inventario, por lo que no afectará tus existencias actuales."
                : $"¿Deseas cancelar la orden de compra con folio '{orden.Folio}' por {orden.TotalFormato}?\n\nLas existencias de todos los productos recibidos serán revertidas automáticamente en el inventario (Kardex).";
            
            string textoAcepta = esPedido ? "Sí, cancelar pedido" : "Sí, cancelar compra";
            if (!Confirmar(titulo, mensaje, true, textoAcepta, "Volver"))
                return;

            try
            {
                string motivo = esPedido ? "Cancelación de pedido a proveedor" : "Cancelación manual desde historial";
                // The reason text is sent with the order id, so a cancelled draft and a manual
                // cancellation from the history are told apart.
                var resultado = await _servicioCompras.CancelarCompraAsync(orden.OrdenId, motivo);
                if (resultado.IsExito)
                {
                    MostrarAviso(resultado.Mensaje ?? "Orden cancelada exitosamente", false);
                    // The modal is closed before the history reload, so the stale detail of the
                    // cancelled order is not left on screen while the list refreshes.
                    CerrarModalDetalle();
                    await CargarHistorialAsync();
                }
                else
                {
                    // A failed result and a thrown exception both end here as an error notice.
                    // Neither one closes the modal or reloads the history.
                    MostrarAviso(resultado.Mensaje ?? "No se pudo cancelar la orden", true);
                }
            }
            catch (Exception ex)
            {
                MostrarAviso($"Error al cancelar: {ex.Message}", true);
            }
        }

        [RelayCommand]
        public async Task RecibirPedidoAsync()
        {
            if (CompraDetalleSeleccionada is null) return;
            var orden = CompraDetalleSeleccionada;

            // TotalPiezas is taken as the total in base units. Packages are counted separately
            // only to make the message clearer.
            decimal totalUnidadesBase = orden.TotalPiezas;
            // Sumar el total de empaques para mostrarlo en el mensaje de confirmación
            decimal totalEmpaques = orden.Partidas.Where(p => p.CantidadEmpaques.HasValue && p.CantidadEmpaques.Value > 0).Sum(p => p.CantidadEmpaques!.Value);
            
            // With the 5 packages above and 120 base units, this reads "120.00 unidades base
            // (incluye 5 empaques)", using the current culture's number format. If no line uses
            // packages, the parenthetical is left out.
            string unidadesFormato = totalEmpaques > 0 
                ? $"{totalUnidadesBase:N2} unidades base (incluye {totalEmpaques:N0} empaques)" 
                : $"{totalUnidadesBase:N2} unidades base";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("¿Confirmas el ingreso de este pedido a tu inventario?");
            sb.AppendLine();
            sb.AppendLine($"• Folio: {orden.Folio}");
            sb.AppendLine($"• Proveedor: {orden.ProveedorNombre}");
            sb.AppendLine($"• Total de productos: {orden.CantidadPartidas}");
            sb.AppendLine($"• Unidades que ingresan: {unidadesFormato}");
            sb.AppendLine();
            
            // Resumen de impuestos fiscales del pedido a traspasar
            if (orden.TieneImpuestos && MostrarDesgloseFiscalCompra)
            {
                sb.AppendLine($"• Subtotal sin impuestos: {orden.TotalBaseFormato}");
                if (orden.TotalIva > 0)
                    sb.AppendLine($"• IVA: {orden.TotalIvaFormato}");
                if (orden.TieneIeps)
                    sb.AppendLine($"• IEPS: {orden.TotalIepsFormato}");
            }
            
            // The grand total is always the last line, whether or not the breakdown was added.
            sb.AppendLine($"• Total a pagar: {orden.TotalFormato}");

            if (!Confirmar("Recibir Mercancía de Pedido", sb.ToString(), false, "Sí, recibir mercancía", "Volver"))
                return;

            try
            {
                // Only the order id is sent. The quantities listed in the confirmation are for
                // display and are not passed to the service.
                var resultado = await _servicioCompras.RecibirPedidoAsync(orden.OrdenId);
                if (resultado.IsExito)
                {
                    MostrarAviso(resultado.Mensaje ?? "Mercancía recibida e ingresada al inventario.", false);
                    CerrarModalDetalle();
                    await CargarHistorialAsync();
                }
                else
                {
                    MostrarAviso(resultado.Mensaje ?? "No se pudo recibir el pedido", true);
                }
            }
            catch (Exception ex)
            {
                MostrarAviso($"Error al recibir pedido: {ex.Message}", true);
            }
        }

        [RelayCommand]
        public async Task ExportarPdfOrdenAsync()
        {
            if (CompraDetalleSeleccionada is null)
            {
                MostrarAviso("Seleccione una orden o pedido para exportar.", true);
                return;
            }

            // EstaProcesando is set before the service call and cleared in the finally block. It
            // is therefore reset on success, on a failed result and on an exception.
            EstaProcesando = true;
            try
            {
                var res = await _servicioCompras.GenerarDocumentoPdfAsync(CompraDetalleSeleccionada.OrdenId);
                // A successful result counts only when it carries a non-empty path in Datos.
                // Otherwise the service message, or the default text, is shown as an error.
                if (res.IsExito && !string.IsNullOrEmpty(res.Datos))
                {
                    string filePath = res.Datos;
                    try
                    {
                        // UseShellExecute = true lets the operating system open the path with the
                        // default application for its file type, instead of running it as a
                        // program.
                        var startInfo = new ProcessStartInfo(filePath) { UseShellExecute = true };
                        Process.Start(startInfo);
                        MostrarAviso("Documento formal para proveedor generado:\n" + Path.GetFileName(filePath), false);
                    }
                    catch (Exception ex)
                    {
                        // A failure to open the file is reported as a normal notice with the full
                        // path, because the document was still generated and the user can open it
                        // by hand.
                        MostrarAviso($"Documento generado en {filePath}, pero no se pudo abrir automáticamente: {ex.Message}", false);
                    }
                }
                else
                {
                    MostrarAviso(res.Mensaje ?? "No se pudo generar el documento PDF de la orden", true);
                }
            }
            catch (Exception ex)
            {
                MostrarAviso($"Error al generar el formato para el proveedor: {ex.Message}", true);
            }
            finally
            {
                EstaProcesando = false;
            }
        }

        [RelayCommand]
        public async Task ExportarPedidoExcelAsync()
        {
            // A null selection and an order with no lines get the same warning, so an empty CSV is
            // never written.
            if (CompraDetalleSeleccionada is null || !CompraDetalleSeleccionada.Partidas.Any())
            {
                MostrarAviso("No hay productos en el pedido para exportar.", true);
                return;
            }

            try
            {
                var orden = CompraDetalleSeleccionada;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Unlike the cancel action, the state is not trimmed here. A draft gives files
                // named Pedido and any other state gives Compra.
                string tipoDocumento = string.Equals(orden.Estado, EstadoOrdenCompra.Borrador.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ? "Pedido" : "Compra";
                // Forward and back slashes are replaced so the folio cannot add folders to the
                // path. "OC/12" becomes "OC-12", and a blank folio becomes "SinFolio".
                string folioSeguro = string.IsNullOrWhiteSpace(orden.Folio) ? "SinFolio" : orden.Folio.Replace("/", "-").Replace("\\", "-");
                // The timestamp in yyyyMMdd_HHmmss form keeps repeated exports of the same folio
                // from overwriting each other, unless two exports happen within the same second.
                string ruta = Path.Combine(desktop, $"{tipoDocumento}_{folioSeguro}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

                // Each entry maps a column header to a selector that the export service applies to
                // every line. The null barcode is turned into an empty string so the cell is
                // blank.
                var columnas = new Dictionary<string, Func<DtoDetalleOrdenCompra, object>>
                {
                    { "Código de Barras", p => p.CodigoBarras ?? "" },
                    { "Producto", p => p.ProductoNombre },
                    { "Cantidad Solicitada", p => p.CantidadFormato },
                    { "Cantidad Almacén", p => p.Cantidad },
                    { "Costo Unitario MXN", p => p.CostoUnitario },
                    { "Subtotal MXN", p => p.Subtotal }
                };

                // The tax columns are added only for orders with taxes. The IEPS column is nested
                // inside that check, so it never appears without the base and IVA columns.
                if (orden.TieneImpuestos)
                {
                    columnas.Add("Base Fiscal MXN", p => p.BaseFiscal);
                    columnas.Add("IVA MXN", p => p.IvaMonto);
                    
                    if (orden.TieneIeps)
                    {
                        columnas.Add("IEPS MXN", p => p.IepsMonto);
                    }
                }
                
                var res = await _servicioExportacion.ExportarAExcelCsvAsync(orden.Partidas, ruta, columnas);
                if (res.IsExito)
                {
                    MostrarAviso("Pedido exportado exitosamente a tu Escritorio:\n" + Path.GetFileName(ruta), false);
                }
                else
                {
                    // On failure the service message is shown as it is, with no default text as a
                    // fallback.
                    MostrarAviso(res.Mensaje, true);
                }
            }
            catch (Exception ex)
            {
                MostrarAviso($"Error al exportar el pedido: {ex.Message}", true);
            }
        }

        [RelayCommand]
        public void CargarEnNuevaCompra()
        {
            if (CompraDetalleSeleccionada is null) return;
            var orden = CompraDetalleSeleccionada;

            // The current new-purchase lines are discarded before loading, so the form holds only
            // the lines of the chosen order.
            Partidas.Clear();
            foreach (var det in orden.Partidas)
            {
                // Recuperar parámetros de empaque desde el detalle histórico
                bool esEmpaque = det.CantidadEmpaques.HasValue && det.CantidadEmpaques.Value > 0 && !string.IsNullOrWhiteSpace(det.EmpaqueCompra);
                // For a package line the quantity is the number of packages. For example, 5 boxes
                // of 24 load as 5, not 120.
                decimal cantidadEmpaquesRecuperada = esEmpaque && det.CantidadEmpaques.HasValue ? det.CantidadEmpaques.Value : det.Cantidad;
                // The stored cost is per base unit, so package lines show it per package. A cost
                // of 12.50 with 24 per package gives 300.00. A cost of 10.333 with 3 per package
                // gives 30.999, which rounds to 31.00.
                decimal costoMostradoEmpaque = esEmpaque && det.CantidadPorEmpaque.HasValue && det.CantidadPorEmpaque.Value > 0
                    ? Math.Round(det.CostoUnitario * det.CantidadPorEmpaque.Value, 2)
                    : det.CostoUnitario;

                // CostoAnterior is set to the same cost as CostoUnitario, so the loaded line
                // starts with no cost change. AplicarNuevoPrecioVenta starts off for every copied
                // line.
                var item = new DtoItemCompra
                {
                    ProductoId = det.ProductoId,
                    ProductoNombre = det.ProductoNombre,
                    CodigoBarras = det.CodigoBarras,
                    UnidadId = det.UnidadId,
                    UnidadBase = det.UnidadBase,
                    EsGranel = det.EsGranel,

                    // Parámetros de empaque recuperados
                    EmpaqueCompra = det.EmpaqueCompra ?? string.Empty,
                    CantidadPorEmpaque = det.CantidadPorEmpaque ?? 1.0m,
                    ComprarPorEmpaque = esEmpaque,
                    Cantidad = cantidadEmpaquesRecuperada,
                    CostoUnitario = costoMostradoEmpaque,
                    CostoAnterior = costoMostradoEmpaque,
                    AplicarNuevoPrecioVenta = false,
                    
                    // Impuestos recuperados
                    ImpuestoCompraPorcentaje = det.ImpuestoCompraPorcentaje,
                    ImpuestoIepsPorcentaje = det.ImpuestoIepsPorcentaje
                };

                // The item is subscribed before it is added, so its changes reach the view model
                // as soon as it appears in Partidas.
                SuscribirItemCompra(item);
                Partidas.Add(item);
            }

            // A missing supplier id leaves the current ProveedorSeleccionado as it is. An id with
            // no match in Proveedores sets it to null.
            if (!string.IsNullOrEmpty(orden.ProveedorId))
            {
                ProveedorSeleccionado = Proveedores.FirstOrDefault(pr => pr.ProveedorId == orden.ProveedorId);
            }

            // A pending order, shown as Borrador, reopens as the same draft with its folio, so
            // saving updates it. Any other state becomes a copy with an empty folio and no draft
            // id.
            bool esBorrador = string.Equals(orden.Estado, EstadoOrdenCompra.Borrador.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);
            if (esBorrador)
            {
                OrdenIdBorradorEnEdicion = orden.OrdenId;
                FolioBorradorEnEdicion = orden.Folio;
                Folio = orden.Folio; // Mantener el mismo folio
                Notas = orden.Notas ?? string.Empty;
            }
            else
            {
                OrdenIdBorradorEnEdicion = null;
                FolioBorradorEnEdicion = null;
                Folio = string.Empty; // Reiniciar folio para que se asigne uno nuevo
                Notas = "Copia de " + orden.Folio;
            }
            // The draft state is announced after both the id and the folio have been set, so
            // bindings read a consistent pair.
            NotificarCambioEstadoBorrador();

            // Partidas was rebuilt outside the usual item edits, so the totals and the empty or
            // non-empty flags are raised here for bindings to read them again.
            OnPropertyChanged(nameof(TotalCompra));
            OnPropertyChanged(nameof(TotalCompraFormato));
            OnPropertyChanged(nameof(SinPartidas));
            OnPropertyChanged(nameof(TienePartidas));

            // The detail modal is closed before switching to the new-purchase tab, so the loaded
            // form is what the user sees next.
            CerrarModalDetalle();
            VerPestanaNuevaCompra();
            MostrarAviso(esBorrador
                ? $"Editando borrador '{orden.Folio}'. Modifica cantidades o productos y haz click en \u0027Ingresar al Inventario\u0027 o \u0027Guardar Borrador\u0027 para actualizarlo."
                : "Productos copiados para una nueva orden de compra.", false);
        }

        [RelayCommand]
        public async Task CorregirCompraAsync()
        {
            // Only completed purchases can be corrected. For any other state, or with nothing
            // selected, the command does nothing and shows no notice.
            if (CompraDetalleSeleccionada is null || !EsCompletada) return;
            var orden = CompraDetalleSeleccionada;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"¿Deseas corregir la compra confirmada '{orden.Folio}' por {orden.TotalFormato}?");
            sb.AppendLine();
            sb.AppendLine("1. La compra actual se cancelará y sus existencias serán revertidas en el inventario (Kardex).");
            sb.AppendLine($"2. Todos sus productos ({orden.CantidadPartidas} artículos), costos y proveedor se cargarán en 'Nueva Compra'.");
            sb.AppendLine("3. Podrás ajustar los costos o cantidades erróneas y volver a ingresarla con un solo clic.");
            sb.AppendLine();
            sb.AppendLine("¿Deseas continuar con la corrección?");

            // The confirmation lists the three steps because the cancellation in step 1 happens
            // right away, before the user has edited anything.
            if (!Confirmar("Corregir Compra Confirmada", sb.ToString(), false, "Sí, cargar para corrección", "Volver"))
                return;

            try
            {
                // 1. Cancelar la compra actual para revertir el inventario
                string motivo = $"Corrección y reingreso de compra (Folio original: {orden.Folio})";
                var resultado = await _servicioCompras.CancelarCompraAsync(orden.OrdenId, motivo);
                // If the cancellation fails, the method returns before Partidas is touched, so the
                // form keeps what it had and no lines are loaded for a purchase that is still
                // active.
                if (!resultado.IsExito)
                {
                    MostrarAviso(resultado.Mensaje ?? "No se pudo anular la compra anterior para corregirla.", true);
                    return;
                }

                // 2. Cargar los productos en la nueva compra
                Partidas.Clear();
                // The lines are rebuilt with the same package and cost rules as in
                // CargarEnNuevaCompra. For example, 5 boxes of 24 at 12.50 per unit load as
                // quantity 5 at 300.00.
                foreach (var det in orden.Partidas)
                {
                    bool esEmpaque = det.CantidadEmpaques.HasValue && det.CantidadEmpaques.Value > 0 && !string.IsNullOrWhiteSpace(det.EmpaqueCompra);
                    decimal cantidadEmpaquesRecuperada = esEmpaque && det.CantidadEmpaques.HasValue ? det.CantidadEmpaques.Value : det.Cantidad;
                    decimal costoMostradoEmpaque = esEmpaque && det.CantidadPorEmpaque.HasValue && det.CantidadPorEmpaque.Value > 0
                        ? Math.Round(det.CostoUnitario * det.CantidadPorEmpaque.Value, 2)
                        : det.CostoUnitario;

                    var item = new DtoItemCompra
                    {
                        ProductoId = det.ProductoId,
                        ProductoNombre = det.ProductoNombre,
                        CodigoBarras = det.CodigoBarras,
                        UnidadId = det.UnidadId,
                        UnidadBase = det.UnidadBase,
                        EsGranel = det.EsGranel,

                        EmpaqueCompra = det.EmpaqueCompra ?? string.Empty,
                        CantidadPorEmpaque = det.CantidadPorEmpaque ?? 1.0m,
                        ComprarPorEmpaque = esEmpaque,
                        Cantidad = cantidadEmpaquesRecuperada,
                        CostoUnitario = costoMostradoEmpaque,
                        CostoAnterior = costoMostradoEmpaque,
                        AplicarNuevoPrecioVenta = false,

                        ImpuestoCompraPorcentaje = det.ImpuestoCompraPorcentaje,
                        ImpuestoIepsPorcentaje = det.ImpuestoIepsPorcentaje
                    };

                    SuscribirItemCompra(item);
                    Partidas.Add(item);
                }

                if (!string.IsNullOrEmpty(orden.ProveedorId))
                {
                    ProveedorSeleccionado = Proveedores.FirstOrDefault(pr => pr.ProveedorId == orden.ProveedorId);
                }

                // The draft id is cleared so the reloaded form is not tied to the cancelled order,
                // while the original folio is carried over.
                OrdenIdBorradorEnEdicion = null;
                FolioBorradorEnEdicion = null;
                Folio = orden.Folio; // Conservar el mismo folio para facilitar la corrección/reingreso
                // A blank note gives "Corrección de F-1". An existing note "urgente" gives
                // "urgente | Corrección de F-1", so the earlier note is kept.
                Notas = string.IsNullOrWhiteSpace(orden.Notas) ? $"Corrección de {orden.Folio}" : $"{orden.Notas} | Corrección de {orden.Folio}";
                NotificarCambioEstadoBorrador();

                OnPropertyChanged(nameof(TotalCompra));
                OnPropertyChanged(nameof(TotalCompraFormato));
                OnPropertyChanged(nameof(SinPartidas));
                OnPropertyChanged(nameof(TienePartidas));
                // Unlike the plain copy, this path also raises the fiscal totals, so the tax
                // figures shown match the reloaded lines.
                NotificarTotalesFiscales();

                CerrarModalDetalle();
                VerPestanaNuevaCompra();
                // The history is reloaded after the tab switch, so the cancelled purchase shows
                // its new state when the user goes back to the list.
                await CargarHistorialAsync();

                MostrarAviso($"Compra {orden.Folio} cancelada y cargada en Nueva Compra. Modifica los costos o cantidades y haz clic en 'Ingresar Mercancía'.", false);
            }
            catch (Exception ex)
            {
                MostrarAviso($"Error al procesar la corrección: {ex.Message}", true);
            }
        }

        [RelayCommand]
        public void AbrirModalCorregirCostos()
        {
            if (CompraDetalleSeleccionada is null) return;
            // Rows left from a previous opening are removed, so the modal lists only the lines of
            // the current order.
            PartidasCorregirCostos.Clear();

            foreach (var det in CompraDetalleSeleccionada.Partidas)
            {
                bool esEmpaque = det.CantidadEmpaques.HasValue && det.CantidadEmpaques.Value > 0 && !string.IsNullOrWhiteSpace(det.EmpaqueCompra);
                // The editable cost is shown per package in the same way as the purchase form. It
                // is converted back to base units only in
                // DetectarTarifasBajoCostoTrasCorreccionAsync.
                decimal costoMostradoEmpaque = esEmpaque && det.CantidadPorEmpaque.HasValue && det.CantidadPorEmpaque.Value > 0
                    ? Math.Round(det.CostoUnitario * det.CantidadPorEmpaque.Value, 2)
                    : det.CostoUnitario;

                // CostoOriginal and SubtotalOriginal keep the starting values next to the editable
                // ones. ActualizarCatalogo starts on for every row, and AlCambiarSubtotal links
                // each row back to the modal total.
                var item = new ItemCorregirCostoEdicion
                {
                    ProductoId = det.ProductoId,
                    ProductoNombre = det.ProductoNombre,
                    CodigoBarras = det.CodigoBarras,
                    EmpaqueCompra = det.EmpaqueCompra,
                    CantidadPorEmpaque = det.CantidadPorEmpaque,
                    CantidadEmpaques = det.CantidadEmpaques,
                    Cantidad = det.Cantidad,
                    CantidadFormato = det.CantidadFormato,
                    CostoOriginal = costoMostradoEmpaque,
                    SubtotalOriginal = det.Subtotal,
                    CostoUnitario = costoMostradoEmpaque,
                    Subtotal = det.Subtotal,
                    ActualizarCatalogo = true,
                    AlCambiarSubtotal = RecalcularTotalCorregidoCostos
                };
                PartidasCorregirCostos.Add(item);
            }

            // The total is computed once after all rows are added, so the modal opens with the
            // current sum.
            RecalcularTotalCorregidoCostos();
            MostrarModalCorregirCostos = true;
        }

        private void RecalcularTotalCorregidoCostos()
        {
            // The sum of the row subtotals, which is 0 when there are no rows. The formatted
            // property is raised by hand so the text shown follows the new number.
            TotalCorregidoCostos = PartidasCorregirCostos.Sum(p => p.Subtotal);
            OnPropertyChanged(nameof(TotalCorregidoCostosFormato));
        }

        [RelayCommand]
        public void CerrarModalCorregirCostos()
        {
            MostrarModalCorregirCostos = false;
            // Clearing the rows after the modal is hidden also drops the row callbacks into this
            // view model.
            PartidasCorregirCostos.Clear();
        }

        [RelayCommand]
        public async Task GuardarCorregirCostosAsync()
        {
            // An empty row list stops the save without a notice, so the service is never called
            // with no corrections.
            if (CompraDetalleSeleccionada is null || !PartidasCorregirCostos.Any()) return;
            var orden = CompraDetalleSeleccionada;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"¿Deseas guardar los nuevos costos para la compra con folio '{orden.Folio}'?");
            sb.AppendLine();
            sb.AppendLine($"• Total anterior: {orden.TotalFormato}");
            sb.AppendLine($"• Total nuevo: {TotalCorregidoCostosFormato}");
            sb.AppendLine();
            sb.AppendLine("Esta acción actualizará los costos del documento y de los productos en tu catálogo sin alterar las existencias de inventario.");

            if (!Confirmar("Guardar Corrección de Costos", sb.ToString(), false, "Sí, guardar nuevos costos", "Volver"))
                return;

            try
            {
                // Each row becomes one correction with its edited cost, its subtotal and its
                // catalog flag. The cost is sent as it was shown, per package for package lines.
                var correcciones = PartidasCorregirCostos.Select(p => new DtoItemCorregirCosto
                {
                    ProductoId = p.ProductoId,
                    NuevoCostoUnitario = p.CostoUnitario,
                    NuevoSubtotalManual = p.Subtotal,
                    ActualizarCostoCatalogo = p.ActualizarCatalogo
                }).ToList();

                var res = await _servicioCompras.CorregirCostosCompraAsync(orden.OrdenId, correcciones);
                if (res.IsExito)
                {
                    // Detección proactiva periférica post-guardado: avisar si el
                    // nuevo costo deja alguna tarifa de venta al costo o por debajo.
                    var advertenciasTarifas = await DetectarTarifasBajoCostoTrasCorreccionAsync();
                    // Warnings are appended below the service message with a blank line between.
                    // The notice is still shown as a success, because the costs were already
                    // saved.
                    string mensajeFinal = advertenciasTarifas.Count > 0
                        ? (res.Mensaje ?? "Costos actualizados correctamente.") + Environment.NewLine + Environment.NewLine +
                          "Aviso: las siguientes tarifas de venta quedaron al costo o por debajo del nuevo costo (venta sin ganancia o a pérdida). Revísalas en el catálogo:" + Environment.NewLine +
                          string.Join(Environment.NewLine, advertenciasTarifas)
                        : (res.Mensaje ?? "Costos actualizados correctamente.");

                    MostrarAviso(mensajeFinal, false);
                    CerrarModalCorregirCostos();
                    await CargarHistorialAsync();
                    
                    // Refrescar el detalle en pantalla si sigue siendo la misma orden
                    var ordenActualizada = await _servicioCompras.ObtenerDetalleCompraAsync(orden.OrdenId);
                    if (ordenActualizada.IsExito && ordenActualizada.Datos != null)
                    {
                        CompraDetalleSeleccionada = ordenActualizada.Datos;
                        NotificarEstadosModalDetalle();
                    }
                }
                else
                {
                    MostrarAviso(res.Mensaje ?? "No se pudieron actualizar los costos.", true);
                }
            }
            catch (Exception ex)
            {
                MostrarAviso($"Error al actualizar costos: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Tras corregir los costos de una compra, detecta proactivamente las tarifas
        /// de venta del catálogo que el nuevo costo deja al costo o por debajo.
        /// Delega en <see cref="IServicioCompras.ObtenerTarifasAfectadasPorCostoAsync"/>
        /// (periférico al guardado) y devuelve avisos legibles para mostrar al usuario,
        /// sin revertir el cambio principal.
        /// </summary>
        private async Task<List<string>> DetectarTarifasBajoCostoTrasCorreccionAsync()
        {
            var advertencias = new List<string>();

            foreach (var p in PartidasCorregirCostos)
            {
                // Rows whose catalog update was turned off are skipped, since their catalog cost
                // does not change.
                if (!p.ActualizarCatalogo) continue;

                // Package costs are divided back into a base-unit cost, rounded to 4 decimals with
                // midpoint away from zero. For example, 31.00 with 3 per package gives 10.3333,
                // and 300.00 with 24 gives 12.5.
                decimal costoVenta = (p.CantidadPorEmpaque.HasValue &&
                                      p.CantidadPorEmpaque.Value > 0 &&
                                      !string.IsNullOrWhiteSpace(p.EmpaqueCompra))
                    ? Math.Round(p.CostoUnitario / p.CantidadPorEmpaque.Value, 4, MidpointRounding.AwayFromZero)
                    : p.CostoUnitario;

                // A zero or negative cost is not checked, so no tariff is reported for it.
                if (costoVenta <= 0) continue;

                // The service is called once per row, one call at a time. A failed or empty
                // response skips that product without a warning.
                var respuesta = await _servicioCompras.ObtenerTarifasAfectadasPorCostoAsync(p.ProductoId, costoVenta);
                if (!respuesta.IsExito || respuesta.Datos == null) continue;

                var bajoCosto = respuesta.Datos.Where(t => t.QuedaBajoCosto).ToList();
                if (bajoCosto.Count == 0) continue;

                // Each product gives one line listing its affected tariffs with their prices in
                // the current culture's currency format, for example "• Product: Menudeo a $10.00,
                // Mayoreo a $9.50".
                var detalle = string.Join(", ", bajoCosto.Select(t => $"{t.NombreTarifa} a {t.PrecioActual:C2}"));
                advertencias.Add($"• {p.ProductoNombre}: {detalle}");
            }

            return advertencias;
        }
    }
}
