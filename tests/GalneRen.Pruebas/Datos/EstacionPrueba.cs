/*
 * Builds a service provider holding only the data layer for one test station, migrates it, and
 * offers helpers for tests to use against it. Those helpers run raw SQL, seed a small catalogue
 * and build sale tickets in memory. IniciarAsync does not choose the station's config path: it
 * reads the one already set on ConfiguracionConexionLocal, so the test must set it first.
 * SembrarAsync makes a Catalogo of fresh ids and inserts rows parent-first from it. Venta builds
 * objects from the same Catalogo without touching the database. EjecutarAsync and ConsultarAsync
 * each open and dispose their own connection.
 */
using Dapper;
using GalneRen.Datos;
using GalneRen.Datos.ConexionBD;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalneRen.Pruebas.Datos;

/// <summary>
/// Una estación de prueba: su propio conexion.json (en una carpeta nueva) y los servicios de 001 como
/// AddDatosGalneRen los registra, sobre una base migrada por MigradorBaseDatos.
/// </summary>
public sealed class EstacionPrueba : IAsyncDisposable
{
    public ServiceProvider Servicios { get; }
    public string RutaConfiguracion { get; }

    private EstacionPrueba(ServiceProvider servicios, string rutaConfiguracion)
    {
        Servicios = servicios;
        RutaConfiguracion = rutaConfiguracion;
    }

    public T Obtener<T>() where T : notnull => Servicios.GetRequiredService<T>();

    /// <summary>Builds the services for the configured station and migrates its databases.</summary>
    public static async Task<EstacionPrueba> IniciarAsync(string rutaBd)
    {
        // The path is read from the static property rather than set here, so a test must point
        // RutaArchivoPersonalizada at its own conexion.json first. The value is only stored for
        // RutaConfiguracion.
        var rutaConfiguracion = ConfiguracionConexionLocal.RutaArchivoPersonalizada;
        var servicios = new ServiceCollection();
        // An open-generic NullLogger registration takes the place of AddLogging, so any ILogger<T>
        // the data layer asks for resolves and discards what it is given.
        servicios.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        servicios.AddDatosGalneRen(BaseDatosPrueba.Servidor, BaseDatosPrueba.Puerto, rutaBd, BaseDatosPrueba.Usuario, BaseDatosPrueba.Contrasena);
        var proveedor = servicios.BuildServiceProvider();
        // The concrete MigradorBaseDatos is resolved, so AddDatosGalneRen must register that type
        // itself, or GetRequiredService throws. Migration finishes before the station is returned,
        // so callers get a migrated schema.
        await proveedor.GetRequiredService<MigradorBaseDatos>().MigrarAsync();
        return new EstacionPrueba(proveedor, rutaConfiguracion);
    }

    public static async Task EjecutarAsync(IConexionBD conexion, string sql, object? parametros = null)
    {
        // The connection lives for this one statement and is disposed when the method returns, so
        // consecutive calls share no connection or transaction.
        await using var c = await conexion.AbrirConexionAsync();
        await c.ExecuteAsync(sql, parametros);
    }

    public static async Task<T> ConsultarAsync<T>(IConexionBD conexion, string sql, object? parametros = null)
    {
        await using var c = await conexion.AbrirConexionAsync();
        // Dapper returns the first column of the first row; with no rows the result is default(T),
        // for example 0 for int.
        return await c.ExecuteScalarAsync<T>(sql, parametros);
    }

