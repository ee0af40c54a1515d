/*
 * Works out the unit price of a product in centavos for a branch and an optional customer. It
 * picks a price list by precedence: the customer's assigned list, then the branch default list,
 * then the business default list. If that list has no positive price it retries the business
 * default list, then falls back to the catalog sale price. The base price, any current offer and
 * any wholesale tiers then go through ManejadorPrecedenciaPrecios.Resolver to get the final price
 * and its flags. Customers, branches and lists are cached in shared concurrent dictionaries that
 * only InvalidarCache empties; it runs on change notifications and after tariffs are saved. Every
 * public method turns exceptions into ResultadoOperacion failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Motor central de resolución de precios dinámicos.
/// Implementa la precedencia: Tarjeta de Cliente -> Sucursal Default -> Global Default.
/// </summary>
public class ServicioMotorPrecios : IServicioMotorPrecios
{
    private readonly IRepositorioListasPrecio _repositorioListas;
    private readonly IRepositorioCatalogo _repositorioCatalogo;
    private readonly IRepositorioCliente _repositorioCliente;
    private readonly IRepositorioNegocio _repositorioNegocio;
    private readonly IAppSesion _sesion;

    // Caché en memoria compartido para los datos maestros del motor de precios
    private readonly ConcurrentDictionary<string, ListaPrecio> _cacheListas = new();
    /// <summary>
    /// Branch cache keyed by branch id alone, filled by filtering the business's full branch
    /// listing; only branches that were found are stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sucursal> _cacheSucursales = new();
    /// <summary>
    /// Only customers that were found are stored, so an unknown customer id is queried again on
    /// every call.
    /// </summary>
    private readonly ConcurrentDictionary<string, Cliente> _cacheClientes = new();

    /// <summary>
    /// The change notifier is optional. Without it the caches are cleared only by
    /// GuardarTarifasProductoAsync or an explicit InvalidarCache call, so customer, branch or list
    /// edits made elsewhere stay stale until then.
    /// </summary>
    public ServicioMotorPrecios(
        IRepositorioListasPrecio repositorioListas,
        IRepositorioCatalogo repositorioCatalogo,
        IRepositorioCliente repositorioCliente,
        IRepositorioNegocio repositorioNegocio,
        IAppSesion sesion,
        IServicioNotificacionCambios? notificador = null)
    {
        _repositorioListas = repositorioListas;
        _repositorioCatalogo = repositorioCatalogo;
        _repositorioCliente = repositorioCliente;
        _repositorioNegocio = repositorioNegocio;
        _sesion = sesion;

        if (notificador != null)
        {
            notificador.CatalogoModificado += InvalidarCache;
            notificador.ClientesModificado += InvalidarCache;
            notificador.SucursalesModificadas += InvalidarCache;
            // This event carries an argument that is discarded; any change of the global branch
            // empties every cache.
            notificador.SucursalGlobalCambiada += (_) => InvalidarCache();
        }
    }

    /// <summary>
    /// With the default quantity of 1, wholesale tiers are never loaded, because the tier lookup
    /// below requires a quantity above 1.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResolucionPrecio>> ResolverPrecioAsync(
        string productoId,
        string sucursalId,
        string? clienteId = null,
        decimal cantidad = 1.0m)
    {
        // Any exception from a repository or from the precedence resolver ends up in the catch
        // below as an ErrorInterno failure carrying the exception message.
        try
        {
            // 1. Validaciones previas
            if (string.IsNullOrWhiteSpace(productoId))
                return ResultadoOperacion<DtoResolucionPrecio>.Falla("El ID de producto es requerido.", CodigosError.DatosInvalidos);
                
            // Ids starting with the customer-payment product prefix are rejected, ignoring case,
            // before any repository call.
            if (productoId.StartsWith(ConstantesCreditos.ProductoIdAbonoCliente, StringComparison.OrdinalIgnoreCase))
                return ResultadoOperacion<DtoResolucionPrecio>.Falla(ConstantesCreditos.MensajeAbonoSinPrecioCatalogo, CodigosError.OperacionNoPermitida);

            // The business id comes from the session, not from a parameter. If it is blank, steps
            // 3 and 3.5 are skipped and only customer, branch and catalog prices can apply.
            var negocioId = _sesion.NegocioId; // Multi-tenancy obligatorio
            string? listaSeleccionadaId = null;
            // These defaults stand when no list resolves or the chosen list cannot be loaded.
            string nombreLista = GalneRen.Recursos.Lang.Motor_Nombre_General_Predeterminada;
            OrigenPrecioResuelto origen = OrigenPrecioResuelto.PrecioBase;

            // -------------------------------------------------------------------------
            // PASO 1 (Máxima Prioridad): ¿Tiene una Lista de Precios Asignada el Cliente?
            // -------------------------------------------------------------------------
            if (!string.IsNullOrWhiteSpace(clienteId))
            {
                Cliente? cliente;
                // The customer cache key is the customer id only, with no business id, so entries
                // are shared across whatever business the session holds.
                if (!_cacheClientes.TryGetValue(clienteId, out cliente))
                {
                    cliente = await _repositorioCliente.ObtenerClientePorIdAsync(clienteId);
                    if (cliente != null)
                        _cacheClientes.TryAdd(clienteId, cliente);
                }
                
                // A customer who exists but has no list id falls through to the branch step with
                // origen still PrecioBase.
                if (cliente != null && !string.IsNullOrWhiteSpace(cliente.ListaPrecioId))
                {
                    listaSeleccionadaId = cliente.ListaPrecioId;
                    origen = OrigenPrecioResuelto.TarifaCliente;
                }
            }

            // -------------------------------------------------------------------------
            // PASO 2: Si el cliente no tiene lista, buscar por Sucursal
            // -------------------------------------------------------------------------
            if (string.IsNullOrWhiteSpace(listaSeleccionadaId) && !string.IsNullOrWhiteSpace(sucursalId))
            {
                Sucursal? sucursal;
                // On a cache miss the whole branch list of the business is fetched and searched by
                // id, so caching avoids repeating that listing call.
                if (!_cacheSucursales.TryGetValue(sucursalId, out sucursal))
                {
                    // La sucursal opera físicamente en la computadora. Necesitamos sus detalles.
                    var sucursales = await _repositorioNegocio.ListarSucursalesAsync(negocioId);
                    sucursal = sucursales.FirstOrDefault(s => s.SucursalId == sucursalId);
                    if (sucursal != null)
                        _cacheSucursales.TryAdd(sucursalId, sucursal);
                }
                // A branch with no default list leaves the selection empty, so step 3 runs.
                if (sucursal != null && !string.IsNullOrWhiteSpace(sucursal.ListaPrecioDefaultId))
                {
                    listaSeleccionadaId = sucursal.ListaPrecioDefaultId;
                    origen = OrigenPrecioResuelto.TarifaSucursal;
                }
            }

            // -------------------------------------------------------------------------
            // PASO 3: Si la sucursal tampoco definió tarifa, buscar la General Predeterminada
            // -------------------------------------------------------------------------
            if (string.IsNullOrWhiteSpace(listaSeleccionadaId) && !string.IsNullOrWhiteSpace(negocioId))
            {
                // Puede ser la lista "Venta al Público (General)" que se crea por defecto
                var listaGlobalDefault = await _repositorioListas.ObtenerPredeterminadaAsync(negocioId);
                if (listaGlobalDefault != null)
                {
                    listaSeleccionadaId = listaGlobalDefault.ListaId;
                    origen = OrigenPrecioResuelto.TarifaSucursal; // Tratada como default general
                    // Caching the default list here lets the name lookup below hit the cache
                    // instead of the repository.
                    _cacheListas.TryAdd(listaGlobalDefault.ListaId, listaGlobalDefault);
                }
            }

            // Nombre y Precio de la lista seleccionada
            ListaPrecio? listaResuelta = null;
            if (!string.IsNullOrWhiteSpace(listaSeleccionadaId))
            {
                // If the id does not match any list, nombreLista keeps the general default name
                // but listaSeleccionadaId is kept, so the price lookup below still queries it.
                if (!_cacheListas.TryGetValue(listaSeleccionadaId, out listaResuelta))
                {
                    listaResuelta = await _repositorioListas.ObtenerPorIdAsync(listaSeleccionadaId);
                    if (listaResuelta != null)
                        _cacheListas.TryAdd(listaSeleccionadaId, listaResuelta);
                }
                
                if (listaResuelta != null)
                {
                    nombreLista = listaResuelta.Nombre;
                }
            }

            // Buscar el precio en la lista detalle
            int precioListaOriginalCentavos = 0;

            if (!string.IsNullOrWhiteSpace(listaSeleccionadaId))
            {
                var precioEnTarifa = await _repositorioListas.ObtenerPrecioProductoEnListaAsync(listaSeleccionadaId, productoId);
                // A zero or negative price counts as no price, which triggers the fallback steps
                // below.
                if (precioEnTarifa != null && precioEnTarifa.PrecioVenta > 0)
                {
                    precioListaOriginalCentavos = precioEnTarifa.PrecioVenta;
                }
            }

            // -------------------------------------------------------------------------
            // PASO 3.5: Resiliencia Extrema (Fallback)
            // Si no hubo precio en la lista seleccionada ni en la global, 
            // pero el negocio tiene una lista predeterminada y esta es diferente
            // a la actual, intentar con esa como última red de seguridad.
            // Esto resuelve casos donde la lista de la sucursal está vacía o
            // el vínculo está corrupto.
            // -------------------------------------------------------------------------
            if (precioListaOriginalCentavos <= 0 && !string.IsNullOrWhiteSpace(negocioId))
            {
                // The default list is read from the repository again here, not from the cache.
                // When step 3 already chose it, the ids match and the duplicate price query is
                // skipped. Example: a customer list L1 without this product and a default list L0
                // priced at 1250 give 1250 centavos, list L0 and origin PrecioBase.
                var listaDefault = await _repositorioListas.ObtenerPredeterminadaAsync(negocioId);
                
                if (listaDefault != null && listaDefault.ListaId != listaSeleccionadaId)
                {
                    var precioEnDefault = await _repositorioListas.ObtenerPrecioProductoEnListaAsync(listaDefault.ListaId, productoId);
                    if (precioEnDefault != null && precioEnDefault.PrecioVenta > 0)
                    {
                        precioListaOriginalCentavos = precioEnDefault.PrecioVenta;
                        nombreLista = listaDefault.Nombre;
                        listaSeleccionadaId = listaDefault.ListaId;
                        origen = OrigenPrecioResuelto.PrecioBase;
                    }
                }
            }

            // Si el producto realmente no tiene precio, intentar desde el catálogo
            var productoDetalle = default(DtoProductoCatalogo);
            // The catalog price is a decimal in currency units. It is scaled by 100 and rounded
            // with the default to-even rule, so 12.345 gives 1234.5, which rounds to 1234. This
            // path does not change nombreLista or listaSeleccionadaId, so the result may still
            // name a list whose price was not used.
            if (precioListaOriginalCentavos <= 0)
            {
                productoDetalle = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, sucursalId);
                if (productoDetalle != null && productoDetalle.PrecioVenta > 0)
                {
                    precioListaOriginalCentavos = (int)Math.Round(productoDetalle.PrecioVenta * 100);
                    origen = OrigenPrecioResuelto.PrecioBase;
                }
            }

            // The call fails only when no price was found and the product itself was not found. A
            // catalog product priced at zero continues and succeeds with a base of 0 centavos.
            if (precioListaOriginalCentavos <= 0 && productoDetalle == null)
            {
                return ResultadoOperacion<DtoResolucionPrecio>.Falla(
                    $"El producto '{productoId}' carece de un precio configurado base o en listas de tarifa.", CodigosError.ProductoNoEncontrado);
            }

            // -------------------------------------------------------------------------
            // PASO 4: Evaluar Ofertas y Mayoreo
            // -------------------------------------------------------------------------
            int precioFinalCentavos = precioListaOriginalCentavos;
            bool esOferta = false;
            bool esMayoreo = false;

            // The product is fetched here only when a list price was found earlier, because the
            // catalog fallback already loaded it otherwise.
            productoDetalle ??= await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, sucursalId);

            IReadOnlyList<DtoEscalaMayoreo>? escalas = null;
            // Tiers are considered only for quantities above 1 with a non-blank branch. The
            // product's own tiers are preferred, and the repository is queried only when that
            // collection is missing or empty.
            if (cantidad > 1 && !string.IsNullOrWhiteSpace(sucursalId))
            {
                escalas = productoDetalle?.EscalasMayoreo is { Count: > 0 }
                    ? productoDetalle.EscalasMayoreo
                    : await _repositorioCatalogo.ObtenerEscalasMayoreoAsync(productoId, sucursalId);
            }

            // The base goes back to currency units, for example 1250 centavos becomes 12.50. An
            // offer price is passed only when TieneOfertaVigente is true, and a missing wholesale
            // minimum is passed as 0.
            var resolucion = ManejadorPrecedenciaPrecios.Resolver(
                (decimal)precioListaOriginalCentavos / 100,
                productoDetalle?.TieneOfertaVigente == true ? productoDetalle.PrecioOferta : null,
                cantidad,
                escalas,
                productoDetalle?.PrecioMayoreo,
                productoDetalle?.MinimoMayoreo ?? 0,
                null);

            // The resolved unit price is converted back to centavos with the same rounding.
            // PrecioListaOriginalCentavos keeps the pre-offer base, so the two figures can be
            // compared.
            precioFinalCentavos = (int)Math.Round(resolucion.PrecioUnitario * 100);
            esOferta = resolucion.EsOferta;
            esMayoreo = resolucion.EsMayoreo;
            // If the resolver reports both flags, the origin records the offer, not the wholesale
            // tier.
            if (esOferta)
            {
                origen = OrigenPrecioResuelto.OfertaTemporal;
            }
            else if (esMayoreo)
            {
                origen = OrigenPrecioResuelto.EscalaMayoreo;
            }

            // Ensamblar el DTO de respuesta
            var dtoResult = new DtoResolucionPrecio
            {
                ProductoId = productoId,
                ListaId = listaSeleccionadaId,
                NombreListaAplicada = nombreLista,
                PrecioListaOriginalCentavos = precioListaOriginalCentavos,
                PrecioFinalCentavos = precioFinalCentavos,
                Origen = origen,
                EsOferta = esOferta,
                EsMayoreo = esMayoreo
            };

            return ResultadoOperacion<DtoResolucionPrecio>.Exito(dtoResult, GalneRen.Recursos.Lang.Msg_Precio_Resuelto);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<DtoResolucionPrecio>.Falla($"Error al resolver el precio dinámico: {ex.Message}", CodigosError.ErrorInterno);
        }
    }

    /// <summary>
    /// Blank ids are dropped and duplicates removed with ordinal comparison. Each id is resolved
    /// one after another with quantity 1, so wholesale tiers never apply in a batch. Items that
    /// fail are left out silently, so the dictionary can hold fewer entries than requested, and the
    /// batch still succeeds even if every item failed. The shared caches let later items reuse the
    /// customer and branch loaded for the first.
    /// </summary>
    public async Task<ResultadoOperacion<Dictionary<string, DtoResolucionPrecio>>> ResolverPreciosLoteAsync(
        IEnumerable<string> productosIds,
        string sucursalId,
        string? clienteId = null)
    {
        try
        {
            // Invocación iterativa segura
            var idsUnicos = productosIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();
            var resultados = new Dictionary<string, DtoResolucionPrecio>();

            foreach (var id in idsUnicos)
            {
                var resolucion = await ResolverPrecioAsync(id, sucursalId, clienteId);
                // A successful result with null data is treated like a failure and skipped.
                if (resolucion.EsExitoso && resolucion.Datos != null)
                {
                    resultados[id] = resolucion.Datos;
                }
            }

            return ResultadoOperacion<Dictionary<string, DtoResolucionPrecio>>.Exito(resultados, GalneRen.Recursos.Lang.Msg_Lote_Precios_Resuelto);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<Dictionary<string, DtoResolucionPrecio>>.Falla($"Error al procesar lote de precios: {ex.Message}", CodigosError.ErrorInterno);
        }
    }

    /// <summary>
    /// The business id is taken from the parameter, not the session, and inactive lists are
    /// included because soloActivas is false.
    /// </summary>
    public async Task<ResultadoOperacion<List<ListaPrecio>>> ListarListasDisponiblesAsync(string negocioId)
    {
        try
        {
            var listas = await _repositorioListas.ListarPorNegocioAsync(negocioId, soloActivas: false);
            return ResultadoOperacion<List<ListaPrecio>>.Exito(listas, GalneRen.Recursos.Lang.Msg_Listas_Tarifa_Obtenidas);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<ListaPrecio>>.Falla($"{GalneRen.Recursos.Lang.Err_Listar_Tarifas} {ex.Message}", CodigosError.ErrorInterno);
        }
    }

    /// <summary>
    /// Returns the product's detail rows across all lists as the repository gives them, with no
    /// business filter and no cache.
    /// </summary>
    public async Task<ResultadoOperacion<List<ListaPrecioDetalle>>> ObtenerTarifasProductoAsync(string productoId)
    {
        try
        {
            var detalles = await _repositorioListas.ListarPreciosPorProductoAsync(productoId);
            return ResultadoOperacion<List<ListaPrecioDetalle>>.Exito(detalles, GalneRen.Recursos.Lang.Msg_Listas_Tarifa_Obtenidas);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<ListaPrecioDetalle>>.Falla($"{GalneRen.Recursos.Lang.Err_Obtener_Tarifas_Producto} {ex.Message}", CodigosError.ErrorInterno);
        }
    }

    /// <summary>
    /// The caches are cleared after the save even when the repository reports false, and that
    /// boolean is returned as the data of a successful result. Only an exception produces a
    /// failure.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> GuardarTarifasProductoAsync(string productoId, Dictionary<string, int> preciosPorListaCentavos)
    {
        try
        {
            var exito = await _repositorioListas.GuardarPreciosMultiplesAsync(productoId, preciosPorListaCentavos);
            InvalidarCache();
            return ResultadoOperacion<bool>.Exito(exito, GalneRen.Recursos.Lang.Msg_Tarifas_Guardadas);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla($"{GalneRen.Recursos.Lang.Err_Guardar_Tarifas_Producto} {ex.Message}", CodigosError.ErrorInterno);
        }
    }

    /// <summary>
    /// Product prices in lists are never cached, since they are queried on each resolution.
    /// Clearing therefore affects only customer, branch and list metadata, which is reloaded from
    /// the repositories on the next lookup.
    /// </summary>
    public void InvalidarCache()
    {
        _cacheListas.Clear();
        _cacheSucursales.Clear();
        _cacheClientes.Clear();
    }
}
