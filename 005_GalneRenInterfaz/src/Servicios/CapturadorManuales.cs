/*
 * Renders screenshots of the running point-of-sale window and its dialogs into PNG files under a
 * docs/imagenes folder, for the user manuals. EjecutarCapturasAsync waits for an unlocked desktop,
 * finds the repository root and makes sure a cash shift is open. It then resizes the main window
 * and walks a fixed list of menu tags, saving each screen. For several modules it fills view
 * models from the service provider with sample data, shows a panel or dialog, saves it and hides
 * it again. All image writing goes through GuardarElementoVisual, and separate dialog windows go
 * through CapturarVentanaEmergenteAsync first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.CajaTurnos;
using GalneRen.Interfaz.ModelosVista.Configuracion;
using GalneRen.Interfaz.ModelosVista.Clientes;
using GalneRen.Interfaz.ModelosVista.Inventario;
using GalneRen.Interfaz.ModelosVista.Catalogo;
using GalneRen.Interfaz.ModelosVista.Promociones;
using GalneRen.Interfaz.ModelosVista.Compras;
using GalneRen.Interfaz.ModelosVista.Traspasos;
using GalneRen.Interfaz.ModelosVista.Organizacion;
using GalneRen.Interfaz.Vistas.Cobro;
using GalneRen.Interfaz.Vistas.Caja;
using Serilog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GalneRen.Interfaz.Servicios;

/// <summary>
/// Stateless helper: every member is static and no field is kept between calls, so each capture run
/// rebuilds its paths and sample data from scratch.
/// </summary>
public static class CapturadorManuales
{
    /// <summary>
    /// Win32 import used only by EsEscritorioDesbloqueado; the returned handle must be released
    /// with CloseDesktop.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr hDesktop);

    /// <summary>
    /// Returns true only when the desktop that currently receives input can be opened for reading.
    /// A locked session or the Winlogon screen makes the open fail and return a zero handle, which
    /// yields false. Any exception from the P/Invoke call also yields false, so callers treat
    /// "unknown" as "locked".
    /// </summary>
    public static bool EsEscritorioDesbloqueado()
    {
        try
        {
            var hDesktop = OpenInputDesktop(0, false, 0x0001); // DESKTOP_READOBJECTS = 0x0001
            if (hDesktop != IntPtr.Zero)
            {
                // The handle exists only for this check, so it is closed at once; skipping this
                // would leak one desktop handle per call, and the wait loop below can call this up
                // to about 60 times.
                CloseDesktop(hDesktop);
                return true;
            }
        }
        catch
        {
            // Ignorar fallos de P/Invoke
        }
        return false;
    }

    /// <summary>
    /// Runs the whole capture sequence on the caller's context, which must be the UI thread because
    /// it changes window properties and view models directly. Each await only delays and never
    /// moves work off that thread. One failing module is logged and the loop moves on to the next
    /// module, so the run normally finishes with a partial set of images rather than stopping.
    /// </summary>
    public static async Task EjecutarCapturasAsync(VentanaPrincipal ventana, IServiceProvider services)
    {
        Log.Information("[MANUALES] Iniciando ciclo de captura automatizada para manuales...");

        if (!EsEscritorioDesbloqueado())
        {
            Log.Warning("[MANUALES] Advertencia: La sesion de Windows se encuentra bloqueada (Win+L / Winlogon). El subsistema grafico de Windows suspende el renderizado. Esperando a que el usuario desbloquee la sesion...");
            // Polls once a second for up to 60 tries, so the run waits about one minute at most.
            // After the loop one more check decides whether to abort, so an unlock during the last
            // delay still counts.
            int intentos = 0;
            while (!EsEscritorioDesbloqueado() && intentos < 60)
            {
                await Task.Delay(1000);
                intentos++;
            }

            if (!EsEscritorioDesbloqueado())
            {
                // Returning here writes no files at all, so images from an earlier run are left as
                // they were.
                Log.Error("[MANUALES] Tiempo de espera agotado. El escritorio sigue bloqueado. Abortando capturas para no sobreescribir imagenes con mapas vacios.");
                return;
            }
            Log.Information("[MANUALES] Escritorio de Windows desbloqueado. Continuando ciclo de captura.");
        }

        try
        {
            // Switches WPF rendering to software for the whole process before any bitmap is
            // rendered. Failures are swallowed so that the captures still run with the current
            // render mode.
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }
        catch { }

        // Localizar la raiz del repositorio (hasta encontrar GalneRen.sln) o usar fallback estático
        var dirRepo = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output until a folder holding GalneRen.sln is found, so images
        // land in the repository and not under bin.
        while (dirRepo != null && !File.Exists(Path.Combine(dirRepo.FullName, "GalneRen.sln")))
        {
            dirRepo = dirRepo.Parent;
        }

        // When no solution file was found, dirRepo is null and images go under the build output
        // folder instead of the repository.
        var repositorioRaiz = dirRepo?.FullName ?? AppContext.BaseDirectory;
        var dirImagenes = Path.Combine(repositorioRaiz, "docs", "imagenes");

        // Asegurar que la caja tenga un turno abierto para que los modales de crédito y abonos carguen los catálogos reales
        try
        {
            var servicioCaja = services.GetRequiredService<IServicioCaja>();
            // The shift check only acts when the call succeeds and returns no shift. A failed
            // result skips the opening, so the credit and payment dialogs may then load without
            // catalog data.
            var turnoActivoRes = await servicioCaja.ObtenerTurnoActivoAsync();
            if (turnoActivoRes.EsExitoso && turnoActivoRes.Datos == null)
            {
                Log.Information("[MANUALES] No hay turno abierto; abriendo turno operativo con fondo de $1,000.00 MXN...");
                // The result of AbrirTurnoAsync is not inspected. If opening fails without
                // throwing, the run continues, and the catch below only logs exceptions as a
                // warning.
                await servicioCaja.AbrirTurnoAsync(new DtoAperturaTurno
                {
                    CajaId = "c360c4623ed84bfeab363b3dafa6577c",
                    SucursalId = "52e94c3aab3445689719f703ddf57a34",
                    UsuarioId = "7cca05f0135b449eb45bc644a9204429",
                    FondoInicial = 1000.00m
                });
            }
        }
        catch (Exception exTurno)
        {
            Log.Warning(exTurno, "[MANUALES] Advertencia al verificar/abrir turno de caja.");
        }

        // Configurar tamaño de ventana principal para capturas a 1280x720
        ventana.WindowState = WindowState.Normal;
        // WindowState is set to Normal first because Width and Height have no visible effect on a
        // maximized window. Fixing the size gives every capture the same 1280 by 720 layout.
        ventana.Width = 1280;
        ventana.Height = 720;
        ventana.Activate();
        ventana.Focus();
        ventana.UpdateLayout();
        // Gives activation and layout time to settle before the first navigation; the later delays
        // follow the same pattern of waiting for bindings and rendering before reading ActualWidth
        // and ActualHeight.
        await Task.Delay(800);

        // Ciclo de módulos: (Tag del menú, tiempo_espera_ms, rutas_destino)
        var modulosAProcesar = new[]
        {
            ("cobro", 1800, new string[] { Path.Combine(dirImagenes, "ventas", "01_pantalla_principal_cobro.png"), Path.Combine(dirImagenes, "general", "01_pantalla_principal.png") }),
            ("compras", 2000, new string[] { Path.Combine(dirImagenes, "compras", "01_vista_principal_compras.png") }),
            ("promociones", 2000, new string[] { Path.Combine(dirImagenes, "promociones", "01_vista_principal_promociones.png") }),
            ("inventario", 2000, new string[] { Path.Combine(dirImagenes, "inventario", "01_vista_principal_inventario.png") }),
            ("catalogo", 2000, new string[] { Path.Combine(dirImagenes, "catalogo", "01_vista_principal_catalogo.png") }),
            ("caja", 2000, new string[] { Path.Combine(dirImagenes, "caja", "01_pantalla_principal_caja.png") }),
            ("clientes", 1800, new string[] { Path.Combine(dirImagenes, "clientes", "01_vista_principal_clientes.png") }),
            ("configuracion", 1800, new string[] { Path.Combine(dirImagenes, "configuracion", "01_vista_principal_configuracion.png") }),
            ("reportes", 2000, new string[] { Path.Combine(dirImagenes, "reportes", "01_vista_principal_reportes.png") }),
            ("perifericos", 1800, new string[] { Path.Combine(dirImagenes, "perifericos", "01_vista_principal_perifericos.png"), Path.Combine(dirImagenes, "perifericos", "02_configuracion_impresora.png"), Path.Combine(dirImagenes, "perifericos", "03_configuracion_bascula.png") }),
            ("traspasos", 2000, new string[] { Path.Combine(dirImagenes, "traspasos", "01_vista_principal_traspasos.png") }),
            ("organizacion", 1800, new string[] { Path.Combine(dirImagenes, "organizacion", "01_vista_principal_organizacion.png") })
        };

        // Each tuple holds the menu tag (Item1), the wait in milliseconds after navigation (Item2)
        // and the files that receive the plain screen (Item3). Modules are visited in array order,
        // and the tag also selects the extra captures below.
        foreach (var modulo in modulosAProcesar)
        {
            // This try covers one module at a time. An exception is logged under its tag and the
            // loop continues with the next tuple.
            try
            {
                Log.Information("[MANUALES] Navegando a módulo '{Tag}'...", modulo.Item1);
                ventana.NavegarPorTag(modulo.Item1);
                await Task.Delay(modulo.Item2);
                ventana.UpdateLayout();

                // Guardar todas las rutas correspondientes al módulo en esta pantalla
                foreach (var ruta in modulo.Item3)
                {
                    // Every path in Item3 gets the same screen as it looks at that moment. For
                    // example, the peripherals tag writes three identical images, and later writes
                    // to the same path simply overwrite them.
                    GuardarElementoVisual(ventana, ruta);
                }

                // Capturas adicionales condicionales por módulo
                if (modulo.Item1 == "cobro")
                {
                    // GetService returns null when the view model is not registered, so the
                    // module's extra captures are skipped silently instead of throwing as
                    // GetRequiredService would.
                    var vm = services.GetService<ModeloVistaCobro>();
                    if (vm != null)
                    {
                        // 1. Pre-cargar partidas de venta en el ticket activo para mostrar productos en la lista
                        if (vm.Partidas.Count == 0)
                        {
                            // Sample rows are added only when the ticket is empty, so a ticket
                            // already in progress is captured as it is. Example subtotal of these
                            // rows: 2 × 18.00 + 19.50 + 45.00 + 28.50 = 129.00.
                            vm.Partidas.Add(new DtoItemTicket { ProductoId = "prod-coca-600", CodigoBarras = "7501055300075", Nombre = "Refresco Coca-Cola Original 600ml", Cantidad = 2.00m, PrecioUnitario = 18.00m });
                            vm.Partidas.Add(new DtoItemTicket { ProductoId = "prod-sabritas-sal", CodigoBarras = "7501011115456", Nombre = "Papas Sabritas Sal 45g", Cantidad = 1.00m, PrecioUnitario = 19.50m });
                            vm.Partidas.Add(new DtoItemTicket { ProductoId = "prod-bimbo-blanco", CodigoBarras = "7501000111457", Nombre = "Pan Blanco Bimbo Grande 680g", Cantidad = 1.00m, PrecioUnitario = 45.00m });
                            vm.Partidas.Add(new DtoItemTicket { ProductoId = "prod-leche-lala", CodigoBarras = "7501020512111", Nombre = "Leche Lala Entera Pasteurizada 1L", Cantidad = 1.00m, PrecioUnitario = 28.50m });
                            // Rows are added straight to the collection, so totals are refreshed
                            // by hand before the screen is rendered again.
                            vm.RefrescarTotales();

                            await Task.Delay(300);
                            ventana.UpdateLayout();
                            // These two calls overwrite the empty-ticket images saved from Item3
                            // at the top of the loop, so the files end up showing the filled
                            // ticket.
                            GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "ventas", "01_pantalla_principal_cobro.png"));
                            GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "general", "01_pantalla_principal.png"));
                        }

                        // 2. Captura del panel lateral de Tickets en Espera (levantar ventas)
                        vm.VentasEnEspera.Clear();
                        // The held-sales list is cleared and refilled so the panel always shows
                        // the same two entries. Their times are relative to now (14 and 6 minutes
                        // earlier), so the ages shown stay the same on every run.
                        vm.VentasEnEspera.Add(new DtoVentaEnEspera
                        {
                            Numero = 1,
                            Referencia = "Ticket #1",
                            Nota = "Cliente fue por efectivo / monedero",
                            FechaHora = DateTime.Now.AddMinutes(-14),
                            Partidas = new System.Collections.Generic.List<DtoItemTicket>
                            {
                                new DtoItemTicket { Cantidad = 2.00m, CodigoBarras = "7501055300075", Nombre = "Coca-Cola Original 600ml", PrecioUnitario = 18.00m },
                                new DtoItemTicket { Cantidad = 1.00m, CodigoBarras = "7501011115456", Nombre = "Papas Sabritas Sal 45g", PrecioUnitario = 19.50m }
                            }
                        });
                        vm.VentasEnEspera.Add(new DtoVentaEnEspera
                        {
                            Numero = 2,
                            Referencia = "Ticket #2",
                            Nota = "Doña Mary (Abarrotes / orden pendiente)",
                            FechaHora = DateTime.Now.AddMinutes(-6),
                            Partidas = new System.Collections.Generic.List<DtoItemTicket>
                            {
                                new DtoItemTicket { Cantidad = 1.00m, CodigoBarras = "7501020512111", Nombre = "Leche Lala Entera 1 Litro", PrecioUnitario = 28.50m },
                                new DtoItemTicket { Cantidad = 1.00m, CodigoBarras = "7501000111457", Nombre = "Pan Blanco Bimbo Grande 680g", PrecioUnitario = 45.00m },
                                new DtoItemTicket { Cantidad = 2.00m, CodigoBarras = "7501000111204", Nombre = "Galletas Gamesa Emperador 101g", PrecioUnitario = 17.00m }
                            }
                        });
                        // The panel is shown only through its view-model flag; the 400 ms delay
                        // lets the binding show it before rendering, and the flag is cleared right
                        // after the save so it does not appear in later captures.
                        vm.ModalVentasEnEsperaVisible = true;

                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "ventas", "04_tickets_en_espera.png"));
                        vm.ModalVentasEnEsperaVisible = false;

                        // 3. Captura de ModalCobro (configurado con el ticket completo y cálculo de vuelto)
                        await Task.Delay(200);
                        try
                        {
                            var vmModalCobro = services.GetRequiredService<ModeloVistaModalCobro>();
                            // The modal view model receives a copy of the ticket rows made by
                            // ToList, the subtotal, the sum of promotion and global discounts, the
                            // total, cash as the payment method, and the global discount alone.
                            // All values are read from the cobro view model after
                            // RefrescarTotales.
                            await vmModalCobro.ConfigurarCobroAsync(
                                vm.Partidas.ToList(),
                                vm.Subtotal,
                                vm.DescuentoPromociones + vm.DescuentoGlobal,
                                vm.Total,
                                GalneRen.Nucleo.Dominio.Enumeraciones.FormaPago.Efectivo,
                                vm.DescuentoGlobal);
                            // Set after ConfigurarCobroAsync has run. With the 129.00 example and
                            // no discounts, 150.00 received would leave 21.00 in change.
                            vmModalCobro.MontoRecibido = 150.00m; // Pago en efectivo de $150.00 para exhibir pantalla de vuelto/cambio calculado

                            // The dialog is a separate Window, so it goes through
                            // CapturarVentanaEmergenteAsync, which shows it, saves its content and
                            // closes it; each dialog instance is used for only one capture.
                            var modalCobro = new ModalCobro(vmModalCobro);
                            var rutaCobro = Path.Combine(dirImagenes, "ventas", "05_modal_cobro.png");
                            await CapturarVentanaEmergenteAsync(modalCobro, ventana, rutaCobro, 350);
                        }
                        catch (Exception exCobro)
                        {
                            Log.Error(exCobro, "[MANUALES] Error al capturar modal cobro.");
                        }

                        // 4. Captura de ModalArticuloComun
                        try
                        {
                            // The dialog's text boxes are filled directly on the new instance
                            // before it is shown, because the dialog is built here without a view
                            // model.
                            var modalArticulo = new ModalArticuloComun();
                            modalArticulo.TxtDescripcion.Texto = "Recarga Telefónica Telcel $50";
                            modalArticulo.TxtPrecio.Texto = "50.00";
                            modalArticulo.TxtCantidad.Texto = "1";

                            var rutaArticulo = Path.Combine(dirImagenes, "ventas", "03_modal_articulo_comun.png");
                            await CapturarVentanaEmergenteAsync(modalArticulo, ventana, rutaArticulo, 350);
                        }
                        catch (Exception exArticulo)
                        {
                            Log.Error(exArticulo, "[MANUALES] Error al capturar modal artículo común.");
                        }

                        // 5. Captura de ModalSeleccionCompuesto
                        try
                        {
                            // One option group with minimum and maximum of 1 means exactly one
                            // option is expected out of the three listed.
                            var grupos = new System.Collections.Generic.List<DtoGrupoConOpciones>
                            {
                                new DtoGrupoConOpciones
                                {
                                    NombreGrupo = "Selecciona tu Bebida Caliente o Fría",
                                    CantidadMin = 1,
                                    CantidadMax = 1,
                                    Opciones = new System.Collections.Generic.List<DtoOpcionElegible>
                                    {
                                        new DtoOpcionElegible { ProductoId = "1", Nombre = "Café Legal Soluble 180g", StockActual = 15.00m },
                                        new DtoOpcionElegible { ProductoId = "2", Nombre = "Chocolate en Polvo Choco Milk 400g", StockActual = 20.00m },
                                        new DtoOpcionElegible { ProductoId = "3", Nombre = "Té McCormick Manzanilla 25 sobres", StockActual = 30.00m }
                                    }
                                }
                            };
                            // The false argument is passed to the dialog constructor as given; the
                            // structure supplies the parent product and its option groups.
                            var modalCompuesto = new ModalSeleccionCompuesto(new DtoEstructuraCompuesto
                            {
                                ProductoPadreId = "comp-demo-paquete",
                                ProductoPadreNombre = "Paquete Desayuno Abarrotes (Leche + Pan + Bebida)",
                                GruposOpciones = grupos
                            }, false);

                            var rutaCompuesto = Path.Combine(dirImagenes, "ventas", "02_modal_producto_compuesto.png");
                            await CapturarVentanaEmergenteAsync(modalCompuesto, ventana, rutaCompuesto, 350);
                        }
                        catch (Exception exCompuesto)
                        {
                            Log.Error(exCompuesto, "[MANUALES] Error al capturar modal producto compuesto.");
                        }

                        // 6. Captura de ModalHistorialTickets
                        try
                        {
                            var vmHistorial = services.GetRequiredService<ModeloVistaHistorialTickets>();
                            // Tickets are loaded from the service first. Only when at least one
                            // matches the filter is the first one selected, so an empty history is
                            // captured with nothing selected.
                            await vmHistorial.CargarTicketsAsync();
                            if (vmHistorial.TicketsFiltrados.Count > 0)
                            {
                                vmHistorial.TicketSeleccionado = vmHistorial.TicketsFiltrados.First();
                            }

                            var modalHistorial = new ModalHistorialTickets(vmHistorial, services);

                            // Guardar en carpeta ventas y duplicarla a carpetas caja y reportes para asegurar disponibilidad en sus manuales
                            var rutaHistVentas = Path.Combine(dirImagenes, "ventas", "06_modal_historial_tickets.png");
                            await CapturarVentanaEmergenteAsync(modalHistorial, ventana, rutaHistVentas, 350);

                            // The copies are made only when the ventas file exists; File.Copy with
                            // true replaces any earlier copy in the caja and reportes folders.
                            if (File.Exists(rutaHistVentas))
                            {
                                var rutaHistCaja = Path.Combine(dirImagenes, "caja", "05_modal_historial_tickets_caja.png");
                                var rutaHistRep = Path.Combine(dirImagenes, "reportes", "02_modal_historial_tickets_reportes.png");
                                File.Copy(rutaHistVentas, rutaHistCaja, true);
                                File.Copy(rutaHistVentas, rutaHistRep, true);
                                Log.Information("[MANUALES] Duplicado historial de tickets para caja y reportes.");
                            }
                        }
                        catch (Exception exHist)
                        {
                            Log.Error(exHist, "[MANUALES] Error al capturar historial de tickets.");
                        }
                    }
                }
                else if (modulo.Item1 == "caja")
                {
                    // The cash-cut view model is filled from the service provider; the Z type,
                    // counted-cash text and notes are set before the panel is shown so the capture
                    // shows them filled in.
                    var vmCaja = services.GetService<ModeloVistaCorteCaja>();
                    if (vmCaja != null)
                    {
                        // Captura 4: Modal de Arqueo de Corte Z con observaciones pre-cargadas
                        vmCaja.TipoCorteEnCurso = "Z";
                        vmCaja.TextoEfectivoContado = "1850.00";
                        vmCaja.Observaciones = "Cierre de turno en orden, efectivo cuadrado.";
                        vmCaja.MostrarModalArqueoX = true;

                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "caja", "04_modal_corte_z.png"));
                        // Clearing the flag right after the save keeps the arqueo panel out of the
                        // next capture.
                        vmCaja.MostrarModalArqueoX = false;

                        // Captura 2: Modal de Apertura de Turno
                        await Task.Delay(200);
                        try
                        {
                            var vmApertura = services.GetRequiredService<ModeloVistaAperturaTurno>();
                            // The opening amount is set on the view model before the dialog is
                            // built around it, so the dialog shows 500.00 when first rendered.
                            vmApertura.FondoInicial = 500.00m;

                            var modalApertura = new ModalAperturaTurno(vmApertura);
                            var rutaApertura = Path.Combine(dirImagenes, "caja", "02_modal_apertura_turno.png");
                            await CapturarVentanaEmergenteAsync(modalApertura, ventana, rutaApertura, 350);
                        }
                        catch (Exception exApertura)
                        {
                            Log.Error(exApertura, "[MANUALES] Error al capturar modal apertura turno.");
                        }
                    }
                }
                else if (modulo.Item1 == "configuracion")
                {
                    // Configuration tabs are chosen by IndicePestana from 0 to 5, each followed by
                    // a 350 ms wait and a layout pass so the new tab is rendered before saving.
                    var vmCfg = services.GetService<ModeloVistaConfiguracion>();
                    if (vmCfg != null)
                    {
                        // Pestaña 1: Red y Terminal
                        vmCfg.IndicePestana = 0;
                        await Task.Delay(350);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "configuracion", "02_pestana_red_terminal.png"));

                        // Pestaña 2: Punto de Venta
                        vmCfg.IndicePestana = 1;
                        await Task.Delay(350);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "configuracion", "03_pestana_punto_venta.png"));

                        // Pestaña 3: Diseño de Cobro
                        vmCfg.IndicePestana = 2;
                        await Task.Delay(350);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "configuracion", "04_pestana_diseno_cobro.png"));

                        var rutaBanners = Path.Combine(dirImagenes, "configuracion", "05_panel_banners_publicidad.png");
                        // No tab change comes before this call, so this image is taken from the
                        // same tab index 2 state as the previous capture.
                        GuardarElementoVisual(ventana, rutaBanners);

                        // Pestaña 4: Impuestos y Folios
                        vmCfg.IndicePestana = 3;
                        await Task.Delay(350);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "configuracion", "06_pestana_impuestos.png"));

                        // Pestaña 5: Respaldos y Nube
                        vmCfg.IndicePestana = 4;
                        await Task.Delay(350);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "configuracion", "07_pestana_respaldos_nube.png"));

                        // Pestaña 6: Apariencia y Tipografía
                        vmCfg.IndicePestana = 5;
                        await Task.Delay(350);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "configuracion", "08_pestana_apariencia_tipografia.png"));

                        // Regresar a pestaña General
                        vmCfg.IndicePestana = 0;
                        await Task.Delay(150);
                    }
                }
                else if (modulo.Item1 == "organizacion")
                {
                    var vmOrg = services.GetService<ModeloVistaOrganizacion>();
                    if (vmOrg != null)
                    {
                        // Capturar pestaña de Licencia
                        vmOrg.IndicePestana = 5;
                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "organizacion", "02_panel_licencia.png"));

                        // Seleccionar pestaña Usuarios y editar un usuario "cajero"
                        vmOrg.IndicePestana = 3;
                        // Prefers a user whose Rol equals the exact string "cajero", otherwise the
                        // first user. When the list is empty, the form fields and modal flags are
                        // filled by hand so the dialog still shows a filled edit form.
                        var usuarioCajero = vmOrg.Usuarios.FirstOrDefault(u => u.Rol == "cajero") ?? vmOrg.Usuarios.FirstOrDefault();
                        if (usuarioCajero != null)
                        {
                            vmOrg.AbrirModalEditarUsuario(usuarioCajero);
                        }
                        else
                        {
                            vmOrg.FormUsuarioNombre = "Laura Martinez Cruz";
                            vmOrg.FormUsuarioUsername = "laura_cajero";
                            vmOrg.FormUsuarioRol = "cajero";
                            vmOrg.FormUsuarioActivo = true;
                            vmOrg.FormUsuarioAccesoGlobal = true;
                            vmOrg.EsEdicionUsuario = true;
                            vmOrg.ModalUsuarioVisible = true;
                        }
                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "organizacion", "03_modal_usuario.png"));
                        // CerrarModalUsuario closes the dialog through the view model before the
                        // tab goes back to index 0.
                        vmOrg.CerrarModalUsuario();

                        // Regresar a pestaña Sucursales
                        vmOrg.IndicePestana = 0;
                        await Task.Delay(150);
                    }
                }
                else if (modulo.Item1 == "compras")
                {
                    var vm = services.GetService<ModeloVistaCompras>();
                    if (vm != null)
                    {
                        // Captura 4: Modal de Nuevo Proveedor Rápido
                        vm.NuevoProvRazonSocial = "Distribuidora Bebidas y Botanas del Centro S.A. de C.V.";
                        vm.NuevoProvRfc = "DBB190412KJ8";
                        vm.NuevoProvTelefono = "555-412-8890";
                        vm.NuevoProvEmail = "contacto@distribuidora.example";
                        vm.NuevoProvContacto = "Ing. Roberto Alarcon";
                        vm.NuevoProvDireccion = "Av. Central Industrial #402, Bodega 8";
                        vm.NuevoProvDiasCredito = 15;
                        vm.MostrarAltaRapidaProveedor = true;

                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "compras", "04_modal_nuevo_proveedor.png"));
                        vm.MostrarAltaRapidaProveedor = false;

                        // Captura 3: Modal de Generar Pedido a Sugerido
                        await Task.Delay(200);
                        // The suggested-order dialog is opened and loaded by the view model. The
                        // first two filtered products, if present, are selected with quantities 24
                        // and 12. ElementAtOrDefault returns null when only one product exists, so
                        // that case selects just one.
                        await vm.AbrirModalGenerarPedidoAsync();
                        if (vm.ProductosFiltradosPedido.Count > 0)
                        {
                            var item1 = vm.ProductosFiltradosPedido.ElementAtOrDefault(0);
                            if (item1 != null)
                            {
                                item1.EstaSeleccionado = true;
                                item1.CantidadSugerida = 24.00m;
                            }
                            var item2 = vm.ProductosFiltradosPedido.ElementAtOrDefault(1);
                            if (item2 != null)
                            {
                                item2.EstaSeleccionado = true;
                                item2.CantidadSugerida = 12.00m;
                            }
                            // Selections and quantities were changed on the items directly, so the
                            // order totals are recalculated before rendering.
                            vm.RecalcularTotalesPedido();
                        }

                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "compras", "03_modal_generar_pedido.png"));
                        // The order dialog is captured and closed whether or not any products were
                        // found, so an empty list still produces an image.
                        vm.MostrarModalGenerarPedido = false;

                        // Captura 2: Modal de Ajuste de Precios
                        await Task.Delay(200);
                        // Two fixed price-adjustment rows replace whatever the collection held.
                        // For example, the first row goes from cost 13.50 to 15.00 and from price
                        // 18.00 to 20.00, with AplicarCambio set.
                        vm.PartidasAjustePrecios.Clear();
                        vm.PartidasAjustePrecios.Add(new ItemAjustePrecioCompra
                        {
                            NumeroItem = 1,
                            ProductoId = "prod-coca-600",
                            ProductoNombre = "Coca-Cola Original 600ml",
                            CodigoBarras = "7501055300075",
                            UnidadBase = "Pza",
                            CostoAnterior = 13.50m,
                            CostoNuevo = 15.00m,
                            PrecioVentaActual = 18.00m,
                            PrecioVentaSugerido = 20.00m,
                            NuevoPrecioVenta = 20.00m,
                            AplicarCambio = true
                        });
                        vm.PartidasAjustePrecios.Add(new ItemAjustePrecioCompra
                        {
                            NumeroItem = 2,
                            ProductoId = "prod-sabritas-sal",
                            ProductoNombre = "Papas Sabritas Sal 45g",
                            CodigoBarras = "7501011115456",
                            UnidadBase = "Pza",
                            CostoAnterior = 14.00m,
                            CostoNuevo = 15.50m,
                            PrecioVentaActual = 19.50m,
                            PrecioVentaSugerido = 21.00m,
                            NuevoPrecioVenta = 21.00m,
                            AplicarCambio = true
                        });
                        vm.MostrarModalAjustePrecios = true;

                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "compras", "02_asistente_ajuste_precios_compra.png"));
                        vm.MostrarModalAjustePrecios = false;
                        await Task.Delay(200);
                    }
                }
                else if (modulo.Item1 == "promociones")
                {
                    var vm = services.GetService<ModeloVistaPromociones>();
                    if (vm != null)
                    {
                        // Captura 2: Modal Editor de Promocion de Paquete
                        var primeraPromo = vm.Promociones.FirstOrDefault();
                        if (primeraPromo != null)
                        {
                            await vm.AbrirEditarPromocionAsync(primeraPromo);
                        }
                        else
                        {
                            vm.AbrirNuevaPromocion();
                            vm.EditorNombre = "Combo Refresco 600ml + Papas 45g";
                            vm.EditorDescripcion = "Lleva refresco y papas por precio especial";
                            vm.EditorValorDescuento = 32.00m;
                        }

                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "promociones", "02_modal_editor_promocion.png"));
                        vm.MostrarEditor = false;
                        await Task.Delay(200);
                    }
                }
                else if (modulo.Item1 == "inventario")
                {
                    var vm = services.GetService<ModeloVistaInventario>();
                    if (vm != null)
                    {
                        // Captura 2: Modal de Ajuste de Inventario con conteo y nota
                        var prodAjuste = vm.ProductosFiltrados.FirstOrDefault(p => p.StockActual > 0) ?? vm.ProductosFiltrados.FirstOrDefault();
                        if (prodAjuste != null)
                        {
                            vm.AbrirAjuste(prodAjuste);
                            // The quantity is set as text, so RecalcularVistaPreviaAjuste is
                            // called so that the preview reflects 12.
                            vm.AjusteCantidadTexto = "12";
                            vm.AjusteNota = "Conteo fisico anaquel (Sobrante a favor)";
                            vm.RecalcularVistaPreviaAjuste();
                        }

                        vm.MostrarModalAjuste = true;
                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "inventario", "02_modal_ajuste_inventario.png"));
                        vm.MostrarModalAjuste = false;

                        // Captura 3: Modal de Historial Kardex de Movimientos
                        await Task.Delay(200);
                        // Uses the first filtered product, falling back to prodAjuste; if both are
                        // null no kardex is loaded and the empty modal is still captured.
                        var prodKardex = vm.ProductosFiltrados.FirstOrDefault() ?? prodAjuste;
                        if (prodKardex != null)
                        {
                            await vm.AbrirKardexAsync(prodKardex);
                            if (vm.KardexItems.Count == 0)
                            {
                                // Sample movements are built only when the real kardex is empty.
                                // The base stock is the product's Cantidad when positive, else 48.
                                var existenciaMock = prodKardex.Cantidad > 0 ? prodKardex.Cantidad : 48.00m;
                                vm.KardexProductoNombre = prodKardex.Nombre;
                                vm.KardexCodigoBarras = prodKardex.CodigoBarrasVisible;
                                vm.KardexExistenciaActual = existenciaMock;

                                // With a base of 48 the four moves chain back in time: 50 to 48,
                                // 51 to 50, 46 to 51, and 0 to 46. Math.Max keeps the oldest
                                // starting stock from going negative, for example max(0, 48 − 2 −
                                // 50) = 0.
                                var movs = new System.Collections.Generic.List<DtoItemKardex>
                                {
                                    new DtoItemKardex { MovimientoId = "MOV-1004", OcurridoEn = DateTime.UtcNow.AddHours(-1), Tipo = "Venta", Cantidad = -2.00m, CantidadAntes = existenciaMock + 2.00m, CantidadDespues = existenciaMock, UsuarioNombre = "Laura Martinez", ReferenciaId = "Ticket #1024", Nota = "Cobro en Mostrador Caja 1" },
                                    new DtoItemKardex { MovimientoId = "MOV-1003", OcurridoEn = DateTime.UtcNow.AddHours(-4), Tipo = "Venta", Cantidad = -1.00m, CantidadAntes = existenciaMock + 3.00m, CantidadDespues = existenciaMock + 2.00m, UsuarioNombre = "Laura Martinez", ReferenciaId = "Ticket #1021", Nota = "Cobro en Mostrador Caja 1" },
                                    new DtoItemKardex { MovimientoId = "MOV-1002", OcurridoEn = DateTime.UtcNow.AddDays(-1), Tipo = "Ajuste", Cantidad = 5.00m, CantidadAntes = existenciaMock - 2.00m, CantidadDespues = existenciaMock + 3.00m, UsuarioNombre = "Administrador", ReferenciaId = "AJU-0089", Nota = "Conteo fisico y rotacion de anaquel" },
                                    new DtoItemKardex { MovimientoId = "MOV-1001", OcurridoEn = DateTime.UtcNow.AddDays(-5), Tipo = "Compra", Cantidad = 50.00m, CantidadAntes = Math.Max(0m, existenciaMock - 2.00m - 50.00m), CantidadDespues = existenciaMock - 2.00m, UsuarioNombre = "Administrador", ReferenciaId = "F-41092", Nota = "Recepcion factura proveedor Bebidas del Centro" }
                                };

                                vm.KardexItems.Clear();
                                foreach (var it in movs)
                                {
                                    vm.KardexItems.Add(it);
                                }
                                // Fixed totals matching the sample moves: entries 50 + 5 = 55,
                                // exits 2 + 1 = 3, four movements. They are set directly and not
                                // computed from the list.
                                vm.KardexTotalEntradas = 55.00m;
                                vm.KardexTotalSalidas = 3.00m;
                                vm.KardexTotalMovimientos = 4;
                            }
                        }

                        vm.MostrarModalKardex = true;
                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "inventario", "03_modal_kardex_inventario.png"));
                        vm.MostrarModalKardex = false;
                        await Task.Delay(200);
                    }
                }
                else if (modulo.Item1 == "catalogo")
                {
                    var vm = services.GetService<ModeloVistaCatalogo>();
                    if (vm != null)
                    {
                        // 1. Capturar Modal de Alta Rápida de Producto
                        vm.AltaRapidaCodigoBarras = "7501011115487";
                        vm.AltaRapidaNombre = "Papas Sabritas Adobadas 45 g";
                        vm.AltaRapidaPrecioCosto = 14.50m;
                        vm.AltaRapidaPrecioVenta = 19.50m;
                        vm.AltaRapidaStockInicial = 24;
                        // Picks the first category whose name contains either substring, else the
                        // first category; with no categories this is null. The unit is chosen the
                        // same way by name or ClaveSat. Contains here is ordinal and
                        // case-sensitive.
                        vm.AltaRapidaCategoriaSeleccionada = vm.Categorias.FirstOrDefault(c => c.Nombre.Contains("Botana") || c.Nombre.Contains("Abarrotes")) ?? vm.Categorias.FirstOrDefault();
                        vm.AltaRapidaUnidadSeleccionada = vm.UnidadesMedida.FirstOrDefault(u => u.Nombre.Contains("Pieza") || u.ClaveSat == "H87") ?? vm.UnidadesMedida.FirstOrDefault();

                        vm.MostrarAltaRapida = true;
                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "catalogo", "04_modal_alta_rapida.png"));
                        vm.MostrarAltaRapida = false;

                        // 2. Capturar Modal Editor de Producto
                        await Task.Delay(200);
                        var primerProd = vm.Productos.FirstOrDefault(p => p.EsFavorito) ?? vm.Productos.FirstOrDefault();
                        if (primerProd != null)
                        {
                            // The first favourite product, else the first product, is opened
                            // through the view model's async command. With no products, editor
                            // fields are filled by hand and the editor is shown directly.
                            await vm.AbrirEditarProductoCommand.ExecuteAsync(primerProd);
                        }
                        else
                        {
                            vm.EditorNombre = "Coca-Cola Original 600ml";
                            vm.EditorCodigoBarras = "7501055300075";
                            vm.EditorPrecioVenta = 18.00m;
                            vm.EditorPrecioCosto = 13.50m;
                            vm.MostrarEditor = true;
                        }

                        await Task.Delay(400);
                        ventana.UpdateLayout();
                        GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "catalogo", "02_modal_editor_producto.png"));
                        vm.MostrarEditor = false;
                        await Task.Delay(200);
                    }
                }
                else if (modulo.Item1 == "clientes")
                {
                    var vm = services.GetService<ModeloVistaClientes>();
                    if (vm != null)
                    {
                        // Captura 2: Modal Editor de Catalogo de Clientes
                        var cConSaldo = vm.ClientesFiltrados.FirstOrDefault(c => c.SaldoActual > 0) ?? vm.ClientesFiltrados.FirstOrDefault();
                        if (cConSaldo != null)
                        {
                            vm.AbrirEditarCliente(cConSaldo);
                            await Task.Delay(400);
                            ventana.UpdateLayout();
                            GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "clientes", "02_modal_editor_cliente.png"));
                            vm.MostrarModalCliente = false;

                            // Captura 3: Modal de Abono/Acreditar pagos de cliente
                            await Task.Delay(200);
                            vm.AbrirAbono(cConSaldo);
                            // A zero or negative balance is replaced by a sample of 450.00 with a
                            // 200.00 payment. Otherwise the payment is half the balance, rounded
                            // to two decimals with Math.Round's default midpoint-to-even rule; for
                            // example 301.25 / 2 = 150.625 becomes 150.62.
                            if (vm.AbonoSaldoActual <= 0)
                            {
                                vm.AbonoSaldoActual = 450.00m;
                                vm.AbonoMonto = 200.00m;
                            }
                            else
                            {
                                vm.AbonoMonto = Math.Round(vm.AbonoSaldoActual / 2m, 2);
                            }
                            vm.AbonoNota = "Abono parcial en efectivo recibido en caja";
                            await Task.Delay(400);
                            ventana.UpdateLayout();
                            GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "clientes", "03_modal_abono_cliente.png"));
                            vm.MostrarModalAbono = false;
                            await Task.Delay(200);
                        }
                    }
                }
                else if (modulo.Item1 == "traspasos")
                {
                    var vm = services.GetService<ModeloVistaTraspasos>();
                    if (vm != null)
                    {
                        // The new-transfer dialog is captured only if opening it left
                        // MostrarModalNuevoTraspaso true. When the view model declines to open it,
                        // nothing is saved for this step.
                        await vm.AbrirNuevoTraspasoAsync();
                        if (vm.MostrarModalNuevoTraspaso)
                        {
                            // Prefers a product with more than 5 in stock, else the first one; 10
                            // units of it are added through AgregarProductoATraspaso so the dialog
                            // shows one line.
                            var prodOrigen = vm.ProductosDisponibles.FirstOrDefault(p => p.StockActual > 5) ?? vm.ProductosDisponibles.FirstOrDefault();
                            if (prodOrigen != null)
                            {
                                vm.ProductoParaAgregarTraspaso = prodOrigen;
                                vm.CantidadParaAgregarTraspaso = 10.00m;
                                vm.AgregarProductoATraspaso();
                                vm.NotaNuevoTraspaso = "Reabastecimiento matutino de sucursal";
                            }

                            await Task.Delay(400);
                            ventana.UpdateLayout();
                            GuardarElementoVisual(ventana, Path.Combine(dirImagenes, "traspasos", "02_modal_nuevo_traspaso.png"));
                            vm.MostrarModalNuevoTraspaso = false;
                            await Task.Delay(200);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[MANUALES] Error al capturar módulo '{Tag}'.", modulo.Item1);
            }
        }

        // Reached after every module has been tried, including modules whose errors were only
        // logged above.
        Log.Information("[MANUALES] Proceso de captura completado exitosamente.");
    }

    /// <summary>
    /// Shows a dialog window without blocking, waits esperaMs (350 by default) for it to render,
    /// and saves its content to rutaDestino. Owner is set before Show so the dialog belongs to the
    /// main window. Errors are logged and not rethrown. The finally block hides and closes the
    /// dialog in separate try blocks, then waits 100 ms before the caller goes on.
    /// </summary>
    private static async Task CapturarVentanaEmergenteAsync(Window modal, Window owner, string rutaDestino, int esperaMs = 350)
    {
        try
        {
            modal.Owner = owner;
            // Show returns at once, unlike ShowDialog, so the await below can run while the dialog
            // is open.
            modal.Show();

            await Task.Delay(esperaMs);
            modal.UpdateLayout();

            // The dialog's Content is rendered when it is a FrameworkElement, so the window chrome
            // is left out; otherwise the window itself is passed.
            GuardarElementoVisual((modal.Content as FrameworkElement) ?? modal, rutaDestino);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MANUALES] Error al capturar ventana emergente para '{Ruta}'.", rutaDestino);
        }
        finally
        {
            try { modal.Hide(); } catch { }
            try { modal.Close(); } catch { }
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Renders an element to a PNG at rutaDestino at 96 DPI, so one pixel equals one layout unit.
    /// Windows are replaced by their Content first. The size comes from the last layout pass, then
    /// from declared sizes, then from 1280 by 720. The target folder is created when missing, and
    /// an existing file is replaced.
    /// </summary>
    public static void GuardarElementoVisual(FrameworkElement elemento, string rutaDestino)
    {
        // Si el elemento es una ventana o tarjeta flotante, capturamos su Content
        var elementoContenido = (elemento as Window)?.Content as FrameworkElement ?? elemento;

        // The casts truncate: an ActualWidth of 1279.6 gives a 1279-pixel image.
        var width = (int)elementoContenido.ActualWidth;
        var height = (int)elementoContenido.ActualHeight;

        // Zero means no layout has run yet. An unset Width is NaN, and NaN > 0 is false, so the
        // chain falls through from the content size to the element size and then to 1280 or 720.
        if (width <= 0 || height <= 0)
        {
            // Usar el tamaño declarado o 1280x720 cuando aún no hay layout
            width = (int)(elementoContenido.Width > 0 ? elementoContenido.Width : elemento.Width > 0 ? elemento.Width : 1280);
            height = (int)(elementoContenido.Height > 0 ? elementoContenido.Height : elemento.Height > 0 ? elemento.Height : 720);
        }

        // Measure and Arrange at the origin with the chosen size, so the element is rendered from
        // its top-left corner and fills the bitmap. The bitmap is created only after this call.
        elementoContenido.Measure(new System.Windows.Size(width, height));
        elementoContenido.Arrange(new System.Windows.Rect(0, 0, width, height));
        elementoContenido.UpdateLayout();

        var renderTarget = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        // Render draws the element's visual tree into the bitmap; Pbgra32 keeps an alpha channel,
        // so transparent areas stay transparent in the PNG.
        renderTarget.Render(elementoContenido);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(renderTarget));

        var directorio = Path.GetDirectoryName(rutaDestino);
        // A path with no folder part gives an empty directory name and skips the create step;
        // otherwise CreateDirectory also creates missing parent folders.
        if (!string.IsNullOrEmpty(directorio) && !Directory.Exists(directorio))
        {
            Directory.CreateDirectory(directorio);
        }

        // File.Create truncates an existing file, so each run replaces earlier images at the same
        // path.
        using (var fs = File.Create(rutaDestino))
        {
            encoder.Save(fs);
            fs.Flush();
            
            // The size is read after Flush so the logged byte count matches the data written to
            // the stream.
            var fi = new FileInfo(rutaDestino);
            Log.Information("[MANUALES] Guardada captura: {Ruta} ({Tamanio} bytes, {Ancho}x{Alto})", rutaDestino, fi.Length, width, height);
        }
    }
}
