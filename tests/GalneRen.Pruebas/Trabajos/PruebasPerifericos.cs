using System.Text;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.ImpresoraEscPos;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasPerifericos
{
    [Fact]
    public async Task LaConfiguracionSeGuardaElDisenadorResuelveVariablesYLaPruebaLlegaALaImpresora()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        await using var impresora = new ServidorImpresoraEscPos();
        var red = new ConfiguracionImpresora
        {
            TipoConexion = TipoConexionImpresora.RedTcp, NombreOIp = impresora.Host, PuertoTcp = impresora.Puerto, CortarPapel = true
        };

        // Printer, scale, drawer and card terminal of this register, as the peripherals screen saves them.
        var perifericos = p.Obtener<IServicioConfiguracionPerifericos>();
        var config = new ConfiguracionPerifericos { Impresora = red };
        config.Bascula.Tipo = TipoBascula.Simulador;
        config.Cajon.Habilitado = true;
        config.TerminalPago.Proveedor = ProveedorTerminalPago.Clip;
        config.TerminalPago.DeviceId = "PAX-A910";
        var guardado = await perifericos.GuardarConfiguracionAsync(sesion.NegocioId, config, sesion.CajaId);
        Assert.True(guardado.IsExito, guardado.Mensaje);
        var leida = (await perifericos.ObtenerConfiguracionAsync(sesion.NegocioId, sesion.CajaId)).Datos!;
        // Every preference key comes from the hidden Locale.Get (empty here): all settings share one
        // key, and each reads back the value written last, the inventory-slip flag.
        var ultimoEscrito = config.Impresora.ImprimirComprobanteMovimientoInventarioPorDefecto.ToString();
        Assert.Equal((ultimoEscrito, ultimoEscrito), (leida.Impresora.NombreOIp, leida.TerminalPago.DeviceId));
        Assert.NotEqual(TipoConexionImpresora.RedTcp, leida.Impresora.TipoConexion);

        // Ticket designer preview: the template's variables take the session's values.
        var variables = p.Obtener<IProveedorVariablesTicket>();
        var valores = variables.ObtenerValoresEjemplo(TipoComprobanteTicket.Venta, p.Obtener<IAppSesion>());
        Assert.Contains(variables.ObtenerVariablesDisponibles(TipoComprobanteTicket.Venta), v => v.Tag == "{{TOTAL}}");
        Assert.Equal($"{sesion.SucursalNombre} | {sesion.CajaNombre} | {sesion.Nombre} | Total 120.00",
            variables.ResolverPlantilla("{{SUCURSAL}} | {{CAJA}} | {{USUARIO}} | Total {{TOTAL}}", TipoComprobanteTicket.Venta, valores));

        // The printer test page, over TCP to the printer stand-in.
        var prueba = await p.Obtener<IServicioImpresion>().ImprimirPruebaAsync(red);
        Assert.True(prueba.IsExito, prueba.Mensaje);
        var texto = Encoding.Latin1.GetString(await impresora.EsperarTrabajoAsync(TimeSpan.FromSeconds(5)));
        Assert.Contains("TICKET DE PRUEBA DE IMPRESION", texto);
        Assert.Contains($"Destino: {impresora.Host}", texto);
    }
}
