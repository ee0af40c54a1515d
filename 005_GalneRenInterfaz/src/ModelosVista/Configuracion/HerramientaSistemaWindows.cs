using System.Diagnostics;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// A Windows management tool (services console, event viewer, troubleshooting settings) opened in
/// its own process through the shell.
/// </summary>
internal sealed class HerramientaSistemaWindows(string comando)
{
    public void Abrir() => Process.Start(new ProcessStartInfo(comando) { UseShellExecute = true });

    /// <summary>Opens the tool on the page the shell shows for it (the last one used).</summary>
    public void AbrirUltimaConfiguracion() => Abrir();
}
