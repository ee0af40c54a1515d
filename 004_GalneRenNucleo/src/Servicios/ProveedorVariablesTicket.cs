/*
 * Keeps the catalogue of placeholders a ticket template may use, builds sample values to preview
 * them, and fills them into template text. ObtenerVariablesDisponibles returns the common
 * placeholders followed by one set chosen by receipt type. ObtenerValoresEjemplo builds a matching
 * dictionary of preview values, preferring names from the session when given. ResolverPlantilla
 * takes any such dictionary and substitutes its keys into a template. The static lists are shared
 * across calls and only read here, and no other state passes between methods, so they can be
 * called in any order.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using System.Text;

namespace GalneRen.Nucleo.Servicios;

public class ProveedorVariablesTicket : IProveedorVariablesTicket
{
    /// <summary>
    /// Built once when the type is first initialized, so the FECHA and HORA examples hold the clock
    /// at that moment and do not advance, unlike ObtenerValoresEjemplo, which reads the clock on
    /// every call.
    /// </summary>
    private static readonly List<VariableDisponibleDto> VariablesComunes = new List<VariableDisponibleDto>
    {
        new VariableDisponibleDto("{{EMPRESA}}", "Nombre del Negocio", "Negocio", "Empresa Demo S.R.L."),
        new VariableDisponibleDto("{{NEGOCIO}}", "Nombre del Negocio", "Negocio", "Empresa Demo S.R.L."),
        new VariableDisponibleDto("{{SUCURSAL}}", "Nombre de la Sucursal", "Negocio", "Casa Matriz"),
        new VariableDisponibleDto("{{DIRECCION_SUCURSAL}}", "Dirección de la Sucursal", "Dirección", "Calle 123 Principal"),
        new VariableDisponibleDto("{{TELEFONO_SUCURSAL}}", "Teléfono de la Sucursal", "Sucursal", "77771111"),
        new VariableDisponibleDto("{{NIT_SUCURSAL}}", "NIT de la Sucursal", "NIT", "1234567890"),
        new VariableDisponibleDto("{{USUARIO}}", "Usuario que realizó la operación", "Usuario", "admin"),
        new VariableDisponibleDto("{{CAJA}}", "Nombre de la Caja", "Usuario", "Caja 1"),
        new VariableDisponibleDto("{{FECHA}}", "Fecha de impresión (DD/MM/YYYY)", "Fecha", DateTime.Now.ToString("dd/MM/yyyy")),
        new VariableDisponibleDto("{{HORA}}", "Hora de impresión (HH:mm)", "Fecha", DateTime.Now.ToString("HH:mm")),
        new VariableDisponibleDto("{{FOLIO}}", "Folio / Número de Control", "Folio", "NE-0001")
    };

    private static readonly List<VariableDisponibleDto> VariablesVenta = new List<VariableDisponibleDto>
    {
        new VariableDisponibleDto("{{SUBTOTAL}}", "Subtotal", "Total", "120.00"),
        new VariableDisponibleDto("{{TOTAL}}", "Total de la venta", "Total", "120.00"),
        new VariableDisponibleDto("{{RECIBIDO}}", "Monto recibido", "Total", "200.00"),
        new VariableDisponibleDto("{{CAMBIO}}", "Cambio", "Total", "80.00"),
        new VariableDisponibleDto("{{DESCUENTO}}", "Descuento", "Total", "0.00"),
        new VariableDisponibleDto("{{CANTIDAD_ITEMS}}", "Cantidad de artículos", "Cantidad", "3"),
        new VariableDisponibleDto("{{CLIENTE}}", "Nombre del cliente", "Cliente", "Público General"),
        new VariableDisponibleDto("{{NUMERO}}", "Número de la venta", "Número", "V-0001")
    };

    private static readonly List<VariableDisponibleDto> VariablesCaja = new List<VariableDisponibleDto>
    {
        new VariableDisponibleDto("{{CORTE_ID}}", "Identificador del corte", "Corte", "1"),
        new VariableDisponibleDto("{{MONTO_INICIAL}}", "Monto inicial de la caja", "Apertura", "1500.00"),
        new VariableDisponibleDto("{{APERTURA}}", "Fecha y hora de apertura", "Apertura", "19/07/2026 08:00"),
        new VariableDisponibleDto("{{CIERRE}}", "Fecha y hora de cierre", "Apertura", "19/07/2026 18:00"),
        new VariableDisponibleDto("{{TOTAL_INGRESOS}}", "Total de ingresos", "Saldo", "1200.00"),
        new VariableDisponibleDto("{{TOTAL_EGRESOS}}", "Total de egresos", "Saldo", "200.00"),
        new VariableDisponibleDto("{{TOTAL_VENTAS}}", "Total de ventas", "Saldo", "1200.00"),
        new VariableDisponibleDto("{{SALDO_TEORICO}}", "Saldo teórico final", "Saldo", "1500.00"),
        new VariableDisponibleDto("{{SALDO_REAL}}", "Saldo real contado", "Saldo", "1500.00"),
        new VariableDisponibleDto("{{DIFERENCIA}}", "Diferencia de caja", "Saldo", "0.00")
    };

    /// <summary>
    /// MOVIMIENTO and MONTO also appear in VariablesInventario with other descriptions; no
    /// duplicate shows up because a single call appends only one type-specific list.
    /// </summary>
    private static readonly List<VariableDisponibleDto> VariablesCajaMovimiento = new List<VariableDisponibleDto>
    {
        new VariableDisponibleDto("{{MOVIMIENTO}}", "Tipo de movimiento (INGRESO / EGRESO)", "Movimiento", "INGRESO"),
        new VariableDisponibleDto("{{MONTO}}", "Monto del movimiento", "Movimiento", "200.00"),
        new VariableDisponibleDto("{{CONCEPTO}}", "Concepto del movimiento", "Movimiento", "Apertura caja")
    };

    private static readonly List<VariableDisponibleDto> VariablesInventario = new List<VariableDisponibleDto>
    {
        new VariableDisponibleDto("{{MOVIMIENTO}}", "Tipo de movimiento (Compra, Ajuste)", "Movimiento", "Compra"),
        new VariableDisponibleDto("{{MONTO}}", "Total del movimiento", "Movimiento", "500.00"),
        new VariableDisponibleDto("{{NOTA}}", "Nota o referencia", "Nota", "O-123"),
        new VariableDisponibleDto("{{PARTY}}", "Nombre, alias o código del tercero", "Nota", "Proveedor S.A."),
        new VariableDisponibleDto("{{CANTIDAD_STOCK}}", "Cantidad aplicada al stock", "Cantidad", "5"),
        new VariableDisponibleDto("{{STOCK_ANTES}}", "Stock antes de aplicar el movimiento", "Cantidad", "10"),
        new VariableDisponibleDto("{{STOCK_DESPUES}}", "Stock después de aplicar el movimiento", "Cantidad", "15")
    };

    /// <summary>
    /// FECHA_VENCIMIENTO is seven days after type initialization, not after the call that returns
    /// it.
    /// </summary>
    private static readonly List<VariableDisponibleDto> VariablesVale = new List<VariableDisponibleDto>
    {
        new VariableDisponibleDto("{{VALE_ID}}", "ID numérico del vale", "Folio", "1"),
        new VariableDisponibleDto("{{TIPO}}", "Tipo de vale / Producto", "Tipo", "Cajón Plástico"),
        new VariableDisponibleDto("{{CANTIDAD}}", "Cantidad de vales", "Cantidad", "2"),
        new VariableDisponibleDto("{{FECHA_EMISION}}", "Fecha de emisión", "Emisión", "19/07/2026 08:00"),
        new VariableDisponibleDto("{{FECHA_VENCIMIENTO}}", "Fecha de vencimiento", "Emisión", DateTime.Now.AddDays(7).ToString("dd/MM/yyyy")),
        new VariableDisponibleDto("{{SUCURSAL_EMISION}}", "Sucursal que emite el vale", "Sucursal", "Casa Matriz"),
        new VariableDisponibleDto("{{NOTA_VALE}}", "Nota adicional", "Nota", "NE-0001")
    };

    /// <summary>
    /// Returns a new list each call, common placeholders first, then those of the given receipt
    /// type.
    /// </summary>
    public IReadOnlyList<VariableDisponibleDto> ObtenerVariablesDisponibles(TipoComprobanteTicket tipo)
    {
        // Copying matters: calling AddRange on VariablesComunes itself would grow the shared
        // static list on every call and leak one type's placeholders into all others.
        var lista = new List<VariableDisponibleDto>(VariablesComunes);
        // A type value with no case here falls through and gets only the common placeholders.
        switch (tipo)
        {
            case TipoComprobanteTicket.Venta:
                lista.AddRange(VariablesVenta);
                break;
            case TipoComprobanteTicket.CorteCaja:
                lista.AddRange(VariablesCaja);
                break;
            case TipoComprobanteTicket.MovimientoCaja:
                lista.AddRange(VariablesCajaMovimiento);
                break;
            case TipoComprobanteTicket.MovimientoInventario:
                lista.AddRange(VariablesInventario);
                break;
            case TipoComprobanteTicket.ValeEnvase:
                lista.AddRange(VariablesVale);
                break;
        }
        return lista;
    }

    public string ResolverPlantilla(string plantilla, TipoComprobanteTicket tipo, IReadOnlyDictionary<string, string> valoresContexto)
    {
        // Null, empty or whitespace-only templates return an empty string before valoresContexto
        // is read, so a null dictionary is not touched on that path.
        if (string.IsNullOrWhiteSpace(plantilla)) return string.Empty;

        // tipo plays no part in the substitution; only the keys of valoresContexto decide what is
        // replaced.
        var sb = new StringBuilder(plantilla);
        // Keys are applied one after another in the dictionary's enumeration order, and
        // StringBuilder.Replace matches text exactly and case-sensitively, whatever comparer the
        // dictionary uses. For example, "Total: {{TOTAL}}" with {{TOTAL}} mapped to "120.00"
        // becomes "Total: 120.00", while "{{total}}" is left as is. Placeholders with no key stay
        // in the output literally, and a value that itself contains a later key's text is replaced
        // again.
        foreach (var (variable, valor) in valoresContexto)
        {
            // A null value becomes empty, which removes the placeholder from the output.
            sb.Replace(variable, valor ?? string.Empty);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Produces preview data shaped like VariablesComunes plus the type's own set, with a few extra
    /// keys for sales.
    /// </summary>
    public IReadOnlyDictionary<string, string> ObtenerValoresEjemplo(TipoComprobanteTicket tipo, IAppSesion? sesion = null)
    {
        var fechaActual = DateTime.Now;
        // A session name is used only when it has non-whitespace text; a null session or a blank
        // name falls back to the demo value. Negocio, sucursal, usuario and caja follow this rule;
        // EMPRESA below always keeps the fixed demo name.
        var negocio = !string.IsNullOrWhiteSpace(sesion?.NegocioNombre) ? sesion.NegocioNombre : "Empresa Demo S.R.L.";
        var sucursal = !string.IsNullOrWhiteSpace(sesion?.SucursalNombre) ? sesion.SucursalNombre : "Casa Matriz";
        var usuario = !string.IsNullOrWhiteSpace(sesion?.UsuarioNombre) ? sesion.UsuarioNombre : "admin";
        var caja = !string.IsNullOrWhiteSpace(sesion?.CajaNombre) ? sesion.CajaNombre : "Caja 1";

        // Lookups on this dictionary ignore case, so later indexer writes differing only in case
        // overwrite an entry rather than add one. The FOLIO sample depends on the type, and any
        // type not listed, Venta included, gets "NE-0001".
        var datosComunes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "{{EMPRESA}}", "Empresa Demo S.R.L." },
            { "{{NEGOCIO}}", negocio },
            { "{{SUCURSAL}}", sucursal },
            { "{{DIRECCION_SUCURSAL}}", "Calle 123 Principal" },
            { "{{TELEFONO_SUCURSAL}}", "77771111" },
            { "{{NIT_SUCURSAL}}", "1234567890" },
            { "{{USUARIO}}", usuario },
            { "{{CAJA}}", caja },
            { "{{FECHA}}", fechaActual.ToString("dd/MM/yyyy") },
            { "{{HORA}}", fechaActual.ToString("HH:mm") },
            { "{{FOLIO}}", tipo switch
                {
                    TipoComprobanteTicket.CorteCaja => "CI000000001",
                    TipoComprobanteTicket.MovimientoCaja => "MC-0001",
                    TipoComprobanteTicket.MovimientoInventario => "MI-0001",
                    TipoComprobanteTicket.ValeEnvase => "1",
                    _ => "NE-0001"
                } }
        };

        // Indexer assignment adds each key or replaces it. Any type without a case returns only
        // the common entries. Venta also writes VENTA_ID and CODIGO_VENTA, which
        // ObtenerVariablesDisponibles does not list, so the sample dictionary can hold keys the
        // catalogue does not show.
        switch (tipo)
        {
            case TipoComprobanteTicket.Venta:
                datosComunes["{{SUBTOTAL}}"] = "120.00";
                datosComunes["{{TOTAL}}"] = "120.00";
                datosComunes["{{RECIBIDO}}"] = "200.00";
                datosComunes["{{CAMBIO}}"] = "80.00";
                datosComunes["{{DESCUENTO}}"] = "0.00";
                datosComunes["{{CANTIDAD_ITEMS}}"] = "3";
                datosComunes["{{CLIENTE}}"] = "Público General";
                datosComunes["{{NUMERO}}"] = "V-0001";
                datosComunes["{{VENTA_ID}}"] = "V-0001";
                datosComunes["{{CODIGO_VENTA}}"] = "V-0001";
                break;
            case TipoComprobanteTicket.CorteCaja:
                datosComunes["{{CORTE_ID}}"] = "1";
                datosComunes["{{MONTO_INICIAL}}"] = "1500.00";
                datosComunes["{{APERTURA}}"] = "19/07/2026 08:00";
                datosComunes["{{CIERRE}}"] = "19/07/2026 18:00";
                datosComunes["{{TOTAL_INGRESOS}}"] = "1200.00";
                datosComunes["{{TOTAL_EGRESOS}}"] = "200.00";
                datosComunes["{{TOTAL_VENTAS}}"] = "1200.00";
                datosComunes["{{SALDO_TEORICO}}"] = "1500.00";
                datosComunes["{{SALDO_REAL}}"] = "1500.00";
                datosComunes["{{DIFERENCIA}}"] = "0.00";
                break;
            case TipoComprobanteTicket.MovimientoCaja:
                datosComunes["{{MOVIMIENTO}}"] = "INGRESO";
                datosComunes["{{MONTO}}"] = "200.00";
                datosComunes["{{CONCEPTO}}"] = "Apertura caja";
                break;
            case TipoComprobanteTicket.MovimientoInventario:
                datosComunes["{{MOVIMIENTO}}"] = "Compra";
                datosComunes["{{MONTO}}"] = "500.00";
                datosComunes["{{NOTA}}"] = "O-123";
                datosComunes["{{PARTY}}"] = "Proveedor S.A.";
                datosComunes["{{CANTIDAD_STOCK}}"] = "5";
                datosComunes["{{STOCK_ANTES}}"] = "10";
                datosComunes["{{STOCK_DESPUES}}"] = "15";
                break;
            case TipoComprobanteTicket.ValeEnvase:
                datosComunes["{{VALE_ID}}"] = "1";
                datosComunes["{{TIPO}}"] = "Cajón Plástico";
                datosComunes["{{CANTIDAD}}"] = "2";
                datosComunes["{{FECHA_EMISION}}"] = "19/07/2026 08:00";
                // Uses the same fechaActual as FECHA, so the expiry shown is exactly seven days
                // after the preview date of this call.
                datosComunes["{{FECHA_VENCIMIENTO}}"] = fechaActual.AddDays(7).ToString("dd/MM/yyyy");
                // Follows the session branch name chosen above, so it matches SUCURSAL in the same
                // preview.
                datosComunes["{{SUCURSAL_EMISION}}"] = sucursal;
                datosComunes["{{NOTA_VALE}}"] = "NE-0001";
                break;
        }

        // The mutable Dictionary is handed out through the read-only interface; a new one is built
        // per call, so callers do not share it.
        return datosComunes;
    }
}
