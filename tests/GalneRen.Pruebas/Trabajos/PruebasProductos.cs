/*
 * Takes one product through most catalog operations in order: creation with package data and
 * taxes, per-list prices, edit, search, favorite, image and deletion. Later steps rely on earlier
 * ones. The tariff step changes the sale price the product reports, and the inventory adjustment
 * is what makes the deletion fail. A second product with no history gets an internal barcode and
 * is then deleted.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasProductos
{
    [Fact]
    public async Task ProductoCreadoEditadoBuscadoFavoritoImagenYBorradoRechazadoConHistorial()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var impuestos = await catalogo.ListarImpuestosActivosAsync();
        // The first IVA rate with a non-zero percentage is used. No IEPS rate may exist, so its id
        // can be null.
        var iva = impuestos.First(i => i.Codigo == "IVA" && i.Porcentaje > 0);
        var ieps = impuestos.FirstOrDefault(i => i.Codigo == "IEPS");
        var categoria = (await catalogo.ListarCategoriasAsync()).Datos!.First();
        // The generated SKU is passed as the internal code and must come back as Sku.
        var sku = await catalogo.GenerarSkuInternoAsync("CAF");
        Assert.True(sku.IsExito, sku.Mensaje);

        // Package fields: 12 units per box, a barcode of its own and a box price of 720.
        var creado = await catalogo.GuardarProductoAsync(new DtoGuardarProducto
        {
            Nombre = "Café de Olla Molido", CategoriaId = categoria.CategoriaId, CodigoBarras = "7501000000017",
            CodigoInterno = sku.Datos, PrecioCosto = 40m, PrecioVenta = 65m, ImpuestoVentaId = iva.ImpuestoId,
            ImpuestoIepsId = ieps?.ImpuestoId, EmpaqueCompra = "Caja", CantidadPorEmpaque = 12m,
            CodigoBarrasEmpaque = "17501000000014", PrecioEmpaque = 720m, PermiteVentaEmpaque = true
        });
        Assert.True(creado.IsExito, creado.Mensaje);
        var id = creado.Datos!;

        var leido = (await catalogo.ObtenerPorCodigoBarrasAsync("7501000000017")).Datos!;
        Assert.Equal(id, leido.ProductoId);
        Assert.Equal(sku.Datos, leido.Sku);
        Assert.Equal(65m, leido.PrecioVenta);
        Assert.Equal(12m, leido.CantidadPorEmpaque);
        Assert.Equal(720m, leido.PrecioEmpaque);
        Assert.Equal(iva.ImpuestoId, leido.ImpuestoVentaId);

        // Precio por lista
        var motor = p.Obtener<IServicioMotorPrecios>();
        var listas = (await motor.ListarListasDisponiblesAsync(sesion.NegocioId)).Datos!;
        // Every available list gets a tariff, 6000 on the default and 5500 on the rest, so one
        // tariff per list is expected back.
        var tarifas = await motor.GuardarTarifasProductoAsync(id, listas.ToDictionary(l => l.ListaId, l => l.EsPredeterminada ? 6000 : 5500));
        Assert.True(tarifas.IsExito, tarifas.Mensaje);
        Assert.Equal(listas.Count, (await motor.ObtenerTarifasProductoAsync(id)).Datos!.Count);
        // 6000 reads back as 60, so tariffs are in cents and override the sale price of 65.
        Assert.Equal(60m, (await catalogo.ObtenerProductoPorIdAsync(id)).Datos!.PrecioVenta); // la lista predeterminada manda

        // The edit resends the fields it keeps and leaves out the package and IEPS ones; only the
        // new name is checked.
        var editado = await catalogo.GuardarProductoAsync(new DtoGuardarProducto
        {
            ProductoId = id, Nombre = "Café de Olla Molido 500g", CategoriaId = categoria.CategoriaId,
            CodigoBarras = "7501000000017", CodigoInterno = sku.Datos, PrecioCosto = 40m, PrecioVenta = 70m,
            ImpuestoVentaId = iva.ImpuestoId
        });
        Assert.True(editado.IsExito, editado.Mensaje);
        Assert.Equal("Café de Olla Molido 500g", (await catalogo.ObtenerProductoPorIdAsync(id)).Datos!.Nombre);

        // Búsqueda sin acentos en la base, y con errata sobre el catálogo (como la pantalla de cobro)
        Assert.Contains((await catalogo.BuscarProductosAsync("cafe olla")).Datos!, x => x.ProductoId == id);
        var todos = (await catalogo.ListarProductosAsync()).Datos!;
        Assert.Contains(MotorBusquedaProductos.BuscarYOrdenar(todos, "kafe de olla"), x => x.ProductoId == id);

        var fav = await catalogo.AlternarFavoritoAsync(id);
        // The toggle returns the new state, which is true on the first call.
        Assert.True(fav.IsExito && fav.Datos, fav.Mensaje);
        Assert.True((await catalogo.ObtenerProductoPorIdAsync(id)).Datos!.EsFavorito);

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };
        // The image must come back byte for byte.
        Assert.True((await catalogo.GuardarImagenProductoAsync(id, "cafe.png", png)).IsExito);
        Assert.Equal(png, (await catalogo.ObtenerImagenProductoBytesAsync(id)).Datos);

        // Con un movimiento de inventario el borrado se rechaza; sin historial se borra
        var ajuste = await p.Obtener<IServicioInventario>().RegistrarAjusteAsync(new DtoAjusteStock
        {
            ProductoId = id, SucursalId = sesion.SucursalId, UsuarioId = sesion.UsuarioId, Cantidad = 5m, Nota = "Inicial"
        });
        Assert.True(ajuste.IsExito, ajuste.Mensaje);
        // The movement history makes the deletion fail with the not-permitted code.
        Assert.Equal(CodigosResultado.OPERACION_NO_PERMITIDA, (await catalogo.EliminarProductoAsync(id)).CodigoError);
        var otro = await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Azúcar", PrecioVenta = 30m });

        // Código interno (editor y etiquetas): EAN-13 válido con prefijo 2, generado y asignado.
        var interno = await catalogo.GenerarCodigoBarrasInternoAsync();
        // Passing null as the code still yields a code that passes the same checks as the
        // generated one.
        var asignado = await catalogo.AsignarCodigoBarrasAsync(otro.Datos!, null);
        Assert.True(interno.IsExito && asignado.IsExito, interno.Mensaje + asignado.Mensaje);
        foreach (var codigo in new[] { interno.Datos!, asignado.Datos!.CodigoBarras })
            Assert.True(codigo.Length == 13 && codigo[0] == '2' && ServicioCatalogo.CalcularDigitoVerificadorEan13(codigo[..12]) == codigo[12] - '0', codigo);
        // Azúcar has no movements, so its deletion succeeds even with a barcode assigned.
        Assert.True((await catalogo.EliminarProductoAsync(otro.Datos!)).IsExito);
    }
}
