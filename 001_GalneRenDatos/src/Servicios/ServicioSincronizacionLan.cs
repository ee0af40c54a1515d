using System.Data.Common;
using System.Text.Json;
using Dapper;
using GalneRen.Datos.Repositorios;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.Servicios;

/// <summary>
/// Sincronización entre la base central (servidor de la red local) y la base local de contingencia
/// de una caja cliente. Las ventas hechas sin conexión quedan en la base local con
/// <c>sincronizado = 0</c> y se empujan al servidor; el personal, la estación, el catálogo, los
/// precios, las existencias, los clientes y las promociones se copian del servidor a la base local.
/// </summary>
public class ServicioSincronizacionLan : IServicioSincronizacionLan
{
    private readonly IConexionBD _conexionPrimaria;
    private readonly IConexionBD _conexionRespaldo;
    private readonly IServicioEstadoConexion _servicioEstado;
    private readonly ILogger<ServicioSincronizacionLan>? _logger;

    /// <summary>
    /// Tables copied server → local by SincronizarPersonalYEstacionAsync, in order.
    /// </summary>
    private static readonly string[] TablasPersonalYEstacion =
    {
        "config_negocios", "config_sucursales", "config_cajas", "config_preferencias",
        "auth_permisos", "auth_roles", "auth_roles_permisos", "auth_usuarios",
        "auth_usuario_sucursales", "auth_usuario_huellas"
    };

    /// <summary>
    /// Tables copied server → local by DescargarCatalogoServidorALocalAsync after the personnel
    /// tables, in order.
    /// </summary>
    private static readonly string[] TablasCatalogo =
    {
        "config_impuestos", "catalogo_formas_pago", "config_atajos_teclado",
        "catalogo_categorias", "catalogo_marcas", "catalogo_unidades_medida", "catalogo_tipos_empaque",
        "catalogo_proveedores", "compras_proveedores",
        "catalogo_productos", "catalogo_productos_recetas", "catalogo_grupos_opciones", "catalogo_grupos_opciones_elem",
        "catalogo_listas_precios", "catalogo_listas_precios_det", "catalogo_precios", "catalogo_precios_escalas",
        "inventario_stock", "inventario_motivos_ajuste", "clientes_clientes",
        "ventas_promociones", "ventas_promociones_reglas", "ventas_promociones_sucursales",
        "catalogo_productos_imagenes"
    };

    public ServicioSincronizacionLan(
        IConexionBD conexionPrimaria,
        IConexionBD conexionRespaldo,
        IServicioEstadoConexion servicioEstado,
        ILogger<ServicioSincronizacionLan>? logger = null)
    {
        _conexionPrimaria = conexionPrimaria;
        _conexionRespaldo = conexionRespaldo;
        _servicioEstado = servicioEstado;
        _logger = logger;
    }

    // ========================================================
    // LOCAL → SERVIDOR: VENTAS HECHAS SIN CONEXIÓN
    // ========================================================

