/*
 * Performs cash register cuts for the active shift, either partial or final (Z).
 * ConfirmarCierreZAsync guards the final cut: it requires a shift summary, refuses while held
 * sales exist, and asks for authorization through a modal. Only then does it hand off to
 * ProcesarCorteGenericoAsync. That method builds the cut request from the shift summary and the
 * counted cash and observation fields, then sends it to the cash service. On success it prints in
 * the background and reloads state. EstaProcesando, the modal flags and the PIN fields are shared
 * view state that both methods update.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Vistas.Caja;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System.Linq;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos
{
    public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// Realiza el corte parcial o total de caja.
        /// </summary>
        private async Task ProcesarCorteGenericoAsync(string tipo, decimal? efectivoDeclaradoEspecifico = null, string? autorizadoPorUsuarioId = null)
        {
            // Without a summary there is no TurnoId for the request, and returning here leaves
            // EstaProcesando untouched.
            if (Resumen == null)
            {
                MostrarNotificacion("No hay turno activo para realizar el corte.", true);
                return;
            }

            // The finally block resets this flag even when the service call throws.
            EstaProcesando = true;
            TieneMensaje = false;

            try
            {
                // The ?? operator only replaces null, so an explicit 0 is sent as 0 rather than
                // EfectivoContado. Blank or whitespace observations are sent as null; anything
                // else is trimmed.
                var dto = new DtoRealizarCorte
                {
                    TurnoId = Resumen.TurnoId,
                    Tipo = tipo,
                    EfectivoDeclarado = efectivoDeclaradoEspecifico ?? EfectivoContado,
                    Observaciones = string.IsNullOrWhiteSpace(Observaciones) ? null : Observaciones.Trim(),
                    AutorizadoPorUsuarioId = autorizadoPorUsuarioId
                };

                var resultado = await _servicioCaja.RealizarCorteAsync(dto);

                // Both IsExito and non-null Datos are required; a success flag with null Datos
                // falls to the error branch.
                if (resultado.IsExito && resultado.Datos != null)
                {
                    // Imprimir ticket del corte
                    var corteImpresion = resultado.Datos;
                    // Printing runs on the thread pool without being awaited, and its exceptions
                    // are swallowed, so a print failure never changes the outcome of the cut.
                    _ = Task.Run(async () =>
                    {
                        try { await _servicioImpresion.ImprimirTicketCorteAsync(corteImpresion, null); }
                        catch { /* No bloquear UI por errores de impresión */ }
                    });

                    MostrarModalArqueo = false;
                    MostrarModalArqueoX = false;
                    
                    // The branch depends on a case-insensitive match against the description of
                    // TipoCorte.Final; any other tipo is handled as a partial cut.
                    if (string.Equals(tipo, TipoCorte.Final.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                    {
                        MostrarNotificacion("[OK] Turno cerrado y corte final realizado exitosamente. Comprobante impreso.", false);

                        // 1. Recargar el estado del turno
                        await CargarTurnoAsync();

                        // 2. Actualizar estado del turno en la Ventana Principal
                        if (Application.Current?.MainWindow is VentanaPrincipal ventanaPrincipal)
                        {
                            // Refreshes the main window's shift status only when the main window
                            // is a VentanaPrincipal; otherwise this step is skipped.
                            ventanaPrincipal.ActualizarEstadoTurnoAsync();
                        }
                    }
                    else
                    {
                        MostrarNotificacion("[OK] Corte parcial realizado e impreso. El turno continúa abierto.", false);
                        
                        // A partial cut keeps the shift open, so the history is reloaded first and
                        // then the shift.
                        await CargarHistorialAsync();
                        await CargarTurnoAsync(); // Recargar para mantener consistencia
                    }
                }
                else
                {
                    MostrarNotificacion("Error al realizar corte: " + resultado.Mensaje, true);
                }
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al procesar corte: " + ex.Message, true);
            }
            finally
            {
                EstaProcesando = false;
            }
        }

        /// <summary>
        /// The toolkit generates a ConfirmarCierreZCommand property from this method for the view
        /// to bind.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmarCierreZAsync()
        {
            if (Resumen == null)
            {
                MostrarNotificacion("No hay turno activo para realizar el corte.", true);
                return;
            }

            // --- Validación pre-Z: ventas en espera pendientes ---
            if (_repositorioVentaEnEspera is not null)
            {
                // The held-sales check runs only when the repository was provided; a count of one
                // or more blocks the close.
                var ventasEnEspera = await _repositorioVentaEnEspera.ObtenerTodasAsync();
                var listaEspera = ventasEnEspera.ToList();
                if (listaEspera.Count > 0)
                {
                    ModalConfirmacionGalneRen.MostrarAviso(
                        "Ventas en Espera Pendientes",
                        $"Imposible cerrar turno: Existen {listaEspera.Count} ventas en espera pendientes en el sistema.\n\n" +
                        "Debes recuperarlas o cancelarlas en el Punto de Venta antes de finalizar el turno definitivamente.",
                        true,
                        "Entendido");
                    return; // Bloquea el cierre Z si hay ventas en espera
                }
            }

            // --- Corte Z con autorización ---
            var cajaActual = _sesion.CajaId ?? string.Empty;

            // The cashier comes from the shift summary and the authorizer from the session user;
            // both are passed to the authorization modal.
            var cajeroActual = Resumen.UsuarioId;
            var autorizadorActual = _sesion.UsuarioId;
            var nombreCajero = Resumen.UsuarioNombre;
            var nameCaja = Resumen.CajaNombre;
            var efectivoDeclarado = EfectivoContado;

            // Ventana activa y visible como propietaria del modal
            var parentWindow = Application.Current?.Windows.OfType<Window>().LastOrDefault(w => w.IsActive && w.IsVisible);

            // A false return means the modal was cancelled. A null user also aborts, because its
            // UsuarioId is needed as AutorizadoPorUsuarioId.
            if (!ModalAutorizacionCorteZ.SolicitarAutorizacion(parentWindow, _servicioAuth, cajaActual, cajeroActual, autorizadorActual, nombreCajero, nameCaja, efectivoDeclarado, out var usuarioAutorizado, _servicioBiometria)
                || usuarioAutorizado == null)
            {
                // Cancelado o sin autorización
                return;
            }

            // --- Ejecutar corte Z ---
            MostrarModalArqueo = false;
            MostrarModalArqueoX = false;
            MostrarModalConfirmacionZ = false;
            // Clears the PIN input and its error so a later confirmation starts empty.
            PinConfirmacionZ = string.Empty;
            ErrorPinZ = string.Empty;
            
            // efectivoDeclarado was captured before the modal, so the amount sent is the one that
            // was shown for authorization.
            await ProcesarCorteGenericoAsync("final", efectivoDeclarado, usuarioAutorizado.UsuarioId);
        }
    }
}
