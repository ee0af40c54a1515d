/*
 * Creates a second price list, makes it the default, and gives it a product price and a customer;
 * then it deletes the list. Order matters: the default list cannot be deleted, so the original
 * list must be made the default again before the impact query and the deletion.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasListasPrecio
{
    [Fact]
    public async Task ListaCreadaPredeterminadaConPrecioYBorradaConImpacto()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var listas = p.Obtener<IRepositorioListasPrecio>();
        var original = (await listas.ObtenerPredeterminadaAsync(sesion.NegocioId))!;

        // The list id is generated here and passed in with the entity.
        var nueva = new ListaPrecio { ListaId = Guid.NewGuid().ToString("N"), NegocioId = sesion.NegocioId, Nombre = "Distribuidores", Orden = 9 };
        // Saving returns a non-empty id.
        Assert.False(string.IsNullOrEmpty(await listas.GuardarListaAsync(nueva)));
        Assert.True(await listas.ExisteNombreAsync("Distribuidores", sesion.NegocioId));
        Assert.True(await listas.EstablecerPredeterminadaAsync(sesion.NegocioId, nueva.ListaId));
        Assert.Equal(nueva.ListaId, (await listas.ObtenerPredeterminadaAsync(sesion.NegocioId))!.ListaId);
        // Una lista que no existe no le quita la predeterminada al negocio.
        Assert.False(await listas.EstablecerPredeterminadaAsync(sesion.NegocioId, Guid.NewGuid().ToString("N")));
        Assert.Equal(nueva.ListaId, (await listas.ObtenerPredeterminadaAsync(sesion.NegocioId))!.ListaId);
        Assert.False(await listas.EliminarListaAsync(nueva.ListaId)); // la predeterminada no se borra

        var producto = (await p.Obtener<IServicioCatalogo>().GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Aceite 1L", PrecioVenta = 45m })).Datos!;
        // The price is an integer and reads back as the same integer.
        Assert.True(await listas.GuardarPrecioProductoAsync(nueva.ListaId, producto, 3990));
        Assert.Equal(3990, (await listas.ObtenerPrecioProductoEnListaAsync(nueva.ListaId, producto))!.PrecioVenta);
        var cliente = await p.Obtener<IServicioCliente>().GuardarClienteAsync(new DtoGuardarCliente { Nombre = "Tienda Doña Mari", ListaPrecioId = nueva.ListaId });
        Assert.True(cliente.IsExito, cliente.Mensaje);

        Assert.True(await listas.EstablecerPredeterminadaAsync(sesion.NegocioId, original.ListaId));
        // The impact counts what the deletion would touch: one product price and one customer,
        // with no branch using this list.
        var impacto = await listas.ObtenerImpactoEliminacionAsync(nueva.ListaId);
        Assert.Equal("Distribuidores", impacto.ListaNombre);
        Assert.Equal(1, impacto.CantidadProductosConTarifa);
        Assert.Equal(1, impacto.CantidadClientesAsignados);
        Assert.False(impacto.TieneSucursalesAsignadas);
        // The original list is the one the branches point to.
        Assert.True((await listas.ObtenerImpactoEliminacionAsync(original.ListaId)).TieneSucursalesAsignadas);

        Assert.True(await listas.EliminarListaAsync(nueva.ListaId));
        Assert.DoesNotContain(await listas.ListarPorNegocioAsync(sesion.NegocioId, soloActivas: true), l => l.ListaId == nueva.ListaId);
        // Deleting the list clears the customer's assignment, so the customer no longer refers to
        // it.
        Assert.Null((await p.Obtener<IServicioCliente>().ObtenerClienteAsync(cliente.Datos!)).Datos!.ListaPrecioId);
    }
}
