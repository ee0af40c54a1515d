using GalneRen.Nucleo.Dominio.Enums;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Registro inmutable con los datos de una línea de préstamo de envase
/// dentro de un DtoRegistrarPrestamoEnvase.
/// </summary>
public record DtoPartidaPrestamoEnvase(
    string ProductoEnvaseId,
    string? ProductoOrigenId,
    string DescripcionSnapshot,
    decimal Cantidad,
    int PrecioGarantiaUnitarioCentavos
);


/// <summary>
/// Solicita el registro de un préstamo de envases a clientes, con sus partidas,
/// los días de vigencia y observaciones opcionales.
/// </summary>
public record DtoRegistrarPrestamoEnvase(
    string NegocioId,
    string SucursalId,
    string CajaId,
    string UsuarioId,
    string TicketVentaId,
    int DiasVigencia,
    IReadOnlyList<DtoPartidaPrestamoEnvase> Partidas,
    string? Observaciones = null
);
