/*
 * This code drives the stock-history (kardex) modal and the catalogue of adjustment reasons for
 * the inventory view model. Opening the modal copies the product's fields into the Kardex*
 * properties and sets a date period. Reloading then fetches movements, plus recipe sales for
 * composite products, into private full lists. AplicarFiltroKardex rebuilds the visible
 * collections and totals from those lists and the filter text. Reasons are loaded per direction
 * (entry or exit), with a built-in list used when the service returns none. Directions are the
 * descriptions EnumExtensiones.ObtenerDescripcion gives for SentidoMovimientoInventario, mostly
 * compared without regard to case.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Servicios;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Inventario;

public partial class ModeloVistaInventario : ModeloVistaBase, IActivableVista
{

    /// <summary>
    /// Filters products in memory by traffic-light state, then by optional search text. A
    /// filtroSemaforo other than the three listed values keeps every state. For example, "bajos"
    /// with an empty search returns only Bajo products in source order. With a search, the text is
    /// trimmed and the result order comes from MotorBusquedaProductos.BuscarYOrdenar instead.
    /// </summary>
    private static List<DtoStockProducto> FiltrarProductosMemoria(IEnumerable<DtoStockProducto> origen, string busqueda, string filtroSemaforo)
    {
        IEnumerable<DtoStockProducto> q = origen;

        switch (filtroSemaforo)
        {
            case "optimos":
                q = q.Where(p => p.EstadoSemaforo == EstadoSemaforoStock.Optimo);
                break;
            case "bajos":
                q = q.Where(p => p.EstadoSemaforo == EstadoSemaforoStock.Bajo);
                break;
            case "agotados":
                q = q.Where(p => p.EstadoSemaforo == EstadoSemaforoStock.Agotado);
                break;
        }

        // Whitespace-only search counts as no search, so only the state filter applies.
        if (!string.IsNullOrWhiteSpace(busqueda))
        {
            return MotorBusquedaProductos.BuscarYOrdenar(q, busqueda.Trim(), 200).ToList();
        }

        return q.ToList();
    }

    /// <summary>
    /// Both values derive from MotivosVentasReceta's flag: the label and icon name the view the
    /// button switches to, not the one shown.
    /// </summary>
    public string TextoBotonAlternarVista => MostrandoVentasReceta ? "Ver Movimientos de Almacén" : "Ver Ventas";
    public Wpf.Ui.Controls.SymbolRegular IconoBotonAlternarVista => MostrandoVentasReceta ? Wpf.Ui.Controls.SymbolRegular.Box24 : Wpf.Ui.Controls.SymbolRegular.ReceiptDetails24;

    [RelayCommand]
    public async Task AbrirKardexAsync(DtoStockProducto producto)
    {
        // The command parameter wins over the current selection; with neither, the modal does not
        // open.
        var target = producto ?? ProductoSeleccionado;
        if (target == null) return;

        ProductoSeleccionado = target;
        KardexProductoId = target.ProductoId;
        KardexProductoNombre = target.Nombre;
        KardexCodigoBarras = target.CodigoBarras;
        // Existence is a snapshot taken at open time; RecargarKardexAsync does not refresh it.
        KardexExistenciaActual = target.Cantidad;
        KardexEsCompuesto = target.EsCompuesto;
        // Every open starts on the movements view with an empty filter, so a previous product's
        // filter cannot hide rows.
        MostrandoVentasReceta = false;
        KardexTextoFiltro = string.Empty;

        // Matches the "mes" case of CambiarPeriodoKardexAsync: on the 17th, the range covers days
        // 1 through 17 of the current month.
        KardexPeriodoActivo = "mes";
        var hoy = DateTime.Today;
        KardexFechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
        KardexFechaFin = hoy;

        // The modal is shown before the await, so it is visible while EstaCargando is set during
        // the load.
        MostrarModalKardex = true;
        await RecargarKardexAsync();
    }

    [RelayCommand]
    public void AlternarVistaKardexVentas()
    {
        // Only flips the flag; both lists were already filled by the last reload, so no fetch
        // happens.
        MostrandoVentasReceta = !MostrandoVentasReceta;
    }

    [RelayCommand]
    public async Task CambiarPeriodoKardexAsync(string periodo)
    {
        // A null period falls back to "mes", and lowercasing lets "Hoy" match "hoy". An unknown
        // value keeps the previous dates but is still stored and reloaded with.
        KardexPeriodoActivo = periodo?.ToLowerInvariant() ?? "mes";
        var hoy = DateTime.Today;

        switch (KardexPeriodoActivo)
        {
            case "hoy":
                KardexFechaInicio = hoy;
                KardexFechaFin = hoy;
                break;
            case "ayer":
                KardexFechaInicio = hoy.AddDays(-1);
                KardexFechaFin = hoy.AddDays(-1);
                break;
            case "semana":
                // "semana" spans eight calendar days, from today minus 7 through today inclusive.
                KardexFechaInicio = hoy.AddDays(-7);
                KardexFechaFin = hoy;
                break;
            case "mes":
                KardexFechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
                KardexFechaFin = hoy;
                break;
            case "todos":
                KardexFechaInicio = hoy.AddYears(-1);
                KardexFechaFin = hoy;
                break;
        }

        await RecargarKardexAsync();
    }

    [RelayCommand]
    public async Task RecargarKardexAsync()
    {
        // Without a product id there is nothing to query, so loading state is not touched.
        if (string.IsNullOrWhiteSpace(KardexProductoId)) return;
        // The finally clears the loading flag even when a service call throws; the exception still
        // propagates to the caller.
        EstaCargando = true;
        try
        {
            var inicio = KardexPeriodoActivo == "todos" ? (DateTime?)null : KardexFechaInicio;
            var fin = KardexPeriodoActivo == "todos" ? (DateTime?)null : KardexFechaFin;

            // 1. Cargar movimientos de inventario globales (todos los movimientos en KardexItems)
            var resKardex = await _servicioInventario.ObtenerKardexAsync(KardexProductoId, inicio, fin, 500, SucursalSeleccionada?.SucursalId);
            
            // A failed result or null data gives an empty list, so the view shows nothing rather
            // than the previous product's rows.
            _todosLosMovimientosKardex = resKardex.IsExito && resKardex.Datos != null ? resKardex.Datos.ToList() : new List<DtoItemKardex>();

            // 2. Cargar ventas de recetas solo si es un producto compuesto
            if (KardexEsCompuesto)
            {
                // The branch id is null when no branch is selected; the same 500 limit as the
                // movements query is passed.
                var resVentas = await _servicioInventario.ObtenerVentasProductoRecetaAsync(KardexProductoId, inicio, fin, 500, SucursalSeleccionada?.SucursalId);
                _todasLasVentasReceta = resVentas.IsExito && resVentas.Datos != null ? resVentas.Datos.ToList() : new List<DtoItemVentaReceta>();
            }
            else
            {
                // Reset for non-composite products so sales from a previously opened composite
                // product don't remain.
                _todasLasVentasReceta = new List<DtoItemVentaReceta>();
            }

            // Visible collections and totals are rebuilt from the fresh lists using the current
            // filter text.
            AplicarFiltroKardex();
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Rebuilds the visible rows as a case-insensitive substring match of the trimmed filter over
    /// several text fields; null fields never match. Totals count only the filtered rows. Example:
    /// an entry of 10 and an exit with Cantidad -3 and EsSalida set give entradas 10, salidas 3,
    /// movements 2. Math.Abs means the direction comes from EsSalida, not from the sign.
    /// </summary>
    private void AplicarFiltroKardex()
    {
        KardexItems.Clear();

        // A null filter text is treated as empty, which shows every loaded row.
        var filtro = KardexTextoFiltro?.Trim().ToLowerInvariant() ?? string.Empty;

        // Mostrar TODOS los movimientos de inventario por defecto en KardexItems
        var itemsMovimientos = string.IsNullOrEmpty(filtro) 
            ? _todosLosMovimientosKardex 
            : _todosLosMovimientosKardex.Where(k => 
                (k.Tipo?.ToLowerInvariant().Contains(filtro) ?? false) || 
                (k.UsuarioNombre?.ToLowerInvariant().Contains(filtro) ?? false) || 
                (k.Nota?.ToLowerInvariant().Contains(filtro) ?? false) ||
                (k.ReferenciaId?.ToLowerInvariant().Contains(filtro) ?? false)).ToList();

        decimal ent = 0;
        decimal sal = 0;

        foreach (var k in itemsMovimientos)
        {
            KardexItems.Add(k);
            if (k.EsSalida)
                sal += Math.Abs(k.Cantidad);
            else
                ent += Math.Abs(k.Cantidad);
        }

        KardexTotalEntradas = ent;
        KardexTotalSalidas = sal;
        KardexTotalMovimientos = itemsMovimientos.Count;

        // Filtrado de ventas de recetas para la vista alterna
        VentasRecetaItems.Clear();
        // Recipe sales are filtered only for composite products, matching on folio, cashier name
        // and components text.
        if (KardexEsCompuesto)
        {
            var itemsRecetasFiltrados = string.IsNullOrEmpty(filtro) 
                ? _todasLasVentasReceta 
                : _todasLasVentasReceta.Where(v => 
                    (v.Folio?.ToLowerInvariant().Contains(filtro) ?? false) || 
                    (v.CajeroNombre?.ToLowerInvariant().Contains(filtro) ?? false) ||
                    (v.ComponentesTexto?.ToLowerInvariant().Contains(filtro) ?? false)).ToList();

            foreach (var v in itemsRecetasFiltrados)
            {
                VentasRecetaItems.Add(v);
            }

            // These totals are summed over the filtered sales, so typing a filter changes them
            // along with the list.
            KardexTotalRecetasVendidas = itemsRecetasFiltrados.Sum(v => v.Cantidad);
            KardexImporteTotalVentasReceta = itemsRecetasFiltrados.Sum(v => v.Total);
        }
    }

    [RelayCommand]
    public void CerrarKardex()
    {
        // Clearing both the full lists and the visible ones and resetting the view means the next
        // open cannot show stale data. AbrirKardexAsync sets the remaining kardex fields.
        MostrarModalKardex = false;
        _todosLosMovimientosKardex.Clear();
        _todasLasVentasReceta.Clear();
        KardexItems.Clear();
        VentasRecetaItems.Clear();
        MostrandoVentasReceta = false;
    }

    /// <summary>
    /// Entry examples appear only when the new reason's operation equals the entry description. Any
    /// other value, including null, gets exit examples. AbrirCrearMotivo raises the change
    /// notification by hand.
    /// </summary>
    public string NuevoMotivoPlaceholder => string.Equals(NuevoMotivoOperacion, EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada), StringComparison.OrdinalIgnoreCase)
        ? "Ej: Sobrante en bodega, Devolución de cliente, Encontrado en tarima..."
        : "Ej: Caducidad en anaquel, Dañado en flete, Rotura o avería...";

    /// <summary>
    /// Both flags are false when AjusteModo matches neither description.
    /// </summary>
    public bool EsModoSalida => string.Equals(AjusteModo, EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida), StringComparison.OrdinalIgnoreCase);
    public bool EsModoEntrada => string.Equals(AjusteModo, EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Carga motivos predefinidos desde la base de datos de forma dinámica según el flujo de operación,
    /// alimentando el catálogo de UI.
    /// </summary>
    public async Task CargarMotivosAjusteAsync(string modo)
    {
        // The catch-all swallows any failure. If it happens after the clear, the list stays empty
        // and the user can type a free note.
        try
        {
            // Any mode other than the exit description is treated as entry, so the service always
            // gets one of the two canonical strings.
            string operacion = string.Equals(modo, EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida), StringComparison.OrdinalIgnoreCase)
                ? EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida)
                : EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada);

            var res = await _servicioInventario.ObtenerMotivosAjusteAsync(operacion);
            
            // The list is cleared only after the await, so old reasons remain visible while the
            // fetch runs.
            MotivosDisponibles.Clear();
            // A successful but empty result is treated like a failure and triggers the built-in
            // list.
            if (res.IsExito && res.Datos != null && res.Datos.Count > 0)
            {
                foreach (var m in res.Datos)
                {
                    MotivosDisponibles.Add(m);
                }
            }
            else
            {
                // The built-in reasons are created only in memory. Each one carries a formal
                // movement type, so a damaged-product exit, for example, is typed as Devolucion.
                var opSalidaStr = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida);
                var opEntradaStr = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada);

                // Fallback semántico por defecto si la DB no tiene motivos cargados aún
                if (string.Equals(operacion, opSalidaStr, StringComparison.OrdinalIgnoreCase))
                {
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Producto dañado / roto", Operacion = opSalidaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion) });
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Producto caducado / vencido", Operacion = opSalidaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion) });
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Conteo físico (Faltante / Descuadre)", Operacion = opSalidaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste) });
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Merma / Desecho de almacén", Operacion = opSalidaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion) });
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Consumo interno / Muestra", Operacion = opSalidaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Salida) });
                }
                else
                {
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Conteo físico (Sobrante / A favor)", Operacion = opEntradaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste) });
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Recepción rápida sin factura", Operacion = opEntradaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Entrada) });
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Devolución de cliente", Operacion = opEntradaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion) });
                    MotivosDisponibles.Add(new DtoMotivoAjuste { Nombre = "Producto recuperado en almacén", Operacion = opEntradaStr, TipoFormal = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste) });
                }
            }

            // The first reason is preselected and its name becomes the note; an empty list leaves
            // no selection and an empty note.
            MotivoSeleccionado = MotivosDisponibles.FirstOrDefault();
            AjusteNota = MotivoSeleccionado?.Nombre ?? string.Empty;
        }
        catch
        {
            // Ignorar fallos silenciosos, la lista quedará vacía y el usuario podrá usar escritura libre
        }
    }

    [RelayCommand]
    public void CambiarModoAjuste(string? modo)
    {
        // Normalizes the mode the same way CargarMotivosAjusteAsync does, so later comparisons see
        // canonical text.
        AjusteModo = string.Equals(modo, EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida), StringComparison.OrdinalIgnoreCase)
            ? EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida)
            : EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada);

        // A zero or negative quantity resets to 1, and the text field is set to match so the input
        // and value agree.
        if (AjusteCantidad <= 0)
        {
            AjusteCantidad = 1m;
            AjusteCantidadTexto = "1";
        }

        // Not awaited: the preview is recalculated at once, and the reasons may arrive afterwards.
        // Failures are swallowed inside the loader.
        _ = CargarMotivosAjusteAsync(AjusteModo);
        RecalcularVistaPreviaAjuste();
    }

    [RelayCommand]
    public void SeleccionarMotivo(DtoMotivoAjuste? motivo)
    {
        // A null parameter is ignored and keeps the current selection.
        if (motivo == null) return;
        MotivoSeleccionado = motivo;
        // Picking a reason overwrites any note the user typed with the reason's name.
        AjusteNota = motivo.Nombre;
    }

    [RelayCommand]
    public void AbrirCrearMotivo()
    {
        MostrarCrearMotivo = true;
        NuevoMotivoNombre = string.Empty;
        var opSalidaStr = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida);
        var opEntradaStr = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada);

        // The new reason defaults to the current adjustment direction, typed Devolucion for exits
        // and Ajuste otherwise.
        NuevoMotivoOperacion = AjusteModo;
        NuevoMotivoTipo = string.Equals(AjusteModo, opSalidaStr, StringComparison.OrdinalIgnoreCase) 
            ? EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion) 
            : EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste);
        // NuevoMotivoPlaceholder is computed, so its change must be raised by hand after
        // NuevoMotivoOperacion changes.
        OnPropertyChanged(nameof(NuevoMotivoPlaceholder));
    }

    [RelayCommand]
    public void SeleccionarOperacionNuevoMotivo(string? operacion)
    {
        var opSalidaStr = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida);
        var opEntradaStr = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada);

        // Anything but the exit description becomes entry, and the formal type is reset to that
        // direction's default, replacing the earlier choice.
        NuevoMotivoOperacion = string.Equals(operacion, opSalidaStr, StringComparison.OrdinalIgnoreCase) ? opSalidaStr : opEntradaStr;
        NuevoMotivoTipo = string.Equals(NuevoMotivoOperacion, opSalidaStr, StringComparison.OrdinalIgnoreCase) 
            ? EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion) 
            : EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste);
    }

    [RelayCommand]
    public void CerrarCrearMotivo()
    {
        // Closing discards the typed name, so reopening starts blank.
        MostrarCrearMotivo = false;
        NuevoMotivoNombre = string.Empty;
    }

    [RelayCommand]
    public async Task GuardarNuevoMotivoAsync()
    {
        // The validation message uses AjusteError, shared with the adjustment form, and
        // TieneAjusteError is notified by hand.
        if (string.IsNullOrWhiteSpace(NuevoMotivoNombre))
        {
            AjusteError = "Ingresa el nombre del nuevo motivo.";
            OnPropertyChanged(nameof(TieneAjusteError));
            return;
        }

        var res = await _servicioInventario.CrearMotivoAjusteAsync(
            NuevoMotivoNombre.Trim(),
            NuevoMotivoOperacion,
            NuevoMotivoTipo);

        if (res.IsExito && res.Datos != null)
        {
            // Si el motivo que se creó es para la operación activa, agregarlo a la lista y seleccionarlo
            if (NuevoMotivoOperacion == AjusteModo)
            {
                MotivosDisponibles.Add(res.Datos);
                MotivoSeleccionado = res.Datos;
                AjusteNota = res.Datos.Nombre;
            }
            else
            {
                // A reason for the other direction is not added to the visible list; the message
                // names the group it was saved under.
                MostrarExito($"Motivo guardado para operaciones de {(string.Equals(NuevoMotivoOperacion, EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida), StringComparison.OrdinalIgnoreCase) ? "Mermas / Salidas" : "Entradas / Sobrantes")}.");
            }

            MostrarCrearMotivo = false;
            NuevoMotivoNombre = string.Empty;
            AjusteError = string.Empty;
            OnPropertyChanged(nameof(TieneAjusteError));
        }
        else
        {
            // On failure the service message is shown and the form stays open with the name kept.
            AjusteError = res.Mensaje;
            OnPropertyChanged(nameof(TieneAjusteError));
        }
    }

    [RelayCommand]
    public async Task DesactivarMotivoAsync(DtoMotivoAjuste? motivo)
    {
        if (motivo == null) return;
        // System reasons are refused before any confirmation dialog is shown.
        if (motivo.EsSistema)
        {
            MostrarError("Los motivos predeterminados del sistema no pueden ser eliminados.");
            return;
        }

        bool confirmar = Confirmar(
            "Eliminar Motivo de Ajuste",
            $"¿Deseas eliminar el motivo \"{motivo.Nombre}\"?\n\nNo se afectará el historial de movimientos ni los reportes anteriores.",
            true,
            "Sí, Eliminar",
            "Cancelar");

        // Cancelling leaves the catalogue and loading state untouched.
        if (!confirmar) return;

        EstaCargando = true;
        try
        {
            var res = await _servicioInventario.DesactivarMotivoAjusteAsync(motivo.MotivoId);
            if (res.IsExito)
            {
                // The reason is removed locally only after the service succeeds. If it was
                // selected, the selection and the note move to the first remaining reason.
                MotivosDisponibles.Remove(motivo);
                if (MotivoSeleccionado == motivo)
                {
                    MotivoSeleccionado = MotivosDisponibles.FirstOrDefault();
                    AjusteNota = MotivoSeleccionado?.Nombre ?? string.Empty;
                }
                MostrarExito("Motivo eliminado del catálogo.");
            }
            else
            {
                MostrarError(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are shown to the user instead of propagating; the finally still clears
            // the loading flag.
            MostrarError("Error al eliminar motivo: " + ex.Message);
        }
        finally
        {
            EstaCargando = false;
        }
    }
}
