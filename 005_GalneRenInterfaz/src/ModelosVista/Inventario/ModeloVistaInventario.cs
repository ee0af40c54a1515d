/*
 * Drives the inventory screen's stock adjustment modal. It opens the modal for a product after a
 * permission check, converts the typed quantity (in loose units or in packages) into base units,
 * rebuilds the preview texts, and closes the modal. AbrirAjuste picks the product and sets the
 * defaults, then SeleccionarProductoParaAjuste copies the product's stock and packaging data. The
 * quantity buttons and the unit toggle also end in RecalcularVistaPreviaAjuste. That method reads
 * AjusteModo, AjusteCantidadTexto and the packaging fields, so it must run after any of them
 * changes. The class also holds audit, kardex and reason-selection state that these methods do not
 * use.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;
using Serilog.Events;

namespace GalneRen.Interfaz.ModelosVista.Inventario
{
    public partial class ModeloVistaInventario : ModeloVistaBase, IActivableVista
    {
        [ObservableProperty]
        private bool _mostrarModalAjuste;

        /// <summary>
        /// Stock of the selected product, copied from it when selected; the preview adds to or
        /// subtracts from this value.
        /// </summary>
        [ObservableProperty]
        private decimal _ajusteCantidadActual;
        /// <summary>
        /// Set by RecalcularVistaPreviaAjuste: Merma in exit mode, Ajuste otherwise.
        /// </summary>
        [ObservableProperty]
        private TipoMovimientoInventario _ajusteTipo;
        [ObservableProperty]
        private bool _ajusteEsConteoFisico;
        /// <summary>
        /// Computed from AjusteError with no notification of its own, so the methods that change
        /// AjusteError raise its change by hand.
        /// </summary>
        public bool TieneAjusteError => !string.IsNullOrWhiteSpace(AjusteError);
        [ObservableProperty]
        private bool _imprimirComprobante;

        // --- PROPIEDADES DE CANTIDAD BASE Y EMPAQUE ---
        [ObservableProperty]
        private bool _ajusteTieneEmpaque;
        [ObservableProperty]
        private bool _ajustePorEmpaque;
        /// <summary>
        /// Stock expected after saving, in base units; in exit mode it is floored at zero.
        /// </summary>
        [ObservableProperty]
        private decimal _ajusteStockFinalEstimado;

        /// <summary>
        /// Cancellation source for the audit search.
        /// </summary>
        private CancellationTokenSource _ctsBusquedaAuditoria;
        /// <summary>
        /// Audit summary figures and column visibility flags shown in the audit view.
        /// </summary>
        [ObservableProperty]
        private decimal _auditoriaTotalPiezasMermadas;
        [ObservableProperty]
        private decimal _auditoriaTotalPerdidaEstimada;
        [ObservableProperty]
        private int _auditoriaTotalMovimientos;
        [ObservableProperty]
        private bool _auditoriaEstaCargando;
        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaProveedor;
        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaImporteTotal;
        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaPerdida;

        private readonly IServicioInventario _servicioInventario;
        private readonly IAppSesion _appSesion;
        private readonly IServicioImpresion _servicioImpresion;
        private readonly IRepositorioNegocio _repositorioNegocio;
        private readonly IServicioConfiguracionPerifericos _servicioConfiguracion;
        private readonly IServicioProductoCompuesto _servicioProductoCompuesto;
        private Negocio _negocioCache;
        private Sucursal _sucursalCache;

        [ObservableProperty]
        private DtoStockProducto _productoSeleccionado;

        private CancellationTokenSource _ctsBusqueda;
        private readonly IServicioNotificacionCambios _notificador;
        private bool _requiereRecarga;
        private bool _auditoriaCargada;
        private bool _requiereRecargaAuditoria;
        private bool _datosCargados;

        [ObservableProperty]
        private bool _mostrarModalKardex;
        [ObservableProperty]
        private decimal _kardexExistenciaActual;
        [ObservableProperty]
        private decimal _kardexTotalEntradas;
        [ObservableProperty]
        private decimal _kardexTotalSalidas;
        [ObservableProperty]
        private int _kardexTotalMovimientos;
        [ObservableProperty]
        private bool _kardexEsCompuesto;
        /// <summary>
        /// Changing this flag also refreshes the text and icon of the view-toggle button.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TextoBotonAlternarVista))]
        [NotifyPropertyChangedFor(nameof(IconoBotonAlternarVista))]
        private bool _mostrandoVentasReceta;
        [ObservableProperty]
        private decimal _kardexTotalRecetasVendidas;
        [ObservableProperty]
        private decimal _kardexImporteTotalVentasReceta;

        [ObservableProperty]
        private DtoMotivoAjuste _motivoSeleccionado;
        [ObservableProperty]
        private bool _mostrarCrearMotivo;

        [RelayCommand]
        public void CambiarUnidadAjuste(string unidad)
        {
            // Any value other than "empaque" (case-insensitive) switches back to the base unit.
            AjustePorEmpaque = string.Equals(unidad, "empaque", StringComparison.OrdinalIgnoreCase);
            RecalcularVistaPreviaAjuste();
        }

        public void RecalcularVistaPreviaAjuste()
        {
            // The comma is turned into a dot before the invariant-culture parse, so "1,5" reads as
            // 1.5; text that does not parse counts as 0.
            decimal proporcioneUsuario = decimal.TryParse(AjusteCantidadTexto?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? v : 0m;
            // Packages multiply only if the product has them, the package unit is selected and the
            // size is positive; for example, 2 boxes of 12 gives 24 base units.
            decimal multiplicador = (AjusteTieneEmpaque && AjustePorEmpaque && AjusteCantidadPorEmpaque > 0) ? AjusteCantidadPorEmpaque : 1m;
            decimal cantidadFinalEquivalente = proporcioneUsuario * multiplicador;
            // The label uses the package name or the base unit, whichever the user is counting in.
            string unidadMostrar = (AjusteTieneEmpaque && AjustePorEmpaque) ? AjusteEmpaqueNombre : AjusteUnidadMedida;

            // Exit mode is detected by comparing AjusteModo, ignoring case, with the description
            // of SentidoMovimientoInventario.Salida.
            if (string.Equals(AjusteModo, SentidoMovimientoInventario.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                // Withdrawing more than the stock does not go negative: with 5 in stock and 8
                // withdrawn, the estimate is 0.
                AjusteStockFinalEstimado = (AjusteCantidadActual >= cantidadFinalEquivalente) ? (AjusteCantidadActual - cantidadFinalEquivalente) : 0;
                AjusteMovimientoTexto = (AjusteTieneEmpaque && AjustePorEmpaque) ? $"- {proporcioneUsuario:0.###} {AjusteEmpaqueNombre}" : $"- {cantidadFinalEquivalente:N2}";
                AjusteModoTextoResumen = (AjusteTieneEmpaque && AjustePorEmpaque) ? $"(-{cantidadFinalEquivalente:N2} {AjusteUnidadMedida} a descontar)" : "(a descontar)";
                AjusteEtiquetaCantidad = $"¿Cuántos {unidadMostrar} vas a retirar por merma, rotura o faltante? *";

                // With zero or negative stock, both texts warn that nothing can be removed,
                // whatever quantity was typed.
                AjusteExplicacionModo = AjusteCantidadActual <= 0m
                    ? "Este producto se encuentra agotado (Stock: 0.00). No hay existencias para dar de baja."
                    : (AjusteTieneEmpaque && AjustePorEmpaque)
                        ? $"Se descontarán {proporcioneUsuario:0.###} {AjusteEmpaqueNombre}(s) equivalentes a {cantidadFinalEquivalente:N2} {AjusteUnidadMedida} del stock actual."
                        : "Se descontarán estas unidades del stock actual (por merma, caducidad o faltante físico).";

                AjusteFraseResumen = AjusteCantidadActual <= 0m
                    ? $"Atención: Actualmente hay 0.00 {AjusteUnidadMedida}. No es posible registrar salidas o mermas de un producto agotado."
                    : (AjusteTieneEmpaque && AjustePorEmpaque)
                        ? $"Actualmente hay {AjusteCantidadActual:N2} {AjusteUnidadMedida}. Vas a restar {proporcioneUsuario:0.###} {AjusteEmpaqueNombre}(s) ({cantidadFinalEquivalente:N2} {AjusteUnidadMedida}). Después de guardar quedarán {AjusteStockFinalEstimado:N2} {AjusteUnidadMedida}."
                        : $"Actualmente hay {AjusteCantidadActual:N2} {AjusteUnidadMedida}. Vas a restar {cantidadFinalEquivalente:N2} {AjusteUnidadMedida}. Después de guardar quedarán {AjusteStockFinalEstimado:N2} {AjusteUnidadMedida}.";

                // Exit mode always records a shrinkage (Merma), never a physical count.
                AjusteEsConteoFisico = false;
                AjusteTipo = TipoMovimientoInventario.Merma;
            }
            else
            {
                // Every mode that is not exit is normalised to "entrada", so an empty or unknown
                // AjusteModo ends up here.
                AjusteModo = "entrada";
                // Entries have no upper limit: with 5 in stock and 2 boxes of 12 added, the
                // estimate is 29.
                AjusteStockFinalEstimado = AjusteCantidadActual + cantidadFinalEquivalente;
                AjusteMovimientoTexto = (AjusteTieneEmpaque && AjustePorEmpaque) ? $"+ {proporcioneUsuario:0.###} {AjusteEmpaqueNombre}" : $"+ {cantidadFinalEquivalente:N2}";
                AjusteModoTextoResumen = (AjusteTieneEmpaque && AjustePorEmpaque) ? $"(+{cantidadFinalEquivalente:N2} {AjusteUnidadMedida} a sumar)" : "(a sumar)";
                AjusteEtiquetaCantidad = $"¿Cuántos {unidadMostrar} vas a sumar al inventario? *";

                AjusteExplicacionModo = (AjusteTieneEmpaque && AjustePorEmpaque)
                    ? $"Se sumarán {proporcioneUsuario:0.###} {AjusteEmpaqueNombre}(s) equivalentes a {cantidadFinalEquivalente:N2} {AjusteUnidadMedida} al stock actual."
                    : "Se sumarán estas unidades al stock actual (por sobrante en conteo o corrección de existencias).";

                AjusteFraseResumen = (AjusteTieneEmpaque && AjustePorEmpaque)
                    ? $"Actualmente hay {AjusteCantidadActual:N2} {AjusteUnidadMedida}. Vas a sumar {proporcioneUsuario:0.###} {AjusteEmpaqueNombre}(s) ({cantidadFinalEquivalente:N2} {AjusteUnidadMedida}). Después de guardar quedarán {AjusteStockFinalEstimado:N2} {AjusteUnidadMedida}."
                    : $"Actualmente hay {AjusteCantidadActual:N2} {AjusteUnidadMedida}. Vas a sumar {cantidadFinalEquivalente:N2} {AjusteUnidadMedida}. Después de guardar quedarán {AjusteStockFinalEstimado:N2} {AjusteUnidadMedida}.";

                AjusteEsConteoFisico = false;
                AjusteTipo = TipoMovimientoInventario.Ajuste;
            }

            // These notifications are raised explicitly after both branches, including
            // EsModoSalida and EsModoEntrada, which are not assigned here, so bindings that depend
            // on the mode refresh.
            OnPropertyChanged(nameof(AjusteStockFinalEstimado));
            OnPropertyChanged(nameof(AjusteMovimientoTexto));
            OnPropertyChanged(nameof(AjusteModoTextoResumen));
            OnPropertyChanged(nameof(AjusteEtiquetaCantidad));
            OnPropertyChanged(nameof(AjusteExplicacionModo));
            OnPropertyChanged(nameof(AjusteFraseResumen));
            OnPropertyChanged(nameof(EsModoSalida));
            OnPropertyChanged(nameof(EsModoEntrada));
        }
        [RelayCommand]
        public void ModificarCantidadAjuste(string incrementoStr)
        {
            // The step arrives as text from the view, for example "1" or "-1"; if it does not
            // parse, nothing changes.
            if (decimal.TryParse(incrementoStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal incremento))
            {
                // The current quantity is read with the same comma-to-dot rule as the preview,
                // falling back to 0.
                decimal actual = decimal.TryParse(AjusteCantidadTexto.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val) ? val : 0m;
                // The quantity cannot go below zero: 0.5 with a step of -1 becomes 0.
                decimal nuevo = Math.Max(0m, actual + incremento);
                AjusteCantidad = nuevo;
                // The number and its text are kept in step, with the text written in invariant
                // format so the next parse reads it back.
                AjusteCantidadTexto = nuevo.ToString(System.Globalization.CultureInfo.InvariantCulture);
                RecalcularVistaPreviaAjuste();
            }
        }

        [RelayCommand]
        public void AbrirAjuste(DtoStockProducto producto)
        {
            // The permission check runs only when there is an authenticated session; either the
            // stock-adjustment permission or the shrinkage permission is enough.
            if (_appSesion != null && _appSesion.EstaAutenticado)
            {
                if (!_appSesion.TienePermiso("inventario.ajuste_stock") && !_appSesion.TienePermiso("inventario.mermas"))
                {
                    MostrarError("[AVISO] No cuentas con permisos para realizar ajustes de existencias o mermas.");
                    return;
                }
            }

            // The product comes from the argument, then the current selection, then the first
            // filtered product, then the first loaded product.
            var p = producto ?? ProductoSeleccionado ?? ProductosFiltrados.FirstOrDefault() ?? _todosLosProductos.FirstOrDefault();
            if (p == null)
            {
                MostrarError("No hay productos disponibles en inventario para ajustar.");
                return;
            }

            SeleccionarProductoParaAjuste(p);
            // A user who has only the shrinkage permission starts in exit mode; everyone else
            // starts in entry mode.
            AjusteModo = _appSesion != null && _appSesion.EstaAutenticado && !_appSesion.TienePermiso("inventario.ajuste_stock") ? "salida" : "entrada";
            // The quantity resets to 1 and the detail and error are cleared on each opening, so
            // nothing carries over from the previous adjustment.
            AjusteCantidad = 1m;
            AjusteCantidadTexto = "1";
            AjusteDetalleOpcional = string.Empty;
            AjusteError = string.Empty;
            MostrarCrearMotivo = false;
            OnPropertyChanged(nameof(TieneAjusteError));
            RecalcularVistaPreviaAjuste();

            // Reasons are loaded for the mode chosen above. The call is
            // not awaited, so the modal can open before the reasons arrive.
            _ = CargarMotivosAjusteAsync(AjusteModo);

            // The print mode for inventory is read from the device configuration on a background
            // task without being awaited; failures are ignored and the previous mode stays, and
            // the value may arrive after the modal is open.
            if (_servicioConfiguracion != null && _appSesion != null && !string.IsNullOrEmpty(_appSesion.NegocioId))
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var configResult = await _servicioConfiguracion.ObtenerConfiguracionAsync(_appSesion.NegocioId, _appSesion.CajaId);
                        if (configResult.IsExito && configResult.Datos != null)
                        {
                            _modoImpresionInventario = configResult.Datos.Impresora.ModoImpresionInventario;
                        }
                    }
                    catch { }
                });
            }

            // The modal is shown only after every field and the preview have been prepared.
            MostrarModalAjuste = true;
        }

        /// <summary>
        /// Copies the product's identity and current stock into the modal fields, then recalculates
        /// the preview. It can be called on its own to switch products while the modal keeps its
        /// mode and quantity.
        /// </summary>
        public void SeleccionarProductoParaAjuste(DtoStockProducto p)
        {
            ProductoSeleccionado = p;
            AjusteProductoNombre = p.Nombre;
            AjusteCodigoBarras = p.CodigoBarrasVisible;
            AjusteSku = p.Sku;
            AjusteCantidadActual = p.Cantidad;
            AjusteUnidadMedida = p.UnidadMedida ?? string.Empty;

            // Configurar atributos de empaque
            AjusteTieneEmpaque = p.TieneEmpaqueMultiple;
            // An empty package name falls back to "Empaque".
            AjusteEmpaqueNombre = string.IsNullOrWhiteSpace(p.EmpaqueCompra) ? "Empaque" : p.EmpaqueCompra;
            // A missing or non-positive package size counts as 1, so package and base units give
            // the same amount.
            AjusteCantidadPorEmpaque = p.CantidadPorEmpaque > 0m ? p.CantidadPorEmpaque : 1m;
            AjustePorEmpaque = false; // Seleccionado por defecto unidad base

            // Button labels for the two units; for example, a 12-piece box gives "Caja (12 pza)"
            // and "pza (Suelto)".
            AjusteEtiquetaBotonEmpaque = $"{AjusteEmpaqueNombre} ({AjusteCantidadPorEmpaque:0.###} {AjusteUnidadMedida})";
            AjusteEtiquetaBotonBase = $"{AjusteUnidadMedida} (Suelto)";

            // Calcular abajo automáticamente
            RecalcularVistaPreviaAjuste();
        }

        /// <summary>
        /// Hides the modal and the reason-creation panel and clears the error; the selected product
        /// and the quantity stay until the next opening.
        /// </summary>
        [RelayCommand]
        public void CerrarAjuste()
        {
            MostrarModalAjuste = false;
            MostrarCrearMotivo = false;
            AjusteError = string.Empty;
            OnPropertyChanged(nameof(TieneAjusteError));
        }
    }
}
