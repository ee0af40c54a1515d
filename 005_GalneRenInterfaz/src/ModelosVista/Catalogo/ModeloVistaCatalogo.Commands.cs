/*
 * Relay commands for the catalog screen. CommunityToolkit's [RelayCommand] generates a bindable
 * command from each private method in this part of the view model. The flows covered are
 * purchase-order detail, new packaging and tax-on-cost in the product editor, wholesale price
 * scales, product load, duplicate, save and delete, favorites, images, labels, barcode and
 * reference generation, and group and combo management. Most commands read or write shared state
 * such as ProductoEnEdicion, the Mostrar* visibility flags, the follow-up buffers and
 * VistaPreviaEtiqueta, call _servicioCatalogoAlmacen or _servicioEtiquetas, and then reload the
 * catalog. Most failures are reported through MessageBox or _servicioDialogo.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalneRen.Interfaz.Mensajeria;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Datos.Reportes;
using System.Globalization;
using System.IO;
namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo
    {
        /// <summary>
        /// Loads the full purchase-order detail for a history row and opens the order modal only
        /// when the order is in an editable state.
        /// </summary>
        [RelayCommand]
        private async Task VerDetalleCompraAsync(DtoHistorialCompraProducto? registro)
        {
            // A null row, for example when nothing is selected in the grid, does nothing and shows
            // no message.
            if (registro == null)
            {
                return;
            }

            try
            {
                // The history row carries only a summary. The full order is fetched by its Id so
                // the modal has lines and state to show.
                var detalle = await _servicioCatalogoAlmacen.ObtenerDetalleOrdenCompraAsync(registro.Id);
                if (detalle == null)
                {
                    MessageBox.Show(
                        "No se encontró el detalle completo de la orden de compra seleccionada.",
                        "Detalle de orden",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Both selections are stored before the state check. An order that cannot be
                // edited still leaves DetalleOrdenCompraSeleccionada set, but the modal stays
                // closed.
                DetalleOrdenCompraSeleccionada = detalle;
                HistorialCompraSeleccionado = registro;
                // Only the three states Borrador, Pendiente and Recibida continue. Any other state
                // gets an informational message and returns before MostrarModalOrdenCompra is set.
                if (detalle.Estado != EstadoOrdenCompra.Borrador
                    && detalle.Estado != EstadoOrdenCompra.Pendiente
                    && detalle.Estado != EstadoOrdenCompra.Recibida)
                {
                    MessageBox.Show(
                        "Solo los borradores, pendientes y ordenes de compra recibidas pueden editarse desde esta vista.",
                        "Detalle de orden",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The modal opens only after the detail and the history row are in place, because
                // EditarDesdeDetalleAsync reads DetalleOrdenCompraSeleccionada.
                MostrarModalOrdenCompra = true;
            }
            catch (Exception ex)
            {
                // Any exception from the service, such as a database failure, is shown with its
                // message. The modal flag is left as it was.
                MessageBox.Show(
                    $"No se pudo cargar el detalle de la orden: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the order modal and clears both selections, so a later EditarDesdeDetalleAsync
        /// with no new detail returns at its null check.
        /// </summary>
        [RelayCommand]
        private void CerrarModalOrdenCompra()
        {
            MostrarModalOrdenCompra = false;
            DetalleOrdenCompraSeleccionada = null;
            HistorialCompraSeleccionado = null;
        }

        /// <summary>
        /// Moves from the read-only order modal into purchase editing. It closes the modal before
        /// loading the order into the editor.
        /// </summary>
        [RelayCommand]
        private async Task EditarDesdeDetalleAsync()
        {
            // With no detail loaded, for example after CerrarModalOrdenCompra, there is nothing to
            // edit.
            if (DetalleOrdenCompraSeleccionada == null)
            {
                return;
            }

            // Received orders take their own early branch. They end up in the same
            // CargarCompraParaEdicionAsync call as drafts and pending orders.
            if (DetalleOrdenCompraSeleccionada.Estado == EstadoOrdenCompra.Recibida)
            {
                MostrarModalOrdenCompra = false;
                await CargarCompraParaEdicionAsync(DetalleOrdenCompraSeleccionada);
                return;
            }

            // States other than Borrador, Pendiente or Recibida get a message and leave the modal
            // open.
            if (DetalleOrdenCompraSeleccionada.Estado != EstadoOrdenCompra.Borrador
                && DetalleOrdenCompraSeleccionada.Estado != EstadoOrdenCompra.Pendiente)
            {
                MessageBox.Show(
                    "Solo las ordenes en estado borrador, pendiente o recibida pueden editarse.",
                    "Detalle de orden",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The modal flag is cleared before the await, so the modal is already hidden while the
            // order loads into the editor.
            MostrarModalOrdenCompra = false;
            await CargarCompraParaEdicionAsync(DetalleOrdenCompraSeleccionada);
        }

        /// <summary>
        /// Opens the new-packaging modal. For types other than RetailTotal, it first checks whether
        /// the active price has more than two decimals and asks the user to confirm.
        /// </summary>
        [RelayCommand]
        private void AbrirModalNuevoEmpaque()
        {
            // Si el producto tiene más de 2 decimales, preguntar antes de abrir el modal
            // (no aplica a RetailTotal, donde la regla es precio en unidades propias).
            if (TipoProductoCatalogoActual != TipoProductoCatalogo.RetailTotal)
            {
                // El precio activo depende del selector de Precio del editor (estándar o fiscal activa)
                var precioActivo = TieneOpcionesFiscales && MostrarOpcionesFiscales
                    ? ProductoEnEdicion.PrecioNetoFiscal
                    : ProductoEnEdicion.PrecioVenta;

                // ValidarRedondeoPrecio returns CumpleRegla plus two suggestions, one cut to two
                // decimals and one rounded to a half unit. Both suggestions are shown so the user
                // sees what the price could become.
                var resultado = ServicioUtilidad.ValidarRedondeoPrecio(precioActivo);

                if (!resultado.CumpleRegla)
                {
                    // The first line shows the price with up to four decimals ("0.####"), so a
                    // value such as 12.3456 is displayed in full next to its two-decimal and
                    // half-unit alternatives.
                    var mensaje =
                        $"El precio $ {precioActivo.ToString("0.####")}:\n\n" +
                        $"Con dos decimales   → $ {resultado.EnteroMasDosDecimales.ToString("0.##")}\n" +
                        $"Redondeo a $0.50   → $ {resultado.EnteroMasMedio.ToString("0.##")}";

                    // The warning window is owned by the main window, when there is one, so it
                    // stays centered over the application while shown modally.
                    var ventanaAviso = new Ventanas.NotificacionMenorDosDecimalesWindow(
                        "PRECIO CON MÁS DE 2 DECIMALES — EMPAQUE", mensaje)
                    {
                        Owner = System.Windows.Application.Current?.MainWindow
                    };

                    // Only an explicit true from ShowDialog continues. A false or null result,
                    // such as closing the window, leaves the packaging modal closed.
                    if (ventanaAviso.ShowDialog() != true)
                    {
                        // Cancelado: no abrimos el modal
                        return;
                    }
                }
            }

            // The packaging fields are reset to a box with zero quantity each time the modal
            // opens. GuardarNuevoEmpaqueAsync rejects zero, so the user must enter a real piece
            // count.
            ProductoEnEdicion.TipoEmpaque    = TipoEmpaque.Caja;
            ProductoEnEdicion.CantidadMedida = 0m;
            MostrarModalNuevoEmpaque         = true;
        }

        /// <summary>
        /// Only hides the modal. The packaging fields on ProductoEnEdicion keep whatever was typed
        /// until the next AbrirModalNuevoEmpaque resets them.
        /// </summary>
        [RelayCommand]
        private void CerrarModalNuevoEmpaque() => MostrarModalNuevoEmpaque = false;

        /// <summary>
        /// Builds an EmpaqueAdicional from the packaging fields of ProductoEnEdicion and the name
        /// and barcode buffers. It adds or updates that package in the editor and records which
        /// scale tax type applies.
        /// </summary>
        [RelayCommand]
        private async Task GuardarNuevoEmpaqueAsync()
        {
            // A null or non-positive piece count stops the save. CantidadMedida is nullable, so
            // both cases are checked.
            if (!ProductoEnEdicion.CantidadMedida.HasValue || ProductoEnEdicion.CantidadMedida <= 0)
            {
                MessageBox.Show(
                    "Ingrese la cantidad de piezas que componen el empaque.",
                    "Dato requerido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var cantidad    = ProductoEnEdicion.CantidadMedida.Value;
            var tipoEmpaque = ProductoEnEdicion.TipoEmpaque;

            // The package price comes from ProductoEnEdicion.PrecioVenta and must have a value.
            // Zero is accepted here, and the margin below then comes out as zero.
            if (!ProductoEnEdicion.PrecioVenta.HasValue)
            {
                MessageBox.Show(
                    "Ingrese el precio de venta (proveedor) del empaque.",
                    "Dato requerido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Determinar si el usuario activó la opción fiscal (solo aplica para productos Retail
            // con impuesto configurado).
            var aplicarFiscalSeleccionado = MostrarOpcionesFiscales && TieneOpcionesFiscales;

            // The unit cost is the product's current cost plus its profit percentage, divided by
            // the yield of the first recipe line. A missing recipe or a non-positive yield falls
            // back to 1, which avoids a division by zero.
            var precioNeto = ProductoEnEdicion.PrecioVenta.Value;
            var rendimiento = ProductoEnEdicion.Receta?.FirstOrDefault()?.CantidadNecesaria ?? 1;
            if (rendimiento <= 0) rendimiento = 1;
            // Example: CostoActual 10, PorcentajeGanancia 20 and yield 1 give a unit cost of 10 ×
            // 1.20 = 12.
            var costoUnitario = (ProductoEnEdicion.CostoActual * (1m + (ProductoEnEdicion.PorcentajeGanancia ?? 0m) / 100m)) / rendimiento;
            // The margin is taken over the package price. For example, price 180 with 12 pieces at
            // 12 each gives (180 − 144) / 180 × 100 = 20. A price of 0 or less gives 0, which
            // avoids dividing by zero.
            var utilidadNeto = precioNeto <= 0
                ? 0m
                : ((precioNeto - costoUnitario * cantidad) / precioNeto * 100m);

            // El nombre del empaque sale del control "Contenido" de la fila
            // (combobox + libre). Sólo si está vacío hacemos fallback a la plantilla.
            var nombreEmpaque       = NormalizarNombreEmpaque(_nombreEmpaqueNuevoBuffer);
            // Only the barcode buffer is trimmed here. Whitespace-only or empty input becomes null
            // on the package below.
            var codigoBarrasEmpaque = _codigoBarrasEmpaqueNuevoBuffer?.Trim();

            // CodigoIdentificador starts empty. CantidadInterna is an int cast of the decimal
            // count, so a count of 2.7 is stored as 2.
            var empaque = new EmpaqueAdicional
            {
                TipoEmpaque          = tipoEmpaque,
                CodigoIdentificador  = string.Empty,
                CantidadInterna      = (int)cantidad,
                Nombre               = nombreEmpaque,
                PrecioVenta          = precioNeto,
                PorcentajeUtilidad   = utilidadNeto,
                CodigoBarras         = string.IsNullOrWhiteSpace(codigoBarrasEmpaque)
                                           ? null
                                           : codigoBarrasEmpaque
            };

            // AplicarTarifasRetailTotalPendientesSiAplica descuenta el prorrateo del IVA
            // del precio principal. No debe aplicarse para productos fiscales activos:
            // el precio de la EscalaPrecio es el neto final que el cliente paga.
            if (TipoProductoCatalogoActual == TipoProductoCatalogo.RetailTotal && !aplicarFiscalSeleccionado)
            {
                // This adjustment runs only for RetailTotal products without the fiscal option,
                // because it changes the main price; the existing comment above explains why
                // fiscal products are excluded.
                AplicarTarifasRetailTotalPendientesSiAplica(empaque);
            }

            // The fiscal flag is passed along so the add-or-update step can treat the package
            // price as standard or fiscal. The suggested cost is then recalculated from the
            // updated product.
            AgregarOActualizarEmpaqueEnEdicion(empaque, aplicarFiscalSeleccionado);
            RecalcularCostoSugeridoDesdeProducto();

            // Buffer del tipo fiscal para el comando de nueva escala (operación pendiente).
            _tipoImpuestoNuevaEscalaBuffer = aplicarFiscalSeleccionado
                ? EnumImpuesto.EscalaPrecioFiscal
                : EnumImpuesto.EscalaPrecio;

            MostrarModalNuevoEmpaque = false;
        }

        /// <summary>
        /// Flips between the standard and fiscal price views. AbrirModalNuevoEmpaque and
        /// GuardarNuevoEmpaqueAsync read this flag together with TieneOpcionesFiscales.
        /// </summary>
        [RelayCommand]
        private void AlternarOpcionesFiscales()
        {
            MostrarOpcionesFiscales = !MostrarOpcionesFiscales;
        }

        /// <summary>Suma el impuesto al costo base solo en UI — no persiste en BD.</summary>
        [RelayCommand]
        private void SumarImpuestoAlCosto()
        {
            // Products without fiscal options return here with no change. Otherwise the tax amount
            // is added and the sum is rounded to four decimals, for example 100 + 16.00 gives 116.
            if (!TieneOpcionesFiscales) return;
            CostoActual = Math.Round(CostoActual + ImporteImpuesto, 4);
            // FilasCalculoPrecio is raised by hand so the price-calculation rows that depend on
            // CostoActual refresh.
            OnPropertyChanged(nameof(FilasCalculoPrecio));
        }

        /// <summary>Suma el impuesto al costo del empaque editable en modals nuevo/editar
        /// (el precio final se mantiene igual; el botón afecta el costo del empaque).</summary>
        [RelayCommand]
        private void SumarImpuestoAlCostoEmpaque()
        {
            // El followup de la sección "Tarifas (Mayoreo)" tiene su propio botón y comando;
            // este handler solo aplica al bloque "Nuevo Empaque" / "Editar Empaque".
            if (EmpaqueEnEdicion == null) return;

            // The tax comes from the fiscal variants when one has a positive percentage. Otherwise
            // it falls back to the product's main tax, which may be null.
            var opcionesFiscales = VariantesFiscalesDesdeProducto();
            var impuesto = ObtenerImpuestoDesdeVariantes(opcionesFiscales) is { Porcentaje: > 0 } i
                ? i
                : ProductoEnEdicion.ObtenerImpuestoPrincipal();
            decimal importe = 0m;

            // With no usable percentage, the RetailTotal calculation is tried on the package price
            // to get a tax already embedded in it. Its percentage callback returns 0 when there is
            // no tax.
            if (impuesto is null || impuesto.Porcentaje <= 0)
            {
                var embebidoRetail = ServicioFormulaPrecio.RetailTotal_CalcularImpuestoEmbebidoEnEmpaque(
                    EmpaqueEnEdicion.PrecioVenta ?? 0m,
                    dto => impuesto?.Porcentaje ?? 0m,
                    impuesto?.TipoCalculo ?? EnumTipoCalculo.PorcentajeVenta);
                if (embebidoRetail > 0)
                    importe = embebidoRetail;
            }

            // If nothing embedded was found, the configured tax is applied to the package price
            // instead. A missing or zero percentage leaves the amount at 0.
            if (importe == 0m)
            {
                importe = impuesto is null || impuesto.Porcentaje <= 0
                    ? 0m
                    : impuesto.AplicarASumaImplicacionEmpaque(EmpaqueEnEdicion.PrecioVenta ?? 0m);
            }

            // A zero amount after both attempts means there is nothing to add, so the user is told
            // and the package cost is left unchanged.
            if (importe == 0m)
            {
                MessageBox.Show("Este empaque no tiene impuesto configurado.",
                    "OutPOS", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The tax is added to the suggested unit cost, with a missing cost treated as 0, and
            // the result is rounded to four decimals before the price is recomputed from the
            // margin.
            EmpaqueEnEdicion.CostoSugeridoUnitario =
                Math.Round((EmpaqueEnEdicion.CostoSugeridoUnitario ?? 0m) + importe, 4);

            // Forzar re-evaluación de la fila de utilidad: mantiene el precio final fijo
            // aplicando PrecioVenta = Costo × (1 + Utilidad/100).
            EmpaqueEnEdicion.RecalcularPrecioDesdeUtilidad();
        }

        /// <summary>
        /// Hides both follow-up panels and drops the pending tariff and package, so
        /// ConfirmarAgregarTarifa would then have nothing to add.
        /// </summary>
        [RelayCommand]
        private void CancelarAgregarTarifa()
        {
            MostrarFollowUpTarifa = false;
            MostrarFollowUpEmpaque = false;
            _tarifaFollowUpBuffer = null;
            _empaqueFollowUpBuffer = null;
        }

        /// <summary>
        /// Applies the pending follow-up. It captures both buffers into locals and clears them
        /// before any work, so the panels close and the buffers are empty whatever the later calls
        /// do.
        /// </summary>
        [RelayCommand]
        private void ConfirmarAgregarTarifa()
        {
            var tarifa = _tarifaFollowUpBuffer;
            var empaque = _empaqueFollowUpBuffer;
            MostrarFollowUpTarifa = false;
            MostrarFollowUpEmpaque = false;
            _tarifaFollowUpBuffer = null;
            _empaqueFollowUpBuffer = null;

            // The tax-on-cost step runs first and does nothing for products without fiscal
            // options. The tariff and package are added after it, with the cost already adjusted.
            SumarImpuestoAlCosto();

            if (tarifa != null)
            {
                // A pending tariff is handed to CrearTarifaSiEsRetailTotal, whose name indicates
                // it creates the tariff only for RetailTotal products.
                CrearTarifaSiEsRetailTotal(tarifa);
            }

            if (empaque != null)
            {
                // The pending package is added to EmpaquesAdicionales. CantTarifasPendientes is
                // set to the new total count of that collection before the package editor is
                // closed.
                EmpaquesAdicionales.Add(empaque);
                CantTarifasPendientes = EmpaquesAdicionales.Count;
                CerrarEditorEmpaque();
            }
        }

        /// <summary>
        /// Does not remove the tariff item from any collection. It only resets the item's scale tax
        /// type to the standard EscalaPrecio. A null argument is ignored.
        /// </summary>
        [RelayCommand]
        private void QuitarTarifaPersonalizada(TarifaProductoEditorItem? tarifa)
        {
            if (tarifa == null)
            {
                return;
            }

            tarifa.TipoImpuestoNuevaEscala = EnumImpuesto.EscalaPrecio;
        }

        /// <summary>
        /// Builds a wholesale price scale from the CantidadMayoreo, PrecioMayoreo and
        /// UtilidadMayoreo fields, validates it, shows a confirmation window, and inserts the scale
        /// in quantity order.
        /// </summary>
        [RelayCommand]
        private void AgregarEscalaMayoreo()
        {
            var candidato = CreateStandardTarifaItem();

            // The scale starts at a unit count. The package count is set to zero so the scale is
            // measured from single units.
            candidato.CantidadUnidadesMayoreo = CantidadMayoreo;
            candidato.CantidadPaquetesMayoreo = 0.00m; // scale from unit level, not from a package
            candidato.ValorTarifa = PrecioMayoreo;
            candidato.PorcentajeUtilidadTarifa = UtilidadMayoreo;

            // The check reads candidato.PrecioVenta after ValorTarifa and the margin were set. A
            // null or non-positive price rejects the scale before the quantity is looked at.
            if (candidato.PrecioVenta is null || candidato.PrecioVenta <= 0)
            {
                MessageBox.Show(
                    "Ingrese un precio de venta mayor a cero para la escala de mayoreo.",
                    "OutPOS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (candidato.CantidadUnidadesMayoreo <= 0)
            {
                MessageBox.Show(
                    "Ingrese una cantidad de mayoreo mayor a cero.",
                    "OutPOS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Two scales cannot start at the same quantity. The message formats the quantity with
            // the invariant culture, so 12.5 is shown with a dot in any regional setting.
            if (TieneCantidadInicialDuplicada(candidato))
            {
                MessageBox.Show(
                    $"Ya existe una escala que comienza en la cuenta {candidato.CantidadUnidadesMayoreo.ToString("0.####", CultureInfo.InvariantCulture)}.",
                    "OutPOS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The currency label is "$/m" only when the selected calculation type is
            // PrecioPorMedida. In every other case it is "$".
            var cantidadMoneda = _tipoCalculoPrecioSeleccionado == EnumTipoCalculo.PrecioPorMedida
                ? "$/m"
                : "$";

            // Para productos Granel, el costo de escala se calcula
            // siempre con la medida base, sin importar cuál fue usada al vender:
            //   costoEscalaPrecio = (CostoActual / MedidaPresentacionBase) × cantidad
            // Para el resto de tipos se usa el costo total tradicional.
            decimal costoEscalaPrecio;
            // Example for Granel: CostoActual 50, base measure 1000 and CantidadMayoreo 250 give
            // 50 / 1000 × 250 = 12.5. A base measure of 0 or less falls back to cost × quantity.
            if (TipoProductoCatalogoActual == TipoProductoCatalogo.Granel)
            {
                decimal mpb = ObtenerMedidaPresentacionBase();
                costoEscalaPrecio = mpb > 0
                    ? Math.Round((CostoActual / mpb) * CantidadMayoreo, 4)
                    : Math.Round(CostoActual * CantidadMayoreo, 4);
            }
            else
            {
                costoEscalaPrecio = Math.Round(CalcularCostoView(), 4);
            }

            // The window receives both the plain view cost from CalcularCostoView and the scale
            // cost computed above, along with the candidate, the existing scales, the quantity,
            // the price, the currency label and the margin.
            var confirmarEscala = new Ventanas.ConfimarEscalaPrecioVentanaWindow(
                candidato, EscalasPrecioEditor, CalcularCostoView(), candidato.CantidadUnidadesMayoreo,
                candidato.ValorTarifa ?? 0m, cantidadMoneda, candidato.PorcentajeUtilidadTarifa ?? 0m,
                "ESCALA DE PRECIO", "UNIDAD",
                costoEscalaPrecio)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            if (confirmarEscala.ShowDialog() != true)
            {
                return;
            }

            // After adding, the collection is replaced with a new one ordered by starting
            // quantity. Bindings therefore see a new instance rather than an in-place sort.
            EscalasPrecioEditor.Add(candidato);
            EscalasPrecioEditor = new ObservableCollection<EscalaPrecioProducto>(EscalasPrecioEditor.OrderBy(x => x.CantidadUnidadesMayoreo));

            // The input fields go back to zero only after a confirmed add. A cancelled
            // confirmation keeps the typed values.
            CantidadMayoreo = 0m;
            PrecioMayoreo = 0m;
            UtilidadMayoreo = 0m;
        }

        /// <summary>
        /// Removes the editor scale that matches a display row, then rebuilds EscalasMayoreo from
        /// what remains.
        /// </summary>
        [RelayCommand]
        private void EliminarEscalaMayoreo(EscalaMayoreoItemVM? escala)
        {
            if (escala == null)
            {
                return;
            }

            // A scale matches when it has a non-zero Id equal to the row's Id, or when both its
            // quantity and its price equal the row's. Unsaved scales, which have Id 0, can only
            // match the second way, and the first match is removed.
            var escalaExistente = EscalasPrecioEditor.FirstOrDefault(x =>
                (x.Id != 0 && x.Id == escala.Id) ||
                (x.CantidadUnidadesMayoreo == escala.Cantidad && x.PrecioVenta == escala.Precio));

            if (escalaExistente is not null)
            {
                EscalasPrecioEditor.Remove(escalaExistente);
            }

            // The display list is recalculated even when no scale matched, so it always reflects
            // the current EscalasPrecioEditor.
            EscalasMayoreo = recalcularEscalasMayoreo();
            OnPropertyChanged(nameof(FilasCalculoPrecio));
        }

        [RelayCommand]
        private void LimpiarOferta()
        {
            // Clears the offer by setting the type to Ninguna and the amount to 0.
            TipoOferta = TipoOferta.Ninguna;
            Oferta = 0;
        }

        [RelayCommand]
        private void SeleccionarPestanaEditor(object? parametro)
        {
            // Parameters that are not an EditorProductoPestana, including null, are ignored and
            // the active tab stays as it was.
            if (parametro is not EditorProductoPestana pestana)
            {
                return;
            }

            PestanaEditorActiva = pestana;
        }



        /// <summary>
        /// Loads a catalog row's full product into the editor. It refuses disabled items both from
        /// the row's data and from the freshly loaded entity.
        /// </summary>
        [RelayCommand]
        private async Task AbrirEditarProductoAsync(DtoProductoCatalogo productoSeleccionado)
        {
            try
            {
                if (productoSeleccionado == null)
                    return;

                // The first check uses the catalog row, so a product already known as disabled is
                // refused without a database read.
                if (IsProductoDeshabilitado(productoSeleccionado))
                {
                    await _servicioDialogo.MostrarAlertaAsync(
                        "Producto no disponible",
                        "No se puede realizar esta acción porque el artículo seleccionado está deshabilitado.",
                        "OK",
                        btn: ETipoBoton.Aceptar);
                    return;
                }

                // The editor needs the complete entity, not the catalog DTO, so the product is
                // read again by Id.
                var productoEntidad = await _servicioCatalogoAlmacen
                    .ObtenerProductoCompletoPorIdAsync(productoSeleccionado.Id);

                if (productoEntidad == null)
                {
                    MessageBox.Show(
                        "No se pudo cargar el producto seleccionado desde la base de datos.",
                        "Editando Producto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }


                // The disabled flag is checked again on the fresh entity, since the catalog row
                // may be older than the database state.
                if (productoEntidad.Deshabilitado)
                {
                    await _servicioDialogo.MostrarAlertaAsync(
                        "Producto no disponible",
                        "No se puede realizar esta acción porque el artículo seleccionado está deshabilitado.",
                        "OK",
                        btn: ETipoBoton.Aceptar);
                    return;
                }

                await CargarProductoEnEditorAsync(productoEntidad);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No se pudo cargar el producto desde la base de datos.\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads a product into the editor in duplicate mode. It uses the command parameter, or the
        /// current selection when no parameter is passed.
        /// </summary>
        [RelayCommand]
        private async void DuplicarProducto(DtoProductoCatalogo? productoSeleccionado)
        {
            var origen = productoSeleccionado ?? ProductoSeleccionado;
            if (origen is null)
            {
                MessageBox.Show(
                    "Seleccione un artículo para duplicarlo.",
                    "Duplicar artículo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // The wait cursor covers only the database read and is reset before any message
                // box, so the dialogs show the normal cursor.
                Mouse.OverrideCursor = Cursors.Wait;

                var productoEntidad = await _servicioCatalogoAlmacen
                    .ObtenerProductoCompletoPorIdAsync(origen.Id);

                Mouse.OverrideCursor = null;

                if (productoEntidad is null)
                {
                    MessageBox.Show(
                        "No se pudo cargar el producto a duplicar desde la base de datos.",
                        "Duplicar artículo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // modoDuplicado: true loads the entity through the same editor path as a normal
                // edit, with the duplicate flag passed along.
                await CargarProductoEnEditorAsync(productoEntidad, modoDuplicado: true);
            }
            catch (Exception ex)
            {
                // The cursor is reset here as well, because an exception during the read skips the
                // reset above.
                Mouse.OverrideCursor = null;
                MessageBox.Show(
                    $"No se pudo duplicar el artículo.\n\n{ex.Message}",
                    "Duplicar artículo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick an image file, checks its extension and size, and stores its bytes on
        /// the product being edited along with a preview.
        /// </summary>
        [RelayCommand]
        private void SeleccionarImagenProducto()
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Seleccionar imagen del artículo",
                Filter = "Imágenes (*.jpg;*.jpeg;*.png;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif"
            };

            // ShowDialog returns a nullable bool, so only true continues. Cancel and close both
            // return.
            if (openFileDialog.ShowDialog() is not true)
                return;

            try
            {
                var fileInfo = new FileInfo(openFileDialog.FileName);
                var ext = fileInfo.Extension.ToLowerInvariant();
                // The dialog filter only narrows what the file list shows, and the user can still
                // type any file name. The extension is therefore checked again in lower case
                // against the same five formats.
                var validExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

                if (!validExtensions.Contains(ext))
                {
                    MessageBox.Show(
                        "El archivo seleccionado no es una imagen válida.\nUse formatos JPG, PNG, BMP o GIF.",
                        "Imagen inválida",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Files larger than MaxProductoImageBytes are refused. The message shows the limit
                // in megabytes from MaxProductoImageMegabytes.
                if (fileInfo.Length > MaxProductoImageBytes)
                {
                    MessageBox.Show(
                        $"La imagen es demasiado grande. Seleccione una imagen de máximo {MaxProductoImageMegabytes} MB.",
                        "Imagen inválida",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var imageBytes = File.ReadAllBytes(openFileDialog.FileName);

                // ImageSource is cleared and ImagenBytes is set, so the product holds only the new
                // bytes, and ImagenProductoActual is rebuilt from them for display.
                ProductoEnEdicion.ImageSource = null;
                ProductoEnEdicion.ImagenBytes = imageBytes;
                ImagenProductoActual = CargarImagenDesdeBytes(imageBytes);
                // The alert flag is raised for images of 32000 bytes or less and cleared for
                // larger ones.
                AlertaImagenVisible = imageBytes.Length <= 32000;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No se pudo cargar la imagen seleccionada.\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears all three image holders and the small-image alert, so neither the product nor the
        /// preview keeps the old image.
        /// </summary>
        [RelayCommand]
        private void EliminarImagenProducto()
        {
            ProductoEnEdicion.ImageSource = null;
            ProductoEnEdicion.ImagenBytes = null;
            ImagenProductoActual = null;
            AlertaImagenVisible = false;

            MostrarMensajeExito("Imagen eliminada.");
        }

        [RelayCommand]
        private void CerrarEditor() => TerminarNuevoProducto();

        /// <summary>
        /// Saves ProductoEnEdicion after validation. It logs a cost change against the stored
        /// version, lets pending orders be generated from that log, and reloads the catalog.
        /// </summary>
        [RelayCommand]
        private async Task GuardarProductoAsync()
        {
            if (!ValidarCampos())
                return;

            var logsCompra = new List<DtoLogCompra>();

            try
            {
                // The stored copy is read before saving, because it is the only source of the
                // previous cost once the save overwrites it.
                var productoAntesDeGuardar = await _servicioCatalogoAlmacen
                    .ObtenerProductoCompletoPorIdAsync(ProductoEnEdicion.ID);

                await _servicioCatalogoAlmacen.GuardarProductoAsync(ProductoEnEdicion);

                // A log entry is added only when a stored copy exists, the cost actually changed,
                // and both the old and the new cost pass EsCostoCatalogoValido. For example, 10
                // becoming 12 is logged when both are valid.
                if (productoAntesDeGuardar != null
                    && productoAntesDeGuardar.CostoActual != ProductoEnEdicion.CostoActual
                    && EsCostoCatalogoValido(productoAntesDeGuardar.CostoActual)
                    && EsCostoCatalogoValido(ProductoEnEdicion.CostoActual))
                {
                    logsCompra.Add(new DtoLogCompra
                    {
                        ProductoId = productoAntesDeGuardar.ID,
                        NombreProducto = productoAntesDeGuardar.Nombre,
                        CostoAnterior = productoAntesDeGuardar.CostoActual,
                        CostoNuevo = ProductoEnEdicion.CostoActual
                    });
                }

                // The list is passed even when it is empty, and GenerarOrdenesPendientesSiAplica
                // decides whether any order follows from it.
                await GenerarOrdenesPendientesSiAplica(logsCompra);

                await CargarProductosCatalogoActualAsync();

                MessageBox.Show(
                    $"{ProductoEnEdicion.Nombre} ha sido guardado correctamente",
                    "Editor de Productos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failure at any step, the save or the later order generation and reload, ends
                // here with the database message.
                MessageBox.Show(
                    $"No se pudo guardar el producto en la base de datos.\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Toggles the favorite flag of a catalog product and saves it.
        /// </summary>
        [RelayCommand]
        private async Task AlternarFavoritoAsync(DtoProductoCatalogo? productoSeleccionado)
        {
            // The target is the parameter, then the current item of the filtered view, then the
            // selected product. The first one that is not null is used.
            var producto = productoSeleccionado ?? ProductosFiltrados?.CurrentItem as DtoProductoCatalogo ?? ProductoSeleccionado;
            if (producto is null)
            {
                return;
            }

            if (IsProductoDeshabilitado(producto))
            {
                await _servicioDialogo.MostrarAlertaAsync(
                    "Artículo deshabilitado",
                    "No se puede realizar esta acción porque el artículo seleccionado está deshabilitado.",
                    "OK",
                    btn: ETipoBoton.Aceptar);
                return;
            }

            try
            {
                // The flag is flipped in memory before the service call, and the catch flips it
                // back, so a failed save leaves the row as it was.
                producto.EsFavorito = !producto.EsFavorito;
                await _servicioCatalogoAlmacen.ActualizarFavoritoProductoAsync(producto.Id, producto.EsFavorito);

                // Sincronizar el flag de favorito en memoria para el producto en edición.
                if (ProductoEnEdicion is not null && ProductoEnEdicion.ID == producto.Id)
                {
                    ProductoEnEdicion.EsFavorito = producto.EsFavorito;
                    OnPropertyChanged(nameof(EsNuevoProducto));
                    OnPropertyChanged(nameof(HayProductoEnEdicion));
                    OnPropertyChanged(nameof(TituloEdicionProducto));
                    OnPropertyChanged(nameof(TextoBtnGuardarProducto));
                }
                // After the reload, the filtered view is refreshed so any sort or filter that uses
                // the favorite flag is applied again.
                await CargarProductosCatalogoActualAsync();
                ProductosFiltrados.Refresh();
            }
            catch (Exception ex)
            {
                producto.EsFavorito = !producto.EsFavorito;
                // The error dialog's task is discarded rather than awaited, so the command
                // finishes without waiting for the dialog.
                _ = _servicioDialogo.MostrarErrorAsync(
                    "Error al actualizar favorito",
                    ex.Message);
            }
        }

        /// <summary>
        /// Deletes a catalog product after confirmation and reloads the catalog. Disabled products
        /// are refused before the dialog is shown.
        /// </summary>
        [RelayCommand]
        private async Task EliminarProductoAsync(DtoProductoCatalogo? productoSeleccionado)
        {
            var producto = productoSeleccionado ?? ProductoSeleccionado;
            if (producto is null)
            {
                return;
            }

            if (IsProductoDeshabilitado(producto))
            {
                await _servicioDialogo.MostrarAlertaAsync(
                    "Artículo deshabilitado",
                    "No se puede eliminar un artículo deshabilitado.",
                    "OK",
                    btn: ETipoBoton.Aceptar);
                return;
            }

            // A null product name is replaced with a generic phrase, so the confirmation text
            // never shows an empty pair of quotes.
            var nombreProducto = producto.Nombre ?? "el producto seleccionado";

            bool confirmado = await _servicioDialogo.MostrarConfirmacionAsync(
                "Eliminar producto",
                $"¿Está seguro de eliminar \"{nombreProducto}\"?\n\nEsta acción no se puede deshacer.",
                btnConfirmar: "Eliminar",
                btnCancelar: "Cancelar",
                tipoIcono: Nucleo.Dominio.Enums.ETipoIcono.Advertencia);

            if (!confirmado)
                return;

            try
            {
                // usuarioId is passed along with the product Id on the delete call. The catalog is
                // reloaded only when the delete succeeds.
                await _servicioCatalogoAlmacen.EliminarAsync(producto.Id, usuarioId);
                await CargarProductosCatalogoActualAsync();
            }
            catch (Exception ex)
            {
                await _servicioDialogo.MostrarErrorAsync(
                    "No se pudo eliminar el producto",
                    ex.Message);
            }
        }

        /// <summary>
        /// Opens the label modal for one product. A missing selection or a disabled product is
        /// refused with a message before anything is loaded.
        /// </summary>
        [RelayCommand]
        private void AbrirModalEtiquetas(DtoProductoCatalogo? productoSeleccionado)
        {
            if (productoSeleccionado is null)
            {
                MessageBox.Show(
                    "Seleccione un producto para imprimir etiquetas.",
                    "Etiquetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (IsProductoDeshabilitado(productoSeleccionado))
            {
                MessageBox.Show(
                    "No se pueden imprimir etiquetas para un artículo deshabilitado.",
                    "Artículo deshabilitado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            CargarProductoEnModalEtiquetas(productoSeleccionado);
            MostrarModalEtiquetas = true;
        }

        /// <summary>
        /// Opens the label modal for every checked article. This requires the Articulos catalog,
        /// the grid view and active multi-selection.
        /// </summary>
        [RelayCommand]
        private async void AbrirModalEtiquetasMasivas()
        {
            if (TipoVistaCatalogoSeleccionado != TipoVistaCatalogo.Articulos
                || VistaProductosSeleccionada != VistaProductos.ListaGrid
                || !ModoSeleccionEtiquetasActivo)
            {
                MessageBox.Show(
                    "Active la selección múltiple y marque los artículos a imprimir.",
                    "Etiquetas masivas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only rows in the current filtered view are considered. A product that is checked but
            // hidden by the filter, or disabled, is left out.
            var seleccionados = ProductosFiltrados
                .Cast<DtoProductoCatalogo>()
                .Where(p => ProductosSeleccionadosEtiquetas.Contains(p.Id)
                         && !IsProductoDeshabilitado(p))
                .ToList();

            if (seleccionados.Count == 0)
            {
                MessageBox.Show(
                    "No hay artículos seleccionados para imprimir.",
                    "Etiquetas masivas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The user is asked once, for the whole batch, whether to use the default copy count.
            // Cerrar cancels without loading anything.
            var resp = await SolicitarUsarCopiasPredeterminadaAsync(seleccionados.Count);
            if (resp == UsarPredeterminadaDialogResult.Cerrar)
                return;

            // Each product is loaded into the modal in turn, and only then is the copy choice
            // applied and the modal shown.
            foreach (var producto in seleccionados)
                CargarProductoEnModalEtiquetas(producto);

            AplicarUsarCopiasPredeterminada(resp == UsarPredeterminadaDialogResult.UsarPredeterminada);
            MostrarModalEtiquetas = true;
        }

        [RelayCommand]
        private void SeleccionarTodosArticulosEtiquetas()
        {
            SeleccionarEtiquetasArticulos(true);
        }

        [RelayCommand]
        private void DeseleccionarTodosArticulosEtiquetas()
        {
            SeleccionarEtiquetasArticulos(false);
        }

        [RelayCommand]
        private void CerrarModalEtiquetas() => LimpiarModalEtiquetas();

        /// <summary>
        /// The increment has no upper bound and assumes VistaPreviaEtiqueta is set.
        /// </summary>
        [RelayCommand]
        private void IncrementarCopiasEtiqueta()
        {
            VistaPreviaEtiqueta!.CantidadCopias++;
            ActualizarTextoCopiasEtiqueta();
        }

        [RelayCommand]
        private void DecrementarCopiasEtiqueta()
        {
            // The copy count never drops below 1. At 1 the command returns without changing
            // anything.
            if (VistaPreviaEtiqueta!.CantidadCopias <= 1)
                return;

            VistaPreviaEtiqueta!.CantidadCopias--;
            ActualizarTextoCopiasEtiqueta();
        }

        private void ActualizarTextoCopiasEtiqueta()
        {
            // The change is raised for the whole preview object so that bindings reading through
            // VistaPreviaEtiqueta, such as the copy text, are evaluated again.
            OnPropertyChanged(nameof(VistaPreviaEtiqueta));
        }

        [RelayCommand]
        private async Task ActualizarVistaPreviaEtiquetaAsync()
        {
            if (VistaPreviaEtiqueta is null)
            {
                return;
            }

            // Rebuilds only the barcode image from the current preview. Without a preview, the
            // existing image is left as it is.
            VistaPreviaBarcode = GenerarCodigoBarras(VistaPreviaEtiqueta);
        }

        /// <summary>
        /// Sends the current label preview to the printer through _servicioEtiquetas.
        /// </summary>
        [RelayCommand]
        private async Task ImprimirEtiquetasAsync()
        {
            if (VistaPreviaEtiqueta is null)
            {
                MessageBox.Show(
                    "Seleccione productos para imprimir etiquetas.",
                    "Etiquetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // A label whose barcode is null is refused before anything is sent to the printer.
                if (VistaPreviaEtiqueta.CodigoBarras is null)
                {
                    MessageBox.Show(
                        "No se pueden imprimir etiquetas sin código de barras.",
                        "Etiquetas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                await _servicioEtiquetas.ImprimirAsync(VistaPreviaEtiqueta);

                MostrarMensajeExito("Etiqueta enviada a impresora.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No se pudo imprimir la etiqueta.\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports the labels of one product, or of every checked product, to one or more PDF files
        /// chosen through a save dialog.
        /// </summary>
        [RelayCommand]
        private async Task ExportarEtiquetasPdfAsync()
        {
            if (VistaPreviaEtiqueta is null)
            {
                MessageBox.Show(
                    "Seleccione productos para exportar etiquetas.",
                    "Etiquetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // Instalamos el proveedor de fuentes del repo (Roboto Condensed /
                // Cutive Mono embebidas) una sola vez antes de usar PDFsharp con
                // XFont. En Linux sin fontconfig esto evita FontResolutionException.
                GalneRen.Nucleo.Datos.Reportes.FuenteRecursosProvider.Instalar();

                // The suggested file name is built from the preview's product name, and the dialog
                // starts in the user's Documents folder.
                var dialogo = new SaveFileDialog
                {
                    Title = "Guardar etiquetas",
                    FileName = $"etiqueta_{VistaPreviaEtiqueta.Nombre}.pdf",
                    Filter = "PDF (*.pdf)|*.pdf",
                    InitialDirectory = Environment.GetFolderPath(
                        Environment.SpecialFolder.MyDocuments)
                };

                if (dialogo.ShowDialog() != true)
                    return;

                // The validity period comes from configuration with a default of 7 days, and a
                // value of 0 or less is also replaced with 7. With 7, the validity date is today's
                // date at midnight plus seven days.
                var diasVigencia = EstaConfiguracion.ObtenerInt(EnumConfiguracion.DiasVigenciaEtiqueta, 7);
                if (diasVigencia <= 0) diasVigencia = 7;
                var fechaVigencia = DateTime.Now.Date.AddDays(diasVigencia);

                // Estrategia multi-página: TODAS las copias de TODAS las etiquetas
                // de uno o varios artículos en UN solo PDF (las 40 etiquetas del
                // papel). Si excede MaximoCopiasPorArchivoEtiquetas se parte en
                // varios archivos numerados (_parte2, _parte3, ...). En la
                // práctica casi siempre sale un único archivo.
                var etiquetasAArt = new List<VistaPreviaEtiqueta>();
                // With checked products, each is looked up by ID in ListaArticulos, and checked
                // IDs not found there are skipped. Each one is loaded into the modal, and whatever
                // VistaPreviaEtiqueta holds afterwards is added to the list.
                if (ProductosSeleccionadosEtiquetas.Count > 0)
                {
                    // Selección múltiple — tomar todos los productos seleccionados.
                    foreach (var p in ProductosSeleccionadosEtiquetas)
                    {
                        var prod = ListaArticulos.FirstOrDefault(x => x.ID == p);
                        if (prod is null) continue;
                        CargarProductoEnModalEtiquetas(prod);
                        etiquetasAArt.Add(VistaPreviaEtiqueta!);
                    }
                }
                else
                {
                    // Selección individual (un solo producto).
                    etiquetasAArt.Add(VistaPreviaEtiqueta);
                }

                // The service returns the list of files it wrote, and the success message uses
                // that list's count.
                var archivos = await _servicioEtiquetas.ExportarPdfConsolidadoAsync(
                    dialogo.FileName, etiquetasAArt, fechaVigencia, 1);

                // For a single file, the message reports the total copies summed over all labels,
                // for example two products with 10 and 30 copies give 40.
                MostrarMensajeExito(
                    archivos.Count == 1
                        ? $"Se generó 1 archivo PDF con {etiquetasAArt.Sum(e => e.CantidadCopias)} etiquetas en total."
                        : $"Se generaron {archivos.Count} archivos PDF (uno por artículo) con sus etiquetas.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No se pudieron exportar las etiquetas a PDF.\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills in a barcode. In the editor it copies the trimmed internal reference, and outside
        /// the editor it asks before generating one for the selected catalog product and saving it.
        /// </summary>
        [RelayCommand]
        private async Task GenerarCodigoBarrasInternoAsync()
        {
            if (ProductoEnEdicion is not null)
            {
                var codigoRef = ProductoEnEdicion.ReferenciaInterna?.Trim();
                // The editor path needs a reference first. An empty or whitespace-only reference
                // stops with a message.
                if (string.IsNullOrWhiteSpace(codigoRef))
                {
                    MessageBox.Show("Define un código de referencia antes de generar el código de barras.", "Guardar Producto", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                ProductoEnEdicion.CodigoBarras = codigoRef;
                // The original snapshot gets the same barcode as the edited copy, so the two stay
                // equal on this field.
                ProductoOriginalEnEdicion.CodigoBarras = ProductoEnEdicion.CodigoBarras;
                OnPropertyChanged(nameof(ProductoEnEdicion));
                return;
            }

            if (ProductoSeleccionado == null)
            {
                await _servicioDialogo.MostrarAlertaAsync("Aviso", "Seleccione un artículo en la tabla primero.", "OK");
                return;
            }

            bool confirmado = await _servicioDialogo.MostrarConfirmacionAsync(
                "Generar Código de Barras",
                $"El artículo '{ProductoSeleccionado.Nombre}' no tiene un código de barras válido.\n\n¿Deseas generar uno interno automático?",
                "Generar", "Cancelar");

            if (confirmado)
            {
                // Outside the editor, the trimmed reference is used when present. Otherwise the
                // code is "AT-" followed by a UTC timestamp down to milliseconds, 17 digits.
                string nuevoCodigo = string.IsNullOrWhiteSpace(ProductoSeleccionado.ReferenciaInterna?.Trim())
                    ? $"AT-{DateTimeOffset.UtcNow.ToUniversalTime():yyyyMMddHHmmssfff}"
                    : ProductoSeleccionado.ReferenciaInterna.Trim();

                // The code is saved directly through the service with usuarioId, and the product
                // list is reloaded so the grid shows it.
                await _servicioCatalogoAlmacen.ActualizarCodigoBarrasAsync(ProductoSeleccionado.Id, nuevoCodigo, usuarioId);
                await CargarProductosAsync();

                MostrarMensajeExito("Código de barras generado correctamente.");
            }
        }

        /// <summary>
        /// The reverse of GenerarCodigoBarrasInternoAsync. In the editor the barcode is copied into
        /// the internal reference, and outside it the service generates a new SKU for the selected
        /// product and saves it.
        /// </summary>
        [RelayCommand]
        private async Task GenerarSkuInternoAsync()
        {
            if (ProductoEnEdicion is not null)
            {
                var codigoBarras = ProductoEnEdicion.CodigoBarras?.Trim();
                // The editor path needs a barcode first. An empty or whitespace-only barcode stops
                // with a message.
                if (string.IsNullOrWhiteSpace(codigoBarras))
                {
                    MessageBox.Show("Define un código de barras antes de generar el código de referencia.", "Guardar Producto", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                ProductoEnEdicion.ReferenciaInterna = codigoBarras;
                ProductoOriginalEnEdicion.ReferenciaInterna = ProductoEnEdicion.ReferenciaInterna;
                OnPropertyChanged(nameof(ProductoEnEdicion));
                return;
            }

            if (ProductoSeleccionado == null)
            {
                return;
            }

            try
            {
                // The SKU comes from the service. It is saved as the selected product's internal
                // reference and then shown in the success message.
                string nuevoSku = await _servicioCatalogoAlmacen.GenerarSkuInternoAsync();

                await _servicioCatalogoAlmacen.ActualizarReferenciaInternaAsync(
                    ProductoSeleccionado.Id,
                    nuevoSku,
                    usuarioId);

                await CargarProductosAsync();

                MostrarMensajeExito($"SKU generado: {nuevoSku}");
            }
            catch (Exception ex)
            {
                await _servicioDialogo.MostrarErrorAsync("Error al generar SKU", ex.Message);
            }
        }

        /// <summary>
        /// Saves the preview's barcode either on the main package of the product in the editor or,
        /// through the service, on the matching article or package row.
        /// </summary>
        [RelayCommand]
        private async Task AsignarCodigoBarrasAEtiquetaActualAsync()
        {
            // A preview without an editor preview means the barcode is stored in memory on the
            // editor's packages rather than written to the database here.
            if (VistaPreviaEtiqueta is not null && VistaPreviaEtiquetaEditor is null)
            {
                if (string.IsNullOrWhiteSpace(VistaPreviaEtiqueta.CodigoBarras))
                {
                    MessageBox.Show(
                        "Primero genere el código del empaque.",
                        "Etiquetas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // When no package is marked as main content, one is created and inserted first. It
                // uses Unidad when the product's type is NoAplica, and a measure of 1 when
                // CantidadMedida is null.
                var principal = EmpaquesAdicionales.FirstOrDefault(e => e.EsContenidoPrincipal);
                if (principal is null)
                {
                    principal = new EmpaqueAdicional
                    {
                        TipoEmpaque      = ProductoEnEdicion.TipoEmpaque == TipoEmpaque.NoAplica ? TipoEmpaque.Unidad : ProductoEnEdicion.TipoEmpaque,
                        CantidadMedida   = ProductoEnEdicion.CantidadMedida ?? 1m,
                        EsContenidoPrincipal = true
                    };
                    EmpaquesAdicionales.Insert(0, principal);
                }

                principal.CodigoBarras = VistaPreviaEtiqueta.CodigoBarras.Trim();
                // The original snapshot's package list is replaced with a clone of the current
                // one, so it carries the same barcode afterwards.
                ProductoOriginalEnEdicion.EmpaquesAdicionales = ClonarLista(EmpaquesAdicionales);
                await CargarProductosCatalogoActualAsync();
                MostrarMensajeExito("Código del empaque asignado.");
                LimpiarModalEtiquetas();
                return;
            }

            var esRetail = TipoProductoCatalogoActual == TipoProductoCatalogo.RetailTotal;

            // The matching row depends on type. RetailTotal rows match on ID and internal
            // quantity, with null treated as 0. Other types match on ID and on base versus
            // package, and packages must also match CantidadMedida.
            var producto = ListaArticulos.FirstOrDefault(x =>
                x.ID == VistaPreviaEtiqueta!.ArticuloId &&
                (esRetail
                    ? (x.CantidadInterna ?? 0) == (VistaPreviaEtiqueta.CantidadInterna ?? 0)
                    : (!VistaPreviaEtiqueta.EsEmpaqueAdicional
                        ? !x.EsEmpaqueAdicional
                        : (x.EsEmpaqueAdicional && x.CantidadMedida == VistaPreviaEtiqueta.CantidadMedida))));

            if (producto is null)
            {
                MessageBox.Show(
                    "No se encontró el artículo o empaque para guardar el código de barras.",
                    "Etiquetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The barcode is checked only after the row is found, so a missing row is reported
            // before a missing code.
            if (string.IsNullOrWhiteSpace(VistaPreviaEtiqueta!.CodigoBarras))
            {
                MessageBox.Show(
                    "Primero genere el código del empaque.",
                    "Etiquetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                await _servicioCatalogoAlmacen.ActualizarCodigoBarrasAsync(
                    producto.ID,
                    VistaPreviaEtiqueta.CodigoBarras.Trim(),
                    usuarioId);

                await CargarProductosCatalogoActualAsync();

                MostrarMensajeExito("Código del empaque asignado.");
                // On success the modal's state is cleared, so the next label starts from an empty
                // preview.
                LimpiarModalEtiquetas();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No se pudo guardar el código de barras.\n\n{ex.Message}",
                    "Etiquetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #region GESTIÓN DE GRUPOS

        /// <summary>
        /// Reloads the group list from the service and opens the group management modal. If any
        /// groups exist, the first one is selected.
        /// </summary>
        [RelayCommand]
        private async Task AbrirModalGestionGruposAsync()
        {
            // All three collections are cleared first, so nothing from a previous opening remains.
            GruposDisponibles.Clear();
            ElementosDeGrupo.Clear();
            ElementosDisponibles.Clear();

            var grupos = await _servicioCatalogoAlmacen.ObtenerGruposCatalogoAsync();
            // Groups flagged EsGrupo are added first and then those flagged EsParteDeGrupo, which
            // sets their order in the list.
            foreach (var g in grupos.Where(g => g.EsGrupo))
                GruposDisponibles.Add(g);
            foreach (var g in grupos.Where(g => g.EsParteDeGrupo))
                GruposDisponibles.Add(g);

            if (GruposDisponibles.Count > 0)
                GrupoSeleccionadoEnEdicion = GruposDisponibles[0];
            else
            {
                // With no groups, the editing fields are reset to id 0, not a combo, and maximum
                // 1, and the single-group panel stays hidden.
                GrupoEnEdicionId = 0;
                GrupoEnEdicionEsCombo = false;
                GrupoEnEdicionMax = 1;
                MostrarModalGestionGrupo = false;
            }

            MostrarModalGestionGrupos = true;
        }

        /// <summary>
        /// Closes the modal and resets the editing id, which GuardarGrupoGestionAsync would then
        /// reject as nothing selected. ElementosDisponibles is not cleared here.
        /// </summary>
        [RelayCommand]
        private void CerrarModalGestionGrupos()
        {
            MostrarModalGestionGrupos = false;
            GruposDisponibles.Clear();
            ElementosDeGrupo.Clear();
            GrupoEnEdicionId = 0;
            MostrarModalGestionGrupo = false;
        }

        /// <summary>
        /// Starts a blank group with id 0, not a combo, maximum 1 and no elements, and shows the
        /// editing panel.
        /// </summary>
        [RelayCommand]
        private void NuevoGrupoEnGestion()
        {
            GrupoEnEdicionId = 0;
            GrupoEnEdicionEsCombo = false;
            GrupoEnEdicionMax = 1;
            ElementosDeGrupo.Clear();
            MostrarModalGestionGrupo = true;
        }

        [RelayCommand]
        private async Task EditarGrupoDesdeGestionAsync(DtoGrupoCatalogoItem? grupoSeleccionar)
        {
            // The selection changes only when the parameter is a different group than the one
            // being edited, so clicking the current group keeps its selection.
            if (grupoSeleccionar is not null && grupoSeleccionar.Id != GrupoEnEdicionId)
                GrupoSeleccionadoEnEdicion = grupoSeleccionar;

            if (GrupoSeleccionadoEnEdicion is null) return;

            // The id, combo flag and maximum selection are copied from the selected group before
            // its definitions are loaded, because the load is keyed by GrupoEnEdicionId.
            GrupoEnEdicionId = GrupoSeleccionadoEnEdicion.Id;
            GrupoEnEdicionEsCombo = GrupoSeleccionadoEnEdicion.EsGrupo;
            GrupoEnEdicionMax = GrupoSeleccionadoEnEdicion.MaxSeleccion;

            ElementosDeGrupo.Clear();
            var definiciones = await _servicioCatalogoAlmacen.ObtenerGrupoDefiniciones(GrupoEnEdicionId);

            foreach (var d in definiciones)
            {
                // Per-element flags come from the group itself, the parent. Minimum, maximum and
                // price editing come from the element's own entry in GruposDisponibles, with
                // defaults of 1, 1 and false when it is not listed.
                var padre = GruposDisponibles.FirstOrDefault(p => p.Id == GrupoEnEdicionId);
                var hijo = GruposDisponibles.FirstOrDefault(g => g.Id == d.DatosId);
                ElementosDeGrupo.Add(new DtoElementoGrupoItem
                {
                    GrupoCatalogoId = d.DatosId,
                    EsPadre = d.EsPadre,
                    Nombre = d.Nombre,
                    PrecioVenta = d.PrecioVenta,
                    PermitirPrecioPersonalizado = padre?.PermitirPrecioPersonalizado ?? false,
                    PermitirCantidadMultiple = padre?.PermitirCantidadMultiple ?? false,
                    GrupoHijo = hijo?.CantidadMin ?? 1,
                    GrupoHijoMax = hijo?.CantidadMax ?? 1,
                    GrupoHijoCambiarPrecio = hijo?.EditarPrecio ?? false
                });
            }

            MostrarModalGestionGrupo = true;
        }

        /// <summary>
        /// Opens the element search and fills it with the full product list held in
        /// _todosProductosParaBusqueda, with the search text emptied.
        /// </summary>
        [RelayCommand]
        private void AgregarElementoAGestionGrupo()
        {
            ElementoGrupoBuscador = string.Empty;
            ElementosDisponibles.Clear();
            foreach (var p in _todosProductosParaBusqueda)
                ElementosDisponibles.Add(p);
            MostrarBuscadorElementoGrupo = true;
        }

        /// <summary>
        /// Removes the element from the in-memory list only. The change reaches the database when
        /// GuardarGrupoGestionAsync runs.
        /// </summary>
        [RelayCommand]
        private void EliminarElementoDeGestionGrupo(DtoElementoGrupoItem? item)
        {
            if (item is not null)
                ElementosDeGrupo.Remove(item);
        }

        /// <summary>
        /// Validates the group and its elements, saves them as a combo or as a plain group, then
        /// reloads the catalog and closes the modal.
        /// </summary>
        [RelayCommand]
        private async Task GuardarGrupoGestionAsync()
        {
            // An id of 0 or less, as after NuevoGrupoEnGestion or CerrarModalGestionGrupos, is
            // refused before anything is saved.
            if (GrupoEnEdicionId <= 0)
            {
                await _servicioDialogo.MostrarAlertaAsync("Datos incompletos",
                    "Seleccione un grupo para guardar.");
                return;
            }

            var grupoActual = GruposDisponibles.FirstOrDefault(g => g.Id == GrupoEnEdicionId);
            if (grupoActual is null)
            {
                await _servicioDialogo.MostrarAlertaAsync("Datos incompletos",
                    "No se encontró el grupo seleccionado.");
                return;
            }

            foreach (var e in ElementosDeGrupo)
            {
                // Each element's GrupoHijo must lie between 1 and its GrupoHijoMax. For example,
                // with a maximum of 3, a value of 4 or 0 stops the save and names the element.
                if (e.GrupoHijo < 1 || e.GrupoHijo > e.GrupoHijoMax)
                {
                    await _servicioDialogo.MostrarAlertaAsync("Validación",
                        $"La cantidad máxima para '{e.Nombre}' debe estar entre 1 y {e.GrupoHijoMax}.");
                    return;
                }
            }

            try
            {
                int grupoId;
                if (GrupoEnEdicionEsCombo)
                {
                    // Combos are saved in one call that returns Success, ErrorMessage and GrupoId.
                    // A failed result is shown and stops before the reload.
                    var resultado = await _servicioCatalogoAlmacen.GuardarComboCompletoAsync(
                        GrupoEnEdicionId == 0 ? grupoActual.Nombre : null,
                        grupoActual.ImagenBytes,
                        GrupoEnEdicionMax,
                        ElementosDeGrupo.ToList());

                    if (!resultado.Success)
                    {
                        await _servicioDialogo.MostrarAlertaAsync("Error al guardar", resultado.ErrorMessage!);
                        return;
                    }
                    grupoId = resultado.GrupoId;
                }
                else
                {
                    // Plain groups are saved with EsGrupo false, and their name, image and
                    // permission flags are copied from the listed group.
                    var dto = new DtoGrupoCatalogoItem
                    {
                        Id = GrupoEnEdicionId,
                        Nombre = grupoActual.Nombre,
                        EsGrupo = false,
                        ImagenBytes = grupoActual.ImagenBytes,
                        MaxSeleccion = GrupoEnEdicionMax,
                        PermitirPrecioPersonalizado = grupoActual.PermitirPrecioPersonalizado,
                        PermitirCantidadMultiple = grupoActual.PermitirCantidadMultiple,
                        PermitirMismaBaseEnGrupo = grupoActual.PermitirMismaBaseEnGrupo
                    };

                    grupoId = await _servicioCatalogoAlmacen.GuardarGrupoCatalogoAsync(dto);
                    // The id returned by the save is stamped on every element before the
                    // definitions are synchronised, so all of them point to the saved group.
                    foreach (var e in ElementosDeGrupo)
                        e.GrupoCatalogoId = grupoId;

                    await _servicioCatalogoAlmacen.SincronizarGrupoDefinicionesAsync(grupoId, ElementosDeGrupo.ToList());
                }

                // Only after both paths succeed is the catalog reloaded and the modal closed,
                // which also resets GrupoEnEdicionId.
                await CargarProductosCatalogoActualAsync();
                CerrarModalGestionGrupos();
                MostrarMensajeExito("Grupo guardado correctamente.");
            }
            catch (Exception ex)
            {
                await _servicioDialogo.MostrarErrorAsync("Error al guardar grupo",
                    $"No se pudo guardar el grupo.\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// Deletes a group after confirmation, then removes it from the local list and selects the
        /// next one or resets the editor.
        /// </summary>
        [RelayCommand]
        private async Task EliminarGrupoGestionAsync(DtoGrupoCatalogoItem? grupoSeleccionado)
        {
            if (grupoSeleccionado == null) return;

            var confirmado = await _servicioDialogo.MostrarConfirmacionAsync(
                "Eliminar Grupo",
                $"¿Está seguro de eliminar el grupo/combo \"{grupoSeleccionado.Nombre}\"?",
                "Eliminar", "Cancelar");

            if (!confirmado) return;

            try
            {
                // The delete and the catalog reload run before the local list changes, so if
                // either fails the group stays listed.
                await _servicioCatalogoAlmacen.EliminarGrupoCatalogoAsync(grupoSeleccionado.Id);
                await CargarProductosCatalogoActualAsync();

                GruposDisponibles.Remove(grupoSeleccionado);
                // The first remaining group becomes the selection. If none is left, the fields and
                // elements are reset as in an empty opening.
                if (GruposDisponibles.Count > 0)
                    GrupoSeleccionadoEnEdicion = GruposDisponibles[0];
                else
                {
                    GrupoEnEdicionId = 0;
                    GrupoEnEdicionEsCombo = false;
                    GrupoEnEdicionMax = 1;
                    ElementosDeGrupo.Clear();
                    MostrarModalGestionGrupo = false;
                }

                MostrarMensajeExito("Grupo eliminado.");
            }
            catch (Exception ex)
            {
                await _servicioDialogo.MostrarErrorAsync("Error al eliminar grupo",
                    $"No se pudo eliminar el grupo.\n\n{ex.Message}");
            }
        }

        /// <summary>
        /// Applies the pending recipe changes and then saves the whole product through
        /// GuardarProductoAsync, with its validation and cost log. If the changes are not applied,
        /// nothing is saved.
        /// </summary>
        [RelayCommand]
        private async Task GuardarRecetaCompletaAsync()
        {
            if (!AplicarCambiosRecetaGuardados())
                return;

            try
            {
                await GuardarProductoAsync();
            }
            catch (Exception ex)
            {
                await _servicioDialogo.MostrarErrorAsync(
                    "Error al guardar",
                    $"No se pudo guardar la receta y el producto.\n\n{ex.Message}");
            }
        }

        #endregion GESTIÓN DE GRUPOS
    }
}
