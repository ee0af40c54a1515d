/*
 * Partial change hooks for the catalog editor's generated properties, which raise notifications
 * for derived display properties and keep linked fields consistent. Package cost feeds unit cost,
 * and unit cost and sale price feed each other through the margin percentage using the active
 * margin method. Pairs of flags that cannot both be true are cleared here: service and composite,
 * returnable and container. The shared flags _sincronizandoCostoEmpaque,
 * _actualizandoBidireccionalPrecios and _sincronizandoTarifas mark a change made from inside
 * another handler, so nested handlers only notify and do not recompute. Label and import hooks
 * refresh the preview, totals, step flags and saved label preferences.
 */
using System.Linq;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Derives unit cost from package cost; for example 120 per package with 12 units gives
    /// 10.0000. A quantity of zero or less treats the whole package cost as the unit cost.
    /// </summary>
    partial void OnEditorCostoPorEmpaqueChanged(decimal value)
    {
        // The flag stays raised while EditorPrecioCosto is written. The sale-price handler then
        // sees that a price derived from this cost change was not a manual edit.
        if (_sincronizandoCostoEmpaque) return;

        _sincronizandoCostoEmpaque = true;
        try
        {
            if (EditorCantidadPorEmpaque > 0)
            {
                // Rounded to four decimals, so 100 / 3 becomes 33.3333.
                EditorPrecioCosto = Math.Round(value / EditorCantidadPorEmpaque, 4);
            }
            else
            {
                EditorPrecioCosto = value;
            }
        }
        finally
        {
            // Cleared in finally so that an exception in a nested setter cannot leave the guard
            // stuck and block later package-cost edits.
            _sincronizandoCostoEmpaque = false;
        }

        OnPropertyChanged(nameof(EditorMargen));
        OnPropertyChanged(nameof(EditorMargenPorcentaje));
        NotificarPropiedadesEmpaque();
    }

    partial void OnEditorEsServicioChanged(bool value)
    {
        OnPropertyChanged(nameof(EditorMuestraControlStock));
        // Marking as a service clears composite, which fires the composite hook with false and may
        // assign a default purchase tax.
        if (value)
        {
            EditorEsCompuesto = false;
        }
        NotificarDesgloseImpuestosPrecios();
    }

    partial void OnEditorEsCompuestoChanged(bool value)
    {
        OnPropertyChanged(nameof(PuedeEditarImpuestoCompra));
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
        OnPropertyChanged(nameof(EditorMuestraControlStock));
        NotificarDesgloseImpuestosPrecios();

        // Composite products get no purchase tax and cannot be services. Clearing EditorEsServicio
        // re-enters the service hook with false, and that hook leaves composite alone, so the two
        // hooks do not loop.
        if (value)
        {
            EditorEsServicio = false;
            EditorImpuestoCompraId = null;
            return;
        }

        // Leaving composite with no purchase tax picks the tax marked as default, else the first
        // available one. If the list is empty, the value stays null.
        if (string.IsNullOrEmpty(EditorImpuestoCompraId))
        {
            EditorImpuestoCompraId = ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado)?.ImpuestoId
                ?? ImpuestosDisponibles.FirstOrDefault()?.ImpuestoId;
        }
    }

    partial void OnEditorEsRetornableChanged(bool value)
    {
        // Returnable and container exclude each other. Turning returnable off also drops the
        // linked container product.
        if (value && EditorEsEnvase)
        {
            EditorEsEnvase = false;
        }
        else if (!value)
        {
            EditorEnvaseProductoId = null;
        }

        // When no containers are loaded yet, a load is started without being awaited and the local
        // refresh is skipped. The handler returns before the load completes.
        if (value && _todosLosEnvases.Count == 0)
        {
            CargarEnvasesDisponiblesAsync();
            return;
        }

        RefrescarEnvasesDisponibles();
    }

    partial void OnEditorEsEnvaseChanged(bool value)
    {
        // A container cannot be returnable or point to another container. Clearing
        // EditorEsRetornable re-enters the returnable hook with false, which also clears the id
        // and refreshes.
        if (value)
        {
            EditorEsRetornable = false;
            EditorEnvaseProductoId = null;
        }
        RefrescarEnvasesDisponibles();
    }

    /// <summary>
    /// Tax selections do not change prices here. They only re-raise the tax summary and the price
    /// breakdown.
    /// </summary>
    partial void OnEditorImpuestoVentaIdChanged(string? value)
    {
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
        NotificarDesgloseImpuestosPrecios();
    }

    partial void OnEditorImpuestoCompraIdChanged(string? value)
    {
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
        NotificarDesgloseImpuestosPrecios();
    }

    partial void OnEditorImpuestoIepsIdChanged(string? value)
    {
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
        NotificarDesgloseImpuestosPrecios();
    }

    partial void OnEditorClaveProdServSatChanged(string? value)
    {
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
    }

    partial void OnEditorObjetoImpuestoSatChanged(string? value)
    {
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
        NotificarDesgloseImpuestosPrecios();
    }

    partial void OnEditorPoliticaStockChanged(int value)
    {
        OnPropertyChanged(nameof(ResumenPoliticaStockTexto));
    }

    partial void OnEditorClaveUnidadSatChanged(string? value)
    {
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
    }

    /// <summary>
    /// On a direct cost edit with a positive sale price, the price is kept and the margin is
    /// recomputed. With no price but a remembered positive margin and a positive cost, the price is
    /// derived from the margin instead. Setting EditorPrecioVenta here re-enters its hook under the
    /// flag, so that hook only notifies.
    /// </summary>
    partial void OnEditorPrecioCostoChanged(decimal value)
    {
        if (!_actualizandoBidireccionalPrecios)
        {
            _actualizandoBidireccionalPrecios = true;
            try
            {
                if (EditorPrecioVenta > 0)
                {
                    // Written to the backing field, so the margin is stored without going through
                    // the EditorMargenPorcentaje property. The notifications follow explicitly.
                    _editorMargenPorcentaje = ManejadorMargenGalneRen.CalcularMargenPorcentaje(value, EditorPrecioVenta, MetodoCalculoMargenActivo);
                    OnPropertyChanged(nameof(EditorMargenPorcentaje));
                    OnPropertyChanged(nameof(EditorMargen));
                }
                else if (_editorMargenPorcentaje > 0 && value > 0)
                {
                    EditorPrecioVenta = ManejadorMargenGalneRen.CalcularPrecioVenta(value, _editorMargenPorcentaje, MetodoCalculoMargenActivo);
                }
                OnPropertyChanged(nameof(EditorGananciaEstimada));
                OnPropertyChanged(nameof(EditorGananciaTexto));
            }
            finally
            {
                _actualizandoBidireccionalPrecios = false;
            }
        }
        else
        {
            OnPropertyChanged(nameof(EditorMargen));
            OnPropertyChanged(nameof(EditorMargenPorcentaje));
            OnPropertyChanged(nameof(EditorGananciaEstimada));
            OnPropertyChanged(nameof(EditorGananciaTexto));
        }

        OnPropertyChanged(nameof(EditorTieneMargenNegativo));
        NotificarValidacionOferta();
        // Runs even when the cost came from the package-cost hook. At that point
        // _sincronizandoCostoEmpaque is still raised.
        ActualizarCostoPorEmpaqueDesdeUnitario();
        NotificarDesgloseImpuestosPrecios();

        // Every custom tariff is given the new cost as its base, whatever caused the change.
        foreach (TarifaProductoEditorItem tarifa in TarifasPersonalizadasProducto)
        {
            tarifa.CostoBase = value;
        }
    }

    /// <summary>
    /// A sale price change never alters the cost. Only the margin is recomputed from the current
    /// cost.
    /// </summary>
    partial void OnEditorPrecioVentaChanged(decimal value)
    {
        if (!_actualizandoBidireccionalPrecios)
        {
            _actualizandoBidireccionalPrecios = true;
            try
            {
                _editorMargenPorcentaje = ManejadorMargenGalneRen.CalcularMargenPorcentaje(EditorPrecioCosto, value, MetodoCalculoMargenActivo);
                OnPropertyChanged(nameof(EditorMargenPorcentaje));
                OnPropertyChanged(nameof(EditorMargen));
                OnPropertyChanged(nameof(EditorGananciaEstimada));
                OnPropertyChanged(nameof(EditorGananciaTexto));
            }
            finally
            {
                _actualizandoBidireccionalPrecios = false;
            }
        }
        else
        {
            OnPropertyChanged(nameof(EditorMargen));
            OnPropertyChanged(nameof(EditorMargenPorcentaje));
            OnPropertyChanged(nameof(EditorGananciaEstimada));
            OnPropertyChanged(nameof(EditorGananciaTexto));
        }

        OnPropertyChanged(nameof(EditorTieneMargenNegativo));
        NotificarValidacionOferta();

        // Only positive prices that do not originate inside the package-cost sync count as manual
        // edits. The package price is filled only when it is empty or not positive; for example
        // 10.50 × 6 = 63 before commercial rounding.
        if (value > 0 && !_sincronizandoCostoEmpaque)
        {
            _precioVentaModificadoManualmente = true;
            if (EditorHabilitarEmpaque && EditorCantidadPorEmpaque > 1)
            {
                if (!EditorPrecioEmpaque.HasValue || EditorPrecioEmpaque.Value <= 0)
                {
                    EditorPrecioEmpaque = RedondearAPrecioComercial(value * EditorCantidadPorEmpaque);
                }
            }
        }

        NotificarPropiedadesEmpaque();

        // Mirrors the price into the tariff of the branch's default list, if the list is set and
        // the tariff is present. The flag marks the write as a sync so it is not taken for a new
        // tariff edit.
        if (!_sincronizandoTarifas)
        {
            _sincronizandoTarifas = true;
            try
            {
                string? listaSucursalId = SucursalSeleccionada?.ListaPrecioDefaultId;
                if (!string.IsNullOrEmpty(listaSucursalId))
                {
                    TarifaProductoEditorItem? tarifaSucursal = TarifasPersonalizadasProducto.FirstOrDefault(t => t.ListaId == listaSucursalId);
                    if (tarifaSucursal != null)
                    {
                        tarifaSucursal.Precio = value;
                    }
                }
            }
            finally
            {
                _sincronizandoTarifas = false;
            }
        }
    }

    partial void OnCostoRecetaCalculadoChanged(decimal value)
    {
        OnPropertyChanged(nameof(CostoRecetaCalculadoTexto));
    }

    partial void OnEditorPrecioMayoreoChanged(decimal? value)
    {
        OnPropertyChanged(nameof(EditorPrecioMayoreoTexto));
    }

    partial void OnEditorMinimoMayoreoChanged(int value)
    {
        OnPropertyChanged(nameof(EditorMinimoMayoreoTexto));
    }

    partial void OnEditorPrecioEspecialChanged(decimal? value)
    {
        OnPropertyChanged(nameof(EditorPrecioEspecialTexto));
        OnPropertyChanged(nameof(EditorMargenEspecialPorcentaje));
    }

    partial void OnTieneEscalasMayoreoMultiplesChanged(bool value)
    {
        // Switching to multiple tiers with none defined seeds one tier from the single wholesale
        // price and minimum when both are positive. Otherwise it adds an empty tier. The guide is
        // refreshed in every case.
        if (value && EscalasMayoreoEditor.Count == 0)
        {
            if (EditorPrecioMayoreo.HasValue && EditorPrecioMayoreo.Value > 0 && EditorMinimoMayoreo > 0)
            {
                EscalasMayoreoEditor.Add(new EscalaMayoreoItemVM(ActualizarGuiaEscalasMayoreo, EditorMinimoMayoreo, EditorPrecioMayoreo.Value));
            }
            else
            {
                AgregarEscalaMayoreo();
            }
        }

        ActualizarGuiaEscalasMayoreo();
    }

    partial void OnEditorPrecioOfertaChanged(decimal? value)
    {
        OnPropertyChanged(nameof(EditorPrecioOfertaTexto));
        OnPropertyChanged(nameof(EditorTieneOfertaActiva));
        OnPropertyChanged(nameof(TieneDatosOferta));
        NotificarValidacionOferta();
    }

    partial void OnEditorOfertaDesdeChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(EditorTieneOfertaActiva));
        OnPropertyChanged(nameof(TieneDatosOferta));
    }

    partial void OnEditorOfertaHastaChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(EditorTieneOfertaActiva));
        OnPropertyChanged(nameof(TieneDatosOferta));
    }

    partial void OnEtiquetaProductoSeleccionadoChanged(DtoProductoCatalogo? value)
    {
        OnPropertyChanged(nameof(EtiquetaProductoTieneCodigoBarras));
    }

    /// <summary>
    /// In bulk mode the total is products × copies; for example 15 products with 3 copies gives 45
    /// labels.
    /// </summary>
    partial void OnEtiquetaCopiasChanged(int value)
    {
        if (EsImpresionMasiva)
        {
            TotalEtiquetasMasivas = TotalProductosMasivos * value;
            OnPropertyChanged(nameof(BotonImprimirEtiquetasTexto));
        }
    }

    partial void OnEsImpresionMasivaChanged(bool value)
    {
        OnPropertyChanged(nameof(ModalEtiquetasTitulo));
        OnPropertyChanged(nameof(ModalEtiquetasSubtitulo));
        OnPropertyChanged(nameof(BotonImprimirEtiquetasTexto));
    }

    partial void OnTotalProductosMasivosChanged(int value)
    {
        // Recomputed even outside bulk mode, so the total is already current when bulk printing is
        // switched on.
        TotalEtiquetasMasivas = value * EtiquetaCopias;
        OnPropertyChanged(nameof(BotonImprimirEtiquetasTexto));
    }

    partial void OnEtiquetaTamanoSeleccionadoChanged(TamanoEtiqueta value)
    {
        OnPropertyChanged(nameof(EtiquetaTamanoIndice));
        OnPropertyChanged(nameof(EsTamanoHojaCarta));
        OnPropertyChanged(nameof(PuedeExportarPdf));
        OnPropertyChanged(nameof(PuedeImprimirDirecto));
        ActualizarVistaPreviaEtiqueta();
        // The preference save is started without being awaited, so every size change triggers its
        // own save.
        GuardarPreferenciasEtiquetasAsync();
    }

    partial void OnEtiquetaImpresoraSeleccionadaChanged(string? value)
    {
        GuardarPreferenciasEtiquetasAsync();
    }

    partial void OnEtiquetaIncluirPrecioChanged(bool value)
    {
        ActualizarVistaPreviaEtiqueta();
        GuardarPreferenciasEtiquetasAsync();
    }

    partial void OnEtiquetaIncluirNegocioChanged(bool value)
    {
        ActualizarVistaPreviaEtiqueta();
        GuardarPreferenciasEtiquetasAsync();
    }

    partial void OnEtiquetaCortarEntreEtiquetasChanged(bool value)
    {
        GuardarPreferenciasEtiquetasAsync();
    }

    /// <summary>
    /// The step number drives three boolean step flags, so all three are re-raised on each change.
    /// </summary>
    partial void OnPasoImportacionChanged(int value)
    {
        OnPropertyChanged(nameof(EsPasoSeleccionArchivo));
        OnPropertyChanged(nameof(EsPasoRevisionCoincidencias));
        OnPropertyChanged(nameof(EsPasoResultados));
    }
}