    /// <summary>
    /// Sends every local sale still marked <c>sincronizado = 0</c> to the central database, one
    /// ticket per central transaction: header, lines, payments, applied promotions, the stock it
    /// took (replayed on the central stock with its kardex rows), the credit it added to the
    /// customer, and its pending sync events. The local ticket is then marked as sent. A ticket the
    /// server already holds is only marked. Returns how many tickets were sent. A failure to open
    /// either database propagates; a failure on one ticket is logged and the next one is tried.
    /// </summary>
    public async Task<int> SincronizarVentasLocalesAServidorAsync()
    {
        await using var local = await _conexionRespaldo.AbrirConexionAsync();
        var tickets = (await local.QueryAsync<TicketPendienteSql>(@"
            SELECT ticket_id AS TicketId, caja_id AS CajaId, folio AS Folio, cliente_id AS ClienteId
            FROM ventas_tickets
            WHERE COALESCE(sincronizado, 0) = 0
            ORDER BY creado_en;")).ToList();

        int enviadas = 0;
        if (tickets.Count > 0)
        {
            await using var central = await _conexionPrimaria.AbrirConexionAsync();
            foreach (var ticket in tickets)
            {
                try
                {
                    await EnviarTicketAsync(local, central, ticket);
                    enviadas++;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "No se pudo enviar el ticket local {Folio} al servidor central.", ticket.Folio);
                }
            }
        }

        var restantes = await local.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ventas_tickets WHERE COALESCE(sincronizado, 0) = 0;");
        _servicioEstado.ActualizarVentasPendientes(restantes);

        if (enviadas > 0)
            _logger?.LogInformation("{Enviadas} venta(s) locales enviadas al servidor central.", enviadas);
        return enviadas;
    }

    private async Task EnviarTicketAsync(DbConnection local, DbConnection central, TicketPendienteSql ticket)
    {
        var ahoraUtc = DateTime.UtcNow;
        var p = new { ticket.TicketId };

        await using (var txCentral = await central.BeginTransactionAsync())
        {
            try
            {
                var existe = await central.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM ventas_tickets WHERE ticket_id = @TicketId;", p, txCentral);
                if (existe == 0)
                {
                    await CopiarFilasAsync(local, null, central, txCentral, "ventas_tickets", "WHERE ticket_id = @TicketId", p);
                    await CopiarFilasAsync(local, null, central, txCentral, "ventas_detalle", "WHERE ticket_id = @TicketId", p);
                    await CopiarFilasAsync(local, null, central, txCentral, "ventas_pagos", "WHERE ticket_id = @TicketId", p);
                    await CopiarFilasAsync(local, null, central, txCentral, "ventas_promociones_aplicadas", "WHERE ticket_id = @TicketId", p);

                    // The stock the sale took locally is taken again from the central stock, with
                    // the central quantities before and after in each kardex row.
                    var movimientos = await local.QueryAsync<MovimientoVentaSql>(@"
                        SELECT movimiento_id AS MovimientoId, sucursal_id AS SucursalId, producto_id AS ProductoId,
                               cantidad AS Cantidad, motivo AS Motivo, usuario_id AS UsuarioId, ocurrido_en AS OcurridoEn
                        FROM inventario_movimientos
                        WHERE referencia_id = @TicketId AND tipo = 'venta';", p);
                    foreach (var mov in movimientos)
                    {
                        var antes = await central.ExecuteScalarAsync<decimal?>(
                            "SELECT cantidad FROM inventario_stock WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;",
                            new { mov.ProductoId, mov.SucursalId }, txCentral) ?? 0m;

                        var filas = await central.ExecuteAsync(@"
                            UPDATE inventario_stock SET cantidad = cantidad - @Cantidad, actualizado_en = @ahoraUtc
                            WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;",
                            new { mov.Cantidad, ahoraUtc, mov.ProductoId, mov.SucursalId }, txCentral);
                        if (filas == 0)
                        {
                            await central.ExecuteAsync(@"
                                INSERT INTO inventario_stock (stock_id, producto_id, sucursal_id, cantidad, cantidad_min, actualizado_en)
                                VALUES (@stockId, @ProductoId, @SucursalId, @cantidad, 0, @ahoraUtc);",
                                new { stockId = Guid.NewGuid().ToString("N"), mov.ProductoId, mov.SucursalId, cantidad = -mov.Cantidad, ahoraUtc }, txCentral);
                        }

                        await central.ExecuteAsync(@"
                            INSERT INTO inventario_movimientos (
                                movimiento_id, sucursal_id, producto_id, tipo,
                                cantidad, cantidad_antes, cantidad_despues,
                                cantidad_anterior, cantidad_nueva, motivo,
                                referencia_id, usuario_id, nota, ocurrido_en, creado_en
                            ) VALUES (
                                @MovimientoId, @SucursalId, @ProductoId, 'venta',
                                @Cantidad, @antes, @despues,
                                @antes, @despues, @Motivo,
                                @TicketId, @UsuarioId, @Motivo, @OcurridoEn, @ahoraUtc
                            );",
                            new
                            {
                                mov.MovimientoId, mov.SucursalId, mov.ProductoId, mov.Cantidad,
                                antes, despues = antes - mov.Cantidad, mov.Motivo,
                                ticket.TicketId, mov.UsuarioId, mov.OcurridoEn, ahoraUtc
                            }, txCentral);
                    }

                    // A credit sale made offline raised the balance only in the local copy.
                    if (!string.IsNullOrWhiteSpace(ticket.ClienteId))
                    {
                        var credito = await local.ExecuteScalarAsync<int>(
                            "SELECT COALESCE(SUM(monto), 0) FROM ventas_pagos WHERE ticket_id = @TicketId AND forma_pago = 'credito';", p);
                        if (credito > 0)
                        {
                            await central.ExecuteAsync(@"
                                UPDATE clientes_clientes
                                SET saldo_actual = COALESCE(saldo_actual, 0) + @credito, modificado_en = @ahoraUtc
                                WHERE cliente_id = @ClienteId;",
                                new { credito, ahoraUtc, ticket.ClienteId }, txCentral);
                        }
                    }

                    // The events still waiting in the local queue travel with the ticket, so the
                    // server's own sync carries them on.
                    await CopiarFilasAsync(local, null, central, txCentral, "sync_pendientes",
                        "WHERE entidad_id = @TicketId AND estado IN ('pendiente', 'fallido')", p);

                    // The register's folio counter on the server moves past the folios used
                    // offline, so the server never hands the same folio out again.
                    if (!string.IsNullOrWhiteSpace(ticket.CajaId))
                    {
                        var secuencialLocal = await local.ExecuteScalarAsync<int?>(
                            "SELECT secuencial FROM config_cajas WHERE caja_id = @CajaId;", new { ticket.CajaId });
                        if (secuencialLocal.HasValue)
                        {
                            await central.ExecuteAsync(
                                "UPDATE config_cajas SET secuencial = @secuencialLocal WHERE caja_id = @CajaId AND COALESCE(secuencial, 0) < @secuencialLocal;",
                                new { secuencialLocal, ticket.CajaId }, txCentral);
                        }
                    }
                }

                await txCentral.CommitAsync();
            }
            catch
            {
                await txCentral.RollbackAsync();
                throw;
            }
        }

        await using var txLocal = await local.BeginTransactionAsync();
        await local.ExecuteAsync(
            "UPDATE ventas_tickets SET sincronizado = 1, sincronizado_en = @ahoraUtc WHERE ticket_id = @TicketId;",
            new { ahoraUtc, ticket.TicketId }, txLocal);
        await local.ExecuteAsync(
            "UPDATE sync_pendientes SET estado = 'enviado', enviado_en = @ahoraUtc WHERE entidad_id = @TicketId AND estado IN ('pendiente', 'fallido');",
            new { ahoraUtc, ticket.TicketId }, txLocal);
        await txLocal.CommitAsync();
    }

    // ========================================================
    // SERVIDOR → LOCAL: PERSONAL, ESTACIÓN Y CATÁLOGO
    // ========================================================

    /// <summary>
    /// Copies the business, branches, registers, preferences, permissions, roles, users and their
    /// branches and fingerprints from the server into the local database, in one local
    /// transaction. Returns false when either database cannot be reached or the copy fails.
    /// </summary>
    public async Task<bool> SincronizarPersonalYEstacionAsync(IProgress<DtoProgresoVinculacion>? progreso = null)
    {
        try
        {
            await DescargarTablasAsync(TablasPersonalYEstacion, progreso, 0, 100, "Sincronizando personal y estación");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "No se pudo sincronizar el personal y la estación desde el servidor central.");
            return false;
        }
    }

    /// <summary>
    /// Copies personnel and station data, then the catalogue (taxes, payment methods, shortcuts,
    /// categories, brands, units, suppliers, products, recipes, option groups, price lists, prices,
    /// stock, adjustment reasons, clients, promotions and product images) from the server into the
    /// local database, all in one local transaction, and reports the counts.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoDescargaLan>> DescargarCatalogoServidorALocalAsync(IProgress<DtoProgresoVinculacion>? progreso = null)
    {
        try
        {
            var tablas = TablasPersonalYEstacion.Concat(TablasCatalogo).ToArray();
            var resultado = await DescargarTablasAsync(tablas, progreso, 76, 99, "Descargando catálogo del servidor");
            RepositorioVenta.InvalidarCacheRecetas();

            progreso?.Report(new DtoProgresoVinculacion(99, "Catálogo descargado",
                $"{resultado.TotalUsuarios} usuarios, {resultado.TotalProductos} productos, {resultado.TotalClientes} clientes."));
            return ResultadoOperacion<DtoResultadoDescargaLan>.Exito(resultado, "Catálogo descargado del servidor central.");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "No se pudo descargar el catálogo del servidor central.");
            return ResultadoOperacion<DtoResultadoDescargaLan>.Falla(
                $"No se pudo descargar el catálogo del servidor central: {ex.Message}",
                CodigosError.ErrorComunicacion,
                detalleTecnico: ex.ToString());
        }
    }

