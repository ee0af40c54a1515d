/*
 * Loads and saves a payment-screen layout preference for each business as flat string key/value
 * pairs in a preferences repository, converting between those strings and a typed DTO. A read
 * starts from a catalog template, then parses each stored key on top of it, ignoring text that
 * fails to parse and clamping numbers into fixed ranges. A single-entry cache remembers the last
 * business id that was read or saved, so repeated reads for the same id skip the repository. A
 * save rewrites every key, refreshes that cache and raises PreferenciaCambiada, and applying a
 * template sends the catalog's values through the same save path.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Implementación de <see cref="IServicioDisenoCobro"/>. Lee y persiste el diseño del
/// punto de venta a través del repositorio genérico de preferencias; catching defensivo:
/// si el backend no inicializa las preferencias todavía, devuelve el valor
/// predeterminado sin propagar excepciones a la UI.
/// </summary>
public partial class ServicioDisenoCobro : IServicioDisenoCobro
{
    // Módulo usado priorizando el espacio y así evitar colisiones con cualquier
    // otra configuración del negocio.
    private const string Modulo = "diseno_cobro_";

    private readonly IRepositorioPreferencias repositorio;
    private readonly ICatalogoPlantillasDisenoCobro catalogo;

    /// <summary>
    /// Single-entry cache that is valid only for negocioEnCache. Reading or saving another business
    /// replaces both fields together, so only one business is held at a time.
    /// </summary>
    private DtoPreferenciaDisenoCobro? preferenciaEnCache;
    private string? negocioEnCache;

    /// <summary>
    /// Raised after a successful save with a clone of the stored preference, so handlers cannot
    /// alter the cache.
    /// </summary>
    public event EventHandler<DtoPreferenciaDisenoCobro>? PreferenciaCambiada;

    public ServicioDisenoCobro(
        IRepositorioPreferencias repositorioPreferencias,
        ICatalogoPlantillasDisenoCobro catalogoPlantillas)
    {
        repositorio = repositorioPreferencias;
        catalogo = catalogoPlantillas;
    }

    public async Task<DtoPreferenciaDisenoCobro> ObtenerPreferenciaActualAsync(string? negocioId)
    {
        // The cached copy is returned only for the business id it was loaded or saved for;
        // callers always get a clone so they cannot mutate the cache.
        if (preferenciaEnCache is not null && string.Equals(negocioEnCache, negocioId, StringComparison.Ordinal)) return preferenciaEnCache.Clonar();

        // Cloned so that neither the cache nor callers ever hold the catalog's own Valores
        // instance.
        var predeterminada = catalogo.ObtenerPredeterminada().Valores.Clonar();
        // A null or blank id never reaches the repository. It is cached as given and answered with
        // the default. The ordinal check above treats null and whitespace as different ids.
        if (string.IsNullOrWhiteSpace(negocioId))
        {
            preferenciaEnCache = predeterminada;
            negocioEnCache = negocioId;
            return predeterminada.Clonar();
        }

        try
        {
            // One call returns every key stored under the Modulo prefix for this business. A null
            // or empty result means nothing was saved, so the default is cached.
            var lote = await repositorio.ObtenerTodasPorModuloAsync(negocioId, Modulo);
            if (lote is null || lote.Count == 0)
            {
                preferenciaEnCache = predeterminada;
                negocioEnCache = negocioId;
                return predeterminada.Clonar();
            }

            // Starts as a fresh DTO, not the default template. When no template key is stored, any
            // field without its own key keeps the DTO's initial value rather than the catalog
            // default.
            var resultado = new DtoPreferenciaDisenoCobro();

            // Plantilla aplicada alineada primero: su fuente completa define los
            // defaults y cada campo sobreescribe encima de esos valores.
            if (lote.TryGetValue(ClavePlantilla, out var plantillaTexto) && !string.IsNullOrWhiteSpace(plantillaTexto))
            {
                // If the stored template key is found in the catalog, the whole DTO is replaced by
                // a clone of that template's values, including its ClavePlantilla. If the key is
                // unknown, only ClavePlantilla is set on the fresh DTO.
                resultado.ClavePlantilla = plantillaTexto;
                var definicion = catalogo.ObtenerPorClave(plantillaTexto);
                if (definicion is not null) resultado = definicion.Valores.Clonar();
            }

            // Enum fields parse case-insensitively. A missing key or unparsable text leaves the
            // template or initial value in place, and the same pattern repeats for every enum and
            // bool below.
            if (lote.TryGetValue(ClaveEstiloTarjeta, out var estiloTexto) &&
                Enum.TryParse<EstiloTarjeta>(estiloTexto, true, out var estilo))
            {
                resultado.EstiloTarjeta = estilo;
            }

            if (lote.TryGetValue(ClaveModoContenidoLateral, out var modoTexto) &&
                Enum.TryParse<ModoContenidoLateral>(modoTexto, true, out var modo))
            {
                resultado.ModoContenidoLateral = modo;
            }

            if (lote.TryGetValue(ClaveLadoTicket, out var ladoTexto) &&
                Enum.TryParse<LadoTicketCobro>(ladoTexto, true, out var lado))
            {
                resultado.LadoTicket = lado;
            }

            if (lote.TryGetValue(ClaveOrigenPanel, out var origenTexto) &&
                Enum.TryParse<OrigenPanelCobro>(origenTexto, true, out var origen))
            {
                resultado.OrigenPanel = origen;
            }

            if (lote.TryGetValue(ClaveTopeAccesos, out var topeTexto) && int.TryParse(topeTexto, out var tope))
            {
                // Quick-access limit is kept within 0..100, so a stored 250 reads as 100 and -5
                // reads as 0.
                resultado.TopeAccesosRapidos = Math.Clamp(tope, 0, 100);
            }

            if (lote.TryGetValue(ClaveColumnasCatalogo, out var columnasTexto) && int.TryParse(columnasTexto, out var columnas))
            {
                // Columns are kept within 0..6, so a stored 9 reads as 6.
                resultado.ColumnasCatalogo = Math.Clamp(columnas, 0, 6);
            }

            if (lote.TryGetValue(ClaveTamano, out var tamanoTexto) &&
                Enum.TryParse<TamanoTarjeta>(tamanoTexto, true, out var tamano))
            {
                resultado.TamanoTarjeta = tamano;
            }

            // bool.TryParse accepts "True" or "false" in any case, which matches the
            // bool.ToString() text written by the save path.
            if (lote.TryGetValue(ClaveMostrarBarraCategorias, out var barraTexto) && bool.TryParse(barraTexto, out var barra))
            {
                resultado.MostrarBarraCategorias = barra;
            }

            if (lote.TryGetValue(ClaveMostrarImagen, out var imagenTexto) && bool.TryParse(imagenTexto, out var imagen))
            {
                resultado.MostrarImagen = imagen;
            }

            if (lote.TryGetValue(ClaveMostrarExistencias, out var stockTexto) && bool.TryParse(stockTexto, out var stock))
            {
                resultado.MostrarExistencias = stock;
            }

            if (lote.TryGetValue(ClaveSonidoAlEscanear, out var sonidoTexto) && bool.TryParse(sonidoTexto, out var sonido))
            {
                resultado.SonidoAlEscanear = sonido;
            }

            if (lote.TryGetValue(ClaveOcultarPrecios, out var ocultarTexto) && bool.TryParse(ocultarTexto, out var ocultar))
            {
                resultado.OcultarPrecios = ocultar;
            }

            if (lote.TryGetValue(ClaveModoBusqueda, out var busquedaTexto) &&
                Enum.TryParse<ModoBusquedaCobro>(busquedaTexto, true, out var busqueda))
            {
                resultado.ModoBusqueda = busqueda;
            }

            if (lote.TryGetValue(ClaveAnchoTicket, out var anchoTexto) &&
                Enum.TryParse<AnchoTicketCobro>(anchoTexto, true, out var ancho))
            {
                resultado.AnchoTicket = ancho;
            }

            if (lote.TryGetValue(ClaveDensidadTicket, out var densidadTexto) &&
                Enum.TryParse<DensidadTicketCobro>(densidadTexto, true, out var densidad))
            {
                resultado.DensidadTicket = densidad;
            }

            if (lote.TryGetValue(ClaveAjusteImagen, out var ajusteTexto) &&
                Enum.TryParse<AjusteImagenCobro>(ajusteTexto, true, out var ajuste))
            {
                resultado.AjusteImagen = ajuste;
            }

            if (lote.TryGetValue(ClaveSegundosRotacionPublicidad, out var rotacionTexto) &&
                int.TryParse(rotacionTexto, out var rotacion))
            {
                // Rotation seconds are kept within 3..120: a stored 1 reads as 3, and 500 reads as
                // 120.
                resultado.SegundosRotacionPublicidad = Math.Clamp(rotacion, 3, 120);
            }

            // The parsed result is cached and a clone is returned, the same as on the cache-hit
            // path at the top.
            preferenciaEnCache = resultado;
            negocioEnCache = negocioId;
            return resultado.Clonar();
        }
        catch
        {
            // Any failure while reading or parsing, including a repository exception, is swallowed
            // and the default is cached for this id. Later reads for the same id return that
            // default from cache until a save or a different id replaces it.
            preferenciaEnCache = predeterminada;
            negocioEnCache = negocioId;
            return predeterminada.Clonar();
        }
    }

    public async Task<ResultadoOperacion<bool>> GuardarPreferenciaAsync(
        string negocioId,
        DtoPreferenciaDisenoCobro preferencia)
    {
        // Blank ids are rejected before any write, whereas reads fall back to the default.
        if (string.IsNullOrWhiteSpace(negocioId))
        {
            return ResultadoOperacion<bool>.Falla(
                "El negocio es inválido.",
                CodigosError.DatosInvalidos);
        }

        try
        {
            // El lote se arma árbol completo cada vez para evitar quedarnos con
            // valores antiguos si el operador cambia solo algunos campos.
            var valores = new Dictionary<string, string>
            {
                [ClavePlantilla] = preferencia.ClavePlantilla ?? string.Empty,
                [ClaveEstiloTarjeta] = preferencia.EstiloTarjeta.ToString(),
                [ClaveModoContenidoLateral] = preferencia.ModoContenidoLateral.ToString(),
                [ClaveLadoTicket] = preferencia.LadoTicket.ToString(),
                [ClaveOrigenPanel] = preferencia.OrigenPanel.ToString(),
                [ClaveTopeAccesos] = preferencia.TopeAccesosRapidos.ToString(),
                [ClaveColumnasCatalogo] = preferencia.ColumnasCatalogo.ToString(),
                [ClaveTamano] = preferencia.TamanoTarjeta.ToString(),
                [ClaveMostrarBarraCategorias] = preferencia.MostrarBarraCategorias.ToString(),
                [ClaveMostrarImagen] = preferencia.MostrarImagen.ToString(),
                [ClaveMostrarExistencias] = preferencia.MostrarExistencias.ToString(),
                [ClaveSonidoAlEscanear] = preferencia.SonidoAlEscanear.ToString(),
                [ClaveOcultarPrecios] = preferencia.OcultarPrecios.ToString(),
                [ClaveModoBusqueda] = preferencia.ModoBusqueda.ToString(),
                [ClaveAnchoTicket] = preferencia.AnchoTicket.ToString(),
                [ClaveDensidadTicket] = preferencia.DensidadTicket.ToString(),
                [ClaveAjusteImagen] = preferencia.AjusteImagen.ToString(),
                [ClaveSegundosRotacionPublicidad] = preferencia.SegundosRotacionPublicidad.ToString(),
            };

            // Values are written as the text the reader parses back: enum names and bool or int
            // ToString output. Nothing is clamped on save, so out-of-range numbers are stored as
            // given and clamped only when read. A null ClavePlantilla is stored as an empty
            // string, which the reader treats as no template.
            await repositorio.GuardarPreferenciasLoteAsync(negocioId, valores);

            // Se guarda la copia defensiva y avisamos a quien quiera reaccionar en vivo.
            preferenciaEnCache = preferencia.Clonar();
            // The cache changes only after the repository write returns, so a failed write leaves
            // the previous cache untouched.
            negocioEnCache = negocioId;
            // Handlers receive a separate clone, so changes they make reach neither the cache nor
            // other handlers' copies.
            PreferenciaCambiada?.Invoke(this, preferenciaEnCache.Clonar());

            return ResultadoOperacion<bool>.Exito(true, "Preferencia de cobro guardada correctamente.");
        }
        catch (Exception excepcion)
        {
            // Any exception becomes an ErrorInterno result carrying the exception message; nothing
            // is rethrown to the caller.
            return ResultadoOperacion<bool>.Falla(
                "No se pudo guardar la preferencia de cobro: " + excepcion.Message,
                CodigosError.ErrorInterno);
        }
    }

    public async Task<ResultadoOperacion<DtoPreferenciaDisenoCobro>> AplicarPlantillaAsync(
        string negocioId,
        string clavePlantilla)
    {
        // An unknown template key fails with RegistroNoEncontrado before anything is written.
        var definicion = catalogo.ObtenerPorClave(clavePlantilla);
        if (definicion is null)
        {
            return ResultadoOperacion<DtoPreferenciaDisenoCobro>.Falla(
                $"La plantilla {clavePlantilla} no existe en el catálogo.",
                CodigosError.RegistroNoEncontrado);
        }

        // Defaults completos de la plantilla: aplicar aquí deja la preferencia
        // equivalente a la de una instalación nueva con esa plantilla.
        var nueva = definicion.Valores.Clonar();

        // The save stores its own clone of nueva in the cache, so returning nueva below does not
        // expose the cached instance.
        var guardado = await GuardarPreferenciaAsync(negocioId, nueva);
        if (!guardado.IsExito)
        {
            // A failed save is passed through with its message, falling back to ErrorInterno when
            // it has no code. This also covers a blank negocioId, which fails with DatosInvalidos.
            return ResultadoOperacion<DtoPreferenciaDisenoCobro>.Falla(
                guardado.Mensaje,
                guardado.CodigoError ?? CodigosError.ErrorInterno);
        }

        return ResultadoOperacion<DtoPreferenciaDisenoCobro>.Exito(
            nueva,
            $"Plantilla {definicion.NombreVisible} aplicada.");
    }
}
