/*
 * A selectable branch row: the identifier, name and main-branch flag are plain properties, and
 * only the selection flag raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace GalneRen.Interfaz.ModelosVista.Organizacion;
public partial class ItemSucursalSeleccionUsuario : ObservableObject
{
    public string SucursalId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public bool EsPrincipal { get; set; }
    [ObservableProperty] private bool _estaSeleccionada;
}
