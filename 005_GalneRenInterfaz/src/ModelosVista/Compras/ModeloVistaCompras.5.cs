using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Constantes;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Contratos.Repositorios;
using GalneRen.Nucleo.Contratos.Servicios;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Dominio.Filtros;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
{
    [ObservableProperty]
    private bool _mostrarModalCorregirCostos;

    [ObservableProperty]
    private decimal _totalCorregidoCostos;

    [ObservableProperty]
    private bool _mostrarColumnaCodigo = true;

    [ObservableProperty]
    private bool _mostrarColumnaProducto = true;

    [ObservableProperty]
    private bool _mostrarColumnaStock = true;

    [ObservableProperty]
    private bool _mostrarColumnaCantidad = true;

    [ObservableProperty]
    private bool _mostrarColumnaCosto = true;

    [ObservableProperty]
    private bool _mostrarColumnaCostoAnterior = true;

    [ObservableProperty]
    private bool _mostrarColumnaVariacion = true;

    [ObservableProperty]
    private bool _mostrarColumnaBaseFiscal = false;

    [ObservableProperty]
    private bool _mostrarColumnaIva = false;

    [ObservableProperty]
    private bool _mostrarColumnaIeps = false;

    [ObservableProperty]
    private bool _mostrarColumnaSubtotal = true;

    [ObservableProperty]
    private bool _mostrarColumnaPrecioVenta;

    [ObservableProperty]
    private bool _mostrarColumnaMargen;

    [ObservableProperty]
    private bool _mostrarDesgloseFiscalCompra;

    [ObservableProperty]
    private string _ordenIdBorradorEnEdicion = string.Empty;

    [ObservableProperty]
    private string _folioBorradorEnEdicion = string.Empty;

    [ObservableProperty]
    private string _filtroEstadoHistorial = "Todos";

    // KPIs del mes para el header del historial.
    [ObservableProperty]
    private int _totalComprasHistorico;

    [ObservableProperty]
    private decimal _totalMontoHistorico;

    [ObservableProperty]
    private decimal _promedioPorCompra;

    [ObservableProperty]
    private string _subtextoPeriodo = "Sin compras registradas este mes";

    [ObservableProperty]
    private bool? _todosProductosMarcados;

    [ObservableProperty]
    private DtoSucursalAjustePrecio _sucursalReceptoraSeleccionada = null!;

    [ObservableProperty]
    private Proveedor _proveedorSeleccionado = null!;

    [ObservableProperty]
    private string _textoBusquedaProducto = string.Empty;

    [ObservableProperty]
    private string _textoFiltroHistorial = string.Empty;

    [ObservableProperty]
    private string _filtroArticuloPedido = string.Empty;

    [ObservableProperty]
    private string _categoriaIdPedidoSeleccionada = string.Empty;

    [ObservableProperty]
    private string _marcaIdPedidoSeleccionada = string.Empty;

    [ObservableProperty]
    private string _filtroStockPedido = "Todos";

    [ObservableProperty]
    private string _filtroPeriodoHistorial = "MesActual";

    /// <summary>
    /// Runs when the header "select all" checkbox changes. Null is the indeterminate state for a
    /// partly checked list, so it applies nothing; only a definite true or false is pushed to every
    /// row.
    /// </summary>
    partial void OnTodosProductosMarcadosChanged(bool? value)
    {
        if (value is null) return;
        MarcarTodosAjustePrecios(value.Value);
    }

    /// <summary>
    /// A new receiving branch refreshes stock for lines already in the order and rebuilds the
    /// suggestion modal if it is open, so neither keeps showing the previous branch's figures. Both
    /// calls are fire-and-forget.
    /// </summary>
    partial void OnSucursalReceptoraSeleccionadaChanged(DtoSucursalAjustePrecio? value)
    {
        if (value is not null)
        {
            if (Partidas.Any())
                _ = ActualizarStockPartidasPorSucursalAsync(value.SucursalId);

            if (MostrarModalGenerarPedido)
                _ = AbrirModalGenerarPedidoAsync();
        }
    }

    /// <summary>
    /// Choosing a supplier clears the supplier error flag. A visible message is cleared only when
    /// it is an error that mentions "proveedor", so unrelated errors stay on screen.
    /// </summary>
    partial void OnProveedorSeleccionadoChanged(Proveedor? value)
    {
        if (value is not null)
        {
            ErrorProveedor = false;
            if (TieneMensaje && EsMensajeError &&
                Mensaje.Contains("proveedor", StringComparison.OrdinalIgnoreCase))
            {
                LimpiarMensaje();
            }
        }
    }

    /// <summary>
    /// Each keystroke cancels the previous product search, so a slow earlier query cannot overwrite
    /// newer suggestions. Terms shorter than two characters after trimming clear the list without
    /// querying.
    /// </summary>
    partial void OnTextoBusquedaProductoChanged(string value)
    {
        _ctsBusquedaProducto?.Cancel();
        _ctsBusquedaProducto?.Dispose();
        _ctsBusquedaProducto = null;

        var termino = value?.Trim() ?? string.Empty;
        if (termino.Length < 2)
        {
            ProductosSugeridos.Clear();
            MostrarSugerencias = false;
            return;
        }

        var cts = new CancellationTokenSource();
        // Stored before the search starts so the next keystroke can cancel this exact token.
        _ctsBusquedaProducto = cts;
        _ = EjecutarBusquedaProductoAsync(termino, cts.Token);
    }

    /// <summary>
    /// Unlike product search, every change starts a debounced run, including empty text, so
    /// clearing the box restores the full history.
    /// </summary>
    partial void OnTextoFiltroHistorialChanged(string value)
    {
        _ctsFiltroHistorial?.Cancel();
        _ctsFiltroHistorial?.Dispose();
        _ctsFiltroHistorial = new CancellationTokenSource();
        var token = _ctsFiltroHistorial.Token;
        _ = EjecutarFiltroHistorialDebouncedAsync(token);
    }

    partial void OnFiltroArticuloPedidoChanged(string value) => AplicarFiltrosPedido();
    partial void OnCategoriaIdPedidoSeleccionadaChanged(string value) => AplicarFiltrosPedido();
    partial void OnMarcaIdPedidoSeleccionadaChanged(string value) => AplicarFiltrosPedido();
    partial void OnFiltroStockPedidoChanged(string value) => AplicarFiltrosPedido();
    partial void OnFiltroPeriodoHistorialChanged(string value) => AplicarFiltroHistorial();
    partial void OnFiltroEstadoHistorialChanged(string value) => AplicarFiltroHistorial();

    [RelayCommand]
    private void MarcarTodasSucursales() => MarcarTodasSucursalesCore();

    [RelayCommand]
    private void SoloSucursalActual() => SoloSucursalActualCore();

    [RelayCommand]
    private void CerrarModalAjustePrecios() => CerrarModalAjustePreciosCore();

    [RelayCommand]
    private void MarcarTodosAjustePrecios(object? param)
    {
        // The argument can be a bool, null or a string from XAML. Null or unparsable text toggles:
        // anything other than all-checked (false or indeterminate) becomes check-all.
        bool? marcar = param switch
        {
            bool b => b,
            null => !(TodosProductosMarcados == true),
            _ => bool.TryParse(param.ToString(), out var parsed) ? parsed : !(TodosProductosMarcados == true)
        };
        MarcarTodosAjustePreciosCore(marcar);
    }

    /// <summary>
    /// Saves without touching sale prices only when no margin is low. Otherwise the price
    /// adjustment modal opens and nothing is saved, so the user must review and pick an option
    /// there.
    /// </summary>
    [RelayCommand]
    private async Task RegistrarCompraSinCambiarPreciosAsync()
    {
        if (!ValidarCompraPreciosAntesGuardar()) return;

        // Read once so the flag passed to the modal and the branch taken always agree.
        var hayMargenBajo = HayMargenBajo;
        ModalAjusteConMargenBajo = hayMargenBajo;

        if (hayMargenBajo)
        {
            MostrarModalAjustePrecios = true;
            // The wording depends on whether automatic costing is in effect: a margin that would
            // fall below the configured one versus a margin already recalculated from the new
            // cost.
            MensajeModalAjuste = !_hayCosteoAutomaticoEfectivo
                ? "El margen quedaría por debajo del configurado. Revise los precios antes de guardar."
                : "Margen actualizado por nuevo costo. Revise los precios afectados antes de guardar.";
            return;
        }

        await RegistrarCompraAsync(ActualizarPrecios: false);
    }

    /// <summary>
    /// Skips the margin check on purpose: this is the confirm path from the adjustment modal and
    /// saves with price updates.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmarYRegistrarCompraConPreciosAsync()
    {
        if (!ValidarCompraPreciosAntesGuardar()) return;
        await RegistrarCompraAsync(ActualizarPrecios: true);
    }

    [RelayCommand]
    private void VerPestanaNuevaCompra() => VerPestanaNuevaCompraCore();

    [RelayCommand]
    private async Task VerPestanaHistorialAsync()
    {
        await VerPestanaHistorialCore();
    }

    [RelayCommand]
    private async Task CargarProveedoresAsync()
    {
        await CargarProveedoresCore();
    }
}
