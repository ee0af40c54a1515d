using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Implementación de <see cref="IServicioFacturacion"/>. Orquesta la preparación de comprobantes a partir de
/// tickets cerrados y el registro de timbrados SAT, persistiendo mediante el repositorio.
/// </summary>
public class ServicioFacturacion : IServicioFacturacion
{
    private readonly IRepositorioFacturacion _repositorioFacturacion;
    private readonly IRepositorioVenta _repositorioVenta;
    private readonly IRepositorioNegocio _repositorioNegocio;

    /// <summary>
    /// Construye la instancia con las dependencias requeridas (inyección por constructor).
    /// </summary>
    /// <param name="repositorioFacturacion">Persistencia de comprobantes fiscales.</param>
    /// <param name="repositorioVenta">Lectura de tickets/ventas como base del CFDI.</param>
    /// <param name="repositorioNegocio">Datos fiscales del emisor.</param>
    public ServicioFacturacion(IRepositorioFacturacion repositorioFacturacion, IRepositorioVenta repositorioVenta, IRepositorioNegocio repositorioNegocio)
    {
        _repositorioFacturacion = repositorioFacturacion;
        _repositorioVenta = repositorioVenta;
        _repositorioNegocio = repositorioNegocio;
    }

    /// <summary>
    /// Prepara un comprobante fiscal (CFDI en PENDIENTE) a partir de un ticket cerrado.
    /// Deduplica por <c>ticketId</c> (idempotencia): si ya existe un comprobante timbrado para ese ticket lo devuelve.
    /// </summary>
    /// <param name="ticketId">Identificador del ticket cerrado.</param>
    /// <param name="receptor">Datos fiscales del cliente receptor.</param>
    /// <returns>Resultado con el comprobante emitido (aún sin timbrar).</returns>
    public async Task<ResultadoOperacion<DtoComprobanteEmitido>> PrepararFacturaTicketAsync(string ticketId, DtoDatosFiscalesReceptor receptor)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
        {
            return ResultadoOperacion<DtoComprobanteEmitido>.Falla(MensajesRecursos.sE(), MensajesRecursos.aj());
        }

        // Receiver RFC and legal name are required; regime and CFDI use are optional and get
        // defaults further down.
        if (string.IsNullOrWhiteSpace(receptor.Rfc) || string.IsNullOrWhiteSpace(receptor.RazonSocial))
        {
            return ResultadoOperacion<DtoComprobanteEmitido>.Falla(MensajesRecursos.sF(), MensajesRecursos.aj());
        }

        // The receiver postal code must be exactly five characters; only length is checked, so
        // non-digit values pass.
        if (string.IsNullOrWhiteSpace(receptor.CodigoPostal) || receptor.CodigoPostal.Length != 5)
        {
            return ResultadoOperacion<DtoComprobanteEmitido>.Falla(MensajesRecursos.sf(), MensajesRecursos.aj());
        }

        // The ticket is loaded before the duplicate check, so an unknown ticket fails even if an
        // invoice exists for it.
        Ticket? ticket = await _repositorioVenta.ObtenerPorIdAsync(ticketId);

        if (ticket == null)
        {
            return ResultadoOperacion<DtoComprobanteEmitido>.Falla(MensajesRecursos.sG(), MensajesRecursos.RQ());
        }

        // Deduplica por TicketId (idempotencia del facturador).
        ComprobanteFiscal? yaExistente = await _repositorioFacturacion.ObtenerPorTicketIdAsync(ticketId);

