/*
 * Captures purchase line items. Typed or scanned input is resolved into catalog products and
 * merged into Partidas, and the derived totals and fiscal split (base, IEPS, IVA) stay current
 * through property-change notifications. Input enters through BuscarProductosAsync or
 * ProcesarCodigoDirectoAsync, which parse an optional "quantity*term" prefix into the shared
 * _cantidadEntrada field. SeleccionarProductoInterno later consumes that field and resets it. The
 * totals are computed from Partidas on every read and never stored, so each mutation needs
 * matching OnPropertyChanged calls, raised either directly by a command or by the per-item handler
 * from SuscribirItemCompra. The file also exports the history to CSV and switches labels between
 * new-order and draft-editing modes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Exporta asíncronamente el historial de órdenes de compra mostrado en la grilla de búsqueda
    /// a un archivo CSV en el Escritorio del usuario.
    /// </summary>
    [RelayCommand]
    public async Task ExportarHistorialExcelAsync()
    {
        // An empty history stops here with an error notice, so the export service is never called
        // and no file is written.
        if (!HistorialCompras.Any())
        {
            MostrarAviso("No hay compras en el historial para exportar.", esError: true);
            return;
        }

        try
        {
            var rutaEscritorio = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            // The name carries a timestamp down to the second, so repeated exports get distinct
            // files. Two exports within the same second would produce the same name.
            var nombreArchivo = $"Historial_Compras_GalneRen_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            var rutaCompleta = System.IO.Path.Combine(rutaEscritorio, nombreArchivo);

            var coleccionParaExportar = HistorialCompras;

            // Each key becomes a column header, and its lambda pulls that cell from a
            // DtoResumenCompra. A null Notas is written as an empty string instead of a null cell.
            var columnasExcel = new System.Collections.Generic.Dictionary<string, Func<DtoResumenCompra, object?>>
            {
                { "Folio", c => c.Folio },
                { "Fecha", c => c.FechaFormato },
                { "Proveedor", c => c.ProveedorNombre },
                { "Partidas", c => c.CantidadPartidas },
                { "Total MXN", c => c.Total },
                { "Estado", c => c.Estado },
                { "Notas", c => c.Notas ?? "" }
            };

            // The service reports failure through its result, whose Mensaje is shown unchanged.
            // Exceptions from anywhere in this block, including path resolution, fall to the catch
            // below.
            var resultado = await _servicioExportacion.ExportarAExcelCsvAsync(
                coleccionParaExportar,
                rutaCompleta,
                columnasExcel);

            if (resultado.IsExito)
            {
                MostrarAviso($"Historial de compras exportado a tu Escritorio:\n{System.IO.Path.GetFileName(rutaCompleta)}", esError: false);
            }
            else
            {
                MostrarAviso(resultado.Mensaje, esError: true);
            }
        }
        catch (System.Exception ex)
        {
            MostrarAviso($"Error al exportar: {ex.Message}", esError: true);
        }
    }

    /// <summary>
    /// Restablece la configuración visual de columnas en el módulo de Recepción de Compras
    /// a la configuración diseñada por defecto (Código, Producto, Cantidad, Costo y Subtotal).
    /// </summary>
    [RelayCommand]
    private void RestablecerColumnasCompraDefault()
    {
        // Only Codigo, Producto, Cantidad, Costo and Subtotal end up visible; the other eight
        // columns are hidden.
        MostrarColumnaCodigo = true;
        MostrarColumnaProducto = true;
        MostrarColumnaStock = false;
        MostrarColumnaCantidad = true;
        MostrarColumnaCosto = true;
        MostrarColumnaCostoAnterior = false;
        MostrarColumnaVariacion = false;
        MostrarColumnaBaseFiscal = false;
        MostrarColumnaIva = false;
        MostrarColumnaIeps = false;
        MostrarColumnaSubtotal = true;
        MostrarColumnaPrecioVenta = false;
        MostrarColumnaMargen = false;
    }

    /// <summary>
    /// Recomputed from Partidas on every read, so an empty list yields 0. The view only refreshes
    /// when TotalCompra is re-raised.
    /// </summary>
    public decimal TotalCompra => Partidas.Sum(p => p.Subtotal);

    /// <summary>
    /// Uses the es-MX currency format whatever the machine culture is.
    /// </summary>
    public string TotalCompraFormato => TotalCompra.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public bool SinPartidas => Partidas.Count == 0;

    public bool TienePartidas => Partidas.Count > 0;

    [RelayCommand]
    public void AlternarDesgloseFiscalCompra()
    {
        MostrarDesgloseFiscalCompra = !MostrarDesgloseFiscalCompra;
    }

    /// <summary>
    /// Each line's share is rounded to two decimals before summing, so these totals can differ by
    /// cents from splitting TotalCompra as a whole.
    /// </summary>
    public decimal TotalCompraBase => Partidas.Sum(CalcularBaseFiscal);

    public decimal TotalCompraIeps => Partidas.Sum(CalcularIepsFiscal);

    public decimal TotalCompraIva => Partidas.Sum(CalcularIvaFiscal);

    public bool TieneIepsEnCompra => TotalCompraIeps > 0m;

    public string TotalCompraBaseFormato => TotalCompraBase.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string TotalCompraIvaFormato => TotalCompraIva.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string TotalCompraIepsFormato => TotalCompraIeps.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Call this after any change to a line's subtotal, its tax rates or the collection. These
    /// properties are computed, and nothing else tells the view they changed.
    /// </summary>
    public void NotificarTotalesFiscales()
    {
        OnPropertyChanged(nameof(TotalCompraBase));
        OnPropertyChanged(nameof(TotalCompraBaseFormato));
        OnPropertyChanged(nameof(TotalCompraIva));
        OnPropertyChanged(nameof(TotalCompraIvaFormato));
        OnPropertyChanged(nameof(TotalCompraIeps));
        OnPropertyChanged(nameof(TotalCompraIepsFormato));
        OnPropertyChanged(nameof(TieneIepsEnCompra));
    }

    /// <summary>
    /// Treats Subtotal as a gross amount that holds IEPS with IVA compounded on top. Example:
    /// Subtotal 125.28 with IEPS 8% and IVA 16% gives divisor 1.08 × 1.16 = 1.2528 and base 100.00.
    /// </summary>
    private static decimal CalcularBaseFiscal(DtoItemCompra item)
    {
        if (item.Subtotal <= decimal.Zero) return decimal.Zero;

        var tasaIeps = item.ImpuestoIepsPorcentaje / 100m;
        var tasaIva = item.ImpuestoCompraPorcentaje / 100m;
        var divisor = (1m + tasaIeps) * (1m + tasaIva);

        // The divisor only reaches zero or below with a rate at or under -100%. In that case the
        // subtotal is returned as the base.
        if (divisor <= decimal.Zero) return item.Subtotal;

        return Math.Round(item.Subtotal / divisor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// IEPS is taken from the already rounded base. Continuing the example, 100.00 × 0.08 = 8.00.
    /// </summary>
    private static decimal CalcularIepsFiscal(DtoItemCompra item)
    {
        if (item.Subtotal <= decimal.Zero || item.ImpuestoIepsPorcentaje <= decimal.Zero)
            return decimal.Zero;

        var baseFiscal = CalcularBaseFiscal(item);
        var tasaIeps = item.ImpuestoIepsPorcentaje / 100m;

        return Math.Round(baseFiscal * tasaIeps, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// IVA is the remainder Subtotal − base − IEPS, so the three parts add back to Subtotal exactly
    /// despite rounding. Example: 125.28 − 100.00 − 8.00 = 17.28. A negative remainder is clamped
    /// to zero.
    /// </summary>
    private static decimal CalcularIvaFiscal(DtoItemCompra item)
    {
        if (item.Subtotal <= decimal.Zero) return decimal.Zero;
        if (item.ImpuestoCompraPorcentaje <= decimal.Zero) return decimal.Zero;

        var baseFiscal = CalcularBaseFiscal(item);
        var iepsFiscal = CalcularIepsFiscal(item);

        var ivaFiscal = item.Subtotal - baseFiscal - iepsFiscal;
        return Math.Max(decimal.Zero, ivaFiscal);
    }

    /// <summary>
    /// Draft mode depends only on OrdenIdBorradorEnEdicion being non-blank, and every label below
    /// switches on it.
    /// </summary>
    public bool EstaEditandoBorrador => !string.IsNullOrWhiteSpace(OrdenIdBorradorEnEdicion);

    public string TituloModoCompra => EstaEditandoBorrador
        ? $"Editando Pedido ({FolioBorradorEnEdicion})"
        : "Nueva Orden de Compra";

    public string TextoBotonGuardarBorrador => EstaEditandoBorrador
        ? "Actualizar Borrador"
        : "Guardar Borrador";

    public string TooltipBotonGuardarBorrador => EstaEditandoBorrador
        ? "Actualiza el pedido borrador existente con los productos y cantidades actuales"
        : "Guarda la orden en borrador sin mover inventario para solicitarla al proveedor o continuarla después";

    public string TextoBotonIngresar => EstaEditandoBorrador
        ? "Recibir e Ingresar"
        : "Ingresar al Inventario";

    public string TooltipBotonIngresar => EstaEditandoBorrador
        ? "Ingresa este pedido al inventario actualizando existencias y costos en Kardex, y marca la orden como completada"
        : "Ingresar mercancía directamente al inventario (actualiza existencias y costos en Kardex)";

    /// <summary>
    /// Call this after changing the draft id or folio, since all these labels are computed
    /// properties.
    /// </summary>
    private void NotificarCambioEstadoBorrador()
    {
        OnPropertyChanged(nameof(EstaEditandoBorrador));
        OnPropertyChanged(nameof(TituloModoCompra));
        OnPropertyChanged(nameof(TextoBotonGuardarBorrador));
        OnPropertyChanged(nameof(TooltipBotonGuardarBorrador));
        OnPropertyChanged(nameof(TextoBotonIngresar));
        OnPropertyChanged(nameof(TooltipBotonIngresar));
    }

    private void SuscribirItemCompra(DtoItemCompra item)
    {
        // The handler is an anonymous lambda with no stored reference, so it stays attached for
        // the item's lifetime.
        item.PropertyChanged += (s, e) =>
        {
            // A change to any of these five properties re-raises the purchase total, its formatted
            // text and all fiscal totals.
            if (e.PropertyName == nameof(DtoItemCompra.Subtotal) ||
                e.PropertyName == nameof(DtoItemCompra.Cantidad) ||
                e.PropertyName == nameof(DtoItemCompra.CostoUnitario) ||
                e.PropertyName == nameof(DtoItemCompra.ImpuestoCompraPorcentaje) ||
                e.PropertyName == nameof(DtoItemCompra.ImpuestoIepsPorcentaje))
            {
                OnPropertyChanged(nameof(TotalCompra));
                OnPropertyChanged(nameof(TotalCompraFormato));
                NotificarTotalesFiscales();
            }
        };
    }

    [RelayCommand]
    public async Task BuscarProductosAsync(string? termino)
    {
        await BuscarProductosAsync(termino, CancellationToken.None);
    }

    public async Task BuscarProductosAsync(string? termino, CancellationToken cancellationToken)
    {
        // Every search first resets the pending quantity to 1, so a prefix from an earlier term
        // does not carry over.
        _cantidadEntrada = decimal.One;

        // Under two non-space characters, suggestions are cleared and hidden without querying the
        // catalog.
        if (string.IsNullOrWhiteSpace(termino) || termino.Trim().Length < 2)
        {
            ProductosSugeridos.Clear();
            MostrarSugerencias = false;
            return;
        }

        var terminoLimpio = termino.Trim();

        // A prefix such as "3*coca" sets the pending quantity to 3 and searches for "coca".
        if (terminoLimpio.Contains('*'))
        {
            var partesManual = terminoLimpio.Split('*', 2);
            // Invariant culture is tried first with thousands separators disallowed, so "1.5"
            // reads as 1.5 rather than 15. The current culture is the fallback.
            if (decimal.TryParse(partesManual[0].Trim(), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var cantManual) ||
                decimal.TryParse(partesManual[0].Trim(), out cantManual))
            {
                // A zero, negative or unparsable prefix keeps the quantity at 1.
                if (cantManual > 0) _cantidadEntrada = cantManual;
            }

            // Splitting into at most two parts keeps everything after the first '*' as the term.
            // For "*ab", the quantity stays 1 and the term is "ab".
            var textoBase = partesManual[1].Trim();
            if (string.IsNullOrWhiteSpace(textoBase) || textoBase.Length < 2)
            {
                ProductosSugeridos.Clear();
                MostrarSugerencias = false;
                return;
            }
            terminoLimpio = textoBase;
        }

        var idSucursalAlmacen = SucursalReceptoraSeleccionada?.SucursalId;
        // Requests up to 25 matches scoped to the receiving branch, including products not
        // available for sale. Only the first 8 are shown.
        var resultado = await _servicioCatalogo.BuscarProductosAsync(terminoLimpio, null, idSucursalAlmacen, soloDisponiblesParaVenta: false, limite: 25);

        // The token is checked only after the await, so a stale response is dropped instead of
        // replacing newer suggestions.
        if (cancellationToken.IsCancellationRequested) return;

        if (resultado.IsExito && resultado.Datos != null && resultado.Datos.Any())
        {
            var sugerencias = resultado.Datos.Take(8).ToList();
            ProductosSugeridos.ReemplazarTodo(sugerencias);
            MostrarSugerencias = true;
        }
        else
        {
            ProductosSugeridos.Clear();
            MostrarSugerencias = false;
        }
    }

    [RelayCommand]
    public void SeleccionarProducto(DtoProductoCatalogo? producto)
    {
        SeleccionarProductoInterno(producto, null);
    }

    public void SeleccionarProducto(DtoProductoCatalogo? producto, string? codigoEscaneado)
    {
        SeleccionarProductoInterno(producto, codigoEscaneado);
    }

    private void SeleccionarProductoInterno(DtoProductoCatalogo? producto, string? codigoEscaneado)
    {
        if (producto == null) return;

        MostrarSugerencias = false;
        TextoBusquedaProducto = string.Empty;

        // Inactive products are still added; the notice is informational only.
        if (!producto.Activo)
        {
            MostrarAviso($"Nota: '{producto.Nombre}' está marcado como DESCATALOGADO. Al ingresar la compra sumará existencias físicas.", esError: false);
        }

        // Consumes the pending quantity and resets it, so the next selection defaults to one.
        var cantidadAAgregar = _cantidadEntrada > decimal.Zero ? _cantidadEntrada : decimal.One;
        _cantidadEntrada = decimal.One;

        // Cost falls back from PrecioCosto to CostoPromedio to 70% of the sale price. Example:
        // both costs zero and sale price 50 give 35.0.
        var costoSugerido = producto.PrecioCosto > decimal.Zero ? producto.PrecioCosto :
                            producto.CostoPromedio > decimal.Zero ? producto.CostoPromedio :
                            producto.PrecioVenta * 0.7m;

        // A product already on the list is merged by ProductoId and only its Cantidad grows. Cost,
        // pack mode and the scanned code do not touch the existing line.
        var itemExistente = Partidas.FirstOrDefault(p => p.ProductoId == producto.ProductoId);
        if (itemExistente != null)
        {
            itemExistente.Cantidad += cantidadAAgregar;
        }
        else
        {
            // Multi-pack products default to pack mode. Only a scanned code matching the unit
            // barcode switches to units; the match trims both sides and ignores case.
            bool escanedoEmpaque = producto.TieneEmpaqueMultiple;
            if (producto.TieneEmpaqueMultiple && !string.IsNullOrWhiteSpace(codigoEscaneado))
            {
                if (!string.IsNullOrWhiteSpace(producto.CodigoBarrasEmpaque) &&
                    string.Equals(codigoEscaneado.Trim(), producto.CodigoBarrasEmpaque.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    escanedoEmpaque = true;
                }
                else if (!string.IsNullOrWhiteSpace(producto.CodigoBarras) &&
                         string.Equals(codigoEscaneado.Trim(), producto.CodigoBarras.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    escanedoEmpaque = false;
                }
            }

            // Pack cost is unit cost × units per pack, rounded to two decimals. Example: 12.50 ×
            // 12 = 150.00. Without a positive pack size, the unit cost is used.
            var costoPorEmpaque = (producto.TieneEmpaqueMultiple && producto.CantidadPorEmpaque > 0)
                ? Math.Round(costoSugerido * producto.CantidadPorEmpaque, 2)
                : costoSugerido;

            var costoInicial = escanedoEmpaque ? costoPorEmpaque : costoSugerido;

            // CostoAnterior starts equal to the initial cost. A non-positive pack size is stored
            // as 1.
            var nuevaPartida = new DtoItemCompra
            {
                ProductoId = producto.ProductoId,
                ProductoNombre = producto.Nombre,
                UnidadId = producto.UnidadId,
                UnidadBase = producto.Unidad,
                EmpaqueCompra = producto.EmpaqueCompra ?? string.Empty,
                CantidadPorEmpaque = producto.CantidadPorEmpaque > 0 ? producto.CantidadPorEmpaque : 1.0m,
                ComprarPorEmpaque = escanedoEmpaque, // DEFAULT INTELIGENTE BASADO EN EL CÓDIGO ESCANEADO
                CodigoBarras = producto.CodigoBarras,
                CodigoBarrasEmpaque = producto.CodigoBarrasEmpaque,
                Cantidad = cantidadAAgregar,
                CostoUnitario = costoInicial,
                CostoAnterior = costoInicial,
                PrecioVentaActual = producto.PrecioVenta,
                PermiteVentaEmpaque = producto.PermiteVentaEmpaque,
                PrecioVentaEmpaqueActual = producto.PrecioEmpaque,
                StockActual = producto.StockActual,
                EsGranel = producto.EsGranel,
                ImpuestoCompraPorcentaje = producto.ImpuestoCompraPorcentaje,
                ImpuestoIepsPorcentaje = producto.ImpuestoIepsPorcentaje
            };

            // The item is subscribed before it is added, so later edits to it re-raise the totals.
            SuscribirItemCompra(nuevaPartida);
            Partidas.Add(nuevaPartida);
            NotificarTotalesFiscales();
        }

        // Raised on both the merge path and the new-line path. The two count flags only change
        // value on the new-line path.
        OnPropertyChanged(nameof(TotalCompra));
        OnPropertyChanged(nameof(TotalCompraFormato));
        OnPropertyChanged(nameof(SinPartidas));
        OnPropertyChanged(nameof(TienePartidas));
    }

    [RelayCommand]
    public async Task ProcesarCodigoDirectoAsync(string? codigoOBarras)
    {
        if (string.IsNullOrWhiteSpace(codigoOBarras)) return;

        decimal cantidadDetectada = decimal.One;
        var codigoLimpio = codigoOBarras.Trim();

        // The same quantity prefix as in search, but an empty code after '*' is still looked up.
        if (codigoLimpio.Contains('*'))
        {
            var partes = codigoLimpio.Split('*', 2);
            if (decimal.TryParse(partes[0].Trim(), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var cant) ||
                decimal.TryParse(partes[0].Trim(), out cant))
            {
                if (cant > 0) cantidadDetectada = cant;
            }
            codigoLimpio = partes[1].Trim();
        }

        // Stored before the awaits so SeleccionarProductoInterno can consume it. If nothing is
        // found, it persists until the next search or selection resets it.
        _cantidadEntrada = cantidadDetectada;

        var idSucursalAlmacen = SucursalReceptoraSeleccionada?.SucursalId;
        // Tries an exact barcode match first. Otherwise it runs a free-text search and adds the
        // top hit directly.
        var resultado = await _servicioCatalogo.ObtenerPorCodigoBarrasAsync(codigoLimpio, idSucursalAlmacen);
        if (resultado.IsExito && resultado.Datos != null)
        {
            // The scanned code is passed along so the pack-versus-unit default can be decided.
            SeleccionarProducto(resultado.Datos, codigoLimpio);
        }
        else
        {
            var resultadoLibre = await _servicioCatalogo.BuscarProductosAsync(codigoLimpio, null, idSucursalAlmacen, soloDisponiblesParaVenta: false, limite: 25);
            if (resultadoLibre.IsExito && resultadoLibre.Datos != null && resultadoLibre.Datos.Any())
            {
                SeleccionarProducto(resultadoLibre.Datos.First(), codigoLimpio);
            }
            else
            {
                MostrarAviso($"No se encontró ningún producto con el código o nombre '{codigoLimpio}'", esError: true);
            }
        }
    }

    [RelayCommand]
    public void IncrementarCantidad(DtoItemCompra? item)
    {
        if (item == null) return;
        // Adds a whole unit even for bulk items. Fiscal totals refresh only through the item's
        // PropertyChanged handler.
        item.Cantidad += 1m;
        OnPropertyChanged(nameof(TotalCompra));
        OnPropertyChanged(nameof(TotalCompraFormato));
    }

    [RelayCommand]
    public void AlternarModoEmpaque(DtoItemCompra? item)
    {
        // Items without multi-pack packaging ignore the toggle.
        if (item == null || !item.TieneEmpaqueMultiple) return;
        item.ComprarPorEmpaque = !item.ComprarPorEmpaque;
        OnPropertyChanged(nameof(TotalCompra));
        OnPropertyChanged(nameof(TotalCompraFormato));
        NotificarTotalesFiscales();
    }

    [RelayCommand]
    public void DecrementarCantidad(DtoItemCompra? item)
    {
        if (item == null) return;

        // Bulk items in unit mode at or below 1 step down by 0.5. Example: 1.5 → 0.5 (step 1),
        // then 0.5 is not above 0.5, so the next press removes the line.
        var incrementoMinimo = (item.EsGranel && !item.ComprarPorEmpaque && item.Cantidad <= 1m) ? 0.5m : 1m;

        if (item.Cantidad > incrementoMinimo)
        {
            item.Cantidad -= incrementoMinimo;
        }
        else
        {
            Partidas.Remove(item);
            OnPropertyChanged(nameof(SinPartidas));
            OnPropertyChanged(nameof(TienePartidas));
            NotificarTotalesFiscales();
        }

        OnPropertyChanged(nameof(TotalCompra));
        OnPropertyChanged(nameof(TotalCompraFormato));
    }

    [RelayCommand]
    public void ActualizarCosto(Tuple<DtoItemCompra, decimal>? param)
    {
        if (param == null) return;
        var item = param.Item1;
        var nuevoCosto = param.Item2;

        // Negative costs are ignored without notice; zero is accepted.
        if (item != null && nuevoCosto >= 0m)
        {
            item.CostoUnitario = nuevoCosto;
            OnPropertyChanged(nameof(TotalCompra));
            OnPropertyChanged(nameof(TotalCompraFormato));
        }
    }

    [RelayCommand]
    public void AplicarPrecioSugerido(DtoItemCompra? item)
    {
        if (item == null) return;
        // Marks the suggested sale price for application; MantenerPrecioActual clears both values.
        item.NuevoPrecioVenta = item.PrecioVentaSugerido;
        item.AplicarNuevoPrecioVenta = true;
    }

    [RelayCommand]
    public void MantenerPrecioActual(DtoItemCompra? item)
    {
        if (item == null) return;
        item.NuevoPrecioVenta = null;
        item.AplicarNuevoPrecioVenta = false;
    }

    [RelayCommand]
    public void EliminarPartida(DtoItemCompra? item)
    {
        // Notifications are raised whether or not the item was actually in the list.
        Partidas.Remove(item);
        OnPropertyChanged(nameof(TotalCompra));
        OnPropertyChanged(nameof(TotalCompraFormato));
        OnPropertyChanged(nameof(SinPartidas));
        OnPropertyChanged(nameof(TienePartidas));
        NotificarTotalesFiscales();
    }

    [RelayCommand]
    public void AsignarTasaIva16(DtoItemCompra? item)
    {
        if (item == null) return;
        // Only the fiscal totals are re-raised explicitly here.
        item.ImpuestoCompraPorcentaje = 16m;
        NotificarTotalesFiscales();
    }

    [RelayCommand]
    public void AsignarTasaIva8(DtoItemCompra? item)
    {
        if (item == null) return;
        item.ImpuestoCompraPorcentaje = 8m;
        NotificarTotalesFiscales();
    }

    [RelayCommand]
    public void AsignarTasaIva0(DtoItemCompra? item)
    {
        if (item == null) return;
        item.ImpuestoCompraPorcentaje = 0m;
        NotificarTotalesFiscales();
    }

    [RelayCommand]
    public void AsignarTasaIeps8(DtoItemCompra? item)
    {
        if (item == null) return;
        item.ImpuestoIepsPorcentaje = 8m;
        NotificarTotalesFiscales();
    }

    [RelayCommand]
    public void AsignarTasaIeps26(DtoItemCompra? item)
    {
        if (item == null) return;
        // Sets 26.5%, while the command name ends in 26.
        item.ImpuestoIepsPorcentaje = 26.5m;
        NotificarTotalesFiscales();
    }

    [RelayCommand]
    public void AsignarTasaIeps0(DtoItemCompra? item)
    {
        if (item == null) return;
        item.ImpuestoIepsPorcentaje = 0m;
        NotificarTotalesFiscales();
    }
}
