/*
 * Sets up the purchases screen view model. The constructor stores the services and subscribes to
 * change notifications, and each notification only raises a reload flag. OnActivarAsync refreshes
 * the permissions and the offline notice on every call. It loads branches, suppliers, taxes, the
 * margin preference, the folio and the history only on the first load or after such a
 * notification. Load failures are logged and shown as an error notice instead of being thrown. The
 * supplier and receiving-branch reloads rebuild their lists and restore the earlier selection by
 * id, and product search and history filtering wait a short delay that a newer request cancels.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Compras;

/// <summary>
/// Constructor, collections and loading of the purchases screen: the members the other pieces
/// use and none of them declares.
/// </summary>
public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
{
    public ModeloVistaCompras(
        IServicioCompras servicioCompras,
        IServicioProveedor servicioProveedor,
        IServicioCatalogo servicioCatalogo,
        IServicioExportacion servicioExportacion,
        IServicioMarca servicioMarca,
        IServicioEstadoConexion servicioEstado,
        IServicioNotificacionCambios notificador,
        IAppSesion appSesion)
    {
        _servicioCompras = servicioCompras;
        _servicioProveedor = servicioProveedor;
        _servicioCatalogo = servicioCatalogo;
        _servicioExportacion = servicioExportacion;
        _servicioMarca = servicioMarca;
        _servicioEstado = servicioEstado;
        _notificador = notificador;
        _appSesion = appSesion;

        TituloModulo = "Compras";
        // The screen opens on the new-purchase tab.
        MostrarNuevaCompra = true;

        // Changes made elsewhere (catalogue, suppliers, branches, session) are picked up on the
        // next activation of the screen.
        _notificador.CatalogoModificado += () => _requiereRecarga = true;
        _notificador.SucursalesModificadas += () => _requiereRecarga = true;
        _notificador.SesionUsuarioCambiada += () => _requiereRecarga = true;
    }

    // Pending quantity typed as "N*" before a code or name; consumed by the next product added.
    private decimal _cantidadEntrada = decimal.One;

    /// <summary>
    /// Lines of the purchase being entered; ActualizarStockPartidasPorSucursalAsync rewrites their
    /// stock when the receiving branch changes.
    /// </summary>
    public ObservableCollection<DtoItemCompra> Partidas { get; } = new();
    public ColeccionObservableLotes<DtoProductoCatalogo> ProductosSugeridos { get; } = new();
    public ObservableCollection<Proveedor> Proveedores { get; } = new();
    public ObservableCollection<DtoResumenCompra> HistorialCompras { get; } = new();
    public ColeccionObservableLotes<DtoResumenCompra> HistorialFiltrado { get; } = new();
    public ObservableCollection<ItemAjustePrecioCompra> PartidasAjustePrecios { get; } = new();
    public ObservableCollection<ItemSucursalAjusteCompra> SucursalesAjuste { get; } = new();
    public ObservableCollection<ItemCorregirCostoEdicion> PartidasCorregirCostos { get; } = new();
    /// <summary>
    /// Filled by CargarImpuestosAsync, which sorts each active tax into one of these two lists by
    /// its code.
    /// </summary>
    public ObservableCollection<Impuesto> ImpuestosIvaDisponibles { get; } = new();
    public ObservableCollection<Impuesto> ImpuestosIepsDisponibles { get; } = new();

    // Purchase-order wizard: the full product list and the part the filters leave visible.
    private readonly List<ItemSeleccionPedido> _todosLosProductosPedido = new();
    public ObservableCollection<ItemSeleccionPedido> ProductosFiltradosPedido { get; } = new();
    public ObservableCollection<Categoria> CategoriasPedido { get; } = new();
    public ObservableCollection<Marca> MarcasPedido { get; } = new();

    public int TotalProductosFiltradosPedido => ProductosFiltradosPedido.Count;
    public bool TieneProductosSeleccionadosPedido => TotalProductosSeleccionadosPedido > 0;
    /// <summary>
    /// Formatted with the es-MX culture, so 1234.5 becomes "$1,234.50".
    /// </summary>
    public string TotalMontoEstimadoPedidoFormato => TotalMontoEstimadoPedido.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// For 3 products, 10 articles and 1234.5 the text is "3 producto(s), 10 artículo(s) •
    /// $1,234.50".
    /// </summary>
    public string TextoResumenPedido =>
        $"{TotalProductosSeleccionadosPedido} producto(s), {TotalArticulosSeleccionadosPedido} artículo(s) • {TotalMontoEstimadoPedidoFormato}";

    /// <summary>
    /// The receiving-branch choice is shown only when there is more than one branch to receive in.
    /// </summary>
    public bool TieneMultiplesSucursalesReceptoras => SucursalesReceptoras.Count > 1;

    /// <summary>
    /// Each permission needs both an authenticated session and the permission. They are computed on
    /// read, so OnActivarAsync raises their change notices.
    /// </summary>
    public bool PermisoRegistrarCompra => _appSesion.EstaAutenticado && _appSesion.TienePermiso(ConstantesPermisos.ComprasRegistrar);
    public bool PermisoCancelarCompra => _appSesion.EstaAutenticado && _appSesion.TienePermiso(ConstantesPermisos.ComprasCancelar);
    public bool PermisoCorregirCostos => _appSesion.EstaAutenticado && _appSesion.TienePermiso(ConstantesPermisos.ComprasCorregirCostos);

    /// <summary>
    /// Margin method copied into every price-adjustment row; read from the same catalogue
    /// preference the catalogue screen uses.
    /// </summary>
    public MetodoCalculoMargen MetodoCalculoMargenActivo { get; private set; } = MetodoCalculoMargen.SobreCosto;

    public async Task OnActivarAsync()
    {
        // These are raised before the early return, so a session change is reflected even when no
        // data is reloaded.
        OnPropertyChanged(nameof(PermisoRegistrarCompra));
        OnPropertyChanged(nameof(PermisoCancelarCompra));
        OnPropertyChanged(nameof(PermisoCorregirCostos));

        // Only the Desconectado state counts as offline; every other connection state clears the
        // notice.
        EstaEnModoOffline = _servicioEstado.EstadoActual == EstadoConexionServidor.Desconectado;
        MensajeModoOffline = EstaEnModoOffline
            ? "Sin conexión con el servidor: las compras se registran al recuperar la conexión."
            : string.Empty;

        // Data is loaded once and then only again after a change notification has set
        // _requiereRecarga.
        if (_datosCargados && !_requiereRecarga)
            return;

        EstaCargando = true;
        try
        {
            // The flags are set only after every load succeeds. If one throws, _datosCargados or
            // _requiereRecarga keeps its old value and the next activation tries again. A folio
            // already in the form is kept.
            await CargarSucursalesReceptorasAsync();
            await CargarProveedoresCore();
            await CargarImpuestosAsync();
            await CargarMetodoCalculoMargenAsync();
            if (string.IsNullOrWhiteSpace(Folio))
                await GenerarFolioAsync();
            await CargarHistorialAsync();
            _datosCargados = true;
            _requiereRecarga = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar el módulo de compras");
            MostrarAviso("No se pudieron cargar los datos de compras: " + ex.Message, true);
        }
        finally
        {
            // The empty-state properties are raised even after a failure, so the view matches
            // whatever history is loaded.
            EstaCargando = false;
            OnPropertyChanged(nameof(SinHistorial));
            OnPropertyChanged(nameof(SinResultadosFiltro));
        }
    }

    /// <summary>
    /// Success notices and errors go through the base messages (and their toast).
    /// </summary>
    private void MostrarAviso(string mensaje, bool esError = false)
    {
        if (esError) MostrarError(mensaje);
        else MostrarExito(mensaje);
    }

    private async Task GenerarFolioAsync()
    {
        var resultado = await _servicioCompras.GenerarSiguienteFolioAsync();
        // A failed or blank result leaves the current folio unchanged.
        if (resultado.IsExito && !string.IsNullOrWhiteSpace(resultado.Datos))
            Folio = resultado.Datos;
    }

    private async Task CargarProveedoresCore()
    {
        var resultado = await _servicioProveedor.ListarProveedoresAsync();
        // A failed call leaves the current list and selection untouched.
        if (!resultado.IsExito || resultado.Datos == null) return;

        // The selection is kept by id, because the list is rebuilt with new objects.
        var seleccionId = ProveedorSeleccionado?.ProveedorId;
        Proveedores.Clear();
        // Only active suppliers are listed. If the previously chosen supplier is now inactive or
        // gone, the lookup returns null and the selection is cleared.
        foreach (var proveedor in resultado.Datos.Where(p => p.Activo))
            Proveedores.Add(proveedor);
        if (!string.IsNullOrEmpty(seleccionId))
            ProveedorSeleccionado = Proveedores.FirstOrDefault(p => p.ProveedorId == seleccionId);
    }

    private async Task CargarSucursalesReceptorasAsync()
    {
        var resultado = await _servicioCompras.ObtenerSucursalesAjustePrecioAsync();
        if (!resultado.IsExito || resultado.Datos == null) return;

        var seleccionId = SucursalReceptoraSeleccionada?.SucursalId;
        // The collection is replaced as a whole. The selection falls back from the previous id to
        // the branch flagged as current, then to the first branch, and is null when the list is
        // empty.
        SucursalesReceptoras = new ObservableCollection<DtoSucursalAjustePrecio>(resultado.Datos);
        SucursalReceptoraSeleccionada =
            SucursalesReceptoras.FirstOrDefault(s => s.SucursalId == seleccionId)
            ?? SucursalesReceptoras.FirstOrDefault(s => s.EsSucursalActual)
            ?? SucursalesReceptoras.FirstOrDefault();
        OnPropertyChanged(nameof(TieneMultiplesSucursalesReceptoras));
    }

    private async Task CargarImpuestosAsync()
    {
        // Taxes are sorted by percentage. A code equal to "IEPS" in any case, such as "ieps", goes
        // to the IEPS list, and every other code goes to the VAT list.
        var impuestos = await _servicioCatalogo.ListarImpuestosActivosAsync();
        ImpuestosIvaDisponibles.Clear();
        ImpuestosIepsDisponibles.Clear();
        foreach (var impuesto in impuestos.OrderBy(i => i.Porcentaje))
        {
            if (string.Equals(impuesto.Codigo, "IEPS", StringComparison.OrdinalIgnoreCase))
                ImpuestosIepsDisponibles.Add(impuesto);
            else
                ImpuestosIvaDisponibles.Add(impuesto);
        }
    }

    private async Task CargarMetodoCalculoMargenAsync()
    {
        try
        {
            // On failure only a warning is logged and the previous method stays, SobreCosto on the
            // first load.
            var valor = await _servicioCatalogo.ObtenerPreferenciaAsync("catalogo_metodo_calculo_margen");
            // Any value other than "sobre_venta" keeps the margin calculated on cost.
            MetodoCalculoMargenActivo = string.Equals(valor, "sobre_venta", StringComparison.OrdinalIgnoreCase)
                ? MetodoCalculoMargen.SobreVenta
                : MetodoCalculoMargen.SobreCosto;
        }
        catch (Exception ex)
        {
            Log.Warning("Error al consultar preferencia catalogo_metodo_calculo_margen: {Ex}", ex.Message);
        }
    }

    private void VerPestanaNuevaCompraCore()
    {
        MostrarHistorial = false;
        MostrarNuevaCompra = true;
    }

    private async Task VerPestanaHistorialCore()
    {
        MostrarNuevaCompra = false;
        MostrarHistorial = true;
        // The history is reloaded every time its tab is shown.
        await CargarHistorialAsync();
    }

    /// <summary>
    /// Waits a moment after the last keystroke; a newer keystroke cancels this run.
    /// </summary>
    private async Task EjecutarBusquedaProductoAsync(string termino, CancellationToken token)
    {
        try
        {
            // The token also reaches the search itself, so a cancellation during the search is
            // swallowed too and leaves no error.
            await Task.Delay(250, token);
            await BuscarProductosAsync(termino, token);
        }
        catch (OperationCanceledException) { }
    }

    private async Task EjecutarFiltroHistorialDebouncedAsync(CancellationToken token)
    {
        try
        {
            // Filtering runs 300 ms after the last request; a newer request cancels this one
            // without an error.
            await Task.Delay(300, token);
            AplicarFiltroHistorial();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Refreshes the stock shown on the lines already in the order for the newly chosen branch.
    /// </summary>
    private async Task ActualizarStockPartidasPorSucursalAsync(string sucursalId)
    {
        var resultado = await _servicioCatalogo.ListarProductosAsync(null, sucursalId);
        if (!resultado.IsExito || resultado.Datos == null) return;

        // When a product id appears more than once, the stock of its first entry is used. Lines
        // whose product is missing from the result keep their old stock.
        var stockPorProducto = resultado.Datos
            .GroupBy(p => p.ProductoId)
            .ToDictionary(g => g.Key, g => g.First().StockActual);
        foreach (var partida in Partidas)
        {
            if (stockPorProducto.TryGetValue(partida.ProductoId, out var stock))
                partida.StockActual = stock;
        }
    }
}
