using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Servicios
{
    public partial class ServicioCompras : IServicioCompras
    {
        // 📦 MÉTODO PARA CORREGIR PRECIOS Y SUBTOTALES DE UNA ORDEN DE COMPRA
        public async Task<ResultadoOperacion<bool>> CorregirPreciosOrdenAsync(string ordenId, List<DtoItemCorregirCosto> preciosCorregidos)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ordenId))
                    return ResultadoOperacion<bool>.Falla("Identificador de orden no válido.", CodigosError.Validacion);

                if (preciosCorregidos == null || !preciosCorregidos.Any())
                    return ResultadoOperacion<bool>.Falla("No se recibieron datos para corregir.", CodigosError.Validacion);

                var orden = await _repositorioCompras.ObtenerOrdenPorIdAsync(ordenId);
                if (orden == null)
                    return ResultadoOperacion<bool>.Falla("La orden de compra no existe.", CodigosError.RecursoNoEncontrado);

                // Impedir editar órdenes canceladas
                if (string.Equals(orden.Estado, EstadoOrdenCompra.Cancelada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                    return ResultadoOperacion<bool>.Falla("No se pueden modificar los precios de una orden cancelada.", CodigosError.Validacion);

                // Ventana de 30 días para editar
                var diasDesdeCompra = DateTime.UtcNow - orden.FechaCompra;
                // The window counts elapsed time in UTC from FechaCompra, so an order becomes
                // read-only once more than 30 full days have passed, down to fractions of a day.
                if (diasDesdeCompra.TotalDays > 30)
                {
                    // Only the message shows the date converted to local time; the check itself
                    // stays in UTC.
                    var fechaLocal = orden.FechaCompra.AFechaLocal();
                    string fechaStr = fechaLocal.ToString("dd/MM/yyyy");
                    return ResultadoOperacion<bool>.Falla($"La orden de compra a corregir está fuera del plazo de 30 días (Fecha original: {fechaStr}).", CodigosError.Validacion);
                }

                var detallesActuales = await _repositorioCompras.ObtenerDetallesOrdenAsync(ordenId);
                var listaDetalles = detallesActuales.ToList();
                if (!listaDetalles.Any())
                    return ResultadoOperacion<bool>.Falla("La orden de compra no tiene productos registrados.", CodigosError.Validacion);

                // Cruzamos los precios recibidos con los detalles guardados
                var preciosDict = preciosCorregidos.ToDictionary(x => x.ProductoId, x => x);

                // Lines with no matching ProductoId in the request keep their saved values but
                // still count toward the recalculated total.
                foreach (var item in listaDetalles)
                {
                    if (preciosDict.TryGetValue(item.ProductoId, out var precioNuevo))
                    {
                        // Validación extra por seguridad
                        if (precioNuevo.NuevoCostoUnitario < 0)
                            return ResultadoOperacion<bool>.Falla($"El costo ajustado para el artículo es inválido.", CodigosError.Validacion);

                        // Si viene un subtotal manual, se respeta tal cual
                        if (precioNuevo.NuevoSubtotalManual.HasValue && precioNuevo.NuevoSubtotalManual.Value >= 0)
                        {
                            // A manual subtotal of zero or more is stored as given, without
                            // checking it against quantity times cost; a negative manual subtotal
                            // falls through to the computed branch.
                            item.SubtotalCentavos = (int)Math.Round(precioNuevo.NuevoSubtotalManual.Value * 100);
                            item.CostoUnitarioCentavos = (int)Math.Round(precioNuevo.NuevoCostoUnitario * 100);
                        }
                        else
                        {
                            // Sin subtotal manual se calcula a partir del costo unitario
                            decimal cantidadParaCalculo = (item.CantidadEmpaques > 0) ? item.CantidadEmpaques.Value : item.Cantidad;
                            // With packs the subtotal is packs times the new cost, so the new cost
                            // is per pack; e.g. 3 packs at 12.50 gives 37.50, stored as 3750
                            // centavos. Without packs the stored quantity is used.
                            decimal subtotalNuevoDecimal = Math.Round(cantidadParaCalculo * precioNuevo.NuevoCostoUnitario, 2, MidpointRounding.AwayFromZero);
                            item.SubtotalCentavos = (int)Math.Round(subtotalNuevoDecimal * 100);

                            // The stored unit cost is per base unit: a pack cost of 12.50 over 12
                            // units per pack gives 1.0417, rounded to 4 places before converting,
                            // then stored as 104 centavos.
                            decimal costoUnitarioBase = (item.CantidadPorEmpaque > 0)
                                ? Math.Round(precioNuevo.NuevoCostoUnitario / item.CantidadPorEmpaque.Value, 4, MidpointRounding.AwayFromZero)
                                : precioNuevo.NuevoCostoUnitario;

                            item.CostoUnitarioCentavos = (int)Math.Round(costoUnitarioBase * 100);
                        }
                    }
                }

                // Recalcular el total general de la orden leyendo de la lista ya modificada
                orden.TotalCentavos = listaDetalles.Sum(d => d.SubtotalCentavos);
                orden.ModificadoEn = DateTime.UtcNow;

                // Order total and lines are written in one repository call; if it reports failure
                // the catalog is not touched.
                bool resRepo = await _repositorioCompras.ActualizarOrdenYDetallesAsync(orden, listaDetalles);
                if (!resRepo) return ResultadoOperacion<bool>.Falla("Error al persistir correcciones.", CodigosError.BaseDatos);

                // SINCRONIZACIÓN CON EL CATÁLOGO (Si la orden se COMPLETÓ)
                bool seActualizoCatalogo = false;
                // Catalog costs change only after the order and its lines are saved, and only for
                // orders in the completed state; drafts and other states keep catalog costs
                // unchanged.
                if (string.Equals(orden.Estado, EstadoOrdenCompra.Completada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var item in listaDetalles)
                    {
                        // Only products sent in the correction and flagged ActualizarCostoCatalogo
                        // touch the catalog; other lines of a completed order leave catalog costs
                        // as they are.
                        if (preciosDict.TryGetValue(item.ProductoId, out var precioNuevo) && precioNuevo.ActualizarCostoCatalogo)
                        {
                            // Uses the same per-base-unit division as the detail update, so the
                            // catalog cost matches the CostoUnitarioCentavos just saved for the
                            // line.
                            decimal costoBaseFinal = item.CantidadPorEmpaque > 0
                                ? Math.Round(precioNuevo.NuevoCostoUnitario / item.CantidadPorEmpaque.Value, 4, MidpointRounding.AwayFromZero)
                                : precioNuevo.NuevoCostoUnitario;

                            int costoBaseCentavos = (int)Math.Round(costoBaseFinal * 100);

                            // The same base cost in centavos is passed twice, and the two trailing
                            // nulls go in place of the price arguments.
                            await _repositorioCatalogo.ActualizarCostosYPrecioAsync(
                                item.ProductoId,
                                orden.SucursalId,
                                costoBaseCentavos,
                                costoBaseCentavos,
                                null, null
                            );
                            seActualizoCatalogo = true;
                        }
                    }
                }

                // Notificamos si hubo cambios de costos en el catálogo
                if (seActualizoCatalogo)
                {
                    // The notifier may be absent; it is signalled once however many products
                    // changed.
                    _notificadorIntegridad?.NotificarCatalogoModificado();
                }

                return ResultadoOperacion<bool>.Exito(true, $"✅ Precios de la orden {orden.Folio} corregidos exitosamente.");
            }
            catch (Exception ex)
            {
                // The full exception text goes into the failure result as extra detail, apart from
                // the user-facing message.
                return ResultadoOperacion<bool>.Falla("Fallo crítico al editar precios.", CodigosError.ExcepcionInterna, ex.ToString());
            }
        }

        public async Task<ResultadoOperacion<string>> RegistrarCompraAsync(DtoRegistrarCompra dto)
        {
            try
            {
                var (negocioId, usuarioId) = await ObtenerUsuarioEnSesionAsync();

                if (string.IsNullOrEmpty(negocioId) || string.IsNullOrEmpty(usuarioId))
                    return ResultadoOperacion<string>.Falla("No hay usuario en sesión activa.", CodigosError.Validacion);

                var resSuc = await ObtenerSucursalDelUsuarioAsync(dto.SucursalIdDestino, usuarioId);
                if (!resSuc.IsExito) return ResultadoOperacion<string>.Falla(resSuc.Mensaje, resSuc.CodigoError ?? CodigosError.Validacion);

                string sucursalId = resSuc.Datos;

                if (string.IsNullOrWhiteSpace(dto.ProveedorId)) return ResultadoOperacion<string>.Falla("Debe seleccionar un proveedor.", CodigosError.Validacion);
                if (dto.Partidas == null || !dto.Partidas.Any()) return ResultadoOperacion<string>.Falla("Debe agregar al menos un producto.", CodigosError.Validacion);

                OrdenCompra? ordenExistente = null;
                if (!string.IsNullOrWhiteSpace(dto.OrdenId))
                {
                    ordenExistente = await _repositorioCompras.ObtenerOrdenPorIdAsync(dto.OrdenId);
                }

                // A request with an OrdenId only reuses that order when it is still a draft; any
                // other state, or an unknown id, creates a new order with a new id.
                bool esBorrador = ordenExistente != null &&
                                  string.Equals(ordenExistente.Estado?.Trim(), EstadoOrdenCompra.Borrador.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);

                var ahora = DateTime.Now;
                // Random.Next's upper bound is exclusive, so the suffix runs 100 to 998 and keeps
                // orders made in the same second apart in most cases.
                var randomCode = new Random().Next(100, 999).ToString();

                // A folio sent by the caller always wins; otherwise a draft keeps its folio and a
                // new order gets OC-yyyyMMdd-HHmmss plus the suffix, from local time.
                string folioFinalAMostrar = string.IsNullOrWhiteSpace(dto.Folio)
                    ? (esBorrador ? ordenExistente!.Folio : $"OC-{ahora:yyyyMMdd-HHmmss}-{randomCode}")
                    : dto.Folio.Trim();

                // The total is taken from the request as is and not summed from the lines.
                int totalCentavos = (int)Math.Round(dto.Total * 100);
                string ordenIdFinal = esBorrador ? ordenExistente!.OrdenId : Guid.NewGuid().ToString();

                var orden = new OrdenCompra
                {
                    OrdenId = ordenIdFinal,
                    NegocioId = negocioId,
                    SucursalId = sucursalId,
                    ProveedorId = dto.ProveedorId,
                    UsuarioId = !string.IsNullOrEmpty(_sesion.UsuarioId) ? _sesion.UsuarioId : "Cajero Temporal",
                    Folio = folioFinalAMostrar,
                    TotalCentavos = totalCentavos,
                    FechaCompra = esBorrador ? ordenExistente!.FechaCompra : DateTime.UtcNow,
                    Estado = EstadoOrdenCompra.Borrador.ObtenerDescripcion(),
                    Notas = dto.Notas?.Trim()
                };

                var detalles = new List<DetalleOrdenCompra>();
                foreach (var p in dto.Partidas)
                {
                    if (p.Cantidad <= 0) return ResultadoOperacion<string>.Falla($"Cantidad inválida para: {p.ProductoNombre}", CodigosError.Validacion);
                    if (p.CostoUnitario < 0) return ResultadoOperacion<string>.Falla($"Costo inválido para: {p.ProductoNombre}", CodigosError.Validacion);

                    // The stored quantity is the warehouse total in base units, while the pack
                    // count goes to CantidadEmpaques only for pack purchases.
                    decimal cantidadTotalAlmacen = p.CantidadTotalAlmacen;

                    int costoUnitarioAlmacenCentavos = (int)Math.Round((p.CostoUnitarioAlmacen) * 100);
                    int subtotalCentavos = (int)Math.Round(p.Subtotal * 100);

                    detalles.Add(new DetalleOrdenCompra
                    {
                        DetalleId = Guid.NewGuid().ToString(),
                        OrdenId = orden.OrdenId,
                        ProductoId = p.ProductoId,

                        Cantidad = cantidadTotalAlmacen,
                        CostoUnitarioCentavos = costoUnitarioAlmacenCentavos,
                        SubtotalCentavos = subtotalCentavos,

                        EmpaqueCompra = p.ComprarPorEmpaque ? p.EmpaqueCompra : null,
                        CantidadPorEmpaque = p.ComprarPorEmpaque ? p.CantidadPorEmpaque : 1.0m,
                        CantidadEmpaques = p.ComprarPorEmpaque ? p.Cantidad : null
                    });
                }

                // A draft is overwritten with the new lines through an update; otherwise the order
                // is inserted and the repository's id is returned.
                if (esBorrador)
                {
                    bool resUpdate = await _repositorioCompras.ActualizarOrdenYDetallesAsync(orden, detalles);
                    if (!resUpdate) return ResultadoOperacion<string>.Falla("Error al actualizar el borrador.", CodigosError.BaseDatos);
                    return ResultadoOperacion<string>.Exito(orden.OrdenId, $"✅ Borrador {folioFinalAMostrar} finalizado correctamente.");
                }
                else
                {
                    string idGenerado = await _repositorioCompras.RegistrarOrdenAsync(orden, detalles);
                    return ResultadoOperacion<string>.Exito(idGenerado, $"✅ Compra {folioFinalAMostrar} registrada con éxito.");
                }
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<string>.Falla($"Error crítico: {ex.Message}", CodigosError.ExcepcionInterna);
            }
        }

        // 📄 MÉTODO PARA EXPORTAR/IMPRIMIR UNA ORDEN DE COMPRA EN PDF
        public async Task<ResultadoOperacion<string>> ExportarOrdenCompraPdfAsync(string ordenId, string? rutaGuardado = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ordenId))
                    return ResultadoOperacion<string>.Falla("Identificador de orden no válido.", CodigosError.Validacion);

                // 1. Obtenemos la compra detallada (incluye proveedor y artículos)
                var resCompra = await ObtenerCompraPorIdAsync(ordenId);
                if (!resCompra.IsExito || resCompra.Datos == null)
                    return ResultadoOperacion<string>.Falla(resCompra.Mensaje, resCompra.CodigoError ?? CodigosError.RecursoNoEncontrado);

                var compraDetallada = resCompra.Datos;

                // 2. Obtenemos el negocio y la sucursal completos para el encabezado
                var negocio = await ObtenerNegocioActivoAsync();
                Sucursal? sucursalCompleta = await _repositorioSucursal.ObtenerSucursalPorIdAsync(compraDetallada.OrdenCompra.SucursalId);

                // PDF generation runs on the thread pool; failures inside it return their own
                // message instead of reaching the outer catch.
                return await Task.Run(() =>
                {
                    try
                    {
                        string rutaDescargas = string.IsNullOrWhiteSpace(rutaGuardado)
                            ? PlataformaService.ObtenerRutaCarpetaPermanente("PDFs")
                            : rutaGuardado;

                        var caracteresInvalidos = Path.GetInvalidFileNameChars();
                        // Characters not allowed in file names become '_', and a null folio gives
                        // "OrdenCompra_.pdf"; an existing file of the same name is the one the
                        // generator writes to.
                        string folioArchivo = string.Concat((compraDetallada.OrdenCompra.Folio ?? string.Empty)
                            .Select(c => caracteresInvalidos.Contains(c) ? '_' : c));

                        string nombreArchivo = $"OrdenCompra_{folioArchivo}.pdf";
                        string rutaCompleta = Path.Combine(rutaDescargas, nombreArchivo);

                        var encProv = new { Label = "#PROVEEDOR", Value = compraDetallada.Proveedor };

                        // The PDF gets a copy holding only the displayed fields, with the supplier
                        // put in front of the notes so the stored order is left as it was.
                        var preview = new OrdenCompra
                        {
                            Folio = compraDetallada.OrdenCompra.Folio,
                            FechaCompra = compraDetallada.OrdenCompra.FechaCompra,
                            Estado = compraDetallada.OrdenCompra.Estado,
                            TotalCentavos = compraDetallada.OrdenCompra.TotalCentavos,
                            Notas = !string.IsNullOrWhiteSpace(compraDetallada.OrdenCompra.Notas)
                                ? $"#PROVEEDOR: {compraDetallada.Proveedor}\n\n{compraDetallada.OrdenCompra.Notas}"
                                : $"#PROVEEDOR: {compraDetallada.Proveedor}"
                        };

                        _notificador?.AlertarProgreso(2, "Generando PDF de la compra...", "PDF");

                        _generadorPdf.GenerarPdf_WhatsApp(
                            preview,
                            compraDetallada.Partidas,
                            new List<Producto>(),
                            negocio,
                            sucursalCompleta,
                            null,
                            "COMPRA",
                            encProv.Label,
                            encProv.Value,
                            rutaCompleta
                        );

                        // The success data is a "pdf_generacion|" tag plus the file name, not the
                        // full path.
                        return ResultadoOperacion<string>.Exito($"Ruta: pdf_generacion|{nombreArchivo}", $"📄 PDF de la orden '{compraDetallada.OrdenCompra.Folio}' generado con éxito.");
                    }
                    catch (Exception exPdf)
                    {
                        return ResultadoOperacion<string>.Falla($"Error al generar el archivo PDF: {exPdf.Message}", CodigosError.ExcepcionInterna);
                    }
                });
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<string>.Falla($"Error crítico exportando PDF de compra: {ex.Message}", CodigosError.ExcepcionInterna);
            }
        }
    }
}
