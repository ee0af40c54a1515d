using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Datos.Repositorios;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Entidades;
using GalneRen.Nucleo.Enums;
using RegimenFiscalDatos = GalneRen.Datos.Datos.RegimenFiscalDatos;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

/// <summary>
/// ViewModel para la vista de organizacion (datos fiscales y configuraciones).
/// </summary>
public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    // ============================================================
    // Propiedades de estado de prueba de licencia
    // ============================================================

    /// <summary>
    /// Dias restantes de prueba gratuita.
    /// </summary>
    [ObservableProperty]
    private int _diasRestantesPrueba;

    /// <summary>
    /// Tickets restantes de prueba gratuita.
    /// </summary>
    [ObservableProperty]
    private int _ticketsRestantesPrueba;

    /// <summary>
    /// Tickets emitidos a la fecha en prueba.
    /// </summary>
    [ObservableProperty]
    private int _ticketsEmitidosPrueba;

    /// <summary>
    /// Cantidad maxima de tickets en prueba.
    /// </summary>
    [ObservableProperty]
    private int _maxTicketsPrueba;

    /// <summary>
    /// Porcentaje de dias usados en el periodo de prueba (0-100).
    /// </summary>
    [ObservableProperty]
    private double _progresoDiasPrueba;

    /// <summary>
    /// Porcentaje de tickets usados en el periodo de prueba (0-100).
    /// </summary>
    [ObservableProperty]
    private double _progresoTicketsPrueba;

    /// <summary>
    /// Fecha de expiracion de prueba descriptiva para el banner.
    /// </summary>
    [ObservableProperty]
    private string _fechaExpiracionPruebaTexto = "...";

    // ============================================================
    // Propiedades de identidad del equipo
    // ============================================================

    /// <summary>
    /// Nombre del equipo para mostrar en la UI.
    /// </summary>
    [ObservableProperty]
    private string _nombreEquipoFisico = "...";

    /// <summary>
    /// Usuario de Windows logueado.
    /// </summary>
    [ObservableProperty]
    private string _usuarioWindowsFisico = "...";

    // ============================================================
    // Propiedades: Datos del negocio
    // ============================================================

    /// <summary>
    /// Nombre comercial del negocio.
    /// </summary>
    [ObservableProperty]
    private string _negocioNombre = string.Empty;

    /// <summary>
    /// Razon social del negocio (obligatorio para CFDI).
    /// </summary>
    [ObservableProperty]
    private string _negocioRazonSocial = string.Empty;

    /// <summary>
    /// RFC del negocio.
    /// </summary>
    [ObservableProperty]
    private string _negocioRfc = string.Empty;

    /// <summary>
    /// Codigo postal del domicilio fiscal.
    /// </summary>
    [ObservableProperty]
    private string _negocioCodigoPostal = string.Empty;

    /// <summary>
    /// Regimen fiscal del SAT a utilizar.
    /// </summary>
    [ObservableProperty]
    private string _negocioRegimenFiscal = "601";

    /// <summary>
    /// Giro o actividad del negocio.
    /// </summary>
    [ObservableProperty]
    private string _negocioGiro = string.Empty;

    /// <summary>
    /// Telefono de contacto.
    /// </summary>
    [ObservableProperty]
    private string _negocioTelefono = string.Empty;

    /// <summary>
    /// Direccion del negocio que aparecera en los tickets.
    /// </summary>
    [ObservableProperty]
    private string _negocioDireccion = string.Empty;

    /// <summary>
    /// Ruta del archivo del logo para los tickets.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneLogo))]
    private string _negocioLogoPath = string.Empty;

    /// <summary>
    /// Mensaje final impreso al calce de los tickets tipo origen.
    /// </summary>
    [ObservableProperty]
    private string _ticketMensajePie = "¡Gracias por su compra!";

    /// <summary>
    /// Indica si se esta guardando los datos del negocio.
    /// </summary>
    [ObservableProperty]
    private bool _guardandoDatosNegocio;

    // ============================================================
    // Propiedades: Impresora de Caja
    // ============================================================

    /// <summary>
    /// Nombre exacto de la impresora de caja.
    /// </summary>
    [ObservableProperty]
    private string _formCajaImpresoraNombre = "POS USB (Posicion: COM3)";

    /// <summary>
    /// Ancho de papel de la impresora de caja.
    /// </summary>
    [ObservableProperty]
    private string _formCajaImpresoraAncho = "80mm";

    /// <summary>
    /// Indica si se esta probando la impresora de caja.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeProbarImpresora))]
    private bool _probandoImpresoraCaja;

    /// <summary>
    /// Tipo de bascula de caja.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormCajaBasculaEsSerial))]
    [NotifyPropertyChangedFor(nameof(FormCajaBasculaEsActiva))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarBascula))]
    private string _formCajaBasculaTipo = "SERIAL";

    /// <summary>
    /// Marca de la bascula seleccionada.
    /// </summary>
    [ObservableProperty]
    private string _formCajaBasculaMarca = "OHAUS";

    /// <summary>
    /// Puerto COM de la bascula.
    /// </summary>
    [ObservableProperty]
    private string _formCajaBasculaPuertoCom = "COM4";

    /// <summary>
    /// Baudios de la bascula.
    /// </summary>
    [ObservableProperty]
    private int _formCajaBasculaBaudios = 9600;

    /// <summary>
    /// Indica si se esta probando la bascula de caja.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeProbarBascula))]
    private bool _probandoBasculaCaja;

    /// <summary>
    /// Resultado de la prueba de bascula.
    /// </summary>
    [ObservableProperty]
    private string _resultadoPruebaBascula = string.Empty;

    /// <summary>
    /// Indica si la prueba de bascula fue exitosa.
    /// </summary>
    [ObservableProperty]
    private bool _resultadoPruebaBasculaEsExito;

    /// <summary>
    /// Cajon monedero habilitado en caja.
    /// </summary>
    [ObservableProperty]
    private bool _formCajaCajonHabilitado = true;
}
