/*
 * Builds the choices for adding an element of a chosen product: which units it may be measured in,
 * which unit and quantity start selected, and a text showing that quantity in the product's
 * inventory unit. It also builds the save request for the product editor from the editor fields.
 * The unit logic reads the shared UnidadesMedida list and writes the GestionNuevoElemento
 * properties. The unit refresh ends by recomputing the equivalence, so the text always matches the
 * unit it just selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

using Microsoft.Extensions.DependencyInjection;

using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;

using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo
    {
        /// <summary>
        /// Rebuilds the compatible-unit list from scratch, then picks a default unit and may adjust
        /// the quantity to suit the product's unit category.
        /// </summary>
        private void ActualizarUnidadesCompatiblesElemento(DtoProductoCatalogo? prod)
        {
            // Called before any read of UnidadesMedida below, so the filters work on the list it
            // prepares.
            AsegurarUnidadesEstandarEnMemoria();
            GestionNuevoElementoUnidadesCompatibles.Clear();
            GestionNuevoElementoEquivalenciaTexto = string.Empty;
            // The text is cleared directly rather than through the equivalence method, so the
            // change to TieneEquivalencia is announced here.
            OnPropertyChanged(nameof(GestionNuevoElementoTieneEquivalencia));

            // With no product, every active unit is offered and "pza" is preferred, else the first
            // unit. The equivalence is not recalculated, so its text stays empty.
            if (prod == null)
            {
                foreach (var u in UnidadesMedida.Where(x => x.Activo)) GestionNuevoElementoUnidadesCompatibles.Add(u);
                GestionNuevoElementoUnidad = "pza";
                GestionNuevoElementoUnidadSeleccionada = GestionNuevoElementoUnidadesCompatibles.FirstOrDefault(u => u.Clave.Equals("pza", StringComparison.OrdinalIgnoreCase)) ?? GestionNuevoElementoUnidadesCompatibles.FirstOrDefault();
                return;
            }

            // Gives the category ("peso", "volumen" or another) and, through the out parameter, a
            // base unit that may be null.
            var unidadInventario = DeterminarCategoriaUnidad(prod, out var unidadBase);

            // Base-reference units sort first, then by name, so the FirstOrDefault fallbacks below
            // land on the base unit.
            var unidadesFiltradas = UnidadesMedida
                .Where(u => u.Activo && u.Categoria.Equals(unidadInventario, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(u => u.EsReferenciaBase)
                .ThenBy(u => u.Nombre)
                .ToList();

            // If no active unit matches the category, fixed keys per category are used. These
            // lookups ignore the Activo flag.
            if (unidadesFiltradas.Count == 0)
            {
                if (unidadInventario == "peso") unidadesFiltradas.AddRange(UnidadesMedida.Where(u => u.Clave == "kg" || u.Clave == "gr"));
                else if (unidadInventario == "volumen") unidadesFiltradas.AddRange(UnidadesMedida.Where(u => u.Clave == "lt" || u.Clave == "ml"));
                else unidadesFiltradas.AddRange(UnidadesMedida.Where(u => u.Clave == "pza" || u.Clave == "doc"));
            }

            // Last resort so the list is never empty: the base unit, or a made-up "pza" with
            // factor 1 in the product's category.
            if (unidadesFiltradas.Count == 0)
            {
                unidadesFiltradas.Add(unidadBase ?? new UnidadMedida { Clave = "pza", Nombre = "Pieza", Categoria = unidadInventario, FactorConversion = 1.0m, EsReferenciaBase = true });
            }

            foreach (var u in unidadesFiltradas) GestionNuevoElementoUnidadesCompatibles.Add(u);

            // The product's unit key is trimmed and lower-cased, and "pza" is used when it is
            // blank.
            var claveProd = !string.IsNullOrWhiteSpace(prod.Unidad) ? prod.Unidad.Trim().ToLowerInvariant() : "pza";

            // For weight, grams win over the product's own unit. A quantity of exactly 1 becomes
            // 100, so a kilogram product starts at 100 gr. Any other value, such as 2, is kept.
            if (unidadInventario == "peso")
            {
                GestionNuevoElementoUnidadSeleccionada = unidadesFiltradas.FirstOrDefault(c => c.Clave.Equals("gr", StringComparison.OrdinalIgnoreCase)) 
                                                      ?? unidadesFiltradas.FirstOrDefault(c => c.Clave.Equals(claveProd, StringComparison.OrdinalIgnoreCase))
                                                      ?? unidadesFiltradas.FirstOrDefault();
                if (GestionNuevoElementoCantidad == 1.0m) GestionNuevoElementoCantidad = 100m;
            }
            else if (unidadInventario == "volumen")
            {
                // Same rule for volume, with millilitres preferred.
                GestionNuevoElementoUnidadSeleccionada = unidadesFiltradas.FirstOrDefault(c => c.Clave.Equals("ml", StringComparison.OrdinalIgnoreCase)) 
                                                      ?? unidadesFiltradas.FirstOrDefault(c => c.Clave.Equals(claveProd, StringComparison.OrdinalIgnoreCase))
                                                      ?? unidadesFiltradas.FirstOrDefault();
                if (GestionNuevoElementoCantidad == 1.0m) GestionNuevoElementoCantidad = 100m;
            }
            else
            {
                // Other categories keep the product's own unit, and a zero or negative quantity is
                // reset to 1.
                GestionNuevoElementoUnidadSeleccionada = unidadesFiltradas.FirstOrDefault(c => c.Clave.Equals(claveProd, StringComparison.OrdinalIgnoreCase)) 
                                                      ?? unidadesFiltradas.FirstOrDefault();
                if (GestionNuevoElementoCantidad <= 0) GestionNuevoElementoCantidad = 1.0m;
            }

            ActualizarEquivalenciaElemento();
        }

        /// <summary>
        /// Shows the quantity in the base unit as quantity × (selected factor / base factor). For
        /// example, if gr had factor 0.001 and kg factor 1, 100 gr gives 100 × 0.001 / 1 = 0.1,
        /// shown as "(= 0.1 kg en inventario)".
        /// </summary>
        private void ActualizarEquivalenciaElemento()
        {
            // A missing product or unit leaves no text, which also keeps the division below from
            // running.
            if (GestionNuevoElementoProducto == null || GestionNuevoElementoUnidadSeleccionada == null)
            {
                GestionNuevoElementoEquivalenciaTexto = string.Empty;
                OnPropertyChanged(nameof(GestionNuevoElementoTieneEquivalencia));
                return;
            }
            var unidadInventario = DeterminarCategoriaUnidad(GestionNuevoElementoProducto, out var unidadBase);
            if (unidadBase == null)
            {
                var claveBase = !string.IsNullOrWhiteSpace(GestionNuevoElementoProducto.Unidad) 
                    ? GestionNuevoElementoProducto.Unidad.Trim().ToLowerInvariant() 
                    : (unidadInventario == "peso" ? "kg" : unidadInventario == "volumen" ? "lt" : "pza");

                unidadBase = UnidadesMedida.FirstOrDefault(u => u.Clave.Equals(claveBase, StringComparison.OrdinalIgnoreCase)) ?? 
                             new UnidadMedida { Clave = claveBase, FactorConversion = 1.0m };
            }

            // Zero or negative factors count as 1, so the division cannot fail on zero.
            var factorSeleccionada = GestionNuevoElementoUnidadSeleccionada.FactorConversion <= 0 ? 1.0m : GestionNuevoElementoUnidadSeleccionada.FactorConversion;
            var factorBase = unidadBase.FactorConversion <= 0 ? 1.0m : unidadBase.FactorConversion;

            // When the selected unit is the base unit, the equivalence would just repeat the
            // quantity, so no text is shown.
            if (!GestionNuevoElementoUnidadSeleccionada.Clave.Equals(unidadBase.Clave, StringComparison.OrdinalIgnoreCase))
            {
                var equivalencia = GestionNuevoElementoCantidad * (factorSeleccionada / factorBase);
                // "0.###" shows at most three decimals and drops trailing zeros.
                GestionNuevoElementoEquivalenciaTexto = $"(= {equivalencia:0.###} {unidadBase.Clave} en inventario)";
            }
            else
            {
                GestionNuevoElementoEquivalenciaTexto = string.Empty;
            }

            OnPropertyChanged(nameof(GestionNuevoElementoTieneEquivalencia));
        }

        /// <summary>
        /// Blank text fields become null, or fixed codes for the SAT fields. Package fields fall
        /// back to empty, 1 or null unless packaging is enabled. Both replication flags are true
        /// only when there is at least one branch and every branch is selected.
        /// </summary>
        private DtoGuardarProducto ConstruirDtoGuardarProducto()
        {
            // The same list of selected branches is used for product destinations and for offer
            // destinations.
            var sucursalesDestinoIds = SucursalesOferta
                .Where(s => s.EstaSeleccionada)
                .Select(s => s.SucursalId)
                .ToList();
            // The unit comes from the selected unit, else the id match, else "pza", else the first
            // unit. When all of these fail, the id falls back to EditorUnidadId.
            var unidadSel = EditorUnidadSeleccionada
                ?? UnidadesMedida.FirstOrDefault(u => u.UnidadId == EditorUnidadId)
                ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, "pza", StringComparison.OrdinalIgnoreCase))
                ?? UnidadesMedida.FirstOrDefault();
            var unidadIdSeleccionada = unidadSel?.UnidadId ?? EditorUnidadId;
            // The unit code is the key, or the name if the key is blank. With no unit found,
            // EditorUnidad or "pza" is used.
            var unidadCodigoSeleccionado = unidadSel != null
                ? (!string.IsNullOrWhiteSpace(unidadSel.Clave) ? unidadSel.Clave : unidadSel.Nombre)
                : (!string.IsNullOrWhiteSpace(EditorUnidad) ? EditorUnidad : "pza");

            // With several wholesale tiers, only tiers with minimum above 1 and price above 0 are
            // sent, sorted by minimum, and the lowest one also sets the single wholesale price and
            // minimum: tiers (6, 9.5) and (12, 9.0) give 9.5 from 6 pieces. Offer dates are sent
            // only with a positive offer price. The start becomes local midnight converted to UTC.
            // An end at exactly midnight is stretched to the day's last tick, so the offer covers
            // that whole day.
            return new DtoGuardarProducto
            {
                ProductoId = EditorProductoId,
                CategoriaId = EditorCategoriaId,
                MarcaId = EditorMarcaId,
                ProveedorId = EditorProveedorId,
                Ubicacion = EditorUbicacion?.Trim(),
                UnidadId = unidadIdSeleccionada,
                Nombre = EditorNombre.Trim(),
                Descripcion = string.IsNullOrWhiteSpace(EditorDescripcion) ? null : EditorDescripcion.Trim(),
                CodigoBarras = string.IsNullOrWhiteSpace(EditorCodigoBarras) ? null : EditorCodigoBarras.Trim(),
                CodigoInterno = string.IsNullOrWhiteSpace(EditorCodigoInterno) ? null : EditorCodigoInterno.Trim(),
                Unidad = unidadCodigoSeleccionado,
                EsServicio = EditorEsServicio,
                EsGranel = EditorEsGranel,
                EmpaqueCompra = EditorHabilitarEmpaque && !string.IsNullOrWhiteSpace(EditorEmpaqueCompra) ? EditorEmpaqueCompra.Trim() : string.Empty,
                CantidadPorEmpaque = EditorHabilitarEmpaque && EditorCantidadPorEmpaque > 0 ? EditorCantidadPorEmpaque : 1.0m,
                CodigoBarrasEmpaque = EditorHabilitarEmpaque && !string.IsNullOrWhiteSpace(EditorCodigoBarrasEmpaque) ? EditorCodigoBarrasEmpaque.Trim() : null,
                PrecioEmpaque = EditorHabilitarEmpaque && EditorPermiteVentaEmpaque ? EditorPrecioEmpaque : null,
                PermiteVentaEmpaque = EditorHabilitarEmpaque && EditorPermiteVentaEmpaque,
                PrecioCosto = EditorPrecioCosto,
                PrecioVenta = EditorPrecioVenta,
                PrecioMayoreo = (TieneEscalasMayoreoMultiples && EscalasMayoreoEditor.Any(e => e.CantidadMinima > 1 && e.PrecioUnitario > 0))
                    ? EscalasMayoreoEditor.Where(e => e.CantidadMinima > 1 && e.PrecioUnitario > 0).OrderBy(e => e.CantidadMinima).First().PrecioUnitario
                    : EditorPrecioMayoreo,
                MinimoMayoreo = (TieneEscalasMayoreoMultiples && EscalasMayoreoEditor.Any(e => e.CantidadMinima > 1 && e.PrecioUnitario > 0))
                    ? EscalasMayoreoEditor.Where(e => e.CantidadMinima > 1 && e.PrecioUnitario > 0).OrderBy(e => e.CantidadMinima).First().CantidadMinima
                    : EditorMinimoMayoreo,
                EscalasMayoreo = TieneEscalasMayoreoMultiples
                    ? EscalasMayoreoEditor
                        .Where(e => e.CantidadMinima > 1 && e.PrecioUnitario > 0)
                        .OrderBy(e => e.CantidadMinima)
                        .Select(e => new DtoEscalaMayoreo
                        {
                            EscalaId = e.EscalaId,
                            ProductoId = EditorProductoId ?? string.Empty,
                            SucursalId = SucursalSeleccionada?.SucursalId ?? _sesion?.SucursalId ?? string.Empty,
                            CantidadMinima = e.CantidadMinima,
                            PrecioUnitario = e.PrecioUnitario,
                        })
                        .ToList()
                    : null,
                PrecioOferta = EditorPrecioOferta is not null && (EditorPrecioOferta ?? 0) > 0
                                    ? EditorPrecioOferta.Value : null,
                OfertaDesde  = EditorPrecioOferta is not null && (EditorPrecioOferta ?? 0) > 0 && EditorOfertaDesde is not null
                                    ? DateTime.SpecifyKind(EditorOfertaDesde.Value.Date, DateTimeKind.Local).ToUniversalTime()
                                    : null,
                OfertaHasta  = EditorPrecioOferta is not null && (EditorPrecioOferta ?? 0) > 0 && EditorOfertaHasta is not null
                                    ? (EditorOfertaHasta.Value.TimeOfDay == TimeSpan.Zero
                                        ? DateTime.SpecifyKind(EditorOfertaHasta.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Local).ToUniversalTime()
                                        : DateTime.SpecifyKind(EditorOfertaHasta.Value, DateTimeKind.Local).ToUniversalTime())
                                    : null,
                ImagenPath = string.IsNullOrWhiteSpace(EditorImagenPath) ? null : EditorImagenPath.Trim(),
                EsFavorito = EditorEsFavorito,
                EsCompuesto = EditorEsCompuesto,
                ImpuestoVentaId = EditorImpuestoVentaId,
                ImpuestoCompraId = EditorEsCompuesto ? null : EditorImpuestoCompraId,
                ImpuestoIepsId = string.IsNullOrWhiteSpace(EditorImpuestoIepsId) ? null : EditorImpuestoIepsId,
                ClaveProdServSat = string.IsNullOrWhiteSpace(EditorClaveProdServSat) ? "01010101" : EditorClaveProdServSat.Trim(),
                ObjetoImpuestoSat = string.IsNullOrWhiteSpace(EditorObjetoImpuestoSat) ? "02" : EditorObjetoImpuestoSat.Trim(),
                ClaveUnidadSat = string.IsNullOrWhiteSpace(EditorClaveUnidadSat) ? "H87" : EditorClaveUnidadSat.Trim().ToUpperInvariant(),
                PoliticaStock = EditorPoliticaStock,
                StockMinimo = EditorStockMinimo,
                StockMaximo = EditorStockMaximo,
                EsRetornable = EditorEsRetornable,
                EnvaseProductoId = EditorEsRetornable ? EditorEnvaseProductoId : null,
                EsEnvase = EditorEsEnvase,
                Activo = EditorActivo,
                DisponibleParaVenta = EditorDisponibleParaVenta,
                SucursalId = SucursalSeleccionada?.SucursalId ?? _sesion?.SucursalId,
                ReplicarATodasLasSucursales = sucursalesDestinoIds.Count == SucursalesOferta.Count && SucursalesOferta.Count > 0,
                SucursalesIdsDestino = sucursalesDestinoIds,
                ReplicarOfertaATodasLasSucursales = sucursalesDestinoIds.Count == SucursalesOferta.Count && SucursalesOferta.Count > 0,
                SucursalesIdsOferta = sucursalesDestinoIds,
            };
        }
    }
}
