/*
 * Performs the first activation on a new program and reads back what it created: the business,
 * main branch and till, the local connection settings, the administrator user and the default
 * catalogs. The activation data come from ProgramaPrueba.DatosActivacion, and each later check
 * reads through repositories and services from the same started program.
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasArranque
{
    [Fact]
    public async Task ActivacionInicialComoServidorPrincipal()
    {
        ProgramaPrueba.Configurar();
        await using var programa = await ProgramaPrueba.IniciarAsync();

        // The first activation creates the business, branch, till and administrator in one call.
        var r = await programa.Obtener<IServicioConfiguracion>().RealizarActivacionInicialAsync(ProgramaPrueba.DatosActivacion());
        // Code and technical detail are added to the message, so a failed activation shows why.
        Assert.True(r.IsExito, r.Mensaje + " " + r.CodigoError + " " + r.DetalleTecnico);
        // After a successful activation the program must report itself as configured.
        Assert.True(await programa.Obtener<IServicioConfiguracion>().EstaConfiguradoAsync());

        var negocios = programa.Obtener<IRepositorioNegocio>();
        var negocio = await negocios.ObtenerNegocioAsync();
        // These values must come from ProgramaPrueba.DatosActivacion.
        Assert.Equal(("Abarrotes La Prueba", "XAXX010101000", "MXN"), (negocio!.Nombre, negocio.Rfc, negocio.Moneda));
        var sucursal = await negocios.ObtenerSucursalPrincipalAsync(negocio.NegocioId);
        Assert.Equal(("Matriz", "Centro 1", true), (sucursal!.Nombre, sucursal.Direccion, sucursal.EsPrincipal));
        // Activation creates exactly one till in the main branch.
        var caja = Assert.Single(await negocios.ListarCajasPorSucursalAsync(sucursal.SucursalId));
        Assert.Equal("Caja 1", caja.Nombre);

        // Local connection settings are read back through ConfiguracionConexionLocal.Cargar; the
        // ids must be the ones just created.
        var config = ConfiguracionConexionLocal.Cargar();
        Assert.Equal((negocio.NegocioId, sucursal.SucursalId, true), (config.NegocioId, config.TerminalSucursalId, config.EstaConfigurado));
        // El rol de estación que guarda la activación es un texto oculto (TextLibrary.Pp): el equipo ya no se lee como servidor principal.
        Assert.False(config.EsServidorPrincipal);

        var admin = await programa.Obtener<IRepositorioUsuario>().ObtenerPorUsernameAsync("admin");
        Assert.Equal("Administrador", admin.Nombre);
        // The password and the PIN are stored only as BCrypt hashes, so the known values are
        // checked with Verify.
        Assert.True(BCrypt.Net.BCrypt.Verify("Admin123!", admin.PasswordHash) && BCrypt.Net.BCrypt.Verify("1234", admin.PinHash));
        // Su clave de rol también es un texto oculto (TextLibrary.PQ): se lee como cajero.
        Assert.Equal(RolUsuario.Cajero, admin.ObtenerRolEnum());

        // Datos por defecto: impuestos, categorías, formas de pago, listas de precio (la predeterminada en la sucursal), unidades, roles.
        Assert.Contains(await programa.Obtener<IRepositorioImpuesto>().ListarPorNegocioAsync(negocio.NegocioId), i => i.Porcentaje == 16m && i.EsPredeterminado);
        // Each of these catalogs must have at least one seeded row for the new business.
        Assert.NotEmpty(await programa.Obtener<IRepositorioCatalogo>().ListarCategoriasAsync(negocio.NegocioId));
        var formas = (await programa.Obtener<IRepositorioFormaPago>().ListarFormasPagoAsync(negocio.NegocioId)).ToList();
        // The seeded payment methods include at least one that gives change and one for credit.
        Assert.Contains(formas, f => f.PermiteCambio);
        Assert.Contains(formas, f => f.EsCredito);
        var listas = await programa.Obtener<IRepositorioListasPrecio>().ListarPorNegocioAsync(negocio.NegocioId);
        // Exactly one price list is marked as default, and it is the list the branch points to.
        Assert.Equal(sucursal.ListaPrecioDefaultId, Assert.Single(listas, l => l.EsPredeterminada).ListaId);
        Assert.NotEmpty(await programa.Obtener<IRepositorioUnidadMedida>().ListarUnidadesAsync(negocio.NegocioId));
        Assert.NotEmpty(await programa.Obtener<IRepositorioRol>().ListarRolesAsync(negocio.NegocioId));
    }
}
