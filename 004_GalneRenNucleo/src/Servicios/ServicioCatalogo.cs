using System.Collections.Concurrent;

using System.Globalization;

using System.IO;

using Microsoft.Extensions.Logging;

using GalneRen.Nucleo.Contratos;

using GalneRen.Nucleo.Dominio.DTOs;

using GalneRen.Nucleo.Dominio.Entidades;

using GalneRen.Nucleo.Resultados;

using GalneRen.Nucleo.Utilidades;



namespace GalneRen.Nucleo.Servicios;



/// <summary>

/// Implementación del servicio de catálogo que orquesta operaciones de productos y categorías.

/// Gestiona permisos de acceso, validación de datos y coordinación con el repositorio.

/// Implementa caching de respuestas con invalidación automática por notificaciones de cambios.

/// </summary>

public partial class ServicioCatalogo : IServicioCatalogo

{

    private readonly IRepositorioCatalogo _repositorioCatalogo;

    private readonly IAppSesion _appSesion;

    private readonly IRepositorioNegocio _repositorioNegocio;

    private readonly IRepositorioUnidadMedida _repositorioUnidadMedida;

    private readonly IServicioNotificacionCambios? _notificador;

    private readonly IServicioFolio? _servicioFolio;

    private readonly IRepositorioImpuesto? _repositorioImpuesto;

    private readonly IRepositorioPreferencias? _repositorioPreferencias;

    private readonly IRepositorioTipoEmpaque? _repositorioTipoEmpaque;

    private readonly IRepositorioListasPrecio? _repositorioListas;

    private readonly ILogger<ServicioCatalogo>? _logger;



    // Cache en memoria con expiración automática de 5 minutos

    private readonly ConcurrentDictionary<string, (DateTime timestamp, List<DtoProductoCatalogo> datos)> _cacheProductos = new(StringComparer.OrdinalIgnoreCase);

    



    /// <summary>

    /// Constructor del servicio. Inyecta el repositorio, sesión y dependencias de infraestructura.

    /// </summary>

    public ServicioCatalogo(

        IRepositorioCatalogo repositorioCatalogo,

        IAppSesion appSesion,

        IRepositorioNegocio? repositorioNegocio = null,

        IRepositorioUnidadMedida? repositorioUnidadMedida = null,

        IServicioNotificacionCambios? notificador = null,

        IServicioFolio? servicioFolio = null,
        IRepositorioImpuesto? repositorioImpuesto = null,
        IRepositorioPreferencias? repositorioPreferencias = null,
        IRepositorioTipoEmpaque? repositorioTipoEmpaque = null,
        IRepositorioListasPrecio? repositorioListas = null,
        ILogger<ServicioCatalogo>? logger = null)

    {

        _repositorioCatalogo = repositorioCatalogo;

        _appSesion = appSesion;

        _repositorioNegocio = repositorioNegocio;

        _repositorioUnidadMedida = repositorioUnidadMedida;

        _notificador = notificador;

        _servicioFolio = servicioFolio;
        _repositorioImpuesto = repositorioImpuesto;
        _repositorioPreferencias = repositorioPreferencias;
        _repositorioTipoEmpaque = repositorioTipoEmpaque;
        _repositorioListas = repositorioListas;
        _logger = logger;



        // Suscribirse a cambios de catálogo para invalidar cache automáticamente

        if (_notificador != null)

        {

            _notificador.CatalogoModificado += AlModificarseCatalogo;

        }

    }



    /// <summary>

    /// Invalida el cache de catálogo manualmente. Útil después de cambios batch.

    /// </summary>

    public void InvalidarCacheCatalogo()

    {

        // The whole list cache is cleared, not only the changed filter, and a change is always
        // notified. Callers that also notify on their own therefore send two notifications.
        _cacheProductos.Clear();

        _notificador?.NotificarCatalogoModificado();

    }



    /// <summary>

    /// Lista todas las categorías de productos disponibles en el catálogo.

    /// </summary>

    /// <returns>Resultado con colección de categorías o error.</returns>

    public async Task<ResultadoOperacion<IEnumerable<Categoria>>> ListarCategoriasAsync()