    /// <summary>A business, branch, register (prefix C07, counter 4), one user and one product with stock.</summary>
    public static async Task<Catalogo> SembrarAsync(IConexionBD conexion, decimal stock = 10m, int politicaStock = 0)
    {
        var c = new Catalogo();
        var ahora = DateTime.UtcNow;
        // Rows go in parent-first order: the branch names the business id, the register the branch
        // id, and the user and product the business id, all taken from the same Catalogo.
        await EjecutarAsync(conexion, "INSERT INTO config_negocios (negocio_id, nombre, activo, creado_en) VALUES (@NegocioId, 'Abarrotes Prueba', 1, @ahora);", new { c.NegocioId, ahora });
        await EjecutarAsync(conexion, "INSERT INTO config_sucursales (sucursal_id, negocio_id, nombre, prefijo, activo, creado_en) VALUES (@SucursalId, @NegocioId, 'Matriz', 'S02', 1, @ahora);", new { c.SucursalId, c.NegocioId, ahora });
        await EjecutarAsync(conexion, "INSERT INTO config_cajas (caja_id, sucursal_id, nombre, prefijo, secuencial, activo, creado_en) VALUES (@CajaId, @SucursalId, 'Caja 7', 'C07', 4, 1, @ahora);", new { c.CajaId, c.SucursalId, ahora });
        await EjecutarAsync(conexion, "INSERT INTO auth_usuarios (usuario_id, negocio_id, nombre, username, rol, activo, creado_en) VALUES (@UsuarioId, @NegocioId, 'Cajero', 'cajero', 'cajero', 1, @ahora);", new { c.UsuarioId, c.NegocioId, ahora });
        await AgregarProductoAsync(conexion, c, c.ProductoId, stock, politicaStock);
        return c;
    }

    public static async Task AgregarProductoAsync(IConexionBD conexion, Catalogo c, string productoId, decimal stock, int politicaStock = 0)
    {
        var ahora = DateTime.UtcNow;
        // The price is the literal 2500, the same unit price Venta uses, so seeded products and
        // built tickets agree. The name takes the first six characters of the id, so an id shorter
        // than six characters throws ArgumentOutOfRangeException.
        await EjecutarAsync(conexion, "INSERT INTO catalogo_productos (producto_id, negocio_id, nombre, politica_stock, precio_venta, activo, creado_en) VALUES (@productoId, @NegocioId, @nombre, @politicaStock, 2500, 1, @ahora);",
            new { productoId, c.NegocioId, nombre = "Producto " + productoId[..6], politicaStock, ahora });
        await EjecutarAsync(conexion, "INSERT INTO inventario_stock (stock_id, producto_id, sucursal_id, cantidad, cantidad_min, actualizado_en) VALUES (@stockId, @productoId, @SucursalId, @stock, 0, @ahora);",
            new { stockId = Guid.NewGuid().ToString("N"), productoId, c.SucursalId, stock, ahora });
    }

    /// <summary>A sale of the given quantity at $25.00 each, paid with one payment of the given method.</summary>
    public static (Ticket Ticket, List<DetalleTicket> Detalles, List<PagoTicket> Pagos) Venta(
        Catalogo c, string productoId, decimal cantidad, string formaPago = "efectivo", string? clienteId = null)
    {
        var ticketId = Guid.NewGuid().ToString();
        // The cast truncates toward zero: cantidad 1.5 gives 3750, while 0.3333 gives 833.25 and
        // so 833.
        var total = (int)(2500 * cantidad);
        var ticket = new Ticket
        {
            TicketId = ticketId, NegocioId = c.NegocioId, SucursalId = c.SucursalId, CajaId = c.CajaId,
            UsuarioId = c.UsuarioId, ClienteId = clienteId, Subtotal = total, Total = total, Origen = "Pos"
        };
        var detalle = new DetalleTicket
        {
            DetalleId = Guid.NewGuid().ToString(), TicketId = ticketId, ProductoId = productoId, NombreSnapshot = "Producto",
            Cantidad = cantidad, PrecioUnitario = 2500, Importe = total
        };
        // One payment carries the whole total, so the ticket is paid exactly, with nothing owed
        // and no change.
        var pago = new PagoTicket { PagoId = Guid.NewGuid().ToString(), TicketId = ticketId, FormaPago = formaPago, Monto = total };
        return (ticket, new List<DetalleTicket> { detalle }, new List<PagoTicket> { pago });
    }

    public async ValueTask DisposeAsync() => await Servicios.DisposeAsync();

    public sealed class Catalogo
    {
        /// <summary>
        /// A new Catalogo gets new 32-character ids (format N, no hyphens), so two seedings on one
        /// database use distinct keys. Venta's own ids use the hyphenated form instead.
        /// </summary>
        public string NegocioId { get; } = Guid.NewGuid().ToString("N");
        public string SucursalId { get; } = Guid.NewGuid().ToString("N");
        public string CajaId { get; } = Guid.NewGuid().ToString("N");
        public string UsuarioId { get; } = Guid.NewGuid().ToString("N");
        public string ProductoId { get; } = Guid.NewGuid().ToString("N");
    }
}
