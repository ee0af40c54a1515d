/*
 * Drives the catalog's product detail modal, plus a few packaging-option helpers.
 * AbrirDetalleProductoAsync resets the modal state, reads the costing preference and computes
 * price, cost and margin figures. It also sets the stock traffic light and shows the modal, then
 * loads stock, kardex and purchase history from the inventory and purchases services. The computed
 * SAT, tax and label properties have no change notification of their own, so
 * NotificarMetricasDetalle raises PropertyChanged for them after the product or stock is loaded.
 * Kardex and purchase results are kept as full lists and filtered into new bound collections.
 * Kardex dates go into the service query, while purchase dates are applied locally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    // ========================================================================
    // PROPIEDADES DE BINDEO DERIVADAS DEL CATÁLOGO SAT (PARA EL DETALLE)
    // ========================================================================
    public string DetalleSatClaveProdServNombre
    {
        get
        {
            // A missing key and 01010101 share one label, so a product without a key reads the
            // same as one saved with that code.
            string? clave = DetalleProducto?.ClaveProdServSat;
            if (string.IsNullOrWhiteSpace(clave) || clave == "01010101")
                return "Genérico comercial (No existe en catálogo)";
            return "Código de producto registrado";
        }
    }

    /// <summary>
    /// Falls back to H87, the same code the text variant shows for an empty unit.
    /// </summary>
    public string DetalleSatClaveUnidadCodigo
    {
        get
        {
            // Whitespace-only values count as empty, so the default is returned rather than
            // blanks.
            if (!string.IsNullOrWhiteSpace(DetalleProducto?.ClaveUnidadSat))
                return DetalleProducto!.ClaveUnidadSat!;
            return "H87";
        }
    }

    public string DetalleSatClaveUnidadNombre
    {
        get
        {
            // Known unit codes get their own label. Any other non-empty code gets a generic label,
            // and null or blank gets the default piece label.
            string? unidad = DetalleProducto?.ClaveUnidadSat;
            return unidad switch
            {
                "H87" => "Pieza (Unidad indivisible)",
                "KGM" => "Kilogramo (Peso a granel)",
                "LTR" => "Litro (Volumen líquido)",
                "MTR" => "Metro (Longitud)",
                "E48" => "Unidad de servicio (Mano de obra)",
                "XBX" => "Caja (Empaque embalado)",
                "XPK" => "Paquete (Presentación agrupada)",
                "SET" => "Conjunto / Juego",
                "ACT" => "Actividad",
                _ => string.IsNullOrWhiteSpace(unidad) ? "Pieza (Por defecto)" : "Unidad SAT registrada"
            };
        }
    }

    /// <summary>
    /// Falls back to 02 when the product has no tax-object code, matching the default branch of the
    /// name and text properties.
    /// </summary>
    public string DetalleSatObjetoImpuestoCodigo
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DetalleProducto?.ObjetoImpuestoSat))
                return DetalleProducto!.ObjetoImpuestoSat!;
            return "02";
        }
    }

    public string DetalleSatObjetoImpuestoNombre
    {
        get
        {
            string? objeto = DetalleProducto?.ObjetoImpuestoSat;
            // Any value outside 01–04, including null, falls into the generic "subject to tax"
            // label.
            return objeto switch
            {
                "01" => "No objeto de impuesto",
                "02" => "Sí objeto de impuesto (Aplica IVA / IEPS)",
                "03" => "Sí objeto, sin desglose obligado",
                "04" => "Sí objeto, no causa impuesto",
                _ => "Sí objeto de impuesto"
            };
        }
    }

    /// <summary>
    /// Example: name IVA with 16 gives "IVA (16%)", and 16.50 gives "IVA (16.5%)" because the 0.##
    /// format drops trailing zeros. A zero or negative percentage shows the name alone.
    /// </summary>
    public string DetalleImpuestoVentaBadge
    {
        get
        {
            // No tax name is shown as zero rate or exempt, whatever the percentage holds.
            if (string.IsNullOrWhiteSpace(DetalleProducto?.ImpuestoVentaNombre))
                return "Tasa 0% / Exento";
            if (DetalleProducto!.ImpuestoVentaPorcentaje > 0)
                return $"{DetalleProducto.ImpuestoVentaNombre} ({DetalleProducto.ImpuestoVentaPorcentaje:0.##}%)";
            return DetalleProducto.ImpuestoVentaNombre!;
        }
    }

    public string DetalleImpuestoCompraBadge
    {
        get
        {
            // Same rules as the sale badge, but a missing purchase tax name reads "Sin Impuesto".
            if (string.IsNullOrWhiteSpace(DetalleProducto?.ImpuestoCompraNombre))
                return "Sin Impuesto";
            if (DetalleProducto!.ImpuestoCompraPorcentaje > 0)
                return $"{DetalleProducto.ImpuestoCompraNombre} ({DetalleProducto.ImpuestoCompraPorcentaje:0.##}%)";
            return DetalleProducto.ImpuestoCompraNombre!;
        }
    }

    public bool DetalleTieneDescripcion => !string.IsNullOrWhiteSpace(DetalleProducto?.Descripcion);

    /// <summary>
    /// Unlike the Nombre variant, this prefixes the code itself. An empty key still displays
    /// 01010101.
    /// </summary>
    public string DetalleSatClaveProdServTexto
    {
        get
        {
            string? clave = DetalleProducto?.ClaveProdServSat;
            if (string.IsNullOrWhiteSpace(clave) || clave == "01010101")
                return "01010101 - No existe en el catálogo (Genérico comercial)";
            return $"{clave} - Código de producto registrado";
        }
    }

    public string DetalleSatClaveUnidadTexto
    {
        get
        {
            string? unidad = DetalleProducto?.ClaveUnidadSat;
            // The default branch echoes an unknown code followed by a generic suffix, and an empty
            // one is shown as H87.
            return unidad switch
            {
                "H87" => "H87 - Pieza (Unidad indivisible)",
                "KGM" => "KGM - Kilogramo (Peso a granel)",
                "LTR" => "LTR - Litro (Volumen líquido)",
                "MTR" => "MTR - Metro (Longitud)",
                "E48" => "E48 - Unidad de servicio (Servicios/Mano de obra)",
                "XBX" => "XBX - Caja (Empaque embalado)",
                "XPK" => "XPK - Paquete (Presentación agrupada)",
                "SET" => "SET - Conjunto / Juego",
                "ACT" => "ACT - Actividad",
                _ => string.IsNullOrWhiteSpace(unidad) ? "H87 - Pieza (Por defecto)" : unidad + " - Unidad SAT"
            };
        }
    }

    public string DetalleSatObjetoImpuestoTexto
    {
        get
        {
            string? objeto = DetalleProducto?.ObjetoImpuestoSat;
            // The default text reports 02, consistent with DetalleSatObjetoImpuestoCodigo's
            // fallback.
            return objeto switch
            {
                "01" => "01 - No objeto de impuesto",
                "02" => "02 - Sí objeto de impuesto (Aplica IVA / IEPS según tasa)",
                "03" => "03 - Sí objeto del impuesto y no obligado al desglose",
                "04" => "04 - Sí objeto del impuesto y no causa impuesto",
                _ => "02 - Sí objeto de impuesto"
            };
        }
    }

    /// <summary>
    /// An em dash marks a missing SKU so the field is never blank in the modal.
    /// </summary>
    public string DetalleSkuVisible
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DetalleProducto?.Sku))
                return DetalleProducto!.Sku!;
            return "—";
        }
    }

    public string DetalleCodigoBarrasVisible
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DetalleProducto?.CodigoBarras))
                return DetalleProducto!.CodigoBarras!;
            return "Sin Código";
        }
    }

    /// <summary>
    /// These three labels include the active branch name when there is one and fall back to a
    /// generic title otherwise.
    /// </summary>
    public string DetalleEtiquetaExistenciaSucursal
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SucursalActivaNombre))
                return $"Existencia ({SucursalActivaNombre})";
            return "Existencia en Tienda";
        }
    }

    public string TituloKardexDetalle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SucursalActivaNombre))
                return $"Kardex ({SucursalActivaNombre})";
            return "Kardex de Inventario";
        }
    }

    public string TituloComprasDetalle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SucursalActivaNombre))
                return $"Compras ({SucursalActivaNombre})";
            return "Historial de Compras";
        }
    }

    // ========================================================================
    // COMANDOS RELAY PARA EL MODAL DE DETALLE
    // ========================================================================

    [RelayCommand]
    public async Task AbrirDetalleProductoAsync(DtoProductoCatalogo? producto)
    {
        // A null argument leaves the modal and all detail state untouched.
        if (producto == null) return;

        // The product is assigned first because the computed properties and the later loads all
        // read DetalleProducto.
        DetalleProducto = producto;
        // Every opening starts on the first tab.
        PestanaDetalleSeleccionada = 0;

        // Limpiar colecciones para evitar rastros del artículo anterior
        DetalleKardex.Clear();
        // Both the bound collections and the full backing lists are cleared, so a slow or failed
        // load cannot show the previous product's rows.
        DetalleCompras.Clear();
        _todosMovimientosKardexDetalle.Clear();
        _todasComprasDetalle.Clear();

        // Restaurar periodos por defecto
        DateTime hoy = DateTime.Today;
        // Both tabs are reset to the last seven days through today. That is eight calendar days,
        // counting both ends.
        DetalleKardexPeriodoActivo = "semana";
        DetalleKardexFechaInicio = hoy.AddDays(-7);
        DetalleKardexFechaFin = hoy;
        DetalleKardexTextoFiltro = string.Empty;

        DetalleComprasPeriodoActivo = "semana";
        DetalleComprasFechaInicio = hoy.AddDays(-7);
        DetalleComprasFechaFin = hoy;
        DetalleComprasTextoFiltro = string.Empty;

        // Cálculo de utilidad en pesos
        decimal precioVenta = producto.PrecioVenta;
        decimal costo = producto.PrecioCosto;
        // Clamped at zero, so a cost above the price gives 0 rather than a negative profit.
        // Example: price 100, cost 75 gives 25.
        DetalleUtilidadPesos = Math.Max(0, precioVenta - costo);

        // Consultar preferencia de método de costeo
        await CargarMetodoCosteoConfiguradoAsync();

        // Configurar los colores semáforo y etiquetas según el método elegido
        ActualizarSemaforoDetalle(producto.StockActual, 5, producto.EsServicio, producto.EsCompuesto);
        NotificarMetricasDetalle();

        // Abrir el modal
        MostrarModalDetalle = true;

        // Consultar Kardex y Compras de forma asíncrona
        await CargarDatosFichaDetalleAsync(producto.ProductoId);
    }

    public async Task CargarMetodoCosteoConfiguradoAsync()
    {
        try
        {
            // Anything other than costo_promedio, compared ignoring case and including null,
            // selects ultimo_costo.
            string? metodo = await _servicioCatalogo.ObtenerPreferenciaAsync("inventario_metodo_costeo");
            DetalleMetodoCosteoClave = string.Equals(metodo, "costo_promedio", StringComparison.OrdinalIgnoreCase)
                ? "costo_promedio"
                : "ultimo_costo";
        }
        catch (Exception ex)
        {
            // On failure DetalleMetodoCosteoClave keeps whatever value it already had.
            Serilog.Log.Warning("Error al consultar preferencia inventario_metodo_costeo: {Ex}", ex.Message);
        }
    }

    /// <summary>
    /// Recomputes all price, cost and margin figures from DetalleProducto and the costing method,
    /// then raises change notifications for the getter-only properties that depend on them.
    /// </summary>
    private void NotificarMetricasDetalle()
    {
        DetallePrecioVenta = DetalleProducto?.PrecioVenta ?? 0;
        DetalleUltimoCosto = DetalleProducto?.PrecioCosto ?? 0;
        // A missing product turns every figure into 0.
        DetalleCostoPromedio = DetalleProducto?.CostoPromedio ?? 0;

        // Determinar cuál es el costo activo
        if (string.Equals(DetalleMetodoCosteoClave, "costo_promedio", StringComparison.OrdinalIgnoreCase))
        {
            DetalleMetodoCosteoTexto = "Costo Promedio";
            DetalleEtiquetaCostoActivo = "Costo Promedio:";
            // A zero or negative average cost falls back to the last cost, so products without an
            // average still get a margin.
            DetalleCostoActivo = DetalleCostoPromedio > 0 ? DetalleCostoPromedio : DetalleUltimoCosto;
        }
        else
        {
            DetalleMetodoCosteoTexto = "Último Costo";
            DetalleEtiquetaCostoActivo = "Último Costo:";
            DetalleCostoActivo = DetalleUltimoCosto;
        }

        // Profit is clamped at zero, but the margin below is not. Example: price 100, cost 120
        // gives profit 0 and margin -20.0%.
        DetalleGananciaActiva = Math.Max(0, DetallePrecioVenta - DetalleCostoActivo);
        // A zero price yields a 0 margin instead of dividing by zero. Example: price 80, cost 60
        // gives (20/80)*100 = 25.0.
        DetalleMargenActivoPorcentaje = DetallePrecioVenta > 0
            ? Math.Round(((DetallePrecioVenta - DetalleCostoActivo) / DetallePrecioVenta) * 100, 1)
            : 0;
        DetalleMargenBadgeTexto = $"{DetalleMargenActivoPorcentaje:N1}% margen";

        // The effective figures are copied from the active ones, and the dual-costing flag is
        // always false here.
        DetalleTieneCosteoDualDiferente = false;
        DetalleCostoEfectivo = DetalleCostoActivo;
        DetalleGananciaEfectiva = DetalleGananciaActiva;
        DetalleMargenEfectivoPorcentaje = DetalleMargenActivoPorcentaje;

        // The last-cost margin is computed separately so it can be shown next to the active
        // method's margin.
        DetalleGananciaUltimoCosto = Math.Max(0, DetallePrecioVenta - DetalleUltimoCosto);
        DetalleMargenUltimoCostoPorcentaje = DetallePrecioVenta > 0
            ? Math.Round(((DetallePrecioVenta - DetalleUltimoCosto) / DetallePrecioVenta) * 100, 1)
            : 0;

        // These properties are plain getters over DetalleProducto and SucursalActivaNombre, so
        // bindings only refresh when they are named here.
        OnPropertyChanged(nameof(DetalleSkuVisible));
        OnPropertyChanged(nameof(DetalleCodigoBarrasVisible));
        OnPropertyChanged(nameof(DetalleSatClaveProdServTexto));
        OnPropertyChanged(nameof(DetalleSatClaveUnidadTexto));
        OnPropertyChanged(nameof(DetalleSatObjetoImpuestoTexto));
        OnPropertyChanged(nameof(DetalleSatClaveProdServCodigo));
        OnPropertyChanged(nameof(DetalleSatClaveProdServNombre));
        OnPropertyChanged(nameof(DetalleSatClaveUnidadCodigo));
        OnPropertyChanged(nameof(DetalleSatClaveUnidadNombre));
        OnPropertyChanged(nameof(DetalleSatObjetoImpuestoCodigo));
        OnPropertyChanged(nameof(DetalleSatObjetoImpuestoNombre));
        OnPropertyChanged(nameof(DetalleImpuestoVentaBadge));
        OnPropertyChanged(nameof(DetalleImpuestoCompraBadge));
        OnPropertyChanged(nameof(DetalleTieneDescripcion));
        OnPropertyChanged(nameof(DetalleEtiquetaExistenciaSucursal));
        OnPropertyChanged(nameof(TituloKardexDetalle));
        OnPropertyChanged(nameof(TituloComprasDetalle));
    }

    /// <summary>
    /// Service and composite products are checked first and return early, so their stock quantity
    /// never affects the color, badge variant or text.
    /// </summary>
    private void ActualizarSemaforoDetalle(decimal stockActual, decimal stockMinimo, bool esServicio, bool esCompuesto)
    {
        if (esServicio)
        {
            DetalleStockSemaforoColor = "#3B82F6";
            DetalleStockVarianteBadge = "info";
            DetalleStockEstadoTexto = "Servicio";
            return;
        }

        if (esCompuesto)
        {
            DetalleStockSemaforoColor = "#8B5CF6";
            DetalleStockVarianteBadge = "purpura";
            DetalleStockEstadoTexto = "Receta";
            return;
        }

        // Zero or negative stock is "Agotado". Stock up to and including the minimum is "Stock
        // Bajo".
        if (stockActual <= 0)
        {
            DetalleStockSemaforoColor = "#EF4444";
            DetalleStockVarianteBadge = "peligro";
            DetalleStockEstadoTexto = "Agotado";
        }
        else if (stockActual <= stockMinimo)
        {
            DetalleStockSemaforoColor = "#F59E0B";
            DetalleStockVarianteBadge = "advertencia";
            DetalleStockEstadoTexto = "Stock Bajo";
        }
        else
        {
            DetalleStockSemaforoColor = "#10B981";
            DetalleStockVarianteBadge = "exito";
            DetalleStockEstadoTexto = "Optimo";
        }
    }

    private async Task CargarDatosFichaDetalleAsync(string productoId)
    {
        // A null branch id is passed through to the services as is.
        string? sucursalId = SucursalSeleccionada?.SucursalId;

        // Cargar existencia por sucursal
        if (_servicioInventario != null)
        {
            try
            {
                // The branch-specific stock replaces the initial estimate. The traffic light is
                // recomputed with the stock record's quantity and minimum, and the service flag
                // still comes from the product.
                ResultadoOperacion<DtoStockProducto> stockRes = await _servicioInventario.ObtenerStockProductoAsync(productoId, sucursalId);
                if (stockRes.IsExito && stockRes.Datos != null)
                {
                    DetalleStock = stockRes.Datos;
                    ActualizarSemaforoDetalle(stockRes.Datos.Cantidad, stockRes.Datos.CantidadMin, DetalleProducto?.EsServicio ?? false, stockRes.Datos.EsCompuesto);
                    // Called again so bindings that depend on the product refresh after the stock
                    // load.
                    NotificarMetricasDetalle();
                }
            }
            catch (Exception ex)
            {
                // A stock failure is only logged. The kardex load below still runs.
                Serilog.Log.Warning(ex, "No se pudo cargar el stock del producto {ProductoId} para el detalle del catálogo", productoId);
            }

            // The kardex is loaded only when an inventory service exists. Purchases are loaded
            // independently of it.
            await RecargarDetalleKardexAsync();
        }

        if (_servicioCompras != null)
        {
            await RecargarDetalleComprasAsync();
        }
    }

    // ========================================================================
    // LOGICA DE PESTAÑAS Y FILTROS DE KARDEX / COMPRAS
    // ========================================================================

    [RelayCommand]
    public void CambiarPeriodoDetalleKardex(string? periodo)
    {
        // Only records the period, lowercased; null becomes semana. No dates change and nothing is
        // reloaded here.
        DetalleKardexPeriodoActivo = periodo?.ToLowerInvariant() ?? "semana";
    }

    /// <summary>
    /// Maps a period keyword to a date range and reloads the kardex. Null means mes, and an unknown
    /// keyword leaves the dates unchanged but still reloads.
    /// </summary>
    private async Task AplicarCambioPeriodoKardexAsync(string? periodo)
    {
        string p = periodo?.ToLowerInvariant() ?? "mes";
        DateTime hoy = DateTime.Today;

        switch (p)
        {
            case "hoy":
                DetalleKardexFechaInicio = hoy;
                DetalleKardexFechaFin = hoy;
                break;
            case "ayer":
                DetalleKardexFechaInicio = hoy.AddDays(-1);
                DetalleKardexFechaFin = hoy.AddDays(-1);
                break;
            case "semana":
                DetalleKardexFechaInicio = hoy.AddDays(-7);
                DetalleKardexFechaFin = hoy;
                break;
            case "mes":
                // From the first of the current month to today. For example, on the 15th that
                // covers 15 days.
                DetalleKardexFechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
                DetalleKardexFechaFin = hoy;
                break;
            case "todos":
                DetalleKardexFechaInicio = hoy.AddYears(-1);
                DetalleKardexFechaFin = hoy;
                break;
        }

        await RecargarDetalleKardexAsync();
    }

    [RelayCommand]
    public async Task RecargarDetalleKardexAsync()
    {
        // Without a service or an open product this returns without touching the loading flag or
        // the lists.
        if (_servicioInventario == null || DetalleProducto == null) return;
        CargandoDetalleKardex = true;

        try
        {
            string? sucursalId = SucursalSeleccionada?.SucursalId;
            // The date range is applied by the service. At most 500 movements are requested.
            var kardexRes = await _servicioInventario.ObtenerKardexAsync(
                DetalleProducto.ProductoId,
                DetalleKardexFechaInicio,
                DetalleKardexFechaFin,
                limite: 500,
                sucursalId: sucursalId);

            // An unsuccessful result becomes an empty list, so the tab shows no movements instead
            // of stale ones.
            _todosMovimientosKardexDetalle = kardexRes.IsExito && kardexRes.Datos != null
                ? kardexRes.Datos.ToList()
                : new List<DtoItemKardex>();

            // Re-applies the current text filter to the freshly loaded list.
            AplicarFiltroDetalleKardex();
        }
        catch (Exception ex)
        {
            // On an exception the previous full list and bound collection stay as they were.
            Serilog.Log.Warning(ex, "No se pudo cargar el kardex del producto {ProductoId}", DetalleProducto?.ProductoId);
        }
        finally
        {
            // Cleared in finally so the loading indicator turns off even when the query throws.
            CargandoDetalleKardex = false;
        }
    }

    private void AplicarFiltroDetalleKardex()
    {
        // The text is trimmed, and a row matches when any of note, type or user name contains it,
        // ignoring case.
        string? filtro = DetalleKardexTextoFiltro?.Trim();
        IEnumerable<DtoItemKardex> filtrados = _todosMovimientosKardexDetalle;

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            filtrados = filtrados.Where(m =>
                (m.Nota != null && m.Nota.Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                (m.Tipo != null && m.Tipo.Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                (m.UsuarioNombre != null && m.UsuarioNombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)));
        }

        // A new collection is assigned rather than edited in place, and TieneMovimientosKardex is
        // notified alongside it.
        DetalleKardex = new ObservableCollection<DtoItemKardex>(filtrados);
        OnPropertyChanged(nameof(TieneMovimientosKardex));
    }

    [RelayCommand]
    public void CambiarPeriodoDetalleCompras(string? periodo)
    {
        // Like the kardex variant, this only stores the lowercased period, and null means semana.
        DetalleComprasPeriodoActivo = periodo?.ToLowerInvariant() ?? "semana";
    }

    private void AplicarCambioPeriodoCompras(string? periodo)
    {
        string p = periodo?.ToLowerInvariant() ?? "todos";
        DateTime hoy = DateTime.Today;

        switch (p)
        {
            case "hoy":
                DetalleComprasFechaInicio = hoy;
                DetalleComprasFechaFin = hoy;
                break;
            case "ayer":
                DetalleComprasFechaInicio = hoy.AddDays(-1);
                DetalleComprasFechaFin = hoy.AddDays(-1);
                break;
            case "semana":
                DetalleComprasFechaInicio = hoy.AddDays(-7);
                DetalleComprasFechaFin = hoy;
                break;
            case "mes":
                DetalleComprasFechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
                DetalleComprasFechaFin = hoy;
                break;
            case "todos":
                DetalleComprasFechaInicio = hoy.AddYears(-1);
                DetalleComprasFechaFin = hoy;
                break;
        }

        AplicarFiltroDetalleCompras();
    }

    [RelayCommand]
    public async Task RecargarDetalleComprasAsync()
    {
        if (_servicioCompras == null || DetalleProducto == null) return;
        CargandoDetalleCompras = true;

        try
        {
            string? sucursalId = SucursalSeleccionada?.SucursalId;
            // The purchase query takes no dates. Up to 500 purchases for the branch are fetched,
            // and the date range is applied afterwards in AplicarFiltroDetalleCompras.
            var compraRes = await _servicioCompras.ObtenerComprasPorProductoAsync(DetalleProducto.ProductoId, limite: 500, sucursalId: sucursalId);

            // A failed result empties the history, while an exception below keeps the previous
            // one.
            _todasComprasDetalle = compraRes.IsExito && compraRes.Datos != null
                ? compraRes.Datos.ToList()
                : new List<DtoHistorialCompraProducto>();

            AplicarFiltroDetalleCompras();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudieron cargar las compras del producto {ProductoId}", DetalleProducto?.ProductoId);
        }
        finally
        {
            CargandoDetalleCompras = false;
        }
    }

    private void AplicarFiltroDetalleCompras()
    {
        string? filtro = DetalleComprasTextoFiltro?.Trim();
        IEnumerable<DtoHistorialCompraProducto> filtrados = _todasComprasDetalle;

        // Both bounds compare dates only and are inclusive. With start 1 and end 8, a purchase on
        // day 8 at 23:00 is kept.
        if (DetalleComprasFechaInicio.HasValue)
        {
            DateTime inicio = DetalleComprasFechaInicio.Value.Date;
            filtrados = filtrados.Where(c => c.FechaCompra.Date >= inicio);
        }

        if (DetalleComprasFechaFin.HasValue)
        {
            DateTime fin = DetalleComprasFechaFin.Value.Date;
            filtrados = filtrados.Where(c => c.FechaCompra.Date <= fin);
        }

        // The text filter runs after the date filter and matches folio, supplier or status,
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            filtrados = filtrados.Where(c =>
                (c.Folio != null && c.Folio.Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                (c.ProveedorNombre != null && c.ProveedorNombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                (c.Estado != null && c.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase)));
        }

        DetalleCompras = new ObservableCollection<DtoHistorialCompraProducto>(filtrados);
        OnPropertyChanged(nameof(TieneComprasRegistradas));
    }

    [RelayCommand]
    private void CambiarPestanaDetalle(string? pestanaStr)
    {
        // A non-numeric argument leaves the current tab selected.
        if (int.TryParse(pestanaStr, out int index))
        {
            PestanaDetalleSeleccionada = index;
        }
    }

    [RelayCommand]
    private void CerrarDetalleProducto()
    {
        MostrarModalDetalle = false;
    }

    [RelayCommand]
    public async Task VerDetalleCompraAsync(DtoHistorialCompraProducto? compra)
    {
        // Requires an order id and a purchases service. Otherwise the click does nothing and shows
        // no message.
        if (compra == null || string.IsNullOrWhiteSpace(compra.OrdenId) || _servicioCompras == null)
            return;

        try
        {
            var res = await _servicioCompras.ObtenerDetalleCompraAsync(compra.OrdenId);
            if (res.IsExito && res.Datos != null)
            {
                OrdenCompraDetallada = res.Datos;
                MostrarModalOrdenCompra = true;
            }
            else
            {
                // Uses the service's own message when it has one, with a generic fallback.
                MostrarNotificacion(res.Mensaje ?? "No se pudo consultar la orden de compra.", esError: true);
            }
        }
        catch (Exception ex)
        {
            MostrarNotificacion("Error al abrir orden de compra: " + ex.Message, esError: true);
        }
    }

    [RelayCommand]
    private void CerrarModalOrdenCompra()
    {
        MostrarModalOrdenCompra = false;
        // The loaded order is cleared on close so the next opening cannot show it before its own
        // query returns.
        OrdenCompraDetallada = null;
    }

    [RelayCommand]
    private async Task EditarDesdeDetalleAsync()
    {
        // The product is captured before the modal closes, and then handed to the edit command.
        var prod = DetalleProducto;
        MostrarModalDetalle = false;
        if (prod != null)
        {
            await AbrirEditarProductoCommand.ExecuteAsync(prod);
        }
    }

    // ========================================================================
    // PROPIEDADES DE AVISO Y OPCIONES DE EMPAQUE
    // ========================================================================

    public bool MuestraAvisoDescatalogarConStock => !EditorActivo && EditorStockActual > 0;

    public string MensajeAvisoDescatalogarConStock =>
        $"Atención: Este producto aún tiene {EditorStockFormato} en existencia física. Al descatalogarlo no se sugerirá en compras ni pedidos sugeridos, pero se permitirá liquidar en caja.";

    /// <summary>
    /// Clears the packaging options and refills them from the service. An empty result or an
    /// exception falls back to SincronizarOpcionesTipoEmpaque.
    /// </summary>
    public async Task CargarTiposEmpaqueAsync()
    {
        try
        {
            var tipos = await _servicioCatalogo.ListarTiposEmpaqueAsync();
            OpcionesTipoEmpaque.Clear();
            foreach (var t in tipos)
            {
                OpcionesTipoEmpaque.Add(t.Nombre);
            }

            // Si el catálogo maestro viene vacío, sincronizar localmente como respaldo
            if (OpcionesTipoEmpaque.Count == 0)
            {
                SincronizarOpcionesTipoEmpaque();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Error al cargar tipos de empaque desde el servicio de catálogo.");
            // If the service call throws before the Clear runs, the existing options stay and the
            // sync only adds missing entries.
            SincronizarOpcionesTipoEmpaque();
        }
    }

    /// <summary>
    /// Adds the built-in names, then each product's purchase packaging, then the editor's current
    /// value. Entries already present, compared ignoring case, are skipped, so the first spelling
    /// seen is kept.
    /// </summary>
    public void SincronizarOpcionesTipoEmpaque()
    {
        string[] predeterminados = new[] { "Caja", "Costal", "Paquete", "Bulto", "Garrafa", "Cubeta", "Rollo", "Reja", "Cartón", "Charola", "Tira", "Six-Pack", "Twelve-Pack", "Tarima" };
        foreach (string emp in predeterminados)
        {
            if (!OpcionesTipoEmpaque.Any(o => o.Equals(emp, StringComparison.OrdinalIgnoreCase)))
            {
                OpcionesTipoEmpaque.Add(emp);
            }
        }

        foreach (var p in Productos)
        {
            if (!string.IsNullOrWhiteSpace(p.EmpaqueCompra))
            {
                // The value is trimmed but keeps its original casing.
                string upper = p.EmpaqueCompra.Trim();
                if (!OpcionesTipoEmpaque.Any(o => o.Equals(upper, StringComparison.OrdinalIgnoreCase)))
                {
                    OpcionesTipoEmpaque.Add(upper);
                }
            }
        }

        // Adding the editor's value ensures the package being edited is always selectable in the
        // list.
        if (!string.IsNullOrWhiteSpace(EditorEmpaqueCompra))
        {
            string upper = EditorEmpaqueCompra.Trim();
            if (!OpcionesTipoEmpaque.Any(o => o.Equals(upper, StringComparison.OrdinalIgnoreCase)))
            {
                OpcionesTipoEmpaque.Add(upper);
            }
        }
    }

    [RelayCommand]
    public void AbrirModalNuevoEmpaque()
    {
        // The name is cleared on open and again on close, so a new dialog never shows the previous
        // entry.
        NuevoEmpaqueNombre = string.Empty;
        MostrarModalNuevoEmpaque = true;
    }

    [RelayCommand]
    public void CerrarModalNuevoEmpaque()
    {
        MostrarModalNuevoEmpaque = false;
        NuevoEmpaqueNombre = string.Empty;
    }
}
