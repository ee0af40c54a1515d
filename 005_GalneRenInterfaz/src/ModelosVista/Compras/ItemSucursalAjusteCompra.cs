/*
 * Selectable branch entry for a purchase adjustment that starts selected; only Seleccionada raises
 * change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ItemSucursalAjusteCompra : ObservableObject
{
    public string SucursalId { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public bool EsSucursalActual { get; init; }

    [ObservableProperty]
    private bool _seleccionada = true;
}
