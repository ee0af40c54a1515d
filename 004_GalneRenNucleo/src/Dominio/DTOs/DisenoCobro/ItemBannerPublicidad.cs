/*
 * Carries the file details of one advertising banner image: full path, file name, last change time
 * and a size already formatted as text.
 */
using System;

namespace GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;

public class ItemBannerPublicidad
{
    public string RutaArchivo { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;
    public DateTime FechaModificacion { get; set; }
    public string TamanoFormato { get; set; } = string.Empty;
}
