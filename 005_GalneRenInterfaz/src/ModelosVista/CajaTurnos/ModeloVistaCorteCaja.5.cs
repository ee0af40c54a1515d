using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using System.Diagnostics.CodeAnalysis;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Enums;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Servicios.Cajon;
using GalneRen.Nucleo.Servicios.ReportesNube;
using Microsoft.Extensions.DependencyInjection;
using FirebirdSql.Data.FirebirdClient;
using GalneRen.Nucleo.Sesion;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos;

/// Modelo de vista para gestion de turnos de caja: apertura, cierre, sustituto.
public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Changing the summary also re-raises change notices for the expected-match button text and
    /// the previous-cut info, since both are derived from it and the view would otherwise keep
    /// stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoBotonCoincideEsperado))]
    [NotifyPropertyChangedFor(nameof(MostrarInfoCortePrevio))]
    private DtoResumenTurno? _resumen;

    /// <summary>
    /// Every flag listed below is derived from whether a shift is open; each needs its own notice
    /// or the bound buttons keep their old visibility.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoHayTurnoAbierto))]
    [NotifyPropertyChangedFor(nameof(MostrarBotonAbrirTurno))]
    [NotifyPropertyChangedFor(nameof(MostrarBotonesMovimientoEfectivo))]
    private bool _hayTurnoAbierto;

    [ObservableProperty] private decimal _efectivoContado;
    [ObservableProperty] private bool _esModoConteoRapido;
    /// <summary>
    /// Holds the raw typed text of the counted cash, kept separate from the decimal amount so
    /// partial or unparsable input can stay on screen.
    /// </summary>
    [ObservableProperty] private string _textoEfectivoContado = string.Empty;

    [ObservableProperty] private int _totalCortesRegistrados;

    // Modales
    [ObservableProperty] private bool _mostrarModalArqueo;
    [ObservableProperty] private bool _mostrarModalDetalleCorte;
    [ObservableProperty] private DtoCorteImpresion? _corteDetalle;
    [ObservableProperty] private bool _mostrarModalRectificarCorte;

    /// <summary>
    /// Both the cut being corrected and the corrected amount feed the new difference, so a change
    /// to either must refresh the value and its formatted text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificada))]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificadaFormato))]
    private DtoHistorialCorte? _corteARectificar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificada))]
    [NotifyPropertyChangedFor(nameof(NuevaDiferenciaRectificadaFormato))]
    private decimal _montoRectificado;

    [ObservableProperty] private string _textoMontoRectificado = string.Empty;
    [ObservableProperty] private string _motivoRectificacion = string.Empty;
    [ObservableProperty] private string _errorRectificacion = string.Empty;

    /// <summary>
    /// History columns all start visible.
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaFolio = true;
    [ObservableProperty] private bool _mostrarColumnaFecha = true;
    [ObservableProperty] private bool _mostrarColumnaTipo = true;
    [ObservableProperty] private bool _mostrarColumnaCajero = true;
    [ObservableProperty] private bool _mostrarColumnaCaja = true;
    [ObservableProperty] private bool _mostrarColumnaVentas = true;
    [ObservableProperty] private bool _mostrarColumnaDeclarado = true;
    [ObservableProperty] private bool _mostrarColumnaDiferencia = true;
    [ObservableProperty] private bool _mostrarColumnaNotas = true;
    [ObservableProperty] private bool _mostrarColumnaAcciones = true;

    [ObservableProperty] private DtoConciliacionCajaTurno? _conciliacionTurnoActivo;

    [ObservableProperty] private string _filtroTipoKardex = "Todo";
    [ObservableProperty] private string _textoBusquedaKardex = string.Empty;
    [ObservableProperty] private bool _cargandoKardexTurno;
    [ObservableProperty] private int _totalMovimientosKardexTurno;
}
