/*
 * Validates a checkout and records the sale, in this order: the charge permission, the payment
 * rules for combined or single payment, credit availability, and the license check. After those
 * checks it may divert to bank-terminal authorization, run an electronic service transaction, send
 * a DtoCobroVenta to the sale service, and then do the follow-up work. The field
 * _transaccionAprobadaTerminal links the steps. While it is null, an eligible single payment stops
 * after starting the terminal charge. Once it is set, the charge goes through, and the field is
 * cancelled on service failure or audited and cleared after a successful sale.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging.Abstractions;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios.ServiciosElectronicos;
using Serilog;
using GalneRen.Datos.Repositorios;
using static GalneRen.Nucleo.Dominio.Entidades.ConfiguracionImpresora;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaModalCobro : ModeloVistaBase
{
    /// <summary>
    /// Every validation failure returns before EstaProcesando is set, so a rejected attempt never
    /// leaves the modal marked busy. Every path after that point goes through the finally block
    /// that clears the flag.
    /// </summary>
    private async Task RegistrarCobroAsync()
    {
        // Permission checks apply only to an authenticated session. When EstaAutenticado is false,
        // this check and the credit-permission checks below are skipped.
        if (_sesion.EstaAutenticado && !_sesion.TienePermiso("ventas.cobrar"))
        {
            MostrarError("Tu perfil no cuenta con permiso para procesar y cobrar ventas.");
            return;
        }

        // In combined mode, single-mode state such as EsEfectivo and MontoRecibidoEfectivo is
        // ignored, and only the PagosCombinados list is validated.
        if (EsModoCombinado)
        {
            // Modo pago combinado: validar que el total pagado cubra el total a cobrar
            if (PagosCombinados.Count == 0)
            {
                MostrarError("Debe agregar al menos un pago en el modo combinado.");
                return;
            }

            // Limitar combinado a máximo 2 pagos
            if (PagosCombinados.Count > 2)
            {
                MostrarError("El pago mixto solo permite un máximo de 2 métodos de pago.");
                return;
            }

            // The combined payments must cover the total. For example, with Total 500, payments of
            // 300 and 250 give 550 and pass, while 300 and 150 give 450 and fail with 50 missing.
            if (TotalPagadoCombinado < Total)
            {
                MostrarError($"El total pagado (${TotalPagadoCombinado:F2}) es menor al total a cobrar (${Total:F2}). Faltan ${MontoRestanteCombinado:F2}.");
                return;
            }

            // Regla: la suma de pagos sin cambio no puede exceder el total a cobrar
            if (TotalSinCambioCombinado > Total)
            {
                MostrarError($"Los pagos sin cambio (${TotalSinCambioCombinado:F2}) no pueden exceder el total a cobrar (${Total:F2}).");
                return;
            }

            // Validar crédito disponible ANTES de cobrar si alguna forma de pago es Crédito
            var montoCreditoCombinado = PagosCombinados
                .Where(p => p.EsCredito)
                .Sum(p => p.Monto);

            // When there is no credit entry, the sum is 0, and the permission, client and
            // credit-limit checks are all skipped.
            if (montoCreditoCombinado > 0)
            {
                if (_sesion.EstaAutenticado && !_sesion.TienePermiso("clientes.otorgar_credito"))
                {
                    MostrarError("Tu perfil no cuenta con permiso para otorgar ventas a crédito.");
                    return;
                }

                if (ClienteSeleccionado == null)
                {
                    MostrarError("Debe seleccionar un cliente para realizar la parte a crédito.");
                    return;
                }

                // Any failure message from the credit service is shown as given, and nothing is
                // charged.
                var resultadoCredito = await _servicioCliente.ValidarCreditoDisponibleAsync(
                    ClienteSeleccionado.ClienteId, montoCreditoCombinado);

                if (!resultadoCredito.IsExito)
                {
                    MostrarError(resultadoCredito.Mensaje);
                    return;
                }
            }
        }
        else
        {
            // Modo pago individual (comportamiento original)
            if (EsEfectivo && MontoRecibidoEfectivo < Total)
            {
                MostrarError($"El monto recibido (${MontoRecibidoEfectivo:F2}) es menor al total (${Total:F2}).");
                return;
            }

            // Validar crédito disponible de antemano para el modo simple
            if (EsCredito)
            {
                if (_sesion.EstaAutenticado && !_sesion.TienePermiso("clientes.otorgar_credito"))
                {
                    MostrarError("Tu perfil no cuenta con permiso para otorgar ventas a crédito.");
                    return;
                }

                if (ClienteSeleccionado == null)
                {
                    MostrarError("Debe seleccionar un cliente para realizar la venta a crédito.");
                    return;
                }

                var resultadoCredito = await _servicioCliente.ValidarCreditoDisponibleAsync(
                    ClienteSeleccionado.ClienteId, Total);

                if (!resultadoCredito.IsExito)
                {
                    MostrarError(resultadoCredito.Mensaje);
                    return;
                }
            }
        }

        // The license check runs only when a license service was provided, and it is called with
        // 0. A denial is logged with its technical detail and shown with a [BLOQUEO] prefix.
        if (_servicioLicencia != null)
        {
            var resultadoDemo = _servicioLicencia.ValidarPermisoCobro(0);
            if (!resultadoDemo.IsExito)
            {
                Log.Warning("[Cobro] Validación de cobro/licencia denegada: {Mensaje}. Detalle: {Detalle}", 
                    resultadoDemo.Mensaje, resultadoDemo.DetalleTecnico);
                MostrarError($"[BLOQUEO] {resultadoDemo.Mensaje}");
                return;
            }
        }

        // Autorización Previa de Operaciones Bancarias
        if (!EsModoCombinado && DebeCobrarConTerminal(FormaPagoActiva) && _transaccionAprobadaTerminal == null && UsarTerminalIntegrada)
        {
            await IniciarCobroTerminalAsync(Total);
            return;
        }

        // The busy flag is set only after all validations pass. The finally block at the end
        // resets it on every outcome.
        EstaProcesando = true;
        TieneError = false;

        try
        {
            // Recargas telefónicas y pago de servicios
            if (SolicitudServicio != null && _servicioServiciosElectronicos != null)
            {
                // The payment form is sent as "combinado" in combined mode. Otherwise the active
                // form's key is used, falling back to the description of the selected enum value
                // when no active form exists.
                SolicitudServicio.FormaPago = EsModoCombinado ? "combinado" : (FormaPagoActiva?.Clave ?? FormaPagoSeleccionada.ObtenerDescripcion());
                // The cashier's reference wins whenever it is not null, even if it is empty. The
                // terminal authorization code is used only when ReferenciaPago is null.
                SolicitudServicio.ReferenciaPago = ReferenciaPago ?? _transaccionAprobadaTerminal?.CodigoAutorizacion;
                var resultadoServicio = await _servicioServiciosElectronicos.EjecutarTransaccionAsync(SolicitudServicio);
                
                // The transaction counts as failed if the result is unsuccessful, carries no data,
                // or carries data whose Exito is false.
                if (!resultadoServicio.IsExito || resultadoServicio.Datos == null || resultadoServicio.Datos.Exito == false)
                {
                    EstaProcesando = false;
                    // An already approved terminal charge is cancelled because the service was not
                    // applied. The field is then cleared so a retry starts a new authorization.
                    if (_transaccionAprobadaTerminal != null)
                    {
                        await CancelarCobroTerminalAsync();
                        _transaccionAprobadaTerminal = null;
                    }
                    
                    // The message comes from the first non-blank source: the provider's data
                    // message, then the result message, then a fixed generic text.
                    string errorMsg = !string.IsNullOrWhiteSpace(resultadoServicio.Datos?.Mensaje)
                        ? resultadoServicio.Datos.Mensaje
                        : !string.IsNullOrWhiteSpace(resultadoServicio.Mensaje)
                            ? resultadoServicio.Mensaje
                            : "El operador no pudo procesar la solicitud.";
                    
                    // Ocultar errores técnicos de SQL, stack traces o mensajes de base de datos
                    if (errorMsg.Contains("SQL", StringComparison.OrdinalIgnoreCase) || 
                        errorMsg.Contains("Column unknown", StringComparison.OrdinalIgnoreCase) ||
                        errorMsg.Contains("Exception", StringComparison.OrdinalIgnoreCase) ||
                        errorMsg.Contains("Error interno", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMsg = $"El sistema de recargas para {SolicitudServicio.Operador} no está disponible en este momento. Intenta nuevamente más tarde.";
                    }

                    // The ending of the message depends on how the customer paid. An
                    // integrated-terminal card gets a request to cancel on the terminal. A card, a
                    // transfer or any reference only states that nothing was charged. Everything
                    // else is treated as cash to be returned.
                    if (EsTarjeta && TieneTerminalVinculada && UsarTerminalIntegrada)
                    {
                        MostrarError($"[RECARGA NO APLICADA] {errorMsg}\n\nNo se realizó ningún cobro en caja. Cancela la operación en la terminal bancaria.");
                    }
                    else if (EsTarjeta || EsTransferencia || !string.IsNullOrWhiteSpace(ReferenciaPago))
                    {
                        MostrarError($"[RECARGA NO APLICADA] {errorMsg}\n\nNo se realizó ningún cobro en caja.");
                    }
                    else
                    {
                        MostrarError($"[RECARGA NO APLICADA] {errorMsg}\n\nNo se realizó ningún cobro en caja. Devuelve el efectivo al cliente.");
                    }
                    return;
                }
                else
                {
                    // Adjuntar el PIN, folio o referencia del operador a las notas de la venta (certificación de Telecom)
                    var autorizacion = resultadoServicio.Datos.FolioProveedor ?? resultadoServicio.Datos.AutorizacionProveedor;
                    if (!string.IsNullOrWhiteSpace(autorizacion))
                    {
                        var refOperador = $"[Aut {SolicitudServicio.Operador}: {autorizacion}]";
                        ReferenciaPago = string.IsNullOrWhiteSpace(ReferenciaPago) ? refOperador : $"{ReferenciaPago} {refOperador}";
                    }
                }
            }

            // Construir pagos multi-forma
            List<DtoPagoCobro>? pagosDto = null;
            if (EsModoCombinado)
            {
                pagosDto = PagosCombinados.Select(p => new DtoPagoCobro
                {
                    ClaveFormaPago = p.Clave,
                    NombreFormaPago = p.Nombre,
                    Monto = p.Monto,
                    PermiteCambio = p.PermiteCambio,
                    EsCredito = p.EsCredito,
                    Referencia = p.Referencia
                }).ToList();
            }

            // In combined mode, the main form is Efectivo when the first change-allowing payment
            // has a non-null FormaPago.Clave. If no payment allows change, the ?. gives null and
            // FormaPagoSeleccionada is used.
            var formaPagoEnum = EsModoCombinado
                ? PagosCombinados.FirstOrDefault(p => p.PermiteCambio)?.FormaPago.Clave is not null
                    ? FormaPago.Efectivo : FormaPagoSeleccionada
                : FormaPagoSeleccionada;

            // Usar PermiteCambio de la forma de pago seleccionada (dato del maestro)
            var permiteCambio = !EsModoCombinado
                ? FormaPagoActiva?.PermiteCambio ?? FormaPagoSeleccionada == FormaPago.Efectivo
                : PagosCombinados.Any(p => p.PermiteCambio);

            var montoRecibido = EsModoCombinado
                ? TotalPagadoCombinado
                : MontoRecibidoEfectivo;

            // Names are deduplicated, so two payments of the same form show once. For example, two
            // cash entries and one card entry give "Efectivo + Tarjeta".
            var nombreFormaPago = EsModoCombinado
                ? string.Join(" + ", PagosCombinados.Select(p => p.Nombre).Distinct())
                : FormaPagoActiva?.Nombre;

            // Without a selected client, ClienteId is null and the sale is named "PÚBLICO EN
            // GENERAL".
            var cobro = new DtoCobroVenta
            {
                Items = Items,
                Subtotal = Subtotal,
                Descuento = Descuento,
                DescuentoGlobal = DescuentoGlobal,
                Total = Total,
                FormaPagoPrincipal = formaPagoEnum,
                ClaveFormaPago = EsModoCombinado ? "combinado" : FormaPagoActiva?.Clave,
                NombreFormaPago = nombreFormaPago,
                PermiteCambio = permiteCambio,
                MontoRecibido = montoRecibido,
                ReferenciaPago = ReferenciaPago,
                ClienteId = ClienteSeleccionado?.ClienteId,
                ClienteNombre = ClienteSeleccionado?.Nombre ?? "PÚBLICO EN GENERAL",
                ListaPrecioId = ListaPrecioId,
                ListaPrecioNombre = ListaPrecioNombre,
                Pagos = pagosDto
            };

            var resultado = await _servicioVenta.ProcesarVentaAsync(cobro);

            if (resultado.IsExito && resultado.Datos is not null)
            {
                var ticketCobrado = resultado.Datos;

                // AUDITORÍA Y LOG PERMANENTE: Registrar transacción bancaria confirmada del terminal
                if (_transaccionAprobadaTerminal != null && _repositorioTransacciones != null)
                {
                    _transaccionAprobadaTerminal.TicketId = ticketCobrado.TicketId;
                    try
                    {
                        await _repositorioTransacciones.RegistrarTransaccionAsync(_transaccionAprobadaTerminal);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Error al registrar auditoría de transacción bancaria de terminal.");
                    }
                    finally
                    {
                        _transaccionAprobadaTerminal = null;
                    }
                }

                // In-memory stock is reduced from the ticket lines returned by the service, not
                // from the modal's Items. This keeps it in step with what was actually recorded.
                ModeloVistaCobro.DescontarStockEnMemoria(ticketCobrado.Partidas);
                InvalidarCacheClientes();

                // Abrir cajón INMEDIATAMENTE con los datos ya disponibles del resultado,
                // sin esperar a la primera pregunta al usuario. Fire-and-forget.
                if (permiteCambio)
                {
                    _ = Task.Run(async () =>
                    {
                        return await _servicioCajon.AbrirCajonAsync();
                    });
                }

                // Identificar y registrar en segundo plano el vale de envases para partidas de garantía
                var partidasGarantia = ticketCobrado.Partidas.Where(p => p.EsDepositoGarantia).ToList();
                if (partidasGarantia.Count > 0 && _servicioEnvases != null)
                {
                    try
                    {
                        // The voucher validity in days comes from the business configuration
                        // before the loan is built.
                        int diasPlazo = await _servicioEnvases.ObtenerDiasVigenciaConfiguradosAsync(_sesion.NegocioId);

                        // Each unit price is converted to cents for the loan line. The product and
                        // its returnable origin are kept separate.
                        var itemsPrestamo = partidasGarantia.Select(p => new DtoPartidaPrestamoEnvase(
                            p.ProductoId,
                            p.ProductoRetornableOrigenId,
                            p.Nombre,
                            p.Cantidad,
                            GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.APrecioCentavos(p.PrecioUnitario)
                        )).ToList();

                        var dtoPrestamo = new DtoRegistrarPrestamoEnvase(
                            NegocioId: _sesion.NegocioId,
                            SucursalId: _sesion.SucursalId,
                            CajaId: _sesion.CajaId,
                            UsuarioId: _sesion.UsuarioId,
                            TicketVentaId: ticketCobrado.TicketId,
                            DiasVigencia: diasPlazo,
                            Partidas: itemsPrestamo,
                            Observaciones: $"Emitido desde Venta {ticketCobrado.Folio}"
                        );

                        // A registered loan is printed in the background. A rejection is logged
                        // and shown as a notice, and the sale is kept.
                        var resultadoPrestamo = await _servicioEnvases.RegistrarPrestamoAsync(dtoPrestamo);
                        if (resultadoPrestamo.IsExito && resultadoPrestamo.Datos != null)
                        {
                            var prestamo = resultadoPrestamo.Datos;
                            // Imprimir vale de préstamo en segundo plano
                            _ = Task.Run(() => ImprimirValeEnvaseAutomaticoAsync(prestamo, ticketCobrado, partidasGarantia));
                        }
                        else
                        {
                            Serilog.Log.Error("Fallo al registrar vale de envases para ticket {Folio}: {Error}", ticketCobrado.Folio, resultadoPrestamo.Mensaje);
                            // Notificar al cajero sin revertir: el ticket ya está confirmado y es fiscalmente válido.
                            // La fianza de envases puede regularizarse posteriormente desde el módulo de garantía.
                            MostrarError($"[AVISO] La venta se cobró (Ticket {ticketCobrado.Folio}), pero no se pudo registrar el vale de envases: {resultadoPrestamo.Mensaje}. Por favor regularice la fianza desde el módulo de envases.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Excepción inesperada al persistir vale de envases en cobro de ticket {Folio}", ticketCobrado.Folio);
                        // Notificar al cajero sin revertir: el ticket ya está confirmado y es fiscalmente válido.
                        MostrarError($"[AVISO] La venta se cobró (Ticket {ticketCobrado.Folio}), pero ocurrió un error al registrar el vale de envases: {ex.Message}. Regularice la fianza desde el módulo de envases.");
                    }
                }

                // Respetar la configuración de impresión del ticket de venta
                var modoImpresion = ModoImpresion ?? _modoImpresionCache;
                if (modoImpresion == null && _servicioConfiguracion != null && _sesion != null)
                {
                    try
                    {
                        var resultadoConfiguracion = await _servicioConfiguracion.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                        if (resultadoConfiguracion.IsExito && resultadoConfiguracion.Datos != null)
                        {
                            modoImpresion = resultadoConfiguracion.Datos.Impresora.ModoImpresionVenta;
                            _modoImpresionCache = modoImpresion;
                        }
                    }
                    catch
                    {
                        // Si no se puede leer la configuración se usa el modo por defecto
                    }
                }
                // When nothing produced a mode, printing defaults to Automatico.
                modoImpresion ??= ModoImpresionTicketVenta.Automatico;
                Serilog.Log.Information("[Cobro] Venta {Folio} procesada con éxito por total de {Total:C2}. Modo impresión: {Modo}", ticketCobrado.Folio, ticketCobrado.Total, modoImpresion);

                // The ticket is printed in the background and the sale finishes right away. A
                // print failure is logged and shown as a notice.
                if (modoImpresion == ModoImpresionTicketVenta.Automatico)
                {
                    // Imprimir en segundo plano y finalizar la venta sin preguntar al cajero
                    _ = Task.Run(() => ImprimirTicketVentaAutomaticoAsync(ticketCobrado));

                    EstaProcesando = false;
                    VentaFinalizada?.Invoke(ticketCobrado);
                }
                else if (modoImpresion == ModoImpresionTicketVenta.Preguntar)
                {
                    TicketCobradoPendiente = ticketCobrado;
                    MostrarPreguntaImpresion = true;
                }
                else
                {
                    // Solo guardar y preparar venta, la impresión es responsabilidad del usuario desde el historial
                    EstaProcesando = false;
                    VentaFinalizada?.Invoke(ticketCobrado);
                }
            }
            else
            {
                // A rejection from the sale service is logged with its technical detail. Only the
                // service's message is shown to the cashier.
                Log.Error("Fallo al registrar venta desde modal de cobro: {Mensaje} | Detalle técnico: {Detalle}", 
                    resultado.Mensaje, resultado.DetalleTecnico ?? "N/A");
                MostrarError(resultado.Mensaje);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al registrar cobro: {Message}", ex.Message);
            MostrarError($"Error al registrar cobro: {ex.Message}");
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    /// <summary>
    /// The toolkit generates ConfirmarCobroCommand from this method, so the view's confirm action
    /// runs the whole charge flow above.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmarCobroAsync() => await RegistrarCobroAsync();
}
