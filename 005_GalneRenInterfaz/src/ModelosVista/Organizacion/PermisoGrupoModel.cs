/*
 * Groups the permission items of one module under a title and an icon. Setting the group's
 * all-marked flag writes that value onto every permission it contains.
 */
using System.Collections.ObjectModel; using CommunityToolkit.Mvvm.ComponentModel;
namespace GalneRen.Interfaz.ModelosVista.Organizacion;
public partial class PermisoGrupoModel : ObservableObject
{
    public string Modulo { get; set; } = string.Empty; public string Titulo { get; set; } = string.Empty; public string Icono { get; set; } = "Shield24";
    public ObservableCollection<PermisoItemModel> Permisos { get; } = new(); [ObservableProperty] private bool _todosMarcados;
    /// <summary>
    /// This runs only when the flag's value actually changes. The copy goes one way: items are set
    /// from the flag, and their states are never read back here.
    /// </summary>
    partial void OnTodosMarcadosChanged(bool value) { foreach (var p in Permisos) p.Asignado = value; }
}
