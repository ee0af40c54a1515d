/*
 * Stores and reads fiscal receipts in the facturacion_comprobantes table with Dapper. Each method
 * opens its own connection through the injected IConexionBD and disposes it with await using, so
 * the methods share no state beyond that dependency. GuardarComprobanteAsync is an upsert keyed by
 * ComprobanteId: it assigns an id when blank, then checks for the row to choose UPDATE or INSERT.
 * Two narrower updates record the stamping outcome: success sets estado to 'timbrada' and clears
 * any error, failure sets 'error' with its message. Every read selects the same aliased column
 * list, so rows map onto ComprobanteFiscal by property name.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios;

public class RepositorioFacturacion : IRepositorioFacturacion
{
    /// <summary>
    /// Source of connections; each method opens a connection through it and disposes that
    /// connection before returning.
    /// </summary>
    private readonly IConexionBD _conexion;

    /// <summary>
    /// Aliases each snake_case column to the matching ComprobanteFiscal property name so Dapper can
    /// map it. All four read methods select through this list, so a new column is only read once it
    /// is added here with an alias that matches a property.
    /// </summary>
    private const string ColumnasSelect = @"
        comprobante_id            AS ComprobanteId,
        negocio_id                AS NegocioId,
        ticket_id                 AS TicketId,
        cliente_id                AS ClienteId,
        tipo_comprobante          AS TipoComprobante,
        serie                     AS Serie,
        folio                     AS Folio,
        uuid                      AS Uuid,
        rfc_emisor                AS RfcEmisor,
        razon_social_emisor       AS RazonSocialEmisor,
        regimen_fiscal_emisor     AS RegimenFiscalEmisor,
        lugar_expedicion          AS LugarExpedicion,
        rfc_receptor              AS RfcReceptor,
        razon_social_receptor     AS RazonSocialReceptor,
        regimen_fiscal_receptor   AS RegimenFiscalReceptor,
        domicilio_fiscal_receptor AS DomicilioFiscalReceptor,
        uso_cfdi                  AS UsoCfdi,
        forma_pago_sat            AS FormaPagoSat,
        metodo_pago_sat           AS MetodoPagoSat,
        subtotal_centavos         AS SubtotalCentavos,
        descuento_centavos        AS DescuentoCentavos,
        impuestos_centavos        AS ImpuestosCentavos,
        total_centavos            AS TotalCentavos,
        moneda                    AS Moneda,
        estado                    AS Estado,
        xml_timbrado              AS XmlTimbrado,
        sello_sat                 AS SelloSat,
        sello_cfdi                AS SelloCfdi,
        cadena_original           AS CadenaOriginal,
        qr_cadena                 AS QrCadena,
        error_mensaje             AS ErrorMensaje,
        fecha_timbrado            AS FechaTimbrado,
        creado_en                 AS CreadoEn,
        cancelado_en              AS CanceladoEn,
        motivo_cancelacion        AS MotivoCancelacion";

    public RepositorioFacturacion(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Saves the whole entity and returns its id, which is generated when the caller leaves it
    /// blank.
    /// </summary>
    public async Task<string> GuardarComprobanteAsync(ComprobanteFiscal comprobante)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // Writes a new Guid in "N" format (32 hex digits, no dashes) back onto the passed object,
        // so the caller's instance carries the id that is used for the existence check, the write
        // and the return value.
        if (string.IsNullOrWhiteSpace(comprobante.ComprobanteId))
        {
            comprobante.ComprobanteId = Guid.NewGuid().ToString("N");
        }

        // COUNT(1) gives 0 or a positive number, and that choice between UPDATE and INSERT is the
        // whole upsert logic.
        var existe = await conexion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM facturacion_comprobantes WHERE comprobante_id = @ComprobanteId;",
            new { comprobante.ComprobanteId });

        if (existe > 0)
        {
            // Passes the entity itself as the parameter object. negocio_id and creado_en are not
            // in the SET list, so once a row exists its business and creation time keep the values
            // from the insert.
            await conexion.ExecuteAsync(@"
                UPDATE facturacion_comprobantes SET
                    ticket_id = @TicketId,
                    cliente_id = @ClienteId,
                    tipo_comprobante = @TipoComprobante,
                    serie = @Serie,
                    folio = @Folio,
                    uuid = @Uuid,
                    rfc_emisor = @RfcEmisor,
                    razon_social_emisor = @RazonSocialEmisor,
                    regimen_fiscal_emisor = @RegimenFiscalEmisor,
                    lugar_expedicion = @LugarExpedicion,
                    rfc_receptor = @RfcReceptor,
                    razon_social_receptor = @RazonSocialReceptor,
                    regimen_fiscal_receptor = @RegimenFiscalReceptor,
                    domicilio_fiscal_receptor = @DomicilioFiscalReceptor,
                    uso_cfdi = @UsoCfdi,
                    forma_pago_sat = @FormaPagoSat,
                    metodo_pago_sat = @MetodoPagoSat,
                    subtotal_centavos = @SubtotalCentavos,
                    descuento_centavos = @DescuentoCentavos,
                    impuestos_centavos = @ImpuestosCentavos,
                    total_centavos = @TotalCentavos,
                    moneda = @Moneda,
                    estado = @Estado,
                    xml_timbrado = @XmlTimbrado,
                    sello_sat = @SelloSat,
                    sello_cfdi = @SelloCfdi,
                    cadena_original = @CadenaOriginal,
                    qr_cadena = @QrCadena,
                    error_mensaje = @ErrorMensaje,
                    fecha_timbrado = @FechaTimbrado,
                    cancelado_en = @CanceladoEn,
                    motivo_cancelacion = @MotivoCancelacion
                WHERE comprobante_id = @ComprobanteId;",
                comprobante);
        }
        else
        {
            // The insert lists neither cancelado_en nor motivo_cancelacion, so a new row gets
            // whatever the table supplies for them. creado_en is always set to the current UTC
            // time here, whatever value the entity holds. The long text fields are wrapped in
            // DbString with Length set to the string length; for example, a 5,000-character XML
            // gives a parameter of size 5000, and a null value gives Length 0.
            await conexion.ExecuteAsync(@"
                INSERT INTO facturacion_comprobantes (
                    comprobante_id, negocio_id, ticket_id, cliente_id, tipo_comprobante,
                    serie, folio, uuid,
                    rfc_emisor, razon_social_emisor, regimen_fiscal_emisor, lugar_expedicion,
                    rfc_receptor, razon_social_receptor, regimen_fiscal_receptor, domicilio_fiscal_receptor,
                    uso_cfdi, forma_pago_sat, metodo_pago_sat,
                    subtotal_centavos, descuento_centavos, impuestos_centavos, total_centavos,
                    moneda, estado, xml_timbrado, sello_sat, sello_cfdi, cadena_original, qr_cadena,
                    error_mensaje, fecha_timbrado, creado_en
                ) VALUES (
                    @ComprobanteId, @NegocioId, @TicketId, @ClienteId, @TipoComprobante,
                    @Serie, @Folio, @Uuid,
                    @RfcEmisor, @RazonSocialEmisor, @RegimenFiscalEmisor, @LugarExpedicion,
                    @RfcReceptor, @RazonSocialReceptor, @RegimenFiscalReceptor, @DomicilioFiscalReceptor,
                    @UsoCfdi, @FormaPagoSat, @MetodoPagoSat,
                    @SubtotalCentavos, @DescuentoCentavos, @ImpuestosCentavos, @TotalCentavos,
                    @Moneda, @Estado, @XmlTimbrado, @SelloSat, @SelloCfdi, @CadenaOriginal, @QrCadena,
                    @ErrorMensaje, @FechaTimbrado, @CreadoEn
                );",
                new
                {
                    comprobante.ComprobanteId,
                    comprobante.NegocioId,
                    comprobante.TicketId,
                    comprobante.ClienteId,
                    comprobante.TipoComprobante,
                    comprobante.Serie,
                    comprobante.Folio,
                    comprobante.Uuid,
                    comprobante.RfcEmisor,
                    comprobante.RazonSocialEmisor,
                    comprobante.RegimenFiscalEmisor,
                    comprobante.LugarExpedicion,
                    comprobante.RfcReceptor,
                    comprobante.RazonSocialReceptor,
                    comprobante.RegimenFiscalReceptor,
                    comprobante.DomicilioFiscalReceptor,
                    comprobante.UsoCfdi,
                    comprobante.FormaPagoSat,
                    comprobante.MetodoPagoSat,
                    comprobante.SubtotalCentavos,
                    comprobante.DescuentoCentavos,
                    comprobante.ImpuestosCentavos,
                    comprobante.TotalCentavos,
                    comprobante.Moneda,
                    comprobante.Estado,
                    XmlTimbrado = new DbString { Value = comprobante.XmlTimbrado, Length = comprobante.XmlTimbrado?.Length ?? 0 },
                    SelloSat = new DbString { Value = comprobante.SelloSat, Length = comprobante.SelloSat?.Length ?? 0 },
                    SelloCfdi = new DbString { Value = comprobante.SelloCfdi, Length = comprobante.SelloCfdi?.Length ?? 0 },
                    CadenaOriginal = new DbString { Value = comprobante.CadenaOriginal, Length = comprobante.CadenaOriginal?.Length ?? 0 },
                    comprobante.QrCadena,
                    ErrorMensaje = new DbString { Value = comprobante.ErrorMensaje, Length = comprobante.ErrorMensaje?.Length ?? 0 },
                    comprobante.FechaTimbrado,
                    CreadoEn = DateTime.UtcNow
                });
        }

        // Either the id the caller supplied or the one generated above.
        return comprobante.ComprobanteId;
    }

    /// <summary>
    /// Records a successful stamping. estado is fixed to 'timbrada', and error_mensaje is set to
    /// NULL so a message from an earlier failed attempt does not stay on a stamped receipt. Every
    /// column listed is overwritten, including with null when a null argument is passed. The result
    /// is false when no row has comprobanteId.
    /// </summary>
    public async Task<bool> ActualizarEstadoTimbradoAsync(string comprobanteId, string? uuid, string? xmlTimbrado, string? selloSat, string? selloCfdi, string? cadenaOriginal, string? qrCadena, DateTime fechaTimbrado)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        var filas = await conexion.ExecuteAsync(@"
            UPDATE facturacion_comprobantes SET
                uuid = @uuid,
                estado = 'timbrada',
                xml_timbrado = @xmlTimbrado,
                sello_sat = @selloSat,
                sello_cfdi = @selloCfdi,
                cadena_original = @cadenaOriginal,
                qr_cadena = @qrCadena,
                fecha_timbrado = @fechaTimbrado,
                error_mensaje = NULL
            WHERE comprobante_id = @comprobanteId;",
            new
            {
                comprobanteId,
                uuid,
                xmlTimbrado = new DbString { Value = xmlTimbrado, Length = xmlTimbrado?.Length ?? 0 },
                selloSat = new DbString { Value = selloSat, Length = selloSat?.Length ?? 0 },
                selloCfdi = new DbString { Value = selloCfdi, Length = selloCfdi?.Length ?? 0 },
                cadenaOriginal = new DbString { Value = cadenaOriginal, Length = cadenaOriginal?.Length ?? 0 },
                qrCadena,
                fechaTimbrado
            });

        return filas > 0;
    }

    /// <summary>
    /// Records a failed stamping by setting estado to 'error' and storing the message. All other
    /// columns, including any earlier stamping data, are left as they are. The result is false when
    /// the id matches no row.
    /// </summary>
    public async Task<bool> RegistrarErrorTimbradoAsync(string comprobanteId, string mensajeError)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        var filas = await conexion.ExecuteAsync(@"
            UPDATE facturacion_comprobantes SET
                estado = 'error',
                error_mensaje = @mensajeError
            WHERE comprobante_id = @comprobanteId;",
            new { comprobanteId, mensajeError });

        return filas > 0;
    }

    public async Task<ComprobanteFiscal?> ObtenerPorIdAsync(string comprobanteId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // QueryFirstOrDefaultAsync yields null when no row matches, which is how callers learn
        // that the id is unknown.
        return await conexion.QueryFirstOrDefaultAsync<ComprobanteFiscal>($@"
            SELECT {ColumnasSelect}
            FROM facturacion_comprobantes
            WHERE comprobante_id = @comprobanteId;", new { comprobanteId });
    }

    public async Task<ComprobanteFiscal?> ObtenerPorTicketIdAsync(string ticketId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // The interpolated string can be const because ColumnasSelect is itself a constant. A
        // ticket can have several receipts, for example one that failed and a later retry.
        // Ordering by creado_en descending and limiting with ROWS 1 returns only the newest one.
        const string sql = $@"
            SELECT {ColumnasSelect}
            FROM facturacion_comprobantes
            WHERE ticket_id = @ticketId
            ORDER BY creado_en DESC ROWS 1;";
        return await conexion.QueryFirstOrDefaultAsync<ComprobanteFiscal>(sql, new { ticketId });
    }

    public async Task<ComprobanteFiscal?> ObtenerPorUuidAsync(string uuid)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // Only the first row is returned when several rows share a uuid, and there is no ORDER BY
        // to decide which one. Null is returned when none match.
        return await conexion.QueryFirstOrDefaultAsync<ComprobanteFiscal>($@"
            SELECT {ColumnasSelect}
            FROM facturacion_comprobantes
            WHERE uuid = @uuid;", new { uuid });
    }

    public async Task<IEnumerable<ComprobanteFiscal>> ListarComprobantesAsync(string negocioId, DateTime? desdeUtc = null, DateTime? hastaUtc = null, string? estado = null)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        var sql = $@"
            SELECT {ColumnasSelect}
            FROM facturacion_comprobantes
            WHERE negocio_id = @negocioId";

        var parametros = new DynamicParameters();
        parametros.Add("negocioId", negocioId);

        if (desdeUtc.HasValue)
        {
            // Inclusive lower bound on creation time. Since creado_en is written in UTC on insert,
            // the bound is expected in UTC as well.
            sql += " AND creado_en >= @desdeUtc";
            parametros.Add("desdeUtc", desdeUtc.Value);
        }

        if (hastaUtc.HasValue)
        {
            // Inclusive upper bound, so a receipt created exactly at hastaUtc is included.
            sql += " AND creado_en <= @hastaUtc";
            parametros.Add("hastaUtc", hastaUtc.Value);
        }

        // A null, empty or whitespace-only estado is treated as "any state" rather than matching
        // an empty value.
        if (!string.IsNullOrWhiteSpace(estado))
        {
            sql += " AND estado = @estado";
            parametros.Add("estado", estado);
        }

        // Appended after all the filters so that it ends the statement, with the newest receipts
        // first.
        sql += " ORDER BY creado_en DESC;";

        return await conexion.QueryAsync<ComprobanteFiscal>(sql, parametros);
    }
}
