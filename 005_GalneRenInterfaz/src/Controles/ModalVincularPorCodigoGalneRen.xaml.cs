using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using GalneRen.Nucleo.Dominio.Constantes;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Modal para que una PC adicional obtenga la configuración VPN de la PC principal,
/// usando el código de vinculación generado en la principal.
///
/// Flujo:
///   1. El operador teclea aquí el código generado en la Computadora Principal.
///   2. GalneRen Desktop llama a /vpn/vincular-por-codigo.
///   3. Si es válido, retorna IpAsignada, IpMatriz, Subred y la configuración.
/// </summary>
public partial class ModalVincularPorCodigoGalneRen : FluentWindow
{
    /// <summary>
    /// One client shared by every instance so repeated dialogs reuse connections; the 15 second
    /// timeout surfaces as an exception and lands in the generic connection error.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _urlBase;

    /// <summary>IP VPN asignada a esta PC tras la vinculación. Null si el usuario canceló.</summary>
    public string? IpAsignada { get; private set; }
    /// <summary>IP de la matriz/principal en la red VPN.</summary>
    public string? IpMatriz { get; private set; }
    /// <summary>CIDR de la subred, por ejemplo "10.88.0.0/24".</summary>
    public string? Subred { get; private set; }
    public string? Proveedor { get; private set; }
    /// <summary>Texto de configuración VPN devuelto por el servidor.</summary>
    public string? ConfigTexto { get; private set; }
    public string? NegocioNombre { get; private set; }

    public ModalVincularPorCodigoGalneRen(string? urlSugerida = null)
    {
        InitializeComponent();

        // The trailing slash is trimmed so the endpoint built below never contains a double slash.
        _urlBase = ConfiguracionNubeGalneRen.ResolverUrlApi(urlSugerida).TrimEnd('/');

        // Pre-llena el nombre del equipo con el hostname para que el operador no tenga que escribirlo.
        TxtNombreEquipo.Texto = Environment.MachineName;

        // Only a visible main window is used as owner; otherwise the dialog centers on the screen
        // instead.
        if (Application.Current?.MainWindow is { IsVisible: true } mv)
        {
            Owner = mv;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        BarraTitulo.CloseClicked += (_, e) =>
        {
            // Marked handled so the title bar does not run its own close logic; Close() then fires
            // Closing, which sets the false result.
            e.Handled = true;
            Close();
        };

        // Garantiza DialogResult=false aunque el usuario cierre por la X del sistema
        // (Alt+F4 o clic). Sin esto, ShowDialog() retorna null y los llamadores fallan.
        Closing += (_, _) => { DialogResult ??= false; };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
    }

    // ------------------------------------------------------------------
    //  Eventos de UI
    // ------------------------------------------------------------------

    private async void BtnVincular_Click(object sender, RoutedEventArgs e)
    {
        // Spaces are removed and letters upper-cased, so "mxp 8492 k7" is sent as "MXP8492K7";
        // hyphens are kept.
        var codigo = (TxtCodigo.Texto ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "");
        var nombreEquipo = (TxtNombreEquipo.Texto ?? string.Empty).Trim();

        // Only the length is checked here, after normalizing; the server decides whether the code
        // is valid.
        if (codigo.Length < 6)
        {
            MostrarError("Ingresa el código completo generado en tu Computadora Principal (ejemplo: MXP-8492-K7).");
            return;
        }

        // Oculta error previo mientras procesa
        BordeError.Visibility = Visibility.Collapsed;

        // The button stays disabled during the request so a double click cannot send the same code
        // twice.
        BtnVincular.IsLoading       = true;
        BtnVincular.PuedePresionar  = false;

        try
        {
            var body = new
            {
                codigo      = codigo,
                nombre_equipo = string.IsNullOrWhiteSpace(nombreEquipo)
                    ? Environment.MachineName
                    : nombreEquipo
            };

            var endpoint = $"{_urlBase}/api/v1/vpn/vincular-por-codigo";
            using var resp = await _http.PostAsJsonAsync(endpoint, body);

            // A non-success response shows the server's "detail" text when the body is JSON with a
            // string "detail", and the generic expired-code message otherwise.
            if (!resp.IsSuccessStatusCode)
            {
                // Intenta leer el mensaje de error detallado del servidor
                var errBody = await resp.Content.ReadAsStringAsync();
                try
                {
                    using var doc = JsonDocument.Parse(errBody);
                    if (doc.RootElement.TryGetProperty("detail", out var detail) &&
                        detail.ValueKind == JsonValueKind.String)
                    {
                        MostrarError(detail.GetString() ?? "No se pudo validar el código.");
                        return;
                    }
                }
                catch { /* el cuerpo no es JSON, usa mensaje genérico */ }

                MostrarError("El código no es válido o ya expiró. Genera uno nuevo en la Computadora Principal.");
                return;
            }

            // Missing fields are left null, except the provider, which falls back to "wireguard".
            using var doc2 = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            var root2 = doc2.RootElement;

            IpAsignada   = root2.TryGetProperty("ip_asignada", out var a) ? a.GetString() : null;
            IpMatriz     = root2.TryGetProperty("ip_matriz", out var m)   ? m.GetString() : null;
            Subred       = root2.TryGetProperty("subred", out var s)      ? s.GetString() : null;
            Proveedor    = root2.TryGetProperty("proveedor", out var p)   ? p.GetString() : "wireguard";
            ConfigTexto  = root2.TryGetProperty("config_texto", out var c) ? c.GetString() : null;
            NegocioNombre= root2.TryGetProperty("negocio_nombre", out var n) ? n.GetString() : null;

            // Setting DialogResult before Close() keeps the Closing handler from replacing it with
            // false.
            DialogResult = true;
            Close();
        }
        catch
        {
            MostrarError("No se pudo conectar con GalneRen Cloud. Verifica tu conexión a internet e intenta de nuevo.");
        }
        finally
        {
            BtnVincular.IsLoading      = false;
            BtnVincular.PuedePresionar = true;
        }
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // ------------------------------------------------------------------
    //  Helpers
    // ------------------------------------------------------------------

    private void MostrarError(string mensaje)
    {
        TxtError.Text = mensaje;
        BordeError.Visibility = Visibility.Visible;
    }
}
