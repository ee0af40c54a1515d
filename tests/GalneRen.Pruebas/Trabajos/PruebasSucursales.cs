using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasSucursales
{
    [Fact]
    public async Task UnaSucursalNuevaSeAprovisionaNoSeDaDeBajaConTurnoAbiertoYSeReactiva()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var negocios = p.Obtener<IRepositorioNegocio>();
        var licencia = p.Obtener<IServicioLicencia>();
        var productoId = await PruebasReportes.CrearProductoAsync(p, "Arroz 1 kg", 32m);

        // As Organización's "Nueva sucursal": checked against the plan, then created copying the main branch.
        Assert.True(licencia.PuedeAgregarSucursal((await negocios.ListarSucursalesAsync(sesion.NegocioId)).Count()));
        var creada = await negocios.CrearYAprovisionarSucursalAsync(
            new Sucursal { NegocioId = sesion.NegocioId, Nombre = "Norte", Prefijo = "NOR" }, sesion.SucursalId);
        Assert.True(creada.IsExito, creada.Mensaje);
        var norte = creada.Datos!;

        var caja = Assert.Single(await negocios.ListarCajasPorSucursalAsync(norte));
        var catalogo = p.Obtener<IServicioCatalogo>();
        Assert.Equal(32m, (await catalogo.ObtenerProductoPorIdAsync(productoId, norte)).Datos!.PrecioVenta);
        Assert.True((await catalogo.ObtenerProductoPorIdAsync("prod_comun", norte)).IsExito);
        // The trial allows two branches and two registers: both are now taken.
        Assert.False(licencia.PuedeAgregarSucursal((await negocios.ListarSucursalesAsync(sesion.NegocioId)).Count()));
        Assert.False(licencia.PuedeAgregarCaja((await negocios.ListarCajasPorSucursalAsync()).Count()));

        // A shift open on the new branch's register keeps the branch from being deactivated.
        p.Obtener<IAppSesion>().ActualizarCajaYSucursal(caja.CajaId, caja.Nombre, norte, "Norte");
        var turno = await p.Obtener<IServicioCaja>().AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 500m });
        Assert.True(turno.IsExito, turno.Mensaje);
        var rechazo = await negocios.DesactivarSucursalAsync(norte);
        Assert.False(rechazo.IsExito);
        Assert.Equal("OPERACION_NO_PERMITIDA", rechazo.CodigoError);

        // The Z cut closes it, authorised by a manager's credentials as the cut's dialog asks.
        await PruebasUsuarios.CrearUsuarioAsync(p, "gerente", "admin");
        var supervisor = (await p.Obtener<IServicioAuth>().ValidarCredencialesAsync("gerente", PruebasUsuarios.Contrasena)).Datos!;
        var corte = await p.Obtener<IServicioCaja>().RealizarCorteAsync(new DtoRealizarCorte
        {
            TurnoId = turno.Datos!, EfectivoDeclarado = 500m, AutorizadoPorUsuarioId = supervisor.UsuarioId
        });
        Assert.True(corte.IsExito, corte.Mensaje);
        Assert.True((await negocios.DesactivarSucursalAsync(norte)).IsExito);
        Assert.DoesNotContain(await negocios.ListarSucursalesAsync(sesion.NegocioId), s => s.SucursalId == norte);
        Assert.Null(await negocios.ObtenerCajaPorIdAsync(caja.CajaId));

        Assert.True((await negocios.ReactivarSucursalAsync(norte)).IsExito);
        Assert.Contains(await negocios.ListarSucursalesAsync(sesion.NegocioId), s => s.SucursalId == norte && s.Activo);
        Assert.True((await negocios.ObtenerCajaPorIdAsync(caja.CajaId))!.Activo);

        // With the session closed, the catalogue refuses to switch to the other branch.
        p.Obtener<IAppSesion>().CerrarSesion();
        Assert.False((await catalogo.ListarProductosAsync(null, norte)).IsExito);
    }
}
