using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Servicios;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasAjustesPuntoVenta
{
    [Fact]
    public async Task AtajosFormasDePagoYDisenoDelCobroSeGuardanYSeLeen()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var negocioId = sesion.NegocioId;

        // Checkout shortcuts: saved, read back, then back to the factory keys.
        var atajos = p.Obtener<IServicioAtajosCobro>();
        var config = (await atajos.ObtenerConfiguracionAsync(negocioId)).Datos!;
        Assert.Equal("F5", config.Cobrar);
        config.Cobrar = "F2";
        config.ModalTarjeta = "F8";
        var guardado = await atajos.GuardarConfiguracionAsync(negocioId, config);
        Assert.True(guardado.IsExito, guardado.Mensaje);
        var leida = (await atajos.ObtenerConfiguracionAsync(negocioId)).Datos!;
        Assert.Equal(("F2", "F8"), (leida.Cobrar, leida.ModalTarjeta));
        Assert.Contains("F2", await atajos.ObtenerAtajosOcupadosAsync(negocioId));
        Assert.True((await atajos.RestablecerPredeterminadosAsync(negocioId)).IsExito);
        leida = (await atajos.ObtenerConfiguracionAsync(negocioId)).Datos!;
        Assert.Equal(("F5", "F6"), (leida.Cobrar, leida.ModalTarjeta));
        // A save that a later key refuses (F5 is Efectivo's in the payment dialog) writes none of
        // the earlier keys; a key moved from one action to another in one save is accepted.
        leida.Cobrar = "F2";
        leida.ModalCredito = "F5";
        Assert.False((await atajos.GuardarConfiguracionAsync(negocioId, leida)).IsExito);
        leida = (await atajos.ObtenerConfiguracionAsync(negocioId)).Datos!;
        Assert.Equal(("F5", "F4"), (leida.Cobrar, leida.ModalCredito));
        leida.Cobrar = "F11";
        leida.BuscarArticulo = "F5";
        guardado = await atajos.GuardarConfiguracionAsync(negocioId, leida);
        Assert.True(guardado.IsExito, guardado.Mensaje);
        leida = (await atajos.ObtenerConfiguracionAsync(negocioId)).Datos!;
        Assert.Equal(("F11", "F5"), (leida.Cobrar, leida.BuscarArticulo));

        // Payment methods: a new one, listed by its order.
        var formas = p.Obtener<IServicioFormaPago>();
        var sembradas = (await formas.ListarFormasPagoAsync(false)).Datos!.ToList();
        Assert.Contains(sembradas, f => f.Clave == "efectivo" && f.EsSistema);
        var vales = new FormaPagoPersonalizada { Clave = "Despensa", Nombre = "Tarjeta de despensa", Orden = sembradas.Max(f => f.Orden) + 1 };
        var nueva = await formas.GuardarFormaPagoAsync(vales);
        Assert.True(nueva.IsExito, nueva.Mensaje);
        Assert.Equal("despensa", (await formas.ListarFormasPagoAsync()).Datos!.Last().Clave);
        vales.Orden = sembradas.Min(f => f.Orden) - 1;
        Assert.True((await formas.GuardarFormaPagoAsync(vales)).IsExito);
        Assert.Equal("despensa", (await formas.ListarFormasPagoAsync()).Datos!.First().Clave);

        // Checkout design: a template applied, one value changed, saved, and read by a fresh service.
        var diseno = p.Obtener<IServicioDisenoCobro>();
        var plantillas = p.Obtener<ICatalogoPlantillasDisenoCobro>();
        var rapida = plantillas.ObtenerPlantillas().First(t => t.NombreVisible == "Accesos rápidos");
        var aplicada = await diseno.AplicarPlantillaAsync(negocioId, rapida.Clave);
        Assert.True(aplicada.IsExito, aplicada.Mensaje);
        Assert.Equal(OrigenPanelCobro.AccesosRapidos, aplicada.Datos!.OrigenPanel);
        aplicada.Datos.TopeAccesosRapidos = 24;
        Assert.True((await diseno.GuardarPreferenciaAsync(negocioId, aplicada.Datos)).IsExito);
        var releida = await new ServicioDisenoCobro(p.Obtener<IRepositorioPreferencias>(), plantillas).ObtenerPreferenciaActualAsync(negocioId);
        Assert.Equal((OrigenPanelCobro.AccesosRapidos, EstiloTarjeta.TextoCompacto, 24), (releida.OrigenPanel, releida.EstiloTarjeta, releida.TopeAccesosRapidos));
        // The templates' keys are the hidden wc.ym texts (all empty here): any other template's
        // key finds "Accesos rápidos" first, so only that one can be applied.
        var visual = plantillas.ObtenerPlantillas().First(t => t.NombreVisible == "Visual con imagen");
        Assert.Same(rapida, plantillas.ObtenerPorClave(visual.Clave));
    }
}
