using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>Motor CFDI 4.0: preparación, timbrado y consulta de comprobantes.</summary>
public interface IServicioFacturacion
{
    /// <summary>Crea o actualiza el borrador CFDI para un ticket cobrado (no timbra con el SAT).</summary>
    Task<ResultadoOperacion<DtoComprobanteEmitido>> PrepararFacturaTicketAsync(
        string ticketId,
        DtoDatosFiscalesReceptor receptor);

    /// <summary>
    /// Persiste el resultado del PAC: UUID, XML timbrado y sellos.
    /// </summary>
    Task<ResultadoOperacion<DtoComprobanteEmitido>> RegistrarComprobanteTimbradoAsync(
        string comprobanteId,
        string uuid,
        string? xmlTimbrado,
        string? selloSat,
        string? selloCfdi,
        string? cadenaOriginal,
        string? qrCadena);

    /// <summary>
    /// Looks up by ticket, so callers must already have a prepared comprobante for that ticket.
    /// </summary>
    Task<ResultadoOperacion<ComprobanteFiscal>> ObtenerComprobantePorTicketAsync(string ticketId);

    /// <summary>
    /// Both UTC bounds are optional; omitting them leaves that side of the range open.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<ComprobanteFiscal>>> ListarComprobantesAsync(
        string negocioId,
        DateTime? desdeUtc = null,
        DateTime? hastaUtc = null);
}
