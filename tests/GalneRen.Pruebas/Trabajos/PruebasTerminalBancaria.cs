using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Perifericos.TerminalesPago.Proveedores;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.MercadoPago;

namespace GalneRen.Pruebas.Trabajos;

/// <summary>Las pruebas que fijan la variable de entorno de la URL de Mercado Pago (de todo el proceso) no corren a la vez.</summary>
[CollectionDefinition(Nombre)]
public class ColeccionVariableMercadoPago
{
    public const string Nombre = "Variable GALNEREN_MERCADOPAGO_API_URL";
}

[Collection(ColeccionVariableMercadoPago.Nombre)]
public class PruebasTerminalBancaria
{
    [Fact]
    public async Task CobroConTerminalPorLosAjustesDeLaCaja()
    {
        const string token = "APP_USR-tienda-456", terminal = "PAX_A910__SMARTPOS9876";
        await using var mercadoPago = new ServidorMercadoPago(token);
        mercadoPago.AgregarTerminal(terminal, "SMARTPOS9876");
        Environment.SetEnvironmentVariable(AdaptadorMercadoPagoPoint.VariableUrlApi, mercadoPago.UrlBase);
        try
        {
            ProgramaPrueba.Configurar();
            await using var p = await ProgramaPrueba.IniciarAsync();
            var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);

            // Credenciales de la pasarela y la terminal vinculada a la caja, guardadas como en la configuración.
            var pasarelas = p.Obtener<IServicioConfiguracionPasarelas>();
            Assert.True((await pasarelas.GuardarConfiguracionAsync(new DtoConfiguracionPasarela { NegocioId = sesion.NegocioId, AccessToken = token })).IsExito);
            var config = new ConfiguracionPerifericos();
            config.TerminalPago.Habilitado = true;
            config.TerminalPago.DeviceId = terminal;
            config.TerminalPago.NombreTerminal = "Point Smart (SMARTPOS9876)";
            var perifericos = p.Obtener<IServicioConfiguracionPerifericos>();
            Assert.True((await perifericos.GuardarConfiguracionAsync(sesion.NegocioId, config, sesion.CajaId)).IsExito);

            // Lo que lee el cobro: la credencial sale bien; la terminal no, porque las claves de los ajustes son textos ocultos.
            var leida = (await perifericos.ObtenerConfiguracionAsync(sesion.NegocioId, sesion.CajaId)).Datos!.TerminalPago;
            var pasarela = (await pasarelas.ObtenerConfiguracionActivaAsync(sesion.NegocioId, sesion.SucursalId, leida.Proveedor)).Datos!;
            Assert.Equal(token, (await pasarelas.ObtenerCredencialDesencriptadaAsync(pasarela.PasarelaId)).Datos);
            Assert.NotEqual(terminal, leida.DeviceId);

            // La orden llega a Mercado Pago con esa terminal y la rechaza: no hay cobro ni transacción que guardar.
            var adaptador = p.Obtener<IFabricaTerminalPago>().ObtenerAdaptador(leida.Proveedor);
            var orden = await adaptador.CrearOrdenCobroAsync(token, new DtoSolicitudCobroTerminal
            {
                MontoCentavos = 15000, Descripcion = "Venta GalneRen - " + sesion.CajaNombre, ReferenciaExterna = "POS-" + Guid.NewGuid().ToString("N")[..8],
                CajaId = sesion.CajaId, SucursalId = sesion.SucursalId, UsuarioId = sesion.UsuarioId, DeviceId = leida.DeviceId, TiempoEsperaSegundos = leida.TimeoutSegundos
            }, pasarela.ModoPruebas);
            Assert.False(orden.IsExito);
            Assert.Equal("STANDALONE", mercadoPago.ModoOperacion(terminal));
            Assert.Empty(await p.Obtener<IRepositorioTransaccionesTerminal>().ListarPorRangoFechasAsync(sesion.NegocioId, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)));
        }
        finally
        {
            Environment.SetEnvironmentVariable(AdaptadorMercadoPagoPoint.VariableUrlApi, null);
        }
    }
}
