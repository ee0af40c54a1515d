/*
 * Drives the TAECEL adapter obtained from FabricaProveedoresServicios against a local TAECEL
 * server. The server is seeded with one account, comercio with NIP 4321 and a balance of 500, and
 * one 50-peso Telcel product. With the correct NIP, the adapter lists the catalogue, reads the
 * balance, performs a recharge that lowers it, and queries its status by the provider folio. With
 * a wrong NIP, both the balance query and the recharge are refused and the server records no
 * recharge.
 */
using GalneRen.Nucleo;
using System.Text.Json;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios.ServiciosElectronicos;
using GalneRen.Stubs.HostsNucleo.Taecel;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Pruebas.Hosts;

/// <summary>
/// Recargas por el adaptador de TAECEL, tomado de la fábrica de proveedores con los registros de
/// AddNucleoServicios, contra el stand-in de TAECEL ("UrlApi" en CredencialesJson).
/// </summary>
public sealed class PruebasTaecel : IDisposable
{
    private readonly ServidorTaecel _servidor = new();
    private readonly FabricaProveedoresServicios _fabrica;

    public PruebasTaecel()
    {
        _servidor.Iniciar();
        _servidor.AgregarCuenta("comercio", "4321", 500m);
        _servidor.AgregarProducto("TELCEL50", "Telcel", "Telcel $50", 50m);
        _fabrica = new ServiceCollection()
            .AddNucleoServicios()
            .BuildServiceProvider()
            .GetRequiredService<FabricaProveedoresServicios>();
    }

    /// <summary>
    /// Only the NIP varies between tests, so they differ solely in whether the account check
    /// passes; the server URL travels inside the credentials JSON.
    /// </summary>
    private ConfiguracionServiciosElectronicos Configuracion(string nip) => new()
    {
        NegocioId = "NEG-1",
        Proveedor = ProveedorServiciosElectronicos.Taecel,
        ModoPruebas = false,
        CredencialesJson = JsonSerializer.Serialize(new { Usuario = "comercio", Nip = nip, UrlApi = _servidor.UrlApi })
    };

    /// <summary>
    /// MontoCentavos 5000 is the 50-peso product; the folio takes the first 12 hex characters of a
    /// GUID so each recharge has its own internal folio.
    /// </summary>
    private static ServicioTransaccion Recarga(string sku) => new()
    {
        SkuProveedor = sku,
        ReferenciaDestino = "5512345678",
        MontoCentavos = 5000,
        FolioInterno = "SE-" + Guid.NewGuid().ToString("N")[..12]
    };

    [Fact]
    public async Task UnaRecargaBajaElSaldoYSuEstatusSeConsulta()
    {
        var config = Configuracion("4321");
        var taecel = _fabrica.ObtenerProveedor(config.Proveedor);
        Assert.IsType<AdaptadorTaecelServicios>(taecel);

        var catalogo = await taecel.ObtenerCatalogoRemotoAsync(config);
        var producto = Assert.Single(catalogo.Datos!);
        // The server lists the product at 50 pesos and the adapter reports it as 5000 centavos.
        Assert.Equal(5000, producto.MontoCentavos);
        Assert.Equal(500m, (await taecel.ConsultarSaldoAsync(config)).Datos);

        var transaccion = Recarga(producto.SkuProveedor);
        var resultado = (await taecel.RealizarTransaccionAsync(config, transaccion)).Datos!;

        Assert.True(resultado.Exito, resultado.Mensaje);
        // 500 minus the 50-peso recharge leaves 450, both in the reply and in a fresh balance
        // query.
        Assert.Equal(450m, resultado.SaldoPosteriorPesos);
        Assert.Equal(450m, (await taecel.ConsultarSaldoAsync(config)).Datos);

        // Como ServicioServiciosElectronicos: el folio del proveedor queda en la transacción y con él se consulta.
        transaccion.FolioProveedor = resultado.FolioProveedor;
        // The status query relies on FolioProveedor having been copied from the recharge reply
        // just above.
        var estatus = (await taecel.ConsultarEstatusAsync(config, transaccion)).Datos!;
        Assert.True(estatus.Exito, estatus.Mensaje);
        Assert.Equal(resultado.AutorizacionProveedor, estatus.AutorizacionProveedor);
    }

    [Fact]
    public async Task UnNipEquivocadoSeRechaza()
    {
        var config = Configuracion("0000");
        var taecel = _fabrica.ObtenerProveedor(config.Proveedor);

        var saldo = await taecel.ConsultarSaldoAsync(config);
        var recarga = (await taecel.RealizarTransaccionAsync(config, Recarga("TELCEL50"))).Datos!;

        // A bad NIP fails the balance query itself, while the recharge returns data with Exito
        // false, so the two outcomes are checked in different ways.
        Assert.False(saldo.IsExito);
        Assert.Equal(CodigosError.TransaccionRechazada, saldo.CodigoError);
        Assert.False(recarga.Exito);
        // The server balance stays at 500 and its recharge list is empty, so nothing was charged.
        Assert.Equal(500m, _servidor.SaldoDe("comercio"));
        Assert.Empty(_servidor.Recargas);
    }

    public void Dispose() => _servidor.Dispose();
}
