/*
 * Manages a business's customer accounts: reading, listing, saving and deleting clients, checking
 * a sale against a client's credit limit, recording payments against the owed balance, and
 * building an account statement. Each operation wraps its work in try/catch and returns a
 * ResultadoOperacion, either Exito with data or Falla with a message that carries ex.Message when
 * an exception occurs. The business, register, branch and user come from the injected session
 * unless a payment request supplies its own. Entities keep money in integer cents, converted from
 * decimal by multiplying by 100 and rounding. After a change, the optional notifier is told that
 * clients or the cash shift changed.
 */
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Cartera de clientes: CRUD, abonos (cobranza) y estado de cuenta.
/// Al registrar un abono, si el cliente paga en efectivo se genera un
/// movimiento de ENTRADA en el turno de caja activo (auxiliar de tesorería).
/// Notifica cambios de caja en vivo.
/// </summary>
public class ServicioCliente : IServicioCliente
{
    private readonly IRepositorioCliente _repositorioCliente;
    /// <summary>
    /// Used only by the account statement, to fetch recent sales.
    /// </summary>
    private readonly IRepositorioVenta _repositorioVenta;
    /// <summary>
    /// Used only when recording a payment, to find the register's active shift and post a cash
    /// entry.
    /// </summary>
    private readonly IRepositorioCaja _repositorioCaja;
    /// <summary>
    /// Supplies the business, register, branch, user and display names that the operations fall
    /// back on or scope by.
    /// </summary>
    private readonly IAppSesion _sesion;
    /// <summary>
    /// Optional; every call goes through ?., so with no notifier the changes are simply not
    /// announced.
    /// </summary>
    private readonly IServicioNotificacionCambios? _notificador;

    public ServicioCliente(IRepositorioCliente repositorioCliente, IRepositorioVenta repositorioVenta, IRepositorioCaja repositorioCaja, IAppSesion sesion, IServicioNotificacionCambios? notificador = null)
    {
        _repositorioCliente = repositorioCliente;
        _repositorioVenta = repositorioVenta;
        _repositorioCaja = repositorioCaja;
        _sesion = sesion;
        _notificador = notificador;
    }

    /// <summary>
    /// Scopes the listing to the session's business; filtro and soloConSaldo reach the repository
    /// unchanged.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoClienteResumen>>> ListarClientesAsync(string? filtro = null, bool soloConSaldo = false)
    {
        try
        {
            var negocioId = _sesion.NegocioId;
            // Without a business in the session, the repository is not queried and a failure comes
            // back at once.
            if (string.IsNullOrEmpty(negocioId))
                return ResultadoOperacion<IEnumerable<DtoClienteResumen>>.Falla(Alias.ym.mh(), Alias.ym.aj());

            var clientes = await _repositorioCliente.ListarClientesAsync(negocioId, filtro, soloConSaldo);
            return ResultadoOperacion<IEnumerable<DtoClienteResumen>>.Exito(clientes, Alias.ym.aR());
        }
        catch (Exception ex) { return ResultadoOperacion<IEnumerable<DtoClienteResumen>>.Falla(Alias.ym.mI() + ex.Message, Alias.ym.dm()); }
    }

    public async Task<ResultadoOperacion<DtoClienteResumen>> ObtenerClienteAsync(string clienteId)
    {
        try
        {
            var cliente = await _repositorioCliente.ObtenerClientePorIdAsync(clienteId);
            if (cliente == null)
                return ResultadoOperacion<DtoClienteResumen>.Falla(Alias.ym.ma(), Alias.ym.dK());

            // Copies the entity into the summary DTO; RazonSocial, CodigoPostal, RegimenFiscal and
            // UsoCfdi are left out of the summary.
            var resumen = new DtoClienteResumen
            {
                ClienteId = cliente.ClienteId, Nombre = cliente.Nombre, Telefono = cliente.Telefono, Email = cliente.Email, Rfc = cliente.Rfc,
                Direccion = cliente.Direccion, LimiteCredito = cliente.LimiteCredito, DiasCredito = cliente.DiasCredito, SaldoActual = cliente.SaldoActual,
                ListaPrecioId = cliente.ListaPrecioId, Activo = cliente.Activo
            };
            return ResultadoOperacion<DtoClienteResumen>.Exito(resumen, Alias.ym.aR());
        }
        catch (Exception ex) { return ResultadoOperacion<DtoClienteResumen>.Falla(Alias.ym.mi() + ex.Message, Alias.ym.dm()); }
    }

