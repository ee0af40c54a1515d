using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>Persistencia de comprobantes fiscales CFDI 4.0.</summary>
public interface IRepositorioFacturacion
{
    /// <summary>Guarda un comprobante fiscal (estado inicial: PendienteTimbrado).</summary>
    Task<string> GuardarComprobanteAsync(ComprobanteFiscal comprobante);

    /// <summary>Actualiza el comprobante con los datos del TFD (timbrado exitoso).</summary>
    Task<bool> ActualizarEstadoTimbradoAsync(
        string comprobanteId,
        string uuid,
        string xmlTimbrado,
        string selloSat,
        string selloCfdi,
        string cadenaOriginal,
        string qrCadena,
        DateTime fechaTimbrado);

    /// <summary>Registra el mensaje de error del intento de timbrado.</summary>
    Task<bool> RegistrarErrorTimbradoAsync(string comprobanteId, string mensajeError);

    /// <summary>Obtiene un comprobante por ID.</summary>
    Task<ComprobanteFiscal?> ObtenerPorIdAsync(string comprobanteId);

    /// <summary>Obtiene el comprobante de un ticket específico.</summary>
    Task<ComprobanteFiscal?> ObtenerPorTicketIdAsync(string ticketId);

    /// <summary>Busca un comprobante por UUID (folio fiscal).</summary>
    Task<ComprobanteFiscal?> ObtenerPorUuidAsync(string uuid);

    /// <summary>Lista comprobantes del negocio con filtros opcionales.</summary>
    Task<IEnumerable<ComprobanteFiscal>> ListarComprobantesAsync(
        string negocioId,
        DateTime? desdeUtc = null,
        DateTime? hastaUtc = null,
        string? estado = null);
}
