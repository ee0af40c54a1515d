/*
 * Registers sales through IRepositorioVenta on a database created by BaseVentas and checks what is
 * stored in tickets, lines, payments, stock, inventory movements and customer balances. xUnit
 * builds the BaseVentas fixture once and shares it across the tests of PruebasRegistroVenta, so
 * every test calls SembrarAsync first and reads rows back by the ids it seeded. Each test builds a
 * ticket with Venta, calls RegistrarVentaAsync, then queries the results through the repository or
 * by direct SQL.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Datos;

/// <summary>
/// Class fixture: the database and station are created in InitializeAsync and released in
/// DisposeAsync.
/// </summary>
public sealed class BaseVentas : IAsyncLifetime
{
    public EstacionPrueba Estacion { get; private set; } = null!;
    public IConexionBD Conexion => Estacion.Obtener<IConexionBD>();
    public IRepositorioVenta Repositorio => Estacion.Obtener<IRepositorioVenta>();

    public async Task InitializeAsync()
    {
        // A new database path is requested for the "ventas" fixture and passed both to Configurar
        // and to the station.
        var ruta = BaseDatosPrueba.NuevaRuta("ventas");
        ProgramaPrueba.Configurar("servidor", ruta);
        Estacion = await EstacionPrueba.IniciarAsync(ruta);
    }

    public async Task DisposeAsync() => await Estacion.DisposeAsync();
}

public class PruebasRegistroVenta(BaseVentas db) : IClassFixture<BaseVentas>
{
    /// <summary>
    /// Reads the current stock of one product at the seeded catalogue's branch.
    /// </summary>
    private Task<decimal> StockAsync(EstacionPrueba.Catalogo c, string productoId) =>
        EstacionPrueba.ConsultarAsync<decimal>(db.Conexion,
            "SELECT cantidad FROM inventario_stock WHERE producto_id = @productoId AND sucursal_id = @SucursalId;", new { productoId, c.SucursalId });

    [Fact]
    public async Task UnaVentaRegistradaSeLeeConSusPartidasPagosFolioYMovimiento()
    {
        // Seeds 10 units, so selling 2 should leave 8.
        var c = await EstacionPrueba.SembrarAsync(db.Conexion, stock: 10m);
        var (ticket, detalles, pagos) = EstacionPrueba.Venta(c, c.ProductoId, 2m);

        var r = await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos);

        Assert.True(r.EsExitoso, r.Mensaje);
        Assert.Equal("S02-C07-000005", r.Datos);
        var leido = await db.Repositorio.ObtenerPorIdAsync(ticket.TicketId);
        Assert.Equal("S02-C07-000005", leido!.Folio);
        // The assertions expect a total and line amount of 5000 for 2 units.
        Assert.Equal(5000, leido.Total);
        var partida = Assert.Single(await db.Repositorio.ObtenerDetallesAsync(ticket.TicketId));
        Assert.Equal(2m, partida.Cantidad);
        Assert.Equal(5000, partida.Importe);
        var pago = Assert.Single(await db.Repositorio.ObtenerPagosAsync(ticket.TicketId));
        Assert.Equal(("efectivo", 5000), (pago.FormaPago, pago.Monto));
        Assert.Equal(8m, await StockAsync(c, c.ProductoId));
        // Checks the sale's movement row: it must exist with cantidad_antes 10, and its
        // cantidad_despues must be 10 - 2 = 8.
        Assert.Equal(8m, await EstacionPrueba.ConsultarAsync<decimal>(db.Conexion,
            "SELECT cantidad_despues FROM inventario_movimientos WHERE referencia_id = @TicketId AND tipo = 'venta' AND cantidad_antes = 10;", new { ticket.TicketId }));
    }

    /// <summary>
    /// Stock is 1 and the sale asks for 3. politica is the product's stock policy: 1 and 2 decide
    /// on their own, and 0 follows the permitirSinStock argument.
    /// </summary>
    [Theory]
    [InlineData(1, true, false)]  // bloquear siempre
    [InlineData(0, false, false)] // hereda la regla general, que no permite
    [InlineData(0, true, true)]   // hereda la regla general, que permite
    [InlineData(2, false, true)]  // permite sin stock
    public async Task UnaVentaMayorQueElStockSigueLaPoliticaDelProducto(int politica, bool permitirSinStock, bool aceptada)
    {
        var c = await EstacionPrueba.SembrarAsync(db.Conexion, stock: 1m, politicaStock: politica);
        var (ticket, detalles, pagos) = EstacionPrueba.Venta(c, c.ProductoId, 3m);

        var r = await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos, permitirSinStock);

        Assert.Equal(aceptada, r.EsExitoso);
        // An accepted sale drives stock to 1 - 3 = -2. A rejected one leaves it at 1.
        Assert.Equal(aceptada ? -2m : 1m, await StockAsync(c, c.ProductoId));
        if (!aceptada)
        {
            Assert.Equal(CodigosError.StockInsuficiente, r.CodigoError);
            // A rejected sale must leave no ticket behind.
            Assert.Null(await db.Repositorio.ObtenerPorIdAsync(ticket.TicketId));
        }
    }

    /// <summary>
    /// The seeded product gets a recipe of 0.25 harina and 2 queso per unit. Selling 4 units should
    /// deduct 4 × 0.25 = 1 harina (10 → 9) and 4 × 2 = 8 queso (10 → 2), while the parent stays at
    /// 10.
    /// </summary>
    [Fact]
    public async Task UnProductoConRecetaDescuentaSusInsumosYNoASiMismo()
    {
        var c = await EstacionPrueba.SembrarAsync(db.Conexion, stock: 10m);
        var (harina, queso) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        await EstacionPrueba.AgregarProductoAsync(db.Conexion, c, harina, 10m);
        await EstacionPrueba.AgregarProductoAsync(db.Conexion, c, queso, 10m);
        foreach (var (insumo, cantidad) in new[] { (harina, 0.25m), (queso, 2m) })
            await EstacionPrueba.EjecutarAsync(db.Conexion,
                "INSERT INTO catalogo_productos_recetas (receta_id, producto_padre_id, producto_insumo_id, cantidad, creado_en) VALUES (@id, @padre, @insumo, @cantidad, CURRENT_TIMESTAMP);",
                new { id = Guid.NewGuid().ToString("N"), padre = c.ProductoId, insumo, cantidad });
        var (ticket, detalles, pagos) = EstacionPrueba.Venta(c, c.ProductoId, 4m);

        Assert.True((await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos)).EsExitoso);

        Assert.Equal(10m, await StockAsync(c, c.ProductoId));
        Assert.Equal(9m, await StockAsync(c, harina));
        Assert.Equal(2m, await StockAsync(c, queso));
    }

    [Fact]
    public async Task UnaVentaACreditoSubeElSaldoDelCliente()
    {
        var c = await EstacionPrueba.SembrarAsync(db.Conexion);
        var clienteId = Guid.NewGuid().ToString("N");
        // The customer starts with a balance of 1000 and a limit of 100000.
        await EstacionPrueba.EjecutarAsync(db.Conexion,
            "INSERT INTO clientes_clientes (cliente_id, negocio_id, nombre, limite_credito, saldo_actual, activo, creado_en) VALUES (@clienteId, @NegocioId, 'Cliente', 100000, 1000, 1, CURRENT_TIMESTAMP);",
            new { clienteId, c.NegocioId });
        var (ticket, detalles, pagos) = EstacionPrueba.Venta(c, c.ProductoId, 2m, formaPago: "credito", clienteId: clienteId);

        Assert.True((await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos)).EsExitoso);

        // Expected 6000 is the starting 1000 plus the 5000 total asserted for 2 units in the first
        // test.
        Assert.Equal(6000, await EstacionPrueba.ConsultarAsync<int>(db.Conexion,
            "SELECT saldo_actual FROM clientes_clientes WHERE cliente_id = @clienteId;", new { clienteId }));
    }

    [Fact]
    public async Task UnaPromocionVencidaRechazaLaVentaYUnaVigenteQuedaRegistrada()
    {
        var c = await EstacionPrueba.SembrarAsync(db.Conexion);
        var (vencida, vigente) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        // Both promotions started 10 days ago. One ended 2 days ago and the other ends in 2 days.
        foreach (var (id, fin) in new[] { (vencida, DateTime.Now.AddDays(-2)), (vigente, DateTime.Now.AddDays(2)) })
            await EstacionPrueba.EjecutarAsync(db.Conexion,
                "INSERT INTO ventas_promociones (promocion_id, negocio_id, nombre, fecha_inicio, fecha_fin, activo, creado_en) VALUES (@id, @NegocioId, '2x1', @inicio, @fin, 1, CURRENT_TIMESTAMP);",
                new { id, c.NegocioId, inicio = DateTime.Now.AddDays(-10), fin });

        var (ticket, detalles, pagos) = EstacionPrueba.Venta(c, c.ProductoId, 1m);
        detalles[0].PromocionId = vencida;
        var r = await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos);
        Assert.False(r.EsExitoso);
        Assert.Equal("PROMOCION_INVALIDA", r.CodigoError);

        // The same ticket is reused. The rejected attempt must not have stored it, or this second
        // registration would collide with it.
        detalles[0].PromocionId = vigente;
        Assert.True((await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos)).EsExitoso);
        Assert.Equal(vigente, Assert.Single(await db.Repositorio.ObtenerDetallesAsync(ticket.TicketId)).PromocionId);
    }

    /// <summary>
    /// Registering the same ticket twice must succeed both times, return the same folio, deduct
    /// stock only once (10 → 9) and leave one ticket row.
    /// </summary>
    [Fact]
    public async Task RegistrarDosVecesElMismoTicketDejaUnaSolaVenta()
    {
        var c = await EstacionPrueba.SembrarAsync(db.Conexion, stock: 10m);
        var (ticket, detalles, pagos) = EstacionPrueba.Venta(c, c.ProductoId, 1m);

        var primera = await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos);
        var segunda = await db.Repositorio.RegistrarVentaAsync(ticket, detalles, pagos);

        Assert.True(segunda.EsExitoso, segunda.Mensaje);
        Assert.Equal(primera.Datos, segunda.Datos);
        Assert.Equal(9m, await StockAsync(c, c.ProductoId));
        Assert.Equal(1, await EstacionPrueba.ConsultarAsync<int>(db.Conexion,
            "SELECT COUNT(*) FROM ventas_tickets WHERE ticket_id = @TicketId;", new { ticket.TicketId }));
    }
}
