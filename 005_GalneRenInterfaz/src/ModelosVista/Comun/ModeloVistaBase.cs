using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Comun;

/// <summary>
/// Clase base para todos los ViewModels. Proporciona propiedades y metodos comunes del patron MVVM:
/// estado de carga, mensajes de exito/error y ejecucion segura de operaciones con manejo de errores automatico.
/// </summary>
public abstract partial class ModeloVistaBase : ObservableObject
{
    // Indica si el ViewModel esta cargando datos iniciales o en segundo plano
    [ObservableProperty]
    private bool _estaCargando;

    // Indica si el ViewModel esta procesando una operacion que impide interacciones adicionales
    [ObservableProperty]
    private bool _estaProcesando;

    // Indica si hay un mensaje de estado para mostrar en la vista
    [ObservableProperty]
    private bool _tieneMensaje;

    // Contiene el texto del mensaje de estado (exito, error o informativo)
    [ObservableProperty]
    private string _mensaje = string.Empty;

    // Copia del mensaje para mostrar en la barra de estado inferior de la ventana
    [ObservableProperty]
    private string _mensajeEstado = string.Empty;

    // Indica si el mensaje actual es de tipo error (para aplicar estilos distintos en la vista)
    [ObservableProperty]
    private bool _esMensajeError;

    // Titulo del modulo/seccion actual para mostrar en el encabezado lateral del dashboard
    [ObservableProperty]
    private string _tituloModulo = string.Empty;

    [ObservableProperty]
    private string _subtituloModulo = string.Empty;

    // Texto del toast de notificación visual flotante
    [ObservableProperty]
    private string _mensajeToast = string.Empty;

    // Variante visual del toast: "exito", "error", "advertencia" o "info"
    [ObservableProperty]
    private string _varianteToast = "exito";

    // Activa o desactiva la visibilidad del toast en pantalla
    [ObservableProperty]
    private bool _mostrarToast;

    // Controla el temporizador de autocierre de mensajes en pantalla para cancelarlo cuando se sobreescriban antes de tiempo
    private System.Threading.CancellationTokenSource? _ctsMensaje;

    // Muestra un mensaje de exito en pantalla junto con un Toast flotante positivo. Duracion por defecto de 4 segundos
    public virtual void MostrarExito(string mensaje)
    {
        MostrarExito(mensaje, 4000);
    }

