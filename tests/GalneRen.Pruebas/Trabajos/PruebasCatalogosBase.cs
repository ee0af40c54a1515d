/*
 * Runs the same create, rename, list and delete cycle over four base catalogues: categories,
 * brands, suppliers and units of measure. All four use the service resolved from one activated
 * instance. A save without an id creates the record and returns its id in Datos. Passing that id
 * back to the same save method updates the record instead of creating a new one. Categories are
 * also checked to refuse deletion while a product refers to them.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasCatalogosBase
{
    [Fact]
    public async Task CategoriasMarcasProveedoresYUnidadesSeCreanRenombranYBorran()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p);
        var catalogo = p.Obtener<IServicioCatalogo>();

        var cat = await catalogo.GuardarCategoriaAsync(new DtoGuardarCategoria { Nombre = "Lácteos" });
        Assert.True(cat.IsExito, cat.Mensaje);
        // With CategoriaId set, the save renames the existing row; the listing then shows the new
        // name under the same id.
        Assert.True((await catalogo.GuardarCategoriaAsync(new DtoGuardarCategoria { CategoriaId = cat.Datos!, Nombre = "Lácteos y Huevo" })).IsExito);
        Assert.Contains((await catalogo.ListarCategoriasAsync()).Datos!, c => c.CategoriaId == cat.Datos && c.Nombre == "Lácteos y Huevo");
        var enUso = await catalogo.GuardarCategoriaAsync(new DtoGuardarCategoria { Nombre = "Bebidas Frías" });
        // The result is not checked; the product only exists so that "Bebidas Frías" is in use.
        await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Agua 1L", CategoriaId = enUso.Datos!, PrecioVenta = 12m });
        // Deletion fails because a product refers to this category, while the unused category on
        // the next line deletes.
        Assert.False((await catalogo.EliminarCategoriaAsync(enUso.Datos!)).IsExito);
        Assert.True((await catalogo.EliminarCategoriaAsync(cat.Datos!)).IsExito);
        Assert.DoesNotContain((await catalogo.ListarCategoriasAsync()).Datos!, c => c.CategoriaId == cat.Datos);

        var marcas = p.Obtener<IServicioMarca>();
        var marca = await marcas.GuardarMarcaAsync(new DtoGuardarMarca { Nombre = "Lala" });
        Assert.True(marca.IsExito, marca.Mensaje);
        Assert.True((await marcas.GuardarMarcaAsync(new DtoGuardarMarca { MarcaId = marca.Datos!, Nombre = "Lala Premium" })).IsExito);
        Assert.Contains((await marcas.ListarMarcasAsync()).Datos!, m => m.Nombre == "Lala Premium");
        Assert.True((await marcas.EliminarMarcaAsync(marca.Datos!)).IsExito);
        Assert.DoesNotContain((await marcas.ListarMarcasAsync()).Datos!, m => m.MarcaId == marca.Datos);

        var proveedores = p.Obtener<IServicioProveedor>();
        var prov = await proveedores.GuardarProveedorAsync(new DtoGuardarProveedor { Rfc = "DIS010101AB1", RazonSocial = "Distribuidora Norte", Telefono = "5511112222" });
        Assert.True(prov.IsExito, prov.Mensaje);
        // The update sends the same RFC the supplier already has, so the save must accept an RFC
        // held by the record being edited. Telefono is left out of this update.
        Assert.True((await proveedores.GuardarProveedorAsync(new DtoGuardarProveedor { ProveedorId = prov.Datos, Rfc = "DIS010101AB1", RazonSocial = "Distribuidora del Norte" })).IsExito);
        // A partial text search on "Norte" finds the supplier under its new name.
        Assert.Contains((await proveedores.BuscarProveedoresAsync("Norte")).Datos!, x => x.RazonSocial == "Distribuidora del Norte");
        Assert.True((await proveedores.EliminarProveedorAsync(prov.Datos!)).IsExito);
        Assert.DoesNotContain((await proveedores.ListarProveedoresAsync()).Datos!, x => x.ProveedorId == prov.Datos);

        var unidades = p.Obtener<IServicioUnidadMedida>();
        var uni = await unidades.GuardarUnidadAsync(new DtoGuardarUnidadMedida { Clave = "bulto", Nombre = "Bulto", ClaveSat = "XBG" });
        Assert.True(uni.IsExito, uni.Mensaje);
        // Clave and ClaveSat are repeated unchanged, as with the supplier's RFC, and only the name
        // changes.
        Assert.True((await unidades.GuardarUnidadAsync(new DtoGuardarUnidadMedida { UnidadId = uni.Datos, Clave = "bulto", Nombre = "Bulto 50kg", ClaveSat = "XBG" })).IsExito);
        Assert.Contains((await unidades.ListarUnidadesAsync()).Datos!, u => u.Nombre == "Bulto 50kg");
        Assert.True((await unidades.EliminarUnidadAsync(uni.Datos!)).IsExito);
        Assert.DoesNotContain((await unidades.ListarUnidadesAsync()).Datos!, u => u.UnidadId == uni.Datos);
    }
}