    public async Task<ResultadoOperacion<string>> GuardarClienteAsync(DtoGuardarCliente dto)
    {
        try
        {
            // Validation stops at the first failure: a name is required, the credit limit may not
            // be negative, and credit days must be at least 1. A limit of exactly 0 is accepted.
            if (string.IsNullOrWhiteSpace(dto.Nombre))
                return ResultadoOperacion<string>.Falla(Alias.ym.mD(), Alias.ym.aj());
            if (dto.LimiteCredito < 0m)
                return ResultadoOperacion<string>.Falla(Alias.ym.md(), Alias.ym.aj());
            if (dto.DiasCredito <= 0)
                return ResultadoOperacion<string>.Falla(Alias.ym.mE(), Alias.ym.aj());

            var negocioId = _sesion.NegocioId;
            var nombre = dto.Nombre.Trim();
            // The name is trimmed before the duplicate check, so a name with leading or trailing
            // spaces matches the same name without them.
            if (await _repositorioCliente.ExisteNombreAsync(nombre, negocioId, dto.ClienteId))
                return ResultadoOperacion<string>.Falla(Alias.ym.me() + nombre + Alias.ym.lw(), Alias.ym.jP());

            // A blank RFC becomes null and skips its duplicate check; otherwise it is trimmed and
            // upper-cased for the check, e.g. " abc1 " is checked as "ABC1".
            var rfc = dto.Rfc != null && !string.IsNullOrWhiteSpace(dto.Rfc) ? dto.Rfc.Trim().ToUpperInvariant() : null;
            if (rfc != null && await _repositorioCliente.ExisteRfcAsync(rfc, negocioId, dto.ClienteId))
                return ResultadoOperacion<string>.Falla(Alias.ym.mF() + rfc + Alias.ym.lw(), Alias.ym.jP());

            // A blank phone becomes null and skips its duplicate check; otherwise the trimmed
            // value is checked.
            var telefono = dto.Telefono != null && !string.IsNullOrWhiteSpace(dto.Telefono) ? dto.Telefono.Trim() : null;
            if (telefono != null && await _repositorioCliente.ExisteTelefonoAsync(telefono, negocioId, dto.ClienteId))
                return ResultadoOperacion<string>.Falla(Alias.ym.mf() + telefono + Alias.ym.lw(), Alias.ym.jP());

            // A null ClienteId becomes an empty string, and a blank UsoCfdi gets a fixed default.
            // The limit is turned into cents with Math.Round's default to-even rounding: 12.345
            // gives 1234.5, then 1234, while 12.355 gives 1236. Activo is set to true on every
            // save.
            var cliente = new Cliente
            {
                ClienteId = dto.ClienteId ?? string.Empty,
                NegocioId = negocioId, Nombre = dto.Nombre.Trim(), Telefono = dto.Telefono?.Trim(), Email = dto.Email?.Trim(), Rfc = dto.Rfc?.Trim(),
                Direccion = dto.Direccion?.Trim(), RazonSocial = dto.RazonSocial?.Trim(), CodigoPostal = dto.CodigoPostal?.Trim(),
                RegimenFiscal = dto.RegimenFiscal?.Trim(), UsoCfdi = !string.IsNullOrWhiteSpace(dto.UsoCfdi) ? dto.UsoCfdi.Trim() : Alias.ym.mG(),
                LimiteCreditoCentavos = (int)Math.Round(dto.LimiteCredito * 100), DiasCredito = dto.DiasCredito,
                ListaPrecioId = dto.ListaPrecioId, Activo = true
            };

            // The caller receives the id returned by the repository, not dto.ClienteId.
            var clienteId = await _repositorioCliente.GuardarClienteAsync(cliente);
            _notificador?.NotificarClientesModificado();
            return ResultadoOperacion<string>.Exito(clienteId, Alias.ym.mg());
        }
        catch (Exception ex) { return ResultadoOperacion<string>.Falla(Alias.ym.mH() + ex.Message, Alias.ym.dm()); }
    }

