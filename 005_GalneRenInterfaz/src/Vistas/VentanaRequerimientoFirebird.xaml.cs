/*
 * Shows the dialog used when the Firebird database server cannot be reached, and reports the
 * user's choice to the caller through DialogResult and two flags. The constructor picks one of
 * three layouts. Initial setup applies when the configuration is not yet marked as configured. The
 * additional-till layout comes from the configuration's till value, or from a non-local host when
 * that value is unavailable. The main-server layout covers everything else. In the till layout, an
 * existing local contingency database file enables the offline option. The start-service button
 * tries to start Windows services with elevation and then probes the server; the other buttons
 * only set flags and close.
 */
using System.Windows;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Interfaz.Vistas;

public partial class VentanaRequerimientoFirebird
{
    /// <summary>
    /// These hold normalised values: a blank server becomes loopback and a non-positive port
    /// becomes the default Firebird port. These, not the raw arguments, are used for probing and
    /// for the report.
    /// </summary>
    private readonly string _servidor;
    private readonly int _puerto;
    private readonly ConfiguracionConexionLocal? _config;

    /// <summary>
    /// The connect-as-client and change-server buttons set AbrirComoCliente, and continue-offline
    /// sets ContinuarModoOffline. The retry buttons set neither, so a true result with both flags
    /// false means retry.
    /// </summary>
    public bool AbrirComoCliente { get; private set; }
    public bool ContinuarModoOffline { get; private set; }

    /// <summary>
    /// This overload builds a configuration already marked as configured, so it never produces the
    /// initial-setup layout; the role defaults to "servidor".
    /// </summary>
    public VentanaRequerimientoFirebird(string servidor, int puerto, string mensajeError, string rolEstacion = "servidor")
        : this(servidor, puerto, mensajeError, new ConfiguracionConexionLocal
        {
            ServidorFirebird = servidor,
            PuertoFirebird = puerto,
            RolEstacion = rolEstacion,
            EstaConfigurado = true
        })
    {
    }

