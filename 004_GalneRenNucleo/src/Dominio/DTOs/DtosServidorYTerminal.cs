using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>Sucursal del servidor principal vista desde una terminal que se vincula a él.</summary>
public class DtoSucursalServidorResumen
{
    public string SucursalId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Prefijo { get; set; } = string.Empty;
    public bool EsPrincipal { get; set; }
    public bool Activo { get; set; }
    public int TotalCajas { get; set; }
}

/// <summary>Terminal bancaria (punto de cobro con tarjeta) que reporta el proveedor.</summary>
public class DtoDispositivoTerminal
{
    public string DeviceId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Modelo { get; set; } = string.Empty;
    public string NumeroSerie { get; set; } = string.Empty;
    public string? ModoOperacion { get; set; }
    public bool EnLinea { get; set; }
    public ProveedorTerminalPago Proveedor { get; set; }
}

/// <summary>Tokens que devuelve el intercambio OAuth de Mercado Pago.</summary>
public class DtoResultadoOAuthMercadoPago
{
    public string AccessToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public string? PublicKey { get; set; }
    public long? UserId { get; set; }
    public int? ExpiresIn { get; set; }
    public string? Scope { get; set; }
    public string? TokenType { get; set; }
}

/// <summary>Resultado de consultar el adeudo de un recibo de servicio (luz, teléfono, TV).</summary>
public class DtoConsultaReciboServicio
{
    public bool Exito { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public string Operador { get; set; } = string.Empty;
    public string Referencia { get; set; } = string.Empty;
    public string Titular { get; set; } = string.Empty;
    public decimal MontoAdeudoPesos { get; set; }
    public string FechaVencimiento { get; set; } = string.Empty;
}
