using System.Text.Json;
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using wc;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Servicio de Compras: crea órdenes de compra y recepciona mercancía actualizando inventario
/// con precio de compra y precio de venta actual.
/// </summary>
public partial class ServicioCompras : IServicioCompras
{
    /// <summary>
    /// Resuelve NegocioId y SucursalId priorizando la sesión activa.
    /// Si la sesión no los trae, se toman del negocio y la sucursal principal del repositorio.
    /// </summary>
    private async Task<(string NegocioId, string SucursalId)> ResolverContextoOperativoAsync()
    {
        string negocioId = _appSesion.NegocioId;
        string sucursalId = _appSesion.SucursalId;

        // Una sesión cacheada o incompleta no debe dejar al módulo de Compras apagado.
        // Si existe negocio principal o una sucursal principal, se usa ese contexto.
        if (string.IsNullOrEmpty(negocioId) && _repositorioNegocio != null)
        {
            try
            {
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                if (negocio != null)
                    negocioId = negocio.NegocioId;
            }
            catch
            {
                // Si el repositorio falla, se conserva el valor de la sesión.
            }
        }

        // Filled independently of the business ID, so a session missing only the branch still gets
        // the main branch.
        if (string.IsNullOrEmpty(sucursalId) && _repositorioNegocio != null)
        {
            try
            {
                var sucursal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
                if (sucursal != null)
                    sucursalId = sucursal.SucursalId;
            }
            catch
            {
                // Mantener el flujo de validación normal si el repositorio no puede resolver la sucursal.
            }
        }

        // Never returns null; an ID that neither the session nor the repository supplies comes
        // back as an empty string.
        return (negocioId ?? string.Empty, sucursalId ?? string.Empty);
    }

    private async Task<ResultadoOperacion<string>> ResolverSucursalOperativaAsync(string? solicitada, string sucursalBase)
    {
        string sucursalSolicitada = solicitada?.Trim() ?? string.Empty;

        // An empty request, or one naming the base branch in any letter case, needs no permission
        // check and keeps the base branch.
        if (string.IsNullOrWhiteSpace(sucursalSolicitada) || string.Equals(sucursalSolicitada, sucursalBase, StringComparison.OrdinalIgnoreCase))
            return ResultadoOperacion<string>.Exito(sucursalBase, ym.aR());

        // El cambio de sede como destino operativo solo se permite con rol Admin
        // o con el permiso específico para ello.
        if (!_appSesion.TieneRol(RolUsuario.Admin) && !_appSesion.TienePermiso(ym.Pb()))
            return ResultadoOperacion<string>.Falla(ym.PC(), ym.iX());

        // Without a repository the requested branch cannot be checked for existence, so the
        // trimmed request is accepted as is.
        if (_repositorioNegocio == null)
            return ResultadoOperacion<string>.Exito(sucursalSolicitada, ym.aR());

        // Inactive branches are left out of the list, so a request for an existing but inactive
        // branch fails just like an unknown ID.
        var sucursales = await _repositorioNegocio.ListarSucursalesAsync(incluirInactivas: false);
        var seleccionada = sucursales.FirstOrDefault(s => string.Equals(s.SucursalId, sucursalSolicitada, StringComparison.OrdinalIgnoreCase));
        if (seleccionada == null)
            return ResultadoOperacion<string>.Falla(ym.Pc(), ym.aj());

        // Returns the ID as stored in the repository, not the requested text, so a request that
        // differs only in letter case resolves to the stored casing.
        return ResultadoOperacion<string>.Exito(seleccionada.SucursalId, ym.aR());
    }
}
