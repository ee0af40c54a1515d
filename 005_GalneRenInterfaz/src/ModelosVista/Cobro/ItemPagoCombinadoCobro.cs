using System.Globalization;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    /// <summary>
    /// ViewModel item para un pago dentro de un cobro combinado
    /// Representa una forma de pago específica con su monto y referencia opcional
    /// </summary>
    public record ItemPagoCombinadoCobro
    {
        /// <summary>
        /// Forma de pago seleccionada (de catálogo personalizado)
        /// </summary>
        public FormaPagoPersonalizada FormaPago { get; init; } = new();

        /// <summary>
        /// Monto asignado a esta forma de pago
        /// </summary>
        public decimal Monto { get; init; }

        /// <summary>
        /// Referencia/código de comprobante (opcional)
        /// </summary>
        public string Referencia { get; init; } = null;

        /// <summary>
        /// Clave (código) de la forma de pago
        /// </summary>
        public string Clave => FormaPago.Clave;

        /// <summary>
        /// Nombre de la forma de pago (ej. "Efectivo", "Tarjeta")
        /// </summary>
        public string Nombre => FormaPago.Nombre;

        /// <summary>
        /// Icono de la forma de pago
        /// </summary>
        public string Icono => FormaPago.Icono;

        /// <summary>
        /// Indica si esta forma permite cambio superior al monto
        /// </summary>
        public bool PermiteCambio => FormaPago.PermiteCambio;

        /// <summary>
        /// Indica si es una operación a crédito/cuenta
        /// </summary>
        public bool EsCredito => FormaPago.EsCredito;

        /// <summary>
        /// Monto formateado para mostrar en moneda MXN
        /// </summary>
        public string MontoFormato => Monto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

        /// <summary>
        /// Resumen del pago (nombre + referencia si existe)
        /// </summary>
        public string ResumenConReferencia
        {
            // Uses Nombre alone when the reference is null, empty or only whitespace, so a blank
            // reference never shows an empty "(Ref: )".
            get
            {
                if (string.IsNullOrWhiteSpace(Referencia))
                    return Nombre;
                return $"{Nombre} (Ref: {Referencia})";
            }
        }
    }
}
