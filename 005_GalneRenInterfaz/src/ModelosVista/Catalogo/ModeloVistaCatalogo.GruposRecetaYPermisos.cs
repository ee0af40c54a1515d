/*
 * Edits the option groups attached to the recipe being built in the catalog view model. It also
 * exposes permission flags taken from the active session, shows the price list of the selected
 * branch, runs a delayed catalog search and resets the grid columns. Linked groups live in
 * GruposOpcionesReceta, and each add, remove or quantity change recomputes group cost through
 * CalcularCostosDeGrupoAsync and then calls NotificarCambiosDeCosto. Group creation and editing
 * share one side panel whose state (EsEdicionGrupo, GrupoEnEdicionId, the NuevoGrupo fields and
 * ElementosDelNuevoGrupo) is filled by CargarYEditarGrupoAsync or cleared by
 * AlternarPanelNuevoGrupo. GuardarNuevoGrupoOpcionAsync then saves that state, group first and
 * elements second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

/// <summary>
/// Parcial de <see cref="ModeloVistaCatalogo"/> con la edición de grupos de opciones de la receta,
/// los permisos derivados de la sesión activa y la tarifa de la sucursal seleccionada.
/// </summary>
public partial class ModeloVistaCatalogo
{
    /// <summary>
    /// Links the group picked in the modal with a fixed count, so Cantidad, Minimo and Maximo all
    /// equal the rounded required quantity. Validation failures are shown through the modal error
    /// fields instead of being thrown.
    /// </summary>
    [RelayCommand]
    private async Task VincularGrupoOpcionesAsync()
    {
        if (RecetaGrupoSeleccionado == null)
        {
            RecetaModalMensajeError = "Selecciona un grupo de opciones.";
            RecetaModalTieneError = true;
            return;
        }

        // Duplicates are detected by GrupoId, so this command links a group to the recipe at most
        // once.
        if (GruposOpcionesReceta.Any(g => g.GrupoId == RecetaGrupoSeleccionado.GrupoId))
        {
            RecetaModalMensajeError = "Este grupo ya está vinculado a la receta.";
            RecetaModalTieneError = true;
            return;
        }

        // Rounding is away from zero with a floor of 1: a required quantity of 2.5 gives 3, 1.4
        // gives 1, and 0.4 rounds to 0 and is lifted to 1 by Math.Max.
        int cantOpciones = (int)Math.Max(1m, Math.Round(RecetaGrupoCantidadRequerida, MidpointRounding.AwayFromZero));
        var (costoMin, costoMax, unidad) = await CalcularCostosDeGrupoAsync(RecetaGrupoSeleccionado.GrupoId, cantOpciones, cantOpciones);

        GruposOpcionesReceta.Add(new DtoGrupoRecetaItem
        {
            GrupoId = RecetaGrupoSeleccionado.GrupoId,
            Nombre = RecetaGrupoSeleccionado.Nombre,
            Cantidad = cantOpciones,
            UnidadMedida = unidad,
            Minimo = cantOpciones,
            Maximo = cantOpciones,
            CostoMinimo = costoMin,
            CostoMaximo = costoMax
        });

        // Limpiar selección del modal de forma silenciosa
        RecetaGrupoSeleccionado = null;
        // Only the flag is cleared; the old message text stays in RecetaModalMensajeError but is
        // no longer shown as an error.
        RecetaModalTieneError = false;

        NotificarCambiosDeCosto();
    }

    /// <summary>
    /// Only the in-memory recipe list changes here. If the user keeps the group in the confirmation
    /// dialog, the list and costs are left untouched.
    /// </summary>
    [RelayCommand]
    private void DesvincularGrupoOpciones(DtoGrupoRecetaItem item)
    {
        if (item == null) return;

        if (!Confirmar(
            "Desvincular Grupo de Opciones",
            $"¿Deseas desvincular el grupo de opciones '{item.Nombre}' de la receta de '{RecetaProductoPadreNombre}'?\n\n" +
            "Al desvincularlo, en la pantalla de cobro del mostrador ya no se solicitará al cajero elegir opciones de este grupo al vender este producto.",
            esDestructivo: true,
            textoConfirmar: "Sí, Desvincular",
            textoCancelar: "Conservar en Receta"))
        {
            return;
        }

        GruposOpcionesReceta.Remove(item);
        NotificarCambiosDeCosto();
    }

    /// <summary>
    /// Cantidad, Minimo and Maximo move together so the group stays at an exact count. For example,
    /// going from 2 to 3 recomputes both costs for 3 portions.
    /// </summary>
    [RelayCommand]
    private async Task IncrementarPorcionesGrupoRecetaAsync(DtoGrupoRecetaItem item)
    {
        if (item == null) return;

        item.Cantidad++;
        item.Minimo = (int)item.Cantidad;
        item.Maximo = (int)item.Cantidad;

        var (costoMin, costoMax, _) = await CalcularCostosDeGrupoAsync(item.GrupoId, item.Minimo, item.Maximo);
        item.CostoMinimo = costoMin;
        item.CostoMaximo = costoMax;

        NotificarCambiosDeCosto();
    }

    [RelayCommand]
    private async Task DecrementarPorcionesGrupoRecetaAsync(DtoGrupoRecetaItem item)
    {
        // The guard keeps the count at 1 or more; at 1 the command does nothing and the costs are
        // not recomputed.
        if (item == null || item.Cantidad <= 1) return;

        item.Cantidad--;
        item.Minimo = (int)item.Cantidad;
        item.Maximo = (int)item.Cantidad;

        var (costoMin, costoMax, _) = await CalcularCostosDeGrupoAsync(item.GrupoId, item.Minimo, item.Maximo);
        item.CostoMinimo = costoMin;
        item.CostoMaximo = costoMax;

        NotificarCambiosDeCosto();
    }

    // ═══════════════════════════════════════════════════════
    // ACCIONES: EDICIÓN ANIDADA DE GRUPOS DE OPCIONES
    // ═══════════════════════════════════════════════════════

    [RelayCommand]
    private void AlternarPanelNuevoGrupo()
    {
        // Whether the panel opens or closes, the edit state and fields are reset, so opening it
        // through this command always starts a new group.
        MostrarPanelNuevoGrupo = !MostrarPanelNuevoGrupo;
        // Al alternar manualmente para crear uno nuevo, resetear el estado de edición
        EsEdicionGrupo = false;
        GrupoEnEdicionId = null;
        LimpiarCamposNuevoGrupo();
    }

    /// <summary>
    /// A new group starts at a minimum and maximum of 2, with no elements and no pending product or
    /// extra price.
    /// </summary>
    private void LimpiarCamposNuevoGrupo()
    {
        NuevoGrupoNombre = string.Empty;
        NuevoGrupoDescripcion = null;
        NuevoGrupoMin = 2;
        NuevoGrupoMax = 2;
        ElementosDelNuevoGrupo.Clear();
        NuevoElementoProducto = null;
        NuevoElementoPrecioExtra = 0m;
        RecetaModalTieneError = false;
    }

    /// <summary>
    /// Chooses the group from the parameter: a linked recipe item first, then a catalog group, then
    /// the group currently selected in the modal. A recipe item is matched to its catalog entry by
    /// GrupoId.
    /// </summary>
    [RelayCommand]
    private async Task CargarYEditarGrupoAsync(object? parametro)
    {
        string? grupoId = null;
        GrupoOpcion? grupoCatalogo = null;
        DtoGrupoRecetaItem? itemReceta = null;

        if (parametro is DtoGrupoRecetaItem itemVinculado)
        {
            itemReceta = itemVinculado;
            grupoId = itemVinculado.GrupoId;
            grupoCatalogo = GruposOpcionesDisponibles.FirstOrDefault(g => g.GrupoId == grupoId);
        }
        else if (parametro is GrupoOpcion grupoDisponible)
        {
            grupoId = grupoDisponible.GrupoId;
            grupoCatalogo = grupoDisponible;
        }
        else if (RecetaGrupoSeleccionado != null)
        {
            grupoId = RecetaGrupoSeleccionado.GrupoId;
            grupoCatalogo = RecetaGrupoSeleccionado;
        }

        if (string.IsNullOrEmpty(grupoId))
        {
            MostrarNotificacion("Selecciona un grupo para editar.", esError: true);
            return;
        }

        if (grupoCatalogo == null)
        {
            grupoCatalogo = GruposOpcionesDisponibles.FirstOrDefault(g => g.GrupoId == grupoId);
        }

        GrupoEnEdicionId = grupoId;
        EsEdicionGrupo = true;

        // When the group is missing from the loaded catalog, the name and limits come from the
        // recipe item. A limit that is missing or not positive becomes 1.
        NuevoGrupoNombre = grupoCatalogo?.Nombre ?? itemReceta?.Nombre ?? string.Empty;
        NuevoGrupoDescripcion = grupoCatalogo?.Descripcion;
        NuevoGrupoMin = grupoCatalogo != null ? grupoCatalogo.CantidadMin : (itemReceta?.Minimo > 0 ? itemReceta.Minimo : 1);
        NuevoGrupoMax = grupoCatalogo != null ? grupoCatalogo.CantidadMax : (itemReceta?.Maximo > 0 ? itemReceta.Maximo : 1);
        NuevoElementoProducto = null;
        NuevoElementoPrecioExtra = 0m;
        ElementosDelNuevoGrupo.Clear();
        RecetaModalTieneError = false;

        // Points the modal selection at the catalog instance when one exists, so later lookups by
        // reference match the list.
        RecetaGrupoSeleccionado = GruposOpcionesDisponibles.FirstOrDefault(g => g.GrupoId == grupoId) ?? grupoCatalogo;
        // Without the composite-product service the panel opens with an empty element list.
        if (_servicioProductoCompuesto != null)
        {
            var elemResult = await _servicioProductoCompuesto.ListarElementosPorGrupoAsync(grupoId);
            // When loading fails, the edit state is rolled back and the panel is not opened, so a
            // later save cannot overwrite the group with an empty element list.
            if (!elemResult.IsExito)
            {
                EsEdicionGrupo = false;
                GrupoEnEdicionId = null;
                MostrarNotificacion("No se pudieron cargar los elementos del grupo.", esError: true);
                return;
            }
            if (elemResult.IsExito && elemResult.Datos != null)
            {
                foreach (var elem in elemResult.Datos)
                {
                    // Names fall back from the service result, to the catalog product name, to the
                    // literal "Producto". Cost uses the service value when it is positive,
                    // otherwise the catalog cost, otherwise 0.
                    var pCat = Productos.FirstOrDefault(p => p.ProductoId == elem.ProductoId);
                    string nombreElemento;
                    if (string.IsNullOrWhiteSpace(elem.ProductoNombre))
                    {
                        nombreElemento = pCat?.Nombre ?? "Producto";
                    }
                    else
                    {
                        nombreElemento = elem.ProductoNombre;
                    }
                    string nombreRes = nombreElemento;

                    ElementosDelNuevoGrupo.Add(new DtoElementoGrupoItem
                    {
                        ProductoId = elem.ProductoId,
                        Nombre = nombreRes,
                        PrecioCosto = elem.ProductoPrecioCosto > 0m ? elem.ProductoPrecioCosto : (pCat?.PrecioCosto ?? 0m),
                        PrecioExtra = elem.PrecioExtraDecimal
                    });
                }
            }
        }

        MostrarPanelNuevoGrupo = true;
    }

    /// <summary>
    /// A product that is already in the group by ProductoId is ignored silently, and the current
    /// selection and extra price are kept.
    /// </summary>
    [RelayCommand]
    private void AgregarElementoANuevoGrupo()
    {
        if (NuevoElementoProducto == null) return;

        // Verificar duplicados
        if (ElementosDelNuevoGrupo.Any(e => e.ProductoId == NuevoElementoProducto.ProductoId))
            return;

        ElementosDelNuevoGrupo.Add(new DtoElementoGrupoItem
        {
            ProductoId = NuevoElementoProducto.ProductoId,
            Nombre = NuevoElementoProducto.Nombre,
            PrecioCosto = NuevoElementoProducto.PrecioCosto,
            PrecioExtra = NuevoElementoPrecioExtra
        });

        // Limpiar campos tras añadir
        NuevoElementoProducto = null;
        NuevoElementoPrecioExtra = 0m;
    }

    [RelayCommand]
    private void EliminarElementoDeNuevoGrupo(DtoElementoGrupoItem item)
    {
        if (item != null)
        {
            ElementosDelNuevoGrupo.Remove(item);
        }
    }

    /// <summary>
    /// Saves the panel as a catalog group and then its elements, and on success links or refreshes
    /// it in the recipe. Limits are accepted when the minimum is at least 0 and the maximum is not
    /// below it: 0/0 passes, 2/1 is rejected.
    /// </summary>
    [RelayCommand]
    private async Task GuardarNuevoGrupoOpcionAsync()
    {
        if (string.IsNullOrWhiteSpace(NuevoGrupoNombre))
        {
            RecetaModalMensajeError = "El nombre del grupo es obligatorio.";
            RecetaModalTieneError = true;
            return;
        }

        if (NuevoGrupoMin < 0 || NuevoGrupoMax < NuevoGrupoMin)
        {
            RecetaModalMensajeError = "Las cantidades mínimas y máximas no son válidas.";
            RecetaModalTieneError = true;
            return;
        }

        // Without the service the save stops silently, with no error shown.
        if (_servicioProductoCompuesto == null) return;

        bool esEdicion = EsEdicionGrupo && !string.IsNullOrEmpty(GrupoEnEdicionId);
        // A new group gets a 32-character hex GUID without hyphens, or keeps the id of an earlier
        // attempt whose elements failed to sync. Editing keeps the existing id, so the save acts on
        // the same group.
        string grupoId = esEdicion ? GrupoEnEdicionId! : GrupoEnEdicionId ?? Guid.NewGuid().ToString("N");
        // The business id is resolved before anything is written; if none is found, nothing is
        // saved.
        var negocioIdResuelve = await ResolverNegocioIdAsync();
        if (string.IsNullOrWhiteSpace(negocioIdResuelve))
        {
            RecetaModalTieneError = true;
            RecetaModalMensajeError = "No se pudo identificar el negocio activo. Vuelve a iniciar sesión e inténtalo de nuevo.";
            return;
        }

        var grupo = new GrupoOpcion
        {
            GrupoId = grupoId,
            NegocioId = negocioIdResuelve,
            Nombre = NuevoGrupoNombre.Trim(),
            Descripcion = NuevoGrupoDescripcion?.Trim(),
            CantidadMin = NuevoGrupoMin,
            CantidadMax = NuevoGrupoMax,
            Activo = true
        };

        // The group is saved before its elements. If the element sync fails afterwards, the group
        // stays saved with its new name and limits.
        var resultadoGuardado = await _servicioProductoCompuesto.GuardarGrupoOpcionAsync(grupo);
        if (!resultadoGuardado.IsExito)
        {
            RecetaModalMensajeError = resultadoGuardado.Mensaje;
            RecetaModalTieneError = true;
            return;
        }

        // Each save builds the element list again with fresh ElementoIds and a 1-based Orden that
        // follows the panel order. The extra price is multiplied by 100, rounded away from zero
        // and stored as an integer, so 12.345 becomes 1235.
        var elementos = ElementosDelNuevoGrupo.Select((elem, idx) => new ElementoGrupoOpcion
        {
            ElementoId = Guid.NewGuid().ToString("N"),
            GrupoId = grupoId,
            ProductoId = elem.ProductoId,
            PrecioExtra = (int)Math.Round(elem.PrecioExtra * 100, MidpointRounding.AwayFromZero),
            Orden = idx + 1,
            Activo = true
        }).ToList();

        // The whole panel list is sent for this GrupoId in a single call.
        var resultadoElementos = await _servicioProductoCompuesto.SincronizarElementosDeGrupoAsync(grupoId, elementos);
        if (!resultadoElementos.IsExito)
        {
            // The group itself is already saved, so a retry acts on the same group; a new group
            // stays new, so the retry still links it to the recipe.
            GrupoEnEdicionId = grupoId;
            RecetaModalMensajeError = resultadoElementos.Mensaje;
            RecetaModalTieneError = true;
            return;
        }

        // Refrescar todos los grupos disponibles
        await CargarGruposOpcionesDisponiblesAsync();

        // When editing, the linked recipe item takes the new name, unit, limits and costs.
        // Cantidad is raised to the new minimum (1 with a minimum of 3 becomes 3) but is not
        // lowered if it is above the new maximum.
        if (esEdicion)
        {
            // Sincronizar cambios en el grupo vinculado a la receta actual
            var itemRecetaVinculado = GruposOpcionesReceta.FirstOrDefault(g => g.GrupoId == grupoId);
            // Costs are computed for the group's minimum and maximum even when the recipe does not
            // link it, in which case the result is discarded.
            var (costoMin, costoMax, unidad) = await CalcularCostosDeGrupoAsync(grupo.GrupoId, grupo.CantidadMin, grupo.CantidadMax);

            if (itemRecetaVinculado != null)
            {
                itemRecetaVinculado.Nombre = grupo.Nombre;
                itemRecetaVinculado.UnidadMedida = unidad;
                itemRecetaVinculado.Minimo = grupo.CantidadMin;
                itemRecetaVinculado.Maximo = grupo.CantidadMax;
                itemRecetaVinculado.CostoMinimo = costoMin;
                itemRecetaVinculado.CostoMaximo = costoMax;

                if (itemRecetaVinculado.Cantidad < grupo.CantidadMin)
                {
                    itemRecetaVinculado.Cantidad = grupo.CantidadMin;
                }
            }

            // The catalog list was just reloaded, so the selection is moved to the new instance
            // for this id.
            RecetaGrupoSeleccionado = GruposOpcionesDisponibles.FirstOrDefault(g => g.GrupoId == grupoId);

            // Catalog cache invalidation and the modification notice run only after both the group
            // and its elements are saved.
            _servicioCatalogo.InvalidarCacheCatalogo();
            _notificador?.NotificarCatalogoModificado();
            MostrarNotificacion($"Grupo '{grupo.Nombre}' actualizado exitosamente.", false);
        }
        else
        {
            // A new group is linked at its minimum count. There is no duplicate check here,
            // because its id was just generated or kept from a failed earlier attempt that never
            // linked it.
            var (costoMin, costoMax, unidad) = await CalcularCostosDeGrupoAsync(grupo.GrupoId, grupo.CantidadMin, grupo.CantidadMax);
            GruposOpcionesReceta.Add(new DtoGrupoRecetaItem
            {
                GrupoId = grupo.GrupoId,
                Nombre = grupo.Nombre,
                Cantidad = grupo.CantidadMin,
                UnidadMedida = unidad,
                Minimo = grupo.CantidadMin,
                Maximo = grupo.CantidadMax,
                CostoMinimo = costoMin,
                CostoMaximo = costoMax
            });

            _servicioCatalogo.InvalidarCacheCatalogo();
            _notificador?.NotificarCatalogoModificado();
            MostrarNotificacion($"Grupo '{grupo.Nombre}' creado y vinculado a la receta.", false);
        }

        NotificarCambiosDeCosto();

        // Edit state is cleared only on full success, so any early return above keeps the panel
        // open with the user's input.
        EsEdicionGrupo = false;
        GrupoEnEdicionId = null;
        MostrarPanelNuevoGrupo = false;
        RecetaModalTieneError = false;
    }

    /// <summary>
    /// Every public flag requires a non-null, authenticated session. Editing is also granted by the
    /// price-modification permission alone.
    /// </summary>
    public bool PermisoCrearProducto => _sesion != null && _sesion.EstaAutenticado && _sesion.TienePermiso("catalogo.crear_producto");
    public bool PermisoEditarProducto => _sesion != null && _sesion.EstaAutenticado && (_sesion.TienePermiso("catalogo.editar_producto") || _sesion.TienePermiso("catalogo.modificar_precios"));
    public bool PermisoEliminarProducto => _sesion != null && _sesion.EstaAutenticado && _sesion.TienePermiso("catalogo.eliminar_producto");
    /// <summary>
    /// Prices can be changed with the price permission, or while creating a new product in the
    /// editor when the user holds the create permission.
    /// </summary>
    public bool PermisoModificarPrecios => _sesion != null && _sesion.EstaAutenticado && (EditorPermitePreciosNuevo || _sesion.TienePermiso("catalogo.modificar_precios"));
    private bool EditorPermitePreciosNuevo => EditorEsNuevo && _sesion != null && _sesion.TienePermiso("catalogo.crear_producto");
    public bool PuedeCambiarSucursal => _sesion != null && _sesion.EstaAutenticado && _sesion.TienePermiso("catalogo.cambiar_sucursal");
    /// <summary>
    /// The branch selector appears only when there is more than one branch and the user may switch
    /// between them.
    /// </summary>
    public bool MostrarSelectorSucursal => TieneMultiplesSucursales && PuedeCambiarSucursal;
    public bool TieneTarifaSucursalActiva => !string.IsNullOrWhiteSpace(TarifaSucursalActivaTexto);

    /// <summary>
    /// Resuelve la lista de precios predeterminada de la sucursal seleccionada en el selector
    /// superior (<see cref="SucursalSeleccionada"/> + <c>ListaPrecioDefaultId</c>) y actualiza
    /// <see cref="TarifaSucursalActivaTexto"/> para mostrarla como chip discreto junto al
    /// selector de sucursal.
    /// </summary>
    private async Task ActualizarTarifaSucursalActivaAsync()
    {
        // TieneTarifaSucursalActiva is computed from the text, so it is raised explicitly on every
        // exit path.
        if (SucursalSeleccionada == null || _repositorioListas == null)
        {
            TarifaSucursalActivaTexto = string.Empty;
            OnPropertyChanged(nameof(TieneTarifaSucursalActiva));
            return;
        }

        try
        {
            var listaId = SucursalSeleccionada.ListaPrecioDefaultId;
            // A branch without its own price list falls back to the business default list, using a
            // fixed business id when the session has none.
            if (string.IsNullOrWhiteSpace(listaId))
            {
                // Fallback: lista predeterminada general del negocio.
                var predeterminada = await _repositorioListas.ObtenerPredeterminadaAsync(_sesion?.NegocioId ?? "NEG01");
                listaId = predeterminada?.ListaId;
            }

            if (!string.IsNullOrWhiteSpace(listaId))
            {
                var lista = await _repositorioListas.ObtenerPorIdAsync(listaId);
                if (lista != null)
                {
                    TarifaSucursalActivaTexto = lista.Nombre;
                    // The business default list is shown with the "neutro" variant, and any other
                    // list with "purpura".
                    TarifaSucursalActivaVariante = lista.EsPredeterminada ? "neutro" : "purpura";
                }
                else
                {
                    // When the list id no longer resolves, or there is none at all, the chip shows
                    // the "Precio Público" label with the neutral style.
                    TarifaSucursalActivaTexto = "Precio Público";
                    TarifaSucursalActivaVariante = "neutro";
                }
            }
            else
            {
                TarifaSucursalActivaTexto = "Precio Público";
                TarifaSucursalActivaVariante = "neutro";
            }
        }
        catch (Exception ex)
        {
            // On an error the chip is hidden by emptying its text, and the previous variant is
            // left unchanged.
            Log.Warning(ex, "[CATALOGO] Error al resolver tarifa de la sucursal seleccionada");
            TarifaSucursalActivaTexto = string.Empty;
        }

        OnPropertyChanged(nameof(TieneTarifaSucursalActiva));
    }

    /// <summary>
    /// Any non-blank search text waits 150 ms before loading. A newer search can cancel the token
    /// during that wait, so only the last keystroke reaches CargarProductosAsync. Empty or
    /// whitespace text loads at once.
    /// </summary>
    private async Task EjecutarBusquedaCatalogoAsync(string? texto, CancellationToken cancellationToken)
    {
        try
        {
            // Whitespace-only text trims to empty, so clearing the box skips the delay.
            if (!string.IsNullOrEmpty(texto?.Trim() ?? string.Empty))
                await Task.Delay(150, cancellationToken);

            // Catches a cancellation that arrives after the delay ends but before the load starts.
            if (cancellationToken.IsCancellationRequested) return;

            await CargarProductosAsync(cancellationToken, false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other errors are only logged, so a failed search leaves the previous results in
            // place.
            Log.Warning(ex, "Error en búsqueda de catálogo");
        }
    }

    /// <summary>
    /// Cambia el filtro superior de estado del catálogo.
    /// </summary>
    [RelayCommand]
    private void CambiarFiltroEstado(int estado)
    {
        FiltroEstado = estado;
    }

    /// <summary>
    /// Restablece la configuración de columnas del DataGrid a los valores por defecto.
    /// </summary>
    [RelayCommand]
    private void RestablecerColumnasDefault()
    {
        // Restores 8 visible columns (favorite, SKU, code, category, cost, price, margin and unit)
        // and hides the other 6.
        MostrarColumnaFavorito = true;
        MostrarColumnaSku = true;
        MostrarColumnaCodigo = true;
        MostrarColumnaCategoria = true;
        MostrarColumnaMarca = false;
        MostrarColumnaProveedor = false;
        MostrarColumnaUbicacion = false;
        MostrarColumnaCosto = true;
        MostrarColumnaCostoPromedio = false;
        MostrarColumnaPrecio = true;
        MostrarColumnaMargen = true;
        MostrarColumnaMayoreo = false;
        MostrarColumnaListaPrecio = false;
        MostrarColumnaUnidad = true;
    }
}
