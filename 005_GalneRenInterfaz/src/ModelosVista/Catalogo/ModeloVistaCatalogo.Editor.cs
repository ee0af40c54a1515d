/*
 * Validates and saves the product editor, then closes it and reloads the catalog; it also toggles
 * a product's POS favorite flag. GuardarProductoAsync runs a fixed sequence of checks over the
 * Editor* properties. Hard errors set EditorMensajeError and EditorTieneError and usually switch
 * PestanaEditorActiva to the tab holding the bad field. Soft warnings ask the user through
 * Confirmar and abort quietly if declined. For existing products it compares the current values
 * with snapshot fields (_unidadMedidaOriginal, _esGranelOriginal, _empaque*Original) to explain
 * unit and package changes. Only after every check passes does it build the DTO, save through
 * _servicioCatalogo, sync the image file and price-list entries, and refresh the product and
 * container lists.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo
{
    /// <summary>
    /// The toolkit generates a GuardarProductoCommand from this method. Every press reruns the
    /// whole sequence, so confirmations the user already accepted are asked again on the next
    /// attempt. Each check returns early, so only the first problem found is reported. Tab 0 holds
    /// general data, tab 1 prices and tariffs, and tab 2 the container settings.
    /// </summary>
    [RelayCommand]
    private async Task GuardarProductoAsync()
    {
        // Clears the previous attempt's error. Without this, a stale message would stay visible
        // when the save succeeds or stops at a declined confirmation, since those paths set no
        // message.
        EditorTieneError = false;
        EditorMensajeError = string.Empty;

        // A blank or whitespace-only name is rejected before any price logic runs, and the user is
        // sent back to the general data tab.
        if (string.IsNullOrWhiteSpace(EditorNombre))
        {
            PestanaEditorActiva = 0;
            EditorMensajeError = "El nombre del producto es obligatorio.";
            EditorTieneError = true;
            return;
        }

        // Derives a unit sale price from the package price when no positive sale price was
        // entered, even if EditorHabilitarEmpaque is off. For example, 120.00 / 12 gives 10.00,
        // and 100 / 3 gives 33.33. It runs before the negative checks and the zero-price prompt,
        // so a derived price skips that prompt. The quantity > 0 guard prevents division by zero.
        if (EditorPrecioVenta <= 0 && EditorPrecioEmpaque != null && EditorPrecioEmpaque > 0 && EditorCantidadPorEmpaque > 0)
        {
            EditorPrecioVenta = Math.Round(EditorPrecioEmpaque.Value / EditorCantidadPorEmpaque, 2);
        }

        // Zero cost is allowed; only negative values stop the save. All of the loss comparisons
        // below skip a cost of zero.
        if (EditorPrecioCosto < 0)
        {
            PestanaEditorActiva = 1;
            EditorMensajeError = "El precio de costo no puede ser negativo.";
            EditorTieneError = true;
            return;
        }

        if (EditorPrecioVenta < 0)
        {
            PestanaEditorActiva = 1;
            EditorMensajeError = "El precio de venta no puede ser negativo.";
            EditorTieneError = true;
            return;
        }

        // A null wholesale or offer price means none is set, so it is skipped rather than treated
        // as zero.
        if (EditorPrecioMayoreo != null && EditorPrecioMayoreo < 0)
        {
            PestanaEditorActiva = 1;
            EditorMensajeError = "El precio de mayoreo no puede ser negativo.";
            EditorTieneError = true;
            return;
        }

        if (EditorPrecioOferta != null && EditorPrecioOferta < 0)
        {
            PestanaEditorActiva = 1;
            EditorMensajeError = "El precio de oferta no puede ser negativo.";
            EditorTieneError = true;
            return;
        }

        // Validar rango lógico de fechas de oferta solo si hay precio de oferta activo
        if (EditorPrecioOferta != null && EditorPrecioOferta > 0 && EditorOfertaDesde != null && EditorOfertaHasta != null)
        {
            // Only the date parts are compared, so a start and end on the same day with different
            // times passes. The check is skipped unless both dates are set and the offer price is
            // positive.
            if (EditorOfertaDesde.Value.Date > EditorOfertaHasta.Value.Date)
            {
                PestanaEditorActiva = 1;
                EditorMensajeError = "La fecha de inicio de la oferta no puede ser posterior a la fecha de fin.";
                EditorTieneError = true;
                return;
            }
        }

        // Advertencia: el precio de oferta es mayor o igual al precio de venta
        if (EditorPrecioOferta != null && EditorPrecioOferta > 0 && EditorPrecioVenta > 0 && EditorPrecioOferta >= EditorPrecioVenta)
        {
            // Confirmar returns true for the first button label ("Guardar así"). Declining sends
            // the user to the prices tab without an error message.
            var confirmarOferta = Confirmar(
                "Revisión de Precio de Oferta",
                $"El precio de oferta ({EditorPrecioOferta.Value:C2}) es mayor o igual al precio regular ({EditorPrecioVenta:C2}).\n\n" +
                "Normalmente una oferta tiene un precio menor para incentivar la venta.\n\n" +
                "¿Deseas guardarlo con este precio de oferta o prefieres corregirlo?",
                false,
                "Guardar así",
                "Corregir precio"
            );

            if (!confirmarOferta)
            {
                PestanaEditorActiva = 1;
                return;
            }
        }

        // Advertencia para Precio Cero y Confirmación de Contexto (Liquidación vs Insumo)
        if (EditorPrecioVenta == 0)
        {
            // The wording depends on whether the product is sold at the counter or is an internal
            // supply. The decision to save is the same either way.
            string mensajeCero = EditorDisponibleParaVenta
                ? $"El producto '{EditorNombre}' tiene precio de venta en $0.00.\n\nAl estar disponible para venta, en caja se podrá cobrar a $0.00 (sin costo para el cliente, como cortesía o muestra).\n\n¿Deseas guardarlo con precio en cero o prefieres ponerle un precio?"
                : $"El producto '{EditorNombre}' tiene precio de venta en $0.00.\n\nEstá configurado como insumo o uso interno, por lo que no se venderá solo en mostrador.\n\n¿Deseas guardarlo con precio en cero?";

            bool confirmarCero = Confirmar(
                "¿Guardar con precio en $0.00?",
                mensajeCero,
                false,
                "Sí, guardar en $0.00",
                "Poner precio"
            );

            // Declining returns to the prices tab so a price can be entered. Accepting continues
            // with the sale price still at zero.
            if (!confirmarCero)
            {
                PestanaEditorActiva = 1;
                return;
            }
        }

        // --- Validaciones contextuales y confirmaciones de precios ---

        // 1. Validar si el precio de venta es menor al costo (Incentiva ofertas y promociones)
        if (EditorPrecioVenta > 0 && EditorPrecioCosto > 0 && EditorPrecioVenta < EditorPrecioCosto)
        {
            // The loss is per selling unit. For example, a cost of 15.00 and a price of 12.00
            // shows 3.00 below cost for each EditorUnidad. The check only runs when both values
            // are positive.
            decimal perdidaPorBulto = EditorPrecioCosto - EditorPrecioVenta;
            bool confirmarPerdida = Confirmar(
                "Revisión de precio",
                $"El precio de venta ({EditorPrecioVenta:C2}) es menor que su costo ({EditorPrecioCosto:C2}).\n\n" +
                $"Estarías cobrando {perdidaPorBulto:C2} por debajo de lo que cuesta cada {EditorUnidad}.\n\n" +
                $"Esto es totalmente válido si se trata de una oferta, remate o promoción.\n\n" +
                $"¿Deseas guardarlo con este precio o prefieres revisarlo?",
                false,
                "Guardar con este precio",
                "Revisar precio"
            );

            if (!confirmarPerdida)
            {
                PestanaEditorActiva = 1;
                return;
            }
        }

        // 2. Validar si el precio de oferta es menor al costo
        if (EditorPrecioOferta != null && EditorPrecioOferta > 0 && EditorPrecioCosto > 0 && EditorPrecioOferta < EditorPrecioCosto)
        {
            // Same pattern for the offer price. The loss is measured against the unit cost
            // EditorPrecioCosto, not the regular sale price.
            decimal perdidaOferta = EditorPrecioCosto - EditorPrecioOferta.Value;
            bool confirmarPerdidaOferta = Confirmar(
                "Revisión de precio de oferta",
                $"El precio de oferta ({EditorPrecioOferta.Value:C2}) es menor que su costo ({EditorPrecioCosto:C2}).\n\n" +
                $"Durante el periodo de oferta, estarías cobrando {perdidaOferta:C2} por debajo de lo que cuesta cada {EditorUnidad}.\n\n" +
                $"Esto es totalmente válido si se trata de una liquidación o venta de remate.\n\n" +
                $"¿Deseas guardarlo con este precio de oferta o prefieres revisarlo?",
                false,
                "Guardar con esta oferta",
                "Revisar oferta"
            );

            if (!confirmarPerdidaOferta)
            {
                PestanaEditorActiva = 1;
                return;
            }
        }

        // 3. Validar si el precio de mayoreo es menor al costo
        if (EditorPrecioMayoreo != null && EditorPrecioMayoreo > 0 && EditorPrecioCosto > 0 && EditorPrecioMayoreo < EditorPrecioCosto)
        {
            // The wholesale price is compared with the unit cost. A null or zero wholesale price
            // never triggers this prompt.
            decimal perdidaMayoreo = EditorPrecioCosto - EditorPrecioMayoreo.Value;
            bool confirmarPerdidaMayoreo = Confirmar(
                "Revisión de precio de mayoreo",
                $"El precio de mayoreo ({EditorPrecioMayoreo.Value:C2}) es menor que el costo unitario ({EditorPrecioCosto:C2}).\n\n" +
                $"Al vender por mayoreo, estarías cobrando {perdidaMayoreo:C2} por debajo del costo.\n\n" +
                $"¿Deseas guardarlo así o prefieres revisarlo?",
                false,
                "Guardar con este precio",
                "Revisar mayoreo"
            );

            if (!confirmarPerdidaMayoreo)
            {
                PestanaEditorActiva = 1;
                return;
            }
        }

        // 4. Validar tarifas personalizadas/listas de precios extendidas
        foreach (var tarifa in TarifasPersonalizadasProducto)
        {
            // Tariffs are checked in collection order. A negative tariff is a hard error that
            // stops at that tariff, even if earlier tariffs' below-cost prompts were already
            // accepted. A null tariff price is ignored here and later left out of the price-list
            // sync.
            if (tarifa.Precio != null && tarifa.Precio < 0)
            {
                PestanaEditorActiva = 1;
                EditorMensajeError = $"El precio en la lista '{tarifa.NombreLista}' no puede ser negativo.";
                EditorTieneError = true;
                return;
            }
            
            // A positive tariff below the unit cost needs its own confirmation. Declining any one
            // of them aborts the whole save.
            if (tarifa.Precio != null && tarifa.Precio > 0 && EditorPrecioCosto > 0 && tarifa.Precio < EditorPrecioCosto)
            {
                decimal perdidaTarifa = EditorPrecioCosto - tarifa.Precio.Value;
                bool confirmarPerdidaTarifa = Confirmar(
                    $"Revisión de Tarifa: {tarifa.NombreLista}",
                    $"El precio en la lista '{tarifa.NombreLista}' ({tarifa.Precio.Value:C2}) es menor que su costo ({EditorPrecioCosto:C2}).\n\n" +
                    $"Estarías cobrando {perdidaTarifa:C2} por debajo del costo unitario.\n\n" +
                    $"¿Deseas guardarlo con este precio o prefieres revisarlo?",
                    false,
                    "Guardar con este precio",
                    "Revisar tarifa"
                );

                if (!confirmarPerdidaTarifa)
                {
                    PestanaEditorActiva = 1;
                    return;
                }
            }
        }

        // 5. Validar empaque: precio menor a su costo
        if (EditorHabilitarEmpaque && EditorPrecioEmpaque != null && EditorPrecioEmpaque > 0 && EditorCostoPorEmpaque > 0 && EditorPrecioEmpaque < EditorCostoPorEmpaque)
        {
            // The package price is compared with EditorCostoPorEmpaque, not with the unit cost.
            // Declining goes to the general data tab, where the package fields are. This prompt
            // runs before the package hard checks below, so an accepted prompt can still be
            // followed by an error there.
            decimal perdidaEmpaque = EditorCostoPorEmpaque - EditorPrecioEmpaque.Value;
            bool confirmarPerdidaEmpaque = Confirmar(
                "Revisión de precio del empaque",
                $"El precio del empaque ({EditorPrecioEmpaque.Value:C2}) es menor que su costo ({EditorCostoPorEmpaque:C2}).\n\n" +
                $"Estarías cobrando {perdidaEmpaque:C2} por debajo del costo del empaque.\n\n" +
                $"¿Deseas guardarlo así o prefieres revisarlo?",
                false,
                "Guardar con este precio",
                "Revisar empaque"
            );

            if (!confirmarPerdidaEmpaque)
            {
                PestanaEditorActiva = 0;
                return;
            }
        }

        // Validar cantidad por empaque si está habilitado
        if (EditorHabilitarEmpaque)
        {
            // These package rules apply only while the package is enabled. A disabled package
            // keeps whatever quantity and barcode values it has without validation.
            if (EditorCantidadPorEmpaque <= 0)
            {
                PestanaEditorActiva = 0; // Ir a pestaña de Datos Generales
                EditorMensajeError = "La cantidad contenida en el empaque debe ser mayor a cero.";
                EditorTieneError = true;
                return;
            }

            // A null package price is allowed; only an explicit zero or negative value is
            // rejected.
            if (EditorPrecioEmpaque != null && EditorPrecioEmpaque <= 0)
            {
                PestanaEditorActiva = 0;
                EditorMensajeError = "El precio de venta del empaque cerrado debe ser mayor a cero.";
                EditorTieneError = true;
                return;
            }

            // Evitar colisión de código de barras entre empaque y producto individual
            if (!string.IsNullOrWhiteSpace(EditorCodigoBarrasEmpaque))
            {
                // The comparison trims and ignores case, so " abc1 " and "ABC1" count as the same
                // code. This keeps a scan from being ambiguous between the single item and the
                // package.
                if (!string.IsNullOrWhiteSpace(EditorCodigoBarras) && 
                    string.Equals(EditorCodigoBarrasEmpaque.Trim(), EditorCodigoBarras.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    PestanaEditorActiva = 0;
                    EditorMensajeError = "El código de barras del empaque no puede ser idéntico al código del producto individual.";
                    EditorTieneError = true;
                    return;
                }

                // The package barcode is also checked against the internal code, under the same
                // trimming and case rules.
                if (!string.IsNullOrWhiteSpace(EditorCodigoInterno) && 
                    string.Equals(EditorCodigoBarrasEmpaque.Trim(), EditorCodigoInterno.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    PestanaEditorActiva = 0;
                    EditorMensajeError = "El código de barras del empaque no puede ser idéntico al código interno del producto.";
                    EditorTieneError = true;
                    return;
                }
            }
        }


        // A null maximum means no limit. Only negative values are rejected at this point.
        if (EditorStockMinimo < 0)
        {
            PestanaEditorActiva = 0;
            EditorMensajeError = "El stock mínimo no puede ser menor a cero.";
            EditorTieneError = true;
            return;
        }

        if (EditorStockMaximo != null && EditorStockMaximo < 0)
        {
            PestanaEditorActiva = 0;
            EditorMensajeError = "El stock máximo no puede ser menor a cero.";
            EditorTieneError = true;
            return;
        }

        // A maximum below the minimum is rejected only when both are positive. For example, min 10
        // with max 5 fails, but max 0 passes as if unset.
        if (EditorStockMaximo != null && EditorStockMaximo > 0 && EditorStockMinimo > 0 && EditorStockMaximo < EditorStockMinimo)
        {
            PestanaEditorActiva = 0;
            EditorMensajeError = "El stock máximo no puede ser menor que el stock mínimo.";
            EditorTieneError = true;
            return;
        }


        // Validaciones de integridad de compuesto
        if (EditorEsCompuesto && !PuedeConvertirACompuesto)
        {
            // The message comes from MotivoBloqueoCompuesto and the active tab is left unchanged.
            EditorMensajeError = MotivoBloqueoCompuesto;
            EditorTieneError = true;
            return;
        }

        // Validar envase asociado obligatorio si es retornable
        if (EditorEsRetornable && string.IsNullOrWhiteSpace(EditorEnvaseProductoId))
        {
            // A returnable product must reference a container product by id, and the container
            // settings are on tab 2.
            PestanaEditorActiva = 2;
            EditorMensajeError = "Debes seleccionar el artículo de envase físico asociado para el producto retornable.";
            EditorTieneError = true;
            return;
        }

        // Being a container and requiring a returnable container are mutually exclusive flags.
        if (EditorEsEnvase && EditorEsRetornable)
        {
            PestanaEditorActiva = 2;
            EditorMensajeError = "Un producto no puede ser un envase físico y al mismo tiempo requerir envase retornable.";
            EditorTieneError = true;
            return;
        }

        // --- Advertencia de Descatalogación con Existencias ---
        if (!EditorActivo && EditorStockActual > 0)
        {
            // This prompt only appears when deactivating a product that still has stock.
            var confirmarDescatalogacion = Confirmar(
                "Descatalogar Producto con Existencias",
                $"El producto '{EditorNombre}' aún cuenta con existencias registradas ({EditorStockFormato}).\n\n" +
                "Al descatalogarlo, el artículo quedará fuera de catálogo comercial y no se incluirá en órdenes de compra ni pedidos sugeridos, pero se permitirá liquidar las existencias en ventas.\n\n" +
                "¿Deseas descatalogarlo de todas formas?",
                false,
                "Sí, Descatalogar",
                "Mantener Activo"
            );

            if (!confirmarDescatalogacion)
            {
                // Declining reverts the active flag in the editor and aborts. Without the revert,
                // the next save would hit this prompt again with the unwanted state.
                EditorActivo = true;
                return;
            }
        }

        // --- Advertencia de Cambio de Unidad de Medida y Tipo de Venta ---
        string unidadActual = EditorUnidadSeleccionada?.Nombre ?? (!string.IsNullOrWhiteSpace(EditorUnidadSeleccionada?.Clave) ? EditorUnidadSeleccionada!.Clave : EditorUnidad);
        // The current unit is taken from the selected unit's name, then its key, then
        // EditorUnidad, and defaults to "Pieza". The original also defaults to "Pieza", so an
        // empty original and "pieza" compare as unchanged.
        if (string.IsNullOrWhiteSpace(unidadActual)) unidadActual = "Pieza";
        string originalUnidad = !string.IsNullOrWhiteSpace(_unidadMedidaOriginal) ? _unidadMedidaOriginal : "Pieza";
        
        // The unit comparison ignores case, so "Kg" and "kg" are not treated as a change.
        bool unidadCambio = !string.Equals(originalUnidad, unidadActual, StringComparison.OrdinalIgnoreCase);
        bool granelCambio = _esGranelOriginal != EditorEsGranel;

        // Only existing, saved products get this explanation, since a new product has no prior
        // unit or sale mode. If both the unit and the bulk flag changed, the headline mentions the
        // unit, but the bullets still describe the new bulk mode.
        if (!EditorEsNuevo && !string.IsNullOrWhiteSpace(EditorProductoId) && (unidadCambio || granelCambio))
        {
            var msg = new System.Text.StringBuilder();
            
            if (unidadCambio)
            {
                msg.AppendLine($"¿Deseas cambiar la unidad de medida de '{EditorNombre}' de '{originalUnidad}' a '{unidadActual}'?");
            }
            else
            {
                string modalidad = EditorEsGranel ? "Venta a Granel / Báscula" : "Venta por Unidad Cerrada";
                msg.AppendLine($"¿Deseas cambiar la modalidad de venta de '{EditorNombre}' a '{modalidad}'?");
            }
            
            msg.AppendLine();
            msg.AppendLine("Al aplicar este cambio:");
            
            if (EditorEsGranel)
            {
                msg.AppendLine($"• En la caja de cobro, al registrar este producto se solicitará la cantidad o peso en báscula ({unidadActual}).");
            }
            else
            {
                msg.AppendLine($"• En la caja de cobro, este producto se registrará directamente por unidades enteras ({unidadActual}) sin solicitar báscula.");
            }

            if (EditorStockActual > 0)
            {
                msg.AppendLine($"• El inventario actual ({EditorStockFormato}) comenzará a medirse y descontarse en {unidadActual}.");
            }
            
            msg.AppendLine("• Las ventas y tickets ya cobrados con anterioridad conservan su registro histórico intacto.");

            // Declining aborts with no message and no tab change, leaving the edited values in
            // place.
            var info = Confirmar(
                "Cambiar Unidad de Medida",
                msg.ToString(),
                false,
                "Cambiar Unidad",
                "Cancelar"
            );

            if (!info)
            {
                return;
            }
        }

        // --- Advertencia de Alteración de Empaque ---
        if (!EditorEsNuevo && !string.IsNullOrWhiteSpace(EditorProductoId))
        {
            // The package label falls back from the current purchase package name to the original
            // one, and then to "Empaque".
            string tipoEmpaque = string.IsNullOrWhiteSpace(EditorEmpaqueCompra) ? (_empaqueTipoOriginal ?? "Empaque") : EditorEmpaqueCompra;
            
            // The three flags come from the snapshot taken when the editor opened. Because of the
            // else-if chain, only one prompt is shown, with priority enable > disable > content
            // change. For example, enabling package sales and changing the quantity at once shows
            // only the enable prompt.
            bool habilitoVenta = !_empaquePermiteVentaOriginal && EditorPermiteVentaEmpaque && EditorHabilitarEmpaque;
            bool desactivoVenta = _empaquePermiteVentaOriginal && (!EditorPermiteVentaEmpaque || !EditorHabilitarEmpaque);
            // A content change counts only if the package was already enabled with a positive
            // quantity. Enabling a package for the first time never asks about content.
            bool cambioContenido = EditorHabilitarEmpaque && _empaqueHabilitadoOriginal && _empaqueCantidadOriginal > 0 && EditorCantidadPorEmpaque != _empaqueCantidadOriginal;

            if (habilitoVenta)
            {
                var sbVenta = new System.Text.StringBuilder();
                sbVenta.AppendLine($"¿Deseas habilitar la venta por empaque ({tipoEmpaque}) para '{EditorNombre}'?");
                sbVenta.AppendLine();
                sbVenta.AppendLine("Al aplicar este cambio:");
                // The "0.##" format prints 12 as "12" and 12.5 as "12.5", and drops extra decimals
                // beyond two.
                sbVenta.AppendLine($"• En el mostrador se podrá vender tanto por {unidadActual} como por {tipoEmpaque} cerrado (contiene {EditorCantidadPorEmpaque:0.##} {unidadActual} a {EditorPrecioEmpaque:C2}).");
                sbVenta.AppendLine($"• Al vender un empaque cerrado en mostrador, el sistema descontará automáticamente {EditorCantidadPorEmpaque:0.##} {unidadActual} del inventario principal.");

                bool cAddVenta = Confirmar(
                    "Habilitar Venta por Empaque",
                    sbVenta.ToString(),
                    false,
                    "Habilitar Empaque",
                    "Cancelar"
                );

                if (!cAddVenta)
                {
                    return;
                }
            }
            else if (desactivoVenta)
            {
                var sbVenta = new System.Text.StringBuilder();
                sbVenta.AppendLine($"¿Deseas suspender la venta por empaque ({tipoEmpaque}) para '{EditorNombre}'?");
                sbVenta.AppendLine();
                sbVenta.AppendLine("Al aplicar este cambio:");
                sbVenta.AppendLine($"• En la caja de cobro ya no se podrá vender el empaque cerrado, únicamente se venderá en su presentación individual ({unidadActual}).");
                sbVenta.AppendLine("• Podrás seguir registrando compras de proveedores por empaque para surtir el inventario.");

                bool cRemoveVenta = Confirmar(
                    "Suspender Venta por Empaque",
                    sbVenta.ToString(),
                    false,
                    "Suspender Venta",
                    "Cancelar"
                );

                if (!cRemoveVenta)
                {
                    return;
                }
            }
            else if (cambioContenido)
            {
                var sbContenido = new System.Text.StringBuilder();
                sbContenido.AppendLine($"¿Deseas cambiar el contenido de {tipoEmpaque} de {_empaqueCantidadOriginal:0.##} a {EditorCantidadPorEmpaque:0.##} {unidadActual}?");
                sbContenido.AppendLine();
                sbContenido.AppendLine("Al aplicar este cambio:");
                sbContenido.AppendLine($"• Al registrar compras a proveedores, cada {tipoEmpaque} surtirá {EditorCantidadPorEmpaque:0.##} {unidadActual} al inventario.");
                sbContenido.AppendLine("• Las compras y recepciones registradas anteriormente mantendrán su historial intacto.");

                bool cContenido = Confirmar(
                    "Cambiar Contenido del Empaque",
                    sbContenido.ToString(),
                    false,
                    "Actualizar Contenido",
                    "Cancelar"
                );

                if (!cContenido)
                {
                    return;
                }
            }
        }

        // The DTO is built only after every check and confirmation has passed, from the editor's
        // current state, which includes any derived sale price.
        var dto = ConstruirDtoGuardarProducto();

        try
        {
            // On success, resultado.Datos carries the product id. That id is needed for the image
            // and price-list steps, because a new product has no id until this call.
            var resultado = await _servicioCatalogo.GuardarProductoAsync(dto, true);
            if (resultado.IsExito)
            {
                string prodId = resultado.Datos;

                // Image work happens only when the image was changed in this editing session. A
                // new path with loaded bytes is uploaded, an empty path deletes the stored image,
                // and a path without bytes does nothing. An exception here reaches the outer
                // catch, so the product is already saved but an error is shown and the editor
                // stays open.
                if (_editorImagenFueModificada && !string.IsNullOrEmpty(prodId))
                {
                    if (!string.IsNullOrWhiteSpace(EditorImagenPath) && _editorImagenBytesParaGuardar != null)
                    {
                        string nombreArchivo = Path.GetFileName(EditorImagenPath);
                        await _servicioCatalogo.GuardarImagenProductoAsync(prodId, nombreArchivo, _editorImagenBytesParaGuardar);
                    }
                    else if (string.IsNullOrWhiteSpace(EditorImagenPath))
                    {
                        await _servicioCatalogo.EliminarImagenProductoAsync(prodId);
                    }

                    // The previous local copy is deleted by file name from the app's local data
                    // image folder, and only when the path actually changed. A failed delete is
                    // logged at debug level and does not affect the save.
                    if (!string.IsNullOrWhiteSpace(_editorImagenAnteriorPath) && 
                        !string.Equals(_editorImagenAnteriorPath, EditorImagenPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string folderPath = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "GalneRen", "Imagenes", "Productos");
                            string anteriorFileName = Path.GetFileName(_editorImagenAnteriorPath);
                            string fullPathAnterior = Path.Combine(folderPath, anteriorFileName);

                            if (File.Exists(fullPathAnterior))
                            {
                                File.Delete(fullPathAnterior);
                            }
                        }
                        catch (Exception exCleanup)
                        {
                            Log.Debug(exCleanup, "No se pudo eliminar la imagen anterior del producto en {RutaImagen}", _editorImagenAnteriorPath);
                        }
                    }

                    // Resets the pending image state so a later save of the same editor does not
                    // upload or delete again.
                    _editorImagenFueModificada = false;
                    _editorImagenBytesParaGuardar = null;
                    _editorImagenAnteriorPath = null;
                }

                // Price-list sync is skipped without notice when the repository or session is
                // missing, or the save returned no id.
                if (_repositorioListas != null && !string.IsNullOrEmpty(prodId) && _sesion != null)
                {
                    try
                    {
                        var listas = await _repositorioListas.ListarPorNegocioAsync(_sesion.NegocioId, true);
                        var dictPrecios = new Dictionary<string, int>();

                        // The base list is the one marked default, or else the one with Orden 1.
                        // The selected branch's default list overrides it when that id exists
                        // among the loaded lists.
                        var lDefault = listas.FirstOrDefault(l => l.EsPredeterminada) ?? listas.FirstOrDefault(l => l.Orden == 1);
                        var sucLDefault = SucursalSeleccionada?.ListaPrecioDefaultId;
                        var lSucursal = string.IsNullOrEmpty(sucLDefault)
                            ? lDefault
                            : listas.FirstOrDefault(l => l.ListaId == sucLDefault) ?? lDefault;

                        if (lSucursal != null && EditorPrecioVenta > 0)
                        {
                            // Prices are stored as integer cents. For example, 12.50 becomes 1250,
                            // and 12.345 becomes 1234.5, which Math.Round rounds to even as 1234.
                            // A zero sale price writes nothing to the base list.
                            dictPrecios[lSucursal.ListaId] = (int)Math.Round(EditorPrecioVenta * 100);
                        }

                        // Tariffs are written after the base price, so a tariff for the same
                        // ListaId overwrites the sale price in the dictionary.
                        foreach (var tarifa in TarifasPersonalizadasProducto)
                        {
                            if (tarifa.Precio != null && tarifa.Precio > 0)
                            {
                                dictPrecios[tarifa.ListaId] = (int)Math.Round(tarifa.Precio.Value * 100);
                            }
                        }

                        if (dictPrecios.Count > 0)
                        {
                            await _repositorioListas.GuardarPreciosMultiplesAsync(prodId, dictPrecios);
                        }

                        // Removals run after the upserts. Any exception in this block abandons the
                        // remaining steps and only logs a warning, while the product save still
                        // counts as successful.
                        foreach (string listaId in _listasEliminadasParaGuardar)
                        {
                            await _repositorioListas.EliminarPrecioProductoAsync(listaId, prodId);
                        }
                    }
                    catch (Exception exTarifas)
                    {
                        Log.Warning(exTarifas, "[CATALOGO] Error al sincronizar tarifas para {ProdId}", prodId);
                    }
                }

                // The editor closes before the reloads so the refreshed list is visible. The
                // notification shows the service's own success message.
                MostrarEditor = false;
                await CargarProductosAsync();
                await CargarEnvasesDisponiblesAsync();
                MostrarNotificacion(resultado.Mensaje);
            }
            else
            {
                // For a failed save, the message text decides which tab to show. The keywords are
                // checked in order, so a message that mentions both "nombre" and "precio" goes to
                // tab 0. A message with no keyword leaves the tab unchanged.
                EditorMensajeError = resultado.Mensaje;
                EditorTieneError = true;
                // Redirigir la pestaña activa al origen del error si es posible
                if (resultado.Mensaje.Contains("código", StringComparison.OrdinalIgnoreCase) || 
                    resultado.Mensaje.Contains("sku", StringComparison.OrdinalIgnoreCase) ||
                    resultado.Mensaje.Contains("nombre", StringComparison.OrdinalIgnoreCase))
                {
                    PestanaEditorActiva = 0; // Datos Generales
                }
                else if (resultado.Mensaje.Contains("precio", StringComparison.OrdinalIgnoreCase) || 
                         resultado.Mensaje.Contains("costo", StringComparison.OrdinalIgnoreCase) ||
                         resultado.Mensaje.Contains("oferta", StringComparison.OrdinalIgnoreCase) ||
                         resultado.Mensaje.Contains("mayoreo", StringComparison.OrdinalIgnoreCase))
                {
                    PestanaEditorActiva = 1; // Precios y Tarifas
                }
            }
        }
        catch (Exception ex)
        {
            // This catches exceptions from the save call, the image calls and the reloads. The
            // text is shown in the editor instead of propagating to the command.
            EditorMensajeError = "Error al guardar producto: " + ex.Message;
            EditorTieneError = true;
        }
    }

    /// <summary>
    /// Toggles the product's POS favorite state through the service and reloads the catalog on
    /// success. A failed result shows nothing.
    /// </summary>
    [RelayCommand]
    public async Task AlternarFavoritoAsync(DtoProductoCatalogo? producto)
    {
        // A null parameter, such as a command fired with no item bound, is ignored.
        if (producto == null) return;

        var resultado = await _servicioCatalogo.AlternarFavoritoAsync(producto.ProductoId);
        if (resultado.IsExito)
        {
            await CargarProductosAsync();
            // The text is chosen from EsFavorito on the item passed in. True produces the
            // "removed" message, because the toggle turns an existing favorite off.
            MostrarNotificacion(producto.EsFavorito ? "[OK] Producto retirado de favoritos POS" : "[OK] Producto fijado en favoritos POS");
        }
    }
}
