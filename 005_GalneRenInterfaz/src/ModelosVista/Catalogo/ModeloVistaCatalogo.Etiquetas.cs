/*
 * Builds product label batches from the catalog view-model state and either sends them to a
 * printer or exports them to a PDF chosen by the user. It also generates internal barcodes and
 * SKUs for the product editor, and assigns a barcode to the product in the label modal.
 * ConstruirLotesEtiquetas is the common step that both output commands call after their own
 * guards. Both commands share the EstaImprimiendoEtiquetas busy flag and close the label modal on
 * success. The barcode assignment updates both the selected label product and its copy in
 * Productos, so the preview and catalog agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.Controles;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo
{
    /// <summary>
    /// Returns one DtoEtiquetaProducto per product, each carrying the shared options (copies, size,
    /// price and business-name flags), or an empty list when nothing qualifies. In bulk mode the
    /// scope flags are checked in order: all, category, then the checked items in
    /// _articulosSeleccionablesCache. Only active products are ever included, so three active and
    /// one inactive product give three entries.
    /// </summary>
    private List<DtoEtiquetaProducto> ConstruirLotesEtiquetas()
    {
        var lotes = new List<DtoEtiquetaProducto>();

        if (EsImpresionMasiva)
        {
            List<DtoProductoCatalogo> productosFiltrados = new();
            // The category scope with no category chosen falls back to every active product
            // instead of returning nothing.
            if (EsAlcanceTodos)
            {
                productosFiltrados = Productos.Where(p => p.Activo).ToList();
            }
            else if (EsAlcanceCategoria)
            {
                productosFiltrados = CategoriaEtiquetaSeleccionada != null
                    ? Productos.Where(p => p.Activo && p.CategoriaId == CategoriaEtiquetaSeleccionada.CategoriaId).ToList()
                    : Productos.Where(p => p.Activo).ToList();
            }
            else
            {
                // A HashSet makes each membership test constant-time while filtering Productos.
                var seleccionadosIds = _articulosSeleccionablesCache.Where(a => a.EstaSeleccionado).Select(a => a.ProductoId).ToHashSet();
                productosFiltrados = Productos.Where(p => p.Activo && seleccionadosIds.Contains(p.ProductoId)).ToList();
            }

            if (productosFiltrados.Count == 0)
            {
                return lotes;
            }

            // The business name falls back from the selected branch to the session branch, then to
            // a fixed default. It is null whenever business names are excluded.
            string? nombreNegocioEnEtiqueta = EtiquetaIncluirNegocio ? SucursalEtiquetaSeleccionada?.Nombre ?? _sesion?.SucursalNombre ?? "GalneRen" : null;

            foreach (var producto in productosFiltrados)
            {
                // Barcode precedence is commercial barcode, then internal code, then a fixed
                // all-zero string, so the label always has something to encode.
                string codigoBarras = !string.IsNullOrWhiteSpace(producto.CodigoBarras)
                    ? producto.CodigoBarras
                    : !string.IsNullOrWhiteSpace(producto.CodigoInterno)
                        ? producto.CodigoInterno
                        : "00000000";

                lotes.Add(new DtoEtiquetaProducto
                {
                    ProductoId = producto.ProductoId,
                    Nombre = producto.Nombre,
                    CodigoBarras = codigoBarras,
                    PrecioVenta = producto.PrecioVenta,
                    PrecioMayoreo = producto.PrecioMayoreo,
                    NombreNegocio = nombreNegocioEnEtiqueta,
                    CantidadCopias = EtiquetaCopias,
                    Tamano = EtiquetaTamanoSeleccionado,
                    IncluirPrecio = EtiquetaIncluirPrecio,
                    IncluirNombreNegocio = EtiquetaIncluirNegocio,
                    IncluirCodigoNumerico = true
                });
            }
        }
        else
        {
            // Single mode produces at most one entry, for the product chosen in the modal.
            if (EtiquetaProductoSeleccionado == null)
            {
                return lotes;
            }

            string codigoBarras = !string.IsNullOrWhiteSpace(EtiquetaProductoSeleccionado.CodigoBarras)
                ? EtiquetaProductoSeleccionado.CodigoBarras
                : !string.IsNullOrWhiteSpace(EtiquetaProductoSeleccionado.CodigoInterno)
                    ? EtiquetaProductoSeleccionado.CodigoInterno
                    : "00000000";

            string? nombreNegocioEnEtiqueta = EtiquetaIncluirNegocio ? SucursalEtiquetaSeleccionada?.Nombre ?? _sesion?.SucursalNombre ?? "GalneRen" : null;

            lotes.Add(new DtoEtiquetaProducto
            {
                ProductoId = EtiquetaProductoSeleccionado.ProductoId,
                Nombre = EtiquetaProductoSeleccionado.Nombre,
                CodigoBarras = codigoBarras,
                PrecioVenta = EtiquetaProductoSeleccionado.PrecioVenta,
                PrecioMayoreo = EtiquetaProductoSeleccionado.PrecioMayoreo,
                NombreNegocio = nombreNegocioEnEtiqueta,
                CantidadCopias = EtiquetaCopias,
                Tamano = EtiquetaTamanoSeleccionado,
                IncluirPrecio = EtiquetaIncluirPrecio,
                IncluirNombreNegocio = EtiquetaIncluirNegocio,
                IncluirCodigoNumerico = true
            });
        }

        return lotes;
    }

    /// <summary>
    /// Builds a default PDF name from the scope and a timestamp to the minute. For example, a
    /// category named "Bebidas Frías" becomes "Etiquetas_BebidasFrías_&lt;timestamp&gt;.pdf".
    /// </summary>
    private string GenerarNombreArchivoPdfSugerido()
    {
        string fechaStr = DateTime.Now.ToString("yyyyMMdd_HHmm");

        if (EsImpresionMasiva)
        {
            // A category name is used only when the category scope is active and a category is
            // selected. Otherwise the branch name or "Catalogo" is used.
            if (EsAlcanceCategoria && CategoriaEtiquetaSeleccionada != null)
            {
                string nombreCat = SanitizarNombreArchivo(CategoriaEtiquetaSeleccionada.Nombre);
                return $"Etiquetas_{nombreCat}_{fechaStr}.pdf";
            }

            string nombreCatalogo = SanitizarNombreArchivo(SucursalEtiquetaSeleccionada?.Nombre ?? "Catalogo");
            return $"Etiquetas_{nombreCatalogo}_{fechaStr}.pdf";
        }
        else
        {
            string productoSafe = SanitizarNombreArchivo(EtiquetaProductoSeleccionado?.Nombre ?? "Producto");
            return $"Etiquetas_{productoSafe}_{fechaStr}.pdf";
        }
    }

    /// <summary>
    /// Strips invalid file-name characters and all whitespace, then caps the result at 20
    /// characters. For example, "Pan Dulce/Conchas" becomes "PanDulceConchas". Input that is empty,
    /// or empty after stripping, becomes "Lote".
    /// </summary>
    private static string SanitizarNombreArchivo(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return "Lote";
        }

        var invalidos = System.IO.Path.GetInvalidFileNameChars();
        var safe = new string(nombre.Where(c => !invalidos.Contains(c) && !char.IsWhiteSpace(c)).ToArray());
        return safe.Length > 20 ? safe[..20] : string.IsNullOrWhiteSpace(safe) ? "Lote" : safe;
    }

    [RelayCommand]
    public async Task ImprimirEtiquetasAsync()
    {
        // The guards run before anything is built, and each one ends the command with an error
        // notification.
        if (_servicioEtiquetas == null)
        {
            MostrarNotificacion("El servicio de etiquetas no está disponible.", true);
            return;
        }

        // Letter-sheet sizes are refused here because they go through the PDF export command
        // instead.
        if (EsTamanoHojaCarta)
        {
            MostrarNotificacion("Las etiquetas en formato Hoja Carta (hojas blancas) deben generarse con el botón 'Exportar PDF'.", true);
            return;
        }

        if (EtiquetaCopias <= 0)
        {
            MostrarNotificacion("La cantidad de copias debe ser al menos 1.", true);
            return;
        }

        var lotes = ConstruirLotesEtiquetas();

        if (lotes.Count == 0)
        {
            MostrarNotificacion("No hay productos seleccionados para imprimir.", true);
            return;
        }

        // The busy flag is set only after validation passes, and the finally block always clears
        // it.
        EstaImprimiendoEtiquetas = true;

        try
        {
            // The preferences save is started but not awaited, so sending to the printer does not
            // wait on it.
            _ = GuardarPreferenciasEtiquetasAsync();

            var resultado = await _servicioEtiquetas.ImprimirEtiquetasAsync(lotes, EtiquetaImpresoraSeleccionada, EtiquetaCortarEntreEtiquetas);

            if (resultado.IsExito)
            {
                MostrarModalEtiquetas = false;
                // The total counts copies, not products. For example, three products at two copies
                // each report six labels for three products.
                int totalImpresas = lotes.Sum(l => l.CantidadCopias);
                string mensaje = EsImpresionMasiva
                    ? $"Se enviaron {totalImpresas} etiqueta(s) ({lotes.Count} productos) a '{EtiquetaImpresoraSeleccionada}'."
                    : $"Se enviaron {totalImpresas} etiqueta(s) a la impresora.";
                MostrarNotificacion(mensaje, false);
            }
            else
            {
                MostrarNotificacion(resultado.Mensaje, true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al imprimir etiquetas.");
            MostrarNotificacion("Error al enviar a la impresora: " + ex.Message, true);
        }
        finally
        {
            EstaImprimiendoEtiquetas = false;
        }
    }

    /// <summary>
    /// Mirrors ImprimirEtiquetasAsync but only accepts sizes allowed by PuedeExportarPdf, and asks
    /// for a destination file before doing any work.
    /// </summary>
    [RelayCommand]
    public async Task ExportarEtiquetasPdfAsync()
    {
        if (_servicioEtiquetas == null)
        {
            MostrarNotificacion("El servicio de etiquetas no está disponible.", true);
            return;
        }

        if (!PuedeExportarPdf)
        {
            MostrarNotificacion("Para exportar a PDF, seleccione un formato de Hoja Carta (30 o 24 etiquetas).", true);
            return;
        }

        if (EtiquetaCopias <= 0)
        {
            MostrarNotificacion("La cantidad de copias debe ser al menos 1.", true);
            return;
        }

        var lotes = ConstruirLotesEtiquetas();

        if (lotes.Count == 0)
        {
            MostrarNotificacion("No hay productos seleccionados para exportar.", true);
            return;
        }

        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar Etiquetas en Formato PDF",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = GenerarNombreArchivoPdfSugerido(),
            DefaultExt = ".pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // Cancelling the dialog exits quietly, before the busy flag is set.
        if (sfd.ShowDialog() != true)
        {
            return;
        }

        EstaImprimiendoEtiquetas = true;

        try
        {
            _ = GuardarPreferenciasEtiquetasAsync();

            var resultado = await _servicioEtiquetas.ExportarEtiquetasPdfAsync(lotes, sfd.FileName);

            if (resultado.IsExito)
            {
                MostrarModalEtiquetas = false;
                int totalImpresas = lotes.Sum(l => l.CantidadCopias);
                MostrarNotificacion($"PDF generado exitosamente ({totalImpresas} etiquetas): {sfd.SafeFileName}", false);

                // Opening the PDF in the shell's default viewer is best effort. A failure is
                // logged as a warning and reported without undoing the successful export.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "No se pudo abrir el archivo exportado {RutaArchivo}", sfd.FileName);
                    MostrarNotificacion("[AVISO] El archivo se exportó, pero no se pudo abrir automáticamente.", true);
                }
            }
            else
            {
                MostrarNotificacion(resultado.Mensaje, true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al exportar etiquetas a PDF.");
            MostrarNotificacion("Error al exportar a PDF: " + ex.Message, true);
        }
        finally
        {
            EstaImprimiendoEtiquetas = false;
        }
    }

    /// <summary>
    /// Puts a service-generated code into the editor's barcode field only. Nothing is assigned to a
    /// product here.
    /// </summary>
    [RelayCommand]
    public async Task GenerarCodigoBarrasInternoAsync()
    {
        try
        {
            var resultado = await _servicioCatalogo.GenerarCodigoBarrasInternoAsync();
            if (resultado.IsExito && !string.IsNullOrWhiteSpace(resultado.Datos))
            {
                EditorCodigoBarras = resultado.Datos;
                MostrarNotificacion($"Código interno '{resultado.Datos}' generado.", false);
            }
            else
            {
                MostrarNotificacion(resultado.Mensaje, true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al generar código de barras interno.");
            MostrarNotificacion("Error al generar código: " + ex.Message, true);
        }
    }

    [RelayCommand]
    public async Task GenerarSkuInternoAsync()
    {
        try
        {
            // Passes the literal "SKU" to the service. A null failure message is replaced with a
            // local one.
            var resultado = await _servicioCatalogo.GenerarSkuInternoAsync("SKU");
            if (resultado.IsExito && !string.IsNullOrWhiteSpace(resultado.Datos))
            {
                EditorCodigoInterno = resultado.Datos;
                MostrarNotificacion($"SKU '{resultado.Datos}' generado correctamente.", false);
            }
            else
            {
                MostrarNotificacion(resultado.Mensaje ?? "No se pudo generar el SKU interno.", true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al generar SKU interno.");
            MostrarNotificacion("Error al generar SKU: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Confirms with the user first, then has the service assign and record a barcode for the
    /// product shown in the label modal. On success the local copies are refreshed.
    /// </summary>
    [RelayCommand]
    public async Task AsignarCodigoBarrasAEtiquetaActualAsync()
    {
        if (EtiquetaProductoSeleccionado == null)
        {
            return;
        }

        bool confirmado = GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.Preguntar(
            "Generar Código de Barras Interno",
            $"¿Deseas generar y asignar un código de barras automático a '{EtiquetaProductoSeleccionado.Nombre}'?\n\n" +
            "El código se registrará en el catálogo para su identificación y venta. Si el producto ya cuenta con código " +
            "de barras comercial en su empaque, te sugerimos capturarlo en el editor.",
            false, "Generar y Asignar", "Cancelar");

        if (!confirmado)
        {
            return;
        }

        try
        {
            var res = await _servicioCatalogo.AsignarCodigoBarrasAsync(EtiquetaProductoSeleccionado.ProductoId);
            if (res.IsExito && res.Datos != null)
            {
                // The product is a record, so a modified copy is created with 'with' and assigned
                // back. This lets the property setter see a new value.
                EtiquetaProductoSeleccionado = EtiquetaProductoSeleccionado with { CodigoBarras = res.Datos.CodigoBarras };

                var prodCache = Productos.FirstOrDefault(p => p.ProductoId == res.Datos.ProductoId);
                if (prodCache != null)
                {
                    // The copy is swapped in by index, which keeps the product's position in the
                    // list.
                    int idx = Productos.IndexOf(prodCache);
                    if (idx >= 0)
                    {
                        Productos[idx] = prodCache with { CodigoBarras = res.Datos.CodigoBarras };
                    }
                }

                // The preview is refreshed after both copies are updated, so it shows the new
                // barcode.
                ActualizarVistaPreviaEtiqueta();
                MostrarNotificacion($"Código interno '{res.Datos.CodigoBarras}' asignado con éxito.", false);
            }
            else
            {
                MostrarNotificacion(res.Mensaje, true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al asignar código de barras en modal de etiquetas.");
            MostrarNotificacion("Error al asignar código: " + ex.Message, true);
        }
    }
}
