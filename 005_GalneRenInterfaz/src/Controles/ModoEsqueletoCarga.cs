namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Forma del esqueleto de carga: filas de tabla, tarjetas o indicadores (KPIs).
/// </summary>
public enum ModoEsqueletoCarga
{
    Tabla,
    Tarjetas,
    Kpis
}
