/*
 * Turns sales, cancellations, cash cuts, inventory moves, container vouchers and refunds, transfer
 * guides, electronic service payments and sale returns into ESC/POS byte streams and sends them to
 * a thermal printer through the Windows spooler or a TCP socket. Each public async Imprimir method
 * takes the printer configuration from its argument or loads it for a business and till. It treats
 * a missing printer as nothing to do, builds the bytes with a static ConstruirBytes method or
 * inline, and hands them to DespacharBytesAsync. It then maps the send result, or any exception,
 * to a ResultadoOperacion. Builders share ImprimirTextoMultilinea for user header and footer
 * templates with {VARIABLE} placeholders, and ObtenerRutaLogoEfectiva for the logo path.
 */
using System.Globalization;
using System.Text;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Impresora;

/// <summary>
/// Implementacion concreta del servicio de impresion de tickets de venta, comprobantes de cancelacion y pruebas,
/// con soporte integrado para Impresora Termica Local/USB (Spooler) y Red TCP/IP LAN.
/// </summary>
public class ServicioImpresion : IServicioImpresion
{
    /// <summary>
    /// Source of saved printer settings. It is queried only when a caller passes no
    /// ConfiguracionImpresora, keyed by a business id and a till id.
    /// </summary>
    private readonly IServicioConfiguracionPerifericos _servicioConfiguracion;
    /// <summary>
    /// Current session. It supplies the till id when a document carries none. For the cash cut,
    /// transfer guide and both container receipts it also supplies the business id, even where a
    /// Negocio argument is passed in.
    /// </summary>
    private readonly IAppSesion _sesion;

    /// <summary>
    /// Both dependencies are stored as given. The static builders below never touch them, so only
    /// the async printing methods depend on what is injected here.
    /// </summary>
    public ServicioImpresion(IServicioConfiguracionPerifericos servicioConfiguracion, IAppSesion sesion)
    {
        _servicioConfiguracion = servicioConfiguracion;
        _sesion = sesion;
    }

    /// <summary>
    /// Prints a sale ticket, adding a reprint banner when esCopia is true. The result is
    /// Exito(true) both when the ticket was sent and when no printer is configured. A failed send
    /// or any exception yields Falla with code IMPRESORA_NO_DISPONIBLE and the exception message.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirTicketVentaAsync(DtoTicketCobrado ticket, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null, bool esCopia = false)
    {
        try
        {
            // Cancelled tickets are refused before any configuration is loaded. Their receipt is
            // produced by ImprimirTicketCancelacionAsync, which has its own layout.
            if (ticket.EstaCancelado)
            {
                return ResultadoOperacion<bool>.Falla("No se puede imprimir un ticket cancelado.", "OPERACION_NO_PERMITIDA");
            }

            if (config == null)
            {
                // Configuration is looked up for the till recorded on the ticket, so a reprint
                // made from another station uses that till's printer settings. The session till is
                // used only when the ticket has no till id.
                string cajaId = !string.IsNullOrEmpty(ticket.CajaId) ? ticket.CajaId : _sesion.CajaId;
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocio.NegocioId, cajaId);
                // If loading fails or returns no data, a default-constructed
                // ConfiguracionImpresora is used instead of aborting. That default then goes
                // through the same printer check as a loaded one.
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            // A connection type of Ninguna or a blank destination means printing is off for this
            // till. The method reports success without building any bytes, so a completed sale is
            // not turned into an error by the lack of a printer.
            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Exito(true);
            }

            // The whole byte stream is built in memory before any I/O. A formatting exception is
            // therefore caught below before anything has been sent to the device.
            byte[] bytes = ConstruirBytesTicket(ticket, negocio, sucursal, config, esCopia);

            // The document name with the folio is passed to the dispatcher, which forwards it only
            // on the spooler path; the TCP path ignores it.
            bool exitoFisico = await DespacharBytesAsync(config, bytes, $"Ticket {ticket.Folio}");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo enviar el ticket a la impresora '{config.NombreOIp}'",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error de impresión: {ex.Message}", 
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Prints a fixed diagnostic page that echoes the settings being tested. Unlike the document
    /// methods, the configuration must be supplied and nothing is loaded from storage. A missing
    /// printer is reported as Falla with DATOS_INVALIDOS instead of silent success.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirPruebaAsync(ConfiguracionImpresora config)
    {
        try
        {
            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Falla(
                    "Seleccione una impresora o ingrese una IP válida.",
                    "DATOS_INVALIDOS");
            }

            // The configured paper width is passed to the generator. The page also prints it as a
            // number through the enum's integer value, which is the column count used elsewhere in
            // this class.
            var e = new GeneradorEscPos(config.AnchoPapel);

            e.AlinearCentro()
             .Negrita(true)
             .TamanoDoble(true)
             .Linea("GalneRen")
             .TamanoDoble(false)
             .Linea("SISTEMA DE PUNTO DE VENTA")
             .Negrita(false)
             .Separador('=')
             .Linea("TICKET DE PRUEBA DE IMPRESION")
             .Separador('-')
             .AlinearIzquierda()
             .Linea($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}")
             .Linea($"Ancho papel: {(int)config.AnchoPapel} columnas")
             .Linea($"Tipo conexión: {config.TipoConexion}")
             .Linea($"Destino: {config.NombreOIp}")
             .Separador('-')
             .AlinearCentro()
             .Negrita(true)
             .Linea("¡COMUNICACION EXITOSA!")
             .Negrita(false)
             .AlimentarLineas(config.LineasEspacioFinal);

            // The cut command is appended after the feed lines, in the same feed-then-cut order as
            // the other builders.
            if (config.CortarPapel)
            {
                e.CortarPapel();
            }

            byte[] bytes = e.ObtenerBytes();

            // Send failure here carries a message asking the user to check the connection or
            // power, since this method is used to diagnose a printer.
            bool exitoFisico = await DespacharBytesAsync(config, bytes, "Prueba de Impresion GalneRen");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo comunicar con la impresora '{config.NombreOIp}'. Verifique conexión o encendido.",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error al imprimir prueba: {ex.Message}", 
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Prints the executive sales summary with a different contract from the other methods. It
    /// returns a plain bool with no message: false both when no printer is configured and on any
    /// exception. Callers cannot tell an absent printer from a failed print.
    /// </summary>
    public async Task<bool> ImprimirResumenEjecutivoAsync(
        DtoKpisReporte kpis,
        IEnumerable<DtoTopProductoReporte> topProductos,
        DateTime fechaInicio,
        DateTime fechaFin,
        Negocio negocio,
        Sucursal sucursal,
        ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                // Uses the Negocio's id but the session's till id for the configuration lookup.
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocio.NegocioId, _sesion.CajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                // No printer means false here, whereas the ResultadoOperacion methods report
                // success in the same case.
                return false;
            }

            byte[] bytesResumen = ConstruirBytesResumenEjecutivo(kpis, topProductos, fechaInicio, fechaFin, negocio, sucursal, config);

            // The dispatcher's own true or false becomes the method's result unchanged.
            return await DespacharBytesAsync(config, bytesResumen, "Reporte Ejecutivo GalneRen");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prints the warehouse movement receipt, following the same load, check, build and send
    /// sequence as the sale ticket. The configuration always uses the session's till.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirTicketMovimientoInventarioAsync(
        DtoTicketMovimientoInventario movimiento,
        Negocio negocio,
        Sucursal sucursal,
        ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocio.NegocioId, _sesion.CajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                // A missing printer is reported as success, so recording a movement does not
                // depend on having a printer.
                return ResultadoOperacion<bool>.Exito(true);
            }

            byte[] bytes = ConstruirBytesComprobanteInventario(movimiento, negocio, sucursal, config);

            // The folio in the document name appears only on the spooler path.
            bool exitoFisico = await DespacharBytesAsync(config, bytes, $"Movimiento Almacén {movimiento.Folio}");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo imprimir el comprobante en '{config.NombreOIp}'",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error de impresión: {ex.Message}",
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Prints the cancellation receipt. The till id on the cancellation DTO, when present, selects
    /// the configuration; otherwise the session's till is used.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirTicketCancelacionAsync(DtoTicketCancelacionImpresion ticketCancelacion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                // Same till fallback as the sale ticket, so the cancellation uses the settings of
                // the till that made the sale.
                string cajaId = !string.IsNullOrEmpty(ticketCancelacion.CajaId) ? ticketCancelacion.CajaId : _sesion.CajaId;
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocio.NegocioId, cajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Exito(true);
            }

            // Built by the static builder, so the same bytes can be produced without printing.
            byte[] bytes = ConstruirBytesTicketCancelacion(ticketCancelacion, negocio, sucursal, config);

