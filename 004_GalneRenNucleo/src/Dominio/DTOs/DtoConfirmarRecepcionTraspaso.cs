namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO para confirmar la recepción de un traspaso.
/// </summary>
public class DtoConfirmarRecepcionTraspaso
{
    public string TraspasoId { get; set; } = string.Empty;
    /// <summary>
    /// The user confirming receipt, who later appears as UsuarioRecepcion on the transfer.
    /// </summary>
    public string UsuarioRecepcionId { get; set; } = string.Empty;
    public string? NotaRecepcion { get; set; }
}
