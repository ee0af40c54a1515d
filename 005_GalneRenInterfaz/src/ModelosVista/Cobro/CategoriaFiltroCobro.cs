/*
 * Plain filter option for the sale screen, holding a category id, display name and selection flag.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using CommunityToolkit.Mvvm.Input;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public class CategoriaFiltroCobro
{
    public string? CategoriaId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool EsSeleccionada { get; set; }
}