    // Muestra un mensaje de exito en pantalla junto con un Toast sobrescribiendo la duracion a pedido (0 para no cerrar automaticamente)
    public virtual void MostrarExito(string mensaje, int duracionMs)
    {
        // Cancel the previous auto-close timer first. Otherwise an older timer could fire later
        // and clear this newer message before its own time is up.
        _ctsMensaje?.Cancel();
        _ctsMensaje = new System.Threading.CancellationTokenSource();
        var token = _ctsMensaje.Token;

        Mensaje = mensaje;
        MensajeEstado = mensaje;
        EsMensajeError = false;
        TieneMensaje = true;

        DispararToast(mensaje, "exito");

        // A duration of zero or less starts no timer. The message then stays until another message
        // replaces it or LimpiarMensaje runs.
        if (duracionMs > 0)
        {
            // The wait runs off the UI thread. The token is passed to both Task.Run and
            // Task.Delay, so a later message or LimpiarMensaje stops it early, and the resulting
            // OperationCanceledException is swallowed below.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(duracionMs, token);
                    // The token is checked again inside the Dispatcher call. A new message can
                    // arrive between the end of the delay and the moment the UI thread runs the
                    // lambda, and only this second check stops that new message from being
                    // cleared.
                    if (!token.IsCancellationRequested)
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() => { if (!token.IsCancellationRequested) LimpiarMensaje(); });
                }
                catch (System.OperationCanceledException) { }
            }, token);
        }
    }

    // Muestra un mensaje de error en pantalla de 6 segundos
    public virtual void MostrarError(string mensaje)
    {
        MostrarError(mensaje, 6000);
    }

    // Muestra un mensaje de error en pantalla sobrescribiendo la duracion a pedido
    public virtual void MostrarError(string mensaje, int duracionMs)
    {
        // Same cancel-and-replace order as MostrarExito, so only the latest message's timer can
        // clear the screen.
        _ctsMensaje?.Cancel();
        _ctsMensaje = new System.Threading.CancellationTokenSource();
        var token = _ctsMensaje.Token;

        Mensaje = mensaje;
        MensajeEstado = mensaje;
        EsMensajeError = true;
        TieneMensaje = true;

        DispararToast(mensaje, "error");

        if (duracionMs > 0)
        {
            // Same timer pattern as MostrarExito: the 6000 ms default for errors keeps them
            // visible longer than the 4000 ms used for success.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(duracionMs, token);
                    if (!token.IsCancellationRequested)
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() => { if (!token.IsCancellationRequested) LimpiarMensaje(); });
                }
                catch (System.OperationCanceledException) { }
            }, token);
        }
    }

    // Muestra un mensaje de advertencia en pantalla y Toast
    public virtual void MostrarAdvertencia(string mensaje, int duracionMs = 5000)
    {
        // Same cancel-and-replace rule as the other Mostrar methods.
        _ctsMensaje?.Cancel();
        _ctsMensaje = new System.Threading.CancellationTokenSource();
        var token = _ctsMensaje.Token;

        Mensaje = mensaje;
        MensajeEstado = mensaje;
        EsMensajeError = false; // Las advertencias no se marcan como error
        TieneMensaje = true;

        DispararToast(mensaje, "advertencia");

        if (duracionMs > 0)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(duracionMs, token);
                    if (!token.IsCancellationRequested)
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() => { if (!token.IsCancellationRequested) LimpiarMensaje(); });
                }
                catch (System.OperationCanceledException) { }
            }, token);
        }
    }

    // Muestra un mensaje informativo/neutro en pantalla
    public virtual void MostrarInfo(string mensaje, int duracionMs = 4000)
    {
        // Same cancel-and-replace rule as the other Mostrar methods.
        _ctsMensaje?.Cancel();
        _ctsMensaje = new System.Threading.CancellationTokenSource();
        var token = _ctsMensaje.Token;

        Mensaje = mensaje;
        MensajeEstado = mensaje;
        EsMensajeError = false;
        TieneMensaje = true;

        DispararToast(mensaje, "info");

        if (duracionMs > 0)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(duracionMs, token);
                    if (!token.IsCancellationRequested)
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() => { if (!token.IsCancellationRequested) LimpiarMensaje(); });
                }
                catch (System.OperationCanceledException) { }
            }, token);
        }
    }

    // Oculta cualquier mensaje de estado que este siendo visualizado actualmente
    [RelayCommand]
    public virtual void LimpiarMensaje()
    {
        // Cancelling here stops any pending timer. The toast properties are left untouched; only
        // the status message is cleared.
        _ctsMensaje?.Cancel();
        TieneMensaje = false;
        Mensaje = string.Empty;
        MensajeEstado = string.Empty;
        EsMensajeError = false;
    }

    // Dispara una notificacion Toast flotante moderna limpiando los prefijos tecnicos debug
    private void DispararToast(string mensaje, string variante)
    {
        // Limpiar prefijos tecnicos como [OK] o [ERROR] para que el toast se vea premium
        var textoLimpio = mensaje.Replace("[OK] ", "").Replace("[ERROR] ", "")
                                 .Replace("[AVISO] ", "").Replace("[INFO] ", "")
                                 .Replace("[DEBUG] ", "");
        
        // Remover el sufijo tecnico " [DEBUG:" y todo lo que le sigue
        var debugIndex = textoLimpio.IndexOf(" [DEBUG:", System.StringComparison.Ordinal);
        // The check is greater than zero, not zero or more, so a text that starts with " [DEBUG:"
        // is kept whole. For example, "Guardado [DEBUG: x=1]" becomes "Guardado".
        if (debugIndex > 0)
        {
            textoLimpio = textoLimpio.Substring(0, debugIndex);
        }

        MensajeToast = textoLimpio;
        VarianteToast = variante;
        // Setting false and then true raises a change even when the toast is already visible, so a
        // second message replays the animation.
        MostrarToast = false; // Reiniciar disparador para reproducir animación
        MostrarToast = true;
    }

    // Evalua el resultado de una operacion y muestra el mensaje correspondiente. Retorna true si la operacion fue exitosa
    protected bool ProcesarResultado<T>(ResultadoOperacion<T> resultado)
    {
        // On success, an empty or whitespace message shows nothing at all. Any previous message
        // and its timer stay as they were.
        if (resultado.IsExito)
        {
            // Solo muestra el mensaje si no esta vacio
            if (!string.IsNullOrWhiteSpace(resultado.Mensaje))
            {
                MostrarExito(resultado.Mensaje);
            }
            return true;
        }

        // On failure, a generic text is used so an error is never shown blank.
        var mensajeError = string.IsNullOrWhiteSpace(resultado.Mensaje)
            ? "Ocurrió un error en la operación"
            : resultado.Mensaje;

        MostrarError(mensajeError);
        return false;
    }

    // Ejecuta una funcion asincrona de forma segura controlando el estado de carga y capturando excepciones automaticamente
    protected async System.Threading.Tasks.Task EjecutarSeguroAsync(
        System.Func<System.Threading.Tasks.Task> accion,
        string mensajeErrorPorDefecto = "Ocurrió un error al procesar la solicitud",
        System.Action<System.Exception>? enError = null)
    {
        // Evitar ejecuciones simultaneas si ya esta procesando
        if (EstaCargando || EstaProcesando)
        {
            // A call made while already loading or processing is dropped silently. No message is
            // shown and the action never runs.
            return;
        }

        EstaCargando = true;
        EstaProcesando = true;
        // Clearing before the action removes any stale message and cancels its timer, so an old
        // timer cannot erase a message the action shows.
        LimpiarMensaje();

        try
        {
            // Any exception from the action is caught, including OperationCanceledException, and
            // is shown as an error.
            await accion();
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Error(ex, "Error en operación: {MensajeDefecto}", mensajeErrorPorDefecto);
            var mensajeAmigable = TraductorErrores.TraducirMensajeAmigable(ex, mensajeErrorPorDefecto);
            // The friendly error is shown before the enError callback runs, so the callback can
            // replace it with its own message.
            MostrarError(mensajeAmigable);

            // Ejecutar callback de recuperación si se proporciona
            enError?.Invoke(ex);
        }
        finally
        {
            // Both flags are reset in finally, so a failed action never leaves the screen locked
            // in the busy state.
            EstaCargando = false;
            EstaProcesando = false;
        }
    }

    // Muestra un cuadro de confirmacion moderno estilo Fluent 2 antes de realizar operaciones criticas
    protected bool Confirmar(string titulo, string mensaje, bool esDestructivo = false, string textoConfirmar = "Confirmar", string textoCancelar = "Cancelar")
    {
        return ModalConfirmacionGalneRen.Preguntar(titulo, mensaje, esDestructivo, textoConfirmar, textoCancelar);
    }
}
