/*
 * Manages the cash cut-off screen: the shift summary, the physically counted cash, its difference
 * from the cash the system expects in the drawer, the permission checks and the flags that open
 * the inline modals. Denomination commands change the per-denomination counts, and
 * ActualizarConteoBilletes turns them into EfectivoContado. It then rewrites the editable text
 * while _actualizandoTextoInterno is set, and raises change notifications for every derived
 * figure. The difference state, labels and formatted amounts are computed on each read from
 * EfectivoContado and Resumen. Every permission property passes when no user is authenticated.
 */
using System;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.ModelosVista.Comun;

using System.Globalization;
using GalneRen.Nucleo.Servicios;

using FbTransaction = FirebirdSql.Data.FirebirdClient.FbTransaction;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos;

public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
{

    private readonly IServicioCaja _servicioCaja;
    private readonly IServicioImpresion _servicioImpresion;
    private readonly IServicioAuth _servicioAuth;
    private readonly IAppSesion _sesion;
    private readonly IRepositorioVentaEnEspera _repositorioVentaEnEspera;
    private readonly IServicioExportacion _servicioExportacion;
    private readonly IServicioNotificacionCambios _notificador;
    private readonly IServicioBiometria _servicioBiometria;
    /// <summary>
    /// Exposed read-only through RequiereRecarga.
    /// </summary>
    private bool _requiereRecarga;

    /// <summary>
    /// Holds the shift summary; Diferencia takes EfectivoEsperadoEnCajon from it and treats a null
    /// summary as zero expected cash.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoBotonCoincideEsperado))]
    [NotifyPropertyChangedFor(nameof(MostrarInfoCortePrevio))]
    private DtoResumenTurno? _resumen;

    /// <summary>
    /// Drives NoHayTurnoAbierto and the two visibility properties that combine shift state with
    /// permissions.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoHayTurnoAbierto))]
    [NotifyPropertyChangedFor(nameof(MostrarBotonAbrirTurno))]
    [NotifyPropertyChangedFor(nameof(MostrarBotonesMovimientoEfectivo))]
    private bool _hayTurnoAbierto;

    /// <summary>
    /// Counted total. ActualizarConteoBilletes, CopiarEsperadoAContado and LimpiarConteo overwrite
    /// it, so the source of a typed amount is replaced on each of those calls.
    /// </summary>
    [ObservableProperty]
    private decimal _efectivoContado;

    /// <summary>
    /// Is true only while SincronizarTextoEfectivoContado writes TextoEfectivoContado, which marks
    /// that write as internal rather than typed.
    /// </summary>
    private bool _actualizandoTextoInterno = false;
    private bool _datosCargados = false;
    private string _usuarioIdUltimaCarga = string.Empty;
    
    [ObservableProperty]
    private int _totalCortesRegistrados = 0; // Contador de cortes de caja
    
    [ObservableProperty]
    private bool _mostrarModalArqueo = false; // Mostrar modal inline de arqueo de caja
    
    [ObservableProperty]
    private bool _mostrarModalDetalleCorte = false; // Mostrar modal inline de detalle de corte
        
    [ObservableProperty]
    private DtoCorteImpresion? _corteDetalle = null; // Corte cargado en el detalle
    
    [ObservableProperty]
    private bool _mostrarModalRectificarCorte = false; // Mostrar modal inline de rectificar corte pasado
    
    /// <summary>
    /// Both the selected cut and the rectified amount feed NuevaDiferenciaRectificada, so each
    /// notifies its value and its formatted text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificada))]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificadaFormato))]
    private DtoHistorialCorte? _corteARectificar = null; // Corte seleccionado para rectificar
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificada))]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificadaFormato))]
    private decimal _montoRectificado = 0; // Monto físico contado en mostrador

    // ---- NUEVO - Integración de Kardex de Movimientos de Efectivo y Conciliación de Turno ----
    private CancellationTokenSource? _ctsBusquedaKardex;

    [ObservableProperty]
    private DtoConciliacionCajaTurno? _conciliacionTurnoActivo;
    
    [ObservableProperty]
    private bool _cargandoKardexTurno = false;
    
    [ObservableProperty]
    private int _totalMovimientosKardexTurno = 0;

    [ObservableProperty]
    private bool _mostrarColumnaKardexFechaCompleta = false;

    [ObservableProperty]
    private DtoConciliacionCajaTurno? _conciliacionCorteDetalle;
    
    [ObservableProperty]
    private bool _cargandoKardexCorteDetalle = false;
    
    // ---- NUEVO - Experiencia de Usuario de Reportes X / Z y Conteo de Efectivo ----
    [ObservableProperty]
    private bool _mostrarModalArqueoX;

    [ObservableProperty]
    private bool _mostrarModalConfirmacionZ = false;
    
    /// <summary>
    /// In blind mode the expected amount must not reach the count: CopiarEsperadoAContado returns
    /// at once, and the detail figure visibility properties are re-notified when this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoEsCorteCiegas))]
    [NotifyPropertyChangedFor(nameof(MostrarInfoCortePrevio))]
    [NotifyPropertyChangedFor(nameof(PuedeVerDetalleCompletoCorte))]
    [NotifyPropertyChangedFor(nameof(MostrarCifrasEnDetalle))]
    [NotifyPropertyChangedFor(nameof(OcultarCifrasEnDetalle))]
    private bool _esCorteCiegas;
    
    /// <summary>
    /// Together with EsCorteCiegas, decides whether the detail modal shows or hides the figures.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarCifrasEnDetalle))]
    [NotifyPropertyChangedFor(nameof(OcultarCifrasEnDetalle))]
    private bool _revelarCifrasDetalleAdmin = false;

    private CancellationTokenSource? _ctsBusquedaHistorial;

    [ObservableProperty]
    private DateTime? _filtroDesde;

    [ObservableProperty]
    private DateTime? _filtroHasta;

    /// <summary>
    /// EsModoConteoDesglose is the inverse of the same flag, so both views stay in step.
    /// </summary>
    [RelayCommand]
    private void CambiarAModoRapido() => EsModoConteoRapido = true;

    [RelayCommand]
    private void CambiarAModoDesglose() => EsModoConteoRapido = false;

    /// <summary>
    /// The command parameter is the face value as text. "0.50", "50c" and "0.5" all raise the
    /// 50-cent count, and any other string changes nothing. For example, "0.5" makes Cant050 go
    /// from 2 to 3.
    /// </summary>
    [RelayCommand]
    private void IncrementarDenominacion(string denom)
    {
        switch (denom)
        {
            case "1000": Cant1000++; break;
            case "500": Cant500++; break;
            case "200": Cant200++; break;
            case "100": Cant100++; break;
            case "50": Cant50++; break;
            case "20": Cant20++; break;
            case "10": Cant10++; break;
            case "5": Cant5++; break;
            case "2": Cant2++; break;
            case "1": Cant1++; break;
            case "0.50": case "50c": case "0.5": Cant050++; break;
        }
    }

    /// <summary>
    /// Each decrement is guarded at zero, so this command never makes a count negative. Unknown
    /// strings are ignored, as in the increment.
    /// </summary>
    [RelayCommand]
    private void DecrementarDenominacion(string denom)
    {
        switch (denom)
        {
            case "1000": if (Cant1000 > 0) Cant1000--; break;
            case "500": if (Cant500 > 0) Cant500--; break;
            case "200": if (Cant200 > 0) Cant200--; break;
            case "100": if (Cant100 > 0) Cant100--; break;
            case "50": if (Cant50 > 0) Cant50--; break;
            case "20": if (Cant20 > 0) Cant20--; break;
            case "10": if (Cant10 > 0) Cant10--; break;
            case "5": if (Cant5 > 0) Cant5--; break;
            case "2": if (Cant2 > 0) Cant2--; break;
            case "1": if (Cant1 > 0) Cant1--; break;
            case "0.50": case "50c": case "0.5": if (Cant050 > 0) Cant050--; break;
        }
    }

    /// <summary>
    /// Diferencia contada físicamente frente al efectivo calculado por el sistema.
    /// </summary>
    public decimal Diferencia => EfectivoContado - (Resumen?.EfectivoEsperadoEnCajon ?? 0m);

    // Flag de conteo iniciado: separa "caja sin contar" de "faltante real"
    public bool TieneConteoIniciado =>
        EfectivoContado > 0m || !string.IsNullOrWhiteSpace(TextoEfectivoContado) ||
        Cant1000 > 0 || Cant500 > 0 || Cant200 > 0 || Cant100 > 0 ||
        Cant50 > 0 || Cant20 > 0 || Cant10 > 0 || Cant5 > 0 || Cant2 > 0 ||
        Cant1 > 0 || Cant050 > 0;

    /// <summary>
    /// Returns "pendiente" before any counting, so an empty drawer count is not reported as a
    /// shortage. With 1500 expected and nothing entered, Diferencia is -1500 but the state is
    /// "pendiente". Counting 1450.50 gives -49.50 and "faltante".
    /// </summary>
    public string EstadoDiferencia
    {
        get
        {
            if (!TieneConteoIniciado) return "pendiente";
            return Diferencia > 0 ? "sobrante" : (Diferencia < 0 ? "faltante" : "exacto");
        }
    }

    /// <summary>
    /// Each flag compares the state string, so they stay consistent with EstadoDiferencia; at most
    /// one is true.
    /// </summary>
    public bool EsDiferenciaPendiente => EstadoDiferencia == "pendiente";
    public bool EsDiferenciaExacto => EstadoDiferencia == "exacto";
    public bool EsDiferenciaSobrante => EstadoDiferencia == "sobrante";
    public bool EsDiferenciaFaltante => EstadoDiferencia == "faltante";

    /// <summary>
    /// Diferencia formateada como texto descriptivo (para banner de corte / modales).
    ///   pendiente → "Pendiente de conteo"
    ///   sobrante  → "+$X.XX (Sobrante)"
    ///   faltante  → "-$X.XX (Faltante)"
    ///   exacto    → "$0.00 (Caja Cuadrada Exacta)"
    /// </summary>
    public string DiferenciaFormato
    {
        get
        {
            // The sign is prepended by hand and a shortage is formatted from its absolute value,
            // so the minus appears once. For example, -49.5 gives "-$49.50 (Faltante)". The exact
            // case uses a fixed literal instead of culture formatting.
            return EstadoDiferencia switch
            {
                "pendiente" => "Pendiente de conteo",
                "sobrante"  => "+" + Diferencia.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX")) + " (Sobrante)",
                "faltante"  => "-" + Math.Abs(Diferencia).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX")) + " (Faltante)",
                _           => "$0.00 (Caja Cuadrada Exacta)"
            };
        }
    }

    /// <summary>
    /// Diferencia formateada como cifra pura sin parentesis (para cards del panel y KPIs print).
    ///   pendiente → "$0.00"
    ///   sobrante  → "+$X.XX"
    ///   faltante  → "-$X.XX"
    ///   exacto    → "$0.00"
    /// </summary>
    public string DiferenciaCifraFormato
    {
        get
        {
            // Both the pending and the exact states yield "$0.00"; only a nonzero difference after
            // counting carries a sign.
            if (!TieneConteoIniciado) return "$0.00";
            return Diferencia > 0 ? "+" + Diferencia.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))
                 : Diferencia < 0 ? "-" + Math.Abs(Diferencia).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))
                 : "$0.00";
        }
    }

    /// <summary>
    /// Etiqueta descriptiva corta del estado de la diferencia para uso en KPIs del modal de impresion:
    ///   pendiente → "Pendiente de conteo"
    ///   sobrante  → "Sobrante en caja"
    ///   faltante  → "Faltante en caja"
    ///   exacto    → "Caja cuadrada exacta"
    /// </summary>
    public string EtiquetaEstadoDiferencia
    {
        get
        {
            // Same four states as EstadoDiferencia; any value other than the first three falls to
            // the exact label.
            return EstadoDiferencia switch
            {
                "pendiente" => "Pendiente de conteo",
                "sobrante"  => "Sobrante en caja",
                "faltante"  => "Faltante en caja",
                _           => "Caja cuadrada exacta"
            };
        }
    }

    public string SubtituloFormulaEsperado
    {
        get
        {
            // Adds the movements hint only when the summary has positive entries or withdrawals;
            // without a summary it shows the base formula.
            if (Resumen == null) return "Fondo inicial + Ventas en efectivo";
            
            bool tieneMovimientos = Resumen.TotalEntradas > 0 || Resumen.TotalSalidas > 0;
            return tieneMovimientos 
                ? $"Fondo inicial + Ventas en efectivo (+/- movimientos)" 
                : "Fondo inicial + Ventas en efectivo";
        }
    }

    /// <summary>
    /// Uses es-MX currency formatting, like the difference strings.
    /// </summary>
    public string EfectivoContadoFormato => EfectivoContado.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    // ---- NUEVO - Integración de Conteo de Efectivo (Wizard Guiado de Denominaciones) ----
    public event Action? SolicitarAperturaModalTurno;
    public event Action<string>? SolicitarModalMovimiento;

    /// <summary>
    /// Multiplies each count by its face value. For example, 2×500 + 3×100 + 1×0.50 = 1300.50. Text
    /// is synced before notifying, so bound views see the new total and matching text together.
    /// </summary>
    public void ActualizarConteoBilletes()
    {
        EfectivoContado = (Cant1000 * 1000m) + (Cant500 * 500m) + (Cant200 * 200m) + (Cant100 * 100m) +
                          (Cant50 * 50m) + (Cant20 * 20m) + (Cant10 * 10m) + (Cant5 * 5m) +
                          (Cant2 * 2m) + (Cant1 * 1m) + (Cant050 * 0.50m);

        SincronizarTextoEfectivoContado();
        NotificarCambiosConteo();
    }

    /// <summary>
    /// Writes the amount with two decimals in invariant culture, so 1300.5 becomes "1,300.50". Zero
    /// yields an empty string, which keeps TieneConteoIniciado false when no counts are set.
    /// </summary>
    private void SincronizarTextoEfectivoContado()
    {
        _actualizandoTextoInterno = true;
        // Conserva ceros decimales exactos durante la edición (.00 y .50) sin auto-eliminar dígitos.
        TextoEfectivoContado = EfectivoContado > 0m 
            ? EfectivoContado.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) 
            : string.Empty;
        _actualizandoTextoInterno = false;
    }

    /// <summary>
    /// The derived properties have no attributes tying them to the counts, so this list must name
    /// each one. A new figure computed from the count has to be added here or its binding goes
    /// stale.
    /// </summary>
    private void NotificarCambiosConteo()
    {
        OnPropertyChanged(nameof(EfectivoContado));
        OnPropertyChanged(nameof(EfectivoContadoFormato));
        OnPropertyChanged(nameof(Diferencia));
        OnPropertyChanged(nameof(DiferenciaFormato));
        OnPropertyChanged(nameof(DiferenciaCifraFormato));
        OnPropertyChanged(nameof(EtiquetaEstadoDiferencia));
        OnPropertyChanged(nameof(TieneConteoIniciado));
        OnPropertyChanged(nameof(EstadoDiferencia));
        OnPropertyChanged(nameof(EsDiferenciaPendiente));
        OnPropertyChanged(nameof(EsDiferenciaExacto));
        OnPropertyChanged(nameof(EsDiferenciaSobrante));
        OnPropertyChanged(nameof(EsDiferenciaFaltante));
    }

    /// <summary>
    /// Recalculates through the same path as the denomination commands.
    /// </summary>
    private void CalcularEfectivoContado() => ActualizarConteoBilletes();

    /// <summary>
    /// Copies the expected drawer cash into the count without touching the denomination counts. A
    /// later ActualizarConteoBilletes replaces the copied amount with the denomination total.
    /// Nothing happens with no summary.
    /// </summary>
    [RelayCommand]
    private void CopiarEsperadoAContado()
    {
        if (EsCorteCiegas) return;
        if (Resumen != null)
        {
            EfectivoContado = Resumen.EfectivoEsperadoEnCajon;
            SincronizarTextoEfectivoContado();
            NotificarCambiosConteo();
        }
    }

    /// <summary>
    /// Zeroes every count and the total; the text becomes empty, so the difference state returns to
    /// "pendiente".
    /// </summary>
    [RelayCommand]
    private void LimpiarConteo()
    {
        Cant1000 = 0; Cant500 = 0; Cant200 = 0; Cant100 = 0; Cant50 = 0;
        Cant20 = 0; Cant10 = 0; Cant5 = 0; Cant2 = 0; Cant1 = 0; Cant050 = 0;
        EfectivoContado = 0m;
        SincronizarTextoEfectivoContado();
        NotificarCambiosConteo();
    }

    public bool RequiereRecarga => _requiereRecarga;
    /// <summary>
    /// Falls back to the plain label until a summary is loaded.
    /// </summary>
    public string TextoBotonCoincideEsperado => Resumen != null ? $"Coincide con lo esperado ({Resumen.EfectivoEsperadoFormato})" : "Coincide con lo esperado";

    // ---- NUEVO - Integración de Control de Acceso RBAC (Permisos de Turno y Caja) ----
    public bool NoHayTurnoAbierto => !HayTurnoAbierto;
    /// <summary>
    /// When no user is authenticated, every check here passes. Closing a shift accepts either the
    /// close-shift permission or the Z-cut permission.
    /// </summary>
    public bool PuedeAbrirTurno => !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.abrir_turno");
    public bool PuedeCerrarTurno => !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.cerrar_turno") || _sesion.TienePermiso("caja.corte_z");
    public bool PuedeRealizarCorteX => !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.corte_x");
    public bool PuedeRealizarCorteZ => !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.corte_z");
    /// <summary>
    /// Direct cut and rectification also admit the Admin and Superadmin roles whatever their
    /// explicit permissions.
    /// </summary>
    public bool PuedeCorteDirecto => !_sesion.EstaAutenticado || _sesion.Rol == Nucleo.Dominio.Enumeraciones.RolUsuario.Admin || _sesion.Rol == Nucleo.Dominio.Enumeraciones.RolUsuario.Superadmin || _sesion.TienePermiso("caja.corte_directo");
    public bool PuedeRectificarCorte => !_sesion.EstaAutenticado || _sesion.Rol == Nucleo.Dominio.Enumeraciones.RolUsuario.Admin || _sesion.Rol == Nucleo.Dominio.Enumeraciones.RolUsuario.Superadmin || _sesion.TienePermiso("caja.rectificar_corte");
    public bool PuedeRegistrarMovimientosEfectivo => !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.movimiento_efectivo");
    public bool PuedeVerHistorialTickets => !_sesion.EstaAutenticado || _sesion.TienePermiso("ventas.ver_historial");
    
    // ---- NUEVO - Estado de Visibilidad de UI Basado en Turno Abierto y Permisos ----
    public bool MostrarBotonAbrirTurno => NoHayTurnoAbierto && PuedeAbrirTurno;
    /// <summary>
    /// Movement buttons need both an open shift and the movement permission.
    /// </summary>
    public bool MostrarBotonesMovimientoEfectivo => HayTurnoAbierto && PuedeRegistrarMovimientosEfectivo;

    // ---- NUEVO - Soporte Bidireccional Binding para Alternancia Rápida a Desglose ----
    public bool EsModoConteoDesglose
    {
        // Setting it writes the inverse into EsModoConteoRapido, so a two-way binding toggles the
        // same flag.
        get => !EsModoConteoRapido;
        set => EsModoConteoRapido = !value;
    }
    
    // ---- NUEVO - Eventos de Navegación para Modal de Historial de Ventas ----
    public event Action? SolicitarModalHistorialTickets;

    /// <summary>
    /// Checks the permission first and shows a warning instead of opening. Otherwise it raises the
    /// event, which does nothing when no view has subscribed.
    /// </summary>
    [RelayCommand]
    private void AbrirHistorialTickets()
    {
        if (!PuedeVerHistorialTickets)
        {
            MostrarNotificacion("[AVISO] No cuentas con permiso para consultar el historial de ventas.", true);
            return;
        }
        SolicitarModalHistorialTickets?.Invoke();
    }

}
