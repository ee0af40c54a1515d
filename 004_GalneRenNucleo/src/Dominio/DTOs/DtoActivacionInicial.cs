namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Setup data for a new business, its main branch, first till and administrator; the defaults fill
/// whatever the first-run form leaves out.
/// </summary>
public record DtoActivacionInicial
{
    // Datos del Negocio
    public string NombreNegocio { get; init; } = string.Empty;
    public string CodigoPais { get; init; } = "MX";
    public string GiroNegocio { get; init; } = "general";
    public string Rfc { get; init; } // Alias de identificación fiscal
    /// <summary>
    /// Shares one backing value with Rfc, so setting either name overwrites the other; initializing
    /// both keeps whichever is assigned last.
    /// </summary>
    public string IdentificacionFiscal { get => Rfc; init => Rfc = value; }
    public string Telefono { get; init; }
    public string Email { get; init; }

    // Datos de la Sucursal Principal
    public string NombreSucursal { get; init; } = "Sucursal Principal";
    public string DireccionSucursal { get; init; }

    // Datos de la Caja Inicial
    public string NombreCaja { get; init; } = "Caja 1";
    public bool OperarComoCajaLocal { get; init; } = true;

    // Datos del Administrador
    public string NombreAdmin { get; init; } = string.Empty;
    public string UsernameAdmin { get; init; } = string.Empty;
    public string PasswordAdmin { get; init; } = string.Empty;
    public string PinAdmin { get; init; } = string.Empty;
}
