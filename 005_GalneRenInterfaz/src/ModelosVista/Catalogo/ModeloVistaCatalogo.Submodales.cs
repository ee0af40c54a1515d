/*
 * Runs the small dialogs that create, edit and delete categories, brands, suppliers and units of
 * measure in the catalog view model. Each kind of record follows the same cycle. An open command
 * resets the shared form fields and the dialog error. An edit command copies a record into those
 * fields and stores its id. A save command validates the fields, sends a DTO to a service, and on
 * success clears the form, reloads the list and picks the new id in the product editor. Delete
 * commands count affected products, ask for confirmation, call the service and reload both lists.
 * A null or empty "in edition" id means the form creates a record; a non-empty one means it
 * updates that record.
 */
using Wpf.Ui.Controls;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Text;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// A null or empty id both count as create mode, so clearing the id with null or string.Empty
    /// has the same effect here and in the save commands.
    /// </summary>
    public bool EsEdicionCategoria => !string.IsNullOrEmpty(CategoriaIdEnEdicion);

    public bool EsEdicionMarca => !string.IsNullOrEmpty(MarcaIdEnEdicion);

    public bool EsEdicionProveedor => !string.IsNullOrEmpty(ProveedorIdEnEdicion);

    /// <summary>
    /// Clears the flag on the existing items in place without rebuilding the list, so the item
    /// instances bound in the view stay the same.
    /// </summary>
    [RelayCommand]
    public void DeseleccionarTodasSucursalesOferta()
    {
        foreach (var item in SucursalesOferta)
        {
            item.EstaSeleccionada = false;
        }
    }

    /// <summary>
    /// Rebuilds the list from SucursalesDisponibles and discards any previous choices, so every
    /// branch starts selected again. TieneMultiplesSucursales is true only for two or more
    /// branches: one available branch gives false, and none gives false with an empty list.
    /// </summary>
    public void SincronizarSucursalesOferta()
    {
        SucursalesOferta.Clear();
        TieneMultiplesSucursales = SucursalesDisponibles.Count > 1;
        foreach (var suc in SucursalesDisponibles)
        {
            SucursalesOferta.Add(new SucursalSeleccionableItem
            {
                SucursalId = suc.SucursalId,
                Nombre = suc.Nombre,
                EsPrincipal = suc.EsPrincipal,
                EstaSeleccionada = true
            });
        }
    }

    /// <summary>
    /// Precedence is the trimmed key, then the trimmed name, then the literal "unidad". For
    /// example, key "  " and name " Caja " give "Caja".
    /// </summary>
    public string AbreviaturaOPlaceholderActual
    {
        get
        {
            if (string.IsNullOrWhiteSpace(NuevaUnidadClave))
            {
                return string.IsNullOrWhiteSpace(NuevaUnidadNombre) ? "unidad" : NuevaUnidadNombre.Trim();
            }
            return NuevaUnidadClave.Trim();
        }
    }

    /// <summary>
    /// The selected category's UnidadBase wins. The string mapping is used only when there is no
    /// selection or its UnidadBase is null. Any category string not listed, including "conteo" or
    /// null, falls to "pza".
    /// </summary>
    public string ClaveUnidadBaseActual
    {
        get
        {
            return NuevaUnidadCategoriaSeleccionada?.UnidadBase ?? NuevaUnidadCategoria switch
            {
                "peso" => "kg",
                "volumen" => "lt",
                "longitud" => "mtr",
                _ => "pza"
            };
        }
    }

    /// <summary>
    /// Builds the help text from the abbreviation, the base key and the factor. The factor is
    /// formatted with up to six decimals, and the reciprocal shown for fractional factors with up
    /// to two.
    /// </summary>
    public string ExplicacionFactorConversion
    {
        get
        {
            // A reference-base unit ignores the factor entirely and is described as the base
            // itself at 1.0.
            if (NuevaUnidadEsReferenciaBase)
            {
                return $"Unidad principal de referencia ({ClaveUnidadBaseActual} = 1.0). Todos los demás productos de esta categoría tomarán esta unidad como base oficial.";
            }

            string sub = AbreviaturaOPlaceholderActual;
            string baseStr = ClaveUnidadBaseActual;
            decimal f = NuevaUnidadFactorConversion;

            // Only a factor strictly between 0 and 1 takes this branch, so the division below
            // never sees zero. For example, f = 0.25 with "taza" and "lt" reads "1 taza equivale a
            // 0.25 lt" plus "se necesitan 4 taza". For f = 0.3 the divisor 3.333… shows as 3.33.
            if (f > 0m && f < 1m)
            {
                decimal divisor = 1.0m / f;
                return $"1 {sub} equivale a {f:0.######} {baseStr} en recetas y porciones (se necesitan {divisor:0.##} {sub} para completar 1 {baseStr}). Al preparar o vender artículos compuestos, GalneRen descontará esta porción del inventario del insumo.";
            }

            // Factors of 1 or more, and also zero or negative ones, use this generic wording
            // without a reciprocal.
            return $"1 {sub} equivale a {f:0.######} {baseStr} en recetas y porciones. Al preparar o vender artículos compuestos, GalneRen descontará {f:0.######} {baseStr} del inventario del insumo.";
        }
    }

    public bool EsEdicionUnidad => !string.IsNullOrEmpty(UnidadIdEnEdicion);

    /// <summary>
    /// Sets the inline error pair shown in the open dialog and also passes the same message to
    /// MostrarError, so one failure reaches both places.
    /// </summary>
    private void MostrarErrorSubmodal(string mensaje)
    {
        ModalErrorMensaje = mensaje;
        ModalTieneError = true;
        MostrarError(mensaje);
    }

    /// <summary>
    /// Called at the start of every open, edit, cancel and save, so an error from an earlier
    /// attempt does not stay on screen for the next one.
    /// </summary>
    private void LimpiarErrorSubmodal()
    {
        ModalErrorMensaje = string.Empty;
        ModalTieneError = false;
    }

    // --- CATEGORIAS ---
    [RelayCommand]
    public void AbrirModalCategoria()
    {
        // The form fields are reset before the visibility flag is set, so the dialog appears
        // already in create mode with empty fields.
        LimpiarErrorSubmodal();
        CategoriaIdEnEdicion = null;
        NuevaCategoriaNombre = string.Empty;
        // This default color is repeated in CancelarEdicionCategoria; both places must change
        // together or a reopened form and a cancelled edit would start with different colors.
        NuevaCategoriaColor = "#FF6B00";
        MostrarModalCategoria = true;
    }

    [RelayCommand]
    public void CerrarModalCategoria()
    {
        // Hides the dialog and then resets the form through the cancel command, so the next open
        // or edit starts clean.
        MostrarModalCategoria = false;
        CancelarEdicionCategoria();
    }

    [RelayCommand]
    public void SeleccionarColorCategoria(string? colorHex)
    {
        // Null or blank input is ignored and keeps the current color; any other value is stored
        // trimmed.
        if (!string.IsNullOrWhiteSpace(colorHex))
        {
            NuevaCategoriaColor = colorHex.Trim();
        }
    }

    [RelayCommand]
    public void EditarCategoria(Categoria? cat)
    {
        // Loads the record into the form and switches it to update mode without changing whether
        // the dialog is visible.
        if (cat == null) return;
        LimpiarErrorSubmodal();
        CategoriaIdEnEdicion = cat.CategoriaId;
        NuevaCategoriaNombre = cat.Nombre;
        NuevaCategoriaColor = cat.ColorHex;
    }

    [RelayCommand]
    public void CancelarEdicionCategoria()
    {
        LimpiarErrorSubmodal();
        CategoriaIdEnEdicion = null;
        NuevaCategoriaNombre = string.Empty;
        NuevaCategoriaColor = "#FF6B00";
    }

    [RelayCommand]
    public async Task GuardarNuevaCategoriaAsync()
    {
        // Validation runs before any service call; a blank or whitespace-only name stops the save
        // and keeps the typed values.
        LimpiarErrorSubmodal();
        if (string.IsNullOrWhiteSpace(NuevaCategoriaNombre))
        {
            MostrarErrorSubmodal("El nombre de la categoría es obligatorio");
            return;
        }

        try
        {
            // A null or empty CategoriaIdEnEdicion asks the service to create; otherwise it
            // updates that id. Only the name is trimmed here.
            var res = await _servicioCatalogo.GuardarCategoriaAsync(new DtoGuardarCategoria
            {
                CategoriaId = CategoriaIdEnEdicion,
                Nombre = NuevaCategoriaNombre.Trim(),
                ColorHex = NuevaCategoriaColor
            });

            if (res.IsExito)
            {
                LimpiarErrorSubmodal();
                // This must be read before the next line clears the id. In the other order, every
                // save would be reported and handled as a creation.
                var fueEdicion = !string.IsNullOrEmpty(CategoriaIdEnEdicion);
                CategoriaIdEnEdicion = null;
                NuevaCategoriaNombre = string.Empty;
                // The reload has to finish before the lookup below, otherwise the newly created
                // category would not yet be in Categorias.
                await CargarCategoriasAsync();
                
                // On creation res.Datos is treated as the new category's id. It becomes the
                // product editor's category and the quick-add selection.
                if (!fueEdicion && res.Datos != null)
                {
                    EditorCategoriaId = res.Datos;
                    var nueva = Categorias.FirstOrDefault(c => c.CategoriaId == res.Datos);
                    if (nueva != null)
                    {
                        AltaRapidaCategoriaSeleccionada = nueva;
                    }
                    // In the quick-add flow the dialog closes after a creation. Otherwise it stays
                    // open so more categories can be added.
                    if (MostrarAltaRapida)
                    {
                        MostrarModalCategoria = false;
                    }
                }
                else if (fueEdicion && AltaRapidaCategoriaSeleccionada != null)
                {
                    // Refrescar la instancia seleccionada si estamos editando y estamos en el alta rapida
                    AltaRapidaCategoriaSeleccionada = Categorias.FirstOrDefault(c => c.CategoriaId == AltaRapidaCategoriaSeleccionada.CategoriaId);
                }

                MostrarNotificacion(fueEdicion ? "Categoría actualizada con éxito" : "Categoría creada con éxito");
            }
            else
            {
                // The form keeps the id and the values, so the user can correct them and save
                // again.
                MostrarErrorSubmodal(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            // Exceptions end up in the same dialog error as service failures, with the form state
            // unchanged.
            MostrarErrorSubmodal("Error al guardar categoría: " + ex.Message);
        }
    }

    [RelayCommand]
    public async Task EliminarCategoriaAsync(Categoria? cat)
    {
        if (cat == null) return;

        // The count comes from the products already loaded in Productos, not from the service. It
        // is used only to word the confirmation.
        int productosAfectados = Productos.Count(p => p.CategoriaId == cat.CategoriaId);
        var mensaje = new StringBuilder();
        mensaje.AppendLine($"¿Deseas eliminar la categoría '{cat.Nombre}'?");
        mensaje.AppendLine();
        mensaje.AppendLine("Al eliminar esta categoría:");
        if (productosAfectados > 0)
        {
            mensaje.AppendLine($"• {productosAfectados} producto(s) asociados pasarán automáticamente a 'Sin Categoría'.");
        }
        else
        {
            mensaje.AppendLine("• No hay productos asignados a esta categoría.");
        }
        mensaje.AppendLine("• Los productos conservarán todos sus precios, inventario y códigos intactos.");
        mensaje.AppendLine();
        mensaje.AppendLine("Esta acción no se puede deshacer.");

        // A declined confirmation returns before any service call, so nothing changes.
        if (!Confirmar("Eliminar Categoría", mensaje.ToString(), true, "Eliminar Categoría"))
        {
            return;
        }

        try
        {
            var res = await _servicioCatalogo.EliminarCategoriaAsync(cat.CategoriaId);
            if (res.IsExito)
            {
                LimpiarErrorSubmodal();
                // If the deleted category is the one loaded in the form, the form is reset so a
                // later save does not target a removed id.
                if (CategoriaIdEnEdicion == cat.CategoriaId)
                {
                    CancelarEdicionCategoria();
                }

                // Drops the quick-add selection if it points to the deleted category, since that
                // instance no longer exists after the reload.
                if (AltaRapidaCategoriaSeleccionada?.CategoriaId == cat.CategoriaId)
                {
                    AltaRapidaCategoriaSeleccionada = null;
                }

                // Products are reloaded as well because their category reference is changed when
                // the category is removed.
                await CargarCategoriasAsync();
                await CargarProductosAsync();
                MostrarNotificacion("Categoría eliminada");
            }
            else
            {
                MostrarErrorSubmodal(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            MostrarErrorSubmodal("Error al eliminar categoría: " + ex.Message);
        }
    }

    // --- MARCAS ---
    [RelayCommand]
    public void AbrirModalMarca()
    {
        // Same reset as the category dialog: create mode with an empty name and description,
        // before the dialog is shown.
        LimpiarErrorSubmodal();
        MarcaIdEnEdicion = null;
        NuevaMarcaNombre = string.Empty;
        NuevaMarcaDescripcion = string.Empty;
        MostrarModalMarca = true;
    }

    [RelayCommand]
    public void CerrarModalMarca()
    {
        MostrarModalMarca = false;
        CancelarEdicionMarca();
    }

    [RelayCommand]
    public void EditarMarca(Marca? m)
    {
        if (m == null) return;
        LimpiarErrorSubmodal();
        MarcaIdEnEdicion = m.MarcaId;
        NuevaMarcaNombre = m.Nombre;
        // A null description becomes an empty string so the bound text field always holds a
        // string.
        NuevaMarcaDescripcion = m.Descripcion ?? string.Empty;
    }

    [RelayCommand]
    public void CancelarEdicionMarca()
    {
        LimpiarErrorSubmodal();
        MarcaIdEnEdicion = null;
        NuevaMarcaNombre = string.Empty;
        NuevaMarcaDescripcion = string.Empty;
    }

    [RelayCommand]
    public async Task GuardarNuevaMarcaAsync()
    {
        LimpiarErrorSubmodal();
        if (string.IsNullOrWhiteSpace(NuevaMarcaNombre))
        {
            MostrarErrorSubmodal("El nombre de la marca es obligatorio");
            return;
        }

        try
        {
            // Every save, create or update, sends Activo as true. The description is trimmed only
            // when present.
            var res = await _servicioMarca.GuardarMarcaAsync(new DtoGuardarMarca
            {
                MarcaId = MarcaIdEnEdicion,
                Nombre = NuevaMarcaNombre.Trim(),
                Descripcion = NuevaMarcaDescripcion?.Trim(),
                Activo = true
            });

            if (res.IsExito)
            {
                LimpiarErrorSubmodal();
                // Must be read before the id is cleared on the next line, for the same reason as
                // in the category save.
                var fueEdicion = !string.IsNullOrEmpty(MarcaIdEnEdicion);
                MarcaIdEnEdicion = null;
                NuevaMarcaNombre = string.Empty;
                NuevaMarcaDescripcion = string.Empty;
                await CargarMarcasAsync();
                
                if (!fueEdicion && res.Datos != null)
                {
                    // Only a creation moves the editor's brand to the new id; an update leaves the
                    // editor selection alone.
                    EditorMarcaId = res.Datos;
                }

                MostrarNotificacion(fueEdicion ? "Marca actualizada con éxito" : "Marca creada con éxito");
            }
            else
            {
                MostrarErrorSubmodal(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            MostrarErrorSubmodal("Error al guardar marca: " + ex.Message);
        }
    }

    [RelayCommand]
    public async Task EliminarMarcaAsync(Marca? m)
    {
        if (m == null) return;

        // Counted over the loaded Productos, as for categories, only to word the message.
        int productosAfectados = Productos.Count(p => p.MarcaId == m.MarcaId);
        var mensaje = new StringBuilder();
        mensaje.AppendLine($"¿Deseas eliminar la marca '{m.Nombre}'?");
        mensaje.AppendLine();
        mensaje.AppendLine("Al eliminar esta marca:");
        if (productosAfectados > 0)
        {
            mensaje.AppendLine($"• {productosAfectados} producto(s) asociados quedarán sin marca asignada ('Sin Marca').");
        }
        else
        {
            mensaje.AppendLine("• No hay productos asignados a esta marca.");
        }
        mensaje.AppendLine("• Los productos mantendrán todos sus precios, inventario e información comercial intactos.");
        mensaje.AppendLine();
        mensaje.AppendLine("Esta acción no se puede deshacer.");

        if (!Confirmar("Eliminar Marca", mensaje.ToString(), true, "Eliminar Marca"))
        {
            return;
        }

        try
        {
            var res = await _servicioMarca.EliminarMarcaAsync(m.MarcaId);
            if (res.IsExito)
            {
                LimpiarErrorSubmodal();
                // Resets the form only when the deleted brand is the one being edited; another
                // record in the form stays untouched.
                if (MarcaIdEnEdicion == m.MarcaId)
                {
                    CancelarEdicionMarca();
                }

                await CargarMarcasAsync();
                await CargarProductosAsync();
                // The null-conditional call skips the catalog notification when no notifier is
                // set.
                _notificador?.NotificarCatalogoModificado();
                MostrarNotificacion($"Marca '{m.Nombre}' eliminada");
            }
            else
            {
                MostrarErrorSubmodal(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            MostrarErrorSubmodal("Error al eliminar marca: " + ex.Message);
        }
    }

    // --- PROVEEDORES ---
    [RelayCommand]
    public void AbrirModalProveedor()
    {
        LimpiarErrorSubmodal();
        // All seven supplier fields, including credit days back to 0, are reset before the dialog
        // becomes visible.
        ProveedorIdEnEdicion = null;
        NuevoProveedorRazon = string.Empty;
        NuevoProveedorRfc = string.Empty;
        NuevoProveedorTel = string.Empty;
        NuevoProveedorContacto = string.Empty;
        NuevoProveedorEmail = string.Empty;
        NuevoProveedorDireccion = string.Empty;
        NuevoProveedorDiasCredito = 0;
        MostrarModalProveedor = true;
    }

    [RelayCommand]
    public void CerrarModalProveedor()
    {
        MostrarModalProveedor = false;
        CancelarEdicionProveedor();
    }

    [RelayCommand]
    public void EditarProveedor(Proveedor? p)
    {
        if (p == null) return;
        LimpiarErrorSubmodal();
        ProveedorIdEnEdicion = p.ProveedorId;
        // Optional supplier fields that are null become empty strings. The business name and
        // credit days are copied as they are.
        NuevoProveedorRazon = p.RazonSocial;
        NuevoProveedorRfc = p.Rfc ?? string.Empty;
        NuevoProveedorTel = p.Telefono ?? string.Empty;
        NuevoProveedorContacto = p.NombreContacto ?? string.Empty;
        NuevoProveedorEmail = p.Email ?? string.Empty;
        NuevoProveedorDireccion = p.Direccion ?? string.Empty;
        NuevoProveedorDiasCredito = p.DiasCredito;
    }

    [RelayCommand]
    public void CancelarEdicionProveedor()
    {
        LimpiarErrorSubmodal();
        ProveedorIdEnEdicion = null;
        NuevoProveedorRazon = string.Empty;
        NuevoProveedorRfc = string.Empty;
        NuevoProveedorTel = string.Empty;
        NuevoProveedorContacto = string.Empty;
        NuevoProveedorEmail = string.Empty;
        NuevoProveedorDireccion = string.Empty;
        NuevoProveedorDiasCredito = 0;
    }

    [RelayCommand]
    public async Task GuardarNuevoProveedorAsync()
    {
        LimpiarErrorSubmodal();
        if (string.IsNullOrWhiteSpace(NuevoProveedorRazon))
        {
            MostrarErrorSubmodal("La razón social o nombre es obligatorio");
            return;
        }

        try
        {
            // Credit days are clamped with Math.Max, so a negative entry such as -5 is sent as 0.
            // Optional text fields are trimmed when present.
            var res = await _servicioProveedor.GuardarProveedorAsync(new DtoGuardarProveedor
            {
                ProveedorId = ProveedorIdEnEdicion,
                RazonSocial = NuevoProveedorRazon.Trim(),
                Rfc = NuevoProveedorRfc?.Trim(),
                Telefono = NuevoProveedorTel?.Trim(),
                NombreContacto = NuevoProveedorContacto?.Trim(),
                Email = NuevoProveedorEmail?.Trim(),
                Direccion = NuevoProveedorDireccion?.Trim(),
                DiasCredito = Math.Max(0, NuevoProveedorDiasCredito),
                Activo = true
            });

            if (res.IsExito)
            {
                LimpiarErrorSubmodal();
                // Read before the id and fields are cleared below; it chooses both the editor
                // update and the notification text.
                var fueEdicion = !string.IsNullOrEmpty(ProveedorIdEnEdicion);
                ProveedorIdEnEdicion = null;
                NuevoProveedorRazon = string.Empty;
                NuevoProveedorRfc = string.Empty;
                NuevoProveedorTel = string.Empty;
                NuevoProveedorContacto = string.Empty;
                NuevoProveedorEmail = string.Empty;
                NuevoProveedorDireccion = string.Empty;
                NuevoProveedorDiasCredito = 0;
                await CargarProveedoresAsync();
                
                if (!fueEdicion && res.Datos != null)
                {
                    // Only a new supplier becomes the editor's selected supplier.
                    EditorProveedorId = res.Datos;
                }

                MostrarNotificacion(fueEdicion ? "Proveedor actualizado con éxito" : "Proveedor creado con éxito");
            }
            else
            {
                MostrarErrorSubmodal(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            MostrarErrorSubmodal("Error al guardar proveedor: " + ex.Message);
        }
    }

    [RelayCommand]
    public void AbrirAltaRapidaProveedor()
    {
        // The quick-add panel uses its own NuevoProv* fields and its own error pair, separate from
        // the NuevoProveedor* fields and ProveedorIdEnEdicion of the main dialog. The two forms do
        // not overwrite each other.
        NuevoProvRazonSocial = string.Empty;
        NuevoProvRfc = string.Empty;
        NuevoProvTelefono = string.Empty;
        NuevoProvContacto = string.Empty;
        NuevoProvEmail = string.Empty;
        NuevoProvDireccion = string.Empty;
        NuevoProvDiasCredito = 0;
        ErrorAltaRapidaProveedor = string.Empty;
        TieneErrorAltaRapidaProveedor = false;
        MostrarAltaRapidaProveedor = true;
    }

    [RelayCommand]
    public void CancelarAltaRapidaProveedor()
    {
        // Clears only the panel's error and hides it; the typed values remain until the panel is
        // opened again.
        ErrorAltaRapidaProveedor = string.Empty;
        TieneErrorAltaRapidaProveedor = false;
        MostrarAltaRapidaProveedor = false;
    }

    [RelayCommand]
    public async Task GuardarAltaRapidaProveedorAsync()
    {
        // Errors here go to the panel's own pair and to MostrarNotificacion with true as the
        // second argument, not to MostrarErrorSubmodal.
        ErrorAltaRapidaProveedor = string.Empty;
        TieneErrorAltaRapidaProveedor = false;

        if (string.IsNullOrWhiteSpace(NuevoProvRazonSocial))
        {
            ErrorAltaRapidaProveedor = "La razón social o nombre comercial es obligatorio";
            TieneErrorAltaRapidaProveedor = true;
            MostrarNotificacion(ErrorAltaRapidaProveedor, true);
            return;
        }

        try
        {
            // No ProveedorId is set, so this path only creates suppliers. It never updates an
            // existing one.
            var res = await _servicioProveedor.GuardarProveedorAsync(new DtoGuardarProveedor
            {
                RazonSocial = NuevoProvRazonSocial.Trim(),
                Rfc = NuevoProvRfc?.Trim(),
                Telefono = NuevoProvTelefono?.Trim(),
                NombreContacto = NuevoProvContacto?.Trim(),
                Email = NuevoProvEmail?.Trim(),
                Direccion = NuevoProvDireccion?.Trim(),
                DiasCredito = Math.Max(0, NuevoProvDiasCredito),
                Activo = true
            });

            if (res.IsExito)
            {
                // The panel is hidden and its fields cleared before the list reload, so it does
                // not show stale values while the reload is awaited.
                MostrarAltaRapidaProveedor = false;
                ErrorAltaRapidaProveedor = string.Empty;
                TieneErrorAltaRapidaProveedor = false;
                NuevoProvRazonSocial = string.Empty;
                NuevoProvRfc = string.Empty;
                NuevoProvTelefono = string.Empty;
                NuevoProvContacto = string.Empty;
                NuevoProvEmail = string.Empty;
                NuevoProvDireccion = string.Empty;
                NuevoProvDiasCredito = 0;
                await CargarProveedoresAsync();
                if (res.Datos != null)
                {
                    // The new id selects the supplier in the product editor, as the notification
                    // text states.
                    EditorProveedorId = res.Datos;
                }
                MostrarNotificacion("Proveedor creado y seleccionado");
            }
            else
            {
                ErrorAltaRapidaProveedor = res.Mensaje;
                TieneErrorAltaRapidaProveedor = true;
                MostrarNotificacion(res.Mensaje, true);
            }
        }
        catch (Exception ex)
        {
            // The panel shows the raw exception message, while the notification adds the "Error al
            // guardar proveedor" prefix.
            ErrorAltaRapidaProveedor = ex.Message;
            TieneErrorAltaRapidaProveedor = true;
            MostrarNotificacion("Error al guardar proveedor: " + ex.Message, true);
        }
    }

    [RelayCommand]
    public async Task EliminarProveedorAsync(Proveedor? p)
    {
        if (p == null) return;

        int productosAfectados = Productos.Count(prod => prod.ProveedorId == p.ProveedorId);
        // A blank business name falls back to "Proveedor". The same name is used in both the
        // confirmation and the success notification.
        var nombreProveedor = !string.IsNullOrWhiteSpace(p.RazonSocial) ? p.RazonSocial : "Proveedor";

        var mensaje = new StringBuilder();
        mensaje.AppendLine($"¿Deseas dar de baja al proveedor '{nombreProveedor}'?");
        mensaje.AppendLine();
        mensaje.AppendLine("Al dar de baja este proveedor:");
        if (productosAfectados > 0)
        {
            mensaje.AppendLine($"• {productosAfectados} producto(s) que lo tenían como proveedor preferente quedarán desvinculados.");
        }
        else
        {
            mensaje.AppendLine("• No hay productos vinculados directamente a este proveedor.");
        }
        mensaje.AppendLine("• El historial de compras, recepciones y facturas registradas anteriormente permanecerá seguro e inalterado.");
        mensaje.AppendLine();
        mensaje.AppendLine("Esta acción no se puede deshacer.");

        if (!Confirmar("Dar de Baja Proveedor", mensaje.ToString(), true, "Dar de baja"))
        {
            return;
        }

        try
        {
            var res = await _servicioProveedor.EliminarProveedorAsync(p.ProveedorId);
            if (res.IsExito)
            {
                LimpiarErrorSubmodal();
                // Resets the main supplier form only when the deleted supplier is the one loaded
                // in it.
                if (ProveedorIdEnEdicion == p.ProveedorId)
                {
                    CancelarEdicionProveedor();
                }

                await CargarProveedoresAsync();
                // Products are reloaded because products linked to the supplier change after it is
                // removed.
                await CargarProductosAsync();
                _notificador?.NotificarCatalogoModificado();
                MostrarNotificacion($"Proveedor '{nombreProveedor}' dado de baja");
            }
            else
            {
                MostrarErrorSubmodal(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            MostrarErrorSubmodal("Error al eliminar proveedor: " + ex.Message);
        }
    }

    // --- UNIDADES ---
    [RelayCommand]
    public void AbrirModalUnidad()
    {
        // Resets only the name, key, SAT key and decimals flag. Unlike CancelarEdicionUnidad, it
        // leaves the category, reference-base flag and conversion factor with whatever values they
        // had.
        LimpiarErrorSubmodal();
        UnidadIdEnEdicion = null;
        NuevaUnidadNombre = string.Empty;
        NuevaUnidadClave = string.Empty;
        // This SAT key default is shared with EditarUnidad, for units without one, and with
        // CancelarEdicionUnidad; the three must stay in step.
        NuevaUnidadClaveSat = "H87";
        NuevaUnidadPermiteDecimales = false;
        MostrarModalUnidad = true;
    }

    [RelayCommand]
    public void CerrarModalUnidad()
    {
        MostrarModalUnidad = false;
        CancelarEdicionUnidad();
    }

    [RelayCommand]
    public void EditarUnidad(UnidadMedida? u)
    {
        if (u == null) return;
        LimpiarErrorSubmodal();
        UnidadIdEnEdicion = u.UnidadId;
        NuevaUnidadNombre = u.Nombre;
        NuevaUnidadClave = u.Clave;
        NuevaUnidadClaveSat = string.IsNullOrWhiteSpace(u.ClaveSat) ? "H87" : u.ClaveSat;
        NuevaUnidadPermiteDecimales = u.PermiteDecimales;
        // A blank category becomes "conteo" and any other value is lowercased before matching.
        NuevaUnidadCategoria = string.IsNullOrWhiteSpace(u.Categoria) ? "conteo" : u.Categoria.ToLowerInvariant();
        // The option is matched by Clave without regard to case, falling back to the first option.
        // OpcionesCategoriasUnidad must not be empty, or the index throws.
        NuevaUnidadCategoriaSeleccionada = OpcionesCategoriasUnidad.FirstOrDefault(c => c.Clave.Equals(NuevaUnidadCategoria, StringComparison.OrdinalIgnoreCase)) ?? OpcionesCategoriasUnidad[0];
        NuevaUnidadEsReferenciaBase = u.EsReferenciaBase;
        // A stored factor of zero or less is shown as 1.0. For example, a unit saved with 0 opens
        // with factor 1.
        NuevaUnidadFactorConversion = u.FactorConversion <= 0m ? 1.0m : u.FactorConversion;
        // The text mirrors the decimal with the invariant culture and up to six decimals: 0.25
        // gives "0.25" and 1.0 gives "1".
        NuevaUnidadFactorConversionTexto = NuevaUnidadFactorConversion.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    public void CancelarEdicionUnidad()
    {
        LimpiarErrorSubmodal();
        UnidadIdEnEdicion = null;
        NuevaUnidadNombre = string.Empty;
        NuevaUnidadClave = string.Empty;
        NuevaUnidadClaveSat = "H87";
        NuevaUnidadPermiteDecimales = false;
        // These defaults match the fallbacks in EditarUnidad: "conteo", the first category option,
        // factor 1.0 and its text form "1".
        NuevaUnidadCategoria = "conteo";
        NuevaUnidadCategoriaSeleccionada = OpcionesCategoriasUnidad[0];
        NuevaUnidadEsReferenciaBase = false;
        NuevaUnidadFactorConversion = 1.0m;
        NuevaUnidadFactorConversionTexto = "1";
    }
}
