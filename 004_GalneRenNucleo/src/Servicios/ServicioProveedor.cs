using GalneRen.Nucleo.Constantes;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Implementación del servicio de proveedores.
    /// Aplica validaciones de negocio (campo obligatorio, RFC/RazonSocial
    /// duplicados por negocio) y delega la persistencia en
    /// <see cref="IRepositorioProveedor"/>. El NegocioId se obtiene de
    /// IAppSesion o de IRepositorioNegocio (negocio actual)
    /// si no se pudo resolver desde la sesión.
    /// </summary>
    public class ServicioProveedor : IServicioProveedor
    {
        private readonly IRepositorioProveedor _repositorioProveedor;
        private readonly IAppSesion _appSesion;
        private readonly IRepositorioNegocio? _repositorioNegocio;

        /// <summary>
        /// repositorioNegocio is optional; without it, an empty session NegocioId makes listing,
        /// searching and saving always fail with CodigoAuth.
        /// </summary>
        public ServicioProveedor(
            IRepositorioProveedor repositorioProveedor,
            IAppSesion appSesion,
            IRepositorioNegocio? repositorioNegocio = null)
        {
            _repositorioProveedor = repositorioProveedor;
            _appSesion = appSesion;
            _repositorioNegocio = repositorioNegocio;
        }

        /// <summary>
        /// Lista los proveedores del negocio actual.
        /// </summary>
        public async Task<ResultadoOperacion<IEnumerable<Proveedor>>> ListarProveedoresAsync()
        {
            var negocioId = await ObtenerNegocioIdAsync();
            if (string.IsNullOrEmpty(negocioId))
            {
                return ResultadoOperacion<IEnumerable<Proveedor>>.Falla(
                    Mensajes.NegocioNoIdentificado, Mensajes.CodigoAuth);
            }

            var proveedores = await _repositorioProveedor.ListarProveedoresAsync(negocioId);
            return ResultadoOperacion<IEnumerable<Proveedor>>.Exito(proveedores, Mensajes.ExitoGeneral);
        }

        /// <summary>
        /// Guarda o actualiza un proveedor. Valida campos obligatorios,
        /// razón social y RFC duplicados por negocio antes de persistir.
        /// Devuelve el ID del proveedor persistido en <see cref="ResultadoOperacion{T}.Datos"/>.
        /// </summary>
        public async Task<ResultadoOperacion<string>> GuardarProveedorAsync(DtoGuardarProveedor dto)
        {
            var negocioId = await ObtenerNegocioIdAsync();
            if (string.IsNullOrEmpty(negocioId))
            {
                return ResultadoOperacion<string>.Falla(
                    Mensajes.NegocioNoIdentificado, Mensajes.CodigoAuth);
            }

            // A name made only of whitespace is rejected here, before any repository call.
            if (string.IsNullOrWhiteSpace(dto.RazonSocial))
            {
                return ResultadoOperacion<string>.Falla(
                    Mensajes.ProveedorRazonSocialObligatorio, Mensajes.CodigoValidacion);
            }

            var razonSocial = dto.RazonSocial.Trim();

            // Validación de RazonSocial duplicada por negocio.
            var razonSocialDuplicada = await _repositorioProveedor.ExisteRazonSocialAsync(
                razonSocial, negocioId, dto.ProveedorId);
            // The name check runs before the RFC check, so when both collide only the name error
            // is reported. The trimmed value is checked, so "  Acme " collides with "Acme".
            if (razonSocialDuplicada)
            {
                return ResultadoOperacion<string>.Falla(
                    $"{Mensajes.ProveedorRazonSocialDuplicada}{razonSocial}{Mensajes.SufijoCodigoSingle}",
                    Mensajes.CodigoDuplicado);
            }

            // Normaliza el RFC a mayúsculas antes de validar y persistir;
            // null si no viene o está vacío.
            var rfc = string.IsNullOrWhiteSpace(dto.Rfc) ? null : dto.Rfc.Trim().ToUpperInvariant();

            // Cuando viene un RFC, valida que no duplique uno de otro
            // proveedor del mismo negocio (excluyendo el propio).
            if (!string.IsNullOrWhiteSpace(rfc))
            {
                // Passing dto.ProveedorId excludes the supplier being edited, so saving it with
                // its own unchanged RFC is not treated as a duplicate.
                var rfcDuplicado = await _repositorioProveedor.ExisteRfcAsync(
                    rfc, negocioId, dto.ProveedorId);
                if (rfcDuplicado)
                {
                    return ResultadoOperacion<string>.Falla(
                        $"{Mensajes.ProveedorRfcDuplicado}{rfc}{Mensajes.SufijoCodigoSingle}",
                        Mensajes.CodigoDuplicado);
                }
            }

            var proveedor = new Proveedor
            {
                ProveedorId = dto.ProveedorId ?? string.Empty,
                NegocioId = negocioId,
                Rfc = rfc,
                RazonSocial = razonSocial,
                NombreContacto = dto.NombreContacto?.Trim(),
                Telefono = dto.Telefono?.Trim(),
                Email = dto.Email?.Trim(),
                Direccion = dto.Direccion?.Trim(),
                DiasCredito = Math.Max(0, dto.DiasCredito),
                Activo = dto.Activo
            };

            // A null or empty ProveedorId marks a new supplier; any other value goes to update,
            // even if no such record exists, and the repository's false result then becomes a
            // CodigoBd failure.
            var esNuevo = string.IsNullOrEmpty(dto.ProveedorId);
            if (esNuevo)
            {
                var nuevoId = await _repositorioProveedor.GuardarProveedorAsync(proveedor);
                return ResultadoOperacion<string>.Exito(nuevoId, Mensajes.ProveedorGuardadoNuevo);
            }
            else
            {
                var ok = await _repositorioProveedor.ActualizarProveedorAsync(proveedor);
                return ok
                    ? ResultadoOperacion<string>.Exito(proveedor.ProveedorId, Mensajes.ProveedorActualizado)
                    : ResultadoOperacion<string>.Falla(Mensajes.ProveedorNoActualizado, Mensajes.CodigoBd);
            }
        }

        /// <summary>
        /// Elimina definitivamente un proveedor. Antes de eliminar
        /// verifica que el proveedor no tenga productos ni compras
        /// asociadas; si los tiene, devuelve un mensaje descriptivo.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> EliminarProveedorAsync(string proveedorId)
        {
            // Deletion resolves the business and only proceeds when the supplier belongs to it.
            if (string.IsNullOrWhiteSpace(proveedorId))
            {
                return ResultadoOperacion<bool>.Falla(Mensajes.ProveedorNoEliminado, Mensajes.CodigoValidacion);
            }

            var negocioId = await ObtenerNegocioIdAsync();
            if (string.IsNullOrEmpty(negocioId))
            {
                return ResultadoOperacion<bool>.Falla(
                    Mensajes.NegocioNoIdentificado, Mensajes.CodigoAuth);
            }

            var proveedoresNegocio = await _repositorioProveedor.ListarProveedoresAsync(negocioId);
            if (proveedoresNegocio == null || !proveedoresNegocio.Any(p => p.ProveedorId == proveedorId))
            {
                return ResultadoOperacion<bool>.Falla(Mensajes.ProveedorNoEliminado, Mensajes.CodigoValidacion);
            }

            // Verificar productos asociados antes de eliminar.
            var productosAsociados = await _repositorioProveedor.ContarProductosPorProveedorAsync(proveedorId);
            // Products are counted before purchases, so when both exist only the product count
            // appears in the message.
            if (productosAsociados > 0)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"{Mensajes.ProveedorConProductosAsociados}{productosAsociados}{Mensajes.ProveedorConProductosAsociadosSufijo}",
                    Mensajes.CodigoValidacion);
            }

            // Verificar compras asociadas antes de eliminar.
            var comprasAsociadas = await _repositorioProveedor.ContarComprasPorProveedorAsync(proveedorId);
            if (comprasAsociadas > 0)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"{Mensajes.ProveedorConComprasAsociadas}{comprasAsociadas}{Mensajes.ProveedorConComprasAsociadasSufijo}",
                    Mensajes.CodigoValidacion);
            }

            // This is reached only when both counts are zero.
            var ok = await _repositorioProveedor.EliminarProveedorAsync(proveedorId);

            return ok
                ? ResultadoOperacion<bool>.Exito(true, Mensajes.ProveedorEliminado)
                : ResultadoOperacion<bool>.Falla(Mensajes.ProveedorNoEliminado, Mensajes.CodigoBd);
        }

        /// <summary>
        /// Busca proveedores del negocio actual que coincidan con el
        /// término dado.
        /// </summary>
        public async Task<ResultadoOperacion<IEnumerable<Proveedor>>> BuscarProveedoresAsync(string? termino)
        {
            var negocioId = await ObtenerNegocioIdAsync();
            if (string.IsNullOrEmpty(negocioId))
            {
                return ResultadoOperacion<IEnumerable<Proveedor>>.Falla(
                    Mensajes.NegocioNoIdentificado, Mensajes.CodigoAuth);
            }

            // A null term is sent as an empty string, so the repository always receives a
            // non-null, trimmed value.
            var proveedores = await _repositorioProveedor.BuscarProveedoresAsync(
                termino?.Trim() ?? string.Empty, negocioId);
            return ResultadoOperacion<IEnumerable<Proveedor>>.Exito(proveedores, Mensajes.ExitoGeneral);
        }

        /// <summary>
        /// Devuelve el NegocioId activo de la sesión; si viene vacío,
        /// lo busca en IRepositorioNegocio.
        /// </summary>
        private async Task<string> ObtenerNegocioIdAsync()
        {
            string? negocioId = _appSesion.NegocioId;
            // The session value wins whenever it is non-empty; the repository is consulted only as
            // a fallback and only if one was injected.
            if (string.IsNullOrEmpty(negocioId) && _repositorioNegocio != null)
            {
                // Any exception from the repository is swallowed and ends as an empty ID, which
                // every caller reports as NegocioNoIdentificado with CodigoAuth rather than as a
                // database error.
                try
                {
                    // Passing null asks the repository for the current business instead of a
                    // specific one.
                    var negocio = await _repositorioNegocio.ObtenerNegocioAsync(null);
                    if (negocio != null)
                    {
                        negocioId = negocio.NegocioId;
                    }
                }
                catch
                {
                    // Sin negocio resoluble: se devuelve vacío.
                }
            }

            // Never returns null, so callers only need the IsNullOrEmpty check.
            return negocioId ?? string.Empty;
        }
    }
}