    {

        try

        {

            var (negocioId, _) = await ObtenerNegocioSucursalActivosAsync();
            var categorias = await _repositorioCatalogo.ListarCategoriasAsync(negocioId);

            return ResultadoOperacion<IEnumerable<Categoria>>.Exito(categorias, "Categorías obtenidas exitosamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<IEnumerable<Categoria>>.Falla(

                $"Error al listar categorías: {ex.Message}", "CATALOGO_LISTAR_CATEGORIAS_ERROR");

        }

    }

    /// <summary>
    /// Lista categorías y aplica la visibilidad actual del módulo POS.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<Categoria>>> ListarCategoriasPosAsync()
    {
        try
        {
            var (negocioId, _) = await ObtenerNegocioSucursalActivosAsync();
            var categorias = await _repositorioCatalogo.ListarCategoriasPosAsync(negocioId);
            return ResultadoOperacion<IEnumerable<Categoria>>.Exito(categorias, "Categorías POS obtenidas exitosamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IEnumerable<Categoria>>.Falla(
                $"Error al listar categorías para POS: {ex.Message}", "CATALOGO_LISTAR_CATEGORIAS_POS_ERROR");
        }
    }



    /// <summary>
    /// Lista los envases activos (AceptaRetorno) para descuento de retornables.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarEnvasesAsync(string? sucursalId = null)
    {
        try
        {
            var (negocioId, sucursalActivaId) = await ObtenerNegocioSucursalActivosAsync();
            var envases = await _repositorioCatalogo.ListarEnvasesAsync(negocioId, sucursalId ?? sucursalActivaId);
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(envases, "Envases obtenidos exitosamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(
                $"Error al listar envases: {ex.Message}", "CATALOGO_LISTAR_ENVASES_ERROR");
        }
    }

    /// <summary>
    /// Busca productos por término de búsqueda.
    /// </summary>
    /// <param name="termino">Término a buscar (nombre, SKU o código de barras).</param>
    /// <param name="categoriaId">Filtro opcional por categoría.</param>
    /// <param name="sucursalId">Filtro opcional por sucursal.</param>
    /// <param name="soloDisponiblesParaVenta">Si es true, filtra productos con precio y no inhabilitados.</param>
    /// <param name="limite">Cantidad máxima de resultados.</param>
    /// <returns>Resultado con productos que coinciden con el término de búsqueda.</returns>
    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> BuscarProductosAsync(
        string termino,
        string? categoriaId = null,
        string? sucursalId = null,
        bool soloDisponiblesParaVenta = false,
        int limite = 25)

    {

        try

        {

            var (negocioId, sucursalActivaId) = await ObtenerNegocioSucursalActivosAsync();
            var productos = await _repositorioCatalogo.BuscarProductosAsync(termino, negocioId, sucursalId ?? sucursalActivaId, categoriaId, limite, soloDisponiblesParaVenta);

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(productos, "Búsqueda completada exitosamente.");

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(

                $"Error al buscar productos: {ex.Message}", "CATALOGO_BUSCAR_PRODUCTOS_ERROR");

        }

    }



    /// <summary>

    /// Alterna el estado de favorito de un producto. Invalida el cache tras operación exitosa.

    /// PROTECCIÓN: Rechazada si el producto está INACTIVO o tiene InhabilitarVenta = 1.

    /// </summary>

    /// <param name="productoId">Identificador del producto.</param>

    /// <returns>Resultado con el nuevo estado del favorito [true=favorito, false=no favorito] o error.</returns>

    public async Task<ResultadoOperacion<bool>> AlternarFavoritoAsync(string productoId)

