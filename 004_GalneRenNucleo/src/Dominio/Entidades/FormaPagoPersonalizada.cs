/*
 * Describes a configurable payment method for a business: key, name, icon, order, shortcut, and
 * flags for change, reference, terminal and credit use, plus ClaveSat defaulting to "01".
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Forma de pago configurable del negocio (Supabase pos_formas_pago).
/// Las claves son texto libre; efectivo/tarjeta/transferencia/otro quedan reservadas.
/// </summary>
public class FormaPagoPersonalizada
{
    public string FormaPagoId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Icono { get; set; }
    public bool Activo { get; set; } = true;
    /// <summary>
    /// An alias of Activo: both read and write the same field, so setting either one changes the
    /// other.
    /// </summary>
    public bool Habilitado { get => Activo; set => Activo = value; }
    public bool EsSistema { get; set; }
    public int Orden { get; set; }
    public string? AtajoTeclado { get; set; }
    public bool PermiteCambio { get; set; }
    public bool RequiereReferencia { get; set; }
    public bool RequiereTerminal { get; set; }
    public bool EsCredito { get; set; }
    public string ClaveSat { get; set; } = "01";
    /// <summary>
    /// Plain text defaulting to "predeterminado"; it is not checked against the terminal provider
    /// enum.
    /// </summary>
    public string ProveedorTerminal { get; set; } = "predeterminado";
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
}
