/*
 * Orchestrates point-of-sale sales over repository interfaces: charging a sale, reading a stored
 * ticket back, listing sales history and cancelling a ticket. ProcesarVentaAsync runs a fixed
 * chain of gates: session and cash box, license, open cash-register turn, cart and payment checks,
 * stock policy, promotion validity and discount arithmetic. Only then does it convert amounts to
 * integer cents and pass the ticket, its lines and its payments to the repository in a single
 * call. Two static caches, one for the turn check and one for the credit/wholesale preference, are
 * shared by every instance in the process and are cleared through notifier events wired in the
 * constructor. After a successful write or cancellation it raises change notifications. Most
 * failures come back as ResultadoOperacion failures carrying an error code rather than as
 * exceptions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Servicio de orquestación de ventas (POS). Actúa como intermediario entre la capa de UI y el repositorio de datos.
/// </summary>
public partial class ServicioVenta : IServicioVenta
{
    /// <summary>
    /// Required dependencies: the sale repository performs every read and write, and the session
    /// supplies the box, branch, business and user identities that stamp each ticket.
    /// </summary>
    private readonly IRepositorioVenta _repositorioVenta;
    private readonly IAppSesion _appSesion;
    /// <summary>
    /// Optional; when null, ProcesarVentaAsync skips the open-turn check entirely and never reads
    /// or writes _cacheTurno.
    /// </summary>
    private readonly IRepositorioCaja? _repositorioCaja;
    /// <summary>
    /// Optional; when null, or when the session has no NegocioId, the preference is never read and
    /// forzarSinStock keeps its default of true.
    /// </summary>
    private readonly IRepositorioPreferencias? _repositorioPreferencias;
    /// <summary>
    /// Used only to check a supervisor PIN during cancellation; when null, a user without the
    /// cancel permission cannot cancel at all.
    /// </summary>
    private readonly IServicioAuth? _servicioAuth;
    /// <summary>
    /// When null, the caches expire only by their TTL, and no change notifications are raised after
    /// sales or cancellations.
    /// </summary>
    private readonly IServicioNotificacionCambios? _notificador;
    /// <summary>
    /// When null, promotions on the ticket lines are not checked against the database.
    /// </summary>
    private readonly IRepositorioPromociones? _repositorioPromociones;
    /// <summary>
    /// When null, the license gate is skipped and sales are not reported back through
    /// RegistrarOperacionVenta.
    /// </summary>
    private readonly IServicioLicencia? _servicioLicencia;

    // Tiempo de vida de la cachea de estado de turno (10 segundos)
    private static readonly TimeSpan TtlCacheTurno = TimeSpan.FromSeconds(10);

    // Tiempo de vida de la cachea de preferencias de tickets con crédito/mayoreo (60 segundos)
    private static readonly TimeSpan TtlCachePref = TimeSpan.FromSeconds(60);

    // Cachés estáticas por proceso, compartidas por todas las instancias
    private static (string CajaId, DateTime UltimaVerificacion, bool Turno)? _cacheTurno;
    /// <summary>
    /// Each cache entry is keyed by the box or business it was read for, and it is used only while
    /// that key matches the current session; a session switch therefore forces a fresh query.
    /// </summary>
    private static (string NegocioId, DateTime ConsultadoEn, bool Bloqueo)? _cachePrefTicketsCreditoMayoreo;

    /// <summary>
    /// Construye el servicio de ventas con dependencias opcionales.
    /// </summary>
    /// <param name="repositorioVenta">Repositorio paramétrico principal a consultar.</param>
    /// <param name="appSesion">Gestor global de sesión Multi-Tenant activa.</param>
    /// <param name="repositorioCaja">Repositorio de turnos de caja para validación de seguridad estricta.</param>
    /// <param name="repositorioPreferencias">Repositorio de preferencias para evaluar bloqueos de crédito real en mayoreo.</param>
    public ServicioVenta(IRepositorioVenta repositorioVenta, IAppSesion appSesion, IRepositorioCaja? repositorioCaja = null, IRepositorioPreferencias? repositorioPreferencias = null, IServicioAuth? servicioAuth = null, IServicioNotificacionCambios? notificador = null, IRepositorioPromociones? repositorioPromociones = null, IServicioLicencia? servicioLicencia = null)
    {
        _repositorioVenta = repositorioVenta;
        _appSesion = appSesion;
        _repositorioCaja = repositorioCaja;
        _repositorioPreferencias = repositorioPreferencias;
        _servicioAuth = servicioAuth;
        _notificador = notificador;
        _repositorioPromociones = repositorioPromociones;
        _servicioLicencia = servicioLicencia;

        // These handlers reset the shared caches as soon as another component reports a turn or
        // preference change, so a closed turn or a changed preference is not served from cache for
        // up to the full TTL.
        if (_notificador != null)
        {
            _notificador.TurnoCajaModificado += () => _cacheTurno = null;
            _notificador.PreferenciasModificadas += () => _cachePrefTicketsCreditoMayoreo = null;
        }
    }

    /// <summary>
    /// Procesa una transacción de venta completa de manera atómica en la base de datos.
    /// Genera un folio secuencial seguro a nivel máquina, grabando el ticket y sus detalles de operación.
    /// </summary>
    /// <param name="dto">Carga con toda la bolsa de compra, monetaria y preferencias del cobro.</param>
    /// <returns>Operación con ticket íntegro exitoso o advertencia precisa de excepción Falla.</returns>
    public async Task<ResultadoOperacion<DtoTicketCobrado>> ProcesarVentaAsync(DtoCobroVenta dto)
    {
        // The session gates run before any repository access; a missing CajaId would otherwise
        // leave the turn lookup, the trial metrics and the folio generator without a key.
        if (!_appSesion.EstaAutenticado)
        {
            return ResultadoOperacion<DtoTicketCobrado>.Falla("No hay sesión activa o permisos para realizar cobros.", Constantes.Errores.VentaNoAutenticada);
        }

        if (string.IsNullOrEmpty(_appSesion.CajaId))
        {
            return ResultadoOperacion<DtoTicketCobrado>.Falla("No hay una caja activa configurada.", Constantes.Errores.VentaSinCaja);
        }

        // Validar estado de licencia o prueba antes de procesar cobro
        if (_servicioLicencia != null)
        {
            // In trial mode the decision rests on stored evidence: the box's total sales count and
            // the date of its first sale. A failed validation keeps its own message and detail,
            // and falls back to the ValidacionIla3 code when it has none.
            if (_servicioLicencia.EsModoPrueba)
            {
                var metricasTrial = await _repositorioVenta.ObtenerMetricasTrialVentasAsync(_appSesion.CajaId);
                var validacion = _servicioLicencia.ValidarPermisoCobroConEvidencia(metricasTrial.TotalVentas, metricasTrial.FechaPrimeraVenta);
                if (!validacion.IsExito)
                {
                    return ResultadoOperacion<DtoTicketCobrado>.Falla(validacion.Mensaje!, validacion.CodigoError ?? Constantes.Errores.ValidacionIla3, detalleTecnico: validacion.DetalleTecnico);
                }
            }
            else
            {
                // Outside trial mode, permission is checked without sale metrics; failures are
                // mapped the same way as in the trial branch.
                var validacion = _servicioLicencia.ValidarPermisoCobro(0);
                if (!validacion.IsExito)
                {
                    return ResultadoOperacion<DtoTicketCobrado>.Falla(validacion.Mensaje!, validacion.CodigoError ?? Constantes.Errores.ValidacionIla3, detalleTecnico: validacion.DetalleTecnico);
                }
            }
        }

        // The cache is used only when it holds a confirmed open turn (Turno true) for this same
        // box that was checked less than 10 seconds ago. For example, a check at 10:00:00 lets a
        // sale at 10:00:09 skip the query, while a sale at 10:00:11 queries again.
        if (_repositorioCaja != null && 
            _cacheTurno.HasValue && 
            _cacheTurno.Value.CajaId == _appSesion.CajaId && 
            (DateTime.UtcNow - _cacheTurno.Value.UltimaVerificacion) < TtlCacheTurno && 
            _cacheTurno.Value.Turno)
        {
            // Caché activa y vigente: continuar sin golpear el repositorio de base de datos
        }
        else if (_repositorioCaja != null)
        {
            // A repository answer of null means the box has no open turn at this moment.
            var turnoActivo = await _repositorioCaja.ObtenerTurnoActivoAsync(_appSesion.CajaId);
            // Note that this gate's awaits, like the license metrics query above, sit outside the
            // try block, so exceptions thrown here propagate to the caller instead of becoming a
            // ServidorFalla result.
            if (turnoActivo == null)
            {
                // Caché de tiempo de gracia para fallos transitorios de red/base de datos en el cierre de caja
                if (_cacheTurno.HasValue && _cacheTurno.Value.CajaId == _appSesion.CajaId && _cacheTurno.Value.Turno)
                {
                    // Grace path: if the last cached answer for this box was an open turn, this
                    // sale is allowed to continue once. The entry is then marked false and keeps
                    // its old timestamp, so the cache-hit branch cannot match it and the next sale
                    // that also gets null from the repository is rejected.
                    _cacheTurno = (_appSesion.CajaId!, _cacheTurno.Value.UltimaVerificacion, false);
                }
                else
                {
                    // Clearing the cache here means that, after a rejection, nothing stale
                    // survives to grant a later grace pass.
                    _cacheTurno = null;
                    return ResultadoOperacion<DtoTicketCobrado>.Falla("La caja asignada no tiene un turno de operación vigente.", Constantes.Errores.VentaSinTurnoActivo);
                }
            }
            else
            {
                // Only a positive answer refreshes the timestamp, which restarts the 10-second
                // window.
                _cacheTurno = (_appSesion.CajaId!, DateTime.UtcNow, true);
            }
        }

        // From here on, any exception is caught and reported as ServidorFalla, with the full
        // exception text kept as the technical detail.
        try
        {
            // Validaciones estrictas del contrato
            if (dto.Items.Count() == 0)
            {
                return ResultadoOperacion<DtoTicketCobrado>.Falla("El ticket de venta debe tener al menos un concepto.", Constantes.Errores.VentaDatosInvalidos);
            }

            // A zero or negative total is rejected, so every later cents calculation works with a
            // positive total.
            if (dto.Total <= 0m)
            {
                return ResultadoOperacion<DtoTicketCobrado>.Falla("El total de la venta no puede ser menor o igual a cero.", Constantes.Errores.VentaDatosInvalidos);
            }

            var items = dto.Items.ToList();
            // The sale counts as cash if any one of three signals holds: the principal payment
            // form is Efectivo, the payment key matches Efectivo's description regardless of case,
            // or the cart allows change. This flag drives both the received-amount check and how
            // the received amount is stored.
            var esEfectivo = (dto.FormaPagoPrincipal == FormaPago.Efectivo) ||
                             string.Equals(dto.ClaveFormaPago, EnumExtensiones.ObtenerDescripcion(FormaPago.Efectivo), StringComparison.OrdinalIgnoreCase) ||
                             dto.PermiteCambio;
            // With an idempotency key, the same key always yields the same ticket id, so a retried
            // sale produces the same identifier. Without a key, each call gets a random GUID.
            var ticketId = string.IsNullOrWhiteSpace(dto.IdempotenciaKey)
                ? Guid.NewGuid().ToString()
                : GenerarGuidDeterministicoDesdeIdempotenciaKey(dto.IdempotenciaKey);

            DtoPagoCombinadoCalculado? pagoCombinadoCalculado = null;
            // In a combined payment, the calculator validates the individual payments against the
            // total and computes the received total and change in cents. Its failure message is
            // passed on unchanged, and VentaImportesInconsistentes is used when it gives no code.
            if (dto.EsPagoCombinado)
            {
                var resultadoPagoCombinado = CalculadoraPagoCombinado.Calcular(
                    dto.Pagos,
                    dto.Total,
                    dto.ClienteId,
                    ticketId,
                    DateTime.UtcNow);

                // A success without data is also treated as a failure, so the later code can read
                // pagoCombinadoCalculado without checking it for null.
                if (!resultadoPagoCombinado.EsExitoso || resultadoPagoCombinado.Datos == null)
                {
                    return ResultadoOperacion<DtoTicketCobrado>.Falla(
                        resultadoPagoCombinado.Mensaje,
                        resultadoPagoCombinado.CodigoError ?? Constantes.Errores.VentaImportesInconsistentes);
                }

                // Keeping this value non-null is what later switches amounts, payments and the
                // summary to the combined-payment path.
                pagoCombinadoCalculado = resultadoPagoCombinado.Datos;
            }
            else if (esEfectivo && dto.MontoRecibido < dto.Total)
            {
                // Example: received 400.00 against a total of 423.50 fails with
                // VentaPagoInsuficiente; received 500.00 passes.
                return ResultadoOperacion<DtoTicketCobrado>.Falla(
                    $"El monto recibido ({dto.MontoRecibido:C2}) es menor al total de venta ({dto.Total:C2}).",
                    Constantes.Errores.VentaPagoInsuficiente);
            }

            // Defaults to true. Under the checks below, true means products with the Inherit
            // policy do not block a sale when stock runs short; only products marked Bloquear do.
            // The same flag is also passed to RegistrarVentaAsync.
            var forzarSinStock = true;

            // Validar preferencias para ticket a crédito y venta de mayoreo
            if (_repositorioPreferencias != null && !string.IsNullOrEmpty(_appSesion.NegocioId))
            {
                // A cached value for the same business that is less than 60 seconds old replaces
                // the preference query.
                if (_cachePrefTicketsCreditoMayoreo.HasValue && 
                    _cachePrefTicketsCreditoMayoreo.Value.NegocioId == _appSesion.NegocioId && 
                    (DateTime.UtcNow - _cachePrefTicketsCreditoMayoreo.Value.ConsultadoEn) < TtlCachePref)
                {
                    // Caché vigente, evitar golpe a BD
                    forzarSinStock = _cachePrefTicketsCreditoMayoreo.Value.Bloqueo;
                }
                else
                {
                    // The cached boolean is stored even when it only comes from a missing
                    // preference, so a blank value is also reused for the next 60 seconds.
                    var valorPref = await _repositorioPreferencias.ObtenerPreferenciaAsync(_appSesion.NegocioId, PreferenciasSistema.PermitirEmisionTicketsCreditoMayoreo);
                    // A blank preference or the value "Bloqueo" (case-insensitive) sets the flag
                    // to true; any other text sets it to false, which makes Inherit items follow
                    // stock and block when stock is short.
                    bool bloqueo = string.IsNullOrWhiteSpace(valorPref) || string.Equals(valorPref, "Bloqueo", StringComparison.OrdinalIgnoreCase);
                    forzarSinStock = bloqueo;
                    _cachePrefTicketsCreditoMayoreo = (_appSesion.NegocioId, DateTime.UtcNow, forzarSinStock);
                }
            }

            // Stock is checked line by line, and the first line that fails stops the sale; lines
            // after it are not examined.
            foreach (var item in items)
            {
                // Services, common articles, and lines whose product id is the common-article id
                // are never stock-checked.
                if (item.EsServicio || item.EsComun || item.ProductoId == Constantes.Entidades.IdArticuloComun)
                {
                    continue;
                }

                // Package lines are checked through their components and not through the line's
                // own stock fields.
                if (!string.IsNullOrEmpty(item.ComponentesJson))
                {
                    try
                    {
                        // If the JSON cannot be parsed, the empty catch below lets the line pass
                        // without a component check.
                        var componentes = System.Text.Json.JsonSerializer.Deserialize<List<Dominio.Entidades.DtoComponenteSeleccionado>>(item.ComponentesJson);
                        if (componentes != null)
                        {
                            foreach (var comp in componentes)
                            {
                                // A component blocks when its policy is Bloquear, or when it is
                                // Inherit and forzarSinStock is false; under any other policy it
                                // never blocks.
                                bool bloqueaComp = comp.PoliticaStock == Constantes.PoliticaStock.Bloquear || (comp.PoliticaStock == Constantes.PoliticaStock.Inherit && !forzarSinStock);
                                // The required quantity scales with the number of packages sold: a
                                // component used 2 times per package, on a line of 3 packages,
                                // needs 6. With 4 in stock, the message reports 2 missing.
                                decimal cantNecesariaComp = comp.Cantidad * item.Cantidad;
                                if (bloqueaComp && comp.StockDisponible < cantNecesariaComp)
                                {
                                    decimal excesoComp = cantNecesariaComp - comp.StockDisponible;
                                    return ResultadoOperacion<DtoTicketCobrado>.Falla(
                                        $"El componente '{comp.Nombre}' excede el stock disponible para el paquete '{item.Nombre}'. Stock: {comp.StockDisponible:F2}, Necesitas: {cantNecesariaComp:F2}, Faltan: {excesoComp:F2}. Operación bloqueada.",
                                        Constantes.Errores.VentaStockInsuficiente);
                                }
                            }
                        }
                    }
                    catch 
                    { 
                    }
                }
                else
                {
                    // A simple product is inspected only when its requested quantity exceeds its
                    // available stock. For example, 5 units requested against 3.5 in stock gives
                    // an excess of 1.5, and the sale is blocked if the policy says so.
                    if (item.StockDisponible < item.Cantidad)
                    {
                        // Same policy rule as for components: Inherit blocks only when the
                        // preference did not set forzarSinStock.
                        var inherit = item.PoliticaStock == Constantes.PoliticaStock.Inherit && !forzarSinStock;
                        bool bloqueaPrefSistema = item.PoliticaStock == Constantes.PoliticaStock.Bloquear || inherit;

                        if (bloqueaPrefSistema)
                        {
                            var exceso = item.Cantidad - item.StockDisponible;
                            return ResultadoOperacion<DtoTicketCobrado>.Falla(
                                $"El producto '{item.Nombre}' excede el stock disponible. Stock: {item.StockDisponible:F2}, Cantidad: {item.Cantidad:F2}, Exceso: {exceso:F2}. Operación bloqueada.",
                                Constantes.Errores.VentaStockInsuficiente);
                        }
                    }
                }
            }

            // Auditorar Promociones activas en base de datos para impedir promos vencidas o inactivas
            if (_repositorioPromociones != null)
            {
                // Each distinct promotion id is looked up once, however many lines use it.
                var idsPromoDistintos = items
                    .Where(i => !string.IsNullOrEmpty(i.PromocionId))
                    .Select(i => i.PromocionId!)
                    .Distinct()
                    .ToList();
                if (idsPromoDistintos.Count > 0)
                {
                    foreach (var pId in idsPromoDistintos)
                    {
                        var promo = await _repositorioPromociones.ObtenerPromocionPorIdAsync(pId!);
                        // A promotion that was deleted, deactivated, or is not in effect at this
                        // local time for the session's branch rejects the whole sale. The message
                        // shows the promotion's name when it exists and its id when it does not.
                        if (promo == null || !promo.Activo || !promo.EstaVigente(DateTime.Now, _appSesion.SucursalId))
                        {
                            return ResultadoOperacion<DtoTicketCobrado>.Falla($"La promoción '{promo?.Nombre ?? pId}' aplicada en el ticket ya no está vigente o activa en el sistema.", Constantes.Errores.VentaPromocionInvalida);
                        }
                    }
                }
            }

            // Validar que el descuento total coincida con la suma de los descuentos por partida más el global
            var subtotalCalculado = items.Sum(i => i.Descuento);
            // The ticket's total discount must equal the line discounts plus the global discount,
            // within five cents. For example, lines summing 10.00 plus a global 5.00 accept a
            // Descuento of 15.04, but reject 15.06.
            if (Math.Abs((subtotalCalculado + dto.DescuentoGlobal) - dto.Descuento) > 0.05m)
            {
                return ResultadoOperacion<DtoTicketCobrado>.Falla(
                    $"Inconsistencia en la matemática del ticket. El descuento total ({dto.Descuento:C2}) no concuerda con la suma de items ({subtotalCalculado:C2}) más descuento global ({dto.DescuentoGlobal:C2}).",
                    Constantes.Errores.VentaImportesInconsistentes);
            }

            // 1. Crear el encabezado del Ticket con el folio generado
            var folio = await _repositorioVenta.GenerarSiguienteFolioAsync(_appSesion.CajaId!, _appSesion.SucursalId!);

            // Amounts are stored as integer cents, and half-cent values round away from zero:
            // 12.345 becomes 1234.5, then 1235. The cast assumes every value fits in an int.
            var subtotalCentavos = (int)Math.Round(dto.Subtotal * 100, MidpointRounding.AwayFromZero);
            var descuentoCentavos = (int)Math.Round(dto.Descuento * 100, MidpointRounding.AwayFromZero);
            var impuestosCentavos = (int)Math.Round(dto.Impuestos * 100, MidpointRounding.AwayFromZero);
            var totalCentavos = (int)Math.Round(dto.Total * 100, MidpointRounding.AwayFromZero);
            // The received amount comes from the calculator for combined payments, and from the
            // customer's amount for cash. For any other single payment it is simply the total.
            var montoRecibidoCentavos = pagoCombinadoCalculado != null
                ? pagoCombinadoCalculado.TotalRecibidoCentavos
                : esEfectivo
                    ? (int)Math.Round(dto.MontoRecibido * 100, MidpointRounding.AwayFromZero)
                    : totalCentavos;
            // Single payments never produce negative change: receiving 500.00 (50000 cents) on a
            // total of 423.50 (42350 cents) gives 7650 cents. Non-cash payments always give 0.
            var cambioCentavos = pagoCombinadoCalculado != null
                ? pagoCombinadoCalculado.CambioCentavos
                : Math.Max(0, montoRecibidoCentavos - totalCentavos);

            // The header is written as Cobrado, with origin Pos, unsynchronized, and its timestamp
            // in UTC. Each detail line built next gets a new DetalleId, a PesoKg only for bulk
            // items, and a price list that falls back to the ticket's. When the caller gave no
            // Nota, a line also gets a note that strikes through the unit price beside the retail
            // price, but only if a wholesale or offer price below retail was applied.
            var ticket = new Ticket
            {
                TicketId = ticketId,
                CajaId = _appSesion.CajaId!,
                SucursalId = _appSesion.SucursalId!,
                NegocioId = _appSesion.NegocioId!,
                Folio = folio,
                UsuarioId = _appSesion.UsuarioId,
                ClienteId = dto.ClienteId,
                ListaPrecioId = dto.ListaPrecioId,
                ListaPrecioNombre = dto.ListaPrecioNombre,
                Estado = EnumExtensiones.ObtenerDescripcion(EstadoTicket.Cobrado),
                Subtotal = subtotalCentavos,
                Descuento = descuentoCentavos,
                Impuestos = impuestosCentavos,
                Total = totalCentavos,
                Origen = "Pos",
                Sincronizado = false,
                CreadoEn = DateTime.UtcNow
            };

            // 2. Mapear detalles de venta
            var detalles = items.Select(item => new DetalleTicket
            {
                DetalleId = Guid.NewGuid().ToString(),
                TicketId = ticketId,
                ProductoId = item.ProductoId,
                NombreSnapshot = item.Nombre,
                Cantidad = item.Cantidad,
                PrecioUnitario = (int)Math.Round(item.PrecioUnitario * 100, MidpointRounding.AwayFromZero),
                CostoUnitario = (int)Math.Round(item.CostoUnitario * 100, MidpointRounding.AwayFromZero),
                Descuento = (int)Math.Round(item.Descuento * 100, MidpointRounding.AwayFromZero),
                Importe = (int)Math.Round(item.Importe * 100, MidpointRounding.AwayFromZero),
                EsGranel = item.EsGranel,
                PesoKg = item.EsGranel ? item.Cantidad : null,
                PromocionId = item.PromocionId,
                PromocionNombreSnapshot = item.NombrePromocion,
                PromocionReglaSnapshot = item.InsigniaPromocion,
                ComponentesJson = item.ComponentesJson,
                ListaPrecioId = item.ListaPrecioId ?? dto.ListaPrecioId,
                ListaPrecioNombre = item.ListaPrecioNombre ?? dto.ListaPrecioNombre,
                TipoPrecio = item.TipoPrecioCalculado,
                Nota = item.Nota ?? (
                    item.EsPrecioMayoreoAplicado && item.PrecioMenudeo > item.PrecioUnitario
                        ? (item.EscalaMayoreoAplicada != null
                            ? $"Mayoreo x{item.EscalaMayoreoAplicada.CantidadMinima}+ (<s>{item.PrecioUnitario.ToString("C2")}</s> {item.PrecioMenudeo.ToString("C2")})"
                            : $"Mayoreo de escala (<s>{item.PrecioUnitario.ToString("C2")}</s> {item.PrecioMenudeo.ToString("C2")})")
                    : (item.EsPrecioOfertaAplicado && item.PrecioMenudeo > item.PrecioUnitario
                        ? $"Promoción ofertada  (<s>{item.PrecioUnitario.ToString("C2")}</s> {item.PrecioMenudeo.ToString("C2")})"
                        : null))
            }).ToList();

            // An explicit payment key is trimmed and lowercased before storage; otherwise the
            // principal payment form's description is used.
            var claveFormaPago = !string.IsNullOrWhiteSpace(dto.ClaveFormaPago)
                ? dto.ClaveFormaPago.Trim().ToLowerInvariant()
                : EnumExtensiones.ObtenerDescripcion(dto.FormaPagoPrincipal);

            // Combined payments use the rows already computed by the calculator. A single payment
            // becomes one row carrying the received amount and change in cents.
            var pagos = pagoCombinadoCalculado != null
                ? pagoCombinadoCalculado.Pagos
                : new List<PagoTicket>
                {
                    new PagoTicket
                    {
                        PagoId = Guid.NewGuid().ToString(),
                        TicketId = ticketId,
                        FormaPago = claveFormaPago,
                        Monto = montoRecibidoCentavos,
                        Cambio = cambioCentavos,
                        Referencia = dto.ReferenciaPago,
                        CreadoEn = DateTime.UtcNow
                    }
                };

            // 3. Ejecutar transacción atómica en repositorio
            var resultadoRepo = await _repositorioVenta.RegistrarVentaAsync(ticket, detalles, pagos, forzarSinStock);

            // A repository failure is passed on with its own message; when it has no code,
            // ServidorFalla is used. In that case no license or change notifications are raised.
            if (!resultadoRepo.EsExitoso)
            {
                return ResultadoOperacion<DtoTicketCobrado>.Falla(resultadoRepo.Mensaje, resultadoRepo.CodigoError ?? Constantes.Errores.ServidorFalla);
            }

            // The license service is told about the sale only after the repository has confirmed
            // it.
            _servicioLicencia?.RegistrarOperacionVenta();

            // Stock and cash-turn listeners are always told about a successful sale; client
            // listeners are told only when the ticket names a client.
            _notificador?.NotificarStockModificado();
            _notificador?.NotificarTurnoCajaModificado();
            if (!string.IsNullOrWhiteSpace(dto.ClienteId))
            {
                _notificador?.NotificarClientesModificado();
            }

            // Fallback order for the payment name shown to the user: the given display name, then
            // the raw payment key, then the enum name of the principal payment form.
            var nombreFormaPagoStr = !string.IsNullOrWhiteSpace(dto.NombreFormaPago) 
                ? dto.NombreFormaPago 
                : (!string.IsNullOrWhiteSpace(dto.ClaveFormaPago) ? dto.ClaveFormaPago : dto.FormaPagoPrincipal.ToString());

            List<DtoPagoTicketResumen> pagosResumen;
            if (pagoCombinadoCalculado != null)
            {
                // Each computed payment takes its display name from dto.Pagos at the same
                // position. This relies on the calculator returning its payments in the same order
                // and number as the input.
                pagosResumen = pagos.Select((pago, index) => new DtoPagoTicketResumen
                {
                    ClaveFormaPago = pago.FormaPago,
                    NombreFormaPago = !string.IsNullOrWhiteSpace(dto.Pagos[index].NombreFormaPago) ? dto.Pagos[index].NombreFormaPago : pago.FormaPago,
                    Monto = pago.MontoDecimal,
                    Cambio = pago.CambioDecimal,
                    Referencia = pago.Referencia
                }).ToList();

                // The combined label lists each distinct payment name once, for example "Efectivo
                // + Tarjeta".
                nombreFormaPagoStr = string.Join(" + ", pagosResumen.Select(x => x.NombreFormaPago).Distinct());
            }
            else
            {
                // A single payment's summary converts the stored cents back to decimals, so the
                // amounts shown match what was written.
                pagosResumen = new List<DtoPagoTicketResumen>
                {
                    new DtoPagoTicketResumen
                    {
                        ClaveFormaPago = claveFormaPago,
                        NombreFormaPago = nombreFormaPagoStr,
                        Monto = montoRecibidoCentavos / 100m,
                        Cambio = cambioCentavos / 100m,
                        Referencia = dto.ReferenciaPago
                    }
                };
            }

            // The receipt echoes the caller's decimal totals and dates itself in local time. For a
            // single non-cash payment, the received amount shown is the total.
            return ResultadoOperacion<DtoTicketCobrado>.Exito(
                new DtoTicketCobrado
                {
                    TicketId = ticketId,
                    Folio = folio,
                    Fecha = DateTime.Now,
                    NegocioId = _appSesion.NegocioId ?? string.Empty,
                    NegocioNombre = _appSesion.NegocioNombre,
                    SucursalNombre = _appSesion.SucursalNombre,
                    CajaId = _appSesion.CajaId ?? string.Empty,
                    CajaNombre = _appSesion.CajaNombre,
                    CajeroNombre = _appSesion.UsuarioNombre,
                    ClienteNombre = !string.IsNullOrWhiteSpace(dto.ClienteNombre) ? dto.ClienteNombre : Constantes.PublicoGeneral,
                    ListaPrecioId = dto.ListaPrecioId,
                    ListaPrecioNombre = dto.ListaPrecioNombre,
                    Subtotal = dto.Subtotal,
                    Descuento = dto.Descuento,
                    Total = dto.Total,
                    MontoRecibido = pagoCombinadoCalculado != null
                        ? montoRecibidoCentavos / 100m
                        : esEfectivo ? dto.MontoRecibido : dto.Total,
                    Cambio = cambioCentavos / 100m,
                    FormaPago = nombreFormaPagoStr,
                    Pagos = pagosResumen,
                    Partidas = items
                },
                $"Venta registrada con éxito. Folio: {folio}");
        }
        catch (Exception ex)
        {
            // Only failures inside the try block arrive here; the exception message is shown to
            // the user and the full text is kept for diagnosis.
            return ResultadoOperacion<DtoTicketCobrado>.Falla(
                $"Error crítico al procesar la venta: {ex.Message}",
                Constantes.Errores.ServidorFalla,
                detalleTecnico: ex.ToString());
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoTicketCobrado>> ConsultarTicketAsync(string ticketId)
    {
        // The three queries start together and are awaited as a group, so the total wait is
        // roughly that of the slowest one.
        var tareaTicket = _repositorioVenta.ObtenerPorIdAsync(ticketId);
        var tareaDetalles = _repositorioVenta.ObtenerDetallesAsync(ticketId);
        var tareaPagos = _repositorioVenta.ObtenerPagosAsync(ticketId);
        await Task.WhenAll(tareaTicket, tareaDetalles, tareaPagos);

        var ticket = await tareaTicket;
        // A missing header is reported as not found, even if detail lines or payments exist for
        // the same id.
        if (ticket == null)
        {
            return ResultadoOperacion<DtoTicketCobrado>.Falla("El ticket de venta no existe en base de datos.", Constantes.Errores.VentaTicketNoEncontrado);
        }

        var detalles = await tareaDetalles;
        var pagos = (await tareaPagos).ToList();
        // Stored lines keep only one unit price, so retail and unit price read back as the same
        // value; the promotion badge falls back to the promotion's name.
        var partidas = detalles.Select(d => new DtoItemTicket
        {
            ProductoId = d.ProductoId,
            Nombre = d.NombreSnapshot,
            Cantidad = d.Cantidad,
            PrecioUnitario = d.PrecioUnitarioDecimal,
            PrecioMenudeo = d.PrecioUnitarioDecimal,
            Descuento = d.DescuentoDecimal,
            EsGranel = d.EsGranel,
            PromocionId = d.PromocionId,
            NombrePromocion = d.PromocionNombreSnapshot,
            InsigniaPromocion = d.PromocionReglaSnapshot ?? d.PromocionNombreSnapshot,
            ListaPrecioId = d.ListaPrecioId,
            TarifaNombre = d.ListaPrecioNombre,
            TipoPrecioTexto = d.TipoPrecioTexto,
            Nota = d.Nota
        }).ToList();

        // With no payments stored, the payment label falls back to the general-public constant,
        // the received amount to the ticket total, and the change to zero. With payments, keys are
        // joined once each, for example "efectivo + tarjeta".
        var claveFormaPago = pagos.Count > 0
            ? string.Join(" + ", pagos.Select(p => p.FormaPago).Distinct())
            : Constantes.PublicoGeneral;
        var montoRecibido = pagos.Count > 0
            ? pagos.Sum(p => p.MontoDecimal)
            : ticket.TotalDecimal;
        var cambio = pagos.Count > 0
            ? pagos.Sum(p => p.CambioDecimal)
            : 0m;

        // The business, branch, box and cashier names come from the current session, not from the
        // stored ticket; the ticket's own timestamp is converted to local time.
        return ResultadoOperacion<DtoTicketCobrado>.Exito(
            new DtoTicketCobrado
            {
                TicketId = ticket.TicketId,
                Folio = ticket.Folio,
                Fecha = ticket.CreadoEn.ToLocalTime(),
                NegocioId = ticket.NegocioId!,
                NegocioNombre = _appSesion.NegocioNombre,
                SucursalNombre = _appSesion.SucursalNombre,
                CajaId = ticket.CajaId!,
                CajaNombre = _appSesion.CajaNombre,
                CajeroNombre = _appSesion.UsuarioNombre,
                ClienteNombre = !string.IsNullOrWhiteSpace(ticket.ClienteNombre) ? ticket.ClienteNombre : Constantes.PublicoGeneral,
                ListaPrecioId = ticket.ListaPrecioId,
                ListaPrecioNombre = ticket.ListaPrecioNombre,
                Subtotal = ticket.SubtotalDecimal,
                Descuento = ticket.DescuentoDecimal,
                Total = ticket.TotalDecimal,
                MontoRecibido = montoRecibido,
                Cambio = cambio,
                FormaPago = claveFormaPago,
                Pagos = pagos.Select(p => new DtoPagoTicketResumen
                {
                    ClaveFormaPago = p.FormaPago,
                    NombreFormaPago = CapitalizarFormaPago(p.FormaPago),
                    Monto = p.MontoDecimal,
                    Cambio = p.CambioDecimal,
                    Referencia = p.Referencia
                }).ToList(),
                EstaCancelado = string.Equals(ticket.Estado, EnumExtensiones.ObtenerDescripcion(EstadoTicket.Cancelado), StringComparison.OrdinalIgnoreCase),
                Partidas = partidas
            },
            "Consulta realizada con éxito.");
    }

    /// <summary>
    /// Turns a stored payment key into a display label: underscores become spaces and each word is
    /// capitalized, so "tarjeta_credito" becomes "Tarjeta Credito".
    /// </summary>
    private static string CapitalizarFormaPago(string clave)
    {
        // A null or blank key returns the same general-public constant that ConsultarTicketAsync
        // uses when a ticket has no payments.
        if (string.IsNullOrWhiteSpace(clave)) return Constantes.PublicoGeneral;
        // Splitting with RemoveEmptyEntries drops repeated spaces, so each remaining word has at
        // least one character for p[0].
        var txt = clave.Trim().Replace('_', ' ');
        var palabras = txt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', palabras.Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant()));
    }

    /// <summary>
    /// Consulta el historial de tickets vendidos en la sucursal indicada o configurada.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoResumenTicketVenta>>> ObtenerHistorialVentasAsync(
        string? sucursalId = null,
        DateTime? fechaInicio = null,
        DateTime? fechaFin = null,
        int limite = 100)
    {
        // Repository exceptions become a ServidorFalla result, and the technical detail is not
        // kept.
        try
        {
            // A null branch argument falls back to the session's branch; the dates and the limit
            // are passed through unchanged.
            var sucursal = sucursalId ?? _appSesion.SucursalId;
            var lista = await _repositorioVenta.ListarTicketsHistorialAsync(sucursal, fechaInicio, fechaFin, limite);
            return ResultadoOperacion<List<DtoResumenTicketVenta>>.Exito(lista.ToList(), "Consulta realizada con éxito.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<List<DtoResumenTicketVenta>>.Falla(
                $"No fue posible consultar el historial de ventas: {ex.Message}",
                Constantes.Errores.ServidorFalla);
        }
    }

    /// <summary>
    /// Cancela un ticket de venta restaurando existencias y anulando el cobro, registrando en bitácora.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> CancelarVentaAsync(string ticketId, string motivo, string? pinSupervisor = null, bool confirmoDevolucionEfectivo = false)
    {
        // Missing arguments are rejected before the session is checked, so even an unauthenticated
        // call gets the more specific error.
        if (string.IsNullOrWhiteSpace(ticketId))
        {
            return ResultadoOperacion<bool>.Falla("El identificador del ticket no puede estar vacío.", Constantes.Errores.VentaCancelarSinTicketId);
        }

        if (string.IsNullOrWhiteSpace(motivo))
        {
            return ResultadoOperacion<bool>.Falla("Debe capturar un motivo detallado de cancelación.", Constantes.Errores.VentaCancelarSinMotivo);
        }

        if (!_appSesion.EstaAutenticado)
        {
            return ResultadoOperacion<bool>.Falla("No hay una sesión activa para cancelar ventas.", Constantes.Errores.VentaCancelarNoAutenticada);
        }

        // By default the cancellation is recorded under the logged-in user. It switches to the
        // supervisor only when a PIN authorizes it.
        var cancelarUsuarioId = _appSesion.UsuarioId!;
        // A user who holds CancelarPorMonto cancels directly; everyone else needs a valid
        // supervisor PIN, and that check requires _servicioAuth.
        if (!_appSesion.TienePermiso(Constantes.Permisos.CancelarPorMonto))
        {
            if (string.IsNullOrWhiteSpace(pinSupervisor))
            {
                return ResultadoOperacion<bool>.Falla("PIN de supervisor requerido para cancelar.", Constantes.Errores.VentaCancelarPinRequerido);
            }

            if (_servicioAuth != null)
            {
                // The PIN is trimmed before validation, and a failed validation or a result
                // without data is rejected the same way.
                var validacionSupervisor = await _servicioAuth.ValidarPinAsync(pinSupervisor.Trim());
                if (!validacionSupervisor.EsExitoso || validacionSupervisor.Datos == null)
                {
                    return ResultadoOperacion<bool>.Falla("PIN de supervisor no válido.", Constantes.Errores.VentaCancelarPinInvalido);
                }

                // The supervisor is accepted if their role's numeric value is below Cajero's, or
                // if they hold the CancelarPorMonto permission. Either condition alone is enough.
                if ((int)validacionSupervisor.Datos.Rol < (int)Dominio.Enumeraciones.RolUsuario.Cajero || 
                    (validacionSupervisor.Datos.Permisos != null && validacionSupervisor.Datos.Permisos.Contains(Constantes.Permisos.CancelarPorMonto)))
                {
                    cancelarUsuarioId = validacionSupervisor.Datos.UsuarioId;
                }
                else
                {
                    return ResultadoOperacion<bool>.Falla("El supervisor no tiene rango suficiente para autorizar cancelaciones.", Constantes.Errores.VentaCancelarRangoInsuficiente);
                }
            }
            else
            {
                return ResultadoOperacion<bool>.Falla("Servicio de autorización no disponible en el núcleo.", Constantes.Errores.VentaCancelarSupervisorNoDisponible);
            }
        }

        // The repository performs the actual cancellation and receives the acting user, the
        // trimmed reason, and whether a cash refund was confirmed.
        var resultado = await _repositorioVenta.CancelarVentaAsync(ticketId, cancelarUsuarioId, motivo.Trim(), confirmoDevolucionEfectivo);
        // Turn, stock and client listeners are notified only when the cancellation succeeded. The
        // repository's result, including any failure, is returned to the caller unchanged.
        if (resultado.EsExitoso)
        {
            _notificador?.NotificarTurnoCajaModificado();
            _notificador?.NotificarStockModificado();
            _notificador?.NotificarClientesModificado();
        }

        return resultado;
    }

    /// <summary>
    /// The 16-byte MD5 digest is exactly the length the Guid constructor needs, so the same key
    /// always maps to the same ticket id.
    /// </summary>
    private static string GenerarGuidDeterministicoDesdeIdempotenciaKey(string idempotenciaKey)
    {
        // UTF-8 bytes are hashed, so keys that differ only in case or spacing produce different
        // ids.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(idempotenciaKey));
        // Guid stores its first three fields in little-endian order, so the resulting string is
        // not the digest written out in hex order.
        return new Guid(bytes).ToString();
    }
}
