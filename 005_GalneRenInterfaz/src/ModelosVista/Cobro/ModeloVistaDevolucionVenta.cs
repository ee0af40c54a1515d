/*
 * Runs the screen for returning items from a past sale. A ticket is looked up by folio or id
 * through the return service, and each of its lines is wrapped in an observable item that calls
 * back RecalcularTotales when its quantity changes. ProcesarDevolucionAsync then validates the
 * selection, reason and supervisor PIN, asks for confirmation and sends one request to the
 * service. On success it notifies stock and cash-shift listeners, prints a receipt and raises
 * DevolucionCompletada. A ticket must be loaded before processing, and Partidas must still hold
 * that ticket's lines while the receipt is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Interfaz.Controles;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

/// <summary>
/// Logica de presentacion para el proceso de devoluciones de ventas / reembolso de mercancia.
/// </summary>
public partial class ModeloVistaDevolucionVenta : ObservableObject
{
    private readonly IServicioDevolucionVenta _servicioDevolucion;
    private readonly IServicioImpresion _servicioImpresion;
    private readonly IAppSesion _appSesion;
    private readonly IRepositorioNegocio _repositorioNegocio;
    /// <summary>
    /// Optional; when it is null, no stock or cash-shift change notifications are sent after a
    /// return.
    /// </summary>
    private readonly IServicioNotificacionCambios? _notificacionCambios;

    [ObservableProperty] private string _folioBusqueda = string.Empty;
    [ObservableProperty] private bool _estaBuscando;
    [ObservableProperty] private bool _estaProcesando;
    [ObservableProperty] private bool _tieneTicketCargado;
    [ObservableProperty] private DtoConsultaTicketDevolucion? _ticketConsultado;

    /// <summary>
    /// The collection is cleared and refilled in place rather than replaced, so its own
    /// property-change notification does not fire on reload.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ItemPartidaDevolucionObservable> _partidas = [];
    [ObservableProperty] private bool _mostrarColumnaDevueltas;
    [ObservableProperty] private bool _mostrarColumnaCodigo = true;
    [ObservableProperty] private bool _mostrarColumnaPrecio = true;

    /// <summary>
    /// Computed from Partidas and not observable by itself, so code that refills Partidas raises
    /// OnPropertyChanged for it by hand.
    /// </summary>
    public int TotalPartidas => Partidas.Count;

    [ObservableProperty] private string _mensajeAlerta = string.Empty;
    [ObservableProperty] private bool _esAlertaError;

    /// <summary>
    /// Written by RecalcularTotales and reset by Limpiar; ProcesarDevolucionAsync uses
    /// TotalArticulosDevolver as its first check that something is selected.
    /// </summary>
    [ObservableProperty] private decimal _totalArticulosDevolver;
    [ObservableProperty] private decimal _totalReembolso;
    [ObservableProperty] private string _totalReembolsoFormato = "$0.00";
    [ObservableProperty] private bool _tienePartidasParaDevolver;

    /// <summary>
    /// The default is the first option; ProcesarDevolucionAsync appends DetalleMotivo to it when a
    /// detail is given.
    /// </summary>
    [ObservableProperty] private string _motivoSeleccionado = "Producto defectuoso o en mal estado";
    [ObservableProperty] private ObservableCollection<string> _opcionesMotivos =
    [
        "Producto defectuoso o en mal estado",
        "Producto caducado o fecha vencida",
        "Error en compra del cliente",
        "Inconformidad con el producto",
        "Error de cajero / cobro duplicado",
        "Otro motivo especificado"
    ];
    [ObservableProperty] private string _detalleMotivo = string.Empty;

    [ObservableProperty] private string _metodoReembolsoSeleccionado = "Efectivo (Caja actual)";
    [ObservableProperty] private ObservableCollection<string> _opcionesMetodosReembolso =
    [
        "Efectivo (Caja actual)",
        "Vale de Tienda / Credito de Compra",
        "Misma forma de pago original"
    ];

    /// <summary>
    /// Set once from the session in the constructor; the PIN text is trimmed and sent to the
    /// service with the request.
    /// </summary>
    [ObservableProperty] private bool _requierePinSupervisor;
    [ObservableProperty] private string _pinSupervisor = string.Empty;

    [ObservableProperty] private bool _devolucionExitosa;
    [ObservableProperty] private string _folioDevolucionGenerado = string.Empty;
    [ObservableProperty] private string _totalReembolsadoExito = "$0.00";

    /// <summary>
    /// Raised only after a successful return, once the receipt printing attempt has finished.
    /// </summary>
    public event Action? DevolucionCompletada;

    public ModeloVistaDevolucionVenta(
        IServicioDevolucionVenta servicioDevolucion,
        IServicioImpresion servicioImpresion,
        IAppSesion appSesion,
        IRepositorioNegocio repositorioNegocio,
        IServicioNotificacionCambios? notificacionCambios = null)
    {
        _servicioDevolucion = servicioDevolucion;
        _servicioImpresion = servicioImpresion;
        _appSesion = appSesion;
        _repositorioNegocio = repositorioNegocio;
        _notificacionCambios = notificacionCambios;

        // Evaluated only here, so a session that changes after construction does not update
        // RequierePinSupervisor.
        EvaluarPermisoSupervisor();
    }

    /// <summary>
    /// Returns early with the PIN required when nobody is authenticated. Otherwise the PIN is
    /// required only when the user has neither the Admin role nor the "ventas.devolucion"
    /// permission. For example, a cashier holding that permission needs no PIN, while a cashier
    /// without it does.
    /// </summary>
    private void EvaluarPermisoSupervisor()
    {
        if (!_appSesion.EstaAutenticado)
        {
            RequierePinSupervisor = true;
            return;
        }

        bool tieneRolSuficiente = _appSesion.TieneRol(RolUsuario.Admin)
            || _appSesion.TienePermiso("ventas.devolucion");

        RequierePinSupervisor = !tieneRolSuficiente;
    }

    [RelayCommand]
    public async Task ConsultarTicketAsync()
    {
        // Handles a null search text as empty, so a blank or whitespace-only folio stops here with
        // a warning instead of calling the service.
        string folioLimpio = FolioBusqueda?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(folioLimpio))
        {
            MostrarAlerta("[AVISO] Ingrese o escanee el folio del ticket a consultar.", esError: true);
            return;
        }

        await CargarTicketDirectoAsync(folioLimpio);
    }

    /// <summary>
    /// Public so a ticket can be loaded by folio or ticket id without going through the search box.
    /// EstaBuscando stays true for the whole lookup and is reset in finally, even when an exception
    /// occurs.
    /// </summary>
    public async Task CargarTicketDirectoAsync(string folioOTicketId)
    {
        EstaBuscando = true;
        LimpiarAlerta();

        try
        {
            // The lookup is scoped to the session's branch.
            var sucursalId = _appSesion.SucursalId;
            ResultadoOperacion<DtoConsultaTicketDevolucion> resultado =
                await _servicioDevolucion.ConsultarTicketParaDevolucionAsync(folioOTicketId, sucursalId);

            // On failure, the previous ticket, its lines and its totals are cleared, so a later
            // ProcesarDevolucionAsync cannot act on stale data.
            if (!resultado.EsExitoso || resultado.Valor == null)
            {
                TieneTicketCargado = false;
                TicketConsultado = null;
                Partidas.Clear();
                RecalcularTotales();
                MostrarAlerta(resultado.Mensaje ?? "[ERROR] No se encontro el ticket solicitado.", esError: true);
                return;
            }

            DtoConsultaTicketDevolucion ticket = resultado.Valor;
            TicketConsultado = ticket;
            // Replaces the search text with the ticket's real folio, so a lookup by id still shows
            // the folio.
            FolioBusqueda = ticket.Folio;
            TieneTicketCargado = true;

            Partidas.Clear();
            foreach (DtoPartidaTicketDevolucion p in ticket.Partidas)
            {
                // Each item gets RecalcularTotales as its callback, which keeps the refund totals
                // in step with per-line edits.
                Partidas.Add(new ItemPartidaDevolucionObservable(p, RecalcularTotales));
            }
            // The previously-returned column is shown only when at least one line has a returned
            // quantity above zero.
            MostrarColumnaDevueltas = ticket.Partidas.Any(p => p.CantidadPreviamenteDevuelta > 0m);
            OnPropertyChanged(nameof(TotalPartidas));

            RecalcularTotales();

            // Checked in this order: cancelled first, then fully returned, then ready. In every
            // case the lines stay loaded and only the alert differs.
            if (ticket.EstaCancelado)
            {
                MostrarAlerta("[AVISO] Este ticket se encuentra cancelado. No admite devoluciones adicionales.", esError: true);
            }
            else if (!ticket.TienePartidasDisponibles)
            {
                MostrarAlerta("[AVISO] Todos los productos de este ticket ya fueron devueltos en su totalidad.", esError: true);
            }
            else
            {
                MostrarAlerta("[OK] Ticket encontrado. Seleccione los productos y cantidades a devolver.", esError: false);
            }
        }
        catch (Exception ex)
        {
            // The folio is logged with the exception, while the user only sees a generic message.
            Log.Error(ex, "Error al consultar ticket para devolucion {Folio}", folioOTicketId);
            MostrarAlerta("[ERROR] Ocurrio una excepcion al consultar el ticket. Consulte con soporte.", esError: true);
        }
        finally
        {
            EstaBuscando = false;
        }
    }

    /// <summary>
    /// Sums only lines with a positive quantity to return. For example, lines with 2 units
    /// (subtotal 50.00), 0 units and 1 unit (subtotal 12.50) give 3 units and 62.50, formatted by
    /// ManejadorMonedaGalneRen.
    /// </summary>
    public void RecalcularTotales()
    {
        decimal totalUnidades = 0m;
        decimal totalMonto = 0m;

        foreach (var partida in Partidas)
        {
            if (partida.CantidadADevolver > 0)
            {
                totalUnidades += partida.CantidadADevolver;
                totalMonto += partida.SubtotalADevolverDecimal;
            }
        }

        TotalArticulosDevolver = totalUnidades;
        TotalReembolso = totalMonto;
        TotalReembolsoFormato = ManejadorMonedaGalneRen.AFormatoMoneda(totalMonto);
        // Derived from units rather than money, so a selected line whose subtotal is zero still
        // counts as something to return.
        TienePartidasParaDevolver = totalUnidades > 0;
    }

    [RelayCommand]
    public void SeleccionarTodasLasPartidas()
    {
        foreach (var partida in Partidas)
        {
            // Lines with nothing left to return are skipped; the others are set to their full
            // available quantity by DevolverTodo.
            if (partida.CantidadDisponible > 0)
            {
                partida.DevolverTodo();
            }
        }
        // Totals are recomputed once after the loop.
        RecalcularTotales();
    }

    [RelayCommand]
    public void DeseleccionarTodas()
    {
        foreach (var partida in Partidas)
        {
            partida.CantidadADevolver = 0m;
        }
        RecalcularTotales();
    }

    [RelayCommand]
    public async Task ProcesarDevolucionAsync()
    {
        // The guards run from cheapest to most specific, and each one returns with a warning
        // without touching the service.
        if (TicketConsultado == null || !TieneTicketCargado)
        {
            MostrarAlerta("[AVISO] Debe consultar y cargar un ticket valido.", esError: true);
            return;
        }

        if (TotalArticulosDevolver <= 0)
        {
            MostrarAlerta("[AVISO] Indique al menos un producto y cantidad a devolver.", esError: true);
            return;
        }

        // Only the presence of a PIN is checked here; the trimmed value is passed to the service
        // together with the request.
        if (RequierePinSupervisor && string.IsNullOrWhiteSpace(PinSupervisor))
        {
            MostrarAlerta("[AVISO] Su perfil requiere el PIN de un supervisor o administrador para autorizar la devolucion.", esError: true);
            return;
        }

        // One request line is built per item with a positive quantity, carrying its ticket detail
        // id, product id and quantity.
        List<DtoItemSolicitudDevolucion> partidasDevolver = Partidas
            .Where(p => p.CantidadADevolver > 0)
            .Select(p => new DtoItemSolicitudDevolucion(p.DetalleTicketId, p.ProductoId, p.CantidadADevolver))
            .ToList();

        if (partidasDevolver.Count == 0)
        {
            MostrarAlerta("[AVISO] No hay articulos seleccionados para devolver.", esError: true);
            return;
        }

        // For example, "Otro motivo especificado" with a detail of " caja rota " becomes "Otro
        // motivo especificado: caja rota".
        string motivoFinal = string.IsNullOrWhiteSpace(DetalleMotivo)
            ? MotivoSeleccionado
            : $"{MotivoSeleccionado}: {DetalleMotivo.Trim()}";

        // The reason must be at least 3 characters long after trimming.
        if (string.IsNullOrWhiteSpace(motivoFinal) || motivoFinal.Trim().Length < 3)
        {
            MostrarAlerta("[AVISO] Debe indicar un motivo de devolucion valido de al menos 3 caracteres.", esError: true);
            return;
        }

        // Blocks until the user answers. Quantities use the 0.### format, so 2.5 shows as "2.5"
        // and 3 as "3".
        bool confirmar = ModalConfirmacionGalneRen.Preguntar(
            titulo: "Confirmar Devolución de Mercancía",
            mensaje: $"¿Confirmas procesar la devolución de mercancía del ticket {TicketConsultado!.Folio}?\n\n" +
                     $"• Artículos a devolver: {TotalArticulosDevolver:0.###}\n" +
                     $"• Total a reembolsar: {TotalReembolsoFormato}\n" +
                     $"• Método de reintegro: {MetodoReembolsoSeleccionado}\n" +
                     $"• Motivo: {motivoFinal}\n\n" +
                     $"Los productos devueltos reingresarán automáticamente al inventario de tu negocio.",
            esDestructivo: false,
            textoConfirmar: "Procesar Devolución",
            textoCancelar: "Volver",
            iconoPersonalizado: Wpf.Ui.Controls.SymbolRegular.ReceiptUndo24);

        // Cancelling leaves the selection, reason and PIN as they were.
        if (!confirmar) return;

        EstaProcesando = true;
        LimpiarAlerta();

        try
        {
            // Missing session ids are sent as empty strings rather than null.
            var solicitud = new DtoSolicitudDevolucionVenta(
                TicketId: TicketConsultado.TicketId,
                NegocioId: _appSesion.NegocioId ?? string.Empty,
                SucursalId: _appSesion.SucursalId ?? string.Empty,
                CajaId: _appSesion.CajaId ?? string.Empty,
                UsuarioId: _appSesion.UsuarioId ?? string.Empty,
                Motivo: motivoFinal,
                Partidas: partidasDevolver
            );

            ResultadoOperacion<DtoResultadoDevolucionVenta> resultado = 
                await _servicioDevolucion.ProcesarDevolucionAsync(solicitud, PinSupervisor?.Trim());

            // On failure the ticket and selections stay loaded, so the user can correct the input
            // and retry.
            if (!resultado.EsExitoso || resultado.Valor == null)
            {
                MostrarAlerta(resultado.Mensaje ?? "[ERROR] No fue posible procesar la devolucion.", esError: true);
                return;
            }

            DtoResultadoDevolucionVenta devolucionResult = resultado.Valor;
            FolioDevolucionGenerado = devolucionResult.FolioDevolucion;
            TotalReembolsadoExito = devolucionResult.TotalReembolsadoFormato;
            DevolucionExitosa = true;

            // Listeners are notified only after the service reports success.
            _notificacionCambios?.NotificarStockModificado();
            _notificacionCambios?.NotificarTurnoCajaModificado();

            // Awaited before the success alert and the completion event; printing errors are
            // caught inside and do not turn a registered return into a failure.
            await ImprimirComprobanteDevolucionAsync(devolucionResult, motivoFinal, partidasDevolver);

            MostrarAlerta($"[OK] Devolucion {devolucionResult.FolioDevolucion} registrada exitosamente.", esError: false);
            DevolucionCompletada?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al procesar devolucion de venta para ticket {Folio}", TicketConsultado.Folio);
            MostrarAlerta("[ERROR] Ocurrio un fallo critico al procesar la devolucion. Consulte los registros tecnicos.", esError: true);
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    /// <summary>
    /// Loads the business and the session's branch, falling back to the main branch, and skips
    /// printing when either is missing. Printed lines are rebuilt from Partidas by DetalleTicketId;
    /// for example, 3 units at 12.50 print a subtotal of 37.50. Any exception is logged as a
    /// warning and not rethrown.
    /// </summary>
    private async Task ImprimirComprobanteDevolucionAsync(
        DtoResultadoDevolucionVenta devResult,
        string motivo,
        List<DtoItemSolicitudDevolucion> partidasDevueltas)
    {
        try
        {
            Negocio? negocio = await _repositorioNegocio.ObtenerNegocioAsync();

            var sucursales = await _repositorioNegocio.ListarSucursalesAsync();
            Sucursal? sucursal = sucursales.FirstOrDefault(s => s.SucursalId == _appSesion.SucursalId) 
                                 ?? await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
            
            if (negocio == null || sucursal == null) return;

            var partidasImpresion = new List<DtoPartidaDevolucionImpresion>();
            foreach (var req in partidasDevueltas)
            {
                // A requested line with no matching item in Partidas is left off the printed
                // receipt.
                var partidaOriginal = Partidas.FirstOrDefault(p => p.DetalleTicketId == req.DetalleTicketId);
                if (partidaOriginal != null)
                {
                    partidasImpresion.Add(new DtoPartidaDevolucionImpresion(
                        Cantidad: req.CantidadADevolver,
                        Descripcion: partidaOriginal.ProductoNombre,
                        PrecioUnitario: partidaOriginal.PrecioUnitarioDecimal,
                        Subtotal: req.CantidadADevolver * partidaOriginal.PrecioUnitarioDecimal
                    ));
                }
            }

            var ticketData = new DtoTicketDevolucionImpresion(
                FolioDevolucion: devResult.FolioDevolucion,
                FolioTicketOriginal: devResult.TicketFolio,
                NegocioNombre: negocio.Nombre,
                NegocioRfc: negocio.Rfc,
                SucursalNombre: sucursal.Nombre,
                CajaNombre: string.IsNullOrWhiteSpace(_appSesion.CajaNombre) ? "Caja 1" : _appSesion.CajaNombre!,
                CajeroNombre: string.IsNullOrWhiteSpace(_appSesion.UsuarioNombre) ? "Cajero" : _appSesion.UsuarioNombre!,
                ClienteNombre: TicketConsultado?.ClienteNombre ?? "Publico General",
                FechaEmision: DateTime.UtcNow,
                Motivo: motivo,
                TotalReembolsado: devResult.TotalReembolsado,
                Partidas: partidasImpresion
            );

            await _servicioImpresion.ImprimirTicketDevolucionVentaAsync(ticketData, negocio, sucursal);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo imprimir comprobante de devolucion {Folio}", devResult.FolioDevolucion);
        }
    }

    [RelayCommand]
    public void Limpiar()
    {
        FolioBusqueda = string.Empty;
        TieneTicketCargado = false;
        TicketConsultado = null;
        Partidas.Clear();
        MostrarColumnaDevueltas = false;
        OnPropertyChanged(nameof(TotalPartidas));
        TotalArticulosDevolver = 0m;
        TotalReembolso = 0m;
        TotalReembolsoFormato = "$0.00";
        TienePartidasParaDevolver = false;
        DevolucionExitosa = false;
        FolioDevolucionGenerado = string.Empty;
        PinSupervisor = string.Empty;
        DetalleMotivo = string.Empty;
        LimpiarAlerta();
    }

    /// <summary>
    /// A single alert slot holds the message, so each call overwrites the previous one.
    /// </summary>
    private void MostrarAlerta(string mensaje, bool esError)
    {
        MensajeAlerta = mensaje;
        EsAlertaError = esError;
    }

    private void LimpiarAlerta()
    {
        MensajeAlerta = string.Empty;
        EsAlertaError = false;
    }
}
