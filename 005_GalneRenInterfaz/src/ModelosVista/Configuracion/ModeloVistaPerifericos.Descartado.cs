// Losing copies of ModeloVistaPerifericos members, moved out of the pieces named below.
// Each member here also stands, in the copy that binds, in a piece that is built.
// This file is left out of the build (see the .csproj left-out list).

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaPerifericos
{
    // ===== From ModeloVistaPerifericos.6.cs =====
    /// <summary>
    /// Timeout for a terminal charge, in whatever unit the payment flow reads it as; it starts at
    /// 300 until saved settings replace it.
    /// </summary>
    [ObservableProperty]
    private int _terminalTimeout = 300;

    /// <summary>
    /// The OAuth texts start at the disconnected wording and its hint, and the cancel flag starts
    /// false until something sets it.
    /// </summary>
    [ObservableProperty]
    private string _textoEstadoOAuth = "Sin conectar";

    [ObservableProperty]
    private string _subtextoEstadoOAuth = "Genera una URL segura para autorizar GalneRen desde el navegador.";

    [ObservableProperty]
    private bool _puedeCancelarOAuth;

    /// <summary>
    /// Changing the connection type notifies the four derived printer flags, so views bound to the
    /// Windows, network, active or disabled states refresh together.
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

    [ObservableProperty]
    private AnchoPapelImpresora _anchoPapel = AnchoPapelImpresora.Milimetros80;

    [ObservableProperty]
    private string _encabezadoVenta = "Tu negocio";

    // ===== From ModeloVistaPerifericos.Cambios.cs =====
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsBasculaActiva), nameof(EsBasculaDesactivada), nameof(EsBasculaSerial), nameof(EsBasculaSimulador))]
        private TipoBascula _tipoBascula = TipoBascula.Ninguna;

        [ObservableProperty]
        private MarcaBascula _marcaBascula = MarcaBascula.Generica;

        /// <summary>
        /// These strings have no initialiser, so they start null until assigned; the status method
        /// below writes empty strings, never null, into the two code fields it sets.
        /// </summary>
        [ObservableProperty]
        private string _puertoComBascula;

        [ObservableProperty]
        private int _baudiosBascula;

        [ObservableProperty]
        private string _pesoDisplay;

        [ObservableProperty]
        private decimal _pesoSimuladoInput;

        [ObservableProperty]
        private string _codigoEscaneadoPrueba;

        [ObservableProperty]
        private string _ultimoCodigoLeido;

        [ObservableProperty]
        private string _detalleLecturaLector;

        [ObservableProperty]
        private bool _lectorOperativo;

        /// <summary>
        /// Queries the reader service and copies its reported state into the bound properties; any
        /// exception is caught and turned into a disconnected, error state carrying the exception
        /// message.
        /// </summary>
        [RelayCommand]
        private async Task ActualizarEstadoLectorHuellaAsync()
        {
            try
            {
                var servicio = ObtenerServicioLectorHuellas();
                // With no service the method stops with an error message and leaves the other
                // reader properties as they were.
                if (servicio == null)
                {
                    DetalleLecturaLector = "Servicio de lector de código de barras/QR no inicializado.";
                    EsError = true;
                    return;
                }

                var estado = await servicio.ObtenerEstadoAsync();
                LectorOperativo = estado.EstaConectado;
                ContadorLecturasLector = estado.ContadorLecturas;
                // A null last code becomes an empty string in both the shown code and the test
                // input, so the test field mirrors what the reader last reported.
                UltimoCodigoLeido = estado.UltimoCodigoLeido ?? string.Empty;
                CodigoEscaneadoPrueba = estado.UltimoCodigoLeido ?? string.Empty;
                // The service message wins when present; otherwise the text is chosen from the
                // connection flag, and EsError is set to its inverse.
                DetalleLecturaLector = estado.Mensaje ?? (estado.EstaConectado ? "Lector finalmente operativo." : "Lector no conectado.");
                EsError = !estado.EstaConectado;
            }
            catch (Exception ex)
            {
                LectorOperativo = false;
                EsError = true;
                DetalleLecturaLector = $"[ERROR] Fallo al consultar el estado del lector: {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task ProbarLecturaLectorHuellaAsync()
        {
            // Blank or whitespace-only input stops the test before the service is looked up.
            if (string.IsNullOrWhiteSpace(CodigoEscaneadoPrueba))
            {
                DetalleLecturaLector = "Ingresa un código de barras manual o escanea con la lectora para simular la captura.";
                EsError = true;
                return;
            }

            var servicio = ObtenerServicioLectorHuellas();
            if (servicio == null)
            {
                DetalleLecturaLector = "Servicio de lector de código de barras/QR no inicializado.";
                EsError = true;
                return;
            }

            // The trimmed code appears only in the progress message; the command sent next is a
            // fixed string, and the result shown comes from the service reply.
            string codigo = CodigoEscaneadoPrueba.Trim();
            DetalleLecturaLector = $"Simulando captura de código de barras/QR: '{codigo}' ...";
            EsError = false;

            // Unlike the status method, this call is not wrapped in try/catch, so a failure here
            // propagates out of the command.
            var respuesta = await servicio.EnviarComandoAsync("LEER_CODIGO_BARRAS");

            UltimoCodigoLeido = respuesta;
            DetalleLecturaLector = $"[OK] Código '{respuesta}' capturado y transmitido con éxito por el mock.";
            EsError = false;

            // The status refresh afterwards overwrites UltimoCodigoLeido, CodigoEscaneadoPrueba,
            // the detail text and EsError with the service's reported state, so the success
            // message above can be replaced at once.
            await ActualizarEstadoLectorHuellaAsync();
        }

        [ObservableProperty]
        private DtoDispositivoTerminal? _terminalSeleccionada;

        /// <summary>
        /// Each print mode notifies its explanation property so the descriptive text follows the
        /// selection; both modes start at asking before printing.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ExplicacionModoImpresionVenta))]
        private ModoImpresionTicketVenta _modoImpresionVenta = ModoImpresionTicketVenta.PreguntarAntesDeImprimir;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ExplicacionModoImpresionInventario))]
        private ModoImpresionInventario _modoImpresionInventario = ModoImpresionInventario.PreguntarAntesDeImprimir;

        [ObservableProperty]
        private TipoConexionImpresora _tipoConexionImpresora = TipoConexionImpresora.Windows;

        [ObservableProperty]
        private string? _impresoraSeleccionada;

        /// <summary>
        /// Header and footer changes both notify the two preview properties, so editing either text
        /// refreshes both previews.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PlantillaEncabezadoDefectoSalto), nameof(PlantillaCorteDefaultPreview))]
        private string _encabezadoTicket = "GALNEREN";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PlantillaEncabezadoDefectoSalto), nameof(PlantillaCorteDefaultPreview))]
        private string _pieTicket = "¡Gracias por su compra!";

        [ObservableProperty]
        private bool _cajonHabilitado;

        /// <summary>
        /// The drawer mode starts at AlPagarEnEfectivo while CajonHabilitado starts false.
        /// </summary>
        [ObservableProperty]
        private ModoAperturaCajon _modoAperturaCajon = ModoAperturaCajon.AlPagarEnEfectivo;

    // ===== From ModeloVistaPerifericos.cs =====
    [ObservableProperty]
    private TipoComprobanteTicket _tipoComprobanteSeleccionado = TipoComprobanteTicket.VentaCobrada;
}
