/*
 * Quick-add of a customer from the payment modal. It checks the typed name, builds a Cliente from
 * the NuevoCliente* fields and saves it through _servicioCliente. On success it reloads the
 * customer list and selects the new customer as a summary. GuardandoAltaRapidaCliente works as a
 * busy flag while the save is in flight, and TieneErrorAltaRapidaCliente with
 * ErrorAltaRapidaCliente carry every failure back to the form.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

// Losing copies of ModeloVistaModalCobro members, kept out of the build (see the LEFT-OUT list of the project):
// GuardarAltaRapidaClienteAsync of ModeloVistaModalCobro.cs saves a Cliente entity through an older
// IServicioCliente; the copy in ModeloVistaModalCobro.AltaRapidaCliente.cs (GuardarAltaRapidaCliente, DtoGuardarCliente) binds.
public partial class ModeloVistaModalCobro
{

        [RelayCommand]
        public async Task GuardarAltaRapidaClienteAsync()
        {
            // A second call while a save is still awaiting returns at once; the finally block
            // clears the flag, so it resets even when the save throws.
            if (GuardandoAltaRapidaCliente) return;

            // Only the name is checked here; a name made only of spaces counts as missing and
            // nothing is saved.
            if (string.IsNullOrWhiteSpace(NuevoClienteNombre))
            {
                TieneErrorAltaRapidaCliente = true;
                ErrorAltaRapidaCliente = "El nombre del cliente es obligatorio.";
                return;
            }

            // The flag and the cleared error are set before the await, so the form shows the busy
            // state and no stale message during the save.
            GuardandoAltaRapidaCliente = true;
            TieneErrorAltaRapidaCliente = false;
            ErrorAltaRapidaCliente = string.Empty;

            try
            {
                // EsCredito picks the customer type, a missing limit becomes 0 and missing days
                // become 30, and the RFC is upper-cased; without a current branch the fixed
                // default ids are used.
                var nuevo = new Cliente
                {
                    Nombre = NuevoClienteNombre.Trim(),
                    Telefono = NuevoClienteTelefono.Trim(),
                    RfcCif = NuevoClienteRfc.Trim().ToUpper(),
                    Email = NuevoClienteEmail.Trim(),
                    Direccion = NuevoClienteDireccion.Trim(),
                    TipoCliente = EsCredito ? TipoCliente.Credito : TipoCliente.Normal,
                    LimiteCredito = NuevoClienteLimiteCredito ?? 0m,
                    DiasCredito = NuevoClienteDiasCredito ?? 30,
                    SaldoPendiente = 0m,
                    AgenteProteccion = FuenteDatos.Manual,
                    Activo = true,
                    UnidadNegocioId = Sesion.SucursalActual?.UnidadNegocioId ?? "default-negocio",
                    SucursalId = Sesion.SucursalActual?.Id ?? "default-sucursal",
                    FechaAlta = DateTime.UtcNow,
                    FechaModificacion = DateTime.UtcNow
                };

                var res = await _servicioCliente.GuardarClienteAsync(nuevo);
                if (res.IsExito && res.Datos != null)
                {
                    var dtoResumen = new DtoClienteResumen
                    {
                        Id = res.Datos.Id,
                        Nombre = res.Datos.Nombre,
                        RfcCif = res.Datos.RfcCif,
                        TipoCliente = res.Datos.TipoCliente,
                        LimiteCredito = res.Datos.LimiteCredito,
                        SaldoPendiente = res.Datos.SaldoPendiente,
                        DiasCredito = res.Datos.DiasCredito,
                        TarifaId = res.Datos.TarifaId,
                        Activo = res.Datos.Activo
                    };

                    // The cache is dropped before the reload, and the selection is set afterwards
                    // from the saved record rather than picked out of the reloaded list.
                    _cacheClientes = null;
                    await CargarClientesAsync();

                    ClienteSeleccionado = dtoResumen;
                    MostrarAltaRapidaCliente = false;
                }
                else
                {
                    TieneErrorAltaRapidaCliente = true;
                    // A failed result shows the service's message, or a generic one when it has
                    // none.
                    ErrorAltaRapidaCliente = res.Mensaje ?? "No se pudo guardar el cliente.";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al guardar cliente en alta rápida de cobro.");
                TieneErrorAltaRapidaCliente = true;
                ErrorAltaRapidaCliente = ex.Message;
            }
            finally
            {
                GuardandoAltaRapidaCliente = false;
            }
        }
}
