/*
 * Saves a batch of configuration changes, each keyed by name with a value and domain, through the
 * configuration repository, then reloads services and schedules an options autosave carrying a
 * toast message. Failures other than cancellation become a status message.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// ViewModel del modulo de configuracion de perifericos del POS.
/// </summary>
public partial class ModeloVistaPerifericos : ModeloVistaBase, IActivableVista
{
    private async Task PersistirAsync(IDictionary<string, (string? Valor, string Dominio)> cambios, string mensajeOk)
    {
        // An empty batch only sets the status text and touches neither the repository nor the
        // services.
        if (cambios.Count == 0)
        {
            EstadoConfiguracion = "Sin cambios para guardar.";
            return;
        }
        try
        {
            foreach (var (clave, (valor, dominio)) in cambios)
            {
                // The stored key joins domain and name with a dot, so domain "a" and key "b" give
                // "a.b".
                await _repoConfiguracion.UpsertValorAsync($"{dominio}.{clave}", valor, dominio, CancellationToken.None);
            }

            await RecargarServiciosDebounceAsync();
            var mensajeToast = ConstruirMensajeToast(cambios);

            var token = CancellationToken.None;
            // Not awaited, so this method returns before the delayed autosave runs.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(350, token);
                    if (token.IsCancellationRequested) return;

                    // After the 350 ms delay, the autosave runs on the WPF application dispatcher.
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        if (token.IsCancellationRequested) return;
                        await AutoGuardarOpcionesAsync(mensajeToast);
                    });
                }
                catch (OperationCanceledException) { }
            });
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Only the exception message is shown, and nothing already written to the repository
            // is rolled back.
            EstadoConfiguracion = $"Error al guardar la configuración: {ex.Message}";
        }
    }
}
