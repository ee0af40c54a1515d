/*
 * Checks the ticket printing and cash-drawer services against an ESC/POS printer stub that listens
 * on TCP, by reading back the raw bytes the stub received. Each test configures and joins the
 * program through ProgramaPrueba, resolves one service, sends one job with the network settings
 * from ConfigRed, and waits up to five seconds for the stub to return that job. The stub is
 * created with the class instance and disposed in DisposeAsync, and xUnit builds a new instance
 * for each test, so no job leaks from one test into the next.
 */
using System.Text;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.ImpresoraEscPos;

namespace GalneRen.Pruebas.Perifericos;

public class PruebasImpresoraYCajon : IAsyncLifetime
{
    /// <summary>
    /// Printer stub for this test instance; its Host and Puerto are what ConfigRed points the
    /// services at.
    /// </summary>
    private readonly ServidorImpresoraEscPos _impresora = new();

    /// <summary>
    /// Builds new settings on each call: TCP to the stub, 80 mm paper and a paper cut, so the
    /// ticket job should end with the cut command.
    /// </summary>
    private ConfiguracionImpresora ConfigRed() => new()
    {
        TipoConexion = TipoConexionImpresora.RedTcp,
        NombreOIp = _impresora.Host,
        PuertoTcp = _impresora.Puerto,
        AnchoPapel = AnchoPapelImpresora.Mm80,
        CortarPapel = true
    };

    [Fact]
    public async Task TicketDeVentaLlegaALaImpresoraConPartidasTotalesYCorte()
    {
        // Configure and join the program before resolving services; `await using` disposes the
        // joined program when the test ends.
        ProgramaPrueba.Configurar();
        await using var p = ProgramaPrueba.Unir();
        // Amounts agree with each other: 2 × 25.00 + 1 × 45.00 = 95.00 subtotal and total, and 100
        // received less 95 gives 5 change.
        var ticket = new DtoTicketCobrado
        {
            Folio = "S01-000123",
            Fecha = new DateTime(2026, 3, 14, 12, 30, 0, DateTimeKind.Local),
            CajeroNombre = "Ana",
            CajaNombre = "Caja 1",
            Subtotal = 95.00m,
            Total = 95.00m,
            MontoRecibido = 100m,
            Cambio = 5m,
            FormaPago = "Efectivo",
            Partidas = new[]
            {
                new DtoItemTicket { Nombre = "Café de olla", Cantidad = 2, PrecioUnitario = 25.00m },
                new DtoItemTicket { Nombre = "Piña en almíbar", Cantidad = 1, PrecioUnitario = 45.00m }
            }
        };
        // Names with Ñ, é and í check that non-ASCII text reaches the printer in the code page the
        // test decodes with below.
        var negocio = new Negocio { NegocioId = "N1", Nombre = "Abarrotes Ñandú" };
        var sucursal = new Sucursal { Nombre = "Centro" };

        var impresion = p.Obtener<IServicioImpresion>();
        var resultado = await impresion.ImprimirTicketVentaAsync(ticket, negocio, sucursal, ConfigRed());

        // A failed result puts its Mensaje into the assertion text.
        Assert.True(resultado.IsExito, resultado.Mensaje);
        // Waits until the stub holds a complete job, with a limit of five seconds.
        var bytes = await _impresora.EsperarTrabajoAsync(TimeSpan.FromSeconds(5));
        // Code page 858 isn't in .NET's default encodings until the CodePages provider is
        // registered; registering it again is harmless.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var texto = Encoding.GetEncoding(858).GetString(bytes);

        Assert.Contains("Abarrotes Ñandú", texto);
        Assert.Contains("Café de olla", texto);
        Assert.Contains("Piña en almíbar", texto);
        // 50.00 is the line amount for the two cafés at 25.00 each.
        Assert.Contains("50.00", texto);
        Assert.Contains("TOTAL:", texto);
        Assert.Contains(ticket.TotalFormato, texto);
        Assert.Contains(ticket.CambioFormato, texto);
        // Bytes 2 to 4 must be the ESC t character-table command with the table number shown.
        Assert.Equal(new byte[] { 0x1B, 0x74, 19 }, bytes[2..5]);
        // The job must end with the GS V paper-cut command, because CortarPapel is true.
        Assert.Equal(new byte[] { 0x1D, 0x56, 66, 0 }, bytes[^4..]);
    }

    [Fact]
    public async Task PulsoDelCajonLlegaALaImpresora()
    {
        ProgramaPrueba.Configurar();
        await using var p = ProgramaPrueba.Unir();
        // The drawer service uses the printer's settings when Modo is PorImpresora, so the pulse
        // travels to the same stub.
        var cajon = p.Obtener<IServicioCajonDinero>();

        var resultado = await cajon.AbrirCajonAsync(
            new ConfiguracionCajonDinero { Habilitado = true, Modo = ModoAperturaCajon.PorImpresora },
            ConfigRed());

        // IsExito alone isn't enough: Datos must also be true for the drawer to count as opened.
        Assert.True(resultado.IsExito && resultado.Datos, resultado.Mensaje);
        var bytes = await _impresora.EsperarTrabajoAsync(TimeSpan.FromSeconds(5));
        // The whole job is exactly one ESC p drawer pulse (pin byte then two timing bytes), with
        // nothing sent before or after it.
        Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, bytes);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Stops the stub after each test so its TCP port is released.
    /// </summary>
    public async Task DisposeAsync() => await _impresora.DisposeAsync();
}
