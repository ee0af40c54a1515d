/*
 * Wraps a composite-product repository in ResultadoOperacion results, covering a product's
 * structure, option groups, recipe components and where products and groups are used. The
 * structure reads resolve a branch id first: from the session, then the business's principal
 * branch, then a predefined value. Group, recipe and flag writes go straight to the repository.
 * When a write succeeds, the optional notifier is told the catalog changed. The structure methods
 * let repository exceptions propagate, while the group, recipe and usage methods catch them and
 * return a failure whose message ends with the exception text.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Entidades.Globales;
using GalneRen.Nucleo.Resultados;
using System.Text.Json;

namespace GalneRen.Nucleo.Servicios;

public class ServicioProductoCompuesto : IServicioProductoCompuesto
{
    /// <summary>
    /// Source of composite structures, option groups, group elements, recipe components and usage
    /// lookups; every public method ends in a call to it.
    /// </summary>
    private readonly IRepositorioProductoCompuesto _repositorioCompuesto;
    /// <summary>
    /// Read only for its SucursalId, the first choice when resolving the branch.
    /// </summary>
    private readonly IAppSesion _appSesion;
    /// <summary>
    /// Optional; when null, an empty session branch skips the principal-branch lookup and goes
    /// straight to the predefined value.
    /// </summary>
    private readonly IRepositorioNegocio? _repositorioNegocio;         
    /// <summary>
    /// Optional; every notification goes through ?., so a null notifier turns catalog-change
    /// signalling into a no-op.
    /// </summary>
    private readonly IServicioNotificacionCambios? _notificador; 

    public ServicioProductoCompuesto(
        IRepositorioProductoCompuesto repositorioCompuesto,
        IAppSesion appSesion,
        IRepositorioNegocio? repositorioNegocio = null,          
        IServicioNotificacionCambios? notificador = null)        
    {
        _repositorioCompuesto = repositorioCompuesto;
        _appSesion = appSesion;
        _repositorioNegocio = repositorioNegocio;           
        _notificador = notificador;                        
    }

    /// <summary>
    /// Devuelve el SucursalId de la sesión. Si la sesión no lo tiene,
    /// consulta la sucursal principal del negocio activo. Si no se obtiene
    /// ninguno, usa la sucursal predefinida.
    /// </summary>
    private async Task<string> ObtenerSucursalActualAsync()
    {
        var sucursalId = _appSesion.SucursalId;
        if (string.IsNullOrEmpty(sucursalId) && _repositorioNegocio != null)
        {
            // Any exception from the principal-branch lookup is swallowed, so a failing business
            // repository behaves like one that found no branch.
            try
            {
                var suc = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
                if (suc != null) sucursalId = suc.SucursalId;
            }
            catch { }
        }
        // A null or empty value reaches the fallback here, so an empty session value with no
        // principal branch found returns the predefined branch.
        return string.IsNullOrEmpty(sucursalId) ? CoreTexts.AppPredefinidaS11 : sucursalId;
    }

    // ─────────────────────────────────────────────────────────────────────
    // LECTURA
    // ─────────────────────────────────────────────────────────────────────

    public async Task<ResultadoOperacion<DtoEstructuraCompuesto?>> ObtenerEstructuraCompuestoAsync(string productoPadreId)
    {
        // A blank parent id fails without resolving a branch or touching the repository.
        // Repository exceptions further down are not caught here.
        if (string.IsNullOrWhiteSpace(productoPadreId))
            return ResultadoOperacion<DtoEstructuraCompuesto?>.Falla(CoreTextsExt.TrProductoCompuestoId, CoreTexts.ezA());

        var sucursalId = await ObtenerSucursalActualAsync();
        return ResultadoOperacion<DtoEstructuraCompuesto?>.Exito(
            await _repositorioCompuesto.ObtenerEstructuraCompuestoAsync(productoPadreId, sucursalId),
            CoreTexts.Exitosa);
    }
    // ─────────────────────────────────────────────────────────────────────
    // INSUMOS FIJOS + VALIDACIÓN (Backflush con opciones)
    // ─────────────────────────────────────────────────────────────────────

    public async Task<ResultadoOperacion<List<DtoComponenteSeleccionado>>> ObtenerInsumosFijosAsync(string productoPadreId)
    {
        if (string.IsNullOrWhiteSpace(productoPadreId))
            return ResultadoOperacion<List<DtoComponenteSeleccionado>>.Falla(CoreTextsExt.TrProductoCompuestoId, CoreTexts.ezA());

        var sucursalId = await ObtenerSucursalActualAsync();
        var estructura = await _repositorioCompuesto.ObtenerEstructuraCompuestoAsync(productoPadreId, sucursalId);
        // A missing structure yields an empty list rather than a failure, so callers can treat any
        // product as having zero fixed inputs.
        if (estructura == null)
            return ResultadoOperacion<List<DtoComponenteSeleccionado>>.Exito(new List<DtoComponenteSeleccionado>(), CoreTexts.Exitosa);

        // Fixed inputs are always included, so each gets an extra price of 0. StockDisponible
        // carries the structure's StockActual so the caller can apply PoliticaStock.
        var insumos = estructura.InsumosFijos.Select(f => new DtoComponenteSeleccionado
        {
            ProductoId = f.ProductoInsumoId,
            Nombre = f.Nombre,
            Cantidad = f.Cantidad,
            Unidad = f.Unidad,
            PrecioExtraCentavos = 0,
            PoliticaStock = f.PoliticaStock,
            StockDisponible = f.StockActual
        }).ToList();

        return ResultadoOperacion<List<DtoComponenteSeleccionado>>.Exito(insumos, CoreTexts.Exitosa);
    }

    public async Task<ResultadoOperacion<bool>> ValidarSeleccionCompuestoAsync(
        string productoPadreId, IEnumerable<DtoComponenteSeleccionado> seleccionados)
    {
        // Unlike the other structure methods, a blank parent id is not rejected here; it is passed
        // to the repository as is.
        var sucursalId = await ObtenerSucursalActualAsync();
        var estructura = await _repositorioCompuesto.ObtenerEstructuraCompuestoAsync(productoPadreId, sucursalId);
        // No structure, or one that needs no selection, passes with true without reading
        // seleccionados.
        if (estructura == null)
            return ResultadoOperacion<bool>.Exito(true, CoreTexts.Exitosa);

        if (!estructura.RequiereSeleccion)
            return ResultadoOperacion<bool>.Exito(true, CoreTexts.Exitosa);

        // Materialized once because it is scanned again for every group.
        var listaSeleccion = seleccionados.ToList();
        foreach (var grupo in estructura.GruposOpciones)
        {
            // Selections are matched to a group by ProductoId only. A product offered in two
            // groups counts toward both totals.
            var idsDelGrupo = grupo.Opciones.Select(o => o.ProductoId).ToHashSet();
            // The total adds up quantities, not lines. For example, picks of 2 and 1 from a group
            // with CantidadMax 2 give 3, and the maximum check fails.
            var totalEnGrupo = listaSeleccion
                .Where(s => idsDelGrupo.Contains(s.ProductoId))
                .Sum(s => s.Cantidad);

            // Groups are checked in GruposOpciones order. The minimum is tested before the
            // maximum, and the first failing group ends validation with its name and limit in the
            // message.
            if (totalEnGrupo < grupo.CantidadMin)
                return ResultadoOperacion<bool>.Falla(
                    $"{CoreTextsExt.Se}{grupo.CantidadMin}{CoreTextsExt.OpcionesDeLa}{grupo.NombreGrupo}{CoreTextsExt.lw}",
                    CoreTexts.ezA());
            if (totalEnGrupo > grupo.CantidadMax)
                return ResultadoOperacion<bool>.Falla(
                    $"{CoreTextsExt.NoPuedesElegirMasDe}{grupo.NombreGrupo}{CoreTextsExt.MaxDe}{grupo.CantidadMax}{CoreTextsExt.mb}",
                    CoreTexts.ezA());
        }

        return ResultadoOperacion<bool>.Exito(true, CoreTexts.Exitosa);
    }

    // ─────────────────────────────────────────────────────────────────────
    // GRUPOS DE OPCIONES
    // ─────────────────────────────────────────────────────────────────────

    public async Task<ResultadoOperacion<List<GrupoOpcion>>> ListarGruposOpcionesAsync(string negocioId)
    {
        try
        {
            // Converted to a List inside the try, so an exception raised while the repository
            // result is enumerated is also turned into a failure.
            return ResultadoOperacion<List<GrupoOpcion>>.Exito(
                (await _repositorioCompuesto.ListarGruposOpcionesAsync(negocioId)).ToList(), CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<GrupoOpcion>>.Falla(CoreTextsExt.ListarGruposFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<List<ElementoGrupoOpcion>>> ListarElementosPorGrupoAsync(string grupoId)
    {
        try
        {
            return ResultadoOperacion<List<ElementoGrupoOpcion>>.Exito(
                (await _repositorioCompuesto.ListarElementosPorGrupoAsync(grupoId)).ToList(), CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<ElementoGrupoOpcion>>.Falla(CoreTextsExt.ListarElementosGrupoFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<string>> GuardarGrupoOpcionAsync(GrupoOpcion grupo)
    {
        if (string.IsNullOrWhiteSpace(grupo.Nombre))
            return ResultadoOperacion<string>.Falla(CoreTextsExt.ElNombreDelGrupoEsObligatorio, CoreTexts.ezA());
        // Normalizes the caller's object in place before saving. For example, min -2 and max -5
        // become min 0 and max 0, and min 3 with max 1 becomes max 3, so min ≤ max always holds
        // when saved.
        if (grupo.CantidadMin < 0) grupo.CantidadMin = 0;
        if (grupo.CantidadMax < grupo.CantidadMin) grupo.CantidadMax = grupo.CantidadMin;

        try
        {
            // The notifier fires only after the repository call returns; if it throws, nothing is
            // notified.
            var id = await _repositorioCompuesto.GuardarGrupoOpcionAsync(grupo);
            _notificador?.NotificarCatalogoModificado();
            return ResultadoOperacion<string>.Exito(id, CoreTextsExt.GrupoGuardado);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Falla(CoreTextsExt.GuardarGrupoFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<bool>> EliminarGrupoOpcionAsync(string grupoId)
    {
        try
        {
            var ok = await _repositorioCompuesto.EliminarGrupoOpcionAsync(grupoId);
            if (ok) _notificador?.NotificarCatalogoModificado();
            // A false from the repository is turned into a failure here, unlike adding or removing
            // an element, where false comes back inside a success.
            return ok
                ? ResultadoOperacion<bool>.Exito(true, CoreTextsExt.GrupoEliminado)
                : ResultadoOperacion<bool>.Falla(CoreTexts.yb(), CoreTexts.ezM());
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.EliminarGrupoFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<bool>> AgregarElementoAGrupoAsync(ElementoGrupoOpcion elemento)
    {
        // Both ids must be non-empty; only null and "" are rejected, and whitespace passes.
        if (string.IsNullOrEmpty(elemento.GrupoId) || string.IsNullOrEmpty(elemento.ProductoId))
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.FaltaParametro, CoreTexts.ezA());

        try
        {
            var ok = await _repositorioCompuesto.AgregarElementoAGrupoAsync(elemento);
            if (ok) _notificador?.NotificarCatalogoModificado();
            // Success only means no exception was thrown. The repository's bool is passed through
            // as the value and gates the notification.
            return ResultadoOperacion<bool>.Exito(ok, CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.AgregarElementoFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<bool>> EliminarElementoDeGrupoAsync(string elementoId)
    {
        try
        {
            var ok = await _repositorioCompuesto.EliminarElementoDeGrupoAsync(elementoId);
            if (ok) _notificador?.NotificarCatalogoModificado();
            return ResultadoOperacion<bool>.Exito(ok, CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.EliminarElementoFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<bool>> SincronizarElementosDeGrupoAsync(
        string grupoId, IEnumerable<ElementoGrupoOpcion> elementos)
    {
        if (string.IsNullOrEmpty(grupoId))
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.FaltaParametro, CoreTexts.ezA());

        try
        {
            // Replace-all: the group is emptied first, then refilled in enumeration order with
            // Orden 1, 2, 3…. If an add throws midway, the group keeps only the elements added
            // before it. An empty sequence leaves the group empty and still notifies.
            await _repositorioCompuesto.LimpiarElementosDeGrupoAsync(grupoId);
            var orden = 1;
            foreach (var e in elementos)
            {
                // Each element is reassigned to this group and renumbered, which overwrites
                // whatever GrupoId and Orden the caller set. The bool returned by each add is not
                // checked.
                e.GrupoId = grupoId;
                e.Orden = orden++;
                await _repositorioCompuesto.AgregarElementoAGrupoAsync(e);
            }
            _notificador?.NotificarCatalogoModificado();
            return ResultadoOperacion<bool>.Exito(true, CoreTextsExt.Registrado);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.SincronizarElementosFallo + ex.Message, CoreTexts.ezM());
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // RECETA DEL PRODUCTO PADRE (la plantilla)
    // ─────────────────────────────────────────────────────────────────────

    public async Task<ResultadoOperacion<List<ComponenteReceta>>> ObtenerRecetaPorProductoAsync(string productoPadreId)
    {
        try
        {
            return ResultadoOperacion<List<ComponenteReceta>>.Exito(
                (await _repositorioCompuesto.ObtenerRecetaPorProductoAsync(productoPadreId)).ToList(), CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<ComponenteReceta>>.Falla(CoreTextsExt.ObtenerRecetaFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<bool>> GuardarRecetaCompletaAsync(
        string productoPadreId, IEnumerable<ComponenteReceta> componentes)
    {
        if (string.IsNullOrWhiteSpace(productoPadreId))
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.TrProductoCompuestoId, CoreTexts.ezA());

        try
        {
            // Same replace-all pattern as element sync: the whole recipe is deleted before the new
            // components are saved.
            await _repositorioCompuesto.EliminarRecetaDeProductoAsync(productoPadreId);
            // Enumerated once so the count used for the composite flag matches the components
            // actually saved.
            var lista = componentes.ToList();
            var orden = 1;
            foreach (var c in lista)
            {
                c.ProductoPadreId = productoPadreId;
                c.Orden = orden++;
                await _repositorioCompuesto.GuardarComponenteRecetaAsync(c);
            }
            // The flag follows the recipe. Saving an empty component list clears the recipe and
            // marks the product as not composite; one or more components marks it composite.
            var esCompuesto = lista.Count > 0;
            // Set after all components are saved, so an exception while saving leaves the previous
            // flag unchanged.
            await _repositorioCompuesto.MarcarProductoComoCompuestoAsync(productoPadreId, esCompuesto);
            _notificador?.NotificarCatalogoModificado();
            return ResultadoOperacion<bool>.Exito(true, CoreTextsExt.RecetaGuardada);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.GuardarRecetaFallo + ex.Message, CoreTexts.ezM());
        }
    }

    public async Task<ResultadoOperacion<bool>> MarcarProductoComoCompuestoAsync(string productoId, bool esCompuesto)
    {
        try
        {
            // Direct flag change with no recipe check. It notifies only when the repository
            // reports true.
            var ok = await _repositorioCompuesto.MarcarProductoComoCompuestoAsync(productoId, esCompuesto);
            if (ok) _notificador?.NotificarCatalogoModificado();
            return ResultadoOperacion<bool>.Exito(ok, CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(CoreTextsExt.MarcarCompuestoFallo + ex.Message, CoreTexts.ezM());
        }
    }
    // ───── CADENA DE USOS (para panel de alerta + confirmación de eliminación) ─────
    //
    // ObtenerNombresRecetasQueUsanGrupoAsync — recetas que usan un grupo
    // ObtenerUsoDeProductoEnRecetasYGruposAsync — recetas y grupos que usan un producto

    public async Task<ResultadoOperacion<List<string>>> ObtenerNombresRecetasQueUsanGrupoAsync(string grupoId)
    {
        try
        {
            // A blank id returns an empty success without querying, so callers can treat "no id"
            // as "not used anywhere".
            if (string.IsNullOrWhiteSpace(grupoId))
                return ResultadoOperacion<List<string>>.Exito(new List<string>(), CoreTexts.Exitosa);
            var lista = await _repositorioCompuesto.ObtenerNombresRecetasQueUsanGrupoAsync(grupoId);
            return ResultadoOperacion<List<string>>.Exito(lista.ToList(), CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<string>>.Falla(CoreTextsExt.ConsultarRecetasFallo + ex.Message, CoreTexts.Na());
        }
    }

    public async Task<ResultadoOperacion<List<string>>> ObtenerUsoDeProductoEnRecetasYGruposAsync(string productoId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(productoId))
                return ResultadoOperacion<List<string>>.Exito(new List<string>(), CoreTexts.Exitosa);

            // Recipes are listed before groups. Each name is wrapped between a type prefix
            // (CoreTextsExt.Receta or CoreTextsExt.Grupo) and CoreTextsExt.CloseParen, so one list
            // can show both kinds of usage.
            var resultado = new List<string>();

            var recetas = await _repositorioCompuesto.ObtenerNombresRecetasQueUsanInsumoAsync(productoId);
            foreach (var r in recetas) resultado.Add(CoreTextsExt.Receta + r + CoreTextsExt.CloseParen);

            var grupos = await _repositorioCompuesto.ObtenerNombresGruposQueUsanProductoAsync(productoId);
            foreach (var g in grupos) resultado.Add(CoreTextsExt.Grupo + g + CoreTextsExt.CloseParen);

            // An empty list means the product is used in no recipe and no group.
            return ResultadoOperacion<List<string>>.Exito(resultado, CoreTexts.Exitosa);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<string>>.Falla(CoreTextsExt.ConsultarUsosFallo + ex.Message, CoreTexts.Na());
        }
    }
}
