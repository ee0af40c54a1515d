/*
 * Describes a unit of measure of a business, with its key, category and conversion factor, plus
 * display-only properties derived from them. ToString returns ClaveVisual, so anything that
 * renders the object as text shows the key, falling back to the name and then to "pza".
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class UnidadMedida
    {
        public string UnidadId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;

        public string Clave { get; set; } = string.Empty; // "pza", "kg", "lt", "mtr"
        public string Nombre { get; set; } = string.Empty; // Nombre completo: "Pieza", "Kilogramo"
        public string ClaveSat { get; set; } = "H87"; // Clave SAT (H87 = Pieza, KGM = Kilogramo)
        public string Categoria { get; set; } = "conteo"; // "conteo" | "peso" | "volumen" | "longitud"
        public decimal FactorConversion { get; set; } = 1.0m; // Factor base al menudeo
        public bool PermiteDecimales { get; set; } = false;
        public bool EsReferenciaBase { get; set; } = false;

        public bool Activo { get; set; } = true;
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
        public DateTime? ModificadoEn { get; set; }
        public DateTime? EliminadoEn { get; set; }

        // --- PROPIEDADES NO MAPEADAS ---
        public string ClaveVisual => string.IsNullOrWhiteSpace(Clave) ? (string.IsNullOrWhiteSpace(Nombre) ? "pza" : Nombre) : Clave;
        /// <summary>
        /// A blank category reads as "CONTEO". Any other value is only uppercased, without being
        /// checked against the known categories.
        /// </summary>
        public string CategoriaTexto => string.IsNullOrWhiteSpace(Categoria) ? "CONTEO" : Categoria.ToUpperInvariant();
        public string TextoEquivalencia
        {
            get
            {
                // The base-reference flag is checked first, and a factor of exactly 1 gives no
                // text.
                if (EsReferenciaBase) return "Base";
                if (FactorConversion == 1.0m) return string.Empty;
                // A null category goes through the null-conditional to the default arm, as does
                // any unknown one, so both use "pza".
                string unidadBase = Categoria?.ToLowerInvariant() switch
                {
                    "peso" => "kg",
                    "volumen" => "lt",
                    "longitud" => "mtr",
                    _ => "pza"
                };
                // Shows up to six decimals with trailing zeros dropped: factor 0.5 in "peso" gives
                // "= 0.5 kg", and factor 12 in "conteo" gives "= 12 pza". A zero or negative
                // factor gives an empty string.
                return FactorConversion > 0 ? $"= {FactorConversion:0.######} {unidadBase}" : string.Empty;
            }
        }

        public override string ToString() => ClaveVisual;
    }
}
