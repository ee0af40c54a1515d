using CommunityToolkit.Mvvm.ComponentModel;

namespace GalneRen.Interfaz.ModelosVista.Promociones;

/// <summary>
/// Representa una sucursal dentro del selector de sucursales aplicables a una promoción.
/// </summary>
public partial class ItemSucursalSeleccion : ObservableObject
{
    /// <summary>
    /// Indica si esta sucursal es la sucursal principal de la cadena.
    /// </summary>
    public bool EsPrincipal { get; set; }

    /// <summary>
    /// Indica si la sucursal está seleccionada (switch activo).
    /// </summary>
    [ObservableProperty] private bool _estaSeleccionada = true;

    /// <summary>
    /// Identificador único de la sucursal.
    /// </summary>
    public string SucursalId { get; set; } = string.Empty;

    /// <summary>
    /// Nombre de la sucursal para mostrar en la lista de selección.
    /// </summary>
    public string Nombre { get; set; } = string.Empty;
}
