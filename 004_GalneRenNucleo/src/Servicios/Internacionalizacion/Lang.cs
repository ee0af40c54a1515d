/*
 * Key-to-text table for the promotions service. T looks a key up in a dictionary filled once at
 * type initialization and returns the stored value, or the key itself on a miss, so a mistyped key
 * shows up as its dotted name instead of failing. A null key makes TryGetValue throw
 * ArgumentNullException. Values mix user messages, result codes and format strings. This class
 * shares the name Lang with the price-engine texts in GalneRen.Recursos, so the namespace decides
 * which one a using directive picks.
 */
using System.Collections.Generic;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios.Internacionalizacion;

/// <summary>Textos, formatos y códigos de ServicioPromociones, por clave.</summary>
public static class Lang
{
    /// <summary>
    /// Index initializers make a repeated key keep its last value instead of throwing, and lookups
    /// are ordinal and case-sensitive. "0.##" is a custom numeric format with up to two optional
    /// decimals: 12 formats as "12", 12.5 as "12.5" and 3.456 as "3.46", using the culture's
    /// decimal separator. "promo.nombre_duplicado" ends with an opening quote that
    /// "promo.nombre_duplicado_fin" closes, with the name between them. "promo.por_lote_label" and
    /// "promo.por_lote_lote_of" hold the same text.
    /// </summary>
    private static readonly Dictionary<string, string> Textos = new()
    {
        ["format.decimal_currency"] = "0.##",
        ["generic.error_bd"] = "ERROR_BASE_DATOS",
        ["generic.error_validacion"] = CodigosError.DatosInvalidos,

        ["promo.listado_ok"] = "Promociones obtenidas.",
        ["promo.obtener_ok"] = "Promoción obtenida.",
        ["promo.guardar_ok"] = "Promoción guardada.",
        ["promo.actualizar_ok"] = "Promoción actualizada.",
        ["promo.activada"] = "Promoción activada.",
        ["promo.desactivada"] = "Promoción desactivada.",
        ["promo.eliminada"] = "Promoción eliminada.",
        ["promo.kardex_ok"] = "Movimientos de la promoción obtenidos.",
        ["promo.resumen_kardex_ok"] = "Resumen de la promoción obtenido.",
        ["promo.count_uses_ok"] = "Usos de las promociones obtenidos.",
        ["promo.ticket_vacio"] = "Promociones evaluadas.",

        ["promo.no_encontrada"] = "No se encontró la promoción.",
        ["promo.no_actualizada"] = "No se pudo actualizar la promoción.",
        ["promo.id_invalido"] = "ID_INVALIDO",
        ["promo.nombre_vacio"] = "El nombre de la promoción es obligatorio.",
        ["promo.fechas_invalidas"] = "La fecha de fin no puede ser anterior a la fecha de inicio.",
        ["promo.nombre_duplicado"] = "Ya existe una promoción con el nombre '",
        ["promo.nombre_duplicado_fin"] = "'.",
        ["promo.nombre_en_uso"] = "NOMBRE_EN_USO",

        ["promo.error_listar"] = "Error al listar las promociones: ",
        ["promo.error_obtener"] = "Error al obtener la promoción: ",
        ["promo.error_guardar"] = "Error al guardar la promoción: ",
        ["promo.error_cambiar_estado"] = "Error al cambiar el estado de la promoción: ",
        ["promo.error_eliminar"] = "Error al eliminar la promoción: ",
        ["promo.error_evaluar"] = "Error al evaluar las promociones: ",
        ["promo.error_log_title"] = "Error al evaluar las promociones del ticket",

        ["promo.guid_format"] = "N",
        ["promo.cache_key_sep"] = "|",
        ["promo.dias_semana_default"] = "1,2,3,4,5,6,7",

        ["promo.nxm_label"] = "x",
        ["promo.descuento_label"] = "Desc.",
        ["promo.precio_fijo_label"] = "Precio",
        ["promo.descuento_c_cantidad"] = " c/u desde ",
        ["promo.descuento_suffix"] = " pzas",
        ["promo.por_lote_label"] = " por $",
        ["promo.por_lote_lote_of"] = " por $",
        ["promo.porcentaje_segundo_2x1_label"] = "2do con descuento",
        ["promo.off_suffix"] = "%",
        ["promo.combo_label"] = "Combo",
        ["promo.mix_and_match_label"] = "Combínalos",
        ["promo.escalonada_label"] = "Por volumen",
        ["promo.monto_minimo_label"] = "Desc. por monto de compra",
        ["promo.limit_prefix"] = " (máx. ",
        ["promo.tech_sep"] = ")",

        ["promo.gancho_disparador"] = "DISPARADOR",
        ["promo.gancho_grupo_default"] = "PREMIO",
        ["promo.gancho_grupo_precio"] = "PRECIO",
        ["promo.gancho_grupo_porcentaje"] = "PORCENTAJE",
        ["promo.gancho_con"] = " (con ",
        ["promo.gancho_pct_con"] = "% (con ",
        ["promo.gancho_gratis_con"] = "Gratis (con ",
        ["promo.nombre_corto_sufijo"] = "…",
    };

    /// <summary>Texto de la clave; una clave desconocida se devuelve tal cual.</summary>
    public static string T(string clave) => Textos.TryGetValue(clave, out var texto) ? texto : clave;
}
