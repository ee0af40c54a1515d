/*
 * One assignable permission, with its identifier, module, key, name and description; only the
 * assigned flag notifies bound views, so a group toggle setting it refreshes them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace GalneRen.Interfaz.ModelosVista.Organizacion;
public partial class PermisoItemModel : ObservableObject
{
    public string PermisoId { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    [ObservableProperty] private bool _asignado;
}
