namespace GalneRen.Nucleo.Constantes;

/// <summary>Textos y valores del adaptador de TAECEL.</summary>
public static class ConstantesServiciosElectronicos
{
    /// <summary>Clave del proveedor, la misma que se guarda en la base de datos.</summary>
    public static class Proveedor
    {
        public const string Taecel = "taecel";
    }

    /// <summary>Estatus de un depósito reportado (texto libre de ServicioDeposito.Estado).</summary>
    public static class Estatus
    {
        public const string Pendiente = "Pendiente";
        public const string Liberada = "Liberada";
        public const string Rechazada = "Rechazada";
    }

    public static class MensajesResultado
    {
        public const string ReporteDepositoModoPruebasOk = "Depósito simulado en modo pruebas.";
    }

    /// <summary>Prefijos de los folios de un depósito reportado.</summary>
    public static class SufijosFolio
    {
        public const string FolioInternoPrefijo = "DEP-";
        public const string FolioProveedorPrefijo = "TAE-";
    }

    /// <summary>
    /// Cuentas para depositar saldo a TAECEL. Las CLABE y el convenio son valores de ejemplo: no son
    /// las cuentas reales del proveedor.
    /// </summary>
    public static class ClabeTaecel
    {
        public const string Principal = "012180000000000015";
        public const string Beneficiario = "TAECEL";
        public const string PrefijoReferenciaCie = "TAE";
        public const string ReferenciaCieControl = "TAE0000000";
        public const string ConvenioCieTaecel = "0000000";

        public const string BancoBbvaClave = "BBVA";
        public const string InstruccionBbva = "Transfiera por SPEI a la CLABE indicada; el saldo se abona al confirmar el depósito.";

        public const string BancoSantanderEtiqueta = "Santander";
        public const string ClabeSantanderSimulada = "014180000000000000";
        public const string InstruccionCie = "Deposite en ventanilla o practicaja con el convenio CIE y la referencia indicados.";

        public const string BancoStpCredix = "STP / Credix";
        public const string ClabeStpSimulada = "646180000000000009";
        public const string InstruccionStpCredix = "Transfiera por SPEI a la CLABE de STP indicando la referencia en el concepto.";

        public const string BancoBanorteTiendaEstandar = "Banorte (tienda, estándar)";
        public const string ClabeBanorteTiendaSimulada = "072180000000000000";
        public const string InstruccionBanorteEstandar = "Deposite en tienda de conveniencia con servicio Banorte indicando la referencia.";

        public const string BancoBanorteTiendaClasica = "Banorte (tienda, clásica)";
        public const string ClabeBanorteTiendaClasicaSimulada = "072180000000000013";
        public const string InstruccionBanorteClasica = "Deposite en tienda de conveniencia con servicio Banorte clásico indicando la referencia.";
    }
}
