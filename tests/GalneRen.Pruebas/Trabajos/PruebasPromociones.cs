/*
 * Drives the promotions service end to end in one test: it starts the test program, activates and
 * signs in with a 500 shift float, and builds a ticket of products. It then saves one promotion
 * per TipoPromocion with rules over those products and evaluates the ticket. Finally it charges
 * the ticket through the sale service and checks that NxM's use lands in the usage count and the
 * kardex. The local function Partida both creates a product and appends its line to the shared
 * ticket list, so every product it creates is on the ticket that is evaluated and sold.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasPromociones
{
    [Fact]
    public async Task CadaTipoSeEvaluaEnUnTicketYSuUsoQuedaEnElKardex()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var promociones = p.Obtener<IServicioPromociones>();
        var categoria = (await catalogo.GuardarCategoriaAsync(new DtoGuardarCategoria { Nombre = "Lácteos" })).Datos!;
        var ticket = new List<DtoItemTicket>();
        // Partida returns the new product id so it can be used inline in the rule initialisers.
        // Each call adds a line whose unit price and retail price both equal precio, with no
        // category unless one is passed.
        async Task<string> Partida(string nombre, decimal precio, decimal cantidad, string? categoriaId = null)
        {
            var id = (await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = nombre, PrecioVenta = precio, CategoriaId = categoriaId, PoliticaStock = 2 })).Datos!;
            ticket.Add(new DtoItemTicket { ProductoId = id, Nombre = nombre, CategoriaId = categoriaId, Cantidad = cantidad, PrecioUnitario = precio, PrecioMenudeo = precio });
            return id;
        }
        // Each case pairs a type with rules over products created on the spot. For example,
        // Galletas 2 at 10 with trigger 2 and benefit 1 is later expected to give a discount of
        // 10. MontoMinimoTicket names no product: its CantidadDisparador holds 100 and its
        // ValorDescuento 5.
        var casos = new List<(TipoPromocion Tipo, List<DtoReglaPromocion> Reglas)>
        {
            (TipoPromocion.NxM, [new() { ProductoId = await Partida("Galletas", 10m, 2m), CantidadDisparador = 2, CantidadBeneficio = 1 }]),
            (TipoPromocion.DescuentoFijo, [new() { ProductoId = await Partida("Jabón", 20m, 1m), ValorDescuento = 2m }]),
            (TipoPromocion.PrecioFijo, [new() { ProductoId = await Partida("Café", 50m, 1m), ValorDescuento = 40m }]),
            (TipoPromocion.PorLote, [new() { ProductoId = await Partida("Sopa", 12m, 3m), CantidadDisparador = 3, ValorDescuento = 30m }]),
            (TipoPromocion.PorcentajeSegundo, [new() { ProductoId = await Partida("Cereal", 30m, 2m), ValorDescuento = 50m }]),
            (TipoPromocion.PorcentajeCategoriaMarca, [new() { CategoriaId = categoria, ValorDescuento = 10m }]),
            (TipoPromocion.Combo, [new() { ProductoId = await Partida("Refresco", 15m, 1m), ValorDescuento = 25m }, new() { ProductoId = await Partida("Papas", 15m, 1m) }]),
            (TipoPromocion.MixAndMatch, [new() { ProductoId = await Partida("Dulce", 10m, 3m), CantidadDisparador = 3, ValorDescuento = 20m }]),
            (TipoPromocion.EscalonadaPorVolumen, [new() { ProductoId = await Partida("Huevo", 10m, 6m), CantidadDisparador = 5, ValorDescuento = 10m }]),
            (TipoPromocion.ProductoGancho, [new() { ProductoId = await Partida("Pan", 20m, 1m), GrupoCombinacion = "DISPARADOR" }, new() { ProductoId = await Partida("Mermelada", 20m, 1m), GrupoCombinacion = "PREMIO_PORCENTAJE", ValorDescuento = 50m }]),
            (TipoPromocion.MontoMinimoTicket, [new() { CantidadDisparador = 100m, ValorDescuento = 5m }]),
        };
        // Yogur is the only product given the Lácteos category, so it is the line the
        // PorcentajeCategoriaMarca rule can match.
        await Partida("Yogur", 100m, 1m, categoria);
        var ids = new Dictionary<TipoPromocion, string>();
        foreach (var (tipo, reglas) in casos)
        {
            // MontoMinimoTicket is saved inactive with priority 99, while every other type is
            // active with priority 1. This lets the first evaluation show that an inactive
            // promotion is skipped.
            var guardada = await promociones.GuardarPromocionAsync(new DtoGuardarPromocion
            { NegocioId = sesion.NegocioId, Nombre = "Promo " + tipo, TipoPromocion = tipo, Reglas = reglas, Prioridad = tipo == TipoPromocion.MontoMinimoTicket ? 99 : 1, Activo = tipo != TipoPromocion.MontoMinimoTicket });
            Assert.True(guardada.IsExito, guardada.Mensaje);
            ids[tipo] = guardada.Datos!;
        }
        // Un MixAndMatch guardado sin precio de grupo no deja gratis los grupos completos.
        var chicle = await Partida("Chicle", 5m, 3m);
        // Chicle is on the ticket, 3 at 5, so this rule has a full group of three to act on but no
        // ValorDescuento to price it.
        var sinPrecio = (await promociones.GuardarPromocionAsync(new DtoGuardarPromocion
        { NegocioId = sesion.NegocioId, Nombre = "Promo MixAndMatch sin precio", TipoPromocion = TipoPromocion.MixAndMatch, Reglas = [new() { ProductoId = chicle, CantidadDisparador = 3 }], Prioridad = 1, Activo = true })).Datos!;

        // At list prices the ticket, Chicle included, sums to 461, above the 100 threshold of
        // MontoMinimoTicket. Its absence here therefore comes from it being inactive.
        var sinActivar = (await promociones.EvaluarPromocionesTicketAsync(ticket, sesion.NegocioId, sesion.SucursalId)).Datos!;
        Assert.DoesNotContain(sinActivar, r => r.PromocionId == ids[TipoPromocion.MontoMinimoTicket]);
        Assert.True((await promociones.CambiarEstadoAsync(ids[TipoPromocion.MontoMinimoTicket], true)).IsExito);
        var evaluadas = await promociones.EvaluarPromocionesTicketAsync(ticket, sesion.NegocioId, sesion.SucursalId);
        Assert.True(evaluadas.IsExito, evaluadas.Mensaje);
        // Each of the eleven saved promotions must appear with a positive discount, and the one
        // without a group price must not appear at all.
        Assert.All(ids, par => Assert.Contains(evaluadas.Datos!, r => r.PromocionId == par.Value && r.TotalDescuentoAplicado > 0));
        Assert.Equal(10m, evaluadas.Datos!.First(r => r.PromocionId == ids[TipoPromocion.NxM]).TotalDescuentoAplicado);
        Assert.DoesNotContain(evaluadas.Datos!, r => r.PromocionId == sinPrecio);

        // Cobro del ticket: el uso de cada promoción aplicada queda registrado
        var total = ticket.Sum(i => i.Importe);
        // The totals come from the ticket items as they stand after evaluation, and Descuento sums
        // whatever each item carries. The cash received equals the total, so no change is due.
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(new DtoCobroVenta
        {
            Items = ticket, Subtotal = ticket.Sum(i => i.Cantidad * i.PrecioUnitario), Descuento = ticket.Sum(i => i.Descuento),
            Total = total, FormaPagoPrincipal = FormaPago.Efectivo, MontoRecibido = total
        });
        Assert.True(venta.IsExito, venta.Mensaje);
        // Only NxM's use is checked: the one sale should give a count of 1, a kardex summary of 1
        // and a single movement granting the same 10 seen in evaluation.
        var usos = (await promociones.ObtenerConteoUsosPromocionesAsync(sesion.NegocioId)).Datos!;
        Assert.Equal(1, usos[ids[TipoPromocion.NxM]]);
        Assert.Equal(1, (await promociones.ObtenerResumenKardexAsync(ids[TipoPromocion.NxM])).Datos!.TotalVecesAplicada);
        Assert.Equal(10m, Assert.Single((await promociones.ObtenerMovimientosKardexAsync(ids[TipoPromocion.NxM])).Datos!).DescuentoOtorgado);
    }
}
