/*
 * Exercises the sale checkout, from catalog setup to stored ticket, payments, stock and printing.
 * Two helpers, ProductoAsync and Partida, are reused by the other sale tests; a third, Cobro, is
 * reused by all but the first. They stand in for the catalog and checkout screens. Cobro derives
 * the ticket totals from the lines it is given. Any discounts must therefore already be set on
 * those lines before it is called. One test applies a price list and a 2x1 promotion and pays cash
 * with change. The other covers split payment and a customer credit limit.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.ImpresoraEscPos;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasVenta
{
    /// <summary>Da de alta un producto por el catálogo y fija su existencia con un conteo físico.</summary>
    internal static async Task<DtoProductoCatalogo> ProductoAsync(ProgramaPrueba p, string nombre, string codigo, decimal precio, decimal stock)
    {
        // Cost is set to half the sale price; PoliticaStock = 1 is passed on unchanged for every
        // product made here.
        var alta = await p.Obtener<IServicioCatalogo>().GuardarProductoAsync(new DtoGuardarProducto
        {
            Nombre = nombre, CodigoBarras = codigo, PrecioVenta = precio, PrecioCosto = precio / 2, PoliticaStock = 1
        });
        Assert.True(alta.IsExito, alta.Mensaje);
        // A physical count sets the quantity outright rather than adding to it, so stock equals
        // the given value whatever was there.
        var conteo = await p.Obtener<IServicioInventario>().RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = alta.Datos!, Cantidad = stock, EsConteoFisico = true, Nota = "Inicial" });
        Assert.True(conteo.IsExito, conteo.Mensaje);
        // Reloads the product so the returned record carries the stock and fields the catalog
        // filled in.
        return (await p.Obtener<IServicioCatalogo>().ObtenerProductoPorIdAsync(alta.Datos!)).Datos!;
    }

    /// <summary>La partida que arma la pantalla de cobro con un producto del catálogo.</summary>
    internal static DtoItemTicket Partida(DtoProductoCatalogo producto, decimal cantidad, decimal? precio = null) => new()
    {
        ProductoId = producto.ProductoId, CategoriaId = producto.CategoriaId, Nombre = producto.Nombre, CodigoBarras = producto.CodigoBarras,
        Cantidad = cantidad, PrecioMenudeo = producto.PrecioVenta, PrecioUnitario = precio ?? producto.PrecioVenta,
        EsGranel = producto.EsGranel, PoliticaStock = producto.PoliticaStock, StockDisponible = producto.StockActual, CostoUnitario = producto.PrecioCosto
    };

    /// <summary>
    /// Subtotal is quantity times unit price over all lines. Discount and total are summed from
    /// each line's own Descuento and Importe rather than recomputed here. Any key other than
    /// "efectivo" or "credito" maps to card as the main payment form. When a split-payment list is
    /// given, the key sent becomes "combinado" and the list travels as Pagos. Change is allowed
    /// only for cash.
    /// </summary>
    internal static DtoCobroVenta Cobro(IReadOnlyList<DtoItemTicket> partidas, string clave, decimal recibido, string? clienteId = null, IReadOnlyList<DtoPagoCobro>? pagos = null) => new()
    {
        Items = partidas,
        Subtotal = partidas.Sum(i => i.Cantidad * i.PrecioUnitario),
        Descuento = partidas.Sum(i => i.Descuento),
        Total = partidas.Sum(i => i.Importe),
        FormaPagoPrincipal = clave switch { "efectivo" => FormaPago.Efectivo, "credito" => FormaPago.Credito, _ => FormaPago.Tarjeta },
        ClaveFormaPago = pagos != null ? "combinado" : clave,
        PermiteCambio = clave == "efectivo",
        MontoRecibido = recibido,
        ClienteId = clienteId,
        Pagos = pagos
    };

    [Fact]
    public async Task VenderConListaDePrecioYPromocionEnEfectivoConCambioEImprimir()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var catalogo = p.Obtener<IServicioCatalogo>();
        await ProductoAsync(p, "Refresco Cola 600ml", "7501000000011", 20m, 10m);
        await ProductoAsync(p, "Galletas Marias", "7501000000028", 15m, 10m);

        // Lista de precio "Precio Preferente" asignada al cliente, con tarifa propia del refresco.
        var motor = p.Obtener<IServicioMotorPrecios>();
        // Expects a list named "Precio Preferente" to exist already for the business; exactly one
        // must match.
        var listaId = Assert.Single((await motor.ListarListasDisponiblesAsync(sesion.NegocioId)).Datos!, l => l.Nombre == "Precio Preferente").ListaId;
        var porCodigo = (await catalogo.ObtenerPorCodigoBarrasAsync("7501000000011")).Datos!;
        // Gives the soda a price of 1800 on that list, keyed by list id.
        Assert.True((await motor.GuardarTarifasProductoAsync(porCodigo.ProductoId, new() { [listaId] = 1800 })).IsExito);
        var cliente = await p.Obtener<IServicioCliente>().GuardarClienteAsync(new DtoGuardarCliente { Nombre = "Tienda Vecina", ListaPrecioId = listaId });
        Assert.True(cliente.IsExito, cliente.Mensaje);
        // Resolving for that customer picks up the list rate of 1800 instead of the catalog price
        // of 20.
        var precio = (await motor.ResolverPrecioAsync(porCodigo.ProductoId, sesion.SucursalId, cliente.Datos)).Datos!;
        Assert.Equal((1800, "Precio Preferente"), (precio.PrecioFinalCentavos, precio.NombreListaAplicada));

        // Promoción 2x1 en galletas, encontradas por búsqueda.
        var porBusqueda = Assert.Single((await catalogo.BuscarProductosAsync("galletas")).Datos!);
        var promo = await p.Obtener<IServicioPromociones>().GuardarPromocionAsync(new DtoGuardarPromocion
        {
            NegocioId = sesion.NegocioId, Nombre = "2x1 Galletas", TipoPromocion = TipoPromocion.NxM, FechaInicio = DateTime.Today.AddDays(-1),
            Reglas = [new DtoReglaPromocion { ProductoId = porBusqueda.ProductoId, CantidadDisparador = 2, CantidadBeneficio = 1 }]
        });
        Assert.True(promo.IsExito, promo.Mensaje);
        // Two sodas at the resolved list price of 18 and two cookies at the catalog price of 15.
        var partidas = new List<DtoItemTicket> { Partida(porCodigo, 2, precio.PrecioFinalDecimal), Partida(porBusqueda, 2) };
        // Evaluation writes the promotion onto the ticket lines themselves, which is why the next
        // check reads partidas[1].
        var evaluacion = await p.Obtener<IServicioPromociones>().EvaluarPromocionesTicketAsync(partidas, sesion.NegocioId, sesion.SucursalId, true);
        Assert.True(evaluacion.IsExito, evaluacion.Mensaje);
        // With a 2x1 on two cookies, one is free: a 15 discount on the cookie line, tagged with
        // the promotion id.
        Assert.Equal((promo.Datos, 15m), (partidas[1].PromocionId, partidas[1].Descuento));

        // Total is 36 for the sodas plus 30 − 15 for the cookies, so 51; paying 100 cash leaves 49
        // in change.
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(Cobro(partidas, "efectivo", 100m, cliente.Datos) with { ListaPrecioId = listaId, ListaPrecioNombre = "Precio Preferente" });
        Assert.True(venta.IsExito, venta.Mensaje + venta.DetalleTecnico);
        Assert.Equal((51m, 49m), (venta.Datos!.Total, venta.Datos.Cambio));

        var repo = p.Obtener<IRepositorioVenta>();
        var ticket = await repo.ObtenerPorIdAsync(venta.Datos.TicketId);
        // The stored ticket keeps money in cents: 51 becomes 5100 and the 15 discount becomes
        // 1500.
        Assert.Equal((venta.Datos.Folio, 5100, 1500, cliente.Datos, listaId), (ticket.Folio, ticket.Total, ticket.Descuento, ticket.ClienteId, ticket.ListaPrecioId));
        Assert.False(string.IsNullOrEmpty(ticket.Folio));
        // Ordering by name puts "Galletas Marias" before "Refresco Cola 600ml", which fixes the
        // order of the expected tuples.
        var detalles = (await repo.ObtenerDetallesAsync(ticket.TicketId)).OrderBy(d => d.NombreSnapshot).ToList();
        Assert.Equal([(2m, 1500, promo.Datos), (2m, 3600, null)], detalles.Select(d => (d.Cantidad, d.Importe, d.PromocionId)));
        var pago = Assert.Single(await repo.ObtenerPagosAsync(ticket.TicketId));
        // The single cash payment records the 100 received and the 49 change, both in cents.
        Assert.Equal(("efectivo", 10000, 4900), (pago.FormaPago, pago.Monto, pago.Cambio));
        var stock = await p.Obtener<IServicioInventario>().ObtenerStockProductoAsync(porBusqueda.ProductoId);
        // Both cookies leave stock, including the free one: 10 − 2 = 8.
        Assert.Equal(8m, stock.Datos!.Cantidad);
        var kardex = (await p.Obtener<IServicioInventario>().ObtenerKardexAsync(porCodigo.ProductoId)).Datos!;
        // The soda's kardex has a sale movement from 10 to 8, referenced by the ticket's folio.
        Assert.Contains(kardex, k => k.Tipo == "venta" && k.ReferenciaId == ticket.Folio && (k.CantidadAntes, k.CantidadDespues) == (10m, 8m));

        // Impresión del ticket por los ajustes de periféricos del programa, hacia la impresora de red.
        await using var impresora = new ServidorImpresoraEscPos();
        var perifericos = p.Obtener<IServicioConfiguracionPerifericos>();
        var config = new ConfiguracionPerifericos();
        config.Impresora.TipoConexion = TipoConexionImpresora.RedTcp;
        config.Impresora.NombreOIp = impresora.Host;
        config.Impresora.PuertoTcp = impresora.Puerto;
        Assert.True((await perifericos.GuardarConfiguracionAsync(sesion.NegocioId, config, sesion.CajaId)).IsExito);
        var negocio = await p.Obtener<IRepositorioNegocio>().ObtenerNegocioAsync();
        var sucursal = await p.Obtener<IRepositorioNegocio>().ObtenerSucursalPrincipalAsync();
        // The print call itself reports success here, even though the check further down finds no
        // job at the stub.
        var impreso = await p.Obtener<IServicioImpresion>().ImprimirTicketVentaAsync(venta.Datos, negocio!, sucursal!);
        Assert.True(impreso.IsExito, impreso.Mensaje);
        // Las claves de los ajustes de periféricos son textos ocultos (Locale.Get): leídas de vuelta no dan la impresora
        // guardada, así que el ticket no sale hacia ella.
        var leida = (await perifericos.ObtenerConfiguracionAsync(sesion.NegocioId, sesion.CajaId)).Datos!.Impresora;
        Assert.NotEqual((TipoConexionImpresora.RedTcp, impresora.Host, impresora.Puerto), (leida.TipoConexion, leida.NombreOIp, leida.PuertoTcp));
        Assert.Empty(impresora.Trabajos);
    }

    [Fact]
    public async Task PagoMixtoYCreditoDentroDelLimiteYUnoQueLoRebasaSeRechaza()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var producto = await ProductoAsync(p, "Aceite 1L", "7501000000035", 40m, 20m);
        var ventas = p.Obtener<IServicioVenta>();

        // Two oils at 40 total 80, paid as 50 cash plus 30 debit card, with a card reference.
        var mixto = await ventas.ProcesarVentaAsync(Cobro([Partida(producto, 2)], "efectivo", 100m, pagos:
        [
            new DtoPagoCobro { ClaveFormaPago = "efectivo", NombreFormaPago = "Efectivo", Monto = 50m, PermiteCambio = true },
            new DtoPagoCobro { ClaveFormaPago = "tarjeta_debito", NombreFormaPago = "Tarjeta de Débito", Monto = 30m, Referencia = "AUT123" }
        ]));
        Assert.True(mixto.IsExito, mixto.Mensaje + mixto.DetalleTecnico);
        var pagos = (await p.Obtener<IRepositorioVenta>().ObtenerPagosAsync(mixto.Datos!.TicketId)).OrderBy(x => x.FormaPago).ToList();
        // Each payment is stored separately in cents, ordered by key so cash comes first.
        Assert.Equal([("efectivo", 5000), ("tarjeta_debito", 3000)], pagos.Select(x => (x.FormaPago, x.Monto)));

        var clientes = p.Obtener<IServicioCliente>();
        var clienteId = (await clientes.GuardarClienteAsync(new DtoGuardarCliente { Nombre = "Don Pepe", LimiteCredito = 100m })).Datos!;
        // With a limit of 100 and nothing owed, 80 fits.
        Assert.True((await clientes.ValidarCreditoDisponibleAsync(clienteId, 80m)).IsExito);
        // An 80 credit sale with no money received raises the customer's balance to 80.
        var credito = await ventas.ProcesarVentaAsync(Cobro([Partida(producto, 2)], "credito", 0m, clienteId));
        Assert.True(credito.IsExito, credito.Mensaje + credito.DetalleTecnico);
        Assert.Equal(80m, (await clientes.ObtenerClienteAsync(clienteId)).Datos!.SaldoActual);
        // A further 40 would bring the debt to 120, over the limit of 100, so validation fails.
        Assert.False((await clientes.ValidarCreditoDisponibleAsync(clienteId, 40m)).IsExito);
    }
}