            bool exitoFisico = await DespacharBytesAsync(config, bytes, $"Cancelación {ticketCancelacion.Folio}");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo enviar el ticket de cancelación a la impresora '{config.NombreOIp}'",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error de impresión: {ex.Message}", 
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Prints the transfer guide. With no Negocio argument, both the business id and the till id
    /// for the configuration come from the session.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirGuiaTraspasoAsync(DtoImpresionTraspaso traspaso, ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Exito(true);
            }

            // The guide builder needs only the DTO and the configuration; the business name is
            // taken from the DTO.
            byte[] bytes = ConstruirBytesGuiaTraspaso(traspaso, config);

            bool exitoFisico = await DespacharBytesAsync(config, bytes, $"Guía Traspaso {traspaso.Folio}");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo enviar la guía de traspaso a la impresora '{config.NombreOIp}'",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error al imprimir guía de traspaso: {ex.Message}",
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Construye los bytes ESC/POS del ticket de venta/cobro aplicando la plantilla de configuracion guardada.
    /// </summary>
    public static byte[] ConstruirBytesTicket(DtoTicketCobrado ticket, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora config, bool esCopia = false)
    {
        // One generator accumulates the entire ticket through chained calls, and ObtenerBytes at
        // the end returns the finished stream.
        var e = new GeneradorEscPos(config.AnchoPapel);
        // Dates stored as UTC are shown in the machine's local time. Any other Kind, including
        // Unspecified, is printed exactly as stored.
        DateTime fechaLocal = ticket.Fecha.Kind == DateTimeKind.Utc ? ticket.Fecha.ToLocalTime() : ticket.Fecha;
        // Null partidas count as zero articles. The sum keeps fractions, so 1.5 kg plus 2 pieces
        // gives 3.5. The "0.##" format used below prints that as "3.5" and a whole 3 as "3".
        decimal articulosTotales = ticket.Partidas?.Sum(p => p.Cantidad) ?? 0m;
        // The "PÚBLICO EN GENERAL" default doubles as a marker. The CLIENTE line below is printed
        // only for a name other than this exact text.
        string clienteImprimir = !string.IsNullOrWhiteSpace(ticket.ClienteNombre) ? ticket.ClienteNombre : "PÚBLICO EN GENERAL";

        // 1. Resolver ruta fisica de logotipo para impresion grafica bitmap
        string rutaLogoEfectiva = ObtenerRutaLogoEfectiva(negocio.LogoPath);

        // 2. Preparar diccionario de reemplazos para plantillas personalizadas
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{LOGO}"] = !string.IsNullOrWhiteSpace(rutaLogoEfectiva) ? "[LOGO]" : string.Empty,
            ["{NEGOCIO}"] = negocio.Nombre,
            ["{SUCURSAL}"] = sucursal.Nombre,
            ["{DIRECCION}"] = sucursal.Direccion ?? string.Empty,
            ["{TELEFONO}"] = sucursal.Telefono ?? string.Empty,
            ["{RFC}"] = negocio.Rfc ?? string.Empty,
            ["{FECHA}"] = fechaLocal.ToString("dd/MM/yyyy"),
            ["{HORA}"] = fechaLocal.ToString("HH:mm"),
            ["{CAJERO}"] = ticket.CajeroNombre,
            ["{CAJA}"] = ticket.CajaNombre,
            ["{FOLIO}"] = ticket.Folio,
            ["{TOTAL}"] = ticket.TotalFormato,
            ["{SUBTOTAL}"] = ticket.SubtotalFormato,
            ["{DESCUENTO}"] = ticket.Descuento.ToString("C2", CultureInfo.GetCultureInfo("es-MX")),
            ["{DESCUENTO_TOTAL}"] = ticket.Descuento.ToString("C2", CultureInfo.GetCultureInfo("es-MX")),
            ["{FORMAPAGO}"] = ticket.FormaPago,
            ["{FORMA_PAGO}"] = ticket.FormaPago,
            ["{METODOPAGO}"] = ticket.FormaPago,
            ["{METODO_PAGO}"] = ticket.FormaPago,
            ["{CAMBIO}"] = ticket.CambioFormato,
            ["{ARTICULOS}"] = articulosTotales.ToString("0.##"),
            ["{TOTAL_ARTICULOS}"] = articulosTotales.ToString("0.##"),
            ["{CLIENTE}"] = clienteImprimir,
            ["{TARIFA}"] = !string.IsNullOrWhiteSpace(ticket.ListaPrecioNombre) ? ticket.ListaPrecioNombre : "Precio General",
            ["{LISTA_PRECIOS}"] = !string.IsNullOrWhiteSpace(ticket.ListaPrecioNombre) ? ticket.ListaPrecioNombre : "Precio General",
            ["{LISTA_PRECIO}"] = !string.IsNullOrWhiteSpace(ticket.ListaPrecioNombre) ? ticket.ListaPrecioNombre : "Precio General"
        };
        // 3. Imprimir ENCABEZADO del ticket (personalizado o por defecto)
        string encabezado = config.ObtenerEncabezado(TipoComprobanteTicket.Venta);
        // A custom header replaces the whole default block. Its placeholders are resolved
        // case-insensitively from the dictionary above, where several keys are aliases: FORMAPAGO,
        // FORMA_PAGO, METODOPAGO and METODO_PAGO all give FormaPago. {DESCUENTO} uses es-MX
        // currency formatting whatever the machine culture. A placeholder missing from the
        // dictionary is printed as written.
        if (!string.IsNullOrWhiteSpace(encabezado))
        {
            e.AlinearCentro();
            // The resolved logo path is passed so that a line with a logo marker prints the bitmap
            // when that file exists.
            ImprimirTextoMultilinea(e, encabezado, variables, rutaLogoEfectiva);
        }
        else
        {
            // Encabezado por defecto
            if (!string.IsNullOrWhiteSpace(rutaLogoEfectiva) && File.Exists(rutaLogoEfectiva))
            {
                // The logo is printed only when the resolved path exists on disk. A configured but
                // missing file is skipped without failing the ticket.
                e.AlinearCentro();
                e.ImprimirImagen(rutaLogoEfectiva);
            }

            // The business name is printed bold at double size. Both attributes are switched off
            // straight after, so the lines that follow print at normal size.
            e.AlinearCentro()
             .Negrita(true)
             .TamanoDoble(true)
             .Linea(negocio.Nombre)
             .TamanoDoble(false)
             .Negrita(false);

            // Obtener etiqueta fiscal dinamica por país (RUT, RFC, NIT, CUIT, RUC, RTN)
            if (!string.IsNullOrWhiteSpace(negocio.Rfc))
            {
                // The fiscal id label is chosen by matching the business currency code, ignoring
                // case, against the country list, and the first match wins. An unknown or null
                // currency falls back to "ID Fiscal".
                string labelFiscal = Nucleo.Dominio.Constantes.PaisesLATAM.Lista.FirstOrDefault(p =>
                    p.CodigoMoneda.Equals(negocio.Moneda, StringComparison.OrdinalIgnoreCase))?.NombreIdFiscal ?? "ID Fiscal";
                e.Linea($"{labelFiscal}: {negocio.Rfc}");
            }

            // Address and phone are omitted when blank, so the default header shrinks instead of
            // printing empty labels.
            if (!string.IsNullOrWhiteSpace(sucursal.Direccion)) e.Linea(sucursal.Direccion);
            if (!string.IsNullOrWhiteSpace(sucursal.Telefono)) e.Linea($"Tel: {sucursal.Telefono}");
        }

        e.Separador('=');

        // 4. Datos de la operación, cliente y tarifa/lista de precios aplicada
        e.AlinearIzquierda()
         .Linea($"FOLIO: {ticket.Folio}")
         .Linea($"FECHA: {fechaLocal:dd/MM/yyyy HH:mm}")
         .Linea($"SUCURSAL: {sucursal.Nombre}")
         .Linea($"LE ATENDIO: {ticket.CajeroNombre}");
        // The blank case was already mapped to the default text, so only a named client prints
        // this line.
        if (!string.IsNullOrWhiteSpace(clienteImprimir) && clienteImprimir != "PÚBLICO EN GENERAL")
        {
            e.Linea($"CLIENTE: {clienteImprimir}");
        }

        // The price list line appears only for a non-default list. "General", "Precio General" and
        // "Público General" are compared trimmed and ignoring case, so " precio general " is also
        // suppressed. A list named "Mayoreo" prints as "TARIFA: MAYOREO".
        string nombreTarifa = ticket.ListaPrecioNombre;
        if (!string.IsNullOrWhiteSpace(nombreTarifa) &&
            !string.Equals(nombreTarifa.Trim(), "General", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(nombreTarifa.Trim(), "Precio General", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(nombreTarifa.Trim(), "Público General", StringComparison.OrdinalIgnoreCase))
        {
            e.Linea($"TARIFA: {nombreTarifa.Trim().ToUpperInvariant()}");
        }

        // The reprint banner sits between the operation data and the item table. It returns to
        // left alignment afterwards, leaving the column layout unaffected.
        if (esCopia)
        {
            e.Separador('-')
             .AlinearCentro()
             .Negrita(true)
             .Linea("*** COPIA / REIMPRESION ***")
             .Negrita(false)
             .AlinearIzquierda();
        }

        e.Separador('-');

        // 5. Partidas de venta encabezado + partidas
        e.EncabezadoColumnasPartidas();
        // Null partidas leave the table with only its column headers instead of throwing.
        if (ticket.Partidas != null)
        {
            foreach (var item in ticket.Partidas)
            {
                // Quantity, name, unit price and amount go to the generator, which was created
                // with the configured paper width and lays out the row.
                e.FilaItemTicket(item.Cantidad, item.Nombre, item.PrecioUnitario, item.Importe);

                // Imprimir nota debajo del renglón del articulo si existe
                if (!string.IsNullOrWhiteSpace(item.Nota))
                {
                    // The note goes on its own indented line under the item, prefixed with "  * ".
                    e.Linea($"  * {item.Nota}");
                }

                // Imprimir texto de promoción si existe y no repite la nota
                if (!string.IsNullOrWhiteSpace(item.TextoPromocionDetalle) &&
                    !string.Equals(item.TextoPromocionDetalle.Trim(), $"* {item.Nota}".Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The promotion text is skipped when, after trimming and ignoring case, it
                    // equals "* " followed by the note, so a promotion copied into the note does
                    // not print twice. With note "2x1" and promotion "* 2X1", only "  * 2x1" is
                    // printed.
                    e.Linea(item.TextoPromocionDetalle);
                }
            }
        }

        e.Separador('-');

        // 6. Totales e información de pago
        e.AlinearDerecha();
        // Subtotal and discount rows appear only for a positive discount; otherwise TOTAL stands
        // alone. This row writes "-$" by hand and formats with "N2" in the current culture, unlike
        // the es-MX {DESCUENTO} template value.
        if (ticket.Descuento > 0m)
        {
            e.FilaDosColumnas("SUBTOTAL:", ticket.SubtotalFormato)
             .FilaDosColumnas("DESCUENTO / AHORRO:", "-$" + ticket.Descuento.ToString("N2"));
        }

        // Bold and double size are turned off before the separator, so the payment rows below
        // print at normal size.
        e.Negrita(true)
         .TamanoDoble(true)
         .FilaDosColumnas("TOTAL:", ticket.TotalFormato)
         .TamanoDoble(false)
         .Negrita(false)
         .Separador('-');

        // Mixed payments list each method with its amount and optional reference, then the total
        // received. A single payment prints one "PAGO <METHOD>" row with the amount received.
        // Pagos must be non-null on both paths.
        if (ticket.EsPagoCombinado)
        {
            e.Linea("FORMAS DE PAGO:");
            foreach (var p in ticket.Pagos)
            {
                // Method names are upper-cased with the current culture and indented two spaces
                // under the heading.
                e.FilaDosColumnas($"  {p.NombreFormaPago.ToUpper()}:", p.MontoFormato);
                if (!string.IsNullOrWhiteSpace(p.Referencia))
                {
                    ImprimirReferenciaPago(e, p.Referencia, config.AnchoPapel);
                }
            }
            e.FilaDosColumnas("TOTAL RECIBIDO:", ticket.MontoRecibidoFormato);
        }
        else
        {
            e.FilaDosColumnas($"PAGO {ticket.FormaPago.ToUpper()}:", ticket.MontoRecibidoFormato);
            // Only the first payment's reference is printed on this path. FirstOrDefault lets an
            // empty list print no reference instead of failing.
            var pResumen = ticket.Pagos.FirstOrDefault();
            if (pResumen != null && !string.IsNullOrWhiteSpace(pResumen.Referencia))
            {
                ImprimirReferenciaPago(e, pResumen.Referencia, config.AnchoPapel);
            }
        }

        // The change row appears only when change is positive, so exact or card payments omit it.
        if (ticket.Cambio > 0m)
        {
            e.Negrita(true)
             .FilaDosColumnas("SU CAMBIO:", ticket.CambioFormato)
             .Negrita(false);
        }

        // 7. Imprimir PIE DE PAGINA del ticket (personalizado o por defecto)
        string piePagina = config.ObtenerPie(TipoComprobanteTicket.Venta);
        // The footer always starts after a double separator, centred.
        e.Separador('=')
         .AlinearCentro();

        if (!string.IsNullOrWhiteSpace(piePagina))
        {
            ImprimirTextoMultilinea(e, piePagina, variables, negocio.LogoPath);
        }
        else
        {
            // Without a custom footer the ticket ends with a fixed thanks line.
            e.Linea("!GRACIAS POR SU COMPRA!");
        }

        // Feed lines come straight from the configuration. Unlike the service and return receipts,
        // no minimum is applied when the value is zero.
        e.AlimentarLineas(config.LineasEspacioFinal);

        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Construye los bytes ESC/POS del ticket de cancelacion.
    /// </summary>
    public static byte[] ConstruirBytesTicketCancelacion(DtoTicketCancelacionImpresion ticket, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora config)
    {
        // Builds the cancellation receipt. It uses the sale ticket's header logic, then adds a
        // cancellation banner, sale and cancellation dates, who cancelled and why, the items and
        // the cancelled total.
        var e = new GeneradorEscPos(config.AnchoPapel);
        // Sale and cancellation dates are converted separately, since either one may be stored as
        // UTC.
        DateTime fechaLocal = ticket.Fecha.Kind == DateTimeKind.Utc ? ticket.Fecha.ToLocalTime() : ticket.Fecha;
        DateTime fechaCancelLocal = ticket.FechaCancelacion.Kind == DateTimeKind.Utc ? ticket.FechaCancelacion.ToLocalTime() : ticket.FechaCancelacion;
        string clienteImprimir = !string.IsNullOrWhiteSpace(ticket.ClienteNombre) ? ticket.ClienteNombre : "PÚBLICO EN GENERAL";

        // Imprimir encabezado del negocio
        string rutaLogoEfectiva = ObtenerRutaLogoEfectiva(negocio.LogoPath);

        // The header template is the sale one (TipoComprobanteTicket.Venta), so the cancellation
        // carries the same branding. Only six business keys are filled here, so sale-only
        // placeholders such as {FOLIO} or {TOTAL} in that template print as literal text on this
        // receipt.
        string encabezado = config.ObtenerEncabezado(TipoComprobanteTicket.Venta);
        if (!string.IsNullOrWhiteSpace(encabezado))
        {
            e.AlinearCentro();
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["{LOGO}"] = !string.IsNullOrWhiteSpace(rutaLogoEfectiva) ? "[LOGO]" : string.Empty,
                ["{NEGOCIO}"] = negocio.Nombre,
                ["{SUCURSAL}"] = sucursal.Nombre,
                ["{DIRECCION}"] = sucursal.Direccion ?? string.Empty,
                ["{TELEFONO}"] = sucursal.Telefono ?? string.Empty,
                ["{RFC}"] = negocio.Rfc ?? string.Empty
            };
            ImprimirTextoMultilinea(e, encabezado, variables, rutaLogoEfectiva);
        }
        else
        {
            // The default header matches the sale ticket: logo when the file exists, name, fiscal
            // id looked up by currency, address and phone.
            if (!string.IsNullOrWhiteSpace(rutaLogoEfectiva) && File.Exists(rutaLogoEfectiva))
            {
                e.AlinearCentro();
                e.ImprimirImagen(rutaLogoEfectiva);
            }

            e.AlinearCentro()
             .Negrita(true)
             .TamanoDoble(true)
             .Linea(negocio.Nombre)
             .TamanoDoble(false)
             .Negrita(false);

            // Obtener etiqueta fiscal dinamica por país (RUT, RFC, NIT, CUIT, RUC, RTN)
            if (!string.IsNullOrWhiteSpace(negocio.Rfc))
            {
                string labelFiscal = Nucleo.Dominio.Constantes.PaisesLATAM.Lista.FirstOrDefault(p =>
                    p.CodigoMoneda.Equals(negocio.Moneda, StringComparison.OrdinalIgnoreCase))?.NombreIdFiscal ?? "ID Fiscal";
                e.Linea($"{labelFiscal}: {negocio.Rfc}");
            }

            if (!string.IsNullOrWhiteSpace(sucursal.Direccion)) e.Linea(sucursal.Direccion);
            if (!string.IsNullOrWhiteSpace(sucursal.Telefono)) e.Linea($"Tel: {sucursal.Telefono}");
        }

        e.Separador('=');

        // Cabecera explicita de cancelacion
        e.AlinearCentro()
         .Negrita(true)
         .TamanoDoble(true)
         .Linea("*** CANCELACION ***")
         .TamanoDoble(false)
         .Negrita(false)
         .AlinearIzquierda();

        // The folio shown is the original sale's. Both dates print with minutes so the gap between
        // sale and cancellation is visible.
        e.Linea($"FOLIO ORIGINAL: {ticket.Folio}")
         .Linea($"FECHA VENTA: {fechaLocal:dd/MM/yyyy HH:mm}")
         .Linea($"FECHA CANCELACION: {fechaCancelLocal:dd/MM/yyyy HH:mm}")
         .Linea($"SUCURSAL: {sucursal.Nombre}")
         .Linea($"CAJA: {ticket.CajaNombre}")
         .Linea($"LE ATENDIO: {ticket.CajeroNombre}")
         .Linea($"CANCELADO POR: {ticket.CanceladoPorNombre}");

        // Same walk-in suppression as the sale ticket: the client line appears only for a named
        // client.
        if (!string.IsNullOrWhiteSpace(clienteImprimir) && clienteImprimir != "PÚBLICO EN GENERAL")
        {
            e.Linea($"CLIENTE: {clienteImprimir}");
        }

        // The reason is printed even when blank, giving "MOTIVO: " with nothing after it.
        e.Linea($"MOTIVO: {ticket.MotivoCancelacion}");

        e.Separador('-');

        e.EncabezadoColumnasPartidas();
        // Only notes are printed under each item; promotion text is not repeated on cancellations.
        if (ticket.Partidas != null)
        {
            foreach (var item in ticket.Partidas)
            {
                e.FilaItemTicket(item.Cantidad, item.Nombre, item.PrecioUnitario, item.Importe);
                if (!string.IsNullOrWhiteSpace(item.Nota))
                {
                    e.Linea($"  * {item.Nota}");
                }
            }
        }

        e.Separador('-');

        // Totales e información de pago de cancelación
        e.AlinearDerecha();
        // Subtotal and discount appear only for a positive discount, using the same hand-written
        // "-$" and "N2" format as the sale ticket.
        if (ticket.Descuento > 0m)
        {
            e.FilaDosColumnas("SUBTOTAL:", ticket.SubtotalFormato);
            e.FilaDosColumnas("DESCUENTO:", "-$" + ticket.Descuento.ToString("N2"));
        }

        // Only the payment method is shown after the cancelled total; no amount received or change
        // is printed.
        e.Negrita(true)
         .TamanoDoble(true)
         .FilaDosColumnas("TOTAL CANCELADO:", ticket.TotalFormato)
         .TamanoDoble(false)
         .Negrita(false)
         .FilaDosColumnas("FORMA PAGO:", ticket.FormaPago.ToUpper());

        e.Separador('=');

        // Fixed closing text; cancellations have no footer template.
        e.AlinearCentro()
         .Linea("Este comprobante acredita la cancelación.")
         .Linea("Conservelo para fines de auditoria.");

        // Feed and optional cut follow the same configured values as the sale ticket.
        e.AlimentarLineas(config.LineasEspacioFinal);

        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Prints an X or Z cash cut. The configuration always comes from the session's business and
    /// till, since no Negocio is passed in.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirTicketCorteAsync(DtoCorteImpresion corte, ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Exito(true);
            }

            // The builder takes every business and branch name from the cut DTO itself.
            byte[] bytes = ConstruirBytesCorte(corte, config);

            // The document name combines the cut's type text and till name.
            bool exitoFisico = await DespacharBytesAsync(config, bytes, $"Corte {corte.Tipo} {corte.CajaNombre}");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo imprimir el corte en '{config.NombreOIp}'",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error al imprimir corte: {ex.Message}", 
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Construye los bytes ESC/POS del comprobante de corte.
    /// </summary>
    public static byte[] ConstruirBytesCorte(DtoCorteImpresion corte, ConfiguracionImpresora config)
    {
        // Builds the cut report in this order: header, identification rows, an optional period
        // block, turn totals, cash movements, the cash count and difference, an optional
        // correction, notes, a container section, footer and signature lines.
        var e = new GeneradorEscPos(config.AnchoPapel);
        // Any type text other than the description of TipoCorte.Final, compared case-insensitively,
        // prints as the partial X header.
        string tipoGuion = string.Equals(corte.Tipo, Nucleo.Dominio.Enumeraciones.TipoCorte.Final.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
            ? "CORTE Z (CIERRE DE TURNO)" 
            : "CORTE X (CORTE PARCIAL)";

        // Cut time and shift start are converted separately. The cut time also supplies the
        // {FECHA} and {HORA} template values.
        DateTime fechaCorteLocal = corte.FechaCorte.Kind == DateTimeKind.Utc ? corte.FechaCorte.ToLocalTime() : corte.FechaCorte;
        DateTime iniciadoEnLocal = corte.IniciadoEn.Kind == DateTimeKind.Utc ? corte.IniciadoEn.ToLocalTime() : corte.IniciadoEn;

        // 1. Resolver logotipo para corte
        string rutaLogoEfectiva = ObtenerRutaLogoEfectiva(corte.LogoPath);

        // 2. Variables para corte
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{LOGO}"] = !string.IsNullOrWhiteSpace(rutaLogoEfectiva) ? "[LOGO]" : string.Empty,
            ["{NEGOCIO}"] = corte.NegocioNombre,
            ["{SUCURSAL}"] = corte.SucursalNombre,
            ["{CAJERO}"] = corte.CajeroNombre,
            ["{CAJA}"] = corte.CajaNombre,
            ["{FECHA}"] = fechaCorteLocal.ToString("dd/MM/yyyy"),
            ["{HORA}"] = fechaCorteLocal.ToString("HH:mm"),
            ["{FOLIO}"] = corte.Folio,
            ["{TIPO_CORTE}"] = tipoGuion,
            ["{VENTAS_EFECTIVO}"] = corte.VentasEfectivoFormato,
            ["{VENTAS_TARJETA}"] = corte.VentasTarjetaFormato,
            ["{TOTAL_VENTAS}"] = corte.TotalVentasFormato,
            ["{FONDO_INICIAL}"] = corte.FondoInicialFormato,
            ["{TOTAL_ENTRADAS}"] = corte.TotalEntradasFormato,
            ["{TOTAL_SALIDAS}"] = corte.TotalSalidasFormato,
            ["{EFECTIVO_ESPERADO}"] = corte.EfectivoEsperadoFormato,
            ["{EFECTIVO_DECLARADO}"] = corte.EfectivoDeclaradoFormato,
            ["{DIFERENCIA}"] = corte.DiferenciaFormato,
            ["{VALES_ENVASES_LIQUIDADOS}"] = corte.ValesEnvasesLiquidados <= 0 ? "0" : corte.ValesEnvasesLiquidados.ToString(),
            ["{ENVASES_PRESTADOS_MONTO}"] = corte.EnvasesPrestadosMontoFormato,
            ["{ENVASES_PRESTADOS_CANTIDAD}"] = corte.EnvasesPrestadosConteo.ToString(),
            ["{ENVASES_DEVUELTOS_MONTO}"] = corte.EnvasesDevueltosMontoFormato,
            ["{ENVASES_DEVUELTOS_CANTIDAD}"] = corte.EnvasesDevueltosConteo.ToString(),
            ["{ENVASES_BALANCE_NETO}"] = corte.EnvasesBalanceNetoMontoFormato
        };

        // 3. Encabezado de ticket
        string encabezado = config.ObtenerEncabezado(TipoComprobanteTicket.CorteCaja);
        // Cut headers use their own template type (CorteCaja). Their variables include every cash
        // figure, so a custom header can restate the summary. {VALES_ENVASES_LIQUIDADOS} prints
        // "0" for zero or negative counts, while the other counts print as stored.
        if (!string.IsNullOrWhiteSpace(encabezado))
        {
            e.AlinearCentro();
            ImprimirTextoMultilinea(e, encabezado, variables, rutaLogoEfectiva);
        }
        else
        {
            // The default cut header is only the business name and the X or Z title; it has no
            // logo, address or fiscal id.
            e.AlinearCentro()
             .Negrita(true)
             .TamanoDoble(true)
             .Linea(corte.NegocioNombre)
             .TamanoDoble(false)
             .Linea(tipoGuion)
             .Negrita(false);
        }

        // The closing row below is labelled CIERRE or ARQUEO from EsCorteZ. That flag is read
        // separately from the Tipo text that chose the title, so the two come from different
        // fields.
        e.Separador('=');

        // Datos de cabecera
        e.AlinearIzquierda()
         .FilaDosColumnas("FOLIO:", corte.Folio)
         .FilaDosColumnas("CAJA:", corte.CajaNombre)
         .FilaDosColumnas("CAJERO:", corte.CajeroNombre)
         .FilaDosColumnas("SUCURSAL:", corte.SucursalNombre)
         .FilaDosColumnas("APERTURA:", $"{iniciadoEnLocal:dd/MM/yyyy HH:mm}")
         .FilaDosColumnas(corte.EsCorteZ ? "CIERRE:" : "ARQUEO:", $"{fechaCorteLocal:dd/MM/yyyy HH:mm}")
         .Separador('-');

        // Si el corte es Parcial X y tiene corte previo, mostramos el PERIODO DESDE EL ÚLTIMO CORTE
        if (!corte.EsCorteZ && corte.TieneCortePrevio && corte.PeriodoDesde.HasValue)
        {
            // The period block needs three conditions: an X cut, a previous cut flagged, and a
            // period start. It shows only sales since that earlier cut, and both ends of the range
            // print hours and minutes only.
            e.Negrita(true)
             .Linea($"DESDE CORTE ANTERIOR ({corte.PeriodoDesde.Value:HH:mm} a {fechaCorteLocal:HH:mm})")
             .Negrita(false);

            // The previous cut's folio row is printed only when the folio is known.
            if (!string.IsNullOrWhiteSpace(corte.FolioCortePrevio))
            {
                e.FilaDosColumnas("Folio corte anterior:", corte.FolioCortePrevio);
            }

            e.FilaDosColumnas("Ventas Efectivo periodo:", corte.VentasEfectivoPeriodoFormato)
             .FilaDosColumnas("Ventas Tarjeta periodo:", corte.VentasTarjetaPeriodoFormato);
            
            // Transfer sales for the period appear only when positive. The turn summary below
            // prints its transfer row whether or not it is zero.
            if (corte.VentasTransferenciaPeriodo > 0m)
            {
                e.FilaDosColumnas("Ventas Transf. periodo:", corte.VentasTransferenciaPeriodoFormato);
            }

            // Period totals close with a double separator so they stand apart from the turn totals
            // that follow.
            e.Separador('-')
             .Negrita(true)
             .FilaDosColumnas("TOTAL DE ESTE PERIODO:", corte.TotalVentasPeriodoFormato)
             .Negrita(false)
             .FilaDosColumnas("Tickets en este periodo:", corte.ConteoTicketsPeriodo.ToString())
             .Negrita(true)
             .FilaDosColumnas("Efectivo cobrado periodo:", corte.EfectivoEsperadoPeriodoFormato)
             .Negrita(false)
             .Separador('=');
        }

        // Resumen de Ventas acumuladas
        e.Negrita(true)
         .Linea(!corte.EsCorteZ && corte.TieneCortePrevio ? "ACUMULADO TOTAL DEL TURNO" : "RESUMEN DE VENTAS")
         .Negrita(false)
         .FilaDosColumnas("Ventas en Efectivo:", corte.VentasEfectivoFormato)
         .FilaDosColumnas("Ventas con Tarjeta:", corte.VentasTarjetaFormato)
         .FilaDosColumnas("Ventas Transferencia:", corte.VentasTransferenciaFormato)
         .Separador('-')
         .Negrita(true)
         .FilaDosColumnas("TOTAL DE VENTAS:", corte.TotalVentasFormato)
         .Negrita(false)
         .FilaDosColumnas("Tickets emitidos:", corte.ConteoTickets.ToString())
         .Separador('=');

        // Movimientos de caja registrados
        if (corte.Movimientos.Count > 0)
        {
            // The movement section appears only when Movimientos has entries, and Movimientos must
            // be non-null. Each row pairs "<time> <type>" with the amount, with the reason on an
            // indented line below.
            e.Negrita(true).Linea("MOVIMIENTOS DE CAJA REGISTRADOS").Negrita(false);
            foreach (var mov in corte.Movimientos)
            {
                string lblMov = $"{mov.HoraFormato} {mov.TipoEtiqueta}";
                // The time and type label share the left column, so long type labels take space
                // from the amount column.
                e.FilaDosColumnas(lblMov, mov.MontoFormato);
                if (!string.IsNullOrWhiteSpace(mov.Concepto))
                {
                    e.Linea($"   Motivo: {mov.Concepto}");
                }
            }
            e.Separador('-');
        }

        // Arqueo de Caja
        e.Negrita(true)
         .Linea("ARQUEO DE EFECTIVO EN CAJA")
         .Negrita(false)
         .FilaDosColumnas("(+) Fondo Inicial:", corte.FondoInicialFormato)
         .FilaDosColumnas("(+) Ventas en Efectivo:", corte.VentasEfectivoFormato)
         .FilaDosColumnas("(+) Entradas / Ingresos:", corte.TotalEntradasFormato)
         .FilaDosColumnas("(-) Salidas / Retiros:", corte.TotalSalidasFormato)
         .Separador('-')
         .Negrita(true)
         .FilaDosColumnas("(=) EFECTIVO ESPERADO:", corte.EfectivoEsperadoFormato)
         .FilaDosColumnas("($) EFECTIVO DECLARADO:", corte.EfectivoDeclaradoFormato);

        string difTexto;
        // Wording of the difference: zero prints "EXACTO ($0.00)", 12.5 prints "+$12.50
        // (SOBRANTE)" and -7 prints "-$7.00 (FALTANTE)". Math.Abs keeps the minus sign from being
        // doubled. N2 follows the current culture.
        if (corte.Diferencia == 0m)
        {
            difTexto = "EXACTO ($0.00)";
        }
        else if (corte.Diferencia > 0m)
        {
            difTexto = $"+${corte.Diferencia.ToString("N2")} (SOBRANTE)";
        }
        else
        {
            difTexto = $"-${Math.Abs(corte.Diferencia).ToString("N2")} (FALTANTE)";
        }
        // The difference row is still bold; bold is switched off after it, together with the
        // closing separator.
        e.FilaDosColumnas("DIFERENCIA ARQUEO:", difTexto);
        e.Negrita(false)
         .Separador('=');

        // Bloque de Auditoría y Rectificaciones para cortes corregidos
        if (corte.EsRectificado)
        {
            // The correction block appears only for rectified cuts. It reprints the original
            // declared cash next to the corrected amount. A null corrected amount or difference
            // prints "$0.00", a null corrector "Administrador", and a null correction date an
            // empty value.
            e.Negrita(true)
             .Linea("CORRECCION DE CORTE")
             .Negrita(false)
             .FilaDosColumnas("Contado Original:", corte.EfectivoDeclaradoFormato)
             .FilaDosColumnas("Contado Corregido:", corte.EfectivoRectificadoFormato ?? "$0.00")
             .FilaDosColumnas("Diferencia Corregida:", corte.DiferenciaRectificadaFormato ?? "$0.00")
             .FilaDosColumnas("Corregido por:", corte.RectificadoPorNombre ?? "Administrador")
             .FilaDosColumnas("Fecha Corrección:", corte.RectificadoEn?.ToString("dd/MM/yyyy HH:mm") ?? string.Empty);
             
            // The correction reason is printed only when present.
            if (!string.IsNullOrWhiteSpace(corte.MotivoRectificacion))
            {
                e.Linea($"Motivo: {corte.MotivoRectificacion}");
            }

            e.Separador('=');
        }

        if (!string.IsNullOrWhiteSpace(corte.Observaciones))
        {
            // Notes go on one line after switching back to left alignment.
            e.AlinearIzquierda()
             .Linea($"Obs: {corte.Observaciones}")
             .Separador('-');
        }

        // --- CONTROL DE ENVASES Y FIANZAS ---
        if (corte.TieneMovimientosEnvases)
        {
            // The container section is controlled by TieneMovimientosEnvases alone; the rows
            // inside have their own conditions.
            e.Negrita(true).Linea("CONTROL DE ENVASES Y FIANZAS").Negrita(false);

            // The loan rows appear when either the count or the amount is positive. The plural "s"
            // is added only above one: 1 prints "(1 vale prestado)", 3 prints "(3 vales
            // prestados)", and 0 with an amount prints "(0 vale prestado)".
            if (corte.EnvasesPrestadosConteo > 0 || corte.EnvasesPrestadosMonto > 0m)
            {
                e.FilaDosColumnas("(+) Fianzas cobradas:", corte.EnvasesPrestadosMontoFormato);
                e.Linea($"    ({corte.EnvasesPrestadosConteo} vale{(corte.EnvasesPrestadosConteo > 1 ? "s" : "")} prestado{(corte.EnvasesPrestadosConteo > 1 ? "s" : "")})");
            }

            if (corte.EnvasesDevueltosConteo > 0 || corte.EnvasesDevueltosMonto > 0m)
            {
                // A "-" is put in front of the already formatted refund amount. The count line
                // follows the same plural rule as loans.
                e.FilaDosColumnas("(-) Reembolsos entrega:", "-" + corte.EnvasesDevueltosMontoFormato);
                e.Linea($"    ({corte.EnvasesDevueltosConteo} vale{(corte.EnvasesDevueltosConteo > 1 ? "s" : "")} devuelto{(corte.EnvasesDevueltosConteo > 1 ? "s" : "")})");
            }

            // The net balance row is printed whenever the section appears, even if neither detail
            // row did.
            e.Separador('-')
             .Negrita(true)
             .FilaDosColumnas("(=) BALANCE NETO TURNO:", corte.EnvasesBalanceNetoMontoFormato)
             .Negrita(false);

            if (corte.EnvasesValesCaducadosConteo > 0 || corte.ValesEnvasesLiquidados > 0)
            {
                // The larger of the two counts is shown, not their sum. With 2 expired vouchers
                // and 5 settled ones, the line reads "* Vales caducados a venta: 5".
                int caducados = Math.Max(corte.EnvasesValesCaducadosConteo, corte.ValesEnvasesLiquidados);
                e.Linea($"* Vales caducados a venta: {caducados}");
            }

            e.Separador('=');
        }

        // --- Pie de pagina de corte personalizado ---
        string piePag = config.ObtenerPie(TipoComprobanteTicket.CorteCaja);
        // A custom cut footer is followed by its own separator; there is no default footer text.
        // It receives corte.LogoPath as given, not the resolved path used by the header.
        if (!string.IsNullOrWhiteSpace(piePag))
        {
            e.AlinearCentro();
            ImprimirTextoMultilinea(e, piePag, variables, corte.LogoPath);
            e.Separador('-');
        }

        // Firmas
        e.AlimentarLineas(1)
         .AlinearCentro()
         .Linea("________________________")
         .Linea("Firma del Cajero")
         .AlimentarLineas(1)
         .Linea("________________________")
         .Linea("Firma del Supervisor")
         .AlimentarLineas(config.LineasEspacioFinal);

        // Cutting comes after the signature block and the configured feed lines.
        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Construye los bytes ESC/POS del resumen ejecutivo.
    /// </summary>
    public static byte[] ConstruirBytesResumenEjecutivo(
        DtoKpisReporte kpis,
        IEnumerable<DtoTopProductoReporte> topProductos,
        DateTime fechaInicio,
        DateTime fechaFin,
        Negocio negocio,
        Sucursal sucursal,
        ConfiguracionImpresora config)
    {
        // Fixed layout with no templates or logo. The business name is upper-cased, and parameter
        // rows use FilaDosColumnas with an empty right side to keep the two-column format. The
        // period dates print as given, without UTC conversion. The emission time is the machine's
        // current local time. The merchandise cost is the only figure formatted here, with "C2" in
        // the current culture; the others arrive preformatted.
        var e = new GeneradorEscPos(config.AnchoPapel);

        // Cabecera del resumen ejecutivo
        e.AlinearCentro()
         .Negrita(true)
         .TamanoDoble(true)
         .Linea(negocio.Nombre.ToUpper())
         .TamanoDoble(false)
         .Linea("REPORTE EJECUTIVO DE VENTAS")
         .Negrita(false)
         .Separador('=');

        // Parámetros del reporte
        e.AlinearIzquierda()
         .FilaDosColumnas($"SUCURSAL: {sucursal.Nombre}", "")
         .FilaDosColumnas($"DESDE: {fechaInicio:dd/MM/yy HH:mm}", $"HASTA: {fechaFin:dd/MM/yy HH:mm}")
         .FilaDosColumnas($"EMISION: {DateTime.Now:dd/MM/yy HH:mm}", "")
         .Separador('=');

        // KPIs
        e.AlinearCentro()
         .Negrita(true)
         .Linea("INDICADORES CLAVE (KPIS)")
         .Negrita(false)
         .Separador('-')
         .AlinearIzquierda()
         .FilaDosColumnas("TOTAL VENTAS:", kpis.TotalVentasFormato)
         .FilaDosColumnas("TICKETS EMITIDOS:", kpis.NumeroTickets.ToString())
         .FilaDosColumnas("TICKET PROMEDIO:", kpis.TicketPromedioFormato)
         .FilaDosColumnas("ARTICULOS VENDIDOS:", kpis.TotalArticulosVendidos.ToString())
         .FilaDosColumnas("COSTO MERCANCIA:", kpis.CostoTotal.ToString("C2"))
         .Separador('-')
         .Negrita(true)
         .FilaDosColumnas("UTILIDAD BRUTA:", kpis.UtilidadBrutaFormato)
         .FilaDosColumnas("MARGEN UTILIDAD:", kpis.MargenFormato)
         .Negrita(false)
         .FilaDosColumnas("COBRANZA ABONOS:", kpis.AbonosFormato)
         .Separador('=');

        // Top 5 productos
        var top5 = topProductos.Take(5).ToList();
        // At most five products are taken in the order received; nothing sorts them here. An empty
        // list drops the whole section.
        if (top5.Count > 0)
        {
            e.AlinearCentro()
             .Negrita(true)
             .Linea("TOP PRODUCTOS VENDIDOS")
             .Negrita(false)
             .Separador('-')
             .AlinearIzquierda();

            e.EncabezadoColumnasPartidas();
            foreach (var p in top5)
            {
                // The unit price is derived. A total of 150 over quantity 3 gives 50. Any quantity
                // below 1, including 0 or 0.5, divides by 1, so division by zero cannot occur and
                // a half-unit row shows the total as its price.
                e.FilaItemTicket(p.CantidadVendida, p.Nombre, p.TotalVendido / Math.Max(1m, p.CantidadVendida), p.TotalVendido);
            }
            e.Separador('=');
        }

        // The summary uses the configured feed lines with no minimum.
        e.AlimentarLineas(config.LineasEspacioFinal);

        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Construye los bytes ESC/POS del comprobante de movimiento de almacén o inventario para auditoría.
    /// </summary>
    public static byte[] ConstruirBytesComprobanteInventario(
        DtoTicketMovimientoInventario movimiento,
        Negocio negocio,
        Sucursal sucursal,
        ConfiguracionImpresora config)
    {
        // Builds the internal warehouse receipt: header, operation data, product, stock before and
        // after, footer and two signature lines.
        var e = new GeneradorEscPos(config.AnchoPapel);

        // Only the movement date is converted; it supplies both the template date and time and the
        // printed timestamp.
        DateTime fechaLocal = movimiento.Fecha.Kind == DateTimeKind.Utc ? movimiento.Fecha.ToLocalTime() : movimiento.Fecha;

        // Maps the movement type to a printed label. Any value not listed prints "AJUSTE DE
        // INVENTARIO".
        string claseMov = movimiento.TipoMovimiento switch
        {
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Entrada => "ENTRADA DE ALMACÉN",
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Salida => "SALIDA DE ALMACÉN",
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Merma => "SALIDA POR MERMA",
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Devolucion => "DEVOLUCIÓN DE MERCANCÍA",
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Venta => "SALIDA POR VENTA",
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.TraspasoSalida => "SALIDA POR TRASPASO",
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.TraspasoEntrada => "ENTRADA POR TRASPASO",
            Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.TraspasoCancelacion => "CANCELACIÓN DE TRASPASO",
            _ => "AJUSTE DE INVENTARIO"
        };

        // The unit suffix includes a leading space only when a unit exists, so quantities read
        // "5.00 pz" or just "5.00".
        string unidadSufijo = string.IsNullOrWhiteSpace(movimiento.UnidadMedida) ? string.Empty : $" {movimiento.UnidadMedida.Trim()}";

        // The resolved logo path is used for the header template and for the default header's file
        // check.
        string rutaLogoEfectiva = ObtenerRutaLogoEfectiva(negocio.LogoPath);

        // Diccionario de variables de Almacén
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{LOGO}"] = !string.IsNullOrWhiteSpace(rutaLogoEfectiva) ? "[LOGO]" : string.Empty,
            ["{NEGOCIO}"] = negocio.Nombre,
            ["{SUCURSAL}"] = sucursal.Nombre,
            ["{RFC}"] = negocio.Rfc ?? string.Empty,
            ["{DIRECCION}"] = sucursal.Direccion ?? string.Empty,
            ["{TELEFONO}"] = sucursal.Telefono ?? string.Empty,
            ["{CAJERO}"] = movimiento.OperadorNombre,
            ["{OPERADOR}"] = movimiento.OperadorNombre,
            ["{CAJA}"] = movimiento.CajaNombre,
            ["{FECHA}"] = fechaLocal.ToString("dd/MM/yyyy"),
            ["{HORA}"] = fechaLocal.ToString("HH:mm"),
            ["{FOLIO}"] = movimiento.Folio,
            ["{TIPO_MOVIMIENTO}"] = claseMov,
            ["{CONCEPTO}"] = movimiento.Motivo,
            ["{PRODUCTO}"] = movimiento.ProductoNombre,
            ["{CODIGO}"] = !string.IsNullOrWhiteSpace(movimiento.CodigoBarras) ? movimiento.CodigoBarras : movimiento.Sku,
            ["{STOCK_PREVIO}"] = $"{movimiento.CantidadAntes:N2}{unidadSufijo}",
            ["{CANTIDAD_MOVIMIENTO}"] = $"{(movimiento.CantidadAfectada >= 0m ? "+" : "")}{movimiento.CantidadAfectada:N2}{unidadSufijo}",
            ["{STOCK_FINAL}"] = $"{movimiento.CantidadDespues:N2}{unidadSufijo}"
        };

        // 1. Imprimir ENCABEZADO del comprobante interno de almacén
        string encabezado = config.ObtenerEncabezado(TipoComprobanteTicket.MovimientoInventario);
        // Uses the MovimientoInventario template type. {CAJERO} and {OPERADOR} both give the
        // operator, {CODIGO} prefers the barcode over the SKU, and the stock placeholders carry
        // the same formatted strings as the printed rows.
        if (!string.IsNullOrWhiteSpace(encabezado))
        {
            e.AlinearCentro();
            ImprimirTextoMultilinea(e, encabezado, variables, rutaLogoEfectiva);
        }
        else
        {
            // Encabezado predeterminado de Almacén
            if (!string.IsNullOrWhiteSpace(rutaLogoEfectiva) && File.Exists(rutaLogoEfectiva))
            {
                e.AlinearCentro();
                e.ImprimirImagen(rutaLogoEfectiva);
            }

            // The default header adds two fixed lines naming the receipt as an internal warehouse
            // control document.
            e.AlinearCentro()
             .Negrita(true)
             .TamanoDoble(true)
             .Linea(negocio.Nombre)
             .TamanoDoble(false)
             .Linea("COMPROBANTE OFICIAL DE MOVIMIENTO")
             .Linea("CONTROL INTERNO Y AUDITORÍA DE ALMACÉN")
             .Negrita(false);

            // The fiscal label is a fixed "RFC:" here, rather than the currency-based lookup used
            // on sale and cancellation tickets.
            if (!string.IsNullOrWhiteSpace(negocio.Rfc)) e.Linea($"RFC: {negocio.Rfc}");
            if (!string.IsNullOrWhiteSpace(sucursal.Direccion)) e.Linea(sucursal.Direccion);
            if (!string.IsNullOrWhiteSpace(sucursal.Telefono)) e.Linea($"Tel: {sucursal.Telefono}");
        }

        e.Separador('=');
        // Identification rows pair folio with date and branch with station in two columns; the
        // operator row leaves the right side empty.
        e.AlinearIzquierda()
         .FilaDosColumnas($"FOLIO: {movimiento.Folio}", $"FECHA: {fechaLocal:dd/MM/yy HH:mm}")
         .FilaDosColumnas($"SUCURSAL: {sucursal.Nombre}", $"ESTACIÓN: {movimiento.CajaNombre}")
         .FilaDosColumnas($"OPERADOR: {movimiento.OperadorNombre}", "")
         .Separador('-');

        // The movement label is bold and bracketed so the kind of operation stands out.
        e.Negrita(true).Linea($"OPERACIÓN: [ {claseMov} ]").Negrita(false);

        if (!string.IsNullOrWhiteSpace(movimiento.Motivo))
        {
            e.Linea($"Motivo: {movimiento.Motivo}");
        }

        // The extra detail is printed only when it differs from the reason, ignoring case, so
        // identical text is not repeated.
        if (!string.IsNullOrWhiteSpace(movimiento.NotaAdicional) && !movimiento.NotaAdicional.Equals(movimiento.Motivo, StringComparison.OrdinalIgnoreCase))
        {
            e.Linea($"Detalle: {movimiento.NotaAdicional}");
        }

        e.Separador('-');

        e.Negrita(true).Linea(movimiento.ProductoNombre).Negrita(false);
        // The code line shows the barcode if present, otherwise the SKU, otherwise nothing.
        if (!string.IsNullOrWhiteSpace(movimiento.CodigoBarras))
        {
            e.Linea($"Código: {movimiento.CodigoBarras}");
        }
        else if (!string.IsNullOrWhiteSpace(movimiento.Sku))
        {
            e.Linea($"SKU: {movimiento.Sku}");
        }

        // A non-negative change gets an explicit "+", so 0 shows "+0.00" and 4 shows "+4.00". -3
        // already carries its minus from "N2" and shows "-3.00". Stock before and after print as
        // stored; nothing here checks that before plus change equals after.
        e.Separador('-')
         .FilaDosColumnas("Stock Previo:", $"{movimiento.CantidadAntes:N2}{unidadSufijo}")
         .FilaDosColumnas("Cantidad Afectada:", $"{(movimiento.CantidadAfectada >= 0m ? "+" : "")}{movimiento.CantidadAfectada:N2}{unidadSufijo}")
         .Separador('-')
         .Negrita(true)
         .FilaDosColumnas("STOCK RESULTANTE:", $"{movimiento.CantidadDespues:N2}{unidadSufijo}")
         .Negrita(false)
         .Separador('=');

        // 3. Imprimir PIE de página personalizado
        string pieStr = config.ObtenerPie(TipoComprobanteTicket.MovimientoInventario);
        // A custom footer replaces the two default lines. Both versions end with a separator
        // before the signatures.
        if (!string.IsNullOrWhiteSpace(pieStr))
        {
            e.AlinearCentro();
            ImprimirTextoMultilinea(e, pieStr, variables, negocio.LogoPath);
            e.Separador('-');
        }
        else
        {
            e.AlinearCentro()
             .Linea("Documento oficial de control interno y almacén.")
             .Linea("Afectación registrada en el kardex del sistema.")
             .Separador('-');
        }

        // Two signature blocks follow, then the configured feed.
        e.AlimentarLineas(1)
         .AlinearCentro()
         .Linea("________________________")
         .Linea("Entrega / Responsable Almacén")
         .AlimentarLineas(1)
         .Linea("________________________")
         .Linea("Autorización / Supervisión")
         .AlimentarLineas(config.LineasEspacioFinal);

        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Prints a container deposit voucher. The configuration uses the session's business and till,
    /// not the Negocio passed in.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirValeEnvaseAsync(DtoValeEnvaseImpresion vale, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Exito(true);
            }

            byte[] bytes = ConstruirBytesValeEnvase(vale, negocio, sucursal, config);

            // The voucher folio identifies the spooler document.
            bool exitoFisico = await DespacharBytesAsync(config, bytes, $"Vale Envase {vale.FolioVale}");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo enviar el vale de envase a la impresora '{config.NombreOIp}'",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error al imprimir vale de envase: {ex.Message}",
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    public static byte[] ConstruirBytesValeEnvase(
        DtoValeEnvaseImpresion vale,
        Negocio negocio,
        Sucursal sucursal,
        ConfiguracionImpresora config)
    {
        // Builds the voucher: optional custom header, voucher data, item table, guarantee total, a
        // barcode of the folio, and an optional custom footer.
        var e = new GeneradorEscPos(config.AnchoPapel);

        // Issue date and due date are converted separately; the due date prints without a time.
        DateTime fechaLocal = vale.FechaEmision.Kind == DateTimeKind.Utc ? vale.FechaEmision.ToLocalTime() : vale.FechaEmision;
        DateTime fechaVenceLocal = vale.FechaLimite.Kind == DateTimeKind.Utc ? vale.FechaLimite.ToLocalTime() : vale.FechaLimite;

        string rutaLogoEfectiva = ObtenerRutaLogoEfectiva(negocio.LogoPath);

        // Here {LOGO} also requires the file to exist, though ImprimirTextoMultilinea skips that
        // key when replacing. {CANTIDAD_ENVASES} sums the item quantities with "N0", so 2 and 3
        // give "5". Partidas must be non-null. {FOLIO} and {FOLIO_VALE} are aliases.
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{LOGO}"] = !string.IsNullOrWhiteSpace(rutaLogoEfectiva) && File.Exists(rutaLogoEfectiva) ? "[LOGO]" : string.Empty,
            ["{NEGOCIO}"] = negocio.Nombre,
            ["{SUCURSAL}"] = sucursal.Nombre,
            ["{RFC}"] = negocio.Rfc ?? string.Empty,
            ["{DIRECCION}"] = sucursal.Direccion ?? string.Empty,
            ["{TELEFONO}"] = sucursal.Telefono ?? string.Empty,
            ["{CAJERO}"] = vale.CajeroNombre,
            ["{CAJA}"] = vale.CajaNombre,
            ["{FECHA}"] = fechaLocal.ToString("dd/MM/yyyy"),
            ["{HORA}"] = fechaLocal.ToString("HH:mm"),
            ["{FOLIO}"] = vale.FolioVale,
            ["{FOLIO_VALE}"] = vale.FolioVale,
            ["{IMPORTE_GARANTIA}"] = $"${vale.TotalGarantia:N2}",
            ["{CANTIDAD_ENVASES}"] = $"{vale.Partidas.Sum(p => p.Cantidad):N0}",
            ["{DIAS_VIGENCIA}"] = $"{vale.DiasVigencia} días",
            ["{FECHA_VENCIMIENTO}"] = fechaVenceLocal.ToString("dd/MM/yyyy"),
            ["{SUCURSAL_CANJE}"] = sucursal.Nombre,
            ["{TICKET_ORIGEN}"] = vale.TicketOrigenFolio ?? string.Empty
        };

        // 1. Cabecera personalizada del vale
        string encabezado = config.ObtenerEncabezado(TipoComprobanteTicket.ValeEnvase);
        // There is no default header. Without a custom one, the voucher starts directly with the
        // folio and has no logo or business name.
        if (!string.IsNullOrWhiteSpace(encabezado))
        {
            e.AlinearCentro();
            ImprimirTextoMultilinea(e, encabezado, variables, rutaLogoEfectiva);
            e.Separador('-');
        }

        // Datos del vale
        e.AlinearIzquierda()
         .Negrita(true)
         .Linea($"FOLIO: {vale.FolioVale}")
         .Negrita(false)
         .FilaDosColumnas("Emisión:", $"{fechaLocal:dd/MM/yyyy HH:mm}")
         .FilaDosColumnas("Vence:", $"{fechaVenceLocal:dd/MM/yyyy}");

        // The originating sale's folio is printed only when present.
        if (!string.IsNullOrWhiteSpace(vale.TicketOrigenFolio))
        {
            e.Linea($"Ticket Venta: {vale.TicketOrigenFolio}");
        }

        e.Linea($"Canje en: {sucursal.Nombre}")
         .Separador('-');

        e.EncabezadoColumnasPartidas();

        // Item rows use the same column layout as the sale ticket.
        foreach (var item in vale.Partidas)
        {
            e.FilaItemTicket(item.Cantidad, item.Descripcion, item.PrecioUnitario, item.Subtotal);
        }

        // On Mm58 paper the shorter "TOTAL:" label is used for the double-size total row.
        string tituloGarantia = config.AnchoPapel == AnchoPapelImpresora.Mm58 ? "TOTAL:" : "TOTAL GARANTÍA:";
        // The total is printed bold at double size. It is followed by a barcode encoding the
        // voucher folio.
        e.Separador('=')
         .Negrita(true)
         .TamanoDoble(true)
         .FilaDosColumnas(tituloGarantia, $"${vale.TotalGarantia:N2}")
         .TamanoDoble(false)
         .Negrita(false)
         .Separador('-');

        // 2. Código de barras del vale
        e.CodigoBarras(vale.FolioVale, 60)
         .Separador('-');

        // 3. Pie de página personalizado del vale
        string piePag = config.ObtenerPie(TipoComprobanteTicket.ValeEnvase);
        // A custom footer is printed if configured; otherwise the voucher ends after the barcode.
        if (!string.IsNullOrWhiteSpace(piePag))
        {
            e.AlinearCentro();
            ImprimirTextoMultilinea(e, piePag, variables, rutaLogoEfectiva);
        }

        e.AlimentarLineas(config.LineasEspacioFinal);

        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Prints the refund receipt for a returned container voucher. The configuration comes from the
    /// session's business and till.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirComprobanteDevolucionEnvaseAsync(DtoDevolucionEnvaseImpresion devolucion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Exito(true);
            }

            byte[] bytes = ConstruirBytesComprobanteDevolucionEnvase(devolucion, negocio, sucursal, config);

            // The returned voucher's folio identifies the spooler document.
            bool exitoFisico = await DespacharBytesAsync(config, bytes, $"Devolución Envase {devolucion.FolioVale}");
            if (!exitoFisico)
            {
                return ResultadoOperacion<bool>.Falla(
                    $"No se pudo enviar el comprobante de devolución de envase a la impresora '{config.NombreOIp}'",
                    "IMPRESORA_NO_DISPONIBLE");
            }

            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"Error al imprimir comprobante de devolución de envase: {ex.Message}",
                "IMPRESORA_NO_DISPONIBLE");
        }
    }

    public static byte[] ConstruirBytesComprobanteDevolucionEnvase(
        DtoDevolucionEnvaseImpresion devolucion,
        Negocio negocio,
        Sucursal sucursal,
        ConfiguracionImpresora config)
    {
        // Builds the refund receipt with the same header template as the voucher, then a fixed
        // title, the returned voucher's data, the items, the refunded total and two signature
        // lines.
        var e = new GeneradorEscPos(config.AnchoPapel);

        DateTime fechaLocal = devolucion.FechaDevolucion.Kind == DateTimeKind.Utc ? devolucion.FechaDevolucion.ToLocalTime() : devolucion.FechaDevolucion;

        string rutaLogoEfectiva = ObtenerRutaLogoEfectiva(negocio.LogoPath);

        // These variables share the ValeEnvase template with the voucher. {IMPORTE_GARANTIA} holds
        // the refunded total and {CANTIDAD_ENVASES} prints up to three decimals. {DIAS_VIGENCIA}
        // and {FECHA_VENCIMIENTO} are absent here, so they print as written if the shared template
        // uses them.
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{LOGO}"] = !string.IsNullOrWhiteSpace(rutaLogoEfectiva) && File.Exists(rutaLogoEfectiva) ? "[LOGO]" : string.Empty,
            ["{NEGOCIO}"] = negocio.Nombre,
            ["{SUCURSAL}"] = sucursal.Nombre,
            ["{RFC}"] = negocio.Rfc ?? string.Empty,
            ["{DIRECCION}"] = sucursal.Direccion ?? string.Empty,
            ["{TELEFONO}"] = sucursal.Telefono ?? string.Empty,
            ["{CAJERO}"] = devolucion.CajeroNombre,
            ["{CAJA}"] = devolucion.CajaNombre,
            ["{FECHA}"] = fechaLocal.ToString("dd/MM/yyyy"),
            ["{HORA}"] = fechaLocal.ToString("HH:mm"),
            ["{FOLIO}"] = devolucion.FolioVale,
            ["{FOLIO_VALE}"] = devolucion.FolioVale,
            ["{IMPORTE_GARANTIA}"] = $"${devolucion.TotalReembolsado:N2}",
            ["{CANTIDAD_ENVASES}"] = $"{devolucion.TotalEnvasesDevueltos:0.###}",
            ["{SUCURSAL_CANJE}"] = sucursal.Nombre,
            ["{TICKET_ORIGEN}"] = devolucion.TicketOrigenFolio ?? string.Empty
        };

        // 1. Cabecera (Personalizada o por Defecto)
        string encabezado = config.ObtenerEncabezado(TipoComprobanteTicket.ValeEnvase);
        // A custom header gets a separator after it; the default header below ends with one too.
        if (!string.IsNullOrWhiteSpace(encabezado))
        {
            e.AlinearCentro();
            ImprimirTextoMultilinea(e, encabezado, variables, rutaLogoEfectiva);
            e.Separador('-');
        }
        else
        {
            // The default header is smaller than the sale ticket's: an optional logo, bold name,
            // branch, address and phone, with no fiscal id.
            e.AlinearCentro();
            if (!string.IsNullOrWhiteSpace(rutaLogoEfectiva) && File.Exists(rutaLogoEfectiva))
            {
                e.ImprimirImagen(rutaLogoEfectiva);
            }
            e.Negrita(true).Linea(negocio.Nombre).Negrita(false).Linea(sucursal.Nombre);
            if (!string.IsNullOrWhiteSpace(sucursal.Direccion)) e.Linea(sucursal.Direccion);
            if (!string.IsNullOrWhiteSpace(sucursal.Telefono)) e.Linea($"Tel: {sucursal.Telefono}");
            e.Separador('-');
        }

        // Título de Devolución
        e.AlinearCentro()
         .Negrita(true)
         .Linea("COMPROBANTE DE DEVOLUCION DE ENVASES")
         .Negrita(false)
         .Separador('-');

        // Datos del vale devuelto
        e.AlinearIzquierda()
         .Negrita(true)
         .Linea($"VALE DEVUELTO: {devolucion.FolioVale}")
         .Negrita(false)
         .FilaDosColumnas("Fecha y Hora:", $"{fechaLocal:dd/MM/yyyy HH:mm}")
         .FilaDosColumnas("Cajero:", devolucion.CajeroNombre)
         .FilaDosColumnas("Caja:", devolucion.CajaNombre);

        // The originating sale's folio row is printed only when present.
        if (!string.IsNullOrWhiteSpace(devolucion.TicketOrigenFolio))
        {
            e.FilaDosColumnas("Ticket Venta:", devolucion.TicketOrigenFolio);
        }

        e.Separador('-');

        // Partidas
        e.EncabezadoColumnasPartidas();
        foreach (var p in devolucion.Partidas)
        {
            e.FilaItemTicket(p.Cantidad, p.Descripcion, p.PrecioUnitario, p.Subtotal);
        }

        // On Mm58 paper the shorter "DEVUELTO:" label is used for the double-size total.
        string tituloDevuelto = config.AnchoPapel == Nucleo.Dominio.Entidades.AnchoPapelImpresora.Mm58 ? "DEVUELTO:" : "TOTAL DEVUELTO:";
        e.Separador('=')
         .Negrita(true)
         .TamanoDoble(true)
         .FilaDosColumnas(tituloDevuelto, $"${devolucion.TotalReembolsado:N2}")
         .TamanoDoble(false)
         .Negrita(false)
         .Separador('-');

        // Firmas
        string lineaF = new string('_', config.AnchoPapel == Nucleo.Dominio.Entidades.AnchoPapelImpresora.Mm58 ? 24 : 32);
        // Signature lines are 24 underscores on Mm58 paper and 32 otherwise, set by lineaF above.
        e.AlinearCentro()
         .Negrita(true)
         .Linea("GARANTIA REEMBOLSADA EN EFECTIVO")
         .Negrita(false)
         .Linea("Conserve este comprobante engrapado al vale")
         .Linea("para justificar la salida en el corte de caja.")
         .AlimentarLineas(2)
         .Linea(lineaF)
         .Linea("Firma del Cliente")
         .AlimentarLineas(1)
         .Linea(lineaF)
         .Linea("Firma del Cajero");

        // A configured feed of zero or less is replaced by 3 lines here.
        e.AlimentarLineas(config.LineasEspacioFinal > 0 ? config.LineasEspacioFinal : 3);

        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Entrega fisica de los bytes por USB Windows (spooler) o TCP/IP LAN.
    /// </summary>
    private static async Task<bool> DespacharBytesAsync(ConfiguracionImpresora config, byte[] bytes, string nombreDoc)
    {
        // The spooler send is synchronous, so Task.Run moves it off the caller's thread. Its true
        // or false is returned as is.
        if (config.TipoConexion == TipoConexionImpresora.WindowsSpooler)
        {
            return await Task.Run(() => EmisorRawWindows.EnviarBytesAImpresora(config.NombreOIp, bytes, nombreDoc));
        }
        else if (config.TipoConexion == TipoConexionImpresora.RedTcp)
        {
            // TCP uses the configured host or IP and port. No document name is sent.
            return await EmisorRedTcp.EnviarBytesAsync(config.NombreOIp, config.PuertoTcp, bytes);
        }

        // Any other connection type yields false, which callers report as a printer that could not
        // be reached.
        return false;
    }

    /// <summary>
    /// Procesa un texto multilinea de encabezado o pie del ticket, inyecta variables dinámicas
    /// y despacha los comandos de impresión (soportando insertar el logotipo como imagen).
    /// </summary>
    private static void ImprimirTextoMultilinea(GeneradorEscPos escPos, string texto, Dictionary<string, string>? variables = null, string? rutaLogo = null)
    {
        // A blank template prints nothing.
        if (string.IsNullOrWhiteSpace(texto)) return;

        // Dividimos por saltos de línea (soporta \r\n, \n y \r)
        var lineas = texto.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        foreach (var linea in lineas)
        {
            // Blank lines are dropped, so a template cannot add vertical space with empty lines.
            // Each kept line is trimmed, so leading spaces are lost and the current alignment
            // decides placement.
            if (string.IsNullOrWhiteSpace(linea)) continue;

            string lineaTrabajo = linea.Trim();

            // Soporte para placeholders de logo e imagenes
            bool tieneLogo = lineaTrabajo.Contains("{LOGO}", StringComparison.OrdinalIgnoreCase) ||
                             lineaTrabajo.Contains("[LOGO]", StringComparison.OrdinalIgnoreCase) ||
                             lineaTrabajo.Contains("[LOGO NEGOCIO]", StringComparison.OrdinalIgnoreCase) ||
                             lineaTrabajo.Contains("[ LOGO NEGOCIO ]", StringComparison.OrdinalIgnoreCase);

            // Four marker spellings are recognised, ignoring case. When the path exists the image
            // is printed centred. The markers are then removed, and a line with nothing else left
            // is finished. "{LOGO} {NEGOCIO}" prints the image, then the business name.
            if (tieneLogo)
            {
                // A missing or nonexistent logo file only removes the marker; no error is raised.
                if (!string.IsNullOrWhiteSpace(rutaLogo) && File.Exists(rutaLogo))
                {
                    escPos.AlinearCentro();
                    escPos.ImprimirImagen(rutaLogo);
                }

                // Eliminamos el identificador visual del texto
                lineaTrabajo = lineaTrabajo.Replace("{LOGO}", string.Empty, StringComparison.OrdinalIgnoreCase)
                                           .Replace("[LOGO]", string.Empty, StringComparison.OrdinalIgnoreCase)
                                           .Replace("[LOGO NEGOCIO]", string.Empty, StringComparison.OrdinalIgnoreCase)
                                           .Replace("[ LOGO NEGOCIO ]", string.Empty, StringComparison.OrdinalIgnoreCase)
                                           .Trim();
                
                if (string.IsNullOrWhiteSpace(lineaTrabajo)) continue;
            }

            // Inyectar variables dinámicas (ignoramos {LOGO} que es procesado arriba)
            if (variables != null)
            {
                // Placeholders are replaced key by key, in dictionary order, on the line as it
                // changes. A value that itself contains another placeholder may therefore be
                // replaced by a later key.
                foreach (var kvp in variables)
                {
                    // {LOGO} is skipped, so its "[LOGO]" value is never inserted as text.
                    if (kvp.Key.Equals("{LOGO}", StringComparison.OrdinalIgnoreCase)) continue;
                    lineaTrabajo = lineaTrabajo.Replace(kvp.Key, kvp.Value, StringComparison.OrdinalIgnoreCase);
                }
            }

            // A line that resolves to blank, such as "{DIRECCION}" with no address, is not
            // printed.
            if (!string.IsNullOrWhiteSpace(lineaTrabajo))
            {
                escPos.Linea(lineaTrabajo);
            }
        }
    }
    /// <summary>
    /// Construye los bytes ESC/POS de la guía de despacho de mercancía para traspaso de sucursal.
    /// </summary>
    public static byte[] ConstruirBytesGuiaTraspaso(DtoImpresionTraspaso traspaso, ConfiguracionImpresora config)
    {
        // Fixed layout with no template or logo. The business name comes from the transfer DTO
        // rather than from a Negocio.
        var e = new GeneradorEscPos(config.AnchoPapel);

        e.AlinearCentro()
         .Negrita(true)
         .TamanoDoble(true)
         .Linea(traspaso.NombreNegocio)
         .TamanoDoble(false)
         .Linea("GUIA DE TRASLADO DE MERCANCIA")
         .Linea("CONTROL INTERNO DE TRASPASO")
         .Negrita(false)
         .Separador('=');

        // The send date is printed as supplied, without UTC conversion.
        e.AlinearIzquierda()
         .FilaDosColumnas("Folio Traspaso:", traspaso.Folio)
         .FilaDosColumnas("Fecha Envio:", traspaso.FechaEnvioLocal.ToString("dd/MM/yyyy HH:mm"))
         .FilaDosColumnas("Origen:", traspaso.SucursalOrigen)
         .FilaDosColumnas("Destino:", traspaso.SucursalDestino)
         .FilaDosColumnas("Enviado por:", traspaso.UsuarioEnvio)
         .FilaDosColumnas("Estado:", traspaso.Estado);

        // Reception date and receiver appear only once they are known, so the same guide serves
        // before and after receipt.
        if (traspaso.FechaRecepcionLocal.HasValue)
        {
            e.FilaDosColumnas("Fecha Recepcion:", traspaso.FechaRecepcionLocal.Value.ToString("dd/MM/yyyy HH:mm"));
        }

        if (!string.IsNullOrWhiteSpace(traspaso.UsuarioRecepcion))
        {
            e.FilaDosColumnas("Recibido por:", traspaso.UsuarioRecepcion);
        }

        // The shipping note is printed on one line when present.
        if (!string.IsNullOrWhiteSpace(traspaso.NotaEnvio))
        {
            e.Linea($"Nota: {traspaso.NotaEnvio}");
        }

        e.Separador('='); 
        e.AlinearCentro()
         .Negrita(true)
         .Linea("MERCANCIA EN TRASLADO")
         .Negrita(false)
         .Separador('-')
         .AlinearIzquierda();

        // Cabecera de tabla simple
        e.Linea($"{"CANT.",-8} {"DESCRIPCION"}");
        // The simple table header above puts "CANT." in an 8-character left-aligned column before
        // the description.
        e.Separador('-');

        // Each row pads quantity plus unit to 8 columns. 2.5 with "kg" gives "2.5 kg  " followed
        // by a space and the description. A blank unit leaves "2.5 " trimmed to "2.5". A longer
        // quantity text pushes the description right; nothing wraps here.
        foreach (var p in traspaso.Partidas)
        {
            string qty = $"{p.Cantidad:0.##} {p.Unidad}".Trim();
            e.Linea($"{qty,-8} {p.Descripcion}");
        }

        // Product and article totals print as given in the DTO and are not recomputed from the
        // rows.
        e.Separador('=')
         .FilaDosColumnas("Total Productos:", traspaso.TotalLineas.ToString())
         .FilaDosColumnas("Total Articulos:", $"{traspaso.TotalArticulos:N2}")
         .Separador('=');

        // Firmas logisticas
        e.AlimentarLineas(1)
         .AlinearCentro()
         .Linea("________________________")
         .Linea("Firma Despacho / Envio")
         .AlimentarLineas(1)
         .Linea("________________________")
         .Linea("Firma Recepcion / Destino");

        // Configured feed and optional cut, with no minimum.
        e.AlimentarLineas(config.LineasEspacioFinal);
        if (config.CortarPapel)
        {
            e.CortarPapel();
        }

        return e.ObtenerBytes();
    }

    /// <summary>
    /// Public wrapper around the shared image utility. The builders call it with the business or
    /// cut logo path, and the logo markers then check the returned path with File.Exists.
    /// </summary>
    public static string ObtenerRutaLogoEfectiva(string? rutaLogo)
    {
        return Nucleo.Utilidades.ManejadorImagenesGalneRen.ObtenerRutaLogoEfectiva(rutaLogo);
    }

    /// <summary>
    /// Formatea y imprime la referencia de pago ajustada al ancho del papel, separando referencia y tarjeta en papel angosto.
    /// </summary>
    private static void ImprimirReferenciaPago(GeneradorEscPos escPos, string referencia, AnchoPapelImpresora anchoPapel)
    {
        // A blank reference prints nothing.
        if (string.IsNullOrWhiteSpace(referencia)) return;

        // The bullet is replaced with a hyphen, so "ref • card" becomes "ref - card", which the
        // narrow-paper split below recognises.
        string refLimpia = referencia.Replace('•', '-').Trim();
        // The enum's integer value is used as the column count for every length check below.
        int ancho = (int)anchoPapel;

        // On paper of 32 columns or fewer, a reference with " - " is split in two. "123456 -
        // ****1234" prints "    REF: 123456" and "    TARJ: ****1234". Only the first two parts
        // are printed.
        if (ancho <= 32 && refLimpia.Contains(" - "))
        {
            var partes = refLimpia.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length >= 2)
            {
                escPos.Linea($"    REF: {partes[0].Trim()}");
                escPos.Linea($"    TARJ: {partes[1].Trim()}");
                return;
            }
        }

        string lineaRef = $"    REF: {refLimpia}";
        // A reference that fits prints on one line with the "    REF: " prefix.
        if (lineaRef.Length <= ancho)
        {
            escPos.Linea(lineaRef);
        }
        else
        {
            // Longer references are word-wrapped. A word that would push the line past the width
            // flushes the current line first. Continuation lines start with nine spaces to line up
            // under the text after "    REF: ". A single word longer than the width is never
            // split, and if it is the first word, "    REF:" prints alone.
            var palabrasRef = refLimpia.Split(' ');
            var sbRef = new StringBuilder("    REF: ");
            foreach (var w in palabrasRef)
            {
                if (sbRef.Length + w.Length + 1 > ancho)
                {
                    escPos.Linea(sbRef.ToString().TrimEnd());
                    sbRef.Clear().Append("         ");
                }
                sbRef.Append(w).Append(' ');
            }
            // The last partial line is printed only if it holds more than the indentation.
            if (sbRef.ToString().Trim().Length > 0)
            {
                escPos.Linea(sbRef.ToString().TrimEnd());
            }
        }
    }

    /// <summary>
    /// Prints an electronic service receipt built inline, not through a static builder. It uses the
    /// Negocio's id and the session's till for configuration, and it has no header or footer
    /// templates.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirComprobanteServicioAsync(
        ServicioTransaccion transaccion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null)
    {
        try
        {
            if (config == null)
            {
                var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocio.NegocioId, _sesion.CajaId);
                config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
            }

            if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
            {
                return ResultadoOperacion<bool>.Exito(true);
            }

            var e = new GeneradorEscPos(config.AnchoPapel);
            // All amounts on this receipt use es-MX currency formatting.
            var culture = CultureInfo.GetCultureInfo("es-MX");

            // This receipt and the sale return receipt send the generator's initialise command
            // first; the other builders do not call it.
            e.Inicializar();

            // Encabezado negocio
            e.AlinearCentro();
            e.Negrita(true);
            e.Linea(negocio.Nombre);
            e.Negrita(false);
            if (!string.IsNullOrWhiteSpace(sucursal.Nombre))
                e.Linea(sucursal.Nombre);
            if (!string.IsNullOrWhiteSpace(sucursal.Direccion))
                e.Linea(sucursal.Direccion);

            e.Separador('=');
            e.Negrita(true);
            // Maps the service type to the title. Any other value prints "SERVICIO ELECTRONICO".
            string titulo = transaccion.TipoServicio switch
            {
                Nucleo.Dominio.Enumeraciones.TipoServicioElectronico.RecargaMovil => "RECARGA ELECTRONICA",
                Nucleo.Dominio.Enumeraciones.TipoServicioElectronico.PagoServicio => "PAGO DE SERVICIO",
                Nucleo.Dominio.Enumeraciones.TipoServicioElectronico.PinDigital => "PIN / TARJETA DIGITAL",
                _ => "SERVICIO ELECTRONICO"
            };
            e.Linea(titulo);
            e.Negrita(false);
            e.Separador('=');

            // Datos del servicio
            e.AlinearIzquierda();
            e.FilaDosColumnas("Operador:", transaccion.Operador);
            e.FilaDosColumnas("Concepto:", transaccion.DescripcionProducto);
            e.FilaDosColumnas("Referencia:", transaccion.ReferenciaDestino);
            e.FilaDosColumnas("Folio Int:", transaccion.FolioInterno);
            // The provider authorisation is printed bold when present; the provider folio row is
            // also optional.
            if (!string.IsNullOrWhiteSpace(transaccion.AutorizacionProveedor))
            {
                e.Negrita(true);
                e.FilaDosColumnas("AUTORIZACION:", transaccion.AutorizacionProveedor);
                e.Negrita(false);
            }
            if (!string.IsNullOrWhiteSpace(transaccion.FolioProveedor))
            {
                e.FilaDosColumnas("Folio Proveedor:", transaccion.FolioProveedor);
            }
            // Creation time is converted from UTC when needed and printed with seconds.
            var fechaLocal = transaccion.CreadoEn.Kind == DateTimeKind.Utc ? transaccion.CreadoEn.ToLocalTime() : transaccion.CreadoEn;
            e.FilaDosColumnas("Fecha y Hora:", fechaLocal.ToString("dd/MM/yyyy HH:mm:ss"));
            e.Separador('-');

            // Importes
            e.FilaDosColumnas("Monto Servicio:", transaccion.MontoPesos.ToString("C2", culture));
            // The store commission row appears only when positive. TOTAL COBRADO prints whatever
            // total the transaction holds.
            if (transaccion.ComisionTiendaPesos > 0m)
                e.FilaDosColumnas("Comision Servicio:", transaccion.ComisionTiendaPesos.ToString("C2", culture));
            e.Separador('=');
            e.Negrita(true);
            e.FilaDosColumnas("TOTAL COBRADO:", transaccion.TotalCobradoPesos.ToString("C2", culture));
            e.Negrita(false);
            e.Separador('-');

            // Forma de pago
            e.FilaDosColumnas("Forma de Pago:", transaccion.FormaPago?.ToUpperInvariant() ?? "EFECTIVO");
            // The payment method above prints upper-case, or "EFECTIVO" when null. The payment
            // reference row appears only when present.
            if (!string.IsNullOrWhiteSpace(transaccion.ReferenciaPago))
                e.FilaDosColumnas("Ref. Pago:", transaccion.ReferenciaPago);

            e.Separador('=');
            e.AlinearCentro();
            e.Linea("Conserve este comprobante para cualquier");
            e.Linea("aclaracion ante la compania prestadora.");

            // A configured feed of zero or less is replaced by 4 lines here.
            e.AlimentarLineas(config.LineasEspacioFinal > 0 ? config.LineasEspacioFinal : 4);

            if (config.CortarPapel)
                e.CortarPapel();

            byte[] bytes = e.ObtenerBytes();
            bool ok = await DespacharBytesAsync(config, bytes, $"Comprobante Servicio {transaccion.FolioInterno}");

            // A failed send becomes Falla with IMPRESORA_NO_DISPONIBLE; a successful one,
            // Exito(true).
            return ok
                ? ResultadoOperacion<bool>.Exito(true)
                : ResultadoOperacion<bool>.Falla($"No se pudo enviar el comprobante a la impresora '{config.NombreOIp}'", "IMPRESORA_NO_DISPONIBLE");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla($"Error de impresion: {ex.Message}", "IMPRESORA_NO_DISPONIBLE");
        }
    }
    /// <summary>
    /// Prints a sale return receipt built inline. Configuration loading and the printer check run
    /// before the try block, so an exception while loading configuration reaches the caller instead
    /// of becoming a Falla.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirTicketDevolucionVentaAsync(
        DtoTicketDevolucionImpresion devolucion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null)
    {
        // Cargar configuración si no fue pasada
        if (config == null)
        {
            var resConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocio.NegocioId, _sesion.CajaId);
            config = resConfig.Datos?.Impresora ?? new ConfiguracionImpresora();
        }

        // A missing printer is reported as success.
        if (config.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(config.NombreOIp))
        {
            return ResultadoOperacion<bool>.Exito(true);
        }

        try
        {
            // Amounts on this receipt use es-MX currency formatting; quantities use "N2" in the
            // current culture.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            var escPos = new GeneradorEscPos(config.AnchoPapel);

            // 1. Comandos de inicialización
            escPos.Inicializar();

            // 2. Encabezado del negocio/sucursal
            escPos.AlinearCentro();
            escPos.Negrita(true);
            escPos.Linea(negocio.Nombre);
            escPos.Negrita(false);
            if (!string.IsNullOrWhiteSpace(sucursal.Nombre))
                escPos.Linea(sucursal.Nombre);
            if (!string.IsNullOrWhiteSpace(sucursal.Direccion))
                escPos.Linea(sucursal.Direccion);
            if (!string.IsNullOrWhiteSpace(sucursal.Telefono))
                escPos.Linea($"Tel: {sucursal.Telefono}");

            escPos.Separador('=');
            escPos.Negrita(true);
            escPos.Linea("COMPROBANTE DE DEVOLUCION");
            escPos.Negrita(false);
            escPos.Separador('=');

            // 3. Datos de la devolución
            escPos.AlinearIzquierda();
            escPos.FilaDosColumnas("Folio Devolucion:", devolucion.FolioDevolucion);
            escPos.FilaDosColumnas("Ticket Original:", devolucion.FolioTicketOriginal);
            escPos.FilaDosColumnas("Caja / Terminal:", devolucion.CajaNombre);
            escPos.FilaDosColumnas("Atendio:", devolucion.CajeroNombre);
            // The client name prints as given, with no walk-in default.
            escPos.FilaDosColumnas("Cliente:", devolucion.ClienteNombre);
            
            var fechaLocal = devolucion.FechaEmision.Kind == DateTimeKind.Utc ? devolucion.FechaEmision.ToLocalTime() : devolucion.FechaEmision;
            escPos.FilaDosColumnas("Fecha y Hora:", fechaLocal.ToString("dd/MM/yyyy HH:mm:ss"));
            // The return reason row appears only when present.
            if (!string.IsNullOrWhiteSpace(devolucion.Motivo))
                escPos.FilaDosColumnas("Motivo:", devolucion.Motivo);
            
            escPos.Separador('-');
            escPos.Negrita(true);
            // A bold heading row names the two columns used by the item rows below.
            escPos.FilaDosColumnas("ARTICULOS DEVUELTOS", "SUBTOTAL");
            escPos.Negrita(false);
            escPos.Separador('-');

            // 4. Partidas
            foreach (var p in devolucion.Partidas)
            {
                // Each item takes two lines: the description, then "quantity x price" against the
                // subtotal. Quantity 2 at 15.5 prints "2.00 x $15.50" and "$31.00".
                escPos.Linea(p.Descripcion);
                string cantPrecio = $"{p.Cantidad:N2} x {p.PrecioUnitario.ToString("C2", culture)}";
                string subtotalStr = p.Subtotal.ToString("C2", culture);
                escPos.FilaDosColumnas(cantPrecio, subtotalStr);
            }

            escPos.Separador('=');
            escPos.Negrita(true);
            escPos.FilaDosColumnas("TOTAL REEMBOLSADO:", devolucion.TotalReembolsado.ToString("C2", culture));
            escPos.Negrita(false);
            escPos.Separador('=');

            escPos.AlinearCentro();
            escPos.AlimentarLineas(2);
            // A single customer signature line, followed by at least 4 feed lines when the
            // configured value is zero or less.
            escPos.Linea("_______________________________");
            escPos.Linea("Firma del Cliente");
            escPos.AlimentarLineas(config.LineasEspacioFinal > 0 ? config.LineasEspacioFinal : 4);

            // 5. Corte
            if (config.CortarPapel)
                escPos.CortarPapel();

            byte[] bytes = escPos.ObtenerBytes();

            // The return folio identifies the spooler document; a failed send becomes Falla with
            // IMPRESORA_NO_DISPONIBLE.
            bool exito = await DespacharBytesAsync(config, bytes, $"Comprobante Devolucion {devolucion.FolioDevolucion}");
            return exito
                ? ResultadoOperacion<bool>.Exito(true)
                : ResultadoOperacion<bool>.Falla($"No se pudo enviar el comprobante a la impresora '{config.NombreOIp}'", "IMPRESORA_NO_DISPONIBLE");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla($"Error de impresion: {ex.Message}", "IMPRESORA_NO_DISPONIBLE");
        }
    }
}
