namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Estado Sync Info utilizado en el sistema
/// </summary>
public record EstadoSyncInfo : EstadoSyncNubeInfo
{
}
