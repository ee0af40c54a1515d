// ==========================================================================
// ENTIDAD POCO - Base de Datos Local (Firebird)
// ==========================================================================

using GalneRen.Nucleo.Dominio.Constantes;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    /// <summary>
    /// Contextos de atajos de teclado del POS.
    /// </summary>
    public static class ContextoAtajo
    {
        /// <summary>
        /// Exact lowercase keys for the two shortcut contexts, the main POS screen and the payment
        /// modal.
        /// </summary>
        public const string PosPrincipal = "pos_principal";
        public const string ModalCobro = "modal_cobro";
    }

    /// <summary>
    /// Modos de impresión de tickets al finalizar venta.
    /// </summary>
    public enum ModoImpresionTicketVenta
    {
        /// <summary>
        /// Description holds a readable label; values 0 to 2 match ModoImpresionInventario member
        /// for member.
        /// </summary>
        [System.ComponentModel.Description("Imprimir automáticamente")]
        Automatico = 0,
        [System.ComponentModel.Description("Preguntar siempre al cobrar")]
        Preguntar = 1,
        [System.ComponentModel.Description("No imprimir automáticamente (Manual)")]
        Desactivado = 2
    }

    /// <summary>
    /// Modos de impresión de tickets de ajuste inventario.
    /// </summary>
    public enum ModoImpresionInventario
    {
        [System.ComponentModel.Description("Imprimir automáticamente")]
        Automatico = 0,
        [System.ComponentModel.Description("Preguntar siempre al ajustar")]
        Preguntar = 1,
        [System.ComponentModel.Description("No imprimir automáticamente (Manual)")]
        Desactivado = 2
    }

    /// <summary>
    /// Marcas de báscula soportadas.
    /// </summary>
    public enum MarcaBascula
    {
        /// <summary>
        /// Here Description holds a lowercase brand key rather than a sentence, unlike the
        /// print-mode enums.
        /// </summary>
        [System.ComponentModel.Description("generica")]
        Generica = 0,
        [System.ComponentModel.Description("torrey")]
        Torrey = 1,
        [System.ComponentModel.Description("cas")]
        Cas = 2,
        [System.ComponentModel.Description("mettler")]
        Mettler = 3,
        [System.ComponentModel.Description("rhino")]
        Rhino = 4,
        [System.ComponentModel.Description("systel")]
        Systel = 5,
        [System.ComponentModel.Description("dibal")]
        Dibal = 6,
        [System.ComponentModel.Description("ohaus")]
        Ohaus = 7
    }

    /// <summary>
    /// Ninguna is zero, so an unset printer connection field means no printer.
    /// </summary>
    public enum TipoConexionImpresora
    {
        Ninguna = 0,
        WindowsSpooler = 1,
        RedTcp = 2
    }

    /// <summary>
    /// Casting either member to int yields 32 or 48, not 58 or 80, so code that needs millimetres
    /// must not use the numeric value.
    /// </summary>
    public enum AnchoPapelImpresora
    {
        Mm58 = 32,
        Mm80 = 48
    }

    /// <summary>
    /// Ninguna is zero, so an unset scale type means no scale; SerialCOM and Simulador are the only
    /// non-empty choices.
    /// </summary>
    public enum TipoBascula
    {
        Ninguna = 0,
        SerialCOM = 1,
        Simulador = 2
    }

    /// <summary>
    /// PorImpresora is zero, so an unset field opens the drawer through the printer rather than by
    /// direct serial.
    /// </summary>
    public enum ModoAperturaCajon
    {
        PorImpresora = 0,
        SerialDirecto = 1
    }
}
