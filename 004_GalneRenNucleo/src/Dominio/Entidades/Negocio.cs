namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Cuenta del cliente que adquirió el software GalneRen.
/// En la versión local es una sola fila — el negocio donde se instaló.
/// En la versión nube cada fila corresponde a un cliente con su propia base de datos.
/// </summary>
public class Negocio
{
    /// <summary>
    /// Tax and display settings for the business.
    /// </summary>
    public string  NegocioId  { get; set; } = string.Empty;
    public string  Nombre     { get; set; } = string.Empty;
    public string? Rfc        { get; set; }
    /// <summary>
    /// Alias of Rfc; both names read and write the same field.
    /// </summary>
    public string? IdentificacionFiscal
    {
        get => Rfc;
        set => Rfc = value;
    }

    // ── Campos fiscales esenciales para CFDI 4.0 ─────────────
    public string? RazonSocial { get; set; }
    public string? CodigoPostal { get; set; }
    /// <summary>
    /// SAT tax-regime code, stored as text.
    /// </summary>
    public string? RegimenFiscal { get; set; }     // ej: "601", "612", "621"

    public string? Telefono       { get; set; }
    /// <summary>
    /// Local file path only; it is not meant to be synced.
    /// </summary>
    public string? LogoPath       { get; set; }   // ruta en disco, no se sube a nube

    public string Moneda          { get; set; } = "MXN";
    /// <summary>
    /// IANA time-zone id. Stored timestamps are UTC.
    /// </summary>
    public string ZonaHoraria     { get; set; } = "America/Mexico_City";
    public string FormatoFecha    { get; set; } = "dd/MM/yyyy";

    public bool     Activo    { get; set; } = true;

    public DateTime?  ModificadoEn { get; set; }
    public DateTime?  EliminadoEn { get; set; }
    public DateTime CreadoEn  { get; set; } = DateTime.UtcNow;
}
