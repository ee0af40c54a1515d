/*
 * Carries a branch's identifier, its display name and a flag marking whether it is the current
 * branch.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoSucursalAlmacen
{
    public string SucursalId { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public bool EsSucursalActual { get; init; }
}