        // Only the stamped state returns early; the comparison ignores case because the state is
        // stored as a description string, not the enum.
        if (yaExistente != null && string.Equals(yaExistente.Estado, EstadoComprobanteFiscal.Timbrada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoOperacion<DtoComprobanteEmitido>.Exito(
                new DtoComprobanteEmitido(
                    yaExistente.ComprobanteId,
                    yaExistente.Uuid,
                    yaExistente.Serie,
                    yaExistente.Folio,
                    yaExistente.Total,
                    yaExistente.Estado,
                    yaExistente.XmlTimbrado,
                    yaExistente.QrCadena,
                    yaExistente.FechaTimbrado,
                    true,
                    MensajesRecursos.sg()),
                MensajesRecursos.aR());
        }

        Negocio? negocio = await _repositorioNegocio.ObtenerNegocioAsync(ticket.NegocioId);
        // Each issuer field falls back independently, so a business missing only some fiscal data
        // yields a mix of real values and resource defaults; a missing business uses defaults for
        // all of them.
        string emitidoPorRfc = !string.IsNullOrWhiteSpace(negocio?.Rfc) ? negocio!.Rfc! : MensajesRecursos.Cl();
        // Name prefers the legal name, then the commercial name, then a resource default.
        string emitidoPorNombre = !string.IsNullOrWhiteSpace(negocio?.RazonSocial) ? negocio!.RazonSocial! : (!string.IsNullOrWhiteSpace(negocio?.Nombre) ? negocio!.Nombre : MensajesRecursos.sH());
        string regimenFiscalEmisor = !string.IsNullOrWhiteSpace(negocio?.RegimenFiscal) ? negocio!.RegimenFiscal! : MensajesRecursos.sh();
        string lugarExpedicion = !string.IsNullOrWhiteSpace(negocio?.CodigoPostal) ? negocio!.CodigoPostal! : MensajesRecursos.sI();

        // A pending or non-stamped invoice already stored for this ticket is overwritten in place
        // rather than duplicated; only a stamped one short-circuits above, so re-preparing
        // refreshes fiscal data from the current ticket and business.
        ComprobanteFiscal comprobante = yaExistente ?? new ComprobanteFiscal();
        comprobante.NegocioId = ticket.NegocioId;
        comprobante.TicketId = ticket.TicketId;
        comprobante.ClienteId = ticket.ClienteId;
        comprobante.TipoComprobante = MensajesRecursos.si();
        // RFCs and legal names are trimmed and upper-cased so the same party stored with different
        // casing or spacing compares equal; regime, place and postal code are only trimmed.
        comprobante.RfcEmisor = emitidoPorRfc.Trim().ToUpperInvariant();
        comprobante.RazonSocialEmisor = emitidoPorNombre.Trim().ToUpperInvariant();
        comprobante.RegimenFiscalEmisor = regimenFiscalEmisor.Trim();
        comprobante.LugarExpedicion = lugarExpedicion.Trim();
        comprobante.RfcReceptor = receptor.Rfc.Trim().ToUpperInvariant();
        comprobante.RazonSocialReceptor = receptor.RazonSocial.Trim().ToUpperInvariant();
        comprobante.RegimenFiscalReceptor = !string.IsNullOrWhiteSpace(receptor.RegimenFiscal) ? receptor.RegimenFiscal.Trim() : MensajesRecursos.sJ();
        comprobante.DomicilioFiscalReceptor = receptor.CodigoPostal.Trim();
        comprobante.UsoCfdi = !string.IsNullOrWhiteSpace(receptor.UsoCfdi) ? receptor.UsoCfdi.Trim() : MensajesRecursos.mG();
        // Amounts are copied from the ticket unchanged into the cents fields; no recalculation or
        // rounding happens here.
        comprobante.SubtotalCentavos = ticket.Subtotal;
        comprobante.DescuentoCentavos = ticket.Descuento;
        comprobante.ImpuestosCentavos = ticket.Impuestos;
        comprobante.TotalCentavos = ticket.Total;
        comprobante.Moneda = MensajesRecursos.GI();
        // Always left pending; the stamp is recorded later by RegistrarComprobanteTimbradoAsync.
        comprobante.Estado = EstadoComprobanteFiscal.Pendiente.ObtenerDescripcion();

        // The returned id is used instead of comprobante.ComprobanteId because a new entity gets
        // its id on save.
        string comprobanteId = await _repositorioFacturacion.GuardarComprobanteAsync(comprobante);
        return ResultadoOperacion<DtoComprobanteEmitido>.Exito(
            new DtoComprobanteEmitido(
                comprobanteId,
                comprobante.Uuid,
                comprobante.Serie,
                comprobante.Folio,
                comprobante.Total,
                comprobante.Estado,
                comprobante.XmlTimbrado,
                comprobante.QrCadena,
                comprobante.FechaTimbrado,
                true,
                MensajesRecursos.sj()),
            MensajesRecursos.aR());
    }

