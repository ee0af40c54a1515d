/*
 * Partial view-model logic for the purchases screen that turns the current lines into either
 * received stock or a saved order, resets the form afterwards, and creates suppliers from a
 * quick-entry form. Registering a purchase can first show a summary for confirmation. It then
 * sends a DtoRegistrarCompra to the purchases service with cost updating on, and on success clears
 * the draft, generates a new folio, reloads the history and switches to the history view. Saving
 * as an order checks the lines first, sends the same DTO with cost updating off, runs the same
 * reset and then offers a PDF export. Four methods repeat one core reset: clear the draft ids and
 * announce it, empty the lines and notes, re-raise the computed totals, then generate a new folio.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Seguridad;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Messaging;

namespace GalneRen.Interfaz.ModelosVista.Compras;

/// <summary>
/// ViewModel para el módulo de compras y recepción de mercancía a proveedores.
/// </summary>
public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Does no input checks of its own, so callers must already have a supplier selected: the DTO
    /// below dereferences ProveedorSeleccionado with the null-forgiving operator. Passing false
    /// skips the summary dialog and registers straight away.
    /// </summary>
    private async Task EjecutarRegistroCompraAsync(bool pedirConfirmacion = true)
    {
        if (pedirConfirmacion)
        {
            string provNombre = ProveedorSeleccionado?.RazonSocial ?? "Sin proveedor asignado";
            // Example: lines with CantidadTotalAlmacen 36 and 5 give 41; if the first line is
            // bought by package, has multiple packaging and has Cantidad 3, the label reads "41.00
            // unidades base (incluye 3 empaques cerrados)", digits formatted by the current
            // culture.
            decimal unidadesTotales   = Partidas.Sum(p => p.CantidadTotalAlmacen);
            decimal empaquesComprados = Partidas
                .Where(p => p.ComprarPorEmpaque && p.TieneEmpaqueMultiple)
                .Sum(p => p.Cantidad);
            string unidadesLabel = empaquesComprados > 0
                ? $"{unidadesTotales:N2} unidades base (incluye {empaquesComprados:N0} empaques cerrados)"
                : $"{unidadesTotales:N2} unidades base";

            var mensaje = new StringBuilder();
            mensaje.AppendLine("¿Confirmas el ingreso de mercancía a tu inventario?");
            mensaje.AppendLine();
            mensaje.AppendLine($"• Proveedor: {provNombre}");
            // The receiving branch is named only when several branches can receive and one is
            // picked, so a single-branch setup gets a shorter summary.
            if (TieneMultiplesSucursalesReceptoras && SucursalReceptoraSeleccionada != null)
            {
                mensaje.AppendLine($"• Ingresar a: {SucursalReceptoraSeleccionada.Nombre}");
            }
            mensaje.AppendLine($"• Total de productos: {Partidas.Count} producto(s)");
            mensaje.AppendLine($"• Unidades que ingresan: {unidadesLabel}");
            mensaje.AppendLine();

            // The tax breakdown appears only when it is enabled and there is some IEPS or a
            // positive IVA. Each tax line is added only when it applies, and the total is always
            // shown.
            if (MostrarDesgloseFiscalCompra)
            {
                if (TieneIepsEnCompra || TotalCompraIva > 0m)
                {
                    mensaje.AppendLine($"• Subtotal sin impuestos: {TotalCompraBaseFormato}");
                    if (TotalCompraIva > 0m)
                    {
                        mensaje.AppendLine($"• IVA: {TotalCompraIvaFormato}");
                    }
                    if (TieneIepsEnCompra)
                    {
                        mensaje.AppendLine($"• IEPS: {TotalCompraIepsFormato}");
                    }
                }
            }

            mensaje.AppendLine($"• Total a pagar: {TotalCompraFormato}");

            const string tituloConfirmacion = "Confirmar Ingreso de Mercancía";
            // Declining leaves every line and the draft as they are, so the user can go back and
            // edit before anything is sent.
            if (!Confirmar(
                    tituloConfirmacion,
                    mensaje.ToString(),
                    false,
                    "Sí, ingresar mercancía",
                    "Volver a revisar"))
            {
                return;
            }
        }

        // The flag is reset in the finally block, so an exception from the service still
        // re-enables the UI.
        EstaProcesando = true;
        try
        {
            // Only the branches the user ticked for a price adjustment are collected. An empty
            // selection is sent as null rather than as an empty list.
            var sucursalesParaAjustarPrecio = SucursalesAjuste
                .Where(s => s.Seleccionada)
                .Select(s => s.SucursalId)
                .ToList();

            var dto = new DtoRegistrarCompra
            {
                OrdenId = OrdenIdBorradorEnEdicion,
                ProveedorId = ProveedorSeleccionado!.ProveedorId,
                SucursalIdDestino = SucursalReceptoraSeleccionada?.SucursalId,
                Folio = Folio,
                Notas = Notas,
                ActualizarCostoProducto = true,
                Partidas = Partidas.ToList(),
                SucursalIdsActualizarPrecios = sucursalesParaAjustarPrecio.Any()
                    ? sucursalesParaAjustarPrecio
                    : null
            };

            // The result exposes IsExito and Mensaje, and the service's message is shown on both
            // outcomes.
            var res = await _servicioCompras.RegistrarCompraAsync(dto);

            if (res.IsExito)
            {
                MostrarAviso(res.Mensaje);
                    
                // Clearing the draft id here means the next save creates a new order instead of
                // updating the one just registered.
                OrdenIdBorradorEnEdicion = null;
                FolioBorradorEnEdicion = null;
                NotificarCambioEstadoBorrador();
                    
                Partidas.Clear();
                Notas = string.Empty;
                ProveedorSeleccionado = null;
                // These computed values are raised by hand so that the totals and the empty-state
                // bindings refresh after the lines are cleared.
                OnPropertyChanged(nameof(TotalCompra));
                OnPropertyChanged(nameof(TotalCompraFormato));
                OnPropertyChanged(nameof(SinPartidas));
                OnPropertyChanged(nameof(TienePartidas));

                // The folio is regenerated before the history reload. Both finish before the view
                // switches to the history.
                await GenerarFolioAsync();
                await CargarHistorialAsync();

                MostrarNuevaCompra = false;
                MostrarHistorial = true;
            }
            else
            {
                MostrarAviso(res.Mensaje, true);
            }
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    [RelayCommand]
    public async Task GuardarComoPedidoAsync()
    {
        // The checks run in this order and stop at the first failure: supplier, at least one line,
        // every quantity above zero, then no negative cost. A cost of exactly zero is accepted.
        if (ProveedorSeleccionado == null)
        {
            ErrorProveedor = true;
            MostrarAviso("Debes seleccionar un proveedor antes de guardar el pedido.", true);
            return;
        }
        ErrorProveedor = false;

        if (!Partidas.Any())
        {
            MostrarAviso("Agrega al menos un producto a la lista de pedido", true);
            return;
        }

        // Only the first offending line is named. Example: quantities 2, 0 and -1 report the line
        // with 0.
        var partidaInvalida = Partidas.FirstOrDefault(p => p.Cantidad <= 0);
        if (partidaInvalida != null)
        {
            MostrarAviso($"La cantidad para '{partidaInvalida.ProductoNombre}' debe ser mayor a cero.", true);
            return;
        }

        var costoInvalido = Partidas.FirstOrDefault(p => p.CostoUnitario < 0);
        if (costoInvalido != null)
        {
            MostrarAviso($"El costo para '{costoInvalido.ProductoNombre}' no puede ser negativo.", true);
            return;
        }

        EstaProcesando = true;
        try
        {
            // Same DTO as a registration, but product costs are not updated and no branch price
            // adjustments are sent.
            var dto = new DtoRegistrarCompra
            {
                OrdenId = OrdenIdBorradorEnEdicion,
                ProveedorId = ProveedorSeleccionado.ProveedorId,
                SucursalIdDestino = SucursalReceptoraSeleccionada?.SucursalId,
                Folio = Folio,
                Notas = Notas,
                ActualizarCostoProducto = false,
                Partidas = Partidas.ToList()
            };

            var res = await _servicioCompras.CrearPedidoAsync(dto);

            if (res.IsExito)
            {
                // The order id and the folio are captured before the reset, because the reset
                // replaces Folio with a newly generated one.
                var ordenIdGenerado = res.Datos;
                var folioGenerado = dto.Folio;

                OrdenIdBorradorEnEdicion = null;
                FolioBorradorEnEdicion = null;
                NotificarCambioEstadoBorrador();

                Partidas.Clear();
                Notas = string.Empty;
                ProveedorSeleccionado = null;
                OnPropertyChanged(nameof(TotalCompra));
                OnPropertyChanged(nameof(TotalCompraFormato));
                OnPropertyChanged(nameof(SinPartidas));
                OnPropertyChanged(nameof(TienePartidas));

                await GenerarFolioAsync();
                await CargarHistorialAsync();

                MostrarNuevaCompra = false;
                MostrarHistorial = true;

                // The PDF offer comes after the form is already reset, so declining it loses
                // nothing. If the returned id is empty, the dialog is still shown but only the
                // save message follows.
                if (Confirmar(
                        "Pedido Guardado con Éxito",
                        $"El pedido '{folioGenerado}' se guardó correctamente.\n\n" +
                        "¿Deseas exportar la orden en formato PDF para enviársela al proveedor ahora?",
                        false,
                        "Exportar PDF",
                        "Más tarde")
                    && !string.IsNullOrEmpty(ordenIdGenerado))
                {
                    // The second argument is passed as null. On success, Datos holds a file path.
                    var resPdf = await _servicioCompras.GenerarDocumentoPdfAsync(ordenIdGenerado, null);
                    if (resPdf.IsExito && !string.IsNullOrEmpty(resPdf.Datos))
                    {
                        try
                        {
                            // The shell opens the file with the system's default application. If
                            // that fails, the user is still told where the PDF was written.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(resPdf.Datos) { UseShellExecute = true });
                            MostrarAviso($"Pedido guardado y PDF generado:\n{Path.GetFileName(resPdf.Datos)}");
                        }
                        catch (Exception exPdf)
                        {
                            MostrarAviso($"Pedido guardado. PDF en {resPdf.Datos}: {exPdf.Message}");
                        }
                    }
                    else
                    {
                        // Falls back to a fixed text when the service gives no message.
                        MostrarAviso(resPdf.Mensaje ?? "Pedido guardado, pero no se pudo generar el PDF", true);
                    }
                }
                else
                {
                    MostrarAviso(res.Mensaje);
                }
            }
            else
            {
                MostrarAviso(res.Mensaje, true);
            }
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    [RelayCommand]
    public async Task CancelarEdicionBorradorAsync()
    {
        OrdenIdBorradorEnEdicion = null;
        FolioBorradorEnEdicion = null;
        NotificarCambioEstadoBorrador();

        Partidas.Clear();
        Notas = string.Empty;
        TextoBusquedaProducto = string.Empty;
        ProductosSugeridos.Clear();
        MostrarSugerencias = false;
        OnPropertyChanged(nameof(TotalCompra));
        OnPropertyChanged(nameof(TotalCompraFormato));
        OnPropertyChanged(nameof(SinPartidas));
        OnPropertyChanged(nameof(TienePartidas));

        await GenerarFolioAsync();
        MostrarAviso("Edición de pedido cancelada. Se inició una nueva compra limpia.");
    }

    [RelayCommand]
    public async Task LimpiarNuevaCompraAsync()
    {
        // A confirmation is asked only when there are lines to lose. An empty order is reset at
        // once.
        if (Partidas.Any())
        {
            if (!Confirmar(
                    "Limpiar Orden de Compra",
                    $"¿Deseas limpiar la orden de compra actual?\n\nSe eliminarán los {Partidas.Count} producto(s) agregados ({TotalCompraFormato}). Esta acción no se puede deshacer.",
                    true,
                    "Sí, limpiar",
                    "Conservar"))
            {
                return;
            }
        }

        // Same reset as cancelling a draft edit: the supplier stays selected and a new folio is
        // generated.
        OrdenIdBorradorEnEdicion = null;
        FolioBorradorEnEdicion = null;
        NotificarCambioEstadoBorrador();

        Partidas.Clear();
        Notas = string.Empty;
        TextoBusquedaProducto = string.Empty;
        ProductosSugeridos.Clear();
        MostrarSugerencias = false;
        OnPropertyChanged(nameof(TotalCompra));
        OnPropertyChanged(nameof(TotalCompraFormato));
        OnPropertyChanged(nameof(SinPartidas));
        OnPropertyChanged(nameof(TienePartidas));

        await GenerarFolioAsync();
    }

    [ObservableProperty]
    private bool _mostrarModalAjustePrecios;

    [ObservableProperty]
    private bool? _todosProductosMarcados;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<DtoSucursalAjustePrecio> _sucursalesReceptoras = new();

    /// <summary>
    /// Changing the receiving branch also raises TieneMultiplesSucursalesReceptoras, which the
    /// confirmation summary reads.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneMultiplesSucursalesReceptoras))]
    private DtoSucursalAjustePrecio? _sucursalReceptoraSeleccionada;

    [ObservableProperty]
    private bool _estaEnModoOffline;

    [ObservableProperty]
    private string _mensajeModoOffline = string.Empty;

    /// <summary>
    /// Set to null after a successful save, and set to the new supplier after a quick supplier
    /// entry.
    /// </summary>
    [ObservableProperty]
    private Proveedor? _proveedorSeleccionado;

    [ObservableProperty]
    private bool _errorProveedor;

    [ObservableProperty]
    private bool _mostrarNuevaCompra;

    [ObservableProperty]
    private bool _mostrarHistorial;

    [ObservableProperty]
    private string _folio = string.Empty;

    [ObservableProperty]
    private string _notas = string.Empty;

    // ==========================================
    // PROPIEDADES DE BÚSQUEDA DE PRODUCTOS
    // ==========================================
    [ObservableProperty]
    private string _textoBusquedaProducto = string.Empty;

    [ObservableProperty]
    private bool _mostrarSugerencias;

    [ObservableProperty]
    private bool _mostrarAltaRapidaProveedor;

    /// <summary>
    /// Every field and error is reset before the form is shown, so values from an earlier attempt
    /// never carry over.
    /// </summary>
    [RelayCommand]
    public void AbrirAltaRapidaProveedor()
    {
        NuevoProvRazonSocial = string.Empty;
        NuevoProvRfc = string.Empty;
        NuevoProvTelefono = string.Empty;
        NuevoProvEmail = string.Empty;
        NuevoProvContacto = string.Empty;
        NuevoProvDireccion = string.Empty;
        NuevoProvDiasCredito = 0;
        ErrorAltaRapidaProveedor = string.Empty;
        TieneErrorAltaRapidaProveedor = false;
        MostrarAltaRapidaProveedor = true;
    }

    /// <summary>
    /// Alias that opens the same quick-entry form.
    /// </summary>
    [RelayCommand]
    public void AbrirNuevoProveedor()
    {
        AbrirAltaRapidaProveedor();
    }

    [RelayCommand]
    public void CancelarAltaRapidaProveedor()
    {
        ErrorAltaRapidaProveedor = string.Empty;
        TieneErrorAltaRapidaProveedor = false;
        MostrarAltaRapidaProveedor = false;
    }

    /// <summary>
    /// Only the business name is required. Optional fields are trimmed and may stay null, credit
    /// days are clamped so that -5 becomes 0, and the supplier is saved as active.
    /// </summary>
    [RelayCommand]
    public async Task GuardarAltaRapidaProveedorAsync()
    {
        ErrorAltaRapidaProveedor = string.Empty;
        TieneErrorAltaRapidaProveedor = false;

        if (string.IsNullOrWhiteSpace(NuevoProvRazonSocial))
        {
            ErrorAltaRapidaProveedor = "La razón social o nombre comercial es obligatorio";
            TieneErrorAltaRapidaProveedor = true;
            MostrarAviso(ErrorAltaRapidaProveedor, true);
            return;
        }

        var dto = new DtoGuardarProveedor
        {
            RazonSocial = NuevoProvRazonSocial.Trim(),
            Rfc = NuevoProvRfc?.Trim(),
            Telefono = NuevoProvTelefono?.Trim(),
            Email = NuevoProvEmail?.Trim(),
            NombreContacto = NuevoProvContacto?.Trim(),
            Direccion = NuevoProvDireccion?.Trim(),
            DiasCredito = Math.Max(0, NuevoProvDiasCredito),
            Activo = true
        };

        var res = await _servicioProveedor.GuardarProveedorAsync(dto);

        if (res.IsExito)
        {
            MostrarAltaRapidaProveedor = false;
            ErrorAltaRapidaProveedor = string.Empty;
            TieneErrorAltaRapidaProveedor = false;
                
            // The supplier list is reloaded first, so the new record can be found by the id
            // returned in Datos. If it is not in the reloaded list, the selection becomes null.
            await CargarProveedoresAsync();
                
            ProveedorSeleccionado = Proveedores.FirstOrDefault(p => p.ProveedorId == res.Datos);
            MostrarAviso("Proveedor creado y seleccionado");
        }
        else
        {
            ErrorAltaRapidaProveedor = res.Mensaje;
            TieneErrorAltaRapidaProveedor = true;
            MostrarAviso(res.Mensaje, true);
        }
    }

    /// <summary>
    /// Alias that runs the quick-entry save.
    /// </summary>
    [RelayCommand]
    public async Task GuardarNuevoProveedorAsync() => await GuardarAltaRapidaProveedorAsync();
}
