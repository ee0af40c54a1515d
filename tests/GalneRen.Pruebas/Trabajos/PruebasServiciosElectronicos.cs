/*
 * Runs mobile top-ups and bill payments first through the built-in simulator and then through a
 * local TAECEL server, checking provider balances, catalogue syncs, deposit reports and the stored
 * history. The simulator is the provider while nothing is configured. Saving a configuration whose
 * credentials carry the server's URL moves the same service over to TAECEL. Solicitud builds each
 * request from a catalogue item, copying its type, operator, SKU and display name and adding the
 * reference, amount and commission in pesos.
 */
using System.Text.Json;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.HostsNucleo.Taecel;
using static GalneRen.Nucleo.Constantes.ConstantesServiciosElectronicos;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasServiciosElectronicos
{
    /// <summary>
    /// The commission defaults to 0; the stored 29200 total at the end shows it is charged on top
    /// of the amount.
    /// </summary>
    private static DtoSolicitudTransaccionServicio Solicitud(ServicioCatalogoProducto producto, string referencia, decimal monto, decimal comision = 0m) => new()
    {
        TipoServicio = producto.TipoServicio, Operador = producto.Operador, SkuProveedor = producto.SkuProveedor,
        DescripcionProducto = producto.NombreMostrar, ReferenciaDestino = referencia, MontoPesos = monto, ComisionTiendaPesos = comision
    };

    [Fact]
    public async Task RecargaYPagoDeServicioConElSimuladorYConTaecel()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var turnoId = (await p.Obtener<IServicioCaja>().ObtenerTurnoActivoAsync()).Datos!.TurnoId;
        var servicios = p.Obtener<IServicioServiciosElectronicos>();

        // Sin configuración, el proveedor es el simulador.
        var config = (await servicios.ObtenerConfiguracionAsync()).Datos!;
        Assert.Equal(ProveedorServiciosElectronicos.Simulador, config.Proveedor);
        Assert.True((await servicios.SincronizarCatalogoAsync()).Datos > 0);
        var saldoAntes = (await servicios.ConsultarSaldoAsync()).Datos;
        // The Telcel item with a MontoCentavos of 5000 matches the 50m sent with it.
        var telcel50 = (await servicios.ObtenerCatalogoAsync(TipoServicioElectronico.RecargaMovil, "Telcel")).Datos!.First(x => x.MontoCentavos == 5000);
        // The simulator's CFE catalogue must hold exactly one item.
        var cfe = Assert.Single((await servicios.ObtenerCatalogoAsync(TipoServicioElectronico.PagoServicio, "CFE")).Datos!);
        var recarga = (await servicios.EjecutarTransaccionAsync(Solicitud(telcel50, "5512345678", 50m))).Datos!;
        var pago = (await servicios.EjecutarTransaccionAsync(Solicitud(cfe, "012345678901", 350m, 12m))).Datos!;
        Assert.True(recarga.Exito && pago.Exito, recarga.Mensaje + pago.Mensaje);
        // The balance falls by 50 + 350 = 400; the 12 commission is not taken from it.
        Assert.Equal(saldoAntes - 400m, (await servicios.ConsultarSaldoAsync()).Datos);

        // Con TAECEL: la URL del stand-in va en "UrlApi" de las credenciales.
        using var taecel = new ServidorTaecel();
        taecel.Iniciar();
        // Account tienda, NIP 2468, starts with 1000.
        taecel.AgregarCuenta("tienda", "2468", 1000m);
        taecel.AgregarProducto("TEL050", "Telcel", "Telcel $50", 50m);
        taecel.AgregarProducto("CFE01", "CFE", "Pago de luz CFE", 0m);
        config.Proveedor = ProveedorServiciosElectronicos.Taecel;
        config.ModoPruebas = false;
        config.CredencialesJson = JsonSerializer.Serialize(new { Usuario = "tienda", Nip = "2468", UrlApi = taecel.UrlApi });
        Assert.True((await servicios.GuardarConfiguracionAsync(config)).IsExito);
        // Now read from the TAECEL account, not the simulator.
        Assert.Equal(1000m, (await servicios.ConsultarSaldoAsync()).Datos);
        // Cuentas para depositar saldo: la CLABE de TAECEL y la referencia CIE con el usuario, nunca el NIP.
        var cuentas = (await servicios.ObtenerCuentasBancariasAsync()).Datos!;
        Assert.Equal((ClabeTaecel.Principal, "TAEtienda"), (cuentas[0].NumeroCuentaOClabe, cuentas[1].ReferenciaRequerida));
        // The sync returns the two products added to the server.
        Assert.Equal(2, (await servicios.SincronizarCatalogoAsync()).Datos);
        var catalogo = (await servicios.ObtenerCatalogoAsync()).Datos!;
        var recargaTaecel = (await servicios.EjecutarTransaccionAsync(Solicitud(catalogo.Single(x => x.SkuProveedor == "TEL050"), "5587654321", 50m))).Datos!;
        var pagoTaecel = (await servicios.EjecutarTransaccionAsync(Solicitud(catalogo.Single(x => x.SkuProveedor == "CFE01"), "0123456789", 280m, 12m))).Datos!;
        Assert.True(recargaTaecel.Exito && pagoTaecel.Exito, recargaTaecel.Mensaje + pagoTaecel.Mensaje);
        // 1000 − 50 − 280 = 670; as with the simulator, the 12 commission does not reach the
        // provider balance.
        Assert.Equal(670m, taecel.SaldoDe("tienda"));
        // Both operations reach the server in the order sent, each with its reference.
        Assert.Equal(["5587654321", "0123456789"], taecel.Recargas.Select(r => r.Telefono));
        Assert.True((await servicios.ConsultarEstatusTransaccionAsync(recargaTaecel.TransaccionId)).Datos!.Exito);
        // Depósito reportado: TAECEL lo libera; el mismo folio otra vez lo rechaza y no se guarda como pendiente.
        var deposito = new DtoSolicitudLiberacionSaldo { MontoPesos = 300m, Banco = "BBVA", FolioAutorizacion = "AUT123456" };
        // A 300 deposit is released at once, raising the balance from 670 to 970; the second
        // report with the same folio fails.
        Assert.Equal(Estatus.Liberada, (await servicios.ReportarLiberacionSaldoAsync(deposito)).Datos!.Estatus);
        Assert.False((await servicios.ReportarLiberacionSaldoAsync(deposito)).IsExito);
        Assert.Single((await servicios.ObtenerHistorialDepositosAsync()).Datos!);
        Assert.Equal(970m, taecel.SaldoDe("tienda"));

        var historial = (await servicios.ObtenerHistorialAsync(new FiltroHistorialServicios())).Datos!;
        // Two simulator and two TAECEL operations, all successful and all in the shift opened at
        // the start.
        Assert.Equal(4, historial.Count(t => t.Estado == EstadoTransaccionServicio.Exitosa && t.TurnoId == turnoId));
        var guardado = Assert.Single(historial, t => t.TransaccionId == pagoTaecel.TransaccionId);
        // The 280 and 12 pesos are stored as 28000 and 1200 centavos; the total charged is their
        // sum, 29200, with the folio TAECEL returned.
        Assert.Equal((28000, 1200, 29200, pagoTaecel.FolioProveedor), (guardado.MontoCentavos, guardado.ComisionTiendaCentavos, guardado.TotalCobradoCentavos, guardado.FolioProveedor));
    }
}
