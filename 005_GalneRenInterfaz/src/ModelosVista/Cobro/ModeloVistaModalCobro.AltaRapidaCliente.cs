/*
 * Quick-adds a customer from inside the payment modal. It validates the form fields, maps them to
 * a save DTO, calls the customer service, reloads the customer list and selects the newly created
 * entry. GuardandoAltaRapidaCliente blocks re-entry while a save runs. Each failure path sets the
 * error flag and its message together, and the quick-add panel closes only on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Dominio.Enums;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    /// <summary>
    /// ModeloVistaModalCobro — Motor del modal de cobro.
    /// Incluye el alta rápida de cliente.
    /// </summary>
    public partial class ModeloVistaModalCobro : ModeloVistaBase
    {
        [RelayCommand]
        async Task GuardarAltaRapidaCliente()
        {
            // Ignores a second call while a save is still in progress, such as a double click.
            if (GuardandoAltaRapidaCliente) return;

            if (string.IsNullOrWhiteSpace(NuevoClienteNombre))
            {
                TieneErrorAltaRapidaCliente = true;
                ErrorAltaRapidaCliente = "El nombre del cliente es obligatorio.";
                return;
            }
            // With a nullable value, null < 0 is false, so an empty limit passes here and is saved
            // as 0.
            if (NuevoClienteLimiteCredito < 0)
            {
                TieneErrorAltaRapidaCliente = true;
                ErrorAltaRapidaCliente = "El límite de crédito no puede ser negativo.";
                return;
            }
            // An empty value likewise passes and becomes 30 in the DTO, while 0 or a negative
            // number is rejected.
            if (NuevoClienteDiasCredito <= 0)
            {
                TieneErrorAltaRapidaCliente = true;
                ErrorAltaRapidaCliente = "Los días de crédito deben ser mayores a cero.";
                return;
            }

            try
            {
                // Clears any earlier error before the attempt.
                GuardandoAltaRapidaCliente = true;
                TieneErrorAltaRapidaCliente = false;
                ErrorAltaRapidaCliente = string.Empty;

                // Mapear ViewModel → DTO
                var dto = new Nucleo.Dominio.DTOs.DtoGuardarCliente
                {
                    Nombre = NuevoClienteNombre.Trim(),
                    Telefono = string.IsNullOrWhiteSpace(NuevoClienteTelefono) ? null : NuevoClienteTelefono.Trim(),
                    Rfc = string.IsNullOrWhiteSpace(NuevoClienteRfc) ? null : NuevoClienteRfc.Trim().ToUpperInvariant(),
                    Email = string.IsNullOrWhiteSpace(NuevoClienteEmail) ? null : NuevoClienteEmail.Trim(),
                    Direccion = string.IsNullOrWhiteSpace(NuevoClienteDireccion) ? null : NuevoClienteDireccion.Trim(),
                    LimiteCredito = NuevoClienteLimiteCredito ?? 0m,
                    DiasCredito = NuevoClienteDiasCredito ?? 30
                };

                var resultado = await _servicioCliente.GuardarClienteAsync(dto);

                // A success without a returned id counts as a failure, because the id is needed to
                // select the new customer.
                if (!resultado.IsExito || string.IsNullOrEmpty(resultado.Datos))
                {
                    TieneErrorAltaRapidaCliente = true;
                    ErrorAltaRapidaCliente = resultado.Mensaje ?? "No fue posible registrar al cliente.";
                    return;
                }

                string clienteIdNuevo = resultado.Datos;

                // Invalidar caché y recargar
                _cacheClientes = null;
                // _cacheClientes is cleared just before this reload, and the new customer is then
                // found by the returned id.
                await CargarClientesAsync();

                // Auto-seleccionar el cliente recién creado
                var clienteNuevo = ClientesDisponibles.FirstOrDefault(c => c.ClienteId == clienteIdNuevo);
                // If the id is not in the reloaded list, the current selection stays and the panel
                // still closes.
                if (clienteNuevo != null)
                    ClienteSeleccionado = clienteNuevo;

                MostrarAltaRapidaCliente = false;
            }
            catch (Exception exc)
            {
                TieneErrorAltaRapidaCliente = true;
                ErrorAltaRapidaCliente = $"Error al registrar cliente: {exc.Message}";
            }
            finally
            {
                // Runs after both an exception and an early return, so the busy flag is never left
                // set.
                GuardandoAltaRapidaCliente = false;
            }
        }
    }
}
