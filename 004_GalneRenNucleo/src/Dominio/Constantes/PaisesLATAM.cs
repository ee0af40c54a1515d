/*
 * Holds a fixed, ordered table of fifteen Latin American countries and two lookups that always
 * return one of its entries, never null. Each entry carries an ISO-style country code, a display
 * name, a bracketed tag, a currency code and symbol, an IANA time zone, a tax-id label, a sample
 * tax id and a list of default tax templates. In every template list exactly one template, always
 * the first, is flagged true. ObtenerPorCodigo resolves an explicit code. DetectarPaisDeSistema
 * infers the country from the machine's region, first by country code and then by currency. Both
 * fall back to the first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalneRen.Nucleo.Dominio.Constantes;

namespace GalneRen.Nucleo.Dominio.Constantes
{
    public static class PaisesLATAM
    {
        /// <summary>
        /// Order is significant. Index 0 is the fallback for both lookups. The currency match takes
        /// the first country with that currency, so USD resolves to Ecuador ahead of El Salvador
        /// and Panama.
        /// </summary>
        public static readonly IReadOnlyList<InfoPaisLATAM> Lista = new List<InfoPaisLATAM>
        {
            new("MX", "México", "[MX]", "MXN", "$", "America/Mexico_City", "RFC", "XAXX010101000", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 16%", "IVA", 16.00m, true),
                new("IVA 8%", "IVA", 8.00m, false),
                new("IVA 0%", "IVA", 0.00m, false),
                new("Exento 0%", "EXENTO", 0.00m, false),
                new("IEPS 8%", "IEPS", 8.00m, false)
            }),
            new("CO", "Colombia", "[CO]", "COP", "$", "America/Bogota", "NIT", "900123456-7", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 19%", "IVA", 19.00m, true),
                new("IVA Reducido 5%", "IVA", 5.00m, false),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
             new("PE", "Perú", "[PE]", "PEN", "S/", "America/Lima", "RUC", "20123456789", new List<PlantillaImpuestoDefecto>
            {
                new("IGV General 18%", "IGV", 18.00m, true),
                new("Exonerado 0%", "EXONERADO", 0.00m, false)
            }),
             new("CL", "Chile", "[CL]", "CLP", "$", "America/Santiago", "RUT", "76123456-K", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 19%", "IVA", 19.00m, true),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
            new("AR", "Argentina", "[AR]", "ARS", "$", "America/Argentina/Buenos_Aires", "CUIT", "30-12345678-9", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 21%", "IVA", 21.00m, true),
                new("IVA Reducido 10.5%", "IVA", 10.50m, false),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
            new("EC", "Ecuador", "[EC]", "USD", "$", "America/Guayaquil", "RUC", "1791234567001", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 15%", "IVA", 15.00m, true),
                new("IVA 0%", "IVA0", 0.00m, false)
            }),
            new("GT", "Guatemala", "[GT]", "GTQ", "Q", "America/Guatemala", "NIT", "1234567-8", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 12%", "IVA", 12.00m, true),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
             new("CR", "Costa Rica", "[CR]", "CRC", "CRC", "America/Costa_Rica", "Cédula Jurídica", "3-101-123456", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 13%", "IVA", 13.00m, true),
                new("IVA Reducido 4%", "IVA", 4.00m, false),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
             new("BO", "Bolivia", "[BO]", "BOB", "Bs.", "America/La_Paz", "NIT", "1023456789", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 13%", "IVA", 13.00m, true),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
             new("UY", "Uruguay", "[UY]", "UYU", "$", "America/Montevideo", "RUT", "211234560012", new List<PlantillaImpuestoDefecto>
            {
                new("IVA Básico 22%", "IVA", 22.00m, true),
                new("IVA Mínimo 10%", "IVA", 10.00m, false),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
            new("PY", "Paraguay", "[PY]", "PYG", "Gs.", "America/Asuncion", "RUC", "80012345-6", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 10%", "IVA", 10.00m, true),
                new("IVA Reducido 5%", "IVA", 5.00m, false),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
            new("HN", "Honduras", "[HN]", "HNL", "L", "America/Tegucigalpa", "RTN", "08011990123456", new List<PlantillaImpuestoDefecto>
            {
                new("ISV General 15%", "ISV", 15.00m, true),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
             new("SV", "El Salvador", "[SV]", "USD", "$", "America/El_Salvador", "NIT / DUI", "0614-010190-123-4", new List<PlantillaImpuestoDefecto>
            {
                new("IVA General 13%", "IVA", 13.00m, true),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
            new("PA", "Panamá", "[PA]", "USD", "$", "America/Panama", "RUC", "155123456-2-2020", new List<PlantillaImpuestoDefecto>
            {
                new("ITBMS General 7%", "ITBMS", 7.00m, true),
                new("ITBMS 10%", "ITBMS", 10.00m, false),
                new("Exento 0%", "EXENTO", 0.00m, false)
            }),
            new("DO", "República Dominicana", "[DO]", "DOP", "RD$", "America/Santo_Domingo", "RNC", "101123456", new List<PlantillaImpuestoDefecto>
            {
                new("ITBIS General 18%", "ITBIS", 18.00m, true),
                new("ITBIS Reducido 16%", "ITBIS", 16.00m, false),
                new("Exento 0%", "EXENTO", 0.00m, false)
            })
        };

        /// <summary>
        /// Matches the code case-insensitively. For example, "co" or "CO" returns Colombia. A null,
        /// blank or unlisted code such as "US" returns the first entry instead, so callers can use
        /// the result without a null check.
        /// </summary>
        public static InfoPaisLATAM ObtenerPorCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return Lista[0];
            
            return Lista.FirstOrDefault(p => p.Codigo.Equals(codigo, StringComparison.OrdinalIgnoreCase)) ?? Lista[0];
        }

        /// <summary>
        /// Reads RegionInfo.CurrentRegion and tries the region's two-letter code first, then its
        /// ISO currency symbol.
        /// </summary>
        public static InfoPaisLATAM DetectarPaisDeSistema()
        {
            try
            {
                var region = System.Globalization.RegionInfo.CurrentRegion;
                var iso2 = region.TwoLetterISORegionName;
                
                // Buscar por ISO2 Region
                var porRegion = Lista.FirstOrDefault(p => p.Codigo.Equals(iso2, StringComparison.OrdinalIgnoreCase));
                // A direct code hit, for example "PE" for Peru, wins before any currency check
                // runs.
                if (porRegion != null) return porRegion;

                // Si no, intentar por moneda en caso de que sea multi-país con misma moneda (fallback)
                var monedaIso = region.ISOCurrencySymbol;
                // Currency fallback for regions not in the table. For example, a region reporting
                // USD matches Ecuador, the first USD entry, and one reporting an unlisted currency
                // matches nothing and falls through.
                var porMoneda = Lista.FirstOrDefault(p => p.CodigoMoneda.Equals(monedaIso, StringComparison.OrdinalIgnoreCase));
                if (porMoneda != null) return porMoneda;
            }
            catch { }

            // Reached when neither the code nor the currency matched, or when reading the region
            // threw, since the empty catch discards every exception.
            return Lista[0]; // México por defecto
        }
    }
}
