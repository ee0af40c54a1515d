/*
 * Tests the cash drawer and auto-saves the business's fiscal regime. The test builds drawer and
 * printer settings from the form fields, sends an open pulse through the drawer service, and shows
 * either success or the service's message. Regime saving is debounced through the shared
 * cancellation source field. Each call cancels the pending save, waits 350 ms, reloads the current
 * business, stores the trimmed value and confirms on the UI thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.Vistas.Organizacion;
using GalneRen.Nucleo.Resultados;
using Serilog;
using Wpf.Ui.Appearance;
using Microsoft.Win32;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    [RelayCommand]
    private async Task ProbarCajonCajaAsync()
    {
        var cajon = new ConfiguracionCajonDinero
        {
            Habilitado = FormCajaCajonHabilitado,
            Modo = Enum.TryParse<ModoAperturaCajon>(FormCajaCajonModo, out var mode) ? mode : ModoAperturaCajon.PorImpresora,
            AbrirSoloEnEfectivo = FormCajaCajonSoloEfectivo
        };

        var impresora = new ConfiguracionImpresora
        {
            TipoConexion = FormCajaImpresoraNombre == "Predeterminada del Sistema" ? TipoConexionImpresora.WindowsSpooler : TipoConexionImpresora.RedTcp,
            NombreOIp = FormCajaImpresoraNombre == "Predeterminada del Sistema" ? string.Empty : FormCajaImpresoraNombre
        };

        var res = await _servicioCajonDinero.AbrirCajonAsync(cajon, impresora);
        if (res.IsExito)
            MostrarExito("[OK] Pulso de apertura enviado al cajón de dinero.");
        else
            MostrarError(res.Mensaje);
    }

    /// <summary>
    /// Auto-guarda el régimen fiscal del negocio en background con delay de 350ms.
    /// Cancela guardados anteriores para no guardar en exceso durante la escritura.
    /// </summary>
    private void AutoGuardarRegimenFiscal(string? value)
    {
        // Cancelling the earlier source aborts its pending delay, so only the last call in a burst
        // saves; three keystrokes 100 ms apart give one write.
        _ctsAutoGuardadoRegimen?.Cancel();
        _ctsAutoGuardadoRegimen = new CancellationTokenSource();
        var token = _ctsAutoGuardadoRegimen.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(350, token);
                if (token.IsCancellationRequested) return;

                var negocioId = _sesion.NegocioId;
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
                if (negocio == null) return;

                // A null value is stored as null; otherwise surrounding whitespace is removed.
                negocio.RegimenFiscal = value?.Trim();
                await _repositorioNegocio.ActualizarNegocioAsync(negocio);

                // The message is shown through the dispatcher because this code runs on a pool
                // thread. A newer call suppresses the message, but the write has already happened.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (token.IsCancellationRequested) return;
                    MostrarExito("Régimen fiscal del negocio actualizado.");
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Save failures are only logged, so the user sees no error.
                Serilog.Log.Warning(ex, "Error silencioso al auto-guardar régimen fiscal: {Mensaje}", ex.Message);
            }
        });
    }
}
