/*
 * Handles catalog read requests for the current device session: each method gets the organization
 * and location from ObtenerNegocioSucursalActivosAsync, checks its input, calls the catalog or
 * preferences repository and wraps the outcome. Product lookups let a caller-supplied location
 * replace the session location. Frequent-product lists need both session values. Image lookups
 * reduce the path to a bare file name. The preference methods return null or an empty dictionary
 * instead of a failure result. Each method reads the session on its own, so callers need no call
 * order.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Recursos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Servicio de catalogo completo: productos, imagenes y preferencias.
    /// Obtiene el codigo de organizacion automaticamente de la sesion del dispositivo.
    /// Consolidado con soporte completo de preferencias de catalogo.
    /// </summary>
    public partial class ServicioCatalogo : IServicioCatalogo
    {
        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoProductoCatalogo>> ObtenerPorCodigoBarrasAsync(string codigoBarras, string? codigoUbicacion = null)
        {
            // A null, empty or whitespace barcode fails with the invalid-parameter code before the
            // session is read.
            if (string.IsNullOrWhiteSpace(codigoBarras))
                return ResultadoOperacion<DtoProductoCatalogo>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.CatalogoCodigoBarrasRequerido, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CodigoParametroInvalido);

            // Only the organization is checked here; an empty session location still goes through
            // and may be replaced by the caller's value below.
            var (codigoOrganizacion, codigoUbicacionSesion) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(codigoOrganizacion))
                return ResultadoOperacion<DtoProductoCatalogo>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.ErrorCatalogoDispositivoNoAutenticado, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CodigoContextoTenantInvalido);

            // A non-blank argument wins. With session location "S1", passing "S2" gives "S2",
            // while null or "  " gives "S1".
            string codigoUbicacionFinal = !string.IsNullOrWhiteSpace(codigoUbicacion) ? codigoUbicacion : codigoUbicacionSesion;

            // The barcode is trimmed for the query, but the not-found message below is built from
            // the untrimmed value the caller passed.
            var producto = await _repositorioCatalogo.ObtenerProductoPorCodigoBarrasAsync(codigoBarras.Trim(), codigoOrganizacion, codigoUbicacionFinal);
            if (producto == null)
            {
                // A null product becomes a failure carrying its own not-found code, so callers can
                // tell it apart from input or session errors.
                return ResultadoOperacion<DtoProductoCatalogo>.Falla(
                    RecursosNucleo.CatalogoProductoNoEncontrado(codigoBarras),
                    global::GalneRen.Nucleo.Recursos.RecursosNucleo.CatalogoProductoNoEncontradoCodigo);
            }

            return ResultadoOperacion<DtoProductoCatalogo>.Exito(producto, global::GalneRen.Nucleo.Recursos.RecursosNucleo.ProductoObtenido);
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoProductoCatalogo>> ObtenerProductoPorIdAsync(string idProducto, string? codigoUbicacion = null)
        {
            if (string.IsNullOrWhiteSpace(idProducto))
                return ResultadoOperacion<DtoProductoCatalogo>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.CatalogoIdProductoRequerido, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CodigoParametroInvalido);

            // The organization is discarded and not checked. This lookup passes only the id and
            // the resolved location to the repository.
            var (_, codigoUbicacionSesion) = await ObtenerNegocioSucursalActivosAsync();
            string codigoUbicacionFinal = string.IsNullOrWhiteSpace(codigoUbicacion) ? codigoUbicacionSesion : codigoUbicacion;

            // Whatever the repository returns is wrapped in Exito directly; this method has no
            // not-found branch.
            var producto = await _repositorioCatalogo.ObtenerProductoPorIdAsync(idProducto, codigoUbicacionFinal);
            return ResultadoOperacion<DtoProductoCatalogo>.Exito(producto, global::GalneRen.Nucleo.Recursos.RecursosNucleo.ProductoObtenido);
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosFrecuentesAsync(int cantidad = 20)
        {
            var (codigoOrganizacion, codigoUbicacionSesion) = await ObtenerNegocioSucursalActivosAsync();
            // Both the organization and the location must be present. The count is passed on
            // unchecked and defaults to 20.
            if (string.IsNullOrEmpty(codigoOrganizacion) || string.IsNullOrEmpty(codigoUbicacionSesion))
                return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.ErrorCatalogoContextoIncompleto, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CodigoContextoTenantInvalido);

            var productos = await _repositorioCatalogo.ObtenerProductosFrecuentesAsync(codigoOrganizacion, codigoUbicacionSesion, cantidad);
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(productos, global::GalneRen.Nucleo.Recursos.RecursosNucleo.ProductoObtenido);
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosFrecuentesPosAsync(int cantidad = 20)
        {
            var (codigoOrganizacion, codigoUbicacionSesion) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(codigoOrganizacion) || string.IsNullOrEmpty(codigoUbicacionSesion))
                return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.ErrorCatalogoContextoIncompleto, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CodigoContextoTenantInvalido);

            // Same guard as ObtenerProductosFrecuentesAsync, but it calls the repository's
            // separate POS frequent-products query.
            var productos = await _repositorioCatalogo.ObtenerProductosFrecuentesPosAsync(codigoOrganizacion, codigoUbicacionSesion, cantidad);
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(productos, global::GalneRen.Nucleo.Recursos.RecursosNucleo.ProductoObtenido);
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<byte[]>> ObtenerImagenProductoPorNombreAsync(string rutaImagen)
        {
            if (string.IsNullOrWhiteSpace(rutaImagen))
                return ResultadoOperacion<byte[]>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.CatalogoRutaImagenRequerida, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CodigoParametroInvalido);

            var (codigoOrganizacion, _) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(codigoOrganizacion))
                return ResultadoOperacion<byte[]>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.ErrorCatalogoDispositivoNoAutenticado, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CodigoContextoTenantInvalido);

            // Only the last path segment is kept. For example, " img/cat/milk.png " is trimmed and
            // then reduced to "milk.png", which is looked up within the organization.
            string nombreArchivo = System.IO.Path.GetFileName(rutaImagen.Trim());
            var imagenBytes = await _repositorioCatalogo.ObtenerImagenProductoPorNombreAsync(nombreArchivo, codigoOrganizacion);
            
            // A null array and a zero-length array are both reported as image not found.
            if (imagenBytes == null || imagenBytes.Length == 0)
                return ResultadoOperacion<byte[]>.Falla(global::GalneRen.Nucleo.Recursos.RecursosNucleo.CatalogoImagenNoEncontrada, global::GalneRen.Nucleo.Recursos.RecursosNucleo.CatalogoImagenNoEncontradaCodigo);

            return ResultadoOperacion<byte[]>.Exito(imagenBytes, global::GalneRen.Nucleo.Recursos.RecursosNucleo.ProductoObtenido);
        }

        // ========== METODOS DE PREFERENCIAS DE CATALOGO ==========

        /// <inheritdoc />
        public async Task<string?> ObtenerPreferenciaAsync(string nombrePreferencia)
        {
            // A missing repository, a blank name and a missing organization all give null, the
            // same value as an absent preference, so callers cannot tell these cases apart.
            if (_repositorioPreferencias == null || string.IsNullOrWhiteSpace(nombrePreferencia))
                return null;

            var (codigoOrganizacion, _) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(codigoOrganizacion))
                return null;

            return await _repositorioPreferencias.ObtenerPreferenciaAsync(codigoOrganizacion, nombrePreferencia);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyDictionary<string, string>> ObtenerPreferenciasModuloAsync(string modulo)
        {
            // With no repository or no organization the method returns a new empty dictionary,
            // never null, so callers can enumerate the result directly.
            if (_repositorioPreferencias == null)
                return new Dictionary<string, string>();

            var (codigoOrganizacion, _) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(codigoOrganizacion))
                return new Dictionary<string, string>();

            // The module name is not validated here and is passed to the repository as given.
            return await _repositorioPreferencias.ObtenerTodasPorModuloAsync(codigoOrganizacion, modulo);
        }
    }
}
