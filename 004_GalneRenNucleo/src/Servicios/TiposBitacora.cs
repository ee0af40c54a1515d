namespace GalneRen.Nucleo.Servicios;

/// <summary>Acciones que se registran en la bitácora de auditoría.</summary>
public static class TiposBitacora
{
    public const string RectificarArqueoCorte = "rectificar_arqueo_corte";
}
