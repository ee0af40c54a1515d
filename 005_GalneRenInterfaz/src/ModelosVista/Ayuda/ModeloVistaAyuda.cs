/*
 * Drives the help center screen: on first use it fills the module and shortcut lists from
 * IServicioAyuda, opens the "ventas" guide or else the first module, and shows the chosen guide's
 * HTML. Module selection goes through the ModuloSeleccionado setter. Its change handler starts the
 * guide load and stores that task in _cargaGuia so callers can await it. Typing in TextoBusqueda
 * runs a search after a 300 ms pause, and each keystroke cancels the previous one through
 * _ctsBusqueda. Meanwhile _busquedasEnCurso keeps the shared EstaCargando flag from being cleared
 * too early. Two events tell the view when to clear highlights and when to scroll to a term.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.ModelosVista.Comun;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Ayuda
{
    public partial class ModeloVistaAyuda : ModeloVistaBase
    {
        private readonly IServicioAyuda _servicioAyuda;

        [ObservableProperty]
        private DtoModuloManual? _moduloSeleccionado;

        public ObservableCollection<DtoModuloManual> Modulos { get; } = new();
        public ObservableCollection<DtoAtajoTeclado> Atajos { get; } = new();
        public ObservableCollection<DtoResultadoBusquedaAyuda> ResultadosBusqueda { get; } = new();

        [ObservableProperty]
        private string _contenidoHtmlActual = string.Empty;

        [ObservableProperty]
        private string _textoBusqueda = string.Empty;

        [ObservableProperty]
        private DtoGuiaManual? _guiaActual;

        [ObservableProperty]
        private string _modoVista = "guia"; // "guia" o "busqueda"

        [ObservableProperty]
        private bool _tieneResultadosBusqueda;

        [ObservableProperty]
        private bool _sinResultados;

        /// <summary>
        /// Token source of the latest debounced search; replaced on each keystroke and cancelled by
        /// the next keystroke, BuscarAsync or LimpiarBusqueda.
        /// </summary>
        private CancellationTokenSource? _ctsBusqueda;
        /// <summary>
        /// Number of searches started but not yet finished; read only in the finally block of
        /// EjecutarBusquedaInternaAsync.
        /// </summary>
        private int _busquedasEnCurso;
        /// <summary>
        /// Task of the most recent guide load started by the selection change handler; it starts
        /// completed, so awaiting it before any selection returns at once.
        /// </summary>
        private Task _cargaGuia = Task.CompletedTask;

        public ModeloVistaAyuda(IServicioAyuda servicioAyuda)
        {
            _servicioAyuda = servicioAyuda;
            TituloModulo = "Centro de Ayuda y Manuales";
            SubtituloModulo = "Guías operativas paso a paso, resolución de dudas y atajos de teclado";
        }

        [RelayCommand]
        public async Task InicializarAsync()
        {
            // Once modules are listed, later calls (including the one from every
            // CargarContextoAsync) return at once; if listing fails or yields none, the next call
            // tries again.
            if (Modulos.Count > 0) return;

            EstaCargando = true;
            try
            {
                var resultado = await _servicioAyuda.ListarModulosAsync();
                if (resultado.IsExito && resultado.Datos != null)
                {
                    Modulos.Clear();
                    foreach (var m in resultado.Datos) Modulos.Add(m);
                }

                var atajosResult = await _servicioAyuda.ObtenerAtajosTecladoAsync();
                if (atajosResult.IsExito && atajosResult.Datos != null)
                {
                    Atajos.Clear();
                    foreach (var a in atajosResult.Datos) Atajos.Add(a);
                }

                // Prefers the module keyed "ventas" and falls back to the first listed one; with
                // no modules no guide is loaded.
                var primerModulo = Modulos.FirstOrDefault(m => m.Clave == "ventas") ?? Modulos.FirstOrDefault();
                if (primerModulo != null)
                {
                    await SeleccionarModuloAsync(primerModulo);
                }
            }
            catch (Exception ex)
            {
                MostrarError($"Error al inicializar el manual: {ex.Message}");
            }
            finally
            {
                EstaCargando = false;
            }
        }

        [RelayCommand]
        public async Task SeleccionarModuloAsync(DtoModuloManual? modulo)
        {
            if (modulo == null) return;

            // The generated setter raises no change when the same instance is assigned again, so a
            // repeated selection reloads the guide directly.
            if (ModuloSeleccionado == modulo)
            {
                await CargarGuiaModuloInternoAsync(modulo);
            }
            else
            {
                // The setter runs OnModuloSeleccionadoChanged synchronously up to its first await,
                // which has already stored the new load in _cargaGuia; awaiting it next lets
                // callers act only after the guide has loaded.
                ModuloSeleccionado = modulo;
                await _cargaGuia;
            }
        }

        private async Task CargarGuiaModuloInternoAsync(DtoModuloManual modulo)
        {
            // Switching back to guide mode lets the guide show even when it was reached from a
            // search result.
            ModoVista = "guia";
            EstaCargando = true;
            try
            {
                var resultado = await _servicioAyuda.ObtenerGuiaModuloAsync(modulo.Clave);
                if (resultado.IsExito && resultado.Datos != null)
                {
                    GuiaActual = resultado.Datos;
                    ContenidoHtmlActual = resultado.Datos.ContenidoHtml;
                }
                else
                {
                    MostrarError(resultado.Mensaje ?? "No se pudo cargar la guía del módulo.");
                }
            }
            catch (Exception ex)
            {
                MostrarError($"Error al leer la guía: {ex.Message}");
            }
            finally
            {
                EstaCargando = false;
            }
        }

        [RelayCommand]
        public async Task CargarContextoAsync(string? tagContexto)
        {
            await InicializarAsync();
            if (string.IsNullOrWhiteSpace(tagContexto)) return;

            // Matches the navigation tag first and the module key second, both ignoring case; an
            // unmatched tag leaves the current guide in place.
            var modulo = Modulos.FirstOrDefault(m => string.Equals(m.TagNavegacion, tagContexto, StringComparison.OrdinalIgnoreCase))
                         ?? Modulos.FirstOrDefault(m => string.Equals(m.Clave, tagContexto, StringComparison.OrdinalIgnoreCase));

            if (modulo != null)
            {
                await SeleccionarModuloAsync(modulo);
            }
        }

        [RelayCommand]
        public async Task MostrarAtajosAsync()
        {
            SolicitudLimpiarResaltados?.Invoke();
            // With no module selected, the change handler sees null and starts no guide load;
            // selecting any module afterwards counts as a real change.
            ModuloSeleccionado = null;
            ModoVista = "guia";
            EstaCargando = true;
            try
            {
                var resultado = await _servicioAyuda.ObtenerHtmlAtajosAsync();
                if (resultado.IsExito && resultado.Datos != null)
                {
                    ContenidoHtmlActual = resultado.Datos;
                }
            }
            catch (Exception ex)
            {
                MostrarError($"Error al generar atajos: {ex.Message}");
            }
            finally
            {
                EstaCargando = false;
            }
        }

        [RelayCommand]
        public async Task BuscarAsync()
        {
            // Cancels a pending debounced search so it cannot overwrite the results of this one.
            _ctsBusqueda?.Cancel();

            // A term shorter than two characters after trimming, e.g. " a ", clears the search
            // instead of querying.
            if (string.IsNullOrWhiteSpace(TextoBusqueda) || TextoBusqueda.Trim().Length < 2)
            {
                LimpiarBusqueda();
                return;
            }

            // Runs with no token, so later typing does not mark this search as superseded.
            await EjecutarBusquedaInternaAsync(TextoBusqueda.Trim(), CancellationToken.None);
        }

        private async Task EjecutarBusquedaInternaAsync(string termino, CancellationToken cancellationToken)
        {
            ModoVista = "busqueda";
            EstaCargando = true;
            SinResultados = false;
            // Example: search A is cancelled while search B runs, so the count is 2. A's finally
            // drops it to 1 and leaves the loading flag on. B's finally drops it to 0 and clears
            // the flag.
            _busquedasEnCurso++;

            try
            {
                var resultado = await _servicioAyuda.BuscarEnGuiasAsync(termino);
                // The service call takes no token, so a search superseded during the call is
                // caught here and its results are dropped, leaving the list to the newer search.
                if (cancellationToken.IsCancellationRequested) return;

                ResultadosBusqueda.Clear();
                if (resultado.IsExito && resultado.Datos != null && resultado.Datos.Count > 0)
                {
                    foreach (var r in resultado.Datos)
                        ResultadosBusqueda.Add(r);
                    TieneResultadosBusqueda = true;
                    SinResultados = false;
                }
                else
                {
                    TieneResultadosBusqueda = false;
                    SinResultados = true;
                }
            }
            catch (Exception ex)
            {
                // Errors from a superseded search are not shown.
                if (!cancellationToken.IsCancellationRequested)
                    MostrarError($"Error en la búsqueda: {ex.Message}");
            }
            finally
            {
                // When cancelled while another search is still running, that search owns the
                // loading flag, so it is left set for that search to clear.
                if (--_busquedasEnCurso == 0 || !cancellationToken.IsCancellationRequested) EstaCargando = false;
            }
        }

        [RelayCommand]
        public void LimpiarBusqueda()
        {
            _ctsBusqueda?.Cancel();
            ResultadosBusqueda.Clear();
            TieneResultadosBusqueda = false;
            SinResultados = false;
            ModoVista = "guia";
            // Clearing the text re-enters OnTextoBusquedaChanged. Because ModoVista is already
            // "guia", that handler only raises the highlight clear and does not call this method
            // again.
            if (!string.IsNullOrEmpty(TextoBusqueda))
                TextoBusqueda = string.Empty;
            SolicitudLimpiarResaltados?.Invoke();
        }

        /// <summary>
        /// Raised with the trimmed search term and the section title of the chosen result, after
        /// the target content has finished loading.
        /// </summary>
        public event Action<string, string>? SolicitudDesplazamientoTermino;
        public event Action? SolicitudLimpiarResaltados;

        [RelayCommand]
        public async Task SeleccionarResultadoBusquedaAsync(DtoResultadoBusquedaAyuda? resultado)
        {
            if (resultado == null) return;

            string termino = TextoBusqueda?.Trim() ?? string.Empty;
            string seccion = resultado.SeccionTitulo;

            // Results keyed "atajos" open the shortcut page through MostrarAtajosAsync instead of
            // a module guide.
            if (resultado.ModuloClave == "atajos")
            {
                await MostrarAtajosAsync();
                SolicitudDesplazamientoTermino?.Invoke(termino, seccion);
            }
            else
            {
                // A result whose module key matches no listed module does nothing.
                var modulo = Modulos.FirstOrDefault(m => string.Equals(m.Clave, resultado.ModuloClave, StringComparison.OrdinalIgnoreCase));
                if (modulo != null)
                {
                    await SeleccionarModuloAsync(modulo);
                    SolicitudDesplazamientoTermino?.Invoke(termino, seccion);
                }
            }
        }

        /// <summary>
        /// Runs from the generated setter on every real change; null, as set by MostrarAtajosAsync,
        /// loads nothing.
        /// </summary>
        async partial void OnModuloSeleccionadoChanged(DtoModuloManual? value)
        {
            if (value != null)
            {
                // Highlights from the previous content are cleared before the new guide replaces
                // it.
                SolicitudLimpiarResaltados?.Invoke();
                _cargaGuia = CargarGuiaModuloInternoAsync(value);
                await _cargaGuia;
            }
        }

        async partial void OnTextoBusquedaChanged(string value)
        {
            // Every keystroke cancels the pending delay or the running search started by the
            // previous keystroke.
            _ctsBusqueda?.Cancel();

            if (string.IsNullOrWhiteSpace(value))
            {
                // Emptying the box during a search resets the whole search; in guide mode only the
                // highlights are cleared.
                if (ModoVista == "busqueda")
                    LimpiarBusqueda();
                else
                {
                    SolicitudLimpiarResaltados?.Invoke();
                }
                return;
            }

            // A single visible character stops here: the previous pending search is already
            // cancelled, but results already shown stay.
            if (value.Trim().Length < 2) return;

            var cts = new CancellationTokenSource();
            _ctsBusqueda = cts;

            try
            {
                // Task.Delay throws OperationCanceledException when another keystroke cancels cts,
                // and the catch below swallows it, so only text left unchanged for 300 ms is
                // searched.
                await Task.Delay(300, cts.Token);
                if (cts.Token.IsCancellationRequested) return;
                // Passing cts.Token lets a later keystroke mark this search as superseded while
                // the service call is still running.
                await EjecutarBusquedaInternaAsync(value.Trim(), cts.Token);
            }
            catch (OperationCanceledException) { }
        }
    }
}
