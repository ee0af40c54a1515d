/*
 * Drives the customer directory screen. It loads every customer and a portfolio summary from
 * IServicioCliente, filters the customers in memory into ClientesFiltrados, and runs three modals:
 * one to edit a customer, one to collect a payment on account and one to view an account
 * statement. Data flows one way: CargarDatosAsync replaces _todosLosClientes, each filter pass
 * rebuilds ClientesFiltrados from that list, and each successful save, payment or deletion calls
 * CargarDatosAsync again so the grid and summary match the service. Permission properties are
 * checked before each write action, and for the editor and payment modals they are checked again
 * on confirmation. Loading is lazy: InicializarAsync runs once unless forced, and OnActivarAsync
 * reloads only after a change notification has set _requiereRecarga.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Clientes;

public partial class ModeloVistaClientes : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Required service behind every read and write on this screen; the other dependencies are
    /// optional, and each use of them checks for null first.
    /// </summary>
    private readonly IServicioCliente _servicioCliente;

    /// <summary>
    /// The search text bound to the search box; each change goes through OnBusquedaTextoChanged,
    /// which starts a debounced filter pass.
    /// </summary>
    [ObservableProperty]
    private string _busquedaTexto = string.Empty;

    /// <summary>
    /// When true, only customers whose SaldoActual is above zero are kept; a change refilters at
    /// once through OnSoloConSaldoChanged.
    /// </summary>
    [ObservableProperty]
    private bool _soloConSaldo;

    /// <summary>
    /// Column visibility flags for the grid. All eight start true, and RestablecerColumnasDefault
    /// returns them to that state.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaEstado = true;

    [ObservableProperty]
    private bool _mostrarColumnaNombre = true;

    [ObservableProperty]
    private bool _mostrarColumnaTelefono = true;

    [ObservableProperty]
    private bool _mostrarColumnaEmail = true;

    [ObservableProperty]
    private bool _mostrarColumnaRfc = true;

    [ObservableProperty]
    private bool _mostrarColumnaLimite = true;

    [ObservableProperty]
    private bool _mostrarColumnaSaldo = true;

    [ObservableProperty]
    private bool _mostrarColumnaDisponible = true;

    /// <summary>
    /// Sets all eight column flags back to true, the same values as their initializers.
    /// </summary>
    [RelayCommand]
    private void RestablecerColumnasDefault()
    {
        MostrarColumnaEstado = true;
        MostrarColumnaNombre = true;
        MostrarColumnaTelefono = true;
        MostrarColumnaEmail = true;
        MostrarColumnaRfc = true;
        MostrarColumnaLimite = true;
        MostrarColumnaSaldo = true;
        MostrarColumnaDisponible = true;
    }

    /// <summary>
    /// The row the grid has selected. The action methods fall back to it when no customer is
    /// passed, and AbrirAbono and AbrirEstadoCuentaAsync overwrite it with the customer they open.
    /// </summary>
    [ObservableProperty]
    private DtoClienteResumen? _clienteSeleccionado;

    /// <summary>
    /// Portfolio summary. It starts as an empty DTO so bindings never see null, and it is replaced
    /// only when the summary call succeeds with data.
    /// </summary>
    [ObservableProperty]
    private DtoResumenCartera _resumen = new();

    /// <summary>
    /// Cancellation source for the current debounced search. Each keystroke cancels and replaces
    /// it, so only the latest search may publish results.
    /// </summary>
    private CancellationTokenSource? _ctsBusqueda;
    private readonly IServicioNotificacionCambios? _notificador;
    private readonly IRepositorioListasPrecio? _repositorioListas;
    private readonly IAppSesion? _sesion;
    /// <summary>
    /// Set by the ClientesModificado event and cleared by OnActivarAsync after it reloads; it turns
    /// an outside change into a reload the next time the screen is activated.
    /// </summary>
    private bool _requiereRecarga;

    // Modales
    [ObservableProperty]
    private bool _mostrarModalCliente;

    /// <summary>
    /// Tells GuardarClienteAsync whether it is creating a customer or editing one, which changes
    /// how the credit permission rules apply.
    /// </summary>
    [ObservableProperty]
    private bool _esNuevoCliente = true;

    // Editor de Cliente
    [ObservableProperty]
    private string? _editorClienteId;

    [ObservableProperty]
    private string _editorNombre = string.Empty;

    [ObservableProperty]
    private string? _editorTelefono;

    [ObservableProperty]
    private string? _editorEmail;

    [ObservableProperty]
    private string? _editorRfc;

    [ObservableProperty]
    private string? _editorRazonSocial;

    [ObservableProperty]
    private string? _editorCodigoPostal;

    /// <summary>
    /// Default fiscal code. AbrirNuevoCliente restores it, and AbrirEditarCliente uses it when the
    /// customer's stored value is blank; the UsoCfdi default below works the same way.
    /// </summary>
    [ObservableProperty]
    private string _editorRegimenFiscal = "616";

    [ObservableProperty]
    private string _editorUsoCfdi = "G03";

    [ObservableProperty]
    private bool _mostrarDatosFiscales;

    /// <summary>
    /// Both lists come straight from CatalogosSatCFDI and are not copied into this view model.
    /// </summary>
    public IReadOnlyList<OpcionCatalogoSat> RegimenesFiscalesDisponibles => CatalogosSatCFDI.RegimenesFiscales;
    public IReadOnlyList<OpcionCatalogoSat> UsosCfdiDisponibles => CatalogosSatCFDI.UsosCfdi;

    [RelayCommand]
    private void AlternarDatosFiscales()
    {
        MostrarDatosFiscales = !MostrarDatosFiscales;
    }

    [ObservableProperty]
    private string? _editorDireccion;

    /// <summary>
    /// Credit limit being edited. GuardarClienteAsync compares it with the stored limit to decide
    /// which confirmation dialog to show and whether the credit permission check applies.
    /// </summary>
    [ObservableProperty]
    private decimal _editorLimiteCredito;

    /// <summary>
    /// Credit term in days; new customers start at 30.
    /// </summary>
    [ObservableProperty]
    private int _editorDiasCredito = 30;

    /// <summary>
    /// Price lists for the editor's selector. CargarListasPreciosAsync fills it, and the first
    /// entry always has an empty ListaId that stands for the counter's default pricing.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ListaPrecio> _listasPreciosDisponibles = [];

    /// <summary>
    /// The chosen list id. An empty string selects the default entry; GuardarClienteAsync turns
    /// blank into null before it saves.
    /// </summary>
    [ObservableProperty]
    private string? _editorListaPrecioId;

    [ObservableProperty]
    private string _editorError = string.Empty;

    // Modal de Abono de Caja a Cliente
    [ObservableProperty]
    private bool _mostrarModalAbono;

    [ObservableProperty]
    private string _abonoClienteNombre = string.Empty;

    [ObservableProperty]
    private decimal _abonoSaldoActual;

    /// <summary>
    /// Amount to collect. AbrirAbono sets it to the full balance, and ConfirmarAbonoAsync requires
    /// it to be above zero and no greater than AbonoSaldoActual.
    /// </summary>
    [ObservableProperty]
    private decimal _abonoMonto;

    [ObservableProperty]
    private FormaPago _abonoFormaPago = FormaPago.Efectivo;

    [ObservableProperty]
    private string? _abonoReferencia;

    [ObservableProperty]
    private string? _abonoNota;

    [ObservableProperty]
    private string _abonoError = string.Empty;

    // Modal de Estado de Cuenta / Historial
    [ObservableProperty]
    private bool _mostrarModalEstadoCuenta;

    [ObservableProperty]
    private string _cuentaClienteNombre = string.Empty;

    [ObservableProperty]
    private decimal _cuentaSaldoActual;

    [ObservableProperty]
    private decimal _cuentaLimiteCredito;

    /// <summary>
    /// The rows the grid shows. It is rebuilt as a whole with ReemplazarTodo and never edited row
    /// by row.
    /// </summary>
    public ColeccionObservableLotes<DtoClienteResumen> ClientesFiltrados { get; } = new();
    /// <summary>
    /// Unfiltered copy of the last successful load. Filters read it, and GuardarClienteAsync looks
    /// up the stored values of the customer being edited here.
    /// </summary>
    private List<DtoClienteResumen> _todosLosClientes = new();

    /// <summary>
    /// Statement lines for the open account modal. It is cleared and refilled each time the modal
    /// opens.
    /// </summary>
    public ObservableCollection<DtoItemEstadoCuenta> EstadoCuentaItems { get; } = new();

    public ModeloVistaClientes(
        IServicioCliente servicioCliente,
        IServicioNotificacionCambios? notificador = null,
        IRepositorioListasPrecio? repositorioListas = null,
        IAppSesion? sesion = null)
    {
        _servicioCliente = servicioCliente;
        _notificador = notificador;
        _repositorioListas = repositorioListas;
        _sesion = sesion;

        // Without a notifier, the screen reloads only on its first activation, on an explicit
        // command, or after its own writes.
        if (_notificador != null)
        {
            // Only marks the data as stale. The reload waits for the next OnActivarAsync.
            _notificador.ClientesModificado += () => _requiereRecarga = true;
        }
    }

    /// <summary>
    /// True once InicializarAsync has finished one load. It is set only after CargarDatosAsync
    /// returns, and CargarDatosAsync catches its own exceptions.
    /// </summary>
    private bool _datosCargados;

    [RelayCommand]
    public async Task InicializarAsync(bool forzarRecarga = false)
    {
        // A first call, or a call with forzarRecarga set, loads the data; any other call returns
        // without touching the service.
        if (_datosCargados && !forzarRecarga)
        {
            return;
        }

        await CargarDatosAsync();
        _datosCargados = true;
    }

    /// <summary>
    /// Each of these three is true when there is no session or the session is not authenticated;
    /// otherwise it depends on the named permission. OnActivarAsync raises change notifications for
    /// all three because the session can change while this view model stays alive.
    /// </summary>
    public bool PuedeAdministrarClientes => _sesion is null || !_sesion.EstaAutenticado || _sesion.TienePermiso("clientes.administrar");
    public bool PuedeOtorgarCredito => _sesion is null || !_sesion.EstaAutenticado || _sesion.TienePermiso("clientes.otorgar_credito");
    public bool PuedeCobrarAbono => _sesion is null || !_sesion.EstaAutenticado || _sesion.TienePermiso("clientes.cobrar_abono");

    public async Task OnActivarAsync()
    {
        OnPropertyChanged(nameof(PuedeAdministrarClientes));
        OnPropertyChanged(nameof(PuedeOtorgarCredito));
        OnPropertyChanged(nameof(PuedeCobrarAbono));

        // Example: on first activation _datosCargados is false and _requiereRecarga is false, so
        // InicializarAsync loads normally. After a ClientesModificado event both conditions lead
        // to a forced reload, and the flag is then cleared.
        if (!_datosCargados || _requiereRecarga)
        {
            await InicializarAsync(forzarRecarga: _requiereRecarga);
            _requiereRecarga = false;
        }
    }

    /// <summary>
    /// Reloads the customer list and the portfolio summary together. It sets EstaCargando for the
    /// duration and reports exceptions in MensajeEstado instead of throwing them.
    /// </summary>
    [RelayCommand]
    public async Task CargarDatosAsync()
    {
        EstaCargando = true;
        MensajeEstado = "Cargando directorio de clientes...";

        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var tareaClientes = _servicioCliente.ListarClientesAsync(null, false);
            var tareaResumen = _servicioCliente.ObtenerResumenCarteraAsync();

            // If either task faults, WhenAll throws here and the catch below takes over, so
            // neither the list nor the summary is updated.
            await Task.WhenAll(tareaClientes, tareaResumen);

            // Awaiting a task that has already completed only unwraps its result; no second
            // request is made.
            var resultadoClientes = await tareaClientes;
            if (resultadoClientes.IsExito)
            {
                // A failed result keeps the previous list. A successful result with null data
                // gives an empty list, and filtering then empties the grid.
                _todosLosClientes = resultadoClientes.Datos?.ToList() ?? [];
                AplicarFiltros();
            }

            var resultadoResumen = await tareaResumen;
            if (resultadoResumen.IsExito && resultadoResumen.Datos is not null)
            {
                Resumen = resultadoResumen.Datos;
            }

            // The status message is cleared even when one of the results failed; only an exception
            // leaves text behind.
            MensajeEstado = string.Empty;
        }
        catch (Exception ex)
        {
            MensajeEstado = "Error: " + ex.Message;
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Debounced search run by OnBusquedaTextoChanged. It waits 120 ms, filters on a worker thread,
    /// and publishes the rows only if the token was not cancelled in the meantime.
    /// </summary>
    private async Task EjecutarFiltroDebouncedAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Clearing the search skips the delay, so the full list comes back at once. Only
            // non-empty text is debounced.
            if (!string.IsNullOrWhiteSpace(BusquedaTexto))
            {
                await Task.Delay(120, cancellationToken);
            }

            // Covers a cancellation that arrives just as the delay ends.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The filter runs off the UI thread. It reads BusquedaTexto and SoloConSaldo when it
            // runs, so a checkbox change made during the delay is included.
            var filtrados = await Task.Run(() =>
            {
                return FiltrarClientesMemoria(_todosLosClientes, BusquedaTexto, SoloConSaldo);
            }, cancellationToken);

            // A newer keystroke may have cancelled this pass while it was filtering. Returning
            // here keeps results based on older text from replacing newer ones.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The await above resumes on the captured context, and the collection is replaced
            // there.
            ClientesFiltrados.ReemplazarTodo(filtrados);
        }
        catch (OperationCanceledException)
        {
            // Silencioso: operación descartada
        }
    }

    /// <summary>
    /// Synchronous filter pass used after a load and after the balance checkbox changes. It does
    /// not cancel a pending debounced pass, but that pass reads the current filter values when it
    /// runs.
    /// </summary>
    private void AplicarFiltros()
    {
        var filtrados = FiltrarClientesMemoria(_todosLosClientes, BusquedaTexto, SoloConSaldo);
        ClientesFiltrados.ReemplazarTodo(filtrados);
    }

    /// <summary>
    /// Pure filter with no shared state. The balance filter and the text filter are applied one
    /// after the other and combined with AND, and the result is materialized so the lazy Where
    /// chain is not re-evaluated.
    /// </summary>
    private static List<DtoClienteResumen> FiltrarClientesMemoria(
        IEnumerable<DtoClienteResumen> origen,
        string busqueda,
        bool soloConSaldo)
    {
        IEnumerable<DtoClienteResumen> resultado = origen;

        if (soloConSaldo)
        {
            // Only strictly positive balances pass; zero balances and negative balances are both
            // excluded.
            resultado = resultado.Where(c => c.SaldoActual > 0m);
        }

        if (!string.IsNullOrWhiteSpace(busqueda))
        {
            // The query goes through the same normalizer and lowercasing as the name and RFC
            // fields, so both sides are compared in the same form.
            var textoBusqueda = NormalizadorTextoGalneRen.NormalizarParaBusqueda(busqueda.Trim()).ToLowerInvariant();
            // Example: "  ana 55 " is trimmed and split into ["ana", "55"]. Repeated spaces give
            // no empty tokens.
            var tokens = textoBusqueda.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length > 0)
            {
                // Each token must be found in at least one of the fields, so "ana 55" matches a
                // customer named Ana whose phone contains 55, but not a customer who matches only
                // one of the tokens.
                resultado = resultado.Where(c =>
                {
                    var nombreNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(c.Nombre ?? string.Empty).ToLowerInvariant();
                    // The phone is compared as stored, without normalization, so phone tokens
                    // match digits exactly as they were saved.
                    var tel = c.Telefono ?? string.Empty;
                    var rfcNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(c.Rfc ?? string.Empty).ToLowerInvariant();

                    return tokens.All(tok =>
                        nombreNorm.Contains(tok, StringComparison.Ordinal) ||
                        tel.Contains(tok, StringComparison.Ordinal) ||
                        rfcNorm.Contains(tok, StringComparison.Ordinal));
                });
            }
        }

        return resultado.ToList();
    }

    // --- Gestión del Modal de Cliente ---

    [RelayCommand]
    public void AbrirNuevoCliente()
    {
        // Clears the editor to the new-customer defaults, starts loading the price lists without
        // awaiting them, and opens the modal. The lists may arrive after the modal is already
        // visible.
        if (!PuedeAdministrarClientes)
        {
            MostrarError("[AVISO] No cuentas con permiso para registrar nuevos clientes.");
            return;
        }

        EsNuevoCliente = true;
        EditorClienteId = null;
        EditorNombre = string.Empty;
        EditorTelefono = string.Empty;
        EditorEmail = string.Empty;
        EditorRfc = string.Empty;
        EditorRazonSocial = string.Empty;
        EditorCodigoPostal = string.Empty;
        EditorRegimenFiscal = "616";
        EditorUsoCfdi = "G03";
        EditorListaPrecioId = string.Empty;
        MostrarDatosFiscales = false;
        EditorDireccion = string.Empty;
        EditorLimiteCredito = 0m;
        EditorDiasCredito = 30;
        EditorError = string.Empty;

        _ = CargarListasPreciosAsync();
        MostrarModalCliente = true;
    }

    /// <summary>
    /// Copies the stored values of the given customer, or of the selected row, into the editor.
    /// Blank fiscal codes fall back to the defaults, and the price list load is told which list to
    /// select.
    /// </summary>
    [RelayCommand]
    public void AbrirEditarCliente(DtoClienteResumen? cliente)
    {
        if (!PuedeAdministrarClientes)
        {
            MostrarError("[AVISO] No cuentas con permiso para editar clientes.");
            return;
        }

        // Does nothing when no customer was passed and no row is selected.
        var c = cliente ?? ClienteSeleccionado;
        if (c == null) return;

        EsNuevoCliente = false;
        EditorClienteId = c.ClienteId;
        EditorNombre = c.Nombre;
        EditorTelefono = c.Telefono;
        EditorEmail = c.Email;
        EditorRfc = c.Rfc;
        EditorRazonSocial = c.RazonSocial;
        EditorCodigoPostal = c.CodigoPostal;
        EditorRegimenFiscal = string.IsNullOrWhiteSpace(c.RegimenFiscal) ? "616" : c.RegimenFiscal;
        EditorUsoCfdi = string.IsNullOrWhiteSpace(c.UsoCfdi) ? "G03" : c.UsoCfdi;
        EditorListaPrecioId = c.ListaPrecioId ?? string.Empty;
        MostrarDatosFiscales = false;
        EditorDireccion = c.Direccion;
        EditorLimiteCredito = c.LimiteCredito;
        EditorDiasCredito = c.DiasCredito;
        EditorError = string.Empty;

        _ = CargarListasPreciosAsync(c.ListaPrecioId);
        MostrarModalCliente = true;
    }

    /// <summary>
    /// Rebuilds the price list selector. It does nothing without a repository or a session, and a
    /// failure is only logged, so the selector keeps whatever it held before.
    /// </summary>
    private async Task CargarListasPreciosAsync(string? listaSeleccionadaId = null)
    {
        if (_repositorioListas is null || _sesion is null)
        {
            return;
        }

        try
        {
            var listas = await _repositorioListas.ListarPorNegocioAsync(_sesion.NegocioId, true);
            ListasPreciosDisponibles.Clear();
            // This synthetic entry with an empty id lets an empty EditorListaPrecioId map to the
            // default pricing.
            ListasPreciosDisponibles.Add(new ListaPrecio { ListaId = string.Empty, Nombre = "Precio normal del mostrador (predeterminado)" });

            foreach (var lista in listas)
            {
                ListasPreciosDisponibles.Add(lista);
            }

            // Applied after the collection has been cleared and refilled, so the editor ends on
            // the requested list or on the default entry.
            EditorListaPrecioId = !string.IsNullOrWhiteSpace(listaSeleccionadaId) ? listaSeleccionadaId : string.Empty;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[CLIENTES] Error al cargar listas de precios.");
        }
    }

    /// <summary>
    /// Validates the editor, asks for confirmation of every pricing or credit change that has
    /// consequences, then saves through the service. On success it closes the modal, reloads, and
    /// notifies other screens. Errors stay in EditorError so the modal stays open.
    /// </summary>
    [RelayCommand]
    public async Task GuardarClienteAsync()
    {
        if (!PuedeAdministrarClientes)
        {
            EditorError = "No cuentas con permiso para administrar clientes.";
            return;
        }

        if (string.IsNullOrWhiteSpace(EditorNombre))
        {
            EditorError = "El nombre del cliente es obligatorio.";
            return;
        }

        // The stored values come from the last load, not from the service. For a new customer
        // EditorClienteId is null, and this usually finds nothing.
        var clienteExistente = _todosLosClientes.FirstOrDefault(c => c.ClienteId == EditorClienteId);

        // Without the credit permission, a new customer must get a limit of zero, and an existing
        // customer's limit and days must stay exactly as stored. Other fields can still be edited.
        if (!PuedeOtorgarCredito)
        {
            if (EsNuevoCliente && EditorLimiteCredito > 0)
            {
                EditorError = "No cuentas con permiso para otorgar líneas de crédito.";
                return;
            }

            if (!EsNuevoCliente && clienteExistente != null)
            {
                var cambioCredito = EditorLimiteCredito != clienteExistente.LimiteCredito;
                var cambioDias = EditorDiasCredito != clienteExistente.DiasCredito;

                if (cambioCredito || cambioDias)
                {
                    EditorError = "No cuentas con permiso para modificar límites o plazos de crédito.";
                    return;
                }
            }
        }

        EstaCargando = true;
        try
        {
            // A blank selection is stored as null, so "no list" compares equal whether the source
            // holds null or an empty string.
            var listaNuevaId = string.IsNullOrWhiteSpace(EditorListaPrecioId) ? null : EditorListaPrecioId.Trim();
            var listaAnteriorId = clienteExistente?.ListaPrecioId;

            // The ids are compared case-insensitively, and the dialogs appear only when the list
            // actually changes. Assigning a list to a new customer counts as a change from null.
            if (!string.Equals(listaAnteriorId, listaNuevaId, StringComparison.OrdinalIgnoreCase))
            {
                // Fallback label, replaced by the business's default list name when the repository
                // returns one.
                var nombrePredeterminada = "Predeterminada";
                if (_repositorioListas != null && _sesion != null)
                {
                    var defecto = await _repositorioListas.ObtenerPredeterminadaAsync(_sesion.NegocioId);
                    if (!string.IsNullOrWhiteSpace(defecto?.Nombre))
                    {
                        nombrePredeterminada = defecto.Nombre;
                    }
                }

                if (!string.IsNullOrWhiteSpace(listaNuevaId))
                {
                    var nombreLista = ListasPreciosDisponibles.FirstOrDefault(l => l.ListaId == listaNuevaId)?.Nombre ?? listaNuevaId;
                    var mensaje = new System.Text.StringBuilder();
                    mensaje.AppendLine($"¿Deseas asignar la tarifa '{nombreLista}' al cliente '{EditorNombre.Trim()}'?");
                    mensaje.AppendLine();
                    mensaje.AppendLine("Al aplicar este cambio:");
                    mensaje.AppendLine($"• Cada vez que selecciones a este cliente en la pantalla de cobro, se aplicarán automáticamente los precios especiales de '{nombreLista}'.");
                    mensaje.AppendLine($"• Los productos que no tengan precio asignado en esta lista se cobrarán con la tarifa predeterminada '{nombrePredeterminada}' del negocio.");
                    mensaje.AppendLine("• Las compras y cuentas pendientes registradas anteriormente no se alterarán.");

                    // Declining any confirmation ends the save with nothing written. EstaCargando
                    // is reset here and again by the finally block.
                    if (!Confirmar("Asignar Tarifa al Cliente", mensaje.ToString(), false, "Asignar Tarifa", "Cancelar"))
                    {
                        EstaCargando = false;
                        return;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(listaAnteriorId))
                {
                    var mensaje = new System.Text.StringBuilder();
                    mensaje.AppendLine($"¿Deseas retirar la tarifa especial del cliente '{EditorNombre.Trim()}'?");
                    mensaje.AppendLine();
                    mensaje.AppendLine("Al aplicar este cambio:");
                    mensaje.AppendLine($"• El cliente volverá a comprar con la tarifa predeterminada '{nombrePredeterminada}' del negocio.");
                    mensaje.AppendLine("• Las compras y cuentas pendientes registradas anteriormente no se alterarán.");

                    if (!Confirmar("Retirar Tarifa Especial", mensaje.ToString(), false, "Retirar Tarifa", "Cancelar"))
                    {
                        EstaCargando = false;
                        return;
                    }
                }
            }

            // The credit dialogs below apply only to existing customers. At most one of the three
            // limit dialogs is shown, and the term dialog is separate.
            if (clienteExistente != null)
            {
                decimal microSaldo = clienteExistente.SaldoActual;

                // Case where the new limit is below the debt. Example: limit 5000, balance 3000,
                // new limit 2000 gives a sobregiro of 1000. Dropping the limit to zero while a
                // balance is owed also falls into this branch.
                if (EditorLimiteCredito < clienteExistente.LimiteCredito && EditorLimiteCredito < microSaldo)
                {
                    var sobregiro = microSaldo - EditorLimiteCredito;
                    var msg = new System.Text.StringBuilder();
                    msg.AppendLine($"¿Confirmas la reducción del límite de crédito a {EditorLimiteCredito:C2}?");
                    msg.AppendLine();
                    msg.AppendLine($"• Límite actual: {clienteExistente.LimiteCredito:C2}");
                    msg.AppendLine($"• Saldo deudor acumulado: {microSaldo:C2}");
                    msg.AppendLine($"• Nuevo límite propuesto: {EditorLimiteCredito:C2}");
                    msg.AppendLine($"• Sobregiro inmediato resultante: {sobregiro:C2}");
                    msg.AppendLine();
                    msg.AppendLine("[AVISO CRITICO: SOBREGIRO INMEDIATO]");
                    msg.AppendLine($"El nuevo límite es inferior a la deuda acumulada del cliente ({microSaldo:C2}). El cliente quedará sobregirado por {sobregiro:C2} y el punto de venta bloqueará nuevas ventas a crédito hasta que liquide la diferencia.");

                    if (!Confirmar("Confirmar Reducción de Crédito", msg.ToString(), true, "Sí, Reducir Límite", "Cancelar"))
                    {
                        EstaCargando = false;
                        return;
                    }
                }
                else if (clienteExistente.LimiteCredito > 0m && EditorLimiteCredito == 0m)
                {
                    var msg = new System.Text.StringBuilder();
                    msg.AppendLine($"¿Deseas retirar la línea de crédito autorizada ({clienteExistente.LimiteCredito:C2}) a '{EditorNombre.Trim()}'?");
                    msg.AppendLine();
                    if (microSaldo > 0m)
                    {
                        msg.AppendLine($"• Saldo deudor pendiente: {microSaldo:C2}");
                        msg.AppendLine();
                        msg.AppendLine("[AVISO: CUENTA CON SALDO PENDIENTE]");
                        msg.AppendLine($"A partir de este momento, el cliente no podrá adquirir productos a crédito en el mostrador. La deuda actual de {microSaldo:C2} deberá liquidarse mediante abonos.");
                    }
                    else
                    {
                        msg.AppendLine("El cliente pasará a modalidad exclusiva de pago de contado.");
                    }

                    if (!Confirmar("Retirar Línea de Crédito", msg.ToString(), true, "Sí, Retirar Crédito", "Cancelar"))
                    {
                        EstaCargando = false;
                        return;
                    }
                }
                else if (EditorLimiteCredito < clienteExistente.LimiteCredito)
                {
                    var remanente = EditorLimiteCredito - microSaldo;
                    var msg = new System.Text.StringBuilder();
                    msg.AppendLine($"¿Deseas reducir la línea de crédito de {clienteExistente.LimiteCredito:C2} a {EditorLimiteCredito:C2} para '{EditorNombre.Trim()}'?");
                    msg.AppendLine();
                    msg.AppendLine($"• Saldo deudor actual: {microSaldo:C2}");
                    msg.AppendLine($"• Crédito disponible restante para nuevas compras: {remanente:C2}");

                    if (!Confirmar("Reducir Límite de Crédito", msg.ToString(), false, "Sí, Reducir", "Cancelar"))
                    {
                        EstaCargando = false;
                        return;
                    }
                }

                // A shorter term is confirmed only while some credit remains. When the limit
                // becomes zero the term no longer matters, so no dialog is shown.
                if (EditorDiasCredito < clienteExistente.DiasCredito && EditorLimiteCredito > 0m)
                {
                    var msg = new System.Text.StringBuilder();
                    msg.AppendLine($"¿Deseas reducir el plazo de crédito de {clienteExistente.DiasCredito} a {EditorDiasCredito} días para '{EditorNombre.Trim()}'?");
                    msg.AppendLine();
                    msg.AppendLine("• Las próximas ventas a crédito otorgadas vencerán en un plazo más corto.");
                    msg.AppendLine("• Las notas y compras pendientes conservarán la fecha de vencimiento original con la que fueron emitidas.");

                    if (!Confirmar("Reducir Plazo de Crédito", msg.ToString(), false, "Sí, Cambiar Plazo", "Cancelar"))
                    {
                        EstaCargando = false;
                        return;
                    }
                }
            }

            // The raw editor values are sent, except the price list, which uses the normalized
            // listaNuevaId.
            var dto = new DtoGuardarCliente
            {
                ClienteId = EditorClienteId,
                Nombre = EditorNombre,
                Telefono = EditorTelefono,
                Email = EditorEmail,
                Rfc = EditorRfc,
                RazonSocial = EditorRazonSocial,
                CodigoPostal = EditorCodigoPostal,
                RegimenFiscal = EditorRegimenFiscal,
                UsoCfdi = EditorUsoCfdi,
                Direccion = EditorDireccion,
                LimiteCredito = EditorLimiteCredito,
                DiasCredito = EditorDiasCredito,
                ListaPrecioId = listaNuevaId
            };

            var resultado = await _servicioCliente.GuardarClienteAsync(dto);
            if (resultado.IsExito)
            {
                MostrarModalCliente = false;
                // The modal closes before the reload, and other screens are notified only after
                // this one holds the refreshed data.
                await CargarDatosAsync();
                _notificador?.NotificarClientesModificado();
                MostrarExito($"Cliente '{EditorNombre.Trim()}' guardado exitosamente.");
            }
            else
            {
                // A service-side failure keeps the modal open and shows the service's message.
                EditorError = resultado.Mensaje;
            }
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
        finally
        {
            EstaCargando = false;
        }
    }

    // --- Gestión del Cobro de Abonos ---

    [RelayCommand]
    public void AbrirAbono(DtoClienteResumen? cliente)
    {
        // Opens the payment modal for the given customer or the selected row, makes that customer
        // the selection, and proposes paying off the whole balance in cash.
        if (!PuedeCobrarAbono)
        {
            MostrarError("[AVISO] No cuentas con permiso para cobrar abonos de clientes.");
            return;
        }

        var c = cliente ?? ClienteSeleccionado;
        if (c == null) return;

        // ConfirmarAbonoAsync reads the customer from ClienteSeleccionado, so it must point at the
        // customer shown in the modal.
        ClienteSeleccionado = c;
        AbonoClienteNombre = c.Nombre;
        AbonoSaldoActual = c.SaldoActual;
        AbonoMonto = c.SaldoActual; // Sugerir liquidar todo por defecto
        AbonoFormaPago = FormaPago.Efectivo;
        AbonoReferencia = string.Empty;
        AbonoNota = string.Empty;
        AbonoError = string.Empty;
        MostrarModalAbono = true;
    }

    /// <summary>
    /// Checks the amount against the balance captured when the modal opened, shows a summary for
    /// confirmation, registers the payment, then closes the modal and reloads.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmarAbonoAsync()
    {
        if (!PuedeCobrarAbono)
        {
            AbonoError = "No cuentas con permiso para cobrar abonos de clientes.";
            return;
        }

        if (ClienteSeleccionado == null)
        {
            return;
        }

        if (AbonoMonto <= 0)
        {
            AbonoError = "El monto del abono debe ser mayor a cero.";
            return;
        }

        // The check uses AbonoSaldoActual, the balance copied by AbrirAbono, and not a fresh value
        // from the service.
        if (AbonoMonto > AbonoSaldoActual)
        {
            AbonoError = $"El monto del abono no puede exceder el saldo pendiente ({AbonoSaldoActual:C2}).";
            return;
        }

        // Example: a balance of 1500 with a payment of 500 leaves 1000; paying 1500 leaves 0 and
        // shows the settled wording below.
        decimal saldoRestante = AbonoSaldoActual - AbonoMonto;

        // Enum values without a label here fall back to their enum name.
        string formaPagoTexto = AbonoFormaPago switch
        {
            FormaPago.Efectivo => "Efectivo",
            FormaPago.Tarjeta => "Tarjeta Bancaria",
            FormaPago.Transferencia => "Transferencia SPEI",
            _ => AbonoFormaPago.ToString()
        };

        var mensaje = new System.Text.StringBuilder();
        mensaje.AppendLine("¿Confirmas el registro del siguiente abono a cuenta?\n");
        mensaje.AppendLine($"• Cliente: {ClienteSeleccionado.Nombre}");
        mensaje.AppendLine($"• Saldo previo: {AbonoSaldoActual:C2}");
        mensaje.AppendLine($"• Monto a abonar: {AbonoMonto:C2}");
        mensaje.AppendLine($"• Saldo resultante: {saldoRestante:C2}");
        mensaje.AppendLine($"• Forma de pago: {formaPagoTexto}");
        if (!string.IsNullOrWhiteSpace(AbonoReferencia))
        {
            mensaje.AppendLine($"• Referencia / Folio: {AbonoReferencia.Trim()}");
        }

        if (saldoRestante == 0)
        {
            mensaje.AppendLine("\n[CUENTA SALDADA: Este abono liquida la totalidad del adeudo. La cuenta del cliente quedará completamente en ceros ($0.00).]");
        }
        else
        {
            mensaje.AppendLine($"\n[SALDO RESTANTE: El cliente mantendrá un saldo pendiente por cobrar de {saldoRestante:C2}.]");
        }

        if (AbonoFormaPago == FormaPago.Efectivo)
        {
            mensaje.AppendLine("\n• Ingreso a caja: El dinero en efectivo ingresará automáticamente al turno de caja activo en esta terminal.");
        }

        // Declining with "Revisar" returns with the modal still open and the entered values kept.
        bool confirmado = Confirmar("Confirmar Cobro de Abono", mensaje.ToString().TrimEnd(), false, "Sí, Cobrar Abono", "Revisar");
        if (!confirmado)
        {
            return;
        }

        EstaCargando = true;
        try
        {
            var dto = new DtoRegistrarAbono
            {
                ClienteId = ClienteSeleccionado.ClienteId,
                Monto = AbonoMonto,
                FormaPago = AbonoFormaPago,
                Referencia = AbonoReferencia,
                Nota = AbonoNota
            };

            var resultado = await _servicioCliente.RegistrarAbonoAsync(dto);
            if (resultado.IsExito)
            {
                MostrarModalAbono = false;
                await CargarDatosAsync();
                // The balance in this message is the one computed before saving, not the one
                // returned by the reload.
                MostrarExito($"Abono de {dto.Monto:C2} registrado con éxito. Saldo pendiente: {saldoRestante:C2}");
            }
            else
            {
                AbonoError = resultado.Mensaje;
            }
        }
        catch (Exception ex)
        {
            AbonoError = ex.Message;
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Removes a customer only when the balance is not positive and the user confirms. The grid is
    /// reloaded after the deletion succeeds.
    /// </summary>
    [RelayCommand]
    public async Task EliminarClienteAsync(DtoClienteResumen? cliente)
    {
        if (!PuedeAdministrarClientes)
        {
            MostrarError("[AVISO] No cuentas con permiso para dar de baja clientes.");
            return;
        }

        var c = cliente ?? ClienteSeleccionado;
        if (c == null)
        {
            return;
        }

        // A customer who still owes money cannot be deleted. The dialog only informs the user, and
        // its result is ignored.
        if (c.SaldoActual > 0m)
        {
            Confirmar(
                "No se puede eliminar",
                $"El cliente '{c.Nombre}' tiene un saldo deudor pendiente de {c.SaldoActual:C2}.\n\nPara poder dar de baja este registro, primero se debe liquidar la cuenta por cobrar en su totalidad mediante abonos.",
                false,
                "Entendido",
                "Cerrar");
            return;
        }

        var mensaje = new System.Text.StringBuilder();
        mensaje.AppendLine($"¿Confirmas que deseas dar de baja al cliente '{c.Nombre}'?");
        mensaje.AppendLine();
        mensaje.AppendLine("• El cliente ya no aparecerá disponible para ventas en mostrador ni en el directorio activo.");
        mensaje.AppendLine("• El historial de ventas y compras anteriores se mantendrá intacto para consultas y reportes.");

        bool confirmado = Confirmar("Eliminar Cliente", mensaje.ToString(), true, "Sí, Eliminar", "Cancelar");
        if (!confirmado)
        {
            return;
        }

        EstaCargando = true;
        try
        {
            var resultado = await _servicioCliente.EliminarClienteAsync(c.ClienteId);
            if (resultado.IsExito)
            {
                MostrarExito($"Cliente '{c.Nombre}' eliminado correctamente.");
                await CargarDatosAsync();
            }
            else
            {
                MostrarError(resultado.Mensaje);
            }
        }
        catch (Exception ex)
        {
            MostrarError($"Error al eliminar cliente: {ex.Message}");
        }
        finally
        {
            EstaCargando = false;
        }
    }

    // --- Gestión del Estado de Cuenta / Historial ---

    [RelayCommand]
    public async Task AbrirEstadoCuentaAsync(DtoClienteResumen? cliente)
    {
        // Opens the statement modal right away with the values from the grid row, then fills the
        // lines from the service. When no data comes back the list stays empty, and there is no
        // catch here, so exceptions reach the caller.
        var c = cliente ?? ClienteSeleccionado;
        if (c == null) return;

        ClienteSeleccionado = c;
        CuentaClienteNombre = c.Nombre;
        CuentaSaldoActual = c.SaldoActual;
        CuentaLimiteCredito = c.LimiteCredito;
        // Cleared before the modal shows, so lines from a previously viewed customer never appear.
        EstadoCuentaItems.Clear();
        
        MostrarModalEstadoCuenta = true;
        EstaCargando = true;
        try
        {
            var resultado = await _servicioCliente.ObtenerEstadoCuentaAsync(c.ClienteId);
            if (resultado.IsExito && resultado.Datos != null)
            {
                foreach (var item in resultado.Datos)
                {
                    EstadoCuentaItems.Add(item);
                }
            }
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Hides all three modals and clears both error texts. The editor and payment fields are left
    /// as they are and are reset the next time a modal opens.
    /// </summary>
    [RelayCommand]
    public void CerrarModales()
    {
        MostrarModalCliente = false;
        MostrarModalAbono = false;
        MostrarModalEstadoCuenta = false;
        EditorError = string.Empty;
        AbonoError = string.Empty;
    }

    /// <summary>
    /// Called by the generated BusquedaTexto setter. It cancels the previous search, replaces the
    /// token source and starts a new debounced pass without awaiting it.
    /// </summary>
    partial void OnBusquedaTextoChanged(string value)
    {
        _ctsBusqueda?.Cancel();
        _ctsBusqueda?.Dispose();
        _ctsBusqueda = new CancellationTokenSource();
        var token = _ctsBusqueda.Token;

        _ = EjecutarFiltroDebouncedAsync(token);
    }

    /// <summary>
    /// A checkbox toggle filters at once with no debounce.
    /// </summary>
    partial void OnSoloConSaldoChanged(bool value)
    {
        AplicarFiltros();
    }
}
