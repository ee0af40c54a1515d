/*
 * Holds the observable state of the payment modal: quick customer-entry fields with their error
 * and saving flags, the service transaction request, amounts, single and combined payment inputs,
 * and flags for the print prompt and terminal wait. Each field marked ObservableProperty gets a
 * generated public property that raises change notification when set, so bound views refresh.
 * Fields that also carry NotifyPropertyChangedFor additionally notify the named dependent
 * properties.
 */
using System.Collections.ObjectModel;
using GalneRen.Interfaz.Servicios.Impresion;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Interfaces.Repositorios;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Interfaces.Servicios;
using GalneRen.Nucleo.Interfaces.UI;
using GalneRen.Interfaz.Localizacion;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Modelos;
using GalneRen.Nucleo.Interfaces.KDS;
using GalneRen.Nucleo.Configuracion;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Interfaces.Electronica;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

/// <summary>
/// ViewModel del modal de cobro.
/// </summary>
public partial class ModeloVistaModalCobro : ModeloVistaBase
{
    /// <summary>
    /// The null! initializers only silence nullability warnings; these strings stay null until
    /// assigned, so readers of the generated properties can still get null.
    /// </summary>
    [ObservableProperty]
    private string _nuevoClienteNombre = null!;
    [ObservableProperty]
    private string _nuevoClienteTelefono = null!;
    [ObservableProperty]
    private string _nuevoClienteRfc = null!;
    [ObservableProperty]
    private string _nuevoClienteEmail = null!;
    [ObservableProperty]
    private string _nuevoClienteDireccion = null!;
    [ObservableProperty]
    private decimal? _nuevoClienteLimiteCredito;
    [ObservableProperty]
    private int? _nuevoClienteDiasCredito;
    [ObservableProperty]
    private bool _tieneErrorAltaRapidaCliente;
    [ObservableProperty]
    private string _errorAltaRapidaCliente = null!;
    [ObservableProperty]
    private bool _guardandoAltaRapidaCliente;

    /// <summary>
    /// Setting this also raises change notifications for TieneServicioElectronico,
    /// ResumenServicioElectronico and TextoCargandoCobro, so bindings on those values refresh
    /// whenever the request changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneServicioElectronico))]
    [NotifyPropertyChangedFor(nameof(ResumenServicioElectronico))]
    [NotifyPropertyChangedFor(nameof(TextoCargandoCobro))]
    private DtoSolicitudTransaccionServicio? _solicitudServicio;

    /// <summary>
    /// Amounts use decimal, which keeps currency sums exact, for example 0.1m + 0.2m equals 0.3m.
    /// </summary>
    [ObservableProperty]
    private decimal _subtotal = 0m;

    [ObservableProperty]
    private decimal _descuento = 0m;

    [ObservableProperty]
    private decimal _total = 0m;

    [ObservableProperty]
    private string _mensajeError = null!;

    [ObservableProperty]
    private bool _tieneError = false;

    [ObservableProperty]
    private string _atajoConfirmar = null!;

    [ObservableProperty]
    private FormaPagoPersonalizada? _formaPagoActiva;

    [ObservableProperty]
    private ObservableCollection<FormaPagoPersonalizada> _formasPagoDisponibles = null!;

    /// <summary>
    /// Starts as FormaPago.Efectivo, so a payment method is already selected before the user picks
    /// one.
    /// </summary>
    [ObservableProperty]
    private FormaPago _formaPagoSeleccionada = FormaPago.Efectivo;

    [ObservableProperty]
    private string? _referenciaPago;

    /// <summary>
    /// Nullable, so an empty entry stays distinct from a zero amount; this null! is just null.
    /// </summary>
    [ObservableProperty]
    private decimal? _montoRecibido = null!;

    [ObservableProperty]
    private bool _esModoCombinado = false;

    [ObservableProperty]
    private ObservableCollection<ItemPagoCombinadoCobro> _pagosCombinados = null!;

    [ObservableProperty]
    private decimal? _montoParteCombinada = null!;

    [ObservableProperty]
    private string? _referenciaParteCombinada;

    /// <summary>
    /// Both this flag and MostrarEsperaTerminal notify MostrarFormularioPrincipal, so toggling
    /// either one refreshes bindings on that property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarFormularioPrincipal))]
    private bool _mostrarPreguntaImpresion = false;

    [ObservableProperty]
    private DtoTicketCobrado? _ticketCobradoPendiente;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarFormularioPrincipal))]
    private bool _mostrarEsperaTerminal = false;

    [ObservableProperty]
    private string _mensajeEstadoTerminal = null!;

    [ObservableProperty]
    private string _terminalActivaNombre = null!;
}
