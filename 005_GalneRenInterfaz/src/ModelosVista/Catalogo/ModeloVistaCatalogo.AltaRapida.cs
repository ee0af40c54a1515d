/*
 * Drives the quick product-registration modal of the catalog view model. It exposes bindable
 * properties for margin, tax breakdowns and messages, commands that open, close and clear the
 * modal, and a lookup against a remote shared catalog that fills in the name, unit, category,
 * suggested price and a thumbnail. AbrirAltaRapidaAsync resets the fields and picks defaults
 * before it shows the modal. BuscarEnCatalogoGlobalAltaRapidaAsync reads the API token and URL
 * from stored preferences, renews the token once through RenovarTokenCatalogoGlobalAsync on a 401,
 * and then calls DescargarImagenCatalogoGlobalAsync. TransferirAEditorCompletoAsync copies the
 * modal state into the full product editor.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;

using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{

    public bool AltaRapidaTieneImagen => AltaRapidaImagenPreview is not null;

    /// <summary>
    /// Becomes true only after a catalog lookup sets AltaRapidaFuenteTexto, and false again when a
    /// new lookup starts or the fields are cleared.
    /// </summary>
    public bool AltaRapidaTieneFuenteNube => !string.IsNullOrWhiteSpace(AltaRapidaFuenteTexto);

    /// <summary>Mensaje de registro inline solo dentro del modal Alta Rápida con auto-ocultado en 5 segundos.</summary>
    public void MostrarExitoAltaRapida(string mensaje, int duracionMs = 5000)
    {
        // Cancelling the previous source makes a pending hide timer end early, so an older timer
        // cannot hide a newer message before its full duration.
        _ctsAltaRapidaExito?.Cancel();
        _ctsAltaRapidaExito = new CancellationTokenSource();
        var token = _ctsAltaRapidaExito.Token;

        // Success and error are mutually exclusive: the error state is cleared before the success
        // message is shown.
        AltaRapidaTieneError = false;
        AltaRapidaMensajeError = string.Empty;
        AltaRapidaMensajeExito = mensaje;
        AltaRapidaTieneExito = true;

        // A duration of zero or less leaves the message visible until another call,
        // CerrarAltaRapida or AbrirAltaRapidaAsync hides it.
        if (duracionMs > 0)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(duracionMs, token);
                    // This check covers a cancellation that arrives after the delay finishes but
                    // before the hide runs.
                    if (!token.IsCancellationRequested)
                    {
                        // The bound properties are written on the UI dispatcher because this code
                        // runs on a pool thread. If there is no current Application, the message
                        // is never hidden.
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            AltaRapidaTieneExito = false;
                            AltaRapidaMensajeExito = string.Empty;
                        });
                    }
                }
                catch (TaskCanceledException) { /* Reinicio sucesivo del reloj temporal */ }
            }, token);
        }
    }

    /// <summary>
    /// Services carry no purchase cost and no inventory, so the cost and stock inputs are enabled
    /// only for non-services.
    /// </summary>
    public bool AltaRapidaPermiteCosto => !AltaRapidaEsServicio;


    public bool AltaRapidaPermiteStock => !AltaRapidaEsServicio;

    
    /// <summary>
    /// Returns false when no unit is selected.
    /// </summary>
    public bool AltaRapidaPermiteDecimales => AltaRapidaUnidadSeleccionada?.PermiteDecimales ?? false;
    
    /// <summary>
    /// Null cost or sale price counts as 0, so the value can be computed even while the form is
    /// incomplete.
    /// </summary>
    public decimal AltaRapidaGananciaEstimada =>
        ManejadorMargenGalneRen.CalcularGananciaMonetaria(AltaRapidaPrecioCosto ?? 0m, AltaRapidaPrecioVenta ?? 0m);
    
    /// <summary>
    /// Setting the margin recalculates the sale price from the cost, but only when the cost is
    /// positive and the bidirectional flag is not raised. A null margin counts as 0%.
    /// </summary>
    public decimal? AltaRapidaMargenPorcentaje
    {
        get => _altaRapidaMargenPorcentaje;
        set
        {
            if (_altaRapidaMargenPorcentaje == value) return;
            _altaRapidaMargenPorcentaje = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AltaRapidaGananciaEstimada));
            OnPropertyChanged(nameof(AltaRapidaGananciaTexto));

            // The flag stays raised while the price is written, so any code reading it during that
            // write can tell that the change came from the margin. The finally block lowers the
            // flag even if the calculation throws.
            if (!_actualizandoBidireccionalAltaRapida && AltaRapidaPrecioCosto.HasValue && AltaRapidaPrecioCosto.Value > 0m)
            {
                _actualizandoBidireccionalAltaRapida = true;
                try
                {
                    var calculado = ManejadorMargenGalneRen.CalcularPrecioVenta(AltaRapidaPrecioCosto.Value, value ?? 0m, MetodoCalculoMargenActivo);
                    AltaRapidaPrecioVenta = calculado;
                }
                finally
                {
                    _actualizandoBidireccionalAltaRapida = false;
                }
            }
        }
    }
    
    /// <summary>
    /// The helper text depends on the inputs. For a service it shows a fixed note. With no sale
    /// price it asks for one. With no cost it treats the whole sale price as profit, so 50 shows
    /// $50.00. Otherwise it shows the computed profit with the margin to one decimal.
    /// </summary>
    public string AltaRapidaGananciaTexto
    {
        get
        {
            if (AltaRapidaEsServicio)
            {
                return "Servicio: ingreso directo sin inventario fisico ni compras a proveedores.";
            }

            decimal venta = AltaRapidaPrecioVenta ?? 0m;
            decimal costo = AltaRapidaPrecioCosto ?? 0m;

            if (venta <= 0m)
            {
                return "Ingresa el precio al que lo vas a vender para ver tu margen de ganancia.";
            }
            
            if (costo <= 0m)
            {
                return $"Ganancia estimada: ${venta:N2} por pieza (Costo en $0.00 • {MetodoCalculoMargenNombre}). Podras definirlo al ingresar compras de mercancia.";
            }

            return $"Ganancia estimada: ${AltaRapidaGananciaEstimada:N2} por pieza ({(AltaRapidaMargenPorcentaje ?? 0m):N1}% de margen • {MetodoCalculoMargenNombre}).";
        }
    }
    
    
    
    /// <summary>
    /// Optional callback, invoked at the end of AbrirAltaRapidaAsync once the modal is visible.
    /// When it is null, no focus is requested.
    /// </summary>
    public Action? SolicitarEnfoqueAltaRapida { get; set; }


    /// <summary>
    /// Uses the tax flagged as the default, or else the first available one. If the list is empty,
    /// it falls back to 16.
    /// </summary>
    public decimal TasaImpuestoPredeterminadoAltaRapida
{
    get
    {
        var impDef = ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado) ?? ImpuestosDisponibles.FirstOrDefault();
        return impDef?.Porcentaje ?? 16.00m;
    }
}

