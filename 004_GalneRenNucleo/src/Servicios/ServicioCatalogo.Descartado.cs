// Losing copies of ServicioCatalogo members, moved here from ServicioCatalogo.cs.
// They are written against the old API (ResultadoOperacion.Ok/Error/Exitoso, repository methods
// without negocioId/sucursalId, the old CSV types). The copies that bind to the current API stand in
// the other pieces. This file is left out of the build (see GalneRen.Nucleo.csproj).
using System.Collections.Concurrent;

using System.Globalization;

using System.IO;

using Microsoft.Extensions.Logging;

using GalneRen.Nucleo.Contratos;

using GalneRen.Nucleo.Dominio.DTOs;

using GalneRen.Nucleo.Dominio.Entidades;

using GalneRen.Nucleo.Resultados;



namespace GalneRen.Nucleo.Servicios;

public partial class ServicioCatalogo
{
    // Helpers para resolver ubicación de datos/logos

    private string? _dataDirCached;

    private string? _dataLogosDirCached;


    // ----------------------------------------------------------------

    /// <summary>

    /// Resuelve la ruta base de datos con fallback a %LOCALAPPDATA%\GalneRen\Datos.

    /// </summary>

    private async Task<(string dataDir, string? databasePath)> ResolverRutasAsync()

    {

        // dataDir desde la BD (DataPath), fallback a app local

        System.Diagnostics.Debug.WriteLine($"[CSV-DEBUG] ResolverRutasAsync INICIO. _repositorioNegocio={(_repositorioNegocio != null ? "NOTNULL" : "NULL")}");

        try

        {

            if (_repositorioNegocio != null)

            {

                var cfg = await _repositorioNegocio.ObtenerAsync();

                System.Diagnostics.Debug.WriteLine($"[CSV-DEBUG] ObtenerAsync OK. DataPath={cfg?.DataPath ?? "NULL"} | DataLogosPath={cfg?.DataLogosPath ?? "NULL"}");

                if (!string.IsNullOrWhiteSpace(cfg?.DataPath))

                {

                    _dataDirCached = cfg!.DataPath;

                }

                if (!string.IsNullOrWhiteSpace(cfg?.DataLogosPath))

                {

                    _dataLogosDirCached = cfg!.DataLogosPath;

                }

            }

        }

        catch (Exception ex)

        {

            System.Diagnostics.Debug.WriteLine($"[CSV-DEBUG] ObtenerAsync FALLÓ: {ex.GetType().Name}: {ex.Message}");

        }



        string dataDir;

        string? databasePath;

        // A DataPath from the business settings wins and is remembered in a field. If a later read
        // fails or comes back empty, the last remembered path is still used.
        if (!string.IsNullOrWhiteSpace(_dataDirCached))

        {

            dataDir = _dataDirCached!;

            databasePath = Path.Combine(dataDir, "GalneRen.db");

            System.Diagnostics.Debug.WriteLine($"[CSV-DEBUG] RUTA=DATAPATH: dataDir={dataDir}, dbPath={databasePath}");

        }

        else

        {

            // fallback determinístico a LocalAppData

            dataDir = Path.Combine(

                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),

                "GalneRen", "Datos");

            // The fallback returns no database path, so the repository keeps its own default
            // location.
            databasePath = null; // EF usará su propia ruta por defecto

            System.Diagnostics.Debug.WriteLine($"[CSV-DEBUG] RUTA=FALLBACK: dataDir={dataDir}, databasePath=null");

        }

