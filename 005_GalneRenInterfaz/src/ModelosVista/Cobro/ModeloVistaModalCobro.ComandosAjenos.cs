/*
 * Holds the payment modal's state for the integrated card terminal and the commands the payment
 * view binds to: entering the received amount, choosing a payment form, building a combined
 * (split) payment, and closing after the ticket prompt. Each [ObservableProperty] field becomes a
 * change-notifying property, and each [RelayCommand] method becomes a command. The commands change
 * shared state of the partial class, such as FormaPagoActiva, MontoRecibido, PagosCombinadosItems
 * and MontoParteCombinada. They then clear the error and call NotificarCambiosCalculados so that
 * derived values refresh. In combined mode, selecting a form sets the FormaPagoActiva and
 * FormaPagoCombinadaAAgregar that AgregarPagoCombinado later reads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaModalCobro : ModeloVistaBase
{
    [ObservableProperty]
    private string _terminalModeloLimpio;

    /// <summary>
    /// A change here also raises a change for TieneSerieTerminalLimpia, so the view re-evaluates
    /// that flag without a separate setter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneSerieTerminalLimpia))]
    private string _terminalSerieLimpia;

    /// <summary>
    /// Each countdown tick also raises a change for TextoTiempoRestante, which keeps the displayed
    /// remaining-time text in step with the seconds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoTiempoRestante))]
    private int _segundosRestantesTerminal;

    [ObservableProperty]
    private int _tiempoEsperaTotalTerminal;

    [ObservableProperty]
    private double _progresoTiempoTerminal;

    [ObservableProperty]
    private int _pasoActualTerminal;

    /// <summary>
    /// Starts as "$0.00" so the terminal panel shows a formatted amount before any charge is set.
    /// </summary>
    [ObservableProperty]
    private string _montoTerminalFormato = "$0.00";

    [ObservableProperty]
    private bool _estaCancelandoTerminal;

    /// <summary>
    /// This flag and _esTerminalCancelada both notify TieneFalloTerminal, so the combined failure
    /// state refreshes when either changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneFalloTerminal))]
    private bool _esTerminalRechazada;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneFalloTerminal))]
    private bool _esTerminalCancelada;

    [ObservableProperty]
    private string _tituloFalloTerminal = string.Empty;

    [ObservableProperty]
    private string _mensajeFalloTerminal = string.Empty;

    [ObservableProperty]
    private string _detalleFalloTerminal = string.Empty;

    /// <summary>
    /// Switching between the terminal and manual card entry raises changes for both panel
    /// visibilities and the confirm button's text and icon at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarPanelTerminalIntegrada))]
    [NotifyPropertyChangedFor(nameof(MostrarPanelCobroManualTarjeta))]
    [NotifyPropertyChangedFor(nameof(TextoBotonConfirmar))]
    [NotifyPropertyChangedFor(nameof(IconoBotonConfirmar))]
    private bool _usarTerminalIntegrada;

    [RelayCommand]
    private void QuitarCliente() => QuitarClienteSeleccionado();

    [RelayCommand]
    private void AbrirAltaRapidaCliente() => AbrirAltaRapidaClienteModal();

    [RelayCommand]
    private void CancelarAltaRapidaCliente() => CancelarAltaRapidaClienteModal();

    /// <summary>
    /// The generated command drops the Async suffix and awaits the implementation, so the command
    /// stays busy until the save finishes.
    /// </summary>
    [RelayCommand]
    private async Task GuardarAltaRapidaClienteAsync() => await GuardarAltaRapidaClienteAsyncImpl();

    [RelayCommand]
    private void Cancelar()
    {
        // When PuedeCancelar is false the command does nothing, so the modal cannot be closed in
        // the middle of a charge that disabled cancelling.
        if (!PuedeCancelar) return;
        IniciarAnimacionSalida();
    }

    [RelayCommand]
    private void EstablecerMontoRecibido(object? parametro)
    {
        // Non-string or unparsable parameters are ignored. Parsing uses the current culture, so a
        // button parameter of "100" sets MontoRecibido to 100.
        if (parametro is not string montoStr || !decimal.TryParse(montoStr, out var monto)) return;
        MontoRecibido = monto;
    }

    [RelayCommand]
    private void AgregarMontoRecibido(object? parametro)
    {
        if (parametro is not string montoStr || !decimal.TryParse(montoStr, out var monto)) return;
        // A null received amount counts as zero. For example, from null, "50" gives 50, and a
        // further "20" gives 70.
        MontoRecibido = ((MontoRecibido ?? 0m) + monto);
    }

    [RelayCommand]
    private void EstablecerMontoExacto()
    {
        MontoRecibido = Total;
    }

    [RelayCommand]
    private void SeleccionarFormaPago(object? parametro)
    {
        if (parametro is not FormaPagoPersonalizada formaClickeada) return;

        // While the integrated terminal is active, only cash or a form whose key contains
        // "credito" can be chosen. Other card-like forms are ignored.
        if (EsTerminalIntegradaActiva && !formaClickeada.EsEfectivo && !formaClickeada.Clave.Contains("credito", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (EsModoCombinado)
        {
            // In combined mode, forms without generic charging cannot be selected, and credit
            // needs a customer with available credit above zero.
            if (!formaClickeada.PermiteCobroGenerico) return;

            if (string.Equals(formaClickeada.Clave, "credito", StringComparison.OrdinalIgnoreCase))
            {
                if (ClienteSeleccionado == null)
                {
                    MostrarError("Selecciona o registra un cliente para incluir crédito en la combinación de pago.");
                    return;
                }

                if (ClienteSeleccionado.CreditoDisponible <= 0)
                {
                    MostrarError($"El cliente '{ClienteSeleccionado.Nombre}' no tiene crédito disponible para combinar.");
                    return;
                }
            }

            FormaPagoActiva = formaClickeada;
            // ClaveOriginal is cast directly to MetodoPago, so it must hold a valid enum value for
            // the form being added.
            FormaPagoCombinadaAAgregar = (MetodoPago)formaClickeada.ClaveOriginal;
            ConfirmacionNumerica = string.Empty;
            TieneError = false;
            MensajeError = string.Empty;
            NotificarCambiosCalculados();

            // The part amount is prefilled with the remaining balance only when it is empty, so an
            // amount the cashier already typed is kept.
            if (MontoParteCombinada == null && MontoRestanteCombinado > 0)
            {
                MontoParteCombinada = MontoRestanteCombinado;
            }

            SolicitarFocoCampoParteCombinada();
            return;
        }

        FormaPagoActiva = formaClickeada;

        // Only the store-credit key "credito" enters this branch and goes through the customer
        // checks.
        if (string.Equals(formaClickeada.Clave, "credito", StringComparison.OrdinalIgnoreCase))
        {
            ConfirmacionNumerica = string.Empty;
            // This looks for a form key of the form "NUM:<name>" whose name contains
            // "identificacion", or both "numed" and "ident". For example,
            // "NUM:identificacion_cliente" yields "identificacion_cliente", and
            // "identificacion_elec" is used when nothing matches.
            var claveIdNum = FormasPago
                .Where(f => !string.IsNullOrEmpty(f.Clave) && f.Clave.StartsWith("NUM:", StringComparison.OrdinalIgnoreCase))
                .Select(f => f.Clave[4..])
                .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)
                    && (c.Contains("identificacion", StringComparison.OrdinalIgnoreCase)
                        || (c.Contains("numed", StringComparison.OrdinalIgnoreCase) && c.Contains("ident", StringComparison.OrdinalIgnoreCase))))
                ?? "identificacion_elec";
            // The credit backend value is stored under that key before the customer checks run, so
            // it stays set even when a check below rejects the sale.
            ReferenciasCobroDinamicas[claveIdNum] = MetodoPago.Credito.ToBackendValue();
            TieneError = false;
            MensajeError = string.Empty;
            NotificarCambiosCalculados();

            if (ClienteSeleccionado == null)
            {
                MostrarError("Selecciona o registra un cliente para vender a crédito.");
                return;
            }

            if (!ClienteSeleccionado.Activo)
            {
                MostrarError("El cliente '" + ClienteSeleccionado.Nombre + "' se encuentra inactivo.");
                return;
            }

            if (ClienteSeleccionado.LimiteCredito <= 0)
            {
                MostrarError("El cliente '" + ClienteSeleccionado.Nombre + "' no cuenta con línea de crédito autorizada.");
                return;
            }

            if (ClienteSeleccionado.CreditoDisponible < Total)
            {
                MostrarError($"Crédito insuficiente. Disponible: ${ClienteSeleccionado.CreditoDisponible:N2}, Total venta: ${Total:N2}.");
                return;
            }
        }

        // Limpiar el campo de confirmación numérica con cada selección de método de pago
        // para evitar que un Identificador Electrónico cargado anteriormente se guarde
        // accidentalmente en métodos de pago que no lo requieren (ej. Crédito, Efectivo).
        ConfirmacionNumerica = string.Empty;

        // Cash leaves MontoRecibido for the cashier to enter. Every other form is assumed to be
        // charged for exactly the sale total.
        if (EsEfectivo)
        {
            TieneError = false;
            MensajeError = string.Empty;
            NotificarCambiosCalculados();
        }
        else
        {
            MontoRecibido = Total;
            TieneError = false;
            MensajeError = string.Empty;
            NotificarCambiosCalculados();
        }
    }

    [RelayCommand]
    private void AlternarModoCombinado()
    {
        // On entering combined mode, the part field is prefilled with the remaining balance. On
        // leaving it, the active form falls back to the first configured form or to cash, and the
        // total-change handling runs again.
        EsModoCombinado = !EsModoCombinado;
        if (EsModoCombinado)
        {
            MontoParteCombinada = MontoRestanteCombinado;
        }
        else
        {
            if (FormasPago.Count > 0)
            {
                FormaPagoActiva = ObtenerNormalizado(ObtenerClaveNormalizada(FormasPago[0]));
            }
            else
            {
                FormaPagoActiva = ObtenerNormalizado("efectivo");
            }
            OnTotalChanged();
        }
    }

    [RelayCommand]
    private void AgregarPagoCombinado()
    {
        if (!EsModoCombinado || MontoParteCombinada == null || MontoParteCombinada <= 0) return;
        if (FormaPagoActiva == null) return;

        // With no combined method chosen, the part is recorded as cash.
        var metodo = FormaPagoCombinadaAAgregar ?? MetodoPago.Efectivo;
        if (EsVentaCreditoCompleta && metodo == MetodoPago.Efectivo)
        {
            MostrarError("En una venta a crédito completa no se pueden agregar pagos parciales en efectivo.");
            return;
        }

        if (metodo == MetodoPago.Credito)
        {
            if (ClienteSeleccionado == null)
            {
                MostrarError("Selecciona o registra un cliente para incluir crédito en la combinación de pago.");
                return;
            }

            if (ClienteSeleccionado.CreditoDisponible <= 0)
            {
                MostrarError($"El cliente '{ClienteSeleccionado.Nombre}' no tiene crédito disponible para combinar.");
                return;
            }
        }

        // A credit part covering the whole sale counts as full credit. For example, with a total
        // of 500, a credit part of 500 clears the list and becomes the only item.
        var esCreditoCompleto = metodo == MetodoPago.Credito && MontoParteCombinada >= Total;
        
        // Si es crédito completo: reemplaza los pagos existentes
        if (esCreditoCompleto)
        {
            var itemsEliminar = new List<ItemPagoCombinadoCobro>();
            for (var i = 0; i < PagosCombinadosItems.Count; i++)
            {
                var claveI = PagosCombinadosItems[i].MetodoPago.ToString().ToLowerInvariant();
                if (PagosCombinadosItems[i].MontoPago > 0 && claveI.Contains("vale"))
                {
                    itemsEliminar.Add(PagosCombinadosItems[i]);
                    continue;
                }

                var claveOriginalI = ObtenerClaveOriginalDesdeItem(PagosCombinadosItems[i]);
                // An existing full-credit item with the same key is replaced by the new one; every
                // other item is removed as well.
                if (PagosCombinadosItems[i].EsCreditoCompleto && string.Equals(claveOriginalI, FormaPagoActiva.Clave, StringComparison.OrdinalIgnoreCase))
                {
                    itemsEliminar.Add(PagosCombinadosItems[i]);
                    continue;
                }
                itemsEliminar.Add(PagosCombinadosItems[i]);
            }
            foreach (var item in itemsEliminar)
            {
                PagosCombinadosItems.Remove(item);
            }
        }
        else
        {
            // No es crédito completo: si hay uno existente, ignorar silenciosamente
            var hayExistente = PagosCombinadosItems.Any(p => 
                p.MontoPago > 0 && 
                string.Equals(ObtenerClaveOriginalDesdeItem(p), FormaPagoActiva.Clave, StringComparison.OrdinalIgnoreCase));
            
            if (hayExistente)
            {
                // A repeated positive payment with the same key is dropped without an error: the
                // part field is cleared and focus returns to it.
                MontoParteCombinada = null;
                SolicitarFocoCampoParteCombinada();
                return;
            }
        }

        // Vouchers and credit exclude each other in either order. Only items with a positive
        // amount count toward this check.
        if (string.Equals(FormaPagoActiva.Clave, "vales", StringComparison.OrdinalIgnoreCase) &&
            PagosCombinadosItems.Any(p => p.MontoPago > 0 && string.Equals(ObtenerClaveOriginalDesdeItem(p), "credito", StringComparison.OrdinalIgnoreCase)))
        {
            MostrarError("No puedes combinar Vale electrónico con Cuenta por cobrar / Crédito en la misma venta.");
            return;
        }

        if (string.Equals(FormaPagoActiva.Clave, "credito", StringComparison.OrdinalIgnoreCase) &&
            PagosCombinadosItems.Any(p => p.MontoPago > 0 && ObtenerClaveOriginalDesdeItem(p).Contains("vale", StringComparison.OrdinalIgnoreCase)))
        {
            MostrarError("No puedes combinar Cuenta por cobrar / Crédito con Vale electrónico en la misma venta.");
            return;
        }

        decimal nuevoMonto = MontoParteCombinada.Value;
        // The part amount is cleared after the item is added, so the next part starts empty unless
        // the selection prefills it.
        PagosCombinadosItems.Add(new ItemPagoCombinadoCobro(metodo, nuevoMonto));
        MontoParteCombinada = null;
        TieneError = false;
        MensajeError = string.Empty;
        NotificarCambiosCalculados();

        if (MontoRestanteCombinado > 0)
        {
            var claveActiva = FormaPagoActiva?.Clave;
            // With a balance still left, the next form chosen is the first one with generic
            // charging that differs from the current one and is not already among the extra
            // payments. If none qualifies, the current form is allowed too.
            var candidatoSiguiente = FormasPago.FirstOrDefault(fp =>
                fp.PermiteCobroGenerico &&
                !string.Equals(fp.Clave, claveActiva, StringComparison.OrdinalIgnoreCase) &&
                !ClaveFormaPagoYaIncluidaEnPagosCombinadosAdicionales(ObtenerClaveOriginalBackendDesdeClave(fp.Clave)));

            var siguiente = candidatoSiguiente ?? FormasPago.FirstOrDefault(fp =>
                fp.PermiteCobroGenerico &&
                !ClaveFormaPagoYaIncluidaEnPagosCombinadosAdicionales(ObtenerClaveOriginalBackendDesdeClave(fp.Clave)));

            if (siguiente != null)
            {
                FormaPagoActiva = siguiente;
                FormaPagoCombinadaAAgregar = (MetodoPago)siguiente.ClaveOriginal;
            }
        }

        // This is called a second time because the active form may have changed after the first
        // call.
        NotificarCambiosCalculados();
        SolicitarFocoCampoParteCombinada();
    }

    [RelayCommand]
    private void EliminarPagoCombinado(ItemPagoCombinadoCobro? item)
    {
        if (item == null) return;
        // Removing the item restores its amount to the remaining balance once the calculated
        // values are refreshed.
        PagosCombinadosItems.Remove(item);
        TieneError = false;
        MensajeError = string.Empty;
        NotificarCambiosCalculados();
    }

    [RelayCommand]
    private void LimpiarPagosCombinados()
    {
        PagosCombinadosItems.Clear();
        MontoParteCombinada = null;
        TieneError = false;
        MensajeError = string.Empty;
        NotificarCambiosCalculados();
    }

    [RelayCommand]
    private void ConfirmarImpresionTicket()
    {
        // Both ticket commands end the same way: the pending ticket is cleared and PuedeCancelar,
        // the flag Cancelar checks, is turned back on before the exit animation starts.
        TicketCobradoPendiente = null;
        PuedeCancelar = true;
        IniciarAnimacionSalida();
    }

    [RelayCommand]
    private void OmitirImpresionTicket()
    {
        TicketCobradoPendiente = null;
        PuedeCancelar = true;
        IniciarAnimacionSalida();
    }

    [RelayCommand]
    private void CambiarAModoManualTerminal()
    {
        // Turning the flag off raises the notifications declared on _usarTerminalIntegrada, which
        // switch the view to the manual card panel and button.
        UsarTerminalIntegrada = false;
    }

}