/// <summary>
/// The code falls back to "IVA" when blank, and the format 0.## drops trailing zeros, so a code IVA
/// with rate 16.00 gives "IVA 16%" and a rate of 10.50 gives "10.5%".
/// </summary>
public string EtiquetaImpuestoPredeterminadoAltaRapida
{
    get
    {
        var impDef = ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado) ?? ImpuestosDisponibles.FirstOrDefault();
        var codigo = string.IsNullOrWhiteSpace(impDef?.Codigo) ? "IVA" : impDef!.Codigo;
        var tasa = impDef?.Porcentaje ?? 16.00m;
        return $"{codigo} {tasa:0.##}%";
    }
}

/// <summary>Indica si corresponde mostrar el botón de sumar impuesto al costo en el modal alta rápida.</summary>
public bool AltaRapidaPuedeSumarImpuestoCosto
{
    // The button is hidden for services, for a missing or non-positive cost, and when the default
    // rate is zero or negative.
    get
    {
        if (!AltaRapidaPermiteCosto || (AltaRapidaPrecioCosto ?? 0m) <= 0m)
        {
            return false;
        }

        decimal tasa = TasaImpuestoPredeterminadoAltaRapida;
        return tasa > 0m;
    }
}
    
    /// <summary>
    /// Previews the cost after the tax is added, with the same rounding as the command. A cost of
    /// 100 at 16 shows 116.00 in local currency format.
    /// </summary>
    public string AltaRapidaTextoBotonSumarImpuestoCosto
    {
        get
        {
            decimal costoBase = AltaRapidaPrecioCosto ?? 0m;
            decimal tasa = TasaImpuestoPredeterminadoAltaRapida;
            decimal costoCalculado = Math.Round(costoBase * (1 + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);

            return $"+ Sumar {EtiquetaImpuestoPredeterminadoAltaRapida} ({costoCalculado:C2})";
        }
    }

    /// <summary>Indica si corresponde mostrar la etiqueta detallada del costo con desglose de impuesto.</summary>
    public bool AltaRapidaTieneDesgloseCostoVisible
    {
        // Visible only for non-services with a positive cost. The text itself comes from
        // AltaRapidaDesgloseCostoImpuestoTexto.
        get
        {
            if (!AltaRapidaPermiteCosto)
            {
                return false;
            }
            return (AltaRapidaPrecioCosto ?? 0m) > 0m;
        }
    }

    /// <summary>
    /// Treats the entered cost as tax-inclusive and splits it into base and tax. A cost of 116 at
    /// 16 gives a base of 116 / 1.16 = 100.00 and a tax of 16.00.
    /// </summary>
    public string AltaRapidaDesgloseCostoImpuestoTexto
    {
        get
        {
            decimal costo = AltaRapidaPrecioCosto ?? 0m;
            if (costo <= 0m)
            {
                return string.Empty;
            }

            decimal tasa = TasaImpuestoPredeterminadoAltaRapida;
            if (tasa > 0m && AltaRapidaPermiteCosto)
            {
                decimal costoNeto = Math.Round(costo / (1m + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
                // Clamps the tax at zero so that rounding the base can never produce a negative
                // amount.
                decimal importeImp = Math.Max(0m, costo - costoNeto);
                return $"Incluye imp.: Base {costoNeto:C2} + {EtiquetaImpuestoPredeterminadoAltaRapida} ({importeImp:C2})";
            }

            // Reached when the rate is zero or negative, or when the item is a service.
            return "Costo neto (Exento / 0% impuesto de compra)";
        }
    }

    /// <summary>Indica si corresponde mostrar la etiqueta detallada del precio de venta dentro del modal Alta Rápida.</summary>
    public bool AltaRapidaTieneDesgloseVentaVisible => (AltaRapidaPrecioVenta ?? 0m) > 0m;

    /// <summary>
    /// Uses the same tax-inclusive split as the cost breakdown, applied to the sale price. A price
    /// of 58 at 16 gives a base of 50.00 plus 8.00. It does not depend on the service flag.
    /// </summary>
    public string AltaRapidaDesgloseVentaImpuestoTexto
    {
        get
        {
            decimal venta = AltaRapidaPrecioVenta ?? 0m;
            if (venta <= 0m)
            {
                return string.Empty;
            }

            decimal tasa = TasaImpuestoPredeterminadoAltaRapida;
            if (tasa > 0m)
            {
                decimal ventaNeta = Math.Round(venta / (1m + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
                decimal importe = Math.Max(0m, venta - ventaNeta);
                return $"CFDI 4.0: Base {ventaNeta:C2} + {EtiquetaImpuestoPredeterminadoAltaRapida} ({importe:C2})";
            }

            return "CFDI 4.0: Tasa 0% / Exento de impuestos trasladados";
        }
    }

    [RelayCommand]
    private void SumarImpuestoAlCostoAltaRapida()
    {
        // Uses the same guard as the button visibility, so the command does nothing when the
        // button would be hidden.
        if (!AltaRapidaPuedeSumarImpuestoCosto)
        {
            return;
        }
        decimal costoBase = AltaRapidaPrecioCosto ?? 0m;
        decimal tasa = TasaImpuestoPredeterminadoAltaRapida;
        // Each run multiplies the current cost again, so two runs at 16 compound: 100 becomes
        // 116.00 and then 134.56.
        decimal costoCalculado = Math.Round(costoBase * (1 + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
        // This goes through the property setter, so any reactions bound to the cost follow as if
        // the user had typed the value.
        AltaRapidaPrecioCosto = costoCalculado;
    }

    [RelayCommand]
    public void SeleccionarTodasSucursalesOferta()
    {
        // Marks every branch in SucursalesOferta as selected. No branch is deselected.
        foreach (var sucursal in SucursalesOferta)
        {
            sucursal.EstaSeleccionada = true;
        }
    }

    /// <summary>
    /// Resets every modal input and the cloud-lookup state. The selected unit and category are
    /// kept, so AbrirAltaRapidaAsync can keep the previous unit.
    /// </summary>
    private void LimpiarCamposAltaRapida()
    {
        // The flag is raised during the reset and lowered in finally even if a setter throws.
        _actualizandoBidireccionalAltaRapida = true;
        try
        {
            AltaRapidaCodigoBarras = string.Empty;
            AltaRapidaNombre = string.Empty;
            AltaRapidaPrecioVenta = null;
            AltaRapidaPrecioCosto = null;
            // The margin is reset through its field to skip the setter. That avoids a price
            // recalculation, but it also sends no notification, so one is raised explicitly below.
            _altaRapidaMargenPorcentaje = null;
            AltaRapidaStockInicial = null;
            AltaRapidaTieneError = false;
            AltaRapidaMensajeError = string.Empty;
            AltaRapidaEsServicio = false;

            AltaRapidaImagenPath = null;
            AltaRapidaImagenPreview = null;
            _altaRapidaImagenBytesParaGuardar = null;
            AltaRapidaFuenteTexto = string.Empty;
            AltaRapidaBuscandoNube = false;
        }
        finally
        {
            _actualizandoBidireccionalAltaRapida = false;
        }

        // The notifications are raised after the flag is lowered, so bindings and the derived
        // profit texts refresh with the cleared values.
        OnPropertyChanged(nameof(AltaRapidaCodigoBarras));
        OnPropertyChanged(nameof(AltaRapidaNombre));
        OnPropertyChanged(nameof(AltaRapidaPrecioVenta));
        OnPropertyChanged(nameof(AltaRapidaPrecioCosto));
        OnPropertyChanged(nameof(AltaRapidaMargenPorcentaje));
        OnPropertyChanged(nameof(AltaRapidaStockInicial));
        OnPropertyChanged(nameof(AltaRapidaGananciaEstimada));
        OnPropertyChanged(nameof(AltaRapidaGananciaTexto));
        OnPropertyChanged(nameof(AltaRapidaPermiteCosto));
        OnPropertyChanged(nameof(AltaRapidaPermiteStock));
    }


    [RelayCommand]
    public async Task AbrirAltaRapidaAsync()
    {
        // Without create permission, the modal is not opened and a notification error is shown
        // instead.
        if (!PermisoCrearProducto)
        {
            MostrarNotificacion("[AVISO] No cuentas con permisos para registrar nuevos productos en el catálogo.", esError: true);
            return;
        }

        // The units are loaded lazily, only on the first opening when the list is empty, so the
        // default-unit choice below has data to pick from.
        if (!UnidadesMedida.Any())
        {
            await CargarUnidadesAsync();
        }

        LimpiarCamposAltaRapida();
        // Cancelling the success timer and clearing the message keeps a message from an earlier
        // registration off the freshly opened modal.
        _ctsAltaRapidaExito?.Cancel();
        AltaRapidaTieneExito = false;
        AltaRapidaMensajeExito = string.Empty;

        // A default unit is chosen only when none is selected, so a unit picked earlier survives
        // reopening. The order is: a unit keyed "pza" or named "pieza" (case-insensitive), then
        // the first unit without decimals, then the first unit. It stays null only if there are no
        // units.
        if (AltaRapidaUnidadSeleccionada == null)
        {
            var piezaDefault = UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, "pza", StringComparison.OrdinalIgnoreCase) ||
                                                                  string.Equals(u.Nombre, "pieza", StringComparison.OrdinalIgnoreCase));
            if (piezaDefault is null)
            {
                piezaDefault = UnidadesMedida.FirstOrDefault(u => !u.PermiteDecimales) ?? UnidadesMedida.FirstOrDefault();
            }
            AltaRapidaUnidadSeleccionada = piezaDefault;
        }

        // The new product starts in the category currently used as the list filter. That may be
        // null.
        AltaRapidaCategoriaSeleccionada = CategoriaFiltro;

        if (string.IsNullOrWhiteSpace(TarifaSucursalActivaTexto))
        {
            // The branch price-list text is refreshed only when it is blank, before the modal is
            // shown.
            await ActualizarTarifaSucursalActivaAsync();
        }

        MostrarAltaRapida = true;

        // Focus is requested last, after MostrarAltaRapida is true.
        SolicitarEnfoqueAltaRapida?.Invoke();
    }

    [RelayCommand]
    private void CerrarAltaRapida()
    {
        // Hides first, then clears the inputs and the pending success message with its timer, so
        // the next opening starts blank.
        MostrarAltaRapida = false;
        LimpiarCamposAltaRapida();
        _ctsAltaRapidaExito?.Cancel();
        AltaRapidaTieneExito = false;
        AltaRapidaMensajeExito = string.Empty;
    }

    /// <summary>Elimina la imagen cargada en el modal de alta rápida liberando el preview en memoria.</summary>
    [RelayCommand]
    public void QuitarImagenAltaRapida()
    {
        // Only the in-memory state is dropped. A file already written by
        // DescargarImagenCatalogoGlobalAsync stays on disk.
        AltaRapidaImagenPath = null;
        AltaRapidaImagenPreview = null;
        _altaRapidaImagenBytesParaGuardar = null;
    }

    /// <summary>Consulta el catálogo global compartido (EAN → nombre, precios sugeridos, imagen).</summary>
    [RelayCommand]
    public async Task BuscarEnCatalogoGlobalAltaRapidaAsync()
    {
        string ean = AltaRapidaCodigoBarras?.Trim() ?? string.Empty;
        // Codes shorter than 4 characters after trimming are ignored. AltaRapidaBuscandoNube keeps
        // overlapping lookups from starting.
        if (ean.Length < 4 || AltaRapidaBuscandoNube)
        {
            return;
        }

        // Without the preference repository or a session with a business id, the lookup ends
        // quietly without touching the busy flag.
        if (_repositorioPreferencias is null || _sesion is null || string.IsNullOrWhiteSpace(_sesion.NegocioId))
        {
            return;
        }

        AltaRapidaBuscandoNube = true;
        // Clearing the source text up front means it shows only when this lookup succeeds.
        AltaRapidaFuenteTexto = string.Empty;

        try
        {
            string negocioId = _sesion.NegocioId;
            string token = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_api_token");
            // Without a stored token there is no request. The finally block still resets the busy
            // flag on this and every later early return.
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            string prefUrl = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_api_url");
            string baseUrl = ConfiguracionNubeGalneRen.ResolverUrlApi(prefUrl);
            // A blank resolved URL, or the value "simulado" in any casing, ends the lookup without
            // a network call.
            if (string.IsNullOrWhiteSpace(baseUrl) || baseUrl.Equals("simulado", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The code is URL-escaped, so characters such as '/' or spaces cannot change the path.
            string endpoint = $"{baseUrl.TrimEnd('/')}/api/v1/catalogo-global/{Uri.EscapeDataString(ean)}";
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, endpoint);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var resp = await _httpCatalogoGlobal.SendAsync(req);

            // Si el token expiró, intentar renovar una vez y reintentar la consulta.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The 401 response is released before the retry, because resp is reassigned below
                // and only the final response is disposed by using(resp).
                resp.Dispose();
                string? nuevoToken = await RenovarTokenCatalogoGlobalAsync(baseUrl, negocioId);
                // The renewal is tried once. If it yields no token, the lookup ends. A second 401
                // on the retry falls through to the status check and ends the lookup there.
                if (string.IsNullOrWhiteSpace(nuevoToken))
                {
                    return;
                }

                using var reqRetry = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, endpoint);
                reqRetry.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", nuevoToken);
                resp = await _httpCatalogoGlobal.SendAsync(reqRetry);
            }

            using (resp)
            {
                // Any non-success status, including a 404 for an unknown code, leaves the form as
                // it was.
                if (!resp.IsSuccessStatusCode)
                {
                    return;
                }

            await using var stream = await resp.Content.ReadAsStreamAsync();
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream);
            var root = doc.RootElement;

            string? nombre = root.TryGetProperty("nombre", out var n) ? n.GetString() : null;
            string? unidadClave = root.TryGetProperty("unidad_medida_clave", out var uck) ? uck.GetString() : null;
            string? catSugerida = root.TryGetProperty("categoria_sugerida", out var cat) ? cat.GetString() : null;
            string? imagenUrl = root.TryGetProperty("imagen_url", out var img) ? img.GetString() : null;

            // Each price is read only when it is a JSON number. Missing, null or string values
            // become null instead of throwing.
            long? precioMinCentavos = root.TryGetProperty("precio_min_centavos", out var pmin) && pmin.ValueKind == System.Text.Json.JsonValueKind.Number
                ? pmin.GetInt64()
                : null;
            long? precioSugeridoCentavos = root.TryGetProperty("precio_sugerido_centavos", out var pmed) && pmed.ValueKind == System.Text.Json.JsonValueKind.Number
                ? pmed.GetInt64()
                : null;
            long? precioMaxCentavos = root.TryGetProperty("precio_max_centavos", out var pmax) && pmax.ValueKind == System.Text.Json.JsonValueKind.Number
                ? pmax.GetInt64()
                : null;

            // A non-blank name replaces whatever the user already typed.
            if (!string.IsNullOrWhiteSpace(nombre))
            {
                AltaRapidaNombre = nombre.Trim();
            }

            if (!string.IsNullOrWhiteSpace(unidadClave))
            {
                // A unit is applied only when its key matches a local unit, ignoring case. Unknown
                // keys leave the current unit.
                var unidad = UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, unidadClave, StringComparison.OrdinalIgnoreCase));
                if (unidad is not null)
                {
                    AltaRapidaUnidadSeleccionada = unidad;
                }
            }

            // A suggested category never overrides a category already chosen. It is matched to a
            // local category by trimmed name, ignoring case.
            if (!string.IsNullOrWhiteSpace(catSugerida) && AltaRapidaCategoriaSeleccionada is null)
            {
                var local = Categorias.FirstOrDefault(c =>
                    string.Equals(c.Nombre?.Trim(), catSugerida.Trim(), StringComparison.OrdinalIgnoreCase));
                if (local is not null)
                {
                    AltaRapidaCategoriaSeleccionada = local;
                }
            }

            if (precioSugeridoCentavos.HasValue && precioSugeridoCentavos.Value > 0)
            {
                // The suggested price fills the field only when it is empty or non-positive. 2550
                // cents becomes 25.50, rounded half away from zero.
                if (!AltaRapidaPrecioVenta.HasValue || AltaRapidaPrecioVenta.Value <= 0m)
                {
                    AltaRapidaPrecioVenta = Math.Round(precioSugeridoCentavos.Value / 100m, 2, MidpointRounding.AwayFromZero);
                }
            }

            // The price range is shown only when both ends are positive. A minimum of 1999 and a
            // maximum of 2999 cents give "Catálogo Maestro ($19.99 – $29.99)".
            AltaRapidaFuenteTexto = (precioMinCentavos.HasValue && precioMaxCentavos.HasValue && precioMinCentavos.Value > 0 && precioMaxCentavos.Value > 0)
                ? $"Catálogo Maestro (${precioMinCentavos.Value / 100m:N2} – ${precioMaxCentavos.Value / 100m:N2})"
                : "Catálogo Maestro";

            // The image URL in the response only signals that an image exists. The download builds
            // its own path from the base URL and the code.
            if (!string.IsNullOrWhiteSpace(imagenUrl))
            {
                await DescargarImagenCatalogoGlobalAsync(baseUrl, ean);
            }
            }
        }
        catch (Exception ex)
        {
            // Network, parsing and preference errors are logged at debug level and swallowed, so
            // the modal keeps working offline.
            Serilog.Log.Debug(ex, "[ALTA RAPIDA] Consulta al Catálogo Maestro omitida (modo offline o sin conexión).");
        }
        finally
        {
            AltaRapidaBuscandoNube = false;
        }
    }

    /// <summary>Renueva el JWT del catálogo global usando /auth/refresh y persiste el nuevo token.</summary>
    private async Task<string?> RenovarTokenCatalogoGlobalAsync(string baseUrl, string negocioId)
    {
        // Returns the new access token, or null on any failure. A null result tells the caller to
        // give up on the lookup.
        try
        {
            if (_repositorioPreferencias is null)
            {
                return null;
            }

            string? refreshToken = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_api_refresh_token");
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return null;
            }

            string url = $"{baseUrl.TrimEnd('/')}/api/v1/auth/refresh";
            // The anonymous object serializes to {"refresh_token": "..."}, with the member name
            // used as the JSON key.
            var payload = new { refresh_token = refreshToken };
            string jsonBody = System.Text.Json.JsonSerializer.Serialize(payload);

            using var content = new System.Net.Http.StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            using var resp = await _httpCatalogoGlobal.PostAsync(url, content);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            await using var stream = await resp.Content.ReadAsStreamAsync();
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream);
            string? nuevoAccess = doc.RootElement.TryGetProperty("access_token", out var at) ? at.GetString() : null;
            string? nuevoRefresh = doc.RootElement.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
            if (string.IsNullOrWhiteSpace(nuevoAccess))
            {
                return null;
            }

            // The new access token is stored before it is returned, so later lookups start with
            // it. The refresh token is replaced only when the server sends a new one; otherwise
            // the old one is kept.
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_token", nuevoAccess);
            if (!string.IsNullOrWhiteSpace(nuevoRefresh))
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_api_refresh_token", nuevoRefresh);
            }

            return nuevoAccess;
        }
        catch
        {
            // Every exception, including a failed preference write after a successful refresh,
            // results in null.
            return null;
        }
    }

    /// <summary>
    /// Downloads the thumbnail, stores it on disk and sets the preview, path and bytes that
    /// registration and TransferirAEditorCompletoAsync read. Any failure leaves the previous image
    /// untouched.
    /// </summary>
    private async Task DescargarImagenCatalogoGlobalAsync(string baseUrl, string ean)
    {
        try
        {
            string imgUrl = $"{baseUrl.TrimEnd('/')}/api/v1/catalogo-global/{Uri.EscapeDataString(ean)}/imagen.jpg";

            // Imagen pública: se descarga sin Authorization.
            using var resp = await _httpCatalogoGlobal.GetAsync(imgUrl);
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }

            byte[] bytes = await resp.Content.ReadAsByteArrayAsync();
            // Empty bodies and bodies over 2 MiB (2,097,152 bytes) are discarded before anything
            // is written.
            if (bytes.Length == 0 || bytes.Length > 2 * 1024 * 1024)
            {
                return;
            }

            string baseFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen", "Imagenes", "Productos");

            if (!Directory.Exists(baseFolder))
            {
                Directory.CreateDirectory(baseFolder);
            }

            // Only letters and digits are kept, so "750-1234" becomes "prod_global_7501234.jpg".
            // The same code always maps to the same file, and a later download overwrites it.
            string eanLimpio = new string(ean.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrEmpty(eanLimpio))
            {
                // If nothing usable remains, the first 8 hex characters of a new GUID are used,
                // which gives a fresh file name on each download.
                eanLimpio = Guid.NewGuid().ToString("N")[..8];
            }
            string nombreArchivo = $"prod_global_{eanLimpio}.jpg";
            string rutaDestino = Path.Combine(baseFolder, nombreArchivo);

            await File.WriteAllBytesAsync(rutaDestino, bytes);

            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes the image during EndInit, so the MemoryStream can be disposed
                // right after. DecodePixelWidth limits the decoded size to a 120-pixel-wide
                // thumbnail.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 120;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // A frozen bitmap can be assigned to a UI-bound property even if this continuation
                // runs off the UI thread.
                bitmap.Freeze();
            }

            // The three image fields are set together, and only after the file is written and the
            // bitmap decoded, so they stay consistent.
            _altaRapidaImagenBytesParaGuardar = bytes;
            AltaRapidaImagenPath = rutaDestino;
            AltaRapidaImagenPreview = bitmap;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[ALTA RAPIDA] No se pudo descargar la miniatura del Catálogo Maestro.");
        }
    }


    [RelayCommand]
    public async Task GenerarCodigoInternoAltaRapidaAsync()
    {
        var res = await _servicioCatalogo.GenerarCodigoBarrasInternoAsync();
        // The code is applied only for a successful result with non-blank data. Otherwise an
        // inline error is shown in the modal.
        if (res.IsExito && !string.IsNullOrWhiteSpace(res.Datos))
        {
            AltaRapidaCodigoBarras = res.Datos;
        }
        else
        {
            AltaRapidaTieneError = true;
            AltaRapidaMensajeError = "No se pudo generar el codigo interno.";
        }
    }



    [RelayCommand]
    public async Task TransferirAEditorCompletoAsync()
    {

        // The modal values are captured before the modal is hidden and the editor is opened, so
        // the editor receives them exactly as they were at transfer time.
        string tmpCodigo = AltaRapidaCodigoBarras;
        string tmpNombre = AltaRapidaNombre;
        decimal? tmpPrecio = AltaRapidaPrecioVenta;
        decimal? tmpCosto = AltaRapidaPrecioCosto;
        var tmpUnidad = AltaRapidaUnidadSeleccionada;
        bool tmpEsServ = AltaRapidaEsServicio;
        bool tmpEsGran = tmpUnidad?.PermiteDecimales ?? false;
        string? tmpImgPath = AltaRapidaImagenPath;
        byte[]? tmpImgBytes = _altaRapidaImagenBytesParaGuardar;

        MostrarAltaRapida = false;

        await AbrirNuevoProductoAsync();



        // Blank text and non-positive prices are skipped, so the editor keeps its own defaults for
        // those fields.
        if (!string.IsNullOrWhiteSpace(tmpCodigo))
        {
            EditorCodigoBarras = tmpCodigo;
        }

        if (!string.IsNullOrWhiteSpace(tmpNombre))
        {
            EditorNombre = tmpNombre;
        }

        if (tmpPrecio.HasValue && tmpPrecio.Value > 0m)
        {
            EditorPrecioVenta = tmpPrecio.Value;
        }

        if (tmpCosto.HasValue && tmpCosto.Value > 0m)
        {
            EditorPrecioCosto = tmpCosto.Value;
        }

        // The image is handed over only when both the path and the bytes exist. It is marked as
        // modified so that the editor treats it as a new image to save.
        if (!string.IsNullOrWhiteSpace(tmpImgPath) && tmpImgBytes != null)
        {
            _editorImagenBytesParaGuardar = tmpImgBytes;
            _editorImagenFueModificada = true;
            EditorImagenPath = tmpImgPath;
            OnPropertyChanged(nameof(EditorTieneImagen));
        }

        if (tmpUnidad != null)
        {
            EditorUnidadSeleccionada = tmpUnidad;
            EditorUnidadId = tmpUnidad.UnidadId;
            // The editor's unit text prefers the unit key and falls back to the unit name.
            EditorUnidad = !string.IsNullOrWhiteSpace(tmpUnidad.Clave) ? tmpUnidad.Clave : tmpUnidad.Nombre;
        }

        // The service and bulk flags are always overwritten. Bulk follows whether the unit allows
        // decimals, and is false when no unit was selected.
        EditorEsServicio = tmpEsServ;
        EditorEsGranel = tmpEsGran;
    }
}
