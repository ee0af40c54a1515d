using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Códigos y valores fijos de ServicioVenta. Donde el código ya existe en CodigosError o en otra
/// clase de constantes, se toma de ahí.
/// </summary>
public partial class ServicioVenta
{
    /// <summary>Constantes propias de ServicioVenta (anidadas para no ocultar el espacio GalneRen.Nucleo.Constantes).</summary>
    private static class Constantes
    {
        /// <summary>Nombre mostrado cuando la venta no tiene cliente.</summary>
        public const string PublicoGeneral = "Público General";

        /// <summary>Códigos de error de las operaciones de venta.</summary>
        public static class Errores
        {
            public const string VentaNoAutenticada = CodigosError.NoAutorizado;
            public const string VentaDatosInvalidos = CodigosError.DatosInvalidos;
            public const string ValidacionIla3 = CodigosError.LicenciaInvalida;
            public const string VentaPagoInsuficiente = CodigosError.PagoInsuficiente;
            public const string VentaImportesInconsistentes = CodigosError.DatosInvalidos;
            public const string VentaSinCaja = CodigosError.CajaNoAbierta;
            public const string VentaSinTurnoActivo = CodigosError.CajaNoAbierta;
            public const string VentaStockInsuficiente = CodigosError.StockInsuficiente;
            public const string VentaPromocionInvalida = "PROMOCION_INVALIDA";
            public const string VentaTicketNoEncontrado = CodigosError.TicketNoEncontrado;
            public const string ServidorFalla = CodigosError.ErrorInterno;
            public const string VentaCancelarSinTicketId = CodigosError.DatosInvalidos;
            public const string VentaCancelarSinMotivo = CodigosError.DatosInvalidos;
            public const string VentaCancelarNoAutenticada = CodigosError.NoAutorizado;
            public const string VentaCancelarPinRequerido = CodigosError.PermisoInsuficiente;
            public const string VentaCancelarPinInvalido = CodigosError.CredencialesInvalidas;
            public const string VentaCancelarRangoInsuficiente = CodigosError.PermisoInsuficiente;
            public const string VentaCancelarSupervisorNoDisponible = "AUTORIZACION_NO_DISPONIBLE";
        }

        /// <summary>Valores de Producto.PoliticaStock (0 hereda la regla general, 1 bloquea sin stock).</summary>
        public static class PoliticaStock
        {
            public const int Inherit = 0;
            public const int Bloquear = 1;
        }

        /// <summary>Claves de permiso que usa la venta.</summary>
        public static class Permisos
        {
            public const string CancelarPorMonto = ConstantesPermisos.VentasCancelarTicket;
        }

        /// <summary>Identificadores fijos de entidades especiales.</summary>
        public static class Entidades
        {
            public const string IdArticuloComun = ProductoConstantes.IdArticuloComun;
        }
    }
}