    /// <summary>
    /// Replaces each table's local rows with the server's. Clients are merged instead, so a client
    /// created offline is kept. A register's folio counter keeps the higher of the two values, so
    /// folios already used offline are not handed out again.
    /// </summary>
    private async Task<DtoResultadoDescargaLan> DescargarTablasAsync(
        IReadOnlyList<string> tablas, IProgress<DtoProgresoVinculacion>? progreso, int porcentajeInicio, int porcentajeFin, string paso)
    {
        await using var central = await _conexionPrimaria.AbrirConexionAsync();
        await using var local = await _conexionRespaldo.AbrirConexionAsync();
        await using var txCentral = await central.BeginTransactionAsync();
        await using var txLocal = await local.BeginTransactionAsync();

        var secuencialesLocales = (await local.QueryAsync<(string CajaId, int? Secuencial)>(
            "SELECT caja_id, secuencial FROM config_cajas;", transaction: txLocal)).ToList();

        var conteos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            for (int i = 0; i < tablas.Count; i++)
            {
                var tabla = tablas[i];
                progreso?.Report(new DtoProgresoVinculacion(
                    porcentajeInicio + (porcentajeFin - porcentajeInicio) * i / tablas.Count, paso, tabla));

                if (tabla == "clientes_clientes")
                {
                    conteos[tabla] = await CopiarFilasAsync(central, txCentral, local, txLocal, tabla, string.Empty, null, "cliente_id");
                    continue;
                }

                await local.ExecuteAsync($"DELETE FROM {tabla};", transaction: txLocal);
                conteos[tabla] = await CopiarFilasAsync(central, txCentral, local, txLocal, tabla, string.Empty, null);
            }

            foreach (var (cajaId, secuencial) in secuencialesLocales.Where(s => s.Secuencial.HasValue))
            {
                await local.ExecuteAsync(
                    "UPDATE config_cajas SET secuencial = @secuencial WHERE caja_id = @cajaId AND COALESCE(secuencial, 0) < @secuencial;",
                    new { secuencial, cajaId }, txLocal);
            }

            var usuarios = await local.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM auth_usuarios WHERE activo = 1 AND eliminado_en IS NULL;", transaction: txLocal);

            await txLocal.CommitAsync();
            await txCentral.CommitAsync();

            int Conteo(string t) => conteos.TryGetValue(t, out var n) ? n : 0;
            return new DtoResultadoDescargaLan
            {
                TotalUsuarios = usuarios,
                TotalProductos = Conteo("catalogo_productos"),
                TotalPrecios = Conteo("catalogo_precios") + Conteo("catalogo_listas_precios_det"),
                TotalCategorias = Conteo("catalogo_categorias"),
                TotalStock = Conteo("inventario_stock"),
                TotalClientes = Conteo("clientes_clientes"),
                TotalPromociones = Conteo("ventas_promociones"),
                TotalImagenes = Conteo("catalogo_productos_imagenes")
            };
        }
        catch
        {
            await txLocal.RollbackAsync();
            await txCentral.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Compares the local copy with the server: active users, products, prices, categories, stock
    /// rows, clients, promotions and images, and, when a register is given, that the register is
    /// present locally. Success carries the local counts; any difference is a failure listing
    /// each one.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoDescargaLan>> VerificarIntegridadLocalAsync(string? cajaId = null)
    {
        try
        {
            await using var central = await _conexionPrimaria.AbrirConexionAsync();
            await using var local = await _conexionRespaldo.AbrirConexionAsync();

            var enLocal = await ContarAsync(local);
            var enServidor = await ContarAsync(central);

            var diferencias = new List<string>();
            void Comparar(string nombre, int l, int s)
            {
                if (l != s) diferencias.Add($"{nombre}: {l} en esta caja, {s} en el servidor");
            }
            Comparar("Usuarios", enLocal.TotalUsuarios, enServidor.TotalUsuarios);
            Comparar("Productos", enLocal.TotalProductos, enServidor.TotalProductos);
            Comparar("Precios", enLocal.TotalPrecios, enServidor.TotalPrecios);
            Comparar("Categorías", enLocal.TotalCategorias, enServidor.TotalCategorias);
            Comparar("Existencias", enLocal.TotalStock, enServidor.TotalStock);
            Comparar("Clientes", enLocal.TotalClientes, enServidor.TotalClientes);
            Comparar("Promociones", enLocal.TotalPromociones, enServidor.TotalPromociones);
            Comparar("Imágenes", enLocal.TotalImagenes, enServidor.TotalImagenes);

            if (!string.IsNullOrWhiteSpace(cajaId))
            {
                var caja = await local.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM config_cajas WHERE caja_id = @cajaId;", new { cajaId });
                if (caja == 0) diferencias.Add($"La caja {cajaId} no existe en la base local");
            }

            if (diferencias.Count > 0)
            {
                return ResultadoOperacion<DtoResultadoDescargaLan>.Falla(
                    "La base local no coincide con el servidor central: " + string.Join("; ", diferencias) + ".",
                    CodigosError.DatosInvalidos,
                    diferencias);
            }

            return ResultadoOperacion<DtoResultadoDescargaLan>.Exito(enLocal, "La base local coincide con el servidor central.");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "No se pudo verificar la integridad de la base local.");
            return ResultadoOperacion<DtoResultadoDescargaLan>.Falla(
                $"No se pudo verificar la base local: {ex.Message}", CodigosError.BaseDatosNoDisponible, detalleTecnico: ex.ToString());
        }
    }

