/*
 * Handles returnable-container guarantee slips (vales): registering a loan with its guarantee
 * lines, refunding it through an open cash shift, marking it sold, looking it up or listing it,
 * and settling expired slips in bulk. Each operation follows the same pattern: validate input,
 * read or write through the container repository, then optionally write an audit entry and raise
 * change notifications. Expected failures come back as a failed ResultadoOperacion rather than an
 * exception, and every public operation wraps its work in a catch-all. Three per-business
 * preferences are read and saved here as strings: validity days, automatic charging and automatic
 * settlement of expired slips. A read that fails or finds no value falls back to the public
 * default constants.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Servicio de aplicación que orquesta la lógica de negocio del sistema de préstamos y devoluciones de envases retornables.
    /// </summary>
    public class ServicioEnvases : IServicioEnvases
    {
        /// <summary>
        /// Required collaborators. They are stored as given, and every method dereferences them
        /// without checking for null.
        /// </summary>
        private readonly IRepositorioEnvases _repositorioEnvases;
        private readonly IServicioFolio _servicioFolio;
        private readonly IRepositorioPreferencias _repositorioPreferencias;
        private readonly IRepositorioCaja _repositorioCaja;
        /// <summary>
        /// Optional collaborators. Each use is guarded by a null check or by ?., so leaving one out
        /// only drops that side effect: branch names, ticket and customer data, audit entries, or
        /// change notifications.
        /// </summary>
        private readonly IRepositorioNegocio? _repositorioNegocio;
        private readonly IRepositorioVenta? _repositorioVenta;
        private readonly IRepositorioAuditoria? _repositorioAuditoria;
        private readonly IServicioNotificacionCambios? _notificador;

        // Constantes para parametrización dinámica de los días de vigencia
        public const string ClavePreferenciaDiasVigencia = "dias_vigencia_vale_envase";
        /// <summary>
        /// Fallback when the preference is missing, blank, not an integer, negative, or its read
        /// throws. It also applies when a loan request carries no positive day count of its own.
        /// </summary>
        public const int DiasVigenciaPredeterminados = 7;

        // Constantes para parametrización dinámica de la venta automática de vales
        public const string ClavePreferenciaCobroAutomatico = "envases_cobro_automatico";
        /// <summary>
        /// Returned by ObtenerCobroAutomaticoConfiguradoAsync only when the stored value is null or
        /// whitespace, or when the read throws.
        /// </summary>
        public const bool CobroAutomaticoPredeterminado = true;

        // Constantes para liquidación automática de vales vencidos
        public const string ClavePreferenciaLiquidarVencidosAutomatico = "envases_liquidar_vencidos_automatico";
        /// <summary>
        /// Returned by ObtenerLiquidarVencidosAutomaticoConfiguradoAsync under the same conditions,
        /// so automatic settlement stays off until it is saved as enabled.
        /// </summary>
        public const bool LiquidarVencidosAutomaticoPredeterminado = false;

        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="ServicioEnvases"/>.
        /// </summary>
        public ServicioEnvases(
            IRepositorioEnvases repositorioEnvases,
            IServicioFolio servicioFolio,
            IRepositorioPreferencias repositorioPreferencias,
            IRepositorioCaja repositorioCaja,
            IRepositorioNegocio? repositorioNegocio = null,
            IRepositorioVenta? repositorioVenta = null,
            IRepositorioAuditoria? repositorioAuditoria = null,
            IServicioNotificacionCambios? notificador = null)
        {
            // Optional parameters default to null, so callers can build the service with only the
            // four required repositories.
            _repositorioEnvases = repositorioEnvases;
            _servicioFolio = servicioFolio;
            _repositorioPreferencias = repositorioPreferencias;
            _repositorioCaja = repositorioCaja;
            _repositorioNegocio = repositorioNegocio;
            _repositorioVenta = repositorioVenta;
            _repositorioAuditoria = repositorioAuditoria;
            _notificador = notificador;
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<PrestamoEnvase>> RegistrarPrestamoAsync(DtoRegistrarPrestamoEnvase dto)
        {
            // These guard clauses run before the try block and before any folio is requested. A
            // failure here never reaches the folio service or the repository.
            if (dto == null) return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_DatosIncompletosPrestamo, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);
            if (string.IsNullOrWhiteSpace(dto.NegocioId)) return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_NegocioIdRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);
            if (string.IsNullOrWhiteSpace(dto.SucursalId)) return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_SucursalIdRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);
            if (string.IsNullOrWhiteSpace(dto.CajaId)) return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_TurnoRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);
            if (dto.Partidas == null || dto.Partidas.Count == 0) return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_PartidasRequeridas, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            // The folio is generated before the lines are filtered. A request whose lines all have
            // a quantity of zero or less has therefore already called the folio service by the
            // time it is rejected at the empty-detail check.
            try
            {
                // 1. Generar folio único correlativo ("VAL-####")
                string folio = await _servicioFolio.GenerarSiguienteFolioAsync(Recursos.CadenasTexto.Folio_PrefijoVale, null, dto.SucursalId);

                // 2. Determinar la fecha límite de devolución
                // Orden de precedencia: valor manual del DTO > preferencia del negocio > predeterminado (7 días)
                int diasVigenciaFinal = dto.DiasVigencia > 0
                    ? dto.DiasVigencia
                    : await ObtenerDiasVigenciaConfiguradosAsync(dto.NegocioId);

                // One UTC timestamp is shared by the header, every detail line and the due date,
                // so all of them record the same instant.
                DateTime ahoraUtc = DateTime.UtcNow;
                // The zero branch is reachable only through the stored preference, because a DTO
                // value is used only when positive and the reader accepts 0. Such a slip gets a
                // due date ten years out instead of no due date.
                DateTime fechaLimite = diasVigenciaFinal > 0
                    ? ahoraUtc.AddDays(diasVigenciaFinal)
                    : ahoraUtc.AddYears(10); // Si es 0, es un vale sin caducidad definida

                // 3. Generar el identificador del encabezado del préstamo
                string prestamoId = Guid.NewGuid().ToString(Recursos.CadenasTexto.Formato_GuidN);

                // 4. Construir los renglones de detalle validando cantidades y calculando garantías
                var detallesEntidad = new List<DetallePrestamoEnvase>();
                // The guarantee total is kept in integer cents. It is the sum of the rounded
                // per-line subtotals, not the rounding of an unrounded grand total.
                int totalGarantiaCalculado = 0;

                // Lines are copied in request order, and each one gets a new detail id tied to the
                // header's prestamoId.
                foreach (var partida in dto.Partidas)
                {
                    // Skipped lines add nothing to the total and create no detail row. The request
                    // fails only if no line survives this filter.
                    if (partida.Cantidad <= 0) continue; // Omite cantidades cero o negativas

                    // Quantity times unit price in cents, rounded half away from zero. For
                    // example, 1.5 units at 333 cents gives 499.5, which becomes 500. The cast to
                    // int assumes the product fits in an int.
                    int subtotalPartida = (int)Math.Round(partida.Cantidad * partida.PrecioGarantiaUnitarioCentavos, MidpointRounding.AwayFromZero);
                    totalGarantiaCalculado += subtotalPartida;

                    // Each line starts with nothing returned (CantidadDevuelta 0). The description
                    // snapshot is stored on the line rather than looked up later.
                    detallesEntidad.Add(new DetallePrestamoEnvase
                    {
                        DetalleId = Guid.NewGuid().ToString(Recursos.CadenasTexto.Formato_GuidN),
                        PrestamoId = prestamoId,
                        ProductoEnvaseId = partida.ProductoEnvaseId,
                        ProductoOrigenId = partida.ProductoOrigenId,
                        DescripcionSnapshot = partida.DescripcionSnapshot,
                        CantidadPrestada = partida.Cantidad,
                        CantidadDevuelta = 0m,
                        PrecioGarantiaUnitario = partida.PrecioGarantiaUnitarioCentavos,
                        SubtotalGarantia = subtotalPartida,
                        CreadoEn = ahoraUtc
                    });
                }

                // An empty detail list means every line had a non-positive quantity, so nothing is
                // saved.
                if (detallesEntidad.Count == 0)
                {
                    return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_PartidasValidasRequeridas, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);
                }

                // 5. Armar la entidad cabecera
                var prestamoEntidad = new PrestamoEnvase
                {
                    PrestamoId = prestamoId,
                    NegocioId = dto.NegocioId,
                    SucursalId = dto.SucursalId,
                    CajaId = dto.CajaId,
                    UsuarioId = dto.UsuarioId,
                    FolioVale = folio,
                    TicketVentaId = dto.TicketVentaId,
                    Estado = EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion(),
                    TotalGarantia = totalGarantiaCalculado,
                    DiasVigencia = diasVigenciaFinal,
                    FechaPrestamo = ahoraUtc,
                    FechaLimite = fechaLimite,
                    Observaciones = dto.Observaciones,
                    CreadoEn = ahoraUtc
                };

                // 6. Persistir la operación de forma atómica en base de datos
                var resultadoRepo = await _repositorioEnvases.GuardarPrestamoAsync(prestamoEntidad, detallesEntidad);
                // Repository failures pass their own message through unchanged. Their error code
                // is used when present, otherwise the internal-error code.
                if (!resultadoRepo.IsExito)
                {
                    return ResultadoOperacion<PrestamoEnvase>.Falla(resultadoRepo.Mensaje, resultadoRepo.CodigoError ?? Recursos.CadenasTexto.CodigoError_ErrorInterno);
                }

                 // 7. Registrar pista de auditoría manual para el préstamo realizado
                 if (_repositorioAuditoria != null)
                 {
                     // Audit runs only after the save succeeds. If the audit call throws, the
                     // catch below reports a failure even though the loan is already persisted.
                     string totalFormateado = ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(totalGarantiaCalculado));
                     await _repositorioAuditoria.RegistrarEventoAsync(
                         usuarioId: dto.UsuarioId,
                         entidad: Recursos.CadenasTexto.TablaEntidadVentasEnvase_PrestamosEnvase,
                         accion: Recursos.CadenasTexto.EventoAudit_VentasEnvase,
                         entidadId: prestamoId,
                         detalle: $"{Recursos.CadenasTexto.RegistroEnvase_FolioVale} {prestamoEntidad.FolioVale} {Recursos.CadenasTexto.RegistroEnvase_RegistradoPor} {detallesEntidad.Count} {Recursos.CadenasTexto.RegistroEnvase_PorValorDe} {totalFormateado} {Recursos.CadenasTexto.RegistroEnvase_VigenteHasta} {ManejadorFechasGalneRen.AFechaLocal(fechaLimite, null).ToString(Recursos.CadenasTexto.FormatoFechaTickets)}{Recursos.CadenasTexto.Mensajes_ParenVa}"
                     );
                 }

                 // Both listeners are notified on success, because a loan counts as a stock change
                 // and also affects the cash shift.
                 _notificador?.NotificarStockModificado();
                 _notificador?.NotificarTurnoCajaModificado();
                 // Returns the entity built in memory, not a reloaded copy, so any values the
                 // repository fills in on its own are not reflected.
                 return ResultadoOperacion<PrestamoEnvase>.Exito(prestamoEntidad, $"{Recursos.CadenasTexto.Mensajes_PrestamoExito} {prestamoEntidad.FolioVale} {Recursos.CadenasTexto.Mensajes_PrestamoExitoRastreo}");
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one from the folio service or the preference
                // read, becomes an internal-error result whose text includes the exception
                // message.
                return ResultadoOperacion<PrestamoEnvase>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoRegistroPrestamo} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<PrestamoEnvase>> ProcesarDevolucionAsync(DtoDevolucionEnvase dto)
        {
            // Either identifier is enough. A request that carries neither fails before any lookup.
            if (dto == null || (string.IsNullOrWhiteSpace(dto.FolioVale) && string.IsNullOrWhiteSpace(dto.PrestamoId)))
                return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_DatosIncompletosDevolucion, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            // The branch is needed even when PrestamoId is given, because the folio fallback
            // lookup is scoped by branch.
            if (string.IsNullOrWhiteSpace(dto.SucursalId))
                return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_SucursalRequerida, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            try
            {
                // 1. Buscar el préstamo original
                PrestamoEnvase? prestamo = null;
                // The id takes precedence. The folio is tried only if the id is blank or finds
                // nothing, so a stale id plus a valid folio still resolves.
                if (!string.IsNullOrWhiteSpace(dto.PrestamoId))
                {
                    prestamo = await _repositorioEnvases.ObtenerPorIdAsync(dto.PrestamoId);
                }

                if (prestamo == null && !string.IsNullOrWhiteSpace(dto.FolioVale))
                {
                    prestamo = await _repositorioEnvases.ObtenerPorFolioAsync(dto.FolioVale, dto.SucursalId);
                }

                if (prestamo == null)
                {
                    // The error names the folio when one was supplied, otherwise the id that
                    // failed.
                    string identificador = !string.IsNullOrWhiteSpace(dto.FolioVale) ? dto.FolioVale : dto.PrestamoId;
                    return ResultadoOperacion<PrestamoEnvase>.Falla($"{Recursos.CadenasTexto.Mensajes_FolioValeNoEncontrado} {identificador}{Recursos.CadenasTexto.Mensajes_RevisarFolioSucursal}", Recursos.CadenasTexto.CodigoError_RecursoNoEncontrado);
                }

                // 2. Comprobar estatus
                if (prestamo.Estado == EstadoPrestamoEnvase.Devuelto.ObtenerDescripcion())
                {
                    // When a returned slip has no return date, the message uses a fallback text
                    // instead of a date.
                    string fecha = prestamo.FechaDevolucion.HasValue
                        ? ManejadorFechasGalneRen.AFechaLocal(prestamo.FechaDevolucion.Value).ToString(Recursos.CadenasTexto.Formato_FechaHoraCorta)
                        : Recursos.CadenasTexto.Fallback_FechaDesconocida;
                    return ResultadoOperacion<PrestamoEnvase>.Falla($"{Recursos.CadenasTexto.Mensajes_DevolucionYaFue} {fecha}.", Recursos.CadenasTexto.CodigoError_OperacionInvalida);
                }

                // Sold slips are detected both by the enum description and by a case-insensitive
                // text match. Any state other than returned, sold or cancelled continues to the
                // refund.
                if (prestamo.Estado == EstadoPrestamoEnvase.Vendido.ObtenerDescripcion() || string.Equals(prestamo.Estado, Recursos.CadenasTexto.EstadoPrestamo_Vendido, StringComparison.OrdinalIgnoreCase))
                    return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_ValeVendidoNoRecibe, Recursos.CadenasTexto.CodigoError_OperacionInvalida);

                if (prestamo.Estado == EstadoPrestamoEnvase.Cancelado.ObtenerDescripcion())
                    return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_ValeCanceladoNoRecibe, Recursos.CadenasTexto.CodigoError_OperacionInvalida);

                // 3. Obtener la caja activa del cajero que recibe el reembolso
                string? cajaIdDestino = !string.IsNullOrWhiteSpace(dto.CajaId) ? dto.CajaId : prestamo.CajaId;
                // The refund goes to the caller's cash register when one is given, otherwise to
                // the register that issued the loan. With neither, no shift is looked up.
                TurnoCaja? turnoActivo = !string.IsNullOrWhiteSpace(cajaIdDestino)
                    ? await _repositorioCaja.ObtenerTurnoActivoAsync(cajaIdDestino)
                    : null;

                // Without an open shift the method stops before building a movement or writing
                // anything.
                if (turnoActivo == null)
                {
                    return ResultadoOperacion<PrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_CajaNoAbierta, Recursos.CadenasTexto.CodigoError_ConcurrenciaInventario);
                }

                // 4. Generar la Entrada de Egreso de Efectivo en Caja
                DateTime ahoraUtc = DateTime.UtcNow;
                // The movement id is generated here so it can be both passed to the repository and
                // copied onto the returned entity.
                string movId = Guid.NewGuid().ToString(Recursos.CadenasTexto.Formato_GuidN);

                // The movement amount is the loan's whole TotalGarantia in cents. The per-line
                // CantidadDevuelta values are not read to compute a partial refund.
                var movimientoCaja = new MovimientoCaja
                {
                    MovimientoId = movId,
                    TurnoId = turnoActivo.TurnoId,
                    CajaId = cajaIdDestino!,
                    UsuarioId = dto.UsuarioId,
                    Tipo = TipoMovimientoCaja.DevolucionEnvase.ObtenerDescripcion(),
                    Monto = prestamo.TotalGarantia,
                    Concepto = $"{Recursos.CadenasTexto.Mensajes_ReembolsoGarantiaEnvases}{prestamo.FolioVale}{Recursos.CadenasTexto.Mensajes_ParenVa}",
                    OcurridoEn = ahoraUtc
                };

                // 5. Actualizar el estatus del vale a Devuelto y registrar el egreso de caja de forma atómica
                var resultadoRepo = await _repositorioEnvases.RegistrarDevolucionAsync(
                    prestamo.PrestamoId,
                    dto.UsuarioId,
                    movimientoCaja,
                    ahoraUtc);

                // On failure the already-loaded entity is left unchanged and the repository's
                // message and code are returned.
                if (!resultadoRepo.IsExito)
                {
                    return ResultadoOperacion<PrestamoEnvase>.Falla(resultadoRepo.Mensaje, resultadoRepo.CodigoError ?? Recursos.CadenasTexto.CodigoError_ErrorInterno);
                }

                // 6. Reflejar los cambios localmente en la entidad de retorno
                prestamo.Estado = EstadoPrestamoEnvase.Devuelto.ObtenerDescripcion();
                // These assignments mirror what was just persisted, so the caller gets the updated
                // state without a second read.
                prestamo.FechaDevolucion = ahoraUtc;
                prestamo.CajeroDevolucionId = dto.UsuarioId;
                prestamo.MovimientoCajaId = movId;

                // Formatted once and reused by both the audit detail and the success message.
                string montoFormateado = ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(prestamo.TotalGarantia));

                 // 7. Registrar pista de auditoría manual para la devolución realizada
                 if (_repositorioAuditoria != null)
                {
                     // The audit text reports TotalEnvases from the entity and the destination
                     // register id. A placeholder text is used if that id is null.
                     await _repositorioAuditoria.RegistrarEventoAsync(
                         usuarioId: dto.UsuarioId,
                         entidad: Recursos.CadenasTexto.TablaEntidadVentasEnvase_PrestamosEnvase,
                         accion: Recursos.CadenasTexto.EventoAudit_VentasEnvase,
                         entidadId: prestamo.PrestamoId,
                         detalle: $"{Recursos.CadenasTexto.RegistroEnvase_DevolucionVale} {prestamo.FolioVale} {Recursos.CadenasTexto.RegistroEnvase_ProcesadaCobrando} {montoFormateado} {Recursos.CadenasTexto.RegistroEnvase_En} {prestamo.TotalEnvases} {Recursos.CadenasTexto.RegistroEnvase_EnvasesReturnablesTurno} {cajaIdDestino ?? Recursos.CadenasTexto.EstadoPrestamo_Desconocida}."
                     );
                }

                // Notifications are raised only after a successful save, as in the loan flow.
                _notificador?.NotificarStockModificado();
                _notificador?.NotificarTurnoCajaModificado();
                return ResultadoOperacion<PrestamoEnvase>.Exito(prestamo, $"{Recursos.CadenasTexto.Mensajes_DevolucionExito} {montoFormateado} {Recursos.CadenasTexto.Mensajes_DevolucionExitoCaja}");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<PrestamoEnvase>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoDevolucion} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoResumenPrestamoEnvase>> ConsultarValePorFolioAsync(string folioVale, string? sucursalId = null)
        {
            // Only the folio is required. A null sucursalId is passed through to the repository as
            // is.
            if (string.IsNullOrWhiteSpace(folioVale))
                return ResultadoOperacion<DtoResumenPrestamoEnvase>.Falla(Recursos.CadenasTexto.Mensajes_FolioValeRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            try
            {
                // The folio lookup is scoped by branch only when a branch is given.
                var prestamo = await _repositorioEnvases.ObtenerPorFolioAsync(folioVale, sucursalId);
                if (prestamo == null)
                    return ResultadoOperacion<DtoResumenPrestamoEnvase>.Falla($"{Recursos.CadenasTexto.Mensajes_FolioValeNoEncontrado} {folioVale}.", Recursos.CadenasTexto.CodigoError_RecursoNoEncontrado);

                // Materialized once because the details are enumerated twice: for the quantity sum
                // and for the line projection.
                var detalles = await _repositorioEnvases.ObtenerDetallesPorPrestamoIdAsync(prestamo.PrestamoId);
                var detallesEntidad = detalles.ToList();

                // Recuperar nombres descriptivos de negocio para ricos resúmenes visuales
                string nombreSucursalOrigen = Recursos.CadenasTexto.Fallback_DesconocidaMayus;
                // The branch name is an optional enrichment. Without the business repository, the
                // fallback label remains.
                if (_repositorioNegocio != null)
                {
                    try
                    {
                        // Fetches the branch list and matches the loan's branch id
                        // case-insensitively.
                        var sucursales = await _repositorioNegocio.ListarSucursalesAsync(null, false);
                        var sucursal = sucursales.FirstOrDefault(s => string.Equals(s.SucursalId, prestamo.SucursalId, StringComparison.OrdinalIgnoreCase));
                        if (sucursal != null) nombreSucursalOrigen = sucursal.Nombre;
                    }
                    catch { /* Ignorar fallos en repositorios opcionales */ }
                }

                // Defaults used when the slip has no sale ticket, no sale repository is
                // configured, the ticket is not found or the lookup throws.
                string folioTicketOrigen = string.Empty;
                string clienteNombre = Recursos.CadenasTexto.Fallback_ClienteGenericoVale;
                if (!string.IsNullOrEmpty(prestamo.TicketVentaId) && _repositorioVenta != null)
                {
                    try
                    {
                        var ticket = await _repositorioVenta.ObtenerPorIdAsync(prestamo.TicketVentaId);
                        if (ticket != null)
                        {
                            folioTicketOrigen = ticket.Folio;
                            // A ticket with no customer name keeps the generic customer label.
                            clienteNombre = ticket.ClienteNombre ?? Recursos.CadenasTexto.Fallback_ClienteGenericoVale;
                        }
                    }
                    catch { }
                }

                // CantidadTotal sums the loaned quantities from the detail rows. Money fields use
                // the entity's decimal properties, and dates are given both as UTC values and as
                // local formatted strings.
                var dtoResumen = new DtoResumenPrestamoEnvase(
                    PrestamoId: prestamo.PrestamoId,
                    Folio: prestamo.FolioVale,
                    SucursalId: prestamo.SucursalId,
                    NombreSucursal: nombreSucursalOrigen,
                    Estado: prestamo.Estado,
                    EstadoTexto: prestamo.EstadoOperativo.ObtenerTextoVisual(),
                    EstadoBadgeTipo: prestamo.EstadoOperativo.ObtenerVarianteBadge(),
                    CantidadTotal: detallesEntidad.Sum(h => h.CantidadPrestada),
                    ImporteTotalGarantia: prestamo.TotalGarantiaDecimal,
                    DiasVigencia: prestamo.DiasVigencia,
                    FechaEmisionUtc: prestamo.FechaPrestamo,
                    FechaVencimientoUtc: prestamo.FechaLimite,
                    CreadoEnLocalFormato: ManejadorFechasGalneRen.AFechaLocal(prestamo.FechaPrestamo).ToString(Recursos.CadenasTexto.Formato_FechaFull),
                    FechaVencimientoLocalFormato: ManejadorFechasGalneRen.AFechaLocal(prestamo.FechaLimite).ToString(Recursos.CadenasTexto.FormatoFechaTickets),
                    FolioTicket: folioTicketOrigen,
                    NombreCliente: clienteNombre,
                    DevueltoEn: prestamo.FechaDevolucion,
                    EstaVencido: prestamo.EstaVencido,
                    Detalles: detallesEntidad.Select(h => new DtoDetallePrestamoResumen(
                        h.DescripcionSnapshot,
                        h.CantidadPrestada,
                        h.PrecioGarantiaUnitarioDecimal,
                        h.SubtotalGarantiaDecimal)).ToList()
                );

                // Success carries the summary even for slips that are returned, sold or expired.
                // Their state is described by Estado, EstadoTexto and EstaVencido.
                return ResultadoOperacion<DtoResumenPrestamoEnvase>.Exito(dtoResumen, Recursos.CadenasTexto.Mensajes_ConsultaExito);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoResumenPrestamoEnvase>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoConsulta} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IReadOnlyList<PrestamoEnvase>>> ListarValesAsync(string sucursalId, string? estado = null, DateTime? fechaDesdeUtc = null, DateTime? fechaHastaUtc = null, int limite = 150, bool incluirPendientesHistoricos = false)
        {
            try
            {
                // All filters go to the repository unchanged. No validation is done here, and the
                // default limit is 150.
                var vales = await _repositorioEnvases.ListarPorSucursalAsync(sucursalId, estado, fechaDesdeUtc, fechaHastaUtc, limite, incluirPendientesHistoricos);
                // The sequence is copied into a list so the result satisfies IReadOnlyList.
                return ResultadoOperacion<IReadOnlyList<PrestamoEnvase>>.Exito(vales.ToList(), Recursos.CadenasTexto.Mensajes_ConsultaExito);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IReadOnlyList<PrestamoEnvase>>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoListarVales} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoResumenEnvasesCalle>> ObtenerResumenAsync(string sucursalId)
        {
            try
            {
                // Passes the repository's summary through unchanged. Only an exception turns into
                // a failure.
                var resumen = await _repositorioEnvases.ObtenerResumenEnvasesEnCalleAsync(sucursalId);
                return ResultadoOperacion<DtoResumenEnvasesCalle>.Exito(resumen, Recursos.CadenasTexto.Mensajes_ConsultaExito);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoResumenEnvasesCalle>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoResumenStock} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<bool>> GenerarVentaDefinitivaAsync(string prestamoId, string usuarioId)
        {
            // The id is required. A blank usuarioId is not checked here and is passed to the
            // repository.
            if (string.IsNullOrWhiteSpace(prestamoId))
                return ResultadoOperacion<bool>.Falla(Recursos.CadenasTexto.Mensajes_PrestamoIdRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            try
            {
                var prestamo = await _repositorioEnvases.ObtenerPorIdAsync(prestamoId);
                if (prestamo == null)
                    return ResultadoOperacion<bool>.Falla(Recursos.CadenasTexto.Mensajes_PrestamoNoEncontrado, Recursos.CadenasTexto.CodigoError_RecursoNoEncontrado);

                // Only a pending slip can be sold. The comparison is an exact string match against
                // the pending description.
                if (prestamo.Estado != EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion())
                    return ResultadoOperacion<bool>.Falla($"{Recursos.CadenasTexto.Mensajes_PrestamoNoPendientePrefijo} {prestamo.Estado}{Recursos.CadenasTexto.Mensajes_PrestamoNoPendienteSufijo}", Recursos.CadenasTexto.CodigoError_OperacionInvalida);

                // The repository reports a plain bool, so a false result maps to a fixed error
                // message and the internal-error code.
                var exitoRepo = await _repositorioEnvases.RegistrarVentaDefinitivaAsync(prestamoId, usuarioId, DateTime.UtcNow);
                if (!exitoRepo)
                    return ResultadoOperacion<bool>.Falla(Recursos.CadenasTexto.Mensajes_ErrorMarcarVendido, Recursos.CadenasTexto.CodigoError_ErrorInterno);

                // Auditoría
                if (_repositorioAuditoria != null)
                {
                    // The audit amount comes from the entity loaded before the sale, converted
                    // from cents and formatted.
                    string totalFormateado = ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(prestamo.TotalGarantia));
                    await _repositorioAuditoria.RegistrarEventoAsync(
                        usuarioId: usuarioId,
                        entidad: Recursos.CadenasTexto.TablaEntidadVentasEnvase_PrestamosEnvases,
                        accion: Recursos.CadenasTexto.EventoAudit_VentasEnvase,
                        entidadId: prestamo.PrestamoId,
                        detalle: $"{Recursos.CadenasTexto.RegistroEnvase_LiquidacionVale} {prestamo.FolioVale} {Recursos.CadenasTexto.RegistroEnvase_VendidoPorValor} {totalFormateado}{Recursos.CadenasTexto.Mensajes_ParenVa}"
                    );
                }

                // No change notification is raised on this path.
                return ResultadoOperacion<bool>.Exito(true, $"{Recursos.CadenasTexto.Mensajes_PrestamoVendidoExitoPrefijo} {prestamo.FolioVale}{Recursos.CadenasTexto.Mensajes_PrestamoVendidoExitoSufijo}");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoVender} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<int> ObtenerDiasVigenciaConfiguradosAsync(string negocioId)
        {
            try
            {
                // Consultar la preferencia configurada para el negocio
                var valor = await _repositorioPreferencias.ObtenerPreferenciaAsync(
                    negocioId,
                    ClavePreferenciaDiasVigencia);

                // A stored 0 is accepted and leads to the ten-year due date. Blank, non-numeric or
                // negative values fall through to the default.
                if (!string.IsNullOrWhiteSpace(valor) && int.TryParse(valor, out int dias) && dias >= 0)
                    return dias;
            }
            catch { }

            // Also reached when the preference read throws, because the empty catch swallows the
            // exception.
            return DiasVigenciaPredeterminados;
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<bool>> GuardarDiasVigenciaConfiguradosAsync(string negocioId, int diasVigencia)
        {
            if (string.IsNullOrWhiteSpace(negocioId))
                return ResultadoOperacion<bool>.Falla(Recursos.CadenasTexto.Mensajes_NegocioIdRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            // Only 1 to 365 can be saved here, so this method can never store the zero value that
            // the reader accepts.
            if (diasVigencia < 1 || diasVigencia > 365)
                return ResultadoOperacion<bool>.Falla(Recursos.CadenasTexto.Mensajes_DiasVigenciaInvalidos, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            try
            {
                // Stored as the integer's string form, which ObtenerDiasVigenciaConfiguradosAsync
                // parses back with int.TryParse.
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId,
                    ClavePreferenciaDiasVigencia,
                    diasVigencia.ToString());

                // Auditoría
                if (_repositorioAuditoria != null)
                {
                    // Configuration audit entries carry no user id. The entity id is the
                    // preference key.
                    await _repositorioAuditoria.RegistrarEventoAsync(
                        usuarioId: null,
                        entidad: Recursos.CadenasTexto.TablaEntidadAuditoria_Envases,
                        accion: Recursos.CadenasTexto.EventoAudit_ConfigurarParametros,
                        entidadId: ClavePreferenciaDiasVigencia,
                        detalle: $"{Recursos.CadenasTexto.AuditConfigurar_VigenciaEnvases} {diasVigencia} {Recursos.CadenasTexto.AuditConfigurar_Dias}"
                    );
                }

                return ResultadoOperacion<bool>.Exito(true, Recursos.CadenasTexto.Mensajes_DiasVigenciaGuardadoExito);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoGuardarVigencia} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<bool> ObtenerCobroAutomaticoConfiguradoAsync(string negocioId)
        {
            try
            {
                var valor = await _repositorioPreferencias.ObtenerPreferenciaAsync(
                    negocioId,
                    ClavePreferenciaCobroAutomatico);

                // Acepta el valor verdadero de la aplicación o su forma alternativa sin distinguir mayúsculas
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    // A non-blank value is true only if it exactly equals bool.TrueString ("True")
                    // or matches the alternative text ignoring case. Any other non-blank value
                    // gives false, not the default.
                    return valor == bool.TrueString
                        || valor.Equals(Recursos.CadenasTexto.Texto_BooleanoVerdadero, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { /* Fail-silently devolviendo el valor por defecto */ }

            // Reached only for a null or whitespace value, or when the read throws.
            return CobroAutomaticoPredeterminado; // Predeterminado: activo
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<bool>> GuardarCobroAutomaticoConfiguradoAsync(string negocioId, bool cobroAutomatico)
        {
            if (string.IsNullOrWhiteSpace(negocioId))
                return ResultadoOperacion<bool>.Falla(Recursos.CadenasTexto.Mensajes_NegocioIdRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            try
            {
                // Saved as bool.TrueString or bool.FalseString, so the reader's exact comparison
                // matches what is written here.
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId,
                    ClavePreferenciaCobroAutomatico,
                    cobroAutomatico ? bool.TrueString : bool.FalseString);

                // Auditoría
                if (_repositorioAuditoria != null)
                {
                    await _repositorioAuditoria.RegistrarEventoAsync(
                        usuarioId: null,
                        entidad: Recursos.CadenasTexto.TablaEntidadAuditoria_Envases,
                        accion: Recursos.CadenasTexto.EventoAudit_ConfigurarParametros,
                        entidadId: ClavePreferenciaCobroAutomatico,
                        detalle: $"{Recursos.CadenasTexto.AuditConfigurar_VentaAutomatica} {(cobroAutomatico ? Recursos.CadenasTexto.EstadoPrestamo_Habilitada : Recursos.CadenasTexto.EstadoPrestamo_Deshabilitada)}{Recursos.CadenasTexto.Mensajes_ParenVa}"
                    );
                }

                return ResultadoOperacion<bool>.Exito(true, Recursos.CadenasTexto.Mensajes_VentaAutomaticaGuardada);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoGuardarCobro} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<bool> ObtenerLiquidarVencidosAutomaticoConfiguradoAsync(string negocioId)
        {
            try
            {
                var valor = await _repositorioPreferencias.ObtenerPreferenciaAsync(
                    negocioId,
                    ClavePreferenciaLiquidarVencidosAutomatico);

                if (!string.IsNullOrWhiteSpace(valor))
                {
                    // Same parsing as the automatic-charge reader: any non-blank value other than
                    // the accepted true forms gives false.
                    return valor == bool.TrueString
                        || valor.Equals(Recursos.CadenasTexto.Texto_BooleanoVerdadero, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { /* Fail-silently devolviendo el valor por defecto */ }

            // Reached only for a null or whitespace value, or a read that throws. The result is
            // the disabled default.
            return LiquidarVencidosAutomaticoPredeterminado; // Predeterminado: inactivo
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<bool>> GuardarLiquidarVencidosAutomaticoConfiguradoAsync(string negocioId, bool liquidarAutomatico)
        {
            if (string.IsNullOrWhiteSpace(negocioId))
                return ResultadoOperacion<bool>.Falla(Recursos.CadenasTexto.Mensajes_NegocioIdRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos, null, null);

            try
            {
                // Uses the same bool.TrueString/FalseString encoding that
                // ObtenerLiquidarVencidosAutomaticoConfiguradoAsync expects.
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId,
                    ClavePreferenciaLiquidarVencidosAutomatico,
                    liquidarAutomatico ? bool.TrueString : bool.FalseString);

                // Auditoría
                if (_repositorioAuditoria != null)
                {
                    await _repositorioAuditoria.RegistrarEventoAsync(
                        usuarioId: null,
                        entidad: Recursos.CadenasTexto.TablaEntidadAuditoria_Envases,
                        accion: Recursos.CadenasTexto.EventoAudit_ConfigurarParametros,
                        entidadId: ClavePreferenciaLiquidarVencidosAutomatico,
                        detalle: $"{Recursos.CadenasTexto.AuditConfigurar_LiquidacionExpirados} {(liquidarAutomatico ? Recursos.CadenasTexto.EstadoPrestamo_Habilitada : Recursos.CadenasTexto.EstadoPrestamo_Deshabilitada)}{Recursos.CadenasTexto.Mensajes_ParenVa}"
                    );
                }

                return ResultadoOperacion<bool>.Exito(true, Recursos.CadenasTexto.Mensajes_LiquidacionAutomaticaGuardada);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoGuardarLiquidacion} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<int>> LiquidarValesVencidosAsync(string sucursalId, string usuarioId)
        {
            // Only the branch is validated. usuarioId goes to the repository and the audit entry
            // as given.
            if (string.IsNullOrWhiteSpace(sucursalId))
                return ResultadoOperacion<int>.Falla(Recursos.CadenasTexto.Mensajes_SucursalIdRequerido, Recursos.CadenasTexto.CodigoError_ParametrosInvalidos);

            try
            {
                // Liquidar los vales vencidos de la sucursal
                var liquidados = await _repositorioEnvases.LiquidarValesVencidosAsync(sucursalId, usuarioId, DateTime.UtcNow);

                // An audit entry is written only when at least one slip was settled, and its
                // entity id is the branch rather than a slip.
                if (liquidados > 0 && _repositorioAuditoria != null)
                {
                    await _repositorioAuditoria.RegistrarEventoAsync(
                        usuarioId: usuarioId,
                        entidad: Recursos.CadenasTexto.TablaEntidadVentasEnvase_PrestamosEnvases,
                        accion: Recursos.CadenasTexto.EventoAudit_VentasEnvase,
                        entidadId: sucursalId,
                        detalle: $"{Recursos.CadenasTexto.AuditLiquidacionAutomatica_LiquidadosMasivamente} {liquidados} {Recursos.CadenasTexto.AuditLiquidacionAutomatica_FueraValoresVencidos}"
                    );
                }

                // A count of zero is still a success, with the count placed in the message.
                return ResultadoOperacion<int>.Exito(liquidados, $"{Recursos.CadenasTexto.Mensajes_LiquidacionAutomaticaExito} {liquidados} {Recursos.CadenasTexto.Mensajes_FueronIncorporadosVendidos}");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<int>.Falla($"{Recursos.CadenasTexto.Mensajes_ErrorInternoLiquidarAutomaticos} {ex.Message}", Recursos.CadenasTexto.CodigoError_ErrorInterno);
            }
        }
    }
}
