/*
 * Holds one promotion's usage totals and exposes them as es-MX currency and number strings for
 * display. The totals are stored as given, and only the average discount is derived on read.
 */
using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Métricas analíticas consolidadas del desempeño financiero y promocional para una regla específica.
    /// </summary>
    public class DtoResumenKardexPromocion
    {
        public string PromocionId { get; set; } = string.Empty;
        public string NombrePromocion { get; set; } = string.Empty;
        public int TotalVecesAplicada { get; set; }
        public decimal TotalUnidadesVendidas { get; set; }
        public decimal TotalDescuentoOtorgado { get; set; }
        public decimal TotalVentaGenerada { get; set; }

        public string TotalDescuentoOtorgadoFormato => TotalDescuentoOtorgado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string TotalVentaGeneradaFormato => TotalVentaGenerada.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string TotalUnidadesVendidasFormato => TotalUnidadesVendidas.ToString("N0", CultureInfo.GetCultureInfo("es-MX")) + " pzas";
        /// <summary>
        /// Average discount per application; zero applications show a fixed "$0.00" instead of
        /// dividing by zero. For example, 120 over 8 applications shows $15.00.
        /// </summary>
        public string PromedioDescuentoPorTicketFormato => TotalVecesAplicada > 0
            ? (TotalDescuentoOtorgado / TotalVecesAplicada).ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
            : "$0.00";
    }
}