    public VentanaRequerimientoFirebird(string servidor, int puerto, string mensajeError, ConfiguracionConexionLocal config)
    {
        InitializeComponent();

        _servidor = string.IsNullOrWhiteSpace(servidor) ? "127.0.0.1" : servidor.Trim();
        _puerto = puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
        _config = config;

        TxtInfoPuerto.Text = $"Puerto: {_puerto} • Local-First";

        // A null config is never treated as initial setup. Because the branches below are tested
        // in this order, initial setup wins over the till layout.
        bool esConfiguracionInicial = config != null && !config.EstaConfigurado;
        bool esCajaAdicional = config?.EsCajaAdicional ?? !ConfiguracionConexionLocal.EsHostLocal(_servidor);

        if (esConfiguracionInicial)
        {
            BarraTitulo.Title = "GalneRen — Configuración Inicial del Sistema";
            TxtTitulo.Text = "Bienvenido a GalneRen";
            TxtSubtitulo.Text = "Configura esta computadora para comenzar a operar.";
            TxtExplicacion.Text = "Indica si esta computadora funcionará como el Servidor Principal de tu negocio o como una Caja Adicional conectada por la red local a otra computadora.";

            PanelInstruccionesLocal.Visibility = Visibility.Visible;
            ExpanderVerificacionesRed.Visibility = Visibility.Collapsed;
            PanelOpcionCliente.Visibility = Visibility.Visible;
            BtnContinuarOffline.Visibility = Visibility.Collapsed;
            PanelExplicacionCajero.Visibility = Visibility.Collapsed;

            BtnReintentarPrincipal.Visibility = Visibility.Visible;
            BtnIniciarServicio.Visibility = Visibility.Visible;
            BtnCambiarServidor.Visibility = Visibility.Collapsed;
            BtnReintentarDiscreto.Visibility = Visibility.Collapsed;
        }
        else if (esCajaAdicional)
        {
            BarraTitulo.Title = "GalneRen — Enlace con Servidor Principal";
            TxtTitulo.Text = "Computadora Central no accesible en la red";
            TxtSubtitulo.Text = "GalneRen no pudo comunicarse con la máquina principal del negocio.";
            TxtExplicacion.Text = $"Esta terminal está configurada para conectarse al Servidor Principal en {_servidor}, pero no se recibió respuesta de la red local (LAN).";

            PanelInstruccionesLocal.Visibility = Visibility.Collapsed;
            PanelOpcionCliente.Visibility = Visibility.Collapsed;
            BtnIniciarServicio.Visibility = Visibility.Collapsed;

            BtnCambiarServidor.Visibility = Visibility.Visible;
            BtnReintentarDiscreto.Visibility = Visibility.Visible;

            // Without a configured contingency path, the default is under the system drive root,
            // e.g. "C:\GalneRen\Datos\galneren_station.fdb".
            string rutaEstacion = string.IsNullOrWhiteSpace(config?.RutaBdContingenciaFirebird)
                ? Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "GalneRen\\Datos\\galneren_station.fdb")
                : config.RutaBdContingenciaFirebird!;
                
            // With a local database, the offline button replaces the main retry button and the
            // network checks start collapsed. Without one, retrying is the only way forward and
            // the checks start expanded.
            bool tieneBdLocal = File.Exists(rutaEstacion);

            if (tieneBdLocal)
            {
                TxtSubtitulo.Text = "No hay comunicación con la máquina principal, pero esta caja puede seguir cobrando.";
                TxtExplicacion.Text = $"No se recibió respuesta del Servidor Principal ({_servidor}). Puedes pulsar «Continuar sin Conexión» para registrar ventas normalmente. La información se guardará en esta máquina y se enviará en automático al servidor cuando se restablezca la conexión.";

                BtnContinuarOffline.Visibility = Visibility.Visible;
                PanelExplicacionCajero.Visibility = Visibility.Visible;
                BtnReintentarPrincipal.Visibility = Visibility.Collapsed;
                
                ExpanderVerificacionesRed.Visibility = Visibility.Visible;
                ExpanderVerificacionesRed.IsExpanded = false;
            }
            else
            {
                BtnContinuarOffline.Visibility = Visibility.Collapsed;
                PanelExplicacionCajero.Visibility = Visibility.Collapsed;
                BtnReintentarPrincipal.Visibility = Visibility.Visible;
                ExpanderVerificacionesRed.Visibility = Visibility.Visible;
                ExpanderVerificacionesRed.IsExpanded = true;
            }
        }
        else
        {
            BarraTitulo.Title = "GalneRen — Servicio de Datos del Servidor Principal";
            TxtTitulo.Text = "Servicio Local de GalneRen Requerido";
            TxtSubtitulo.Text = "GalneRen necesita iniciar sus componentes locales en esta máquina.";
            TxtExplicacion.Text = "Para operar en esta máquina como Servidor Principal, es necesario que los componentes locales de GalneRen estén activos. Al presionar «Reintentar Conexión» o «Iniciar Servicio Local», GalneRen intentará encenderlos automáticamente.";

            PanelInstruccionesLocal.Visibility = Visibility.Visible;
            ExpanderVerificacionesRed.Visibility = Visibility.Collapsed;
            PanelOpcionCliente.Visibility = Visibility.Visible;
            BtnContinuarOffline.Visibility = Visibility.Collapsed;
            PanelExplicacionCajero.Visibility = Visibility.Collapsed;

            BtnReintentarPrincipal.Visibility = Visibility.Visible;
            BtnIniciarServicio.Visibility = Visibility.Visible;
            BtnCambiarServidor.Visibility = Visibility.Collapsed;
            BtnReintentarDiscreto.Visibility = Visibility.Collapsed;
        }

