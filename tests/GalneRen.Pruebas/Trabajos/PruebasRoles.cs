using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasRoles
{
    [Fact]
    public async Task UnRolPersonalizadoDaSusPermisosYElCajeroSinElPermisoEsRechazado()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var roles = p.Obtener<IRepositorioRol>();
        var appSesion = p.Obtener<IAppSesion>();

        var sembrados = (await roles.ListarRolesAsync(sesion.NegocioId)).ToList();
        Assert.Equal(new[] { "admin", "cajero", "inventarista", "superadmin" }, sembrados.Select(r => r.Clave).Order());
        Assert.Contains(ConstantesPermisos.CajaCorteDirecto, await roles.ObtenerClavesPermisosPorRolClaveAsync("admin", sesion.NegocioId));
        // The first-run administrator's role key is the hidden TextLibrary.PQ (empty here), so the
        // account activation creates signs in with a cashier's default permissions.
        Assert.Equal(RolUsuario.Cajero, sesion.Rol);
        Assert.False(appSesion.TienePermiso(ConstantesPermisos.CajaCorteX));

        // As Organización's role editor: a name and the ticked permissions.
        var claves = new[] { ConstantesPermisos.CajaAbrirTurno, ConstantesPermisos.CajaCorteX, "ventas.cobrar" };
        var rolId = await roles.GuardarRolAsync(new Rol { NegocioId = sesion.NegocioId, Nombre = "Supervisor de piso" }, claves);
        Assert.Equal(claves.Order(), (await roles.ObtenerClavesPermisosPorRolAsync(rolId)).Order());

        await PruebasUsuarios.CrearUsuarioAsync(p, "beto", "cajero");
        await PruebasUsuarios.CrearUsuarioAsync(p, "sofia", (await roles.ObtenerRolPorIdAsync(rolId)).Clave);
        var caja = p.Obtener<IServicioCaja>();

        // A cashier opens a shift but has no permission for an X cut: refused.
        Assert.True((await PruebasUsuarios.EntrarAsync(p, "beto")).IsExito);
        var turno = await caja.AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 300m });
        Assert.True(turno.IsExito, turno.Mensaje);
        var corteX = new DtoRealizarCorte { TurnoId = turno.Datos!, Tipo = "parcial", EfectivoDeclarado = 300m };
        Assert.False(appSesion.TienePermiso(ConstantesPermisos.CajaCorteX));
        Assert.Equal(CodigosError.PermisoInsuficiente, (await caja.RealizarCorteAsync(corteX)).CodigoError);

        // The custom role's user has it.
        Assert.True((await PruebasUsuarios.EntrarAsync(p, "sofia")).IsExito);
        Assert.Equal(claves.Order(), appSesion.Permisos.Order());
        var corte = await caja.RealizarCorteAsync(corteX);
        Assert.True(corte.IsExito, corte.Mensaje);
    }
}
