using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Datos.Repositorios.Autenticacion;
using GalneRen.Datos.Repositorios.Configuracion;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios.Impresion;
using GalneRen.Interfaz.Servicios.UI;
using GalneRen.Nucleo.Comun.Excepciones;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Contratos.Repositorios;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Servicios;
using GalneRen.Red.Contratos;
using GalneRen.Sincronizacion.Clientes;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// ViewModel para la pagina de configuracion del negocio.
/// Gestiona la personalizacion del ticket, metodos de cobro y opciones de hardware.
/// </summary>
public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    #region Logica Atajos

    /// <summary>
    /// The generated AtajoSalidaGasto property raises PropertyChanged, so bound shortcut fields
    /// refresh when it changes. The null! marks a value that must be assigned before the view reads
    /// it.
    /// </summary>
    [ObservableProperty]
    private string _atajoSalidaGasto = null!;

    [ObservableProperty]
    private string _atajoBascula = null!;

    [ObservableProperty]
    private string _atajoVerificadorPrecios = null!;

    [ObservableProperty]
    private string _atajoCancelarTicket = null!;

    [ObservableProperty]
    private string _atajoBloquear = null!;

    [ObservableProperty]
    private string _atajoAbrirCajon = null!;

    [ObservableProperty]
    private string _atajoModalTarjeta = null!;

    [ObservableProperty]
    private string _atajoModalCredito = null!;

    [ObservableProperty]
    private string _atajoConfirmarCobro = null!;

    #endregion

    #region Datos negocio
    /// <summary>Nombre comercial mostrado en el ticket.</summary>
    [ObservableProperty]
    private string _nombreComercial = null!;

    /// <summary>RFC del negocio para ticket fiscal.</summary>
    [ObservableProperty]
    private string _rfc = null!;

    /// <summary>Telefono de contacto mostrado en el ticket.</summary>
    [ObservableProperty]
    private string _telefono = null!;

    /// <summary>Direccion fisica del negocio para el ticket.</summary>
    [ObservableProperty]
    private string _direccion = null!;

    /// <summary>Ruta absoluta al archivo de logo del negocio.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneLogo))]
    private string _logoPath = null!;

    /// <summary>Indica si el negocio tiene un logo cargado.</summary>
    public bool TieneLogo => !string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath);
    #endregion

    #region Comportamiento corte
    [ObservableProperty]
    private bool _corteCiegas;

    /// <summary>
    /// Starts as true, so until saved settings are applied, sales proceed even when stock would go
    /// negative.
    /// </summary>
    [ObservableProperty]
    private bool _permitirVentaSinStock = true;

    [ObservableProperty]
    private bool _alertaStockInsuficiente;
    #endregion

    #region Metodos de cobro activos
    [ObservableProperty]
    private bool _recargasActivasPuntoVenta;

    [ObservableProperty]
    private bool _cobroAutomaticoEnvase;

    [ObservableProperty]
    private bool _cobroManualEnvase;

    /// <summary>
    /// Whole days only. The shown code does not limit the range, so zero or negative values are
    /// accepted here.
    /// </summary>
    [ObservableProperty]
    private int _diasVigenciaVales;
    #endregion

    #region Logica costeo
    /// <summary>
    /// Stored as free text, so any value written here must match what the costing code compares
    /// against.
    /// </summary>
    [ObservableProperty]
    private string _metodoCosteo = null!;
    [ObservableProperty]
    private string _metodoCalculoMargen = null!;
    #endregion

    #region Motor BD
    [ObservableProperty]
    private string _rolEstacion = null!;

    [ObservableProperty]
    private string _servidorFirebird = null!;

    /// <summary>
    /// Defaults to 3050, Firebird's standard listening port, so the field is valid before saved
    /// settings are loaded.
    /// </summary>
    [ObservableProperty]
    private int _puertoFirebird = 3050;

    [ObservableProperty]
    private string _rutaBdFirebird = null!;

    [ObservableProperty]
    private string _usuarioFirebird = null!;

    [ObservableProperty]
    private string _passwordFirebird = null!;

    /// <summary>
    /// Kept separate from EsEnlaceVpnActivo, so the view can show an attempt in progress apart from
    /// an established link.
    /// </summary>
    [ObservableProperty]
    private bool _estaEnlazandoVpn;

    [ObservableProperty]
    private bool _esEnlaceVpnActivo;

    /// <summary>
    /// Starts as Detenido so the head-office link shows as stopped until a real status is assigned.
    /// </summary>
    [ObservableProperty]
    private EstadoEnlaceMatriz _estadoEnlaceMatriz = EstadoEnlaceMatriz.Detenido;

    /// <summary>
    /// Must be assigned before binding, because the null! initializer only silences the compiler
    /// warning.
    /// </summary>
    [ObservableProperty]
    private string _textoDiagnosticoMatriz = null!;
    #endregion
}
