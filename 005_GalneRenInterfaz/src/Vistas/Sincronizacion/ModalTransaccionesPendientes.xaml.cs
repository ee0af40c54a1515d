/*
 * Shows the sales and payments this register has stored locally and not yet sent, and lets the
 * user send them on demand. On the Loaded event, CargarTransaccionesAsync queries the sync
 * service. It then switches between the loading panel, the empty panel and the grid, and fills two
 * summary texts. The send handler pushes the local sales, refreshes the catalog cache and reloads
 * through the same method, so the grid and summary show what is still pending afterwards. The
 * _sincronizando flag and the close button's PuedePresionar keep a send from being started twice
 * or closed mid-way.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Sincronizacion;

/// <summary>
/// Ventana modal informativa que muestra las ventas y abonos que esta caja ha
/// guardado localmente y que aún no se han enviado a la Caja Principal por la red. Permite
/// disparar de forma manual la sincronización con la Caja Principal.
/// </summary>
public partial class ModalTransaccionesPendientes : FluentWindow
{
    private readonly IServicioSincronizacionLan _servicioSincronizacion;
    private readonly IServicioEstadoConexion _servicioEstado;
    /// <summary>
    /// Set while a send is in progress; async void click handlers don't block further clicks, so
    /// this flag is what stops a second send.
    /// </summary>
    private bool _sincronizando = false;

    public ModalTransaccionesPendientes(IServicioSincronizacionLan servicioSincronizacion, IServicioEstadoConexion servicioEstado)
    {
        InitializeComponent();
        _servicioSincronizacion = servicioSincronizacion;
        _servicioEstado = servicioEstado;
        // Loading waits for Loaded instead of the constructor, so the window is already on screen
        // showing its loading panel while the query runs.
        Loaded += ModalTransaccionesPendientes_Loaded;
    }

    private async void ModalTransaccionesPendientes_Loaded(object sender, RoutedEventArgs e)
    {
        await CargarTransaccionesAsync();
    }

    private async Task CargarTransaccionesAsync()
    {
        // Both result views are hidden first; the finally block hides the loading panel whatever
        // the outcome, so exactly one state remains.
        PanelCargando.Visibility = Visibility.Visible;
        PanelVacio.Visibility = Visibility.Collapsed;
        GridTransacciones.Visibility = Visibility.Collapsed;

        try
        {
            var pendientes = await _servicioSincronizacion.ObtenerTransaccionesPendientesAsync();

            if (pendientes.Count == 0)
            {
                GridTransacciones.ItemsSource = null;
                GridTransacciones.Visibility = Visibility.Collapsed;
                PanelVacio.Visibility = Visibility.Visible;

                TxtResumenConteo.Text = "Todo al día";
                TxtResumenMonto.Text = "No hay operaciones pendientes por enviar a la Caja Principal.";
                BtnSincronizar.IsEnabled = false;
            }
            else
            {
                GridTransacciones.ItemsSource = pendientes;
                GridTransacciones.Visibility = Visibility.Visible;
                PanelVacio.Visibility = Visibility.Collapsed;

                // Entries without an amount are left out of the total but still counted: amounts
                // 150.50, null and 49.50 give a total of 200.00 with a count of 3.
                decimal totalGuardado = pendientes
                    .Where(t => t.Monto.HasValue)
                    .Sum(t => t.Monto!.Value);

                var conteo = pendientes.Count;
                // Singular text for exactly one entry; 0 never reaches here because the empty
                // branch handles it.
                TxtResumenConteo.Text = conteo == 1
                    ? "1 movimiento guardado en esta caja"
                    : $"{conteo} movimientos guardados en esta caja";

                // N2 keeps two decimals with the current culture's separators, e.g. 1234.5 shows
                // as 1,234.50 under a culture that groups with commas.
                TxtResumenMonto.Text = $"Total acumulado en espera: ${totalGuardado:N2} MXN";

                // Sending is enabled only while the state is EnLinea, so nothing can be sent
                // while the main register is unreachable.
                bool servidorConectado = _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea;
                BtnSincronizar.IsEnabled = servidorConectado;
                if (!servidorConectado)
                {
                    BtnSincronizar.ToolTip = "La Caja Principal no está conectada en este momento. Al reconectar la red podrás enviar los movimientos.";
                }
                else
                {
                    BtnSincronizar.ToolTip = "Enviar de inmediato estos movimientos a la Caja Principal.";
                }
            }
        }
        catch (Exception ex)
        {
            // On a load failure neither result view shows, and the summary texts state that the
            // pending list could not be read.
            Log.Error(ex, "Error al consultar las operaciones pendientes: {Mensaje}", ex.Message);
            PanelVacio.Visibility = Visibility.Collapsed;
            GridTransacciones.ItemsSource = null;
            GridTransacciones.Visibility = Visibility.Collapsed;
            TxtResumenConteo.Text = "No se pudieron consultar los movimientos pendientes";
            TxtResumenMonto.Text = "Cierra esta ventana e inténtalo de nuevo.";
            // Even without a list, the send button still follows the connection state, so a send
            // can be attempted.
            BtnSincronizar.IsEnabled = _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea;
        }
        finally
        {
            PanelCargando.Visibility = Visibility.Collapsed;
        }
    }

    private async void BtnSincronizar_Click(object sender, RoutedEventArgs e)
    {
        if (_sincronizando) return;

        _sincronizando = true;
        BtnSincronizar.IsEnabled = false;
        // Closing is disabled for the whole send and only restored in the finally block.
        BtnCerrar.PuedePresionar = false;

        RingSincronizar.Visibility = Visibility.Visible;
        IconoSincronizar.Visibility = Visibility.Collapsed;
        TxtBtnSincronizar.Text = "Enviando a Caja Principal...";

        try
        {
            // Disparar el servicio de sincronización LAN actual
            await _servicioSincronizacion.SincronizarVentasLocalesAServidorAsync();
            
            // También intentamos refrescar la caché local de catálogo
            await _servicioSincronizacion.ActualizarCacheCatalogoLocalAsync();

            // Recargar el listado para reflejar los cambios
            await CargarTransaccionesAsync();
        }
        catch (Exception ex)
        {
            // Errors here come from the send or the catalog refresh, since the reload catches its
            // own. The reload is then skipped, so the grid keeps its previous contents.
            Log.Error(ex, "Error al enviar operaciones locales a la Caja Principal: {Mensaje}", ex.Message);
            TxtResumenMonto.Text = "No se pudo completar el envío de todas las operaciones. Comprueba la conexión con la Caja Principal e inténtalo de nuevo.";
            // Re-enabled regardless of connection state so the user can retry straight away.
            BtnSincronizar.IsEnabled = true;
        }
        finally
        {
            RingSincronizar.Visibility = Visibility.Collapsed;
            IconoSincronizar.Visibility = Visibility.Visible;
            TxtBtnSincronizar.Text = "Enviar a Caja Principal";
            // On success, the finally block leaves the button's enabled state alone, so the value
            // set by the reload stays.
            _sincronizando = false;
            BtnCerrar.PuedePresionar = true;
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
