/*
 * Handles catalogue maintenance: deleting products, suggesting SKUs and internal barcodes, writing
 * a CSV import template, and saving categories, product images and preferences. Most methods first
 * resolve the active business with ObtenerNegocioSucursalActivosAsync and stop when it has no id.
 * They then hand the work to _repositorioCatalogo or _repositorioPreferencias. Validation failures
 * and caught exceptions are returned as ResultadoOperacion failures with a result code rather than
 * thrown. GuardarPreferenciaAsync is the exception: it reports only a bool and logs the error.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Orquesta el catálogo comercial (productos y categorías).
/// Aplica reglas de negocio y delega persistencia al repositorio.
/// </summary>
public partial class ServicioCatalogo : IServicioCatalogo
{
    /// <inheritdoc/>
    public async Task<ResultadoOperacion<bool>> EliminarProductoAsync(string productoId)
    {
        if (string.IsNullOrWhiteSpace(productoId))
            return ResultadoOperacion<bool>.Falla(
                "El identificador del producto es obligatorio.",
                CodigosResultado.DATOS_INVALIDOS);

        // The literal id "PRODUCTO_GENERICO" is refused before any repository call, so no query is
        // made for it.
        if (productoId == "PRODUCTO_GENERICO")
            return ResultadoOperacion<bool>.Falla(
                "El producto genérico no puede eliminarse.",
                CodigosResultado.OPERACION_NO_PERMITIDA);

        try
        {
            // Deletion is attempted only for products without recorded operational history;
            // otherwise the method stops with OPERACION_NO_PERMITIDA.
            var tieneHistorial = await _repositorioCatalogo.ProductoTieneHistorialOperativoAsync(productoId);
            if (tieneHistorial)
                return ResultadoOperacion<bool>.Falla(
                    "El producto tiene movimientos registrados y no puede eliminarse.",
                    CodigosResultado.OPERACION_NO_PERMITIDA);

            var eliminado = await _repositorioCatalogo.EliminarProductoAsync(productoId);
            // The catalogue cache is invalidated only when the repository reports a deletion, so a
            // false return leaves cached data untouched.
            if (eliminado)
                InvalidarCacheCatalogo();

            return eliminado
                ? ResultadoOperacion<bool>.Exito(true, "Producto eliminado.")
                : ResultadoOperacion<bool>.Falla(
                    "No se pudo eliminar el producto.",
                    CodigosResultado.ERROR_INESPERADO);
        }
        catch (Exception ex)
        {
            // Exceptions from either repository call end up here as ERROR_INESPERADO, with the
            // exception message appended.
            return ResultadoOperacion<bool>.Falla(
                $"No se pudo eliminar el producto: {ex.Message}",
                CodigosResultado.ERROR_INESPERADO);
        }
    }

    /// <inheritdoc/>
    public async Task<ResultadoOperacion<string>> GenerarSkuInternoAsync(
        string descripcion = "SKU")
    {
        // The business lookup sits outside the try block, so an exception there reaches the caller
        // instead of becoming a failure result.
        var negocioId = (await ObtenerNegocioSucursalActivosAsync()).NegocioId;
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<string>.Falla(
                "Negocio no encontrado.",
                CodigosResultado.ENTIDAD_NO_ENCONTRADA);

        // A blank description falls back to "PRO"; otherwise the whole text is trimmed and
        // uppercased, not shortened, so " bebidas " becomes "BEBIDAS" and the default "SKU" stays
        // "SKU".
        var abrev = string.IsNullOrWhiteSpace(descripcion)
            ? "PRO"
            : descripcion.Trim().ToUpperInvariant();

        try
        {
            // The repository computes the suggestion from the business id and prefix; nothing here
            // reserves it.
            var sku = await _repositorioCatalogo.ObtenerSiguienteSkuSugeridoAsync(negocioId!, abrev);
            return ResultadoOperacion<string>.Exito(sku, "Sugerencia de SKU generada.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Falla(
                $"No se pudo sugerir el SKU: {ex.Message}",
                CodigosResultado.ERROR_INESPERADO);
        }
    }

    /// <inheritdoc/>
    public async Task<ResultadoOperacion<string>> GenerarCodigoBarrasInternoAsync()
    {
        var negocioId = (await ObtenerNegocioSucursalActivosAsync()).NegocioId;
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<string>.Falla(
                "Negocio no encontrado.",
                CodigosResultado.ENTIDAD_NO_ENCONTRADA);

        // Prefijo fijo 2xx: reservado para uso interno del comercio (estándar GS1)
        for (var intento = 0; intento < 10; intento++)
        {
            // The upper bound of NextInt64 is exclusive, so the segment ranges from 10000000000 to
            // 99999999999: exactly eleven digits, which after the 2 make the twelve the check digit needs.
            var segmento = Random.Shared.NextInt64(10_000_000_000, 100_000_000_000);
            // The leading 2 plus the eleven-digit segment gives twelve digits, for example "2" +
            // "34567890123" = "234567890123".
            var sinVerificador = $"2{segmento}";
            // The computed digit is appended as the thirteenth character, giving a full EAN-13
            // candidate.
            var verificador = CalcularDigitoVerificadorEan13(sinVerificador);
            var candidato = $"{sinVerificador}{verificador}";

            // Uniqueness is checked within the active business; the first unused candidate out of
            // at most ten random tries is returned.
            var existe = await _repositorioCatalogo.ExisteCodigoBarrasAsync(candidato, negocioId, null);
            if (!existe)
                return ResultadoOperacion<string>.Exito(candidato, "Código de barras local generado.");
        }

        // Reached only when all ten candidates already existed.
        return ResultadoOperacion<string>.Falla(
            "No se pudo generar un código de barras único. Intentá nuevamente.",
            CodigosResultado.ERROR_INESPERADO);
    }

    /// <inheritdoc/>
    public async Task<ResultadoOperacion<string>> GenerarPlantillaImportacionAsync(string rutaDestino)
    {
        try
        {
            var sb = new StringBuilder();
            // A first line of "sep=;" tells Excel to split columns on semicolons, which keeps the
            // decimal commas in prices such as "1000,00" inside one column.
            sb.AppendLine("sep=;");
            // Header naming the seven columns in the order the sample rows follow.
            sb.AppendLine("codigo_barras;nombre;precio;sku;categoria;stock_inicial;stock_minimo");
            sb.AppendLine("7790001000001;Ejemplo producto;1000,00;SKU-001;Varios;10;2");
            sb.AppendLine("7790001000002;Producto alternativo;850,50;SKU-002;Almacén;0;1");

            // The encoder writes a UTF-8 byte order mark so accented text such as "Almacén" is
            // detected as UTF-8; WriteAllTextAsync overwrites any existing file at the path.
            var utf8ConBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            await File.WriteAllTextAsync(rutaDestino, sb.ToString(), utf8ConBom);

            return ResultadoOperacion<string>.Exito(rutaDestino, "Plantilla generada correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Falla(
                $"No se pudo generar la plantilla: {ex.Message}",
                CodigosResultado.ERROR_INESPERADO);
        }
    }

    /// <inheritdoc/>
    public async Task<ResultadoOperacion<string>> GuardarCategoriaAsync(DtoGuardarCategoria dto)
    {
        var negocioId = (await ObtenerNegocioSucursalActivosAsync()).NegocioId;
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<string>.Falla(
                "Negocio no encontrado.",
                CodigosResultado.ENTIDAD_NO_ENCONTRADA);

        if (string.IsNullOrWhiteSpace(dto.Nombre))
            return ResultadoOperacion<string>.Falla(
                "El nombre de la categoría es obligatorio.",
                CodigosResultado.DATOS_INVALIDOS);

        // The trimmed name is used both for the duplicate check and for the saved entity, so "
        // Bebidas " and "Bebidas" count as the same name.
        var nombre = dto.Nombre.Trim();

        // The category's own id is passed along with the name; it is null when a new category is
        // being created.
        var existeNombre = await _repositorioCatalogo.ExisteNombreCategoriaAsync(nombre, negocioId, dto.CategoriaId);
        if (existeNombre)
            return ResultadoOperacion<string>.Falla(
                $"Ya existe una categoría llamada '{nombre}'.",
                CodigosResultado.DUPLICADO);

        // A blank colour defaults to "#607D8B", a new category gets an empty id, and Activo is set
        // to true on every save, updates included.
        var categoria = new Categoria
        {
            CategoriaId = dto.CategoriaId ?? string.Empty,
            NegocioId = negocioId,
            Nombre = nombre,
            ColorHex = string.IsNullOrWhiteSpace(dto.ColorHex) ? "#607D8B" : dto.ColorHex.Trim(),
            Icono = dto.Icono?.Trim(),
            Orden = dto.Orden,
            Activo = true
        };

        try
        {
            // A null or empty CategoriaId means creation, and the id generated by the repository
            // is returned; any other value goes to the update path.
            if (string.IsNullOrEmpty(dto.CategoriaId))
            {
                var nuevoId = await _repositorioCatalogo.GuardarCategoriaAsync(categoria);
                return ResultadoOperacion<string>.Exito(nuevoId, "Categoría creada.");
            }

            var actualizada = await _repositorioCatalogo.ActualizarCategoriaAsync(categoria);
            // A false update result becomes ERROR_INESPERADO, and the id is returned only on
            // success.
            return actualizada
                ? ResultadoOperacion<string>.Exito(categoria.CategoriaId, "Categoría actualizada.")
                : ResultadoOperacion<string>.Falla(
                    "No se pudo actualizar la categoría.",
                    CodigosResultado.ERROR_INESPERADO);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Falla(
                $"No se pudo guardar la categoría: {ex.Message}",
                CodigosResultado.ERROR_INESPERADO);
        }
    }

    /// <inheritdoc/>
    public async Task<ResultadoOperacion<bool>> GuardarImagenProductoAsync(
        string productoId, string nombreArchivo, byte[] contenido)
    {
        if (string.IsNullOrWhiteSpace(productoId))
            return ResultadoOperacion<bool>.Falla(
                "El identificador del producto es obligatorio.",
                CodigosResultado.DATOS_INVALIDOS);

        // Null and zero-length content are both rejected before the business lookup.
        if (contenido == null || contenido.Length == 0)
            return ResultadoOperacion<bool>.Falla(
                "La imagen está vacía.",
                CodigosResultado.DATOS_INVALIDOS);

        var negocioId = (await ObtenerNegocioSucursalActivosAsync()).NegocioId;
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<bool>.Falla(
                "Negocio no encontrado.",
                CodigosResultado.ENTIDAD_NO_ENCONTRADA);

        // Path.GetFileName keeps only the last segment, so "fotos/a.png" is stored as "a.png". The
        // repository call is not wrapped in try, so its exceptions reach the caller.
        var archivo = Path.GetFileName(nombreArchivo.Trim());
        await _repositorioCatalogo.GuardarImagenProductoAsync(productoId, negocioId, archivo, contenido);

        return ResultadoOperacion<bool>.Exito(true, "Imagen del producto guardada.");
    }

    /// <inheritdoc/>
    public async Task<bool> GuardarPreferenciaAsync(string clave, string valor)
    {
        // Returns false without looking up the business when no preferences repository is
        // configured or the key is blank.
        if (_repositorioPreferencias == null || string.IsNullOrWhiteSpace(clave))
            return false;

        var negocioId = (await ObtenerNegocioSucursalActivosAsync()).NegocioId;
        if (string.IsNullOrEmpty(negocioId))
            return false;

        try
        {
            // The value is passed as given, with no trimming or empty-check.
            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, clave, valor);
            return true;
        }
        catch (Exception ex)
        {
            // The logger may be null; the key and business id are logged as structured properties
            // before false is returned.
            _logger?.LogError(ex,
                "No se pudo guardar la preferencia {Clave} del negocio {NegocioId}.",
                clave, negocioId);
            return false;
        }
    }
}
