/*
 * Drives the peripherals settings screen: commands that link or unlink a Mercado Pago payment
 * terminal to this till, and derived flags and texts for the printer, cash drawer, scale and
 * ticket templates. Linking and unlinking share one order of steps: confirm with the user, change
 * the terminal fields, raise change notices, save the options locally, then ask the provider
 * adapter to switch the device's mode. The local save happens before the cloud call, so the link
 * is stored even when the remote switch fails. Ticket templates move between per-type header and
 * footer fields and a single shared editor pair through the load and save methods.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.ModelosVista.Comun;
using System;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaPerifericos : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Linking runs only with a terminal picked in the list. If a link already exists, the dialog
    /// and button texts switch to "change terminal" wording. After linking, any different device
    /// that was linked before is sent back to STANDALONE in the background.
    /// </summary>
    [RelayCommand]
    public async Task VincularTerminalAsync()
    {
        if (TerminalSeleccionada == null)
        {
            MostrarNotificacion("[AVISO] Selecciona una terminal Point en la lista para vincular.", true);
            return;
        }

        // Builds the label shown in the dialog. For example, Nombre "Caja 1" with Modelo "Smart"
        // gives "Caja 1 (Smart)", while a blank Modelo gives just "Caja 1".
        string detalle = string.IsNullOrWhiteSpace(TerminalSeleccionada.Modelo) 
            ? TerminalSeleccionada.Nombre 
            : $"{TerminalSeleccionada.Nombre} ({TerminalSeleccionada.Modelo})";
        // Falls back to generic wording when the session has no till name; the branch name is only
        // added alongside a till name.
        string cajaInfo = !string.IsNullOrWhiteSpace(_sesion.CajaNombre) ? $"{_sesion.CajaNombre} ({_sesion.SucursalNombre})" : "esta caja";
        string msg = (TieneTerminalPagoVinculada
            ? $"¿Deseas cambiar la terminal física asignada a este equipo?\n\n" +
              $"• Nueva terminal: {detalle}\n" +
              $"• Identificador (Device ID): {TerminalSeleccionada.DeviceId}\n" +
              $"• Asignar a: {cajaInfo}\n\n" +
              "Al confirmar, la terminal física se configurará automáticamente en Modo Punto de Venta (PDV) para recibir los cobros procesados en esta computadora."
            : $"¿Deseas vincular esta terminal física a este equipo de venta?\n\n" +
              $"• Terminal: {detalle}\n" +
              $"• Identificador (Device ID): {TerminalSeleccionada.DeviceId}\n" +
              $"• Asignar a: {cajaInfo}\n\n" +
              "Al vincularla, la terminal física se configurará automáticamente en Modo Punto de Venta (PDV) y recibirá los cobros procesados en esta computadora.")
            + "\n\n[NOTA OPERATIVA IMPORTANTE]\nEn terminales Point Smart (Android), si la pantalla física no cambia a modo integrado o no recibe cobros de inmediato, mantén presionado el botón de encendido 5 segundos para REINICIARLA (o apaga y enciende su Wi-Fi). Esto hace que la terminal descargue el nuevo modo desde Mercado Pago.";

        bool confirmar = ConfirmarAccion(
            TieneTerminalPagoVinculada ? "Cambiar Terminal Point Asignada" : "Vincular Terminal Point a esta Caja",
            msg,
            false,
            TieneTerminalPagoVinculada ? "Cambiar Terminal" : "Vincular a esta Caja",
            "Cancelar",
            SymbolRegular.Link24);

        if (!confirmar) return;

        // Must be read before TerminalDeviceId is overwritten below. With "A" linked and "B"
        // picked, the result is "A". Picking "A" again gives null, so the same device is not sent
        // STANDALONE while it is also being set to PDV.
        string? deviceIdPrevio = TieneTerminalPagoVinculada && TerminalDeviceId != TerminalSeleccionada.DeviceId
            ? TerminalDeviceId
            : null;

        // A null DeviceId is stored as empty, which makes the PDV step below skip the cloud call.
        TerminalDeviceId = TerminalSeleccionada.DeviceId ?? string.Empty;
        TerminalNombre = TerminalSeleccionada.Nombre ?? string.Empty;
        NotificarCambiosVinculacion();
        // Saving comes before both cloud steps, so a failed or skipped mode switch never undoes
        // the local link.
        await AutoGuardarOpcionesAsync("Terminal Point vinculada a esta caja exitosamente.");

        // Paso 1: Liberar la terminal anterior si estaba vinculada y era distinta
        if (!string.IsNullOrWhiteSpace(deviceIdPrevio) && !string.IsNullOrWhiteSpace(TokenMercadoPago))
        {
            // The adapter comes from the currently configured provider; a missing factory or a
            // null adapter silently skips the release.
            var adaptadorPrevio = _fabricaTerminal?.ObtenerAdaptador(TerminalProveedor);
            if (adaptadorPrevio != null)
            {
                // Started and not awaited, so releasing the old device neither delays the PDV
                // switch nor affects the success message; its result is never checked.
                _ = Task.Run(async () =>
                {
                    await adaptadorPrevio.CambiarModoOperacionAsync(TokenMercadoPago.Trim(), deviceIdPrevio, "STANDALONE", ModoSandbox);
                });
            }
        }

        // Paso 2: Cambiar el dispositivo recién seleccionado a modo PDV
        bool exitoNube = false;
        // With no token or no device ID, the switch is not attempted and exitoNube stays false.
        if (!string.IsNullOrWhiteSpace(TokenMercadoPago) && !string.IsNullOrWhiteSpace(TerminalDeviceId))
        {
            var adaptador = _fabricaTerminal?.ObtenerAdaptador(TerminalProveedor);
            if (adaptador != null)
            {
                // Only this call decides which confirmation is shown; the background release above
                // has no effect on it.
                var res = await adaptador.CambiarModoOperacionAsync(TokenMercadoPago.Trim(), TerminalDeviceId, "PDV", ModoSandbox);
                exitoNube = res.IsExito;
            }
        }

        // A false value covers both a failed call and a call never attempted; either way the user
        // sees the same neutral "assigned to this till" notice.
        if (exitoNube)
        {
            MostrarNotificacion($"[OK] Mercado Pago confirmó la vinculación: Terminal '{TerminalNombre}' activa en Modo Punto de Venta (PDV).", false);
            MostrarAvisoAccion(
                "Terminal Vinculada en Mercado Pago",
                $"La terminal '{TerminalNombre}' quedó asignada a esta caja en Modo Punto de Venta (PDV).\n\n" +
                "PASO OPERATIVO RECOMENDADO:\nSi la pantalla física de tu Point Smart sigue mostrando el teclado de $0.00 o no reacciona al cobrar:\n\n" +
                "1. Mantén presionado el botón de encendido 5 segundos y selecciona 'Reiniciar' (o apaga y vuelve a encender su Wi-Fi).\n" +
                "2. Al reiniciar, la terminal cargará la nueva configuración y recibirá todos los cobros automáticamente.",
                SymbolRegular.CheckmarkCircle24);
        }
        else
        {
            MostrarNotificacion($"[OK] Terminal '{TerminalNombre}' vinculada a esta caja.", false);
            MostrarAvisoAccion(
                "Terminal Asignada a esta Caja",
                $"La terminal '{TerminalNombre}' quedó asignada a esta caja.\n\n" +
                "Si la terminal física no responde al cobrar con tarjeta, mantén presionado el botón de encendido 5 segundos para REINICIARLA (o apaga y vuelve a encender su Wi-Fi) para sincronizar su estado con Mercado Pago.",
                SymbolRegular.Info24);
        }
    }

    /// <summary>
    /// Unlinking clears the local fields first, saves, then asks the provider to return the device
    /// to STANDALONE. The wording of the outcome depends on whether that call succeeds and whether
    /// the server gave a reason.
    /// </summary>
    [RelayCommand]
    public async Task DesvincularTerminalAsync()
    {
        // Does nothing when no terminal is linked, so no dialog appears.
        if (!TieneTerminalPagoVinculada) return;

        // Shows "Name (ID)" when a name exists; otherwise just the device ID.
        string terminalTexto = !string.IsNullOrWhiteSpace(TerminalNombre) ? $"{TerminalNombre} ({TerminalDeviceId})" : TerminalDeviceId;
        string cajaInfo = !string.IsNullOrWhiteSpace(_sesion.CajaNombre) ? $"{_sesion.CajaNombre} ({_sesion.SucursalNombre})" : "esta caja";
        
        bool confirmar = ConfirmarAccion(
            "Desvincular Terminal Point",
            $"¿Deseas desvincular la terminal física asignada a este equipo?\n\n" +
            $"• Terminal actual: {terminalTexto}\n" +
            $"• Caja / Equipo: {cajaInfo}\n\n" +
            "Al desvincularla:\n• Esta computadora ya no enviará solicitudes de cobro a esta terminal.\n• La terminal física regresará automáticamente a Modo Autónomo (Manual) para que puedas cobrar desde su propio teclado si lo necesitas.\n\n" +
            "[NOTA OPERATIVA IMPORTANTE]\nSi la pantalla física de tu Point Smart sigue bloqueada o en espera del sistema, mantén presionado el botón de encendido 5 segundos para REINICIARLA (o apaga y enciende su Wi-Fi) para volver a cobrar desde su propio teclado.",
            true,
            "Desvincular Terminal",
            "Mantener Vinculada",
            SymbolRegular.LinkDismiss24
        );

        if (!confirmar) return;

        // The ID is copied before the fields are cleared, because the cloud call below still needs
        // to know which device to release.
        string deviceIdADesvincular = TerminalDeviceId;
        TerminalDeviceId = string.Empty;
        TerminalNombre = string.Empty;
        // Clearing the selection too means the list no longer points at the released terminal.
        TerminalSeleccionada = null;
        NotificarCambiosVinculacion();

        // The local unlink is saved before contacting Mercado Pago and stays in place even if that
        // call fails.
        await AutoGuardarOpcionesAsync("Terminal Point desvinculada de esta caja.");

        // Intentar forzar regreso a modo manual (STANDALONE) en Mercado Pago al desvincular
        bool exitoNube = false;
        string mensajeServidor = string.Empty;

        // Skipped when there is no token or the captured ID is blank; that leads to the plain
        // "unlinked" message.
        if (!string.IsNullOrWhiteSpace(TokenMercadoPago) && !string.IsNullOrWhiteSpace(deviceIdADesvincular))
        {
            var adaptador = _fabricaTerminal?.ObtenerAdaptador(TerminalProveedor);
            if (adaptador != null)
            {
                var res = await adaptador.CambiarModoOperacionAsync(TokenMercadoPago.Trim(), deviceIdADesvincular, "STANDALONE", ModoSandbox);
                exitoNube = res.IsExito;
                // A server message is kept only on failure, so it can be shown as a warning.
                if (!res.IsExito)
                {
                    mensajeServidor = res.Mensaje;
                }
            }
        }

        if (exitoNube)
        {
            MostrarNotificacion("[OK] Mercado Pago confirmó la desvinculación: La terminal quedó en modo manual (STANDALONE).", false);
            MostrarAvisoAccion(
                "Terminal Desvinculada con Éxito",
                $"La terminal '{terminalTexto}' fue liberada en Mercado Pago y regresó a Modo Manual (STANDALONE).\n\n" +
                "PASO OPERATIVO RECOMENDADO:\nSi la pantalla física de tu Point Smart aún dice 'Inicia desde el punto de venta' o no muestra el teclado:\n\n" +
                "1. Mantén presionado el botón de encendido 5 segundos y selecciona 'Reiniciar' (o apaga y vuelve a encender su Wi-Fi).\n" +
                "2. Al reiniciar, la terminal cargará el modo manual y mostrará su teclado numérico habitual para cobros directos.",
                SymbolRegular.CheckmarkCircle24);
        }
        else
        {
            // A failure that returns a blank message falls through to the neutral notice, the same
            // as when no call was made.
            if (!string.IsNullOrWhiteSpace(mensajeServidor))
            {
                MostrarNotificacion($"[AVISO] Terminal desvinculada en GalneRen, pero Mercado Pago reportó: {mensajeServidor}", true);
                MostrarAvisoAccion(
                    "Terminal Desvinculada Localmente",
                    $"La terminal se desvinculó de este equipo de venta, pero Mercado Pago reportó:\n\n• {mensajeServidor}\n\n" +
                    "Para asegurar que la terminal física vuelva a modo manual, reiníciala manteniendo presionado el botón de encendido 5 segundos.",
                    SymbolRegular.Warning24);
            }
            else
            {
                MostrarNotificacion("[OK] Se desvinculó la terminal de cobro de esta caja.", false);
                MostrarAvisoAccion(
                    "Terminal Desvinculada",
                    "Se desvinculó la terminal de cobro de esta caja.\n\nSi la terminal física no muestra su teclado de cobro manual, mantén presionado su botón de encendido 5 segundos para reiniciarla.",
                    SymbolRegular.Info24);
            }
        }
    }

    /// <summary>
    /// Raises PropertyChanged for each listed name so the bindings re-read the link state. Both
    /// commands call it right after writing the terminal fields. Any new property that depends on
    /// those fields has to be added here, or the view will show stale values.
    /// </summary>
    private void NotificarCambiosVinculacion()
    {
        OnPropertyChanged(nameof(TieneTerminalPagoVinculada));
        OnPropertyChanged(nameof(TieneTerminalSeleccionada));
        OnPropertyChanged(nameof(EsMismaTerminalVinculada));
        OnPropertyChanged(nameof(PuedeGuardarVinculacion));
        OnPropertyChanged(nameof(TextoBotonVincular));
        OnPropertyChanged(nameof(TerminalSeleccionadaDetalleTexto));
        OnPropertyChanged(nameof(TerminalSeleccionadaIdTexto));
        OnPropertyChanged(nameof(TerminalNombreTexto));
        OnPropertyChanged(nameof(DispositivoIdTexto));
        OnPropertyChanged(nameof(EstadoTerminalBancoTexto));
        OnPropertyChanged(nameof(VarianteEstadoTerminalBanco));
        OnPropertyChanged(nameof(IconoEstadoTerminalBanco));
        OnPropertyChanged(nameof(TerminalActualTexto));
    }

    /// <summary>
    /// These flags are all derived from one value; EsImpresoraActiva and EsImpresoraDesactivada are
    /// always opposites.
    /// </summary>
    public bool EsImpresoraWindows => TipoConexionImpresora == TipoConexionImpresora.WindowsSpooler;
    public bool EsImpresoraRed => TipoConexionImpresora == TipoConexionImpresora.RedTcp;
    public bool EsImpresoraActiva => TipoConexionImpresora != TipoConexionImpresora.Ninguna;
    public bool EsImpresoraDesactivada => TipoConexionImpresora == TipoConexionImpresora.Ninguna;

    /// <summary>
    /// Any mode value not listed gives an empty explanation rather than an exception.
    /// </summary>
    public string ExplicacionModoImpresionVenta => ModoImpresionVenta switch
    {
        ModoImpresionTicketVenta.Automatico => "El ticket se imprimirá de forma automática e inmediata tan pronto como se confirme el cobro.",
        ModoImpresionTicketVenta.Preguntar => "Al generar la venta, se preguntará en pantalla si desea imprimir con atajos rápidos ([Enter] = Imprimir, [Esc] = Omitir).",
        ModoImpresionTicketVenta.Desactivado => "No se emitirá ticket automáticamente. Si el cliente lo requiere, podrá reimprimirse desde el Historial de Ventas.",
        _ => string.Empty
    };

    /// <summary>
    /// Works like the sale explanation: a value not listed gives an empty string.
    /// </summary>
    public string ExplicacionModoImpresionInventario => ModoImpresionInventario switch
    {
        ModoImpresionInventario.Automatico => "El comprobante térmico con líneas de firma se imprimirá de inmediato y de forma automática al aplicar el ajuste.",
        ModoImpresionInventario.Preguntar => "Al registrar una entrada o salida, se preguntará en pantalla si deseas imprimir el comprobante con firmas ([Enter] = Imprimir, [Esc] = Omitir).",
        ModoImpresionInventario.Desactivado => "No se emitirá comprobante en papel automáticamente para ahorrar papel térmico en tienda.",
        _ => string.Empty
    };

    /// <summary>
    /// Copies the shared editor text back into the stored pair for the given type. Cash movements
    /// and inventory movements write the same Movimiento fields, so saving either one overwrites
    /// the other's template.
    /// </summary>
    public void GuardarPlantillaActiva(TipoComprobanteTicket tipo)
    {
        switch (tipo)
        {
            case TipoComprobanteTicket.Venta:
                EncabezadoVenta = EncabezadoTicket;
                PieVenta = PieTicket;
                break;
            case TipoComprobanteTicket.CorteCaja:
                EncabezadoCorte = EncabezadoTicket;
                PieCorte = PieTicket;
                break;
            case TipoComprobanteTicket.MovimientoCaja:
            case TipoComprobanteTicket.MovimientoInventario:
                EncabezadoMovimiento = EncabezadoTicket;
                PieMovimiento = PieTicket;
                break;
            case TipoComprobanteTicket.ValeEnvase:
                EncabezadoValeEnvase = EncabezadoTicket;
                PieValeEnvase = PieTicket;
                break;
        }
    }

    /// <summary>
    /// Fills the shared editor pair and its title from the stored fields for the type. Both
    /// movement types load the same Movimiento text and differ only in title. A type not listed
    /// leaves the editor and title as they were.
    /// </summary>
    public void CargarPlantillaActiva(TipoComprobanteTicket tipo)
    {
        // While the editor is being filled, header and footer still belong to different
        // templates; the change hooks skip writing them back until both are set.
        _cargandoPlantilla = true;
        switch (tipo)
        {
            case TipoComprobanteTicket.Venta:
                EncabezadoTicket = EncabezadoVenta;
                PieTicket = PieVenta;
                TituloPlantillaActiva = "Ticket de Venta al Público";
                break;
            case TipoComprobanteTicket.CorteCaja:
                EncabezadoTicket = EncabezadoCorte;
                PieTicket = PieCorte;
                TituloPlantillaActiva = "Ticket de Corte de Caja (X y Z)";
                break;
            case TipoComprobanteTicket.MovimientoCaja:
                EncabezadoTicket = EncabezadoMovimiento;
                PieTicket = PieMovimiento;
                TituloPlantillaActiva = "Comprobante de Movimiento de Caja";
                break;
            case TipoComprobanteTicket.MovimientoInventario:
                EncabezadoTicket = EncabezadoMovimiento;
                PieTicket = PieMovimiento;
                TituloPlantillaActiva = "Comprobante de Movimiento de Almacén";
                break;
            case TipoComprobanteTicket.ValeEnvase:
                EncabezadoTicket = EncabezadoValeEnvase;
                PieTicket = PieValeEnvase;
                TituloPlantillaActiva = "Vale de Envase Retornable";
                break;
        }
        // Reset only after both header and footer have been assigned.
        _cargandoPlantilla = false;
    }

    /// <summary>
    /// Set only inside CargarPlantillaActiva, around the switch; everywhere else it is false.
    /// </summary>
    private bool _cargandoPlantilla;

    // Cajón
    public bool EsCajonActivo => CajonHabilitado;
    /// <summary>
    /// The drawer flags are always opposites, both read from CajonHabilitado.
    /// </summary>
    public bool EsCajonDesactivado => !CajonHabilitado;

    // Báscula
    public bool EsBasculaActiva => TipoBascula != TipoBascula.Ninguna;
    /// <summary>
    /// The scale flags all come from TipoBascula. Active and disabled are always opposites, and the
    /// serial and simulator flags each check for one specific type.
    /// </summary>
    public bool EsBasculaDesactivada => TipoBascula == TipoBascula.Ninguna;
    public bool EsBasculaSerial => TipoBascula == TipoBascula.SerialCOM;
    public bool EsBasculaSimulador => TipoBascula == TipoBascula.Simulador;
}
