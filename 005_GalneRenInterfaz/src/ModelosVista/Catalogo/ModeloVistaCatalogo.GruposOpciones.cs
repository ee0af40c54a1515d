/*
 * Loads and filters the option groups shown in the group-management modal, and edits the list of
 * elements of one group in memory. Loading fills GruposOpcionesDisponibles with the raw groups and
 * _todosLosGruposCatalogo with summary items. AplicarFiltroGruposCatalogo then copies the
 * summaries that match the filter into GruposOpcionesCatalogo. Adding and removing elements only
 * changes GestionElementosDelGrupo, and entered quantities are converted to the product's base
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo
{
    public async Task CargarCatalogoGruposOpcionesAsync()
    {
        // Without the service or a business id the method returns before clearing, so the previous
        // lists stay in place.
        if (_servicioProductoCompuesto == null) return;
        string negocioId = await ResolverNegocioIdAsync();
        if (string.IsNullOrWhiteSpace(negocioId)) return;

        var resultado = await _servicioProductoCompuesto.ListarGruposOpcionesAsync(negocioId);

        // Both lists are cleared before the result is checked, so a failed load leaves them empty.
        _todosLosGruposCatalogo.Clear();
        GruposOpcionesDisponibles.Clear();

        if (resultado.IsExito && resultado.Datos != null)
        {
            foreach (var g in resultado.Datos)
            {
                GruposOpcionesDisponibles.Add(g);

                int totalElementos = 0;
                // Each group costs one extra awaited call to count its elements. A failed count is
                // shown as zero instead of dropping the group.
                var elementosRes = await _servicioProductoCompuesto.ListarElementosPorGrupoAsync(g.GrupoId);
                if (elementosRes.IsExito && elementosRes.Datos != null)
                {
                    totalElementos = elementosRes.Datos.Count;
                }

                _todosLosGruposCatalogo.Add(new DtoGrupoCatalogoItem
                {
                    GrupoId = g.GrupoId,
                    Nombre = g.Nombre,
                    Descripcion = g.Descripcion,
                    CantidadMin = g.CantidadMin,
                    CantidadMax = g.CantidadMax,
                    CantidadElementos = totalElementos
                });
            }
        }

        AplicarFiltroGruposCatalogo();
    }

    /// <summary>
    /// Matches a case-insensitive substring of the group name against the trimmed filter. For
    /// example, "  Sal " becomes "sal" and matches "Salsas". An empty filter shows every group.
    /// </summary>
    private void AplicarFiltroGruposCatalogo()
    {
        GruposOpcionesCatalogo.Clear();

        string filtro = FiltroGestionGrupos?.Trim().ToLowerInvariant() ?? string.Empty;

        var gruposFiltrados = string.IsNullOrEmpty(filtro)
            ? _todosLosGruposCatalogo
            : _todosLosGruposCatalogo.Where(g =>
                (g.Nombre ?? string.Empty).ToLowerInvariant().Contains(filtro)
            );

        foreach (var g in gruposFiltrados)
        {
            GruposOpcionesCatalogo.Add(g);
        }
    }

    /// <summary>
    /// Units are ensured first, then the form is reset, then products and groups are loaded. The
    /// modal is shown last, so it opens with data in place.
    /// </summary>
    [RelayCommand]
    public async Task AbrirModalGestionGruposAsync()
    {
        AsegurarUnidadesEstandarEnMemoria();

        if (!UnidadesMedida.Any())
        {
            await CargarUnidadesAsync();
        }

        NuevoGrupoEnGestion();
        await CargarCatalogoInsumosDisponiblesAsync();
        await CargarCatalogoGruposOpcionesAsync();

        MostrarModalGestionGrupos = true;
    }

    [RelayCommand]
    public void CerrarModalGestionGrupos()
    {
        MostrarModalGestionGrupos = false;
        NuevoGrupoEnGestion();

        // Closing the modal picks the first available group for the recipe when none is selected
        // yet.
        if (RecetaGrupoSeleccionado == null && GruposOpcionesDisponibles.Any())
        {
            RecetaGrupoSeleccionado = GruposOpcionesDisponibles.FirstOrDefault();
        }
    }

    [RelayCommand]
    public void NuevoGrupoEnGestion()
    {
        EsEdicionGestionGrupo = false;
        GestionGrupoIdEnEdicion = null;
        GestionGrupoNombre = string.Empty;
        GestionGrupoMin = 1;
        GestionGrupoMax = 1;
        GestionNuevoElementoProducto = null;
        GestionNuevoElementoPrecioExtra = 0m;
        GestionNuevoElementoCantidad = 1.0m;
        GestionNuevoElementoUnidad = string.Empty;
        ActualizarUnidadesCompatiblesElemento(null);
        GestionModalTieneError = false;
        GestionModalMensajeError = string.Empty;
        GestionElementosDelGrupo.Clear();
    }

    /// <summary>
    /// Switches to edit mode for the item and reloads its elements from the service.
    /// </summary>
    [RelayCommand]
    public async Task EditarGrupoDesdeGestionAsync(DtoGrupoCatalogoItem item)
    {
        if (item == null) return;

        EsEdicionGestionGrupo = true;
        GestionGrupoIdEnEdicion = item.GrupoId;
        GestionGrupoNombre = item.Nombre;
        GestionGrupoMin = item.CantidadMin;
        GestionGrupoMax = item.CantidadMax;
        GestionNuevoElementoProducto = null;
        GestionNuevoElementoPrecioExtra = 0m;
        GestionModalTieneError = false;
        GestionModalMensajeError = string.Empty;
        GestionElementosDelGrupo.Clear();

        if (_servicioProductoCompuesto != null)
        {
            var result = await _servicioProductoCompuesto.ListarElementosPorGrupoAsync(item.GrupoId);
            if (result.IsExito && result.Datos != null)
            {
                foreach (var elem in result.Datos)
                {
                    var prodCatalogo = Productos.FirstOrDefault(p => p.ProductoId == elem.ProductoId);
                    // A missing element name falls back to the catalog product name, then to
                    // "Producto". A cost of zero or less falls back to the catalog cost. A
                    // quantity of zero or less is shown as 1.
                    string nombre = !string.IsNullOrWhiteSpace(elem.ProductoNombre)
                        ? elem.ProductoNombre
                        : prodCatalogo?.Nombre ?? "Producto";

                    GestionElementosDelGrupo.Add(new DtoElementoGrupoItem
                    {
                        ProductoId = elem.ProductoId,
                        Nombre = nombre,
                        PrecioCosto = elem.ProductoPrecioCosto > 0 ? elem.ProductoPrecioCosto : (prodCatalogo?.PrecioCosto ?? 0m),
                        PrecioExtra = elem.PrecioExtraDecimal,
                        Cantidad = elem.Cantidad > 0 ? elem.Cantidad : 1.0m,
                        Unidad = prodCatalogo?.Unidad?.Trim() ?? string.Empty
                    });
                }
            }
        }
    }

    /// <summary>
    /// Validates the selection, rejects duplicate products and non-positive portions, and stores
    /// the portion converted to the product's base unit.
    /// </summary>
    [RelayCommand]
    public void AgregarElementoAGestionGrupo()
    {
        if (GestionNuevoElementoProducto == null)
        {
            GestionModalTieneError = true;
            GestionModalMensajeError = "Selecciona un sabor o producto para agregar al grupo.";
            return;
        }

        if (GestionElementosDelGrupo.Any(e => e.ProductoId == GestionNuevoElementoProducto.ProductoId))
        {
            GestionModalTieneError = true;
            GestionModalMensajeError = "Este sabor o producto ya está agregado al grupo.";
            return;
        }

        if (GestionNuevoElementoCantidad <= 0)
        {
            GestionModalTieneError = true;
            GestionModalMensajeError = "La porción o cantidad debe ser mayor a 0.";
            return;
        }

        string claveBase = !string.IsNullOrWhiteSpace(GestionNuevoElementoProducto.Unidad)
            ? GestionNuevoElementoProducto.Unidad.Trim()
            : string.Empty;

        var unidadBase = UnidadesMedida.FirstOrDefault(u =>
            u.Clave.Equals(claveBase, System.StringComparison.OrdinalIgnoreCase)
        ) ?? new UnidadMedida { Clave = claveBase, FactorConversion = 1.0m };

        decimal factorUsuario = GestionNuevoElementoUnidadSeleccionada?.FactorConversion ?? 1.0m;
        // A base factor of zero or less is treated as 1, which keeps the division below from
        // dividing by zero.
        decimal factorBase = unidadBase.FactorConversion <= 0 ? 1.0m : unidadBase.FactorConversion;

        // For example, 250 entered in a unit with factor 0.001, against a base factor of 1, is
        // stored as 0.25.
        decimal cantidadConvertida = GestionNuevoElementoCantidad * (factorUsuario / factorBase);

        GestionElementosDelGrupo.Add(new DtoElementoGrupoItem
        {
            ProductoId = GestionNuevoElementoProducto.ProductoId,
            Nombre = GestionNuevoElementoProducto.Nombre,
            PrecioCosto = GestionNuevoElementoProducto.PrecioCosto,
            PrecioExtra = GestionNuevoElementoPrecioExtra,
            Cantidad = cantidadConvertida,
            Unidad = claveBase
        });

        // After a successful add the inputs are cleared for the next element.
        GestionNuevoElementoProducto = null;
        GestionNuevoElementoPrecioExtra = 0m;
        GestionNuevoElementoCantidad = 1.0m;
        GestionNuevoElementoUnidad = string.Empty;
        ActualizarUnidadesCompatiblesElemento(null);
        GestionModalTieneError = false;
    }

    [RelayCommand]
    public void EliminarElementoDeGestionGrupo(DtoElementoGrupoItem item)
    {
        if (item == null) return;

        // Removal only happens after the user confirms, and it changes only the in-memory list
        // being edited.
        bool confirmado = Confirmar(
            "Quitar Opción del Grupo",
            $"¿Deseas quitar '{item.Nombre}' de este grupo de opciones?\n\n" +
            "En el mostrador de cobro, los cajeros ya no verán esta opción al cobrar productos que tengan vinculado este grupo.",
            esDestructivo: true,
            textoConfirmar: "Sí, Quitar",
            textoCancelar: "Conservar"
        );

        if (confirmado)
        {
            GestionElementosDelGrupo.Remove(item);
        }
    }
}
