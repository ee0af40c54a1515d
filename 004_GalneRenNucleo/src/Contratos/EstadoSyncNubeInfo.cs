namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Representa el estado de un nodo de sincronización remota (API/Nube) segregado de la red local.
/// </summary>
public record EstadoSyncNubeInfo
{
    public bool EstaEnLinea { get; init; } = true;
    public bool EstaSincronizando { get; init; }
    public int EventosPendientes { get; init; }
    public DateTime? UltimaSincronizacion { get; init; }
    public string UltimoMensaje { get; init; } = "Todo al día";
}