    public async Task<ResultadoOperacion<bool>> EliminarClienteAsync(string clienteId)
    {
        try
        {
            var cliente = await _repositorioCliente.ObtenerClientePorIdAsync(clienteId);
            if (cliente == null)
                return ResultadoOperacion<bool>.Falla(Alias.ym.ma(), Alias.ym.dK());

            // Only a positive balance blocks deletion; a zero or negative balance lets the client
            // be removed.
            if (cliente.SaldoActualCentavos > 0)
                return ResultadoOperacion<bool>.Falla(Alias.ym.mB() + cliente.SaldoActual.ToString(Alias.ym.I()) + Alias.ym.mb(), Alias.ym.jP());

            await _repositorioCliente.EliminarClienteAsync(clienteId);
            _notificador?.NotificarClientesModificado();
            return ResultadoOperacion<bool>.Exito(true, Alias.ym.mC());
        }
        catch (Exception ex) { return ResultadoOperacion<bool>.Falla(Alias.ym.mc() + ex.Message, Alias.ym.dm()); }
    }

    /// <summary>
    /// Checks, in order, that the client exists, is active and has a limit above zero, and that the
    /// balance plus the sale fits within the limit.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ValidarCreditoDisponibleAsync(string clienteId, decimal montoVenta)
    {
        try
        {
            var cliente = await _repositorioCliente.ObtenerClientePorIdAsync(clienteId);
            if (cliente == null)
                return ResultadoOperacion<bool>.Falla(Alias.ym.ma(), Alias.ym.dK());
            if (!cliente.Activo)
                return ResultadoOperacion<bool>.Falla(Alias.ym.mP(), Alias.ym.jP());
            if (cliente.LimiteCreditoCentavos <= 0)
                return ResultadoOperacion<bool>.Falla(Alias.ym.mp() + cliente.Nombre + Alias.ym.mQ(), Alias.ym.jP());
            // The comparison is strict, so reaching the limit exactly passes: with limit 1000 and
            // balance 800, a 200 sale totals 1000 and is allowed, while 200.01 fails.
            if (cliente.SaldoActual + montoVenta > cliente.LimiteCredito)
                return ResultadoOperacion<bool>.Falla(Alias.ym.mq() + cliente.CreditoDisponible.ToString(Alias.ym.I()) + Alias.ym.mR() + montoVenta.ToString(Alias.ym.I()) + Alias.ym.ad(), Alias.ym.jP());
            return ResultadoOperacion<bool>.Exito(true, Alias.ym.aR());
        }
        catch (Exception ex) { return ResultadoOperacion<bool>.Falla(Alias.ym.mr() + ex.Message, Alias.ym.dm()); }
    }

