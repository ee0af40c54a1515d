namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Datos fiscales del receptor del comprobante CFDI 4.0.
/// </summary>
public record DtoDatosFiscalesReceptor(
    /// <summary>RFC del cliente (13 caracteres para personas físicas, 12 para personas morales).</summary>
    string Rfc,

    /// <summary>Nombre o razón social del cliente según SAT.</summary>
    string RazonSocial,

    /// <summary>Código postal del domicilio fiscal del cliente.</summary>
    string CodigoPostal,

    /// <summary>Régimen fiscal del cliente según catálogo SAT (ej: "601" General de Ley Personas Morales).</summary>
    string RegimenFiscal,

    /// <summary>Uso que se le dará al CFDI en catálogo SAT (ej: "G03" Gastos en general, "S01" Sin efectos fiscales).</summary>
    string UsoCfdi = "G03",

    /// <summary>Email del cliente.</summary>
    string? Email = null
);
