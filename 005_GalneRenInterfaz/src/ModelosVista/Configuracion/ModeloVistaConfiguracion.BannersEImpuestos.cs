/*
 * Manages two settings areas: advertising banner images stored as files in a folder, and the
 * business's tax rates stored through _repositorioImpuesto. Banner commands copy or delete files
 * and then rescan the folder to rebuild BannersPublicidad, so the list reflects what is on disk
 * after each change. Tax commands share one form state (the NuevoImpuesto* values,
 * ModoEdicionImpuesto and ImpuestoIdEnEdicion), which IniciarEdicionImpuesto fills and
 * CancelarEdicionImpuesto resets. Each successful tax write ends with RecargarImpuestosAsync,
 * which replaces Impuestos with fresh rows, and then notifies other views through _notificador. A
 * few bound properties also expose the logo state and the costing method.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Entidades;
using System.Runtime;
using System.Runtime.InteropServices;

namespace GalneRen.Interfaz.ModelosVista.Configuracion
{
    public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
    {
        /// <summary>
        /// Rescans the banner folder and rebuilds BannersPublicidad from scratch. The work is
        /// synchronous and returns a completed task, so awaiting callers see the list already
        /// rebuilt. Any read error is reported as a message, and the list stays as it was before
        /// the failure point.
        /// </summary>
        [RelayCommand]
        public Task CargarBannersPublicidadAsync()
        {
            try
            {
                var carpeta = ObtenerRutaCarpetaPublicidad();
                // The extension test lowercases the file's extension, so "FOTO.PNG" matches. Files
                // with other extensions stay in the folder but are never listed.
                var extensiones = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp" };
                var archivos = Directory.GetFiles(carpeta)
                    .Where(f => extensiones.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f)
                    .ToList();

                // The list is cleared only after GetFiles succeeds, so a missing or unreadable
                // folder keeps the old items.
                BannersPublicidad.Clear();
                foreach (var archivo in archivos)
                {
                    var info = new FileInfo(archivo);
                    // Integer division truncates the size, so a 1023-byte file shows as 0 KB.
                    long kilobytes = info.Length / 1024;
                    // Sizes up to and including 1024 KB stay in KB. For example, 1,536,000 bytes
                    // gives 1500 KB, and 1500 / 1024.0 = 1.46, shown as "1.5 MB".
                    string tamanoFormato = kilobytes > 1024 ? $"{kilobytes / 1024.0:F1} MB" : $"{kilobytes} KB";
                    BannersPublicidad.Add(new ItemBannerPublicidad
                    {
                        RutaArchivo = archivo,
                        NombreArchivo = info.Name,
                        TamanoFormato = tamanoFormato,
                        FechaModificacion = info.LastWriteTime
                    });
                }
                // The two computed flags depend on the collection's count, so they are raised
                // again after the rebuild to refresh bound visibility.
                OnPropertyChanged(nameof(TieneBannersPublicidad));
                OnPropertyChanged(nameof(NoTieneBannersPublicidad));
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al leer carpeta de publicidad: {ex.Message}", false);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies the picked images into the banner folder without overwriting existing files, then
        /// reloads the list and notifies preference listeners. Cancelling the dialog does nothing
        /// and shows no message.
        /// </summary>
        [RelayCommand]
        public async Task AgregarBannerPublicidadAsync()
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Seleccionar Banners Publicitarios",
                    Filter = "Archivos de imagen (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Todos los archivos (*.*)|*.*",
                    Multiselect = true
                };

                if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
                {
                    var destino = ObtenerRutaCarpetaPublicidad();
                    // Counts only sources that still exist when copied. Paths that vanished
                    // between picking and copying are skipped silently.
                    int copiados = 0;
                    foreach (var archivoOrigen in dlg.FileNames)
                    {
                        if (File.Exists(archivoOrigen))
                        {
                            var extension = Path.GetExtension(archivoOrigen);
                            var nombreBase = Path.GetFileNameWithoutExtension(archivoOrigen);
                            var rutaDestino = Path.Combine(destino, nombreBase + extension);

                            // Name clashes get a numeric suffix. If "promo.png" and "promo_1.png"
                            // already exist, the copy becomes "promo_2.png".
                            int index = 1;
                            while (File.Exists(rutaDestino))
                            {
                                rutaDestino = Path.Combine(destino, $"{nombreBase}_{index}{extension}");
                                index++;
                            }

                            // The loop above has already chosen a path that did not exist, so the
                            // overwrite flag matters only if a file appears in between.
                            File.Copy(archivoOrigen, rutaDestino, true);
                            copiados++;
                        }
                    }

                    // If a copy fails partway, control jumps to the catch: earlier copies remain
                    // in the folder, but the list is not reloaded and no success message is shown.
                    await CargarBannersPublicidadAsync();
                    _notificador?.NotificarPreferenciasModificadas();
                    MostrarMensaje($"{copiados} imagen(es) agregada(s) correctamente a la rotación publicitaria", true);
                }
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al agregar imágenes: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Deletes a banner file after confirmation, then rescans the folder. If the file is
        /// already gone, the method still reloads and reports success.
        /// </summary>
        [RelayCommand]
        public async Task EliminarBannerPublicidadAsync(ItemBannerPublicidad banner)
        {
            if (banner == null || string.IsNullOrWhiteSpace(banner.RutaArchivo)) return;

            if (!Confirmar("Eliminar Banner Publicitario", $"¿Deseas eliminar el banner '{banner.NombreArchivo}' de la pantalla de cobro?", true, "Eliminar", "Conservar"))
            {
                return;
            }

            try
            {
                if (File.Exists(banner.RutaArchivo))
                {
                    try
                    {
                        File.Delete(banner.RutaArchivo);
                    }
                    catch (IOException)
                    {
                        // On an I/O error, forces a full collection and waits for finalizers so
                        // any unreachable objects holding the file open can release it, then
                        // retries once. A second failure goes to the outer catch.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        File.Delete(banner.RutaArchivo);
                    }
                }

                await CargarBannersPublicidadAsync();
                _notificador?.NotificarPreferenciasModificadas();
                MostrarMensaje($"Banner '{banner.NombreArchivo}' eliminado", true);
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al eliminar banner: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Opens the banner folder in Windows Explorer so the user can manage the files directly.
        /// Changes made there appear only after the next CargarBannersPublicidadAsync.
        /// </summary>
        [RelayCommand]
        public void AbrirCarpetaPublicidad()
        {
            try
            {
                var ruta = ObtenerRutaCarpetaPublicidad();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", ruta) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MostrarMensaje($"No se pudo abrir el explorador de archivos: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Raises change notifications for every design-related bound property at once, so views
        /// re-read all of them in one pass. Any new design property shown in the UI must be added
        /// here, or it won't refresh when this is called.
        /// </summary>
        public void NotificarTodasPropiedadesDiseno()
        {
            OnPropertyChanged(nameof(DisenoOrigenPanelIndice));
            OnPropertyChanged(nameof(DisenoMostrarControlTopeAccesos));
            OnPropertyChanged(nameof(DisenoOrigenEsAccesosRapidos));
            OnPropertyChanged(nameof(DisenoOrigenEsCatalogoCompleto));
            OnPropertyChanged(nameof(DisenoModoBusquedaIndice));
            OnPropertyChanged(nameof(DisenoModoBusquedaEsIndependiente));
            OnPropertyChanged(nameof(DisenoModoBusquedaEsFiltrar));
            OnPropertyChanged(nameof(TopeAccesosRapidosDiseno));
            OnPropertyChanged(nameof(DisenoMostrarImagen));
            OnPropertyChanged(nameof(DisenoMostrarBarraCategorias));
            OnPropertyChanged(nameof(DisenoMostrarExistencias));
            OnPropertyChanged(nameof(DisenoSonidoAlEscanear));
            OnPropertyChanged(nameof(DisenoOcultarPrecios));
            OnPropertyChanged(nameof(DisenoColumnasCatalogo));
            OnPropertyChanged(nameof(DisenoTamanoTarjetaIndice));
            OnPropertyChanged(nameof(DisenoAjusteImagenIndice));
            OnPropertyChanged(nameof(DisenoAnchoTicketIndice));
            OnPropertyChanged(nameof(DisenoDensidadTicketIndice));
            OnPropertyChanged(nameof(DisenoLadoTicketEsDerecha));
            OnPropertyChanged(nameof(DisenoLadoTicketEsIzquierda));
            OnPropertyChanged(nameof(DisenoSegundosRotacionPublicidadIndice));
            OnPropertyChanged(nameof(EsPlantillaMostradorRapido));
            OnPropertyChanged(nameof(EsPlantillaCatalogoVisual));
            OnPropertyChanged(nameof(EsPlantillaMenuTactil));
            OnPropertyChanged(nameof(EsPlantillaConveniencia));
        }

        /// <summary>
        /// Runs when the view is activated and re-raises the machine and session properties, so
        /// values such as uptime or the active user are read fresh each time. Nothing is awaited,
        /// so it completes immediately.
        /// </summary>
        public Task OnActivarAsync()
        {
            OnPropertyChanged(nameof(EquipoIpLocal));
            OnPropertyChanged(nameof(EquipoProcesador));
            OnPropertyChanged(nameof(EquipoMemoriaRam));
            OnPropertyChanged(nameof(EquipoTiempoActividad));
            OnPropertyChanged(nameof(NombreNegocio));
            OnPropertyChanged(nameof(NombreSucursal));
            OnPropertyChanged(nameof(NombreCaja));
            OnPropertyChanged(nameof(UsuarioActivo));
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Releases everything registered in _disposables. SuppressFinalize is harmless even
            // without a finalizer and follows the standard dispose pattern.
            _disposables.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Fills the tax form with a preset name, code and percentage. The key is compared in upper
        /// case, so "iva16" also matches. A null or unknown key leaves the form unchanged, and
        /// neither the default flag nor edit mode is changed.
        /// </summary>
        [RelayCommand]
        public void AplicarPlantillaRapidaImpuesto(string tipo)
        {
            switch (tipo?.ToUpperInvariant())
            {
                case "IVA16":
                    NuevoImpuestoNombre = "IVA General 16%";
                    NuevoImpuestoCodigo = "IVA";
                    NuevoImpuestoPorcentaje = 16.00m;
                    break;
                case "IVA8":
                    NuevoImpuestoNombre = "IVA 8%";
                    NuevoImpuestoCodigo = "IVA";
                    NuevoImpuestoPorcentaje = 8.00m;
                    break;
                case "IVA0":
                    NuevoImpuestoNombre = "IVA 0%";
                    NuevoImpuestoCodigo = "IVA";
                    NuevoImpuestoPorcentaje = 0.00m;
                    break;
                // EXENTO uses its own code so that the save step's rule requiring 0% for that code
                // applies.
                case "EXENTO":
                    NuevoImpuestoNombre = "Exento 0%";
                    NuevoImpuestoCodigo = "EXENTO";
                    NuevoImpuestoPorcentaje = 0.00m;
                    break;
                case "IEPS8":
                    NuevoImpuestoNombre = "IEPS 8%";
                    NuevoImpuestoCodigo = "IEPS";
                    NuevoImpuestoPorcentaje = 8.00m;
                    break;
            }
        }

        /// <summary>
        /// Switches the shared form into edit mode for one tax. GuardarNuevoImpuestoAsync then sees
        /// ModoEdicionImpuesto and ImpuestoIdEnEdicion and takes the update branch instead of
        /// creating a new record.
        /// </summary>
        [RelayCommand]
        public void IniciarEdicionImpuesto(Impuesto? impuesto)
        {
            if (impuesto == null) return;
            ModoEdicionImpuesto = true;
            ImpuestoIdEnEdicion = impuesto.ImpuestoId;

            NuevoImpuestoNombre = impuesto.Nombre;
            NuevoImpuestoCodigo = impuesto.Codigo;
            NuevoImpuestoPorcentaje = impuesto.Porcentaje;
            NuevoImpuestoEsPredeterminado = impuesto.EsPredeterminado;

            TituloFormularioImpuesto = $"Editar Tasa: {impuesto.Nombre}";
            TextoBotonGuardarImpuesto = "Actualizar Tasa";
        }

        [RelayCommand]
        public void CancelarEdicionImpuesto()
        {
            ModoEdicionImpuesto = false;
            ImpuestoIdEnEdicion = null;
            NuevoImpuestoNombre = string.Empty;
            NuevoImpuestoCodigo = "IVA";
            NuevoImpuestoPorcentaje = 16.00m;
            NuevoImpuestoEsPredeterminado = false;

            TituloFormularioImpuesto = "Agregar Nueva Tasa";
            TextoBotonGuardarImpuesto = "Guardar Tasa";
        }

        /// <summary>
        /// Validates the form, normalizes the code, rejects duplicates against the in-memory
        /// Impuestos list, and then either updates the edited tax or inserts a new one. Each
        /// validation failure shows a notice and returns without writing anything.
        /// </summary>
        [RelayCommand]
        public async Task GuardarNuevoImpuestoAsync()
        {
            if (string.IsNullOrWhiteSpace(NuevoImpuestoNombre))
            {
                MostrarMensaje("[AVISO] Ingresa el nombre de la tasa fiscal.", false);
                return;
            }

            if (NuevoImpuestoPorcentaje < 0 || NuevoImpuestoPorcentaje > 100)
            {
                MostrarMensaje("[AVISO] El porcentaje debe estar entre 0% y 100%.", false);
                return;
            }

            try
            {
                var negocioId = _sesion.NegocioId;
                // With no business in the session, the method returns silently and shows no
                // message.
                if (string.IsNullOrEmpty(negocioId)) return;

                var nombreLimpio = NuevoImpuestoNombre.Trim();
                // An empty code falls back to IVA. For example, " ieps " becomes "IEPS".
                var codigoLimpio = (string.IsNullOrWhiteSpace(NuevoImpuestoCodigo) ? "IVA" : NuevoImpuestoCodigo.Trim().ToUpperInvariant());

                if (codigoLimpio == "EXC") codigoLimpio = "EXENTO";

                // Si el nombre menciona IEPS y el código es IVA, corregimos al guardar
                if (nombreLimpio.Contains("IEPS", StringComparison.OrdinalIgnoreCase) && codigoLimpio == "IVA")
                {
                    // For example, a name such as "IEPS Refrescos" saved with code IVA is stored
                    // as IEPS. Only the IVA code is rewritten, and an explicitly chosen different
                    // code is kept.
                    codigoLimpio = "IEPS";
                }
                else if (nombreLimpio.Contains("EXENTO", StringComparison.OrdinalIgnoreCase) && codigoLimpio == "IVA")
                {
                    codigoLimpio = "EXENTO";
                }

                // This check runs after normalization, so a name containing "exento" with code IVA
                // and 5% is rejected here.
                if (codigoLimpio == "EXENTO" && NuevoImpuestoPorcentaje > 0)
                {
                    MostrarMensaje("[AVISO] Una tasa de tipo Exento (EXENTO) debe tener un porcentaje de 0%.", false);
                    return;
                }

                // Name uniqueness ignores case and surrounding spaces, and skips the tax being
                // edited so it does not clash with itself.
                var duplicadoNombre = Impuestos.Any(i =>
                    i.ImpuestoId != ImpuestoIdEnEdicion &&
                    string.Equals(i.Nombre.Trim(), nombreLimpio, StringComparison.OrdinalIgnoreCase));

                if (duplicadoNombre)
                {
                    MostrarMensaje($"[AVISO] Ya existe un impuesto registrado con el nombre '{nombreLimpio}'. Usa un nombre distintivo.", false);
                    return;
                }

                // Two taxes conflict when their normalized codes match and their percentages are
                // equal after rounding to four decimals. For example, IVA 16.00001 and IVA 16 both
                // round to 16.0000 and are treated as the same rate.
                var conflictoTasaMismoPorcentaje = Impuestos.FirstOrDefault(i =>
                {
                    if (i.ImpuestoId == ImpuestoIdEnEdicion) return false;
                    var codI = string.IsNullOrWhiteSpace(i.Codigo) ? "IVA" : i.Codigo.Trim().ToUpperInvariant();
                    if (codI == "EXC") codI = "EXENTO";
                    return string.Equals(codI, codigoLimpio, StringComparison.OrdinalIgnoreCase) &&
                           Math.Round(i.Porcentaje, 4) == Math.Round(NuevoImpuestoPorcentaje, 4);
                });

                if (conflictoTasaMismoPorcentaje != null)
                {
                    MostrarMensaje(
                        $"[AVISO] Ya tienes registrada una tasa de tipo '{codigoLimpio}' con el {NuevoImpuestoPorcentaje:0.##}% ('{conflictoTasaMismoPorcentaje.Nombre}'). " +
                        "Para evitar duplicidad en el catálogo y en facturación CFDI 4.0, no es necesario crear dos tasas iguales con distinto nombre.",
                        false);
                    return;
                }

                if (ModoEdicionImpuesto && !string.IsNullOrEmpty(ImpuestoIdEnEdicion))
                {
                    // Reloads the record from the repository so that only the form fields are
                    // changed on the stored entity.
                    var impuestoExistente = await _repositorioImpuesto.ObtenerPorIdAsync(ImpuestoIdEnEdicion);
                    if (impuestoExistente == null)
                    {
                        MostrarMensaje("[AVISO] No se encontró el impuesto a editar.", false);
                        CancelarEdicionImpuesto();
                        return;
                    }

                    // The product count comes from the cached list that RecargarImpuestosAsync
                    // last filled, not from a new query. The confirmation appears only when the
                    // percentage actually changes and at least one product uses the tax.
                    var conteoAsignado = Impuestos.FirstOrDefault(i => i.ImpuestoId == ImpuestoIdEnEdicion)?.CantidadProductosAsignados ?? 0;
                    if (impuestoExistente.Porcentaje != NuevoImpuestoPorcentaje && conteoAsignado > 0)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine($"Esta tasa fiscal está actualmente asignada a {conteoAsignado} artículo(s) en tu catálogo.\n");
                        sb.AppendLine($"• El porcentaje cambiará de {impuestoExistente.Porcentaje:0.##}% a {NuevoImpuestoPorcentaje:0.##}%.");
                        sb.AppendLine($"• El nuevo porcentaje aplicará para el cálculo fiscal de todos estos productos en caja y facturación a partir de ahora.");
                        sb.AppendLine("\n¿Deseas guardar los cambios?");

                        // Declining returns with the form still in edit mode, so the user can
                        // adjust and save again.
                        if (!Confirmar("Actualizar Porcentaje de Tasa", sb.ToString().TrimEnd(), false, "Sí, Actualizar", "Cancelar")) return;
                    }

                    impuestoExistente.Nombre = nombreLimpio;
                    impuestoExistente.Codigo = codigoLimpio;
                    impuestoExistente.Porcentaje = NuevoImpuestoPorcentaje;
                    impuestoExistente.EsPredeterminado = NuevoImpuestoEsPredeterminado;

                    await _repositorioImpuesto.ActualizarAsync(impuestoExistente);

                    // Keeps a single default: every other listed tax flagged as default is cleared
                    // in memory and persisted one by one. The list is reloaded right afterwards
                    // anyway.
                    if (NuevoImpuestoEsPredeterminado)
                    {
                        foreach (var i in Impuestos)
                        {
                            if (i.ImpuestoId != impuestoExistente.ImpuestoId && i.EsPredeterminado)
                            {
                                i.EsPredeterminado = false;
                                await _repositorioImpuesto.ActualizarAsync(i);
                            }
                        }
                    }

                    CancelarEdicionImpuesto();
                    await RecargarImpuestosAsync(negocioId);
                    _notificador?.NotificarPreferenciasModificadas();
                    // Only the edit branch notifies a catalog change, since products already
                    // assigned to this tax see the new rate.
                    _notificador?.NotificarCatalogoModificado();
                    MostrarMensaje($"[OK] Impuesto '{nombreLimpio}' actualizado exitosamente.", true);
                }
                else
                {
                    var impNuevo = new Impuesto
                    {
                        ImpuestoId = Guid.NewGuid().ToString("N"),
                        NegocioId = negocioId,
                        Nombre = nombreLimpio,
                        Codigo = codigoLimpio,
                        Porcentaje = NuevoImpuestoPorcentaje,
                        EsPredeterminado = NuevoImpuestoEsPredeterminado,
                        Activo = true
                    };

                    await _repositorioImpuesto.GuardarAsync(impNuevo);

                    if (impNuevo.EsPredeterminado)
                    {
                        foreach (var i in Impuestos)
                        {
                            if (i.ImpuestoId != impNuevo.ImpuestoId && i.EsPredeterminado)
                            {
                                i.EsPredeterminado = false;
                                await _repositorioImpuesto.ActualizarAsync(i);
                            }
                        }
                    }

                    CancelarEdicionImpuesto();
                    await RecargarImpuestosAsync(negocioId);
                    _notificador?.NotificarPreferenciasModificadas();
                    MostrarMensaje($"[OK] Impuesto registrado exitosamente.", true);
                }
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al procesar impuesto: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Makes one tax the only default after confirmation. A null tax, or one that is already
        /// default, returns without asking.
        /// </summary>
        [RelayCommand]
        public async Task EstablecerPredeterminadoAsync(Impuesto? impuesto)
        {
            if (impuesto == null || impuesto.EsPredeterminado) return;

            var sb = new StringBuilder();
            sb.AppendLine($"¿Deseas establecer '{impuesto.Nombre} ({impuesto.Porcentaje:0.##}%)' como el impuesto predeterminado del negocio?\n");
            sb.AppendLine("• Todos los nuevos productos que se registren en el catálogo adoptarán esta tasa fiscal por defecto.");
            sb.AppendLine("• Los productos existentes en el catálogo conservarán su configuración de impuestos actual.");

            if (!Confirmar("Cambiar Impuesto Predeterminado", sb.ToString().TrimEnd(), false, "Sí, Establecer", "Cancelar")) return;

            try
            {
                var negocioId = _sesion.NegocioId;

                // Every listed tax is written, even those whose flag does not change. If a write
                // fails partway, earlier writes stay saved and the catch reports the error.
                foreach (var i in Impuestos)
                {
                    i.EsPredeterminado = (i.ImpuestoId == impuesto.ImpuestoId);
                    await _repositorioImpuesto.ActualizarAsync(i);
                }

                await RecargarImpuestosAsync(negocioId);
                _notificador?.NotificarPreferenciasModificadas();
                MostrarMensaje($"[OK] Impuesto '{impuesto.Nombre}' establecido como predeterminado.", true);
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al actualizar impuesto: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Toggles a tax between active and inactive through the repository, then reloads. An
        /// active default cannot be deactivated, but an inactive default can still be activated.
        /// </summary>
        [RelayCommand]
        public async Task CambiarEstadoActivoImpuestoAsync(Impuesto? impuesto)
        {
            if (impuesto == null) return;

            if (impuesto.EsPredeterminado && impuesto.Activo)
            {
                MostrarMensaje($"[AVISO] No es posible desactivar el impuesto '{impuesto.Nombre}' porque es la tasa predeterminada del negocio. Primero establece otro impuesto como predeterminado.", false);
                return;
            }

            try
            {
                var nuevoEstado = !impuesto.Activo;
                await _repositorioImpuesto.CambiarEstadoActivoAsync(impuesto.ImpuestoId, nuevoEstado);

                var negocioId = _sesion.NegocioId;
                await RecargarImpuestosAsync(negocioId);
                _notificador?.NotificarPreferenciasModificadas();
                MostrarMensaje($"[OK] Impuesto '{impuesto.Nombre}' {(nuevoEstado ? "activado" : "desactivado")}.", true);
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al cambiar estado del impuesto: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Deletes a tax after confirmation. When products still use it, they are first reassigned
        /// to another tax. The tax is refused if it is the only listed tax or the current default.
        /// </summary>
        [RelayCommand]
        public async Task EliminarImpuestoAsync(Impuesto? impuesto)
        {
            if (impuesto == null) return;

            // The count includes inactive taxes, because Impuestos holds whatever
            // ListarPorNegocioAsync returned.
            if (Impuestos.Count <= 1)
            {
                MostrarMensaje("[AVISO] No es posible eliminar el único impuesto registrado en el negocio. El catálogo requiere al menos una tasa activa para operar.", false);
                return;
            }

            if (impuesto.EsPredeterminado)
            {
                MostrarMensaje($"[AVISO] No es posible eliminar el impuesto '{impuesto.Nombre}' porque está configurado como la tasa predeterminada del negocio. Primero establece otro impuesto como predeterminado.", false);
                return;
            }

            var negocioId = _sesion.NegocioId;

            try
            {
                var resumenUso = await _repositorioImpuesto.ObtenerResumenUsoAsync(impuesto.ImpuestoId);

                if (resumenUso.TotalProductos > 0)
                {
                    // The replacement is the default tax, or else the first other listed tax. The
                    // tax being deleted is excluded from both searches.
                    var impuestoPredeterminado = Impuestos.FirstOrDefault(i => i.EsPredeterminado && i.ImpuestoId != impuesto.ImpuestoId)
                                                 ?? Impuestos.FirstOrDefault(i => i.ImpuestoId != impuesto.ImpuestoId);

                    var sb = new StringBuilder();
                    sb.AppendLine($"El impuesto '{impuesto.Nombre} ({impuesto.Porcentaje:0.##}%)' está actualmente asignado a {resumenUso.TotalProductos} artículo(s) en tu catálogo:\n");
                    if (resumenUso.EnVenta > 0) sb.AppendLine($"• {resumenUso.EnVenta} artículo(s) como Impuesto de Venta.");
                    if (resumenUso.EnCompra > 0) sb.AppendLine($"• {resumenUso.EnCompra} artículo(s) como Impuesto de Compra / Costo.");
                    if (resumenUso.EnIeps > 0) sb.AppendLine($"• {resumenUso.EnIeps} artículo(s) como IEPS.");

                    // The example names are joined after the per-use counts, so the dialog first
                    // shows how the tax is used and then shows sample products.
                    if (resumenUso.EjemplosProductos.Count > 0)
                    {
                        sb.AppendLine($"\n• Ejemplos: {string.Join(", ", resumenUso.EjemplosProductos)}...");
                    }

                    sb.AppendLine($"\nPara proteger la facturación CFDI 4.0 y la venta en caja, ¿deseas reasignar en lote estos {resumenUso.TotalProductos} artículos al impuesto predeterminado ('{impuestoPredeterminado?.Nombre}') y eliminar esta tasa?");

                    if (!Confirmar("Tasa en Uso — Reasignar y Eliminar", sb.ToString().TrimEnd(), true, "Reasignar y Eliminar", "Cancelar")) return;

                    // Reassignment runs only when a replacement was found. Deletion then proceeds
                    // in either case.
                    if (impuestoPredeterminado != null)
                    {
                        await _repositorioImpuesto.ReasignarProductosAsync(impuesto.ImpuestoId, impuestoPredeterminado.ImpuestoId);
                    }

                    await _repositorioImpuesto.EliminarAsync(impuesto.ImpuestoId);
                    await RecargarImpuestosAsync(negocioId);
                    _notificador?.NotificarPreferenciasModificadas();
                    _notificador?.NotificarCatalogoModificado();
                    MostrarMensaje($"[OK] {resumenUso.TotalProductos} artículo(s) reasignados a '{impuestoPredeterminado?.Nombre}' y tasa '{impuesto.Nombre}' eliminada.", true);
                    return;
                }

                // Reached only when the usage summary reports no products, so this dialog needs no
                // reassignment step.
                var sbLimpio = new StringBuilder();
                sbLimpio.AppendLine($"¿Deseas eliminar la regla de impuesto '{impuesto.Nombre} ({impuesto.Porcentaje:0.##}%)'?\n");
                sbLimpio.AppendLine("• Se verificó que ningún artículo del catálogo tiene asignada esta tasa fiscal.");
                sbLimpio.AppendLine("• Los tickets y ventas históricas previas mantendrán su desglose fiscal intacto.");

                if (!Confirmar("Eliminar Impuesto", sbLimpio.ToString().TrimEnd(), true, "Sí, Eliminar", "Cancelar")) return;

                await _repositorioImpuesto.EliminarAsync(impuesto.ImpuestoId);
                await RecargarImpuestosAsync(negocioId);
                _notificador?.NotificarPreferenciasModificadas();
                MostrarMensaje($"[OK] Impuesto '{impuesto.Nombre}' eliminado.", true);
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al procesar eliminación de impuesto: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Refreshes Impuestos from the repository and attaches each tax's product count, which
        /// GuardarNuevoImpuestoAsync later reads. Taxes missing from the count dictionary get 0.
        /// </summary>
        private async Task RecargarImpuestosAsync(string negocioId)
        {
            try
            {
                var listaMemoria = (await _repositorioImpuesto.ListarPorNegocioAsync(negocioId)).ToList();
                var conteos = await _repositorioImpuesto.ObtenerConteoProductosPorImpuestoAsync(negocioId);

                foreach (var imp in listaMemoria)
                {
                    imp.CantidadProductosAsignados = conteos.TryGetValue(imp.ImpuestoId, out var c) ? c : 0;
                }

                // Both queries finish before the clear, so a failed query leaves the previous list
                // in place. The empty catch keeps that list and shows nothing.
                Impuestos.Clear();
                foreach (var imp in listaMemoria) Impuestos.Add(imp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the disk on every read, so a deleted logo file turns this to false the next time
        /// the binding reads it.
        /// </summary>
        public bool TieneLogo => !string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath);

        public bool EsMetodoUltimoCosto
        {
            // Any value other than "costo_promedio", including null, reads as last-cost, so
            // exactly one of the two flags is true.
            get => MetodoCosteo != "costo_promedio";
            // Only a true assignment acts, as when a radio button is checked. The unchecking false
            // assignment is ignored, and the change runs without being awaited.
            set { if (value && MetodoCosteo != "ultimo_costo") _ = CambiarMetodoCosteoAsync("ultimo_costo"); }
        }

        public bool EsMetodoCostoPromedio
        {
            get => MetodoCosteo == "costo_promedio";
            set { if (value && MetodoCosteo != "costo_promedio") _ = CambiarMetodoCosteoAsync("costo_promedio"); }
        }

        /// <summary>
        /// The text follows EsMetodoCostoPromedio, so it always matches whichever of the two flags
        /// is true.
        /// </summary>
        public string DescripcionMetodoCosteoActivo => EsMetodoCostoPromedio
            ? "Cálculo activo: Saca un promedio entre el precio de la mercancía que ya tenías y la nueva que compras, para que tus ganancias no cambien de golpe si un proveedor sube sus precios."
            : "Cálculo activo: Usa únicamente el precio de tu compra más reciente para saber cuánto le estás ganando a cada producto.";
    }
}
