/*
 * Builds a ticket for one purchase order as HTML and tries to turn it into a PDF.
 * GenerarDocumentoPdfAsync loads the purchase detail through ObtenerDetalleCompraAsync and reads
 * business and main-branch data from _repositorioNegocio when that field is set. It picks header
 * text from the order state and writes the HTML to a folder under local application data. It then
 * runs the first existing executable from a fixed list of candidate paths, passing the output and
 * HTML file paths as arguments. A non-empty output file gives success with that path; otherwise
 * success still returns, carrying the HTML path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using str = wc.ym;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Implementación del servicio de compras.
/// </summary>
public partial class ServicioCompras : IServicioCompras
{
    /// <summary>
    /// Genera un ticket en formato PDF para una compra a partir de un HTML temporal.
    /// Si no se puede convertir a PDF, devuelve la ruta del HTML.
    /// </summary>
    public async Task<ResultadoOperacion<string>> GenerarDocumentoPdfAsync(string idOrdenCompra, string? rutaDestino = null)
    {
        // A blank or whitespace id is rejected here, before any lookup or file work.
        if (string.IsNullOrWhiteSpace(idOrdenCompra))
            return ResultadoOperacion<string>.Falla(str.NO(), str.aj());

        var detalleResult = await ObtenerDetalleCompraAsync(idOrdenCompra);
        // A failed lookup, or one with no data, passes its own message and error code through,
        // with fixed fallbacks when either is null.
        if (!detalleResult.IsExito || detalleResult.Datos == null)
            return ResultadoOperacion<string>.Falla(detalleResult.Mensaje ?? str.No(), detalleResult.CodigoError ?? str.dK());

        var compra = detalleResult.Datos;

        // Obtener datos del negocio y sucursal principal
        Negocio? negocio = null;
        Sucursal? sucursal = null;
        // Any exception from the repository is swallowed, so the ticket is still built with
        // fallback texts. If _repositorioNegocio is null, both negocio and sucursal stay null.
        try
        {
            if (_repositorioNegocio != null)
            {
                negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                sucursal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
            }
        }
        catch { }

        var negocioNombre = !string.IsNullOrWhiteSpace(negocio?.Nombre) ? negocio!.Nombre! : str.NP();
        var negocioRfc = !string.IsNullOrWhiteSpace(negocio?.Rfc) ? negocio!.Rfc! : str.aR();
        var negocioDireccion = !string.IsNullOrWhiteSpace(sucursal?.Direccion) ? sucursal!.Direccion! : str.aR();
        // Phone falls back from the branch to the business. A business phone that is empty but not
        // null is kept as is, and the whitespace check further down then leaves the phone line
        // out.
        var negocioTelefono = !string.IsNullOrWhiteSpace(sucursal?.Telefono) ? sucursal!.Telefono! : (negocio?.Telefono ?? str.aR());

        // The state is trimmed and lowercased before it is compared. A null state takes the
        // Completada description. Any state other than Borrador or Cancelada, including unknown
        // text, uses the last set of header values.
        var estado = compra.Estado?.Trim().ToLowerInvariant() ?? EstadoOrdenCompra.Completada.ObtenerDescripcion();
        var esBorrador = estado == EstadoOrdenCompra.Borrador.ObtenerDescripcion();
        var esCancelada = estado == EstadoOrdenCompra.Cancelada.ObtenerDescripcion();

        string tipoHeader, estadoHeaderClass, estadoHeaderLabel, estadoHeaderIcon;
        if (esBorrador)
        {
            tipoHeader = str.Np();
            estadoHeaderClass = str.NQ();
            estadoHeaderLabel = str.Nq();
            estadoHeaderIcon = str.NR();
        }
        else if (esCancelada)
        {
            tipoHeader = str.Nr();
            estadoHeaderClass = str.NS();
            estadoHeaderLabel = str.Ns();
            estadoHeaderIcon = str.NT();
        }
        else
        {
            tipoHeader = str.Nt();
            estadoHeaderClass = str.NU();
            estadoHeaderLabel = str.Nu();
            estadoHeaderIcon = str.NV();
        }

        // The page is assembled line by line from fixed fragments. Every value taken from the
        // purchase, business or branch is passed through HtmlEncode, while the header values
        // chosen above are inserted as they are.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(str.Nv());
        sb.AppendLine(str.NW());
        sb.AppendLine(str.Nw());
        sb.AppendLine(str.NX());
        sb.AppendLine($"{str.Nx()}{System.Net.WebUtility.HtmlEncode(compra.Folio)}{str.NY()}");
        sb.AppendLine(str.Ny());
        sb.AppendLine(str.NZ());
        sb.AppendLine(str.Nz());
        sb.AppendLine(str.nA());
        sb.AppendLine(str.na());
        sb.AppendLine(str.nB());
        sb.AppendLine(str.nb());
        sb.AppendLine(str.nC());
        sb.AppendLine(str.nc());
        sb.AppendLine(str.nD());
        sb.AppendLine(str.nd());
        sb.AppendLine(str.nE());
        sb.AppendLine(str.ne());
        sb.AppendLine(str.nF());
        sb.AppendLine(str.nf());
        sb.AppendLine(str.nG());
        sb.AppendLine(str.ng());
        sb.AppendLine(str.nH());
        sb.AppendLine(str.nh());
        sb.AppendLine(str.nI());
        sb.AppendLine(str.ni());
        sb.AppendLine(str.nJ());
        sb.AppendLine(str.nj());
        sb.AppendLine(str.nK());
        sb.AppendLine(str.nk());
        sb.AppendLine(str.nL());
        sb.AppendLine(str.nl());
        sb.AppendLine(str.nM());
        sb.AppendLine(str.nm());
        sb.AppendLine(str.nN());
        sb.AppendLine(str.nn());
        sb.AppendLine(str.nO());
        sb.AppendLine(str.no());
        sb.AppendLine(str.nP());
        sb.AppendLine(str.np());
        sb.AppendLine(str.nQ());
        sb.AppendLine(str.nq());
        sb.AppendLine(str.nR());
        sb.AppendLine(str.nr());
        sb.AppendLine(str.nS());
        sb.AppendLine(str.ns());
        sb.AppendLine(str.nT());
        sb.AppendLine(str.nt());
        sb.AppendLine(str.nU());
        sb.AppendLine(str.nu());
        sb.AppendLine(str.nV());
        sb.AppendLine($"{str.nv()}{System.Net.WebUtility.HtmlEncode(negocioNombre)}{str.Eo()}");
        sb.AppendLine(str.nW());
        // Each optional business line is written only when its value is not blank, so a missing
        // RFC or address leaves no empty row.
        if (!string.IsNullOrWhiteSpace(negocioRfc)) sb.AppendLine($"{str.nw()}{System.Net.WebUtility.HtmlEncode(negocioRfc)}{str.nX()}");
        if (!string.IsNullOrWhiteSpace(negocioDireccion)) sb.AppendLine($"{str.nx()}{System.Net.WebUtility.HtmlEncode(negocioDireccion)}{str.nY()}");
        if (!string.IsNullOrWhiteSpace(negocioTelefono)) sb.AppendLine($"{str.ny()}{System.Net.WebUtility.HtmlEncode(negocioTelefono)}");
        sb.AppendLine(str.Et());
        sb.AppendLine(str.nZ());
        sb.AppendLine(str.nz());
        sb.AppendLine($"{str.OA()}{tipoHeader}{str.Eo()}");
        sb.AppendLine($"{str.Oa()}{estadoHeaderClass}{str.Eo()}");
        sb.AppendLine($"{str.OB()}{System.Net.WebUtility.HtmlEncode(compra.Folio)}{str.Eo()}");
        sb.AppendLine($"{str.Ob()}{compra.FechaFormato}{str.Eo()}");
        sb.AppendLine($"{str.OC()}{estadoHeaderLabel}{str.Oc()}{estadoHeaderIcon}{str.Eo()}");
        sb.AppendLine(str.nZ());
        sb.AppendLine(str.Eo());
        sb.AppendLine(str.OD());
        sb.AppendLine(str.Od());
        sb.AppendLine(str.OE());
        sb.AppendLine($"{str.Oe()}{System.Net.WebUtility.HtmlEncode(compra.ProveedorNombre)}{str.Eo()}");
        sb.AppendLine(str.OF());
        var proveedorTelefono = !string.IsNullOrWhiteSpace(compra.ProveedorTelefono) ? compra.ProveedorTelefono! : str.Of();
        sb.AppendLine($"{str.OG()}{System.Net.WebUtility.HtmlEncode(proveedorTelefono)}{str.nX()}");
        sb.AppendLine(str.Og());
        sb.AppendLine(str.Et());
        sb.AppendLine(str.nZ());
        sb.AppendLine(str.Od());
        sb.AppendLine(str.OH());
        // The branch name falls back to a fixed text when the main branch is null or has no name.
        sb.AppendLine($"{str.Oe()}{System.Net.WebUtility.HtmlEncode(!string.IsNullOrWhiteSpace(sucursal?.Nombre) ? sucursal!.Nombre : str.Oh())}{str.Eo()}");
        sb.AppendLine(str.OF());
        sb.AppendLine($"{str.OI()}{(esBorrador ? str.OJ() : str.Oi())}{str.nY()}");
        if (!string.IsNullOrWhiteSpace(negocioDireccion))
            sb.AppendLine($"{str.Oj()}{System.Net.WebUtility.HtmlEncode(negocioDireccion)}{str.nY()}");
        // Uses the local clock at generation time, not a date stored on the purchase.
        sb.AppendLine($"{str.OK()}{DateTime.Now.ToString(str.Ok())}");
        sb.AppendLine(str.Et());
        sb.AppendLine(str.nZ());
        sb.AppendLine(str.Eo());
        sb.AppendLine(str.OL());
        sb.AppendLine(str.Ol());
        sb.AppendLine(str.OM());
        sb.AppendLine(str.Om());
        sb.AppendLine(str.ON());
        sb.AppendLine(str.On());
        sb.AppendLine(str.OO());
        sb.AppendLine(str.Oo());
        sb.AppendLine(str.OP());
        sb.AppendLine(str.Op());
        sb.AppendLine(str.OQ());

        // The row counter starts at 1 and goes up once per line item, so the first item is
        // numbered 1 and the third is numbered 3.
        var i = 1;
        foreach (var partida in compra.Partidas)
        {
            sb.AppendLine(str.OM());
            sb.AppendLine($"{str.Oq()}{i++}{str.OR()}");
            sb.AppendLine($"{str.Or()}{System.Net.WebUtility.HtmlEncode(partida.CodigoBarras)}{str.OS()}");
            sb.AppendLine($"{str.Os()}{System.Net.WebUtility.HtmlEncode(partida.ProductoNombre)}{str.OR()}");
            sb.AppendLine($"{str.OT()}{System.Net.WebUtility.HtmlEncode(partida.CantidadFormato)}{str.OS()}");
            sb.AppendLine(str.Ot());
            sb.AppendLine(str.OP());
        }

        sb.AppendLine(str.OU());
        sb.AppendLine(str.Ou());
        sb.AppendLine(str.OV());
        sb.AppendLine(str.Ov());
        sb.AppendLine(str.OW());
        // With no notes, two identical placeholder lines are written instead of the notes block.
        if (!string.IsNullOrWhiteSpace(compra.Notas))
            sb.AppendLine($"{str.Ow()}{System.Net.WebUtility.HtmlEncode(compra.Notas)}{str.Eo()}");
        else
        {
            sb.AppendLine(str.OX());
            sb.AppendLine(str.OX());
        }
        sb.AppendLine(str.nZ());
        sb.AppendLine(str.Ox());
        sb.AppendLine($"{str.OY()}{compra.CantidadPartidas}{str.Oy()}");
        // Total pieces is formatted with a fixed format string, while the count of line items is
        // written without formatting.
        sb.AppendLine($"{str.OZ()}{compra.TotalPiezas.ToString(str.gb())}{str.Oz()}");
        sb.AppendLine(str.oA());
        sb.AppendLine(str.Eo());
        sb.AppendLine(str.oa());
        sb.AppendLine(str.oB());
        sb.AppendLine(str.ob());
        sb.AppendLine(str.oC());
        sb.AppendLine(str.oc());
        sb.AppendLine(str.nZ());
        sb.AppendLine(str.oB());
        sb.AppendLine(str.ob());
        sb.AppendLine(str.oD());
        sb.AppendLine(str.od());
        sb.AppendLine(str.nZ());
        sb.AppendLine(str.Eo());
        sb.AppendLine(str.oE());
        // The footer repeats the folio and stamps the current time again with its own format.
        sb.AppendLine($"{str.oe()}{System.Net.WebUtility.HtmlEncode(compra.Folio)}{str.oF()}{DateTime.Now.ToString(str.of())}");
        sb.AppendLine(str.Eo());
        sb.AppendLine(str.oG());
        sb.AppendLine(str.og());

        try
        {
            // The folder is created on first use. Everything from here on sits inside the outer
            // try, so directory or write failures become a failure result.
            var tempFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), str.e(), str.oH());
            if (!System.IO.Directory.Exists(tempFolder))
                System.IO.Directory.CreateDirectory(tempFolder);

            // Path separators in the folio are replaced so it cannot reach into subfolders. For
            // example, "A/12" becomes the fixed prefix plus "A_12". A null folio throws here and
            // ends in the outer catch.
            var baseFileName = str.oh() + compra.Folio.Replace('/', '_').Replace('\\', '_');
            var htmlPath = System.IO.Path.Combine(tempFolder, baseFileName + str.oI());
            await System.IO.File.WriteAllTextAsync(htmlPath, sb.ToString(), System.Text.Encoding.UTF8);

            // A caller-supplied destination replaces only the output path. The HTML file is always
            // written to the folder created above.
            var outputPath = !string.IsNullOrWhiteSpace(rutaDestino) ? rutaDestino : System.IO.Path.Combine(tempFolder, baseFileName + str.oi());

            // The candidates are checked in order, and the first path that exists on disk is used.
            // When none exists, the PDF step is skipped.
            var browserPath = new[]
            {
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), str.oJ()),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), str.oJ()),
                str.oj(),
                str.oK()
            }.FirstOrDefault(System.IO.File.Exists);

            if (!string.IsNullOrEmpty(browserPath))
            {
                try
                {
                    // Any earlier output is deleted first, so the size check below only sees a
                    // file produced by this run.
                    if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = browserPath,
                        Arguments = str.ok() + outputPath + str.oL() + htmlPath + str.Gg(),
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    using var proc = System.Diagnostics.Process.Start(psi);
                    if (proc != null)
                    {
                        // If the process is still running after 8 seconds, WaitForExitAsync throws
                        // on cancellation. The empty catch below absorbs it, and the method falls
                        // through to returning the HTML path.
                        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                        await proc.WaitForExitAsync(cts.Token);
                    }
                    // An output file counts as a PDF only if it exists and has more than zero
                    // bytes.
                    if (System.IO.File.Exists(outputPath) && new System.IO.FileInfo(outputPath).Length > 0)
                        return ResultadoOperacion<string>.Exito(outputPath, str.ol());
                }
                catch { }
            }

            // This fallback is reported as success, not failure, with its own message. Callers
            // must look at the returned path to tell HTML from PDF.
            return ResultadoOperacion<string>.Exito(htmlPath, str.oM());
        }
        catch (Exception ex)
        {
            // The exception message is appended to a fixed prefix and returned with a fixed error
            // code.
            return ResultadoOperacion<string>.Falla(str.om() + ex.Message, str.dm());
        }
    }
}
