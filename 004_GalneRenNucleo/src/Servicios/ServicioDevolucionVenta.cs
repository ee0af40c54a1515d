/*
 * Handles sale returns in two stages: a query that finds a ticket and reports, for each line, how
 * much was bought and how much earlier returns already took back, and a processing step that
 * rechecks those quantities before recording the return. Both stages rebuild the already-returned
 * totals from the ticket's stored returns instead of trusting figures sent by the caller.
 * Processing authorizes the session or a supervisor PIN, prices each line from the original unit
 * price in centavos, obtains a folio, and requires an open shift on the register. It then hands
 * the header, lines and cash outflow to the returns repository in one call. Auditing and change
 * notifications run only after that call succeeds, and are skipped when their optional services
 * were not supplied.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Flujo de devoluciones de venta.
/// Valida las partidas solicitadas contra lo disponible en el ticket de origen y registra la devolución junto con su salida de caja, folio y auditoría.
/// </summary>
public class ServicioDevolucionVenta : IServicioDevolucionVenta
{
    private readonly IRepositorioDevolucionVenta _repositorioDevolucion;
    private readonly IRepositorioVenta _repositorioVenta;
    private readonly IRepositorioCaja _repositorioCaja;
    /// <summary>
    /// Optional services for auditoría, folios and notifications stay null when not injected; every
    /// use checks for null first, so a return still completes without them.
    /// </summary>
    private readonly IRepositorioAuditoria? _repositorioAuditoria;
    private readonly IServicioAuth _servicioAuth;
    private readonly IServicioFolio? _servicioFolio;
    private readonly IAppSesion _sesion;
    private readonly IServicioNotificacionCambios? _notificadorCambios;

    /// <summary>
    /// Five dependencies are mandatory and throw ArgumentNullException when null; the last three
    /// default to null and are stored as given.
    /// </summary>
    public ServicioDevolucionVenta(
        IRepositorioDevolucionVenta repositorioDevolucion,
        IRepositorioVenta repositorioVenta,
        IRepositorioCaja repositorioCaja,
        IAppSesion sesion,
        IServicioAuth servicioAuth,
        IRepositorioAuditoria? repositorioAuditoria = null,
        IServicioFolio? servicioFolio = null,
        IServicioNotificacionCambios? notificadorCambios = null)
    {
        _repositorioDevolucion = repositorioDevolucion ?? throw new ArgumentNullException(nameof(repositorioDevolucion));
        _repositorioVenta = repositorioVenta ?? throw new ArgumentNullException(nameof(repositorioVenta));
        _repositorioCaja = repositorioCaja ?? throw new ArgumentNullException(nameof(repositorioCaja));
        _sesion = sesion ?? throw new ArgumentNullException(nameof(sesion));
        _servicioAuth = servicioAuth ?? throw new ArgumentNullException(nameof(servicioAuth));
        _repositorioAuditoria = repositorioAuditoria;
        _servicioFolio = servicioFolio;
        _notificadorCambios = notificadorCambios;
    }

    /// <summary>
    /// Localiza el ticket de origen y extrae todas sus líneas con el cálculo exacto de cantidades disponibles susceptibles de devolución.
    /// </summary>
    public async Task<ResultadoOperacion<DtoConsultaTicketDevolucion>> ConsultarTicketParaDevolucionAsync(
        string folioOTicketId,
        string? sucursalId = null)
    {
        // A blank or whitespace-only reference fails before any repository call.
        if (string.IsNullOrWhiteSpace(folioOTicketId))
        {
            return ResultadoOperacion<DtoConsultaTicketDevolucion>.Falla(
                "Proporcione un folio de ticket, ticket ID o código de barras válido para consultar.",
                ErroresGalneRen.ParametrosInvalidos);
        }

        try
        {
            // 1. Localizar ticket por folio y, si no existe, por ID
            var busqueda = folioOTicketId.Trim();
            // The trimmed reference is tried first as a folio, filtered by the optional branch,
            // and only then as a ticket ID, which is looked up without the branch filter.
            Ticket? ticket = await _repositorioVenta.ObtenerPorFolioAsync(busqueda, sucursalId);
            ticket ??= await _repositorioVenta.ObtenerPorIdAsync(busqueda);

            if (ticket == null)
            {
                return ResultadoOperacion<DtoConsultaTicketDevolucion>.Falla(
                    $"No se encontró ningún ticket de venta con referencia '{busqueda}' en esta sucursal.",
                    "TICKET_NO_EXISTE");
            }

            // Estado is stored as text, so it is compared case-insensitively with the enum's
            // description; both canceled and fully returned tickets stop the query.
            if (string.Equals(ticket.Estado, EstadoTicket.Cancelado.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<DtoConsultaTicketDevolucion>.Falla(
                    $"El ticket con folio '{ticket.Folio}' ha sido cancelado. No se puede emitir devolución sobre un documento cancelado.",
                    ErroresGalneRen.OperacionInvalida);
            }

            if (string.Equals(ticket.Estado, EstadoTicket.Devuelto.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<DtoConsultaTicketDevolucion>.Falla(
                    $"El ticket con folio '{ticket.Folio}' ya ha sido procesado en su totalidad como una devolución completa.",
                    ErroresGalneRen.OperacionInvalida);
            }

            // 2. Recuperar las partidas de renglones originales con el snapshot intacto
            var detallesRaw = await _repositorioVenta.ObtenerDetallesAsync(ticket.TicketId);
            var detalles = detallesRaw.ToList();

            // A ticket with no lines is reported with the same TICKET_NO_EXISTE code as a missing
            // ticket.
            if (detalles.Count == 0)
            {
                return ResultadoOperacion<DtoConsultaTicketDevolucion>.Falla(
                    $"El ticket '{ticket.Folio}' carece de detalles de productos o partidas registradas.",
                    "TICKET_NO_EXISTE");
            }

            // 3. Recuperar devoluciones previas en la base de datos para este ticket y sumar cantidades ya devueltas
            var devolucionesPrevias = await _repositorioDevolucion.ListarPorTicketIdAsync(ticket.TicketId);
            // Sums every earlier return's quantity for each original line id; for example, two
            // prior returns of 1 and 0.5 on one line give 1.5. Lines never returned are absent
            // here and read as zero below.
            var cantidadesDevueltas = devolucionesPrevias
                .SelectMany(d => d.Partidas)
                .GroupBy(p => p.DetalleTicketId)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Cantidad));

            // 4. Mapear los detalles a la partida de la solicitud, omitiendo partidas sin producto y el SKU reservado
            var partidasDto = new List<DtoPartidaTicketDevolucion>();
            foreach (var d in detalles)
            {
                // Lines with no product, or with the reserved SKU of ServicioPuntoVenta, are left
                // out, so they are never offered for return.
                if (string.IsNullOrWhiteSpace(d.ProductoId) || d.ProductoId == GalneRen.Nucleo.Servicios.ServicioPuntoVenta.SkuReservado)
                    continue;

                // When the line has no prior returns, TryGetValue leaves previas at 0.
                cantidadesDevueltas.TryGetValue(d.DetalleId, out var previas);

                // The unit is trimmed and upper-cased, so " kg " becomes "KG"; when it is empty,
                // bulk items fall back to "KG" and all others to an empty string.
                string unidadMedidaStr = !string.IsNullOrWhiteSpace(d.UnidadMedida)
                    ? d.UnidadMedida.Trim().ToUpperInvariant()
                    : (d.EsGranel ? "KG" : string.Empty);

                // Sku repeats ProductoId and CantidadADevolver starts at 0 for the caller to fill
                // in; no available amount is computed here, only the purchased and previously
                // returned figures.
                partidasDto.Add(new DtoPartidaTicketDevolucion
                {
                    DetalleTicketId = d.DetalleId,
                    ProductoId = d.ProductoId,
                    ProductoNombre = d.NombreSnapshot ?? "Producto sin nombre",
                    Sku = d.ProductoId,
                    CodigoBarras = d.CodigoBarras ?? string.Empty,
                    UnidadMedida = unidadMedidaStr,
                    CantidadComprada = d.Cantidad,
                    CantidadPreviamenteDevuelta = previas,
                    PrecioUnitarioCentavos = d.PrecioUnitario,
                    CantidadADevolver = 0m
                });
            }

            // Every line can be filtered out above, for example a ticket whose only line carries
            // the reserved SKU.
            if (partidasDto.Count == 0)
            {
                return ResultadoOperacion<DtoConsultaTicketDevolucion>.Falla(
                    $"El ticket '{ticket.Folio}' no contiene partidas de bienes elegibles para devolución.",
                    ErroresGalneRen.OperacionInvalida);
            }

            // 5. Extraer resumen de origen de pago para instruir el reembolso en cuanto al efectivo
            var pagosRaw = await _repositorioVenta.ObtenerPagosAsync(ticket.TicketId);
            var pagos = pagosRaw.ToList();

            // Distinct payment forms are joined with " + "; payments EFECTIVO, TARJETA, EFECTIVO
            // give "EFECTIVO + TARJETA".
            string metodosPago = pagos.Count > 0
                ? string.Join(" + ", pagos.Select(p => p.FormaPago).Distinct())
                : "No especificado";

            // Any payment whose form contains one of these words, in any case, marks the sale as
            // cash. A mixed cash and card sale therefore makes FueCobradoConTerminal false, while
            // a ticket with no payments makes it true.
            bool fuePagoEnEfectivo = pagos.Any(p =>
                p.FormaPago.Contains("EFECTIVO", StringComparison.OrdinalIgnoreCase) ||
                p.FormaPago.Contains("CONTADO", StringComparison.OrdinalIgnoreCase) ||
                p.FormaPago.Contains("CASH", StringComparison.OrdinalIgnoreCase));

            // FechaVentaUtc keeps the stored value, while FechaVentaFormato shows the same instant
            // converted to local time.
            var resumen = new DtoConsultaTicketDevolucion(
                TicketId: ticket.TicketId,
                Folio: ticket.Folio,
                SucursalId: ticket.SucursalId,
                CajaId: ticket.CajaId,
                UsuarioId: ticket.UsuarioId ?? string.Empty,
                CajeroNombre: "Venta H. Matriz",
                ClienteId: ticket.ClienteId,
                ClienteNombre: ticket.ClienteNombre ?? "Cliente Mostrador",
                FechaVentaUtc: ticket.CreadoEn,
                FechaVentaFormato: ManejadorFechasGalneRen.AFechaLocal(ticket.CreadoEn).ToString("dd/MM/yyyy HH:mm:ss"),
                TotalVentaCentavos: ticket.Total,
                TotalVentaDecimal: ticket.TotalDecimal,
                FormaPagoPrincipal: metodosPago,
                FueCobradoConTerminal: !fuePagoEnEfectivo,
                EstaCancelado: false,
                Partidas: partidasDto
            );

            return ResultadoOperacion<DtoConsultaTicketDevolucion>.Exito(resumen);
        }
        catch (Exception ex)
        {
            // Any exception from the repositories becomes an OperacionInvalida failure carrying
            // the exception message.
            return ResultadoOperacion<DtoConsultaTicketDevolucion>.Falla(
                $"Error de base de datos al consultar historial de devoluciones: {ex.Message}",
                ErroresGalneRen.OperacionInvalida);
        }
    }

    /// <summary>
    /// Registra la devolución con su folio y el movimiento de salida en caja, y deja constancia en auditoría.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoDevolucionVenta>> ProcesarDevolucionAsync(
        DtoSolicitudDevolucionVenta dto,
        string? pinSupervisor = null)
    {
        // These first checks need no repository: a ticket id, at least one positive quantity, and
        // a reason of at least three characters after trimming.
        if (dto == null || string.IsNullOrWhiteSpace(dto.TicketId))
        {
            return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                "Debe especificar la referencia del ticket de origen para emitir una devolución.",
                ErroresGalneRen.ParametrosInvalidos);
        }

        // Lines with zero or negative quantities are dropped rather than rejected, so the request
        // fails here only when none remain.
        var partidasSolicitud = dto.Partidas?.Where(p => p.CantidadADevolver > 0).ToList();
        if (partidasSolicitud == null || partidasSolicitud.Count == 0)
        {
            return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                "La solicitud de devolución debe incluir al menos un producto con cantidad válida superior a cero.",
                ErroresGalneRen.ParametrosInvalidos);
        }

        string motivoNormalizado = dto.Motivo?.Trim() ?? string.Empty;
        // The length is checked on the trimmed text, so " ok " becomes "ok" and fails.
        if (string.IsNullOrWhiteSpace(motivoNormalizado) || motivoNormalizado.Length < 3)
        {
            return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                "Ingrese un motivo descriptivo (mínimo 3 caracteres) que justifique esta devolución por seguridad de inventario y financiera.",
                ErroresGalneRen.ParametrosInvalidos);
        }

        try
        {
            // Paso 1: Validar ticket y estado actual
            Ticket? ticket = await _repositorioVenta.ObtenerPorIdAsync(dto.TicketId);
            // Unlike the query, processing looks the ticket up only by ID, so the caller must pass
            // the TicketId that ConsultarTicketParaDevolucionAsync returned rather than a folio.
            if (ticket == null)
            {
                return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                    "El ticket de origen no existe en la base de datos.",
                    "TICKET_NO_EXISTE");
            }

            // The state checks from the query are repeated because the ticket may have been
            // canceled or fully returned between consulting and processing.
            if (string.Equals(ticket.Estado, EstadoTicket.Cancelado.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                    "El ticket de venta seleccionado ha sido cancelado previamente. No se permite realizar devoluciones.",
                    ErroresGalneRen.OperacionInvalida);
            }

            if (string.Equals(ticket.Estado, EstadoTicket.Devuelto.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                    "Este ticket ya se encuentra liquidado como 'Devuelto'. No se pueden emitir devoluciones adicionales sobre el mismo documento.",
                    ErroresGalneRen.OperacionInvalida);
            }

            // Paso 2: Autorización por jerarquía y supervisor
            string cajeroIdDefinitivo = !string.IsNullOrWhiteSpace(dto.UsuarioId) ? dto.UsuarioId : _sesion.UsuarioId;
            // cajeroIdDefinitivo starts as the request's UsuarioId or else the session user. The
            // session is authorized outright by the Admin role or by the DevolverVenta permission.
            bool autorizadoPorRol = _sesion.TieneRol(RolUsuario.Admin) || _sesion.TienePermiso(PermisosConocidosExtensiones.DevolverVenta);

            if (!autorizadoPorRol)
            {
                // Without those rights a supervisor PIN is mandatory; a blank PIN fails without
                // calling the auth service.
                if (string.IsNullOrWhiteSpace(pinSupervisor))
                {
                    return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                        "Acceso denegado. La sesión actual carece de privilegios de autorización. Ingrese el PIN de seguridad de un Supervisor o Administrador.",
                        ErroresGalneRen.Autorizacion);
                }

                // The PIN is trimmed before validation, and a failed result is treated the same as
                // one without user data.
                var validacionPin = await _servicioAuth.ValidarPinAsync(pinSupervisor.Trim());
                if (!validacionPin.EsExitoso || validacionPin.Datos == null)
                {
                    return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                        "El PIN ingresado es incorrecto o el usuario no existe.",
                        ErroresGalneRen.Autorizacion);
                }

                // The PIN's user qualifies when its role value compares less than or equal to
                // Admin, or when its permission list contains DevolverVenta.
                bool tieneRolElevado = validacionPin.Datos.Rol <= RolUsuario.Admin || 
                                       (validacionPin.Datos.Permisos != null && validacionPin.Datos.Permisos.Contains(PermisosConocidosExtensiones.DevolverVenta));

                if (!tieneRolElevado)
                {
                    return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                        "El usuario correspondiente al PIN proporcionado no cuenta con privilegios de Supervisor o Administrador para invalidar este registro.",
                        ErroresGalneRen.Autorizacion);
                }

                // When a PIN authorizes the return, the supervisor replaces the request or session
                // user on the return header, the cash movement and the audit entry.
                cajeroIdDefinitivo = validacionPin.Datos.UsuarioId;
            }

            // Paso 3: Obtener snapshot de detalles del ticket original
            var detallesRaw = await _repositorioVenta.ObtenerDetallesAsync(ticket.TicketId);
            // Keyed by DetalleId, this dictionary includes the product-less and reserved-SKU lines
            // that the query hides. A duplicate DetalleId makes ToDictionary throw, which ends in
            // the generic failure below.
            var diccionarioDetallesOriginales = detallesRaw.ToDictionary(d => d.DetalleId);

            // Paso 4: Obtener cantidad devuelta previamente
            var devolucionesPrevias = await _repositorioDevolucion.ListarPorTicketIdAsync(ticket.TicketId);
            // Rebuilt from storage rather than taken from the request, so any
            // CantidadPreviamenteDevuelta sent back by the caller plays no part in the check.
            var cantidadesDevueltas = devolucionesPrevias
                .SelectMany(d => d.Partidas)
                .GroupBy(p => p.DetalleTicketId)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Cantidad));

            // Paso 5: Validar cantidades solicitadas contra disponibles y calcular subtotales
            var partidasEntidad = new List<DevolucionVentaDetalle>();
            // Running total in centavos of all line subtotals; it later becomes both the refunded
            // amount and the cash outflow.
            int montoTotalDevolver = 0;
            var timestampFijo = DateTime.UtcNow; // Un mismo timestamp para todos los registros de la devolución

            foreach (var solicitado in partidasSolicitud)
            {
                // A line id that is not in the original ticket aborts the whole request; nothing
                // has been written at this point.
                if (!diccionarioDetallesOriginales.TryGetValue(solicitado.DetalleTicketId, out var original))
                {
                    return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                        "Alguna partida de la solicitud de devolución ya no corresponde al detalle original del ticket de origen.",
                        ErroresGalneRen.ParametrosInvalidos);
                }

                cantidadesDevueltas.TryGetValue(solicitado.DetalleTicketId, out var previas);
                // Clamped at zero: bought 3 with 3.5 already returned yields 0 instead of -0.5, so
                // any positive request fails. Bought 5 with 2 returned allows up to 3, and asking
                // for 3.5 fails.
                var disponibles = Math.Max(0m, original.Cantidad - previas);

                if (solicitado.CantidadADevolver > disponibles)
                {
                    return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                        $"La cantidad solicitada ({solicitado.CantidadADevolver:G29}) supera el remanente disponible de devolución ({disponibles:G29}) con {previas:G29} ya devueltas previamente.",
                        ErroresGalneRen.OperacionInvalida);
                }

                // El subtotal es calculado estrictamente por cantidad * precio unitario original (en centavos)
                int subtotalCalculado = (int)Math.Round(solicitado.CantidadADevolver * original.PrecioUnitario, MidpointRounding.AwayFromZero);
                // Before this line, the subtotal is rounded half away from zero to whole centavos:
                // 1.5 kg at 2999 centavos is 4498.5, which gives 4499, and 2 units at 1550 give
                // 3100.
                montoTotalDevolver += subtotalCalculado;

                // Each line gets its own GUID; DevolucionId is filled in later, once the header ID
                // exists.
                partidasEntidad.Add(new DevolucionVentaDetalle
                {
                    DevolucionDetalleId = Guid.NewGuid().ToString("D"),
                    DetalleTicketId = solicitado.DetalleTicketId,
                    ProductoId = original.ProductoId,
                    Cantidad = solicitado.CantidadADevolver,
                    PrecioUnitario = original.PrecioUnitario,
                    Subtotal = subtotalCalculado,
                    CreadoEn = timestampFijo,
                    ProductoNombre = original.NombreSnapshot
                });
            }

            // Paso 6: Determinación de los identificadores de negocio finales e impacto en caja (egreso)
            string sucursalIdDefinitivo = !string.IsNullOrWhiteSpace(dto.SucursalId) ? dto.SucursalId : ticket.SucursalId;
            // Branch and register come from the request when given, otherwise from the ticket. The
            // register chosen here decides both the folio series and which shift must be open.
            string cajaIdDefinitivo = !string.IsNullOrWhiteSpace(dto.CajaId) ? dto.CajaId : ticket.CajaId;

            // Obtener folio de la devolución desde el servicio de folios
            string folioDevolucion;
            // The folio series uses the fixed key DEVOLUCION_VENTA, scoped to register and branch.
            // Without the service, a local folio is built as DEV-, the UTC date as yyyyMMdd, a
            // dash, and the first six characters of a new GUID.
            if (_servicioFolio != null)
            {
                folioDevolucion = await _servicioFolio.GenerarSiguienteFolioAsync("DEVOLUCION_VENTA", cajaIdDefinitivo, sucursalIdDefinitivo);
            }
            else
            {
                // Folio local cuando no hay servicio de folios disponible
                folioDevolucion = $"DEV-{timestampFijo:yyyyMMdd}-{Guid.NewGuid().ToString("D").Substring(0, 6)}";
            }

            var turnoActivo = await _repositorioCaja.ObtenerTurnoActivoAsync(cajaIdDefinitivo);
            // The refund is paid out of the register's active shift; with no open shift the
            // request fails before anything is persisted.
            if (turnoActivo == null)
            {
                return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                    "No se puede registrar el impacto financiero de la devolución: la caja correspondiente al ticket de origen no cuenta con un turno abierto en este momento.",
                    ErroresGalneRen.CajaCerrada);
            }

            string movimientoId = Guid.NewGuid().ToString("D");
            // Records an outflow of the full refund total against the active shift and the
            // authorizing user, with the return folio, ticket folio and reason in its concept
            // text.
            var movimientoEgreso = new MovimientoCaja
            {
                MovimientoId = movimientoId,
                TurnoId = turnoActivo.TurnoId,
                CajaId = cajaIdDefinitivo,
                UsuarioId = cajeroIdDefinitivo,
                Tipo = TipoMovimientoCaja.Salida.ObtenerDescripcion(),
                Monto = montoTotalDevolver,
                Concepto = $"Devolución Total/Parcial - {folioDevolucion} (Ticket de Venta Ref: {ticket.Folio}) - Motivo: {motivoNormalizado}",
                OcurridoEn = timestampFijo
            };

            // Paso 7: Persistir maestro, partidas y movimiento de caja
            string devolucionIdGenerado = Guid.NewGuid().ToString("D");
            // The business id falls back to the ticket's, just as the branch and register do.
            string negocioIdEfectivo = !string.IsNullOrWhiteSpace(dto.NegocioId) ? dto.NegocioId : ticket.NegocioId;

            // MetodoReembolso is always EFECTIVO regardless of how the sale was paid, matching the
            // cash outflow above.
            var entidadDevolucion = new DevolucionVenta
            {
                DevolucionId = devolucionIdGenerado,
                NegocioId = negocioIdEfectivo,
                SucursalId = sucursalIdDefinitivo,
                CajaId = cajaIdDefinitivo,
                UsuarioId = cajeroIdDefinitivo,
                TicketId = ticket.TicketId,
                Folio = folioDevolucion,
                TotalReembolsado = montoTotalDevolver,
                MetodoReembolso = "EFECTIVO",
                Motivo = motivoNormalizado,
                MovimientoCajaId = movimientoId,
                CreadoEn = timestampFijo,
                FolioTicket = ticket.Folio
            };

            // Asignar ID de devolución a los detalles
            foreach (var det in partidasEntidad)
            {
                // Links every line to the header before persisting, since the lines were built
                // before the header ID was generated.
                det.DevolucionId = devolucionIdGenerado;
            }

            // Header, lines and movement go to the repository together with the shared timestamp.
            // Its result is returned unchanged: immediately on failure, or at the end on success.
            var resultadoPersistencia = await _repositorioDevolucion.RegistrarDevolucionAsync(entidadDevolucion, partidasEntidad, movimientoEgreso, timestampFijo);
            if (!resultadoPersistencia.EsExitoso)
            {
                return resultadoPersistencia;
            }

            // Paso 8: Auditoría de Eventos y notificaciones de cambio
            if (_repositorioAuditoria != null)
            {
                // The amount in centavos is converted to pesos and formatted as currency for the
                // audit description.
                string montoMoneda = ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(montoTotalDevolver));
                await _repositorioAuditoria.RegistrarEventoAsync(
                    cajeroIdDefinitivo,
                    "DevolucionVenta",
                    "DevolucionVenta",
                    devolucionIdGenerado,
                    $"Folio {folioDevolucion} emitido bajo Ticket Original {ticket.Folio} por reembolso de {montoMoneda}. Partidas: {partidasSolicitud.Count}. Motivo: {dto.Motivo}."
                );
            }

            // Notificar cambios de stock y de turno de caja
            _notificadorCambios?.NotificarStockModificado();
            // Both notifications fire only after a successful save, since a return changes stock
            // and the shift's cash.
            _notificadorCambios?.NotificarTurnoCajaModificado();

            return resultadoPersistencia;
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including the folio service and auditoría, become an
            // OperacionInvalida failure carrying the exception message.
            return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                $"Error de integridad transaccional al procesar la devolución en Supabase: {ex.Message}",
                ErroresGalneRen.OperacionInvalida);
        }
    }

    /// <summary>
    /// Recupera la cabecera completa de una devolución específica previamente registrada en el sistema.
    /// </summary>
    public async Task<ResultadoOperacion<DevolucionVenta>> ObtenerDevolucionPorFolioAsync(
        string folio,
        string? sucursalId = null)
    {
        // A blank folio fails without a lookup; otherwise the trimmed folio is searched,
        // optionally within one branch.
        if (string.IsNullOrWhiteSpace(folio))
        {
            return ResultadoOperacion<DevolucionVenta>.Falla(
                "Proporcione el folio de la devolución a recuperar.",
                ErroresGalneRen.ParametrosInvalidos);
        }

        try
        {
            var devolucion = await _repositorioDevolucion.ObtenerPorFolioAsync(folio.Trim(), sucursalId);
            // A missing return is reported with the same TICKET_NO_EXISTE code used for missing
            // tickets.
            if (devolucion == null)
            {
                return ResultadoOperacion<DevolucionVenta>.Falla(
                    $"No se encontró ninguna devolución con folio jurídico '{folio}' en esta sucursal.",
                    "TICKET_NO_EXISTE");
            }

            return ResultadoOperacion<DevolucionVenta>.Exito(devolucion);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<DevolucionVenta>.Falla(
                $"Error de base de datos al obtener el folio de devolución: {ex.Message}",
                ErroresGalneRen.OperacionInvalida);
        }
    }
}
