/*
 * Builds two pieces of the catalog editor: a cost preview for a composite product's recipe, and
 * the price-list rows shown for one product. The cost method walks the recipe rows, pricing direct
 * inputs from the row or the loaded catalogs and delegating option groups to
 * `CalcularCostosDeGrupoAsync`. It turns every failure into an `InvalidOperationException`. The
 * tariff loader clears the editor's tariff state, reads the product's stored prices and the
 * business's lists, and fills `EditorPrecioVenta`, `TarifasPersonalizadasProducto` and
 * `ListasPreciosDisponiblesParaAsignar`. Each tariff row takes its `CostoBase` from
 * `EditorPrecioCosto` when it is created, so that value should be set before loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

/// <summary>
/// ViewModel principal del módulo de catálogo (productos y categorías).
///</summary>
public partial class ModeloVistaCatalogo
    : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Adds each direct input's unit cost times its quantity to the cost of each nested option
    /// group, then rounds the sum.
    /// </summary>
    public async Task<decimal> CalcularCostoRecetaPreviewAsync(string productoPadreId)
    {
        if (_servicioProductoCompuesto == null || string.IsNullOrEmpty(productoPadreId))
        {
            // This check sits outside the try, so this exception reaches the caller without being
            // logged or wrapped.
            throw new InvalidOperationException("No se puede calcular el costo de la receta sin el servicio de productos compuestos y el producto padre.");
        }

        try
        {
            var respuestaReceta = await _servicioProductoCompuesto.ObtenerRecetaPorProductoAsync(productoPadreId);
            // A failed response or null data aborts the calculation. The exception is caught below
            // and wrapped again with this one as its inner exception.
            if (!respuestaReceta.IsExito || respuestaReceta.Datos == null)
            {
                throw new InvalidOperationException(
                    $"No se pudo obtener la receta para calcular su costo: {respuestaReceta.Mensaje}");
            }

            decimal costoInsumosDirectos = 0m;
            decimal costoInsumosAnidados = 0m;

            foreach (var item in respuestaReceta.Datos)
            {
                // A row with an input id is priced as a direct input even if it also has a group
                // id. Rows with neither id add nothing.
                if (!string.IsNullOrEmpty(item.ProductoInsumoId))
                {
                    // The unit cost is the row's own cost if it is positive, else the
                    // available-inputs catalog, else `Productos`, else 0. For example, row cost 0,
                    // catalog cost 12.5 and quantity 2 add 25.
                    decimal precioCostoUnitario = item.InsumoPrecioCosto > 0
                        ? item.InsumoPrecioCosto
                        : (CatalogoInsumosDisponibles.FirstOrDefault(p =>
                               p.ProductoId == item.ProductoInsumoId)
                           ?? Productos.FirstOrDefault(p =>
                               p.ProductoId == item.ProductoInsumoId))?.PrecioCosto ?? 0m;

                    costoInsumosDirectos += precioCostoUnitario * item.Cantidad;
                }
                else if (!string.IsNullOrEmpty(item.GrupoId))
                {
                    var grupoDef  = GruposOpcionesDisponibles
                        .FirstOrDefault(g => g.GrupoId == item.GrupoId);
                    // A group missing from `GruposOpcionesDisponibles` is costed as if it needed
                    // exactly one option.
                    int minOpciones = grupoDef?.CantidadMin ?? 1;
                    int maxOpciones = grupoDef?.CantidadMax ?? 1;

                    // Only the first tuple value is used here.
                    var (costoGrupo, _, _) = await CalcularCostosDeGrupoAsync(item.GrupoId, minOpciones, maxOpciones);
                    costoInsumosAnidados += costoGrupo;
                }
            }

            // For example, 10.456 direct plus 5.2 nested gives 15.656, which is returned as 15.66.
            return Math.Round(costoInsumosDirectos + costoInsumosAnidados, 2);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudo calcular el costo de la receta del producto {ProductoId}", productoPadreId);
            throw new InvalidOperationException(
                $"No se pudo calcular el costo de la receta del producto {productoPadreId}.",
                ex);
        }
    }

    /// <summary>
    /// A null or blank id stands for a new product. It gets no stored prices, but the business's
    /// lists are still split into footer rows and assignable lists.
    /// </summary>
    public async Task CargarTarifasPersonalizadasParaProductoAsync(string? productoId)
    {
        // Without the repository or session the method returns at once, and the previous product's
        // rows stay in place.
        if (_repositorioListas == null || _sesion == null) return;

        try
        {
            // ── LIMPIAR ESTADO ANTERIOR ──────────────────────────────────
            TarifasPersonalizadasProducto.Clear();
            // Everything is cleared first so that rows, assignable lists and pending deletions
            // from the previously edited product do not carry over.
            ListasPreciosDisponiblesParaAsignar.Clear();
            _listasEliminadasParaGuardar.Clear();
            MostrarSelectorAgregarTarifa       = false;
            ListaPrecioSeleccionadaParaAgregar = null;

            // ── OBTENER DATOS BD ─────────────────────────────────────────
            var preciosPorProductoBd = new List<ListaPrecioDetalle>();
            if (!string.IsNullOrWhiteSpace(productoId))
            {
                preciosPorProductoBd = await _repositorioListas.ListarPreciosPorProductoAsync(productoId);
            }

            var todasLasListasNegocio = await _repositorioListas.ListarPorNegocioAsync(
                _sesion.NegocioId, soloActivas: false);
            // Inactive lists are included (`soloActivas: false`) and kept in the field for other
            // members.
            _todasLasListasNegocio = todasLasListasNegocio;

            // ── IDENTIFICAR LISTAS PARA EL SLIDER SUPERIOR ───────────────
            var lpDefaultNegocio = todasLasListasNegocio.FirstOrDefault(l => l.EsPredeterminada)
                                ?? todasLasListasNegocio.FirstOrDefault(l => l.Orden == 1);

            // The business default is the list flagged `EsPredeterminada`, or the one with `Orden`
            // 1 if none is flagged.
            var listaSucursalId = SucursalSeleccionada?.ListaPrecioDefaultId;
            // The branch's default list wins when it is set and exists among the business lists.
            // Otherwise the business default is used.
            var listaPrincipalArriba = !string.IsNullOrEmpty(listaSucursalId)
                ? todasLasListasNegocio.FirstOrDefault(l => l.ListaId == listaSucursalId)
                  ?? lpDefaultNegocio
                : lpDefaultNegocio;

            if (listaPrincipalArriba != null && !string.IsNullOrWhiteSpace(productoId))
            {
                // Inicializar el precio principal con el de la lista de la sucursal o la del negocio
                var precioPrincipalBd = preciosPorProductoBd.FirstOrDefault(p => p.ListaId == listaPrincipalArriba.ListaId);
                // A stored price of zero counts as no price. If no positive price is found at all,
                // `EditorPrecioVenta` keeps whatever value it had.
                if (precioPrincipalBd != null && precioPrincipalBd.PrecioVenta > 0)
                {
                    EditorPrecioVenta = precioPrincipalBd.PrecioVentaDecimal;
                }
                else if (lpDefaultNegocio != null && lpDefaultNegocio.ListaId != listaPrincipalArriba.ListaId)
                {
                    // Sin precio en la lista de la sucursal → se precarga el precio de la lista predeterminada del negocio
                    var precioNegocioDefault = preciosPorProductoBd.FirstOrDefault(p => p.ListaId == lpDefaultNegocio.ListaId);
                    if (precioNegocioDefault != null && precioNegocioDefault.PrecioVenta > 0)
                    {
                        EditorPrecioVenta = precioNegocioDefault.PrecioVentaDecimal;
                    }
                }
            }

            // ── IDENTIFICAR LISTAS DEL SISTEMA Y PREDETERMINADAS PARA EL FOOTER ─────
            var listasArribaIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The main list is left out of the footer rows because its price is edited through
            // `EditorPrecioVenta`.
            if (listaPrincipalArriba != null)
            {
                listasArribaIds.Add(listaPrincipalArriba.ListaId);
            }

            // Lists are visited in `Orden` order, so the footer rows and the assignable lists
            // follow that order.
            var otrasListas = todasLasListasNegocio
                .Where(l => !listasArribaIds.Contains(l.ListaId))
                .OrderBy(l => l.Orden)
                .ToList();

            foreach (var lp in otrasListas)
            {
                var precioBd = preciosPorProductoBd.FirstOrDefault(x => x.ListaId == lp.ListaId);

                // Each remaining list ends in one of three places. With a positive stored price it
                // becomes an editable row. As a system, default or low-order list it becomes a
                // row, possibly without a price. Any other list is offered for assignment.
                if (precioBd != null && precioBd.PrecioVenta > 0)
                {
                    // Tiene precio específico guardado en base de datos
                    TarifasPersonalizadasProducto.Add(new TarifaProductoEditorItem
                    {
                        ListaId                = lp.ListaId,
                        NombreLista            = lp.Nombre,
                        DescripcionLista       = lp.Descripcion,
                        EsSistema              = lp.EsSistema,
                        EsTarifaSucursalActiva = false,
                        Precio                 = precioBd.PrecioVentaDecimal,
                        CostoBase              = EditorPrecioCosto,
                        AlCambiarPrecio        = OnTarifaPersonalizadaPrecioModificado
                    });
                }
                else if (lp.EsSistema || lp.EsPredeterminada || lp.Orden <= 3) 
                {
                    // Pertenece al sistema o es estándar, se muestra en el footer
                    decimal? precioDefault = null;
                    // When the default list has no stored price, its row is prefilled with the
                    // master product's positive `PrecioVenta`, or left null.
                    if (lp.EsPredeterminada && !string.IsNullOrWhiteSpace(productoId))
                    {
                        var prodMaster = Productos.FirstOrDefault(p => p.ProductoId == productoId);
                        precioDefault = (prodMaster != null && prodMaster.PrecioVenta > 0) ? prodMaster.PrecioVenta : null;
                    }

                    TarifasPersonalizadasProducto.Add(new TarifaProductoEditorItem
                    {
                        ListaId                = lp.ListaId,
                        NombreLista            = lp.Nombre,
                        DescripcionLista       = lp.Descripcion,
                        EsSistema              = lp.EsSistema,
                        EsTarifaSucursalActiva = false,
                        Precio                 = precioDefault, 
                        CostoBase              = EditorPrecioCosto,
                        AlCambiarPrecio        = OnTarifaPersonalizadaPrecioModificado
                    });
                }
                else
                {
                    // Es una lista adicional personalizada del negocio sin precio → se ofrece para el "+ Añadir Precio"
                    ListasPreciosDisponiblesParaAsignar.Add(lp);
                }
            }

            // Change notification is raised once, after all the collections are filled.
            NotificarCambiosTarifasPersonalizadas();
        }
        catch (Exception ex)
        {
            // Errors are only logged. The collections may stay partly filled, and the caller is
            // not told.
            Serilog.Log.Warning(ex, "[CATALOGO] Error al cargar tarifas del producto {ProductoId}", productoId ?? "nuevo");
        }
    }
}
