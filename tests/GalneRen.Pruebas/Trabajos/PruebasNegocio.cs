/*
 * Saves a business's fiscal data and logo the way the organisation screen does, then reads them
 * back. The logo path stored on the row points to another machine. On reading, the file must be
 * rebuilt locally from the Base64 preference, and its bytes must match the original logo.
 */
using System.Security.Cryptography;
using GalneRen.Nucleo.Contratos;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasNegocio
{
    [Fact]
    public async Task LosDatosYElLogoDelNegocioSeGuardanYSeLeen()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var negocios = p.Obtener<IRepositorioNegocio>();
        var preferencias = p.Obtener<IRepositorioPreferencias>();
        // 6000 random bytes, so a match can only come from the stored copy.
        var logo = RandomNumberGenerator.GetBytes(6_000);

        // As Organización's "Guardar" and "Seleccionar logotipo" do: the row, then the preferences.
        var negocio = (await negocios.ObtenerNegocioAsync(sesion.NegocioId))!;
        negocio.Nombre = "Abarrotes El Cambio";
        negocio.Rfc = "CAM010101AB1";
        negocio.RegimenFiscal = "612";
        // A path that does not exist on this machine, with a unique file name.
        negocio.LogoPath = Path.Combine("/otra/maquina", $"logo_{Guid.NewGuid():N}.png");
        Assert.True(await negocios.ActualizarNegocioAsync(negocio));
        await preferencias.GuardarPreferenciaAsync(sesion.NegocioId, "negocio_direccion", "Juárez 10");
        await preferencias.GuardarPreferenciaAsync(sesion.NegocioId, "ticket_mensaje_pie", "Gracias por su compra");
        // The logo bytes are kept as a Base64 preference next to the row.
        await preferencias.GuardarPreferenciaAsync(sesion.NegocioId, "logo_negocio_base64", Convert.ToBase64String(logo));

        var leido = (await negocios.ObtenerNegocioAsync(sesion.NegocioId))!;
        Assert.Equal(("Abarrotes El Cambio", "CAM010101AB1", "612"), (leido.Nombre, leido.Rfc, leido.RegimenFiscal));
        Assert.Equal("Juárez 10", await preferencias.ObtenerPreferenciaAsync(sesion.NegocioId, "negocio_direccion"));
        Assert.Equal("Gracias por su compra", await preferencias.ObtenerPreferenciaAsync(sesion.NegocioId, "ticket_mensaje_pie"));
        // The stored path belongs to another machine: the logo is rebuilt here from its Base64 copy.
        Assert.NotEqual(negocio.LogoPath, leido.LogoPath);
        Assert.Equal(logo, File.ReadAllBytes(leido.LogoPath!));
        // The rebuilt file is removed so the test leaves nothing behind.
        File.Delete(leido.LogoPath!);
    }
}
