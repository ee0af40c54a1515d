/*
 * Manages cash registers (cajas) for the organization screen: reactivating a register within the
 * license limit, reloading the register list for the selected branch, copying a register's
 * hardware ID or caja ID to the clipboard, and loading a license file's text into the form. It
 * also exposes the permission flags for each admin area. The reactivate and reload commands share
 * the same reload-then-metrics sequence, so the list and license counters are refreshed together.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Interfaz.ModelosVista.Organizacion
{
    /// <summary>
    /// ViewModel central (MVVM) del módulo de Configuración y Organización.
    /// Gestiona la administración de Sucursales, Cajas, Usuarios, Roles y Estado de Licencia del cliente desde la interfaz.
    /// </summary>
    public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
    {
        // =========================================================================
        // COMANDOS CRUD: GESTIÓN DE CAJAS POS
        // =========================================================================
        [RelayCommand]
        public async Task ReactivarCajaAsync(Caja caja)
        {
            // A null argument from the binding is ignored without any message.
            if (caja == null) return;

            // The admin role is checked before the license limit, so a non-admin sees the
            // permission notice and never the limit notice.
            if (!_sesion.TieneRol(RolUsuario.Admin))
            {
                ModalConfirmacionGalneRen.MostrarAviso("Acción No Permitida", "Solo un Administrador tiene autorización para reactivar terminales de cobro.");
                return;
            }

            // Only registers that are active and have no deletion timestamp count against the
            // license. The register being reactivated is normally inactive, so it is not in this
            // count.
            var cajasActivas = _todasCajas.Count(c => c.Activo && !c.EliminadoEn.HasValue);
            if (!_servicioLicencia.PuedeAgregarCaja(cajasActivas))
            {
                // A plan with a maximum of one or fewer gets the single-register wording; larger
                // plans get a message with the current count, for example "3 de 5".
                var mensajeLimite = _servicioLicencia.MaxCajas <= 1
                    ? $"No es posible reactivar la caja '{caja.Nombre}'. Tu negocio cuenta con una licencia Monocaja (límite de 1 caja activa). Actualiza tu plan a Multicaja para operar múltiples terminales."
                    : $"No es posible reactivar la caja '{caja.Nombre}'. Ha alcanzado el límite de cajas de cobro de su plan ({cajasActivas} de {_servicioLicencia.MaxCajas}). Adquiera una ampliación de licencia o desactive otra caja antes de continuar.";

                ModalConfirmacionGalneRen.MostrarAviso("Límite de Cajas Alcanzado", mensajeLimite);
                return;
            }

            // Confirmation is asked only after both checks pass, so the user never confirms
            // something that will be refused. The projected total is shown as cajasActivas + 1,
            // for example 2 active of 3 allowed shows "3 de las 3".
            bool confirmar = Confirmar(
                titulo: "Reactivar Caja",
                mensaje: $"¿Desea reactivar la caja '{caja.Nombre}'?\n\nAl reactivarla:\n• Volverá a estar disponible para operar y vincularse a computadoras.\n• Pasará a ocupar {cajasActivas + 1} de las {_servicioLicencia.MaxCajas} cajas permitidas en su plan.",
                esDestructivo: false,
                textoConfirmar: "Reactivar Caja",
                textoCancelar: "Cancelar");

            if (!confirmar) return;

            // The repository call and refresh run inside EjecutarSeguroAsync, with the given text
            // as its error message.
            await EjecutarSeguroAsync(async () =>
            {
                var resultado = await _repositorioNegocio.ReactivarCajaAsync(caja.CajaId);
                if (resultado.EsExitoso)
                {
                    MostrarExito($"[OK] Caja '{caja.Nombre}' reactivada exitosamente.");
                    // Reload with the branch filter currently selected, or null when none is
                    // chosen. License metrics are recalculated only after the reload has finished.
                    await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
                    ActualizarMetricasLicencia();
                }
                else
                {
                    MostrarError(resultado.Mensaje);
                }
            }, "Ocurrió un error al procesar la solicitud", null);
        }

        [RelayCommand]
        public async Task RecargarCajasAsync()
        {
            // The flag stops overlapping reloads when the command is triggered again while a load
            // is still running.
            if (EstaCargandoCajas) return;
            EstaCargandoCajas = true;
            try
            {
                await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
                ActualizarMetricasLicencia();
                MostrarExito("[OK] Lista de cajas y terminales actualizada.");
            }
            catch (Exception ex)
            {
                MostrarError("Error al actualizar cajas: " + ex.Message);
            }
            finally
            {
                // The flag is reset in finally, so a failed load does not block later reloads.
                EstaCargandoCajas = false;
            }
        }

        [RelayCommand]
        public void CopiarHardwareIdCaja()
        {
            // A blank hardware ID produces an error, unlike CopiarCajaId, which returns silently.
            if (string.IsNullOrWhiteSpace(FormCajaHwid))
            {
                MostrarError("Esta caja no tiene un Hardware ID vinculado.");
                return;
            }

            try
            {
                // WPF clipboard access can throw when another process holds the clipboard, which
                // is why the call sits in a try block.
                System.Windows.Clipboard.SetText(FormCajaHwid.Trim());
                MostrarExito($"[OK] Hardware ID copiado: {FormCajaHwid.Trim()}");
            }
            catch (Exception ex)
            {
                MostrarError("No se pudo copiar al portapapeles: " + ex.Message);
            }
        }

        [RelayCommand]
        public void CopiarCajaId()
        {
            // Nothing to copy when the form has no ID, so the command does nothing.
            if (string.IsNullOrWhiteSpace(FormCajaId)) return;

            try
            {
                System.Windows.Clipboard.SetText(FormCajaId.Trim());
                MostrarExito($"[OK] ID de Caja copiado: {FormCajaId.Trim()}");
            }
            catch (Exception ex)
            {
                MostrarError("No se pudo copiar al portapapeles: " + ex.Message);
            }
        }

        [RelayCommand]
        public void CargarArchivoLicenciaCaja()
        {
            try
            {
                var selectorArchivos = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Seleccionar Archivo de Licencia para Terminal (*.lic)",
                    Filter = "Archivos de Licencia (*.lic)|*.lic|Todos los archivos (*.*)|*.*",
                    DefaultExt = ".lic"
                };

                // ShowDialog returns a nullable bool, so comparing with true treats both cancel
                // and null as "no file chosen".
                if (selectorArchivos.ShowDialog() == true)
                {
                    // The whole file is read and trimmed. The token field is overwritten only when
                    // the content is not blank, so an empty file leaves any previous token in
                    // place.
                    var contenidoToken = System.IO.File.ReadAllText(selectorArchivos.FileName).Trim();
                    if (!string.IsNullOrWhiteSpace(contenidoToken))
                    {
                        FormCajaLicenciaToken = contenidoToken;
                        MostrarExito($"[OK] Licencia '{System.IO.Path.GetFileName(selectorArchivos.FileName)}' cargada correctamente.");
                    }
                    else
                    {
                        MostrarError("El archivo de licencia seleccionado está vacío.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Read and access errors from the file are reported here rather than propagated.
                MostrarError("Error al leer el archivo de licencia: " + ex.Message);
            }
        }

        // =========================================================================
        // SEGURIDAD Y CONTROL DE ACCESOS (RBAC)
        // =========================================================================
        public bool PuedeAdministrarSucursalesCajas => _sesion.EstaAutenticado && _sesion.TienePermiso("org.sucursales_cajas");
        /// <summary>
        /// Each flag requires an authenticated session plus its own permission key. An
        /// unauthenticated session yields false without the permission being checked.
        /// </summary>
        public bool PuedeAdministrarUsuarios => _sesion.EstaAutenticado && _sesion.TienePermiso("org.usuarios");
        public bool PuedeAdministrarRoles => _sesion.EstaAutenticado && _sesion.TienePermiso("org.roles");
        public bool PuedeAdministrarLicencia => _sesion.EstaAutenticado && _sesion.TienePermiso("org.licencia");
    }
}
