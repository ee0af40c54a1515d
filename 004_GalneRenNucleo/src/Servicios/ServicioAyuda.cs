using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Implementación del servicio de ayuda que carga la documentación en Markdown y la renderiza a HTML.
/// </summary>
public class ServicioAyuda : IServicioAyuda
{
    /// <summary>
    /// A single Markdig pipeline with the advanced extensions is built once and shared by every
    /// render; GenerarHtmlGuia is its only user.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();

    private static readonly Dictionary<string, string> MapaArchivosAClaves = new(StringComparer.OrdinalIgnoreCase)
    {
        { "ManualDashboard.md", "ManualDashboard" },
        { "ManualPuntoVenta.md", "ManualPuntoVenta" },
        { "ManualProductos.md", "ManualProductos" },
        { "ManualVentas.md", "ManualVentas" },
        { "ManualCompras.md", "ManualCompras" },
        { "ManualInventario.md", "ManualInventario" },
        { "ManualClientes.md", "ManualClientes" },
        { "ManualProveedores.md", "ManualProveedores" },
        { "ManualUsuarios.md", "ManualUsuarios" },
        { "ManualTickets.md", "ManualTickets" },
        { "ManualCortes.md", "ManualCortes" },
        { "ManualReportes.md", "ManualReportes" },
        { "ManualConfiguracion.md", "ManualConfiguracion" },
        { "ManualAcercaDe.md", "ManualAcercaDe" },
        { "ManualBackupNube.md", "ManualBackupNube" },
        { "ManualGruaVehiculos.md", "ManualGruaVehiculos" }
    };

    /// <summary>
    /// Optional docs folder from the constructor. ObtenerRutaSimpleDocs prefers it only when it is
    /// non-blank and the directory exists; otherwise the search over default locations runs.
    /// </summary>
    private readonly string _rutaDocsDirecta;

    /// <summary>
    /// Constructor de ServicioAyuda.
    /// </summary>
    /// <param name="rutaDocsDirecta">Ruta absoluta opcional para apuntar a los documentos markdown.</param>
    public ServicioAyuda(string rutaDocsDirecta = null)
    {
        // No check happens here: a null, blank or missing path is accepted and simply ignored at
        // lookup time.
        _rutaDocsDirecta = rutaDocsDirecta;
    }

    /// <summary>
    /// List order matters. The first entry is the fallback for unknown keys in
    /// ObtenerGuiaModuloAsync, and lookups by key or navigation tag take the first match in this
    /// order. Search also visits the manuals in this order. NombreArchivo is both the disk file
    /// name and the suffix of the embedded resource name.
    /// </summary>
    private static readonly List<DtoModuloManual> ManualesModulos = new()
    {
        new()
        {
            Clave = "ManualDashboard",
            Titulo = "Controles de Mando",
            Subtitulo = "Monitoreo en tiempo real de ventas, alertas y flujo de caja.",
            IconoSymbol = "⌂",
            TagNavegacion = "Dashboard",
            NombreArchivo = "ManualDashboard.md",
            Orden = 1
        },
        new()
        {
            Clave = "ManualPuntoVenta",
            Titulo = "Mesa de Trabajo POS",
            Subtitulo = "Cobro rápido, auditoría y escaneo de código de barras.",
            IconoSymbol = "⧉",
            TagNavegacion = "ManualPuntoVenta",
            NombreArchivo = "ManualPuntoVenta.md",
            Orden = 2
        },
        new()
        {
            Clave = "ManualProductos",
            Titulo = "Inventario de Productos",
            Subtitulo = "Gestión de catálogo, precios y existencias minoristas.",
            IconoSymbol = "▣",
            TagNavegacion = "Productos",
            NombreArchivo = "ManualProductos.md",
            Orden = 3
        },
        new()
        {
            Clave = "ManualVentas",
            Titulo = "Historial de Ventas",
            Subtitulo = "Comprobantes, clientes y control de pagos pendientes.",
            IconoSymbol = "◳",
            TagNavegacion = "ManualVentas",
            NombreArchivo = "ManualVentas.md",
            Orden = 4
        },
        new()
        {
            Clave = "ManualCompras",
            Titulo = "Gestión de Compras",
            Subtitulo = "Abastecimiento y recepción de entrega de proveedores.",
            IconoSymbol = "▤",
            TagNavegacion = "ManualCompras",
            NombreArchivo = "ManualCompras.md",
            Orden = 5
        },
        new()
        {
            Clave = "ManualInventario",
            Titulo = "Trazabilidad Kardex",
            Subtitulo = "Auditoría de entradas, salidas y mermas de artículos.",
            IconoSymbol = "▦",
            TagNavegacion = "ManualInventario",
            NombreArchivo = "ManualInventario.md",
            Orden = 6
        },
        new()
        {
            Clave = "ManualClientes",
            Titulo = "Programa de Clientes",
            Subtitulo = "Gestión de documentos fiscales, e ID de comprador.",
            IconoSymbol = "◻",
            TagNavegacion = "ManualClientes",
            NombreArchivo = "ManualClientes.md",
            Orden = 7
        },
        new()
        {
            Clave = "ManualProveedores",
            Titulo = "Gestión de Proveedores",
            Subtitulo = "Directorio de suministros, contactos y condiciones.",
            IconoSymbol = "⚿",
            TagNavegacion = "ManualProveedores",
            NombreArchivo = "ManualProveedores.md",
            Orden = 8
        },
        new()
        {
            Clave = "ManualUsuarios",
            Titulo = "Usuarios y Roles RBAC",
            Subtitulo = "Autenticación PIN segura, accesos y bitácora de actividad.",
            IconoSymbol = "⚷",
            TagNavegacion = "ManualUsuarios",
            NombreArchivo = "ManualUsuarios.md",
            Orden = 9
        },
        new()
        {
            Clave = "ManualTickets",
            Titulo = "Tickets de Venta y PDFs",
            Subtitulo = "Estructura, formatos y generación oficial de recibos.",
            IconoSymbol = "⌗",
            TagNavegacion = "ManualTickets",
            NombreArchivo = "ManualTickets.md",
            Orden = 10
        },
        new()
        {
            Clave = "ManualCortes",
            Titulo = "Cortes de Caja",
            Subtitulo = "Cuadre de efectivo, arqueo ciego e ingresos de caja.",
            IconoSymbol = "⌘",
            TagNavegacion = "ManualCortes",
            NombreArchivo = "ManualCortes.md",
            Orden = 11
        },
        new()
        {
            Clave = "ManualReportes",
            Titulo = "Reportes Avanzados",
            Subtitulo = "Gráficas comparativas, filtros y exportación a Excel.",
            IconoSymbol = "◰",
            TagNavegacion = "ManualReportes",
            NombreArchivo = "ManualReportes.md",
            Orden = 12
        },
        new()
        {
            Clave = "ManualConfiguracion",
            Titulo = "Opciones y Configuración",
            Subtitulo = "Parámetros del negocio, régimen IVA y licencia offline.",
            IconoSymbol = "⚙",
            TagNavegacion = "ManualConfiguracion",
            NombreArchivo = "ManualConfiguracion.md",
            Orden = 13
        },
        new()
        {
            Clave = "ManualAcercaDe",
            Titulo = "Acerca de GalneRen",
            Subtitulo = "Ficha técnica, compilación limpia e información legal.",
            IconoSymbol = "◉",
            TagNavegacion = "ManualAcercaDe",
            NombreArchivo = "ManualAcercaDe.md",
            Orden = 14
        },
        new()
        {
            Clave = "ManualBackupNube",
            Titulo = "Respaldo en la Nube",
            Subtitulo = "Sincronización Supabase, clave KEK y recuperación RPO.",
            IconoSymbol = "☁",
            TagNavegacion = "Configuracion",
            NombreArchivo = "ManualBackupNube.md",
            Orden = 15
        },
        new()
        {
            Clave = "ManualGruaVehiculos",
            Titulo = "Logística de Grúa y Vehículos",
            Subtitulo = "Manual operativo de la grúa, automóviles, camionetas, camiones y contactos.",
            IconoSymbol = "▷",
            TagNavegacion = "ManualGruaVehiculos",
            NombreArchivo = "ManualGruaVehiculos.md",
            Orden = 16
        }
    };

