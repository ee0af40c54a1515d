/*
 * Loads the business, branch, active promotions and base catalog data that the sale view model
 * shows. Each loader first awaits its repository or service calls and then posts results to the UI
 * dispatcher. The business and branch are kept in fields that survive between calls. The branch is
 * matched from the session, with the principal branch as a fallback. Business and promotion errors
 * are logged. The catalog routine makes sure a category exists, saves six products under it and
 * then reloads the quick-product list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Contratos;
using GalneRen.Interfaz.ModelosVista.Comun;
using System.Windows;
using System.Net.Http;
using System.Text.Json;
using System.Linq;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
{
    private async Task CargarNegocioYSucursalAsync()
    {
        if (_repositorioNegocio == null) return;
        // CompareExchange sets the flag to 1 only if it was 0, so a concurrent second call sees 1
        // and returns at once; the finally block resets it to 0.
        if (Interlocked.CompareExchange(ref _cargandoNegocioYSucursal, 1, 0) != 0) return;

        try
        {
            // The business is fetched once per instance and reused on later calls.
            if (_negocioCache == null)
                _negocioCache = await _repositorioNegocio.ObtenerNegocioAsync();

            // With a session branch id, the cache is replaced on every call by the
            // case-insensitive match among active branches, or by null when none matches.
            if (!string.IsNullOrWhiteSpace(_sesion?.SucursalId))
            {
                var sucursales = await _repositorioNegocio.ListarSucursalesAsync(
                    _sesion.NegocioId,
                    incluirInactivas: false);
                _sucursalCache = sucursales.FirstOrDefault(s =>
                    string.Equals(s.SucursalId, _sesion.SucursalId, StringComparison.OrdinalIgnoreCase));
            }

            // Example: the session branch is inactive, so the match is null and the principal
            // branch is loaded instead.
            if (_sucursalCache == null)
                _sucursalCache = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();

            // The dispatcher operation is not awaited, and nothing is notified when there is no
            // current Application.
            _ = Application.Current?.Dispatcher?.InvokeAsync(NotificarDatosNegocio);
        }
        catch (Exception ex)
        {
            // Failures are not rethrown, so the caches keep whatever was assigned before the
            // exception.
            Serilog.Log.Warning(ex, "[POS] Error al cargar informacion del negocio y sucursal.");
        }
        finally
        {
            Interlocked.Exchange(ref _cargandoNegocioYSucursal, 0);
        }
    }

    private async Task CargarPromocionesAsync()
    {
        if (_servicioPromociones == null) return;
        try
        {
            // A null session yields empty ids for the listing and the validity check.
            var negocioId = _sesion?.NegocioId ?? string.Empty;
            var sucursalId = _sesion?.SucursalId ?? string.Empty;
            // Inactive promotions are requested too, because filtering happens here: a non-blank
            // name, Activo, and EstaVigente at local time for this branch.
            var r = await _servicioPromociones.ListarPromocionesAsync(negocioId, soloActivas: false);
            if (r.IsExito && r.Datos is not null)
            {
                var ahora = DateTime.Now;
                var vigentes = r.Datos
                    .Where(p =>
                        !string.IsNullOrWhiteSpace(p.Nombre) &&
                        p.Activo &&
                        p.EstaVigente(ahora, sucursalId))
                    .ToList();

                // The filter runs before dispatching, so the UI thread only clears and refills the
                // collection.
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    PromocionesActivas.Clear();
                    foreach (var promo in vigentes)
                        PromocionesActivas.Add(promo);
                });
            }
            else if (!r.IsExito)
            {
                Serilog.Log.Warning(
                    "No se pudieron cargar promociones activas en POS: {Mensaje}",
                    r.Mensaje);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar promociones activas para el punto de venta.");
        }
    }

    private async Task CargarCategoriasEInicializarCatalogoBaseAsync()
    {
        try
        {
            var catRes = await _servicioCatalogo.ListarCategoriasAsync();
            // The first listed category becomes the base; null data or an empty list gives an
            // empty id.
            var categoriaBaseId = catRes.Datos?.FirstOrDefault()?.CategoriaId ?? string.Empty;
            if (string.IsNullOrEmpty(categoriaBaseId))
            {
                var guardarCat = await _servicioCatalogo.GuardarCategoriaAsync(new DtoGuardarCategoria
                {
                    Nombre = "Abarrotes y Bebidas",
                    ColorHex = "#FF6B00",
                    Icono = "Tag24"
                });
                categoriaBaseId = guardarCat.Datos ?? string.Empty;
            }

            var mockProductos = new List<DtoGuardarProducto>
            {
                new() { CategoriaId = categoriaBaseId, Nombre = "Refresco Coca-Cola 600ml", CodigoBarras = "7501055300075", PrecioVenta = 18.00m, PrecioCosto = 12.00m, Unidad = "PZA", EsGranel = false },
                new() { CategoriaId = categoriaBaseId, Nombre = "Galletas Chokis 76g", CodigoBarras = "7501000111209", PrecioVenta = 22.00m, PrecioCosto = 15.00m, Unidad = "PZA", EsGranel = false },
                new() { CategoriaId = categoriaBaseId, Nombre = "Agua Purificada Ciel 1L", CodigoBarras = "7501055310883", PrecioVenta = 12.00m, PrecioCosto = 7.50m, Unidad = "PZA", EsGranel = false },
                new() { CategoriaId = categoriaBaseId, Nombre = "Papas Sabritas Original 45g", CodigoBarras = "7501011115685", PrecioVenta = 20.00m, PrecioCosto = 14.00m, Unidad = "PZA", EsGranel = false },
                new() { CategoriaId = categoriaBaseId, Nombre = "Manzana Golden (Granel)", CodigoBarras = "2001", PrecioVenta = 38.00m, PrecioCosto = 25.00m, Unidad = "KG", EsGranel = true },
                new() { CategoriaId = categoriaBaseId, Nombre = "Detergente Multiusos 1kg", CodigoBarras = "7501032900101", PrecioVenta = 42.00m, PrecioCosto = 30.00m, Unidad = "PZA", EsGranel = false }
            };

            // Products are saved one at a time, in order, on every call of this method.
            foreach (var p in mockProductos)
                await _servicioCatalogo.GuardarProductoAsync(p, true);

            // Quick products are reloaded only after all saves finish, so the reload can include
            // them.
            await CargarProductosRapidosAsync();
        }
        catch { }
    }
}
