using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// ViewModel de Configuración. Responsabilidad individual: estado y comandos de la
/// vista de Configuración.
/// </summary>
public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    // Compara cadenas de host/IP tratando equivalentes a localhost como iguales
    // (127.0.0.1 y localhost apuntan a la misma máquina).
    internal static bool SonHostsEquivalentes(string hostA, string hostB)
    {
        // Null inputs become empty strings, so two null hosts compare as equal; comparison ignores
        // case and surrounding whitespace.
        var ta = hostA?.Trim().ToLowerInvariant() ?? "";
        var tb = hostB?.Trim().ToLowerInvariant() ?? "";
        if (ta == tb) return true;
        // Only these two spellings count as local; "::1" or other loopback addresses are not
        // treated as equivalent.
        var locales = new[] { "127.0.0.1", "localhost" };
        return locales.Contains(ta) && locales.Contains(tb);
    }
}
