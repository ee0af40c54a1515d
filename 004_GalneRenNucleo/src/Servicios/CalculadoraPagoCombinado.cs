using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios;

/// <summary>Motor puro de cálculo de cobro combinado. Recibe la venta y sus partes ya capturadas en memoria y
/// responde con un <see cref="ResultadoOperacion{T}"/> cuyo valor son los <see cref="PagoTicket"/> a persistir,
/// el total recibido, el cambio y el crédito, todo en centavos exactos.
/// <para>Una parte de crédito exige cliente identificado y nunca da cambio. El cambio se reparte desde la última
/// parte que lo permite hacia la primera.</para>
/// </summary>
public static class CalculadoraPagoCombinado
{
    /// <summary>Tope de partes de un cobro combinado.</summary>
    public const int MaximoPartes = 10;

    /// <summary>
    /// Returns a failure at the first invalid part. When nothing is wrong, change is the received
    /// amount minus the total, and credit is the sum of the credit parts.
    /// </summary>
    public static ResultadoOperacion<DtoPagoCombinadoCalculado> Calcular(
        IReadOnlyList<DtoPagoCobro> partes, decimal totalVenta, string? clienteId, string ticketId, DateTime creadoEnUtc)
    {
        if (partes is null || partes.Count == 0)
            return Falla(wc.ym.aJ(), wc.ym.aj());
        if (partes.Count > MaximoPartes)
            return Falla($"{wc.ym.aK()}{MaximoPartes}{wc.ym.ak()}", wc.ym.aj());

        // A sale total that rounds to zero or less cents is rejected before any part is read.
        var totalCentavos = ManejadorMonedaGalneRen.APrecioCentavos(totalVenta);
        if (totalCentavos <= 0) return Falla(wc.ym.aL(), wc.ym.aj());

        var nombreCredito = FormaPago.Credito.ObtenerDescripcion();

        var pagos = new List<PagoTicket>(partes.Count);
        // This list runs parallel to pagos, and index i describes pagos[i]. Both must be appended
        // together.
        var valoresCambio = new List<bool>(partes.Count); // aparta el permiso de cambio fuera del registro persistible
        long totalRecibidoCentavos = 0, capitalCambioCentavos = 0, capitalCentavos = 0;

        foreach (var parte in partes)
        {
            // A null or blank form is rejected. Otherwise the form is stored trimmed and
            // lowercased, and it is compared that way against the credit description.
            var forma = (parte.ClaveFormaPago ?? string.Empty).Trim().ToLowerInvariant();
            if (forma.Length == 0)
                return Falla(wc.ym.al(), wc.ym.aj());

            var montoCentavos = ManejadorMonedaGalneRen.APrecioCentavos(parte.Monto);
            if (montoCentavos <= 0)
                return Falla($"{wc.ym.aM()}{ArmarEtiquetaParteCobro(parte)}{wc.ym.am()}", wc.ym.aj());

            // La parte se reconoce como crédito por su marca o por el texto de la forma de pago.
            var esCreditoForma = forma == nombreCredito;
            // Either the flag or a form text equal to the credit description marks the part as
            // credit. Either one forces the stored form to that description.
            var esCredito = parte.EsCredito || esCreditoForma;
            // Una parte de crédito NUNCA da cambio y se trata como capital.
            var permiteCambio = parte.PermiteCambio && !esCredito;
            if (esCredito && string.IsNullOrWhiteSpace(clienteId))
                return Falla(wc.ym.aN(), wc.ym.aj());

            totalRecibidoCentavos += montoCentavos;
            if (!permiteCambio) capitalCambioCentavos += montoCentavos;
            if (esCredito) capitalCentavos += montoCentavos;

            pagos.Add(new PagoTicket
            {
                PagoId = Guid.NewGuid().ToString(wc.ym.aG()),
                TicketId = ticketId,
                FormaPago = esCredito ? nombreCredito : forma,
                Monto = montoCentavos,          // ENTERO exacto en centavos
                Cambio = 0,
                Referencia = string.IsNullOrWhiteSpace(parte.Referencia) ? null : parte.Referencia.Trim(),
                CreadoEn = creadoEnUtc
            });
            valoresCambio.Add(permiteCambio);
        }

        // Parts that cannot give change, credit included, must fit within the sale total. With a
        // total of 100.00 and a 120.00 card part that allows no change, the sale is rejected,
        // because those extra 20.00 could not be returned.
        if (capitalCambioCentavos > totalCentavos)
            return Falla(
                $"{wc.ym.an()}{ManejadorMonedaGalneRen.ACantidadPesos((int)capitalCambioCentavos):0.00}{wc.ym.aO()}{totalVenta:0.00}{wc.ym.ao()}",
                wc.ym.aj());
        if (totalRecibidoCentavos < totalCentavos)
            return Falla($"{wc.ym.aP()}{ManejadorMonedaGalneRen.ACantidadPesos((int)(totalCentavos - totalRecibidoCentavos)):0.00}{wc.ym.ap()}", wc.ym.aQ());

        // El cambio se reparte de la última a la primera parte que lo permite.
        var cambioCentavos = (int)(totalRecibidoCentavos - totalCentavos);
        var cambioPendiente = cambioCentavos;
        // Change is assigned from the last part back to the first. With a total of 100.00, cash
        // 50.00 and then cash 80.00, all 30.00 of change goes to the second part, and the first
        // keeps a change of 0.
        for (var i = pagos.Count - 1; i >= 0 && cambioPendiente > 0; i--)
        {
            if (!valoresCambio[i]) continue;   // sólo las partes que permiten cambio lo reciben
            // A part never returns more change than it paid, so any leftover moves on to earlier
            // parts.
            var cambioParte = Math.Min(cambioPendiente, pagos[i].Monto);
            pagos[i].Cambio = cambioParte;
            cambioPendiente -= cambioParte;
        }
        // The check at the total already limits change to the sum of the parts that allow it, so
        // this branch only runs if that guarantee is broken.
        if (cambioPendiente > 0)
            return Falla(wc.ym.aq(), wc.ym.aj());   // defensivo: cambio sin parte que lo reciba

        return ResultadoOperacion<DtoPagoCombinadoCalculado>.Exito(new DtoPagoCombinadoCalculado
        {
            Pagos = pagos,
            TotalRecibidoCentavos = (int)totalRecibidoCentavos,
            CambioCentavos = cambioCentavos,
            CreditoCentavos = (int)capitalCentavos
        }, wc.ym.aR());
    }

    private static string ArmarEtiquetaParteCobro(DtoPagoCobro parte)
        => string.IsNullOrWhiteSpace(parte.NombreFormaPago) ? parte.ClaveFormaPago! : parte.NombreFormaPago!;

    private static ResultadoOperacion<DtoPagoCombinadoCalculado> Falla(string mensaje, string detalle)
        => ResultadoOperacion<DtoPagoCombinadoCalculado>.Falla(mensaje, detalle);
}
