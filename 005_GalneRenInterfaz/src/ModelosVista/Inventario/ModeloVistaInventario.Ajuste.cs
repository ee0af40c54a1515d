using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos.Datos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Constantes;
using Microsoft.Extensions.Logging;
using System;
using GalneRen.Nucleo.Contratos.Transmision.PaquetesDatos;
using GalneRen.Nucleo.Dominio.Enumeraciones.Transmision;
using GalneRen.Nucleo.Dominio.Entidades.Transmision;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalneRen.Interfaz.ModelosVista.Inventario
{
    /// <summary>
    /// Maneja el estado de Ajustes, Entradas y Mermas de Inventario.
    /// </summary>
    public partial class ModeloVistaInventario
    {

        // -------------------------------------------------------------------

        #region --- ESTADO DEL AJUSTE ---

        [ObservableProperty]
        private decimal _ajusteCantidadActual = 0;

        [ObservableProperty]
        private GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario _ajusteTipo = GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Ajuste;

        [ObservableProperty]
        private decimal _ajusteCantidad = 0;

        /// <summary>
        /// Indica si el ajuste corresponde a un conteo físico real (por ejemplo conteo semanal/mensual).
        /// </summary>
        [ObservableProperty]
        private bool _ajusteEsConteoFisico = false;

        [ObservableProperty]
        private string _ajusteNota = string.Empty;

        /// <summary>
        /// Comentario opcional para la bitacora.
        /// </summary>
        [ObservableProperty]
        private string _ajusteDetalleOpcional = string.Empty;

        [ObservableProperty]
        private string _ajusteError = string.Empty;

        /// <summary>
        /// Receipt printing is on by default for every adjustment.
        /// </summary>
        [ObservableProperty]
        private bool _imprimirComprobante = true;


        
        /// <summary>
        /// The package fields apply only when the product has a package; otherwise adjustments stay
        /// in base units.
        /// </summary>
        [ObservableProperty]
        private bool _ajusteTieneEmpaque;
        
        [ObservableProperty]
        private string _ajusteEmpaqueNombre = string.Empty;
        
        [ObservableProperty]
        private decimal _ajusteCantidadPorEmpaque;
        
        [ObservableProperty]
        private bool _ajustePorEmpaque;
        
        [ObservableProperty]
        private string _ajusteEtiquetaBotonEmpaque = "POR EMPAQUE";
        
        [ObservableProperty]
        private string _ajusteEtiquetaBotonBase = "POR UNIDAD BASE";


        [ObservableProperty]
        private string _ajusteCantidadTexto = string.Empty;

        /// <summary>
        /// The mode is held as a plain string, so it must match the values the summary logic
        /// compares against.
        /// </summary>
        [ObservableProperty]
        private string _ajusteModo = "UNIDAD";

        
        [ObservableProperty]
        private string _ajusteSku = string.Empty;
        
        [ObservableProperty]
        private string _ajusteUnidadMedida = "Piezas";
        
        /// <summary>
        /// The estimated final stock is shown to the user before the adjustment is confirmed.
        /// </summary>
        [ObservableProperty]
        private decimal _ajusteStockFinalEstimado;

        [ObservableProperty]
        private string _ajusteMovimientoTexto = string.Empty;

        [ObservableProperty]
        private string _ajusteModoTextoResumen = string.Empty;

        [ObservableProperty]
        private string _ajusteExplicacionModo = string.Empty;
        
        [ObservableProperty]
        private string _ajusteEtiquetaCantidad = "AJUSTAR CANTIDAD EN UNIDADES";
        
        [ObservableProperty]
        private string _ajusteFraseResumen = string.Empty;

        #endregion

        #region --- HISTORIAL Y PESTAÑAS ---

        /// <summary>
        /// The tab is identified by a string key, so it must match the keys the view uses for its
        /// tabs.
        /// </summary>
        [ObservableProperty]
        private string _pestanaActiva = "ENTRADA_MANUAL";

        /// <summary>
        /// Filtro de auditoría: Tipo de movimiento.
        /// </summary>
        [ObservableProperty]
        private string _filtroAuditoriaTipo = "Todos";

        /// <summary>
        /// Filtro de auditoría: Rango de fechas.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsPeriodoPersonalizado))]
        private string _filtroAuditoriaRangoFecha = "Hoy";

        /// <summary>Fecha de inicio para el filtro personalizado.</summary>
        [ObservableProperty]
        private DateTime? _fechaInicioAuditoria = DateTime.Now.Date;

        /// <summary>Fecha de fin para el filtro personalizado.</summary>
        [ObservableProperty]
        private DateTime? _fechaFinAuditoria = DateTime.Now;

        /// <summary>
        /// Indica si el filtro de fecha está en modo personalizado (Calendarios habilitados).
        /// </summary>
        public bool EsPeriodoPersonalizado
        {
            // Only the exact string "Personalizado" enables the custom date range; any other
            // value, including different casing, leaves the calendars disabled. Changes to
            // FiltroAuditoriaRangoFecha notify this property through NotifyPropertyChangedFor.
            get => FiltroAuditoriaRangoFecha == "Personalizado";
        }

        /// <summary>
        /// Filtro de auditoría: Búsqueda libre por nombre de producto o SKU.
        /// </summary>
        [ObservableProperty]
        private string _filtroAuditoriaTexto = string.Empty;

        /// <summary>
        /// KPI: Total de piezas mermadas.
        /// </summary>
        [ObservableProperty]
        private decimal _auditoriaTotalPiezasMermadas = 0;

        /// <summary>
        /// KPI: Pérdida monetaria estimada.
        /// </summary>
        [ObservableProperty]
        private decimal _auditoriaTotalPerdidaEstimada = 0;

        #endregion

        // -------------------------------------------------------------------
        // AUDITORIA Y FILTROS
        // -------------------------------------------------------------------
        partial void OnAjusteCantidadTextoChanged(string value)
        {
            // Editing the quantity text rebuilds the summary phrase at once, so the phrase always
            // follows the current text, even when it is empty or not a valid number.
            RecalcularFraseResumenDesdeHistorial();
        }

        /// <summary>
        /// Switching mode also rebuilds the summary, because the same quantity means a different
        /// movement in units than in packages.
        /// </summary>
        partial void OnAjusteModoChanged(string value)
        {
            RecalcularFraseResumenDesdeHistorial();
        }

        /// <summary>
        /// The refresh task is discarded, so this setter returns before filtering finishes and any
        /// exception from the refresh is not observed here. Each change starts another refresh
        /// without waiting for the previous one.
        /// </summary>
        partial void OnFiltroAuditoriaTipoChanged(string value) => _ = RefrescarFiltrosAuditoriaAsync();

        /// <summary>
        /// Every keystroke in the search text starts its own refresh, so several refreshes can run
        /// at once and finish in any order.
        /// </summary>
        partial void OnFiltroAuditoriaTextoChanged(string value) => _ = RefrescarFiltrosAuditoriaAsync();
    }
}