    /// <summary>
    /// Shortcut data in display order. GenerarHtmlAtajosTeclado groups it by Categoria, keeping
    /// first-seen order, and search matches against Tecla, Titulo and Accion. BadgeVariante is only
    /// handed to callers through ObtenerAtajosTecladoAsync; nothing in this class reads it.
    /// </summary>
    private static readonly List<DtoAtajoTeclado> AtajosTeclado = new()
    {
        new() { Tecla = "F2", Titulo = "Cobrar y Finalizar Venta", Accion = "Confirma la cesta activa, calcula el cambio y descuenta stock.", Categoria = "Punto de Venta", BadgeVariante = "default" },
        new() { Tecla = "F1", Titulo = "Abrir Ayuda", Accion = "Abre este diccionario interactivo y la documentación oficial.", Categoria = "Sistema Global", BadgeVariante = "outline" },
        new() { Tecla = "F12", Titulo = "Verificar Actualizaciones GitHub", Accion = "Consulta de nuevas versiones inicial en el portal de lanzamientos.", Categoria = "Instalador y Parches", BadgeVariante = "secondary" },
        new() { Tecla = "F7", Titulo = "Retorno de Mercancía", Accion = "Registra devoluciones físicas y reingreso automático en Kardex.", Categoria = "Ventas y Caja", BadgeVariante = "secondary" },
        new() { Tecla = "Esc", Titulo = "Cerrar Diálogo / Deseleccionar", Accion = "Cancela operaciones pendientes, cierra alertas y panel de ayuda.", Categoria = "Sistema Global", BadgeVariante = "info" },
        new() { Tecla = "F8", Titulo = "Cortes de Caja", Accion = "Apertura de turnos diarios y auditoría ciega de efectivo.", Categoria = "Ventas y Caja", BadgeVariante = "info" },
        new() { Tecla = "Ctrl+N", Titulo = "Alta Acelerada", Accion = "Crear cliente o registro dependiendo del módulo.", Categoria = "Atajos Rápidos", BadgeVariante = "secondary" },
        new() { Tecla = "Ctrl+Z", Titulo = "Navegación Atrás", Accion = "Retrocede en el historial de la ventana activa.", Categoria = "Atajos Rápidos", BadgeVariante = "success" },
        new() { Tecla = "F3", Titulo = "Cambiar Lista de Precios", Accion = "Alterna precios mayoreo (X2) o minoreo de la tabla de precios.", Categoria = "Punto de Venta", BadgeVariante = "success" },
        new() { Tecla = "F4", Titulo = "Cambio de Cliente", Accion = "Reemplaza el cliente activo de la venta desde el meta-panel.", Categoria = "Punto de Venta", BadgeVariante = "success" },
        new() { Tecla = "F9", Titulo = "Gestión de Productos", Accion = "Abre el catálogo maestro de productos directamente.", Categoria = "Inventario", BadgeVariante = "secondary" },
        new() { Tecla = "Supr", Titulo = "Remover Item", Accion = "Elimina el ítem seleccionado de la cesta de caja o catálogo.", Categoria = "Atajos Rápidos", BadgeVariante = "destructive" },
        new() { Tecla = "F6", Titulo = "Buscar Cotizaciones", Accion = "Rescata tickets en espera desde la ventana de suspensiones.", Categoria = "Ventas y Caja", BadgeVariante = "warning" },
        new() { Tecla = "Modo Rafaguea", Titulo = "Pickups PLU (Chino 7)", Accion = "Escaneos mayores a 8 caracteres métricos disparan auto-pesajes cárnicos.", Categoria = "Básculas y Escáner", BadgeVariante = "accent" },
        new() { Tecla = "Enter", Titulo = "Agregar Producto", Accion = "Confirma el código escaneado o capturado y lo añade a la cesta.", Categoria = "Captura de Productos", BadgeVariante = "default" },
        new() { Tecla = "F5", Titulo = "Guardar Cotización", Accion = "Preseleccionar pendiente virtual de la venta suspendida.", Categoria = "Punto de Venta", BadgeVariante = "secondary" },
        new() { Tecla = "Ctrl+M", Titulo = "Registrar Merma", Accion = "Da de baja existencias dañadas o caducadas con registro en Kardex.", Categoria = "Inventario", BadgeVariante = "destructive" }
    };