    public async Task<ResultadoOperacion<DtoComprobanteAbono>> RegistrarAbonoAsync(DtoRegistrarAbono dto)
    {
        try
        {
            // Zero and negative amounts are rejected before any lookup.
            if (dto.Monto <= 0m)
                return ResultadoOperacion<DtoComprobanteAbono>.Falla(Alias.ym.mL(), Alias.ym.aj());

            var cliente = await _repositorioCliente.ObtenerClientePorIdAsync(dto.ClienteId);
            if (cliente == null)
                return ResultadoOperacion<DtoComprobanteAbono>.Falla(Alias.ym.ma(), Alias.ym.dK());
            // A client who owes nothing cannot receive a payment.
            if (cliente.SaldoActualCentavos <= 0)
                return ResultadoOperacion<DtoComprobanteAbono>.Falla(Alias.ym.ml(), Alias.ym.jP());
            // The payment may equal but not exceed the owed balance, which keeps the resulting
            // balance from going below zero.
            if (dto.Monto > cliente.SaldoActual)
                return ResultadoOperacion<DtoComprobanteAbono>.Falla(Alias.ym.mM() + dto.Monto.ToString(Alias.ym.I()) + Alias.ym.mm() + cliente.SaldoActual.ToString(Alias.ym.I()) + Alias.ym.mb(), Alias.ym.aj());

            // Example: a balance of 30000 cents (300.00) and a 120.50 payment give montoCentavos
            // 12050 and saldoDespues 17950.
            var montoCentavos = (int)Math.Round(dto.Monto * 100);
            var saldoAnterior = cliente.SaldoActualCentavos;
            var saldoDespues = saldoAnterior - montoCentavos;
            // Register, branch and user each fall back to the session value when the request
            // leaves them null or empty.
            var cajaId = string.IsNullOrEmpty(dto.CajaId) ? _sesion.CajaId : dto.CajaId;
            var sucursalId = string.IsNullOrEmpty(dto.SucursalId) ? _sesion.SucursalId : dto.SucursalId;
            var usuarioId = string.IsNullOrEmpty(dto.UsuarioId) ? _sesion.UsuarioId : dto.UsuarioId;

            // The id is a new GUID, the payment method is stored as the lower-cased enum name, and
            // the timestamp is UTC.
            var abono = new AbonoCliente
            {
                AbonoId = Guid.NewGuid().ToString(Alias.ym.aG()), ClienteId = dto.ClienteId, CajaId = cajaId, SucursalId = sucursalId, UsuarioId = usuarioId,
                MontoCentavos = montoCentavos, FormaPago = dto.FormaPago.ToString().ToLowerInvariant(),
                SaldoAnteriorCentavos = saldoAnterior, SaldoDespuesCentavos = saldoDespues, Referencia = dto.Referencia, Nota = dto.Nota?.Trim(),
                CreadoEn = DateTime.UtcNow
            };
            // The payment is saved before any cash movement, so a later cash-side error does not
            // undo it.
            await _repositorioCliente.RegistrarAbonoAsync(abono);

            // A cash entry is posted only for cash payments with a known register.
            if (dto.FormaPago == FormaPago.Efectivo && !string.IsNullOrEmpty(cajaId))
            {
                // Any exception while posting to the register is caught and discarded, so the
                // payment still returns success.
                try
                {
                    var turno = await _repositorioCaja.ObtenerTurnoActivoAsync(cajaId);
                    // With no active shift on that register, no movement is recorded and the shift
                    // notification is not sent.
                    if (turno != null)
                    {
                        // The movement uses the same rounded cents value as the payment.
                        await _repositorioCaja.RegistrarMovimientoAsync(new MovimientoCaja
                        {
                            TurnoId = turno.TurnoId, CajaId = cajaId, UsuarioId = usuarioId,
                            Tipo = TipoMovimientoCaja.Entrada.ObtenerDescripcion(), Monto = montoCentavos,
                            Concepto = Alias.ym.mN() + cliente.Nombre
                        });
                        _notificador?.NotificarTurnoCajaModificado();
                    }
                }
                catch { }
            }

            // The receipt date is local time (DateTime.Now) while the stored payment is UTC;
            // balances come from the saved entity and the amount from the request.
            var comprobante = new DtoComprobanteAbono
            {
                AbonoId = abono.AbonoId, ClienteId = cliente.ClienteId, ClienteNombre = cliente.Nombre, Fecha = DateTime.Now,
                MontoAbono = dto.Monto, SaldoAnterior = abono.SaldoAnterior, SaldoPendiente = abono.SaldoDespues,
                FormaPago = abono.FormaPago, Referencia = abono.Referencia, Nota = abono.Nota,
                CajeroNombre = _sesion.UsuarioNombre, CajaNombre = _sesion.CajaNombre
            };
            _notificador?.NotificarClientesModificado();
            return ResultadoOperacion<DtoComprobanteAbono>.Exito(comprobante, Alias.ym.mn() + dto.Monto.ToString(Alias.ym.I()) + Alias.ym.mO() + abono.SaldoDespues.ToString(Alias.ym.I()));
        }
        catch (Exception ex) { return ResultadoOperacion<DtoComprobanteAbono>.Falla(Alias.ym.mo() + ex.Message, Alias.ym.dm()); }
    }

