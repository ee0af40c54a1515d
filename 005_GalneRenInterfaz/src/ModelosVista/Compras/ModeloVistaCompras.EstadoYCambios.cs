/*
 * Holds the purchases view model's column-visibility and filter state and reacts to property
 * changes: the all-products checkbox, the receiving branch, the supplier choice, and search or
 * filter text each start follow-up work. Product search and history filtering cancel and dispose
 * the previous CancellationTokenSource before starting a new run, so only the latest input stays
 * live. Async work started from change handlers is not awaited. The tab and supplier commands pass
 * straight to their Core methods.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Constantes;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
{

    [ObservableProperty]
    private bool _mostrarColumnaCodigo = true;

    [ObservableProperty]
    private bool _mostrarColumnaProducto = true;

    [ObservableProperty]
    private bool _mostrarColumnaCantidad = true;

    [ObservableProperty]
    private bool _mostrarColumnaCosto = true;

    [ObservableProperty]
    private bool _mostrarColumnaSubtotal = true;

    [ObservableProperty]
    private string _filtroEstadoHistorial = "todos";

    [ObservableProperty]
    private string _subtextoPeriodo = "Sin compras registradas este mes";

    [ObservableProperty]
    private string _filtroStockPedido = "Todos";

    partial void OnTodosProductosMarcadosChanged(bool? value)
    {
        // A null value (the mixed checkbox state) leaves each product's mark as it is; only true
        // or false is pushed to every item.
        if (value is null) return;
        MarcarTodosAjustePrecios(value.Value);
    }

    partial void OnSucursalReceptoraSeleccionadaChanged(DtoSucursalAjustePrecio? value)
    {
        if (value is not null)
        {
            // Stock is refreshed for the new branch only when there are line items to update; the
            // task runs without being awaited.
            if (Partidas.Any())
                _ = ActualizarStockPartidasPorSucursalAsync(value.SucursalId);

            // An open order modal is loaded again so its contents follow the newly chosen branch.
            if (MostrarModalGenerarPedido)
                _ = AbrirModalGenerarPedidoAsync();
        }
    }

    partial void OnProveedorSeleccionadoChanged(Proveedor? value)
    {
        if (value is not null)
        {
            ErrorProveedor = false;
            // Only an error message mentioning "proveedor" is cleared, so unrelated errors stay
            // visible.
            if (TieneMensaje && EsMensajeError &&
                Mensaje.Contains("proveedor", StringComparison.OrdinalIgnoreCase))
            {
                LimpiarMensaje();
            }
        }
    }

    partial void OnTextoBusquedaProductoChanged(string value)
    {
        // The pending search is cancelled before any other step, so a stale result cannot fill the
        // suggestions after the text changes.
        _ctsBusquedaProducto?.Cancel();
        _ctsBusquedaProducto?.Dispose();
        _ctsBusquedaProducto = null;

        var termino = value?.Trim() ?? string.Empty;
        // A term of fewer than two characters, such as "a", hides and clears the suggestions and
        // starts no search.
        if (termino.Length < 2)
        {
            ProductosSugeridos.Clear();
            MostrarSugerencias = false;
            return;
        }

        var cts = new CancellationTokenSource();
        _ctsBusquedaProducto = cts;
        _ = EjecutarBusquedaProductoAsync(termino, cts.Token);
    }

    partial void OnTextoFiltroHistorialChanged(string value)
    {
        _ctsFiltroHistorial?.Cancel();
        _ctsFiltroHistorial?.Dispose();
        // Unlike product search, a token is made for every change, including empty text, so
        // clearing the filter also reapplies it.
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
