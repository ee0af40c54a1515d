using GalneRen.Nucleo.Contratos;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasArranque
{
    [Fact]
    public async Task ActivacionInicialComoServidorPrincipal()
    {
        ProgramaPrueba.Configurar();
        await using var programa = await ProgramaPrueba.IniciarAsync();

        var r = await programa.Obtener<IServicioConfiguracion>().RealizarActivacionInicialAsync(ProgramaPrueba.DatosActivacion());
        Assert.True(r.IsExito, r.Mensaje + " " + r.CodigoError + " " + r.DetalleTecnico);
    }
}