    public async Task<ResultadoOperacion<IEnumerable<DtoItemEstadoCuenta>>> ObtenerEstadoCuentaAsync(string clienteId)
    {
        try
        {
            var cliente = await _repositorioCliente.ObtenerClientePorIdAsync(clienteId);
            if (cliente == null)
                return ResultadoOperacion<IEnumerable<DtoItemEstadoCuenta>>.Falla(Alias.ym.ma(), Alias.ym.dK());

            // Both lists are capped at 100. Sales are the latest 100 for the session's register
            // and are filtered to this client afterwards, so only this client's sales among those
            // 100 appear as charges.
            var abonos = await _repositorioCliente.ListarAbonosPorClienteAsync(clienteId, 100);
            var ventas = await _repositorioVenta.ListarUltimasVentasAsync(_sesion.CajaId, 100);
            var ventasCliente = ventas.Where(t => t.ClienteId == clienteId);

            var movimientos = new List<DtoItemEstadoCuenta>();
            foreach (var venta in ventasCliente)
            {
                movimientos.Add(new DtoItemEstadoCuenta
                {
                    Fecha = venta.CreadoEn,
                    Tipo = TipoMovimientoCuentaCliente.Cargo.ObtenerDescripcion(),
                    Concepto = Alias.ym.mJ() + venta.Folio,
                    Cargo = venta.TotalDecimal,
                    Abono = 0,
                    Saldo = 0
                });
            }

            // The Saldo set here is replaced by the running total computed below.
            foreach (var abono in abonos)
            {
                movimientos.Add(new DtoItemEstadoCuenta
                {
                    Fecha = abono.CreadoEn,
                    Tipo = TipoMovimientoCuentaCliente.Abono.ObtenerDescripcion(),
                    Concepto = Alias.ym.mj() + abono.FormaPago + Alias.ym.gD(),
                    Cargo = 0,
                    Abono = abono.Monto,
                    Saldo = abono.SaldoDespues
                });
            }

            var tipoCargo = TipoMovimientoCuentaCliente.Cargo.ObtenerDescripcion();
            // Chronological order with charges first on ties: the secondary key is 0 for a charge
            // and 1 otherwise, so a sale and a payment at the same instant apply the charge before
            // the payment.
            var ordenados = movimientos.OrderBy(m => m.Fecha).ThenBy(m => !string.Equals(m.Tipo, tipoCargo, StringComparison.OrdinalIgnoreCase) ? 1 : 0).ToList();

            // The running balance starts at 0 and covers only the movements collected above: a 500
            // charge followed by a 200 payment yields balances of 500 and 300.
            decimal saldo = 0;
            var conSaldo = new List<DtoItemEstadoCuenta>();
            foreach (var movimiento in ordenados)
            {
                saldo += movimiento.Cargo - movimiento.Abono;
                // The with expression produces a copy carrying the new Saldo, leaving the
                // collected item unchanged.
                conSaldo.Add(movimiento with { Saldo = saldo });
            }

            // Reversed for display, newest first; on ties the payment now comes before the charge,
            // and each item keeps the balance computed in chronological order. The result is a
            // deferred LINQ query that runs when it is enumerated.
            var resultado = conSaldo.OrderByDescending(m => m.Fecha).ThenByDescending(m => !string.Equals(m.Tipo, tipoCargo, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            return ResultadoOperacion<IEnumerable<DtoItemEstadoCuenta>>.Exito(resultado, Alias.ym.aR());
        }
        catch (Exception ex) { return ResultadoOperacion<IEnumerable<DtoItemEstadoCuenta>>.Falla(Alias.ym.mK() + ex.Message, Alias.ym.dm()); }
    }

    /// <summary>
    /// Like the listing, it needs a business in the session and leaves the totals to the
    /// repository.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResumenCartera>> ObtenerResumenCarteraAsync()
    {
        try
        {
            var negocioId = _sesion.NegocioId;
            if (string.IsNullOrEmpty(negocioId))
                return ResultadoOperacion<DtoResumenCartera>.Falla(Alias.ym.mh(), Alias.ym.aj());

            var resumen = await _repositorioCliente.ObtenerResumenCarteraAsync(negocioId);
            return ResultadoOperacion<DtoResumenCartera>.Exito(resumen, Alias.ym.aR());
        }
        catch (Exception ex) { return ResultadoOperacion<DtoResumenCartera>.Falla(Alias.ym.mk() + ex.Message, Alias.ym.dm()); }
    }
}
