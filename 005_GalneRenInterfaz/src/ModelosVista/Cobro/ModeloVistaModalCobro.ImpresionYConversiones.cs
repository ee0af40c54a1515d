/*
 * Handles what the payment modal does after a sale: it opens the cash drawer, prints the sale
 * ticket and the container deposit voucher, fills bound collections of payment methods and
 * clients, and maps payment and ticket items into DTOs. The print methods share _negocioCache and
 * _sucursalCache, which they fill from the business repository before calling the print service,
 * and they print only when both are non-null. A failed print result is shown as a warning on the
 * UI thread, and exceptions are logged with Serilog rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaModalCobro : ModeloVistaBase
{
    private async Task<ResultadoOperacion<bool>> AbrirCajonAutomaticoAsync()
    {
        // Passes null for both arguments and returns the drawer service's result unchanged to the
        // caller.
        return await _servicioCajon.AbrirCajonAsync(null, null);
    }

    private async Task ImprimirTicketVentaAutomaticoAsync(DtoTicketCobrado ticketCobrado)
    {
        try
        {
            // The business record is fetched again on every ticket print, but the branch is loaded
            // only once and then reused from the cache.
            _negocioCache = await _repositorioNegocio.ObtenerNegocioAsync();
            if (_sucursalCache == null)
                _sucursalCache = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();

            // If either record is missing, nothing is printed and no message is shown.
            if (_negocioCache != null && _sucursalCache != null)
            {
                var resImp = await _servicioImpresion.ImprimirTicketVentaAsync(
                    ticketCobrado, _negocioCache, _sucursalCache);

                if (!resImp.IsExito)
                {
                    // Shows the warning on the UI thread through the dispatcher, and the ?. skips
                    // it when no WPF application is running.
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                        MostrarError($"[AVISO] No se pudo imprimir el ticket: {resImp.Mensaje}"));
                }
            }
        }
        catch (Exception ex)
        {
            // The exception stops here, so a printing problem never reaches the code that
            // completed the sale.
            Serilog.Log.Error(ex, "Error al imprimir ticket de venta automático");
        }
    }

    private async Task ImprimirValeEnvaseAutomaticoAsync(PrestamoEnvase prestamo, DtoTicketCobrado ticketCobrado, List<DtoItemTicket> partidasGarantia)
    {
        try
        {
            // Here the business record is fetched only when nothing is cached yet.
            if (_negocioCache == null)
                _negocioCache = await _repositorioNegocio.ObtenerNegocioAsync();
            if (_sucursalCache == null)
                _sucursalCache = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();

            if (_negocioCache != null && _sucursalCache != null)
            {
                // The business name falls back from Nombre to RazonSocial to a fixed label, the
                // user and register names also get defaults, and both dates are converted to local
                // time.
                var vale = new DtoValeEnvaseImpresion(
                    prestamo.FolioVale,
                    _negocioCache.Nombre ?? _negocioCache.RazonSocial ?? "GalneRen",
                    _sucursalCache.Nombre,
                    _sesion.UsuarioNombre ?? "Cajero",
                    _sesion.CajaNombre ?? "Caja",
                    ManejadorFechasGalneRen.AFechaLocal(prestamo.FechaPrestamo),
                    ManejadorFechasGalneRen.AFechaLocal(prestamo.FechaLimite),
                    prestamo.DiasVigencia,
                    prestamo.TotalGarantiaDecimal,
                    ticketCobrado.Folio,
                    partidasGarantia
                        .Select(p => new DtoPartidaValeImpresion(p.Cantidad, p.Nombre, p.PrecioUnitario, p.Importe))
                        .ToList(),
                    "Conserve este comprobante. El importe de garantía solo se reembolsa contra entrega de los envases amparados y este vale físico.");

                // The print result is not inspected here, so only thrown exceptions get logged.
                await _servicioImpresion.ImprimirValeEnvaseAsync(vale, _negocioCache, _sucursalCache);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al imprimir vale de envases para ticket {Folio}", ticketCobrado.Folio);
        }
    }

    private void AplicarFormasPagoDisponibles(List<FormaPagoPersonalizada> lista, string claveInicial)
    {
        FormasPagoDisponibles = new ObservableCollection<FormaPagoPersonalizada>(lista);
        // Picks the method whose Clave equals claveInicial, otherwise the first in the list. An
        // empty list leaves FormaPagoActiva null.
        FormaPagoActiva = FormasPagoDisponibles.FirstOrDefault(f => f.Clave == claveInicial)
                          ?? FormasPagoDisponibles.FirstOrDefault();
        // Runs after the collection and selection are replaced, so the derived bindings reflect
        // the new active method.
        NotificarCambiosCalculados();
    }

    private async Task ImprimirTicketVentaConfirmadoAsync(DtoTicketCobrado ticket)
    {
        try
        {
            // Follows the same steps as the automatic ticket print and differs only in its log
            // message.
            _negocioCache = await _repositorioNegocio.ObtenerNegocioAsync();
            if (_sucursalCache == null)
                _sucursalCache = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();

            if (_negocioCache != null && _sucursalCache != null)
            {
                var resImp = await _servicioImpresion.ImprimirTicketVentaAsync(
                    ticket, _negocioCache, _sucursalCache);

                if (!resImp.IsExito)
                {
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                        MostrarError($"[AVISO] No se pudo imprimir el ticket: {resImp.Mensaje}"));
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al imprimir ticket de venta confirmado");
        }
    }

    private void AplicarClientesDisponibles(List<DtoClienteResumen> lista)
    {
        ClientesDisponibles = new ObservableCollection<DtoClienteResumen>(lista);
    }

    /// <summary>
    /// Copies each field across without checking the amount or the reference.
    /// </summary>
    private static DtoPagoCobro ADtoPagoCobro(ItemPagoCombinadoCobro p)
    {
        return new DtoPagoCobro
        {
            ClaveFormaPago = p.Clave,
            NombreFormaPago = p.Nombre,
            Monto = p.Monto,
            PermiteCambio = p.PermiteCambio,
            EsCredito = p.EsCredito,
            Referencia = p.Referencia
        };
    }

    private static DtoPartidaPrestamoEnvase APartidaPrestamoEnvase(DtoItemTicket p)
    {
        // The unit price is converted to cents through the currency helper before it is stored on
        // the loan line.
        return new DtoPartidaPrestamoEnvase(
            p.ProductoId,
            p.ProductoRetornableOrigenId,
            p.Nombre,
            p.Cantidad,
            ManejadorMonedaGalneRen.APrecioCentavos(p.PrecioUnitario));
    }
}