    private static async Task<DtoResultadoDescargaLan> ContarAsync(DbConnection conexion)
    {
        async Task<int> Contar(string sql) => await conexion.ExecuteScalarAsync<int>(sql);
        return new DtoResultadoDescargaLan
        {
            TotalUsuarios = await Contar("SELECT COUNT(*) FROM auth_usuarios WHERE activo = 1 AND eliminado_en IS NULL;"),
            TotalProductos = await Contar("SELECT COUNT(*) FROM catalogo_productos;"),
            TotalPrecios = await Contar("SELECT (SELECT COUNT(*) FROM catalogo_precios) + (SELECT COUNT(*) FROM catalogo_listas_precios_det) FROM RDB$DATABASE;"),
            TotalCategorias = await Contar("SELECT COUNT(*) FROM catalogo_categorias;"),
            TotalStock = await Contar("SELECT COUNT(*) FROM inventario_stock;"),
            TotalClientes = await Contar("SELECT COUNT(*) FROM clientes_clientes;"),
            TotalPromociones = await Contar("SELECT COUNT(*) FROM ventas_promociones;"),
            TotalImagenes = await Contar("SELECT COUNT(*) FROM catalogo_productos_imagenes;")
        };
    }

    // ========================================================
    // PENDIENTES LOCALES
    // ========================================================