    /// <inheritdoc />
    public Task<ResultadoOperacion<IReadOnlyList<DtoModuloManual>>> ListarModulosAsync()
    {
        // The shared static list itself is returned as IReadOnlyList, so every caller gets the
        // same instance. The task is already completed and carries an empty message.
        return Task.FromResult(ResultadoOperacion<IReadOnlyList<DtoModuloManual>>.Exito(ManualesModulos, string.Empty));
    }

    /// <inheritdoc />
    public Task<ResultadoOperacion<IReadOnlyList<DtoAtajoTeclado>>> ObtenerAtajosTecladoAsync()
    {
        // Same pattern as ListarModulosAsync: there is no I/O, and the static shortcut list is
        // returned directly in a completed task.
        return Task.FromResult(ResultadoOperacion<IReadOnlyList<DtoAtajoTeclado>>.Exito(AtajosTeclado, string.Empty));
    }

    /// <inheritdoc />
    public Task<ResultadoOperacion<string>> ObtenerHtmlAtajosAsync()
    {
        // The shortcut page is rebuilt from AtajosTeclado on every call; nothing is cached.
        return Task.FromResult(ResultadoOperacion<string>.Exito(GenerarHtmlAtajosTeclado(), string.Empty));
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoGuiaManual>> ObtenerGuiaModuloAsync(string claveModulo)
    {
        // Resolution tries Clave first, then TagNavegacion, both ignoring case, and falls back to
        // the first manual. For example, "dashboard" misses every Clave but matches the tag of
        // ManualDashboard. "Configuracion" matches no Clave and resolves to ManualBackupNube,
        // whose tag it is. A null or unknown key yields ManualDashboard.
        DtoModuloManual modulo = ManualesModulos.FirstOrDefault(m => string.Equals(m.Clave, claveModulo, StringComparison.OrdinalIgnoreCase))
                                 ?? ManualesModulos.FirstOrDefault(m => string.Equals(m.TagNavegacion, claveModulo, StringComparison.OrdinalIgnoreCase))
                                 ?? ManualesModulos[0];

        // The folder comes from ObtenerRutaSimpleDocs, which can fall back to the application base
        // directory; a missing docs folder then just makes File.Exists return false below.
        string rutaDocs = ObtenerRutaSimpleDocs();
        string rutaArchivo = Path.Combine(rutaDocs, modulo.NombreArchivo);
        string contenidoRaw = null;

        // A file on disk takes precedence over the embedded copy. Read errors are swallowed and
        // treated like a missing file.
        if (File.Exists(rutaArchivo))
        {
            try
            {
                contenidoRaw = await File.ReadAllTextAsync(rutaArchivo);
            }
            catch
            {
                contenidoRaw = null;
            }
        }

        // An empty or whitespace-only file counts as missing, so the embedded resource is tried
        // next.
        if (string.IsNullOrWhiteSpace(contenidoRaw))
        {
            contenidoRaw = LeerManualEmbebido(modulo.NombreArchivo);
        }

        // When neither source has text, a generic guide built from the catalogue entry is returned
        // as a success rather than a failure. Its ContenidoHtml is the error page without a
        // technical detail, so callers still get a displayable page.
        if (string.IsNullOrWhiteSpace(contenidoRaw))
        {
            DtoGuiaManual guiaMock = new()
            {
                Clave = modulo.Clave,
                Titulo = modulo.Titulo,
                Subtitulo = modulo.Subtitulo,
                Introduccion = "(es)La documentación detallada de este módulo se encuentra disponible en la página web oficial del fabricante al presionar el botón de 'Documentación Oficial'.\n\n(en)Detailed module documentation is available on the official vendor website by clicking the 'Official Documentation' button.",
                ContenidoHtml = GenerarEstadoErrorLectura(modulo, null),
                Secciones = new[]
                {
                    new DtoSeccionGuia { Numero = 1, Titulo = "(es)Instrucciones Generales / (en)General Instructions", Contenido = "(es)El módulo " + modulo.Titulo + " cuenta con funcionalidades automáticas de control de stock, registro de auditoría y pie de página continuo con los datos comerciales oficiales. / (en)This module includes automated stock control, audit logging, and continuous footer display with official corporate details.", TipDestacado = "(es)Tip: Todos los cambios quedan protegidos y cifrados localmente de forma privada. / (en)Tip: All changes are safeguarded and locally encrypted privately." }
                },
                PreguntasFrecuentes = Array.Empty<DtoPreguntaFrecuente>()
            };

            return ResultadoOperacion<DtoGuiaManual>.Exito(guiaMock, string.Empty);
        }

        // Only parsing errors become a failure result, carrying the exception message and the
        // ERROR_PROCESAMIENTO_MANUAL code. Rendering errors are already caught inside
        // GenerarHtmlGuia and turned into an error page.
        try
        {
            DtoGuiaManual guiaParseada = ParsearContenidoMarkdown(modulo, contenidoRaw);
            return ResultadoOperacion<DtoGuiaManual>.Exito(guiaParseada, string.Empty);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<DtoGuiaManual>.Falla("(es)Error al procesar el manual / (en)Error processing manual: " + ex.Message, "ERROR_PROCESAMIENTO_MANUAL");
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<IReadOnlyList<DtoResultadoBusquedaAyuda>>> BuscarEnGuiasAsync(string termino)
    {
        // Terms shorter than two characters after trimming return an empty success without
        // touching any file. For example, " a " gives no results, while "F2" is searched.
        if (string.IsNullOrWhiteSpace(termino) || termino.Trim().Length < 2)
        {
            return ResultadoOperacion<IReadOnlyList<DtoResultadoBusquedaAyuda>>.Exito(Array.Empty<DtoResultadoBusquedaAyuda>(), string.Empty);
        }

        // All matching below uses OrdinalIgnoreCase, so the trimmed term is compared as it is,
        // with no case conversion.
        string terminoMinuscula = termino.Trim();
        List<DtoResultadoBusquedaAyuda> resultados = new();
        string rutaDocs = ObtenerRutaSimpleDocs();

        // Each manual is read independently. A manual that can be read neither from disk nor from
        // resources is skipped, not reported.
        foreach (DtoModuloManual modulo in ManualesModulos)
        {
            string rutaArchivo = Path.Combine(rutaDocs, modulo.NombreArchivo);
            string[] lineasArchivo = null;

            // Unlike ObtenerGuiaModuloAsync, the embedded copy is consulted only when the disk
            // read did not happen or threw. An existing empty file yields zero lines, and that
            // manual is skipped at the length check.
            if (File.Exists(rutaArchivo))
            {
                try
                {
                    lineasArchivo = await File.ReadAllLinesAsync(rutaArchivo);
                }
                catch
                {
                    lineasArchivo = null;
                }
            }

            if (lineasArchivo == null)
            {
                string contenido = LeerManualEmbebido(modulo.NombreArchivo);
                if (!string.IsNullOrWhiteSpace(contenido))
                {
                    // Splitting on all three line-ending forms gives the same kind of line array
                    // that ReadAllLinesAsync produces, so both sources feed the same loop.
                    lineasArchivo = contenido.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                }
            }

            if (lineasArchivo == null || lineasArchivo.Length == 0)
            {
                continue;
            }

            try
            {
                // The section name starts as the manual title for lines before the first "## "
                // heading and changes at each "## " heading. "### " subheadings do not match the
                // prefix and leave it unchanged. A matching heading line is reported under its own
                // title.
                string seccionVigente = modulo.Titulo;
                for (int i = 0; i < lineasArchivo.Length; i++)
                {
                    string lineaActual = lineasArchivo[i].Trim();
                    if (lineaActual.StartsWith("## "))
                    {
                        seccionVigente = lineaActual.TrimStart('#').Trim();
                    }

                    if (lineaActual.Contains(terminoMinuscula, StringComparison.OrdinalIgnoreCase))
                    {
                        string fragmentoPulido = LimpiarFragmentoMarkdown(lineaActual);
                        // Fragments of ten characters or fewer after cleaning are dropped. For
                        // example, "- F2 cobra" has exactly 10 and is ignored, while "- F2 cobra
                        // ya" is kept. Markdown markers such as "- " or "**" are not removed by
                        // the cleaner and count toward the length.
                        if (!string.IsNullOrWhiteSpace(fragmentoPulido) && fragmentoPulido.Length > 10)
                        {
                            resultados.Add(new DtoResultadoBusquedaAyuda
                            {
                                ModuloClave = modulo.Clave,
                                ModuloTitulo = modulo.Titulo,
                                ModuloIcono = modulo.IconoSymbol,
                                SeccionTitulo = seccionVigente,
                                FragmentoCoincidencia = fragmentoPulido
                            });

                            // File matches stop at 25. This break leaves the line loop, and the
                            // same check after the try leaves the module loop.
                            if (resultados.Count >= 25)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Any exception while scanning a manual is swallowed by the empty catch above, and the
            // matches already added from that manual stay. This repeated check then stops visiting
            // further manuals once 25 are collected.
            if (resultados.Count >= 25)
            {
                break;
            }
        }

        // Shortcut matches are added after the file scan and are not limited by the 25 cap, so the
        // total returned can exceed 25.
        foreach (DtoAtajoTeclado atajo in AtajosTeclado)
        {
            if (atajo.Tecla.Contains(terminoMinuscula, StringComparison.OrdinalIgnoreCase) ||
                atajo.Titulo.Contains(terminoMinuscula, StringComparison.OrdinalIgnoreCase) ||
                atajo.Accion.Contains(terminoMinuscula, StringComparison.OrdinalIgnoreCase))
            {
                // Inserting at index 0 puts shortcuts ahead of manual matches, and in reverse list
                // order. For "caja", F8 matches by title and Supr by action; F8 is inserted first,
                // then Supr goes in front of it, so the results begin with Supr, then F8.
                resultados.Insert(0, new DtoResultadoBusquedaAyuda
                {
                    ModuloClave = "Atajos",
                    ModuloTitulo = "(es)Atajos de Teclado / (en)Keyboard Shortcuts",
                    ModuloIcono = "⌨",
                    SeccionTitulo = $"Tecla: {atajo.Tecla} - {atajo.Titulo}",
                    FragmentoCoincidencia = atajo.Accion
                });
            }
        }

        return ResultadoOperacion<IReadOnlyList<DtoResultadoBusquedaAyuda>>.Exito(resultados, string.Empty);
    }

    /// <summary>
    /// Returns the first existing folder from this order: the injected path; Documentacion\Manuales
    /// under the base directory; the same folder four and five levels up; and the relative path
    /// resolved against the current working directory. If none exists, the base directory is
    /// returned, so callers can still combine a file name and simply find no file there.
    /// </summary>
    private string ObtenerRutaSimpleDocs()
    {
        if (!string.IsNullOrWhiteSpace(_rutaDocsDirecta) && Directory.Exists(_rutaDocsDirecta))
        {
            // The injected path is returned as given, without GetFullPath normalization.
            return _rutaDocsDirecta;
        }

        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string[] candidates = new[]
        {
            Path.Combine(baseDirectory, "Documentacion", "Manuales"),
            Path.Combine(baseDirectory, "..", "..", "..", "..", "Documentacion", "Manuales"),
            Path.Combine(baseDirectory, "..", "..", "..", "..", "..", "Documentacion", "Manuales"),
            @"Documentacion\Manuales"
        };

        foreach (string candidato in candidates)
        {
            if (Directory.Exists(candidato))
            {
                // GetFullPath resolves the ".." segments, so later Path.Combine calls and
                // displayed paths get an absolute path.
                return Path.GetFullPath(candidato);
            }
        }

        return baseDirectory;
    }

    /// <summary>
    /// Tries semilla joined with the relative image path first. It then tries Documentacion\img
    /// under the base directory, four and five levels up, and relative to the working directory and
    /// its parent. If nothing exists it returns the first candidate even though it does not exist;
    /// the caller tests File.Exists and shows a placeholder.
    /// </summary>
    private static string ResolverRutaImagen(string semilla, string rutaSimple)
    {
        string rutaEmbebida = Path.Combine(semilla, rutaSimple);
        if (File.Exists(rutaEmbebida))
        {
            return rutaEmbebida;
        }

        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string[] candidates = new[]
        {
            Path.Combine(baseDirectory, "Documentacion", "img", rutaSimple),
            Path.Combine(baseDirectory, "..", "..", "..", "..", "Documentacion", "img", rutaSimple),
            Path.Combine(baseDirectory, "..", "..", "..", "..", "..", "Documentacion", "img", rutaSimple),
            Path.Combine(@"Documentacion\img", rutaSimple),
            Path.Combine(@"..\Documentacion\img", rutaSimple)
        };

        foreach (string candidato in candidates)
        {
            if (File.Exists(candidato))
            {
                return Path.GetFullPath(candidato);
            }
        }

        return rutaEmbebida;
    }

    /// <summary>
    /// Embedded manuals are found by prefixing the file name; ManualVentas.md becomes
    /// GalneRen.Nucleo.Documentacion.Manuales.ManualVentas.md. Returns null when the resource is
    /// absent or reading throws, and both callers treat that as no content.
    /// </summary>
    private static string LeerManualEmbebido(string nombreArchivo)
    {
        try
        {
            Assembly assembly = typeof(ServicioAyuda).Assembly;
            string resourceName = "GalneRen.Nucleo.Documentacion.Manuales." + nombreArchivo;
            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }
            using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            // The text is decoded as UTF-8 regardless of the system code page.
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Makes a single pass over trimmed lines, driven by state. Before the first "## " heading, a
    /// "# " line sets the title, a line wrapped in asterisks sets the subtitle, and other non-list
    /// lines form the introduction. Each "## " heading closes the previous section and opens a new
    /// one. Tip-like lines set the section tip, and other lines become section body. "## Preguntas
    /// Frecuentes" switches to FAQ mode for the rest of the text. The HTML body is rendered
    /// separately from the whole Markdown, not from these pieces.
    /// </summary>
    private DtoGuiaManual ParsearContenidoMarkdown(DtoModuloManual modulo, string markdown)
    {
        string[] lineas = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        List<DtoSeccionGuia> seccionesList = new();
        List<DtoPreguntaFrecuente> faqList = new();

        string tituloExtraido = modulo.Titulo;
        string subtituloExtraido = modulo.Subtitulo;
        List<string> introLineas = new();

        // A null or blank tituloSeccionVigente means the parser is still in the header area; the
        // title, subtitle and intro branches test it.
        string tituloSeccionVigente = null;
        List<string> contenidoSeccionVigente = new();
        string tipSeccionVigente = null;

        // consecutivoSec counts flushed sections, so section numbers start at 1 and have no gaps.
        int consecutivoSec = 0;
        bool enFaq = false;
        string faqPreguntaVigente = null;
        List<string> faqRespuestaVigente = new();

        foreach (string lineaOriginal in lineas)
        {
            string linea = lineaOriginal.Trim();

            // Only "# " with a space qualifies, so "## " headings never reach this branch. A "# "
            // line after the first section is kept as raw body text.
            if (linea.StartsWith("# ") && string.IsNullOrWhiteSpace(tituloSeccionVigente))
            {
                tituloExtraido = linea.Substring(2, linea.Length - 2).Trim();
                continue;
            }

            // Trim('*') strips every leading and trailing asterisk, so "*Guía rápida*" and "**Guía
            // rápida**" both give "Guía rápida". A later such line in the header area replaces an
            // earlier one.
            if (linea.StartsWith("*") && linea.EndsWith("*") && linea.Length > 2 && string.IsNullOrWhiteSpace(tituloSeccionVigente))
            {
                subtituloExtraido = linea.Trim('*');
                continue;
            }

            // The FAQ heading is matched by prefix, ignoring case, and takes priority over the
            // generic "## " branch below. The open section is flushed here because the
            // end-of-document flush is skipped once FAQ mode is on.
            if (linea.StartsWith("## Preguntas Frecuentes", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(tituloSeccionVigente))
                {
                    consecutivoSec++;
                    seccionesList.Add(new DtoSeccionGuia
                    {
                        Numero = consecutivoSec,
                        Titulo = tituloSeccionVigente,
                        Contenido = string.Join("\n", contenidoSeccionVigente).Trim(),
                        TipDestacado = tipSeccionVigente
                    });

                    contenidoSeccionVigente.Clear();
                    tipSeccionVigente = null;
                }
                // FAQ mode never ends: every later line, including further "## " headings, is
                // handled by the FAQ branch.
                enFaq = true;
                continue;
            }

            if (enFaq)
            {
                // A question starts at a line beginning with "**Pregunta:**". The captured text
                // gets a bilingual prefix and a trailing "?"; for example, "**Pregunta:** ¿Cómo
                // anulo un ticket" becomes "(es)Pregunta / (en)Question: ¿Cómo anulo un ticket?".
                Match matchQuestion = Regex.Match(linea, @"^\*\*Pregunta:\*\*\s*(.*)", RegexOptions.IgnoreCase);
                if (matchQuestion.Success)
                {
                    // Starting a new question saves the previous one. Its answer lines are joined
                    // with blank lines so they stay separate paragraphs.
                    if (!string.IsNullOrWhiteSpace(faqPreguntaVigente))
                    {
                        faqList.Add(new DtoPreguntaFrecuente
                        {
                            Pregunta = faqPreguntaVigente,
                            Respuesta = string.Join("\n\n", faqRespuestaVigente).Trim()
                        });
                        faqRespuestaVigente.Clear();
                    }
                    faqPreguntaVigente = "(es)Pregunta / (en)Question: " + matchQuestion.Groups[1].Value + "?";
                    string respInmediata = linea.Substring(matchQuestion.Length, linea.Length - matchQuestion.Length).Trim();
                    if (!string.IsNullOrWhiteSpace(respInmediata))
                    {
                        faqRespuestaVigente.Add(LimpiarFragmentoMarkdown(respInmediata));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(faqPreguntaVigente) && !string.IsNullOrWhiteSpace(linea))
                {
                    // Lines before the first question and blank lines are dropped. Every other
                    // line is cleaned of HTML and capture markers before it is added to the
                    // current answer.
                    faqRespuestaVigente.Add(LimpiarFragmentoMarkdown(linea));
                }
                continue;
            }

            // A new "## " heading flushes the open section, if any, before starting the next. The
            // text after "## " becomes the new section title.
            if (linea.StartsWith("## "))
            {
                if (!string.IsNullOrWhiteSpace(tituloSeccionVigente))
                {
                    consecutivoSec++;
                    seccionesList.Add(new DtoSeccionGuia
                    {
                        Numero = consecutivoSec,
                        Titulo = tituloSeccionVigente,
                        Contenido = string.Join("\n", contenidoSeccionVigente).Trim(),
                        TipDestacado = tipSeccionVigente
                    });

                    contenidoSeccionVigente.Clear();
                    tipSeccionVigente = null;
                }

                tituloSeccionVigente = linea.Substring(3, linea.Length - 3).Trim();
            }
            else if (linea.StartsWith("> ") || linea.StartsWith("💡") || linea.StartsWith("⚠️") || linea.StartsWith("ℹ️") || linea.StartsWith("✅") || linea.StartsWith("**Tip:**") || linea.StartsWith("**Nota:**"))
            {
                // Tip lines are recognised by a quote marker, one of the listed emoji, or a bold
                // Tip/Nota label. Leading '>' characters are removed but the label text stays; for
                // example, "> **Tip:** Use F2" gives "**Tip:** Use F2". Only the last tip of a
                // section is kept. A tip placed before the first heading attaches to the first
                // section, because the tip is only reset on a flush.
                tipSeccionVigente = LimpiarFragmentoMarkdown(linea.TrimStart('>').Trim());
            }
            else if (string.IsNullOrWhiteSpace(tituloSeccionVigente))
            {
                // The introduction skips blank lines, bullet lines starting with "- " and
                // pin-marked lines. Kept lines are later joined with single spaces into one
                // paragraph.
                if (!linea.StartsWith("- ") && !linea.StartsWith("📌") && !string.IsNullOrWhiteSpace(linea))
                {
                    introLineas.Add(LimpiarFragmentoMarkdown(linea));
                }
            }
            else
            {
                // Body lines keep their original indentation (lineaOriginal, not the trimmed
                // copy), so nested lists and code blocks remain valid Markdown. Blank lines are
                // kept too.
                contenidoSeccionVigente.Add(lineaOriginal);
            }
        }

        // The last section is flushed here only when FAQ mode never started, since the FAQ heading
        // has already flushed it otherwise.
        if (!string.IsNullOrWhiteSpace(tituloSeccionVigente) && !enFaq)
        {
            consecutivoSec++;
            seccionesList.Add(new DtoSeccionGuia
            {
                Numero = consecutivoSec,
                Titulo = tituloSeccionVigente,
                Contenido = string.Join("\n", contenidoSeccionVigente).Trim(),
                TipDestacado = tipSeccionVigente
            });
        }

        // The last question has no following question to flush it, so it is saved here.
        if (!string.IsNullOrWhiteSpace(faqPreguntaVigente))
        {
            faqList.Add(new DtoPreguntaFrecuente
            {
                Pregunta = faqPreguntaVigente,
                Respuesta = string.Join("\n\n", faqRespuestaVigente).Trim()
            });
        }

        // Title and subtitle come from the Markdown when present, otherwise from the catalogue
        // entry. ContenidoHtml comes from GenerarHtmlGuia, whose header uses the catalogue title,
        // not the extracted one.
        return new DtoGuiaManual
        {
            Clave = modulo.Clave,
            Titulo = tituloExtraido,
            Subtitulo = subtituloExtraido,
            Introduccion = string.Join(" ", introLineas).Trim(),
            ContenidoHtml = GenerarHtmlGuia(modulo, markdown),
            Secciones = seccionesList,
            PreguntasFrecuentes = faqList
        };
    }

    /// <summary>
    /// Markdig renders the full Markdown, then image tags are inlined and links to other manuals
    /// are rewritten. Capture and alert markers are replaced, and the result is wrapped in a header
    /// with the catalogue title and subtitle. Any exception yields the error page carrying the
    /// exception message, so callers receive HTML either way.
    /// </summary>
    private string GenerarHtmlGuia(DtoModuloManual modulo, string markdown)
    {
        try
        {
            string rawHtml = Markdig.Markdown.ToHtml(markdown, Pipeline);
            string docsPath = ObtenerRutaSimpleDocs();
            
            // Images are looked up under an img folder beside the manuals folder; for example,
            // docs at C:\App\Documentacion\Manuales give C:\App\Documentacion\img.
            string basePath = Path.GetFullPath(Path.Combine(docsPath, "..", "img"));
            
            // Only tags with exactly a src attribute followed by an alt attribute, separated by
            // whitespace, are rewritten. Img tags with other attributes or another order pass
            // through unchanged.
            string htmlConImagenes = Regex.Replace(rawHtml, @"<img\s+src=""(?<src>[^""]+)""\s+alt=""(?<alt>[^""]*)""\s*/?>", m =>
            {
                string src = m.Groups["src"].Value;
                string alt = m.Groups["alt"].Value;

                // Relative prefixes, the "Documentacion/img/" prefix and a leading "img/" segment
                // are removed so the path can be joined with an img folder. For example "./captura.png" becomes
                // "captura.png" and is looked up under basePath first.
                string rutaImagen = Regex.Replace(src.Replace("../", string.Empty).Replace("./", string.Empty).Replace("Documentacion/img/", string.Empty), "^img/", string.Empty).Replace('/', Path.DirectorySeparatorChar);
                // ResolverRutaImagen tries basePath first and then fixed fallback folders. It can
                // return a path that does not exist, hence the check below.
                string absolutaImagen = ResolverRutaImagen(basePath, rutaImagen);

                if (!File.Exists(absolutaImagen))
                {
                    // A missing image becomes a placeholder showing the original src and alt text
                    // instead of a broken image.
                    return $"<div class=\"doc-img-faltante\"><span>📷 Imagen no disponible</span> <code>{src}</code> <em>{alt}</em></div>";
                }

                try
                {
                    // The image is embedded as a base64 data URI, so the page needs no file access
                    // to display it. The whole file is read into memory to do this.
                    string b64 = Convert.ToBase64String(File.ReadAllBytes(absolutaImagen));
                    string ext = Path.GetExtension(absolutaImagen).ToLowerInvariant().TrimStart('.');
                    // The MIME type follows the extension. Any extension not listed, including png
                    // or webp, is labelled image/png.
                    string mime = ext switch
                    {
                        "jpg" or "jpeg" => "image/jpeg",
                        "gif" => "image/gif",
                        "svg" => "image/svg+xml",
                        _ => "image/png"
                    };
                    string dataUri = "data:" + mime + ";base64," + b64;
                    return $"<img src=\"{dataUri}\" alt=\"{alt}\" title=\"{alt}\" class=\"doc-img\" loading=\"lazy\" />";
                }
                catch
                {
                    string uriArchivo = new Uri(absolutaImagen).AbsoluteUri;
                    return $"<img src=\"{uriArchivo}\" alt=\"{alt}\" title=\"{alt}\" class=\"doc-img\" loading=\"lazy\" />";
                }
            });

            string htmlConEnlaces = Regex.Replace(htmlConImagenes, @"href=""(?:\./)?([^""#/]+\.md)""", m =>
            {
                string archivo = m.Groups[1].Value;
                if (MapaArchivosAClaves.TryGetValue(archivo, out string clave))
                {
                    return "href=\"ayuda://" + clave + "\"";
                }
                return m.Value;
            }, RegexOptions.IgnoreCase);

            // An emphasized [CAPTURA: …] marker turns into a screenshot pill that keeps its text.
            // Alert markers in Spanish and English are replaced anywhere in the HTML by the same
            // Spanish labels, so [!TIP] and [!CONSEJO] both render as Consejo.
            string htmlParchadoBase64 = Regex.Replace(htmlConEnlaces, @"<em>\[CAPTURA:\s*(.*?)\]</em>", "<span class=\"doc-screenshot-pill\">📷 Captura: $1</span>", RegexOptions.IgnoreCase)
                .Replace("[!NOTA]", "<span class=\"doc-alert doc-alert-nota\">📝 Nota</span>")
                .Replace("[!CONSEJO]", "<span class=\"doc-alert doc-alert-consejo\">💡 Consejo</span>")
                .Replace("[!ADVERTENCIA]", "<span class=\"doc-alert doc-alert-advertencia\">⚠️ Advertencia</span>")
                .Replace("[!IMPORTANTE]", "<span class=\"doc-alert doc-alert-importante\">❗ Importante</span>")
                .Replace("[!NOTE]", "<span class=\"doc-alert doc-alert-nota\">📝 Nota</span>")
                .Replace("[!TIP]", "<span class=\"doc-alert doc-alert-consejo\">💡 Consejo</span>")
                .Replace("[!WARNING]", "<span class=\"doc-alert doc-alert-advertencia\">⚠️ Advertencia</span>")
                .Replace("[!IMPORTANT]", "<span class=\"doc-alert doc-alert-importante\">❗ Importante</span>");

            // The header uses the catalogue title and subtitle rather than the Markdown's "# "
            // heading. That heading still appears inside the article body, because the full
            // Markdown was rendered.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class=\"doc-container\">");
            sb.AppendLine("<header class=\"doc-header doc-header-manual\">");
            sb.AppendLine($"<h1 class=\"doc-title\">{modulo.Titulo}</h1>");
            sb.AppendLine($"<p class=\"doc-subtitle\">{modulo.Subtitulo}</p>");
            sb.AppendLine("</header>");
            sb.AppendLine("<article class=\"doc-body\">");
            sb.AppendLine(htmlParchadoBase64);
            sb.AppendLine("</article></div>");

            return EnvolverDocumentoHtml(modulo.Titulo, sb.ToString());
        }
        catch (Exception ex)
        {
            return GenerarEstadoErrorLectura(modulo, ex.Message);
        }
    }

    /// <summary>
    /// Builds a card grid for each category. GroupBy keeps categories in order of first appearance
    /// and shortcuts in list order within each, so Punto de Venta comes first, led by F2, followed
    /// by Sistema Global with F1 and Esc.
    /// </summary>
    private static string GenerarHtmlAtajosTeclado()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("<div class=\"doc-container\">");
        sb.AppendLine("<header class=\"doc-header doc-header-atajos\">");
        sb.AppendLine("<h1 class=\"doc-title\">⌨️ Mapa Global de Shortcuts y Teclas Calientes</h1>");
        sb.AppendLine("<p class=\"doc-subtitle\">Estos comandos operan de manera global en GalneRen para acelerar el ritmo de venta en cajas físicas de tiendas:</p>");
        sb.AppendLine("</header>");
        sb.AppendLine("<p class=\"doc-hint\">Pulse la tecla indicada en cualquier pantalla para ejecutar la acción asociada.</p>");

        var gruposCategorias = AtajosTeclado.GroupBy(a => a.Categoria);
        foreach (var grupo in gruposCategorias)
        {
            sb.AppendLine($"<div class=\"category-title\">📁 Categoría: {grupo.Key}</div>");
            sb.AppendLine("<div class=\"shortcuts-grid\">");
            
            foreach (var atajo in grupo)
            {
                sb.AppendLine("  <div class=\"shortcut-card\">");
                sb.AppendLine("    <div class=\"shortcut-key\">");
                sb.AppendLine($"      <span class=\"kbd-badge\">{atajo.Tecla}</span>");
                sb.AppendLine("    </div>");
                sb.AppendLine("    <div class=\"shortcut-info\">");
                sb.AppendLine($"      <div class=\"shortcut-title\">{atajo.Titulo}</div>");
                sb.AppendLine($"      <div class=\"shortcut-action\">{atajo.Accion}</div>");
                sb.AppendLine("    </div>");
                sb.AppendLine("  </div>");
            }

            sb.AppendLine("</div>");
        }

        sb.AppendLine("</div>");

        return EnvolverDocumentoHtml("Diccionario Global de Atajos de Teclado y Comandos de Velocidad", sb.ToString());
    }

    /// <summary>
    /// Serves both the no-content placeholder and rendering exceptions. With errorTecnico null the
    /// detail paragraph is left empty; otherwise the message is shown after "Detalle técnico:".
    /// </summary>
    private static string GenerarEstadoErrorLectura(DtoModuloManual modulo, string errorTecnico = null)
    {
        string html = $"<div class=\"doc-container\">\n<div class=\"doc-error\">\n<h1 class=\"doc-title\">{modulo.Titulo}</h1>\n" +
                      $"<p class=\"doc-subtitle\">{modulo.Subtitulo}</p>\n" +
                      $"<p>(es)No se pudo cargar el archivo / (en)Could not load file: <code>{modulo.NombreArchivo}</code></p>\n" +
                      $"<p class=\"doc-error-detail\">{(errorTecnico != null ? "Detalle técnico: " + errorTecnico + "." : string.Empty)}</p>\n" +
                      "</div>\n</div>";
        return EnvolverDocumentoHtml(modulo.Titulo, html);
    }

    /// <summary>
    /// Wraps a body in a standalone HTML document with an inline stylesheet. The braces are doubled
    /// because the template is an interpolated verbatim string, so only {titulo} and {cuerpo} are
    /// substituted.
    /// </summary>
    private static string EnvolverDocumentoHtml(string titulo, string cuerpo)
    {
        return $@"<!DOCTYPE html>
<html lang=""es"">
<head>
<meta charset=""UTF-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>{titulo}</title>
<style>
body {{ font-family: 'Segoe UI', Arial, sans-serif; margin: 0; padding: 24px; color: #1f2937; background: #ffffff; line-height: 1.6; }}
.doc-container {{ max-width: 960px; margin: 0 auto; }}
.doc-header {{ border-bottom: 1px solid #e5e7eb; margin-bottom: 20px; padding-bottom: 12px; }}
.doc-title {{ font-size: 28px; margin: 0 0 6px 0; }}
.doc-subtitle {{ color: #6b7280; margin: 0; }}
.doc-img {{ max-width: 100%; border: 1px solid #e5e7eb; border-radius: 8px; margin: 12px 0; }}
.doc-img-faltante {{ padding: 12px; border: 1px dashed #d1d5db; border-radius: 8px; color: #6b7280; margin: 12px 0; }}
.doc-screenshot-pill {{ display: inline-block; padding: 2px 10px; border-radius: 999px; background: #eef2ff; color: #4338ca; font-size: 12px; }}
.doc-alert {{ display: inline-block; font-weight: 600; margin-right: 6px; }}
.doc-alert-advertencia, .doc-alert-importante {{ color: #b45309; }}
.doc-error {{ padding: 16px; border: 1px solid #fecaca; background: #fef2f2; border-radius: 8px; }}
.category-title {{ font-size: 18px; font-weight: 600; margin: 24px 0 10px 0; }}
.shortcuts-grid {{ display: grid; grid-template-columns: repeat(auto-fill, minmax(280px, 1fr)); gap: 12px; }}
.shortcut-card {{ display: flex; gap: 12px; padding: 12px; border: 1px solid #e5e7eb; border-radius: 8px; }}
.kbd-badge {{ display: inline-block; min-width: 36px; padding: 4px 8px; border: 1px solid #d1d5db; border-bottom-width: 3px; border-radius: 6px; font-family: Consolas, monospace; text-align: center; background: #f9fafb; }}
.shortcut-title {{ font-weight: 600; }}
.shortcut-action {{ color: #4b5563; font-size: 14px; }}
table {{ border-collapse: collapse; width: 100%; }}
th, td {{ border: 1px solid #e5e7eb; padding: 6px 10px; text-align: left; }}
code {{ background: #f3f4f6; padding: 1px 4px; border-radius: 4px; }}
</style>
</head>
<body>
{cuerpo}
</body>
</html>";
    }

    /// <summary>
    /// Strips src attributes, img tags, any remaining HTML tags and [CAPTURA: …] markers, then
    /// trims; Markdown syntax is left as is. For example, "Pulse &lt;kbd&gt;F2&lt;/kbd&gt;
    /// [CAPTURA: caja]" gives "Pulse F2". Null or blank input returns an empty string.
    /// </summary>
    private static string LimpiarFragmentoMarkdown(string c)
    {
        if (string.IsNullOrWhiteSpace(c))
        {
            return string.Empty;
        }

        // The src attribute is removed first, so a quoted src containing '>' cannot cut the tag
        // patterns short. For example, <img src="a>b"> first becomes <img > and is then removed
        // whole, instead of leaving b"> behind.
        string txt = Regex.Replace(c, @"src=""[^""]*""", string.Empty);
        txt = Regex.Replace(txt, @"<img[^>]+>", string.Empty);
        txt = Regex.Replace(txt, @"<[^>]+>", string.Empty);
        txt = Regex.Replace(txt, @"\[CAPTURA:\s*[^\]]+\]", string.Empty);
        return txt.Trim();
    }
}
