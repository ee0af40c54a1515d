/*
 * Helpers for creating a user and logging in by password, used by other tests too, and a test that
 * changes a collaborator's role and branches, enrols her fingerprint, logs her in by finger,
 * checks what her finger may authorise and deactivates her. Every user created here gets the
 * password in Contrasena, hashed with BCrypt, so EntrarAsync can log them in without it being
 * passed. Both helpers take the business, branch or register from the current session, so one must
 * be open first.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Perifericos.Biometria;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasUsuarios
{
    /// <summary>Un colaborador nuevo, como lo da de alta Organización → Usuarios.</summary>
    internal static async Task<Usuario> CrearUsuarioAsync(ProgramaPrueba p, string username, string rol, params string[] sucursales)
    {
        var negocioId = p.Obtener<IAppSesion>().NegocioId;
        var usuario = new Usuario
        {
            NegocioId = negocioId,
            SucursalesIds = sucursales.Length > 0 ? sucursales.ToList() : [p.Obtener<IAppSesion>().SucursalId],
            Nombre = username,
            Username = username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(Contrasena, 10),
            Rol = rol,
            RolId = (await p.Obtener<IRepositorioRol>().ObtenerRolPorClaveAsync(rol, negocioId))?.RolId
        };
        await p.Obtener<IRepositorioUsuario>().GuardarUsuarioAsync(usuario);
        return usuario;
    }

    internal const string Contrasena = "Clave123!";

    /// <summary>Entrada con contraseña en la caja de la sesión actual.</summary>
    internal static async Task<ResultadoOperacion<DtoUsuarioSesion>> EntrarAsync(ProgramaPrueba p, string username, string? contrasena = null) =>
        await p.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync(username, contrasena ?? Contrasena, p.Obtener<IAppSesion>().CajaId);

    [Fact]
    public async Task UnColaboradorCambiaDeRolYSucursalesEntraConSuHuellaYDesactivadoYaNoEntra()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var usuarios = p.Obtener<IRepositorioUsuario>();
        // Created with null as the second argument and no initial register, only to give ana a
        // second branch.
        var norte = (await p.Obtener<IRepositorioNegocio>().CrearYAprovisionarSucursalAsync(
            new Sucursal { NegocioId = sesion.NegocioId, Nombre = "Norte", Prefijo = "NOR" }, null, crearCajaInicial: false)).Datos!;
        var ana = await CrearUsuarioAsync(p, "ana", "cajero");

        ana.Rol = "inventarista";
        ana.RolId = (await p.Obtener<IRepositorioRol>().ObtenerRolPorClaveAsync("inventarista", sesion.NegocioId)).RolId;
        ana.SucursalesIds = [norte, sesion.SucursalId];
        Assert.True(await usuarios.ActualizarUsuarioAsync(ana));
        var leida = await usuarios.ObtenerPorIdAsync(ana.UsuarioId);
        Assert.Equal(("inventarista", ana.RolId), (leida.Rol, leida.RolId));
        // Both sides are sorted, so the check does not depend on the order the branches come back
        // in.
        Assert.Equal(new[] { norte, sesion.SucursalId }.Order(), leida.SucursalesIds.Order());

        // Fingerprint enrolment through the simulator reader (GALNEREN_BIOMETRIA_SIMULADOR=1), four samples.
        IServicioBiometria biometria;
        // The variable is set only while IServicioBiometria is resolved, and finally restores it
        // even if resolution throws, so nothing else in the process sees the change.
        var anterior = Environment.GetEnvironmentVariable("GALNEREN_BIOMETRIA_SIMULADOR");
        Environment.SetEnvironmentVariable("GALNEREN_BIOMETRIA_SIMULADOR", "1");
        try { biometria = p.Obtener<IServicioBiometria>(); }
        finally { Environment.SetEnvironmentVariable("GALNEREN_BIOMETRIA_SIMULADOR", anterior); }
        var muestras = new List<byte[]>();
        // Steps 1 to 4 each capture one enrolment sample; all four are saved together for the
        // right index finger.
        for (var paso = 1; paso <= 4; paso++)
            muestras.Add((await biometria.CapturarMuestraEnrolamientoAsync(paso)).Datos!.BytesMuestra);
        var enrolada = await biometria.GuardarHuellaEnroladaAsync(sesion.NegocioId, ana.UsuarioId, DedoMano.IndiceDerecho, muestras);
        Assert.True(enrolada.IsExito, enrolada.Mensaje);
        Assert.Equal(DedoMano.IndiceDerecho, Assert.Single((await biometria.ListarHuellasUsuarioAsync(ana.UsuarioId)).Datos!).Dedo);

        // The login screen listens in the background; the finger laid on the reader gives the sample it logs in with.
        DtoCapturaHuella? dedo = null;
        // dedo is dereferenced right after SimularLecturaDedo, so this handler must already have
        // run when that call returns.
        biometria.HuellaDetectadaEnSegundoPlano += (_, c) => dedo = c;
        Assert.True((await biometria.IniciarCapturaEnSegundoPlanoAsync()).IsExito);
        p.Obtener<AdaptadorLectorHuellaSimulador>().SimularLecturaDedo(muestras[0]);
        var porHuella = await biometria.IniciarSesionConHuellaAsync(dedo!.BytesMuestra, sesion.CajaId);
        Assert.True(porHuella.IsExito, porHuella.Mensaje);
        // Logging in by finger puts ana's role, Inventarista, into the session.
        Assert.Equal((ana.UsuarioId, RolUsuario.Inventarista), (porHuella.Datos!.UsuarioId, p.Obtener<IAppSesion>().Rol));
        // Her finger authorises what her role allows, and only that.
        Assert.True((await biometria.ValidarSupervisorHuellaAsync(muestras[0], "inventario.ajuste_stock")).IsExito);
        Assert.False((await biometria.ValidarSupervisorHuellaAsync(muestras[0], "caja.corte_z")).IsExito);

        // Deactivated as Organización's switch does: neither the finger nor the password lets her in.
        leida.Activo = false;
        Assert.True(await usuarios.ActualizarUsuarioAsync(leida));
        Assert.False((await biometria.IniciarSesionConHuellaAsync(muestras[0], sesion.CajaId)).IsExito);
        Assert.False((await EntrarAsync(p, "ana")).IsExito);
        Assert.DoesNotContain(await usuarios.ListarUsuariosActivosAsync(sesion.NegocioId), u => u.UsuarioId == ana.UsuarioId);
    }
}