    /// <summary>
    /// The local operations not yet on the server: the rows of the local sync queue that are
    /// still pending or failed, and the offline sales (<c>sincronizado = 0</c>) that have no such
    /// row. Also refreshes the pending-sales count of the connection state. A station without a
    /// reachable local database has nothing pending.
    /// </summary>
    public async Task<List<DtoTransaccionPendienteSync>> ObtenerTransaccionesPendientesAsync()
    {
        var lista = new List<DtoTransaccionPendienteSync>();
        try
        {
            await using var local = await _conexionRespaldo.AbrirConexionAsync();

            var eventos = await local.QueryAsync<EventoLocalSql>(@"
                SELECT evento_id AS EventoId, tipo_evento AS TipoEvento, entidad AS Entidad, entidad_id AS EntidadId,
                       payload AS Payload, estado AS Estado, intentos AS Intentos, creado_en AS CreadoEn
                FROM sync_pendientes
                WHERE estado IN ('pendiente', 'fallido')
                ORDER BY creado_en;");
            foreach (var ev in eventos)
                lista.Add(MapearEvento(ev));

            var ventas = (await local.QueryAsync<VentaLocalSql>(@"
                SELECT ticket_id AS TicketId, folio AS Folio, total AS Total, creado_en AS CreadoEn
                FROM ventas_tickets
                WHERE COALESCE(sincronizado, 0) = 0
                ORDER BY creado_en;")).ToList();
            foreach (var venta in ventas.Where(v => !lista.Any(t => t.EntidadId == v.TicketId)))
            {
                var monto = venta.Total / 100m;
                lista.Add(new DtoTransaccionPendienteSync
                {
                    EventoId = venta.TicketId,
                    TipoEvento = "ticket_creado",
                    Entidad = "ventas_tickets",
                    EntidadId = venta.TicketId,
                    TipoAmigable = "venta",
                    Referencia = venta.Folio ?? venta.TicketId,
                    Detalle = $"Venta {venta.Folio}",
                    Monto = monto,
                    MontoFormateado = monto.AFormatoMoneda(),
                    Fecha = ManejadorFechasGalneRen.AFechaLocal(venta.CreadoEn),
                    Estado = EstadoEventoSync.Pendiente,
                    Intentos = 0
                });
            }

            _servicioEstado.ActualizarVentasPendientes(ventas.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "No se pudieron leer las operaciones pendientes de la base local.");
        }

        return lista.OrderBy(t => t.Fecha).ToList();
    }

    /// <summary>
    /// Reads the amount (centavos), the folio and the concept from the event's JSON payload where
    /// they are present. Outflows show a negative amount.
    /// </summary>
    private static DtoTransaccionPendienteSync MapearEvento(EventoLocalSql ev)
    {
        decimal? monto = null;
        string? folio = null, concepto = null, tipoMovimiento = null;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(ev.Payload) ? "{}" : ev.Payload);
            var raiz = doc.RootElement;
            if (raiz.ValueKind == JsonValueKind.Object)
            {
                var cuerpo = raiz.TryGetProperty("Ticket", out var t) && t.ValueKind == JsonValueKind.Object ? t : raiz;
                if (cuerpo.TryGetProperty("Total", out var total) && total.TryGetDecimal(out var tot)) monto = tot / 100m;
                else if (cuerpo.TryGetProperty("Monto", out var m) && m.TryGetDecimal(out var mon)) monto = mon / 100m;
                if (cuerpo.TryGetProperty("Folio", out var f) && f.ValueKind == JsonValueKind.String) folio = f.GetString();
                if (cuerpo.TryGetProperty("Concepto", out var c) && c.ValueKind == JsonValueKind.String) concepto = c.GetString();
                else if (cuerpo.TryGetProperty("Motivo", out var mo) && mo.ValueKind == JsonValueKind.String) concepto = mo.GetString();
                if (cuerpo.TryGetProperty("Tipo", out var tp) && tp.ValueKind == JsonValueKind.String) tipoMovimiento = tp.GetString();
            }
        }
        catch (JsonException) { }

        var tipoAmigable = ev.Entidad switch
        {
            "ventas_tickets" => "venta",
            "clientes_abonos" => "abono",
            "caja_movimientos" => tipoMovimiento == "retiro_seguridad" ? "retiro" : tipoMovimiento ?? "movimiento",
            _ => ev.TipoEvento
        };
        if (monto.HasValue && (tipoAmigable == "salida" || tipoAmigable == "retiro")) monto = -Math.Abs(monto.Value);

        return new DtoTransaccionPendienteSync
        {
            EventoId = ev.EventoId,
            TipoEvento = ev.TipoEvento,
            Entidad = ev.Entidad,
            EntidadId = ev.EntidadId,
            TipoAmigable = tipoAmigable,
            Referencia = folio ?? ev.EntidadId,
            Detalle = concepto ?? (folio != null ? $"Venta {folio}" : ev.TipoEvento),
            Monto = monto,
            MontoFormateado = monto.HasValue ? monto.Value.AFormatoMoneda() : "-",
            Fecha = ManejadorFechasGalneRen.AFechaLocal(ev.CreadoEn),
            Estado = (ev.Estado ?? string.Empty).Trim().ParsearDesdeDescripcion(EstadoEventoSync.Pendiente),
            Intentos = ev.Intentos
        };
    }

    // ========================================================
    // COPIA GENÉRICA DE FILAS
    // ========================================================

    /// <summary>
    /// Copies the rows the filter selects from one database into the same table of the other,
    /// column for column (both databases come from the same migrations). With matching columns,
    /// rows are merged with UPDATE OR INSERT; otherwise they are inserted. Returns the row count.
    /// </summary>
    private static async Task<int> CopiarFilasAsync(
        DbConnection origen, DbTransaction? txOrigen,
        DbConnection destino, DbTransaction txDestino,
        string tabla, string filtroSql, object? parametros, string? columnasMatching = null)
    {
        var filas = (await origen.QueryAsync($"SELECT * FROM {tabla} {filtroSql};", parametros, txOrigen))
            .Cast<IDictionary<string, object?>>()
            .ToList();
        if (filas.Count == 0) return 0;

        var columnas = filas[0].Keys.ToList();
        var listaColumnas = string.Join(", ", columnas);
        var listaParametros = string.Join(", ", columnas.Select((_, i) => "@p" + i));
        var sql = columnasMatching == null
            ? $"INSERT INTO {tabla} ({listaColumnas}) VALUES ({listaParametros});"
            : $"UPDATE OR INSERT INTO {tabla} ({listaColumnas}) VALUES ({listaParametros}) MATCHING ({columnasMatching});";

        foreach (var fila in filas)
        {
            var dp = new DynamicParameters();
            for (int i = 0; i < columnas.Count; i++)
                dp.Add("p" + i, fila[columnas[i]]);
            await destino.ExecuteAsync(sql, dp, txDestino);
        }
        return filas.Count;
    }

    private sealed class TicketPendienteSql
    {
        public string TicketId { get; set; } = string.Empty;
        public string? CajaId { get; set; }
        public string? Folio { get; set; }
        public string? ClienteId { get; set; }
    }

    private sealed class MovimientoVentaSql
    {
        public string MovimientoId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string ProductoId { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
        public string? Motivo { get; set; }
        public string? UsuarioId { get; set; }
        public DateTime OcurridoEn { get; set; }
    }

    private sealed class EventoLocalSql
    {
        public string EventoId { get; set; } = string.Empty;
        public string TipoEvento { get; set; } = string.Empty;
        public string Entidad { get; set; } = string.Empty;
        public string EntidadId { get; set; } = string.Empty;
        public string? Payload { get; set; }
        public string? Estado { get; set; }
        public int Intentos { get; set; }
        public DateTime CreadoEn { get; set; }
    }

    private sealed class VentaLocalSql
    {
        public string TicketId { get; set; } = string.Empty;
        public string? Folio { get; set; }
        public int Total { get; set; }
        public DateTime CreadoEn { get; set; }
    }
}
