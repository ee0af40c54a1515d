/*
 * Stores and reads electronic-service data for a business: a per-branch or business-wide
 * configuration, a product catalog, sale transactions and provider deposits. It uses Dapper over
 * Firebird-style SQL (UPDATE OR INSERT ... MATCHING, ROWS, SELECT FIRST). Every public method
 * opens and disposes its own connection from IConexionBD, runs parameterized SQL, and turns
 * private row classes into domain entities through the static Mapear* methods. Enums are written
 * as lowercase text and booleans as 0/1 integers, and the mappers turn them back, sending unknown
 * text to a default. Several methods tolerate an older schema: the config save retries without
 * newer columns, the deposit read returns an empty list when the table is missing, and the
 * transaction insert first tries to add two columns.
 */
using System.IO.Compression;
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Datos.Repositorios;

/// <summary>
/// Its only state is the connection source, so nothing is carried between calls; each method works
/// on a connection it opens itself.
/// </summary>
public class RepositorioServiciosElectronicos : IRepositorioServiciosElectronicos
{
    /// <summary>
    /// Connection factory; every method awaits AbrirConexionAsync on it and disposes the result
    /// with await using before returning.
    /// </summary>
    private readonly IConexionBD _conexion;

    public RepositorioServiciosElectronicos(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Row shape for servicios_configuracion, filled by Dapper through the SQL aliases, so property
    /// names must match those aliases exactly. Flags stay as int (1 means true) and the provider
    /// stays as raw text until MapearConfiguracion converts them.
    /// </summary>
    private sealed class DtoFilaConfigServiciosSql
    {
        public string ConfigId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string? SucursalId { get; set; }
        public string? ProveedorTexto { get; set; }
        public int ModoPruebas { get; set; }
        public string? PaisCodigoIso { get; set; }
        public string? CredencialesJson { get; set; }
        public int AlertaSaldoMinCentavos { get; set; }
        public int ComisionRecargaCentavos { get; set; }
        public int TopeComisionRecargaCentavos { get; set; }
        public int ComisionServicioCentavos { get; set; }
        public int ComisionPinesCentavos { get; set; }
        public int ExigirPinCajero { get; set; }
        public DateTime CreadoEn { get; set; }
        public DateTime? ModificadoEn { get; set; }
    }

    /// <summary>
    /// Row shape for servicios_catalogo as selected in ObtenerCatalogoAsync; service type and
    /// recharge mode stay as text here and MapearProducto turns them into enums.
    /// </summary>
    private sealed class DtoFilaCatalogoServicioSql
    {
        public string ProductoId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string? TipoServicioTexto { get; set; }
        public string? ModalidadRecargaTexto { get; set; }
        public string? Operador { get; set; }
        public string? SkuProveedor { get; set; }
        public string? NombreMostrar { get; set; }
        public int MontoCentavos { get; set; }
        public int CostoProveedorCentavos { get; set; }
        public int Activo { get; set; }
        public int Orden { get; set; }
        public DateTime ActualizadoEn { get; set; }
    }

    /// <summary>
    /// Row shape shared by ObtenerTransaccionPorIdAsync and ObtenerHistorialAsync, whose SELECT
    /// lists use the same aliases. SaldoPosteriorCentavos is nullable because a transaction may
    /// have no reported balance.
    /// </summary>
    private sealed class DtoFilaTransaccionServicioSql
    {
        public string TransaccionId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string TurnoId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public string? TipoServicioTexto { get; set; }
        public string? Operador { get; set; }
        public string? SkuProveedor { get; set; }
        public string? DescripcionProducto { get; set; }
        public string? ReferenciaDestino { get; set; }
        public int MontoCentavos { get; set; }
        public int ComisionTiendaCentavos { get; set; }
        public int TotalCobradoCentavos { get; set; }
        public string? FormaPago { get; set; }
        public string? ReferenciaPago { get; set; }
        public string? Proveedor { get; set; }
        public string? FolioInterno { get; set; }
        public string? FolioProveedor { get; set; }
        public string? AutorizacionProveedor { get; set; }
        public int? SaldoPosteriorCentavos { get; set; }
        public string? EstadoTexto { get; set; }
        public string? CodigoRespuesta { get; set; }
        public string? MensajeProveedor { get; set; }
        public DateTime CreadoEn { get; set; }
    }

    /// <summary>
    /// Minimal projection used only by GuardarProductosCatalogoAsync to match incoming products
    /// against stored ones by provider SKU.
    /// </summary>
    private sealed class DtoExistenteCatalogoSql
    {
        public string ProductoId { get; set; } = string.Empty;
        public string SkuProveedor { get; set; } = string.Empty;
        public int Activo { get; set; }
    }

    /// <summary>
    /// Returns the configuration that applies to a branch. Rows for the business whose sucursal_id
    /// equals the branch or is NULL qualify, and NULLS LAST with ROWS 1 makes a branch-specific row
    /// win over the business-wide one. Example: with a NULL row and an 'S1' row, asking for 'S1'
    /// yields the 'S1' row, while asking for 'S2' falls back to the NULL row. A null sucursalId
    /// matches only NULL rows, because equality with NULL is never true in SQL.
    /// </summary>
    public async Task<ConfiguracionServiciosElectronicos?> ObtenerConfiguracionAsync(string negocioId, string sucursalId)
    {
        string sql = @"
            SELECT 
                config_id                      AS ConfigId,
                negocio_id                     AS NegocioId,
                sucursal_id                    AS SucursalId,
                proveedor                      AS ProveedorTexto,
                modo_pruebas                   AS ModoPruebas,
                pais_codigo_iso                AS PaisCodigoIso,
                credenciales_json              AS CredencialesJson,
                alerta_saldo_min_centavos      AS AlertaSaldoMinCentavos,
                comision_recarga_centavos      AS ComisionRecargaCentavos,
                tope_comision_recarga_centavos AS TopeComisionRecargaCentavos,
                comision_servicio_centavos     AS ComisionServicioCentavos,
                comision_pines_centavos        AS ComisionPinesCentavos,
                exigir_pin_cajero              AS ExigirPinCajero,
                creado_en                      AS CreadoEn,
                modificado_en                  AS ModificadoEn
            FROM servicios_configuracion
            WHERE negocio_id = @negocioId 
              AND (sucursal_id = @sucursalId OR sucursal_id IS NULL)
            ORDER BY sucursal_id DESC NULLS LAST
            ROWS 1;";

        await using var conexion = await _conexion.AbrirConexionAsync();
        // Dapper binds columns to DtoFilaConfigServiciosSql by the AS aliases, not by the
        // snake_case column names.
        var row = await conexion.QueryFirstOrDefaultAsync<DtoFilaConfigServiciosSql>(sql, new { negocioId, sucursalId });

        // Neither a branch nor a business-wide row exists, so the caller gets null rather than a
        // default configuration.
        if (row == null)
            return null;

        return MapearConfiguracion(row);
    }

    public async Task GuardarConfiguracionAsync(ConfiguracionServiciosElectronicos config)
    {
        string sql = @"
            UPDATE OR INSERT INTO servicios_configuracion (
                config_id,
                negocio_id,
                sucursal_id,
                proveedor,
                modo_pruebas,
                pais_codigo_iso,
                credenciales_json,
                alerta_saldo_min_centavos,
                comision_recarga_centavos,
                tope_comision_recarga_centavos,
                comision_servicio_centavos,
                comision_pines_centavos,
                exigir_pin_cajero,
                creado_en,
                modificado_en
            ) VALUES (
                @ConfigId,
                @NegocioId,
                @SucursalId,
                @Proveedor,
                @ModoPruebas,
                @PaisCodigoIso,
                @CredencialesJson,
                @AlertaSaldoMinCentavos,
                @ComisionRecargaCentavos,
                @TopeMontoComisionRecargaCentavos,
                @ComisionServicioCentavos,
                @ComisionPinesCentavos,
                @ExigirPinCajero,
                @CreadoEn,
                @ModificadoEn
            ) MATCHING (config_id);";

        await using var conexion = await _conexion.AbrirConexionAsync();
        try
        {
            await conexion.ExecuteAsync(sql, new
            {
                config.ConfigId,
                config.NegocioId,
                config.SucursalId,
                Proveedor = config.Proveedor == ProveedorServiciosElectronicos.Taecel ? "taecel" : "simulador",
                ModoPruebas = config.ModoPruebas ? 1 : 0,
                config.PaisCodigoIso,
                CredencialesJson = new DbString { Value = config.CredencialesJson, Length = config.CredencialesJson?.Length ?? 0 },
                config.AlertaSaldoMinCentavos,
                config.ComisionRecargaCentavos,
                config.TopeMontoComisionRecargaCentavos,
                config.ComisionServicioCentavos,
                config.ComisionPinesCentavos,
                ExigirPinCajero = config.ExigirPinCajero ? 1 : 0,
                config.CreadoEn,
                ModificadoEn = DateTime.UtcNow
            });
        }
        catch (Exception ex) when (ex.Message.Contains("TOPE_COMISION_RECARGA_CENTAVOS", StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains("EXIGIR_PIN_CAJERO", StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains("-206"))
        {
            // Fallback retrocompatible: omite las columnas nuevas que aún no se han reconocido en el motor activo
            string fallbackSql = @"
                UPDATE OR INSERT INTO servicios_configuracion (
                    config_id,
                    negocio_id,
                    sucursal_id,
                    proveedor,
                    modo_pruebas,
                    pais_codigo_iso,
                    credenciales_json,
                    alerta_saldo_min_centavos,
                    comision_recarga_centavos,
                    comision_servicio_centavos,
                    comision_pines_centavos,
                    creado_en,
                    modificado_en
                ) VALUES (
                    @ConfigId,
                    @NegocioId,
                    @SucursalId,
                    @Proveedor,
                    @ModoPruebas,
                    @PaisCodigoIso,
                    @CredencialesJson,
                    @AlertaSaldoMinCentavos,
                    @ComisionRecargaCentavos,
                    @ComisionServicioCentavos,
                    @ComisionPinesCentavos,
                    @CreadoEn,
                    @ModificadoEn
                ) MATCHING (config_id);";

            // Writes the same values minus the cap on recharge commission and the cashier-PIN
            // flag. On an update those two columns keep their stored values; on an insert they get
            // whatever the table defines. The entity's values for them are not saved in this path.
            await conexion.ExecuteAsync(fallbackSql, new
            {
                config.ConfigId,
                config.NegocioId,
                config.SucursalId,
                Proveedor = config.Proveedor == ProveedorServiciosElectronicos.Taecel ? "taecel" : "simulador",
                ModoPruebas = config.ModoPruebas ? 1 : 0,
                config.PaisCodigoIso,
                CredencialesJson = new DbString { Value = config.CredencialesJson, Length = config.CredencialesJson?.Length ?? 0 },
                config.AlertaSaldoMinCentavos,
                config.ComisionRecargaCentavos,
                config.ComisionServicioCentavos,
                config.ComisionPinesCentavos,
                config.CreadoEn,
                ModificadoEn = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Lists catalog products for a business, inactive ones included, by appending optional AND
    /// clauses and their parameters to a base query. Example: tipo PinDigital and operador "abc"
    /// produce the filters tipo_servicio = 'pin_digital' and operador = 'ABC'. The results are
    /// sorted by orden, then by amount ascending.
    /// </summary>
    public async Task<IReadOnlyList<ServicioCatalogoProducto>> ObtenerCatalogoAsync(string negocioId, TipoServicioElectronico? tipo = null, string? operador = null)
    {
        string sql = @"
            SELECT 
                producto_id              AS ProductoId,
                negocio_id               AS NegocioId,
                tipo_servicio            AS TipoServicioTexto,
                modalidad_recarga        AS ModalidadRecargaTexto,
                operador                 AS Operador,
                sku_proveedor            AS SkuProveedor,
                nombre_mostrar           AS NombreMostrar,
                monto_centavos           AS MontoCentavos,
                costo_proveedor_centavos AS CostoProveedorCentavos,
                activo                   AS Activo,
                orden                    AS Orden,
                actualizado_en           AS ActualizadoEn
            FROM servicios_catalogo
            WHERE negocio_id = @negocioId";

        var parametros = new DynamicParameters();
        parametros.Add("negocioId", negocioId);

        if (tipo.HasValue)
        {
            // Same enum-to-text mapping used when writing rows; the default arm sends any unlisted
            // enum value to "recarga_movil".
            string tipoTexto = tipo.Value switch
            {
                TipoServicioElectronico.RecargaMovil => "recarga_movil",
                TipoServicioElectronico.PagoServicio => "pago_servicio",
                TipoServicioElectronico.PinDigital => "pin_digital",
                _ => "recarga_movil"
            };
            sql += " AND tipo_servicio = @tipoTexto";
            parametros.Add("tipoTexto", tipoTexto);
        }

        if (!string.IsNullOrWhiteSpace(operador))
        {
            sql += " AND operador = @operador";
            // Operators are stored uppercased by GuardarProductosCatalogoAsync, so the filter is
            // uppercased too; a blank or whitespace operator adds no filter.
            parametros.Add("operador", operador.ToUpperInvariant());
        }

        sql += " ORDER BY orden ASC, monto_centavos ASC;";

        await using var conexion = await _conexion.AbrirConexionAsync();
        var filas = await conexion.QueryAsync<DtoFilaCatalogoServicioSql>(sql, parametros);
        return filas.Select(MapearProducto).ToList();
    }

    /// <summary>
    /// Saves a batch of products inside one database transaction. A product whose SKU already
    /// exists for the business, compared without case, keeps the stored producto_id and activo
    /// value. Re-saving a provider catalog therefore updates those rows in place instead of adding
    /// new ones, and it does not undo an activation change made through CambiarEstadoProductoAsync.
    /// A product with a new SKU is inserted with its own ProductoId and Activo.
    /// </summary>
    public async Task GuardarProductosCatalogoAsync(string negocioId, IEnumerable<ServicioCatalogoProducto> productos)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        var transaccion = conexion.BeginTransaction();
        try
        {
            // Read through the same transaction so the lookup and the writes see one consistent
            // view.
            var productosExistentes = await conexion.QueryAsync<DtoExistenteCatalogoSql>(@"
            SELECT producto_id AS ProductoId, sku_proveedor AS SkuProveedor, activo AS Activo
            FROM servicios_catalogo
            WHERE negocio_id = @negocioId;",
                new { negocioId },
                transaction: transaccion
            );

            // Blank SKUs are left out of the lookup, and SKUs that differ only in case collapse
            // into one entry holding whichever row the unordered query returned first. Example:
            // stored "ab1" and "AB1" give a single key, and both incoming spellings resolve to
            // that one producto_id.
            var existentes = productosExistentes
                .Where(e => !string.IsNullOrWhiteSpace(e.SkuProveedor))
                .GroupBy(e => e.SkuProveedor, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The lookup is built once before the loop and is not updated by it. Two incoming
            // products with the same new SKU are therefore both inserted, each under its own
            // ProductoId.
            foreach (var p in productos)
            {
                string idParaUsar = p.ProductoId;
                int activoActual = p.Activo ? 1 : 0;

                // On a match the stored id and activo override the incoming ones; all other fields
                // still come from the incoming product.
                if (existentes.TryGetValue(p.SkuProveedor, out var dtoExistente))
                {
                    idParaUsar = dtoExistente.ProductoId;
                    activoActual = dtoExistente.Activo;
                }

                string sql = @"
            UPDATE OR INSERT INTO servicios_catalogo (
                producto_id,
                negocio_id,
                tipo_servicio,
                modalidad_recarga,
                operador,
                sku_proveedor,
                nombre_mostrar,
                monto_centavos,
                costo_proveedor_centavos,
                activo,
                orden,
                actualizado_en
            ) VALUES (
                @ProductoId,
                @NegocioId,
                @TipoServicio,
                @ModalidadRecarga,
                @Operador,
                @SkuProveedor,
                @NombreMostrar,
                @MontoCentavos,
                @CostoProveedorCentavos,
                @Activo,
                @Orden,
                @ActualizadoEn
            ) MATCHING (producto_id);";

                // The third argument is the transaction, so every upsert joins the transaction
                // opened above.
                await conexion.ExecuteAsync(sql, new
                {
                    ProductoId = idParaUsar,
                    NegocioId = negocioId,
                    TipoServicio = p.TipoServicio switch
                    {
                        TipoServicioElectronico.RecargaMovil => "recarga_movil",
                        TipoServicioElectronico.PagoServicio => "pago_servicio",
                        TipoServicioElectronico.PinDigital => "pin_digital",
                        _ => "recarga_movil"
                    },
                    ModalidadRecarga = p.ModalidadRecarga switch
                    {
                        ModalidadRecargaMovil.PaqueteDatos => "paquete_datos",
                        ModalidadRecargaMovil.Internet => "internet",
                        ModalidadRecargaMovil.SaldoRegular => "saldo_regular",
                        _ => null
                    },
                    Operador = p.Operador.ToUpperInvariant(),
                    p.SkuProveedor,
                    p.NombreMostrar,
                    p.MontoCentavos,
                    p.CostoProveedorCentavos,
                    Activo = activoActual,
                    p.Orden,
                    ActualizadoEn = DateTime.UtcNow
                }, transaccion);
            }

            // Commit runs only after every product is written. If any statement throws, execution
            // goes straight to finally and the transaction is disposed without being committed.
            transaccion.Commit();
        }
        finally
        {
            transaccion?.Dispose();
        }
    }

    /// <summary>
    /// Toggles one product by id only, with no business filter; an unknown id updates zero rows and
    /// raises no error.
    /// </summary>
    public async Task CambiarEstadoProductoAsync(string productoId, bool activo)
    {
        string sql = "UPDATE servicios_catalogo SET activo = @activo WHERE producto_id = @productoId;";
        await using var conexion = await _conexion.AbrirConexionAsync();
        await conexion.ExecuteAsync(sql, new { productoId, activo = activo ? 1 : 0 });
    }

    /// <summary>
    /// Inserts a new service sale and returns the same instance unchanged; no value is generated or
    /// read back from the database. Two ALTER TABLE statements run on every call before the insert,
    /// so the insert can name forma_pago and referencia_pago on databases created without them.
    /// </summary>
    public async Task<ServicioTransaccion> RegistrarTransaccionAsync(ServicioTransaccion transaccion)
    {
        string sql = @"
            INSERT INTO servicios_transacciones (
                transaccion_id,
                sucursal_id,
                caja_id,
                turno_id,
                usuario_id,
                tipo_servicio,
                operador,
                sku_proveedor,
                descripcion_producto,
                referencia_destino,
                monto_centavos,
                comision_tienda_centavos,
                total_cobrado_centavos,
                forma_pago,
                referencia_pago,
                proveedor,
                folio_interno,
                folio_proveedor,
                autorizacion_proveedor,
                saldo_posterior_centavos,
                estado,
                codigo_respuesta,
                mensaje_proveedor,
                creado_en
            ) VALUES (
                @TransaccionId,
                @SucursalId,
                @CajaId,
                @TurnoId,
                @UsuarioId,
                @TipoServicio,
                @Operador,
                @SkuProveedor,
                @DescripcionProducto,
                @ReferenciaDestino,
                @MontoCentavos,
                @ComisionTiendaCentavos,
                @TotalCobradoCentavos,
                @FormaPago,
                @ReferenciaPago,
                @Proveedor,
                @FolioInterno,
                @FolioProveedor,
                @AutorizacionProveedor,
                @SaldoPosteriorCentavos,
                @Estado,
                @CodigoRespuesta,
                @MensajeProveedor,
                @CreadoEn
            );";

        await using var conexion = await _conexion.AbrirConexionAsync();
        try
        {
            // Errors from each ALTER are swallowed, including the one raised when the column
            // already exists, so the insert always goes ahead. If the column still cannot be
            // added, the failure shows up in the INSERT.
            await conexion.ExecuteAsync("ALTER TABLE servicios_transacciones ADD forma_pago VARCHAR(30) DEFAULT 'efectivo' NOT NULL;");
        }
        catch {}
        try
        {
            await conexion.ExecuteAsync("ALTER TABLE servicios_transacciones ADD referencia_pago VARCHAR(50);");
        }
        catch {}
        await conexion.ExecuteAsync(sql, new
        {
            transaccion.TransaccionId,
            transaccion.SucursalId,
            transaccion.CajaId,
            transaccion.TurnoId,
            transaccion.UsuarioId,
            TipoServicio = transaccion.TipoServicio switch
            {
                TipoServicioElectronico.RecargaMovil => "recarga_movil",
                TipoServicioElectronico.PagoServicio => "pago_servicio",
                TipoServicioElectronico.PinDigital => "pin_digital",
                _ => "recarga_movil"
            },
            transaccion.Operador,
            transaccion.SkuProveedor,
            transaccion.DescripcionProducto,
            transaccion.ReferenciaDestino,
            transaccion.MontoCentavos,
            transaccion.ComisionTiendaCentavos,
            transaccion.TotalCobradoCentavos,
            FormaPago = string.IsNullOrWhiteSpace(transaccion.FormaPago) ? "efectivo" : transaccion.FormaPago,
            transaccion.ReferenciaPago,
            transaccion.Proveedor,
            transaccion.FolioInterno,
            transaccion.FolioProveedor,
            transaccion.AutorizacionProveedor,
            transaccion.SaldoPosteriorCentavos,
            Estado = transaccion.Estado switch
            {
                EstadoTransaccionServicio.Exitosa => "exitosa",
                EstadoTransaccionServicio.Fallida => "fallida",
                EstadoTransaccionServicio.Cancelada => "cancelada",
                _ => "pendiente"
            },
            transaccion.CodigoRespuesta,
            transaccion.MensajeProveedor,
            transaccion.CreadoEn
        });

        return transaccion;
    }

    /// <summary>
    /// Writes the provider's outcome onto an existing transaction: provider folio, authorization,
    /// resulting balance, state, response code and message. Amounts, identifiers, payment data and
    /// creado_en are not touched. If RegistrarTransaccionAsync never inserted the id, zero rows
    /// change and no error is raised.
    /// </summary>
    public async Task ActualizarTransaccionAsync(ServicioTransaccion transaccion)
    {
        string sql = @"
            UPDATE servicios_transacciones SET
                folio_proveedor = @FolioProveedor,
                autorizacion_proveedor = @AutorizacionProveedor,
                saldo_posterior_centavos = @SaldoPosteriorCentavos,
                estado = @Estado,
                codigo_respuesta = @CodigoRespuesta,
                mensaje_proveedor = @MensajeProveedor
            WHERE transaccion_id = @TransaccionId;";

        await using var conexion = await _conexion.AbrirConexionAsync();
        await conexion.ExecuteAsync(sql, new
        {
            transaccion.TransaccionId,
            transaccion.FolioProveedor,
            transaccion.AutorizacionProveedor,
            transaccion.SaldoPosteriorCentavos,
            Estado = transaccion.Estado switch
            {
                EstadoTransaccionServicio.Exitosa => "exitosa",
                EstadoTransaccionServicio.Fallida => "fallida",
                EstadoTransaccionServicio.Cancelada => "cancelada",
                _ => "pendiente"
            },
            transaccion.CodigoRespuesta,
            transaccion.MensajeProveedor
        });
    }

    /// <summary>
    /// Reads one transaction by id and returns null when no row matches.
    /// </summary>
    public async Task<ServicioTransaccion?> ObtenerTransaccionPorIdAsync(string transaccionId)
    {
        string sql = @"
            SELECT 
                transaccion_id           AS TransaccionId,
                sucursal_id              AS SucursalId,
                caja_id                  AS CajaId,
                turno_id                 AS TurnoId,
                usuario_id               AS UsuarioId,
                tipo_servicio            AS TipoServicioTexto,
                operador                 AS Operador,
                sku_proveedor            AS SkuProveedor,
                descripcion_producto     AS DescripcionProducto,
                referencia_destino       AS ReferenciaDestino,
                monto_centavos           AS MontoCentavos,
                comision_tienda_centavos AS ComisionTiendaCentavos,
                total_cobrado_centavos   AS TotalCobradoCentavos,
                forma_pago               AS FormaPago,
                referencia_pago          AS ReferenciaPago,
                proveedor                AS Proveedor,
                folio_interno            AS FolioInterno,
                folio_proveedor          AS FolioProveedor,
                autorizacion_proveedor   AS AutorizacionProveedor,
                saldo_posterior_centavos AS SaldoPosteriorCentavos,
                estado                   AS EstadoTexto,
                codigo_respuesta         AS CodigoRespuesta,
                mensaje_proveedor        AS MensajeProveedor,
                creado_en                AS CreadoEn
            FROM servicios_transacciones
            WHERE transaccion_id = @transaccionId;";

        await using var conexion = await _conexion.AbrirConexionAsync();
        var row = await conexion.QueryFirstOrDefaultAsync<DtoFilaTransaccionServicioSql>(sql, new { transaccionId });
        return row == null ? null : MapearTransaccion(row);
    }

    /// <summary>
    /// Returns a business's recent transactions, newest first. The business is resolved through
    /// config_sucursales, because the business is found only through the branch row joined there. A
    /// limit of zero or less becomes 100, and no upper cap is applied here. Each optional filter
    /// adds one AND clause plus its parameter. The date bounds are both inclusive: FechaInicio is
    /// compared with &gt;= and FechaFin with &lt;=.
    /// </summary>
    public async Task<IReadOnlyList<ServicioTransaccion>> ObtenerHistorialAsync(string negocioId, FiltroHistorialServicios filtro)
    {
        string sql = @"
            SELECT FIRST @limite
                t.transaccion_id           AS TransaccionId,
                t.sucursal_id              AS SucursalId,
                t.caja_id                  AS CajaId,
                t.turno_id                 AS TurnoId,
                t.usuario_id               AS UsuarioId,
                t.tipo_servicio            AS TipoServicioTexto,
                t.operador                 AS Operador,
                t.sku_proveedor            AS SkuProveedor,
                t.descripcion_producto     AS DescripcionProducto,
                t.referencia_destino       AS ReferenciaDestino,
                t.monto_centavos           AS MontoCentavos,
                t.comision_tienda_centavos AS ComisionTiendaCentavos,
                t.total_cobrado_centavos   AS TotalCobradoCentavos,
                t.forma_pago               AS FormaPago,
                t.referencia_pago          AS ReferenciaPago,
                t.proveedor                AS Proveedor,
                t.folio_interno            AS FolioInterno,
                t.folio_proveedor          AS FolioProveedor,
                t.autorizacion_proveedor   AS AutorizacionProveedor,
                t.saldo_posterior_centavos AS SaldoPosteriorCentavos,
                t.estado                   AS EstadoTexto,
                t.codigo_respuesta         AS CodigoRespuesta,
                t.mensaje_proveedor        AS MensajeProveedor,
                t.creado_en                AS CreadoEn
            FROM servicios_transacciones t
            INNER JOIN config_sucursales s ON s.sucursal_id = t.sucursal_id
            WHERE s.negocio_id = @negocioId";

        var parametros = new DynamicParameters();
        parametros.Add("negocioId", negocioId);
        parametros.Add("limite", filtro.Limite > 0 ? filtro.Limite : 100);

        if (!string.IsNullOrWhiteSpace(filtro.SucursalId))
        {
            sql += " AND t.sucursal_id = @sucursalId";
            parametros.Add("sucursalId", filtro.SucursalId);
        }

        if (!string.IsNullOrWhiteSpace(filtro.TurnoId))
        {
            sql += " AND t.turno_id = @turnoId";
            parametros.Add("turnoId", filtro.TurnoId);
        }

        if (filtro.FechaInicio.HasValue)
        {
            sql += " AND t.creado_en >= @fechaInicio";
            parametros.Add("fechaInicio", filtro.FechaInicio.Value);
        }

        if (filtro.FechaFin.HasValue)
        {
            sql += " AND t.creado_en <= @fechaFin";
            parametros.Add("fechaFin", filtro.FechaFin.Value);
        }

        if (!string.IsNullOrWhiteSpace(filtro.Operador))
        {
            sql += " AND t.operador = @operador";
            // Uppercased to match how operators are stored.
            parametros.Add("operador", filtro.Operador.ToUpperInvariant());
        }

        if (filtro.Estado.HasValue)
        {
            string estadoTexto = filtro.Estado.Value switch
            {
                EstadoTransaccionServicio.Exitosa => "exitosa",
                EstadoTransaccionServicio.Fallida => "fallida",
                EstadoTransaccionServicio.Cancelada => "cancelada",
                _ => "pendiente"
            };
            sql += " AND t.estado = @estadoTexto";
            parametros.Add("estadoTexto", estadoTexto);
        }

        if (!string.IsNullOrWhiteSpace(filtro.Referencia))
        {
            // Substring search over three fields. Example: Referencia "123" matches a destination
            // "55512345" because the parameter becomes "%123%".
            sql += " AND (t.referencia_destino LIKE @refLike OR t.folio_interno LIKE @refLike OR t.autorizacion_proveedor LIKE @refLike)";
            parametros.Add("refLike", $"%{filtro.Referencia}%");
        }

        sql += " ORDER BY t.creado_en DESC;";

        await using var conexion = await _conexion.AbrirConexionAsync();
        var filas = await conexion.QueryAsync<DtoFilaTransaccionServicioSql>(sql, parametros);
        return filas.Select(MapearTransaccion).ToList();
    }

    /// <summary>
    /// Row shape for servicios_depositos. Unlike transactions, the state is kept and returned as
    /// free text with no enum conversion.
    /// </summary>
    private sealed class DtoFilaDepositoServicioSql
    {
        public string DepositoId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string? SucursalId { get; set; }
        public string UsuarioId { get; set; } = string.Empty;
        public string? Proveedor { get; set; }
        public string? Banco { get; set; }
        public string? TipoPago { get; set; }
        public string? FolioAutorizacion { get; set; }
        public int MontoCentavos { get; set; }
        public DateTime FechaDeposito { get; set; }
        public string? Estado { get; set; }
        public string? FolioProveedor { get; set; }
        public string? MensajeProveedor { get; set; }
        public DateTime CreadoEn { get; set; }
        public DateTime? ActualizadoEn { get; set; }
    }

    /// <summary>
    /// Inserts a deposit and returns the same instance. The provider is lowercased and defaults to
    /// "taecel" only in the stored row; the returned object keeps its original value, which may be
    /// null or mixed case. All other fields are written exactly as given.
    /// </summary>
    public async Task<ServicioDeposito> RegistrarDepositoAsync(ServicioDeposito deposito)
    {
        const string sql = @"
            INSERT INTO servicios_depositos (
                deposito_id,
                negocio_id,
                sucursal_id,
                usuario_id,
                proveedor,
                banco,
                tipo_pago,
                folio_autorizacion,
                monto_centavos,
                fecha_deposito,
                estado,
                folio_proveedor,
                mensaje_proveedor,
                creado_en,
                actualizado_en
            ) VALUES (
                @DepositoId,
                @NegocioId,
                @SucursalId,
                @UsuarioId,
                @Proveedor,
                @Banco,
                @TipoPago,
                @FolioAutorizacion,
                @MontoCentavos,
                @FechaDeposito,
                @Estado,
                @FolioProveedor,
                @MensajeProveedor,
                @CreadoEn,
                @ActualizadoEn
            );";

        await using var conexion = await _conexion.AbrirConexionAsync();
        await conexion.ExecuteAsync(sql, new
        {
            deposito.DepositoId,
            deposito.NegocioId,
            deposito.SucursalId,
            deposito.UsuarioId,
            Proveedor = (deposito.Proveedor ?? "taecel").ToLowerInvariant(),
            deposito.Banco,
            deposito.TipoPago,
            deposito.FolioAutorizacion,
            deposito.MontoCentavos,
            deposito.FechaDeposito,
            deposito.Estado,
            deposito.FolioProveedor,
            deposito.MensajeProveedor,
            deposito.CreadoEn,
            deposito.ActualizadoEn
        });

        return deposito;
    }

    /// <summary>
    /// Returns a business's latest deposits, newest first, with the count limited to between 1 and
    /// 200. The connection is opened before the try, so a failure to connect is not caught by the
    /// fallback below.
    /// </summary>
    public async Task<IReadOnlyList<ServicioDeposito>> ObtenerDepositosAsync(string negocioId, int limite)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // Example clamps: 0 becomes 1, 500 becomes 200, and 50 stays 50. Because the value is an
        // int, only digits are placed into the interpolated SQL.
        int limiteSeguro = Math.Clamp(limite, 1, 200);

        string sql = $@"
            SELECT FIRST {limiteSeguro}
                deposito_id         AS DepositoId,
                negocio_id          AS NegocioId,
                sucursal_id         AS SucursalId,
                usuario_id          AS UsuarioId,
                proveedor           AS Proveedor,
                banco               AS Banco,
                tipo_pago           AS TipoPago,
                folio_autorizacion  AS FolioAutorizacion,
                monto_centavos      AS MontoCentavos,
                fecha_deposito      AS FechaDeposito,
                estado              AS Estado,
                folio_proveedor     AS FolioProveedor,
                mensaje_proveedor   AS MensajeProveedor,
                creado_en           AS CreadoEn,
                actualizado_en      AS ActualizadoEn
            FROM servicios_depositos
            WHERE negocio_id = @negocioId
            ORDER BY creado_en DESC;";

        try
        {
            var filas = await conexion.QueryAsync<DtoFilaDepositoServicioSql>(sql, new { negocioId });

            // NULL columns get the defaults "taecel", "Transferencia SPEI", "Pendiente" and empty
            // strings; the nullable folio, message and update time pass through as NULL.
            return filas.Select(r => new ServicioDeposito
            {
                DepositoId = r.DepositoId,
                NegocioId = r.NegocioId,
                SucursalId = r.SucursalId,
                UsuarioId = r.UsuarioId,
                Proveedor = r.Proveedor ?? "taecel",
                Banco = r.Banco ?? string.Empty,
                TipoPago = r.TipoPago ?? "Transferencia SPEI",
                FolioAutorizacion = r.FolioAutorizacion ?? string.Empty,
                MontoCentavos = r.MontoCentavos,
                FechaDeposito = r.FechaDeposito,
                Estado = r.Estado ?? "Pendiente",
                FolioProveedor = r.FolioProveedor,
                MensajeProveedor = r.MensajeProveedor,
                CreadoEn = r.CreadoEn,
                ActualizadoEn = r.ActualizadoEn
            }).ToList();
        }
        catch (Exception ex) when (ex.Message.Contains("-204") || ex.Message.Contains("servicios_depositos", StringComparison.OrdinalIgnoreCase))
        {
            // Fallback retrocompatible: la tabla aún no se ha aplicado en la base Firebird actual
            return Array.Empty<ServicioDeposito>();
        }
    }

    /// <summary>
    /// Updates a deposit's state. COALESCE keeps the stored provider folio when folioProveedor is
    /// null, while the message is always overwritten, even with null. Example: a call with (id,
    /// "Aplicado", null, null) keeps the folio but clears mensaje_proveedor. actualizado_en is set
    /// to the current UTC time, and an unknown id changes zero rows.
    /// </summary>
    public async Task ActualizarEstadoDepositoAsync(string depositoId, string estado, string? folioProveedor, string? mensaje)
    {
        const string sql = @"
            UPDATE servicios_depositos
            SET estado = @estado,
                folio_proveedor = COALESCE(@folioProveedor, folio_proveedor),
                mensaje_proveedor = @mensaje,
                actualizado_en = @ahora
            WHERE deposito_id = @depositoId;";

        await using var conexion = await _conexion.AbrirConexionAsync();
        await conexion.ExecuteAsync(sql, new
        {
            depositoId,
            estado,
            folioProveedor,
            mensaje,
            ahora = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Reverses the encoding used by GuardarConfiguracionAsync. Any provider text other than
    /// "taecel" (any case), including null, becomes Simulador, and a flag is true only when the
    /// stored int is exactly 1, so 2 reads as false. A blank country becomes "MX" and null
    /// credentials become "{}".
    /// </summary>
    private static ConfiguracionServiciosElectronicos MapearConfiguracion(DtoFilaConfigServiciosSql row)
    {
        return new ConfiguracionServiciosElectronicos
        {
            ConfigId = row.ConfigId,
            NegocioId = row.NegocioId,
            SucursalId = row.SucursalId,
            Proveedor = string.Equals(row.ProveedorTexto, "taecel", StringComparison.OrdinalIgnoreCase) ? ProveedorServiciosElectronicos.Taecel : ProveedorServiciosElectronicos.Simulador,
            ModoPruebas = row.ModoPruebas == 1,
            PaisCodigoIso = string.IsNullOrWhiteSpace(row.PaisCodigoIso) ? "MX" : row.PaisCodigoIso,
            CredencialesJson = row.CredencialesJson ?? "{}",
            AlertaSaldoMinCentavos = row.AlertaSaldoMinCentavos,
            ComisionRecargaCentavos = row.ComisionRecargaCentavos,
            TopeMontoComisionRecargaCentavos = row.TopeComisionRecargaCentavos,
            ComisionServicioCentavos = row.ComisionServicioCentavos,
            ComisionPinesCentavos = row.ComisionPinesCentavos,
            ExigirPinCajero = row.ExigirPinCajero == 1,
            CreadoEn = row.CreadoEn,
            ModificadoEn = row.ModificadoEn
        };
    }

    /// <summary>
    /// The string switches compare case-sensitively, so a stored "PIN_DIGITAL" falls to the default
    /// RecargaMovil. An unrecognized or NULL recharge mode becomes null, and NULL text fields
    /// become empty strings.
    /// </summary>
    private static ServicioCatalogoProducto MapearProducto(DtoFilaCatalogoServicioSql row)
    {
        return new ServicioCatalogoProducto
        {
            ProductoId = row.ProductoId,
            NegocioId = row.NegocioId,
            TipoServicio = row.TipoServicioTexto switch
            {
                "pago_servicio" => TipoServicioElectronico.PagoServicio,
                "pin_digital" => TipoServicioElectronico.PinDigital,
                _ => TipoServicioElectronico.RecargaMovil
            },
            ModalidadRecarga = row.ModalidadRecargaTexto switch
            {
                "paquete_datos" => ModalidadRecargaMovil.PaqueteDatos,
                "internet" => ModalidadRecargaMovil.Internet,
                "saldo_regular" => ModalidadRecargaMovil.SaldoRegular,
                _ => null
            },
            Operador = row.Operador ?? string.Empty,
            SkuProveedor = row.SkuProveedor ?? string.Empty,
            NombreMostrar = row.NombreMostrar ?? string.Empty,
            MontoCentavos = row.MontoCentavos,
            CostoProveedorCentavos = row.CostoProveedorCentavos,
            Activo = row.Activo == 1,
            Orden = row.Orden,
            ActualizadoEn = row.ActualizadoEn
        };
    }

    /// <summary>
    /// Uses the same case-sensitive text matching as MapearProducto. Unknown state text becomes
    /// Pendiente, a NULL payment method becomes "efectivo", and a NULL provider becomes
    /// "simulador", a different default from the "taecel" used for deposits. The provider folio,
    /// authorization, balance, code and message stay nullable.
    /// </summary>
    private static ServicioTransaccion MapearTransaccion(DtoFilaTransaccionServicioSql row)
    {
        return new ServicioTransaccion
        {
            TransaccionId = row.TransaccionId,
            SucursalId = row.SucursalId,
            CajaId = row.CajaId,
            TurnoId = row.TurnoId,
            UsuarioId = row.UsuarioId,
            TipoServicio = row.TipoServicioTexto switch
            {
                "pago_servicio" => TipoServicioElectronico.PagoServicio,
                "pin_digital" => TipoServicioElectronico.PinDigital,
                _ => TipoServicioElectronico.RecargaMovil
            },
            Operador = row.Operador ?? string.Empty,
            SkuProveedor = row.SkuProveedor ?? string.Empty,
            DescripcionProducto = row.DescripcionProducto ?? string.Empty,
            ReferenciaDestino = row.ReferenciaDestino ?? string.Empty,
            MontoCentavos = row.MontoCentavos,
            ComisionTiendaCentavos = row.ComisionTiendaCentavos,
            TotalCobradoCentavos = row.TotalCobradoCentavos,
            FormaPago = row.FormaPago ?? "efectivo",
            ReferenciaPago = row.ReferenciaPago,
            Proveedor = row.Proveedor ?? "simulador",
            FolioInterno = row.FolioInterno ?? string.Empty,
            FolioProveedor = row.FolioProveedor,
            AutorizacionProveedor = row.AutorizacionProveedor,
            SaldoPosteriorCentavos = row.SaldoPosteriorCentavos,
            Estado = row.EstadoTexto switch
            {
                "exitosa" => EstadoTransaccionServicio.Exitosa,
                "fallida" => EstadoTransaccionServicio.Fallida,
                "cancelada" => EstadoTransaccionServicio.Cancelada,
                _ => EstadoTransaccionServicio.Pendiente
            },
            CodigoRespuesta = row.CodigoRespuesta,
            MensajeProveedor = row.MensajeProveedor,
            CreadoEn = row.CreadoEn
        };
    }
}
