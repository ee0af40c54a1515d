using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Serilog;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaPerifericos : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Timeout for a terminal charge, in whatever unit the payment flow reads it as; it starts at
    /// 300 until saved settings replace it.
    /// </summary>
    [ObservableProperty]
    private int _terminalTimeout = 300;

    [ObservableProperty]
    private bool _terminalCobroAutomatico = true;

    [ObservableProperty]
    private bool _terminalImprimirVoucher = true;

    /// <summary>
    /// Every property listed here is derived from this token, so each one must be named for the
    /// view to refresh. A new derived property needs its own entry here too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TokenMercadoPagoEnmascarado))]
    [NotifyPropertyChangedFor(nameof(TieneCambiosTokenPendientes))]
    [NotifyPropertyChangedFor(nameof(TieneCuentaMercadoPagoConectada))]
    [NotifyPropertyChangedFor(nameof(TipoVinculacionCuentaTexto))]
    [NotifyPropertyChangedFor(nameof(EstadoCuentaOAuthTexto))]
    [NotifyPropertyChangedFor(nameof(SubtituloCuentaOAuthTexto))]
    [NotifyPropertyChangedFor(nameof(TieneTerminalPagoVinculada))]
    [NotifyPropertyChangedFor(nameof(DispositivoIdTexto))]
    [NotifyPropertyChangedFor(nameof(TerminalNombreTexto))]
    [NotifyPropertyChangedFor(nameof(EstadoTerminalBancoTexto))]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoTerminalBanco))]
    [NotifyPropertyChangedFor(nameof(IconoEstadoTerminalBanco))]
    private string _tokenMercadoPago = string.Empty;

    [ObservableProperty]
    private bool _estaConectandoOAuth;

    [ObservableProperty]
    private string _textoEstadoOAuth = "Sin conectar";

    [ObservableProperty]
    private string _subtextoEstadoOAuth = "Genera una URL segura para autorizar GalneRen desde el navegador.";

    [ObservableProperty]
    private bool _puedeCancelarOAuth;

    [ObservableProperty]
    private bool _mostrarCredencialesAvanzadas;

    /// <summary>
    /// Only the text for the link type depends on this flag. The remaining account texts are
    /// refreshed through the token instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TipoVinculacionCuentaTexto))]
    private bool _esCuentaOAuth;

    /// <summary>
    /// Switching between sandbox and production affects the environment badge, the operating-mode
    /// message and the OAuth account subtitle. All of them are raised here so they never fall
    /// behind the mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsModoProduccion))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeAmbiente))]
    [NotifyPropertyChangedFor(nameof(VarianteBadgeAmbiente))]
    [NotifyPropertyChangedFor(nameof(IconoBadgeAmbiente))]
    [NotifyPropertyChangedFor(nameof(TituloAmbienteTexto))]
    [NotifyPropertyChangedFor(nameof(MensajeAmbienteOperativo))]
    [NotifyPropertyChangedFor(nameof(SubtituloCuentaOAuthTexto))]
    private bool _modoSandbox;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarAvisoSinTerminalesDetectadas))]
    [NotifyPropertyChangedFor(nameof(PlaceholderSelectorTerminales))]
    private bool _estaBuscandoTerminales;

    [ObservableProperty]
    private bool _estaProbandoConexion;

    /// <summary>
    /// A null selection means no terminal is chosen. The dependent flags, such as whether the link
    /// can be saved and whether it matches the linked terminal, are refreshed on each change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTerminalSeleccionada))]
    [NotifyPropertyChangedFor(nameof(EsMismaTerminalVinculada))]
    [NotifyPropertyChangedFor(nameof(PuedeGuardarVinculacion))]
    [NotifyPropertyChangedFor(nameof(TextoBotonVincular))]
    [NotifyPropertyChangedFor(nameof(TerminalSeleccionadaDetalleTexto))]
    [NotifyPropertyChangedFor(nameof(TerminalSeleccionadaIdTexto))]
    private DtoDispositivoTerminal? _terminalSeleccionada;

    /// <summary>
    /// The Windows, network, active and disabled flags all come from this single value, so exactly
    /// one connection type drives the printer section.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsImpresoraWindows))]
    [NotifyPropertyChangedFor(nameof(EsImpresoraRed))]
    [NotifyPropertyChangedFor(nameof(EsImpresoraActiva))]
    [NotifyPropertyChangedFor(nameof(EsImpresoraDesactivada))]
    private TipoConexionImpresora _tipoConexionImpresora = TipoConexionImpresora.Sistema;

    [ObservableProperty]
    private string _impresoraSeleccionada = "XP-80C";

    [ObservableProperty]
    private string _direccionIpRed = "0.0.0.0";

    /// <summary>
    /// The port defaults to 9100 and is used only when the printer connects over the network.
    /// </summary>
    [ObservableProperty]
    private int _puertoTcpRed = 9100;

    [ObservableProperty]
    private AnchoPapelImpresora _anchoPapel = AnchoPapelImpresora.Milimetros80;

    [ObservableProperty]
    private bool _cortarPapel = true;

    [ObservableProperty]
    private string _encabezadoVenta = "Tu negocio";
}