    /// <summary>
    /// Registra el timbrado SAT de un comprobante preparado (UUID, datos del timbre, XML y sellos).
    /// </summary>
    /// <param name="comprobanteId">Identificador del comprobante a timbrar.</param>
    /// <param name="uuid">Folio Fiscal SAT.</param>
    /// <param name="xmlTimbrado">XML CFDI timbrado.</param>
    /// <param name="selloSat">Sello Digital del SAT.</param>
    /// <param name="selloCfdi">Sello Digital del CFDI del emisor.</param>
    /// <param name="cadenaOriginal">Cadena original del CFDI.</param>
    /// <param name="qrCadena">Cadena del código QR del timbre.</param>
    /// <returns>Resultado con el comprobante emitido y su estado.</returns>
    public async Task<ResultadoOperacion<DtoComprobanteEmitido>> RegistrarComprobanteTimbradoAsync(string comprobanteId, string uuid, string xmlTimbrado, string? selloSat, string? selloCfdi, string? cadenaOriginal, string? qrCadena)
    {
        // Only the id and UUID are checked; the XML and seals are passed to the repository as
        // given.
        if (string.IsNullOrWhiteSpace(comprobanteId) || string.IsNullOrWhiteSpace(uuid))
        {
            return ResultadoOperacion<DtoComprobanteEmitido>.Falla(MensajesRecursos.sK(), MensajesRecursos.aj());
        }

        // The stamp date is taken as UTC on this server at registration time, not read from the
        // stamped XML.
        DateTime fechaTimbrado = DateTime.UtcNow;
        bool actualizado = await _repositorioFacturacion.ActualizarEstadoTimbradoAsync(comprobanteId, uuid, xmlTimbrado, selloSat, selloCfdi, cadenaOriginal, qrCadena, fechaTimbrado);

        // A false result from the repository is reported as a failure and nothing is re-read.
        if (!actualizado)
        {
            return ResultadoOperacion<DtoComprobanteEmitido>.Falla(MensajesRecursos.sk(), MensajesRecursos.dm());
        }

        // Re-read only to fill series, folio and total; if it comes back null those are null and
        // zero, yet the call still succeeds.
        ComprobanteFiscal? comprobante = await _repositorioFacturacion.ObtenerPorIdAsync(comprobanteId);

        // State and message come from resources rather than the stored entity, so the response
        // reports stamped even if the re-read shows otherwise.
        return ResultadoOperacion<DtoComprobanteEmitido>.Exito(
            new DtoComprobanteEmitido(
                comprobanteId,
                uuid,
                comprobante?.Serie,
                comprobante?.Folio,
                comprobante?.Total ?? decimal.Zero,
                MensajesRecursos.sL(),
                xmlTimbrado,
                qrCadena,
                fechaTimbrado,
                true,
                MensajesRecursos.sl()),
            MensajesRecursos.aR());
    }

    /// <summary>
    /// Obtiene el comprobante fiscal asociado a un ticket (deduplicación por <c>ticketId</c>).
    /// </summary>
    /// <param name="ticketId">Identificador del ticket.</param>
    /// <returns>Resultado con el comprobante o falla si no existe.</returns>
    public async Task<ResultadoOperacion<ComprobanteFiscal>> ObtenerComprobantePorTicketAsync(string ticketId)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
        {
            return ResultadoOperacion<ComprobanteFiscal>.Falla(MensajesRecursos.sE(), MensajesRecursos.aj());
        }

        ComprobanteFiscal? comprobante = await _repositorioFacturacion.ObtenerPorTicketIdAsync(ticketId);

        // Any stored invoice for the ticket is returned whatever its state, pending or stamped.
        if (comprobante == null)
        {
            return ResultadoOperacion<ComprobanteFiscal>.Falla(MensajesRecursos.se(), MensajesRecursos.dK());
        }

        return ResultadoOperacion<ComprobanteFiscal>.Exito(comprobante, MensajesRecursos.aR());
    }

    /// <summary>
    /// Lista comprobantes fiscales locales de un negocio, opcionalmente por rango de fechas (UTC).
    /// </summary>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <param name="desdeUtc">Inicio del rango (UTC), opcional.</param>
    /// <param name="hastaUtc">Fin del rango (UTC), opcional.</param>
    /// <returns>Resultado con la lista de comprobantes.</returns>
    public async Task<ResultadoOperacion<IEnumerable<ComprobanteFiscal>>> ListarComprobantesAsync(string negocioId, DateTime? desdeUtc = null, DateTime? hastaUtc = null)
    {
        if (string.IsNullOrWhiteSpace(negocioId))
        {
            return ResultadoOperacion<IEnumerable<ComprobanteFiscal>>.Falla(MensajesRecursos.sd(), MensajesRecursos.aj());
        }

        // Either date bound may be null for an open range; the last filter argument is always
        // passed as null here.
        IEnumerable<ComprobanteFiscal> comprobantes = await _repositorioFacturacion.ListarComprobantesAsync(negocioId, desdeUtc, hastaUtc, null);
        return ResultadoOperacion<IEnumerable<ComprobanteFiscal>>.Exito(comprobantes, MensajesRecursos.aR());
    }
}
