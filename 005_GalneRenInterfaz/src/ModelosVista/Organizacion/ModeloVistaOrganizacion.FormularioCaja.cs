/*
 * Saves the cash register from the modal form and its related settings, using the register id as
 * the link between them. When editing, it first refuses a branch, prefix or sequence change while
 * the register has an open shift, then updates the register. If the register belongs to this
 * terminal, it also refreshes the session and the locally stored terminal name. When creating, it
 * inserts the register and takes the id the repository returns. With that id it loads the
 * peripheral configuration, overwrites printer, scale and drawer settings from the form, saves it,
 * stores any license token as a preference, then closes the modal and reloads the filtered list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

/// <summary>
/// ViewModel para la pestaña 'Organización' de Configuración.
/// Maneja la administración de sucursales, cajas y sus configuraciones de hardware (impresora, báscula, cajón).
/// </summary>
public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Persiste la caja del formulario modal (alta o edición), su configuración de periféricos
    /// y su licencia, y recarga el listado de cajas de la sucursal filtrada.
    /// </summary>
    /// <param name="nombreNormalizado">Nombre de la caja ya normalizado.</param>
    /// <param name="prefijoNormalizado">Prefijo de foliación ya normalizado.</param>
    /// <returns>Tarea de guardado asíncrona.</returns>
    private async Task GuardarCajaFormularioAsync(string nombreNormalizado, string prefijoNormalizado)
    {
        // Both branches assign this id; if it ends up null or empty, the peripheral and license
        // saves below are skipped.
        string? cajaId;

        if (EsEdicionCaja)
        {
            var cajaActual = _todasCajas.FirstOrDefault(c => c.CajaId == FormCajaId);
            // If the register is not in the cached list or there is no cash service, the
            // open-shift checks are skipped and the update still proceeds.
            if (cajaActual != null && _servicioCaja != null)
            {
                var turno = await _servicioCaja.ObtenerTurnoActivoAsync(cajaActual.CajaId);
                // Only a successful lookup that returns an active shift blocks the edit; a failed
                // lookup or no shift lets it continue.
                if (turno.IsExito && turno.Datos != null)
                {
                    // Branch ids are compared ignoring case, so changing "s1" to "S1" is not
                    // treated as a transfer.
                    if (!string.Equals(cajaActual.SucursalId, FormCajaSucursalId, StringComparison.OrdinalIgnoreCase))
                    {
                        MostrarError($"La caja '{cajaActual.Nombre}' tiene un turno de cobro abierto actualmente en el sistema.\n\nNo es posible transferirla a otra sucursal mientras el turno permanezca abierto.\n\nPrimero debe realizarse el Corte de Caja (Corte Z) antes de reasignar la sucursal.");
                        return;
                    }

                    // The prefix is compared ignoring case, but the sequence must match exactly,
                    // so changing it from 120 to 121 is rejected while the shift is open.
                    if (!string.Equals(cajaActual.Prefijo, prefijoNormalizado, StringComparison.OrdinalIgnoreCase)
                        || cajaActual.Secuencial != FormCajaSecuencial)
                    {
                        MostrarError($"La caja '{cajaActual.Nombre}' tiene un turno de cobro abierto actualmente en el sistema.\n\nNo es posible modificar el prefijo ni el folio consecutivo mientras haya un turno en curso.\n\nRealice el Corte de Caja antes de modificar los parámetros de foliación de tickets.");
                        return;
                    }
                }
            }

            var caja = new Caja
            {
                CajaId = FormCajaId,
                SucursalId = FormCajaSucursalId,
                SucursalNombre = _todasSucursales.FirstOrDefault(s => string.Equals(s.SucursalId, FormCajaSucursalId, StringComparison.OrdinalIgnoreCase))?.Nombre,
                Nombre = nombreNormalizado,
                Prefijo = prefijoNormalizado,
                Secuencial = FormCajaSecuencial,
                Activo = true
            };

            await _repositorioNegocio.ActualizarCajaAsync(caja);
            cajaId = caja.CajaId;

            // Si la caja editada es la de esta terminal, refrescar la sesión y la configuración local
            if (string.Equals(caja.CajaId, _sesion.CajaId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(caja.CajaId, CajaTerminalId, StringComparison.OrdinalIgnoreCase))
            {
                // The session is updated before the notification at the end, so listeners read the
                // new register and branch names.
                _sesion.ActualizarCajaYSucursal(caja.CajaId, caja.Nombre, caja.SucursalId, caja.SucursalNombre);
                try
                {
                    // The terminal name is rewritten only when the local file points at this same
                    // register id. Any exception while loading or saving is ignored, so the remote
                    // update and the notification still happen.
                    var configuracionLocal = ConfiguracionConexionLocal.Cargar();
                    if (configuracionLocal.TerminalCajaId == caja.CajaId)
                    {
                        configuracionLocal.TerminalCajaNombre = caja.Nombre;
                        configuracionLocal.Guardar();
                    }
                }
                catch
                {
                }

                _notificador?.NotificarSesionUsuarioCambiada();
            }

            MostrarExito($"[OK] Caja '{caja.Nombre}' actualizada.");
        }
        else
        {
            var caja = new Caja
            {
                SucursalId = FormCajaSucursalId,
                Nombre = FormCajaNombre.Trim(),
                Prefijo = prefijoNormalizado,
                Secuencial = FormCajaSecuencial,
                Activo = true
            };

            // The repository supplies the new id, which the peripheral and license saves need.
            cajaId = await _repositorioNegocio.GuardarCajaAsync(caja);
            MostrarExito($"[OK] Caja '{caja.Nombre}' creada exitosamente.");
        }

        // Configuración de periféricos de la caja
        if (_servicioConfiguracionPerifericos != null
            && !string.IsNullOrEmpty(_sesion.NegocioId)
            && !string.IsNullOrEmpty(cajaId))
        {
            var resultado = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(_sesion.NegocioId, cajaId);
            // When nothing is stored yet, a fresh configuration object is filled in and saved.
            var configuracion = resultado.Datos ?? new ConfiguracionPerifericos();

            // A blank printer name or the default-option label means the system default, which is
            // stored as an empty NombreOIp.
            bool usarPredeterminada = string.IsNullOrWhiteSpace(FormCajaImpresoraNombre)
                || FormCajaImpresoraNombre == "Predeterminada del Sistema";

            configuracion.Impresora.TipoConexion = usarPredeterminada
                ? TipoConexionImpresora.WindowsSpooler
                : TipoConexionImpresora.WindowsSpooler;
            configuracion.Impresora.NombreOIp = usarPredeterminada ? string.Empty : FormCajaImpresoraNombre.Trim();
            // Only "58mm", in any case, selects 58 mm; any other value, including empty, gives 80
            // mm.
            configuracion.Impresora.AnchoPapel = string.Equals(FormCajaImpresoraAncho, "58mm", StringComparison.OrdinalIgnoreCase)
                ? AnchoPapelImpresora.Mm58
                : AnchoPapelImpresora.Mm80;

            // Text that does not parse into the enum leaves the stored value unchanged instead of
            // resetting it.
            if (Enum.TryParse<TipoBascula>(FormCajaBasculaTipo, out var tipoBascula))
            {
                configuracion.Bascula.Tipo = tipoBascula;
            }

            if (Enum.TryParse<MarcaBascula>(FormCajaBasculaMarca, out var marcaBascula))
            {
                configuracion.Bascula.Marca = marcaBascula;
            }

            // A null port falls back to COM1, but a whitespace-only port is stored as an empty
            // string after Trim.
            configuracion.Bascula.PuertoCom = FormCajaBasculaPuertoCom?.Trim() ?? "COM1";
            // A zero or negative baud rate is replaced with 9600.
            configuracion.Bascula.Baudios = FormCajaBasculaBaudios > 0 ? FormCajaBasculaBaudios : 9600;

            configuracion.Cajon.Habilitado = FormCajaCajonHabilitado;
            if (Enum.TryParse<ModoAperturaCajon>(FormCajaCajonModo, out var modoCajon))
            {
                configuracion.Cajon.Modo = modoCajon;
            }

            configuracion.Cajon.AbrirSoloEnEfectivo = FormCajaCajonSoloEfectivo;

            await _servicioConfiguracionPerifericos.GuardarConfiguracionAsync(_sesion.NegocioId, configuracion, cajaId);
        }

        // Licencia por caja
        if (!string.IsNullOrWhiteSpace(FormCajaLicenciaToken)
            && !string.IsNullOrEmpty(_sesion.NegocioId)
            && !string.IsNullOrEmpty(cajaId))
        {
            // The key is the prefix plus the register id, so id "C7" gives "licencia_caja_C7"; a
            // blank token leaves any existing preference untouched.
            await _repositorioPreferencias.GuardarPreferenciaAsync(
                _sesion.NegocioId,
                "licencia_caja_" + cajaId,
                FormCajaLicenciaToken.Trim());
        }

        // The modal closes only after every save; the early returns above keep it open with the
        // error shown.
        ModalCajaVisible = false;
        // The reload uses the current branch filter and passes null when no filter branch is
        // selected.
        await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
    }
}
