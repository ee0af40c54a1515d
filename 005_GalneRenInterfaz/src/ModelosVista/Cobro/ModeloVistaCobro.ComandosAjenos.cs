/*
 * Holds the cash-register screen's commands for everything around the sale grid: counter items,
 * scale readings, quick cash movements, price lookups, reprints, bottle and sale returns,
 * catalogue suggestions, barcode entry and the cash, card and credit checkouts. Most flows share
 * one pattern: reset the shared `_alertas` service, fill in its texts and editable fields, show a
 * form, await `OrdenEjecucion.Task`, validate the answers, and then call a repository or service.
 * Anything that changes the lines in `Partidas` ends with `CalcularTotales`, and usually with
 * `AjustarFechaPorPuntoEntradaSecuenciaFactura` and `CerrarSugerencias`, so totals and suggestions
 * follow the grid. Checkouts pass the amounts stored in `_efectivoSeleccionado` and
 * `_cuentaCorrienteSeleccionada` to `ProcesarFinalizacionVentaAsync`, so those fields must be set
 * before the shared cobro flow runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Servicios.Impresion;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Navegacion;
using Serilog;
using Wpf.Ui;
using GalneRen.Interfaz.Servicios;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
{
    /// <summary>
    /// Each `[ObservableProperty]` field gets a generated public property that raises change
    /// notification, and the view binds to those properties. This flag shows the suggestion list
    /// under the entry box; `CerrarSugerencias` and `ReabrirSugerencias` switch it.
    /// </summary>
    [ObservableProperty] private bool _mostrarSugerencias = false;
    [ObservableProperty] private bool _sinResultados = false;
    [ObservableProperty] private bool _esCargandoCatalogo;
    /// <summary>
    /// The price list chosen on screen. Product searches use its `Ud_id` only when
    /// `Diseno.ModoBusqueda` is `PrecioEnLinea`, and pass a null tariff in every other mode.
    /// </summary>
    [ObservableProperty] private ListaPrecio? _tarifaSeleccionada;
    [ObservableProperty] private ObservableCollection<ListaPrecio> _tarifasDisponibles = new();
    [ObservableProperty] private bool _modalPromocionesVisible;
    [ObservableProperty] private string? _categoriaSeleccionadaId;
    /// <summary>
    /// Starts at 5 and keeps that value until something assigns it.
    /// </summary>
    [ObservableProperty] private int _columnasAuto = 5;
    /// <summary>
    /// The layout preferences for the screen. `IvaIncluido` decides how counter items store VAT and
    /// how the price checker shows prices, and `ModoBusqueda` decides how `ProcesarEntradaAsync`
    /// handles typed input.
    /// </summary>
    [ObservableProperty] private DtoPreferenciaDisenoCobro _diseno = new();
    [ObservableProperty] private bool _modalVentasEnEsperaVisible;

    /// <summary>
    /// The service-transaction request being worked on, or null when there is none.
    /// </summary>
    [ObservableProperty]
    private DtoSolicitudTransaccionServicio? _solicitudServicioActiva;

    /// <summary>
    /// Sets the status service to operating mode and logs a manual drawer opening.
    /// `IniciarCobroAsync` awaits this as its first step after the shift check passes.
    /// </summary>
    [RelayCommand]
    private async Task AbrirCajonAsync()
    {
        StatusService.ModoMarcha = MarchaServicio.Operando;
        StatusService.RegistrarNotificacion("Cajón", "Apertura manual registrada (pendiente de conectar driver).");
        await Task.CompletedTask;
    }

    /// <summary>
    /// A null line returns at once. Otherwise it waits for the scale dialog's task, where a null
    /// weight means the reading was cancelled and nothing changes. A real reading is written to
    /// `PesoEnKg` and totals are recalculated, and the notification shows three decimals, so 0.5
    /// shows as 0.500 kg.
    /// </summary>
    [RelayCommand]
    private async Task PesarPartidaSeleccionadaAsync(DtoItemTicket? partida)
    {
        if (partida == null) return;

        StatusService.RegistrarNotificacion("Balanza", "Solicitando peso de la partida seleccionada...");
        var pesador = StatusService.AlertService.MostrarPesajeBalanza();
        var peso = await pesador.Task;
        if (peso == null) return;

        partida.PesoEnKg = peso.Value;
        StatusService.RegistrarNotificacion("Balanza", $"Partida actualizada a {peso.Value:N3} kg.");
        CalcularTotales();
    }

    /// <summary>
    /// Builds a five-field form for a one-off counter item: description, price, optional barcode,
    /// calculation type and VAT rate. The answers come back in that same order by index. The item
    /// is added as a new line and becomes the selected line.
    /// </summary>
    [RelayCommand]
    private async Task AbrirModalArticuloComunAsync()
    {
        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.MensajePrincipal = "Nuevo artículo de mostrador";
        _alertas.SugerenciaNegrita = "Defina descripción, tipo de cálculo y precio unitario.";

        var campos = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Descripción:",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 350
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Precio unitario:",
                Valor = "0",
                TipoEntrada = TipoAccesorioVistaVenta.NumericoSinDecimales,
                LabelFormat = "C2",
                WidthCampo = 150
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Código de barra (OPCIONAL):",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 350
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Tipo de cálculo:",
                Valor = new[] { "Multiplica", "Pesable" },
                IndiceSeleccionado = 0,
                TipoEntrada = TipoAccesorioVistaVenta.ObjetoArray,
                WidthCampo = 180
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "IVA tasa %:",
                Valor = new[] { "0", "10", "21" },
                IndiceSeleccionado = 2,
                TipoEntrada = TipoAccesorioVistaVenta.ObjetoArray,
                WidthCampo = 140
            }
        };

        // The last argument (3) is passed through to the form service as it stands. Execution
        // pauses on `OrdenEjecucion.Task` until the user confirms or cancels the form.
        _alertas.MostrarFormularioPropiedades("Definir Artículo Común", campos, 3);
        var resp = await _alertas.OrdenEjecucion.Task;
        // A null answer or fewer than five values means the form was cancelled, so no line is
        // added.
        if (resp == null || resp.Count < 5) return;

        var descripcion = resp.Count > 0 ? (resp[0] ?? string.Empty).Trim() : string.Empty;
        var codigoBarra = resp.Count > 2 ? (resp[2] ?? string.Empty).Trim() : string.Empty;
        var tipoCalculo = resp.Count > 3 ? (resp[3] ?? "Multiplica").Trim() : "Multiplica";
        var tasaTexto = resp.Count > 4 ? (resp[4] ?? "21").Trim() : "21";

        if (string.IsNullOrWhiteSpace(descripcion))
        {
            StatusService.NotificarAdvertencia("Nombre de artículo requerido", "La operación fue cancelada por no ingresar descripción.");
            return;
        }

        // The price is parsed with the invariant culture, so a dot is the decimal separator. An
        // empty value, text that does not parse, or a price of zero or less stops the flow with a
        // warning.
        if (!decimal.TryParse(resp.Count > 1 ? resp[1] : null, System.Globalization.CultureInfo.InvariantCulture, out var precio) || precio <= 0)
        {
            StatusService.NotificarAdvertencia("Precio inválido", "Ingrese un precio mayor a cero para el artículo común.");
            return;
        }

        // Starts at 21 and keeps that value when the selected rate text does not parse. Commas are
        // turned into dots first, so "10,5" reads as 10.5.
        var tasaIva = 21m;
        if (decimal.TryParse(tasaTexto.Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var tasaParseada))
        {
            tasaIva = tasaParseada;
        }

        // Splits the gross price into net amount and VAT, rounded to four decimals. Example: a
        // price of 121 at 21% gives 121 / 1.21 = 100.0000 net and 21.0000 VAT.
        var precioSinIva = Math.Round(precio / (1m + (tasaIva / 100m)), 4);
        var cuotaIva = Math.Round(precio - precioSinIva, 4);

        // With no barcode the fixed code "9999999999999" is used. "Pesable" (compared
        // case-insensitively) turns off quantity multiplication. When `Diseno.IvaIncluido` is
        // false, rate and VAT are stored as 0 and the base is the full price, while `PrecioSinIva`
        // still holds the computed net amount.
        var partida = new DtoItemTicket
        {
            CodigoBarra = string.IsNullOrWhiteSpace(codigoBarra) ? "9999999999999" : codigoBarra,
            Descripcion = descripcion,
            Cantidad = 1,
            MultiplicaCantidad = !string.Equals(tipoCalculo, "Pesable", StringComparison.OrdinalIgnoreCase),
            TasaIva = Diseno.IvaIncluido ? tasaIva : 0m,
            CuotaIva = Diseno.IvaIncluido ? cuotaIva : 0m,
            BaseImponible = Diseno.IvaIncluido ? precioSinIva : precio,
            PrecioSinIva = precioSinIva,
            PrecioUnitario = precio,
            EsProductoComun = true,
            TipoOperacion = TipoOperacionArticulo.Venta
        };

        Partidas.Add(partida);
        ItemSeleccionado = partida;
        CalcularTotales();
        AjustarFechaPorPuntoEntradaSecuenciaFactura();
        CerrarSugerencias();
    }

    /// <summary>
    /// The function name must be "Egreso" or "Ingreso", with case and surrounding spaces ignored,
    /// so " egreso " becomes "EGRESO". An empty value returns without any message, and any other
    /// text gets a warning. The movement is saved only after the form passes validation.
    /// </summary>
    [RelayCommand]
    private async Task RegistrarMovimientoCajaRapidoAsync(string? tipoFuncion)
    {
        if (string.IsNullOrWhiteSpace(tipoFuncion))
        {
            return;
        }

        var tipo = tipoFuncion.Trim().ToUpperInvariant();
        if (tipo is not ("EGRESO" or "INGRESO"))
        {
            StatusService.NotificarAdvertencia("Función de caja inválida", "Use Egreso o Ingreso de caja.");
            return;
        }

        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.Label = tipo == "EGRESO" ? "Nuevo egreso de caja" : "Nuevo ingreso de caja";

        var campos = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Concepto:",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 350
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Monto:",
                Valor = "0",
                TipoEntrada = TipoAccesorioVistaVenta.NumericoSinDecimales,
                LabelFormat = "C2",
                WidthCampo = 160
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Observaciones (OPCIONAL):",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 350
            }
        };

        var titulo = tipo == "EGRESO" ? "Egreso de caja" : "Ingreso de caja";
        _alertas.MostrarFormularioPropiedades(titulo, campos, 2);
        var resp = await _alertas.OrdenEjecucion.Task;
        // A cancelled form gives null or fewer than three answers. In that case nothing is saved.
        if (resp == null || resp.Count < 3)
        {
            return;
        }

        var concepto = (resp[0] ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(concepto))
        {
            StatusService.NotificarAdvertencia("Concepto requerido", "Debe informar un concepto para el movimiento.");
            return;
        }

        // The amount uses invariant-culture parsing. A missing value, text that does not parse, or
        // a value of zero or less is rejected before the service is called.
        if (!decimal.TryParse(resp[1], System.Globalization.CultureInfo.InvariantCulture, out var monto) || monto <= 0)
        {
            StatusService.NotificarAdvertencia("Monto inválido", "Ingrese un monto mayor a cero.");
            return;
        }

        // The optional remarks are trimmed and passed as an empty string when left blank. The
        // notification below runs only after this call completes, so a failure here ends the
        // command without it.
        await _servicioMovimientosCaja.RegistrarMovimientoRapidoAsync(
            tipo,
            monto,
            concepto,
            (resp[2] ?? string.Empty).Trim());

        StatusService.RegistrarNotificacion(
            "Caja",
            $"{(tipo == "EGRESO" ? "Egreso" : "Ingreso")} registrado por {monto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-ES"))} (Concepto: {concepto})");
    }

    /// <summary>
    /// A lookup-only flow: it searches products by code and optional description, then lists up to
    /// 12 matches in a second alert, and it never adds a line to the sale.
    /// </summary>
    [RelayCommand]
    private async Task AbrirVerificadorPreciosAsync()
    {
        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.MensajePrincipal = "Verificador de precios (modo consulta)";
        _alertas.SugerenciaNegrita = "Escanee o escriba código y descripción para consultar precio sin añadir a la venta.";

        var campos = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Código/QR:",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 350
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Descripción (opcional):",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 350
            }
        };

        _alertas.MostrarFormularioPropiedades("Verificador de precios", campos, 2);
        var resp = await _alertas.OrdenEjecucion.Task;
        if (resp == null || resp.Count < 2)
        {
            return;
        }

        var filtro = (resp[0] ?? string.Empty).Trim();
        var descripcion = (resp[1] ?? string.Empty).Trim();
        // A tariff is passed only in `PrecioEnLinea` mode. In other modes the repository gets a
        // null tariff.
        var resultados = await _repositorioProductos.BuscarParaCobroAsync(
            filtro,
            descripcion,
            tarifaId: Diseno.ModoBusqueda == ModoBusquedaCobro.PrecioEnLinea ? TarifaSeleccionada?.Ud_id : null,
            limite: 12);

        // The alert is reset between the query form and the result display so that no text or
        // fields from the first form remain. The result alert also cannot be cancelled.
        _alertas.ResetearPropiedades();
        _alertas.Cancelable = false;
        _alertas.MensajePrincipal = "Resultado de consulta de precio";

        // With no matches a warning alert is shown and awaited, so the command ends only after the
        // user closes it.
        if (resultados.Count == 0)
        {
            _alertas.SugerenciaNegrita = "No se encontraron artículos para el filtro indicado.";
            _alertas.MostrarAdvertencia();
            await _alertas.OrdenEjecucion.Task;
            return;
        }

        var texto = new StringBuilder();
        foreach (var item in resultados)
        {
            // `Tasa_Iva_1` is treated as a fraction here. With VAT included the stored price is
            // shown as it is. Otherwise it is divided by 1 plus the rate, so 121 at 0.21 shows as
            // 100, and the rate line shows 0.21 × 100 = 21%.
            var precioVisible = Diseno.IvaIncluido
                ? item.PrecioVentaNeto
                : item.PrecioVentaNeto / (1 + item.Tasa_Iva_1);

            texto.AppendLine($"{item.Cb} · {item.Descripcion}");
            texto.AppendLine($"Precio: {precioVisible.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-ES"))} | IVA {(item.Tasa_Iva_1 * 100m):N0}%");
            texto.AppendLine();
        }

        _alertas.SugerenciaNegrita = texto.ToString();
        // The result text goes into `SugerenciaNegrita` and is shown through the QR-capture alert.
        // That alert is awaited so the command finishes when it closes.
        _alertas.MostrarCapturaQr();
        await _alertas.OrdenEjecucion.Task;
    }

    /// <summary>
    /// Lists today's tickets of document type "103", capped at 200. The user picks one from a modal
    /// list, and the chosen ticket is reprinted through `_imprimirTicket`.
    /// </summary>
    [RelayCommand]
    private async Task AbrirHistorialTicketsAsync()
    {
        var hoy = FechaNegocio.HoyLocal();
        var tickets = await _repositorioOperacionesCaja.ListarTicketsPorRangoAsync(hoy, hoy, tipoDocumento: "103", limite: 200);

        if (tickets.Count == 0)
        {
            StatusService.NotificarAdvertencia("Historial", "No se encontraron tickets de venta para hoy.");
            return;
        }

        // Each option starts with "[Ventas_id]" because the selection is read back later by
        // parsing that bracketed id. Example: "[1234] A-001-00000056 | 03/05 10:15 | …" yields
        // 1234. Point of entry and number are zero-padded to 3 and 8 digits.
        var opciones = tickets.Select(item =>
            $"[{item.Ventas_id}] {item.Codigo_Letra}-{item.Punto_Entrada:D3}-{item.Numero_Factura:D8} | {item.Fecha_Factura:dd/MM HH:mm} | {(string.IsNullOrWhiteSpace(item.Dependienta_Emisora) ? "Sin dependienta" : item.Dependienta_Emisora)}").ToArray();

        var dialogo = new DtoCuadroDialogo
        {
            Imagen = TipoIconoAlerta.InformacionMarco,
            MensajePrincipal = "Historial de tickets de hoy",
            MensajeSecundario = "Seleccione un ticket para reimprimir.",
            BotonPrincipal = "Reimprimir",
            BotonSecundario = "Cerrar",
            UsarListBoxResultados = true,
            Plantilla = DtoCuadroDialogo.PlantillaCuadroDialogo.PlantillaBasica,
            Resultados = opciones,
            BotonPrincipalHabilitadoPorDefecto = true,
            Cancelable = true
        };

        var ventana = new Vistas.CuadroDialogoVista(dialogo)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            Title = "Historial de tickets"
        };

        // `ShowDialog` blocks until the dialog closes. Any result other than true, such as closing
        // the window, ends the flow without a message.
        if (ventana.ShowDialog() != true)
        {
            return;
        }

        var indice = dialogo.IndiceBotonPulsado;
        // Only the first button (index 0, "Reimprimir") together with at least one selected row
        // goes on to reprinting. Every other case warns the user.
        if (indice is not 0
            || dialogo.ResultadosSeleccionados is null
            || dialogo.ResultadosSeleccionados.Length == 0)
        {
            StatusService.NotificarAdvertencia("Selección requerida", "Debe seleccionar un ticket antes de reimprimir.");
            return;
        }

        var textoSeleccion = dialogo.ResultadosSeleccionados[0];
        if (!textoSeleccion.StartsWith('['))
        {
            return;
        }

        // The id is the text between the leading '[' and the first ']'. An index of 1 or less
        // means empty brackets such as "[]", and a non-numeric id also returns silently.
        var cierreIndice = textoSeleccion.IndexOf(']');
        if (cierreIndice <= 1)
        {
            return;
        }

        var idTexto = textoSeleccion[1..cierreIndice];
        if (!long.TryParse(idTexto, out var ventasId))
        {
            return;
        }

        // The parsed id is looked up in the same list that built the options, so the reprint uses
        // the ticket object returned by the repository rather than the displayed text.
        var ticket = tickets.FirstOrDefault(item => item.Ventas_id == ventasId);
        if (ticket is null)
        {
            StatusService.NotificarAdvertencia("Ticket no encontrado", "No fue posible recuperar el ticket seleccionado.");
            return;
        }

        var impresion = await _imprimirTicket.ReimprimirDesdeHistorialAsync(ticket);
        // A null print result ends the command silently. A failed result shows its own error
        // message, or a default one when that message is empty.
        if (impresion is null)
        {
            return;
        }

        if (!impresion.Exitosa)
        {
            var detalle = string.IsNullOrWhiteSpace(impresion.MensajeError)
                ? "No se pudo reimprimir el ticket seleccionado."
                : impresion.MensajeError;
            StatusService.NotificarAdvertencia("Reimpresión no completada", detalle);
            return;
        }

        StatusService.RegistrarNotificacion("Historial", $"Ticket #{ticket.Numero_Factura} reimpreso correctamente.");
    }

    [RelayCommand]
    private async Task AbrirModalRecargasAsync()
    {
        await _alertas.MostrarProcesamientoRecargaVirtualAsync();
    }

    /// <summary>
    /// Runs a four-step flow: a search form, a product pick with a leading cancel entry, a check
    /// for a returnable-bottle contract, and a confirmation dialog. Only after all four steps is
    /// the return written through `_repositorioEnvases`.
    /// </summary>
    [RelayCommand]
    private async Task AbrirDevolucionEnvasesAsync()
    {
        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.MensajePrincipal = "Devolución de envases";
        _alertas.SugerenciaNegrita = "Seleccione un artículo envasado y confirme la devolución para registrarla en Stocks_Envases.";

        var campos = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Buscar artículo (código o descripción):",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 420
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Cantidad a devolver:",
                Valor = "1",
                TipoEntrada = TipoAccesorioVistaVenta.NumericoSinDecimales,
                LabelFormat = "N0",
                WidthCampo = 180
            }
        };

        _alertas.MostrarFormularioPropiedades("Registrar devolución de envases", campos, 2);
        var datos = await _alertas.OrdenEjecucion.Task;
        if (datos == null || datos.Count < 2)
        {
            return;
        }

        var filtroArticulo = (datos[0] ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(filtroArticulo))
        {
            StatusService.NotificarAdvertencia("Artículo requerido", "Debe indicar código o descripción para buscar el envase.");
            return;
        }

        // This parse uses the current culture, unlike the invariant parsing of prices elsewhere in
        // this file. Non-numeric text, zero and negative values are rejected.
        if (!decimal.TryParse(datos[1], out var cantidad) || cantidad <= 0)
        {
            StatusService.NotificarAdvertencia("Cantidad inválida", "La cantidad a devolver debe ser mayor a 0.");
            return;
        }

        // The last two arguments (1 and 25) are passed positionally to the repository. At most 25
        // is the limit passed; what 1 means is up to the repository.
        var candidatos = await _repositorioProductos.BuscarParaCobroAsync(filtroArticulo, null, 1, 25);
        if (candidatos.Count == 0)
        {
            StatusService.NotificarAdvertencia("Sin resultados", "No se encontraron artículos que coincidan con el filtro.");
            return;
        }

        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.MensajePrincipal = "Seleccione el artículo";
        _alertas.SugerenciaNegrita = "Elija el envase a devolver.";

        // "(Cancelar selección)" is put at index 0, which moves every product to its list position
        // plus one. That is why the default index is 1 (the first product) and why the chosen
        // index is reduced by one below.
        var opcionesListado = candidatos
            .Select(item => $"{item.Cb} · {item.Descripcion}")
            .Prepend("(Cancelar selección)")
            .ToArray();

        var camposSeleccion = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Artículo:",
                Valor = opcionesListado,
                IndiceSeleccionado = 1,
                TipoEntrada = TipoAccesorioVistaVenta.ObjetoArray,
                WidthCampo = 500
            }
        };

        _alertas.MostrarFormularioPropiedades("Artículos disponibles", camposSeleccion, 1);
        var seleccion = await _alertas.OrdenEjecucion.Task;
        if (seleccion == null || seleccion.Count == 0)
        {
            return;
        }

        // The index comes from the alert's per-field selection map for field 0. A missing entry
        // gives -1. Index 0 (the cancel entry), a negative index, or one past the end all count as
        // a cancelled return.
        var indiceSeleccion = _alertas.IndiceSeleccionadoPorCampo.TryGetValue(0, out var idx) ? idx : -1;
        if (indiceSeleccion <= 0 || indiceSeleccion - 1 >= candidatos.Count)
        {
            StatusService.NotificarAdvertencia("Devolución cancelada", "No se seleccionó ningún artículo.");
            return;
        }

        var articulo = candidatos[indiceSeleccion - 1];
        // Only articles with a contract from `ObtenerContratoPorArticuloAsync` can be returned. A
        // null contract means the article is not set up as a returnable bottle.
        var contrato = await _repositorioEnvases.ObtenerContratoPorArticuloAsync(articulo.Cb);
        if (contrato == null)
        {
            StatusService.NotificarAdvertencia(
                "Artículo no retornable",
                $"El artículo {articulo.Cb} no está configurado como envase retornable.");
            return;
        }

        // The quantity is rounded to a whole number, with halves rounded away from zero, so 2.5
        // becomes 3 and 2.4 becomes 2. That whole number is what the dialog shows and what gets
        // recorded.
        var cantidadEntera = (int)Math.Round(cantidad, MidpointRounding.AwayFromZero);
        var dialogo = new DtoCuadroDialogo
        {
            Imagen = TipoIconoAlerta.Pregunta,
            MensajePrincipal = "Confirmar devolución de envases",
            MensajeSecundario = $"Artículo: {articulo.Descripcion}\nCódigo: {articulo.Cb}\nCantidad: {articulo.Unidades ?? 1,1:N2}\nDevolución a registrar: {cantidadEntera}",
            BotonPrincipal = "Confirmar",
            BotonSecundario = "Cancelar",
            BotonPrincipalHabilitadoPorDefecto = true,
            Cancelable = true
        };

        var ventana = new Vistas.CuadroDialogoVista(dialogo)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            Title = "Confirmación",
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight
        };

        // Counts as confirmed only when the dialog returns true and the first button ("Confirmar")
        // was pressed.
        var confirmado = ventana.ShowDialog() == true && dialogo.IndiceBotonPulsado == 0;
        if (!confirmado)
        {
            return;
        }

        // A repository failure is logged with the article code and shown in an error alert, so the
        // exception ends here and does not leave the command.
        try
        {
            await _repositorioEnvases.RegistrarDevolucionAsync(articulo.Cb, cantidadEntera);
            StatusService.NotificarExito("Devolución registrada", $"Se registraron {cantidadEntera} envase(s) para {articulo.Descripcion}.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "No se pudo registrar la devolución de envases para {Articulo}", articulo.Cb);
            await _alertas.MostrarErrorAsync("Error al registrar devolución", ex.Message, true);
        }
    }

    /// <summary>
    /// Runs a return against a past sale in three forms: ticket search over a chosen number of days
    /// back, a pick of the ticket, and a pick of one line with a quantity. After a confirmation
    /// dialog, the return is recorded through `_servicioMovimientosCaja`.
    /// </summary>
    [RelayCommand]
    private async Task AbrirDevolucionVentaAsync()
    {
        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.MensajePrincipal = "Devolución de venta";
        _alertas.SugerenciaNegrita = "Busque el ticket original por fecha, n.º o referencia interna.";

        var campos = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Buscar (n.º ticket/ref):",
                Valor = string.Empty,
                TipoEntrada = TipoAccesorioVistaVenta.Texto,
                WidthCampo = 420
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Rango días atrás:",
                Valor = new[] { "1", "3", "7", "15", "30" },
                IndiceSeleccionado = 2,
                TipoEntrada = TipoAccesorioVistaVenta.ObjetoArray,
                WidthCampo = 120
            }
        };

        _alertas.MostrarFormularioPropiedades("Consultar ticket de devolución", campos, 2);
        var filtro = await _alertas.OrdenEjecucion.Task;
        if (filtro == null || filtro.Count < 2)
        {
            return;
        }

        var texto = (filtro[0] ?? string.Empty).Trim();
        // Only the text before the first ':' is read as the day count. An empty answer defaults to
        // "7", and text that does not parse or a value of zero or less also falls back to 7 days.
        var diasAtras = filtro[1] is { Length: > 0 } diasTexto
            ? diasTexto.Split(':')[0].Trim()
            : "7";

        if (!int.TryParse(diasAtras, out var dias) || dias <= 0)
        {
            dias = 7;
        }

        // The search covers the range from today minus the chosen days up to today, both taken
        // from `FechaNegocio.HoyLocal`. Example: 7 days on the 10th searches from the 3rd to the
        // 10th.
        var tickets = await _servicioMovimientosCaja.BuscarTicketsDevolucionAsync(texto, FechaNegocio.HoyLocal().AddDays(-dias), FechaNegocio.HoyLocal());

        if (tickets.Count == 0)
        {
            StatusService.NotificarAdvertencia("Sin resultados", "No se encontraron tickets para devolución.");
            return;
        }

        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.MensajePrincipal = "Seleccione el ticket original";

        var opciones = tickets.Select(item =>
            $"[{item.Ventas_id}] {item.Codigo_Letra}-{item.Punto_Entrada:D3}-{item.Numero_Factura:D8} | {item.Fecha_Factura:dd/MM/yyyy HH:mm} | {(string.IsNullOrWhiteSpace(item.Dependienta_Emisora) ? "Sin dependienta" : item.Dependienta_Emisora)}").ToArray();

        var camposSeleccion = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Ticket:",
                Valor = opciones,
                IndiceSeleccionado = 0,
                TipoEntrada = TipoAccesorioVistaVenta.ObjetoArray,
                WidthCampo = 520
            }
        };

        _alertas.MostrarFormularioPropiedades("Resultados de búsqueda", camposSeleccion, 1);
        var seleccion = await _alertas.OrdenEjecucion.Task;
        if (seleccion == null || seleccion.Count == 0)
        {
            return;
        }

        // This list has no cancel entry, so the selected index maps straight to `tickets`. Only
        // indexes outside 0..Count-1 are treated as a cancelled selection.
        var indiceSeleccion = _alertas.IndiceSeleccionadoPorCampo.TryGetValue(0, out var idx) ? idx : -1;
        if (indiceSeleccion < 0 || indiceSeleccion >= tickets.Count)
        {
            StatusService.NotificarAdvertencia("Selección cancelada", "No se seleccionó un ticket para el registro de devolución.");
            return;
        }

        var ticketOrigen = tickets[indiceSeleccion];
        var lineas = await _servicioMovimientosCaja.ListarLineasDevolucionAsync(ticketOrigen.Ventas_id);
        if (lineas.Count == 0)
        {
            StatusService.NotificarAdvertencia("Sin líneas", "El ticket no contiene líneas de venta devolvibles.");
            return;
        }

        _alertas.ResetearPropiedades();
        _alertas.Cancelable = true;
        _alertas.MensajePrincipal = $"Ticket {ticketOrigen.Numero_Factura:D8}";
        _alertas.SugerenciaNegrita = "Indique líneas y cantidades a devolver.";

        // Each line option shows its order number, description, quantity and unit price with two
        // decimals. The index picked in this list is the same index used in `lineas`.
        var opcionesLineas = lineas.Select(l =>
            $"[{l.Orden}] {l.Descripcion} · {l.Cantidad:N2} x {l.Precio_Unitario:N2}").ToArray();

        var camposDevolucion = new[]
        {
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Línea a devolver:",
                Valor = opcionesLineas,
                IndiceSeleccionado = 0,
                TipoEntrada = TipoAccesorioVistaVenta.ObjetoArray,
                WidthCampo = 520
            },
            new DtoPropiedadEditableVenta
            {
                Descripcion = "Cantidad a reintegrar:",
                Valor = "1",
                TipoEntrada = TipoAccesorioVistaVenta.NumericoSinDecimales,
                LabelFormat = "N2",
                WidthCampo = 120
            }
        };

        _alertas.MostrarFormularioPropiedades("Devolución de línea", camposDevolucion, 2);
        var respDevol = await _alertas.OrdenEjecucion.Task;
        if (respDevol == null || respDevol.Count == 0)
        {
            return;
        }

        if (!_alertas.IndiceSeleccionadoPorCampo.TryGetValue(0, out var idxLinea) || idxLinea < 0 || idxLinea >= lineas.Count)
        {
            StatusService.NotificarAdvertencia("Operación cancelada", "No se seleccionó una línea a devolver.");
            return;
        }

        var linea = lineas[idxLinea];
        // When the second answer is missing or does not parse (current culture), the quantity
        // falls back to 1. Only a parsed value of zero or less triggers the warning that follows.
        var cantidad = respDevol.Count > 1 && decimal.TryParse(respDevol[1], out var cant)
            ? cant
            : 1m;

        if (cantidad <= 0)
        {
            StatusService.NotificarAdvertencia("Cantidad inválida", "La cantidad a devolver debe ser mayor que 0.");
            return;
        }

        var dialogo = new DtoCuadroDialogo
        {
            Imagen = TipoIconoAlerta.Pregunta,
            MensajePrincipal = "Confirmar devolución de venta",
            MensajeSecundario = $"Ticket: {ticketOrigen.Numero_Factura:D8}\nLínea: {linea.Orden} - {linea.Descripcion}\nCantidad: {cantidad:N2}",
            BotonPrincipal = "Confirmar",
            BotonSecundario = "Cancelar",
            BotonPrincipalHabilitadoPorDefecto = true,
            Cancelable = true
        };

        var ventana = new Vistas.CuadroDialogoVista(dialogo)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            Title = "Confirmación",
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight
        };

        // Both a dialog result other than true and any button other than the first end the flow,
        // and nothing is recorded.
        if (ventana.ShowDialog() != true || dialogo.IndiceBotonPulsado != 0)
        {
            return;
        }

        await _servicioMovimientosCaja.RegistrarDevolucionVentaAsync(ticketOrigen, linea, cantidad);

        StatusService.NotificarExito(
            "Devolución registrada",
            $"Se registró devolución para {linea.Descripcion} en ticket #{ticketOrigen.Numero_Factura:D8}.");
    }

    /// <summary>
    /// When a price engine is set, the product's net price is replaced by the engine's unit price.
    /// A unit price of exactly 0 falls back to `ElegirPrecioBasePorPrioridad`. The product object
    /// is changed in place before it is added as a line.
    /// </summary>
    [RelayCommand]
    private async Task SeleccionarSugerenciaAsync(DtoProductoCatalogo? producto)
    {
        if (producto == null) return;

        // Usar el motor de precios si está disponible (respeta multiplicador y excepciones)
        if (_servicioMotorPrecios != null)
        {
            var motor = await _servicioMotorPrecios.CalcularPrecioAsync(producto.Cb);
            producto.PrecioVentaNeto = motor.PrecioUnitario == 0m
                ? ElegirPrecioBasePorPrioridad(producto)
                : motor.PrecioUnitario;
        }

        AgregarPartidaDesdeCatalogo(producto);
        CerrarSugerencias();
    }

    /// <summary>
    /// Hides the list, empties it and drops the selection. Because the list is emptied, a later
    /// `ReabrirSugerencias` stays hidden until a new search fills it again.
    /// </summary>
    [RelayCommand]
    private void CerrarSugerencias()
    {
        MostrarSugerencias = false;
        Sugerencias.Clear();
        SugerenciaSeleccionada = null;
    }

    [RelayCommand]
    private void ReabrirSugerencias()
    {
        // Shows the list again only when there are suggestions left, so it never opens an empty
        // list.
        MostrarSugerencias = Sugerencias.Count > 0;
    }

    [RelayCommand]
    private async Task SeleccionarCategoriaCobroAsync(string? idCategoria)
    {
        // A null category id is passed on as an empty string.
        await CargarCategoriaCatalogoAsync(idCategoria ?? string.Empty);
    }

    [RelayCommand]
    private async Task CargarProductosDemoAsync()
    {
        await CargarProductosIniciales();
    }

    [RelayCommand]
    private void CerrarAlerta() => _alertas.CerrarAlerta();

    /// <summary>
    /// Cancels the token source of the success-summary display, if there is one, before hiding the
    /// summary.
    /// </summary>
    [RelayCommand]
    private void CerrarResumenCobro()
    {
        _ctsResumenCobro?.Cancel();
        MostrarResumenCobroExitoso = false;
    }

    /// <summary>
    /// The shared checkout flow. It requires lines and an open shift, then shows the
    /// finishing-options modal and finalizes the sale with the stored cash and current-account
    /// amounts. After that it either goes to the main menu or clears the sale. Any exception in the
    /// awaited steps ends in an error dialog.
    /// </summary>
    [RelayCommand]
    private async Task IniciarCobroAsync()
    {
        try
        {
            if (Partidas.Count == 0) return;

            Log.Information("ModeloVistaCobro: Iniciando proceso de cobro para total {Total}", TotalDocumento);

            // GATE: Verificar que el turno esté abierto
            if (_sesion.TurnoActualId == 0)
            {
                StatusService.NotificarAdvertencia(
                    "Turno Cerrado",
                    "Para registrar una venta necesita un turno activo. Por favor, abra un turno primero.");
                
                Log.Information("ModeloVistaCobro: Bloqueado. No hay turno activo.");

                return;
            }
            
            // Abrir Cajón de inmediato (UX Optimista)
            await AbrirCajonAsync();

            // 1. Preparar Modal de Opciones
            _alertas.ResetearPropiedades();
            _alertas.Label = "Opciones de Finalización";
            
            _alertas.ImagenMostrada = TipoIconoAlerta.Caja;
            _alertas.MensajePrincipal = "Pendientes de la Venta";
            _alertas.SugerenciaNegrita = "Seleccione qué desea realizar a continuación:";

            // Opciones
            var opcionFinalizar = "Finalizar - Terminar venta y salir";
            var opcionMasArticulos = "Finalizar - Agregar artículos sin nombrar cliente";
            var opcionNombrar = "Finalizar - Nombrar cliente (Tarjeta?)";
            var opcionCamara = "Finalizar - Leer documento con Cámara";
            
            // The four option texts are also used after the sale to decide the next action by
            // substring, so changing their wording changes which branch runs.
            _alertas.OpcionesDeFinalizar = [opcionFinalizar, opcionMasArticulos, opcionNombrar, opcionCamara];
            _alertas.OpcionConsiderada = 0; // Default: Finalizar

            _alertas.ZonaOpciones(true);
            _alertas.Cancelable = true; // Permitir volver atrás
            _alertas.BtnPrincipal = "Continuar";
            _alertas.BtnSecundario = "Cancelar";
            _alertas.BtnDerecho = "";

            // Mostrar y esperar
            _alertas.MostrarAceptacion();
            // A null response or the secondary button ("Cancelar") cancels the checkout before
            // anything is saved.
            var resp = await _alertas.OrdenEjecucion.Task;

            // Si cancelaron o cerraron
            if (resp == null || resp.ButtonResult == Wpf.Ui.Controls.ContentDialogResult.Secondary)
            {
                Log.Information("ModeloVistaCobro: Proceso de cobro cancelado por el usuario");
                return;
            }

            // ?? ABRIR CAJÓN (Ahora sí, tras confirmación)
            _ = _servicioCajon.AbrirAsync(); // Fire & Forget

            // When the response has no matched label, the first option ("…salir") is used, which
            // sends the user to the main menu.
            string seleccion = resp.MatchLabel ?? opcionFinalizar;
            var cambio = MostrarResumenCobroExitoso ? TotalDocumento : 0m;
             
            // The total is passed both as the amount due and as the amount paid, with payment
            // method "Efectivo". The last two arguments are the cash and current-account amounts
            // that the calling command stored in the fields.
            await ProcesarFinalizacionVentaAsync(
                TotalDocumento,
                TotalDocumento,
                cambio,
                "Efectivo",
                _efectivoSeleccionado,
                _cuentaCorrienteSeleccionada);

            Log.Information("ModeloVistaCobro: Proceso de cobro completado exitosamente");

            // 3. Acciones Post-Venta
            if (seleccion.Contains("salir", StringComparison.OrdinalIgnoreCase))
            {
                // Salir al menú principal
                 await _navegacion.IrMenuPrincipal();
            }
            else if (seleccion.Contains("artículos"))
            {
                // PantallaLista para siguiente
                LimpiarVentaActual();
            }
            else if (seleccion.Contains("Nombrar"))
            {
                LimpiarVentaActual();
            }
            else if (seleccion.Contains("Cámara"))
            {
                 LimpiarVentaActual();
            }
        }
        catch (Exception ex)
        {
            // The error is logged with its exception, then shown in a modal dialog owned by the
            // main window that includes the exception message.
            Log.Error(ex, "ModeloVistaCobro: Error durante el proceso de cobro");
            
            // Mostrar mensaje de error al usuario
            var dialogo = new DtoCuadroDialogo
            {
                MensajePrincipal = "Error al procesar el cobro",
                MensajeSecundario = $"No se pudo completar la venta.\n\nDetalle: {ex.Message}",
                Imagen = TipoIconoAlerta.Error,
                BotonPrincipal = "Aceptar"
            };
            var vistaDialogo = new Vistas.CuadroDialogoVista(dialogo)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                Title = "Error en Cobro"
            };
            vistaDialogo.ShowDialog();
        }
    }

    /// <summary>
    /// Sets cash to the full total and the current account to 0 before the shared flow reads these
    /// fields. It also broadcasts the total under "Mensaje_vista_cobro_total" to any registered
    /// listeners.
    /// </summary>
    [RelayCommand]
    private async Task IniciarCobroEfectivoAsync()
    {
        if (Partidas.Count == 0) return;

        _efectivoSeleccionado = TotalDocumento;
        _cuentaCorrienteSeleccionada = 0m;

        var mensaje = new EnviaMensajeEntreVm("Cobro_VistaCobro", "Cobro_VistaCobro", "CobroTotal", TotalDocumento);
        MessagingCenter.Send(this, "Mensaje_vista_cobro_total", mensaje);

        await IniciarCobroAsync();
    }

    /// <summary>
    /// Finalizes directly as "Tarjeta", with nothing recorded as paid in cash and no options modal.
    /// It then clears the sale and returns to the main menu.
    /// </summary>
    [RelayCommand]
    private async Task IniciarCobroTarjetaAsync()
    {
        if (Partidas.Count == 0) return;

        _efectivoSeleccionado = 0m;
        _cuentaCorrienteSeleccionada = 0m;

        await ProcesarFinalizacionVentaAsync(
            TotalDocumento,
            0m,
            0m,
            "Tarjeta",
            0m,
            0m);

        LimpiarVentaActual();
        await _navegacion.IrMenuPrincipal();
    }

    /// <summary>
    /// Finalizes as "Credito", with the whole total in the sixth argument, the same position that
    /// carries the current-account amount in the cash flow. It then clears the sale and navigates
    /// to the main menu.
    /// </summary>
    [RelayCommand]
    private async Task IniciarCobroCreditoAsync()
    {
        if (Partidas.Count == 0) return;

        _efectivoSeleccionado = 0m;
        _cuentaCorrienteSeleccionada = 0m;

        await ProcesarFinalizacionVentaAsync(
            TotalDocumento,
            0m,
            0m,
            "Credito",
            0m,
            TotalDocumento);

        LimpiarVentaActual();
        await _navegacion.IrMenuPrincipal();
    }

    /// <summary>
    /// Prints the pending cobro ticket. A failed result keeps the print modal open and the sale in
    /// place, so the user can retry or skip. A null result is treated like success and closes the
    /// modal and clears the sale.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmarImpresionTicketAsync()
    {
        if (TicketParaImpresion == null)
        {
            return;
        }

        var resultadoImpresion = await _imprimirTicket.ImprimirYRecalcularDesdeTicketCobroRealAsync(TicketParaImpresion);
        if (resultadoImpresion != null && !resultadoImpresion.Exitosa)
        {
            StatusService.NotificarAdvertencia(
                "Impresión no completada",
                resultadoImpresion.MensajeError ?? "No se pudo imprimir el ticket cobrado.");
            return;
        }

        CerrarModalImpresionTicket();
        LimpiarVentaActual();
    }

    /// <summary>
    /// Closes the print modal and clears the sale without printing.
    /// </summary>
    [RelayCommand]
    private void OmitirImpresionTicket()
    {
        CerrarModalImpresionTicket();
        LimpiarVentaActual();
    }

    /// <summary>
    /// Sets `EsTurnoCerrado` from the session's current shift id, where a value above 0 means a
    /// shift is open. It reports the result as a success or warning notification, and any exception
    /// is only written to debug output.
    /// </summary>
    [RelayCommand]
    private async Task VerificarEstadoTurnoAsync()
    {
        try
        {
            // Verificar si hay un turno abierto usando el ServicioSesionCaja
            if (_sesion.TurnoActualId > 0)
            {
                // Hay turno activo
                EsTurnoCerrado = false;
                System.Diagnostics.Debug.WriteLine($"? Turno abierto - ID: {_sesion.TurnoActualId}");
                
                StatusService.NotificarExito(
                    "Turno Abierto", 
                    $"Turno #{_sesion.TurnoActualId} activo desde {_sesion.FechaAperturaTurno:dd/MM/yyyy HH:mm}");
            }
            else
            {
                // No hay turno abierto
                EsTurnoCerrado = true;
                System.Diagnostics.Debug.WriteLine("? No hay turno abierto");
                
                StatusService.NotificarAdvertencia(
                    "?? Sin Turno Activo",
                    "Para realizar ventas, primero debe abrir un turno usando F8. Las ventas sin turno no se guardarán al cobrar.");
            }
            
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"? Error al verificar estado del turno: {ex.Message}");
        }
    }

    /// <summary>
    /// Only posts a notification and a debug line. No shift is opened here.
    /// </summary>
    [RelayCommand]
    private void AbrirTurno()
    {
        StatusService.RegistrarNotificacion("Turno", "Función de apertura se implementará con el Vista de Gestión");
        System.Diagnostics.Debug.WriteLine("Iniciando proceso de apertura de turno...");
    }

    /// <summary>
    /// Handles what the user enters in the code/text box. Empty input only reports the shift
    /// status. In catalogue mode the catalogue is filtered. In every other mode a product is
    /// resolved, priced, checked against quantity promotions, and then either merged into an
    /// existing line or added as a new one.
    /// </summary>
    [RelayCommand]
    private async Task ProcesarEntradaAsync()
    {
        if (string.IsNullOrWhiteSpace(CodigoOTexto))
        {
            await VerificarEstadoTurnoAsync();
            return;
        }

        var filtro = CodigoOTexto.Trim();

        // Catalogue mode filters the catalogue view instead of adding a line, and it closes the
        // cart. It returns before `CodigoOTexto` is cleared, so the filter text stays in the box.
        if (Diseno.ModoBusqueda == ModoBusquedaCobro.Catalogo)
        {
            await AplicarFiltroCatalogoAsync(filtro, true);
            CarritoAbierto = false;
            FiltrarVistaAlCatalogoCommand.Execute(null);
            return;
        }

        var producto = await BuscarProductoPorFiltroAsync(filtro);

        if (producto == null)
        {
            // When the direct lookup finds nothing, a wider search runs. One match is used as the
            // product. Several matches fill the suggestion list and return early, keeping the
            // typed text. No match leaves the product null, and the flow ends with a debug
            // message.
            var resultados = await _repositorioProductos.BuscarParaCobroAsync(
                filtro,
                tarifaId: Diseno.ModoBusqueda == ModoBusquedaCobro.PrecioEnLinea ? TarifaSeleccionada?.Ud_id : null);

            if (resultados.Count == 1)
            {
                producto = resultados[0];
            }
            else if (resultados.Count > 1)
            {
                Sugerencias = resultados;
                MostrarSugerencias = true;
                System.Diagnostics.Debug.WriteLine($"{resultados.Count} productos encontrados para '{filtro}'. Mostrando lista.");
                return;
            }
        }

        if (producto != null)
        {
            // Same pricing rule as when a suggestion is picked: the engine's unit price wins
            // unless it is 0, in which case the base price is chosen by priority.
            if (_servicioMotorPrecios != null)
            {
                var motor = await _servicioMotorPrecios.CalcularPrecioAsync(producto.Cb);
                producto.PrecioVentaNeto = motor.PrecioUnitario == 0m
                    ? ElegirPrecioBasePorPrioridad(producto)
                    : motor.PrecioUnitario;
            }

            // PRECHECK DE PROMOCIÓN ANTENCIPADA (PreFiltro mejorado UNION/IN ALL):
            // Verificar si esta línea entrará en alguna promoción (articulada o genérica)
            if (StatusService.PreciarAutoPromociones && _repositorioPromociones != null)
            {
                // Collects the distinct promotion ids already applied to lines, keeping only
                // positive ids. `idsYaEvaluados` starts as a copy of that list and gains every
                // candidate rejected below, and the list is passed to each later repository call.
                var idsYaContabilizados = Partidas
                    .Where(p => p.PromocionAplicadaId > 0)
                    .Select(p => (int)p.PromocionAplicadaId!.Value)
                    .Distinct()
                    .ToList();

                var idsYaEvaluados = idsYaContabilizados.ToList();

                // The loop ends in one of two ways: when the repository returns no candidate, or
                // when the simulated extra unit would trigger a promotion. In the second case a
                // deferred line is added and the method returns.
                while (true)
                {
                    // ¿Existe promoción que agregue la cantidad necesaria para superar un umbral?
                    var promoCandidata = await _repositorioPromociones
                        .ObtenerMejorPromoPorCantidadAsync(
                            producto.Cb,
                            producto.IdFamilia.GetValueOrDefault(),
                            producto.IdCategoria.GetValueOrDefault(),
                            producto.IdDepartamento.GetValueOrDefault(),
                            idsYaContabilizados,
                            idsYaEvaluados);

                    if (promoCandidata == null)
                    {
                        break;
                    }

                    // The engine evaluates the current promotions plus the candidate, so the
                    // engine can report the pieces still missing for the candidate without
                    // changing the applied set.
                    var idsYaContabilizadosHipoteticos = idsYaContabilizados
                        .Concat([promoCandidata.Id])
                        .Distinct()
                        .ToList();

                    var resultadoMotor = await _repositorioMotorPromociones.EvaluarAsync(idsYaContabilizadosHipoteticos);
                    var idsRequeridos = promoCandidata.Detalles
                        .Where(detalle => detalle.EsRequerida == 1)
                        .Select(detalle => detalle.Articulo)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Keeps only PENDIENTE details of this candidate with pieces above 0 and with
                    // articles the candidate marks as required (`EsRequerida == 1`). The pieces
                    // are then summed per article, matching codes case-insensitively.
                    var demandaPendiente = resultadoMotor.AplicadasDetalle
                        .Where(detalle => detalle.Estado == "PENDIENTE" && detalle.Piezas > 0)
                        .Where(detalle => detalle.IdPromocion == promoCandidata.Id)
                        .Where(detalle => idsRequeridos.Contains(detalle.Articulo))
                        .GroupBy(detalle => detalle.Articulo, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(grupo => grupo.Key, grupo => grupo.Sum(d => d.Piezas));

                    var pendientesPromocionables = Partidas
                        .Where(item => string.Equals(item.CodigoBarra, producto.Cb, StringComparison.OrdinalIgnoreCase))
                        .Where(item => item.MultiplicaCantidad && !item.EsProductoComun)
                        .Where(item => item.PromocionAplicadaId == null || item.PromocionAplicadaId <= 0)
                        .ToList();

                    // Each line of this product that multiplies quantity, is not a counter item
                    // and has no promotion applied gets the pending piece count, or null when the
                    // count is 0 or below. Example: 2 pending pieces give 2, and no pending entry
                    // gives null.
                    foreach (var item in pendientesPromocionables)
                    {
                        demandaPendiente.TryGetValue(item.CodigoBarra, out var piezasPendientes);
                        item.UnidadesParaPromocion = piezasPendientes <= 0
                            ? null
                            : (int)piezasPendientes;
                    }

                    // Simular cantidad hipotética
                    var cantidadActual = Partidas.Where(x => string.Equals(x.CodigoBarra, producto.Cb, StringComparison.OrdinalIgnoreCase))
                                                 .Sum(x => x.Cantidad > 0 ? x.Cantidad : 1.0m);
                    var cantidadHipotetica = cantidadActual + 1.0m; // El que estamos por sumar

                    // Evaluar si esta cantidad hipotética supera algún umbral en el motor nativo
                    var evaluacionHipotetica = await _repositorioMotorPromociones.EvaluarAsync(idsYaContabilizados, producto.Cb, cantidadHipotetica);
                    // `SeleccionarPromocion` picks from the engine's evaluation for that extra
                    // quantity. A non-null applied promotion means one more unit crosses a
                    // threshold.
                    var decisionHipotetica = _motorDeliberacion.SeleccionarPromocion(evaluacionHipotetica);
                    
                    if (decisionHipotetica.PromocionAplicada != null)
                    {
                        // Retrasar ya que ahora sí se ajustaría un umbral
                        var partidaDiferida = new DtoItemTicket
                        {
                            CodigoBarra = producto.Cb,
                            Descripcion = producto.Descripcion,
                            Cantidad = 0,
                            MultiplicaCantidad = true,
                            PuntoDeEntradaProductoId = idsYaContabilizados.LastOrDefault()
                        };
                        Partidas.Add(partidaDiferida);
                        System.Diagnostics.Debug.WriteLine($"[Pre-ventas Contextual] Prepromoción encajada. Se pasa a multiplicar gracias al umbral adicionado: {producto.Descripcion}");
                        ItemSeleccionado = partidaDiferida;
                        CalcularTotales();
                        AjustarFechaPorPuntoEntradaSecuenciaFactura();
                        CerrarSugerencias();
                        CodigoOTexto = string.Empty;
                        return;
                    }

                    // The rejected candidate is recorded so the next repository call receives it
                    // among the evaluated ids.
                    idsYaEvaluados.Add(promoCandidata.Id);
                }
            }
            
            // Uses exact, case-sensitive code equality to find the first existing line and adds
            // one unit to it. That line keeps its price and other fields as they were.
            var existente = Partidas.FirstOrDefault(p => p.CodigoBarra == producto.Cb);
            if (existente != null)
            {
                // Incrementar Cantidad (Peso?)
                // Defecto +1 unidad
                existente.Cantidad += 1.0m; 
            }
            else
            {
                // Tax rates arrive as fractions and are stored as percentages (×100), so 0.21
                // becomes 21. A missing article type defaults to "ALM".
                var item = new DtoItemTicket
                {
                    CodigoBarra = producto.Cb,
                    Descripcion = producto.Descripcion,
                    Cantidad = 1.0m,
                    EsGenerico = producto.EsGenerico,
                    Ptv_id = producto.Ptv_id,
                    MultiplicaCantidad = true,
                    TasaIva = producto.Tasa_Iva_1 * 100,
                    PorcentajeIva2 = producto.Tasa_Iva_2 * 100,
                    PorcentajeIva3 = producto.Tasa_Iva_3 * 100,
                    TasaRe = producto.Tasa_RE * 100,
                    CuotaRe = producto.Cuota_RE,
                    Tipo = producto.TipoArticulo ?? "ALM",
                    BaseImponible = producto.PrecioVentaNeto,
                    TasaIvaComun = producto.Tasa_Iva_1 * 100,
                    PorcentajeIva2Comun = producto.Tasa_Iva_2 * 100,
                    PorcentajeIva3Comun = producto.Tasa_Iva_3 * 100
                };
                
                // The contextual price is applied before the line enters `Partidas`, so the line
                // appears in the grid with its final price.
                await AplicarPrecioContextualPartidaAsync(item, producto.Cb);
                
                Partidas.Add(item);
            }

            // Sincronizar precios y totales según el motor de promociones (opcional) tras adicionar el nuevo ítem
            CalcularTotales();
            AjustarFechaPorPuntoEntradaSecuenciaFactura();

            CerrarSugerencias();

            // Mostrar la última línea y clarificar selección
            ItemSeleccionado = Partidas.LastOrDefault();

            System.Diagnostics.Debug.WriteLine($"Producto añadido: {producto.Cb} - {producto.Descripcion} - PVP: {producto.PrecioVentaNeto:C2}");
        }
        else
        {
             System.Diagnostics.Debug.WriteLine($"Producto no encontrado: {filtro}");
        }

        // Reached after a line was added or after no product was found. In both cases the entry
        // box is emptied for the next scan.
        CodigoOTexto = string.Empty;
    }

    /// <summary>
    /// Adds a catalogue product as it is, without the price engine or the promotion pre-check, and
    /// then closes the suggestions.
    /// </summary>
    [RelayCommand]
    private void AgregarProductoRapido(DtoProductoCatalogo? producto)
    {
        if (producto == null)
        {
            return;
        }

        AgregarPartidaDesdeCatalogo(producto);
        CerrarSugerencias();
    }

    /// <summary>
    /// Switches the returnable-bottle flag of the line. Turning it on makes the pending bottle
    /// count at least 1, and turning it off resets the count to 0. Totals are then recalculated.
    /// </summary>
    [RelayCommand]
    private void AlternarEnvaseGarantia(DtoItemTicket? partida)
    {
        if (partida == null)
        {
            return;
        }

        partida.EsEnvaseRetornable = !partida.EsEnvaseRetornable;

        if (partida.EsEnvaseRetornable && partida.EnvasesPendientes <= 0)
        {
            partida.EnvasesPendientes = 1;
        }

        if (!partida.EsEnvaseRetornable)
        {
            partida.EnvasesPendientes = 0;
        }

        CalcularTotales();
    }

    #region Promociones por productos

    [RelayCommand]
    private async Task AbrirModalPromocionesAsync()
    {
        ModalPromocionesVisible = true;
        // Assigns the backing field directly, so the generated property raises no change
        // notification. Categories are loaded before products.
        _categoriaSeleccionadaId = null;
        await CargarCategoriasCatalogoAsync();
        await CargarProductosCatalogoAsync();
    }

    [RelayCommand]
    private void CerrarModalPromociones()
    {
        ModalPromocionesVisible = false;
        // Closes the suggestions through `CerrarSugerencias` and also empties the entry text, so
        // the modal leaves no search behind.
        CerrarSugerencias();

        CodigoOTexto = string.Empty;
        Sugerencias.Clear();
        SugerenciaSeleccionada = null;
        MostrarSugerencias = false;
    }

    #endregion
}
