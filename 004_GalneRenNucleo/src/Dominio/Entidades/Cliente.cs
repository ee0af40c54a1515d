/*
 * Defines a customer with tax data and a credit balance, and a payment record that lowers that
 * balance. Money is kept in whole centavos as int, and read-only decimal properties turn it into
 * pesos. Neither class checks or updates the other: keeping SaldoActualCentavos in step with each
 * AbonoCliente is left to the caller.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    // ─────────────────────────────────────────────────────────────────────────
    // Entidad Cliente — con soporte para crédito y datos fiscales
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Cliente con perfil fiscal y control de crédito.</summary>
    public class Cliente
    {
        public string ClienteId          { get; set; } = string.Empty;
        public string NegocioId          { get; set; } = string.Empty;
        public string Nombre             { get; set; } = string.Empty;

        // Datos fiscales
        public string Telefono           { get; set; }
        public string Email              { get; set; }
        public string Rfc                { get; set; }
        /// <summary>
        /// Alias of Rfc with no storage of its own, so setting either property changes both.
        /// </summary>
        public string IdentificacionFiscal {
            get => Rfc;
            set => Rfc = value;
        }
        public string Direccion          { get; set; }
        public string RazonSocial        { get; set; }
        public string CodigoPostal       { get; set; }
        public string RegimenFiscal      { get; set; }
        /// <summary>
        /// The CFDI use code defaults to G03 unless set.
        /// </summary>
        public string UsoCfdi            { get; set; } = "G03";

        // Control de crédito
        public int  LimiteCreditoCentavos { get; set; }
        /// <summary>
        /// Same centavo scale as the limit, so 12345 means 123.45 pesos.
        /// </summary>
        public int  SaldoActualCentavos   { get; set; }
        /// <summary>
        /// Defaults to 30 days for new customers.
        /// </summary>
        public int  DiasCredito           { get; set; } = 30;
        public bool Activo                { get; set; } = true;
        public string ListaPrecioId       { get; set; }

        // Auditoría
        public DateTime  CreadoEn    { get; set; } = DateTime.UtcNow;
        public DateTime? ModificadoEn { get; set; }
        public DateTime? EliminadoEn  { get; set; }

        // ── Propiedades calculadas ────────────────────────────────────────────
        public decimal LimiteCredito     => LimiteCreditoCentavos / 100m;
        /// <summary>
        /// Dividing by 100m keeps exact cents: 62000 becomes 620.00.
        /// </summary>
        public decimal SaldoActual       => SaldoActualCentavos   / 100m;
        /// <summary>
        /// Clamped at zero, so an overdrawn account reads as no credit left. With a limit of 50000
        /// and a balance of 62000 centavos, 500.00 - 620.00 gives -120.00, and the result is 0.
        /// </summary>
        public decimal CreditoDisponible => Math.Max(0m, LimiteCredito - SaldoActual);
        /// <summary>
        /// True only for a positive limit; zero or negative means no credit line.
        /// </summary>
        public bool    TieneCredito      => LimiteCreditoCentavos > 0;
    }

    /// <summary>Movimiento de pago que reduce el saldo pendiente de un cliente.</summary>
    public class AbonoCliente
    {
        public string  AbonoId           { get; set; } = string.Empty;
        public string  ClienteId         { get; set; } = string.Empty;
        public string  CajaId            { get; set; }
        public string  SucursalId        { get; set; }
        public string  UsuarioId         { get; set; }
        public int     MontoCentavos     { get; set; }
        public string  FormaPago         { get; set; } = "efectivo";
        /// <summary>
        /// Balance before and after this payment, stored as set by the caller and not computed
        /// here.
        /// </summary>
        public int     SaldoAnteriorCentavos { get; set; }
        public int     SaldoDespuesCentavos  { get; set; }
        public string  Referencia        { get; set; }
        public string  Nota              { get; set; }
        public DateTime CreadoEn         { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Centavos to pesos, as in Cliente: 15050 gives 150.50.
        /// </summary>
        public decimal Monto          => MontoCentavos         / 100m;
        public decimal SaldoAnterior  => SaldoAnteriorCentavos / 100m;
        public decimal SaldoDespues   => SaldoDespuesCentavos  / 100m;
    }
}
