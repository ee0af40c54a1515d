using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Resumen operativo del turno activo: quién, cuándo, cuánto y cuántos tickets lleva.
/// No sustituye el arqueo contable — ver CorteCaja para eso.
/// Calculado por ServicioTurnos desde dos fuentes independientes:
///   a) Tabla Turnos — fondo inicial y estado operativo (caja físicamente abierta)
///   b) Tabla Ventas — totales desde FechaTurno > FechaCierre de último corte contable,
///      o desde TurnoClaveUnica si nunca se ha corrido corte en la caja
///
/// Dos vistas complementarias:
///   - Vista "del turno"      → desde AbiertoEn hasta ahora (lo que se acumuló aunque no se haya cortado)
///   - Vista "periodo actual" → desde último corte contable (lo que se reportará en siguiente corte contable)
///
/// El bug que originaba la confusión entre turno y ventas (2026-04-30):
/// el SP SPCorteCajaRango avanza FechaCierre del Turno actual cada vez que se corre corte,
/// así que ventas posteriores al corte quedaban fuera del filtro de Turnos hasta el siguiente corte.
/// Por eso las ventas del periodo se calculan directamente desde Ventas, no desde Turnos.
/// </summary>
public record DtoResumenTurno
{
    // ======================================================
    //  SECCIÓN 1: Datos del turno (tabla Turnos)
    // ======================================================

