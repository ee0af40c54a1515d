/*
 * Manages units of measure in the catalog view model and works out how a recipe ingredient's
 * quantity converts into its stock unit. Saving builds a normalized DTO for the unit service, then
 * resets the form, reloads UnidadesMedida and selects the saved unit. Deleting refuses protected
 * units, counts the affected products for a confirmation prompt, then reloads units and products.
 * DeterminarCategoriaUnidad matches a product's unit against UnidadesMedida and infers a category
 * from its key. ActualizarUnidadesCompatiblesInsumo uses that category to fill the compatible-unit
 * list and pick a default, then calls ActualizarEquivalenciaInsumo to build the equivalence text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo : ModeloVistaBase, GalneRen.Nucleo.Contratos.IActivableVista
    {
        [RelayCommand]
        public async Task GuardarNuevaUnidadAsync()
        {
            // The previous error is cleared first, so a failure from an earlier attempt does not
            // linger once the input passes validation.
            LimpiarErrorSubmodal();
            if (string.IsNullOrWhiteSpace(NuevaUnidadNombre) || string.IsNullOrWhiteSpace(NuevaUnidadClave))
            {
                MostrarErrorSubmodal("Nombre y abreviatura son obligatorios");
                return;
            }

            try
            {
                // Normalizes the input before sending it. The key is stored in lowercase and the
                // SAT key in uppercase, defaulting to "H87" when blank. The category comes from
                // the selected option, or from the free text when nothing is selected. The factor
                // is forced to 1 for a base reference and for zero or negative input, so 0 becomes
                // 1, and a base unit typed with 1000 still saves as 1.
                var dto = new DtoGuardarUnidadMedida
                {
                    UnidadId = UnidadIdEnEdicion,
                    Nombre = NuevaUnidadNombre.Trim(),
                    Clave = NuevaUnidadClave.Trim().ToLowerInvariant(),
                    ClaveSat = string.IsNullOrWhiteSpace(NuevaUnidadClaveSat) ? "H87" : NuevaUnidadClaveSat.Trim().ToUpperInvariant(),
                    PermiteDecimales = NuevaUnidadPermiteDecimales,
                    Categoria = NuevaUnidadCategoriaSeleccionada?.Clave ?? NuevaUnidadCategoria,
                    EsReferenciaBase = NuevaUnidadEsReferenciaBase,
                    FactorConversion = NuevaUnidadEsReferenciaBase ? 1.0m : (NuevaUnidadFactorConversion <= 0 ? 1.0m : NuevaUnidadFactorConversion),
                    Activo = true
                };

                // A null or empty UnidadIdEnEdicion means a new unit. On creation, res.Datos
                // carries the new unit id, which is used below.
                var res = await _servicioUnidadMedida.GuardarUnidadAsync(dto);
                if (res.IsExito)
                {
                    LimpiarErrorSubmodal();
                    // The edit mode must be captured here, because the next line clears
                    // UnidadIdEnEdicion and the branching below depends on it.
                    bool fueEdicion = !string.IsNullOrEmpty(UnidadIdEnEdicion);
                    UnidadIdEnEdicion = null;
                    NuevaUnidadNombre = string.Empty;
                    NuevaUnidadClave = string.Empty;
                    NuevaUnidadClaveSat = "H87";
                    NuevaUnidadPermiteDecimales = false;
                    NuevaUnidadCategoria = "conteo";
                    // Indexing [0] requires OpcionesCategoriasUnidad to be non-empty, otherwise
                    // this throws and the generic save error is shown.
                    NuevaUnidadCategoriaSeleccionada = OpcionesCategoriasUnidad[0];
                    NuevaUnidadEsReferenciaBase = false;
                    NuevaUnidadFactorConversion = 1.0m;
                    NuevaUnidadFactorConversionTexto = "1";
                    // The reload must finish before the lookups below, because they search
                    // UnidadesMedida for the saved id.
                    await CargarUnidadesAsync();

                    if (!fueEdicion && res.Datos != null)
                    {
                        // Can be null if the reloaded list does not contain the new id.
                        // EditorUnidadId is still set from res.Datos, so the editor keeps the id
                        // even without a matching object.
                        var nuevaUnidad = UnidadesMedida.FirstOrDefault(u => u.UnidadId == res.Datos);
                        EditorUnidadSeleccionada = nuevaUnidad;
                        EditorUnidadId = res.Datos;
                        if (nuevaUnidad != null)
                        {
                            AltaRapidaUnidadSeleccionada = nuevaUnidad;
                        }

                        // Only in the quick-add flow does the unit modal close automatically after
                        // a create. Edits leave it open.
                        if (MostrarAltaRapida)
                        {
                            MostrarModalUnidad = false;
                        }
                    }
                    else if (fueEdicion && AltaRapidaUnidadSeleccionada != null)
                    {
                        // Re-resolves the selection against the reloaded list so it points to the
                        // fresh instance rather than the pre-reload object. It becomes null if
                        // that id is gone.
                        AltaRapidaUnidadSeleccionada = UnidadesMedida.FirstOrDefault(u => u.UnidadId == AltaRapidaUnidadSeleccionada.UnidadId);
                    }

                    MostrarNotificacion(fueEdicion ? "Unidad actualizada con éxito" : "Unidad de medida creada con éxito", false);
                }
                else
                {
                    // A service failure keeps the form contents so the user can correct them and
                    // retry.
                    MostrarErrorSubmodal(res.Mensaje);
                }
            }
            catch (Exception ex)
            {
                MostrarErrorSubmodal("Error al guardar unidad: " + ex.Message);
            }
        }

        [RelayCommand]
        public async Task EliminarUnidadAsync(UnidadMedida? u)
        {
            // A null argument, for example a command fired with no bound item, does nothing.
            if (u == null) return;

            // The base reference and the "pza" and "kg" keys are protected, compared
            // case-insensitively, so "KG" is blocked as well.
            if (u.EsReferenciaBase || string.Equals(u.Clave, "pza", StringComparison.OrdinalIgnoreCase) || string.Equals(u.Clave, "kg", StringComparison.OrdinalIgnoreCase))
            {
                MostrarErrorSubmodal($"La unidad de medida base '{u.Nombre}' ({u.Clave}) es obligatoria del sistema y no puede eliminarse.");
                return;
            }

            // A product counts if it matches by id, or if its text unit equals the unit's key or
            // name. This catches products that store only a text unit. The count only shapes the
            // confirmation message.
            int productosCount = Productos.Count(p =>
                p.UnidadId == u.UnidadId ||
                string.Equals(p.Unidad, u.Clave, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Unidad, u.Nombre, StringComparison.OrdinalIgnoreCase));

            var mensajeBuilder = new System.Text.StringBuilder();
            mensajeBuilder.AppendLine($"¿Deseas eliminar la unidad de medida '{u.Nombre}' ({u.Clave})?");
            mensajeBuilder.AppendLine();
            mensajeBuilder.AppendLine("Al eliminar esta unidad:");
            if (productosCount > 0)
            {
                mensajeBuilder.AppendLine($"• {productosCount} producto(s) están configurados con esta unidad de medida y pasarán a la unidad predeterminada 'Pieza'.");
            }
            else
            {
                mensajeBuilder.AppendLine("• No hay productos configurados con esta unidad de medida.");
            }
            mensajeBuilder.AppendLine("• Las ventas y tickets ya cobrados con anterioridad conservarán su unidad registrada original.");
            mensajeBuilder.AppendLine();
            mensajeBuilder.AppendLine("Esta acción no se puede deshacer.");

            bool confirm = Confirmar(
                "Eliminar Unidad de Medida",
                mensajeBuilder.ToString(),
                true,
                "Eliminar Unidad",
                "Cancelar");

            // Cancelling returns before any service call, so nothing changes.
            if (!confirm) return;

            try
            {
                ResultadoOperacion<bool> res = await _servicioUnidadMedida.EliminarUnidadAsync(u.UnidadId);
                if (res.IsExito)
                {
                    LimpiarErrorSubmodal();
                    // If the deleted unit was open in the form, editing is cancelled so a later
                    // save does not send a deleted id.
                    if (UnidadIdEnEdicion == u.UnidadId)
                    {
                        CancelarEdicionUnidad();
                    }
                    await CargarUnidadesAsync();
                    // Products are reloaded too, so the product data in memory reflects the
                    // deletion before the change notification goes out.
                    await CargarProductosAsync();
                    _notificador?.NotificarCatalogoModificado();
                    MostrarNotificacion("Unidad '" + u.Nombre + "' eliminada", false);
                }
                else
                {
                    // Service rejections appear as an error notification, while exceptions below
                    // go to the submodal instead.
                    MostrarNotificacion(res.Mensaje, true);
                }
            }
            catch (Exception ex)
            {
                MostrarErrorSubmodal("Error al eliminar unidad: " + ex.Message);
            }
        }

        /// <summary>
        /// This and the other flags are computed, so code that changes
        /// RecetaInsumoEquivalenciaTexto raises OnPropertyChanged for RecetaInsumoTieneEquivalencia
        /// by hand.
        /// </summary>
        public bool RecetaInsumoTieneEquivalencia => !string.IsNullOrWhiteSpace(RecetaInsumoEquivalenciaTexto);

        public string TituloPanelGrupo => EsEdicionGrupo ? "Editar Grupo de Opciones" : "Nuevo Grupo de Opciones";

        public string TextoBotonGuardarGrupo => EsEdicionGrupo ? "Actualizar Grupo" : "Guardar y Agregar a la Receta";

        public bool GestionNuevoElementoTieneEquivalencia => !string.IsNullOrWhiteSpace(GestionNuevoElementoEquivalenciaTexto);

        public string TextoBotonGuardarGestionGrupo => EsEdicionGestionGrupo ? "Actualizar Grupo" : "Guardar Grupo";

        public string TituloFormularioGestionGrupo => EsEdicionGestionGrupo ? "Editar Grupo de Opciones" : "Nuevo Grupo de Opciones";

        public bool TieneElementosEnGestionGrupo => GestionElementosDelGrupo.Count > 0;

        /// <summary>
        /// Returns the product's unit category and, through the out parameter, the matching unit
        /// from UnidadesMedida, or null. A null product yields "conteo".
        /// </summary>
        private string DeterminarCategoriaUnidad(DtoProductoCatalogo? prod, out UnidadMedida? unidadEncontrada)
        {
            unidadEncontrada = null;
            if (prod == null) return "conteo";

            string textoUnidad = !string.IsNullOrWhiteSpace(prod.Unidad) ? prod.Unidad.Trim() : string.Empty;
            string claveProd = textoUnidad.ToLowerInvariant();
            // Takes the first unit in list order that matches any of the three tests. An earlier
            // unit matching by key or name wins over a later one matching by id.
            unidadEncontrada = UnidadesMedida.FirstOrDefault(u =>
                (!string.IsNullOrEmpty(prod.UnidadId) && u.UnidadId == prod.UnidadId) ||
                u.Clave.Equals(claveProd, StringComparison.OrdinalIgnoreCase) ||
                u.Nombre.Equals(textoUnidad, StringComparison.OrdinalIgnoreCase)
            );

            // A stored category wins unless it is "conteo", which is treated as possibly unset and
            // falls through to inference. For example, a unit with key "kg" stored as "conteo"
            // comes out as "peso".
            if (unidadEncontrada != null && !string.IsNullOrWhiteSpace(unidadEncontrada.Categoria) && unidadEncontrada.Categoria != "conteo")
            {
                return unidadEncontrada.Categoria.Trim().ToLowerInvariant();
            }

            bool esPesoPorClave = claveProd is "kg" or "gr" or "mg" or "kilo" or "kilogramo" or "kilogramos" or "kilos" or "gramo" or "g" or "gramos";
            // EsGranel forces "peso" even for a key like "pza". The category is written back only
            // when the key itself names a weight unit, so a bulk flag alone never relabels a
            // shared unit.
            bool esPeso = prod.EsGranel || esPesoPorClave;
            if (esPeso)
            {
                // When the key itself names a weight unit, this writes the inferred category back
                // onto the shared unit object in UnidadesMedida, so later lookups and the
                // compatible-unit filter see it as well.
                if (unidadEncontrada != null && esPesoPorClave) unidadEncontrada.Categoria = "peso";
                return "peso";
            }

            bool esVolumen = claveProd is "lt" or "ml" or "cc" or "l" or "litro" or "litros" or "mililitro" or "mililitros" or "cm3";
            if (esVolumen)
            {
                // Unlike weight, volume and length always write the inferred category back onto a
                // found unit, changing the shared object in UnidadesMedida.
                if (unidadEncontrada != null) unidadEncontrada.Categoria = "volumen";
                return "volumen";
            }

            bool esLongitud = claveProd is "m" or "mtr" or "metro" or "metros" or "cm" or "centimetro" or "centimetros";
            if (esLongitud)
            {
                if (unidadEncontrada != null) unidadEncontrada.Categoria = "longitud";
                return "longitud";
            }

            // With no key match, the found unit's own category is returned lowercased. "conteo" is
            // the fallback when there is no unit or no category.
            return unidadEncontrada?.Categoria?.ToLowerInvariant() ?? "conteo";
        }

        private void ActualizarUnidadesCompatiblesInsumo(DtoProductoCatalogo? prod)
        {
            // Standard units are ensured in memory first, so the category filters below have units
            // to match.
            AsegurarUnidadesEstandarEnMemoria();

            RecetaInsumoUnidadesCompatibles.Clear();
            RecetaInsumoEquivalenciaTexto = string.Empty;
            OnPropertyChanged(nameof(RecetaInsumoTieneEquivalencia));

            // With no product, every active unit is offered, with "pza" preferred, and no
            // equivalence is computed.
            if (prod == null)
            {
                foreach (var u in UnidadesMedida.Where(u => u.Activo))
                {
                    RecetaInsumoUnidadesCompatibles.Add(u);
                }
                RecetaInsumoUnidadSeleccionada = RecetaInsumoUnidadesCompatibles.FirstOrDefault(u => u.Clave.Equals("pza", StringComparison.OrdinalIgnoreCase)) ?? RecetaInsumoUnidadesCompatibles.FirstOrDefault();
                return;
            }

            UnidadMedida? unidadProductoEncontrada;
            string categoria = DeterminarCategoriaUnidad(prod, out unidadProductoEncontrada);

            // Base reference units sort first, then by name, so FirstOrDefault fallbacks below
            // prefer the base unit.
            var compatibles = UnidadesMedida.Where(u => u.Activo && u.Categoria.Equals(categoria, StringComparison.OrdinalIgnoreCase))
                                            .OrderByDescending(u => u.EsReferenciaBase)
                                            .ThenBy(u => u.Nombre)
                                            .ToList();

            // When no active unit shares the category, units are picked by exact lowercase key,
            // whether active or not. Any category other than weight or volume falls back to "pza"
            // and "doc".
            if (compatibles.Count == 0)
            {
                if (categoria == "peso")
                {
                    compatibles.AddRange(UnidadesMedida.Where(u => u.Clave is "kg" or "gr"));
                }
                else if (categoria == "volumen")
                {
                    compatibles.AddRange(UnidadesMedida.Where(u => u.Clave is "lt" or "ml"));
                }
                else
                {
                    compatibles.AddRange(UnidadesMedida.Where(u => u.Clave is "pza" or "doc"));
                }
            }

            // Last resort: the product's own unit, or an in-memory "pza" unit that is not added to
            // UnidadesMedida, so the list is never empty.
            if (compatibles.Count == 0)
            {
                compatibles.Add(unidadProductoEncontrada ?? new UnidadMedida
                {
                    Clave = "pza",
                    Nombre = "Pieza",
                    Categoria = categoria,
                    FactorConversion = 1.0m,
                    EsReferenciaBase = true
                });
            }

            foreach (var c in compatibles)
            {
                RecetaInsumoUnidadesCompatibles.Add(c);
            }

            string claveProd = !string.IsNullOrWhiteSpace(prod.Unidad) ? prod.Unidad.Trim().ToLowerInvariant() : "pza";

            // Weight prefers grams and volume prefers millilitres. A quantity of exactly 1 is
            // raised to 100, so the default 1 becomes 100 gr, while any other value the user typed
            // is kept.
            if (categoria == "peso")
            {
                RecetaInsumoUnidadSeleccionada = compatibles.FirstOrDefault(c => c.Clave.Equals("gr", StringComparison.OrdinalIgnoreCase))
                                                 ?? compatibles.FirstOrDefault(c => c.Clave.Equals(claveProd, StringComparison.OrdinalIgnoreCase))
                                                 ?? compatibles.FirstOrDefault();
                if (RecetaInsumoCantidad == 1m) RecetaInsumoCantidad = 100m;
            }
            else if (categoria == "volumen")
            {
                RecetaInsumoUnidadSeleccionada = compatibles.FirstOrDefault(c => c.Clave.Equals("ml", StringComparison.OrdinalIgnoreCase))
                                                 ?? compatibles.FirstOrDefault(c => c.Clave.Equals(claveProd, StringComparison.OrdinalIgnoreCase))
                                                 ?? compatibles.FirstOrDefault();
                if (RecetaInsumoCantidad == 1m) RecetaInsumoCantidad = 100m;
            }
            else
            {
                RecetaInsumoUnidadSeleccionada = compatibles.FirstOrDefault(c => c.Clave.Equals(claveProd, StringComparison.OrdinalIgnoreCase))
                                                 ?? compatibles.FirstOrDefault();
                // Count units keep the product's own unit when available. The quantity is only
                // corrected when it is not positive.
                if (RecetaInsumoCantidad <= 0m) RecetaInsumoCantidad = 1m;
            }

            // Must run after the selection is set, because the equivalence reads
            // RecetaInsumoUnidadSeleccionada.
            ActualizarEquivalenciaInsumo();
        }

        /// <summary>
        /// Builds the text that shows how much of the product's stock unit the chosen recipe
        /// quantity represents, or clears it when either selection is missing.
        /// </summary>
        private void ActualizarEquivalenciaInsumo()
        {
            if (RecetaInsumoSeleccionado == null || RecetaInsumoUnidadSeleccionada == null)
            {
                RecetaInsumoEquivalenciaTexto = string.Empty;
                OnPropertyChanged(nameof(RecetaInsumoTieneEquivalencia));
                return;
            }

            string categoria = DeterminarCategoriaUnidad(RecetaInsumoSeleccionado, out var unidadAlmacenEncontrada);

            UnidadMedida? unidadAlmacen = unidadAlmacenEncontrada;
            // With no matching unit, the product's text unit is used as the key, or the category's
            // default ("kg", "lt" or "pza"). If that key is not in the list either, an in-memory
            // unit with factor 1 stands in.
            if (unidadAlmacen == null)
            {
                string claveBase = !string.IsNullOrWhiteSpace(RecetaInsumoSeleccionado.Unidad)
                    ? RecetaInsumoSeleccionado.Unidad.Trim().ToLowerInvariant()
                    : (categoria == "peso" ? "kg" : categoria == "volumen" ? "lt" : "pza");

                unidadAlmacen = UnidadesMedida.FirstOrDefault(u => u.Clave.Equals(claveBase, StringComparison.OrdinalIgnoreCase))
                                ?? new UnidadMedida { Clave = claveBase, FactorConversion = 1.0m };
            }

            // Factors of zero or below count as 1, so the division below never divides by zero.
            decimal factorElegido = RecetaInsumoUnidadSeleccionada.FactorConversion <= 0m ? 1.0m : RecetaInsumoUnidadSeleccionada.FactorConversion;
            decimal factorAlmacen = unidadAlmacen.FactorConversion <= 0m ? 1.0m : unidadAlmacen.FactorConversion;

            if (!RecetaInsumoUnidadSeleccionada.Clave.Equals(unidadAlmacen.Clave, StringComparison.OrdinalIgnoreCase))
            {
                // Converts with the factor ratio. If gr had factor 1 and kg factor 1000, then 250
                // gr gives 250 × (1 / 1000) = 0.25 kg. The format keeps at most three decimals.
                decimal cantidadEnAlmacen = RecetaInsumoCantidad * (factorElegido / factorAlmacen);
                RecetaInsumoEquivalenciaTexto = $"(= {cantidadEnAlmacen:0.###} {unidadAlmacen.Clave} en almacén)";
            }
            else
            {
                // When the chosen unit is the stock unit itself, no equivalence is shown.
                RecetaInsumoEquivalenciaTexto = string.Empty;
            }

            OnPropertyChanged(nameof(RecetaInsumoTieneEquivalencia));
        }
    }
}
