namespace GalneRen.Nucleo.Resultados;

/// <summary>
/// Etiquetas de resultado de ServicioAtajosCobro: Error para fallas inesperadas, Fallo para
/// entradas rechazadas.
/// </summary>
public static class EtiquetasOperacion
{
    public const string Error = "ERROR";
    public const string Fallo = "FALLO";
}
