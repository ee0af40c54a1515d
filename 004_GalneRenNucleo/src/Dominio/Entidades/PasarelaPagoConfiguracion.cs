/*
 * Stores one payment-gateway account for a business, optionally scoped to a branch, with its
 * provider, account name, active and test-mode flags, and credentials kept as JSON text.
 */
using System;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class PasarelaPagoConfiguracion
{
    public string PasarelaId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string? SucursalId { get; set; }
    public Enumeraciones.ProveedorTerminalPago Proveedor { get; set; } = Enumeraciones.ProveedorTerminalPago.MercadoPago;
    public string NombreCuenta { get; set; } = string.Empty;
    public bool Activo { get; set; } = true;
    public bool ModoPruebas { get; set; } = false;
    public string CredencialesJson { get; set; } = string.Empty;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }

    /// <summary>
    /// Maps the provider enum to a lowercase key such as "mercado_pago". Any value not listed
    /// yields "ninguno".
    /// </summary>
    public string ProveedorClave => Proveedor switch
    {
        ProveedorTerminalPago.MercadoPago => "mercado_pago",
        ProveedorTerminalPago.Clip => "clip",
        ProveedorTerminalPago.Getnet => "getnet",
        _ => "ninguno"
    };
}
