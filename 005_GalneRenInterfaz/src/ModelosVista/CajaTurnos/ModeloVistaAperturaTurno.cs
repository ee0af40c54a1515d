/*
 * Drives the shift-opening dialog by holding the starting cash fund twice, as a nullable amount
 * and as its editable text, and sending it to the cash service. Edits to the text are parsed into
 * the amount, while the set, add and clear commands change the amount and then rewrite the text. A
 * shared guard flag keeps the two properties from updating each other in a loop. Confirming builds
 * a request from the session's ids and either raises the success event with the returned data or
 * shows the service's message.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos;

/// <summary>
/// ViewModel para el diálogo de apertura de turno / caja.
/// Muestra la caja y el cajero de la sesión y permite ingresar el fondo inicial.
/// </summary>
public partial class ModeloVistaAperturaTurno : ModeloVistaBase
{
    private readonly IServicioCaja _servicioCaja;
    private readonly IAppSesion _sesion;
    /// <summary>
    /// Set while FondoInicial or FondoTexto is being written from the other, so the other's handler
    /// returns at once instead of feeding the change back.
    /// </summary>
    private bool _actualizandoFondoInterno;

    /// <summary>
    /// Null means the text box is empty or could not be parsed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FondoFormato), nameof(TieneFondo))]
    private decimal? _fondoInicial = 0;

    [ObservableProperty]
    private string _fondoTexto = "0.00";

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    [ObservableProperty]
    private bool _tieneError;

    public string InfoCaja => $"{NombreCaja} — {NombreUsuario}";
    public string NombreCaja => string.IsNullOrWhiteSpace(_sesion.CajaNombre) ? "Caja Principal" : _sesion.CajaNombre;
    public string NombreUsuario => string.IsNullOrWhiteSpace(_sesion.UsuarioNombre) ? "Cajero en Turno" : _sesion.UsuarioNombre;
    public string NombreSucursal => string.IsNullOrWhiteSpace(_sesion.SucursalNombre) ? "Sucursal Principal" : _sesion.SucursalNombre;
    /// <summary>
    /// False for both null and zero.
    /// </summary>
    public bool TieneFondo => FondoInicial is > 0;
    /// <summary>
    /// Shows the amount as Mexican-peso currency with two decimals, with null shown as zero.
    /// </summary>
    public string FondoFormato => (FondoInicial ?? 0m).ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public ModeloVistaAperturaTurno(IServicioCaja servicioCaja, IAppSesion sesion)
    {
        _servicioCaja = servicioCaja;
        _sesion = sesion;
    }

    /// <summary>
    /// Rewrites the text from the amount with two decimals and a dot, so 250.5 becomes "250.50",
    /// under the guard so OnFondoTextoChanged does not parse it again.
    /// </summary>
    private void SincronizarFondoAFondoTexto()
    {
        if (_actualizandoFondoInterno)
        {
            return;
        }

        _actualizandoFondoInterno = true;
        try
        {
            FondoTexto = (FondoInicial ?? 0m).ToString("0.00", CultureInfo.InvariantCulture);
        }
        finally
        {
            _actualizandoFondoInterno = false;
        }
    }

    /// <summary>
    /// Called by the view on focus loss to normalise typed text: "12.5" becomes "12.50", and empty
    /// or invalid text, already parsed to null, becomes "0.00".
    /// </summary>
    public void FormatearFondoAlPerderFoco()
    {
        if (_actualizandoFondoInterno)
        {
            return;
        }

        _actualizandoFondoInterno = true;
        try
        {
            FondoTexto = (FondoInicial ?? 0m).ToString("0.00", CultureInfo.InvariantCulture);
        }
        finally
        {
            _actualizandoFondoInterno = false;
        }
    }

    partial void OnFondoTextoChanged(string value)
    {
        if (_actualizandoFondoInterno)
        {
            return;
        }

        _actualizandoFondoInterno = true;
        try
        {
            // Blank text gives null rather than zero, so the user can clear the field while typing
            // without it refilling.
            if (string.IsNullOrWhiteSpace(value))
            {
                // The backing field is written directly, so the notifications for the amount are
                // raised by hand below.
                _fondoInicial = null;
            }
            else if (decimal.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var p)
                     || decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out p))
            {
                // Reached when the invariant parse without thousands separators succeeds or,
                // failing that, the current-culture parse does; negative results are clamped to
                // zero.
                _fondoInicial = Math.Max(0, p);
            }
            else
            {
                _fondoInicial = null;
            }

            OnPropertyChanged(nameof(FondoInicial));
            OnPropertyChanged(nameof(TieneFondo));
            OnPropertyChanged(nameof(FondoFormato));
            // Any edit clears an earlier error message.
            TieneError = false;
            MensajeError = string.Empty;
        }
        finally
        {
            _actualizandoFondoInterno = false;
        }
    }

    /// <summary>
    /// Replaces the amount with the command parameter, parsed with a dot decimal and no thousands
    /// separators; a null or non-numeric parameter is ignored and negatives become zero.
    /// </summary>
    [RelayCommand]
    private void EstablecerFondo(object? param)
    {
        if (param is not null && decimal.TryParse(param.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
        {
            FondoInicial = Math.Max(0m, val);
            SincronizarFondoAFondoTexto();
            TieneError = false;
            MensajeError = string.Empty;
        }
    }

    /// <summary>
    /// Adds the parameter to the current amount, with null counted as zero: 100 plus "50" gives
    /// 150, and a negative parameter can lower the total but not below zero.
    /// </summary>
    [RelayCommand]
    private void AgregarFondo(object? param)
    {
        if (param is not null && decimal.TryParse(param.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
        {
            FondoInicial = Math.Max(0m, (FondoInicial ?? 0m) + val);
            SincronizarFondoAFondoTexto();
            TieneError = false;
            MensajeError = string.Empty;
        }
    }

    [RelayCommand]
    private void LimpiarFondo()
    {
        // Resets to zero rather than null, so the text reads "0.00".
        FondoInicial = 0;
        SincronizarFondoAFondoTexto();
        TieneError = false;
        MensajeError = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmarAperturaAsync()
    {
        // An empty field opens the shift with a zero fund.
        var fondoFinal = FondoInicial ?? 0m;
        
        if (fondoFinal < 0)
        {
            TieneError = true;
            MensajeError = "El fondo inicial no puede ser negativo.";
            return;
        }

        // Set before the await and cleared in finally, so it is reset even when the call throws.
        EstaProcesando = true;
        TieneError = false;
        MensajeError = string.Empty;

        try
        {
            var dto = new DtoAperturaTurno
            {
                CajaId = _sesion.CajaId,
                SucursalId = _sesion.SucursalId,
                UsuarioId = _sesion.UsuarioId,
                FondoInicial = fondoFinal
            };

            var res = await _servicioCaja.AbrirTurnoAsync(dto);

            // Success needs both the flag and non-null data; a success with no data is shown as an
            // error with the service's message.
            if (res.IsExito && res.Datos is not null)
            {
                TurnoAbiertoExitosamente?.Invoke(res.Datos);
            }
            else
            {
                TieneError = true;
                MensajeError = res.Mensaje;
            }
        }
        catch (Exception ex)
        {
            TieneError = true;
            MensajeError = $"Error al abrir turno: {ex.Message}";
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    [RelayCommand]
    private void Cancelar()
    {
        CancelarApertura?.Invoke();
    }

    /// <summary>
    /// Evento que se dispara cuando se confirma la apertura del turno exitosamente.
    /// Contiene el ID del turno abierto.
    /// </summary>
    public event Action<string>? TurnoAbiertoExitosamente;

    /// <summary>
    /// Evento que se dispara cuando se cancela la operación.
    /// </summary>
    public event Action? CancelarApertura;
}
