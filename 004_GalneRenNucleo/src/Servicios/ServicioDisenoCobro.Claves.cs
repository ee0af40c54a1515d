/*
 * Builds the preference keys of the charging-screen design as private compile-time constants, each
 * joining the class's Modulo prefix to a fixed snake_case suffix. Being private members of the
 * partial class, they are visible only to the other parts of ServicioDisenoCobro.
 */
namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Claves de preferencia del diseño de cobro, todas bajo el prefijo <see cref="Modulo"/>.
/// </summary>
public partial class ServicioDisenoCobro
{
    /// <summary>
    /// All eighteen keys share Modulo, so changing that prefix renames every key at once. A key
    /// concatenated only from constants is itself a constant and can be used in switch cases or
    /// attribute arguments.
    /// </summary>
    private const string ClavePlantilla = Modulo + "plantilla";
    private const string ClaveEstiloTarjeta = Modulo + "estilo_tarjeta";
    private const string ClaveTamano = Modulo + "tamano";
    private const string ClaveModoContenidoLateral = Modulo + "modo_contenido_lateral";
    private const string ClaveLadoTicket = Modulo + "lado_ticket";
    private const string ClaveOrigenPanel = Modulo + "origen_panel";
    private const string ClaveTopeAccesos = Modulo + "tope_accesos";
    private const string ClaveColumnasCatalogo = Modulo + "columnas_catalogo";
    private const string ClaveMostrarBarraCategorias = Modulo + "mostrar_barra_categorias";
    private const string ClaveMostrarImagen = Modulo + "mostrar_imagen";
    private const string ClaveMostrarExistencias = Modulo + "mostrar_existencias";
    private const string ClaveSonidoAlEscanear = Modulo + "sonido_al_escanear";
    private const string ClaveOcultarPrecios = Modulo + "ocultar_precios";
    private const string ClaveModoBusqueda = Modulo + "modo_busqueda";
    private const string ClaveAnchoTicket = Modulo + "ancho_ticket";
    private const string ClaveDensidadTicket = Modulo + "densidad_ticket";
    private const string ClaveAjusteImagen = Modulo + "ajuste_imagen";
    private const string ClaveSegundosRotacionPublicidad = Modulo + "segundos_rotacion_publicidad";
}