    {

        try

        {

            // Validar estado del producto antes de permitir toggle favorito

            var productoEnBD = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, (await ObtenerNegocioSucursalActivosAsync()).SucursalId);

            if (productoEnBD == null)

                return ResultadoOperacion<bool>.Falla("Producto no encontrado", "FAVORITO_PRODUCTO_NO_ENCONTRADO");



            // Favourite toggling is refused for inactive products and for products with sales
            // disabled.
            if (!productoEnBD.Activo)

                return ResultadoOperacion<bool>.Falla("No se puede marcar como favorito un producto INACTIVO", "FAVORITO_PRODUCTO_INACTIVO");



            if (!productoEnBD.DisponibleParaVenta)

                return ResultadoOperacion<bool>.Falla("No se puede marcar como favorito un producto deshabilitado para venta", "FAVORITO_PRODUCTO_INHABILITADO");



            var resultado = await _repositorioCatalogo.AlternarFavoritoAsync(productoId);

            // The cache is cleared only when the repository reports a true value.
            if (resultado)

            {

                InvalidarCacheCatalogo(); // Invalida cache de ListarProductosAsync

            }

            return resultado
                ? ResultadoOperacion<bool>.Exito(!productoEnBD.EsFavorito, "Favorito actualizado.")
                : ResultadoOperacion<bool>.Falla("No se pudo actualizar el favorito.", CodigosError.ProductoNoEncontrado);

        }

        catch (Exception ex)

