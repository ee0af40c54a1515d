/*
 * Holds fixed SAT CFDI catalogs as ordered lists of key/description pairs, each entry an
 * OpcionCatalogoSat. Three static lists cover tax regimes, CFDI uses and tax-object codes. Each
 * entry can render itself as one "key - description" text for display. The lists are built once
 * when the class is first used and are exposed only through IReadOnlyList, so callers read them
 * but do not add or remove entries through that interface.
 */
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Being a positional record, two options with the same Clave and Descripcion compare equal, so
/// lookups by value match entries from the catalogs below.
/// </summary>
public record OpcionCatalogoSat(string Clave, string Descripcion)
{
    /// <summary>
    /// Computed on every read from both fields with a spaced hyphen between them, e.g. ("601",
    /// "General de Ley Personas Morales") gives "601 - General de Ley Personas Morales".
    /// </summary>
    public string DisplayTexto => $"{Clave} - {Descripcion}";
}

/// <summary>
/// Entries keep the order written here, not key order: ObjetosImpuesto yields "02" before "01", so
/// anything taking the first item of that list gets "02". Keys are plain strings of differing
/// length ("G01", "CP01"), so compare them as whole strings.
/// </summary>
public static class CatalogosSatCFDI
{
    // Regímenes Fiscales SAT (Vigentes 2024-2026)
    public static readonly IReadOnlyList<OpcionCatalogoSat> RegimenesFiscales = new List<OpcionCatalogoSat>
    {
        new("601", "General de Ley Personas Morales"),
        new("603", "Personas Morales con Fines no Lucrativos"),
        new("605", "Sueldos y Salarios e Ingresos Asimilados a Salarios"),
        new("606", "Arrendamiento"),
        new("607", "Régimen de Enajenación o Adquisición de Bienes"),
        new("608", "Demás ingresos"),
        new("610", "Residentes en el Extranjero sin Establecimiento Permanente en México"),
        new("611", "Ingresos por Dividendos (socios y accionistas)"),
        new("612", "Personas Físicas con Actividades Empresariales y Profesionales"),
        new("614", "Ingresos por intereses"),
        new("615", "Régimen de los ingresos por obtención de premios"),
        new("616", "Sin obligaciones fiscales"),
        new("620", "Sociedades Cooperativas de Producción que optan por diferir sus ingresos"),
        new("621", "Incorporación Fiscal"),
        new("622", "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras"),
        new("623", "Opcional para Grupos de Sociedades"),
        new("624", "Coordinados"),
        new("625", "Régimen de las Actividades Empresariales con ingresos a través de Plataformas Tecnológicas"),
        new("626", "Régimen Simplificado de Confianza (RESICO)")
    };

    // Usos de CFDI SAT
    public static readonly IReadOnlyList<OpcionCatalogoSat> UsosCfdi = new List<OpcionCatalogoSat>
    {
        new("G01", "Adquisición de mercancías"),
        new("G02", "Devoluciones, descuentos o bonificaciones"),
        new("G03", "Gastos en general"),
        new("I01", "Construcciones"),
        new("I02", "Mobiliario y equipo de oficina por inversiones"),
        new("I03", "Equipo de transporte"),
        new("I04", "Equipo de computo y accesorios"),
        new("I05", "Dados, troqueles, moldes, matrices y herramental"),
        new("I06", "Comunicaciones telefónicas"),
        new("I07", "Comunicaciones satelitales"),
        new("I08", "Otra maquinaria y equipo"),
        new("D01", "Honorarios médicos, dentales y gastos hospitalarios"),
        new("D02", "Gastos médicos por incapacidad o discapacidad"),
        new("D03", "Gastos funerales"),
        new("D04", "Donaciones"),
        new("D05", "Intereses reales efectivamente pagados por créditos hipotecarios"),
        new("D06", "Aportaciones voluntarias al SAR"),
        new("D07", "Primas por seguros de gastos médicos"),
        new("D08", "Gastos de transportación escolar obligatoria"),
        new("D09", "Depósitos en cuentas personales especiales para el ahorro"),
        new("D10", "Pagos por servicios educativos (colegiaturas)"),
        new("S01", "Sin efectos fiscales"),
        new("CP01", "Pagos"),
        new("CN01", "Nómina")
    };

    // Clasificación de Objeto de Impuesto SAT (CFDI 4.0)
    public static readonly IReadOnlyList<OpcionCatalogoSat> ObjetosImpuesto = new List<OpcionCatalogoSat>
    {
        new("02", "Sí objeto de impuesto"),
        new("01", "No objeto de impuesto"),
        new("03", "Sí objeto del impuesto y no obligado al desglose"),
        new("04", "Sí objeto del impuesto y no causa impuesto")
    };
}
