namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Resultado del proceso de timbrado de un comprobante CFDI 4.0.
/// </summary>
public record DtoComprobanteEmitido(
    /// <summary>Identificador del comprobante generado en el sistema.</summary>
    string ComprobanteId,

    /// <summary>UUID asignado por el PAC.</summary>
    string? Uuid,

    /// <summary>Serie del comprobante.</summary>
    string? Serie,

    /// <summary>Folio asignado.</summary>
    int? Folio,

    /// <summary>Monto total del comprobante.</summary>
    decimal Total,

    /// <summary>Estado del comprobante.</summary>
    string Estado,

    /// <summary>XML del comprobante CFDI 4.0 timbrado.</summary>
    string? XmlTimbrado,

    /// <summary>Cadena QR del comprobante.</summary>
    string? QrCadena,

    /// <summary>Fecha de timbre del CFDI.</summary>
    DateTime? FechaTimbrado,

    /// <summary>True si el timbrado fue exitoso.</summary>
    bool EsExitoso,

    string? Mensaje = null
);
