/*
 * Talks to a RelojAnvizGc150 clock through the IAdaptadorChecador taken from the joined program.
 * The clock is built with communication password 24680. One test loads it with users and punches
 * and downloads both; the other connects with a wrong password and expects a refusal. A new clock
 * is made for each test and disposed in DisposeAsync.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.AnvizGc150;

namespace GalneRen.Pruebas.Perifericos;

public class PruebasChecadorAnviz : IAsyncLifetime
{
    private readonly RelojAnvizGc150 _reloj = new(contrasenaComunicacion: "24680");

    /// <summary>
    /// Points the adapter at the clock's host and port; only the password varies between tests.
    /// </summary>
    private DtoOpcionesConexionChecador Opciones(string password) => new()
    {
        Ip = _reloj.Host,
        Puerto = _reloj.Puerto,
        Password = password,
        TimeoutSegundos = 5
    };

    /// <summary>More users than one packet holds (8) and more punches than one packet (25).</summary>
    [Fact]
    public async Task DescargaUsuariosYMarcajesDelReloj()
    {
        ProgramaPrueba.Configurar();
        await using var p = ProgramaPrueba.Unir();
        _reloj.AgregarUsuario(new UsuarioAnviz(1001, "María", Huella1: true, Administrador: true));
        // One admin plus nine card users makes 10 users, each card number being 5000 plus the
        // index.
        for (int i = 0; i < 9; i++)
        {
            _reloj.AgregarUsuario(new UsuarioAnviz(2000 + i, $"Empleado {i}", Tarjeta: (uint)(5000 + i)));
        }
        var entrada = new DateTime(2026, 3, 2, 8, 59, 30);
        // Thirty daily punches for user 1001 plus one for user 2003 make 31.
        for (int i = 0; i < 30; i++)
        {
            _reloj.AgregarMarcaje(new MarcajeAnviz(1001, entrada.AddDays(i), Verificacion: 1, Estado: 0));
        }
        _reloj.AgregarMarcaje(new MarcajeAnviz(2003, entrada.AddHours(9), Verificacion: 8, Estado: 1));

        var adaptador = p.Obtener<IAdaptadorChecador>();

        var usuarios = await adaptador.DescargarUsuariosAsync(Opciones("24680"));
        Assert.True(usuarios.IsExito, usuarios.Mensaje);
        Assert.Equal(10, usuarios.Datos!.Count);
        var maria = usuarios.Datos.Single(u => u.UserId == 1001);
        Assert.Equal("María", maria.Nombre);
        Assert.True(maria.EsAdmin && maria.TieneHuella1 && maria.Tarjeta == null);
        Assert.Equal(5003, usuarios.Datos.Single(u => u.UserId == 2003).Tarjeta);

        var marcajes = await adaptador.DescargarMarcajesAsync(Opciones("24680"));
        Assert.True(marcajes.IsExito, marcajes.Mensaje);
        Assert.Equal(31, marcajes.Datos!.Count);
        // The 2003 punch comes last, nine hours after the first entry, and is the only one with
        // Estado 1, which is read back as SALIDA with the name looked up from the user list.
        var ultimo = marcajes.Datos[^1];
        Assert.Equal(2003, ultimo.ChecadorUserId);
        Assert.Equal("Empleado 3", ultimo.NombreEmpleado);
        Assert.Equal("SALIDA", ultimo.TipoEtiqueta);
        // The clock holds local time and the adapter returns UTC, so converting back gives the
        // original time.
        Assert.Equal(entrada.AddHours(9), ultimo.FechaHoraUtc.ToLocalTime());
    }

    [Fact]
    public async Task ContrasenaIncorrectaEsRechazada()
    {
        ProgramaPrueba.Configurar();
        await using var p = ProgramaPrueba.Unir();
        var adaptador = p.Obtener<IAdaptadorChecador>();

        var estado = await adaptador.ObtenerEstadoAsync(Opciones("12345"));

        Assert.False(estado.IsExito);
        // Only 24680 is accepted, so 12345 must fail with the wrong-key message.
        Assert.Contains("Clave de comunicación incorrecta", estado.Mensaje);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _reloj.DisposeAsync();
}
