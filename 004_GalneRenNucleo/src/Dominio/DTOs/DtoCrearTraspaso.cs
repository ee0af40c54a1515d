namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO para crear un nuevo traspaso de inventario.
/// </summary>
public class DtoCrearTraspaso
{
    public string NegocioId { get; set; } = string.Empty;
    public string SucursalOrigenId { get; set; } = string.Empty;
    public string SucursalDestinoId { get; set; } = string.Empty;
    public string UsuarioEnvioId { get; set; } = string.Empty;
    public string? NotaEnvio { get; set; }
    /// <summary>
    /// Each line carries only the product and quantity; names and costs are resolved when the
    /// transfer is created.
    /// </summary>
    public List<DtoCrearTraspasoPartida> Partidas { get; set; } = new();
}

/// <summary>
/// Partida de un traspaso nuevo.
/// </summary>
public class DtoCrearTraspasoPartida
{
    public string ProductoId { get; set; } = string.Empty;
    /// <summary>
    /// Decimal, so fractional units are allowed.
    /// </summary>
    public decimal Cantidad { get; set; }
    public string? Notas { get; set; }
}
