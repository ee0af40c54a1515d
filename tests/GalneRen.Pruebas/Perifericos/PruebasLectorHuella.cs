using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Perifericos.Biometria;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Pruebas.Perifericos;

public class PruebasLectorHuella
{
    /// <summary>
    /// With GALNEREN_BIOMETRIA_SIMULADOR=1 the registered simulator is the reader: it enrols four
    /// samples into a template, and a finger read it simulates identifies the enrolled user.
    /// </summary>
    [Fact]
    public async Task SimuladorEnrolaEIdentificaLaHuella()
    {
        var anterior = Environment.GetEnvironmentVariable("GALNEREN_BIOMETRIA_SIMULADOR");
        Environment.SetEnvironmentVariable("GALNEREN_BIOMETRIA_SIMULADOR", "1");
        try
        {
            await using var proveedor = ContenedorPerifericos.Crear();
            var lector = proveedor.GetRequiredService<ILectorHuellaDigital>();
            Assert.Same(proveedor.GetRequiredService<AdaptadorLectorHuellaSimulador>(), lector);

            var muestras = new List<byte[]>();
            for (int paso = 1; paso <= 4; paso++)
            {
                var captura = await lector.CapturarMuestraEnrolamientoAsync(paso);
                Assert.True(captura.IsExito, captura.Mensaje);
                muestras.Add(captura.Datos!.BytesMuestra);
            }
            var plantilla = await lector.CrearPlantillaEnrolamientoAsync(muestras);
            Assert.True(plantilla.IsExito, plantilla.Mensaje);

            DtoCapturaHuella? leida = null;
            lector.HuellaCapturada += (_, c) => leida = c;
            await lector.IniciarCapturaContinuaAsync();
            proveedor.GetRequiredService<AdaptadorLectorHuellaSimulador>().SimularLecturaDedo(muestras[0]);
            Assert.NotNull(leida);

            var enrolados = new[]
            {
                new DtoPlantillaHuella { UsuarioId = "U-OTRO", NombreUsuario = "Otro", BytesPlantilla = new byte[512] },
                new DtoPlantillaHuella { UsuarioId = "U-ANA", NombreUsuario = "Ana", BytesPlantilla = plantilla.Datos! }
            };
            var identificacion = await lector.IdentificarHuellaAsync(leida!.BytesMuestra, enrolados);

            Assert.True(identificacion.IsExito, identificacion.Mensaje);
            Assert.True(identificacion.Datos!.Identificado);
            Assert.Equal("U-ANA", identificacion.Datos.UsuarioId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GALNEREN_BIOMETRIA_SIMULADOR", anterior);
        }
    }
}
