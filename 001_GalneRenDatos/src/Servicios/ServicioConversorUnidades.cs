using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Datos.Servicios;

/// <summary>
/// Implementación del servicio de conversión de unidades de medida.
/// Determina cuál es la unidad referente/base y calcula factores de conversión
/// preservando exactitud mediante decimal puro y limpieza de residuos en puntos flotantes.
/// </summary>
public class ServicioConversorUnidades : IServicioConversorUnidades
{
    private readonly IRepositorioUnidadMedida _repositorioUnidad;

    /// <summary>
    /// Inicializa una nueva instancia de <see cref="ServicioConversorUnidades"/>.
    /// </summary>
    /// <param name="repositorioUnidad">Repositorio de unidades.</param>
    public ServicioConversorUnidades(IRepositorioUnidadMedida repositorioUnidad)
    {
        _repositorioUnidad = repositorioUnidad;
    }

    /// <inheritdoc/>
    public ResultadoOperacion<decimal> Convertir(decimal cantidad, UnidadMedida unidadOrigen, UnidadMedida unidadDestino)
    {
        if (unidadOrigen == null)
            return ResultadoOperacion<decimal>.Falla("La unidad de medida de origen es nula.", "DATOS_INVALIDOS");

        if (unidadDestino == null)
            return ResultadoOperacion<decimal>.Falla("La unidad de medida de destino es nula.", "DATOS_INVALIDOS");

        // Si las unidades son las mismas, retorna la cantidad intacta de forma innegociable.
        if (string.Equals(unidadOrigen.UnidadId, unidadDestino.UnidadId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(NormalizarClave(unidadOrigen.Clave), NormalizarClave(unidadDestino.Clave), StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoOperacion<decimal>.Exito(cantidad, "Misma unidad de medida.");
        }

        // Validar categorías (no se puede convertir de peso a volumen, etc.)
        var categoriaOrigen = (unidadOrigen.Categoria ?? "conteo").Trim().ToLowerInvariant();
        var categoriaDestino = (unidadDestino.Categoria ?? "conteo").Trim().ToLowerInvariant();

        if (!string.Equals(categoriaOrigen, categoriaDestino, StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoOperacion<decimal>.Falla(
                $"No es posible convertir entre unidades de distinta naturaleza ('{unidadOrigen.Nombre}' es de {categoriaOrigen} y '{unidadDestino.Nombre}' es de {categoriaDestino}).",
                "OPERACION_NO_PERMITIDA");
        }

        // A zero or negative factor is treated as 1, so a unit with no valid factor behaves as the
        // base unit instead of dividing by zero.
        decimal factorOrigen = unidadOrigen.FactorConversion <= 0 ? 1.0m : unidadOrigen.FactorConversion;
        decimal factorDestino = unidadDestino.FactorConversion <= 0 ? 1.0m : unidadDestino.FactorConversion;

        // Fórmula: cantidadDestino = cantidadOrigen * (factorOrigen / factorDestino)
        var resultado = (cantidad * factorOrigen) / factorDestino;

        return ResultadoOperacion<decimal>.Exito(resultado, "Conversión realizada con éxito.");
    }

    /// <inheritdoc/>
    public ResultadoOperacion<decimal> ConvertirHaciaBase(decimal cantidad, UnidadMedida unidadOrigen)
    {
        if (unidadOrigen == null)
            return ResultadoOperacion<decimal>.Falla("La unidad de medida de origen es nula.", "DATOS_INVALIDOS");

        decimal factorOrigen = unidadOrigen.FactorConversion <= 0 ? 1.0m : unidadOrigen.FactorConversion;
        // Multiplying by the factor alone gives base units: 3 units with factor 12 become 36.
        var resultado = cantidad * factorOrigen;

        return ResultadoOperacion<decimal>.Exito(resultado, "Conversión a unidad base realizada con éxito.");
    }

    /// <inheritdoc/>
    public async Task<ResultadoOperacion<IReadOnlyList<UnidadMedida>>> ListarUnidadesCompatiblesAsync(string unidadId)
    {
        if (string.IsNullOrWhiteSpace(unidadId))
            return ResultadoOperacion<IReadOnlyList<UnidadMedida>>.Falla("El identificador de unidad es requerido.", "DATOS_INVALIDOS");

        var unidad = await _repositorioUnidad.ObtenerUnidadPorIdAsync(unidadId);
        if (unidad == null)
            return ResultadoOperacion<IReadOnlyList<UnidadMedida>>.Falla("No se encontró la unidad de medida especificada.", "REGISTRO_NO_ENCONTRADO");

        // The same "conteo" default and lower-case trimming used in Convertir, so the listed units
        // match what Convertir accepts.
        var categoria = string.IsNullOrWhiteSpace(unidad.Categoria) ? "conteo" : unidad.Categoria.Trim().ToLowerInvariant();
        
        // Results are limited to the unit's own business; the returned list includes the requested
        // unit itself when the repository returns it.
        var unidadesCompatibles = await _repositorioUnidad.ListarPorCategoriaAsync(unidad.NegocioId, categoria);
        return ResultadoOperacion<IReadOnlyList<UnidadMedida>>.Exito(unidadesCompatibles.ToList(), "Unidades compatibles obtenidas con éxito.");
    }

    /// <summary>
    /// Normaliza la clave de la unidad para consolidar plurales y alias ortográficos
    /// comunes de México y LATAM (ej. "kilogramo" -> "kg", "litros" -> "lt", "cajas" -> "cja").
    /// </summary>
    /// <param name="clave">Clave de la unidad de medida.</param>
    /// <returns>Clave normalizada.</returns>
    public static string NormalizarClave(string? clave)
    {
        // Empty or blank keys all collapse to the empty string, so two units without key compare
        // equal in Convertir.
        if (string.IsNullOrWhiteSpace(clave)) return string.Empty;

        var limpia = clave.Trim().ToLowerInvariant();
        return limpia switch
        {
            "gr" or "gramo" or "gramos" or "g" => "gr",
            "kg" or "kilo" or "kilogramo" or "kilogramos" => "kg",
            "lt" or "litro" or "litros" or "l" => "lt",
            "ml" or "mililitro" or "mililitros" => "ml",
            "metro" or "metros" or "mtr" or "m" => "mtr",
            "cm" or "centimetro" or "centimetros" => "cm",
            "cajas" or "caja" or "cja" => "cja",
            "docena" or "doc" or "docenas" => "doc",
            "pz" or "pieza" or "piezas" or "pza" => "pza",
            "lb" or "libra" or "libras" => "lb",
            "oz" or "onzas" or "onza" => "oz",
            "galon" or "gal" or "galones" => "gal",
            _ => limpia
        };
    }
}