        // The status line is set after every branch, so the error text passed in appears in all
        // three layouts.
        TxtEstadoConexion.Text = mensajeError;
    }

    private async void BtnIniciarServicio_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole attempt, so repeated clicks cannot start
        // overlapping service starts; the finally block re-enables it on every path.
        BtnIniciarServicio.IsLoading = true;
        BtnIniciarServicio.PuedePresionar = false;

        try
        {
            TxtEstadoConexion.Text = "Iniciando servicio de datos local...";
            // This runs on a worker thread because each start may wait up to 4 seconds; with two
            // service names, the UI could otherwise freeze for about 8 seconds.
            await Task.Run(() =>
            {
                var nombresServicios = new[] { "FirebirdServerGalneRen", "FirebirdServerDefaultInstance" };
                foreach (var nombreSvc in nombresServicios)
                {
                    try
                    {
                        // "runas" with UseShellExecute requests elevation. A failure for one name,
                        // such as a declined elevation prompt, which throws, is caught so the
                        // other name is still tried.
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "net.exe",
                            Arguments = $"start \"{nombreSvc}\"",
                            UseShellExecute = true,
                            Verb = "runas",
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        };
                        using var p = System.Diagnostics.Process.Start(psi);
                        // The wait is bounded at 4000 ms. A service still starting after that is
                        // not awaited, and the probe below decides the outcome.
                        p?.WaitForExit(4000);
                    }
                    catch { }
                }
            });

            // The probe uses the normalised server and port with a 2500 ms timeout.
            var test = await Task.Run(async () =>
                await GalneRen.Datos.ConexionBD.ValidadorServidorFirebird.ProbarConectividadAsync(_servidor, _puerto, 2500));

            if (test.IsExito)
            {
                // Success closes with true and both flags false, which is the same outcome as a
                // retry.
                DialogResult = true;
                Close();
            }
            else
            {
                TxtEstadoConexion.Text = "El servicio aún no responde. Pulsa «Reintentar Conexión» o verifica permisos de Administrador.";
            }
        }
        catch (Exception ex)
        {
            TxtEstadoConexion.Text = $"Aviso al iniciar el servicio: {ex.Message}";
        }
        finally
        {
            BtnIniciarServicio.IsLoading = false;
            BtnIniciarServicio.PuedePresionar = true;
        }
    }

    private void BtnCopiarDiagnostico_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var informe = new System.Text.StringBuilder();
            informe.AppendLine($"=== INFORME TÉCNICO DE CONECTIVIDAD GALNEREN ===");
            // The stamp is in UTC, and the role falls back to "servidor" when no configuration was
            // supplied.
            informe.AppendLine($"Fecha/Hora: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            informe.AppendLine($"Servidor Destino: {_servidor}");
            informe.AppendLine($"Puerto Configurado: {_puerto}");
            informe.AppendLine($"Rol Estación: {_config?.RolEstacion ?? "servidor"}");
            informe.AppendLine($"Estado Detectado: {TxtEstadoConexion.Text}");
            informe.AppendLine($"Sistema Operativo: {Environment.OSVersion}");
            informe.AppendLine($"Máquina: {Environment.MachineName}");
            informe.AppendLine($"===============================================");

            System.Windows.Clipboard.SetText(informe.ToString());
            TxtEstadoConexion.Text = "[OK] Informe técnico copiado al portapapeles. Pégalo en tu conversación con soporte.";
        }
        catch { }
    }

    private void BtnConectarComoCliente_Click(object sender, RoutedEventArgs e)
    {
        AbrirComoCliente = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// This gives the same result as connecting as a client, so the caller cannot tell the two
    /// buttons apart.
    /// </summary>
    private void BtnCambiarServidor_Click(object sender, RoutedEventArgs e)
    {
        AbrirComoCliente = true;
        DialogResult = true;
        Close();
    }

    private void BtnContinuarOffline_Click(object sender, RoutedEventArgs e)
    {
        ContinuarModoOffline = true;
        DialogResult = true;
        Close();
    }

    private void BtnReintentar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void BtnSalir_Click(object sender, RoutedEventArgs e)
    {
        // False marks the exit choice; every other button closes with true.
        DialogResult = false;
        Close();
    }
}
