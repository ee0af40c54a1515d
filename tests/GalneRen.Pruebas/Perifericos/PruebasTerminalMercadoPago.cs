/*
 * Charges through the Mercado Pago Point adapter against a local Mercado Pago stub, first approved
 * and then rejected, and checks how the stub's answers are mapped into the program's result.
 * InitializeAsync registers one terminal with the stub and points the adapter at it through a
 * process-wide environment variable, which DisposeAsync clears. Because that variable is shared by
 * the whole process, the class belongs to an xUnit collection whose tests don't run in parallel
 * with one another. CobrarAsync creates an order and then queries its status, and the test sets
 * the stub's ResultadoCobro before each charge.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Perifericos.TerminalesPago.Proveedores;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.MercadoPago;

namespace GalneRen.Pruebas.Perifericos;

/// <summary>
/// Being in a named collection makes xUnit run these tests one at a time with the collection's
/// other classes, so no two of them fight over the URL environment variable.
/// </summary>
[Collection(GalneRen.Pruebas.Trabajos.ColeccionVariableMercadoPago.Nombre)]
public class PruebasTerminalMercadoPago : IAsyncLifetime
{
    /// <summary>
    /// The stub is built with this token, and each adapter call below sends the same value.
    /// </summary>
    private const string Token = "APP_USR-prueba-123";
    private const string Terminal = "PAX_A910__SMARTPOS1234";
    /// <summary>
    /// The stub is created per test instance, and its UrlBase is only known once it is built, which
    /// is why the environment variable is set afterwards in InitializeAsync.
    /// </summary>
    private readonly ServidorMercadoPago _mercadoPago = new(Token);

    public Task InitializeAsync()
    {
        // The terminal must be known to the stub before any order names it in DeviceId.
        _mercadoPago.AgregarTerminal(Terminal, "SMARTPOS1234");
        // The adapter reads this variable to decide where to send its API calls, so it must be set
        // before the test resolves the adapter.
        Environment.SetEnvironmentVariable(AdaptadorMercadoPagoPoint.VariableUrlApi, _mercadoPago.UrlBase);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Two steps make one charge: create the order on the terminal, then query the order's status
    /// to get the final answer. Either step failing stops the test with the adapter's message.
    /// </summary>
    private async Task<DtoRespuestaCobroTerminal> CobrarAsync(IServicioTerminalPago terminal, long centavos)
    {
        // ReferenciaExterna is "POS-" plus the first 8 hex digits of a new GUID, so each charge
        // carries its own reference.
        var orden = await terminal.CrearOrdenCobroAsync(Token, new DtoSolicitudCobroTerminal
        {
            MontoCentavos = centavos,
            Descripcion = "Venta GalneRen - Caja 1",
            ReferenciaExterna = "POS-" + Guid.NewGuid().ToString("N")[..8],
            DeviceId = Terminal
        });
        Assert.True(orden.IsExito, orden.Mensaje);

        var estado = await terminal.ConsultarEstadoOrdenAsync(Token, orden.Datos!, Terminal);
        Assert.True(estado.IsExito, estado.Mensaje);
        return estado.Datos!;
    }

    [Fact]
    public async Task CobroAprobadoYLuegoRechazadoConSuMotivo()
    {
        ProgramaPrueba.Configurar();
        await using var p = ProgramaPrueba.Unir();
        // The factory picks the adapter by provider, so this is the same path the program uses to
        // reach Mercado Pago.
        var terminal = p.Obtener<IFabricaTerminalPago>().ObtenerAdaptador(ProveedorTerminalPago.MercadoPago);

        _mercadoPago.ResultadoCobro = ResultadoCobroSimulado.Aprobado;
        // 12345 centavos is 123.45 in currency units; the stub must return that same amount.
        var aprobado = await CobrarAsync(terminal, 12345);

        // Creating an order must leave the terminal in the stub's "PDV" operating mode.
        Assert.Equal("PDV", _mercadoPago.ModoOperacion(Terminal));
        Assert.Equal(EstadoTransaccionTerminal.Aprobado, aprobado.Estado);
        Assert.True(aprobado.Exitoso);
        Assert.Equal(12345, aprobado.MontoCentavos);
        Assert.Equal("4242", aprobado.UltimosDigitos);
        Assert.False(string.IsNullOrWhiteSpace(aprobado.CodigoAutorizacion));

        _mercadoPago.ResultadoCobro = ResultadoCobroSimulado.Rechazado;
        // The stub's rejection detail must map to FondosInsuficientes, with the raw code also kept
        // in CodigoRechazoProveedor.
        _mercadoPago.DetalleRechazo = "cc_rejected_insufficient_amount";
        var rechazado = await CobrarAsync(terminal, 50000);

        Assert.Equal(EstadoTransaccionTerminal.Rechazado, rechazado.Estado);
        Assert.False(rechazado.Exitoso);
        Assert.Equal(MotivoRechazoTerminal.FondosInsuficientes, rechazado.MotivoRechazo);
        Assert.Equal("cc_rejected_insufficient_amount", rechazado.CodigoRechazoProveedor);
    }

    public async Task DisposeAsync()
    {
        // Setting the variable to null removes it, so later tests fall back to the adapter's usual
        // URL.
        Environment.SetEnvironmentVariable(AdaptadorMercadoPagoPoint.VariableUrlApi, null);
        await _mercadoPago.DisposeAsync();
    }
}