        {

            return ResultadoOperacion<bool>.Falla(

                $"Error al alternar favorito: {ex.Message}", "CATALOGO_ALTERNAR_FAVORITO_ERROR");
        }
    }

    /// <summary>
    /// Actualiza el costo de una receta (producto con TipoItem='S') y recalcula su CostoValor
    /// desde CantidadBase * CostoPromedioInsumo actual de cada receta.
    /// No toca el stock ni la MateriaPrima.
    /// El historial queda en operaciones previas (registradas contra el costo en su momento).
    /// </summary>
    /// <param name="productoId">ID de la receta a actualizar.</param>
    /// <param name="nuevoCosto">Costo unitario actual de la materia prima.</param>
    /// <returns>Operación exitosa o error.</returns>
    public async Task<ResultadoOperacion<bool>> ActualizarCostoRecetaAsync(
        string productoId,
        decimal nuevoCosto)
    {
        try
        {
            // Validar que el producto sea receta (TipoItem='S')
            var (_, sucursalId) = await ObtenerNegocioSucursalActivosAsync();
            var producto = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, sucursalId);
            if (producto == null)
                return ResultadoOperacion<bool>.Falla("Producto no encontrado.", "PRODUCTO_NO_ENCONTRADO");

            // Products whose internal code or SKU starts with "SVC-" are refused before the recipe
            // check. That prefix is the one the CSV analysis gives to services.
            if (producto.CodigoInterno?.StartsWith("SVC-") == true || producto.Sku.StartsWith("SVC-"))
                return ResultadoOperacion<bool>.Falla("Los servicios pagados no manejan costo.", "SERVICIO_SIN_COSTO");

            if (!producto.EsCompuesto)
                return ResultadoOperacion<bool>.Falla("Solo se puede actualizar el costo de productos tipo Receta.", "PRODUCTO_NO_ES_RECETA");

            var costoCentavos = ManejadorMonedaGalneRen.APrecioCentavos(nuevoCosto);
            var resultado = await _repositorioCatalogo.ActualizarCostosYPrecioAsync(productoId, sucursalId, costoCentavos, costoCentavos);
            if (resultado)
            {
                InvalidarCacheCatalogo();
                _notificador?.NotificarCatalogoModificado();
            }
            return resultado
                ? ResultadoOperacion<bool>.Exito(true, "Costo de receta actualizado.")
                : ResultadoOperacion<bool>.Falla("No se pudo actualizar el costo de la receta.", CodigosError.ProductoNoEncontrado);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error al actualizar costo de receta: {ex.Message}", "CATALOGO_ACTUALIZAR_COSTO_RECETA_ERROR");
        }
    }

    // ==================== IMPORTACIÓN CSV ====================
    public async Task<ResultadoOperacion<DtoResultadoImportacion>> ImportarCatalogoCsvAsync(string rutaArchivoCsv)

    {

        // Import directo retirado: este método legacy quedó obsoleto por el pipeline
        // nuevo (AnalizarCatalogoCsvAsync → confirmar categorías COMPONENTE/NOTA/ARCHIVO
        // → AplicarImportacionConfirmadaAsync), que valida falta/missing y crea los
        // registros del catálogo padre. No se extrae la implementación: se remite al
        // flujo vigente para no volver a abrir la ruta insegura.
        return await Task.FromResult(ResultadoOperacion<DtoResultadoImportacion>.Falla(
            "La importación directa está retirada. Use el flujo de análisis e importación unificado.", "IMPORTAR_CSV_RETIRADO"));
    }
    // ==================== UTILIDADES DE IMPORTACIÓN CSV ====================
    private async Task<string[]> LeerLineasArchivoAsync(string ruta) { System.Diagnostics.Debug.WriteLine($"[CSV] Leyendo archivo: {ruta}"); try { var todas = System.IO.File.ReadAllLines(ruta); System.Diagnostics.Debug.WriteLine($"[CSV] Lineas leidas: {todas.Length}"); return todas; } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[CSV] Error leyendo: {ex.Message}"); return Array.Empty<string>(); } }
    /// <summary>
    /// The delimiter is chosen by counting commas, semicolons and tabs outside quotes. Tab wins
    /// only when it strictly outnumbers both others, and semicolon only when it strictly outnumbers
    /// commas. Ties, and an empty header, fall back to comma.
    /// </summary>
    private static char DetectarDelimitador(string linea) { if (string.IsNullOrWhiteSpace(linea)) return ','; int comas=0,puntosYComa=0,tabuladores=0; bool entreComillas=false; for(int i=0;i<linea.Length;i++){char c=linea[i];if(c=='"')entreComillas=!entreComillas;else if(!entreComillas){if(c==',')comas++;else if(c==';')puntosYComa++;else if(c=='\t')tabuladores++;}}; if(tabuladores>puntosYComa&&tabuladores>comas)return '\t';if(puntosYComa>comas)return ';';return ','; }
    // Normaliza un código leído del CSV: si llega en notación científica o con decimales
    // (como lo deja Excel al superar los 15 dígitos significativos) y es un entero positivo,
    // se reescribe con todos sus dígitos; además se quitan comillas y espacios envolventes.
    private static string? NormalizarCodigo(string valor) { if (string.IsNullOrWhiteSpace(valor)) return null; string limpio = valor.Trim(); if (limpio.Contains("E",StringComparison.OrdinalIgnoreCase) || limpio.Contains(".",StringComparison.OrdinalIgnoreCase)) { if (double.TryParse(limpio.Replace(",","."),NumberStyles.Float,CultureInfo.InvariantCulture,out var numero) && numero>0 && numero==Math.Floor(numero) && numero<1e18) limpio=((long)numero).ToString(CultureInfo.InvariantCulture); } limpio = limpio.Trim(new[] {'\'', '"', ' '}); if (!string.IsNullOrWhiteSpace(limpio)) return limpio; return null; }

    // Parte una línea CSV respetando las comillas:
    // ";" dentro de "30.0;1;SI;100.00" NO debe separar campos.
    // Un campo "" dentro de comillas se desescapa a ".
    private static List<string> DividirLineaCsv(string linea, char delimitador)
    {
        var campos = new List<string>();
        var actual = new System.Text.StringBuilder();
        bool entreComillas = false;
        // A doubled quote inside a quoted field becomes one literal quote. Other quotes only
        // toggle the in-quotes state and are dropped, so delimiters inside quotes stay in the
        // field.
        for (int i = 0; i < linea.Length; i++)
        {
            char c = linea[i];
            if (c == '"')
            {
                if (entreComillas && i + 1 < linea.Length && linea[i + 1] == '"') { actual.Append('"'); i++; }
                else { entreComillas = !entreComillas; }
                continue;
            }
            if (c == delimitador && !entreComillas)
            {
                campos.Add(actual.ToString().Trim());
                actual.Clear();
                continue;
            }
            actual.Append(c);
        }
        // The last field is added even when empty, so a trailing delimiter yields one extra empty
        // field.
        campos.Add(actual.ToString().Trim());
        return campos;
    }

    // Normaliza un texto del CSV para comparar de forma insensible a acentos,
    // mayúsculas y espacios extra ("División", " division ", "DIVISIÓN", etc.).
    private static string NormalizarTexto(string texto) { if (string.IsNullOrWhiteSpace(texto)) return string.Empty; return texto.Trim().ToLowerInvariant().Replace("á","a").Replace("é","e").Replace("í","i").Replace("ó","o").Replace("ú","u").Replace("ä‚±",""); }

    /// <summary>
    /// Busca el índice de una columna en la lista de encabezados del CSV.
    /// Estrategia:
    /// 1. Match exacto (case-insensitive)
    /// 2. Match por substring (el header contiene el nombre)
    /// </summary>
    private static int BuscarIndiceColumna(List<string> encabezados, params string[] nombresPosibles)
    {
        // Exact, case-insensitive matches are tried over all headers before any substring match.
        // This keeps a short alias from capturing a longer header that comes earlier. For example,
        // "Precio" would otherwise match "Precio compra".
        for (int i = 0; i < encabezados.Count; i++)
        {
            var header = encabezados[i];
            foreach (var nombrePosible in nombresPosibles)
            {
                if (string.Equals(header, nombrePosible, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        // Substring pass: the first header that contains any alias wins, scanning by header order
        // and then by alias order.
        for (int i = 0; i < encabezados.Count; i++)
        {
            var header = encabezados[i];
            foreach (var nombrePosible in nombresPosibles)
            {
                if (header.Contains(nombrePosible, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        // -1 means the column is absent. ObtenerValorColumna returns an empty string for it.
        return -1;
    }

    // Obtiene el valor de una columna y limpia las comillas dobles envolventes que algunos CSV exportados ponen en cada campo
    private static string ObtenerValorColumna(List<string> valores, int indice) { if (indice < 0 || indice >= valores.Count) return string.Empty; string valor = valores[indice]?.Trim() ?? string.Empty; if (valor.StartsWith("\"") && valor.EndsWith("\"") && valor.Length >= 2) { string original = valor; valor = original.Substring(1, original.Length - 1 - 1).Replace("\"\"", "\""); } return valor; }
    /// <summary>
    /// Calcula el dígito verificador de Módulo 10 para un código EAN-13
    /// a partir de sus primeros 12 dígitos.<br/>
    /// Algoritmo: suma dígitos en posiciones pares (1ª, 3ª, 5ª...) × 1,
    /// más posiciones impares (2ª, 4ª, 6ª...) × 3.<br/>
    /// El dígito verificador es (10 - (suma mod 10)) mod 10.
    /// </summary>
    public static int CalcularDigitoVerificadorEan13(string primeros12Digitos)
    {
        // Anything other than exactly 12 characters throws, as does any non-digit character.
        if (string.IsNullOrWhiteSpace(primeros12Digitos) || primeros12Digitos.Length != 12)
            throw new ArgumentException("Se requieren exactamente 12 dígitos para calcular el verificador Módulo 10.", nameof(primeros12Digitos));

        int sumaPares = 0;
        int sumaImpares = 0;

        for (var i = 0; i < 12; i++)
        {
            var dig = primeros12Digitos[i] - '0';
            if (dig < 0 || dig > 9) throw new ArgumentException("Se esperan únicamente dígitos numéricos (0-9) en los primeros 12 caracteres.", nameof(primeros12Digitos));

            // Index 0, 2, 4 and so on is weighted 1, and index 1, 3, 5 and so on is weighted 3.
            // Example: "400638133393" gives 4+0+3+1+3+9 = 20 plus 3×(0+6+8+3+3+3) = 69, for a sum
            // of 89. 89 mod 10 = 9, and (10 − 9) mod 10 = 1.
            if (i % 2 == 0)
                sumaPares += dig;       // Posiciones 1,3,5,... (índice 0,2,4...) × 1
            else
                sumaImpares += dig;     // Posiciones 2,4,6,... (índice 1,3,5...) × 3
        }

        var suma = sumaPares + sumaImpares * 3;
        var r = suma % 10;
        // The outer mod turns a remainder of 0 into check digit 0 instead of 10.
        return (10 - r) % 10;
    }
}
