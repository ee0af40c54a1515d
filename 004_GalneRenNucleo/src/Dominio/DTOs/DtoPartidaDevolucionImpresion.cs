namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Implementación inmutable de <see cref="DtoPartidaDevolucionImpresion"/> con campos directos y constructor posicional.
/// </summary>
public record DtoPartidaDevolucionImpresion(
    decimal Cantidad,
    string Descripcion,
    decimal PrecioUnitario,
    decimal Subtotal
);
