/*
 * Pulls catalog changes from the cloud sync endpoint and merges them into the local product
 * catalog and inventory for the session's business and branch. The command checks the token and
 * local services, then sends an authenticated GET, and on a 401 it renews the session and retries
 * once before parsing the JSON body. Each incoming product is matched to a local one by id, then
 * by barcode, and is saved only when its name, prices or active flag differ; its stock is then
 * reconciled through an adjustment movement. Afterwards the method stores the server watermark,
 * notifies catalog listeners if anything changed, records the sync and refreshes the account
 * status, with EstaBajandoNube marking the run in progress.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Sincronizacion;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    /// <summary>
    /// With concurrent executions disabled, the generated command will not start a second pull
    /// while one is still running.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task DescargarCambiosNubeAsync()
    {
        if (string.IsNullOrWhiteSpace(ApiToken))
        {
            MostrarMensaje("Primero inicia sesión en GalneRen Cloud para descargar cambios.", false);
            return;
        }

        // The merge needs the catalog service, the catalog repository and a business id, so it
        // stops before any network call if one of them is missing.
        if (_servicioCatalogo == null || _repositorioCatalogo == null || string.IsNullOrWhiteSpace(_sesion.NegocioId))
        {
            MostrarMensaje("No se pudo acceder al catálogo local en esta sesión.", false);
            return;
        }

        // This flag is cleared in the finally block, so the busy state ends on success, on failure
        // and on early exceptions alike.
        EstaBajandoNube = true;
        TieneMensaje = false;

        try
        {
            var urlBase = ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl).TrimEnd('/');
            var negocioId = _sesion.NegocioId;
            var sucursalId = _sesion.SucursalId ?? string.Empty;
            // The query suffix is empty, so every pull requests the endpoint without a
            // since-filter.
            var queryDesde = string.Empty;

            // The 30-second timeout surfaces as an exception, which is caught below and reported
            // like any other failure.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ApiToken.Trim());
            var response = await httpClient.GetAsync($"{urlBase}/api/v1/sync/catalogo/pull{queryDesde}");
            // On a 401 the first response is disposed and renewal is tried; only a non-blank new
            // token replaces the header and repeats the same GET once, otherwise the 401 response
            // falls through to the status check and throws.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                var tokenNuevo = await IntentarRenovarSesionNubeAsync(urlBase, false);
                if (!string.IsNullOrWhiteSpace(tokenNuevo))
                {
                    httpClient.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenNuevo.Trim());
                    response = await httpClient.GetAsync($"{urlBase}/api/v1/sync/catalogo/pull{queryDesde}");
                }
            }

            // Whichever response is final, the original or the retried one, is disposed here.
            using var respuesta = response;
            respuesta.EnsureSuccessStatusCode();

            var stream = await respuesta.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            var root = doc.RootElement;
            // The server's watermark is preferred; if it is absent, the current UTC time in
            // round-trip format is used instead, and a JSON null yields null, which skips saving
            // it later.
            var hasta = root.TryGetProperty("hasta", out var hastaEl)
                ? hastaEl.GetString()
                : DateTime.UtcNow.ToString("O");

            var aplicados = 0;

            // An absent, non-array or empty product list skips the merge, but the run still counts
            // as a successful sync.
            if (root.TryGetProperty("productos", out var productosEl) &&
                productosEl.ValueKind == JsonValueKind.Array &&
                productosEl.GetArrayLength() > 0)
            {
                // The id index is case-insensitive, and ToDictionary throws on duplicate ids,
                // which aborts the pull through the catch.
                var existentes = (await _repositorioCatalogo.ListarProductosAsync(negocioId, sucursalId, null))
                    .ToList();
                var porId = existentes.ToDictionary(p => p.ProductoId, StringComparer.OrdinalIgnoreCase);
                // Barcodes are trimmed and compared case-insensitively; when several local
                // products share one, the first listed wins.
                var porCodigo = existentes
                    .Where(p => !string.IsNullOrWhiteSpace(p.CodigoBarras))
                    .GroupBy(p => p.CodigoBarras!.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                foreach (var item in productosEl.EnumerateArray())
                {
                    var productoId = item.TryGetProperty("producto_id", out var idEl)
                        ? idEl.GetString() ?? ""
                        : "";
                    var nombre = item.TryGetProperty("nombre", out var nombreEl)
                        ? (nombreEl.GetString() ?? "").Trim()
                        : "";
                    // Items without a name are skipped entirely, including their stock
                    // reconciliation.
                    if (string.IsNullOrWhiteSpace(nombre))
                        continue;

                    var codigoBarras = item.TryGetProperty("codigo_barras", out var codEl) ? codEl.GetString() : null;
                    // Prices arrive as integer cents; a missing or non-numeric value becomes 0.
                    var precioVentaCent = item.TryGetProperty("precio_venta_centavos", out var pvEl) && pvEl.ValueKind == JsonValueKind.Number
                        ? pvEl.GetInt64()
                        : 0L;
                    var precioCostoCent = item.TryGetProperty("precio_compra_centavos", out var pcEl) && pcEl.ValueKind == JsonValueKind.Number
                        ? pcEl.GetInt64()
                        : 0L;
                    // activo and controla_stock default to true when absent, while granel defaults
                    // to false; a non-boolean value makes GetBoolean throw and ends the whole
                    // pull.
                    var activo = !item.TryGetProperty("activo", out var actEl) || actEl.GetBoolean();
                    var esGranel = item.TryGetProperty("se_vende_a_granel", out var graEl) && graEl.GetBoolean();
                    var controlaStock = !item.TryGetProperty("controla_stock", out var stEl) || stEl.GetBoolean();
                    var stockActual = item.TryGetProperty("stock_actual", out var stockEl) && stockEl.ValueKind == JsonValueKind.Number
                        ? stockEl.GetDecimal()
                        : (decimal?)null;

                    // Example: 1999 cents becomes 19.99; dividing by 100m is exact, so the
                    // rounding only fixes the scale at two decimals.
                    var precioVenta = Math.Round(precioVentaCent / 100m, 2, MidpointRounding.AwayFromZero);
                    var precioCosto = Math.Round(precioCostoCent / 100m, 2, MidpointRounding.AwayFromZero);

                    var local = porId.TryGetValue(productoId, out var porIdLocal)
                        ? porIdLocal
                        : null;
                    // The barcode fallback is used only when no local product matched by id, so a
                    // cloud id that is missing or unknown can still link to an existing product.
                    if (local == null && !string.IsNullOrWhiteSpace(codigoBarras) &&
                        porCodigo.TryGetValue(codigoBarras!.Trim(), out var porCodigoLocal))
                    {
                        local = porCodigoLocal;
                    }

                    // Only name (ordinal, case-sensitive), sale price, cost and active flag decide
                    // a save; a change in barcode, bulk sale or stock control alone does not.
                    var cambio = local == null ||
                                 !string.Equals(local.Nombre, nombre, StringComparison.Ordinal) ||
                                 local.PrecioVenta != precioVenta ||
                                 local.PrecioCosto != precioCosto ||
                                 local.Activo != activo;

                    // For a new product this stays null until the save returns its id, which the
                    // stock step below needs.
                    var productoIdAplicado = local?.ProductoId;
                    if (cambio)
                    {
                        // Fields the cloud does not send, such as category, unit, wholesale
                        // pricing and stock limits, are kept from the local product; new products
                        // default to the unit "pza", and EsServicio is the inverse of
                        // controla_stock.
                        var req = new DtoGuardarProducto
                        {
                            ProductoId = local?.ProductoId,
                            CategoriaId = local?.CategoriaId,
                            Nombre = nombre,
                            CodigoBarras = !string.IsNullOrWhiteSpace(codigoBarras) ? codigoBarras!.Trim() : local?.CodigoBarras,
                            Unidad = local?.Unidad ?? "pza",
                            UnidadId = local?.UnidadId,
                            EsGranel = esGranel,
                            EsServicio = !controlaStock,
                            PrecioVenta = precioVenta,
                            PrecioCosto = precioCosto,
                            PrecioMayoreo = local?.PrecioMayoreo,
                            MinimoMayoreo = local?.MinimoMayoreo ?? 0,
                            StockMinimo = local?.StockMinimo ?? 0,
                            StockMaximo = local?.StockMaximo,
                            Activo = activo,
                            DisponibleParaVenta = activo,
                            SucursalId = sucursalId
                        };

                        // A failed save is not reported; it just isn't counted, and the product
                        // keeps its previous id or none.
                        var cat = await _servicioCatalogo.GuardarProductoAsync(req, false);
                        if (cat.IsExito)
                        {
                            aplicados++;
                            if (!string.IsNullOrWhiteSpace(cat.Datos))
                                productoIdAplicado = cat.Datos;
                        }
                    }

                    // Stock is reconciled even when the product itself did not change, but only
                    // with a cloud value, an inventory repository, a resolved product id and a
                    // branch.
                    if (stockActual.HasValue && _repositorioInventario != null && !string.IsNullOrWhiteSpace(productoIdAplicado) &&
                        !string.IsNullOrWhiteSpace(sucursalId))
                    {
                        var stockLocal = await _repositorioInventario.ObtenerCantidadActualAsync(sucursalId, productoIdAplicado);
                        // Example: cloud 12 and local 9.5 give an adjustment with quantity 2.5,
                        // before 9.5 and after 12; the quantity is absolute, and the direction
                        // comes from the before and after values.
                        if (Math.Abs(stockActual.Value - stockLocal) > 0.0001m)
                        {
                            await _repositorioInventario.RegistrarMovimientoYAjustarStockAsync(new MovimientoInventario
                            {
                                MovimientoId = Guid.NewGuid().ToString(),
                                SucursalId = sucursalId,
                                ProductoId = productoIdAplicado!,
                                Tipo = "ajuste",
                                Cantidad = Math.Abs(stockActual.Value - stockLocal),
                                CantidadAntes = stockLocal,
                                CantidadDespues = stockActual.Value,
                                UsuarioId = _sesion.UsuarioId,
                                Nota = "Sincronizado desde GalneRen Cloud",
                                OcurridoEn = DateTime.UtcNow
                            });
                            // Stock adjustments count separately, so one product can add two to
                            // the total.
                            aplicados++;
                        }
                    }
                }
            }

            // The watermark is written only after every item has been processed, so an exception
            // midway leaves it unsaved while earlier saves remain.
            if (!string.IsNullOrWhiteSpace(hasta))
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "sync_catalogo_ultimo_pull_utc", hasta!);

            // Listeners are notified only when at least one save or adjustment took place.
            if (aplicados > 0)
                _notificador?.NotificarCatalogoModificado();

            await RegistrarUltimaSincronizacionExitosaAsync();
            await ConsultarEstadoCuentaCloudAsync();

            MostrarMensaje(
                aplicados > 0
                    ? $"[OK] Se aplicaron {aplicados} cambios de catálogo desde GalneRen Cloud."
                    : "[OK] Tu catálogo local ya está al día con GalneRen Cloud.",
                esExito: true);
        }
        catch (Exception ex)
        {
            // Network, HTTP status, JSON and repository errors all end here, and the exception
            // text is shown to the user.
            Serilog.Log.Error(ex, "Error al descargar cambios desde GalneRen Cloud.");
            MostrarMensaje("No se pudieron descargar cambios de la nube: " + ex.Message, false);
        }
        finally
        {
            EstaBajandoNube = false;
        }
    }
}

public partial class ItemProgresoSubidaNube : ObservableObject
{
    public string Nombre { get; init; } = string.Empty;

    /// <summary>
    /// The toolkit generates observable EstadoTexto, Variante and Detalle properties from these
    /// fields, starting as "Pendiente", "neutro" and empty.
    /// </summary>
    [ObservableProperty]
    private string _estadoTexto = "Pendiente";

    [ObservableProperty]
    private string _variante = "neutro";

    [ObservableProperty]
    private string _detalle = string.Empty;
}
