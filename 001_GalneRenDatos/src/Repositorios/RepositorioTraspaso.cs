/*
 * Keeps a transfer of stock between two branches in the database. Creating a transfer takes stock
 * off the origin branch, confirming it adds the same quantities to the destination, and cancelling
 * it returns them to the origin. Each of these three runs in one transaction and writes a movement
 * row per item. Each goes through a public wrapper that retries on lock conflicts or key
 * collisions, and create also takes a new folio on a collision. The read methods map header rows,
 * with or without their detail rows, into the shared transfer DTO through MapearADto.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;
using System.Data;
using Dapper;

namespace GalneRen.Datos.Repositorios;

public class RepositorioTraspaso : IRepositorioTraspaso
{
    private readonly IConexionBD _conexion;
    private readonly IServicioFolio _servicioFolio;

    // DTO privado exclusivo para recibir el mapeo directo desde SQL
    private class DtoProductoCostoStockSql
    {
        /// <summary>
        /// Filled by column aliases in the cost query of EjecutarCrearTraspasoInternoAsync, so each
        /// property name must match an alias there.
        /// </summary>
        public string ProductoId { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string? CodigoBarras { get; set; }
        /// <summary>
        /// Unit cost in cents: the average cost, or the base cost price when the average is zero,
        /// or 0 when both are missing.
        /// </summary>
        public long CostoCentavos { get; set; }
        /// <summary>
        /// Quantity on hand at the origin branch, or 0 when the product has no stock row there
        /// because of the LEFT JOIN.
        /// </summary>
        public decimal StockActual { get; set; }
    }

    // DTO privado exclusivo para recibir el mapeo directo de Cabecera de Traspaso desde SQL
    private class DtoTraspasoSqlRow
    {
        /// <summary>
        /// Header row filled by alias. The confirm and cancel paths select only id, folio, state
        /// and branch ids, so their other properties keep these defaults.
        /// </summary>
        public string TraspasoId { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string SucursalOrigenId { get; set; } = string.Empty;
        public string SucursalOrigenNombre { get; set; } = string.Empty;
        public string SucursalDestinoId { get; set; } = string.Empty;
        public string SucursalDestinoNombre { get; set; } = string.Empty;
        public string UsuarioEnvioId { get; set; } = string.Empty;
        public string UsuarioEnvioNombre { get; set; } = string.Empty;
        /// <summary>
        /// Null until the transfer is received; the header queries bring it in through a LEFT JOIN.
        /// </summary>
        public string? UsuarioRecepcionId { get; set; }
        public string? UsuarioRecepcionNombre { get; set; }
        /// <summary>
        /// Raw state text from the database. MapearADto turns it into EstadoTraspaso, and the
        /// confirm and cancel paths compare it against the in-transit description.
        /// </summary>
        public string EstadoStr { get; set; } = "en_transito";
        public decimal TotalArticulos { get; set; }
        public int TotalLineas { get; set; }
        public long CostoTotalCentavos { get; set; }
        public string? NotaEnvio { get; set; }
        public string? NotaRecepcion { get; set; }
        public DateTime EnviadoEn { get; set; }
        /// <summary>
        /// Set only by confirmation, like CanceladoEn is set only by cancellation, so both stay
        /// null while the transfer is in transit.
        /// </summary>
        public DateTime? RecibidoEn { get; set; }
        public DateTime? CanceladoEn { get; set; }
        public DateTime CreadoEn { get; set; }
    }

    // DTO privado exclusivo para recibir el mapeo directo de Detalle de Traspaso desde SQL
    private class DtoTraspasoDetalleSqlRow
    {
        /// <summary>
        /// Detail row filled by alias. The confirm and cancel paths select only DetalleId,
        /// ProductoId and CantidadEnviada.
        /// </summary>
        public string DetalleId { get; set; } = string.Empty;
        public string TraspasoId { get; set; } = string.Empty;
        public string ProductoId { get; set; } = string.Empty;
        public string ProductoNombre { get; set; } = string.Empty;
        public string? CodigoBarras { get; set; }
        /// <summary>
        /// Built in ObtenerPorIdAsync from the unit key, then the unit name, then the product's own
        /// unit text, then an empty string.
        /// </summary>
        public string UnidadMedida { get; set; } = string.Empty;
        public decimal CantidadEnviada { get; set; }
        /// <summary>
        /// Written as 0 when the transfer is created and set to the full sent quantity when it is
        /// confirmed.
        /// </summary>
        public decimal CantidadRecibida { get; set; }
        public long CostoUnitarioCentavos { get; set; }
        public string? Notas { get; set; }
    }

    /// <summary>
    /// When no folio service is injected, builds a ServicioFolio over the same connection factory,
    /// so folio numbering and the transfer writes use one database.
    /// </summary>
    public RepositorioTraspaso(IConexionBD conexion, IServicioFolio? servicioFolio = null)
    {
        _conexion = conexion;
        _servicioFolio = servicioFolio ?? new Servicios.ServicioFolio(conexion);
    }

    /// <summary>
    /// Asks the folio service for the next folio in the "TRP" series, scoped by origin branch. The
    /// second argument is always null and negocioId is not passed on.
    /// </summary>
    public async Task<string> GenerarFolioAsync(string negocioId, string? sucursalOrigenId = null)
    {
        return await _servicioFolio.GenerarSiguienteFolioAsync("TRP", null, sucursalOrigenId);
    }

    /// <summary>
    /// Returns the folio the series would give next without reserving it, using the same "TRP" key
    /// and branch scope as GenerarFolioAsync.
    /// </summary>
    public async Task<string> ObtenerSiguienteFolioPrevistoAsync(string? negocioId = null, string? sucursalOrigenId = null)
    {
        return await _servicioFolio.ObtenerSiguienteFolioPrevistoAsync("TRP", null, sucursalOrigenId);
    }

    /// <summary>
    /// Runs the creation up to 10 times. A lock conflict retries with the same folio, while a
    /// primary or unique key violation takes a fresh folio first. On the tenth attempt the filter
    /// is false, so the exception reaches the caller. Each attempt opens its own connection and
    /// transaction, so a failed attempt leaves none of its rows committed.
    /// </summary>
    public async Task<DtoTraspaso> CrearTraspasoAsync(DtoCrearTraspaso dto, string folio)
    {
        string folioActual = folio;
        int intento = 1;
        const int maxIntentos = 10;

        while (intento <= maxIntentos)
        {
            try
            {
                return await EjecutarCrearTraspasoInternoAsync(dto, folioActual);
            }
            catch (Exception ex) when ((EsConflictoConcurrenciaTransitoria(ex) || EsViolacionClavePrimariaOUnica(ex)) && intento < maxIntentos)
            {
                // The backoff grows with the attempt number: Random.Next(30, 90) gives 30 to 89,
                // so the third attempt waits between 90 and 267 ms. The jitter keeps racing
                // callers from retrying in lockstep.
                await Task.Delay(Random.Shared.Next(30, 90) * intento);
                if (EsViolacionClavePrimariaOUnica(ex))
                {
                    // A key violation is taken as a folio collision with another writer, so the
                    // next attempt uses a newly generated folio instead of the one the caller
                    // passed.
                    folioActual = await GenerarFolioAsync(dto.NegocioId, dto.SucursalOrigenId);
                }
            }
            intento++;
        }

        return await EjecutarCrearTraspasoInternoAsync(dto, folioActual);
    }

    /// <summary>
    /// Works in two passes inside one transaction. The first pass prices every item and adds up the
    /// totals. The second pass inserts the header with those totals, then for each item inserts the
    /// detail, subtracts the origin stock and logs a movement. Nothing is committed until every
    /// item has gone through.
    /// </summary>
    private async Task<DtoTraspaso> EjecutarCrearTraspasoInternoAsync(DtoCrearTraspaso dto, string folio)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        await using var tx = await conexion.BeginTransactionAsync();

        // A new id is made on each attempt, so a retry after a failed transaction never reuses an
        // id from that attempt.
        var traspasoId = Guid.NewGuid().ToString("N");

        // 1. Obtener Nombres de Sucursales para las trazabilidades y respuestas
        var nombreOrigen = await conexion.ExecuteScalarAsync<string>(
            "SELECT nombre FROM config_sucursales WHERE sucursal_id = @sucursalId;",
            new { sucursalId = dto.SucursalOrigenId }, tx) ?? "Sucursal Origen";

        // When a branch row is missing, a fixed label stands in for its name. The destination name
        // goes into every movement's text.
        var nombreDestino = await conexion.ExecuteScalarAsync<string>(
            "SELECT nombre FROM config_sucursales WHERE sucursal_id = @sucursalId;",
            new { sucursalId = dto.SucursalDestinoId }, tx) ?? "Sucursal Destino";

        // One timestamp is shared by the header, details, stock updates and movements, so every
        // row from one transfer carries the same instant.
        var ahoraUtc = DateTime.UtcNow;
        long costoTotalCentavos = 0;
        decimal totalArticulos = 0;

        // Holds each item with its product lookup, unit cost and a pre-made detail id. Pricing is
        // done first because the header insert needs the totals.
        var partidasProcesadas = new List<(DtoCrearTraspasoPartida Partida, DtoProductoCostoStockSql ProdSql, long CostoUnitarioCentavos, string DetalleId)>();

        // 2. CALCULAR Y VALIDAR COSTOS (Tomando costo promedio o costo base del producto en origen)
        foreach (var partida in dto.Partidas)
        {
            // Takes the cost at the origin branch: the average cost unless it is zero, then the
            // base cost price, then 0. For example, an average of 0 and a price of 1500 gives
            // 1500. ROWS 1 keeps the query to a single row.
            var prod = await conexion.QueryFirstOrDefaultAsync<DtoProductoCostoStockSql>(
                """
                SELECT p.producto_id AS ProductoId, p.nombre AS Nombre, p.codigo_barras AS CodigoBarras,
                       COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS CostoCentavos,
                       COALESCE(s.cantidad, 0) AS StockActual
                FROM catalogo_productos p
                LEFT JOIN inventario_stock s ON p.producto_id = s.producto_id AND s.sucursal_id = @SucursalId
                WHERE p.producto_id = @ProductoId ROWS 1;
                """,
                new { ProductoId = partida.ProductoId, SucursalId = dto.SucursalOrigenId }, tx);

            // A product that is not found gives a null row and a unit cost of 0, so the item still
            // goes in, at zero cost.
            var costoUnitario = prod?.CostoCentavos ?? 0;
            // Quantities are decimal and costs are whole cents, so the line cost is rounded.
            // Math.Round rounds halves to even: 2.5 units at 1999 cents is 4997.5, which becomes
            // 4998.
            var costoLinea = (long)Math.Round(partida.Cantidad * costoUnitario);

            costoTotalCentavos += costoLinea;
            totalArticulos += partida.Cantidad;

            var detalleId = Guid.NewGuid().ToString("N");
            // The stored product can still be null here. The second loop reads it with ?. and
            // falls back to a generic name.
            partidasProcesadas.Add((partida, prod!, costoUnitario, detalleId));
        }

        // 3. INSERTAR CABECERA DEL TRASPASO E2E
        await conexion.ExecuteAsync(
            """
            INSERT INTO inventario_traspasos (
                traspaso_id, folio, negocio_id, sucursal_origen_id, sucursal_destino_id,
                usuario_envio_id, estado, total_articulos, total_lineas, costo_total_centavos,
                nota_envio, enviado_en, creado_en, actualizado_en
            ) VALUES (
                @TraspasoId, @Folio, @NegocioId, @SucursalOrigenId, @SucursalDestinoId,
                @UsuarioEnvioId, 'en_transito', @TotalArticulos, @TotalLineas, @CostoTotalCentavos,
                @NotaEnvio, @EnviadoEn, @CreadoEn, @ActualizadoEn
            );
            """,
            new
            {
                TraspasoId = traspasoId,
                Folio = folio,
                NegocioId = dto.NegocioId,
                SucursalOrigenId = dto.SucursalOrigenId,
                SucursalDestinoId = dto.SucursalDestinoId,
                UsuarioEnvioId = dto.UsuarioEnvioId,
                TotalArticulos = totalArticulos,
                TotalLineas = dto.Partidas.Count,
                CostoTotalCentavos = costoTotalCentavos,
                NotaEnvio = dto.NotaEnvio,
                EnviadoEn = ahoraUtc,
                CreadoEn = ahoraUtc,
                ActualizadoEn = ahoraUtc
            }, tx);

        // Collects the details for the returned DTO in the same order as the items.
        var partidasDetalle = new List<DtoTraspasoDetalle>();

        // 4. PROCESAR PARTIDAS, DEDUCCIÓN DE STOCK EN ORIGEN Y MOVIMIENTOS
        foreach (var (partida, prodSql, costoUnitarioCentavos, detalleId) in partidasProcesadas)
        {
            // a) Insertar Detalle de Partida
            await conexion.ExecuteAsync(
                """
                INSERT INTO inventario_traspaso_detalles (
                    detalle_id, traspaso_id, producto_id, cantidad_enviada, cantidad_recibida,
                    costo_unitario_centavos, notas, creado_en
                ) VALUES (
                    @DetalleId, @TraspasoId, @ProductoId, @CantidadEnviada, 0,
                    @CostoUnitarioCentavos, @Notas, @CreadoEn
                );
                """,
                new
                {
                    DetalleId = detalleId,
                    TraspasoId = traspasoId,
                    ProductoId = partida.ProductoId,
                    CantidadEnviada = partida.Cantidad,
                    CostoUnitarioCentavos = costoUnitarioCentavos,
                    Notas = partida.Notas,
                    CreadoEn = ahoraUtc
                }, tx);

            // b) Descontar Stock en Origen
            var stockUpdated = await conexion.ExecuteAsync(
                """
                UPDATE inventario_stock
                SET cantidad = cantidad - @Cantidad,
                    actualizado_en = @ActualizadoEn
                WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;
                """,
                new { Cantidad = partida.Cantidad, ActualizadoEn = ahoraUtc, ProductoId = partida.ProductoId, SucursalId = dto.SucursalOrigenId }, tx);

            // Zero rows affected means the product had no stock row at the origin. A row is then
            // created with the negated quantity, so shipping 4 units gives a stock of -4.
            if (stockUpdated == 0)
            {
                // Insertar registro inicial negativo si no existía (raro, pero previene breaks)
                await conexion.ExecuteAsync(
                    """
                    INSERT INTO inventario_stock (stock_id, producto_id, sucursal_id, cantidad, actualizado_en)
                    VALUES (@stockId, @ProductoId, @SucursalId, @Cantidad, @ActualizadoEn);
                    """,
                    new { stockId = Guid.NewGuid().ToString("N"), ProductoId = partida.ProductoId, SucursalId = dto.SucursalOrigenId, Cantidad = -partida.Cantidad, ActualizadoEn = ahoraUtc }, tx);
            }

            // Reads the quantity back inside the same transaction to get the value after the
            // subtraction, whether it came from the update or from the insert.
            var stockActualizado = await conexion.ExecuteScalarAsync<decimal?>(
                """
                SELECT cantidad FROM inventario_stock
                WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId ROWS 1;
                """,
                new { ProductoId = partida.ProductoId, SucursalId = dto.SucursalOrigenId }, tx) ?? 0m;
            // Works back to the stock before this item. If the stock is now 7 after sending 3, it
            // was 10.
            var stockAnterior = stockActualizado + partida.Cantidad;

            var movimientoId = Guid.NewGuid().ToString("N");
            var tipoEnum = TipoMovimientoInventario.TraspasoSalida;
            // The movement type is stored as the enum's description text, not its numeric value.
            var tipoStr = tipoEnum.ObtenerDescripcion();
            var motivo = $"Traspaso enviado a {nombreDestino} (Folio {folio})";
            // The reason and the note carry the same text, which names the destination and the
            // folio.
            var nota = $"Traspaso enviado a {nombreDestino} (Folio {folio})";

            // c) Insertar Movimiento de Inventario en Origen
            await conexion.ExecuteAsync(
                """
                INSERT INTO inventario_movimientos (
                    movimiento_id, sucursal_id, producto_id, usuario_id, tipo,
                    cantidad, cantidad_anterior, cantidad_nueva, cantidad_antes, cantidad_despues,
                    referencia_id, motivo, nota, creado_en, ocurrido_en
                ) VALUES (
                    @MovimientoId, @SucursalId, @ProductoId, @UsuarioId, @Tipo,
                    @Cantidad, @CantidadAnterior, @CantidadNueva, @CantidadAnterior, @CantidadNueva,
                    @ReferenciaId, @Motivo, @Nota, @CreadoEn, @OcurridoEn
                );
                """,
                new
                {
                    MovimientoId = movimientoId,
                    SucursalId = dto.SucursalOrigenId,
                    ProductoId = partida.ProductoId,
                    UsuarioId = dto.UsuarioEnvioId,
                    Tipo = tipoStr,
                    Cantidad = -partida.Cantidad,
                    CantidadAnterior = stockAnterior,
                    CantidadNueva = stockActualizado,
                    ReferenciaId = folio,
                    Motivo = motivo,
                    Nota = nota,
                    CreadoEn = ahoraUtc,
                    OcurridoEn = ahoraUtc
                }, tx);

            // The returned detail is built from memory and not read back from the database. The
            // product name falls back to "Producto" when no product row was found.
            partidasDetalle.Add(new DtoTraspasoDetalle
            {
                DetalleId = detalleId,
                TraspasoId = traspasoId,
                ProductoId = partida.ProductoId,
                ProductoNombre = prodSql?.Nombre ?? "Producto",
                CodigoBarras = prodSql?.CodigoBarras,
                CantidadEnviada = partida.Cantidad,
                CantidadRecibida = 0,
                CostoUnitarioCentavos = costoUnitarioCentavos,
                Notas = partida.Notas
            });
        }

        // Committing only here means an exception on any item leaves no header, detail, stock
        // change or movement committed.
        await tx.CommitAsync();

        // The response is put together from values in memory. Its state is in transit, to match
        // the literal written in the header insert.
        return new DtoTraspaso
        {
            TraspasoId = traspasoId,
            Folio = folio,
            NegocioId = dto.NegocioId,
            SucursalOrigenId = dto.SucursalOrigenId,
            SucursalOrigenNombre = nombreOrigen,
            SucursalDestinoId = dto.SucursalDestinoId,
            SucursalDestinoNombre = nombreDestino,
            UsuarioEnvioId = dto.UsuarioEnvioId,
            Estado = EstadoTraspaso.EnTransito,
            TotalArticulos = totalArticulos,
            TotalLineas = dto.Partidas.Count,
            CostoTotalCentavos = costoTotalCentavos,
            NotaEnvio = dto.NotaEnvio,
            EnviadoEn = ahoraUtc,
            CreadoEn = ahoraUtc,
            Partidas = partidasDetalle
        };
    }

    /// <summary>
    /// Reads one transfer with its details and no transaction. The origin and destination branches
    /// and the sending user are INNER JOINs, so a header whose branch or user row is missing is not
    /// found, and the method returns null. The receiving user is a LEFT JOIN because it stays null
    /// until the transfer is received.
    /// </summary>
    public async Task<DtoTraspaso?> ObtenerPorIdAsync(string traspasoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        var cab = await conexion.QueryFirstOrDefaultAsync<DtoTraspasoSqlRow>(
            """
            SELECT t.traspaso_id AS TraspasoId, t.folio AS Folio, t.negocio_id AS NegocioId,
                   t.sucursal_origen_id AS SucursalOrigenId, so.nombre AS SucursalOrigenNombre,
                   t.sucursal_destino_id AS SucursalDestinoId, sd.nombre AS SucursalDestinoNombre,
                   t.usuario_envio_id AS UsuarioEnvioId, ue.nombre AS UsuarioEnvioNombre,
                   t.usuario_recepcion_id AS UsuarioRecepcionId, ur.nombre AS UsuarioRecepcionNombre,
                   t.estado AS EstadoStr, t.total_articulos AS TotalArticulos, t.total_lineas AS TotalLineas,
                   t.costo_total_centavos AS CostoTotalCentavos, t.nota_envio AS NotaEnvio,
                   t.nota_recepcion AS NotaRecepcion, t.enviado_en AS EnviadoEn,
                   t.recibido_en AS RecibidoEn, t.cancelado_en AS CanceladoEn, t.creado_en AS CreadoEn
            FROM inventario_traspasos t
            INNER JOIN config_sucursales so ON t.sucursal_origen_id = so.sucursal_id
            INNER JOIN config_sucursales sd ON t.sucursal_destino_id = sd.sucursal_id
            INNER JOIN auth_usuarios ue ON t.usuario_envio_id = ue.usuario_id
            LEFT JOIN auth_usuarios ur ON t.usuario_recepcion_id = ur.usuario_id
            WHERE t.traspaso_id = @TraspasoId ROWS 1;
            """,
            new { TraspasoId = traspasoId });

        // The details are only queried when the header exists.
        if (cab == null) return null;

        // The INNER JOIN to products leaves out any detail whose product row no longer exists. The
        // unit falls back from key, to name, to the product's own unit text, to an empty string.
        var detalles = await conexion.QueryAsync<DtoTraspasoDetalleSqlRow>(
            """
            SELECT d.detalle_id AS DetalleId, d.traspaso_id AS TraspasoId, d.producto_id AS ProductoId,
                   p.nombre AS ProductoNombre, p.codigo_barras AS CodigoBarras,
                   COALESCE(u.clave, u.nombre, p.unidad, '') AS UnidadMedida,
                   d.cantidad_enviada AS CantidadEnviada, d.cantidad_recibida AS CantidadRecibida,
                   d.costo_unitario_centavos AS CostoUnitarioCentavos, d.notas AS Notas
            FROM inventario_traspaso_detalles d
            INNER JOIN catalogo_productos p ON d.producto_id = p.producto_id
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            WHERE d.traspaso_id = @TraspasoId;
            """,
            new { TraspasoId = traspasoId });

        return MapearADto(cab, detalles);
    }

    /// <summary>
    /// Builds the list query by adding fixed SQL pieces for each filter that is present. Every
    /// value travels as a parameter, and the business filter is always applied.
    /// </summary>
    public async Task<IReadOnlyList<DtoTraspaso>> ListarAsync(DtoFiltroTraspasos filtro)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        var sql = """
            SELECT t.traspaso_id AS TraspasoId, t.folio AS Folio, t.negocio_id AS NegocioId,
                   t.sucursal_origen_id AS SucursalOrigenId, so.nombre AS SucursalOrigenNombre,
                   t.sucursal_destino_id AS SucursalDestinoId, sd.nombre AS SucursalDestinoNombre,
                   t.usuario_envio_id AS UsuarioEnvioId, ue.nombre AS UsuarioEnvioNombre,
                   t.usuario_recepcion_id AS UsuarioRecepcionId, ur.nombre AS UsuarioRecepcionNombre,
                   t.estado AS EstadoStr, t.total_articulos AS TotalArticulos, t.total_lineas AS TotalLineas,
                   t.costo_total_centavos AS CostoTotalCentavos, t.nota_envio AS NotaEnvio,
                   t.nota_recepcion AS NotaRecepcion, t.enviado_en AS EnviadoEn,
                   t.recibido_en AS RecibidoEn, t.cancelado_en AS CanceladoEn, t.creado_en AS CreadoEn
            FROM inventario_traspasos t
            INNER JOIN config_sucursales so ON t.sucursal_origen_id = so.sucursal_id
            INNER JOIN config_sucursales sd ON t.sucursal_destino_id = sd.sucursal_id
            INNER JOIN auth_usuarios ue ON t.usuario_envio_id = ue.usuario_id
            LEFT JOIN auth_usuarios ur ON t.usuario_recepcion_id = ur.usuario_id
            WHERE t.negocio_id = @NegocioId 
            """;

        var parametros = new DynamicParameters();
        parametros.Add("NegocioId", filtro.NegocioId);

        // A branch filter matches transfers where that branch is either the origin or the
        // destination.
        if (!string.IsNullOrWhiteSpace(filtro.SucursalId))
        {
            sql += " AND (t.sucursal_origen_id = @SucursalId OR t.sucursal_destino_id = @SucursalId) ";
            parametros.Add("SucursalId", filtro.SucursalId);
        }

        if (filtro.Estado.HasValue)
        {
            // Compares against the enum's description text, the same form the write paths store.
            var estadoStr = filtro.Estado.Value.ObtenerDescripcion();
            sql += " AND t.estado = @Estado ";
            parametros.Add("Estado", estadoStr);
        }

        // The date filter is used only when both ends are given; one date alone is ignored. The
        // local-day range is turned into UTC bounds and compared inclusively against the send
        // time.
        if (filtro.FechaInicio.HasValue && filtro.FechaFin.HasValue)
        {
            var (desdeUtc, hastaUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(filtro.FechaInicio.Value, filtro.FechaFin.Value);
            sql += " AND t.enviado_en >= @DesdeUtc AND t.enviado_en <= @HastaUtc ";
            parametros.Add("DesdeUtc", desdeUtc);
            parametros.Add("HastaUtc", hastaUtc);
        }

        // Matching ignores case because both sides are upper-cased. A term of " ab " becomes the
        // pattern "%AB%" and matches the folio or either branch name.
        if (!string.IsNullOrWhiteSpace(filtro.TerminoBusqueda))
        {
            sql += " AND (UPPER(t.folio) LIKE @Termino OR UPPER(so.nombre) LIKE @Termino OR UPPER(sd.nombre) LIKE @Termino) ";
            parametros.Add("Termino", $"%{filtro.TerminoBusqueda.Trim().ToUpperInvariant()}%");
        }

        // The newest transfers come first, and at most 100 rows are returned whatever filters are
        // used.
        sql += " ORDER BY t.enviado_en DESC ROWS 100;";

        // The list is materialised before mapping so the connection is no longer needed when the
        // DTOs are built.
        var rows = (await conexion.QueryAsync<DtoTraspasoSqlRow>(sql, parametros)).ToList();

        // En el listado no se traen los detalles de cada traspaso
        return rows.Select(r => MapearADto(r, Enumerable.Empty<DtoTraspasoDetalleSqlRow>())).ToList();
    }
    /// <summary>
    /// Uses the same retry scheme as creation, without a new folio. Each retry reads the state
    /// again, so if another caller completed or cancelled the transfer in between, the retry
    /// returns false instead of applying stock twice.
    /// </summary>
    public async Task<bool> ConfirmarRecepcionAsync(string traspasoId, string usuarioRecepcionId, string? notaRecepcion)
    {
        const int maxIntentos = 10;

        for (int intento = 1; intento <= maxIntentos; intento++)
        {
            try
            {
                return await EjecutarConfirmarRecepcionInternoAsync(traspasoId, usuarioRecepcionId, notaRecepcion);
            }
            catch (Exception ex) when ((EsConflictoConcurrenciaTransitoria(ex) || EsViolacionClavePrimariaOUnica(ex)) && intento < maxIntentos)
            {
                await Task.Delay(Random.Shared.Next(30, 90) * intento);
            }
        }

        return await EjecutarConfirmarRecepcionInternoAsync(traspasoId, usuarioRecepcionId, notaRecepcion);
    }

    /// <summary>
    /// Within one transaction it checks that the transfer is in transit, then adds each sent
    /// quantity to the destination branch. It marks each detail as fully received, logs an incoming
    /// movement and closes the header as completed. It returns false with nothing committed when
    /// the transfer is missing, not in transit, or was closed concurrently.
    /// </summary>
    private async Task<bool> EjecutarConfirmarRecepcionInternoAsync(string traspasoId, string usuarioRecepcionId, string? notaRecepcion)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        await using var tx = await conexion.BeginTransactionAsync();

        var cab = await conexion.QueryFirstOrDefaultAsync<DtoTraspasoSqlRow>(
            """
            SELECT traspaso_id AS TraspasoId, folio AS Folio, estado AS EstadoStr,
                   sucursal_origen_id AS SucursalOrigenId, sucursal_destino_id AS SucursalDestinoId
            FROM inventario_traspasos
            WHERE traspaso_id = @TraspasoId ROWS 1;
            """,
            new { TraspasoId = traspasoId }, tx);

        // The state is compared without regard to case against the in-transit description. Any
        // other state, or a missing transfer, ends the call before any write.
        if (cab == null || !string.Equals(cab.EstadoStr, EstadoTraspaso.EnTransito.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            return false;

        var ahoraUtc = DateTime.UtcNow;

        // The origin branch name is needed only for the text of the destination movements.
        var nombreOrigen = await conexion.ExecuteScalarAsync<string>(
            "SELECT nombre FROM config_sucursales WHERE sucursal_id = @sucursalId;",
            new { sucursalId = cab.SucursalOrigenId }, tx) ?? "Sucursal Origen";

        // Only id, product and sent quantity are selected. The whole sent quantity is taken as
        // received, and partial receipt is not handled here.
        var detalles = (await conexion.QueryAsync<DtoTraspasoDetalleSqlRow>(
            """
            SELECT detalle_id AS DetalleId, producto_id AS ProductoId, cantidad_enviada AS CantidadEnviada
            FROM inventario_traspaso_detalles
            WHERE traspaso_id = @TraspasoId;
            """,
            new { TraspasoId = traspasoId }, tx)).ToList();

        // Each detail changes stock at the destination only; the origin was already reduced when
        // the transfer was created.
        foreach (var det in detalles)
        {
            // 1. Inyectar stock en Destino
            var stockUpdated = await conexion.ExecuteAsync(
                """
                UPDATE inventario_stock
                SET cantidad = cantidad + @Cantidad,
                    actualizado_en = @ActualizadoEn
                WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;
                """,
                new { Cantidad = det.CantidadEnviada, ActualizadoEn = ahoraUtc, ProductoId = det.ProductoId, SucursalId = cab.SucursalDestinoId }, tx);

            // With no stock row at the destination, one is created that starts at the received
            // quantity.
            if (stockUpdated == 0)
            {
                await conexion.ExecuteAsync(
                    """
                    INSERT INTO inventario_stock (stock_id, producto_id, sucursal_id, cantidad, actualizado_en)
                    VALUES (@stockId, @ProductoId, @SucursalId, @Cantidad, @ActualizadoEn);
                    """,
                    new { stockId = Guid.NewGuid().ToString("N"), ProductoId = det.ProductoId, SucursalId = cab.SucursalDestinoId, Cantidad = det.CantidadEnviada, ActualizadoEn = ahoraUtc }, tx);
            }

            var stockNuevoDestino = await conexion.ExecuteScalarAsync<decimal?>(
                """
                SELECT cantidad FROM inventario_stock
                WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId ROWS 1;
                """,
                new { ProductoId = det.ProductoId, SucursalId = cab.SucursalDestinoId }, tx) ?? 0m;
            // Works back to the stock before receipt. A destination that now holds 12 after
            // receiving 5 held 7.
            var stockAnteriorDestino = stockNuevoDestino - det.CantidadEnviada;

            // 2. Registrar la recepción física en el destino
            await conexion.ExecuteAsync(
                """
                UPDATE inventario_traspaso_detalles
                SET cantidad_recibida = @CantidadRecibida
                WHERE detalle_id = @DetalleId;
                """,
                new { DetalleId = det.DetalleId, CantidadRecibida = det.CantidadEnviada }, tx);

            // 3. Movimiento Recibido en Destino
            var movimientoId = Guid.NewGuid().ToString("N");
            // The movement type is the incoming-transfer description, and the reason names the
            // origin and the folio.
            var tipoRecibo = TipoMovimientoInventario.TraspasoEntrada.ObtenerDescripcion();
            var motivoRecibo = $"Traspaso recibido de {nombreOrigen} (Folio {cab.Folio})";

            await conexion.ExecuteAsync(
                """
                INSERT INTO inventario_movimientos (
                    movimiento_id, sucursal_id, producto_id, usuario_id, tipo,
                    cantidad, cantidad_anterior, cantidad_nueva, cantidad_antes, cantidad_despues,
                    referencia_id, motivo, nota, creado_en, ocurrido_en
                ) VALUES (
                    @MovimientoId, @SucursalId, @ProductoId, @UsuarioId, @Tipo,
                    @Cantidad, @CantidadAnterior, @CantidadNueva, @CantidadAnterior, @CantidadNueva,
                    @ReferenciaId, @Motivo, @Nota, @CreadoEn, @OcurridoEn
                );
                """,
                new
                {
                    MovimientoId = movimientoId,
                    SucursalId = cab.SucursalDestinoId,
                    ProductoId = det.ProductoId,
                    UsuarioId = usuarioRecepcionId,
                    Tipo = tipoRecibo,
                    Cantidad = det.CantidadEnviada,
                    CantidadAnterior = stockAnteriorDestino,
                    CantidadNueva = stockNuevoDestino,
                    ReferenciaId = cab.Folio,
                    Motivo = motivoRecibo,
                    Nota = motivoRecibo,
                    CreadoEn = ahoraUtc,
                    OcurridoEn = ahoraUtc
                }, tx);
        }

        // Cerrar Traspaso
        var cerrados = await conexion.ExecuteAsync(
            """
            UPDATE inventario_traspasos
            SET estado = 'completado',
                usuario_recepcion_id = @UsuarioRecepcionId,
                recibido_en = @RecibidoEn,
                nota_recepcion = @NotaRecepcion,
                actualizado_en = @ActualizadoEn
            WHERE traspaso_id = @TraspasoId AND estado = 'en_transito';
            """,
            new { TraspasoId = traspasoId, UsuarioRecepcionId = usuarioRecepcionId, RecibidoEn = ahoraUtc, NotaRecepcion = notaRecepcion, ActualizadoEn = ahoraUtc }, tx);

        // The header update only matches rows still in transit, which guards against a confirm or
        // cancel that ran after the state check. When nothing matches, the method returns before
        // CommitAsync, so the stock, detail and movement writes above are not committed.
        if (cerrados == 0)
            return false;

        await tx.CommitAsync();
        return true;
    }

    /// <summary>
    /// Uses the same retry scheme as confirmation. A retry reads the state again and returns false
    /// if the transfer has left the in-transit state.
    /// </summary>
    public async Task<bool> CancelarTraspasoAsync(string traspasoId, string usuarioId, string motivoCancelacion)
    {
        const int maxIntentos = 10;

        for (int intento = 1; intento <= maxIntentos; intento++)
        {
            try
            {
                return await EjecutarCancelarTraspasoInternoAsync(traspasoId, usuarioId, motivoCancelacion);
            }
            catch (Exception ex) when ((EsConflictoConcurrenciaTransitoria(ex) || EsViolacionClavePrimariaOUnica(ex)) && intento < maxIntentos)
            {
                await Task.Delay(Random.Shared.Next(30, 90) * intento);
            }
        }

        return await EjecutarCancelarTraspasoInternoAsync(traspasoId, usuarioId, motivoCancelacion);
    }

    /// <summary>
    /// Undoes a transfer that was sent but not yet received. For each item it adds the sent
    /// quantity back to the origin branch and logs a cancellation movement, all in one transaction.
    /// It then marks the header as cancelled and stores the user's reason, with a prefix, in the
    /// receipt note column.
    /// </summary>
    private async Task<bool> EjecutarCancelarTraspasoInternoAsync(string traspasoId, string usuarioId, string motivoCancelacion)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        await using var tx = await conexion.BeginTransactionAsync();

        var cab = await conexion.QueryFirstOrDefaultAsync<DtoTraspasoSqlRow>(
            """
            SELECT traspaso_id AS TraspasoId, folio AS Folio, estado AS EstadoStr,
                   sucursal_origen_id AS SucursalOrigenId, sucursal_destino_id AS SucursalDestinoId
            FROM inventario_traspasos
            WHERE traspaso_id = @TraspasoId ROWS 1;
            """,
            new { TraspasoId = traspasoId }, tx);

        // Only transfers still in transit can be cancelled; a completed or already cancelled
        // transfer returns false before any write.
        if (cab == null || !string.Equals(cab.EstadoStr, EstadoTraspaso.EnTransito.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            return false;

        var ahoraUtc = DateTime.UtcNow;

        // The destination name is only used to describe the cancellation in the movement text.
        var nombreDestino = await conexion.ExecuteScalarAsync<string>(
            "SELECT nombre FROM config_sucursales WHERE sucursal_id = @sucursalId;",
            new { sucursalId = cab.SucursalDestinoId }, tx) ?? "Sucursal Destino";

        var detalles = (await conexion.QueryAsync<DtoTraspasoDetalleSqlRow>(
            """
            SELECT detalle_id AS DetalleId, producto_id AS ProductoId, cantidad_enviada AS CantidadEnviada
            FROM inventario_traspaso_detalles
            WHERE traspaso_id = @TraspasoId;
            """,
            new { TraspasoId = traspasoId }, tx)).ToList();

        // The stock goes back to the origin, mirroring the subtraction made at creation. The
        // destination is left alone because it never received anything.
        foreach (var det in detalles)
        {
            // Devolver el stock al origen
            var stockUpdated = await conexion.ExecuteAsync(
                """
                UPDATE inventario_stock
                SET cantidad = cantidad + @Cantidad,
                    actualizado_en = @ActualizadoEn
                WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;
                """,
                new { Cantidad = det.CantidadEnviada, ActualizadoEn = ahoraUtc, ProductoId = det.ProductoId, SucursalId = cab.SucursalOrigenId }, tx);

            // With no origin stock row, one is created holding just the returned quantity.
            if (stockUpdated == 0)
            {
                await conexion.ExecuteAsync(
                    """
                    INSERT INTO inventario_stock (stock_id, producto_id, sucursal_id, cantidad, actualizado_en)
                    VALUES (@stockId, @ProductoId, @SucursalId, @Cantidad, @ActualizadoEn);
                    """,
                    new { stockId = Guid.NewGuid().ToString("N"), ProductoId = det.ProductoId, SucursalId = cab.SucursalOrigenId, Cantidad = det.CantidadEnviada, ActualizadoEn = ahoraUtc }, tx);
            }

            var stockActualizadoOrigen = await conexion.ExecuteScalarAsync<decimal?>(
                """
                SELECT cantidad FROM inventario_stock
                WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId ROWS 1;
                """,
                new { ProductoId = det.ProductoId, SucursalId = cab.SucursalOrigenId }, tx) ?? 0m;
            // Works back to the stock before the return. An origin at -4 that gets back 4 is now
            // 0, so it was -4 before.
            var stockAnteriorOrigen = stockActualizadoOrigen - det.CantidadEnviada;

            // Insertar Movimiento de Cancelación de Traspaso en el origen
            var movimientoId = Guid.NewGuid().ToString("N");
            var tipoCancel = TipoMovimientoInventario.TraspasoCancelacion.ObtenerDescripcion();
            // The user's reason is added to the movement text, together with the destination name
            // and the folio.
            var motivoCancel = $"Cancelación de traspaso a {nombreDestino} (Folio {cab.Folio}): {motivoCancelacion}";

            await conexion.ExecuteAsync(
                """
                INSERT INTO inventario_movimientos (
                    movimiento_id, sucursal_id, producto_id, usuario_id, tipo,
                    cantidad, cantidad_anterior, cantidad_nueva, cantidad_antes, cantidad_despues,
                    referencia_id, motivo, nota, creado_en, ocurrido_en
                ) VALUES (
                    @MovimientoId, @SucursalId, @ProductoId, @UsuarioId, @Tipo,
                    @Cantidad, @CantidadAnterior, @CantidadNueva, @CantidadAnterior, @CantidadNueva,
                    @ReferenciaId, @Motivo, @Nota, @CreadoEn, @OcurridoEn
                );
                """,
                new
                {
                    MovimientoId = movimientoId,
                    SucursalId = cab.SucursalOrigenId,
                    ProductoId = det.ProductoId,
                    UsuarioId = usuarioId,
                    Tipo = tipoCancel,
                    Cantidad = det.CantidadEnviada,
                    CantidadAnterior = stockAnteriorOrigen,
                    CantidadNueva = stockActualizadoOrigen,
                    ReferenciaId = cab.Folio,
                    Motivo = motivoCancel,
                    Nota = motivoCancel,
                    CreadoEn = ahoraUtc,
                    OcurridoEn = ahoraUtc
                }, tx);
        }

        // Cancelar Traspaso
        var cancelados = await conexion.ExecuteAsync(
            """
            UPDATE inventario_traspasos
            SET estado = 'cancelado',
                cancelado_en = @CanceladoEn,
                nota_recepcion = @NotaCancelacion,
                actualizado_en = @ActualizadoEn
            WHERE traspaso_id = @TraspasoId AND estado = 'en_transito';
            """,
            new { TraspasoId = traspasoId, CanceladoEn = ahoraUtc, NotaCancelacion = "Cancelado por usuario: " + motivoCancelacion, ActualizadoEn = ahoraUtc }, tx);

        // As in confirmation, a header that left the in-transit state after the check updates
        // nothing, and the method returns false without committing.
        if (cancelados == 0)
            return false;

        await tx.CommitAsync();
        return true;
    }

    /// <summary>
    /// Recognises lock conflicts by the text of the exception, not its type. It searches the full
    /// ToString output of the exception and of its inner exception, so it works whatever wrapper
    /// exception the data provider throws.
    /// </summary>
    private static bool EsConflictoConcurrenciaTransitoria(Exception ex)
    {
        if (EsConflictoConcurrenciaTransitoria(ex.ToString()))
            return true;

        if (ex.InnerException != null && EsConflictoConcurrenciaTransitoria(ex.InnerException.ToString()))
            return true;

        return false;
    }

    /// <summary>
    /// The phrases are matched without regard to case, and the numeric code as an exact substring.
    /// Empty or whitespace text never counts as a conflict.
    /// </summary>
    private static bool EsConflictoConcurrenciaTransitoria(string? msg)
    {
        if (string.IsNullOrWhiteSpace(msg)) return false;
        return msg.Contains("deadlock", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("concurrent update", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("lock conflict", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("335544336");
    }

    /// <summary>
    /// Recognises primary or unique key violations by the same text search as the conflict check.
    /// The create wrapper uses this result to choose a new folio.
    /// </summary>
    private static bool EsViolacionClavePrimariaOUnica(Exception ex)
    {
        if (EsViolacionClavePrimariaOUnica(ex.ToString()))
            return true;

        if (ex.InnerException != null && EsViolacionClavePrimariaOUnica(ex.InnerException.ToString()))
            return true;

        return false;
    }

    /// <summary>
    /// Phrases are matched without regard to case. Since any text containing "unique constraint" or
    /// "unique key" matches, a violation on any unique index counts, not just one on the folio.
    /// </summary>
    private static bool EsViolacionClavePrimariaOUnica(string? msg)
    {
        if (string.IsNullOrWhiteSpace(msg)) return false;
        return msg.Contains("violation of PRIMARY", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("violation of UNIQUE", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("unique key", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("unique constraint", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("335544665") // PK/Unique violation
            || msg.Contains("335544349"); // Unique constraint violation
    }

    /// <summary>
    /// Counts transfers still in transit to a destination branch within one business. COUNT returns
    /// 0 when there are none, so the scalar is never null.
    /// </summary>
    public async Task<int> ContarPendientesRecepcionAsync(string negocioId, string sucursalDestinoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        return await conexion.ExecuteScalarAsync<int>(
            """
            SELECT COUNT(1) FROM inventario_traspasos
            WHERE negocio_id = @NegocioId AND sucursal_destino_id = @SucursalDestinoId AND estado = 'en_transito';
            """,
            new { NegocioId = negocioId, SucursalDestinoId = sucursalDestinoId });
    }

    /// <summary>
    /// Maps raw header and detail rows to the DTO. The state switch is exact and case-sensitive:
    /// "completado" and "cancelado" map to their values, and any other text, including an
    /// unexpected one, becomes EnTransito. The details are copied into a list, so an empty sequence
    /// gives an empty list of items.
    /// </summary>
    private static DtoTraspaso MapearADto(DtoTraspasoSqlRow row, IEnumerable<DtoTraspasoDetalleSqlRow> detalles)
    {
        var estado = row.EstadoStr switch
        {
            "completado" => EstadoTraspaso.Completado,
            "cancelado" => EstadoTraspaso.Cancelado,
            _ => EstadoTraspaso.EnTransito
        };

        return new DtoTraspaso
        {
            TraspasoId = row.TraspasoId,
            Folio = row.Folio,
            NegocioId = row.NegocioId,
            SucursalOrigenId = row.SucursalOrigenId,
            SucursalOrigenNombre = row.SucursalOrigenNombre,
            SucursalDestinoId = row.SucursalDestinoId,
            SucursalDestinoNombre = row.SucursalDestinoNombre,
            UsuarioEnvioId = row.UsuarioEnvioId,
            UsuarioEnvioNombre = row.UsuarioEnvioNombre,
            UsuarioRecepcionId = row.UsuarioRecepcionId,
            UsuarioRecepcionNombre = row.UsuarioRecepcionNombre,
            Estado = estado,
            TotalArticulos = row.TotalArticulos,
            TotalLineas = row.TotalLineas,
            CostoTotalCentavos = row.CostoTotalCentavos,
            NotaEnvio = row.NotaEnvio,
            NotaRecepcion = row.NotaRecepcion,
            EnviadoEn = row.EnviadoEn,
            RecibidoEn = row.RecibidoEn,
            CanceladoEn = row.CanceladoEn,
            CreadoEn = row.CreadoEn,
            Partidas = detalles.Select(d => new DtoTraspasoDetalle
            {
                DetalleId = d.DetalleId,
                TraspasoId = d.TraspasoId,
                ProductoId = d.ProductoId,
                ProductoNombre = d.ProductoNombre,
                CodigoBarras = d.CodigoBarras,
                UnidadMedida = d.UnidadMedida,
                CantidadEnviada = d.CantidadEnviada,
                CantidadRecibida = d.CantidadRecibida,
                CostoUnitarioCentavos = d.CostoUnitarioCentavos,
                Notas = d.Notas
            }).ToList()
        };
    }
}
