/*
 * Holds the observable state for label printing, the import wizard, the export-success modal and
 * the price list modals, and reacts when the label size or printer changes. A size change sets
 * EstaConfigurandoPuerto and redraws the preview. A printer change starts an async handler that
 * only proceeds while that flag is set. The handler looks up the printer's saved configuration,
 * switches between network and local controls, and finally clears the flag and redraws the
 * preview. Changing PasoImportacion re-announces the four step properties so the wizard follows
 * the current step.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Utilidades;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Eventos;
using GalneRen.Nucleo.Servicios.Catalogo;
using System.IO.Ports;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    [ObservableProperty] private int _totalEtiquetasMasivas;

    // ===========================
    // PROPIEDADES OBSERVABLES - CONFIGURACIÓN ETIQUETAS
    // ===========================

    [ObservableProperty] private TamanoEtiqueta _etiquetaTamanoSeleccionado = TamanoEtiqueta.M38x25_8x3;

    /// <summary>
    /// Setting EstaConfigurandoPuerto here opens the guard in ProcesarCambioImpresoraEtiquetaAsync,
    /// so a printer change that follows a size change gets processed; the flag stays set until that
    /// handler's finally block runs.
    /// </summary>
    partial void OnEtiquetaTamanoSeleccionadoChanged(TamanoEtiqueta valor)
    {
        EstaConfigurandoPuerto = true;
        GenerarVistaPreviaEtiqueta();
    }

    [ObservableProperty] private string _etiquetaImpresoraSeleccionada = string.Empty;

    partial void OnEtiquetaImpresoraSeleccionadaChanged(string valor)
    {
        // The returned task is discarded so the generated setter returns at once; the handler
        // carries on by itself after its first await.
        _ = ProcesarCambioImpresoraEtiquetaAsync(valor);
    }

    private async Task ProcesarCambioImpresoraEtiquetaAsync(string valor)
    {
        // This return comes before the try block, so when the flag is cleared neither the controls
        // nor the preview are touched.
        if (!EstaConfigurandoPuerto) return;

        try
        {
            var config = _servicioConfiguracionImpresion.ObtenerConfiguracion(valor);

            LogImpresionViewModel.LogDebug(
                $"ImpresoraSeleccionada cambió a: {valor} - Puerto: {config?.Conexion.Puerto ?? "null"}");

            // With no saved configuration, the null-conditional chain yields null, which does not
            // equal true, so the printer falls to the local branch; a port such as "RED:..." takes
            // the network branch, while "COM3" does not.
            if (config?.Conexion.Puerto.StartsWith("RED:") == true)
            {
                HabilitarControlesImpresionRed();
                // Port detection is awaited inside the try, so the flag is cleared and the preview
                // redrawn only after detection finishes, even if it throws.
                await DetectarYConfigurarPuertosAutomaticamente();
            }
            else
            {
                HabilitarControlesImpresionLocal();
            }
        }
        finally
        {
            // Reset flag y regenerar preview usando comandos establecidos.
            // Regenerar al final asegura que el preview siempre muestre los valores
            // cargados del preset, no valores por defecto intermedios.
            EstaConfigurandoPuerto = false;
            GenerarVistaPreviaEtiqueta();
        }
    }

    [ObservableProperty] private BitmapSource? _etiquetaVistaPrevia;

    [ObservableProperty] private bool _etiquetaIncluirPrecio = true;

    [ObservableProperty] private bool _etiquetaIncluirNegocio = true;

    [ObservableProperty] private bool _etiquetaCortarEntreEtiquetas = true;

    [ObservableProperty] private bool _estaImprimiendoEtiquetas;

    [ObservableProperty] private bool _tieneMultiplesSucursales = false;

    // ===========================
    // PROPIEDADES OBSERVABLES - MODALES
    // ===========================

    [ObservableProperty] private bool _mostrarModalImportar;

    // ===========================
    // PROPIEDADES OBSERVABLES - PROCESO DE IMPORTACIÓN
    // ===========================

    [ObservableProperty] private int _pasoImportacion;

    partial void OnPasoImportacionChanged(int valor)
    {
        // Every change of step raises a notification for all four step properties, so bindings
        // that depend on the current step re-read each of them.
        OnPropertyChanged(nameof(PasoImportacionEsSeleccionArchivo));
        OnPropertyChanged(nameof(PasoImportacionEsAnalisis));
        OnPropertyChanged(nameof(PasoImportacionEsConfirmacion));
        OnPropertyChanged(nameof(PasoImportacionEsResultado));
    }

    [ObservableProperty] private string? _rutaArchivoImportar;

    [ObservableProperty] private bool _estaImportando;

    [ObservableProperty] private string? _mensajeProgresoImportacion;

    [ObservableProperty] private DtoAnalisisImportacion? _analisisImportacion;

    [ObservableProperty] private ObservableCollection<DtoItemImportacionAnalizado > _itemsImportacionAnalizados = [];

    // Items que requieren confirmación del usuario (productos existentes con diferencias)
    [ObservableProperty] private ObservableCollection<DtoItemImportacionAnalizado > _itemsImportacionRequierenConfirmacion = [];

    [ObservableProperty] private bool _tieneConflictosOVariantes;

    [ObservableProperty] private bool _todosSonNuevos;

    [ObservableProperty] private bool _todosSonIdenticos;

    [ObservableProperty] private bool _tieneNuevosEIdenticos;

    [ObservableProperty] private bool _puedeConfirmarImportacion;

    [ObservableProperty] private bool _mostrarTodosLosItemsImportacion;

    [ObservableProperty] private DtoResultadoImportacion? _resultadoImportacion;

    [ObservableProperty] private bool _tieneResultadoImportacion;

    private CancellationTokenSource? _ctsIngresoManual;

    // ===== MODAL EXPORTACIÓN EXITOSA =====
    
    [ObservableProperty] private bool _mostrarModalExportacionExitosa;

    [ObservableProperty] private string? _rutaArchivoExportado;

    [ObservableProperty] private string? _nombreArchivoExportado;

    [ObservableProperty] private int _totalProductosExportados;

    // ===========================
    // PROPIEDADES OBSERVABLES - MODALES DE LISTAS DE PRECIOS
    // ===========================

    [ObservableProperty] private bool _mostrarModalListasPrecios;

    /// <summary>
    /// Starts empty; it is the collection that the price list modal binds to.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ListaPrecio> _listasPreciosDisponibles = [];

    // ID de la lista en edición (para modo editar)
    [ObservableProperty] private string? _listaPrecioIdEnEdicion;
}
