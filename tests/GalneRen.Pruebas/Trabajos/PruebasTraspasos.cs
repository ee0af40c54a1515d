/*
 * Exercises the branch-to-branch transfer flow from dispatch to reception or cancellation, against
 * a running test program. The test creates a second branch with its own till, stocks a product at
 * the session's branch, and sends two transfers from there. Stock leaves the origin when a
 * transfer is dispatched and returns only if it is cancelled. Reception succeeds only after
 * signing in at the destination's till, and only then does destination stock appear. The print
 * data for the completed transfer is read last.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasTraspasos
{
    [Fact]
    public async Task TraspasoDespachadoRecibidoOtroCanceladoYDatosDeImpresion()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var negocio = p.Obtener<IRepositorioNegocio>();
        var inventario = p.Obtener<IServicioInventario>();
        var traspasos = p.Obtener<IServicioTraspaso>();
        // The session's own branch is the origin of every transfer; the test later expects it to
        // be named "Matriz".
        var matriz = sesion.SucursalId;
        // The destination branch and its till, used later to sign in at the receiving side.
        var norte = await negocio.GuardarSucursalAsync(new Sucursal { NegocioId = sesion.NegocioId, Nombre = "Sucursal Norte", Prefijo = "NOR" });
        var cajaNorte = await negocio.GuardarCajaAsync(new Caja { SucursalId = norte, Nombre = "Caja Norte", Prefijo = "N01" });
        var producto = (await p.Obtener<IServicioCatalogo>().GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Atún en lata", PrecioCosto = 15m, PrecioVenta = 22m })).Datos!;
        // Starts the origin with 30 units, so each dispatch can be checked by subtraction.
        await inventario.RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = producto, SucursalId = matriz, Tipo = TipoMovimientoInventario.Entrada, Cantidad = 30m, Nota = "Inicial" });
        // Falls back to 0 when a branch has no stock record yet, such as the destination before
        // anything is received.
        async Task<decimal> Stock(string sucursal) => (await inventario.ObtenerStockProductoAsync(producto, sucursal)).Datos?.Cantidad ?? 0m;
        // Builds a one-line transfer from origin to destination, so the two dispatches differ only
        // in quantity.
        DtoCrearTraspaso Envio(decimal cantidad) => new()
        { SucursalOrigenId = matriz, SucursalDestinoId = norte, NotaEnvio = "Resurtido", Partidas = [new() { ProductoId = producto, Cantidad = cantidad }] };

        // Dispatching 12 of 30 leaves 18 at the origin while the transfer is in transit.
        var enviado = await traspasos.DespacharTraspasoAsync(Envio(12m));
        Assert.True(enviado.IsExito, enviado.Mensaje);
        Assert.Equal(EstadoTraspaso.EnTransito, enviado.Datos!.Estado);
        Assert.Equal(18m, await Stock(matriz));
        // The destination now has exactly one transfer awaiting reception.
        Assert.Equal(1, (await traspasos.ObtenerConteoPendientesRecepcionAsync(sesion.NegocioId, norte)).Datos);
        // A second dispatch of 5 takes the origin down to 13.
        var otro = await traspasos.DespacharTraspasoAsync(Envio(5m));
        Assert.Equal(13m, await Stock(matriz));
        Assert.False((await traspasos.ConfirmarRecepcionAsync(new() { TraspasoId = enviado.Datos.TraspasoId })).IsExito); // no se recibe en el origen
        // Cancelling the second transfer returns its 5 units, so the origin is back at 18.
        Assert.True((await traspasos.CancelarTraspasoAsync(otro.Datos!.TraspasoId, sesion.UsuarioId, "Error de cantidad")).IsExito);
        Assert.Equal(18m, await Stock(matriz));

        // En la caja de la sucursal destino se recibe
        Assert.True((await p.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync("admin", "Admin123!", cajaNorte)).IsExito);
        // Signed in at the destination's till, reception now succeeds and credits the 12 units to
        // the north branch.
        var recibido = await traspasos.ConfirmarRecepcionAsync(new() { TraspasoId = enviado.Datos.TraspasoId, NotaRecepcion = "Completo" });
        Assert.True(recibido.IsExito, recibido.Mensaje);
        Assert.Equal(12m, await Stock(norte));
        Assert.Equal(EstadoTraspaso.Completado, (await traspasos.ObtenerTraspasoPorIdAsync(enviado.Datos.TraspasoId)).Datos!.Estado);
        // The listing counts both transfers, the completed one and the cancelled one.
        Assert.Equal(2, (await traspasos.ListarTraspasosAsync(new DtoFiltroTraspasos { NegocioId = sesion.NegocioId })).Datos!.Count);

        var impresion = (await traspasos.ObtenerDatosImpresionAsync(enviado.Datos.TraspasoId)).Datos!;
        // Print data carries both branch names and a total of 12 articles from the single line.
        Assert.Equal(("Matriz", "Sucursal Norte", 12m), (impresion.SucursalOrigen, impresion.SucursalDestino, impresion.TotalArticulos));
        Assert.Equal("Atún en lata", Assert.Single(impresion.Partidas).Descripcion);
    }
}
