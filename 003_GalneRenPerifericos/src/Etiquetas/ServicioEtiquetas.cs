/*
 * Renders product labels with System.Drawing and delivers them as a PNG preview, to a physical
 * printer, or through a PDF print-to-file printer. All three paths share RenderizarEtiquetaEnRect,
 * which stacks business name, product name, price and barcode inside one rectangle. For printing
 * and PDF export, each label is first expanded into one page entry per copy.
 * ConfigurarDocumentoImpresion then attaches a PrintPage handler that walks that list. The first
 * label's size sets the paper and layout for the whole document: Letter sizes get a three-column
 * grid, and any other size gets one label per page.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Etiquetas;

public class ServicioEtiquetas : IServicioEtiquetas
{
    /// <summary>
    /// Any failure while listing the installed printers yields an empty sequence instead of an
    /// exception.
    /// </summary>
    public IEnumerable<string> ObtenerImpresorasInstaladas()
    {
        try
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
        catch
        {
            return Enumerable.Empty<string>();
        }
    }

    public string? ObtenerImpresoraPredeterminada()
    {
        try
        {
            // A new PrinterSettings points at the system default printer; if that is not valid, or
            // anything throws, the method returns null.
            var settings = new PrinterSettings();
            return settings.IsValid ? settings.PrinterName : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Validation failures return before any drawing happens; dpi sets both the bitmap's pixel size
    /// and its stored resolution.
    /// </summary>
    public ResultadoOperacion<byte[]> GenerarVistaPreviaPng(DtoEtiquetaProducto etiqueta, int dpi = 300)
    {
        if (etiqueta == null)
            return ResultadoOperacion<byte[]>.Falla("Los datos de la etiqueta son obligatorios", "DATOS_INVALIDOS");

        if (string.IsNullOrWhiteSpace(etiqueta.Nombre))
            return ResultadoOperacion<byte[]>.Falla("El nombre del producto es obligatorio", "DATOS_INVALIDOS");

        try
        {
            var (anchoMm, altoMm) = ObtenerDimensionesMm(etiqueta.Tamano);
            // Millimetres become pixels by way of inches. A 50x25 label at 300 dpi gives
            // 50/25.4*300 ≈ 590.55, rounded to 591, by 25/25.4*300 ≈ 295.28, rounded to 295.
            int width = (int)Math.Round(anchoMm / 25.4 * dpi);
            int height = (int)Math.Round(altoMm / 25.4 * dpi);

            // For the two Letter sizes the dimensions are those of a single grid cell, so the
            // preview shows one label rather than a whole sheet.
            using var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            bmp.SetResolution(dpi, dpi);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                // The Graphics object is disposed before saving so all drawing reaches the bitmap;
                // no dashed cut outline is drawn in the preview.
                RenderizarEtiquetaEnRect(g, etiqueta, 0, 0, width, height, dpi, false);
            }

            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);

            return ResultadoOperacion<byte[]>.Exito(ms.ToArray(), "Vista previa generada con éxito");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<byte[]>.Falla("Error al generar la vista previa de la etiqueta", "ERROR_INTERNO", null, ex.ToString());
        }
    }

    /// <summary>
    /// cortarEntreEtiquetas only matters for roll sizes; Letter sheets always go out as a single
    /// job.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ImprimirEtiquetasAsync(IEnumerable<DtoEtiquetaProducto> etiquetas, string? nombreImpresora = null, bool cortarEntreEtiquetas = false)
    {
        // Print is synchronous and can block, so the whole job runs on a pool thread, and
        // exceptions there become a failure result.
        return await Task.Run(() =>
        {
            try
            {
                // Labels with zero or negative copies are dropped; if none remain, nothing is
                // sent.
                var etiquetasValidas = etiquetas.Where(e => e.CantidadCopias > 0).ToList();
                if (etiquetasValidas.Count == 0)
                    return ResultadoOperacion<bool>.Falla("No hay etiquetas con cantidad mayor a cero para imprimir", "DATOS_INVALIDOS");

                // A blank printer name falls back to the system default, and a missing default
                // becomes an empty string so that the next check fails with
                // IMPRESORA_NO_DISPONIBLE.
                var impresora = string.IsNullOrWhiteSpace(nombreImpresora) ? ObtenerImpresoraPredeterminada() ?? string.Empty : nombreImpresora;
                if (string.IsNullOrWhiteSpace(impresora))
                    return ResultadoOperacion<bool>.Falla("No se encontró una impresora válida configurada en el equipo", "IMPRESORA_NO_DISPONIBLE");

                // Each copy becomes its own entry, so a label with CantidadCopias 3 fills three
                // consecutive pages or grid cells.
                var paginas = new List<DtoEtiquetaProducto>();
                foreach (var e in etiquetasValidas)
                {
                    for (int i = 0; i < e.CantidadCopias; i++)
                        paginas.Add(e);
                }

                var primeraEtiqueta = paginas[0];
                // Only the first page's size is checked, and every label in the job is laid out
                // with it.
                bool esPapelEstandar = primeraEtiqueta.Tamano == TamanoEtiqueta.HojaCarta30 || primeraEtiqueta.Tamano == TamanoEtiqueta.HojaCarta24;

                // Formatos de rollo con corte automático (1 documento por etiqueta para asegurar el corte individual)
                if (cortarEntreEtiquetas && !esPapelEstandar)
                {
                    // When cutting is requested on a roll size, each label is its own print job.
                    // The printer is checked again for each job, so a failure partway returns
                    // while the jobs already sent stay queued.
                    foreach (var eti in paginas)
                    {
                        using var printDocSingle = new PrintDocument();
                        printDocSingle.PrinterSettings.PrinterName = impresora;
                        if (!printDocSingle.PrinterSettings.IsValid)
                            return ResultadoOperacion<bool>.Falla($"La impresora '{impresora}' no es válida o no está disponible", "IMPRESORA_NO_DISPONIBLE");

                        ConfigurarDocumentoImpresion(printDocSingle, new List<DtoEtiquetaProducto> { eti });
                        printDocSingle.Print();
                    }
                }
                else
                {
                    // Impresión continua multi-página (para hojas Letter con grilla o rollos sin corte)
                    using var printDoc = new PrintDocument();
                    // Setting the name does not reject an unknown printer; IsValid is what reports
                    // it.
                    printDoc.PrinterSettings.PrinterName = impresora;
                    if (!printDoc.PrinterSettings.IsValid)
                        return ResultadoOperacion<bool>.Falla($"La impresora '{impresora}' no es válida o no está disponible", "IMPRESORA_NO_DISPONIBLE");

                    ConfigurarDocumentoImpresion(printDoc, paginas);
                    printDoc.Print();
                }

                // The count reported is pages after copy expansion, not distinct labels.
                return ResultadoOperacion<bool>.Exito(true, $"Se enviaron {paginas.Count} etiqueta(s) a la impresora '{impresora}'");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla("Error al enviar las etiquetas a la impresora", "IMPRESORA_NO_DISPONIBLE", null, ex.ToString());
            }
        });
    }

    /// <summary>
    /// Exports through a PDF print driver rather than a PDF library, so success is judged by the
    /// file appearing at rutaArchivoPdf.
    /// </summary>
    public async Task<ResultadoOperacion<string>> ExportarEtiquetasPdfAsync(IEnumerable<DtoEtiquetaProducto> etiquetas, string rutaArchivoPdf)
    {
        return await Task.Run(() =>
        {
            try
            {
                var etiquetasValidas = etiquetas.Where(e => e.CantidadCopias > 0).ToList();
                if (etiquetasValidas.Count == 0)
                    return ResultadoOperacion<string>.Falla("No hay etiquetas seleccionadas para exportar a PDF", "DATOS_INVALIDOS");

                if (string.IsNullOrWhiteSpace(rutaArchivoPdf))
                    return ResultadoOperacion<string>.Falla("La ruta de destino para el archivo PDF es inválida", "DATOS_INVALIDOS");

                // For a bare file name the directory part is empty, so nothing is created and the
                // path is relative to the current directory.
                string? directorio = Path.GetDirectoryName(rutaArchivoPdf);
                if (!string.IsNullOrWhiteSpace(directorio) && !Directory.Exists(directorio))
                    Directory.CreateDirectory(directorio);

                if (File.Exists(rutaArchivoPdf))
                {
                    // A failed delete stops the export so the existence check after printing
                    // cannot see the old file and report success.
                    try { File.Delete(rutaArchivoPdf); }
                    catch (Exception exDel)
                    {
                        return ResultadoOperacion<string>.Falla("No se pudo reemplazar el archivo PDF existente", "ERROR_INTERNO", null, exDel.ToString());
                    }
                }

                // Uses the first installed printer whose name contains "PDF", compared
                // case-insensitively, and otherwise falls back to a fixed driver name.
                string printerPdfName = PrinterSettings.InstalledPrinters.Cast<string>().FirstOrDefault(p => p.Contains("PDF", StringComparison.OrdinalIgnoreCase))
                                        ?? "Microsoft Print to PDF";

                var paginas = new List<DtoEtiquetaProducto>();
                foreach (var e in etiquetasValidas)
                {
                    for (int i = 0; i < e.CantidadCopias; i++)
                        paginas.Add(e);
                }

                using var printDoc = new PrintDocument();
                printDoc.PrinterSettings.PrinterName = printerPdfName;
                // PrintToFile together with PrintFileName sends the driver's output to the
                // requested path instead of a device.
                printDoc.PrinterSettings.PrintToFile = true;
                printDoc.PrinterSettings.PrintFileName = rutaArchivoPdf;

                ConfigurarDocumentoImpresion(printDoc, paginas);
                
                printDoc.Print();

                // The driver may write the file after Print returns, so the loop polls up to
                // twelve times at 250 ms, about three seconds, before giving up.
                int intentos = 0;
                while (!File.Exists(rutaArchivoPdf) && intentos++ < 12) Thread.Sleep(250);

                if (File.Exists(rutaArchivoPdf))
                    return ResultadoOperacion<string>.Exito(rutaArchivoPdf, $"Documento PDF generado exitosamente: {Path.GetFileName(rutaArchivoPdf)}");

                return ResultadoOperacion<string>.Falla("No se pudo confirmar la creación del archivo PDF", "ERROR_INTERNO");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<string>.Falla("Error al generar el archivo PDF de etiquetas", "ERROR_INTERNO", null, ex.ToString());
            }
        });
    }

    /// <summary>
    /// Attaches a PrintPage handler that draws the page list. The handler keeps its position in the
    /// captured paginaActual, which is never reset, so each configured document prints its pages
    /// once. paginas must hold at least one label, and both callers check this first.
    /// </summary>
    private static void ConfigurarDocumentoImpresion(PrintDocument printDoc, List<DtoEtiquetaProducto> paginas)
    {
        int paginaActual = 0;
        var primeraEtiqueta = paginas[0];
        bool esPapelEstandar = primeraEtiqueta.Tamano == TamanoEtiqueta.HojaCarta30 || primeraEtiqueta.Tamano == TamanoEtiqueta.HojaCarta24;

        if (esPapelEstandar)
        {
            // PaperSize works in hundredths of an inch, so 850 by 1100 is an 8.5 by 11 inch sheet;
            // zero margins let grid coordinates start at the paper edge.
            var paper = new PaperSize("Letter", 850, 1100);
            printDoc.DefaultPageSettings.PaperSize = paper;
            printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            // HojaCarta30 gives 3 columns by 10 rows of 1.0 inch, and HojaCarta24 gives 3 by 8
            // rows of 1.25 inch; the 2.625 inch width equals the 66.7 mm used for previews.
            int etiquetasPorHoja = primeraEtiqueta.Tamano == TamanoEtiqueta.HojaCarta24 ? 24 : 30;
            int columnas = 3;

            float colWidthInches = 2.625f;
            float rowHeightInches = primeraEtiqueta.Tamano == TamanoEtiqueta.HojaCarta24 ? 1.25f : 1.0f;
            float leftMarginInches = 0.1875f;
            float topMarginInches = 0.5f;
            float colGapInches = 0.125f;
            float rowGapInches = 0f;

            printDoc.PrintPage += (sender, e) =>
            {
                var g = e.Graphics;
                // Without a drawing surface, or once every page is drawn, the job ends.
                if (g == null || paginaActual >= paginas.Count)
                {
                    e.HasMorePages = false;
                    return;
                }

                // Pixel units let the inch measurements be scaled by the device DPI, which differs
                // from printer to printer.
                g.PageUnit = GraphicsUnit.Pixel;
                float dpiX = g.DpiX;
                float dpiY = g.DpiY;

                float leftMargin = leftMarginInches * dpiX;
                float topMargin = topMarginInches * dpiY;
                float colWidth = colWidthInches * dpiX;
                float rowHeight = rowHeightInches * dpiY;
                float colGap = colGapInches * dpiX;
                float rowGap = rowGapInches * dpiY;

                // Each sheet takes the next run of up to etiquetasPorHoja labels, so 65 labels on
                // HojaCarta30 print as sheets of 30, 30 and 5.
                int itemsEnPagina = Math.Min(paginaActual + etiquetasPorHoja, paginas.Count);
                for (int i = paginaActual; i < itemsEnPagina; i++)
                {
                    // Cells fill row by row. At 300 dpi on HojaCarta30, local index 4 is row 1,
                    // column 1, drawn at x = 56.25 + 1 × (787.5 + 37.5) = 881.25 and y = 150 + 1 ×
                    // 300 = 450.
                    int localIndex = i - paginaActual;
                    int row = localIndex / columnas;
                    int col = localIndex % columnas;

                    float x = leftMargin + col * (colWidth + colGap);
                    float y = topMargin + row * (rowHeight + rowGap);

                    RenderizarEtiquetaEnRect(g, paginas[i], x, y, colWidth, rowHeight, (int)dpiX, true);
                }

                // Moving past the drawn run and setting HasMorePages makes PrintPage fire again
                // for the next sheet.
                paginaActual = itemsEnPagina;
                e.HasMorePages = paginaActual < paginas.Count;
            };
        }
        else
        {
            var medidas = ObtenerDimensionesMm(primeraEtiqueta.Tamano);
            float anchoMm = medidas.AnchoMm;
            float altoMm = medidas.AltoMm;

            // Roll paper is declared in hundredths of an inch: 50 mm becomes 50/25.4*100 ≈ 196.85,
            // rounded to 197.
            int ancho1_100Pulgada = (int)Math.Round((anchoMm / 25.4) * 100);
            int alto1_100Pulgada = (int)Math.Round((altoMm / 25.4) * 100);

            var paperRoll = new PaperSize("EtiquetaGalneRen", ancho1_100Pulgada, alto1_100Pulgada);
            printDoc.DefaultPageSettings.PaperSize = paperRoll;
            printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            printDoc.PrintPage += (sender, e) =>
            {
                if (paginaActual >= paginas.Count)
                {
                    e.HasMorePages = false;
                    return;
                }

                var dto = paginas[paginaActual];
                var g = e.Graphics;
                if (g != null)
                {
                    g.PageUnit = GraphicsUnit.Pixel;
                    int dpi = (int)g.DpiX;
                    // The label size is converted again at the printer's actual DPI, because the
                    // paper size above carries no resolution.
                    int wPx = (int)Math.Round((anchoMm / 25.4) * dpi);
                    int hPx = (int)Math.Round((altoMm / 25.4) * dpi);

                    RenderizarEtiquetaEnRect(g, dto, 0, 0, wPx, hPx, dpi, false);
                }

                // The counter advances even when no drawing surface was supplied, so a page is
                // never retried.
                paginaActual++;
                e.HasMorePages = paginaActual < paginas.Count;
            };
        }
    }

    private static (float AnchoMm, float AltoMm) ObtenerDimensionesMm(TamanoEtiqueta tamano)
    {
        // Any size not listed falls back to 50x25 mm.
        return tamano switch
        {
            TamanoEtiqueta.Estandar50x25 => (50.0f, 25.0f),
            TamanoEtiqueta.Estandar50x30 => (50.0f, 30.0f),
            TamanoEtiqueta.Gondola58x40 => (58.0f, 40.0f),
            TamanoEtiqueta.RolloTicket58 => (48.0f, 30.0f),
            TamanoEtiqueta.RolloTicket80 => (72.0f, 35.0f),
            TamanoEtiqueta.HojaCarta30 => (66.7f, 25.4f),
            TamanoEtiqueta.HojaCarta24 => (66.7f, 31.75f),
            _ => (50.0f, 25.0f)
        };
    }

    /// <summary>
    /// Draws one label into the given rectangle from top to bottom: optional business name, product
    /// name, optional price, then a barcode in whatever height is left. dpi converts millimetres
    /// and points into the Graphics units, so callers pass pixel coordinates with a matching dpi.
    /// </summary>
    private static void RenderizarEtiquetaEnRect(Graphics g, DtoEtiquetaProducto dto, float x, float y, float ancho, float alto, int dpi, bool dibujarGuiaCorte)
    {
        // The white fill hides anything already drawn in the cell, including the transparent start
        // of a 32-bit preview bitmap.
        using (var bgBrush = new SolidBrush(Color.White))
            g.FillRectangle(bgBrush, x, y, ancho, alto);

        // Only the Letter grid draws the dashed outline, marking each cell on the sheet.
        if (dibujarGuiaCorte)
        {
            using (var borderPen = new Pen(Color.FromArgb(210, 215, 222), 1.0f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(borderPen, x, y, ancho, alto);
        }

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        using var textBrush = new SolidBrush(Color.Black);
        using var grayBrush = new SolidBrush(Color.FromArgb(70, 70, 70));
        using var centerFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };

        float mmAPx = dpi / 25.4f;
        float pxAPx = dpi / 72.0f; // Puntos tipográficos a píxeles

        // Labels up to 28 mm tall use the compact sizes. At 300 dpi the limit is about 330.7 px,
        // so a 50x25 preview (295 px) and a 1.0 inch grid cell (300 px) count as small, while
        // 50x30 (354 px) and a 1.25 inch cell (375 px) do not.
        bool esPequena = alto <= 28f * mmAPx; // Etiqueta física de 25mm

        // topMargin serves as the left and right inset of every block. Both margins have a pixel
        // floor for low DPI; at 300 dpi, 1.4 mm is about 16.5 px.
        float topMargin = Math.Max(3f, (esPequena ? 1.4f : 1.8f) * mmAPx);
        float bottomMargin = Math.Max(2f, (esPequena ? 0.8f : 1.0f) * mmAPx);
        // Content starts one bottomMargin below the top edge, and contentY moves down as each
        // block is drawn.
        float contentY = y + bottomMargin;
        float contentWidth = ancho - (topMargin * 2f);
        // The business name needs both the flag and non-blank text; the price needs the flag and a
        // value above zero.
        bool tieneNombreNegocio = dto.IncluirNombreNegocio && !string.IsNullOrWhiteSpace(dto.NombreNegocio);
        bool tienePrecio = dto.IncluirPrecio && dto.PrecioVenta > 0;

        // 1. Nombre del Negocio (1 línea gruesa)
        if (tieneNombreNegocio)
        {
            float bizH = (esPequena ? 1.8f : 2.2f) * mmAPx;
            float bizFontSize = esPequena ? 5.8f : 6.5f;

            using var bizFont = new Font("Arial", bizFontSize, FontStyle.Bold, GraphicsUnit.Point);
            g.DrawString(dto.NombreNegocio.ToUpperInvariant(), bizFont, grayBrush, new RectangleF(x + topMargin, contentY, contentWidth, bizH), centerFormat);
            // Gaps are given in points and scaled by pxAPx, so 0.3 pt is 1.25 px at 300 dpi.
            contentY += bizH + (0.3f * pxAPx); // separación muy estrecha
        }

        // 2. Nombre del producto (Más legible)
        float productH = (esPequena ? 2.8f : 3.4f) * mmAPx;
        float productFontSize = esPequena ? 7.8f : 8.8f;

        using (var itemFont = new Font("Arial", productFontSize, FontStyle.Bold, GraphicsUnit.Point))
        {
            g.DrawString(dto.Nombre, itemFont, textBrush, new RectangleF(x + topMargin, contentY, contentWidth, productH), centerFormat);
            contentY += productH + (0.4f * pxAPx);

            // 3. Precio negrita grande y centrada
            if (tienePrecio)
            {
                float priceH = (esPequena ? 3.6f : 4.2f) * mmAPx;
                float priceFontSize = esPequena ? 11f : 12.5f;

                using var priceFont = new Font("Arial", priceFontSize, FontStyle.Bold, GraphicsUnit.Point);
                // N2 uses the current culture's group and decimal separators, with a dollar sign
                // placed in front.
                string formattedPrice = $"${dto.PrecioVenta:N2}";
                g.DrawString(formattedPrice, priceFont, textBrush, new RectangleF(x + topMargin, contentY, contentWidth, priceH), centerFormat);
                contentY += priceH + (0.6f * pxAPx);
            }

            // 4. Código de Barras al final
            string barcodeData = !string.IsNullOrWhiteSpace(dto.CodigoBarras) ? dto.CodigoBarras
                               : !string.IsNullOrWhiteSpace(dto.ProductoId) ? dto.ProductoId
                               : "00000000";

            // The barcode text is CodigoBarras, else ProductoId, else a fixed string of zeros. Its
            // height is what remains above the bottom margin, but never less than 20 px scaled
            // from 203 dpi (about 29.6 px at 300 dpi).
            float availableHeight = Math.Max(20f * (dpi / 203f), (y + alto) - contentY - bottomMargin);
            // The barcode sits within the same horizontal inset as the text, and
            // IncluirCodigoNumerico is passed through to the drawing call.
            GeneradorCodigoBarras.DibujarEnGraphics(g, barcodeData, x + topMargin, contentY, contentWidth, availableHeight, dto.IncluirCodigoNumerico, dpi);
        }
    }
}