        return (dataDir, databasePath);

    }



    /// <summary>

    /// Verifica que exista sucursal activa y devuelve su Id, o error.

    /// </summary>
    private async Task<ResultadoOperacion<string>> VerificarSucursalActivaAsync(string? sucursalIdSugerida)
    {
        var res = await _repositorioNegocio!.ObtenerSucursalesAsync();
        var sucursales = res.Valor ?? new List<Sucursal>();
        // The suggested branch is used if it exists, whether or not it is active. Otherwise the
        // first active branch is used, and with none the result is an error.
        var sel = !string.IsNullOrWhiteSpace(sucursalIdSugerida)
            ? sucursales.FirstOrDefault(s => s.SucursalId == sucursalIdSugerida) ?? sucursales.FirstOrDefault(s => s.Activa)
            : sucursales.FirstOrDefault(s => s.Activa);
        if (sel == null)
            return ResultadoOperacion<string>.Error("No hay sucursales disponibles");
        return ResultadoOperacion<string>.Ok(sel.SucursalId, "OK");
    }


    // ----------------------------------------------------------------

    /// <summary>

    /// Inserta o actualiza una categoría en el catálogo.

    /// </summary>

    /// <param name="dto">Datos de la categoría a guardar.</param>

    /// <returns>Resultado con ID de categoría guardada o error.</returns>

    public async Task<ResultadoOperacion<string>> GuardarCategoriaAsync(

        DtoGuardarCategoria dto)

    {

        try

        {

            var resultado = await _repositorioCatalogo.GuardarCategoriaAsync(dto);

            if (resultado.Exitoso && !string.IsNullOrWhiteSpace(resultado.Valor))

            {

                InvalidarCacheCatalogo();

                return ResultadoOperacion<string>.Ok(resultado.Valor, "Categoría guardada exitosamente.");

            }



            return resultado;

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<string>.Error(

                $"Error al guardar categoría: {ex.Message}",

                codigoError: "CATALOGO_GUARDAR_CATEGORIA_ERROR");

        }

    }



    /// <summary>

    /// Elimina una categoría por su identificador.

    /// </summary>

    /// <param name="categoriaId">Identificador de la categoría a eliminar.</param>

    /// <returns>Resultado con confirmación de eliminación o error.</returns>

    public async Task<ResultadoOperacion<bool>> EliminarCategoriaAsync(string categoriaId)

    {

        try

        {

            var resultado = await _repositorioCatalogo.EliminarCategoriaAsync(categoriaId);

            if (resultado.Exitoso)

            {

                InvalidarCacheCatalogo();

            }

            return resultado;

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<bool>.Error(

                $"Error al eliminar categoría: {ex.Message}",

                codigoError: "CATALOGO_ELIMINAR_CATEGORIA_ERROR");

        }

    }



    /// <summary>

    /// Lista todos los productos con filtros opcionales de categoría y sucursal. Aplica cache transparent.

    /// </summary>

    /// <param name="categoriaId">Filtro opcional por categoría.</param>

    /// <param name="sucursalId">Filtro opcional por sucursal (obtiene precio de esa sucursal).</param>

    /// <returns>Resultado con lista de productos del catálogo o error.</returns>

    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosAsync(

        string? categoriaId = null,

        string? sucursalId = null)

    {

        try

        {

            // Crear clave de cache única por filtros

            var cacheKey = $"productos:{categoriaId ?? "null"}:{sucursalId ?? "null"}";

            

            // Verificar si existe en cache y no ha expirado

            if (_cacheProductos.TryGetValue(cacheKey, out var cacheEntry))

            {

                var ahora = DateTime.UtcNow;

                // Cached entries live five minutes from when they were stored. An expired entry is
                // removed and reloaded from the repository.
                if (ahora - cacheEntry.timestamp < TimeSpan.FromMinutes(5))

                {

                    return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Ok(

                        cacheEntry.datos,

                        "Productos obtenidos desde cache.");

                }

                else

                {

                    // Cache expirado, eliminar

                    _cacheProductos.TryRemove(cacheKey, out _);

                }

            }



            var productos = await _repositorioCatalogo.ListarProductosAsync(categoriaId, sucursalId);

            

            // Guardar en cache (convertir a lista para evitar múltiples enumeraciones)

            var lista = productos.ToList();

            // The cache key combines category and branch, with "null" for a missing filter. Keys
            // are compared case-insensitively.
            _cacheProductos[cacheKey] = (DateTime.UtcNow, lista);

            

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Ok(lista, "Productos obtenidos exitosamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Error(

                $"Error al listar productos: {ex.Message}",

                codigoError: "CATALOGO_LISTAR_PRODUCTOS_ERROR");

        }

    }




    // ----------------------------------------------------------------

    /// <summary>

    /// Obtiene un producto por su código de barras (búsqueda exacta).

    /// </summary>

    /// <param name="codigoBarras">Código de barras a buscar.</param>

    /// <param name="sucursalId">Filtro opcional por sucursal.</param>

    /// <returns>Resultado con el producto encontrado o null si no existe.</returns>

    public async Task<ResultadoOperacion<DtoProductoCatalogo?>> ObtenerPorCodigoBarrasAsync(

        string codigoBarras,

        string? sucursalId = null)

    {

        try

        {

            // 1. Intento exacto por código de barras interno

            var producto = await _repositorioCatalogo.ObtenerProductoPorCodigoBarraAsync(codigoBarras);

            if (producto is not null)

            {

                // Enriquecer con datos de sucursal (Stock, CostoValor) usando la misma búsqueda

                var enriquecido = await _repositorioCatalogo.ObtenerProductoPorIdAsync(producto.ProductoId, sucursalId);

                return ResultadoOperacion<DtoProductoCatalogo?>.Ok(enriquecido ?? producto, "Producto encontrado.");

            }



            // 2. Fallback por SKU de proveedor (CodigoSku) con los mismos datos de sucursal

            var productoPorSku = await _repositorioCatalogo.ObtenerProductoPorSkuAsync(codigoBarras);

            if (productoPorSku is not null)

            {

                var enriquecido = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoPorSku.ProductoId, sucursalId);

                return ResultadoOperacion<DtoProductoCatalogo?>.Ok(enriquecido ?? productoPorSku, "Producto encontrado por SKU.");

            }



            // "Not found" is a successful result with a null value, not an error.
            return ResultadoOperacion<DtoProductoCatalogo?>.Ok(null!, "Producto no encontrado.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<DtoProductoCatalogo?>.Error(

                $"Error al obtener producto por código de barras: {ex.Message}",

                codigoError: "CATALOGO_CODIGO_BARRAS_ERROR");

        }

    }

    /// <summary>

    /// Obtiene TODOS los productos asociados a un código de barras.

    /// Es la base del modelo presentación×códigos (v3.5.9): un mismo producto puede

    /// tener varios códigos y varios productos pueden compartir un espacio.

    /// El escaneo debe usar esto y resolver según la cantidad de resultados.

    /// </summary>

    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosPorCodigoBarrasAsync(

        string codigoBarras)

    {

        try

        {

            var productos = await _repositorioCatalogo.ObtenerProductosPorCodigoBarrasAsync(codigoBarras);

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Ok(productos, "Búsqueda por código completada.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Error(

                $"Error al obtener productos por código de barras: {ex.Message}",

                codigoError: "CATALOGO_CODIGO_BARRAS_MULTI_ERROR");

        }

    }



    /// <summary>

    /// Inserta o actualiza un producto en el catálogo. Invalida el cache tras operación exitosa.

    /// </summary>

    /// <param name="dto">Datos del producto a guardar.</param>

    /// <returns>Resultado con ID de producto guardado o error.</returns>

    public async Task<ResultadoOperacion<string>> GuardarProductoAsync(

        DtoGuardarProducto dto, bool notificarCambio = true)

    {

        try

        {

            // Validación de código de barras duplicado (cuando está configurado en Settings)
            if (!string.IsNullOrWhiteSpace(dto.CodigoBarra))
            {
                var prohibirDup = false;
                if (_repositorioPreferencias != null)
                {
                    prohibirDup = string.Equals(
                        await _repositorioPreferencias.ObtenerAsync(PreferenciasClaves.Catalogo_BarcodeDuplicate),
                        "1", StringComparison.Ordinal);
                }

                if (prohibirDup)
                {
                    // Con el modelo multi-código (v3.5.9) un código puede pertenecer a VARIOS productos
                    // a propósito (ej. 7501055300228 compartido por Coca-Cola de vidrio y la de PET).
                    // Por eso la unicidad ya no se chequea contra la tabla legacy Productos.CodigoBarra sino
                    // contra ProductoCodigosBarra (excluyendo el producto que se está editando).

                    var conflictoProductoId = await _repositorioCatalogo.ObtenerProductoIdPorCodigoAlternoAsync(dto.CodigoBarra, dto.ProductoId);
                    if (!string.IsNullOrWhiteSpace(conflictoProductoId))
                        return ResultadoOperacion<string>.Error(
                            $"El código {dto.CodigoBarra} ya está registrado en este catálogo. Elige un código distinto o desactiva la prohibición de duplicados en Configuración.");
                }
            }



            var resultado = await _repositorioCatalogo.GuardarProductoAsync(dto);

            if (resultado.Exitoso && !string.IsNullOrWhiteSpace(resultado.Valor))

            {

                // InvalidarCacheCatalogo already notifies, so when notificarCambio is true a
                // second notification follows.
                InvalidarCacheCatalogo();

                // Notificar solo si se pidió (actualización manual, no deltas de import/edición silenciosa)

                if (notificarCambio)

                    _notificador?.NotificarCatalogoModificado();

                return ResultadoOperacion<string>.Ok(resultado.Valor, "Producto guardado exitosamente.");

            }



            return resultado;

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<string>.Error(

                $"Error al guardar producto: {ex.Message}",

                codigoError: "CATALOGO_GUARDAR_PRODUCTO_ERROR");

        }

    }



    /// <summary>

    /// Obtiene todas las escalas de mayoreo activas de un producto específico.

    /// </summary>

    /// <param name="productoId">Identificador del producto.</param>

    /// <returns>Resultado con lista de escalas de mayoreo del producto.</returns>

    public async Task<ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>> ObtenerEscalasMayoreoAsync(string productoId)

    {

        try

        {

            var escalas = await _repositorioCatalogo.ObtenerEscalasMayoreoPorProductoAsync(productoId);

            return ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>.Ok(

                escalas,

                "Escalas de mayoreo obtenidas exitosamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>.Error(

                $"Error al obtener escalas de mayoreo: {ex.Message}",

                codigoError: "CATALOGO_OBTENER_ESCALAS_ERROR");

        }

    }



    /// <summary>

    /// Obtiene los productos marcados como favoritos para acceso rápido en el panel de productos frecuentes.

    /// En caso de no tener favoritos, devuelve N productos más vendidos del día (ordenados por cantidad DESC).

    /// </summary>

    /// <param name="limite">Cantidad máxima de productos a retornar. Default 10.</param>

    /// <returns>Resultado con lista de productos frecuentes o vacía si no hay.</returns>

    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosFrecuentesAsync(int limite = 10)

    {

        try

        {

            // Como fallback cuando no hay favoritos, el repositorio devuelve los N productos

            // más vendidos del día (DtoProductoCatalogo.LogoLocalPath de DtoProducto.LogoLocalPath como fallback).

            var productos = await _repositorioCatalogo.ObtenerProductosFrecuentesAsync(limite);

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Ok(

                productos,

                "Productos frecuentes obtenidos exitosamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Error(

                $"Error al obtener productos frecuentes: {ex.Message}",

                codigoError: "CATALOGO_OBTENER_FRECUENTES_ERROR");

        }

    }



    /// <summary>
    /// Variante exclusiva para POS: solo productos Disponible en POS, cada uno
    /// con su TamanoBoton/ColorFondo/Atajo. Si está vacía, el POS cae a ObtenerProductosFrecuentesAsync.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosFrecuentesPosAsync(int limite = 10)
    {
        try
        {
            var productos = await _repositorioCatalogo.ObtenerProductosFrecuentesPosAsync(limite);
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Ok(
                productos,
                "Productos frecuentes POS obtenidos exitosamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Error(
                $"Error al obtener productos frecuentes POS: {ex.Message}",
                codigoError: "CATALOGO_OBTENER_FRECUENTES_POS_ERROR");
        }
    }



    /// <summary>
    /// Lista todos los productos visibles en POS con filtros opcionales de categoría y sucursal.
    /// </summary>
    /// <param name="categoriaId">Filtro opcional por categoría. Si es null, se listan todos los productos en POS.</param>
    /// <returns>Resultado con colección de productos visibles en POS para la categoría indicada o error.</returns>
    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosPosAsync(
        string? categoriaId = null)
    {
        try
        {
            var productos = await _repositorioCatalogo.ListarProductosPosAsync(categoriaId);
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Ok(productos, "Productos POS obtenidos exitosamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Error(
                $"Error al listar productos POS: {ex.Message}",
                codigoError: "CATALOGO_LISTAR_PRODUCTOS_POS_ERROR");
        }
    }




    // ----------------------------------------------------------------

    /// <summary>

    /// Elimina permanentemente un producto de la base de datos.

    /// </summary>

    /// <returns>Resultado con confirmación de eliminación o error.</returns>

    public async Task<ResultadoOperacion<bool>> EliminarProductoAsync(string productoId)

    {

        try

        {

            var resultado = await _repositorioCatalogo.EliminarProductoAsync(productoId);

            if (resultado.Exitoso)

            {

                InvalidarCacheCatalogo(); // CRÍTICO: Invalida cache antes de notificar

                

                // CHECKPOINT: Verificar cambios detectados antes de notificar

                System.Diagnostics.Debug.WriteLine($"[SERVICIO] CATALOGO_MODIFICADO=true | Producto eliminado exitosamente");

                

                // Notificar cambios por UI

                _notificador?.NotificarCatalogoModificado();

                

                System.Diagnostics.Debug.WriteLine($"[SERVICIO] NOTIFICACION_CATALOGO=true | Evento enviado para refresh UI");

                System.Diagnostics.Debug.WriteLine($"[SERVICIO] REFRESH_EJECUTADO=pending | UI actualizará en ViewModels suscritos");

            }

            return resultado;

        }

        catch (Exception ex)

        {

            System.Diagnostics.Debug.WriteLine($"[SERVICIO] ERROR | Eliminar producto: {ex.Message}");

            return ResultadoOperacion<bool>.Error(

                $"Error al eliminar producto: {ex.Message}",

                codigoError: "CATALOGO_ELIMINAR_PRODUCTO_ERROR");
        }
    }

    /// <summary>
    /// Busca un producto por su identificador único.
    /// </summary>
    /// <param name="productoId">Identificador del producto a buscar.</param>
    /// <returns>Resultado con el producto encontrado o null si no existe.</returns>
    public async Task<ResultadoOperacion<DtoProductoCatalogo>> ObtenerProductoPorIdAsync(
        string productoId,
        string? sucursalId = null)

    {

        try

        {

            var producto = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, sucursalId);

            return ResultadoOperacion<DtoProductoCatalogo?>.Ok(producto, "Producto obtenido exitosamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<DtoProductoCatalogo?>.Error(

                $"Error al obtener producto: {ex.Message}",

                codigoError: "CATALOGO_OBTENER_PRODUCTO_ERROR");

        }

    }






    // ----------------------------------------------------------------

    /// <summary>
    /// Devuelve true si el producto ya participó en una operación (venta, movimiento de
    /// kardex o compra) y por tanto NO puede eliminarse físicamente sin romper el historial.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ProductoTieneHistorialOperativoAsync(string productoId)
        => await _repositorioCatalogo.ProductoTieneHistorialOperativoAsync(productoId);

    /// <summary>

    /// Genera el siguiente código de barras interno destinado a productos (EAN-13 derivado de

    /// un prefijo interno + correlativo sin intervención del operador).<br/>

    /// Usa un prefijo determinístico de 5 caracteres con la forma 20-29XX0 (dentro del rango

    /// de códigos internos del GS1) y un correlativo de 7 dígitos.<br/>

    /// El dígito verificador se calcula automáticamente.

    /// </summary>

    public async Task<ResultadoOperacion<string>> GenerarCodigoBarrasInternoAsync()

    {

        try

        {

            var siguiente = await _repositorioCatalogo.ObtenerSiguienteCorrelativoBarrasAsync();

            // The fixed prefix plus the counter padded to seven digits. Example: counter 42 gives
            // "20-29XX00000042". No check digit is appended here.
            const string prefijo = "20-29XX0";

            var resultado = prefijo + siguiente.ToString("0000000");

            return ResultadoOperacion<string>.Ok(resultado, "Código de barras generado automáticamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<string>.Error(

                $"Error al generar código de barras: {ex.Message}",

                codigoError: "CATALOGO_GENERAR_CODIGO_BARRAS_ERROR");

        }

    }



    /// <summary>

    /// Genera un SKU interno consecutivo con prefijo configurable (por defecto "SKU").

    /// Usa el mismo contador de correlativo que los códigos de barras internos.<br/>

    /// Formato resultante: PREFIJO + 7 dígitos numéricos (ej: SKU0000042).

    /// </summary>

    public async Task<ResultadoOperacion<string>> GenerarSkuInternoAsync(string prefijo = "SKU")

    {

        try

        {

            // This uses the same counter as the internal barcodes, so SKUs and barcodes never
            // share a counter value. Example: prefix "SKU" and counter 42 give "SKU0000042".
            var siguiente = await _repositorioCatalogo.ObtenerSiguienteCorrelativoBarrasAsync();

            var resultado = prefijo + siguiente.ToString("0000000");

            return ResultadoOperacion<string>.Ok(resultado, "SKU interno generado exitosamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<string>.Error(

                $"Error al generar SKU interno: {ex.Message}",

                codigoError: "CATALOGO_GENERAR_SKU_INTERNO_ERROR");

        }

    }



    /// <summary>

    /// Asigna un código de barras interno a un producto que no tiene uno. Invalida el cache.<br/>

    /// Si el código es null, se genera automáticamente.<br/>

    /// Valida que el código resultante tenga longitud válida para proteger la integridad del EAN-13

    /// (12, 13 o 14 dígitos numéricos).

    /// </summary>

    public async Task<ResultadoOperacion<DtoProductoCatalogo>> AsignarCodigoBarrasAsync(

        string productoId,

        string? codigoBarras = null)

    {

        try

        {

            string codigoFinal;



            // When no code is given, up to ten generated codes are tried. A candidate is accepted
            // if no product owns it as an alternate code, or if this same product already owns it.
            if (string.IsNullOrWhiteSpace(codigoBarras))

            {

                // Con el modelo multi-código (v3.5.9) el nuevo EAN-13 interno de un producto
                // puede caer en el rango 20-29 y chocar con el espacio de variantes de pesables
                // (6 dígitos + correlativo 0000) de OTRO producto. Por eso se valida el código
                // generado contra AMBOS orígenes (código principal + códigos alternos, incluido
                // el correlativo de edición en caliente de pesables) antes de aceptarlo.
                const int maxIntentos = 10;
                codigoFinal = string.Empty;
                for (var intento = 0; intento < maxIntentos; intento++)
                {
                    var generado = await GenerarCodigoBarrasInternoAsync();
                    if (!generado.Exitoso)
                        return ResultadoOperacion<DtoProductoCatalogo>.Error(
                            $"No se pudo generar un código de barras nuevo: {generado.Mensaje}",
                            codigoError: "CATALOGO_GENERAR_CODIGO_BARRAS_ERROR");

                    var candidato = generado.Valor!;

                    // Conflicto SOLO vs OTRO producto. Si el código ya pertenece al producto
                    // dueño (p.ej. el alterno de edición en caliente de un pesable), es aceptable.
                    string? dueno = await _repositorioCatalogo.ObtenerProductoIdPorCodigoAlternoAsync(candidato);

                    if (string.IsNullOrWhiteSpace(dueno) || string.Equals(dueno, productoId, StringComparison.OrdinalIgnoreCase))
                    {
                        codigoFinal = candidato;
                        break;
                    }
                }

                // After ten rejected candidates the method fails without assigning anything.
                if (string.IsNullOrWhiteSpace(codigoFinal))
                    return ResultadoOperacion<DtoProductoCatalogo>.Error(
                        "No se pudo generar un código de barras libre. Intente nuevamente.",
                        codigoError: "CATALOGO_CODIGO_BARRAS_NO_DISPONIBLE");
            }

            else

            {

                var trimmed = codigoBarras.Trim();

                // A typed code must be 12 to 14 characters long and all digits. The check digit is
                // not verified.
                if (trimmed.Length != 12 && trimmed.Length != 13 && trimmed.Length != 14)

                {

                    return ResultadoOperacion<DtoProductoCatalogo>.Error(

                        $"El código de barras '{trimmed}' no tiene una longitud válida para EAN-13 (requiere 12, 13 o 14 dígitos; recibió {trimmed.Length}).",

                        codigoError: "CATALOGO_CODIGO_BARRAS_INVALIDO");

                }



                if (!trimmed.All(char.IsDigit))

                {

                    return ResultadoOperacion<DtoProductoCatalogo>.Error(

                        $"El código de barras '{trimmed}' contiene caracteres no numéricos. Solo se permiten dígitos.",

                        codigoError: "CATALOGO_CODIGO_BARRAS_NO_NUMERICO");

                }



                // Validar que el código no pertenezca ya a OTRO producto (excluyendo el producto actual)

                var existente = await _repositorioCatalogo.ObtenerProductoPorCodigoBarraAsync(trimmed);

                // The code is rejected if it is the main code of another product. Product ids are
                // compared case-insensitively.
                if (existente is not null && !string.Equals(existente.ProductoId, productoId, StringComparison.OrdinalIgnoreCase))

                {

                    return ResultadoOperacion<DtoProductoCatalogo>.Error(

                        $"El código de barras '{trimmed}' ya está en uso por el producto '{existente.Nombre}'. Debe ser único.",

                        codigoError: "CATALOGO_CODIGO_BARRAS_DUPLICADO");

                }



                // v3.5.9 multi-código: un código puede existir como ALTERNO en otro producto
                // (el múltiplo histórico 2x7501055300228) sin chocar con ObtenerProductoPorCodigoBarraAsync,

                // que solo mira la columna principal/legacy. Si es alterno de OTRO producto se rechaza;

                // si es alterno del MISMO producto (re-save del form) se acepta.

                var dueno = await _repositorioCatalogo.ObtenerProductoIdPorCodigoAlternoAsync(trimmed);

                // It is also rejected as an alternate code of another product, because the
                // main-code lookup above does not see alternates.
                if (!string.IsNullOrWhiteSpace(dueno) && !string.Equals(dueno, productoId, StringComparison.OrdinalIgnoreCase))

                {

                    return ResultadoOperacion<DtoProductoCatalogo>.Error(

                        $"El código de barras '{trimmed}' ya está registrado como alterno de otro producto. Debe ser único.",

                        codigoError: "CATALOGO_CODIGO_BARRAS_DUPLICADO");

                }

                // Si es alterno del MISMO producto y ya es su principal no hay nada que hacer.
                if (string.Equals(dueno, productoId, StringComparison.OrdinalIgnoreCase))
                {
                    var propio = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId);
                    // If the code is already this product's main code, the call returns early. It
                    // only drops the unfiltered list cache entry and notifies; other cache keys
                    // are left as they are.
                    if (propio != null && string.Equals(propio.CodigoBarraInterno, trimmed, StringComparison.OrdinalIgnoreCase))
                    {
                        var cacheKey0 = $"productos:null:null";
                        _cacheProductos.TryRemove(cacheKey0, out _);
                        _notificador?.NotificarCatalogoModificado();
                        return ResultadoOperacion<DtoProductoCatalogo?>.Ok(propio, "El código ya es el principal del producto.");
                    }
                }



                codigoFinal = trimmed;

            }



            var producto = await _repositorioCatalogo.AsignarCodigoBarrasAsync(productoId, codigoFinal);



            // The cache is cleared only when the repository returns the product. A null product is
            // still returned as success.
            if (producto is not null)

            {

                InvalidarCacheCatalogo();

            }



            return ResultadoOperacion<DtoProductoCatalogo?>.Ok(producto, $"Código de barras asignado: {codigoFinal}");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<DtoProductoCatalogo>.Error(

                $"Error al asignar código de barras: {ex.Message}",

                codigoError: "CATALOGO_ASIGNAR_CODIGO_BARRAS_ERROR");

        }

    }




    // ----------------------------------------------------------------




    /// <summary>

    /// Analiza un archivo CSV de catálogo sin escribir en la base de datos: detecta el delimitador

    /// y las columnas, valida cada fila y devuelve los productos válidos, los errores por línea

    /// y las sucursales disponibles para la importación.

    /// </summary>

    /// <param name="rutaArchivoCsv">Ruta completa del archivo CSV a analizar.</param>

    /// <returns>Resultado con el análisis de la importación o error.</returns>

    public async Task<ResultadoOperacion<DtoAnalisisImportacion>> AnalizarCatalogoCsvAsync(string rutaArchivoCsv)
    {
        if (_repositorioNegocio == null)
            return ResultadoOperacion<DtoAnalisisImportacion>.Error(
                "Repositorio de negocio no disponible",
                codigoError: "CSV_SERVICIO_NO_DISPONIBLE");

        // The file must exist before anything is read. A file with only a header line is rejected
        // afterwards.
        if (string.IsNullOrWhiteSpace(rutaArchivoCsv) || !File.Exists(rutaArchivoCsv))
            return ResultadoOperacion<DtoAnalisisImportacion>.Error(
                "Archivo CSV no encontrado",
                codigoError: "CSV_ARCHIVO_NO_ENCONTRADO");

        try
        {
            // Preparar entorno con columnas nuevas en Settings.db
            var (_, databasePath) = await PrepararImportacionAsync();
            _logger?.LogInformation("Analizando CSV desde {Ruta}", rutaArchivoCsv);

            var lineas = await LeerLineasArchivoAsync(rutaArchivoCsv);
            _logger?.LogInformation("AnalizarCatalogoCsv: {Lineas} líneas leídas", lineas.Length);
            if (lineas == null || lineas.Length < 2)
                return ResultadoOperacion<DtoAnalisisImportacion>.Error(
                    "El archivo CSV debe contener al menos encabezados y una fila de datos",
                    codigoError: "CSV_FORMATO_INVALIDO");

            // The header line alone decides the delimiter for the whole file.
            char delimitador = DetectarDelimitador(lineas[0]);
            var encabezados = DividirLineaCsv(lineas[0], delimitador);

            int idxCat = BuscarIndiceColumna(encabezados, "Categoría", "Categoria", "category");
            int idxSub = BuscarIndiceColumna(encabezados, "Subcategoría", "Subcategoria", "subcategory");
            int idxBarr = BuscarIndiceColumna(encabezados, "Código de barras", "Codigo de barras", "Código_de_barras", "barcode", "Codigo_barras");
            int idxSku = BuscarIndiceColumna(encabezados, "Código de proveedor", "Codigo de proveedor", "Código_de_proveedor", "SKU", "sku");
            int idxNom = BuscarIndiceColumna(encabezados, "Nombre", "nombre", "producto", "name");
            int idxDesc = BuscarIndiceColumna(encabezados, "Descripcion", "Descripción", "Description");
            int idxTipo = BuscarIndiceColumna(encabezados, "Tipo", "tipo", "type");
            int idxCosto = BuscarIndiceColumna(encabezados, "Costo", "Precio compra", "precio_compra", "hostage");
            int idxMayoreo = BuscarIndiceColumna(encabezados, "Mayoreo", "Precio", "precio_mayoreo");
            int idxPrecioVenta = BuscarIndiceColumna(encabezados, "Precio_Venta", "Precio venta", "precio_venta", "PrecioVenta");
            int idxInventario = BuscarIndiceColumna(encabezados, "Inventario", "inventario", "Inventario habilitado", "Maneja inventario");
            int idxMin = BuscarIndiceColumna(encabezados, "Stock mínimo", "Stock minimo", "stock_minimo", "StockMinimo");
            int idxMax = BuscarIndiceColumna(encabezados, "Stock máximo", "Stock maximo", "stock_maximo");
            int idxSync = BuscarIndiceColumna(encabezados, "Sincronizado", "Synchronizado", "synchronizado");
            int idxLastSync = BuscarIndiceColumna(encabezados, "Última sincronización", "Ultima sincronizacion", "última_sincronización");
            // Detección de columnas opcionales para preservar campos en UPSERT
            int idxInhabilitarVenta = BuscarIndiceColumna(encabezados, "InhabilitarVenta", "Inhabilitar_Venta", "Inhabilitar venta");
            int idxSegunPeso = BuscarIndiceColumna(encabezados, "SegunPeso", "Segun_Peso", "Segun peso");
            int idxLogo = BuscarIndiceColumna(encabezados, "LOGO_PNG", "LogoRutaFisica", "Logo_Ruta_Fisica", "LOGO");
            int idxTexto = BuscarIndiceColumna(encabezados, "Nombre en pantalla", "NombreEnPantalla", "NombreCorto", "Nombre_Corto", "Texto2");
            int idxDiv = BuscarIndiceColumna(encabezados, "División", "Division", "DIVISION");
            _logger?.LogInformation("CSV maneja inventario={Inv}", idxInventario);

            // Cuando el CSV NO trae columna de inventario, los productos nuevos del CSV deben
            // crearse con ManejaInventario=0 (no descontables). La columna Stock = 0 del CSV
            // es un valor por defecto del layout exportado, no una instrucción de inventario.
            bool csvManejaInventario = idxInventario >= 0;

            var validos = new List<DtoggProductoCsv>();
            var erroresRegistros = new List<DtoErrorImportacion>();
            int totalProcessed = 0;

            for (int i = 1; i < lineas.Length; i++)
            {
                var linea = lineas[i];
                if (string.IsNullOrWhiteSpace(linea)) continue;

                var valores = DividirLineaCsv(linea, delimitador);
                _logger?.LogDebug("Línea {N} parseada, {C} columnas", i + 1, valores.Count);
                // A row with no cell at the name's index is recorded as an error with a 1-based
                // line number (i + 1, counting the header as line 1).
                if (valores.Count <= idxNom) { erroresRegistros.Add(new DtoErrorImportacion { NumeroLinea = i + 1, MensajeError = "Fila con columnas insuficientes", ValorFila = linea.Trim() }); _logger?.LogWarning("Línea {N}: columnas insuficientes ({C}/{I})", i + 1, valores.Count, idxNom); continue; }

                string nombre = ObtenerValorColumna(valores, idxNom);
                if (string.IsNullOrWhiteSpace(nombre)) { erroresRegistros.Add(new DtoErrorImportacion { NumeroLinea = i + 1, MensajeError = "Nombre es requerido", ValorFila = linea.Trim() }); continue; }

                // Rows that reach this point have a name. They are counted as processed even if a
                // later check rejects them.
                totalProcessed++;

                string? codigoBarras = NormalizarCodigo(idxBarr >= 0 ? ObtenerValorColumna(valores, idxBarr) : null!);
                string? codigoSku = NormalizarCodigo(idxSku >= 0 ? ObtenerValorColumna(valores, idxSku) : null!);
                string categoria = idxCat >= 0 ? ObtenerValorColumna(valores, idxCat) : string.Empty;
                string tipoTexto = idxTipo >= 0 ? ObtenerValorColumna(valores, idxTipo) : string.Empty;
                string? costoTexto = idxCosto >= 0 ? ObtenerValorColumna(valores, idxCosto) : null; if (costoTexto != null) costoTexto = costoTexto.Replace("$", "").Replace(" ", "").Trim();
                string? precioMayoreoTexto = idxMayoreo >= 0 ? ObtenerValorColumna(valores, idxMayoreo) : null; if (precioMayoreoTexto != null) precioMayoreoTexto = precioMayoreoTexto.Replace("$", "").Replace(" ", "").Trim();
                string? precioVentaTexto = idxPrecioVenta >= 0 ? ObtenerValorColumna(valores, idxPrecioVenta) : null; if (precioVentaTexto != null) precioVentaTexto = precioVentaTexto.Replace("$", "").Replace(" ", "").Trim();
                string? barTexto = idxBarr >= 0 ? ObtenerValorColumna(valores, idxBarr) : null;

                // The logo column is read as an integer. A positive value marks the row as a paid
                // service. Text that does not parse, or a missing column, leaves esSvc at 0.
                int.TryParse(idxLogo >= 0 ? ObtenerValorColumna(valores, idxLogo) : null, out var esSvc);

                // A row is a service if the logo column holds a positive number or if the type
                // text contains "servicio" or "service" after accent and case normalisation.
                bool esServicioCsv = esSvc > 0 || NormalizarTexto(tipoTexto).Contains("servicio") || NormalizarTexto(tipoTexto).Contains("service");
                bool tieneCodigoBarras = !string.IsNullOrWhiteSpace(codigoBarras) || !string.IsNullOrWhiteSpace(barTexto);
                // No rechazar por falta de código de barras si el tipo es SERVICIO o es un servicio pagado
                if (!esServicioCsv && !tieneCodigoBarras && esSvc <= 0) { erroresRegistros.Add(new DtoErrorImportacion { NumeroLinea = i + 1, MensajeError = "Código de barras inválido o no reconocido", ValorFila = linea.Trim() }); continue; }

                // Internal code priority: supplier SKU, then barcode, then for services "SVC-"
                // plus the first six characters of the name with spaces removed, upper-cased.
                // Example: "Corte de pelo" becomes "SVC-CORTED". Two service names sharing those
                // six characters produce the same code.
                string? codigoInterno = !string.IsNullOrWhiteSpace(codigoSku) ? codigoSku :
                    !string.IsNullOrWhiteSpace(codigoBarras) ? codigoBarras :
                    (esServicioCsv || esSvc > 0 ? $"SVC-{nombre.Substring(0, Math.Min(6, nombre.Length)).Replace(" ", "").ToUpperInvariant()}" : null);
                if (string.IsNullOrWhiteSpace(codigoInterno)) { erroresRegistros.Add(new DtoErrorImportacion { NumeroLinea = i + 1, MensajeError = "Código interno no determinado", ValorFila = linea.Trim() }); continue; }

                // A row typed as a service always gets cost 0. A paid-service row (esSvc > 0) also
                // gets cost 0 and costoTexto "0", so CostoRequiereRevision stays false for it.
                bool parsedCosto = decimal.TryParse(costoTexto, out var costoLeido); decimal? costo = costoLeido; if (esServicioCsv) costo = 0m; else if (esSvc > 0) { costo = 0m; costoTexto = "0"; }
                bool parsedPVenta = decimal.TryParse(precioVentaTexto, out var precioVenta); if (esServicioCsv) precioVenta = 0m;

                // Heurística: si el costo contiene la mayoría de los caracteres de precioVenta, significa
                // que la columna "Precio_Venta" del CSV estaba vacía y el parser mapeó a costo al campo equivocado.
                // Ej: Costo="11101" debe ser PrecioVenta=111.01 y Costo=null.
                if (parsedCosto && parsedPVenta)
                {
                    // Both amounts are turned into digit strings with two fixed decimals and no
                    // point, so 25 becomes "2500" and 111.01 becomes "11101".
                    var costoStr = costo.Value.ToString("F2").Replace(".", "");
                    var precioStr = precioVenta.ToString("F2").Replace(".", "");
                    // Heuristic for a shifted column: if the digits of the cost contain the whole
                    // part of the sale price, the cost is taken as the real sale price and the
                    // cost is dropped. Example: cost 11101 and price 111.01 give costStr "1110100"
                    // and precioStr "11101". The prefix "111" is found in costStr, so the sale
                    // price becomes 11101 and the cost becomes null. Prices with fewer than three
                    // digits in F2 form are never checked.
                    if (precioStr.Length >= 3 && costoStr.TrimStart('0').Replace(".", "").Contains(precioStr[..(precioStr.Length - 2)]))
                    {
                        precioVenta = costo.Value;
                        costo = null;
                    }
                }

                bool parsedMayoreo = decimal.TryParse(precioMayoreoTexto, out var mayoreoLeido); decimal? precioMayoreo = mayoreoLeido;

                // CSV exportado desde la propia app llega con el precio formateado
                // (por ej. "$25.00" -> Costo="25.00", Mayoreo="15.00"). A diferencia del
                // parseo inicial se ACEPTAN negativos y decimales: se conservan y se marcan
                // CostoRequiereRevision=1 para que el operador los revise desde el catálogo.
                bool costoInvInvalido = parsedCosto && costo < 0m;
                bool mayoreoInvInvalido = parsedMayoreo && precioMayoreo < 0m;

                // Negativos y decimales extraños -> editar (misma regla que en el parseo inicial).
                if (costoInvInvalido) { costo = null; }
                if (mayoreoInvInvalido) { precioMayoreo = null; }
                bool precioVentaVacio = string.IsNullOrWhiteSpace(precioVentaTexto);
                // Service rows skip the sale-price validity check, because their price was forced
                // to 0. Even so, an empty sale-price text still rejects any row, services
                // included.
                bool precioVentaInvalido = !esServicioCsv && (!parsedPVenta || precioVenta <= 0m);
                if (precioVentaVacio || precioVentaInvalido)
                {
                    _logger?.LogInformation("Len{L} fila={F}", precioVentaTexto?.Length ?? 0, string.Join(",", valores.Take(6)));
                    erroresRegistros.Add(new DtoErrorImportacion
                    {
                        NumeroLinea = i + 1,
                        MensajeError = precioVentaVacio
                            ? $"Precio de venta vacío para '{valores[idxNom]}'"
                            : $"Precio de venta inválido '{precioVentaTexto}' para '{valores[idxNom]}'",
                        ValorFila = linea.Trim()
                    });
                    continue;
                }
                var productoCsv = new DtoggProductoCsv();
                productoCsv.CodigoInterno = codigoInterno.Trim();
                productoCsv.CodigoBarra = codigoBarras?.Trim();
                productoCsv.CodigoSku = codigoSku?.Trim();
                productoCsv.Nombre = nombre.Trim();
                productoCsv.NombreCorto = ObtenerValorColumna(valores, idxTexto)?.Trim();
                int.TryParse(ObtenerValorColumna(valores, idxDiv) ?? "0", out var bitDiv); productoCsv.DivisionPadreId = bitDiv > 0 ? bitDiv : null;
                productoCsv.Descripcion = idxDesc >= 0 ? ObtenerValorColumna(valores, idxDesc)?.Trim() : null;
                productoCsv.CategoriaPadreNombre = categoria.Trim();
                productoCsv.SubCategoriaOCategoriaNombre = idxSub >= 0 ? ObtenerValorColumna(valores, idxSub)?.Trim() : null;
                // Mapping from type text to ItemTipoClave: services give "SERV", "reventa" gives
                // "R1", "insumo" gives "IP", "interno" gives "S", and anything else, including
                // empty, gives "R1". The checks run in that order, so the first keyword found
                // wins.
                productoCsv.ItemTipoClave = esSvc > 0 || esServicioCsv ? "SERV" : (NormalizarTexto(tipoTexto).Contains("reventa") ? "R1" : (NormalizarTexto(tipoTexto).Contains("insumo") ? "IP" : (NormalizarTexto(tipoTexto).Contains("interno") ? "S" : "R1")));
                productoCsv.Costo = costo; productoCsv.PrecioVenta = precioVenta; productoCsv.PrecioMayoreo = precioMayoreo; // T1 (costo)
                productoCsv.CostoRequiereRevision = string.IsNullOrWhiteSpace(costoTexto) || costoInvInvalido;
                productoCsv.MayoreoRequiereRevision = mayoreoInvInvalido;
                // Wholesale selling is enabled only when the wholesale price is valid, positive
                // and strictly below the sale price.
                productoCsv.VenderAlPorMayor = (mayoreoInvInvalido == false && precioMayoreo > 0m && precioVenta > precioMayoreo) ? 1 : 0; // T3 (costo)
                // Services and paid services never manage inventory. Without an inventory column
                // every row gets 0. With one, the parsed integer is used, and text that does not
                // parse also gives 0.
                int.TryParse(idxInventario >= 0 ? ObtenerValorColumna(valores, idxInventario) : null, out var csvManejaInv); productoCsv.ManejaInventario = esServicioCsv ? 0 : (esSvc > 0 ? 0 : csvManejaInventario ? csvManejaInv : 0);
                // Minimum stock is at least 1. A missing column, unparsable text, zero or a
                // negative value all become 1.
                int.TryParse(ObtenerValorColumna(valores, idxMin) ?? (idxMin >= 0 ? "0" : "1"), out var valorMin); productoCsv.StockMinimo = (valorMin <= 0) ? 1 : valorMin;
                int.TryParse(idxMax >= 0 ? ObtenerValorColumna(valores, idxMax) : "0", out var valorMax); productoCsv.StockMaximo = valorMax; productoCsv.Sincronizado = 0;
                // When the CSV has no last-sync column, the current UTC time is stored in the
                // "yyyy-MM-dd HH:mm:ss" format.
                if (idxLastSync >= 0) productoCsv.UltimaSincronizacion = ObtenerValorColumna(valores, idxLastSync)?.Trim(); else productoCsv.UltimaSincronizacion = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                // T2 (costo): BD ignora el IVA; queda guardado para que el operador lo vea/ajuste
                productoCsv.TasaIvaCsv = string.IsNullOrWhiteSpace(ObtenerValorColumna(valores, idxTexto)) ? null : ObtenerValorColumna(valores, idxTexto)?.Trim();

                validos.Add(productoCsv);
            }

            // Lote diagnóstico: primeras 5 filas para inspección del campo Inventario
            _logger?.LogInformation("Análisis sucursales — Encabezados: {Enc}", string.Join(" | ", encabezados));
            _logger?.LogInformation("Análisis sucursales — Mapeo columnas: Stock={Stk} Min={Min} Sincronizado={Sync}", idxInventario, idxMin, idxSync);

            var sucursales = await _repositorioNegocio.ObtenerSucursalesAsync();
            var sucursalesVisual = new List<DtoPreviaSucursal>();

            // Branches are listed for the preview only when the repository returns at least one.
            if (sucursales.Valor != null && sucursales.Valor.Count > 0)

            {

                sucursalesVisual = sucursales.Valor.Select(s => new DtoPreviaSucursal

                {

                    IdOriginal = s.SucursalId,

                    Nombre = s.Nombre

                }).ToList();

                

                for (int k = 0; k < Math.Min(5, validos.Count); k++)
                {
                    var pc = validos[k];
                    _logger?.LogInformation("Análisis sucursales — Borrador fila {K}: Nombre={Nom} Stock={Stk}/{Min}/{Sync}", k, pc.Nombre, pc.ManejaInventario, pc.StockMinimo, pc.Sincronizado);
                }
            }

            return ResultadoOperacion<DtoAnalisisImportacion>.Ok(new DtoAnalisisImportacion

            {

                Productos = validos,

                Errores = erroresRegistros,

                Sucursales = sucursalesVisual,

                TotalLineasArchivo = lineas.Length - 1,

                RegistrosProcesados = totalProcessed

            }, "Análisis completado exitosamente.");

        }

        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error en AnalizarCatalogoCsvAsync");
            return ResultadoOperacion<DtoAnalisisImportacion>.Error(
                $"Error al analizar CSV: {ex.Message}",
                codigoError: "CSV_ANALISIS_ERROR");
        }
    }

    public async Task<ResultadoOperacion<DtoResultadoImportacion>> AplicarImportacionConfirmadaAsync(
        List<DtoItemImportacionAnalizado> items)
    {
        try
        {
            var (dataDir, databasePath) = await PrepararImportacionAsync();
            // The database is initialised at the resolved path before the bulk insert. A null path
            // leaves the repository on its default location.
            await _repositorioCatalogo!.InicializarBaseDatosAsync(databasePath);

            var sucrRes = await _repositorioNegocio!.ObtenerSucursalesAsync();
            var sucursales = sucrRes.Valor ?? new List<Sucursal>();
            var productosAdicionales = new List<DtoggProductoCsv>();
            // Items marked Descartar are skipped. Every other item is copied field by field into
            // the bulk-insert list.
            foreach (var item in items.Where(i => i.EstadoImportacion != EstadoImportacionProducto.Descartar))
            {
                int? divIdCheck = null;
                // A digit at index 5 of the system category id is read as a division number. Ids
                // shorter than six characters, or with a non-digit there, give no division.
                if (!string.IsNullOrWhiteSpace(item.CategoriaIdSistema) && item.CategoriaIdSistema.Length >= 6 && char.IsDigit(item.CategoriaIdSistema[5]))
                    divIdCheck = item.CategoriaIdSistema[5] - '0';
                // The assigned category row is only set when the division digit is above 0. It is
                // then the first three characters of the id plus characters 3 and 4 re-formatted
                // as two digits. Example: "CAT071..." with a digit at index 5 gives "CAT07".
                productosAdicionales.Add(new DtoggProductoCsv
                {
                    CodigoInterno = item.ProductoFuenteCsv.CodigoInterno,
                    CodigoBarra = item.ProductoFuenteCsv.CodigoBarra,
                    CodigoSku = item.ProductoFuenteCsv.CodigoSku,
                    Nombre = item.ProductoFuenteCsv.Nombre,
                    NombreCorto = item.ProductoFuenteCsv.NombreCorto,
                    DivisionPadreId = item.ProductoFuenteCsv.DivisionPadreId,
                    Descripcion = item.ProductoFuenteCsv.Descripcion,
                    CategoriaPadreNombre = item.ProductoFuenteCsv.CategoriaPadreNombre,
                    SubCategoriaOCategoriaNombre = item.ProductoFuenteCsv.SubCategoriaOCategoriaNombre,
                    IdFilaCategoriaAsignado = !string.IsNullOrWhiteSpace(item.CategoriaIdSistema) && divIdCheck > 0 ?
                        (item.CategoriaIdSistema.Length >= 6 ? item.CategoriaIdSistema.Substring(0, 5).Substring(0, 3) + ((item.CategoriaIdSistema.Substring(0, 5)[3] - '0') * 10 + (item.CategoriaIdSistema.Substring(0, 5)[4] - '0')).ToString("D2") : null) : null,
                    PrecioVenta = item.ProductoFuenteCsv.PrecioVenta,
                    Costo = item.ProductoFuenteCsv.Costo,
                    PrecioMayoreo = item.ProductoFuenteCsv.PrecioMayoreo,
                    VenderAlPorMayor = item.ProductoFuenteCsv.VenderAlPorMayor,
                    ManejaInventario = item.ProductoFuenteCsv.ManejaInventario,
                    StockMinimo = item.ProductoFuenteCsv.StockMinimo,
                    StockMaximo = item.ProductoFuenteCsv.StockMaximo,
                    Sincronizado = item.ProductoFuenteCsv.Sincronizado,
                    Pesable = item.ProductoFuenteCsv.Pesable,
                    UltimaSincronizacion = item.ProductoFuenteCsv.UltimaSincronizacion,
                    ItemTipoClave = item.ProductoFuenteCsv.ItemTipoClave,
                    CostoRequiereRevision = item.ProductoFuenteCsv.CostoRequiereRevision,
                    MayoreoRequiereRevision = item.ProductoFuenteCsv.MayoreoRequiereRevision, // T2 (costo)
                    TasaIvaCsv = item.ProductoFuenteCsv.TasaIvaCsv // T2 (costo)
                });
            }

            var importOrch = new ImportOrchestrator(
                databasePath: databasePath,
                productos: productosAdicionales.ToList(),
                sucursales: sucursales.ToList(),
                sucursalesSeleccionadas: null,
                existentes: new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                dataDir: dataDir,
                productoRepo: _repositorioCatalogo);

            importOrch._csvDir = Path.GetDirectoryName(dataDir);
            await importOrch.BulkInsertBatchAsync();
            var resultado = new DtoResultadoImportacion
            {
                CantidadImportados = importOrch._importados,
                Errores = importOrch._errores
            };

            // Cached stock is recalculated for all products after the insert, and then the list
            // cache is cleared, so lists read afterwards reflect the new rows.
            await _repositorioCatalogo!.RecalcularStockCacheTodosLosProductosAsync();
            InvalidarCacheCatalogo();

            // Tras importar: conectar imágenes del CSV a productos
            try
            {
                var logosDir = _dataLogosDirCached ?? Path.Combine(dataDir, "Logos");
                Directory.CreateDirectory(logosDir);

                // Image folders are tried in this order, and the first one that exists is the only
                // source used.
                var posibles = new[]
                {
                    Path.Combine(dataDir, "Imagenes"),
                    Path.Combine(dataDir, "Imágenes"),
                    Path.Combine(importOrch._csvDir ?? string.Empty, "Imagenes")
                };

                string? origen = null;
                foreach (var p in posibles)
                    if (Directory.Exists(p)) { origen = p; break; }

                int imagenesMovidas = 0;
                int linksActualizados = 0;

                if (origen is not null)
                {
                    var archivosImagen = Directory.GetFiles(origen, "*.*")
                        .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                                 || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                                 || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                                 || f.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                        .ToArray();

                    foreach (var rutaOrigen in archivosImagen)
                    {
                        var nombre = Path.GetFileName(rutaOrigen);
                        var nombreSinExt = Path.GetFileNameWithoutExtension(nombre);

                        // 1) Buscar producto por coincidencia de código de barras o SKU
                        var producto = await _repositorioCatalogo.ObtenerProductoPorCodigoBarraAsync(nombreSinExt)
                                    ?? await _repositorioCatalogo.ObtenerProductoPorSkuAsync(nombreSinExt);

                        if (producto is null)
                            continue;

                        // 2) Determinar sucursal destino
                        var sucursalId = sucursales.FirstOrDefault(s => s.Activa)?.SucursalId ?? sucursales.FirstOrDefault()?.SucursalId;

                        if (string.IsNullOrWhiteSpace(sucursalId))
                            continue;

                        // 3) Crear carpeta por sucursal y mover archivo
                        var destDir = Path.Combine(logosDir, sucursalId);
                        Directory.CreateDirectory(destDir);

                        var destino = Path.Combine(destDir, nombre);
                        var ext = Path.GetExtension(nombre);
                        var nombreBase = Path.GetFileNameWithoutExtension(nombre);

                        // An existing file of the same name is not overwritten. A UTC timestamp is
                        // added to the new file's name instead.
                        if (File.Exists(destino))
                        {
                            var ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                            destino = Path.Combine(destDir, nombreBase + "_" + ts + ext);
                        }

                        // The file is moved, not copied, so a repeated import finds no image
                        // already handled in the source folder.
                        File.Move(rutaOrigen, destino);
                        imagenesMovidas++;

                        // 4) Actualizar campo LogoLocalPath (1 sola vez por producto)
                        var rutaRelativa = $"logos/{sucursalId}/{Path.GetFileName(destino)}";

                        if (await _repositorioCatalogo.ActualizarEstadoProductoAsync(producto.ProductoId, producto.Activo, rutaRelativa))
                            linksActualizados++;
                    }
                }

                // Refrescar lista de productos si hubo actualizaciones
                if (linksActualizados > 0)
                    InvalidarCacheCatalogo();
            }
            catch
            {
                // Silencioso: no fallar la importación por errores en el paso de imágenes
            }

            return ResultadoOperacion<DtoResultadoImportacion>.Ok(resultado, $"Importación finalizada correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<DtoResultadoImportacion>.Error($"Error al aplicar la importación: {ex.Message}", codigoError: "CSV_COMMIT_ERROR");
        }
    }




    // ----------------------------------------------------------------

    public async Task<ResultadoOperacion<string>> GenerarPlantillaImportacionAsync(string rutaDestino)

    {

        try

        {

            var csv = new System.Text.StringBuilder();

            csv.AppendLine("Categorías;Subcategorías;Código de barras;Código de proveedor;Nombre;Nombre en pantalla;División;Descripción;Tipo;Costo;Precio_Venta;Mayoreo;Inventario;Stock mínimo;Stock máximo;Sincronizado;Última sincronización");
            csv.AppendLine(";;;;Ejemplo Producto;Ejemplo OFF;0;Ejemplo;R1;10.00;15.00;0;0;1;0;0;0");
            await File.WriteAllTextAsync(rutaDestino, csv.ToString());
            return ResultadoOperacion<string>.Ok(rutaDestino, "Plantilla generada exitosamente.");

        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Error($"Error al generar plantilla: {ex.Message}", codigoError: "PLANTILLA_GENERACION_ERROR");
        }
    }
}