    public string TurnoId { get; init; } = string.Empty;
    /// <summary>
    /// Identity fields default to empty text, never null, so bindings always show a value even when
    /// the record is only partly filled.
    /// </summary>
    public string CajaId { get; init; } = string.Empty;
    public string CajaNombre { get; init; } = string.Empty;
    public string UsuarioId { get; init; } = string.Empty;
    public string UsuarioNombre { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the local clock at construction, so a record built without this field shows the
    /// creation time as the opening time, not an empty date.
    /// </summary>
    public DateTime AbiertoEn { get; init; } = DateTime.Now;
    public decimal FondoInicial { get; init; }

    // ======================================================
    //  SECCIÓN 2: Totales desde apertura del turno
    // ======================================================

    public decimal TotalVentas { get; init; }
    /// <summary>
    /// Cash, card, transfer, credit, vouchers and other are kept separately; only the cash figure
    /// enters EfectivoEsperadoEnCajon.
    /// </summary>
    public decimal VentasEfectivo { get; init; }
    public decimal VentasTarjeta { get; init; }
    public decimal VentasTransferencia { get; init; }
    public decimal VentasCredito { get; init; }
    public decimal VentasVales { get; init; }
    public decimal VentasOtros { get; init; }
    /// <summary>
    /// Cash in and cash out are both positive amounts; the expected-cash formula adds entries and
    /// subtracts exits, so a negative value here would flip its effect.
    /// </summary>
    public decimal TotalEntradas { get; init; }
    public decimal TotalSalidas { get; init; }
    /// <summary>
    /// Tickets and cancellations are counted separately; SubtextoTickets shows ConteoTickets as
    /// given, without subtracting cancellations.
    /// </summary>
    public int ConteoTickets { get; init; }
    public int TotalCancelaciones { get; init; }

    /// <summary>
    /// Efectivo esperado en cajón: fondo + ventas efectivo + entradas - salidas.
    /// Es la referencia del turno para arqueo de efectivo físico en gaveta.
    /// No incluye tarjeta ni transferencia — esos pagos llegan a cuenta bancaria.
    /// </summary>
    public decimal EfectivoEsperadoEnCajon =>
        FondoInicial + VentasEfectivo + TotalEntradas - TotalSalidas;

    // ======================================================
    //  SECCIÓN 3: Periodo actual = desde último corte contable hasta ahora
    //
    // Aquí se calculan desde la tabla Ventas filtrando por:
    //   Ventas.TurnoClaveUnica = TurnoId   (todas las ventas del turno vigente)
    //   Ventas.FechaTurno      > PeriodoDesde   (solo las posteriores al último corte)
    //
    // Es lo que se reportará en el siguiente corte contable. Cuando se corre corte,
    // estos campos caen a 0, y los del turno (Sección 2) siguen acumulando.
    //
    // Si nunca se ha corrido corte en la caja, PeriodoDesde = AbiertoEn y los totales de
    // este periodo coincidirán 1:1 con los del turno (sin ventas previas que excluir).
    // ======================================================

    /// <summary>Indica si la caja ya tuvo al menos un corte de caja en su vida útil.</summary>
    public bool TieneCortePrevio { get; init; }

    /// <summary>Folio del último corte contable ejecutado en esta caja, o null si nunca se ha cortado.</summary>
    public string? FolioCortePrevio { get; init; }

    /// <summary>Fecha desde la cual se acumulan los totales del periodo actual. Últimacorte.FechaCierre si la caja tiene un corte previo, AbiertoEn si nunca se ha cortado.</summary>
    public DateTime? PeriodoDesde { get; init; }

    /// <summary>
    /// These period fields are supplied by the caller, not derived from the turn totals; after a
    /// cash cut they restart at 0 while the Section 2 totals keep growing.
    /// </summary>
    public decimal VentasEfectivoPeriodo { get; init; }
    public decimal VentasTarjetaPeriodo { get; init; }
    public decimal VentasTransferenciaPeriodo { get; init; }

    /// <summary>
    /// The period total is stored, not summed here, so it need not equal cash + card + transfer of
    /// the period; other payment methods have no period breakdown in this record.
    /// </summary>
    public decimal TotalVentasPeriodo { get; init; }
    /// <summary>
    /// Period ticket count has no formatted text or subtext of its own; display code reads the
    /// number directly.
    /// </summary>
    public int ConteoTicketsPeriodo { get; init; }

    /// <summary>
    /// Efectivo esperado en cajón del periodo: fondo + ventas efectivo del periodo - salidas del periodo.
    /// Entradas del periodo NO se restan porque no están contabilizadas en el cajón físico
    /// (igual criterio que el corte parcial).
    /// Es lo que la dependienta debería ver como referencia mientras el turno sigue activo.
    /// </summary>
    public decimal EfectivoEsperadoPeriodo { get; init; }

    // ======================================================
    //  SECCIÓN 5: Movimientos de envases retornables
    //
    //  Métricas operativas del periodo vigente — paralelo a las Sección 3.
    //  Fuente: tabla Envases (transacciones físicas: Prestado / Devuelto) para
    //  contadores; monto se calcula sumando Precio del catálogo Productos vía
    //  Envases.ClaveSAT (ALGUNA_CLAVESAT) — un envase puede tener múltiples
    //  productos con distintos precios y se usa el promedio para el periodo.
    //
    //  Nota: la tabla EnvasesPrestados YA NO se escribe desde DialogCobro/
    //  DialogConfirmarCobro (la columna VentaId no existe en NICE 3.0). Antes
    //  el banner inferior leía ahí; ahora se unificó con la fuente real Envases.
    //
    //  Balance neto = Prestados − Devueltos. Si es positivo, el cliente se llevó
    //  más envases de los que se devolvieron; si negativo, se devolvieron al
    //  pagarle (crédito a su favor). Es un balance operativo, NO contable —
    //  el cobro fiscal real ya se procesó por la venta normal.
    //
    //  Los "vales caducados" son envases que pasaron a Estatus='Estandar'
    //  (los corre ServicioCaducidadEnvases al iniciar). Se reportan aparte
    //  porque representan envase físico recibido pero NO devuelto al cliente
    //  por capricho/falta — revisar con personal antes de liberar.
    // ======================================================

    /// <summary>Cuántos envases se prestaron desde el último corte (línea con estatus=Prestado en Envases).</summary>
    public int EnvasesPrestadosConteo { get; init; }

    /// <summary>Suma del precio de prestado del periodo: AVG(Precio) del catálogo Productos × EnvasesPrestadosConteo.</summary>
    public decimal EnvasesPrestadosMonto { get; init; }

    /// <summary>Cuántos envases se devolvieron desde el último corte (línea con estatus=Devuelto).</summary>
    public int EnvasesDevueltosConteo { get; init; }

    /// <summary>Suma del crédito que se le dio al cliente: AVG(Precio) del catálogo × EnvasesDevueltosConteo.</summary>
    public decimal EnvasesDevueltosMonto { get; init; }

    /// <summary>Balance neto del periodo: monto de prestados − monto de devueltos. Positivo = cliente se llevó envases; negativo = cliente devolvió a cambio de crédito.</summary>
    public decimal EnvasesBalanceNetoMonto =>
        EnvasesPrestadosMonto - EnvasesDevueltosMonto;

    /// <summary>Cantidad de envases que pasaron a estatus Estandar (caducados) en el periodo. El sistema los movió automáticamente al retornar la app, asumiendo que el cliente quiere conservarlos comprados.</summary>
    public int EnvasesValesCaducadosConteo { get; init; }

    /// <summary>Monto de los vales caducados del periodo.</summary>
    public decimal EnvasesValesCaducadosMonto { get; init; }

    /// <summary>True si hay movimientos activos en envases o caducados — controla la visibilidad del banner inferior.</summary>
    public bool TieneMovimientosEnvases =>
        EnvasesPrestadosConteo > 0 || EnvasesDevueltosConteo > 0 || EnvasesValesCaducadosConteo > 0;

    // Formateados para mostrar directamente en XAML
    public string EnvasesPrestadosMontoFormato =>
        EnvasesPrestadosMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// The currency text for es-MX puts the sign before the symbol when negative, so the net
    /// balance below can show as a negative peso amount.
    /// </summary>
    public string EnvasesDevueltosMontoFormato =>
        EnvasesDevueltosMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Example: 12 lent at 10.00 and 15 returned at 10.00 give 120.00 − 150.00 = −30.00, shown as a
    /// negative amount.
    /// </summary>
    public string EnvasesBalanceNetoMontoFormato =>
        EnvasesBalanceNetoMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Expired vouchers are not part of the net balance; they are shown separately, and their count
    /// alone can still make the banner visible.
    /// </summary>
    public string EnvasesValesCaducadosMontoFormato =>
        EnvasesValesCaducadosMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // Formateados para mostrar directamente en XAML
    public string FondoInicialFormato =>
        FondoInicial.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string TotalVentasFormato =>
        TotalVentas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasEfectivoFormato =>
        VentasEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasTarjetaFormato =>
        VentasTarjeta.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasTransferenciaFormato =>
        VentasTransferencia.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasCreditoFormato =>
        VentasCredito.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasValesFormato =>
        VentasVales.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasOtrosFormato =>
        VentasOtros.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string TotalEntradasFormato =>
        TotalEntradas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string TotalSalidasFormato =>
        TotalSalidas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Example: fund 500, cash sales 1,200, entries 100, exits 300 gives 1,500 expected in the
    /// drawer.
    /// </summary>
    public string EfectivoEsperadoFormato =>
        EfectivoEsperadoEnCajon.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // Formateados para la Sección "Desde el último corte"
    public string VentasEfectivoPeriodoFormato =>
        VentasEfectivoPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasTarjetaPeriodoFormato =>
        VentasTarjetaPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string VentasTransferenciaPeriodoFormato =>
        VentasTransferenciaPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string TotalVentasPeriodoFormato =>
        TotalVentasPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// EfectivoEsperadoPeriodo is a stored value, unlike EfectivoEsperadoEnCajon, which is
    /// computed; changing the turn fields never changes this text.
    /// </summary>
    public string EfectivoEsperadoPeriodoFormato =>
        EfectivoEsperadoPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // Texto interpretativo para el subtexto de Tickets
    public string SubtextoTickets
    {
        // Recomputed on every read, so a changed record instance always yields fresh text.
        get
        {
            // Singular "cancelado" at exactly 1, plural from 2 up; with zero cancellations the
            // count is left out entirely rather than showing "0 cancelados".
            if (TotalCancelaciones > 0)
                return $"{ConteoTickets} tickets · {TotalCancelaciones} cancelado{(TotalCancelaciones > 1 ? "s" : "")}";
            return $"{ConteoTickets} tickets en turno";
        }
    }
}
